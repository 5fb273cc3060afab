/*
 * Helpers for reaching and building the game's own UI. The current control panel window is found
 * through UIRoot and UIGame, and the font, focus and filter helpers go through it. Buttons are
 * cloned from the assembler window's copy button so they share its look. Tooltip width is measured
 * with the panel's tip font, falling back to a rough per-character estimate. The raycast helpers
 * test what lies under the mouse.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.UI.Youthcat;

namespace ControlPanelPlus
{
    internal static class NativeUi
    {
        /// <summary>
        /// Returns null while the control panel window is unavailable.
        /// </summary>
        public static Font DinFont()
        {
            UIControlPanelWindow window = CurrentWindow();
            return window != null ? window.FONT_DIN : null;
        }

        public static UIControlPanelWindow CurrentWindow()
        {
            UIGame uiGame = UIRoot.instance != null ? UIRoot.instance.uiGame : null;
            return uiGame != null ? uiGame.controlPanelWindow : null;
        }

        /// <summary>
        /// Returns null with a warning when the template button is unavailable, so callers must
        /// handle null. Otherwise it returns the clone's UIButton, active, at unit scale and the
        /// given size.
        /// </summary>
        public static UIButton MakeSmallTextButton(string label, Vector2 size, int fontSize, string name)
        {
            UIGame uiGame = UIRoot.instance != null ? UIRoot.instance.uiGame : null;
            UIButton template = (uiGame != null && uiGame.assemblerWindow != null) ? uiGame.assemblerWindow.copyButton : null;
            if (template == null)
            {
                CppLog.Warn("native button template (assemblerWindow.copyButton) is not available");
                return null;
            }
            // The clone is created without a parent, so the caller must place it into a hierarchy.
            GameObject root = Object.Instantiate(template.gameObject);
            root.name = name;
            UIButton button = root.GetComponent<UIButton>();
            Transform textTf = root.transform.Find("Text");
            if (textTf != null)
            {
                Localizer localizer = textTf.GetComponent<Localizer>();
                if (localizer != null)
                {
                    // DestroyImmediate removes the Localizer at once rather than at the end of the
                    // frame, before the label text is set.
                    Object.DestroyImmediate(localizer);
                }
                Text t = textTf.GetComponent<Text>();
                if (t != null)
                {
                    t.text = label;
                    t.fontSize = fontSize;
                    t.supportRichText = true;
                    t.horizontalOverflow = HorizontalWrapMode.Overflow;
                    t.verticalOverflow = VerticalWrapMode.Overflow;
                }
            }
            if (button != null)
            {
                // The template's tooltip title and text are blanked so the clone shows none of
                // them.
                button.tips.tipTitle = "";
                button.tips.tipText = "";
            }
            root.SetActive(true);
            RectTransform rt = (RectTransform)root.transform;
            rt.localScale = Vector3.one;
            rt.sizeDelta = size;
            return button;
        }

        /// <summary>
        /// Returns a pixel width: the widest line measured with the tip font, multiplied by 1.15
        /// and plus 30. If the font is missing or a measured width is 0, that line counts fontSize
        /// per character. Example: no font, longest line of 10 characters at size 14 gives 140,
        /// then ceil(161) + 30 = 191. Empty text gives 0.
        /// </summary>
        public static int MeasureTipWidth(string text, int fontSize)
        {
            if (string.IsNullOrEmpty(text))
            {
                return 0;
            }
            Font tipFont = null;
            try
            {
                UIControlPanelWindow window = CurrentWindow();
                if (window != null)
                {
                    tipFont = window.FONT_SAIRASB;
                }
            }
            catch (System.Exception)
            {
            }

            // Lines are split only on '\n', and each is measured alone.
            string[] lines = text.Split('\n');
            float maxWidth = 0f;
            TextGenerator gen = new TextGenerator();
            for (int i = 0; i < lines.Length; i++)
            {
                float width = 0f;
                if (tipFont != null)
                {
                    TextGenerationSettings settings = new TextGenerationSettings
                    {
                        font = tipFont,
                        fontSize = fontSize,
                        scaleFactor = 1f,
                        lineSpacing = 1f,
                        richText = false,
                        horizontalOverflow = HorizontalWrapMode.Overflow,
                        verticalOverflow = VerticalWrapMode.Overflow,
                        textAnchor = TextAnchor.UpperLeft,
                        generationExtents = new Vector2(0f, 0f)
                    };
                    width = gen.GetPreferredWidth(lines[i], settings);
                }
                if (width <= 0f)
                {
                    width = lines[i].Length * fontSize;
                }
                if (width > maxWidth)
                {
                    maxWidth = width;
                }
            }
            return Mathf.CeilToInt(maxWidth * 1.15f) + 30;
        }

        /// <summary>
        /// Anchors to the parent's top-right corner with the pivot on the right edge at half
        /// height. rightOffset therefore positions the right edge and topOffset positions the
        /// vertical centre, both relative to that corner.
        /// </summary>
        public static void AnchorTopRight(RectTransform rt, float rightOffset, float topOffset, Vector2 size)
        {
            rt.anchorMin = new Vector2(1f, 1f);
            rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(1f, 0.5f);
            rt.anchoredPosition = new Vector2(rightOffset, topOffset);
            rt.sizeDelta = size;
        }

        /// <summary>
        /// Finds the child named "Text", the same child MakeSmallTextButton edits. Returns null if
        /// the button or the child is missing.
        /// </summary>
        public static Text TextOf(UIButton btn)
        {
            if (btn == null)
            {
                return null;
            }
            Transform tf = btn.transform.Find("Text");
            return tf != null ? tf.GetComponent<Text>() : null;
        }

        /// <summary>
        /// Returns true if any text input is being typed into: the selected object's Unity or game
        /// input field, the filter panel's astro search, tag or search input, or the station
        /// inspector's name input. A null window skips the window checks.
        /// </summary>
        public static bool IsInputFocused(UIControlPanelWindow w)
        {
            EventSystem es = EventSystem.current;
            if (es != null)
            {
                GameObject selected = es.currentSelectedGameObject;
                if (selected != null)
                {
                    InputField plain = selected.GetComponent<InputField>();
                    if (plain != null && plain.isFocused)
                    {
                        return true;
                    }
                    UIInputField ui = selected.GetComponent<UIInputField>();
                    if (ui != null && ui.inputField != null && ui.inputField.isFocused)
                    {
                        return true;
                    }
                }
            }
            UIControlPanelFilterPanel panel = w != null ? w.filterPanel : null;
            if (panel != null)
            {
                if (panel.astroFilterBox != null && panel.astroFilterBox.searchInput != null && panel.astroFilterBox.searchInput.isFocused)
                {
                    return true;
                }
                if (panel.tagFilterInput != null && panel.tagFilterInput.isFocused)
                {
                    return true;
                }
                if (panel.searchFilterInput != null && panel.searchFilterInput.isFocused)
                {
                    return true;
                }
            }
            UIControlPanelStationInspector insp = w != null ? (w.currentInspector as UIControlPanelStationInspector) : null;
            if (insp != null && insp.nameInput != null && insp.nameInput.isFocused)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// True when any raycast hit under the mouse has a control panel station storage or a
        /// regular station storage among its parents.
        /// </summary>
        public static bool MouseOverStorageSlot()
        {
            EventSystem es = EventSystem.current;
            if (es == null)
            {
                return false;
            }
            PointerEventData ped = new PointerEventData(es);
            ped.position = Input.mousePosition;
            List<RaycastResult> results = new List<RaycastResult>();
            es.RaycastAll(ped, results);
            for (int i = 0; i < results.Count; i++)
            {
                GameObject go = results[i].gameObject;
                if (go == null)
                {
                    continue;
                }
                if (go.GetComponentInParent<UIControlPanelStationStorage>() != null)
                {
                    return true;
                }
                if (go.GetComponentInParent<UIStationStorage>() != null)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Turns on rich text for the main label, the empty text and the entry prefab. The prefab
        /// change applies to entries created from it after this call.
        /// </summary>
        public static void EnableRichText(UIComboBox box)
        {
            if (box == null)
            {
                return;
            }
            if (box.mainLabel != null)
            {
                box.mainLabel.supportRichText = true;
            }
            if (box.emptyText != null)
            {
                box.emptyText.supportRichText = true;
            }
            if (box.entryPrefab != null && box.entryPrefab.text != null)
            {
                box.entryPrefab.text.supportRichText = true;
            }
        }
    }
}
