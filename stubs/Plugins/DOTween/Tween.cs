// Stand-in of the DOTween plugin (DG.Tweening): tweens and sequences that the engine stand-in's frame loop
// drives through a hidden "[DOTween]" object. They really move their values along their eases, honour delays,
// loops (restart, yoyo, incremental), relative ends and sequences (Append, Join, Insert, intervals,
// callbacks), reach their end states and fire OnStart, OnUpdate, OnComplete and OnKill.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace DG.Tweening
{
    public enum Ease { Unset, Linear, InSine, OutSine, InOutSine, InQuad, OutQuad, InOutQuad, InCubic, OutCubic, InOutCubic, InQuart, OutQuart, InOutQuart, InQuint, OutQuint, InOutQuint, InExpo, OutExpo, InOutExpo, InCirc, OutCirc, InOutCirc, InElastic, OutElastic, InOutElastic, InBack, OutBack, InOutBack, InBounce, OutBounce, InOutBounce, Flash, InFlash, OutFlash, InOutFlash }
    public enum LoopType { Restart, Yoyo, Incremental }
    public enum RotateMode { Fast, FastBeyond360, WorldAxisAdd, LocalAxisAdd }
    public enum PathType { Linear, CatmullRom, CubicBezier }
    public enum PathMode { Ignore, Full3D, TopDown2D, Sidescroller2D }
    public enum AxisConstraint { None = 0, X = 2, Y = 4, Z = 8, W = 16 }
    public enum UpdateType { Normal, Late, Fixed, Manual }

    public delegate void TweenCallback();
    public delegate void TweenCallback<in T>(T value);
    public delegate T DOGetter<out T>();
    public delegate void DOSetter<in T>(T pNewValue);

    public abstract class Tween
    {
        public object target;
        public object id;
        public float timeScale = 1f;
        public bool isRelative;
        public TweenCallback onStart, onPlay, onUpdate, onComplete, onKill, onStepComplete;
        internal float delay, duration;
        internal int loops = 1;
        internal LoopType loopType = LoopType.Restart;
        internal Ease ease = Ease.OutQuad;
        internal bool autoKill = true, isPlaying = true, isComplete, killed, started, backwards;
        internal bool inSequence;
        internal float position;       // time into the tween, without the delay, over all loops
        internal float delayElapsed;
        internal int completedLoops;

        protected Tween() { DOTween.Add(this); }

        /// <summary>The time of all loops; infinite loops count once.</summary>
        internal float FullDuration { get { return duration * (loops < 0 ? 1 : loops); } }

        internal void Update(float dt)
        {
            if (killed || !isPlaying || isComplete) return;
            dt *= timeScale;
            if (backwards) { Goto(Math.Max(0f, position - dt)); if (position <= 0f) isPlaying = false; return; }
            if (delayElapsed < delay) { delayElapsed += dt; if (delayElapsed < delay) return; dt = delayElapsed - delay; }
            Goto(position + dt);
        }

        /// <summary>Puts the tween at the time t (over all its loops) and applies its value.</summary>
        internal void Goto(float t)
        {
            // A tween whose target was destroyed is killed instead of touching it.
            var o = target as UnityEngine.Object;
            if (!ReferenceEquals(o, null) && o == null) { Kill(); return; }
            if (!started) { started = true; Startup(); onStart?.Invoke(); }
            position = t;
            bool done = loops >= 0 && t >= FullDuration;
            if (done) t = FullDuration;
            int loop = duration <= 0f ? Math.Max(0, loops - 1) : (int)(t / duration);
            float local = duration <= 0f ? 1f : t - loop * duration;
            if (loops >= 0 && loop >= loops) { loop = loops - 1; local = duration; }
            if (loop > completedLoops) { completedLoops = loop; onStepComplete?.Invoke(); }
            bool reversed = loopType == LoopType.Yoyo && loop % 2 == 1;
            float linear = duration <= 0f ? 1f : Mathf.Clamp01(local / duration);
            Apply(Eases.Evaluate(ease, reversed ? 1f - linear : linear), loopType == LoopType.Incremental ? loop : 0);
            onUpdate?.Invoke();
            if (done && !isComplete)
            {
                isComplete = true;
                onComplete?.Invoke();
                if (autoKill && !inSequence) Kill();
            }
        }

        internal void Kill()
        {
            if (killed) return;
            killed = true;
            DOTween.Remove(this);
            onKill?.Invoke();
        }

        internal void Rewind()
        {
            position = 0; delayElapsed = 0; isComplete = false; completedLoops = 0;
            if (started) Apply(0f, 0);
        }

        /// <summary>Takes the start values (when the tween first starts).</summary>
        internal abstract void Startup();
        /// <summary>Applies the eased progress e of the loop (incremental loops add loopIndex changes).</summary>
        internal abstract void Apply(float e, int loopIndex);
    }

    public abstract class Tweener : Tween { }

    /// <summary>A value of type T moved from where it is when the tween starts to its end value.</summary>
    public class TweenerCore<T> : Tweener
    {
        readonly DOGetter<T> getter;
        readonly DOSetter<T> setter;
        readonly Func<T, T, float, T> lerp;
        readonly Func<T, T, T> add;
        readonly Func<T, T, T> subtract;
        internal T startValue, endValue, changeValue;
        internal Func<T, T> adjustEnd;

        internal TweenerCore(DOGetter<T> getter, DOSetter<T> setter, T endValue, float duration, Func<T, T, float, T> lerp, Func<T, T, T> add, Func<T, T, T> subtract)
        {
            this.getter = getter; this.setter = setter; this.endValue = endValue; this.duration = duration;
            this.lerp = lerp; this.add = add; this.subtract = subtract;
        }

        internal override void Startup()
        {
            startValue = getter();
            if (isRelative && add != null) endValue = add(startValue, endValue);
            if (adjustEnd != null) endValue = adjustEnd(startValue);
            changeValue = subtract != null ? subtract(endValue, startValue) : default(T);
        }

        internal override void Apply(float e, int loopIndex)
        {
            T from = startValue, to = endValue;
            for (int i = 0; i < loopIndex && add != null; i++) { from = add(from, changeValue); to = add(to, changeValue); }
            setter(lerp(from, to, e));
        }

    }

    public sealed class Sequence : Tween
    {
        class Item { public float at; public Tween tween; public TweenCallback callback; public bool fired; }
        readonly List<Item> items = new List<Item>();
        float lastAt;

        internal Sequence() { ease = Ease.Linear; }

        internal Sequence Insert(float at, Tween t)
        {
            if (t == null) return this;
            DOTween.Remove(t);
            t.inSequence = true;
            t.isPlaying = true;
            items.Add(new Item { at = at, tween = t });
            lastAt = at;
            duration = Math.Max(duration, at + t.delay + t.FullDuration);
            return this;
        }

        internal Sequence Append(Tween t) { return Insert(duration, t); }
        internal Sequence Join(Tween t) { return Insert(lastAt, t); }
        internal Sequence AppendInterval(float interval) { duration += interval; return this; }
        internal Sequence PrependInterval(float interval)
        {
            foreach (var i in items) i.at += interval;
            duration += interval; lastAt += interval;
            return this;
        }
        internal Sequence InsertCallback(float at, TweenCallback callback)
        {
            items.Add(new Item { at = at, callback = callback });
            duration = Math.Max(duration, at);
            return this;
        }

        internal override void Startup() { }

        internal override void Apply(float e, int loopIndex)
        {
            float t = e * duration;
            foreach (var i in items.OrderBy(i => i.at))
            {
                if (i.callback != null)
                {
                    if (!i.fired && t >= i.at) { i.fired = true; i.callback(); }
                    else if (t < i.at) i.fired = false;
                    continue;
                }
                if (t < i.at && !i.tween.started) continue;
                float local = Mathf.Max(0f, t - i.at - i.tween.delay);
                if (t >= i.at + i.tween.delay) i.tween.Goto(Math.Min(local, i.tween.FullDuration));
            }
        }

        internal void KillNested() { foreach (var i in items) if (i.tween != null) i.tween.Kill(); }
    }

    /// <summary>The hidden object whose Update drives the tweens.</summary>
    public class DOTweenComponent : MonoBehaviour
    {
        internal readonly List<Tween> tweens = new List<Tween>();
        void Update()
        {
            // Each tween gets the frame's scaled Time.deltaTime, then its own timeScale in
            // Tween.Update; the global DOTween.timeScale is not applied in this stub, unlike
            // DOTween, where it scales every tween.
            foreach (var t in tweens.ToArray()) t.Update(t.timeScale == 0f ? 0f : Time.deltaTime);
        }
    }

    public static class DOTween
    {
        static DOTweenComponent driver;
        public static float timeScale = 1f;
        public static Ease defaultEaseType = Ease.OutQuad;

        static DOTweenComponent Driver
        {
            get
            {
                if (driver == null)
                {
                    var go = new GameObject("[DOTween]");
                    UnityEngine.Object.DontDestroyOnLoad(go);
                    driver = go.AddComponent<DOTweenComponent>();
                }
                return driver;
            }
        }

        internal static void Add(Tween t) { Driver.tweens.Add(t); }
        internal static void Remove(Tween t) { if (driver != null) driver.tweens.Remove(t); }

        /// <summary>The live tweens that are not inside a sequence.</summary>
        public static List<Tween> PlayingTweens() { return driver == null ? new List<Tween>() : driver.tweens.Where(t => !t.killed).ToList(); }

        public static Sequence Sequence() { return new Sequence(); }

        public static TweenerCore<float> To(DOGetter<float> getter, DOSetter<float> setter, float endValue, float duration)
        {
            return Setup(new TweenerCore<float>(getter, setter, endValue, duration, (a, b, e) => a + (b - a) * e, (a, b) => a + b, (a, b) => a - b));
        }

        public static TweenerCore<int> To(DOGetter<int> getter, DOSetter<int> setter, int endValue, float duration)
        {
            return Setup(new TweenerCore<int>(getter, setter, endValue, duration, (a, b, e) => (int)Math.Round(a + (b - a) * e), (a, b) => a + b, (a, b) => a - b));
        }

        public static TweenerCore<Vector3> To(DOGetter<Vector3> getter, DOSetter<Vector3> setter, Vector3 endValue, float duration)
        {
            return Setup(new TweenerCore<Vector3>(getter, setter, endValue, duration, Vector3.LerpUnclamped, (a, b) => a + b, (a, b) => a - b));
        }

        public static TweenerCore<Vector2> To(DOGetter<Vector2> getter, DOSetter<Vector2> setter, Vector2 endValue, float duration)
        {
            return Setup(new TweenerCore<Vector2>(getter, setter, endValue, duration, Vector2.LerpUnclamped, (a, b) => a + b, (a, b) => a - b));
        }

        public static TweenerCore<Color> To(DOGetter<Color> getter, DOSetter<Color> setter, Color endValue, float duration)
        {
            return Setup(new TweenerCore<Color>(getter, setter, endValue, duration, Color.LerpUnclamped, (a, b) => a + b, (a, b) => a - b));
        }

        public static TweenerCore<Quaternion> To(DOGetter<Quaternion> getter, DOSetter<Quaternion> setter, Quaternion endValue, float duration)
        {
            return Setup(new TweenerCore<Quaternion>(getter, setter, endValue, duration, Quaternion.SlerpUnclamped, null, null));
        }

        internal static T Setup<T>(T t) where T : Tween { t.ease = defaultEaseType; return t; }

        public static int Kill(object targetOrId, bool complete = false)
        {
            int n = 0;
            foreach (var t in PlayingTweens().Where(t => Equals(t.target, targetOrId) || Equals(t.id, targetOrId)))
            {
                if (complete) t.Goto(t.loops < 0 ? t.duration : t.FullDuration);
                if (t is Sequence s) s.KillNested();
                t.Kill(); n++;
            }
            return n;
        }


    }
}
