// Stand-in for the game engine (UnityEngine, UnityEngine.UI): the objects, components, maths,
// input, time and frame loop that src/ calls, written from those calls. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Numerics = System.Numerics;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;

        public virtual string name { get; set; }

        // A destroyed object compares equal to null, as the engine's objects do.
        public static bool operator ==(Object a, Object b) => IsAlive(a) ? ReferenceEquals(a, b) : !IsAlive(b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && !IsAlive(this);
        public override int GetHashCode() => base.GetHashCode();
        private static bool IsAlive(Object o) => o is not null && !o.destroyed;

        public static GameObject Instantiate(GameObject original) =>
            Instantiate(original, original.transform.position, original.transform.rotation);

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            GameObject copy = original.Copy();
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            copy.Awake();
            return copy;
        }

        /// <summary>
        /// Destroys at once, OnDestroy included, whereas Unity only marks the object and destroys
        /// it after the current Update loop.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj == null)
                return;
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform.children.ToArray())
                    Destroy(child.gameObject);
                go.transform.SetParent(null, true);
                foreach (Component c in go.Live.ToArray())
                    Destroy(c);
                Engine.objects.Remove(go);
            }
            else
            {
                Engine.Call(obj, "OnDestroy");
            }
            obj.destroyed = true;
        }

        public static void Destroy(Object obj, float t) => Engine.destroys.Add((Time.time + t, obj));

        public static T[] FindObjectsOfType<T>() where T : Object =>
            Engine.objects.SelectMany(g => g.Live).OfType<T>().ToArray();
    }

    public class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();

        public Transform transform { get; private set; }

        private GameObject(string name, bool asset)
        {
            this.name = name;
            if (!asset)
                Engine.objects.Add(this);
        }

        public GameObject(string name, params Type[] components) : this(name, false)
        {
            Build(components);
            Awake();
        }

        /// <summary>A prefab: an asset that is not in the scene, gets no Awake and no Update.</summary>
        internal static GameObject Asset(string name, params Type[] components)
        {
            var go = new GameObject(name, true);
            go.Build(components);
            return go;
        }

        internal IEnumerable<Component> Live => components.Where(c => !c.destroyed);

        private void Build(Type[] types)
        {
            // A Transform subclass among the types (RectTransform) takes the place of the Transform.
            Type transformType = types.FirstOrDefault(typeof(Transform).IsAssignableFrom) ?? typeof(Transform);
            transform = (Transform)Add(transformType);
            foreach (Type t in types.Where(t => t != transformType))
                Add(t);
        }

        private Component Add(Type type)
        {
            var c = (Component)Activator.CreateInstance(type);
            c.gameObject = this;
            components.Add(c);
            return c;
        }

        internal GameObject Copy()
        {
            // The copy keeps the original's name, whereas Unity's Instantiate adds "(Clone)" to
            // it.
            var copy = new GameObject(name, false);
            foreach (Component c in Live)
            {
                // A shallow copy: a field that refers to an object or component of the original
                // still refers to it in the copy, whereas Unity's Instantiate remaps such
                // references to the copies.
                Component clone = c.Clone();
                clone.gameObject = copy;
                copy.components.Add(clone);
                if (clone is Transform t)
                {
                    t.children = new List<Transform>();
                    t.parent = null;
                    copy.transform = t;
                }
            }
            foreach (Transform child in transform.children)
                child.gameObject.Copy().transform.SetParent(copy.transform, false);
            return copy;
        }

        internal IEnumerable<GameObject> Hierarchy() =>
            new[] { this }.Concat(transform.children.ToArray().SelectMany(c => c.gameObject.Hierarchy()));

        internal void Awake()
        {
            foreach (Component c in Hierarchy().SelectMany(g => g.Live).ToArray())
                Engine.Call(c, "Awake");
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            Component c = Add(type);
            if (Engine.objects.Contains(this))
                Engine.Call(c, "Awake");
            return c;
        }

        public T GetComponent<T>() => Live.OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive) => Hierarchy().SelectMany(g => g.Live).OfType<T>().ToArray();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.Live.OfType<T>().ToArray();

        internal Component Clone() => (Component)MemberwiseClone();
    }

    public class MonoBehaviour : Component
    {
        public void InvokeRepeating(string methodName, float time, float repeatRate) =>
            Engine.repeats.Add(new Engine.Repeat(this, methodName, repeatRate) { Due = Time.time + time });
    }

    public class Transform : Component
    {
        internal List<Transform> children = new List<Transform>();

        // Positions are kept in world space; a parent does not move its children.
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = new Vector3(1f, 1f, 1f);
        public Vector3 forward => rotation * Vector3.forward;
        public Transform parent { get; internal set; }

        /// <summary>
        /// worldPositionStays is ignored and no position changes; in Unity, false keeps the local
        /// values, so the world position follows the new parent.
        /// </summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            this.parent?.children.Remove(this);
            this.parent = parent;
            parent?.children.Add(this);
        }

        /// <summary>
        /// Uses this transform alone, whereas Unity's TransformPoint also applies every parent's
        /// position, rotation and scale.
        /// </summary>
        public Vector3 TransformPoint(Vector3 point) =>
            position + rotation * new Vector3(point.x * localScale.x, point.y * localScale.y, point.z * localScale.z);
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax, pivot, anchoredPosition, sizeDelta;
    }

    public class CanvasRenderer : Component
    {
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);
        public float magnitude => MathF.Sqrt(x * x + y * y + z * z);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);

        internal Numerics.Vector3 N => new Numerics.Vector3(x, y, z);
        internal static Vector3 From(Numerics.Vector3 v) => new Vector3(v.X, v.Y, v.Z);

        public override string ToString() => string.Create(CultureInfo.InvariantCulture, $"({x:F2}, {y:F2}, {z:F2})");
    }

    public struct Quaternion
    {
        private Numerics.Quaternion q;

        internal static Quaternion identity => new Quaternion { q = Numerics.Quaternion.Identity };

        /// <summary>The rotation that turns +Z to forward, with its up as near Vector3.up as it can be.</summary>
        public static Quaternion LookRotation(Vector3 forward)
        {
            Numerics.Vector3 f = Numerics.Vector3.Normalize(forward.N);
            Numerics.Vector3 r = Numerics.Vector3.Normalize(Numerics.Vector3.Cross(Vector3.up.N, f));
            Numerics.Vector3 u = Numerics.Vector3.Cross(f, r);
            var basis = new Numerics.Matrix4x4(r.X, r.Y, r.Z, 0f, u.X, u.Y, u.Z, 0f, f.X, f.Y, f.Z, 0f, 0f, 0f, 0f, 1f);
            return new Quaternion { q = Numerics.Quaternion.CreateFromRotationMatrix(basis) };
        }

        public static Vector3 operator *(Quaternion rotation, Vector3 point) =>
            Vector3.From(Numerics.Vector3.Transform(point.N, rotation.q));
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white => new Color(1f, 1f, 1f);
        public static Color black => new Color(0f, 0f, 0f);

        public override string ToString() => string.Create(CultureInfo.InvariantCulture, $"RGBA({r:F3}, {g:F3}, {b:F3}, {a:F3})");
    }

    public static class Mathf
    {
        /// <summary>
        /// Math.Clamp throws ArgumentException when min is greater than max; Unity's Mathf.Clamp
        /// does not throw.
        /// </summary>
        public static float Clamp(float value, float min, float max) => Math.Clamp(value, min, max);
    }

    public static class Time
    {
        public static float time { get; internal set; }
    }

    public static class PlayerPrefs
    {
        /// <summary>
        /// Kept in memory for this process only, whereas Unity's PlayerPrefs persist between runs.
        /// </summary>
        private static readonly Dictionary<string, string> values = new Dictionary<string, string>();

        public static string GetString(string key, string defaultValue) => values.GetValueOrDefault(key, defaultValue);
        public static void SetString(string key, string value) => values[key] = value;
    }

    public enum KeyCode
    {
        X,
        Period,
        LeftControl
    }

    public static class Input
    {
        public static bool GetKey(KeyCode key) => Engine.held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => Engine.down.Contains(key);
    }

    public class Font : Object
    {
        public static Font CreateDynamicFontFromOSFont(string fontname, int size) => new Font { name = fontname };
    }

    public static class Resources
    {
        public static T GetBuiltinResource<T>(string path) where T : Object, new() => new T { name = path };
    }

    public enum FontStyle
    {
        Normal,
        Bold
    }

    public enum TextAnchor
    {
        MiddleCenter
    }

    public enum VerticalWrapMode
    {
        Overflow
    }

    public enum HorizontalWrapMode
    {
        Overflow
    }

    /// <summary>The engine's own part that the host calls: the scene and the frame loop.</summary>
    public static class Engine
    {
        /// <summary>Game seconds a frame; a power of two, so that time adds up exactly.</summary>
        public const float FrameSeconds = 1f / 16f;

        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Repeat> repeats = new List<Repeat>();
        internal static readonly List<(float Due, Object Obj)> destroys = new List<(float, Object)>();
        internal static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();

        internal sealed record Repeat(MonoBehaviour Owner, string Method, float Rate)
        {
            public float Due;
        }

        /// <summary>The scene's objects that have no parent.</summary>
        public static GameObject[] Roots => objects.Where(g => g.transform.parent == null).ToArray();

        /// <summary>
        /// One frame: time moves on, every Update runs, then the due repeated calls and timed
        /// destroys. A key given here is down for this frame alone, with its modifiers held.
        /// </summary>
        public static void Frame(KeyCode? key = null, params KeyCode[] modifiers)
        {
            if (key is KeyCode k)
            {
                down.Add(k);
                held.Add(k);
                held.UnionWith(modifiers);
            }
            Time.time += FrameSeconds;
            // An exception thrown by one Update leaves this frame unfinished, since Call passes it
            // on; Unity logs it and goes on with the other behaviours.
            foreach (MonoBehaviour b in objects.ToArray().SelectMany(g => g.Live).OfType<MonoBehaviour>().ToArray())
            {
                if (!b.destroyed)
                    Call(b, "Update");
            }
            foreach (Repeat r in repeats.ToArray())
            {
                if (r.Due <= Time.time && !r.Owner.destroyed)
                {
                    r.Due += r.Rate;
                    Call(r.Owner, r.Method);
                }
            }
            repeats.RemoveAll(r => r.Owner.destroyed);
            foreach (var d in destroys.Where(d => d.Due <= Time.time).ToArray())
            {
                destroys.Remove(d);
                Object.Destroy(d.Obj);
            }
            held.Clear();
            down.Clear();
        }

        /// <summary>Calls a behaviour's method by name, private ones too, as the engine does.</summary>
        internal static void Call(object target, string method) =>
            target.GetType()
                .GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)
                ?.Invoke(target, BindingFlags.DoNotWrapExceptions, null, null, null);
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
    }

    public class Text : Graphic
    {
        public string text;
        public Font font;
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public VerticalWrapMode verticalOverflow;
        public HorizontalWrapMode horizontalOverflow;
        public bool raycastTarget = true;
    }

    public class Image : Graphic
    {
    }

    public class Outline : MonoBehaviour
    {
        public Color effectColor;
        public Vector2 effectDistance;
    }
}
