/*
 * Starts a host process with scripted console input, then checks the config files it wrote and the
 * text it printed. The three tests cover a first start writing defaults and registering commands,
 * a legacy levels file name being taken over, and a broken levels file leaving the defaults in
 * force.
 */
using System.IO;
using Xunit;

namespace ProgressivePowers.Tests;

public class StartTests
{
    [Fact]
    public void StartWritesDefaultsAndRegistersCommands()
    {
        string folder = Host.NewFolder();
        // These inputs print the help listing, the usage text for a bare pp_givekills and the
        // unknown-boss error, and quit ends the output with Bye.
        string output = Host.Run(folder, new[] { "help", "pp_givekills", "pp_givekills Nobody", "quit" });

        string cfg = Host.Config(folder, "BralaDex.ProgressivePowers.cfg");
        foreach (string section in new[] { "[Client config]", "[General]", "[Power 1 - Eikthyr]", "[Power 7 - Fader]" })
            Assert.Contains(section, cfg);
        // The check pins the default of 200 together with its allowed range of 0 to 10000.
        Assert.Contains("# Default value: 200\n# Acceptable value range: From 0 to 10000\nKill Credit Range = 200", cfg);
        Assert.Contains("Eikthyr:\n  1: { Eikthyr: 1 }", Host.Config(folder, "ProgressivePowers", "Levels.yaml"));
        // This -0.3 is the value the hover shows as "-30%" in the broken-file test.
        Assert.Contains("    RunStaminaCost: -0.3", Host.Config(folder, "ProgressivePowers", "Powers.yaml"));

        Assert.Contains("pp_givekills <boss|all> [count] [player] - admin only", output);
        Assert.Contains("pp_resetkills <boss|all> [player] - admin only", output);
        Assert.Contains("Usage: pp_givekills <boss|all>", output);
        Assert.Contains("Unknown boss 'Nobody'. Use one of: Eikthyr, TheElder, Bonemass, Moder, Yagluth, Queen, Fader, all.", output);
        Assert.EndsWith("Bye.\n", output);
    }

    [Fact]
    public void LegacyLevelsFileIsTakenOverAtStart()
    {
        string folder = Host.NewFolder();
        string config = Path.Combine(folder, "BepInEx", "config", "ProgressivePowers");
        Directory.CreateDirectory(config);
        File.WriteAllText(Path.Combine(config, "ProgressivePowers.Levels.yaml"), "Eikthyr:\n  1: { TheElder: 4 }\n");

        string output = Host.Run(folder, new[] { "hover GP_Eikthyr" });

        Assert.Contains("Renamed ProgressivePowers.Levels.yaml to Levels.yaml.", output);
        Assert.False(File.Exists(Path.Combine(config, "ProgressivePowers.Levels.yaml")));
        Assert.Equal("Eikthyr:\n  1: { TheElder: 4 }\n", File.ReadAllText(Path.Combine(config, "Levels.yaml")));
        // The hover shows The Elder x4, so the renamed file's contents are actually in use, not
        // just moved.
        Assert.Contains("(needs The Elder x4)", output);
    }

    [Fact]
    public void BrokenLevelsFileAtStartKeepsTheDefaults()
    {
        string folder = Host.NewFolder();
        string config = Path.Combine(folder, "BepInEx", "config", "ProgressivePowers");
        Directory.CreateDirectory(config);
        // The unclosed bracket makes the file invalid YAML.
        File.WriteAllText(Path.Combine(config, "Levels.yaml"), "Eikthyr:\n  1: { Eikthyr: [oops\n");

        string output = Host.Run(folder, new[] { "hover GP_Eikthyr" });

        Assert.Contains("[Error:ProgressivePowers] Levels.yaml is not valid YAML", output);
        // Level 0 of 7 with the default Eikthyr x1 requirement shows the defaults stayed in force,
        // not an empty table.
        Assert.Contains("Mastery level 0/7</color>\n\n<color=#808080>Run stamina cost -30%  (needs Eikthyr x1)</color>", output);
    }
}
