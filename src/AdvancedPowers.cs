/*
 * Loads optional per-power level definitions from Powers.yaml and answers which effects a power
 * grants at a given level. A SyncedConfigFile ties the file to the AdvancedPowersYaml config
 * entry. That entry's text is parsed into a table of power name, level and effect list, and the
 * new table replaces the old one only when parsing succeeds. Lookups report false while the
 * feature is off or a power is absent, so callers fall back to built-in features. Edits to the
 * entry are debounced, then reparsed before passives refresh, and Shutdown detaches the handler.
 */
using ProgressivePowers.Common;
using ProgressivePowers.Modules;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using YamlDotNet.Serialization;

namespace ProgressivePowers
{
    // Powers.yaml: defines each power's levels, which effects unlock at which level, and the
    // numbers. Saving the file applies it live.
    internal static class AdvancedPowers
    {
        private const string FileName = "Powers.yaml";

        /// <summary>
        /// Matches the key EnableAdvancedPowers is bound under, and the name the generated file
        /// header refers to.
        /// </summary>
        internal const string ToggleName = "Enable Advanced Power Config";

        // Replaced wholesale, never edited. Keyed by YamlName.
        private static Dictionary<string, Dictionary<int, List<PassiveEffect>>> table =
            new Dictionary<string, Dictionary<int, List<PassiveEffect>>>();

        /// <summary>
        /// Created by Initialize and set back to null by Shutdown.
        /// </summary>
        private static SyncedConfigFile file;
        /// <summary>
        /// Kept so Shutdown can unsubscribe the very same delegate instance; a fresh lambda would
        /// not match and the handler would stay attached.
        /// </summary>
        private static EventHandler yamlChanged;

        /// <summary>
        /// The null check lets lookups run before the config entries are bound; they then report
        /// the feature as disabled.
        /// </summary>
        internal static bool Enabled => ValConfig.EnableAdvancedPowers != null && ValConfig.EnableAdvancedPowers.Value;

        internal static void Initialize()
        {
            file = new SyncedConfigFile(FileName, ValConfig.AdvancedPowersYaml, BuildDefaultYaml, null);
            // If file setup or the first parse throws, table keeps its empty starting value, so
            // every lookup returns false and the built-in features apply; the change handler below
            // is still attached.
            try
            {
                file.Initialize();
                ReloadFromConfig();
            }
            catch (Exception e)
            {
                Logger.LogError($"Could not initialize {FileName}; the built-in features stay in use: {e.Message}");
            }

            // Changes go through the debouncer, so a burst of edits causes one reparse and refresh.
            yamlChanged = (s, e) => ConfigChangeDebouncer.Schedule("AdvancedPowers", () =>
            {
                // Reparse first, so the coverage report, the generation bump and the refresh all
                // see the new table.
                ReloadFromConfig();
                LevelRequirements.QueueCoverageReport();
                ValConfig.MarkChanged();
                PassivePowerManager.Refresh(true);
            });
            ValConfig.AdvancedPowersYaml.SettingChanged += yamlChanged;
        }

        internal static void Shutdown()
        {
            ValConfig.AdvancedPowersYaml.SettingChanged -= yamlChanged;
            file?.Shutdown();
            file = null;
        }

        /// <summary>
        /// Returns false when disabled or when the power is not in the file, which tells the caller
        /// to use the built-in features. Returns true with an empty list when the power is listed
        /// but the level is not: with levels 1 and 3 defined, level 2 gives true and no effects.
        /// </summary>
        internal static bool TryGetEffects(BossPower power, int level, out IReadOnlyList<PassiveEffect> effects)
        {
            effects = PowerDefinitions.NoEffects;
            if (!Enabled || !table.TryGetValue(power.YamlName, out var levels))
            {
                return false;
            }
            if (levels.TryGetValue(level, out var l))
            {
                effects = l;
            }
            return true;
        }

        /// <summary>
        /// For a listed power, the highest level key is its length: levels {1, 3, 5} give 5. A
        /// listed power with no levels gives true with 0.
        /// </summary>
        internal static bool TryGetMaxLevel(BossPower power, out int maxLevel)
        {
            maxLevel = 0;
            if (!Enabled || !table.TryGetValue(power.YamlName, out var levels))
            {
                return false;
            }
            if (levels.Count > 0)
            {
                maxLevel = levels.Keys.Max();
            }
            return true;
        }

        /// <summary>
        /// Blank text clears the table so every power falls back. A parse failure (null) leaves the
        /// previous table in place, so a bad save does not strip powers mid-game.
        /// </summary>
        private static void ReloadFromConfig()
        {
            string doc = ValConfig.AdvancedPowersYaml.Value;
            if (string.IsNullOrWhiteSpace(doc))
            {
                table = new Dictionary<string, Dictionary<int, List<PassiveEffect>>>();
                return;
            }
            var parsed = Parse(doc);
            if (parsed != null)
            {
                table = parsed;
            }
        }

        /// <summary>
        /// Builds a new table from the YAML text. Returns null only when the text is not valid
        /// YAML, and an empty table when the document holds no mapping. Unknown powers,
        /// out-of-range levels and unknown effect names are skipped with a warning rather than
        /// failing the whole file.
        /// </summary>
        private static Dictionary<string, Dictionary<int, List<PassiveEffect>>> Parse(string text)
        {
            Dictionary<string, Dictionary<string, object>> raw;
            try
            {
                // Level values are typed object, so YamlDotNet returns nested mappings as
                // Dictionary<object, object>, which the effect loop below checks for.
                raw = new DeserializerBuilder().Build().Deserialize<Dictionary<string, Dictionary<string, object>>>(text);
            }
            catch (Exception e)
            {
                Logger.LogError($"{FileName} is not valid YAML, keeping the previous power definitions: {e.Message}");
                return null;
            }
            if (raw == null)
            {
                Logger.LogWarning($"{FileName} is empty; the built-in features stay in use.");
                return new Dictionary<string, Dictionary<int, List<PassiveEffect>>>();
            }

            var parsed = new Dictionary<string, Dictionary<int, List<PassiveEffect>>>();
            foreach (var power in raw)
            {
                if (PowerDefinitions.ByYamlName(power.Key) == null)
                {
                    Logger.LogWarning($"{FileName}: unknown power '{power.Key}', ignored.");
                    continue;
                }
                var levels = new Dictionary<int, List<PassiveEffect>>();
                // A power written with nothing under it deserializes to null and is treated as
                // having no levels.
                foreach (var entry in power.Value ?? new Dictionary<string, object>())
                {
                    // Keys are parsed as integers, so '01' and '1' both land on level 1, and the
                    // later one wins at the assignment below.
                    if (!int.TryParse(entry.Key, out int level) || level < 1 || level > BossPower.LevelLimit)
                    {
                        Logger.LogWarning($"{FileName}: {power.Key} has level '{entry.Key}', expected 1-{BossPower.LevelLimit}. Ignored.");
                        continue;
                    }
                    string where = $"{FileName}: {power.Key} level {level}";
                    var effects = new List<PassiveEffect>();
                    // Each effect parser appends its own entries to effects, so one level can
                    // collect several effects.
                    if (entry.Value is Dictionary<object, object> kinds)
                    {
                        foreach (var kind in kinds)
                        {
                            string name = kind.Key?.ToString();
                            var feature = EffectCatalog.Find(name);
                            if (feature == null)
                            {
                                Logger.LogWarning($"{where}: unknown effect '{name}', ignored. The header of the file lists every effect.");
                                continue;
                            }
                            feature.Parse(kind.Value, where, effects);
                        }
                    }
                    else if (entry.Value != null)
                    {
                        Logger.LogWarning($"{where}: expected effects like 'MovementSpeed: 0.05' under the level, ignored.");
                    }
                    // Stored even when the list is empty (nothing under the level, or a scalar
                    // that was warned about), so the level still counts toward the power's length.
                    levels[level] = effects;
                }
                // Gaps are reported, not filled: levels {1, 2, 4} give span 4 and count 3, so '3'
                // is logged, and TryGetEffects later returns an empty list for it.
                int span = levels.Count > 0 ? levels.Keys.Max() : 0;
                if (span == 0)
                {
                    Logger.LogInfo($"{FileName}: {power.Key} defines no levels; it grants nothing.");
                }
                else if (levels.Count < span)
                {
                    var missing = new List<string>();
                    for (int i = 1; i <= span; i++)
                    {
                        if (!levels.ContainsKey(i))
                        {
                            missing.Add(i.ToString());
                        }
                    }
                    Logger.LogInfo($"{FileName}: {power.Key} does not define level(s) {string.Join(", ", missing)}; they unlock nothing new.");
                }
                parsed[power.Key] = levels;
            }
            // Powers absent from the file are left out of the table, which makes the lookups
            // report false for them.
            foreach (var power in PowerDefinitions.All)
            {
                if (!parsed.ContainsKey(power.YamlName))
                {
                    Logger.LogWarning($"{FileName}: no entry for '{power.YamlName}', its built-in features stay in use.");
                }
            }
            return parsed;
        }

        /// <summary>
        /// Produces the text used as the file's default. It starts with a comment header listing
        /// every effect from the catalog. Then each power follows with one level per built-in
        /// feature, and that feature's AdvancedYaml rows are indented under the level.
        /// </summary>
        private static string BuildDefaultYaml()
        {
            var sb = new StringBuilder();
            sb.AppendLine("# Progressive Powers - advanced power definitions.");
            sb.AppendLine("#");
            sb.AppendLine("# Only used while 'Enable Advanced Power Config' is true in the mod's .cfg. It then replaces");
            sb.AppendLine("# the 'Power N' feature entries of that file for every power listed here; a power left out");
            sb.AppendLine("# keeps its entries there. Saving this file applies it live.");
            sb.AppendLine("#");
            sb.AppendLine("# Layout is power -> level -> effects. A level may hold any number of effects, and");
            sb.AppendLine("# the same effect may appear at several levels; numbers add up as levels unlock. A level");
            sb.AppendLine("# with nothing under it unlocks nothing new. A number of 0, a resistance of Normal or a");
            sb.AppendLine("# toggle of false switches that entry off.");
            sb.AppendLine("#");
            sb.AppendLine("# A power has as many levels as the highest one listed for it, from 1 up to " + BossPower.LevelLimit + ",");
            sb.AppendLine("# so add levels to lengthen a power or remove them to shorten it. Give every level");
            sb.AppendLine("# past 7 its kill requirements in Levels.yaml too, or it unlocks for free.");
            sb.AppendLine("#");
            sb.AppendLine("# The defaults below reproduce the built-in features exactly.");
            sb.AppendLine("#");
            sb.AppendLine("# Numbers are fractions of the base value unless marked (units): -0.3 is 30% less,");
            sb.AppendLine("# 0.3 is 30% more.");
            foreach (var feature in EffectCatalog.Numbers)
                sb.AppendLine($"#   {feature.Key,-20}{feature.Doc}");
            sb.AppendLine("#");
            sb.AppendLine("# Toggles are true or false.");
            foreach (var feature in EffectCatalog.Toggles)
                sb.AppendLine($"#   {feature.Key,-20}{feature.Doc}");
            sb.AppendLine("#");
            sb.AppendLine("# Tables take one row per line, or several rows in braces, as in");
            sb.AppendLine("# Resistance: { Fire: Resistant, Frost: Resistant }.");
            foreach (var feature in EffectCatalog.Tables)
            {
                // Rows shorter than 48 characters are padded, so the doc text of every short row
                // starts in the same column.
                string row = "#   " + feature.Key + ": " + feature.Shape;
                // long shapes take the doc text onto a line of their own
                if (row.Length < 48)
                {
                    sb.AppendLine(row.PadRight(48) + feature.Doc);
                }
                else
                {
                    sb.AppendLine(row);
                    sb.AppendLine("#       " + feature.Doc);
                }
            }
            sb.AppendLine("#");
            sb.AppendLine("# Damage types, for Resistance and DamageDealt:");
            AppendWrapped(sb, EffectCatalog.DamageTargets.Select(t => t.Name));
            sb.AppendLine("#   Melee is blunt, slash and pierce; Elemental is fire, frost, lightning, poison and");
            sb.AppendLine("#   spirit; All is every type. Pure (typeless damage) is for DamageDealt only.");
            sb.AppendLine("# Resistance modifiers:");
            sb.AppendLine("#   Normal, SlightlyResistant, Resistant, VeryResistant, Immune, Ignore, SlightlyWeak, Weak,");
            sb.AppendLine("#   VeryWeak");
            sb.AppendLine("# Skills, for SkillLevel, SkillGain and AttackDamage:");
            // Wrapped so no comment line grows too long; All goes last.
            AppendWrapped(sb, Enum.GetNames(typeof(Skills.SkillType)).Where(n => n != "None" && n != "All").Concat(new[] { "All" }));
            sb.AppendLine("# HealthTick heals Health every Interval seconds (10 when left out); a negative Health");
            sb.AppendLine("# hurts instead. MinHealth is optional and pauses the tick while health is below that");
            sb.AppendLine("# fraction of the maximum.");
            sb.AppendLine();
            foreach (var power in PowerDefinitions.All)
            {
                sb.AppendLine(power.YamlName + ":");
                // Levels are numbered from 1 in feature order, so a power with three built-in
                // features gets levels 1 to 3.
                for (int i = 0; i < power.Features.Length; i++)
                {
                    sb.AppendLine($"  {i + 1}:");
                    // A multi-line AdvancedYaml is split and each row gets four spaces, nesting it
                    // under the level key.
                    foreach (string row in power.Features[i].AdvancedYaml().Split('\n'))
                    {
                        sb.AppendLine("    " + row);
                    }
                }
                sb.AppendLine();
            }
            return sb.ToString();
        }

        // comma-separated on commented lines, wrapped before a line passes 92 columns
        private static void AppendWrapped(StringBuilder sb, IEnumerable<string> names)
        {
            // The row starts with the four-character prefix. A row still at that length holds no
            // name yet, so its first name goes in without a comma.
            var row = new StringBuilder("#   ");
            foreach (string name in names)
            {
                string add = row.Length > "#   ".Length ? ", " + name : name;
                // Before a row would pass 92 characters, it is closed with a trailing comma and
                // the name starts a fresh row. With the row at 85 characters, a 10-character
                // addition would make 95, so it wraps.
                if (row.Length + add.Length > 92)
                {
                    sb.AppendLine(row.Append(',').ToString());
                    row.Clear().Append("#   ").Append(name);
                }
                else
                {
                    row.Append(add);
                }
            }
            // The last row is written without a trailing comma; with no names it is just the
            // prefix.
            sb.AppendLine(row.ToString());
        }
    }
}
