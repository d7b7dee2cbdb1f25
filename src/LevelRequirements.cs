/*
 * Keeps a table of mastery requirements for each power, mapping power name to level to boss name
 * to kill count. The table is read from a YAML config setting and falls back to a generated
 * default when the text is blank or empty, or when Initialize throws. Initialize sets up the
 * synced file and subscribes to three setting-change events, and Shutdown detaches them. A YAML
 * edit is debounced, then reparsed, checked for coverage and pushed to the passive manager.
 * GetLevel climbs levels while the cumulative requirements are met by KillTracker counts. The same
 * generated progression feeds both the default table and the commented default YAML text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using HarmonyLib;
using YamlDotNet.Serialization;
using ProgressivePowers.Common;

namespace ProgressivePowers
{
    internal static class LevelRequirements
    {
        private const string FileName      = "Levels.yaml";
        private const string LegacyFileName = "ProgressivePowers.Levels.yaml";
        /// <summary>
        /// Set by Initialize and cleared by Shutdown; null at any other time.
        /// </summary>
        private static SyncedConfigFile? file;
        /// <summary>
        /// The handlers are kept in fields so Shutdown can detach the exact delegate instances; a
        /// new lambda would not unsubscribe anything.
        /// </summary>
        private static EventHandler? overrideChanged, yamlChanged, advancedToggled;

        internal static void Initialize()
        {
            file = new SyncedConfigFile(FileName, ValConfig.LevelRequirementsYaml, BuildDefaultYaml, LegacyFileName);
            try
            {
                file.Initialize();
                // Reload runs first so the coverage report below checks the freshly parsed table
                // and not the static default.
                ReloadFromConfig();
                ReportUncoveredLevels();
            }
            catch (Exception ex)
            {
                Logger.LogError($"Could not initialize level requirements, falling back to defaults: {ex.Message}");
                // The catch does not return, so the event subscriptions below are still made after
                // a failed start.
                table = BuildDefaultTable();
            }

            // Clearing the latch lets GetLevel warn again after the override value changes.
            overrideChanged = (s, e) => warnedOverrideNeedsCheats = false;
            ValConfig.DebugLevelOverride.SettingChanged += overrideChanged;
            // Debounced under its own key; the steps run in order, so the forced refresh sees the
            // new table and the new generation mark.
            yamlChanged = (s, e) => ConfigChangeDebouncer.Schedule("LevelRequirements", () => {
                ReloadFromConfig();
                QueueCoverageReport();
                ValConfig.MarkChanged();
                PassivePowerManager.Refresh(true);
            });
            ValConfig.LevelRequirementsYaml.SettingChanged += yamlChanged;
            // Enabling advanced powers can change MaxLevel, which changes which levels count as
            // uncovered.
            advancedToggled = (s, e) => QueueCoverageReport();
            ValConfig.EnableAdvancedPowers.SettingChanged += advancedToggled;
        }

        internal static void Shutdown()
        {
            ValConfig.DebugLevelOverride.SettingChanged -= overrideChanged;
            ValConfig.LevelRequirementsYaml.SettingChanged -= yamlChanged;
            ValConfig.EnableAdvancedPowers.SettingChanged -= advancedToggled;
            // The null-conditional covers Shutdown being called before Initialize.
            file?.Shutdown();
            file = null;
        }

        private static void ReloadFromConfig()
        {
            string text = ValConfig.LevelRequirementsYaml.Value;
            // Blank text resets to defaults, unlike a parse error, which keeps the current table.
            if (string.IsNullOrWhiteSpace(text))
            {
                table = BuildDefaultTable();
                return;
            }

            var parsed = Parse(text);
            // A null result means invalid YAML, so the previous table stays active.
            if (parsed != null)
                table = parsed;
        }

        /// <summary>Returns null if the text is not valid YAML, meaning: keep the old table.</summary>
        private static Dictionary<string, Dictionary<int, Dictionary<string, int>>>? Parse(string text)
        {
            // Every leaf is read as a string, so one bad count is skipped below instead of failing
            // the whole document.
            Dictionary<string, Dictionary<string, Dictionary<string, string>>> raw;
            try
            {
                raw = new DeserializerBuilder().Build()
                    .Deserialize<Dictionary<string, Dictionary<string, Dictionary<string, string>>>>(text);
            }
            catch (Exception ex)
            {
                Logger.LogError($"{FileName} is not valid YAML, keeping the previous requirements: {ex.Message}");
                return null;
            }

            // An empty YAML document deserializes to null, which is treated as a request for the
            // defaults.
            if (raw == null)
            {
                Logger.LogWarning($"{FileName} is empty, using defaults.");
                return BuildDefaultTable();
            }

            var result = new Dictionary<string, Dictionary<int, Dictionary<string, int>>>();
            foreach (var powerEntry in raw)
            {
                if (PowerDefinitions.ByYamlName(powerEntry.Key) == null)
                {
                    Logger.LogWarning($"{FileName}: unknown power '{powerEntry.Key}', ignored.");
                    continue;
                }

                var levels = new Dictionary<int, Dictionary<string, int>>();
                // A power key with no value yields a null level map, which is treated as having no
                // levels defined.
                foreach (var levelEntry in powerEntry.Value ?? new Dictionary<string, Dictionary<string, string>>())
                {
                    // Level keys must be integers from 1 to LevelLimit (100); for example, "0",
                    // "101" or "x" are skipped.
                    if (!int.TryParse(levelEntry.Key, out int lvl) || lvl < 1 || lvl > BossPower.LevelLimit)
                    {
                        Logger.LogWarning($"{FileName}: {powerEntry.Key} has level '{levelEntry.Key}', expected 1-{BossPower.LevelLimit}. Ignored.");
                        continue;
                    }

                    var reqs = new Dictionary<string, int>();
                    foreach (var rawReq in levelEntry.Value ?? new Dictionary<string, string>())
                    {
                        // Boss names are checked against the same power definitions, so
                        // requirement keys share the power naming.
                        if (PowerDefinitions.ByYamlName(rawReq.Key) == null)
                        {
                            Logger.LogWarning($"{FileName}: {powerEntry.Key} level {lvl} requires unknown boss '{rawReq.Key}', ignored.");
                            continue;
                        }
                        if (!int.TryParse(rawReq.Value, out int count) || count < 0)
                        {
                            Logger.LogWarning($"{FileName}: {powerEntry.Key} level {lvl} has a bad kill count for '{rawReq.Key}', ignored.");
                            continue;
                        }
                        if (count > 0) // explicit 0 == level at no cost, same as not listing the boss
                            reqs[rawReq.Key] = count;
                    }
                    // A level is stored even if every requirement was dropped; an empty map makes
                    // it free, and it still counts as defined in the coverage report.
                    levels[lvl] = reqs;
                }
                result[powerEntry.Key] = levels;
            }

            // Defaults are built lazily, at most once per parse, and only if some power has no
            // entry.
            Dictionary<string, Dictionary<int, Dictionary<string, int>>>? defaults = null;
            foreach (var def in PowerDefinitions.All)
            {
                if (!result.ContainsKey(def.YamlName))
                {
                    defaults ??= BuildDefaultTable();
                    result[def.YamlName] = defaults[def.YamlName];
                    Logger.LogWarning($"{FileName}: no entry for '{def.YamlName}', using defaults for it.");
                }
            }
            return result;
        }

        private static void ReportUncoveredLevels()
        {
            foreach (var def in PowerDefinitions.All)
            {
                // When the power is absent, levels stays null and every level up to MaxLevel is
                // reported.
                table.TryGetValue(def.YamlName, out var levels);
                var missing = new List<string>();
                // Only levels up to the power's MaxLevel are checked; higher entries in the table
                // are neither used nor reported.
                for (int lvl = 1; lvl <= PowerDefinitions.MaxLevel(def); lvl++)
                    if (levels == null || !levels.ContainsKey(lvl))
                        missing.Add(lvl.ToString());
                if (missing.Count > 0)
                    Logger.LogWarning($"{FileName}: {def.YamlName} does not define level(s) {string.Join(", ", missing)}; they will unlock for free once the levels below them are met.");
            }
        }

        internal static void QueueCoverageReport()
        {
            ConfigChangeDebouncer.Schedule("ReportUncoveredLevels", ReportUncoveredLevels);
        }

        /// <summary>Cumulative requirement: the highest kill count per boss over every level up to <paramref name="level"/>.</summary>
        internal static Dictionary<string, int> CumulativeRequirement(BossPower power, int level)
        {
            // Example: level 1 {Eikthyr:1}, level 2 {TheElder:1}, level 3 {Eikthyr:2} gives
            // {Eikthyr:2, TheElder:1} for level 3. Counts take the maximum across levels, not the
            // sum.
            var needed = new Dictionary<string, int>();
            if (!table.TryGetValue(power.YamlName, out var levels))
                return needed;
            // Undefined levels add nothing, so their cumulative requirement equals the one below.
            for (int i = 1; i <= level; i++)
            {
                if (!levels.TryGetValue(i, out var reqs))
                    continue;
                foreach (var kv in reqs)
                    if (!needed.TryGetValue(kv.Key, out var cur) || kv.Value > cur)
                        needed[kv.Key] = kv.Value;
            }
            return needed;
        }

        /// <summary>Missing kill counts to reach the given level.</summary>
        internal static Dictionary<string, int> Outstanding(BossPower power, int level)
        {
            var missing = new Dictionary<string, int>();
            foreach (var kv in CumulativeRequirement(power, level))
            {
                // Example: a requirement of 3 with 1 kill leaves 2 outstanding. Met or exceeded
                // counts are omitted, so an empty result means the level is reached.
                int diff = kv.Value - KillTracker.Get(kv.Key);
                if (diff > 0)
                    missing[kv.Key] = diff;
            }
            return missing;
        }

        internal static int GetLevel(BossPower power)
        {
            // A negative override disables it.
            int debug = ValConfig.DebugLevelOverride.Value;
            if (debug >= 0)
            {
                // With cheats on, the override bypasses kill requirements entirely and is capped
                // at MaxLevel.
                if (Console.instance != null && Console.instance.IsCheatsEnabled())
                    return Math.Min(debug, PowerDefinitions.MaxLevel(power));
                if (!warnedOverrideNeedsCheats)
                {
                    warnedOverrideNeedsCheats = true;
                    Logger.LogWarning("Debug Level Override is set but ignored: it requires 'devcommands' in the console, on a world you host.");
                }
            }
            int level = 0;
            // Stops at the first unmet level. Requirements are cumulative maxima, so every higher
            // level would be unmet as well.
            for (int i = 1; i <= PowerDefinitions.MaxLevel(power); i++)
            {
                if (Outstanding(power, i).Count > 0)
                    break;
                level = i;
            }
            return level;
        }

        /// <summary>
        /// The generated progression for power <paramref name="powerIndex"/>, one step per level: its own boss
        /// killed once, then each later boss in order once, then alternating between its own boss and the last
        /// boss, one more kill each time. Returns <paramref name="levelCount"/> pairs in level order.
        /// </summary>
        private static List<KeyValuePair<string, int>> DefaultLevels(int powerIndex, int levelCount)
        {
            var defs = PowerDefinitions.All;
            string a = defs[powerIndex].YamlName;               // this power's own boss
            string b = defs[defs.Length - 1].YamlName;          // the last boss
            var kills = new Dictionary<string, int>();
            var steps = new List<KeyValuePair<string, int>>();

            // Starting at the power's own index makes the first step its own boss, followed by
            // each later boss once.
            int i = powerIndex;
            bool alternate = true; // once the boss order runs out: own boss, then the last boss, in turn
            for (int lvl = 1; lvl <= levelCount; lvl++)
            {
                string name;
                int killNumber;
                if (i < defs.Length)
                {
                    name = defs[i].YamlName;
                    killNumber = 1;
                    i++;
                }
                else
                {
                    // Example with three definitions and powerIndex 1: level 1 is defs[1]:1, level
                    // 2 is defs[2]:1, then defs[1]:2, defs[2]:2, defs[1]:3. For the last power a
                    // equals b, so every extra step adds one kill of that boss.
                    name = (a == b) ? a : alternate ? a : b;
                    alternate = !alternate;
                    killNumber = kills.TryGetValue(name, out int prev) ? prev + 1 : 1;
                }
                // Records the latest kill number per boss, so each repeat of the same boss asks
                // for one more kill.
                kills[name] = killNumber;
                steps.Add(new KeyValuePair<string, int>(name, killNumber));
            }
            return steps;
        }

        private static Dictionary<string, Dictionary<int, Dictionary<string, int>>> BuildDefaultTable()
        {
            var table = new Dictionary<string, Dictionary<int, Dictionary<string, int>>>();
            for (int p = 0; p < PowerDefinitions.All.Length; p++)
            {
                var levels = new Dictionary<int, Dictionary<string, int>>();
                // Generates LevelLimit levels, each with a single boss requirement, so the default
                // table covers any MaxLevel up to the limit.
                var steps = DefaultLevels(p, BossPower.LevelLimit);
                for (int lvl = 0; lvl < steps.Count; lvl++)
                    levels[lvl + 1] = new Dictionary<string, int> { { steps[lvl].Key, steps[lvl].Value } };
                table[PowerDefinitions.All[p].YamlName] = levels;
            }
            return table;
        }

        private static string BuildDefaultYaml()
        {
            var sb = new StringBuilder();
            sb.AppendLine("# Progressive Powers - mastery level requirements.");
            sb.AppendLine("#");
            sb.AppendLine("# Each power has 7 levels, or as many as Powers.yaml gives it while the advanced power");
            sb.AppendLine("# config is on; a level without an entry here unlocks for free. A level lists boss kill");
            sb.AppendLine("# counts; ALL of them must be met, and levels are cumulative - reaching level 3 also");
            sb.AppendLine("# requires levels 1 and 2. That is why each level below only names what it adds.");
            sb.AppendLine("#");
            sb.AppendLine("# Counts are repeat kills by your own character, so you can mix them freely:");
            sb.AppendLine("#   4: { Eikthyr: 3, TheElder: 2 }");
            sb.AppendLine("# means level 4 needs three Eikthyr kills and two Elder kills.");
            sb.AppendLine("#");
            // The list comes from the same definitions Parse validates against, so the names it
            // shows are the accepted ones.
            sb.AppendLine("# Valid boss names: " + string.Join(", ", Array.ConvertAll(PowerDefinitions.All, p => p.YamlName)));
            sb.AppendLine();
            for (int p = 0; p < PowerDefinitions.All.Length; p++)
            {
                sb.AppendLine(PowerDefinitions.All[p].YamlName + ":");
                // Writes one level per feature of the power, while the in-memory default table
                // holds LevelLimit levels.
                var steps = DefaultLevels(p, PowerDefinitions.All[p].Features.Length);
                for (int lvl = 0; lvl < steps.Count; lvl++)
                    sb.AppendLine($"  {lvl + 1}: {{ {steps[lvl].Key}: {steps[lvl].Value} }}");
                sb.AppendLine();
            }
            return sb.ToString();
        }

        /// <summary>
        /// Initialized with defaults when the type loads, so lookups work before Initialize and
        /// after a failed parse.
        /// </summary>
        private static Dictionary<string, Dictionary<int, Dictionary<string, int>>> table = BuildDefaultTable();
        /// <summary>
        /// Ensures the override-needs-cheats warning is logged once until the override setting
        /// changes.
        /// </summary>
        private static bool warnedOverrideNeedsCheats;
    }
}
