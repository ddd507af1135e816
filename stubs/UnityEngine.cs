// Stand-in for Unity's engine (UnityEngine.dll): live objects kept in memory and found by type,
// game objects that drive their components by name, real unscaled time and materials that hold
// their float properties. Nothing is rendered.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<Object> Live = new List<Object>();
        private static int lastInstanceId;
        private readonly int instanceId = ++lastInstanceId;

        public string name { get; set; }

        public Object()
        {
            Live.Add(this);
        }

        public int GetInstanceID() => instanceId;

        // There are no scenes here to unload, so every object already outlives a scene load.
        public static void DontDestroyOnLoad(Object target) { }
    }

    public class Component : Object { }

    public class MonoBehaviour : Component { }

    public class ScriptableObject : Object { }

    public class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T();
            components.Add(component);
            Call(component, "Awake");
            return component;
        }

        // Calls the named method, private or not, on each component, as the engine calls Start and Update.
        public void SendMessage(string methodName)
        {
            foreach (var component in components) Call(component, methodName);
        }

        private static void Call(Component component, string methodName)
        {
            var method = component.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            method?.Invoke(component, null);
        }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
    }

    public static class Time
    {
        private static readonly Stopwatch clock = Stopwatch.StartNew();

        public static float unscaledTime => (float)clock.Elapsed.TotalSeconds;
    }

    public static class Mathf
    {
        public static float Abs(float f) => Math.Abs(f);
        public static float Clamp(float value, float min, float max) => Math.Clamp(value, min, max);
    }

    public class Shader : Object { }

    public class Material : Object
    {
        private readonly Dictionary<string, float> floats;

        public Shader shader { get; set; }

        public Material(Shader shader)
        {
            this.shader = shader;
            floats = new Dictionary<string, float>();
        }

        public Material(Material source)
        {
            shader = source.shader;
            floats = new Dictionary<string, float>(source.floats);
        }

        public bool HasProperty(string name) => floats.ContainsKey(name);
        public float GetFloat(string name) => floats.TryGetValue(name, out var value) ? value : 0f;
        public void SetFloat(string name, float value) => floats[name] = value;
    }
}

namespace UnityEngine.TextCore
{
    public struct FaceInfo
    {
        public float pointSize, scale, lineHeight, ascentLine, capLine, meanLine, descentLine;
    }
}

namespace UnityEngine.TextCore.LowLevel
{
    public enum GlyphRenderMode { SDFAA }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        // What the graphic draws with; the graphics that draw define it.
        public virtual Material materialForRendering => null;
    }

    public class MaskableGraphic : Graphic { }
}
