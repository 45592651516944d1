using UnityEngine;

/// <summary>
/// One tag of a TagsFlow: its text, shown on the button, filters the advanced challenges when the
/// button is clicked.
/// </summary>
public class TagButton : MonoBehaviour
{
    public UILabel label;
    public UISprite background;
    public Color selectedColour = Color.white;
    public Color normalColour = new Color(1f, 1f, 1f, 0.6f);
    public Color dimmedColour = new Color(1f, 1f, 1f, 0.35f);

    /// <summary>The tag's text (not the engine's object tag).</summary>
    public new string tag = "";

    public void SetTag(string text)
    {
        tag = text;
        if (label != null)
        {
            label.text = text;
        }
    }

    /// <summary>
    /// A selected tag is highlighted; while another tag is selected, the others are dimmed.
    /// </summary>
    public void SetState(bool selected, bool noneSelected)
    {
        if (background != null)
        {
            background.color = selected ? selectedColour : (noneSelected ? normalColour : dimmedColour);
        }
    }

    public void OnClick()
    {
        ChallengeManager.Instance.SearchAdvancedTutorialsByTag(this);
    }
}
