/*
 * Keeps the last seen values of two config toggles and compares them on each Poll of an open
 * window. Reset clears only the initialized flag, so the next Poll records a fresh baseline
 * without refreshing anything. The window hooks call Reset on init, open and close.
 */
using System;

namespace ControlPanelPlus
{
    // Detects runtime changes of the item filter mode and the astro list sorting while the window is open,
    // and refreshes what that toggle affects instead of only applying it on the next open.
    public static class ConfigWatcher
    {
        private static bool _initialized;
        private static bool _intersect;
        private static bool _sort;

        public static void Reset()
        {
            _initialized = false;
        }

        public static void Poll(UIControlPanelWindow window)
        {
            if (window == null || !window.active) return;
            bool intersect = Cfg.ItemFilterIntersect.Value;
            bool sort = Cfg.SortByName.Value;
            if (!_initialized)
            {
                _initialized = true;
                _intersect = intersect;
                _sort = sort;
                return;
            }
            // The stored values are updated before the refresh, so a refresh that throws is logged
            // once and not retried on the next poll.
            bool intersectChanged = intersect != _intersect;
            bool sortChanged = sort != _sort;
            _intersect = intersect;
            _sort = sort;
            try
            {
                if (intersectChanged)
                {
                    window.DetermineFilterResults();
                    window.DetermineEntryVisible();
                    CppLog.Info("item filter mode switched at runtime, result list refreshed");
                }
                if (sortChanged)
                {
                    UIControlPanelFilterPanel panel = window.filterPanel;
                    if (panel != null)
                    {
                        // Reconstructing the box fires the Harmony postfix that runs Rebuild with
                        // the new sort setting; the refresh call follows it.
                        panel.ReconstructAstroFilterBox();
                        panel.RefreshAstroFilterBox();
                        CppLog.Info("astro list sorting switched at runtime, dropdown rebuilt");
                    }
                }
            }
            catch (Exception e)
            {
                CppLog.Error("config change refresh failed: " + e);
            }
        }
    }
}
