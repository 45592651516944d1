using UnityEngine;

/// <summary>
/// One finger (or the mouse) as BasicTouch tracks it between frames. A value type: BasicTouch
/// writes each gesture back into its array after changing it.
/// </summary>
public struct BasicGesture
{
    public int id;
    public Vector2 position;
    public Vector2 lastPosition;
    public Vector2 deltaPosition;
    /// <summary>The drag layer's collider hit when the touch began; null for a swipe.</summary>
    public Collider hitCollider;
}
