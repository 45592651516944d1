using UnityEngine;

/// <summary>
/// The spinner that PopupManager.CreateLoadingIndicator puts over a panel while something loads,
/// with an optional background; it turns while shown and is removed with DeleteMe.
/// </summary>
public class LoadingIndicator : MonoBehaviour
{
    public UISprite background;
    public UISprite spinner;
    public float degreesPerSecond = 360f;

    void Update()
    {
        if (spinner != null)
            spinner.transform.Rotate(0f, 0f, -degreesPerSecond * Time.deltaTime);
    }

    /// <summary>Sizes the indicator in its parent's units (a screen's pixels, or an icon's scale).</summary>
    public void SetSize(Vector3 size)
    {
        transform.localScale = size;
    }

    public void DeleteMe()
    {
        Destroy(gameObject);
    }
}
