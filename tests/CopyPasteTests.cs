// Issue "Station and dispenser copy/paste, multi-select and batch paste".
using ControlPanelPlus;
using UnityEngine;
using Xunit;

/// <summary>
/// Exercises station and dispenser copy/paste the way a player does it: each test builds a fresh
/// Host with the control panel open, picks rows by clicking their select buttons, and copies with
/// the Comma key and pastes with the Period key. Holding Control or Shift while clicking builds a
/// multi-selection, and holding Shift while pasting runs a batch paste. Results are read from the
/// station and dispenser components, from the static clipboard and multi-selection count on
/// StationCopyPaste, and from the last tip line the plugin writes to the captured console. Cfg
/// switches are set directly before a paste so each gate can be seen to take effect.
/// </summary>
public class CopyPasteTests
{
    /// <summary>
    /// The copy key acts on the current selection, so the source row is clicked first; with no row
    /// selected, copying only reports a tip (see CopyWithNothingSelectedAsksForAStation).
    /// </summary>
    private static void Copy(Host host, StationComponent from)
    {
        host.Select(from);
        host.Press(KeyCode.Comma);
    }

    /// <summary>
    /// The target is picked with a plain click, which clears any multi-selection (see
    /// ShiftClickSelectsTheStationsInRangeAndAPlainClickClears), so the paste goes to that one
    /// station only.
    /// </summary>
    private static void CopyPaste(Host host, StationComponent from, StationComponent to)
    {
        Copy(host, from);
        host.Select(to);
        host.Press(KeyCode.Period);
    }

    /// <summary>
    /// Host.Open runs a frame after opening, so the result rows exist before any Select looks them
    /// up by index.
    /// </summary>
    private static Host Opened()
    {
        Host host = new Host();
        host.Open();
        return host;
    }

    [Fact]
    public void CopyCapturesSlotsSettingsPriorityNameAndPartners()
    {
        using Host host = Opened();
        // One Hub-to-FarHub route makes the snapshot record a single point-to-point partner, which
        // the tip shows as p2pPartners=1.
        host.Data.galacticTransport.station2stationRoutes.Add(host.Data.galacticTransport.CalculateStation2StationKey(host.Hub.gid, host.FarHub.gid));
        // The lock's priorityIndex of 2 is what must land in snap.priorityIndex[0]; lockTick is
        // not checked.
        host.Hub.priorityLocks[0] = new StationPriorityLock { priorityIndex = 2, lockTick = 7 };
        host.Hub.remoteGroupMask = 6;
        Copy(host, host.Hub);
        Assert.Equal("Copied: Interstellar Station slots=2 name=\"Hub\" routePriority=Ignore group=6 p2pPartners=1", host.LastTip);
        StationSnapshot snap = StationCopyPaste.Clipboard;
        // The snapshot keeps all five of the Hub's slots, empty ones as item 0, while the tip's
        // slots=2 counts only the filled ones.
        Assert.Equal(new[] { Host.IronOre, Host.CopperOre, 0, 0, 0 }, System.Array.ConvertAll(snap.slots, s => s.itemId));
        Assert.Equal(ELogisticStorage.Demand, snap.slots[1].localLogic);
        Assert.Equal(new[] { host.FarHub.gid }, snap.p2pPartners);
        Assert.Equal(2, snap.priorityIndex[0]);
        // No energy value is set in this test, so this checks the value the Hub was built with.
        Assert.Equal(500000, snap.workEnergyPerTick);
    }

    [Fact]
    public void CopyWithNothingSelectedAsksForAStation()
    {
        using Host host = Opened();
        host.Press(KeyCode.Comma);
        Assert.Equal("Select a station on the left before copying", host.LastTip);
        // A failed copy leaves the clipboard empty, so a later paste would report the empty
        // clipboard.
        Assert.False(StationCopyPaste.HasClipboard);
    }

    [Fact]
    public void PasteWritesSlotsSettingsAndNameButSkipsAConflictingSlot()
    {
        using Host host = Opened();
        // Mall slot 0 holds iron ore like the Hub's, so it is updated; Mall slot 1 holds iron
        // ingot where the Hub has copper ore, so without ForcePaste that slot is skipped, giving
        // "1 slot updates, 1 skipped".
        host.Hub.tripRangeDrones = 0.3;
        host.Hub.priorityLocks[0] = new StationPriorityLock { priorityIndex = 3, lockTick = 1 };
        CopyPaste(host, host.Hub, host.Mall);
        Assert.Equal("Pasted to 1 station(s) (1 slot updates, 1 skipped (item conflict; enable StationCopy/ForcePaste to overwrite))", host.LastTip);
        // The updated slot takes the Hub's Supply logic but keeps the Mall's own count of 20; a
        // plain paste moves no items.
        Assert.Equal((Host.IronOre, 20, ELogisticStorage.Supply), (host.Mall.storage[0].itemId, host.Mall.storage[0].count, host.Mall.storage[0].localLogic));
        Assert.Equal((Host.IronIngot, 40), (host.Mall.storage[1].itemId, host.Mall.storage[1].count));
        Assert.Equal(0.3, host.Mall.tripRangeDrones);
        Assert.Equal(3, host.Mall.priorityLocks[0].priorityIndex);
        // The pasted name is stored as extra info on the target's entity, so the Mall now reads
        // "Hub".
        Assert.Equal("Hub", host.Home.factory.ReadExtraInfoOnEntity(host.Mall.entityId));
        // A single paste triggers one route refresh.
        Assert.Equal(1, host.Data.galacticTransport.refreshCount);
    }

    [Fact]
    public void ForcePasteKeepsOrdersAndReturnsOrDestroysTheItems()
    {
        using Host host = Opened();
        // With ForcePaste on, the conflicting Mall slot 1 is replaced by the Hub's copper ore
        // instead of being skipped.
        Cfg.ForcePaste.Value = true;
        host.Mall.storage[1].localOrder = 9;
        CopyPaste(host, host.Hub, host.Mall);
        // The replaced slot takes the new item but keeps its localOrder of 9.
        Assert.Equal((Host.CopperOre, 9), (host.Mall.storage[1].itemId, host.Mall.storage[1].localOrder));
        // The 40 iron ingots from the replaced slot go back into the player's package.
        Assert.Equal(40, host.Data.mainPlayer.package.GetItemCount(Host.IronIngot));
        Assert.EndsWith(", 1 item conflict(s) overwritten)", host.LastTip);
        // With DestroyReplacedItems also on, pasting back from Mall to Hub must add no copper ore
        // to the package.
        Cfg.DestroyReplacedItems.Value = true;
        CopyPaste(host, host.Mall, host.Hub);
        Assert.Equal(0, host.Data.mainPlayer.package.GetItemCount(Host.CopperOre));
    }

    [Fact]
    public void EveryGateLeavesItsPartAlone()
    {
        using Host host = Opened();
        // The source is a planetary station with Magnet in slots 0 to 2; the target is an empty
        // planetary station with four slots.
        StationComponent copy = host.Station(host.Home, Host.PlsModel, false, "Copy", (Host.Magnet, 0, ELogisticStorage.Supply), (Host.Magnet, 0, ELogisticStorage.Demand), (Host.Magnet, 0, ELogisticStorage.Supply));
        copy.tripRangeDrones = 0.7;
        copy.pilerCount = 4;
        StationComponent target = host.Station(host.Home, Host.PlsModel, false, null);
        // An identity filter change reruns result building so the newly added stations get rows to
        // click.
        host.SetFilter(f => f);
        // Slot switch 1 off leaves target slot 1 empty, so the slots read Magnet, 0, Magnet, 0;
        // slot 3 has nothing in the source.
        Cfg.SlotSwitches[1].Value = false;
        Cfg.SetTripDrones.Value = false;
        Cfg.EnablePriority.Value = false;
        CopyPaste(host, copy, target);
        Assert.Equal(new[] { Host.Magnet, 0, Host.Magnet, 0 }, System.Array.ConvertAll(target.storage, s => s.itemId));
        // SetTripDrones off keeps the target's default drone range of 1.0, while pilerCount 4
        // still comes across.
        Assert.Equal((1.0, 4), (target.tripRangeDrones, target.pilerCount));
        Assert.Null(host.Home.factory.ReadExtraInfoOnEntity(target.entityId));
        // With both EnableSlots and EnableSettings off, a paste to a fresh station changes neither
        // its first slot nor its pilerCount.
        Cfg.EnableSlots.Value = false;
        Cfg.EnableSettings.Value = false;
        StationComponent other = host.Station(host.Home, Host.PlsModel, false, null);
        host.SetFilter(f => f);
        // Only paste is pressed; the clipboard from the earlier copy is still in place.
        host.Select(other);
        host.Press(KeyCode.Period);
        Assert.Equal((0, 0), (other.storage[0].itemId, other.pilerCount));
    }

    [Fact]
    public void CollectorKeepsItsItemAndTakesMaxClampedToCapacity()
    {
        using Host host = Opened();
        // 8000 is above the Miner's capacity of 1000, which comes from VeinModel's
        // stationMaxItemCount in Host.
        host.Hub.storage[0].max = 8000;
        CopyPaste(host, host.Hub, host.Miner);
        // The collector keeps copper ore although the Hub's slot 0 is iron ore; max is clamped
        // from 8000 to 1000, and both logics become Supply where the Miner's remote logic was
        // None.
        Assert.Equal((Host.CopperOre, 1000, ELogisticStorage.Supply, ELogisticStorage.Supply),
            (host.Miner.storage[0].itemId, host.Miner.storage[0].max, host.Miner.storage[0].localLogic, host.Miner.storage[0].remoteLogic));
        // The Miner is still selected, so a second paste with AllowMinerOverflow on writes the
        // unclamped 8000.
        Cfg.AllowMinerOverflow.Value = true;
        host.Press(KeyCode.Period);
        Assert.Equal(8000, host.Miner.storage[0].max);
    }

    [Fact]
    public void SlotsBeyondTheTargetAreLostAndShipSettingsGoToInterstellarOnly()
    {
        using Host host = Opened();
        // Fills the Hub's fifth slot (index 4); the planetary Mall has only four slots, so that
        // slot is reported as not enough slots.
        host.Home.factory.transport.SetStationStorage(host.Hub.id, 4, Host.Magnet, 100, ELogisticStorage.Supply, ELogisticStorage.Supply, null);
        host.Hub.tripRangeShips = 1234;
        host.Hub.warperNecessary = true;
        CopyPaste(host, host.Hub, host.Mall);
        Assert.EndsWith(", 1 skipped (not enough slots))", host.LastTip);
        // The Mall is not interstellar, so it keeps its default ship range of 240000 rather than
        // taking 1234.
        Assert.Equal(240000.0, host.Mall.tripRangeShips);
        host.Select(host.FarHub);
        host.Press(KeyCode.Period);
        // The interstellar FarHub has five slots, so it takes the ship range, the warper flag and
        // the Magnet in slot 4.
        Assert.Equal((1234.0, true, Host.Magnet), (host.FarHub.tripRangeShips, host.FarHub.warperNecessary, host.FarHub.storage[4].itemId));
    }

    [Fact]
    public void ARenamedTargetGetsTheCopiedRoutes()
    {
        using Host host = Opened();
        GalacticTransport galactic = host.Data.galacticTransport;
        galactic.station2stationRoutes.Add(galactic.CalculateStation2StationKey(host.Hub.gid, host.FarHub.gid));
        // A new interstellar target; the paste must recreate the Hub's FarHub route under the
        // target's own gid.
        StationComponent target = host.Station(host.Home, Host.IlsModel, true, "New");
        host.SetFilter(f => f);
        CopyPaste(host, host.Hub, target);
        Assert.Contains(galactic.CalculateStation2StationKey(target.gid, host.FarHub.gid), galactic.station2stationRoutes);
    }

    [Fact]
    public void PasteWithAnEmptyClipboardSaysSo()
    {
        using Host host = Opened();
        host.Select(host.Mall);
        host.Press(KeyCode.Period);
        Assert.Equal("Clipboard is empty: select a station and press the copy key first", host.LastTip);
    }

    [Fact]
    public void CtrlClickTogglesRowsAndPasteGoesToEverySelectedStation()
    {
        using Host host = Opened();
        // The clipboard now holds FarHub, whose slot 1 is iron ingot.
        Copy(host, host.FarHub);
        host.Select(host.Hub);
        // The plain-clicked Hub counts toward the multi-selection, so one Control-click reports 2
        // stations.
        host.Select(host.Mall, KeyCode.LeftControl);
        Assert.Equal("Added 2 station(s) to the multi-selection", host.LastTip);
        // The window's own single selection stays on the Hub's row.
        Assert.Equal(host.Results[host.Index(host.Hub)], host.Window.selection);
        // The Dispenser is added, and the Miner is toggled in and then out again, leaving Hub,
        // Mall and Dispenser: three.
        host.Select(host.Dispenser, KeyCode.LeftControl);
        host.Select(host.Miner, KeyCode.LeftControl);
        host.Select(host.Miner, KeyCode.LeftControl);
        Assert.Equal(3, StationCopyPaste.MultiCount);
        // A frame runs so the row entries redraw their highlight state.
        Engine.Frame();
        Assert.True(host.Entry<UIControlPanelObjectEntry>(host.Mall).selectButton.highlighted);
        host.Press(KeyCode.Period);
        // Only the two stations take the station clipboard; the selected dispenser is not counted.
        Assert.StartsWith("Pasted to 2 station(s)", host.LastTip);
        // One route refresh for the whole multi-paste, not one per station.
        Assert.Equal(1, host.Data.galacticTransport.refreshCount);
        Assert.Equal(Host.IronIngot, host.Hub.storage[1].itemId);
        // Remote logic from FarHub's slot 0 is written even to the planetary Mall.
        Assert.Equal(ELogisticStorage.Supply, host.Mall.storage[0].remoteLogic);
    }

    [Fact]
    public void ShiftClickSelectsTheStationsInRangeAndAPlainClickClears()
    {
        using Host host = Opened();
        host.Select(host.Hub);
        // Shift-click selects every station row from the selected Hub to the clicked Miner, three
        // in this world.
        host.Select(host.Miner, KeyCode.LeftShift);
        Assert.Equal("Selected 3 station(s) in range", host.LastTip);
        host.Select(host.Mall);
        Assert.Equal(0, StationCopyPaste.MultiCount);
        host.Select(host.Mall, KeyCode.LeftControl);
        host.Select(host.Hub, KeyCode.LeftControl);
        // Changing the filter clears the multi-selection, even to a filter that still shows the
        // selected rows.
        host.SetFilter(f => { f.searchFilter = "u"; return f; });
        Assert.Equal(0, StationCopyPaste.MultiCount);
        host.Select(host.Hub, KeyCode.LeftControl);
        // Closing and reopening the panel also clears the multi-selection.
        host.Window._Close();
        host.Open();
        Assert.Equal(0, StationCopyPaste.MultiCount);
    }

    [Fact]
    public void ShiftPasteGoesToEveryLocalStationWithTheSameLayout()
    {
        using Host host = Opened();
        // Twin holds iron ore then iron ingot, the same item layout as the Mall, but with
        // different counts and logic.
        StationComponent twin = host.Station(host.Home, Host.PlsModel, false, "Twin", (Host.IronOre, 5, ELogisticStorage.Demand), (Host.IronIngot, 0, ELogisticStorage.Supply));
        host.Mall.pilerCount = 3;
        host.SetFilter(f => f);
        Copy(host, host.Mall);
        // Shift plus paste goes to every station on the local planet with the clipboard's item
        // layout; the count of 2 includes the Mall itself.
        host.Press(KeyCode.Period, KeyCode.LeftShift);
        Assert.Equal("Batch paste: 2 station(s) with the same slot layout", host.LastTip);
        Assert.Equal(3, twin.pilerCount);
        Copy(host, host.FarHub);
        // No station on Home has FarHub's layout; Right Shift works like Left Shift.
        host.Press(KeyCode.Period, KeyCode.RightShift);
        Assert.Equal("No station on the current planet shares the same slot layout", host.LastTip);
        // Without a local planet, batch paste stops before looking for stations.
        host.Data.localPlanet = null;
        host.Press(KeyCode.Period, KeyCode.LeftShift);
        Assert.Equal("No current planet, batch paste is unavailable", host.LastTip);
    }

    [Fact]
    public void DispenserSettingsAreCopiedAndPastedToTheInspectedOrEverySelectedDispenser()
    {
        using Host host = Opened();
        // Dispenser a filters Magnet and b has no filter, so the paste visibly sets both to iron
        // ingot.
        DispenserComponent a = host.Home.factory.AddDispenser(Host.DispenserModel, Host.Magnet);
        DispenserComponent b = host.Home.factory.AddDispenser(Host.DispenserModel, 0);
        host.Dispenser.playerMode = EPlayerDeliveryMode.Both;
        host.Dispenser.courierAutoReplenish = true;
        host.SetFilter(f => f);
        host.Select(host.Dispenser);
        host.Press(KeyCode.Comma);
        // item=1101 is Host.IronIngot, the filter Host gave the Dispenser.
        Assert.Equal("Copied: Dispenser item=1101 player=Both storage=None", host.LastTip);
        // A plain click on a selects only it, so the first paste goes to a alone.
        host.Select(a);
        host.Press(KeyCode.Period);
        Assert.Equal((Host.IronIngot, EPlayerDeliveryMode.Both, true), (a.filter, a.playerMode, a.courierAutoReplenish));
        // Control-click adds b to a, so the second paste reaches both dispensers.
        host.Select(b, KeyCode.LeftControl);
        host.Press(KeyCode.Period);
        Assert.Equal("Pasted to 2 dispenser(s)", host.LastTip);
        Assert.Equal(Host.IronIngot, b.filter);
    }
}
