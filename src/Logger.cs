/*
 * Gates the mod's log output on a level kept in a static field, then forwards it to the plugin's
 * BepInEx log source. The level is switched only between Info and Debug, either from the
 * EnableDebugMode entry or directly.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using System;
using UnityEngine;

namespace ProgressivePowers
{
    class Logger
    {
        /// <summary>
        /// Starts at Info, so debug messages are dropped until the config is read.
        /// </summary>
        public static LogLevel Level = LogLevel.Info;

        public static void EnableDebugLogging(object sender, EventArgs e)
        {
            CheckEnableDebugLogging();
        }

        public static void CheckEnableDebugLogging()
        {
            if (ValConfig.EnableDebugMode.Value)
            {
                Level = LogLevel.Debug;
            }
            else
            {
                Level = LogLevel.Info;
            }
        }

        public static void SetDebugLogging(bool state)
        {
            if (state)
            {
                Level = LogLevel.Debug;
            }
            else
            {
                Level = LogLevel.Info;
            }
        }

        public static void LogDebug(string message)
        {
            // Checks compare numeric BepInEx LogLevel values, and Debug is the highest of those
            // used here. Debug messages are written at Info level with a [DEBUG] prefix.
            if (Level >= LogLevel.Debug)
            {
                ProgressivePowers.Log.LogInfo("[DEBUG]" + message);
            }
        }

        public static void LogInfo(string message)
        {
            if (Level >= LogLevel.Info)
            {
                ProgressivePowers.Log.LogInfo(message);
            }
        }

        public static void LogWarning(string message)
        {
            if (Level >= LogLevel.Warning)
            {
                ProgressivePowers.Log.LogWarning(message);
            }
        }

        public static void LogError(string message)
        {
            if (Level >= LogLevel.Error)
            {
                ProgressivePowers.Log.LogError(message);
            }
        }
    }
}
