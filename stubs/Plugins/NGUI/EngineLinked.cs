// Stand-in for the NGUI UI plugin: the members that take the engine stand-in's cameras, textures,
// rectangles, bounds, curves and colliders.
using System.Collections.Generic;
using UnityEngine;

public partial class UIWidget
{
    // A box collider on the widget takes the widget's size.
    public virtual void ResizeCollider()
    {
        var box = GetComponent<BoxCollider>();
        if (box == null) return;
        var po = pivotOffset;
        box.center = new Vector3((0.5f - po.x) * width, (0.5f - po.y) * height, box.center.z);
        box.size = new Vector3(width, height, box.size.z);
    }
}

public partial class UITexture
{
    [SerializeField] Texture mTexture;
    [SerializeField] Rect mRect = new Rect(0f, 0f, 1f, 1f);
    public Material material;
    public Texture mainTexture { get { return mTexture; } set { mTexture = value; MarkAsChanged(); } }
    public Rect uvRect { get { return mRect; } set { mRect = value; MarkAsChanged(); } }
    public override void MakePixelPerfect()
    {
        if (mTexture == null) return;
        width = Mathf.RoundToInt(mTexture.width * mRect.width);
        height = Mathf.RoundToInt(mTexture.height * mRect.height);
    }
}

public partial class UIPanel
{
    // The clip region: centre (x, y) and size (z, w) in the panel's space.
    public Vector4 baseClipRegion
    {
        get { return new Vector4(mClipX, mClipY, mClipW, mClipH); }
        set { mClipX = value.x; mClipY = value.y; mClipW = value.z; mClipH = value.w; }
    }
    // The region in view: the clip region moved by the clip offset (the whole screen without clipping).
    public Vector4 finalClipRegion
    {
        get
        {
            var s = GetViewSize();
            return hasClipping ? new Vector4(mClipX + clipOffset.x, mClipY + clipOffset.y, s.x, s.y) : new Vector4(0f, 0f, s.x, s.y);
        }
    }
}

public partial class UIScrollView
{
    public virtual Bounds bounds
    {
        get
        {
            CalcBounds();
            var b = new Bounds();
            b.SetMinMax(mMin, mMax);
            return b;
        }
    }
}

public partial class UITweener
{
    public AnimationCurve animationCurve = new AnimationCurve(new Keyframe(0f, 0f, 0f, 1f), new Keyframe(1f, 1f, 1f, 0f));
    protected virtual float ApplyCurve(float val) { return animationCurve != null ? animationCurve.Evaluate(val) : val; }
}

public partial class UIViewport
{
    public Camera sourceCamera;
    Camera mCam;

    void Start() { mCam = GetComponent<Camera>(); if (sourceCamera == null) sourceCamera = Camera.main; }

    // The camera draws only the screen rectangle between the two corners.
    void LateUpdate()
    {
        if (topLeft == null || bottomRight == null || sourceCamera == null) return;
        if (mCam == null) mCam = GetComponent<Camera>();
        if (mCam == null) return;
        Vector3 tl = sourceCamera.WorldToScreenPoint(topLeft.position);
        Vector3 br = sourceCamera.WorldToScreenPoint(bottomRight.position);
        var rect = new Rect(tl.x / Screen.width, br.y / Screen.height, (br.x - tl.x) / Screen.width, (tl.y - br.y) / Screen.height);
        if (rect != mCam.rect) mCam.rect = rect;
    }
}

public static partial class NGUITools
{
    // The camera that draws the layer, a camera with a UICamera first.
    public static Camera FindCameraForLayer(int layer)
    {
        int mask = 1 << layer;
        foreach (var uc in UICamera.list)
        {
            var cam = uc != null ? uc.cachedCamera : null;
            if (cam != null && (cam.cullingMask & mask) != 0) return cam;
        }
        var main = Camera.main;
        if (main != null && (main.cullingMask & mask) != 0) return main;
        foreach (var cam in Object.FindObjectsOfType<Camera>(true))
            if ((cam.cullingMask & mask) != 0) return cam;
        return null;
    }
}

public static partial class NGUIMath
{
    public static Bounds CalculateRelativeWidgetBounds(Transform trans) { return CalculateRelativeWidgetBounds(trans, trans, false); }
    public static Bounds CalculateRelativeWidgetBounds(Transform trans, bool considerInactive) { return CalculateRelativeWidgetBounds(trans, trans, considerInactive); }
    public static Bounds CalculateRelativeWidgetBounds(Transform relativeTo, Transform content) { return CalculateRelativeWidgetBounds(relativeTo, content, false); }
    public static Bounds CalculateRelativeWidgetBounds(Transform relativeTo, Transform content, bool considerInactive)
    {
        RelativeExtents(relativeTo, content, considerInactive, out var min, out var max);
        var b = new Bounds();
        b.SetMinMax(min, max);
        return b;
    }
}

public partial class UICamera
{
    public static RaycastHit lastHit;
    public static Camera currentCamera;
    public LayerMask eventReceiverMask = -1;
    Camera mCam;

    public Camera cachedCamera { get { if (mCam == null) mCam = GetComponent<Camera>(); return mCam; } }

    // The object under a screen position: what the camera's ray hits (the widget of the highest depth
    // first), else the receiving widget whose rectangle holds the point.
    public GameObject Raycast(Vector2 screenPos)
    {
        var cam = cachedCamera;
        if (cam == null) return null;
        GameObject best = null;
        int bestDepth = int.MinValue;
        int mask = cam.cullingMask & eventReceiverMask;
        foreach (var hit in Physics.RaycastAll(cam.ScreenPointToRay(screenPos), Mathf.Infinity, mask))
        {
            var go = hit.collider.gameObject;
            int d = Depth(go);
            if (d > bestDepth) { bestDepth = d; best = go; lastHit = hit; }
        }
        if (best != null) return best;
        foreach (var w in Object.FindObjectsOfType<UIWidget>())
        {
            var go = w.gameObject;
            if ((mask & (1 << go.layer)) == 0 || !w.isVisible || !IsReceiver(go)) continue;
            var c = w.worldCorners;
            Vector3 a = cam.WorldToScreenPoint(c[0]), b = cam.WorldToScreenPoint(c[2]);
            if (screenPos.x < Mathf.Min(a.x, b.x) || screenPos.x > Mathf.Max(a.x, b.x) || screenPos.y < Mathf.Min(a.y, b.y) || screenPos.y > Mathf.Max(a.y, b.y)) continue;
            int d = Depth(go);
            if (d > bestDepth) { bestDepth = d; best = go; lastHit = new RaycastHit { point = w.transform.position }; }
        }
        return best;
    }

    static bool IsReceiver(GameObject go)
    {
        return go.GetComponent<Collider>() != null || go.GetComponent<UIButtonColor>() != null || go.GetComponent<UIEventListener>() != null
            || go.GetComponent<UIInput>() != null || go.GetComponent<UIToggle>() != null || go.GetComponent<UIProgressBar>() != null;
    }

    static int Depth(GameObject go)
    {
        var w = go.GetComponent<UIWidget>();
        var p = go.GetComponentInParent<UIPanel>();
        return (p != null ? p.depth * 1000 : 0) + (w != null ? w.depth : 0);
    }

    // A whole tap at a screen position: press, release and click on the object there.
    public void SimulateFullTouchAtPosition(Vector3 screenPos)
    {
        SimulateTouchOnScreen(screenPos, true, false, false);
        SimulateTouchOnScreen(screenPos, false, true, false);
    }

    MouseOrTouch mSimulated;
    Vector2 mLastMouse = new Vector2(float.NaN, float.NaN);

    // One step of a touch: pressed at the position, moved there while held (drag), or released.
    // dragDelta, when given on release, is the whole movement since the press (a drag, not a click).
    public void SimulateTouchOnScreen(Vector2 pos, bool pressed, bool released, bool drag, Vector2 dragDelta = default)
    {
        current = this;
        currentCamera = cachedCamera;
        if (pressed || mSimulated == null) mSimulated = new MouseOrTouch { pos = pos, lastPos = pos };
        var touch = mSimulated;
        touch.delta = pos - touch.pos;
        touch.lastPos = touch.pos;
        touch.pos = pos;
        touch.totalDelta += touch.delta;
        var previous = currentTouch;
        currentTouch = touch;
        lastTouchPosition = pos;
        try
        {
            touch.current = Raycast(pos);
            if (pressed)
            {
                touch.pressed = touch.current;
                touch.totalDelta = Vector2.zero;
                hoveredObject = touch.current;
                if (touch.pressed != null) Notify(touch.pressed, "OnPress", true);
                selectedObject = touch.pressed;
            }
            else if (drag && touch.pressed != null && touch.delta != Vector2.zero)
            {
                if (!touch.dragStarted) { touch.dragStarted = true; Notify(touch.pressed, "OnDragStart", null); }
                isDragging = true;
                Notify(touch.pressed, "OnDrag", touch.delta);
                isDragging = false;
            }
            if (released && dragDelta != Vector2.zero) touch.totalDelta = dragDelta;
            if (released && touch.pressed != null)
            {
                var go = touch.pressed;
                Notify(go, "OnPress", false);
                if (touch.dragStarted) Notify(go, "OnDragEnd", null);
                if (touch.current == go && touch.totalDelta.magnitude < mouseClickThreshold) Notify(go, "OnClick", null);
                touch.pressed = null;
                mSimulated = null;
                hoveredObject = null;
            }
        }
        finally { currentTouch = previous; }
    }

    // The mouse of the engine's Input: button 0 presses, drags and clicks what is under it.
    void Update()
    {
        if (!useMouse || cachedCamera == null || list.Count == 0 || list[0] != this) return;
        Vector2 pos = Input.mousePosition;
        // The mouse hovers over what is under it while no button is held.
        if (!Input.GetMouseButton(0) && !Input.GetMouseButtonUp(0) && pos != mLastMouse) { mLastMouse = pos; hoveredObject = Raycast(pos); }
        if (Input.GetMouseButtonDown(0)) SimulateTouchOnScreen(pos, true, false, false);
        else if (Input.GetMouseButton(0) && mSimulated != null) SimulateTouchOnScreen(pos, false, false, true);
        if (Input.GetMouseButtonUp(0) && mSimulated != null) SimulateTouchOnScreen(pos, false, true, false);
    }
}

public partial class UIInput
{
    // Return submits the focused input (a multi-line one takes it as a new line), after the frame's scripts have seen the key
    // (as the engine's GUI events come after them): a Return that picked a suggestion (justSuggested) submits nothing.
    void LateUpdate()
    {
        if (!isSelected || onReturnKey == OnReturnKey.NewLine) return;
        if (!Input.GetKeyDown(KeyCode.Return) && !Input.GetKeyDown(KeyCode.KeypadEnter)) return;
        if (justSuggested) justSuggested = false;
        else Submit();
    }
}
