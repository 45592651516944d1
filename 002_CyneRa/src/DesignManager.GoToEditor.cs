/*
 * Moves the user from the home screen or gallery into the design editor and sets up the gallery
 * search bars, loading indicator and tutorial prompt around that move. StartGoToEditor runs the
 * GoToEditor coroutine. It works out the design type and whether the user may edit, resolves any
 * linked challenge, calls ConfigureEditor to switch panels, platforms and labels for that type,
 * then loads the design through ShapeManager. If the design data is not loaded yet, it asks
 * SocialManager for it instead. RetryLoadingDesign re-enters StartGoToEditor and picks Customise
 * or Edit from the name of the receiving object. FinishLoadingDesign swaps the cameras and
 * finishes the transition.
 */
using System.Collections;
using System.Linq;
using DataModel;
using SmartLocalization;
using UnityEngine;

public partial class DesignManager : MonoBehaviour
{
    #region UI Handling
    /// <summary>
    /// Marks the Google class whose title matches as active and clears the flag on the previously
    /// active one. Matching is by exact title, and the first match wins. An unknown title logs an
    /// error and changes nothing. Selecting the class that is already active does nothing.
    /// </summary>
    public void SelectGoogleClass (string googleClassName)
    {
        GoogleClass newlySelectedClass = null;

        foreach (var googleClass in SocialManager.Instance.googleClasses)
        {
            if (googleClass.title == googleClassName)
            {
                newlySelectedClass = googleClass;
                break;
            }
        }

        if (newlySelectedClass == null)
        {
            Debug.LogErrorFormat ("trying to select google class that doesn't exist with title - {0}", googleClassName);
            return;
        }

        // GetActiveGoogleClass is read before any flag is changed, so the old class can still be
        // found and switched off.
        if (SocialManager.Instance.GetActiveGoogleClass () != newlySelectedClass)
        {
            var priorlySelectedClass = SocialManager.Instance.GetActiveGoogleClass ();

            if (priorlySelectedClass != null)
            {
                priorlySelectedClass.isActive = false;
            }

            if (newlySelectedClass != null)
            {
                newlySelectedClass.isActive = true;
            }
        }
    }
    #region Gallery includes My Designs

    /// <summary>
    /// Returns from the gallery to whichever screen led into it. In the Competition module it stops
    /// entry browsing and redisplays the competition zone; otherwise, if the user came through a
    /// challenge, it hides the challenge screen. Home-screen cameras are switched off in every
    /// case.
    /// </summary>
    public void LeaveGallery ()
    {
        if (currentModule == EnuDesignType.Competition)
        {
            Competition.Instance.browsingCompetitionEntries = false;
            Competition.Instance.DisplayCompetitionZone (true, false, true, false);
        }
        else if (ChallengeManager.Instance.cameThroughChallenge)
        {
            ChallengeManager.Instance.ShowChallengeScreen (false);
        }

        EventManager.EnableHomeScreenCameras (false);
    }

    /// <summary>
    /// Configures the search bars for the user's own designs. The owner filter, search box, sort
    /// and type options are shown, scope options are hidden, and only the first two dividers stay
    /// visible. It sets inMyDesignsView so later code knows which view is up.
    /// </summary>
    public void SetUIBarsToMyDesigns ()
    {
        searchScopeOptions.gameObject.SetActive (false);
        searchOwnerOptions.gameObject.SetActive (true);
        searchBox.SetActive (true);
        searchSortOptions.gameObject.SetActive (true);
        searchTypeOptions.gameObject.SetActive (true);
        scopeDividers [0].SetActive (true);
        scopeDividers [1].SetActive (true);
        scopeDividers [2].SetActive (false);
        inMyDesignsView = true;

    }

    /// <summary>
    /// Switches the bars back to the public gallery by hiding the owner filter, updating the design
    /// buttons with false and clearing inMyDesignsView. Scope options and dividers are left as they
    /// are.
    /// </summary>
    public void SetUIBarsToGallery ()
    {
        searchOwnerOptions.gameObject.SetActive (false);
        UpdateDesignButtons (false);
        inMyDesignsView = false;
    }

    #endregion //Gallery includes My Designs

    #region TutorialHomeScreen
    /// <summary>
    /// Re-enables the profile button and then runs the level-up check once the tutorial prompt is
    /// closed.
    /// </summary>
    public void CloseTutorialPrompt ()
    {
        UserSettings.Instance.UpdateProfileButton (true);

        UserSettings.Instance.CheckLevelUp ();
    }

    #endregion

    #region Loading

    /// <summary>
    /// Hides the loading indicator two frames later rather than at once, through the coroutine
    /// below.
    /// </summary>
    public void HideLoadingIndicator ()
    {
        StartCoroutine (HideLoadingIndicatorAfterDelay ());

    }

    /// <summary>
    /// This isn't deterministic as Unity API doesn't provide such a function
    /// </summary>
    /// <returns>The loading indicator after delay.</returns>
    IEnumerator HideLoadingIndicatorAfterDelay ()
    {
        // Two frame yields give the scene time to update before the indicator disappears.
        yield return null;
        yield return null;
        // The indicator may have been destroyed during those frames, so it is checked before use.
        if (loadingIndicator)
        {
            loadingIndicator.gameObject.SetActive (false);
        }
    }

    /// <summary>
    /// Shows the loading indicator only while CameraFader is not already running its own loading.
    /// </summary>
    public void ShowLoadingIndicator (bool blackWithNoSpinner = false)
    {

        if (!CameraFader.Instance.LoadingNow)
        {
            loadingIndicator.gameObject.SetActive (true);
        }
    }

    #endregion //Loading
    #endregion //UI Handling

    #region Editor Handling

    /// <summary>
    /// Sets up the editor UI for one design type and stores the ownership flag in
    /// ownerOfCurrentDesign, which GoToEditor reads later. Shaper-family types, the default type,
    /// Avatar, Hero and HeroLook share one branch. Doodler and Voxel each have their own branch.
    /// Any other type only gets the common steps before and after these branches. GoToEditor calls
    /// it before the design itself is loaded.
    /// </summary>
    public void ConfigureEditor (EnuDesignType designType, bool isDesignOwner)
    {
        ownerOfCurrentDesign = isDesignOwner;

        // The 3D shape grid scroll bar is hidden only for Gears.
        ReferenceManagerStart.Instance.shape3DGridScrollBar.gameObject.SetActive (designType != EnuDesignType.Gears);

        // Falls back to the first palette button when no colour has been chosen yet, so the editor
        // always starts with a current colour.
        if (ReferenceManagerStart.Instance.currentColor == null)
        {
            ReferenceManagerStart.Instance.SetCurrentColor (ReferenceManagerStart.Instance.paletteButtons [0].transform, true);
        }

        if (SocialManager.Instance.isImageMaker)
        {
            TurnOnEditorLights ();
        }

        ShapeManager.Instance.SetMatcapOnPaletteButtons (designType);

        // Non-voxel editors restore the last platform size from PlayerPrefs. Each axis defaults to
        // 80 when nothing has been saved.
        if (designType != EnuDesignType.Voxel)
        {
            var platformSizeX = PlayerPrefs.GetInt ("PlatformSizeX", 80);
            var platformSizeY = PlayerPrefs.GetInt ("PlatformSizeY", 80);
            var platformSizeZ = PlayerPrefs.GetInt ("PlatformSizeZ", 80);

            SetPlatformSize (platformSizeY, platformSizeX, platformSizeZ, designType, false, false);
        }

        // The depth input appears only in the Voxel editor. The workspace items are raised to y =
        // 48 in every other editor and sit at y = 0 in Voxel.
        depthInputObject.SetActive (designType == EnuDesignType.Voxel);
        workspaceItemsParent.localPosition = new Vector2(workspaceItemsParent.localPosition.x, 
            designType == EnuDesignType.Voxel ? 0 : 48);

        // Workspace items are hidden whenever a game is active.
        workspaceItemsParent.gameObject.SetActive((GameMaker.Instance.activeGame == null));

        // Each editor root object (avatar, doodler, voxel) is null-checked before use, because any
        // of them may be missing from the loaded scene.
        if (DesignInfo.IsShaperEditor (designType) || designType == default (EnuDesignType) || designType == EnuDesignType.Avatar || designType == EnuDesignType.Hero || designType == EnuDesignType.HeroLook)
        {
            if (ReferenceManagerEditor.Instance.avatarObject)
            {
                ReferenceManagerEditor.Instance.avatarObject.SetActive (designType == EnuDesignType.Avatar);
            }

            if (ReferenceManagerEditor.Instance.doodlerObject)
            {
                ReferenceManagerEditor.Instance.doodlerObject.SetActive (false);
            }

            if (ReferenceManagerEditor.Instance.voxelObject)
            {
                ReferenceManagerEditor.Instance.voxelObject.SetActive (false);
            }

            if (ReferenceManagerEditor.Instance.platformRoot)
            {
                // The platform shows only when four things hold: the type is not Gears, the type
                // is not Hero, its numeric value is below 100, and the design is either outside
                // the Competition module or editable there. Creating a new entry counts as
                // editable. For example, a Shaper design browsed read-only in a competition gets
                // no platform unless a new entry is being created.
                ReferenceManagerEditor.Instance.platformRoot.SetActive (
                    designType != EnuDesignType.Gears &&
                    (currentModule != EnuDesignType.Competition || Competition.Instance.CanEditSelectedDesign () || Competition.Instance.creatingNewEntry) &&
                    designType != EnuDesignType.Hero && (int)designType < 100);
            }

            // complete challenge panel
            if (designType != EnuDesignType.Avatar)
            {
                // Challenge completion buttons show only while a challenge is active. They are
                // left untouched for Avatar.
                foreach (var button in ReferenceManagerStart.Instance.completeChallenge3DPanelObjects)
                {
                    button.SetActive (ChallengeManager.Instance.activeChallenge != null);
                }
            }

            if (designType == EnuDesignType.Hero || designType == EnuDesignType.HeroLook)
            {

                ReferenceManagerStart.Instance.slidePanel3D.gameObject.SetActive (false);
                // The hero panel appears only for Hero, and only when the design is editable.
                // HeroLook hides both panels.
                ReferenceManagerStart.Instance.heroPanel.SetActive (ShouldBeEditable () && designType == EnuDesignType.Hero);

                if (ReferenceManagerSplash.Instance.editorHero != null)
                {
                    ReferenceManagerSplash.Instance.editorHero.gameObject.SetActive (true);
                }

            }
            else
            {
                ReferenceManagerStart.Instance.heroPanel.SetActive (false);
                // Outside the hero types the 3D slide panel follows editability, but it stays
                // hidden while a match replay is shown.
                ReferenceManagerStart.Instance.slidePanel3D.gameObject.SetActive (ShouldBeEditable () && designLoadReason != DesignLoadReason.matchReplay);
            }

            // Type values of 100 and above take their header from HeroEditor's save-slot name. The
            // other types use fixed localisation keys.
            if ((int)designType >= 100)
            {
                ReferenceManagerStart.Instance.shapePanelManager.headerLabel.text = HeroEditor.Instance.GetSaveSlotName (designType);
            }
            else if (designType == EnuDesignType.ToyDesigner)
            {
                ReferenceManagerStart.Instance.shapePanelManager.headerLabel.text = LanguageManager.Instance.GetTextValue ("ModuleMenu21");
            }
            else if (designType == EnuDesignType.Gears)
            {
                ReferenceManagerStart.Instance.shapePanelManager.headerLabel.text = LanguageManager.Instance.GetTextValue ("ModuleMenu23");
            }
            else
            {
                ReferenceManagerStart.Instance.shapePanelManager.headerLabel.text = LanguageManager.Instance.GetTextValue ("ModuleMenu13");
            }

            if (designType == EnuDesignType.Avatar)
            {
                // The attributes button is only switched on here, for Avatar; this method never
                // hides it.
                ReferenceManagerStart.Instance.buttonAttributes.gameObject.SetActive (true);
            }

            // The show/hide parts button appears for type values of 100 and above, except
            // HeroLook.
            HeroEditor.Instance.showHidePartsButton.gameObject.SetActive ((int)designType >= 100 && designType != EnuDesignType.HeroLook);

            // Refreshes the shape grid so it matches this design type.
            PopulateAssets.Instance.UpdateGridShapes (designType);

        }
        else if (designType == EnuDesignType.Doodler)
        {
            ReferenceManagerStart.Instance.heroPanel.SetActive (false);

            if (ReferenceManagerEditor.Instance.avatarObject)
            {
                ReferenceManagerEditor.Instance.avatarObject.SetActive (false);
            }

            if (ReferenceManagerEditor.Instance.doodlerObject)
            {
                ReferenceManagerEditor.Instance.doodlerObject.SetActive (true);
            }

            if (ReferenceManagerEditor.Instance.voxelObject)
            {
                ReferenceManagerEditor.Instance.voxelObject.SetActive (false);
            }

            if (ReferenceManagerEditor.Instance.platformRoot)
            {
                // Unlike the shaper branch, the Doodler platform ignores creatingNewEntry and
                // depends only on competition editability.
                ReferenceManagerEditor.Instance.platformRoot.SetActive (currentModule != EnuDesignType.Competition || Competition.Instance.CanEditSelectedDesign ());
            }

            // The Doodler tools panel is shown only to the owner, and only for a normal design
            // load.
            var showPanel = isDesignOwner && designLoadReason == DesignLoadReason.normal;
            ReferenceManagerStart.Instance.slidePanelDoodler.gameObject.SetActive (showPanel);

            // The colour palette is hidden for Doodler; the Voxel branch shows it again.
            ReferenceManagerStart.Instance.paletteButtons [0].transform.parent.gameObject.SetActive (false);
        }
        else if (designType == EnuDesignType.Voxel)
        {
            ReferenceManagerStart.Instance.heroPanel.SetActive (false);

            if (ReferenceManagerEditor.Instance.avatarObject)
            {
                ReferenceManagerEditor.Instance.avatarObject.SetActive (false);
            }

            if (ReferenceManagerEditor.Instance.doodlerObject)
            {
                ReferenceManagerEditor.Instance.doodlerObject.SetActive (false);
            }

            if (ReferenceManagerEditor.Instance.voxelObject)
            {
                ReferenceManagerEditor.Instance.voxelObject.SetActive (true);
            }

            if (ReferenceManagerEditor.Instance.platformRoot)
            {
                ReferenceManagerEditor.Instance.platformRoot.SetActive (currentModule != EnuDesignType.Competition || Competition.Instance.CanEditSelectedDesign ());
            }

            var showPanel = isDesignOwner && designLoadReason == DesignLoadReason.normal;
            // The voxel panel is switched to its first state and activated. If it is not already
            // heading to visible, it starts sliding in.
            ReferenceManagerStart.Instance.SwitchVoxelPanel (false);
            ReferenceManagerStart.Instance.slidePanelVoxel.gameObject.SetActive (showPanel);

            if (!ReferenceManagerStart.Instance.slidePanelVoxel.WillBeVisible)
            {
                ReferenceManagerStart.Instance.slidePanelVoxel.StartSliding ();
            }

            if (this.UIPanel3D != null)
            {
                this.UIPanel3D.SetActive (true);
            }

            ReferenceManagerStart.Instance.paletteButtons [0].transform.parent.gameObject.SetActive (true);

            // The viewport colour picker area is pointed at the voxel-specific corners.
            ReferenceManagerStart.Instance.viewportColorOptions.topLeft = ReferenceManagerStart.Instance.voxelColorTopLeft;
            ReferenceManagerStart.Instance.viewportColorOptions.bottomRight = ReferenceManagerStart.Instance.voxelColorBottomRight;
        }


        foreach (var barObject in ReferenceManagerEditor.Instance.baseBoundsBars)
        {

            // Bound bars show for every Voxel design. For Shaper they show only when the bar is in
            // boundBarsForShaper and the print area is visible. They are never shown in
            // image-maker mode.
            barObject.SetActive (
                (designType == EnuDesignType.Voxel ||
                (designType == EnuDesignType.Shaper && ReferenceManagerEditor.Instance.boundBarsForShaper.Contains (barObject) && printAreaVisible))
                && SocialManager.Instance.isImageMaker == false);

        }

        // The blocker dimension labels on all three axes are shown only for Voxel.
        foreach (var label in ReferenceManagerEditor.Instance.blockerDimensionsLabels)
        {
            label.gameObject.SetActive (designType == EnuDesignType.Voxel);
        }

        foreach (var label in ReferenceManagerEditor.Instance.blockerDimensionsX)
        {
            label.SetActive (designType == EnuDesignType.Voxel);
        }

        foreach (var label in ReferenceManagerEditor.Instance.blockerDimensionsY)
        {
            label.SetActive (designType == EnuDesignType.Voxel);
        }

        foreach (var label in ReferenceManagerEditor.Instance.blockerDimensionsZ)
        {
            label.SetActive (designType == EnuDesignType.Voxel);
        }

        // The editor camera always orbits the platform target, whichever branch ran.
        ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<CameraOrbit> ().target = ReferenceManagerEditor.Instance.cameraOrbitTargetPlatform;
    }

    /// <summary>
    /// Enables the platform light and the directional lighting object. ConfigureEditor calls it in
    /// image-maker mode.
    /// </summary>
    public void TurnOnEditorLights ()
    {
        // turn on editor lights
        ReferenceManagerEditor.Instance.platformLight.enabled = true;
        ReferenceManagerEditor.Instance.directionalLighting.SetActive (true);

    }

    /// <summary>
    /// Returns the hero design to edit. A temporary hero being edited takes precedence. Otherwise
    /// it returns the first non-deleted Hero found in ownedDesigns in enumeration order. In
    /// image-maker mode it returns the product creator's current design. It returns null when none
    /// of these exist.
    /// </summary>
    public DesignInfo GetUserHero ()
    {
        if (!SocialManager.Instance.isImageMaker)
        {
            if (LoginManager.Instance.EditingTempHero)
            {
                return LoginManager.Instance.TempHeroData;
            }
            else
            {
                foreach (var design in ownedDesigns.Values)
                {
                    if (!design.isDeleted && design.designType == EnuDesignType.Hero)
                    {
                        return design;
                    }
                }
            }
        }
        else
        {
            if (ProductCreator.Instance != null)
            {
                return ProductCreator.Instance.currentDesign;
            }
        }
        return null;
    }

    /// <summary>
    /// Completes a load that arrived asynchronously. It switches from home-screen to editor
    /// cameras, hides the selected gallery item, starts filling the canvas and finishes as
    /// editable. It then clears gettingMeshesForDesign so another load can begin.
    /// </summary>
    public void FinishLoadingDesign ()
    {
        EventManager.EnableHomeScreenCameras (false);
        EventManager.EnableEditorCameras (true);

        if (Instance.selectedGalleryItemRoot.activeSelf)
        {
            Instance.selectedGalleryItemRoot.SetActive (false);
        }

        ShapeManager.Instance.StartFillCanvas ();
        FinishGoingToEditor (true);
        gettingMeshesForDesign = false;
    }

    /// <summary>
    /// Restarts editor entry after design data has arrived, choosing the action from the receiver's
    /// name. Voxel designs linked to challenge type 5 first select the first game and then
    /// customise. Receivers that copy or customise go to Customise. Edit-style receivers go to
    /// Edit. Any other receiver opens the shape editor's save dialog if that editor is enabled.
    /// </summary>
    public void RetryLoadingDesign (GameObject receiver, DesignInfo designInfo = null)
    {
        if (designInfo != null && designInfo.designType == EnuDesignType.Voxel && designInfo.linkedId > 0 && designInfo.challengeType == 5)
        {
            GameMaker.Instance.activeGame = GameMaker.Instance.games [0];
            StartGoToEditor ("Customise", receiver);
        }
        else if (receiver.name == "copy_me" || receiver.name.Contains ("Customise") || receiver.name == "Button (Expand)" || receiver.name == "competition_manager" || (receiver.name == "challenge_manager" && designInfo != null && (designInfo.locked || designInfo.authorID != SocialManager.Instance.m_nUserID) || receiver.name == "Button (Copy)" || (receiver.name.StartsWith ("Game") && designLoadReason == DesignLoadReason.editTemplate)))
        {
            StartGoToEditor ("Customise", receiver);
        }
        else if (receiver.name == "Button (Edit)" || receiver.name.StartsWith ("challenge_") || receiver.name == "User Settings" || receiver.name == "Button (Replay)" || receiver.name == "Button (AR)" || receiver.name.StartsWith ("Game"))
        {
            StartGoToEditor ("Edit", receiver);
        }
        else
        {
            if (ShapeEditor.IsShapeEditorEnabled)
            {
                ShapeEditor.Instance.ShowSaveDialog ();
            }

            if (!ShapeEditor.IsShapeEditorEnabled && SocialManager.Instance.isImageMaker)
            {
                Debug.LogError ("Removed SaveToDisk here");
            }

        }
    }

    /// <summary>
    /// Public entry point for editor transitions. Callers pass "Customise", "Edit" or "Resume"; any
    /// other value, or a missing design, becomes "Create". When setModule is NoModule, creation
    /// uses currentModule.
    /// </summary>
    public void StartGoToEditor (string action, GameObject button = null, bool showChallengeDescription = false, EnuDesignType setModule = EnuDesignType.NoModule)
    {
        StartCoroutine (GoToEditor (action, button, showChallengeDescription, setModule));
    }

    IEnumerator GoToEditor (string action, GameObject button, bool showChallengeDescription, EnuDesignType setModule)
    {
        // HeroLook designs are never edited in place; Edit is turned into Customise.
        if (selectedDesign != null && selectedDesign.designType == EnuDesignType.HeroLook)
        {
            if (action == "Edit")
            {
                action = "Customise";
            }
        }

        if (SelectedGalleryItem.Instance)
        {
            // show the full screen loading indicator only when ready to load toy
            if (ChallengeManager.Instance.activeChallenge == null || ChallengeManager.Instance.activeChallenge.challengeType != Challenge.ChallengeType.gameKit)
            {
                SelectedGalleryItem.Instance.ShowFullScreenLoadingIndicator ();

                // since the editor is show, refresh the s3 token
                SocialManager.Instance.GenerateStorageToken ();

                yield return null;
                yield return null;
            }
        }

        ShapeManager.SetVectorLineCamera (ReferenceManagerStart.Instance.otherUICamera);

        // do it because it will attempt to open starting platform when loading.
        if (PopulateAssets.Instance.hasPopulatedDrawers == false &&
            HandleSocialEvents.Instance.IsWaitingForData == false &&
            !LoginManager.Instance.EditingTempHero)
        {
            PopulateAssets.Instance.PopulateItemsInDrawers ();
        }

        if (NotificationsManager.Instance != null)
        {
            if (NotificationsManager.Instance.cameThroughNotification)
            {
                NotificationsManager.Instance.cameThroughNotification = false;
            }

            if (NotificationsManager.Instance.messageScroller.selectedNotification)
            {
                NotificationsManager.Instance.messageScroller.selectedNotification = false;
            }
        }

        var isDesignOwner = false;

        EnuDesignType designType;
        // Three paths fix designType and isDesignOwner: an existing design for Customise or Edit,
        // Resume of the last edited design, or creation of a new one.
        if (selectedDesign != null && (action == "Customise" || action == "Edit"))
        {
            // Links to a challenge are only followed when both challenge fields are set and
            // HeroEditor is not leaving a custom part.
            if (selectedDesign.challengeType > -1 && selectedDesign.linkedId > -1 && HeroEditor.Instance.leavingCustomPart == false)
            {
                Challenge linkedChallenge = null;
                // Type 3 challenges are fetched through a coroutine and then looked up in
                // customChallenges; if the fetch left no entry, there is no link.
                if (selectedDesign.challengeType == 3)
                {
                    yield return StartCoroutine (ChallengeManager.Instance.GetCustomChallenge (selectedDesign.linkedId));

                    if (ChallengeManager.Instance.customChallenges.ContainsKey (selectedDesign.linkedId))
                    {
                        linkedChallenge = ChallengeManager.Instance.customChallenges [selectedDesign.linkedId];
                    }
                }
                else
                {
                    linkedChallenge = ChallengeManager.Instance.GetChallengeByDesignId (selectedDesign.globalUID);

                    // The LoadChallenge fallback depends on ownerOfCurrentDesign, which still
                    // holds the value set by the previous ConfigureEditor call.
                    if (linkedChallenge == null && this.ownerOfCurrentDesign)
                    {
                        linkedChallenge = ChallengeManager.Instance.LoadChallenge (selectedDesign.challengeType, selectedDesign.linkedId);
                    }
                }

                if (linkedChallenge != null)
                {
                    // A link whose challenge module differs from the design type is dropped, and
                    // the cleared metadata is saved.
                    if (selectedDesign.designType != linkedChallenge.module)
                    {
                        selectedDesign.linkedId = -1;
                        selectedDesign.linkedTitle = string.Empty;
                        selectedDesign.challengeType = -1;
                        selectedDesign.SaveMetadata ();
                    }
                    else
                    {
                        // A matching challenge becomes active only if the user did not arrive
                        // through a challenge and the design is not a Hero.
                        if (ChallengeManager.Instance.cameThroughChallenge == false && selectedDesign.designType != EnuDesignType.Hero)
                        {
                            ChallengeManager.Instance.activeChallenge = linkedChallenge;
                        }
                    }
                }
            }

            designType = selectedDesign.designType;

            // The user owns the design if a temporary hero is being edited, or if they are the
            // author and are either customising or the design is unlocked, or if the active game
            // is a tutorial. For example, an author choosing Edit on their own locked design is
            // not an owner, unless a tutorial game is running.
            isDesignOwner = LoginManager.Instance.EditingTempHero || (selectedDesign.authorID == SocialManager.Instance.m_nUserID && (action == "Customise" || !selectedDesign.locked)) || (GameMaker.Instance.activeGame != null && GameMaker.Instance.activeGame.tutorial);

            if (designType == EnuDesignType.Hero || designType == EnuDesignType.HeroLook)
            {
                // Moves the editor hero onto HeroEditor's hidden layer while the hero design is
                // prepared.
                NGUITools.SetLayer (ReferenceManagerSplash.Instance.editorHero.gameObject, LayerMask.NameToLayer (HeroEditor.Instance.hiddenHeroMask));
            }

            HeroEditor.Instance.leavingCustomPart = false;
        }
        else if (action == "Resume" && ShapeManager.Instance.lastEditedDesignId != "")
        {
            Challenge linkedChallenge = null;
            // Resume reads the challenge fields from selectedDesign, but the type and owner come
            // from the last edited design. Here the LoadChallenge fallback runs without an
            // ownership check.
            if (selectedDesign.challengeType == 3)
            {

                yield return StartCoroutine (ChallengeManager.Instance.GetCustomChallenge (selectedDesign.linkedId));

                if (ChallengeManager.Instance.customChallenges.ContainsKey (selectedDesign.linkedId))
                {
                    linkedChallenge = ChallengeManager.Instance.customChallenges [selectedDesign.linkedId];
                }
            }
            else
            {
                linkedChallenge = ChallengeManager.Instance.GetChallengeByDesignId (selectedDesign.globalUID);

                if (linkedChallenge == null)
                {
                    linkedChallenge = ChallengeManager.Instance.LoadChallenge (selectedDesign.challengeType, selectedDesign.linkedId);
                }
            }

            if (linkedChallenge != null)
            {
                ChallengeManager.Instance.activeChallenge = linkedChallenge;
            }

            designType = GetDesign (ShapeManager.Instance.lastEditedDesignId).designType;
            isDesignOwner = GetDesign (ShapeManager.Instance.lastEditedDesignId).authorID == SocialManager.Instance.m_nUserID && (action == "Customise" || !selectedDesign.locked);
        }
        else
        {
            // Creation always makes the user the owner and leaves no selected design. A Resume
            // with no last edited id also lands here.
            selectedDesign = null;
            designType = setModule != EnuDesignType.NoModule ? setModule : currentModule;
            action = "Create";
            isDesignOwner = true;
        }

        if (PrinterManager.Instance != null)
        {
            // Only new designs outside the Avatar module are marked non-printable.
            PrinterManager.Instance.SetDesignPrintable (action != "Create" || currentModule == EnuDesignType.Avatar);
        }

        // ConfigureEditor must run before LoadDesign, because it sets ownerOfCurrentDesign and the
        // panels that loading relies on.
        ConfigureEditor (designType, isDesignOwner);

        // While drawers are still empty, the matching panel shows its shapes-loading spinner.
        if (!PopulateAssets.Instance.hasPopulatedDrawers)
        {
            if (DesignInfo.IsShaperEditor (designType) && ShapePanelManager.Instance != null)
            {
                ShapePanelManager.Instance.shapesLoadingIndicator.SetActive (true);
            }
            else if (designType == EnuDesignType.Voxel && VoxelPanelManager.Instance != null)
            {
                VoxelPanelManager.Instance.shapesLoadingIndicator.SetActive (true);
            }
        }

        // Clears the doodler model and curves so nothing from the previous design remains visible.
        if (ReferenceManagerEditor.Instance.doodlerPainter)
        {
            ReferenceManagerEditor.Instance.doodlerPainter.ClearModel ();
            ReferenceManagerEditor.Instance.doodlerPainter.ClearCurves (true);
        }

        Debug.Log ("GoToEditor in module " + designType.ToString () + "with action " + action);

        if (designType == EnuDesignType.Hero)
        {
            HeroEditor.Instance.MakeHeroPartsClickable ();
        }

        DesignInfo canvasInfo = null;

        if (action == "Customise" || action == "Edit")
        {
            canvasInfo = selectedDesign;

            // Customising someone's design counts as a duplicate, except when loading for
            // gameplay.
            if (action == "Customise" && designLoadReason != DesignLoadReason.playGame)
            {
                duplicatedOthersDesign = true;
            }

            // If the selected copy has no data, a cached copy with loaded data from GetDesign is
            // used instead.
            if (!canvasInfo.isDataLoaded)
            {
                var tempDesign = GetDesign (canvasInfo.globalUID);

                if (tempDesign != null && tempDesign.isDataLoaded)
                {
                    canvasInfo = tempDesign;
                }
            }

            if (canvasInfo.isDataLoaded)
            {
                if (ShapeManager.Instance != null)
                {
                    // The fifth argument tells LoadDesign whether the design is being customised.
                    // Its return value decides the editable state passed to FinishGoingToEditor.
                    bool shouldBeEditable = ShapeManager.Instance.LoadDesign (canvasInfo, button, null, canvasInfo.designType, action == "Customise", true);
                    FinishGoingToEditor (shouldBeEditable);
                }
                else
                {
                    // With no ShapeManager the editor scene is not loaded yet. The load is handed
                    // to LoginManager to run after that scene loads.
                    ShowLoadingIndicator ();
                    LoginManager.Instance.SetDesignToLoadAfterLoadingEditorScene (button, canvasInfo.designType);
                }
            }
            else
            {
                // Missing data is requested from SocialManager. The receiver is the clicked
                // button, or the Competition object while browsing entries.
                if (Competition.Instance.browsingCompetitionEntries == false)
                {
                    SocialManager.Instance.GetDesignData (canvasInfo.globalUID, button);
                }
                else
                {
                    SocialManager.Instance.GetDesignData (canvasInfo.globalUID, Competition.Instance.gameObject);
                }
            }
        }
        else if (action == "Resume" && ShapeManager.Instance.lastEditedDesignId != "")
        {
            canvasInfo = GetDesign (ShapeManager.Instance.lastEditedDesignId);
            // Resume always loads as a Shaper design.
            bool shouldBeEditable = ShapeManager.Instance.LoadDesign (canvasInfo, button, null, EnuDesignType.Shaper, false, true);
            FinishGoingToEditor (shouldBeEditable);
        }
        else
        {
            // New designs use this manager's own object as the sender, since no button is
            // involved.
            GameObject tempButton = gameObject;

            if (ShapeManager.Instance != null)
            {
                if (designType == EnuDesignType.Avatar)
                {
                    Controller.Instance.ShowGenderPanel ();
                }

                if (designType == EnuDesignType.Hero || designType == EnuDesignType.HeroLook)
                {
                    // Waits frame by frame until the editor hero exists, then loads the design
                    // ShapeManager supplies.
                    while (ReferenceManagerSplash.Instance.editorHero == null)
                    {
                        yield return null;
                    }

                    canvasInfo = ShapeManager.Instance.GetDesign ();
                    bool shouldBeEditable = ShapeManager.Instance.LoadDesign (canvasInfo, ChallengeManager.Instance.gameObject, null, EnuDesignType.Shaper, false, true);
                    FinishGoingToEditor (shouldBeEditable);
                }
                else
                {
                    bool shouldBeEditable = ShapeManager.Instance.LoadDesign (null, tempButton, null, designType, true, true);
                    FinishGoingToEditor (shouldBeEditable);
                }
            }
            else
            {
                ShowLoadingIndicator ();
                LoginManager.Instance.SetDesignToLoadAfterLoadingEditorScene (tempButton, designType);
            }
            

            designFromGallery = false;
        }

        // Two frames pass so the loaded design settles before the drawers and buttons are
        // refreshed.
        yield return null;
        yield return null;

        // updates the user categories in the drawers
        if ((designType != EnuDesignType.Avatar &&
            designType != EnuDesignType.Doodler &&
            (currentModule != EnuDesignType.Competition || Competition.Instance.CanEditSelectedDesign ()))
            & isDesignOwner)
        {
            if (designType == EnuDesignType.Voxel)
            {
                // The voxel world takes the current palette colour, and the camera updates the
                // visibility of the design bounds.
                Singleton<World>.Instance.modifyTerrain.SelectColour (ReferenceManagerStart.Instance.currentColor);

                if (VoxelPanelManager.Instance != null)
                {
                    VoxelPanelManager.Instance.RefreshUserCategories ();
                }

                ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<CameraOrbit> ().HandleDesignBoundsVisibilty ();
            }
            else
            {
                ReferenceManagerStart.Instance.shapePanelManager.RefreshUserCategories ();
                ReferenceManagerStart.Instance.shapePanelManager.SetFinishSkin (designType);
            }
        }

        if (canvasInfo != null)
        {
            Debug.Log ("Design " + canvasInfo.globalUID + (canvasInfo.isSynced ? " is synced" : " isnot synced"));
        }

        // Undo, redo and clear buttons are refreshed in both the shape and voxel editors.
        ShapeManager.Instance.RefreshUndoRedoClearButtons ();
        Singleton<World>.Instance.modifyTerrain.RefreshUndoRedoClearButtons ();

        if (ShapePanelManager.Instance)
        {
            ShapePanelManager.Instance.EnableDisableShaperExclusiveButtons (DesignInfo.IsShaperEditor (designType));
        }
    }

    #endregion //Editor Handling
    #region Public and Private Methods

    /// <summary>
    /// Empties the search and featured lists and resets the gallery. A selected design is first put
    /// back into searchedDesigns so the open gallery item keeps its data. The current gallery is
    /// kept as previousGallery only when one exists.
    /// </summary>
    public void ClearGalleryItems ()
    {
        ClearSearchedDesigns ();
        ClearFeaturedDesigns ();

        if (selectedDesign != null && selectedGalleryItem != null)
        {
            searchedDesigns.Add (selectedDesign);
        }

        ResetGallery ();

        if (currentGallery != null)
        {
            previousGallery = currentGallery;
        }

        currentGallery = null;
    }

    #endregion //Public and Private Methods
}
