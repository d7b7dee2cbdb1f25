/*
 * Checks how the plug-in's postfix on Hud.UpdateGuardianPower lays out several attuned powers
 * beside the game's guardian power panel, one test per display mode. AttuneFour puts the shared
 * player into a known state of four attunements. Displays runs the HUD update and collects the
 * active children of the HUD root. Texts flattens one display's labels into a string for
 * comparison. The game is shared with the other test classes of the collection.
 */
using System.Collections.Generic;
using ProgressivePowers.Modules;
using TMPro;
using UnityEngine;
using Xunit;

namespace ProgressivePowers.Tests;

/// <summary>The HUD's display modes, through the plug-in's postfix on the game's Hud.UpdateGuardianPower.</summary>
[Collection("in-process game")]
public class HudTests
{
    private readonly InProcessGame game;

    public HudTests(InProcessGame game)
    {
        this.game = game;
    }

    /// <summary>Four powers attuned, newest Moder at level 4, then Bonemass 5, The Elder 6, Eikthyr 7.</summary>
    private Player AttuneFour(PowerHud.DisplayMode mode)
    {
        Player player = game.Fresh();
        // Four slots, so the four SetGuardianPower calls below attune every power and none is
        // replaced.
        ValConfig.MaxAttunedPowers.Value = 4;
        ValConfig.PowerDisplayMode.Value = mode;
        foreach (BossPower power in PowerDefinitions.All) KillTracker.RecordKill(player, power);
        KillTracker.RecordKill(player, PowerDefinitions.ByYamlName("Eikthyr"));
        // Set in this order, Moder ends up the newest attunement and Eikthyr the oldest.
        foreach (string power in new[] { "GP_Eikthyr", "GP_TheElder", "GP_Bonemass", "GP_Moder" }) player.SetGuardianPower(power);
        return player;
    }

    /// <summary>The active objects beside the panel, in sibling order.</summary>
    private static List<RectTransform> Displays(Player player)
    {
        // The update runs first so the postfix has built or refreshed the displays before they are
        // read.
        Hud.instance.UpdateGuardianPower(player);
        List<RectTransform> shown = new List<RectTransform>();
        Transform root = Hud.instance.m_rootObject;
        for (int i = 0; i < root.childCount; i++)
        {
            // Only each child's own active flag is checked, so displays the postfix turned off
            // drop out of the list.
            if (root.GetChild(i).gameObject.activeSelf) shown.Add((RectTransform)root.GetChild(i));
        }
        return shown;
    }

    /// <summary>The texts of an object's active labels, depth first.</summary>
    private static string Texts(Transform t)
    {
        // An inactive object adds nothing, nor does anything under it. Each label adds its text
        // and a semicolon, so "Moder;4/7;" is a name label followed by a level label.
        if (!t.gameObject.activeSelf) return "";
        string own = t.GetComponent<TMP_Text>()?.text;
        string texts = own != null ? own + ";" : "";
        for (int i = 0; i < t.childCount; i++) texts += Texts(t.GetChild(i));
        return texts;
    }

    [Fact]
    public void StackedCopiesThePanelOneDisplayHeightPlusSpacingApart()
    {
        List<RectTransform> shown = Displays(AttuneFour(PowerHud.DisplayMode.Stacked));

        Assert.Equal(4, shown.Count);
        Assert.Equal("Moder;4/7;", Texts(shown[0]));
        Assert.Equal("GuardianPower (attunement 3)", shown[2].gameObject.name);
        Assert.Equal("The Elder;6/7;", Texts(shown[2]));
        float step = shown[1].anchoredPosition.y - shown[0].anchoredPosition.y;
        // Each copy sits one display height of 104 plus the configured spacing above the one
        // before it.
        Assert.Equal(104f + ValConfig.PowerDisplaySpacing.Value, step);
        Assert.Equal(shown[0].anchoredPosition.y + 3 * step, shown[3].anchoredPosition.y);
    }

    [Fact]
    public void MixedShowsFullDisplaysThenNamedRows()
    {
        List<RectTransform> shown = Displays(AttuneFour(PowerHud.DisplayMode.Mixed));

        Assert.Equal(4, shown.Count);
        Assert.Equal("GuardianPower (attunement 2)", shown[1].gameObject.name);
        // Mixed mode keeps full displays for the two newest and turns the rest into rows named as
        // attunement lines.
        Assert.Equal("GuardianPower (attunement line 1)", shown[2].gameObject.name);
        Assert.Equal("The Elder;6/7;", Texts(shown[2]));
        Assert.Equal("Eikthyr;7/7;", Texts(shown[3]));
        Assert.True(shown[3].anchoredPosition.y > shown[2].anchoredPosition.y);
    }

    [Fact]
    public void CompactRowsHideTheName()
    {
        List<RectTransform> shown = Displays(AttuneFour(PowerHud.DisplayMode.Compact));

        Assert.Equal(4, shown.Count);
        Assert.Equal("GuardianPower (attunement line 3)", shown[3].gameObject.name);
        // Compact rows hold only the level label, so Bonemass's row reads 5/7 with no name.
        Assert.Equal("5/7;", Texts(shown[1]));
        Assert.Equal("Icon_GP_Eikthyr", shown[3].GetChild(0).GetComponent<UnityEngine.UI.Image>().sprite.name);
    }

    [Fact]
    public void IconsFadeThePanelUnderAGridUntilAnotherModeShowsItAgain()
    {
        Player player = AttuneFour(PowerHud.DisplayMode.Icons);
        List<RectTransform> shown = Displays(player);

        Assert.Equal(2, shown.Count);
        // In Icons mode the panel stays but is faded to zero alpha, and the second object is a
        // grid with one cell per attunement, newest first.
        Assert.Equal(0f, shown[0].GetComponent<CanvasGroup>().alpha);
        Assert.Equal(4, shown[1].childCount);
        Assert.Equal("Icon_GP_Bonemass", shown[1].GetChild(1).GetChild(0).GetComponent<UnityEngine.UI.Image>().sprite.name);
        Assert.Equal("5/7;", Texts(shown[1].GetChild(1)));

        ValConfig.PowerDisplayMode.Value = PowerHud.DisplayMode.NewestOnly;
        shown = Displays(player);
        Assert.Single(shown);
        // Switching mode sets the alpha back to 1, so the fade does not stay behind.
        Assert.Equal(1f, shown[0].GetComponent<CanvasGroup>().alpha);
        Assert.Equal("Moder;4/7;", Texts(shown[0]));
    }

    [Fact]
    public void RechargeShowsTimersOnThePanelAndFirstCellAndTintsTheIcons()
    {
        Player player = AttuneFour(PowerHud.DisplayMode.Icons);
        ValConfig.BlockPowerActivation.Value = false;
        try
        {
            Assert.True(player.ActivateGuardianPower());
            List<RectTransform> shown = Displays(player);

            Assert.Equal("20m 0s;", Texts(Hud.instance.m_gpIcon.transform));
            Assert.Equal(Hud.s_colorRedBlueZeroAlpha.a, Hud.instance.m_gpIcon.color.a);
            // The first cell, for the newest power, shows its timer as the panel does, while the
            // other cells show only their level and a dimmed icon.
            Assert.Equal("4/7;20m 0s;", Texts(shown[1].GetChild(0)));
            Assert.Equal("5/7;", Texts(shown[1].GetChild(1)));
            Assert.Equal(0.35f, shown[1].GetChild(1).GetChild(0).GetComponent<UnityEngine.UI.Image>().color.r);
        }
        finally
        {
            // The cooldown and the blocking setting are put back because later tests use the same
            // game.
            player.m_guardianPowerCooldown = 0f;
            ValConfig.BlockPowerActivation.Value = true;
        }
    }
}
