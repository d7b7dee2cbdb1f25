// Stand-in for the game's characters and world objects (global namespace, as in the game):
// Character, Humanoid, Player, ZNetView, the boss stones (ItemStand), PrivateArea, TextsDialog,
// Game and PlayerProfile. Plain behaviour: no physics, animation or rendering.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

public class ZNetView : MonoBehaviour
{
    internal bool owner = true;

    public bool IsOwner() => owner;
}

public class Character : MonoBehaviour
{
    public string m_name = "";
    public string m_defeatSetGlobalKey = "";
    public ZNetView m_nview;

    protected readonly SEMan m_seman = new SEMan();

    public SEMan GetSEMan() => m_seman;

    /// <summary>The character dies and is gone.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void OnDeath()
    {
        // Only destroys the object here; the game's death also drops loot, plays effects and sets
        // m_defeatSetGlobalKey as a world key, which this stub never reads.
        Destroy(gameObject);
    }
}

public class Humanoid : Character
{
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();

    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public float m_guardianPowerCooldown;

    private readonly HashSet<string> m_uniques = new HashSet<string>();
    private string m_guardianPower = "";
    private StatusEffect m_guardianSE;
    private string m_playerName = "";

    internal static Player Spawn(string playerName, Vector3 position)
    {
        Player player = new GameObject("Player").AddComponent<Player>();
        player.m_playerName = playerName;
        player.transform.position = position;
        s_players.Add(player);
        m_localPlayer = player;
        return player;
    }

    internal static void Despawn()
    {
        if (m_localPlayer == null) return;
        s_players.Remove(m_localPlayer);
        Destroy(m_localPlayer.gameObject);
        m_localPlayer = null;
    }

    public string GetPlayerName() => m_playerName;

    public bool HaveUniqueKey(string name) => m_uniques.Contains(name);

    public void AddUniqueKey(string name) => m_uniques.Add(name);

    public string GetGuardianPowerName() => m_guardianPower;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetGuardianPower(string name) => SetPowerQuietly(name);

    public void GetGuardianPowerHUD(out StatusEffect se, out float cooldown)
    {
        se = m_guardianSE;
        cooldown = m_guardianPowerCooldown;
    }

    /// <summary>The power key: false with no power, or while it recharges.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartGuardianPower()
    {
        if (m_guardianSE == null) return false;
        if (m_guardianPowerCooldown > 0f)
        {
            Message(MessageHud.MessageType.Center, "$hud_powernotready");
            return false;
        }
        // No power gesture starts here; in the game this plays the animation whose event later
        // calls ActivateGuardianPower, and nothing in this stub makes that call.
        return true;
    }

    /// <summary>Adds the power's effect to every player in range and starts its cooldown.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ActivateGuardianPower()
    {
        if (m_guardianSE == null || m_guardianPowerCooldown > 0f) return false;
        List<Player> players = new List<Player>();
        GetPlayersInRange(transform.position, 10f, players);
        foreach (Player player in players) player.GetSEMan().AddStatusEffect(m_guardianSE.NameHash(), true);
        m_guardianPowerCooldown = m_guardianSE.m_cooldown;
        return true;
    }

    public static void GetPlayersInRange(Vector3 point, float range, List<Player> players)
    {
        foreach (Player player in s_players)
        {
            if (Vector3.Distance(player.transform.position, point) <= range) players.Add(player);
        }
    }

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) =>
        GameSession.Print($"[{type}] {Localization.instance.Localize(msg)}");

    /// <summary>
    /// Empty in this stub; the game's OnSpawned sets the player up after spawning.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnRespawn()
    {
    }

    internal void UpdateTimers(float dt)
    {
        m_guardianPowerCooldown = Mathf.Max(0f, m_guardianPowerCooldown - dt);
        m_seman.Update(dt);
    }

    internal void Die() => m_seman.RemoveAllStatusEffects();

    private string SavePath => Path.Combine(GameSession.CharactersPath, m_playerName + ".txt");

    /// <summary>Writes the character file: guardian power, unique keys and custom data, a line each.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save()
    {
        // Writes plain text here; the game keeps the player in a binary package saved through the
        // PlayerProfile.
        StringBuilder sb = new StringBuilder();
        sb.AppendLine("power " + m_guardianPower);
        foreach (string key in m_uniques) sb.AppendLine("unique " + key);
        foreach (KeyValuePair<string, string> data in m_customData) sb.AppendLine("data " + data.Key + "=" + data.Value);
        Directory.CreateDirectory(GameSession.CharactersPath);
        File.WriteAllText(SavePath, sb.ToString());
    }

    /// <summary>Reads the character file back, where there is one.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load()
    {
        if (!File.Exists(SavePath)) return;
        foreach (string line in File.ReadAllLines(SavePath))
        {
            int space = line.IndexOf(' ');
            if (space < 0) continue;
            string kind = line.Substring(0, space), rest = line.Substring(space + 1);
            if (kind == "power") SetPowerQuietly(rest);
            else if (kind == "unique") m_uniques.Add(rest);
            else if (kind == "data" && rest.Contains('='))
            {
                int eq = rest.IndexOf('=');
                m_customData[rest.Substring(0, eq)] = rest.Substring(eq + 1);
            }
        }
    }

    /// <summary>Sets the power without the patched SetGuardianPower, as loading a character does.</summary>
    private void SetPowerQuietly(string name)
    {
        m_guardianPower = name ?? "";
        m_guardianSE = string.IsNullOrEmpty(name) ? null : ObjectDB.instance.GetStatusEffect(name.GetStableHashCode());
    }
}

/// <summary>A boss stone: the trophy is in place and cannot be taken; using it attunes its power.</summary>
public class ItemStand : MonoBehaviour
{
    public StatusEffect m_guardianPower;
    public bool m_canBeRemoved = true;
    public float m_powerActivationDelay = 1f;

    internal bool attachment = true;
    private Player activator;

    public bool HaveAttachment() => attachment;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // A stand whose item can be removed answers nothing here; in the game using it takes the
        // item off.
        if (hold || m_guardianPower == null || m_canBeRemoved || !HaveAttachment()) return false;
        if (IsInvoking(nameof(DelayedPowerActivation))) return false;
        if (user is not Player player) return false;
        if (player.GetGuardianPowerName() == m_guardianPower.name)
        {
            player.Message(MessageHud.MessageType.Center, "$guardianstone_hook_alreadyactive");
            return false;
        }
        activator = player;
        player.Message(MessageHud.MessageType.Center, "$guardianstone_hook_power_activate");
        Invoke(nameof(DelayedPowerActivation), m_powerActivationDelay);
        return true;
    }

    public void DelayedPowerActivation()
    {
        if (activator == null || activator.destroyed) return;
        activator.SetGuardianPower(m_guardianPower.name);
        activator.Message(MessageHud.MessageType.Center, "$guardianstone_hook_newpower");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        if (m_guardianPower == null || !HaveAttachment()) return "";
        return Localization.instance.Localize("<color=orange>" + m_guardianPower.m_name + "</color>\n" +
            m_guardianPower.GetTooltipString() + "\n\n[<color=yellow><b>$KEY_Use</b></color>] $guardianstone_hook_activate");
    }
}

public class PrivateArea
{
    /// <summary>No wards stand in this world, so every place is open.</summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false) => true;
}

public class TextsDialog : MonoBehaviour
{
    public class TextInfo
    {
        public string m_topic;
        public string m_text;

        public TextInfo(string topic, string text)
        {
            m_topic = topic;
            m_text = text;
        }
    }

    public List<TextInfo> m_texts = new List<TextInfo>();

    /// <summary>The Active Effects page: every status bar effect with its tooltip, then the selected power.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddActiveEffects()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        Localization loc = Localization.instance;
        List<StatusEffect> effects = new List<StatusEffect>();
        player.GetSEMan().GetHUDStatusEffects(effects);
        StringBuilder sb = new StringBuilder();
        foreach (StatusEffect se in effects)
        {
            sb.Append("<color=orange>").Append(loc.Localize(se.m_name)).Append("</color>\n");
            sb.Append(loc.Localize(se.GetTooltipString())).Append("\n\n");
        }
        player.GetGuardianPowerHUD(out StatusEffect power, out _);
        if (power != null)
        {
            sb.Append("<color=yellow>").Append(loc.Localize("$inventory_selectedgp")).Append("</color>\n");
            sb.Append("<color=orange>").Append(loc.Localize(power.m_name)).Append("</color>\n");
            sb.Append(loc.Localize(power.GetTooltipString()));
        }
        m_texts.Insert(0, new TextInfo(loc.Localize("$inventory_activeeffects"), sb.ToString()));
    }
}

public class PlayerProfile
{
    private readonly string name;

    public PlayerProfile(string name) { this.name = name; }

    public string GetName() => name;
}

public class Game : MonoBehaviour
{
    public static Game instance;

    internal PlayerProfile profile;

    public PlayerProfile GetPlayerProfile() => profile;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
    }
}
