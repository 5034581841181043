// Stand-in for the Unity engine: objects, components and the frame loop, as far as the plug-in
// and the game stand-in use them. No scenes, rendering or physics.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags
    {
        None = 0,
        HideAndDontSave = 61
    }

    /// <summary>
    /// The base of everything the engine holds.
    /// </summary>
    public class Object
    {
        public HideFlags hideFlags { get; set; }

        /// <summary>
        /// Keeps the object through scene loads; there are no scene loads here, so every object stays.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
        }
    }

    /// <summary>
    /// A script on a GameObject; the engine calls its Awake when it is added and its Update each frame.
    /// </summary>
    public class MonoBehaviour : Object
    {
    }

    /// <summary>
    /// A named object that holds components.
    /// </summary>
    public class GameObject : Object
    {
        public GameObject(string name)
        {
        }

        public T AddComponent<T>() where T : MonoBehaviour
        {
            return (T)AddComponent(typeof(T));
        }

        public MonoBehaviour AddComponent(Type componentType)
        {
            var component = (MonoBehaviour)Activator.CreateInstance(componentType, true);
            Engine.Components.Add(component);
            Engine.Call(component, "Awake");
            return component;
        }
    }

    /// <summary>
    /// The time since the engine started.
    /// </summary>
    public static class Time
    {
        private static readonly Stopwatch clock = Stopwatch.StartNew();

        public static float realtimeSinceStartup
        {
            get { return (float)clock.Elapsed.TotalSeconds; }
        }
    }

    /// <summary>
    /// Host part: the live components and the frame loop.
    /// </summary>
    public static class Engine
    {
        public static readonly List<MonoBehaviour> Components = new List<MonoBehaviour>();

        /// <summary>
        /// Runs one frame: calls Update on each live component that has one.
        /// </summary>
        public static void RunFrame()
        {
            foreach (MonoBehaviour component in Components.ToArray())
            {
                Call(component, "Update");
            }
        }

        internal static void Call(MonoBehaviour component, string message)
        {
            MethodInfo method = component.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (method != null)
            {
                method.Invoke(component, null);
            }
        }
    }
}
