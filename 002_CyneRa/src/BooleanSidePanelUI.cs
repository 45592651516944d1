/*
 * Side panel for boolean shape mode. It maps a single toggle to ShapeManager's modifier type, with
 * on meaning Intersect and off meaning Subtract, and routes Cancel and Apply to DesignManager's
 * special-mode handlers. InitUI has to run before use: it wires the handlers once and syncs the
 * toggle to the current mode.
 */
using DataModel;
using UnityEngine;

public class BooleanSidePanelUI : SpecialModeUIBase
{
    public BooleanMode CurrentMode { get; set; }

    [SerializeField] private UIButton _cancelBtn;
    [SerializeField] private UIButton _applyBtn;
    [SerializeField] private UIToggle _modeToggle;

    private bool _hasInit;

    public override void InitUI()
    {
        if (!_hasInit)
        {
            // The flag makes sure the delegates are bound only on the first InitUI call, even if
            // the panel is opened many times.
            _hasInit = true;
            EventDelegate.Set(_modeToggle.onChange, UpdateBooleanMode);
            EventDelegate.Set(_cancelBtn.onClick, DesignManager.Instance.CancelSpecialMode);
            EventDelegate.Set(_applyBtn.onClick, DesignManager.Instance.ApplyChangesFromSpecialMode);
        }

        // Passing false for notify updates the toggle without firing onChange. Syncing it
        // therefore doesn't call UpdateBooleanMode or mark the design as changed.
        _modeToggle.Set(ShapeManager.Instance.booleanMode == ModifierType.Intersect, false);
        Debug.Log("Init boolean with current mode " + ShapeManager.Instance.booleanMode);
    }

    void UpdateBooleanMode()
    {
        Debug.Log("UpdateBooleanMode with toggle value " + _modeToggle.value);
        
        if (_modeToggle.value)
        {
            // Changes are applied only when the mode actually differs. A redundant change event
            // leaves anyActionMade untouched.
            if (ShapeManager.Instance.booleanMode != ModifierType.Intersect)
            {
                CurrentMode = BooleanMode.Intersect;
                ShapeManager.Instance.SetBoolean(ModifierType.Intersect);
                ShapeManager.Instance.anyActionMade = true;
            }
        }
        else
        {
            if (ShapeManager.Instance.booleanMode != ModifierType.Subtract)
            {
                CurrentMode = BooleanMode.Subtract;
                ShapeManager.Instance.SetBoolean(ModifierType.Subtract);
                ShapeManager.Instance.anyActionMade = true;
            }
        }
    }
}
