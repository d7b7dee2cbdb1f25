// Stand-in for Unity's UI components (UnityEngine.UI) and TextMesh Pro (TMPro): components that
// hold their settings. No layout engine and no renderer; the host prints what they hold.
using UnityEngine;

namespace UnityEngine.UI
{
    /// <summary>
    /// Unlike Unity's Graphic, where setting color or raycastTarget goes through a property that
    /// marks the graphic dirty for a redraw, these are plain fields that only store the value.
    /// </summary>
    public class Graphic : Behaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;

        public RectTransform rectTransform => (RectTransform)transform;
    }

    public class Image : Graphic
    {
        public Sprite sprite;
        public bool preserveAspect;
    }

    public class LayoutGroup : Behaviour
    {
        public TextAnchor childAlignment;
    }

    public class HorizontalLayoutGroup : LayoutGroup
    {
        public float spacing;
        public bool childControlWidth;
        public bool childControlHeight;
        public bool childForceExpandWidth = true;
        public bool childForceExpandHeight = true;
    }

    public class GridLayoutGroup : LayoutGroup
    {
        public enum Corner { UpperLeft, UpperRight, LowerLeft, LowerRight }
        public enum Axis { Horizontal, Vertical }
        public enum Constraint { Flexible, FixedColumnCount, FixedRowCount }

        public Vector2 cellSize = new Vector2(100f, 100f);
        public Vector2 spacing;
        public Constraint constraint;
        public int constraintCount = 2;
        public Axis startAxis;
        public Corner startCorner;
    }

    public class ContentSizeFitter : Behaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }

        public FitMode horizontalFit;
        public FitMode verticalFit;
    }

    public class LayoutElement : Behaviour
    {
        public float preferredWidth = -1f;
        public float preferredHeight = -1f;
    }
}

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft, Top, TopRight, Left, Center, Right, BottomLeft, Bottom, BottomRight, Midline }

    public enum TextWrappingModes { NoWrap, Normal, PreserveWhitespace, PreserveWhitespaceNoWrap }

    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate }

    /// <summary>
    /// Setting text or fontSize here only stores the value, whereas TextMesh Pro's setters mark the
    /// text to be rebuilt.
    /// </summary>
    public class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text = "";
        public float fontSize = 36f;
        public bool enableAutoSizing;
        public float fontSizeMin = 18f;
        public float fontSizeMax = 72f;
        public TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft;
        public TextWrappingModes textWrappingMode = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode = TextOverflowModes.Overflow;
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}
