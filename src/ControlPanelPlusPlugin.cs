/*
 * Plugin entry point: Awake publishes the static instance and logger, binds configuration, applies
 * every Harmony patch in this assembly under the plugin GUID and adds the hotkey component.
 * OnDestroy removes those patches again.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ControlPanelPlus
{
    [BepInPlugin(PluginInfo.PLUGIN_GUID, PluginInfo.PLUGIN_NAME, PluginInfo.PLUGIN_VERSION)]
    public class ControlPanelPlusPlugin : BaseUnityPlugin
    {
        public static ControlPanelPlusPlugin Instance { get; private set; }
        public static ManualLogSource Log { get; private set; }
        internal static Harmony Harmony { get; private set; }

        private HotkeyDriver _driver;

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            CppLog.Verbose = false;
            Cfg.Bind(Config);
            Harmony = new Harmony(PluginInfo.PLUGIN_GUID);
            Harmony.PatchAll(typeof(ControlPanelPlusPlugin).Assembly);
            _driver = gameObject.AddComponent<HotkeyDriver>();
            CppLog.Info("ControlPanelPlus 1.0.0 loaded.");
        }

        private void OnDestroy()
        {
            if (Harmony != null)
            {
                // Unpatching by this Harmony id removes only the patches registered under it.
                // Clearing the property lets a repeated OnDestroy skip the call.
                Harmony.UnpatchAll(Harmony.Id);
                Harmony = null;
            }
        }
    }
}
