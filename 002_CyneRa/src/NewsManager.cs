/*
 * Shows news in a modal list. NewsItemsReceived opens the modal and builds one prefab instance per
 * entry, and CloseNewsModal removes them all and reports their notification ids. activeNewsItems
 * records what is on screen. Each add and remove also updates the grid and the scroll view so the
 * scroller stays in step. Instance is set in Awake, so it can be used only after that.
 */
using System.Collections.Generic;
using UnityEngine;
using DarkTonic.MasterAudio;

public class NewsManager : MonoBehaviour
{
    /// <summary>
    /// Set in Awake; if several instances wake, the last one assigned is kept.
    /// </summary>
    public static NewsManager Instance;
    public GameObject newsModal;
    public GameObject newsItemPrefab;
    public GameObject newsItemGrid;
    public GameObject newsScrollBar;

    /// <summary>
    /// Holds the instances in display order. CloseNewsModal and HasNewsItem read it, and its count
    /// drives AdjustScroller.
    /// </summary>
    private List<GameObject> activeNewsItems = new List<GameObject>();

    private void Awake()
    {
        Instance = this;
    }

    public void NewsItemsReceived(List<NewsData> newsDatas)
    {
        if(SocialManager.Instance.syncInProgress == true) //if news is being downloaded before opening
        {
            // Items that arrive during a sync are dropped, not queued, so nothing is shown for
            // that delivery.
            return;
        }

        MasterAudio.PlaySoundAndForget("NewsCue");
        newsModal.SetActive(true);
        foreach (var itm in newsDatas)
        {
            var obj = AddNewsItemToModal();
            var item = obj.GetComponent<NewsItem>();
            // An entry whose prefab has no NewsItem still leaves an empty instance in the list.
            if (item)
            {
                item.SetData(itm);
            }
        }

    }

    public void CloseNewsModal()
    {
        int[] ids = new int[activeNewsItems.Count];
        // Walks backward because RemoveNewsItem shrinks the list, so index i still names the same
        // item and ids keeps display order. For example, three items fill ids[2], then ids[1],
        // then ids[0].
        for (int i = activeNewsItems.Count-1; i >= 0; i--)
        {
            var id = RemoveNewsItem(activeNewsItems[i]);
            ids[i] = id;
        }
        newsModal.SetActive(false);
        // Receives every closed id in one array, after the modal is hidden.
        SocialManager.Instance.CloseNewsForUser(ids);
    }

    public GameObject AddNewsItemToModal()
    {
        var go = Instantiate(newsItemPrefab, newsItemGrid.transform);
        go.transform.parent = newsModal.transform.GetChild(0); // since we are setting parents after instantiating the article is in wrong pos
                                                               //reset local transforms on the instance
        go.transform.localPosition = Vector3.zero;
        go.transform.localRotation = Quaternion.identity;
        go.transform.localScale = Vector3.one;
        go.name = newsItemPrefab.name;
        activeNewsItems.Add(go);
        newsItemGrid.GetComponent<UIGrid>().AddChild(go.transform);
        AdjustScroller();
        return go;
    }

    private int RemoveNewsItem(GameObject newsObj)
    {
        var item = newsObj.GetComponent<NewsItem>();
        var id = item.notificationId;
        // Each removed id is also recorded with NotificationsManager, so a close is reported in
        // two places.
        NotificationsManager.Instance.notificationIdsClosed.Add(id);

        activeNewsItems.Remove(newsObj);
        newsItemGrid.GetComponent<UIGrid>().RemoveChild(newsObj.transform);
        Destroy(newsObj);

        // adjust scroller when removing item from modal
        newsItemGrid.transform.parent.gameObject.GetComponent<UIScrollView>().UpdateScrollbars(true);
        newsItemGrid.transform.parent.gameObject.GetComponent<UIScrollView>().UpdatePosition();

        AdjustScroller();
        return id;
    }

    void AdjustScroller()
    {
        // Only with two or fewer items is the scrollbar set to 0.5. With more items, the position
        // is left where the scroll view put it.
        if (activeNewsItems.Count <= 2)
        {
            Debug.Log("Scroller: Set to 0.5f");
            newsItemGrid.transform.parent.gameObject.GetComponent<UIScrollView>().UpdateScrollbars(true);

            newsScrollBar.GetComponent<UIScrollBar>().value = 0.5f;
            newsScrollBar.GetComponent<UIScrollBar>().ForceUpdate();
            newsItemGrid.transform.parent.gameObject.GetComponent<UIScrollView>().UpdatePosition();

            Debug.Log("Scroller is now " + newsScrollBar.GetComponent<UIScrollBar>().value);
        }
    }

    public bool HasNewsItem(int id)
    {
        foreach (var item in activeNewsItems)
        {
            // Linear scan that expects every active item to carry a NewsItem component.
            if (item.GetComponent<NewsItem>().notificationId == id)
            {
                return true;
            }
        }
        return false;
    }
}
