// Issue "Star-map locate button on planet rows".
using ControlPanelPlus;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

public class StarmapTests
{
    /// <summary>
    /// Looks the button up by name next to the planet row's navigation button, and returns null
    /// when none was added.
    /// </summary>
    private static Transform Locate(Host host, PlanetData planet) => host.Entry(planet).navigationButton.transform.parent.Find("cpt-locate-btn");

    [Fact]
    public void EachPlanetRowGetsOneLocateButtonLeftOfItsNavigationButton()
    {
        using Host host = new Host();
        host.Open();
        host.Window._Close();
        host.Open();
        // After a close and reopen the banner still has exactly two children, so the button was
        // not added twice.
        Transform banner = host.Entry(host.Moon).navigationButton.transform.parent;
        Assert.Equal(2, banner.childCount);
        UIButton button = Locate(host, host.Moon).GetComponent<UIButton>();
        // The English label is 52 wide and sits at x = -18.
        Assert.Equal((-18f, 52f), (button.transform.anchoredPosition.x, button.transform.sizeDelta.x));
        Assert.Equal("Locate", button.tips.tipTitle);
        Assert.StartsWith("Left click: open the star map and keep the panel", button.tips.tipText);
        // The tip width comes from this line's 64 characters: 64 × 8 × 1.15 = 588.8, rounded up to
        // 589, plus 30 gives 619.
        Assert.Equal((int)System.Math.Ceiling("Shift+right click: close the panel and point the navigation line".Length * 8 * 1.15f) + 30, button.tips.width);
        // Turning the setting off hides an existing button on the next frame instead of removing
        // it.
        Cfg.EnableStarmapButton.Value = false;
        Engine.Frame();
        Assert.False(Locate(host, host.Moon).gameObject.activeSelf);
    }

    [Fact]
    public void ChineseLabelIsNarrowerAndNoButtonIsAddedWhileTheSettingIsOff()
    {
        using (Host host = new Host())
        {
            Localization.isZHCN = true;
            host.Open();
            UIButton button = Locate(host, host.Far).GetComponent<UIButton>();
            // The Chinese title gives a width of 36 instead of 52.
            Assert.Equal((36f, "定位"), (button.transform.sizeDelta.x, button.tips.tipTitle));
        }
        using (Host host = new Host())
        {
            // With the setting off at open, no button is created at all.
            Cfg.EnableStarmapButton.Value = false;
            host.Open();
            Assert.Null(Locate(host, host.Far));
        }
    }

    [Fact]
    public void LeftClickOpensTheStarMapOnThePlanetAndKeepsThePanel()
    {
        using Host host = new Host();
        host.Open();
        // The tech tree is open first, so the test can check that locating closes it.
        host.Ui.uiGame.techTree._Open();
        host.Click(Locate(host, host.Far).GetComponent<UIButton>());
        UIStarmap map = host.Ui.uiGame.starmap;
        Assert.True(map.active);
        Assert.Same(host.Alpha, map.viewStar);
        Assert.Same(host.Far, map.screenCameraController.viewPlanet);
        // The expected view distance is 150 × 0.00025 × 6.0 = 0.225, compared to six decimal
        // places.
        Assert.Equal(150 * 0.00025 * 6.0, map.screenCameraController.viewDistance, 6);
        Assert.Same(host.Far, map.focusPlanet.planet);
        Assert.Equal("Alpha I", map.focusName);
        Assert.False(host.Ui.uiGame.techTree.active);
        Assert.True(host.Window.active);
        // While the star map is open, PageDown is blocked and the box stays at 0.
        host.Press(KeyCode.PageDown);
        Assert.Equal(0, host.Window.filterPanel.astroFilterBox.selectedIndex);
    }

    [Fact]
    public void RightClickClosesThePanelAndShiftAlsoPointsTheNavigation()
    {
        using Host host = new Host();
        host.Open();
        UIButton button = Locate(host, host.Moon).GetComponent<UIButton>();
        // A plain right click closes the panel without setting navigation. Shift with a right
        // click also points the indicator at Moon.
        host.Click(button, PointerEventData.InputButton.Right);
        Assert.False(host.Window.active);
        Assert.Equal(0, host.Data.mainPlayer.navigation.indicatorAstroId);
        host.Click(button, PointerEventData.InputButton.Right, KeyCode.LeftShift);
        Assert.Equal(host.Moon.astroId, host.Data.mainPlayer.navigation.indicatorAstroId);
    }
}
