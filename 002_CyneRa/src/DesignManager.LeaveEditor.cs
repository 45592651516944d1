/*
 * Tears down the design editor and sends the user back to the right screen, deciding first whether
 * the open design must be saved or deleted. LeaveEditor runs in stages: close any open editor
 * panels and modes, then possibly save and return early, then possibly prompt to delete an empty
 * design and return, then clear the canvas and shared editor objects, and finally route to a home
 * tab, a notification target, a paused game or the login flow. Several early returns leave later
 * stages for a later call, and state on DesignManager and the other managers' singletons carries
 * the decisions between stages. GetColoursInDesign counts distinct colours for a task objective,
 * and SoftEnableHomeScreenCameras repeats the editor object shutdown on its own.
 */
using System.Collections.Generic;
using UnityEngine;
using SmartLocalization;
using DarkTonic.MasterAudio;

public partial class DesignManager : MonoBehaviour
{
    /// <summary>
    /// The flags choose both the save behaviour and where the user lands afterwards. Routing checks
    /// openSettings first, then a pending hero edit, then viewMoreChallengeDesigns, then
    /// fromNotification, and otherwise the selected home tab. forced and forcedNoChallenge only
    /// suppress the empty-design delete handling, and dontSave is widened inside the method rather
    /// than trusted as passed.
    /// </summary>
    public void LeaveEditor(bool fromNotification = false, bool viewMoreChallengeDesigns = false, bool forced = false, bool forcedNoChallenge = false, UIButtonSelectable fromTab = null, bool openSettings = false, bool fromCompleteButton = false, bool dontSave = false)
    {
        // The design is fetched twice here and again below. Hero parts are made unclickable before
        // any early return, so they stay unclickable even when the shape editor stops the exit.
        if (ShapeManager.Instance.GetDesign() != null && ShapeManager.Instance.GetDesign().designType == EnuDesignType.Hero)
        {
            HeroEditor.Instance.MakeHeroPartsUnclickable();
        }

        EnuDesignType currentDesignType = EnuDesignType.Normal;

        // Designs opened only to view a replay, to show in AR, to play a game, or inside a
        // tutorial game are never written back, whatever the caller passed.
        dontSave = dontSave || designLoadReason == DesignLoadReason.showReplay || designLoadReason == DesignLoadReason.doAR ||
               designLoadReason == DesignLoadReason.playGame ||
                   (GameMaker.Instance.activeGame != null && GameMaker.Instance.activeGame.tutorial);


        if (ReplayManager.Instance != null)
        {
            // Only the two replay load reasons own a running replay, so the replay manager is left
            // alone for every other reason.
            if (designLoadReason == DesignLoadReason.showReplay || designLoadReason == DesignLoadReason.matchReplay)
            {
                ReplayManager.Instance.EndReplay();
            }
        }

        if (ReferenceManagerSplash.Instance.cameraCubeController != null)
        {
            ReferenceManagerSplash.Instance.cameraCubeController.SetActive(false);
        }

        DesignInfo currentDesign = ShapeManager.Instance.GetDesign();

        if (currentDesign != null)
        {
            currentDesignType = currentDesign.designType;
        }

        // HeroLook designs also never save. This check has to come after the design type is read,
        // because currentDesignType defaults to Normal when no design is loaded.
        dontSave = dontSave || currentDesignType == EnuDesignType.HeroLook;

        // Grouping, snapping, the finish panel and camera rotation are stopped before any save, so
        // the saved state and snapshot do not include a half-finished tool action.
        if (ShapeManager.Instance.groupingActive)
        {
            CancelSpecialMode();
        }

        if (ShapeManager.Instance.SnappingActive)
        {
            ShapeManager.Instance.SnappingTool.ForceDisableSnapping();
        }

        if (CurrentFinishPanel != null && CurrentFinishPanel.inUse)
        {
            CurrentFinishPanel.Close(false);
        }


        ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<CameraOrbit>().StopConstantRotation();

        if (ChallengeManager.Instance.galleryRootObject.activeSelf)
        {
            ChallengeManager.Instance.CloseChallengeGallery();
        }

        if (ChallengeBrowser.Instance.editingTemplateDesign)
        {
            ChallengeBrowser.Instance.SetTemplateDesign(null, false);
        }

        if (HelpManager.Instance.helping || HelpManager.Instance.currentMoviePanel.activeSelf)
        {
            HelpManager.Instance.CloseMoviePanel();
        }

        if (ShapePanelManager.Instance && ShapePanelManager.Instance.categoryRootPanel.activeSelf)
        {
            ShapePanelManager.Instance.CloseCategoryPanel();
        }

        if (VoxelPanelManager.Instance && VoxelPanelManager.Instance.categoryRootPanel.activeSelf)
        {
            VoxelPanelManager.Instance.CloseCategoryPanel();
        }

        // While the shape editor is open, leaving only closes that sub-editor. A drawn shape is
        // discarded and anything else prompts to save, and the method returns without touching the
        // main design.
        if (ShapeEditor.IsShapeEditorEnabled)
        {
            if (ShapeEditor.Instance.drawShape)
            {
                ShapeEditor.Instance.DiscardChanges(); //close without saving
            }
            else
            {
                ShapeEditor.Instance.ShowSaveDialog(); //close and show dialog to save
            }
            return;
        }

        if (ReferenceManagerStart.Instance.shaperCustomColorPickerPanel != null && ReferenceManagerStart.Instance.shaperCustomColorPickerPanel.gameObject.activeSelf)
        {
            HideColourPicker();
        }

        // Captured before routing, because goToEditHero is also read by the routing branches. At
        // the end it decides whether the active challenge survives the exit.
        bool returnToChallenge = HeroEditor.Instance.goToEditHero;

        if (PopupTutorials.Instance.PopupTutorialActive && !HeroEditor.Instance.goToEditHero)
        {
            // The reward is granted only when a tutorial is open, the challenge is neither
            // complete nor newly completed, and the tutorial is unlocked. This stops a tutorial
            // exit from paying out twice.
            if (ChallengeManager.Instance.activeChallenge != null && ChallengeManager.Instance.activeChallenge.Status != "complete" && !ChallengeManager.Instance.activeChallenge.newlyCompleted && PopupTutorials.Instance.ActiveTutorial != null && PopupTutorials.Instance.ActiveTutorial.unlocked)
            {
                ChallengeManager.Instance.GrantActiveReward(true);
            }
            PopupTutorials.Instance.EndCurrentTutorial();
        }

        SetVisibleTab(ReferenceManagerStart.Instance.toolsTabButton);

        ReferenceManagerStart.Instance.paletteButtons[0].transform.parent.gameObject.SetActive(false);

        if (!ShapeEditor.IsShapeEditorEnabled && ShapePanelManager.Instance != null && ShapePanelManager.Instance.drawButton.isSelected)
        {
            ShapePanelManager.Instance.drawButton.ChangeSelection(false);
            ShapePanelManager.Instance.OnDrawButtonClicked(false);
        }

        // Type-specific editor state is shut down before the save check. Gears machines are
        // powered off, avatar pose bones are cleared, and a HeroLook session rebuilds the editor
        // hero from the user's stored hero design data.
        if (currentDesignType == EnuDesignType.Gears)
        {
            GearsManager.Instance.ToggleMachinePower(false, false, false);
            GearsManager.Instance.gearVariablesPanel.SetActive(false);
        }
        else if (currentDesignType == EnuDesignType.Avatar)
        {
            Controller.Instance.characterPoser.ClearBoneData();
        }
        else if (currentDesignType == EnuDesignType.HeroLook)
        {
            DesignInfo heroDesignLook = Instance.GetUserHero();
            if (heroDesignLook != null && heroDesignLook.heroData != null)
            {
                HeroEditor.Instance.LoadHeroFromData(heroDesignLook.heroData, true);
            }
        }

        MaskedMakers.Instance.HideMaskedMakersOnCompleteScreen(true);

        HideBuyDesignControls();

        wearItNowButton.SetActive(false);
        // Clearing this uid stops a pending hero-look wait from carrying over into the next editor
        // session.
        waitingOnHeroLookUid = string.Empty;

        if (ShapeCapture.Instance.rootPanel.activeInHierarchy)
        {
            ShapeCapture.Instance.Cancel();
        }

        HighlightManager.Instance.HideHighlight();

        if (currentDesign != null)
        {
            // A save is attempted only for designs the user may edit. It also needs one of these:
            // a change since the last save time, a hero that needs a snapshot, a view rotation on
            // an already-saved design, or a missing snapshot. A saved design with no thumbnail
            // counts as missing one, but not while a login or logout is in progress.
            if ((!Competition.Instance.browsingCompetitionEntries || Competition.Instance.CanEditSelectedDesign()) && //don't resave competition entries
                (currentDesign.lastChange != ShapeManager.Instance.lastChangeSaveTime ||
                 (currentDesign.designType == EnuDesignType.Hero && HeroEditor.Instance.needsSnapshot) ||
                 (ShapeManager.Instance.viewRotatedSinceSave && !currentDesign.neverSaved) ||
                 (ShapeManager.Instance.needsASnapshot || (!currentDesign.neverSaved && currentDesign.snapshotThumbnail == null && !SocialManager.Instance.m_bLoggingInOutInProgress))
                ))

            {
                // Empty designs and dontSave cases fall through to the deletion and teardown logic
                // below, even when the change checks above passed.
                if (!DesignIsEmpty(currentDesign) && !dontSave)
                {
                    // A temporary hero being made during sign-up skips the first-design unlock,
                    // the new-design marking and the analytics. The canvas itself is still saved.
                    if (!LoginManager.Instance.EditingTempHero)
                    {
                        //submitted a design so let them into the wider world
                        if (!SocialManager.Instance.userHasCreatedFirstDesign && currentDesign.designType != EnuDesignType.Hero)
                        {
                            // The first-design flag is stored locally before the server is told,
                            // so it holds even when offline. Hero designs never count as a first
                            // design.
                            SocialManager.Instance.localUserInfo.hasCreatedFirstDesign = true;
                            SocialManager.Instance.localUserInfo.Save();
                            if (SocialManager.Instance.m_bIsConnectedToInternet)
                            {
                                SocialManager.Instance.UserCreatedFirstDesign(null);//the server reply doesn't matter
                            }
                        }
                        if (currentDesign.neverSaved)
                        {
                            // Remembered so that the return path can mark the design as new and
                            // show the new-designs badge once it has been saved.
                            Instance.creatingNewDesign = true;
                        }
                        AnalyticsManager.Instance.designsSaved++;
                        // The event name is the module's friendly name plus ":EditorActionCount",
                        // and it carries the running actions count for the session.
                        AnalyticsManager.Instance.LogEvent(ShapeManager.Instance.GetFriendlyModuleName(currentDesignType) + ":EditorActionCount", actions);
                    }
                    // Here the method returns with savingDesignInLeaveEditor set, so none of the
                    // teardown and routing below runs in this call. The flag is cleared below on
                    // any call that gets past this save check.
                    ShapeManager.Instance.SaveCanvas(true, fromNotification, fromTab, openSettings);
                    savingDesignInLeaveEditor = true;
                    return;
                }
            }
        }

        savingDesignInLeaveEditor = false;

        // The load reason is kept before it is reset to normal. The MazeMaker and GameKit branches
        // need to know whether the editor was opened to play a game.
        DesignLoadReason lastLoadReason = designLoadReason;

        designLoadReason = DesignLoadReason.normal;

        // A pending override design replaces the current one for the rest of the exit, unless a
        // hero edit is queued. This only happens when the override has a non-empty global uid and
        // is a different object from the current design. The override is consumed so it applies
        // once.
        if (!HeroEditor.Instance.goToEditHero && leaveEditorDesignOverride != null && !string.IsNullOrEmpty(leaveEditorDesignOverride.globalUID) && leaveEditorDesignOverride != currentDesign)
        {
            //changed design to another so load the override one
            ShapeManager.Instance.SetDesign(leaveEditorDesignOverride);
            selectedDesign = leaveEditorDesignOverride;
            currentDesign = leaveEditorDesignOverride;
            currentDesignType = leaveEditorDesignOverride.designType;
            leaveEditorDesignOverride = null;
        }

        // Only the current user's own empty designs are handled here, and not when the exit is
        // forced or the design is a HeroLook.
        if (currentDesign != null && DesignIsEmpty(currentDesign) && currentDesign.authorID == SocialManager.Instance.m_nUserID && !forced && !forcedNoChallenge && currentDesignType != EnuDesignType.HeroLook)
        {
            // A design that was saved before is deleted only after confirmation. The popup calls
            // ConfirmDeleteDesignFromPopup on this object, and this call ends so that the popup's
            // answer decides what happens next.
            if (!currentDesign.neverSaved)
            {
                LanguageManager lm = LanguageManager.Instance;
                PopupManager.Instance.ShowYesNoPopup(lm.GetTextValue("DialogTitle7"), lm.GetTextValue("DialogContent9"), lm.GetTextValue("ButtonYes"), lm.GetTextValue("ButtonNo"), gameObject, "ConfirmDeleteDesignFromPopup", PopupType.delete, 10);

                return;
            }
            else if (ShapeManager.Instance.lastEditedDesignId == currentDesign.globalUID)
            {
                DeleteDesignConfirmation(true, null);
                return;
            }
            else
            {
                // For other never-saved empty designs, a competition submission pointing at this
                // design is dropped and any hero part sub-edit is cancelled. Then the normal
                // teardown continues.
                if (Competition.Instance.currentCompetitionDetails != null && Competition.Instance.currentCompetitionDetails.userSubmission != null && currentDesign.globalUID == Competition.Instance.currentCompetitionDetails.userSubmission.design_id)
                {
                    Competition.Instance.currentCompetitionDetails.userSubmission = null;
                }
                if (HeroEditor.Instance.inPartSubedit)
                {
                    HeroEditor.Instance.PartCreateEditCancelComplete();
                }
            }
        }

        if (Competition.Instance.creatingNewEntry)
        {
            Competition.Instance.creatingNewEntry = false;
        }

        // From here on the editor is dismantled unconditionally: audio stopped, tool mode reset,
        // canvas cleared, and every editor-only scene object switched off.
        MasterAudio.StopBus("EditorBus");

        Competition.Instance.SetCompetitionDescriptionPanelState(false, EnuDesignType.Normal);

        ShapeManager.Instance.ResetMode();

        ShapeManager.Instance.HideMessageAtTop();

        ShapeManager.Instance.ClearCanvas(true);

        // Doodler and Gears keep their models outside the shape canvas, so ClearCanvas does not
        // remove them. They need their own clear calls.
        if (currentDesign != null && currentDesignType == EnuDesignType.Doodler)
        {
            Singleton<DoodlerIO>.Instance.painter.ClearModel();
            Singleton<DoodlerIO>.Instance.painter.ClearCurves();
        }
        else if (currentDesign != null && currentDesignType == EnuDesignType.Gears)
        {
            GearsManager.Instance.RemoveGearsFromList(null);
        }

        if (ReferenceManagerSplash.Instance.editorHero != null)
        {
            // The editor hero goes back to the Hero layer so the home-screen cameras render it
            // again.
            NGUITools.SetLayer(ReferenceManagerSplash.Instance.editorHero.gameObject, LayerMask.NameToLayer("Hero"));
        }

        if (ReferenceManagerEditor.Instance.avatarObject)
        {
            ReferenceManagerEditor.Instance.avatarObject.SetActive(false);
        }

        if (ReferenceManagerEditor.Instance.doodlerObject)
        {
            ReferenceManagerEditor.Instance.doodlerObject.SetActive(false);
        }

        if (ReferenceManagerEditor.Instance.voxelObject)
        {
            ReferenceManagerEditor.Instance.voxelObject.SetActive(false);
        }

        if (ReferenceManagerEditor.Instance.platformRoot)
        {
            ReferenceManagerEditor.Instance.platformRoot.SetActive(false);
        }

        if (ReferenceManagerEditor.Instance.directionalLighting)
        {
            ReferenceManagerEditor.Instance.directionalLighting.SetActive(false);
        }

        if (WarningManager.Instance != null)
        {
            WarningManager.Instance.ClearAllWarnings();
        }

        ChallengeManager.Instance.pressFinishWhenDonePrompt.SetActive(false);

        if(Singleton<DoodlerIO>.Instance != null)
        {
            Singleton<DoodlerIO>.Instance.doodlerIsActive = false;
        }

        if (Controller.Instance != null)
        {
            Controller.Instance.SetActive(false);
        }

        if (Singleton<World>.Instance != null)
        {
            Singleton<World>.Instance.isActive = false;
        }

        if (ReferenceManagerSplash.Instance.poweredBySprite != null)
        {
            ReferenceManagerSplash.Instance.poweredBySprite.SetActive(false);
        }
            
        // Notifications held back while editing are released now that the user is leaving.
        NotificationsManager.Instance.AddQueuedNotifications();

        ColorPicker.EnableOrDisableDropper(false);

        ReferenceManagerStart.Instance.paletteButtons[0].transform.parent.gameObject.SetActive(false);

        CloseBackgroundColorPanel();

        ShapeManager.Instance.currentShapeAction = ShapeManager.ShapeActionType.None;

        ShapeManager.Instance.selectedAttachmentPoint = null;

        ShapeManager.Instance.isEditorEnabled = false;

        // isEditorEnabled is cleared before the editor cameras are turned off, so anything
        // checking the flag sees the editor as closed first.
        EventManager.EnableEditorCameras(false);

        LoginManager.Instance.backButton.SetActive(false);

        //Currently not setting up profile settings, login panel or me panel until was away from editor
        if (LoginManager.Instance.EditingTempHero)
        {
            // Colour channels are given as 0–255 values divided by 255, because Unity Color takes
            // 0–1 floats. For example, 173 / 255 is about 0.678.
            ReferenceManagerSplash.Instance.home3DSceneBackground.gradientTop = new Color(0, 173 / 255.0f, 168f / 255.0f);
            ReferenceManagerSplash.Instance.home3DSceneBackground.gradientBottom = new Color(55 / 255.0f, 222 / 255.0f, 217 / 255.0f);
            // Turns the editor hero to 180 degrees about the vertical axis for the login screen.
            ReferenceManagerSplash.Instance.editorHero.transform.rotation = Quaternion.Euler(0, 180, 0);

            if (HeroEditor.Instance.finishedHero)
            {
                AnalyticsManager.Instance.LogEvent("User:Create:FinishHero");
                AnalyticsManager.Instance.LogUnityAnalyticsEvent("finishedMakeHero");
                try
                {
                    SmartlookUnity.Smartlook.TrackCustomEvent("newAccount");
                }
                catch (System.Exception ex)
                {
                    Debug.LogError("Analytics Log event exception : " + ex);
                }

                // The flag is reset before the account steps so that a later exit is not treated
                // as another finished hero.
                HeroEditor.Instance.finishedHero = false;
                // For the belvolin service there is no username step. An account is created
                // straight away with a stored default password, and an MD5 hash of that password
                // is kept as the session password.
                if (SocialManager.Instance.oAuthService != "belvolin")
                {
                    LoginManager.Instance.OpenUsernamePanel();
                }
                else
                {
                    LoginManager.Instance.creatingUser = true;
                    LoginManager.Instance.passwordInputText = PlayerPrefs.GetString("DefaultHumanPassword");
                    SocialManager.Instance.m_sPassword = SocialManager.Instance.GetMd5Hash(LoginManager.Instance.passwordInputText);
                    LoginManager.Instance.letsCreatePanel.SetActive(false);
                    LoginManager.Instance.newUserLoadingIndicator[LoginManager.Instance.visibleIdx].SetActive(true);
                    SocialManager.Instance.CreateAccountWithUsername("uae", LoginManager.Instance.passwordInputText, LoginManager.Instance.gameObject);
                }
            }
            else
            {
                // Backing out of the hero editor without finishing returns the user to the create
                // panel and hides the username step.
                AnalyticsManager.Instance.LogEvent("User:Create:BackFromHero");
                AnalyticsManager.Instance.LogUnityAnalyticsEvent("backFromMakeHero");
                LoginManager.Instance.letsCreatePanel.SetActive(true);
                LoginManager.Instance.usernamePanel.SetActive(false);
            }

            ReferenceManagerSplash.Instance.loginScreenCamera.gameObject.SetActive(true);

            return;
        }
        else
        {
            HomeMenu.Instance.topBar.SetActive(true);

            // A paused game takes priority over all tab routing. The editor is re-entered with the
            // playGame reason so the game resumes with its current design, and the method returns
            // before the shared cleanup.
            if (GameMaker.Instance.pausedGame != null)
            {
                GameKit kit = GameMaker.Instance.pausedGame as GameKit;
                // A game started from a challenge only hides the simple platform and stops. It is
                // not resumed here.
                if (kit.startingChallenge)
                {
                    ReferenceManagerEditor.Instance.simplePlatformObject.SetActive(false);
                    return;
                }

                Instance.designLoadReason = DesignLoadReason.playGame;

                GameMaker.Instance.activeGame = GameMaker.Instance.pausedGame;

                selectedDesign = kit.currentDesign;

                // The game is told which challenge was active, so an active challenge must exist
                // here.
                kit.completedChallengeID = ChallengeManager.Instance.activeChallenge.id;

                StartGoToEditor("Edit", gameObject);
                GameMaker.Instance.pausedGame = null;
                return;
            }

            //set to false after leaving editor to best cover all scenarios.
            if (!HeroEditor.Instance.goToEditHero)
            {
                // Kept while a hero edit is queued, so that editing the hero does not lose the
                // challenge context.
                ChallengeManager.Instance.cameThroughChallenge = false;
            }
            if (ReferenceManagerSplash.Instance.editorHero != null)
            {
                // The editor hero is shown only if the profile panel is open, or the My Designs
                // tab is selected with no gallery item open.
                ReferenceManagerSplash.Instance.editorHero.gameObject.SetActive(UserSettings.Instance.profileMasterPanel.activeSelf || (HomeMenu.Instance.myDesignsTab.isSelected && !Instance.selectedGalleryItemRoot.activeSelf));
            }

            if (currentDesign != null)
            {
                //If the author of the design isn't me then don't count as original variation
                if (currentDesign.baseParentAuthorID == 0 || currentDesign.baseParentAuthorID == SocialManager.Instance.m_nUserID)
                {
                    if (TODOList.Instance.WasCreatedThisTODOAssignment(currentDesign.creationDate))
                    {
                        TODOList.Instance.DidTask(TODOList.Objective.SecondsOnDesign, (int)ShapeManager.Instance.sessionTimeInEditor);
                        TODOList.Instance.DidTask(TODOList.Objective.ColoursInDesign, GetColoursInDesign(currentDesign));
                    }
                }
            }


            if (openSettings)
            {
                // The Me tab is selected silently and the profile and settings panels are opened
                // directly, so the tab's own open handler does not run.
                HomeMenu.Instance.SilentlySelectTab(HomeMenu.Instance.meTab);
                UserSettings.Instance.OnShowProfileMasterPanelClicked();
                UserSettings.Instance.buttonSettings.OnClick();
            }
            else
            {
                // A queued hero edit reopens the editor at once. It edits the existing user hero
                // when one exists and creates a new one otherwise.
                if (HeroEditor.Instance.goToEditHero)
                {
                    if (GetUserHero() != null)
                    {
                        selectedDesign = GetUserHero();

                        StartGoToEditor("Edit", UserSettings.Instance.gameObject);
                    }
                    else
                    {
                        StartGoToEditor("Create", UserSettings.Instance.gameObject);
                    }
                }
                else if (viewMoreChallengeDesigns)
                {
                    // Viewing more challenge designs forces the button gallery and shows the
                    // gallery root reset to the origin, with home-screen cameras on.
                    if (currentGallery != buttonGallery)
                    {
                        currentGallery = buttonGallery;
                    }

                    buttonMyDesigns.ChangeSelection(false);
                    EventManager.EnableHomeScreenCameras(true);
                    SetVisibleGalleryScopeButtons(SocialManager.Instance.m_eViewingPolicy, true);

                    galleryRoot.transform.localPosition = new Vector2(0, 0);
                    galleryRoot.SetActive(true);
                }
                else if (fromNotification)
                {
                    // Game and challenge share notifications open the shared item by id. This
                    // needs the notification still on display, not just the last type clicked.
                    if (NotificationsManager.Instance.currentlyDisplayedInAppNotification != null &&
                        (NotificationsManager.Instance.currentlyDisplayedInAppNotification.type == "game_share" ||
                        NotificationsManager.Instance.currentlyDisplayedInAppNotification.type == "challenge_share"))
                    {
                        //we want to load the game or challenge preview
                        if (NotificationsManager.Instance.currentlyDisplayedInAppNotification.type == "game_share")
                        {
                            GameBrowser.Instance.OpenGameById(NotificationsManager.Instance.currentlyDisplayedInAppNotification.targetId);
                        }
                        else
                        {
                            ChallengeBrowser.Instance.OpenChallengeById(NotificationsManager.Instance.currentlyDisplayedInAppNotification.targetId);
                        }
                    }
                    else if (NotificationsManager.Instance.lastNotificationTypeClicked == "teacher_challenge" ||
                        NotificationsManager.Instance.lastNotificationTypeClicked.StartsWith("challenge"))
                    {
                        HomeMenu.Instance.SilentlySelectTab(HomeMenu.Instance.challengeTab);
                        HomeMenu.Instance.ChallengeTabSelectedAtLocation(ChallengeManager.ChallengeLocation.curriculumChallenges);
                        IsoWorld.Instance.ToggleVisibility(false);
                    }
                    else if (NotificationsManager.Instance.lastNotificationTypeClicked == "competition")
                    {
                        HomeMenu.Instance.SilentlySelectTab(HomeMenu.Instance.challengeTab);
                        Competition.Instance.DisplayCompetitionZone(true, false, true, false);
                    }
                    else if (NotificationsManager.Instance.lastNotificationClickWasEffortReward)
                    {
                        HomeMenu.Instance.OpenTab(HomeMenu.Instance.meTab, false);
                        HomeMenu.Instance.SilentlySelectTab(HomeMenu.Instance.meTab);
                        UserSettings.Instance.buttonMessages.OnClick();
                        NotificationsManager.Instance.messageScroller.SelectedFilter("CyneRa");
                        UserSettings.Instance.buttonMessagesPopup.SetSelectedByTitle("CyneRa");
                    }
                    else if (NotificationsManager.Instance.lastNotificationClickedWasChatbot)
                    {
                        HomeMenu.Instance.OpenTab(HomeMenu.Instance.meTab, false);
                        HomeMenu.Instance.SilentlySelectTab(HomeMenu.Instance.meTab);
                        NotificationsManager.Instance.FillChatbotResponse();
                    }
                    else if (NotificationsManager.Instance.currentlyDisplayedInAppNotification != null && NotificationsManager.Instance.currentlyDisplayedInAppNotification.target_uid != null)
                    {
                        HomeMenu.Instance.SilentlySelectTab(HomeMenu.Instance.galleryTab);
                        //design should be already downloaded
                        selectedDesign = GetDesign(NotificationsManager.Instance.currentlyDisplayedInAppNotification.target_uid);
                        EventManager.EnableHomeScreenCameras(true);
                        ShowSelectedGalleryItem(selectedDesign != null ? selectedDesign.hasReplayData : false);

                        if (selectedDesign == null)
                        {
                            SelectedGalleryItem.Instance.ShowFullScreenLoadingIndicator();
                            SelectedGalleryItem.Instance.loadReason = (NotificationsManager.Instance.lastNotificationTypeClicked == "comment") ? SelectedGalleryItem.enuLoadReason.DesignComment : SelectedGalleryItem.enuLoadReason.Notification;
                            StartCoroutine(SocialManager.Instance.PreviewDesign(NotificationsManager.Instance.currentlyDisplayedInAppNotification.target_uid, System.DateTime.MaxValue, HandleSocialEvents.Instance.gameObject));
                        }
                    }
                }
                else
                {
                    // Newly created or duplicated designs are flagged as new only once they have
                    // actually been saved and not deleted. Heroes are excluded. The badge needs no
                    // active game and the world being available to the user.
                    if (currentDesign != null && (creatingNewDesign || duplicatedOthersDesign) && !currentDesign.isDeleted && !currentDesign.neverSaved && currentDesignType != EnuDesignType.Hero)
                        {
                            if (currentDesign != null)
                            {
                                currentDesign.isNew = true;
                            }
                            if (GameMaker.Instance.activeGame == null && SocialManager.Instance.worldAvailableForUser)
                            {
                                HomeMenu.Instance.newDesignsBadge.SetActive(true);
                            }
                        }

                    if (GameMaker.Instance.activeGame != null && GameMaker.Instance.activeGame is MazeMaker)
                    {
                        // Coming back from play mode leaves the game's template unchanged. Any
                        // other exit hands the edited design to the maze game as its new template.
                        if (lastLoadReason != DesignLoadReason.playGame)
                        {
                            GameMaker.Instance.activeGame.SetTemplateDesign(currentDesign);
                        }
                        GameMaker.Instance.activeGame.LeftEditor(lastLoadReason);
                    }
                    else if (HomeMenu.Instance.challengeTab.isSelected)
                    {
                        if (currentModule == EnuDesignType.Competition)
                        {
                            Competition.Instance.DisplayCompetitionZone(true, false, true, true);
                        }
                        else
                        {
                            // Leaving a challenge template edit reopens the challenge root and
                            // ends template editing. A gallery design reopens its gallery view.
                            // Otherwise the challenge tab is rebuilt.
                            if (ChallengeBrowser.Instance.editingTemplateDesign)
                            {
                                ChallengeManager.Instance.rootObject.SetActive(true);
                                ChallengeBrowser.Instance.editingTemplateDesign = false;
                            }
                            else if (selectedDesign != null && designFromGallery)
                            {
                                EventManager.EnableHomeScreenCameras(true);
                                ShowSelectedGalleryItem(selectedDesign != null ? selectedDesign.hasReplayData : false);

                                designFromGallery = false;
                            }
                            else
                            {
                                // The in-progress view is used only when the user's own design is
                                // linked to the rocket ship challenge's id.
                                bool showInProgressView = (currentDesign != null && currentDesign.authorID == SocialManager.Instance.m_nUserID && currentDesign.linkedId == ChallengeManager.Instance.GetRocketShipChallenge().id);

                                ChallengeManager.Instance.ConfigureChallengeTab(false, showInProgressView);

                                if (currentDesign != null && ChallengeManager.Instance.activeChallenge != null)
                                {
                                    // A newly completed non-daily challenge records the task
                                    // objective and centres the map on it. Daily challenges only
                                    // refresh the notice board.
                                    if (ChallengeManager.Instance.activeChallenge.newlyCompleted && ChallengeManager.Instance.activeChallenge.challengeType != Challenge.ChallengeType.daily)
                                    {
                                        TODOList.Instance.DidTask(TODOList.Objective.CompleteChallenge, ChallengeManager.Instance.activeChallenge.englishTitle);
                                        ChallengeManager.Instance.CenterOnChallengeObject(ChallengeManager.Instance.activeChallenge.id);
                                    }
                                    else if (ChallengeManager.Instance.activeChallenge.challengeType == Challenge.ChallengeType.daily)
                                    {
                                        IsoWorld.Instance.UpdateNoticeBoard();
                                    }
                                }
                            }
                        }
                    }
                    else if (HomeMenu.Instance.meTab.isSelected)
                    {
                        UserSettings.Instance.OnShowProfileMasterPanelClicked();
                        // Only non-hero designs whose enum value is below 100 reopen in the My
                        // Designs list with their gallery item. Other designs leave the profile
                        // panel as opened above.
                        if (selectedDesign != null && selectedDesign.designType != EnuDesignType.Hero && ((int)(selectedDesign.designType)) < 100)
                        {
                            UserSettings.Instance.OnHideProfileSettingsClicked();
                            UserSettings.Instance.buttonProfile.ChangeSelection(false);
                            UserSettings.Instance.OnShowMyDesignsClicked(false);
                            ShowSelectedGalleryItem(selectedDesign.hasReplayData);
                        }
                    }
                    else if (HomeMenu.Instance.galleryTab.isSelected)
                    {
                        EventManager.EnableHomeScreenCameras(true, false, false, true);
                        //always show this for designs downloaded locally for display in my designs
                        ShowSelectedGalleryItem(selectedDesign != null ? selectedDesign.hasReplayData : false);

                        designFromGallery = false;
                    }
                    else if (HomeMenu.Instance.designTab.isSelected)
                    {
                        HomeMenu.Instance.OpenTab(HomeMenu.Instance.designTab);
                    }
                    else if (HomeMenu.Instance.myDesignsTab.isSelected)
                    {
                        EventManager.EnableHomeScreenCameras(true, true, false, selectedGalleryItem != null);
                        if (selectedDesign != null)
                        {
                            ShowSelectedGalleryItem(selectedDesign.hasReplayData);
                        }

                        designFromGallery = false;
                    }
                }

                // Checked after all routing, including the settings, hero and notification
                // branches. A GameKit game still gets its template and its LeftEditor callback
                // whichever screen was opened.
                if (GameMaker.Instance.activeGame != null && GameMaker.Instance.activeGame is GameKit)
                {
                    if (lastLoadReason != DesignLoadReason.playGame)
                    {
                        GameMaker.Instance.activeGame.SetTemplateDesign(currentDesign);
                    }
                    GameMaker.Instance.activeGame.LeftEditor(lastLoadReason);
                }
            }
        }
        
        // This cleanup runs only on calls that reach routing without an early return. The login,
        // paused game, save and delete paths all skip it.
        duplicatedOthersDesign = false;

        if (PerfManager.Instance.IsLowMemoryDevice())
        {
            // Unused assets are unloaded only on low-memory devices, because unloading costs a
            // frame hitch.
            Resources.UnloadUnusedAssets();
        }

        // An incomplete challenge that is still active at exit is logged as quit. This includes
        // the case where it is kept for a hero edit.
        if (ChallengeManager.Instance.activeChallenge != null && ChallengeManager.Instance.activeChallenge.Status != "complete")
        {
            AnalyticsManager.Instance.LogEvent("Challenge:Quit", ChallengeManager.Instance.activeChallenge.id);
        }

        if (!returnToChallenge)
        {
            // The active challenge is cleared unless a hero edit was queued at the start of the
            // exit, so hero editing can return to the same challenge.
            ChallengeManager.Instance.activeChallenge = null;
        }

        UserSettings.Instance.LeftEditor();

        ShapeExplorer.Instance.Reset();
    }

    /// <summary>
    /// Counts distinct primary colours, taken from each shape's first keyframe, so every shape must
    /// have at least one keyframe. An empty shape list gives 0. For example, shapes coloured red,
    /// blue and red give 2.
    /// </summary>
    int GetColoursInDesign(DesignInfo designInfo)
    {
        int retVal = 0;

        List<Color> colours = new List<Color>();

        foreach (DataModelShape shape in designInfo.shapeList)
        {
            // The colour passes through Color32 before being compared. Values are therefore
            // rounded to byte channels, and shades that differ by less than one step count as the
            // same colour.
            Color col = DataModelShape.SerializableColorToColor32(shape.modelBase.keyframes[0].colorPrimary);
            // List.Contains makes this quadratic in the number of distinct colours, which is fine
            // for design-sized lists.
            if(!colours.Contains(col))
            {
                colours.Add(col);
                retVal++;
            }
        }

        Debug.Log("found " + retVal + " colours");
        return retVal;
    }

    /// <summary>
    /// Despite the name, the shown body only switches off the doodler flag, the controller and the
    /// editor-only scene objects. It does not save, clear the canvas or change any camera.
    /// </summary>
    void SoftEnableHomeScreenCameras()
    {
        if(Singleton<DoodlerIO>.Instance != null)
        {
            Singleton<DoodlerIO>.Instance.doodlerIsActive = false;
        }

        if (Controller.Instance != null)
        {
            Controller.Instance.SetActive(false);
        }

        if (ReferenceManagerEditor.Instance.avatarObject)
        {
            ReferenceManagerEditor.Instance.avatarObject.SetActive(false);
        }

        if (ReferenceManagerEditor.Instance.doodlerObject)
        {
            ReferenceManagerEditor.Instance.doodlerObject.SetActive(false);
        }

        if (ReferenceManagerEditor.Instance.voxelObject)
        {
            ReferenceManagerEditor.Instance.voxelObject.SetActive(false);
        }

        if (ReferenceManagerEditor.Instance.platformRoot)
        {
            ReferenceManagerEditor.Instance.platformRoot.SetActive(false);
        }

        if (ReferenceManagerEditor.Instance.directionalLighting)
        {
            ReferenceManagerEditor.Instance.directionalLighting.SetActive(false);
        }
    }
}
