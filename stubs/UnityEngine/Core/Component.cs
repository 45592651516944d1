// Stand-in of the Unity engine: components and the behaviour lifecycle (Awake, OnEnable, Start, OnDisable, OnDestroy).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Component answers every component query and message by forwarding it to the GameObject given
    /// through Attach. Behaviour keeps flags for Awake, OnEnable and destruction; GameObject
    /// activation, enabled changes and DestroyNow use them so that Awake runs once, OnEnable runs
    /// only when it has not already, and OnDestroy runs only after Awake. Lifecycle finds these
    /// messages by reflection, stops its search at the engine's own classes, and caches each result
    /// (a miss included) under a lock. It logs exceptions the message throws and starts a returned
    /// IEnumerator as a coroutine on a MonoBehaviour.
    /// </summary>
    public class Component : Object
    {
        GameObject owner;
        internal void Attach(GameObject go) { owner = go; }

        public GameObject gameObject { get { return owner; } }
        public Transform transform { get { return owner == null ? null : owner.transform; } }
        public override string name { get { return owner == null ? base.name : owner.name; } set { if (owner != null) owner.name = value; else base.name = value; } }
        public string tag { get { return owner.tag; } set { owner.tag = value; } }
        public bool CompareTag(string tag) { return owner.CompareTag(tag); }

        public Component GetComponent(Type type) { return owner.GetComponent(type); }
        public T GetComponent<T>() { return owner.GetComponent<T>(); }
        public Component GetComponent(string type) { return owner.GetComponent(type); }
        public bool TryGetComponent<T>(out T component) { return owner.TryGetComponent(out component); }
        public Component[] GetComponents(Type type) { return owner.GetComponents(type); }
        public T[] GetComponents<T>() { return owner.GetComponents<T>(); }
        public void GetComponents<T>(List<T> results) { owner.GetComponents(results); }
        public Component GetComponentInChildren(Type t) { return owner.GetComponentInChildren(t); }
        public Component GetComponentInChildren(Type t, bool includeInactive) { return owner.GetComponentInChildren(t, includeInactive); }
        public T GetComponentInChildren<T>() { return owner.GetComponentInChildren<T>(); }
        public T GetComponentInChildren<T>(bool includeInactive) { return owner.GetComponentInChildren<T>(includeInactive); }
        public Component[] GetComponentsInChildren(Type t, bool includeInactive = false) { return owner.GetComponentsInChildren(t, includeInactive); }
        public T[] GetComponentsInChildren<T>() { return owner.GetComponentsInChildren<T>(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return owner.GetComponentsInChildren<T>(includeInactive); }
        public void GetComponentsInChildren<T>(List<T> results) { owner.GetComponentsInChildren(results); }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { owner.GetComponentsInChildren(includeInactive, results); }
        public Component GetComponentInParent(Type t) { return owner.GetComponentInParent(t); }
        public T GetComponentInParent<T>() { return owner.GetComponentInParent<T>(); }
        public T GetComponentInParent<T>(bool includeInactive) { return owner.GetComponentInParent<T>(includeInactive); }
        public Component[] GetComponentsInParent(Type t, bool includeInactive = false) { return owner.GetComponentsInParent(t, includeInactive); }
        public T[] GetComponentsInParent<T>() { return owner.GetComponentsInParent<T>(); }
        public T[] GetComponentsInParent<T>(bool includeInactive) { return owner.GetComponentsInParent<T>(includeInactive); }

        public void SendMessage(string methodName) { owner.SendMessage(methodName); }
        public void SendMessage(string methodName, object value) { owner.SendMessage(methodName, value); }
        public void SendMessage(string methodName, SendMessageOptions options) { owner.SendMessage(methodName, options); }
        public void SendMessage(string methodName, object value, SendMessageOptions options) { owner.SendMessage(methodName, value, options); }
        public void SendMessageUpwards(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver) { owner.SendMessageUpwards(methodName, value, options); }
        public void BroadcastMessage(string methodName) { owner.BroadcastMessage(methodName); }
        public void BroadcastMessage(string methodName, object parameter) { owner.BroadcastMessage(methodName, parameter); }
        public void BroadcastMessage(string methodName, SendMessageOptions options) { owner.BroadcastMessage(methodName, options); }
        public void BroadcastMessage(string methodName, object parameter, SendMessageOptions options) { owner.BroadcastMessage(methodName, parameter, options); }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            if (owner != null && !owner.destroyed && !(this is Transform))
            {
                var b = this as Behaviour;
                if (b != null) b.OnDestroying(owner.activeInHierarchy);
                owner.components.Remove(this);
            }
            base.DestroyNow();
        }
    }

    public class Behaviour : Component
    {
        bool enabledValue = true;
        internal bool awoken, onEnableCalled, started, destroying;

        public bool enabled
        {
            get { return enabledValue; }
            set
            {
                if (enabledValue == value) return;
                enabledValue = value;
                EnabledChanged();
                if (gameObject == null || !gameObject.activeInHierarchy || !awoken) return;
                if (value) CallEnable(); else CallDisable();
            }
        }
        public bool isActiveAndEnabled { get { return enabledValue && gameObject != null && gameObject.activeInHierarchy; } }
        internal void SetEnabledSilently(bool value) { enabledValue = value; }
        // Engine types that act on their own enabled changes (their OnEnable/OnDisable are not called).
        internal virtual void EnabledChanged() { }

        internal void OnHierarchyActivated()
        {
            if (destroyed) return;
            if (!awoken)
            {
                awoken = true;
                Engine.Register(this);
                Lifecycle.Call(this, "Awake");
                if (destroyed || !gameObject.activeInHierarchy) return;
            }
            if (enabledValue && !onEnableCalled) CallEnable();
        }
        internal void OnHierarchyDeactivated()
        {
            if (onEnableCalled) CallDisable();
            var mb = this as MonoBehaviour;
            if (mb != null) mb.StopAllCoroutines();
        }
        void CallEnable() { onEnableCalled = true; Lifecycle.Call(this, "OnEnable"); }
        void CallDisable() { onEnableCalled = false; Lifecycle.Call(this, "OnDisable"); }

        internal void OnDestroying(bool wasActive)
        {
            if (destroyed || destroying) return;
            destroying = true;
            if (onEnableCalled) CallDisable();
            var mb = this as MonoBehaviour;
            if (mb != null) mb.StopAllCoroutines();
            if (awoken) Lifecycle.Call(this, "OnDestroy");
            Engine.Unregister(this);
        }
    }

    // Finds and calls the engine's message methods (private or public, in the class or a base class).
    static class Lifecycle
    {
        const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        static readonly Dictionary<(Type, string), MethodInfo> cache = new Dictionary<(Type, string), MethodInfo>();

        internal static MethodInfo Find(Type type, string name)
        {
            MethodInfo m;
            lock (cache)
            {
                if (cache.TryGetValue((type, name), out m)) return m;
                for (var t = type; t != null && m == null && t.Assembly != typeof(Object).Assembly; t = t.BaseType)
                    m = t.GetMethod(name, Flags | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                cache[(type, name)] = m;
            }
            return m;
        }

        internal static bool Has(object target, string name) { return Find(target.GetType(), name) != null; }

        internal static void Call(object target, string name)
        {
            var m = Find(target.GetType(), name);
            if (m == null) return;
            try
            {
                var routine = m.Invoke(target, null) as IEnumerator;
                var mb = target as MonoBehaviour;
                if (routine != null && mb != null) mb.StartCoroutine(routine);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }
    }
}
