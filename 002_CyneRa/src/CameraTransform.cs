using UnityEngine;

/// <summary>A place the home 3D scene's camera moves to: its position and rotation.</summary>
public class CameraTransform : MonoBehaviour
{
    public Vector3 position
    {
        get { return transform.position; }
    }

    public Quaternion rotation
    {
        get { return transform.rotation; }
    }
}
