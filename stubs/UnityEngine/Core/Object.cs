// Stand-in of the Unity engine (a host program that is not rebuilt): the base of every engine object.
// Destroyed objects compare equal to null, as in the engine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{

    public class Object
    {
        static int nextId;
        internal static readonly List<Object> live = new List<Object>();
        readonly int instanceId = ++nextId;
        internal bool destroyed;
        string objectName;

        public Object() { lock (live) live.Add(this); }
        // Objects may be made off the main thread (textures decoded by a worker): the list is guarded.
        internal static Object[] Snapshot() { lock (live) return live.ToArray(); }

        /// <summary>
        /// A destroyed object still returns its stored name in this stub, unlike Unity, which
        /// throws a MissingReferenceException when name is read on a destroyed object.
        /// </summary>
        public virtual string name { get { return objectName ?? ""; } set { objectName = value; } }
        public int GetInstanceID() { return instanceId; }
        public override int GetHashCode() { return instanceId; }
        public override bool Equals(object other) { var o = other as Object; return ReferenceEquals(this, o) || (o == null && destroyed) || (other == null && destroyed); }
        public override string ToString() { return name + " (" + GetType().FullName + ")"; }

        static bool IsNull(Object o) { return ReferenceEquals(o, null) || o.destroyed; }
        public static bool operator ==(Object a, Object b) { bool an = IsNull(a), bn = IsNull(b); if (an || bn) return an && bn; return ReferenceEquals(a, b); }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public static implicit operator bool(Object o) { return !IsNull(o); }

        internal virtual void DestroyNow()
        {
            destroyed = true;
            lock (live) live.Remove(this);
        }

        public static void Destroy(Object obj) { Destroy(obj, 0f); }
        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj)) return;
            Engine.ScheduleDestroy(obj, t);
        }
        public static void DestroyImmediate(Object obj) { if (!IsNull(obj)) obj.DestroyNow(); }
        /// <summary>
        /// The flag is ignored and the object is always destroyed, unlike Unity, which refuses to
        /// destroy an asset unless allowDestroyingAssets is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) { DestroyImmediate(obj); }
        public static void DestroyObject(Object obj) { Destroy(obj); }
        public static void DestroyObject(Object obj, float t) { Destroy(obj, t); }
        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject.scene = SceneManagement.Scene.DontDestroyOnLoadScene;
        }

        // Live objects of a type; inactive game objects' components are left out unless asked for.
        internal static IEnumerable<Object> LiveOfType(Type type, bool includeInactive)
        {
            foreach (var o in Snapshot())
            {
                if (o.destroyed || !type.IsInstanceOfType(o)) continue;
                if (!includeInactive)
                {
                    var c = o as Component;
                    if (c != null && !c.gameObject.activeInHierarchy) continue;
                    var g = o as GameObject;
                    if (g != null && !g.activeInHierarchy) continue;
                }
                yield return o;
            }
        }

        public static Object FindObjectOfType(Type type) { return LiveOfType(type, false).FirstOrDefault(); }
        public static Object FindObjectOfType(Type type, bool includeInactive) { return LiveOfType(type, includeInactive).FirstOrDefault(); }
        public static T FindObjectOfType<T>() where T : Object { return (T)FindObjectOfType(typeof(T)); }
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object { return (T)FindObjectOfType(typeof(T), includeInactive); }
        // As in the engine, the array's element type is the type asked for, so that "as T[]" works.
        internal static Object[] TypedArray(Type type, IEnumerable<Object> items)
        {
            var list = items.ToList();
            var arr = (Object[])Array.CreateInstance(typeof(Object).IsAssignableFrom(type) ? type : typeof(Object), list.Count);
            for (int i = 0; i < list.Count; i++) arr[i] = list[i];
            return arr;
        }
        public static Object[] FindObjectsOfType(Type type) { return TypedArray(type, LiveOfType(type, false)); }
        public static Object[] FindObjectsOfType(Type type, bool includeInactive) { return TypedArray(type, LiveOfType(type, includeInactive)); }
        public static T[] FindObjectsOfType<T>() where T : Object { return LiveOfType(typeof(T), false).Cast<T>().ToArray(); }
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object { return LiveOfType(typeof(T), includeInactive).Cast<T>().ToArray(); }
        public static T FindAnyObjectByType<T>() where T : Object { return FindObjectOfType<T>(); }

        public static T Instantiate<T>(T original) where T : Object { return (T)Instantiate((Object)original); }
        public static T Instantiate<T>(T original, Transform parent) where T : Object { return (T)Instantiate((Object)original, parent, false); }
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object { return (T)Instantiate((Object)original, parent, worldPositionStays); }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object { return (T)Instantiate((Object)original, position, rotation); }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object { return (T)Instantiate((Object)original, position, rotation, parent); }
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation)
        {
            var copy = Instantiate(original);
            var t = TransformOf(copy);
            if (t != null) { t.position = position; t.rotation = rotation; }
            return copy;
        }
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent)
        {
            var copy = Instantiate(original, parent, true);
            var t = TransformOf(copy);
            if (t != null) { t.position = position; t.rotation = rotation; }
            return copy;
        }
        public static Object Instantiate(Object original, Transform parent) { return Instantiate(original, parent, false); }
        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace)
        {
            var go = original as GameObject ?? (original as Component)?.gameObject;
            if (go == null) return Instantiate(original);
            var copyGo = Cloner.CloneGameObject(go, parent, instantiateInWorldSpace);
            return original is Component ? (Object)copyGo.GetComponent(original.GetType()) : copyGo;
        }
        public static Object Instantiate(Object original)
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            var go = original as GameObject ?? (original as Component)?.gameObject;
            if (go != null)
            {
                var copyGo = Cloner.CloneGameObject(go, null, true);
                return original is Component ? (Object)copyGo.GetComponent(original.GetType()) : copyGo;
            }
            var copy = Cloner.CloneAsset(original);
            copy.name = original.name + "(Clone)";
            return copy;
        }

        static Transform TransformOf(Object o) { return (o as GameObject)?.transform ?? (o as Component)?.transform; }
    }
}
