// Part of the Unity stand-in: the player loop that a Unity player runs a scene's behaviours in.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using UnityEngine.UI;

namespace UnityEngine
{
    /// <summary>A started routine; yielding it waits until it has ended.</summary>
    public sealed class Coroutine : YieldInstruction
    {
        readonly Stack<IEnumerator> routines = new Stack<IEnumerator>();
        object waitingFor;
        float resumeAt;
        bool resumeNow = true;
        internal bool done;

        internal Coroutine(IEnumerator routine)
        {
            routines.Push(routine);
        }

        /// <summary>Runs the routine on until it waits for something; false once it has ended.</summary>
        internal bool Resume()
        {
            while (routines.Count > 0)
            {
                if (!resumeNow && !Ready())
                {
                    return true;
                }
                IEnumerator top = routines.Peek();
                try
                {
                    if (!top.MoveNext())
                    {
                        routines.Pop();
                        resumeNow = true;
                        continue;
                    }
                }
                catch (Exception ex)
                {
                    Debug.LogException(ex);
                    break;
                }
                if (top.Current is IEnumerator nested)
                {
                    routines.Push(nested);
                    resumeNow = true;
                    continue;
                }
                waitingFor = top.Current;
                resumeNow = false;
                if (waitingFor is WaitForSeconds wait)
                {
                    // WaitForSeconds counts real time here; Unity's counts scaled game time, so it
                    // stretches or stops with Time.timeScale.
                    resumeAt = Time.realtimeSinceStartup + wait.seconds;
                }
                return true;
            }
            routines.Clear();
            done = true;
            return false;
        }

        bool Ready()
        {
            if (waitingFor is WaitForSeconds)
            {
                return Time.realtimeSinceStartup >= resumeAt;
            }
            if (waitingFor is Coroutine other)
            {
                return other.done;
            }
            if (waitingFor is AsyncOperation operation)
            {
                return operation.isDone;
            }
            return true; // anything else waits one frame
        }
    }

    /// <summary>The host's part: loads a scene's behaviours and runs frames until Application.Quit.</summary>
    public static class Player
    {
        static readonly List<MonoBehaviour> scene = new List<MonoBehaviour>();
        static readonly List<Coroutine> running = new List<Coroutine>();
        internal static volatile bool quitRequested;

        /// <summary>Awake on each behaviour, then Start on each, as Unity calls them.</summary>
        public static void Load(params MonoBehaviour[] behaviours)
        {
            scene.Clear();
            running.Clear();
            scene.AddRange(behaviours);
            foreach (MonoBehaviour behaviour in behaviours)
            {
                // OnEnable is never called here; Unity calls it on each enabled behaviour between
                // Awake and Start.
                Call(behaviour, "Awake");
            }
            foreach (MonoBehaviour behaviour in behaviours)
            {
                Call(behaviour, "Start");
            }
        }

        /// <summary>Runs frames, each followed by afterFrame, until Application.Quit is called.</summary>
        public static void Run(Action afterFrame)
        {
            while (!quitRequested)
            {
                Frame();
                if (afterFrame != null)
                {
                    afterFrame();
                }
                Thread.Sleep(20);
            }
            quitRequested = false;
        }

        /// <summary>One frame: the coroutines, OnGUI, and the mesh of each Image whose fill changed.</summary>
        public static void Frame()
        {
            foreach (Coroutine coroutine in running.ToArray())
            {
                if (!coroutine.Resume())
                {
                    running.Remove(coroutine);
                }
            }
            GUILayout.labels.Clear();
            foreach (MonoBehaviour behaviour in scene)
            {
                // OnGUI runs once a frame here; Unity calls it once for each GUI event, usually
                // several times a frame.
                Call(behaviour, "OnGUI");
            }
            foreach (MonoBehaviour behaviour in scene)
            {
                Image image = behaviour as Image;
                if (image != null && image.dirty)
                {
                    image.Rebuild();
                }
            }
        }

        internal static Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine(routine);
            if (coroutine.Resume())
            {
                running.Add(coroutine);
            }
            return coroutine;
        }

        static void Call(MonoBehaviour behaviour, string name)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type type = behaviour.GetType(); type != null; type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(name, flags, null, Type.EmptyTypes, null);
                if (method == null)
                {
                    continue;
                }
                try
                {
                    // An IEnumerator Start is only invoked here, so its iterator body never runs;
                    // Unity starts such a Start as a coroutine.
                    method.Invoke(behaviour, null);
                }
                catch (TargetInvocationException ex)
                {
                    Debug.LogException(ex.InnerException);
                }
                return;
            }
        }
    }
}
