/*
 * Sets the control panel's item filter from item icons. Right-clicking a storage icon on a station
 * or advanced miner entry replaces the filter with that item. With Shift held, the click instead
 * queues the item, and the next Tick merges it into the filter snapshot from the previous Tick,
 * keeping at most five items. Handlers are kept per entry so the register and unregister postfixes
 * attach and detach the same delegates. A prefix on opening the panel finds an item under the
 * mouse (held item, button tip, replicator recipe, storage cell or production entry) and presets
 * the filter to it without refreshing.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;

namespace ControlPanelPlus
{
    public static class ItemFilterShortcuts
    {
        /// <summary>
        /// Delegates per attached entry, index-aligned with its storage slots, so Detach can remove
        /// exactly the instances Register added. An entry already present here is not attached a
        /// second time.
        /// </summary>
        private static readonly Dictionary<UIControlPanelObjectEntry, Action<int>[]> Handlers =
            new Dictionary<UIControlPanelObjectEntry, Action<int>[]>();

        /// <summary>
        /// These private game fields are read by reflection for the hover lookup. AccessTools.Field
        /// yields null when a field is not found, and each reader then returns 0.
        /// </summary>
        private static readonly FieldInfo GridStorageField =
            AccessTools.Field(typeof(UIStorageGrid), "storage");

        private static readonly FieldInfo GridMouseXField =
            AccessTools.Field(typeof(UIStorageGrid), "mouseOnX");

        private static readonly FieldInfo GridMouseYField =
            AccessTools.Field(typeof(UIStorageGrid), "mouseOnY");

        private static readonly FieldInfo ReplicatorRecipeArrayField =
            AccessTools.Field(typeof(UIReplicatorWindow), "recipeProtoArray");

        private static readonly FieldInfo ReplicatorMouseIndexField =
            AccessTools.Field(typeof(UIReplicatorWindow), "mouseRecipeIndex");

        /// <summary>
        /// Copy of the window's item filter, taken at the end of each Tick while the window is
        /// active. It is null when the window is closed or the filter is empty.
        /// </summary>
        private static int[] _lastSeenItems;
        /// <summary>
        /// Shift-click state: ScheduleAppend sets it and the next Tick consumes it. Tick clears the
        /// flag before applying, so one append is attempted at most once.
        /// </summary>
        private static bool _pendingAppend;
        private static int _pendingItem;
        private static int[] _pendingBase;

        public static void AttachStationEntry(UIControlPanelStationEntry entry)
        {
            if (entry == null || Handlers.ContainsKey(entry))
            {
                return;
            }

            // The five icons map to storage slots 0 to 4. A missing icon gives a null button,
            // which Register skips, but its slot still gets a handler.
            UIButton[] buttons =
            {
                ButtonOf(entry.storageItem0),
                ButtonOf(entry.storageItem1),
                ButtonOf(entry.storageItem2),
                ButtonOf(entry.storageItem3),
                ButtonOf(entry.storageItem4)
            };
            Register(entry, buttons, 5);
        }

        public static void AttachMinerEntry(UIControlPanelAdvancedMinerEntry entry)
        {
            if (entry == null || Handlers.ContainsKey(entry))
            {
                return;
            }

            // An advanced miner entry has one storage icon, mapped to slot 0.
            UIButton[] buttons = { ButtonOf(entry.storageItem) };
            Register(entry, buttons, 1);
        }

        private static UIButton ButtonOf(UIControlPanelStorageItem item)
        {
            return item == null ? null : item.itemButton;
        }

        private static void Register(UIControlPanelObjectEntry entry, UIButton[] buttons, int slots)
        {
            // Each delegate captures its own copy of the index. Capturing the for variable
            // directly would make every handler see the final value after the loop ends.
            Action<int>[] handlers = new Action<int>[slots];
            for (int i = 0; i < slots; i++)
            {
                int slot = i;
                // The int passed by onRightClick is ignored; the slot comes from the captured
                // copy.
                handlers[i] = delegate(int _) { OnIconRightClick(entry, slot); };
                if (buttons[i] != null)
                {
                    buttons[i].onRightClick += handlers[i];
                }
            }
            Handlers[entry] = handlers;
        }

        public static void Detach(UIControlPanelObjectEntry entry)
        {
            Action<int>[] handlers;
            if (entry == null || !Handlers.TryGetValue(entry, out handlers))
            {
                return;
            }

            // Buttons are read from the entry again at detach time. Handler i was added to button
            // i, so removal pairs them by index and stops at the shorter array.
            UIButton[] buttons = null;
            UIControlPanelStationEntry stationEntry = entry as UIControlPanelStationEntry;
            if (stationEntry != null)
            {
                buttons = new[]
                {
                    ButtonOf(stationEntry.storageItem0),
                    ButtonOf(stationEntry.storageItem1),
                    ButtonOf(stationEntry.storageItem2),
                    ButtonOf(stationEntry.storageItem3),
                    ButtonOf(stationEntry.storageItem4)
                };
            }
            else
            {
                UIControlPanelAdvancedMinerEntry minerEntry = entry as UIControlPanelAdvancedMinerEntry;
                if (minerEntry != null)
                {
                    buttons = new[] { ButtonOf(minerEntry.storageItem) };
                }
            }

            if (buttons != null)
            {
                for (int i = 0; i < buttons.Length && i < handlers.Length; i++)
                {
                    if (buttons[i] != null)
                    {
                        buttons[i].onRightClick -= handlers[i];
                    }
                }
            }
            // The entry is dropped even when it matched neither subtype, so a later register
            // attaches afresh.
            Handlers.Remove(entry);
        }

        /// <summary>
        /// A plain right-click replaces the filter and refreshes at once, while Shift defers an
        /// append to Tick. An empty slot (item id 0 or less), a disabled plugin or a closed window
        /// does nothing. Exceptions are logged instead of escaping the UI event.
        /// </summary>
        private static void OnIconRightClick(UIControlPanelObjectEntry entry, int slot)
        {
            if (!Cfg.Enabled.Value)
            {
                return;
            }

            try
            {
                int itemId = ItemIdOf(entry, slot);
                if (itemId <= 0)
                {
                    return;
                }
                UIControlPanelWindow window = NativeUi.CurrentWindow();
                if (window == null || !window.active)
                {
                    return;
                }
                if (VFInput.shift)
                {
                    ScheduleAppend(itemId);
                }
                else
                {
                    SetSingleItem(window, itemId, true);
                }
            }
            catch (Exception ex)
            {
                CppLog.Error("right-click item filter failed: " + ex);
            }
        }

        /// <summary>
        /// Reads the item id from the station behind the entry. A missing station or storage, or a
        /// slot outside the storage array, yields 0, which callers treat as no item.
        /// </summary>
        private static int ItemIdOf(UIControlPanelObjectEntry entry, int slot)
        {
            StationComponent station = null;
            UIControlPanelStationEntry stationEntry = entry as UIControlPanelStationEntry;
            if (stationEntry != null)
            {
                station = stationEntry.station;
            }
            else
            {
                UIControlPanelAdvancedMinerEntry minerEntry = entry as UIControlPanelAdvancedMinerEntry;
                if (minerEntry != null)
                {
                    station = minerEntry.station;
                }
            }

            if (station == null || station.storage == null)
            {
                return 0;
            }
            if (slot < 0 || slot >= station.storage.Length)
            {
                return 0;
            }
            return station.storage[slot].itemId;
        }

        /// <summary>
        /// The base is the snapshot from the last Tick, not the filter at this moment, so any
        /// filter change between this click and the next Tick is ignored by the merge.
        /// </summary>
        private static void ScheduleAppend(int itemId)
        {
            _pendingBase = CopyItems(_lastSeenItems);
            _pendingItem = itemId;
            _pendingAppend = true;
        }

        /// <summary>
        /// Applies a pending append against the earlier snapshot, then re-snapshots the current
        /// filter. An append queued while the window is inactive at this point is dropped.
        /// </summary>
        public static void Tick()
        {
            UIControlPanelWindow window = NativeUi.CurrentWindow();
            if (_pendingAppend)
            {
                _pendingAppend = false;
                if (window != null && window.active)
                {
                    ApplyUnion(window, _pendingBase, _pendingItem);
                }
                _pendingBase = null;
            }
            _lastSeenItems = (window != null && window.active)
                ? CopyItems(window.filter.itemsFilter)
                : null;
        }

        /// <summary>
        /// Drops the pending append and the snapshot, so the next append starts from an empty base.
        /// </summary>
        public static void Reset()
        {
            _pendingAppend = false;
            _pendingBase = null;
            _lastSeenItems = null;
        }

        /// <summary>
        /// Both null and empty input give null, so to ApplyUnion an empty filter and no filter look
        /// the same.
        /// </summary>
        private static int[] CopyItems(int[] items)
        {
            if (items == null || items.Length == 0)
            {
                return null;
            }
            int[] copy = new int[items.Length];
            Array.Copy(items, copy, items.Length);
            return copy;
        }

        /// <summary>
        /// Merges itemId into the base, keeping order and skipping duplicates. Over five items, the
        /// oldest are removed from the front. Example: base [1,2,3,4,5] plus 6 gives [1,2,3,4,5,6],
        /// which is trimmed to [2,3,4,5,6]. Base [1,2] plus 2 stays [1,2].
        /// </summary>
        private static void ApplyUnion(UIControlPanelWindow window, int[] baseItems, int itemId)
        {
            List<int> items = baseItems != null ? new List<int>(baseItems) : new List<int>();
            if (!items.Contains(itemId))
            {
                items.Add(itemId);
            }
            while (items.Count > 5)
            {
                items.RemoveAt(0);
            }
            // The filter is read into a local, changed and then assigned back to window.filter
            // rather than edited through the property.
            ControlPanelFilter filter = window.filter;
            filter.itemsFilter = items.Count > 0 ? items.ToArray() : null;
            window.filter = filter;
            Refresh(window);
            _lastSeenItems = CopyItems(window.filter.itemsFilter);
            CppLog.Info("item filter appended: " + string.Join(",", items.ConvertAll(i => i.ToString()).ToArray()));
        }

        /// <summary>
        /// Replaces the filter with itemId alone. If the filter is already exactly that one item,
        /// it returns before any assignment, refresh or log. With refresh false, or an inactive
        /// window, only the filter value is stored. The snapshot is updated in every case that
        /// reaches the end.
        /// </summary>
        public static void SetSingleItem(UIControlPanelWindow window, int itemId, bool refresh)
        {
            if (window == null || itemId <= 0)
            {
                return;
            }
            int[] current = window.filter.itemsFilter;
            if (current != null && current.Length == 1 && current[0] == itemId)
            {
                return;
            }
            ControlPanelFilter filter = window.filter;
            filter.itemsFilter = new[] { itemId };
            window.filter = filter;
            if (refresh && window.active)
            {
                Refresh(window);
                CppLog.Info("item filter set by right click: " + itemId);
            }
            _lastSeenItems = CopyItems(window.filter.itemsFilter);
        }

        /// <summary>
        /// Used by the open prefix while the window is still inactive, so no refresh is attempted.
        /// </summary>
        public static void SetSingleItemForOpen(UIControlPanelWindow window, int itemId)
        {
            SetSingleItem(window, itemId, false);
        }

        /// <summary>
        /// Redraws the filter panel if there is one, recomputes the matching results, then
        /// recomputes entry visibility from them. A failure is logged and not rethrown to the
        /// caller.
        /// </summary>
        private static void Refresh(UIControlPanelWindow window)
        {
            try
            {
                UIControlPanelFilterPanel panel = window.filterPanel;
                if (panel != null)
                {
                    panel.RefreshFilterUI();
                }
                window.DetermineFilterResults();
                window.DetermineEntryVisible();
            }
            catch (Exception ex)
            {
                CppLog.Error("filter refresh failed: " + ex);
            }
        }

        /// <summary>
        /// An item held by the player wins. Otherwise each UI raycast hit is checked in result
        /// order for a parent tipped button, replicator window, storage grid or production entry. A
        /// replicator, grid or product match ends the search even when its lookup returns 0.
        /// Returns 0 if nothing matches or the lookup throws.
        /// </summary>
        public static int ItemIdHintUnderMouse()
        {
            try
            {
                Player player = GameMain.data != null ? GameMain.data.mainPlayer : null;
                if (player != null && player.inhandItemId > 0)
                {
                    return player.inhandItemId;
                }

                EventSystem eventSystem = EventSystem.current;
                if (eventSystem == null)
                {
                    return 0;
                }
                // A synthetic pointer event at the mouse position is used so RaycastAll can list
                // every UI object under the cursor.
                PointerEventData ped = new PointerEventData(eventSystem);
                ped.position = Input.mousePosition;
                List<RaycastResult> results = new List<RaycastResult>();
                eventSystem.RaycastAll(ped, results);
                for (int i = 0; i < results.Count; i++)
                {
                    GameObject go = results[i].gameObject;
                    if (go == null)
                    {
                        continue;
                    }

                    UIButton button = go.GetComponentInParent<UIButton>();
                    if (button != null && button.tips.itemId > 0)
                    {
                        return button.tips.itemId;
                    }

                    UIReplicatorWindow replicator = go.GetComponentInParent<UIReplicatorWindow>();
                    if (replicator != null)
                    {
                        return ReplicatorItem(replicator);
                    }

                    UIStorageGrid grid = go.GetComponentInParent<UIStorageGrid>();
                    if (grid != null)
                    {
                        return StorageGridItem(grid);
                    }

                    UIProductEntry product = go.GetComponentInParent<UIProductEntry>();
                    if (product != null)
                    {
                        return ProductItem(product);
                    }
                }
            }
            catch (Exception ex)
            {
                CppLog.Debug("hover item lookup failed: " + ex.Message);
            }
            return 0;
        }

        /// <summary>
        /// Takes the hovered recipe index from the replicator and returns the first result item of
        /// that recipe. A negative index, an out-of-range index or a recipe with no results gives
        /// 0.
        /// </summary>
        private static int ReplicatorItem(UIReplicatorWindow replicator)
        {
            if (ReplicatorMouseIndexField == null || ReplicatorRecipeArrayField == null)
            {
                return 0;
            }
            int mouseIndex = (int)ReplicatorMouseIndexField.GetValue(replicator);
            if (mouseIndex < 0)
            {
                return 0;
            }
            RecipeProto[] recipes = ReplicatorRecipeArrayField.GetValue(replicator) as RecipeProto[];
            if (recipes == null || mouseIndex >= recipes.Length)
            {
                return 0;
            }
            RecipeProto recipe = recipes[mouseIndex];
            if (recipe == null || recipe.Results == null || recipe.Results.Length == 0)
            {
                return 0;
            }
            return recipe.Results[0];
        }

        /// <summary>
        /// Turns the hovered cell into a row-major index. Example: with colCount 10, cell x=3, y=2
        /// gives 3 + 2 * 10 = 23, which must lie inside storage.grids.
        /// </summary>
        private static int StorageGridItem(UIStorageGrid grid)
        {
            if (GridStorageField == null || GridMouseXField == null || GridMouseYField == null)
            {
                return 0;
            }
            StorageComponent storage = GridStorageField.GetValue(grid) as StorageComponent;
            if (storage == null || storage.grids == null)
            {
                return 0;
            }
            int mx = (int)GridMouseXField.GetValue(grid);
            int my = (int)GridMouseYField.GetValue(grid);
            if (mx < 0 || my < 0)
            {
                return 0;
            }
            int index = mx + my * grid.colCount;
            if (index < 0 || index >= storage.grids.Length)
            {
                return 0;
            }
            return storage.grids[index].itemId;
        }

        /// <summary>
        /// Only entries in a production stat window on its production tab count; other tabs return
        /// 0.
        /// </summary>
        private static int ProductItem(UIProductEntry product)
        {
            if (product.productionStatWindow == null || !product.productionStatWindow.isProductionTab)
            {
                return 0;
            }
            if (product.entryData == null)
            {
                return 0;
            }
            return product.entryData.itemId;
        }
    }

    /// <summary>
    /// Before the game opens the control panel, this presets the filter to the hovered item. It
    /// acts only when the window exists and is not yet active, so the filter of an open panel is
    /// left alone.
    /// </summary>
    [HarmonyPatch(typeof(UIGame), "OpenControlPanelWindow")]
    internal static class AutoFilterOnOpenPatch
    {
        [HarmonyPrefix]
        public static void Prefix(UIGame __instance)
        {
            if (!Cfg.Enabled.Value)
            {
                return;
            }
            try
            {
                UIControlPanelWindow window = __instance.controlPanelWindow;
                if (window == null || window.active)
                {
                    return;
                }
                int itemId = ItemFilterShortcuts.ItemIdHintUnderMouse();
                if (itemId > 0)
                {
                    ItemFilterShortcuts.SetSingleItemForOpen(window, itemId);
                }
            }
            catch (Exception ex)
            {
                CppLog.Error("auto item filter on open failed: " + ex);
            }
        }
    }

    [HarmonyPatch(typeof(UIControlPanelStationEntry))]
    internal static class StationEntryFilterPatch
    {
        /// <summary>
        /// Attaches on the entry's register event and detaches on unregister, so handlers are
        /// present only while the entry is registered. Attach errors are logged; the detach call is
        /// not wrapped.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch("_OnRegEvent")]
        public static void OnRegEvent(UIControlPanelStationEntry __instance)
        {
            try
            {
                ItemFilterShortcuts.AttachStationEntry(__instance);
            }
            catch (Exception ex)
            {
                CppLog.Error("attach station right-click filter failed: " + ex);
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch("_OnUnregEvent")]
        public static void OnUnregEvent(UIControlPanelStationEntry __instance)
        {
            ItemFilterShortcuts.Detach(__instance);
        }
    }

    [HarmonyPatch(typeof(UIControlPanelAdvancedMinerEntry))]
    internal static class MinerEntryFilterPatch
    {
        /// <summary>
        /// Same pairing as the station entry patch, applied to advanced miner entries with a single
        /// slot.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch("_OnRegEvent")]
        public static void OnRegEvent(UIControlPanelAdvancedMinerEntry __instance)
        {
            try
            {
                ItemFilterShortcuts.AttachMinerEntry(__instance);
            }
            catch (Exception ex)
            {
                CppLog.Error("attach miner right-click filter failed: " + ex);
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch("_OnUnregEvent")]
        public static void OnUnregEvent(UIControlPanelAdvancedMinerEntry __instance)
        {
            ItemFilterShortcuts.Detach(__instance);
        }
    }
}
