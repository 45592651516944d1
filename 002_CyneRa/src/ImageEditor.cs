using UnityEngine;

/// <summary>
/// The photo editor popup that opens on a picked photo (MakerAssets, FileInputType.Photo): the
/// user drags and zooms the photo in its frame. Instance is the open editor.
/// </summary>
public class ImageEditor : MonoBehaviour
{
    public static ImageEditor Instance;

    public UITexture image;
    public float minZoom = 0.5f;
    public float maxZoom = 4f;
    public float zoomPerUnit = 0.001f;

    private float zoom = 1f;

    void Awake()
    {
        Instance = this;
    }

    void OnDestroy()
    {
        if (Instance == this)
            Instance = null;
    }

    public void SetTexture(Texture2D tex)
    {
        image.mainTexture = tex;
        image.transform.localPosition = Vector3.zero;
        zoom = 1f;
        image.transform.localScale = Vector3.one;
    }

    public void OnBackgroundDragged(GameObject go, Vector2 delta)
    {
        image.transform.localPosition += new Vector3(delta.x, delta.y, 0f);
    }

    public void OnPinchOccurred(float amount)
    {
        zoom = Mathf.Clamp(zoom + amount * zoomPerUnit, minZoom, maxZoom);
        image.transform.localScale = new Vector3(zoom, zoom, 1f);
    }

    public void OnCancelButtonClicked(GameObject go)
    {
        Destroy(gameObject);
    }
}
