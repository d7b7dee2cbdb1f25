namespace ProgressivePowers.Modules
{
    /// <summary>
    /// A passive benefit that can be folded into the player's SE_Stats status effect.
    /// </summary>
    internal abstract class PassiveEffect
    {
        /// <summary>Whether the effect should currently be in the build.</summary>
        internal abstract bool Enabled { get; }

        internal abstract void Apply(PassiveBuild build);

        /// <summary>Short description for the HUD panel, using the live (config) value.</summary>
        internal abstract string Describe();

        /// <summary>
        /// Localized description template containing "$1" where the current value goes - e.g.
        /// "+25% jump height". Null when the effect has no single numeric value worth rewriting.
        /// </summary>
        internal virtual string Template => null;

        /// <summary>The live (config) value behind Template's "$1".</summary>
        internal virtual float Amount => 0f;

        /// <summary>
        /// Flat by default, so values render as plain numbers unless an effect opts into Percent.
        /// </summary>
        internal virtual ValueDisplay Display => ValueDisplay.Flat;

        /// <summary>Localizes a key like "$pp_passive_jump".</summary>
        protected static string Localize(string token)
        {
            // Falls back to the raw token when localization is not yet available, so descriptions
            // still render before it loads.
            return Localization.instance == null ? token : Localization.instance.Localize(token);
        }

        /// <summary>
        /// "+25%" / "+3" / "-10%" - a signed value rendered as a percentage when the display
        /// is Percent, otherwise as a plain number.
        /// </summary>
        internal static string Signed(float value, ValueDisplay display)
        {
            // Percent values are stored as fractions: 0.25 shows as "+25%", and -0.1 as "-10%",
            // where the minus comes from the format itself.
            float shown = display == ValueDisplay.Percent ? value * 100f : value;
            string sign = shown > 0f ? "+" : "";
            return display == ValueDisplay.Percent
                ? string.Format("{0}{1:0.#}%", sign, shown)
                : string.Format("{0}{1:0.#}", sign, shown);
        }
    }

    /// <summary>
    /// Accumulates the stat, skill and damage changes of every active passive effect into a
    /// single SE_Stats instance. Each SE_Stats has two skill-level slots and one
    /// raise-skill slot, so combining several skill effects has to merge into those slots.
    /// </summary>
    internal sealed class PassiveBuild
    {
        internal readonly SE_Stats Se;
        private int usedSkillSlots;

        internal const float DefaultTickInterval = 10f;

        internal PassiveBuild(SE_Stats se)
        {
            Se = se;
        }

        internal void AddDamageMod(HitData.DamageType type, HitData.DamageModifier modifier)
        {
            Se.m_mods.Add(new HitData.DamageModPair { m_type = type, m_modifier = modifier });
        }

        /// <summary>
        /// A flat skill-level bonus. Multiple effects on the same skill sum.
        /// </summary>
        internal void AddSkillLevel(Skills.SkillType skill, float modifier)
        {
            // Slot 1 is checked before slot 2 so a repeat skill always merges into the slot it
            // already holds; usedSkillSlots gates each check because unused slots may hold a stale
            // or default skill value.
            if (usedSkillSlots >= 1 && Se.m_skillLevel == skill)
            {
                Se.m_skillLevelModifier += modifier;
            }
            else if (usedSkillSlots >= 2 && Se.m_skillLevel2 == skill)
            {
                Se.m_skillLevelModifier2 += modifier;
            }
            else if (usedSkillSlots == 0)
            {
                Se.m_skillLevel = skill;
                Se.m_skillLevelModifier = modifier;
                usedSkillSlots = 1;
            }
            else if (usedSkillSlots == 1)
            {
                Se.m_skillLevel2 = skill;
                Se.m_skillLevelModifier2 = modifier;
                usedSkillSlots = 2;
            }
            else
            {
                // A third distinct skill is dropped with a warning rather than overwriting an
                // earlier one, so which effects survive depends on the order Apply is called.
                Logger.LogWarning($"{Se.name}: more than two skill-level effects are active; '{skill}' was dropped. SE_Stats only has two slots.");
            }
        }

        /// <summary>A skill-XP bonus for the given skill.</summary>
        internal void AddSkillGain(Skills.SkillType skill, float modifier)
        {
            // Only the first skill seen owns the raise-skill slot; a second, different skill is
            // dropped with a warning.
            if (Se.m_raiseSkill == Skills.SkillType.None)
            {
                Se.m_raiseSkill = skill;
                Se.m_raiseSkillModifier = modifier;
            }
            else if (Se.m_raiseSkill == skill)
            {
                Se.m_raiseSkillModifier += modifier;
            }
            else
            {
                Logger.LogWarning($"{Se.name}: skill gain is already set for '{Se.m_raiseSkill}'; '{skill}' was dropped. SE_Stats only has one slot.");
            }
        }

        /// <summary>
        /// A skill-driven damage multiplier. Effects on the same skill are merged additively
        /// because one slot is all the SE_Stats has.
        /// </summary>
        internal void AddAttackDamage(Skills.SkillType skill, float modifier)
        {
            // The first skill to claim the slot sets a multiplier of 1 + modifier, and later
            // effects on that skill add on top: 0.1 then 0.15 gives 1.25, not 1.1 × 1.15.
            if (Se.m_modifyAttackSkill == Skills.SkillType.None)
            {
                Se.m_modifyAttackSkill = skill;
                Se.m_damageModifier = 1f + modifier;
            }
            else if (Se.m_modifyAttackSkill == skill)
            {
                Se.m_damageModifier += modifier;
            }
            else
            {
                Logger.LogWarning($"{Se.name}: attack damage is already set for '{Se.m_modifyAttackSkill}'; '{skill}' was dropped. SE_Stats only has one slot.");
            }
        }

        internal void AddHealthTick(float health, float interval, float minHealthFraction)
        {
            // Health per tick always sums across effects, but interval and minimum-health fraction
            // are single values, so the last positive one passed wins.
            Se.m_healthPerTick += health;
            if (interval > 0f)
            {
                Se.m_tickInterval = interval;
            }
            else if (Se.m_tickInterval <= 0f)
            {
                Se.m_tickInterval = DefaultTickInterval;
            }
            if (minHealthFraction > 0f)
            {
                Se.m_healthPerTickMinHealthPercentage = minHealthFraction;
            }
        }

        /// <summary>
        /// Sets a fall-speed cap; when a cap is already set, the lower one is kept.
        /// </summary>
        internal void CapFallSpeed(float maxSpeed)
        {
            // Zero or negative requests are ignored, so they can never clear or loosen an existing
            // cap.
            if (maxSpeed <= 0f)
            {
                return;
            }
            // A cap of zero or below on the status effect means "no cap yet", so the first
            // positive cap is taken and afterwards only a lower one replaces it.
            if (Se.m_maxMaxFallSpeed <= 0f || maxSpeed < Se.m_maxMaxFallSpeed)
            {
                Se.m_maxMaxFallSpeed = maxSpeed;
            }
        }
    }
}
