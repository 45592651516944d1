using UnityEngine;

public class WrapObject : MonoBehaviour
{
    public static WrapObject Instance;
}
