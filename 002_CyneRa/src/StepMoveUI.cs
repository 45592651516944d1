using UnityEngine;

/// <summary>
/// The in-scene arrows of a precise move, with the length (in mm) one step of a move drag takes;
/// the length can be set in the range minMaxrange.
/// </summary>
public class StepMoveUI : SceneUIBase
{
    public Vector2 minMaxrange = new Vector2(0f, 100f);
    public UILabel stepLabel;
    public GameObject[] arrows = new GameObject[0];
    [SerializeField] private float _moveUnit = 1f;

    public float CurrentStepLength
    {
        get { return _moveUnit; }
        set { _moveUnit = Mathf.Clamp(value, minMaxrange.x, minMaxrange.y); }
    }

    public void ResetArrows()
    {
        foreach (GameObject arrow in arrows)
        {
            if (arrow != null)
            {
                arrow.SetActive(true);
            }
        }
    }

    /// <summary>The step length in the user's units (mm or inches).</summary>
    public void UpdateLabelDisplay()
    {
        if (stepLabel == null)
        {
            return;
        }
        bool imperial = DimensionsManager.Instance != null && DimensionsManager.Instance.UsingImperialSystem;
        stepLabel.text = imperial ? (_moveUnit / 25.4f).ToString("0.##") + " \"" : _moveUnit.ToString("0.##") + " mm";
    }

    /// <summary>The arrows follow the selection's centre.</summary>
    public void UpdateArrowPosition()
    {
        if (ShapeManager.Instance != null)
        {
            transform.position = ShapeManager.Instance.currentSelectionBounds.center;
        }
    }

    public void UpdateArrowColor()
    {
        UpdateBackgroundColor();
    }
}
