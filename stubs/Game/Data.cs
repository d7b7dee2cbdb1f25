// Stand-in for the game's data types (global namespace, as in the game): skills, damage, status
// effects, ObjectDB, localization and the string hash the game keys its prefabs by.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>A hash that is the same in every process: FNV-1a over the UTF-16 code units.</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            // FNV-1a yields other numbers than the game's own string hash, so these hashes match
            // only other hashes made here.
            uint hash = 2166136261;
            foreach (char c in str)
            {
                hash ^= c;
                hash *= 16777619;
            }
            return (int)hash;
        }
    }
}

public class Skills
{
    public enum SkillType
    {
        None, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, ElementalMagic, BloodMagic, Unarmed,
        Pickaxes, WoodCutting, Crossbows, Jump, Sneak, Run, Swim, Fishing, Cooking, Farming, Crafting, Ride, All
    }
}

public class HitData
{
    [Flags]
    public enum DamageType
    {
        Blunt = 1, Slash = 2, Pierce = 4, Chop = 8, Pickaxe = 16, Fire = 32, Frost = 64, Lightning = 128, Poison = 256, Spirit = 512
    }

    public enum DamageModifier
    {
        Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak, SlightlyResistant, SlightlyWeak
    }

    public struct DamageModPair
    {
        public DamageType m_type;
        public DamageModifier m_modifier;
    }

    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
    }
}

public class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

public class StatusEffect : ScriptableObject
{
    [Flags]
    public enum StatusAttribute { None = 0, ColdResistance = 1, DoubleImpactDamage = 2, TamingBoost = 4, SailingPower = 8 }

    public string m_name = "";
    public string m_tooltip = "";
    public Sprite m_icon;
    public string m_category = "";
    public string m_startMessage = "";
    public string m_stopMessage = "";
    public string m_repeatMessage = "";
    public float m_repeatInterval;
    public float m_ttl;
    public float m_cooldown;
    public StatusAttribute m_attributes;

    internal float m_time;

    public int NameHash() => name.GetStableHashCode();

    public virtual string GetTooltipString() => m_tooltip;

    /// <summary>Seconds as "1m 5s" or "45s"; with alwaysShowMinutes also "0m 45s".</summary>
    public static string GetTimeString(float time, bool sufix = false, bool alwaysShowMinutes = false)
    {
        int total = Mathf.CeilToInt(time);
        if (total <= 0) return "";
        int minutes = total / 60, seconds = total % 60;
        return minutes > 0 || alwaysShowMinutes ? $"{minutes}m {seconds}s" : $"{seconds}s";
    }

    internal StatusEffect Clone() => (StatusEffect)MemberwiseClone();
}

public class SE_Stats : StatusEffect
{
    public float m_runStaminaDrainModifier, m_jumpStaminaUseModifier, m_swimStaminaUseModifier, m_dodgeStaminaUseModifier;
    public float m_attackStaminaUseModifier, m_blockStaminaUseModifier, m_blockStaminaUseFlatValue, m_sneakStaminaUseModifier;
    public float m_homeItemStaminaUseModifier;
    public float m_speedModifier, m_swimSpeedModifier;
    public Vector3 m_jumpModifier;
    public float m_windMovementModifier, m_windRunStaminaModifier, m_fallDamageModifier, m_maxMaxFallSpeed;
    public float m_healthRegenMultiplier = 1f, m_staminaRegenMultiplier = 1f, m_eitrRegenMultiplier = 1f;
    public float m_addArmor, m_armorMultiplier, m_addMaxCarryWeight;
    public float m_noiseModifier, m_stealthModifier, m_adrenalineModifier, m_staggerModifier, m_timedBlockBonus;
    public Skills.SkillType m_raiseSkill;
    public float m_raiseSkillModifier;
    public Skills.SkillType m_skillLevel;
    public float m_skillLevelModifier;
    public Skills.SkillType m_skillLevel2;
    public float m_skillLevelModifier2;
    public float m_tickInterval, m_healthPerTick, m_healthPerTickMinHealthPercentage;
    public List<HitData.DamageModPair> m_mods = new List<HitData.DamageModPair>();
    public HitData.DamageTypes m_percentigeDamageModifiers;
    public Skills.SkillType m_modifyAttackSkill;
    public float m_damageModifier = 1f;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public override string GetTooltipString() => base.GetTooltipString();
}

/// <summary>The status effects on one character.</summary>
public class SEMan
{
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    /// <summary>Adds a copy of the effect; one already there only has its time reset, when asked.</summary>
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0,
        float skillLevel = 0f, int variant = -1)
    {
        StatusEffect existing = m_statusEffects.Find(se => se.NameHash() == statusEffect.NameHash());
        if (existing != null)
        {
            if (resetTime) existing.m_time = 0f;
            return null;
        }
        StatusEffect copy = statusEffect.Clone();
        copy.m_time = 0f;
        m_statusEffects.Add(copy);
        return copy;
    }

    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        StatusEffect se = ObjectDB.instance?.GetStatusEffect(nameHash);
        return se == null ? null : AddStatusEffect(se, resetTime, itemLevel, skillLevel);
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false) =>
        m_statusEffects.RemoveAll(se => se.NameHash() == nameHash) > 0;

    public bool HaveStatusEffect(int nameHash) => m_statusEffects.Exists(se => se.NameHash() == nameHash);

    public StatusEffect GetStatusEffect(int nameHash) => m_statusEffects.Find(se => se.NameHash() == nameHash);

    /// <summary>The effects the status bar shows: those with an icon.</summary>
    public void GetHUDStatusEffects(List<StatusEffect> effects)
    {
        foreach (StatusEffect se in m_statusEffects)
        {
            if (se.m_icon != null) effects.Add(se);
        }
    }

    internal void RemoveAllStatusEffects() => m_statusEffects.Clear();

    /// <summary>Ages every effect and drops those whose time ran out.</summary>
    internal void Update(float dt)
    {
        foreach (StatusEffect se in m_statusEffects) se.m_time += dt;
        m_statusEffects.RemoveAll(se => se.m_ttl > 0f && se.m_time >= se.m_ttl);
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.Find(se => se.NameHash() == nameHash);
}

/// <summary>The game's words, by language; Localize replaces every $token that has a word.</summary>
public class Localization
{
    private static readonly Dictionary<string, Dictionary<string, string>> words = new Dictionary<string, Dictionary<string, string>>();
    private static readonly Regex token = new Regex(@"\$([A-Za-z0-9_]+)");

    public static Localization instance { get; } = new Localization();

    /// <summary>
    /// Fixed to English in this stub; the game returns the language the player picked.
    /// </summary>
    public string GetSelectedLanguage() => "English";

    internal static void AddWord(string language, string key, string text)
    {
        if (!words.TryGetValue(language, out Dictionary<string, string> table))
        {
            words[language] = table = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }
        table[key.TrimStart('$')] = text;
    }

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text) || !words.TryGetValue(GetSelectedLanguage(), out Dictionary<string, string> table)) return text;
        // An unknown $token is left as written here; the game's Localization shows a missing key
        // in square brackets.
        return token.Replace(text, m => table.TryGetValue(m.Groups[1].Value, out string word) ? word : m.Value);
    }
}
