// Stand-in of the Unity engine: game objects, their components and active state.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum SendMessageOptions { RequireReceiver, DontRequireReceiver }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        bool activeSelfValue = true;
        string tagValue = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, true) { }
        public GameObject(string name, params Type[] components) : this(name, false)
        {
            foreach (var t in components) AddComponentInactive(t);
            ActivateCopy(true);
        }
        internal GameObject(string name, bool active)
        {
            this.name = name;
            activeSelfValue = active;
            scene = SceneManagement.SceneManager.GetActiveScene();
            var t = new Transform();
            t.Attach(this);
            components.Add(t);
        }

        public Transform transform { get { return (Transform)components[0]; } }
        public GameObject gameObject { get { return this; } }
        /// <summary>
        /// Any int is stored here, while the engine accepts only layers 0 to 31 and logs an error
        /// otherwise.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string is taken as a tag and null becomes Untagged, whereas the engine throws for a
        /// tag that is not defined in the project.
        /// </summary>
        public string tag { get { return tagValue; } set { tagValue = value ?? "Untagged"; } }
        public SceneManagement.Scene scene { get; internal set; }
        public bool activeSelf { get { return activeSelfValue; } }
        public bool activeInHierarchy
        {
            get
            {
                if (destroyed || !activeSelfValue) return false;
                var p = transform.parent;
                return p == null || p.gameObject.activeInHierarchy;
            }
        }
        [Obsolete] public bool active { get { return activeSelf; } set { SetActive(value); } }

        public void SetActive(bool value)
        {
            if (activeSelfValue == value) return;
            bool was = activeInHierarchy;
            activeSelfValue = value;
            bool now = activeInHierarchy;
            if (was != now) HierarchyActivationChanged(now);
        }
        [Obsolete] public void SetActiveRecursively(bool state) { SetActive(state); foreach (Transform c in transform) c.gameObject.SetActiveRecursively(state); }

        internal void SetActiveSilently(bool value) { activeSelfValue = value; }

        // Runs Awake/OnEnable (or OnDisable) through the subtree whose active-in-hierarchy state changed.
        internal void HierarchyActivationChanged(bool nowActive)
        {
            foreach (var c in components.ToArray())
            {
                var b = c as Behaviour;
                if (b == null || c.destroyed) continue;
                if (nowActive) b.OnHierarchyActivated(); else b.OnHierarchyDeactivated();
            }
            foreach (Transform child in transform.Children())
                if (child.gameObject.activeSelf) child.gameObject.HierarchyActivationChanged(nowActive);
        }

        internal void ActivateCopy(bool active)
        {
            activeSelfValue = active;
            if (activeInHierarchy) HierarchyActivationChanged(true);
        }

        internal Component AddComponentInactive(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            if (c is MonoBehaviour) Cloner.InitSerialized(c);
            c.Attach(this);
            components.Add(c);
            return c;
        }

        public Component AddComponent(Type componentType)
        {
            foreach (RequireComponent req in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var t in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                    if (t != null && GetComponent(t) == null) AddComponent(t);
            var c = AddComponentInactive(componentType);
            // As in the engine, a new mesh collider takes the mesh of the object's mesh filter.
            var mc = c as MeshCollider;
            if (mc != null) mc.sharedMesh = GetComponent<MeshFilter>()?.sharedMesh;
            var b = c as Behaviour;
            if (b != null && activeInHierarchy) b.OnHierarchyActivated();
            return c;
        }
        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        internal IEnumerable<Component> Live() { return components.Where(c => !c.destroyed); }

        public Component GetComponent(Type type) { return Live().FirstOrDefault(type.IsInstanceOfType); }
        public T GetComponent<T>() { return (T)(object)GetComponent(typeof(T)); }
        public Component GetComponent(string type) { return Live().FirstOrDefault(c => c.GetType().Name == type); }
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        static Component[] Typed(Type type, IEnumerable<Component> items)
        {
            if (!typeof(Component).IsAssignableFrom(type)) return items.ToArray();
            return (Component[])TypedArray(type, items);
        }
        public Component[] GetComponents(Type type) { return Typed(type, Live().Where(type.IsInstanceOfType)); }
        public T[] GetComponents<T>() { return Live().Where(c => c is T).Cast<T>().ToArray(); }
        public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(GetComponents<T>()); }

        IEnumerable<GameObject> SelfAndDescendants(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (Transform child in transform.Children())
                foreach (var g in child.gameObject.SelfAndDescendants(includeInactive)) yield return g;
        }
        public Component GetComponentInChildren(Type type) { return GetComponentInChildren(type, false); }
        // As in the engine, the object's own component is found whether or not the object is active.
        public Component GetComponentInChildren(Type type, bool includeInactive) { return GetComponentsInChildren(type, true).FirstOrDefault(c => c.gameObject == this) ?? GetComponentsInChildren(type, includeInactive).FirstOrDefault(); }
        public T GetComponentInChildren<T>() { return GetComponentInChildren<T>(false); }
        public T GetComponentInChildren<T>(bool includeInactive) { return (T)(object)GetComponentInChildren(typeof(T), includeInactive); }
        public Component[] GetComponentsInChildren(Type type) { return GetComponentsInChildren(type, false); }
        public Component[] GetComponentsInChildren(Type type, bool includeInactive)
        {
            return Typed(type, SelfAndDescendants(includeInactive).SelectMany(g => g.GetComponents(type)));
        }
        public T[] GetComponentsInChildren<T>() { return GetComponentsInChildren<T>(false); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return GetComponentsInChildren(typeof(T), includeInactive).Cast<T>().ToArray(); }
        public void GetComponentsInChildren<T>(List<T> results) { GetComponentsInChildren(false, results); }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(GetComponentsInChildren<T>(includeInactive)); }

        public Component[] GetComponentsInParent(Type type, bool includeInactive = false)
        {
            var list = new List<Component>();
            for (var t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy) list.AddRange(t.gameObject.GetComponents(type));
            return Typed(type, list);
        }
        public Component GetComponentInParent(Type type) { return GetComponentsInParent(type).FirstOrDefault(); }
        public T GetComponentInParent<T>() { return (T)(object)GetComponentInParent(typeof(T)); }
        public T GetComponentInParent<T>(bool includeInactive) { return GetComponentsInParent(typeof(T), includeInactive).Cast<T>().FirstOrDefault(); }
        public T[] GetComponentsInParent<T>() { return GetComponentsInParent<T>(false); }
        public T[] GetComponentsInParent<T>(bool includeInactive) { return GetComponentsInParent(typeof(T), includeInactive).Cast<T>().ToArray(); }

        /// <summary>
        /// This is a plain string comparison, so an undefined tag gives false here, where the
        /// engine logs an error.
        /// </summary>
        public bool CompareTag(string tag) { return tagValue == tag; }

        public void SendMessage(string methodName) { SendMessage(methodName, null, SendMessageOptions.RequireReceiver); }
        public void SendMessage(string methodName, object value) { SendMessage(methodName, value, SendMessageOptions.RequireReceiver); }
        public void SendMessage(string methodName, SendMessageOptions options) { SendMessage(methodName, null, options); }
        public void SendMessage(string methodName, object value, SendMessageOptions options)
        {
            bool received = false;
            foreach (var c in Live().OfType<MonoBehaviour>().ToArray())
                received |= Messages.Invoke(c, methodName, value);
            if (!received && options == SendMessageOptions.RequireReceiver)
                Debug.LogError("SendMessage " + methodName + " has no receiver! (" + name + (value == null ? "" : ", " + value.GetType().Name) + ")");
        }
        /// <summary>
        /// The options argument is ignored: each object up the parent chain is sent the message
        /// with DontRequireReceiver, so no error is logged when nothing receives it, unlike the
        /// engine under RequireReceiver.
        /// </summary>
        public void SendMessageUpwards(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            for (var t = transform; t != null; t = t.parent) t.gameObject.SendMessage(methodName, value, SendMessageOptions.DontRequireReceiver);
        }
        public void SendMessageUpwards(string methodName, SendMessageOptions options) { SendMessageUpwards(methodName, null, options); }
        public void BroadcastMessage(string methodName) { BroadcastMessage(methodName, null, SendMessageOptions.RequireReceiver); }
        public void BroadcastMessage(string methodName, object parameter) { BroadcastMessage(methodName, parameter, SendMessageOptions.RequireReceiver); }
        public void BroadcastMessage(string methodName, SendMessageOptions options) { BroadcastMessage(methodName, null, options); }
        /// <summary>
        /// Here too the options are ignored, and a message that no active object receives logs
        /// nothing, whereas the engine logs an error under RequireReceiver.
        /// </summary>
        public void BroadcastMessage(string methodName, object parameter, SendMessageOptions options)
        {
            foreach (var g in SelfAndDescendants(false).ToArray()) g.SendMessage(methodName, parameter, SendMessageOptions.DontRequireReceiver);
        }

        public static GameObject Find(string name)
        {
            if (name == null) return null;
            if (name.Contains("/"))
            {
                var parts = name.TrimStart('/').Split('/');
                foreach (var root in LiveOfType(typeof(GameObject), false).Cast<GameObject>().Where(g => g.transform.parent == null && g.name == parts[0]))
                {
                    var t = parts.Length == 1 ? root.transform : root.transform.Find(string.Join("/", parts.Skip(1)));
                    if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
                }
                return null;
            }
            return (GameObject)LiveOfType(typeof(GameObject), false).FirstOrDefault(g => g.name == name);
        }
        public static GameObject FindWithTag(string tag) { return FindGameObjectWithTag(tag); }
        public static GameObject FindGameObjectWithTag(string tag) { return FindGameObjectsWithTag(tag).FirstOrDefault(); }
        /// <summary>
        /// An undefined tag gives an empty array here; the engine throws for it.
        /// </summary>
        public static GameObject[] FindGameObjectsWithTag(string tag) { return LiveOfType(typeof(GameObject), false).Cast<GameObject>().Where(g => g.tag == tag).ToArray(); }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            OnDestroying();
            foreach (Transform child in transform.Children().ToArray()) child.gameObject.DestroyNow();
            foreach (var c in components.ToArray().Reverse()) c.DestroyNow();
            var p = transform.parent;
            if (p != null) p.RemoveChild(transform);
            base.DestroyNow();
        }

        // As in the engine, every OnDestroy of the object and its children runs before any of their components goes.
        void OnDestroying()
        {
            foreach (Transform child in transform.Children().ToArray()) child.gameObject.OnDestroying();
            bool wasActive = activeInHierarchy;
            foreach (var c in components.ToArray().Reverse())
            {
                var b = c as Behaviour;
                if (b != null) b.OnDestroying(wasActive);
            }
        }
    }

    // SendMessage's lookup: a method of that name on the component, with no parameter or one that takes the value.
    static class Messages
    {
        const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        internal static bool Invoke(object target, string methodName, object value)
        {
            for (var type = target.GetType(); type != null; type = type.BaseType)
            {
                foreach (var m in type.GetMethods(Flags | BindingFlags.DeclaredOnly))
                {
                    if (m.Name != methodName) continue;
                    var ps = m.GetParameters();
                    object[] args;
                    if (ps.Length == 0) args = null;
                    else if (ps.Length == 1 && (value == null ? !ps[0].ParameterType.IsValueType : ps[0].ParameterType.IsInstanceOfType(value))) args = new[] { value };
                    else continue;
                    object result;
                    try { result = m.Invoke(target, args); }
                    catch (TargetInvocationException e) { Debug.LogException(e.InnerException); return true; }
                    var routine = result as System.Collections.IEnumerator;
                    var mb = target as MonoBehaviour;
                    if (routine != null && mb != null) mb.StartCoroutine(routine);
                    return true;
                }
            }
            return false;
        }
    }
}
