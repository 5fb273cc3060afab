/*
 * Switches on rich text in the location dropdown whenever the filter panel opens, so the color
 * tags added by the astro list rebuild show as color. Failures are logged, not thrown.
 */
using HarmonyLib;
using System;

namespace ControlPanelPlus
{
    [HarmonyPatch(typeof(UIControlPanelFilterPanel))]
    internal static class ControlPanelFilterPanelPatch
    {
        [HarmonyPostfix]
        [HarmonyPatch("_OnOpen")]
        public static void OnOpen(UIControlPanelFilterPanel __instance)
        {
            if (!Cfg.Enabled.Value) return;
            try
            {
                NativeUi.EnableRichText(__instance.astroFilterBox);
            }
            catch (Exception e)
            {
                CppLog.Error("filter panel open hook failed: " + e);
            }
        }
    }
}
