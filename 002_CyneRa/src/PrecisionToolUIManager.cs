using UnityEngine;

/// <summary>
/// The precision panels of the editor (position, size, rotation) with their tab buttons, and the
/// floating angle readout shown while a shape is rotated.
/// </summary>
public class PrecisionToolUIManager : MonoBehaviour
{
    public static PrecisionToolUIManager Instance;

    public PrecisionSideUIDictionary precisionSideUIDict = new PrecisionSideUIDictionary();
    public PrecisionTabButtonDictionary tabButtonDict = new PrecisionTabButtonDictionary();
    public Material RotationIndicatorMat;
    public RotationFloatingUI rotationFloatingUI;

    public bool IsRotationFloatingUIDisplaying
    {
        get { return rotationFloatingUI != null && rotationFloatingUI.IsDisplaying; }
    }

    /// <summary>True while one of the precision panels is shown.</summary>
    public bool IsPrecisionOpen
    {
        get
        {
            foreach (PrecisionToolUIBase panel in precisionSideUIDict.Values)
            {
                if (panel != null && panel.anchorRoot != null && panel.anchorRoot.activeSelf)
                {
                    return true;
                }
            }
            return false;
        }
    }

    void Awake()
    {
        Instance = this;
    }

    void Start()
    {
        foreach (PrecisionToolUIBase panel in precisionSideUIDict.Values)
        {
            if (panel != null)
            {
                panel.InitPrecisionUI();
            }
        }
    }

    // The open panels follow the selection as it changes (a drag, an arrow, an undo); a field being edited keeps its text.
    void LateUpdate()
    {
        foreach (PrecisionUIType type in precisionSideUIDict.Keys)
        {
            UpdateUI(type);
        }
    }

    public void TogglePrecisionToolMoveUI()
    {
        ShapeManager.Instance.TogglePreciseMoveUI();
    }

    public void TogglePrecisionToolResizeUI()
    {
        ShapeManager.Instance.TogglePreciseScale();
    }

    public void TogglePrecisionToolRotateUI()
    {
        ShapeManager.Instance.ToggleRotationHandles();
    }

    public void HideAllPrecisionSidePanelUI()
    {
        foreach (PrecisionToolUIBase panel in precisionSideUIDict.Values)
        {
            if (panel != null && panel.anchorRoot != null && panel.anchorRoot.activeSelf)
            {
                panel.SetPanelActive(false);
            }
        }
        foreach (UIButtonSelectable tab in tabButtonDict.Values)
        {
            if (tab != null) tab.ChangeSelection(false);
        }
    }

    public void TogglePrecisionSidePanelUI(PrecisionUIType type, bool on)
    {
        PrecisionToolUIBase panel;
        if (precisionSideUIDict.TryGetValue(type, out panel) && panel != null)
        {
            panel.SetPanelActive(on);
        }
    }

    /// <summary>The open panel of that type shows the selection's values again.</summary>
    public void UpdateUI(PrecisionUIType type)
    {
        PrecisionToolUIBase panel;
        if (precisionSideUIDict.TryGetValue(type, out panel) && panel != null && panel.anchorRoot != null && panel.anchorRoot.activeSelf)
        {
            panel.UpdateUIDisplay();
        }
    }

    /// <summary>The angle readout appears at the drag position in the axis' colour.</summary>
    public void InitFloatingUI(Vector2 position, float angle, Color axisColour)
    {
        if (rotationFloatingUI == null)
        {
            return;
        }
        rotationFloatingUI.SetFloatingUI(true);
        rotationFloatingUI.SetFloatingUITFollow(position);
        rotationFloatingUI.UpdateFloatingUIValue(angle);
        rotationFloatingUI.SetBackgroundColor(axisColour);
    }

    public void SetFloatingUI(bool on)
    {
        if (rotationFloatingUI != null)
        {
            rotationFloatingUI.SetFloatingUI(on);
        }
    }
}
