/*
 * Applies default expand or collapse states to the planet groups in the control panel's results,
 * and injects a button that expands or collapses every group at once. The window's private results
 * list is read through reflection, and PlanetRows turns it into header rows. AfterResults builds a
 * string signature from the filter and the planet ids and compares it with the last one, so
 * results that did not change leave the player's choices alone. OnWindowOpening must run before
 * the first AfterResults of an open so that the reopen flag is set. AfterResults, SetAll and the
 * button click all go through Apply, and OnGameInit clears the shared static state.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace ControlPanelPlus
{
    // "全部展开 / 全部折叠" 按钮 + 结果变化时的星球默认展开规则：
    //   - 「单星球默认展开」：只有 1 个星球组时自动展开
    //   - 「多星球默认折叠」：有 ≥2 个星球组时全部折叠
    //
    // 每次结果重建后算一个签名（筛选条件 + 星球组清单），签名没变就不碰展开状态。
    // 本地星球的展开状态记在 astroExpands 的 0 号键上（含 0 = 折叠），
    // 其他星球记在自己的 astroId 上（含 astroId = 展开）。
    public static class ExpandCollapse
    {
        private const int LocalKey = 0;

        // 上一次形成的「星球组」清单签名；为 null 表示下次变化时当成新打开处理
        private static string _appliedSignature;

        // 面板是否已经打开过至少一次（区别于「关闭后重开」）
        private static bool _sessionOpened;

        // 下一次星球组变化是不是「重开面板」——此时保留玩家上次选择的展开状态，不套用默认规则。
        // 只在重开那一次成立，之后筛选条件变化仍然按默认规则重算
        private static bool _skipDefaultsForThisOpen;

        private const string ToggleButtonName = "cpt-expand-toggle";
        /// <summary>
        /// Cached toggle button. EnsureTopButtons rebinds it from the window's children and
        /// OnGameInit sets it to null, so UpdateToggleLabel does nothing until a window has been
        /// opened.
        /// </summary>
        private static UIButton _toggleButton;

        // ================= 结果访问 =================

        private static readonly FieldInfo ResultsField =
            AccessTools.Field(typeof(UIControlPanelWindow), "results");

        /// <summary>
        /// Reads the window's private results field through the FieldInfo resolved once when the
        /// type loads. Returns null when the window is null, when the field was not found, or when
        /// the value is not a List of ControlPanelTarget.
        /// </summary>
        public static List<ControlPanelTarget> Results(UIControlPanelWindow w)
        {
            if (w == null || ResultsField == null) return null;
            return ResultsField.GetValue(w) as List<ControlPanelTarget>;
        }

        /// <summary>当前结果里的星球头行 index + astroId，按结果顺序</summary>
        public static List<PlanetRow> PlanetRows(UIControlPanelWindow w)
        {
            var rows = new List<PlanetRow>();
            var results = Results(w);
            if (results == null) return rows;
            // Each Planet entry starts a group, and index is its position in results, which
            // SetPlanetEntryExpand uses later. The rows hold positions, so they must be rebuilt
            // whenever results change.
            for (int i = 0; i < results.Count; i++)
            {
                if (results[i].entryType == EControlPanelEntryType.Planet)
                {
                    rows.Add(new PlanetRow { astroId = results[i].astroId, index = i });
                }
            }
            return rows;
        }

        // ================= 生命周期 =================

        public static void OnWindowOpening()
        {
            // Clearing the signature makes the next AfterResults treat the results as new. The
            // skip flag is true only if an earlier open in this game already set _sessionOpened:
            // on the first open skip=false, on the second skip=true.
            _appliedSignature = null;
            _skipDefaultsForThisOpen = _sessionOpened;
            _sessionOpened = true;
        }

        public static void OnGameInit()
        {
            _sessionOpened = false;
            _skipDefaultsForThisOpen = false;
            _appliedSignature = null;
            _toggleButton = null;   // 面板被重建时按钮一起消失，下次打开重新注入
        }

        public static void OnWindowOpened(UIControlPanelWindow w)
        {
            EnsureTopButtons(w);
        }

        public static void OnWindowClosed()
        {
            // Dropping the signature on close means the first results after any reopen always get
            // past the equality check at the top of AfterResults.
            _appliedSignature = null;
        }

        public static void AfterResults(UIControlPanelWindow w)
        {
            if (w == null) return;
            var planets = PlanetRows(w);
            string sig = Signature(w, planets);
            // The filter and the planet list are the same as before, so the player's manual expand
            // choices stay untouched.
            if (sig == _appliedSignature) return;
            _appliedSignature = sig;

            // The first changed results after a reopen only use up the flag. Later filter changes
            // in the same open fall through to the default rules.
            if (_skipDefaultsForThisOpen)
            {
                _skipDefaultsForThisOpen = false;
                UpdateToggleLabel(w);
                CppLog.Debug("panel reopened: keeping the previous planet expand state");
                return;
            }
            // No planet groups, for example when every result is filtered away, so there is
            // nothing to apply. The label still refreshes and reads Expand All, because
            // AllRowsExpanded returns false for an empty list.
            if (planets.Count == 0)
            {
                UpdateToggleLabel(w);
                return;
            }

            bool wantExpand;
            string reason;
            // With one group, it is expanded if ExpandDefaultSingle is on. With two or more
            // groups, all are collapsed if CollapseAllDefaultMulti is on. If the matching option
            // is off, the states are left as they are.
            if (planets.Count == 1)
            {
                if (!Cfg.ExpandDefaultSingle.Value) { UpdateToggleLabel(w); return; }
                wantExpand = true;
                reason = "单星球默认展开";
            }
            else
            {
                if (!Cfg.CollapseAllDefaultMulti.Value) { UpdateToggleLabel(w); return; }
                wantExpand = false;
                reason = "多星球默认折叠";
            }
            Apply(w, planets, wantExpand, reason);
            UpdateToggleLabel(w);
        }

        /// <summary>
        /// Joins each filter field with '|', then adds 'p:' and the astroIds in result order, so
        /// planets 101 then 205 end as '|p:101,205,'. Enums are cast to int, null strings become
        /// empty, and a null itemsFilter adds no segment. A reordered planet list therefore counts
        /// as a change.
        /// </summary>
        private static string Signature(UIControlPanelWindow w, List<PlanetRow> planets)
        {
            var sb = new System.Text.StringBuilder(128);
            var f = w.filter;
            sb.Append((int)f.typeFilter).Append('|')
              .Append(f.astroFilter).Append('|')
              .Append((int)f.sortMethod).Append('|')
              .Append(f.stateFilter).Append('|')
              .Append(f.tagFilter ?? "").Append('|')
              .Append(f.searchFilter ?? "");
            if (f.itemsFilter != null) { sb.Append('|'); for (int i = 0; i < f.itemsFilter.Length; i++) sb.Append(f.itemsFilter[i]).Append(','); }
            sb.Append("|p:");
            for (int i = 0; i < planets.Count; i++) sb.Append(planets[i].astroId).Append(',');
            return sb.ToString();
        }

        // ================= 应用展开状态 =================

        /// <summary>
        /// 把每个星球组设为 expand/collapse，只改实际需要改的那些（相同状态不重复写）。
        /// 先改 astroExpands 里的记录，再调用窗口的 SetPlanetEntryExpand 刷新该行。
        /// </summary>
        public static void Apply(UIControlPanelWindow w, List<PlanetRow> planets,
                                 bool expand, string reason)
        {
            // A local id of 0 means there is no game data or no local planet. The != 0 check below
            // then keeps any row from being treated as local.
            int localAstroId = LocalAstroId();
            int changed = 0;
            for (int i = 0; i < planets.Count; i++)
            {
                var row = planets[i];
                bool isLocal = row.astroId == localAstroId && localAstroId != 0;
                // Rows already in the wanted state are skipped, so changed counts only real
                // writes. With 3 groups of which one is already collapsed, collapsing gives
                // changed=2.
                if (IsExpanded(w, row.astroId, isLocal) == expand) continue;

                // 本地星球按 0 号键记录；非本地用 astroId
                SetExpandState(w, row.astroId, isLocal, expand);
                w.SetPlanetEntryExpand(row.index, expand);
                changed++;
            }
            CppLog.Debug(string.Format("{0}: planets={1} changed={2}", reason, planets.Count, changed));
        }

        private static int LocalAstroId()
        {
            if (GameMain.data == null) return 0;
            var lp = GameMain.data.localPlanet;
            return lp == null ? 0 : lp.astroId;
        }

        /// <summary>
        /// 本地星球：astroExpands 含 0 表示折叠；其他星球：astroExpands 含 astroId 表示展开。
        /// </summary>
        public static bool IsExpanded(UIControlPanelWindow w, int astroId, bool isLocal)
        {
            if (isLocal) return !w.astroExpands.Contains(LocalKey);
            return w.astroExpands.Contains(astroId);
        }

        private static void SetExpandState(UIControlPanelWindow w, int astroId, bool isLocal, bool expand)
        {
            if (isLocal)
            {
                if (expand) w.astroExpands.Remove(LocalKey);
                else w.astroExpands.Add(LocalKey);
                return;
            }
            if (expand) w.astroExpands.Add(astroId);
            else w.astroExpands.Remove(astroId);
        }

        /// <summary>手动触发一次（给配置界面的动作用），跳过签名缓存强制应用</summary>
        public static void SetAll(bool expand)
        {
            if (!Cfg.Enabled.Value) return;
            try
            {
                var w = NativeUi.CurrentWindow();
                if (w == null || !w.active) return;
                var planets = PlanetRows(w);
                // Storing the current signature first means a later AfterResults with unchanged
                // results will not reapply the defaults over this manual choice.
                _appliedSignature = Signature(w, planets);
                Apply(w, planets, expand, expand ? "全部展开按钮" : "全部折叠按钮");
                UpdateToggleLabel(w);
            }
            catch (Exception e) { CppLog.Error("expand/collapse all failed: " + e); }
        }

        // ================= 顶部按钮 =================

        /// <summary>
        /// 在控制面板窗口右上角注入「全部展开 / 全部折叠」切换按钮。
        /// </summary>
        private static void EnsureTopButtons(UIControlPanelWindow w)
        {
            if (w == null) return;
            // The button is looked up by name under the window, so a window that already has one
            // only rebinds it and never gets a second copy.
            var existing = w.transform.Find(ToggleButtonName);
            if (existing != null)
            {
                _toggleButton = existing.GetComponent<UIButton>();
                UpdateToggleLabel(w);
                return;
            }

            var btn = NativeUi.MakeSmallTextButton(
                Lang.T("全部展开", "Expand All"), new Vector2(72, 22), 13, ToggleButtonName);
            if (btn == null) return;

            btn.transform.SetParent(w.transform, false);
            // This button shares the top row with ItemFilterIntersect's button at offset -121, so
            // changing this offset or width may need the other one moved as well.
            NativeUi.AnchorTopRight(btn.transform as RectTransform, -43f, -25f, new Vector2(72, 22));
            btn.onClick += OnToggleClick;
            _toggleButton = btn;
            UpdateToggleLabel(w);
            CppLog.Debug("expand/collapse toggle button injected");
        }

        private static bool AllRowsExpanded(UIControlPanelWindow w, List<PlanetRow> planets)
        {
            // Starts false when there are no groups, so an empty list reads as not all expanded.
            // The non-short-circuit & still checks every row.
            bool all = planets.Count > 0;
            for (int i = 0; i < planets.Count; i++) all = all & IsRowExpanded(w, planets[i]);
            return all;
        }

        private static bool IsRowExpanded(UIControlPanelWindow w, PlanetRow row)
        {
            int localAstroId = LocalAstroId();
            bool isLocal = row.astroId == localAstroId && localAstroId != 0;
            return IsExpanded(w, row.astroId, isLocal);
        }

        public static void UpdateToggleLabel(UIControlPanelWindow w)
        {
            if (_toggleButton == null || w == null) return;
            var t = NativeUi.TextOf(_toggleButton);
            if (t == null) return;
            // The label names the action a click would take. It reads Collapse All only when every
            // group is expanded, otherwise Expand All, which matches the choice OnToggleClick
            // makes.
            bool allExpanded = AllRowsExpanded(w, PlanetRows(w));
            t.text = allExpanded
                ? Lang.T("全部折叠", "Collapse All")
                : Lang.T("全部展开", "Expand All");
        }

        private static void OnToggleClick(int obj)
        {
            if (!Cfg.Enabled.Value) return;
            try
            {
                var w = NativeUi.CurrentWindow();
                if (w == null || !w.active) return;
                var planets = PlanetRows(w);
                // Mixed states count as not all expanded, so a click then expands everything. For
                // example, with 2 of 3 groups expanded, the click expands all 3.
                bool allExpanded = AllRowsExpanded(w, planets);
                _appliedSignature = Signature(w, planets);
                Apply(w, planets, !allExpanded,
                    allExpanded ? "全部折叠按钮" : "全部展开按钮");
                UpdateToggleLabel(w);
            }
            catch (Exception e) { CppLog.Error("expand/collapse toggle failed: " + e); }
        }

        /// <summary>
        /// Position in results and astroId of one planet header row.
        /// </summary>
        public sealed class PlanetRow
        {
            public int astroId;
            public int index;
        }
    }
}
