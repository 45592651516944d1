using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Shows the root author of a remixed design and, once the reply arrives, the chain of users who
/// edited it.
/// </summary>
public class AttributionPanel : MonoBehaviour
{
    //fields are for easy tweaking in the inspector
    public int editedByLimit;
    public UISprite[] bgSprites;
    public UILabel authorLabel;
    public GameObject editedByPrefab;
    public UIGrid editedByGrid;
    public GameObject loadingIndicator;
    public GameObject overlay;
    private const int _gap = 24;
    /// <summary>
    /// Heights captured in Awake so each Show can undo the growth added by the previous reply.
    /// </summary>
    private int[] _defaultHeights;

    private void Awake()
    {
        _defaultHeights = new int[bgSprites.Length];
        for (int i = 0; i < bgSprites.Length; i++)
        {
            _defaultHeights[i] = bgSprites[i].height;
        }
    }

    public void Show(DesignInfo designInfo)
    {
        gameObject.SetActive(true);

        //set root author onclick and label
        authorLabel.text = designInfo.baseParentAuthorName;
        // SelectUser takes (userId, username), so parameter 0 is the id and parameter 1 is the
        // name.
        EventDelegate click = new EventDelegate(this, "SelectUser");
        click.parameters[0].value = (designInfo.baseParentAuthorID);
        click.parameters[1].value = (designInfo.baseParentAuthorName);
        // Listeners are added here and cleared in Hide, so Show must be paired with Hide or clicks
        // will stack.
        authorLabel.GetComponent<UIButton>().onClick.Add(click);
        //reset sprite heights
        for (int i = 0; i < bgSprites.Length; i++)
        {
            bgSprites[i].height = _defaultHeights[i];
        }
        //begin loadingIndicator
        loadingIndicator.SetActive(true);

        // pass in # of people
        SocialManager.Instance.GetDesignHeirarchy(designInfo.globalUID, editedByLimit, this.gameObject);

        if(overlay != null)
        {
            overlay.SetActive(true);
        }


    }

    public void Hide()
    {
        //remove all previous latest editors
        for (int i = editedByGrid.transform.childCount - 1; i >= 0; i--)
        {
            // Walks children backwards so indices stay valid while the editor entries are
            // destroyed.
            Destroy(editedByGrid.transform.GetChild(i).gameObject);
        }

        //clear the onlicks when you hide
        authorLabel.GetComponent<UIButton>().onClick.Clear();

        //then hide
        gameObject.SetActive(false);

        if (overlay != null)
        {
            overlay.SetActive(false);
        }

    }

    private void HandleReplies(Dictionary<string, object> aData)
    {
        //stop loading
        loadingIndicator.SetActive(false);
        // A zero result leaves the loading indicator off but adds no entries and does not resize
        // the background.
        if ((int)aData["result"] != 0)
        {

            //get data from dictionary
            Dictionary<string, object>[] heriarchy = (Dictionary<string, object>[])aData["heirarchy"];
            // The last entry of the hierarchy is skipped and gets no label.
            for (int i = 0; i < heriarchy.Length - 1; i++)
            {
                Dictionary<string, object> loopData = heriarchy[i];
                //pull the uid and the user id and username
                string uid = (string)loopData["uid"];
                int userID = int.Parse((string)loopData["user_id"]);
                string username = (string)loopData["username"];
                Debug.LogFormat("clone {0} by {1}... user id is {2}", uid, username, userID);

                //spawn an attribution prefab and parent it to latest editors
                GameObject newEditedBy = NGUITools.AddChild(editedByGrid.gameObject, editedByPrefab);
                newEditedBy.GetComponent<UILabel>().text = username;
                EventDelegate click = new EventDelegate(this, "SelectUser");
                click.parameters[0].value = (userID);
                click.parameters[1].value = username;
                newEditedBy.GetComponent<UIButton>().onClick.Add(click);

            }
            editedByGrid.Reposition();
            //then expand the bg height to match how many
            int newHeight = (heriarchy.Length - 2) * _gap;
            for (int i = 0; i < bgSprites.Length; i++)
            {
                bgSprites[i].height = _defaultHeights[i] + newHeight;
            }
        }
    }

    void SelectUser(int userId, string username)
    {
        DesignManager.Instance.galleryAttributionPanel.Hide();
        //don't search
        if (userId == SocialManager.Instance.m_nDefaultUserID || userId == SocialManager.Instance.m_nUserID)
        {
            HomeMenu.Instance.SilentlySelectTab(HomeMenu.Instance.myDesignsTab);
            HomeMenu.Instance.MyDesignsTabSelected(false);
        }
        else
        {
            //select the gallery tab
            if (!ShapeManager.Instance.isEditorEnabled)
            {
                HomeMenu.Instance.GalleryTabSelected(false);
                HomeMenu.Instance.SilentlySelectTab(HomeMenu.Instance.galleryTab);
                //we are going to search OUT of the currently searched gallery
                DesignManager.Instance.SetGalleryType(DesignManager.GalleryType.Regular);
                DesignManager.Instance.currentModule = EnuDesignType.Normal;
                SelectedGalleryItem.Instance.ShowDesignsByAuthor(userId, username);
            }
            else
            {
                //editor case. navigate back to gallery and then do the author search
                HomeMenu.Instance.GalleryTabSelected(false);
                //show the gallery with the attribution
                DesignManager.Instance.StartCoroutine(DesignManager.Instance._SearchUserInGalleryWhenReady(userId, username));
            }


        }

        
    }
}
