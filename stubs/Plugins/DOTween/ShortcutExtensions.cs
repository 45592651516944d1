// Stand-in of the DOTween plugin: the shortcut tweens of transforms (move, rotate, scale, punch, shake, path,
// look-at), cameras (field of view, orthographic size) and materials (colour, float). Punches and shakes wobble around the value that the transform had and end back on it.
using System;
using UnityEngine;

namespace DG.Tweening
{
    public static class ShortcutExtensions
    {
        static TweenerCore<Vector3> V3(Component target, DOGetter<Vector3> get, DOSetter<Vector3> set, Vector3 end, float duration)
        {
            var t = DOTween.To(get, set, end, duration); t.target = target; return t;
        }

        static TweenerCore<float> F(object target, DOGetter<float> get, DOSetter<float> set, float end, float duration)
        {
            var t = DOTween.To(get, set, end, duration); t.target = target; return t;
        }

        /// <summary>
        /// The snapping argument of these move shortcuts, and of DOShakePosition, is ignored in
        /// this stub, unlike DOTween, where true rounds every applied value to whole numbers.
        /// </summary>
        public static TweenerCore<Vector3> DOMove(this Transform target, Vector3 endValue, float duration, bool snapping = false) { return V3(target, () => target.position, v => target.position = v, endValue, duration); }
        public static TweenerCore<float> DOMoveY(this Transform target, float endValue, float duration, bool snapping = false) { return F(target, () => target.position.y, y => { var p = target.position; p.y = y; target.position = p; }, endValue, duration); }
        public static TweenerCore<Vector3> DOLocalMove(this Transform target, Vector3 endValue, float duration, bool snapping = false) { return V3(target, () => target.localPosition, v => target.localPosition = v, endValue, duration); }
        public static TweenerCore<float> DOLocalMoveX(this Transform target, float endValue, float duration, bool snapping = false) { return F(target, () => target.localPosition.x, x => { var p = target.localPosition; p.x = x; target.localPosition = p; }, endValue, duration); }
        public static TweenerCore<float> DOLocalMoveY(this Transform target, float endValue, float duration, bool snapping = false) { return F(target, () => target.localPosition.y, y => { var p = target.localPosition; p.y = y; target.localPosition = p; }, endValue, duration); }

        public static TweenerCore<Vector3> DOScale(this Transform target, Vector3 endValue, float duration) { return V3(target, () => target.localScale, v => target.localScale = v, endValue, duration); }
        public static TweenerCore<Vector3> DOScale(this Transform target, float endValue, float duration) { return DOScale(target, new Vector3(endValue, endValue, endValue), duration); }
        public static TweenerCore<float> DOScaleX(this Transform target, float endValue, float duration) { return F(target, () => target.localScale.x, x => { var s = target.localScale; s.x = x; target.localScale = s; }, endValue, duration); }
        public static TweenerCore<float> DOScaleY(this Transform target, float endValue, float duration) { return F(target, () => target.localScale.y, y => { var s = target.localScale; s.y = y; target.localScale = s; }, endValue, duration); }
        public static TweenerCore<float> DOScaleZ(this Transform target, float endValue, float duration) { return F(target, () => target.localScale.z, z => { var s = target.localScale; s.z = z; target.localScale = s; }, endValue, duration); }

        static TweenerCore<Vector3> Rotate(Transform target, bool local, Vector3 endValue, float duration, RotateMode mode)
        {
            Quaternion startRotation = Quaternion.identity;
            DOGetter<Vector3> get = () => local ? target.localEulerAngles : target.eulerAngles;
            DOSetter<Vector3> set = v => { if (local) target.localEulerAngles = v; else target.eulerAngles = v; };
            if (mode == RotateMode.LocalAxisAdd || mode == RotateMode.WorldAxisAdd)
            {
                get = () => { startRotation = local ? target.localRotation : target.rotation; return Vector3.zero; };
                set = v =>
                {
                    var q = mode == RotateMode.LocalAxisAdd ? startRotation * Quaternion.Euler(v) : Quaternion.Euler(v) * startRotation;
                    if (local) target.localRotation = q; else target.rotation = q;
                };
            }
            var t = V3(target, get, set, endValue, duration);
            if (mode == RotateMode.Fast)
                t.adjustEnd = start => start + new Vector3(Mathf.DeltaAngle(start.x, t.endValue.x), Mathf.DeltaAngle(start.y, t.endValue.y), Mathf.DeltaAngle(start.z, t.endValue.z));
            return t;
        }

        public static TweenerCore<Vector3> DORotate(this Transform target, Vector3 endValue, float duration, RotateMode mode = RotateMode.Fast) { return Rotate(target, false, endValue, duration, mode); }
        public static TweenerCore<Vector3> DOLocalRotate(this Transform target, Vector3 endValue, float duration, RotateMode mode = RotateMode.Fast) { return Rotate(target, true, endValue, duration, mode); }

        public static TweenerCore<Quaternion> DORotateQuaternion(this Transform target, Quaternion endValue, float duration)
        {
            var t = DOTween.To(() => target.rotation, q => target.rotation = q, endValue, duration); t.target = target; return t;
        }


        public static TweenerCore<Quaternion> DOLookAt(this Transform target, Vector3 towards, float duration, AxisConstraint axisConstraint = AxisConstraint.None, Vector3? up = null)
        {
            var t = DOTween.To(() => target.rotation, q => target.rotation = q, Quaternion.identity, duration);
            t.target = target;
            t.adjustEnd = start =>
            {
                var dir = towards - target.position;
                if (axisConstraint == AxisConstraint.X) dir.x = 0; else if (axisConstraint == AxisConstraint.Y) dir.y = 0; else if (axisConstraint == AxisConstraint.Z) dir.z = 0;
                return dir == Vector3.zero ? start : Quaternion.LookRotation(dir, up ?? Vector3.up);
            };
            return t;
        }

        // A wobble around the value that the transform has at the start: offset(t) for t in 0..1, zero at the end.
        static TweenerCore<float> Wobble(Transform target, float duration, Func<Transform, Vector3> get, Action<Transform, Vector3> set, Func<float, Vector3> offset)
        {
            Vector3 origin = Vector3.zero;
            float progress = 0f;
            var t = F(target, () => { origin = get(target); return 0f; }, p => { progress = p; set(target, origin + (p >= 1f ? Vector3.zero : offset(p))); }, 1f, duration);
            t.ease = Ease.Linear;
            return t;
        }

        static Func<float, Vector3> Shake(Vector3 strength, int vibrato, float randomness, bool fadeOut)
        {
            // Randomness only feeds the seed here, so each shake point gets a fully random
            // direction, unlike DOTween, where randomness (0 to 180) limits how far each new
            // direction may turn from the previous one; equal vibrato and randomness also replay
            // the same shake every time.
            var random = new System.Random(vibrato * 7919 + (int)(randomness * 31));
            int steps = Math.Max(1, vibrato);
            var points = new Vector3[steps + 1];
            for (int i = 0; i < steps; i++)
            {
                var dir = new Vector3((float)random.NextDouble() * 2f - 1f, (float)random.NextDouble() * 2f - 1f, (float)random.NextDouble() * 2f - 1f).normalized;
                float fade = fadeOut ? 1f - (float)i / steps : 1f;
                points[i] = Vector3.Scale(dir, strength) * fade;
            }
            points[steps] = Vector3.zero;
            return p =>
            {
                float f = p * steps; int i = Math.Min(steps - 1, (int)f);
                return Vector3.Lerp(i == 0 ? Vector3.zero : points[i - 1], points[i], f - i);
            };
        }

        static Func<float, Vector3> Punch(Vector3 punch, int vibrato, float elasticity)
        {
            return p => punch * ((float)Math.Sin(p * Math.PI * Math.Max(1, vibrato)) * (1f - p) * (p < 1f / Math.Max(1, vibrato) ? 1f : Mathf.Clamp01(elasticity)));
        }

        public static TweenerCore<float> DOShakePosition(this Transform target, float duration, float strength = 1f, int vibrato = 10, float randomness = 90f, bool snapping = false, bool fadeOut = true)
        { return DOShakePosition(target, duration, Vector3.one * strength, vibrato, randomness, snapping, fadeOut); }
        public static TweenerCore<float> DOShakePosition(this Transform target, float duration, Vector3 strength, int vibrato = 10, float randomness = 90f, bool snapping = false, bool fadeOut = true)
        { return Wobble(target, duration, tr => tr.localPosition, (tr, v) => tr.localPosition = v, Shake(strength, vibrato, randomness, fadeOut)); }
        public static TweenerCore<float> DOShakeRotation(this Transform target, float duration, float strength = 90f, int vibrato = 10, float randomness = 90f, bool fadeOut = true)
        { return DOShakeRotation(target, duration, Vector3.one * strength, vibrato, randomness, fadeOut); }
        public static TweenerCore<float> DOShakeRotation(this Transform target, float duration, Vector3 strength, int vibrato = 10, float randomness = 90f, bool fadeOut = true)
        { return Wobble(target, duration, tr => tr.localEulerAngles, (tr, v) => tr.localEulerAngles = v, Shake(strength, vibrato, randomness, fadeOut)); }
        public static TweenerCore<float> DOShakeScale(this Transform target, float duration, float strength = 1f, int vibrato = 10, float randomness = 90f, bool fadeOut = true)
        { return DOShakeScale(target, duration, Vector3.one * strength, vibrato, randomness, fadeOut); }
        public static TweenerCore<float> DOShakeScale(this Transform target, float duration, Vector3 strength, int vibrato = 10, float randomness = 90f, bool fadeOut = true)
        { return Wobble(target, duration, tr => tr.localScale, (tr, v) => tr.localScale = v, Shake(strength, vibrato, randomness, fadeOut)); }

        public static TweenerCore<float> DOPunchScale(this Transform target, Vector3 punch, float duration, int vibrato = 10, float elasticity = 1f)
        { return Wobble(target, duration, tr => tr.localScale, (tr, v) => tr.localScale = v, Punch(punch, vibrato, elasticity)); }

        /// <summary>Moves along the waypoints, from where the transform is, straight or through a Catmull-Rom curve.</summary>
        public static TweenerCore<float> DOPath(this Transform target, Vector3[] path, float duration, PathType pathType = PathType.Linear, PathMode pathMode = PathMode.Full3D, int resolution = 10, Color? gizmoColor = null)
        {
            // pathMode, resolution and gizmoColor are ignored in this stub, and each segment
            // between waypoints gets an equal share of the duration whatever its length, unlike
            // DOTween, which moves at an even speed along the whole path.
            Vector3[] points = null;
            var t = F(target, () => { points = new Vector3[path.Length + 1]; points[0] = target.position; Array.Copy(path, 0, points, 1, path.Length); return 0f; },
                p => target.position = PathPoint(points, pathType, p), 1f, duration);
            return t;
        }

        static Vector3 PathPoint(Vector3[] pts, PathType type, float p)
        {
            if (pts.Length == 1) return pts[0];
            int segments = pts.Length - 1;
            float f = Mathf.Clamp01(p) * segments; int i = Math.Min(segments - 1, (int)f); float u = f - i;
            if (type == PathType.Linear) return Vector3.LerpUnclamped(pts[i], pts[i + 1], u);
            // CubicBezier paths also take this Catmull-Rom branch in this stub, unlike DOTween,
            // which reads the extra waypoints of a CubicBezier path as control points.
            Vector3 p0 = pts[Math.Max(0, i - 1)], p1 = pts[i], p2 = pts[i + 1], p3 = pts[Math.Min(pts.Length - 1, i + 2)];
            return 0.5f * (2f * p1 + (p2 - p0) * u + (2f * p0 - 5f * p1 + 4f * p2 - p3) * u * u + (3f * p1 - p0 - 3f * p2 + p3) * u * u * u);
        }

        public static TweenerCore<float> DOFieldOfView(this Camera target, float endValue, float duration) { return F(target, () => target.fieldOfView, v => target.fieldOfView = v, endValue, duration); }
        public static TweenerCore<float> DOOrthoSize(this Camera target, float endValue, float duration) { return F(target, () => target.orthographicSize, v => target.orthographicSize = v, endValue, duration); }

        public static TweenerCore<Color> DOColor(this Material target, Color endValue, float duration) { return DOColor(target, endValue, "_Color", duration); }
        public static TweenerCore<Color> DOColor(this Material target, Color endValue, string property, float duration)
        {
            var t = DOTween.To(() => target.GetColor(property), c => target.SetColor(property, c), endValue, duration); t.target = target; return t;
        }
        public static TweenerCore<float> DOFloat(this Material target, float endValue, string property, float duration) { return F(target, () => target.GetFloat(property), v => target.SetFloat(property, v), endValue, duration); }

        /// <summary>Kills the tweens of the target; complete puts them at their end first.</summary>
        public static int DOKill(this Component target, bool complete = false) { return DOTween.Kill(target, complete); }
        public static int DOKill(this Material target, bool complete = false) { return DOTween.Kill(target, complete); }
    }
}
