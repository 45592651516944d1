using UnityEngine;

/// <summary>
/// The menu icon beside a selected shape: a tap opens or closes its ring of actions (delete,
/// flip, group...); a new selection closes it at once, and so does hiding the menu icon.
/// </summary>
public class MenuControl : MonoBehaviour
{
    public GameObject menuRoot;
    public UISprite[] validHelpButtons = new UISprite[0];
    public bool open;

    public void Toggle()
    {
        open = !open;
        if (menuRoot != null)
        {
            menuRoot.SetActive(open);
        }
    }

    public void CloseInstant()
    {
        open = false;
        if (menuRoot != null)
        {
            menuRoot.SetActive(false);
        }
    }

    void OnDisable()
    {
        CloseInstant();
    }
}
