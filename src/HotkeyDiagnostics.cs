/*
 * Logs the control panel's focus and UI state when one of the plugin's configured hotkeys or an
 * arrow key goes down. The log shows whether a key that did nothing was swallowed by input focus
 * or a fullscreen UI, or whether it reached the handler. Tick runs with the open window: it checks
 * the keys first, throttles, then logs at Info for blocked presses and at Debug otherwise, with
 * Describe building the one-line state dump.
 */
using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ControlPanelPlus
{
    /// <summary>
    /// 快捷键诊断：当按下本插件绑定的任一按键时，记录当前的焦点/面板状态，
    /// 精确指出“是 UI 抢走了按键”还是“没有走到处理分支”。
    /// 日志标签：[HOTKEY] / [HOTKEY BLOCKED]。
    /// </summary>
    internal static class HotkeyDiagnostics
    {
        /// <summary>
        /// Unscaled time before which no further line is logged. It is shared by all keys, so at
        /// most one line is written every 0.4 seconds.
        /// </summary>
        private static float _nextLogAt;

        public static void Tick(UIControlPanelWindow window)
        {
            if (window == null) return;
            if (!AnyHotkeyPressed()) return;

            // 避免按住不放时刷屏
            if (Time.unscaledTime < _nextLogAt) return;
            // Unscaled time keeps the throttle working while the game is paused or time is scaled.
            _nextLogAt = Time.unscaledTime + 0.4f;

            try
            {
                // These are the same two conditions that make HotkeyDriver return before handling
                // keys, so an Info line marks a press that was swallowed.
                bool blocked = VFInput.inFullscreenGUI || NativeUi.IsInputFocused(window);
                if (blocked)
                {
                    CppLog.Info("[HOTKEY BLOCKED] " + Describe(window));
                }
                else
                {
                    CppLog.Debug("[HOTKEY] " + Describe(window));
                }
            }
            catch (Exception e)
            {
                // Only the exception message is logged here, not the stack trace.
                CppLog.Error("hotkey diagnostics failed: " + e.Message);
            }
        }

        public static bool AnyHotkeyPressed()
        {
            // The four arrow keys always count whatever the configuration says, while a configured
            // key set to KeyCode.None never counts.
            return Pressed(Cfg.CopyKey.Value) || Pressed(Cfg.PasteKey.Value)
                || Pressed(Cfg.ListUp.Value) || Pressed(Cfg.ListDown.Value)
                || Pressed(KeyCode.LeftArrow) || Pressed(KeyCode.RightArrow)
                || Pressed(KeyCode.UpArrow) || Pressed(KeyCode.DownArrow);
        }

        private static bool Pressed(KeyCode key)
        {
            return key != KeyCode.None && Input.GetKeyDown(key);
        }

        private static string Describe(UIControlPanelWindow w)
        {
            var ui = UIRoot.instance != null ? UIRoot.instance.uiGame : null;
            var filterPanel = w.filterPanel;

            var inspector = w.currentInspector as UIControlPanelStationInspector;
            // Each focus flag null-checks every step of its chain, so a missing inspector or
            // filter widget reports false instead of throwing.
            bool stationNameFocused = inspector != null
                && inspector.nameInput != null
                && inspector.nameInput.isFocused;
            bool tagFocused = filterPanel != null
                && filterPanel.tagFilterInput != null
                && filterPanel.tagFilterInput.isFocused;
            bool searchFocused = filterPanel != null
                && filterPanel.searchFilterInput != null
                && filterPanel.searchFilterInput.isFocused;
            bool comboBoxFocused = filterPanel != null
                && filterPanel.astroFilterBox != null
                && filterPanel.astroFilterBox.searchInput != null
                && filterPanel.astroFilterBox.searchInput.isFocused;

            GameObject esSel = null;
            var es = EventSystem.current;
            // EventSystem's selected object shows which UI element holds selection when none of
            // the focus flags explain a block.
            if (es != null) esSel = es.currentSelectedGameObject;

            string hotkeys = "copy=" + Cfg.CopyKey.Value
                + " paste=" + Cfg.PasteKey.Value
                + " pageUp=" + Cfg.ListUp.Value
                + " pageDown=" + Cfg.ListDown.Value;

            // Any exception thrown while building this string is caught and logged by Tick.
            return "panel=" + w.active
                + " fullscreen=" + VFInput.inFullscreenGUI
                + " paused=" + GameMain.isPaused
                + " dash=" + (ui != null && ui.dashboard.active)
                + " tree=" + (ui != null && ui.techTree.active)
                + " star=" + (ui != null && ui.starmap.active)
                + " dyson=" + (ui != null && ui.dysonEditor.active)
                + " focused=" + NativeUi.IsInputFocused(w)
                + " nameFocused=" + stationNameFocused
                + " tagFocused=" + tagFocused
                + " searchFocused=" + searchFocused
                + " comboFocused=" + comboBoxFocused
                + " inspector=" + (w.currentInspector != null ? w.currentInspector.GetType().Name : "null")
                + " selection=" + w.selection.astroId + "/" + w.selection.objId
                + " esSel=" + (esSel != null ? esSel.name : "null")
                + " | " + hotkeys;
        }
    }
}
