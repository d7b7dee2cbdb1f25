/*
 * Builds rich-text tooltips for guardian powers. Match finds the power whose active or passive
 * status-effect name equals a given name. Build lists one power's effects tier by tier up to its
 * maximum level, graying tiers above the current level and noting what they still need.
 * BuildCombined heads a list of several powers with their levels, then merges the unlocked effects
 * of all of them, summing amounts of effects that share a template and display form. Text is
 * localized when a localization instance exists and left as raw tokens otherwise.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ProgressivePowers.Modules
{
    /// <summary>The power-display tooltip, shared by the entry and the passive HUD tiles.</summary>
    internal static class PowerTooltips
    {
        private const string LockedColor = "#808080";

        /// <summary>
        /// Returns the first power in PowerDefinitions.All whose active or passive name matches;
        /// null or empty input returns null before any scan.
        /// </summary>
        internal static BossPower Match(string statusEffectName)
        {
            if (string.IsNullOrEmpty(statusEffectName))
            {
                return null;
            }

            foreach (BossPower power in PowerDefinitions.All)
            {
                if (statusEffectName == power.PowerName || statusEffectName == power.PassiveName)
                {
                    return power;
                }
            }

            return null;
        }

        internal static string Build(BossPower power)
        {
            int level = LevelRequirements.GetLevel(power);
            int maxLevel = PowerDefinitions.MaxLevel(power);

            System.Text.StringBuilder html = new System.Text.StringBuilder();

            // The level template's $1 takes the current level and $2 the maximum, so level 2 of 5
            // fills in 2 and 5.
            html.Append("<color=orange>")
                .Append(Localize("$pp_level").Replace("$1", level.ToString()).Replace("$2", maxLevel.ToString()))
                .Append("</color>\n");

            bool showLocked = ValConfig.ShowLockedFeatures.Value;

            for (int tier = 1; tier <= maxLevel; tier++)
            {
                bool unlocked = level >= tier;

                // Since unlocked means level >= tier, once one tier is locked all later ones are
                // too, so breaking here hides every remaining tier when locked features are off.
                if (!unlocked && !showLocked)
                {
                    break;
                }

                // Requirements text is appended only after the first enabled effect of each locked
                // tier; a tier with no enabled effects writes nothing.
                bool anyShown = false;

                foreach (PassiveEffect effect in PowerDefinitions.EffectsAt(power, tier))
                {
                    if (!effect.Enabled)
                    {
                        continue;
                    }

                    if (unlocked)
                    {
                        html.Append('\n').Append(effect.Describe());
                    }
                    else
                    {
                        html.Append("\n<color=").Append(LockedColor).Append('>').Append(effect.Describe());

                        if (!anyShown)
                        {
                            anyShown = true;

                            string why = DescribeOutstanding(power, tier);

                            // An empty string means nothing is outstanding, so no trailing spaces
                            // are added.
                            if (why.Length > 0)
                            {
                                html.Append("  ").Append(why);
                            }
                        }

                        html.Append("</color>");
                    }
                }
            }

            return html.ToString();
        }

        /// <summary>
        /// Holds either fixed Text for an effect without a template, or a Template with the summed
        /// Amount and its Display form.
        /// </summary>
        private sealed class CombinedLine
        {
            public string Text;
            public string Template;
            public float Amount;
            public ValueDisplay Display;
        }

        internal static string BuildCombined(IReadOnlyList<BossPower> powers, IReadOnlyList<int> levels,
            IReadOnlyList<int> maxLevels)
        {
            System.Text.StringBuilder html = new System.Text.StringBuilder();

            // A single power uses the game's selected-guardian-power heading instead of the
            // attuned-powers one.
            html.Append("<color=yellow>")
                .Append(Localize(powers.Count == 1 ? "$inventory_selectedgp" : "$pp_attuned_powers"))
                .Append("</color>");

            for (int i = 0; i < powers.Count; i++)
            {
                // The localized power name is inserted last, so nothing it contains is touched by
                // the earlier $3 and $2 replacements.
                html.Append("\n<color=orange>")
                    .Append(Localize("$pp_power_level").Replace("$3", maxLevels[i].ToString())
                        .Replace("$2", levels[i].ToString()).Replace("$1", Localize(powers[i].LocKey)))
                    .Append("</color>");
            }

            List<CombinedLine> lines = new List<CombinedLine>();
            Dictionary<string, CombinedLine> byKey = new Dictionary<string, CombinedLine>();

            for (int i = 0; i < powers.Count; i++)
            {
                // Only tiers up to each power's current level count, so locked effects never
                // appear in the combined list.
                for (int tier = 1; tier <= levels[i]; tier++)
                {
                    foreach (PassiveEffect effect in PowerDefinitions.EffectsAt(powers[i], tier))
                    {
                        if (!effect.Enabled)
                        {
                            continue;
                        }

                        string template = effect.Template;
                        // Templated effects merge only when both display form and template match:
                        // two "+$1" effects of 5 and 3 give one line showing 8. Untemplated
                        // effects merge only with identical described text, and the repeat adds
                        // nothing visible.
                        string key = template != null
                            ? effect.Display + "|" + template
                            : effect.Describe();

                        CombinedLine line;

                        if (byKey.TryGetValue(key, out line))
                        {
                            line.Amount += effect.Amount;
                        }
                        else
                        {
                            line = template == null
                                ? new CombinedLine { Text = key }
                                : new CombinedLine { Template = template, Amount = effect.Amount,
                                    Display = effect.Display };
                            byKey[key] = line;
                            // The list keeps first-seen order, which the output follows rather
                            // than the dictionary's.
                            lines.Add(line);
                        }
                    }
                }
            }

            // An extra newline leaves a blank line between the power list and the effects.
            if (lines.Count > 0)
            {
                html.Append('\n');
            }

            foreach (CombinedLine line in lines)
            {
                string text = line.Template != null
                    ? line.Template.Replace("$1", PassiveEffect.Signed(line.Amount, line.Display))
                    : line.Text;

                html.Append('\n').Append(text);
            }

            return html.ToString();
        }

        private static string DescribeOutstanding(BossPower power, int level)
        {
            Dictionary<string, int> needed = LevelRequirements.Outstanding(power, level);

            // No outstanding requirements gives an empty string, which Build checks before
            // appending.
            if (needed.Count == 0)
            {
                return "";
            }

            System.Text.StringBuilder html = new System.Text.StringBuilder();

            foreach (KeyValuePair<string, int> pair in needed)
            {
                if (html.Length > 0)
                {
                    html.Append(", ");
                }

                BossPower other = PowerDefinitions.ByYamlName(pair.Key);
                // Each requirement is keyed by a definition name; unknown names are shown as they
                // are, each followed by " x" and its count.
                html.Append(other != null ? Localize(other.LocKey) : pair.Key).Append(" x").Append(pair.Value);
            }

            return Localize("$pp_needs").Replace("$1", html.ToString());
        }

        private static string Localize(string token)
        {
            // Returns the token unchanged while no localization instance exists.
            return Localization.instance != null ? Localization.instance.Localize(token) : token;
        }
    }
}
