using DarkTonic.MasterAudio;
using PicaVoxel;
using UnityEngine;
using System.Linq;
using UnityEngine.Networking;

/// <summary>
/// Scene-wide coordinator that switches the active MakerGame between inactive, editing and playing,
/// and drives the browser and rating panels. Instance is set in Awake, so other scripts must not
/// use it before then.
/// </summary>
public class GameMaker : MonoBehaviour {
    public static GameMaker Instance;

    // The subclasses of `MakerGame`. At the moment, there's only `MazeMaker`.
    public MakerGame[] games;

    // Root of the maps browser
    public GameObject gameBrowserPanel;

    // The editor control panel, which slides into position when entering the editor
    public PanelSlider editorControlPanel;

    // A cached ref to the game's click marker object.
    public GameObject clickMarker;

    [HideInInspector]
    public Animator clickAnim;

    // The currently active maker game type instance.
    [Header("Current Game", order = 0), Space(10)]
    public MakerGame activeGame;

    /// <summary>
    /// prevState holds the state before the last change. Back() returns to it.
    /// </summary>
    public GameState gameState;
    public GameState prevState;

    /// <summary>
    /// pausedGame is not read or written by any code in this class.
    /// </summary>
    public MakerGame pausedGame;
    // Used to restore a camera position after exiting play mode, when entering
    // a maze that was just created or customised in the editor
    public Vector3 pauseLocation;

    [Header("In Game UI", order = 0), Space(10)]
    // The panel used to ask player to click their cabinet when starting the game
    public GameObject tapToPlaceItemPanel;

    // The rate map UI
    public GameObject rateGamePanel;

    /// <summary>
    /// Stars are shown in order. The rating equals the count of active stars before the first
    /// inactive one.
    /// </summary>
    public UISprite[] rateGameStars;

    // Cache of the viewed maze design template, while loading the editor
    private DesignInfo _mazeTemplate;

    /// <summary>
    /// This is true only after a star is pressed while the panel is open. CloseGameRating submits
    /// nothing unless it is set.
    /// </summary>
    private bool _ratedGame;

    private void Awake()
    {
        Instance = this;

        // clickMarker must have an Animator, or clickAnim stays null.
        clickAnim = clickMarker.GetComponent<Animator>();
    }

    // Helper function to return the current game as a concrete MazeMaker instance
    public static MazeMaker GetMazeMaker()
    {
        // This returns null both when there is no active game and when the active game is not a
        // MazeMaker.
        return Instance.activeGame != null ? Instance.activeGame as MazeMaker : null;
    }

    // Helper function to return the current game as a concrete GameKit instance
    public static GameKit GetGameKit()
    {
        return Instance.activeGame != null ? Instance.activeGame as GameKit : null;
    }

    /// <summary>
    /// Sets the active game and game state, toggling any state-specific flags
    /// on and off
    /// </summary>
    public void SetGame(MakerGame game, GameState state = GameState.Inactive)
    {
        activeGame = game;

        // configure the new game
        SetState(state);

        // hack to show selected hero avatar in game over the preview one
        if (game is MazeMaker)
        {
            // isLoading is set before the avatar is activated, so whatever runs on activation sees
            // the loading flag.
            game.avatar.GetComponent<MazeAvatar>().isLoading = true;
            game.avatar.SetActive(true);
            HeroEditor.Instance.LoadHeroDataOnHero(game.avatar.GetComponent<Hero>(), DesignManager.Instance.GetUserHero().heroData);
        }
    }

    /// <summary>
    /// Sets the state of the current active game by calling MakerGame method triggers
    /// </summary>
    public void SetState(GameState state)
    {
        Debug.Log("SetState " + state);

        // Items are shown only in editing. A move to Inactive leaves their visibility unchanged,
        // since activeGame may be stale then.
        if (state != GameState.Inactive) activeGame.SetItemVisibleState(state == GameState.Editing);

        // The play-mode teardown runs only when leaving Playing. It restores the editor panels
        // that the Playing branch below hid or moved.
        if (gameState == GameState.Playing)
        {
            if (state != GameState.Playing)
            {
                MECharacterManager.Instance.HideSpeech(true);

                activeGame.EndPlaying(state);

                // To update world save/load/tabs
                ReferenceManagerStart.Instance.SwitchVoxelPanel(true);
                ReferenceManagerStart.Instance.voxelPanelManager.gameObject.SetActive(true);
                ReferenceManagerEditor.Instance.simplePlatformObject.SetActive(true);
                ReferenceManagerStart.Instance.paletteButtons[0].transform.parent.gameObject.SetActive(true);

                // Update blocks panel visibility
                if (!editorControlPanel.WillBeVisible) editorControlPanel.StartSliding();
                ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<UIViewport>().bottomRight = ReferenceManagerSplash.Instance.editorBottomRight;

                ReferenceManagerStart.Instance.gameBackToEditButton.SetActive(false);

                // For Editing this is overwritten again below, so prevState can end up as Editing.
                prevState = gameState;
                gameState = state;
            }
        }

        if (state == GameState.Editing)
        {
            activeGame.StartEditor();

            // Social event
            if (ShapeManager.Instance.GetDesign() != null)
            {
                SocialManager.Instance.AddUserCompletionByName("edited_game", ShapeManager.Instance.GetDesign().globalUID, HandleSocialEvents.Instance.gameObject);
            }

            prevState = gameState;
            gameState = state;
        }

        // Re-entering Playing while already playing does nothing, so snapshots and StartPlaying
        // are not repeated.
        if (state == GameState.Playing && gameState != GameState.Playing)
        {
            // Save last camera position for 'back to edit'
            activeGame.snapCameraPosition = ReferenceManagerSplash.Instance.editorShapesCamera.transform.position;
            activeGame.snapCameraRotation = ReferenceManagerSplash.Instance.editorShapesCamera.transform.rotation;
            activeGame.snapCameraFov = ReferenceManagerSplash.Instance.editorShapesCamera.fieldOfView;

            activeGame.controlsLocked = false;
            activeGame.cameraLocked = false;

            // If the game refuses to start, the state and panels are left as they were.
            if (activeGame.StartPlaying())
            {
                prevState = gameState;
                gameState = GameState.Playing;

                // Update tool panel visuals
                if (editorControlPanel.WillBeVisible) editorControlPanel.StartSliding();
                ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<UIViewport>().bottomRight = ReferenceManagerSplash.Instance.fullScreenBottomRight;

                ReferenceManagerStart.Instance.tabButtonParent.SetActive(false);
                // Back-to-edit is shown for every load reason except playGame. Tutorial play is
                // the exception, once tutorialStep is above 1.
                ReferenceManagerStart.Instance.gameBackToEditButton.SetActive((DesignManager.Instance.designLoadReason != DesignManager.DesignLoadReason.playGame) || (activeGame.tutorial && activeGame.tutorialStep > 1));
            }
        }
    }

    /// <summary>
    /// Called by the player cabinet to change game state to inactive
    /// ready to await another game selection.
    /// </summary>
    /// <param name="game">Game.</param>
    public void OpenedCabinet(MakerGame game)
    {
        SetGame(game, GameState.Inactive);
        IsoWorld.Instance.ToggleVisibility(false);
    }

    /// <summary>
    /// Called when designs are modified in the Editor.
    /// </summary>
    public void ModifyDesign()
    {
        if (activeGame != null && gameState == GameState.Editing)
            activeGame.DesignModified();
    }

    /// <summary>
    /// "Keep editing"
    /// </summary>
    public void Back()
    {
        SetState(prevState);
    }

    // Restore camera position, for "keep editing" of really wide designs
    public void KeepMakingPressed()
    {
        ReferenceManagerSplash.Instance.editorShapesCamera.transform.position = activeGame.snapCameraPosition;
        ReferenceManagerSplash.Instance.editorShapesCamera.transform.rotation = activeGame.snapCameraRotation;
        ReferenceManagerSplash.Instance.editorShapesCamera.fieldOfView = activeGame.snapCameraFov;
        // The orbit controller's cached values must be resynced after the camera is moved
        // directly, or the next orbit snaps back.
        ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<CameraOrbit>().UpdateInternalValues( false);
        
        Edit();
    }

    public void Edit()
    {
        SetState(GameState.Editing);
    }

    public void Play()
    {
        SetState(GameState.Playing);
    }

    /// <summary>
    /// Called by trigger zones in game, e.g. crossing a trigger to launch a ball
    /// </summary>
    public void TriggerHit(TriggerType triggerType)
    {
        if (activeGame == null)
            return;

        // Hit the right trigger to progress tutorial
        if (triggerType == TriggerType.OnEnter || triggerType == TriggerType.Timer)
        {
            activeGame.ProgressTutorial();
        }
    }

    /// <summary>
    /// Opens the game browser, setting the triggering map cabinet instance as the
    /// currently active game
    /// </summary>
    public void OpenGameBrowser(MakerGame game)
    {
        // Browser and lab open only while the challenge tab is selected, so cabinet taps elsewhere
        // are ignored.
        if (!HomeMenu.Instance.challengeTab.isSelected)
        {
            return;
        }

        // The challenge tab is configured as a fallback when the game zone is unavailable for the
        // user.
        if (!SocialManager.Instance.gameZoneAvailableForUser)
        {
            ChallengeManager.Instance.ConfigureChallengeTab(false, false, false, ChallengeManager.ChallengeLocation.navigationMap);

            return;
        }

        SetGame(game, GameState.Inactive);
        IsoWorld.Instance.ToggleVisibility(false);

        GameBrowser.Instance.selectedGamePanel.SetActive(false);
        GameBrowser.Instance.templatePanel.SetActive(false);
        GameBrowser.Instance.createGamePanel.SetActive(false);

        // Clearing the template items stops entries from a previous browse from showing.
        foreach (BrowserItemClick item in GameBrowser.Instance.templateItems)
        {
            item.Clear(true);
        }

        //
        // If the player has made no maps, or is running the tutorial from the first step (debatable),
        // we show them the title screen
        //
        if (!SocialManager.Instance.localUserInfo.hasMadeMaze)
        {
            // A null activeGame here means the caller passed null to SetGame.
            if (activeGame == null || (activeGame is MazeMaker && activeGame.tutorialStep <= 2))
            {
                GameBrowser.Instance.browserPanel.SetActive(false);
                gameBrowserPanel.SetActive(true);

                GameBrowser.Instance.ShowTitleScreen();

                return;
            }
        }
        
        //
        // ... otherwise we can skip it and show them their maps immediately.
        //
        GameBrowser.Instance.titleScreenPanel.SetActive(false);
        gameBrowserPanel.SetActive(true);
        GameBrowser.Instance.browserPanel.SetActive(true);
        GameBrowser.Instance.gameScroller.Search();
        ChallengeManager.Instance.currentLocation = ChallengeManager.ChallengeLocation.gameBrowser;
    }

    // Opens the training lab challenge
    public void OpenTrainingLab(MakerGame game)
    {
        if (!HomeMenu.Instance.challengeTab.isSelected)
        {
            return;
        }

        SetGame(game, GameState.Inactive);
        StartCoroutine(ChallengeManager.Instance.GetTrainingLabChallenge());
    }

    public void StartTutorial()
    {
        HideGameBrowser();
        ChallengeManager.Instance.HideChallengeScreen();

        // Load the tutorial design into the editor
        DesignManager.Instance.selectedDesign = DesignManager.Instance.GetDesign("8b6bb242-2f6e-4c3e-b197-99332c3c2503");
        activeGame.StartTutorial();
        DesignManager.Instance.designLoadReason = DesignManager.DesignLoadReason.playGame;
        DesignManager.Instance.StartGoToEditor("Customise", gameObject);

        // The block size is reset to the slider minimum for the tutorial.
        ReferenceManagerStart.Instance.blockSizeSlider.GetComponent<UISlider>().value = 0f;
        ReferenceManagerStart.Instance.SetBlockSize();
    }

    public void HideGameBrowser()
    {
        GameBrowser.Instance.newToMazesPanel.SetActive(false);
        gameBrowserPanel.SetActive(false);
    }

    public void ShowRateGamePanel()
    {
        Challenge game = GameBrowser.Instance.GetSelectedGame();

        if (game == null || game.challengeType != Challenge.ChallengeType.maze)
            return;

        // myRating is -1 when the player has not rated yet. Otherwise it pre-lights that many
        // stars.
        if (game.myRating != -1)
        {
            for(int i = 0; i < rateGameStars.Length; i++)
            {
                rateGameStars[i].gameObject.SetActive(i < game.myRating);
            }
        }
        else
        {
            for(int i = 0; i < rateGameStars.Length; i++)
            {
                rateGameStars[i].gameObject.SetActive(false);
            }
        }

        // This is reset so that closing without pressing a star does not resubmit the existing
        // rating.
        _ratedGame = false;
        rateGamePanel.SetActive(true);
    }

    public void CancelRateGame()
    {
        rateGamePanel.SetActive(false);

        if (ShapeManager.Instance.isEditorEnabled)
        {
            // If we're in the editor, we restore the finish screen editor panel
            ((MazeMaker)activeGame).endGameUiPanel.SetActive(true);
        }
    }

    public void RateStarPressed(GameObject star)
    {
        // The star GameObject's name must be its numeric star count, used both as the sound
        // variation suffix and by int.Parse. A non-numeric name throws.
        MasterAudio.PlaySoundAndForget("RateStar", 1.0f, null, 0.0f, "RateStar" + star.name);

        // The game argument is unused by RateGame. Only the star display changes until the panel
        // closes.
        RateGame(GameBrowser.Instance.GetSelectedGame(), int.Parse(star.name));
    }

    public void RateGame(Challenge game, int stars)
    {
        for(int i = 0; i < rateGameStars.Length; i++)
        {
            rateGameStars[i].gameObject.SetActive(i < stars);
        }
        
        _ratedGame = true;
    }

    private int GetRatingFromPanel()
    {
        for (int i = 0; i < rateGameStars.Length; i++)
        {
            if (!rateGameStars[i].gameObject.activeSelf)
            {
                return i;
            }
        }

        // If all stars are active the result is 5, regardless of the array length.
        return 5;
    }

    public void CloseGameRating()
    {
        // game is dereferenced only when _ratedGame is set, which needs ShowRateGamePanel to have
        // found a selected maze.
        Challenge game = GameBrowser.Instance.GetSelectedGame();

        if (_ratedGame)
        {
            int rating = GetRatingFromPanel();

            // Aggregates are updated locally so the browser reflects the rating without a refetch.
            // Example: the old rating is 3 and the new one is 5, so rateSum goes up by 2 and
            // rateCount is unchanged.
            if (rating != game.myRating)
            {
                // First rating: the count goes up and the sum takes the full value.
                if (game.myRating == -1)
                {
                    game.rateCount += 1;
                    game.rateSum += rating;
                }
                else
                {
                    game.rateSum -= game.myRating;
                    game.rateSum += rating;
                }

                game.myRating = rating;

                SocialManager.Instance.RateChallenge(game.id, rating, HandleSocialEvents.Instance.gameObject);
            }
        }

        GameBrowser.Instance.UpdateSelectedGame();

        rateGamePanel.SetActive(false);

        // Closing the rating after a play ends play mode.
        if (gameState == GameState.Playing)
        {
            SetState(GameState.Inactive);
        }

        if (ShapeManager.Instance.isEditorEnabled)
        {
            // Some editor tidy-up
            DesignManager.Instance.LeaveEditor(false, false, false);
        }
    }

    /// <summary>
    /// Called when the finish button is pressed in the editor
    /// </summary>
    public void EditorFinishButtonPressed()
    {
        activeGame.EditorFinishButtonPressed();
    }
    
    public void LoadFadeComplete()
    {
        // An empty UID means no template load is pending.
        if (loadingTemplateUID != "")
        {
            DesignInfo template = DesignManager.Instance.GetDesign(loadingTemplateUID);
            // Your own unlocked design opens in Edit. Anyone else's, or a locked one, opens in
            // Customise. An unknown UID is fetched and previewed.
            if (template != null && template.authorID == SocialManager.Instance.m_nUserID && template.locked == false)
            {
                DesignManager.Instance.selectedDesign = template;
                DesignManager.Instance.StartGoToEditor("Edit", gameObject);
            }
            else if (template != null)
            {
                DesignManager.Instance.selectedDesign = template;
                DesignManager.Instance.StartGoToEditor("Customise", gameObject);
            }
            else
            {
                ShapeManager.Instance.ShowLoadingIndicator(false);
                StartCoroutine(ChallengeManager.Instance.PreviewAndCustomiseDesign(loadingTemplateUID));
            }

        }
    }

    public string loadingTemplateUID = "";
}
