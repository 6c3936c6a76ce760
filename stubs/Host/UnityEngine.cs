// Stand-in for the Unity engine: only the members that the plugin and the example host use. The
// engine is not to be had here; this one creates components and sends them the engine's messages.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags
    {
        None,
        HideAndDontSave
    }

    public class Object
    {
        public HideFlags hideFlags { get; set; }

        // Destroying a GameObject tells each component through OnDestroy and detaches it, so it
        // gets no further messages.
        public static void Destroy(Object obj)
        {
            var go = (GameObject)obj;
            go.SendMessage("OnDestroy");
            go.components.Clear();
        }
    }

    public class MonoBehaviour : Object
    {
        public GameObject gameObject { get; internal set; }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<MonoBehaviour> components = new List<MonoBehaviour>();

        public T AddComponent<T>() where T : MonoBehaviour, new()
        {
            var component = new T { gameObject = this };
            components.Add(component);
            Call(component, "Awake");
            return component;
        }

        // Calls the named method on each component that has one, private ones included, as the
        // engine does for Awake, Update and OnDestroy.
        public void SendMessage(string methodName)
        {
            foreach (var component in components.ToArray()) Call(component, methodName);
        }

        private static void Call(MonoBehaviour component, string methodName)
        {
            var m = component.GetType().GetMethod(methodName,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (m != null) m.Invoke(component, null);
        }
    }

    public static class Time
    {
        // Read once: the game's start does not change, and unscaledTime is read every frame.
        private static readonly DateTime started = Process.GetCurrentProcess().StartTime;

        // Seconds since the game started, unaffected by time scaling.
        public static float unscaledTime
        {
            get { return (float)(DateTime.Now - started).TotalSeconds; }
        }
    }
}
