/*
 * Plain data holders for copied station and dispenser settings and for the outcome of pasting
 * them, with short summaries that use Lang.T to pick Chinese or English text. They hold values
 * only and do not read or write game objects.
 */
namespace ControlPanelPlus;

using System.Text;
using UnityEngine;

/// <summary>
/// One storage slot's setting: item, maximum count and the local and remote logistic modes.
/// </summary>
public sealed class SlotSnapshot
{
    public int itemId;
    public int max;
    public ELogisticStorage localLogic;
    public ELogisticStorage remoteLogic;
}

/// <summary>
/// One station's settings: kind flags, storage slots, logistics settings, the remote route
/// priority, the group mask and the point-to-point partner set.
/// </summary>
public sealed class StationSnapshot
{
    public bool isStellar;
    public bool isCollector;
    public bool isVeinCollector;
    public int planetId;
    /// <summary>
    /// Starts as an empty string rather than null, so Summary always prints a quoted name.
    /// </summary>
    public string name = "";
    public int pilerCount;
    public bool includeOrbitCollector;
    public bool warperNecessary;
    public SlotSnapshot[] slots;

    public bool droneAutoReplenish;
    public bool shipAutoReplenish;
    public long workEnergyPerTick;
    public double tripRangeDrones;
    public double tripRangeShips;
    public double warpEnableDist;
    public int deliveryDrones;
    public int deliveryShips;

    public byte[] priorityIndex;
    public byte[] priorityLockTick;
    public ERemoteRoutePriority routePriority;
    public long remoteGroupMask;
    public int[] p2pPartners;

    /// <summary>
    /// True for either collector kind.
    /// </summary>
    public bool IsMiner => isCollector || isVeinCollector;

    /// <summary>
    /// Counts only slots with a positive itemId. The kind label checks orbital collector first,
    /// then vein collector, then stellar, so a collector that is also flagged stellar is labelled a
    /// collector. The partner count is added only when the set is non-empty, and enum values print
    /// by name.
    /// </summary>
    public string Summary()
    {
        var slotCount = 0;
        if (slots != null)
        {
            for (var i = 0; i < slots.Length; i++)
            {
                if (slots[i].itemId > 0)
                {
                    slotCount++;
                }
            }
        }
        var sb = new StringBuilder();
        sb.Append(isCollector ? Lang.T("轨道采集器", "Orbital Collector") : isVeinCollector ? Lang.T("大型采矿机", "Vein Collector") : isStellar ? Lang.T("星际物流站", "Interstellar Station") : Lang.T("行星内物流站", "Planetary Station"));
        sb.Append(Lang.T(" 槽位=", " slots="));
        sb.Append(slotCount);
        sb.Append(Lang.T(" 名称=\"", " name=\""));
        sb.Append(name);
        sb.Append('"');
        sb.Append(Lang.T(" 航路优先级=", " routePriority="));
        sb.Append(routePriority);
        sb.Append(Lang.T(" 分组=", " group="));
        sb.Append(remoteGroupMask);
        if (p2pPartners != null && p2pPartners.Length > 0)
        {
            sb.Append(Lang.T(" P2P伙伴=", " p2pPartners="));
            sb.Append(p2pPartners.Length);
        }
        return sb.ToString();
    }
}

/// <summary>
/// One dispenser's settings: monitored item, delivery modes and the courier auto-restock switch.
/// </summary>
public sealed class DispenserSnapshot
{
    public int planetId;
    public int filter;
    public long workEnergyPerTick;
    public EPlayerDeliveryMode playerMode;
    public bool courierAutoReplenish;
    public EStorageDeliveryMode storageMode;
    public string name = "";

    /// <summary>
    /// The item is printed as its numeric id, and both delivery modes print by enum name.
    /// </summary>
    public string Summary()
    {
        var sb = new StringBuilder();
        sb.Append(Lang.T("配送器", "Dispenser"));
        sb.Append(Lang.T(" 物品=", " item="));
        sb.Append(filter);
        sb.Append(Lang.T(" 向玩家=", " player="));
        sb.Append(playerMode);
        sb.Append(Lang.T(" 向箱子=", " storage="));
        sb.Append(storageMode);
        return sb.ToString();
    }
}

/// <summary>
/// Outcome of applying a snapshot onto an existing station/collector.
/// </summary>
internal sealed class PasteResult
{
    /// <summary>
    /// Per-slot tallies of a paste, held separately from the flags for settings and priority and
    /// the count of added routes.
    /// </summary>
    public int slotsApplied;
    public int slotsSkipped;
    public int slotsConflict;
    public int slotsLost;
    public bool settings;
    public bool priority;
    public int routesAdded;
    /// <summary>
    /// Starts empty rather than null.
    /// </summary>
    public string skippedReason = "";
}
