/*
 * Declares every setting of the mod as a static BepInEx ConfigEntry and creates them all in Bind.
 * Bind must run before any field is read, since each field stays null until then. Ordered attaches
 * a ConfigurationManagerAttributes object that carries a display order. In the StationCopy section
 * the numbers run from 270 down to 30: the force, destroy and overflow switches come first, then
 * the keys, then the three copy blocks, each followed by its sub-switches.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace ControlPanelPlus
{
    // All toggles are live reads; changing a value in the config file takes effect immediately.
    public static class Cfg
    {
        /// <summary>
        /// Master switch. The open and result hooks check it before doing anything, while the close
        /// and init hooks reset state regardless of it.
        /// </summary>
        public static ConfigEntry<bool> Enabled;
        public static ConfigEntry<bool> CollapseAllDefaultMulti;
        public static ConfigEntry<bool> ExpandDefaultSingle;
        public static ConfigEntry<bool> EnableStarmapButton;
        public static ConfigEntry<bool> AllowRemoteItemTransfer;
        public static ConfigEntry<bool> SlotDragEnabled;
        public static ConfigEntry<bool> EnableSlots;
        public static ConfigEntry<bool> ForcePaste;
        public static ConfigEntry<bool> DestroyReplacedItems;
        public static ConfigEntry<bool> AllowMinerOverflow;
        public static ConfigEntry<bool> EnableSettings;
        public static ConfigEntry<bool> SetChargePower;
        public static ConfigEntry<bool> SetTripDrones;
        public static ConfigEntry<bool> SetTripShips;
        public static ConfigEntry<bool> SetWarpDistance;
        public static ConfigEntry<bool> SetWarperNecessary;
        public static ConfigEntry<bool> SetOrbitCollector;
        public static ConfigEntry<bool> SetDeliveryDrones;
        public static ConfigEntry<bool> SetDeliveryShips;
        public static ConfigEntry<bool> SetPilerCount;
        public static ConfigEntry<bool> EnablePriority;
        public static ConfigEntry<KeyCode> CopyKey;
        public static ConfigEntry<KeyCode> PasteKey;
        public static ConfigEntry<bool> ItemFilterIntersect;
        public static ConfigEntry<bool> SortByName;
        public static ConfigEntry<KeyCode> ListUp;
        public static ConfigEntry<KeyCode> ListDown;

        /// <summary>
        /// Per-slot paste gates for five station slots, indexed 0 to 4 and bound as Slot1 to Slot5
        /// in Bind; the entries are null until Bind runs.
        /// </summary>
        public static ConfigEntry<bool>[] SlotSwitches = new ConfigEntry<bool>[5];

        /// <summary>
        /// Returns false for an index outside 0 to 4 or for a gate not yet bound, so callers can
        /// pass any slot number without a range check. Only a bound gate that is switched on gives
        /// true.
        /// </summary>
        public static bool SlotOn(int slotIndex)
        {
            return slotIndex >= 0 && slotIndex < SlotSwitches.Length && SlotSwitches[slotIndex] != null && SlotSwitches[slotIndex].Value;
        }

        /// <summary>
        /// Wraps a description with a ConfigurationManagerAttributes carrying the given order. No
        /// value range is attached, so any value of the entry's type is accepted.
        /// </summary>
        private static ConfigDescription Ordered(string description, int order)
        {
            return new ConfigDescription(description, null, new ConfigurationManagerAttributes { Order = order });
        }

        /// <summary>
        /// Creates each entry under its section and key. The defaults given here apply only when
        /// the config file has no stored value yet, because BepInEx keeps an existing value.
        /// </summary>
        public static void Bind(ConfigFile config)
        {
            Enabled = config.Bind("General", "Enabled", true, "本 MOD 总开关。关闭后所有功能停止工作（补丁保持加载但不做任何事）。 / Master switch; when off every feature stops (patches stay loaded but do nothing).");
            CollapseAllDefaultMulti = config.Bind("Expand", "CollapseAllDefaultMulti", true, "多星球结果（全星区 / 某星系含多个有物流设施的星球）时，星球条目默认全部折叠。 / Collapse all planet rows by default when the result spans multiple planets.");
            ExpandDefaultSingle = config.Bind("Expand", "ExpandDefaultSingle", true, "单星球结果（筛选为某星球，或某星系只有 1 个星球有物流设施）时，该星球条目默认展开。 / Expand the planet row by default when the result is a single planet.");
            // Order 30 here is inside the Locate section, so it does not compete with
            // EnablePriority's 30 in StationCopy.
            EnableStarmapButton = config.Bind("Locate", "EnableStarmapButton", true, Ordered("在每个星球条目的导航按钮左侧显示“星图定位”按钮（左键：保留面板；右键：关闭面板；Shift+右键：关闭面板并点亮导航线）。 / Show the locate button left of the navigation button (left click keeps the panel, right click closes it, Shift+right click also points the navigation line).", 30));
            AllowRemoteItemTransfer = config.Bind("Station", "AllowRemoteItemTransfer", false, "允许在总控面板上从非本地星球取放物品（右键拿取 / 手持物品左键放入 / 清空按钮取回）。若安装了 CheatEnabler，则由其 Architect 模式决定，本项不生效。 / Allow taking/placing items on stations of non-local planets (right click takes, left click places, the clear button retrieves). Inactive when CheatEnabler is installed (its Architect mode wins).");
            SlotDragEnabled = config.Bind("Station", "SlotDragEnabled", true, "拖动槽位图标到同一物流塔的另一槽位即可交换两个槽位（物流塔窗口与总控面板均可）。若安装了槽位交换插件，本项不生效。 / Drag a slot icon onto another slot of the same station to swap the two slots (station window and control panel). Inactive when the station slot swap plugin is installed.");
            // The keys default to comma and period, which carry < and > on a US layout, as the
            // descriptions say.
            CopyKey = config.Bind("StationCopy", "CopyKey", KeyCode.Comma, Ordered("复制物流塔设置的按键（默认 < ，即逗号键）。仅当总控面板选中物流塔时生效。 / Key that copies the selected station settings (default <, comma). Only works while a station is selected in the control panel.", 240));
            PasteKey = config.Bind("StationCopy", "PasteKey", KeyCode.Period, Ordered("粘贴物流塔设置的按键（默认 > ，即句号键）。按住 Shift 时批量粘贴到当前星球槽位设置相同的塔。 / Key that pastes onto the selected station(s) (default >, period). Hold Shift to batch paste onto every station on the current planet with the same slot layout.", 230));
            EnableSlots = config.Bind("StationCopy", "EnableSlots", true, Ordered("复制/粘贴第一块：槽位设置（物品种类、数量上限、本地/远程供需、运输机/运输船自动填充）。 / Block 1: slot settings (item type, max count, local/remote supply-demand, auto-replenish flags).", 220));
            // Slot orders step down by 10 from 210: i = 0 gives Slot1 at 210 and i = 4 gives Slot5
            // at 170. This places them below EnableSlots at 220 and above EnableSettings at 130.
            for (int i = 0; i < SlotSwitches.Length; i++)
            {
                // Keys are 1-based while the array is 0-based, so SlotOn(0) reads Slot1.
                int slot = i + 1;
                SlotSwitches[i] = config.Bind("StationCopy", "Slot" + slot.ToString(), true, Ordered("粘贴时是否写入第 " + slot.ToString() + " 槽位（关闭后该槽位保持不变）。 / Paste gate for slot " + slot.ToString() + " (when off the slot is left untouched).", 210 - i * 10));
            }
            // ForcePaste, DestroyReplacedItems and AllowMinerOverflow take 270, 260 and 250, the
            // highest orders in StationCopy, so they lead the section ahead of the copy and paste
            // keys.
            ForcePaste = config.Bind("StationCopy", "ForcePaste", false, Ordered("强制粘贴：目标槽位已有其他物品时直接覆盖（关闭时跳过该槽位，默认关闭）。 / Force paste: overwrite a slot that already holds a different item (off = skip it, default off).", 270));
            DestroyReplacedItems = config.Bind("StationCopy", "DestroyReplacedItems", false, Ordered("强制粘贴或远程清空时直接销毁被替换的物品（关闭时取回到背包，默认关闭）。 / Destroy the replaced items instead of returning them (also applies to clearing remote slots, default off).", 260));
            AllowMinerOverflow = config.Bind("StationCopy", "AllowMinerOverflow", false, Ordered("大型采矿机 / 轨道采集器保留原始槽位上限并允许溢出（关闭时自动缩减到目标塔容量，默认关闭）。 / Keep the original slot max for vein collectors / orbital collectors and allow overflow (off = clamp to the target capacity, default off).", 250));
            // Block 2 sits at 130, and its nine sub-switches run from 120 down to 40 in steps of
            // 10; block 3 follows at 30.
            EnableSettings = config.Bind("StationCopy", "EnableSettings", true, Ordered("复制/粘贴第二块：塔设置（充电功率、运输机/运输船路程、曲速路程、起送量、集装数量、轨道采集器开关、翘曲器必备）。 / Block 2: station settings (charging power, trip ranges, warp distance, delivery counts, piler count, orbital collector flag, warper requirement).", 130));
            SetChargePower = config.Bind("StationCopy", "SetChargePower", true, Ordered("粘贴时是否写入充电功率。 / Paste the charging power.", 120));
            SetTripDrones = config.Bind("StationCopy", "SetTripDrones", true, Ordered("粘贴时是否写入物流运输机航程。 / Paste the logistics drone trip range.", 110));
            SetTripShips = config.Bind("StationCopy", "SetTripShips", true, Ordered("粘贴时是否写入物流运输船航程（仅星际物流站）。 / Paste the logistics ship trip range (interstellar stations).", 100));
            SetWarpDistance = config.Bind("StationCopy", "SetWarpDistance", true, Ordered("粘贴时是否写入曲速启用距离（仅星际物流站）。 / Paste the warp enable distance (interstellar stations).", 90));
            SetWarperNecessary = config.Bind("StationCopy", "SetWarperNecessary", true, Ordered("粘贴时是否写入“翘曲器必备”开关（仅星际物流站）。 / Paste the warper-required flag (interstellar stations).", 80));
            SetOrbitCollector = config.Bind("StationCopy", "SetOrbitCollector", true, Ordered("粘贴时是否写入“包含轨道采集器”开关（仅星际物流站）。 / Paste the include-orbital-collectors flag (interstellar stations).", 70));
            SetDeliveryDrones = config.Bind("StationCopy", "SetDeliveryDrones", true, Ordered("粘贴时是否写入配送运输机数量。 / Paste the delivery drone count.", 60));
            SetDeliveryShips = config.Bind("StationCopy", "SetDeliveryShips", true, Ordered("粘贴时是否写入配送运输船数量（仅星际物流站）。 / Paste the delivery ship count (interstellar stations).", 50));
            SetPilerCount = config.Bind("StationCopy", "SetPilerCount", true, Ordered("粘贴时是否写入集装数量。 / Paste the piler count.", 40));
            EnablePriority = config.Bind("StationCopy", "EnablePriority", true, Ordered("复制/粘贴第三块：优先级设置（塔名/点对点、星际航路优先级、分组、槽位优先级锁）。 / Block 3: priority settings (station name/P2P, route priority, group, slot priority locks).", 30));
            // Polled by ConfigWatcher, which recomputes the results of an open window when this
            // value changes.
            ItemFilterIntersect = config.Bind("Filter", "ItemFilterIntersect", false, "物品筛选由“并集”改为“交集”：选 A+B 时只显示同时含有 A 和 B 的条目（默认关闭，保持原版并集）。 / Item filter works as intersection instead of the vanilla union (A and B instead of A or B).");
            // Read on every Rebuild of the location dropdown, and polled by ConfigWatcher, which
            // rebuilds the open dropdown when the value flips.
            SortByName = config.Bind("AstroList", "SortByName", true, "位置下拉框按星系名称排序（前两项“查看全星系 / 查看当前星球”保持不动）。内置星系/星球区分：星系名黄色、星球名缩进两格。 / Sort the location dropdown by star name (first two entries stay pinned). Built-in star/planet distinction: stars yellow, planets indented.");
            // When ListUp and ListDown are set to the same key, HandleHotkeys steps downward only;
            // KeyCode.None turns a direction off.
            ListUp = config.Bind("Hotkeys", "ListUp", KeyCode.PageUp, "位置下拉框向上切换一项（按住 Ctrl 只切换星系）。 / Step the location dropdown up (hold Ctrl to switch stars only).");
            ListDown = config.Bind("Hotkeys", "ListDown", KeyCode.PageDown, "位置下拉框向下切换一项（按住 Ctrl 只切换星系）。 / Step the location dropdown down (hold Ctrl to switch stars only).");
        }
    }

    /// <summary>
    /// Holds only the display order passed through Ordered; a configuration manager finds this
    /// class by its name among the description's tags.
    /// </summary>
    internal sealed class ConfigurationManagerAttributes
    {
        public int Order;
    }
}
