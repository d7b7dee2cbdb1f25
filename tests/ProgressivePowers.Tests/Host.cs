using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace ProgressivePowers.Tests;

/// <summary>Runs the host program as a child process in a folder of its own, as a user would.</summary>
internal static class Host
{
    private static readonly string HostDll = Path.Combine(AppContext.BaseDirectory, "ProgressivePowers.Host.dll");

    internal static string NewFolder()
    {
        string folder = Path.Combine(Path.GetTempPath(), "pp-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    internal static Process Start(string folder, params string[] args)
    {
        ProcessStartInfo info = new ProcessStartInfo("dotnet")
        {
            WorkingDirectory = folder,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            UseShellExecute = false,
        };
        info.ArgumentList.Add(HostDll);
        foreach (string arg in args) info.ArgumentList.Add(arg);
        return Process.Start(info);
    }

    /// <summary>Feeds the lines, closes standard input and returns all the host printed.</summary>
    internal static string Run(string folder, string[] lines, params string[] args)
    {
        using Process process = Start(folder, args);
        foreach (string line in lines) process.StandardInput.WriteLine(line);
        process.StandardInput.Close();
        string output = process.StandardOutput.ReadToEnd();
        Assert.True(process.WaitForExit(60000), "the host did not exit");
        return output;
    }

    /// <summary>Writes the plug-in's .cfg before a start: "[Section]" and "Key = value" lines.</summary>
    internal static void Settings(string folder, params string[] lines)
    {
        Directory.CreateDirectory(Path.Combine(folder, "BepInEx", "config"));
        File.WriteAllLines(Path.Combine(folder, "BepInEx", "config", "BralaDex.ProgressivePowers.cfg"), lines);
    }

    internal static string Config(string folder, params string[] path) =>
        File.ReadAllText(Path.Combine(folder, "BepInEx", "config", Path.Combine(path)));
}
