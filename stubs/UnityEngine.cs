// Stand-in for the Unity engine: a plain host with only the members that the plug-in, the game's
// stand-in, the example and the tests use, and Engine.Step, which plays one frame as the engine does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        static int _lastId;
        readonly int _id = ++_lastId;

        public virtual string name { get; set; }

        public int GetInstanceID() => _id;
    }

    [Flags]
    public enum HideFlags
    {
        HideAndDontSave = 1,
    }

    public class GameObject : Object
    {
        public HideFlags hideFlags;
        public readonly Transform transform;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
        }

        /// <summary>Creates the component on this object and calls its Awake, as the engine does.</summary>
        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            if (component is Behaviour behaviour)
            {
                Engine.Behaviours.Add(behaviour);
            }
            Engine.Call(component, "Awake");
            return component;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
    }

    public class Transform : Component
    {
        public Transform parent;
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>Runs the routine to its first yield now; Engine.Step resumes it.</summary>
        public void StartCoroutine(IEnumerator routine) => Engine.Resume(routine);
    }

    public class ScriptableObject : Object
    {
    }

    public class WaitForSeconds
    {
        internal readonly float Seconds;

        public WaitForSeconds(float seconds) => Seconds = seconds;
    }

    public static class Time
    {
        public static float realtimeSinceStartup => (float)Engine.Clock;
    }

    public static class Random
    {
        static readonly System.Random _random = new System.Random();

        public static int Range(int minInclusive, int maxExclusive) => _random.Next(minInclusive, maxExclusive);
    }

    /// <summary>The host's part of the engine: the clock, the behaviours and the waiting coroutines.</summary>
    public static class Engine
    {
        internal static readonly List<Behaviour> Behaviours = new List<Behaviour>();
        internal static double Clock;
        static readonly HashSet<Behaviour> _started = new HashSet<Behaviour>();
        static readonly List<(IEnumerator Routine, double At)> _waiting = new List<(IEnumerator, double)>();

        /// <summary>
        /// Plays one frame of the given length: Start once and Update on each enabled behaviour,
        /// then the coroutines whose wait has run out, then the rebuild of each enabled text.
        /// </summary>
        public static void Step(float seconds)
        {
            Clock += seconds;
            foreach (var behaviour in Behaviours.ToArray())
            {
                if (behaviour.enabled)
                {
                    if (_started.Add(behaviour))
                    {
                        Call(behaviour, "Start");
                    }
                    Call(behaviour, "Update");
                }
            }

            var due = _waiting.FindAll(w => w.At <= Clock);
            _waiting.RemoveAll(w => w.At <= Clock);
            foreach (var w in due)
            {
                Resume(w.Routine);
            }

            foreach (var behaviour in Behaviours.ToArray())
            {
                if (behaviour.enabled)
                {
                    Call(behaviour, "Rebuild");
                }
            }
        }

        internal static void Resume(IEnumerator routine)
        {
            if (routine.MoveNext())
            {
                _waiting.Add((routine, Clock + (routine.Current is WaitForSeconds wait ? wait.Seconds : 0)));
            }
        }

        /// <summary>Calls the component's own method of that name, private too; an exception is logged.</summary>
        internal static void Call(Component target, string method)
        {
            var info = target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes);
            try
            {
                info?.Invoke(target, null);
            }
            catch (TargetInvocationException ex)
            {
                Console.WriteLine($"[Error  :Engine] {ex.InnerException}");
            }
        }
    }
}
