// Issue "Location list and navigation hotkeys".
using System.Linq;
using ControlPanelPlus;
using UnityEngine;
using UnityEngine.UI.Youthcat;
using Xunit;

public class NavigationTests
{
    /// <summary>
    /// Fetches the location combo box from the filter panel on every call, so a test still reaches
    /// the current box after the panel rebuilds it.
    /// </summary>
    private static UIComboBox Box(Host host) => host.Window.filterPanel.astroFilterBox;

    /// <summary>
    /// Reads each entry's text for indexes 0 to entryCount - 1, so the array shows the box's
    /// current order with its color tags and two-space indents.
    /// </summary>
    private static string[] Texts(Host host) => Enumerable.Range(0, Box(host).entryCount).Select(i => Box(host).GetEntry(i).text).ToArray();

    /// <summary>
    /// Finds the station's result row through its index in host.Results, so comparing against
    /// selection checks the exact row and not just the station.
    /// </summary>
    private static ControlPanelTarget Target(Host host, StationComponent st) => host.Results[host.Index(st)];

    [Fact]
    public void LocationBoxKeepsThePinnedEntriesAndSortsStarGroupsByName()
    {
        using Host host = new Host();
        host.Open();
        // The three pinned entries come first, then each star headline in yellow followed by its
        // planets indented two spaces; Alpha comes before Zeta because of the name sort.
        Assert.Equal(new[] { "All star systems", "Current planet", "Current star system", "<color=yellow>Alpha</color>", "  Alpha I",
            "<color=yellow>Zeta</color>", "  Zeta I", "  Zeta II" }, Texts(host));
        Assert.True(Box(host).mainLabel.supportRichText);
        // Index 4 is "  Alpha I": entries 0 to 2 are pinned and 3 is the Alpha headline. It maps
        // to host.Far, so the filter and every result row must carry only Far's astro id.
        Box(host).selectedIndex = 4;
        Assert.Equal(host.Far.astroId, host.Window.filter.astroFilter);
        Assert.Equal(new[] { host.Far.astroId }, host.Results.Select(t => t.astroId).Distinct());
        // Rebuilding the box must select the same planet again by entry and leave change events
        // enabled afterwards.
        host.Window.filterPanel.ReconstructAstroFilterBox();
        Assert.Equal("  Alpha I", Box(host).GetEntry(Box(host).selectedIndex).text);
        Assert.True(Box(host).onChangeEventEnabled);
    }

    [Fact]
    public void SortSwitchedWhileOpenRebuildsTheBoxInTheGamesOrder()
    {
        using Host host = new Host();
        host.Open();
        // The setting is flipped while the window is open and takes effect after one frame,
        // leaving the Zeta group ahead of Alpha.
        Cfg.SortByName.Value = false;
        Engine.Frame();
        Assert.Equal(new[] { "All star systems", "Current planet", "Current star system", "<color=yellow>Zeta</color>", "  Zeta I",
            "  Zeta II", "<color=yellow>Alpha</color>", "  Alpha I" }, Texts(host));
        Assert.Contains("astro list sorting switched at runtime", host.Output);
    }

    [Fact]
    public void PageKeysStepTheBoxWithWrapAndTheResultsFollow()
    {
        using Host host = new Host();
        host.Open();
        // PageDown moves from 0 to 1, "Current planet", so the results narrow to host.Home.
        host.Press(KeyCode.PageDown);
        Assert.Equal(1, Box(host).selectedIndex);
        Assert.Equal(new[] { host.Home.astroId }, host.Results.Select(t => t.astroId).Distinct());
        // The first PageUp goes from 1 to 0, and the second wraps from 0 to the last entry, 7 ("
        // Zeta II"), which maps to host.Moon.
        host.Press(KeyCode.PageUp);
        host.Press(KeyCode.PageUp);
        Assert.Equal(7, Box(host).selectedIndex);
        Assert.Equal(new[] { host.Moon.astroId }, host.Results.Select(t => t.astroId).Distinct());
    }

    [Fact]
    public void CtrlStopsOnlyOnStarHeadlinesAndAll()
    {
        using Host host = new Host();
        host.Open();
        // Four Ctrl+PageDown presses stop at 2 ("Current star system"), 3 (Alpha), 5 (Zeta), then
        // wrap to 0, skipping every planet entry and "Current planet".
        int[] stops = Enumerable.Range(0, 4).Select(_ =>
        {
            host.Press(KeyCode.PageDown, KeyCode.LeftControl);
            return Box(host).selectedIndex;
        }).ToArray();
        Assert.Equal(new[] { 2, 3, 5, 0 }, stops);
    }

    [Fact]
    public void OneKeyBoundToBothOnlyStepsDown()
    {
        using Host host = new Host();
        // ListUp is bound to the same key as ListDown's default, and one press must still move
        // down exactly once.
        Cfg.ListUp.Value = KeyCode.PageDown;
        host.Open();
        host.Press(KeyCode.PageDown);
        Assert.Equal(1, Box(host).selectedIndex);
    }

    [Fact]
    public void SideArrowsMoveBetweenPlanetsAndSelectTheirFirstRow()
    {
        using Host host = new Host();
        host.Open();
        // Right arrow with no selection jumps to Outpost's row, and the inspector shows that
        // station.
        host.Press(KeyCode.RightArrow);
        Assert.Equal(Target(host, host.Outpost), host.Window.selection);
        Assert.Same(host.Outpost, host.Window.stationInspector.station);
        host.Press(KeyCode.LeftArrow);
        Assert.Equal(Target(host, host.Hub), host.Window.selection);
        // Left arrow from the first planet wraps to the last one, expanding Far so that FarHub's
        // row exists to be selected.
        host.Press(KeyCode.LeftArrow);
        Assert.Equal(Target(host, host.FarHub), host.Window.selection);
        Assert.True(host.Window.IsPlanetExpanded(host.Far.astroId));
    }

    [Fact]
    public void UpDownArrowsMoveOverRowsWithWrapButNotOverAStorageSlot()
    {
        using Host host = new Host();
        host.Open();
        // Down arrow with no selection picks Hub, then Mall. Two Up presses from Mall go to Hub
        // and then wrap to FarHub.
        host.Press(KeyCode.DownArrow);
        Assert.Equal(Target(host, host.Hub), host.Window.selection);
        host.Press(KeyCode.DownArrow);
        Assert.Equal(Target(host, host.Mall), host.Window.selection);
        host.Press(KeyCode.UpArrow);
        host.Press(KeyCode.UpArrow);
        Assert.Equal(Target(host, host.FarHub), host.Window.selection);
        // With the pointer over a storage slot's item button, both the Down and Right presses are
        // ignored, so FarHub stays selected.
        UnityEngine.EventSystems.EventSystem.current.pointerOver.Add(host.Window.stationInspector.storageUIs[0].itemButton.gameObject);
        host.Press(KeyCode.DownArrow);
        host.Press(KeyCode.RightArrow);
        Assert.Equal(Target(host, host.FarHub), host.Window.selection);
    }

    [Fact]
    public void NoHotkeyActsWhileATextFieldHasFocusOrAFullScreenViewIsOpen()
    {
        using Host host = new Host();
        host.Open();
        host.Select(host.Mall);
        // Each text input gets focus in turn, and neither the copy key nor PageDown may act while
        // it has it.
        foreach (UnityEngine.UI.InputField field in new[] { host.Window.stationInspector.nameInput, host.Window.filterPanel.tagFilterInput,
                     host.Window.filterPanel.searchFilterInput, Box(host).searchInput })
        {
            Engine.Frame(0.5f);
            field.isFocused = true;
            host.Press(KeyCode.Comma);
            host.Press(KeyCode.PageDown);
            field.isFocused = false;
        }
        Engine.Frame(0.5f);
        // An open star map blocks hotkeys too, even with no field focused.
        host.Ui.uiGame.starmap.FadeIn();
        host.Press(KeyCode.Comma);
        Assert.DoesNotContain("[Tip]", host.Output);
        // Index 0 shows that none of the PageDown presses moved the box.
        Assert.Equal(0, Box(host).selectedIndex);
        // Only five blocked lines are expected across nine presses, so the blocked log is not
        // written once per key.
        Assert.Equal(5, host.Output.Split('\n').Count(l => l.Contains("[Info   :ControlPanelPlus] [CPP] [HOTKEY BLOCKED] panel=True")));
    }
}
