/*
 * Toggles a fold-out list of category buttons. Opening builds one button for each user category
 * except the current one and animates them in one after another. Closing destroys them. _keys and
 * _childButtons are matched by index. Each button's click delegate carries that index, and
 * DeleteButtonClicked renumbers the indices when a button is removed. Keys starting with '_' are
 * shown through localization and get no delete button; other keys are shown as typed and can be
 * deleted.
 */
using DarkTonic.MasterAudio;
using DataModel;
using SmartLocalization;
using System.Collections.Generic;
using UnityEngine;

public class FoldOutList : MonoBehaviour
{
    public float timeToScaleFull = 0.5f;
    public float timeBetweenFoldDowns = 0.3f;

    public int verticalGap = 10;

    public GameObject buttonPrefab;

    public GameObject newAlertIcon;

    List<string> _keys = new List<string>();
    List<GameObject> _childButtons = new List<GameObject>();

    public void OpenList()
    {
        // Calling this while buttons exist closes the list, so the method acts as a toggle.
        if(_childButtons.Count > 0)
        {
            CloseList();
            return;
        }

        // Copying the list means removing the current category does not change the user settings
        // list.
        _keys = new List<string>(UserSettings.Instance.userCategories);
        _keys.Remove(UserSettings.Instance.currentCategory);
        FoldDown();
    }

    void FoldDown()
    {
        int j = 0;
        for(int i = 0; i < _keys.Count; i++)
        {
            var child = NGUITools.AddChild(gameObject, buttonPrefab);
            child.transform.localScale = new Vector2(1, 0);
            _childButtons.Add(child);

            int yPosition;
            // The positions alternate above and below. With gap g: i=0 gives +g, i=1 gives -g, i=2
            // gives +2g, i=3 gives -2g. Once j reaches 5 (after i=9), every further item stacks
            // upward: i=10 gives 6g and i=11 gives 7g.
            if (j < 5 && i % 2 == 1)
            {
                yPosition = (j + 1) * -verticalGap;
                j++;
            }
            else
            {
                yPosition = (i * verticalGap) + verticalGap - (j * verticalGap);
            }
            child.transform.localPosition = new Vector2(child.transform.localPosition.x, yPosition);

            var isSelf = _keys[i][0] != '_';

            // For keys starting with '_', the rest of the key is looked up as "Category..." text.
            // If the lookup returns null, the raw key is shown instead.
            string text = isSelf ? _keys[i] : LanguageManager.Instance.GetTextValue("Category" + _keys[i].Substring(1), true);
            child.GetComponentInChildren<UILabel>().text = text ?? _keys[i];

            // The badge shows how many new shapes this category has.
            if (UserSettings.Instance.newShapesInCategory.ContainsKey(_keys[i]))
            {
				var newAlert = child.transform.Find("new_shapes").gameObject;
                newAlert.GetComponentInChildren<UILabel>().text = UserSettings.Instance.newShapesInCategory[_keys[i]].ToString();
                newAlert.transform.localScale = Vector3.one;
            }

            //time to scale full is individual time
            iTween.ScaleTo(child, iTween.Hash(
                  "y", 1f,
                  "delay", i * timeBetweenFoldDowns,
                  "time", timeToScaleFull,
                  "easetype", "easeOutBounce"));

            //add on click event
            var del = new EventDelegate(this, "ButtonClicked");
            // The loop index is stored as the delegate parameter, so ButtonClicked receives the
            // position of its key in _keys.
            del.parameters[0].value = i;
            EventDelegate.Set(child.GetComponent<UIButton>().onClick, del);

            //deleteButton
            var deleteButton = child.transform.GetChild(child.transform.childCount - 1).gameObject;

            // The last child of each button is its delete button.
            if (isSelf)
            {
                del = new EventDelegate(this, "DeleteButtonClicked");
                del.parameters[0].value = i;
                EventDelegate.Set(deleteButton.GetComponent<UIButton>().onClick, del);
                deleteButton.gameObject.transform.localScale = Vector3.one;
            }
            else
            {
                deleteButton.SetActive(false);
            }
        }
    }

    public void CloseList()
    {
        foreach (var button in _childButtons)
        {
            Destroy(button);
        }
        _childButtons.Clear();
    }

    public void ButtonClicked(int index)
    {
        ShapePanelManager.Instance.UserCategoryChanged(_keys[index]);
        CloseList();
    }

    public void DeleteButtonClicked(int index)
    {
        // Removes the category from the social mesh map, from the user's categories and from the
        // server tag, then updates the on-screen list.
        var selectedCategory = _keys[index];

        HandleSocialEvents.Instance.meshInCategoriesIds.Remove(selectedCategory);

        UserSettings.Instance.userCategories.Remove(selectedCategory);

        SocialManager.Instance.RemoveMeshTagByUser(selectedCategory);

        //move up all the boxes after clicked button and delete
        for (int i = _childButtons.Count - 1; i >= 0; i--)
        {
            if (i > index)
            {
                _childButtons[i].GetComponent<UIButton>().onClick[0].parameters[0].value = i - 1;
                var deleteClick = _childButtons[i].transform.GetChild(_childButtons[i].transform.childCount - 1).gameObject.GetComponent<UIButton>().onClick;
                if (deleteClick.Count > 0) deleteClick[0].parameters[0].value = i - 1;
                iTween.MoveTo(_childButtons[i].gameObject, iTween.Hash(
                    "position", _childButtons[i - 1].transform.localPosition,
                    "islocal", true,
                    "time", 0.25f,
                    "easetype", "easeOutCubic"));
            }
            else if (i == index)
            {
                Destroy(_childButtons[i].gameObject);
                _childButtons.RemoveAt(i);
                break;
            }
        }

        // Removing the key here keeps _keys aligned with _childButtons.
        _keys.RemoveAt(index);

        if (UserSettings.Instance.currentCategory == selectedCategory)
        {
            ShapePanelManager.Instance.UserCategoryChanged(UserSettings.Instance.userCategories[0]);
        }
    }

}
