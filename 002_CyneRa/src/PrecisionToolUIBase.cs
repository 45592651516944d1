using UnityEngine;

/// <summary>
/// Base of the precision side panels (position, size, rotation): three typed inputs under an
/// anchor that the panel shows or hides.
/// </summary>
public class PrecisionToolUIBase : MonoBehaviour
{
    [SerializeField] protected UIInput _inputX;
    [SerializeField] protected UIInput _inputY;
    [SerializeField] protected UIInput _inputZ;
    public GameObject anchorRoot;

    /// <summary>Hooks the inputs up; the manager calls it once for each panel.</summary>
    public virtual void InitPrecisionUI()
    {
    }

    /// <summary>Shows the selection's current values.</summary>
    public virtual void UpdateUIDisplay()
    {
    }

    /// <summary>The panel was shown or hidden (anchorRoot tells which).</summary>
    public virtual void OnPreciseToolUIStateChanged()
    {
    }

    public void SetPanelActive(bool active)
    {
        if (anchorRoot != null)
        {
            anchorRoot.SetActive(active);
        }
        OnPreciseToolUIStateChanged();
        if (active)
        {
            UpdateUIDisplay();
        }
    }
}
