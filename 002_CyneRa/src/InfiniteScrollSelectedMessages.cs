/*
 * Drives the scroll list of notifications inside one selected message group. Search stores the
 * scope and sort and hides the no-results and design-deleted labels. When online, it asks
 * SocialManager for that group's items and passes HandleSocialEvents' object to receive the reply;
 * when offline, it only switches to the offline display. When results arrive, ShowComplete picks
 * one of three outcomes: the design-deleted label, the normal base completion, or, for stl_ready
 * groups, a refresh of the scroller's STL buttons in place of the base completion.
 */
using UnityEngine;

public class InfiniteScrollSelectedMessages : InfiniteScroll
{
    public GameObject designDeletedLabel;

    public override void Search()
    {
        Search(_selectedScope, _selectedSort, _selectedStatus, 0, true);
    }
    
    public override void Search (string scope, string sort, string status, int offset, bool forceNewSearch = false, int authorId = -1)
    {
        // A world scope is ignored entirely, so no fields change and no request is sent.
        if (scope == "world") { return; }
        _selectedScope = scope;
        _selectedSort = sort;

        noResultsObject.SetActive(false);
        designDeletedLabel.SetActive(false);

        if (SocialManager.Instance.m_bIsConnectedToInternet)
        {
            SetOfflineDisplay(false);
            
            if (forceNewSearch)
            {
                HideWrapObjects();
                loadingIndicator.SetActive(true);
            }


            // if forcing a new search, and scope is a type of user notification, then this will mark it as read after returning search results
            bool markAsRead = forceNewSearch && (scope == "design_comment" || scope == "user_mention" || scope == "comment_reply");

            // stl_ready groups fetch a single item; every other scope uses the normal page size in
            // _searchLimit.
            SocialManager.Instance.GetSelectedGroupNotificationInfo(scope, sort, offset, (scope == "stl_ready") ? 1 : _searchLimit, markAsRead, HandleSocialEvents.Instance.gameObject);
        }
        else
        {
            SetOfflineDisplay(true);
        }
    }

    public override void ShowComplete(bool browserItemsExist, int focusIdx = -1, bool useNoResultsLabel = true)
    {
        string gNotifType = NotificationsManager.Instance.messageScroller._selectedGroupNotification.groupType;
        // Contains matches both design_hot and design_hot_school. The label only applies to empty
        // results in design-related groups.
        bool showDesignDeletedMessage = (!browserItemsExist) && (
            gNotifType == "stl_ready" ||
            gNotifType == "design_like" ||
            gNotifType == "design_comment" ||
            gNotifType == "user_mention" ||
            gNotifType.Contains("design_hot"));

        if (showDesignDeletedMessage) { designDeletedLabel.SetActive(true); }

        if (gNotifType == "stl_ready")
        {
            NotificationsManager.Instance.messageScroller.UpdateStlButtons();
        }
        else
        {
            // Passing !showDesignDeletedMessage tells the base not to use its no-results label
            // while the design-deleted label is showing.
            base.ShowComplete(browserItemsExist, focusIdx, !showDesignDeletedMessage);
        }
    }

    public override void Clear()
    {
        base.Clear();
        designDeletedLabel.SetActive(false);
    }

    public bool IsIndexZero(SelectedNotificationInfo sni)
    {
        // Returns false when nothing has been searched yet or the list is empty. Otherwise it
        // compares the first result, cast to SelectedNotificationInfo, with sni.
        if (_searched == null || _searched.Count == 0)
            return false;

        return (_searched[0] as SelectedNotificationInfo) == sni;
    }
}
