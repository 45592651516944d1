/*
 * Drives the design gallery's search and filter controls. It keeps separate sort, scope and type
 * selections for the regular and hero galleries, turns typed text and button presses into a query,
 * and then either filters the player's own designs locally or asks the social manager for matching
 * levels online. Typed text flows from OnInputSubmit through the two OnSubmit overloads, while the
 * sort, scope and type handlers update the stored selections and then resubmit the previous text.
 * The previous text, type and author-search flag are remembered, so a repeated query can page with
 * an offset instead of clearing its results.
 */
using System;
using System.Linq;
using ArabicSupport;
using DataModel;
using SmartLocalization;
using UnityEngine;
using UnityEngine.SceneManagement;

public class Search : MonoBehaviour
{
    public UIInput searchInput;

    public DateTime currentSearchDate;

    /// <summary>
    /// Compared with the active class, so that choosing the Class scope reruns the search when the
    /// class differs.
    /// </summary>
    private GoogleClass previousGoogleClass;

    public UIPopupList searchOptions;
    /// <summary>
    /// These are the direction and order strings sent with a query; sMyDesignsOrderBy replaces
    /// sCurrentOrderBy while the My Designs tab is selected.
    /// </summary>
    public string sCurrentShowBy = "desc";
    public string sCurrentOrderBy = "hot";
    public string sMyDesignsOrderBy = "dates";
    public string sPreviousInputText = "";
    public string sPreviousSearchDescription = "";
    public int nPreviousType = -2;
    public string sPreviousType = "";

    private bool _searchPointsAwarded;
    private static Search instance;

    /// <summary>
    /// Reads and writes the regular-gallery field when the gallery type is Regular and the hero
    /// field otherwise, so the two galleries keep independent sorts.
    /// </summary>
    public string CurrentSelectedSort
    {
        get
        {
            return DesignManager.Instance.galleryType == DesignManager.GalleryType.Regular
                ? selectedSort
                : selectedHeroSort;
        }

        set
        {
            if (DesignManager.Instance.galleryType == DesignManager.GalleryType.Regular)
                selectedSort = value;
            else
                selectedHeroSort = value;
        }
    }

    /// <summary>
    /// Uses the same Regular/hero split as CurrentSelectedSort, applied to the scope.
    /// </summary>
    public string CurrentSelectedScope
    {
        get
        {
            return DesignManager.Instance.galleryType == DesignManager.GalleryType.Regular
                ? selectedScope
                : selectedHeroScope;
        }
        set
        {
            if (DesignManager.Instance.galleryType == DesignManager.GalleryType.Regular)
                selectedScope = value;
            else
                selectedHeroScope = value;
        }
    }

    /// <summary>
    /// Uses the same Regular/hero split as CurrentSelectedSort, applied to the type label.
    /// </summary>
    public string CurrentSelectedType
    {
        get
        {
            return DesignManager.Instance.galleryType == DesignManager.GalleryType.Regular
                ? selectedRegularType
                : selectedHeroType;
        }
        set
        {
            if (DesignManager.Instance.galleryType == DesignManager.GalleryType.Regular)

                selectedRegularType = value;
            else
                selectedHeroType = value;
        }
    }

    public string CurrentSelectedOwner;
    public int authorToSearchFor; //filter to only show designs from particular author, -1 = don't filter

    /// <summary>
    /// All, Missions and Mazes become NoModule, because missions and mazes are filtered by
    /// challenge type instead, and Users becomes Hero. Any other label must be the exact name of an
    /// EnuDesignType member, or Enum.Parse throws.
    /// </summary>
    public EnuDesignType GetSearchDesignType()
    {
        var sType = CurrentSelectedType;

        if (sType == "All" || sType == "Missions" || sType == "Mazes") return EnuDesignType.NoModule;

        if (sType == "Users") return EnuDesignType.Hero;

        return (EnuDesignType) Enum.Parse(typeof(EnuDesignType), sType);
    }

    public bool DoesDesignMatchType(DesignInfo designInfo)
    {
        // While the My Designs tab is selected, its own type selection is used instead of the
        // gallery's.
        var sType = DesignManager.Instance.buttonMyDesigns.isSelected ? selectedMyDesignsType : CurrentSelectedType;

        if (sType == "All")
        {
            // For All, the regular gallery matches a design that is not a maze (challenge 5) and
            // not Hero, and whose type value is below 100 or is HeroLook. The hero gallery matches
            // any type value of 100 or more. Because && binds tighter than ||, these form two
            // alternatives.
            if (DesignManager.Instance.galleryType == DesignManager.GalleryType.Regular &&
                designInfo.challengeType != 5 &&
                designInfo.designType != EnuDesignType.Hero &&
                ((int) designInfo.designType < 100 || designInfo.designType == EnuDesignType.HeroLook) ||
                DesignManager.Instance.galleryType == DesignManager.GalleryType.Hero &&
                (int) designInfo.designType >= 100)
                return true;
            return false;
        }

        // Missions and Mazes match by challenge type and Users by the Hero design type; any other
        // label is compared as a design type name.
        if (sType == "Missions" && designInfo.challengeType == 3) return true;
        if (sType == "Mazes" && designInfo.challengeType == 5) return true;
        if (sType == "Users") return designInfo.designType == EnuDesignType.Hero;
        if ((EnuDesignType) Enum.Parse(typeof(EnuDesignType), sType) == designInfo.designType) return true;
        return false;
    }

    public static Search Instance
    {
        get { return instance; }
    }

    /// <summary>
    /// Builds a space-separated signature of order, direction, text and type, plus the author id
    /// when browsing another user and " hof" for the hall of fame. For example, order hot,
    /// direction desc, text cats and type 3 give "hot desc cats 3".
    /// </summary>
    public string GetCurrentSearchOptions(bool hallOfFame = false)
    {
        return sCurrentOrderBy + " " + sCurrentShowBy + " " + sPreviousInputText + " " + nPreviousType +
               (DesignManager.Instance.isOtherUserDesigns ? " " + authorToSearchFor : "") + (hallOfFame ? " hof" : "");
    }

    // Use this for initialization
    private void Awake()
    {
        // Only the Maker3DStart and Maker3DEditor scenes skip registration, and only while
        // ReferenceManagerSplash has no instance; everywhere else this component becomes Instance.
        if (ReferenceManagerSplash.Instance == null) //delay initiazlize until connection established
        {
            var sceneName = SceneManager.GetActiveScene().name;
            if (sceneName == "Maker3DStart" || sceneName == "Maker3DEditor") return;
        }

        instance = this;
    }

    private void Start()
    {
    }

    /// <summary>
    /// Restores World scope, Hot sort and All type for both galleries, and All for My Designs. It
    /// leaves the order strings alone and does not rerun a search.
    /// </summary>
    public void ResetFilters()
    {
        selectedScope = "World";
        selectedHeroScope = "World";
        selectedSort = "Hot";
        selectedHeroSort = "Hot";
        selectedRegularType = "All";
        selectedHeroType = "All";
        selectedMyDesignsType = "All";
    }

    /// <summary>
    /// Empties the input and its label, silences the curator bubble, hides the clear-results
    /// button, and switches back to the main gallery.
    /// </summary>
    public void ClearSearch()
    {
        searchInput.value = "";
        searchInput.label.text = "";
        DesignManager.Instance.curatorSpeechBubble.SaySomething("", "");
        DesignManager.Instance.buttonClearResultsObject.SetActive(false);
        DesignManager.Instance.ChangeGallery(DesignManager.Instance.buttonGallery);
    }

    public void SearchButtonPressed()
    {
        OnInputSubmit();
    }

    /// <summary>
    /// Offline, only a connection popup is shown and no search runs. The analytics event and the
    /// isOtherUserDesigns reset happen in both cases.
    /// </summary>
    public void OnInputSubmit()
    {
        AnalyticsManager.Instance.LogEvent("Gallery:Searched");
        DesignManager.Instance.isOtherUserDesigns = false;

        string finalValue;

        if (SocialManager.Instance.m_bIsConnectedToInternet)
        {
            if (!_searchPointsAwarded) //award points only once per search 
            {
                SocialManager.Instance.AwardPoints("search_gallery");
                _searchPointsAwarded = true;
            }

            finalValue = searchInput.value;
            // The field shows reshaped Arabic, so the text as typed is read back from SL_NGUIInput
            // when that component is present.
            if (ArabicFixer.HasArabicCharacters(finalValue) &&
                searchInput.GetComponent<SL_NGUIInput>()) //then get the original text entered
                finalValue = searchInput.GetComponent<SL_NGUIInput>().textBeforeFixes;

            OnSubmit(finalValue);
        }
        else
        {
            var languageManager = LanguageManager.Instance;
            PopupManager.Instance.ShowInfoPopup(languageManager.GetTextValue("ConnectionRequiredTitle"),
                languageManager.GetTextValue("ConnectionErrorTryAgain"),
                languageManager.GetTextValue("ButtonOk"));
        }
    }

    /// <summary>
    /// Chooses which gallery the results belong to, sets the input field's displayed text, and then
    /// runs the query at offset 0.
    /// </summary>
    public void OnSubmit(string sInputText, string sSearchDescription = "")
    {
        // Non-empty text outside the Competition module configures a search gallery, and browsing
        // another user reuses the label text. Otherwise the current gallery is restored (the
        // previous gallery, or else the main one) and reselected.
        if (sInputText != "" && DesignManager.Instance.currentModule != EnuDesignType.Competition)
        {
            DesignManager.Instance.ConfigureGalleryForSearch(sInputText, sSearchDescription);
        }
        else if (DesignManager.Instance.isOtherUserDesigns)
        {
            DesignManager.Instance.currentGallery = DesignManager.Instance.buttonOtherUsersDesigns;
            DesignManager.Instance.ConfigureGalleryForSearch(Instance.searchInput.label.text, sSearchDescription);
        }
        else
        {
            if (DesignManager.Instance.currentGallery == null)
                DesignManager.Instance.currentGallery = DesignManager.Instance.previousGallery != null
                    ? DesignManager.Instance.previousGallery
                    : DesignManager.Instance.buttonGallery;

            DesignManager.Instance.UpdateDesignButtons(Competition.Instance.inHallOfFame,
                HomeMenu.Instance.myDesignsTab.isSelected);
            DesignManager.Instance.currentGallery.isSelected = true;
        }

        // Arabic text is kept unshaped in SL_NGUIInput and shown through ArabicFixer.Fix, so
        // OnInputSubmit can recover the original later.
        if (ArabicFixer.HasArabicCharacters(sInputText))
        {
            searchInput.GetComponent<SL_NGUIInput>().UpdateTextBeforeFixes(sInputText);
            searchInput.value = ArabicFixer.Fix(sInputText);
        }
        else
        {
            searchInput.value = sInputText;
        }

        sPreviousSearchDescription = sSearchDescription;

        OnSubmit(sInputText, true, 0);
    }

    /// <summary>
    /// Runs one page of a search, and offset 0 resets the gallery first. A query counts as new
    /// unless the text, type value, type label and author-search flag all equal the previous ones.
    /// Only a repeated query keeps the caller's offset, so paging means calling again with the same
    /// text and a larger offset.
    /// </summary>
    public void OnSubmit(string sInputText, bool bShowLoadingIndicator, int offset)
    {
        if (sInputText == null)
        {
            Debug.LogWarning("null input text in OnSubmit");
            return;
        }

        if (offset == 0)
        {
            DesignManager.Instance.ShowLoadingIndicator(false);
            DesignManager.Instance.ResetGallery();
        }

        var sWasSearchingByUser = DesignManager.Instance.isOtherUserDesigns;

        var nType = (int) GetSearchDesignType();

        var sType = CurrentSelectedType;

        // Missions map to challenge type 3 and Mazes to 5, matching DoesDesignMatchType; -1 sends
        // no challenge filter.
        var nChallengeType = CurrentSelectedType == "Missions" ? 3 :
            CurrentSelectedType == "Mazes" ? 5 : -1;

        isNewSearch = !(sInputText == sPreviousInputText && nType == nPreviousType && sType == sPreviousType &&
                        sWasSearchingByUser == bWasSearchingByUser);

        if (isNewSearch)
            DesignManager.Instance.ClearSearchedDesigns();

        // These values are stored before the type-10 remap below, so the next comparison uses the
        // unmapped type value.
        sPreviousInputText = sInputText;
        nPreviousType = nType;
        sPreviousType = sType;
        bWasSearchingByUser = sWasSearchingByUser;

        // Text starting with an underscore, such as the _challenge queries handled below, is
        // cleared from the visible field but still searched.
        if (sInputText.StartsWith("_"))
            searchInput.value = "";

        // Commas become spaces and runs of spaces collapse, so "red, blue  car" is sent as "red
        // blue car".
        var sInput = sInputText.Replace(',', ' ');
        var strArr = sInput.Split(new[] {' '}, StringSplitOptions.RemoveEmptyEntries);

        if (strArr != null)
            sInput = string.Join(" ", strArr);

        // A type value of 10 is sent to the server as -1.
        if (nType == 10) nType = -1;

        // The My Designs tab or the Mine scope filters owned designs locally with the My Designs
        // order, without a network request.
        if (DesignManager.Instance.buttonMyDesigns.isSelected || CurrentSelectedScope == "Mine")
        {
            DesignManager.Instance.ShowFilteredOwnedDesigns(sMyDesignsOrderBy, sInput);
        }
        else if (SocialManager.IsConnectedToInternet)
        {
            DesignManager.Instance.onlineLastGalleryChange = true;

            // The page size comes from DesignManager. A new search clears its results and starts
            // at 0, while a repeated one uses the given offset.
            var limit = DesignManager.Instance.gallerySearchLimit;
            var offsett = 0;
            if (isNewSearch)
                DesignManager.Instance.ClearSearchedDesigns();
            else
                offsett = offset;

            isSearchRequestRunning = true;

            var hof = DesignManager.Instance.currentModule == EnuDesignType.Competition && Competition.Instance.inHallOfFame;
            Debug.Log("Search hof: " + hof + " keywords " + sInput);

            if (DesignManager.Instance.currentGallery == null)
                DesignManager.Instance.currentGallery = DesignManager.Instance.buttonGallery;

            // The button's GameObject name prefixes the control-state signature, so a gallery
            // named X gives "X hot desc cats 3".
            var id = DesignManager.Instance.isOtherUserDesigns
                ? DesignManager.Instance.buttonOtherUsersDesigns.name
                : DesignManager.Instance.currentGallery.name;

            // A competition id is sent only when the Competition module shows current entries;
            // otherwise it stays -1.
            var competitionId = -1;
            if (DesignManager.Instance.currentModule == EnuDesignType.Competition &&
                DesignManager.Instance.buttonCurrentEntries.isSelected)
                competitionId = Competition.Instance.currentCompetitionDetails.id;
            var scope = CurrentSelectedScope;

            var sortBy = sCurrentOrderBy;
            // Queries starting with _challenge get the same override. A viewing policy matching
            // none of the three cases keeps the selected scope.
            if (DesignManager.Instance.currentModule == EnuDesignType.Competition ||
                sInputText.StartsWith("_challenge"))
            {
                sortBy = "hot";
                //for competitions always use hot / world and override any selected options b/c they cannot change anyways
                if (SocialManager.Instance.m_eViewingPolicy == EnuPolicyScope.Worldwide)
                    scope = "World";
                else if (SocialManager.Instance.m_eViewingPolicy == EnuPolicyScope.School)
                    scope = "School";
                else if (SocialManager.Instance.m_eViewingPolicy == EnuPolicyScope.Class)
                    scope = "Class";
            }

            var galleryIdAndControlStates = id + " " + GetCurrentSearchOptions(false);

            // The author id is sent only when browsing another user's designs; -1 means no author
            // filter.
            SocialManager.Instance.GetMatchingLevels(sInput,
                nType,
                nChallengeType, //challenge type
                DesignManager.Instance.galleryType == DesignManager.GalleryType.Hero,
                sWasSearchingByUser ? authorToSearchFor : -1, //author ID to filter by
                false,
                limit, //limit
                offsett, //offset
                sortBy, //order by
                sCurrentShowBy, //sort
                scope, //scope
                false,
                false,
                HandleSocialEvents.Instance.gameObject,
                galleryIdAndControlStates,
                hof,
               competitionId);
        }
        else
        {
            // Offline, no query is sent, and the searched results are cleared before
            // StartShowDesigns is called with them.
            DesignManager.Instance.onlineLastGalleryChange = false;
            DesignManager.Instance.ClearSearchedDesigns();
            DesignManager.Instance.StartShowDesigns(DesignManager.Instance.searchedDesigns);
        }
    }

    public void OnOwnerButtonClicked(string type)
    {
        // Pressing the already selected owner does nothing; otherwise owned designs are refiltered
        // with empty text.
        if (CurrentSelectedOwner == type) return;

        CurrentSelectedOwner = type;

        DesignManager.Instance.ShowFilteredOwnedDesigns(sMyDesignsOrderBy, "");
    }

    public void OnTypeButtonSelected(string type)
    {
        var myDesignsActive = DesignManager.Instance.buttonMyDesigns.isSelected;

        // Pressing the type that is already selected, for whichever tab is active, does nothing.
        if (myDesignsActive && selectedMyDesignsType == type || !myDesignsActive && CurrentSelectedType == type) return;

        // Missions, Mazes and Users only close the type dropdown and leave the selection
        // unchanged.
        if (type == "Missions" || type == "Mazes" || type == "Users")
        {
            DesignManager.Instance.searchTypeOptions.Close();
            return;
        }

        if (myDesignsActive)
            selectedMyDesignsType = type;
        else
            CurrentSelectedType = type;

        var input = searchInput.value.Trim();

        // The Mine scope refilters owned designs locally, while other scopes resubmit the trimmed
        // input text.
        if (CurrentSelectedScope == "Mine")
        {
            DesignManager.Instance.ResetGallery();

            if (DesignManager.Instance.galleryType == DesignManager.GalleryType.Regular)
            {
                // The regular gallery orders by the My Designs or gallery order string, and the
                // hero gallery by its selected sort label.
                DesignManager.Instance.ShowFilteredOwnedDesigns(
                    DesignManager.Instance.buttonMyDesigns.isSelected ? sMyDesignsOrderBy : sCurrentOrderBy, "");
            }
            else if (DesignManager.Instance.galleryType == DesignManager.GalleryType.Hero)
            {
                DesignManager.Instance.ShowFilteredOwnedDesigns(CurrentSelectedSort, "");
            }
        }
        else
        {
            OnSubmit(input);
        }
    }

    /// <summary>
    /// One handler serves both kinds of button: value is either a sort (Hot, CurrentEntries,
    /// HallOfFame, Top…, New) or a scope (World, School, Class, Mine).
    /// </summary>
    public void OnSortButtonClicked(string value)
    {
        var selectedScopeString = CurrentSelectedScope;
        var selectedSortString = CurrentSelectedSort;

        var googleClass = SocialManager.Instance.GetActiveGoogleClass();

        // CurrentEntries and HallOfFame count as Hot sorting, and New is stored as Newest.
        if (value == "Hot" || value == "CurrentEntries" || value == "HallOfFame")
            selectedSortString = "Hot";
        else if (value.StartsWith("Top"))
            selectedSortString = value;
        else if (value == "New")
            selectedSortString = "Newest";

        if (value == "World" || value == "School" || value == "Class" || value == "Mine") selectedScopeString = value;

        // Work happens only on a real change, for the competition tabs, or for Class when the
        // active class differs from previousGoogleClass; pressing the current sort again does
        // nothing.
        if (selectedSortString != CurrentSelectedSort || selectedScopeString != CurrentSelectedScope ||
            value == "CurrentEntries" || value == "HallOfFame" ||
            selectedScopeString == "Class" && googleClass != previousGoogleClass)
        {
            if (value == "World" || value == "School" || value == "Class" || value == "Mine")
            {
                DesignManager.Instance.curatorSpeechBubble.SaySomething(value == "World"
                    ? "SelectWorld"
                    : value == "School"
                        ? "SelectSchool"
                        : value == "Class"
                            ? "SelectClass"
                            : "SelectMine", "");
            }
            else
            {
                var speechBubble = DesignManager.Instance.buttonMyDesigns.isSelected
                    ? ReferenceManagerStart.Instance.speechBubbleMyDesigns
                    : DesignManager.Instance.curatorSpeechBubble;

                // With one owned design or none, the bubble says ShowNone whichever button was
                // pressed.
                if (DesignManager.Instance.ownedDesigns.Count <= 1)
                    speechBubble.SaySomething("ShowNone");
                else if (value == "Hot") speechBubble.SaySomething("SelectHot");
                else if (value == "New") speechBubble.SaySomething("SelectNew");
                else if (value == "Top") speechBubble.SaySomething("SelectTop");
                else if (value == "HallOfFame") speechBubble.SaySomething("SelectWinners");
                else if (value == "CurrentEntries") speechBubble.SaySomething("SelectCurrentEntries");
            }

            // currentGallery is reset to My Designs or the main gallery before the new options are
            // applied.
            var myDesignsActive = DesignManager.Instance.buttonMyDesigns.isSelected;

            if (myDesignsActive)
                DesignManager.Instance.currentGallery = DesignManager.Instance.buttonMyDesigns;
            else
                DesignManager.Instance.currentGallery = DesignManager.Instance.buttonGallery;

            CurrentSelectedSort = selectedSortString;
            CurrentSelectedScope = selectedScopeString;

            // Each label maps to a server order with descending direction: Hot to hot, Most Viewed
            // to views, Top… kept as is, and Newest to dates. A label matching none leaves the
            // order unchanged.
            if (CurrentSelectedSort == "Hot" || CurrentSelectedSort == "School")
            {
                sCurrentShowBy = "desc";
                if (myDesignsActive)
                    sMyDesignsOrderBy = "hot";
                else
                    sCurrentOrderBy = "hot";
            }
            else if (CurrentSelectedSort == "Most Viewed")
            {
                sCurrentShowBy = "desc";
                if (myDesignsActive)
                    sMyDesignsOrderBy = "views";
                else
                    sCurrentOrderBy = "views";
            }
            else if (CurrentSelectedSort.StartsWith("Top"))
            {
                sCurrentShowBy = "desc";
                if (myDesignsActive)
                    sMyDesignsOrderBy = CurrentSelectedSort;
                else
                    sCurrentOrderBy = CurrentSelectedSort;
            }
            else if (CurrentSelectedSort == "Newest")
            {
                sCurrentShowBy = "desc";
                if (myDesignsActive)
                    sMyDesignsOrderBy = "dates";
                else
                    sCurrentOrderBy = "dates";
            }

            if (DesignManager.Instance.buttonMyDesigns.isSelected || CurrentSelectedScope == "Mine")
            {
                DesignManager.Instance.ResetGallery();
                DesignManager.Instance.ShowFilteredOwnedDesigns(
                    myDesignsActive ? sMyDesignsOrderBy : sCurrentOrderBy, sPreviousInputText);
            }
            else
            {
                // The competition tabs set the hall-of-fame flag and drop the search text.
                if (value == "CurrentEntries" || value == "HallOfFame")
                {
                    Competition.Instance.inHallOfFame = value == "HallOfFame";
                    sPreviousInputText = "";
                }

                // Clearing sPreviousInputText makes non-empty text count as a new search again;
                // the resubmit runs at offset 0 either way.
                var searchText = sPreviousInputText;
                sPreviousInputText = "";

                DesignManager.Instance.ClearSearchedDesigns();

                OnSubmit(searchText);
            }

            DesignManager.Instance.ShowLoadingIndicator(false);
            // Events are named Competition:SortButton:value for the competition tabs and
            // Gallery:SortButton:value otherwise.
            var baseEventName = value == "CurrentEntries" || value == "HallOfFame" ? "Competition" : "Gallery";
            AnalyticsManager.Instance.LogEvent(baseEventName + ":SortButton:" + value);
        }
    }

    #region variables

    /// <summary>
    /// Recomputed on every submit; it is true when the query differs from the previous one.
    /// </summary>
    public bool isNewSearch = true;
    public bool bWasSearchingByUser;

    public string selectedSort = "Hot";
    public string selectedHeroSort = "Hot";
    public string selectedScope = "World";
    public string selectedHeroScope = "World";
    private string selectedRegularType = "All";
    public string selectedMyDesignsType = "All";
    private string selectedHeroType = "All";

    public int nLimit = 10; //number to limit query searches at
    public int nOffset = 0; //number of items to skip in next query

    public bool isSearchRequestRunning;

    public bool onlyFollowedUsers;

    #endregion
}
