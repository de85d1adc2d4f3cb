// Stand-in for UnityEngine's object model (Object, GameObject, Component, Behaviour, MonoBehaviour,
// Transform, Coroutine). No Unity runs here: EngineLoop does the host's part.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Object
    {
        public string name { get; set; }

        internal bool destroyed;

        /// <summary>Removes a component or a GameObject at once and calls OnDestroy.</summary>
        public static void Destroy(Object obj)
        {
            if (obj == null || obj.destroyed)
                return;
            obj.destroyed = true;
            if (obj is GameObject go)
            {
                foreach (Component c in go.components.ToArray())
                    Destroy(c);
                EngineLoop.gameObjects.Remove(go);
            }
            else if (obj is Component component)
            {
                component.gameObject.components.Remove(component);
                if (component is MonoBehaviour mb)
                    EngineLoop.Removed(mb);
            }
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
            EngineLoop.gameObjects.Add(this);
        }

        /// <summary>Builds T (through a private constructor too) and calls its Awake.</summary>
        public T AddComponent<T>() where T : Component
        {
            T component = (T)Activator.CreateInstance(typeof(T), true);
            component.name = name;
            component.gameObject = this;
            components.Add(component);
            if (component is MonoBehaviour mb)
                EngineLoop.Added(mb);
            return component;
        }

        public T GetComponent<T>() where T : class
        {
            foreach (Component c in components)
                if (c is T found)
                    return found;
            return null;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
    }

    public class Transform : Component
    {
        public Vector3 localScale { get; set; } = Vector3.one;
    }

    public class Behaviour : Component
    {
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>Runs the routine at once up to its first yield, then on in the frames.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            return EngineLoop.StartCoroutine(this, routine);
        }
    }

    public sealed class Coroutine
    {
        private readonly Stack<IEnumerator> routines = new Stack<IEnumerator>();
        internal readonly MonoBehaviour owner;
        internal int waitFrame;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            routines.Push(routine);
        }

        /// <summary>
        /// Steps until the routine yields something that waits a frame. A yielded IEnumerator (a
        /// nested routine or an AsyncOperationHandle) runs to its end first.
        /// </summary>
        internal void Step()
        {
            while (!owner.destroyed && routines.Count > 0)
            {
                IEnumerator top = routines.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.Write(e.ToString(), e.StackTrace, LogType.Exception);
                    break;
                }
                if (!more)
                    routines.Pop();
                else if (top.Current is IEnumerator nested)
                    routines.Push(nested);
                else
                {
                    waitFrame = EngineLoop.frame;
                    return;
                }
            }
            done = true;
        }
    }
}
