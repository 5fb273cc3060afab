/*
 * Copies one logistics station's settings into a static snapshot and pastes them onto other
 * stations. Copying reads the station shown in the window's station inspector. Pasting goes to
 * every station in the multi-selection, or to the inspected station when the multi-selection is
 * empty, or, in batch mode, to every station on the local planet whose slot layout matches the
 * snapshot. The multi-selection is a set of packed astro/object keys; opening or closing the
 * window clears it, and so does any change in the filter signature. Each paste runs slot, settings
 * and priority steps gated by Cfg flags, then reports the totals in a popup tip.
 */
using System;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using UnityEngine.UI;

namespace ControlPanelPlus
{
    public static class StationCopyPaste
    {
        /// <summary>
        /// Stays set across window opens and closes. CopyFromSelection replaces it and
        /// ClearClipboard nulls it. Paste checks it for null before doing anything, and every Apply
        /// helper below reads it without checking again.
        /// </summary>
        private static StationSnapshot _clipboard;
        /// <summary>
        /// Holds keys built by Key. Entries are never checked for staleness when added; targets
        /// that no longer resolve are dropped when the set is read in Paste.
        /// </summary>
        private static readonly HashSet<long> Multi = new HashSet<long>();
        /// <summary>
        /// Null means no filter result has been seen since the window opened or closed. This keeps
        /// the first OnFilterResultsDetermined call from logging a clear.
        /// </summary>
        private static string _filterSignature;

        public static bool HasClipboard { get { return _clipboard != null; } }
        public static StationSnapshot Clipboard { get { return _clipboard; } }

        public static void ClearClipboard()
        {
            _clipboard = null;
        }

        /// <summary>
        /// Flips membership silently, with no tip and no pulling-in of the current selection. It
        /// returns false only when an id is zero or no live station sits behind objId. objId is
        /// resolved as an entity id.
        /// </summary>
        public static bool ToggleMultiSelect(ControlPanelTarget target)
        {
            if (target.astroId == 0 || target.objId == 0) return false;

            StationComponent station = ResolveStation(target.astroId, target.objId);
            if (station == null || station.id <= 0) return false;

            long key = Key(target.astroId, target.objId);
            // Remove returns false when the key is absent, so this one line adds a missing key and
            // removes a present one.
            if (!Multi.Remove(key)) Multi.Add(key);
            return true;
        }

        /// <summary>
        /// Puts astroId in the high 32 bits and objId, cast to uint, in the low 32. Without the
        /// uint cast, a negative objId would sign-extend and wipe out the astro bits. Example:
        /// astro 2, obj 5 gives 0x0000000200000005.
        /// </summary>
        private static long Key(int astroId, int objId)
        {
            return ((long)astroId << 32) | (uint)objId;
        }

        /// <summary>
        /// Arithmetic shift recovers the astroId stored in the high half by Key.
        /// </summary>
        private static int KeyAstro(long key)
        {
            return (int)(key >> 32);
        }

        /// <summary>
        /// Masks the low half and casts it back to int, undoing Key's uint cast.
        /// </summary>
        private static int KeyObj(long key)
        {
            return (int)(key & 0xffffffffL);
        }

        public static bool IsMultiSelected(ControlPanelTarget target)
        {
            // The Count check skips the hashing while nothing is multi-selected, which is the
            // usual case when every list entry is highlighted.
            if (Multi.Count == 0 || target.astroId == 0 || target.objId == 0) return false;
            return Multi.Contains(Key(target.astroId, target.objId));
        }

        public static int MultiCount { get { return Multi.Count; } }

        /// <summary>
        /// Shows a transient popup. All user-facing feedback in this class goes through here.
        /// </summary>
        private static void Tip(string message)
        {
            UIRealtimeTip.Popup(message, false, 0);
        }

        /// <summary>
        /// Opening the window starts with an empty selection. Resetting the signature means the
        /// first filter result clears the set without logging.
        /// </summary>
        public static void OnWindowOpened()
        {
            Multi.Clear();
            _filterSignature = null;
        }

        public static void OnWindowClosed()
        {
            Multi.Clear();
            _filterSignature = null;
        }

        /// <summary>
        /// Clears the multi-selection whenever the filter signature differs from the last one,
        /// including the first call after the window opens. The debug line is written only when a
        /// previous signature existed and something was actually selected. Selections therefore
        /// survive result refreshes that keep the same filter.
        /// </summary>
        public static void OnFilterResultsDetermined(UIControlPanelWindow w)
        {
            string sig = FilterSignature(w);
            if (sig != _filterSignature)
            {
                if (_filterSignature != null && Multi.Count > 0) CppLog.Debug("filter changed, multi-select cleared");
                _filterSignature = sig;
                Multi.Clear();
            }
        }

        /// <summary>
        /// Joins the filter's fields with '|' and appends each item id followed by ','. Null tag or
        /// search text is written as empty, so null and "" count as the same filter. Example: type
        /// 1, astro 0, sort 2, state 3, no tag or search, items {1101} gives "1|0|2|3|||1101,".
        /// </summary>
        private static string FilterSignature(UIControlPanelWindow w)
        {
            ControlPanelFilter f = w.filter;
            StringBuilder sb = new StringBuilder(64);
            sb.Append((int)f.typeFilter).Append('|').Append(f.astroFilter)
              .Append('|').Append((int)f.sortMethod).Append('|').Append(f.stateFilter)
              .Append('|').Append(f.tagFilter ?? "").Append('|').Append(f.searchFilter ?? "");
            if (f.itemsFilter != null)
            {
                for (int i = 0; i < f.itemsFilter.Length; i++) sb.Append(f.itemsFilter[i]).Append(',');
            }
            return sb.ToString();
        }

        /// <summary>
        /// A click on a list entry. If the window already has a different station selected, that
        /// station is added first, so the first toggle yields a two-station selection instead of
        /// just the clicked one. The clicked station is then toggled and a tip shows the new count.
        /// Returns false for unused entries, non-station entries and stations that don't resolve.
        /// </summary>
        public static bool ToggleMultiSelect(UIControlPanelObjectEntry entry)
        {
            if (entry == null || !entry.inUse) return false;
            if (!IsStationType(entry.target.entryType)) return false;

            ControlPanelTarget target = entry.target;
            if (target.astroId == 0 || target.objId == 0) return false;

            StationComponent station = ResolveStation(target.astroId, target.objId);
            if (station == null || station.id <= 0) return false;

            long key = Key(target.astroId, target.objId);

            UIControlPanelWindow window = NativeUi.CurrentWindow();
            if (window != null && !window.selection.isNull)
            {
                ControlPanelTarget sel = window.selection;
                long selKey = Key(sel.astroId, sel.objId);
                // The selKey != key test matters. If the clicked entry is also the selection,
                // adding it here would make the Remove below take it straight back out, so the
                // click would do nothing.
                if (IsStationType(sel.entryType) && selKey != key && !Multi.Contains(selKey)
                    && ResolveStation(sel.astroId, sel.objId) != null)
                {
                    Multi.Add(selKey);
                }
            }

            if (!Multi.Remove(key))
            {
                Multi.Add(key);
                Tip(Lang.T("已加入多选：" + Multi.Count + " 座塔",
                           "Added " + Multi.Count + " station(s) to the multi-selection"));
            }
            else
            {
                Tip(Multi.Count > 0
                    ? Lang.T("已移出多选：剩余 " + Multi.Count + " 座",
                             "Removed from the multi-selection: " + Multi.Count + " left")
                    : Lang.T("已清空多选", "Multi-selection cleared"));
            }
            CppLog.Debug("multi-select toggled astro=" + target.astroId + " obj=" + target.objId + " count=" + Multi.Count);
            return true;
        }

        /// <summary>
        /// Replaces the multi-selection with every resolvable station entry between the window's
        /// selection and the clicked entry in the current result order, both ends included.
        /// Example: selection at index 7 and a click at index 3 scan indices 3 to 7. Returns false
        /// if either entry isn't in the results, or if the range holds no station.
        /// </summary>
        public static bool SelectRangeTo(UIControlPanelObjectEntry entry)
        {
            if (entry == null || !entry.inUse) return false;
            UIControlPanelWindow w = NativeUi.CurrentWindow();
            if (w == null) return false;
            List<ControlPanelTarget> results = WindowAccess.Results(w);
            if (results == null) return false;

            int idxClicked = IndexOf(results, entry.target);
            int idxSel = IndexOf(results, w.selection);
            if (idxClicked < 0 || idxSel < 0) return false;

            int a = Math.Min(idxClicked, idxSel);
            int b = Math.Max(idxClicked, idxSel);
            // Clearing first makes a range select replace any earlier picks instead of adding to
            // them.
            Multi.Clear();
            for (int i = a; i <= b; i++)
            {
                ControlPanelTarget t = results[i];
                if (!IsStationType(t.entryType)) continue;
                if (ResolveStation(t.astroId, t.objId) != null) Multi.Add(Key(t.astroId, t.objId));
            }
            Tip(Lang.T("已批量选择 " + Multi.Count + " 座塔", "Selected " + Multi.Count + " station(s) in range"));
            CppLog.Debug("range select " + a + ".." + b + " -> " + Multi.Count + " stations");
            return Multi.Count > 0;
        }

        public static void ClearMultiSelect()
        {
            if (Multi.Count > 0)
            {
                Multi.Clear();
                CppLog.Debug("multi-select cleared");
            }
        }

        /// <summary>
        /// Only these four entry types are backed by a StationComponent that the rest of this class
        /// can resolve and paste onto.
        /// </summary>
        public static bool IsStationType(EControlPanelEntryType type)
        {
            return type == EControlPanelEntryType.InterstellarStation || type == EControlPanelEntryType.OrbitCollector
                || type == EControlPanelEntryType.LocalStation || type == EControlPanelEntryType.VeinCollector;
        }

        /// <summary>
        /// Uses ControlPanelTarget's == operator and returns the first match, or -1 for a null
        /// target or no match.
        /// </summary>
        private static int IndexOf(List<ControlPanelTarget> results, ControlPanelTarget target)
        {
            if (target.isNull) return -1;
            for (int i = 0; i < results.Count; i++)
            {
                if (results[i] == target) return i;
            }
            return -1;
        }

        /// <summary>
        /// Only turns the highlight on for multi-selected entries; it never sets it back to false.
        /// </summary>
        public static void ApplyHighlight(UIControlPanelObjectEntry entry)
        {
            if (entry == null || entry.selectButton == null || !entry.inUse) return;
            if (!IsMultiSelected(entry.target)) return;
            entry.selectButton.highlighted = true;
        }

        public static void CopyFromSelection(UIControlPanelWindow w)
        {
            // Anything other than a station inspector, including no window, ends in the "select a
            // station" tip.
            UIControlPanelStationInspector si = w != null ? (w.currentInspector as UIControlPanelStationInspector) : null;
            if (si == null || si.station == null || si.factory == null || si.station.id <= 0)
            {
                Tip(Lang.T("请先在左侧选中一个物流塔再复制", "Select a station on the left before copying"));
                return;
            }

            // Overwrites any earlier snapshot, with no prompt.
            _clipboard = Capture(si.station, si.factory);
            CppLog.Info("copied station settings: " + _clipboard.Summary());
            Tip(Lang.T("已复制：", "Copied: ") + _clipboard.Summary());
        }

        /// <summary>
        /// Copies each slot's item, max and logic, but not its stock count, so a paste never moves
        /// items. The charge power is read only when the station's consumer index is inside the
        /// power pool; otherwise the snapshot keeps its default. The priority arrays stay null when
        /// the station has no priority locks.
        /// </summary>
        private static StationSnapshot Capture(StationComponent station, PlanetFactory factory)
        {
            StationSnapshot s = new StationSnapshot();
            s.isStellar = station.isStellar;
            s.isCollector = station.isCollector;
            s.isVeinCollector = station.isVeinCollector;
            s.planetId = station.planetId;
            s.name = SafeExtraInfo(factory, station.entityId);

            s.slots = new SlotSnapshot[station.storage.Length];
            for (int i = 0; i < station.storage.Length; i++)
            {
                StationStore st = station.storage[i];
                // localOrder and remoteOrder are not captured. ApplySlots restores them from the
                // target itself.
                s.slots[i] = new SlotSnapshot { itemId = st.itemId, max = st.max, localLogic = st.localLogic, remoteLogic = st.remoteLogic };
            }
            s.droneAutoReplenish = station.droneAutoReplenish;
            s.shipAutoReplenish = station.shipAutoReplenish;

            if (station.pcId > 0 && station.pcId < factory.powerSystem.consumerPool.Length)
            {
                s.workEnergyPerTick = factory.powerSystem.consumerPool[station.pcId].workEnergyPerTick;
            }

            s.tripRangeDrones = station.tripRangeDrones;
            s.tripRangeShips = station.tripRangeShips;
            s.warpEnableDist = station.warpEnableDist;
            s.deliveryDrones = station.deliveryDrones;
            s.deliveryShips = station.deliveryShips;
            s.pilerCount = station.pilerCount;
            s.includeOrbitCollector = station.includeOrbitCollector;
            s.warperNecessary = station.warperNecessary;

            if (station.priorityLocks != null)
            {
                s.priorityIndex = new byte[station.priorityLocks.Length];
                s.priorityLockTick = new byte[station.priorityLocks.Length];
                for (int i = 0; i < station.priorityLocks.Length; i++)
                {
                    s.priorityIndex[i] = station.priorityLocks[i].priorityIndex;
                    s.priorityLockTick[i] = station.priorityLocks[i].lockTick;
                }
            }

            s.routePriority = station.routePriority;
            s.remoteGroupMask = station.remoteGroupMask;

            s.p2pPartners = CollectP2pPartners(station);
            return s;
        }

        /// <summary>
        /// A missing name and a failed read both return "". Callers treat an empty string as "no
        /// name".
        /// </summary>
        private static string SafeExtraInfo(PlanetFactory factory, int entityId)
        {
            try
            {
                string extra = factory.ReadExtraInfoOnEntity(entityId);
                return extra ?? "";
            }
            catch (Exception) { return ""; }
        }

        /// <summary>
        /// Each route key stores two station gids, one per 32-bit half. The partner is whichever
        /// half is not this station's gid. Example: a key with low half 12 and high half 40, read
        /// for gid 12, adds 40. Returns null instead of an empty array for non-stellar stations,
        /// unassigned gids, no routes or no partners, and ApplyPriority checks for that null.
        /// </summary>
        private static int[] CollectP2pPartners(StationComponent station)
        {
            if (!station.isStellar || station.gid <= 0) return null;
            GameData data = GameMain.data;
            if (data == null || data.galacticTransport == null) return null;
            HashSet<long> routes = data.galacticTransport.station2stationRoutes;
            if (routes == null || routes.Count == 0) return null;

            List<int> partners = new List<int>();
            foreach (long key in routes)
            {
                int gidLow = (int)(key & 0xffffffffL);
                int gidHigh = (int)(key >> 32);
                if (gidLow == station.gid) partners.Add(gidHigh);
                else if (gidHigh == station.gid) partners.Add(gidLow);
            }
            return partners.Count > 0 ? partners.ToArray() : null;
        }

        /// <summary>
        /// Batch mode hands off to PasteBatch. Otherwise a non-empty multi-selection takes
        /// precedence over the inspected station. Any exception is logged and reported in a tip,
        /// but stations already pasted before the throw keep their changes.
        /// </summary>
        public static void Paste(UIControlPanelWindow w, bool batch)
        {
            if (_clipboard == null)
            {
                Tip(Lang.T("剪贴板为空：先选中物流塔按复制键", "Clipboard is empty: select a station and press the copy key first"));
                return;
            }
            try
            {
                if (batch)
                {
                    PasteBatch();
                    return;
                }

                // These two lists are kept in step so that targets[i] is always paired with
                // factories[i].
                List<StationComponent> targets = new List<StationComponent>();
                List<PlanetFactory> factories = new List<PlanetFactory>();

                if (Multi.Count > 0)
                {
                    foreach (long key in Multi)
                    {
                        StationComponent s = ResolveStation(KeyAstro(key), KeyObj(key));
                        PlanetFactory f = ResolveFactory(KeyAstro(key));
                        // Keys whose planet or station no longer resolves are skipped silently and
                        // left in Multi.
                        if (s != null && f != null) { targets.Add(s); factories.Add(f); }
                    }
                }
                else
                {
                    UIControlPanelStationInspector si = (w != null ? (w.currentInspector as UIControlPanelStationInspector) : null);
                    if (si != null && si.station != null && si.station.id > 0 && si.factory != null)
                    {
                        targets.Add(si.station);
                        factories.Add(si.factory);
                    }
                }

                if (targets.Count == 0)
                {
                    Tip(Lang.T("请先在左侧选中一个物流塔再粘贴", "Select a station on the left before pasting"));
                    return;
                }

                int stationsCount = 0;
                int slotsApplied = 0;
                int slotsSkipped = 0;
                int conflicts = 0;
                int slotsLost = 0;
                bool priority = false;

                for (int i = 0; i < targets.Count; i++)
                {
                    PasteResult r = ApplyTo(targets[i], factories[i]);
                    priority |= r.priority;
                    CppLog.Debug("pasted to [" + Describe(targets[i], factories[i]) + "] slots=" + r.slotsApplied + "/" + (r.slotsApplied + r.slotsSkipped)
                        + (r.slotsSkipped > 0 ? " skipped=" + r.slotsSkipped : "") + " settings=" + r.settings + " priority=" + r.priority + " routes+=" + r.routesAdded);
                    if (r.slotsSkipped > 0 && !string.IsNullOrEmpty(r.skippedReason)) CppLog.Debug("  skipped: " + r.skippedReason);
                    stationsCount++;
                    slotsApplied += r.slotsApplied;
                    slotsSkipped += r.slotsSkipped;
                    conflicts += r.slotsConflict;
                    slotsLost += r.slotsLost;
                }

                // Traffic is refreshed once after all targets, and only when some ApplyTo ran the
                // priority step.
                if (priority && GameMain.data != null && GameMain.data.galacticTransport != null)
                {
                    GameMain.data.galacticTransport.RefreshTraffic(0);
                }

                // The opening parenthesis is left open on purpose, so the conflict and lost-slot
                // clauses land inside it before the close at the end.
                string msg = Lang.T("已粘贴到 " + stationsCount + " 座物流塔（槽位 " + slotsApplied + " 项",
                                    "Pasted to " + stationsCount + " station(s) (" + slotsApplied + " slot updates");
                if (conflicts > 0)
                {
                    // ForcePaste decides whether the counted conflicts were overwritten or
                    // skipped, so the wording follows the same flag ApplySlots used.
                    msg += Cfg.ForcePaste.Value
                        ? Lang.T("，覆盖 " + conflicts + " 项物品冲突", ", " + conflicts + " item conflict(s) overwritten")
                        : Lang.T("，跳过 " + conflicts + " 项物品冲突（可在配置 StationCopy/ForcePaste 开启强制覆盖）",
                                 ", " + conflicts + " skipped (item conflict; enable StationCopy/ForcePaste to overwrite)");
                }
                if (slotsLost > 0)
                {
                    msg += Lang.T("，跳过 " + slotsLost + " 项（目标槽位不足）", ", " + slotsLost + " skipped (not enough slots)");
                }
                msg += Lang.T("）", ")");
                Tip(msg);
            }
            catch (Exception e)
            {
                CppLog.Error("paste failed: " + e);
                Tip(Lang.T("粘贴失败，详见 BepInEx 日志", "Paste failed, see the BepInEx log"));
            }
        }

        /// <summary>
        /// Works only on the planet the player is on. It scans the transport pool and pastes onto
        /// every live station whose layout matches the snapshot. The source station is included if
        /// it is on this planet, since it matches itself. matched and stationsCount are incremented
        /// together, so they are always equal.
        /// </summary>
        private static void PasteBatch()
        {
            PlanetData localPlanet = (GameMain.data != null ? GameMain.data.localPlanet : null);
            PlanetFactory factory = (localPlanet != null ? localPlanet.factory : null);
            if (factory == null)
            {
                Tip(Lang.T("当前没有所在星球，无法批量粘贴", "No current planet, batch paste is unavailable"));
                return;
            }

            StationComponent[] pool = factory.transport.stationPool;
            int cursor = factory.transport.stationCursor;

            int matched = 0;
            int stationsCount = 0;
            int slotsSkipped = 0;
            int conflicts = 0;
            bool priority = false;

            // Index 0 is skipped, which fits ResolveStation's treatment of station id 0 as no
            // station.
            for (int i = 1; i < cursor; i++)
            {
                StationComponent station = pool[i];
                // An id that differs from its pool index marks a free or recycled slot.
                if (station == null || station.id != i) continue;
                if (!SlotLayoutMatches(station, _clipboard)) continue;
                matched++;

                PasteResult r = ApplyTo(station, factory);
                priority |= r.priority;
                stationsCount++;
                slotsSkipped += r.slotsSkipped;
                conflicts += r.slotsConflict;
                CppLog.Debug("batch paste -> [" + Describe(station, factory) + "] slots=" + r.slotsApplied + "/"
                    + (r.slotsApplied + r.slotsSkipped) + " skipped=" + r.slotsSkipped);
            }

            if (priority && GameMain.data != null && GameMain.data.galacticTransport != null)
            {
                GameMain.data.galacticTransport.RefreshTraffic(0);
            }

            // This check comes after the refresh, but with no match nothing was applied, so
            // priority is still false here.
            if (matched == 0)
            {
                Tip(Lang.T("当前星球没有槽位设置相同的物流塔", "No station on the current planet shares the same slot layout"));
                CppLog.Info("batch paste: 0 matching stations on current planet");
                return;
            }

            CppLog.Info("batch paste: planet=" + localPlanet.displayName + " matched=" + stationsCount + " slotsSkipped=" + slotsSkipped);

            string msg = Lang.T("批量粘贴：命中 " + stationsCount + " 座槽位相同的物流塔", "Batch paste: " + stationsCount + " station(s) with the same slot layout");
            if (conflicts > 0)
            {
                msg += Cfg.ForcePaste.Value
                    ? Lang.T("，覆盖 " + conflicts + " 项物品冲突", ", " + conflicts + " item conflict(s) overwritten")
                    : Lang.T("，跳过 " + conflicts + " 项物品冲突（可在配置 StationCopy/ForcePaste 开启强制覆盖）",
                             ", " + conflicts + " skipped (item conflict; enable StationCopy/ForcePaste to overwrite)");
            }
            Tip(msg);
        }

        /// <summary>
        /// Slots present on both sides must agree on item and both logic modes; max is ignored.
        /// Slots present on only one side must be empty. Example: a station with 5 slots against a
        /// 3-slot snapshot compares slots 0 to 2, then requires station slots 3 and 4 to have item
        /// 0.
        /// </summary>
        private static bool SlotLayoutMatches(StationComponent station, StationSnapshot snap)
        {
            if (station.storage == null || snap.slots == null) return false;
            int n = Math.Min(station.storage.Length, snap.slots.Length);
            for (int i = 0; i < n; i++)
            {
                StationStore st = station.storage[i];
                SlotSnapshot sn = snap.slots[i];
                if (st.itemId != sn.itemId) return false;
                if (st.localLogic != sn.localLogic) return false;
                if (st.remoteLogic != sn.remoteLogic) return false;
            }
            int m = Math.Max(station.storage.Length, snap.slots.Length);
            for (int i = n; i < m; i++)
            {
                if (i < station.storage.Length && station.storage[i].itemId != 0) return false;
                if (i < snap.slots.Length && snap.slots[i].itemId != 0) return false;
            }
            return true;
        }

        /// <summary>
        /// The three stages are independent and each is gated by its own Cfg switch. r.priority is
        /// set whenever the priority step runs, whether or not it changed anything, and that flag
        /// alone triggers the traffic refresh.
        /// </summary>
        private static PasteResult ApplyTo(StationComponent target, PlanetFactory factory)
        {
            PasteResult r = new PasteResult();
            StringBuilder skipped = new StringBuilder();

            if (Cfg.EnableSlots.Value)
            {
                ApplySlots(target, factory, r, skipped);
                // The auto-replenish flags are tied to the slot switch, not the settings switch.
                target.droneAutoReplenish = _clipboard.droneAutoReplenish;
                target.shipAutoReplenish = _clipboard.shipAutoReplenish;
            }
            if (Cfg.EnableSettings.Value)
            {
                ApplySettings(target, factory);
                r.settings = true;
            }
            if (Cfg.EnablePriority.Value)
            {
                ApplyPriority(target, factory, r);
                r.priority = true;
            }

            r.skippedReason = skipped.ToString();
            return r;
        }

        /// <summary>
        /// Has two modes. Miner mode applies when the snapshot or the target is a collector: it
        /// keeps the target's existing item and copies only the max and logic. Otherwise the
        /// snapshot's item is written, unless the target slot holds a different item with stock and
        /// ForcePaste is off. Snapshot slots with no item leave the target slot untouched rather
        /// than clearing it.
        /// </summary>
        private static void ApplySlots(StationComponent target, PlanetFactory factory, PasteResult result, StringBuilder skipped)
        {
            bool isMiner = _clipboard.IsMiner || target.isCollector || target.isVeinCollector;
            Player player = GameMain.mainPlayer;

            int n = Math.Min(target.storage.Length, _clipboard.slots.Length);
            for (int i = 0; i < n; i++)
            {
                // Slots switched off in config are skipped without counting as applied or skipped.
                if (!Cfg.SlotOn(i)) continue;
                SlotSnapshot snap = _clipboard.slots[i];
                StationStore cur = target.storage[i];

                if (isMiner)
                {
                    // A miner slot with no item is left alone, since there is nothing to keep.
                    if (cur.itemId <= 0) continue;
                    factory.transport.SetStationStorage(target.id, i, cur.itemId, snap.max, snap.localLogic, snap.remoteLogic, player);
                    if (Cfg.AllowMinerOverflow.Value && snap.max > 0)
                    {
                        // Writing max directly after SetStationStorage overrides whatever value
                        // that call stored.
                        target.storage[i].max = snap.max;
                    }
                    else
                    {
                        // A capacity of 0 means the lookup failed, and no clamp is applied.
                        // Example: a base of 10000 plus an extra 2000 gives a cap of 12000, so a
                        // max of 20000 becomes 12000.
                        int cap = StationCapacity(target, factory);
                        if (cap > 0 && target.storage[i].max > cap) target.storage[i].max = cap;
                    }
                    result.slotsApplied++;
                    continue;
                }

                if (snap.itemId <= 0) continue;

                bool forced = false;
                // Counts as a conflict only when the target holds stock of a different item. An
                // empty slot, or one holding the same item, is overwritten without being counted.
                if (cur.itemId > 0 && cur.itemId != snap.itemId && cur.count > 0)
                {
                    if (!Cfg.ForcePaste.Value)
                    {
                        result.slotsSkipped++;
                        result.slotsConflict++;
                        skipped.Append("slot" + i + "(" + cur.itemId + "->" + snap.itemId + ",count=" + cur.count + ") ");
                        continue;
                    }
                    forced = true;
                    result.slotsConflict++;
                }

                // Saved before SetStationStorage so that a forced overwrite can put the target's
                // order values back afterwards.
                int preLocalOrder = cur.localOrder;
                int preRemoteOrder = cur.remoteOrder;
                // With DestroyReplacedItems on, a forced replacement passes null instead of the
                // main player to SetStationStorage.
                Player player2 = (forced && Cfg.DestroyReplacedItems.Value) ? null : player;

                factory.transport.SetStationStorage(target.id, i, snap.itemId, snap.max, snap.localLogic, snap.remoteLogic, player2);
                if (forced)
                {
                    target.storage[i].localOrder = preLocalOrder;
                    target.storage[i].remoteOrder = preRemoteOrder;
                }
                result.slotsApplied++;
            }

            // Snapshot slots past the end of the target that carry an item are counted as both
            // skipped and lost. Empty extra slots are ignored.
            if (target.storage.Length < _clipboard.slots.Length)
            {
                int lost = 0;
                for (int i = target.storage.Length; i < _clipboard.slots.Length; i++)
                {
                    if (_clipboard.slots[i].itemId > 0) lost++;
                }
                if (lost > 0)
                {
                    result.slotsSkipped += lost;
                    result.slotsLost += lost;
                    skipped.Append("targetSlots=" + target.storage.Length + " clipboardSlots=" + _clipboard.slots.Length + " ");
                }
            }
        }

        /// <summary>
        /// The copied charge power is clamped between half and five times the model's default.
        /// Example: a default of 1000 gives a range of 500 to 5000, so a copied 8000 becomes 5000.
        /// When the default can't be read (0), the value is written unclamped. The remaining fields
        /// depend on the target's kind, not on the source's.
        /// </summary>
        private static void ApplySettings(StationComponent target, PlanetFactory factory)
        {
            if (Cfg.SetChargePower.Value && target.pcId > 0 && target.pcId < factory.powerSystem.consumerPool.Length)
            {
                long value = _clipboard.workEnergyPerTick;
                long prefab = WorkEnergyPrefab(factory, target);
                if (prefab > 0)
                {
                    long min = prefab / 2;
                    long max = prefab * 5;
                    if (value < min) value = min;
                    if (value > max) value = max;
                }
                factory.powerSystem.consumerPool[target.pcId].workEnergyPerTick = value;
            }

            // Interstellar targets take every setting; piler count is the one field held back for
            // stellar collectors.
            if (target.isStellar)
            {
                if (Cfg.SetTripDrones.Value) target.tripRangeDrones = _clipboard.tripRangeDrones;
                if (Cfg.SetTripShips.Value) target.tripRangeShips = _clipboard.tripRangeShips;
                if (Cfg.SetWarpDistance.Value) target.warpEnableDist = _clipboard.warpEnableDist;
                if (Cfg.SetWarperNecessary.Value) target.warperNecessary = _clipboard.warperNecessary;
                if (Cfg.SetOrbitCollector.Value) target.includeOrbitCollector = _clipboard.includeOrbitCollector;
                if (Cfg.SetDeliveryDrones.Value) target.deliveryDrones = _clipboard.deliveryDrones;
                if (Cfg.SetDeliveryShips.Value) target.deliveryShips = _clipboard.deliveryShips;
                if (!target.isCollector && Cfg.SetPilerCount.Value) target.pilerCount = _clipboard.pilerCount;
            }
            else
            {
                // Planetary targets take drone range, drone delivery and piler count. A vein
                // collector takes only piler count.
                if (!target.isVeinCollector)
                {
                    if (Cfg.SetTripDrones.Value) target.tripRangeDrones = _clipboard.tripRangeDrones;
                    if (Cfg.SetDeliveryDrones.Value) target.deliveryDrones = _clipboard.deliveryDrones;
                    if (Cfg.SetPilerCount.Value) target.pilerCount = _clipboard.pilerCount;
                }
                else
                {
                    if (Cfg.SetPilerCount.Value) target.pilerCount = _clipboard.pilerCount;
                }
            }
        }

        /// <summary>
        /// Adds the tech-history extra storage to the model's base capacity. The remote bonus goes
        /// to interstellar non-collectors and the local bonus to every other station. Any exception
        /// returns 0, which ApplySlots reads as "don't clamp".
        /// </summary>
        private static int StationCapacity(StationComponent station, PlanetFactory factory)
        {
            try
            {
                int modelIndex = factory.entityPool[station.entityId].modelIndex;
                ModelProto model = LDB.models.Select(modelIndex);
                int baseCap = (model != null && model.prefabDesc != null) ? model.prefabDesc.stationMaxItemCount : 0;
                int extra = (station.isStellar && !station.isCollector && !station.isVeinCollector)
                    ? GameMain.history.remoteStationExtraStorage
                    : GameMain.history.localStationExtraStorage;
                return baseCap + extra;
            }
            catch (Exception) { return 0; }
        }

        /// <summary>
        /// Reads the default from the item proto behind the entity. A missing proto or any
        /// exception returns 0, which turns off ApplySettings' clamping.
        /// </summary>
        private static long WorkEnergyPrefab(PlanetFactory factory, StationComponent station)
        {
            try
            {
                EntityData ent = factory.entityPool[station.entityId];
                ItemProto item = LDB.items.Select(ent.protoId);
                if (item != null && item.prefabDesc != null) return item.prefabDesc.workEnergyPerTick;
            }
            catch (Exception) { }
            return 0;
        }

        /// <summary>
        /// Writes the snapshot's name only when it is non-empty and differs from the target's name.
        /// Priority locks are copied only for slots where the target has an item, up to the shorter
        /// of the two arrays. For interstellar targets it copies route priority and group mask,
        /// then adds the snapshot's point-to-point routes, but only when this call renamed the
        /// station.
        /// </summary>
        private static void ApplyPriority(StationComponent target, PlanetFactory factory, PasteResult result)
        {
            string curName = SafeExtraInfo(factory, target.entityId);
            bool renamed = false;
            if (!string.IsNullOrEmpty(_clipboard.name) && _clipboard.name != curName)
            {
                factory.WriteExtraInfoOnEntity(target.entityId, _clipboard.name);
                renamed = true;
                CppLog.Debug("  named target station as \"" + _clipboard.name + "\"");
            }

            if (_clipboard.priorityIndex != null && target.priorityLocks != null)
            {
                int m = Math.Min(_clipboard.priorityIndex.Length, target.priorityLocks.Length);
                for (int i = 0; i < m; i++)
                {
                    // Indexes target.storage with the priority-lock index, so this relies on
                    // storage being at least as long as the shorter priority array.
                    if (target.storage[i].itemId <= 0) continue;
                    target.priorityLocks[i].priorityIndex = _clipboard.priorityIndex[i];
                    target.priorityLocks[i].lockTick = _clipboard.priorityLockTick[i];
                }
            }

            if (target.isStellar)
            {
                target.routePriority = _clipboard.routePriority;
                target.remoteGroupMask = _clipboard.remoteGroupMask;

                if (renamed && target.gid > 0 && _clipboard.p2pPartners != null)
                {
                    GalacticTransport gt = GameMain.data != null ? GameMain.data.galacticTransport : null;
                    if (gt != null)
                    {
                        for (int i = 0; i < _clipboard.p2pPartners.Length; i++)
                        {
                            int partner = _clipboard.p2pPartners[i];
                            // Skips invalid gids, the target itself, out-of-range gids and empty
                            // pool entries, so no route is made to a station that doesn't exist.
                            if (partner <= 0 || partner == target.gid || partner >= gt.stationPool.Length) continue;
                            if (gt.stationPool[partner] == null) continue;
                            long key = gt.CalculateStation2StationKey(target.gid, partner);
                            // HashSet.Add returns false for a key that is already present, so
                            // routesAdded counts only routes that are new.
                            if (gt.station2stationRoutes.Add(key)) result.routesAdded++;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Produces "planet/name" for logs, with "#" and the station id standing in when the
        /// station has no name.
        /// </summary>
        private static string Describe(StationComponent station, PlanetFactory factory)
        {
            string name = SafeExtraInfo(factory, station.entityId);
            if (string.IsNullOrEmpty(name)) name = "#" + station.id;
            return factory.planet.displayName + "/" + name;
        }

        /// <summary>
        /// Treats astroId as a planet id. Returns null when there is no galaxy or planet, or when
        /// the planet's factory is null.
        /// </summary>
        private static PlanetFactory ResolveFactory(int astroId)
        {
            GameData data = GameMain.data;
            if (data == null || data.galaxy == null) return null;
            PlanetData planet = data.galaxy.PlanetById(astroId);
            if (planet == null) return null;
            return planet.factory;
        }

        /// <summary>
        /// Follows the entity to its stationId and then to the transport pool, checking bounds at
        /// each step and requiring the pool entry's id to match. A stale key therefore resolves to
        /// null instead of to some other station.
        /// </summary>
        private static StationComponent ResolveStation(int astroId, int entityId)
        {
            PlanetFactory factory = ResolveFactory(astroId);
            if (factory == null) return null;
            if (entityId <= 0 || entityId >= factory.entityPool.Length) return null;
            int stationId = factory.entityPool[entityId].stationId;
            if (stationId <= 0 || stationId >= factory.transport.stationPool.Length) return null;
            StationComponent station = factory.transport.stationPool[stationId];
            if (station == null || station.id != stationId) return null;
            return station;
        }
    }
}
