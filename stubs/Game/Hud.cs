// Stand-in for the game's HUD (global namespace, as in the game): the guardian power panel at
// the bottom left of the screen, with its icon, name and cooldown labels, under a HUD parent.
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Hud : MonoBehaviour
{
    public static Hud instance;

    /// <summary>The icon's colour while the power recharges: grey, see-through.</summary>
    public static Color s_colorRedBlueZeroAlpha = new Color(1f, 0f, 1f, 0f);

    public RectTransform m_rootObject;
    public RectTransform m_gpRoot;
    public Image m_gpIcon;
    public TMP_Text m_gpName;
    public TMP_Text m_gpCooldown;

    internal static Hud Create()
    {
        GameObject canvas = new GameObject("hudroot", typeof(RectTransform));
        RectTransform root = (RectTransform)canvas.transform;
        root.sizeDelta = new Vector2(1920f, 1080f);
        Hud hud = canvas.AddComponent<Hud>();
        hud.m_rootObject = root;

        GameObject panel = new GameObject("GuardianPower", typeof(RectTransform)) { layer = 5 };
        hud.m_gpRoot = (RectTransform)panel.transform;
        hud.m_gpRoot.SetParent(root, false);
        hud.m_gpRoot.anchorMin = hud.m_gpRoot.anchorMax = Vector2.zero;
        hud.m_gpRoot.pivot = new Vector2(0.5f, 0.5f);
        hud.m_gpRoot.sizeDelta = new Vector2(70f, 70f);
        hud.m_gpRoot.anchoredPosition = new Vector2(60f, 170f);

        hud.m_gpIcon = Child(hud.m_gpRoot, "Icon", new Vector2(0f, 0f), new Vector2(64f, 64f)).AddComponent<Image>();
        hud.m_gpName = Label(hud.m_gpRoot, "Name", new Vector2(0f, -44f), 16f);
        hud.m_gpCooldown = Label(hud.m_gpRoot, "TimeText", new Vector2(0f, -60f), 14f);
        // The game builds its HUD from prefabs; here the guardian power panel is made in code and
        // only carries the icon, the name and the cooldown label.
        panel.SetActive(false);
        return hud;
    }

    private static GameObject Child(RectTransform parent, string name, Vector2 position, Vector2 size)
    {
        GameObject go = new GameObject(name, typeof(RectTransform)) { layer = 5 };
        RectTransform rect = (RectTransform)go.transform;
        rect.SetParent(parent, false);
        rect.anchoredPosition = position;
        rect.sizeDelta = size;
        return go;
    }

    private static TMP_Text Label(RectTransform parent, string name, Vector2 position, float fontSize)
    {
        TMP_Text label = Child(parent, name, position, new Vector2(120f, 18f)).AddComponent<TextMeshProUGUI>();
        label.fontSize = fontSize;
        label.alignment = TextAlignmentOptions.Center;
        return label;
    }

    /// <summary>Shows the selected power: its icon, name and cooldown, the icon greyed while it recharges.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateGuardianPower(Player player)
    {
        player.GetGuardianPowerHUD(out StatusEffect se, out float cooldown);
        if (se == null)
        {
            m_gpRoot.gameObject.SetActive(false);
            return;
        }
        m_gpRoot.gameObject.SetActive(true);
        m_gpIcon.sprite = se.m_icon;
        m_gpIcon.color = cooldown <= 0f ? Color.white : s_colorRedBlueZeroAlpha;
        m_gpName.text = Localization.instance.Localize(se.m_name);
        m_gpCooldown.text = cooldown > 0f ? StatusEffect.GetTimeString(cooldown) : Localization.instance.Localize("$hud_ready");
    }
}
