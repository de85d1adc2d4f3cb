// Stand-in for the Unity player loop: the host's one call that runs a frame (pending Addressables
// downloads, Start, Update, waiting coroutines, OnGUI), and Reset, which destroys every GameObject
// between two runs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine
{
    public static class EngineLoop
    {
        internal static readonly List<GameObject> gameObjects = new List<GameObject>();
        private static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        private static readonly HashSet<MonoBehaviour> started = new HashSet<MonoBehaviour>();
        private static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static int frame;
        /// <summary>The thread that runs the frames: the last to call RunFrame or Reset, or the first to use the engine.</summary>
        internal static Thread mainThread = Thread.CurrentThread;

        /// <summary>Moves time on by deltaTime and runs one frame.</summary>
        public static void RunFrame(float deltaTime)
        {
            mainThread = Thread.CurrentThread;
            frame++;
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.realtimeSinceStartup += deltaTime;
            Operation.FinishPending();
            foreach (MonoBehaviour mb in Live())
                if (started.Add(mb))
                    Send(mb, "Start");
            foreach (MonoBehaviour mb in Live())
                Send(mb, "Update");
            foreach (Coroutine co in coroutines.ToArray())
                if (!co.done && co.waitFrame < frame)
                    co.Step();
            coroutines.RemoveAll(co => co.done);
            GUI.LabelsDrawn.Clear();
            foreach (MonoBehaviour mb in Live())
                Send(mb, "OnGUI");
        }

        /// <summary>Destroys every GameObject, drops the coroutines and sets time back to 0.</summary>
        public static void Reset()
        {
            mainThread = Thread.CurrentThread;
            foreach (GameObject go in gameObjects.ToArray())
                Object.Destroy(go);
            coroutines.Clear();
            Operation.pending.Clear();
            Time.time = Time.deltaTime = Time.realtimeSinceStartup = 0;
        }

        internal static void Added(MonoBehaviour mb)
        {
            behaviours.Add(mb);
            Send(mb, "Awake");
        }

        internal static void Removed(MonoBehaviour mb)
        {
            behaviours.Remove(mb);
            started.Remove(mb);
            Send(mb, "OnDestroy");
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Coroutine co = new Coroutine(owner, routine);
            co.Step();
            if (!co.done)
                coroutines.Add(co);
            return co;
        }

        private static IEnumerable<MonoBehaviour> Live()
        {
            foreach (MonoBehaviour mb in behaviours.ToArray())
                if (!mb.destroyed)
                    yield return mb;
        }

        /// <summary>Calls the message by name, private ones too, as Unity does.</summary>
        private static void Send(MonoBehaviour mb, string message)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = mb.GetType(); t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo method = t.GetMethod(message, flags, null, Type.EmptyTypes, null);
                if (method == null)
                    continue;
                try
                {
                    method.Invoke(mb, null);
                }
                catch (TargetInvocationException e)
                {
                    Debug.Write(e.InnerException.ToString(), e.InnerException.StackTrace, LogType.Exception);
                }
                return;
            }
        }
    }
}
