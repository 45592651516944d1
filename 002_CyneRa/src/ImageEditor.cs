using UnityEngine;

public class ImageEditor : MonoBehaviour
{
    public static ImageEditor Instance;
}
