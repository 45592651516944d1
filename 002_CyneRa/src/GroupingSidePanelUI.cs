/*
 * Wires the panel's cancel and apply buttons to DesignManager's cancel and apply actions for the
 * special mode.
 */
using UnityEngine;

public class GroupingSidePanelUI : SpecialModeUIBase
{
    [SerializeField] private UIButton _cancelBtn;
    [SerializeField] private UIButton _applyBtn;
    
    public override void InitUI()
    {
        EventDelegate.Set(_cancelBtn.onClick, DesignManager.Instance.CancelSpecialMode);
        EventDelegate.Set(_applyBtn.onClick, DesignManager.Instance.ApplyChangesFromSpecialMode);

    }
}
