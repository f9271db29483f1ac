// Stand-in for the Unity engine: not the engine, only the part of its surface that the launcher's
// scripts, the example and the tests call. EngineHost plays the player loop: the program that hosts
// the scripts calls RunFrame once a frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        /// <summary>There are no scenes to load here, so every object already outlives them.</summary>
        public static void DontDestroyOnLoad(Object target)
        {
        }
    }

    public class GameObject : Object
    {
        public string name;
        internal readonly List<MonoBehaviour> components = new List<MonoBehaviour>();

        public GameObject(string name)
        {
            this.name = name;
            EngineHost.gameObjects.Add(this);
        }

        /// <summary>Awake runs at once; Start runs before the component's first Update.</summary>
        public T AddComponent<T>() where T : MonoBehaviour, new()
        {
            T component = new T();
            component.gameObject = this;
            components.Add(component);
            component.SendMessage("Awake");
            return component;
        }
    }

    public class MonoBehaviour : Object
    {
        public GameObject gameObject { get; internal set; }
        internal bool started;

        /// <summary>Runs the routine to its first yield; the host resumes it every frame after Update.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine(routine);
            coroutine.Step();
            EngineHost.coroutines.Add(coroutine);
            return coroutine;
        }

        /// <summary>Calls the engine message of that name, public or not, when the script has one.</summary>
        internal object SendMessage(string message)
        {
            MethodInfo method = GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes);
            return method == null ? null : method.Invoke(this, null);
        }
    }

    public class YieldInstruction
    {
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    /// <summary>Holds its coroutine for as long as keepWaiting is true, checked once a frame.</summary>
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }

        public object Current
        {
            get { return null; }
        }

        public bool MoveNext()
        {
            return keepWaiting;
        }

        public void Reset()
        {
        }
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        private readonly Func<bool> predicate;

        public WaitWhile(Func<bool> predicate)
        {
            this.predicate = predicate;
        }

        public override bool keepWaiting
        {
            get { return predicate(); }
        }
    }

    public sealed class Coroutine : YieldInstruction
    {
        private readonly IEnumerator routine;
        private Coroutine nested;
        private Func<bool> holding;
        internal bool done;

        internal Coroutine(IEnumerator routine)
        {
            this.routine = routine;
        }

        /// <summary>Resumes the routine when what it last yielded lets it go, up to its next yield.</summary>
        internal void Step()
        {
            if (nested != null)
            {
                nested.Step();
                if (!nested.done)
                    return;
                nested = null;
            }
            else if (holding != null && holding())
            {
                return;
            }
            holding = null;

            if (!routine.MoveNext())
            {
                done = true;
                return;
            }

            object current = routine.Current;
            if (current is WaitForSeconds wait)
            {
                float until = Time.time + wait.seconds;
                holding = () => Time.time < until;
            }
            else if (current is Coroutine other)
            {
                holding = () => !other.done;
            }
            else if (current is IEnumerator inner)
            {
                nested = new Coroutine(inner);
                nested.Step();
            }
        }
    }

    public static class Time
    {
        private static readonly Stopwatch clock = Stopwatch.StartNew();

        public static float deltaTime { get; internal set; }

        /// <summary>Game time: the sum of every frame's deltaTime.</summary>
        public static float time { get; internal set; }

        public static float realtimeSinceStartup
        {
            get { return (float)clock.Elapsed.TotalSeconds; }
        }
    }

    public static class Mathf
    {
        public static float Round(float f)
        {
            return (float)Math.Round(f);
        }
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine(message);
        }

        public static void LogError(object message)
        {
            Console.Error.WriteLine(message);
        }
    }

    public struct Vector3
    {
        public static Vector3 zero
        {
            get { return new Vector3(); }
        }
    }

    public static class Application
    {
        public static bool runInBackground;
        internal static bool quitting;

        /// <summary>The player shuts down at the end of the current frame.</summary>
        public static void Quit()
        {
            quitting = true;
        }
    }

    /// <summary>
    /// The player loop. Each frame: Start for components that have not started, every Update, then
    /// the coroutines that were running when the frame began. A frame in which Application.Quit was
    /// called ends with every live object taken down (OnDisable, then OnDestroy).
    /// </summary>
    public static class EngineHost
    {
        internal static readonly List<GameObject> gameObjects = new List<GameObject>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();

        /// <summary>Runs one frame; returns false once the frame has ended with a quit.</summary>
        public static bool RunFrame(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            List<Coroutine> resumed = new List<Coroutine>(coroutines);

            foreach (MonoBehaviour component in LiveComponents())
            {
                if (!component.started)
                {
                    component.started = true;
                    if (component.SendMessage("Start") is IEnumerator routine)
                        component.StartCoroutine(routine);
                }
            }
            foreach (MonoBehaviour component in LiveComponents())
            {
                if (component.started)
                    component.SendMessage("Update");
            }
            foreach (Coroutine coroutine in resumed)
            {
                if (!coroutine.done)
                    coroutine.Step();
            }
            coroutines.RemoveAll(coroutine => coroutine.done);

            if (!Application.quitting)
                return true;
            Application.quitting = false;
            foreach (MonoBehaviour component in LiveComponents())
            {
                component.SendMessage("OnDisable");
                component.SendMessage("OnDestroy");
            }
            gameObjects.Clear();
            coroutines.Clear();
            return false;
        }

        private static List<MonoBehaviour> LiveComponents()
        {
            List<MonoBehaviour> components = new List<MonoBehaviour>();
            foreach (GameObject gameObject in gameObjects.ToArray())
                components.AddRange(gameObject.components);
            return components;
        }

    }
}
