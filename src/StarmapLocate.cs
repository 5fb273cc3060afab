/*
 * Adds a Locate button to each planet entry of the control panel and uses it to move the star map
 * to that entry's planet. A Harmony postfix on _OnRegEvent adds the button once per banner. A
 * postfix on _OnUpdate shows or hides it on every update, based on the config switch and whether
 * the entry's target is valid. Clicks go to a handler component on the button, which calls Locate
 * with flags chosen by the mouse button and Shift. Locate closes competing windows, opens the star
 * map if needed, aims the camera at the planet, can set the navigation indicator, and focuses the
 * planet's star-map icon when one exists.
 */
using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;

namespace ControlPanelPlus;

public static class StarmapLocate
{
    /// <summary>
    /// The button is found again by this child name, both to avoid adding it twice and to look it
    /// up when refreshing visibility.
    /// </summary>
    public const string ButtonName = "cpt-locate-btn";

    public static void GetTooltip(out string title, out string text)
    {
        title = Lang.T("定位", "Locate");
        text = Lang.Chinese
            ? "左键：打开星图并保留总控面板\n右键：打开星图并关闭总控面板\nShift+右键：关闭总控面板并点亮导航线"
            : "Left click: open the star map and keep the panel\nRight click: open the star map and close the panel\nShift+right click: close the panel and point the navigation line";
    }

    /// <summary>
    /// Returns early if the navigation button has no parent or the parent already has a child with
    /// ButtonName, so repeated registration events leave one button per banner.
    /// </summary>
    public static void EnsureButton(UIControlPanelPlanetEntry entry)
    {
        if (entry == null || entry.navigationButton == null)
            return;
        Transform parent = entry.navigationButton.transform.parent;
        if (parent == null || parent.Find(ButtonName) != null)
            return;
        // The Chinese label is shorter, so the button is narrower: 36 units instead of 52.
        float width = Lang.Chinese ? 36f : 52f;
        UIButton button = NativeUi.MakeSmallTextButton(Lang.T("定位", "Locate"), new Vector2(width, 22f), 12, ButtonName);
        if (button == null)
            return;
        RectTransform navRect = (RectTransform)entry.navigationButton.transform;
        RectTransform rect = (RectTransform)button.transform;
        rect.SetParent(parent, false);
        // With the anchor at the left middle and the pivot at the right middle, the button's right
        // edge sits 6 units left of the navigation button's anchored x. For example, a nav button
        // at x=120 puts this button's right edge at 114.
        rect.anchorMin = new Vector2(0.0f, 0.5f);
        rect.anchorMax = new Vector2(0.0f, 0.5f);
        rect.pivot = new Vector2(1.0f, 0.5f);
        rect.anchoredPosition = new Vector2(navRect.anchoredPosition.x - 6f, 0f);
        rect.sizeDelta = new Vector2(width, 22f);
        rect.localScale = Vector3.one;
        button.tips.tipTitle = Lang.T("定位", "Locate");
        button.tips.tipText = Lang.Chinese
            ? "左键：打开星图并保留总控面板\n右键：打开星图并关闭总控面板\nShift+右键：关闭总控面板并点亮导航线"
            : "Left click: open the star map and keep the panel\nRight click: open the star map and close the panel\nShift+right click: close the panel and point the navigation line";
        button.tips.corner = 3;
        button.tips.offset = new Vector2(18f, -20f);
        button.tips.delay = 0.7f;
        button.tips.width = NativeUi.MeasureTipWidth(button.tips.tipText, 16);
        // The handler lives on the button's own GameObject, so it is destroyed with the button and
        // keeps the entry it belongs to.
        LocateButtonHandler handler = button.gameObject.AddComponent<LocateButtonHandler>();
        handler.entry = entry;
        button.onClick += handler.OnButtonClick;
        button.onRightClick += handler.OnButtonRightClick;
        CppLog.Debug("locate button injected into planet entry banner");
    }

    /// <summary>
    /// Called on every entry update. It returns quietly when the entry, the parent or the injected
    /// button is missing.
    /// </summary>
    public static void RefreshVisibility(UIControlPanelPlanetEntry entry)
    {
        if (entry == null)
            return;
        Transform parent = entry.navigationButton != null ? entry.navigationButton.transform.parent : null;
        if (parent == null)
            return;
        Transform button = parent.Find(ButtonName);
        if (button == null)
            return;
        bool enabled = Cfg.EnableStarmapButton.Value && entry.isTargetDataValid;
        // SetActive is called only when the state differs, which avoids repeated activation on
        // every frame.
        if (button.gameObject.activeSelf != enabled)
            button.gameObject.SetActive(enabled);
    }

    /// <summary>
    /// Returns without doing anything unless the entry targets valid data and both config switches
    /// are on. Any exception is logged rather than passed to the caller.
    /// </summary>
    public static void Locate(UIControlPanelPlanetEntry entry, bool closePanel, bool linkNavigation)
    {
        if (entry == null || !entry.isTargetDataValid)
            return;
        if (!Cfg.Enabled.Value || !Cfg.EnableStarmapButton.Value)
            return;
        PlanetData planet = entry.planet;
        try
        {
            UIGame uiGame = UIRoot.instance.uiGame;
            UIStarmap starmap = uiGame.starmap;
            if (starmap == null)
                return;
            Player player = GameMain.mainPlayer;
            player.combatState = false;
            uiGame.ShutPlayerInventory();
            // The control panel counts as a function window, so it stays open only when closePanel
            // is false.
            if (closePanel)
                uiGame.ShutAllFunctionWindow();
            uiGame.ShutTechTree();
            uiGame.ShutDashboard();
            uiGame.ShutDysonEditorImmediately();
            uiGame.CloseEnemyBriefInfo();
            // If the dashboard is still active after ShutDashboard, it is closed directly, and a
            // failure there is logged without stopping the rest of the method.
            if (uiGame.dashboard != null && uiGame.dashboard.active)
            {
                CppLog.Warn("dashboard is still active after ShutDashboard; forcing it closed");
                try
                {
                    uiGame.dashboard._Close();
                }
                catch (Exception ex)
                {
                    CppLog.Error("forced dashboard close failed: " + ex);
                }
            }
            // The full-screen setup and fade-in run only when the star map is closed, so clicking
            // again while it is open just moves the view.
            if (!starmap.active)
            {
                uiGame.BeforeEnterFullScreenUI();
                starmap.FadeIn();
            }
            starmap.SetViewStar(planet.star, false);
            // All focus targets are cleared before the camera moves, so an earlier selection does
            // not stay behind if no icon is found for this planet.
            starmap.focusPlanet = null;
            starmap.focusStar = null;
            starmap.focusHive = null;
            starmap.focusEnemyId = 0;
            // The view distance scales with planet size. For example, realRadius 200 gives 200 ×
            // 0.00025 × 6 = 0.3.
            double disRadius = planet.realRadius * 0.00025 * 6.0;
            starmap.screenCameraController.SetViewTarget(planet, null, null, null, VectorLF3.zero, disRadius, disRadius, true, false);
            if (linkNavigation && player.navigation != null)
                player.navigation.indicatorAstroId = planet.astroId;
            // Focus is set, and OnFocusTargetChange called, only when a star-map icon exists for
            // this planet; otherwise only the camera moves.
            UIStarmapPlanet planetUi = FindPlanetUi(starmap, planet);
            if (planetUi != null)
            {
                starmap.focusPlanet = planetUi;
                starmap.focusStar = null;
                starmap.focusHive = null;
                starmap.focusEnemyId = 0;
                starmap.OnFocusTargetChange();
            }
            CppLog.Debug($"locate planet {planet.displayName} (astroId={planet.astroId}) selected={planetUi != null}");
        }
        catch (Exception ex)
        {
            CppLog.Error("starmap locate failed: " + ex);
        }
    }

    /// <summary>
    /// Does a linear search by reference equality on the planet and returns null when the array is
    /// missing or has no match.
    /// </summary>
    private static UIStarmapPlanet FindPlanetUi(UIStarmap starmap, PlanetData planet)
    {
        if (starmap.planetUIs == null)
            return null;
        for (int index = 0; index < starmap.planetUIs.Length; ++index)
        {
            UIStarmapPlanet planetUi = starmap.planetUIs[index];
            if (planetUi != null && planetUi.planet == planet)
                return planetUi;
        }
        return null;
    }
}

internal class LocateButtonHandler : MonoBehaviour
{
    public UIControlPanelPlanetEntry entry;

    public void OnButtonClick(int obj)
    {
        StarmapLocate.Locate(entry, false, false);
    }

    public void OnButtonRightClick(int obj)
    {
        // Shift counts if either the game's input wrapper or one of the raw Shift keys reports it
        // pressed.
        bool shift = VFInput.shift || Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
        StarmapLocate.Locate(entry, true, shift);
    }
}

[HarmonyPatch(typeof(UIControlPanelPlanetEntry))]
internal static class PlanetEntryPatch
{
    [HarmonyPostfix]
    [HarmonyPatch("_OnRegEvent")]
    public static void OnRegEvent(UIControlPanelPlanetEntry __instance)
    {
        // The button is added only while both switches are on at registration time. Entries
        // registered while the feature is off get no button until they register again.
        if (!Cfg.Enabled.Value || !Cfg.EnableStarmapButton.Value)
            return;
        try
        {
            StarmapLocate.EnsureButton(__instance);
        }
        catch (Exception ex)
        {
            CppLog.Error("planet entry button injection failed: " + ex);
        }
    }

    [HarmonyPostfix]
    [HarmonyPatch("_OnUpdate")]
    public static void OnUpdate(UIControlPanelPlanetEntry __instance)
    {
        if (!Cfg.Enabled.Value)
            return;
        try
        {
            StarmapLocate.RefreshVisibility(__instance);
        }
        catch (Exception ex)
        {
            CppLog.Error("planet entry button refresh failed: " + ex);
        }
    }
}
