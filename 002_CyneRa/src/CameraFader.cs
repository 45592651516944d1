using UnityEngine;

/// <summary>
/// Fades the screen to black and back, and zooms a camera onto a point. Both run as iTween value
/// tweens on this object (so iTween.Stop on it cancels them) and, when done, call the given method
/// by name on the given object.
/// </summary>
public class CameraFader : MonoBehaviour
{
    public static CameraFader Instance;

    /// <summary>The full-screen black widget whose alpha is faded.</summary>
    public UIWidget fadeWidget;
    public GameObject loadingIndicator;

    /// <summary>True while the screen is black (or going black).</summary>
    public bool FadedOut { get; private set; }

    /// <summary>True while a fade shows the loading indicator, until the screen fades back in.</summary>
    public bool LoadingNow { get; private set; }

    private GameObject _fadeTarget;
    private string _fadeMessage;

    private Camera _zoomCamera;
    private Vector3 _zoomFromPosition;
    private Vector3 _zoomToPosition;
    private float _zoomFrom;
    private float _zoomTo;
    private GameObject _zoomTarget;
    private string _zoomMessage;

    void Awake()
    {
        Instance = this;
        SetFadeAlpha(0f);
    }

    public void FadeToBlack(float time, GameObject target, string message, bool showLoading = false)
    {
        FadedOut = true;
        LoadingNow = showLoading;
        if (loadingIndicator != null)
        {
            loadingIndicator.SetActive(showLoading);
        }
        _fadeTarget = target;
        _fadeMessage = message;
        iTween.ValueTo(gameObject, iTween.Hash("from", CurrentAlpha(), "to", 1f, "time", time, "onupdate", "SetFadeAlpha", "oncomplete", "FadeToBlackComplete", "ignoretimescale", true));
    }

    public void FadeBackIn(float time)
    {
        LoadingNow = false;
        if (loadingIndicator != null)
        {
            loadingIndicator.SetActive(false);
        }
        iTween.ValueTo(gameObject, iTween.Hash("from", CurrentAlpha(), "to", 0f, "time", time, "onupdate", "SetFadeAlpha", "oncomplete", "FadeBackInComplete", "ignoretimescale", true));
    }

    public void ZoomCamera(Camera cam, Transform target, float time, float from, float to, string message = "", GameObject messageTarget = null)
    {
        ZoomCamera(cam, target.position, time, from, to, message, messageTarget);
    }

    /// <summary>
    /// Moves the camera sideways until the point lies on its view axis, while its field of view
    /// (or orthographic size) goes from one value to another.
    /// </summary>
    public void ZoomCamera(Camera cam, Vector3 target, float time, float from, float to, string message = "", GameObject messageTarget = null)
    {
        _zoomCamera = cam;
        _zoomFrom = from;
        _zoomTo = to;
        _zoomMessage = message;
        _zoomTarget = messageTarget;
        _zoomFromPosition = cam.transform.position;
        Vector3 forward = cam.transform.forward;
        Vector3 onAxis = _zoomFromPosition + forward * Vector3.Dot(target - _zoomFromPosition, forward);
        _zoomToPosition = _zoomFromPosition + (target - onAxis);
        iTween.ValueTo(gameObject, iTween.Hash("from", 0f, "to", 1f, "time", time, "onupdate", "SetZoomProgress", "oncomplete", "ZoomComplete"));
    }

    private void SetZoomProgress(float progress)
    {
        if (_zoomCamera == null)
        {
            return;
        }
        float value = Mathf.Lerp(_zoomFrom, _zoomTo, progress);
        if (_zoomCamera.orthographic)
        {
            _zoomCamera.orthographicSize = value;
        }
        else
        {
            _zoomCamera.fieldOfView = value;
        }
        _zoomCamera.transform.position = Vector3.Lerp(_zoomFromPosition, _zoomToPosition, progress);
    }

    private void ZoomComplete()
    {
        SetZoomProgress(1f);
        if (_zoomTarget != null && !string.IsNullOrEmpty(_zoomMessage))
        {
            _zoomTarget.SendMessage(_zoomMessage, SendMessageOptions.DontRequireReceiver);
        }
    }

    private void SetFadeAlpha(float alpha)
    {
        if (fadeWidget != null)
        {
            fadeWidget.alpha = alpha;
            fadeWidget.gameObject.SetActive(alpha > 0f);
        }
    }

    private float CurrentAlpha()
    {
        return fadeWidget != null && fadeWidget.gameObject.activeSelf ? fadeWidget.alpha : 0f;
    }

    private void FadeToBlackComplete()
    {
        SetFadeAlpha(1f);
        if (_fadeTarget != null && !string.IsNullOrEmpty(_fadeMessage))
        {
            _fadeTarget.SendMessage(_fadeMessage, SendMessageOptions.DontRequireReceiver);
        }
    }

    private void FadeBackInComplete()
    {
        SetFadeAlpha(0f);
        FadedOut = false;
    }
}
