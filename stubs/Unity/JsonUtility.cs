// Stand-in for the Unity engine's JsonUtility (not the real engine): Unity's field rules on top of Newtonsoft.Json.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    public static class JsonUtility
    {
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            ContractResolver = new UnityContractResolver(),
            ObjectCreationHandling = ObjectCreationHandling.Replace
        };

        public static string ToJson(object obj) => ToJson(obj, false);

        public static string ToJson(object obj, bool prettyPrint) =>
            obj == null ? "" : JsonConvert.SerializeObject(obj, prettyPrint ? Formatting.Indented : Formatting.None, Settings);

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));

        public static object FromJson(string json, Type type)
        {
            // Any type that has a constructor is created here, MonoBehaviour and ScriptableObject
            // types included, while Unity's FromJson throws an ArgumentException for types derived
            // from UnityEngine.Object and leaves those to FromJsonOverwrite.
            object obj = Activator.CreateInstance(type, true);
            FromJsonOverwrite(json, obj);
            return obj;
        }

        /// <summary>Fields missing from the JSON keep their values; lists and arrays in it replace the old ones.</summary>
        public static void FromJsonOverwrite(string json, object objectToOverwrite) => JsonConvert.PopulateObject(json, objectToOverwrite, Settings);

        /// <summary>Public and [SerializeField] fields of serializable types, base class first; no properties, dictionaries or object references.</summary>
        private sealed class UnityContractResolver : DefaultContractResolver
        {
            protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
            {
                return Serial.Fields(type, false).Select(f =>
                {
                    JsonProperty p = CreateProperty(f, memberSerialization);
                    p.Readable = true;
                    p.Writable = true;
                    p.Ignored = false;
                    p.ValueProvider = new FieldValue(f);
                    return p;
                }).ToList();
            }
        }

        /// <summary>Writes null strings, lists and serializable objects as empty ones, as Unity does.</summary>
        private sealed class FieldValue : IValueProvider
        {
            private readonly FieldInfo _field;

            public FieldValue(FieldInfo field)
            {
                _field = field;
            }

            public void SetValue(object target, object value) => _field.SetValue(target, value);

            public object GetValue(object target)
            {
                object v = _field.GetValue(target);
                Type t = _field.FieldType;
                if (v != null || t == _field.DeclaringType)
                {
                    return v;
                }

                if (t == typeof(string))
                {
                    return "";
                }

                if (t.IsArray)
                {
                    return Array.CreateInstance(t.GetElementType(), 0);
                }

                return t.GetConstructor(Type.EmptyTypes) != null ? Activator.CreateInstance(t) : null;
            }
        }
    }

    /// <summary>Unity's serialization rules, shared by JsonUtility and Instantiate.</summary>
    internal static class Serial
    {
        private static readonly Type[] Roots = { typeof(object), typeof(ValueType), typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(ScriptableObject) };

        /// <summary>
        /// The serialized fields of a type. For a clone, the stand-in's own types copy every field (engine data);
        /// JSON leaves out references to engine objects.
        /// </summary>
        internal static IEnumerable<FieldInfo> Fields(Type type, bool clone)
        {
            var chain = new List<Type>();
            for (Type t = type; t != null && !Roots.Contains(t); t = t.BaseType)
            {
                chain.Insert(0, t);
            }

            foreach (Type t in chain)
            {
                bool engine = t.Assembly == typeof(Object).Assembly;
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsNotSerialized || typeof(Delegate).IsAssignableFrom(f.FieldType))
                    {
                        continue;
                    }

                    if (clone && engine)
                    {
                        yield return f;
                    }
                    else if (!f.IsInitOnly && (f.IsPublic || f.IsDefined(typeof(SerializeField))) && IsSerializableType(f.FieldType)
                             && (clone || !typeof(Object).IsAssignableFrom(Element(f.FieldType))))
                    {
                        yield return f;
                    }
                }
            }
        }

        internal static bool IsSerializableType(Type t)
        {
            // Through the recursion below, nested containers such as int[][] or List<List<int>>
            // count as serializable, while Unity's serializer leaves fields of such types out.
            if (t.IsArray)
            {
                return t.GetArrayRank() == 1 && IsSerializableType(t.GetElementType());
            }

            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                return IsSerializableType(t.GetGenericArguments()[0]);
            }

            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t))
            {
                return true;
            }

            return t.IsSerializable && !t.IsAbstract && !t.IsInterface && !typeof(Delegate).IsAssignableFrom(t)
                   && !(t.Namespace ?? "").StartsWith("System");
        }

        private static Type Element(Type t) => t.IsArray ? t.GetElementType() : t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) ? t.GetGenericArguments()[0] : t;
    }
}
