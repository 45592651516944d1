/*
 * Holds a focus point and movement flags for the camera. Start picks the speed from
 * SocialManager's image-maker flag: 10 in that mode, otherwise 2. RoughlyEqual treats two floats
 * as equal when they differ by less than 0.1.
 */
using UnityEngine;
using UI = UnityEngine.UI;

public class CameraFocus : MonoBehaviour
{
    public float speed = 1;
    public float constantDistance = 10f;
    public float damping;
    public Vector3 lookingAt;
    public bool moving = false;
    public bool zooming = false;
    public TweenTransform tweenTransform;

    // Start is called before the first frame update
    void Start()
    {
        if (SocialManager.Instance.isImageMaker)
        {
            speed = 10;
        }
        else
        {
            speed = 2f;
        }
    }

    public void SetNewTarget(Vector3 lookAt, float range)
    {
        lookingAt = lookAt;
        moving = true;
        zooming = true;
    }

    static bool RoughlyEqual(float a, float b)
    {
        var epsilon = 0.1f;
        return (System.Math.Abs(a - b) < epsilon);
    }

    void FixedUpdate()
    {
    
    }
}
