/*
 * Runs the maze browser screen: choosing one of a set of fixed template designs, creating and
 * publishing a new game, showing a selected game with its stats, times and picture, starting play,
 * and sharing a game with favourite users or by username. One instance registers itself as
 * Instance in Awake, and its public methods are called from buttons and from the social and design
 * managers. _selectedGame carries the chosen challenge between SelectGame, PlaySelectedGame, the
 * fade callback FadedToBlack and the share methods. Several long steps finish through callbacks: a
 * screen fade, yes/no popups, cover picture coroutines and favourite-user replies delivered to
 * AddFavouriteUsers. Each step swaps which of the browser, template, create, selected-game and
 * share panels is active.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public class GameBrowser : MonoBehaviour
{
    /// <summary>
    /// Set in Awake. Other managers and this class's own methods reach the browser through it.
    /// </summary>
    public static GameBrowser Instance;

    public GameObject raceButton;
    public InfiniteScrollChallenges gameScroller;
    public MEButtonPopout selectedMoreButton;

    public GameObject browserPanel;
    public GameObject gridPanel;

    public ButtonPopup scopeButtonPopup;
    public ButtonPopup sortButtonPopup;
    public ButtonPopup statusButtonPopup;

    //refeerred to for new users prompting new to mazes
    public GameObject newToMazesPanel;
    public GameObject[] newToMazesSteps;

    public GameObject titleScreenPanel;
    public Animator titleScreenAnim;

    public GameObject templatePanel;
    public BrowserItemClick[] templateItems;
    public GameObject templateUnclickableNext;
    public GameObject templateClickableNext;
    public UITexture templateMakeYourOwnTex;
    public GameObject templateOwnPlus;
    public UILabel templateOwnLabel;
    /// <summary>
    /// Cached list of the built-in template designs. FillTemplateDesigns fills it only while it is
    /// empty, and ClearTemplateDesigns empties it so the next fill fetches again. Slot i is shown
    /// in templateItems[i].
    /// </summary>
    public List<DesignInfo> templateDesigns = new List<DesignInfo>();

    public GameObject selectedGamePanel;
    public UITexture[] selectedTextures;
    public GameObject selectedTextureLoading;
    public GameObject selectedLoading;
    public UILabel selectedTitleLabel;
    public UILabel selectedDescriptionLabel;
    public UISprite selectedDifficultySprite;
    public UILabel selectedStatsRatingLabel;
    public UILabel selectedStatsSharesLabel;
    public UILabel selectedStatsCompletesLabel;
    public UILabel selectedTimespanLabel;
    public UILabel selectedAuthorName;
    public UILabel[] topTimeLabels;
    public GameObject myTimePanel;
    public UILabel myTimeLabel;

    public GameObject createGamePanel;
    public UIInput createGameTitleInput;
    public UIInput createGameDescriptionInput;
    public GameObject createClickableNext;
    public GameObject createUnclickableNext;
    public GameObject createGameLoading;

    //SHARE MAZE
    public GameObject shareGamePanel;
    public UILabel shareGameTitleLabel;
    public UIGrid shareGameUserGrid;
    public UIScrollView shareGameScrollView;
    public GameObject shareGameUserButtonPrefab;
    public GameObject shareGameLoading;
    public TweenPosition sentTween;
    /// <summary>
    /// Cache of favourite users shared by AddedGame and ShareSelectedGame. A new request is sent
    /// only while the list is empty.
    /// </summary>
    private List<FavouriteUser> _favouriteUsers = new List<FavouriteUser>();
    /// <summary>
    /// Challenge id from the last AddedGame call. Share actions fall back to it when no game is
    /// selected, so a game that was just published can be shared at once.
    /// </summary>
    private int _lastAddedGameId = -1;

    [HideInInspector]
    public bool isSearchRequestRunning;
    [HideInInspector]
    public bool hasMadeMaze;

    /// <summary>
    /// The running picture-loading coroutine for the selected game. It is kept so a newer selection
    /// can stop it before it writes an older picture into selectedTextures.
    /// </summary>
    private IEnumerator _selectedTexIEnumerator;
    /// <summary>
    /// Challenge shown in the selected-game panel or about to be played. It is cleared by
    /// HideSelectedGame and read by the share and report methods.
    /// </summary>
    private Challenge _selectedGame;

    /// <summary>
    /// Template item held while the "replace current maze" yes/no popup is open.
    /// DeleteCurrentTemplate resumes selection with it and then clears it.
    /// </summary>
    private BrowserItemClick _templateToSelect;


    public void Awake()
    {
        Instance = this;
        _selectedGame = null;

        // activeGame may still be null here, and UpdateTemplateDesign handles that by showing the
        // empty "make your own" tile.
        UpdateTemplateDesign();
    }

    public void ToggleMyChallenges()
    {
        gameScroller.Search();
    }

    public void PlayGame (Challenge challenge)
    {
        _selectedGame = challenge;
        // Play by reference goes through the same checks and fade as the Play button on the
        // selected-game panel.
        PlaySelectedGame();
    }

    public void PlaySelectedGame()
    {
        // Both guards return before any state changes, so a bad press leaves the browser as it
        // was.
        if (_selectedGame == null)
        {
            Debug.Log("PlaySelectedGame pressed with null selected game");
            return;
        }

        if (string.IsNullOrEmpty(_selectedGame.templateDesignUID))
        {
            Debug.Log("trying to play a game that has no template?");
            return;
        }

        ChallengeManager.Instance.activeChallenge = _selectedGame;

        DarkTonic.MasterAudio.MasterAudio.PlaySoundAndForget("SlideOut");

        // The first-action event is logged once per run of the app, because the flag is kept on
        // the analytics manager.
        if (!AnalyticsManager.Instance.loggedFirstAction)
        {
            AnalyticsManager.Instance.LogEvent("User:FirstAction:PlayGame");
            AnalyticsManager.Instance.loggedFirstAction = true;
        }

        // Fades to black over 1 second, then calls FadedToBlack on this object by name. Loading
        // and screen swaps wait until the screen is dark.
        CameraFader.Instance.FadeToBlack(1.0f, gameObject, "FadedToBlack", false);
    }


    /// <summary>
    /// Callback run after the fade. It hides the challenge screens, sets the module and analytics
    /// flags, enters the active game, and then opens the template design of the chosen challenge.
    /// </summary>
    private void FadedToBlack()
    {

        AnalyticsManager.Instance.startedGame = true;

        ChallengeManager.Instance.HideChallengeScreen();

        GameMaker.Instance.gameBrowserPanel.SetActive(false);

        DesignManager.Instance.currentModule = _selectedGame.module;

        ChallengeManager.Instance.cameThroughChallenge = true;

        AnalyticsManager.Instance.LogEvent("Game:" + GameMaker.Instance.activeGame.name + ":Play", _selectedGame.id);

        GameMaker.Instance.activeGame.EnterGame();
        // Only maze games get a ghost run. FindAndSetGhost also clears any ghost left over from a
        // previous maze.
        if (GameMaker.Instance.activeGame is MazeMaker)
        {
            FindAndSetGhost(_selectedGame);
        }

        DesignManager.Instance.designLoadReason = DesignManager.DesignLoadReason.playGame;
        DesignInfo designInfo = DesignManager.Instance.GetDesign(_selectedGame.templateDesignUID);
        // If the design is already known locally, the editor opens in Customise mode at once. If
        // not, a loading indicator shows while ChallengeManager fetches and previews the design by
        // its UID.
        if (designInfo != null)
        {
           
            DesignManager.Instance.selectedDesign = designInfo;
            DesignManager.Instance.StartGoToEditor("Customise", gameObject);
        }
        else
        {
            ShapeManager.Instance.ShowLoadingIndicator(false);
            StartCoroutine(ChallengeManager.Instance.PreviewAndCustomiseDesign(_selectedGame.templateDesignUID));
        }
    }


    //TEMPLATES

    public void ShowTemplateBrowser()
    {
        // With no template in progress, the newest unfinished design of this game's challenge type
        // is taken as the current one. This can still be null, in which case the tile reads "make
        // your own".
        if (GameMaker.Instance.activeGame.templateDesign == null)
        {
            GameMaker.Instance.activeGame.templateDesign = DesignManager.Instance.GetNewestUnfinishedDesign((int) GameMaker.Instance.activeGame.challengeType);
            Instance.UpdateTemplateDesign();
        }

        browserPanel.SetActive(false);

        FillTemplateDesigns();

        templatePanel.SetActive(true);
    }

    public void BackFromTemplateBrowser()
    {
        // Clears every template tile before the browser comes back, so no stale pictures stay when
        // the templates are shown again.
        foreach (BrowserItemClick item in templateItems)
        {
            item.Clear(true);
        }

        templatePanel.SetActive(false);
        browserPanel.SetActive(true);
    }

    /// <summary>
    /// Passing null means the "make your own / keep making" tile was chosen. Passing an item means
    /// a built-in template was chosen.
    /// </summary>
    public void SelectTemplate(BrowserItemClick templateItem)
    {
        // A current template whose globalUID is an empty string is dropped and treated as no
        // template, so no confirmation is asked for it.
        if (GameMaker.Instance.activeGame.templateDesign != null && GameMaker.Instance.activeGame.templateDesign.globalUID == "")
        {
            GameMaker.Instance.activeGame.templateDesign = null;
        }
            
        // Choosing a built-in template while a maze is in progress first asks whether to replace
        // it. The popup's answer reaches DeleteCurrentTemplate, and the item is saved for that
        // callback.
        if (templateItem != null && GameMaker.Instance.activeGame.templateDesign != null)
        {
            var languageManager = SmartLocalization.LanguageManager.Instance;

            PopupManager.Instance.ShowYesNoPopup(languageManager.GetTextValue("MazeManiaNewMazeWarningTitle"), languageManager.GetTextValue("MazeManiaNewMazeWarningMessage"), languageManager.GetTextValue("ButtonYes"), languageManager.GetTextValue("ButtonNo"), gameObject, "DeleteCurrentTemplate", PopupType.message);
            _templateToSelect = templateItem;

            return;
        }

        GameMaker.Instance.SetState(GameState.Editing);

        ChallengeManager.Instance.HideChallengeScreen();

        GameMaker.Instance.gameBrowserPanel.SetActive(false);

        DesignManager.Instance.currentModule = EnuDesignType.Voxel;

        AnalyticsManager.Instance.LogEvent(GameMaker.Instance.activeGame.name + ":Create", -1f);
        SocialManager.Instance.HitFunnelEvent(GameMaker.Instance.activeGame.name + " create started");

        // Three routes: a built-in template opens in Customise mode, an existing template design
        // opens in Edit mode, and with neither a blank design is created.
        if (templateItem != null)
        {
            DesignManager.Instance.designLoadReason = DesignManager.DesignLoadReason.editTemplate;
            DesignManager.Instance.selectedDesign = templateItem.designInfo;
            DesignManager.Instance.StartGoToEditor("Customise", gameObject);
        }
        else
        {
            if (GameMaker.Instance.activeGame.templateDesign != null)
            {
                DesignManager.Instance.selectedDesign = GameMaker.Instance.activeGame.templateDesign;
                DesignManager.Instance.StartGoToEditor("Edit", gameObject);
            }
            else
            {
                DesignManager.Instance.StartGoToEditor("Create");
            }
        }
    }

    /// <summary>
    /// Yes/no callback. On yes it marks the current template deleted, clears the last-edited id
    /// that points at it, saves metadata and deletes it online when the design is owned, then
    /// reruns SelectTemplate. That second run passes the guard because templateDesign is now null.
    /// </summary>
    private void DeleteCurrentTemplate(bool delete)
    {
        if (delete)
        {
            DesignInfo design = GameMaker.Instance.activeGame.templateDesign;
            design.isDeleted = true;

            if(ShapeManager.Instance.lastEditedDesignId == design.globalUID)
            {
                ShapeManager.Instance.lastEditedDesignId = "";
            }


            if (DesignManager.Instance.ownedDesigns.ContainsKey(design.globalUID))
            {
                // Metadata is saved only when the design's data is loaded. The isDeleted flag set
                // above is what gets saved.
                if (design.isDataLoaded)
                {
                    design.SaveMetadata();
                }

                // The server copy is removed only when logged in and online. Offline, only the
                // local deleted flag is kept.
                if (SocialManager.IsLoggedIn && SocialManager.IsConnectedToInternet)
                {
                    SocialManager.Instance.DeleteLevel(design.globalUID, HandleSocialEvents.Instance.gameObject);
                }
            }

            GameMaker.Instance.activeGame.templateDesign = null;

            SelectTemplate(_templateToSelect);
        }

        // Cleared on both answers, so a later selection never reuses a stale item.
        _templateToSelect = null;
    }

    private void FillTemplateDesigns()
    {
        // The five built-in templates are looked up by fixed design UIDs. GetDesign may return
        // null for any of them, and that slot is then skipped below.
        if (templateDesigns.Count == 0)
        {
            templateDesigns.Add(DesignManager.Instance.GetDesign("b404d13c-0006-4f15-ae49-f47dfe44846f"));
            templateDesigns.Add(DesignManager.Instance.GetDesign("d429453a-8649-4380-b1fd-41f0437d5c95"));
            templateDesigns.Add(DesignManager.Instance.GetDesign("6894d784-7d16-4d2b-acd1-f25051833b6c"));
            templateDesigns.Add(DesignManager.Instance.GetDesign("51b093ca-9930-4adc-9dd7-f9b15dfe1e3a"));
            templateDesigns.Add(DesignManager.Instance.GetDesign("e8ac09c5-8328-4fc1-ac9b-f872774c9f7b"));
        }

        // The loop is driven by the number of tiles, reading templateDesigns at the same index for
        // each one.
        for (int i = 0; i < templateItems.Length; i++)
        {
            if (templateDesigns[i] == null)
            {
                continue;
            }
            // For any culture whose language code does not start with "en", the template title is
            // replaced by a single space, so the English title is not shown.
            if (!SmartLocalization.LanguageManager.Instance.CurrentlyLoadedCulture.languageCode.StartsWith("en"))
            {
                templateDesigns[i].title = " ";
            }
            templateItems[i].SetDesignInfo(templateDesigns[i]);
            templateItems[i].RefreshDesignInfo();


            // A thumbnail already in memory is shown right away. Otherwise it is fetched online
            // when the design has a thumbnail URL and there is a connection, and the coroutine
            // reports back to the tile's game object.
            if (templateDesigns[i].GetThumbnailSnapshot() != null)
            {
                templateItems[i].OnImageReceived();
            }
            else if (templateDesigns[i].GetThumbnailSnapshot() == null && templateDesigns[i].thumbnailUrl != "" && SocialManager.IsConnectedToInternet)
            {
                StartCoroutine(SocialManager.Instance.GetCoverPicture(templateDesigns[i], true, true, templateItems[i].gameObject, "", -1));
            }
        }
    }

    /// <summary>
    /// Clears the tiles and the cached list, so the next FillTemplateDesigns looks the five designs
    /// up again.
    /// </summary>
    public void ClearTemplateDesigns()
    {
        foreach (BrowserItemClick item in templateItems)
        {
            item.Clear(true);
        }

        templateDesigns.Clear();
    }

    public void ShowTitleScreen()
    {
        titleScreenPanel.SetActive(true);
        titleScreenAnim.Play("showTitle");
        DarkTonic.MasterAudio.MasterAudio.PlaySoundAndForget("MazeManiaTutorialIntro");
    }

    public void CreateGameButtonPressed()
    {
        ShowTemplateBrowser();
    }

    /// <summary>
    /// Matches by id, not by reference, and skips null entries. It returns true when any non-null
    /// entry has the same id.
    /// </summary>
    public bool ListContains(List<Challenge> myList, Challenge challenge)
    {
        foreach (Challenge c in myList)
        {
            if (c != null && c.id == challenge.id) return true;
        }

        return false;
    }

    public void ResetScopes()
    {
        // Default filters are world scope, hot sort and ready status. The popups and the scroller
        // are set from the same three values.
        ResetScopes("world", "hot", "ready");
    }

    public void ResetScopes(string scope, string sort, string status)
    {
        // The popup selections and the scroller's search scopes are set together, so the shown
        // filter matches the search that runs.
        scopeButtonPopup.SetSelectedByTitle(scope);
        sortButtonPopup.SetSelectedByTitle(sort);
        statusButtonPopup.SetSelectedByTitle(status);
        gameScroller.SetScopes(scope, sort, status);
    }

    /// <summary>
    /// Decides which scope options can be chosen and which one is selected, based on the viewing
    /// policy.
    /// </summary>
    public void SetVisibleScopes(EnuPolicyScope viewingPolicy)
    {
        // A user with no code (codeID 0) and no Google classes can only see the world scope,
        // whatever the policy.
        if (UserSettings.Instance.codeID == 0 && SocialManager.Instance.googleClasses.Count == 0)
        {
            scopeButtonPopup.SetActiveState("world", true);
            scopeButtonPopup.SetActiveState("school", false);
            scopeButtonPopup.SetActiveState("class", false);

            scopeButtonPopup.SetSelectedByTitle("world");
        }
        else
        {
            // Class allows only class; School allows school and class; AllSchools and Worldwide
            // allow all three. Any other policy value leaves the popup unchanged.
            if (viewingPolicy == EnuPolicyScope.Class)
            {
                scopeButtonPopup.SetActiveState("world", false);
                scopeButtonPopup.SetActiveState("school", false);
                scopeButtonPopup.SetActiveState("class", true);

                scopeButtonPopup.SetSelectedByTitle("class");
            }
            else if (viewingPolicy == EnuPolicyScope.School)
            {
                scopeButtonPopup.SetActiveState("world", false);
                scopeButtonPopup.SetActiveState("school", true);
                scopeButtonPopup.SetActiveState("class", true);

                scopeButtonPopup.SetSelectedByTitle("school");
            }
            else if (viewingPolicy == EnuPolicyScope.AllSchools || viewingPolicy == EnuPolicyScope.Worldwide)
            {
                scopeButtonPopup.SetActiveState("world", true);
                scopeButtonPopup.SetActiveState("school", true);
                scopeButtonPopup.SetActiveState("class", true);

                scopeButtonPopup.SetSelectedByTitle("world");
            }
        }
    }

    public string GetSelectedGameDesignUID()
    {
        if (_selectedGame != null)
        {
            return _selectedGame.templateDesignUID;
        }
        return null;
    }

    //GAME SELECTOR
    private void GetImageForSelectedGame(Challenge challenge)
    {
        // Stops the previous load first. Otherwise a slow earlier load could finish after a newer
        // selection and overwrite its picture.
        if (_selectedTexIEnumerator != null)
        {
            StopCoroutine(_selectedTexIEnumerator);
        }
        _selectedTexIEnumerator = SetUITextureImage(selectedTextures, selectedTextureLoading, challenge, false);
        StartCoroutine(_selectedTexIEnumerator);
    }

    /// <summary>
    /// Coroutine that fills every texture in textures with the challenge's design picture. It
    /// tries, in order, a snapshot already in memory, a jpg file on disk, and a remote cover fetch.
    /// loading is shown only while the remote fetch runs. thumbnail picks the thumbnail or the
    /// full-resolution image.
    /// </summary>
    public IEnumerator SetUITextureImage(UITexture[] textures, GameObject loading, Challenge challenge, bool thumbnail)
    {
        // An empty template UID means there is nothing to show, so the else branch only hides the
        // spinner.
        if (challenge.templateDesignUID != string.Empty)
        {
            bool loaded = false;

            DesignInfo design = DesignManager.Instance.GetDesign(challenge.templateDesignUID);

            if (design != null)
            {
                if ((thumbnail && design.GetThumbnailSnapshot() != null) || !thumbnail && design.GetFullResSnapshot() != null)
                {
                    foreach (UITexture tex in textures)
                    {
                        tex.mainTexture = thumbnail ? design.GetThumbnailSnapshot() : design.GetFullResSnapshot();

                        // This sets a centred crop. In thumbnail mode, a 200-wide widget over a
                        // 400-wide image gives w = 0.5 and x = 0.25, so the middle half shows. In
                        // full-size mode w = 1 and h is the widget's height divided by its width:
                        // for 300/400, h = 0.75 and y = 0.125.
                        float w = thumbnail ? (float)tex.width / (float)tex.mainTexture.width : 1f;
                        float h = thumbnail ? (float)tex.height / (float)tex.mainTexture.height : (float)tex.height / (float)tex.width;

                        tex.uvRect = new Rect(0.5f * (1f - w), 0.5f * (1f - h), w, h);
                    }

                    loading.SetActive(false);
                    loaded = true;
                }
            }

            // Disk files are named after the template UID, with "_thumb.jpg" for thumbnails and
            // ".jpg" for full size, inside MakerAssets.PATH_DESIGNS.
            string designLocalPath = string.Empty;

            if (thumbnail)
            {
                designLocalPath = MakerAssets.PATH_DESIGNS + challenge.templateDesignUID + "_thumb.jpg";
            }
            else
            {
                designLocalPath = MakerAssets.PATH_DESIGNS + challenge.templateDesignUID + ".jpg";
            }
           
            // The disk file is read only when no in-memory snapshot was used.
            FileInfo fileInfo = new FileInfo(designLocalPath);
            if (!loaded && fileInfo.Exists)
            {
                //read image data directly from disk
                Texture2D tex = new Texture2D(4, 4);
                FileStream file = fileInfo.OpenRead();
                byte[] fileData = new byte[fileInfo.Length];
                file.Read(fileData, 0, (int)fileInfo.Length);
                file.Close();
                tex.LoadImage(fileData);

                // The picture read from disk is assigned without a uvRect change, so each texture
                // keeps its current UV rectangle.
                foreach (UITexture texture in textures)
                {
                    texture.mainTexture = tex;
                }

                loading.SetActive(false);
                loaded = true;
            }


            if (!loaded)
            {
                loading.SetActive(true);

                // Polls once per frame until the design becomes known to DesignManager, because
                // GetCoverPicture needs a design object.
                while (design == null)
                {
                    design = DesignManager.Instance.GetDesign(challenge.templateDesignUID);

                    yield return null;
                }

                StartCoroutine(SocialManager.Instance.GetCoverPicture(design, thumbnail, false, gameObject));

                // Waits up to 5 seconds for the requested snapshot to appear. After that the
                // textures are assigned anyway, and a missing snapshot leaves them with a null
                // texture.
                float timeout = Time.time + 5.0f;
                while ((design == null || thumbnail && design.GetThumbnailSnapshot() == null || !thumbnail && design.GetFullResSnapshot() == null) && Time.time < timeout)
                {
                    yield return null;
                }

               
                foreach (UITexture tex in textures)
                {
                    tex.mainTexture = thumbnail ? design.GetThumbnailSnapshot() : design.GetFullResSnapshot();
                    // The crop is computed only for a texture that received an image, because the
                    // thumbnail ratio reads mainTexture's size.
                    if (tex.mainTexture != null)
                    {
                        float w = thumbnail ? (float) tex.width/(float) tex.mainTexture.width : 1f;
                        float h = thumbnail ? (float) tex.height/(float) tex.mainTexture.height : (float) tex.height/(float) tex.width;

                        tex.uvRect = new Rect(0.5f*(1f - w), 0.5f*(1f - h), w, h);
                    }
                }

                loading.SetActive(false);
                loaded = true;
            }
        }
        else
        {
            loading.SetActive(false);
        }
    }

    /// <summary>
    /// Formats as minutes:seconds.hundredths. For example, 83456 ms gives 1 min, 23 s, 456 ms, and
    /// 456 / 10 = 45, so the text is "01:23.45". Only the Minutes component of the TimeSpan is
    /// printed, so whole hours do not appear.
    /// </summary>
    public string FormatMilliseconds(int milliseconds)
    {
        TimeSpan t = TimeSpan.FromMilliseconds(milliseconds);
        return string.Format("{0:00}:{1:00}.{2:00}",
                                t.Minutes,
                                t.Seconds,
                                t.Milliseconds / 10);
    }

    /// <summary>
    /// Fills the top-times table and the player's own time row for challenge.
    /// </summary>
    public void UpdateSelectedTimeSection(Challenge challenge)
    {
        // A bestScore of -1 means the player has no time, so a "--:--" placeholder row is shown. A
        // player who already appears in the best times gets no separate row.
        if (challenge.bestScore != -1)
        {
            if (challenge.UserInBestTimes(SocialManager.Instance.m_sUsername))
            {
                myTimePanel.SetActive(false);
            }
            else
            {
                myTimeLabel.text = FormatMilliseconds(challenge.bestScore) + " " + SocialManager.Instance.m_sUsername;
                myTimePanel.SetActive(true);
            }
        }
        else
        {
            myTimeLabel.text = "--:-- " + SocialManager.Instance.m_sUsername;
            myTimePanel.SetActive(true);
        }

        // Each slot of bestScores writes to the topTimeLabels entry at the same index. Empty slots
        // show "--:--".
        for (int i = 0; i < challenge.bestScores.Length; i++)
        {
            if (challenge.bestScores[i] != null)
            {
                topTimeLabels[i].text = FormatMilliseconds(challenge.bestScores[i].score) + " " + challenge.bestScores[i].username;
            }
            else
            {
                topTimeLabels[i].text = "--:--";
            }
        }
    }


    public void SelectGame(Challenge challenge)
    {
        string title = challenge.title;
        string description = challenge.description;

        // Arabic text is reshaped by ArabicFixer before going into the labels. The challenge
        // object keeps its original strings.
        if (ArabicSupport.ArabicFixer.HasArabicCharacters(title))
        {
            title = ArabicSupport.ArabicFixer.Fix(title, true);
        }

        if (ArabicSupport.ArabicFixer.HasArabicCharacters(description))
        {
            description = ArabicSupport.ArabicFixer.Fix(description, true);
        }

        selectedTitleLabel.text = title;
        selectedDescriptionLabel.text = description;
        
        // The rating is the mean of rateSum over rateCount, rounded to one decimal place with
        // halves away from zero. For example, 17 / 4 = 4.25 becomes "4.3". With no ratings it
        // shows "?", which also avoids dividing by zero.
        selectedStatsRatingLabel.text = challenge.rateCount == 0 ? "?" : Decimal.Round((decimal)challenge.rateSum / challenge.rateCount, 1, MidpointRounding.AwayFromZero).ToString();
        selectedStatsCompletesLabel.text = challenge.completes.ToString();
        selectedStatsSharesLabel.text = challenge.shares.ToString();
        selectedAuthorName.text = challenge.authorName;
        selectedTimespanLabel.text = DesignManager.Instance.GetRelativeTimespan(challenge.creationDate);

        // A difficulty of -1 hides the icon. Values up to 3 are easy, 4 to 7 are medium, and
        // anything above 7 is hard.
        selectedDifficultySprite.gameObject.SetActive(challenge.difficulty != -1);
        if (challenge.difficulty != -1)
        {
            selectedDifficultySprite.spriteName = challenge.difficulty <= 3 ? "difficultyEasy" : challenge.difficulty <= 7 ? "difficultyMedium" : "difficultyHard";
        }

        UpdateSelectedTimeSection(challenge);

        // Resetting selectedId ends any pending open-by-id, so GetGameIfWaiting and
        // SelectGameIfWaiting do not act on it again.
        gameScroller.selectedId = -1;
        selectedLoading.SetActive(false);
         _selectedGame = challenge;

        GetImageForSelectedGame(_selectedGame);

        browserPanel.SetActive(false);
        selectedGamePanel.SetActive(true);

        ChallengeManager.Instance.currentLocation = ChallengeManager.ChallengeLocation.gameSelectedGame;
    }


    private bool FindAndSetGhost(Challenge challenge)
    {
        MazeMaker maze = GameMaker.Instance.activeGame as MazeMaker;

        bool foundGhostFile = false;
        DirectoryInfo di = new DirectoryInfo(MakerAssets.PATH_GHOSTS + challenge.id + "/");
        if (di.Exists)
        {
            //get the ghost run files, pick a random one
            string[] files = Directory.GetFiles(MakerAssets.PATH_GHOSTS + challenge.id + "/", "*.grun");

            if (files.Length  > 0)
            {
                // Random.Range with int arguments excludes the upper bound, so the index is always
                // between 0 and files.Length - 1.
                FileInfo myFile = new FileInfo(files[UnityEngine.Random.Range(0, files.Length)]);
                if (myFile.Exists)
                {
                    FileStream fs = myFile.OpenRead();
                    GhostRun gr = new GhostRun();
                    byte[] data = new byte[myFile.Length];
                    fs.Read(data,0, data.Length);
                    fs.Close();

                    gr.Deserialize(data);

                    maze.ghostRun = gr;
                    foundGhostFile = true;
                }
            }
        }

        // With no ghost file, the maze's ghost run is cleared, so a ghost from an earlier
        // challenge is not replayed.
        if (!foundGhostFile)
        { 
            maze.ghostRun = null;
        }

        return foundGhostFile;
    }

    /// <summary>
    /// Refreshes only completes and rating, and only while the selected panel is visible. Other
    /// labels keep what SelectGame wrote.
    /// </summary>
    public void UpdateSelectedGame()
    {
        if (selectedGamePanel.activeSelf)
        {
            selectedStatsCompletesLabel.text = _selectedGame.completes.ToString();
            selectedStatsRatingLabel.text = _selectedGame.rateCount == 0 ? "?" : Decimal.Round((decimal)_selectedGame.rateSum / _selectedGame.rateCount, 1, MidpointRounding.AwayFromZero).ToString();
        }
    }

    public void HideSelectedGame()
    {
        // When PerfManager reports low memory for this threshold, the selected design's snapshot
        // texture is destroyed and cleared to free it. A later view loads it again from disk or
        // online.
        if (PerfManager.Instance.IsInLowMemoryState(15728640L))
        {
            if (_selectedGame != null)
            {
                DesignInfo design = DesignManager.Instance.GetDesign(_selectedGame.templateDesignUID);
                if (design != null && design.snapshotTexture != null)
                {
                    Destroy(design.snapshotTexture);
                    design.snapshotTexture = null;
                }
            }
        }

        _selectedGame = null;

        selectedGamePanel.SetActive(false);

        // When opened from a notification, closing returns to the messages screen instead of the
        // browser, which is left with its game and its place, as its back leaves them (BackButtonPressed).
        if (NotificationsManager.Instance.messageScroller.selectedNotification)
        {
            gameScroller.Clear();
            GameMaker.Instance.HideGameBrowser();
            GameMaker.Instance.activeGame = null;
            ChallengeManager.Instance.currentLocation = ChallengeManager.ChallengeLocation.navigationMap;
            UserSettings.Instance.OnShowProfileMasterPanelClicked(false);
            UserSettings.Instance.buttonMessages.OnClick();
        }
        else
        {
            // A logged-out user leaves here with the selected panel hidden and no other panel
            // shown by this method.
            if (!SocialManager.Instance.m_bIsLoggedIn) return;

            // Without game zone access, the view goes back to the navigation map instead of the
            // browser.
            if (!SocialManager.Instance.gameZoneAvailableForUser)
            {
                ChallengeManager.Instance.ConfigureChallengeTab(false, false, false, ChallengeManager.ChallengeLocation.navigationMap);
            }
            else
            {
                browserPanel.SetActive(true);
                // The selected textures are cleared so the old picture does not flash the next
                // time the panel opens. SearchIfEmpty then fills the list only if it has no
                // results.
                foreach (UITexture tex in selectedTextures)
                {
                    tex.mainTexture = null;
                }

                ChallengeManager.Instance.currentLocation = ChallengeManager.ChallengeLocation.gameBrowser;

                gameScroller.SearchIfEmpty();
            }
        }
    }

    /// <summary>
    /// Leaves the browser for the navigation map. The avatar has to be hidden before activeGame is
    /// set to null, because it is reached through activeGame.
    /// </summary>
    public void BackButtonPressed()
    {
        gameScroller.Clear();

        GameMaker.Instance.HideGameBrowser();
        ChallengeManager.Instance.EnterChallengeMap(ChallengeManager.ChallengeLocation.navigationMap);

        if (GameMaker.Instance.activeGame.avatar != null)
        {
            GameMaker.Instance.activeGame.avatar.SetActive(false);
        }

        GameMaker.Instance.activeGame = null;
    }

    public void GetGameIfWaiting()
    {
        // A selectedId of -1 means no game is waiting. Otherwise the game is requested by id, and
        // the loading spinner shows until SelectGame hides it.
        if (gameScroller.selectedId != -1)
        {
            selectedLoading.SetActive(true);

            SocialManager.Instance.GetCustomChallenge(gameScroller.selectedId, HandleSocialEvents.Instance.gameObject);
        }
    }

    public void SelectGameIfWaiting(Challenge challenge)
    {
        // Opens the fetched challenge only when it is the one still waiting and the selected panel
        // is open. A late reply for another id is ignored.
        if (challenge != null && challenge.id == gameScroller.selectedId && selectedGamePanel.activeSelf)
        {
            SelectGame(challenge);
        }
    }

    public void CloseButtonPopups()
    {
        scopeButtonPopup.Close();
        sortButtonPopup.Close();
        statusButtonPopup.Close();
    }

    //NEW GAME
    public void FinishedNewGame()
    {
        if (GameMaker.Instance.activeGame.templateDesign != null)
        {
            createGameTitleInput.value = GameMaker.Instance.activeGame.templateDesign.title;
            createGameDescriptionInput.value = GameMaker.Instance.activeGame.templateDesign.description;
        }
        templatePanel.SetActive(false);
        browserPanel.SetActive(false);
        createGamePanel.SetActive(true);
        SetCreateNextButtonState();
    }

    public void BackFromNewGame()
    {
        createGamePanel.SetActive(false);
        templatePanel.SetActive(true);
        browserPanel.SetActive(false);
    }

    /// <summary>
    /// Returns to the editor in Customise mode on the active game's template design, after hiding
    /// the challenge screens.
    /// </summary>
    public void BackToEditor()
    {
        ChallengeManager.Instance.HideChallengeScreen();

        GameMaker.Instance.gameBrowserPanel.SetActive(false);

        DesignManager.Instance.selectedDesign = GameMaker.Instance.activeGame.templateDesign;

        DesignManager.Instance.StartGoToEditor("Customise");
    }

    //NEW TO MAZES

    public void NextNewToMazesButtonPressed()
    {
        if (newToMazesSteps[0].activeSelf)
        {
            newToMazesSteps[0].SetActive(false);
            newToMazesSteps[1].SetActive(true);
        }
        else
        {
            newToMazesSteps[1].SetActive(false);
            newToMazesSteps[0].SetActive(true);
            newToMazesPanel.SetActive(false);
        }
    }

    public void InputChanged()
    {
        SetCreateNextButtonState();
    }


    /// <summary>
    /// Next is clickable only when both title and description hold something other than whitespace.
    /// </summary>
    private void SetCreateNextButtonState()
    {
        if (createGameTitleInput.value.Trim() == "" || createGameDescriptionInput.value.Trim() == "")
        {
            createClickableNext.SetActive(false);
            createUnclickableNext.SetActive(true);
        }
        else
        {
            createClickableNext.SetActive(true);
            createUnclickableNext.SetActive(false);
        }
    }

    /// <summary>
    /// Publishes the active game's template design as a challenge. Online, the add request is sent
    /// with a spinner shown, and the design is marked shared and saved right away without waiting
    /// for the reply. The reply goes to HandleSocialEvents, which is expected to call AddedGame.
    /// Offline, an info popup is shown instead.
    /// </summary>
    public void CreateGame()
    {
        if (SocialManager.Instance.m_bIsConnectedToInternet)
        {
            createGameLoading.SetActive(true);

            // bestTime is the creator's best run for a maze, 0 for a GameKit game, and -1 for any
            // other game type.
            int bestTime = -1;
            if (GameMaker.Instance.activeGame is MazeMaker) 
            {
                bestTime = (GameMaker.Instance.activeGame as MazeMaker).bestTimeThisCreation;
            }
            else if (GameMaker.Instance.activeGame is GameKit) 
            {
                bestTime = 0;
            }

            string mazeTitle = createGameTitleInput.value;
            string mazeDesc = createGameDescriptionInput.value;

            // For Arabic text, the input's SL_NGUIInput textBeforeFixes is sent in place of the
            // displayed value, when that component is present.
            if (ArabicSupport.ArabicFixer.HasArabicCharacters(mazeTitle) && createGameTitleInput.GetComponent<SL_NGUIInput>())
            {
                mazeTitle = createGameTitleInput.GetComponent<SL_NGUIInput>().textBeforeFixes;
            }
            if (ArabicSupport.ArabicFixer.HasArabicCharacters(mazeDesc) && createGameDescriptionInput.GetComponent<SL_NGUIInput>())
            {
                mazeDesc = createGameDescriptionInput.GetComponent<SL_NGUIInput>().textBeforeFixes;
            }

            SocialManager.Instance.AddUserChallenge(mazeTitle, mazeDesc, 4, GameMaker.Instance.activeGame.templateDesign.globalUID,
                (int)GameMaker.Instance.activeGame.challengeType, HandleSocialEvents.Instance.gameObject, bestTime, "");
            GameMaker.Instance.activeGame.templateDesign.isShared = true;
            GameMaker.Instance.activeGame.templateDesign.SaveMetadata();
        }
        else
        {
            var languageManager = SmartLocalization.LanguageManager.Instance;
            PopupManager.Instance.ShowInfoPopup(languageManager.GetTextValue("PopupTitleStlDownload"), languageManager.GetTextValue("PopupAddMazeOffline"), languageManager.GetTextValue("ButtonOk"));
        }
    }

    /// <summary>
    /// Sets the "make your own" tile. With a template in progress it shows that design's thumbnail
    /// and the "keep making" text. Otherwise it shows the empty template image, the plus icon and
    /// the "make your own" text.
    /// </summary>
    public void UpdateTemplateDesign()
    {
        bool hasTemplate = GameMaker.Instance.activeGame != null && GameMaker.Instance.activeGame.templateDesign != null;

        templateMakeYourOwnTex.mainTexture = hasTemplate ? GameMaker.Instance.activeGame.templateDesign.GetThumbnailSnapshot() : Resources.Load("GameMaker/MazeMaker/empty_template") as Texture2D;
        templateOwnPlus.SetActive(!hasTemplate);
        
        var languageManager = SmartLocalization.LanguageManager.Instance;
        templateOwnLabel.text = hasTemplate
            ? languageManager.GetTextValue("MazeManiaKeepMaking")
            : languageManager.GetTextValue("MazeManiaMakeYourOwn");
    }

    /// <summary>
    /// Reply to a published game. It runs only if the create panel is still open. It then shows the
    /// share panel for the new id, loads or reuses favourite users, and searches world/new/all so
    /// the new game shows in the list.
    /// </summary>
    public void AddedGame(int challengeId)
    {
        if (createGamePanel.activeSelf)
        {
            createGamePanel.SetActive(false);
            browserPanel.SetActive(true);

            sentTween.gameObject.SetActive(false);
            sentTween.ResetToBeginning();

            shareGameLoading.SetActive(true);
            shareGameTitleLabel.text = SmartLocalization.LanguageManager.Instance.GetTextValue("MazeManiaAlive");
            shareGamePanel.SetActive(true);
            _lastAddedGameId = challengeId;

            // Up to 10 favourite users are requested. The reply reaches AddFavouriteUsers, which
            // fills the grid because the share panel is open and its spinner is on.
            if (_favouriteUsers.Count == 0)
            {
                SocialManager.Instance.GetFavouriteUsers(10, HandleSocialEvents.Instance.gameObject);
            }
            else
            {
                FillFavouriteUsers();   
            }

            // The popup titles are set to match the search below, in the same way ResetScopes
            // does.
            scopeButtonPopup.SetSelectedByTitle("world");
            sortButtonPopup.SetSelectedByTitle("new");
            statusButtonPopup.SetSelectedByTitle("all");
            gameScroller.Search("world", "new", "all", 0, true);
        }
    }

    public Challenge GetSelectedGame()
    {
        return _selectedGame;
    }

    public void ReportButtonPressed()
    {
        // Reports the selected game by id. This needs a selected game.
        PopupManager.Instance.ShowReportPopup(EnuReportPopupType.ReportMaze, Instance.GetSelectedGame().id.ToString());
        selectedMoreButton.Close();
    }

    public void ClearFavouriteUsers()
    {
        _favouriteUsers.Clear();
    }

    /// <summary>
    /// Adds to the cache. The grid is filled only while the share panel is open and still waiting,
    /// so a reply after the panel closes only updates the cache.
    /// </summary>
    public void AddFavouriteUsers(List<FavouriteUser> users)
    {
        _favouriteUsers.AddRange(users);

        if (shareGamePanel.activeSelf && shareGameLoading.activeSelf)  FillFavouriteUsers();
    }

    /// <summary>
    /// Creates one share button per cached user. Each button's click calls ShareGame with the
    /// button and a challenge id fixed at fill time: the selected game, or else the last added one.
    /// Buttons from an earlier fill stay in the grid until CloseShareGamePanel destroys them.
    /// </summary>
    private void FillFavouriteUsers()
    {
        shareGameLoading.SetActive(false);

        foreach (FavouriteUser user in _favouriteUsers)
        {
            AtUserButton atUserButton = NGUITools.AddChild(shareGameUserGrid.gameObject, shareGameUserButtonPrefab).GetComponent<AtUserButton>();
            atUserButton.SetUser(user.username, user.id, user.pictureUrl);
            EventDelegate ed = new EventDelegate(this, "ShareGame");
            ed.parameters[0].value = atUserButton;
            ed.parameters[1].value = _selectedGame != null ? _selectedGame.id : _lastAddedGameId;


            atUserButton.button.onClick.Add(ed);
        }

        // Reposition lays out the new children. ResetPosition scrolls back to the start.
        shareGameUserGrid.Reposition();
        shareGameScrollView.ResetPosition();
    }

    public void ShareSelectedGame()
    {
        sentTween.gameObject.SetActive(false);
        shareGameLoading.SetActive(true);
        shareGameTitleLabel.text = SmartLocalization.LanguageManager.Instance.GetTextValue("MazeManiaShare");
        shareGamePanel.SetActive(true);

        if (_favouriteUsers.Count == 0)
        {
            SocialManager.Instance.GetFavouriteUsers(10, HandleSocialEvents.Instance.gameObject);
        }
        else
        {
            FillFavouriteUsers();
        }
    }


    /// <summary>
    /// Opens a challenge by id from outside the browser. The id is stored as pending, and
    /// GetGameIfWaiting and SelectGameIfWaiting pick it up when the browser appears.
    /// </summary>
    public void OpenGameById(int challengeId)
    {
        gameScroller.selectedId = challengeId;

        if (ShapeExplorer.Instance.rootObject.activeInHierarchy)
        {
            ShapeExplorer.Instance.Close();
        }

        // In the editor, LeaveEditor(true) handles the exit. Otherwise the challenge tab opens at
        // the selected-game location with the first game, and the iso world and the open
        // notification are hidden.
        if (ShapeManager.Instance.isEditorEnabled)
        {
            DesignManager.Instance.LeaveEditor(true);
        }
        else
        {
            HomeMenu.Instance.SilentlySelectTab(HomeMenu.Instance.challengeTab);

            HomeMenu.Instance.ChallengeTabSelectedAtLocation(ChallengeManager.ChallengeLocation.gameSelectedGame);

            GameMaker.Instance.SetGame(GameMaker.Instance.games[0]);

            IsoWorld.Instance.ToggleVisibility(false);

            NotificationsManager.Instance.CloseNotification();
        }
    }

    /// <summary>
    /// Sends the challenge to one favourite user. The button is swapped for its done mark, so each
    /// user is sent at most once per fill.
    /// </summary>
    public void ShareGame(AtUserButton atUserButton, int challengeId)
    {
        atUserButton.button.gameObject.SetActive(false);
        atUserButton.done.SetActive(true);

        SocialManager.Instance.SendChallengeToUser(atUserButton.userId, "", challengeId, HandleSocialEvents.Instance.gameObject);

        // The share count goes up locally, in the selected label and in the scroller's item,
        // without waiting for the server.
        if (_selectedGame != null)
        {
            _selectedGame.shares ++;
            selectedStatsSharesLabel.text = _selectedGame.shares.ToString();
            gameScroller.UpdateShareCount(challengeId, _selectedGame.shares);

            if (_selectedGame.authorId == SocialManager.Instance.m_nUserID)
            {
                TODOList.Instance.DidTask(TODOList.Objective.ShareMaze, 1, atUserButton.userId.ToString());
            }
        }

        TODOList.Instance.DidTask(TODOList.Objective.ShareMaze, 1, atUserButton.userId.ToString());    
    }

    /// <summary>
    /// Sends the game to a typed username, using -1 as the user id. Input that is empty after
    /// trimming does nothing.
    /// </summary>
    public void ShareGameToUsername(UIInput nameInput)
    {
        string username = nameInput.value.Trim();
        if (username.Length > 0)
        {
            SocialManager.Instance.SendChallengeToUser(-1, nameInput.value.Trim(), _selectedGame != null ? _selectedGame.id : _lastAddedGameId, HandleSocialEvents.Instance.gameObject);
            // The "sent" tween plays from the start, and HideSentLabel hides it 1.5 seconds later.
            // The input is cleared for the next name.
            sentTween.ResetToBeginning();
            sentTween.gameObject.SetActive(true);
            sentTween.PlayForward();

            StartCoroutine(HideSentLabel());
            nameInput.value = string.Empty;

            if (_selectedGame != null)
            {
                _selectedGame.shares ++;
                selectedStatsSharesLabel.text = _selectedGame.shares.ToString();
                if (_selectedGame.authorId == SocialManager.Instance.m_nUserID)
                {
                    TODOList.Instance.DidTask(TODOList.Objective.ShareMaze, 1, username);
                }

            }

            TODOList.Instance.DidTask(TODOList.Objective.ShareMaze, 1, username);
        }
        
    }

    /// <summary>
    /// Hides the sent label 1.5 seconds after it is shown.
    /// </summary>
    private IEnumerator HideSentLabel()
    {
        yield return new WaitForSeconds(1.5f);
        sentTween.gameObject.SetActive(false);
    }

    public void CloseShareGamePanel()
    {
        // Destroys the user buttons from last to first while looping by index over the children,
        // so the next fill starts with an empty grid.
        for (int i = shareGameUserGrid.transform.childCount - 1; i >= 0; i--)
        {
            Destroy(shareGameUserGrid.transform.GetChild(i).gameObject);
        }

        shareGamePanel.SetActive(false);
    }
}
