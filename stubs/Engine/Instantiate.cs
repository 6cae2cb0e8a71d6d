// Stand-in for the Unity engine's Instantiate: clones a whole hierarchy and every component's fields
// (private ones too, but not [NonSerialized] ones), pointing references inside the copied hierarchy at
// the copies; arrays and lists are copied. Other objects (meshes, materials, ...) are copied field by field.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public partial class Object
    {
        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, false);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Clone(original, parent, worldPositionStays);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            Instantiate(original, position, rotation, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            var copy = (T)Clone(original, parent, true);
            Transform t = copy is GameObject g ? g.transform : ((Component)(Object)copy).transform;
            t.SetPositionAndRotation(position, rotation);
            return copy;
        }

        static Object Clone(Object original, Transform parent, bool worldPositionStays)
        {
            if (original is null || original.destroyed) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject root = original as GameObject ?? (original as Component)?.gameObject;
            if (root == null)
            {
                var copy = (Object)Activator.CreateInstance(original.GetType(), true);
                CopyFields(original, copy, new Dictionary<Object, Object>());
                copy.name = original.name + "(Clone)";
                return copy;
            }

            var map = new Dictionary<Object, Object>();
            GameObject rootCopy = CloneTree(root.transform, map).gameObject;
            foreach (var pair in map.ToArray()) if (pair.Key is Component c) CopyFields(c, pair.Value, map);
            rootCopy.name = root.name + "(Clone)";
            if (parent != null) rootCopy.transform.SetParent(parent, worldPositionStays);
            if (rootCopy.activeInHierarchy)
                foreach (var t in rootCopy.transform.Walk().ToArray())
                    if (t.gameObject.activeInHierarchy)
                        foreach (var comp in t.gameObject.components.ToArray()) StandInLoop.Awaken(comp);
            return map[original];
        }

        static Transform CloneTree(Transform source, Dictionary<Object, Object> map)
        {
            var go = new GameObject(source.gameObject, map);
            foreach (var child in source.children) CloneTree(child, map).SetParent(go.transform, false);
            return go.transform;
        }

        static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();

        static FieldInfo[] Fields(Type type)
        {
            if (fieldCache.TryGetValue(type, out var f)) return f;
            var list = new List<FieldInfo>();
            // This stub copies private fields that carry no [SerializeField] too, unlike Unity,
            // which copies only serialized fields and leaves the others at their initial values in
            // the clone.
            for (Type t = type; t != null && t != typeof(Object); t = t.BaseType)
                list.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .Where(x => !x.IsNotSerialized && !x.IsInitOnly));
            return fieldCache[type] = list.ToArray();
        }

        static void CopyFields(Object from, Object to, Dictionary<Object, Object> map)
        {
            foreach (var field in Fields(from.GetType()))
                field.SetValue(to, Remap(field.GetValue(from), map));
        }

        static object Remap(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case Object o: return map.TryGetValue(o, out var mapped) ? mapped : o;
                case Array a:
                    var arr = (Array)a.Clone();
                    for (int i = 0; i < arr.Length; i++) arr.SetValue(Remap(arr.GetValue(i), map), i);
                    return arr;
                case IList l when value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>):
                    var list = (IList)Activator.CreateInstance(value.GetType());
                    foreach (var item in l) list.Add(Remap(item, map));
                    return list;
                // Instances of plain classes come back as the same reference here, so the original
                // and the clone share them, unlike Unity, which gives each clone its own copy of a
                // [Serializable] class field.
                default: return value;
            }
        }
    }

    public partial class GameObject
    {
        // A copy of `source` with uninitialised copies of its components, recorded in `map`.
        internal GameObject(GameObject source, Dictionary<Object, Object> map)
        {
            name = source.name;
            active = source.active;
            layer = source.layer;
            tagName = source.tagName;
            hideFlags = source.hideFlags;
            All.Add(this);
            map[source] = this;
            foreach (var c in source.components)
            {
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.gameObject = this;
                components.Add(copy);
                map[c] = copy;
            }
        }
    }
}
