/*
 * Checks level requirements and kill-record parsing in process against the shared game fixture,
 * each test starting from a fresh player. One test sets the YAML setting directly and walks the
 * level as kills are added. The other feeds malformed custom data to the binder.
 */
using Xunit;

namespace ProgressivePowers.Tests;

/// <summary>The rules the jobs rest on: level walk, cumulative requirements, kill records.</summary>
[Collection("in-process game")]
public class RuleTests
{
    private readonly InProcessGame game;

    public RuleTests(InProcessGame game)
    {
        this.game = game;
    }

    private static BossPower Power(string name) => PowerDefinitions.ByYamlName(name);

    [Fact]
    public void RequirementsTakeTheHighestCountAndMissingLevelsAreFreeOnceTheLowerAreMet()
    {
        Player player = game.Fresh();
        ValConfig.LevelRequirementsYaml.Value =
            "Eikthyr:\n  1: { Eikthyr: 1 }\n  3: { Eikthyr: 2, TheElder: 1 }\n  4: { Eikthyr: 1 }\n";

        // For each boss the highest count across levels 1, 3 and 4 wins: Eikthyr is max(1, 2, 1) =
        // 2, and The Elder is 1.
        var needed = LevelRequirements.CumulativeRequirement(Power("Eikthyr"), 4);
        Assert.Equal(2, needed["Eikthyr"]);
        Assert.Equal(1, needed["TheElder"]);

        Assert.Equal(0, LevelRequirements.GetLevel(Power("Eikthyr")));
        KillTracker.RecordKill(player, Power("Eikthyr"), 2);
        // With two Eikthyr kills, level 1 is met and level 2 has no entry, but level 3 still lacks
        // The Elder, so the level is 2.
        Assert.Equal(2, LevelRequirements.GetLevel(Power("Eikthyr")));
        KillTracker.RecordKill(player, Power("TheElder"));
        // Levels 3 and 4 are now met and levels 5 to 7 have no entries, so the level reaches 7.
        Assert.Equal(7, LevelRequirements.GetLevel(Power("Eikthyr")));
        // Resetting the setting keeps this YAML from leaking into other tests of the shared
        // collection.
        ValConfig.LevelRequirementsYaml.Value = "";
    }

    [Fact]
    public void KillRecordsDropBadEntriesAndAnUnreadableRecordIsNotReseeded()
    {
        Player player = game.Fresh();
        // Only Eikthyr:3 and the last Queen entry survive. The unknown name, the negative count,
        // the non-number and the three-part entry are all dropped.
        player.m_customData[KillTracker.CustomDataKey] = "Eikthyr:3,Bogus:2,TheElder:-1,Moder:x,Fader:2:1,Queen:4,Queen:5";
        KillTracker.Bind(player);
        Assert.Equal(3, KillTracker.Get("Eikthyr"));
        Assert.Equal(0, KillTracker.Get("TheElder"));
        Assert.Equal(0, KillTracker.Get("Moder"));
        Assert.Equal(0, KillTracker.Get("Fader"));
        Assert.Equal(5, KillTracker.Get("Queen"));

        // The Bonemass defeat key exists, yet an unreadable record binds to zero instead of being
        // rebuilt from it.
        player.AddUniqueKey("defeated_bonemass");
        player.m_customData[KillTracker.CustomDataKey] = "junk";
        KillTracker.Bind(player);
        Assert.Equal(0, KillTracker.Get("Bonemass"));
    }
}
