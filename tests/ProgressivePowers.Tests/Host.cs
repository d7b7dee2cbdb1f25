using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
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

/// <summary>A host process that keeps running: lines are sent one at a time and its output waited for.</summary>
internal sealed class Peer : IDisposable
{
    private readonly Process process;
    private readonly StringBuilder output = new StringBuilder();

    internal Peer(string folder, params string[] args)
    {
        process = Host.Start(folder, args);
        process.OutputDataReceived += (s, e) =>
        {
            lock (output) output.AppendLine(e.Data);
        };
        process.BeginOutputReadLine();
    }

    internal static int FreePort()
    {
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    internal void Send(string line) => process.StandardInput.WriteLine(line);

    /// <summary>Waits until the output holds the text, and returns all of it.</summary>
    internal string WaitFor(string text)
    {
        for (int waited = 0; waited < 30000; waited += 50)
        {
            lock (output)
            {
                if (output.ToString().Contains(text)) return output.ToString();
            }
            Thread.Sleep(50);
        }
        lock (output) Assert.Fail($"'{text}' did not show in:\n{output}");
        return null;
    }

    public void Dispose()
    {
        process.StandardInput.Close();
        if (!process.WaitForExit(10000)) process.Kill();
        process.Dispose();
    }
}
