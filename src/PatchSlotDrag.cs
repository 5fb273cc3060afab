/*
 * Lets the player drag an item icon from one storage slot of a station onto another slot of the
 * same station, which exchanges the two slots. Postfixes on each row kind's _OnOpen attach a
 * SlotDragHandler to the row's item button. The handler shows a floating icon while dragging, then
 * on release resolves both the source and the drop target through Resolve. When both resolve to
 * the same station and to different indices, Swap exchanges the storage entries and remaps every
 * index that points at either slot, and Refresh closes the rows' pop menus. The handler's static
 * _dragging and _ghost fields are shared by all handlers, so only one drag is tracked at a time.
 */
namespace ControlPanelPlus;

using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Drag-and-drop exchange between two storage slots of the same station, on the station
/// window and the control panel alike. A drag only starts while the inhand slot is empty.
/// </summary>
public static class SlotDragSwap
{
    /// <summary>
    /// Requires both the master switch and the slot drag switch, and is off whenever
    /// PluginPresence.StationSlotSwapInstalled is true.
    /// </summary>
    public static bool FeatureEnabled => Cfg.Enabled.Value && Cfg.SlotDragEnabled.Value && !PluginPresence.StationSlotSwapInstalled;

    /// <summary>
    /// Accepts only stations with a positive id that are neither kind of collector and have a
    /// storage array. Resolve and Swap both call it, so once it passes, station.storage can be
    /// indexed.
    /// </summary>
    public static bool CanSwap(StationComponent station)
    {
        return station != null && station.id > 0 && !station.isCollector && !station.isVeinCollector && station.storage != null;
    }

    /// <summary>
    /// Reuses a handler already on the button rather than adding another, so opening the row again
    /// keeps a single handler. Setting stationRow and clearing panelRow tells the handler which row
    /// kind it serves.
    /// </summary>
    public static void Attach(UIStationStorage row)
    {
        if (row == null || row.itemButton == null)
        {
            return;
        }
        var handler = row.itemButton.gameObject.GetComponent<SlotDragHandler>();
        if (handler == null)
        {
            handler = row.itemButton.gameObject.AddComponent<SlotDragHandler>();
        }
        handler.stationRow = row;
        handler.panelRow = null;
    }

    /// <summary>
    /// Same as the station window overload, with the roles of panelRow and stationRow reversed.
    /// </summary>
    public static void Attach(UIControlPanelStationStorage row)
    {
        if (row == null || row.itemButton == null)
        {
            return;
        }
        var handler = row.itemButton.gameObject.GetComponent<SlotDragHandler>();
        if (handler == null)
        {
            handler = row.itemButton.gameObject.AddComponent<SlotDragHandler>();
        }
        handler.panelRow = row;
        handler.stationRow = null;
    }

    /// <summary>
    /// Walks up from the object to the nearest station window row, or else the nearest control
    /// panel row. A control panel row falls back to its master inspector's factory when it has none
    /// of its own. The outputs are reset first, so failure yields nulls and -1, though row stays
    /// set when the checks at the end fail. The result is true only with a factory, a station
    /// passing CanSwap, and an index inside storage; for example, index 5 with five storage entries
    /// fails.
    /// </summary>
    internal static bool Resolve(GameObject go, out PlanetFactory factory, out StationComponent station, out int index, out MonoBehaviour row)
    {
        factory = null;
        station = null;
        index = -1;
        row = null;
        if (go == null)
        {
            return false;
        }
        var sw = go.GetComponentInParent<UIStationStorage>();
        if (sw != null)
        {
            row = sw;
            factory = sw.stationWindow != null ? sw.stationWindow.factory : null;
            station = sw.station;
            index = sw.index;
        }
        else
        {
            var panel = go.GetComponentInParent<UIControlPanelStationStorage>();
            if (panel == null)
            {
                return false;
            }
            row = panel;
            factory = panel.factory;
            if (factory == null && panel.masterInspector != null)
            {
                factory = panel.masterInspector.factory;
            }
            station = panel.station;
            index = panel.index;
        }
        return factory != null && CanSwap(station) && index >= 0 && index < station.storage.Length;
    }

    /// <summary>
    /// Returns false and changes nothing when the factory or transport is missing, CanSwap fails,
    /// the indices are equal or out of range, or the station is not the pool entry at its own id.
    /// Otherwise it exchanges the slots, rewrites every reference to them, and refreshes the
    /// station.
    /// </summary>
    public static bool Swap(PlanetFactory factory, StationComponent station, int a, int b)
    {
        if (factory == null || factory.transport == null || !CanSwap(station))
        {
            return false;
        }
        var slots = station.storage;
        if (a == b || a < 0 || b < 0 || a >= slots.Length || b >= slots.Length)
        {
            return false;
        }
        var stationPool = factory.transport.stationPool;
        // Rejects a station object that is not the one registered under its id in this factory's
        // transport pool.
        if (stationPool == null || station.id >= stationPool.Length || stationPool[station.id] != station)
        {
            return false;
        }

        // The storage array serves as the lock object. The storage entries, priority locks, slot
        // storageIdx values and the station's own work orders are all changed under it.
        lock (slots)
        {
            var store = slots[a];
            slots[a] = slots[b];
            slots[b] = store;
            var priorityLocks = station.priorityLocks;
            // Priority locks are exchanged only when both indices fit inside that array; otherwise
            // they are left as they are.
            if (priorityLocks != null && a < priorityLocks.Length && b < priorityLocks.Length)
            {
                var lockRecord = priorityLocks[a];
                priorityLocks[a] = priorityLocks[b];
                priorityLocks[b] = lockRecord;
            }

            if (station.slots != null)
            {
                for (var i = 0; i < station.slots.Length; i++)
                {
                    // storageIdx is kept one above the storage index, so a value of 0 gives -1 and
                    // never matches a or b. With a=2 and b=4, a storageIdx of 3 (index 2) becomes
                    // 5.
                    var idx = station.slots[i].storageIdx - 1;
                    if (idx == a || idx == b)
                    {
                        station.slots[i].storageIdx = Map(idx, a, b) + 1;
                    }
                }
            }

            // Work orders owned by the dragged station itself.
            if (station.workDroneOrders != null)
            {
                for (var i = 0; i < station.workDroneOrders.Length; i++)
                {
                    // Only orders with a positive itemId are remapped; other entries are left
                    // unchanged.
                    if (station.workDroneOrders[i].itemId > 0)
                    {
                        station.workDroneOrders[i].thisIndex = Map(station.workDroneOrders[i].thisIndex, a, b);
                    }
                }
            }
            if (station.workShipOrders != null)
            {
                for (var i = 0; i < station.workShipOrders.Length; i++)
                {
                    if (station.workShipOrders[i].itemId > 0)
                    {
                        station.workShipOrders[i].thisIndex = Map(station.workShipOrders[i].thisIndex, a, b);
                    }
                }
            }
        }

        // Drone orders of other local stations that point at this station.
        for (var id = 1; id < factory.transport.stationCursor && id < stationPool.Length; id++)
        {
            var other = stationPool[id];
            // Skips empty pool entries, entries whose id does not match their position, and the
            // dragged station itself, whose own orders were already remapped under the lock.
            if (other == null || other.id != id || other == station || other.workDroneOrders == null)
            {
                continue;
            }
            for (var i = 0; i < other.workDroneOrders.Length; i++)
            {
                // Only the otherIndex of orders whose otherStationId is this station is remapped
                // through Map.
                if (other.workDroneOrders[i].otherStationId == station.id)
                {
                    other.workDroneOrders[i].otherIndex = Map(other.workDroneOrders[i].otherIndex, a, b);
                }
            }
        }
        var galactic = GameMain.data != null ? GameMain.data.galacticTransport : null;
        // Ship orders of other stations are found through the galactic pool keyed by gid. This
        // pass runs only when the station has a positive gid and the galactic pool exists.
        if (station.gid > 0 && galactic != null && galactic.stationPool != null)
        {
            var galacticPool = galactic.stationPool;
            for (var gid = 1; gid < galactic.stationCursor && gid < galacticPool.Length; gid++)
            {
                var other = galacticPool[gid];
                if (other == null || other.gid != gid || other == station || other.workShipOrders == null)
                {
                    continue;
                }
                for (var i = 0; i < other.workShipOrders.Length; i++)
                {
                    if (other.workShipOrders[i].otherStationGId == station.gid)
                    {
                        other.workShipOrders[i].otherIndex = Map(other.workShipOrders[i].otherIndex, a, b);
                    }
                }
            }
        }

        // These refresh calls come after all remapping, so they see the new slot order. The
        // galactic traffic refresh is skipped for stations without a gid.
        station.UpdateNeeds();
        factory.transport.RefreshStationTraffic(station.id);
        if (station.gid > 0 && galactic != null)
        {
            galactic.RefreshTraffic(station.gid);
        }
        CppLog.Debug($"slot drag swapped station={station.id} a={a} b={b}");
        return true;
    }

    /// <summary>
    /// Exchanges a and b and passes any other value through. With a=1 and b=3: 1 gives 3, 3 gives
    /// 1, and 2 stays 2.
    /// </summary>
    private static int Map(int slot, int a, int b)
    {
        if (slot == a)
        {
            return b;
        }
        if (slot == b)
        {
            return a;
        }
        return slot;
    }

    /// <summary>
    /// Both row kinds close their pop menu, and control panel rows also get OnDataChange. A null
    /// row or any other type does nothing.
    /// </summary>
    internal static void Refresh(MonoBehaviour row)
    {
        if (row is UIStationStorage sw)
        {
            sw.ClosePopMenu();
        }
        else if (row is UIControlPanelStationStorage panel)
        {
            panel.ClosePopMenu();
            panel.OnDataChange();
        }
    }
}

/// <summary>
/// Receives EventSystem drag callbacks on a slot's item button. Attach sets exactly one of
/// stationRow and panelRow.
/// </summary>
internal class SlotDragHandler : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
{
    public UIStationStorage stationRow;
    public UIControlPanelStationStorage panelRow;

    /// <summary>
    /// Shared by every handler: _dragging names the handler that started the current drag, so
    /// OnDrag and OnEndDrag on any other handler ignore the events.
    /// </summary>
    private static SlotDragHandler _dragging;
    private static GameObject _ghost;

    public void OnBeginDrag(PointerEventData e)
    {
        // Clears any ghost and drag owner left from an earlier drag before the checks, so each
        // early return below leaves no drag active.
        EndGhost();
        if (!SlotDragSwap.FeatureEnabled)
        {
            return;
        }
        // Only a left drag with an empty inhand slot starts a slot exchange.
        if (e == null || e.button != PointerEventData.InputButton.Left || GameMain.mainPlayer == null || GameMain.mainPlayer.inhandItemId != 0)
        {
            return;
        }
        if (!SlotDragSwap.Resolve(gameObject, out var factory, out var station, out var index, out _))
        {
            return;
        }
        // A source slot with no item (itemId of 0 or less) starts no drag.
        var itemId = station.storage[index].itemId;
        if (itemId <= 0)
        {
            return;
        }
        // Ownership is taken before the canvas lookup. If no root canvas is found the method
        // returns with no ghost, but OnEndDrag can still perform the swap.
        _dragging = this;

        var image = stationRow != null ? stationRow.itemImage : panelRow != null ? panelRow.itemImage : null;
        Canvas root = null;
        if (image != null && image.canvas != null)
        {
            root = image.canvas.rootCanvas;
        }
        if (root == null)
        {
            root = GetComponentInParent<Canvas>()?.rootCanvas;
        }
        if (root == null)
        {
            return;
        }
        _ghost = new GameObject("ControlPanelPlus-drag", typeof(RectTransform), typeof(CanvasGroup), typeof(Image));
        _ghost.layer = image != null ? image.gameObject.layer : root.gameObject.layer;
        _ghost.transform.SetParent(root.transform, false);
        _ghost.transform.SetAsLastSibling();
        var group = _ghost.GetComponent<CanvasGroup>();
        // The CanvasGroup stops the ghost from blocking raycasts, and its Image is not a raycast
        // target, so hits at the release point reach the slot underneath rather than the ghost.
        group.blocksRaycasts = false;
        var overlayCanvas = _ghost.AddComponent<Canvas>();
        // An own Canvas with override sorting, copying the image canvas's sorting layer when
        // available, at order 32000, draws the ghost above lower-ordered canvases.
        overlayCanvas.overrideSorting = true;
        if (image != null && image.canvas != null)
        {
            overlayCanvas.sortingLayerID = image.canvas.sortingLayerID;
        }
        overlayCanvas.sortingOrder = 32000;
        var ghostImage = _ghost.GetComponent<Image>();
        var proto = LDB.items.Select(itemId);
        ghostImage.sprite = proto != null ? proto.iconSprite : null;
        ghostImage.raycastTarget = false;
        ghostImage.color = new Color(1f, 1f, 1f, 0.85f);
        var rt = (RectTransform)_ghost.transform;
        var size = image != null ? image.rectTransform.rect.size : new Vector2(40f, 40f);
        // With no image, or an image width of 1 or less, the ghost falls back to 40 by 40.
        rt.sizeDelta = size.x > 1f ? size : new Vector2(40f, 40f);
        MoveGhost(e);
    }

    public void OnDrag(PointerEventData e)
    {
        if (_dragging == this)
        {
            MoveGhost(e);
        }
    }

    public void OnEndDrag(PointerEventData e)
    {
        // Only the handler that began the drag acts, and the ghost is removed before any early
        // return.
        if (_dragging != this)
        {
            return;
        }
        EndGhost();
        // The source is resolved again at drop time; a source that no longer resolves cancels the
        // drop.
        if (e == null || !SlotDragSwap.Resolve(gameObject, out var factory, out var station, out var fromIndex, out var fromRow))
        {
            return;
        }
        // Drop target: the raycast the EventSystem recorded for the pointer, falling back to
        // every hit under the release point.
        var found = SlotDragSwap.Resolve(e.pointerCurrentRaycast.gameObject, out _, out var toStation, out var toIndex, out var toRow);
        if (!found)
        {
            var es = EventSystem.current;
            if (es != null)
            {
                // Builds fresh pointer data at the release position and takes the first hit that
                // resolves to a slot.
                var data = new PointerEventData(es) { position = e.position };
                var hits = new List<RaycastResult>();
                es.RaycastAll(data, hits);
                for (var i = 0; i < hits.Count && !found; i++)
                {
                    found = SlotDragSwap.Resolve(hits[i].gameObject, out _, out toStation, out toIndex, out toRow);
                }
            }
        }
        if (!found)
        {
            return;
        }
        // Drops onto another station or onto the source slot itself are ignored; stations are
        // compared by reference.
        if (toStation != station || toIndex == fromIndex)
        {
            return;
        }
        // Exceptions are logged and not rethrown. The row refreshes and the click sound happen
        // only after Swap returns true.
        try
        {
            if (!SlotDragSwap.Swap(factory, station, fromIndex, toIndex))
            {
                return;
            }
            SlotDragSwap.Refresh(fromRow);
            SlotDragSwap.Refresh(toRow);
            VFAudio.Create("ui-click-0", null, Vector3.zero, true, 1, -1, -1L);
        }
        catch (System.Exception ex)
        {
            CppLog.Error("slot drag swap failed: " + ex);
        }
    }

    /// <summary>
    /// Converts the pointer's screen position into the ghost parent's local space. An overlay
    /// canvas needs a null camera, and any other render mode uses the root canvas's worldCamera. If
    /// the conversion fails, the ghost stays where it was.
    /// </summary>
    private static void MoveGhost(PointerEventData e)
    {
        if (_ghost == null)
        {
            return;
        }
        var parent = (RectTransform)_ghost.transform.parent;
        var ownerCanvas = parent.GetComponentInParent<Canvas>();
        var rootCanvas = ownerCanvas != null ? ownerCanvas.rootCanvas : null;
        var cam = rootCanvas != null && rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay ? rootCanvas.worldCamera : null;
        if (RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, e.position, cam, out var local))
        {
            _ghost.transform.localPosition = local;
        }
    }

    private static void EndGhost()
    {
        _dragging = null;
        if (_ghost != null)
        {
            Destroy(_ghost);
        }
        _ghost = null;
    }

    /// <summary>
    /// If the button is disabled mid-drag, the ghost is removed. A later OnEndDrag on this handler
    /// then sees it is not the owner and does nothing.
    /// </summary>
    private void OnDisable()
    {
        if (_dragging == this)
        {
            EndGhost();
        }
    }
}

[HarmonyPatch(typeof(UIStationStorage), "_OnOpen")]
internal static class StationWindowSlotDragPatch
{
    [HarmonyPostfix]
    public static void Postfix(UIStationStorage __instance)
    {
        // Runs after the game's _OnOpen. Any exception is logged here, so it does not propagate
        // into the game's open call.
        try
        {
            SlotDragSwap.Attach(__instance);
        }
        catch (System.Exception e)
        {
            CppLog.Error("attach station window slot drag failed: " + e);
        }
    }
}

[HarmonyPatch(typeof(UIControlPanelStationStorage), "_OnOpen")]
internal static class ControlPanelSlotDragPatch
{
    [HarmonyPostfix]
    public static void Postfix(UIControlPanelStationStorage __instance)
    {
        try
        {
            SlotDragSwap.Attach(__instance);
        }
        catch (System.Exception e)
        {
            CppLog.Error("attach control panel slot drag failed: " + e);
        }
    }
}
