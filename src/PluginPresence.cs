/*
 * Reports whether certain other BepInEx plugins are loaded, by GUID lookup in
 * Chainloader.PluginInfos. Each answer is computed on first read and then cached. A set override
 * field takes precedence and is never cached. A lookup that throws or finds a null table counts as
 * absent.
 */
using System;
using BepInEx.Bootstrap;

namespace ControlPanelPlus
{
    public static class PluginPresence
    {
        public const string CheatEnablerGuid = "org.soardev.cheatenabler";
        public const string UiTweaksGuid = "starfi5h.plugin.UITweaks";
        public const string StationSlotSwapGuid = "StationSlotSwap";

        /// <summary>
        /// Null means not checked yet. Once filled, a value is not refreshed, so a plugin that
        /// appears after the first read is not seen.
        /// </summary>
        private static bool? _cheatEnabler;
        private static bool? _uiTweaks;
        private static bool? _stationSlotSwap;

        /// <summary>
        /// Setting an override to a value forces the answer; setting it back to null returns to the
        /// cached lookup.
        /// </summary>
        public static bool? CheatEnablerPresenceOverride;
        public static bool? UiTweaksPresenceOverride;
        public static bool? StationSlotSwapPresenceOverride;

        public static bool CheatEnablerInstalled
        {
            get
            {
                if (CheatEnablerPresenceOverride.HasValue)
                {
                    return CheatEnablerPresenceOverride.Value;
                }
                if (!_cheatEnabler.HasValue)
                {
                    _cheatEnabler = Has(CheatEnablerGuid);
                }
                return _cheatEnabler.Value;
            }
        }

        public static bool UiTweaksInstalled
        {
            get
            {
                if (UiTweaksPresenceOverride.HasValue)
                {
                    return UiTweaksPresenceOverride.Value;
                }
                if (!_uiTweaks.HasValue)
                {
                    _uiTweaks = Has(UiTweaksGuid);
                }
                return _uiTweaks.Value;
            }
        }

        public static bool StationSlotSwapInstalled
        {
            get
            {
                if (StationSlotSwapPresenceOverride.HasValue)
                {
                    return StationSlotSwapPresenceOverride.Value;
                }
                if (!_stationSlotSwap.HasValue)
                {
                    _stationSlotSwap = Has(StationSlotSwapGuid);
                }
                return _stationSlotSwap.Value;
            }
        }

        private static bool Has(string guid)
        {
            try
            {
                return Chainloader.PluginInfos != null && Chainloader.PluginInfos.ContainsKey(guid);
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
