/*
 * Drives the design editor's tab bar, background colour controls, group selection and
 * finish-design flow, mostly by routing UI button presses to other singleton managers.
 * SetVisibleTab decides which panels, palette and tab buttons show for the loaded design and load
 * reason. The background handlers keep the sky colour, the highlighted swatch and the saved
 * original colour in step through ReferenceManagerStart. CompleteDesignButtonPressed runs a chain
 * of early exits and checks before opening one of two finish panels. Later cancel, end, share and
 * video calls reach whichever panel CurrentFinishPanel reports as in use.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using DataModel;
using SmartLocalization;
using System.Linq;

public partial class DesignManager : MonoBehaviour
{
    #region members

    public int gallerySearchLimit = 30;
    public float skyboxTint = -0.44f;
    public float platformTint = 0.25f;

    [HideInInspector] public string waitingOnHeroLookUid = "";

    //gallery data
    public string currentResultsForText = "";
    public string currentSearchDescription = "";
    public int currentModulePopupIndex = (int)EnuDesignType.Unreal;
    public OrderedDict<string, DesignInfo> ownedDesigns = new OrderedDict<string, DesignInfo>();
    public List<DesignInfo> searchedDesigns = new List<DesignInfo>();
    public List<DesignInfo> previewedDesigns = new List<DesignInfo>();
    public List<DesignInfo> featuredDesigns = new List<DesignInfo>();
    public List<DesignInfo> recentlyUsedDesigns = new List<DesignInfo>();
    public LinkedList<string> recentlyUsedDesignKeys = new LinkedList<string>();
    /// <summary>
    /// Starts at -1, a value no real count can take.
    /// </summary>
    public int totalFeaturedDesigns = -1;

    //reasons for loading a design in the editor
    public enum DesignLoadReason { normal, saveImage, recordVideo, showReplay, doAR, playGame, editTemplate, matchReplay };

    //keep track of GUIText items on designs before and after search result
    [HideInInspector]
    public List<GameObject> browserItemList = new List<GameObject>();
    //separate list to keep track of local designs that would go in
    //there but are not there anymore - otherwise, the "offline" designs
    //remain in the browser and are a bit silly!
    [HideInInspector]
    public List<DesignInfo> localDesignList = new List<DesignInfo>();

    [HideInInspector]
    public EnuDesignType currentModule = EnuDesignType.NoModule;
    /// <summary>
    /// Both coordinates start at positive infinity, which no finite position can equal.
    /// </summary>
    [HideInInspector]
    public Vector2 locationForNewDesign = new Vector2(float.PositiveInfinity, float.PositiveInfinity);
    [HideInInspector]
    public string actionForNewDesign = "";

    public enum GalleryType { Regular, Hero };

    public enum PlatformState { Grid, Solid, None };

    public int currentGalleryEndIndex = 16;
    List<IEnumerator> _showDesignsIEnumerators = new List<IEnumerator>();
    /// <summary>
    /// Starts at -1, a value no real count can take.
    /// </summary>
    public int thisGalleryCompleteItemCount = -1;
    private string previousSearchOptions = "";


    public float cameraSpinSpeed = 20.0f;
    public Vector3 minBaseSize = new Vector3(20, 20, 20);
    public Vector3 maxBaseSize = new Vector3(100, 100, 100);

    /// <summary>
    /// Five minutes. CompleteDesignButtonPressed warns when a curriculum or auto-pass challenge
    /// design is finished sooner than this after its creation date.
    /// </summary>
    System.TimeSpan minimumEffortTime = new System.TimeSpan(0, 5, 0);
    #endregion

    #region module selection and complete design buttons
    /// <summary>
    /// Shows the panel that belongs to the pressed tab button and hides the rest. It also recolours
    /// the tabs and decides whether the palette, challenge tab and printer tab are visible.
    /// </summary>
    public void SetVisibleTab(UIButton button)
    {
        // Falls back to NoModule when no design is loaded, so the checks below still run without a
        // design.
        var moduleType = ShapeManager.Instance.GetDesign() == null ? EnuDesignType.NoModule : ShapeManager.Instance.GetDesign().designType;

        // On every tab switch an open category panel is closed, for shaper editors here and for
        // voxel designs through their own panel manager below.
        if (DesignInfo.IsShaperEditor(moduleType))
        {
            if (ShapePanelManager.Instance != null && ShapePanelManager.Instance.categoryRootPanel.activeSelf)
            {
                ShapePanelManager.Instance.CloseCategoryPanel();
            }
        }
        //Voxel specific tab hiding
        else if (moduleType == EnuDesignType.Voxel)
        {
            if (VoxelPanelManager.Instance != null && VoxelPanelManager.Instance.categoryRootPanel.activeSelf)
            {
                VoxelPanelManager.Instance.CloseCategoryPanel();
            }
			// The block size panel shows only on the tools tab, and only while no game is active.
			ReferenceManagerStart.Instance.blockSizePanel
				.SetActive(button == ReferenceManagerStart.Instance.toolsTabButton && GameMaker.Instance.activeGame == null);
        }
        //Spiral Kit
        if (GameMaker.Instance.activeGame != null && GameMaker.Instance.activeGame is GameKit)
        {
            (GameMaker.Instance.activeGame as GameKit).DeselectItemObject();
        }

        // Each panel is active only when its own tab button was pressed. The challenge panel also
        // stays hidden when the design was loaded to play a game.
        ReferenceManagerStart.Instance.workspacePanel.SetActive(button == ReferenceManagerStart.Instance.workspaceTabButton);

        ReferenceManagerStart.Instance.challengePanel.SetActive(button == ReferenceManagerStart.Instance.challengeTabButton &&
            designLoadReason != DesignLoadReason.playGame);

        ReferenceManagerStart.Instance.printerPanel.SetActive(button == ReferenceManagerStart.Instance.printerTabButton);
        // The now-printing panel is refreshed whenever the printer tab ends up visible.
        if (ReferenceManagerStart.Instance.printerPanel.activeSelf)
        {
            PrinterManager.Instance.UpdateNowPrintingPanel();
        }

        // A popup tutorial keyed by the active challenge's English title lets the palette show
        // even when Competition reports the design as not editable.
        bool popupTutorialActive = ChallengeManager.Instance.activeChallenge != null &&
                                    PopupTutorials.Instance.PopupTutorialExists(ChallengeManager.Instance.activeChallenge.englishTitle);

        GameObject palette = ReferenceManagerStart.Instance.paletteButtons[0].transform.parent.gameObject;
        var designType = ShapeManager.Instance.GetDesign() != null ?
                                        ShapeManager.Instance.GetDesign().designType : EnuDesignType.NoModule;
        // Example: pressing the tools tab for an editable shaper design loaded normally shows the
        // palette. The same press hides it for a Hero design or for a playGame or showReplay load
        // reason.
        palette.SetActive(button == ReferenceManagerStart.Instance.toolsTabButton &&
                          (popupTutorialActive || Competition.Instance.CanEditSelectedDesign()) &&
                          designType != EnuDesignType.Avatar &&
                          designType != EnuDesignType.Hero &&
                          designType != EnuDesignType.HeroLook &&
                          designType != EnuDesignType.Doodler &&
                          designLoadReason != DesignLoadReason.playGame &&
                          designLoadReason != DesignLoadReason.showReplay);

        // The challenge tab is hidden when there is no active challenge. It is also hidden when
        // the active challenge has idx 0 and the design type's numeric value is 100 or more.
        var inChallenge = ChallengeManager.Instance.activeChallenge != null && ChallengeManager.Instance.activeChallenge.idx == 0;
        bool hideChallengeTab = inChallenge && (int)designType >= 100;
        ReferenceManagerStart.Instance.challengeTabButton.gameObject.SetActive(ChallengeManager.Instance.activeChallenge != null && !hideChallengeTab);

        // The pressed tab gets the light tab colour and the others the darker text colour. Both
        // the sprite colour and the button's default colour are set, so the button's normal state
        // keeps the same tint.
        Color greyTabColor = new Color(242f / 255f, 242f / 255f, 244f / 255f);
        Color greyTextColor = new Color(165f / 255f, 169f / 255f, 171f / 255f);

        ReferenceManagerStart.Instance.printerTabButton.gameObject.SetActive(PrinterManager.Instance.showPrinterTab);

        ReferenceManagerStart.Instance.workspaceTabButton.GetComponent<UISprite>().color =
            button == ReferenceManagerStart.Instance.workspaceTabButton ? greyTabColor : greyTextColor;

        ReferenceManagerStart.Instance.workspaceTabButton.GetComponent<UIButton>().defaultColor =
            button == ReferenceManagerStart.Instance.workspaceTabButton ? greyTabColor : greyTextColor;

        ReferenceManagerStart.Instance.toolsTabButton.GetComponent<UISprite>().color =
            button == ReferenceManagerStart.Instance.toolsTabButton ? greyTabColor : greyTextColor;

        ReferenceManagerStart.Instance.toolsTabButton.GetComponent<UIButton>().defaultColor =
            button == ReferenceManagerStart.Instance.toolsTabButton ? greyTabColor : greyTextColor;

        // The challenge tab uses white rather than the light grey when selected.
        ReferenceManagerStart.Instance.challengeTabButton.GetComponent<UISprite>().color =
            button == ReferenceManagerStart.Instance.challengeTabButton ? Color.white : greyTextColor;

        ReferenceManagerStart.Instance.challengeTabButton.GetComponent<UIButton>().defaultColor =
            button == ReferenceManagerStart.Instance.challengeTabButton ? Color.white : greyTextColor;

        // Leaving the challenge tab hides the challenge get-started button, and this method never
        // shows it again.
        if (button != ReferenceManagerStart.Instance.challengeTabButton)
        {
            ChallengeManager.Instance.challengeGetStartedButton.SetActive(false);
        }
    }

    //the kind of BACKGROUND button that per the settings should be highlighted needs to
    //be taken external to the ReferenceManager since on a change of language all of its
    //script components are reset
    public void UpdateSelectedBgColorButton(string hexColor)
    {
        // A null colour leaves the current highlight untouched. A value without a leading '#' gets
        // one, so a stored string such as FF0000 parses as an HTML colour.
        if (hexColor == null)
        {
            return;
        }
        else if (!hexColor.StartsWith("#"))
        {
            hexColor = "#" + hexColor;
        }

        Color savedColor;
        ColorUtility.TryParseHtmlString(hexColor, out savedColor);

        // idx stays -1 when no swatch matches, which switches off every highlight and clears the
        // selected button below.
        int idx = -1;
        for (int bIdx = 0; bIdx < ReferenceManagerStart.Instance.bgColorButtons.Length; bIdx++)
        {
            Color buttonColor = ReferenceManagerStart.Instance.bgColorButtons[bIdx].transform.Find("color").GetComponent<UISprite>().color;

            Vector3 diff = new Vector3((savedColor.r - buttonColor.r),
                                       (savedColor.g - buttonColor.g),
                                       (savedColor.b - buttonColor.b));

            // Matching uses squared RGB distance and ignores alpha. A difference of 0.05 on each
            // channel gives 0.0075 and matches, while 0.06 on each gives 0.0108 and does not. The
            // first matching swatch wins.
            if (diff.sqrMagnitude < 0.01f)
            {
                idx = bIdx;
                break;
            }
        }

        // Child 0 of each swatch is its highlight, and only the matched one is switched on.
        for (int bIdx = 0; bIdx < ReferenceManagerStart.Instance.bgColorButtons.Length; bIdx++)
        {
            ReferenceManagerStart.Instance.bgColorButtons[bIdx].transform.GetChild(0).gameObject.SetActive(bIdx == idx);
        }

        if (idx == -1)
        {
            ReferenceManagerStart.Instance.selectedBgColorButton = null;
        }
        else
        {
            ReferenceManagerStart.Instance.selectedBgColorButton = ReferenceManagerStart.Instance.bgColorButtons[idx];
        }
    }
    #endregion
    #region background panel
    /// <summary>
    /// Pressing a swatch that is both the stored selected button and close to the current sky
    /// colour opens the custom picker on that colour. Any other press selects the swatch, applies
    /// its colour and moves the highlight to it.
    /// </summary>
    public void BackgroundColorButtonPressed(UIButton button)
    {
        //get the color of the button background color currently being used from the same sky material
        //as the home screen uses
        Color skyMatColor = ReferenceManagerSplash.Instance.home3DSceneBackground.gradientTop;
        Color buttonColor = button.transform.Find("color").GetComponent<UISprite>().color;

        // This check uses a looser threshold of 0.05, so one channel can differ by up to about
        // 0.22 (0.22 squared is 0.0484) and still count as the current sky colour.
        Vector3 diff = new Vector3((skyMatColor.r - buttonColor.r),
                                   (skyMatColor.g - buttonColor.g),
                                   (skyMatColor.b - buttonColor.b));

        //if this is the currently selected background color, open the advanced color
        //picker instead of selecting this color
        if (diff.sqrMagnitude < 0.05f && button == ReferenceManagerStart.Instance.selectedBgColorButton)
        {
            if (ShapeManager.Instance.GetDesign() != null)
            {
                AnalyticsManager.Instance.LogEvent(ShapeManager.Instance.GetFriendlyModuleName(ShapeManager.Instance.GetDesign().designType) + ":OpenBackgroundColourPicker");
            }
            // origColor is captured before the picker opens, so RevertBackgroundColor can restore
            // it and CloseBackgroundColorPanel can compare against it.
            ReferenceManagerStart.Instance.origColor = buttonColor;
            ReferenceManagerStart.Instance.backgroundCustomColorPanel.SetActive(true);
            ReferenceManagerStart.Instance.backgroundCustomColorPicker.activeColor = buttonColor;
            ReferenceManagerStart.Instance.backgroundCustomColorPicker.RefreshCursor();

            // The shields over the tab buttons stay up until CloseBackgroundColorPanel lowers
            // them.
            ToggleShieldOnTabButtons(true);
        }
        else
        {
            if (ShapeManager.Instance.GetDesign() != null)
            {
                AnalyticsManager.Instance.LogEvent(ShapeManager.Instance.GetFriendlyModuleName(ShapeManager.Instance.GetDesign().designType) + ":Button:BackgroundColour");
            }
            // The selection is stored before the colour is applied, so a second press on this same
            // swatch takes the picker branch.
            ReferenceManagerStart.Instance.selectedBgColorButton = button;
            SetBackgroundColor(buttonColor);

            foreach (UIButton colButton in ReferenceManagerStart.Instance.bgColorButtons)
            {
                colButton.transform.GetChild(0).gameObject.SetActive(colButton == button);
            }
        }
    }

    /// <summary>
    /// Reverting first means the sky already equals origColor when the panel closes, so the cancel
    /// analytics event is logged.
    /// </summary>
    public void CancelBackgroundColorChange()
    {
        RevertBackgroundColor();
        CloseBackgroundColorPanel();
    }

    /// <summary>
    /// Restores the sky, the selected swatch's own colour and the picker cursor to origColor, using
    /// the selectedBgColorButton set by the last swatch press.
    /// </summary>
    public void RevertBackgroundColor()
    {
        SetBackgroundColor(ReferenceManagerStart.Instance.origColor);

        ReferenceManagerStart.Instance.selectedBgColorButton.transform.Find("color").GetComponent<UISprite>().color = ReferenceManagerStart.Instance.origColor;

        ReferenceManagerStart.Instance.backgroundCustomColorPicker.activeColor = ReferenceManagerStart.Instance.origColor;
        ReferenceManagerStart.Instance.backgroundCustomColorPicker.RefreshCursor();
    }
    /// <summary>
    /// Logs a cancel event only when the sky top colour equals origColor, meaning no new colour
    /// remains applied. Either way the picker hides and the tab shields drop.
    /// </summary>
    public void CloseBackgroundColorPanel()
    {
        var sky = ReferenceManagerSplash.Instance.home3DSceneBackground.gradientTop;
        if (sky == ReferenceManagerStart.Instance.origColor)
        {
            if (ShapeManager.Instance.GetDesign() != null)
            {
                AnalyticsManager.Instance.LogEvent(ShapeManager.Instance.GetFriendlyModuleName(ShapeManager.Instance.GetDesign().designType) + ":CancelBackgroundColor");
            }
        }
        ReferenceManagerStart.Instance.backgroundCustomColorPanel.SetActive(false);
        ToggleShieldOnTabButtons(false);
    }

    /// <summary>
    /// Called with true when the colour picker opens and with false when it closes.
    /// </summary>
    public void ToggleShieldOnTabButtons(bool active)
    {
        //disable or enable the shields over the tab buttons
        foreach (GameObject go in ReferenceManagerStart.Instance.tabShields)
        {
            go.SetActive(active);
        }
    }


    #endregion
    #region tabs
    /// <summary>
    /// This method and the next are button handlers that forward to the ShapeManager methods of the
    /// same name.
    /// </summary>
    public void ApplyChangesFromSpecialMode()
    {
        ShapeManager.Instance.ApplyChangesFromSpecialMode();
    }

    public void CancelSpecialMode()
    {
        ShapeManager.Instance.CancelSpecialMode();
    }

    /// <summary>
    /// Selects every canvas shape that is not yet selected. An undo snapshot of all shapes is taken
    /// before any change, but only when grouping is not already active. OnSelectionChanged runs
    /// once after the loop, and not at all if every shape was already selected.
    /// </summary>
    public void GroupSelectAll()
    {
        bool changedSelection = false;
        if (!ShapeManager.Instance.groupingActive)
        {
            ShapeManager.Instance.AddToUndo(ShapeManager.Instance.shapeCanvas.shapes, UndoRedoType.GroupChanged);
        }
        var shapes = ShapeManager.Instance.shapeCanvas.shapes;
        for (int i = 0; i < shapes.Count; i++)
        {
            var shape = shapes[i];
            if (!ShapeManager.Instance.selectedShapes.Contains(shape))
            {
                ShapeManager.Instance.SelectOrDeselectShape(shape, true);
                changedSelection = true;
            }
        }
        if (changedSelection)
        {
            ShapeManager.Instance.OnSelectionChanged();
        }
    }

    /// <summary>
    /// Mirrors GroupSelectAll for deselection. Each selected shape goes to SelectOrDeselectShape,
    /// except the shape returned by GetGroupKing(""), which is left selected.
    /// </summary>
    public void GroupDeselectAll()
    {
        bool changedSelection = false;
        if (!ShapeManager.Instance.groupingActive)
        {
            ShapeManager.Instance.AddToUndo(ShapeManager.Instance.shapeCanvas.shapes, UndoRedoType.GroupChanged);
        }
        var shapes = ShapeManager.Instance.shapeCanvas.shapes;
        for (int i = 0; i < shapes.Count; i++)
        {
            var shape = shapes[i];
            if (ShapeManager.Instance.selectedShapes.Contains(shape) &&
                shape != ShapeManager.Instance.GetGroupKing(""))
            {
                ShapeManager.Instance.SelectOrDeselectShape(shape, true);
                changedSelection = true;
            }
        }
        if (changedSelection)
        {
            ShapeManager.Instance.OnSelectionChanged();
        }
    }

    /// <summary>
    /// Returns true for a null design. Shaper designs and designs whose type value is 0 count as
    /// empty with no canvas shapes, voxel designs when World reports empty, and doodler designs
    /// when they have no curves. Any other type counts as not empty.
    /// </summary>
    public bool DesignIsEmpty(DesignInfo editedDesign)
    {
        if (editedDesign == null)
        {
            return true;
        }

        bool empty = false;

        if (DesignInfo.IsShaperEditor(editedDesign.designType) ||
            editedDesign.designType == 0)
        {
            if (ShapeManager.Instance.shapeCanvas.shapes.Count == 0)
            {
                empty = true;
            }
        }
        if (editedDesign.designType == EnuDesignType.Voxel && World.Instance.IsDesignEmpty())
        {
            empty = true;
        }
        if (editedDesign.designType == EnuDesignType.Doodler)
        {
            if (DoodlerIO.Instance.painter.Doodle.curves.Count == 0)
            {
                empty = true;
            }
        }

        return empty;
    }

    /// <summary>
    /// GetComponentsInChildren with true includes inactive children and the root itself, so the
    /// whole hierarchy gets the layer.
    /// </summary>
    public void SetLayerRecursively(GameObject go, int layerNumber)
    {
        foreach (var transform in go.GetComponentsInChildren<Transform>(true))
        {
            transform.gameObject.layer = layerNumber;
        }
    }

    /// <summary>
    /// Handles the too-fast warning popup. A false response finishes the design with the effort
    /// check skipped, and a true response leaves the editor open.
    /// </summary>
    public void DoSomeMoreDesign(bool response)
    {
        if (!response)
        {
            CompleteDesignButtonPressed(true);
        }
    }

    /// <summary>
    /// Runs the finish steps in order and returns at the first case that applies: hero part
    /// editing, a paused game, an empty design, or a challenge finished too quickly. Analytics,
    /// challenge completion, template clearing and UI teardown happen only past all of these,
    /// before a finish panel opens.
    /// </summary>
    public void CompleteDesignButtonPressed(bool ignoreEffortCheck = false)
    {
        // Shapes are deselected first, even on the early-exit paths.
        ShapeManager.Instance.DeselectAllShapes();
        if (HeroEditor.Instance.inPartSubedit)
        {
            // While a hero part is being edited, Finish saves that part instead of finishing the
            // design.
            HeroEditor.Instance.SavePartPressed();
            return;
        }

        // With a paused game, Finish only goes back through the login manager, and does nothing
        // when that game is starting a challenge.
        if (GameMaker.Instance.pausedGame != null)
        {
            if (!(GameMaker.Instance.pausedGame as GameKit).startingChallenge)
            {
                LoginManager.Instance.OnBackButtonClicked();
            }
            return;
        }

        var designType = ShapeManager.Instance.GetDesign().designType;

        Debug.Log("Complete design. Current time: " + System.DateTime.Now + " start time: " + ShapeManager.Instance.GetDesign().creationDate);
        Debug.Log("  Build time: " + (System.DateTime.Now - ShapeManager.Instance.GetDesign().creationDate));
        // Empty designs log the finish event with value 1 and stop. Finished designs log the same
        // event with value 0 further down.
        if (DesignIsEmpty(ShapeManager.Instance.GetDesign()))
        {
            AnalyticsManager.Instance.LogEvent(ShapeManager.Instance.GetFriendlyModuleName(designType) + ":Button:Finish", 1f);
            return;
        }

        // Example: a curriculum challenge design created 3 minutes ago gives 3 < 5 minutes, so the
        // wait popup appears. At 6 minutes, with ignoreEffortCheck true, or for the onboarding
        // dummy challenge, the popup is skipped.
        if (!ignoreEffortCheck &&
            ChallengeManager.Instance.activeChallenge != null &&
            (ChallengeManager.Instance.activeChallenge.challengeType == Challenge.ChallengeType.curriculum ||
            ChallengeManager.Instance.activeChallenge.challengeType == Challenge.ChallengeType.autoPass) &&
            System.DateTime.Now - ShapeManager.Instance.GetDesign().creationDate < minimumEffortTime &&
            ChallengeManager.Instance.activeChallenge != Onboarding.Instance.dummyCurriculumChallenge)
        {
            Debug.Log("Too fast. Try again!");
            var localization = LanguageManager.Instance;
            var header = localization.GetTextValue("WaitPopupHeader");
            var message = localization.GetTextValue("WaitPopupContent");
            // The popup is given this object and the name DoSomeMoreDesign as its response
            // handler.
            PopupManager.Instance.ShowYesNoPopup(header, message, "YES", "NO", gameObject, "DoSomeMoreDesign",
                                                 PopupType.warning, 10, false, false);
            return;
        }

        AnalyticsManager.Instance.LogEvent(ShapeManager.Instance.GetFriendlyModuleName(designType) + ":Button:Finish", 0f);

        if (PopupTutorials.Instance.PopupTutorialActive)
        {
            PopupTutorials.Instance.NextPressed(false);
        }

        // Curriculum challenges, and any challenge while offline, are completed directly. Online
        // user challenges are updated with their current status instead, and other types are left
        // untouched.
        if (ChallengeManager.Instance.activeChallenge != null)
        {
            if (ChallengeManager.Instance.activeChallenge.challengeType == Challenge.ChallengeType.curriculum ||
                SocialManager.Instance.m_bIsConnectedToInternet == false)
            {
                ChallengeManager.Instance.CompleteActiveChallenge();
            }
            //mark the associated user challenge as complete
            else if (ChallengeManager.Instance.activeChallenge.challengeType == Challenge.ChallengeType.user)
            {
                MakerAssets.Instance.UpdateUserChallenge(ChallengeManager.Instance.activeChallenge,
                                                         SocialManager.Instance.m_nUserID,
                                                         "", ChallengeManager.Instance.activeChallenge.Status);
            }
        }

        // Any template design being edited, for a challenge or for a game in editing state, is
        // cleared.
        if (ChallengeBrowser.Instance.editingTemplateDesign)
        {
            ChallengeBrowser.Instance.SetTemplateDesign(null, false);
        }

        if ((GameMaker.Instance.activeGame != null) && (GameMaker.Instance.gameState == GameState.Editing))
        {
            GameMaker.Instance.activeGame.SetTemplateDesign(null);
        }

        if (ReferenceManagerStart.Instance.challengePanel.activeSelf)
        {
            ReferenceManagerStart.Instance.challengePanel.SetActive(false);
        }
        //close the help panel here rather than in close editor, so that it closes 
        //for challenge-generated designs, which also call close editor
        HelpManager.Instance.CloseMoviePanel();

        // For avatars the animation is paused, and animationWasPlaying records that it had been
        // playing.
        if (ShapeManager.Instance.GetDesign().designType == EnuDesignType.Avatar)
        {
            ReferenceManagerStart.Instance.completeAvatarButton.SetActive(false);
            Controller.Instance.HideUIPanels();
            if (Controller.Instance.umaData != null &&
                 Controller.Instance.umaData.umaGenerator != null &&
                 Controller.Instance.umaData.umaGenerator.animatorPlaying)
            {
                Controller.Instance.avatarAnimation.Pause();
                Controller.Instance.avatarAnimation.animationWasPlaying = true;
            }
        }
        // The tab bar and the editor slide panel are hidden before either finish panel opens.
        ReferenceManagerStart.Instance.tabButtonParent.SetActive(false);
        ShapeManager.Instance.ShowHideEditorSlidePanel(false);

        // The competition panel is used only when the loaded design's globalUID matches the user's
        // submission in the current competition.
        if (Competition.Instance.currentCompetitionDetails != null &&
            Competition.Instance.currentCompetitionDetails.userSubmission != null &&
            Competition.Instance.currentCompetitionDetails.userSubmission.design_id == ShapeManager.Instance.GetDesign().globalUID)
        {
            competitionFinishPanel.OpenOnCurrentDesign();
        }
        else
        {
            regularFinishPanel.OpenOnCurrentDesign();
        }
        
    }

    /// <summary>
    /// Does nothing when neither finish panel is in use.
    /// </summary>
    public void CancelCompleteDesign(bool slideInPanel)
    {
        if (CurrentFinishPanel != null)
        {
            CurrentFinishPanel.Close(slideInPanel);
        }
    }

    public void EndCompleteDesignProcess(bool skipGallery = false, bool viewMoreChallengeDesigns = false) {
        if (CurrentFinishPanel != null)
        {
            CurrentFinishPanel.EndCompleteDesignProcess(skipGallery, viewMoreChallengeDesigns);
        }
    }

    /// <summary>
    /// Checks the regular panel before the competition panel, so if both were marked in use the
    /// regular one is returned, and it is null when neither is. The cancel, end, share and video
    /// methods all route through it.
    /// </summary>
    public FinishPanel CurrentFinishPanel {
        get {
            if (regularFinishPanel.inUse) {
                return regularFinishPanel;
            } else if (competitionFinishPanel.inUse) {
                return competitionFinishPanel;
            } else {
                return null;
            }
        }
    }

    public void SubmitSelectedGalleryItemDescription()
    {
        SubmitDesignDescription(false);
    }

    /// <summary>
    /// Takes the text from the focused NGUI input when there is one, removing its focus, and
    /// otherwise from the polaroid description field. From the finish flow it edits the loaded
    /// design, and from the gallery it edits selectedDesign.
    /// </summary>
    public void SubmitDesignDescription(bool fromCompleteProcess = true)
    {
        //if no design selected, operate on what's been loaded in the editor
        //otherwise, operate on any selection

        var designDescription = "";

        if (UIInput.current != null)
        {
            designDescription = UIInput.current.value;
            UIInput.current.RemoveFocus();
        }
        else
        {
            designDescription = ReferenceManagerStart.Instance.polaroidDescriptionInput.value;
        }

        DesignInfo dInfo = fromCompleteProcess ? ShapeManager.Instance.GetDesign() : selectedDesign;

        // An empty description never overwrites and an unchanged one is not saved. Otherwise the
        // modification date is set, lastChangeSaveTime is copied from the design's lastChange, and
        // the design is saved through HandleSocialEvents.
        if (designDescription != "" && dInfo.description != designDescription)
        {
            AnalyticsManager.Instance.LogEvent((fromCompleteProcess ? "Finish" : "SGI:Design:DescriptionChanged"), -1);
            dInfo.description = designDescription;
            dInfo.modificationDate = System.DateTime.Now;
            ShapeManager.Instance.lastChangeSaveTime = dInfo.lastChange;
            HandleSocialEvents.Instance.SaveChanges(dInfo);
        }

        // In the finish tutorial, a non-empty title plus all step shields active advances to the
        // next complete step.
        if (fromCompleteProcess && CompleteStepsHandler.Instance.tutorial &&
            ReferenceManagerStart.Instance.polaroidTitleInput.value != string.Empty &&
            CompleteStepsHandler.Instance.AllShieldsActive())
        {
            CompleteStepsHandler.Instance.AdvanceCompleteStep();
        }
    }

    /// <summary>
    /// Checks in order for at least 2 tokens, a non-empty broadcast message and the terms toggle.
    /// The first failing check pops in its error and returns, so only one error animates per press.
    /// Example: with 1 token the token error shows even when the message is also empty.
    /// </summary>
    public void DoActivityShare()
    {
        if (SocialManager.Instance.tokens < 2)
        {
            // Each error starts at zero scale, and iTween.Stop cancels any running tween before it
            // scales to full size over 0.5 seconds with an overshoot ease, so repeated presses
            // replay the pop.
            CompleteStepsHandler.Instance.broadcastErrorTokens.transform.localScale = Vector3.zero;
            CompleteStepsHandler.Instance.broadcastErrorTokens.SetActive(true);
            iTween.Stop(CompleteStepsHandler.Instance.broadcastErrorTokens);
            iTween.ScaleTo(CompleteStepsHandler.Instance.broadcastErrorTokens, iTween.Hash("scale", Vector3.one, "time", 0.5f, "easetype", "easeOutBack"));
            return;
        }

        if (CompleteStepsHandler.Instance.broadcastInput.value == string.Empty)
        {
            CompleteStepsHandler.Instance.descriptionError.transform.localScale = Vector3.zero;
            CompleteStepsHandler.Instance.descriptionError.SetActive(true);
            iTween.Stop(CompleteStepsHandler.Instance.descriptionError);
            iTween.ScaleTo(CompleteStepsHandler.Instance.descriptionError, iTween.Hash("scale", Vector3.one, "time", 0.5f, "easetype", "easeOutBack"));
            return;
        }

        if(!CompleteStepsHandler.Instance.broadcastTermsToggle.value)
        {
            CompleteStepsHandler.Instance.broadcastErrorTerms.transform.localScale = Vector3.zero;
            CompleteStepsHandler.Instance.broadcastErrorTerms.SetActive(true);
            iTween.Stop(CompleteStepsHandler.Instance.broadcastErrorTerms);
            iTween.ScaleTo(CompleteStepsHandler.Instance.broadcastErrorTerms, iTween.Hash("scale", Vector3.one, "time", 0.5f, "easetype", "easeOutBack"));
            return;
        }

        // All three errors are hidden once every check passes.
        CompleteStepsHandler.Instance.broadcastErrorTerms.SetActive(false);
        CompleteStepsHandler.Instance.broadcastErrorTokens.SetActive(false);
        CompleteStepsHandler.Instance.descriptionError.SetActive(false);
        SocialManager.Instance.ShareOnActivityFeed(CompleteStepsHandler.Instance.broadcastInput.value,
            ShapeManager.Instance.GetDesign().globalUID, HandleSocialEvents.Instance.gameObject);

        var localization = LanguageManager.Instance;
        var buttonOk = localization.GetTextValue("ButtonOk");

        PopupManager.Instance.ShowInfoPopup("Success!", "Your design will be reviewed and posted soon!", buttonOk, null, "", 
            PopupType.message, "", "", false);

        // Spends the same 2 tokens that the first check required.
        SocialManager.Instance.UsedTokens(2);

        CompleteStepsHandler.Instance.broadcastPanel.SetActive(false);

        // The broadcast panel closes and the active finish panel's root panel is shown again.
        CurrentFinishPanel.rootPanel.SetActive(true);
       
        MaskedMakers.Instance.ShowMaskedMakersOnCompleteScreen();

        // When the broadcast step is the current tutorial step, the tutorial advances. If the
        // record button is not showing, this is first marked as the last step.
        if (CompleteStepsHandler.Instance.buttonShields[(int)CompleteStepsHandler.CompleteButtons.Broadcast].activeSelf)
        {
            if (!CompleteStepsHandler.Instance.recordButton.activeSelf)
            {
                CompleteStepsHandler.Instance.hasDoneLastStep = true;
            }
            CompleteStepsHandler.Instance.AdvanceCompleteStep();
        }
    }
    #endregion
    #region video recording
    /// <summary>
    /// The video methods forward to the active finish panel and do nothing when none is in use.
    /// </summary>
    public void DeleteCapturedVideoConfirmation()
    {
        if (CurrentFinishPanel)
        {
            CurrentFinishPanel.DeleteCapturedVideoConfirmation();
        }
    }

    public void SaveCapturedVideoToDisk()
    {
        if (CurrentFinishPanel)
        {
            CurrentFinishPanel.SaveCapturedVideoToDisk();
        }
    }

    public void StartRecordingVideo()
    {
        if (CurrentFinishPanel)
        {
            CurrentFinishPanel.StartRecordingVideo();
        }
    }
    #endregion
}
