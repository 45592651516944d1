using UnityEngine;

/// <summary>
/// One of the hero editor's colour preset buttons: two sprites show its primary and secondary
/// colour, and the "selected" object marks the preset in use. A disabled preset is greyed out and
/// cannot be pressed.
/// </summary>
public class ColourPreset : MonoBehaviour
{
    public UISprite[] sprites;
    public GameObject selected;
    public UIButton button;

    private bool _enabled = true;

    public bool IsEnabled
    {
        get { return _enabled; }
    }

    public void SetColours(Color primary, Color secondary)
    {
        sprites[0].color = primary;
        sprites[1].color = secondary;
    }

    public void SetEnabled(bool enabled)
    {
        _enabled = enabled;
        if (button == null)
        {
            button = GetComponent<UIButton>();
        }
        if (button != null)
        {
            button.isEnabled = enabled;
        }
        if (!enabled && selected != null)
        {
            selected.SetActive(false);
        }
    }
}
