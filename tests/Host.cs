// The host's part for the tests: a small world, the game's UI, and the plugin loaded as BepInEx
// loads it; console output (log lines and tips) is captured per test.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using ControlPanelPlus;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Builds, for each test, a small world of two stars, three planets, five stations and a dispenser,
/// creates the game UI root, and then adds the plugin's component to a new GameObject the way the
/// loader does. The constructor first clears static state (engine, plugin infos, clipboard), moves
/// the working directory into a fresh temporary folder, and redirects Console so log lines and
/// "[Tip] " lines can be read back; Dispose restores all of these. Tests find rows through Results
/// and Entries, which read the window's private lists by reflection, and act through Click, Press
/// and Select, which hold modifier keys around one engine frame or click. Because all of this is
/// static state, the assembly attribute turns off parallel test runs.
/// </summary>
public sealed class Host : IDisposable
{
    public const int IronOre = 1001, CopperOre = 1002, IronIngot = 1101, Magnet = 1102;
    public const int PlsModel = 1, IlsModel = 2, VeinModel = 3, DispenserModel = 4;

    public readonly GameData Data = new GameData();
    public readonly StarData Zeta, Alpha;
    public readonly PlanetData Home, Moon, Far;
    public readonly StationComponent Hub, Mall, Miner, Outpost, FarHub;
    public readonly DispenserComponent Dispenser;
    public readonly UIRoot Ui;
    public GameObject PluginObject;
    private readonly StringWriter _console = new StringWriter();
    private readonly TextWriter _stdout = Console.Out;
    /// <summary>
    /// Anything written relative to the working directory lands in this per-test folder, which
    /// Dispose deletes.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("cpp-").FullName;

    /// <summary>
    /// With load false, or through beforeLoad, a test can change the world after it and the UI
    /// exist but before the plugin starts.
    /// </summary>
    public Host(bool load = true, Action<Host> beforeLoad = null)
    {
        Engine.Reset();
        Chainloader.PluginInfos.Clear();
        StationCopyPaste.ClearClipboard();
        Directory.SetCurrentDirectory(_folder);
        Console.SetOut(_console);
        foreach ((int id, string name) in new[] { (IronOre, "Iron ore"), (CopperOre, "Copper ore"), (IronIngot, "Iron ingot"), (Magnet, "Magnet") })
            LDB.items.Add(id, new ItemProto { ID = id, name = name, iconSprite = new Sprite(name) });
        // Station capacities per model; collectors built on VeinModel cap slot max at 1000, which
        // CopyPasteTests relies on.
        foreach ((int id, int cap) in new[] { (PlsModel, 5000), (IlsModel, 10000), (VeinModel, 1000), (DispenserModel, 0) })
            LDB.models.Add(id, new ModelProto { ID = id, prefabDesc = new PrefabDesc { stationMaxItemCount = cap } });
        GameMain.data = Data;
        Zeta = Data.galaxy.AddStar("Zeta");
        Alpha = Data.galaxy.AddStar("Alpha");
        Home = Zeta.AddPlanet("Zeta I");
        Moon = Zeta.AddPlanet("Zeta II");
        Far = Alpha.AddPlanet("Alpha I", 150f);
        // Home is the local planet, which batch paste and the in-hand filter test depend on.
        Data.localPlanet = Home;
        Data.localStar = Zeta;
        Hub = Station(Home, IlsModel, true, "Hub", (IronOre, 500, ELogisticStorage.Supply), (CopperOre, 0, ELogisticStorage.Demand));
        Mall = Station(Home, PlsModel, false, "Mall", (IronOre, 20, ELogisticStorage.Demand), (IronIngot, 40, ELogisticStorage.Supply));
        // The Miner is a one-slot collector, with local Supply and no remote logic, given 300
        // copper ore.
        Miner = Home.factory.AddStation(VeinModel, 1, veinCollector: true, name: "Miner");
        Home.factory.transport.SetStationStorage(Miner.id, 0, CopperOre, 1000, ELogisticStorage.Supply, ELogisticStorage.None, null);
        Miner.storage[0].count = 300;
        Dispenser = Home.factory.AddDispenser(DispenserModel, IronIngot);
        Outpost = Station(Moon, PlsModel, false, "Outpost", (Magnet, 10, ELogisticStorage.Supply));
        FarHub = Station(Far, IlsModel, true, "Far Hub", (IronOre, 200, ELogisticStorage.Supply), (IronIngot, 0, ELogisticStorage.Demand));
        Ui = UIRoot.Create();
        beforeLoad?.Invoke(this);
        if (load) Load();
    }

    public UIControlPanelWindow Window => Ui.uiGame.controlPanelWindow;
    public string Output => _console.ToString();

    /// <summary>
    /// Interstellar stations get five slots and planetary ones four; every given slot has max 1000,
    /// and remote logic mirrors the local one only for interstellar stations, None otherwise.
    /// </summary>
    public StationComponent Station(PlanetData planet, int model, bool stellar, string name, params (int item, int count, ELogisticStorage logic)[] slots)
    {
        StationComponent st = planet.factory.AddStation(model, stellar ? 5 : 4, stellar, name: name);
        for (int i = 0; i < slots.Length; i++)
        {
            planet.factory.transport.SetStationStorage(st.id, i, slots[i].item, 1000, slots[i].logic, stellar ? slots[i].logic : ELogisticStorage.None, null);
            st.storage[i].count = slots[i].count;
        }
        return st;
    }

    public void Load()
    {
        // The plugin starts when its component is added to this object.
        PluginObject = new GameObject("BepInEx_Manager");
        PluginObject.AddComponent<ControlPanelPlusPlugin>();
    }

    public void Unload()
    {
        UnityEngine.Object.Destroy(PluginObject);
        PluginObject = null;
    }

    public void Open()
    {
        Ui.uiGame.OpenControlPanelWindow();
        // One frame lets the window build its result rows after opening.
        Engine.Frame();
    }

    /// <summary>A frame with key pressed while the held keys are down.</summary>
    public void Press(KeyCode key, params KeyCode[] held)
    {
        // Keys are held only for this one frame, so the plugin sees the modifiers while handling
        // the key and none remain for later frames.
        foreach (KeyCode k in held) Engine.Hold(k, true);
        Engine.Frame(key);
        foreach (KeyCode k in held) Engine.Hold(k, false);
    }

    public void Click(Component target, PointerEventData.InputButton button = PointerEventData.InputButton.Left, params KeyCode[] held)
    {
        foreach (KeyCode k in held) Engine.Hold(k, true);
        EventSystem.current.Click(target.gameObject, button);
        foreach (KeyCode k in held) Engine.Hold(k, false);
    }

    public List<ControlPanelTarget> Results => ExpandCollapse.Results(Window);

    public List<UIControlPanelObjectEntry> Entries
        => (List<UIControlPanelObjectEntry>)AccessTools.Field(typeof(UIControlPanelWindow), "resultEntries").GetValue(Window);

    public List<int> Positions => (List<int>)AccessTools.Field(typeof(UIControlPanelWindow), "resultPositions").GetValue(Window);

    /// <summary>
    /// Entity ids can repeat across planets, so a station is matched by entity and planet; all
    /// Index methods return -1 for a row not in the results.
    /// </summary>
    public int Index(StationComponent st) => Results.FindIndex(t => t.objId == st.entityId && t.astroId == st.planetId);
    public int Index(DispenserComponent d) => Results.FindIndex(t => t.objId == d.entityId && t.entryType == EControlPanelEntryType.Dispenser);
    public int Index(PlanetData planet) => Results.FindIndex(t => t.astroId == planet.astroId && t.entryType == EControlPanelEntryType.Planet);
    public T Entry<T>(StationComponent st) where T : UIControlPanelObjectEntry => (T)Entries[Index(st)];
    public UIControlPanelPlanetEntry Entry(PlanetData planet) => (UIControlPanelPlanetEntry)Entries[Index(planet)];

    /// <summary>Expands every planet so all rows have entries.</summary>
    public void ExpandAll()
    {
        ExpandCollapse.SetAll(true);
        Engine.Frame();
    }

    /// <summary>Clicks the select button of a station's row (its planet expanded first).</summary>
    public void Select(StationComponent st, params KeyCode[] held) => SelectRow(Index(st), held);
    public void Select(DispenserComponent d, params KeyCode[] held) => SelectRow(Index(d), held);

    /// <summary>
    /// A collapsed planet has no entry for its station rows, so the planet is expanded first.
    /// </summary>
    private void SelectRow(int index, KeyCode[] held)
    {
        int astroId = Results[index].astroId;
        if (!Window.IsPlanetExpanded(astroId)) Window.SetPlanetEntryExpand(Index(Data.galaxy.PlanetById(astroId)), true);
        Click(Entries[index].selectButton, PointerEventData.InputButton.Left, held);
    }

    public void SetFilter(Func<ControlPanelFilter, ControlPanelFilter> change)
    {
        // After the filter changes, results and visibility are rebuilt, in that order.
        Window.filter = change(Window.filter);
        Window.DetermineFilterResults();
        Window.DetermineEntryVisible();
    }

    /// <summary>
    /// Takes the last console line starting with "[Tip] ", drops that six-character prefix and any
    /// trailing carriage return; it throws if no tip was written.
    /// </summary>
    public string LastTip => Output.Split('\n').Last(l => l.StartsWith("[Tip] ")).Substring(6).TrimEnd('\r');

    public void Dispose()
    {
        if (PluginObject != null) Unload();
        Console.SetOut(_stdout);
        // The working directory must leave the folder before the folder can be deleted.
        Directory.SetCurrentDirectory(Path.GetTempPath());
        Directory.Delete(_folder, true);
        Engine.Reset();
        Lang.LanguageOverride = null;
        Localization.isZHCN = false;
        PluginPresence.CheatEnablerPresenceOverride = null;
        PluginPresence.UiTweaksPresenceOverride = null;
        PluginPresence.StationSlotSwapPresenceOverride = null;
    }
}
