using UnityEngine;

public class Comment : MonoBehaviour
{
    public static Comment Instance;
}
