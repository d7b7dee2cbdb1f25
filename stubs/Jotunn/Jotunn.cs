// Stand-in for the Jotunn modding library: its logger, localization, console commands, prefab
// and synchronization events, network attributes, mod compatibility and config file watcher.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }

    public static class Logger
    {
        private static readonly ManualLogSource source = new ManualLogSource("Jotunn");

        public static void LogDebug(object data) => source.LogDebug(data);
        public static void LogInfo(object data) => source.LogInfo(data);
        public static void LogWarning(object data) => source.LogWarning(data);
        public static void LogError(object data) => source.LogError(data);
    }
}

namespace Jotunn.Entities
{
    /// <summary>Words of one mod, handed on to the game's Localization for its language.</summary>
    public class CustomLocalization
    {
        public void AddTranslation(string language, Dictionary<string, string> translations)
        {
            // Words go into the game's Localization at once, whereas Jotunn keeps a mod's
            // translations and applies them when the game loads its language.
            foreach (KeyValuePair<string, string> pair in translations) global::Localization.AddWord(language, pair.Key, pair.Value);
        }

        /// <summary>A JSON object of token to text, tokens without their '$'.</summary>
        public void AddJsonFile(string language, string fileContent) =>
            AddTranslation(language, JsonSerializer.Deserialize<Dictionary<string, string>>(fileContent));
    }

    public abstract class ConsoleCommand
    {
        public abstract string Name { get; }
        public abstract string Help { get; }
        public virtual bool IsNetwork => false;

        public abstract void Run(string[] args, Terminal context);

        public virtual List<string> CommandOptionList() => new List<string>();
    }
}

namespace Jotunn.Managers
{
    public class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new LocalizationManager();

        /// <summary>
        /// Each call gives a new, empty CustomLocalization; Jotunn instead keeps one per calling
        /// mod and returns that same one.
        /// </summary>
        public CustomLocalization GetLocalization() => new CustomLocalization();
    }

    /// <summary>Puts mod commands into the game's console.</summary>
    public class CommandManager
    {
        public static CommandManager Instance { get; } = new CommandManager();

        /// <summary>
        /// Only the name, help and Run reach the console here; the options from CommandOptionList
        /// are not offered as completions, as Jotunn offers them.
        /// </summary>
        public void AddConsoleCommand(ConsoleCommand cmd) =>
            Terminal.AddCommand(cmd.Name, cmd.Help, args => cmd.Run(args, Terminal.Current));
    }

    public static class PrefabManager
    {
        /// <summary>Raised once the game's ObjectDB holds its prefabs.</summary>
        public static event Action OnVanillaPrefabsAvailable;

        /// <summary>
        /// The event fires only when this is called, whereas Jotunn raises it itself once the
        /// game's ObjectDB holds its prefabs.
        /// </summary>
        internal static void RaiseVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();
    }

    public class ConfigurationSynchronizationEventArgs : EventArgs
    {
        public bool InitialSynchronization { get; set; }
        public HashSet<string> UpdatedPluginGUIDs { get; set; } = new HashSet<string>();
    }

    /// <summary>
    /// Sends the server's admin-only settings to each client when it joins and whenever one
    /// changes; the client sets them, keeps them over its own file, and raises OnConfigurationSynchronized.
    /// </summary>
    public static class SynchronizationManager
    {
        private const string SyncRpc = "Jotunn.ConfigSync";

        public static event EventHandler<ConfigurationSynchronizationEventArgs> OnConfigurationSynchronized;

        private static bool IsAdminOnly(ConfigEntryBase entry) =>
            entry.Description.Tags.OfType<ConfigurationManagerAttributes>().Any(a => a.IsAdminOnly == true);

        private static IEnumerable<(string Guid, ConfigEntryBase Entry)> AdminOnlyEntries() =>
            BepInEx.Bootstrap.Chainloader.PluginInfos.SelectMany(p =>
                p.Value.Config.Entries.Where(IsAdminOnly).Select(e => (p.Key, e)));

        internal static void RegisterRpcs(ZNetPeer peer)
        {
            if (!ZNet.instance.IsServer()) peer.m_rpc.RegisterRaw(SyncRpc, Apply);
        }

        /// <summary>On a server, every later change of an admin-only setting goes to the clients.</summary>
        internal static void WatchServer()
        {
            foreach (KeyValuePair<string, BaseUnityPlugin> plugin in BepInEx.Bootstrap.Chainloader.PluginInfos)
            {
                plugin.Value.Config.SettingChanged += (s, e) =>
                {
                    if (!IsAdminOnly(e.ChangedSetting)) return;
                    foreach (ZNetPeer peer in ZNet.instance.GetPeers().Where(p => p.IsReady()))
                        Send(peer, false, new[] { (plugin.Key, e.ChangedSetting) });
                };
            }
        }

        internal static void SendAll(ZNetPeer peer) => Send(peer, true, AdminOnlyEntries());

        private static void Send(ZNetPeer peer, bool initial, IEnumerable<(string Guid, ConfigEntryBase Entry)> entries)
        {
            List<object> args = new List<object> { initial };
            foreach ((string guid, ConfigEntryBase entry) in entries)
                args.AddRange(new object[] { guid, entry.Definition.Section, entry.Definition.Key, entry.GetSerializedValue() });
            peer.m_rpc.Invoke(SyncRpc, args.ToArray());
        }

        private static void Apply(ZRpc rpc, object[] args)
        {
            ConfigurationSynchronizationEventArgs e = new ConfigurationSynchronizationEventArgs { InitialSynchronization = (bool)args[0] };
            for (int i = 1; i + 3 < args.Length; i += 4)
            {
                if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue((string)args[i], out BaseUnityPlugin plugin)) continue;
                ConfigFile config = plugin.Config;
                ConfigEntryBase entry = config.Entries.FirstOrDefault(en =>
                    en.Definition.Section == (string)args[i + 1] && en.Definition.Key == (string)args[i + 2]);
                if (entry == null) continue;
                // The client's own file keeps its own values.
                bool saving = config.SaveOnConfigSet;
                config.SaveOnConfigSet = false;
                entry.SetSerializedValue((string)args[i + 3]);
                entry.HeldByServer = true;
                config.SaveOnConfigSet = saving;
                e.UpdatedPluginGUIDs.Add(plugin.Info.GUID);
            }
            OnConfigurationSynchronized?.Invoke(null, e);
        }
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod, ClientMustHaveMod, ServerMustHaveMod }

    public enum VersionStrictness { None, Major, Minor, Patch }

    public enum AdminOnlyStrictness { IfOnServer, Always }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }

        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
            EnforceModOnClients = enforceModOnClients;
            EnforceSameVersion = enforceSameVersion;
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class SynchronizationModeAttribute : Attribute
    {
        public AdminOnlyStrictness EnforceAdminOnly { get; }

        public SynchronizationModeAttribute(AdminOnlyStrictness enforceAdminOnly) { EnforceAdminOnly = enforceAdminOnly; }
    }

    public static class ModCompatibility
    {
        /// <summary>The plug-in GUIDs the server named when this client joined.</summary>
        internal static readonly HashSet<string> ServerModules = new HashSet<string>();

        public static bool IsModuleOnServer(string guid) =>
            ZNet.instance != null && (ZNet.instance.IsServer() || ServerModules.Contains(guid));
    }

    /// <summary>
    /// Watches a config file; after a change, on the main loop, waits the delay, then reloads the
    /// file with saving off and raises OnConfigFileReloaded. Changes within the delay are taken in
    /// by that one reload.
    /// </summary>
    public class ConfigFileWatcher
    {
        private readonly ConfigFile config;
        private readonly long delayMs;
        private readonly FileSystemWatcher watcher;
        private bool pending, disposed;

        public event Action OnConfigFileReloaded;

        public ConfigFileWatcher(ConfigFile config, long delayMs)
        {
            this.config = config;
            this.delayMs = delayMs;
            watcher = new FileSystemWatcher(Path.GetDirectoryName(config.ConfigFilePath), Path.GetFileName(config.ConfigFilePath))
            {
                NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName | NotifyFilters.Size,
                EnableRaisingEvents = true
            };
            FileSystemEventHandler changed = (s, e) => ThreadingHelper.Instance.StartSyncInvoke(Changed);
            watcher.Changed += changed;
            watcher.Created += changed;
            watcher.Renamed += (s, e) => changed(s, e);
        }

        /// <summary>Stops watching; a reload already waiting out its delay is dropped.</summary>
        public void Dispose()
        {
            watcher.Dispose();
            disposed = true;
        }

        private void Changed()
        {
            if (pending) return;
            pending = true;
            ThreadingHelper.Instance.StartCoroutine(ReloadAfterDelay());
        }

        private System.Collections.IEnumerator ReloadAfterDelay()
        {
            float at = Time.realtimeSinceStartup + delayMs / 1000f;
            while (Time.realtimeSinceStartup < at) yield return null;
            pending = false;
            if (disposed || !File.Exists(config.ConfigFilePath)) yield break;

            bool saving = config.SaveOnConfigSet;
            config.SaveOnConfigSet = false;
            try
            {
                config.Reload();
            }
            finally
            {
                config.SaveOnConfigSet = saving;
            }
            OnConfigFileReloaded?.Invoke();
        }
    }
}

/// <summary>The setting tags read by the configuration manager and by Jotunn's sync.</summary>
public sealed class ConfigurationManagerAttributes
{
    /// <summary>
    /// Only three tags are here; the configuration manager's own class has more, such as Order,
    /// Category and ReadOnly.
    /// </summary>
    public bool? IsAdminOnly;
    public bool? IsAdvanced;
    public bool? Browsable;
}
