using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ProgressivePowers.Modules
{
    /// <summary>
    /// Shows every attuned guardian power beside the game's own power panel, which names and
    /// levels only the newest attunement. Depending on the display mode the others get copies
    /// of the panel, compact rows of icon, name and level, or a grid of icons.
    ///
    /// Everything is placed beside the panel, growing away from the screen edge it sits at, and
    /// is a child of the panel's own parent, so it is hidden along with it.
    /// </summary>
    internal static class PowerHud
    {
        /// <summary>The gap between two compact rows, before scaling.</summary>
        private const float LineGap = 2f;

        /// <summary>A compact row's height as a multiple of the panel's level label's font size.</summary>
        private const float IconScale = 1.25f;

        /// <summary>The gap between the grid's cells.</summary>
        private const float GridGap = 2f;

        /// <summary>An icon's level badge font size as a share of the panel's level label's.</summary>
        private const float BadgeScale = 0.8f;

        private static readonly Color IconBacking = new Color(0f, 0f, 0f, 0.5f);

        /// <summary>
        /// How an icon whose power is recharging is tinted - kept fairly light so the cell's
        /// black backing still separates the icons while a timer is on them.
        /// </summary>
        private static readonly Color RechargingTint = new Color(0.35f, 0.35f, 0.35f, 1f);

        /// <summary>The layout used when no setting is available.</summary>
        private const DisplayMode DefaultMode = DisplayMode.Compact;

        /// <summary>How many powers get full displays under <see cref="DisplayMode.Mixed"/>.</summary>
        private const int DefaultFullDisplays = 2;

        /// <summary>The unscaled gap between the displays in any mode (the grid's is separate).</summary>
        private const float DefaultSpacing = 4f;

        private static DisplayMode Mode =>
            ValConfig.PowerDisplayMode == null ? DefaultMode : ValConfig.PowerDisplayMode.Value;

        /// <summary>How many powers Mixed mode gives a full display, kept to 1..8.</summary>
        private static int FullDisplays => ValConfig.FullPowerDisplays == null
            ? DefaultFullDisplays : Mathf.Clamp(ValConfig.FullPowerDisplays.Value, 1, Attunements.MaxSlots);

        private static float Spacing => ValConfig.PowerDisplaySpacing == null
            ? DefaultSpacing : Mathf.Max(0f, ValConfig.PowerDisplaySpacing.Value);

        /// <summary>How the attuned powers' HUD displays are laid out.</summary>
        internal enum DisplayMode
        {
            Stacked = 0,
            Mixed = 1,
            Compact = 2,
            Icons = 3,
            NewestOnly = 4
        }

        private sealed class Copy
        {
            public RectTransform Root;
            public Image Icon;
            public TMP_Text NameLabel;
            public TMP_Text LevelLabel;
            public Timer Timer;
            public BossPower Power;
            public int Level = -1;
            public int MaxLevel = -1;
        }

        /// <summary>A power's remaining recharge, counted like the status-effect timers.</summary>
        private sealed class Timer
        {
            public TMP_Text Label;
            public int Seconds = -1;
        }

        private static readonly List<Copy> copies = new List<Copy>();
        private static readonly List<Copy> lines = new List<Copy>();
        private static readonly List<Copy> icons = new List<Copy>();
        private static RectTransform grid;

        private static Hud owner;

        /// <summary>The height of any display's anchor, unscaled, before its own scale.</summary>
        private static float displayHeight;

        /// <summary>
        /// The rows' starting point and spacing, in the panel's own parent's space, measured
        /// once when the first row is built.
        /// </summary>
        private static Vector2 lineOrigin;
        private static float lineStep;

        /// <summary>The size and pivot of a row, and where the grid starts.</summary>
        private static float lineHeight;
        private static Vector2 linePivot;
        private static Vector2 gridOrigin;

        private static CanvasGroup primaryGroup;
        private static Timer primaryTimer;

        /// <summary>
        /// Set if the panel couldn't be cloned in its entirety - some piece of its layout missing -
        /// so the HUD shows only its newest attunement.
        /// </summary>
        private static bool uncopyable;

        /// <param name="hud">The HUD instance, checked against the last one seen.</param>
        /// <param name="player">The player the HUD is updating for.</param>
        internal static void Update(Hud hud, Player player)
        {
            // A new Hud instance means the old displays went with its objects, so every cached
            // reference and measurement is dropped and rebuilt against the new panel.
            if (hud != owner)
            {
                owner = hud;
                copies.Clear();
                lines.Clear();
                icons.Clear();
                grid = null;
                primaryGroup = null;
                primaryHidden = false;
                primaryTimer = null;
                displayHeight = 0f;
                lineStep = 0f;
                uncopyable = false;
            }

            IReadOnlyList<BossPower> powers = PassivePowerManager.Attuned;
            IReadOnlyList<int> levels = PassivePowerManager.Levels;
            IReadOnlyList<int> maxLevels = PassivePowerManager.MaxLevels;

            // The displays are shown only while the panel shows the newest attunement as the
            // selected guardian power.
            RectTransform panel = hud.m_gpRoot;
            // Index 0 is taken as the newest attunement; with no attunements nothing is shown,
            // which also keeps levels[0] and powers[0] from being read out of range.
            bool selected = panel != null && panel.gameObject.activeSelf
                && powers.Count > 0 && player.GetGuardianPowerName() == powers[0].PowerName;

            // A power still recharging can't be activated, so the icons are tinted and given
            // a timer while it does.
            int recharge = selected ? RechargeSeconds(player) : 0;
            Color copyTint = recharge > 0 ? RechargingTint : Color.white;
            // Copies of the panel use the game's own grayed-out colour, matching how the panel's
            // icon looks while recharging, whereas rows and icons use the lighter tint.
            Color iconTint = recharge > 0 ? Hud.s_colorRedBlueZeroAlpha : Color.white;

            if (selected)
            {
                // The panel's cooldown line carries the newest attunement's level instead.
                if (hud.m_gpCooldown != null)
                {
                    hud.m_gpCooldown.text = LevelText(levels[0], maxLevels[0]);
                }

                // The game leaves the icon grayed-out at zero alpha while the ability recharges,
                // so it is restored whenever the power is activatable.
                if (hud.m_gpIcon != null && recharge == 0)
                {
                    hud.m_gpIcon.color = Color.white;
                }
            }

            // The timer is added lazily the first time a recharge is seen, and kept afterwards so
            // SetTimer can hide it again once the recharge ends.
            if (recharge > 0 && primaryTimer == null)
            {
                primaryTimer = TryAddPrimaryTimer(hud);
            }

            if (primaryTimer != null)
            {
                SetTimer(primaryTimer, recharge);
            }

            // Once any clone has failed, total stays 0 for this HUD, so every extra display is
            // hidden until a new Hud resets the flag.
            int total = selected && !uncopyable ? powers.Count : 0;
            DisplayMode mode = Mode;

            // How many of the attunements get a full display: all of them when stacked, as many
            // as configured when mixed, otherwise only the newest.
            int full = mode == DisplayMode.Stacked ? total : mode == DisplayMode.Mixed ? FullDisplays : 1;

            // The full displays beyond the panel's own are copies of it...
            int copying = Mathf.Max(0, Mathf.Min(total, full) - 1);

            // ...and under Mixed and Compact the rest become a column of rows past them.
            bool lining = mode == DisplayMode.Mixed || mode == DisplayMode.Compact;
            // Rows begin at index full, so with full 2 and total 5, rows show powers 2, 3 and 4.
            int lined = lining ? Mathf.Max(0, total - full) : 0;

            // Icons mode puts every attunement's icon into a grid over the panel, two to a row.
            int iconed = mode == DisplayMode.Icons && total > 1 ? total : 0;

            // A failed grid build sets the uncopyable flag, and no icons are placed this frame.
            if (iconed > 0 && grid == null && !TryAddGrid(hud))
            {
                iconed = 0;
            }

            for (int i = 0; i < iconed; i++)
            {
                if (i == icons.Count)
                {
                    AddIcon(hud);
                }

                Fill(icons[i], powers[i], levels[i], maxLevels[i], copyTint);
                SetActive(icons[i].Root.gameObject, true);
            }

            if (iconed > 0)
            {
                // Only the first cell, the newest attunement, is the selected power, so only it
                // carries the recharge timer.
                SetIconTimer(hud, icons[0], recharge);
            }

            if (grid != null)
            {
                HideFrom(icons, iconed);

                if (iconed > 0)
                {
                    Place(grid, panel.anchoredPosition + gridOrigin);
                }
                else
                {
                    SetActive(grid.gameObject, false);
                }
            }

            // With the grid in use the panel's own display fades out beneath it.
            SetPrimaryHidden(panel, iconed > 0);

            for (int i = 0; i < copying; i++)
            {
                if (i == copies.Count && !TryAddCopy(hud))
                {
                    // When a copy can't be built the extra displays stop at the copies made so
                    // far, and no rows are shown, since their offsets depend on the copies before
                    // them.
                    copying = i;
                    lined = 0;
                    break;
                }

                Fill(copies[i], powers[i + 1], levels[i + 1], maxLevels[i + 1], iconTint);
                // Copy i sits i + 1 steps from the panel, so the first copy is one display height
                // plus the spacing away.
                Place(copies[i].Root, panel.anchoredPosition + new Vector2(0f, Step(panel) * (i + 1)));
            }

            // Only Mixed's rows carry their power's name.
            bool named = mode == DisplayMode.Mixed;

            for (int i = 0; i < lined; i++)
            {
                if (i == lines.Count && !TryAddLine(hud))
                {
                    lined = i;
                    break;
                }

                int index = full + i;
                Fill(lines[i], powers[index], levels[index], maxLevels[index], copyTint);
                // Hidden, the name still costs no width, because the layout group skips inactive
                // children.
                SetActive(lines[i].NameLabel.gameObject, named);

                // Rows start past the last copy, one gap further out, each one lineStep beyond the
                // previous.
                Place(lines[i].Root, panel.anchoredPosition + lineOrigin + new Vector2(0f,
                    Step(panel) * copying + Gap(panel) + lineStep * i));
            }

            // Displays past this frame's count are kept and deactivated rather than destroyed, so
            // they can be reused when the count grows again.
            HideFrom(copies, copying);
            HideFrom(lines, lined);
        }

        /// <summary>Clones the panel itself, spacing it a display along from the original.</summary>
        private static bool TryAddCopy(Hud hud)
        {
            RectTransform original = hud.m_gpRoot;
            GameObject clone = Object.Instantiate(original.gameObject, original.parent);
            // Numbered from 2 because the panel itself shows attunement 1.
            clone.name = string.Format("{0} (attunement {1})", original.name, copies.Count + 2);

            Copy copy = new Copy
            {
                Root = (RectTransform)clone.transform,
                Icon = Counterpart(original, hud.m_gpIcon, clone.transform),
                NameLabel = Counterpart(original, hud.m_gpName, clone.transform),
                LevelLabel = Counterpart(original, hud.m_gpCooldown, clone.transform)
            };

            if (copy.Icon == null || copy.NameLabel == null || copy.LevelLabel == null)
            {
                // A clone missing any piece is dropped, and the extra attunements stay hidden.
                Object.Destroy(clone);
                return GiveUp();
            }

            // The panel's own recharge timer was cloned along with it; copies show none.
            if (primaryTimer != null)
            {
                // The timer label was added under the panel's icon, so its path leads to the same
                // child within the clone.
                TMP_Text orphan = Counterpart(original, primaryTimer.Label, clone.transform);

                if (orphan != null)
                {
                    Object.Destroy(orphan.gameObject);
                }
            }

            // Placed after the panel and the other added displays so the sibling order matches the
            // order they were built in.
            copy.Root.SetSiblingIndex(NextSibling(original));
            copies.Add(copy);
            return true;
        }

        /// <summary>A copy of the panel's level label for the recharge time, stacked on its icon.</summary>
        /// <returns>The timer - null where the panel lacks its icon or level label.</returns>
        private static Timer TryAddPrimaryTimer(Hud hud)
        {
            if (hud.m_gpIcon == null || hud.m_gpCooldown == null)
            {
                return null;
            }

            // Sized to the icon.
            TMP_Text label = CopyLabel(hud.m_gpCooldown, hud.m_gpIcon.transform,
                hud.m_gpCooldown.fontSize);

            Stretch(label.rectTransform);

            return new Timer { Label = label };
        }

        /// <summary>A recharge timer on an icon's cell, shrinking its text to fit the cell.</summary>
        private static Timer AddIconTimer(Hud hud, RectTransform cell)
        {
            // For example, a level label at 20 points gives a 16-point timer that may shrink to 8
            // points.
            float fontSize = Mathf.Round(hud.m_gpCooldown.fontSize * BadgeScale);
            TMP_Text label = CopyLabel(hud.m_gpCooldown, cell, fontSize);

            label.alignment = TextAlignmentOptions.Top;
            label.enableAutoSizing = true;
            label.fontSizeMin = Mathf.Round(fontSize / 2f);
            label.fontSizeMax = fontSize;
            Stretch(label.rectTransform);

            return new Timer { Label = label };
        }

        /// <summary>Shows an icon's recharge time, adding its timer the first time one is needed.</summary>
        private static void SetIconTimer(Hud hud, Copy icon, int seconds)
        {
            if (seconds > 0 && icon.Timer == null)
            {
                icon.Timer = AddIconTimer(hud, icon.Root);
            }

            if (icon.Timer != null)
            {
                SetTimer(icon.Timer, seconds);
            }
        }

        /// <summary>Shows the remaining seconds, or hides the timer once there are none.</summary>
        private static void SetTimer(Timer timer, int seconds)
        {
            // Text is rewritten only when the whole seconds change, so the label isn't rebuilt
            // every frame.
            SetActive(timer.Label.gameObject, seconds > 0);

            if (seconds > 0 && seconds != timer.Seconds)
            {
                timer.Label.text = StatusEffect.GetTimeString(seconds, false, false);
            }

            timer.Seconds = seconds;
        }

        /// <summary>The guardian power's remaining recharge in whole seconds, or 0 while activation is blocked.</summary>
        private static int RechargeSeconds(Player player)
        {
            // With no setting, or with activation blocked, no recharge is ever shown, and the
            // icons stay untinted.
            if (ValConfig.BlockPowerActivation == null || ValConfig.BlockPowerActivation.Value)
            {
                return 0;
            }

            // Rounded up, so 0.2 seconds left still shows as 1 and the timer only disappears at
            // zero.
            return Mathf.CeilToInt(player.m_guardianPowerCooldown);
        }

        /// <summary>Builds one compact row: an icon, the power's name and its level.</summary>
        private static bool TryAddLine(Hud hud)
        {
            if (hud.m_gpIcon == null || hud.m_gpName == null || hud.m_gpCooldown == null)
            {
                return GiveUp();
            }

            RectTransform original = hud.m_gpRoot;

            // lineStep is 0 only before the first row is measured; a Hud change resets it so the
            // rows are measured again.
            if (lineStep == 0f)
            {
                MeasureLines(hud);
            }

            // Matched to the panel's own level label.
            float fontSize = hud.m_gpCooldown.fontSize;

            // The row's pivot is chosen for growing the column in the panel's direction, and
            // the anchor is the panel's own - so the column stays against its edge of the screen.
            GameObject line = new GameObject(
                string.Format("{0} (attunement line {1})", original.name, lines.Count + 1),
                typeof(RectTransform));
            // The same layer as the panel, so the same cameras and culling draw it.
            line.layer = original.gameObject.layer;

            RectTransform root = (RectTransform)line.transform;
            root.SetParent(original.parent, false);
            root.SetSiblingIndex(NextSibling(original));

            root.anchorMin = original.anchorMin;
            root.anchorMax = original.anchorMax;
            root.pivot = linePivot;
            root.localScale = original.localScale;
            root.sizeDelta = new Vector2(0f, lineHeight);

            HorizontalLayoutGroup layout = line.AddComponent<HorizontalLayoutGroup>();
            // Rows on the left half are aligned left and those on the right are aligned right, so
            // each row hugs the same screen edge as the panel.
            layout.childAlignment = linePivot.x == 0f ? TextAnchor.MiddleLeft : TextAnchor.MiddleRight;
            layout.spacing = fontSize / 4f;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = false;
            layout.childForceExpandHeight = false;

            ContentSizeFitter fitter = line.AddComponent<ContentSizeFitter>();
            // The row's width follows its icon and labels, so the pivot side stays fixed as text
            // changes.
            fitter.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;

            GameObject icon = new GameObject("Icon", typeof(RectTransform)) { layer = line.layer };
            icon.transform.SetParent(root, false);

            Image image = icon.AddComponent<Image>();
            image.preserveAspect = true;
            image.raycastTarget = false;

            LayoutElement element = icon.AddComponent<LayoutElement>();
            element.preferredWidth = lineHeight;
            element.preferredHeight = lineHeight;

            lines.Add(new Copy
            {
                Root = root,
                Icon = image,
                NameLabel = CopyLabel(hud.m_gpName, root, fontSize),
                LevelLabel = CopyLabel(hud.m_gpCooldown, root, fontSize)
            });

            return true;
        }

        /// <summary>The grid that holds the cells under the icons mode, built once.</summary>
        private static bool TryAddGrid(Hud hud)
        {
            if (hud.m_gpCooldown == null)
            {
                return GiveUp();
            }

            RectTransform original = hud.m_gpRoot;
            Rect rect = original.rect;

            // The grid takes the panel's anchors and scale, and its pivot is the panel's corner
            // nearest the screen edge it sits at, so it grows away from that edge.
            bool grows = original.localPosition.y <= 0f;
            bool left = original.localPosition.x <= 0f;
            Vector3 scale = original.localScale;

            GameObject grid = new GameObject(original.name + " (attunement icons)",
                typeof(RectTransform))
            {
                layer = original.gameObject.layer
            };

            RectTransform root = (RectTransform)grid.transform;
            root.SetParent(original.parent, false);
            root.SetSiblingIndex(NextSibling(original));

            root.anchorMin = original.anchorMin;
            root.anchorMax = original.anchorMax;
            root.pivot = new Vector2(left ? 0f : 1f, grows ? 0f : 1f);
            root.localScale = scale;
            root.sizeDelta = new Vector2(rect.width, 0f);

            // The grid starts at the panel's own corner on that side.
            gridOrigin = new Vector2((left ? rect.xMin : rect.xMax) * scale.x,
                (grows ? rect.yMin : rect.yMax) * scale.y);

            // Two cells and one gap fill the panel's shorter side. For example, a 70-unit side
            // gives cells of 34.
            float cell = (Mathf.Min(rect.width, rect.height) - GridGap) / 2f;
            GridLayoutGroup layout = grid.AddComponent<GridLayoutGroup>();
            layout.cellSize = new Vector2(cell, cell);
            layout.spacing = new Vector2(GridGap, GridGap);
            layout.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            layout.constraintCount = 2;
            layout.startAxis = GridLayoutGroup.Axis.Horizontal;
            layout.startCorner = grows
                ? (left ? GridLayoutGroup.Corner.LowerLeft : GridLayoutGroup.Corner.LowerRight)
                : (left ? GridLayoutGroup.Corner.UpperLeft : GridLayoutGroup.Corner.UpperRight);

            layout.childAlignment = grows
                ? (left ? TextAnchor.LowerLeft : TextAnchor.LowerRight)
                : (left ? TextAnchor.UpperLeft : TextAnchor.UpperRight);

            ContentSizeFitter fitter = grid.AddComponent<ContentSizeFitter>();
            // Height follows the number of rows, so more attunements extend the grid away from the
            // edge.
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            PowerHud.grid = root;
            return true;
        }

        /// <summary>One icon and its level badge in the grid.</summary>
        private static void AddIcon(Hud hud)
        {
            GameObject cell = new GameObject(string.Format("Attunement {0}", icons.Count + 1),
                typeof(RectTransform));
            cell.layer = grid.gameObject.layer;

            RectTransform root = (RectTransform)cell.transform;
            root.SetParent(grid, false);

            Image backing = cell.AddComponent<Image>();
            backing.color = IconBacking;
            backing.raycastTarget = false;

            GameObject icon = new GameObject("Icon", typeof(RectTransform)) { layer = cell.layer };
            icon.transform.SetParent(root, false);
            Stretch((RectTransform)icon.transform);

            Image image = icon.AddComponent<Image>();
            image.preserveAspect = true;
            image.raycastTarget = false;

            TMP_Text badge = CopyLabel(hud.m_gpCooldown, root,
                Mathf.Round(hud.m_gpCooldown.fontSize * BadgeScale));

            badge.alignment = TextAlignmentOptions.BottomRight;
            Stretch(badge.rectTransform);

            icons.Add(new Copy { Root = root, Icon = image, LevelLabel = badge });
        }

        /// <summary>A copy of one of the panel's labels, on one line at a fixed font size.</summary>
        private static TMP_Text CopyLabel(TMP_Text original, Transform parent, float fontSize)
        {
            // A clone keeps the original's font and material; only sizing, wrapping and alignment
            // are changed after.
            TMP_Text label = Object.Instantiate(original, parent);

            label.enableAutoSizing = false;
            label.fontSize = fontSize;
            label.textWrappingMode = TextWrappingModes.NoWrap;
            label.overflowMode = TextOverflowModes.Overflow;
            label.alignment = TextAlignmentOptions.Midline;
            label.raycastTarget = false;
            return label;
        }

        /// <summary>Fills a parent's rect outright, in anchored coordinates.</summary>
        private static void Stretch(RectTransform rect)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
        }

        /// <summary>Fades the panel's own display out, or back in.</summary>
        private static void SetPrimaryHidden(RectTransform root, bool hidden)
        {
            // Returns early when nothing changes, so the CanvasGroup is only added the first time
            // the panel is hidden.
            if (hidden == primaryHidden)
            {
                return;
            }

            if (primaryGroup == null)
            {
                if (root == null)
                {
                    return;
                }

                primaryGroup = root.gameObject.AddComponent<CanvasGroup>();
            }

            // Transparent rather than deactivated, and ignored by the pointer while hidden.
            primaryGroup.alpha = hidden ? 0f : 1f;
            primaryGroup.blocksRaycasts = !hidden;
            primaryHidden = hidden;
        }

        private static bool primaryHidden;

        /// <summary>
        /// Leaves the HUD to its newest attunement, with a warning - seen when the game's own
        /// HUD layout changes.
        /// </summary>
        private static bool GiveUp()
        {
            uncopyable = true;
            Logger.LogWarning("The HUD's power display is not laid out as expected, so only the"
                + " newest attunement is shown there.");
            return false;
        }

        /// <summary>The counterpart in a clone of an object anywhere under its root.</summary>
        private static T Counterpart<T>(Transform root, T part, Transform clone) where T : Component
        {
            // Returns null if part is missing or doesn't lie under root, which callers treat as a
            // clone that can't be used.
            if (part == null)
            {
                return null;
            }

            // The chain is read leafwards first, so climb it and step back down.
            List<int> path = new List<int>();
            for (Transform t = part.transform; t != root; t = t.parent)
            {
                if (t == null)
                {
                    return null;
                }

                // This relies on the clone keeping the same child order as the original, which
                // holds right after Instantiate.
                path.Add(t.GetSiblingIndex());
            }

            Transform result = clone;
            for (int i = path.Count - 1; i >= 0; i--)
            {
                result = result.GetChild(path[i]);
            }

            return result.GetComponent<T>();
        }

        /// <summary>The sibling index just past the panel and everything already added after it.</summary>
        private static int NextSibling(RectTransform root)
        {
            // Counts the panel, every copy and row, and the grid when it exists, so the next new
            // object goes after all of them.
            return root.GetSiblingIndex() + copies.Count + lines.Count
                + (grid != null ? 1 : 0) + 1;
        }

        /// <summary>Fills a copy with a power's icon, name and level.</summary>
        private static void Fill(Copy copy, BossPower power, int level, int maxLevel, Color tint)
        {
            copy.Icon.color = tint;

            // Only when the power differs, so no asset is searched every HUD frame.
            if (copy.Power != power)
            {
                StatusEffect effect = ObjectDB.instance != null
                    ? ObjectDB.instance.GetStatusEffect(power.PowerHash) : null;

                copy.Icon.sprite = effect != null ? effect.m_icon : null;

                if (copy.NameLabel != null)
                {
                    copy.NameLabel.text = Localization.instance.Localize(
                        effect != null ? effect.m_name : power.LocKey);
                }

                copy.Power = power;
                // A new power forces the level text to be rewritten even when the numbers match
                // the previous power's.
                copy.Level = -1;
            }

            if (copy.Level != level || copy.MaxLevel != maxLevel)
            {
                copy.LevelLabel.text = LevelText(level, maxLevel);
                copy.Level = level;
                copy.MaxLevel = maxLevel;
            }
        }

        private static void Place(RectTransform rect, Vector2 position)
        {
            // Assigned only on change, so the layout isn't marked dirty every frame.
            if (rect.anchoredPosition != position)
            {
                rect.anchoredPosition = position;
            }

            SetActive(rect.gameObject, true);
        }

        private static void HideFrom(List<Copy> list, int start)
        {
            for (int i = start; i < list.Count; i++)
            {
                SetActive(list[i].Root.gameObject, false);
            }
        }

        private static void SetActive(GameObject gameObject, bool active)
        {
            if (gameObject.activeSelf != active)
            {
                gameObject.SetActive(active);
            }
        }

        /// <summary>+1 where the panel sits at the bottom of the screen, -1 where at the top.</summary>
        private static float Grow(RectTransform root)
        {
            return root.localPosition.y <= 0f ? 1f : -1f;
        }

        /// <summary>The gap to the next display, scaled like the panel and pointed away from its edge.</summary>
        private static float Gap(RectTransform root)
        {
            return Spacing * root.localScale.y * Grow(root);
        }

        /// <summary>The offset from one full display to the next, in the panel's parent's space.</summary>
        private static float Step(RectTransform root)
        {
            if (displayHeight == 0f)
            {
                // Measured once per Hud, including the panel's children, unscaled; Step applies
                // the scale.
                displayHeight = RectTransformUtility.CalculateRelativeRectTransformBounds(root).size.y;
            }

            // For example, with a height of 60, scale 1 and spacing 4, each copy sits 64 units
            // further up from a bottom panel.
            return displayHeight * root.localScale.y * Grow(root) + Gap(root);
        }

        /// <summary>Measures the rows' height, pivot, start and step from the panel.</summary>
        private static void MeasureLines(Hud hud)
        {
            RectTransform root = hud.m_gpRoot;
            Bounds rect = RectTransformUtility.CalculateRelativeRectTransformBounds(root);
            Bounds icon = RectTransformUtility.CalculateRelativeRectTransformBounds(root,
                hud.m_gpIcon.transform);

            bool grows = root.localPosition.y <= 0f;
            bool left = root.localPosition.x <= 0f;
            Vector3 scale = root.localScale;

            // A row is a little taller than the panel's level label's font.
            lineHeight = Mathf.Round(hud.m_gpCooldown.fontSize * IconScale);

            // The rows start past the panel's far edge, in line with the outer side of its icon.
            linePivot = new Vector2(left ? 0f : 1f, grows ? 0f : 1f);
            // x lines up with the icon's outer side, and y lies past the panel's far edge away
            // from its screen edge.
            lineOrigin = new Vector2((left ? icon.min.x : icon.max.x) * scale.x,
                (grows ? rect.max.y : rect.min.y) * scale.y);

            // Each row follows the last with a small gap, away from the panel's screen edge.
            lineStep = (lineHeight + LineGap) * scale.y * (grows ? 1f : -1f);
        }

        private static string LevelText(int level, int maxLevel)
        {
            return string.Format("{0}/{1}", level, maxLevel);
        }
    }
}
