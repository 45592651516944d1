using UnityEngine;

public class CommentSummary : MonoBehaviour
{
    public static CommentSummary Instance;
}
