// Stand-in for the Unity engine (UnityEngine), which can't be had here. It holds only the members
// that the plug-in and the stand-in game call. Objects hold their values; there is no rendering and
// no layout engine. RectTransform computes its rect and corners from anchors, offsets and pivot.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
    public enum FontStyle { Normal, Bold }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear }
    public enum SpriteMeshType { FullRect }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);
        public float this[int i] { get => i == 0 ? x : y; set { if (i == 0) x = value; else y = value; } }
        public static Vector2 Min(Vector2 a, Vector2 b) => new Vector2(Math.Min(a.x, b.x), Math.Min(a.y, b.y));
        public static Vector2 Max(Vector2 a, Vector2 b) => new Vector2(Math.Max(a.x, b.x), Math.Max(a.y, b.y));
        public static Vector2 Scale(Vector2 a, Vector2 b) => new Vector2(a.x * b.x, a.y * b.y);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);
        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0f);
        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
        /// <summary>
        /// Comparison is exact here, whereas Unity's Vector2 == treats vectors within a tiny
        /// distance of each other as equal, so values that differ only by float rounding can
        /// compare unequal in this stub.
        /// </summary>
        public static bool operator ==(Vector2 a, Vector2 b) => a.x == b.x && a.y == b.y;
        public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);
        public override bool Equals(object o) => o is Vector2 v && v == this;
        public override int GetHashCode() => (x, y).GetHashCode();
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public float sqrMagnitude => x * x + y * y + z * z;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public override string ToString() => $"({x:0.##}, {y:0.##}, {z:0.##})";
    }

    public struct Vector4
    {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    }

    public struct Quaternion
    {
        public static Quaternion identity => new Quaternion();
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color clear => new Color(0f, 0f, 0f, 0f);
        public static Color white => new Color(1f, 1f, 1f, 1f);
        public static Color Lerp(Color a, Color b, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }
        public override string ToString() => $"RGBA({r:0.###}, {g:0.###}, {b:0.###}, {a:0.###})";
    }

    public static class ColorUtility
    {
        public static string ToHtmlStringRGB(Color c) =>
            $"{Channel(c.r):X2}{Channel(c.g):X2}{Channel(c.b):X2}";

        private static int Channel(float v) => (int)Math.Round(Mathf.Clamp01(v) * 255f);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float xMin => x;
        public float yMin => y;
        public float xMax => x + width;
        public float yMax => y + height;
        public Vector2 min => new Vector2(x, y);
        public Vector2 size => new Vector2(width, height);
        public static Rect MinMaxRect(float xmin, float ymin, float xmax, float ymax) => new Rect(xmin, ymin, xmax - xmin, ymax - ymin);
        public static bool operator ==(Rect a, Rect b) => a.x == b.x && a.y == b.y && a.width == b.width && a.height == b.height;
        public static bool operator !=(Rect a, Rect b) => !(a == b);
        public override bool Equals(object o) => o is Rect r && r == this;
        public override int GetHashCode() => (x, y, width, height).GetHashCode();
    }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Min(float a, float b) => a < b ? a : b;
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static float Round(float v) => (float)Math.Round(v);
        public static int RoundToInt(float v) => (int)Math.Round(v);
        public static float Sqrt(float v) => (float)Math.Sqrt(v);
        public static float Abs(float v) => Math.Abs(v);
        public static float Sin(float v) => (float)Math.Sin(v);
    }

    /// <summary>Time as the frame driver advances it.</summary>
    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
    }

    public static class Screen
    {
        /// <summary>
        /// The screen size is fixed at 1920 by 1080 here; Unity reports the actual window or
        /// display size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    /// <summary>Key state for the current frame, set by the host through the frame driver.</summary>
    public static class Input
    {
        internal static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> Pressed = new HashSet<KeyCode>();
        public static bool GetKey(KeyCode key) => Held.Contains(key) || Pressed.Contains(key);
        public static bool GetKeyDown(KeyCode key) => Pressed.Contains(key);
        public static bool anyKeyDown => Pressed.Count > 0;
    }

    /// <summary>
    /// The stand-in's frame loop, which the host calls: it advances Time and the key state, runs
    /// Update on active behaviours, then OnGUI, and keeps the labels that OnGUI drew.
    /// </summary>
    public static class FrameDriver
    {
        private static readonly List<KeyCode> NextPresses = new List<KeyCode>();

        /// <summary>Keys pressed in the next frame only.</summary>
        public static void Press(KeyCode key) => NextPresses.Add(key);

        /// <summary>Keys held from the next frame on, until released.</summary>
        public static void Hold(KeyCode key) => Input.Held.Add(key);

        public static void ReleaseAll() => Input.Held.Clear();

        /// <summary>The labels GUI.Label drew in the last frame.</summary>
        public static IReadOnlyList<(Rect rect, string text, Color color)> Labels => GUI.Drawn;

        public static void Step(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.unscaledTime += deltaTime;
            Input.Pressed.Clear();
            Input.Pressed.UnionWith(NextPresses);
            NextPresses.Clear();
            // Only Update and OnGUI are sent: Start and LateUpdate never run, and OnGUI is called
            // once per frame, whereas Unity may call it several times a frame, once per GUI event.
            foreach (MonoBehaviour b in Live<MonoBehaviour>()) if (b && b.isActiveAndEnabled) b.Call("Update");
            GUI.Drawn.Clear();
            foreach (MonoBehaviour b in Live<MonoBehaviour>()) if (b && b.isActiveAndEnabled) b.Call("OnGUI");
            Input.Pressed.Clear();
        }

        private static List<T> Live<T>() where T : Component =>
            GameObject.All.ToList().SelectMany(g => g.Components.OfType<T>()).ToList();
    }

    public class Object
    {
        internal bool Destroyed;
        public virtual string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }

        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.Destroyed;
        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object o) => o is Object other ? this == other : o == null && IsNull(this);
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>
        /// Destruction happens at once here, while Unity's Destroy waits until the end of the
        /// current frame, so code after this call already sees the object as null.
        /// </summary>
        public static void Destroy(Object obj) => DestroyImmediate(obj);

        public static void DestroyImmediate(Object obj)
        {
            if (IsNull(obj)) return;
            if (obj is GameObject go) go.DestroyTree();
            else if (obj is Component c) c.DestroyComponent();
            else obj.Destroyed = true;
        }

        /// <summary>
        /// worldPositionStays is ignored, and unlike Unity no Awake runs on the behaviours of the
        /// copies.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            GameObject copy = source.Clone(parent);
            if (original is GameObject) return (T)(Object)copy;
            return (T)(Object)copy.GetComponent(original.GetType());
        }

        public static T[] FindObjectsOfType<T>(bool includeInactive = false) where T : Component =>
            GameObject.All.Where(g => includeInactive || g.activeInHierarchy).SelectMany(g => g.Components.OfType<T>()).ToArray();
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();
        private bool _active = true;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            All.Add(this);
            bool rect = components.Contains(typeof(RectTransform));
            AddComponent(rect ? typeof(RectTransform) : typeof(Transform));
            foreach (Type t in components) if (t != typeof(RectTransform) && t != typeof(Transform)) AddComponent(t);
        }

        public Transform transform => (Transform)Components[0];
        public GameObject gameObject => this;
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only the flag changes; Unity would also call OnEnable or OnDisable on the object's
        /// behaviours.
        /// </summary>
        public void SetActive(bool value) => _active = value;

        public static GameObject CreatePrimitive(PrimitiveType type) =>
            new GameObject(type.ToString(), typeof(Renderer), typeof(Collider));

        public Component AddComponent(Type type)
        {
            Component c = (Component)Activator.CreateInstance(type, true);
            c.Attach(this);
            Components.Add(c);
            (c as MonoBehaviour)?.Call("Awake");
            return c;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component GetComponent(Type type) => Components.FirstOrDefault(type.IsInstanceOfType);
        public T GetComponent<T>() => transform.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => transform.GetComponentInChildren<T>(includeInactive);
        public bool TryGetComponent<T>(out T component) => transform.TryGetComponent(out component);

        internal void DestroyTree()
        {
            transform.parent?.Children.Remove(transform);
            foreach (Transform child in transform.Children.ToList()) child.gameObject.DestroyTree();
            foreach (Component c in Components.ToList()) c.DestroyComponent();
            Destroyed = true;
            All.Remove(this);
        }

        /// <summary>Copies this object with its children and components, as Instantiate does.</summary>
        internal GameObject Clone(Transform parent)
        {
            Dictionary<Object, Object> map = new Dictionary<Object, Object>();
            GameObject copy = CopyTree(parent, map);
            foreach (Component c in map.Values.OfType<Component>()) c.Remap(map);
            return copy;
        }

        private GameObject CopyTree(Transform parent, Dictionary<Object, Object> map)
        {
            GameObject copy = new GameObject(name + (map.Count == 0 ? "(Clone)" : ""));
            copy.Components.Clear();
            copy._active = _active;
            map[this] = copy;
            foreach (Component c in Components)
            {
                Component cc = c.Copy(copy);
                copy.Components.Add(cc);
                map[c] = cc;
            }
            copy.transform.SetParent(parent, false);
            foreach (Transform child in transform.Children) child.gameObject.CopyTree(copy.transform, map);
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; private set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        internal virtual void Attach(GameObject go) => gameObject = go;

        internal virtual void DestroyComponent()
        {
            (this as MonoBehaviour)?.Call("OnDestroy");
            gameObject.Components.Remove(this);
            Destroyed = true;
        }

        /// <summary>Field-by-field copy for Instantiate; events get their own listener lists.</summary>
        internal virtual Component Copy(GameObject owner)
        {
            // Every field, private ones included, is copied shallowly, so lists and other plain
            // reference fields are shared with the original, whereas Unity's Instantiate copies
            // serialized fields and gives the copy its own serialized lists and arrays.
            Component c = (Component)MemberwiseClone();
            c.gameObject = owner;
            foreach (FieldInfo f in Fields(c.GetType()))
                if (f.GetValue(c) is Events.UnityEventBase e) f.SetValue(c, e.Copy());
            return c;
        }

        /// <summary>Points references into the copied tree at the copies.</summary>
        internal void Remap(Dictionary<Object, Object> map)
        {
            foreach (FieldInfo f in Fields(GetType()))
                if (f.GetValue(this) is Object o && map.TryGetValue(o, out Object copy)) f.SetValue(this, copy);
        }

        private static IEnumerable<FieldInfo> Fields(Type t)
        {
            for (; t != typeof(Component); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    yield return f;
        }

        public T GetComponent<T>() => gameObject.Components.OfType<T>().FirstOrDefault();

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            if (!includeInactive && !gameObject.activeInHierarchy) return default;
            T own = GetComponent<T>();
            if (own != null) return own;
            foreach (Transform child in transform.Children)
            {
                T found = child.GetComponentInChildren<T>(includeInactive);
                if (found != null) return found;
            }
            return default;
        }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                T found = t.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal void Call(string message) =>
            GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)
                ?.Invoke(this, null);
    }

    public class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();
        private Transform _parent;
        private Vector3 _localPosition;

        public Transform parent => _parent;
        public int childCount => Children.Count;
        public Transform GetChild(int index) => Children[index];
        public Vector3 localScale { get; set; } = new Vector3(1f, 1f, 1f);

        internal virtual Vector3 localPosition
        {
            get => _localPosition;
            set => _localPosition = value;
        }

        public Vector3 position
        {
            // Rotation and scale play no part: a world position is the sum of local positions up
            // the parent chain, unlike Unity's full transform.
            get => _parent != null ? _parent.position + localPosition : localPosition;
            set => localPosition = _parent != null ? value - _parent.position : value;
        }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            // worldPositionStays is ignored and the local position is always kept, which Unity
            // does only when it is false.
            _parent?.Children.Remove(this);
            _parent = newParent;
            newParent?.Children.Add(this);
        }

        public int GetSiblingIndex() => _parent != null ? _parent.Children.IndexOf(this) : 0;

        public void SetSiblingIndex(int index)
        {
            if (_parent == null) return;
            _parent.Children.Remove(this);
            _parent.Children.Insert(Math.Max(0, Math.Min(index, _parent.Children.Count)), this);
        }

        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        /// <summary>Walks child names; "a/b" walks two levels.</summary>
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (string part in path.Split('/'))
            {
                t = t.Children.FirstOrDefault(c => c.name == part);
                if (t == null) return null;
            }
            return t;
        }

        /// <summary>
        /// Only subtracts the world position; Unity's version also undoes rotation and scale.
        /// </summary>
        public Vector3 InverseTransformPoint(Vector3 point) => point - position;

        internal override Component Copy(GameObject owner)
        {
            Transform t = (Transform)Activator.CreateInstance(GetType(), true);
            t.Attach(owner);
            t._localPosition = _localPosition;
            t.localScale = localScale;
            CopyGeometry(t);
            return t;
        }

        internal virtual void CopyGeometry(Transform target) { }
    }

    public class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }

        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                Vector2 d = value - offsetMin;
                sizeDelta -= d;
                anchoredPosition += Vector2.Scale(d, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 d = value - offsetMax;
                sizeDelta += d;
                anchoredPosition += Vector2.Scale(d, pivot);
            }
        }

        private Rect ParentRect => parent is RectTransform p ? p.rect : new Rect(0f, 0f, 0f, 0f);

        public Rect rect
        {
            get
            {
                Vector2 size = Vector2.Scale(ParentRect.size, anchorMax - anchorMin) + sizeDelta;
                return new Rect(-size.x * pivot.x, -size.y * pivot.y, size.x, size.y);
            }
        }

        internal override Vector3 localPosition
        {
            get
            {
                Rect p = ParentRect;
                Vector2 anchor = anchorMin + Vector2.Scale(anchorMax - anchorMin, pivot);
                return p.min + Vector2.Scale(p.size, anchor) + anchoredPosition;
            }
            set => anchoredPosition += (Vector2)value - (Vector2)localPosition;
        }

        public void GetWorldCorners(Vector3[] corners)
        {
            Rect r = rect;
            Vector3 p = position;
            corners[0] = p + new Vector3(r.xMin, r.yMin, 0f);
            corners[1] = p + new Vector3(r.xMin, r.yMax, 0f);
            corners[2] = p + new Vector3(r.xMax, r.yMax, 0f);
            corners[3] = p + new Vector3(r.xMax, r.yMin, 0f);
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            int i = (int)axis;
            Vector2 d = sizeDelta;
            d[i] = size - ParentRect.size[i] * (anchorMax[i] - anchorMin[i]);
            sizeDelta = d;
        }

        internal override void CopyGeometry(Transform target)
        {
            RectTransform t = (RectTransform)target;
            t.anchorMin = anchorMin; t.anchorMax = anchorMax; t.pivot = pivot;
            t.anchoredPosition = anchoredPosition; t.sizeDelta = sizeDelta;
        }
    }

    public class Canvas : Behaviour
    {
        /// <summary>
        /// Does nothing here; Unity recomputes the layout of all canvases.
        /// </summary>
        public static void ForceUpdateCanvases() { }
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }

    public class Collider : Component { }

    public class Renderer : Component
    {
        public Material material { get; set; }
    }

    /// <summary>A pinhole camera facing +z; enough to project ping labels onto the screen.</summary>
    public class Camera : Behaviour
    {
        /// <summary>
        /// Takes the first enabled camera, while Unity's Camera.main also requires the MainCamera
        /// tag.
        /// </summary>
        public static Camera main => Object.FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled);
        public float focalLength = 800f;

        public Vector3 WorldToScreenPoint(Vector3 world)
        {
            Vector3 rel = world - transform.position;
            if (rel.z <= 0f) return new Vector3(0f, 0f, rel.z);
            return new Vector3(Screen.width / 2f + rel.x / rel.z * focalLength, Screen.height / 2f + rel.y / rel.z * focalLength, rel.z);
        }
    }

    public class Texture2D : Object
    {
        private readonly Color[] _pixels;
        private readonly int _width;
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }
        public Texture2D(int width, int height, TextureFormat format = TextureFormat.RGBA32, bool mipChain = false)
        {
            _width = width;
            _pixels = new Color[width * height];
        }
        public void SetPixel(int x, int y, Color color) => _pixels[y * _width + x] = color;
        public void Apply() { }
    }

    public class Sprite : Object
    {
        /// <summary>
        /// The texture, rect and pivot are ignored and the returned sprite holds none of them,
        /// unlike Unity's Sprite.Create.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f, uint extrude = 0,
            SpriteMeshType meshType = SpriteMeshType.FullRect, Vector4 border = default) => new Sprite();
    }

    public class Shader : Object
    {
        private static readonly string[] BuiltIn = { "Sprites/Default", "Unlit/Color", "Standard", "TextMeshPro/Distance Field" };
        private static readonly List<string> Ids = new List<string>();

        /// <summary>
        /// Only these four names resolve and any other gives null, while Unity finds any shader
        /// included in the build.
        /// </summary>
        public static Shader Find(string name) => BuiltIn.Contains(name) ? new Shader { name = name } : null;

        public static int PropertyToID(string property)
        {
            if (!Ids.Contains(property)) Ids.Add(property);
            return Ids.IndexOf(property);
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<int, object> _properties = new Dictionary<int, object>();
        private readonly HashSet<string> _keywords = new HashSet<string>();
        public Shader shader { get; }
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            shader = source.shader;
            _properties = new Dictionary<int, object>(source._properties);
            _keywords = new HashSet<string>(source._keywords);
        }

        public Color color
        {
            get => GetColor(Shader.PropertyToID("_Color"));
            set => SetColor(Shader.PropertyToID("_Color"), value);
        }

        public bool HasProperty(int id) => _properties.ContainsKey(id);
        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
        public void SetFloat(int id, float value) => _properties[id] = value;
        public void SetColor(int id, Color value) => _properties[id] = value;
        public Color GetColor(int id) => _properties.TryGetValue(id, out object v) ? (Color)v : Color.white;
    }

    public class GUIStyleState
    {
        public Color textColor;
    }

    public class GUIStyle
    {
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public GUIStyleState normal = new GUIStyleState();
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            normal = new GUIStyleState { textColor = other.normal.textColor };
        }
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle();
    }

    /// <summary>Immediate-mode GUI: Label keeps what it drew this frame, for the host to print.</summary>
    public static class GUI
    {
        internal static readonly List<(Rect, string, Color)> Drawn = new List<(Rect, string, Color)>();
        public static GUISkin skin { get; } = new GUISkin();
        public static Color color { get; set; } = Color.white;
        public static void Label(Rect position, string text, GUIStyle style) => Drawn.Add((position, text, style.normal.textColor));
    }
}
