using UnityEngine;

public class PopupCreateAccount : MonoBehaviour
{
    public static PopupCreateAccount Instance;
}
