/*
 * Hooks the control panel window's lifecycle and its result computation and forwards each event to
 * the feature classes. The open, open prefix and result hooks do nothing while the master switch
 * is off. The close and init hooks always run, so feature state is reset even if the mod is turned
 * off mid-session. Every hook wraps its calls in try/catch and logs failures, keeping them out of
 * the game's method.
 */
using HarmonyLib;
using System;

namespace ControlPanelPlus
{
    [HarmonyPatch(typeof(UIControlPanelWindow))]
    internal static class ControlPanelWindowPatch
    {
        /// <summary>
        /// The prefix runs before the game's own open logic, so ExpandCollapse acts before the
        /// window content is built.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch("_OnOpen")]
        public static void OnOpenPrefix(UIControlPanelWindow __instance)
        {
            if (!Cfg.Enabled.Value) return;
            try
            {
                ExpandCollapse.OnWindowOpening();
            }
            catch (Exception e)
            {
                CppLog.Error("window open prefix hook failed: " + e);
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch("_OnOpen")]
        public static void OnOpen(UIControlPanelWindow __instance)
        {
            if (!Cfg.Enabled.Value) return;
            try
            {
                ExpandCollapse.OnWindowOpened(__instance);
                StationCopyPaste.OnWindowOpened();
                ItemFilterIntersect.EnsureToggleButton(__instance);
                ItemFilterShortcuts.Reset();
                // Resetting here makes the first poll after opening take a baseline instead of
                // reacting to changes made while the window was closed.
                ConfigWatcher.Reset();
                StationCopyPaste.ClearMultiSelect();
            }
            catch (Exception e)
            {
                CppLog.Error("window open hook failed: " + e);
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch("_OnClose")]
        public static void OnClose(UIControlPanelWindow __instance)
        {
            try
            {
                ExpandCollapse.OnWindowClosed();
                StationCopyPaste.OnWindowClosed();
                ItemFilterShortcuts.Reset();
                ConfigWatcher.Reset();
            }
            catch (Exception e)
            {
                CppLog.Error("window close hook failed: " + e);
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch("DetermineFilterResults")]
        public static void AfterDetermineFilterResults(UIControlPanelWindow __instance)
        {
            if (!Cfg.Enabled.Value) return;
            try
            {
                // Apply runs first, so whatever it changes in the results is already in place when
                // ExpandCollapse and StationCopyPaste read them.
                ItemFilterIntersect.Apply(__instance);
                ExpandCollapse.AfterResults(__instance);
                StationCopyPaste.OnFilterResultsDetermined(__instance);
            }
            catch (Exception e)
            {
                CppLog.Error("result hook failed: " + e);
            }
        }
    }

    [HarmonyPatch(typeof(UIControlPanelWindow))]
    internal static class ControlPanelWindowInitPatch
    {
        [HarmonyPostfix]
        [HarmonyPatch("_OnInit")]
        public static void OnInit(UIControlPanelWindow __instance)
        {
            try
            {
                ExpandCollapse.OnGameInit();
                // The close handler is reused at init to clear any copy and paste state.
                StationCopyPaste.OnWindowClosed();
                ItemFilterShortcuts.Reset();
                ConfigWatcher.Reset();
            }
            catch (Exception e)
            {
                CppLog.Error("window init hook failed: " + e);
            }
        }
    }
}
