// Issue "Build, start and CI": load, unload, language.
using System.IO;
using System.Linq;
using ControlPanelPlus;
using UnityEngine;
using Xunit;

public class PluginTests
{
    [Fact]
    public void AwakeWritesEveryConfigEntryAppliesPatchesAndAddsHotkeyDriver()
    {
        using Host host = new Host();
        // Awake writes the config file. Every section header, the default values and the Chinese
        // description comment must appear in it.
        string cfg = File.ReadAllText("BepInEx/config/com.dsp.controlpanelplus.cfg");
        foreach (string line in new[] { "[General]", "[Expand]", "[Locate]", "[Station]", "[StationCopy]", "[Filter]", "[AstroList]", "[Hotkeys]",
                     "Enabled = true", "CopyKey = Comma", "PasteKey = Period", "Slot5 = true", "SlotDragEnabled = true", "ItemFilterIntersect = false",
                     "ListDown = PageDown", "## 本 MOD 总开关" })
            Assert.Contains(line, cfg);
        // The hotkey driver is added as a component on the plugin's own object.
        Assert.Contains(host.PluginObject.GetComponents<MonoBehaviour>(), b => b.GetType().Name == "HotkeyDriver");
        // Exactly 24 methods are patched under the plugin's Harmony id, so adding or removing a
        // patch changes this count.
        Assert.Equal(24, HarmonyLib.Harmony.GetAllPatchedMethods().Count(m => HarmonyLib.Harmony.GetPatchInfo(m).Owners.Contains("com.dsp.controlpanelplus")));
        Assert.Contains("ControlPanelPlus 1.0.0 loaded.", host.Output);
        host.Open();
        Assert.NotNull(host.Window.transform.Find("cpt-expand-toggle"));
    }

    [Fact]
    public void ValueEditedInTheFileIsUsedAtTheNextStart()
    {
        using Host host = new Host();
        host.Unload();
        string path = "BepInEx/config/com.dsp.controlpanelplus.cfg";
        // The file is edited while the plugin is unloaded, and the next Load must read the new
        // value instead of rewriting the default.
        File.WriteAllText(path, File.ReadAllText(path).Replace("CopyKey = Comma", "CopyKey = C"));
        host.Load();
        Assert.Equal(KeyCode.C, Cfg.CopyKey.Value);
        host.Open();
        host.Select(host.Mall);
        // With CopyKey now set to C, pressing C copies the selected station and shows the copy
        // tip.
        host.Press(KeyCode.C);
        Assert.StartsWith("Copied: Planetary Station", host.LastTip);
    }

    [Fact]
    public void DestroyingThePluginRemovesItsPatches()
    {
        using Host host = new Host();
        host.Unload();
        // After unloading, no patched method keeps any owner.
        Assert.All(HarmonyLib.Harmony.GetAllPatchedMethods(), m => Assert.Empty(HarmonyLib.Harmony.GetPatchInfo(m).Owners));
        host.Open();
        Assert.Null(host.Window.transform.Find("cpt-expand-toggle"));
        // Without the patches the box has no pinned entries, so index 2 is the bare Zeta name.
        Assert.Equal("Zeta", host.Window.filterPanel.astroFilterBox.GetEntry(2).text);
    }

    [Fact]
    public void TextsFollowTheGameLanguageUnlessOverridden()
    {
        using Host host = new Host();
        host.Open();
        host.Select(host.Mall);
        // Tips follow isZHCN on each press. Setting LanguageOverride then forces the Chinese text
        // even though isZHCN is false.
        Localization.isZHCN = true;
        host.Press(KeyCode.Comma);
        Assert.StartsWith("已复制：行星内物流站", host.LastTip);
        Localization.isZHCN = false;
        host.Press(KeyCode.Comma);
        Assert.StartsWith("Copied: Planetary Station", host.LastTip);
        Lang.LanguageOverride = true;
        host.Press(KeyCode.Comma);
        Assert.StartsWith("已复制：", host.LastTip);
    }
}
