using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;

namespace ProgressivePowers.Common;

/// <summary>
/// Keeps a string config entry in step with a file in the mod's config folder. The file's text is
/// copied into the entry at start and after every edit.
/// </summary>
internal sealed class SyncedConfigFile
{
    internal readonly string FileName;
    private readonly string legacyFileName;
    private readonly ConfigEntry<string> entry;
    private readonly Func<string> defaultContent;
    private FileSystemWatcher watcher;

    internal string FilePath => Path.Combine(Paths.ConfigPath, ValConfig.cfgFolder, FileName);

    internal SyncedConfigFile(string fileName, ConfigEntry<string> entry,
        Func<string> defaultContent, string legacyFileName = null)
    {
        this.FileName = fileName;
        this.legacyFileName = legacyFileName;
        this.entry = entry;
        this.defaultContent = defaultContent;
    }

    internal void Initialize()
    {
        // The file has to exist before it is read and before the watcher is set up on it.
        EnsureFileExists();

        string content = File.ReadAllText(FilePath);
        if (entry.Value != content) entry.Value = content;

        StartWatching();
    }

    internal void Shutdown()
    {
        watcher?.Dispose();
        watcher = null;
    }

    private void EnsureFileExists()
    {
        string dir = Path.GetDirectoryName(FilePath);
        if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);

        // Runs before the existence check, so a leftover legacy file overwrites the new file even
        // when the new file already exists.
        MigrateLegacyFile(dir);

        if (File.Exists(FilePath)) return;

        File.WriteAllText(FilePath, defaultContent());
        Logger.LogInfo($"Wrote default {FileName} to {FilePath}");
    }

    // Moves a file renamed in an update over to its new name.
    //
    // The copy happens before the delete and a failed delete is tolerated: the file's contents
    // are what matter. While the old file remains it is copied over the new one on every start,
    // so the user is told to remove it.
    private void MigrateLegacyFile(string dir)
    {
        if (legacyFileName == null) return;

        string legacyPath = Path.Combine(dir, legacyFileName);
        if (!File.Exists(legacyPath)) return;

        File.WriteAllBytes(FilePath, File.ReadAllBytes(legacyPath));

        try
        {
            File.Delete(legacyPath);
        }
        catch (Exception e)
        {
            Logger.LogWarning($"Copied {legacyFileName} to {FileName}, but could not delete the old " +
                              $"file: {e.Message} Delete it by hand - while it exists it replaces " +
                              $"{FileName} on every start.");
            return;
        }

        Logger.LogInfo($"Renamed {legacyFileName} to {FileName}.");
    }

    private void StartWatching()
    {
        // The filter matches only this file name. Renamed is watched as well because a save that
        // replaces the file by renaming raises no Changed event.
        watcher = new FileSystemWatcher(Path.GetDirectoryName(FilePath), FileName)
        {
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.CreationTime,
            EnableRaisingEvents = true
        };
        watcher.Changed += OnFileChanged;
        watcher.Created += OnFileChanged;
        watcher.Renamed += OnFileChanged;
    }

    private void OnFileChanged(object sender, FileSystemEventArgs e)
    {
        // Watcher events arrive off the main thread, so the handler moves to it before touching
        // game or config state.
        ThreadingHelper.Instance.StartSyncInvoke(() =>
        {
            // A client keeps the server's copy, so let the write go through but don't push it -
            // this watcher stays live in single player, where ZNet is never initialised.
            if (ZNet.instance != null && !ZNet.instance.IsServer())
            {
                Logger.LogWarning($"{FileName} changed, but this is a client - the server's " +
                                  "copy stays in force.");
                return;
            }

            // Keyed by this instance, so each file debounces on its own.
            ConfigChangeDebouncer.Schedule(this, () =>
            {
                // Re-read rather than passing the value through, since an editor may report the
                // change before the file contents have settled.
                try
                {
                    entry.Value = File.ReadAllText(FilePath);
                }
                catch (Exception ex)
                {
                    Logger.LogError($"Could not re-read {FileName}: {ex.Message}");
                    // A failed read leaves the entry as it was and pushes nothing.
                    return;
                }

                ValConfig.PushSyncedValues();
            });
        });
    }
}
