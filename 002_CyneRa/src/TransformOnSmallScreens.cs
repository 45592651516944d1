/*
 * On small screens, applies whichever local position, rotation and scale overrides are flagged,
 * once at start.
 */
using UnityEngine;

public class TransformOnSmallScreens : MonoBehaviour
{
    public bool changePosition;
    public Vector3 newPosition;
    public bool changeRotation;
    public Vector3 newEulerAngles;
    public bool changeScale;
    public Vector3 newScale = Vector3.one;

    private void Start()
    {
        if (PerfManager.Instance.isSmallScreen)
        {
            if (changePosition) transform.localPosition = newPosition;
            // The rotation is given as Euler angles in degrees and converted to a quaternion.
            if (changeRotation) transform.localRotation = Quaternion.Euler(newEulerAngles);
            if (changeScale) transform.localScale = newScale;
        }
    }
}
