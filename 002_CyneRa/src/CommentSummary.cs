using UnityEngine;

/// <summary>The likes and replies line under a top-level comment row (shown by CommentDisplay).</summary>
public class CommentSummary : MonoBehaviour
{
}
