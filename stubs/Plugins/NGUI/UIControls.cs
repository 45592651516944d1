// Stand-in for NGUI's interactive widgets (the NGUI UI plugin, in the game's locally modified copy):
// buttons, toggles, sliders and scroll bars, text inputs, popup lists, event listeners. The engine's
// OnClick/OnPress/OnSelect/OnSubmit messages (sent by UICamera, or by a test) drive them, and each runs
// its EventDelegate lists with its static `current` set, as the game's handlers read it.
using System.Collections.Generic;
using UnityEngine;

public class UIWidgetContainer : MonoBehaviour { }

public class UIButtonColor : UIWidgetContainer
{
    public enum State { Normal, Hover, Pressed, Disabled }
    public GameObject tweenTarget;
    public Color hover = new Color(225f / 255f, 200f / 255f, 150f / 255f, 1f);
    public Color pressed = new Color(183f / 255f, 163f / 255f, 123f / 255f, 1f);
    public Color disabledColor = Color.grey;
    [SerializeField] protected Color mDefaultColor = Color.white;
    protected bool mInitDone;
    protected State mState = State.Normal;

    public Color defaultColor { get { Init(); return mDefaultColor; } set { mInitDone = true; mDefaultColor = value; } }
    public virtual State state { get { return mState; } set { SetState(value, false); } }
    public virtual bool isEnabled { get { return enabled; } set { enabled = value; } }

    // The normal colour is the target widget's colour when the button first needs it.
    protected void Init()
    {
        if (mInitDone) return;
        mInitDone = true;
        var w = (tweenTarget != null ? tweenTarget : gameObject).GetComponent<UIWidget>();
        if (w != null) mDefaultColor = w.color;
    }

    protected virtual void Start() { Init(); }

    // The target widget takes the colour of the state.
    public virtual void SetState(State s, bool instant)
    {
        Init();
        mState = s;
        UpdateColor(instant);
    }
    /// <summary>
    /// NGUI fades the target's colour with a TweenColor unless instant is set; this stub ignores
    /// instant and sets the colour at once.
    /// </summary>
    public void UpdateColor(bool instant)
    {
        var go = tweenTarget != null ? tweenTarget : gameObject;
        var w = go.GetComponent<UIWidget>();
        if (w == null) return;
        w.color = mState == State.Hover ? hover : mState == State.Pressed ? pressed : mState == State.Disabled ? disabledColor : mDefaultColor;
    }
    protected virtual void OnHover(bool isOver) { if (isEnabled) SetState(isOver ? State.Hover : State.Normal, false); }
    protected virtual void OnPress(bool isPressed) { if (isEnabled) SetState(isPressed ? State.Pressed : State.Normal, false); }
}

public class UIButton : UIButtonColor
{
    public static UIButton current;
    public List<EventDelegate> onClick = new List<EventDelegate>();
    // The game's copy of NGUI: lists run when the pointer enters and leaves the button.
    public List<EventDelegate> onHoverIn = new List<EventDelegate>();
    public List<EventDelegate> onHoverOut = new List<EventDelegate>();

    // A button is enabled while the component is and its collider (when it has one) is on.
    public override bool isEnabled
    {
        // Without a collider NGUI's UIButton reads as disabled and its setter switches the
        // component itself; this stub falls back to the mButtonEnabled flag.
        get { var c = GetComponent<Collider>(); return enabled && (c != null ? c.enabled : mButtonEnabled); }
        set
        {
            if (isEnabled == value && mButtonEnabled == value) return;
            mButtonEnabled = value;
            var c = GetComponent<Collider>();
            if (c != null) c.enabled = value;
            SetState(value ? State.Normal : State.Disabled, false);
        }
    }
    bool mButtonEnabled = true;

    protected override void OnHover(bool isOver)
    {
        base.OnHover(isOver);
        if (!isEnabled) return;
        var prev = current; current = this;
        EventDelegate.Execute(isOver ? onHoverIn : onHoverOut);
        current = prev;
    }

    /// <summary>
    /// NGUI's OnClick does nothing while a button's handlers run (current set); this stub runs them
    /// nested and restores the previous current.
    /// </summary>
    public virtual void OnClick()
    {
        if (!isEnabled) return;
        var prev = current;
        current = this;
        try { EventDelegate.Execute(onClick); }
        finally { current = prev; }
    }
}

/// <summary>
/// Empty here; NGUI's UIButtonScale scales a target on hover and press.
/// </summary>
public class UIButtonScale : MonoBehaviour { }

public class UIToggle : UIWidgetContainer
{
    public static List<UIToggle> list = new List<UIToggle>();
    public static UIToggle current;
    public int group;
    public UIWidget activeSprite;
    public bool startsActive;
    public bool optionCanBeNone;
    public List<EventDelegate> onChange = new List<EventDelegate>();
    bool mIsActive = true;
    bool mStarted;

    public bool value
    {
        get { return mStarted ? mIsActive : startsActive; }
        set { if (group == 0 || value || optionCanBeNone) Set(value, true); }
    }
    /// <summary>
    /// NGUI checks the toggle's collider here; this stub only checks that the component is enabled.
    /// </summary>
    public bool isColliderEnabled { get { return enabled; } }

    void OnEnable() { if (!list.Contains(this)) list.Add(this); }
    void OnDisable() { list.Remove(this); }
    void Start() { if (!mStarted) { mStarted = true; mIsActive = startsActive; if (activeSprite != null) activeSprite.alpha = mIsActive ? 1f : 0f; } }

    void OnClick() { if (enabled && isColliderEnabled) value = !value; }

    // Sets the state; with notify the onChange list runs with `current` set to this toggle.
    public void Set(bool state, bool notify = true)
    {
        // Before its start a toggle only takes the state, as a scene's initial value.
        if (!mStarted) { mStarted = true; startsActive = mIsActive = state; if (activeSprite != null) activeSprite.alpha = state ? 1f : 0f; return; }
        if (mIsActive == state) return;
        if (group != 0 && state)
            foreach (var t in list.ToArray()) if (t != this && t.group == group) t.Set(false, notify);
        mIsActive = state;
        // NGUI fades activeSprite in and out with a tween; this stub sets its alpha at once.
        if (activeSprite != null) activeSprite.alpha = state ? 1f : 0f;
        if (notify && current == null)
        {
            current = this;
            try { EventDelegate.Execute(onChange); }
            finally { current = null; }
        }
    }
}

public class UIProgressBar : UIWidgetContainer
{
    public delegate void OnDragFinished();
    public static UIProgressBar current;
    public OnDragFinished onDragFinished;
    public UIWidget mFG;
    public List<EventDelegate> onChange = new List<EventDelegate>();
    [SerializeField] protected float mValue = 1f;

    public UIWidget foregroundWidget { get { return mFG; } set { mFG = value; } }

    public float value
    {
        get { return mValue; }
        set { Set(value); }
    }

    // Keeps the value (clamped to 0..1); with notify the onChange list runs with `current` set.
    public void Set(float val, bool notify = true)
    {
        val = Mathf.Clamp01(val);
        if (mValue == val) return;
        mValue = val;
        ForceUpdate();
        if (notify && current == null)
        {
            current = this;
            try { EventDelegate.Execute(onChange); }
            finally { current = null; }
        }
    }

    public virtual void ForceUpdate()
    {
        // NGUI's ForceUpdate also resizes a foreground that is not a Filled sprite and moves the
        // thumb; this stub changes only a Filled sprite's fillAmount.
        if (mFG is UIBasicSprite s && s.type == UIBasicSprite.Type.Filled) s.fillAmount = value;
    }
}

public class UISlider : UIProgressBar
{
    // The game's copy of NGUI: true while the thumb is being dragged.
    public bool isDragged { get; protected set; }
    protected virtual void OnPress(bool pressed)
    {
        isDragged = pressed;
        if (!pressed && onDragFinished != null) onDragFinished();
    }
}

public class UIScrollBar : UISlider { }

public partial class UIInput : MonoBehaviour
{
    public enum InputType { Standard, AutoCorrect, Password }
    public enum OnReturnKey { Default, Submit, NewLine }
    public delegate char OnValidate(string text, int charIndex, char addedChar);

    public static UIInput current;
    public static UIInput selection;

    public UILabel label;
    public InputType inputType = InputType.Standard;
    public OnReturnKey onReturnKey = OnReturnKey.Default;
    public int characterLimit;
    public Color activeTextColor = Color.white;
    public bool selectAllTextOnFocus = true;
    public List<EventDelegate> onSubmit = new List<EventDelegate>();
    public List<EventDelegate> onChange = new List<EventDelegate>();
    // The game's copy of NGUI: lists run when the input gains and loses the focus, and the flags of the
    // suggestion list shown under an input.
    public List<EventDelegate> onSelect = new List<EventDelegate>();
    public List<EventDelegate> onDeselect = new List<EventDelegate>();
    public bool hasSuggestions;
    public bool justSuggested;
    public OnValidate onValidate;

    [SerializeField] protected string mValue = "";
    [SerializeField] protected string mDefaultText = "";
    [SerializeField] protected Color mDefaultColor = new Color(0.7f, 0.7f, 0.7f, 1f);
    protected int mSelectionStart, mSelectionEnd;

    public Color defaultColor { get { return mDefaultColor; } set { mDefaultColor = value; UpdateLabel(); } }
    public string text { get { return value; } set { this.value = value; } }

    public string value
    {
        get { return mValue; }
        set { Set(value, true); }
    }

    public bool isSelected
    {
        get { return selection == this; }
        set
        {
            // The focus goes through UICamera's selected object, as a tap gives it.
            if (value == isSelected) return;
            if (value)
            {
                UICamera.selectedObject = gameObject;
                if (!isSelected) { if (selection != null) selection.isSelected = false; OnSelect(true); }
            }
            else
            {
                if (UICamera.selectedObject == gameObject) UICamera.selectedObject = null;
                if (isSelected) OnSelect(false);
            }
        }
    }

    public int cursorPosition { get { return isSelected ? mSelectionEnd : mValue.Length; } set { if (isSelected) { mSelectionEnd = Mathf.Clamp(value, 0, mValue.Length); mSelectionStart = mSelectionEnd; } } }
    public int selectionStart { get { return isSelected ? mSelectionStart : mValue.Length; } set { if (isSelected) mSelectionStart = Mathf.Clamp(value, 0, mValue.Length); } }
    public int selectionEnd { get { return isSelected ? mSelectionEnd : mValue.Length; } set { if (isSelected) mSelectionEnd = Mathf.Clamp(value, 0, mValue.Length); } }

    void Awake() { if (label == null) label = GetComponentInChildren<UILabel>(); }
    void Start() { UpdateLabel(); }

    // Keeps the new text (validated and cut to the character limit); with notify the onChange list runs.
    public void Set(string val, bool notify = true)
    {
        val = Validate(val ?? "");
        if (mValue == val) { UpdateLabel(); return; }
        mValue = val;
        mSelectionStart = mSelectionEnd = val.Length;
        UpdateLabel();
        if (notify) ExecuteOnChange();
    }

    protected string Validate(string val)
    {
        // The limit cuts before validation here, while NGUI validates first and then cuts: with a
        // limit of 3 and a validator that drops digits, "a1b2c" gives "ab" here and "abc" in NGUI.
        if (characterLimit > 0 && val.Length > characterLimit) val = val.Substring(0, characterLimit);
        if (onValidate == null) return val;
        var sb = new System.Text.StringBuilder(val.Length);
        foreach (char ch in val)
        {
            char c = onValidate(sb.ToString(), sb.Length, ch);
            if (c != 0) sb.Append(c);
        }
        return sb.ToString();
    }

    protected void ExecuteOnChange()
    {
        if (current != null && current != this) { EventDelegate.Execute(onChange); return; }
        var prev = current; current = this;
        try { EventDelegate.Execute(onChange); }
        finally { current = prev; }
    }

    // Runs the onSubmit list with `current` set.
    public void Submit()
    {
        if (!NGUITools.GetActive(this)) return;
        var prev = current; current = this;
        try { EventDelegate.Execute(onSubmit); }
        finally { current = prev; }
    }

    // The label shows the text (stars for a password), or the default text in its colour when empty.
    public void UpdateLabel()
    {
        if (label == null) return;
        if (string.IsNullOrEmpty(mValue) && !isSelected)
        {
            label.text = mDefaultText;
            label.color = mDefaultColor;
            return;
        }
        label.text = inputType == InputType.Password ? new string('*', mValue.Length) : mValue;
        label.color = activeTextColor;
    }

    protected void OnSelect(bool isSelectedNow)
    {
        if (isSelectedNow)
        {
            selection = this;
            if (selectAllTextOnFocus) { mSelectionStart = 0; mSelectionEnd = mValue.Length; }
            else mSelectionStart = mSelectionEnd = mValue.Length;
            UpdateLabel();
            Notify(onSelect);
        }
        else if (selection == this)
        {
            selection = null;
            UpdateLabel();
            Notify(onDeselect);
        }
    }

    void Notify(List<EventDelegate> list)
    {
        var prev = current; current = this;
        try { EventDelegate.Execute(list); }
        finally { current = prev; }
    }

    public void RemoveFocus() { isSelected = false; }
    public void HideTouchScreenKeyboard() { }
    void OnDisable() { if (selection == this) RemoveFocus(); }
}

/// <summary>
/// This stub has no click or press handler, so it never opens a list to choose from, unlike NGUI's
/// popup list.
/// </summary>
public class UIPopupList : UIWidgetContainer
{
    public static UIPopupList current;
    public UILabel textLabel;
    public List<string> items = new List<string>();
    public List<object> itemData = new List<object>();
    public List<EventDelegate> onChange = new List<EventDelegate>();
    [SerializeField] protected string mSelectedItem;

    public string value { get { return mSelectedItem; } set { Set(value, true); } }

    // The data kept beside the selected item.
    public object data
    {
        get { int i = items.IndexOf(mSelectedItem); return i > -1 && i < itemData.Count ? itemData[i] : null; }
    }

    public void Set(string val, bool notify = true)
    {
        if (mSelectedItem == val) return;
        mSelectedItem = val;
        if (textLabel != null) textLabel.text = val;
        if (notify && current == null)
        {
            current = this;
            try { EventDelegate.Execute(onChange); }
            finally { current = null; }
        }
    }

    public void Clear() { items.Clear(); itemData.Clear(); }
    public void AddItem(string text) { items.Add(text); itemData.Add(null); }
    public void AddItem(string text, object data) { items.Add(text); itemData.Add(data); }
}

// Forwards the engine's UI messages of its object to C# delegates.
public class UIEventListener : MonoBehaviour
{
    public delegate void VoidDelegate(GameObject go);
    public delegate void BoolDelegate(GameObject go, bool state);
    public delegate void VectorDelegate(GameObject go, Vector2 delta);

    /// <summary>
    /// Only click, press and drag are forwarded; NGUI's listener also has delegates for hover,
    /// select, scroll, key, drop and more.
    /// </summary>
    public VoidDelegate onClick;
    public BoolDelegate onPress;
    public VectorDelegate onDrag;

    void OnClick() { onClick?.Invoke(gameObject); }
    void OnPress(bool isPressed) { onPress?.Invoke(gameObject, isPressed); }
    void OnDrag(Vector2 delta) { onDrag?.Invoke(gameObject, delta); }

    public static UIEventListener Get(GameObject go)
    {
        var listener = go.GetComponent<UIEventListener>();
        if (listener == null) listener = go.AddComponent<UIEventListener>();
        return listener;
    }
}

/// <summary>
/// Empty here; NGUI's UIPlaySound plays an audio clip on a trigger such as a click.
/// </summary>
public class UIPlaySound : MonoBehaviour { }

/// <summary>
/// Empty here; NGUI's UIKeyBinding turns a key into a press or selection of its object.
/// </summary>
public class UIKeyBinding : MonoBehaviour { }
