// Stand-in for the Unity engine, which can't be had here. It holds only the members that the
// plug-in, its patches, the start and the tests call, and the engine's part of running them:
// AddComponent runs Awake, Engine.Step advances time and calls Start once, then Update and OnGUI.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public class Object
    {
        private string _name = "";
        internal bool Destroyed;

        public virtual string name { get { return _name; } set { _name = value; } }
        public HideFlags hideFlags { get; set; }

        /// <summary>
        /// Destruction happens at once, OnDestroy included. Unity delays it until after the current
        /// Update loop.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (!IsNull(obj)) obj.DestroyNow();
        }

        internal virtual void DestroyNow() { Destroyed = true; }

        // Unity's rule: a destroyed object compares equal to null.
        private static bool IsNull(Object obj) => (object)obj == null || obj.Destroyed;
        public static bool operator ==(Object a, Object b) => IsNull(a) || IsNull(b) ? IsNull(a) && IsNull(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object obj) => !IsNull(obj);
        public override string ToString() => name;
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        public readonly Transform transform;

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            Components.Add(transform);
        }

        public GameObject gameObject => this;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            Components.Add(component);
            if (component is MonoBehaviour behaviour) Engine.Add(behaviour);
            return component;
        }

        public T GetComponent<T>() => Components.Where(c => c).OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>()
        {
            T found = GetComponent<T>();
            foreach (Transform child in transform.Children)
            {
                if (found != null) break;
                found = child.gameObject.GetComponentInChildren<T>();
            }
            return found;
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        internal override void DestroyNow()
        {
            foreach (Transform child in transform.Children.ToList()) child.gameObject.DestroyNow();
            foreach (Component component in Components.ToList()) component.DestroyNow();
            base.DestroyNow();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();
        private Transform _parent;
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; }

        public Transform parent
        {
            get { return _parent; }
            set
            {
                _parent?.Children.Remove(this);
                _parent = value;
                value?.Children.Add(this);
            }
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// This is a plain field, so toggling it sends neither OnEnable nor OnDisable, as Unity
        /// would. Engine never sends those messages at all.
        /// </summary>
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool Started;

        internal override void DestroyNow()
        {
            Engine.Send(this, "OnDestroy");
            base.DestroyNow();
        }
    }

    /// <summary>
    /// The engine's part, which the host drives: one Step is one frame.
    /// </summary>
    public static class Engine
    {
        private static readonly List<MonoBehaviour> Live = new List<MonoBehaviour>();
        private static readonly Queue<Event> Events = new Queue<Event>();

        internal static void Add(MonoBehaviour behaviour)
        {
            Live.Add(behaviour);
            Send(behaviour, "Awake");
        }

        internal static void Send(MonoBehaviour behaviour, string message)
        {
            MethodInfo method = behaviour.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, System.Type.EmptyTypes, null);
            try
            {
                method?.Invoke(behaviour, null);
            }
            catch (TargetInvocationException e)
            {
                // Unity logs an exception from a message and goes on with the next behaviour.
                System.Console.Error.WriteLine(behaviour.name + "." + message + " threw: " + e.InnerException);
            }
        }

        /// <summary>One frame: time moves on, Start runs once, then Update and the IMGUI passes.</summary>
        public static void Step(float seconds = 0.02f)
        {
            Time.deltaTime = seconds;
            Time.time += seconds;
            Time.unscaledTime += seconds;
            Time.frameCount++;
            Live.RemoveAll(b => !b);
            List<MonoBehaviour> now = Live.ToList();
            foreach (MonoBehaviour b in now.Where(b => b && b.enabled && !b.Started))
            {
                b.Started = true;
                Send(b, "Start");
            }
            // Only Start, Update and OnGUI are ever sent. Unity also sends LateUpdate after
            // Update, among other messages.
            foreach (MonoBehaviour b in now.Where(b => b && b.enabled)) Send(b, "Update");
            GUI.BeginFrame();
            // One Layout pass serves every queued event, where Unity sends a Layout event before
            // each event.
            Pass(now, EventType.Layout, KeyCode.None);
            while (Events.Count > 0)
            {
                Event e = Events.Dequeue();
                GUI.Clicked = e.Target;
                Pass(now, e.type, e.keyCode);
            }
            Pass(now, EventType.Repaint, KeyCode.None);
        }

        /// <summary>Runs frames for the given game time.</summary>
        public static void Run(float seconds, float step = 0.5f)
        {
            for (float t = 0f; t < seconds - 0.001f; t += step) Step(step);
        }

        private static void Pass(List<MonoBehaviour> behaviours, EventType type, KeyCode key)
        {
            Event.current = new Event { type = type, keyCode = key };
            foreach (MonoBehaviour b in behaviours.Where(b => b && b.enabled)) Send(b, "OnGUI");
            Event.current = null;
        }

        /// <summary>A key event for the next frame's IMGUI passes (Esc, Enter).</summary>
        public static void Key(KeyCode key) => Events.Enqueue(new Event { type = EventType.KeyDown, keyCode = key });

        /// <summary>Clicks the button with this text in the next frame.</summary>
        public static void Click(string text)
        {
            Events.Enqueue(new Event { type = EventType.MouseUp, Target = text });
        }

        /// <summary>Types this text into the named field in the next frame.</summary>
        public static void Type(string field, string text)
        {
            GUI.Typed[field] = text;
            Events.Enqueue(new Event { type = EventType.KeyDown });
        }

        /// <summary>What the last frame showed, one control a line.</summary>
        public static IReadOnlyList<string> Shown => GUI.Shown;

        /// <summary>Destroys every object, for a new world. Time goes on, as in one process.</summary>
        public static void Reset()
        {
            foreach (MonoBehaviour b in Live.ToList()) if (b) Object.Destroy(b.gameObject);
            Live.Clear();
            Events.Clear();
            GUI.Clicked = null;
            GUI.Typed.Clear();
            GUI.Shown.Clear();
        }
    }

    public static class Time
    {
        public static float time;
        public static float unscaledTime;
        public static float deltaTime;
        public static int frameCount;
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static float Distance(Vector3 a, Vector3 b)
        {
            Vector3 d = a - b;
            return (float)Math.Sqrt(d.x * d.x + d.y * d.y + d.z * d.z);
        }
        public override string ToString() => "(" + x + ", " + y + ", " + z + ")";
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public static Quaternion identity => new Quaternion { w = 1f };
    }

    public struct Matrix4x4
    {
        public Vector3 scale;
        public static Matrix4x4 Scale(Vector3 v) => new Matrix4x4 { scale = v };
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static float Min(float a, float b) => a < b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        /// <summary>
        /// This uses a fixed absolute tolerance of 1e-5, while Unity's tolerance grows with the
        /// size of the values. So 0 and 0.000001 count as equal here but not in Unity, and large
        /// values one float step apart can fail here.
        /// </summary>
        public static bool Approximately(float a, float b) => Math.Abs(a - b) < 1e-5f;
    }

    public static class Application
    {
        public static bool isBatchMode { get; set; }
    }

    public static class SystemInfo
    {
        /// <summary>
        /// This is a settable value that starts at Vulkan. Unity's is read-only and reports the
        /// device actually in use.
        /// </summary>
        public static Rendering.GraphicsDeviceType graphicsDeviceType { get; set; } = Rendering.GraphicsDeviceType.Vulkan;
    }

    public static class Screen
    {
        /// <summary>
        /// It stays at 1920 by 1080 unless set. Unity's Screen.width and height are read-only and
        /// follow the real window.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public enum TextureFormat { RGBA32 = 4 }

    public class Texture2D : Object
    {
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { }
        /// <summary>
        /// Pixels are ignored here, while a Unity texture stores them.
        /// </summary>
        public void SetPixel(int x, int y, Color color) { }
        public void Apply() { }
    }

    public class Sprite : Object { }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32, BackQuote = 96,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        KeypadEnter = 271, F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift = 304,
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null = 4, Vulkan = 21 }
}
