/*
 * Completes the move into the design editor once loading reports ready, and holds the palette,
 * matcap and colour handlers that the editor uses afterwards. FinishGoingToEditor reads shared
 * state to choose cameras, tabs, tools, popups and purchase controls, then resets the session
 * counters. That state includes ownerOfCurrentDesign, designLoadReason, currentModule,
 * selectedDesign, the active challenge and the active game. HideColourPicker uses
 * ShouldPaletteButtonsBeActive to restore the palette row, and both ChangeColour and
 * AcceptColourPicker can end in HideColourPicker. GetNewestUnfinishedDesign and
 * GetOwnedDesignsMatchingSearch only read ownedDesigns.
 */
using UnityEngine;
using SmartLocalization;
using System;
using System.Collections.Generic;
using DarkTonic.MasterAudio;
using DataModel;
using Random = UnityEngine.Random;
using ICSharpCode.SharpZipLib.Zip;
using Firebase.Auth;
using ArabicSupport;
using QRCoder;

public partial class DesignManager : MonoBehaviour {

	/// <summary>
	/// All editor setup sits inside the isReady branch, so a call with false only logs and changes
	/// no state.
	/// </summary>
	public void FinishGoingToEditor(bool isReady)
	{
		Debug.Log ("FinishGoingToEditor. Isready: " + isReady);
		if(isReady)
		{
			AnalyticsManager.Instance.LogScreen("editor");

			TurnOnEditorLights();

			// The camera cube is shown only to the owner of a design loaded for normal editing
			// that is not a HeroLook. In a competition the selected design must also be editable,
			// and a missing controller skips the whole check.
			if(ReferenceManagerSplash.Instance.cameraCubeController != null && ownerOfCurrentDesign)
			{
				if(currentModule != EnuDesignType.Competition || Competition.Instance.CanEditSelectedDesign())
				{
					if(ShapeManager.Instance.GetDesign() != null && ShapeManager.Instance.GetDesign().designType != EnuDesignType.HeroLook && designLoadReason == DesignLoadReason.normal)
						ReferenceManagerSplash.Instance.cameraCubeController.SetActive(true);
				}
			}
			
			if(ShapeManager.Instance.menuControl != null)
				ShapeManager.Instance.menuControl.CloseInstant();

			// Falls back to currentModule when no design is loaded, so later branches still pick a
			// layout. For example, with no design in the Hero module this yields Hero, and the
			// cube anchor's x becomes -375 instead of -300.
			EnuDesignType designType = ShapeManager.Instance.GetDesign() != null ? ShapeManager.Instance.GetDesign().designType : currentModule;

			if(designType == EnuDesignType.HeroRightHand && HeroEditor.Instance.selectedSlot == MeshType.head_acc)
				HeroEditor.Instance.FlipDesignForLeftHand();

			ReferenceManagerSplash.Instance.cameraCubeAnchor.localPosition = new Vector3((designType == EnuDesignType.Hero ? -375 : -300), ReferenceManagerSplash.Instance.cameraCubeAnchor.localPosition.y, ReferenceManagerSplash.Instance.cameraCubeAnchor.localPosition.z);
			
			bool showPopupTutorial = false;
			// The watch-video button appears only when there is an active challenge with a
			// non-null, non-empty url.
			ReferenceManagerStart.Instance.watchChallengeVideoEditorButton.SetActive(ChallengeManager.Instance.activeChallenge != null && ChallengeManager.Instance.activeChallenge.url != null && ChallengeManager.Instance.activeChallenge.url != string.Empty);
			if(ChallengeManager.Instance.activeChallenge != null)
			{
				string titleText = ChallengeManager.Instance.activeChallenge.title;
				// Prefers the description and turns stored backslash-n pairs into real line
				// breaks; an empty or null description falls back to the subtitle.
				string descText = !string.IsNullOrEmpty(ChallengeManager.Instance.activeChallenge.description) ? ChallengeManager.Instance.activeChallenge.description.Replace("\\n", "\n") : ChallengeManager.Instance.activeChallenge.subtitle;

				// For Arabic, the raw strings are kept in textBeforeFixes before shaping, then
				// wrapped to each label's width and font and right-aligned. hasBeenArabic records
				// that alignment was overridden, so the else branch restores the saved alignments
				// once after the language changes away.
				if (ArabicFixer.IsCurrentLanguageArabic) {
					hasBeenArabic = true;
					var title = ReferenceManagerStart.Instance.challengeTitleLabel;
					var desc = ReferenceManagerStart.Instance.challengeDescriptionLabel;

					title.textBeforeFixes = titleText;
					desc.textBeforeFixes = descText;

					titleText = ArabicFixer.Fix (titleText, true);
					descText = ArabicFixer.Fix (descText, true);

					titleText = ArabicFixer.GetCorrectMultiLineText (titleText, title.width, title.bitmapFont,title.ArabicFontSize);
					descText = ArabicFixer.GetCorrectMultiLineText (descText, desc.width, desc.bitmapFont,desc.ArabicFontSize);

					ReferenceManagerStart.Instance.challengeTitleLabel.alignment = NGUIText.Alignment.Right;
					ReferenceManagerStart.Instance.challengeDescriptionLabel.alignment = NGUIText.Alignment.Right;
				} else if (hasBeenArabic) {
					hasBeenArabic = false;

					ReferenceManagerStart.Instance.challengeTitleLabel.alignment = originalTitleAlignment;
					ReferenceManagerStart.Instance.challengeDescriptionLabel.alignment = originaleDescriptionAlignment;
				}

				ReferenceManagerStart.Instance.challengeTitleLabel.text = titleText;
				ReferenceManagerStart.Instance.challengeDescriptionLabel.text = descText;

				Debug.Log("  Challenge: " + ChallengeManager.Instance.activeChallenge.Status +", " + ChallengeManager.Instance.activeChallenge.challengeType);
				// The mark button needs all three conditions: a curriculum challenge, the
				// "waiting" status and an active local assessment.
				ReferenceManagerStart.Instance.challengeMarkButton.SetActive(ChallengeManager.Instance.activeChallenge.challengeType == Challenge.ChallengeType.curriculum && ChallengeManager.Instance.activeChallenge.Status == "waiting" && LocalAssessmentManager.Instance.LocalAssessmentActive());
				
				ChallengeManager.Instance.pressFinishWhenDonePrompt.SetActive(Onboarding.Instance.ShouldShowFinishPrompt());
				// An autoPass challenge on an empty design gets an intro popup. showPopupTutorial
				// then keeps the challenge tab from being forced further down.
				if (ChallengeManager.Instance.activeChallenge.challengeType == Challenge.ChallengeType.autoPass && DesignIsEmpty(ShapeManager.Instance.GetDesign()))
				{
					PopupManager.Instance.ShowInfoPopup(ReferenceManagerStart.Instance.challengeTitleLabel.text, ReferenceManagerStart.Instance.challengeDescriptionLabel.text + "\n\n" + LanguageManager.Instance.GetTextValue ("ChallengePostIntro"), LanguageManager.Instance.GetTextValue ("ChallengeGetStarted"));
					showPopupTutorial = true;
				}
				// Fading back in clears fadedOutMission only for custom and daily challenges; for
				// other types the flag stays set.
				if (ChallengeManager.Instance.fadedOutMission)
				{
					if (ChallengeManager.Instance.activeChallenge.challengeType == Challenge.ChallengeType.custom || ChallengeManager.Instance.activeChallenge.challengeType == Challenge.ChallengeType.daily)
					{
						MasterAudio.PlaySoundAndForget("SlideIn");
						CameraFader.Instance.FadeBackIn(0.5f);
						ChallengeManager.Instance.fadedOutMission = false;
					}
				}
			}
			// The tutorial lookup uses the English title, so it does not depend on the localized
			// title shown above.
			bool isGoingToTutorial = ChallengeManager.Instance.activeChallenge != null && PopupTutorials.Instance.PopupTutorialExists(ChallengeManager.Instance.activeChallenge.englishTitle);

			// The threshold is 15 * 1024 * 1024 = 15,728,640. Gallery items and the game scroller
			// are cleared on a low-memory device or when the low-memory state check returns true.
			if (PerfManager.Instance != null && (PerfManager.Instance.IsLowMemoryDevice() || PerfManager.Instance.IsInLowMemoryState(15 * 1024 * 1024))) {
				ClearGalleryItems ();
				GameBrowser.Instance.gameScroller.Clear ();
			}
			if(SelectedGalleryItem.Instance)
				SelectedGalleryItem.Instance.HideFullScreenLoadingIndicator ();
			
			// Home-screen cameras are switched off before the editor cameras are switched on.
			EventManager.EnableHomeScreenCameras(false, false, false, false);
			EventManager.EnableEditorCameras(true);

			if (SelectedGalleryItem.Instance && Instance.selectedGalleryItemRoot.activeSelf)
				Instance.selectedGalleryItemRoot.SetActive(false);
			
			ShapeManager.Instance.isEditorEnabled = true;
			if(TextPanelState.Instance != null)
				TextPanelState.Instance.OnLayerSelect(null, false);

			ShapeManager.Instance.IsRotationHandlesOn = false;
			// For voxel designs, dimensions come from data when enabled. The Add tool is then
			// forced as the starting tool, except in a tutorial game or in one of the four listed
			// challenges.
			if(designType == EnuDesignType.Voxel)
			{	
				if (DimensionsManager.Instance.IsDimensionsEnabled)
					Singleton<World>.Instance.SetDimensionsFromData();

				if (GameMaker.Instance.activeGame == null || !GameMaker.Instance.activeGame.tutorial)
					if(ChallengeManager.Instance.activeChallenge == null || (ChallengeManager.Instance.activeChallenge.englishTitle != "Beard maker"
							&& ChallengeManager.Instance.activeChallenge.englishTitle != "Open a present!"
							&& ChallengeManager.Instance.activeChallenge.englishTitle != "Spooky painting"
							&& ChallengeManager.Instance.activeChallenge.englishTitle != "Alien attack!"))
				{
					// If Add is not yet selected, clicking it and clearing the other eight
					// selectables leaves Add as the only active tool. Otherwise the blocker mode
					// is re-applied for Add.
					if(!ReferenceManagerStart.Instance.selectableAdd.GetComponent<UIButtonSelectable>().isSelected) //Always active on gameobject enable, which interferes with item deselection on editor start.
					{
						ReferenceManagerStart.Instance.selectableAdd.OnClick();
						ReferenceManagerStart.Instance.selectableCamera.ChangeSelection(false);
						ReferenceManagerStart.Instance.selectableSubtract.ChangeSelection(false);
						ReferenceManagerStart.Instance.selectablePaint.ChangeSelection(false);
						ReferenceManagerStart.Instance.selectableBoxAdd.ChangeSelection(false);
						ReferenceManagerStart.Instance.selectableBoxSubtract.ChangeSelection(false);
						ReferenceManagerStart.Instance.selectableBoxPaint.ChangeSelection(false);
						ReferenceManagerStart.Instance.selectableFillPaint.ChangeSelection(false);
						ReferenceManagerStart.Instance.selectableFace.ChangeSelection(false);
					}
					else
						ReferenceManagerStart.Instance.SelectedBlockerMode(ReferenceManagerStart.Instance.selectableAdd);
				}
			}

			if(designType == EnuDesignType.Hero || designType == EnuDesignType.HeroLook)
			{
				ReferenceManagerSplash.Instance.editorHero.gameObject.SetLayer(LayerMask.NameToLayer("Shapes"));
				ReferenceManagerSplash.Instance.editorHero.transform.rotation =  Quaternion.Euler(90, 180, 0);
				
				if(designType == EnuDesignType.Hero)
				{
					// Opens the look tab for a normal hero and the skin tab for a temporary hero.
					// If the editor was reached through goToEditHero, or the tab is already
					// selected, the current slot is reselected instead; a normal hero with no slot
					// picked yet gets the look tab. goToEditHero is consumed right after.
					if((!HeroEditor.Instance.goToEditHero || HeroEditor.Instance.selectedSlot == MeshType.None) && !LoginManager.Instance.EditingTempHero && !HeroEditor.Instance.lookButton.isSelected)
						HeroEditor.Instance.lookButton.OnClick ();
					else if(!HeroEditor.Instance.goToEditHero && LoginManager.Instance.EditingTempHero && !HeroEditor.Instance.skinButton.isSelected)
                        HeroEditor.Instance.skinButton.OnClick();
					else
						HeroEditor.Instance.ReselectSelectedSlot ();
				}
				if(HeroEditor.Instance.goToEditHero)
                    HeroEditor.Instance.goToEditHero = false;
				// A temporary hero starts the "hero" popup tutorial. With no saved data its body
				// part is cleared; with data the tutorial step is forced to finish.
				if (LoginManager.Instance.EditingTempHero)
                {
                    PopupTutorials.Instance.StartPopupTutorial("hero");
					if (!LoginManager.Instance.TempHeroHasData)
						HeroEditor.Instance.SelectPart (MeshType.body, "clear", null, false, ReferenceManagerSplash.Instance.editorHero, true);
					else
                        PopupTutorials.Instance.ForceTutorialToFinishStep ();
                }
				// Buy-button locks are visible only while a temporary hero is edited, and
				// destroyed entries are skipped by the Unity null check.
				foreach (GameObject g in HeroEditor.Instance.buyButtonLocks)
					if (g)
						g.SetActive (LoginManager.Instance.EditingTempHero);
			}

			// Runs after the tab and tool choices above so that the mode is evaluated against
			// them.
			ShapeManager.Instance.EvaluateMode();
			
			// A competition design that cannot be edited opens the submissions panel; the same
			// flag keeps the palette setup below from running.
			bool setToOpenSubmissionsPanel = (currentModule == EnuDesignType.Competition && !Competition.Instance.CanEditSelectedDesign());
			if(currentModule == EnuDesignType.Competition && Competition.Instance.zonePanel.activeSelf)
				Competition.Instance.zonePanel.SetActive(false);
			Competition.Instance.SetCompetitionDescriptionPanelState(setToOpenSubmissionsPanel, designType);

			// When the user's competition submission is the loaded design, every finish label
			// reads ButtonEnter and every finish sprite takes the first colour; otherwise the
			// labels read ButtonFinish and the sprites take the second colour.
			bool submissionIsMine = Competition.Instance.currentCompetitionDetails != null && Competition.Instance.currentCompetitionDetails.userSubmission != null && Competition.Instance.currentCompetitionDetails.userSubmission.design_id == ShapeManager.Instance.GetDesign().globalUID;
			foreach(var label in ReferenceManagerStart.Instance.finishLabels)
				label.text = LanguageManager.Instance.GetTextValue(submissionIsMine ? "ButtonEnter" : "ButtonFinish");
			foreach(var sprite in ReferenceManagerStart.Instance.finishSprites)
				sprite.color = submissionIsMine ? new Color(0.509804f, 0.737255f, 0f) : new Color(0.619608f, 0.345098f, 0.635294f);

			// The palette row is shown only when there is no challenge or a tutorial follows, and
			// only for normal, editTemplate or matchReplay loads. The viewport colour corners are
			// chosen by voxel versus shaper type.
			if(!setToOpenSubmissionsPanel && designType != EnuDesignType.Avatar && designType != EnuDesignType.Doodler && designType != EnuDesignType.Hero && !ShouldBeFullscreen() )
			{
				ReferenceManagerStart.Instance.paletteButtons[0].transform.parent.gameObject.SetActive((ChallengeManager.Instance.activeChallenge == null 
					| isGoingToTutorial) && (designLoadReason == DesignLoadReason.normal || designLoadReason == DesignLoadReason.editTemplate || designLoadReason == DesignLoadReason.matchReplay));
				ReferenceManagerStart.Instance.viewportColorOptions.topLeft = designType == EnuDesignType.Voxel ? ReferenceManagerStart.Instance.voxelColorTopLeft : ReferenceManagerStart.Instance.shaperColorTopLeft;
				ReferenceManagerStart.Instance.viewportColorOptions.bottomRight = designType == EnuDesignType.Voxel ? ReferenceManagerStart.Instance.voxelColorBottomRight : ReferenceManagerStart.Instance.shaperColorBottomRight;
			}
			// A design owned by someone else is bought automatically in three cases: for a
			// tutorial, for the challenge's template, or for a game design that is not being
			// played. A camera tutorial skips this. In other non-competition cases the buy
			// controls appear only when tokens are at least the cost; for example, 8 tokens
			// against a cost of 10 shows nothing.
			if(!ownerOfCurrentDesign)
			{
				if(designLoadReason == DesignLoadReason.normal || designLoadReason == DesignLoadReason.editTemplate || designLoadReason == DesignLoadReason.matchReplay)
				{
					if(isGoingToTutorial
						|| (ChallengeManager.Instance.activeChallenge != null && ChallengeManager.Instance.activeChallenge.templateDesignUID == selectedDesign.globalUID)
						|| (GameMaker.Instance.activeGame != null && designLoadReason != DesignLoadReason.playGame)) //game design
                    {
                        if(PopupTutorials.Instance.ActiveTutorial == null || ! PopupTutorials.Instance.ActiveTutorial.challenge.IsCameraTutorial)
                            PurchaseActiveDesign(true, GameMaker.Instance.activeGame != null && !(designLoadReason == DesignLoadReason.playGame), true);
					}
					else if(currentModule != EnuDesignType.Competition)
					{
						if(selectedDesign.cost != - 1 || SocialManager.Instance.isTeacher)
						{
							if(SocialManager.Instance.tokens >= selectedDesign.cost)
								ShowBuyDesignControls();
						}
					}
					// The designs-viewed metric is incremented by one only while connected.
					if(SocialManager.Instance.m_bIsConnectedToInternet)
						SocialManager.Instance.AddToUserMetricTally((int)MetricType.DesignsViewed, 1);
				}
			}
			// Video recording skips the tab choice and the wear-it-now setup.
			if(designLoadReason != DesignLoadReason.recordVideo)
			{
				// The challenge tab is forced only when all the conditions hold. For example,
				// (int)designType < 100 excludes every type whose value is 100 or higher, and a
				// challenge with id 4 or lower falls through to the tools tab.
				if(ChallengeManager.Instance.activeChallenge != null && designType != EnuDesignType.Hero && (int)designType < 100 && designType != EnuDesignType.Avatar && ChallengeManager.Instance.activeChallenge.id > 4 && !isGoingToTutorial && ownerOfCurrentDesign && designLoadReason != DesignLoadReason.matchReplay && !showPopupTutorial)
				{
					ChallengeManager.Instance.challengeGetStartedButton.SetActive(true);
					SetVisibleTab(ReferenceManagerStart.Instance.challengeTabButton);
				}
				else
				{
					SetVisibleTab(ReferenceManagerStart.Instance.toolsTabButton);
				}
				// For an owned HeroLook, its uid becomes the design to wear and the wear-it-now
				// button is shown.
				if(ownerOfCurrentDesign && designType == EnuDesignType.HeroLook)
				{
					HeroEditor.Instance.SetDesignUidToWear(selectedDesign.globalUID);
					wearItNowButton.SetActive(true);
				}
			}
			// PlayerPrefs.GetInt returns 0 for a missing key, so a fresh install also gets the
			// default platform. Shaper tutorials switch the category to "_44" unless it is already
			// selected.
			if(DesignIsEmpty(ShapeManager.Instance.GetDesign()) || isGoingToTutorial)
			{
				if (PlayerPrefs.GetInt("PlateVisibility") == 0)
					SetDefaultPlatform();
				if (isGoingToTutorial && currentModule == EnuDesignType.Shaper && UserSettings.Instance.currentCategory != "_44")
                    ShapePanelManager.Instance.UserCategoryChanged("_44");
			}
			// UserEditingDesign is reported at most once per session, guarded by
			// userEditingDesignCalledThisSession. It needs a connection, ownership and a non-empty
			// design loaded normally or for a match replay.
			if(SocialManager.Instance.m_bIsConnectedToInternet && ownerOfCurrentDesign && !userEditingDesignCalledThisSession)
			{
				if(ShapeManager.Instance.GetDesign() != null && !DesignIsEmpty(ShapeManager.Instance.GetDesign()))
				{
					if(designLoadReason == DesignLoadReason.normal || designLoadReason == DesignLoadReason.matchReplay)
					{
						SocialManager.Instance.UserEditingDesign(duplicatedOthersDesign);
						userEditingDesignCalledThisSession = true;
					}
				}
			}
			// Replays with spin enabled start a constant camera rotation with argument 2.
			if(designLoadReason == DesignLoadReason.showReplay)
			{
				var camControl = ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<CameraOrbit>();
				if(ReplayManager.Instance.isSpinEnabled)
					camControl.ActivateConstantRotation(2);
			}

			//Analytics
			if(!creatingNewDesign && ownerOfCurrentDesign && !isGoingToTutorial)
			{
				// Logs only edits of the user's existing designs outside tutorials. On the other
				// path, a duplicated design refreshes the undo, redo and clear buttons of either
				// the voxel terrain or the shape manager.
				AnalyticsManager.Instance.LogEvent("Designs:EditMyDesign", (int)designType);
			}
			else
			{
				if(duplicatedOthersDesign)
				{
					if(designType == EnuDesignType.Voxel)
						Singleton<World>.Instance.modifyTerrain.RefreshUndoRedoClearButtons();
					else
						ShapeManager.Instance.RefreshUndoRedoClearButtons();
				}
			}
			// Starts the hero popup tutorial for the first hero challenge (idx 0) when it was
			// reached through the challenge flow.
			if (ChallengeManager.Instance.activeChallenge != null && ChallengeManager.Instance.activeChallenge.module == EnuDesignType.Hero && ChallengeManager.Instance.cameThroughChallenge && ChallengeManager.Instance.activeChallenge.idx == 0)
				PopupTutorials.Instance.StartPopupTutorial("hero");

			// A saveImage load goes straight to the share flow. A recordVideo load starts
			// recording and marks the finish panel as in use.
			if(designLoadReason == DesignLoadReason.saveImage)
				CompleteStepsHandler.Instance.SaveShareButtonPressed();
			else if(designLoadReason == DesignLoadReason.recordVideo)
			{
				regularFinishPanel.StartRecordingVideo();
				regularFinishPanel.inUse = true;
			}
			
			//Reset SessionTimer for the database
			ShapeManager.Instance.sessionTimeInEditor = 0f;
			// The action count is reset together with the editor session timer.
			actions = 0;

			// A null or empty design tells the game that a design was created; any other design
			// tells it one was loaded. Outside playGame the screen becomes "Making maze" and, when
			// a design exists, an "edited_game" completion is recorded.
			if (GameMaker.Instance.activeGame != null)
			{
				if(ShapeManager.Instance.GetDesign() == null || DesignIsEmpty(ShapeManager.Instance.GetDesign()))
					GameMaker.Instance.activeGame.DesignCreated();
				else
                    GameMaker.Instance.activeGame.DesignLoaded();

				if (designLoadReason != DesignLoadReason.playGame)
				{
					ActivityRecorder.SetScreen ("Making maze", "");
					if (ShapeManager.Instance.GetDesign() != null)
						SocialManager.Instance.AddUserCompletionByName ("edited_game", ShapeManager.Instance.GetDesign().globalUID, HandleSocialEvents.Instance.gameObject);
				}
				else
					ActivityRecorder.SetScreen ("Playing maze", "");
				
			}
			else
				ActivityRecorder.SetScreen (designType + " editor", "");

			// Cancels a pending CreateNewAvatarTimeout invocation on LoginManager, since the
			// editor has now been reached.
			LoginManager.Instance.CancelInvoke("CreateNewAvatarTimeout");
		}
	}

	/// <summary>
	/// With no design the type is cast from -1, which matches no case and takes the default path.
	/// Doodler, Hero and Avatar never show the palette; other types hide it while the precision
	/// tool, grouping, a boolean mode or the workspace panel is active.
	/// </summary>
	public bool ShouldPaletteButtonsBeActive()
    {
        var designType = ShapeManager.Instance.GetDesign() != null ? ShapeManager.Instance.GetDesign().designType : (EnuDesignType) (- 1);
		switch(designType)
		{
			case EnuDesignType.Doodler:
			case EnuDesignType.Hero:
			case EnuDesignType.Avatar:
				return false;
			default:
                return !PrecisionToolUIManager.Instance.IsPrecisionOpen && !ShapeManager.Instance.groupingActive && ShapeManager.Instance.booleanMode == ModifierType.none && !ReferenceManagerStart.Instance.workspacePanel.activeSelf;
		}
    }
    /// <summary>
    /// A shorter hero entry than FinishGoingToEditor that always opens the look tab, clears
    /// goToEditHero and evaluates the mode last, after the cameras, panel, viewport and hero
    /// transform are set.
    /// </summary>
    public void ShowHeroEditorControls()
    {
		selectedDesign = Instance.GetUserHero();

		EventManager.EnableEditorCameras(true);
		HeroEditor.Instance.heroPanel.SetActive(true);
		ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<UIViewport>().bottomRight = ReferenceManagerSplash.Instance.editorBottomRight;
		SetVisibleTab(ReferenceManagerStart.Instance.toolsTabButton);
		ReferenceManagerSplash.Instance.editorHero.gameObject.SetLayer(LayerMask.NameToLayer("Shapes"));
		ReferenceManagerSplash.Instance.editorHero.transform.rotation =  Quaternion.Euler(90, 180, 0);
		HeroEditor.Instance.lookButton.OnClick();
		if(HeroEditor.Instance.goToEditHero)
			HeroEditor.Instance.goToEditHero = false;
	
		ShapeManager.Instance.EvaluateMode();
    }
	/// <summary>
	/// Picks the design with the latest creationDate among those matching challengeType, with
	/// linkedId -1 and no parentUID. The comparison is strict, so on a tie the design enumerated
	/// first is kept, and null is returned when none match.
	/// </summary>
	public DesignInfo GetNewestUnfinishedDesign(int challengeType)
	{
		DesignInfo newestDesign = null;
		foreach(DesignInfo design in ownedDesigns.Values)
		{
			if(design.challengeType == challengeType && design.linkedId == -1 && String.IsNullOrEmpty(design.parentUID))
			{
				if(newestDesign == null || design.creationDate > newestDesign.creationDate)
					newestDesign = design;
			}
		}
		return newestDesign;
	}
	
	/// <summary>
	/// Matching is a case-insensitive substring test done by lower-casing both sides, so an empty
	/// term matches every title that passes the type filter. Results follow dictionary enumeration
	/// order.
	/// </summary>
	public List<DesignInfo> GetOwnedDesignsMatchingSearch(string searchTerm)
	{
		List<DesignInfo> matchingDesigns = new List<DesignInfo>();
		foreach(DesignInfo design in ownedDesigns.Values)
		{
			if(design.title.ToLower().Contains(searchTerm.ToLower()) && Search.Instance.DoesDesignMatchType(design))
				matchingDesigns.Add(design);
		}
		return matchingDesigns;
	}

	/// <summary>
	/// The undo entry is recorded before any material changes. A null texture selects index 0;
	/// otherwise the index is the texture's position in matcapTextures.
	/// </summary>
	public void ChangeMatcap(UITexture tex)
	{
		if(ShapeManager.Instance.selectedShapes.Count > 0)
			ShapeManager.Instance.AddToUndo(ShapeManager.Instance.selectedShapes, UndoRedoType.ShapeChangeMatcap);

		int assetIndex = tex == null ? 0 : Array.IndexOf(matcapTextures, tex.mainTexture);

		//Paint color option
		SetMaterialMatcap(ReferenceManagerStart.Instance.currentColor.GetComponent<Renderer>().material, assetIndex);
		ReferenceManagerStart.Instance.currentColor.GetComponent<PaletteColor>().matcap = assetIndex;

		//Sphere Color Picker
		SetMaterialMatcap(sphereRenderer.material, assetIndex);

		//Selected Shapes
		foreach(GameObject g in ShapeManager.Instance.selectedShapes)
		{
			ViewShape vs = g.GetComponent<ViewShape>();
			vs.SetMatcap(assetIndex, ShapeManager.Instance.CurrentTime, true);
			if(vs.highlight != null && vs.highlight.activeSelf)
			{
				MeshRenderer highlightMR = vs.highlight.GetComponent<MeshRenderer>();
				// Index 0 uses the plain specular shader, and any other index uses the matcap
				// variant with _MatCap set. The render queue is 3000 plus shapeID modulo 1000, so
				// shapeID 2345 gives 3345.
				if(assetIndex == 0)
				{
					highlightMR.material.shader = Shader.Find("Hidden/Toony Colors Pro 2/Variants/Mobile Specular");
					highlightMR.material.renderQueue = 3000 + vs.dataModelShape.modelBase.shapeID % 1000;
				}
				else
				{
					highlightMR.material.shader = Shader.Find("Hidden/Toony Colors Pro 2/Variants/Mobile Specular Matcap");
					highlightMR.material.SetTexture("_MatCap", matcapTextures[assetIndex]);
					highlightMR.material.renderQueue = 3000 + vs.dataModelShape.modelBase.shapeID % 1000;
				}
			}
		}
		// Saves the colour after the swatch, sphere picker and selected shapes have all been
		// updated.
		ShapeManager.Instance.SaveLocalColour();

		// In a match replay, matcapChosen is set only when the current replay step is a matcap
		// change that uses a matcap.
		if (designLoadReason == DesignLoadReason.matchReplay && ReplayManager.Instance.CurrentReplayerState != null && ReplayManager.Instance.CurrentReplayerState.actionType == UndoRedoType.ShapeChangeMatcap && ReplayManager.Instance.stateUsesMatcap)
			ReplayManager.Instance.matcapChosen = true;
		MasterAudio.PlaySoundAndForget("ButtonEffectUp");
		// The special-effect task counts only in normal editing with at least one shape selected.
		if (designLoadReason == DesignLoadReason.normal && ShapeManager.Instance.selectedShapes.Count > 0)
			TODOList.Instance.DidTask(TODOList.Objective.SpecialEffect);
	}

	/// <summary>
	/// Picking a new swatch, or any swatch while the edit icon is hidden, makes it current and
	/// applies its colour to the voxel terrain or to the shaper. Picking the current swatch while
	/// the edit icon shows toggles the custom picker instead.
	/// </summary>
	public void ChangeColour(PaletteColor paletteColor)
	{
		if(!ReferenceManagerStart.Instance.colorEditIconShowing || ReferenceManagerStart.Instance.currentColor != paletteColor.transform)
		{
			ReferenceManagerStart.Instance.SetCurrentColor(paletteColor.transform, true);
			Color vs = paletteColor.GetComponent<Renderer>().material.color;
			if(ShapeManager.Instance.GetDesign().designType == EnuDesignType.Voxel)
				Singleton<World>.Instance.modifyTerrain.SelectColour(paletteColor.transform, true);
			else
				ShapeManager.Instance.SetMaker3DColor(vs, paletteColor);
		}
		else if(ReferenceManagerStart.Instance.shaperCustomColorPickerPanel.gameObject.activeSelf)
		{
			HideColourPicker();
		}
		else
		{
			ShapeManager.Instance.ShowColourPicker();
		}
		// In a game, items are deselected. If the start-point or end-point tool is active, the
		// tools are reset to Add in the same way as on editor entry.
		if (GameMaker.Instance.activeGame != null)
		{
			GameMaker.Instance.activeGame.DeselectItems();
			if(ReferenceManagerStart.Instance.addStartPointButton.isSelected || ReferenceManagerStart.Instance.addEndPointButton.isSelected)
			{
				ReferenceManagerStart.Instance.selectableAdd.OnClick();
				ReferenceManagerStart.Instance.selectableCamera.ChangeSelection(false);
				ReferenceManagerStart.Instance.selectableSubtract.ChangeSelection(false);
				ReferenceManagerStart.Instance.selectablePaint.ChangeSelection(false);
				ReferenceManagerStart.Instance.selectableBoxAdd.ChangeSelection(false);
				ReferenceManagerStart.Instance.selectableBoxSubtract.ChangeSelection(false);
				ReferenceManagerStart.Instance.selectableBoxPaint.ChangeSelection(false);
				ReferenceManagerStart.Instance.selectableFillPaint.ChangeSelection(false);
				ReferenceManagerStart.Instance.selectableFace.ChangeSelection(false);
			}
		}
	}

	/// <summary>
	/// Hero designs confirm the colour first. In a match replay, the colour change is then reported
	/// to the replay as an action.
	/// </summary>
	public void AcceptColourPicker()
	{
		if(ShapeManager.Instance.GetDesign().designType == EnuDesignType.Hero)
			HeroEditor.Instance.AcceptedColourPicker();

		HideColourPicker();
		if (Instance.designLoadReason == DesignLoadReason.matchReplay)
		{
			ReplayManager.Instance.colourChosen = true;
			ReplayManager.Instance.ActionMade(true, UndoRedoType.ShapeChangeColour);
		}
	}

	/// <summary>
	/// The panel is null-checked before hiding it. The palette row is then restored through
	/// ShouldPaletteButtonsBeActive, and tab shields follow whether a popup tutorial is active.
	/// </summary>
	public void HideColourPicker()
	{
		if (ReferenceManagerStart.Instance.shaperCustomColorPickerPanel)
			ReferenceManagerStart.Instance.shaperCustomColorPickerPanel.gameObject.SetActive(false);
		ReferenceManagerStart.Instance.paletteButtons[0].transform.parent.gameObject.SetActive(ShouldPaletteButtonsBeActive());
		ToggleShieldOnTabButtons(PopupTutorials.Instance.ActiveTutorial != null);
		if(PopupTutorials.Instance.ActiveTutorial != null)
			PopupTutorials.Instance.ResumeTutorial ();
		if(PopupTutorials.Instance != null && PopupTutorials.Instance.PopupTutorialActive)
			PopupTutorials.Instance.SetOverlaysActive(true);
		
		// Because && binds tighter than ||, slot tabs are revealed for a Hero canvas or whenever a
		// tutorial is active, even without a canvas.
		if(ShapeManager.Instance.shapeCanvas != null && ShapeManager.Instance.shapeCanvas.designType == EnuDesignType.Hero || PopupTutorials.Instance.ActiveTutorial != null)
			HeroEditor.Instance.RevealSlotTabs (false);
	}
}
