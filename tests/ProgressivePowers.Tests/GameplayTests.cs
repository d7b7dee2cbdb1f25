/*
 * Runs the plug-in's single-player jobs end to end. Each test gets a fresh folder from
 * Host.NewFolder, feeds console lines to the host program through Host.Run, and checks what it
 * printed and the character file it saved under characters. Where a test runs the host twice in
 * one folder, the second run starts from what the first saved. Host.Settings rewrites the whole
 * .cfg before a run.
 */
using System.IO;
using Xunit;

namespace ProgressivePowers.Tests;

/// <summary>The single-player jobs, each run from the host's start.</summary>
public class GameplayTests
{
    [Fact]
    public void BossKillCountsOnlyWithinCreditRange()
    {
        string folder = Host.NewFolder();
        // Two kills are sent, the first with an extra 500, and the asserts allow exactly one of
        // them to be recorded, with a saved count of 1.
        string output = Host.Run(folder, new[] { "kill Eikthyr 500", "wait 3", "kill Eikthyr", "quit" });

        Assert.Contains("Recorded Eikthyr kill #1.", output);
        Assert.DoesNotContain("kill #2", output);
        Assert.Contains("data ProgressivePowers.Kills=Eikthyr:1", File.ReadAllText(Path.Combine(folder, "characters", "Player.txt")));
    }

    [Fact]
    public void KillRecordsSeedFromKeysAndSurviveRestart()
    {
        string folder = Host.NewFolder();
        Directory.CreateDirectory(Path.Combine(folder, "characters"));
        // The character file exists before the first start, holding two defeated_ keys and no kill
        // record.
        File.WriteAllLines(Path.Combine(folder, "characters", "Ann.txt"), new[] { "unique defeated_eikthyr", "unique defeated_gdking" });

        string first = Host.Run(folder, new[] { "kill Eikthyr", "quit" }, "--name", "Ann");
        string second = Host.Run(folder, new[] { "pp_givekills Eikthyr" }, "--name", "Ann");

        // Each key becomes one kill, with gdking counting for TheElder, so the live Eikthyr kill
        // that follows is Eikthyr's second.
        Assert.Contains("seeded from defeated_* keys: Eikthyr:1,TheElder:1", first);
        Assert.Contains("Recorded Eikthyr kill #2.", first);
        // The second run starts from the saved count of 2, and pp_givekills with no count adds
        // one, giving 3.
        Assert.Contains("Ann now has Eikthyr x3.", second);
    }

    [Fact]
    public void LevelsFollowKillsAndOverrideNeedsCheats()
    {
        string folder = Host.NewFolder();
        Host.Settings(folder, "[Client config]", "Debug Level Override = 5");
        string output = Host.Run(folder, new[]
        {
            "pp_givekills TheElder 1", "pp_givekills Bonemass 1", "use GP_TheElder", "wait 1.5", "hover GP_TheElder",
            "devcommands", "hover GP_TheElder",
        });

        Assert.Contains("Debug Level Override is set but ignored", output);
        // One kill each of TheElder and Bonemass shows level 2 at first; only after devcommands
        // does the override of 5 show.
        Assert.Contains("Mastery level 2/7", output);
        Assert.Contains("Mastery level 5/7", output);
    }

    [Fact]
    public void PassiveCarriesUnlockedLevelsAndHidesFromStatusBarWhenSet()
    {
        string folder = Host.NewFolder();
        string shown = Host.Run(folder, new[] { "pp_givekills Eikthyr", "use GP_Eikthyr", "wait 1.5", "effects" });
        // Written after the first run, so the second run keeps the saved attunement and only the
        // display setting changes.
        Host.Settings(folder, "[General]", "Show Passive In Status Bar = false");
        string hidden = Host.Run(folder, new[] { "effects", "compendium" });

        Assert.Contains("Eikthyr (PP_Eikthyr):\n<color=orange>Mastery level 1/7</color>\n\nRun stamina cost -30%\n<color=#808080>Jump stamina cost", shown);
        Assert.Contains("No status effects.", hidden);
        Assert.Contains("<color=orange>Eikthyr: mastery level 1/7</color>\n\nRun stamina cost -30%", hidden);
    }

    [Fact]
    public void AttunementsReplaceTheOldestAndReleaseOnReuse()
    {
        string folder = Host.NewFolder();
        Host.Settings(folder, "[General]", "Max Attuned Powers = 3");
        string output = Host.Run(folder, new[]
        {
            "use GP_Eikthyr", "wait 1.5", "use GP_TheElder", "wait 1.5", "use GP_Bonemass", "wait 1.5",
            "hover GP_Moder", "use GP_Moder", "wait 1.5", "hover GP_Eikthyr", "use GP_TheElder", "hover GP_TheElder",
        });

        // All three slots are full, so hovering Moder names Eikthyr, the first one attuned, as the
        // one it would push out.
        Assert.Contains("[<color=yellow><b>E</b></color>] Attune (replaces Eikthyr)", output);
        // Using The Elder while it is attuned releases it instead of attuning it again, which
        // leaves Bonemass and Moder saved.
        Assert.Contains("[Center] Released The Elder", output);
        Assert.Contains("data ProgressivePowers.Attuned=Bonemass,Moder", File.ReadAllText(Path.Combine(folder, "characters", "Player.txt")));
        Assert.Contains("power GP_Moder", File.ReadAllText(Path.Combine(folder, "characters", "Player.txt")));
    }

    [Fact]
    public void TooltipsListLockedFeaturesPerSettingAndCompendiumCombinesPowers()
    {
        string folder = Host.NewFolder();
        Host.Settings(folder, "[General]", "Max Attuned Powers = 2");
        // Every boss gets one kill, then Bonemass goes back to zero so The Elder's feature that
        // needs a Bonemass kill stays locked.
        string locked = Host.Run(folder, new[]
        {
            "pp_givekills all", "pp_resetkills Bonemass", "use GP_TheElder", "wait 1.5", "use GP_Moder", "wait 1.5",
            "hover GP_TheElder", "compendium",
        });
        // The whole file is rewritten, so Max Attuned Powers is repeated to keep both attunements
        // from the first run.
        Host.Settings(folder, "[General]", "Max Attuned Powers = 2", "Show Locked Features = false");
        string unlockedOnly = Host.Run(folder, new[] { "hover GP_TheElder" });

        Assert.Contains("Mastery level 1/7</color>\n\nHealth regeneration +15%\n<color=#808080>Chopping damage +30%  (needs Bonemass x1)</color>", locked);
        Assert.Contains("<color=yellow>Attuned Forsaken powers</color>\n<color=orange>Moder: mastery level 4/7</color>\n<color=orange>The Elder: mastery level 1/7</color>", locked);
        Assert.Contains("Carry weight +150", locked);
        // With locked features hidden, the text goes straight from the one unlocked feature to the
        // attunement part.
        Assert.Contains("Mastery level 1/7</color>\n\nHealth regeneration +15%\n\nAttuned", unlockedOnly);
    }

    [Fact]
    public void ActivationIsBlockedByDefaultElseFiresEveryAttunement()
    {
        string folder = Host.NewFolder();
        Host.Settings(folder, "[General]", "Max Attuned Powers = 2");
        string blocked = Host.Run(folder, new[] { "use GP_Moder", "wait 1.5", "use GP_TheElder", "wait 1.5", "power" });
        Host.Settings(folder, "[General]", "Max Attuned Powers = 2", "Block Power Activation = false");
        // This run keeps both attunements from the first, and with blocking off a single press
        // gives both powers' effects.
        string allowed = Host.Run(folder, new[] { "power", "effects", "hud" });

        Assert.Contains("[Center] Forsaken powers cannot be activated", blocked);
        Assert.Contains("Moder (GP_Moder):", allowed);
        Assert.Contains("The Elder (GP_TheElder):", allowed);
        // The Elder is selected (600 s); Moder's 1200 s is the longest, and wins.
        Assert.Contains("text '20m 0s'", allowed);
    }

    [Fact]
    public void AdminCommandsGrantAndResetOnTheHost()
    {
        string folder = Host.NewFolder();
        string output = Host.Run(folder, new[]
        {
            "pp_givekills TheElder 2", "pp_givekills all 3 Player", "pp_resetkills Eikthyr",
            "pp_givekills Eikthyr 0", "pp_givekills Eikthyr 2 Nobody",
        });

        Assert.Contains("[Center] Boss kills granted: The Elder x2\nPlayer now has TheElder x2.", output);
        // TheElder had 2 from the first command, so adding 3 to every boss gives it 5, while the
        // others show 3.
        Assert.Contains("Player now has Eikthyr x3, TheElder x5, Bonemass x3, Moder x3, Yagluth x3, Queen x3, Fader x3.", output);
        Assert.Contains("[Center] Boss kills reset: Eikthyr", output);
        // After the reset Eikthyr has 0, and the following count of 0 is refused, so 0 is what
        // stays.
        Assert.Contains("Player now has Eikthyr x0.", output);
        Assert.Contains("Count must be between 1 and 1000.", output);
        Assert.Contains("No player named 'Nobody' is online.", output);
    }
}
