/*
 * Reorders the location dropdown and adds keyboard navigation to the control panel window. A
 * Harmony postfix on ReconstructAstroFilterBox passes the freshly filled combo box to Rebuild.
 * Rebuild reads every entry, buckets everything after the first two by value / 100 and optionally
 * sorts the buckets. It then clears and refills the box and keeps the selected value.
 * HandleHotkeys turns key presses into StepList for the dropdown, StepPlanet for planet rows and
 * StepSelection for entry rows; the last two read the result list through WindowAccess and end in
 * SelectTarget. No state is kept between calls.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI.Youthcat;

namespace ControlPanelPlus
{
    // Location dropdown: after the game rebuilds the astro list, optionally sort the star groups by name and add star/planet markup.
    // Layout: index 0 and 1 stay pinned, then a "current star system" entry, then one group per star with the star's planets
    // right after it. A star headline is exactly value > 0 && value % 100 == 0.
    // Also handles hotkeys that step through the dropdown, the planets in the result list and the selected entry.
    public static class AstroListTweaks
    {
        /// <summary>
        /// Works on a snapshot: every entry is copied into a list first because ClearEntries below
        /// empties the box, and the same EntryData objects are added back with their text changed
        /// in place.
        /// </summary>
        public static void Rebuild(UIControlPanelFilterPanel panel)
        {
            if (panel == null) return;
            UIComboBox box = panel.astroFilterBox;
            if (box == null) return;
            // Rich text is switched on so the color tag added below shows as color rather than as
            // literal text.
            NativeUi.EnableRichText(box);
            bool sortByName = Cfg.SortByName.Value;
            int n = box.entryCount;
            // Two or fewer entries means only the pinned items exist, so there is nothing to
            // regroup.
            if (n <= 2) return;

            List<UIComboBox.EntryData> all = new List<UIComboBox.EntryData>(n);
            for (int i = 0; i < n; i++) all.Add(box.GetEntry(i));
            if (all.Count <= 2) return;

            List<StarGroup> groups = new List<StarGroup>();
            Dictionary<int, StarGroup> byStar = new Dictionary<int, StarGroup>();
            // The grouping key is value / 100 with integer division, so 1200 and 1203 both land in
            // group 12. Groups keep the order in which their first entry appeared, and entries
            // keep their order inside a group.
            for (int i = 2; i < all.Count; i++)
            {
                UIComboBox.EntryData ed = all[i];
                if (ed == null) continue;
                int starIdx = ed.value / 100;
                StarGroup g;
                if (!byStar.TryGetValue(starIdx, out g))
                {
                    g = new StarGroup();
                    g.starIndex = starIdx;
                    byStar[starIdx] = g;
                    groups.Add(g);
                }
                g.entries.Add(ed);
            }

            // Each group sorts by the text of its first entry. That text is read here, before any
            // markup is added, so color tags and indents cannot change the order.
            if (sortByName) groups.Sort((a, b) => string.Compare(a.SortName(), b.SortName(), StringComparison.CurrentCultureIgnoreCase));

            // The selection is remembered by value, not by index, because regrouping moves
            // entries; int.MinValue means nothing was selected.
            int keepValue = int.MinValue;
            if (box.selectedIndex >= 0)
            {
                UIComboBox.EntryData sel = box.GetEntry(box.selectedIndex);
                if (sel != null) keepValue = sel.value;
            }

            // Change events are muted while the box is cleared, refilled and reselected, so none
            // of these steps triggers the panel's change handler. The finally block restores the
            // previous flag even if a step throws.
            bool savedEnabled = box.onChangeEventEnabled;
            box.onChangeEventEnabled = false;
            try
            {
                box.ClearEntries();
                box.AddEntry(all[0]);
                box.AddEntry(all[1]);

                int currentStarAstroId = 0;
                // Any exception while reading the local star leaves the id at 0, and the extra
                // entry is then not added.
                try
                {
                    if (GameMain.localStar != null) currentStarAstroId = GameMain.localStar.astroId;
                }
                catch (Exception)
                {
                }
                // This entry carries the star's astroId as its value and sits ahead of all groups.
                // If the kept value equals that id, the restore loop below stops at this entry
                // first.
                if (currentStarAstroId != 0) box.AddEntry(new UIComboBox.EntryData(Lang.T("当前星系", "Current star system"), currentStarAstroId));

                for (int gi = 0; gi < groups.Count; gi++)
                {
                    StarGroup g = groups[gi];
                    for (int i = 0; i < g.entries.Count; i++)
                    {
                        UIComboBox.EntryData ed = g.entries[i];
                        // Example: value 1200 is a headline and turns yellow, while 1203 is
                        // indented by two spaces. Zero or negative values are never headlines.
                        bool headline = ed.value > 0 && ed.value % 100 == 0;
                        ed.text = headline ? "<color=yellow>" + ed.text + "</color>" : "  " + ed.text;
                        box.AddEntry(ed);
                    }
                }

                // Scans the new order for the remembered value; if no entry matches, selectedIndex
                // is not set here.
                if (keepValue != int.MinValue)
                {
                    for (int i = 0; i < box.entryCount; i++)
                    {
                        UIComboBox.EntryData ed = box.GetEntry(i);
                        if (ed != null && ed.value == keepValue)
                        {
                            box.selectedIndex = i;
                            break;
                        }
                    }
                }
            }
            finally
            {
                box.onChangeEventEnabled = savedEnabled;
            }
            CppLog.Debug(string.Format("astro list rebuilt: groups={0} entries={1} sorted={2}", groups.Count, box.entryCount, sortByName));
        }

        /// <summary>
        /// Reads the configured keys on every call, so edited hotkeys apply without reopening the
        /// window.
        /// </summary>
        public static void HandleHotkeys(UIControlPanelWindow window)
        {
            UIControlPanelFilterPanel panel = window.filterPanel;
            if (panel == null || panel.astroFilterBox == null) return;
            KeyCode up = Cfg.ListUp.Value;
            KeyCode down = Cfg.ListDown.Value;
            // When both keys are the same, one press steps forward only; otherwise both branches
            // below would fire, -1 then +1, and cancel out.
            if (up != KeyCode.None && down != KeyCode.None && up == down)
            {
                if (Input.GetKeyDown(down)) StepList(panel, 1);
            }
            else
            {
                if (up != KeyCode.None && Input.GetKeyDown(up)) StepList(panel, -1);
                if (down != KeyCode.None && Input.GetKeyDown(down)) StepList(panel, 1);
            }
            // Arrow keys are ignored while NativeUi reports the pointer over a storage slot; the
            // dropdown keys above still work there.
            if (NativeUi.MouseOverStorageSlot()) return;
            if (Input.GetKeyDown(KeyCode.LeftArrow)) StepPlanet(window, -1);
            if (Input.GetKeyDown(KeyCode.RightArrow)) StepPlanet(window, 1);
            if (Input.GetKeyDown(KeyCode.UpArrow)) StepSelection(window, -1);
            if (Input.GetKeyDown(KeyCode.DownArrow)) StepSelection(window, 1);
        }

        /// <summary>
        /// Moves the dropdown selection one entry in the given direction and wraps at both ends.
        /// With Ctrl held it keeps moving until it reaches a star headline or an entry whose value
        /// is -1.
        /// </summary>
        public static void StepList(UIControlPanelFilterPanel panel, int direction)
        {
            UIComboBox box = panel.astroFilterBox;
            int count = box.entryCount;
            if (count <= 0) return;
            int index = box.selectedIndex;
            // With no selection, the start is placed so the first step lands on entry 0 when
            // moving down, or on the last entry when moving up.
            if (index < 0) index = direction > 0 ? -1 : 0;
            bool starsOnly = VFInput.control;
            // Runs at most count + 1 steps. If Ctrl is held but no entry qualifies, it wraps fully
            // and stops one past the start. Example: count 4, index 1, moving down visits 2, 3, 0,
            // 1, 2 and selects 2.
            for (int step = 0; step <= count; step++)
            {
                index += direction;
                if (index < 0) index = count - 1;
                if (index >= count) index = 0;
                if (!starsOnly) break;
                UIComboBox.EntryData ed = box.GetEntry(index);
                if (ed != null && (ed.value == -1 || ed.value > 0 && ed.value % 100 == 0)) break;
            }
            if (index < 0 || index >= count) return;
            box.selectedIndex = index;
            CppLog.Debug(string.Format("astro list hotkey direction={0} -> index={1}", direction, index));
        }

        /// <summary>
        /// Jumps to the next or previous planet in the result list and wraps at both ends. It then
        /// selects that planet's first entry that passes the type filter.
        /// </summary>
        public static void StepPlanet(UIControlPanelWindow window, int direction)
        {
            List<ControlPanelTarget> results = WindowAccess.Results(window);
            if (results == null || results.Count == 0) return;
            // typeFilter is used as a bit mask and tested against TypeBit of each entry.
            int allowed = (int)window.filter.typeFilter;
            List<int> planets = new List<int>();
            for (int i = 0; i < results.Count; i++)
            {
                ControlPanelTarget first;
                // A planet row counts only if the same planet has at least one non-planet entry
                // allowed by the mask, so planets with nothing selectable are skipped.
                if (results[i].entryType == EControlPanelEntryType.Planet && FirstEntryOfPlanet(results, results[i].astroId, allowed, out first))
                    planets.Add(results[i].astroId);
            }
            if (planets.Count == 0) return;
            int anchor = AnchorAstroId(window, results);
            int current = planets.IndexOf(anchor);
            // When the anchor is not in the list, including anchor 0, the first step lands on the
            // first planet going right or on the last going left.
            if (current < 0) current = direction > 0 ? -1 : 0;
            int next = current + direction;
            if (next < 0) next = planets.Count - 1;
            if (next >= planets.Count) next = 0;
            ControlPanelTarget target;
            if (FirstEntryOfPlanet(results, planets[next], allowed, out target))
            {
                SelectTarget(window, target);
                CppLog.Debug(string.Format("planet hotkey direction={0} anchor={1} -> planet={2}", direction, anchor, planets[next]));
            }
        }

        /// <summary>
        /// Linear scan for the first non-planet row of the given planet whose type bit is in the
        /// mask; returns false with ControlPanelTarget.none when there is none.
        /// </summary>
        private static bool FirstEntryOfPlanet(List<ControlPanelTarget> results, int astroId, int allowed, out ControlPanelTarget target)
        {
            for (int i = 0; i < results.Count; i++)
            {
                ControlPanelTarget candidate = results[i];
                if (candidate.entryType != EControlPanelEntryType.Planet && candidate.astroId == astroId && (allowed & TypeBit(candidate.entryType)) != 0)
                {
                    target = candidate;
                    return true;
                }
            }
            target = ControlPanelTarget.none;
            return false;
        }

        /// <summary>
        /// Moves the selection to the neighbouring non-planet row, wrapping around and skipping
        /// planet rows. If every row is a planet, the selection stays as it was.
        /// </summary>
        public static void StepSelection(UIControlPanelWindow window, int direction)
        {
            List<ControlPanelTarget> results = WindowAccess.Results(window);
            if (results == null || results.Count == 0) return;
            int current = -1;
            for (int i = 0; i < results.Count; i++)
            {
                if (results[i] == window.selection)
                {
                    current = i;
                    break;
                }
            }
            int index = current;
            for (int step = 0; step < results.Count; step++)
            {
                // Example with rows [planet, A, B], B selected and direction 1: index 3 wraps to
                // 0, which is a planet and is skipped, and A at index 1 is selected.
                if (current < 0 && step == 0) index = direction > 0 ? 0 : results.Count - 1;
                else index += direction;
                if (index < 0) index = results.Count - 1;
                if (index >= results.Count) index = 0;
                if (results[index].entryType != EControlPanelEntryType.Planet)
                {
                    SelectTarget(window, results[index]);
                    return;
                }
            }
        }

        /// <summary>
        /// The selection is set before focusing, so it stays changed even when FocusToEntryByObjId
        /// throws; that failure is only logged as a warning.
        /// </summary>
        private static void SelectTarget(UIControlPanelWindow window, ControlPanelTarget target)
        {
            window.selection = target;
            try
            {
                window.FocusToEntryByObjId(target.astroId, target.objId, target.objType, true);
            }
            catch (Exception e)
            {
                CppLog.Warn("focus entry failed: " + e.Message);
            }
        }

        /// <summary>
        /// Picks where planet stepping starts. It tries the selected entry's planet first, then the
        /// planet the player is on, then the first planet row, and returns 0 if none exists.
        /// </summary>
        private static int AnchorAstroId(UIControlPanelWindow window, List<ControlPanelTarget> results)
        {
            ControlPanelTarget selection = window.selection;
            if (!selection.isNull && selection.astroId != 0) return selection.astroId;
            PlanetData localPlanet = GameMain.data != null ? GameMain.data.localPlanet : null;
            if (localPlanet != null) return localPlanet.astroId;
            for (int i = 0; i < results.Count; i++)
            {
                if (results[i].entryType == EControlPanelEntryType.Planet) return results[i].astroId;
            }
            return 0;
        }

        /// <summary>
        /// Maps entry types to the bit values tested against the type filter. Any other type,
        /// planets included, gets 0 and never passes the mask.
        /// </summary>
        private static int TypeBit(EControlPanelEntryType type)
        {
            switch (type)
            {
                case EControlPanelEntryType.InterstellarStation: return 2;
                case EControlPanelEntryType.OrbitCollector: return 4;
                case EControlPanelEntryType.LocalStation: return 8;
                case EControlPanelEntryType.VeinCollector: return 16;
                case EControlPanelEntryType.Dispenser: return 32;
                case EControlPanelEntryType.BattleBase: return 64;
                default: return 0;
            }
        }

        /// <summary>
        /// One bucket of dropdown entries that share the same value / 100.
        /// </summary>
        private sealed class StarGroup
        {
            public int starIndex;
            public readonly List<UIComboBox.EntryData> entries = new List<UIComboBox.EntryData>();

            public string SortName()
            {
                if (entries.Count <= 0) return "";
                return entries[0].text;
            }
        }
    }

    /// <summary>
    /// Runs after the game refills the dropdown, so Rebuild works on the game's own entries.
    /// Exceptions are logged instead of being passed back into the game's method.
    /// </summary>
    [HarmonyPatch(typeof(UIControlPanelFilterPanel))]
    internal static class AstroFilterBoxPatch
    {
        [HarmonyPostfix]
        [HarmonyPatch("ReconstructAstroFilterBox")]
        public static void AfterReconstruct(UIControlPanelFilterPanel __instance)
        {
            // With the master switch off, the game's list is left exactly as the game built it.
            if (!Cfg.Enabled.Value) return;
            try { AstroListTweaks.Rebuild(__instance); }
            catch (Exception e) { CppLog.Error("astro list rebuild failed: " + e); }
        }
    }
}
