/*
 * Drives the plug-in's config reloading inside the shared in-process game. Each test writes
 * Levels.yaml, Powers.yaml or the .cfg on disk, advances the game with Engine.Run so the edit can
 * take effect, and reads the result back. Results are read through LevelRequirements,
 * PowerDefinitions, the Eikthyr passive and the tooltips. Warnings are captured with
 * InProcessGame.Printed and matched by text. Tests that change the apply delay, the .cfg or the
 * advanced-powers switch set them back in finally, since later tests share the game.
 */
using System.Collections.Generic;
using System.IO;
using ProgressivePowers.Modules;
using UnityEngine;
using Xunit;

namespace ProgressivePowers.Tests;

/// <summary>Edits to the .cfg, Levels.yaml and Powers.yaml while the game runs, and the effect parsing they rest on.</summary>
[Collection("in-process game")]
public class LiveConfigTests
{
    private readonly InProcessGame game;

    public LiveConfigTests(InProcessGame game)
    {
        this.game = game;
    }

    private static BossPower Eikthyr => PowerDefinitions.ByYamlName("Eikthyr");

    /// <summary>
    /// How many TheElder kills Eikthyr's level 2 still needs. The player here has only an Eikthyr
    /// kill, so this equals the table's full requirement.
    /// </summary>
    private static int TheElderNeededForLevel2 => LevelRequirements.Outstanding(Eikthyr, 2)["TheElder"];

    /// <summary>
    /// The passive is looked up on the local player by its hash and read as SE_Stats, so the tests
    /// see its live modifier values.
    /// </summary>
    private SE_Stats Passive => (SE_Stats)game.Player.GetSEMan().GetStatusEffect(Eikthyr.PassiveHash);

    [Fact]
    public void LevelsYamlEditsApplyAfterTheDelayAndBadOnesKeepTheLastGoodTable()
    {
        KillTracker.RecordKill(game.Fresh(), Eikthyr);
        string path = InProcessGame.ConfigFile("Levels.yaml");
        try
        {
            // A delay of 0 applies at once.
            File.WriteAllText(path, "Eikthyr:\n  1: { Eikthyr: 1 }\n  2: { TheElder: 5 }\n");
            // With the delay at 0 the edit applies within this short run, so level 2 needs 5
            // TheElder kills.
            Engine.Run(0.3f);
            Assert.Equal(5, TheElderNeededForLevel2);

            ValConfig.ConfigApplyDelay.Value = 0.5f;
            string warned = InProcessGame.Printed(() =>
            {
                // Good and bad entries mixed: level 0 is out of range, level 3 names an unknown
                // boss and a non-number, and level 2 is valid.
                File.WriteAllText(path, "Eikthyr:\n  0: { Eikthyr: 1 }\n  2: { TheElder: 3 }\n  3: { Nobody: 1, Bonemass: x }\n");
                Engine.Run(0.3f);
                // After 0.3 s the 0.5 s delay has not passed, so the old table with 5 still holds.
                Assert.Equal(5, TheElderNeededForLevel2);
                Engine.Run(1.5f);
            });
            // Level 2 is taken although other entries were rejected, so bad entries are dropped
            // one at a time rather than failing the file.
            Assert.Equal(3, TheElderNeededForLevel2);
            // The one Eikthyr kill meets level 1 but not level 2, which still wants TheElder
            // kills.
            Assert.Equal(1, LevelRequirements.GetLevel(Eikthyr));
            Assert.Contains("Levels.yaml: Eikthyr has level '0', expected 1-100. Ignored.", warned);
            Assert.Contains("Levels.yaml: Eikthyr level 3 requires unknown boss 'Nobody', ignored.", warned);
            Assert.Contains("Levels.yaml: Eikthyr level 3 has a bad kill count for 'Bonemass', ignored.", warned);

            string broken = InProcessGame.Printed(() =>
            {
                File.WriteAllText(path, "Eikthyr: [ broken");
                Engine.Run(1.5f);
            });
            Assert.Contains("Levels.yaml is not valid YAML, keeping the previous requirements", broken);
            // Unreadable YAML leaves the last good table, with its 3, in place.
            Assert.Equal(3, TheElderNeededForLevel2);

            File.WriteAllText(path, "");
            Engine.Run(1.5f);
            // An empty file brings the requirement for level 2 down to 1 TheElder kill.
            Assert.Equal(1, TheElderNeededForLevel2);
        }
        finally
        {
            ValConfig.ConfigApplyDelay.Value = 0f;
        }
    }

    [Fact]
    public void CfgEditsApplyWithoutARestart()
    {
        Player player = game.Fresh();
        KillTracker.RecordKill(player, Eikthyr);
        player.SetGuardianPower("GP_Eikthyr");
        Assert.Equal(-0.3f, Passive.m_runStaminaDrainModifier);
        string cfg = ValConfig.cfg.ConfigFilePath;
        string before = File.ReadAllText(cfg);
        try
        {
            // The .cfg is edited as text, setting Eikthyr's first feature to 0 and raising the
            // slots from 1 to 3.
            File.WriteAllText(cfg, before.Replace("Feature 1 - Run stamina cost = -0.3", "Feature 1 - Run stamina cost = 0")
                .Replace("Max Attuned Powers = 1", "Max Attuned Powers = 3"));
            Engine.Run(2.5f);

            Assert.Equal(3, Attunements.Max);
            Assert.Equal(0f, Passive.m_runStaminaDrainModifier);
            // A feature set to 0 leaves the tooltip as well as the passive.
            Assert.DoesNotContain("Run stamina cost", PowerTooltips.Build(Eikthyr));
        }
        finally
        {
            // The original text is written back, and the game runs again so the reload restores
            // the old values for later tests.
            File.WriteAllText(cfg, before);
            Engine.Run(2.5f);
        }
    }

    [Fact]
    public void AdvancedPowerConfigPutsEveryEffectIntoThePassiveAndLengthensThePower()
    {
        Player player = game.Fresh();
        // Nine kills of every boss, so every level Powers.yaml defines, up to 9, is reached.
        foreach (BossPower power in PowerDefinitions.All) KillTracker.RecordKill(player, power, 9);
        player.SetGuardianPower("GP_Eikthyr");
        string warned;
        try
        {
            warned = InProcessGame.Printed(() =>
            {
                ValConfig.EnableAdvancedPowers.Value = true;
                // Level 1 sets one effect of each kind, level 2 holds an unknown key beside a
                // valid one, and level 9 repeats MovementSpeed.
                File.WriteAllText(InProcessGame.ConfigFile("Powers.yaml"), "Eikthyr:\n  1:\n    MovementSpeed: 0.05\n" +
                    "    ColdResistance: true\n    Resistance: { Fire: Resistant }\n    DamageDealt: { Elemental: 0.1 }\n" +
                    "    SkillLevel: { Swords: 10 }\n    SkillGain: { All: 0.2 }\n    AttackDamage: { Bows: 0.15 }\n" +
                    "    HealthTick: { Health: 2, Interval: 5, MinHealth: 0.5 }\n  2:\n    Bogus: 1\n    CarryWeight: 50\n" +
                    "  9:\n    MovementSpeed: 0.05\n");
                Engine.Run(0.5f);
            });

            SE_Stats se = Passive;
            // The highest level in the file, 9, becomes the power's maximum in place of 7.
            Assert.Equal(9, PowerDefinitions.MaxLevel(Eikthyr));
            Assert.Contains("Mastery level 9/9", PowerTooltips.Build(Eikthyr));
            Assert.Contains("Powers.yaml: Eikthyr level 2: unknown effect 'Bogus', ignored.", warned);
            // MovementSpeed comes at levels 1 and 9, both reached, so 0.05 + 0.05 gives 0.1.
            Assert.Equal(0.1f, se.m_speedModifier, 4);
            Assert.Equal(StatusEffect.StatusAttribute.ColdResistance, se.m_attributes);
            Assert.Equal(new HitData.DamageModPair { m_type = HitData.DamageType.Fire, m_modifier = HitData.DamageModifier.Resistant }, Assert.Single(se.m_mods));
            // The Elemental value of 0.1 is checked on its frost part.
            Assert.Equal(0.1f, se.m_percentigeDamageModifiers.m_frost, 4);
            Assert.Equal((Skills.SkillType.Swords, 10f), (se.m_skillLevel, se.m_skillLevelModifier));
            Assert.Equal((Skills.SkillType.All, 0.2f), (se.m_raiseSkill, se.m_raiseSkillModifier));
            // An AttackDamage of 0.15 is stored as a multiplier of 1.15.
            Assert.Equal((Skills.SkillType.Bows, 1.15f), (se.m_modifyAttackSkill, se.m_damageModifier));
            Assert.Equal((2f, 5f, 0.5f), (se.m_healthPerTick, se.m_tickInterval, se.m_healthPerTickMinHealthPercentage));
            // Bogus at level 2 is only warned about, and CarryWeight on the same level still
            // applies.
            Assert.Equal(50f, se.m_addMaxCarryWeight);
        }
        finally
        {
            ValConfig.EnableAdvancedPowers.Value = false;
        }

        Engine.Run(0.2f);
        // With advanced powers off again, the maximum returns to 7 and the first feature to -0.3.
        Assert.Equal(7, PowerDefinitions.MaxLevel(Eikthyr));
        Assert.Equal(-0.3f, Passive.m_runStaminaDrainModifier);
    }

    [Fact]
    public void EffectParsingTakesInvariantNumbersKnownTogglesAndEnumNamesOnly()
    {
        List<PassiveEffect> into = new List<PassiveEffect>();
        string warned = InProcessGame.Printed(() =>
        {
            // The name is found despite its spaces and case, but "0,5" is refused: only numbers
            // written like 0.5 are taken.
            EffectCatalog.Find(" movementspeed ").Parse("0,5", "here", into);
            EffectCatalog.Find("Armor").Parse("6", "here", into);
            EffectCatalog.Find("ColdResistance").Parse("maybe", "here", into);
            EffectCatalog.Find("TamingBoost").Parse("off", "here", into);
            EffectCatalog.Find("Resistance").Parse("Resistant", "here", into);
            EffectCatalog.Find("Resistance").Parse(new Dictionary<object, object> { ["Fire"] = "3", ["Pure"] = "Resistant", ["frost"] = "veryresistant" }, "here", into);
            EffectCatalog.Find("SkillLevel").Parse(new Dictionary<object, object> { ["None"] = "5", ["1"] = "5", ["bows"] = "5" }, "here", into);
            EffectCatalog.Find("HealthTick").Parse(new Dictionary<object, object> { ["Interval"] = "4", ["Speed"] = "1" }, "here", into);
            EffectCatalog.Find("HealthTick").Parse(new Dictionary<object, object> { ["health"] = "-1", ["Interval"] = "x" }, "here", into);
        });

        // Five of the nine calls yield an effect: Armor, TamingBoost off, frost from the
        // Resistance table, bows from SkillLevel and the second HealthTick. The other calls only
        // warn.
        Assert.Equal(5, into.Count);
        Assert.Equal("Armor +6", into[0].Describe());
        Assert.False(into[1].Enabled);
        // Fire has a number and Pure has no resistance, so only frost survives, its key and value
        // read regardless of case.
        Assert.Equal("Frost damage: Very resistant", into[2].Describe());
        Assert.Equal("Bows skill +5", into[3].Describe());
        // The bad Interval is dropped with a warning, so the tick keeps 10 seconds while Health -1
        // is taken.
        Assert.Equal("Health -1 every 10 seconds", into[4].Describe());
        Assert.Contains("here: MovementSpeed needs a number, got '0,5'. Ignored.", warned);
        Assert.Contains("here: ColdResistance needs true or false, got 'maybe'. Ignored.", warned);
        Assert.Contains("here: Resistance needs a table like { Fire: Resistant }, got 'Resistant'. Ignored.", warned);
        Assert.Contains("here: Resistance to Fire needs a modifier such as Resistant, got '3'. Ignored.", warned);
        Assert.Contains("here: there is no resistance to Pure damage in the game. Ignored.", warned);
        Assert.Contains("here: SkillLevel names unknown skill 'None'. Ignored.", warned);
        Assert.Contains("here: SkillLevel names unknown skill '1'. Ignored.", warned);
        Assert.Contains("here: HealthTick has no field 'Speed' (Health, Interval, MinHealth). Ignored.", warned);
        Assert.Contains("here: HealthTick needs a Health amount. Ignored.", warned);
        Assert.Contains("here: HealthTick.Interval needs a number, got 'x'. Ignored.", warned);
    }
}
