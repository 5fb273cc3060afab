/*
 * Makes some control panel storage actions on remote stations act as if the station were local.
 * The prefixes of the storage icon mouse-down, take-back and vein collector product click handlers
 * raise a counter, and finalizers lower it; finalizers run even if the original throws. While the
 * counter is positive, the storage panel's isLocal getter reports true. A second take-back prefix
 * can clear a non-empty remote slot directly and skip the original.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace ControlPanelPlus
{
    public static class RemoteItemAccess
    {
        /// <summary>
        /// Nesting depth of scopes. BeginScope increments only while the feature is enabled, and
        /// EndScope never goes below zero, so a Begin skipped while disabled is followed by a
        /// harmless End.
        /// </summary>
        private static int _scope;

        public static bool FeatureEnabled
        {
            get
            {
                return Cfg.Enabled.Value && Cfg.AllowRemoteItemTransfer.Value && !PluginPresence.CheatEnablerInstalled;
            }
        }

        public static bool ForceLocal
        {
            get { return _scope > 0; }
        }

        public static void BeginScope()
        {
            if (FeatureEnabled)
            {
                _scope++;
            }
        }

        public static void EndScope()
        {
            if (_scope > 0)
            {
                _scope--;
            }
        }

        /// <summary>
        /// Forces the depth back to zero, ending any scope left open.
        /// </summary>
        public static void ResetScope()
        {
            _scope = 0;
        }
    }

    [HarmonyPatch(typeof(UIControlPanelStationStorage), "OnItemIconMouseDown")]
    internal static class StationStorageMouseDownScopePatch
    {
        [HarmonyPrefix]
        public static void Prefix()
        {
            RemoteItemAccess.BeginScope();
        }

        [HarmonyFinalizer]
        public static void Finalizer()
        {
            RemoteItemAccess.EndScope();
        }
    }

    [HarmonyPatch(typeof(UIControlPanelStationStorage), "OnTakeBackButtonClick")]
    internal static class StationStorageTakeBackScopePatch
    {
        [HarmonyPrefix]
        public static void Prefix()
        {
            RemoteItemAccess.BeginScope();
        }

        [HarmonyFinalizer]
        public static void Finalizer()
        {
            RemoteItemAccess.EndScope();
        }
    }

    [HarmonyPatch(typeof(UIControlPanelVeinCollectorPanel), "OnProductIconClick")]
    internal static class VeinCollectorProductScopePatch
    {
        [HarmonyPrefix]
        public static void Prefix()
        {
            RemoteItemAccess.BeginScope();
        }

        [HarmonyFinalizer]
        public static void Finalizer()
        {
            RemoteItemAccess.EndScope();
        }
    }

    /// <summary>
    /// Patches the same method as StationStorageTakeBackScopePatch. Returning false here skips the
    /// game's own method, while the scope finalizer still runs.
    /// </summary>
    [HarmonyPatch(typeof(UIControlPanelStationStorage), "OnTakeBackButtonClick")]
    internal static class StationStorageRemoteClearDestroyPatch
    {
        [HarmonyPrefix]
        public static bool Prefix(UIControlPanelStationStorage __instance)
        {
            if (!Cfg.DestroyReplacedItems.Value)
            {
                return true;
            }
            if (!Cfg.Enabled.Value || !Cfg.AllowRemoteItemTransfer.Value)
            {
                return true;
            }
            if (PluginPresence.CheatEnablerInstalled)
            {
                return true;
            }
            if (__instance == null || !__instance.isStationDataValid)
            {
                return true;
            }
            // The index is checked against the storage array before the slot is read.
            if (__instance.index < 0 || __instance.index >= __instance.station.storage.Length)
            {
                return true;
            }
            PlanetData localPlanet = GameMain.localPlanet;
            // Stations on the planet the player is on go to the game's own handling; only remote
            // ones are cleared here.
            if (localPlanet != null && __instance.factory != null && __instance.factory.planet.id == localPlanet.id)
            {
                return true;
            }
            if (__instance.station.storage[__instance.index].count <= 0)
            {
                return true;
            }
            try
            {
                // Sets the slot to item 0, count 0 and no logistic mode, removing the stored items
                // without handing them to the player.
                __instance.factory.transport.SetStationStorage(
                    __instance.station.id, __instance.index, 0, 0,
                    ELogisticStorage.None, ELogisticStorage.None, null);
                CppLog.Debug("remote clear destroyed the items on purpose");
            }
            catch (Exception ex)
            {
                CppLog.Error("remote clear destroy failed: " + ex);
            }
            // The original is skipped even when the clear threw, so a failed clear does not fall
            // back to the game's take-back.
            return false;
        }
    }

    [HarmonyPatch(typeof(UIControlPanelStationStorage), "get_isLocal")]
    internal static class StationStorageIsLocalPatch
    {
        /// <summary>
        /// Only ever changes the result to true, and only inside a scope; outside one, the game's
        /// own value stands.
        /// </summary>
        [HarmonyPostfix]
        public static void Postfix(ref bool __result)
        {
            if (RemoteItemAccess.ForceLocal)
            {
                __result = true;
            }
        }
    }
}
