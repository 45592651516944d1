/*
 * Lists already-downloaded Shaper designs from DesignManager, ordered by the selected sort and
 * filtered by title text, without any network request. Each Search clears the list, feeds the
 * matches to AddSearchResults from index 0 and marks the end at once, since the whole set is
 * local.
 */
using ArabicSupport;
using System.Collections.Generic;
using UnityEngine;

public class InfiniteScrollDesigns : InfiniteScroll
{
    public GameObject root;

    public override void Awake()
    {
        base.Awake();
        // Runs after base.Awake so this default scope replaces the base one.
        _selectedScope = "All";
    }

    // When typing in the input field.
    public void SearchSubmit()
    {
        Search();
    }

    public override void Search()
    {
        Search(_selectedScope, _selectedSort, _selectedStatus, 0, true);
    }

    public override void Search(string scope, string sort, string status, int offset, bool forceNewSearch = false, int authorId = -1)
    {
        Debug.LogFormat("InfiniteScrollDesigns.Search({0}, {1}", scope, offset);

        noResultsObject.SetActive(false);

        Clear();
        HideWrapObjects();
        loadingIndicator.SetActive(true);

        //get everything that you've already downloaded,  Then select all the ones that match the desired criteria
        var wocares = DesignManager.Instance.GetFilteredOwnedDesigns(_selectedSort, "" /*search input screws everything up*/);

        var results = new List<ISearchable>();

        foreach (var d in wocares)
        {
            if (string.IsNullOrEmpty(searchInput.value))
            {
                if (d.designType == EnuDesignType.Shaper)
                    results.Add(d);
            }
            else
            {
                // Matching is a case-insensitive substring test, e.g. "cat" matches "My Cat
                // Tower".
                if (d.designType == EnuDesignType.Shaper && d.title.ToLower().Contains(searchInput.value.ToLower()))
                    results.Add(d);
            }
        }
        
        AddSearchResults(results, 0);
        // The end is fixed right away instead of waiting for Show to see a short page.
        SetEndOfContent(results.Count);

        searchClearButton.gameObject.SetActive((searchInput.value.Trim() != System.String.Empty || (authorId != -1 && authorId != SocialManager.Instance.m_nUserID)));
    }

    public override void Clear()
    {
        base.Clear();
    }

    public void Reset()
    {
        _selectedScope = "All";
    }

    public void SelectedFilter( string  filterName )
    {
        _selectedScope = filterName;

        Clear();
        Search(_selectedScope,"","",0, true);
    }

    /// <summary>
    /// Hides the overlay and root before destroying root.
    /// </summary>
    public void Close()
    {
        ReferenceManagerSplash.Instance.overlayPanel.SetActive(false);
        root.SetActive(false);
        Destroy(root);
    }

}
