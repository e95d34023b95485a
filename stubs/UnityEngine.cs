// Stand-in for the game engine (namespaces UnityEngine, UnityEngine.SceneManagement). It is not the engine: it holds only
// what the plug-in and the game stand-in call, with a player loop, keys, clicks and a recorded GUI that a host drives.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int lastId;
        private readonly int id = --lastId;
        public int GetInstanceID() { return id; }

        public static void Destroy(Object obj)
        {
            // Destroys at once, and a destroyed GameObject goes on existing with no components;
            // Unity delays destruction until after the current frame's Update loop and removes the
            // GameObject itself.
            if (obj is GameObject gameObject) { foreach (var component in gameObject.components.ToArray()) Destroy(component); return; }
            var c = (Component)obj; c.gameObject.components.Remove(c);
            if (c is MonoBehaviour b && Engine.live.Remove(b)) { b.Call("OnDisable"); b.Call("OnDestroy"); }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
        public T GetComponentInParent<T>()
        {
            for (var o = gameObject; o != null; o = o.parent) { var c = o.GetComponent<T>(); if (c != null) return c; }
            return default;
        }
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour
    {
        // The engine finds these messages by name, private ones included.
        internal void Call(string message)
        {
            GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(this, BindingFlags.DoNotWrapExceptions, null, null, null);
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public GameObject parent;
        public T GetComponent<T>() { return components.OfType<T>().FirstOrDefault(); }
        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { gameObject = this }; components.Add(c);
            // Awake runs at once as in Unity, but nothing here ever calls OnEnable or Start, which
            // Unity calls on enabling and before the first Update.
            if (c is MonoBehaviour b) { Engine.live.Add(b); b.Call("Awake"); }
            return c;
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrderAttribute : Attribute
    {
        public DefaultExecutionOrderAttribute(int order) { this.order = order; }
        public int order { get; }
    }

    /// <summary>The player loop, driven by the host: one RunFrame is one engine frame.</summary>
    public static class Engine
    {
        internal static readonly List<MonoBehaviour> live = new List<MonoBehaviour>();

        public static void RunFrame(float seconds)
        {
            Time.unscaledTime += seconds;
            Input.BeginFrame(); GUI.BeginFrame();
            var order = live.OrderBy(b => b.GetType().GetCustomAttribute<DefaultExecutionOrderAttribute>()?.order ?? 0).ToList();
            foreach (var message in new[] { "Update", "LateUpdate", "OnGUI" })
                foreach (var b in order) if (live.Contains(b)) b.Call(message);
        }
    }

    public static class Time { public static float unscaledTime { get; internal set; } }

    public enum KeyCode { None, Escape, F6 }

    public static class Input
    {
        private static readonly HashSet<KeyCode> pressed = new HashSet<KeyCode>(), down = new HashSet<KeyCode>();
        /// <summary>Host: the key goes down in the next frame.</summary>
        public static void Press(KeyCode key) { pressed.Add(key); }
        public static bool GetKeyDown(KeyCode key) { return down.Contains(key); }
        internal static void BeginFrame() { down.Clear(); down.UnionWith(pressed); pressed.Clear(); }
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1920 by 1080, where Unity reports the real window size.
        /// </summary>
        public static int width { get { return 1920; } }
        public static int height { get { return 1080; } }
    }

    public static class Mathf
    {
        public static int Clamp(int value, int min, int max) { return value < min ? min : value > max ? max : value; }
        public static int Min(int a, int b) { return a < b ? a : b; }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public struct Vector3 { public float x, y, z; }

    public static class GUI
    {
        public static bool enabled { get; set; } = true;
        public static int depth { get; set; }
        /// <summary>Host: what the last frame's OnGUI drew.</summary>
        public static readonly List<(string Kind, Rect Rect, string Text, bool Enabled)> Drawn = new List<(string, Rect, string, bool)>();
        private static (float X, float Y)? pendingClick, click;

        /// <summary>Host: a click at this point in the next frame.</summary>
        public static void Click(float x, float y) { pendingClick = (x, y); }
        internal static void BeginFrame() { Drawn.Clear(); click = pendingClick; pendingClick = null; }

        public static void Box(Rect position, string text) { Drawn.Add(("Box", position, text, enabled)); }
        public static void Label(Rect position, string text) { Drawn.Add(("Label", position, text, enabled)); }
        public static bool Button(Rect position, string text)
        {
            Drawn.Add(("Button", position, text, enabled));
            return enabled && click is { } c && c.X >= position.x && c.X < position.x + position.width && c.Y >= position.y && c.Y < position.y + position.height;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public int handle { get; internal set; }
        public string name { get; internal set; }
    }

    public enum LoadSceneMode { Single, Additive }

    public static class SceneManager
    {
        private static Scene active;
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static Scene GetActiveScene() { return active; }
        public static void LoadScene(string sceneName)
        {
            // The new scene is active and sceneLoaded has fired before LoadScene returns; Unity
            // finishes a LoadScene only in the next frame.
            active = new Scene { handle = active.handle + 1, name = sceneName };
            sceneLoaded?.Invoke(active, LoadSceneMode.Single);
        }
    }
}
