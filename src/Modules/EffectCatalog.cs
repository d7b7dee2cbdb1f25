/*
 * Turns the parsed lines of a power into effects that change a shared PassiveBuild. The static
 * constructor registers each kind once, into one of three group lists and into a key index that
 * ignores case. Find returns the kind for a line's key, and that kind's Parse checks the raw
 * value, logs and skips what it cannot read, and appends zero or more PassiveEffect objects. Each
 * effect later changes the build through Apply, mostly by adding its number onto a field of the
 * build's status effect, and builds its own text through Describe and Template. Damage-type names
 * used by resistance and damage dealt all resolve through the one DamageTargets array.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Jotunn;

namespace ProgressivePowers.Modules;

/// <summary>
/// What a power is able to do, named once.
///
/// Every line a power gives is looked up here by its key, and each line becomes one
/// <see cref="PassiveEffect"/>; an effect plus the line's shape is all a <see cref="Kind"/> is.
/// </summary>
internal static class EffectCatalog
{
    /// <summary>Effects that are a number added onto something the game already has.</summary>
    internal static readonly List<Kind> Numbers = new();

    /// <summary>Effects that simply gain ability, with nothing to tune.</summary>
    internal static readonly List<Kind> Toggles = new();

    /// <summary>Effects that name their own targets, like damage resistance, all together below.</summary>
    internal static readonly List<Kind> Tables = new();

    /// <summary>
    /// Index of every registered kind by key, compared ignoring case, so "runstaminacost" finds
    /// RunStaminaCost. Register overwrites an existing entry, so a repeated key resolves to the
    /// last kind registered while both stay in their group list.
    /// </summary>
    private static readonly Dictionary<string, Kind> byKey = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The things damage can target, in both directions, under the name a power uses to say
    /// what it is.
    /// </summary>
    internal static readonly DamageTarget[] DamageTargets = new[]
    {
        Single("Blunt", "$inventory_blunt", HitData.DamageType.Blunt,
            (b, v) => b.Se.m_percentigeDamageModifiers.m_blunt += v),
        Single("Slash", "$inventory_slash", HitData.DamageType.Slash,
            (b, v) => b.Se.m_percentigeDamageModifiers.m_slash += v),
        Single("Pierce", "$inventory_pierce", HitData.DamageType.Pierce,
            (b, v) => b.Se.m_percentigeDamageModifiers.m_pierce += v),
        Single("Chop", "$pp_dmgtype_chop", HitData.DamageType.Chop,
            (b, v) => b.Se.m_percentigeDamageModifiers.m_chop += v),
        Single("Pickaxe", "$pp_dmgtype_pickaxe", HitData.DamageType.Pickaxe,
            (b, v) => b.Se.m_percentigeDamageModifiers.m_pickaxe += v),
        Single("Fire", "$inventory_fire", HitData.DamageType.Fire,
            (b, v) => b.Se.m_percentigeDamageModifiers.m_fire += v),
        Single("Frost", "$inventory_frost", HitData.DamageType.Frost,
            (b, v) => b.Se.m_percentigeDamageModifiers.m_frost += v),
        Single("Lightning", "$inventory_lightning", HitData.DamageType.Lightning,
            (b, v) => b.Se.m_percentigeDamageModifiers.m_lightning += v),
        Single("Poison", "$inventory_poison", HitData.DamageType.Poison,
            (b, v) => b.Se.m_percentigeDamageModifiers.m_poison += v),
        Single("Spirit", "$inventory_spirit", HitData.DamageType.Spirit,
            (b, v) => b.Se.m_percentigeDamageModifiers.m_spirit += v),
        new()
        {
            Name = "Pure", Token = "$pp_dmgtype_pure", Types = new HitData.DamageType[0],
            Dealt = (b, v) => b.Se.m_percentigeDamageModifiers.m_damage += v,
        },
        new()
        {
            Name = "Melee", Token = "$pp_dmggroup_melee",
            Types = new[] { HitData.DamageType.Blunt, HitData.DamageType.Slash, HitData.DamageType.Pierce },
            Dealt = (b, v) =>
            {
                // Melee is three targets in one: a DamageDealt of 0.1 here adds 0.1 to each of the
                // blunt, slash and pierce modifiers, the same as three separate lines would, and
                // its Types make a Resistance line apply its modifier to all three types.
                b.Se.m_percentigeDamageModifiers.m_blunt += v;
                b.Se.m_percentigeDamageModifiers.m_slash += v;
                b.Se.m_percentigeDamageModifiers.m_pierce += v;
            },
        },
        new()
        {
            Name = "Elemental", Token = "$pp_dmggroup_elemental",
            Types = new[]
            {
                HitData.DamageType.Fire, HitData.DamageType.Frost, HitData.DamageType.Lightning,
                HitData.DamageType.Poison, HitData.DamageType.Spirit,
            },
            Dealt = (b, v) =>
            {
                // Elemental spreads one value over the five elemental fields in the same way, so {
                // Elemental: -0.05 } lowers each of them by 0.05.
                b.Se.m_percentigeDamageModifiers.m_fire += v;
                b.Se.m_percentigeDamageModifiers.m_frost += v;
                b.Se.m_percentigeDamageModifiers.m_lightning += v;
                b.Se.m_percentigeDamageModifiers.m_poison += v;
                b.Se.m_percentigeDamageModifiers.m_spirit += v;
            },
        },
        new()
        {
            Name = "All", Token = "$pp_dmggroup_all",
            Types = new[]
            {
                HitData.DamageType.Blunt, HitData.DamageType.Slash, HitData.DamageType.Pierce,
                HitData.DamageType.Chop, HitData.DamageType.Pickaxe, HitData.DamageType.Fire,
                HitData.DamageType.Frost, HitData.DamageType.Lightning, HitData.DamageType.Poison,
                HitData.DamageType.Spirit,
            },
            Dealt = (b, v) =>
            {
                // All raises the field Pure uses as well as each of the ten typed fields, while
                // its Types list only the ten typed ones, so a Resistance under All covers those
                // ten types and does nothing for Pure; Pure itself has no Types, and Resistance
                // refuses it.
                b.Se.m_percentigeDamageModifiers.m_damage += v;
                b.Se.m_percentigeDamageModifiers.m_blunt += v;
                b.Se.m_percentigeDamageModifiers.m_slash += v;
                b.Se.m_percentigeDamageModifiers.m_pierce += v;
                b.Se.m_percentigeDamageModifiers.m_chop += v;
                b.Se.m_percentigeDamageModifiers.m_pickaxe += v;
                b.Se.m_percentigeDamageModifiers.m_fire += v;
                b.Se.m_percentigeDamageModifiers.m_frost += v;
                b.Se.m_percentigeDamageModifiers.m_lightning += v;
                b.Se.m_percentigeDamageModifiers.m_poison += v;
                b.Se.m_percentigeDamageModifiers.m_spirit += v;
            },
        },
    };

    /// <summary>The kind registered under the given key, or null when there is none.</summary>
    internal static Kind Find(string key)
    {
        // A null key gives null rather than throwing, and surrounding spaces are trimmed before
        // the lookup, so " Armor " still finds the Armor kind.
        return key != null && byKey.TryGetValue(key.Trim(), out Kind kind) ? kind : null;
    }

    /// <summary>
    /// Field initializers, including DamageTargets and the key index, run before this body, so the
    /// table kinds registered at its end can already resolve damage targets. Registration order
    /// fixes the order of entries in each group list.
    /// </summary>
    static EffectCatalog()
    {
        // Each number kind adds its parsed value onto one field of the build's status effect with
        // +=, so several lines touching the same field accumulate: two RunStaminaCost lines of
        // -0.1 and -0.15 leave the drain modifier 0.25 lower than before. The ValueDisplay only
        // chooses how Signed shows the number.
        Number("RunStaminaCost", "$pp_effect_runstaminacost", ValueDisplay.Percent,
            "stamina drained while running",
            (b, v) => b.Se.m_runStaminaDrainModifier += v);
        Number("JumpStaminaCost", "$pp_effect_jumpstaminacost", ValueDisplay.Percent,
            "stamina used by a jump",
            (b, v) => b.Se.m_jumpStaminaUseModifier += v);
        Number("SwimStaminaCost", "$pp_effect_swimstaminacost", ValueDisplay.Percent,
            "stamina drained while swimming",
            (b, v) => b.Se.m_swimStaminaUseModifier += v);
        Number("DodgeStaminaCost", "$pp_effect_dodgestaminacost", ValueDisplay.Percent,
            "stamina used by a dodge roll",
            (b, v) => b.Se.m_dodgeStaminaUseModifier += v);
        Number("AttackStaminaCost", "$pp_effect_attackstaminacost", ValueDisplay.Percent,
            "stamina used by attacks",
            (b, v) => b.Se.m_attackStaminaUseModifier += v);
        Number("BlockStaminaCost", "$pp_effect_blockstaminacost", ValueDisplay.Percent,
            "stamina used by blocking",
            (b, v) => b.Se.m_blockStaminaUseModifier += v);
        // Registered as Flat, unlike the stamina costs around it, so its number is passed to
        // Signed as units rather than as a share.
        Number("BlockStaminaFlat", "$pp_effect_blockstaminaflat", ValueDisplay.Flat,
            "stamina added to every block (units; negative refunds)",
            (b, v) => b.Se.m_blockStaminaUseFlatValue += v);
        Number("SneakStaminaCost", "$pp_effect_sneakstaminacost", ValueDisplay.Percent,
            "stamina drained while sneaking",
            (b, v) => b.Se.m_sneakStaminaUseModifier += v);
        Number("ToolStaminaCost", "$pp_effect_toolstaminacost", ValueDisplay.Percent,
            "stamina used by the hammer, hoe and cultivator",
            (b, v) => b.Se.m_homeItemStaminaUseModifier += v);

        Number("MovementSpeed", "$pp_effect_movementspeed", ValueDisplay.Percent,
            "movement speed (half as much while swimming)",
            (b, v) => b.Se.m_speedModifier += v);
        Number("SwimSpeed", "$pp_effect_swimspeed", ValueDisplay.Percent,
            "swimming speed",
            (b, v) => b.Se.m_swimSpeedModifier += v);
        // Only the vertical part of the jump modifier changes here; JumpDistance below covers x
        // and z.
        Number("JumpHeight", "$pp_effect_jumpheight", ValueDisplay.Percent,
            "jump height",
            (b, v) => b.Se.m_jumpModifier.y += v);
        Number("JumpDistance", "$pp_effect_jumpdistance", ValueDisplay.Percent,
            "horizontal jump distance",
            // the same step both ways, so the jump keeps its direction
            (b, v) => { b.Se.m_jumpModifier.x += v; b.Se.m_jumpModifier.z += v; });
        // The only number kind registered with addsUp false: its value goes to CapFallSpeed
        // instead of being added onto a field, and its NumberEffect returns a null Template while
        // every other number kind returns its localized text.
        Number("MaxFallSpeed", "$pp_effect_maxfallspeed", ValueDisplay.Flat,
            "caps falling speed at this many m/s (units)",
            (b, v) => b.CapFallSpeed(v), false);
        Number("WindMovement", "$pp_effect_windmovement", ValueDisplay.Percent,
            "speed while moving with the wind, scaled by wind strength",
            (b, v) => b.Se.m_windMovementModifier += v);
        Number("WindRunStaminaCost", "$pp_effect_windrunstaminacost", ValueDisplay.Percent,
            "run stamina while moving with the wind, scaled by wind strength",
            (b, v) => b.Se.m_windRunStaminaModifier += v);
        Number("FallDamage", "$pp_effect_falldamage", ValueDisplay.Percent,
            "fall damage taken",
            (b, v) => b.Se.m_fallDamageModifier += v);

        // The regeneration multipliers are also raised with +=, so a value of 0.2 adds 0.2 to the
        // multiplier and stacks with other lines on the same field.
        Number("HealthRegen", "$pp_effect_healthregen", ValueDisplay.Percent,
            "health regeneration",
            (b, v) => b.Se.m_healthRegenMultiplier += v);
        Number("StaminaRegen", "$pp_effect_staminaregen", ValueDisplay.Percent,
            "stamina regeneration",
            (b, v) => b.Se.m_staminaRegenMultiplier += v);
        Number("EitrRegen", "$pp_effect_eitrregen", ValueDisplay.Percent,
            "eitr regeneration",
            (b, v) => b.Se.m_eitrRegenMultiplier += v);

        // Armor adds flat points while ArmorMultiplier adds to a multiplier; the two accumulate on
        // separate fields.
        Number("Armor", "$pp_effect_armor", ValueDisplay.Flat,
            "armor added (units)",
            (b, v) => b.Se.m_addArmor += v);
        Number("ArmorMultiplier", "$pp_effect_armormultiplier", ValueDisplay.Percent,
            "total armor",
            (b, v) => b.Se.m_armorMultiplier += v);
        Number("CarryWeight", "$pp_effect_carryweight", ValueDisplay.Flat,
            "carry weight added (units)",
            (b, v) => b.Se.m_addMaxCarryWeight += v);

        Number("Noise", "$pp_effect_noise", ValueDisplay.Percent,
            "noise made",
            (b, v) => b.Se.m_noiseModifier += v);
        Number("Stealth", "$pp_effect_stealth", ValueDisplay.Percent,
            "how hidden you are while sneaking",
            (b, v) => b.Se.m_stealthModifier += v);
        Number("AdrenalineGain", "$pp_effect_adrenalinegain", ValueDisplay.Percent,
            "adrenaline gained in combat",
            (b, v) => b.Se.m_adrenalineModifier += v);
        Number("StaggerTaken", "$pp_effect_staggertaken", ValueDisplay.Percent,
            "stagger taken",
            (b, v) => b.Se.m_staggerModifier += v);
        Number("TimedBlockBonus", "$pp_effect_timedblockbonus", ValueDisplay.Percent,
            "parry bonus of a timed block",
            (b, v) => b.Se.m_timedBlockBonus += v);

        // Each toggle maps one line name to one game status attribute flag; a true value makes
        // ToggleEffect OR that flag into the build's attributes.
        Toggle("ColdResistance", StatusEffect.StatusAttribute.ColdResistance, "$pp_effect_coldresistance",
            "immune to freezing weather");
        Toggle("SailingPower", StatusEffect.StatusAttribute.SailingPower, "$pp_effect_sailingpower",
            "ships you crew always have the wind behind them");
        // Registered the same way as the others even though its doc calls it a drawback; nothing
        // in this class treats helpful and harmful toggles differently.
        Toggle("DoubleImpactDamage", StatusEffect.StatusAttribute.DoubleImpactDamage,
            "$pp_effect_doubleimpactdamage",
            "objects that strike you deal double impact damage (a drawback)");
        Toggle("TamingBoost", StatusEffect.StatusAttribute.TamingBoost, "$pp_effect_tamingboost",
            "animals near you tame faster");

        // Table kinds read a map rather than a single value and build their own effect types;
        // Resistance and DamageDealt resolve their map keys through DamageTargets.
        Table(new ResistanceKind());
        Table(new DamageDealtKind());
        // The three skill kinds share SkillKind and differ only in key, text token, display, shape
        // text and which PassiveBuild method their delegate calls; the per-power skill limits in
        // their docs are text only and are not checked by this class.
        Table(new SkillKind("SkillLevel", "$pp_effect_skilllevel", ValueDisplay.Flat,
            "{ <skill>: <levels> }", "effective skill levels added; at most two skills per power",
            (b, s, v) => b.AddSkillLevel(s, v)));
        Table(new SkillKind("SkillGain", "$pp_effect_skillgain", ValueDisplay.Percent,
            "{ <skill>: <fraction> }", "how much faster that skill is raised; one skill per power",
            (b, s, v) => b.AddSkillGain(s, v)));
        Table(new SkillKind("AttackDamage", "$pp_effect_attackdamage", ValueDisplay.Percent,
            "{ <skill>: <fraction> }", "damage of attacks made with that skill; one skill per power",
            (b, s, v) => b.AddAttackDamage(s, v)));
        Table(new HealthTickKind());
    }

    // ---- registration -------------------------------------------------------------------

    private static void Number(string key, string locKey, ValueDisplay display, string doc,
        Action<PassiveBuild, float> apply, bool addsUp = true)
    {
        // addsUp defaults to true, so a caller must pass false on purpose to leave its effects
        // without a Template.
        Register(new NumberKind
        {
            Key = key, Doc = doc, LocKey = locKey, Display = display, Apply = apply, AddsUp = addsUp,
        }, Numbers);
    }

    private static void Toggle(string key, StatusEffect.StatusAttribute attribute, string locKey, string doc)
    {
        // Toggle kinds take no display or apply delegate; the attribute flag alone says what they
        // change.
        Register(new ToggleKind { Key = key, Doc = doc, Attribute = attribute, LocKey = locKey }, Toggles);
    }

    private static void Table(Kind kind)
    {
        Register(kind, Tables);
    }

    /// <summary>
    /// The group lists keep registration order and are what the public Numbers, Toggles and Tables
    /// expose; nothing in this class removes or reorders entries after the static constructor.
    /// </summary>
    private static void Register(Kind kind, List<Kind> group)
    {
        group.Add(kind);
        byKey[kind.Key] = kind;
    }

    private static DamageTarget Single(string name, string token, HitData.DamageType type,
        Action<PassiveBuild, float> dealt)
    {
        // Wraps one damage type as a target whose Types holds exactly one entry, so Resistance and
        // DamageDealt handle it exactly like the group entries.
        return new DamageTarget { Name = name, Token = token, Types = new[] { type }, Dealt = dealt };
    }

    private static DamageTarget FindDamageTarget(object key)
    {
        // Keys may arrive as non-string objects, so any key is turned into text with ToString
        // before trimming; a null key gives null text, which the empty check turns into a null
        // result.
        string text = key?.ToString().Trim();
        if (string.IsNullOrEmpty(text))
        {
            return null;
        }

        // A linear scan over the fourteen entries, matched by Name ignoring case, so "fire" and
        // "FIRE" both find Fire.
        foreach (DamageTarget target in DamageTargets)
        {
            if (string.Equals(target.Name, text, StringComparison.OrdinalIgnoreCase))
            {
                return target;
            }
        }

        return null;
    }

    private static bool TryFloat(object value, out float result)
    {
        // Only string values are read; a value of any other type, even a boxed number, fails and
        // leaves result at 0. InvariantCulture fixes the decimal point, so "0.25" parses and
        // "0,25" fails, and NumberStyles.Float also accepts a sign, an exponent such as "1e-2",
        // and surrounding spaces.
        result = 0f;
        return value is string text
               && float.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out result);
    }

    private static bool TryBool(object value, out bool result)
    {
        // A true return means the text was understood, not that it said true: " OFF " trims and
        // lowercases to "off", returns true and leaves result false. Anything outside the eight
        // listed words, or a non-string value, returns false.
        result = false;
        if (value is not string text)
        {
            return false;
        }

        switch (text.Trim().ToLowerInvariant())
        {
            case "true":
            case "yes":
            case "on":
            case "1":
                result = true;
                return true;
            case "false":
            case "no":
            case "off":
            case "0":
                return true;
        }

        return false;
    }

    private static bool TryEnum<T>(object value, out T result) where T : struct
    {
        // A non-string value or empty text fails with result left at the enum's default.
        result = default;
        if (value is not string text)
        {
            return false;
        }

        text = text.Trim();
        // only names are accepted, never the enum's numbers
        if (text.Length == 0 || char.IsDigit(text[0]) || text[0] == '-')
        {
            return false;
        }

        // Matching ignores case, so "resistant" parses; IsDefined then rejects any value that no
        // single member carries, such as a comma list that Enum.TryParse would combine into an
        // unnamed value.
        return Enum.TryParse(text, true, out result) && Enum.IsDefined(typeof(T), result);
    }

    private static string Show(object value)
    {
        // Produces the short wording used inside warnings: null reads as "nothing", a parsed map
        // as "a table", a parsed list as "a list", and anything else as its text in quotes, so a
        // value 5 shows as '5'.
        if (value == null)
        {
            return "nothing";
        }

        return value is Dictionary<object, object>
            ? "a table"
            : value is List<object>
                ? "a list"
                : $"'{value}'";
    }

    // ---- kinds --------------------------------------------------------------------------

    internal abstract class Kind
    {
        /// <summary>
        /// Key is the line name used by Find and in warnings; Doc and Shape are text that describes
        /// the kind, and Shape is set only by the table kinds, staying null for numbers and
        /// toggles.
        /// </summary>
        internal string Key;
        internal string Doc;
        internal string Shape;

        /// <summary>
        /// Reads one line's raw value and appends each effect it makes to into; where is a location
        /// prefix used only in warnings, and bad input is logged and skipped rather than thrown.
        /// </summary>
        internal abstract void Parse(object value, string where, List<PassiveEffect> into);
    }

    /// <summary>An effect that is a single number, and nothing else.</summary>
    private sealed class NumberKind : Kind
    {
        /// <summary>
        /// LocKey names localized text with a $1 slot for the number, Apply is the delegate given
        /// at registration, and AddsUp decides whether effects offer a Template.
        /// </summary>
        internal string LocKey;
        internal ValueDisplay Display;
        internal Action<PassiveBuild, float> Apply;
        internal bool AddsUp;

        internal override void Parse(object value, string where, List<PassiveEffect> into)
        {
            if (!TryFloat(value, out float number))
            {
                // A bad value produces no effect at all, so this line is lost while other lines of
                // the same power still parse.
                Logger.LogWarning($"{where}: {Key} needs a number, got {Show(value)}. Ignored.");
                return;
            }

            // The effect keeps a reference to its kind, so its text, display and apply delegate
            // all come from the registration.
            into.Add(new NumberEffect(this, number));
        }
    }

    private sealed class NumberEffect : PassiveEffect
    {
        private readonly NumberKind kind;
        private readonly float value;

        internal NumberEffect(NumberKind kind, float value)
        {
            this.kind = kind;
            this.value = value;
        }

        /// <summary>
        /// Values within 0.0001 of zero count as off, so 0 or 0.00005 give an effect that reports
        /// itself disabled.
        /// </summary>
        internal override bool Enabled => Math.Abs(value) > 0.0001f;

        internal override void Apply(PassiveBuild build)
        {
            kind.Apply(build, value);
        }

        internal override string Describe()
        {
            // Fills the $1 slot of the kind's text with the value as formatted by Signed under the
            // kind's display.
            return Localize(kind.LocKey).Replace("$1", Signed(value, kind.Display));
        }

        /// <summary>
        /// The text with $1 still open, offered together with Amount and Display; it is null for a
        /// kind registered with addsUp false.
        /// </summary>
        internal override string Template => kind.AddsUp ? Localize(kind.LocKey) : null;

        internal override float Amount => value;

        internal override ValueDisplay Display => kind.Display;
    }

    /// <summary>An effect that is on/off and takes nothing more than the line's name.</summary>
    private sealed class ToggleKind : Kind
    {
        /// <summary>
        /// Attribute is the game flag set on apply; LocKey is used as the whole description since
        /// there is no number to show.
        /// </summary>
        internal StatusEffect.StatusAttribute Attribute;
        internal string LocKey;

        internal override void Parse(object value, string where, List<PassiveEffect> into)
        {
            if (!TryBool(value, out bool on))
            {
                Logger.LogWarning($"{where}: {Key} needs true or false, got {Show(value)}. Ignored.");
                return;
            }

            // A false value still becomes an effect; it carries on as false and so reports itself
            // disabled rather than being left out.
            into.Add(new ToggleEffect(this, on));
        }
    }

    private sealed class ToggleEffect : PassiveEffect
    {
        private readonly ToggleKind kind;
        private readonly bool on;

        internal ToggleEffect(ToggleKind kind, bool on)
        {
            this.kind = kind;
            this.on = on;
        }

        internal override bool Enabled => on;

        internal override void Apply(PassiveBuild build)
        {
            // Apply sets the flag without looking at on, so the off state is carried only by
            // Enabled. Using |= keeps whatever other attributes the build already has.
            build.Se.m_attributes |= kind.Attribute;
        }

        internal override string Describe() => Localize(kind.LocKey);
    }

    /// <summary>A damage type that can be targeted by name, and how to change it.</summary>
    internal sealed class DamageTarget
    {
        /// <summary>
        /// Name is the key matched ignoring case in Resistance and DamageDealt maps, Token the
        /// localization token for its display name, Types the game damage types a resistance
        /// applies to (empty for Pure), and Dealt the delegate that raises outgoing damage.
        /// </summary>
        internal string Name;
        internal string Token;
        internal HitData.DamageType[] Types;
        internal Action<PassiveBuild, float> Dealt;
    }

    /// <summary>Resistance to damage taken, under each type by name.</summary>
    private sealed class ResistanceKind : Kind
    {
        internal ResistanceKind()
        {
            Key = "Resistance";
            Shape = "{ <damage type>: <modifier> }";
            Doc = "resistance to damage taken of that type";
        }

        internal override void Parse(object value, string where, List<PassiveEffect> into)
        {
            // The value must be a parsed map; a single word such as Resistant is rejected as a
            // whole and nothing is added.
            if (value is not Dictionary<object, object> table)
            {
                Logger.LogWarning($"{where}: Resistance needs a table like {{ Fire: Resistant }}, got {Show(value)}. Ignored.");
                return;
            }

            // Each map entry becomes its own effect, and a bad entry is skipped without affecting
            // the rest: { Fire: Resistant, Frost: Bogus } yields one effect, for Fire.
            foreach (KeyValuePair<object, object> line in table)
            {
                DamageTarget target = FindDamageTarget(line.Key);
                if (target == null)
                {
                    Logger.LogWarning($"{where}: Resistance names unknown damage type '{line.Key}'. Ignored.");
                    continue;
                }

                // Pure has no Types, so a resistance to it would have nothing to apply to and is
                // refused here.
                if (target.Types.Length == 0)
                {
                    Logger.LogWarning($"{where}: there is no resistance to {target.Name} damage in the game. Ignored.");
                    continue;
                }

                // The modifier must be a member name of the game's damage modifier enum, as
                // checked by TryEnum.
                if (!TryEnum(line.Value, out HitData.DamageModifier modifier))
                {
                    Logger.LogWarning($"{where}: Resistance to {target.Name} needs a modifier such as"
                               + $" Resistant, got {Show(line.Value)}. Ignored.");
                    continue;
                }

                into.Add(new ResistanceEffect(target, modifier));
            }
        }
    }

    private sealed class ResistanceEffect : PassiveEffect
    {
        private readonly DamageTarget target;
        private readonly HitData.DamageModifier modifier;

        internal ResistanceEffect(DamageTarget target, HitData.DamageModifier modifier)
        {
            this.target = target;
            this.modifier = modifier;
        }

        /// <summary>
        /// Normal counts as no change, so an entry set to Normal becomes a disabled effect.
        /// </summary>
        internal override bool Enabled => modifier != HitData.DamageModifier.Normal;

        internal override void Apply(PassiveBuild build)
        {
            // A group target applies the same modifier to each of its types: Melee calls
            // AddDamageMod three times.
            foreach (HitData.DamageType type in target.Types)
            {
                build.AddDamageMod(type, modifier);
            }
        }

        internal override string Describe()
        {
            // $2 takes the target's display name and $1 the modifier's text, looked up by
            // lowercasing the enum name onto a prefix, so Resistant uses "$pp_dmgmod_resistant".
            return Localize("$pp_effect_resistance")
                .Replace("$2", Localize(target.Token))
                .Replace("$1", Localize("$pp_dmgmod_" + modifier.ToString().ToLowerInvariant()));
        }
    }

    /// <summary>Damage dealt, under each type by name.</summary>
    private sealed class DamageDealtKind : Kind
    {
        internal DamageDealtKind()
        {
            Key = "DamageDealt";
            Shape = "{ <damage type>: <fraction> }";
            Doc = "damage you deal of that type";
        }

        internal override void Parse(object value, string where, List<PassiveEffect> into)
        {
            if (value is not Dictionary<object, object> table)
            {
                Logger.LogWarning($"{where}: DamageDealt needs a table like {{ Fire: 0.1 }}, got {Show(value)}. Ignored.");
                return;
            }

            foreach (KeyValuePair<object, object> line in table)
            {
                DamageTarget target = FindDamageTarget(line.Key);
                if (target == null)
                {
                    Logger.LogWarning($"{where}: DamageDealt names unknown damage type '{line.Key}'. Ignored.");
                    continue;
                }

                // Any number is accepted without a range check; a negative fraction lowers damage
                // dealt through the same += that a positive one uses to raise it.
                if (!TryFloat(line.Value, out float fraction))
                {
                    Logger.LogWarning($"{where}: DamageDealt for {target.Name} needs a number, got"
                               + $" {Show(line.Value)}. Ignored.");
                    continue;
                }

                into.Add(new DamageDealtEffect(target, fraction));
            }
        }
    }

    private sealed class DamageDealtEffect : PassiveEffect
    {
        private readonly DamageTarget target;
        private readonly float value;

        internal DamageDealtEffect(DamageTarget target, float value)
        {
            this.target = target;
            this.value = value;
        }

        /// <summary>
        /// Uses the same 0.0001 threshold as number effects, so a zero fraction gives a disabled
        /// effect.
        /// </summary>
        internal override bool Enabled => Math.Abs(value) > 0.0001f;

        internal override void Apply(PassiveBuild build)
        {
            // Dealt is the target's delegate, so a group target spreads the value across all of
            // its fields.
            target.Dealt(build, value);
        }

        /// <summary>
        /// Template already fills $2 with the target name and leaves $1 open, so Describe only has
        /// to put in the percent.
        /// </summary>
        internal override string Describe() => Template.Replace("$1", Signed(value, ValueDisplay.Percent));

        internal override string Template => Localize("$pp_effect_damagedealt").Replace("$2", Localize(target.Token));

        internal override float Amount => value;

        internal override ValueDisplay Display => ValueDisplay.Percent;
    }

    /// <summary>A table keyed by skill.</summary>
    private sealed class SkillKind : Kind
    {
        /// <summary>
        /// LocKey and Display are readable by SkillEffect to build its text; the apply delegate
        /// stays private behind Apply.
        /// </summary>
        internal readonly string LocKey;
        internal readonly ValueDisplay Display;
        private readonly Action<PassiveBuild, Skills.SkillType, float> apply;

        internal SkillKind(string key, string locKey, ValueDisplay display, string shape, string doc,
            Action<PassiveBuild, Skills.SkillType, float> apply)
        {
            Key = key;
            Shape = shape;
            Doc = doc;
            LocKey = locKey;
            Display = display;
            this.apply = apply;
        }

        /// <summary>
        /// Hands straight to the delegate given at construction, which decides which PassiveBuild
        /// method receives the skill change.
        /// </summary>
        internal void Apply(PassiveBuild build, Skills.SkillType skill, float value)
        {
            apply(build, skill, value);
        }

        internal override void Parse(object value, string where, List<PassiveEffect> into)
        {
            if (value is not Dictionary<object, object> table)
            {
                Logger.LogWarning($"{where}: {Key} needs a table like {{ Swords: 10 }}, got {Show(value)}. Ignored.");
                return;
            }

            foreach (KeyValuePair<object, object> line in table)
            {
                // Skill names go through TryEnum like damage modifiers, and None is refused even
                // though it is a defined member; All is accepted and gets its own text in
                // SkillEffect.
                if (!TryEnum(line.Key, out Skills.SkillType skill) || skill == Skills.SkillType.None)
                {
                    Logger.LogWarning($"{where}: {Key} names unknown skill '{line.Key}'. Ignored.");
                    continue;
                }

                // The number is read the same way for levels and fractions; only the kind's
                // Display tells them apart.
                if (!TryFloat(line.Value, out float number))
                {
                    Logger.LogWarning($"{where}: {Key} for {skill} needs a number, got {Show(line.Value)}. Ignored.");
                    continue;
                }

                into.Add(new SkillEffect(this, skill, number));
            }
        }
    }

    private sealed class SkillEffect : PassiveEffect
    {
        private readonly SkillKind kind;
        private readonly Skills.SkillType skill;
        private readonly float value;

        internal SkillEffect(SkillKind kind, Skills.SkillType skill, float value)
        {
            this.kind = kind;
            this.skill = skill;
            this.value = value;
        }

        /// <summary>
        /// Same 0.0001 threshold as the other number-bearing effects.
        /// </summary>
        internal override bool Enabled => Math.Abs(value) > 0.0001f;

        internal override void Apply(PassiveBuild build)
        {
            kind.Apply(build, skill, value);
        }

        internal override string Describe() => Template.Replace("$1", Signed(value, kind.Display));

        internal override string Template
        {
            get
            {
                // All uses the kind's token with "_all" appended and has no $2 slot; any other
                // skill fills $2 from "$skill_" plus the lowercased enum name, so Swords uses
                // "$skill_swords".
                return skill == Skills.SkillType.All
                    ? Localize(kind.LocKey + "_all")
                    : Localize(kind.LocKey).Replace("$2", Localize("$skill_" + skill.ToString().ToLowerInvariant()));
            }
        }

        internal override float Amount => value;

        internal override ValueDisplay Display => kind.Display;
    }

    /// <summary>Health gained or lost a tick at a time.</summary>
    private sealed class HealthTickKind : Kind
    {
        internal HealthTickKind()
        {
            Key = "HealthTick";
            Shape = "{ Health: <amount>, Interval: <seconds>, MinHealth: <fraction> }";
            Doc = "a heal (or, if negative, a hurt) every Interval seconds; see below";
        }

        internal override void Parse(object value, string where, List<PassiveEffect> into)
        {
            if (value is not Dictionary<object, object> table)
            {
                Logger.LogWarning($"{where}: HealthTick needs a table like {{ Health: 1, Interval: 10 }}, got {Show(value)}. Ignored.");
                return;
            }

            // All three fields start at 0, so an absent Interval or MinHealth stays 0; only Health
            // has to be present, which gotHealth tracks.
            float health = 0f;
            float interval = 0f;
            float minHealth = 0f;
            bool gotHealth = false;
            foreach (KeyValuePair<object, object> line in table)
            {
                // A null key becomes the empty string and falls to the unknown-field warning;
                // field names match ignoring case and surrounding spaces.
                string name = line.Key?.ToString().Trim() ?? "";
                bool ok = true;
                switch (name.ToLowerInvariant())
                {
                    case "health":
                        // TryFloat writes 0 on failure, so a bad Health both clears gotHealth and
                        // zeroes the amount; if keys differing only in case both appear, whichever
                        // is read last decides.
                        ok = TryFloat(line.Value, out health);
                        gotHealth = ok;
                        break;
                    case "interval":
                        // A bad Interval or MinHealth is warned about but left at 0 rather than
                        // rejecting the line; an interval of 0 then shows the default tick
                        // interval in the text.
                        ok = TryFloat(line.Value, out interval);
                        break;
                    case "minhealth":
                        ok = TryFloat(line.Value, out minHealth);
                        break;
                    default:
                        Logger.LogWarning($"{where}: HealthTick has no field '{name}' (Health, Interval, MinHealth). Ignored.");
                        // continue skips the number check below, so an unknown field logs only one
                        // warning.
                        continue;
                }

                if (!ok)
                {
                    Logger.LogWarning($"{where}: HealthTick.{name} needs a number, got {Show(line.Value)}. Ignored.");
                }
            }

            // Without a readable Health the whole line is dropped, even when Interval and
            // MinHealth were fine.
            if (!gotHealth)
            {
                Logger.LogWarning($"{where}: HealthTick needs a Health amount. Ignored.");
                return;
            }

            // Values are passed on as given, so a negative Health or a MinHealth above 1 reaches
            // the build unchanged.
            into.Add(new HealthTickEffect(health, interval, minHealth));
        }
    }

    private sealed class HealthTickEffect : PassiveEffect
    {
        private readonly float health;
        private readonly float interval;
        private readonly float minHealth;

        internal HealthTickEffect(float health, float interval, float minHealth)
        {
            this.health = health;
            this.interval = interval;
            this.minHealth = minHealth;
        }

        /// <summary>
        /// Only the health amount decides whether the effect is active; interval and minimum health
        /// play no part.
        /// </summary>
        internal override bool Enabled => Math.Abs(health) > 0.0001f;

        internal override void Apply(PassiveBuild build)
        {
            // The raw interval, possibly 0, is passed on; the fallback to DefaultTickInterval
            // below affects only the text.
            build.AddHealthTick(health, interval, minHealth);
        }

        internal override string Describe() => Template.Replace("$1", Signed(health, ValueDisplay.Flat));

        internal override string Template
        {
            get
            {
                // An interval of 0 or below shows PassiveBuild.DefaultTickInterval instead.
                float every = interval > 0f ? interval : PassiveBuild.DefaultTickInterval;
                // A positive MinHealth picks the "_above" text and fills $3 with it as a percent
                // under the "0.#" format, so 0.25 becomes "25" and 0.333 becomes "33.3"; $2 takes
                // the interval, 10 as "10" and 2.5 as "2.5", while $1 stays open for Describe.
                return Localize(minHealth > 0f ? "$pp_effect_healthtick_above" : "$pp_effect_healthtick")
                    .Replace("$3", (minHealth * 100f).ToString("0.#"))
                    .Replace("$2", every.ToString("0.#"));
            }
        }

        /// <summary>
        /// Amount is the health per tick, shown as Flat units.
        /// </summary>
        internal override float Amount => health;

        internal override ValueDisplay Display => ValueDisplay.Flat;
    }
}
