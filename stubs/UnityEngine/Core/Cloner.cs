// Stand-in of the Unity engine: copies objects for Object.Instantiate. As in the engine, a component's
// serialized fields (public or [SerializeField], of serializable types) are copied, and references to
// objects inside the copied hierarchy are pointed at their copies.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    // An asset that makes its own copy for Instantiate (its data is not in plain fields).
    interface IAssetCopy { Object CopyAsset(); }

    static class Cloner
    {
        const BindingFlags Instance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        static readonly ConcurrentDictionary<Type, bool> structsWithReferences = new ConcurrentDictionary<Type, bool>();

        internal static GameObject CloneGameObject(GameObject original, Transform parent, bool worldPositionStays)
        {
            var map = new Dictionary<Object, Object>();
            var copy = CopyTree(original, map);
            copy.name = original.name + "(Clone)";
            foreach (var pair in map)
            {
                var source = pair.Key as Component;
                if (source != null && !(source is Transform)) CopyFields(source, (Component)pair.Value, map, true);
            }
            var t = copy.transform;
            t.SetParent(parent, false);
            if (worldPositionStays && parent != null)
            {
                t.position = original.transform.position;
                t.rotation = original.transform.rotation;
            }
            copy.ActivateCopy(original.activeSelf);
            return copy;
        }

        static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map)
        {
            var go = new GameObject(source.name, false);
            go.tag = source.tag;
            go.layer = source.layer;
            map[source] = go;
            map[source.transform] = go.transform;
            go.transform.localPosition = source.transform.localPosition;
            go.transform.localRotation = source.transform.localRotation;
            go.transform.localScale = source.transform.localScale;
            foreach (var c in source.GetComponents<Component>())
            {
                if (c is Transform) continue;
                var nc = go.AddComponentInactive(c.GetType());
                var b = c as Behaviour;
                if (b != null) ((Behaviour)nc).SetEnabledSilently(b.enabled);
                map[c] = nc;
            }
            foreach (Transform child in source.transform)
            {
                var cc = CopyTree(child.gameObject, map);
                cc.transform.SetParent(go.transform, false);
                cc.SetActiveSilently(child.gameObject.activeSelf);
            }
            return go;
        }

        internal static Object CloneAsset(Object original)
        {
            var own = original as IAssetCopy;
            if (own != null) return own.CopyAsset();
            var copy = (Object)Activator.CreateInstance(original.GetType(), true);
            CopyFields(original, copy, new Dictionary<Object, Object>(), false);
            return copy;
        }

        static void CopyFields(object source, object target, Dictionary<Object, Object> map, bool serializedOnly)
        {
            // A script's serialized fields; an engine component's (renderer, filter, camera...) whole state,
            // up to the base classes that hold the object's identity and lifecycle.
            for (var type = source.GetType(); type != null && type != typeof(Object) && !(serializedOnly && IsEngineBase(type)); type = type.BaseType)
            {
                bool engineType = type.Assembly == typeof(Object).Assembly;
                foreach (var f in type.GetFields(Instance))
                {
                    if (f.IsInitOnly || f.IsLiteral) continue;
                    if (serializedOnly && !engineType && !IsSerialized(f)) continue;
                    if (serializedOnly && engineType && f.IsNotSerialized) continue;
                    f.SetValue(target, Copy(f.GetValue(source), map, 0));
                }
            }
        }

        /// <summary>As the engine's serializer does for a new script: null serialized strings, arrays, lists and
        /// [Serializable] classes of the game become "", empty, empty and new objects (nested up to a depth, as in the
        /// engine). The engine's own data (curves, styles) stays null, since no scene fills it in.</summary>
        internal static void InitSerialized(object target, int depth = 0)
        {
            if (depth > 7) return;
            for (var type = target.GetType(); type != null && type.Assembly != typeof(Object).Assembly; type = type.BaseType)
                foreach (var f in type.GetFields(Instance))
                {
                    if (f.IsInitOnly || f.IsLiteral || !IsSerialized(f) || f.GetValue(target) != null) continue;
                    var t = f.FieldType;
                    object value = null;
                    if (t == typeof(string)) value = "";
                    else if (typeof(Object).IsAssignableFrom(t)) continue;
                    else if (t.IsArray && t.GetArrayRank() == 1) value = Array.CreateInstance(t.GetElementType(), 0);
                    else if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) value = Activator.CreateInstance(t);
                    else if (t.IsClass && !t.IsAbstract && !t.IsGenericType && t.IsSerializable && t.Assembly != typeof(Object).Assembly && t.GetConstructor(Type.EmptyTypes) != null && !typeof(Delegate).IsAssignableFrom(t))
                    {
                        try { value = Activator.CreateInstance(t); } catch (Exception) { continue; }
                        InitSerialized(value, depth + 1);
                    }
                    if (value != null) f.SetValue(target, value);
                }
        }

        static bool IsEngineBase(Type t) { return t == typeof(Component) || t == typeof(Behaviour) || t == typeof(MonoBehaviour) || t == typeof(Transform) || t == typeof(GameObject); }

        static bool IsSerialized(FieldInfo f)
        {
            if (f.IsNotSerialized) return false;
            if (!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) return false;
            var t = f.FieldType;
            if (t.IsArray) t = t.GetElementType();
            else if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) t = t.GetGenericArguments()[0];
            return t.IsPrimitive || t.IsEnum || t == typeof(string) || t.IsValueType || typeof(Object).IsAssignableFrom(t) || t.IsSerializable;
        }

        static object Copy(object value, Dictionary<Object, Object> map, int depth)
        {
            if (value == null || value is string || value.GetType().IsPrimitive || value.GetType().IsEnum) return value;
            var o = value as Object;
            if (o != null) { Object mapped; return map.TryGetValue(o, out mapped) ? mapped : o; }
            if (depth > 8 || value is Delegate) return value;
            var arr = value as Array;
            if (arr != null)
            {
                var na = Array.CreateInstance(arr.GetType().GetElementType(), arr.Length);
                for (int i = 0; i < arr.Length; i++) na.SetValue(Copy(arr.GetValue(i), map, depth + 1), i);
                return na;
            }
            var type = value.GetType();
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var nl = (IList)Activator.CreateInstance(type);
                foreach (var item in (IList)value) nl.Add(Copy(item, map, depth + 1));
                return nl;
            }
            // A serializable struct of the game that holds references is copied field by field, as a class is, so that they
            // point into the copy.
            if (type.IsValueType ? !structsWithReferences.GetOrAdd(type, t => t.IsSerializable && t.Assembly != typeof(Object).Assembly
                    && t.Assembly != typeof(object).Assembly && t.GetFields(Instance).Any(f => !f.FieldType.IsValueType && f.FieldType != typeof(string)))
                : !type.IsSerializable || type.GetConstructor(Type.EmptyTypes) == null) return value;
            // A serializable dictionary (its keys and values are serialized as lists): its entries are copied the same way.
            var dict = value as IDictionary;
            if (dict != null)
            {
                var nd = (IDictionary)Activator.CreateInstance(type);
                foreach (DictionaryEntry e in dict) nd[Copy(e.Key, map, depth + 1)] = Copy(e.Value, map, depth + 1);
                return nd;
            }
            var copy = Activator.CreateInstance(type);
            for (var t = type; t != null && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(Instance))
                    if (!f.IsInitOnly && !f.IsLiteral && !f.IsNotSerialized) f.SetValue(copy, Copy(f.GetValue(value), map, depth + 1));
            return copy;
        }
    }
}
