using UnityEngine;

/// <summary>
/// Purely conventional script to follow general design of the code base
/// - is is used to instantiate UIpanels, initializing separated types of UI
/// </summary>
public class SpecialModeUIBase : MonoBehaviour
{
    /// <summary>
    /// Override to build the UI for a specific mode.
    /// </summary>
    public virtual void InitUI()
    {
    }
}
