using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Crude hack for snap indicator - simply, it was convenient to use Unity's UITweener tools, but the indicator object
/// is also used to calculate snap to position and rotation... The idea is to separate the visual representation of the
/// indicator, and keep the hierarchy untouched by those UITweeners from the transform
/// </summary>
public class SnapIndicator : MonoBehaviour
{
    public List<UITweener> uITweeners;
    public Renderer visualRenderer;

    /// <summary>
    /// Restarts the tweeners from the beginning so the indicator animation plays from the start.
    /// </summary>
    public void EnableTweeners()
    {
        foreach (var tweener in uITweeners)
        {
            tweener.ResetToBeginning();
            tweener.enabled = true;
        }
    }

    /// <summary>
    /// Plays forward and then resets so each tweener leaves its target at the start pose before it
    /// is disabled.
    /// </summary>
    public void DisableTweeners()
    {
        foreach (var tweener in uITweeners)
        {
            tweener.PlayForward();
            tweener.ResetToBeginning();
            tweener.enabled = false;
        }
    }
}
