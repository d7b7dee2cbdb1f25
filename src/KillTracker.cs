using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ProgressivePowers
{
    /// <summary>
    /// Counts boss kills per character, because the game only remembers the first one.
    ///
    /// Victory sets a unique key once and never again, so "killed it twice" and "killed it once" are the
    /// same thing to the game. Powers that scale up from repeat kills need a real number. We keep it in
    /// player custom data, which saves and loads with the character.
    ///
    /// Characters that already beat a boss before this existed are seeded from the boss keys the first
    /// time we see them, where those keys are set.
    /// </summary>
    internal static class KillTracker
    {
        internal const string CustomDataKey = "ProgressivePowers.Kills";

        private static readonly Dictionary<string, int> counts = new Dictionary<string, int>();
        private static Player boundPlayer;
        private static bool loaded;

        // Whether the "no kill record" message has been logged for the bound character, so retries
        // do not repeat it.
        private static bool reportedFresh;

        internal static int Get(string yamlName) => counts.TryGetValue(yamlName, out int count) ? count : 0;

        internal static IEnumerable<KeyValuePair<string, int>> All => counts;

        /// <summary>Loads the kill counts stored on a character, or seeds them from its boss keys.</summary>
        internal static void Bind(Player player)
        {
            if (player == null) return;
            // The once-only log flag is cleared only when the character changes, so rebinding the
            // same character keeps it quiet.
            if (boundPlayer != player) reportedFresh = false;
            boundPlayer = player;
            // Counts are cleared before loading, so one character's kills never carry over to
            // another, and loading after a fresh parse never merges into stale data.
            counts.Clear();
            loaded = false;

            if (player.m_customData.TryGetValue(CustomDataKey, out string stored) && !string.IsNullOrEmpty(stored))
            {
                // Counts are marked loaded even if every entry was dropped during parsing, so an
                // unreadable record is not replaced by seeding from keys.
                Parse(stored);
                loaded = true;
                Jotunn.Logger.LogDebug($"Loaded boss kills for {player.GetPlayerName()}: {Serialize()}");
            }
            else
            {
                Migrate(player);
            }
        }

        /// <summary>
        /// Makes sure a character is counted before anything is recorded. No-op once the character is
        /// bound and loaded.
        /// </summary>
        internal static void EnsureLoaded(Player player)
        {
            if (player == null) return;
            // Rebinding is skipped only for the same character once loaded; an unloaded one
            // retries seeding, because its unique keys may arrive late.
            if (boundPlayer == player && loaded) return;
            Bind(player);
        }

        private static void Migrate(Player player)
        {
            foreach (BossPower power in PowerDefinitions.All)
            {
                // Anything already defeated is credited with one kill, the old on/off behaviour.
                if (player.HaveUniqueKey(power.BossKey)) counts[power.YamlName] = 1;
            }

            if (counts.Count > 0)
            {
                loaded = true;
                // The seed is saved at once, so later loads read the stored record and never seed
                // again over real counts.
                Save(player);
                Jotunn.Logger.LogInfo($"No kill record for {player.GetPlayerName()}; seeded from defeated_* keys: {Serialize()}");
            }
            else if (!reportedFresh)
            {
                // Left with loaded == false, the record is attempted again on the next bind, and the
                // message is logged only once.
                reportedFresh = true;
                Jotunn.Logger.LogDebug($"No kill record for {player.GetPlayerName()} and no defeated_* keys yet; retrying until they load.");
            }
        }

        internal static void RecordKill(Player player, BossPower power, int count = 1)
        {
            EnsureLoaded(player);
            counts.TryGetValue(power.YamlName, out int before);
            counts[power.YamlName] = before + count;
            // The character is marked bound and loaded even if seeding found nothing, so the count
            // just recorded is saved and later flushes are not skipped.
            boundPlayer = player;
            loaded = true;
            Save(player);
            Jotunn.Logger.LogInfo(count == 1
                ? $"Recorded {power.YamlName} kill #{before + 1}."
                : $"Recorded {count} {power.YamlName} kills, {before + count} in total.");
        }

        internal static void ResetKills(Player player, BossPower power)
        {
            EnsureLoaded(player);
            counts.TryGetValue(power.YamlName, out int before);
            // The entry is set to zero instead of removed, so a stored zero stays and the
            // character is not seeded again from its keys.
            counts[power.YamlName] = 0;
            boundPlayer = player;
            loaded = true;
            Save(player);
            Jotunn.Logger.LogInfo($"Reset {power.YamlName} kills from {before} to 0.");
        }

        /// <summary>Writes the counts back to the character's custom data if it is the bound, loaded one.</summary>
        internal static void Flush(Player player)
        {
            // Counts belonging to another character, or counts never loaded, are never written
            // over this character's data.
            if (player == null || boundPlayer != player || !loaded) return;
            Save(player);
        }

        private static void Save(Player player)
        {
            if (player == null) return;
            player.m_customData[CustomDataKey] = Serialize();
        }

        private static string Serialize()
        {
            StringBuilder sb = new StringBuilder();
            foreach (KeyValuePair<string, int> entry in counts)
            {
                // Negative counts are never written; Parse drops them as well, so they cannot
                // survive a save and load.
                if (entry.Value < 0) continue;
                if (sb.Length > 0) sb.Append(',');
                // The format is "name:count" pairs joined by commas, for example
                // "Eikthyr:3,TheElder:1"; a name containing ',' or ':' would not read back.
                sb.Append(entry.Key).Append(':').Append(entry.Value);
            }
            return sb.ToString();
        }

        private static void Parse(string raw)
        {
            foreach (string pair in raw.Split(','))
            {
                string[] parts = pair.Split(':');
                // Malformed pairs, including the empty string left by an empty record, are skipped
                // silently.
                if (parts.Length != 2) continue;

                // Only boss names we know are kept; unknown entries are warned about and dropped.
                string name = parts[0].Trim();
                if (PowerDefinitions.ByYamlName(name) == null)
                {
                    Jotunn.Logger.LogWarning($"Ignoring unknown boss '{name}' in stored kill counts.");
                    continue;
                }

                // A count that fails to parse or is negative is dropped, so that boss reads as 0
                // kills; a duplicate name keeps the last value.
                if (int.TryParse(parts[1].Trim(), out int count) && count >= 0) counts[name] = count;
            }
        }
    }
}
