using System;
using UnityEngine;

namespace ControlPanelPlus
{
    /// <summary>
    /// 快捷键轮询挂载器。
    /// 在每帧 Update 里直接轮询 Input，只认“焦点不在输入控件”时有效；
    /// LateUpdate 里驱动物品筛选快捷方式。
    /// </summary>
    internal class HotkeyDriver : MonoBehaviour
    {
        private void Update()
        {
            if (!Cfg.Enabled.Value) return;
            if (UIRoot.instance == null || UIRoot.instance.uiGame == null) return;
            if (GameMain.data == null) return;

            var window = UIRoot.instance.uiGame.controlPanelWindow;
            if (window == null || !window.active) return;

            // Diagnostics run before the fullscreen and focus checks, so blocked presses still get
            // logged.
            HotkeyDiagnostics.Tick(window);

            // 全屏界面打开时快捷键不生效
            if (VFInput.inFullscreenGUI) return;

            // 配置变更轮询
            ConfigWatcher.Poll(window);

            // Keys typed into text fields must not trigger copy or paste.
            if (NativeUi.IsInputFocused(window)) return;

            try
            {
                HandleStationCopyPaste(window);
                AstroListTweaks.HandleHotkeys(window);
            }
            catch (Exception e) { CppLog.Error("hotkey handling failed: " + e); }
        }

        /// <summary>
        /// Runs in LateUpdate, after the per-frame Update logic, and without the window or focus
        /// checks Update uses.
        /// </summary>
        private void LateUpdate()
        {
            if (!Cfg.Enabled.Value) return;
            ItemFilterShortcuts.Tick();
        }

        private void HandleStationCopyPaste(UIControlPanelWindow window)
        {
            var copyKey = Cfg.CopyKey.Value;
            var pasteKey = Cfg.PasteKey.Value;

            var inspector = window.currentInspector as UIControlPanelStationInspector;
            // An id of 0 or less means the inspector holds no live station; a dispenser inspector
            // counts too, since copy and paste take dispensers as well.
            bool hasStation = inspector != null && inspector.station != null && inspector.station.id > 0
                || window.currentInspector is UIControlPanelDispenserInspector;

            // 两者键位相同时只作粘贴
            if (copyKey != KeyCode.None && copyKey != pasteKey && Input.GetKeyDown(copyKey))
            {
                if (!hasStation) CppLog.Debug("copy key pressed without a station inspector selection");
                // Without a selection the copy itself tips the player to select a station first.
                StationCopyPaste.CopyFromSelection(window);
            }
            if (pasteKey != KeyCode.None && Input.GetKeyDown(pasteKey))
            {
                // Paste also works with no single inspected station when several stations are
                // selected.
                if (hasStation || StationCopyPaste.MultiCount > 0)
                {
                    StationCopyPaste.Paste(window, VFInput.shift);
                }
                else CppLog.Debug("paste key pressed without a station selection");
            }
        }
    }
}
