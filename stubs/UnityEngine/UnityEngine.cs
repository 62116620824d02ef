// Stand-in for the Unity engine (UnityEngine.dll), written from the calls of the add-on, the start
// and the tests. Objects live in memory, scenes are numbered, and GUI draws nothing: it keeps the
// text and screen rectangle of each label and button. EngineHost is the host's side: it runs frames.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<Object> Live = new List<Object>();
        private bool destroyed;

        public Object() { Live.Add(this); }

        public virtual string name { get; set; }

        public static implicit operator bool(Object o) { return o != null && !o.destroyed; }

        /// <summary>Destroys at once; a GameObject takes its components and children with it.</summary>
        public static void Destroy(Object o)
        {
            // Unity's Destroy waits until after the current Update loop, but here the object is
            // gone, and OnDestroy has run, before Destroy returns.
            if (!o) return;
            o.destroyed = true;
            Live.Remove(o);
            var go = o as GameObject;
            if (go != null)
            {
                foreach (Component c in go.components.ToArray()) Destroy(c);
                foreach (GameObject child in go.transform.children) Destroy(child);
            }
            if (o is MonoBehaviour) EngineHost.Call(o, "OnDestroy", null);
        }

        public static void DontDestroyOnLoad(Object o)
        {
            var c = o as Component;
            ((GameObject)(c != null ? c.gameObject : o)).kept = true;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool kept;
        public readonly Transform transform;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform(this);
            scene = SceneManager.GetActiveScene();
            activeSelf = true;
        }

        public bool activeSelf { get; private set; }
        public Scene scene { get; private set; }
        /// <summary>
        /// Only the flag changes here; Unity's SetActive also sends OnEnable or OnDisable to the
        /// object's behaviours.
        /// </summary>
        public void SetActive(bool value) { activeSelf = value; }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        /// <summary>Runs the new component's Awake before returning, as Unity does.</summary>
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type);
            c.gameObject = this;
            components.Add(c);
            // Awake is the only message sent here. Unlike Unity, nothing ever sends Start or
            // OnEnable, so Start runs only when code sends it by name.
            EngineHost.Call(c, "Awake", null);
            return c;
        }

        public T GetComponent<T>() { return GetComponents<T>().FirstOrDefault(); }
        public T[] GetComponents<T>() { return components.OfType<T>().ToArray(); }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !activeSelf) return new T[0];
            return GetComponents<T>().Concat(transform.children.SelectMany(c => c.GetComponentsInChildren<T>(includeInactive))).ToArray();
        }

        public void SendMessage(string methodName, object value = null)
        {
            // Unity skips inactive objects and reports a message that has no receiver. This stub
            // also sends to inactive objects and does nothing where no component has the method.
            foreach (Component c in components.ToArray()) EngineHost.Call(c, methodName, value);
        }
    }

    public sealed class Transform
    {
        internal readonly List<GameObject> children = new List<GameObject>();
        private readonly GameObject owner;
        internal Transform(GameObject owner) { this.owner = owner; }
        /// <summary>
        /// The object joins the new parent without leaving an earlier one, unlike Unity, which
        /// moves it.
        /// </summary>
        public void SetParent(Transform parent) { parent.children.Add(owner); }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }
        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
        public T[] GetComponents<T>() { return gameObject.GetComponents<T>(); }
    }

    public class Behaviour : Component { public bool enabled = true; }
    public class MonoBehaviour : Behaviour { }

    public static class Resources
    {
        /// <summary>Every live object of the type, active or not.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object { return Object.Live.OfType<T>().ToArray(); }
    }

    public static class Time
    {
        private static readonly Stopwatch clock = Stopwatch.StartNew();
        /// <summary>
        /// This counts from when the class is set up, not from the start of the game as in Unity.
        /// </summary>
        public static float realtimeSinceStartup { get { return (float)clock.Elapsed.TotalSeconds; } }
    }

    public enum KeyCode { None = 0, Escape = 27, F6 = 287 }
    public static class Input { public static bool GetKeyDown(KeyCode key) { return key != KeyCode.None && key == EngineHost.key; } }
    public enum CursorLockMode { None, Locked }
    public static class Cursor { public static bool visible = true; public static CursorLockMode lockState; }
    /// <summary>
    /// The size is fixed here, whereas Unity reports the real window size.
    /// </summary>
    public static class Screen { public static readonly int width = 1920, height = 1080; }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero { get { return new Vector2(); } }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    }

    public struct Quaternion { public static Quaternion identity { get { return new Quaternion(); } } }

    /// <summary>Translation and scale only, all that GUI.matrix is given.</summary>
    public struct Matrix4x4
    {
        public float m00, m11, m03, m13;
        public static Matrix4x4 identity { get { return new Matrix4x4 { m00 = 1, m11 = 1 }; } }
        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s) { return new Matrix4x4 { m00 = s.x, m11 = s.y, m03 = pos.x, m13 = pos.y }; }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white { get { return new Color(1f, 1f, 1f); } }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public bool Contains(Vector2 p) { return p.x >= x && p.x < x + width && p.y >= y && p.y < y + height; }
        public override string ToString() { return string.Format("({0:0} {1:0} {2:0} {3:0})", x, y, width, height); }
    }

    public static class Mathf
    {
        public static float Min(float a, float b) { return Math.Min(a, b); }
        public static float Max(float a, float b) { return Math.Max(a, b); }
        public static float Round(float f) { return (float)Math.Round(f); }
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point }
    public enum TextureWrapMode { Clamp = 1 }

    public class Texture : Object
    {
        public int width, height;
        public FilterMode filterMode;
        public TextureWrapMode wrapMode;
    }

    public sealed class Texture2D : Texture
    {
        public static readonly Texture2D whiteTexture = new Texture2D(4, 4, TextureFormat.RGBA32, false);
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.width = width; this.height = height; }

        /// <summary>Takes PNG data only, its size read from the header.</summary>
        public bool LoadImage(byte[] data)
        {
            byte[] signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
            // Unity also takes JPG data and reads the pixels, but this stub takes only the size.
            if (data.Length < 24 || !data.Take(8).SequenceEqual(signature)) return false;
            width = data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19];
            height = data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23];
            return true;
        }
    }

    public enum FontStyle { Normal, Bold }
    public enum TextAnchor { MiddleLeft = 3, MiddleCenter = 4 }
    public enum TextClipping { Overflow, Clip }
    public enum ScaleMode { ScaleToFit = 2 }
    public sealed class GUIStyleState { public Color textColor; }
    public sealed class GUISkin { public GUIStyle label = new GUIStyle(); }
    public sealed class GUIContent { public static readonly GUIContent none = new GUIContent(); public string text = ""; }

    public sealed class GUIStyle
    {
        public static readonly GUIStyle none = new GUIStyle();
        public GUIStyleState normal = new GUIStyleState();
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public TextClipping clipping;
        public bool wordWrap;

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            clipping = other.clipping; wordWrap = other.wordWrap; normal.textColor = other.normal.textColor;
        }
    }

    /// <summary>The mouse stays where the host last clicked; clicked holds for that frame only.</summary>
    public sealed class Event
    {
        public static readonly Event current = new Event();
        internal Vector2 screenPosition = new Vector2(-1f, -1f);
        internal bool clicked;
        /// <summary>In the drawing code's coordinates: GUI.matrix and open scroll views undone.</summary>
        public Vector2 mousePosition
        {
            get { Vector2 o = GUI.Offset(); return new Vector2((screenPosition.x - GUI.matrix.m03) / GUI.matrix.m00 - o.x, (screenPosition.y - GUI.matrix.m13) / GUI.matrix.m11 - o.y); }
        }
    }

    public static class GUI
    {
        public static GUISkin skin = new GUISkin();
        public static Color color = Color.white;
        public static int depth;
        public static Matrix4x4 matrix = Matrix4x4.identity;
        /// <summary>Offset of each open scroll view's content, added up.</summary>
        private static readonly Stack<Vector2> scrolls = new Stack<Vector2>();

        internal static Vector2 Offset() { return scrolls.Count > 0 ? scrolls.Peek() : Vector2.zero; }

        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) { }

        public static void Label(Rect position, string text, GUIStyle style)
        {
            Vector2 o = Offset();
            EngineHost.Drawn.Add(new KeyValuePair<string, Rect>(text, new Rect((position.x + o.x) * matrix.m00 + matrix.m03, (position.y + o.y) * matrix.m11 + matrix.m13, position.width * matrix.m00, position.height * matrix.m11)));
        }

        public static bool Button(Rect position, string text, GUIStyle style)
        {
            Label(position, text, style);
            return Event.current.clicked && position.Contains(Event.current.mousePosition);
        }

        public static bool Button(Rect position, GUIContent content, GUIStyle style) { return Button(position, content.text, style); }

        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect)
        {
            Vector2 o = Offset();
            scrolls.Push(new Vector2(o.x + position.x - scrollPosition.x, o.y + position.y - scrollPosition.y));
            return scrollPosition;
        }

        public static void EndScrollView() { scrolls.Pop(); }
    }

    /// <summary>The host's side of the engine: the frame loop and what the GUI drew in it.</summary>
    public static class EngineHost
    {
        internal static KeyCode key;
        /// <summary>Text and screen rectangle of each label and button drawn in the last frame.</summary>
        public static readonly List<KeyValuePair<string, Rect>> Drawn = new List<KeyValuePair<string, Rect>>();

        /// <summary>Sends Update, then OnGUI, to each enabled MonoBehaviour of an active object,
        /// with the key down and the click (screen coordinates) given for this frame.</summary>
        public static void Frame(KeyCode pressed = KeyCode.None, Vector2? click = null)
        {
            key = pressed;
            Event.current.clicked = click.HasValue;
            if (click.HasValue) Event.current.screenPosition = click.Value;
            Send("Update");
            Drawn.Clear();
            Send("OnGUI");
            key = KeyCode.None;
            Event.current.clicked = false;
        }

        private static void Send(string method)
        {
            // Only activeSelf is checked, so a behaviour under an inactive parent still runs;
            // Unity checks the whole hierarchy.
            foreach (MonoBehaviour b in Object.Live.OfType<MonoBehaviour>().ToArray())
                if (b && b.enabled && b.gameObject.activeSelf) Call(b, method, null);
        }

        /// <summary>Calls the named method where the object has one; a returned IEnumerator runs
        /// to its end as a coroutine.</summary>
        internal static void Call(object target, string method, object value)
        {
            MethodInfo m = target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (m == null) return;
            var routine = m.Invoke(target, value == null ? null : new[] { value }) as IEnumerator;
            while (routine != null && routine.MoveNext()) { }
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal int handle;
        public bool IsValid() { return handle != 0; }
        public bool isLoaded { get { return handle == SceneManager.GetActiveScene().handle; } }
        public override int GetHashCode() { return handle; }
    }

    public static class SceneManager
    {
        private static Scene active = new Scene { handle = 1 };
        public static Scene GetActiveScene() { return active; }

        /// <summary>Makes a new scene active and unloads the old one: its objects are destroyed,
        /// except those kept by DontDestroyOnLoad.</summary>
        public static void LoadScene(string sceneName)
        {
            // The scene name is ignored and the switch happens at once, whereas Unity's LoadScene
            // finishes loading in the next frame.
            int old = active.handle;
            active = new Scene { handle = old + 1 };
            foreach (GameObject go in Object.Live.OfType<GameObject>().ToArray())
                if (go.scene.handle == old && !go.kept) Object.Destroy(go);
        }
    }
}
