/*
 * Runs the screen for player-made challenges: a searchable list, a detail panel for one challenge,
 * a form that makes a new challenge from a template design, and a panel that shares a challenge
 * with favourite users. Server requests go through SocialManager, with the HandleSocialEvents
 * object named as receiver; FillTopDesigns, AddedChallenge, AddFavouriteUsers,
 * SelectChallengeIfWaiting and AuthorPicReceived take the resulting data in. Selecting a challenge
 * fills the labels, starts a coroutine for its picture and asks for its best designs. Starting a
 * challenge stores it and fades to black, and FadedToBlack then chooses which design the editor
 * opens. Creating needs a template design and a title first; the server's reply opens the share
 * panel.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The browser of the players' own challenges (the "user challenges" building): the searchable
/// list (missionScroller), the selected challenge with its best designs, creating a challenge from
/// a template design and sharing it with favourite users. It works as GameBrowser does for mazes.
/// </summary>
public class ChallengeBrowser : MonoBehaviour
{
    /// <summary>
    /// Assigned in Awake, so the most recently awakened browser is the one other code reaches.
    /// </summary>
    public static ChallengeBrowser Instance;

    public InfiniteScrollChallenges missionScroller;
    public GameObject spaceBackground;
    public GameObject browserPanel;
    public GameObject newToUserChallengesPanel;

    public ButtonPopup scopeButtonPopup;
    public ButtonPopup sortButtonPopup;
    public ButtonPopup statusButtonPopup;

    public GameObject selectedChallengePanel;
    public UITexture[] selectedTextures;
    public GameObject selectedTextureLoading;
    public GameObject selectedLoading;
    public UILabel selectedTitleLabel;
    public UILabel selectedDescriptionLabel;
    public UILabel selectedAuthorName;
    public UITexture selectedAuthorTex;
    public UILabel selectedStatsRatingLabel;
    public UILabel selectedStatsCompletesLabel;
    public UILabel selectedStatsSharesLabel;
    /// <summary>The best designs made for the selected challenge.</summary>
    public BrowserItemClick[] selectedTopDesigns;

    public GameObject createChallengePanel;
    public UIInput createChallengeTitleInput;
    public UIInput createChallengeDescriptionInput;
    public GameObject createChallengeLoading;

    public GameObject shareChallengePanel;
    public UIGrid shareChallengeUserGrid;
    public GameObject shareChallengeUserButtonPrefab;
    public GameObject shareChallengeLoading;

    /// <summary>True while the player edits the template design of a challenge being made.</summary>
    public bool editingTemplateDesign;
    public bool seenUserChallenges;
    public bool isSearchRequestRunning;

    /// <summary>The design the challenge is made from: none until the user makes one (runtime state, not the scene's).</summary>
    [NonSerialized] public DesignInfo templateDesign;

    /// <summary>
    /// Null while no challenge is shown; when set, share buttons target it in preference to
    /// _lastAddedChallengeId.
    /// </summary>
    private Challenge _selectedChallenge;
    /// <summary>
    /// Held across the fade because FadedToBlack is invoked by name and takes no arguments.
    /// </summary>
    private Challenge _startingChallenge;
    private bool _resumeUserDesign;
    /// <summary>
    /// Stays -1 until the server confirms a new challenge.
    /// </summary>
    private int _lastAddedChallengeId = -1;
    /// <summary>
    /// Kept so a newer selection can stop the older picture load, which could otherwise overwrite
    /// the textures late.
    /// </summary>
    private IEnumerator _selectedTexIEnumerator;
    /// <summary>
    /// Only AddRange grows it and only ClearFavouriteUsers empties it, so pages of users
    /// accumulate.
    /// </summary>
    private readonly List<FavouriteUser> _favouriteUsers = new List<FavouriteUser>();

    void Awake()
    {
        Instance = this;
    }

    public void ResetScopes()
    {
        ResetScopes("world", "hot", "all");
    }

    public void ResetScopes(string scope, string sort, string status)
    {
        scopeButtonPopup.SetSelectedByTitle(scope);
        sortButtonPopup.SetSelectedByTitle(sort);
        statusButtonPopup.SetSelectedByTitle(status);
        // The popups change only what they display; the scroller receives the same strings for its
        // search.
        missionScroller.SetScopes(scope, sort, status);
    }

    /// <summary>The scopes a viewing policy allows: a class sees its class, a school its school.</summary>
    public void SetVisibleScopes(EnuPolicyScope viewingPolicy)
    {
        // A player with no code and no Google classes belongs to no group and can see only the
        // world scope.
        bool noGroups = UserSettings.Instance.codeID == 0 && SocialManager.Instance.googleClasses.Count == 0;
        bool world = noGroups || viewingPolicy == EnuPolicyScope.AllSchools || viewingPolicy == EnuPolicyScope.Worldwide;
        bool school = !noGroups && viewingPolicy != EnuPolicyScope.Class;
        bool classScope = !noGroups;
        scopeButtonPopup.SetActiveState("world", world);
        scopeButtonPopup.SetActiveState("school", school);
        scopeButtonPopup.SetActiveState("class", classScope);
        // Selects the widest scope that is still allowed.
        scopeButtonPopup.SetSelectedByTitle(world ? "world" : school ? "school" : "class");
    }

    #region Selected challenge

    public void SelectChallenge(Challenge challenge)
    {
        if (challenge == null)
        {
            return;
        }
        _selectedChallenge = challenge;
        // A challenge opened by id sets this; clearing it stops GetChallengeIfWaiting from
        // fetching it again.
        missionScroller.selectedId = -1;
        selectedLoading.SetActive(false);

        selectedTitleLabel.text = challenge.title;
        selectedDescriptionLabel.text = challenge.description;
        selectedAuthorName.text = challenge.authorName;
        UpdateSelectedChallenge();

        // Stops a picture load still running for the previous selection.
        if (_selectedTexIEnumerator != null)
        {
            StopCoroutine(_selectedTexIEnumerator);
        }
        _selectedTexIEnumerator = SetTexturesImage(selectedTextures, selectedTextureLoading, challenge);
        StartCoroutine(_selectedTexIEnumerator);

        // Slots are cleared first so the previous challenge's designs do not stay visible while
        // the request runs.
        foreach (BrowserItemClick item in selectedTopDesigns)
        {
            item.Clear(true);
        }
        if (SocialManager.Instance.m_bIsConnectedToInternet)
        {
            // Asks for as many designs as there are slots, sorted by "effort" descending, tagged
            // with this challenge's id so the reply can be matched.
            SocialManager.Instance.GetMatchingLevels("_challenge" + challenge.id, -1, -1, false, -1,
                false, selectedTopDesigns.Length, 0, "effort", "desc", "", false, false, HandleSocialEvents.Instance.gameObject, "challenge" + challenge.id + "top5", false, -1);
        }

        browserPanel.SetActive(false);
        selectedChallengePanel.SetActive(true);
        ChallengeManager.Instance.currentLocation = ChallengeManager.ChallengeLocation.selectedCustomChallenge;
    }

    /// <summary>Shows the selected challenge's counts again after they changed.</summary>
    public void UpdateSelectedChallenge()
    {
        if (_selectedChallenge == null)
        {
            return;
        }
        // The decimal cast avoids integer division. For example, a sum of 17 over 4 ratings gives
        // 4.25, which is shown as 4.3. A count of 0 shows "?" rather than dividing by zero.
        selectedStatsRatingLabel.text = _selectedChallenge.rateCount == 0 ? "?" : Decimal.Round((decimal)_selectedChallenge.rateSum / _selectedChallenge.rateCount, 1, MidpointRounding.AwayFromZero).ToString();
        selectedStatsCompletesLabel.text = _selectedChallenge.completes.ToString();
        selectedStatsSharesLabel.text = _selectedChallenge.shares.ToString();
    }

    public Challenge GetSelectedChallenge()
    {
        return _selectedChallenge;
    }

    public void HideSelectedChallenge()
    {
        _selectedChallenge = null;
        selectedChallengePanel.SetActive(false);
        foreach (UITexture tex in selectedTextures)
        {
            tex.mainTexture = null;
        }
        // The browser comes back only for a logged-in player; otherwise both panels stay hidden.
        if (SocialManager.Instance.m_bIsLoggedIn)
        {
            browserPanel.SetActive(true);
            ChallengeManager.Instance.currentLocation = ChallengeManager.ChallengeLocation.challengeBrowser;
        }
    }

    /// <summary>A challenge opened by id (from a notification) is asked of the server.</summary>
    public void GetChallengeIfWaiting()
    {
        // -1 means no challenge is waiting to be opened by id.
        if (missionScroller.selectedId != -1)
        {
            selectedLoading.SetActive(true);
            SocialManager.Instance.GetCustomChallenge(missionScroller.selectedId, HandleSocialEvents.Instance.gameObject);
        }
    }

    public void SelectChallengeIfWaiting(Challenge challenge)
    {
        // A reply that no longer matches the waiting id, or that arrives after the panel was
        // closed, is ignored.
        if (challenge != null && challenge.id == missionScroller.selectedId && selectedChallengePanel.activeSelf)
        {
            SelectChallenge(challenge);
        }
    }

    public void OpenChallengeById(int challengeId)
    {
        // The id is stored in the scroller, where GetChallengeIfWaiting and
        // SelectChallengeIfWaiting compare against it.
        missionScroller.selectedId = challengeId;

        if (ShapeExplorer.Instance.rootObject.activeInHierarchy)
        {
            ShapeExplorer.Instance.Close();
        }

        // From the editor, the editor is left; otherwise the challenge tab is opened directly at
        // the selected-challenge location.
        if (ShapeManager.Instance.isEditorEnabled)
        {
            DesignManager.Instance.LeaveEditor(true);
        }
        else
        {
            HomeMenu.Instance.SilentlySelectTab(HomeMenu.Instance.challengeTab);
            HomeMenu.Instance.ChallengeTabSelectedAtLocation(ChallengeManager.ChallengeLocation.selectedCustomChallenge);
            IsoWorld.Instance.ToggleVisibility(false);
            NotificationsManager.Instance.CloseNotification();
        }
    }

    public void FillTopDesigns(List<DesignInfo> designs)
    {
        for (int i = 0; i < selectedTopDesigns.Length; i++)
        {
            BrowserItemClick item = selectedTopDesigns[i];
            // Slots beyond the list are emptied: with 5 slots and 2 designs, slots 2 to 4 are
            // cleared.
            if (i >= designs.Count)
            {
                item.Clear(true);
                continue;
            }
            item.SetDesignInfo(designs[i]);
            item.RefreshDesignInfo();
            // A thumbnail already in memory is shown at once; otherwise it is downloaded only with
            // a URL and a connection, and if neither holds the slot keeps its details without a
            // picture.
            if (designs[i].GetThumbnailSnapshot() != null)
            {
                item.OnImageReceived();
            }
            else if (!string.IsNullOrEmpty(designs[i].thumbnailUrl) && SocialManager.IsConnectedToInternet)
            {
                StartCoroutine(SocialManager.Instance.GetCoverPicture(designs[i], true, true, item.gameObject, "", -1));
            }
        }
    }

    public void AuthorPicReceived(Texture2D tex, string pictureUrl)
    {
        selectedAuthorTex.mainTexture = tex;
    }

    /// <summary>
    /// Puts a challenge's template design picture on a browse object: from memory, from the disk
    /// cache, or downloaded.
    /// </summary>
    public IEnumerator SetBrowseObjectDesignImage(UITexture texture, GameObject noDesignImageObject, GameObject loading, Challenge challenge)
    {
        // A challenge without a template shows the no-design image and never starts loading.
        if (string.IsNullOrEmpty(challenge.templateDesignUID))
        {
            loading.SetActive(false);
            noDesignImageObject.SetActive(true);
            yield break;
        }
        noDesignImageObject.SetActive(false);
        yield return SetTexturesImage(new UITexture[] { texture }, loading, challenge);
        // The placeholder comes back if every source failed and the texture is still null.
        noDesignImageObject.SetActive(texture.mainTexture == null);
    }

    private IEnumerator SetTexturesImage(UITexture[] textures, GameObject loading, Challenge challenge)
    {
        if (string.IsNullOrEmpty(challenge.templateDesignUID))
        {
            loading.SetActive(false);
            yield break;
        }

        // Sources are tried in order: the design's thumbnail in memory, the cached file on disk,
        // then a download.
        Texture2D image = null;
        DesignInfo design = DesignManager.Instance.GetDesign(challenge.templateDesignUID);
        if (design != null)
        {
            image = design.GetThumbnailSnapshot();
        }

        string path = MakerAssets.PATH_DESIGNS + challenge.templateDesignUID + "_thumb.jpg";
        if (image == null && System.IO.File.Exists(path))
        {
            // The 4×4 size is only a starting size; LoadImage resizes the texture to the file's
            // image.
            image = new Texture2D(4, 4);
            image.LoadImage(System.IO.File.ReadAllBytes(path));
        }

        // A download is only possible when the design itself is known locally.
        if (image == null && design != null && SocialManager.IsConnectedToInternet)
        {
            loading.SetActive(true);
            StartCoroutine(SocialManager.Instance.GetCoverPicture(design, true, false, gameObject));
            // Polls once per frame for up to 5 seconds; on timeout the image stays null.
            float timeout = Time.time + 5.0f;
            while (design.GetThumbnailSnapshot() == null && Time.time < timeout)
            {
                yield return null;
            }
            image = design.GetThumbnailSnapshot();
        }

        // A null image clears the textures, so no old picture remains.
        foreach (UITexture tex in textures)
        {
            tex.mainTexture = image;
        }
        loading.SetActive(false);
    }

    #endregion

    #region Playing

    /// <summary>
    /// Starts a challenge: after a fade to black the editor opens on the player's own design for
    /// it (with resumeUserDesign and a design to resume) or on the challenge's template.
    /// </summary>
    public void StartCustomChallenge(Challenge challenge, bool resumeUserDesign = false)
    {
        if (challenge == null)
        {
            return;
        }
        // These values are read back in FadedToBlack once the fade ends.
        _startingChallenge = challenge;
        _resumeUserDesign = resumeUserDesign;
        ChallengeManager.Instance.activeChallenge = challenge;
        DarkTonic.MasterAudio.MasterAudio.PlaySoundAndForget("SlideOut");
        // The first-action event is logged once, shared with whichever action came first.
        if (!AnalyticsManager.Instance.loggedFirstAction)
        {
            AnalyticsManager.Instance.LogEvent("User:FirstAction:StartChallenge");
            AnalyticsManager.Instance.loggedFirstAction = true;
        }
        // CameraFader calls FadedToBlack by name on this object when the screen is black.
        CameraFader.Instance.FadeToBlack(0.5f, gameObject, "FadedToBlack", false);
    }

    public void PlaySelectedChallenge()
    {
        // Resumes when the selected challenge already has the player's design; a null selection is
        // passed on and StartCustomChallenge ignores it.
        StartCustomChallenge(_selectedChallenge, !string.IsNullOrEmpty(_selectedChallenge != null ? _selectedChallenge.UserDesignUID : null));
    }

    private void FadedToBlack()
    {
        Challenge challenge = _startingChallenge;
        AnalyticsManager.Instance.startedChallenge = true;
        ChallengeManager.Instance.HideChallengeScreen();
        DesignManager.Instance.currentModule = challenge.module;
        ChallengeManager.Instance.cameThroughChallenge = true;

        string designToLoad = _resumeUserDesign && !string.IsNullOrEmpty(challenge.UserDesignUID) ? challenge.UserDesignUID : challenge.templateDesignUID;
        DesignInfo designInfo = string.IsNullOrEmpty(designToLoad) ? null : DesignManager.Instance.GetDesign(designToLoad);
        if (designInfo != null)
        {
            DesignManager.Instance.selectedDesign = designInfo;
            // The player's own design opens as "Edit", and a template opens as "Customise".
            DesignManager.Instance.StartGoToEditor(designToLoad == challenge.UserDesignUID ? "Edit" : "Customise", gameObject);
        }
        else if (!string.IsNullOrEmpty(designToLoad))
        {
            // The design has an id but is not held locally, so it is previewed and customised by
            // id.
            ShapeManager.Instance.ShowLoadingIndicator(false);
            StartCoroutine(ChallengeManager.Instance.PreviewAndCustomiseDesign(designToLoad));
        }
        else
        {
            // No design is available at all, so a new one is created in the challenge's module.
            DesignManager.Instance.StartGoToEditor("Create", null, false, challenge.module);
        }
    }

    #endregion

    #region Making and sharing

    /// <summary>The create button: the panel where a new challenge gets its template design, title and description.</summary>
    public void CreateChallengeButtonPressed()
    {
        browserPanel.SetActive(false);
        createChallengePanel.SetActive(true);
    }

    /// <summary>
    /// The design that a new challenge starts from. None given and not editing: the editor's design, unless empty (as
    /// the editor is left). Editing marks the player as editing it; leaving the editor brings back the challenge screen.
    /// </summary>
    public void SetTemplateDesign(DesignInfo design, bool editing)
    {
        // Only a call with no design that is not editing reads the editor's current design, and an
        // empty design counts as none.
        if (design == null && !editing)
        {
            design = ShapeManager.Instance.GetDesign();
            if (DesignManager.Instance.DesignIsEmpty(design))
            {
                design = null;
            }
        }
        templateDesign = design;
        // Once true, this flag is never cleared here; later non-editing calls keep it set.
        editingTemplateDesign = editingTemplateDesign || editing;
    }

    /// <summary>The template's button: the editor opens on the template design, or on a new one.</summary>
    public void EditTemplateDesign()
    {
        // Passing true keeps the current template without reading the editor, even when the
        // template is null.
        SetTemplateDesign(templateDesign, true);
        ChallengeManager.Instance.HideChallengeScreen();
        DesignManager.Instance.selectedDesign = templateDesign;
        // With no template, the editor creates a new Shaper design.
        DesignManager.Instance.StartGoToEditor(templateDesign != null ? "Edit" : "Create", null, false, EnuDesignType.Shaper);
    }

    public void CreateChallenge()
    {
        // Without a template or a non-blank title nothing happens and nothing is shown; the
        // description may be empty.
        if (templateDesign == null || string.IsNullOrEmpty(createChallengeTitleInput.value.Trim()))
        {
            return;
        }
        createChallengeLoading.SetActive(true);
        SocialManager.Instance.AddUserChallenge(createChallengeTitleInput.value.Trim(), createChallengeDescriptionInput.value.Trim(),
            (int)templateDesign.designType, templateDesign.globalUID, (int)Challenge.ChallengeType.userChallenges, HandleSocialEvents.Instance.gameObject);
    }

    /// <summary>The server made the new challenge: show the list at its newest, and offer sharing.</summary>
    public void AddedChallenge(int challengeId)
    {
        // Share buttons use this id when no challenge is selected.
        _lastAddedChallengeId = challengeId;
        // The next challenge starts without a template.
        templateDesign = null;
        createChallengePanel.SetActive(false);
        browserPanel.SetActive(true);
        ShowSharePanel();

        scopeButtonPopup.SetSelectedByTitle("world");
        sortButtonPopup.SetSelectedByTitle("new");
        statusButtonPopup.SetSelectedByTitle("all");
        // Searches from the start with world scope and "new" sort so the list reloads with the
        // newest challenges.
        missionScroller.Search("world", "new", "all", 0, true);
    }

    public void ClearFavouriteUsers()
    {
        _favouriteUsers.Clear();
    }

    public void AddFavouriteUsers(List<FavouriteUser> users)
    {
        _favouriteUsers.AddRange(users);
        // The list is rebuilt only while the share panel is open and still loading.
        if (shareChallengePanel.activeSelf && shareChallengeLoading.activeSelf)
        {
            FillFavouriteUsers();
        }
    }

    public void ShareChallenge(AtUserButton atUserButton, int challengeId)
    {
        // Hiding the button and showing the done mark stops the same user being sent the challenge
        // twice from this list.
        atUserButton.button.gameObject.SetActive(false);
        atUserButton.done.SetActive(true);
        SocialManager.Instance.SendChallengeToUser(atUserButton.userId, "", challengeId, HandleSocialEvents.Instance.gameObject);
        TODOList.Instance.DidTask(TODOList.Objective.ShareMission, 1, atUserButton.userId.ToString());
    }

    private void ShowSharePanel()
    {
        shareChallengeLoading.SetActive(true);
        shareChallengePanel.SetActive(true);
        // With no cached users, 10 are requested, and AddFavouriteUsers fills the grid when they
        // arrive.
        if (_favouriteUsers.Count == 0)
        {
            SocialManager.Instance.GetFavouriteUsers(10, HandleSocialEvents.Instance.gameObject);
        }
        else
        {
            FillFavouriteUsers();
        }
    }

    private void FillFavouriteUsers()
    {
        shareChallengeLoading.SetActive(false);
        // Buttons from an earlier fill are removed so users are not listed twice.
        foreach (Transform child in shareChallengeUserGrid.transform)
        {
            Destroy(child.gameObject);
        }
        foreach (FavouriteUser user in _favouriteUsers)
        {
            AtUserButton atUserButton = NGUITools.AddChild(shareChallengeUserGrid.gameObject, shareChallengeUserButtonPrefab).GetComponent<AtUserButton>();
            atUserButton.SetUser(user.username, user.id, user.pictureUrl);
            // The delegate calls ShareChallenge by name with its two parameters in order; the
            // challenge id is fixed now, at fill time.
            EventDelegate ed = new EventDelegate(this, "ShareChallenge");
            ed.parameters[0].value = atUserButton;
            // The selected challenge wins; otherwise the newly created one is used.
            ed.parameters[1].value = _selectedChallenge != null ? _selectedChallenge.id : _lastAddedChallengeId;
            atUserButton.button.onClick.Add(ed);
        }
        shareChallengeUserGrid.Reposition();
    }

    #endregion
}
