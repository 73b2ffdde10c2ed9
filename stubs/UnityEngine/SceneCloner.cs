// Stand-in for the Unity engine: the deep copy behind Object.Instantiate, written from the add-on's calls.
// Like the engine's serializer it copies the serialized fields (public or [SerializeField], not readonly,
// not [NonSerialized], of serializable types; [Serializable] classes, arrays and lists by value), and points
// references into the copied tree at their copies.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;

namespace UnityEngine
{
    /// <summary>
    /// Unlike Unity's serializer, which writes each field by its declared type, this copy keeps the
    /// value's runtime type, so a derived instance in a base-typed field stays derived.
    /// </summary>
    internal static class SceneCloner
    {
        const BindingFlags Declared = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        static readonly Dictionary<Type, FieldInfo[]> s_fields = new Dictionary<Type, FieldInfo[]>();
        static readonly Dictionary<Type, bool> s_deepStruct = new Dictionary<Type, bool>();

        public static GameObject Clone(GameObject source, Transform parent, bool worldStays, Vector3? position, Quaternion? rotation, out Dictionary<Object, Object> map)
        {
            map = new Dictionary<Object, Object>(ReferenceComparer.Instance);
            var root = CopyTree(source, map);
            foreach (var pair in map.ToArray())
                if (pair.Key is Component c) CopyFields(c, pair.Value, map);
            root.name = source.name + "(Clone)";
            var st = source.transform;
            if (parent != null) root.transform.SetParentRaw(parent);
            if (position.HasValue) root.transform.SetPositionAndRotation(position.Value, rotation ?? Quaternion.identity);
            else if (parent == null || worldStays) root.transform.SetPositionAndRotation(st.position, st.rotation);
            if (root.activeInHierarchy) EngineLoop.ActiveChanged(root, true);
            return root;
        }

        static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map)
        {
            var go = new GameObject(source.name) { tag = source.tag, layer = source.layer, hideFlags = source.hideFlags };
            go.m_activeSelf = source.m_activeSelf;
            map[source] = go;
            if (source.transform.GetType() != typeof(Transform)) go.AddComponentSilently(source.transform.GetType(), false);
            map[source.transform] = go.transform;
            foreach (var c in source.m_components.Skip(1).ToArray())
                if (!c.m_destroyed) map[c] = go.AddComponentSilently(c.GetType(), false);
            foreach (var child in source.transform.m_children.ToArray())
                CopyTree(child.m_gameObject, map).transform.SetParentRaw(go.transform);
            return go;
        }

        /// <summary>Copies the serialized fields of one object onto another of the same type.</summary>
        public static void CopyFields(object source, object target, Dictionary<Object, Object> map, int depth = 0)
        {
            foreach (var f in Fields(source.GetType()))
                f.SetValue(target, CopyValue(f.GetValue(source), map, depth));
        }

        static FieldInfo[] Fields(Type type)
        {
            if (s_fields.TryGetValue(type, out var found)) return found;
            var list = new List<FieldInfo>();
            for (var t = type; t != null && t != typeof(object) && t != typeof(Object) && t != typeof(Component); t = t.BaseType)
                foreach (var f in t.GetFields(Declared))
                {
                    if (f.IsNotSerialized || f.IsLiteral || !Serializable(f.FieldType)) continue;
                    bool engine = f.DeclaringType.Assembly == typeof(Object).Assembly;
                    if (engine || ((f.IsPublic || f.IsDefined(typeof(SerializeField), true)) && !f.IsInitOnly)) list.Add(f);
                }
            return s_fields[type] = list.ToArray();
        }

        static bool Serializable(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return t.GetArrayRank() == 1 && Serializable(t.GetElementType());
            if (t.IsGenericType) return t.GetGenericTypeDefinition() == typeof(List<>) && Serializable(t.GetGenericArguments()[0]);
            if (typeof(Delegate).IsAssignableFrom(t) || t.IsInterface || t.IsAbstract || t == typeof(object) || t.IsPointer) return false;
            return t.IsDefined(typeof(SerializableAttribute), false);
        }

        static object CopyValue(object value, Dictionary<Object, Object> map, int depth)
        {
            switch (value)
            {
                // A null stays null here; Unity's serializer turns a null field of a
                // [Serializable] class into a new default instance and a null array or list into
                // an empty one.
                case null: return null;
                case Object o: return map.TryGetValue(o, out var copy) ? copy : o;
                case string _: return value;
                case Array array:
                {
                    var result = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                    for (int i = 0; i < array.Length; i++) result.SetValue(CopyValue(array.GetValue(i), map, depth), i);
                    return result;
                }
                case IList list when value.GetType().IsGenericType:
                {
                    var result = (IList)Activator.CreateInstance(value.GetType());
                    foreach (var item in list) result.Add(CopyValue(item, map, depth));
                    return result;
                }
            }
            var type = value.GetType();
            if (type.IsPrimitive || type.IsEnum) return value;
            if (type.IsValueType && !DeepStruct(type)) return value;
            if (depth > 10) return null;
            // A boxed struct is already a copy; a class gets a new instance.
            var clone = type.IsValueType ? value
                : type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                    ? Activator.CreateInstance(type, true) : FormatterServices.GetUninitializedObject(type);
            CopyFields(value, clone, map, depth + 1);
            return clone;
        }

        static bool DeepStruct(Type t)
        {
            if (s_deepStruct.TryGetValue(t, out bool deep)) return deep;
            s_deepStruct[t] = false;
            deep = Fields(t).Any(f => !f.FieldType.IsPrimitive && !f.FieldType.IsEnum && f.FieldType != typeof(string) && (!f.FieldType.IsValueType || DeepStruct(f.FieldType)));
            return s_deepStruct[t] = deep;
        }

        sealed class ReferenceComparer : IEqualityComparer<Object>
        {
            public static readonly ReferenceComparer Instance = new ReferenceComparer();
            public bool Equals(Object a, Object b) => ReferenceEquals(a, b);
            public int GetHashCode(Object o) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o);
        }
    }
}
