/*
 * Adds a Locate text button beside the navigation button of each control panel planet entry, which
 * opens the star map focused on that entry's planet. The _OnRegEvent postfix creates the button
 * through EnsureButton, and the _OnUpdate postfix shows or hides it through RefreshVisibility.
 * LocateButtonHandler sends clicks to Locate with different flags: a right click also shuts
 * function windows, and a right click with Shift also points the navigation indicator at the
 * planet. Later calls find the button again by its fixed ButtonName under the navigation button's
 * parent.
 */
namespace ControlPanelPlus;

using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// Adds a per-planet "locate" button to the control panel's planet entry banner that opens
/// the galaxy (star) map focused on that planet.
/// </summary>
public static class StarmapLocate
{
    public const string ButtonName = "cpt-locate-btn";

    /// <summary>
    /// The text is chosen by Lang.Chinese; its three lines describe the click modes handled by
    /// LocateButtonHandler.
    /// </summary>
    public static void GetTooltip(out string title, out string text)
    {
        title = Lang.T("定位", "Locate");
        text = Lang.Chinese
            ? "左键：打开星图并保留总控面板\n右键：打开星图并关闭总控面板\nShift+右键：关闭总控面板并点亮导航线"
            : "Left click: open the star map and keep the panel\nRight click: open the star map and close the panel\nShift+right click: close the panel and point the navigation line";
    }

    /// <summary>
    /// Returns early when the entry or its navigation button is missing, or when a child named
    /// ButtonName already exists, so repeated calls add at most one button per bar. The width is 36
    /// for the Chinese label and 52 otherwise.
    /// </summary>
    public static void EnsureButton(UIControlPanelPlanetEntry entry)
    {
        if (entry == null || entry.navigationButton == null)
        {
            return;
        }
        var bar = entry.navigationButton.transform.parent;
        if (bar == null || bar.Find(ButtonName) != null)
        {
            return;
        }
        var width = Lang.Chinese ? 36f : 52f;
        var button = NativeUi.MakeSmallTextButton(Lang.T("定位", "Locate"), new Vector2(width, 22f), 12, ButtonName);
        if (button == null)
        {
            return;
        }
        var nav = (RectTransform)entry.navigationButton.transform;
        var rt = (RectTransform)button.transform;
        rt.SetParent(bar, false);
        rt.anchorMin = new Vector2(0, 0.5f);
        rt.anchorMax = new Vector2(0, 0.5f);
        // The button is anchored at the bar's left middle with its pivot on its right edge, so its
        // right edge sits 6 units left of the navigation button's x. For example, with x=100 in
        // English, the button spans 42 to 94.
        rt.pivot = new Vector2(1, 0.5f);
        rt.anchoredPosition = new Vector2(nav.anchoredPosition.x - 6f, 0f);
        rt.sizeDelta = new Vector2(width, 22f);
        rt.localScale = Vector3.one;

        GetTooltip(out var title, out var tip);
        button.tips.tipTitle = title;
        button.tips.tipText = tip;
        button.tips.corner = 3;
        button.tips.offset = new Vector2(18f, -20f);
        button.tips.delay = 0.7f;
        button.tips.width = NativeUi.MeasureTipWidth(tip, 16);

        // The handler keeps the entry, and the int argument of the click events is ignored.
        var handler = button.gameObject.AddComponent<LocateButtonHandler>();
        handler.entry = entry;
        button.onClick += handler.OnButtonClick;
        button.onRightClick += handler.OnButtonRightClick;
        CppLog.Debug("locate button injected into planet entry banner");
    }

    /// <summary>
    /// The button is visible only while the config switch is on and the entry's target data is
    /// valid. SetActive is called only when the state differs, so repeated updates change nothing
    /// once it matches.
    /// </summary>
    public static void RefreshVisibility(UIControlPanelPlanetEntry entry)
    {
        if (entry == null)
        {
            return;
        }
        var bar = entry.navigationButton != null ? entry.navigationButton.transform.parent : null;
        if (bar == null)
        {
            return;
        }
        var button = bar.Find(ButtonName);
        if (button == null)
        {
            return;
        }
        var visible = Cfg.EnableStarmapButton.Value && entry.isTargetDataValid;
        if (button.gameObject.activeSelf != visible)
        {
            button.gameObject.SetActive(visible);
        }
    }

    /// <summary>
    /// Does nothing for an invalid entry or while either config switch is off. It shuts other UI
    /// first, opens the star map if needed, views the planet's star, clears the old focus, aims the
    /// camera, optionally sets navigation, and finally focuses the planet's map node.
    /// </summary>
    public static void Locate(UIControlPanelPlanetEntry entry, bool closePanel, bool linkNavigation)
    {
        if (entry == null || !entry.isTargetDataValid)
        {
            return;
        }
        if (!Cfg.Enabled.Value || !Cfg.EnableStarmapButton.Value)
        {
            return;
        }
        var planet = entry.planet;
        try
        {
            var uiGame = UIRoot.instance.uiGame;
            var starmap = uiGame.starmap;
            if (starmap == null)
            {
                return;
            }
            var player = GameMain.mainPlayer;
            player.combatState = false;
            uiGame.ShutPlayerInventory();
            if (closePanel)
            {
                uiGame.ShutAllFunctionWindow();
            }
            uiGame.ShutTechTree();
            uiGame.ShutDashboard();
            uiGame.ShutDysonEditorImmediately();
            uiGame.CloseEnemyBriefInfo();
            // If the dashboard still reports active after ShutDashboard, _Close is called
            // directly. Its failure is logged in its own catch, so the locate continues.
            if (uiGame.dashboard != null && uiGame.dashboard.active)
            {
                CppLog.Warn("dashboard is still active after ShutDashboard; forcing it closed");
                try
                {
                    uiGame.dashboard._Close();
                }
                catch (System.Exception e)
                {
                    CppLog.Error("forced dashboard close failed: " + e);
                }
            }
            // Entering full-screen UI and fading in happen only when the star map is closed, so
            // locating again while it is open only refocuses it.
            if (!starmap.active)
            {
                uiGame.BeforeEnterFullScreenUI();
                starmap.FadeIn();
            }

            // Clear the previous focus, view the planet's system, then focus the planet node.
            starmap.SetViewStar(planet.star, false);
            starmap.focusPlanet = null;
            starmap.focusStar = null;
            starmap.focusHive = null;
            starmap.focusEnemyId = 0;
            // The view distance is realRadius × 0.00025 × 6, so a radius of 200 gives 0.3. It is
            // passed as both distance arguments.
            var distance = planet.realRadius * 0.00025 * 6d;
            starmap.screenCameraController.SetViewTarget(planet, null, null, null, VectorLF3.zero, distance, distance, true, false);

            if (linkNavigation && player.navigation != null)
            {
                player.navigation.indicatorAstroId = planet.astroId;
            }

            // When no map node is found, the camera still targets the planet but no focus is set,
            // and the log reports selected=False.
            var planetUI = FindPlanetUi(starmap, planet);
            if (planetUI != null)
            {
                starmap.focusPlanet = planetUI;
                starmap.focusStar = null;
                starmap.focusHive = null;
                starmap.focusEnemyId = 0;
                starmap.OnFocusTargetChange();
            }
            CppLog.Debug($"locate planet {planet.displayName} (astroId={planet.astroId}) selected={(planetUI != null)}");
        }
        catch (System.Exception e)
        {
            CppLog.Error("starmap locate failed: " + e);
        }
    }

    /// <summary>
    /// A linear search by reference that returns null when the array is missing or nothing matches.
    /// </summary>
    private static UIStarmapPlanet FindPlanetUi(UIStarmap starmap, PlanetData planet)
    {
        if (starmap.planetUIs == null)
        {
            return null;
        }
        for (var i = 0; i < starmap.planetUIs.Length; i++)
        {
            var ui = starmap.planetUIs[i];
            if (ui != null && ui.planet == planet)
            {
                return ui;
            }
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
        // Shift counts if VFInput.shift reports it or either physical Shift key is held.
        var shift = VFInput.shift || Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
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
        // The button is created only if both switches are on when the entry registers its events.
        if (!Cfg.Enabled.Value || !Cfg.EnableStarmapButton.Value)
        {
            return;
        }
        try
        {
            StarmapLocate.EnsureButton(__instance);
        }
        catch (System.Exception e)
        {
            CppLog.Error("planet entry button injection failed: " + e);
        }
    }

    [HarmonyPostfix]
    [HarmonyPatch("_OnUpdate")]
    public static void OnUpdate(UIControlPanelPlanetEntry __instance)
    {
        // Needs only the master switch, so turning EnableStarmapButton off hides buttons that
        // already exist through RefreshVisibility.
        if (!Cfg.Enabled.Value)
        {
            return;
        }
        try
        {
            StarmapLocate.RefreshVisibility(__instance);
        }
        catch (System.Exception e)
        {
            CppLog.Error("planet entry button refresh failed: " + e);
        }
    }
}
