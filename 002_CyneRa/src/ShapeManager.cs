/*
 * Central MonoBehaviour for the shape editor. It holds the scene references and UI state,
 * registers itself as the static Instance in Awake, and restores per-palette-button material
 * settings from PlayerPrefs. It also paints the selected shapes with a palette colour, drives the
 * bend modifier on the first selected shape, and runs boolean (CSG) mode. Boolean mode is two
 * calls to SetBoolean. A non-None type clears old CSG modifiers and tags the selection. A later
 * None call hides every CSG-tagged shape, chooses a geometry master and a style master, and builds
 * one replacement mesh shape with an undo entry.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using DataModel;
using UnityEngine.UI;
using System.Linq;
using UnityEngine.EventSystems;


using Vectrosity;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

public partial class ShapeManager : MonoBehaviour 
{
	public AnimationCurve freeRotateSpeedCurveByScalar;
	
	public ShapeCanvas shapeCanvas;
	public GameObject editorSkybox;
	public int defaultShapeMatcap;
	public bool showLogo; //All shapes are hidden during photo lab except for logo
	public bool logoPositionSet;
	public ParticleSystem explodeParticle; //brought in from shapeViewClick for best perf
	public GameObject[] particlesToRemoveOnMobile;
	public ParticleSystem smokeBulkParticle; //brought in from shapeViewClick for best perf
	
	//Attachment points
	public GameObject attachmentPointPrefab;
	public GameObject selectedAttachmentPoint;
	public bool colorWasSetSinceSelection;
		
	/// <summary>
	/// Assigned in Awake only when its early return is not taken.
	/// </summary>
	public static ShapeManager Instance;
	
	public float currentTime;
	/// <summary>
	/// This is the time value passed to every shape property setter in this file and to SaveChanges
	/// in LockShapes.
	/// </summary>
	public float CurrentTime { get { return currentTime; } set { currentTime = value; } }

	public LoadingIndicator loadingIndicator;

	public Transform canvas;
	public Transform boardOverlays;
	
	public UIToggle trucksCheckbox;
	
	public UIButtonSelectable button3DView;
	
	//shape highlighting	
	public Material snapTargetMaterial;
	public Material silhouettedDiffuseMaterial;
	
	[HideInInspector]
    public bool isEditorEnabled = false;

	public Vector3 scalePreviousRight, scalePreviousRightTop;

	private GameObject currentLayer = null;
	public UILabel labelLayerCount;
	public GameObject layersButton2;
	public GameObject layersGrid;
	public UIScrollView layersDraggablePanel;

	/// <summary>
	/// Returns null when no layer object is set. Otherwise it returns whatever GetComponent finds,
	/// which is null if the object has no ViewShape.
	/// </summary>
	public ViewShape GetSelectedShape()
	{
		if (currentLayer != null)
			return currentLayer.GetComponent<ViewShape>();
		return null;
	}

	[HideInInspector]
    public bool isMultiSelect;
	
	public GameObject scrollViewShapes3DPanel;
	public GameObject scrollViewModelsPanel;
	
	public UIButtonSelectable undoButton, redoButton;
	
	public bool newDrawnShape;
	
	public UIButtonSelectable groupButton, ungroupButton;
	
	public ColorPicker shaperCustomColorPicker;
	
	[HideInInspector]
    public bool isTextSelected;
	[HideInInspector]
    public GameObject selectedText;

	[HideInInspector]
    public bool hideShapeControls = false;
	
	public ShapeUIPrefabs shapeUIPrefabs = null;

	public Material selectionLineMaterial;
	public Material subtractionLineMaterial;
	public float selectionLineWidth = 1;
	public float sizeGuideLineWidth = 3;

	public GameObject panelManipulationControl;
	
	public ParticleSystem groundParticle;
	public ParticleSystem boltParticle;

	#region Mode Beh._modes
	private EnuManipulationMode _mode;

	/// <summary>
	/// Assigning a mode toggles it in the _modes collection instead of replacing the current mode.
	/// Setting the same value twice removes it again. EvaluateMode then runs, and the getter
	/// returns _mode, which this setter never writes.
	/// </summary>
	public EnuManipulationMode mode 
	{
		set 
		{
			if (_modes.Contains (value))
				_modes.Remove (value);
			else 
				_modes.Add (value);
			EvaluateMode ();
		}
		get { return _mode; }
	}
	#endregion
	
	public CachedShapeUIs cachedShapeUIs;

	public GameObject _menuItemParent;
	public GameObject _menuBooleanItemParent;
	
	public float CachedRotationDelta{ get; set; }
	public float CachedStartRotationAngle{ get; private set; }
	public bool StartAngleLock{ get; set;}
	
	public GameObject[] _attachmentPoints;

	public bool _menuShowing = false;
	float _horizontalDelta; 
	float _verticalDelta; 
	public Transform cachedOriginMatrix;
	UISprite scaleSprite;

	public bool _menuBooleanShowing = false;

	// These 2 lines should actully display in 3d without this.
	private VectorLine _3DlinesX, _3DlinesY, _3DlinesZ, _3DLineEndX, _3DLineEndY, _3DlinesPreviousX, _3DlinesPreviousY;
	private VectorLine _3DParallelX, _3DParallelY;
	private VectorLine _3DlinePosX, _3DlinePosY, _3DlinePosZ;


	private Vector3 _cachedMinDistX = Vector3.zero;
	private Vector3 _cachedMinDistY = Vector3.zero;
	private GameObject _cachedGroupKing;

	private float _moveLabelThreshold_X = 0f;
	private float _moveLabelThreshold_Y = 0f;

	public ShapeActionType currentShapeAction
	{
		get { return _currentShapeAction; }
		// Remembers the outgoing action for display unless it was a camera orbit, pan or zoom, or
		// the default value. For example, setting Rotate, then CameraOrbit, then Scale leaves
		// Rotate as the last displayed action, because the orbit is skipped when Scale replaces
		// it.
		set 
		{ 
			if (_currentShapeAction != ShapeActionType.CameraOrbit && _currentShapeAction != ShapeActionType.CameraPan && _currentShapeAction != ShapeActionType.CameraZoom && _currentShapeAction != default(ShapeActionType))
				_lastShapeActionForDisplay = _currentShapeAction;
			_currentShapeAction = value; 
		}
	}
	private ShapeActionType _currentShapeAction;
	private ShapeActionType _lastShapeActionForDisplay;

	/// <summary>
	/// Reports false when no menuControl is assigned, rather than throwing.
	/// </summary>
	public bool MenuOpen
	{
		get { return menuControl != null && menuControl.open; }
	}

	public Color platformColor;
	public Color platformColorDiffuse;
	public Color platformColorDiffuseFastest;
	public Color[] platformColorsWindows;
	
	[HideInInspector]
    public bool needsASnapshot = false; //is set false when snapshot is taken - need to er, take another one
	//added due to not needing a snapshot for camera angle views
	public bool viewRotatedSinceSave = false;

	public bool bWaitingToGoToEditor;
	[HideInInspector]
    public long lastChangeSaveTime = 0;

	public GameObject ButtonMaximise; //used to flip the b_DesignInView toggle through javascript
	
	#region Interaction variables
	[HideInInspector]
    public ActionType actionType;
	
	//this flag is used to determine whether an action has been made since a particular left or right mouse button-down event, that way it can be passed on to the undo manager
	public bool anyActionMade = false;
	public bool uiActionMade = false; //used on mouse up to detect whether a button has just been clicked or not

	Vector3 shapesNormalizedPivot = new Vector3(0.5f, 0.5f, 0.5f);
	Vector3 selectionActionPivot;
	
	public Vector3 selectionTopLeftNormalised = new Vector3(-0.5f, 0.5f, 0); //These are local normalised vectors that define where the UI Anchors should be positioned
	public Vector3 selectionControlsUpNormalised = Vector3.up;
	public Vector3 selectionControlsRightNormalised = Vector3.right;
	public Vector3 selectionControlsForwardNormalised = Vector3.forward;
	#endregion

	public ResizeSwap resizeSwap;
	public MenuControl menuControl;
	
	public const float DEFAULT_ZOOM_FACTOR = 4.0f;
	
	public UIButtonSelectable buttonZoomIn;
	public UIButtonSelectable buttonZoomNormal;
	public UIButtonSelectable button3DZoomIn;
	public UIButtonSelectable button3DZoomNormal;

	public Material materialMaker3DObject;
	public Material wireframeMaterialMaker3DObject;
	public Material wireframeMaterialInGroup;
	public Material wireframeMaterialNotInGroup;
	public Material wireframeInsideObject;
	public Material wireframeInsideBlocker;
	public Color colorMaker3DObject;

	public GameObject Maker3DTextGO;
	public GameObject Maker3DInput;

	public GameObject scrollViewStickerSheet;
	public GameObject scrollViewGalleryStickerSheet;

	private bool isLoading = false;
	public bool editColourVisible = false;

    public bool shaperTutorialActive = false;

	public GameObject rotationHandlePrefab;
	public GameObject cachedRotationHAndlerGO;
	private RotationHandler _cachedRotationHandler;

	/// <summary>
	/// Built lazily. The prefab is instantiated only when no handler object exists, and the
	/// component is cached after that. If Unity destroys the object, the cached reference compares
	/// equal to null and the handler is fetched again on the next access.
	/// </summary>
	public RotationHandler CachedRotationHandler{
		get{
			if (_cachedRotationHandler == null) {
				if (cachedRotationHAndlerGO == null)
					cachedRotationHAndlerGO = (GameObject)Instantiate (rotationHandlePrefab);
				_cachedRotationHandler = cachedRotationHAndlerGO.GetComponent<RotationHandler> ();
			} 
			return _cachedRotationHandler;
		}
	}

    public bool IsRotationHandlesOn{ get; set; }
    public bool IsPreciseMoveUIOn{ get; set; }
    public bool IsPreciseScaleUIOn{ get; set; }
    public bool IsFadingManipulationUI{ get; set; }

	public bool IsGlobalPosition
	{
		// Positions count as global either when a global selection was made or when a design
		// display is selected.
		get { return _isGlobalSelect || designDisplaySelected; }
	}

	public float CachedOriginScaleValue { get; set; }
	
	//UI - Save icon
	public GameObject saveIcon;
	
	//UI - Message panel
	public GameObject messagePanel;
	public UILabel messageLabel;
	public UISprite messageSprite;

	public bool shouldStackOnOtherShapes = false;
	private bool _usedScale = false;
	private bool _usedShear = false;
	private bool _usedRotate = false;
	private bool _usedExtrude = false;
	private bool _usedRaise = false;
	private bool _usedFlip = false;
	private bool _usedSnap = false;

	public float sessionTimeInEditor = 0;

	public bool groupingActive;

	//Booleans
	public ModifierType booleanMode = ModifierType.None;

	private ViewShape _lastSelectedShape;
	public static UploadProgressBar progressBar;
	private Vector3 _initialDisplacementScale;
	private bool _isGlobalSelect;
	private DesignDisplay _importDesignDisplay;
	public bool designDisplaySelected;
	private bool _designDisplayLoading;
	private float _timeOfLastTick;
	private float _lastTickValue1;
	private float _lastTickValue2;
	private ControlType[] ShaperControls;
	private VectorLine _circleLine, _sectorEdgeLine;
	private const int CIRCLE_POINT_SIZE = 720;
	private SnappingToolController _snappingToolController;
	private RaycastHit _cachedShapeRaycastHit;

	/// <summary>
	/// shapeCanvas.canvas is wired before the early return, so the canvas link exists even when the
	/// rest of Awake is skipped.
	/// </summary>
	private void Awake()
	{
		shapeCanvas.canvas = canvas;

		Scene activeScene = SceneManager.GetActiveScene();
		// In the two Maker3D scenes, a missing splash reference manager makes Awake stop here.
		// Instance stays unset, no starting mode is added, and the palette is not loaded.
		if (ReferenceManagerSplash.Instance == null && (activeScene.name == "Maker3DStart" || activeScene.name == "Maker3DEditor")) 
		{
			return;
		}

		Instance = this; //this is now a singleton which was just too good an opportunity to miss

		// RovingControls is the starting entry in the mode set. Assigning it through the mode
		// property later would remove it, because the setter toggles.
		_modes.Add(EnuManipulationMode.RovingControls);

		// Replaces any picker assigned in the Inspector with the shared one from
		// ReferenceManagerStart.
		shaperCustomColorPicker = ReferenceManagerStart.Instance.colorPicker;
		LoadLocalColourPalette ();
	}
	
	public string GetFriendlyModuleName(EnuDesignType designType) 
	{
		// The enum's default value is named Shaper as well. Types without a friendly name fall
		// back to the enum member's own name.
		if (designType == EnuDesignType.Shaper || designType == default(EnuDesignType))
			return "Shaper";
		else if (designType == EnuDesignType.Voxel)
			return "Blocker";
		else if (designType == EnuDesignType.Avatar)
			return "Character";
		else if (designType == EnuDesignType.Gears)
			return "Cogger";
		return designType.ToString();
	}

	public void LockShapes (DesignInfo designInfo)
	{
		// Every shape in the design is locked first, and the design is then saved once.
		foreach (DataModelShape shape in designInfo.shapeList)
			shape.modelBase.locked = true;

		HandleSocialEvents.Instance.SaveChanges (designInfo, false, CurrentTime, false, false);
	}

	private void LoadLocalColourPalette ()
	{
		// Settings are keyed by the palette button's GameObject name. A button with no saved
		// colour key keeps its material untouched, even if other keys exist for it.
		for (int i=0; i<ReferenceManagerStart.Instance.paletteButtons.Length; i++)
		{
			string buttonName = ReferenceManagerStart.Instance.paletteButtons[i].name;

			if (PlayerPrefs.HasKey ("ShaperColour_" + buttonName)) {
				int colour = PlayerPrefs.GetInt ("ShaperColour_" + buttonName);

				// Missing metallic, smoothness, normal-strength and matcap keys fall back to the
				// defaultShape values.
				ReferenceManagerStart.Instance.paletteButtons[i].metallic = PlayerPrefs.GetFloat ("ShaperMetallic_" + buttonName, defaultShapeMetallic);
				ReferenceManagerStart.Instance.paletteButtons[i].smoothness = PlayerPrefs.GetFloat ("ShaperSmoothness_" + buttonName, defaultShapeSmoothness);
				ReferenceManagerStart.Instance.paletteButtons[i].normalStrength = PlayerPrefs.GetFloat ("ShaperNormalStrength_" + buttonName, defaultShapeNormalStrength);

				ReferenceManagerStart.Instance.paletteButtons[i].matcap = PlayerPrefs.GetInt ("ShaperMatcap_" + buttonName, defaultShapeMatcap);
				
				// Reading Renderer.material gives this button its own material instance, so these
				// edits do not reach other renderers sharing the material.
				Material mat = ReferenceManagerStart.Instance.paletteButtons[i].gameObject.GetComponent<Renderer> ().material;
				mat.color = ColorPicker.IntToColor (colour);
				mat.SetFloat ("_Metallic", ReferenceManagerStart.Instance.paletteButtons[i].metallic);
				mat.SetFloat ("_Glossiness", ReferenceManagerStart.Instance.paletteButtons[i].smoothness);
				mat.SetFloat ("_BumpScale", ReferenceManagerStart.Instance.paletteButtons[i].normalStrength);
				DesignManager.Instance.SetMaterialMatcap (mat, ReferenceManagerStart.Instance.paletteButtons[i].matcap);
			}
		}
	}

	public void SetMatcapOnPaletteButtons (EnuDesignType designType)
	{
		// Non-Shaper designs show matcap 0 on the buttons. The stored per-button matcap is left
		// unchanged, so switching back to a Shaper design restores it.
		for (int i=0; i<ReferenceManagerStart.Instance.paletteButtons.Length; i++)
		{
			Material mat = ReferenceManagerStart.Instance.paletteButtons[i].gameObject.GetComponent<Renderer> ().material;
			DesignManager.Instance.SetMaterialMatcap (mat, DesignInfo.IsShaperEditor (designType) ? ReferenceManagerStart.Instance.paletteButtons[i].matcap : 0);
		}
	}

	public void SaveLocalColour ()
	{
		// Saves the colour and matcap of the currently chosen palette button under that button's
		// name, which is the same key scheme LoadLocalColourPalette reads.
		string buttonName = ReferenceManagerStart.Instance.currentColor.name;
		PlayerPrefs.SetInt("ShaperColour_" + buttonName, ColorPicker.ColorToInt (ReferenceManagerStart.Instance.currentColor.GetComponent<Renderer> ().material.color));
		PlayerPrefs.SetInt("ShaperMatcap_" + buttonName, ReferenceManagerStart.Instance.currentColor.GetComponent<PaletteColor> ().matcap);

		// Voxel designs also hand the chosen colour to the terrain modifier.
		if (Instance.GetDesign().designType == EnuDesignType.Voxel)
		{
			Singleton<World>.Instance.modifyTerrain.SelectColour (ReferenceManagerStart.Instance.currentColor, true);
		}
	}

	/// <summary>
	/// Keeps the colour for new shapes, and paints the selected shapes with it and with the palette
	/// entry's material values. Repeated colour changes on the same shapes make one undo step.
	/// </summary>
	public void SetMaker3DColor(Color color, PaletteColor paletteColor)
	{
		colorMaker3DObject = color;
		// The colour for new shapes is kept even when nothing is selected. Only the painting and
		// the undo step are skipped.
		if (selectedShapes.Count == 0)
			return;

		List<int> shapeIDs = new List<int>();
		foreach (GameObject shape in selectedShapes)
			shapeIDs.Add(shape.GetComponent<ViewShape>().dataModelShape.modelBase.shapeID);
		// The undo entry is added before any selected shape is painted.
		AddToUndo(new List<GameObject>(selectedShapes), DataModel.UndoRedoType.CHANGE_COLOUR, "", shapeIDs, true);

		foreach (GameObject shape in selectedShapes)
		{
			ViewShape viewShape = shape.GetComponent<ViewShape>();
			viewShape.SetColor("_Color", color, currentTime, false);
			viewShape.SetMetallic(paletteColor.metallic, currentTime, false);
			viewShape.SetSmoothness(paletteColor.smoothness, currentTime, false);
			viewShape.SetNormalStrength(paletteColor.normalStrength, currentTime, false);
			viewShape.SetMatcap(paletteColor.matcap, currentTime);
		}
	}

	public void UpdateColourPicker(Color col) {
		// The active colour is set first, so the cursor is then moved to point at it and redrawn.
		shaperCustomColorPicker.activeColor = col;
		shaperCustomColorPicker.PointAtActiveColor();
		shaperCustomColorPicker.RefreshCursor();
	}

	private void Start()
	{
		// The shape scaling factor is set to 20 on every start, overriding any earlier value.
		globalShapeScalingFactor = 20.0f;

		if (PerfManager.Instance.IsLowMemoryDevice ()) 
		{
			// On low-memory devices the listed particle objects are destroyed. The smoke and
			// explosion systems keep one burst each, emitting 20 particles at time 0 with one
			// cycle.
			foreach (GameObject particle in particlesToRemoveOnMobile) 
			{
				Destroy (particle.gameObject);
			}
	        var smokeBulkParticleEmissionModule = smokeBulkParticle.emission;
	        smokeBulkParticleEmissionModule.SetBurst(0, new ParticleSystem.Burst(0f, 20f, 1, 0.01f));

            var explodeParticleEmissionModule = explodeParticle.emission;
            explodeParticleEmissionModule.SetBurst(0, new ParticleSystem.Burst(0f, (float) 20, 1, 0.01f));
        }
	}
	
	public static void SetVectorLineCamera (Camera cam, bool destroy = false)
	{
		// The current Vectrosity camera is captured before SetCamera. When destroy is false, or
		// the new camera is the same as the old one, the old camera is left alive.
		Camera oldCam = VectorLine.GetCamera();
		VectorLine.SetCamera(cam);
		// The camera destroyed is whichever camera Vectrosity reported before SetCamera, which is
		// the one being replaced.
		if(destroy && oldCam != null && oldCam != cam)
			Destroy(oldCam.gameObject);
	}

	public void HideLoadingIndicator()
	{
		if (loadingIndicator)
		{
			loadingIndicator.DeleteMe();
			// Clearing the reference lets ShowLoadingIndicator create a fresh indicator next time.
			loadingIndicator = null;
		}
	}

	public void ShowLoadingIndicator(bool blackWithNoSpinner = false)
	{
		// An indicator is created only when none exists and the camera fader is not already
		// loading. Its height is fixed at 768 with width scaled by aspect, so 1920x1080 gives
		// 1920*768/1080 = 1365 with integer division.
		if (!loadingIndicator && !CameraFader.Instance.LoadingNow) 
		{
			loadingIndicator = PopupManager.CreateLoadingIndicator(ReferenceManagerSplash.Instance.popupsCamera.gameObject, true).GetComponent<LoadingIndicator>();
			loadingIndicator.SetSize ((new Vector3 (Screen.width * 768 / Screen.height, 768, 1)));
		}

		// Turning the indicator black also applies to an indicator that already existed. The
		// overlay keeps its alpha, and the spinner child is destroyed only if it is found by name.
		if (blackWithNoSpinner && loadingIndicator) 
		{
			UISprite bg = loadingIndicator.transform.Find("Background (Overlay)").GetComponent<UISprite>();
			bg.color = new Color(0, 0, 0, bg.color.a);
			Transform spinner = loadingIndicator.transform.Find("Sprite(LoadingIndicator)");
			if (spinner != null)
				Destroy(spinner.gameObject);
		}
	}

	public GameObject GetShapeById (int shapeId)
	{
		return shapeCanvas.GetShapeById (shapeId);
	}

	public GameObject ShapeAtPosition (Vector3 position)
	{
		return shapeCanvas.ShapeAtPosition (position);
	}
			
	#region Bends
	/// <summary>
	/// The bend region is centred on the shape and spans its bounds width. A shape 4 units wide
	/// bends from -2 to 2.
	/// </summary>
	private void InitialiseBend(ViewShape viewShape)
	{
		MegaBend bend = viewShape.gameObject.AddComponent<MegaBend>();
		Bounds bounds = viewShape.GetBound();
		float halfXAxis = bounds.size.x / 2f;
		bend.from = -halfXAxis;
		bend.to = halfXAxis;
		bend.doRegion = true;
		// Assign all it's children the same Bend Modifier, without this selecting a child begins a new Bend on that shape.
		foreach (Transform childShape in viewShape.transform)
		{
			MegaBend childBend = childShape.gameObject.AddComponent<MegaBend>();
			childBend.from = bend.from;
			childBend.to = bend.to;
			childBend.doRegion = true;
		}
		// Runs after the components exist so that any stored angle and centre are copied onto
		// them.
		SetupBendModifier(viewShape);
	}
	
	/// <summary>
	/// Copies the shape's stored bend (parameter 0 the angle, 1 and 2 the centre's X and Y) onto
	/// the bend modifiers of the shape and its children. A shape with no stored bend keeps the
	/// modifiers as they are.
	/// </summary>
	private void SetupBendModifier(ViewShape viewShape)
	{
		var bendParams = viewShape.GetModifierParams(ModifierType.MeshBend);
		if (bendParams == null || bendParams.Count < 3)
			return;
		// GetComponentsInChildren includes the shape's own MegaBend as well as those on all its
		// descendants.
		foreach (MegaBend bend in viewShape.GetComponentsInChildren<MegaBend>())
		{
			bend.angle = bendParams[0];
			bend.Offset = new Vector3(bendParams[1], bendParams[2], 0);
		}
	}

	/// <summary>
	/// The slider value 0 to 1 maps to 0 to 360 degrees, so 0.25 gives 90. Nothing happens when the
	/// first selected shape has no MegaBend.
	/// </summary>
	public void AdjustBendAngle()
	{
		float angle = UIProgressBar.current.value;

		MegaBend bend = selectedShapes[0].GetComponent<MegaBend>();
		if (bend == null)
			return;
		bend.angle = angle * 360;

		// Only direct children are updated here. GetComponent on a child without a MegaBend
		// returns null.
		foreach(Transform child in selectedShapes[0].transform)
			child.gameObject.GetComponent<MegaBend>().angle = bend.angle;
		
		// The angle is written back to parameter 0 so that SetupBendModifier and ToggleBendMode
		// can restore it later, with the slider shown as angle/360.
		var bendParams = selectedShapes[0].GetComponent<ViewShape>().GetModifierParams(ModifierType.MeshBend);
		bendParams[0] = bend.angle;
		selectedShapes[0].GetComponent<ViewShape>().SetModifierParams(ModifierType.MeshBend, bendParams);
		CalculateBounds();
		// Marks the drag as a change, so it counts as an action since the last mouse press.
		anyActionMade = true;
	}

	/// <summary>
	/// The stored centre moves opposite to the mouse. A drag of +5 in X lowers parameter 1 by 5,
	/// and SetupBendModifier then reapplies the new offset to every bend modifier on the shape.
	/// </summary>
	public void AdjustBendCenter(Vector3 currentMousePos, Vector3 previousMousePos)
	{
		var deltaMove = currentMousePos - previousMousePos;

		var viewShape = selectedShapes[0].GetComponent<ViewShape>();
		var bendParams = viewShape.GetModifierParams(ModifierType.MeshBend);
		float xPos = bendParams[1];
		float yPos = bendParams[2];				
		xPos -= deltaMove.x;
		yPos -= deltaMove.y;
		bendParams[1] = xPos;
		bendParams[2] = yPos;

		viewShape.SetModifierParams(ModifierType.MeshBend, bendParams);
		SetupBendModifier(viewShape);

		// The icon is placed at the shape position minus bendCenterOffset minus the stored centre,
		// using the same formula as ToggleBendMode.
		cachedShapeUIs[ShapeUIType.BendCenterIcon].transform.position = selectedShapes[0].transform.position - bendCenterOffset - new Vector3(xPos, yPos, 0);

		anyActionMade = true;
	}


	public void ToggleBendMode()
	{
		GameObject bendPanel = ReferenceManagerStart.Instance.bendShapePanel;
		bendPanel.SetActive(!bendPanel.activeSelf);
		if (bendPanel.activeSelf)
		{
			UISlider bendSlider = bendPanel.GetComponentInChildren<UISlider>();
			EventDelegate eventDelegate = new EventDelegate(this, "AdjustBendAngle");
			// The Contains check stops a second AdjustBendAngle handler from being added each time
			// the panel reopens.
			if (bendSlider && !bendSlider.onChange.Contains(eventDelegate))
			{
				EventDelegate.Add(bendSlider.onChange, AdjustBendAngle);
            }

			// The centre icon is created only once per open panel, and closing the panel destroys
			// it.
			if (cachedShapeUIs[ShapeUIType.BendCenterIcon] == null)
				cachedShapeUIs[ShapeUIType.BendCenterIcon] = CreateManipulationControl(shapeUIPrefabs[ShapeUIType.BendCenterIcon], "BendCenterIcon", null);

			var viewShape = selectedShapes[0].GetComponent<ViewShape>();

			// The first time a shape is bent, it gets the modifier and fresh MegaBend components.
			// After that, the slider and icon are restored from the stored parameters instead.
			if (!viewShape.dataModelShape.modelBase.modifiers.Contains(ModifierType.MeshBend))
			{
				viewShape.AddModifier(ModifierType.MeshBend);
				InitialiseBend(viewShape);
			} else {
				var bendParams = viewShape.GetModifierParams(ModifierType.MeshBend);
				bendSlider.value = bendParams[0]/360f;
				cachedShapeUIs[ShapeUIType.BendCenterIcon].transform.position = selectedShapes[0].transform.position - bendCenterOffset - new Vector3(bendParams[1], bendParams[2], 0);
			}
		} else {
			if (cachedShapeUIs[ShapeUIType.BendCenterIcon] != null)
			{
				Destroy(cachedShapeUIs[ShapeUIType.BendCenterIcon]);
				// The entry is set back to null so the next opening recreates the icon.
				cachedShapeUIs[ShapeUIType.BendCenterIcon] = null;
			}
		}
		anyActionMade = true;
	}
	#endregion

	#region CSG
	public void ToggleMenuBoolean()
	{
		EnterBooleanMode();
	}

	/// <summary>
	/// Always enters subtract mode, whatever boolean type is wanted later.
	/// </summary>
	public void EnterBooleanMode()
	{
		SetBoolean(ModifierType.BooleanSubtract);
			
		anyActionMade = true;
	}

	/// <summary>
	/// Setting a type tags the selection for the next merge. Passing None while a boolean mode is
	/// active performs the merge, and passing None otherwise does nothing.
	/// </summary>
	public void SetBoolean(ModifierType modifierType)
    {
		if (modifierType != ModifierType.None)
		{
			ShowOrHidePanelShields(true);

			//Remove any existing boolean modifiers
			foreach (KeyValuePair<int, GameObject> entry in Instance.shapeCanvas.shapesDict)
			{
				ViewShape viewShapeInstance = entry.Value.GetComponent<ViewShape>();
				if (viewShapeInstance.dataModelShape.modelBase.wasMergedByBoolean)
					continue; //problem avoidance

				if (viewShapeInstance.dataModelShape.modelBase.modifiers.Contains(ModifierType.BooleanSubtract))
				{
					viewShapeInstance.RemoveModifier(ModifierType.BooleanSubtract);
					viewShapeInstance.dataModelShape.RemoveModifier(ModifierType.Mesh);
					viewShapeInstance.OnMeshChanged ();
				} else if (viewShapeInstance.dataModelShape.GetCSGType() != ModifierType.None) // a union or an intersect
				{
					viewShapeInstance.RemoveModifier(viewShapeInstance.dataModelShape.GetCSGType());
					viewShapeInstance.dataModelShape.RemoveModifier(ModifierType.Mesh);
					viewShapeInstance.OnMeshChanged ();
				}
			}

			//Add mesh boolean modifier
			foreach (GameObject instance in selectedShapes)
			{
				instance.GetComponent<ViewShape>().AddModifier(modifierType);
			}
			booleanMode = modifierType;
			
			InitSpecialModeUI(SpecialModeUIType.Boolean);
		}
		else //We want to disable boolean mode
		{
			if (booleanMode != ModifierType.None)
			{
				// The mode is cleared first, and modifierType then adopts the CSG type of the
				// first contributing shape found in the loop.
				booleanMode = modifierType;

				List<GameObject> affectedShapes = new List<GameObject> ();
				List<int> affectedShapesIDs = new List<int> ();
				GameObject groupKingSelected = GetGroupKing ();

				ViewShape csgMaster = null, styleMaster = null;
				string groupUID = "";
				//Gather nodes to be merged
				foreach (KeyValuePair<int, GameObject> entry in Instance.shapeCanvas.shapesDict)
				{
					GameObject instance = entry.Value;
					ViewShape viewShapeInstance = instance.GetComponent<ViewShape>();
					if (viewShapeInstance != null)
					{
						// Only shapes that applied a CSG operation or were tagged to be merged by
						// one take part. Each is hidden, has its collider disabled and is flagged
						// wasMergedByBoolean, so later passes skip it.
						if (viewShapeInstance.appliedCSG || viewShapeInstance.mergedByCSG != ModifierType.None)
						{
							if (viewShapeInstance.dataModelShape.modelBase.wasMergedByBoolean)
								continue; //problem avoidance

							if (modifierType == ModifierType.None)
							{
								if (viewShapeInstance.appliedCSG)
									modifierType = viewShapeInstance.dataModelShape.GetCSGType();
								else
									modifierType = viewShapeInstance.mergedByCSG;
							}

							//Disable physics/collisions and visuals
							affectedShapesIDs.Add(viewShapeInstance.dataModelShape.modelBase.shapeID);

							viewShapeInstance.dataModelShape.modelBase.wasMergedByBoolean = true;
							if (viewShapeInstance.collisionObject != null)
							{
								viewShapeInstance.collisionObject.GetComponent<Renderer>().enabled = false;
							}
							if (instance.GetComponent<Collider>() != null)
							{
								instance.GetComponent<Collider>().enabled = false;
							}
							if (viewShapeInstance.wireframeObject != null)
							{
								viewShapeInstance.HideWireframe();
							}
							if (instance.GetComponent<Renderer>() != null)
							{
								instance.GetComponent<Renderer>().enabled = false;
							}
							affectedShapes.Add(instance);

							if (viewShapeInstance.appliedCSG)
							{
								// The geometry master is the last applied-CSG shape met, and its
								// group id is used for the style checks below.
								csgMaster = viewShapeInstance;
								groupUID = viewShapeInstance.dataModelShape.modelBase.groupUID;
							}

							// For a union, the applied-CSG shape becomes the style master, and
							// other non-subtract types pick none here. For a subtract, a shape
							// replaces the current style master when there is none, when the
							// current one is the applied shape or sits in the master's group, or
							// when this shape is another group's king. Otherwise a shape wins only
							// if neither the current one is a group king nor this shape applied
							// the CSG, and its bounds size is strictly larger. For example, a size
							// of (2,2,2) with a square length of 12 beats (3,1,1) with 11.
							if (modifierType != ModifierType.BooleanUnion || !viewShapeInstance.appliedCSG)
							{
								if (modifierType != ModifierType.BooleanSubtract)
									continue;

								if (styleMaster != null && !styleMaster.appliedCSG)
								{
									bool styleMasterInCsgGroup = styleMaster.dataModelShape.modelBase.groupUID != "" && styleMaster.dataModelShape.modelBase.groupUID == groupUID;
									bool isOtherGroupKing = viewShapeInstance.dataModelShape.modelBase.groupUID != groupUID && viewShapeInstance.dataModelShape.modelBase.isGroupKing;
									if (!styleMasterInCsgGroup && !isOtherGroupKing)
									{
										if (styleMaster.dataModelShape.modelBase.isGroupKing || viewShapeInstance.appliedCSG)
											continue;

										if (!(viewShapeInstance.GetBound().size.sqrMagnitude > styleMaster.GetBound().size.sqrMagnitude))
											continue;
									}
								}
							}

							styleMaster = viewShapeInstance;
						}
					}
				}
				
				// When a group king is selected, it stands in for whichever master the loop did
				// not find.
				if (groupKingSelected != null)
				{
					if (csgMaster == null)
					{
						Debug.Log ("csgMaster is null");
						csgMaster = groupKingSelected.GetComponent<ViewShape>();
					}
					
					if (styleMaster == null)
					{
						Debug.Log ("styleMasterViewShape is null");
						styleMaster = groupKingSelected.GetComponent<ViewShape>();
					}
				}

				// An empty collision mesh on the master means there is nothing to build, so the
				// selection is deleted instead, after logging any mismatch between the selected
				// and affected shapes.
				if (csgMaster.meshForCollision.vertices.Length == 0)
				{
					foreach (GameObject selectedShape in selectedShapes)
					{
						if (!affectedShapes.Contains(selectedShape))
							Debug.Log ("affected shapes doesn't contain " + selectedShape.name);
					}
					foreach (GameObject affectedShape in affectedShapes)
					{
						if (!selectedShapes.Contains(affectedShape))
							Debug.Log ("selected shapes doesn't contain " + affectedShape.name);
					}
					DeleteShape (true, false, true);
				}
				else
				{
					// Every affected shape that belonged to a group gets the same new id, so
					// grouped inputs end up in one group.
					string createdMeshUID = SocialManager.Instance.GenerateGUID();

					foreach (var baseShape in affectedShapes)
					{
						var shape = baseShape.GetComponent<ViewShape> ();
						if (shape.dataModelShape.modelBase.groupUID != string.Empty)
							shape.dataModelShape.modelBase.groupUID = createdMeshUID;
					}

					DataModelMesh modelMesh = shapeCanvas.CreateMeshFromBoolean(csgMaster, styleMaster, affectedShapesIDs, "");
					// The new shape is added and selected at the style master's position. The code
					// from here on treats selectedShapes[0] as that new shape.
					AddAndSelectShape (styleMaster.transform.position, modelMesh.uniqueID, true, false, true);
					if (DesignManager.Instance.designLoadReason == DesignManager.DesignLoadReason.matchReplay && selectedShapes.Count > 0) 
					{
						int replayShapeID = selectedShapes [0].GetComponent<ViewShape> ().dataModelShape.modelBase.shapeID;
						ReplayManager.Instance.GeneratedBooleanShape(replayShapeID);
					}

					GameObject shapeInstance = selectedShapes [0];
					ViewShape viewShape = shapeInstance.GetComponent<ViewShape> ();
					// The new shape records its input IDs and both masters, then copies colour,
					// metallic, smoothness, normal strength, matcap and transform from the style
					// master.
					viewShape.dataModelShape.modelBase.createdByShapes = affectedShapesIDs; //until we find a reasonable/proven way to better utilise DataModelMesh and DataModelMeshColdStorage, this is the easiest way to record the modifications on GameObjects
					viewShape.dataModelShape.modelBase.booleanMaster = csgMaster.dataModelShape.modelBase.shapeID;
					viewShape.dataModelShape.modelBase.booleanStyleMaster = styleMaster.dataModelShape.modelBase.shapeID;
					Material mat = styleMaster.GetComponent<Renderer>().sharedMaterial;
					viewShape.SetColor("_Color", mat.color, currentTime, false);
					Vector3 metallicSmoothnessNormal = styleMaster.dataModelShape.GetMetallicSmoothnessNormalStrength (currentTime);
	                viewShape.SetMetallic (metallicSmoothnessNormal.x, currentTime, false);
	                viewShape.SetSmoothness (metallicSmoothnessNormal.y, currentTime, false);
	                viewShape.SetNormalStrength (metallicSmoothnessNormal.z, currentTime, false);
	                viewShape.SetMatcap(styleMaster.dataModelShape.GetMatcap(currentTime), currentTime);
					viewShape.Rotate3D (styleMaster.transform.position, styleMaster.transform.rotation, currentTime);
					
					// The created shape goes first in the undo list, ahead of the input shapes it
					// replaces.
					affectedShapes.Insert (0, shapeInstance);
					AddToUndo (affectedShapes, UndoRedoType.CreateBooleanMesh, "");
					if (DesignManager.Instance.designLoadReason == DesignManager.DesignLoadReason.matchReplay)
					{
						ReplayManager.Instance.appliedBoolean = true;
					}

					// Every group listed as affected is folded into the first one. Shapes from
					// later groups lose group-king status, and all of them are added to the
					// selection. With groups A and B, B's shapes take id A and stop being kings.
					if (groupsAffectedByBoolean.Count > 0)
					{
						viewShape.dataModelShape.modelBase.groupUID = groupsAffectedByBoolean[0];
						for (int i=0; i<groupsAffectedByBoolean.Count; i++)
						{
							foreach (KeyValuePair<int, GameObject> entry in Instance.shapeCanvas.shapesDict)
							{
								GameObject instance = entry.Value;
								ViewShape viewShapeInstance = instance.GetComponent<ViewShape>();
								if (viewShapeInstance.dataModelShape.modelBase.groupUID == groupsAffectedByBoolean[i])
								{
									if (i > 0)
										viewShapeInstance.dataModelShape.modelBase.isGroupKing = false;
									viewShapeInstance.dataModelShape.modelBase.groupUID = groupsAffectedByBoolean[0];
									if (!selectedShapes.Contains(instance))
										selectedShapes.Add(instance);
								}
							}
						}
					}
				}
        	
				// Runs after either outcome: the action is completed, the shields are hidden, the
				// tab buttons are shown again, and replay is told an action was made.
				Instance.ActionComplete(false);
				ShowOrHidePanelShields(false);

				ReferenceManagerStart.Instance.tabButtonParent.SetActive(true);
				
				if (DesignManager.Instance.designLoadReason == DesignManager.DesignLoadReason.matchReplay) {
					ReplayManager.Instance.ActionMade(true, default(UndoRedoType));
				}
			}
    	}
    }

	/// <summary>
	/// Toggles isIgnoringBoolean only when the first selected shape's CSG type is neither
	/// BooleanUnion nor BooleanSubtract. anyActionMade is set in every case, but ActionComplete
	/// runs only when the flag is toggled.
	/// </summary>
	public void ApplyOrIgnoreBoolean()
	{
		var viewShape = selectedShapes[0].GetComponent<ViewShape>();
		var isSubtract = viewShape.dataModelShape.GetCSGType() == ModifierType.BooleanUnion;
		var isUnion = viewShape.dataModelShape.GetCSGType() == ModifierType.BooleanSubtract;
		if (!(isUnion || isSubtract))
		{
			viewShape.dataModelShape.modelBase.isIgnoringBoolean = !viewShape.dataModelShape.modelBase.isIgnoringBoolean;
			anyActionMade = true;
			ActionComplete(false);
		}
		anyActionMade = true;
	}
	#endregion
}
