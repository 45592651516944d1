/*
 * A SnapIndicator that also holds a collider reference set in the inspector.
 */
using UnityEngine;

public class AttachmentHandler : SnapIndicator
{
    public Collider visualCollider;
}
