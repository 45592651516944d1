// Stand-in of the Unity engine: UnityEvent and UnityAction. Listeners added in code are called in order;
// there are no persistent (inspector) listeners since scenes are not written.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
    public delegate void UnityAction<T0, T1, T2>(T0 arg0, T1 arg1, T2 arg2);
    public delegate void UnityAction<T0, T1, T2, T3>(T0 arg0, T1 arg1, T2 arg2, T3 arg3);


    [Serializable]
    public abstract class UnityEventBase
    {
        public abstract void RemoveAllListeners();
    }

    [Serializable]
    public abstract class UnityEventOf<TDelegate> : UnityEventBase where TDelegate : Delegate
    {
        [NonSerialized] protected readonly List<TDelegate> listeners = new List<TDelegate>();
        public void AddListener(TDelegate call) { if (call != null) listeners.Add(call); }
        public void RemoveListener(TDelegate call) { listeners.Remove(call); }
        public override void RemoveAllListeners() { listeners.Clear(); }
    }

    [Serializable] public class UnityEvent : UnityEventOf<UnityAction> { public void Invoke() { foreach (var l in listeners.ToArray()) l(); } }
    [Serializable] public class UnityEvent<T0> : UnityEventOf<UnityAction<T0>> { public void Invoke(T0 a) { foreach (var l in listeners.ToArray()) l(a); } }
    [Serializable] public class UnityEvent<T0, T1> : UnityEventOf<UnityAction<T0, T1>> { public void Invoke(T0 a, T1 b) { foreach (var l in listeners.ToArray()) l(a, b); } }
    [Serializable] public class UnityEvent<T0, T1, T2> : UnityEventOf<UnityAction<T0, T1, T2>> { public void Invoke(T0 a, T1 b, T2 c) { foreach (var l in listeners.ToArray()) l(a, b, c); } }
}
