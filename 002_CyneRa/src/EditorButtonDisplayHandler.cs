/*
 * Shows only the buttons whose type is in the given list. Scrolling and the drag collider are
 * switched on or off together.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class EditorButtonDisplayHandler : MonoBehaviour
{
    //references to all the buttons
    public List<UIButtonSelectable> buttons;

    public GameObject dragCollider;

    public void ShowCorrectButtons(List<DataModel.ItemType> validList, bool scrollable = false)
    {
        foreach (var child in buttons)
        {
            // Buttons whose type is absent are hidden, so a previous call's selection never stays
            // visible.
            if (validList.Contains(child.buttonType)) { child.gameObject.SetActive(true); }
            else { child.gameObject.SetActive(false); }
        }

        //if scrollable set scroll animation
        gameObject.GetComponent<UIScrollView>().enabled = scrollable;
        dragCollider.SetActive(scrollable);
    }

}
