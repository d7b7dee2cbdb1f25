/*
 * Harmony patches that connect the mod to the game's guardian power, boss stone, death, tooltip,
 * compendium, HUD and spawn code. While ValConfig.BlockPowerActivation is set, starting or
 * activating a guardian power is refused and any cooldown is zeroed. Boss kills travel as a routed
 * RPC: the peer owning the dying boss sends its yaml name and position, and each receiving client
 * credits its own local player if within range. Selecting a power, spawning, respawning and each
 * credited kill call PassivePowerManager.Refresh(true). Boss stones, tooltips and the compendium
 * page are rewritten from PowerDefinitions, Attunements and PowerTooltips data.
 */
using System.Collections.Generic;
using HarmonyLib;
using ProgressivePowers.Common;
using ProgressivePowers.Modules;
using UnityEngine;

namespace ProgressivePowers.Patches;

[HarmonyPatch(typeof(Player), nameof(Player.StartGuardianPower))]
static class BlockStartGuardianPower
{
    /// <summary>
    /// Returning true lets the original run; returning false skips it, and the caller gets the
    /// value placed in __result.
    /// </summary>
    static bool Prefix(Player __instance, ref bool __result)
    {
        if (!ValConfig.BlockPowerActivation.Value)
        {
            return true;
        }

        __result = false;

        // The prefix fires for any Player instance, so the center message is shown only when the
        // call is for the local player.
        if (__instance == Player.m_localPlayer)
        {
            __instance.Message(MessageHud.MessageType.Center, "$pp_cannot_activate");
        }

        return false;
    }
}

/// <summary>
/// Same block as above on the second entry point, but with no message, so a refused press shows at
/// most one message.
/// </summary>
[HarmonyPatch(typeof(Player), nameof(Player.ActivateGuardianPower))]
static class BlockActivateGuardianPower
{
    static bool Prefix(ref bool __result)
    {
        if (!ValConfig.BlockPowerActivation.Value)
        {
            return true;
        }

        __result = false;
        return false;
    }
}

/// <summary>
/// A second patch on ActivateGuardianPower; Harmony still runs this postfix when
/// BlockActivateGuardianPower skips the original, which is why the postfix checks the block flag
/// again.
/// </summary>
[HarmonyPatch(typeof(Player), nameof(Player.ActivateGuardianPower))]
static class ActivateEveryAttunement
{
    const float ShareRange = 10f;

    /// <summary>
    /// Captured before the original runs: true only when a power is selected and its remaining
    /// cooldown is zero or less at the moment of the press.
    /// </summary>
    static void Prefix(Player __instance, out bool __state)
    {
        __instance.GetGuardianPowerHUD(out StatusEffect selectedSe, out float remaining);
        __state = selectedSe != null && remaining <= 0f;
    }

    static void Postfix(Player __instance, bool __state)
    {
        if (!__state || __instance != Player.m_localPlayer || ValConfig.BlockPowerActivation.Value)
        {
            return;
        }

        List<BossPower> attuned = Attunements.Active(__instance);
        string selectedName = __instance.GetGuardianPowerName();

        // Sharing happens only with two or more attunements and when the selected power is the
        // last entry of Active. Example: attuned [A, B, C] with C selected applies A and B; with B
        // selected nothing more is applied.
        if (attuned.Count < 2 || attuned[attuned.Count - 1].PowerName != selectedName)
        {
            return;
        }

        List<Player> nearby = new List<Player>();
        // Collects players within 10 m of the activator; each one receives every extra power
        // below.
        Player.GetPlayersInRange(__instance.transform.position, ShareRange, nearby);

        // The cooldown ends as the largest of the current value and every applied power's
        // m_cooldown. Example: current 1200, extras 900 and 1500, result 1500.
        float cooldown = __instance.m_guardianPowerCooldown;

        foreach (BossPower power in attuned)
        {
            if (power.PowerName == selectedName)
            {
                continue;
            }

            // Effects are found by the stable hash of the power name; a name with no registered
            // effect is skipped and adds no cooldown.
            StatusEffect se = ObjectDB.instance.GetStatusEffect(power.PowerName.GetStableHashCode());

            if (se == null)
            {
                continue;
            }

            foreach (Player ally in nearby)
            {
                ally.GetSEMan().AddStatusEffect(se.NameHash(), true);
            }

            cooldown = Mathf.Max(cooldown, se.m_cooldown);
        }

        __instance.m_guardianPowerCooldown = cooldown;
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.SetGuardianPower))]
static class OnSetGuardianPower
{
    static void Postfix(Player __instance)
    {
        if (__instance != Player.m_localPlayer)
        {
            return;
        }

        ClearStaleCooldown(__instance);
        PassivePowerManager.Refresh(true);
    }

    /// <summary>
    /// Zeroes the cooldown only while activation is blocked; also called from the spawn patch
    /// before the passive refresh.
    /// </summary>
    internal static void ClearStaleCooldown(Player player)
    {
        if (ValConfig.BlockPowerActivation.Value)
        {
            player.m_guardianPowerCooldown = 0f;
        }
    }
}

/// <summary>
/// Takes over stone interaction only when more than one attunement is allowed, the stand holds a
/// fixed guardian power with an attachment, the user is the local player and ward access passes;
/// any other case runs the original.
/// </summary>
[HarmonyPatch(typeof(ItemStand), nameof(ItemStand.Interact))]
static class ReleaseAttunement
{
    static bool Prefix(ItemStand __instance, Humanoid? user, bool hold, ref bool __result)
    {
        if (Attunements.Max <= 1)
        {
            return true;
        }

        if (__instance.m_guardianPower == null || __instance.m_canBeRemoved || !__instance.HaveAttachment())
        {
            return true;
        }

        if (user is not Player player || player != Player.m_localPlayer)
        {
            return true;
        }

        if (!PrivateArea.CheckAccess(__instance.transform.position, 0f, false, false))
        {
            return true;
        }

        // A hold interaction is swallowed: the original is skipped and false is reported.
        if (hold)
        {
            __result = false;
            return false;
        }

        BossPower? power = PowerDefinitions.ByPowerName(__instance.m_guardianPower.name);

        // Unknown powers, a pending DelayedPowerActivation and powers the player is not attuned to
        // fall through to the original, which handles attuning.
        if (power == null || __instance.IsInvoking(nameof(ItemStand.DelayedPowerActivation)) ||
            !Attunements.IsAttuned(player, power))
        {
            return true;
        }

        Attunements.Release(player, power);

        Localization loc = Localization.instance;
        // The localized template's "$1" is replaced by the localized power name.
        player.Message(MessageHud.MessageType.Center,
            loc.Localize("$pp_released").Replace("$1", loc.Localize(power.LocKey)));

        __result = true;
        return false;
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
static class OnPlayerSpawned
{
    static void Postfix(Player __instance)
    {
        if (__instance != Player.m_localPlayer)
        {
            return;
        }

        OnSetGuardianPower.ClearStaleCooldown(__instance);
        KillTracker.EnsureLoaded(__instance);
        PassivePowerManager.Refresh(true);
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.OnRespawn))]
static class OnPlayerRespawn
{
    static void Postfix(Player __instance)
    {
        if (__instance != Player.m_localPlayer)
        {
            return;
        }

        PassivePowerManager.Refresh(true);
    }
}

/// <summary>
/// Boss kill credit: owners broadcast, every client decides for its own local player.
/// </summary>
static class KillBroadcast
{
    /// <summary>
    /// The same name is used to register and to invoke, so both ends must match.
    /// </summary>
    const string RpcName = "BralaDex.ProgressivePowers.BossKill";

    /// <summary>
    /// Runs on each receiving client. A range of zero or less disables the distance check; with
    /// range 50 and the player 60 m from the death position, nothing is recorded.
    /// </summary>
    static void OnBossKill(long sender, string yamlName, Vector3 pos)
    {
        BossPower? power = PowerDefinitions.ByYamlName(yamlName);

        if (power == null)
        {
            return;
        }

        Player? player = Player.m_localPlayer;

        if (player == null)
        {
            return;
        }

        float range = ValConfig.KillCreditRange.Value;

        if (range > 0f && Vector3.Distance(player.transform.position, pos) > range)
        {
            Logger.LogDebug($"{power.YamlName} died outside the {range}m credit range; no kill recorded.");
            return;
        }

        KillTracker.RecordKill(player, power, 1);
        PassivePowerManager.Refresh(true);
    }

    [HarmonyPatch(typeof(Game), nameof(Game.Start))]
    static class RegisterKillRpc
    {
        static void Postfix()
        {
            // Registered after Game.Start, once ZRoutedRpc.instance is in use for the session.
            ZRoutedRpc.instance.Register<string, Vector3>(RpcName, OnBossKill);
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
    static class CountBossKills
    {
        /// <summary>
        /// Only characters with a defeat key and a network view owned by this peer set Owned, so
        /// one peer broadcasts each death; position is read before the original OnDeath runs.
        /// </summary>
        static void Prefix(Character __instance, out KillSite __state)
        {
            __state = default;

            if (string.IsNullOrEmpty(__instance.m_defeatSetGlobalKey))
            {
                return;
            }

            if (__instance.m_nview == null || !__instance.m_nview.IsOwner())
            {
                return;
            }

            __state.Owned = true;
            __state.Position = __instance.transform.position;
        }

        static void Postfix(Character __instance, KillSite __state)
        {
            if (!__state.Owned)
            {
                return;
            }

            BossPower? power = PowerDefinitions.ByBossKey(__instance.m_defeatSetGlobalKey);

            if (power == null)
            {
                return;
            }

            // Sent to every peer with the yaml name, which OnBossKill maps back through
            // ByYamlName.
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcName, power.YamlName, __state.Position);
        }
    }

    /// <summary>
    /// Default value has Owned false, so the postfix does nothing unless the prefix filled it.
    /// </summary>
    internal struct KillSite
    {
        internal bool Owned;
        internal Vector3 Position;
    }
}

[HarmonyPatch(typeof(SE_Stats), nameof(SE_Stats.GetTooltipString))]
static class PowerTooltipText
{
    /// <summary>
    /// Replaces the whole tooltip for status effects whose name PowerTooltips.Match recognizes;
    /// others keep the game's text.
    /// </summary>
    static void Postfix(SE_Stats __instance, ref string __result)
    {
        BossPower? power = PowerTooltips.Match(__instance.name);

        if (power == null)
        {
            return;
        }

        __result = PowerTooltips.Build(power);
    }
}

[HarmonyPatch(typeof(TextsDialog), nameof(TextsDialog.AddActiveEffects))]
static class CompendiumActiveEffects
{
    /// <summary>
    /// With no local player or no attunement the original builds the page; otherwise this builds it
    /// and skips the original. Order: HUD effects minus mod passives, then the selected guardian
    /// power if it is not a known power, then the combined block for attuned powers, inserted as
    /// the first entry.
    /// </summary>
    static bool Prefix(TextsDialog __instance)
    {
        Player? player = Player.m_localPlayer;
        IReadOnlyList<BossPower> attuned = PassivePowerManager.Attuned;

        if (player == null || attuned.Count == 0)
        {
            return true;
        }

        Localization loc = Localization.instance;

        List<StatusEffect> effects = new List<StatusEffect>();
        player.GetSEMan().GetHUDStatusEffects(effects);

        System.Text.StringBuilder sb = new System.Text.StringBuilder(256);

        foreach (StatusEffect se in effects)
        {
            if (IsPassive(se))
            {
                continue;
            }

            sb.Append("<color=orange>").Append(loc.Localize(se.m_name)).Append("</color>\n");
            sb.Append(loc.Localize(se.GetTooltipString()));
            sb.Append("\n\n");
        }

        player.GetGuardianPowerHUD(out StatusEffect? guardianSe, out _);

        if (guardianSe != null && PowerDefinitions.ByPowerName(guardianSe.name) == null)
        {
            sb.Append("<color=yellow>").Append(loc.Localize("$inventory_selectedgp")).Append("</color>\n");
            sb.Append("<color=orange>").Append(loc.Localize(guardianSe.m_name)).Append("</color>\n");
            sb.Append(loc.Localize(guardianSe.GetTooltipString()));
            sb.Append("\n\n");
        }

        sb.Append(PowerTooltips.BuildCombined(
            attuned, PassivePowerManager.Levels, PassivePowerManager.MaxLevels));

        __instance.m_texts.Insert(0, new TextsDialog.TextInfo(
            loc.Localize("$inventory_activeeffects"), sb.ToString()));

        return false;
    }

    /// <summary>
    /// Linear scan comparing the effect's name to each definition's PassiveName.
    /// </summary>
    static bool IsPassive(StatusEffect se)
    {
        foreach (BossPower def in PowerDefinitions.All)
        {
            if (se.name == def.PassiveName)
            {
                return true;
            }
        }

        return false;
    }
}

[HarmonyPatch(typeof(ItemStand), nameof(ItemStand.GetHoverText))]
static class BossStoneHoverText
{
    const string UseKey = "[<color=yellow><b>$KEY_Use</b></color>] ";

    /// <summary>
    /// Rewrites hover text only under the same stone conditions the release patch uses, plus a
    /// non-empty original text; unknown powers keep the game's text.
    /// </summary>
    static void Postfix(ItemStand __instance, ref string __result)
    {
        if (__instance.m_guardianPower == null || __instance.m_canBeRemoved)
        {
            return;
        }

        if (Player.m_localPlayer == null || string.IsNullOrEmpty(__result))
        {
            return;
        }

        if (!__instance.HaveAttachment())
        {
            return;
        }

        if (!PrivateArea.CheckAccess(__instance.transform.position, 0f, false, false))
        {
            return;
        }

        BossPower? power = PowerDefinitions.ByPowerName(__instance.m_guardianPower.name);

        if (power == null)
        {
            return;
        }

        string name = Localization.instance.Localize("<color=orange>" + __instance.m_guardianPower.m_name + "</color>");

        __result = name + "\n" +
                   PowerTooltips.Build(power) + "\n\n" +
                   ActionText(Player.m_localPlayer, power);
    }

    /// <summary>
    /// Four outcomes: with Max at most 1, the attuned label or an attune prompt; when attuned, the
    /// label plus a release prompt; otherwise an attune prompt naming the power Displaced returns,
    /// or a plain attune prompt when it returns null.
    /// </summary>
    static string ActionText(Player player, BossPower power)
    {
        Localization loc = Localization.instance;

        bool attuned = Attunements.IsAttuned(player, power);

        if (Attunements.Max <= 1)
        {
            return loc.Localize(attuned
                ? "$pp_attuned"
                : UseKey + "$pp_attune");
        }

        if (attuned)
        {
            return loc.Localize("$pp_attuned\n" + UseKey + "$pp_release");
        }

        BossPower? displaced = Attunements.Displaced(player);

        if (displaced == null)
        {
            return loc.Localize(UseKey + "$pp_attune");
        }

        return loc.Localize(UseKey + "$pp_attune_replacing").Replace("$1", loc.Localize(displaced.LocKey));
    }
}

[HarmonyPatch(typeof(Hud), nameof(Hud.UpdateGuardianPower))]
static class GuardianPowerHudLevel
{
    static void Postfix(Hud __instance, Player player)
    {
        // Only the local player's HUD is extended.
        if (player == null || player != Player.m_localPlayer)
        {
            return;
        }

        PowerHud.Update(__instance, player);
    }
}
