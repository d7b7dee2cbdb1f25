/*
 * Harmony patches hook kill tracking into the local player's load and save: KillTracker.Bind runs
 * after Player.Load completes, and KillTracker.Flush runs before Player.Save starts.
 */
using HarmonyLib;
using UnityEngine;

namespace ProgressivePowers.Patches;

internal static class KillPersistence
{
    [HarmonyPatch(typeof(Player), nameof(Player.Load))]
    internal static class LoadKills
    {
        private static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer) return;
            KillTracker.Bind(__instance);
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.Save))]
    internal static class SaveKills
    {
        /// <summary>
        /// Prefix rather than Postfix, so Flush runs before Save does its work.
        /// </summary>
        private static void Prefix(Player __instance)
        {
            if (__instance != Player.m_localPlayer) return;
            KillTracker.Flush(__instance);
        }
    }
}
