// Stand-in of the DOTween plugin: the settings and control extensions of tweens and sequences.
using UnityEngine;

namespace DG.Tweening
{
    public static class TweenSettingsExtensions
    {
        public static T SetEase<T>(this T t, Ease ease) where T : Tween { t.ease = ease; return t; }
        public static T SetLoops<T>(this T t, int loops) where T : Tween { t.loops = loops == 0 ? 1 : loops; return t; }
        public static T SetLoops<T>(this T t, int loops, LoopType loopType) where T : Tween { t.loops = loops == 0 ? 1 : loops; t.loopType = loopType; return t; }
        public static T SetRelative<T>(this T t) where T : Tween { t.isRelative = true; return t; }
        public static T SetRelative<T>(this T t, bool isRelative) where T : Tween { t.isRelative = isRelative; return t; }
        public static T SetDelay<T>(this T t, float delay) where T : Tween { t.delay = delay; return t; }
        public static T SetId<T>(this T t, object id) where T : Tween { t.id = id; return t; }
        public static T SetTarget<T>(this T t, object target) where T : Tween { t.target = target; return t; }
        public static T SetAutoKill<T>(this T t, bool autoKill = true) where T : Tween { t.autoKill = autoKill; return t; }
        /// <summary>
        /// Both SetUpdate overloads ignore their arguments in this stub, unlike DOTween, which
        /// stores the update type and whether the tween runs on time that Time.timeScale does not
        /// slow; here every tween runs in Update on scaled Time.deltaTime.
        /// </summary>
        public static T SetUpdate<T>(this T t, bool isIndependentUpdate) where T : Tween { return t; }
        public static T SetUpdate<T>(this T t, UpdateType updateType, bool isIndependentUpdate = false) where T : Tween { return t; }
        public static T OnStart<T>(this T t, TweenCallback action) where T : Tween { t.onStart = action; return t; }
        public static T OnPlay<T>(this T t, TweenCallback action) where T : Tween { t.onPlay = action; return t; }
        public static T OnUpdate<T>(this T t, TweenCallback action) where T : Tween { t.onUpdate = action; return t; }
        public static T OnComplete<T>(this T t, TweenCallback action) where T : Tween { t.onComplete = action; return t; }
        public static T OnStepComplete<T>(this T t, TweenCallback action) where T : Tween { t.onStepComplete = action; return t; }
        public static T OnKill<T>(this T t, TweenCallback action) where T : Tween { t.onKill = action; return t; }

        public static Sequence Append(this Sequence s, Tween t) { return s.Append(t); }
        public static Sequence Join(this Sequence s, Tween t) { return s.Join(t); }
        public static Sequence Insert(this Sequence s, float atPosition, Tween t) { return s.Insert(atPosition, t); }
        public static Sequence AppendInterval(this Sequence s, float interval) { return s.AppendInterval(interval); }
        public static Sequence PrependInterval(this Sequence s, float interval) { return s.PrependInterval(interval); }
        public static Sequence AppendCallback(this Sequence s, TweenCallback callback) { return s.InsertCallback(s.duration, callback); }
        public static Sequence InsertCallback(this Sequence s, float atPosition, TweenCallback callback) { return s.InsertCallback(atPosition, callback); }
    }

    public static class TweenExtensions
    {
        public static T Play<T>(this T t) where T : Tween { if (!t.killed) { t.backwards = false; t.isPlaying = true; t.onPlay?.Invoke(); } return t; }
        public static T Pause<T>(this T t) where T : Tween { t.isPlaying = false; return t; }
        public static void PlayForward(this Tween t) { if (!t.killed) { t.backwards = false; t.isPlaying = true; } }
        public static void Restart(this Tween t, bool includeDelay = true, float changeDelayTo = -1f)
        {
            if (t.killed) return;
            if (changeDelayTo >= 0f) t.delay = changeDelayTo;
            t.Rewind();
            if (!includeDelay) t.delayElapsed = t.delay;
            t.backwards = false; t.isPlaying = true;
        }
        /// <summary>
        /// includeDelay is ignored here and the delay is always rewound, unlike DOTween, where
        /// passing false keeps the delay skipped.
        /// </summary>
        public static void Rewind(this Tween t, bool includeDelay = true) { if (!t.killed) { t.Rewind(); t.isPlaying = false; } }
        public static void Complete(this Tween t) { if (!t.killed && !t.isComplete) t.Goto(t.loops < 0 ? t.duration : t.FullDuration); }
        public static void Kill(this Tween t, bool complete = false)
        {
            if (t == null || t.killed) return;
            if (complete) t.Complete();
            if (t is Sequence s) s.KillNested();
            t.Kill();
        }
        public static void Goto(this Tween t, float to, bool andPlay = false) { if (!t.killed) { t.Goto(to); t.isPlaying = andPlay; } }
        public static bool IsActive(this Tween t) { return t != null && !t.killed; }
        public static bool IsPlaying(this Tween t) { return t != null && !t.killed && t.isPlaying && !t.isComplete; }
        public static float Duration(this Tween t, bool includeLoops = true) { return includeLoops ? t.FullDuration : t.duration; }
        public static float Elapsed(this Tween t, bool includeLoops = true) { return includeLoops ? t.position : t.position % (t.duration <= 0 ? 1 : t.duration); }
    }
}
