// Issue "Control panel results": expand/collapse, the intersecting item filter, runtime
// switches, the faster entry fade.
using System.Linq;
using ControlPanelPlus;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class ResultTests
{
    /// <summary>
    /// Sets the astro filter on the given filter and returns it, so a SetFilter lambda stays a
    /// single expression.
    /// </summary>
    private static ControlPanelFilter Astro(ControlPanelFilter f, int astroId)
    {
        f.astroFilter = astroId;
        return f;
    }

    /// <summary>
    /// Replaces the item list the same way and returns the same filter.
    /// </summary>
    private static ControlPanelFilter Items(ControlPanelFilter f, params int[] items)
    {
        f.itemsFilter = items;
        return f;
    }

    /// <summary>
    /// Reads the Text child of the named button under the window.
    /// </summary>
    private static string Label(Host host, string button) => host.Window.transform.Find(button).Find("Text").GetComponent<Text>().text;

    [Fact]
    public void SeveralPlanetsStartCollapsedAndASinglePlanetExpanded()
    {
        using Host host = new Host();
        host.Open();
        // With three planet rows, the multi-planet default applies: the expand list holds only 0
        // and the Hub row has no entry object.
        Assert.Equal(3, host.Results.Count(t => t.entryType == EControlPanelEntryType.Planet));
        Assert.Equal(new[] { 0 }, host.Window.astroExpands);
        Assert.Null(host.Entries[host.Index(host.Hub)]);
        // Filtering to a single planet expands it, so FarHub gets an entry.
        host.SetFilter(f => Astro(f, host.Far.astroId));
        Assert.Contains(host.Far.astroId, host.Window.astroExpands);
        Assert.NotNull(host.Entries[host.Index(host.FarHub)]);
        // Going back to astro filter 0 removes 0 from the list and gives Hub an entry.
        host.SetFilter(f => Astro(f, 0));
        Assert.DoesNotContain(0, host.Window.astroExpands);
        Assert.NotNull(host.Entries[host.Index(host.Hub)]);
    }

    [Fact]
    public void AnUnchangedResultKeepsThePlayersExpandAndAReopenKeepsItOnce()
    {
        using Host host = new Host();
        host.Open();
        // A manual expand survives DetermineFilterResults when the result is unchanged, and it
        // also survives a close and reopen.
        host.Window.SetPlanetEntryExpand(host.Index(host.Far), true);
        host.Window.DetermineFilterResults();
        Assert.True(host.Window.IsPlanetExpanded(host.Far.astroId));
        host.Window._Close();
        host.Open();
        Assert.True(host.Window.IsPlanetExpanded(host.Far.astroId));
        // A new item filter changes the result, so the defaults apply again and collapse every
        // planet.
        host.SetFilter(f => Items(f, Host.IronOre));
        Assert.False(host.Window.IsPlanetExpanded(host.Far.astroId));
        Assert.False(host.Window.IsPlanetExpanded(host.Home.astroId));
    }

    [Fact]
    public void DefaultsThatAreSwitchedOffLeaveTheExpandStateAlone()
    {
        using Host host = new Host();
        // With both defaults off, nothing is expanded at open, and filtering to one planet does
        // not expand it.
        Cfg.CollapseAllDefaultMulti.Value = false;
        Cfg.ExpandDefaultSingle.Value = false;
        host.Open();
        Assert.Empty(host.Window.astroExpands);
        host.SetFilter(f => Astro(f, host.Far.astroId));
        Assert.False(host.Window.IsPlanetExpanded(host.Far.astroId));
    }

    [Fact]
    public void ExpandAllButtonIsInjectedOnceAndTogglesEveryPlanet()
    {
        using Host host = new Host();
        host.Open();
        host.Window._Close();
        host.Open();
        // The window was opened twice, yet only one child may carry the toggle's name.
        Assert.Single(Enumerable.Range(0, host.Window.transform.childCount), i => host.Window.transform.GetChild(i).gameObject.name == "cpt-expand-toggle");
        UIButton button = host.Window.transform.Find("cpt-expand-toggle").GetComponent<UIButton>();
        Assert.Equal("Expand All", Label(host, "cpt-expand-toggle"));
        // After a frame, every planet is expanded and the label flips to "Collapse All".
        host.Click(button);
        Engine.Frame();
        Assert.All(new[] { host.Home, host.Moon, host.Far }, p => Assert.True(host.Window.IsPlanetExpanded(p.astroId)));
        Assert.Equal("Collapse All", Label(host, "cpt-expand-toggle"));
        // With one planet collapsed by hand, the next click expands all again. The click after
        // that collapses all three.
        host.Window.SetPlanetEntryExpand(host.Index(host.Moon), false);
        host.Click(button);
        Assert.True(host.Window.IsPlanetExpanded(host.Moon.astroId));
        host.Click(button);
        Assert.All(new[] { host.Home, host.Moon, host.Far }, p => Assert.False(host.Window.IsPlanetExpanded(p.astroId)));
        // Calling SetAll directly expands the planets and updates the label, just as the button
        // does.
        ExpandCollapse.SetAll(true);
        Assert.True(host.Window.IsPlanetExpanded(host.Far.astroId));
        Assert.Equal("Collapse All", Label(host, "cpt-expand-toggle"));
    }

    [Fact]
    public void IntersectKeepsStationsHoldingEveryItemAndDropsEmptiedPlanets()
    {
        using Host host = new Host();
        Cfg.ItemFilterIntersect.Value = true;
        host.Open();
        host.Select(host.Hub);
        host.SetFilter(f => Items(f, Host.IronOre, Host.IronIngot));
        // With intersect on, only stations holding both items remain, and Hub and Moon's rows are
        // dropped; these four rows take indexes 0 to 3.
        Assert.Equal(new[] { host.Index(host.Home), host.Index(host.Mall), host.Index(host.Far), host.Index(host.FarHub) }, new[] { 0, 1, 2, 3 });
        Assert.Equal(4, host.Results.Count);
        // The offsets show planet rows 30 units tall and station rows 60: Mall starts at 30 and
        // ends at 90, where Far begins. The last value, 180, is where FarHub ends.
        Assert.Equal(new[] { 0, 30, 90, 120, 180 }, host.Positions);
        // The selected Hub was filtered out, so both the selection and the inspector are cleared.
        Assert.True(host.Window.selection.isNull);
        Assert.Null(host.Window.currentInspector);
        // No station holds both copper ore and magnet, so the result is completely empty.
        host.SetFilter(f => Items(f, Host.CopperOre, Host.Magnet));
        Assert.Empty(host.Results);
    }

    [Fact]
    public void UnionStandsWithOneItemOrTheSettingOff()
    {
        using Host host = new Host();
        host.Open();
        // In the default union mode, Hub stays at index 1 and Dispenser is listed too.
        host.SetFilter(f => Items(f, Host.IronOre, Host.IronIngot));
        Assert.Equal(1, host.Index(host.Hub));
        Assert.True(host.Index(host.Dispenser) > 0);
        // Intersect with a single item behaves like union, so Dispenser and Mall stay.
        Cfg.ItemFilterIntersect.Value = true;
        host.SetFilter(f => Items(f, Host.IronIngot));
        Assert.True(host.Index(host.Dispenser) > 0);
        Assert.True(host.Index(host.Mall) > 0);
    }

    [Fact]
    public void FilterModeButtonFlipsTheSettingAndRedeterminesResults()
    {
        using Host host = new Host();
        host.Open();
        host.SetFilter(f => Items(f, Host.IronOre, Host.IronIngot));
        Assert.Equal("Filter: Union", Label(host, "cpt-filter-mode"));
        // The click flips the setting and its label and redetermines the results at once, which
        // drops Hub.
        host.Click(host.Window.transform.Find("cpt-filter-mode").GetComponent<UIButton>());
        Assert.True(Cfg.ItemFilterIntersect.Value);
        Assert.Equal("Filter: Intersect", Label(host, "cpt-filter-mode"));
        Assert.Equal(-1, host.Index(host.Hub));
        Assert.Contains("item filter mode switched: Filter: Intersect", host.Output);
    }

    [Fact]
    public void SettingChangedWhileOpenRefreshesResultsOnTheNextFrameOnly()
    {
        using Host host = new Host();
        // The window is opened through the game's own method. After one frame Hub is still listed;
        // after the off-and-on pair and two more frames it is gone.
        host.Ui.uiGame.OpenControlPanelWindow();
        host.SetFilter(f => Items(f, Host.IronOre, Host.IronIngot));
        Cfg.ItemFilterIntersect.Value = true;
        Engine.Frame();
        Assert.True(host.Index(host.Hub) > 0);
        Cfg.ItemFilterIntersect.Value = false;
        Engine.Frame();
        Cfg.ItemFilterIntersect.Value = true;
        Engine.Frame();
        Assert.Equal(-1, host.Index(host.Hub));
        Assert.Contains("item filter mode switched at runtime", host.Output);
    }

    /// <summary>
    /// Expands Moon, then counts frames until Outpost's row content alpha reaches 0.999.
    /// </summary>
    private static int FramesToFadeIn(Host host)
    {
        host.Open();
        host.Window.SetPlanetEntryExpand(host.Index(host.Moon), true);
        int frames = 0;
        while (host.Entry<UIControlPanelObjectEntry>(host.Outpost).contentAlpha < 0.999f) { Engine.Frame(); frames++; }
        return frames;
    }

    [Fact]
    public void EntryFadeCompletesFiveTimesSooner()
    {
        int vanilla, patched;
        // load: false runs the game without the plugin, so 25 frames against 5 shows the fivefold
        // speedup.
        using (Host host = new Host(load: false)) vanilla = FramesToFadeIn(host);
        using (Host host = new Host()) patched = FramesToFadeIn(host);
        Assert.Equal(25, vanilla);
        Assert.Equal(5, patched);
    }
}
