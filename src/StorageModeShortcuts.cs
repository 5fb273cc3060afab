/*
 * Adds right- and middle-click shortcuts to the local and remote storage-mode buttons of control
 * panel station storage rows. A Harmony postfix on the row's _OnOpen puts a
 * StorageModeClickHandler component on each button, which records its row and side. A click on
 * either button goes to Apply, which cycles that side's mode and writes it back through the planet
 * transport's SetStationStorage. Handlers are attached, and clicks acted on, only while
 * Cfg.Enabled is true and PluginPresence.UiTweaksInstalled is false. WindowAccess reads and edits
 * the control panel window's private result lists by reflection, keeping results, entries and
 * positions aligned.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ControlPanelPlus
{
    public static class StorageModeShortcuts
    {
        /// <summary>
        /// Read again on each click and in Apply, so a config change takes effect on handlers that
        /// are already attached.
        /// </summary>
        public static bool FeatureEnabled => Cfg.Enabled.Value && !PluginPresence.UiTweaksInstalled;

        public static void EnsureHandlers(UIControlPanelStationStorage row)
        {
            if (row == null || !FeatureEnabled) return;
            Attach(row.localSdButton, row, false);
            Attach(row.remoteSdButton, row, true);
        }

        public static bool HandlersAttached(UIControlPanelStationStorage row)
        {
            if (row == null) return false;
            // A missing button counts as having no handler, so this is true only when both buttons
            // exist and both carry one.
            return HasHandler(row.localSdButton) && HasHandler(row.remoteSdButton);
        }

        public static void DetachHandlers(UIControlPanelStationStorage row)
        {
            if (row == null) return;
            Detach(row.localSdButton);
            Detach(row.remoteSdButton);
        }

        private static void Attach(Button button, UIControlPanelStationStorage row, bool remote)
        {
            if (button == null) return;
            // An existing handler is reused, so repeated _OnOpen calls refresh its row and side
            // instead of stacking components.
            var handler = button.gameObject.GetComponent<StorageModeClickHandler>();
            if (handler == null) handler = button.gameObject.AddComponent<StorageModeClickHandler>();
            handler.row = row;
            handler.remote = remote;
        }

        private static void Detach(Button button)
        {
            if (button == null) return;
            var handler = button.gameObject.GetComponent<StorageModeClickHandler>();
            // DestroyImmediate removes the component at once, so HasHandler reports false right
            // after, rather than at the end of the frame.
            if (handler != null) UnityEngine.Object.DestroyImmediate(handler);
        }

        private static bool HasHandler(Button button)
            => button != null && button.gameObject.GetComponent<StorageModeClickHandler>() != null;

        /// <summary>
        /// Option 0 sends any mode to None and None to Demand; option 1 sends any mode to Supply
        /// and Supply to Demand. For example, Demand with option 1 gives Supply, Supply with option
        /// 1 gives Demand, and Supply with option 0 gives None.
        /// </summary>
        private static ELogisticStorage Cycle(ELogisticStorage current, int option)
        {
            if (option == 0)
                return current != ELogisticStorage.None ? ELogisticStorage.None : ELogisticStorage.Demand;
            return current != ELogisticStorage.Supply ? ELogisticStorage.Supply : ELogisticStorage.Demand;
        }

        public static void Apply(UIControlPanelStationStorage row, bool remote, int option)
        {
            if (row == null || !FeatureEnabled) return;
            if (!row.isStationDataValid) return;

            try
            {
                var station = row.station;
                int index = row.index;
                if (station == null || station.storage == null) return;
                if (index < 0 || index >= station.storage.Length) return;

                var store = station.storage[index];
                // Empty slots and item ids missing from the item table are left alone.
                if (store.itemId <= 0) return;
                if (LDB.items.Select(store.itemId) == null) return;

                PlanetTransport transport = null;
                if (row.factory != null) transport = row.factory.transport;
                // Falls back to the master inspector's transport when the row's factory or its
                // transport is null; with neither, nothing is written.
                if (transport == null && row.masterInspector != null) transport = row.masterInspector.transport;
                if (transport == null) return;

                // Only the clicked side is cycled; the other side's mode, the item id and the max
                // are passed back as they were read.
                var localLogic = store.localLogic;
                var remoteLogic = store.remoteLogic;
                if (remote) remoteLogic = Cycle(remoteLogic, option);
                else localLogic = Cycle(localLogic, option);

                transport.SetStationStorage(station.id, index, store.itemId, store.max, localLogic, remoteLogic, GameMain.mainPlayer);
                CppLog.Debug(string.Format("storage mode shortcut remote={0} option={1} -> local={2} remote={3}", remote, option, localLogic, remoteLogic));
            }
            catch (Exception ex)
            {
                CppLog.Error("storage mode shortcut failed: " + ex);
            }
        }
    }

    internal class StorageModeClickHandler : MonoBehaviour, IPointerClickHandler, IEventSystemHandler
    {
        public UIControlPanelStationStorage row;
        public bool remote;

        public void OnPointerClick(PointerEventData eventData)
        {
            if (eventData == null || row == null) return;
            if (!StorageModeShortcuts.FeatureEnabled) return;

            // Right click maps to option 1 and middle click to option 0; left clicks are ignored
            // here.
            if (eventData.button == PointerEventData.InputButton.Right)
            {
                StorageModeShortcuts.Apply(row, remote, 1);
                return;
            }
            if (eventData.button == PointerEventData.InputButton.Middle)
                StorageModeShortcuts.Apply(row, remote, 0);
        }
    }

    [HarmonyPatch(typeof(UIControlPanelStationStorage), "_OnOpen")]
    internal static class StationStorageModeShortcutPatch
    {
        [HarmonyPostfix]
        public static void Postfix(UIControlPanelStationStorage __instance)
        {
            // Keeps an attach failure from propagating into the game's _OnOpen.
            try
            {
                StorageModeShortcuts.EnsureHandlers(__instance);
            }
            catch (Exception ex)
            {
                CppLog.Error("attach storage mode shortcut failed: " + ex);
            }
        }
    }

    internal static class WindowAccess
    {
        /// <summary>
        /// Fields are looked up once; a field that is not found stays null, which each accessor
        /// checks before use.
        /// </summary>
        private static readonly FieldInfo ResultsField = AccessTools.Field(typeof(UIControlPanelWindow), "results");
        private static readonly FieldInfo PositionsField = AccessTools.Field(typeof(UIControlPanelWindow), "resultPositions");
        private static readonly FieldInfo EntriesField = AccessTools.Field(typeof(UIControlPanelWindow), "resultEntries");
        private static readonly FieldInfo NeedVisibleField = AccessTools.Field(typeof(UIControlPanelWindow), "needDetermineEntryVisible");

        public static List<ControlPanelTarget> Results(UIControlPanelWindow w)
            => ResultsField != null && w != null ? ResultsField.GetValue(w) as List<ControlPanelTarget> : null;

        public static List<int> Positions(UIControlPanelWindow w)
            => PositionsField != null && w != null ? PositionsField.GetValue(w) as List<int> : null;

        public static List<UIControlPanelObjectEntry> Entries(UIControlPanelWindow w)
            => EntriesField != null && w != null ? EntriesField.GetValue(w) as List<UIControlPanelObjectEntry> : null;

        public static void MarkEntryVisibleDirty(UIControlPanelWindow w)
        {
            if (w == null || NeedVisibleField == null) return;
            NeedVisibleField.SetValue(w, true);
        }

        /// <summary>
        /// positions must have an entry past the last result, since each result spans positions[i]
        /// to positions[i + 1].
        /// </summary>
        public static void RemoveResultAt(UIControlPanelWindow w, int index)
        {
            var results = Results(w);
            var positions = Positions(w);
            var entries = Entries(w);
            if (results == null || positions == null || entries == null) return;
            if (index < 0 || index >= results.Count) return;

            int length = positions[index + 1] - positions[index];
            results.RemoveAt(index);
            entries.RemoveAt(index);
            positions.RemoveAt(index);
            // Later offsets move up by the removed span. For example, positions [0, 3, 5, 9] with
            // index 1 removed gives length 2, then [0, 5, 9], then [0, 3, 7].
            for (int i = index; i < positions.Count; i++) positions[i] -= length;
        }
    }
}
