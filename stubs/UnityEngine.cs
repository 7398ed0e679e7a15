// Stand-in for the Unity engine (UnityEngine), which cannot be had here: the value types, the
// scene graph, the MonoBehaviour life cycle and the frame loop that the plug-ins call, done plainly.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127, KeypadEnter = 271, UpArrow = 273, DownArrow, RightArrow, LeftArrow,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt, AltGr = 313,
        Mouse0 = 323, Mouse1, Mouse2
    }

    public struct Vector2 : IEquatable<Vector2>
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new(0, 0);
        public static Vector2 one => new(1, 1);
        public float magnitude => MathF.Sqrt(x * x + y * y);
        public static Vector2 Scale(Vector2 a, Vector2 b) => new(a.x * b.x, a.y * b.y);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.x - b.x, a.y - b.y);
        public static Vector2 operator -(Vector2 a) => new(-a.x, -a.y);
        public static Vector2 operator *(Vector2 a, float d) => new(a.x * d, a.y * d);
        public static Vector2 operator /(Vector2 a, float d) => new(a.x / d, a.y / d);
        public static bool operator ==(Vector2 a, Vector2 b) => a.x == b.x && a.y == b.y;
        public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);
        public static implicit operator Vector2(Vector3 v) => new(v.x, v.y);
        public static implicit operator Vector3(Vector2 v) => new(v.x, v.y, 0);
        public bool Equals(Vector2 other) => this == other;
        public override bool Equals(object obj) => obj is Vector2 v && this == v;
        public override int GetHashCode() => HashCode.Combine(x, y);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2})", x, y);
    }

    public struct Vector3 : IEquatable<Vector3>
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public Vector3(float x, float y) : this(x, y, 0) { }
        public static Vector3 zero => new(0, 0, 0);
        public static Vector3 one => new(1, 1, 1);
        public static Vector3 up => new(0, 1, 0);
        public static Vector3 forward => new(0, 0, 1);
        public float magnitude => MathF.Sqrt(x * x + y * y + z * z);
        public float sqrMagnitude => x * x + y * y + z * z;
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static bool operator ==(Vector3 a, Vector3 b) => a.x == b.x && a.y == b.y && a.z == b.z;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public bool Equals(Vector3 other) => this == other;
        public override bool Equals(object obj) => obj is Vector3 v && this == v;
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public static Quaternion identity => new() { w = 1 };
        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            Vector3 u = new(q.x, q.y, q.z), t = Cross(u, v) * 2;
            return v + t * q.w + Cross(u, t);
        }
        static Vector3 Cross(Vector3 a, Vector3 b) => new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static Quaternion Euler(float x, float y, float z)
        {
            float r = MathF.PI / 360f, cx = MathF.Cos(x * r), sx = MathF.Sin(x * r), cy = MathF.Cos(y * r), sy = MathF.Sin(y * r), cz = MathF.Cos(z * r), sz = MathF.Sin(z * r);
            return new() { w = cx * cy * cz + sx * sy * sz, x = sx * cy * cz + cx * sy * sz, y = cx * sy * cz - sx * cy * sz, z = cx * cy * sz - sx * sy * cz };
        }
    }

    public struct Vector4
    {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public Vector2 size => new(width, height);
        public Vector2 position => new(x, y);
        public float xMin => x;
        public float yMin => y;
        public float xMax => x + width;
        public float yMax => y + height;
        public bool Contains(Vector2 point) => point.x >= x && point.x < xMax && point.y >= y && point.y < yMax;
    }

    public struct Color : IEquatable<Color>
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public Color(float r, float g, float b) : this(r, g, b, 1f) { }
        public static Color white => new(1, 1, 1, 1);
        public static Color black => new(0, 0, 0, 1);
        public static Color clear => new(0, 0, 0, 0);
        public static Color red => new(1, 0, 0, 1);
        public static Color green => new(0, 1, 0, 1);
        public static Color yellow => new(1, 0.92f, 0.016f, 1);
        public static Color gray => new(0.5f, 0.5f, 0.5f, 1);
        public static Color grey => gray;
        public static bool operator ==(Color a, Color b) => a.r == b.r && a.g == b.g && a.b == b.b && a.a == b.a;
        public static bool operator !=(Color a, Color b) => !(a == b);
        public static Color operator *(Color a, Color b) => new(a.r * b.r, a.g * b.g, a.b * b.b, a.a * b.a);
        public static Color Lerp(Color a, Color b, float t)
        {
            t = Mathf.Clamp01(t);
            return new(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }
        public bool Equals(Color other) => this == other;
        public override bool Equals(object obj) => obj is Color c && this == c;
        public override int GetHashCode() => HashCode.Combine(r, g, b, a);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "RGBA({0:F3}, {1:F3}, {2:F3}, {3:F3})", r, g, b, a);
    }

    public static class ColorUtility
    {
        /// <summary>Reads #rgb, #rrggbb and #rrggbbaa; anything else fails and leaves black.</summary>
        public static bool TryParseHtmlString(string text, out Color color)
        {
            // Unlike Unity, which also reads four-digit #rgba and colour names such as "red" or
            // "cyan", this stub fails on both and leaves black.
            color = Color.black;
            if (string.IsNullOrEmpty(text) || text[0] != '#') return false;
            var hex = text.Substring(1);
            if (hex.Length == 3) hex = string.Concat(hex.Select(c => new string(c, 2)));
            if ((hex.Length != 6 && hex.Length != 8) || !uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var value)) return false;
            if (hex.Length == 6) value = (value << 8) | 0xff;
            color = new Color((value >> 24) / 255f, ((value >> 16) & 0xff) / 255f, ((value >> 8) & 0xff) / 255f, (value & 0xff) / 255f);
            return true;
        }

        public static string ToHtmlStringRGB(Color color) =>
            string.Concat(new[] { color.r, color.g, color.b }.Select(c => ((int)MathF.Round(Mathf.Clamp01(c) * 255)).ToString("X2")));
    }

    public static class Mathf
    {
        public static float Abs(float v) => Math.Abs(v);
        public static int Abs(int v) => Math.Abs(v);
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Min(float a, float b) => a < b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float Ceil(float v) => MathF.Ceiling(v);
        public static int CeilToInt(float v) => (int)MathF.Ceiling(v);
        public static int RoundToInt(float v) => (int)MathF.Round(v, MidpointRounding.ToEven);
        public static int FloorToInt(float v) => (int)MathF.Floor(v);
        public static bool Approximately(float a, float b) => MathF.Abs(a - b) < Math.Max(1e-6f * Math.Max(MathF.Abs(a), MathF.Abs(b)), 1.1754944E-38f * 8);
    }
}

namespace UnityEngine
{
    using System.Collections;
    using System.Reflection;

    public enum FindObjectsSortMode { None, InstanceID }
    public enum HideFlags { None = 0, HideInHierarchy = 1, DontSave = 52, HideAndDontSave = 61 }

    public class Object
    {
        static int lastId;
        int id = ++lastId;
        internal bool destroyed;
        public virtual string name { get; set; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => id;

        static bool Dead(Object o) => o is null || o.destroyed;
        public static implicit operator bool(Object o) => !Dead(o);
        public static bool operator ==(Object a, Object b) => Dead(a) || Dead(b) ? Dead(a) && Dead(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && destroyed;
        public override int GetHashCode() => id;
        public override string ToString() => $"{name} ({GetType().FullName})";

        /// <summary>
        /// Unity only marks the object and destroys it after the current Update loop; this stub
        /// destroys it at once, so it is gone before the next line runs.
        /// </summary>
        public static void Destroy(Object obj) => DestroyImmediate(obj);
        /// <summary>
        /// The delay t is ignored here: the object is destroyed at once, where Unity would wait t
        /// seconds before destroying it.
        /// </summary>
        public static void Destroy(Object obj, float t) => DestroyImmediate(obj);
        public static void DestroyImmediate(Object obj)
        {
            if (Dead(obj)) return;
            switch (obj)
            {
                case GameObject go: go.Kill(true); break;
                case Transform: Debug.LogError("Can't destroy a Transform; destroy its GameObject instead."); break;
                case Component c: c.Kill(); c.gameObject.components.Remove(c); break;
                default: obj.destroyed = true; break;
            }
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)Clone(original, t => { t.position = position; t.rotation = rotation; });

        /// <summary>
        /// A plain Object that is neither GameObject nor Component gets a shallow member-by-member
        /// copy here, so reference fields are shared with the original.
        /// </summary>
        static Object Clone(Object original, Action<Transform> place)
        {
            if (Dead(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is not Component && original is not GameObject)
            {
                var copy = (Object)typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(original, null);
                copy.name = original.name + "(Clone)";
                copy.id = ++lastId;
                return copy;
            }
            var source = original as GameObject ?? ((Component)original).gameObject;
            var map = new Dictionary<Object, Object>();
            var root = Copy(source, map);
            root.name = source.name + "(Clone)";
            foreach (var (from, to) in map)
            {
                if (from is Component c && c is not Transform) CopyFields(c, (Component)to, map);
                if (from is Behaviour b) ((Behaviour)to).enabled_ = b.enabled_;
            }
            place?.Invoke(root.transform);
            root.activeSelf = source.activeSelf;
            root.Refresh();
            return map[original];
        }

        static GameObject Copy(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name, source.transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes) { activeSelf = false, layer = source.layer };
            copy.transform.CopyFrom(source.transform);
            map[source] = copy;
            map[source.transform] = copy.transform;
            foreach (var c in source.components)
                if (c is not Transform) map[c] = copy.Attach(c.GetType(), false);
            foreach (Transform child in source.transform)
            {
                var sub = Copy(child.gameObject, map);
                sub.activeSelf = child.gameObject.activeSelf;
                sub.transform.SetParent(copy.transform, false);
            }
            return copy;
        }

        /// <summary>
        /// Every instance field, private and non-serialized ones included, is copied down to
        /// MonoBehaviour. Unity's Instantiate copies only serialized fields, and it copies the
        /// persistent listeners of UnityEvents, which this stub skips.
        /// </summary>
        static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            for (var t = from.GetType(); t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var v = f.GetValue(from);
                    if (IsEvent(v)) continue;
                    if (v is Object o && map.TryGetValue(o, out var mapped)) v = mapped;
                    else if (v is Array a) v = a.Clone();
                    else if (v is IList && v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>)) v = Activator.CreateInstance(v.GetType(), v);
                    f.SetValue(to, v);
                }
        }

        /// <summary>A UnityEvent: the copy keeps its own, empty one.</summary>
        static bool IsEvent(object v)
        {
            for (var t = v?.GetType(); t != null; t = t.BaseType) if (t.Namespace == "UnityEngine.Events") return true;
            return false;
        }

        /// <summary>
        /// sortMode is ignored: results always come in creation order, where Unity sorts by
        /// instance ID when asked for InstanceID.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsOfType<T>();
        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object =>
            Registry.objects.Where(g => !g.destroyed && g.activeInHierarchy).SelectMany(g => g.components.Prepend<Object>(g)).OfType<T>()
.ToArray();
    }

    /// <summary>The scene registry: every live GameObject and MonoBehaviour, in creation order.</summary>
    static class Registry
    {
        internal static readonly List<GameObject> objects = new();
        internal static readonly List<MonoBehaviour> behaviours = new();
        internal static GameObject pendingOwner;
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();
        internal bool asset;
        internal SceneManagement.Scene scene_;
        public Transform transform { get; private set; }
        public GameObject gameObject => this;
        public int layer { get; set; }
        public SceneManagement.Scene scene => transform.root.gameObject.scene_;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            scene_ = SceneManagement.SceneManager.GetActiveScene();
            transform = (Transform)Attach(components.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform), false);
            Registry.objects.Add(this);
            foreach (var t in components) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public bool activeSelf { get; internal set; } = true;
        public bool activeInHierarchy => activeSelf && !asset && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (activeSelf == value || destroyed) return;
            activeSelf = value;
            Refresh();
        }

        internal Component Attach(Type type, bool refresh)
        {
            Registry.pendingOwner = this;
            Component c;
            try { c = (Component)Activator.CreateInstance(type, true); }
            finally { Registry.pendingOwner = null; }
            c.gameObject = this;
            components.Add(c);
            if (c is MonoBehaviour m) Registry.behaviours.Add(m);
            if (refresh) c.Refresh();
            return c;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type))
            {
                if (type.IsInstanceOfType(transform)) return transform;
                throw new InvalidOperationException($"Can't add {type.Name} to {name}: give it to the GameObject constructor instead.");
            }
            return Attach(type, true);
        }

        /// <summary>Runs Awake/OnEnable/OnDisable for this object and its children as their active state now says.</summary>
        internal void Refresh()
        {
            foreach (var c in components.ToArray()) c.Refresh();
            foreach (Transform child in transform) child.gameObject.Refresh();
        }

        internal void Kill(bool detach)
        {
            foreach (var c in components.ToArray()) c.Kill();
            foreach (Transform child in transform) child.gameObject.Kill(false);
            if (detach && transform.parent_ is { } parent) { parent.children.Remove(transform); transform.parent_ = null; }
            destroyed = true;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Tree(includeInactive).SelectMany(g => g.components.OfType<T>()).ToArray();
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy)
                    foreach (var c in t.gameObject.components) if (c is T found) return found;
            return default;
        }

        IEnumerable<GameObject> Tree(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (Transform child in transform)
                foreach (var g in child.gameObject.Tree(includeInactive)) yield return g;
        }
    }

    public class Component : Object
    {
        protected Component() => gameObject = Registry.pendingOwner;
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => gameObject.GetComponentInParent<T>(includeInactive);

        internal virtual void Refresh() { }
        internal virtual void Kill() => destroyed = true;
    }

    public class Behaviour : Component
    {
        internal bool enabled_ = true;
        internal bool live;
        public bool enabled { get => enabled_; set { if (enabled_ == value) return; enabled_ = value; Refresh(); } }
        public bool isActiveAndEnabled => live && !destroyed;

        /// <summary>Called as the behaviour becomes active and enabled, or stops being so; stand-ins hook their own work here.</summary>
        internal virtual void Live(bool on) { }

        internal override void Refresh()
        {
            if (destroyed) return;
            var act = gameObject.activeInHierarchy;
            if (act && this is MonoBehaviour m && !m.awoken) { m.awoken = true; m.Send(Message.Awake); if (destroyed) return; }
            var want = act && enabled_;
            if (want == live) return;
            live = want;
            Live(want);
            if (this is MonoBehaviour mb) mb.Send(want ? Message.OnEnable : Message.OnDisable);
        }

        internal override void Kill()
        {
            if (destroyed) return;
            if (live) { live = false; Live(false); (this as MonoBehaviour)?.Send(Message.OnDisable); }
            if (this is MonoBehaviour m && m.awoken) m.Send(Message.OnDestroy);
            destroyed = true;
        }
    }

    internal enum Message { Awake, Start, Update, LateUpdate, OnGUI, OnDestroy, OnApplicationQuit, OnEnable, OnDisable }

    public class MonoBehaviour : Behaviour
    {
        static readonly Dictionary<Type, MethodInfo[]> messages = new();
        internal bool awoken, started;
        internal readonly List<(string method, double at, float repeat)> invokes = new();

        internal void Send(Message message)
        {
            var type = GetType();
            if (!messages.TryGetValue(type, out var methods))
            {
                methods = Enum.GetNames<Message>().Select(name =>
                {
                    for (var t = type; t != typeof(MonoBehaviour); t = t.BaseType)
                    {
                        var m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                        if (m != null) return m;
                    }
                    return null;
                }).ToArray();
                messages[type] = methods;
            }
            var method = methods[(int)message];
            if (method != null) Call(method);
        }

        void Call(MethodInfo method)
        {
            try { method.Invoke(this, null); }
            catch (TargetInvocationException e) { FrameLoop.Report(e.InnerException); }
        }

        public void Invoke(string methodName, float time) => invokes.Add((methodName, Time.now + time, -1));
        public void InvokeRepeating(string methodName, float time, float repeatRate) => invokes.Add((methodName, Time.now + time, repeatRate));
        public void CancelInvoke(string methodName) => invokes.RemoveAll(i => i.method == methodName);
        public void CancelInvoke() => invokes.Clear();
        public bool IsInvoking(string methodName) => invokes.Any(i => i.method == methodName);

        internal void RunInvokes()
        {
            for (var i = 0; i < invokes.Count && isActiveAndEnabled; i++)
            {
                var (method, at, repeat) = invokes[i];
                if (at > Time.now + 1e-6) continue;
                if (repeat > 0) invokes[i] = (method, at + repeat, repeat); else invokes.RemoveAt(i--);
                var m = GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                if (m != null) Call(m); else Debug.LogError($"Trying to Invoke method: {GetType().Name}.{method} couldn't be called.");
            }
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform parent_;
        internal readonly List<Transform> children = new();
        Vector3 localPosition_;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Quaternion localRotation { get; set; } = Quaternion.identity;

        public virtual Vector3 localPosition { get => localPosition_; set => localPosition_ = value; }
        public Quaternion rotation { get => parent_ == null ? localRotation : Multiply(parent_.rotation, localRotation); set => localRotation = parent_ == null ? value : Multiply(Inverse(parent_.rotation), value); }
        static Quaternion Inverse(Quaternion q) => new() { x = -q.x, y = -q.y, z = -q.z, w = q.w };
        static Quaternion Multiply(Quaternion a, Quaternion b) => new()
        {
            w = a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z, x = a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            y = a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x, z = a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
        };

        public Vector3 position { get => parent_ == null ? localPosition : parent_.TransformPoint(localPosition); set => localPosition = parent_ == null ? value : parent_.InverseTransformPoint(value); }
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 lossyScale => parent_ == null ? localScale : Scale(parent_.lossyScale, localScale);
        static Vector3 Scale(Vector3 a, Vector3 b) => new(a.x * b.x, a.y * b.y, a.z * b.z);
        static float Div(float a, float b) => b == 0 ? 0 : a / b;

        /// <summary>Rotation is kept but not applied to points: the UI never turns.</summary>
        public Vector3 TransformPoint(Vector3 p)
        {
            var q = localPosition + Scale(localScale, p);
            return parent_ == null ? q : parent_.TransformPoint(q);
        }

        /// <summary>
        /// Like TransformPoint, this ignores rotation, where Unity also undoes each parent's
        /// rotation.
        /// </summary>
        public Vector3 InverseTransformPoint(Vector3 world)
        {
            var p = (parent_ == null ? world : parent_.InverseTransformPoint(world)) - localPosition;
            return new(Div(p.x, localScale.x), Div(p.y, localScale.y), Div(p.z, localScale.z));
        }

        public Transform parent { get => parent_; set => SetParent(value, true); }
        public Transform root => parent_ == null ? this : parent_.root;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

        public void SetParent(Transform parent) => SetParent(parent, true);
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent == parent_ || destroyed) return;
            for (var t = parent; t != null; t = t.parent_) if (t == this) throw new InvalidOperationException("A transform can't be its own ancestor.");
            var (world, scale, turn) = (position, lossyScale, rotation);
            parent_?.children.Remove(this);
            parent_ = parent;
            parent?.children.Add(this);
            if (worldPositionStays)
            {
                position = world;
                rotation = turn;
                if (parent != null) { var s = parent.lossyScale; localScale = new(Div(scale.x, s.x), Div(scale.y, s.y), Div(scale.z, s.z)); }
            }
            gameObject.Refresh();
        }

        public Transform Find(string n)
        {
            var t = this;
            foreach (var part in n.Split('/'))
                if ((t = t.children.FirstOrDefault(c => c.name == part)) == null) return null;
            return t;
        }

        /// <summary>
        /// A root transform always reports 0 here; Unity gives its index among the scene's root
        /// objects.
        /// </summary>
        public int GetSiblingIndex() => parent_ == null ? 0 : parent_.children.IndexOf(this);
        public void SetSiblingIndex(int index)
        {
            // Reordering roots does nothing in this stub, while Unity moves a root object among
            // the scene's roots.
            if (parent_ == null) return;
            parent_.children.Remove(this);
            parent_.children.Insert(Math.Clamp(index, 0, parent_.children.Count), this);
        }
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public void SetAsFirstSibling() => SetSiblingIndex(0);

        internal virtual void CopyFrom(Transform t) => (localPosition_, localScale, localRotation) = (t.localPosition_, t.localScale, t.localRotation);
    }

    /// <summary>A UI rectangle laid out against its parent's rect as Unity does; a root one covers the screen.</summary>
    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new(100, 100);
        float z;

        bool ScreenRoot => parent_ is not RectTransform;
        Rect ParentRect => parent_ is RectTransform p ? p.rect : default;

        public Rect rect
        {
            get
            {
                var size = ScreenRoot
                    ? new Vector2(Screen.width / (localScale.x == 0 ? 1 : localScale.x), Screen.height / (localScale.y == 0 ? 1 : localScale.y))
                    : Vector2.Scale(ParentRect.size, anchorMax - anchorMin) + sizeDelta;
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        Vector2 AnchorPoint
        {
            get
            {
                if (ScreenRoot) return new(pivot.x * Screen.width, pivot.y * Screen.height);
                var r = ParentRect;
                return r.position + Vector2.Scale(r.size, anchorMin + Vector2.Scale(anchorMax - anchorMin, pivot));
            }
        }

        public override Vector3 localPosition
        {
            get { var p = AnchorPoint + anchoredPosition; return new(p.x, p.y, z); }
            set { anchoredPosition = (Vector2)value - AnchorPoint; z = value.z; }
        }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set { var d = value - offsetMin; sizeDelta -= d; anchoredPosition += Vector2.Scale(d, Vector2.one - pivot); }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set { var d = value - offsetMax; sizeDelta += d; anchoredPosition += Vector2.Scale(d, pivot); }
        }

        /// <summary>Bottom-left, top-left, top-right, bottom-right, in world space.</summary>
        public void GetWorldCorners(Vector3[] corners)
        {
            var r = rect;
            corners[0] = TransformPoint(new Vector3(r.xMin, r.yMin));
            corners[1] = TransformPoint(new Vector3(r.xMin, r.yMax));
            corners[2] = TransformPoint(new Vector3(r.xMax, r.yMax));
            corners[3] = TransformPoint(new Vector3(r.xMax, r.yMin));
        }

        internal override void CopyFrom(Transform t)
        {
            base.CopyFrom(t);
            if (t is RectTransform r) (anchorMin, anchorMax, pivot, anchoredPosition, sizeDelta, z) = (r.anchorMin, r.anchorMax, r.pivot, r.anchoredPosition, r.sizeDelta, r.z);
        }
    }

    public static class RectTransformUtility
    {
        /// <summary>Screen point to the rect's local space; only screen-space overlay canvases (camera null) are known here.</summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = rect.InverseTransformPoint(screenPoint);
            return true;
        }

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint) =>
            rect.rect.Contains(rect.InverseTransformPoint(screenPoint));
    }

    public class Camera : Behaviour { }

    public class Rigidbody : Component
    {
        /// <summary>
        /// Only stored: no physics runs in this stub, so the body never moves by itself.
        /// </summary>
        public Vector3 linearVelocity { get; set; }
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    [Flags] public enum AdditionalCanvasShaderChannels { None = 0, TexCoord1 = 1, TexCoord2 = 2, TexCoord3 = 4, Normal = 8, Tangent = 16 }

    public sealed class Canvas : Behaviour
    {
        public delegate void WillRenderCanvases();
        /// <summary>Raised by the frame loop after LateUpdate, before OnGUI; the UI lays itself out here.</summary>
        public static event WillRenderCanvases willRenderCanvases;
        internal static void Render() => willRenderCanvases?.Invoke();

        float scale = 1;
        public RenderMode renderMode { get; set; }
        public bool overrideSorting { get; set; }
        public int sortingOrder { get; set; }
        public bool pixelPerfect { get; set; }
        public float referencePixelsPerUnit { get; set; } = 100;
        public AdditionalCanvasShaderChannels additionalShaderChannels { get; set; }
        public bool isRootCanvas => transform.parent == null || transform.parent.GetComponentInParent<Canvas>(true) == null;
        public Canvas rootCanvas => isRootCanvas ? this : transform.parent.GetComponentInParent<Canvas>(true).rootCanvas;

        /// <summary>A root canvas scales its transform by this, so its rect is the screen over the factor.</summary>
        public float scaleFactor
        {
            get => isRootCanvas ? scale : rootCanvas.scaleFactor;
            set { scale = value; if (isRootCanvas) transform.localScale = new(value, value, value); }
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        /// <summary>
        /// Unity calls Awake and OnEnable on a new ScriptableObject; this stub only builds it and
        /// sends no messages.
        /// </summary>
        public static ScriptableObject CreateInstance(Type type) { var o = (ScriptableObject)Activator.CreateInstance(type, true); o.name = ""; return o; }
    }

    public static partial class GUIUtility
    {
        /// <summary>
        /// A plain string in this stub; in Unity it is the system clipboard.
        /// </summary>
        public static string systemCopyBuffer { get; set; } = "";
    }

    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }

    public class Font : Object
    {
        public Font() { }
        public Font(string name) => this.name = name;
    }

    public class Material : Object { }

    public enum TextureFormat { ARGB32 = 5, RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum SpriteMeshType { FullRect, Tight }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    public sealed class Texture2D : Texture
    {
        Color[] pixels, applied;
        public TextureFormat format { get; }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            (this.width, this.height, format) = (width, height, textureFormat);
            pixels = new Color[width * height];
            applied = (Color[])pixels.Clone();
        }
        public void SetPixel(int x, int y, Color color) => pixels[y * width + x] = color;
        /// <summary>
        /// Out-of-range coordinates are always clamped to the edge here, whatever wrapMode says;
        /// Unity repeats them when wrapMode is Repeat.
        /// </summary>
        public Color GetPixel(int x, int y) => pixels[Math.Clamp(y, 0, height - 1) * width + Math.Clamp(x, 0, width - 1)];
        public void SetPixels(Color[] colors) { if (colors.Length != pixels.Length) throw new ArgumentException("SetPixels: wrong number of colours"); colors.CopyTo(pixels, 0); }
        public Color[] GetPixels() => (Color[])pixels.Clone();
        /// <summary>Copies the written pixels to what would be drawn (the GPU's copy here).</summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) => applied = (Color[])pixels.Clone();
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Vector4 border { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100, uint extrude = 0, SpriteMeshType meshType = SpriteMeshType.Tight, Vector4 border = default)
        {
            if (texture == null) throw new ArgumentNullException(nameof(texture));
            if (rect.xMin < 0 || rect.yMin < 0 || rect.xMax > texture.width || rect.yMax > texture.height) throw new ArgumentException("Sprite rect lies outside the texture.");
            return new Sprite { texture = texture, rect = rect, pivot = Vector2.Scale(pivot, rect.size), pixelsPerUnit = pixelsPerUnit, border = border };
        }
    }

    public static class Debug
    {
        public static void Log(object message) => System.Console.Error.WriteLine(message);
        public static void LogWarning(object message) => System.Console.Error.WriteLine("Warning: " + message);
        public static void LogError(object message) => System.Console.Error.WriteLine("Error: " + message);
    }

    public static class Screen
    {
        /// <summary>
        /// Settable by the host in this stub; in Unity these are read-only and follow the real
        /// window.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public static class SystemInfo
    {
        /// <summary>
        /// A fixed, host-set value (Vulkan unless changed), not the graphics API actually in use as
        /// in Unity.
        /// </summary>
        public static Rendering.GraphicsDeviceType graphicsDeviceType { get; set; } = Rendering.GraphicsDeviceType.Vulkan;
    }

    public static class Time
    {
        /// <summary>Game seconds per frame; the host may set it.</summary>
        public static float deltaTime { get; set; } = 1 / 30f;
        public static float unscaledDeltaTime => deltaTime;
        internal static double now;
        /// <summary>Game seconds since the start; the frame loop advances it, and the host may set it.</summary>
        public static float time { get => (float)now; set => now = value; }
        public static float unscaledTime { get => (float)now; set => now = value; }
        /// <summary>
        /// Tracks game time like time, not wall-clock time as in Unity, so it stands still between
        /// frames and jumps by deltaTime.
        /// </summary>
        public static float realtimeSinceStartup { get => (float)now; set => now = value; }
        public static int frameCount { get; internal set; }
    }

    /// <summary>The keyboard and mouse as the host sets them for the frames to come.</summary>
    public static class Input
    {
        static readonly HashSet<KeyCode> held = new(), down = new(), up = new(), tapped = new();
        public static Vector2 mouseScrollDelta { get; set; }
        public static Vector3 mousePosition { get; set; }

        public static void Press(KeyCode key) { if (held.Add(key)) down.Add(key); }
        public static void Release(KeyCode key) { if (held.Remove(key)) up.Add(key); }
        public static void Tap(KeyCode key) { Press(key); tapped.Add(key); }

        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => up.Contains(key);
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => GetKeyUp(KeyCode.Mouse0 + button);

        /// <summary>After a frame: presses and releases are old news, taps let go, the wheel stops.</summary>
        internal static void EndFrame()
        {
            down.Clear();
            up.Clear();
            foreach (var key in tapped) Release(key);
            tapped.Clear();
            mouseScrollDelta = Vector2.zero;
        }

        internal static void Reset() { held.Clear(); down.Clear(); up.Clear(); tapped.Clear(); mouseScrollDelta = Vector2.zero; mousePosition = Vector3.zero; }
    }

    /// <summary>The engine's player loop, driven by the host and the tests.</summary>
    public static class FrameLoop
    {
        /// <summary>Exceptions thrown by behaviours' messages; the engine logs them and goes on, as Unity does.</summary>
        public static readonly List<Exception> Errors = new();

        internal static void Report(Exception e)
        {
            Errors.Add(e);
            System.Console.Error.WriteLine("Exception: " + e);
        }

        static IEnumerable<MonoBehaviour> Running()
        {
            Registry.behaviours.RemoveAll(b => b.destroyed);
            Registry.objects.RemoveAll(g => g.destroyed);
            return Registry.behaviours.ToArray();
        }

        public static void Frame()
        {
            Time.frameCount++;
            Time.now += Time.deltaTime;
            var all = Running();
            foreach (var b in all)
                if (b.isActiveAndEnabled && !b.started) { b.started = true; b.Send(Message.Start); }
            foreach (var b in all) if (b.started && b.isActiveAndEnabled) b.Send(Message.Update);
            foreach (var b in all) if (b.invokes.Count > 0) b.RunInvokes();
            foreach (var b in all) if (b.started && b.isActiveAndEnabled) b.Send(Message.LateUpdate);
            try { Canvas.Render(); } catch (Exception e) { Report(e); }
            // OnGUI is sent once per frame here, with no GUI event; Unity calls it several times a
            // frame, once for each layout, repaint and input event.
            foreach (var b in all) if (b.started && b.isActiveAndEnabled) b.Send(Message.OnGUI);
            Input.EndFrame();
        }

        /// <summary>Runs frames until this many game seconds have passed (at least one frame).</summary>
        public static void Run(double seconds)
        {
            var end = Time.now + seconds - 1e-6;
            do Frame(); while (Time.now < end);
        }

        public static void Quit()
        {
            foreach (var b in Running()) b.Send(Message.OnApplicationQuit);
        }

        /// <summary>Destroys every object and puts time, input, screen and cursor back as they start.</summary>
        public static void Reset()
        {
            foreach (var g in Registry.objects.ToArray()) if (!g.destroyed && g.transform.parent == null) Object.DestroyImmediate(g);
            Registry.objects.Clear();
            Registry.behaviours.Clear();
            Errors.Clear();
            Time.deltaTime = 1 / 30f;   // the clock goes on, as it does in one run of the game
            Input.Reset();
            (Screen.width, Screen.height) = (1920, 1080);
            (Cursor.lockState, Cursor.visible) = (CursorLockMode.None, true);
            SystemInfo.graphicsDeviceType = Rendering.GraphicsDeviceType.Vulkan;
            EventSystems.EventSystem.current = null;
            GUIUtility.systemCopyBuffer = "";
        }

        /// <summary>Marks an object as a prefab asset: never active, awake or updated; Object.Instantiate makes live copies of it.</summary>
        public static void Asset(GameObject prefab)
        {
            prefab.asset = true;
            prefab.Refresh();
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
        /// <summary>
        /// Scenes compare by name only in this stub, where Unity compares the scene's handle.
        /// </summary>
        public static bool operator ==(Scene a, Scene b) => a.name == b.name;
        public static bool operator !=(Scene a, Scene b) => a.name != b.name;
        public override bool Equals(object obj) => obj is Scene s && s == this;
        public override int GetHashCode() => name?.GetHashCode() ?? 0;
    }

    public static class SceneManager
    {
        /// <summary>
        /// Always a new scene named "main"; Unity returns the scene that is actually active.
        /// </summary>
        public static Scene GetActiveScene() => new() { name = "main" };
        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            if (go.transform.parent != null) throw new ArgumentException("Only a root GameObject can be moved to another scene.");
            go.scene_ = scene;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null = 4, Direct3D11 = 2, OpenGLCore = 17, Metal = 16, Vulkan = 21 }
}
