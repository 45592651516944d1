// Stand-in of the Input.Touches gesture plugin (IT_Gesture): a hidden "[IT_Gesture]" object, made when the first
// handler subscribes, reads the engine's Input each frame and raises the gesture events: mouse buttons down/up,
// a left-button or one-finger drag (onDraggingE, then onDraggingEndE), a two-finger drag (onMFDraggingE), touches
// down/up, and two-finger pinch and rotate.
using System;
using System.Collections.Generic;
using UnityEngine;

public class DragInfo
{
    public Vector2 pos;
    public Vector2 delta;
    public int index;
    public int fingerCount = 1;
    public bool isMouse;

    public DragInfo(Vector2 pos, Vector2 delta, int fingerCount) { this.pos = pos; this.delta = delta; this.fingerCount = fingerCount; }
    public DragInfo(Vector2 pos, Vector2 delta, int index, int fingerCount, bool isMouse) : this(pos, delta, fingerCount) { this.index = index; this.isMouse = isMouse; }
}

public class PinchInfo
{
    public float magnitude;
    public Vector2 pos1, pos2;
    public PinchInfo(float magnitude, Vector2 pos1, Vector2 pos2) { this.magnitude = magnitude; this.pos1 = pos1; this.pos2 = pos2; }
}

public class RotateInfo
{
    public float magnitude;
    public Vector2 pos1, pos2;
    public RotateInfo(float magnitude, Vector2 pos1, Vector2 pos2) { this.magnitude = magnitude; this.pos1 = pos1; this.pos2 = pos2; }
}

public class IT_Gesture : MonoBehaviour
{
    public delegate void DraggingHandler(DragInfo dragInfo);
    public delegate void MouseHandler(Vector2 pos);
    public delegate void TouchHandler(Touch touch);
    public delegate void PinchHandler(PinchInfo pinchInfo);
    public delegate void RotateHandler(RotateInfo rotateInfo);

    static IT_Gesture driver;
    static DraggingHandler dragging, draggingEnd, mfDragging, mfDraggingEnd;
    static MouseHandler mouse1Down, mouse1Up, mouse2Down, mouse2Up, mouse3Down, mouse3Up;
    static TouchHandler touchDown, touchUp;
    static PinchHandler pinch;
    static RotateHandler rotate;

    static void Ensure()
    {
        if (driver != null) return;
        // A new driver serves a new world (the engine was reset): handlers of the old one are dropped.
        dragging = draggingEnd = mfDragging = mfDraggingEnd = null;
        mouse1Down = mouse1Up = mouse2Down = mouse2Up = mouse3Down = mouse3Up = null;
        touchDown = touchUp = null; pinch = null; rotate = null;
        var go = new GameObject("[IT_Gesture]");
        DontDestroyOnLoad(go);
        driver = go.AddComponent<IT_Gesture>();
    }

    public static event DraggingHandler onDraggingE { add { Ensure(); dragging += value; } remove { dragging -= value; } }
    public static event DraggingHandler onDraggingEndE { add { Ensure(); draggingEnd += value; } remove { draggingEnd -= value; } }
    public static event DraggingHandler onMFDraggingE { add { Ensure(); mfDragging += value; } remove { mfDragging -= value; } }
    public static event DraggingHandler onMFDraggingEndE { add { Ensure(); mfDraggingEnd += value; } remove { mfDraggingEnd -= value; } }
    public static event MouseHandler onMouse1DownE { add { Ensure(); mouse1Down += value; } remove { mouse1Down -= value; } }
    public static event MouseHandler onMouse1UpE { add { Ensure(); mouse1Up += value; } remove { mouse1Up -= value; } }
    public static event MouseHandler onMouse2UpE { add { Ensure(); mouse2Up += value; } remove { mouse2Up -= value; } }
    public static event MouseHandler onMouse3DownE { add { Ensure(); mouse3Down += value; } remove { mouse3Down -= value; } }
    public static event MouseHandler onMouse3UpE { add { Ensure(); mouse3Up += value; } remove { mouse3Up -= value; } }
    public static event TouchHandler onTouchDownE { add { Ensure(); touchDown += value; } remove { touchDown -= value; } }
    public static event TouchHandler onTouchUpE { add { Ensure(); touchUp += value; } remove { touchUp -= value; } }
    public static event PinchHandler onPinchE { add { Ensure(); pinch += value; } remove { pinch -= value; } }
    public static event RotateHandler onRotateE { add { Ensure(); rotate += value; } remove { rotate -= value; } }

    Vector2 lastMouse;
    bool mouseDragging, fingerDragging, mfDraggingNow;
    Vector2 lastFinger, lastMidpoint;
    float lastDistance, lastAngle;
    bool twoFingers;

    void Update()
    {
        Vector2 mouse = Input.mousePosition;
        if (Input.GetMouseButtonDown(0)) { mouse1Down?.Invoke(mouse); lastMouse = mouse; }
        if (Input.GetMouseButtonDown(1)) mouse2Down?.Invoke(mouse);
        if (Input.GetMouseButtonDown(2)) mouse3Down?.Invoke(mouse);
        if (Input.GetMouseButton(0) && Input.touchCount == 0)
        {
            var d = mouse - lastMouse;
            if (d != Vector2.zero) { mouseDragging = true; dragging?.Invoke(new DragInfo(mouse, d, 0, 1, true)); }
            lastMouse = mouse;
        }
        if (Input.GetMouseButtonUp(0))
        {
            if (mouseDragging) { mouseDragging = false; draggingEnd?.Invoke(new DragInfo(mouse, mouse - lastMouse, 0, 1, true)); }
            mouse1Up?.Invoke(mouse);
        }
        if (Input.GetMouseButtonUp(1)) mouse2Up?.Invoke(mouse);
        if (Input.GetMouseButtonUp(2)) mouse3Up?.Invoke(mouse);

        var touches = Input.touches;
        foreach (var t in touches)
        {
            if (t.phase == TouchPhase.Began) touchDown?.Invoke(t);
            else if (t.phase == TouchPhase.Ended || t.phase == TouchPhase.Canceled) touchUp?.Invoke(t);
        }

        if (touches.Length == 1)
        {
            var t = touches[0];
            if (t.phase == TouchPhase.Moved) { fingerDragging = true; dragging?.Invoke(new DragInfo(t.position, t.deltaPosition, t.fingerId, 1, false)); }
            else if ((t.phase == TouchPhase.Ended || t.phase == TouchPhase.Canceled) && fingerDragging) { fingerDragging = false; draggingEnd?.Invoke(new DragInfo(t.position, t.deltaPosition, t.fingerId, 1, false)); }
            lastFinger = t.position;
        }

        if (touches.Length >= 2)
        {
            Vector2 a = touches[0].position, b = touches[1].position, mid = (a + b) * 0.5f;
            float distance = Vector2.Distance(a, b), angle = Mathf.Atan2(b.y - a.y, b.x - a.x) * Mathf.Rad2Deg;
            if (twoFingers)
            {
                if (distance != lastDistance) pinch?.Invoke(new PinchInfo(distance - lastDistance, a, b));
                if (angle != lastAngle) rotate?.Invoke(new RotateInfo(Mathf.DeltaAngle(lastAngle, angle), a, b));
                if (mid != lastMidpoint) { mfDraggingNow = true; mfDragging?.Invoke(new DragInfo(mid, mid - lastMidpoint, 0, 2, false)); }
            }
            twoFingers = true; lastDistance = distance; lastAngle = angle; lastMidpoint = mid;
        }
        else
        {
            if (mfDraggingNow) { mfDraggingNow = false; mfDraggingEnd?.Invoke(new DragInfo(lastMidpoint, Vector2.zero, 0, 2, false)); }
            twoFingers = false;
        }
    }
}
