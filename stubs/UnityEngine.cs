// Stand-in for the Unity engine, which only the game install ships. It holds just the members that the
// plugin, its start program and its tests call: live objects and their components, scene loads, the
// clocks and the math types, and EngineHost, the host's side that loads scenes and runs frames.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None, HideAndDontSave }

    public enum FindObjectsSortMode { None }

    public class Object
    {
        private static int _nextId;
        // Components of every object that is not destroyed, in the order they were added.
        internal static readonly List<Component> Live = new List<Component>();
        private readonly int _id = ++_nextId;

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => _id;

        public static void DontDestroyOnLoad(Object target) =>
            (target as GameObject ?? ((Component)target).gameObject).KeptOnLoad = true;

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object =>
            Live.OfType<T>().ToArray();
    }

    public sealed class GameObject : Object
    {
        internal bool KeptOnLoad;

        public GameObject(string name)
        {
            this.name = name;
        }

        public string name { get; }
        public Transform transform { get; } = new Transform();

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            Live.Add(component);
            // As in the engine, Awake runs while the component is added.
            EngineHost.Call(component, "Awake");
            return component;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
    }

    public class MonoBehaviour : Component
    {
    }

    public class Collider : Component
    {
        public Bounds bounds;
    }

    public sealed class Transform
    {
        public Vector3 position;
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
    }

    /// <summary>An axis-aligned box given by its center and its half size on each axis.</summary>
    public struct Bounds
    {
        public Vector3 center, extents;

        public Bounds(Vector3 center, Vector3 size)
        {
            this.center = center;
            extents = new Vector3(size.x / 2f, size.y / 2f, size.z / 2f);
        }

        /// <summary>Grows the size on every axis by amount, half on each side.</summary>
        public void Expand(float amount)
        {
            extents = new Vector3(extents.x + amount / 2f, extents.y + amount / 2f, extents.z + amount / 2f);
        }

        public bool Contains(Vector3 point) =>
            Math.Abs(point.x - center.x) <= extents.x &&
            Math.Abs(point.y - center.y) <= extents.y &&
            Math.Abs(point.z - center.z) <= extents.z;
    }

    public static class Time
    {
        public static float realtimeSinceStartup { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    public static class Mathf
    {
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float Clamp(float value, float min, float max) => value < min ? min : (value > max ? max : value);
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static float Exp(float power) => (float)Math.Exp(power);
        public static float Max(float a, float b) => a > b ? a : b;
        public static int FloorToInt(float f) => (int)Math.Floor(f);
    }

    /// <summary>The host's side of the engine: what the game's player loop does.</summary>
    public static class EngineHost
    {
        /// <summary>Advances the clocks by deltaTime, then calls Update on every live behaviour that has one.</summary>
        public static void RunFrame(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.realtimeSinceStartup += deltaTime;
            foreach (var component in Object.Live.ToArray())
            {
                // A behaviour destroyed earlier in this frame gets no Update.
                if (Object.Live.Contains(component)) Call(component, "Update");
            }
        }

        /// <summary>Loads a scene: every object not kept by DontDestroyOnLoad is destroyed, then sceneLoaded is raised.</summary>
        public static void LoadScene(string sceneName)
        {
            Object.Live.RemoveAll(c => !c.gameObject.KeptOnLoad);
            SceneManagement.SceneManager.RaiseSceneLoaded(new SceneManagement.Scene { name = sceneName });
        }

        // The engine finds Awake and Update by name, whatever their access.
        internal static void Call(Component component, string message) =>
            component.GetType()
                .GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)
                ?.Invoke(component, BindingFlags.DoNotWrapExceptions, null, null, null);
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name;
    }

    public enum LoadSceneMode { Single }

    public static class SceneManager
    {
        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        internal static void RaiseSceneLoaded(Scene scene) => sceneLoaded?.Invoke(scene, LoadSceneMode.Single);
    }
}
