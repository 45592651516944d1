/*
 * Runs the screen shown when a user finishes a design. It saves a snapshot and fills a polaroid
 * preview and the title and description inputs. On exit it writes edited text back to the design,
 * then leaves the editor or opens the challenge gallery. OpenOnCurrentDesign starts
 * CompleteReadyForSnapshot, which saves and then either calls ShowCompletePanel or ends the
 * process at once; FinishButtonPressed sends custom challenges through the star-rating panel
 * before EndCompleteDesignProcess, and competition panels must pass SubmitCompetitionEntry. A
 * second path records a video: a countdown coroutine starts a capture lasting up to 60 seconds,
 * then the clip plays back and can be saved or deleted. Most state lives in shared singleton
 * managers.
 */
using System;
using System.Collections;
using ArabicSupport;
using DarkTonic.MasterAudio;
using RenderHeads.Media.AVProMovieCapture;
using SmartLocalization;
using UnityEngine;

public class FinishPanel : MonoBehaviour
{
    /// <summary>
    /// Selects the behaviour. Avatar panels drive the shared complete-steps UI and can lead to the
    /// challenge gallery. Competition panels prefill email and require title, description, email,
    /// age group and agreement before EndCompleteDesignProcess will continue.
    /// </summary>
    public PanelType panelType;
    /// <summary>
    /// Set true when the panel opens. Close clears it unless the challenge gallery is about to be
    /// shown, so the panel still counts as in use while the gallery is browsed.
    /// </summary>
    public bool inUse;
    public GameObject rateChallengePanel;
    /// <summary>
    /// Stars in order from lowest to highest. A rating of N is shown by making the first N active
    /// and the rest inactive, and GetRatingFromPanel reads the rating back by counting the leading
    /// active stars.
    /// </summary>
    public UISprite[] rateChallengeStars;
    public GameObject rootPanel;
    public UIInput titleInput;
    public UIInput descriptionInput;
    public Renderer authorRenderer;
    public UITexture polaroidUITexture;
    public UISprite polaroidOverlaySprite;
    public UILabel polaroidAuthorLabel;

    public SpeechBubble speechBubble;
    public UIInput emailInput;
    public UIPopupList ageRangePopup;
    public UIToggle agreementToggle;

    public GameObject missingEmailError;
    public GameObject missingDescriptionError;
    public GameObject missingTitleError;
    public GameObject notAgreedError;
    public GameObject ageGroupError;
    public GameObject cancelButton;
    public UISlider micSensitivitySlider;
    public UISlider recordingTimeSlider;

    /// <summary>
    /// Holds the localized placeholder text given to the age popup the first time a competition
    /// panel opens. SubmitCompetitionEntry treats a popup value still equal to it as "no age group
    /// chosen". Empty means the placeholder has not been set yet.
    /// </summary>
    private string _defaultAgeGroupValue = string.Empty;
    /// <summary>
    /// Handle to the running StartCountdown coroutine. EndCompleteDesignProcess stops it when a
    /// recording is cut short, so the pending 60-second wait never runs its own stop-capture
    /// branch.
    /// </summary>
    private Coroutine videoCaptureCoroutine = null;
    /// <summary>
    /// Set only when a star is pressed in the rating panel. CloseChallengeRating reads and sends a
    /// rating only while this is true, so closing without pressing a star leaves the stored rating
    /// untouched.
    /// </summary>
    private bool _ratedChallenge;

    #region Open

    public void OpenOnCurrentDesign()
    {
        // The coroutine is started by name, so it can be stopped only through StopCoroutine with
        // the same string.
        StartCoroutine("CompleteReadyForSnapshot");
        inUse = true;
    }

    #endregion

    #region Design

    /// <summary>
    /// Hides the panel and restores the editor or avatar UI. With slideInPanel true the user goes
    /// back to editing: the slide panel, camera viewport and finish prompt return.
    /// EndCompleteDesignProcess passes false because the editor is being left or hidden behind the
    /// challenge gallery.
    /// </summary>
    public void Close(bool slideInPanel, bool showChallengeGallery = false)
    {
        // Ends any constant camera orbit started for video recording, in case the panel closes
        // mid-recording.
        StopRotatingEditorShapesCamera();

        if (panelType == PanelType.avatar)
        {
            CompleteStepsHandler.Instance.completeMasterPanel.SetActive(false);
            CompleteStepsHandler.Instance.inputTutorialObject.SetActive(false);
        }

        ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<CameraOrbit>()
            .UpdateInternalValues(false);

        if (rateChallengePanel != null)
        {
            rateChallengePanel.SetActive(false);
        }

        rootPanel.SetActive(false);
        if (slideInPanel)
        {
            ShapeManager.Instance.ShowHideEditorSlidePanel(true);

            ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<UIViewport>().bottomRight =
                ReferenceManagerSplash.Instance.editorBottomRight;

            // The "press finish when done" prompt comes back only when onboarding asks for it;
            // CompleteReadyForSnapshot hid it on open.
            ChallengeManager.Instance.pressFinishWhenDonePrompt.SetActive(Onboarding.Instance
                .ShouldShowFinishPrompt());
            // Match replays had their description panel hidden on open; it is shown again only
            // when returning to the editor.
            if (DesignManager.Instance.designLoadReason == DesignManager.DesignLoadReason.matchReplay)
            {
                ReplayManager.Instance.ReplayerUIManager.GetLearnUI().descriptionPanel.SetActive(true);
            }
        }

        Debug.Log("GetDesign: " + (ShapeManager.Instance.GetDesign() == null
            ? "NULL"
            : ShapeManager.Instance.GetDesign().designType.ToString()));
        // For avatar designs, the complete button and the UI panels come back, and an avatar
        // animation that was playing before the panel opened resumes.
        if (ShapeManager.Instance.GetDesign() != null &&
            ShapeManager.Instance.GetDesign().designType == EnuDesignType.Avatar)
        {
            ReferenceManagerStart.Instance.completeAvatarButton.SetActive(true);
            Controller.Instance.ShowUIPanels();
            if (Controller.Instance.avatarAnimation.animationWasPlaying)
            {
                Controller.Instance.avatarAnimation.Play();
            }
        }

        MaskedMakers.Instance.HideMaskedMakersOnCompleteScreen(false);
        // Keeping inUse true while the gallery shows lets the panel count as active until the
        // gallery flow brings the editor back.
        if (!showChallengeGallery)
        {
            inUse = false;
        }

        // During the onboarding phase that leads into the world unlock intro, leaving without
        // returning to the editor also exits the challenge map.
        if (!slideInPanel && Onboarding.Instance.phase == Onboarding.Phase.ReadyForUnlockWorldIntro)
        {
            ChallengeManager.Instance.ExitChallengeMap();
        }
    }

    #endregion

    #region Complete
    /// <summary>
    /// Prepares and saves the design, then decides whether to show the complete panel. It waits for
    /// the snapshot-and-save coroutine to finish and pauses 0.75 s before it chooses. When the
    /// panel is skipped, it hands straight to DesignManager's end of the complete process.
    /// </summary>
    public System.Collections.IEnumerator CompleteReadyForSnapshot()
    {
        DesignInfo designInfo = ShapeManager.Instance.GetDesign();
        // The condition reduces to "membership not mandatory, or user is a member". For example, a
        // non-member with mandatory membership leaves isShared unchanged.
        if ((SocialManager.Instance.IsMember && SocialManager.Instance.MembershipMandatory) ||
            !SocialManager.Instance.MembershipMandatory)
        {
            designInfo.isShared = true;
        }

        ChallengeManager.Instance.pressFinishWhenDonePrompt.SetActive(false);

        if (DesignManager.Instance.designLoadReason == DesignManager.DesignLoadReason.matchReplay)
        {
            ReplayManager.Instance.ReplayerUIManager.GetLearnUI().descriptionPanel.SetActive(false);
        }

        // Unsaved changes are detected by comparing the design's lastChange with the last save
        // time. EndCompleteDesignProcess syncs those values after saving text edits, so an
        // unchanged design skips canvas preparation here.
        if (ShapeManager.Instance != null && ShapeManager.Instance.GetDesign() != null &&
            ShapeManager.Instance.GetDesign().lastChange != ShapeManager.Instance.lastChangeSaveTime)
        {
            // A design that was never saved is flagged on DesignManager as a new design before the
            // canvas is prepared.
            if (designInfo.neverSaved)
            {
                DesignManager.Instance.creatingNewDesign = true;
            }

            ShapeManager.Instance.PrepareCanvasToSave();
            designInfo.modificationDate = DateTime.Now;
        }

        // Yielding on the nested coroutine blocks here until snapshot and save complete, so the
        // full-res snapshot read further down comes after the save.
        yield return StartCoroutine(ShapeManager.Instance.GetSnapshotAndSave());

        yield return new WaitForSeconds(.75f);

        // Publishing applies only to avatar panels with an active, not yet completed challenge
        // while online.
        bool showPublish = panelType == PanelType.avatar && ChallengeManager.Instance.activeChallenge != null &&
                           ChallengeManager.Instance.activeChallenge.Status != "complete" &&
                           SocialManager.IsConnectedToInternet;

        bool editingRocketShip = ChallengeManager.Instance.activeChallenge != null &&
                                 ChallengeManager.Instance.activeChallenge.id ==
                                 ChallengeManager.Instance.GetRocketShipChallenge().id;

        bool editingChallenge = GameMaker.Instance.activeGame != null &&
                                GameMaker.Instance.gameState == GameState.Editing;

        // The panel is skipped when editing a template, the rocket ship challenge, or a game in
        // editing state, or when there is no design. Otherwise it shows if showPublish holds, or
        // no challenge or tutorial system exists, or the challenge's English title has no popup
        // tutorial. Example: offline, with an active challenge that has a tutorial, the process
        // ends without the panel.
        if (!ChallengeBrowser.Instance.editingTemplateDesign && !editingRocketShip && !editingChallenge &&
            ShapeManager.Instance.GetDesign() != null &&
            (showPublish || PopupTutorials.Instance == null || ChallengeManager.Instance.activeChallenge == null ||
             !PopupTutorials.Instance.PopupTutorialExists(ChallengeManager.Instance.activeChallenge.englishTitle)))
        {
            ShowCompletePanel(ShapeManager.Instance.GetDesign().GetFullResSnapshot(false),
                              designInfo.title, SocialManager.Instance.m_sUsername);
        }
        else
        {
            DesignManager.Instance.EndCompleteDesignProcess();
        }
    }

    /// <summary>
    /// Fills the complete panel. Title and description come from the current design, and the
    /// texture is the polaroid image, with the bundled logo used when it is null. It also sets the
    /// author label and per-panel-type controls, then shows the panel and starts the overlay fade.
    /// </summary>
    public void ShowCompletePanel(Texture2D texture, string picName, string authorName,
                                              bool resetPolaroidIcons = true)
    {
        DesignInfo designInfo = ShapeManager.Instance.GetDesign();
        string title = designInfo.title;
        string description = designInfo.description;

        // Arabic text is reshaped for display. The unreshaped text is kept on the SL_NGUIInput
        // component so EndCompleteDesignProcess and SubmitCompetitionEntry can read
        // textBeforeFixes instead of the display form.
        if (ArabicFixer.HasArabicCharacters(title))
        {
            string titleBeforeFixes = title;
            title = ArabicFixer.Fix(title, true);
            if (titleInput.GetComponent<SL_NGUIInput>())
            {
                titleInput.GetComponent<SL_NGUIInput>().UpdateTextBeforeFixes(titleBeforeFixes);
                titleInput.GetComponent<SL_NGUIInput>().UpdateFixedText(title);
            }
        }

        if (ArabicFixer.HasArabicCharacters(description))
        {
            string descriptionBeforeFixes = description;
            description = ArabicFixer.Fix(description, true);
            // After reshaping, the description is also broken into lines for the label's width,
            // bitmap font and Arabic font size.
            description = ArabicFixer.GetCorrectMultiLineText(description,
                                                              descriptionInput.label.width,
                                                              descriptionInput.label.bitmapFont,
                                                              descriptionInput.label.ArabicFontSize);
            if (descriptionInput.GetComponent<SL_NGUIInput>())
            {
                descriptionInput.GetComponent<SL_NGUIInput>().UpdateTextBeforeFixes(descriptionBeforeFixes);
                descriptionInput.GetComponent<SL_NGUIInput>().UpdateFixedText(description);
            }
        }

        titleInput.value = title;
        descriptionInput.value = description;

        // These textures go on the shared material, so every renderer using that material changes.
        // EndCompleteDesignProcess sets both textures back to null.
        authorRenderer.sharedMaterial.mainTexture = UserSettings.Instance.heroTexture.mainTexture;
        authorRenderer.sharedMaterial.SetTexture("_EmissionMap", UserSettings.Instance.heroTexture.mainTexture);

        CompleteStepsHandler.Instance.broadcastUsernameLabel.text =
                        SocialManager.Instance.m_sUsername + ":";

        // Requires an avatar panel and an active, incomplete challenge that is neither curriculum
        // nor custom. The user must also be online and the challenge must have a non-empty reward
        // value. ResetToStandardPanel receives the result.
        bool showChallengeGalleryAfterSave = panelType == PanelType.avatar &&
                                             ChallengeManager.Instance.activeChallenge != null &&
                                             ChallengeManager.Instance.activeChallenge.Status != "complete" &&
                                             ChallengeManager.Instance.activeChallenge.challengeType !=
                                             Challenge.ChallengeType.curriculum &&
                                             ChallengeManager.Instance.activeChallenge.challengeType !=
                                             Challenge.ChallengeType.custom &&
                                             SocialManager.IsConnectedToInternet &&
                                             !string.IsNullOrEmpty(ChallengeManager.Instance.activeChallenge.rewardValue);

        if (panelType == PanelType.avatar)
        {
            CompleteStepsHandler.Instance.hasDoneLastStep = false;
            CompleteStepsHandler.Instance.cancelButton.SetActive(true);
            CompleteStepsHandler.Instance.strikethroughPublic.SetActive(!ShapeManager.Instance.GetDesign().isShared);
            CompleteStepsHandler.Instance.tutorial = false;
            CompleteStepsHandler.Instance.SetShieldVisibility(false);
            CompleteStepsHandler.Instance.completeMasterPanel.SetActive(true);
        }
        else
        {
            // Competition panels prefill the email field with the signed-in user's email.
            emailInput.value = SocialManager.Instance.m_sEmail;

            // In the UAE regions the email field is greyed out and its collider is disabled, so
            // the prefilled value cannot be tapped or edited.
            if (SocialManager.Instance.activeRegion == EnuRegion.UAE || SocialManager.Instance.activeRegion == EnuRegion.UAEStaging)
            {
                emailInput.defaultColor = ReferenceManagerSplash.Instance.colourMidGrey;
                emailInput.activeTextColor = ReferenceManagerSplash.Instance.colourMidGrey;
                emailInput.GetComponent<BoxCollider>().enabled = false;
            }
        }

        CompleteStepsHandler.Instance.ResetToStandardPanel(showChallengeGalleryAfterSave, false);

        // With no snapshot, the logo is loaded from streaming assets. On low-memory devices an
        // existing file is read as raw compressed texture data. Otherwise it is decoded as an
        // image with LoadImage.
        if (texture == null) // If we had no texture then load the logo from file
        {
            System.IO.FileInfo imageFile;

            bool useSmallThumbnail = false;

            if (PerfManager.Instance.IsLowMemoryDevice())
            {
                imageFile = new System.IO.FileInfo(Application.streamingAssetsPath + "/MAK_Logo.png");

                if (imageFile != null)
                {
                    if (imageFile.Exists)
                    {
                        useSmallThumbnail = true;
                    }
                }
            }
            else
            {
                imageFile = new System.IO.FileInfo(Application.streamingAssetsPath + "/MAK_Logo.png");
            }

            // The whole file is read into one buffer. FileInfo.OpenRead throws if the file does
            // not exist, since the Exists check only affects the low-memory choice.
            System.IO.FileStream stream = imageFile.OpenRead();
            byte[] data = new byte[imageFile.Length];
            stream.Read(data, 0, (int)imageFile.Length);
            stream.Close();

            if (useSmallThumbnail)
            {
                // PVRTC RGB 4-bit stores 4 bits per pixel, so 512×512 needs 512*512/2 = 131072
                // bytes. A file of any other length leaves texture null.
                if (data.Length == 512 * 512 / 2)
                {
                    texture = new Texture2D(
                        512,
                        512,
                        TextureFormat.PVRTC_RGB4,
                        false,
                        true);
                    texture.LoadRawTextureData(data);
                    texture.Apply();
                }
                else
                {
                    Debug.Log("Incorrect size of pvr data");
                }
            }
            else
            {
                // load the data into a Texture 2D
                texture = new Texture2D(4, 4, TextureFormat.RGB24, false);
            }

            // On the PVRTC path, a size mismatch leaves texture null, which is treated as invalid.
            // LoadImage resizes the 4x4 placeholder. A result of 8 pixels or less on either
            // side is treated as invalid.
            if (texture == null || (!useSmallThumbnail && !texture.LoadImage(data)) || texture.width <= 8 || texture.height <= 8)
            {
                texture = null;
                Debug.Log("File " + imageFile.Name + " is not a valid texture.");
            }
            else
            {
                // The texture name records the decoded size, for example "Full res: MAK_Logo.png
                // 512x512".
                texture.name = "Full res: MAK_Logo.png " + texture.width + "x" + texture.height;
            }
        }

        // The texture may still be null after a failed logo load, and it is assigned anyway.
        polaroidUITexture.mainTexture = texture;
        // The overlay starts at the configured colour every time the panel opens, then
        // FadeOutPolaroidOverlay takes its alpha down to zero.
        polaroidOverlaySprite.color = ReferenceManagerStart.Instance.polaroidOverlayColour;

        polaroidOverlaySprite.gameObject.SetActive(true);
        polaroidUITexture.gameObject.SetActive(true);

        // An empty author name hides the label. Otherwise the localized prefix and the name are
        // joined in language order. With prefix "P" and name "Ana", the label reads "P Ana", or
        // "Ana P" when the current language is Arabic.
        if (authorName != "")
        {
            polaroidAuthorLabel.gameObject.SetActive(true);
            var authorWith = LanguageManager.Instance.GetTextValue("DetailsPanel1");
            if (ArabicFixer.IsCurrentLanguageArabic)
            {
                polaroidAuthorLabel.text = $"{authorName} {authorWith}";
            }
            else
            {
                polaroidAuthorLabel.text = $"{authorWith} {authorName}";
            }
        }
        else
        {
            polaroidAuthorLabel.gameObject.SetActive(false);
        }

        rootPanel.SetActive(true);

        // The age placeholder is written only once per panel instance, so a later open keeps the
        // age group the user already picked.
        if (panelType == PanelType.competition && _defaultAgeGroupValue == string.Empty)
        {
            ageRangePopup.value =
                LanguageManager.Instance.GetTextValue("CompChooseAgeGroup");
            _defaultAgeGroupValue = ageRangePopup.value;
        }

        // The fade is started after the panel is active, because the coroutine ends at once if the
        // overlay object is inactive.
        StartCoroutine(FadeOutPolaroidOverlay());
    }

    #endregion

    #region Rate Challenge

    /// <summary>
    /// Runs only for custom challenges. Stars are preloaded from the user's stored rating, where -1
    /// means never rated. For example, myRating 3 lights stars 0, 1 and 2.
    /// </summary>
    private void ShowRateChallengePanel()
    {
        Challenge currentChallenge = ChallengeManager.Instance.activeChallenge;

        if (currentChallenge == null ||
            currentChallenge.challengeType != Challenge.ChallengeType.custom)
        {
            return;
        }

        if (currentChallenge.myRating != -1)
        {
            //go round and turn on the first range stars and turn off the remaining ones
            for (int i = 0; i < rateChallengeStars.Length; i++)
            {
                rateChallengeStars[i].gameObject.SetActive(i < currentChallenge.myRating);
            }
        }
        else
        {
            //turn all stars off
            for (int j = 0; j < rateChallengeStars.Length; j++)
            {
                rateChallengeStars[j].gameObject.SetActive(false);
            }
        }

        // Cleared so that closing the panel without pressing a star sends no rating.
        _ratedChallenge = false;
        MaskedMakers.Instance.HideMaskedMakersOnCompleteScreen();

        // Hides the polaroid and bottom panel behind the rating panel. CancelRateChallenge
        // restores both.
        CompleteStepsHandler.Instance.standardBottomPanel.SetActive(false);
        CompleteStepsHandler.Instance.polaroidPanel.SetActive(false);

        rateChallengePanel.SetActive(true);
    }

    public void CancelRateChallenge()
    {
        MaskedMakers.Instance.ShowMaskedMakersOnCompleteScreen();

        rateChallengePanel.SetActive(false);
        CompleteStepsHandler.Instance.polaroidPanel.SetActive(true);
        CompleteStepsHandler.Instance.standardBottomPanel.SetActive(true);
    }

    /// <summary>
    /// The star's GameObject name must parse as an int equal to its star count, or int.Parse
    /// throws. The same name picks the sound variation, for example "RateStar3".
    /// </summary>
    public void RateStarPressed(GameObject star)
    {
        MasterAudio.PlaySoundAndForget("RateStar", 1.0f, null, 0.0f, "RateStar" + star.name);
        RateChallenge(ChallengeManager.Instance.activeChallenge,
                      int.Parse(star.name));
    }

    /// <summary>
    /// Lights the first `stars` stars. For example, 2 activates indices 0 and 1 and hides the rest.
    /// </summary>
    public void RateChallenge(Challenge challenge, int stars)
    {
        // the user just rated the challenge
        for (int i = 0; i < rateChallengeStars.Length; i++)
        {
            rateChallengeStars[i].gameObject.SetActive(i < stars);
        }
        _ratedChallenge = true;
    }

    /// <summary>
    /// Returns the index of the first inactive star, which equals the number of leading active
    /// stars. For example, stars 0–2 active and 3 inactive gives 3. If none is inactive, it returns
    /// 5.
    /// </summary>
    private int GetRatingFromPanel()
    {
        for (int i = 0; i < rateChallengeStars.Length; i++)
        {
            if (!rateChallengeStars[i].gameObject.activeSelf)
            {
                return i; //active from 1 to i
            }
        }
        return 5;
    }

    /// <summary>
    /// Applies a changed rating to the challenge's running totals and sends it to the server. It
    /// then marks the challenge completed if it was not already, and always finishes through
    /// EndCompleteDesignProcess.
    /// </summary>
    public void CloseChallengeRating()
    {
        Challenge currentChallenge = ChallengeManager.Instance.activeChallenge;

        if (_ratedChallenge)
        {
            int rating = GetRatingFromPanel();
            // Re-selecting the stored rating changes nothing and sends nothing.
            if (rating != currentChallenge.myRating)
            {
                if (currentChallenge.myRating == -1)
                {
                    //this is the first time we have rated this challenge
                    currentChallenge.rateCount++;
                    currentChallenge.rateSum += rating;
                }
                else
                {
                    // A re-rating swaps the old value for the new one in the sum and keeps the
                    // count. Example: rateSum 20, myRating 2, new rating 4 gives rateSum 22.
                    currentChallenge.rateSum -= currentChallenge.myRating;
                    currentChallenge.rateSum += rating;
                }
                currentChallenge.myRating = rating;
                //send the info to the server
                SocialManager.Instance.RateChallenge(currentChallenge.id,
                                            rating,
                                            HandleSocialEvents.Instance.gameObject);
            }
        }

        // Only the first finish of a challenge counts as a completion. The local completes counter
        // and the browser's selected entry are updated to match.
        if (currentChallenge.Status != "complete")
        {
            //continue with the rest of the dialog
            ChallengeManager.Instance.CompleteActiveChallenge();
            currentChallenge.completes++;
            ChallengeBrowser.Instance.UpdateSelectedChallenge();
        }

        rateChallengePanel.SetActive(false);
        EndCompleteDesignProcess();
    }

    #endregion

    #region Fade Out

    /// <summary>
    /// Lowers the overlay alpha by deltaTime/0.8 each frame, so a full fade from alpha 1 takes
    /// about 0.8 s whatever the frame rate. The last step clamps to zero so the loop ends. Example:
    /// alpha 0.01 with a step of 0.02 becomes 0.
    /// </summary>
    private IEnumerator FadeOutPolaroidOverlay()
    {
        if (!polaroidOverlaySprite.gameObject.activeSelf)
        {
            yield break;
        }

        while (polaroidOverlaySprite.color.a > 0)
        {
            Color newColour = polaroidOverlaySprite.color;

            float val = Time.deltaTime / 0.8f;
            if (newColour.a > val)
            {
                newColour.a -= val;
            }
            else
            {
                newColour.a = 0;
            }

            polaroidOverlaySprite.color = newColour;
            yield return null;
        }
    }

    #endregion

    #region End Process

    public void FinishButtonPressed()
    {
        // Custom challenges go through the rating panel first; CloseChallengeRating later calls
        // EndCompleteDesignProcess.
        if ((ChallengeManager.Instance.activeChallenge != null) &&
            (ChallengeManager.Instance.activeChallenge.challengeType == Challenge.ChallengeType.custom))
        {
            ShowRateChallengePanel();
        }
        else
        {
            EndCompleteDesignProcess();
        }
    }

    /// <summary>
    /// Ends the complete flow: validates competition entries, saves text edits, closes the panel,
    /// then opens the challenge gallery or leaves the editor. If a video capture is running, this
    /// call only stops the recording and returns, and the design flow continues on a later call.
    /// </summary>
    public void EndCompleteDesignProcess(bool skipGallery = false, bool viewMoreChallengeDesigns = false)
    {
        if (ReferenceManagerSplash.Instance.movieBase.GetComponent<CaptureBase>().IsCapturing())
        {
            ReferenceManagerSplash.Instance.movieBase.GetComponent<CaptureBase>().StopCapture(save: false);
            ReferenceManagerSplash.Instance.micInput.enabled = false;
            ShapeManager.Instance.showLogo = false;

            AnalyticsManager.Instance.LogEvent("Video:Recorder:StopBefore1Min", -1);
            // Stopping the countdown coroutine prevents its 60-second branch from logging a full
            // minute or stopping the capture a second time.
            StopCoroutine(videoCaptureCoroutine);
            StartCoroutine(VideoRecordingEnded());

            return;
        }

        ResetAfterVideoRecording();
        if (panelType == PanelType.avatar)
        {
            // The first-ever finish is flagged and saved locally, and awards points only when
            // online. The saved flag keeps this from running again.
            if (!SocialManager.Instance.userHasUsedFinishProcess)
            {
                SocialManager.Instance.userHasUsedFinishProcess = true;

                SocialManager.Instance.localUserInfo.hasUsedFinishProcess = true;
                SocialManager.Instance.localUserInfo.Save();
                if (SocialManager.Instance.m_bIsConnectedToInternet)
                {
                    SocialManager.Instance.AwardPoints("used_finish_process", null);
                }
            }
        }

        // If finish is pressed during the countdown, destroying the countdown object makes
        // StartCountdown's null check fail, so no capture starts after the panel closes.
        if (ReferenceManagerStart.Instance.toonCountdownObject != null)
        {
            Destroy(ReferenceManagerStart.Instance.toonCountdownObject);
        }

        if (panelType == PanelType.avatar)
        {
            CompleteStepsHandler.Instance.completeMasterPanel.SetActive(false);
            CompleteStepsHandler.Instance.CurrentCompleteStep = 1;
            CompleteStepsHandler.Instance.tutorial = false;
        }

        //Competition specific validation
        else if (panelType == PanelType.competition)
        {
            // A failed competition check returns before anything is closed or saved, so the panel
            // stays open with the error shown.
            if (!SubmitCompetitionEntry())
            {
                return;
            }
        }

        authorRenderer.sharedMaterial.mainTexture = null;
        authorRenderer.sharedMaterial.SetTexture("_EmissionMap", null);

        //     if showChallengeGallery var is true and they are published challenges to display
        //     then don't close Edit panel, just hide it, and when challenge browser is closed
        //     then bring it back and then save to improve speed that user has to wait
        bool showChallengeGallery = !skipGallery &&
                                    ChallengeManager.Instance.activeChallenge != null &&
                                    SocialManager.Instance.m_bIsConnectedToInternet &&
                                   !ReferenceEquals(ChallengeManager.Instance.activeChallenge,
                                           Onboarding.Instance.dummyCurriculumChallenge);

        // The gallery needs skipGallery false, an active challenge other than the onboarding dummy
        // curriculum challenge (compared by reference), and a connection. Close then keeps inUse
        // true.
        Close(false, showChallengeGallery);

        ChallengeManager.Instance.ClearMeshReward();

        DesignInfo designInfo = ShapeManager.Instance.GetDesign();

        // The inputs are trimmed. For Arabic text the stored textBeforeFixes replaces the reshaped
        // display form, and it is used untrimmed.
        string title = titleInput.value.Trim();
        if (ArabicFixer.HasArabicCharacters(title) && titleInput.GetComponent<SL_NGUIInput>())
        {
            title = titleInput.GetComponent<SL_NGUIInput>().textBeforeFixes;
        }

        string description = descriptionInput.value.Trim();
        if (ArabicFixer.HasArabicCharacters(description) && descriptionInput.GetComponent<SL_NGUIInput>())
        {
            description = descriptionInput.GetComponent<SL_NGUIInput>().textBeforeFixes;
        }
        if (designInfo != null)
        {
            // Saves only when title or description changed. Syncing lastChangeSaveTime to
            // lastChange makes CompleteReadyForSnapshot treat the design as saved on the next
            // open.
            if (title != designInfo.title || designInfo.description != description)
            {
                designInfo.title = title;
                designInfo.description = description;
                designInfo.modificationDate = DateTime.Now;
                ShapeManager.Instance.lastChangeSaveTime = designInfo.lastChange;
                HandleSocialEvents.Instance.SaveChanges(designInfo);
            }
        }

        if (showChallengeGallery)
        {
            ChallengeManager.Instance.ShowChallengeGallery();
        }
        else
        {
            ShapeManager.Instance.ShowHideEditorSlidePanel(true);

            // The first created design is flagged once and saved locally. The server is told only
            // when online.
            if (!SocialManager.Instance.userHasCreatedFirstDesign)
            {
                SocialManager.Instance.userHasCreatedFirstDesign = true;
                SocialManager.Instance.localUserInfo.hasCreatedFirstDesign = true;
                SocialManager.Instance.localUserInfo.Save();
                if (SocialManager.Instance.m_bIsConnectedToInternet)
                {
                    SocialManager.Instance.UserCreatedFirstDesign();
                }
            }

            // Of these positional flags, only viewMoreChallengeDesigns varies between calls.
            DesignManager.Instance.LeaveEditor(
                    false,
                    viewMoreChallengeDesigns,
                    false,
                    false,
                    null,
                    false,
                    true,
                    false);
        }
    }

    /// <summary>
    /// Checks title, description, email, age group and agreement in that order, and reports only
    /// the first failure. Email is required only when the user's code ID is 0. On success while
    /// online it sends the submission and returns true. Offline it shows a connection popup and
    /// returns false.
    /// </summary>
    private bool SubmitCompetitionEntry()
    {
        bool error = false;
        GameObject errorObject = null;
        string errorMessageKey = string.Empty;

        bool emailValid = System.Text.RegularExpressions.Regex.IsMatch(emailInput.value.Trim(),
                CyneRa.Utilities.InputValidation.emailValidationRegex,
                                                         System.Text.RegularExpressions.RegexOptions.IgnoreCase);

        // A missing title is an error only when both the design's stored title and the input are
        // empty.
        if (ShapeManager.Instance.GetDesign().title.Trim() == string.Empty &&
            titleInput.value.Trim() == string.Empty)
        {
            if (titleInput.value.Trim() != string.Empty)
            {
                DesignInfo designInfo = ShapeManager.Instance.GetDesign();
                designInfo.title = titleInput.value.Trim();
                designInfo.modificationDate = DateTime.Now;
                ShapeManager.Instance.lastChangeSaveTime = designInfo.lastChange;
                HandleSocialEvents.Instance.SaveChanges(designInfo);
            }
            else
            {
                error = true;
                errorObject = missingTitleError;
                errorMessageKey = "MissingTitle";
            }
        }
        else if (descriptionInput.value.Trim() == "")
        {
            error = true;
            errorObject = this.missingDescriptionError;
            errorMessageKey = "MissingDescription";
        }
        else if (!emailValid && UserSettings.Instance.GetCodeID() == 0)
        {
            error = true;
            errorObject = this.missingEmailError;
            errorMessageKey = "InvalidEmail";
        }
        else if (ageRangePopup.value == _defaultAgeGroupValue)
        {
            error = true;
            errorObject = this.ageGroupError;
            errorMessageKey = "MissingAgeGroup";
        }
        else if (!agreementToggle.value)
        {
            error = true;
            errorObject = this.notAgreedError;
            errorMessageKey = "NotAgreed";
        }
        if (!error)
        {
            if (SocialManager.Instance.m_bIsConnectedToInternet)
            {
                // This is an empty string when the user has no earlier submission. A non-empty ID
                // marks the call as an update and is passed to SubmitDesignToCompetition.
                string oldDesignID = Competition.Instance.currentCompetitionDetails != null &&
                                     Competition.Instance.currentCompetitionDetails.userSubmission != null
                                         ? Competition.Instance.currentCompetitionDetails.userSubmission.design_id
                                         : "";

                if (oldDesignID != string.Empty)
                {
                    AnalyticsManager.Instance.LogEvent("Competition:Entry:Updated", -1);
                }

                DesignInfo designInfo = ShapeManager.Instance.GetDesign();

                // Unlike EndCompleteDesignProcess, this description is not trimmed before it is
                // sent.
                string description = descriptionInput.value;
                if (ArabicFixer.HasArabicCharacters(description) && descriptionInput.GetComponent<SL_NGUIInput>())
                {
                    description = descriptionInput.GetComponent<SL_NGUIInput>().textBeforeFixes;
                }

                SocialManager.Instance.SubmitDesignToCompetition(
                    Competition.Instance.currentCompetitionDetails.id,
                    designInfo.globalUID,
                    description,
                    ageRangePopup.value,
                    false,
                    Competition.Instance.gameObject,
                    oldDesignID);
                DesignManager.Instance.ShowLoadingIndicator(false);
                Competition.Instance.justSubmitEntry = true;
                TODOList.Instance.DidTask(TODOList.Objective.EnterCompetition);
            }
            else if (!SocialManager.IsConnectedToInternet)
            {
                var lm = LanguageManager.Instance;
                // Alert user that they are not connected to the internet so cannot submit the competition
                // entry.  This alert is checked in the competition process otherwise all it would do would
                // let the user complete the design but then start asking for information which couldn't be
                // sent to the server.
                PopupManager.Instance.ShowInfoPopup(lm.GetTextValue("PopupTitle17"),
                                                    lm.GetTextValue("ConnectionError"),
                                                    lm.GetTextValue("ButtonOk"));
                return false;
            }
        }
        if (error)
        {
            // Give an error and reset the error message colours back to take effect again.
            speechBubble.SaySomething(errorMessageKey);
            // The TweenColor restarts from its beginning, so pressing finish again with the same
            // error flashes the message again.
            errorObject.GetComponent<TweenColor>().ResetToBeginning();
            errorObject.GetComponent<TweenColor>().PlayForward();
            return false;
        }
        return true;
    }

    #endregion

    #region Record Video
    /// <summary>
    /// Called by name from the yes/no popup raised in StartRecordingVideo. It acts only when the
    /// user confirmed, opening the codec download page in the browser and confirming with a popup.
    /// </summary>
    public void OpenCodecLink(bool bConfirmed)
    {
        if (bConfirmed)
        {
            Application.OpenURL("https://sourceforge.net/projects/x264vfw/");
            PopupManager.Instance.ShowInfoPopup(
                LanguageManager.Instance.GetTextValue("PopupTitleLinkOpened"),
                LanguageManager.Instance.GetTextValue("PopupContentLinkOpened"),
                LanguageManager.Instance.GetTextValue("ButtonOk"));
        }
    }

    /// <summary>
    /// Recording needs either Media Foundation H.264 or a chosen codec, where index -1 means none.
    /// Without either, it asks the user about the codec download and returns without recording.
    /// </summary>
    public void StartRecordingVideo()
    {
        if (!ReferenceManagerSplash.Instance.movieBase.GetComponent<CaptureBase>()._useMediaFoundationH264 &&
            ReferenceManagerSplash.Instance.movieBase.GetComponent<CaptureBase>()._codecIndex == -1)
        {
            PopupManager.Instance.ShowYesNoPopup(
                LanguageManager.Instance.GetTextValue("DialogTitleVideoRecording"),
                LanguageManager.Instance.GetTextValue("DialogContentVideoRecording"),
                LanguageManager.Instance.GetTextValue("ButtonYes"),
                LanguageManager.Instance.GetTextValue("ButtonNo"),
                gameObject,
                "OpenCodecLink",
                PopupType.message);
            return;
        }

        LoginManager.Instance.backButton.gameObject.SetActive(false);

        ChallengeManager.Instance.ClearMeshReward(); // Hide reward panel on screenshot if showing
        CompleteStepsHandler.Instance.ClearForRecord();

        // If a previous recording is showing in the movie panel, the panel is closed and that
        // clip's file is deleted before the new capture starts.
        if (HelpManager.Instance.currentMoviePanel.transform.parent.gameObject.activeSelf)
        {
            HelpManager.Instance.CloseMoviePanel();
            if (System.IO.File.Exists(HelpManager.Instance._currentMovie.path))
            {
                System.IO.File.Delete(HelpManager.Instance._currentMovie.path);
            }
        }

        CompleteStepsHandler.Instance.deleteVideoWarningObject.SetActive(false);

        AnalyticsManager.Instance.LogEvent("Video:Recorder:Start", -1);

        StartRotateEditorShapesCamera();

        // The handle is kept so EndCompleteDesignProcess can stop the coroutine if finish is
        // pressed mid-recording.
        videoCaptureCoroutine = StartCoroutine(StartCountdown());
    }

    /// <summary>
    /// Turns on the logo and awards points when online, then waits 1 s. It stops early if the
    /// editor has closed. Otherwise it plays the countdown particles, starts the capture and a 0.1
    /// s progress tick, and after 60 s stops the capture itself if it is still running.
    /// </summary>
    public IEnumerator StartCountdown()
    {
        ShapeManager.Instance.showLogo = true;

        if (SocialManager.Instance.m_bIsConnectedToInternet)
        {
            SocialManager.Instance.AwardPoints("record_video_started", null);
        }

        yield return new WaitForSeconds(1);
        if (!ShapeManager.Instance.isEditorEnabled)
        {
            yield break;
        }
        
        ReferenceManagerStart.Instance.toonCountdownObject = Instantiate(ReferenceManagerStart.Instance.toonCountdownPrefab, ReferenceManagerStart.Instance.toonCountdownParent);
        ParticleSystem toonCountdownParticles = ReferenceManagerStart.Instance.toonCountdownObject.GetComponent<ParticleSystem>();
        // Waits for the particle system's start delay, sampled at time 0, plus its duration, so
        // capture begins as the countdown animation ends.
        yield return new WaitForSeconds(toonCountdownParticles.main.startDelay.Evaluate(0) + toonCountdownParticles.main.duration);

        micSensitivitySlider.value = 0;
        recordingTimeSlider.value = 0;
        // The countdown object is null or destroyed when finish was pressed during the countdown.
        // The editor flag covers leaving the editor. Either case skips the capture.
        if (ReferenceManagerStart.Instance.toonCountdownObject != null && ShapeManager.Instance.isEditorEnabled)
        {
            Destroy(ReferenceManagerStart.Instance.toonCountdownObject);
            CompleteStepsHandler.Instance.StartRecording();

            CaptureBase movieBase = ReferenceManagerSplash.Instance.movieBase.GetComponent<CaptureBase>();
            movieBase.StartCapture();
            // Each 0.1 s tick adds 0.1/60 to the slider, so it reaches 1 after 600 ticks, matching
            // the 60-second limit.
            InvokeRepeating("IncreaseElapsedRecordingTime", 0, 0.10f);

            yield return new WaitForSeconds(60);

            AnalyticsManager.Instance.LogEvent("Video:Recorder:RecordedFullMinute", -1);
            if (movieBase.IsCapturing())
            {
                movieBase.StopCapture(save: false);
                ReferenceManagerSplash.Instance.micInput.enabled = false;
                ShapeManager.Instance.showLogo = false;
                StartCoroutine(VideoRecordingEnded());
            }
        }
    }

    /// <summary>
    /// Stops the progress tick and camera orbit, then waits 1 s. It then builds a clip from the
    /// capture's last file path, plays it, and marks the last step done.
    /// </summary>
    private IEnumerator VideoRecordingEnded()
    {
        CancelInvoke("IncreaseElapsedRecordingTime");
        micSensitivitySlider.value = 0;
        StopRotatingEditorShapesCamera();

        CompleteStepsHandler.Instance.FinishRecording();
        yield return new WaitForSeconds(1);

        ShortVideo shortVid = CreateShortVideoFromLastCapture();
        HelpManager.Instance.StartPlayVideo(shortVid);

        CompleteStepsHandler.Instance.hasDoneLastStep = true;

        ResetAfterVideoRecording();
    }

    private void ResetAfterVideoRecording()
    {
        // Restores the state changed for recording: the logo overlay goes off and the back button
        // comes back.
        ShapeManager.Instance.showLogo = false;
        LoginManager.Instance.backButton.gameObject.SetActive(true);
    }

    private void IncreaseElapsedRecordingTime()
    {
        recordingTimeSlider.value += 0.10f / 60.00f;
    }

    public ShortVideo CreateShortVideoFromLastCapture()
    {
        // The clip is described entirely by the capture's last file path: its name becomes the
        // title, and it is marked as a local recorded file.
        string capturePath = ReferenceManagerSplash.Instance.movieBase.GetComponent<CaptureBase>().LastFilePath;
        string title = System.IO.Path.GetFileNameWithoutExtension(capturePath);
        string extension = System.IO.Path.GetExtension(capturePath);
        Debug.Log(title + "." + extension);

        ShortVideo shortVid = new ShortVideo();
        shortVid.localFile = true;
        shortVid.title = title;
        shortVid.extension = extension;
        shortVid.path = capturePath;
        shortVid.videoType = EnuVideoType.Recorded;

        return shortVid;
    }

    public void SaveCapturedVideoToDisk()
    {
        // The coroutine runs on MakerAssets' behaviour, so its lifetime follows that object rather
        // than this panel.
        MakerAssets.Instance.StartCoroutine(DoSaveVideo());
    }

    public IEnumerator DoSaveVideo()
    {
        CompleteStepsHandler.Instance.deleteVideoWarningObject.SetActive(false);
        // Waits for the file input flow to finish before resetting the panel.
        yield return MakerAssets.Instance.StartCoroutine(MakerAssets.Instance.ShowFileInput(FileInputType.MovieCapture));

        CompleteStepsHandler.Instance.ResetToStandardPanel(false, true);

        // When the editor was opened only to record a video, the load reason is reset and the
        // editor is left after saving, pressing OK or deleting.
        if (DesignManager.Instance.designLoadReason == DesignManager.DesignLoadReason.recordVideo)
        {
            DesignManager.Instance.designLoadReason = DesignManager.DesignLoadReason.normal;
            DesignManager.Instance.LeaveEditor();
        }

        if (SocialManager.Instance.m_bIsConnectedToInternet)
        {
            SocialManager.Instance.AwardPoints("recorded_video", null);
        }

        AnalyticsManager.Instance.LogEvent("Video:Recorder:Saved", -1);
    }

    public void PressedOKAfterSave()
    {
        CompleteStepsHandler.Instance.ResetToStandardPanel(false, true);

        if (DesignManager.Instance.designLoadReason == DesignManager.DesignLoadReason.recordVideo)
        {
            DesignManager.Instance.designLoadReason = DesignManager.DesignLoadReason.normal;
            DesignManager.Instance.LeaveEditor();
        }
    }

    public void DeleteCapturedVideoConfirmation()
    {
        StartCoroutine(DeleteCapturedVideo());
    }

    public IEnumerator DeleteCapturedVideo()
    {
        // The player is closed first so it releases the file.
        HelpManager.Instance.avProMovieForCaptures.CloseVideo();

        bool deleted = false;
        // File.Delete is retried once per frame, with exceptions swallowed, until it succeeds. The
        // coroutine does not continue past this loop before then.
        while (!deleted)
        {
            try
            {
                System.IO.File.Delete(HelpManager.Instance._currentMovie.path);
                deleted = true;
            }
            catch
            {
            }
            if (!deleted)
            {
                yield return null;
            }
        }
        CompleteStepsHandler.Instance.ResetToStandardPanel(false, true);

        AnalyticsManager.Instance.LogEvent("Video:Recorder:Deleted", -1);

        if (DesignManager.Instance.designLoadReason == DesignManager.DesignLoadReason.recordVideo)
        {
            DesignManager.Instance.designLoadReason = DesignManager.DesignLoadReason.normal;
            DesignManager.Instance.LeaveEditor();
        }
    }

    private void StartRotateEditorShapesCamera()
    {
        // Orbits the editor camera continuously during recording. Close and VideoRecordingEnded
        // both stop it through StopRotatingEditorShapesCamera.
        ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<CameraOrbit>().
                ActivateConstantRotation(0.0f);
    }

    private void StopRotatingEditorShapesCamera()
    {
        ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<CameraOrbit>().StopConstantRotation();
    }

    #endregion

}
