using System;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using Xunit;

namespace ProgressivePowers.Tests;

/// <summary>The plug-in loaded in this process, as the host loads it, in a folder of its own; one for every test class of the collection.</summary>
[CollectionDefinition("in-process game")]
public sealed class InProcessGameCollection : ICollectionFixture<InProcessGame>
{
}

public sealed class InProcessGame
{
    public InProcessGame()
    {
        Paths.GameRootPath = Host.NewFolder();
        Chainloader.LoadPlugins(Assembly.Load("ProgressivePowers"));
        new GameSession(new[] { "--name", "Rules" }).Start();
        ValConfig.ConfigApplyDelay.Value = 0f;
    }

    internal Player Player => Player.m_localPlayer;

    internal static string ConfigFile(string name) => Path.Combine(Paths.ConfigPath, "ProgressivePowers", name);

    /// <summary>What the game printed while the action ran.</summary>
    internal static string Printed(Action action)
    {
        TextWriter before = System.Console.Out;
        StringWriter printed = new StringWriter();
        System.Console.SetOut(printed);
        try
        {
            action();
        }
        finally
        {
            System.Console.SetOut(before);
        }
        return printed.ToString();
    }

    /// <summary>A character with no kills, attunements or power.</summary>
    internal Player Fresh()
    {
        Player.m_customData.Clear();
        Player.SetGuardianPower("");
        KillTracker.Bind(Player);
        foreach (BossPower power in PowerDefinitions.All) KillTracker.ResetKills(Player, power);
        return Player;
    }
}
