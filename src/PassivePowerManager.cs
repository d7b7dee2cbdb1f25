using System;
using System.Collections.Generic;
using System.Linq;
using ProgressivePowers.Modules;
using UnityEngine;

namespace ProgressivePowers
{
    /// <summary>
    /// Static description of one boss power plus its runtime state. The hashes and PassiveSE are
    /// filled in by BuildPassiveEffects.
    /// </summary>
    internal sealed class BossPower
    {
        internal string PowerName;          // vanilla status effect, e.g. "GP_Eikthyr"
        internal string PassiveName;        // e.g. "PP_Eikthyr"
        internal string BossKey;            // global key, e.g. "defeated_eikthyr"
        internal string YamlName;           // Levels.yaml and the mastery user setting key, e.g. "Eikthyr"
        internal string LocKey;             // localization key of the passive
        internal string ConfigCategory;     // .cfg section, e.g. "Power 1 - Eikthyr"
        internal PowerFeature[] Features;
        internal int PowerHash;
        internal int PassiveHash;
        internal SE_Stats? PassiveSE;

        /// <summary>The highest mastery level this power can reach.</summary>
        internal const int LevelLimit = 100;

        /// <summary>
        /// Cached per-level view over <see cref="Features"/>. Built lazily so <see cref="PowerDefinitions"/>
        /// can still fill <see cref="Features"/> in its object initializer.
        /// </summary>
        private IReadOnlyList<PassiveEffect>[]? builtInLevels;

        internal IReadOnlyList<PassiveEffect> BuiltInEffectsAt(int level)
        {
            // One feature corresponds to one level. Element i holds the effects of level i + 1.
            builtInLevels ??= Array.ConvertAll(Features, (PowerFeature f) => (IReadOnlyList<PassiveEffect>)new PassiveEffect[] { f });
            int i = level - 1;
            // Levels outside 1..Features.Length yield the shared empty list instead of throwing.
            return i >= 0 && i < builtInLevels.Length ? builtInLevels[i] : PowerDefinitions.NoEffects;
        }
    }

    /// <summary>
    /// All mastery levels are driven by data (see <c>Levels.yaml</c>), so every boss behaves the same.
    /// Each one lends the player a stacking boss power: level N applies the effects of levels 1 through N.
    /// </summary>
    internal static class PassivePowerManager
    {
        /// <summary>Active attunements.</summary>
        internal static IReadOnlyList<BossPower> Attuned { get; private set; } = Array.Empty<BossPower>();

        /// <summary>Mastery level of each attunement, parallel to <see cref="Attuned"/>.</summary>
        internal static IReadOnlyList<int> Levels { get; private set; } = Array.Empty<int>();

        /// <summary>Max mastery level of each attunement, parallel to <see cref="Attuned"/>.</summary>
        internal static IReadOnlyList<int> MaxLevels { get; private set; } = Array.Empty<int>();

        /// <summary>
        /// Set only after every passive status effect exists. Until then, Refresh keeps retrying
        /// the build.
        /// </summary>
        private static bool built;
        /// <summary>
        /// Caches the last applied attunement and level state together with the config generation.
        /// It is reset to null whenever no player is available, so the next refresh reapplies
        /// everything.
        /// </summary>
        private static string? lastSignature;

        internal static void BuildPassiveEffects()
        {
            if (built)
                return;
            // The vanilla Eikthyr power is used as a readiness probe. If it is absent, ObjectDB is
            // still loading and the build is deferred.
            if (ObjectDB.instance == null || ObjectDB.instance.GetStatusEffect("GP_Eikthyr".GetStableHashCode()) == null)
            {
                Logger.LogDebug("ObjectDB is not ready; passives will be built on a later attempt.");
                return;
            }

            foreach (var def in PowerDefinitions.All)
            {
                def.PowerHash   = def.PowerName.GetStableHashCode();
                def.PassiveHash = def.PassiveName.GetStableHashCode();

                var vanilla = ObjectDB.instance.GetStatusEffect(def.PowerHash);
                if (vanilla == null)
                    Logger.LogWarning($"Vanilla status effect '{def.PowerName}' was not found in ObjectDB; '{def.PassiveName}' will have no icon.");

                var se = ScriptableObject.CreateInstance<SE_Stats>();
                se.name        = def.PassiveName; // SE_Stats uses the name as hash source; must be a prefab name, not the display name
                // Keeps these runtime-created objects from being unloaded as unused assets.
                se.hideFlags   = HideFlags.DontUnloadUnusedAsset | HideFlags.HideAndDontSave;
                // Borrows the vanilla power's name and icon. Without the vanilla power, the
                // localization key is used and no icon is set.
                se.m_name      = vanilla != null ? vanilla.m_name  : def.LocKey;
                se.m_icon      = vanilla != null ? vanilla.m_icon  : null;
                se.m_category  = "";
                se.m_startMessage   = "";
                se.m_stopMessage    = "";
                se.m_repeatMessage  = "";
                se.m_repeatInterval = 0f;
                def.PassiveSE = se;
                Neutralize(se);
            }

            built = true;
            Logger.LogInfo($"Built {PowerDefinitions.All.Length} passive power effects.");
            // Forces a first apply so the freshly built effects reach the player without waiting
            // for a change.
            Refresh(force: true);
        }

        /// <summary>
        /// Syncs the attunements, recomputes every power's level and status effect, and reapplies effects
        /// whenever something they depend on changed. Safe to call often; repeated calls do nothing.
        /// </summary>
        internal static void Refresh(bool force = false)
        {
            if (!built)
                BuildPassiveEffects();

            Player? player = Player.m_localPlayer;
            if (player == null || !built)
            {
                lastSignature = null;
                return;
            }

            KillTracker.EnsureLoaded(player);
            Attunements.Sync(player);

            var attuned = Attunements.Active(player);
            // Reverses in place, which assumes Active returns a list that is not shared.
            attuned.Reverse(); // list effects newest attunement first
            var levels = attuned.Select(LevelRequirements.GetLevel).ToArray();
            var maxLevels = attuned.Select(PowerDefinitions.MaxLevel).ToArray();
            Attuned = attuned;
            Levels = levels;
            MaxLevels = maxLevels;

            var seman = player.GetSEMan();
            // Config edits bump the generation, so a settings change alone also changes the
            // signature.
            string signature = string.Join(",", attuned.Select((p, i) => $"{p.PassiveName}:{levels[i]}")) + "|" + ValConfig.Generation;

            // An unchanged signature is not enough to skip. The player's status effects must also
            // still match, because something else may have removed a passive.
            if (!force && signature == lastSignature && StateMatches(seman, attuned, levels))
                return;
            lastSignature = signature;

            // Clear everything this mod owns, so dropping a tier or changing the configuration is fully reversed.
            foreach (var def in PowerDefinitions.All)
            {
                // A zero hash means the passive was never built, so there is nothing to remove.
                if (def.PassiveHash != 0)
                    seman.RemoveStatusEffect(def.PassiveHash, true);
            }

            if (attuned.Count == 0)
            {
                Logger.LogDebug("No power selected.");
                return;
            }

            for (int i = 0; i < attuned.Count; i++)
            {
                BossPower def = attuned[i];
                if (levels[i] <= 0)
                {
                    Logger.LogDebug($"{def.YamlName} is at level 0; no passive applied.");
                    continue;
                }
                BuildPassive(def, levels[i]);
                // Re-adding resets the passive's time. The status effect object is shared per
                // power and was just rebuilt in place.
                seman.AddStatusEffect(def.PassiveSE!, resetTime: true, 0, 0f, -1);
                Logger.LogDebug($"Applied {def.PassiveName} at level {levels[i]}/{maxLevels[i]}.");
            }
        }

        private static bool StateMatches(SEMan seman, List<BossPower> attuned, int[] levels)
        {
            foreach (var def in PowerDefinitions.All)
            {
                // A passive should be present exactly when its power is attuned and above level 0.
                int i = attuned.IndexOf(def);
                bool expected = i >= 0 && levels[i] > 0;
                if (seman.HaveStatusEffect(def.PassiveHash) != expected)
                    return false;
            }
            return true;
        }

        internal static void BuildPassive(BossPower power, int level)
        {
            var se = power.PassiveSE!;
            // Every field is reset first, because effects add onto the shared object and would
            // otherwise accumulate across rebuilds.
            Neutralize(se);

            var build = new PassiveBuild(se);
            // Level N applies the effects of levels 1 through N, in level order.
            for (int i = 1; i <= level; i++)
            {
                foreach (PassiveEffect effect in PowerDefinitions.EffectsAt(power, i))
                {
                    if (!effect.Enabled)
                        continue;
                    effect.Apply(build);
                }
            }

            // The status bar icon follows the display setting.
            if (!ValConfig.ShowPassiveInStatusBar.Value)
            {
                // Hiding only clears the icon. RestoreIcon brings it back on a later build.
                se.m_icon = null;
                return;
            }

            RestoreIcon(power);
        }

        /// <summary>
        /// Put back the boss power's own icon whenever the passive has none, so an earlier build with the
        /// icon hidden does not leave it blank.
        /// </summary>
        private static void RestoreIcon(BossPower power)
        {
            if (power.PassiveSE!.m_icon != null || ObjectDB.instance == null)
                return;
            var vanilla = ObjectDB.instance.GetStatusEffect(power.PowerHash);
            if (vanilla != null)
                power.PassiveSE.m_icon = vanilla.m_icon;
        }

        /// <summary>Resets every field SE_Stats may carry so repeated builds do not stack.</summary>
        private static void Neutralize(SE_Stats se)
        {
            se.m_ttl = 0f;
            se.m_cooldown = 0f;

            // Stamina
            se.m_runStaminaDrainModifier  = 0f;
            se.m_jumpStaminaUseModifier   = 0f;
            se.m_swimStaminaUseModifier   = 0f;
            se.m_dodgeStaminaUseModifier  = 0f;
            se.m_attackStaminaUseModifier = 0f;
            se.m_blockStaminaUseModifier  = 0f;
            se.m_blockStaminaUseFlatValue = 0f;
            se.m_sneakStaminaUseModifier  = 0f;
            se.m_homeItemStaminaUseModifier = 0f;

            // Movement
            se.m_speedModifier      = 0f;
            se.m_swimSpeedModifier  = 0f;
            se.m_jumpModifier       = Vector3.zero;
            se.m_windMovementModifier = 0f;
            se.m_windRunStaminaModifier = 0f;
            se.m_fallDamageModifier = 0f;
            se.m_maxMaxFallSpeed    = 0f;

            // Regen
            se.m_healthRegenMultiplier  = 1f;
            se.m_staminaRegenMultiplier = 1f;
            se.m_eitrRegenMultiplier    = 1f;

            // Armor and carry
            se.m_addArmor        = 0f;
            se.m_armorMultiplier = 0f;
            se.m_addMaxCarryWeight = 0f;

            // Stealth
            se.m_noiseModifier    = 0f;
            se.m_stealthModifier  = 0f;
            se.m_adrenalineModifier = 0f;
            se.m_staggerModifier  = 0f;
            se.m_timedBlockBonus  = 0f;

            // Skills
            se.m_raiseSkill         = Skills.SkillType.None;
            se.m_raiseSkillModifier = 0f;
            se.m_skillLevel         = Skills.SkillType.None;
            se.m_skillLevelModifier = 0f;
            se.m_skillLevel2        = Skills.SkillType.None;
            se.m_skillLevelModifier2= 0f;

            // Periodic
            se.m_tickInterval = 0f;
            se.m_healthPerTick = 0f;
            se.m_healthPerTickMinHealthPercentage = 0f;

            // Damage
            se.m_mods = new List<HitData.DamageModPair>();
            se.m_percentigeDamageModifiers = default;
            se.m_modifyAttackSkill = Skills.SkillType.None;
            se.m_damageModifier = 1f;

            se.m_attributes = 0;
        }
    }
}
