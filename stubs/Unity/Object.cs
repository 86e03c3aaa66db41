// Stand-in for the Unity engine's Object (not the real engine): naming, destroy at frame end, a destroyed object equals null, find and instantiate.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public class Object
    {
        internal string m_Name = "";
        internal bool destroyed;

        public string name
        {
            get => this is Component c ? c.go?.m_Name : m_Name;
            set
            {
                if (this is Component c)
                {
                    c.go.m_Name = value;
                }
                else
                {
                    m_Name = value;
                }
            }
        }

        public static implicit operator bool(Object o) => !IsNull(o);

        public static bool operator ==(Object a, Object b) => a is null || b is null ? IsNull(a) && IsNull(b) : ReferenceEquals(a, b);

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => (other is null || other is Object) && this == (Object)other;

        public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);

        public override string ToString() => IsNull(this) ? "null" : $"{name} ({GetType().FullName})";

        internal static bool IsNull(Object o) => o is null || o.destroyed;

        public static void Destroy(Object obj)
        {
            if (!IsNull(obj) && !Player.pendingDestroy.Any(p => ReferenceEquals(p, obj)))
            {
                Player.pendingDestroy.Add(obj);
            }
        }

        public static void DestroyImmediate(Object obj)
        {
            if (!IsNull(obj))
            {
                DestroyNow(obj);
            }
        }

        public static void DontDestroyOnLoad(Object target)
        {
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj.destroyed)
            {
                return;
            }

            if (obj is GameObject g)
            {
                if (g.activeInHierarchy)
                {
                    g.Deactivate();
                }

                List<GameObject> tree = g.Subtree();
                foreach (GameObject x in tree)
                {
                    foreach (Component c in x.components.ToArray())
                    {
                        EndComponent(c);
                    }
                }

                foreach (GameObject x in tree)
                {
                    x.destroyed = true;
                }

                g.transform.Link(null);
                Player.objects.RemoveAll(x => x.destroyed);
            }
            else if (obj is Transform)
            {
                Debug.LogError("Can't destroy Transform component of '" + obj.name + "'.");
            }
            else if (obj is Component comp)
            {
                if (comp is Behaviour b && b.enabledState)
                {
                    b.enabledState = false;
                    Messages.Call(comp, Messages.Of(comp).OnDisable);
                }

                EndComponent(comp);
                comp.go.components.Remove(comp);
            }
            else
            {
                // Other objects, such as ScriptableObject instances, are only marked destroyed and
                // get no OnDestroy call, while Unity sends OnDestroy to a ScriptableObject that is
                // being destroyed.
                obj.destroyed = true;
            }
        }

        private static void EndComponent(Component c)
        {
            if (c.awoken && !c.destroyed)
            {
                Messages.Call(c, Messages.Of(c).OnDestroy);
            }

            (c as MonoBehaviour)?.StopAllCoroutines();
            c.destroyed = true;
        }

        public static T FindObjectOfType<T>(bool includeInactive = false) where T : Object => FindObjectsOfType<T>(includeInactive).FirstOrDefault();

        public static T[] FindObjectsOfType<T>(bool includeInactive = false) where T : Object
        {
            var found = new List<T>();
            foreach (GameObject g in Player.SceneObjects())
            {
                if (!includeInactive && !g.activeInHierarchy)
                {
                    continue;
                }

                if (g is T t)
                {
                    found.Add(t);
                }

                found.AddRange(g.components.OfType<T>());
            }

            return found.ToArray();
        }

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, false);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);

        /// <summary>Copies the whole hierarchy with its components; references inside the copy point at the copies.</summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source is null)
            {
                Object copy = (Object)New(original.GetType());
                map[original] = copy;
                CopyFields(original, copy, map);
                copy.name = original.name + "(Clone)";
                return (T)copy;
            }

            GameObject root = CloneTree(source, map);
            foreach (KeyValuePair<Object, Object> pair in map.ToArray())
            {
                if (pair.Key is Component && !(pair.Key is Transform))
                {
                    CopyFields(pair.Key, pair.Value, map);
                }
            }

            root.name = source.name + "(Clone)";
            if (parent != null)
            {
                root.transform.Link(parent);
                if (worldPositionStays)
                {
                    // Only the world position is carried over, while Unity's
                    // instantiateInWorldSpace also keeps the original's world rotation.
                    root.transform.position = source.transform.position;
                }
            }

            if (root.activeInHierarchy)
            {
                root.Activate();
            }

            return (T)map[original];
        }

        private static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name);
            map[source] = copy;
            copy.activeSelfRaw = source.activeSelf;
            if (source.transform is RectTransform)
            {
                copy.ReplaceTransform(new RectTransform());
            }

            copy.transform.CopyFrom(source.transform);
            map[source.transform] = copy.transform;
            foreach (Component c in source.components.Skip(1))
            {
                var cc = (Component)New(c.GetType());
                cc.go = copy;
                copy.components.Add(cc);
                map[c] = cc;
            }

            foreach (Transform child in source.transform.children)
            {
                CloneTree(child.gameObject, map).transform.Link(copy.transform);
            }

            return copy;
        }

        private static object New(Type t)
        {
            return t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes) != null
                ? Activator.CreateInstance(t, true)
                : RuntimeHelpers.GetUninitializedObject(t);
        }

        private static void CopyFields(object src, object dst, Dictionary<Object, Object> map)
        {
            if (src is Behaviour b)
            {
                ((Behaviour)dst).enabledRaw = b.enabledRaw;
            }

            foreach (FieldInfo f in Serial.Fields(src.GetType(), true))
            {
                f.SetValue(dst, CloneValue(f.GetValue(src), map));
            }
        }

        private static object CloneValue(object v, Dictionary<Object, Object> map)
        {
            switch (v)
            {
                case null:
                    return null;
                case Object o:
                    return map.TryGetValue(o, out Object mapped) ? mapped : o;
                case string _:
                    return v;
                case Events.UnityEventBase _:
                    return New(v.GetType());
                case Array a:
                    Array arr = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                    for (int i = 0; i < a.Length; i++)
                    {
                        arr.SetValue(CloneValue(a.GetValue(i), map), i);
                    }

                    return arr;
            }

            Type t = v.GetType();
            if (t.IsValueType)
            {
                return v;
            }

            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)New(t);
                foreach (object item in (IList)v)
                {
                    list.Add(CloneValue(item, map));
                }

                return list;
            }

            if (!Serial.IsSerializableType(t))
            {
                return v;
            }

            object copy = New(t);
            CopyFields(v, copy, map);
            return copy;
        }
    }
}
