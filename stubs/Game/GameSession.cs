// Stand-in for the game itself: starts a world (single player, a hosted or dedicated server, or
// a client), spawns the character, and runs console lines, some of which stand in for what a
// player does with keys and mouse. Messages a player would see are printed.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public sealed class GameSession
{
    private static readonly object printing = new object();

    private readonly string name = "Player";
    private readonly string id;
    private readonly int listen;
    private readonly int dedicated;
    private readonly string connect;

    private readonly Dictionary<string, ItemStand> stones = new Dictionary<string, ItemStand>();
    private TextsDialog dialog;
    private float lastFrame;
    private bool quitting;

    public static string CharactersPath => Path.Combine(Paths.GameRootPath, "characters");

    public static void Print(string text)
    {
        lock (printing) System.Console.WriteLine(text);
    }

    /// <summary>Options: --name NAME, --id ID, and at most one of --listen PORT, --dedicated PORT, --connect HOST:PORT.</summary>
    public GameSession(string[] args)
    {
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            switch (args[i])
            {
                case "--name": name = args[i + 1]; break;
                case "--id": id = args[i + 1]; break;
                case "--listen": listen = int.Parse(args[i + 1]); break;
                case "--dedicated": dedicated = int.Parse(args[i + 1]); break;
                case "--connect": connect = args[i + 1]; break;
                default: throw new ArgumentException("Unknown option " + args[i]);
            }
        }
        id ??= name;
        if ((listen > 0 ? 1 : 0) + (dedicated > 0 ? 1 : 0) + (connect != null ? 1 : 0) > 1)
        {
            throw new ArgumentException("Give at most one of --listen, --dedicated and --connect.");
        }
    }

    public void Start()
    {
        Console.instance = new GameObject("Console").AddComponent<Console>();
        AddCommands();

        World.CreateObjectDB();
        Jotunn.Managers.PrefabManager.RaiseVanillaPrefabsAvailable();

        if (connect != null)
        {
            string[] hostPort = connect.Split(':');
            ZNet.Connect(hostPort[0], int.Parse(hostPort[1]), name, id);
        }
        else
        {
            ZNet.StartServer(dedicated > 0 ? "" : name, dedicated > 0, listen > 0 ? listen : dedicated);
            Jotunn.Managers.SynchronizationManager.WatchServer();
        }
        ZRoutedRpc.instance = new ZRoutedRpc();

        Game.instance = new GameObject("_Game").AddComponent<Game>();
        Game.instance.profile = dedicated > 0 ? null : new PlayerProfile(name);
        Game.instance.Start();

        for (int i = 0; i < World.Bosses.Length; i++)
        {
            ItemStand stone = new GameObject("BossStone_" + World.Bosses[i].Prefab).AddComponent<ItemStand>();
            stone.m_guardianPower = ObjectDB.instance.GetStatusEffect(World.Bosses[i].Power.GetStableHashCode());
            stone.m_canBeRemoved = false;
            // The stones stand in a fixed row four metres apart, ten metres from the origin, where
            // the game keeps them at the sacrificial stones near the start.
            stone.transform.position = new Vector3(i * 4f, 0f, 10f);
            stones[World.Bosses[i].Power] = stone;
        }

        Hud.instance = Hud.Create();
        dialog = new GameObject("TextsDialog").AddComponent<TextsDialog>();

        if (dedicated == 0)
        {
            // The character always appears at the world origin, where the game would place it at a
            // spawn point or bed.
            Player player = Player.Spawn(name, Vector3.zero);
            player.Load();
            player.OnSpawned();
        }

        lastFrame = Time.time;
        Engine.Updating += Update;
        Print(connect != null ? $"{name} joins {connect}." : dedicated > 0 ? $"Dedicated server on port {dedicated}."
            : listen > 0 ? $"{name} hosts a world on port {listen}." : $"{name} plays a single player world.");
    }

    private void Update()
    {
        float dt = Time.time - lastFrame;
        lastFrame = Time.time;
        ZNet.instance?.Poll();
        Player.m_localPlayer?.UpdateTimers(dt);
    }

    /// <summary>Runs console lines from a reader until its end or "quit", with frames in between, then quits.</summary>
    public void Run(TextReader input)
    {
        BlockingCollection<string> lines = new BlockingCollection<string>();
        new Thread(() =>
        {
            string line;
            while ((line = input.ReadLine()) != null) lines.Add(line);
            lines.CompleteAdding();
        }) { IsBackground = true }.Start();

        while (!quitting)
        {
            Engine.Frame();
            if (lines.TryTake(out string line, 10)) Execute(line.Trim());
            else if (lines.IsCompleted) break;
        }
        Quit();
    }

    public void Execute(string line)
    {
        if (line.Length > 0) Console.instance.TryRunCommand(line);
    }

    /// <summary>Saves the character and destroys the plug-ins, so their OnDestroy runs.</summary>
    public void Quit()
    {
        Player.m_localPlayer?.Save();
        Chainloader.UnloadPlugins();
        Engine.Updating -= Update;
        ZNet.instance?.Shutdown();
        Player.Despawn();
        Print("Bye.");
    }

    private void AddCommands()
    {
        Terminal.AddCommand("help", "- lists every command", _ =>
        {
            foreach (Terminal.ConsoleCommand command in Terminal.commands.Values) Print(command.Command + " " + command.Description);
        });
        Terminal.AddCommand("devcommands", "- toggles cheats", _ => Console.instance.ToggleCheats());
        Terminal.AddCommand("kill", "<prefab> [metres] - a boss dies that far from your character (default 5)", Kill);
        Terminal.AddCommand("use", "<GP_name> [hold] - uses that boss stone", args =>
            WithStone(args, stone => stone.Interact(Player.m_localPlayer, args.Length > 1 && args[1] == "hold", false)));
        Terminal.AddCommand("hover", "<GP_name> - prints that boss stone's hover text", args =>
            WithStone(args, stone => Print(stone.GetHoverText())));
        Terminal.AddCommand("power", "- the guardian power key", _ =>
            WithPlayer(p => { if (p.StartGuardianPower()) p.ActivateGuardianPower(); }));
        Terminal.AddCommand("effects", "- prints the status bar's effects", _ => WithPlayer(Effects));
        Terminal.AddCommand("compendium", "- prints the compendium's Active Effects page", _ => WithPlayer(p =>
        {
            dialog.m_texts.Clear();
            dialog.AddActiveEffects();
            if (dialog.m_texts.Count > 0) Print(dialog.m_texts[0].m_topic + "\n" + dialog.m_texts[0].m_text);
        }));
        Terminal.AddCommand("hud", "- prints the HUD's power displays", _ => WithPlayer(p =>
        {
            Hud.instance.UpdateGuardianPower(p);
            foreach (Transform child in Hud.instance.m_rootObject.children) PrintTree(child, 0);
        }));
        Terminal.AddCommand("respawn", "- your character dies and respawns", _ => WithPlayer(p =>
        {
            p.Die();
            p.Save();
            // Death and respawn happen at once, with no tombstone and no respawn delay as in the
            // game.
            p.OnRespawn();
            Print("You died and respawned.");
        }));
        Terminal.AddCommand("save", "- saves your character", _ => WithPlayer(p => p.Save()));
        Terminal.AddCommand("wait", "<seconds> - lets frames run that long", args =>
            Engine.Run(args.Length > 0 && float.TryParse(args[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float s) ? s : 1f));
        Terminal.AddCommand("quit", "- saves and leaves", _ => quitting = true);
    }

    private static void WithPlayer(Action<Player> action)
    {
        if (Player.m_localPlayer == null) Print("There is no character here.");
        else action(Player.m_localPlayer);
    }

    private void WithStone(string[] args, Action<ItemStand> action)
    {
        if (args.Length == 0 || !stones.TryGetValue(args[0], out ItemStand stone)) Print("No boss stone for that power.");
        else WithPlayer(_ => action(stone));
    }

    private static void Kill(string[] args)
    {
        World.Boss boss = World.Bosses.FirstOrDefault(b => args.Length > 0 && b.Prefab == args[0]);
        if (boss == null)
        {
            Print("No boss named " + (args.Length > 0 ? args[0] : "") + ".");
            return;
        }
        float metres = args.Length > 1 && float.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float m) ? m : 5f;
        Vector3 at = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;

        GameObject go = new GameObject(boss.Prefab);
        Character character = go.AddComponent<Character>();
        character.m_name = boss.Prefab;
        character.m_defeatSetGlobalKey = boss.DefeatKey;
        character.m_nview = go.AddComponent<ZNetView>();
        character.transform.position = at + new Vector3(metres, 0f, 0f);
        Print($"{boss.Prefab} dies {metres:0.#} m away.");
        // The boss is a bare character that dies on this call, with no fight and no loot.
        character.OnDeath();
    }

    private static void Effects(Player player)
    {
        List<StatusEffect> effects = new List<StatusEffect>();
        player.GetSEMan().GetHUDStatusEffects(effects);
        if (effects.Count == 0) Print("No status effects.");
        foreach (StatusEffect se in effects)
        {
            Print($"{Localization.instance.Localize(se.m_name)} ({se.name}):\n{Localization.instance.Localize(se.GetTooltipString())}");
        }
    }

    /// <summary>An active object, its position, icon, texts and alpha, then its active children.</summary>
    private static void PrintTree(Transform t, int depth)
    {
        if (!t.gameObject.activeSelf) return;
        StringBuilder sb = new StringBuilder(new string(' ', depth * 2)).Append(t.gameObject.name);
        if (t is RectTransform rect) sb.Append(" at ").Append(rect.anchoredPosition);
        foreach (Component component in t.gameObject.components)
        {
            switch (component)
            {
                case Image image when image.sprite != null: sb.Append(" icon ").Append(image.sprite.name).Append(' ').Append(image.color); break;
                case TMP_Text text: sb.Append(" text '").Append(text.text).Append('\''); break;
                case CanvasGroup group: sb.Append(" alpha ").Append(group.alpha.ToString("0.##", CultureInfo.InvariantCulture)); break;
            }
        }
        Print(sb.ToString());
        foreach (Transform child in t.children) PrintTree(child, depth + 1);
    }
}
