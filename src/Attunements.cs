using HarmonyLib;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ProgressivePowers
{
    // Which Forsaken powers the local player has on, and how many at once. The game keeps one
    // power per character; the list of attunements lives in the character's custom data.
    internal static class Attunements
    {
        internal const string CustomDataKey = "ProgressivePowers.Attuned";

        internal const int MaxSlots = 8;

        // Clamped at read time, whatever the slider is set to.
        internal static int Max => ValConfig.MaxAttunedPowers != null
            ? Mathf.Clamp(ValConfig.MaxAttunedPowers.Value, 1, MaxSlots)
            : 1;

        // Every stored entry, oldest to newest, split at the first one that is currently in
        // effect: the newest Max.
        private static int FirstActive(List<BossPower> all) => System.Math.Max(0, all.Count - Max);

        // Drops the entries set aside by a lowered limit.
        private static void DropSetAside(List<BossPower> all) => all.RemoveRange(0, FirstActive(all));

        // The player's attunements, oldest first.
        internal static List<BossPower> Active(Player player)
        {
            List<BossPower> all = Stored(player);
            int first = FirstActive(all);
            return all.GetRange(first, all.Count - first);
        }

        internal static bool IsAttuned(Player player, BossPower power)
        {
            List<BossPower> all = Stored(player);
            int index = all.IndexOf(power);
            // A power that is stored but older than the newest Max entries is set aside and does
            // not count as attuned.
            return index >= 0 && index >= FirstActive(all);
        }

        // The attunement the next attunement would drop.
        internal static BossPower Displaced(Player player)
        {
            List<BossPower> all = Stored(player);
            // Null while a slot is free. Otherwise it is the oldest entry still in effect.
            return all.Count >= Max ? all[FirstActive(all)] : null;
        }

        // Makes the game's current power the newest attunement.
        internal static void Sync(Player player)
        {
            BossPower current = PowerDefinitions.ByPowerName(player.GetGuardianPowerName());
            if (current == null)
            {
                return;
            }
            List<BossPower> all = Stored(player);
            // The game's power is already the newest entry, so nothing is written.
            if (all.Count > 0 && all[all.Count - 1] == current)
            {
                return;
            }
            all.Remove(current); // re-attuning after releasing brings it back on top
            all.Add(current);
            DropSetAside(all);
            Write(player);
            Logger.LogDebug($"Attuned to {current.YamlName}; attunements are now {storedRaw}.");
        }

        // Releasing returns the main slot to the most recent attunement left in effect.
        internal static void Release(Player player, BossPower power)
        {
            if (!IsAttuned(player, power))
            {
                return;
            }
            List<BossPower> all = Stored(player);
            DropSetAside(all); // never put back later by another power being released
            all.Remove(power);
            Write(player);
            Logger.LogDebug($"Released {power.YamlName}; attunements are now {(storedRaw.Length > 0 ? storedRaw : "empty")}.");

            if (player.GetGuardianPowerName() == power.PowerName)
            {
                // If none are left, the game's power is cleared with an empty name.
                player.SetGuardianPower(all.Count > 0 ? all[all.Count - 1].PowerName : "");
            }
            else
            {
                // The current attunement is unchanged, but someone who was displaced may just
                // have come back into effect: apply its passive now rather than waiting.
                PassivePowerManager.Refresh(true);
            }
        }

        /// <summary>
        /// A single cache for whoever is read last, checked against the raw string. Reading a
        /// player with different data parses again, so callers must not keep the returned list
        /// across calls for different players.
        /// </summary>
        private static readonly List<BossPower> stored = new List<BossPower>();
        private static string storedRaw = "";

        private static List<BossPower> Stored(Player player)
        {
            if (!player.m_customData.TryGetValue(CustomDataKey, out string raw) || raw == null)
            {
                raw = "";
            }
            if (raw == storedRaw)
            {
                return stored; // hot path
            }
            stored.Clear();
            storedRaw = raw;
            foreach (string name in raw.Split(','))
            {
                string trimmed = name.Trim();
                if (trimmed.Length == 0)
                {
                    continue;
                }
                BossPower power = PowerDefinitions.ByYamlName(trimmed);
                if (power == null)
                {
                    // A power removed between versions: drop it rather than lose everything.
                    Logger.LogWarning($"Ignoring unknown power '{trimmed}' in stored attunements.");
                    continue;
                }
                // Duplicate names in the stored string collapse to one entry at its first
                // position.
                if (!stored.Contains(power))
                {
                    stored.Add(power);
                }
            }
            return stored;
        }

        private static void Write(Player player)
        {
            storedRaw = string.Join(",", stored.Select(p => p.YamlName));
            // An empty list removes the key instead of storing an empty string.
            if (storedRaw.Length == 0)
            {
                player.m_customData.Remove(CustomDataKey);
            }
            else
            {
                player.m_customData[CustomDataKey] = storedRaw;
            }
        }
    }
}
