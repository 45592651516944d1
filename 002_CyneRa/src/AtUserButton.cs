using UnityEngine;

public class AtUserButton : MonoBehaviour
{
    public static AtUserButton Instance;
}
