// Stand-in for the game's world data (facts of the game, written as data): the bosses and their
// defeat keys, the seven guardian powers in ObjectDB, and the English words of the game's own
// tokens that the plug-in reaches.
using System.Collections.Generic;
using UnityEngine;

public static class World
{
    public sealed class Boss
    {
        public string Prefab, DefeatKey, Power, PowerName;
        public float Cooldown;
    }

    public static readonly Boss[] Bosses =
    {
        new Boss { Prefab = "Eikthyr", DefeatKey = "defeated_eikthyr", Power = "GP_Eikthyr", PowerName = "Eikthyr", Cooldown = 300f },
        new Boss { Prefab = "gd_king", DefeatKey = "defeated_gdking", Power = "GP_TheElder", PowerName = "The Elder", Cooldown = 600f },
        new Boss { Prefab = "Bonemass", DefeatKey = "defeated_bonemass", Power = "GP_Bonemass", PowerName = "Bonemass", Cooldown = 900f },
        new Boss { Prefab = "Dragon", DefeatKey = "defeated_dragon", Power = "GP_Moder", PowerName = "Moder", Cooldown = 1200f },
        new Boss { Prefab = "GoblinKing", DefeatKey = "defeated_goblinking", Power = "GP_Yagluth", PowerName = "Yagluth", Cooldown = 1500f },
        new Boss { Prefab = "SeekerQueen", DefeatKey = "defeated_queen", Power = "GP_Queen", PowerName = "The Queen", Cooldown = 1800f },
        new Boss { Prefab = "Fader", DefeatKey = "defeated_fader", Power = "GP_Fader", PowerName = "Fader", Cooldown = 2100f },
    };

    private static readonly Dictionary<string, string> words = new Dictionary<string, string>
    {
        ["inventory_selectedgp"] = "Selected Forsaken power",
        ["inventory_activeeffects"] = "Active effects",
        ["KEY_Use"] = "E",
        ["hud_ready"] = "Ready",
        ["hud_powernotready"] = "Your Forsaken power is not ready yet",
        ["guardianstone_hook_activate"] = "Activate",
        ["guardianstone_hook_alreadyactive"] = "This power is already active",
        ["guardianstone_hook_power_activate"] = "The stone awakens",
        ["guardianstone_hook_newpower"] = "New Forsaken power",
        ["inventory_blunt"] = "Blunt",
        ["inventory_slash"] = "Slash",
        ["inventory_pierce"] = "Pierce",
        ["inventory_fire"] = "Fire",
        ["inventory_frost"] = "Frost",
        ["inventory_lightning"] = "Lightning",
        ["inventory_poison"] = "Poison",
        ["inventory_spirit"] = "Spirit",
    };

    /// <summary>ObjectDB with the seven guardian powers, and the game's words.</summary>
    internal static ObjectDB CreateObjectDB()
    {
        foreach (KeyValuePair<string, string> word in words) Localization.AddWord("English", word.Key, word.Value);
        foreach (Skills.SkillType skill in System.Enum.GetValues(typeof(Skills.SkillType)))
        {
            Localization.AddWord("English", "skill_" + skill.ToString().ToLowerInvariant(), skill.ToString());
        }

        // Only these seven status effects are added. The game's ObjectDB also holds its items,
        // recipes and other status effects.
        ObjectDB db = new GameObject("_GameMain").AddComponent<ObjectDB>();
        foreach (Boss boss in Bosses)
        {
            Localization.AddWord("English", "gp_" + boss.Prefab.ToLowerInvariant(), boss.PowerName);
            db.m_StatusEffects.Add(new SE_Stats
            {
                name = boss.Power,
                m_name = "$gp_" + boss.Prefab.ToLowerInvariant(),
                m_tooltip = "The Forsaken power of " + boss.PowerName + ".",
                m_icon = new Sprite("Icon_" + boss.Power),
                m_cooldown = boss.Cooldown,
                m_ttl = 300f,
            });
        }
        ObjectDB.instance = db;
        return db;
    }
}
