/*
 * Switches a button between named visual states that are configured in the inspector. SetState
 * finds the ButtonState with the matching id and applies it. That sets the background colour, the
 * icon sprite, size and offset, whether the collider accepts clicks, the localized label, and
 * which extra objects are shown or hidden.
 */
using System.Linq;
using SmartLocalization;
using UnityEngine;

[RequireComponent(typeof(UIButton))]
public class MEButton : MonoBehaviour
{
    public UISprite background;
    public UISprite icon;
    public UILabel label;

    public new Collider collider;

    public ButtonState[] myStates;

    public UIButton button;

    public string currentState;

    public void SetState(string id)
    {
        // The first state with this id wins if ids are duplicated. When no state matches, an error
        // is logged and the button keeps its previous look and currentState.
        ButtonState desiredState = myStates.Where(x => x.id == id).FirstOrDefault();

        if (desiredState == null)
        {
            Debug.LogError("failed to set state " + id + " on button " + transform.name);
            return;
        }

        currentState = id;

        background.color = desiredState.backgroundColour;

        if (icon != null)
        {
            // An empty sprite name hides the icon object, but the name is still assigned below.
            if (desiredState.iconSpriteName == "")
            {
                icon.gameObject.SetActive(false);
            }
            else
            {
                icon.gameObject.SetActive(true);
            }

            icon.spriteName = desiredState.iconSpriteName;

            if (desiredState.pixelPerfectIcon)
            {
                icon.MakePixelPerfect();
            }
            else
            {
                icon.width = (int)desiredState.iconSize.x;
                icon.height = (int)desiredState.iconSize.y;
            }

            icon.transform.localPosition = desiredState.iconOffset;
        }

        collider.enabled = desiredState.clickable;

        // With no labelKey, the label keeps whatever text the previous state set.
        if (!string.IsNullOrEmpty(desiredState.labelKey))
        {
            label.text = LanguageManager.Instance.GetTextValue(desiredState.labelKey);
        }

        foreach (GameObject go in desiredState.enable)
        {
            go.SetActive(true);
        }

        // This runs after the enable list, so an object listed in both ends up inactive.
        foreach (GameObject go in desiredState.disable)
        {
            go.SetActive(false);
        }
    }

    [System.Serializable]
    public class ButtonState
    {
        public string id;
        public Color backgroundColour;
        public string iconSpriteName;
        public bool pixelPerfectIcon;
        public Vector2 iconSize;
        public string labelKey;
        public Vector2 iconOffset;
        /// <summary>
        /// Defaults to true, so states are clickable unless unchecked.
        /// </summary>
        public bool clickable = true;
        public GameObject[] enable;
        public GameObject[] disable;
    }


}
