/*
 * Drives a Unity editor screen for drawing and editing a curve-based shape by connecting UI
 * buttons, a name field and a detail slider to the RuntimeEditor singleton that holds the curve.
 * CreateOrEditShape opens the editor, either blank or preloaded from MeshManager data for the
 * current shape id. The SaveChanges coroutine builds a mesh, attaches tags, closes the editor and
 * passes the mesh to ShapeCapture, while DiscardChanges closes it without building anything.
 * Yes/no popups receive this gameObject and the name of a public method here (DrawNewShape,
 * DrawNewShapeFromAdvanced, ConfirmCancelEditor), and that method takes the popup's bool answer.
 * Undo and redo use two stacks of ShapeEditorState snapshots, each captured by GetShapeStateBase
 * for just the property its change type affects.
 */
using DataModel;
using System.Collections;
using System.Collections.Generic;
using System;
using UnityEngine;

public class ShapeEditor : MonoBehaviour
{
    public UIButtonSelectable buttonTypeLine;
    public UIButtonSelectable buttonTypeShape;
    public UIButtonSelectable buttonPointSharp;
    public UIButtonSelectable buttonPointSmooth;
    public UIButtonSelectable buttonPointDelete;
    public UIButtonSelectable buttonAdvancedOptions;
    public GameObject advancedOptions;
    public GameObject editorAdditionalOptions;
    public GameObject curveOptions;
    public GameObject editorBackground;
    public UIButtonSelectable undoButton;
    public UIButtonSelectable redoButton;
    public UIInput inputName;
    public UISlider sliderOutlineWidth;
    /// <summary>
    /// Copied from the slider's isDragged when a drag finishes and again after OnSliderChange moves
    /// the slider back. OnSliderChange passes its negation as the third argument to
    /// SetAmountOfDetail.
    /// </summary>
    private bool bIsOutlineSliderDragged;

    public UIButtonSelectable buttonEdit;
    public UIButtonSelectable buttonCustomise;
    public UIButtonSelectable buttonShowControls;
    public UIButtonSelectable buttonDrawNew;
    public UIButtonSelectable buttonSnapToGrid;
    public UIButtonSelectable buttonIncreaseGridSize;
    public UIButtonSelectable buttonDecreaseGridSize;
    public GameObject gridSizeObject;
    public UILabel gridSizeLabel;
    public GameObject shapeDrawerDisableControls;
    public GameObject shapeEditorDisableControls;
    public UIButtonSelectable tipButton;
    public GameObject meshCreator;

    [HideInInspector]
    public bool showControlPoints = true;
    [HideInInspector]
    public bool snapToGrid;
    [HideInInspector]
    public bool drawShape = false;
    /// <summary>
    /// Changed in steps by IncrementOrDecrementGridSize. Starting from 10, the reachable values are
    /// 2, 4, 6, 8, 10, 20, 30 and so on up to 90.
    /// </summary>
    public int gridSize = 10;
    /// <summary>
    /// Set by CreateOrEditShape and read by SaveChanges to tell a new shape from an edit of the
    /// selected one.
    /// </summary>
    private bool bCreatingNewShape;
    /// <summary>
    /// An empty string means there is no stored shape to load. When the id is non-empty,
    /// CreateOrEditShape reads the shape's data from MeshManager, and ClearShapeId empties it
    /// again.
    /// </summary>
    private string sCurrentShapeId = "";
    /// <summary>
    /// Upper end of the curve detail range. Detail runs from 1 to this value and is mapped to the
    /// slider's 0 to 1.
    /// </summary>
    int MAX_CURVE_AMOUNT = 360;
    /// <summary>
    /// Tag texts copied from an edited mesh in CreateOrEditShape. SaveChanges re-adds them to the
    /// rebuilt mesh and then resets this to an empty array.
    /// </summary>
    private string[] aShapeTags;
    List<DataModel.DataModelTag> tagDatas = new List<DataModel.DataModelTag>();

    /// <summary>
    /// Assigned in Awake, so the most recently awakened editor becomes the static instance.
    /// </summary>
    private static ShapeEditor instance;
    public static ShapeEditor Instance
    {
        get { return instance; }
    }

    public string SelectedShapeId
    {
        get { return sCurrentShapeId; }
    }

    /// <summary>
    /// Always false in image maker mode. Otherwise it needs an instance whose meshCreator exists
    /// and is active.
    /// </summary>
    public static bool IsShapeEditorEnabled
    {
        get
        {
            if (SocialManager.Instance.isImageMaker)
                return false;

            return instance != null && instance.meshCreator != null && instance.meshCreator.activeSelf;
        }
    }

    /// <summary>
    /// The meshCreator falls back to the splash reference when it is unassigned. The first
    /// RuntimeEditor under it is initialised even when it is inactive, because of the true
    /// argument. This happens before this object deactivates itself in image maker mode.
    /// </summary>
    void Awake()
    {
        instance = this;

        if (meshCreator == null && ReferenceManagerSplash.Instance != null)
            meshCreator = ReferenceManagerSplash.Instance.meshCreator;

        RuntimeEditor[] aRuntimeEditors = meshCreator.GetComponentsInChildren<RuntimeEditor>(true);
        if (aRuntimeEditors != null && aRuntimeEditors.Length > 0)
            aRuntimeEditors[0].Init();

        if (SocialManager.Instance.isImageMaker)
            gameObject.SetActive(false);
    }

    /// <summary>
    /// When the undo and redo buttons are unassigned, the ones from ShapeManager are used instead.
    /// Both grid size buttons share one handler, which tells them apart by the sender.
    /// </summary>
    private void Start()
    {
        gridSizeLabel.text = gridSize.ToString();

        sliderOutlineWidth.onDragFinished += OnSliderDragFinished;

        if (undoButton == null)
            undoButton = ShapeManager.Instance.undoButton;

        if (redoButton == null)
            redoButton = ShapeManager.Instance.redoButton;

        if (buttonShowControls != null)
            UIEventListener.Get(buttonShowControls.gameObject).onClick += OnShowControlsButtonClicked;

        if (buttonSnapToGrid != null)
            UIEventListener.Get(buttonSnapToGrid.gameObject).onClick += OnSnapToGridButtonClicked;

        if (buttonIncreaseGridSize != null)
            UIEventListener.Get(buttonIncreaseGridSize.gameObject).onClick += IncrementOrDecrementGridSize;

        if (buttonDecreaseGridSize != null)
            UIEventListener.Get(buttonDecreaseGridSize.gameObject).onClick += IncrementOrDecrementGridSize;

        if (buttonAdvancedOptions != null)
            UIEventListener.Get(buttonAdvancedOptions.gameObject).onClick += OnAdvancedOptionsButtonClicked;

        if (buttonDrawNew != null)
            UIEventListener.Get(buttonDrawNew.gameObject).onClick += OnDrawNewButtonClicked;
    }

    /// <summary>
    /// Logs 1 or 0 for the button's selection. When the button is not selected and the curve has
    /// more than 2 points, nothing is toggled here; a popup asks whether to start a new shape, and
    /// the answer goes to DrawNewShapeFromAdvanced. Otherwise the panel is shown to match the
    /// button.
    /// </summary>
    void OnAdvancedOptionsButtonClicked(GameObject go)
    {
        AnalyticsManager.Instance.LogEvent("Shaper:Draw:AdvancedButton", buttonAdvancedOptions.isSelected ? 1 : 0);

        if (!buttonAdvancedOptions.isSelected && RuntimeEditor.Instance.GetPointCount() > 2)
        {
            SmartLocalization.LanguageManager languageManager = SmartLocalization.LanguageManager.Instance;

            PopupManager.Instance.ShowYesNoPopup(languageManager.GetTextValue("PopupTitleDrawNew"),
                                                 languageManager.GetTextValue("PopupContentDrawNew"),
                                                 languageManager.GetTextValue("ButtonYes"),
                                                 languageManager.GetTextValue("ButtonCancel"),
                                                 gameObject, "DrawNewShapeFromAdvanced", PopupType.message, 10, false, false);
        }
        else
        {
            advancedOptions.SetActive(buttonAdvancedOptions.isSelected);

            if (advancedOptions.activeSelf && undoStates.Count == 0 && redoStates.Count == 0)
            {
                // If the curves are being drawn for the first time and curve options has been opened, show the Undo and Redo buttons as disabled for polish
                Instance.undoButton.UpdateColor(false);
                Instance.redoButton.UpdateColor(false);
            }

            // Show or hide the curve handles
            RuntimeEditor.Instance.ShowOrHideControls(showControlPoints && buttonAdvancedOptions.isSelected);
        }
    }

    void OnDrawNewButtonClicked(GameObject go)
    {
        //Don't allow draw new if still drawing
        if (RuntimeEditor.Instance.GetPointCount() < 2)
            return;

        SmartLocalization.LanguageManager languageManager = SmartLocalization.LanguageManager.Instance;

        // The yes or no answer arrives in DrawNewShape(bool).
        PopupManager.Instance.ShowYesNoPopup(languageManager.GetTextValue("PopupTitleDrawNew"),
                                             languageManager.GetTextValue("PopupContentDrawNew"),
                                             languageManager.GetTextValue("ButtonYes"),
                                             languageManager.GetTextValue("ButtonCancel"),
                                             gameObject, "DrawNewShape", PopupType.message, 10, false, false);
    }

    /// <summary>
    /// On yes, the editor is reset to a new shape, the button is deselected, and the click handler
    /// runs again to re-evaluate the panel against the new state. On no, the button is selected
    /// again, reversing the click that opened the popup.
    /// </summary>
    public void DrawNewShapeFromAdvanced(bool proceed)
    {
        if (proceed)
        {
            DrawNewShape(true);
            buttonAdvancedOptions.ChangeSelection(false);
            OnAdvancedOptionsButtonClicked(null);
        }
        else
            buttonAdvancedOptions.ChangeSelection(true);
    }

    /// <summary>
    /// A false answer does nothing. The name field and both undo stacks are cleared before
    /// CreateOrEditShape(true) reopens the editor.
    /// </summary>
    public void DrawNewShape(bool drawNew)
    {
        //Popup response from DrawNew
        if (drawNew)
        {
            inputName.value = "";
            undoStates.Clear();
            redoStates.Clear();
            CreateOrEditShape(true); //drawNew
        }
    }

    ///Callback for show controls button click
    void OnShowControlsButtonClicked(GameObject go)
    {
        AnalyticsManager.Instance.LogEvent("Shaper:Draw:ShowControls", buttonShowControls.isSelected ? 1 : 0);

        showControlPoints = buttonShowControls.isSelected;
        if (RuntimeEditor.Instance != null)
            RuntimeEditor.Instance.ShowOrHideControls(showControlPoints);

        RefreshCurveButtonStates();
    }

    /// <summary>
    /// The sharp and smooth point buttons work only while show-controls is selected. When they are
    /// disabled, their colours are refreshed to show it.
    /// </summary>
    public void RefreshCurveButtonStates()
    {
        buttonPointSmooth.enabled = buttonShowControls.isSelected;
        buttonPointSharp.enabled = buttonShowControls.isSelected;

        if (!buttonShowControls.isSelected)
        {
            buttonPointSmooth.UpdateColor();
            buttonPointSharp.UpdateColor();
        }
    }

    ///Callback for snap to grid button click
    void OnSnapToGridButtonClicked(GameObject go)
    {
        AnalyticsManager.Instance.LogEvent("Shaper:Draw:SnapToGrid", buttonSnapToGrid.isSelected ? 1 : 0);

        snapToGrid = buttonSnapToGrid.isSelected;
        gridSizeObject.SetActive(snapToGrid);
        if (RuntimeEditor.Instance != null)
            RuntimeEditor.Instance.ShowOrHideGrid();
    }

    ///Callback for increase or decrease size of grid
    public void IncrementOrDecrementGridSize(GameObject button)
    {
        AnalyticsManager.Instance.LogEvent("Shaper:Draw:SnapToGrid", button == buttonDecreaseGridSize.gameObject ? 0 : 1);

        if (button == buttonDecreaseGridSize.gameObject)
        {
            if (gridSize > 2)
            {
                if (gridSize > 10)
                    gridSize -= 10;
                else
                    gridSize -= 2;

                gridSizeLabel.text = gridSize.ToString();
                RuntimeEditor.Instance.RefreshGrid();
            }
        }
        else
        {
            // Enlarge the size of the grid and update the amount text on the button.
            if (gridSize < 90)
            {
                if (gridSize < 10)
                    gridSize += 2;
                else
                    gridSize += 10;

                gridSizeLabel.text = gridSize.ToString();
                RuntimeEditor.Instance.RefreshGrid();
            }
        }
    }

    /// <summary>
    /// Replaces the stored list when the count differs or when any position holds a different
    /// object. The object casts force a reference comparison, so equal but distinct tag objects
    /// still count as a change. The same references in the same order, including two empty lists,
    /// keep the old list.
    /// </summary>
    public void OnTagsSaved(List<DataModel.DataModelTag> aTags)
    {
        if (aTags.Count != tagDatas.Count)
        {
            tagDatas = aTags;
            return;
        }

        for (int a = 0; a < aTags.Count; a++)
        {
            if ((object)aTags[a] != (object)tagDatas[a])
            {
                tagDatas = aTags;
                break;
            }
        }
    }

    void OnSliderDragFinished()
    {
        bIsOutlineSliderDragged = sliderOutlineWidth.isDragged;
    }

    // Runtime Editor code
    void OnSliderChange(float val)
    {
        if (RuntimeEditor.Instance == null)
            return;

        int curveAmount = Mathf.RoundToInt(RuntimeEditor.ConvertRange(0, 1, 1, MAX_CURVE_AMOUNT, val));
        if (curveAmount != RuntimeEditor.Instance.GetAmountOfDetail())
        {
            int newDetail = RuntimeEditor.Instance.SetAmountOfDetail(curveAmount, true, !bIsOutlineSliderDragged);
            if (newDetail != curveAmount)
            {
                RefreshSlider(newDetail);
                bIsOutlineSliderDragged = sliderOutlineWidth.isDragged;
            }
        }
    }

    /// <summary>
    /// Steps by the current point count. For example, with detail 100 and 5 points, an increment
    /// moves the slider to 105 and a decrement to 95. An increment is skipped unless the sum stays
    /// below 360, and a decrement is skipped unless the result stays above 1.
    /// </summary>
    public void IncrementOrDecrementCurveCount(bool bIncrement)
    {
        int nActiveDetail = RuntimeEditor.Instance.GetAmountOfDetail();
        int nPointCount = RuntimeEditor.Instance.GetPointCount();

        if (bIncrement)
        {
            if (nActiveDetail + nPointCount < MAX_CURVE_AMOUNT)
                RefreshSlider(nActiveDetail + nPointCount);
        }
        else
        {
            if (nActiveDetail - nPointCount > 1)
                RefreshSlider(nActiveDetail - nPointCount);
        }
    }

    /// <summary>
    /// The inverse of the mapping in OnSliderChange, from detail 1 to MAX_CURVE_AMOUNT back to
    /// slider 0 to 1.
    /// </summary>
    public void RefreshSlider(int curveAmount)
    {
        sliderOutlineWidth.value = RuntimeEditor.ConvertRange(1, MAX_CURVE_AMOUNT, 0, 1, curveAmount);
    }

    /// <summary>
    /// Ignored when no point is selected. Otherwise the sharp and smooth buttons always get
    /// opposite selections.
    /// </summary>
    public void RefreshPointType(bool isPointSelected, bool isSmoothed)
    {
        if (isPointSelected)
        {
            RefreshCurveButtonStates();
            buttonPointSharp.ChangeSelection(!isSmoothed);
            buttonPointSmooth.ChangeSelection(isSmoothed);
        }
    }

    public void ClearShapeId()
    {
        sCurrentShapeId = "";
    }

    /// <summary>
    /// Filled exactly when the shape button is selected. Nothing happens if neither type button is
    /// selected.
    /// </summary>
    public void ChangeShapeType()
    {
        if (buttonTypeLine.isSelected || buttonTypeShape.isSelected)
            RuntimeEditor.Instance.SetShapeFill(buttonTypeShape.isSelected, true);
    }

    /// <summary>
    /// The point is smooth exactly when the smooth button is selected. Nothing happens if neither
    /// point button is selected.
    /// </summary>
    public void ChangePointType()
    {
        if (buttonPointSharp.isSelected || buttonPointSmooth.isSelected)
            RuntimeEditor.Instance.SetPointSmoothness(buttonPointSmooth.isSelected);
    }

    /// <summary>
    /// Stops without saving when the curve has 2 or fewer points, and stops with an info popup when
    /// its lines intersect. The mesh is built only after two frames have ended following
    /// ShowLoadingIndicator.
    /// </summary>
    public IEnumerator SaveChanges()
    {
        if (RuntimeEditor.Instance.GetPointCount() <= 2)
            yield break;

        RageCurve rageCurve = RuntimeEditor.Instance.GetRageCurve();
        if (rageCurve.HasIntersectingLines())
        {
            SmartLocalization.LanguageManager languageManager = SmartLocalization.LanguageManager.Instance;
            PopupManager.Instance.ShowInfoPopup(languageManager.GetTextValue("PopupTitleIntersectingLines"),
                                                languageManager.GetTextValue("PopupContentIntersectingLines"),
                                                languageManager.GetTextValue("ButtonOk"));
            yield break;
        }

        ShapeManager.Instance.ShowLoadingIndicator(false);

        yield return new WaitForEndOfFrame();
        yield return new WaitForEndOfFrame();

        // Reads the name from the input's textBeforeFixes and trims it. An empty or
        // whitespace-only name becomes "Shape".
        string name = inputName.gameObject.GetComponent<SL_NGUIInput>().textBeforeFixes.Trim();
        if (name == "")
            name = "Shape";

        ShapeManager.SetVectorLineCamera(ReferenceManagerStart.Instance.otherUICamera);

        // CreateMeshObject also writes the shape's bounds into shapeBounds through its out
        // parameter.
        DataModelMesh mesh = RuntimeEditor.Instance.CreateMeshObject(name, out shapeBounds);
        RuntimeEditor.Instance.CleanUp();

        meshCreator.SetActive(false);
        if (editorBackground)
            editorBackground.SetActive(false);

        RuntimeEditor.Instance.Reset(null, "");
        inputName.value = "";

        // Each non-null tag text becomes a tag owned by the current user in the currently loaded
        // language. No tags are added when the mesh is null.
        foreach (string tag in aShapeTags)
        {
            if (tag != null && mesh != null)
            {
                DataModel.DataModelTag newTag = new DataModel.DataModelTag();
                newTag.text = tag;
                newTag.userID = SocialManager.Instance.m_nUserID;
                newTag.languageCode = SmartLocalization.LanguageManager.Instance.CurrentlyLoadedCulture.languageCode;
                mesh.tagDatas.Add(newTag);
            }
        }

        aShapeTags = new string[0];

        // When editing, the single selected shape's renderer, hidden by CreateOrEditShape, is
        // shown again and the mesh is told it changed.
        if (!bCreatingNewShape)
        {
            // We are editing an existing shape; refresh the object
            if (ShapeManager.Instance.selectedShapes.Count == 1)
            {
                Renderer ren = ShapeManager.Instance.selectedShapes[0].GetComponent<Renderer>();
                if (ren != null)
                    ren.enabled = true;
            }

            if (mesh != null)
                mesh.OnMeshChanged();
        }

        // Capture runs for a new shape, or for an edit when exactly one shape is selected.
        if (bCreatingNewShape || ShapeManager.Instance.selectedShapes.Count == 1)
            ShapeCapture.Instance.OpenCaptureProcess(EnuDesignType.Shaper, mesh);

        if (!bCreatingNewShape)
            ShapeManager.Instance.CalculateBounds();

        // If the panel's draw button is still selected, draw mode is left, the mode is
        // re-evaluated, the loader is hidden, the palette and tabs are restored, and the finish
        // prompt is updated.
        if(ShapePanelManager.Instance != null && ShapePanelManager.Instance.drawButton != null
                                              && ShapePanelManager.Instance.drawButton.isSelected)
        {
            ShapePanelManager.Instance.drawButton.ChangeSelection(false);
            ShapePanelManager.Instance.OnDrawButtonClicked(false);

            ShapeManager.Instance.EvaluateMode();
            ShapeManager.Instance.HideLoadingIndicator();

            ReferenceManagerStart.Instance.paletteButtons[0].transform.parent.gameObject.SetActive(true);
            DesignManager.Instance.ToggleShieldOnTabButtons(false);

            ChallengeManager.Instance.pressFinishWhenDonePrompt.SetActive(Onboarding.Instance.ShouldShowFinishPrompt());
        }

        // A saved shape starts with empty undo and redo history.
        undoStates.Clear();
        redoStates.Clear();
        ShapeManager.Instance.RefreshUndoRedoClearButtons();
    }

    /// <summary>
    /// With fewer than 2 points there is nothing to lose, so the back action runs at once.
    /// Otherwise the popup's answer goes to ConfirmCancelEditor.
    /// </summary>
    public void ShowSaveDialog()
    {
        if (RuntimeEditor.Instance.GetPointCount() < 2)
        {
            LoginManager.Instance.OnBackButtonClicked();
            return;
        }

        SmartLocalization.LanguageManager languageManager = SmartLocalization.LanguageManager.Instance;

        PopupManager.Instance.ShowYesNoPopup(languageManager.GetTextValue("DialogTitle10"),
                                             languageManager.GetTextValue("DialogContent15"),
                                             languageManager.GetTextValue("ButtonYes"),
                                             languageManager.GetTextValue("ButtonNo"),
                                             gameObject, "ConfirmCancelEditor", PopupType.message, 10, false, false);
    }

    /// <summary>
    /// Only a true answer discards. A false answer leaves the editor open.
    /// </summary>
    public void ConfirmCancelEditor(bool bDiscard)
    {
        if (bDiscard)
            DiscardChanges();
    }

    /// <summary>
    /// Closes the editor like SaveChanges but builds no mesh and logs a failed creation. Unlike
    /// SaveChanges, it always deselects the draw button and calls OnDrawButtonClicked with true.
    /// </summary>
    public void DiscardChanges()
    {
        RuntimeEditor.Instance.CleanUp();
        meshCreator.SetActive(false);
        if (editorBackground)
            editorBackground.SetActive(false);

        inputName.value = "";

        undoStates.Clear();
        redoStates.Clear();
        ShapeManager.Instance.RefreshUndoRedoClearButtons();
        ShapeManager.SetVectorLineCamera(ReferenceManagerStart.Instance.otherUICamera);

        ReferenceManagerStart.Instance.paletteButtons[0].transform.parent.gameObject.SetActive(true);
        DesignManager.Instance.ToggleShieldOnTabButtons(false);

        ChallengeManager.Instance.pressFinishWhenDonePrompt.SetActive(Onboarding.Instance.ShouldShowFinishPrompt());

        ShapePanelManager.Instance.drawButton.ChangeSelection(false);
        AnalyticsManager.Instance.LogEvent("Shaper:ShapeCreate:Failed", -1);
        ShapePanelManager.Instance.OnDrawButtonClicked(true);
    }

    /// <summary>
    /// Disables undo and redo, reads draw mode from the panel, loads either stored data or
    /// defaults, sets the type buttons, activates the editor, and then sets the detail before
    /// resetting RuntimeEditor with the mesh and curve data.
    /// </summary>
    public void CreateOrEditShape(bool bIsNew)
    {
        bCreatingNewShape = bIsNew;

        undoButton.isEnabled = false;
        redoButton.isEnabled = false;

        drawShape = ShapePanelManager.Instance.drawButton.isSelected;

        if (curveOptions)
            curveOptions.SetActive(!drawShape);

        if (drawShape)
        {
            string tooltip = SmartLocalization.LanguageManager.Instance.GetTextValue("EditorScreen27");
            ShapeManager.Instance.ShowMessageAtTop(tooltip, "");
        }

        string curveData = "";
        int amountOfCurves;
        bool isFilled;
        DataModelMesh mesh = null;
        aShapeTags = new string[0];

        // A stored shape supplies the detail (its vertexCount), the fill and the name. When its
        // points are null, a popup is shown and the method returns before the editor is activated,
        // although bCreatingNewShape and the undo buttons have already been changed.
        if (sCurrentShapeId != "")
        {
            mesh = MeshManager.Instance.GetMeshData(sCurrentShapeId);
            amountOfCurves = mesh.vertexCount;
            isFilled = mesh.isFilled;

            inputName.value = mesh.meshName;

            if (mesh.points == null)
            {
                SmartLocalization.LanguageManager languageManager = SmartLocalization.LanguageManager.Instance;
                PopupManager.Instance.ShowInfoPopup(languageManager.GetTextValue("PopupContent42"),
                                                    languageManager.GetTextValue("PopupContent43"),
                                                    languageManager.GetTextValue("ButtonOk"));
                return;
            }

            // When bIsNew is true with a stored id, the mesh still goes to Reset, but curveData
            // stays empty and no tags are carried over.
            if (!bIsNew)
            {
                // Only update the mesh if editing
                curveData = sCurrentShapeId;

                if (mesh.tagDatas.Count > 0)
                {
                    aShapeTags = new string[mesh.tagDatas.Count];
                    for (int i = 0; i < aShapeTags.Length; i++)
                        aShapeTags[i] = mesh.tagDatas[i].text;
                }
            }
        }
        else
        {
            // A blank shape starts at full detail and filled.
            amountOfCurves = MAX_CURVE_AMOUNT;
            isFilled = true;
        }

        buttonTypeLine.ChangeSelection(!isFilled);
        buttonTypeShape.ChangeSelection(isFilled);

        meshCreator.SetActive(true);
        if (editorBackground)
            editorBackground.SetActive(true);

        // The editor objects are already active here. If RuntimeEditor is missing, the method
        // returns without resetting the curve.
        if (RuntimeEditor.Instance == null)
            return;

        // SetAmountOfDetail may apply a different amount than requested, and the slider follows
        // the returned amount.
        RefreshSlider(RuntimeEditor.Instance.SetAmountOfDetail(amountOfCurves, false));
        RuntimeEditor.Instance.Reset(mesh, curveData);

        // Hides the original shape while it is being edited. SaveChanges turns its renderer back
        // on.
        if (!bCreatingNewShape && ShapeManager.Instance.selectedShapes.Count == 1)
            ShapeManager.Instance.selectedShapes[0].GetComponent<Renderer>().enabled = false;

        ShapeManager.Instance.HideManipulationControls(false);
        // Vector lines draw with the editor camera while editing. SaveChanges and DiscardChanges
        // switch back to otherUICamera.
        ShapeManager.SetVectorLineCamera(ReferenceManagerSplash.Instance.editorShapesCamera, false);

        if (shapePanel)
            shapePanel.PositionAtEnd();
    }

    // Undo / redo methods
    public void UndoRedo(bool isUndo)
    {
        List<ShapeEditorState> main, other;
        if (isUndo)
        {
            main = undoStates;
            other = redoStates;
        }
        else
        {
            main = redoStates;
            other = undoStates;
        }

        if (main.Count == 0)
            return;

        ShapeEditorState state = main[main.Count - 1];
        if (state.actionType == EnuShapeEditorUndoRedoType.BasicShapeChange)
        {
            Vector3[] points = state.shapeData.points;
            Vector3[] controls = state.shapeData.controls;
            state.shapeData = GetShapeStateBase(state.shapeData, state.actionType);

            RageCurve rageCurve = RuntimeEditor.Instance.GetRageCurve();
            if (rageCurve != null)
            {
                RageSplinePoint[] rageCurvePoints = rageCurve.points;
                // Each point's in and out controls sit at indices 2i and 2i+1. Indices that
                // already existed keep their current natural flag, and added points get true.
                rageCurve.points = new RageSplinePoint[points.Length];

                int i = 0;
                for (; i < points.Length; i++)
                    rageCurve.points[i] = new RageSplinePoint(points[i], controls[i * 2], controls[i * 2 + 1], 1, i < rageCurvePoints.Length ? rageCurvePoints[i].natural : true);

                // Creates controls for added indices. Removals run from the highest index down, so
                // each removal leaves the lower indices still to be removed where they were.
                for (i = rageCurvePoints.Length; i < points.Length; i++)
                    RuntimeEditor.Instance.CreateControl(i);

                for (i = rageCurvePoints.Length - 1; i >= points.Length; i--)
                    RuntimeEditor.Instance.RemoveActiveControlAt(i);
            }

            RuntimeEditor.Instance.RefreshMesh();
            RuntimeEditor.Instance.RefreshEditorGUI();
        }
        else if (state.actionType == EnuShapeEditorUndoRedoType.PointTypeChange)
        {
            // Only points whose natural flag differs from the stored one get the stored flag and
            // both controls back. The point buttons update when the changed point is the active
            // one, and the mesh is rebuilt only if a point changed.
            bool[] naturals = state.shapeData.natural;
            Vector3[] controls = state.shapeData.controls;
            state.shapeData = GetShapeStateBase(state.shapeData, state.actionType);
            bool bReload = false;

            RageCurve rageCurve = RuntimeEditor.Instance.GetRageCurve();
            if (rageCurve != null)
            {
                RageSplinePoint[] rageCurvePoints = rageCurve.points;
                RageSplinePoint rageCurvePoint;

                int activeControlIndex = RuntimeEditor.Instance.GetActiveControlIndex();
                for (int i = 0; i < rageCurvePoints.Length; i++)
                {
                    rageCurvePoint = rageCurvePoints[i];
                    if (rageCurvePoint.natural != naturals[i])
                    {
                        rageCurvePoint.natural = naturals[i];
                        rageCurvePoint.inCtrl = controls[i * 2];
                        rageCurvePoint.outCtrl = controls[i * 2 + 1];

                        RuntimeEditor.Instance.RefreshControl(i);

                        bReload = true;
                        if (activeControlIndex == i)
                            RefreshPointType(true, rageCurvePoint.natural);
                    }

                }

            }

            if (bReload)
                RuntimeEditor.Instance.RefreshMesh();
        }
        else if (state.actionType == EnuShapeEditorUndoRedoType.VertexCountChange)
        {
            int vertexCount = state.shapeData.vertexCount;
            state.shapeData = GetShapeStateBase(state.shapeData, state.actionType);
            // The slider follows the amount that RuntimeEditor actually applies.
            RefreshSlider(RuntimeEditor.Instance.SetAmountOfDetail(vertexCount, true, false));
        }
        else if (state.actionType == EnuShapeEditorUndoRedoType.ShapeTypeChange)
        {
            // The type buttons are set to the restored fill before the fill is applied to the
            // curve.
            bool isFilled = state.shapeData.isFilled;
            buttonTypeLine.ChangeSelection(!isFilled);
            buttonTypeShape.ChangeSelection(isFilled);
            state.shapeData = GetShapeStateBase(state.shapeData, state.actionType);
            RuntimeEditor.Instance.SetShapeFill(isFilled, false);
        }

        // Each stack's button is enabled only while that stack holds a state.
        other.Add(state);
        main.RemoveAt(main.Count - 1);

        // Update button states
        redoButton.isEnabled = redoStates.Count > 0;
        undoButton.isEnabled = undoStates.Count > 0;
    }

    /// <summary>
    /// Snapshots the current value of the given kind. Any new action empties the redo stack.
    /// </summary>
    public void AddToUndo(EnuShapeEditorUndoRedoType type)
    {
        ShapeEditorState state = new ShapeEditorState(GetShapeStateBase(null, type), type);
        undoStates.Add(state);
        redoStates.Clear();

        undoButton.isEnabled = true;
        redoButton.isEnabled = false;
    }

    /// <summary>
    /// Drops only the newest undo state and leaves redo untouched.
    /// </summary>
    public void RemoveFromUndo()
    {
        if (undoStates.Count > 0)
        {
            undoStates.RemoveAt(undoStates.Count - 1);
            undoButton.isEnabled = undoStates.Count > 0;
        }
    }

    /// <summary>
    /// Fills only the fields the change type uses: the detail, the fill, the points with their
    /// controls, or the natural flags with their controls. A null argument gets a new mesh marked
    /// as not on the server, and a passed mesh is updated in place and returned. Controls are
    /// always twice the point count, in and out per point. When there is no curve, the point data
    /// is left as it was.
    /// </summary>
    public DataModelMesh GetShapeStateBase(DataModelMesh meshData, EnuShapeEditorUndoRedoType type)
    {
        if (meshData == null)
        {
            meshData = new DataModelMesh();
            meshData.isOnServer = false;
        }

        if (type == EnuShapeEditorUndoRedoType.VertexCountChange)
        {
            meshData.vertexCount = RuntimeEditor.Instance.GetAmountOfDetail();
        }
        else if (type == EnuShapeEditorUndoRedoType.ShapeTypeChange)
        {
            meshData.isFilled = RuntimeEditor.Instance.GetShapeFill();
        }
        else
        {
            RageCurve rageCurve = RuntimeEditor.Instance.GetRageCurve();

            if (rageCurve != null)
            {
                RageSplinePoint[] rageCurvePoints = rageCurve.points;
                meshData.controls = new Vector3[rageCurvePoints.Length * 2];
                RageSplinePoint rageCurvePoint;

                if (type == EnuShapeEditorUndoRedoType.BasicShapeChange)
                {
                    meshData.points = new Vector3[rageCurvePoints.Length];

                    for (int i = 0; i < rageCurvePoints.Length; i++)
                    {
                        rageCurvePoint = rageCurvePoints[i];
                        meshData.points[i] = rageCurvePoint.point;
                        meshData.controls[i * 2] = rageCurvePoint.inCtrl;
                        meshData.controls[i * 2 + 1] = rageCurvePoint.outCtrl;
                    }
                }
                else if (type == EnuShapeEditorUndoRedoType.PointTypeChange)
                {
                    meshData.natural = new bool[rageCurvePoints.Length];

                    for (int i = 0; i < rageCurvePoints.Length; i++)
                    {
                        rageCurvePoint = rageCurvePoints[i];
                        meshData.natural[i] = rageCurvePoint.natural;
                        meshData.controls[i * 2] = rageCurvePoint.inCtrl;
                        meshData.controls[i * 2 + 1] = rageCurvePoint.outCtrl;
                    }
                }
            }
        }

        return meshData;
    }

    /// <summary>
    /// Written by CreateMeshObject in SaveChanges.
    /// </summary>
    public Bounds shapeBounds;
    /// <summary>
    /// When assigned, it is scrolled to its end each time the editor opens.
    /// </summary>
    public UIScrollView shapePanel;

    #region UNDO/REDO
    /// <summary>
    /// The last element is the newest state. Both stacks are emptied on a new drawing, a save and a
    /// discard.
    /// </summary>
    List<ShapeEditorState> undoStates = new List<ShapeEditorState>();
    List<ShapeEditorState> redoStates = new List<ShapeEditorState>();
    #endregion UNDO/REDO
}
