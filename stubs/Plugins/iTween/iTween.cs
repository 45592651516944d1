// Stand-in for iTween (the Pixelplacement tween script): each call adds a tween component to the object,
// which eases the value over "time" (after "delay") on the engine's frame loop, applies the end state,
// sends "onupdate" each frame and "oncomplete" (with "oncompleteparams") to its target at the end, then
// removes itself. Looping tweens ("looptype" loop/pingPong) run until stopped and never complete.
using System;
using System.Collections;
using UnityEngine;

public class iTween : MonoBehaviour
{
    public enum EaseType
    {
        easeInQuad, easeOutQuad, easeInOutQuad, easeInCubic, easeOutCubic, easeInOutCubic, easeInQuart, easeOutQuart, easeInOutQuart,
        easeInQuint, easeOutQuint, easeInOutQuint, easeInSine, easeOutSine, easeInOutSine, easeInExpo, easeOutExpo, easeInOutExpo,
        easeInCirc, easeOutCirc, easeInOutCirc, linear, spring, easeInBounce, easeOutBounce, easeInOutBounce, easeInBack, easeOutBack,
        easeInOutBack, easeInElastic, easeOutElastic, easeInOutElastic, punch
    }
    public enum LoopType { none, loop, pingPong }

    enum Kind { MoveTo, MoveBy, ScaleTo, RotateTo, RotateBy, PunchScale, ShakePosition, FadeTo, ValueTo }

    public float time, delay;
    public EaseType easeType = EaseType.easeOutExpo;
    public LoopType loopType = LoopType.none;
    bool isRunning;

    Kind kind;
    Hashtable args;
    bool isLocal, started, reverse;
    float elapsed;
    Vector3 from3, to3, start3;
    Vector3[] path;
    object fromValue, toValue;

    public static Hashtable Hash(params object[] args)
    {
        var table = new Hashtable(args.Length / 2);
        if (args.Length % 2 != 0) { Debug.LogError("Tween Error: Hash requires an even number of arguments!"); return null; }
        for (int i = 0; i < args.Length - 1; i += 2) table.Add(args[i], args[i + 1]);
        return table;
    }

    public static void MoveTo(GameObject target, Hashtable args) { Launch(target, args, Kind.MoveTo); }
    public static void MoveBy(GameObject target, Hashtable args) { Launch(target, args, Kind.MoveBy); }
    public static void ScaleTo(GameObject target, Hashtable args) { Launch(target, args, Kind.ScaleTo); }
    public static void RotateTo(GameObject target, Vector3 rotation, float time) { RotateTo(target, Hash("rotation", rotation, "time", time)); }
    public static void RotateTo(GameObject target, Hashtable args) { Launch(target, args, Kind.RotateTo); }
    public static void RotateBy(GameObject target, Hashtable args) { Launch(target, args, Kind.RotateBy); }
    public static void PunchScale(GameObject target, Hashtable args) { Launch(target, args, Kind.PunchScale); }
    public static void ShakePosition(GameObject target, Hashtable args) { Launch(target, args, Kind.ShakePosition); }
    public static void FadeTo(GameObject target, Hashtable args) { Launch(target, args, Kind.FadeTo); }
    public static void ValueTo(GameObject target, Hashtable args) { Launch(target, args, Kind.ValueTo); }

    static void Launch(GameObject target, Hashtable args, Kind kind)
    {
        if (target == null || args == null) return;
        var lower = new Hashtable();
        foreach (DictionaryEntry e in args) lower[e.Key.ToString().ToLowerInvariant()] = e.Value;
        var tw = target.AddComponent<iTween>();
        tw.kind = kind;
        tw.args = lower;
        // iTween also accepts "speed" and derives the duration from the distance, but this stub
        // reads only "time", so a tween given just "speed" runs for the one-second default.
        tw.time = lower.Contains("time") ? Convert.ToSingle(lower["time"]) : 1f;
        tw.delay = lower.Contains("delay") ? Convert.ToSingle(lower["delay"]) : 0f;
        if (lower.Contains("easetype")) tw.easeType = lower["easetype"] is EaseType et ? et : (EaseType)Enum.Parse(typeof(EaseType), lower["easetype"].ToString(), true);
        if (lower.Contains("looptype")) tw.loopType = lower["looptype"] is LoopType lt ? lt : (LoopType)Enum.Parse(typeof(LoopType), lower["looptype"].ToString(), true);
        tw.isLocal = lower.Contains("islocal") && (bool)lower["islocal"];
        if (kind == Kind.PunchScale || kind == Kind.ShakePosition || kind == Kind.RotateBy || kind == Kind.MoveBy) tw.isLocal = true;
        tw.isRunning = true;
    }

    // The state at the start (taken when the delay is over) and the end state.
    void Begin()
    {
        started = true;
        var t = transform;
        switch (kind)
        {
            case Kind.MoveTo:
                from3 = isLocal ? t.localPosition : t.position;
                if (args["path"] is Vector3[] p && p.Length > 0)
                {
                    bool moveToPath = !args.Contains("movetopath") || (bool)args["movetopath"];
                    path = new Vector3[p.Length + (moveToPath ? 1 : 0)];
                    if (moveToPath) { path[0] = from3; Array.Copy(p, 0, path, 1, p.Length); } else Array.Copy(p, path, p.Length);
                    from3 = path[0];
                    to3 = path[path.Length - 1];
                }
                else to3 = Target3(args["position"], from3, isLocal, false);
                break;
            case Kind.MoveBy:
                from3 = t.localPosition;
                to3 = from3 + t.localRotation * Amount(Vector3.zero);
                break;
            case Kind.ScaleTo:
                from3 = t.localScale;
                to3 = args["scale"] is Transform st ? st.localScale : Target3(args["scale"], from3, true, false);
                break;
            case Kind.RotateTo:
                from3 = isLocal ? t.localEulerAngles : t.eulerAngles;
                to3 = args["rotation"] is Transform rt ? (isLocal ? rt.localEulerAngles : rt.eulerAngles) : Target3(args["rotation"], from3, isLocal, false);
                to3 = new Vector3(ClosestAngle(from3.x, to3.x), ClosestAngle(from3.y, to3.y), ClosestAngle(from3.z, to3.z));
                break;
            case Kind.RotateBy:
                from3 = t.localEulerAngles;
                to3 = from3 + Amount(Vector3.zero) * 360f;
                break;
            case Kind.PunchScale:
                from3 = to3 = start3 = t.localScale;
                break;
            case Kind.ShakePosition:
                from3 = to3 = start3 = isLocal ? t.localPosition : t.position;
                break;
            case Kind.ValueTo:
                fromValue = args["from"]; toValue = args["to"];
                break;
            case Kind.FadeTo:
                from3.x = Alpha;
                to3.x = args.Contains("alpha") ? Convert.ToSingle(args["alpha"]) : args.Contains("amount") ? Convert.ToSingle(args["amount"]) : from3.x;
                break;
        }
    }

    // The alpha of the object's widget, else of its renderer's material.
    float Alpha
    {
        get
        {
            // iTween's FadeTo changes the alpha of renderer material colours, by default on the
            // children too, and knows nothing of NGUI. This stub sets a UIWidget's alpha first,
            // else that of the object's own renderer, and never touches its children.
            var w = GetComponent<UIWidget>();
            if (w != null) return w.alpha;
            var r = GetComponent<Renderer>();
            return r != null && r.material != null ? r.material.color.a : 1f;
        }
        set
        {
            var w = GetComponent<UIWidget>();
            if (w != null) { w.alpha = value; return; }
            var r = GetComponent<Renderer>();
            if (r != null && r.material != null) { var c = r.material.color; c.a = value; r.material.color = c; }
        }
    }

    Vector3 Amount(Vector3 seed)
    {
        var v = args["amount"] is Vector3 a ? a : seed;
        if (args.Contains("x")) v.x = Convert.ToSingle(args["x"]);
        if (args.Contains("y")) v.y = Convert.ToSingle(args["y"]);
        if (args.Contains("z")) v.z = Convert.ToSingle(args["z"]);
        return v;
    }

    Vector3 Target3(object value, Vector3 current, bool local, bool _)
    {
        var v = value is Vector3 vv ? vv : value is Transform tr ? (local ? tr.localPosition : tr.position) : current;
        if (args.Contains("x")) v.x = Convert.ToSingle(args["x"]);
        if (args.Contains("y")) v.y = Convert.ToSingle(args["y"]);
        if (args.Contains("z")) v.z = Convert.ToSingle(args["z"]);
        return v;
    }

    static float ClosestAngle(float from, float to)
    {
        float d = Mathf.Repeat(to - from + 180f, 360f) - 180f;
        return from + d;
    }

    void Update()
    {
        if (!isRunning) return;
        elapsed += Time.deltaTime;
        if (elapsed < delay) return;
        if (!started) Begin();
        float p = time > 0f ? (elapsed - delay) / time : 1f;
        if (loopType == LoopType.none)
        {
            if (p >= 1f) { Apply(1f); Complete(); return; }
            Apply(Ease(p));
        }
        else
        {
            // In iTween a looping tween sends "oncomplete" at the end of every cycle. Here loops
            // never reach Complete, so that message is never sent.
            float cycle = p - Mathf.Floor(p);
            if (loopType == LoopType.pingPong && ((int)Mathf.Floor(p)) % 2 == 1) cycle = 1f - cycle;
            if (loopType == LoopType.loop && kind == Kind.RotateBy && p >= 1f)
            {
                // Each turn of a looped RotateBy goes on from where the last one ended.
                var step = to3 - from3;
                from3 = to3; to3 = to3 + step;
                elapsed = delay + (p - 1f) * time;
                cycle = p - 1f;
            }
            Apply(Ease(cycle));
        }
    }

    float Ease(float p)
    {
        switch (easeType)
        {
            case EaseType.linear: return p;
            case EaseType.easeInQuad: return p * p;
            case EaseType.easeOutQuad: return -p * (p - 2f);
            case EaseType.easeInCubic: return p * p * p;
            case EaseType.easeOutCubic: p -= 1f; return p * p * p + 1f;
            case EaseType.easeInOutCubic: return p < 0.5f ? 4f * p * p * p : 1f + 4f * (p - 1f) * (p - 1f) * (p - 1f);
            case EaseType.easeOutBack: { const float s = 1.70158f; p -= 1f; return p * p * ((s + 1f) * p + s) + 1f; }
            case EaseType.easeInBack: { const float s = 1.70158f; return p * p * ((s + 1f) * p - s); }
            // Only the cases above get their own curve. Every other type, including the
            // easeOutExpo default and spring, bounce, elastic and punch, falls back to an in-out
            // quad, where iTween gives each its own curve.
            default: return p < 0.5f ? 2f * p * p : -1f + (4f - 2f * p) * p;
        }
    }

    void Apply(float f)
    {
        var t = transform;
        switch (kind)
        {
            case Kind.MoveTo:
                Vector3 pos = path != null ? PathPoint(f) : Vector3.LerpUnclamped(from3, to3, f);
                if (isLocal) t.localPosition = pos; else t.position = pos;
                break;
            case Kind.MoveBy: t.localPosition = Vector3.LerpUnclamped(from3, to3, f); break;
            case Kind.ScaleTo: t.localScale = Vector3.LerpUnclamped(from3, to3, f); break;
            case Kind.RotateTo:
                var e = Vector3.LerpUnclamped(from3, to3, f);
                if (isLocal) t.localEulerAngles = e; else t.eulerAngles = e;
                break;
            case Kind.RotateBy: t.localEulerAngles = Vector3.LerpUnclamped(from3, to3, f); break;
            case Kind.PunchScale: t.localScale = start3 + Amount(Vector3.zero) * (f >= 1f ? 0f : Mathf.Sin(f * Mathf.PI * 4f) * (1f - f)); break;
            case Kind.ShakePosition:
                var shake = f >= 1f ? Vector3.zero : Amount(Vector3.zero) * (1f - f) * Mathf.Sin(f * Mathf.PI * 10f);
                if (isLocal) t.localPosition = start3 + shake; else t.position = start3 + shake;
                break;
            case Kind.ValueTo: SendUpdate(Interpolate(f)); break;
            case Kind.FadeTo: Alpha = Mathf.LerpUnclamped(from3.x, to3.x, f); break;
        }
    }

    Vector3 PathPoint(float f)
    {
        if (path.Length == 1) return path[0];
        // iTween moves along a Catmull-Rom spline through the path nodes. This stub goes straight
        // from node to node and gives each span an equal share of f whatever its length. With 3
        // nodes and f = 0.75, x = 1.5, so i = 1 and the point lies halfway between the second and
        // third nodes.
        float x = f * (path.Length - 1);
        int i = Mathf.Min((int)x, path.Length - 2);
        return Vector3.LerpUnclamped(path[i], path[i + 1], x - i);
    }

    object Interpolate(float f)
    {
        if (fromValue is Vector3 a && toValue is Vector3 b) return Vector3.LerpUnclamped(a, b, f);
        if (fromValue is Vector2 a2 && toValue is Vector2 b2) return new Vector2(Mathf.LerpUnclamped(a2.x, b2.x, f), Mathf.LerpUnclamped(a2.y, b2.y, f));
        if (fromValue is Color c1 && toValue is Color c2) return Color.LerpUnclamped(c1, c2, f);
        return Mathf.LerpUnclamped(Convert.ToSingle(fromValue), Convert.ToSingle(toValue), f);
    }

    void SendUpdate(object value)
    {
        if (!args.Contains("onupdate")) return;
        var target = args["onupdatetarget"] as GameObject ?? gameObject;
        target.SendMessage((string)args["onupdate"], value, SendMessageOptions.DontRequireReceiver);
    }

    void Complete()
    {
        isRunning = false;
        Destroy(this);
        if (args.Contains("oncomplete"))
        {
            var target = args["oncompletetarget"] as GameObject ?? gameObject;
            if (args.Contains("oncompleteparams")) target.SendMessage((string)args["oncomplete"], args["oncompleteparams"], SendMessageOptions.DontRequireReceiver);
            else target.SendMessage((string)args["oncomplete"], SendMessageOptions.DontRequireReceiver);
        }
    }

    // Stops (removes) the tweens of an object, of its children too when asked.
    public static void Stop(GameObject target)
    {
        if (target == null) return;
        foreach (var tw in target.GetComponents<iTween>()) { tw.isRunning = false; Destroy(tw); }
    }
    public static void Stop(GameObject target, bool includechildren)
    {
        Stop(target);
        if (includechildren && target != null) foreach (Transform child in target.transform) Stop(child.gameObject, true);
    }
}
