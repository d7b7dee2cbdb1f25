/*
 * BepInEx plugin entry point that wires the mod into the game. Awake loads configuration and
 * localization, initializes the power and level modules, hooks prefab and config-sync events, adds
 * two console commands, applies every Harmony patch in the assembly and starts a two-second
 * refresh timer. OnDestroy cancels the timer, unhooks the events, shuts the modules down and
 * removes the patches.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using ProgressivePowers.Common;
using ProgressivePowers.Modules;
using UnityEngine;

namespace ProgressivePowers;

/// <summary>
/// Jotunn requires clients to have the mod with matching minor version, and only admins may change
/// synchronized config.
/// </summary>
[BepInPlugin(PluginGUID, PluginName, PluginVersion)]
[BepInDependency(Jotunn.Main.ModGuid)]
[NetworkCompatibility(CompatibilityLevel.ClientMustHaveMod, VersionStrictness.Minor)]
[SynchronizationMode(AdminOnlyStrictness.Always)]
internal class ProgressivePowers : BaseUnityPlugin
{
    public const string PluginGUID = "BralaDex.ProgressivePowers";
    public const string PluginName = "ProgressivePowers";
    public const string PluginVersion = "0.3.7";

    internal static ManualLogSource Log = null!;
    internal ValConfig cfg = null!;

    public static CustomLocalization Localization = null!;

    const float RefreshInterval = 2f;

    Harmony? harmony;
    System.EventHandler<ConfigurationSynchronizationEventArgs>? onConfigurationSynchronized;

    public void Awake()
    {
        Localization = LocalizationManager.Instance.GetLocalization();

        Log = Logger;
        cfg = new ValConfig(Config);
        LocalizationLoader.AddLocalizations();
        AdvancedPowers.Initialize();
        LevelRequirements.Initialize();

        PrefabManager.OnVanillaPrefabsAvailable += PassivePowerManager.BuildPassiveEffects;

        // Kept in a field so OnDestroy can unsubscribe the same delegate instance.
        onConfigurationSynchronized = (_, args) =>
        {
            ValConfig.MarkChanged();
            PassivePowerManager.Refresh(true);
        };
        SynchronizationManager.OnConfigurationSynchronized += onConfigurationSynchronized;

        CommandManager.Instance.AddConsoleCommand(new KillCommands.GiveCommand());
        CommandManager.Instance.AddConsoleCommand(new KillCommands.ResetCommand());

        harmony = new Harmony(PluginGUID);
        // Applies every HarmonyPatch class in this assembly, including those in Patches.cs.
        harmony.PatchAll(typeof(ProgressivePowers).Assembly);

        // First tick after two seconds, then every two seconds, calling the unforced
        // Refresh(false).
        InvokeRepeating(nameof(SafetyNetTick), RefreshInterval, RefreshInterval);

        ValConfig.SaveOnSet(true);
        ValConfig.WatchConfigFile();
    }

    void SafetyNetTick()
    {
        PassivePowerManager.Refresh(false);
    }

    public void OnDestroy()
    {
        CancelInvoke(nameof(SafetyNetTick));

        PrefabManager.OnVanillaPrefabsAvailable -= PassivePowerManager.BuildPassiveEffects;
        SynchronizationManager.OnConfigurationSynchronized -= onConfigurationSynchronized;
        ValConfig.StopWatchingConfigFile();

        AdvancedPowers.Shutdown();
        LevelRequirements.Shutdown();

        // Null-conditional because harmony is unset if Awake failed before creating it.
        harmony?.UnpatchSelf();
    }
}
