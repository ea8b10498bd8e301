/*
 * Stand-in for UnityEngine: the few engine types that the plugin and the game stand-in use, and
 * one engine step that the host calls each frame. It is not the engine: no rendering, physics or
 * scenes, only game objects with components, Awake/Update/OnDestroy, coroutines and the clock.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name;

        // Destroying a game object ends its components' frames and coroutines.
        public static void Destroy(Object obj)
        {
            if (obj is GameObject go)
                foreach (Component c in go.m_components.ToArray())
                {
                    Engine.s_live.Remove(c);
                    Engine.Call(c, "OnDestroy");
                }
        }
    }

    public class GameObject : Object
    {
        public readonly Transform transform = new Transform();
        internal readonly List<Component> m_components = new List<Component>();

        public GameObject(string name) { this.name = name; }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        // As in Unity, the component's Awake runs before AddComponent returns.
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            m_components.Add(component);
            Engine.s_live.Add(component);
            Engine.Call(component, "Awake");
            return component;
        }

        public T GetComponent<T>() where T : class
        {
            foreach (Component c in m_components)
                if (c is T t) return t;
            return null;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
    }

    public class MonoBehaviour : Component
    {
        // A started coroutine runs to its first yield at once, as in Unity.
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var co = new Coroutine { m_owner = this, m_routine = routine };
            Engine.Resume(co);
            return co;
        }
    }

    public sealed class Coroutine
    {
        internal MonoBehaviour m_owner;
        internal IEnumerator m_routine;
        internal float m_resumeAt;
    }

    public sealed class WaitForSeconds
    {
        internal readonly float m_seconds;
        public WaitForSeconds(float seconds) { m_seconds = seconds; }
    }

    public class Transform
    {
        public Vector3 position;
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public float sqrMagnitude => x * x + y * y + z * z;
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => a > b ? a : b;
        public static float Min(float a, float b) => a < b ? a : b;
        public static float Abs(float f) => Math.Abs(f);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
    }

    /// <summary>
    /// The stand-in's frame loop: the host calls Step once a frame. It advances the clock by dt,
    /// runs Update on every live component, then resumes each coroutine whose wait has passed.
    /// </summary>
    public static class Engine
    {
        internal static readonly List<Component> s_live = new List<Component>();
        private static readonly List<Coroutine> s_waiting = new List<Coroutine>();

        public static void Step(float dt)
        {
            Time.deltaTime = dt;
            Time.time += dt;
            foreach (Component c in s_live.ToArray())
                if (s_live.Contains(c)) Call(c, "Update");
            foreach (Coroutine co in s_waiting.ToArray())
                if (co.m_resumeAt <= Time.time)
                {
                    s_waiting.Remove(co);
                    if (s_live.Contains(co.m_owner)) Resume(co);
                }
        }

        internal static void Resume(Coroutine co)
        {
            if (!co.m_routine.MoveNext()) return;
            co.m_resumeAt = co.m_routine.Current is WaitForSeconds w ? Time.time + w.m_seconds : Time.time;
            s_waiting.Add(co);
        }

        // Unity finds Awake, Update and OnDestroy by name, whatever their access.
        internal static void Call(Component c, string method)
        {
            for (Type t = c.GetType(); t != null; t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public |
                    BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) { m.Invoke(c, null); return; }
            }
        }
    }
}

namespace UnityEngine.UI
{
    public class Text
    {
        public string text { get; set; }
    }
}
