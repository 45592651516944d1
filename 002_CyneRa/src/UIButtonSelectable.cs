using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// An NGUI button that a click selects and a second click deselects: the tab, tool and list
/// buttons of the interface. Buttons under the same selectableButtonRoot act as one group
/// (selecting one deselects the others). onClickWhenSelecting runs when a click selects the
/// button, onClick on every click.
/// </summary>
public class UIButtonSelectable : UIButton
{
    public bool isSelected;
    public bool isSelectable = true;
    public Transform selectableButtonRoot;
    public DataModel.ItemType buttonType;
    public Color selectedColor = new Color(0f, 173f / 255f, 168f / 255f);
    public List<EventDelegate> onClickWhenSelecting = new List<EventDelegate>();
    /// <summary>A second widget whose colour follows the button's enabled state.</summary>
    public GameObject additionalTweenTarget;
    Color _additionalDefaultColor = Color.white;
    GameObject _additionalCapturedFrom;

    protected override void Start()
    {
        base.Start();
        UpdateColor(isEnabled, true);
    }

    public override void OnClick()
    {
        if (!isEnabled) return;
        if (isSelectable)
        {
            bool select = !isSelected;
            if (select && selectableButtonRoot != null)
            {
                foreach (var other in selectableButtonRoot.GetComponentsInChildren<UIButtonSelectable>())
                    if (other != this && other.isSelected) other.ChangeSelection(false);
            }
            ChangeSelection(select);

            if (select)
            {
                var prev = current;
                current = this;
                try { EventDelegate.Execute(onClickWhenSelecting); }
                finally { current = prev; }
            }
        }
        base.OnClick();
    }

    public void ChangeSelection(bool selected)
    {
        isSelected = selected;
        UpdateColor(isEnabled, true);
    }

    public override void SetState(State state, bool instant)
    {
        if (state == State.Normal || state == State.Disabled) UpdateColor(state == State.Normal, instant);
        else base.SetState(state, instant);
    }

    /// <summary>Plays the press look only; the click itself is sent by the caller.</summary>
    public void OnPressed()
    {
        if (isEnabled) SetState(State.Pressed, false);
    }

    public void UpdateColor()
    {
        UpdateColor(enabled && isEnabled, false);
    }

    /// <summary>Colours the target: the disabled colour, the selected colour or the normal one.</summary>
    public void UpdateColor(bool shouldBeEnabled, bool immediate = false)
    {
        GameObject target = tweenTarget != null ? tweenTarget : gameObject;
        UIWidget widget = target.GetComponent<UIWidget>();
        if (widget == null) return;
        mState = shouldBeEnabled ? State.Normal : State.Disabled;
        widget.color = !shouldBeEnabled ? disabledColor : isSelected ? selectedColor : defaultColor;
        UIWidget additional = additionalTweenTarget != null && additionalTweenTarget == _additionalCapturedFrom ? additionalTweenTarget.GetComponent<UIWidget>() : null;
        if (additional != null) additional.color = shouldBeEnabled ? _additionalDefaultColor : disabledColor;
    }

    /// <summary>
    /// Takes the current colours of the targets as their normal colours: the button's own target
    /// and/or the additional target.
    /// </summary>
    public void ResetDefaultColours(bool mainTarget, bool additionalTarget)
    {
        if (mainTarget)
        {
            UIWidget widget = (tweenTarget != null ? tweenTarget : gameObject).GetComponent<UIWidget>();
            if (widget != null) defaultColor = widget.color;
        }
        if (additionalTarget && additionalTweenTarget != null)
        {
            UIWidget additional = additionalTweenTarget.GetComponent<UIWidget>();
            if (additional != null) { _additionalDefaultColor = additional.color; _additionalCapturedFrom = additionalTweenTarget; }
        }
        UpdateColor(isEnabled, true);
    }
}
