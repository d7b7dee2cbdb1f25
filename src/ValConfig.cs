/*
 * Declares the mod's BepInEx config entries as static fields and binds them when constructed with
 * the plugin's ConfigFile. Admin-only server entries go through the BindServerConfig overloads,
 * and two hidden string entries carry the YAML files' text for replication. Any change to an entry
 * that affects what powers grant bumps Generation and schedules a debounced passive refresh.
 * Automatic saving stays off after construction until SaveOnSet turns it on. PushSyncedValues
 * saves then reloads the file on a server so bound entries raise SettingChanged.
 */
using BepInEx.Configuration;
using Jotunn.Utils;
using ProgressivePowers.Common;
using ProgressivePowers.Modules;
using System;
using System.Linq;
using UnityEngine;
using static ProgressivePowers.PowerDefinitions;

namespace ProgressivePowers
{
    /// <summary>
    /// The instance exists only to run the binding; every entry and helper is static.
    /// </summary>
    internal class ValConfig
    {
        /// <summary>
        /// Set by the constructor. The BindServerConfig overloads and WatchConfigFile use it
        /// without a null check, so they must not run before a ValConfig is constructed.
        /// </summary>
        public static ConfigFile cfg;

        // Client settings
        public static ConfigEntry<bool> EnableDebugMode;
        /// <summary>
        /// -1 means off; the range stops at BossPower.LevelLimit.
        /// </summary>
        public static ConfigEntry<int> DebugLevelOverride;
        public static ConfigEntry<PowerHud.DisplayMode> PowerDisplayMode;
        public static ConfigEntry<int> FullPowerDisplays;
        public static ConfigEntry<float> PowerDisplaySpacing;
    
        // Server config
        public static ConfigEntry<float> ConfigApplyDelay;
        public static ConfigEntry<float> KillCreditRange;
        public static ConfigEntry<bool> ShowLockedFeatures;
        public static ConfigEntry<bool> ShowPassiveInStatusBar;
        public static ConfigEntry<bool> BlockPowerActivation;
        /// <summary>
        /// Read through Attunements.Max, which clamps it again to 1..MaxSlots.
        /// </summary>
        public static ConfigEntry<int> MaxAttunedPowers;

        // Mirrors of Levels.yaml and Powers.yaml for replication. Edit the files, not these.
        public static ConfigEntry<string> LevelRequirementsYaml;
        /// <summary>
        /// AdvancedPowers subscribes to this entry itself; WireChangeNotifications leaves it out.
        /// </summary>
        public static ConfigEntry<string> AdvancedPowersYaml;
        public static ConfigEntry<bool> EnableAdvancedPowers;

        public const string cfgFolder = "ProgressivePowers";

        /// <summary>
        /// Only MarkChanged changes it, adding one per call. AdvancedPowers calls it after each
        /// reparse, and OnChanged calls it on each watched entry change.
        /// </summary>
        public static int Generation { get; private set; }
        public static void MarkChanged() => Generation++;

        public ValConfig(ConfigFile cf)
        {
            cfg = cf; // for use in utility functions
            // Switched off before binding so the file is not rewritten as each entry is created;
            // SaveOnSet turns it back on.
            cfg.SaveOnConfigSet = false;

            CreateConfigValues(cf);

            // Applies the debug level once more from the bound value.
            Logger.SetDebugLogging(EnableDebugMode.Value);
        }

        /// <summary>
        /// Also writes the file once, so entries bound since construction reach disk.
        /// </summary>
        public static void SaveOnSet(bool enabled)
        {
            cfg.SaveOnConfigSet = enabled;
            cfg.Save();
        }

        private static ConfigFileWatcher fileWatcher;

        public static void WatchConfigFile()
        {
            // Repeated calls keep the first watcher.
            if (fileWatcher != null)
            {
                return;
            }
            fileWatcher = new ConfigFileWatcher(cfg, 1000L);
            fileWatcher.OnConfigFileReloaded += () => Logger.LogDebug("Reloaded the config file from disk.");
        }

        /// <summary>
        /// Disposing and nulling the watcher lets WatchConfigFile create a new one later.
        /// </summary>
        public static void StopWatchingConfigFile()
        {
            fileWatcher?.Dispose();
            fileWatcher = null;
        }

        public static void PushSyncedValues()
        {
            // Without a ZNet instance, or on a client, nothing is pushed.
            if (cfg == null || ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return;
            }
            // Saving is switched off around the save and reload so entries set by Reload do not
            // each write the file again. The previous setting is restored in finally, even when
            // save or reload throws.
            bool wasSaving = cfg.SaveOnConfigSet;
            try
            {
                cfg.SaveOnConfigSet = false;
                cfg.Save();
                cfg.Reload(); // triggers SettingChanged on bound entries with the new values
            }
            catch (Exception e)
            {
                Logger.LogError("Could not push the changed configuration to clients: " + e.Message);
            }
            finally
            {
                cfg.SaveOnConfigSet = wasSaving;
            }
        }

        private void CreateConfigValues(ConfigFile Config)
        {
            // Bound first and subscribed at once, so the logging level follows this entry for
            // everything bound after it.
            EnableDebugMode = Config.Bind("Client config", nameof(EnableDebugMode), false, new ConfigDescription("Enables Debug logging.", null, new ConfigurationManagerAttributes { IsAdvanced = true }));
            EnableDebugMode.SettingChanged += Logger.EnableDebugLogging;
            Logger.CheckEnableDebugLogging();

            DebugLevelOverride = Config.Bind("Client config", "Debug Level Override", -1, new ConfigDescription(
                "Forces every power to this mastery level regardless of kills, for testing, or to its highest level if it has fewer. -1 disables the override. Treated as a cheat: only honored after 'devcommands' is enabled in the console, on a world you host.",
                new AcceptableValueRange<int>(-1, BossPower.LevelLimit), new ConfigurationManagerAttributes { IsAdvanced = true }));

            PowerDisplayMode = Config.Bind("Client config", "Power Display Mode", PowerHud.DisplayMode.Compact, new ConfigDescription(
                "How the HUD shows your attuned powers. Stacked: every one with the full display - icon, name and mastery level. Mixed: the first 'Full Power Displays' in full, the rest as one line each with a small icon, the name and the mastery level. Compact: the newest in full, the rest as one line each with just a small icon and the mastery level. Icons: all of them as small icons with their mastery level, in place of the usual display. NewestOnly: only the newest."));

            FullPowerDisplays = Config.Bind("Client config", "Full Power Displays", 2, new ConfigDescription(
                "With 'Power Display Mode' set to Mixed, how many attuned powers the HUD shows with the full display before listing the rest as one line each.",
                new AcceptableValueRange<int>(1, Attunements.MaxSlots)));

            PowerDisplaySpacing = Config.Bind("Client config", "Power Display Spacing", 4f, new ConfigDescription(
                "Space, in pixels, between full power displays stacked on the HUD, and before the first one-line entry.",
                new AcceptableValueRange<float>(0f, 50f)));

            // The float overload's fifth argument marks this entry advanced; its range is 0 to 10
            // seconds.
            ConfigApplyDelay = BindServerConfig("General", "Config Apply Delay", 1.0f, "Delay in seconds before a changed config entry is applied in-game. Coalesces a burst of rapid edits (typing, file reloads, server sync) into a single apply. Set to 0 to apply instantly.", true, 0f, 10f);
            KillCreditRange = BindServerConfig("General", "Kill Credit Range", 200f, "How close you must be when a boss dies to be credited with the kill, in meters. Set to 0 for unlimited range.", false, 0f, 10000f);
            ShowLockedFeatures = BindServerConfig("General", "Show Locked Features", true, "Show not-yet-unlocked features greyed out, along with what you still need to kill.");
            ShowPassiveInStatusBar = BindServerConfig("General", "Show Passive In Status Bar", true, "Show each attuned power's passive as a permanent icon in the status effect bar.");
            BlockPowerActivation = BindServerConfig("General", "Block Power Activation", true, "Prevent Forsaken powers from being activated. Turning this off restores vanilla activation while keeping the passives, and activating then fires every attuned power at once.");
            // Int overload with bounds 1 to MaxSlots instead of the default 0 to 150.
            MaxAttunedPowers = BindServerConfig("General", "Max Attuned Powers", 1, "How many Forsaken powers a character can be attuned to at once. Above 1, using the boss stone of a power you already hold releases it, and attuning to another while every slot is taken replaces the one attuned longest ago. Lowering this only sets the oldest attunements aside; they are dropped once the player next attunes or releases a power.", false, 1, Attunements.MaxSlots);
            // Bool overload with no acceptable-value list, so both true and false are accepted.
            EnableAdvancedPowers = BindServerConfig("General", "Enable Advanced Power Config", false, "Define every power's levels in Powers.yaml instead of the Feature entries below. That file sets how many levels each power has, can put any effect this mod supports on any power at any level, several per level, and saving it applies live. While this is on, the 'Power N' sections of this file are ignored for every power that file lists.");

            // Stored as a string, lists are sizeable and awkward as config entries. Edit the
            // file, not the value.
            LevelRequirementsYaml = cfg.Bind("General", "Level Requirements", "", new ConfigDescription(
                "Serialized contents of Levels.yaml. Edit the file, not this entry - it exists so the server can push requirements to clients.",
                null, new ConfigurationManagerAttributes { IsAdminOnly = true, Browsable = false }));

            // Bound directly rather than through BindServerConfig so Browsable can be false, which
            // hides it from the settings editor while keeping it admin-only.
            AdvancedPowersYaml = cfg.Bind("General", "Advanced Powers", "", new ConfigDescription(
                "Serialized contents of Powers.yaml. Edit the file, not this entry - it exists so the server can push power definitions to clients.",
                null, new ConfigurationManagerAttributes { IsAdminOnly = true, Browsable = false }));

            // Wiring runs last, after every entry it subscribes to has been bound.
            PowerDefinitions.BindConfigs();
            WireChangeNotifications();
        }

        // Any change to what a power grants marks the config changed and schedules one
        // refresh of the passives.
        private static void WireChangeNotifications()
        {
            // A local function, so every subscription below shares one delegate. MarkChanged runs
            // on every event, while the refresh goes through the debouncer under the "ValConfig"
            // key. Three quick edits bump Generation three times and can still end in one refresh.
            void OnChanged(object sender, EventArgs args)
            {
                MarkChanged();
                ConfigChangeDebouncer.Schedule("ValConfig", () => PassivePowerManager.Refresh(true));
            }

            // The client display entries and the YAML mirrors are not wired here.
            ShowLockedFeatures.SettingChanged += OnChanged;
            ShowPassiveInStatusBar.SettingChanged += OnChanged;
            BlockPowerActivation.SettingChanged += OnChanged;
            MaxAttunedPowers.SettingChanged += OnChanged;
            DebugLevelOverride.SettingChanged += OnChanged;
            EnableAdvancedPowers.SettingChanged += OnChanged;

            // Only float, damage-modifier and attribute features have their Cfg entry subscribed;
            // features of any other type get no handler from this loop.
            foreach (BossPower power in All)
            {
                foreach (PowerFeature feature in power.Features)
                {
                    switch (feature)
                    {
                        case FloatFeature f:
                            f.Cfg.SettingChanged += OnChanged;
                            break;
                        case DamageModFeature d:
                            d.Cfg.SettingChanged += OnChanged;
                            break;
                        case AttributeFeature a:
                            a.Cfg.SettingChanged += OnChanged;
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// The overloads differ by the type of the default value. The number overloads default to a
        /// 0 to 150 range unless bounds are passed, and all of them mark the entry admin-only.
        /// </summary>
        public static ConfigEntry<float[]> BindServerConfig(string category, string key, float[] value, string description, bool advanced = false, float valMin = 0, float valMax = 150) =>
                    cfg.Bind(category, key, value, new ConfigDescription(description, new AcceptableValueRange<float>(valMin, valMax), new ConfigurationManagerAttributes { IsAdminOnly = true, IsAdvanced = advanced }));

        /// <summary>
        /// Acceptable values come before the advanced flag here, unlike in the number overloads.
        /// </summary>
        public static ConfigEntry<bool> BindServerConfig(string category, string key, bool value, string description,
            AcceptableValueBase acceptableValues = null, bool advanced = false) =>
            cfg.Bind(category, key, value, new ConfigDescription(description, acceptableValues, new ConfigurationManagerAttributes { IsAdminOnly = true, IsAdvanced = advanced }));

        public static ConfigEntry<int> BindServerConfig(string category, string key, int value, string description, bool advanced = false, int valMin = 0, int valMax = 150) =>
            cfg.Bind(category, key, value, new ConfigDescription(description, new AcceptableValueRange<int>(valMin, valMax), new ConfigurationManagerAttributes { IsAdminOnly = true, IsAdvanced = advanced }));

        public static ConfigEntry<float> BindServerConfig(string category, string key, float value, string description, bool advanced = false, float valMin = 0, float valMax = 150) =>
            cfg.Bind(category, key, value, new ConfigDescription(description, new AcceptableValueRange<float>(valMin, valMax), new ConfigurationManagerAttributes { IsAdminOnly = true, IsAdvanced = advanced }));

        /// <summary>
        /// When given, acceptableValues limits the entry to the listed strings; null allows any
        /// string.
        /// </summary>
        public static ConfigEntry<string> BindServerConfig(string category, string key, string value, string description,
                          AcceptableValueList<string> acceptableValues = null, bool advanced = false) => cfg.Bind(category, key, value, new ConfigDescription(description, acceptableValues, new ConfigurationManagerAttributes { IsAdminOnly = true, IsAdvanced = advanced }));
    }
}
