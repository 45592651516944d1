/*
 * Runs an NGUI wrap-content list that reuses a fixed pool of child objects across a result list
 * loaded one page at a time; the pool size is also the page size. Whenever the wrap content moves
 * a child to a new real index, WrapObjectWrapped binds it to that entry of _searched and slides
 * the tracked start/end window. If a page-boundary child finds no data while online, it calls the
 * virtual Search for the page it needs. Subclasses override Search, and AddSearchResults stores
 * each page at its absolute index. When a page overlaps the window, Show fills the matching
 * children a frame later, marks the end on a short page through SetEndOfContent, then calls
 * ShowComplete for indicators and focus scrolling. Clear resets window, pool, cache and end marker
 * before a new query.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System;

public class InfiniteScroll : MonoBehaviour 
{

	/// <summary>
	/// Set in Start, after init has been set at the end of Awake; nothing here sets either back to
	/// false.
	/// </summary>
	public bool Initialized
	{
		get;
		private set;
	}

	public bool init { get; private set; }

	/// <summary>
	/// Its children are the pooled list items: Awake counts them to size the pool arrays and the
	/// page size, and each recycled child is reported through onInitializeItem.
	/// </summary>
	public UIWrapContent wrapContent;
	public UIScrollView scrollView;

	public string filter = "";

	public UIInput searchInput;
	public UIButton searchClearButton;

	public GameObject loadingIndicator;
	public GameObject noResultsObject;
    public GameObject offlineIndicator;

	/// <summary>
	/// Page size for requests and pool length, equal to the number of wrap content children found
	/// in Awake; page-boundary checks also use it as a modulus.
	/// </summary>
	protected int _searchLimit;

    protected string _selectedScope = "world";
    protected string _selectedSort = "hot";
    protected string _selectedStatus = "all";

    private int _childIndex;

	/// <summary>
	/// First real index of the tracked window; it and _currentEndIndex are copied into
	/// wrapContent.startIdx and endIdx whenever they move.
	/// </summary>
	private int _currentStartIndex;

    /// <summary>
    /// Last real index of the window; Awake and Clear set it to pool length minus one, e.g. 7 for
    /// an 8-child pool.
    /// </summary>
    private int _currentEndIndex = 7;

    /// <summary>
    /// Total result count once a short page has marked the end, or -1 while the end is unknown,
    /// which leaves further page requests open.
    /// </summary>
    private int _completeItemCount = -1;

    /// <summary>
    /// Last text and author id a subclass searched with, kept so a later Search can tell whether
    /// the query changed and the list must be cleared.
    /// </summary>
    protected string _previousSearchInput = string.Empty;
    protected int _previousAuthorId = -1;

    public int selectedId = -1;

	/// <summary>
	/// Results by absolute real index; entries can be null where a later page arrived before an
	/// earlier one, so readers must skip nulls.
	/// </summary>
	public List<ISearchable> _searched = new List<ISearchable>();

	/// <summary>
	/// Pool members in child order; the array position also keys the matching slot in
	/// _wrapObjectIEnumerators.
	/// </summary>
	protected WrapObject[] _wrapObjects;

	/// <summary>
	/// The image coroutine running for each pool slot, kept so it can be stopped before that slot
	/// loads another image.
	/// </summary>
	private System.Collections.IEnumerator[] _wrapObjectIEnumerators;

	public float multi = .1f;

    public virtual void Search()
    {
    }

    public virtual void Search(string scope, string sort, string status, int offset, bool forceNewSearch = false, int authorId = -1)
    {

    }

    /// <summary>
    /// Subclass overrides call this first and then change their default scope.
    /// </summary>
    public virtual void Awake()
    {
        // Page size and window both come from the child count, so the pool must already be
        // populated when Awake runs.
        _searchLimit = wrapContent.transform.childCount;
        _currentEndIndex = _searchLimit - 1;

        wrapContent.onInitializeItem += WrapObjectWrapped;

        _wrapObjects = new WrapObject[wrapContent.transform.childCount];
        for (int i = 0; i < wrapContent.transform.childCount; i++)
        {
            _wrapObjects[i] = wrapContent.transform.GetChild(i).GetComponent<WrapObject>();
        }

        _wrapObjectIEnumerators = new System.Collections.IEnumerator[_wrapObjects.Length];

        if ((bool)searchClearButton)
        {
            searchClearButton.onClick.Add(new EventDelegate(SearchClearButtonPressed));
        }

        init = true;
    }

    void Start()
    {
        Initialized = true;
    }

    protected int _searchOffset;

    /// <summary>
    /// Called by wrap content each time it moves a pooled child to a new real index. The child is
    /// cleared and, unless a gallery change is in progress, filled from a copy of _searched; if no
    /// data exists at that index and the child sits on a page boundary, the next page is requested
    /// instead.
    /// </summary>
    void WrapObjectWrapped(GameObject gameObject, int index, int realIndex, bool changingGallery, bool down)
    {
        if (gameObject == null || wrapContent == null)
        {
            Debug.Log(("WrapObjectWrapped with null gameObject " + gameObject + " or wrapContent " + wrapContent));
            return;
        }

        WrapObject wrapObject = gameObject.GetComponent<WrapObject>();

        if (wrapObject == null)
        {
            Debug.Log("WrapObjectWrapped with null wrapObject");
            return;
        }

        // The index is recorded before any early return so GetWrapObjectByIndex and Show can still
        // find this child when it stays empty.
        wrapObject.realIndex = realIndex;

        wrapObject.Clear();

        // During a gallery change the child is left cleared and the window is not moved.
        if (changingGallery)
            return;

        bool didSetData = false;

        List<ISearchable> listTemplate = _searched;

        if (listTemplate == null)
        {
            Debug.LogWarning("listTemplate is null in WrapObjectWrapped - aborting");
            return;
        }

        List<ISearchable> SortedList = new List<ISearchable>(listTemplate);

        if (SortedList == null)
        {
            Debug.LogWarning("SortedList is null in WrapObjectWrapped - aborting");
            return;
        }

        if (realIndex < 0)
        {
            // Do nothing. Destroyed design producers can cause this.
        }
        else if (realIndex >= SortedList.Count)
        {
            // An index past the loaded results leaves the child empty; the request logic below may
            // then fetch its page.
            Debug.Log("Sorted list doesn't match list template - child index - " + realIndex + " list has " + SortedList.Count);
        }
        else
        {
            ISearchable iSearchable = SortedList[realIndex];
            if (iSearchable != null)
            {
                if (!wrapObject.gameObject.activeSelf)
                    wrapObject.gameObject.SetActive(true);

                // Data is bound first, then the image load restarts for this pool slot, replacing
                // any load still running for the child's previous item.
                wrapObject.SetData(iSearchable);
                SetImageForWrapObject(wrapObject, iSearchable);

                didSetData = true;
            }
            else
            {
                Debug.LogWarning("Trying to set wrap object with null iSearchable in searchedList (probably filled with null because we received later results first)");
            }
        }

        // page and page2 are the first and last real index this move affects: going down they span
        // realIndex to realIndex + columnCount - 1, going up page is one pool length minus one
        // back. With 8 children and 2 columns, moving down to realIndex 8 gives page 8 and page2
        // 9.
        int page = (down ? realIndex : (realIndex - (_searchLimit - 1))); 
        int page2 = down ? page + (wrapContent.columnCount - 1) : realIndex; 

        // Each branch shifts the window by one row so its width stays constant; moving up past the
        // start sets the start to page and pulls the end back by columnCount.
        if (page < _currentStartIndex)
        {
            _currentStartIndex = page;

            _currentEndIndex -= wrapContent.columnCount;

            wrapContent.endIdx = _currentEndIndex;
            wrapContent.startIdx = _currentStartIndex;
        }
        else if (page2 > _currentEndIndex)
        {
            // Continuing the example, page2 9 exceeds end 7, so the end becomes 9 and the start 0
            // + 2 = 2.
            _currentEndIndex = page2;

            _currentStartIndex += wrapContent.columnCount;

            wrapContent.endIdx = _currentEndIndex;
            wrapContent.startIdx = _currentStartIndex;
        }

        // A child is on a page boundary when it is the last slot of a pool-sized block going down,
        // or the first going up, counted from _searchOffset. With 8 children and offset 0,
        // realIndex 7 going down gives (7 + 1) % 8 == 0, and realIndex 8 going up gives 8 % 8 ==
        // 0.
        bool atEndOfSearch = (down ? ((realIndex + 1) % _searchLimit == _searchOffset) : (realIndex % _searchLimit) == _searchOffset);

        // Only an empty boundary child while online triggers a request, so pages already loaded
        // are not fetched again.
        if (atEndOfSearch && SocialManager.Instance.m_bIsConnectedToInternet && !didSetData)
        {
            // Dont search if we know the index is past the end of the list
            if (realIndex < _completeItemCount || _completeItemCount == -1)
            {
                // Down requests start one pool length minus one before the child, never below 0,
                // so realIndex 15 with 8 children requests from 8. Up requests start at the first
                // index of the window's last row.
                int searchIndex = down ? Mathf.Max(realIndex - (_searchLimit - 1), 0) : _currentEndIndex - wrapContent.columnCount + 1;

                // add search
                Search(_selectedScope, _selectedSort, _selectedStatus, searchIndex);
                // Returning here skips the hide step below, so a child waiting for its page stays
                // active.
                return;
            }
        }

        // Once the total is known, an empty child at or past the last index is hidden rather than
        // left as a blank slot.
        if (!didSetData && _completeItemCount != -1 && realIndex >= _completeItemCount - 1)
        {
            wrapObject.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// wrapObject must be one of the pool found in Awake, since its array position selects the
    /// coroutine slot.
    /// </summary>
    public void SetImageForWrapObject(WrapObject wrapObject, ISearchable iSearchable)
    {
        var index = Array.IndexOf(_wrapObjects, wrapObject);

        // Stopping the previous load first keeps a slow image for an earlier item from landing on
        // the reused child.
        if (_wrapObjectIEnumerators[index] != null)
            StopCoroutine(_wrapObjectIEnumerators[index]);

        _wrapObjectIEnumerators[index] = wrapObject.SetImage(iSearchable);
        StartCoroutine(_wrapObjectIEnumerators[index]);
    }

    /// <summary>
    /// Returns the list to its first-page state: pool emptied and renumbered 0..n-1, layout caches
    /// rebuilt, results and end marker dropped, window and page offset reset, and the view moved
    /// back to the top.
    /// </summary>
    public virtual void Clear()
    {
        scrollView.StopSpring();

        if (_wrapObjects != null)
        {
            foreach (var wo in _wrapObjects)
            {
                wo.Clear();
            }
        };

        wrapContent.maxIndex = 500;

        if (wrapContent.customSizes)
        {
            wrapContent.ResetCustomSizes();
        }

        // Un-scramble positions
        if (_wrapObjects != null)
        {
            for (int i = 0; i < _wrapObjects.Length; i++)
                _wrapObjects[i].realIndex = i;
        }

        // Immediately reset->fix height caches
        wrapContent.ResetChildPositions(true);

        // Setting -1 reopens paging, so boundary children may request pages again.
        _completeItemCount = -1;

        _searched.Clear();
        _currentStartIndex = 0;
        _currentEndIndex = wrapContent.transform.childCount - 1;
        wrapContent.endIdx = _currentEndIndex;
        wrapContent.startIdx = _currentStartIndex;
        _searchOffset = 0;

        scrollView.ResetPosition();
    }

    /// <summary>
    /// Jumps the pool to a consecutive block starting at startIndex, placing each child at its
    /// cached y position where one exists, and realigns paging so boundary checks count from the
    /// new start.
    /// </summary>
    public void SetVisibleIndexes(int startIndex, int focusIdx)
    {
        for (int i = 0; i < _wrapObjects.Length; ++i)
        {
            _wrapObjects[i].realIndex = startIndex + i;

            // Children beyond the cached positions keep their current placement but still take the
            // new index.
            if (startIndex + i < wrapContent.itemPositions.Count && startIndex + i >= 0)
                _wrapObjects[i].transform.localPosition = new Vector2(_wrapObjects[i].transform.localPosition.x, wrapContent.itemPositions[startIndex + i]);
        }

        // Example: startIndex 20 with 8 children gives offset 4, so going down the boundary falls
        // at realIndex 27, where (27 + 1) % 8 == 4.
        _searchOffset = startIndex % _searchLimit;
        _currentStartIndex = startIndex;
        // Unlike Clear, the end here is startIndex plus the full pool length.
        _currentEndIndex = startIndex + _wrapObjects.Length;

        wrapContent.startIdx = _currentStartIndex;
        wrapContent.endIdx = _currentEndIndex;
    }

	/// <summary>
	/// Duplicate test used before storing results. Group notifications match on group type plus
	/// target id, everything else on GetId; null padding entries are skipped, and the scan is
	/// linear over the whole list.
	/// </summary>
	public virtual bool ListContains(List<ISearchable> myList, ISearchable target)
    {
		foreach (ISearchable iSearchable in myList)
        {
			if (iSearchable != null && iSearchable is GroupNotification)
            {
                GroupNotification gn1 = iSearchable as GroupNotification;
                GroupNotification gn2 = target as GroupNotification;

                if (gn1.groupType == gn2.groupType && gn1.targetId == gn2.targetId)
                {
                    return true;
                }
            }
			else if (iSearchable != null && iSearchable.GetId() == target.GetId())
            {
                return true;
            }
        }
        return false;
    }

	/// <summary>
	/// Writes results into _searched at startIndex onward, skipping nulls and duplicates; a gap
	/// before a result's index is padded with nulls so later pages can arrive before earlier ones.
	/// </summary>
	public virtual void AddSearchResults(List<ISearchable> searchResults, int startIndex, int focusIdx = -1)
    {
        // Apply the search results (probably from the top to the  bottom, starting at the offset) to the searchables array

        int added = 0;
        // i advances for every result, skipped ones included, so each result keeps the position
        // the server gave it; added counts only the results written.
        int i = 0;

        foreach (ISearchable newResult in searchResults)
        {
            if (newResult != null && !ListContains(_searched, newResult))
            {
                // Example: with 3 stored entries, startIndex 8 and results [A, B], A pads indexes
                // 3 to 7 with null and lands at 8, then B lands at 9 with no padding.
                int idx = startIndex + i;

                // An existing slot, usually a null pad left by an out-of-order page, is
                // overwritten in place.
                if (_searched.Count > idx)
                {
                    _searched[idx] = newResult;
                }
                else
                {
                    if (_searched.Count < idx)
                    {
                        var howMany = idx - _searched.Count;
                        
                        for (int f = 0; f < howMany; f++)
                        {
                            _searched.Add(null);
                        }
                    }

                    _searched.Add(newResult);
                }

                added++;
            }
            i++;
        }

        // No display starts when the written range lies wholly before the window start or wholly
        // after its end; the data still stays in _searched for WrapObjectWrapped to use.
        if (startIndex + added < _currentStartIndex || startIndex > _currentEndIndex)
            return;

        // The whole incoming list is passed on, not only the added entries; Show skips null ones.
        StartShow(searchResults, startIndex, focusIdx);

    }

    public void StartShow(List<ISearchable> searchableList, int startIndex = 0, int focusIdx = -1)
    {
        StartCoroutine(Show(searchableList, startIndex, focusIdx));
    }

	/// <summary>
	/// Binds each result to the pooled child currently holding real index startIndex + i; results
	/// with no such child are left for WrapObjectWrapped. In image-maker mode all of that is
	/// skipped and only completion is reported.
	/// </summary>
	public IEnumerator Show(List<ISearchable> searchableList, int startIndex = 0, int focusIdx = -1)
    {
        if (!SocialManager.Instance.isImageMaker)
        {
            // Both halves reduce to a page shorter than the pool, which is taken as the last page;
            // with 8 children, a 5-result page fixes the end at the current stored count.
            if (((startIndex != 0 && searchableList.Count < _searchLimit) || (startIndex == 0 && searchableList.Count < _searchLimit)))
            {
                SetEndOfContent(_searched.Count);
            }

            // Waits one frame before filling children.
            yield return null;

            if (searchableList.Count > 0)
            {
                // Set data for each object
                for (int i = 0; i < searchableList.Count; i++)
                {
                    WrapObject wrapObject = GetWrapObjectByIndex(startIndex + i); // gets first object with real index matching

                    if (wrapObject == null)
                        continue;

                    // Null results and results with no value are skipped, leaving that child as it
                    // was.
                    if (searchableList[i] == null || searchableList[i].GetValue() == null)
                        continue;

                    wrapObject.gameObject.SetActive(true);
                    wrapObject.SetData(searchableList[i]);
                    SetImageForWrapObject(wrapObject, searchableList[i]);
                }

                // Fill in missing blanks
                if (searchableList.Count < wrapContent.columnCount)
                {
                    // Hide remainders if we are setting the last visible items at the bottom
                    int q = wrapContent.columnCount - searchableList.Count;

                    // Example: 3 columns and 1 result at startIndex 12 hide the children at 13 and
                    // 14, so the last row shows no stale items.
                    for (int i = 0; i < q; i++)
                    {
                        WrapObject wrapObject = GetWrapObjectByIndex(startIndex + searchableList.Count + i);

                        if (wrapObject == null)
                            continue;

                        wrapObject.gameObject.SetActive(false);
                    }
                }
            }

            if (startIndex == 0)
            {
                // On the first page, with nothing stored or fewer entries than the pool, the view
                // is forced back to the top.
                if (_searched.FirstOrDefault(x => x != null) == null || (startIndex == 0 && _searched.Count < _searchLimit))
                {
                    // Immediate and slower reset position. Sadly needed
                    scrollView.ResetPosition();
                    scrollView.ResetPosition();
                }
            }
        }

        // A later page counts as having items even when empty, so the no-results label appears
        // only for an empty first page.
        ShowComplete(searchableList.Count > 0 || startIndex > 0, focusIdx);

        yield break;
    }

	/// <summary>
	/// Fixes the list end at total: sets maxIndex, records the total so paging stops past it, and
	/// hides every child whose real index is total or more. When the window has more rows than
	/// items, it also shortens the scroll extent and may move the scrollbar.
	/// </summary>
	protected void SetEndOfContent(int total)
	{
        // At the end of results, determine where the end should be.

        if (total == _completeItemCount) // dont need to update
        {
            return;
        }

        // maxIndex never drops below 1, but the true total, possibly 0, is what gets stored.
        int t = total;

        if (t <= 0)
            t = 1;

        wrapContent.maxIndex = t;

        _completeItemCount = total;

		// If all of the complete items + 1 are not 1 page height, scroll the page to the right location
        int numRows = _currentEndIndex / wrapContent.columnCount; // is it enough to simply fill a page?

        // Too short
        if (numRows > t)
        {
            // The panel corners are brought into this object's local space so the panel height can
            // be compared with the content's relative size.
            var corners = scrollView.panel.worldCorners;

            for (int i = 0; i < 4; i++)
            {
                Vector3 v = corners[i];
                v = transform.InverseTransformPoint(v);
                corners[i] = v;
            }

            // Momentum is stopped and the scrollbar moved only when the panel is shorter than that
            // size.
            bool cont = (corners[2].y - corners[0].y < wrapContent.GetRelativeCustomSize());

            if (cont)
            {
                // Fewer items than one page put the scrollbar at 0; otherwise it is t / numRows,
                // e.g. 10 items over 12 rows gives about 0.83.
                float use = t < _searchLimit ? 0f : (t / (float)numRows);

                scrollView.currentMomentum = Vector3.zero;

                if ((bool)scrollView.verticalScrollBar)
                    scrollView.verticalScrollBar.Set(use);
            }

            // After setting to the bottom, disable items not available.
            foreach (Transform child in wrapContent.transform)
            {
                WrapObject tmp = child.GetComponent<WrapObject>();

                if (tmp.realIndex >= total)
                    child.gameObject.SetActive(false);
            }

            // Without cached positions the extent is estimated from a fixed item size; with them
            // the cached y of index t is used, so the cache must hold an entry at t.
            if (wrapContent.itemPositions == null || wrapContent.itemPositions.Count == 0)
            {
                // No size caches, need to do the long version
                wrapContent.minContent.y = (t * wrapContent.itemSize) + 620f;
            }
            else
            {
                wrapContent.minContent.y = wrapContent.itemPositions[t] + 620f;
            }
        }
        else
        {
            // After setting to the bottom, disable items not available.
            foreach (Transform child in wrapContent.transform)
            {
                WrapObject tmp = child.GetComponent<WrapObject>();

                if (tmp.realIndex >= total)
                    child.gameObject.SetActive(false);
            }
        }
	}

	/// <summary>
	/// Linear search over the pool; returns the first child holding that real index, or null when
	/// no child currently holds it.
	/// </summary>
	public WrapObject GetWrapObjectByIndex(int index)
	{
		foreach (Transform child in wrapContent.transform)
		{
			WrapObject tmp = child.GetComponent<WrapObject>();
			if (tmp.realIndex == index)
				return tmp;
		}
		return null;
	}

    /// <summary>
    /// Hides the loading indicator, sets the no-results object, and when focusIdx is given scrolls
    /// so that item comes into view.
    /// </summary>
    public virtual void ShowComplete(bool browserItemsExist, int focusIdx = -1, bool useNoResultsLabel = true)
    {
        if ((bool)loadingIndicator)
            loadingIndicator.SetActive(false);

        if ((bool)noResultsObject)
        {
            // With useNoResultsLabel false the object is always hidden; otherwise it shows only
            // when no items exist.
            if (!useNoResultsLabel)
                noResultsObject.SetActive(false);
            else
                noResultsObject.SetActive(!browserItemsExist);
        }

        // fix scroll pos
        if (focusIdx != -1)
        {
            // The reference item is the window end while the total is unknown, otherwise
            // wrapContent.maxIndex.
            int index = (_completeItemCount == -1 ? _currentEndIndex : wrapContent.maxIndex);

            // The drag amount is the focus item's y over the bottom edge of the reference item,
            // e.g. y 300 against reference y 900 plus height 100 gives 0.3; both indexes need
            // cached positions and heights.
            float perc = wrapContent.itemPositions[focusIdx] / (wrapContent.itemPositions[index] + wrapContent.itemHeights[index]);

            // These are needed to show gallery stuff otherwise seems to stick at the top
            scrollView.InvalidateBounds();
            scrollView.SetDragAmount(0, perc, false);
            scrollView.SetDragAmount(0, perc, true);
        }
    }

    /// <summary>
    /// Deactivates every pooled child without clearing its data or index.
    /// </summary>
    public void HideWrapObjects()
	{
		foreach (Transform child in wrapContent.transform)
		{
			child.gameObject.SetActive(false);
		}
	}

	/// <summary>
	/// Example: world, hot, all and empty text give "world hot all"; Trim drops only outer spaces,
	/// so an empty middle part leaves a double space.
	/// </summary>
	public string GetCurrentSearchOptions()
	{
        return (_selectedScope + " " + _selectedSort + " " + _selectedStatus + " " + _previousSearchInput).Trim();
	}

	/// <summary>
	/// Only empties the field; unlike SearchClearButtonPressed it starts no search.
	/// </summary>
	public void ClearSearch()
	{
		if (searchInput != null)
		{
			searchInput.value = System.String.Empty;
		}
	}

    /// <summary>
    /// Hooked to the clear button in Awake; the parameterless Search lets each subclass rerun its
    /// own default query.
    /// </summary>
    public virtual void SearchClearButtonPressed()
    {
        searchInput.value = System.String.Empty;
        Search();
    }

    /// <summary>
    /// Going offline hides the pooled items; coming back online only hides the indicator and leaves
    /// the items as they are.
    /// </summary>
    public virtual void SetOfflineDisplay(bool offline)
    {
        offlineIndicator.SetActive(offline);
        if(offline)
        {
            HideWrapObjects();
        }
    }
}
