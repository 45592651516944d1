using UnityEngine;

public class UserPopup : MonoBehaviour
{
    public static UserPopup Instance;
}
