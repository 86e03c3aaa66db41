// Stand-in for the Unity engine's Component, Behaviour, MonoBehaviour and ScriptableObject (not the real engine): lifecycle state and message dispatch by name.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject go;
        internal bool awoken;
        internal bool started;

        public GameObject gameObject => go;

        public Transform transform => go.transform;

        public T GetComponent<T>() => go.GetComponent<T>();

        public T[] GetComponents<T>() => go.GetComponents<T>();

        public bool TryGetComponent<T>(out T component) => go.TryGetComponent(out component);

        public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);

        public T GetComponentInParent<T>(bool includeInactive = false) => go.GetComponentInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        internal bool enabledRaw = true;
        internal bool enabledState;

        public bool enabled
        {
            get => enabledRaw;
            set
            {
                if (enabledRaw == value)
                {
                    return;
                }

                enabledRaw = value;
                if (!awoken || destroyed || !go.activeInHierarchy || enabledState == value)
                {
                    return;
                }

                enabledState = value;
                Messages.Call(this, value ? Messages.Of(this).OnEnable : Messages.Of(this).OnDisable);
            }
        }

        public bool isActiveAndEnabled => enabledState;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine is null)
            {
                throw new NullReferenceException("routine is null");
            }

            if (destroyed || !go.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the the game object '{name}' is inactive!");
                return null;
            }

            var c = new Coroutine(this, routine);
            Player.coroutines.Add(c);
            c.Step();
            return c;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine is not null && routine.owner == this)
            {
                routine.done = true;
            }
        }

        public void StopCoroutine(IEnumerator routine)
        {
            foreach (Coroutine c in Player.coroutines)
            {
                if (c.owner == this && c.root == routine)
                {
                    c.done = true;
                }
            }
        }

        public void StopAllCoroutines()
        {
            foreach (Coroutine c in Player.coroutines)
            {
                if (ReferenceEquals(c.owner, this))
                {
                    c.done = true;
                }
            }
        }

        /// <summary>Nothing in this project schedules Invoke calls, so there is nothing to cancel.</summary>
        public void CancelInvoke(string methodName)
        {
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Only runs the constructor; Unity's CreateInstance also calls the object's Awake and
        /// OnEnable.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => Activator.CreateInstance<T>();
    }

    /// <summary>The message methods a component type declares (any access, any base class), cached per type.</summary>
    internal sealed class Messages
    {
        private static readonly Dictionary<Type, Messages> Cache = new Dictionary<Type, Messages>();

        public MethodInfo Awake, OnEnable, OnDisable, Start, Update, LateUpdate, OnDestroy, OnApplicationQuit;
        public int Order;

        public static Messages Of(Component c) => Of(c.GetType());

        public static Messages Of(Type type)
        {
            lock (Cache)
            {
                if (!Cache.TryGetValue(type, out Messages m))
                {
                    m = new Messages
                    {
                        Awake = Find(type, "Awake"),
                        OnEnable = Find(type, "OnEnable"),
                        OnDisable = Find(type, "OnDisable"),
                        Start = Find(type, "Start"),
                        Update = Find(type, "Update"),
                        LateUpdate = Find(type, "LateUpdate"),
                        OnDestroy = Find(type, "OnDestroy"),
                        OnApplicationQuit = Find(type, "OnApplicationQuit"),
                        Order = type.GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0
                    };
                    Cache[type] = m;
                }

                return m;
            }
        }

        private static MethodInfo Find(Type type, string name)
        {
            for (Type t = type; t != null && t != typeof(Component); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null)
                {
                    return m;
                }
            }

            return null;
        }

        /// <summary>Runs a message; an exception is logged as Unity does and the caller carries on.</summary>
        public static void Call(Component c, MethodInfo m)
        {
            if (m == null)
            {
                return;
            }

            try
            {
                // Any message that returns an IEnumerator is started as a coroutine here, while
                // Unity does this for Start but not for Awake or Update.
                if (m.Invoke(c, null) is IEnumerator routine && c is MonoBehaviour mb)
                {
                    mb.StartCoroutine(routine);
                }
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
        }
    }
}
