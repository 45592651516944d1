using UnityEngine;

/// <summary>
/// Zoom of the skateboard 3D view: pinches, the mouse wheel and the zoom buttons move its camera
/// along its view direction between a near and a far limit. It registers its camera as
/// EventManager.skateboard3DCamera, which routes zoom input here while that camera is on.
/// </summary>
public class SkateboardTouchActions : MonoBehaviour
{
    public static SkateboardTouchActions Instance;

    public Camera skateboardCamera;
    public float minDistance = 20f;
    public float maxDistance = 200f;
    public float zoomInStep = 20f;
    /// <summary>Pinch values are scaled by this before they move the camera.</summary>
    public float pinchFactor = 0.01f;
    /// <summary>The mouse wheel sends much larger values than a pinch.</summary>
    public float scrollFactor = 0.001f;

    private Vector3 _target;
    private float _normalDistance;
    private float _distance;

    void Awake()
    {
        Instance = this;
        if (skateboardCamera == null)
        {
            skateboardCamera = GetComponentInChildren<Camera>();
        }
        EventManager.skateboard3DCamera = skateboardCamera;
    }

    void Start()
    {
        Transform cam = skateboardCamera.transform;
        _normalDistance = Mathf.Clamp((cam.position - transform.position).magnitude, minDistance, maxDistance);
        _target = cam.position + cam.forward * _normalDistance;
        _distance = _normalDistance;
    }

    void OnDestroy()
    {
        if (Instance == this)
        {
            Instance = null;
        }
    }

    /// <summary>A positive value zooms out, a negative one zooms in.</summary>
    public void OnPinchOccurred(float val, bool fromScrollWheel = false)
    {
        SetDistance(_distance + val * (fromScrollWheel ? scrollFactor : pinchFactor));
    }

    public void ZoomIn()
    {
        SetDistance(_distance - zoomInStep);
    }

    public void ZoomToNormal()
    {
        SetDistance(_normalDistance);
    }

    private void SetDistance(float distance)
    {
        _distance = Mathf.Clamp(distance, minDistance, maxDistance);
        Transform cam = skateboardCamera.transform;
        cam.position = _target - cam.forward * _distance;
    }
}
