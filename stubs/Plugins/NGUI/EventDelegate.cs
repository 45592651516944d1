// Stand-in for NGUI's EventDelegate (the NGUI UI plugin): a callback kept in the lists of the widgets,
// either a C# delegate or a target MonoBehaviour with a method name (called by reflection, with parameters).
// As in NGUI, the target, method and parameters are serialized (a copied widget calls the copy's target); a C#
// delegate is not.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

/// <summary>
/// Holds one callback, either a C# delegate or a target and method name, and runs it through
/// Execute. A set delegate is called directly. Otherwise the method is looked up by name from the
/// target's type through its base types, and each argument comes from the matching Parameter, built
/// on first use from the method's signature, or falls back to a default when it is null. An
/// IEnumerator result is started as a coroutine on the target. Setting target or methodName drops
/// the cached delegate and parameters. The static helpers keep lists of delegates: an Add skips
/// what Equals already finds, and one-shot entries are removed after they run.
/// </summary>
[Serializable]
public class EventDelegate
{
    public delegate void Callback();

    // A value handed to the named method: set directly (value) or read from a field/property of an object.
    [Serializable]
    public class Parameter
    {
        public UnityEngine.Object obj;
        public string field;
        object mValue;
        [NonSerialized] public Type expectedType = typeof(void);

        public Parameter() { }
        public Parameter(UnityEngine.Object obj, string field) { this.obj = obj; this.field = field; }
        public Parameter(object val) { mValue = val; }

        public object value
        {
            get
            {
                if (mValue != null) return mValue;
                if (obj != null && !string.IsNullOrEmpty(field))
                {
                    var t = obj.GetType();
                    var f = t.GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (f != null) return f.GetValue(obj);
                    var p = t.GetProperty(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (p != null) return p.GetValue(obj);
                }
                return obj;
            }
            set { mValue = value; }
        }
        public Type type { get { return mValue != null ? mValue.GetType() : obj != null ? obj.GetType() : typeof(void); } }
    }

    MonoBehaviour mTarget;
    string mMethodName;
    Parameter[] mParameters;
    [NonSerialized] Callback mCachedCallback;
    public bool oneShot;

    public EventDelegate() { }
    public EventDelegate(Callback call) { Set(call); }
    public EventDelegate(MonoBehaviour target, string methodName) { Set(target, methodName); }

    public MonoBehaviour target { get { return mTarget; } set { mTarget = value; mCachedCallback = null; mParameters = null; } }
    public string methodName { get { return mMethodName; } set { mMethodName = value; mCachedCallback = null; mParameters = null; } }

    // One Parameter per argument of the named method, made when first asked for.
    public Parameter[] parameters
    {
        get
        {
            if (mParameters == null)
            {
                var m = FindMethod();
                var ps = m != null ? m.GetParameters() : new ParameterInfo[0];
                mParameters = new Parameter[ps.Length];
                for (int i = 0; i < ps.Length; i++) mParameters[i] = new Parameter { expectedType = ps[i].ParameterType };
            }
            return mParameters;
        }
    }

    public bool isValid { get { return mCachedCallback != null || (mTarget != null && !string.IsNullOrEmpty(mMethodName)); } }
    public bool isEnabled { get { return isValid && (mTarget == null || mTarget.enabled); } }

    public void Set(Callback call)
    {
        Clear();
        if (call == null) return;
        mCachedCallback = call;
        if (call.Target is MonoBehaviour mb) { mTarget = mb; mMethodName = call.Method.Name; }
    }

    public void Set(MonoBehaviour target, string methodName) { Clear(); mTarget = target; mMethodName = methodName; }

    public void Clear() { mTarget = null; mMethodName = null; mCachedCallback = null; mParameters = null; }

    MethodInfo FindMethod()
    {
        if (mTarget == null || string.IsNullOrEmpty(mMethodName)) return null;
        for (var t = mTarget.GetType(); t != null; t = t.BaseType)
        {
            var m = t.GetMethod(mMethodName, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
            if (m != null) return m;
        }
        return null;
    }

    public bool Execute()
    {
        if (mCachedCallback != null) { mCachedCallback(); return true; }
        var m = FindMethod();
        if (m == null) { if (mTarget != null) Debug.LogError("EventDelegate: no method " + mMethodName + " on " + mTarget.GetType()); return false; }
        var ps = parameters;
        var infos = m.GetParameters();
        var args = new object[ps.Length];
        for (int i = 0; i < ps.Length; i++)
        {
            // A parameter left unset takes the method's default (or the type's empty value).
            args[i] = ps[i].value;
            if (args[i] == null && i < infos.Length)
                args[i] = infos[i].HasDefaultValue ? infos[i].DefaultValue : infos[i].ParameterType.IsValueType ? Activator.CreateInstance(infos[i].ParameterType) : null;
        }
        var result = m.Invoke(m.IsStatic ? null : mTarget, args);
        if (result is System.Collections.IEnumerator routine) mTarget.StartCoroutine(routine);
        return true;
    }

    public override string ToString() { return mTarget != null ? mTarget.GetType() + "/" + mMethodName : mCachedCallback != null ? "[delegate]" : null; }

    public override bool Equals(object obj)
    {
        if (obj is Callback cb) return mCachedCallback != null && mCachedCallback.Equals(cb);
        if (obj is EventDelegate d)
        {
            if (ReferenceEquals(this, d)) return true;
            if (mCachedCallback != null || d.mCachedCallback != null) return Equals(mCachedCallback, d.mCachedCallback);
            return mTarget == d.mTarget && mMethodName == d.mMethodName;
        }
        return false;
    }
    public override int GetHashCode() { return 0; }

    // Runs every delegate of the list; one-shot ones are dropped after their call.
    public static void Execute(List<EventDelegate> list)
    {
        if (list == null) return;
        for (int i = 0; i < list.Count; i++)
        {
            var del = list[i];
            if (del == null) continue;
            del.Execute();
            if (i >= list.Count) break;
            if (list[i] != del) continue;
            if (del.oneShot) { list.RemoveAt(i); i--; }
        }
    }

    public static bool IsValid(List<EventDelegate> list)
    {
        if (list == null) return false;
        foreach (var d in list) if (d != null && d.isValid) return true;
        return false;
    }

    public static EventDelegate Set(List<EventDelegate> list, Callback callback)
    {
        if (list == null) return null;
        var d = new EventDelegate(callback);
        list.Clear();
        list.Add(d);
        return d;
    }

    public static void Set(List<EventDelegate> list, EventDelegate del)
    {
        if (list == null) return;
        list.Clear();
        list.Add(del);
    }

    public static EventDelegate Add(List<EventDelegate> list, Callback callback) { return Add(list, callback, false); }

    public static EventDelegate Add(List<EventDelegate> list, Callback callback, bool oneShot)
    {
        if (list == null) return null;
        foreach (var d in list) if (d != null && d.Equals(callback)) return d;
        var ed = new EventDelegate(callback) { oneShot = oneShot };
        list.Add(ed);
        return ed;
    }

    public static void Add(List<EventDelegate> list, EventDelegate ev) { Add(list, ev, ev != null && ev.oneShot); }

    public static void Add(List<EventDelegate> list, EventDelegate ev, bool oneShot)
    {
        if (list == null || ev == null) return;
        foreach (var d in list) if (d != null && d.Equals(ev)) return;
        ev.oneShot = oneShot;
        list.Add(ev);
    }

    public static bool Remove(List<EventDelegate> list, Callback callback)
    {
        if (list == null) return false;
        for (int i = 0; i < list.Count; i++) if (list[i] != null && list[i].Equals(callback)) { list.RemoveAt(i); return true; }
        return false;
    }

    public static bool Remove(List<EventDelegate> list, EventDelegate ev)
    {
        if (list == null) return false;
        for (int i = 0; i < list.Count; i++) if (list[i] != null && list[i].Equals(ev)) { list.RemoveAt(i); return true; }
        return false;
    }
}
