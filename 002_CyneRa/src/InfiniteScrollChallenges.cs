/*
 * Challenge browser that sends scope, sort and status requests through SocialManager. It clears
 * the list only when a criterion changes or a fresh search is forced, so calls with the same
 * criteria and a larger offset add pages. Video and advanced types ignore typed text and author,
 * while the others first resolve text, author id and challenge type. The button handlers change
 * one criterion and restart from offset 0, and UpdateShareCount patches the share label of
 * whichever pooled item shows the challenge.
 */
using UnityEngine;
using DataModel;
using ArabicSupport;

public class InfiniteScrollChallenges : InfiniteScroll 
{

	public Challenge.ChallengeType challengeType;

    /// <summary>
    /// Declared with new, so it hides Component.tag; this string is what each request sends as its
    /// last argument.
    /// </summary>
    public new string tag = "";

    // When typing in the input field.
    public void SearchSubmit()
    {
        Search();
    }

    // Searches for the most recent challenge that we want to display.
    public override void Search()
    {
        // Offset 0 with forceNewSearch always clears and restarts from the first page.
        Search(_selectedScope, _selectedSort, _selectedStatus, 0, true);
    }

    public override void Search(string scope, string sort, string status, int offset, bool forceNewSearch = false, int authorId = -1)
    {
        if (challengeType == Challenge.ChallengeType.video || challengeType == Challenge.ChallengeType.advanced)
        {
            if ((scope != _selectedScope || sort != _selectedSort || status != _selectedStatus || _previousAuthorId != authorId) || forceNewSearch)
            {
                Clear();
            }

            noResultsObject.SetActive(false);

            // Store the new scope, sort and status so each later call compares against them.
            _selectedScope = scope;
            _selectedSort = sort;
            _selectedStatus = status;
            _previousAuthorId = authorId;
            // This path always sends empty text and author -1; the page size is the pool child
            // count.
            SocialManager.Instance.SearchCustomChallenges("", -1, wrapContent.transform.childCount, challengeType, offset, sort, scope, status, false, GetCurrentSearchOptions(), HandleSocialEvents.Instance.gameObject, tag);
        }
        else
        {
            string input = searchInput.value.Trim();
            // For Arabic input, the raw text held by SL_NGUIInput is searched instead of the
            // displayed value, when that component is present.
            if (ArabicFixer.HasArabicCharacters(input) && searchInput.GetComponent<SL_NGUIInput>() != null)
            {
                input = searchInput.GetComponent<SL_NGUIInput>().textBeforeFixes;
            }

            // An explicit author overrides typed text; without one, the "mine" scope searches the
            // current user, so scope "mine" with author -1 becomes the user's id.
            if (authorId != -1)
                input = string.Empty;

            if (authorId == -1)
            {
                authorId = scope == "mine" ? SocialManager.Instance.m_nUserID : -1;
            }

            // The comparison uses the resolved text and author, so editing the search text or
            // switching author starts a new list.
            if ((scope != _selectedScope || sort != _selectedSort || status != _selectedStatus || input != _previousSearchInput || _previousAuthorId != authorId) || forceNewSearch)
            {
                Clear();
            }

            noResultsObject.SetActive(false);

            // set this after input type updated
            _selectedScope = scope;
            _selectedSort = sort;
            _selectedStatus = status;
            _previousSearchInput = input;
            _previousAuthorId = authorId;

            // The clear button appears for typed text, or when another user's challenges are being
            // listed.
            searchClearButton.gameObject.SetActive((input.Trim() != System.String.Empty || (authorId != -1 && authorId != SocialManager.Instance.m_nUserID)));

            DesignManager.Instance.previousGallery = null;
            // Type none falls back to the active game's challenge type.
            Challenge.ChallengeType tmp = (challengeType == Challenge.ChallengeType.none ? GameMaker.Instance.activeGame.challengeType : challengeType);
            SocialManager.Instance.SearchCustomChallenges(input, authorId, wrapContent.transform.childCount, tmp, offset, sort, scope, status, false, GetCurrentSearchOptions(), HandleSocialEvents.Instance.gameObject, tag);
        }
    }

    public void OnSortButtonClicked(string sort)
    {
        if (sort != _selectedSort)
        {
            if (searchInput.value != string.Empty && searchInput.value.StartsWith("@"))
            {
                // stop searching by id
                searchInput.value = string.Empty;
            }
        
            // No force flag is needed here: the changed sort alone makes Search clear the list.
            Search(_selectedScope, sort, _selectedStatus, 0);
        }
    }

    public void OnScopeButtonClicked(string scope)
    {
        if (scope != _selectedScope)
        {
            if (searchInput.value != string.Empty && searchInput.value.StartsWith("@"))
            {
                // stop searching by id
                searchInput.value = string.Empty;
            }
        
            Search(scope, _selectedSort, _selectedStatus, 0);
        }
    }

    public void OnStatusButtonClicked(string status)
    {
        if (status != _selectedStatus)
        {
            if (searchInput.value != string.Empty && searchInput.value.StartsWith("@"))
            {
                // stop searching by id
                searchInput.value = string.Empty;
            }
        
            Search(_selectedScope, _selectedSort, status, 0);
        }
    }

    public void ClearSearchButtonPressed()
    {
        searchInput.value = System.String.Empty;
        Search();
    }


    /// <summary>
    /// Stores criteria without searching, so a following Search with the same values keeps the
    /// current list.
    /// </summary>
    public void SetScopes(string scope, string sort, string status)
    {
        _selectedScope = scope;
        _selectedSort = sort;
        _selectedStatus = status;
    }

    public void SearchIfEmpty()
    {
        // Only search if empty on first load.
        if (_searched.Count == 0)
        {
            Search();
        }
    }

    /// <summary>
    /// Handles only maze and custom types and checks only pooled items, so a challenge not
    /// currently bound to a child is not updated; the first match ends the loop.
    /// </summary>
    public void UpdateShareCount(int challengeId, int amt)
    {
        foreach (var wrapObject in _wrapObjects)
        {
            if (challengeType == Challenge.ChallengeType.maze)
            {
                GameBrowseObject gbo = wrapObject as GameBrowseObject;
                if (gbo.ChallengeId == challengeId)
                {
                    gbo.sharesLabel.text = amt.ToString();
                    return;
                }
            }
            else if (challengeType == Challenge.ChallengeType.custom)
            {
                ChallengeBrowseObject cbo = wrapObject as ChallengeBrowseObject;
                if (cbo.ChallengeId == challengeId)
                {
                    cbo.sharesLabel.text = amt.ToString();
                    return;
                }
            }
        }
    }
}
