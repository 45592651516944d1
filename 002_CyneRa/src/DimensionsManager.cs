/*
 * Creates, positions and refreshes the in-scene measurement labels and the precise move and scale
 * widgets for the selected shape. It also converts typed values between inches and millimetres
 * before handing them to ShapeManager. The widgets are created lazily and kept in
 * InSceneUIDictionary, keyed by InSceneUIType, and each Init method fills its entries once.
 * UpdateNow is the main refresh entry: it picks a branch by design type and the precise UI flags,
 * creates widgets on demand, and calls UpdateDimensionPosition to place them and write their text.
 * Input callbacks wired in CreateDimensionLabelUIObject route edits to SelectedDimensionInput,
 * DeselectedDimensionInput and SetShapeDimension. Lengths are held in millimetres, and inches
 * appear only in display and input conversion.
 */
using System;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using UnityEngine;
using SmartLocalization;

public class DimensionsManager : MonoBehaviour {
    
    /// <summary>
    /// Singleton reference assigned in Awake; a later Awake on another instance replaces it.
    /// </summary>
    public static DimensionsManager Instance;
    [SerializeField] GameObject _dimensionLabelPrefab;
    [SerializeField] GameObject _preciseMovePrefab;
    [SerializeField] GameObject _displacementUIPrefab;
    [SerializeField] GameObject _scaleArrowPrefab;
    
    /// <summary>
    /// Backing field for DragStepMoveType; setting the property to None also resets the arrows of
    /// the active precise widget.
    /// </summary>
    MoveDirectionType _dragStepMoveType;
    bool _usingImperialSystem;
    
    // Conversion factors
    public const float MM_TO_INCH = 1.0f / 25.4f;
    /// <summary>
    /// Inverse of MM_TO_INCH: an input of 2 inches becomes 2 * 25.4 = 50.8 mm in SetShapeDimension.
    /// </summary>
    public const float INCH_TO_MM = 25.4f;
    
    public const float MAX_MOVE_DISTANCE = 1000f;
    public const float MOVE_UNIT_THRESHOLD = 0.01f;

    /// <summary>
    /// Of the refresh branches, only the Voxel branch of UpdateNow checks this flag; Awake sets it
    /// to true.
    /// </summary>
    public bool IsDimensionsEnabled { get; set; }
    public bool IsMovingOnPlane { get; set; }

    /// <summary>
    /// Axis colours used by the displacement widgets; they keep these defaults until
    /// UpdateAxisColors first runs.
    /// </summary>
    Color _cachedHorizontalColor = Color.red;
    Color _cachedVerticalColor = Color.blue;
    
    /// <summary>
    /// Distance along the scale icon's up vector by which the width label is pushed out from the
    /// midpoint of the menu and scale icons.
    /// </summary>
    public float widthDimensionPadding;

    public bool UsingImperialSystem
    {
        get { return _usingImperialSystem; }
        set
        {
            // Raises OnImperialSystemStateChanged only when the value actually changes, so
            // assigning the same value twice notifies once.
            if (_usingImperialSystem != value)
            {
                _usingImperialSystem = value;
                OnImperialSystemStateChanged(value);
            }
        }
    }

    /// <summary>
    /// Receives the new imperial flag each time UsingImperialSystem changes value.
    /// </summary>
    public Action<bool> OnImperialSystemStateChanged;

    public MoveDirectionType DragStepMoveType
    {
        get { return _dragStepMoveType;}
        set
        {
            _dragStepMoveType = value;
            // Clearing the drag direction resets the arrows of whichever precise widget is on; the
            // move widget takes precedence if both flags are set, and nothing happens if that
            // widget has not been created yet.
            if(_dragStepMoveType == MoveDirectionType.None)
            {
                if (HasMoveUIInit && ShapeManager.Instance && ShapeManager.Instance.IsPreciseMoveUIOn)
                {
                    (InSceneUIDictionary[InSceneUIType.Move] as StepMoveUI).ResetArrows();
                }
                else if (HasScaleArrowUIInit && ShapeManager.Instance && ShapeManager.Instance.IsPreciseScaleUIOn)
                {
                    (InSceneUIDictionary[InSceneUIType.ScaleArrow] as ScaleArrowUI).ResetArrows();
                }
            }
        }
    }
    /// <summary>
    /// Running totals of drag distance and rotation for step moves; this class only stores them.
    /// </summary>
    public float StepMoveDragAccumulator { get; set; }
    public float StepRotateDragAccumulator { get; set; }

    public bool IsAxisLocked { get; set; }
    public Vector3 LockedAxis { get; set; }

    /// <summary>
    /// Each of these flags guards one Init method so its widgets are created and added to
    /// InSceneUIDictionary at most once; a second Add of the same key would throw.
    /// </summary>
    public bool HasDisplacementUIInit { get; private set; }
    public bool HasDimensionUIInit { get; private set; }
    public bool HasMoveUIInit { get; private set; }
    public bool HasScaleArrowUIInit { get; private set; }

    /// <summary>
    /// Holds one widget per InSceneUIType once created; code elsewhere indexes it directly, so the
    /// matching Init method must have run before those lookups.
    /// </summary>
    public Dictionary<InSceneUIType, SceneUIBase> InSceneUIDictionary { get; private set; }
    public DragMoveType CurrentMoveType { get; set; }

    public Color CachedHorizontalColor
    {
        get { return _cachedHorizontalColor; }
    }

    public Color CachedVerticalColor
    {
        get { return _cachedVerticalColor; }
    }

    /// <summary>
    /// Numeric format strings: metric values show one decimal (F1), imperial values two (F2).
    /// </summary>
    public string MetricDecimalType { get; private set; }

    public string ISDecimalType { get; private set; }

    /// <summary>
    /// Scale of a freshly created widget, 0.2 on each axis because CreateDimensionLabelUIObject
    /// sets it; UpdateDimensionPosition multiplies it by the current control scaler.
    /// </summary>
    public Vector3 CahcedInitialDimensionScale { get; private set; }

    #region Unity Callbacks

    /// <summary>
    /// The dictionary is created here rather than in Start so that it exists before any Start
    /// method or Init call uses it.
    /// </summary>
    void Awake()
    {
        Instance = this;
        HasDimensionUIInit = false;
        IsDimensionsEnabled = true;
        MetricDecimalType = "F1";
        ISDecimalType = "F2";
        InSceneUIDictionary = new Dictionary<InSceneUIType, SceneUIBase>();
    }

    void Start()
    {
        // A saved preference wins over the language default; it is applied before subscribing to
        // language changes.
        if (PlayerPrefs.HasKey("imperialMeasurements"))
            UsingImperialSystem = PlayerPrefs.GetInt("imperialMeasurements") == 1;  

        LanguageManager.Instance.OnChangeLanguage += OnLanguageChanged;
        SetMeasurementLabel();
    }
    
    void OnLanguageChanged(LanguageManager thisLanguageManager)
    {
        // Language decides the unit system only when the user has never saved a preference: US
        // English selects inches, and every other culture selects millimetres.
        if (!PlayerPrefs.HasKey("imperialMeasurements"))
        {
            if (thisLanguageManager.CurrentlyLoadedCulture.languageCode == "en-US")
                UsingImperialSystem = true;
            else
                UsingImperialSystem = false;
        }
        
        // The settings toggle is synced on every language change, whether or not the unit system
        // changed.
        SetMeasurementLabel();
    }

    void SetMeasurementLabel()
    {
        // Only the imperial case touches the settings toggle, setting it to false; metric leaves
        // the toggle as it is.
        if (UsingImperialSystem)
            UserSettings.Instance.measurementSystemToggle.value = false;
    }

    #endregion

    /// <summary>
    /// Instantiates a widget prefab, tags it, scales it to 0.2 and wires its NGUI input events
    /// according to the given name. Width and height commit on submit and on deselect. Rotate and
    /// precise move commit on submit with negatives allowed, and do not commit on deselect. Any
    /// other name only gets the select handler.
    /// </summary>
    SceneUIBase CreateDimensionLabelUIObject(GameObject prefab, string name, InSceneUIType uiType)
    {
        GameObject go = Instantiate(prefab) as GameObject;
        go.name = name;
        go.tag = "ManipulationControls";
        // The widget is parented to the shape canvas only while something is selected; otherwise
        // it stays at the scene root until SetParent moves it.
        if(ShapeManager.Instance.selectedShapes.Count>0)
            go.transform.parent = ShapeManager.Instance.canvas;
        // Set after parenting so the 0.2 is local to the new parent; this value is later read back
        // as CahcedInitialDimensionScale.
        go.transform.localScale = Vector3.one * 0.2f;

        var sceneUI = go.GetComponent<SceneUIBase>();

        switch (name)
        {
            case "WidthDimensionLabel":
                DimensionLabelUI widthDim = sceneUI as DimensionLabelUI;
                // Anchors the width label's squash detection rectangle to the first children of
                // the menu and scale icons.
                widthDim.squashDetection.leftAnchor.Set(ShapeManager.Instance.cachedShapeUIs[ShapeUIType.MenuIcon].transform.GetChild(0), 1f, 0);
                widthDim.squashDetection.rightAnchor.Set(ShapeManager.Instance.cachedShapeUIs[ShapeUIType.ScaleIcon].transform.GetChild(0), 0, 0);
                widthDim.squashDetection.topAnchor.Set(ShapeManager.Instance.cachedShapeUIs[ShapeUIType.MenuIcon].transform.GetChild(0), 1, 0);
                widthDim.squashDetection.bottomAnchor.Set(ShapeManager.Instance.cachedShapeUIs[ShapeUIType.ScaleIcon].transform.GetChild(0), 0, 0);
                // Lifts the label, background and outline 17 units above the widget origin; the
                // two sprites sit one unit further left than the text.
                widthDim.uiLabel.transform.localPosition = new Vector3(0, 17, 0);
                widthDim.backgroundSprite.transform.localPosition = new Vector3(-1, 17, 0);
                widthDim.outlineSprite.transform.localPosition = new Vector3(-1, 17, 0);

                // EventDelegate.Set replaces rather than appends, so each event ends up with
                // exactly this one handler.
                EventDelegate.Set(sceneUI.uiInput.onSubmit, delegate()
                {
                    SetShapeDimension(sceneUI.uiInput);
                });
                EventDelegate.Set(sceneUI.uiInput.onDeselect, delegate()
                {
                    DeselectedDimensionInput(sceneUI.uiInput);
                });
                break;

            case "HeightDimensionLabel":
                DimensionLabelUI heightDim = sceneUI as DimensionLabelUI;
    
                // The height label's vertical bounds come from a child named ForLabelPositioning
                // on the move icon; Find returns null if no such child exists.
                Transform forHeightLabelPosRef = ShapeManager.Instance.cachedShapeUIs[ShapeUIType.MoveIcon].transform.Find("ForLabelPositioning");
     
                // Switches the threshold check to the vertical direction for the height label.
                heightDim.squashDetection.GetComponent<TriggerOnSizeThreshold>().horizontal = false;
                heightDim.squashDetection.leftAnchor.Set(ShapeManager.Instance.cachedShapeUIs[ShapeUIType.MoveIcon].transform.GetChild(0), 0, 36);
                heightDim.squashDetection.rightAnchor.Set(ShapeManager.Instance.cachedShapeUIs[ShapeUIType.MenuIcon].transform.GetChild(0), 0, 0);
                heightDim.squashDetection.topAnchor.Set(forHeightLabelPosRef, 1, 0);
                heightDim.squashDetection.bottomAnchor.Set(forHeightLabelPosRef, 0, 0);

                EventDelegate.Set(sceneUI.uiInput.onSubmit, delegate()
                    {
                        SetShapeDimension(sceneUI.uiInput);
                    });
                EventDelegate.Set(sceneUI.uiInput.onDeselect, delegate()
                {
                    DeselectedDimensionInput(sceneUI.uiInput);
                });
                break;

            case "RotateDimensionLabel":
                EventDelegate.Set(sceneUI.uiInput.onSubmit, delegate()
                    {
                        // Rotation values may be negative, so the sign is kept when parsing.
                        SetShapeDimension(sceneUI.uiInput, true);
                    });
                EventDelegate.Set(sceneUI.uiInput.onDeselect, delegate()
                {
                    // Deselecting only refreshes and restores markup here; the value is committed
                    // on submit.
                    DeselectedDimensionInput(sceneUI.uiInput, false);
                });
                break;

            case "PreciseMoveUI":
                EventDelegate.Set(sceneUI.uiInput.onSubmit, delegate()
                    {
                        SetShapeDimension(sceneUI.uiInput, true);
                    });
                EventDelegate.Set(sceneUI.uiInput.onDeselect, delegate()
                {
                    DeselectedDimensionInput(sceneUI.uiInput, false);
                });
                break;
        }
        // Every widget, whatever its name, gets the select handler that strips the field to its
        // number.
        EventDelegate.Set(sceneUI.uiInput.onSelect, delegate()
        {
            SelectedDimensionInput(sceneUI.uiInput);
        });

        sceneUI.sceneUIType = uiType;

        return sceneUI;
    }

    /// <summary>
    /// Creates the horizontal and vertical displacement widgets once, colours their backgrounds
    /// with the axis colours and hides their contents. The flag is set before creation, so a
    /// re-entrant call returns early.
    /// </summary>
    public void InitDisplacementUI()
    {
        if (HasDisplacementUIInit == true)
            return;
        HasDisplacementUIInit = true;
        var preciseMoveUIX = CreateDimensionLabelUIObject(_displacementUIPrefab, "HorizontalDisplacementUI", InSceneUIType.DisplacementX);
        var preciseMoveUIY = CreateDimensionLabelUIObject(_displacementUIPrefab, "VerticalDisplacementUI", InSceneUIType.DisplacementY);

        InSceneUIDictionary.Add(InSceneUIType.DisplacementX, preciseMoveUIX);
        InSceneUIDictionary.Add(InSceneUIType.DisplacementY, preciseMoveUIY);

        // Uses the axis colours current at this moment; these backgrounds are not recoloured here
        // when UpdateAxisColors runs later.
        preciseMoveUIX.backgroundSprite.color = CachedHorizontalColor;
        preciseMoveUIY.backgroundSprite.color = CachedVerticalColor;

        preciseMoveUIX.childRoot.SetActive(false);
        preciseMoveUIY.childRoot.SetActive(false);

        // Overwrites the initial scale with the displacement widget's 0.2, the same value
        // InitDimensionUI writes.
        CahcedInitialDimensionScale = InSceneUIDictionary[InSceneUIType.DisplacementX].transform.localScale;
    }
    
    /// <summary>
    /// Creates the precise move widget once, starting untoggled. SetShapeDimension indexes the Move
    /// entry, so this must have run before any dimension is submitted.
    /// </summary>
    public void InitMoveUI()
    {
        if (HasMoveUIInit == false)
        {
            HasMoveUIInit = true;
            var preciseMoveUI = CreateDimensionLabelUIObject(_preciseMovePrefab, "PreciseMoveUI", InSceneUIType.Move);
            // The input is renamed to match, because SetShapeDimension reads the input's name to
            // choose the dimension.
            preciseMoveUI.uiInput.name = "PreciseMoveUI";
            preciseMoveUI.IsToggled = false;
            InSceneUIDictionary.Add(InSceneUIType.Move, preciseMoveUI);
        }
    }
    
    public void InitScaleArrowUI()
    {
        if (HasScaleArrowUIInit == false)
        {
            HasScaleArrowUIInit = true;
            var preciseScaleArrowUI = CreateDimensionLabelUIObject(_scaleArrowPrefab, "PreciseScaleArrowUI", InSceneUIType.ScaleArrow);
            preciseScaleArrowUI.uiInput.name = "PreciseScaleArrowUI";
            preciseScaleArrowUI.IsToggled = false;
            InSceneUIDictionary.Add(InSceneUIType.ScaleArrow, preciseScaleArrowUI);
        }
    }

    /// <summary>
    /// Walks every InSceneUIType value but builds only the Width, Height and Rotate labels, all
    /// starting inactive; other enum values fall through the default case.
    /// </summary>
    public void InitDimensionUI()
    {
        if (HasDimensionUIInit == false)
        {
            HasDimensionUIInit = true;
            foreach (InSceneUIType uiType in Enum.GetValues(typeof(InSceneUIType)))
            {
                switch (uiType)
                {
                    case InSceneUIType.Width:
                        var currentWidthUI = CreateDimensionLabelUIObject(_dimensionLabelPrefab, "WidthDimensionLabel", InSceneUIType.Width);
                        currentWidthUI.uiInput.name = "WidthDimensionLabel";
                        InSceneUIDictionary.Add(InSceneUIType.Width, currentWidthUI);
                        currentWidthUI.gameObject.SetActive(false);
                        break;

                    case InSceneUIType.Height:
                        var currentHeightUI = CreateDimensionLabelUIObject(_dimensionLabelPrefab, "HeightDimensionLabel", InSceneUIType.Height);
                        currentHeightUI.uiInput.name = "HeightDimensionLabel";
                        InSceneUIDictionary.Add(InSceneUIType.Height, currentHeightUI);
                        currentHeightUI.gameObject.SetActive(false);
                        break;

                    case InSceneUIType.Rotate:
                        var currentRotateUI = CreateDimensionLabelUIObject(_dimensionLabelPrefab, "RotateDimensionLabel", InSceneUIType.Rotate);
                        currentRotateUI.uiInput.name = "RotateDimensionLabel";
                        InSceneUIDictionary.Add(InSceneUIType.Rotate, currentRotateUI);
                        currentRotateUI.gameObject.SetActive(false);
                        break;

                    default:
                        break;
                }
            }
            // The width label's local scale, 0.2 on each axis, becomes the base that
            // UpdateDimensionPosition scales.
            CahcedInitialDimensionScale = InSceneUIDictionary[InSceneUIType.Width].transform.localScale;
        }
    }

    /// <summary>
    /// Runs when a label gains focus. It refreshes all widgets, blocks the text panel input while a
    /// text shape is selected, and reduces the field to its first unsigned number. For example,
    /// "50.8 [sup]mm" becomes "50.8", and text with no digits becomes empty.
    /// </summary>
    public void SelectedDimensionInput(UIInput targetInput)
    {
        // The label has been clicked so show number and not Width: 
        UpdateNow();

        if(ShapeManager.Instance.selectedShapes.Count>0 &&
           ShapeManager.Instance.selectedShapes[0].GetComponent <ViewShape>().dataModelMesh.isText)
            TextPanelState.Instance.inputField.interactable = false;

        // Matches digits with an optional fraction, or a bare fraction such as ".5"; any minus
        // sign is dropped.
        string filteredResultString = Regex.Match(targetInput.value, @"(\d+(\.\d+)?)|(\.\d+)").Value;
        targetInput.value = filteredResultString;
    }

    /// <summary>
    /// Runs when a label loses focus. With autoUpdate true the typed value is committed first.
    /// Every widget is then refreshed so the field shows its formatted value again, and the text
    /// panel input is re-enabled.
    /// </summary>
    public void DeselectedDimensionInput(UIInput targetInput, bool autoUpdate = true)
    {
        if(autoUpdate)
            SetShapeDimension(targetInput);
       
        UpdateNow();
        
        if(ShapeManager.Instance.selectedShapes.Count>0 &&
           ShapeManager.Instance.selectedShapes[0].GetComponent <ViewShape>().dataModelMesh.isText)
            TextPanelState.Instance.inputField.interactable = true;
        
        // Turns label markup parsing back on so the [sup] tag in the restored text is rendered
        // rather than shown literally.
        targetInput.label.supportEncoding = true;
    }
    
    /// <summary>
    /// Called by an input callback delegate on a given UIInput
    /// </summary>
    /// <param name="targetInput">The UIInput component that is being updated</param>
    public void SetShapeDimension(UIInput targetInput, bool allowNegative = false)
    {
        // Parses UIInput.current, the input whose callback is running, not targetInput;
        // targetInput is only deselected at the end and may be null.
        string cleanedUpDimensionString;

        // With allowNegative a leading minus is kept: "-12.5 °" gives "-12.5", while the unsigned
        // pattern gives "12.5".
        if (allowNegative)
            cleanedUpDimensionString = Regex.Match(UIInput.current.value, @"(-?(\d+(\.\d+)?)|(\.\d+))|(-?(\.\d+))").Value;
        else
            cleanedUpDimensionString = Regex.Match(UIInput.current.value, @"(\d+(\.\d+)?)|(\.\d+)").Value;

        float dimensionValue = 0;

        // An empty match fails TryParse, so a field with no number shows the localized failure
        // message instead of changing the shape.
        if (Single.TryParse(cleanedUpDimensionString, out dimensionValue))
        {
            // If using imperial measurements, convert dimension to millimetres
            if (UsingImperialSystem)
            {
                // Shapes store millimetres, so an inch value is converted before clamping: 2
                // becomes 50.8.
                dimensionValue = dimensionValue * INCH_TO_MM;
            }

            // Only an upper limit is applied here; zero and negative values pass through
            // unchanged.
            if (dimensionValue > ShapeManager.Instance.maximumShapeScale)
            {
                dimensionValue = ShapeManager.Instance.maximumShapeScale;
            }

            // The input's name selects the dimension; names GetDimensionUITypeByName does not
            // know, such as PreciseMoveUI, map to None. The move widget label is refreshed
            // afterwards, which needs InitMoveUI to have run.
            ShapeManager.Instance.SetDimensionOfSelected(
                UIInput.current.name,
                GetDimensionUITypeByName(UIInput.current.name),
                dimensionValue
            );
            
            (InSceneUIDictionary[InSceneUIType.Move] as StepMoveUI).UpdateLabelDisplay();
        }
        else
        {
            ShapeManager.Instance.ShowMessageAtTop(LanguageManager.Instance.GetTextValue("EditorScreenMeasurementFail"));
        }

        // Re-enables the text panel input after editing a text shape, whether or not the parse
        // succeeded.
        if (ShapeManager.Instance.selectedShapes.Count > 0)
            if (ShapeManager.Instance.selectedShapes[0].GetComponent<ViewShape>().dataModelMesh.isText)
                TextPanelState.Instance.inputField.interactable = true;

        // Restores label markup and clears the selected state, so the next refresh is allowed to
        // overwrite the field again.
        if (targetInput != null)
        {
            targetInput.label.supportEncoding = true;
            targetInput.isSelected = false;
        }
    }

    /// <summary>
    /// Shows or hides the measurement widgets. Voxel designs toggle the blocker labels and the X, Y
    /// and Z guide lines from ReferenceManagerEditor, and ignore ignoreList. Other designs toggle
    /// every created widget except the ignored types. With no design, nothing changes.
    /// </summary>
    public void SetAllActive(bool active, InSceneUIType[] ignoreList = null)
    {
        if (ShapeManager.Instance.GetDesign() != null)
        {
            if (ShapeManager.Instance.GetDesign().designType == EnuDesignType.Voxel)
            {
                foreach (UILabel label in ReferenceManagerEditor.Instance.blockerDimensionsLabels)
                    label.gameObject.SetActive(active);
                
                foreach (GameObject xLines in ReferenceManagerEditor.Instance.blockerDimensionsX)
                    xLines.SetActive(active);
                
                foreach (GameObject xLines in ReferenceManagerEditor.Instance.blockerDimensionsY)
                    xLines.SetActive(active);
                
                foreach (GameObject xLines in ReferenceManagerEditor.Instance.blockerDimensionsZ)
                    xLines.SetActive(active);
            }
            else
            {
                // Loops over a copy of the keys; the checks skip entries whose Unity object has
                // been destroyed, since such objects compare as null.
                foreach (InSceneUIType key in new List<InSceneUIType>(InSceneUIDictionary.Keys))
                {
                    if (InSceneUIDictionary.ContainsKey(key) && InSceneUIDictionary[key])
                    {
                        bool isIgnored = false;
                        // Skip if in ignore list
                        if (ignoreList != null)
                        {
                            foreach (var iKey in ignoreList)
                            {
                                if (key == iKey)
                                {
                                    isIgnored = true;
                                    break;
                                }
                            }
                        }
                        if (!isIgnored)
                        {
                            InSceneUIDictionary[key].gameObject.SetActive(active);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Toggles only the widget's childRoot and leaves the widget object itself active; absent or
    /// destroyed entries are ignored.
    /// </summary>
    public void SetSceneUI(bool to, InSceneUIType type)
    {
        if (InSceneUIDictionary != null && InSceneUIDictionary.ContainsKey(type) &&InSceneUIDictionary[type])
        {
            InSceneUIDictionary[type].childRoot.SetActive(to);
        }
    }

    /// <summary>
    /// Reparents every created, non-destroyed widget under the given object, which must be
    /// non-null.
    /// </summary>
    public void SetParent(GameObject parent)
    {
        foreach (InSceneUIType key in new List<InSceneUIType>(InSceneUIDictionary.Keys))
        {
            if (InSceneUIDictionary.ContainsKey(key) && InSceneUIDictionary[key])
            {
                InSceneUIDictionary[key].transform.parent = parent.transform;
            }
        }
    }
    
    /// <summary>
    /// Main refresh. The first branch handles ordinary designs with no precise widget open: with
    /// nothing selected it hides everything, otherwise it creates the widgets on demand and places
    /// all five. ToyDesigner designs in Attachment mode, designs with a precise widget open, and
    /// Avatar, Voxel and Hero designs fall through to the later branches.
    /// </summary>
    public void UpdateNow()
    {
        // Axis colours are recomputed first so the widgets placed below pick them up.
        UpdateAxisColors();

        if (ShapeManager.Instance.IsPreciseMoveUIOn == false && ShapeManager.Instance.IsPreciseScaleUIOn == false&&
            ShapeManager.Instance.GetDesign() != null &&
            ShapeManager.Instance.GetDesign().designType != EnuDesignType.Avatar &&
            ShapeManager.Instance.GetDesign().designType != EnuDesignType.Voxel &&
            ShapeManager.Instance.GetDesign().designType != EnuDesignType.Hero )
        {
            if (ShapeManager.Instance.GetDesign().designType != EnuDesignType.ToyDesigner || ShapeManager.Instance.mode != EnuManipulationMode.Attachment)
            {
               if (ShapeManager.Instance.selectedShapes.Count == 0)
               {
                   SetAllActive(false);
                   return;
               }
               // All widgets are placed relative to the group's lead shape; without one, the
               // refresh stops and the widgets stay as they were.
               GameObject cachedShapeGroupKing = ShapeManager.Instance.GetGroupKing();
               if (cachedShapeGroupKing == null)
                   return;

               // These calls do nothing after their first run, so creation happens lazily on the
               // first refresh with a selection.
               InitDimensionUI();
               InitMoveUI();
               InitScaleArrowUI();
            
               ViewShape viewShape = cachedShapeGroupKing.GetComponent<ViewShape>();
               UpdateDimensionPosition(viewShape, InSceneUIType.Height);
               UpdateDimensionPosition(viewShape, InSceneUIType.Width);
               UpdateDimensionPosition(viewShape, InSceneUIType.Rotate);
               UpdateDimensionPosition(viewShape, InSceneUIType.Move);    
               UpdateDimensionPosition(viewShape, InSceneUIType.ScaleArrow);
               return;
            } 
        }

        // Voxel designs show their dimension labels, except the move and scale arrows, unless a
        // locked tutorial is active; World fills in the values.
        if (IsDimensionsEnabled == true && 
                 ShapeManager.Instance.GetDesign() != null &&
                 ShapeManager.Instance.GetDesign().designType == EnuDesignType.Voxel)
        {
            if(PopupTutorials.Instance.ActiveTutorial != null && 
               PopupTutorials.Instance.ActiveTutorial.unlocked == false)
            {
                SetAllActive(false);
                return;
            }

            SetAllActive(true, new InSceneUIType[] {InSceneUIType.Move, InSceneUIType.ScaleArrow});
            World.Instance.SetDimensionsFromData();
        }
        else if (ShapeManager.Instance.isEditorEnabled && ShapeManager.Instance.GetDesign() != null &&
                 ShapeManager.Instance.GetDesign().designType == EnuDesignType.Avatar &&
                 Controller.Instance != null)
        {
            // Stops when there is no avatar or no UMA data; the label keeps its previous text.
            if (!Controller.Instance.GetAvatar() || Controller.Instance.umaData == null) return;
            // Width is the x extent of the renderer's local bounds, read as millimetres. In
            // imperial, 254 is shown as "10.00 \"". In metric, 123.6 is rounded to 124 and shown
            // as "124.0 mm".
            Bounds bounds = Controller.Instance.umaData.myRenderer.localBounds;
            float avatarWidth = bounds.size.x;
            if (UsingImperialSystem)
            {
                avatarWidth *= MM_TO_INCH;
            }
            else
            {
                avatarWidth = Mathf.RoundToInt(avatarWidth);
            }
            ReferenceManagerStart.Instance.avatarDimensionLabel.text = avatarWidth.ToString(UsingImperialSystem ? ISDecimalType : MetricDecimalType) +
                                                                       (UsingImperialSystem ? " \"" : " mm");
        }
        else
        {
            // Hides everything except the precise widgets; with the move widget open, the
            // displacement readouts are also kept.
            if (ShapeManager.Instance.IsPreciseMoveUIOn) // Turn off bounding box if displacement UI is active
                SetAllActive(false, new InSceneUIType[] { InSceneUIType.Move, InSceneUIType.Rotate, InSceneUIType.ScaleArrow, InSceneUIType.DisplacementX, InSceneUIType.DisplacementY });
            else
                SetAllActive(false, new InSceneUIType[] { InSceneUIType.Move, InSceneUIType.Rotate, InSceneUIType.ScaleArrow });

            // Only the precise widget that is open is repositioned; with the scale widget open,
            // the width and height labels are placed as well.
            if (ShapeManager.Instance.IsPreciseMoveUIOn)
            {
                GameObject cachedShapeGroupKing = ShapeManager.Instance.GetGroupKing();

                if (cachedShapeGroupKing)
                {
                    ViewShape viewShape = cachedShapeGroupKing.GetComponent<ViewShape>();
                    UpdateDimensionPosition(viewShape, InSceneUIType.Move);
                }
            }else if (ShapeManager.Instance.IsPreciseScaleUIOn)
            {
                    GameObject cahchedShapeGroupKing = ShapeManager.Instance.GetGroupKing();

                    if (cahchedShapeGroupKing)
                    {
                        var viewShape = cahchedShapeGroupKing.GetComponent<ViewShape>();
                        UpdateDimensionPosition(viewShape, InSceneUIType.ScaleArrow);
                        UpdateDimensionPosition(viewShape, InSceneUIType.Height);
                        UpdateDimensionPosition(viewShape, InSceneUIType.Width);
                    }
            }
        }
    }

    /// <summary>
    /// Called by UpdateNow()
    /// </summary>
    /// <param name="viewShape"></param>
    /// <param name="dimensionUIType"></param>
    public void UpdateDimensionPosition(ViewShape viewShape, InSceneUIType dimensionUIType)
    {
        // Places one widget relative to the cached shape icons, orients it with the selection axes
        // and, for labels, writes the current measurement. The widget for dimensionUIType must
        // already exist in the dictionary. Its scale becomes the initial 0.2 times
        // currentControlScaler, for example 0.3 for a scaler of 1.5.
        Bounds cachedSelectionBounds = ShapeManager.Instance.currentSelectionBounds;
        //scale
        InSceneUIDictionary[dimensionUIType].transform.localScale = CahcedInitialDimensionScale * ShapeManager.Instance.currentControlScaler;
        switch (dimensionUIType)
        {
            // The width label sits midway between the menu and scale icons and is pushed out by
            // widthDimensionPadding. Its value is the selection bounds projected on the right
            // axis, or the diameter for a gear.
            case InSceneUIType.Width:

                //position
                InSceneUIDictionary[dimensionUIType].transform.position =
                    (ShapeManager.Instance.cachedShapeUIs[ShapeUIType.MenuIcon].transform.position +
                     ShapeManager.Instance.cachedShapeUIs[ShapeUIType.ScaleIcon].transform.position) * 0.5f +
                    ShapeManager.Instance.cachedShapeUIs[ShapeUIType.ScaleIcon].transform.up * widthDimensionPadding;
              
        
                //rotation;
                InSceneUIDictionary[dimensionUIType].transform.rotation =
                    viewShape.transform.rotation *
                    Quaternion.LookRotation(ShapeManager.Instance.selectionControlsForwardNormalised, ShapeManager.Instance.selectionControlsUpNormalised);

                //dimension

                float axisDimension = viewShape.IsGear ?  viewShape._gearGen.radius * 2 :  Mathf.Abs(Vector3.Dot(cachedSelectionBounds.size, ShapeManager.Instance.selectionControlsRightNormalised));

                //milliseter to inches
                if (UsingImperialSystem)
                    axisDimension *= MM_TO_INCH;

                // For example, bounds size (40, 20, 10) with right axis (1, 0, 0) gives 40, shown
                // as "40.0 [sup]mm", or in imperial 40 / 25.4 ≈ 1.57, shown as "1.57 \"". The text
                // is written only while the field is not being edited, so typing is not
                // overwritten.
                if (!InSceneUIDictionary[dimensionUIType].uiInput.isSelected)
                    InSceneUIDictionary[dimensionUIType].uiInput.value =
                        axisDimension.ToString(UsingImperialSystem ? ISDecimalType : MetricDecimalType) + (UsingImperialSystem ? " \"" : " [sup]mm");

                InSceneUIDictionary[dimensionUIType].UpdateBackgroundColor();
                break;

            // The height label sits midway between the rotate and scale icons, offset by the scale
            // icon's unit right vector. It uses the negated right axis as its up, so the text runs
            // along the vertical edge.
            case InSceneUIType.Height:

                //position
                InSceneUIDictionary[dimensionUIType].transform.position =
                    (ShapeManager.Instance.cachedShapeUIs[ShapeUIType.RotateIcon].transform.position +
                     ShapeManager.Instance.cachedShapeUIs[ShapeUIType.ScaleIcon].transform.position) * 0.5f +
                    ShapeManager.Instance.cachedShapeUIs[ShapeUIType.ScaleIcon].transform.right ;
                
                //rotation;
                InSceneUIDictionary[dimensionUIType].transform.rotation =
                    viewShape.transform.rotation *
                    Quaternion.LookRotation(
                        ShapeManager.Instance.selectionControlsForwardNormalised,
                        -ShapeManager.Instance.selectionControlsRightNormalised);

                // dimension
                float heightDim = viewShape.IsGear ? viewShape._gearGen.radius * 2 : Mathf.Abs(Vector3.Dot(cachedSelectionBounds.size, ShapeManager.Instance.selectionControlsUpNormalised));

                // millimetre to inches
                if (UsingImperialSystem)
                    heightDim *= MM_TO_INCH;
                
                // Same formatting and edit guard as the width label, here using the projection on
                // the up axis or the gear diameter.
                if (!InSceneUIDictionary[dimensionUIType].uiInput.isSelected)
                    InSceneUIDictionary[dimensionUIType].uiInput.value =
                        heightDim.ToString(UsingImperialSystem ? ISDecimalType : MetricDecimalType) + (UsingImperialSystem ? " \"" : " [sup]mm");
                
                InSceneUIDictionary[dimensionUIType].UpdateBackgroundColor();
                break;

            // Offset from the rotate icon by 4 down and 6 right in the icon's own axes, each
            // scaled by the magnitude of its local scale. A unit scale has magnitude about 1.73,
            // which gives offsets of about 6.9 and 10.4.
            case InSceneUIType.Rotate:
                InSceneUIDictionary[dimensionUIType].transform.position = ShapeManager.Instance.cachedShapeUIs[ShapeUIType.RotateIcon].transform.position-
                   ShapeManager.Instance.cachedShapeUIs[ShapeUIType.RotateIcon].transform.up* 4.0f * ShapeManager.Instance.cachedShapeUIs[ShapeUIType.RotateIcon].transform.localScale.magnitude +
                   ShapeManager.Instance.cachedShapeUIs[ShapeUIType.RotateIcon].transform.right* 6.0f * ShapeManager.Instance.cachedShapeUIs[ShapeUIType.RotateIcon].transform.localScale.magnitude;
                       
                //rotation;
                InSceneUIDictionary[dimensionUIType].transform.rotation =
                    viewShape.transform.rotation *
                    Quaternion.LookRotation(
                        ShapeManager.Instance.selectionControlsForwardNormalised,
                        ShapeManager.Instance.selectionControlsUpNormalised);

                //dimension
                float rotationDimension = Mathf.Abs(ShapeManager.Instance.CachedRotationDelta);

                // Rotation always shows the absolute delta in degrees with one decimal, whatever
                // the unit system.
                InSceneUIDictionary[dimensionUIType].uiLabel.text = rotationDimension.ToString(MetricDecimalType) + " °";
                // Passing false to Set updates the input without notifying its change listeners.
                InSceneUIDictionary[dimensionUIType].uiInput.Set(InSceneUIDictionary[dimensionUIType].uiLabel.text, false);
                // change the color
                InSceneUIDictionary[dimensionUIType].UpdateBackgroundColor();
                break;
            // Move and scale arrow widgets share placement: 6 down and 7.5 left of the move icon,
            // scaled like the rotate label. They are aligned either to the global selection
            // rotation or to the shape's local axes.
            case InSceneUIType.Move:
            case InSceneUIType.ScaleArrow:
                //used to set the rotation to select shape's face when select the face.
                InSceneUIDictionary[dimensionUIType].transform.position =
                    ShapeManager.Instance.cachedShapeUIs[ShapeUIType.MoveIcon].transform.position
                    - ShapeManager.Instance.cachedShapeUIs[ShapeUIType.MoveIcon].transform.up * 6.0f * ShapeManager.Instance.cachedShapeUIs[ShapeUIType.MoveIcon].transform.localScale.magnitude
                    - ShapeManager.Instance.cachedShapeUIs[ShapeUIType.MoveIcon].transform.right * 7.5f * ShapeManager.Instance.cachedShapeUIs[ShapeUIType.MoveIcon].transform.localScale.magnitude;
                // have glype rotation
                InSceneUIDictionary[dimensionUIType].transform.rotation = ShapeManager.Instance.IsGlobalPosition ?
                    ShapeManager.Instance.currentSelectionRotation :
                    viewShape.transform.rotation *
                    Quaternion.LookRotation(
                        ShapeManager.Instance.selectionControlsForwardNormalised,
                        ShapeManager.Instance.selectionControlsUpNormalised);
                
                // Scale the arrows down
                InSceneUIDictionary[dimensionUIType].transform.localScale = ShapeManager.Instance.currentControlScaler * Vector3.one * 0.15f;

                // Their scale was just overwritten to 0.15 times the control scaler instead of the
                // initial 0.2; the concrete widget type then positions and colours its arrows.
                if (InSceneUIDictionary[dimensionUIType] is StepMoveUI)
                {
                    var stepMoveUI = InSceneUIDictionary[dimensionUIType] as StepMoveUI;
                    stepMoveUI.UpdateArrowPosition();
                    stepMoveUI.UpdateArrowColor();
                }
                else if (InSceneUIDictionary[dimensionUIType] is ScaleArrowUI)
                {
                    var scaleArrowUI = InSceneUIDictionary[dimensionUIType] as ScaleArrowUI;
                    scaleArrowUI.UpdateArrowPosition();
                    scaleArrowUI.UpdateArrowColor();
                }

                break;
            
            default:
                break;
        }
    }

    /// <summary>
    /// Called by UpdateNow
    /// </summary>
    public void UpdateAxisColors()
    {
        // set the color with axis
        Color cachedRedColorRef = Colours.Instance.warmRed;
        // Each axis colour follows the first non-zero component of its selection axis, checked x
        // then y. So (1,0,0) gives red, (0,1,0) lime and (0,0,1) blue, and a tilted axis such as
        // (0.7,0.7,0) still gives red.
        Color cachedGreenColorRef = Colours.Instance.lime;
        Color cachedBlueColorRef = Colours.Instance.brightBlueGuides;

        _cachedHorizontalColor = ShapeManager.Instance.selectionControlsRightNormalised.x != 0 ? cachedRedColorRef
                                                                                               : ShapeManager.Instance.selectionControlsRightNormalised.y != 0 ? cachedGreenColorRef : cachedBlueColorRef;

        _cachedVerticalColor = ShapeManager.Instance.selectionControlsUpNormalised.x != 0 ? cachedRedColorRef
                                                                                          : ShapeManager.Instance.selectionControlsUpNormalised.y != 0 ? cachedGreenColorRef : cachedBlueColorRef;
    }

    /// <summary>
    /// Maps the input names set in InitDimensionUI back to their type; every other name, including
    /// the precise widget names, returns None.
    /// </summary>
    public InSceneUIType GetDimensionUITypeByName(string name)
    {
        switch (name)
        {
            case "WidthDimensionLabel":
                return InSceneUIType.Width;

            case "HeightDimensionLabel":
                return InSceneUIType.Height;

            case "RotateDimensionLabel":
                return InSceneUIType.Rotate;

            default:
                break;
        }
        return InSceneUIType.None;
    }
}
