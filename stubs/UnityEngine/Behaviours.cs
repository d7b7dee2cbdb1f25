// Stand-in for Unity's MonoBehaviour, Time and player loop (UnityEngine.CoreModule). The host
// calls Engine.Frame() on its main loop; each frame runs the queued Invoke calls and steps the
// coroutines, as Unity does between frames.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Behaviour : Component
    {
    }

    public class MonoBehaviour : Behaviour
    {
        private sealed class Invocation
        {
            public string Method;
            public float At;
            public float Repeat;
        }

        private readonly List<Invocation> invocations = new List<Invocation>();
        private readonly List<IEnumerator> coroutines = new List<IEnumerator>();

        internal void Attach()
        {
            Engine.behaviours.Add(this);
            Call("Awake");
        }

        internal override void OnDestroyed()
        {
            Call("OnDestroy");
            Engine.behaviours.Remove(this);
            invocations.Clear();
            coroutines.Clear();
            base.OnDestroyed();
        }

        private void Call(string method)
        {
            MethodInfo m = GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                null, Type.EmptyTypes, null);
            m?.Invoke(this, null);
        }

        public void Invoke(string methodName, float time) =>
            invocations.Add(new Invocation { Method = methodName, At = Time.time + time, Repeat = -1f });

        public void InvokeRepeating(string methodName, float time, float repeatRate) =>
            invocations.Add(new Invocation { Method = methodName, At = Time.time + time, Repeat = repeatRate });

        public void CancelInvoke(string methodName) => invocations.RemoveAll(i => i.Method == methodName);

        public bool IsInvoking(string methodName) => invocations.Any(i => i.Method == methodName);

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // Runs to its first yield at once, as Unity does.
            if (routine.MoveNext()) coroutines.Add(routine);
            return new Coroutine();
        }

        internal void Step()
        {
            float now = Time.time;
            foreach (Invocation due in invocations.Where(i => i.At <= now).ToList())
            {
                if (!invocations.Contains(due)) continue;
                if (due.Repeat > 0f) due.At = now + due.Repeat;
                else invocations.Remove(due);
                Call(due.Method);
            }

            foreach (IEnumerator routine in coroutines.ToList())
            {
                if (!routine.MoveNext()) coroutines.Remove(routine);
            }
        }
    }

    public sealed class Coroutine
    {
    }

    public static class Time
    {
        private static readonly Stopwatch clock = Stopwatch.StartNew();

        public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;

        /// <summary>Game time; the stand-in's game never pauses, so it is real time too.</summary>
        public static float time => realtimeSinceStartup;
    }

    /// <summary>The player loop: what runs between two frames. Not a Unity API; the host calls it.</summary>
    public static class Engine
    {
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();

        /// <summary>Work other threads queued for the main loop.</summary>
        private static readonly Queue<Action> mainThread = new Queue<Action>();

        /// <summary>Called once a frame, after the behaviours, by whoever owns the frame (the game's stand-in).</summary>
        public static event Action Updating;

        public static void RunOnMainThread(Action action)
        {
            lock (mainThread) mainThread.Enqueue(action);
        }

        public static void Frame()
        {
            while (true)
            {
                Action next;
                lock (mainThread)
                {
                    if (mainThread.Count == 0) break;
                    next = mainThread.Dequeue();
                }
                next();
            }

            foreach (MonoBehaviour behaviour in behaviours.ToList())
            {
                if (!behaviour.destroyed) behaviour.Step();
            }

            Updating?.Invoke();
        }

        /// <summary>Lets frames run for the given real time.</summary>
        public static void Run(float seconds)
        {
            float until = Time.realtimeSinceStartup + seconds;
            do
            {
                Frame();
                System.Threading.Thread.Sleep(10);
            } while (Time.realtimeSinceStartup < until);
        }
    }
}
