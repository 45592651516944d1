/*
 * Notification group list whose scope is a group name, resolved to an id for paged server
 * requests. Selecting a group deselects the previous one, loads its messages into
 * selectedMessageScroll, marks it read once and may collect its reward. The choice is held in
 * _selectedGroupNotification, which Clear drops; ShowComplete then picks the item at index 0
 * whenever nothing is selected. The STL panels follow the selected group's file state.
 */
using UnityEngine;
using System.Collections.Generic;
using DataModel;
using System.IO;

public class InfiniteScrollMessages : InfiniteScroll 
{
	public InfiniteScrollSelectedMessages selectedMessageScroll;

	/// <summary>
	/// Cleared by Clear; compared by reference in SelectGroupNotification and by type and target in
	/// IsSelectedGroup.
	/// </summary>
	public GroupNotification _selectedGroupNotification { get; private set; }

	public GameObject downloadingSTLPanel;
    public GameObject saveSTLPanel;

	public int replyingToCommentId = 0;

    public bool selectedNotification = false;

    public override void Awake()
    {
        base.Awake();
		_selectedScope = "All";
    }

    // Searches for the most recent messages
    public override void Search()
    {
        Search(_selectedScope, _selectedSort, _selectedStatus, 0, true);
    }

    public override void Search(string scope, string sort, string status, int offset, bool forceNewSearch = false, int authorId = -1)
    {
        Debug.LogFormat("InfiniteScrollMessages.Search({0}, {1}", scope, offset);

        noResultsObject.SetActive(false);

        if (SocialManager.Instance.m_bIsConnectedToInternet)
        {
            SetOfflineDisplay(false);
            // No caching for now.
            if (forceNewSearch)
            {
                HideWrapObjects();
                loadingIndicator.SetActive(true);
            }
            // Requests a page of _searchLimit groups at offset; forceNewSearch only hides the old
            // items and shows the loading indicator.
            SocialManager.Instance.GetGroupNotifications(NotificationsManager.Instance.GetGroupIdFromName(scope), offset, _searchLimit, HandleSocialEvents.Instance.gameObject);
        }
        else
        {
            SetOfflineDisplay(true);
        }
    }

    public override void ShowComplete(bool browserItemsExist, int focusIdx = -1, bool useNoResultsLabel = true)
    {
        base.ShowComplete(browserItemsExist, focusIdx);

        if (_selectedGroupNotification == null)
        {
            // Auto-selects the first item without collecting its reward.
            SelectGroupNotification(GetWrapObjectByIndex(0) as NotificationDisplay, false, false);
        }
    }

    public void Reset()
    {
        _selectedScope = "All";

        UserSettings.Instance.buttonMessagesPopup.ResetSelected();
    }

    public void SelectedFilter(string filterName)
    {
        _selectedScope = filterName;

        Clear();
        // The message pane is emptied too, so messages of the old group do not stay shown under
        // the new filter.
        selectedMessageScroll.Clear();
        selectedMessageScroll.HideWrapObjects();
        Search(_selectedScope, "", "", 0, true);
    }
    public override void Clear()
	{
		base.Clear();
		_selectedGroupNotification = null;
	}

	/// <summary>
	/// Every stored entry is treated as a group notification; two count as duplicates when type and
	/// target match, whatever their ids.
	/// </summary>
	public override bool ListContains(List<ISearchable> myList, ISearchable target)
	{
		foreach (ISearchable iSearchable in myList)
		{
			if (iSearchable != null)
			{
				GroupNotification gn1 = iSearchable as GroupNotification;
				GroupNotification gn2 = target as GroupNotification;

                if (gn1.groupType == gn2.groupType && gn1.targetId == gn2.targetId)
				{
					return true;
				}
			}
		}
		return false;
	}

	public int GetCurrentGroupNum()
	{
		return NotificationsManager.Instance.GetGroupIdFromName(_selectedScope);
	}

	public bool IsSelectedGroup(string groupType, string targetId)
	{
		return _selectedGroupNotification != null && _selectedGroupNotification.groupType == groupType && _selectedGroupNotification.targetId == targetId;
	}

	public void ReselectGroupNotification()
	{
		SelectGroupNotification(FindSelectedGroupNotificationDisplay(), true);
	}

	public void SelectGroupNotification(NotificationDisplay notificationDisplay, bool force = false, bool collectReward = true)
	{
		// Full selection runs for a different group or when forced; picking the selected group
		// again only retries its reward.
		if (notificationDisplay.groupNotification != _selectedGroupNotification || force)
		{
			NotificationDisplay currentSelectedGroupNotification = FindSelectedGroupNotificationDisplay();

            if(currentSelectedGroupNotification != null)
                currentSelectedGroupNotification.Deselect();

			// Before the new message search, the message pane and both STL panels are reset.
			selectedMessageScroll.Clear();

			saveSTLPanel.SetActive(false);
			downloadingSTLPanel.SetActive(false);

			notificationDisplay.selected.SetActive(true);

			GroupNotification gn = notificationDisplay.groupNotification;

			_selectedGroupNotification = gn;

			Debug.LogFormat("select notification group {0} with target id {1}", gn.groupType, gn.targetId);
			// The group type and target id are passed as the message search's scope and sort.
			selectedMessageScroll.Search(gn.groupType, gn.targetId, "", 0, true);

			if (!notificationDisplay.groupNotification.read)
			{
				notificationDisplay.unreadIndicator.SetActive(false);
				notificationDisplay.groupNotification.read = true;
				SocialManager.Instance.MarkGroupNotificationAsRead(notificationDisplay.groupNotification.id, null);

                // Because read is set first, the unread count drops only once per group, and the
                // badge hides when the count reaches 0.
                NotificationsManager.Instance.unreadNotificationCount--;
                UserSettings.Instance.unreadNotificationsBadge.SetActive(NotificationsManager.Instance.unreadNotificationCount > 0);
            }

            if (collectReward && (gn.points > 0 || gn.tokens > 0))
            {
                notificationDisplay.RewardObjectPressed();
            }
		}
        else if(_selectedGroupNotification != null && collectReward)
        {
            if (_selectedGroupNotification.points > 0 || _selectedGroupNotification.tokens > 0)
            {
                notificationDisplay.RewardObjectPressed();
            }
        }
	}

	/// <summary>
	/// Requires a selected group. For stl_ready groups the save panel shows when the file already
	/// exists under the designs path, and the downloading panel shows while it is missing and a
	/// download is flagged; other groups hide both.
	/// </summary>
	public void UpdateStlButtons()
	{
		if (_selectedGroupNotification.groupType == "stl_ready")
		{
            FileInfo tempInfo = new FileInfo(MakerAssets.PATH_DESIGNS + _selectedGroupNotification.targetId + (_selectedGroupNotification.IsZip ? ".zip" : ".stl"));
            saveSTLPanel.SetActive(tempInfo.Exists);
			downloadingSTLPanel.SetActive(!tempInfo.Exists && _selectedGroupNotification.downloading);
			selectedMessageScroll.loadingIndicator.SetActive(false);
            return;
		}

		saveSTLPanel.SetActive(false);
		downloadingSTLPanel.SetActive(false);
    }

	public void SaveSTLPressed()
	{
		// Ignored while a download is flagged, so repeated presses start only one request.
		if (_selectedGroupNotification.downloading)
			return;

        // Example: target id 42 with IsZip false gives the designs path plus "42.stl".
        string filepath = MakerAssets.PATH_DESIGNS + _selectedGroupNotification.targetId + (_selectedGroupNotification.IsZip ? ".zip" : ".stl"); ;

        if (new FileInfo(filepath).Exists)
        {
            // save
            StartCoroutine(MakerAssets.Instance.ShowFileInput(FileInputType.Stl));
        }
        else
        {
            // Flagged before the request so UpdateStlButtons and later presses see a download in
            // progress.
            _selectedGroupNotification.downloading = true;

            SocialManager.Instance.GetFile(_selectedGroupNotification.targetId, _selectedGroupNotification.param2, "", false, false, true, false,
                _selectedGroupNotification.IsZip, null, _selectedGroupNotification);
            downloadingSTLPanel.SetActive(true);
        }
    }

	/// <summary>
	/// Finds the pooled display bound to the selected group, or null when that group is not in the
	/// pool.
	/// </summary>
	private NotificationDisplay FindSelectedGroupNotificationDisplay()
	{
        int numObjects = _wrapObjects.Length;

        for (int i = 0; i < numObjects; i ++)
		{
			NotificationDisplay nd = _wrapObjects[i] as NotificationDisplay;
			if (nd.groupNotification != null && IsSelectedGroup(nd.groupNotification.groupType, nd.groupNotification.targetId))
			{
				return nd;
            }
        }

        return null;
    }

}
