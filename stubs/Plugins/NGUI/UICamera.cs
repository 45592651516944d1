// Stand-in for NGUI's UICamera (the NGUI UI plugin, in the game's locally modified copy): the event
// system of the interface. It keeps the hovered and selected objects (selecting sends OnSelect to both),
// the current touch, and delivers the engine messages (OnPress, OnClick, OnDrag...) to the object a
// touch hits (a click reaches the static onClick listener as well).
using System.Collections.Generic;
using UnityEngine;

public partial class UICamera : MonoBehaviour
{
    public delegate void VoidDelegate(GameObject go);

    // One pointer: its screen position, its movement and the objects it pressed and is over.
    public class MouseOrTouch
    {
        public Vector2 pos, lastPos, delta, totalDelta;
        public GameObject current, pressed;
        public bool dragStarted;
    }

    public static List<UICamera> list = new List<UICamera>();
    public static UICamera current;
    public static MouseOrTouch currentTouch;
    public static Vector2 lastTouchPosition = Vector2.zero;
    public static bool isDragging;
    public static VoidDelegate onClick;
    static GameObject mHover, mSelected;

    public bool useMouse = true;
    public float mouseClickThreshold = 10f;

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

    void Awake() { list.Add(this); if (current == null) current = this; }
    void OnDestroy() { list.Remove(this); if (current == this) current = null; }

    // Sends the message to the object (a click to the onClick listener as well).
    public static void Notify(GameObject go, string funcName, object obj)
    {
        if (go == null || !go.activeInHierarchy) return;
        if (funcName == "OnClick") onClick?.Invoke(go);
        if (go == null || !go.activeInHierarchy) return;
        if (obj == null) go.SendMessage(funcName, SendMessageOptions.DontRequireReceiver);
        else go.SendMessage(funcName, obj, SendMessageOptions.DontRequireReceiver);
    }
}
