// Part of the stand-in for the Unity engine: the base of engine objects (destroyed objects compare equal to null), Instantiate, Destroy, Find.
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
        internal bool destroyed;
        private string objectName = "";

        public string name
        {
            get => this is Component c && !(c.gameObject is null) ? c.gameObject.name : objectName;
            set
            {
                if (this is Component c && !(c.gameObject is null))
                {
                    c.gameObject.name = value;
                }
                else
                {
                    objectName = value;
                }
            }
        }

        public static implicit operator bool(Object obj) => !(obj is null) && !obj.destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = !a, bNull = !b;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => other is Object obj ? this == obj : other == null && !this;

        public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);

        private static int lastInstanceId;
        private readonly int instanceId = System.Threading.Interlocked.Increment(ref lastInstanceId);

        public int GetInstanceID() => instanceId;

        public override string ToString() => name + " (" + GetType().FullName + ")";

        public static void Destroy(Object obj, float t = 0f)
        {
            if (!(obj is null))
            {
                EngineHost.Destroy(obj, t);
            }
        }

        public static void DestroyImmediate(Object obj) => EngineHost.DestroyNow(obj);

        /// <summary>
        /// Does nothing in this stub; Unity keeps the target across scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();

        public static T FindFirstObjectByType<T>() where T : Object => FindObjectOfType<T>();

        public static T FindAnyObjectByType<T>() where T : Object => FindObjectOfType<T>();

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return EngineHost.live.OfType<T>().Where(o => o && (!(o is Component c) || c.gameObject.activeInHierarchy && (!(c is Behaviour b) || b.enabled))).ToArray();
        }

        /// <summary>Clones a GameObject (or a component's GameObject) with its children and components, or a ScriptableObject, copying serialized fields.</summary>
        public static T Instantiate<T>(T original) where T : Object
        {
            var map = new Dictionary<Object, Object>();
            if (original is ScriptableObject asset)
            {
                var copy = (ScriptableObject)Activator.CreateInstance(asset.GetType(), true);
                copy.name = asset.name + "(Clone)";
                CopySerialized(asset, copy, map, 0);
                EngineHost.live.Add(copy);
                EngineHost.Call(copy, "Awake");
                EngineHost.Call(copy, "OnEnable");
                return (T)(Object)copy;
            }
            GameObject source = original is Component component ? component.gameObject : (GameObject)(Object)original;
            GameObject clone = CloneHierarchy(source, map);
            clone.name = source.name + "(Clone)";
            foreach (var pair in map)
            {
                if (pair.Key is Component from)
                {
                    CopySerialized(from, pair.Value, map, 0);
                    if (from is Behaviour b)
                    {
                        ((Behaviour)pair.Value).SetEnabledQuietly(b.enabled);
                    }
                }
            }
            clone.SetActive(source.activeSelf);
            return (T)map[original];
        }

        private static GameObject CloneHierarchy(GameObject source, Dictionary<Object, Object> map)
        {
            GameObject go = new GameObject(source.name);
            go.SetActive(false);
            go.tag = source.tag;
            go.layer = source.layer;
            map[source] = go;
            foreach (Component c in source.components)
            {
                map[c] = go.AddComponent(c.GetType());
            }
            // Only local position and rotation are copied here, not scale, while Unity's
            // Instantiate also copies the scale.
            go.transform.localPosition = source.transform.localPosition;
            go.transform.localRotation = source.transform.localRotation;
            foreach (Transform child in source.transform.children)
            {
                GameObject childClone = CloneHierarchy(child.gameObject, map);
                childClone.transform.SetParent(go.transform, false);
                childClone.SetActive(child.gameObject.activeSelf);
            }
            return go;
        }

        private static void CopySerialized(object from, object to, Dictionary<Object, Object> map, int depth)
        {
            for (Type t = from.GetType(); t != null && t != typeof(Object) && t != typeof(object); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    bool serialized = (f.IsPublic || f.IsDefined(typeof(SerializeField), false)) && !f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute), false);
                    if (serialized && TryCloneValue(f.GetValue(from), map, depth, out object value))
                    {
                        f.SetValue(to, value);
                    }
                }
            }
        }

        // Unity copies what it serializes: engine objects (remapped inside the cloned hierarchy), values, lists, arrays and [Serializable] classes.
        private static bool TryCloneValue(object value, Dictionary<Object, Object> map, int depth, out object result)
        {
            result = value;
            // A null field is kept as null here, while Unity's copy turns a null list, array or
            // [Serializable] class field into an empty or newly constructed one.
            if (value == null || value is string || value.GetType().IsValueType)
            {
                return true;
            }
            if (value is Object obj)
            {
                result = map.TryGetValue(obj, out Object mapped) ? mapped : obj;
                return true;
            }
            Type type = value.GetType();
            if (depth > 10)
            {
                return false;
            }
            if (value is Array array)
            {
                Array copy = Array.CreateInstance(type.GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++)
                {
                    TryCloneValue(array.GetValue(i), map, depth + 1, out object item);
                    copy.SetValue(item, i);
                }
                result = copy;
                return true;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                IList copy = (IList)Activator.CreateInstance(type);
                foreach (object element in (IList)value)
                {
                    TryCloneValue(element, map, depth + 1, out object item);
                    copy.Add(item);
                }
                result = copy;
                return true;
            }
            if (type.IsDefined(typeof(SerializableAttribute), false) && !(type.Namespace ?? "").StartsWith("System"))
            {
                result = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                    ? Activator.CreateInstance(type, true) : RuntimeHelpers.GetUninitializedObject(type);
                CopySerialized(value, result, map, depth + 1);
                return true;
            }
            return false;
        }
    }
}
