// Stand-in for the BepInEx plug-in loader: the plug-in base class and attributes, the folders,
// the main-thread helper and the loader that creates plug-ins (a GameObject with the plug-in
// added, so its Awake runs).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.Parse(Version);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public string DependencyGUID { get; }

        public BepInDependency(string DependencyGUID) { this.DependencyGUID = DependencyGUID; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public BepInPlugin Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            Info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(Info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, Info.GUID + ".cfg"), true, Info);
        }
    }

    public static class Paths
    {
        /// <summary>The game's folder: where the host was started.</summary>
        public static string GameRootPath { get; set; } = Directory.GetCurrentDirectory();
        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
    }

    public sealed class ThreadingHelper : MonoBehaviour
    {
        private static ThreadingHelper instance;

        public static ThreadingHelper Instance
        {
            get
            {
                if (instance == null || instance.destroyed)
                {
                    instance = new GameObject("BepInEx_ThreadingHelper").AddComponent<ThreadingHelper>();
                }
                return instance;
            }
        }

        /// <summary>Queues work from any thread onto the main loop.</summary>
        public void StartSyncInvoke(Action action) => Engine.RunOnMainThread(action);
    }

    namespace Bootstrap
    {
        /// <summary>The loader: creates each plug-in of an assembly as BepInEx does.</summary>
        public static class Chainloader
        {
            /// <summary>
            /// Maps each GUID straight to its plug-in component in this stub; in BepInEx the values
            /// are PluginInfo records that carry the instance.
            /// </summary>
            public static readonly Dictionary<string, BaseUnityPlugin> PluginInfos = new Dictionary<string, BaseUnityPlugin>();

            public static GameObject ManagerObject { get; private set; }

            public static void LoadPlugins(Assembly assembly)
            {
                ManagerObject ??= new GameObject("BepInEx_Manager");
                // Dependencies are neither checked nor used for ordering here, so plug-ins load in
                // GetTypes order; BepInEx sorts by BepInDependency and skips a plug-in whose hard
                // dependency is missing.
                foreach (Type type in assembly.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract))
                {
                    BepInPlugin info = type.GetCustomAttribute<BepInPlugin>();
                    if (info == null) continue;
                    new ManualLogSource("BepInEx").LogInfo($"Loading [{info.Name} {info.Version}]");
                    PluginInfos[info.GUID] = (BaseUnityPlugin)ManagerObject.AddComponent(type);
                }
            }

            /// <summary>Destroys every plug-in, so their OnDestroy runs.</summary>
            public static void UnloadPlugins()
            {
                foreach (BaseUnityPlugin plugin in PluginInfos.Values) UnityEngine.Object.Destroy(plugin);
                PluginInfos.Clear();
            }
        }
    }
}

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel
    {
        None = 0,
        Fatal = 1,
        Error = 2,
        Warning = 4,
        Message = 8,
        Info = 16,
        Debug = 32,
        All = Fatal | Error | Warning | Message | Info | Debug
    }

    /// <summary>Writes "[Level:Source] message" lines to standard output.</summary>
    public class ManualLogSource
    {
        private static readonly object gate = new object();

        public string SourceName { get; }

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void Log(LogLevel level, object data)
        {
            // Prints straight to the console; in BepInEx a log source only raises LogEvent and its
            // listeners choose where lines go.
            lock (gate) System.Console.WriteLine($"[{level}:{SourceName}] {data}");
        }

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}
