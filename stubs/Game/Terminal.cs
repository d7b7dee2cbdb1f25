// Stand-in for the game's console (global namespace, as in the game): the command table that
// Jotunn adds to, the cheats switch, and AddString, which prints.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Terminal : MonoBehaviour
{
    public sealed class ConsoleCommand
    {
        public string Command;
        public string Description;
        public Action<string[]> Action;
    }

    internal static readonly SortedDictionary<string, ConsoleCommand> commands =
        new SortedDictionary<string, ConsoleCommand>(StringComparer.OrdinalIgnoreCase);

    internal static Terminal Current => Console.instance;

    /// <summary>Registers a command; args are the words after its name, split at each space.</summary>
    public static void AddCommand(string name, string help, Action<string[]> action) =>
        commands[name] = new ConsoleCommand { Command = name, Description = help, Action = action };

    public void AddString(string text) => GameSession.Print(text);

    public void TryRunCommand(string text)
    {
        string[] words = text.Split(' ');
        if (words[0].Length == 0) return;
        if (!commands.TryGetValue(words[0], out ConsoleCommand command))
        {
            AddString("Unknown command: " + words[0]);
            return;
        }
        command.Action(words.Skip(1).ToArray());
    }
}

public class Console : Terminal
{
    public static Console instance;

    private bool cheats;

    public bool IsCheatsEnabled() => cheats;

    internal void ToggleCheats()
    {
        cheats = !cheats;
        AddString("Dev commands: " + cheats);
    }
}
