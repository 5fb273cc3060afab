// Stand-in for Unity's UI and event system, and for the game's combo box (UnityEngine.UI.Youthcat):
// text, images, buttons and input fields hold plain values; the event system delivers clicks and
// drags to the handlers on the objects the host names, and its raycast returns what the host put
// under the pointer.
using System;
using System.Collections.Generic;
using UnityEngine.UI;

namespace UnityEngine.UI
{
    public class Text : Behaviour
    {
        public string text = "";
        public int fontSize = 14;
        public bool supportRichText;
        public HorizontalWrapMode horizontalOverflow;
        public VerticalWrapMode verticalOverflow;
    }

    public class Image : Behaviour
    {
        public Sprite sprite;
        public bool raycastTarget = true;
        public Color color = new Color(1f, 1f, 1f, 1f);
        public Canvas canvas => GetComponentInParent<Canvas>();
        public RectTransform rectTransform => transform;
    }

    public class Button : MonoBehaviour { }

    public class InputField : MonoBehaviour
    {
        public string text = "";
        /// <summary>Set by the host while the field has keyboard focus.</summary>
        public bool isFocused;
    }
}

namespace UnityEngine.UI.Youthcat
{
    /// <summary>A drop-down list of entries; choosing one raises onItemIndexChange while change events are on.</summary>
    public class UIComboBox : MonoBehaviour
    {
        public class EntryData
        {
            public string text;
            public int value;

            public EntryData(string text, int value)
            {
                this.text = text;
                this.value = value;
            }
        }

        private readonly List<EntryData> _entries = new List<EntryData>();
        private int _selectedIndex = -1;
        public bool onChangeEventEnabled = true;
        public event Action onItemIndexChange;
        public Text mainLabel;
        public Text emptyText;
        public UIComboBoxItem entryPrefab;
        public InputField searchInput;

        public int entryCount => _entries.Count;
        public EntryData GetEntry(int index) => index >= 0 && index < _entries.Count ? _entries[index] : null;
        public void AddEntry(EntryData entry) => _entries.Add(entry);

        public void ClearEntries()
        {
            _entries.Clear();
            selectedIndex = -1;
        }

        public int selectedIndex
        {
            get => _selectedIndex;
            set
            {
                _selectedIndex = value;
                if (mainLabel != null) mainLabel.text = GetEntry(value)?.text ?? "";
                if (onChangeEventEnabled) onItemIndexChange?.Invoke();
            }
        }
    }

    public class UIComboBoxItem : MonoBehaviour
    {
        public Text text;
    }
}

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }

    public struct RaycastResult
    {
        public GameObject gameObject;
    }

    public class PointerEventData
    {
        public enum InputButton { Left, Right, Middle }

        public Vector2 position;
        public InputButton button;
        public RaycastResult pointerCurrentRaycast;

        public PointerEventData(EventSystem eventSystem) { }
    }

    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current;
        public GameObject currentSelectedGameObject;
        /// <summary>The objects under the pointer, topmost first, as the host placed them.</summary>
        public readonly List<GameObject> pointerOver = new List<GameObject>();

        private void Awake() => current = this;

        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            foreach (GameObject go in pointerOver)
                if (go != null && go.activeInHierarchy) raycastResults.Add(new RaycastResult { gameObject = go });
        }

        /// <summary>A click on target: the nearest object up the tree with a click handler gets it.</summary>
        public void Click(GameObject target, PointerEventData.InputButton button = PointerEventData.InputButton.Left)
        {
            PointerEventData e = new PointerEventData(this) { position = Input.mousePosition, button = button };
            foreach (IPointerClickHandler h in Handlers<IPointerClickHandler>(target)) h.OnPointerClick(e);
        }

        /// <summary>A left drag that starts on from and is released over to.</summary>
        public void Drag(GameObject from, GameObject to)
        {
            PointerEventData e = new PointerEventData(this) { position = Input.mousePosition };
            List<IBeginDragHandler> begin = Handlers<IBeginDragHandler>(from);
            foreach (IBeginDragHandler h in begin) h.OnBeginDrag(e);
            foreach (IDragHandler h in Handlers<IDragHandler>(from)) h.OnDrag(e);
            e.pointerCurrentRaycast = new RaycastResult { gameObject = to };
            foreach (IEndDragHandler h in Handlers<IEndDragHandler>(from)) h.OnEndDrag(e);
        }

        private static List<T> Handlers<T>(GameObject target)
        {
            for (Transform t = target.transform; t != null; t = t.parent)
            {
                List<T> found = new List<T>(t.gameObject.GetComponents<T>());
                if (found.Count > 0) return found;
            }
            return new List<T>();
        }
    }
}
