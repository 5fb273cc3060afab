// Issue "Item filter shortcuts": right-click on storage icons, and the item under the pointer
// when the panel opens.
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

/// <summary>
/// Covers the item filter shortcuts: right-clicking a storage icon in a panel row filters by that
/// icon's item alone, shift right-click appends the item, and opening the panel with an item in
/// hand or the pointer over an item-bearing UI element presets the filter. Tests build a Host,
/// usually with every planet expanded so each row has an entry, and check
/// Window.filter.itemsFilter, the visible Results and the log lines in the captured console.
/// </summary>
public class ItemFilterTests
{
    private static void RightClick(Host host, UIControlPanelStorageItem item, params KeyCode[] held)
        => host.Click(item.itemButton, PointerEventData.InputButton.Right, held);

    private static Host Expanded()
    {
        Host host = new Host();
        host.Open();
        host.ExpandAll();
        return host;
    }

    [Fact]
    public void RightClickFiltersByTheSlotsItemAlone()
    {
        using Host host = Expanded();
        // storageItem1 is the Hub's second slot, copper ore; the Mall holds none and drops out,
        // while the Miner stays listed.
        RightClick(host, host.Entry<UIControlPanelStationEntry>(host.Hub).storageItem1);
        Assert.Equal(new[] { Host.CopperOre }, host.Window.filter.itemsFilter);
        Assert.Equal(-1, host.Index(host.Mall));
        Assert.True(host.Index(host.Miner) > 0);
        Assert.Contains("item filter set by right click: 1002", host.Output);
        // The Miner's icon is also copper ore, so the filter is unchanged and no second log line
        // appears.
        RightClick(host, host.Entry<UIControlPanelAdvancedMinerEntry>(host.Miner).storageItem);
        Assert.Single(host.Output.Split('\n'), l => l.Contains("set by right click"));
    }

    [Fact]
    public void ShiftRightClickAddsToTheFilterSeenBeforeTheClickOnTheNextLateUpdate()
    {
        using Host host = Expanded();
        // A filter already holding five items, so appending must drop one.
        host.SetFilter(f => { f.itemsFilter = new[] { Host.CopperOre, Host.Magnet, 7, 8, 9 }; return f; });
        host.ExpandAll();
        RightClick(host, host.Entry<UIControlPanelStationEntry>(host.Hub).storageItem0, KeyCode.LeftShift);
        // The append is deferred, so right after the click the filter still has its five old
        // entries.
        Assert.Equal(5, host.Window.filter.itemsFilter.Length);
        Engine.Frame();
        // After the next frame the oldest entry, copper ore, is gone and iron ore is added at the
        // end: five entries again.
        Assert.Equal(new[] { Host.Magnet, 7, 8, 9, Host.IronOre }, host.Window.filter.itemsFilter);
        Assert.Contains("item filter appended: 1102,7,8,9,1001", host.Output);
    }

    [Fact]
    public void ARecycledEntryActsForItsNewRowOnly()
    {
        using Host host = Expanded();
        UIControlPanelStationEntry entry = host.Entry<UIControlPanelStationEntry>(host.Hub);
        // Filtering to the Far planet reuses the Hub's entry object for FarHub's row.
        host.SetFilter(f => { f.astroFilter = host.Far.astroId; return f; });
        Assert.Same(entry, host.Entry<UIControlPanelStationEntry>(host.FarHub));
        // The recycled entry's second icon now shows FarHub's slot 1, iron ingot, so only that
        // item is set.
        RightClick(host, entry.storageItem1);
        Assert.Equal(new[] { Host.IronIngot }, host.Window.filter.itemsFilter);
        Assert.Single(host.Output.Split('\n'), l => l.Contains("set by right click"));
    }

    [Fact]
    public void OpeningWithAnItemInHandFiltersByItAndAnOpenPanelKeepsItsFilter()
    {
        using Host host = new Host();
        host.Data.mainPlayer.inhandItemId = Host.Magnet;
        host.Open();
        Assert.Equal(new[] { Host.Magnet }, host.Window.filter.itemsFilter);
        // Only the Outpost on Moon holds Magnet, so every remaining row belongs to Moon.
        Assert.Equal(new[] { host.Moon.astroId }, host.Results.Select(t => t.astroId).Distinct());
        host.Data.mainPlayer.inhandItemId = Host.IronOre;
        // Opening an already open panel leaves its filter alone even though the hand now holds
        // iron ore.
        host.Ui.uiGame.OpenControlPanelWindow();
        Assert.Equal(new[] { Host.Magnet }, host.Window.filter.itemsFilter);
    }

    [Fact]
    public void OpeningOverAButtonRecipeGridCellOrStatisticsEntryFiltersByItsItem()
    {
        using Host host = new Host();
        UIButton button = UIRoot.New<UIButton>("icon", host.Ui);
        button.tips.itemId = Host.Magnet;
        UIReplicatorWindow replicator = UIRoot.New<UIReplicatorWindow>("replicator", host.Ui);
        Set(replicator, "recipeProtoArray", new[] { new RecipeProto { Results = new[] { Host.CopperOre } }, new RecipeProto { Results = new[] { Host.IronIngot } } });
        // Index 1 points at the second recipe, whose result is iron ingot.
        Set(replicator, "mouseRecipeIndex", 1);
        UIStorageGrid grid = UIRoot.New<UIStorageGrid>("grid", host.Ui);
        StorageComponent storage = new StorageComponent(30);
        storage.grids[23].itemId = Host.IronOre;
        Set(grid, "storage", storage);
        // The cell at x 3, y 2 is grids[23], so the grid is ten cells wide; that cell holds iron
        // ore.
        Set(grid, "mouseOnX", 3);
        Set(grid, "mouseOnY", 2);
        UIProductEntry product = UIRoot.New<UIProductEntry>("product", host.Ui);
        product.productionStatWindow = new UIStatisticsWindow { isProductionTab = true };
        product.entryData = new ProductEntryData { itemId = Host.CopperOre };
        (Component hovered, int item)[] cases = { (button, Host.Magnet), (replicator, Host.IronIngot), (grid, Host.IronOre), (product, Host.CopperOre) };
        foreach ((Component hovered, int item) in cases)
        {
            // The pointer is put over a child of the hovered element, so the lookup must search
            // its parents.
            EventSystem.current.pointerOver.Clear();
            EventSystem.current.pointerOver.Add(UIRoot.New<Transform>("child", hovered).gameObject);
            host.Open();
            Assert.Equal(new[] { item }, host.Window.filter.itemsFilter);
            // The panel is closed after each case, because an open panel keeps its filter.
            host.Window._Close();
        }
    }

    /// <summary>
    /// Writes a field, private ones included, on the object's runtime type.
    /// </summary>
    private static void Set(object target, string field, object value) => AccessTools.Field(target.GetType(), field).SetValue(target, value);
}
