/*
 * Narrows item-filtered control panel results to rows that hold every selected item instead of any
 * one of them, and runs after the window has built its results. Apply marks station and dispenser
 * rows that fail, marks planet headers left with no kept rows, removes the marked indices from the
 * back, then has the window recompute visibility and reconnect the selection. Rows are resolved
 * through their planet's factory pools with bounds and id checks, and a row that cannot be
 * resolved is dropped. A top-right button flips Cfg.ItemFilterIntersect and makes the active
 * window refilter.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ControlPanelPlus
{
    /// <summary>
    /// 物品筛选改交集。
    ///
    /// 把 filter.itemsFilter 的语义改成「每种物品都必须存在（AND）」：
    /// 在筛选结果算出之后按交集重新过一遍结果清单，剔除不满足的行；
    /// 星球组下的子行全被剔除时，星球头行一起剔除。
    ///
    /// 开关 = Cfg.ItemFilterIntersect（界面里的「交集/并集」按钮切换）；
    /// 筛选物品少于 2 种时两种模式本来就一致，直接跳过。
    /// </summary>
    public static class ItemFilterIntersect
    {
        public static void Apply(UIControlPanelWindow w)
        {
            if (!Cfg.Enabled.Value || !Cfg.ItemFilterIntersect.Value) return;
            var filter = w.filter;
            if (filter.itemsFilterCount < 2) return;   // 单种与交集无差别

            // Indices are collected first and removed only after both passes, so the positions
            // used while marking stay valid.
            var results = WindowAccess.Results(w);
            if (results == null || results.Count == 0) return;

            // 行级判定：站点类行看仓储；配送器行只有一种筛选物品。
            var remove = new HashSet<int>();
            int inspected = 0;

            for (int i = 0; i < results.Count; i++)
            {
                var t = results[i];
                if (t.entryType == EControlPanelEntryType.Planet) continue;
                bool keep = true;
                // AllPlanets and any entry type not listed here keep the default keep = true, and
                // they are not counted as inspected.
                switch (t.entryType)
                {
                    case EControlPanelEntryType.InterstellarStation:
                    case EControlPanelEntryType.OrbitCollector:
                    case EControlPanelEntryType.LocalStation:
                    case EControlPanelEntryType.VeinCollector:
                        inspected++;
                        keep = StationContainsAll(t, filter.itemsFilter);
                        break;
                    case EControlPanelEntryType.Dispenser:
                        inspected++;
                        keep = DispenserContainsAll(t, filter.itemsFilter);
                        break;
                    case EControlPanelEntryType.AllPlanets:
                        keep = true;
                        break;
                }
                if (!keep) remove.Add(i);
            }

            // 星球组：行头之后连续的子行全被剔除 → 连同头行剔除
            for (int i = 0; i < results.Count; i++)
            {
                if (results[i].entryType != EControlPanelEntryType.Planet) continue;
                bool any = false;
                // Scans rows up to the next header. A header is marked when every row under it is
                // marked, or when it has no rows after it at all. For example, a header at 3 with
                // rows 4 and 5 both marked gets 3 marked too. An unmarked AllPlanets row counts as
                // kept.
                for (int j = i + 1; j < results.Count && results[j].entryType != EControlPanelEntryType.Planet; j++)
                {
                    if (!remove.Contains(j)) { any = true; break; }
                }
                if (!any) remove.Add(i);
            }

            if (remove.Count == 0) return;

            // 逆序删除，下标不受影响
            var indices = new List<int>(remove);
            // HashSet order is unspecified, so sorting is what lets the backward loop go from the
            // highest index down.
            indices.Sort();
            for (int i = indices.Count - 1; i >= 0; i--)
                WindowAccess.RemoveResultAt(w, indices[i]);

            WindowAccess.MarkEntryVisibleDirty(w);
            // Visibility and selection are refreshed only when rows were actually removed, because
            // the early return above skips both.
            w.ReconnSelectionOnDetermineResults();

            CppLog.Debug(string.Format("item filter intersect: inspected={0} removed={1} remaining={2}",
                inspected, remove.Count, results.Count));
        }

        private static bool StationContainsAll(ControlPanelTarget target, int[] items)
        {
            var st = ResolveStation(target);
            // A row whose station cannot be resolved counts as missing items and is removed.
            if (st == null || st.storage == null) return false;
            // Every filter item must appear in some storage slot. With a filter of {A, B} and
            // slots holding only A, the check fails at B.
            for (int k = 0; k < items.Length; k++)
            {
                int item = items[k];
                bool ok = false;
                for (int j = 0; j < st.storage.Length; j++)
                {
                    if (st.storage[j].itemId == item) { ok = true; break; }
                }
                if (!ok) return false;
            }
            return true;
        }

        private static bool DispenserContainsAll(ControlPanelTarget target, int[] items)
        {
            var factory = ResolveFactory(target.astroId);
            if (factory == null) return false;
            int objId = target.objId;
            // Non-positive and out-of-range ids are rejected before indexing a pool, and a pool
            // entry whose id differs from its slot is rejected as well.
            if (objId <= 0 || objId >= factory.entityPool.Length) return false;
            int dispId = factory.entityPool[objId].dispenserId;
            if (dispId <= 0 || dispId >= factory.transport.dispenserPool.Length) return false;
            var disp = factory.transport.dispenserPool[dispId];
            if (disp == null || disp.id != dispId) return false;
            // 配送器只有一种筛选物品
            return items.Length == 1 && disp.filter == items[0];
        }

        private static StationComponent ResolveStation(ControlPanelTarget target)
        {
            var factory = ResolveFactory(target.astroId);
            if (factory == null) return null;
            int objId = target.objId;
            if (objId <= 0 || objId >= factory.entityPool.Length) return null;
            int stationId = factory.entityPool[objId].stationId;
            if (stationId <= 0 || stationId >= factory.transport.stationPool.Length) return null;
            var st = factory.transport.stationPool[stationId];
            if (st == null || st.id != stationId) return null;
            return st;
        }

        private static PlanetFactory ResolveFactory(int astroId)
        {
            var data = GameMain.data;
            if (data == null || data.galaxy == null) return null;
            // A planet that cannot be found, or one without a factory, yields null, and both
            // callers then treat the row as not matching.
            var p = data.galaxy.PlanetById(astroId);
            return p == null ? null : p.factory;
        }

        // ================= 模式切换按钮 =================

        private const string ToggleButtonName = "cpt-filter-mode";
        /// <summary>
        /// Cached mode button. EnsureToggleButton rebinds it by name on each open, so a window that
        /// already has the button does not get a second one.
        /// </summary>
        private static UIButton _toggleButton;

        public static void EnsureToggleButton(UIControlPanelWindow window)
        {
            if (window == null) return;
            var existing = window.transform.Find(ToggleButtonName);
            if (existing != null)
            {
                _toggleButton = existing.GetComponent<UIButton>();
                UpdateToggleLabel();
                return;
            }

            // 位置：窗口右上角
            var btn = NativeUi.MakeSmallTextButton(
                Label(), new Vector2(86, 22), 13, ToggleButtonName);
            if (btn == null) return;

            btn.transform.SetParent(window.transform, false);
            NativeUi.AnchorTopRight(btn.transform as RectTransform, -121f, -25f, new Vector2(86, 22));
            btn.onClick += OnToggleClick;
            _toggleButton = btn;
            UpdateToggleLabel();
        }

        /// <summary>
        /// The label follows the current config value, so it shows the mode now in effect rather
        /// than the mode a click would switch to.
        /// </summary>
        private static string Label()
        {
            return Cfg.ItemFilterIntersect.Value
                ? Lang.T("筛选：交集", "Filter: Intersect")
                : Lang.T("筛选：并集", "Filter: Union");
        }

        private static void UpdateToggleLabel()
        {
            if (_toggleButton == null) return;
            var t = NativeUi.TextOf(_toggleButton);
            if (t != null) t.text = Label();
        }

        private static void OnToggleClick(int obj)
        {
            if (!Cfg.Enabled.Value) return;
            try
            {
                Cfg.ItemFilterIntersect.Value = !Cfg.ItemFilterIntersect.Value;
                var w = NativeUi.CurrentWindow();
                // The config value flips even when no window is open, but filtering is rerun only
                // for an active window.
                if (w != null && w.active)
                {
                    w.DetermineFilterResults();   // 重算筛选结果
                    w.DetermineEntryVisible();
                }
                UpdateToggleLabel();
                ConfigWatcher.Reset();
                if (w != null) ConfigWatcher.Poll(w);
                CppLog.Info("item filter mode switched: " + Label());
            }
            catch (System.Exception e) { CppLog.Error("filter mode toggle failed: " + e); }
        }
    }
}
