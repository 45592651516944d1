// Stand-in for NGUI's UICamera (the NGUI UI plugin, in the game's locally modified copy): the event
// system of the interface. It keeps the hovered and selected objects (selecting sends OnSelect to both),
// the current touch, and delivers the engine messages (OnPress, OnClick, OnDrag...) to the object a
// touch hits, with the static listeners (onClick...) called as well.
using System.Collections.Generic;
using UnityEngine;

public partial class UICamera : MonoBehaviour
{
    public enum ControlScheme { Mouse, Touch, Controller }
    public enum ClickNotification { None, Always, BasedOnDelta }
    public enum EventType { World_3D, UI_3D, World_2D, UI_2D }

    public delegate void VoidDelegate(GameObject go);
    public delegate void BoolDelegate(GameObject go, bool state);
    public delegate void VectorDelegate(GameObject go, Vector2 delta);
    public delegate void ObjectDelegate(GameObject go, GameObject obj);

    // One pointer: its screen position, its movement and the objects it pressed and is over.
    public class MouseOrTouch
    {
        public Vector2 pos, lastPos, delta, totalDelta;
        public GameObject last, current, pressed, dragged;
        public float pressTime, clickTime;
        public ClickNotification clickNotification = ClickNotification.Always;
        public bool touchBegan = true, pressStarted, dragStarted;
        public int touchId;
        public bool isOverUI { get { return current != null; } }
    }

    public static List<UICamera> list = new List<UICamera>();
    public static UICamera current;
    public static MouseOrTouch currentTouch;
    public static int currentTouchID = -100;
    public static ControlScheme currentScheme = ControlScheme.Mouse;
    public static Vector2 lastTouchPosition = Vector2.zero;
    public static Vector3 lastWorldPosition = Vector3.zero;
    public static bool isDragging;
    public static VoidDelegate onClick, onDoubleClick, onDragStart, onDragEnd, onDragOver, onDragOut;
    public static BoolDelegate onHover, onPress, onSelect;
    public static VectorDelegate onDrag;
    public static ObjectDelegate onDrop;
    static GameObject mHover, mSelected;

    public EventType eventType = EventType.UI_3D;
    public bool useMouse = true, useTouch = true, useKeyboard = true, useController = true;
    public float mouseDragThreshold = 4f, mouseClickThreshold = 10f, touchDragThreshold = 40f, touchClickThreshold = 40f;
    public float rangeDistance = -1f;
    public string scrollAxisName = "Mouse ScrollWheel";

    public static GameObject hoveredObject
    {
        get { return mHover; }
        set
        {
            if (mHover == value) return;
            if (mHover != null) Notify(mHover, "OnHover", false);
            mHover = value;
            if (mHover != null) Notify(mHover, "OnHover", true);
        }
    }

    public static GameObject selectedObject
    {
        get { return mSelected; }
        set
        {
            if (mSelected == value) return;
            var old = mSelected;
            mSelected = null;
            if (old != null) Notify(old, "OnSelect", false);
            mSelected = value;
            if (mSelected != null) Notify(mSelected, "OnSelect", true);
        }
    }

    // True while a text input has the focus.
    public static bool inputHasFocus
    {
        get
        {
            if (UIInput.selection != null && UIInput.selection.isSelected) return true;
            return mSelected != null && mSelected.activeInHierarchy && mSelected.GetComponent<UIInput>() != null;
        }
    }

    public static bool IsPressed(GameObject go) { return currentTouch != null && currentTouch.pressed == go; }

    void Awake() { list.Add(this); if (current == null) current = this; }
    void OnDestroy() { list.Remove(this); if (current == this) current = null; }

    // Sends the message to the object, and to the static listener of the same event.
    public static void Notify(GameObject go, string funcName, object obj)
    {
        if (go == null || !go.activeInHierarchy) return;
        switch (funcName)
        {
            case "OnClick": onClick?.Invoke(go); break;
            case "OnDoubleClick": onDoubleClick?.Invoke(go); break;
            case "OnHover": onHover?.Invoke(go, (bool)obj); break;
            case "OnPress": onPress?.Invoke(go, (bool)obj); break;
            case "OnSelect": onSelect?.Invoke(go, (bool)obj); break;
            case "OnDrag": onDrag?.Invoke(go, (Vector2)obj); break;
            case "OnDragStart": onDragStart?.Invoke(go); break;
            case "OnDragEnd": onDragEnd?.Invoke(go); break;
        }
        if (go == null || !go.activeInHierarchy) return;
        if (obj == null) go.SendMessage(funcName, SendMessageOptions.DontRequireReceiver);
        else go.SendMessage(funcName, obj, SendMessageOptions.DontRequireReceiver);
    }

    // A whole touch on an object: press, select, release and click, as a tap on it does.
    public static void Tap(GameObject go, Vector2 screenPos)
    {
        if (go == null) return;
        var touch = new MouseOrTouch { pos = screenPos, lastPos = screenPos, current = go, pressed = go, last = go };
        var previous = currentTouch;
        currentTouch = touch;
        lastTouchPosition = screenPos;
        try
        {
            hoveredObject = go;
            Notify(go, "OnPress", true);
            selectedObject = go;
            Notify(go, "OnPress", false);
            Notify(go, "OnClick", null);
            // A touch that ends hovers over nothing.
            hoveredObject = null;
        }
        finally { currentTouch = previous; }
    }

    // Moves the pointer by delta while an object is held, as a drag does.
    public static void DragObject(GameObject go, Vector2 delta)
    {
        if (go == null) return;
        var touch = currentTouch ?? new MouseOrTouch { pressed = go, current = go };
        var previous = currentTouch;
        currentTouch = touch;
        try
        {
            touch.delta = delta;
            touch.totalDelta += delta;
            touch.pos += delta;
            isDragging = true;
            Notify(go, "OnDrag", delta);
        }
        finally { isDragging = false; currentTouch = previous; }
    }
}
