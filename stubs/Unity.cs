// Stand-in for the Unity engine: objects, a GameObject/Transform tree with components, frames
// (Update then LateUpdate), time and input. No renderer: canvases, fonts and text measuring
// are plain values. Engine is the host's part: it runs a frame with the keys it is given.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name;
        internal bool destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed;
            bool bNull = b is null || b.destroyed;
            return aNull && bNull || ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => base.GetHashCode();

        public static T Instantiate<T>(T original) where T : Object
        {
            // Only a GameObject can be copied here; anything else throws. Unity can also
            // instantiate a component, by copying its whole GameObject, as well as other objects.
            if (original is GameObject go) return (T)(Object)go.Clone(null);
            throw new NotSupportedException("only GameObjects are instantiated");
        }

        /// <summary>
        /// Destroy removes the object at once in this stub, unlike Unity, which defers the removal
        /// to the end of the current frame.
        /// </summary>
        public static void Destroy(Object obj) => DestroyImmediate(obj);

        public static void DestroyImmediate(Object obj)
        {
            if (obj is null || obj.destroyed) return;
            if (obj is GameObject go) go.DestroyTree();
            else if (obj is Component c) c.gameObject.RemoveComponent(c);
        }
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();
        private bool _active = true;
        public int layer;
        public RectTransform transform { get; private set; }

        /// <summary>
        /// A new GameObject always gets a RectTransform here, whereas Unity gives it a plain
        /// Transform unless a RectTransform is asked for.
        /// </summary>
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = new RectTransform();
            transform.gameObject = this;
            _components.Add(transform);
            foreach (Type t in components)
                if (t != typeof(RectTransform) && t != typeof(Transform)) AddComponent(t);
        }

        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (_active == value) return;
            bool wasActive = activeInHierarchy;
            _active = value;
            // Only OnDisable is sent here, to every behaviour in the tree whatever its enabled
            // flag. Unity sends OnDisable only to enabled behaviours and also sends OnEnable on
            // activation, which this stub never does.
            if (wasActive && !value)
                foreach (MonoBehaviour b in GetComponentsInChildren<MonoBehaviour>()) b.SendMessage("OnDisable");
        }

        public T GetComponent<T>() => _components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => _components.OfType<T>().ToArray();

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            Component c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            return c;
        }

        private void Attach(Component c)
        {
            c.gameObject = this;
            _components.Add(c);
            // Awake runs here even on an inactive object, and Start and OnEnable are never sent,
            // unlike Unity.
            if (c is MonoBehaviour b)
            {
                Engine.Behaviours.Add(b);
                b.SendMessage("Awake");
            }
        }

        internal void RemoveComponent(Component c)
        {
            _components.Remove(c);
            c.destroyed = true;
            // OnDestroy arrives here without an OnDisable first, unlike Unity, which disables an
            // enabled behaviour before destroying it.
            if (c is MonoBehaviour b)
            {
                Engine.Behaviours.Remove(b);
                b.SendMessage("OnDestroy");
            }
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        /// <summary>
        /// Returns a list that includes inactive children, unlike Unity, whose
        /// GetComponentsInChildren&lt;T&gt;() returns an array of components on active objects
        /// only.
        /// </summary>
        public List<T> GetComponentsInChildren<T>()
        {
            List<T> found = _components.OfType<T>().ToList();
            foreach (Transform child in transform.children) found.AddRange(child.gameObject.GetComponentsInChildren<T>());
            return found;
        }

        internal void DestroyTree()
        {
            foreach (Transform child in transform.children.ToList()) child.gameObject.DestroyTree();
            transform.SetParent(null, false);
            foreach (Component c in _components.ToList()) RemoveComponent(c);
            destroyed = true;
        }

        /// <summary>Copies this object, its components' fields and its children, as Instantiate does.</summary>
        internal GameObject Clone(Transform parent)
        {
            // The copy keeps the original's name, without the "(Clone)" suffix Unity adds.
            GameObject copy = new GameObject(name) { layer = layer, _active = _active };
            copy.transform.CopyLayout(transform);
            copy.transform.SetParent(parent, false);
            foreach (Component c in _components)
                if (!(c is Transform)) copy.Attach(c.CloneComponent());
            foreach (Transform child in transform.children) child.gameObject.Clone(copy.transform);
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public RectTransform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        internal Component CloneComponent() => (Component)MemberwiseClone();
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Setting enabled sends no OnEnable or OnDisable here, unlike Unity.
        /// </summary>
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>Calls a Unity message (Awake, Update, OnDisable...) declared on this class or a base.</summary>
        internal void SendMessage(string message)
        {
            for (Type t = GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null)
                {
                    m.Invoke(this, null);
                    return;
                }
            }
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 localPosition;
        public Vector3 localScale = Vector3.one;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        public Transform Find(string path)
        {
            Transform t = this;
            foreach (string part in path.Split('/'))
            {
                t = t.children.FirstOrDefault(c => c.gameObject.name == part);
                if (t == null) return null;
            }
            return t;
        }

        /// <summary>
        /// worldPositionStays is ignored and the local values are kept as they are. When it is
        /// true, Unity changes them so the world position stays the same.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }

        public void SetAsLastSibling()
        {
            if (parent == null) return;
            parent.children.Remove(this);
            parent.children.Add(this);
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax, pivot, anchoredPosition, sizeDelta;
        /// <summary>
        /// The rectangle starts at 0,0 and is sized by sizeDelta alone. In Unity it is offset by
        /// the pivot and its size also depends on the anchors and the parent.
        /// </summary>
        public Rect rect => new Rect(0f, 0f, sizeDelta.x, sizeDelta.y);

        internal void CopyLayout(RectTransform other)
        {
            anchorMin = other.anchorMin;
            anchorMax = other.anchorMax;
            pivot = other.pivot;
            anchoredPosition = other.anchoredPosition;
            sizeDelta = other.sizeDelta;
            localPosition = other.localPosition;
            localScale = other.localScale;
        }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0f);
        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
        public override string ToString() => "(" + x + ", " + y + ")";
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public Vector2 size => new Vector2(width, height);
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public static class Mathf
    {
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static float Min(float a, float b) => Math.Min(a, b);
    }

    public class Font : Object
    {
        public Font(string name) { this.name = name; }
    }

    public class Sprite : Object
    {
        public Sprite(string name) { this.name = name; }
    }

    public class Camera : Behaviour { }

    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public struct TextGenerationSettings
    {
        public Font font;
        public int fontSize;
        public float scaleFactor, lineSpacing;
        public bool richText;
        public HorizontalWrapMode horizontalOverflow;
        public VerticalWrapMode verticalOverflow;
        public TextAnchor textAnchor;
        public Vector2 generationExtents;
    }

    /// <summary>No font rendering here: a glyph is taken as half the font size wide.</summary>
    public class TextGenerator
    {
        public float GetPreferredWidth(string str, TextGenerationSettings settings) => str.Length * settings.fontSize * 0.5f * settings.scaleFactor;
    }

    public class Canvas : Behaviour
    {
        public bool overrideSorting;
        public int sortingLayerID, sortingOrder;
        public RenderMode renderMode;
        public Camera worldCamera;

        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform t = transform.parent; t != null; t = t.parent)
                    root = t.GetComponent<Canvas>() ?? root;
                return root;
            }
        }
    }

    public class CanvasGroup : Behaviour
    {
        public bool blocksRaycasts = true;
    }

    public static class RectTransformUtility
    {
        /// <summary>Screen point relative to the rectangle's origin, summing local positions up the tree.</summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            // The camera, scale and pivot are ignored and the result is always true. Unity can
            // return false when the screen point misses the rectangle's plane.
            Vector2 origin = new Vector2(0f, 0f);
            for (Transform t = rect; t != null; t = t.parent) origin = new Vector2(origin.x + t.localPosition.x, origin.y + t.localPosition.y);
            localPoint = screenPoint - origin;
            return true;
        }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        RightShift = 303, LeftShift, RightControl, LeftControl
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        public static Vector3 mousePosition;
        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
        public static bool GetKey(KeyCode key) => Held.Contains(key) || Down.Contains(key);
    }

    /// <summary>The host's part of the engine: keys, frames and a clean slate between runs.</summary>
    public static class Engine
    {
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();

        /// <summary>Holds or releases a key across frames.</summary>
        public static void Hold(KeyCode key, bool held)
        {
            if (held) Input.Held.Add(key);
            else Input.Held.Remove(key);
        }

        /// <summary>One frame: the given keys go down, every live behaviour's Update runs, then every LateUpdate.</summary>
        public static void Frame(params KeyCode[] keysDown) => Frame(0.02f, keysDown);

        public static void Frame(float deltaTime, params KeyCode[] keysDown)
        {
            Time.deltaTime = deltaTime;
            Time.unscaledTime += deltaTime;
            Input.Down.UnionWith(keysDown);
            try
            {
                foreach (string message in new[] { "Update", "LateUpdate" })
                    foreach (MonoBehaviour b in Behaviours.ToList())
                        if (!b.destroyed && b.enabled && b.gameObject.activeInHierarchy) b.SendMessage(message);
            }
            finally
            {
                Input.Down.Clear();
            }
        }

        /// <summary>Drops every object and key of an earlier run; time keeps running.</summary>
        public static void Reset()
        {
            Behaviours.Clear();
            Input.Down.Clear();
            Input.Held.Clear();
            Input.mousePosition = Vector3.zero;
        }
    }
}
