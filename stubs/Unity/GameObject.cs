// Stand-in for the Unity engine's GameObject (not the real engine): components, activation with Awake/OnEnable/OnDisable, lookups.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool activeSelfRaw = true;
        internal bool asset;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name)
        {
            m_Name = name;
            components.Add(new Transform { go = this });
            Player.EnsureContext();
            Player.objects.Add(this);
        }

        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (Type t in components)
            {
                AddComponent(t);
            }
        }

        public Transform transform => (Transform)components[0];

        public GameObject gameObject => this;

        public bool activeSelf => activeSelfRaw;

        public bool activeInHierarchy => activeSelfRaw && (transform.parentRaw is null || transform.parentRaw.go.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (activeSelfRaw == value)
            {
                return;
            }

            bool was = activeInHierarchy;
            activeSelfRaw = value;
            if (was != activeInHierarchy)
            {
                if (value)
                {
                    Activate();
                }
                else
                {
                    Deactivate();
                }
            }
        }

        /// <summary>This object just became active in the hierarchy: Awake then OnEnable per component, then the children.</summary>
        internal void Activate()
        {
            foreach (Component c in components.ToArray())
            {
                if (!activeInHierarchy)
                {
                    return;
                }

                if (!c.destroyed)
                {
                    Wake(c);
                }
            }

            foreach (Transform child in transform.children.ToArray())
            {
                if (child.go.activeSelfRaw && child.go.activeInHierarchy)
                {
                    child.go.Activate();
                }
            }
        }

        internal void Deactivate()
        {
            foreach (Component c in components.ToArray())
            {
                if (c is Behaviour b && b.enabledState)
                {
                    b.enabledState = false;
                    Messages.Call(c, Messages.Of(c).OnDisable);
                }

                (c as MonoBehaviour)?.StopAllCoroutines();
            }

            foreach (Transform child in transform.children.ToArray())
            {
                if (child.go.activeSelfRaw)
                {
                    child.go.Deactivate();
                }
            }
        }

        private static void Wake(Component c)
        {
            if (!c.awoken)
            {
                c.awoken = true;
                Messages.Call(c, Messages.Of(c).Awake);
            }

            if (c is Behaviour b && b.enabledRaw && !b.enabledState && c.go.activeInHierarchy && !c.destroyed)
            {
                b.enabledState = true;
                Messages.Call(c, Messages.Of(c).OnEnable);
            }
        }

        internal List<GameObject> Subtree()
        {
            var list = new List<GameObject> { this };
            for (int i = 0; i < list.Count; i++)
            {
                list.AddRange(list[i].transform.children.Select(t => t.go));
            }

            return list;
        }

        internal void ReplaceTransform(Transform t)
        {
            Transform old = transform;
            t.go = this;
            t.CopyFrom(old);
            t.parentRaw = old.parentRaw;
            t.children.AddRange(old.children);
            foreach (Transform child in t.children)
            {
                child.parentRaw = t;
            }

            if (t.parentRaw is not null)
            {
                t.parentRaw.children[t.parentRaw.children.IndexOf(old)] = t;
            }

            components[0] = t;
            old.destroyed = true;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType == typeof(RectTransform) && !(transform is RectTransform))
                {
                    ReplaceTransform(new RectTransform());
                }

                return componentType.IsInstanceOfType(transform) ? transform : null;
            }

            // Any RequireComponent or DisallowMultipleComponent attribute on the type is ignored
            // here, while Unity first adds the required components and refuses a second component
            // whose type disallows multiples.
            var c = (Component)Activator.CreateInstance(componentType);
            c.go = this;
            components.Add(c);
            if (activeInHierarchy)
            {
                Wake(c);
            }

            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T[] GetComponents<T>() => components.OfType<T>().ToArray();

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(this, found, includeInactive);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject g, List<T> found, bool includeInactive)
        {
            if (!includeInactive && !g.activeInHierarchy)
            {
                return;
            }

            found.AddRange(g.components.OfType<T>());
            foreach (Transform child in g.transform.children)
            {
                Collect(child.go, found, includeInactive);
            }
        }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = transform; t is not null; t = t.parentRaw)
            {
                if (includeInactive || t.go.activeInHierarchy)
                {
                    T c = t.go.GetComponent<T>();
                    if (c != null)
                    {
                        return c;
                    }
                }
            }

            return default;
        }

        /// <summary>An active object by name, or by path ("a/b", "/root/a") as in Unity.</summary>
        public static GameObject Find(string name)
        {
            string[] parts = name.Split('/', StringSplitOptions.RemoveEmptyEntries);
            foreach (GameObject g in Player.SceneObjects())
            {
                if (!g.activeInHierarchy)
                {
                    continue;
                }

                Transform t = g.transform;
                int i = parts.Length - 1;
                while (i >= 0 && t is not null && t.go.m_Name == parts[i])
                {
                    t = t.parentRaw;
                    i--;
                }

                if (i < 0 && (!name.StartsWith("/") || t is null))
                {
                    return g;
                }
            }

            return null;
        }
    }
}
