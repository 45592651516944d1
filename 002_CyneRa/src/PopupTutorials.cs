using UnityEngine;

public class PopupTutorials : MonoBehaviour
{
    public static PopupTutorials Instance;
}
