// Stand-in for UnityEngine: a plain list of GameObjects as the scene, and one call,
// PlayerLoop.Step, with which the host runs a frame. Not the engine.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name { get; set; }

        /// <summary>
        /// Only a null reference gives false here, whereas in Unity an object that has been
        /// destroyed also tests false.
        /// </summary>
        public static implicit operator bool(Object o) => !ReferenceEquals(o, null);

        public static Object[] FindObjectsOfType(Type type) =>
            GameObject.scene.SelectMany(g => g.components).Where(type.IsInstanceOfType).ToArray();

        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType(typeof(T)).Cast<T>().ToArray();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour { }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> scene = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            scene.Add(this);
        }

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T { gameObject = this };
            components.Add(component);
            SendMessage(component, "Awake");
            return component;
        }

        public T GetComponent<T>() => GetComponents<T>().FirstOrDefault();

        public T[] GetComponents<T>() => components.OfType<T>().ToArray();

        internal static void SendMessage(Component component, string method) =>
            component.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(component, null);
    }

    public static class Time
    {
        public static float unscaledDeltaTime;
        public static float fixedDeltaTime = 0.02f;
    }

    public static class Mathf
    {
        public static float Pow(float f, float p) => (float)Math.Pow(f, p);
    }

    public static class Random
    {
        private static System.Random _random = new System.Random();

        public static void InitState(int seed) => _random = new System.Random(seed);

        public static float value => (float)_random.NextDouble();

        public static int Range(int minInclusive, int maxExclusive) => _random.Next(minInclusive, maxExclusive);
    }

    public static class PlayerLoop
    {
        // One frame of dt seconds: FixedUpdate, then Update, on every MonoBehaviour in the scene.
        public static void Step(float dt)
        {
            // Each step runs FixedUpdate exactly once and sets the fixed step to the frame's dt.
            // Unity instead keeps fixedDeltaTime at its set value and runs FixedUpdate zero or
            // more times per frame.
            Time.unscaledDeltaTime = Time.fixedDeltaTime = dt;
            foreach (string method in new[] { "FixedUpdate", "Update" })
                foreach (MonoBehaviour behaviour in Object.FindObjectsOfType<MonoBehaviour>())
                    GameObject.SendMessage(behaviour, method);
        }
    }
}
