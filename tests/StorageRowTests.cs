// Issue "Station storage rows": remote item transfer, remote clear, storage-mode shortcuts,
// slot drag-and-drop.
using System;
using BepInEx.Bootstrap;
using ControlPanelPlus;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;
using Button = UnityEngine.EventSystems.PointerEventData.InputButton;

public class StorageRowTests
{
    /// <summary>
    /// Selects the station first, so that storageUIs belong to that station's inspector.
    /// </summary>
    private static UIControlPanelStationStorage Row(Host host, StationComponent st, int index)
    {
        host.Select(st);
        return host.Window.stationInspector.storageUIs[index];
    }

    /// <summary>
    /// The remote setting is set before Open. The caller owns and disposes the returned host.
    /// </summary>
    private static Host Opened(bool remote)
    {
        Host host = new Host();
        Cfg.AllowRemoteItemTransfer.Value = remote;
        host.Open();
        return host;
    }

    /// <summary>
    /// A right click picks up all 200 iron ore, a left click puts them back into FarHub slot 0, and
    /// take-back moves the 200 into the package, leaving the slot at 0.
    /// </summary>
    private static void Transfer(Host host, UIControlPanelStationStorage row)
    {
        host.Click(row.itemButton, Button.Right);
        Assert.Equal((Host.IronOre, 200), (host.Data.mainPlayer.inhandItemId, host.Data.mainPlayer.inhandItemCount));
        host.Click(row.itemButton, Button.Left);
        Assert.Equal((0, 200), (host.Data.mainPlayer.inhandItemId, host.FarHub.storage[0].count));
        host.Click(row.takeBackButton);
        Assert.Equal((200, 0), (host.Data.mainPlayer.package.GetItemCount(Host.IronOre), host.FarHub.storage[0].count));
    }

    [Fact]
    public void ItemsMoveOnAnotherPlanetsStationWhileTheSettingIsOn()
    {
        using Host host = Opened(true);
        // A vein collector holding 50 copper ore is added on Far. SetFilter with the unchanged
        // filter re-runs it, so the new station appears.
        StationComponent collector = host.Far.factory.AddStation(Host.VeinModel, 1, veinCollector: true);
        host.Far.factory.transport.SetStationStorage(collector.id, 0, Host.CopperOre, 1000, ELogisticStorage.Supply, ELogisticStorage.None, null);
        collector.storage[0].count = 50;
        host.SetFilter(f => f);
        UIControlPanelStationStorage row = Row(host, host.FarHub, 0);
        Transfer(host, row);
        // The row must not be left marked local after the transfer.
        Assert.False(row.isLocal);
        host.Select(collector);
        // Clicking the collector's product icon picks up its 50 copper ore.
        host.Window.stationInspector.veinCollectorPanel.OnProductIconClick(0);
        Assert.Equal((Host.CopperOre, 50), (host.Data.mainPlayer.inhandItemId, host.Data.mainPlayer.inhandItemCount));
    }

    [Fact]
    public void TheGameRefusesRemoteTransfersWithTheSettingOffOrCheatEnablerInstalled()
    {
        using Host host = Opened(false);
        UIControlPanelStationStorage row = Row(host, host.FarHub, 0);
        // With the setting off, both clicks are refused.
        host.Click(row.itemButton, Button.Right);
        host.Click(row.takeBackButton);
        Cfg.AllowRemoteItemTransfer.Value = true;
        // Nulling the static _cheatEnabler field before registering the plugin entry, and again at
        // the end, keeps its value from carrying into this check or into later tests.
        AccessToolsReset("_cheatEnabler");
        Chainloader.PluginInfos[PluginPresence.CheatEnablerGuid] = new BepInEx.PluginInfo();
        host.Click(row.itemButton, Button.Right);
        Assert.Equal(0, host.Data.mainPlayer.inhandItemId);
        Assert.Equal(200, host.FarHub.storage[0].count);
        AccessToolsReset("_cheatEnabler");
    }

    /// <summary>
    /// Uses reflection to set a static field on PluginPresence to null.
    /// </summary>
    private static void AccessToolsReset(string field) => HarmonyLib.AccessTools.Field(typeof(PluginPresence), field).SetValue(null, null);

    [Fact]
    public void IsLocalIsNotForcedAfterTheGamesHandlerThrows()
    {
        using Host host = Opened(true);
        UIControlPanelStationStorage row = Row(host, host.FarHub, 0);
        // Slot index 9 makes the game's handler throw. ForceLocal must still be cleared
        // afterwards, and isLocal must not be left true.
        row.index = 9;
        Assert.Throws<IndexOutOfRangeException>(() => row.OnItemIconMouseDown(new PointerEventData(null)));
        Assert.False(RemoteItemAccess.ForceLocal);
        Assert.False(row.isLocal);
    }

    [Fact]
    public void RemoteClearEmptiesTheSlotAndReturnsNothing()
    {
        using Host host = Opened(true);
        // With destroy on, a remote take-back on FarHub wipes the slot and returns nothing. A
        // local take-back on Hub still returns all 500 and keeps the item.
        Cfg.DestroyReplacedItems.Value = true;
        host.Click(Row(host, host.FarHub, 0).takeBackButton);
        Assert.Equal((0, 0), (host.FarHub.storage[0].itemId, host.FarHub.storage[0].count));
        Assert.Equal(0, host.Data.mainPlayer.package.GetItemCount(Host.IronOre));
        host.Click(Row(host, host.Hub, 0).takeBackButton);
        Assert.Equal((Host.IronOre, 500), (host.Hub.storage[0].itemId, host.Data.mainPlayer.package.GetItemCount(Host.IronOre)));
    }

    [Fact]
    public void RemoteTakeBackReturnsTheItemsWithDestroyOff()
    {
        using Host host = Opened(true);
        // With destroy off, a remote take-back returns the 200 ore and keeps iron ore in the slot.
        host.Click(Row(host, host.FarHub, 0).takeBackButton);
        Assert.Equal((Host.IronOre, 200), (host.FarHub.storage[0].itemId, host.Data.mainPlayer.package.GetItemCount(Host.IronOre)));
    }

    [Fact]
    public void RightAndMiddleClickCycleOneSideOfTheSlot()
    {
        using Host host = Opened(false);
        UIControlPanelStationStorage row = Row(host, host.Hub, 0);
        host.Select(host.Hub);
        // Hub has been selected twice, yet its local button carries only one click handler.
        Assert.Single(row.localSdButton.gameObject.GetComponents<MonoBehaviour>(), b => b.GetType().Name == "StorageModeClickHandler");
        // Right clicks on the local side go from Supply to Demand and back to Supply, leaving the
        // remote side and max alone.
        host.Click(row.localSdButton, Button.Right);
        Assert.Equal((ELogisticStorage.Demand, ELogisticStorage.Supply, 1000), (host.Hub.storage[0].localLogic, host.Hub.storage[0].remoteLogic, host.Hub.storage[0].max));
        host.Click(row.localSdButton, Button.Right);
        Assert.Equal(ELogisticStorage.Supply, host.Hub.storage[0].localLogic);
        // Middle clicks on the remote side go from Supply to None and then to Demand.
        host.Click(row.remoteSdButton, Button.Middle);
        Assert.Equal(ELogisticStorage.None, host.Hub.storage[0].remoteLogic);
        host.Click(row.remoteSdButton, Button.Middle);
        Assert.Equal(ELogisticStorage.Demand, host.Hub.storage[0].remoteLogic);
        host.Click(host.Window.stationInspector.storageUIs[3].localSdButton, Button.Right);
        Assert.Equal(ELogisticStorage.None, host.Hub.storage[3].localLogic);
        // With the override set, a right click leaves localLogic unchanged.
        PluginPresence.UiTweaksPresenceOverride = true;
        host.Click(row.localSdButton, Button.Right);
        Assert.Equal(ELogisticStorage.Supply, host.Hub.storage[0].localLogic);
    }

    /// <summary>
    /// Opens the game's single station window on Home's factory for the given station.
    /// </summary>
    private static UIStationWindow StationWindow(Host host, StationComponent st)
    {
        UIStationWindow window = host.Ui.uiGame.stationWindow;
        window.factory = host.Home.factory;
        window.stationId = st.id;
        window._Open();
        return window;
    }

    private static void Drag(Component from, Component to) => EventSystem.current.Drag(from.gameObject, to.gameObject);

    [Fact]
    public void DraggingASlotOntoAnotherSwapsThemWithLocksBindingsAndOrders()
    {
        using Host host = Opened(false);
        StationComponent hub = host.Hub;
        hub.priorityLocks[0].priorityIndex = 4;
        hub.slots[0].storageIdx = 1;
        hub.slots[1].storageIdx = 3;
        // The drone order on Hub and the one on Mall point at Hub slot 0, and FarHub's ship order
        // points at Hub slot 1.
        hub.workDroneOrders[0] = new LocalLogisticOrder { itemId = Host.IronOre, thisIndex = 0, otherStationId = host.Mall.id, otherIndex = 0 };
        host.Mall.workDroneOrders[0] = new LocalLogisticOrder { itemId = Host.IronOre, thisIndex = 0, otherStationId = hub.id, otherIndex = 0 };
        host.FarHub.workShipOrders[0] = new RemoteLogisticOrder { itemId = Host.IronOre, thisIndex = 1, otherStationGId = hub.gid, otherIndex = 1 };
        UIControlPanelStationStorage row = Row(host, hub, 0);
        Drag(row.itemButton, host.Window.stationInspector.storageUIs[1].itemButton);
        // Dragging slot 0 onto slot 1 swaps the items and counts.
        Assert.Equal((Host.CopperOre, Host.IronOre, 500), (hub.storage[0].itemId, hub.storage[1].itemId, hub.storage[1].count));
        Assert.Equal((0, 4), (hub.priorityLocks[0].priorityIndex, hub.priorityLocks[1].priorityIndex));
        // storageIdx is one above the slot index here: 1 (slot 0) becomes 2 (slot 1), while 3 is
        // left untouched.
        Assert.Equal((2, 3), (hub.slots[0].storageIdx, hub.slots[1].storageIdx));
        // Every order that referenced a swapped slot now points at the other one, on all three
        // stations.
        Assert.Equal((1, 1, 0), (hub.workDroneOrders[0].thisIndex, host.Mall.workDroneOrders[0].otherIndex, host.FarHub.workShipOrders[0].otherIndex));
        Assert.Contains("[Audio] ui-click-0", host.Output);
        UIStationWindow window = StationWindow(host, hub);
        // Dragging in the game's station window swaps too, moving iron ore back into slot 0.
        Drag(window.storageUIs[1].itemButton, window.storageUIs[0].itemButton);
        Assert.Equal(Host.IronOre, hub.storage[0].itemId);
    }

    [Fact]
    public void NothingIsSwappedOutsideTheRules()
    {
        using Host host = Opened(false);
        UIControlPanelStationStorage[] rows = Row(host, host.Hub, 0).masterInspector.storageUIs;
        // Applies a condition, drags 0 onto 1, and checks that slot 0 still holds iron ore.
        void Unchanged(Action before)
        {
            before();
            Drag(rows[0].itemButton, rows[1].itemButton);
            Assert.Equal(Host.IronOre, host.Hub.storage[0].itemId);
        }
        // Holding an item in hand blocks the swap.
        Unchanged(() => host.Data.mainPlayer.inhandItemId = Host.Magnet);
        host.Data.mainPlayer.inhandItemId = 0;
        // Dropping a slot on itself, or dragging empty slot 3 onto 0, changes nothing.
        Drag(rows[0].itemButton, rows[0].itemButton);
        Drag(rows[3].itemButton, rows[0].itemButton);
        Assert.Equal(0, host.Hub.storage[3].itemId);
        Unchanged(() => Cfg.SlotDragEnabled.Value = false);
        Cfg.SlotDragEnabled.Value = true;
        Unchanged(() => PluginPresence.StationSlotSwapPresenceOverride = true);
        PluginPresence.StationSlotSwapPresenceOverride = false;
        UIStationWindow window = StationWindow(host, host.Hub);
        // rows belong to the inspector, which now shows Mall. A drag into the window showing Hub
        // must not cross stations.
        Row(host, host.Mall, 0);
        Drag(rows[0].itemButton, window.storageUIs[1].itemButton);
        Assert.Equal((Host.IronOre, Host.CopperOre), (host.Mall.storage[0].itemId, host.Hub.storage[1].itemId));
        // A collector station gets magnet in slot 0; window is the same station window, now opened
        // on it, and a drag there changes nothing.
        StationComponent orbit = host.Home.factory.AddStation(Host.PlsModel, 2, collector: true);
        host.Home.factory.transport.SetStationStorage(orbit.id, 0, Host.Magnet, 100, ELogisticStorage.Supply, ELogisticStorage.Supply, null);
        StationWindow(host, orbit);
        Drag(window.storageUIs[0].itemButton, window.storageUIs[1].itemButton);
        Assert.Equal(Host.Magnet, orbit.storage[0].itemId);
    }

    [Fact]
    public void TheGhostIconFollowsTheDragAndGoesWhenTheRowIsDisabled()
    {
        using Host host = Opened(false);
        UIControlPanelStationStorage row = Row(host, host.Hub, 0);
        // Beginning a drag creates a ghost under the UI root at the pointer's x. Dragging moves
        // it, and closing the window removes it.
        row.itemButton.GetComponent<IBeginDragHandler>().OnBeginDrag(new PointerEventData(EventSystem.current) { position = new Vector2(40f, 30f) });
        Transform ghost = host.Ui.transform.Find("ControlPanelPlus-drag");
        Assert.Equal(40f, ghost.localPosition.x);
        row.itemButton.GetComponent<IDragHandler>().OnDrag(new PointerEventData(EventSystem.current) { position = new Vector2(70f, 30f) });
        Assert.Equal(70f, ghost.localPosition.x);
        host.Window._Close();
        Assert.Null(host.Ui.transform.Find("ControlPanelPlus-drag"));
    }
}
