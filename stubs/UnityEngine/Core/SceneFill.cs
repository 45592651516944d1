// Stand-in of the Unity engine: the scene-fill helper. Scenes are not written, so a manager built in code lacks
// what loading its scene would give it. FillSerializedFields does that part of loading, with the engine's
// deserialization rules for each serialized field (public or [SerializeField], not static, readonly or
// [NonSerialized]) of the game's and plugins' classes: no such field stays null. Strings become "", arrays and
// List<T> of values empty, [Serializable] plain classes and structs new instances filled the same way; references
// to objects are what the scene set, and where nothing set them the fill makes a blank child object named after
// the field (GameObject, or one with a component of a concrete field type; a renderer gets a blank material),
// filled in its turn down to a depth;
// an array of references that is unset or empty gets ten such entries (the scene's list overrides the class's
// initial one; a set one has its unset entries filled), a list of them stays empty. A
// field whose type is a singleton (a class with a static Instance of its own type) is pointed at the live one,
// as a scene holds one manager of a kind; one that does not live yet stays null. Call it on a new root component
// before its object is activated, so that the children wake with it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static partial class Engine
    {
        const BindingFlags FieldFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        static readonly Assembly EngineAssembly = typeof(Object).Assembly;
        /// <summary>How many blank entries an unset array of references gets: the game indexes such lists of scene parts by
        /// position or by an enum (up to ten kinds).</summary>
        public static int ListedEntries = 10;

        /// <summary>Fills the component's serialized fields as loading its scene would; returns how many blank objects were made.</summary>
        public static int FillSerializedFields(Component component, int depth = 3)
        {
            if (component == null) return 0;
            var made = new List<Component>();
            FillObject(component, component.GetType(), component, depth, made, 0);
            int count = made.Count;
            foreach (var c in made) count += FillSerializedFields(c, depth - 1);
            return count;
        }

        /// <summary>Activates a loaded scene's root objects together: all are active (found by FindObjectOfType)
        /// before the first Awake runs, then each wakes in turn, unless an earlier one's Awake deactivated it.</summary>
        public static void ActivateTogether(IList<GameObject> roots)
        {
            foreach (var go in roots) go.SetActiveSilently(true);
            foreach (var go in roots) if (go.activeInHierarchy) go.HierarchyActivationChanged(true);
        }

        static bool IsSerialized(FieldInfo f)
        {
            return !f.IsStatic && !f.IsInitOnly && !f.IsLiteral && !f.IsNotSerialized
                && (f.IsPublic || f.IsDefined(typeof(SerializeField), true));
        }

        static bool IsSystemType(Type t)
        {
            var name = t.Assembly.GetName().Name;
            return t.Assembly == typeof(object).Assembly || name.StartsWith("System", StringComparison.Ordinal)
                || name.StartsWith("Microsoft", StringComparison.Ordinal) || name == "netstandard" || name == "mscorlib";
        }

        // A plain class or struct that the engine serializes by value.
        static bool IsPlainSerializable(Type t)
        {
            return !t.IsPrimitive && !t.IsEnum && !t.IsInterface && !t.IsAbstract && !t.IsArray && !t.IsPointer
                && !typeof(Object).IsAssignableFrom(t) && !typeof(Delegate).IsAssignableFrom(t)
                && !t.ContainsGenericParameters && (t.Attributes & TypeAttributes.Serializable) != 0 && !IsSystemType(t);
        }

        static bool IsElementSerializable(Type t)
        {
            return t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)
                || (t.IsValueType && t.Assembly == EngineAssembly) || IsPlainSerializable(t);
        }

        static Type ListElement(Type t)
        {
            return t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) ? t.GetGenericArguments()[0] : null;
        }

        static Type SingletonType(Type t)
        {
            const BindingFlags flags = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy;
            foreach (var name in new[] { "Instance", "instance", "_instance", "_Instance" })
            {
                var f = t.GetField(name, flags);
                if (f != null && f.FieldType == t) return t;
                var p = t.GetProperty(name, flags);
                if (p != null && p.PropertyType == t) return t;
            }
            return null;
        }

        // Fills the serialized fields of target (a component or a plain serialized instance) declared by type and its
        // bases below the engine's own classes; blank objects are made under owner.
        static void FillObject(object target, Type type, Component owner, int depth, List<Component> made, int nesting)
        {
            for (var t = type; t != null && t.Assembly != EngineAssembly && !IsSystemType(t); t = t.BaseType)
                foreach (var f in t.GetFields(FieldFlags))
                {
                    if (!IsSerialized(f)) continue;
                    var value = f.GetValue(target);
                    var filled = FillValue(f.FieldType, value, f.Name, owner, depth, made, nesting);
                    if (!ReferenceEquals(filled, value) || f.FieldType.IsValueType) f.SetValue(target, filled);
                }
        }

        static object FillValue(Type ft, object value, string name, Component owner, int depth, List<Component> made, int nesting)
        {
            if (ft == typeof(string)) return value ?? "";
            if (typeof(Object).IsAssignableFrom(ft)) return (value as Object) != null ? value : Blank(ft, name, owner, depth, made) ?? value;
            if (ft.IsArray)
            {
                var e = ft.GetElementType();
                if (ft.GetArrayRank() != 1 || !IsElementSerializable(e)) return value;
                if (!typeof(Object).IsAssignableFrom(e)) return value ?? Array.CreateInstance(e, 0);
                // An array of references that the scene would list: its unset entries, or one entry, stand in.
                var array = (Array)value;
                if (array == null || array.Length == 0) array = Array.CreateInstance(e, ListedEntries);
                for (int i = 0; i < array.Length; i++)
                    if ((array.GetValue(i) as Object) == null) array.SetValue(Blank(e, name + i, owner, depth, made), i);
                return array.GetValue(0) == null && array.Length == ListedEntries && (value == null || ((Array)value).Length == 0) ? value ?? Array.CreateInstance(e, 0) : array;
            }
            var le = ListElement(ft);
            if (le != null) return IsElementSerializable(le) ? value ?? Activator.CreateInstance(ft) : value;
            if (!IsPlainSerializable(ft) || nesting >= 7) return value;
            if (value == null)
            {
                if (!ft.IsValueType && ft.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) == null) return null;
                value = Activator.CreateInstance(ft, true);
            }
            FillObject(value, ft, owner, depth, made, nesting + 1);
            return value;
        }

        // What the scene would hold for an unset object reference: the live singleton of that type, or a blank child object.
        static Object Blank(Type ft, string name, Component owner, int depth, List<Component> made)
        {
            bool isGo = ft == typeof(GameObject);
            bool isComp = typeof(Component).IsAssignableFrom(ft) && !ft.IsAbstract && ft != typeof(RectTransform);
            if (!isGo && !isComp) return null;
            if (isComp && SingletonType(ft) != null) return Object.FindObjectOfType(ft, true);
            if (depth < 1) return null;
            var child = new GameObject(name, false);
            child.transform.SetParent(owner.transform, false);
            child.SetActiveSilently(true);
            if (isGo) return child;
            if (ft == typeof(Transform)) return child.transform;
            var c = child.AddComponent(ft);
            // A scene's renderer draws with a material: a blank one stands in.
            var renderer = c as Renderer;
            if (renderer != null && renderer.sharedMaterial == null) renderer.sharedMaterial = new Material(Shader.Find("Standard")) { name = name };
            if (ft.Assembly != EngineAssembly) made.Add(c);
            return c;
        }
    }
}
