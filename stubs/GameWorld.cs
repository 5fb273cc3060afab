// Stand-in for the game's world: stars and planets, each planet's factory with its entities,
// stations, dispensers and power consumers, the galactic transport, the player and the item and
// model tables. The host builds a small world with the Add... methods; the rest does the plain
// work the game would.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static class GameMain
{
    public static GameData data;
    public static bool isPaused;
    public static Player mainPlayer => data?.mainPlayer;
    public static PlanetData localPlanet => data?.localPlanet;
    public static StarData localStar => data?.localStar;
    public static GameHistoryData history => data?.history;
}

public class GameData
{
    public GalaxyData galaxy = new GalaxyData();
    public GalacticTransport galacticTransport = new GalacticTransport();
    public GameHistoryData history = new GameHistoryData();
    public Player mainPlayer = new Player();
    public PlanetData localPlanet;
    public StarData localStar;
}

public class GameHistoryData
{
    public int localStationExtraStorage;
    public int remoteStationExtraStorage;
}

public class GalaxyData
{
    public List<StarData> stars = new List<StarData>();

    public PlanetData PlanetById(int planetId) => stars.SelectMany(s => s.planets).FirstOrDefault(p => p.id == planetId);

    /// <summary>A star's astroId is its index (from 1) times 100.</summary>
    public StarData AddStar(string name)
    {
        StarData star = new StarData { index = stars.Count + 1, name = name };
        star.astroId = star.index * 100;
        stars.Add(star);
        return star;
    }
}

public class StarData
{
    public int index;
    public int astroId;
    public string name;
    public string displayName => name;
    public List<PlanetData> planets = new List<PlanetData>();

    /// <summary>A planet's astroId (and id) is its star's astroId plus its index from 1; it gets a factory.</summary>
    public PlanetData AddPlanet(string name, float realRadius = 200f)
    {
        PlanetData planet = new PlanetData { star = this, displayName = name, realRadius = realRadius };
        planet.id = planet.astroId = astroId + planets.Count + 1;
        planet.factory = new PlanetFactory(planet);
        planets.Add(planet);
        return planet;
    }
}

public class PlanetData
{
    public int id;
    public int astroId;
    public StarData star;
    public string displayName;
    public float realRadius;
    public PlanetFactory factory;
}

public struct EntityData
{
    public int id;
    public int modelIndex;
    public int stationId;
    public int dispenserId;
}

public struct PowerConsumerComponent
{
    public int id;
    public long workEnergyPerTick;
}

public class PowerSystem
{
    public PowerConsumerComponent[] consumerPool = new PowerConsumerComponent[1];

    public int NewConsumer(long workEnergyPerTick)
    {
        int id = consumerPool.Length;
        Array.Resize(ref consumerPool, id + 1);
        consumerPool[id] = new PowerConsumerComponent { id = id, workEnergyPerTick = workEnergyPerTick };
        return id;
    }
}

public class PlanetFactory
{
    public PlanetData planet;
    public EntityData[] entityPool = new EntityData[1];
    public PlanetTransport transport;
    public PowerSystem powerSystem = new PowerSystem();
    private readonly Dictionary<int, string> _extraInfo = new Dictionary<int, string>();

    public PlanetFactory(PlanetData planet)
    {
        this.planet = planet;
        transport = new PlanetTransport(this);
    }

    public int planetId => planet.id;

    public string ReadExtraInfoOnEntity(int entityId) => _extraInfo.TryGetValue(entityId, out string info) ? info : null;

    public void WriteExtraInfoOnEntity(int entityId, string info) => _extraInfo[entityId] = info;

    private int NewEntity(int modelIndex)
    {
        int id = entityPool.Length;
        Array.Resize(ref entityPool, id + 1);
        entityPool[id] = new EntityData { id = id, modelIndex = modelIndex };
        return id;
    }

    /// <summary>Builds a station of the given model with empty slots; interstellar ones join the galactic transport.</summary>
    public StationComponent AddStation(int modelIndex, int slotCount, bool stellar = false, bool collector = false, bool veinCollector = false, string name = null)
    {
        int entityId = NewEntity(modelIndex);
        StationComponent station = new StationComponent
        {
            id = transport.stationCursor++, entityId = entityId, planetId = planet.id, isStellar = stellar, isCollector = collector, isVeinCollector = veinCollector,
            storage = new StationStore[slotCount], priorityLocks = new StationPriorityLock[slotCount], slots = new SlotData[slotCount], needs = new int[slotCount],
            workDroneOrders = new LocalLogisticOrder[4], workShipOrders = new RemoteLogisticOrder[4],
            pcId = powerSystem.NewConsumer(stellar ? 500000 : 100000), tripRangeDrones = 1.0, tripRangeShips = 240000.0, warpEnableDist = 12000.0, deliveryDrones = 100, deliveryShips = 100
        };
        Array.Resize(ref transport.stationPool, station.id + 1);
        transport.stationPool[station.id] = station;
        entityPool[entityId].stationId = station.id;
        if (stellar) GameMain.data.galacticTransport.AddStation(station);
        if (name != null) WriteExtraInfoOnEntity(entityId, name);
        return station;
    }

    public DispenserComponent AddDispenser(int modelIndex, int filter)
    {
        int entityId = NewEntity(modelIndex);
        DispenserComponent dispenser = new DispenserComponent { id = transport.dispenserPool.Length, entityId = entityId, filter = filter, pcId = powerSystem.NewConsumer(200000) };
        Array.Resize(ref transport.dispenserPool, dispenser.id + 1);
        transport.dispenserPool[dispenser.id] = dispenser;
        entityPool[entityId].dispenserId = dispenser.id;
        return dispenser;
    }
}

public enum ELogisticStorage { None, Supply, Demand }
public enum ERemoteRoutePriority { Ignore, Normal, Designated, Priority }
public enum EPlayerDeliveryMode { None, Recycle, Supply, Both }
public enum EStorageDeliveryMode { None, Supply, Demand }

public struct StationStore
{
    public int itemId, count, max, localOrder, remoteOrder;
    public ELogisticStorage localLogic, remoteLogic;
}

public struct StationPriorityLock
{
    public byte priorityIndex;
    public byte lockTick;
}

/// <summary>A belt slot of the station; storageIdx is the storage slot it serves, from 1 (0 = none).</summary>
public struct SlotData
{
    public int storageIdx;
}

public struct LocalLogisticOrder
{
    public int itemId, thisIndex, otherStationId, otherIndex;
}

public struct RemoteLogisticOrder
{
    public int itemId, thisIndex, otherStationGId, otherIndex;
}

public class StationComponent
{
    public int id, gid, entityId, pcId, planetId;
    public bool isStellar, isCollector, isVeinCollector;
    public StationStore[] storage;
    public StationPriorityLock[] priorityLocks;
    public SlotData[] slots;
    public LocalLogisticOrder[] workDroneOrders;
    public RemoteLogisticOrder[] workShipOrders;
    public int[] needs;
    public bool droneAutoReplenish, shipAutoReplenish, includeOrbitCollector, warperNecessary;
    public double tripRangeDrones, tripRangeShips, warpEnableDist;
    public int deliveryDrones, deliveryShips, pilerCount;
    public ERemoteRoutePriority routePriority;
    public long remoteGroupMask;

    /// <summary>What each demanding slot still lacks.</summary>
    public void UpdateNeeds()
    {
        // Here each needs entry is the missing count of a demand slot. In the game, an entry holds
        // the slot's item id while its count is below max.
        for (int i = 0; i < storage.Length; i++)
        {
            bool demand = storage[i].localLogic == ELogisticStorage.Demand || storage[i].remoteLogic == ELogisticStorage.Demand;
            needs[i] = demand ? Math.Max(0, storage[i].max - storage[i].count) : 0;
        }
    }
}

public class DispenserComponent
{
    public int id, entityId, pcId, filter;
    public EPlayerDeliveryMode playerMode;
    public EStorageDeliveryMode storageMode;
    public bool courierAutoReplenish;
}

/// <summary>A supply slot paired with a demand slot of the same item.</summary>
public struct TrafficPair
{
    public int supplyId, supplyIndex, demandId, demandIndex;
}

public class PlanetTransport
{
    public PlanetFactory factory;
    public StationComponent[] stationPool = new StationComponent[1];
    public int stationCursor = 1;
    public DispenserComponent[] dispenserPool = new DispenserComponent[1];
    /// <summary>Drone routes as last computed by RefreshStationTraffic.</summary>
    public List<TrafficPair> localPairs = new List<TrafficPair>();

    public PlanetTransport(PlanetFactory factory)
    {
        this.factory = factory;
    }

    /// <summary>Sets a slot; the items of a replaced item go to the player's package, or are destroyed without a player.</summary>
    public void SetStationStorage(int stationId, int storageIdx, int itemId, int itemCountMax, ELogisticStorage localLogic, ELogisticStorage remoteLogic, Player player)
    {
        StationComponent station = stationPool[stationId];
        ref StationStore store = ref station.storage[storageIdx];
        if (store.itemId != itemId)
        {
            if (store.count > 0 && player != null) player.package.AddItem(store.itemId, store.count);
            store.count = 0;
            store.localOrder = 0;
            store.remoteOrder = 0;
        }
        store.itemId = itemId;
        store.max = itemId > 0 ? itemCountMax : 0;
        store.localLogic = itemId > 0 ? localLogic : ELogisticStorage.None;
        store.remoteLogic = itemId > 0 ? remoteLogic : ELogisticStorage.None;
        station.UpdateNeeds();
    }

    public void RefreshStationTraffic(int keyStationId)
    {
        // keyStationId is ignored here. Every supply and demand slot on the planet is paired again
        // without checking trip range, unlike the game, where drone routes only join stations
        // within the drones' range.
        localPairs = GalacticTransport.Pair(stationPool.Where(s => s != null), false, (a, b) => true);
    }

    public void SetDispenserFilter(int dispenserId, int filter) => dispenserPool[dispenserId].filter = filter;
    public void SetDispenserPlayerDeliveryMode(int dispenserId, EPlayerDeliveryMode mode) => dispenserPool[dispenserId].playerMode = mode;
    public void SetDispenserStorageDeliveryMode(int dispenserId, EStorageDeliveryMode mode) => dispenserPool[dispenserId].storageMode = mode;
}

public class GalacticTransport
{
    public StationComponent[] stationPool = new StationComponent[1];
    public int stationCursor = 1;
    public HashSet<long> station2stationRoutes = new HashSet<long>();
    /// <summary>Ship routes as last computed by RefreshTraffic; a station with point-to-point routes trades only with its partners.</summary>
    public List<TrafficPair> remotePairs = new List<TrafficPair>();
    public int refreshCount;

    internal void AddStation(StationComponent station)
    {
        station.gid = stationCursor++;
        Array.Resize(ref stationPool, station.gid + 1);
        stationPool[station.gid] = station;
    }

    public long CalculateStation2StationKey(int gid0, int gid1)
        => ((long)Math.Min(gid0, gid1) << 32) | (uint)Math.Max(gid0, gid1);

    public void RefreshTraffic(int keyStationGId)
    {
        refreshCount++;
        // keyStationGId is ignored, and pairs are formed without checking ship range, unlike the
        // game, where tripRangeShips limits which interstellar stations trade with each other.
        remotePairs = Pair(stationPool.Where(s => s != null), true, Linked);
    }

    private bool Linked(StationComponent a, StationComponent b)
    {
        bool aRouted = station2stationRoutes.Any(k => (int)(k >> 32) == a.gid || (int)(k & 0xFFFFFFFFL) == a.gid);
        bool bRouted = station2stationRoutes.Any(k => (int)(k >> 32) == b.gid || (int)(k & 0xFFFFFFFFL) == b.gid);
        return !aRouted && !bRouted || station2stationRoutes.Contains(CalculateStation2StationKey(a.gid, b.gid));
    }

    internal static List<TrafficPair> Pair(IEnumerable<StationComponent> stations, bool remote, Func<StationComponent, StationComponent, bool> allowed)
    {
        List<TrafficPair> pairs = new List<TrafficPair>();
        List<StationComponent> list = stations.ToList();
        foreach (StationComponent s in list)
            for (int i = 0; i < s.storage.Length; i++)
                foreach (StationComponent d in list)
                    for (int j = 0; j < d.storage.Length; j++)
                    {
                        ELogisticStorage supply = remote ? s.storage[i].remoteLogic : s.storage[i].localLogic;
                        ELogisticStorage demand = remote ? d.storage[j].remoteLogic : d.storage[j].localLogic;
                        if (s != d && s.storage[i].itemId > 0 && s.storage[i].itemId == d.storage[j].itemId
                            && supply == ELogisticStorage.Supply && demand == ELogisticStorage.Demand && allowed(s, d))
                            pairs.Add(new TrafficPair { supplyId = remote ? s.gid : s.id, supplyIndex = i, demandId = remote ? d.gid : d.id, demandIndex = j });
                    }
        return pairs;
    }
}

public class PlayerNavigation
{
    public int indicatorAstroId;
}

public class Player
{
    public int inhandItemId;
    public int inhandItemCount;
    public bool combatState;
    public StorageComponent package = new StorageComponent(40);
    public PlayerNavigation navigation = new PlayerNavigation();
}

public class StorageComponent
{
    public struct GRID
    {
        public int itemId;
        public int count;
    }

    public GRID[] grids;

    public StorageComponent(int size)
    {
        grids = new GRID[size];
    }

    /// <summary>Adds to the grid holding the item, else to the first empty one; returns what fitted.</summary>
    public int AddItem(int itemId, int count)
    {
        // The game's package caps each grid at the item's stack size and spills into further
        // grids. This stub puts any count into a single grid, so the result is the full count, or
        // 0 when no grid holds the item and none is empty.
        int index = Array.FindIndex(grids, g => g.itemId == itemId);
        if (index < 0) index = Array.FindIndex(grids, g => g.itemId == 0);
        if (index < 0) return 0;
        grids[index].itemId = itemId;
        grids[index].count += count;
        return count;
    }

    public int GetItemCount(int itemId) => grids.Where(g => g.itemId == itemId).Sum(g => g.count);
}

public struct VectorLF3
{
    public double x, y, z;
    public static VectorLF3 zero => new VectorLF3();
}

public class ItemProto
{
    public int ID;
    public string name;
    public Sprite iconSprite;
}

public class PrefabDesc
{
    public int stationMaxItemCount;
}

public class ModelProto
{
    public int ID;
    public PrefabDesc prefabDesc;
}

public class RecipeProto
{
    public int ID;
    public int[] Results;
}

public class ProtoSet<T>
{
    private readonly Dictionary<int, T> _byId = new Dictionary<int, T>();
    public T Select(int id) => _byId.TryGetValue(id, out T proto) ? proto : default;
    public void Add(int id, T proto) => _byId[id] = proto;
}

public static class LDB
{
    public static ProtoSet<ItemProto> items = new ProtoSet<ItemProto>();
    public static ProtoSet<ModelProto> models = new ProtoSet<ModelProto>();
}
