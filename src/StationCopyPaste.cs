/*
 * Copies a logistics station's or dispenser's settings into a static clipboard and writes them
 * onto other stations or dispensers: the one open in the control panel inspector, every entry in a
 * multi-selection, or every station on the local planet whose slot layout matches. The
 * multi-selection is a set of packed planet/entity keys. Harmony prefixes on the entry select
 * button fill it: Ctrl toggles one entry and Shift selects a range. It is emptied when the window
 * opens or closes, or when its filter changes. Pasting resolves each key back to a live component
 * through the planet factory pools, then applies slots, settings and priority in that order, each
 * gated by its own config switch. Postfixes on the station and miner entry updates highlight the
 * multi-selected rows.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace ControlPanelPlus
{
    /// <summary>
    /// 控制面板的"物流塔/配送器 复制/粘贴"功能。
    ///
    /// 复制：选中一个物流塔，记录它的槽位物品、容量、本地/星际逻辑、自动补充、
    /// 充电功率、运输设置、优先级、名称以及星际线路。配送器则记录其运输模式与筛选。
    /// 粘贴：
    ///   - 粘贴到当前正在查看的物流塔/配送器；
    ///   - 或粘贴到列表里多选的所有目标；
    ///   - 批量粘贴：粘贴到当前星球所有槽位设置相同的物流塔。
    ///   - 采集器只保留格子里原有的物品，套用容量与逻辑。
    /// </summary>
    public static class StationCopyPaste
    {
        /// <summary>
        /// Station clipboard. CopyFromSelection leaves at most one of this and the dispenser
        /// clipboard non-null, and Paste checks the dispenser one first.
        /// </summary>
        private static StationSnapshot _clipboard;
        private static DispenserSnapshot _dispenserClipboard;
        /// <summary>
        /// Filter signature that the current Multi set belongs to. Null means no filter result has
        /// been seen since the window last opened or closed.
        /// </summary>
        private static string _filterSignature;
        /// <summary>
        /// Multi-selection, keyed by Key(astroId, objId). It holds station and dispenser entries
        /// alike; Paste and PasteDispensers each keep only the keys that resolve to their own
        /// component type.
        /// </summary>
        private static readonly HashSet<long> Multi = new HashSet<long>();

        public static bool HasClipboard => _clipboard != null;
        public static StationSnapshot Clipboard => _clipboard;

        public static void ClearClipboard()
        {
            // Leaves the multi-selection untouched; only the copied data is dropped.
            _clipboard = null;
            _dispenserClipboard = null;
        }

        // ---------------- 多选目标管理（列表复选框调用） ----------------

        /// <summary>切换该塔的多选状态。
        /// 返回 true 表示交给插件处理。</summary>
        public static bool ToggleMultiSelect(ControlPanelTarget target)
        {
            // Zero ids mean an empty target. Unlike the entry overload, this one accepts only
            // entries that resolve to a station, not dispensers, and shows no tip.
            if (target.astroId == 0 || target.objId == 0) return false;
            StationComponent st = ResolveStation(target.astroId, target.objId);
            if (st == null || st.id <= 0) return false;
            long key = Key(target.astroId, target.objId);
            // Remove returning true means the key was present, so this call turns selection off;
            // otherwise the key is added. Both branches report the click as handled.
            if (Multi.Remove(key))
            {
                return true;
            }
            Multi.Add(key);
            return true;
        }

        private static long Key(int astroId, int objId)
        {
            // Packs the planet id into the high 32 bits and the object id into the low 32. The
            // uint cast stops a negative objId from sign-extending over the high half. Example:
            // astroId 103 and objId 5 give (103 << 32) | 5, and KeyAstro and KeyObj return 103 and
            // 5.
            return ((long)astroId << 32) | (uint)objId;
        }

        private static int KeyAstro(long key)
        {
            return (int)(key >> 32);
        }

        private static int KeyObj(long key)
        {
            return (int)(key & 0xFFFFFFFFL);
        }

        public static bool IsMultiSelected(ControlPanelTarget target)
        {
            // The count check skips the hash lookup when nothing is selected.
            if (Multi.Count == 0 || target.astroId == 0 || target.objId == 0) return false;
            return Multi.Contains(Key(target.astroId, target.objId));
        }

        public static int MultiCount => Multi.Count;

        private static void Tip(string message)
        {
            UIRealtimeTip.Popup(message, false, 0);
        }

        // ---------------- 窗口事件：筛选窗口切换时自动清空多选 ----------------

        /// <summary>窗口打开时清空多选缓存。</summary>
        public static void OnWindowOpened()
        {
            // Resetting the signature makes the next OnFilterResultsDetermined treat its filter as
            // new, without logging.
            Multi.Clear();
            _filterSignature = null;
        }

        public static void OnWindowClosed()
        {
            Multi.Clear();
            _filterSignature = null;
        }

        /// <summary>筛选结果确定后调用：
        /// 签名变化则清空多选，保证"筛选窗口切换时自动失效"。</summary>
        public static void OnFilterResultsDetermined(UIControlPanelWindow w)
        {
            // Example: right after the window opens, _filterSignature is null, so the first result
            // stores the signature and clears an already empty set without the debug line. After
            // that, only a real filter change clears the selection, and the log line appears only
            // if something was actually dropped.
            string sig = FilterSignature(w);
            if (sig != _filterSignature)
            {
                if (_filterSignature != null && Multi.Count > 0)
                {
                    CppLog.Debug("filter changed, multi-select cleared");
                }
                _filterSignature = sig;
                Multi.Clear();
            }
        }

        private static string FilterSignature(UIControlPanelWindow w)
        {
            ControlPanelFilter f = w.filter;
            System.Text.StringBuilder sb = new System.Text.StringBuilder(64);
            // Fields are joined with '|' and null strings become empty. Two filters give the same
            // signature only when type, planet, sort, state, tag, search text and item list all
            // match.
            sb.Append((int)f.typeFilter).Append('|').Append(f.astroFilter).Append('|')
              .Append((int)f.sortMethod).Append('|').Append(f.stateFilter).Append('|')
              .Append(f.tagFilter ?? "").Append('|').Append(f.searchFilter ?? "");
            // Each item id is followed by a comma, so an empty array and a null array both add
            // nothing.
            if (f.itemsFilter != null)
            {
                for (int i = 0; i < f.itemsFilter.Length; i++)
                {
                    sb.Append(f.itemsFilter[i]).Append(',');
                }
            }
            return sb.ToString();
        }

        // ---------------- 列表按钮（原版"选中"按钮替换调用） ----------------

        /// <summary>原版条目按钮的替代：加减多选，并提示"已加入 X 座塔"。</summary>
        public static bool ToggleMultiSelect(UIControlPanelObjectEntry entry)
        {
            // Returns false for anything it does not handle, so the caller can fall back to the
            // game's own click behaviour.
            if (entry == null || !entry.inUse) return false;
            if (!IsPasteableType(entry.target.entryType)) return false;
            ControlPanelTarget target = entry.target;
            if (target.astroId == 0 || target.objId == 0) return false;
            if (!HasComponent(target)) return false;
            long key = Key(target.astroId, target.objId);
            UIControlPanelWindow w = NativeUi.CurrentWindow();
            // A row already selected in the window is pulled into the set first. Example: with
            // station A in the inspector, Ctrl-clicking B leaves Multi = {A, B} and the tip says
            // 2, so the inspected station is kept when multi-selecting starts.
            if (w != null && !w.selection.isNull)
            {
                ControlPanelTarget sel = w.selection;
                long selKey = Key(sel.astroId, sel.objId);
                if (IsPasteableType(sel.entryType) && selKey != key
                    && !Multi.Contains(selKey) && HasComponent(sel))
                {
                    Multi.Add(selKey);
                }
            }
            // A failed Remove means the key was absent, so it is added; otherwise it was just
            // removed and the tip reports how many are left.
            if (!Multi.Remove(key))
            {
                Multi.Add(key);
                Tip(Lang.T($"已加入多选：{Multi.Count} 座塔",
                    $"Added {Multi.Count} station(s) to the multi-selection"));
            }
            else
            {
                Tip(Multi.Count > 0
                    ? Lang.T($"已移出多选：剩余 {Multi.Count} 座", $"Removed from the multi-selection: {Multi.Count} left")
                    : Lang.T("已清空多选", "Multi-selection cleared"));
            }
            CppLog.Debug($"multi-select toggled astro={target.astroId} obj={target.objId} count={Multi.Count}");
            return true;
        }

        /// <summary>范围选择：从已选中的那一行到目标行之间的所有物流塔一次性加入多选。
        /// 返回 false 表示没有处理（如没有已选中行）。</summary>
        public static bool SelectRangeTo(UIControlPanelObjectEntry entry)
        {
            if (entry == null || !entry.inUse) return false;
            UIControlPanelWindow w = NativeUi.CurrentWindow();
            if (w == null) return false;
            // Results is the window's current filtered list, so the range follows the visible
            // order.
            List<ControlPanelTarget> results = WindowAccess.Results(w);
            if (results == null) return false;
            // begin is the clicked row and finish is the window's current selection. If either is
            // missing from the list, the call is not handled.
            int begin = IndexOf(results, entry.target);
            int finish = IndexOf(results, w.selection);
            if (begin < 0 || finish < 0) return false;
            int lo = System.Math.Min(begin, finish);
            int hi = System.Math.Max(begin, finish);
            // A range replaces the existing multi-selection rather than extending it.
            Multi.Clear();
            for (int i = lo; i <= hi; i++)
            {
                ControlPanelTarget t = results[i];
                // Only station entry types that still resolve are added; dispensers inside the
                // range are skipped even though they are pasteable. Example: a selection at index
                // 7 and a Shift-click at index 3 scan indices 3 to 7 inclusive.
                if (IsStationType(t.entryType) && ResolveStation(t.astroId, t.objId) != null)
                {
                    Multi.Add(Key(t.astroId, t.objId));
                }
            }
            Tip(Lang.T($"已批量选择 {Multi.Count} 座塔", $"Selected {Multi.Count} station(s) in range"));
            CppLog.Debug($"range select {lo}..{hi} -> {Multi.Count} stations");
            // False when the range held no stations, so the caller lets the original click run.
            return Multi.Count > 0;
        }

        /// <summary>清空多选。</summary>
        public static void ClearMultiSelect()
        {
            if (Multi.Count > 0)
            {
                Multi.Clear();
                CppLog.Debug("multi-select cleared");
            }
        }

        public static bool IsStationType(EControlPanelEntryType type)
        {
            return type == EControlPanelEntryType.InterstellarStation
                || type == EControlPanelEntryType.OrbitCollector
                || type == EControlPanelEntryType.LocalStation
                || type == EControlPanelEntryType.VeinCollector;
        }

        public static bool IsPasteableType(EControlPanelEntryType type)
        {
            // Dispensers are pasteable but are not station types, which is why SelectRangeTo skips
            // them.
            return IsStationType(type) || type == EControlPanelEntryType.Dispenser;
        }

        private static bool HasComponent(ControlPanelTarget target)
        {
            // An entry counts when its entity resolves to either a live station or a live
            // dispenser on its planet.
            return ResolveStation(target.astroId, target.objId) != null
                || ResolveDispenser(target.astroId, target.objId) != null;
        }

        private static int IndexOf(List<ControlPanelTarget> results, ControlPanelTarget target)
        {
            // A null selection never matches, so a window without a selection returns -1.
            if (target.isNull) return -1;
            for (int i = 0; i < results.Count; i++)
            {
                // Uses ControlPanelTarget's equality operator; the first match wins.
                if (results[i] == target) return i;
            }
            return -1;
        }

        /// <summary>把多选塔的高亮叠加到条目按钮上。</summary>
        public static void ApplyHighlight(UIControlPanelObjectEntry entry)
        {
            if (entry == null
                || entry.selectButton == null || !entry.inUse) return;
            // Only turns highlighting on, on top of whatever state the entry's own update left.
            if (!IsMultiSelected(entry.target)) return;
            entry.selectButton.highlighted = true;
        }

        // ---------------- 复制：物流塔 / 配送器 ----------------

        public static void CopyFromSelection(UIControlPanelWindow w)
        {
            // The dispenser inspector is checked first. Copying a dispenser fills the dispenser
            // clipboard and clears the station clipboard, so Paste knows which kind to apply.
            UIControlPanelDispenserInspector dispInspector = w != null
                ? w.currentInspector as UIControlPanelDispenserInspector : null;
            if (dispInspector != null
                && dispInspector.dispenser != null && dispInspector.dispenser.id > 0
                && dispInspector.factory != null)
            {
                _dispenserClipboard = CaptureDispenser(dispInspector.dispenser, dispInspector.factory);
                _clipboard = null;
                CppLog.Info("copied dispenser settings: " + _dispenserClipboard.Summary());
                Tip(Lang.T("已复制：", "Copied: ") + _dispenserClipboard.Summary());
                return;
            }
            UIControlPanelStationInspector inspector = w != null
                ? w.currentInspector as UIControlPanelStationInspector : null;
            // A station id of 0 or below is treated the same as having no selection.
            if (inspector == null
                || inspector.station == null || inspector.factory == null
                || inspector.station.id <= 0)
            {
                Tip(Lang.T("请先在左侧选中一个物流塔再复制", "Select a station on the left before copying"));
                return;
            }
            _clipboard = Capture(inspector.station, inspector.factory);
            _dispenserClipboard = null;
            CppLog.Info("copied station settings: " + _clipboard.Summary());
            Tip(Lang.T("已复制：", "Copied: ") + _clipboard.Summary());
        }

        private static DispenserSnapshot CaptureDispenser(DispenserComponent dispenser, PlanetFactory factory)
        {
            DispenserSnapshot snap = new DispenserSnapshot();
            snap.planetId = factory.planetId;
            // The name is read through SafeExtraInfo, so a missing name or a failing read gives an
            // empty string.
            snap.name = SafeExtraInfo(factory, dispenser.entityId);
            // Power is read only when the consumer index is inside the pool. Otherwise
            // workEnergyPerTick stays 0, which ApplyDispenserTo treats as "leave power unchanged".
            if (dispenser.pcId > 0 && dispenser.pcId < factory.powerSystem.consumerPool.Length)
            {
                snap.workEnergyPerTick = factory.powerSystem.consumerPool[dispenser.pcId].workEnergyPerTick;
            }
            snap.playerMode = dispenser.playerMode;
            snap.storageMode = dispenser.storageMode;
            snap.filter = dispenser.filter;
            snap.courierAutoReplenish = dispenser.courierAutoReplenish;
            return snap;
        }

        private static StationSnapshot Capture(StationComponent station, PlanetFactory factory)
        {
            // Every storage slot is recorded by index, including empty ones, so SlotLayoutMatches
            // and ApplySlots can line the clipboard up with a target slot by slot.
            StationSnapshot snap = new StationSnapshot();
            snap.isStellar = station.isStellar;
            snap.isCollector = station.isCollector;
            snap.isVeinCollector = station.isVeinCollector;
            snap.planetId = station.planetId;
            snap.name = SafeExtraInfo(factory, station.entityId);
            snap.slots = new SlotSnapshot[station.storage.Length];
            for (int i = 0; i < station.storage.Length; i++)
            {
                StationStore store = station.storage[i];
                snap.slots[i] = new SlotSnapshot { itemId = store.itemId, max = store.max,
                    localLogic = store.localLogic, remoteLogic = store.remoteLogic };
            }
            snap.droneAutoReplenish = station.droneAutoReplenish;
            snap.shipAutoReplenish = station.shipAutoReplenish;
            // 设置组
            if (station.pcId > 0 && station.pcId < factory.powerSystem.consumerPool.Length)
            {
                // As with dispensers, a consumer index outside the pool leaves 0, which
                // ApplySettings takes as "do not set power".
                snap.workEnergyPerTick = factory.powerSystem.consumerPool[station.pcId].workEnergyPerTick;
            }
            snap.tripRangeDrones = station.tripRangeDrones;
            snap.tripRangeShips = station.tripRangeShips;
            snap.warpEnableDist = station.warpEnableDist;
            snap.deliveryDrones = station.deliveryDrones;
            snap.deliveryShips = station.deliveryShips;
            snap.pilerCount = station.pilerCount;
            snap.includeOrbitCollector = station.includeOrbitCollector;
            snap.warperNecessary = station.warperNecessary;
            // 优先级组
            if (station.priorityLocks != null)
            {
                // Priority index and lock tick are stored as parallel arrays the length of the
                // source's lock array. When the source has no locks, both stay null and
                // ApplyPriority skips locks.
                snap.priorityIndex = new byte[station.priorityLocks.Length];
                snap.priorityLockTick = new byte[station.priorityLocks.Length];
                for (int i = 0; i < station.priorityLocks.Length; i++)
                {
                    snap.priorityIndex[i] = station.priorityLocks[i].priorityIndex;
                    snap.priorityLockTick[i] = station.priorityLocks[i].lockTick;
                }
            }
            snap.routePriority = station.routePriority;
            snap.remoteGroupMask = station.remoteGroupMask;
            // Route partners are gathered at copy time, so later route changes on the source do
            // not change what is pasted.
            snap.p2pPartners = CollectP2pPartners(station);
            return snap;
        }

        private static string SafeExtraInfo(PlanetFactory factory, int entityId)
        {
            // A null result or any exception becomes an empty string, which callers treat as "no
            // name".
            try { return factory.ReadExtraInfoOnEntity(entityId) ?? ""; }
            catch (Exception) { return ""; }
        }

        /// <summary>扫一遍星际运输线表，找出和这座星际塔相连的所有塔的 gid。</summary>
        private static int[] CollectP2pPartners(StationComponent station)
        {
            // Only interstellar stations with a positive galactic id are scanned; null is returned
            // whenever there is nothing to record.
            if (!station.isStellar || station.gid <= 0) return null;
            GameData data = GameMain.data;
            if (data == null || data.galacticTransport == null) return null;
            HashSet<long> routes = data.galacticTransport.station2stationRoutes;
            if (routes == null || routes.Count == 0) return null;
            List<int> partners = new List<int>();
            foreach (long key in routes)
            {
                // Each route key is read with the low 32 bits as one station gid and the high 32
                // bits as the other. When either side equals the source, the other side is added.
                // Example: source gid 7 and a key holding 7 and 12 yield partner 12.
                int a = (int)(key & 0xFFFFFFFFL);
                int b = (int)(key >> 32);
                if (a == station.gid) partners.Add(b);
                else if (b == station.gid) partners.Add(a);
            }
            return partners.Count > 0 ? partners.ToArray() : null;
        }

        // ---------------- 粘贴 ----------------

        public static void Paste(UIControlPanelWindow w, bool batch)
        {
            // The dispenser clipboard wins, and the batch flag has no effect for dispensers.
            if (_dispenserClipboard != null)
            {
                PasteDispensers(w);
                return;
            }
            if (_clipboard == null)
            {
                Tip(Lang.T("剪贴板为空：先选中物流塔按复制键", "Clipboard is empty: select a station and press the copy key first"));
                return;
            }
            try
            {
                // Batch mode ignores both the multi-selection and the inspector.
                if (batch)
                {
                    PasteBatch();
                    return;
                }
                List<StationComponent> targets = new List<StationComponent>();
                List<PlanetFactory> targetFactories = new List<PlanetFactory>();
                // Keys that no longer resolve to a station, including dispenser keys, are dropped
                // silently. targets and targetFactories stay index-aligned because they are
                // appended together.
                if (Multi.Count > 0)
                {
                    foreach (long key in Multi)
                    {
                        StationComponent st = ResolveStation(KeyAstro(key), KeyObj(key));
                        PlanetFactory pf = ResolveFactory(KeyAstro(key));
                        if (st != null && pf != null) { targets.Add(st); targetFactories.Add(pf); }
                    }
                }
                else
                {
                    // Without a multi-selection, the single target is the station open in the
                    // inspector.
                    UIControlPanelStationInspector inspector = w != null
                        ? w.currentInspector as UIControlPanelStationInspector : null;
                    if (inspector != null
                        && inspector.station != null && inspector.station.id > 0
                        && inspector.factory != null)
                    {
                        targets.Add(inspector.station);
                        targetFactories.Add(inspector.factory);
                    }
                }
                if (targets.Count == 0)
                {
                    Tip(Lang.T("请先在左侧选中一个物流塔再粘贴", "Select a station on the left before pasting"));
                    return;
                }
                int pasted = 0;
                int totalApplied = 0;
                int totalSkipped = 0;
                int totalConflict = 0;
                int totalLost = 0;
                bool anyPriority = false;
                // pasted counts every target, whether or not any slot actually changed.
                for (int i = 0; i < targets.Count; i++)
                {
                    PasteResult r = ApplyTo(targets[i], targetFactories[i]);
                    if (r.priority) anyPriority = true;
                    CppLog.Debug($"pasted to [{Describe(targets[i], targetFactories[i])}]"
                        + $" slots={r.slotsApplied}/{r.slotsApplied + r.slotsSkipped}"
                        + (r.slotsSkipped > 0 ? $" skipped={r.slotsSkipped}" : "")
                        + $" settings={r.settings} priority={r.priority} routes+={r.routesAdded}");
                    if (r.slotsSkipped > 0 && !string.IsNullOrEmpty(r.skippedReason))
                    {
                        CppLog.Debug("  skipped: " + r.skippedReason);
                    }
                    pasted++;
                    totalApplied += r.slotsApplied;
                    totalSkipped += r.slotsSkipped;
                    totalConflict += r.slotsConflict;
                    totalLost += r.slotsLost;
                }
                // anyPriority is true whenever EnablePriority was on for at least one target. The
                // refresh runs once after all targets rather than once per station.
                if (anyPriority && GameMain.data != null
                    && GameMain.data.galacticTransport != null)
                {
                    // 贴优先级/星际设置后刷新运输流量表。
                    GameMain.data.galacticTransport.RefreshTraffic(0);
                }
                // The message is built in pieces: the slot count, then the conflict and lost
                // clauses only when nonzero, then the closing parenthesis. Conflicts are worded as
                // overwritten or skipped according to ForcePaste, matching how ApplySlots treated
                // them.
                string msg = Lang.T($"已粘贴到 {pasted} 座物流塔（槽位 {totalApplied} 项",
                    $"Pasted to {pasted} station(s) ({totalApplied} slot updates");
                if (totalConflict > 0)
                {
                    msg += Cfg.ForcePaste.Value
                        ? Lang.T($"，覆盖 {totalConflict} 项物品冲突", $", {totalConflict} item conflict(s) overwritten")
                        : Lang.T($"，跳过 {totalConflict} 项物品冲突（可在配置 StationCopy/ForcePaste 开启强制覆盖）",
                            $", {totalConflict} skipped (item conflict; enable StationCopy/ForcePaste to overwrite)");
                }
                if (totalLost > 0)
                {
                    msg += Lang.T($"，跳过 {totalLost} 项（目标槽位不足）",
                        $", {totalLost} skipped (not enough slots)");
                }
                msg += Lang.T("）", ")");
                Tip(msg);
            }
            catch (Exception ex)
            {
                CppLog.Error("paste failed: " + ex);
                Tip(Lang.T("粘贴失败，详见 BepInEx 日志", "Paste failed, see the BepInEx log"));
            }
        }

        private static void PasteBatch()
        {
            // Batch paste works only on the planet the player is on, and that planet's factory is
            // used for every target.
            PlanetData planet = GameMain.data != null ? GameMain.data.localPlanet : null;
            PlanetFactory factory = planet != null ? planet.factory : null;
            if (factory == null)
            {
                Tip(Lang.T("当前没有所在星球，无法批量粘贴", "No current planet, batch paste is unavailable"));
                return;
            }
            StationComponent[] pool = factory.transport.stationPool;
            int cursor = factory.transport.stationCursor;
            int matched = 0;
            int pastedCount = 0;
            int totalSkipped = 0;
            int totalConflict = 0;
            bool anyPriority = false;
            // Pool index 0 is skipped and cursor bounds the scan. An entry whose id differs from
            // its index is skipped. The copied station itself matches if it is on this planet and
            // its slots are unchanged.
            for (int i = 1; i < cursor; i++)
            {
                StationComponent st = pool[i];
                if (st == null || st.id != i) continue;
                // Only stations whose item ids and logic modes line up with the clipboard are
                // pasted; capacities are not compared.
                if (!SlotLayoutMatches(st, _clipboard)) continue;
                matched++;
                PasteResult r = ApplyTo(st, factory);
                if (r.priority) anyPriority = true;
                pastedCount++;
                totalSkipped += r.slotsSkipped;
                totalConflict += r.slotsConflict;
                CppLog.Debug($"batch paste -> [{Describe(st, factory)}] slots={r.slotsApplied}/{r.slotsApplied + r.slotsSkipped} skipped={r.slotsSkipped}");
            }
            if (anyPriority && GameMain.data != null && GameMain.data.galacticTransport != null)
            {
                GameMain.data.galacticTransport.RefreshTraffic(0);
            }
            // matched and pastedCount always move together here; a zero count reports that no
            // station matched.
            if (matched == 0)
            {
                Tip(Lang.T("当前星球没有槽位设置相同的物流塔",
                    "No station on the current planet shares the same slot layout"));
                CppLog.Info("batch paste: 0 matching stations on current planet");
                return;
            }
            CppLog.Info($"batch paste: planet={planet.displayName} matched={pastedCount} slotsSkipped={totalSkipped}");
            string msg = Lang.T($"批量粘贴：命中 {matched} 座槽位相同的物流塔",
                $"Batch paste: {matched} station(s) with the same slot layout");
            if (totalConflict > 0)
            {
                msg += Cfg.ForcePaste.Value
                    ? Lang.T($"，覆盖 {totalConflict} 项物品冲突", $", {totalConflict} item conflict(s) overwritten")
                    : Lang.T($"，跳过 {totalConflict} 项物品冲突（可在配置 StationCopy/ForcePaste 开启强制覆盖）",
                        $", {totalConflict} skipped (item conflict; enable StationCopy/ForcePaste to overwrite)");
            }
            Tip(msg);
        }

        // ---------------- 配送器的复制 / 粘贴 ----------------

        private static void PasteDispensers(UIControlPanelWindow w)
        {
            try
            {
                List<DispenserComponent> targets = new List<DispenserComponent>();
                List<PlanetFactory> targetFactories = new List<PlanetFactory>();
                if (Multi.Count > 0)
                {
                    foreach (long key in Multi)
                    {
                        DispenserComponent d = ResolveDispenser(KeyAstro(key), KeyObj(key));
                        PlanetFactory pf = ResolveFactory(KeyAstro(key));
                        if (d != null && pf != null) { targets.Add(d); targetFactories.Add(pf); }
                    }
                }
                else
                {
                    UIControlPanelDispenserInspector inspector = w != null
                        ? w.currentInspector as UIControlPanelDispenserInspector : null;
                    if (inspector != null
                        && inspector.dispenser != null && inspector.dispenser.id > 0
                        && inspector.factory != null)
                    {
                        targets.Add(inspector.dispenser);
                        targetFactories.Add(inspector.factory);
                    }
                }
                if (targets.Count == 0)
                {
                    Tip(Lang.T("请先在左侧选中一个配送器再粘贴", "Select a dispenser on the left before pasting"));
                    return;
                }
                int pasted = 0;
                for (int i = 0; i < targets.Count; i++)
                {
                    ApplyDispenserTo(targets[i], targetFactories[i]);
                    CppLog.Debug($"pasted dispenser to [{DescribeEntity(targetFactories[i], targets[i].entityId)}]");
                    pasted++;
                }
                Tip(Lang.T($"已粘贴到 {pasted} 个配送器", $"Pasted to {pasted} dispenser(s)"));
            }
            catch (Exception ex)
            {
                CppLog.Error("dispenser paste failed: " + ex);
                Tip(Lang.T("粘贴失败，详见 BepInEx 日志", "Paste failed, see the BepInEx log"));
            }
        }

        private static void ApplyDispenserTo(DispenserComponent target, PlanetFactory factory)
        {
            // Charge power is copied only when that switch is on, the consumer index is valid, and
            // a positive value was captured.
            if (Cfg.SetChargePower.Value && target.pcId > 0 && target.pcId < factory.powerSystem.consumerPool.Length
                && _dispenserClipboard.workEnergyPerTick > 0)
            {
                factory.powerSystem.consumerPool[target.pcId].workEnergyPerTick = _dispenserClipboard.workEnergyPerTick;
            }
            if (Cfg.EnableSettings.Value)
            {
                // 运输模式和筛选走原版API
                factory.transport.SetDispenserFilter(target.id, _dispenserClipboard.filter);
                // The filter and both delivery modes go through transport methods keyed by
                // target.id, while courierAutoReplenish is written straight onto the component.
                factory.transport.SetDispenserPlayerDeliveryMode(target.id, _dispenserClipboard.playerMode);
                factory.transport.SetDispenserStorageDeliveryMode(target.id, _dispenserClipboard.storageMode);
                target.courierAutoReplenish = _dispenserClipboard.courierAutoReplenish;
            }
        }

        private static DispenserComponent ResolveDispenser(int astroId, int entityId)
        {
            // Resolves the planet factory, then the entity's dispenserId, then the pool entry.
            // Each index is bounds-checked, and a pool entry whose id does not equal its index
            // counts as missing.
            PlanetFactory f = ResolveFactory(astroId);
            if (f == null) return null;
            if (entityId <= 0 || entityId >= f.entityPool.Length) return null;
            int dispenserId = f.entityPool[entityId].dispenserId;
            if (dispenserId <= 0 || dispenserId >= f.transport.dispenserPool.Length) return null;
            DispenserComponent d = f.transport.dispenserPool[dispenserId];
            return (d != null && d.id == dispenserId) ? d : null;
        }

        private static string DescribeEntity(PlanetFactory factory, int entityId)
        {
            string name = SafeExtraInfo(factory, entityId);
            // Falls back to "#" plus the entity id when the entity has no name, whereas Describe
            // uses the station id.
            return !string.IsNullOrEmpty(name) ? factory.planet.displayName + "/" + name : "#" + entityId;
        }

        // ---------------- 粘贴具体实现 ----------------

        private static bool SlotLayoutMatches(StationComponent station, StationSnapshot snap)
        {
            // Compares item id and both logic modes slot by slot over the shared length; max is
            // not compared. Example: a 5-slot target against a 6-slot clipboard compares slots 0
            // to 4, then requires clipboard slot 5 to be empty.
            if (station.storage == null || snap.slots == null) return false;
            int n = Math.Min(station.storage.Length, snap.slots.Length);
            for (int i = 0; i < n; i++)
            {
                StationStore s = station.storage[i];
                SlotSnapshot c = snap.slots[i];
                if (s.itemId != c.itemId) return false;
                if (s.localLogic != c.localLogic) return false;
                if (s.remoteLogic != c.remoteLogic) return false;
            }
            // 多出来的槽位两边都得是空的
            int m = Math.Max(station.storage.Length, snap.slots.Length);
            // In this range only one side has slots, so at most one of the two checks applies to
            // each index.
            for (int i = n; i < m; i++)
            {
                if (i < station.storage.Length && station.storage[i].itemId != 0) return false;
                if (i < snap.slots.Length && snap.slots[i].itemId != 0) return false;
            }
            return true;
        }

        private static PasteResult ApplyTo(StationComponent target, PlanetFactory factory)
        {
            // Order matters: slots are applied first, so ApplyPriority sees the target's new item
            // ids when it decides which slots get priority locks.
            PasteResult result = new PasteResult();
            System.Text.StringBuilder skipped = new System.Text.StringBuilder();
            if (Cfg.EnableSlots.Value)
            {
                ApplySlots(target, factory, result, skipped);
                target.droneAutoReplenish = _clipboard.droneAutoReplenish;
                target.shipAutoReplenish = _clipboard.shipAutoReplenish;
            }
            if (Cfg.EnableSettings.Value)
            {
                ApplySettings(target, factory);
                // settings and priority are reported true whenever their switch is on, regardless
                // of how many fields actually changed.
                result.settings = true;
            }
            if (Cfg.EnablePriority.Value)
            {
                ApplyPriority(target, factory, result);
                result.priority = true;
            }
            result.skippedReason = skipped.ToString();
            return result;
        }

        private static void ApplySlots(StationComponent target, PlanetFactory factory, PasteResult result, System.Text.StringBuilder skipped)
        {
            // Collector mode is used when the clipboard's IsMiner is true or the target is an
            // orbital or vein collector.
            bool targetBound = _clipboard.IsMiner || target.isCollector || target.isVeinCollector;
            Player player = GameMain.mainPlayer;
            int n = Math.Min(target.storage.Length, _clipboard.slots.Length);
            for (int i = 0; i < n; i++)
            {
                // Slots switched off by Cfg.SlotOn are left alone and counted as neither applied
                // nor skipped.
                if (!Cfg.SlotOn(i)) continue;
                SlotSnapshot snap = _clipboard.slots[i];
                StationStore cur = target.storage[i];
                if (targetBound)
                {
                    // 采集器：保留格子里原有的物品，只套用复制来的容量与逻辑；
                    // 空格跳过。
                    if (cur.itemId > 0)
                    {
                        // Called with the target's current item, so only capacity and both logic
                        // modes come from the clipboard.
                        factory.transport.SetStationStorage(target.id, i, cur.itemId,
                            snap.max, snap.localLogic, snap.remoteLogic, player);
                        // With overflow allowed, max is written directly after the storage call,
                        // so the copied capacity stands even above the tower's normal limit. A
                        // copied max of 0 falls through to the clamp instead.
                        if (Cfg.AllowMinerOverflow.Value && snap.max > 0)
                        {
                            target.storage[i].max = snap.max;
                        }
                        else
                        {
                            // 未允许超量时把容量限制在塔的上限内
                            int cap = StationCapacity(target, factory);
                            // Example: a base capacity of 5000 plus 1000 extra storage gives cap
                            // 6000, so a copied 10000 is cut to 6000. A cap of 0, from a failed
                            // lookup, leaves max as set.
                            if (cap > 0 && target.storage[i].max > cap)
                            {
                                target.storage[i].max = cap;
                            }
                        }
                        result.slotsApplied++;
                    }
                    continue;
                }
                if (snap.itemId <= 0) continue; // 复制来的这格是空的：什么都不做
                bool clearedOver = false;
                // A conflict is a slot holding a different item with stock in it. A slot that
                // names another item but holds zero stock is simply overwritten and not counted.
                if (cur.itemId > 0 && cur.itemId != snap.itemId && cur.count > 0)
                {
                    if (!Cfg.ForcePaste.Value)
                    {
                        result.slotsSkipped++;
                        result.slotsConflict++;
                        skipped.Append($"slot{i}({cur.itemId}->{snap.itemId},count={cur.count}) ");
                        continue; // 该槽存有其他物品，不覆盖
                    }
                    // Forced overwrites still count as conflicts, so the tip can report how many
                    // were overwritten.
                    clearedOver = true;
                    result.slotsConflict++;
                }
                // 记下原有的本地/远程顺序，强制覆盖后补回。
                int localOrderIndex = cur.localOrder;
                int remoteOrderIndex = cur.remoteOrder;
                // 配置了"销毁被顶掉的物品"时，不把物品返还给玩家。
                Player returnPlayer = clearedOver && Cfg.DestroyReplacedItems.Value ? null : player;
                factory.transport.SetStationStorage(target.id, i, snap.itemId, snap.max,
                    snap.localLogic, snap.remoteLogic, returnPlayer);
                if (clearedOver)
                {
                    target.storage[i].localOrder = localOrderIndex;
                    target.storage[i].remoteOrder = remoteOrderIndex;
                }
                result.slotsApplied++;
            }
            // Clipboard slots beyond the target's length cannot be placed, and only the non-empty
            // ones are counted. Example: a 12-slot clipboard pasted onto a 5-slot target, with
            // items in clipboard slots 6 and 9, adds 2 to both slotsSkipped and slotsLost.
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
                    skipped.Append($"targetSlots={target.storage.Length} clipboardSlots={_clipboard.slots.Length} ");
                }
            }
        }

        private static void ApplySettings(StationComponent target, PlanetFactory factory)
        {
            if (Cfg.SetChargePower.Value && target.pcId > 0 && target.pcId < factory.powerSystem.consumerPool.Length
                && _clipboard.workEnergyPerTick > 0)
            {
                factory.powerSystem.consumerPool[target.pcId].workEnergyPerTick = _clipboard.workEnergyPerTick;
            }
            // Interstellar targets take every transport setting, except that an interstellar
            // collector keeps its own piler count.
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
            else if (!target.isVeinCollector)
            {
                // Targets that are neither interstellar nor vein collectors take only drone range,
                // drone delivery count and piler count.
                if (Cfg.SetTripDrones.Value) target.tripRangeDrones = _clipboard.tripRangeDrones;
                if (Cfg.SetDeliveryDrones.Value) target.deliveryDrones = _clipboard.deliveryDrones;
                if (Cfg.SetPilerCount.Value) target.pilerCount = _clipboard.pilerCount;
            }
            else if (Cfg.SetPilerCount.Value)
            {
                // A non-interstellar vein collector takes only the piler count.
                target.pilerCount = _clipboard.pilerCount;
            }
        }

        private static int StationCapacity(StationComponent station, PlanetFactory factory)
        {
            try
            {
                // Capacity is the model's base station item count plus researched extra storage:
                // the remote bonus for interstellar stations that are not collectors, the local
                // bonus otherwise. Any failure returns 0, which ApplySlots treats as unknown and
                // skips the clamp.
                int modelIndex = factory.entityPool[station.entityId].modelIndex;
                ModelProto model = LDB.models.Select(modelIndex);
                int baseCap = model != null && model.prefabDesc != null ? model.prefabDesc.stationMaxItemCount : 0;
                int extra = (station.isStellar && !station.isCollector && !station.isVeinCollector)
                    ? GameMain.history.remoteStationExtraStorage
                    : GameMain.history.localStationExtraStorage;
                return baseCap + extra;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        private static void ApplyPriority(StationComponent target, PlanetFactory factory, PasteResult result)
        {
            // The name is written only when the clipboard has one and it differs from the target's
            // name; named records that a write happened.
            string currentName = SafeExtraInfo(factory, target.entityId);
            bool named = false;
            if (!string.IsNullOrEmpty(_clipboard.name) && _clipboard.name != currentName)
            {
                factory.WriteExtraInfoOnEntity(target.entityId, _clipboard.name);
                named = true;
                CppLog.Debug("  named target station as \"" + _clipboard.name + "\"");
            }
            if (_clipboard.priorityIndex != null && target.priorityLocks != null)
            {
                // Locks are copied index by index over the shorter of the two arrays.
                int n = Math.Min(_clipboard.priorityIndex.Length, target.priorityLocks.Length);
                for (int i = 0; i < n; i++)
                {
                    // 只给有物品的槽位套用优先级锁。
                    if (target.storage[i].itemId > 0)
                    {
                        target.priorityLocks[i].priorityIndex = _clipboard.priorityIndex[i];
                        target.priorityLocks[i].lockTick = _clipboard.priorityLockTick[i];
                    }
                }
            }
            if (target.isStellar)
            {
                // Route priority and group mask apply to interstellar targets only.
                target.routePriority = _clipboard.routePriority;
                target.remoteGroupMask = _clipboard.remoteGroupMask;
                // 目标塔改了名时，把复制时记下的那批线路伙伴连到目标塔上。
                if (named && target.gid > 0 && _clipboard.p2pPartners != null)
                {
                    GalacticTransport g = GameMain.data != null ? GameMain.data.galacticTransport : null;
                    if (g != null)
                    {
                        // Partners that are zero, the target itself, outside the pool or gone are
                        // skipped. HashSet.Add returns false for an existing route, so routesAdded
                        // counts only new ones. Pasting onto a station that already has the copied
                        // name adds no routes.
                        for (int i = 0; i < _clipboard.p2pPartners.Length; i++)
                        {
                            int partner = _clipboard.p2pPartners[i];
                            if (partner <= 0 || partner == target.gid) continue;
                            if (partner >= g.stationPool.Length || g.stationPool[partner] == null) continue;
                            long key = g.CalculateStation2StationKey(target.gid, partner);
                            if (g.station2stationRoutes.Add(key)) result.routesAdded++;
                        }
                    }
                }
            }
        }

        private static string Describe(StationComponent station, PlanetFactory factory)
        {
            string name = SafeExtraInfo(factory, station.entityId);
            // Unnamed stations are shown by their station id.
            if (string.IsNullOrEmpty(name)) name = "#" + station.id;
            return factory.planet.displayName + "/" + name;
        }

        private static PlanetFactory ResolveFactory(int astroId)
        {
            GameData data = GameMain.data;
            // astroId is looked up as a planet id. A missing galaxy or planet, or a planet without
            // a factory, gives null.
            if (data == null || data.galaxy == null) return null;
            PlanetData planet = data.galaxy.PlanetById(astroId);
            return planet != null ? planet.factory : null;
        }

        private static StationComponent ResolveStation(int astroId, int entityId)
        {
            PlanetFactory factory = ResolveFactory(astroId);
            if (factory == null) return null;
            // The entity index must be inside the pool. The entity's stationId is then
            // bounds-checked, and the pool entry must carry that same id, otherwise null is
            // returned.
            if (entityId <= 0 || entityId >= factory.entityPool.Length) return null;
            int stationId = factory.entityPool[entityId].stationId;
            if (stationId <= 0 || stationId >= factory.transport.stationPool.Length) return null;
            StationComponent station = factory.transport.stationPool[stationId];
            return (station != null && station.id == stationId) ? station : null;
        }

    }

    /// <summary>
    /// Harmony prefix on the entry select button: returning false skips the game's handler, and
    /// returning true lets it run.
    /// </summary>
    [HarmonyPatch(typeof(UIControlPanelObjectEntry), "OnSelectButtonClick")]
    internal static class MultiSelectClickPatch
    {
        [HarmonyPrefix]
        public static bool Prefix(UIControlPanelObjectEntry __instance)
        {
            // A disabled plugin or a non-pasteable entry type keeps the normal click.
            if (!Cfg.Enabled.Value) return true;
            if (!StationCopyPaste.IsPasteableType(__instance.target.entryType)) return true;

            try
            {
                // Ctrl toggles the entry; when ToggleMultiSelect declines, the original click
                // runs.
                if (VFInput.control)
                {
                    return !StationCopyPaste.ToggleMultiSelect(__instance);
                }
                // Shift consumes the click only when the range added at least one station;
                // otherwise the click falls back to normal selection.
                if (VFInput.shift)
                {
                    if (StationCopyPaste.SelectRangeTo(__instance)) return false;
                    return true;
                }
                // A plain click clears the multi-selection and then selects normally.
                StationCopyPaste.ClearMultiSelect();
                return true;
            }
            catch (Exception e)
            {
                // Any exception lets the original handler run, so a failure here still leaves
                // normal selection working.
                CppLog.Error("multi-select click failed: " + e);
                return true;
            }
        }
    }

    /// <summary>
    /// Postfix after the station entry's update lays the multi-select highlight over it; it is
    /// skipped when nothing is multi-selected.
    /// </summary>
    [HarmonyPatch(typeof(UIControlPanelStationEntry), "_OnUpdate")]
    internal static class StationEntryHighlightPatch
    {
        [HarmonyPostfix]
        public static void Postfix(UIControlPanelStationEntry __instance)
        {
            if (!Cfg.Enabled.Value || StationCopyPaste.MultiCount == 0) return;
            try
            {
                StationCopyPaste.ApplyHighlight(__instance);
            }
            catch (Exception e)
            {
                CppLog.Error("station highlight failed: " + e);
            }
        }
    }

    /// <summary>
    /// The same highlight postfix, for advanced miner entries.
    /// </summary>
    [HarmonyPatch(typeof(UIControlPanelAdvancedMinerEntry), "_OnUpdate")]
    internal static class MinerEntryHighlightPatch
    {
        [HarmonyPostfix]
        public static void Postfix(UIControlPanelAdvancedMinerEntry __instance)
        {
            if (!Cfg.Enabled.Value || StationCopyPaste.MultiCount == 0) return;
            try
            {
                StationCopyPaste.ApplyHighlight(__instance);
            }
            catch (Exception e)
            {
                CppLog.Error("miner highlight failed: " + e);
            }
        }
    }
}
