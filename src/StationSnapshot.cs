/*
 * Holds plain data copied from a logistics station: its kind, item slots, transport settings,
 * priorities and route partners. A summary method turns it into one line of text. PasteResult
 * counts what happened to each part when this data is applied.
 */
using System.Text;

namespace ControlPanelPlus;

public sealed class SlotSnapshot
{
    public int itemId;
    public int max;
    public ELogisticStorage localLogic;
    public ELogisticStorage remoteLogic;
}

public sealed class StationSnapshot
{
    public string name = "";
    public bool isStellar;
    public bool isCollector;
    public bool isVeinCollector;
    public int planetId;
    /// <summary>
    /// Summary reads itemId from every element, so each element must be non-null.
    /// </summary>
    public SlotSnapshot[] slots;

    public bool droneAutoReplenish;
    public bool shipAutoReplenish;
    public long workEnergyPerTick;
    public double tripRangeDrones;
    public double tripRangeShips;
    public double warpEnableDist;
    public int deliveryDrones;
    public int deliveryShips;
    public int pilerCount;
    public bool includeOrbitCollector;
    public bool warperNecessary;

    public byte[] priorityIndex;
    public byte[] priorityLockTick;
    public ERemoteRoutePriority routePriority;
    public long remoteGroupMask;
    public int[] p2pPartners;

    /// <summary>
    /// True for both orbital collectors and vein collectors.
    /// </summary>
    public bool IsMiner => isCollector || isVeinCollector;

    /// <summary>
    /// Counts only slots with itemId above zero. The kind label is chosen in this order: orbital
    /// collector, vein collector, interstellar, planetary. For example, an interstellar station
    /// with 3 of 5 slots in use and no partners gives "Interstellar Station slots=3 name=…
    /// routePriority=… group=…".
    /// </summary>
    public string Summary()
    {
        int slotCount = 0;
        if (slots != null)
            for (int index = 0; index < slots.Length; index++)
                if (slots[index].itemId > 0)
                    slotCount++;
        StringBuilder sb = new StringBuilder();
        sb.Append(isCollector ? Lang.T("轨道采集器", "Orbital Collector")
            : isVeinCollector ? Lang.T("大型采矿机", "Vein Collector")
            : isStellar ? Lang.T("星际物流站", "Interstellar Station")
            : Lang.T("行星内物流站", "Planetary Station"));
        sb.Append(Lang.T(" 槽位=", " slots=")).Append(slotCount);
        sb.Append(Lang.T(" 名称=\"", " name=\"")).Append(name).Append('"');
        sb.Append(Lang.T(" 航路优先级=", " routePriority=")).Append(routePriority);
        sb.Append(Lang.T(" 分组=", " group=")).Append(remoteGroupMask);
        // The partner count appears only when at least one partner is present.
        if (p2pPartners != null && p2pPartners.Length > 0)
            sb.Append(Lang.T(" P2P伙伴=", " p2pPartners=")).Append(p2pPartners.Length);
        return sb.ToString();
    }
}

/// <summary>
/// Holds per-category outcome counts, plus flags showing whether settings and priority were
/// applied.
/// </summary>
internal sealed class PasteResult
{
    public int slotsApplied;
    public int slotsSkipped;
    public int slotsConflict;
    public int slotsLost;
    public bool settings;
    public bool priority;
    public int routesAdded;
    public string skippedReason = "";
}
