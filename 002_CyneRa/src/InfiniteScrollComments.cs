using UnityEngine;
using DataModel;

public class InfiniteScrollComments : InfiniteScroll 
{
    /// <summary>
    /// Comments use the scope field to carry the design UID.
    /// </summary>
    public string GetDesignUID
    {
        get
        {
            return _selectedScope;
        }
    }

    // When typing in the input field.
    public override void Search()
    {
        Search(_selectedScope, _selectedSort, _selectedStatus, 0, true);
    }

    // Can just assume it is 'world' 'new' currently but left like this for compatibility with how other infinite
    // scrolls work.
    public override void Search(string scope, string sort, string status, int offset, bool forceNewSearch = false, int authorId = -1)
    {
        _selectedScope = scope;
        noResultsObject.SetActive(false);

        if (SocialManager.Instance.m_bIsConnectedToInternet)
        {
            SetOfflineDisplay(false);
            // No caching of forums comments for now.
            if (forceNewSearch)
            {
                HideWrapObjects();
                loadingIndicator.SetActive(true);
            }
        }
        else
        {
            SetOfflineDisplay(true);
        }
    }
}
