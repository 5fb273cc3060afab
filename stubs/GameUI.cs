// Stand-in for the game's UI: the UI root and game UI with its windows, the logistics control
// panel (window, filter panel, entries, inspectors, storage rows), the station window, the star
// map, tips, input flags and the language setting. UIRoot.Create builds it; each method does the
// plain work the game would.
#pragma warning disable 0169, 0414, 0649
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.UI.Youthcat;

public static class Localization
{
    public static bool isZHCN;
}

public static class VFInput
{
    public static bool shift => Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
    public static bool control => Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);

    public static bool inFullscreenGUI
    {
        get
        {
            UIGame ui = UIRoot.instance != null ? UIRoot.instance.uiGame : null;
            return ui != null && (ui.starmap.active || ui.techTree.active || ui.dysonEditor.active);
        }
    }
}

public static class UIRealtimeTip
{
    /// <summary>
    /// Prints the tip to the console and returns 0, where the game shows it on screen.
    /// </summary>
    public static int Popup(string tip, bool sound, int delay)
    {
        Console.WriteLine("[Tip] " + tip);
        return 0;
    }
}

public static class VFAudio
{
    /// <summary>
    /// Only prints the sound's name when play is true. No audio plays, and the other arguments are
    /// ignored.
    /// </summary>
    public static void Create(string name, Transform follow, Vector3 position, bool play, int group, int id, long tick)
    {
        if (play) Console.WriteLine("[Audio] " + name);
    }
}

/// <summary>A window or panel the game opens and closes itself; it is initialised on its first open.</summary>
public class ManualBehaviour : MonoBehaviour
{
    public bool active;
    private bool _inited;

    public void _Init()
    {
        if (_inited) return;
        _inited = true;
        _OnInit();
    }

    public void _Open()
    {
        _Init();
        active = true;
        gameObject.SetActive(true);
        _OnOpen();
    }

    public void _Close()
    {
        if (active)
        {
            active = false;
            _OnClose();
        }
        gameObject.SetActive(false);
    }

    public virtual void _OnInit() { }
    public virtual void _OnOpen() { }
    public virtual void _OnClose() { }
    public virtual void _OnUpdate() { }
    public virtual void _OnRegEvent() { }
    public virtual void _OnUnregEvent() { }
}

public class UIRoot : MonoBehaviour
{
    public static UIRoot instance;
    public UIGame uiGame;

    /// <summary>Builds the game's UI under a root canvas with an event system, all windows closed.</summary>
    public static UIRoot Create()
    {
        GameObject root = new GameObject("UI Root", typeof(Canvas), typeof(EventSystem));
        instance = root.AddComponent<UIRoot>();
        instance.uiGame = New<UIGame>("Game UI", instance);
        return instance;
    }

    public static T New<T>(string name, Component parent) where T : Component
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        return go.GetComponent<T>() ?? go.AddComponent<T>();
    }
}

public class UIGame : MonoBehaviour
{
    public UIControlPanelWindow controlPanelWindow;
    public UIAssemblerWindow assemblerWindow;
    public UIStationWindow stationWindow;
    public UIStarmap starmap;
    public ManualBehaviour dashboard, techTree, dysonEditor, inventoryWindow, enemyBriefInfo;

    private void Awake()
    {
        controlPanelWindow = UIRoot.New<UIControlPanelWindow>("Control Panel Window", this);
        assemblerWindow = UIRoot.New<UIAssemblerWindow>("Assembler Window", this);
        stationWindow = UIRoot.New<UIStationWindow>("Station Window", this);
        starmap = UIRoot.New<UIStarmap>("Starmap", this);
        dashboard = UIRoot.New<ManualBehaviour>("Dashboard", this);
        techTree = UIRoot.New<ManualBehaviour>("Tech Tree", this);
        dysonEditor = UIRoot.New<ManualBehaviour>("Dyson Editor", this);
        inventoryWindow = UIRoot.New<ManualBehaviour>("Inventory", this);
        enemyBriefInfo = UIRoot.New<ManualBehaviour>("Enemy Brief Info", this);
        foreach (ManualBehaviour w in new ManualBehaviour[] { controlPanelWindow, assemblerWindow, stationWindow, starmap, dashboard, techTree, dysonEditor, inventoryWindow, enemyBriefInfo })
            w._Close();
    }

    public void OpenControlPanelWindow()
    {
        if (!controlPanelWindow.active) controlPanelWindow._Open();
    }

    public void ShutPlayerInventory() => inventoryWindow._Close();
    public void ShutTechTree() => techTree._Close();
    public void ShutDashboard() => dashboard._Close();
    public void ShutDysonEditorImmediately() => dysonEditor._Close();
    public void CloseEnemyBriefInfo() => enemyBriefInfo._Close();

    public void ShutAllFunctionWindow()
    {
        controlPanelWindow._Close();
        stationWindow._Close();
        assemblerWindow._Close();
        inventoryWindow._Close();
    }

    public void BeforeEnterFullScreenUI()
    {
        ShutPlayerInventory();
        CloseEnemyBriefInfo();
    }
}

public class UIButton : MonoBehaviour, IPointerClickHandler
{
    public struct TipSettings
    {
        public string tipTitle, tipText;
        public int corner, width, itemId;
        public Vector2 offset;
        public float delay;
    }

    public TipSettings tips;
    public int data;
    public bool highlighted;
    public event Action<int> onClick;
    public event Action<int> onRightClick;

    public void OnPointerClick(PointerEventData eventData)
    {
        if (eventData.button == PointerEventData.InputButton.Left) onClick?.Invoke(data);
        else if (eventData.button == PointerEventData.InputButton.Right) onRightClick?.Invoke(data);
    }
}

/// <summary>Writes its translated text into the Text beside it each frame.</summary>
public class Localizer : MonoBehaviour
{
    public string translation;

    /// <summary>
    /// Copies translation as it stands every frame. The game's Localizer looks its text up for the
    /// current language, but no lookup happens in this stub.
    /// </summary>
    private void Update()
    {
        Text text = GetComponent<Text>();
        if (text != null) text.text = translation;
    }
}

public class UIInputField : MonoBehaviour
{
    public InputField inputField;
}

public class UIAssemblerWindow : ManualBehaviour
{
    public UIButton copyButton;

    private void Awake()
    {
        copyButton = UIRoot.New<UIButton>("copy-button", this);
        Text text = UIRoot.New<Text>("Text", copyButton);
        text.text = Localization.isZHCN ? "复制" : "Copy";
        text.gameObject.AddComponent<Localizer>().translation = text.text;
    }
}

// ---------------- control panel ----------------

/// <summary>Row kinds; a row passes the type filter when bit (1 &lt;&lt; kind) is set.</summary>
public enum EControlPanelEntryType
{
    Planet = 0,
    InterstellarStation = 1,
    OrbitCollector = 2,
    LocalStation = 3,
    VeinCollector = 4,
    Dispenser = 5,
    BattleBase = 6,
    AllPlanets = 7
}

public struct ControlPanelTarget
{
    public int objType, objId, astroId;
    public EControlPanelEntryType entryType;
    public static ControlPanelTarget none;

    public ControlPanelTarget(int objType, int objId, int astroId, EControlPanelEntryType entryType)
    {
        this.objType = objType;
        this.objId = objId;
        this.astroId = astroId;
        this.entryType = entryType;
    }

    public bool isNull => objId == 0 && astroId == 0;
    public static bool operator ==(ControlPanelTarget a, ControlPanelTarget b) => a.objType == b.objType && a.objId == b.objId && a.astroId == b.astroId && a.entryType == b.entryType;
    public static bool operator !=(ControlPanelTarget a, ControlPanelTarget b) => !(a == b);
    public override bool Equals(object obj) => obj is ControlPanelTarget t && this == t;
    public override int GetHashCode() => HashCode.Combine(objType, objId, astroId, entryType);
}

public struct ControlPanelFilter
{
    /// <summary>Bit mask of row kinds; astroFilter is -1 for all, 0 for the local planet, a star's or a planet's astroId.</summary>
    public int typeFilter, astroFilter, sortMethod, stateFilter;
    public string tagFilter, searchFilter;
    public int[] itemsFilter;
    public int itemsFilterCount => itemsFilter?.Length ?? 0;
}

public class UIControlPanelWindow : ManualBehaviour
{
    public const int AllTypes = 0x7E;
    public ControlPanelFilter filter = new ControlPanelFilter { typeFilter = AllTypes, astroFilter = -1 };
    public UIControlPanelFilterPanel filterPanel;
    public UIControlPanelStationInspector stationInspector;
    public UIControlPanelDispenserInspector dispenserInspector;
    public ManualBehaviour currentInspector;
    public ControlPanelTarget selection;
    public HashSet<int> astroExpands = new HashSet<int>();
    public Font FONT_DIN = new Font("DIN"), FONT_SAIRASB = new Font("SAIRASB");
    private List<ControlPanelTarget> results = new List<ControlPanelTarget>();
    private List<int> resultPositions = new List<int> { 0 };
    private List<UIControlPanelObjectEntry> resultEntries = new List<UIControlPanelObjectEntry>();
    private bool needDetermineEntryVisible;
    private readonly List<UIControlPanelObjectEntry> _entryPool = new List<UIControlPanelObjectEntry>();

    private void Awake()
    {
        filterPanel = UIRoot.New<UIControlPanelFilterPanel>("Filter Panel", this);
        filterPanel.window = this;
        stationInspector = UIRoot.New<UIControlPanelStationInspector>("Station Inspector", this);
        dispenserInspector = UIRoot.New<UIControlPanelDispenserInspector>("Dispenser Inspector", this);
        stationInspector._Close();
        dispenserInspector._Close();
    }

    private void Update()
    {
        if (active) _OnUpdate();
    }

    public override void _OnInit()
    {
        selection = ControlPanelTarget.none;
        astroExpands.Clear();
    }

    public override void _OnOpen()
    {
        filterPanel._Open();
        DetermineFilterResults();
        DetermineEntryVisible();
    }

    public override void _OnClose()
    {
        SetCurrentInspector(null);
        filterPanel._Close();
    }

    public override void _OnUpdate()
    {
        if (needDetermineEntryVisible) DetermineEntryVisible();
        foreach (UIControlPanelObjectEntry entry in resultEntries)
            if (entry != null) entry._OnUpdate();
    }

    /// <summary>One planet header per planet with rows, then its stations and dispensers that pass every filter.</summary>
    public void DetermineFilterResults()
    {
        foreach (UIControlPanelObjectEntry entry in resultEntries)
            if (entry != null) Recycle(entry);
        results.Clear();
        resultEntries.Clear();
        resultPositions.Clear();
        resultPositions.Add(0);
        foreach (PlanetData planet in GameMain.data.galaxy.stars.SelectMany(s => s.planets))
        {
            if (!PassesAstroFilter(planet)) continue;
            List<ControlPanelTarget> rows = new List<ControlPanelTarget>();
            PlanetTransport transport = planet.factory.transport;
            foreach (StationComponent st in transport.stationPool.Where(s => s != null))
                AddIfPasses(rows, planet, st.entityId, KindOf(st), st.storage.Select(s => s.itemId));
            foreach (DispenserComponent d in transport.dispenserPool.Where(d => d != null))
                AddIfPasses(rows, planet, d.entityId, EControlPanelEntryType.Dispenser, new[] { d.filter });
            if (rows.Count == 0) continue;
            AddResult(new ControlPanelTarget(0, 0, planet.astroId, EControlPanelEntryType.Planet), 30);
            foreach (ControlPanelTarget row in rows) AddResult(row, 60);
        }
        needDetermineEntryVisible = true;
        ReconnSelectionOnDetermineResults();
    }

    private bool PassesAstroFilter(PlanetData planet)
    {
        int a = filter.astroFilter;
        if (a == -1) return true;
        if (a == 0) return planet == GameMain.localPlanet;
        return a % 100 == 0 ? planet.star.astroId == a : planet.astroId == a;
    }

    private static EControlPanelEntryType KindOf(StationComponent st)
        => st.isVeinCollector ? EControlPanelEntryType.VeinCollector
            : st.isCollector ? EControlPanelEntryType.OrbitCollector
            : st.isStellar ? EControlPanelEntryType.InterstellarStation : EControlPanelEntryType.LocalStation;

    private void AddIfPasses(List<ControlPanelTarget> rows, PlanetData planet, int entityId, EControlPanelEntryType kind, IEnumerable<int> items)
    {
        string name = planet.factory.ReadExtraInfoOnEntity(entityId) ?? "";
        if ((filter.typeFilter & (1 << (int)kind)) == 0) return;
        if (filter.itemsFilterCount > 0 && !items.Any(i => i > 0 && filter.itemsFilter.Contains(i))) return;
        if (!string.IsNullOrEmpty(filter.searchFilter) && name.IndexOf(filter.searchFilter, StringComparison.OrdinalIgnoreCase) < 0) return;
        rows.Add(new ControlPanelTarget(1, entityId, planet.astroId, kind));
    }

    private void AddResult(ControlPanelTarget target, int height)
    {
        results.Add(target);
        resultEntries.Add(null);
        resultPositions.Add(resultPositions[resultPositions.Count - 1] + height);
    }

    /// <summary>Planet rows and the rows of expanded planets are shown (registered); the others are hidden.</summary>
    public void DetermineEntryVisible()
    {
        for (int i = 0; i < results.Count; i++)
        {
            ControlPanelTarget t = results[i];
            bool show = t.entryType == EControlPanelEntryType.Planet || IsPlanetExpanded(t.astroId);
            if (show && resultEntries[i] == null) resultEntries[i] = Register(t);
            else if (!show && resultEntries[i] != null)
            {
                Recycle(resultEntries[i]);
                resultEntries[i] = null;
            }
        }
        needDetermineEntryVisible = false;
    }

    /// <summary>The local planet is expanded unless key 0 is present; another planet is expanded when its astroId is present.</summary>
    public bool IsPlanetExpanded(int astroId)
        => GameMain.localPlanet != null && GameMain.localPlanet.astroId == astroId ? !astroExpands.Contains(0) : astroExpands.Contains(astroId);

    public void SetPlanetEntryExpand(int index, bool expand)
    {
        int astroId = results[index].astroId;
        bool local = GameMain.localPlanet != null && GameMain.localPlanet.astroId == astroId;
        if (local == expand) astroExpands.Remove(local ? 0 : astroId);
        else astroExpands.Add(local ? 0 : astroId);
        DetermineEntryVisible();
    }

    private UIControlPanelObjectEntry Register(ControlPanelTarget target)
    {
        Type type = target.entryType switch
        {
            EControlPanelEntryType.Planet => typeof(UIControlPanelPlanetEntry),
            EControlPanelEntryType.VeinCollector => typeof(UIControlPanelAdvancedMinerEntry),
            EControlPanelEntryType.Dispenser => typeof(UIControlPanelDispenserEntry),
            _ => typeof(UIControlPanelStationEntry)
        };
        UIControlPanelObjectEntry entry = _entryPool.FirstOrDefault(e => e.GetType() == type);
        if (entry != null) _entryPool.Remove(entry);
        else entry = (UIControlPanelObjectEntry)UIRoot.New<Transform>("entry", this).gameObject.AddComponent(type);
        entry.window = this;
        entry.target = target;
        entry.inUse = true;
        entry.gameObject.SetActive(true);
        entry._OnRegEvent();
        return entry;
    }

    private void Recycle(UIControlPanelObjectEntry entry)
    {
        entry._OnUnregEvent();
        entry.inUse = false;
        entry.gameObject.SetActive(false);
        _entryPool.Add(entry);
    }

    public void ReconnSelectionOnDetermineResults()
    {
        if (!selection.isNull && !results.Contains(selection))
        {
            selection = ControlPanelTarget.none;
            SetCurrentInspector(null);
        }
    }

    public void FocusToEntryByObjId(int astroId, int objId, int objType, bool expand)
    {
        int index = results.FindIndex(t => t.astroId == astroId && t.objId == objId && t.objType == objType);
        if (index < 0) return;
        if (expand && !IsPlanetExpanded(astroId))
            SetPlanetEntryExpand(results.FindIndex(t => t.astroId == astroId && t.entryType == EControlPanelEntryType.Planet), true);
        Select(results[index]);
    }

    /// <summary>Selects a row and opens the inspector of its station or dispenser.</summary>
    public void Select(ControlPanelTarget target)
    {
        selection = target;
        PlanetFactory factory = GameMain.data.galaxy.PlanetById(target.astroId)?.factory;
        if (factory == null || target.objId <= 0)
        {
            SetCurrentInspector(null);
            return;
        }
        EntityData entity = factory.entityPool[target.objId];
        if (entity.stationId > 0)
        {
            stationInspector.factory = factory;
            stationInspector.station = factory.transport.stationPool[entity.stationId];
            SetCurrentInspector(stationInspector);
        }
        else
        {
            dispenserInspector.factory = factory;
            dispenserInspector.dispenser = factory.transport.dispenserPool[entity.dispenserId];
            SetCurrentInspector(dispenserInspector);
        }
    }

    private void SetCurrentInspector(ManualBehaviour inspector)
    {
        currentInspector?._Close();
        currentInspector = inspector;
        inspector?._Open();
    }
}

public class UIControlPanelFilterPanel : ManualBehaviour
{
    public UIControlPanelWindow window;
    public UIComboBox astroFilterBox;
    public InputField tagFilterInput, searchFilterInput;

    private void Awake()
    {
        astroFilterBox = UIRoot.New<UIComboBox>("Astro Filter Box", this);
        astroFilterBox.mainLabel = UIRoot.New<Text>("Main Label", astroFilterBox);
        astroFilterBox.emptyText = UIRoot.New<Text>("Empty Text", astroFilterBox);
        astroFilterBox.entryPrefab = UIRoot.New<UIComboBoxItem>("Entry Prefab", astroFilterBox);
        astroFilterBox.entryPrefab.text = UIRoot.New<Text>("Text", astroFilterBox.entryPrefab);
        astroFilterBox.searchInput = UIRoot.New<InputField>("Search", astroFilterBox);
        astroFilterBox.onItemIndexChange += OnAstroFilterChange;
        tagFilterInput = UIRoot.New<InputField>("Tag Filter", this);
        searchFilterInput = UIRoot.New<InputField>("Search Filter", this);
    }

    public override void _OnOpen()
    {
        ReconstructAstroFilterBox();
        RefreshFilterUI();
    }

    /// <summary>Two pinned entries (all, the local planet), then each star's headline and its planets.</summary>
    public void ReconstructAstroFilterBox()
    {
        bool events = astroFilterBox.onChangeEventEnabled;
        astroFilterBox.onChangeEventEnabled = false;
        astroFilterBox.ClearEntries();
        astroFilterBox.AddEntry(new UIComboBox.EntryData(Localization.isZHCN ? "全部星系" : "All star systems", -1));
        astroFilterBox.AddEntry(new UIComboBox.EntryData(Localization.isZHCN ? "当前星球" : "Current planet", 0));
        foreach (StarData star in GameMain.data.galaxy.stars.Where(s => s.planets.Count > 0))
        {
            astroFilterBox.AddEntry(new UIComboBox.EntryData(star.displayName, star.astroId));
            foreach (PlanetData planet in star.planets) astroFilterBox.AddEntry(new UIComboBox.EntryData(planet.displayName, planet.astroId));
        }
        astroFilterBox.onChangeEventEnabled = events;
        RefreshAstroFilterBox();
    }

    /// <summary>Selects the entry of the current astro filter without raising the change event.</summary>
    public void RefreshAstroFilterBox()
    {
        bool events = astroFilterBox.onChangeEventEnabled;
        astroFilterBox.onChangeEventEnabled = false;
        for (int i = 0; i < astroFilterBox.entryCount; i++)
        {
            if (astroFilterBox.GetEntry(i).value != window.filter.astroFilter) continue;
            astroFilterBox.selectedIndex = i;
            break;
        }
        astroFilterBox.onChangeEventEnabled = events;
    }

    public void RefreshFilterUI()
    {
        RefreshAstroFilterBox();
        tagFilterInput.text = window.filter.tagFilter ?? "";
        searchFilterInput.text = window.filter.searchFilter ?? "";
    }

    private void OnAstroFilterChange()
    {
        UIComboBox.EntryData entry = astroFilterBox.GetEntry(astroFilterBox.selectedIndex);
        if (entry == null) return;
        ControlPanelFilter f = window.filter;
        f.astroFilter = entry.value;
        window.filter = f;
        window.DetermineFilterResults();
        window.DetermineEntryVisible();
    }
}

public class UIControlPanelObjectEntry : ManualBehaviour
{
    /// <summary>Seconds the content takes to fade in after the row registers.</summary>
    public const float FadeSeconds = 0.5f;
    public UIControlPanelWindow window;
    public bool inUse;
    public ControlPanelTarget target;
    public UIButton selectButton;
    public float contentAlpha;

    public bool isTargetDataValid => inUse && !target.isNull && GameMain.data.galaxy.PlanetById(target.astroId) != null;

    protected virtual void Awake()
    {
        selectButton = UIRoot.New<UIButton>("select-button", this);
        selectButton.onClick += OnSelectButtonClick;
    }

    public override void _OnRegEvent() => contentAlpha = 0f;

    public override void _OnUpdate()
    {
        if (contentAlpha < 1f) contentAlpha = Mathf.Min(1f, contentAlpha + Time.deltaTime / FadeSeconds);
        selectButton.highlighted = window.selection == target;
    }

    public void OnSelectButtonClick(int obj) => window.Select(target);

    protected StationComponent ResolveStation()
    {
        PlanetFactory factory = GameMain.data.galaxy.PlanetById(target.astroId).factory;
        return factory.transport.stationPool[factory.entityPool[target.objId].stationId];
    }
}

public class UIControlPanelStorageItem : MonoBehaviour
{
    public UIButton itemButton;

    private void Awake() => itemButton = UIRoot.New<UIButton>("item-button", this);

    internal void Show(StationComponent station, int index)
        => itemButton.tips.itemId = station != null && index < station.storage.Length ? station.storage[index].itemId : 0;
}

public class UIControlPanelStationEntry : UIControlPanelObjectEntry
{
    public UIControlPanelStorageItem storageItem0, storageItem1, storageItem2, storageItem3, storageItem4;
    public StationComponent station;

    protected override void Awake()
    {
        base.Awake();
        storageItem0 = UIRoot.New<UIControlPanelStorageItem>("storage-item-0", this);
        storageItem1 = UIRoot.New<UIControlPanelStorageItem>("storage-item-1", this);
        storageItem2 = UIRoot.New<UIControlPanelStorageItem>("storage-item-2", this);
        storageItem3 = UIRoot.New<UIControlPanelStorageItem>("storage-item-3", this);
        storageItem4 = UIRoot.New<UIControlPanelStorageItem>("storage-item-4", this);
    }

    public override void _OnRegEvent()
    {
        base._OnRegEvent();
        station = ResolveStation();
    }

    public override void _OnUnregEvent() => station = null;

    public override void _OnUpdate()
    {
        base._OnUpdate();
        UIControlPanelStorageItem[] items = { storageItem0, storageItem1, storageItem2, storageItem3, storageItem4 };
        for (int i = 0; i < items.Length; i++) items[i].Show(station, i);
    }
}

public class UIControlPanelAdvancedMinerEntry : UIControlPanelObjectEntry
{
    public UIControlPanelStorageItem storageItem;
    public StationComponent station;

    protected override void Awake()
    {
        base.Awake();
        storageItem = UIRoot.New<UIControlPanelStorageItem>("storage-item", this);
    }

    public override void _OnRegEvent()
    {
        base._OnRegEvent();
        station = ResolveStation();
    }

    public override void _OnUnregEvent() => station = null;

    public override void _OnUpdate()
    {
        base._OnUpdate();
        storageItem.Show(station, 0);
    }
}

public class UIControlPanelDispenserEntry : UIControlPanelObjectEntry { }

public class UIControlPanelPlanetEntry : UIControlPanelObjectEntry
{
    public PlanetData planet;
    public UIButton navigationButton;
    public bool expanded;

    protected override void Awake()
    {
        base.Awake();
        Transform banner = UIRoot.New<Transform>("banner", this);
        navigationButton = UIRoot.New<UIButton>("navigation-button", banner);
        navigationButton.transform.anchoredPosition = new Vector2(-12f, 0f);
        navigationButton.onClick += _ => GameMain.mainPlayer.navigation.indicatorAstroId = planet.astroId;
    }

    public override void _OnRegEvent()
    {
        base._OnRegEvent();
        planet = GameMain.data.galaxy.PlanetById(target.astroId);
    }

    public override void _OnUpdate()
    {
        base._OnUpdate();
        expanded = window.IsPlanetExpanded(target.astroId);
    }
}

public class UIControlPanelStationInspector : ManualBehaviour
{
    public PlanetFactory factory;
    public StationComponent station;
    public InputField nameInput;
    public UIControlPanelStationStorage[] storageUIs = new UIControlPanelStationStorage[5];
    public UIControlPanelVeinCollectorPanel veinCollectorPanel;

    public PlanetTransport transport => factory?.transport;

    private void Awake()
    {
        nameInput = UIRoot.New<InputField>("Name", this);
        for (int i = 0; i < storageUIs.Length; i++) storageUIs[i] = UIRoot.New<UIControlPanelStationStorage>("storage-" + i, this);
        veinCollectorPanel = UIRoot.New<UIControlPanelVeinCollectorPanel>("Vein Collector Panel", this);
    }

    public override void _OnOpen()
    {
        nameInput.text = factory.ReadExtraInfoOnEntity(station.entityId) ?? "";
        for (int i = 0; i < storageUIs.Length; i++)
        {
            UIControlPanelStationStorage row = storageUIs[i];
            row.masterInspector = this;
            row.factory = factory;
            row.station = station;
            row.index = i;
            if (i < station.storage.Length) row._Open();
            else row._Close();
        }
        veinCollectorPanel.factory = factory;
        veinCollectorPanel.station = station;
        if (station.isVeinCollector) veinCollectorPanel._Open();
        else veinCollectorPanel._Close();
    }

    public override void _OnClose()
    {
        foreach (UIControlPanelStationStorage row in storageUIs) row._Close();
        veinCollectorPanel._Close();
    }
}

public class UIControlPanelDispenserInspector : ManualBehaviour
{
    public PlanetFactory factory;
    public DispenserComponent dispenser;
}

/// <summary>One storage slot of the inspected station; items move only when the station is on the local planet.</summary>
public class UIControlPanelStationStorage : ManualBehaviour
{
    public UIControlPanelStationInspector masterInspector;
    public PlanetFactory factory;
    public StationComponent station;
    public int index;
    public UIButton itemButton, takeBackButton;
    public Image itemImage;
    public Button localSdButton, remoteSdButton;
    public bool popMenuOpen;

    public bool isStationDataValid => station != null && station.id > 0 && factory != null && index < station.storage.Length;
    public bool isLocal => factory != null && GameMain.localPlanet != null && factory.planet == GameMain.localPlanet;

    private void Awake()
    {
        itemButton = UIRoot.New<UIButton>("item-button", this);
        itemImage = itemButton.gameObject.AddComponent<Image>();
        itemButton.onClick += _ => OnItemIconMouseDown(new PointerEventData(null) { button = PointerEventData.InputButton.Left });
        itemButton.onRightClick += _ => OnItemIconMouseDown(new PointerEventData(null) { button = PointerEventData.InputButton.Right });
        takeBackButton = UIRoot.New<UIButton>("take-back-button", this);
        takeBackButton.onClick += OnTakeBackButtonClick;
        localSdButton = UIRoot.New<Button>("local-sd-button", this);
        remoteSdButton = UIRoot.New<Button>("remote-sd-button", this);
    }

    public override void _OnOpen() => OnDataChange();

    public void OnDataChange()
    {
        int itemId = station.storage[index].itemId;
        itemImage.sprite = LDB.items.Select(itemId)?.iconSprite;
        itemButton.tips.itemId = itemId;
    }

    public void ClosePopMenu() => popMenuOpen = false;

    /// <summary>Right click takes the slot's items into an empty hand; left click puts the held item into its slot.</summary>
    public void OnItemIconMouseDown(PointerEventData evt)
    {
        if (!isLocal) return;
        Player player = GameMain.mainPlayer;
        ref StationStore store = ref station.storage[index];
        if (evt.button == PointerEventData.InputButton.Right && player.inhandItemId == 0 && store.itemId > 0 && store.count > 0)
        {
            player.inhandItemId = store.itemId;
            player.inhandItemCount = store.count;
            store.count = 0;
        }
        else if (evt.button == PointerEventData.InputButton.Left && player.inhandItemId > 0 && player.inhandItemId == store.itemId)
        {
            int put = Math.Min(player.inhandItemCount, store.max - store.count);
            store.count += put;
            player.inhandItemCount -= put;
            if (player.inhandItemCount == 0) player.inhandItemId = 0;
        }
        OnDataChange();
    }

    /// <summary>Returns the slot's items to the player's package.</summary>
    public void OnTakeBackButtonClick(int obj)
    {
        if (!isLocal) return;
        ref StationStore store = ref station.storage[index];
        if (store.count > 0) GameMain.mainPlayer.package.AddItem(store.itemId, store.count);
        store.count = 0;
        OnDataChange();
    }
}

public class UIControlPanelVeinCollectorPanel : ManualBehaviour
{
    public PlanetFactory factory;
    public StationComponent station;

    public bool isLocal => factory != null && GameMain.localPlanet != null && factory.planet == GameMain.localPlanet;

    /// <summary>Takes the collector's product into an empty hand.</summary>
    public void OnProductIconClick(int obj)
    {
        if (!isLocal) return;
        Player player = GameMain.mainPlayer;
        ref StationStore store = ref station.storage[0];
        if (player.inhandItemId != 0 || store.count <= 0) return;
        player.inhandItemId = store.itemId;
        player.inhandItemCount = store.count;
        store.count = 0;
    }
}

// ---------------- station window ----------------

public class UIStationWindow : ManualBehaviour
{
    public PlanetFactory factory;
    public int stationId;
    public UIStationStorage[] storageUIs = new UIStationStorage[5];

    private void Awake()
    {
        for (int i = 0; i < storageUIs.Length; i++) storageUIs[i] = UIRoot.New<UIStationStorage>("storage-" + i, this);
    }

    public override void _OnOpen()
    {
        StationComponent station = factory.transport.stationPool[stationId];
        for (int i = 0; i < storageUIs.Length; i++)
        {
            storageUIs[i].stationWindow = this;
            storageUIs[i].station = station;
            storageUIs[i].index = i;
            if (i < station.storage.Length) storageUIs[i]._Open();
            else storageUIs[i]._Close();
        }
    }
}

public class UIStationStorage : ManualBehaviour
{
    public UIStationWindow stationWindow;
    public StationComponent station;
    public int index;
    public UIButton itemButton;
    public Image itemImage;
    public bool popMenuOpen;

    private void Awake()
    {
        itemButton = UIRoot.New<UIButton>("item-button", this);
        itemImage = itemButton.gameObject.AddComponent<Image>();
    }

    public override void _OnOpen() => itemImage.sprite = LDB.items.Select(station.storage[index].itemId)?.iconSprite;

    public void ClosePopMenu() => popMenuOpen = false;
}

// ---------------- star map ----------------

public class UIStarmapPlanet
{
    public PlanetData planet;
}

public class UIStarmapStar
{
    public StarData star;
}

public class UIStarmapHive { }

public class UIStarmapCameraController
{
    public PlanetData viewPlanet;
    public StarData viewStar;
    public double viewDistance;

    /// <summary>
    /// Only the planet, star and distance are stored, and no camera moves. Hive, enemy, position,
    /// minDistance, immediate and lookAt are ignored.
    /// </summary>
    public void SetViewTarget(PlanetData planet, StarData star, UIStarmapHive hive, object enemy, VectorLF3 position, double distance, double minDistance, bool immediate, bool lookAt)
    {
        viewPlanet = planet;
        viewStar = star;
        viewDistance = distance;
    }
}

public class UIStarmap : ManualBehaviour
{
    public StarData viewStar;
    public UIStarmapPlanet focusPlanet;
    public UIStarmapStar focusStar;
    public UIStarmapHive focusHive;
    public int focusEnemyId;
    public string focusName;
    public UIStarmapPlanet[] planetUIs;
    public UIStarmapCameraController screenCameraController = new UIStarmapCameraController();

    public override void _OnOpen()
        => planetUIs = GameMain.data.galaxy.stars.SelectMany(s => s.planets).Select(p => new UIStarmapPlanet { planet = p }).ToArray();

    /// <summary>
    /// Opens at once with no fade, unlike the game's star map.
    /// </summary>
    public void FadeIn() => _Open();

    /// <summary>
    /// Only records the star, and immediate is ignored.
    /// </summary>
    public void SetViewStar(StarData star, bool immediate) => viewStar = star;

    public void OnFocusTargetChange() => focusName = focusPlanet?.planet.displayName ?? focusStar?.star.displayName;
}

// ---------------- windows the item-under-pointer lookup reads ----------------

public class UIReplicatorWindow : MonoBehaviour
{
    /// <summary>
    /// Nothing in this stub sets these, so the array stays null and mouseRecipeIndex stays -1. In
    /// the game they follow the pointer over the replicator's recipes.
    /// </summary>
    private RecipeProto[] recipeProtoArray;
    private int mouseRecipeIndex = -1;
}

public class UIStorageGrid : MonoBehaviour
{
    /// <summary>
    /// Nothing in this stub sets these, so the storage stays null and both mouse coordinates stay
    /// -1. In the game they track the grid cell under the pointer.
    /// </summary>
    private StorageComponent storage;
    private int mouseOnX = -1, mouseOnY = -1;
    public int colCount = 10;
}

public class UIStatisticsWindow
{
    public bool isProductionTab;
}

public class ProductEntryData
{
    public int itemId;
}

public class UIProductEntry : MonoBehaviour
{
    public UIStatisticsWindow productionStatWindow;
    public ProductEntryData entryData;
}
