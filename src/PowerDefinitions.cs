/*
 * Holds a fixed table of seven boss powers, each with seven features, and answers lookups over it
 * by power name, data-file name or boss key. The table is built once by a static initializer. The
 * power-name and data-file-name lookups each build a dictionary on their first call, while the
 * boss-key lookup scans the array every time. Effect lists and level counts ask AdvancedPowers
 * first and fall back to the built-in features only when it reports nothing. BindConfigs walks
 * every feature so each one registers its setting under its power's category.
 */
using System.Collections.Generic;
using System.Linq;
using ProgressivePowers.Modules;
using static Skills;
using static HitData;
using static StatusEffect;

namespace ProgressivePowers
{
    /// <summary>
    /// The seven boss powers and the features each one grants. Lookup dictionaries are
    /// built once, on first use.
    /// </summary>
    internal static class PowerDefinitions
    {
        /// <summary>
        /// Shared empty effect array. It is declared above All, and static fields initialize in
        /// textual order, so anything reached during Build that reads it sees an empty array, not
        /// null.
        /// </summary>
        internal static readonly PassiveEffect[] NoEffects = new PassiveEffect[0];

        /// <summary>
        /// Built once, when the class is first touched. Its order is the order in which ByBossKey
        /// scans and BindConfigs binds. Array position n holds the power whose ConfigCategory
        /// starts with "Power n+1", e.g. position 0 is "Power 1 - Eikthyr".
        /// </summary>
        internal static readonly BossPower[] All = Build();

        /// <summary>
        /// Index from PowerName to power. It stays null until ByPowerName first runs with a
        /// non-empty name.
        /// </summary>
        private static Dictionary<string, BossPower> byPowerName;
        /// <summary>
        /// Index from YamlName to power. It stays null until ByYamlName first runs with a non-empty
        /// name, and it is kept apart from the PowerName index because the two keys differ, e.g.
        /// "GP_Bonemass" versus "Bonemass".
        /// </summary>
        private static Dictionary<string, BossPower> byYamlName;

        /// <summary>
        /// Lower bound for percent-style features. A value of -1 lets a fraction cut its stat by
        /// the full 100%, e.g. a run stamina cost of -1.
        /// </summary>
        private const float PctMin = -1f;
        /// <summary>
        /// Upper bound for percent-style features, allowing at most a 500% change. Flat features
        /// such as armor, carry weight or skill levels pass their own ranges instead.
        /// </summary>
        private const float PctMax = 5f;

        internal static BossPower ByPowerName(string name)
        {
            // A null or empty name returns null before the index is built. Dictionary.TryGetValue
            // throws ArgumentNullException on a null key, so this guard is what keeps a null name
            // from reaching it.
            if (string.IsNullOrEmpty(name)) return null;
            // ToDictionary uses the default ordinal, case-sensitive comparer and throws on a
            // duplicate or null key. Every PowerName in Build must therefore be unique and
            // non-null, or the first lookup fails.
            if (byPowerName == null) byPowerName = All.ToDictionary(p => p.PowerName);
            // Unknown names give null rather than throwing. ByPowerName("GP_Moder") returns the
            // fourth power, but "gp_moder" returns null because matching is case-sensitive.
            return byPowerName.TryGetValue(name, out var power) ? power : null;
        }

        /// <summary>
        /// Mirrors ByPowerName, but it is keyed by the short name that YamlName holds.
        /// </summary>
        internal static BossPower ByYamlName(string name)
        {
            // Same guard as ByPowerName: null or empty returns null before the YamlName index
            // exists.
            if (string.IsNullOrEmpty(name)) return null;
            // The same build rules apply here: YamlName values must be distinct and non-null, and
            // matching is case-sensitive. So "Yagluth" is found, while "yagluth" gives null.
            if (byYamlName == null) byYamlName = All.ToDictionary(p => p.YamlName);
            return byYamlName.TryGetValue(name, out var power) ? power : null;
        }

        /// <summary>
        /// Unlike the two name lookups, this one has no index and ignores case. It compares each
        /// power's BossKey in turn using OrdinalIgnoreCase, so "DEFEATED_GDKING" finds The Elder.
        /// </summary>
        internal static BossPower ByBossKey(string key)
        {
            // Null or empty returns null straight away, and nothing is built for this lookup.
            if (string.IsNullOrEmpty(key)) return null;
            // Each call scans all seven entries until it finds a match. The first match in All's
            // order wins.
            foreach (var power in All)
                if (string.Equals(power.BossKey, key, System.StringComparison.OrdinalIgnoreCase)) return power;
            // Reached when no power's BossKey matches, e.g. for a key that appears nowhere in the
            // table.
            return null;
        }

        /// <summary>
        /// The effects a power has at a level: the advanced pack's definition when one is
        /// loaded, otherwise the built-in features.
        /// </summary>
        internal static IReadOnlyList<PassiveEffect> EffectsAt(BossPower power, int level)
        {
            // Nothing is cached here, so whatever AdvancedPowers reports at the moment of each
            // call decides the result. On the built-in path, level is passed through unchanged to
            // the power.
            return AdvancedPowers.TryGetEffects(power, level, out var custom) ? custom : power.BuiltInEffectsAt(level);
        }

        /// <summary>
        /// How many levels a power has — the advanced pack's count when one is loaded,
        /// otherwise the number of the power's built-in features.
        /// </summary>
        internal static int MaxLevel(BossPower power)
        {
            // Each built-in power defines seven features, so without a pack every power reports 7
            // levels.
            return AdvancedPowers.TryGetMaxLevel(power, out var custom) ? custom : power.Features.Length;
        }

        /// <summary>Creates every power's configs.</summary>
        internal static void BindConfigs()
        {
            // Seven powers with seven features each gives 49 bind calls. For example, each of
            // Eikthyr's features binds under "Power 1 - Eikthyr".
            foreach (var power in All)
                foreach (var feature in power.Features) feature.Bind(power.ConfigCategory);
        }

        /// <summary>
        /// Returns the seven powers in boss order. Each power carries several names for separate
        /// uses: BossKey for ByBossKey, YamlName for ByYamlName, PowerName for ByPowerName, LocKey
        /// and per-feature keys for text, and ConfigCategory for BindConfigs. Features come in
        /// three kinds. A FloatFeature takes a default, a range, a display style, a setter and a
        /// text template. A DamageModFeature takes a damage type and a modifier. An
        /// AttributeFeature takes a status attribute and a flag.
        /// </summary>
        private static BossPower[] Build()
        {
            // FloatFeature setters write the value v into b.Se in one of three ways. Most assign v
            // directly, e.g. a run stamina cost of -0.3. Regeneration multipliers store 1 + v, so
            // the default 0.15 becomes 1.15. Carry weight, armor and damage-dealt fields use +=,
            // so features that hit the same field add up. On one b with Yagluth's defaults,
            // features 2 and 7 together add 0.05 + 0.05 = 0.10 to blunt damage, and feature 7
            // alone adds 0.05 to eleven damage fields. Skill levels and the health tick go through
            // b helpers instead of Se fields.
            return new[]
            {
                new BossPower
                {
                    // All of Eikthyr's features are percent-style and bounded by PctMin and
                    // PctMax. Templates name the value as {v}. The Elder's tick passes 10 as its
                    // interval to AddHealthTick to match the text "Interval: 10". Moder's wind
                    // feature shows {-v} because it writes the negation: with the default 0.25,
                    // wind movement becomes 0.25 and wind run stamina -0.25. That feature's range
                    // is 0 to 5 rather than PctMin, so v cannot go negative and turn the stamina
                    // field positive.
                    PowerName = "GP_Eikthyr",
                    PassiveName = "PP_Eikthyr",
                    BossKey = "defeated_eikthyr",
                    YamlName = "Eikthyr",
                    LocKey = "$pp_power_eikthyr",
                    ConfigCategory = "Power 1 - Eikthyr",
                    Features = new PowerFeature[]
                    {
                        new FloatFeature("$pp_feature_eikthyr_1", "Feature 1 - Run stamina cost", "Fraction by which running stamina drain changes. Negative is cheaper.", -0.3f, PctMin, PctMax, ValueDisplay.Percent,
                            (b, v) => b.Se.m_runStaminaDrainModifier = v, "RunStaminaCost: {v}"),
                        new FloatFeature("$pp_feature_eikthyr_2", "Feature 2 - Jump stamina cost", "Fraction by which jump stamina cost changes. Negative is cheaper.", -0.3f, PctMin, PctMax, ValueDisplay.Percent,
                            (b, v) => b.Se.m_jumpStaminaUseModifier = v, "JumpStaminaCost: {v}"),
                        new FloatFeature("$pp_feature_eikthyr_3", "Feature 3 - Swim stamina cost", "Fraction by which swim stamina cost changes. Negative is cheaper.", -0.3f, PctMin, PctMax, ValueDisplay.Percent,
                            (b, v) => b.Se.m_swimStaminaUseModifier = v, "SwimStaminaCost: {v}"),
                        new FloatFeature("$pp_feature_eikthyr_4", "Feature 4 - Movement speed", "Fraction added to movement speed.", 0.03f, PctMin, PctMax, ValueDisplay.Percent,
                            (b, v) => b.Se.m_speedModifier = v, "MovementSpeed: {v}"),
                        new FloatFeature("$pp_feature_eikthyr_5", "Feature 5 - Stamina regeneration", "Fraction added to stamina regeneration.", 0.15f, PctMin, PctMax, ValueDisplay.Percent,
                            (b, v) => b.Se.m_staminaRegenMultiplier = 1f + v, "StaminaRegen: {v}"),
                        new FloatFeature("$pp_feature_eikthyr_6", "Feature 6 - Fall damage", "Fraction by which fall damage changes. Negative takes less.", -0.35f, PctMin, PctMax, ValueDisplay.Percent,
                            (b, v) => b.Se.m_fallDamageModifier = v, "FallDamage: {v}"),
                        new FloatFeature("$pp_feature_eikthyr_7", "Feature 7 - Dodge stamina cost", "Fraction by which dodge stamina cost changes. Negative is cheaper.", -0.25f, PctMin, PctMax, ValueDisplay.Percent,
                            (b, v) => b.Se.m_dodgeStaminaUseModifier = v, "DodgeStaminaCost: {v}"),
                    }
                },
                new BossPower
                {
                    PowerName = "GP_TheElder",
                    PassiveName = "PP_TheElder",
                    BossKey = "defeated_gdking",
                    YamlName = "TheElder",
                    LocKey = "$pp_power_theelder",
                    ConfigCategory = "Power 2 - The Elder",
                    Features = new PowerFeature[]
                    {
                        new FloatFeature("$pp_feature_theelder_1", "Feature 1 - Health regeneration", "Fraction added to health regeneration.", 0.15f, PctMin, PctMax, ValueDisplay.Percent,
                            (b, v) => b.Se.m_healthRegenMultiplier = 1f + v, "HealthRegen: {v}"),
                        new FloatFeature("$pp_feature_theelder_2", "Feature 2 - Chopping damage", "Fraction added to chop damage against trees.", 0.3f, PctMin, PctMax, ValueDisplay.Percent,
                            (b, v) => b.Se.m_percentigeDamageModifiers.m_chop += v, "DamageDealt: { Chop: {v} }"),
                        new FloatFeature("$pp_feature_theelder_3", "Feature 3 - Pickaxe damage", "Fraction added to pickaxe damage against rock and ore.", 0.3f, PctMin, PctMax, ValueDisplay.Percent,
                            (b, v) => b.Se.m_percentigeDamageModifiers.m_pickaxe += v, "DamageDealt: { Pickaxe: {v} }"),
                        new FloatFeature("$pp_feature_theelder_4", "Feature 4 - Carry weight", "Extra carry weight in units.", 75f, 0f, 1000f, ValueDisplay.Flat,
                            (b, v) => b.Se.m_addMaxCarryWeight += v, "CarryWeight: {v}"),
                        new FloatFeature("$pp_feature_theelder_5", "Feature 5 - Woodcutting skill", "Effective Woodcutting skill levels added.", 12f, 0f, 100f, ValueDisplay.Flat,
                            (b, v) => b.AddSkillLevel(SkillType.WoodCutting, v), "SkillLevel: { WoodCutting: {v} }"),
                        new FloatFeature("$pp_feature_theelder_6", "Feature 6 - Pickaxes skill", "Effective Pickaxes skill levels added.", 12f, 0f, 100f, ValueDisplay.Flat,
                            (b, v) => b.AddSkillLevel(SkillType.Pickaxes, v), "SkillLevel: { Pickaxes: {v} }"),
                        new FloatFeature("$pp_feature_theelder_7", "Feature 7 - Regeneration tick", "Health healed every 10 seconds.", 1f, 0f, 50f, ValueDisplay.Flat,
                            (b, v) => b.AddHealthTick(v, 10f, 0f), "HealthTick: { Health: {v}, Interval: 10 }"),
                    }
                },
                new BossPower
                {
                    PowerName = "GP_Bonemass",
                    PassiveName = "PP_Bonemass",
                    BossKey = "defeated_bonemass",
                    YamlName = "Bonemass",
                    LocKey = "$pp_power_bonemass",
                    ConfigCategory = "Power 3 - Bonemass",
                    Features = new PowerFeature[]
                    {
                        new DamageModFeature("$pp_feature_bonemass_1", "Feature 1 - Blunt resistance", "Resistance to blunt damage.", DamageType.Blunt, DamageModifier.SlightlyResistant),
                        new DamageModFeature("$pp_feature_bonemass_2", "Feature 2 - Slash resistance", "Resistance to slash damage.", DamageType.Slash, DamageModifier.SlightlyResistant),
                        new DamageModFeature("$pp_feature_bonemass_3", "Feature 3 - Pierce resistance", "Resistance to pierce damage.", DamageType.Pierce, DamageModifier.SlightlyResistant),
                        new FloatFeature("$pp_feature_bonemass_4", "Feature 4 - Block stamina cost", "Fraction by which blocking stamina cost changes. Negative is cheaper.", -0.5f, PctMin, PctMax, ValueDisplay.Percent,
                            (b, v) => b.Se.m_blockStaminaUseModifier = v, "BlockStaminaCost: {v}"),
                        new DamageModFeature("$pp_feature_bonemass_5", "Feature 5 - Poison resistance", "Resistance to poison damage.", DamageType.Poison, DamageModifier.Resistant),
                        new FloatFeature("$pp_feature_bonemass_6", "Feature 6 - Armor", "Flat armor added.", 6f, 0f, 200f, ValueDisplay.Flat,
                            (b, v) => b.Se.m_addArmor += v, "Armor: {v}"),
                        new FloatFeature("$pp_feature_bonemass_7", "Feature 7 - Stagger taken", "Fraction by which stagger buildup changes. Negative staggers less.", -0.25f, PctMin, PctMax, ValueDisplay.Percent,
                            (b, v) => b.Se.m_staggerModifier = v, "StaggerTaken: {v}"),
                    }
                },
                new BossPower
                {
                    PowerName = "GP_Moder",
                    PassiveName = "PP_Moder",
                    BossKey = "defeated_dragon",
                    YamlName = "Moder",
                    LocKey = "$pp_power_moder",
                    ConfigCategory = "Power 4 - Moder",
                    Features = new PowerFeature[]
                    {
                        new DamageModFeature("$pp_feature_moder_1", "Feature 1 - Frost resistance", "Resistance to frost damage.", DamageType.Frost, DamageModifier.Resistant),
                        new AttributeFeature("$pp_feature_moder_2", "Feature 2 - Cold immunity", "Grants the cold resistance attribute, so freezing weather no longer harms you.", StatusAttribute.ColdResistance, true),
                        new AttributeFeature("$pp_feature_moder_3", "Feature 3 - Sailing tailwind", "Grants the sailing power attribute, so ships you crew always have the wind behind them.", StatusAttribute.SailingPower, true),
                        new FloatFeature("$pp_feature_moder_4", "Feature 4 - Carry weight", "Extra carry weight in units.", 150f, 0f, 1000f, ValueDisplay.Flat,
                            (b, v) => b.Se.m_addMaxCarryWeight += v, "CarryWeight: {v}"),
                        new FloatFeature("$pp_feature_moder_5", "Feature 5 - Movement speed", "Fraction added to movement speed.", 0.05f, PctMin, PctMax, ValueDisplay.Percent,
                            (b, v) => b.Se.m_speedModifier = v, "MovementSpeed: {v}"),
                        new FloatFeature("$pp_feature_moder_6", "Feature 6 - Wind at your back", "Fraction by which running with the wind speeds you up and drains less stamina.", 0.25f, 0f, 5f, ValueDisplay.Percent,
                            (b, v) => { b.Se.m_windMovementModifier = v; b.Se.m_windRunStaminaModifier = -v; },
                            "WindMovement: {v}\nWindRunStaminaCost: {-v}"),
                        new FloatFeature("$pp_feature_moder_7", "Feature 7 - Swim speed", "Fraction added to swim speed.", 0.25f, PctMin, PctMax, ValueDisplay.Percent,
                            (b, v) => b.Se.m_swimSpeedModifier = v, "SwimSpeed: {v}"),
                    }
                },
                new BossPower
                {
                    PowerName = "GP_Yagluth",
                    PassiveName = "PP_Yagluth",
                    BossKey = "defeated_goblinking",
                    YamlName = "Yagluth",
                    LocKey = "$pp_power_yagluth",
                    ConfigCategory = "Power 5 - Yagluth",
                    Features = new PowerFeature[]
                    {
                        new DamageModFeature("$pp_feature_yagluth_1", "Feature 1 - Lightning resistance", "Resistance to lightning damage.", DamageType.Lightning, DamageModifier.Resistant),
                        new FloatFeature("$pp_feature_yagluth_2", "Feature 2 - Melee damage", "Fraction added to blunt, slash and pierce damage you deal.", 0.05f, PctMin, PctMax, ValueDisplay.Percent,
                            (b, v) => { b.Se.m_percentigeDamageModifiers.m_blunt += v; b.Se.m_percentigeDamageModifiers.m_slash += v; b.Se.m_percentigeDamageModifiers.m_pierce += v; }, "DamageDealt: { Melee: {v} }"),
                        new FloatFeature("$pp_feature_yagluth_3", "Feature 3 - Farming skill", "Effective Farming skill levels added.", 12f, 0f, 100f, ValueDisplay.Flat,
                            (b, v) => b.AddSkillLevel(SkillType.Farming, v), "SkillLevel: { Farming: {v} }"),
                        new FloatFeature("$pp_feature_yagluth_4", "Feature 4 - Elemental damage", "Fraction added to fire, frost, lightning, poison and spirit damage you deal.", 0.05f, PctMin, PctMax, ValueDisplay.Percent,
                            (b, v) => { b.Se.m_percentigeDamageModifiers.m_fire += v; b.Se.m_percentigeDamageModifiers.m_frost += v; b.Se.m_percentigeDamageModifiers.m_lightning += v; b.Se.m_percentigeDamageModifiers.m_poison += v; b.Se.m_percentigeDamageModifiers.m_spirit += v; }, "DamageDealt: { Elemental: {v} }"),
                        new FloatFeature("$pp_feature_yagluth_5", "Feature 5 - Skill gain rate", "Fraction added to how fast every skill is raised.", 0.15f, PctMin, PctMax, ValueDisplay.Percent,
                            (b, v) => { b.Se.m_raiseSkill = SkillType.All; b.Se.m_raiseSkillModifier = v; }, "SkillGain: { All: {v} }"),
                        new FloatFeature("$pp_feature_yagluth_6", "Feature 6 - Armor multiplier", "Fraction added to total armor.", 0.1f, PctMin, PctMax, ValueDisplay.Percent,
                            (b, v) => b.Se.m_armorMultiplier = v, "ArmorMultiplier: {v}"),
                        new FloatFeature("$pp_feature_yagluth_7", "Feature 7 - Mastery, all damage", "Fraction added to every damage type you deal, on top of features 2 and 4.", 0.05f, PctMin, PctMax, ValueDisplay.Percent,
                            (b, v) => { b.Se.m_percentigeDamageModifiers.m_damage += v; b.Se.m_percentigeDamageModifiers.m_blunt += v; b.Se.m_percentigeDamageModifiers.m_slash += v; b.Se.m_percentigeDamageModifiers.m_pierce += v; b.Se.m_percentigeDamageModifiers.m_chop += v; b.Se.m_percentigeDamageModifiers.m_pickaxe += v; b.Se.m_percentigeDamageModifiers.m_fire += v; b.Se.m_percentigeDamageModifiers.m_frost += v; b.Se.m_percentigeDamageModifiers.m_lightning += v; b.Se.m_percentigeDamageModifiers.m_poison += v; b.Se.m_percentigeDamageModifiers.m_spirit += v; }, "DamageDealt: { All: {v} }"),
                    }
                },
                new BossPower
                {
                    PowerName = "GP_Queen",
                    PassiveName = "PP_Queen",
                    BossKey = "defeated_queen",
                    YamlName = "Queen",
                    LocKey = "$pp_power_queen",
                    ConfigCategory = "Power 6 - The Queen",
                    Features = new PowerFeature[]
                    {
                        new DamageModFeature("$pp_feature_queen_1", "Feature 1 - Poison resistance", "Resistance to poison damage.", DamageType.Poison, DamageModifier.Resistant),
                        new FloatFeature("$pp_feature_queen_2", "Feature 2 - Sneak stamina cost", "Fraction by which sneaking stamina cost changes. Negative is cheaper.", -0.5f, PctMin, PctMax, ValueDisplay.Percent,
                            (b, v) => b.Se.m_sneakStaminaUseModifier = v, "SneakStaminaCost: {v}"),
                        new FloatFeature("$pp_feature_queen_3", "Feature 3 - Eitr regeneration", "Fraction added to eitr regeneration.", 0.5f, PctMin, PctMax, ValueDisplay.Percent,
                            (b, v) => b.Se.m_eitrRegenMultiplier = 1f + v, "EitrRegen: {v}"),
                        new FloatFeature("$pp_feature_queen_4", "Feature 4 - Stealth", "Fraction added to how hidden you are while sneaking.", 0.25f, PctMin, PctMax, ValueDisplay.Percent,
                            (b, v) => b.Se.m_stealthModifier = v, "Stealth: {v}"),
                        new FloatFeature("$pp_feature_queen_5", "Feature 5 - Noise", "Fraction by which the noise you make changes. Negative is quieter.", -0.25f, PctMin, PctMax, ValueDisplay.Percent,
                            (b, v) => b.Se.m_noiseModifier = v, "Noise: {v}"),
                        new FloatFeature("$pp_feature_queen_6", "Feature 6 - Elemental Magic skill", "Effective Elemental Magic skill levels added.", 12f, 0f, 100f, ValueDisplay.Flat,
                            (b, v) => b.AddSkillLevel(SkillType.ElementalMagic, v), "SkillLevel: { ElementalMagic: {v} }"),
                        new FloatFeature("$pp_feature_queen_7", "Feature 7 - Blood Magic skill", "Effective Blood Magic skill levels added.", 12f, 0f, 100f, ValueDisplay.Flat,
                            (b, v) => b.AddSkillLevel(SkillType.BloodMagic, v), "SkillLevel: { BloodMagic: {v} }"),
                    }
                },
                new BossPower
                {
                    PowerName = "GP_Fader",
                    PassiveName = "PP_Fader",
                    BossKey = "defeated_fader",
                    YamlName = "Fader",
                    LocKey = "$pp_power_fader",
                    ConfigCategory = "Power 7 - Fader",
                    Features = new PowerFeature[]
                    {
                        new DamageModFeature("$pp_feature_fader_1", "Feature 1 - Fire resistance", "Resistance to fire damage.", DamageType.Fire, DamageModifier.Resistant),
                        new FloatFeature("$pp_feature_fader_2", "Feature 2 - Adrenaline gain", "Fraction added to adrenaline gained in combat.", 0.5f, PctMin, PctMax, ValueDisplay.Percent,
                            (b, v) => b.Se.m_adrenalineModifier = v, "AdrenalineGain: {v}"),
                        new FloatFeature("$pp_feature_fader_3", "Feature 3 - Stagger taken", "Fraction by which stagger buildup changes. Negative staggers less.", -0.25f, PctMin, PctMax, ValueDisplay.Percent,
                            (b, v) => b.Se.m_staggerModifier = v, "StaggerTaken: {v}"),
                        new FloatFeature("$pp_feature_fader_4", "Feature 4 - Attack stamina cost", "Fraction by which attack stamina cost changes. Negative is cheaper.", -0.2f, PctMin, PctMax, ValueDisplay.Percent,
                            (b, v) => b.Se.m_attackStaminaUseModifier = v, "AttackStaminaCost: {v}"),
                        new FloatFeature("$pp_feature_fader_5", "Feature 5 - Armor", "Flat armor added.", 8f, 0f, 200f, ValueDisplay.Flat,
                            (b, v) => b.Se.m_addArmor += v, "Armor: {v}"),
                        new FloatFeature("$pp_feature_fader_6", "Feature 6 - Timed block bonus", "Fraction added to the parry bonus of a timed block.", 0.5f, PctMin, PctMax, ValueDisplay.Percent,
                            (b, v) => b.Se.m_timedBlockBonus = v, "TimedBlockBonus: {v}"),
                        new FloatFeature("$pp_feature_fader_7", "Feature 7 - Health regeneration", "Fraction added to health regeneration.", 0.2f, PctMin, PctMax, ValueDisplay.Percent,
                            (b, v) => b.Se.m_healthRegenMultiplier = 1f + v, "HealthRegen: {v}"),
                    }
                },
            };
        }
    }
}
