using System.Globalization;
using BepInEx.Configuration;

namespace ProgressivePowers.Modules
{
    /// <summary>
    /// A PassiveEffect sampled at one level of a Power. One per config entry - the same
    /// instance is both the bound config entry and the live level definition.
    /// </summary>
    internal abstract class PowerFeature : PassiveEffect
    {
        /// <summary>
        /// Localization key of the description; "$1" in it is replaced by the current value.
        /// </summary>
        internal string LocKey;

        /// <summary>
        /// Config entry name.
        /// </summary>
        internal string ConfigKey;

        /// <summary>Plain-language description, used as the config entry description.</summary>
        internal string Description;

        /// <summary>
        /// Must run before the config value is read; until then each feature works from its
        /// constructor default.
        /// </summary>
        internal abstract void Bind(string category);

        /// <summary>The current value formatted for display, e.g. "+10".</summary>
        internal abstract string ValueText();

        /// <summary>
        /// The YAML snippet that teaches this effect's config keys and value.
        /// </summary>
        internal abstract string AdvancedYaml();

        internal override string Describe()
        {
            // The template's "$1" is replaced after localization, so translations are free to
            // place the value anywhere.
            return Localize(LocKey).Replace("$1", ValueText());
        }

        protected static string Yaml(float value)
        {
            // Invariant culture keeps the decimal point a dot in the YAML, whatever the player's
            // locale; 0.125 becomes "0.125" and 2 becomes "2".
            return value.ToString("0.###", CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// A numeric power level. The template's "$1" is rewritten with the live config value.
    /// </summary>
    internal sealed class FloatFeature : PowerFeature
    {
        private readonly float defaultValue;
        private readonly float min;
        private readonly float max;
        private readonly ValueDisplay display;
        private readonly System.Action<PassiveBuild, float> apply;

        /// <summary>Full YAML snippet for the advanced section; {-v} = -default, {v} = default.</summary>
        private readonly string advanced;

        internal ConfigEntry<float> Cfg;

        internal FloatFeature(
            string locKey, string configKey, string description, float defaultValue,
            float min, float max, ValueDisplay display,
            System.Action<PassiveBuild, float> apply, string advanced)
        {
            LocKey = locKey;
            ConfigKey = configKey;
            Description = description;
            this.defaultValue = defaultValue;
            this.min = min;
            this.max = max;
            this.display = display;
            this.apply = apply;
            this.advanced = advanced;
        }

        internal override void Bind(string category)
        {
            Cfg = ValConfig.BindServerConfig(
                category, ConfigKey, defaultValue,
                Description + " Set to 0 to disable.",
                false, min, max);
        }

        /// <summary>
        /// Values within 0.0001 of zero count as disabled, which matches the "Set to 0 to disable"
        /// text and tolerates float rounding; negative values stay enabled.
        /// </summary>
        internal override bool Enabled => Cfg != null && UnityEngine.Mathf.Abs(Cfg.Value) > 0.0001f;

        /// <summary>
        /// Cfg must be bound before Apply is called; Enabled being false for an unbound entry keeps
        /// Apply from running in the normal flow.
        /// </summary>
        internal override void Apply(PassiveBuild build) => apply(build, Cfg.Value);

        internal override string ValueText() => Signed(Amount, display);

        internal override string Template => Localize(LocKey);

        /// <summary>
        /// Before binding, the constructor default is shown, so the HUD text is valid even without
        /// config.
        /// </summary>
        internal override float Amount => Cfg != null ? Cfg.Value : defaultValue;

        internal override ValueDisplay Display => display;

        internal override string AdvancedYaml()
        {
            // "{-v}" is replaced first because "{v}" is not a substring of it; with a default of
            // 0.25, "{-v}" becomes "-0.25" and "{v}" becomes "0.25".
            return advanced.Replace("{-v}", Yaml(-defaultValue)).Replace("{v}", Yaml(defaultValue));
        }
    }

    /// <summary>
    /// A damage-resistance level, chosen from the named DamageModifier values. Normal
    /// disables the level entirely.
    /// </summary>
    internal sealed class DamageModFeature : PowerFeature
    {
        private readonly HitData.DamageType damageType;
        private readonly string defaultValue;

        /// <summary>The named DamageModifier choices, in ascending strength.</summary>
        internal static readonly string[] Choices =
        {
            "Normal", "SlightlyResistant", "Resistant", "VeryResistant", "Immune",
        };

        internal ConfigEntry<string> Cfg;

        internal DamageModFeature(string locKey, string configKey, string description,
            HitData.DamageType damageType, HitData.DamageModifier defaultValue)
        {
            LocKey = locKey;
            ConfigKey = configKey;
            Description = description;
            this.damageType = damageType;
            // The default is stored as the enum name so it can serve directly as the string config
            // default and match an entry in Choices.
            this.defaultValue = defaultValue.ToString();
        }

        internal override void Bind(string category)
        {
            // The acceptable-value list limits the server-synced setting to the names in Choices,
            // so Current normally parses.
            Cfg = ValConfig.BindServerConfig(
                category, ConfigKey, defaultValue,
                Description + " Set to Normal to disable.",
                new AcceptableValueList<string>(Choices), false);
        }

        private HitData.DamageModifier Current()
        {
            string value = Cfg == null ? defaultValue : Cfg.Value;
            // An unparseable value degrades to Normal, which turns the level off rather than
            // throwing.
            return System.Enum.TryParse(value, out HitData.DamageModifier parsed)
                ? parsed
                : HitData.DamageModifier.Normal;
        }

        /// <summary>Normal leaves damage unchanged, so the level contributes nothing at all.</summary>
        internal override bool Enabled => Current() != HitData.DamageModifier.Normal;

        internal override void Apply(PassiveBuild build) => build.AddDamageMod(damageType, Current());

        /// <summary>
        /// Builds keys such as "$pp_dmgmod_veryresistant" from the lowercased enum name, so every
        /// choice needs a matching localization key.
        /// </summary>
        internal override string ValueText() => Localize("$pp_dmgmod_" + Current().ToString().ToLowerInvariant());

        internal override string AdvancedYaml()
        {
            // The doubled braces produce literal braces, giving a line such as "Resistance: {
            // Fire: Resistant }".
            return $"Resistance: {{ {damageType}: {defaultValue} }}";
        }
    }

    /// <summary>
    /// A behavioural level with nothing to tune, gated by an on/off config entry.
    /// </summary>
    internal sealed class AttributeFeature : PowerFeature
    {
        private readonly StatusEffect.StatusAttribute attribute;
        private readonly bool defaultValue;

        internal ConfigEntry<bool> Cfg;

        internal AttributeFeature(string locKey, string configKey, string description,
            StatusEffect.StatusAttribute attribute, bool defaultValue = true)
        {
            LocKey = locKey;
            ConfigKey = configKey;
            Description = description;
            this.attribute = attribute;
            this.defaultValue = defaultValue;
        }

        internal override void Bind(string category)
        {
            Cfg = ValConfig.BindServerConfig(category, ConfigKey, defaultValue, Description);
        }

        /// <summary>
        /// Unlike the other features, an unbound entry still reports its default, so with the
        /// default of true it counts as enabled before binding.
        /// </summary>
        internal override bool Enabled => Cfg == null ? defaultValue : Cfg.Value;

        /// <summary>
        /// The flag is OR-ed in, so several attribute levels combine and none clears another's
        /// flag.
        /// </summary>
        internal override void Apply(PassiveBuild build) => build.Se.m_attributes |= attribute;

        /// <summary>Binary levels have no value to show.</summary>
        internal override string ValueText() => "";

        internal override string AdvancedYaml()
        {
            return $"{attribute}: {(defaultValue ? "true" : "false")}";
        }
    }
}
