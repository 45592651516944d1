/*
 * Routes mouse, keyboard and touch input into the shape editor, voxel world, image editor, mesh
 * importer, shape capture view and isometric world. IT_Gesture events and Unity Input polling both
 * lead into three core handlers. OnMouse1Down picks a ShapeManager action from what the pointer is
 * over, OnDrag projects screen motion onto a world plane and carries out that action, and
 * OnMouse1Up handles taps, gizmo clicks and selection, then resets the gesture state. Update polls
 * the scroll wheel and turns Ctrl, Alt and Shift into simulated button presses, and ProcessKeys
 * handles shortcuts and then advances keyStates. Flags such as isMouse1DownOnCanvas,
 * isDragStarted, isMFAction and isCurrentInputSimulated carry state between these calls, so the
 * order in which they are set and cleared matters.
 */
using UnityEngine;
using System.Collections.Generic;
using System;
using System.Linq;
using DarkTonic.MasterAudio;
using DataModel;
using PicaVoxel;
using UnityEngine.SceneManagement;

public class DesktopInputManager : MonoBehaviour
{
	#region Variables
	/// <summary>
	/// Set in Awake to the most recently awoken instance; other code reaches the manager's flags
	/// and key queries through it.
	/// </summary>
	public static DesktopInputManager Instance = null;
		
	/// <summary>
	/// Radius in screen pixels inside which a press and release still count as a tap; it is
	/// compared squared (100) against sqrMagnitude in ProcessKeys, OnMouse1Up and OnDrag, so a
	/// release at (106,107) after a press at (100,100) gives 36+49=85 and is a tap.
	/// </summary>
	private static float MAX_DRAG_THRESHOLD_FOR_TAP = 10;
	/// <summary>
	/// Seconds a still press must last before ProcessKeys deletes the shape under the pointer in
	/// the ToyDesigner and Gears modules; the timer is restarted after each deletion, so a press
	/// that stays down deletes again every 1.5 seconds.
	/// </summary>
	private static float MAX_TIME_FOR_TAP = 1.5f;

	/// <summary>
	/// Largest gap between two canvas presses for OnMouse1Down to treat the second as a double
	/// click; presses at 10.00 s and 10.20 s give 0.20, which is within the limit.
	/// </summary>
	public static float mouseDoubleClickThreshold = 0.25f; //seconds

	/// <summary>
	/// Key states read at index (int)keyCode and merged with Unity's Input in GetKey and
	/// GetKeyDown; the field is public, so outside code can set entries, while this class only
	/// reads them and advances them in ProgressKeyStates.
	/// </summary>
	public KeyCodeState[] keyStates;
	#endregion
	
	private void Awake ()
	{
        // Instance and keyStates are both set here so they exist before OnEnable and Update run.
        Instance = this;

        // Sized from the number of names in the KeyCode enum; every entry starts as the enum's
        // default value.
        keyStates = new KeyCodeState[Enum.GetValues(typeof(KeyCode)).Length];
    }

	protected void OnEnable ()
	{
		// When the splash reference manager is missing and one of the two named scenes is active,
		// no gesture events are subscribed, so only Update's polling and key handling run in those
		// scenes.
		if (ReferenceManagerSplash.Instance == null)
		{
			if (SceneManager.GetActiveScene().name == "Maker3DStart" || SceneManager.GetActiveScene().name == "Maker3DEditor")
			{
				return;
			}
		}

		// Single-finger drags go to OnDrag and multi-finger drags go to OnDragMF; each event's end
		// handler resets the flags that its drag handler set.
		IT_Gesture.onDraggingE += OnDrag;
		IT_Gesture.onDraggingEndE += OnDragEnd;
		
		IT_Gesture.onMFDraggingE += OnDragMF;
		IT_Gesture.onMFDraggingEndE += OnDragMFEnd;

		// Mouse button 1 events reuse the touch path through the id-less overloads, which pass id
		// 0 to OnMouse1Down and OnMouse1Up.
		IT_Gesture.onMouse1UpE += OnMouse1Up;
		IT_Gesture.onMouse1DownE += OnMouse1Down;

		IT_Gesture.onMouse2UpE += OnMouse2Up;
		
		IT_Gesture.onMouse3UpE += OnMouse3Up;
		IT_Gesture.onMouse3DownE += OnMouse3Down;
		
		// Touch down and up are handled as left-button presses, and the touch's fingerId becomes
		// the id.
		IT_Gesture.onTouchDownE += OnTouchDown;
		IT_Gesture.onTouchUpE += OnTouchUp;
		IT_Gesture.onPinchE += OnPinch;
		IT_Gesture.onRotateE += OnRotate;
	}

	/// <summary>
	/// Not read by the methods shown here; it is public, so outside code may set or read it.
	/// </summary>
	public float wheelScalingFactor = 1f;
	/// <summary>
	/// Scales every pinch value passed to ShapeManager and, negated, to the image editor.
	/// </summary>
	public float zoomMultiplier = 1f;
	/// <summary>
	/// Scroll-wheel axis values are multiplied by this before OnPinch, so a scroll of 0.1 becomes
	/// OnPinch(-25).
	/// </summary>
	private float pinchStep = 250;

	/// <summary>
	/// Touches take the same path as left-button presses, with the finger's id passed through.
	/// </summary>
	private void OnTouchDown(Touch touch)
	{
		OnMouse1Down(touch.position, touch.fingerId);
	}
	private void OnTouchUp(Touch touch)
	{
		OnMouse1Up(touch.position, touch.fingerId);
	}

    /// <summary>
    /// Gesture mouse events carry no pointer id, so 0 is used.
    /// </summary>
    private void OnMouse1Down(Vector2 position)
    {
        OnMouse1Down(position, 0);
        
    }
    private void OnMouse1Up(Vector2 position)
    {
        OnMouse1Up(position, 0);
    }
    
	/// <summary>
	/// Public entry point that wraps the raw values in a DragInfo with index 1 and hands it to the
	/// private overload.
	/// </summary>
	public void OnDrag(Vector2 currentPos, Vector2 delta)
	{
		DragInfo dragInfo = new DragInfo(currentPos, delta, 1);

		OnDrag(dragInfo);
	}

	/// <summary>
	/// Converts the gesture's delta back into a previous position, e.g. pos (100,50) with delta
	/// (4,-2) gives previous (96,52); a null DragInfo is ignored.
	/// </summary>
	private void OnDrag(DragInfo dragInfo)
	{
		if (dragInfo != null)
		{
            OnDrag(dragInfo.pos, dragInfo.pos - dragInfo.delta, dragInfo.index, dragInfo.fingerCount);
		}
	}

	/// <summary>
	/// Public counterpart of OnDrag that wraps the values and ends the drag through the DragInfo
	/// overload.
	/// </summary>
	public void OnDragEnd(Vector2 currentPos, Vector2 delta)
	{
		DragInfo dragInfo = new DragInfo(currentPos, delta, 1);

		OnDragEnd(dragInfo);
	}
	
	/// <summary>
	/// Ends a single-finger drag. It clears isDragStarted, so the next press must cross the tap
	/// radius again before any action runs. It also restores faded manipulation UI, resets the
	/// rotation delta and angle lock, and hides the floating rotation UI, the dimension labels and
	/// the displacement labels.
	/// </summary>
	private void OnDragEnd(DragInfo dragInfo)
	{        
		isDragStarted = false;
		
		// Only ShapeManager.Instance is null-checked in this block; the precision, replay and
		// highlight managers are read directly inside it.
		if (ShapeManager.Instance != null)
		{
			if (ShapeManager.Instance.IsFadingManipulationUI)
			{
				ShapeManager.Instance.RecoverShapeUIs();
			}

			ShapeManager.Instance.CachedRotationDelta = 0.0f;
			ShapeManager.Instance.StartAngleLock = false;
			
			if (PrecisionToolUIManager.Instance.IsRotationFloatingUIDisplaying)
			{
				PrecisionToolUIManager.Instance.SetFloatingUI(false);
			}

			// The 3D highlight that OnDrag hides when a drag starts is shown again here, but only
			// while learn mode is in progress.
			if (ReplayManager.Instance.LearnModeInProgress() && HighlightManager.Instance != null)
			{
				HighlightManager.Instance.ShowTemporarilyHidden3DHighlight();
			}
		}

		// The Width, Height and Rotate labels that scale and rotate drags turn on are switched
		// off; each entry is checked for presence and null first, because the dictionary may not
		// hold all of them.
		if (DimensionsManager.Instance.HasDimensionUIInit)
		{
			if (DimensionsManager.Instance.InSceneUIDictionary.ContainsKey(InSceneUIType.Width) && DimensionsManager.Instance.InSceneUIDictionary[InSceneUIType.Width] != null)
			{
				if (DimensionsManager.Instance.InSceneUIDictionary[InSceneUIType.Width].gameObject.activeSelf) DimensionsManager.Instance.InSceneUIDictionary[InSceneUIType.Width].gameObject.SetActive(false);
			}
			if (DimensionsManager.Instance.InSceneUIDictionary.ContainsKey(InSceneUIType.Height) && DimensionsManager.Instance.InSceneUIDictionary[InSceneUIType.Height] != null)
			{
				if (DimensionsManager.Instance.InSceneUIDictionary[InSceneUIType.Height].gameObject.activeSelf) DimensionsManager.Instance.InSceneUIDictionary[InSceneUIType.Height].gameObject.SetActive(false);
			}
			if (DimensionsManager.Instance.InSceneUIDictionary.ContainsKey(InSceneUIType.Rotate) && DimensionsManager.Instance.InSceneUIDictionary[InSceneUIType.Rotate] != null)
			{
				if (DimensionsManager.Instance.InSceneUIDictionary[InSceneUIType.Rotate].gameObject.activeSelf) DimensionsManager.Instance.InSceneUIDictionary[InSceneUIType.Rotate].gameObject.SetActive(false);
			}
		}

		// Displacement labels and guide lines are hidden only if a move type was in progress;
		// CurrentMoveType is then set back to None whatever it was.
		if (DimensionsManager.Instance.CurrentMoveType != DragMoveType.None && DimensionsManager.Instance.HasDisplacementUIInit)
		{
			DimensionsManager.Instance.InSceneUIDictionary[InSceneUIType.DisplacementX].childRoot.SetActive(false);
			DimensionsManager.Instance.InSceneUIDictionary[InSceneUIType.DisplacementY].childRoot.SetActive(false);

			ShapeManager.Instance.HideAllLines();
		}
		
		DimensionsManager.Instance.CurrentMoveType = DragMoveType.None;
    }

    /// <summary>
    /// Multi-finger drags turn delta into a previous position the same way single-finger drags do.
    /// </summary>
    private void OnDragMF(DragInfo dragInfo)
    {
        OnDragMF(dragInfo.pos, dragInfo.pos - dragInfo.delta, dragInfo.index);
    }

	/// <summary>
	/// Clears the pan flag and isDragMFStarted; OnDrag reads isDragMFStarted to decide whether
	/// extra touches should suppress single-finger dragging.
	/// </summary>
	private void OnDragMFEnd(DragInfo dragInfo)
	{
		isMouse3DownOnCanvas = false;

		isDragMFStarted = false;
	}
    
	/// <summary>
	/// Only the magnitudes of pinch and twist gestures are used; their positions are discarded.
	/// </summary>
	private void OnPinch(PinchInfo pi)
	{
		OnPinch (pi.magnitude);
	}

	private void OnRotate(RotateInfo ri)
	{
		OnRotate (ri.magnitude);
	}

	/// <summary>
	/// Runs once per frame: advances the idle timer, processes keys, applies scroll-wheel zoom, and
	/// drives the press, drag and release calls simulated from modifier keys.
	/// </summary>
	protected void Update()
	{
		// Counts seconds since the last press or release; OnMouse1Down, OnMouse1Up and
		// ReleaseMouseDown set it back to zero.
		TimeSinceLastAction += Time.deltaTime;

		// Runs before the early return below, so shortcuts and key-state advancing happen even
		// when no editor view is up.
		ProcessKeys();

		// Nothing below runs unless the shape editor is enabled or the image editor, an imported
		// mesh or the shape capture panel is present.
		if (ShapeManager.Instance == null || !ShapeManager.Instance.isEditorEnabled)
		{
			if (ImageEditor.Instance == null && MeshImporter.Instance.CurrentObject == null && !ShapeCapture.Instance.rootPanel.activeSelf)
			{
				return;
			}
		}

		// Wheel zoom applies only while some 3D view or the image editor is showing.
		if (MeshImporter.Instance.CurrentObject != null || ShapeCapture.Instance.rootPanel.activeSelf ||
		    (ReferenceManagerSplash.Instance.editorShapesCamera && ReferenceManagerSplash.Instance.editorShapesCamera.enabled) ||
		    (EventManager.skateboard3DCamera && EventManager.skateboard3DCamera.enabled) || ImageEditor.Instance != null)
		{
			// The shape explorer and the level-up stinger block wheel zoom while they are visible.
			if ((ShapeExplorer.Instance != null && ShapeExplorer.Instance.rootObject.activeInHierarchy) || LevelUpStinger.Instance.IsVisible)
			{
				return;
			}

			// Each target below receives the scroll value negated, so a forward scroll arrives as
			// a negative pinch value.
			float scroll = Input.GetAxis("Mouse ScrollWheel");

			if (scroll != 0f)
			{
				// The skateboard view zooms only while the hovered UI object is in the 3DScene
				// layer, with its own scale of 2500; scroll 0.1 gives -250.
				if (EventManager.skateboard3DCamera && EventManager.skateboard3DCamera.enabled)
				{
					if (UICamera.hoveredObject.layer == LayerMask.NameToLayer("3DScene"))
					{
						SkateboardTouchActions.Instance.OnPinchOccurred(-scroll * 2500f, true);
					}
				}
				else if (ImageEditor.Instance != null)
				{
					OnPinch(-scroll * pinchStep);
				}
				else if (MeshImporter.Instance.CurrentObject != null || ShapeCapture.Instance.rootPanel.activeSelf || ReferenceManagerSplash.Instance.editorShapesCamera.enabled)
				{
					// OnPinch zooms the shape camera only while isMouse1DownOnCanvas (or the
					// importer or capture view) is set, so the flag is raised just for this call.
					// isMFAction is then cleared, because OnPinch sets it and a leftover true
					// would stop the next release from selecting a shape.
					Transform hover;
					Vector3 hitPos;

					if (ShapeManager.Instance.IsMouseOverCanvas((Vector2)Input.mousePosition, out hover, out hitPos))
					{
						isMouse1DownOnCanvas = true;
						OnPinch(-scroll * pinchStep);
						isMouse1DownOnCanvas = false;
						isMFAction = false;
					}
				}
			}
		}

		// Alt-zoom and Ctrl-pan last only while their key is held; letting go of the key drops the
		// action to None even if the mouse is still down.
		if (ShapeManager.Instance != null && ShapeManager.Instance.currentShapeAction == ShapeManager.ShapeActionType.CameraZoom && !GetKey(KeyCode.LeftAlt) && !GetKey(KeyCode.RightAlt))
		{
			ShapeManager.Instance.currentShapeAction = ShapeManager.ShapeActionType.None;
		}

		if (ShapeManager.Instance != null && ShapeManager.Instance.currentShapeAction == ShapeManager.ShapeActionType.CameraPan && !GetKey(KeyCode.LeftControl) && !GetKey(KeyCode.RightControl))
		{
			ShapeManager.Instance.currentShapeAction = ShapeManager.ShapeActionType.None;
		}

		// On the frame a modifier goes down over the canvas, with no text input focused, a press
		// is simulated at the mouse position: Ctrl simulates the middle button for panning, and
		// Alt or Shift simulate the left button. isCurrentInputSimulated is true only during the
		// call, so the handlers skip gizmo-specific branches.
		if (GetKeyDown(KeyCode.LeftControl) || GetKeyDown(KeyCode.RightControl) || GetKeyDown(KeyCode.LeftAlt) || GetKeyDown(KeyCode.RightAlt) || GetKeyDown(KeyCode.LeftShift) || GetKeyDown(KeyCode.RightShift))
		{
			Transform hover;
			Vector3 hitPos;

			if (UIInput.selection == null && TextPanelState.Instance.inputField.isFocused == false && ShapeManager.Instance.IsMouseOverCanvas((Vector2)Input.mousePosition, out hover, out hitPos))
			{
				if (GetKeyDown(KeyCode.LeftControl) || GetKeyDown(KeyCode.RightControl))
				{
					// Stays true until Ctrl is released; while it is set, OnDrag routes motion to
					// OnDragMF for panning.
					isSimulatingMouse3Down = true;
					isCurrentInputSimulated = true;
					OnMouse3Down((Vector2)Input.mousePosition);
					isCurrentInputSimulated = false;
				}
				else
				{
					// A press made while isSimulatingMouse1Down is set never counts as a double
					// click, and it falls through to the camera choice: Alt gives CameraZoom,
					// Shift gives CameraOrbit.
					isSimulatingMouse1Down = true;
					isCurrentInputSimulated = true;
					OnMouse1Down((Vector2)Input.mousePosition);
					isCurrentInputSimulated = false;
				}
			}
		}
		else if (isSimulatingMouse1Down)
		{
			// The simulated left press ends once neither Alt nor Shift is held; isDragStarted is
			// cleared here because no OnDragEnd event follows a simulated drag.
			if (!GetKey(KeyCode.LeftAlt) && !GetKey(KeyCode.RightAlt) && !GetKey(KeyCode.LeftShift) && !GetKey(KeyCode.RightShift))
			{
				isCurrentInputSimulated = true;
				OnMouse1Up((Vector2)Input.mousePosition);
				isCurrentInputSimulated = false;

				isDragStarted = false;
				isSimulatingMouse1Down = false;
			}
			else if (isDragStarted || (Input.mousePosition - (Vector3)lastMousePos).sqrMagnitude > 0.1f)
			{
				isCurrentInputSimulated = true;
				// lastMousePos acts as the previous position with id 1 and fingerCount 0; OnDrag
				// then updates lastMousePos, so consecutive frames chain together.
				OnDrag((Vector2)Input.mousePosition, lastMousePos, 1, 0);
				isCurrentInputSimulated = false;
			}
		}
		else if (isSimulatingMouse3Down)
		{
			// The simulated middle press ends when neither Control key is held, and is released
			// the same way as the left press above.
			if (!GetKey(KeyCode.LeftControl) && !GetKey(KeyCode.RightControl))
			{
				isCurrentInputSimulated = true;
				OnMouse3Up((Vector2)Input.mousePosition);
				isCurrentInputSimulated = false;

				isDragStarted = false;
				isSimulatingMouse3Down = false;
			}
			else if (isDragStarted || (Input.mousePosition - (Vector3)lastMousePos).sqrMagnitude > 0.1f)
			{
				isCurrentInputSimulated = true;
				OnDrag((Vector2)Input.mousePosition, lastMousePos, 1, 0);
				isCurrentInputSimulated = false;
			}
		}
	}
	
	#region Variables
	/// <summary>
	/// Set by OnDrag once an action's pointer leaves the tap radius, or at once for CameraOrbit;
	/// cleared by OnDragEnd and by simulated releases. While it is false, a release counts as a
	/// tap.
	/// </summary>
	public bool isDragStarted = false;
	/// <summary>
	/// True while a pan drag runs; OnDrag ignores single-finger motion during it if more than one
	/// recent touch is seen.
	/// </summary>
	public bool isDragMFStarted = false;
	/// <summary>
	/// Set by pinch, twist and pan, and cleared at the end of each press; when true at release it
	/// blocks tap selection, and it stops OnDrag from sending terrain drag activity.
	/// </summary>
	private bool isMFAction = false;
	/// <summary>
	/// Becomes true once a second finger is seen during a press and stays true until ProcessKeys
	/// sees no touches; while true, the quick-tap electrify check is skipped.
	/// </summary>
	private bool multipleTouchSinceTouchStarted = false;
	/// <summary>
	/// Public, and not set by the methods shown here; OnMouse1Up reads and clears it, and a release
	/// after a long press is not treated as a tap.
	/// </summary>
	public bool longPressStarted;
    public Vector2 LastMousePosition
    {
        get { return lastMousePos; }
    }

	/// <summary>
	/// Cleared on release and by ReleaseMouseDown; set on every press, including those that return
	/// early.
	/// </summary>
	public bool isMouse1Down = false;
	/// <summary>
	/// Marks that the current press began on the editor canvas and should lead to selection or
	/// camera work; several methods raise it briefly around zoom calls that depend on it.
	/// </summary>
	public bool isMouse1DownOnCanvas = false;
	public bool isSimulatingMouse1Down = false;
	public bool isSimulatingMouse3Down = false;
    /// <summary>
    /// True only while Update's modifier simulation, or OnDrag's middle-button forwarding, is
    /// calling a handler; real-click branches check it to skip gizmo handling.
    /// </summary>
    public bool isCurrentInputSimulated = false;

	/// <summary>
	/// Only ever cleared by the methods shown here; OnPinch sends pinches to the skateboard view
	/// when it is set.
	/// </summary>
	private bool isMouse1DownOn3DView = false;
	private bool isMouse3DownOnCanvas = false;
    /// <summary>
    /// Set when a press hits an object whose name contains "cameracube"; OnDrag then forwards
    /// motion to the cube and sets isDraggingCameraCube, so the release does not also count as a
    /// cube click.
    /// </summary>
    private bool isClickingCameraCube = false;
    private bool isDraggingCameraCube = false;
    
	/// <summary>
	/// Time.time of the last canvas press; it is the base for double-click detection and for the
	/// hold time used by electrify and delete.
	/// </summary>
	public float mouseDownTime = 0f;
	private bool isDoubleClick = false;
	/// <summary>
	/// Screen position of the last press that reached the canvas logic; the tap radius is measured
	/// from here.
	/// </summary>
	private Vector2 mouseDownLocation = Vector2.zero;
	/// <summary>
	/// Last pointer position seen by a press or drag; Update's simulated drags use it as the
	/// previous position.
	/// </summary>
	private Vector2 lastMousePos;

	/// <summary>
	/// World hit point recorded at a press; axis rotation drags build their plane through this
	/// point.
	/// </summary>
	public Vector3 lastMousePositionOnCanvas = Vector3.zero;
	/// <summary>
	/// Isometric world clicks before this Time.time are ignored.
	/// </summary>
	public float minTimeForWorldClick = 0f;
	public float TimeSinceLastAction = 0.0f;
	#endregion

	#region Key processing

	/// <summary>
	/// Returns true if any of the keyboard button events have fired
	/// </summary>
	private bool AnyKeyDown()
	{
		// Returns true if Unity saw a key go down this frame or any injected state is down.
		if (Input.anyKeyDown)
		{
			return true;
		}

		for (int i = 0; i < keyStates.Length; i++)
		{
			if (keyStates[i] == KeyCodeState.down)
			{
				return true;
			}
		}

		return false;
	}

	/// <summary>
	/// True on the first frame of a press, from either Unity or keyStates. Because
	/// ProgressKeyStates runs at the end of ProcessKeys, an injected down is only visible to code
	/// that runs before that point.
	/// </summary>
	public bool GetKeyDown(KeyCode keyCode)
	{
		if (Input.GetKeyDown(keyCode) || keyStates[(int)keyCode] == KeyCodeState.down)
		{
			return true;
		}

		return false;
	}

	/// <summary>
	/// On the frame an injected key is down, its state is down rather than held, so this returns
	/// false unless Unity also reports the key; GetKeyPressed covers both cases.
	/// </summary>
	private bool GetKey(KeyCode keyCode)
	{
		if (Input.GetKey(keyCode) || keyStates[(int)keyCode] == KeyCodeState.held)
		{
			return true;
		}

		return false;
	}

	/// <summary>
	/// True if the key is either newly down or held, whichever source reports it.
	/// </summary>
	private bool GetKeyPressed(KeyCode keyCode)
	{
		if (Input.GetKeyDown(keyCode) || keyStates[(int)keyCode] == KeyCodeState.down)
		{
			return true;
		}

		if (Input.GetKey(keyCode) || keyStates[(int)keyCode] == KeyCodeState.held)
		{
			return true;
		}

		return false;
	}

	/// <summary>
	/// Lists the injected keys whose state is down, turning each array index back into its KeyCode.
	/// </summary>
	private List<KeyCode> GetDownKeycodes()
	{
		List<KeyCode> downKeys = new List<KeyCode>();

		for (int i = 0; i < keyStates.Length; i++)
		{
			if (keyStates[i] == KeyCodeState.down)
			{
				downKeys.Add((KeyCode)(i));
			}
		}

		return downKeys;
	}

	/// <summary>
	/// Builds a space-separated list of keys Unity reports held, trying each integer from zero up
	/// to the count of KeyCode names, and shows it in the performance manager's fps label.
	/// </summary>
	private void ShowDownKeycodes()
	{
		string keycodes = "";
		int keycodeCount = Enum.GetValues(typeof(KeyCode)).Length;

		for (int i = 0; i < keycodeCount; i++)
		{
			if (Input.GetKey((KeyCode)(i)))
			{
				keycodes = keycodes + (KeyCode)(i) + " ";
			}
		}

		PerfManager.Instance.fps.enabled = true;
		PerfManager.Instance.fps.text = keycodes;
	}

	/// <summary>
	/// WASD mapped to x and z in the range -1 to 1; A wins over D and W wins over S, so A+W gives
	/// (-1,0,1) and A+D gives (-1,0,0).
	/// </summary>
	public Vector3 GetVirtualAxisInput()
	{
		return new Vector3((GetKeyPressed(KeyCode.A) ? -1 : GetKeyPressed(KeyCode.D) ? 1 : 0), 0, (GetKeyPressed(KeyCode.W) ? 1 : (GetKeyPressed(KeyCode.S) ? -1 : 0)));
	}

	/// <summary>
	/// Handles keys only outside play mode and with no image editor. With the shape editor enabled
	/// and no boolean modifier, it runs the hold-to-electrify or delete check and the editor
	/// shortcuts; otherwise, while the web view is hidden, it handles menu back and delete keys.
	/// Key states are advanced at the end in every case.
	/// </summary>
	public void ProcessKeys()
	{
		if (GameMaker.Instance.gameState != GameState.Playing && ImageEditor.Instance == null)
		{
            if (ShapeManager.Instance != null && ShapeManager.Instance.isEditorEnabled && ShapeManager.Instance.booleanMode == ModifierType.None)
            {
                bool quickTapHandled = false;

                // Hold handling: a canvas press that has not become a drag, outside the tutorial
                // steps where LightningLocked blocks it.
                if (isMouse1DownOnCanvas && isDragStarted == false && !LightningLocked())
                {
					// check for quick tap on eletrifiable object...
                    if ((mouseDownLocation - lastMousePos).sqrMagnitude < (MAX_DRAG_THRESHOLD_FOR_TAP * MAX_DRAG_THRESHOLD_FOR_TAP) && !multipleTouchSinceTouchStarted && !ShapeEditor.IsShapeEditorEnabled && !ShapeManager.Instance.groupingActive)
                    {
                        if (DesignManager.Instance.currentModule == EnuDesignType.ToyDesigner || DesignManager.Instance.currentModule == EnuDesignType.Gears)
                        {
                            Transform hover;
                            Vector3 hitPos;

                            // Electrifies at the hit point while the pointer is over a selected
                            // ViewShape or any part of a ConnectingRod, passing how long the press
                            // has been held; this runs on every frame the press lasts.
                            if (ShapeManager.Instance.IsMouseOverCanvas(lastMousePos, out hover, out hitPos))
                            {
                                if (hover != null && hover.GetComponent<Collider>() != null)
                                {
                                    var hoveredObject = hover.GetComponent<Collider>().gameObject;

                                    if ((hoveredObject.GetComponent<ViewShape>() != null && ShapeManager.Instance.selectedShapes.Contains(hoveredObject))
                                        || hoveredObject.GetComponentInParent<ConnectingRod>() != null)
                                    {
                                        ShapeManager.Instance.ElectrifyShape(hitPos, (Time.time - mouseDownTime));
                                    }
                                }
                            }
                            
                            // Past MAX_TIME_FOR_TAP the shape under the pointer is deleted and
                            // mouseDownTime restarts, so a still press held 3.1 seconds deletes
                            // twice.
                            if (Time.time - mouseDownTime > MAX_TIME_FOR_TAP)
                            {
                                ShapeManager.Instance.DeleteShapeAtMousePosition(lastMousePos);
                                mouseDownTime = Time.time;
                            }

                            // Marking the tap handled keeps the ground particle playing during the
                            // hold; otherwise it is stopped just below.
                            quickTapHandled = true;
                        }
                    }
                }

                if (!quickTapHandled && ShapeManager.Instance.groundParticle != null && ShapeManager.Instance.groundParticle.isPlaying)
                {
                    ShapeManager.Instance.StopParticle();
                }

                // Lets multi-touch suppression end once every finger has lifted.
                if (Input.touchCount == 0)
                {
                    multipleTouchSinceTouchStarted = false;
                }

                // While the import panel, shape explorer, a popup tutorial or a replay is up, only
                // Escape (explorer back) and Space (replay toggle) are handled, and the shortcuts
                // below are skipped.
                if ((MeshImporter.Instance != null && MeshImporter.Instance.panel.activeInHierarchy)
                    || (ShapeExplorer.Instance != null && ShapeExplorer.Instance.rootObject.activeInHierarchy)
                    || PopupTutorials.Instance.PopupTutorialActive
                    || (DesignManager.Instance != null && DesignManager.Instance.designLoadReason == DesignManager.DesignLoadReason.showReplay))
                {
                    if (ShapeExplorer.Instance != null && ShapeExplorer.Instance.rootObject.activeInHierarchy)
                    {
                        if (GetKeyDown(KeyCode.Escape))
                        {
                            LoginManager.Instance.OnBackButtonClicked();
                        }
                    }
                    else if (DesignManager.Instance != null && DesignManager.Instance.designLoadReason == DesignManager.DesignLoadReason.showReplay && GetKeyDown(KeyCode.Space) && UIInput.selection == null)
                    {
                        ReplayManager.Instance.ReplayerGrabberManager.ToggleReplay();
                    }
                }
                else
                {
				    /////////////////////////////////
				    // Ctrl+Z (Undo) and Ctrl+Y (Redo)
				    /////////////////////////////////
				    if ((GetKeyDown(KeyCode.LeftControl) && GetKey(KeyCode.Z)) || (GetKey(KeyCode.LeftControl) && GetKeyDown(KeyCode.Z)))
                    {
                        if (ShapeManager.Instance.GetDesign() != null && ShapeManager.Instance.GetDesign().designType == EnuDesignType.Voxel)
                        {
                            Singleton<World>.Instance.modifyTerrain.Undo(true);
                        }
                        else
                        {
                            ShapeManager.Instance.Undo();
                        }
                    }
                    // Redo follows the same rules as undo, with Y in place of Z.
                    if ((GetKeyDown(KeyCode.LeftControl) && GetKey(KeyCode.Y)) || (GetKey(KeyCode.LeftControl) && GetKeyDown(KeyCode.Y)))
                    {
                        if (ShapeManager.Instance.GetDesign() != null && ShapeManager.Instance.GetDesign().designType == EnuDesignType.Voxel)
                        {
                            Singleton<World>.Instance.modifyTerrain.Redo();
                        }
                        else
                        {
                            ShapeManager.Instance.Redo();
                        }
                    }
				    /////////////////////////////////

                    if (UIInput.selection == null && TextPanelState.Instance.inputField.isFocused == false && GetKey(KeyCode.LeftControl) && GetKeyDown(KeyCode.A))
                    {
					    if (GetKey(KeyCode.LeftShift) == false)
						    DesignManager.Instance.GroupSelectAll();
					    else
						    DesignManager.Instance.GroupDeselectAll();
				    }

                    if (UIInput.selection == null && TextPanelState.Instance.inputField.isFocused == false && GetKeyDown(KeyCode.Delete))
                    {
                        ShapeManager.Instance.DeleteShape(true, false);
                    }

                    if (UIInput.selection == null && TextPanelState.Instance.inputField.isFocused == false)
                    {
                        // An arrow press records an undo entry, then turns the key's direction by
                        // the editor camera's rotation and keeps only the strongest world axis.
                        // With an identity camera, Left gives (amount,0,0), which becomes (1,0,0);
                        // a camera turned 30 degrees about y gives (0.87,0,-0.5), still x.
                        if (GetKeyDown(KeyCode.RightArrow) || GetKeyDown(KeyCode.LeftArrow) || GetKeyDown(KeyCode.DownArrow) || GetKeyDown(KeyCode.UpArrow))
                        {
                            ShapeManager.Instance.AddSelectedAndChildrenToUndo(DataModel.UndoRedoType.Move);
                            Quaternion rotation = ReferenceManagerSplash.Instance.editorShapesCamera.transform.rotation;
                            Vector3 directionArrows = Vector3.zero;

                            // The ifs do not exclude each other, so when several arrows go down on
                            // the same frame, Down beats Up, Up beats Right and Right beats Left.
                            if (GetKeyDown(KeyCode.LeftArrow))
                            {
                                directionArrows = new Vector3(ShapeManager.Instance.shapeArrowMoveAmount, 0, 0);
                            }
                            if (GetKeyDown(KeyCode.RightArrow))
                            {
                                directionArrows = new Vector3(-ShapeManager.Instance.shapeArrowMoveAmount, 0, 0);
                            }
                            if (GetKeyDown(KeyCode.UpArrow))
                            {
                                directionArrows = new Vector3(0, -ShapeManager.Instance.shapeArrowMoveAmount, 0);
                            }
                            if (GetKeyDown(KeyCode.DownArrow))
                            {
                                directionArrows = new Vector3(0, ShapeManager.Instance.shapeArrowMoveAmount, 0);
                            }

                            Vector3 difference = rotation * directionArrows;
                            int maxAxis = 0;

                            // An axis wins only if its size is strictly greater than both others;
                            // on a tie maxAxis stays 0, so (0.7,0.7,0) keeps x and becomes
                            // (1,0,0).
                            for (int i = 0; i <= 2; i++)
                            {
                                if (Mathf.Abs(difference[i]) > Mathf.Abs(difference[(i + 1) % 3]) && Mathf.Abs(difference[i]) > Mathf.Abs(difference[(i + 2) % 3]))
                                {
                                    maxAxis = i;
                                }
                            }

                            for (int j = 0; j <= 2; j++)
                            {
                                if (j != maxAxis)
                                {
                                    difference[j] = 0;
                                }
                            }

                            // Normalizing drops the move amount's size, keeping only the sign on
                            // the chosen axis; if the amount is 0 the vector stays zero.
                            difference.Normalize();

                            ShapeManager.Instance.MoveShape(Vector3.zero, difference, DragMoveType.FreeMove);	// Arrow keys		

                            // In match-replay designs each arrow move is also reported to the
                            // replay manager as an action.
                            if (DesignManager.Instance.designLoadReason == DesignManager.DesignLoadReason.matchReplay)
                            {
                                ReplayManager.Instance.ActionMade(true, default(DataModel.UndoRedoType));
                            }
                        }
                    }

                    // Escape closes CurrentPopup first, then the text popup; with neither open it
                    // hides the file browser, and otherwise it destroys any toon countdown and
                    // goes back.
                    if (UIInput.selection == null && TextPanelState.Instance.inputField.isFocused == false && GetKeyDown(KeyCode.Escape))
                    {
                        if (PopupManager.Instance.CurrentPopup != null || PopupManager.Instance.currentTextPopup != null)
                        {
                            if (PopupManager.Instance.CurrentPopup)
                            {
                                Destroy(PopupManager.Instance.CurrentPopup.gameObject);
                            }
                            else
                            {
                                Destroy(PopupManager.Instance.currentTextPopup.gameObject);
                            }
                        }
                        else if (MakerAssets.Instance.fileBrowserShowing)
                        {
                            MakerAssets.Instance.HideFileInput();
                        }
                        else
                        {
                            if (ReferenceManagerStart.Instance.toonCountdownObject != null)
                                Destroy(ReferenceManagerStart.Instance.toonCountdownObject);
                            
                            LoginManager.Instance.OnBackButtonClicked();
                        }
                    }

                    // Backspace goes back, but not while the design is being saved on the way out
                    // of the editor.
                    if (DesignManager.Instance.savingDesignInLeaveEditor == false && UIInput.selection == null && TextPanelState.Instance.inputField.isFocused == false && GetKeyDown(KeyCode.Backspace))
                    {
                        LoginManager.Instance.OnBackButtonClicked();
                    }
                }
			}
            else if (ReferenceManagerStart.Instance.webView.visible == false)
            {
                if (ShapeManager.Instance == null || ShapeManager.Instance.booleanMode == ModifierType.None)
                {
				    if (LoginManager.Instance != null)
				    {
					    // Because && binds tighter than ||, Escape always qualifies, while
					    // Backspace qualifies only when no UI input is selected.
					    if ((GetKeyDown(KeyCode.Escape) || (GetKeyDown(KeyCode.Backspace)) && UIInput.selection == null))
					    {
						    if (PopupManager.Instance.CurrentPopup != null || PopupManager.Instance.currentTextPopup != null)
						    {
							    if (PopupManager.Instance.CurrentPopup)
							    {
								    Destroy(PopupManager.Instance.CurrentPopup.gameObject);
							    }
							    else
							    {
								    // Closing a text popup shows the current user popup's panel
								    // and buttons again, if there is one.
								    Destroy(PopupManager.Instance.currentTextPopup.gameObject);
								
								    if (PopupManager.Instance.currentUserPopup != null) 
								    {
									    PopupManager.Instance.currentUserPopup.isoPanel.SetActive(true);
									    PopupManager.Instance.currentUserPopup.buttonRoot.SetActive(true);
								    }
							    }
						    }
						    else
						    {
							    LoginManager.Instance.OnBackButtonClicked();
						    }
					    }
				    }
				    
				    // Delete removes the selected gallery design, but only while its panel is open
				    // and no UI input has focus.
				    if (SelectedGalleryItem.Instance != null && DesignManager.Instance.selectedGalleryItemRoot.activeInHierarchy && UICamera.inputHasFocus == false)
				    {
					    if (GetKeyDown(KeyCode.Delete))
					    {
						    DesignManager.Instance.DeleteDesignByUserRequest();
					    }
				    }
                }
			}
		}

		// Advanced last, so an injected down is seen as down by exactly one ProcessKeys pass, and
		// an up lasts until this call.
		ProgressKeyStates();
	}

	/// <summary>
	/// progresses keystates and clears off any keydown or keyup events
	/// </summary>
	private void ProgressKeyStates ()
	{
		// down becomes held and up becomes off; held and off entries are left as they are.
		for (int i = 0; i < keyStates.Length; i++)
		{
			if (keyStates[i] == KeyCodeState.down)
			{
				keyStates[i] = KeyCodeState.held;
			}
			else if (keyStates[i] == KeyCodeState.up)
			{
				keyStates[i] = KeyCodeState.off;
			}
		}
	}
	#endregion
	
    /// <summary>
    /// True during steps 3 to 5 of the tutorial with the name compared below; it blocks the
    /// hold-to-electrify check in ProcessKeys.
    /// </summary>
    private bool LightningLocked()
    {
        if (PopupTutorials.Instance != null
            && PopupTutorials.Instance.PopupTutorialActive
            && PopupTutorials.Instance.ActiveTutorialName == "Bug catcher"
            && PopupTutorials.Instance.ActiveTutorialStep > 2
            && PopupTutorials.Instance.ActiveTutorialStep < 6)
        {
            return true;
        }

        return false;
    }

	/// <summary>
	/// Left press handler. It records the pointer and then, over the editor canvas, handles double
	/// clicks, the level-up overlay, the import or capture gizmos and the reward panel, or picks a
	/// shape action from the hovered gizmo, falling back to a camera action. Off the canvas it
	/// handles isometric-world walking and doors. isMFAction is cleared at the end.
	/// </summary>
	public void OnMouse1Down(Vector2 position, int id)
	{
		// Recorded before the early returns, so later drags measure from here even when the press
		// does nothing else.
		lastMousePos = position;
        isMouse1Down = true;

        TimeSinceLastAction = 0.0f;

        // With no ShapeManager, or while a gear is being adjusted, the press stops here and
        // mouseDownLocation keeps its previous value.
        if (ShapeManager.Instance == null || ShapeManager.Instance.currentShapeAction == ShapeManager.ShapeActionType.AdjustGear)
        {
            return;
        }

        if ((bool)ReplayManager.Instance)
        {
            if (ReplayManager.Instance.LearnCommentVisible)
            {
                return;
            }
        }

        mouseDownLocation = position;
        // Each press starts with no action; the branches below set a new one.
        ShapeManager.Instance.currentShapeAction = ShapeManager.ShapeActionType.None;
        // Each drag of a voxel selection's control starts afresh, with no part block or quarter left from the last.
        if (Singleton<World>.Instance)
        {
            Singleton<World>.Instance.modifyTerrain.raiseLeft = 0f;
            Singleton<World>.Instance.modifyTerrain.scaleFrom = null;
        }

		Transform hover = null;
		Vector3 hitPos = Vector3.zero;
        bool mouseOverCanvas = false;

        // The canvas logic runs only while the editor camera, an imported mesh, the capture panel
        // or the level-up stinger is showing.
        if (ReferenceManagerSplash.Instance.editorShapesCamera.enabled || MeshImporter.Instance.CurrentObject != null || ShapeCapture.Instance.rootPanel.activeInHierarchy || LevelUpStinger.Instance.IsVisible)
        {
            if (ShapeManager.Instance.IsMouseOverCanvas(position, out hover, out hitPos))
			{
                mouseOverCanvas = true;

                bool inMultitouch = Input.touchCount > 1;
                // Sticky for the rest of the press: once two touches have been seen, ProcessKeys
                // keeps the electrify check off until every finger lifts.
                multipleTouchSinceTouchStarted = multipleTouchSinceTouchStarted || inMultitouch;
                
                var nt = Time.time;
                // Simulated presses never count as double clicks. mouseDownTime is updated on
                // every canvas press, so presses at 5.00, 5.20 and 5.40 each fall within 0.25 s of
                // the one before.
                isDoubleClick = (!isSimulatingMouse1Down) && ((nt - mouseDownTime) <= mouseDoubleClickThreshold);
                mouseDownTime = nt;

				if (hover != null && hover.name.Contains("cameracube"))
				{
					isClickingCameraCube = true;
				}
				
				// Double tap occurred
                if (!inMultitouch && isDoubleClick)
                {
				    // Video recording (outside replays), the precise-move UI and snapping all
				    // cancel double-click handling.
				    if ((DesignManager.Instance.RecordingVideo && DesignManager.Instance.designLoadReason != DesignManager.DesignLoadReason.showReplay) ||
				        ShapeManager.Instance.IsPreciseMoveUIOn || ShapeManager.Instance.SnappingActive)
				    {
					    return;
				    }
                    
				    // For non-voxel designs, a double click on a shape centres the camera on it
				    // and makes it the only selection, unless boolean mode is open.
				    if (ShapeManager.Instance.GetDesign() == null || (ShapeManager.Instance.GetDesign() != null && ShapeManager.Instance.GetDesign().designType != EnuDesignType.Voxel))
                    {
                        GameObject hoveredShape = ShapeManager.Instance.FindMouseHoveredShape(position);
                    
                        if (hoveredShape != null)
                        {
                            if (PopupTutorials.Instance.ActiveTutorial != null)
                            {
                                if (PopupTutorials.Instance.ActiveTutorial.lockZoomToShape)
                                {
                                    return;
                                }
                                
                                // The active tutorial step's panel may ask to advance on a
                                // zoom-to-shape action; a tutorial that locks this zoom ends the
                                // press before the camera moves.
                                AdvanceTutorialOnAction at = PopupTutorials.Instance.ActiveTutorial.steps[PopupTutorials.Instance.ActiveTutorialStep].panel.GetComponent<AdvanceTutorialOnAction>();
                                if (at != null)
                                {
                                    if (at.action == AdvanceTutorialOnAction.ActionType.ZoomToShape)
                                        PopupTutorials.Instance.NextPressed();
                                }
                            }

                            ShapeManager.Instance.CentreCameraOnShape(hoveredShape);

                            if (!ShapeManager.Instance.IsSpecialModeOpen(SpecialModeUIType.Boolean))
                            {
                                ShapeManager.Instance.DeselectAllShapes();
                                ShapeManager.Instance.SelectShapeAtPosition(position);
                            }
                        }
                        else
                        {
                            // Double-clicking the rotate gizmo resets the first selected shape's
                            // 3D rotation; double-clicking the scale gizmo flips proportional
                            // scaling.
                            if (hover)
                            {
                                if ((hover.name == "RotateIcon" || hover.name == "Rotate3DIcon") &&
                                    ShapeManager.Instance.GetDesign() != null &&
                                    ShapeManager.Instance.GetDesign().designType != EnuDesignType.Voxel)
                                {
										ShapeManager.Instance.Reset3DRotation(ShapeManager.Instance.selectedShapes [0]);
										return;
                                }
                            }
                            if (hover && hover.name == "ScaleIcon" && ShapeManager.Instance.GetDesign() != null)
                            {
                                ShapeManager.Instance.SetScaleMode(!ShapeManager.Instance.GetOptionScaleProportional(), true);
                                return;
                            }
                            
                            // A double click on empty space resets the view: the author's camera
                            // in match replays, otherwise ZoomEvent(true) unless the tutorial
                            // locks the camera reset. The canvas flag is raised only for that
                            // call.
                            if (ShapeManager.Instance.GetDesign() != null && ShapeManager.Instance.groupingActive == false && ShapeManager.Instance.SnappingActive == false)
                            {
                                if (DesignManager.Instance.designLoadReason == DesignManager.DesignLoadReason.showReplay)
                                {
                                    // Allow smooth transition back to constant rotation
                                    ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<CameraOrbit>().ResetConstantRotation();
                                }
                                
                                if (DesignManager.Instance.designLoadReason == DesignManager.DesignLoadReason.matchReplay)
                                {
                                    ReplayManager.Instance.SetCameraToAuthorView();
                                }
                                else
                                {
									bool ZoomAllowed = true;
	                                
									if (PopupTutorials.Instance.ActiveTutorial != null && PopupTutorials.Instance.ActiveTutorial.lockResetCamera)
									{
										ZoomAllowed = false;
									}

                                    isMouse1DownOnCanvas = true;
                                    
									if (ZoomAllowed)
                                    	ShapeManager.Instance.ZoomEvent(true);
                                    
                                    isMouse1DownOnCanvas = false;
                                }

                                isMFAction = false;

                                ShapeManager.Instance.currentShapeAction = ShapeManager.ShapeActionType.None;
                            }
                        }
                    }
				    else if (ShapeManager.Instance.GetDesign().designType == EnuDesignType.Voxel && !isClickingCameraCube)
                    {
                        if (GameMaker.Instance.activeGame == null || !GameMaker.Instance.activeGame.tutorial)
                        {
                            if (ReferenceManagerStart.Instance.selectableCamera.isSelected || GameMaker.Instance.gameState == GameState.Playing)
                            {
                                Singleton<World>.Instance.modifyTerrain.ClearSelection();

                                Singleton<World>.Instance.modifyTerrain.MouseActivity(position, false, true, false, position);

                                if (Singleton<World>.Instance.modifyTerrain._selectedPoints.Count > 0)
                                {
                                    // Min starts at float.MaxValue and max at float.MinValue, so
                                    // the first voxel sets both bounds; voxels at (0,0,0) and
                                    // (2,2,1) give target (1,1,0.5) and distance 3.
                                    Vector3 minPos = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
                                    Vector3 maxPos = new Vector3(float.MinValue, float.MinValue, float.MinValue);

                                    foreach (PicaVoxelPoint pp in Singleton<World>.Instance.modifyTerrain._selectedPoints)
                                    {
                                        Vector3 wp = Singleton<World>.Instance.modifyTerrain.voxelObject.GetVoxelWorldPosition(pp.X, pp.Y, pp.Z);

                                        for (int i = 0; i < 3; i++)
                                        {
                                            if (minPos[i] > wp[i])
                                            {
                                                minPos[i] = wp[i];
                                            }
                                            if (maxPos[i] < wp[i])
                                            {
                                                maxPos[i] = wp[i];
                                            }
                                        }
                                    }

                                    CameraOrbit orbit = ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<CameraOrbit>();
                                    Vector3 targetPosition = (maxPos + minPos) / 2;
                                    float distance = (maxPos - minPos).magnitude;
                                    orbit.SetTargetPosition(targetPosition, distance, ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<TweenTransform>());
                                }
                                else
                                {
                                    // With nothing selected the view resets, unless the active
                                    // game locks its camera.
                                    if (GameMaker.Instance == null || GameMaker.Instance.activeGame == null || !GameMaker.Instance.activeGame.cameraLocked)
                                    {
                                        ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<CameraOrbit>().ResetView(ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<TweenTransform>());
                                    }
                                }
                            }
                            else
                            {
                                if (!Singleton<World>.Instance.modifyTerrain.IsMouseClickOnBox(position))
                                {
                                    ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<CameraOrbit>().ResetView(ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<TweenTransform>());
                                }
                            }
                        }
                    }
                    
                    // Cleared here so the next press must again fall within the threshold of this
                    // one.
                    isDoubleClick = false;

                    return;
                }

                // While the level-up stinger shows, presses do nothing except that exit_button
                // closes it.
                if (LevelUpStinger.Instance.IsVisible)
                {
                    if ((bool)hover)
                    {
                        if (hover.name == "exit_button")
                        {
                            LevelUpStinger.Instance.Close(false);
                        }
                    }

                    return;
                }

                // Real presses in the importer or capture views: rotate_ gizmos choose an axis
                // rotation and store the hit point, and background, base, imported-mesh hits or an
                // open capture panel start an orbit; anything else drops the canvas flags.
                if ((MeshImporter.Instance.CurrentObject != null || ShapeCapture.Instance.rootPanel.activeInHierarchy) && isCurrentInputSimulated == false)
                {
                    if ((bool)hover)
                    {
                        if (hover.name.Contains("rotate_"))
                        {
                            if ((bool)hover && hover.name == "rotate_x")
                            {
                                ShapeManager.Instance.currentShapeAction = ShapeManager.ShapeActionType.Rotate3Dx;
                            }
                            else if ((bool)hover && hover.name == "rotate_y")
                            {
                                ShapeManager.Instance.currentShapeAction = ShapeManager.ShapeActionType.Rotate3Dy;
                            }
                            else if ((bool)hover && hover.name == "rotate_z")
                            {
                                ShapeManager.Instance.currentShapeAction = ShapeManager.ShapeActionType.Rotate3Dz;
                            }

                            lastMousePositionOnCanvas = hitPos;
                        }
                        else if (hover.name.Contains("background") || hover.name.Contains("base") || hover.gameObject.layer == LayerMask.NameToLayer("ImportedMesh") || ShapeCapture.Instance.rootPanel.activeSelf || (ShapeCapture.Instance.rootPanel.activeSelf && hover.name == "Hitbox"))
                        {
                            // Read as (layer == UI) == false, so an orbit starts only when the
                            // hovered UI object is not in the UI layer.
                            if (UICamera.hoveredObject.layer == LayerMask.NameToLayer("UI") == false)
                            {
                                ShapeManager.Instance.currentShapeAction = ShapeManager.ShapeActionType.CameraOrbit;
                            }
                        }
                        else
                        {
                            isMouse1DownOnCanvas = false;
                            isMouse1DownOn3DView = false;
                        }
                    }
                    else
                    {
                        isMouse1DownOnCanvas = false;
                        isMouse1DownOn3DView = false;
                    }
                }
                else if (isCurrentInputSimulated == false && CompleteStepsHandler.Instance != null && CompleteStepsHandler.Instance.standardRewardPanel.activeInHierarchy)
                {
                    if ((bool)hover)
                    {
                        if (hover.name.Contains("reward"))
                        {
                            ChallengeManager.Instance.RewardClicked();
                        }
                    }
                }
                else
                {
                    // Main editor path; presses in the shape editor or on the camera cube never
                    // set the canvas flag.
                    isMouse1DownOn3DView = false;
                    
                    if (ShapeEditor.IsShapeEditorEnabled == false && !isClickingCameraCube)
                    {
                        isMouse1DownOnCanvas = true;

                        if (isCurrentInputSimulated == false &&
                            (bool)hover && hover.name.Contains("RotateIcon"))
                        {
                            ShapeManager.Instance.currentShapeAction = ShapeManager.ShapeActionType.Rotate;
                        }
                        else if (isCurrentInputSimulated == false && (bool)hover && hover.name == "BendCenterIcon")
                        {
                            ShapeManager.Instance.currentShapeAction = ShapeManager.ShapeActionType.BendCenter;
                        }
                        else if (isCurrentInputSimulated == false &&
                                 (bool)hover &&
                                 hover.name == "Base" &&
                                 HeroEditor.Instance != null &&
                                 HeroEditor.Instance._painting)
                        {
                            ShapeManager.Instance.currentShapeAction = ShapeManager.ShapeActionType.Painting;
                        }
                        else
                        {
                            if (isCurrentInputSimulated == false &&
                                (bool)hover && (hover.name == "ScaleIcon" || hover.name == "SwitchButton" || hover.name == "PreciseScaleTopArrow" || hover.name == "PreciseScaleDownArrow" || hover.name == "PreciseScaleLeftArrow" || hover.name == "PreciseScaleRightArrow"))
                            {
                                // For precise scale arrows, the selection's current size is cached
                                // along the axis the control's up (or right) vector points along,
                                // checking in the order shown; up (0,0,1) caches the z size. Step
                                // scaling adds whole steps to this cached size.
                                ShapeManager.Instance.currentShapeAction = ShapeManager.ShapeActionType.Scale;

                                switch (hover.name)
                                {
                                    case "PreciseScaleTopArrow":
                                    case "PreciseScaleDownArrow":
                                        if (ShapeManager.Instance.selectionControlsUpNormalised.y != 0)
                                            ShapeManager.Instance.CachedOriginScaleValue = ShapeManager.Instance.currentSelectionBounds.size.y;
                                        else if (ShapeManager.Instance.selectionControlsUpNormalised.x != 0)
                                            ShapeManager.Instance.CachedOriginScaleValue = ShapeManager.Instance.currentSelectionBounds.size.x;
                                        else
                                            ShapeManager.Instance.CachedOriginScaleValue = ShapeManager.Instance.currentSelectionBounds.size.z;

                                        if (hover.name == "PreciseScaleTopArrow")
                                        {
                                            DimensionsManager.Instance.DragStepMoveType = MoveDirectionType.Up;
                                        }
                                        else if (hover.name == "PreciseScaleDownArrow")
                                        {
                                            DimensionsManager.Instance.DragStepMoveType = MoveDirectionType.Down;
                                        }

                                        break;
                                    case "PreciseScaleLeftArrow":
                                    case "PreciseScaleRightArrow":
                                        if (ShapeManager.Instance.selectionControlsRightNormalised.x != 0)
                                            ShapeManager.Instance.CachedOriginScaleValue = ShapeManager.Instance.currentSelectionBounds.size.x;
                                        else if (ShapeManager.Instance.selectionControlsRightNormalised.y != 0)
                                            ShapeManager.Instance.CachedOriginScaleValue = ShapeManager.Instance.currentSelectionBounds.size.y;
                                        else
                                            ShapeManager.Instance.CachedOriginScaleValue = ShapeManager.Instance.currentSelectionBounds.size.z;

                                        if (hover.name == "PreciseScaleLeftArrow")
                                        {
                                            DimensionsManager.Instance.DragStepMoveType = MoveDirectionType.Left;
                                        }
                                        else if (hover.name == "PreciseScaleRightArrow")
                                        {
                                            DimensionsManager.Instance.DragStepMoveType = MoveDirectionType.Right;
                                        }

                                        break;
                                }
                            }
                            else if (isCurrentInputSimulated == false &&
                                     (bool)hover && hover.name == "ShearIcon" && ShapeManager.Instance.selectedShapes[0].GetComponent<GFGear>() == null)
                            {
                                ShapeManager.Instance.currentShapeAction = ShapeManager.ShapeActionType.Shear;
                            }
                            else
                            {
                                if (isCurrentInputSimulated == false &&
                                    (bool)hover && (hover.name == "MoveIcon" || hover.name == "PreciseMoveTopArrow" || hover.name == "PreciseMoveDownArrow" || hover.name == "PreciseMoveLeftArrow" || hover.name == "PreciseMoveRightArrow"))
                                {
                                    // Moving is allowed for Shaper and ToyDesigner designs and for
                                    // design types at or after Lair in enum order. MoveIcon moves
                                    // on a plane with axis locking; the precise arrows step in one
                                    // direction.
                                    DesignInfo d = ShapeManager.Instance.GetDesign();
                                    if (d != null && (d.designType == EnuDesignType.Shaper || d.designType == EnuDesignType.ToyDesigner || d.designType >= EnuDesignType.Lair))
                                    {
                                        ShapeManager.Instance.currentShapeAction = ShapeManager.ShapeActionType.Move;

                                        switch (hover.name)
                                        {
                                            case "MoveIcon":
                                                DimensionsManager.Instance.IsMovingOnPlane = true;
                                                break;
                                            case "PreciseMoveTopArrow":
                                                DimensionsManager.Instance.DragStepMoveType = MoveDirectionType.Up;
                                                break;
                                            case "PreciseMoveDownArrow":
                                                DimensionsManager.Instance.DragStepMoveType = MoveDirectionType.Down;
                                                break;
                                            case "PreciseMoveLeftArrow":
                                                DimensionsManager.Instance.DragStepMoveType = MoveDirectionType.Left;
                                                break;
                                            case "PreciseMoveRightArrow":
                                                DimensionsManager.Instance.DragStepMoveType = MoveDirectionType.Right;
                                                break;
                                        }
                                    }
                                }
                                else if (isCurrentInputSimulated == false &&
                                         (bool)hover && hover.name == "ExtrudeIcon")
                                {
                                    ShapeManager.Instance.currentShapeAction = ShapeManager.ShapeActionType.Extrude;

                                }
                                else if (isCurrentInputSimulated == false && (bool)hover && hover.name == "RaiseIcon")
                                {
                                    ShapeManager.Instance.currentShapeAction = ShapeManager.ShapeActionType.Raise;
                                }
                                else if (isCurrentInputSimulated == false && (bool)hover && hover.name == "Rotate3DIcon")
                                {
                                    ShapeManager.Instance.currentShapeAction = ShapeManager.ShapeActionType.Rotate3D;
                                }
                                else if (isCurrentInputSimulated == false && (bool)hover && hover.name == "rotate_x")
                                {
                                    ShapeManager.Instance.currentShapeAction = ShapeManager.ShapeActionType.Rotate3Dx;
                                    lastMousePositionOnCanvas = hitPos;
                                    if (DesignInfo.IsShaperEditor(ShapeManager.Instance.GetDesign().designType))
                                    {
                                        ShapeManager.Instance.CachedRotationHandler.SetSelectedAxisTo(true, RotationHandlerType.X);
                                    }
                                    
                                }
                                else if (isCurrentInputSimulated == false && (bool)hover && hover.name == "rotate_y")
                                {
                                    ShapeManager.Instance.currentShapeAction = ShapeManager.ShapeActionType.Rotate3Dy;
                                    lastMousePositionOnCanvas = hitPos;
                                    if (DesignInfo.IsShaperEditor(ShapeManager.Instance.GetDesign().designType))
                                    {
                                        ShapeManager.Instance.CachedRotationHandler.SetSelectedAxisTo(true, RotationHandlerType.Y);
                                    }
                                }
                                else if (isCurrentInputSimulated == false && (bool)hover && hover.name == "rotate_z")
                                {
                                    ShapeManager.Instance.currentShapeAction = ShapeManager.ShapeActionType.Rotate3Dz;
                                    lastMousePositionOnCanvas = hitPos;
                                    if (DesignInfo.IsShaperEditor(ShapeManager.Instance.GetDesign().designType))
                                    {
                                        ShapeManager.Instance.CachedRotationHandler.SetSelectedAxisTo(true, RotationHandlerType.Z);
                                    }
                                }
                                else if (isCurrentInputSimulated == false && (bool)hover && hover.name == "rotate_free")
                                {
                                    ShapeManager.Instance.currentShapeAction = ShapeManager.ShapeActionType.Rotate3Dfree;
                                    if (DesignInfo.IsShaperEditor(ShapeManager.Instance.GetDesign().designType))
                                    {
                                        ShapeManager.Instance.CachedRotationHandler.SetSelectedAxisTo(true, RotationHandlerType.Free);
                                    }
                                }
                                else if (isCurrentInputSimulated == false && (bool)hover && hover.name.Contains("DimensionLabel"))
                                {
                                    ShapeManager.Instance.currentShapeAction = ShapeManager.ShapeActionType.SelectDimension;
                                }
                                else
                                {
                                    // With no gizmo under the pointer, the press tries these in
                                    // turn, and clickHandled stops the later ones: start a joining
                                    // rod from a pin, edit the voxel world, then move the existing
                                    // selection.
                                    bool clickHandled = false;

                                    if (isCurrentInputSimulated == false && (bool)hover && hover.name == "PinSubtractor")
                                    {
                                        if ((DesignManager.Instance.currentModule != EnuDesignType.Competition || Competition.Instance.CanEditSelectedDesign()) &&
                                       DesignManager.Instance.ownerOfCurrentDesign && DesignManager.Instance.ShouldBeEditable())
                                        {
                                            GearsManager.Instance.StartDrawingJoiningRod(hover.gameObject);
                                            clickHandled = true;
                                        }
                                    }
                                    
                                    if (!clickHandled && isCurrentInputSimulated == false && !ColorPicker.isEyeDropperEnabled && Singleton<World>.Instance.isActive)
                                    {
                                        // Voxel editing applies when the hit is the hitbox,
                                        // simpleBase or a Chunk object, or whenever the editor
                                        // camera is inside the hitbox collider.
                                        if (hover && (hover.name == "Hitbox" || hover.name == "simpleBase" || hover.name.StartsWith("Chunk")) || ReferenceManagerEditor.Instance.hitboxCollider.bounds.Contains(ReferenceManagerSplash.Instance.editorShapesCamera.transform.position))
                                        {
                                            if ((DesignManager.Instance.currentModule != EnuDesignType.Competition || Competition.Instance.CanEditSelectedDesign()) &&
                                                DesignManager.Instance.ownerOfCurrentDesign)
                                            {
                                                // Portals are removed through the maze maker at
                                                // their first point; any other hit sends a
                                                // mouse-down to the terrain modifier.
                                                if (hover != null && hover.GetComponent<Portal>() != null)
                                                {
                                                    ItemObject item = GameMaker.GetMazeMaker().GetItemObjectFromGameObject(hover.gameObject);
                                                    GameMaker.GetMazeMaker().RemoveItemAtPoint(item.points[0], true);
                                                }
                                                else
                                                {
                                                    Singleton<World>.Instance.modifyTerrain.MouseActivity(position, true, false, false, Vector2.zero);
                                                }
                                                clickHandled = true;
                                            }
                                        }
                                    }

                                    if (!clickHandled && isCurrentInputSimulated == false)
                                    {
                                        // With a selection, pressing on a selected shape (or on
                                        // the import display while it is selected) starts Move, or
                                        // places the snapping indicator when snapping is on; other
                                        // presses are checked against the selection's bounds.
                                        if (ShapeManager.Instance.selectedShapes.Count > 0 || ShapeManager.Instance.designDisplaySelected)
                                        {
                                            if ((DesignManager.Instance.currentModule != EnuDesignType.Competition || Competition.Instance.CanEditSelectedDesign()) &&
                                                DesignManager.Instance.ShouldBeEditable())
                                            {
                                                GameObject groupKing = ShapeManager.Instance.GetGroupKing("");
                                                bool hoverOnSelection = false;

                                                if (hover != null)
                                                {
                                                    if ((ShapeManager.Instance.designDisplaySelected && hover.parent.name == "ImportDesignDisplay") || ShapeManager.Instance.selectedShapes.Contains(hover.gameObject))
                                                    {
                                                        hoverOnSelection = true;

                                                        if (ShapeManager.Instance.SnappingActive)
                                                        {
                                                            if (ShapeManager.Instance.SnappingTool.snapPointToggle.value)
                                                            {
                                                                MasterAudio.PlaySoundAndForget("MagnetAdjust");
                                                                ShapeManager.Instance.SnappingTool.SetSnappingIndicatorTransform(ShapeManager.Instance.LastRaycastHit.point, ShapeManager.Instance.LastRaycastHit.normal);
                                                            }
                                                        }
                                                        else
                                                        {
                                                            ShapeManager.Instance.currentShapeAction = ShapeManager.ShapeActionType.Move;
                                                        }
                                                    }
                                                }

                                                if (!hoverOnSelection && !ShapeManager.Instance.designDisplaySelected)
                                                {
                                                    Vector3 current = Vector3.zero;
                                                
                                                    Camera editorCamera = ReferenceManagerSplash.Instance.editorShapesCamera;
                                                    
                                                    // The plane faces world +Z through the group king,
                                                    // but when the angle between the king's forward axis
                                                    // and the camera-to-king line is between 65 and 115
                                                    // degrees, a camera-facing plane is used; at 90
                                                    // degrees the camera plane is picked.
                                                    Plane plane = new Plane(Vector3.forward, groupKing.transform.position);
                                                    
                                                    Vector3 cameraToGroupVector = groupKing.transform.position - editorCamera.transform.position;
                                                    float cameraToGroupAngle = Vector3.Angle(groupKing.transform.forward, cameraToGroupVector);
                                                    if (cameraToGroupAngle > 65 && cameraToGroupAngle < 115)
                                                    {
                                                        plane = new Plane(ReferenceManagerSplash.Instance.editorShapesCamera.transform.forward, groupKing.transform.position);
                                                    }

                                                    Ray currentRay = ReferenceManagerSplash.Instance.editorShapesCamera.ScreenPointToRay(position);

                                                    float distance = 0.0f;
                                                
                                                    if (plane.Raycast(currentRay, out distance))
                                                    {
                                                        current = currentRay.GetPoint(distance);
                                                        
                                                        // A press inside the selection's bounds moves the
                                                        // selection, or sets no action when snapping is on.
                                                        if (ShapeManager.Instance.IsMouseInSelectedBound(current) == true)
                                                        {
                                                            if (ShapeManager.Instance.SnappingActive)
                                                            {
                                                                ShapeManager.Instance.currentShapeAction = ShapeManager.ShapeActionType.None;
                                                            }
                                                            else
                                                            {
                                                                ShapeManager.Instance.currentShapeAction = ShapeManager.ShapeActionType.Move;
                                                            }
                                                        }
                                                    }
                                                }

                                                // Stored even when no move was chosen, so later
                                                // camera or rotation logic has the hit point.
                                                lastMousePositionOnCanvas = hitPos;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        // If no shape action was chosen, this decides between a camera action and
                        // picking up an unselected shape.
                        if (ShapeManager.Instance.currentShapeAction == ShapeManager.ShapeActionType.None)
                        {
                            // True when the voxel world is being edited from inside its hitbox,
                            // the terrain reports a pending mouse-down action, and no modifier is
                            // held; in that case no camera action starts, so the terrain edit owns
                            // the drag.
                            bool terrainActionPending = GameMaker.Instance.gameState != GameState.Playing && Singleton<World>.Instance.isActive && ReferenceManagerEditor.Instance.hitboxCollider.bounds.Contains(ReferenceManagerSplash.Instance.editorShapesCamera.transform.position) && Singleton<World>.Instance.modifyTerrain.mouseDownWithAction && !GetKey(KeyCode.LeftControl) && !GetKey(KeyCode.RightControl) && !GetKey(KeyCode.LeftAlt) && !GetKey(KeyCode.RightAlt) && !GetKey(KeyCode.LeftShift) && !GetKey(KeyCode.RightShift);

                            // Conditions under which empty or locked presses fall back to camera
                            // control: play mode, nothing hovered, a simulated press, background,
                            // a layer with a selection, a tutorial-locked layer, hero designs,
                            // non-editable or recorded designs, or an active world without a
                            // terrain action.
                            if (!terrainActionPending && (GameMaker.Instance.gameState == GameState.Playing || hover == null || isSimulatingMouse1Down || hover.tag == "BackGround" || (hover.tag == "Layer" && ShapeManager.Instance.selectedShapes.Count > 0) || (hover.tag == "Layer" && PopupTutorials.Instance.ActiveTutorial != null && !PopupTutorials.Instance.ActiveTutorial.unlocked && (PopupTutorials.Instance.ActiveTutorial.lockMovement || ShapeManager.Instance.IsHoveredShapeInLockedShapes(position))) ||
                                (ShapeManager.Instance.GetDesign() != null && ShapeManager.Instance.GetDesign().designType == EnuDesignType.Hero) ||
                                (DesignManager.Instance.currentModule == EnuDesignType.Competition && !Competition.Instance.CanEditSelectedDesign()) ||
                                !DesignManager.Instance.ShouldBeEditable() || DesignManager.Instance.RecordingVideo ||
                                (Singleton<World>.Instance.isActive && !Singleton<World>.Instance.modifyTerrain.mouseDownWithAction)))
                            {
                                // Manipulation controls never start camera motion; uiActionMade
                                // makes the release skip tap selection, and isMFAction is cleared
                                // here because the shared reset at the end of the method is
                                // skipped.
                                if (isCurrentInputSimulated == false && hover != null)
                                {
                                    if (hover.tag == "ManipulationControls")
                                    {
                                        ShapeManager.Instance.uiActionMade = true;
                                        isMFAction = false;
                                        return;
                                    }
                                }

                                // Ctrl pans, and the mouse-3 flags are set so OnDrag routes motion
                                // to OnDragMF; Alt zooms; any other case orbits.
                                if (GetKey(KeyCode.LeftControl) || GetKey(KeyCode.RightControl))
                                {
                                    ShapeManager.Instance.currentShapeAction = ShapeManager.ShapeActionType.CameraPan;
                                    
                                    isSimulatingMouse3Down = true;
                                    isMouse3DownOnCanvas = true;
                                }
                                else if (GetKey(KeyCode.LeftAlt) || GetKey(KeyCode.RightAlt))
                                {
                                    ShapeManager.Instance.currentShapeAction = ShapeManager.ShapeActionType.CameraZoom;
                                }
                                else
                                {
                                    ShapeManager.Instance.currentShapeAction = ShapeManager.ShapeActionType.CameraOrbit;
                                }

                                lastMousePositionOnCanvas = hitPos;
                            }
                            else if (isCurrentInputSimulated == false && ShapeManager.Instance.selectedShapes.Count == 0)
                            {
                                GameObject hoveredShape = ShapeManager.Instance.FindMouseHoveredShape(position);
                                
                                ShapeManager.Instance.unselectedObjectsMoving.Clear();

                                if (hoveredShape != null)
                                {
                                    string hoverUID = hoveredShape.GetComponent<ViewShape>().dataModelShape.modelBase.groupUID;
                                
                                    if (hoverUID != "")
                                    {
                                        ViewShape view;
                                        
                                        foreach (var shape in ShapeManager.Instance.shapeCanvas.shapesDict)
                                        {
                                            GameObject sh = shape.Value;
                                            view = sh.GetComponent<ViewShape>();

                                            if (view.dataModelShape.modelBase.groupUID == hoverUID)
                                            {
                                                view.Selected = true;
                                                ShapeManager.Instance.unselectedObjectsMoving.Add(sh);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        ShapeManager.Instance.unselectedObjectsMoving.Add(hoveredShape);
                                        ShapeManager.Instance.EvaluateMode();
                                    }
                                    ShapeManager.Instance.currentShapeAction = ShapeManager.ShapeActionType.Move;
                                }
                            }
                        }
                    }
                }
            }
        }
        
        // The isometric world is tried only when the press missed the canvas and walkable terrain
        // or a trigger was hit.
        if (!mouseOverCanvas && IsoWorld.Instance.visible && IsoWorld.Instance.IsMouseOverWalkableTerrain(position, out hover, out hitPos))
        {
	        // Clicks are ignored during the daily-challenge view, while the checkpoint is open,
	        // before minTimeForWorldClick, and during the listed onboarding intro phases.
	        if (IsoWorld.Instance.lookingAtDailyChallenge || ChallengeManager.Instance.checkpointRoot.activeSelf || Time.time <= minTimeForWorldClick ||
		            (Onboarding.Instance.onboardingActive && (Onboarding.Instance.phase == Onboarding.Phase.NewUserIntro || Onboarding.Instance.phase == Onboarding.Phase.CurriculumIntro || Onboarding.Instance.phase == Onboarding.Phase.UnlockWorldIntro || Onboarding.Instance.phase == Onboarding.Phase.AdvancedTutorialIntro)))
	        {
		        // do nothing
	        }
	        else if (hover.tag == "Walkable")
	        {
		        // Any characters in conversation are released before the hero walks to the clicked
		        // point.
		        MECharacterManager.Instance.DisengageAll(false);
		        
                // walkable terrain clicked, move hero there
		        IsoWorld.Instance.MoveHeroToLocation(hitPos);
	        }
	        else
	        {
		        DoorEnterTrigger doorEnterTrigger = hover.GetComponent<DoorEnterTrigger>();
		        
		        Debug.Log("DoorEnterTrigger: " + (doorEnterTrigger == null ? "NULL" : doorEnterTrigger.name));
		        
		        if (doorEnterTrigger != null)
		        {
			        MECharacterManager.Instance.DisengageAll(false);
			        
			        // During onboarding these comparisons rely on the Phase enum's integer order:
			        // before CurriculumIntro only the academy door opens, and from
			        // UnlockWorldIntro through AdvancedTutorialIntro only the curriculum door
			        // opens.
			        if (doorEnterTrigger.doorType != DoorType.MECharacter && Onboarding.Instance.onboardingActive)
			        {
						if (((int)Onboarding.Instance.phase < (int)Onboarding.Phase.CurriculumIntro && doorEnterTrigger.doorType != DoorType.academy) ||
				            ((int) Onboarding.Instance.phase >= (int)Onboarding.Phase.UnlockWorldIntro && (int)Onboarding.Instance.phase <= (int)Onboarding.Phase.AdvancedTutorialIntro && doorEnterTrigger.doorType != DoorType.curriculum))
				        {
					        Debug.Log("blocking entrace of " + doorEnterTrigger.doorType + " because the world is not unlocked");
					        isMFAction = false;
					        return;
				        }
			        }
			        
			        // Offline with code ID 0, outside the two listed regions, the curriculum door
			        // shows a go-online popup instead of opening.
			        if (doorEnterTrigger.doorType == DoorType.curriculum && SocialManager.Instance.m_bIsConnectedToInternet == false && UserSettings.Instance.GetCodeID() == 0 && SocialManager.Instance.activeRegion != EnuRegion.UAE && SocialManager.Instance.activeRegion != EnuRegion.UAEStaging)
			        {
				        string warning = "You'll have to go online to enter [c][F27B7D]Challenge Central[-][/c].";
				        PopupManager.Instance.ShowInfoPopup("Oh no!", warning, "OK", null, "", PopupType.message, "", "", false);
			        }
			        
			        else if (SocialManager.Instance.m_bIsConnectedToInternet == false && (doorEnterTrigger.doorType == DoorType.game || doorEnterTrigger.doorType == DoorType.stadium || doorEnterTrigger.doorType == DoorType.userChallenges || ((doorEnterTrigger.doorType == DoorType.curriculum && ChallengeManager.Instance.PathChallengesExist(SocialManager.Instance.curriculum) == false))))
			        {
				        // The popup names the world by door type; any door other than game,
				        // stadium or curriculum, such as userChallenges, gets the last name.
				        string worldname = doorEnterTrigger.doorType == DoorType.game ? "Maze Mania" : (doorEnterTrigger.doorType == DoorType.stadium ? "the Competition" : (doorEnterTrigger.doorType == DoorType.curriculum ? "Challenge Central" : "the Mission Maker"));
				        string warning = "You need to be online to enter the [c][F27B7D]" + worldname + "[-][/c].";
				        PopupManager.Instance.ShowInfoPopup("Oh no!", warning, "OK", null, "", PopupType.message, "", "", false);
			        }
			        
			        else if (doorEnterTrigger.doorType == DoorType.game && !SocialManager.Instance.gameZoneAvailableForUser)	// unlimited for look through
			        {
				        ChallengeManager.Instance.popupTutorialGameZoneLocked.SetActive(true);
			        }
			        
			        else if (doorEnterTrigger.doorType == DoorType.MECharacter)
			        {
				        // toon clicked, start dialogue
				        if (Onboarding.Instance.phase == Onboarding.Phase.ReadyForAdvancedTutorialIntro && doorEnterTrigger.meCharacter.guide)
				        {
					        Onboarding.Instance.PhaseComplete();
					        Onboarding.Instance.StartPhase();
				        }
				        else
				        {
					        Vector3 entranceLocation;

					        if (doorEnterTrigger.meCharacter.guide && (int)Onboarding.Instance.phase < (int)Onboarding.Phase.ReadyForAdvancedTutorialIntro)
					        {
						        entranceLocation = Onboarding.Instance.GetGuideEngagePosition();
					        }
					        else
					        {
						        entranceLocation = doorEnterTrigger.entranceTransform.position;
					        }
					        
					        IsoWorld.Instance.MoveHeroToLocation(entranceLocation);
					        ChallengeManager.Instance.ClosePopupTutorials();
					        doorEnterTrigger.EnterWhenHeroArrives();
				        }
			        }
			        
			        else if (SocialManager.Instance.m_bIsConnectedToInternet == false ||
			                 SocialManager.Instance.worldAvailableForUser ||
			                 (Onboarding.Instance.onboardingActive && doorEnterTrigger.doorType == DoorType.curriculum && (int)Onboarding.Instance.phase >= (int)Onboarding.Phase.UnlockWorldIntro) ||
			                 doorEnterTrigger.doorType == DoorType.academy)
			        {
				        // door clicked, start dialogue
				        if ((Onboarding.Instance.phase == Onboarding.Phase.ReadyForAdvancedTutorialIntro && doorEnterTrigger.doorType == DoorType.academy))
				        {
					        Onboarding.Instance.PhaseComplete();
					        Onboarding.Instance.StartPhase();
				        }
				        else
				        {
					        ChallengeManager.Instance.CancelInvoke("ShowTrainingLabPromptHand");
					        IsoWorld.Instance.trainingLabPromptHand.gameObject.SetActive(false);
					        
					        IsoWorld.Instance.MoveHeroToLocation(doorEnterTrigger.entranceTransform.position);
					        ChallengeManager.Instance.ClosePopupTutorials();
					        doorEnterTrigger.EnterWhenHeroArrives();
				        }
			        }
			        
			        else
			        {
				        ChallengeManager.Instance.popupTutorialUnlockedAt.SetActive(true);
			        }
		        }
	        }
        }
        else if (!mouseOverCanvas)
        {
	        // A press that hit neither the canvas nor the world clears both canvas flags.
	        isMouse1DownOnCanvas = false;
	        isMouse1DownOn3DView = false;
        }
        
        // Pinch, twist and pan mark isMFAction during a press; clearing it here lets the next
        // press start fresh.
        isMFAction = false;
    }

    /// <summary>
    /// Resets press state without any release processing, for use by other code; it reads
    /// ShapeManager.Instance without a null check.
    /// </summary>
    public void ReleaseMouseDown()
    {
        ShapeManager.Instance.currentShapeAction = ShapeManager.ShapeActionType.None;
        
        isMouse1DownOnCanvas = false;
        isMouse1DownOn3DView = false;

        isMFAction = false;
        isMouse1Down = false;
        longPressStarted = false;
        TimeSinceLastAction = 0.0f;
    }

    /// <summary>
    /// Left release handler, in this order: learn-comment block, eyedropper sample, hero-editor
    /// tap, editor check, gear and bone cleanup, canvas tap handling on gizmos, voxel mouse-up,
    /// minimum-size clamp, tap selection, resetting the drag step and axis state, action
    /// completion, hiding the displacement labels, and clearing uiActionMade.
    /// </summary>
    public void OnMouse1Up(Vector2 position, int id)
    {
        TimeSinceLastAction = 0.0f;

        Transform hover;
        Vector3 hitPos = Vector3.zero;

        isMouse1Down = false;
        
        // Captured before it is cleared, for the tap tests later in this method.
        bool wasLongPress = longPressStarted;
        longPressStarted = false;

        if ((bool)ReplayManager.Instance)
        {
            if (ReplayManager.Instance.LearnCommentVisible)
            {
				return;
            }
        }
        
        // While the eyedropper is on, a release only starts a colour-sampling coroutine at the
        // pointer.
        if (ColorPicker.isEyeDropperEnabled)
        {
            StartCoroutine(ColorPicker.GetColorSample(position));
            return;
        }

        // On the profile or hero tab, a canvas tap with no drag goes to the hero editor, unless a
        // part sub-edit or painting is active.
        if (isMouse1DownOnCanvas && isDragStarted == false &&
            (PopupTutorials.Instance.PopupTutorialActive == false) &&
            HomeMenu.Instance.meTab.isSelected && ReferenceManagerSplash.Instance.editorShapesCamera.enabled && !ReferenceManagerStart.Instance.shaperCustomColorPickerPanel.activeSelf)
        {
            if (UserSettings.Instance.buttonProfile.isSelected || UserSettings.Instance.buttonHero.isSelected)
            {
                if (HeroEditor.Instance.inPartSubedit == false && !HeroEditor.Instance._painting)
                {
                    HeroEditor.Instance.HandleMouseClick(position, id);
                    
                    ShapeManager.Instance.currentShapeAction = ShapeManager.ShapeActionType.None;
                    
                    isMouse3DownOnCanvas = false;

                    return;
                }
            }
        }

        // Everything after this requires an enabled shape editor outside the shape editor mode.
        if (ShapeEditor.IsShapeEditorEnabled || ShapeManager.Instance == null || ShapeManager.Instance.isEditorEnabled == false)
        {
            return;
        }

        // Done on every release: the particle stops, pin highlights clear and unstable joining
        // rods are removed.
        ShapeManager.Instance.StopParticle();
        GearsManager.Instance.TogglePinholeHighlight(false, null);
        GearsManager.Instance.DeleteAnyUnstableJoiningRods();

		// Bone rotations of a posed avatar are updated when the poser flags them and the design is
		// editable.
		if (Controller.Instance.GetAvatar() != null)
		{
            if ((DesignManager.Instance.currentModule != EnuDesignType.Competition || Competition.Instance.CanEditSelectedDesign()) &&
                DesignManager.Instance.ShouldBeEditable() && Controller.Instance.characterPoser.needsBoneRotationUpdate)
			{
				Controller.Instance.characterPoser.UpdateBoneRotationValues();
			}
		}

        bool mouseOverCanvas = false;

        if (isCurrentInputSimulated == false)
        {
            if (ReferenceManagerSplash.Instance.editorShapesCamera.enabled || LevelUpStinger.Instance.IsVisible)
            {
                if (ShapeManager.Instance.IsMouseOverCanvas(position, out hover, out hitPos))
                {
                    mouseOverCanvas = true;

                    // A tap requires no long press, no started drag, and a release within 10
                    // pixels of the press; a release at (108,107) after a press at (100,100) gives
                    // 113 and is not a tap.
                    if (wasLongPress == false && isDragStarted == false && (mouseDownLocation - position).sqrMagnitude < (MAX_DRAG_THRESHOLD_FOR_TAP * MAX_DRAG_THRESHOLD_FOR_TAP))
                    {
                        if ((bool)hover && hover.name.Contains("cameracube"))
                        {
                            // A cube click is skipped if the cube was dragged during this press.
                            if (isDraggingCameraCube)
                            {
                                // do nothing
                            }
                            else
                            {
                                CameraCubeController.Instance.MouseClick(hover.name);
                            }
                        }

                        else if ((bool)hover && hover.name == "MenuIcon")
                        {
                            ShapeManager.Instance.menuControl.Toggle();

                            ShapeManager.Instance.uiActionMade = true;
                        }
                        else if ((bool)hover && hover.name == "MenuBooleanIcon")
                        {
                            ShapeManager.Instance.ToggleMenuBoolean();
                        }
                        else if ((bool)hover && hover.name == "BoneTarget")
                        {
                            Controller.Instance.characterPoser.SelectBone(hover.gameObject);
                        }
                        else if ((bool)hover && hover.name == "DeleteIcon")
                        {
                            // Non-voxel designs delete the selected shapes and tell the tutorial
                            // system; voxel designs delete through the terrain modifier under the
                            // Delete action.
                            if (ShapeManager.Instance.GetDesign().designType != EnuDesignType.Voxel)
                            {
                                ShapeManager.Instance.currentShapeAction = ShapeManager.ShapeActionType.None;
                                ShapeManager.Instance.anyActionMade = true;

                                ShapeManager.Instance.DeleteShape(true, false);
                                PopupTutorials.Instance.ShapeDeletedFromMenu();
                            }
                            else
                            {
                                ShapeManager.Instance.currentShapeAction = ShapeManager.ShapeActionType.Delete;
                                Singleton<World>.Instance.modifyTerrain.DeleteShape();
                            }
                        }
                        else if ((bool)hover && hover.name == "ShearIcon" && ShapeManager.Instance.selectedShapes[0].GetComponent<GFGear>() != null)
                        {
                            GearsManager.Instance.UpdateGearPanel(!GearsManager.Instance.gearSettingsShowing);
                        }
                        else if ((bool)hover && hover.name == "BendIcon")
                        {
                            ShapeManager.Instance.ToggleBendMode();
                        }
                        else if ((bool)hover && hover.name == "CaptureIcon")
                        {
                            ShapeManager.Instance.currentShapeAction = ShapeManager.ShapeActionType.Capture;
                            Singleton<World>.Instance.modifyTerrain.CaptureShape();
                        }
                        else if ((bool)hover && hover.name == "SnappingIcon")
                        {
                            ShapeManager.Instance.ToggleSnapping();
                        }
                        else if ((bool)hover && hover.name == "FlipIcon")
                        {
                            if (ShapeManager.Instance.GetDesign().designType != EnuDesignType.Voxel)
                            {
                                ShapeManager.Instance.FlipShape();
                            }
                            else
                            {
                                ShapeManager.Instance.currentShapeAction = ShapeManager.ShapeActionType.Flip;
                                Singleton<World>.Instance.modifyTerrain.FlipShape();
                            }
                        }
                        else if ((bool)hover && hover.name == "RaiseIcon")
                        {
                            if (HelpManager.Instance.helping)
                            {
                                HelpManager.Instance.PlayMovie("Raise");
                            }
                            else if (ShapeManager.Instance.GetDesign().designType != EnuDesignType.Voxel)
                            {
                                ShapeManager.Instance.ResetRaise(true);
                            }
                            else
                            {
                                ShapeManager.Instance.currentShapeAction = ShapeManager.ShapeActionType.Raise;
                                Singleton<World>.Instance.modifyTerrain.ResetRaise();
                            }
                        }
                        else if ((bool)hover && hover.name.Contains("DimensionLabel") || ShapeManager.Instance.currentShapeAction == ShapeManager.ShapeActionType.SelectDimension)
                        {
                            ShapeManager.Instance.uiActionMade = true;
                        }
                        else if ((bool)hover && hover.name == "AttachmentPoint")
                        {
                            ShapeManager.Instance.SelectAttachmentPoint(hover);
                        }
                        else if ((bool)hover && ShapeManager.Instance.SnappingActive && !ShapeManager.Instance.selectedShapes.Contains(hover.gameObject))
                        {
                            ShapeManager.Instance.currentShapeAction = ShapeManager.ShapeActionType.Snapping;

                            if (hover.GetComponent<ViewShape>() || hover.name == "base" || hover.tag == "Hero")
                            {
                                ShapeManager.Instance.SnappingTool.SnapShapeToPosition(ShapeManager.Instance.LastRaycastHit.point, ShapeManager.Instance.LastRaycastHit.normal);
                            }
                        }
                        else if ((bool)hover && hover.tag == "BackGround" || !hover)
                        {
                            DesignInfo design = ShapeManager.Instance.GetDesign();
                            if (design != null && design.designType == EnuDesignType.Avatar)
                            {
                                if (Controller.Instance.currentMode == "bones")
                                {
                                    Controller.Instance.characterPoser.DeselectBones();
                                }
                            }

                            if (GameMaker.Instance != null && GameMaker.Instance.activeGame && GameMaker.Instance.activeGame is GameKit)
                            {
                                Singleton<World>.Instance.modifyTerrain.MouseActivity(position, false, true, false, Vector2.zero);
                            }
                        }
                        else if ((bool)hover && hover.name.Contains("DuplicateIcon"))
                        {
                            if (ShapeManager.Instance.GetDesign().designType != EnuDesignType.Voxel)
                            {
                                ShapeManager.Instance.DuplicateLayers();
                            }
                            else
                            {
                                Singleton<World>.Instance.modifyTerrain.DuplicateShape();
                            }
                            ShapeManager.Instance.uiActionMade = true;
                        }
                        else if ((bool)hover && hover.name.Contains("GroupIcon"))
                        {
                            ShapeManager.Instance.ToggleGrouping();
                            ShapeManager.Instance.uiActionMade = true;
                        }
                        else if ((bool)hover && hover.name.Contains("RotateIcon"))
                        {
                            if (HelpManager.Instance.helping)
                            {
                                HelpManager.Instance.PlayMovie("Rotate");
                            }
                            else if (DesignInfo.IsShaperEditor(ShapeManager.Instance.GetDesign().designType))
                            {
                                PrecisionToolUIManager.Instance.TogglePrecisionToolRotateUI();
                            }
                            
                            ShapeManager.Instance.uiActionMade = true;
                        }
                        else if ((bool)hover && hover.name.Contains("Rotate3D") || hover.name.Contains("rotate_"))
                        {
                            if (HelpManager.Instance.helping)
                            {
                                HelpManager.Instance.PlayMovie("Rotate");
                            }
                            else if (DesignInfo.IsShaperEditor(ShapeManager.Instance.GetDesign().designType))
                            {
                                PrecisionToolUIManager.Instance.TogglePrecisionToolRotateUI();

                                if (ShapeManager.Instance.IsRotationHandlesOn)
                                {
                                    ShapeManager.Instance.uiActionMade = true;
                                }
                            }
                        }
                        else if ((bool)hover && hover.name.Contains("ScaleIcon"))
                        {
                            if (HelpManager.Instance.helping)
                            {
                                HelpManager.Instance.PlayMovie("Scale");
                            }
                            else if ((DesignInfo.IsShaperEditor(ShapeManager.Instance.GetDesign().designType) && ShapeManager.Instance.GetDesign().designType != EnuDesignType.Gears) 
                                    || ShapeManager.Instance.GetDesign().designType == EnuDesignType.Voxel)
                            {
                                var showImmediatelyMovePopup = false;

                                // special case, open scale arrows instead of going straight to popup
                                if (PopupTutorials.Instance.ActiveTutorial != null && !PopupTutorials.Instance.ActiveTutorial.unlocked && PopupTutorials.Instance.ActiveTutorialName == "Grow your hair")
                                {
                                    if (PopupTutorials.Instance.ActiveTutorialStep != 2 && PopupTutorials.Instance.ActiveTutorialStep != 4)
                                    {
                                        showImmediatelyMovePopup = true;
                                    }
                                    else if (PopupTutorials.Instance.ActiveTutorialStep == 2)
                                    {
                                        PopupTutorials.Instance.NextPressed(false);
                                    }
                                }

                                if (!showImmediatelyMovePopup && ShapeManager.Instance.GetDesign().designType != EnuDesignType.Voxel)
                                {
                                    PrecisionToolUIManager.Instance.TogglePrecisionToolResizeUI();
                                }
                            }
                            
                            ShapeManager.Instance.uiActionMade = true;
                        }
                        else if ((bool)hover && hover.name.Contains("SwitchButton"))
                        {
                            ShapeManager.Instance.resizeSwap.Clicked();

                            ShapeManager.Instance.uiActionMade = true;
                        }
                        else
                        {
                            // Other manipulation controls: in help mode some play their movie, and
                            // in shaper editors MoveIcon toggles the move tool; any other control
                            // shows a localized drag-instead-of-tap message.
                            if ((bool)hover && hover.tag == "ManipulationControls")
                            {
                                // other gizmos
                                bool isError = true;

                                if (HelpManager.Instance.helping)
                                {
                                    switch (hover.name)
                                    {
                                        case "RotateIcon":
                                            HelpManager.Instance.PlayMovie("Rotate");
                                            isError = false;
                                            break;
                                        case "ShearIcon":
                                            HelpManager.Instance.PlayMovie("Shear");
                                            isError = false;
                                            break;
                                        case "ScaleIcon":
                                            HelpManager.Instance.PlayMovie("Scale");
                                            isError = false;
                                            break;
                                        case "ExtrudeIcon":
                                            HelpManager.Instance.PlayMovie("Extrude");
                                            isError = false;
                                            break;
                                    }
                                }

                                DesignInfo design = ShapeManager.Instance.GetDesign();
                                if (design != null && DesignInfo.IsShaperEditor(design.designType) && design.designType != EnuDesignType.Gears)
                                {
                                    switch (hover.name)
                                    {
                                        case "MoveIcon":
                                            isError = false;
                                            PrecisionToolUIManager.Instance.TogglePrecisionToolMoveUI();
                                            break;
                                        case "SnappingIndicator":
                                        case "PreciseMoveUI":
                                            isError = false;
                                            break;
                                    }
                                }

                                if (isError)
                                {
                                    string toolTip = "Please drag instead of tapping";

                                    // The English text above is replaced by the localized lookup
                                    // before it is shown.
                                    toolTip = SmartLocalization.LanguageManager.Instance.GetTextValue("EditorScreenDragNotTap", true);
                                    
                                    ShapeManager.Instance.ShowMessageAtTop(toolTip, "", false);
                                }

                                ShapeManager.Instance.uiActionMade = true;
                            }
                        }
                    }
                    else if (isDragStarted && ShapeManager.Instance.currentShapeAction == ShapeManager.ShapeActionType.DrawJoiningRod)
                    {
                        // another layer on top of regular check is required for joining rods as the normal drag action kicks in
                        GearsManager.Instance.TogglePinholeHighlight(false, null);
                        // A joining-rod drag ends by drawing the rod if it is released over a
                        // different pin from the one it started on.
                        if (hover && hover.name == "PinSubtractor" && GearsManager.Instance.pinStart != null && GearsManager.Instance.pinStart != hover.gameObject)
                        {
                            GearsManager.Instance.pinEnd = hover.gameObject;
                            GearsManager.Instance.DrawJoiningRod();
                        }
                    }
                    else if (hover && hover.tag == "ManipulationControls")
                    {
                        ShapeManager.Instance.uiActionMade = true;
                    }

                    // On the canvas, the release is also sent to the voxel world when it is
                    // editable and no dialogue is open.
                    if (MECharacterManager.Instance.IsDialogueVisible == false && ColorPicker.isEyeDropperEnabled == false && Singleton<World>.Instance && Singleton<World>.Instance.isActive && (DesignManager.Instance.currentModule != EnuDesignType.Competition || Competition.Instance.CanEditSelectedDesign()) && DesignManager.Instance.ShouldBeEditable())
                    {
                        Singleton<World>.Instance.modifyTerrain.MouseActivity(position, false, true, false, Vector2.zero);
                    }
                }
            }
        }

        // Off the canvas, a release still finishes a voxel edit that is in progress.
        if (!mouseOverCanvas && isCurrentInputSimulated == false && ColorPicker.isEyeDropperEnabled == false && Singleton<World>.Instance && Singleton<World>.Instance.isActive && (DesignManager.Instance.currentModule != EnuDesignType.Competition || Competition.Instance.CanEditSelectedDesign()) && DesignManager.Instance.ShouldBeEditable() && MECharacterManager.Instance.IsDialogueVisible == false)
        {
            if (Singleton<World>.Instance.modifyTerrain.voxelObject.GetCurrentFrame().EditingVoxels != null && Singleton<World>.Instance.modifyTerrain.voxelObject.GetCurrentFrame().isEditingVoxels)
            {
                Singleton<World>.Instance.modifyTerrain.MouseActivity(position, false, true, false, Vector2.zero);
            }
        }

        DesignInfo mDesign = ShapeManager.Instance.GetDesign();

        if (mDesign != null && mDesign.designType != EnuDesignType.Voxel)
        {
            // A scale or shear on non-voxel designs ends by enforcing the minimum shape size on
            // the selection.
            if (ShapeManager.Instance.currentShapeAction == ShapeManager.ShapeActionType.Scale
                || ShapeManager.Instance.currentShapeAction == ShapeManager.ShapeActionType.Shear)
            {
                ShapeManager.Instance.AssureMinimalShapeSize(ShapeManager.Instance.selectedShapes);
            }
        }

        if (isCurrentInputSimulated == false)
        {
            // do action when completed with only camera action in between
            if (isMouse1DownOnCanvas && !ShapeManager.Instance.anyActionMade && !ShapeManager.Instance.uiActionMade && !isMFAction &&
                isDragStarted == false && wasLongPress == false && Input.touchCount < 2)
            {
                if (DesignManager.Instance.ShouldBeEditable() && !ShapeManager.Instance.SnappingActive && !ShapeManager.Instance.IsSpecialModeOpen(SpecialModeUIType.Boolean))
                {
                    if (mDesign != null && DesignInfo.IsShaperEditor(mDesign.designType) && ShapePanelManager.Instance && ShapePanelManager.Instance.categoryRootPanel.activeSelf)
                    {
                        ShapePanelManager.Instance.CloseCategoryPanel();
                    }

                    bool multiselectOn = GetKey(KeyCode.LeftShift) || GetKey(KeyCode.LeftControl);
                    ShapeManager.Instance.SelectShapeAtPosition(position, multiselectOn);
                }
            }
        }

        // Per-press drag state is reset so the next press starts with no step accumulation, no
        // plane move and no axis lock.
        isMouse1DownOnCanvas = false;
        isClickingCameraCube = false;
		isDraggingCameraCube = false;


		DimensionsManager.Instance.IsMovingOnPlane = false;
        DimensionsManager.Instance.DragStepMoveType = MoveDirectionType.None;
        DimensionsManager.Instance.StepMoveDragAccumulator = 0.0f;
        DimensionsManager.Instance.StepRotateDragAccumulator = 0.0f;

        DimensionsManager.Instance.IsAxisLocked = false;

        // if action completed...
        if (ShapeManager.Instance.anyActionMade)
        {
            ShapeManager.Instance.ActionComplete();
        }
        else if (ShapeManager.Instance.currentShapeAction == ShapeManager.ShapeActionType.CameraOrbit
            || ShapeManager.Instance.currentShapeAction == ShapeManager.ShapeActionType.CameraPan
            || ShapeManager.Instance.currentShapeAction == ShapeManager.ShapeActionType.CameraZoom)
        {
            ShapeManager.Instance.currentShapeAction = ShapeManager.ShapeActionType.None; // fix for when clicking down on open space (and nothing was moved)
            isMouse3DownOnCanvas = false;
            isDragMFStarted = false;
        }
        else if (ShapeManager.Instance.currentShapeAction != ShapeManager.ShapeActionType.None)
        {
            Debug.Log("OnMouse1Up with no action made but currentShapeAction set to " + ShapeManager.Instance.currentShapeAction);
            ShapeManager.Instance.currentShapeAction = ShapeManager.ShapeActionType.None;
        }

        if (DimensionsManager.Instance.HasDisplacementUIInit)
        {
            DimensionsManager.Instance.InSceneUIDictionary[InSceneUIType.DisplacementX].childRoot.SetActive(false);
            DimensionsManager.Instance.InSceneUIDictionary[InSceneUIType.DisplacementY].childRoot.SetActive(false);
        }

        // Cleared last, because the tap-selection test above reads it.
        ShapeManager.Instance.uiActionMade = false;
    }

    /// <summary>
    /// Middle press: records the pointer and arms panning if it lands on the editor canvas or the
    /// importer panel.
    /// </summary>
    private void OnMouse3Down(Vector2 mousePos)
    {
        lastMousePos = mousePos;

        if ((bool)ReplayManager.Instance)
        {
            if (ReplayManager.Instance.LearnCommentVisible)
            {
                return;
            }
        }
        
        if (ReferenceManagerSplash.Instance.editorShapesCamera.enabled || MeshImporter.Instance.panel.activeInHierarchy)
        {
            Transform hover;
            Vector3 hitPos;

            if (ShapeManager.Instance.IsMouseOverCanvas(mousePos, out hover, out hitPos))
            {
                isMouse3DownOnCanvas = true;
            }
        }
    }

    /// <summary>
    /// Releasing button 2 during an Alt zoom clears the canvas flag that the zoom set.
    /// </summary>
    private void OnMouse2Up(Vector2 mousePos)
    {
        if (isMouse1DownOnCanvas)
        {
            if (ShapeManager.Instance.currentShapeAction == ShapeManager.ShapeActionType.CameraZoom)
            {
                isMouse1DownOnCanvas = false;
            }
        }
    }

    /// <summary>
    /// Ends middle-button panning by clearing both pan flags.
    /// </summary>
    private void OnMouse3Up(Vector2 mousePos)
    {
        isMouse3DownOnCanvas = false;

        isDragMFStarted = false;
    }

    /// <summary>
    /// Single-finger or button drag: filters bad input, handles right-button orbit and zoom,
    /// forwards camera-cube and pan drags, zooms on Alt, waits for the tap radius, projects both
    /// positions onto a world plane, records undo on the first real step, then applies
    /// currentShapeAction.
    /// </summary>
    private void OnDrag(Vector2 position, Vector2 previousPosition, int id, int fingerCount)
    {
        if ((bool)ReplayManager.Instance)
        {
            if (ReplayManager.Instance.LearnCommentVisible)
            {
                return;
            }
        }
        
        // Steps longer than 1000 pixels (squared above 1,000,000) or NaN are dropped before any
        // state changes.
        float deltaSqrMagnitude = (position - previousPosition).sqrMagnitude;
        if (deltaSqrMagnitude > 1000000 || float.IsNaN(deltaSqrMagnitude))
        {
            Debug.LogWarning("ignoring OnDrag - deltaSqrMagnitude " + deltaSqrMagnitude);
            return;
        }

		// Dragging with the right button forces an orbit in the editor.
		if (Input.GetMouseButton(1) && ShapeManager.Instance.currentShapeAction != ShapeManager.ShapeActionType.CameraOrbit && ShapeManager.Instance.isEditorEnabled)
		{
			ShapeManager.Instance.currentShapeAction = ShapeManager.ShapeActionType.CameraOrbit;
		}

		// Alt with the right button and no action switches to zoom, and raises the canvas flag
		// that OnPinch needs.
		if (GetKey(KeyCode.LeftAlt) || GetKey(KeyCode.RightAlt))
		{
			if (Input.GetMouseButton(1) && ShapeManager.Instance.currentShapeAction == ShapeManager.ShapeActionType.None && ShapeManager.Instance.isEditorEnabled)
			{
				isMouse1DownOnCanvas = true;
				ShapeManager.Instance.currentShapeAction = ShapeManager.ShapeActionType.CameraZoom;
			}
		}
		

        // Updated after the early filters, so Update's simulated drags chain from the last
        // position that was accepted.
        lastMousePos = position;

        if (ColorPicker.isEyeDropperEnabled)
        {
            return;
        }

        if ((ShapeManager.Instance == null || (ShapeManager.Instance.isEditorEnabled == false && MeshImporter.Instance.panel != null && MeshImporter.Instance.panel.activeSelf == false)) && ImageEditor.Instance == null)
        {
            return;
        }

        // The cube is rotated by the screen delta, and the drag flag keeps the release from
        // counting as a click; motion still goes on to the code below.
        if (isClickingCameraCube && CameraCubeController.Instance != null)
        {
            isDraggingCameraCube = true;
            CameraCubeController.Instance.MouseDrag(position - previousPosition);
        }


        // Middle-button, Ctrl-simulated, multi-finger or CameraPan drags become pans. For a real
        // middle press the simulated flag is set, so OnDragMF keeps isMouse3DownOnCanvas instead
        // of recomputing it.
        if (isMouse3DownOnCanvas || isSimulatingMouse3Down || fingerCount > 1 || (ShapeManager.Instance != null && ShapeManager.Instance.currentShapeAction == ShapeManager.ShapeActionType.CameraPan))
        {
			if (isMouse3DownOnCanvas)
			{
				isCurrentInputSimulated = true;
			}
            OnDragMF(position, previousPosition, id);
			isCurrentInputSimulated = false;
        }
        else
        {
            if (ShapeManager.Instance == null)
            {
                return;
            }

            // Alt zoom uses the larger component of the screen delta, negated: (3,-8) gives
            // OnPinch(8).
            if (ShapeManager.Instance.currentShapeAction == ShapeManager.ShapeActionType.CameraZoom)
            {
                Vector3 currentD = position - previousPosition;

                if (Mathf.Abs(currentD.x) > Mathf.Abs(currentD.y))
                {
                    OnPinch(-currentD.x);
                }
                else
                {
                    OnPinch(-currentD.y);
                }

                return;
            }
            
            // While panning, or with several touches, a single-finger drag is ignored if more than
            // one touch has a deltaTime under 15.
            if (isDragMFStarted || Input.touchCount > 1)
            {
                int inputCount = 0;

                if (Input.touchCount > 1)
                {
                    foreach (var touch in Input.touches)
                    {
                        if (touch.deltaTime < 15)
                        {
                            inputCount += 1;
                        }
                    }
                }

                if (inputCount > 1)
                {
                    return;
                }
            }

            Vector2 delta = position - previousPosition;

            if (delta.sqrMagnitude < Mathf.Epsilon)
            {
                return;
            }

            // Until the drag has started, motion inside the tap radius is ignored; a press at
            // (0,0) with the pointer at (6,6) gives 72, so nothing happens yet.
            if (isDragStarted == false)
            {
                if ((mouseDownLocation - position).sqrMagnitude < (MAX_DRAG_THRESHOLD_FOR_TAP * MAX_DRAG_THRESHOLD_FOR_TAP))
                {
                    return;
                }
            }

            if (ShapeEditor.IsShapeEditorEnabled)
            {
                return;
            }

            Vector3 current = Vector3.zero;
            Vector3 previous = Vector3.zero;
            bool planeCollideFlag = false;

            // The importer view and avatar bones change both the camera and the object used by
            // rotation drags.
            bool meshImporterPanelActive = MeshImporter.Instance.panel.activeSelf && MeshImporter.Instance.CurrentObject != null;
            DesignInfo design = ShapeManager.Instance.GetDesign();
            bool isAvatar = !meshImporterPanelActive && design != null && design.designType == EnuDesignType.Avatar;

            // get world position for the current mouse position
            Ray currentRay = ReferenceManagerSplash.Instance.editorShapesCamera.ScreenPointToRay(position);
            // A voxel selection's turn (the mouse's way round its middle) and scale count from the press: the drag's first step is
            // taken from there, not from where the mouse last stood within the tap's reach.
            bool fromPress = !isDragStarted && design != null && design.designType == EnuDesignType.Voxel && (ShapeManager.Instance.currentShapeAction == ShapeManager.ShapeActionType.Rotate || ShapeManager.Instance.currentShapeAction == ShapeManager.ShapeActionType.Scale);
            Ray previousRay = ReferenceManagerSplash.Instance.editorShapesCamera.ScreenPointToRay(fromPress ? mouseDownLocation : previousPosition);

            // Axis rotations, and shapes being moved without selection, project onto a
            // camera-facing plane through the press's hit point, using the importer's camera when
            // its panel is up.
            if (ShapeManager.Instance.currentShapeAction == ShapeManager.ShapeActionType.Rotate3Dx ||
                ShapeManager.Instance.currentShapeAction == ShapeManager.ShapeActionType.Rotate3Dy ||
                ShapeManager.Instance.currentShapeAction == ShapeManager.ShapeActionType.Rotate3Dz ||
                ShapeManager.Instance.currentShapeAction == ShapeManager.ShapeActionType.Rotate3Dfree || ShapeManager.Instance.unselectedObjectsMoving.Count > 0) // for force twist in avatar editor
            {
                if (ShapeManager.Instance.selectedShapes.Count > 0 || ShapeManager.Instance.unselectedObjectsMoving.Count > 0 || isAvatar || meshImporterPanelActive)
                {
                    Camera cameraToUse = meshImporterPanelActive ? MeshImporter.Instance.modelCamera : ReferenceManagerSplash.Instance.editorShapesCamera;
                    // The object checked is the imported object, the current avatar bone, the
                    // first unmoved-selection shape or the first selected shape; if it is null, no
                    // plane hit is made and no action runs.
                    if ((meshImporterPanelActive ? MeshImporter.Instance.CurrentObject : isAvatar ? Controller.Instance.characterPoser.CurrentBone : (ShapeManager.Instance.unselectedObjectsMoving.Count > 0 ? ShapeManager.Instance.unselectedObjectsMoving[0] : ShapeManager.Instance.selectedShapes[0])) != null)
                    {
                        Plane plane = new Plane(cameraToUse.transform.forward, lastMousePositionOnCanvas);

                        float currentDistance = 0.0f;
                        float previousDistance = 0.0f;

                        if (plane.Raycast(currentRay, out currentDistance) && plane.Raycast(previousRay, out previousDistance))
                        {
                            current = currentRay.GetPoint(currentDistance);
                            previous = previousRay.GetPoint(previousDistance);

                            planeCollideFlag = true;
                        }
                    }
                }
            }
            else
            {
				// Default plane: world XY through the origin, used when there is no selection or a
				// camera action is running.
				Plane plane = new Plane(Vector3.forward, Vector3.zero);   // assume up vector to be z axis


                if ((ShapeManager.Instance.selectedShapes.Count > 0 || VoxelPersistance.BrushTransformObject != null || ShapeManager.Instance.designDisplaySelected) &&
                    ShapeManager.Instance.currentShapeAction != ShapeManager.ShapeActionType.CameraOrbit && 
                    ShapeManager.Instance.currentShapeAction != ShapeManager.ShapeActionType.CameraPan && ShapeManager.Instance.currentShapeAction != ShapeManager.ShapeActionType.CameraZoom)
                {
                    // With roving controls, the plane normal is the selection rotation times the
                    // controls' look rotation applied to forward, through the bounds' top-left
                    // point, which is transformed by the group king when not in global position.
                    if (ShapeManager.Instance.mode == EnuManipulationMode.RovingControls)
                    {
                        Vector3 normal = ((ShapeManager.Instance.currentSelectionRotation * Quaternion.LookRotation(ShapeManager.Instance.selectionControlsForwardNormalised, 
							ShapeManager.Instance.selectionControlsUpNormalised)) * Vector3.forward);

                        if (ShapeManager.Instance.IsGlobalPosition)
                        {
                            Vector3 planePoint = ShapeManager.Instance.currentSelectionBounds.center + Vector3.Scale(ShapeManager.Instance.currentSelectionBounds.extents, ShapeManager.Instance.selectionTopLeftNormalised);
                            plane = new Plane(normal, planePoint);
                        }
                        else
                        {
                            Vector3 planePoint = ShapeManager.Instance.currentSelectionBounds.center + Vector3.Scale(ShapeManager.Instance.currentSelectionBounds.extents, ShapeManager.Instance.selectionTopLeftNormalised);
                            planePoint = ShapeManager.Instance.GetGroupKing("").transform.localToWorldMatrix.MultiplyPoint(planePoint);
                            plane = new Plane(normal, planePoint);
                        }
                    }
                    else
                    {
                        // Otherwise the plane lies under the selection: in global mode it faces
                        // the selection's forward axis through the bounds' bottom; in local mode
                        // it passes through the front face of the group king's collision mesh.
                        if (ShapeManager.Instance.IsGlobalPosition)
                        {
                            plane = new Plane(ShapeManager.Instance.currentSelectionRotation * Vector3.forward,
                            ShapeManager.Instance.currentSelectionBounds.center +
                            Vector3.Scale(ShapeManager.Instance.currentSelectionBounds.extents, -ShapeManager.Instance.selectionControlsUpNormalised));
                        }
                        else
                        {
                            GameObject groupKing = ShapeManager.Instance.GetGroupKing("");
                            ViewShape view = groupKing != null ? groupKing.GetComponent<ViewShape>() : null;
                            if (view != null && view.meshForCollision != null)
                            {
                                var bounds = view.meshForCollision.bounds;
                                Vector3 point = groupKing.transform.localToWorldMatrix.MultiplyPoint(bounds.center + new Vector3(0f, 0f, bounds.extents.z));
                                // Distance -dot(normal, point) places the point on the plane.
                                plane = new Plane(view.transform.forward, -Vector3.Dot(view.transform.forward, point));
                            }
                        }
                    }
                }
                else
                {
					// Each ray's z direction is forced to point from the camera's side toward z=0,
					// so rays hit the XY plane: with the camera at z=-10, a direction z of -0.3
					// becomes 0.3.
					float zMultiplier = (ReferenceManagerSplash.Instance.editorShapesCamera.transform.position.z < 0f) ? 1 : -1;

					currentRay.direction = new Vector3(currentRay.direction.x, currentRay.direction.y, zMultiplier * Mathf.Abs(currentRay.direction.z));
					previousRay.direction = new Vector3(previousRay.direction.x, previousRay.direction.y, zMultiplier * Mathf.Abs(previousRay.direction.z));
                }

                float currentDistance = 0.0f;
                float previousDistance = 0.0f;
                if (plane.Raycast(currentRay, out currentDistance) && plane.Raycast(previousRay, out previousDistance))
                {
                    current = currentRay.GetPoint(currentDistance);
                    previous = previousRay.GetPoint(previousDistance);

                    planeCollideFlag = true;
                }
                else
                {
                    // If either ray misses the first plane, a camera-facing plane through the
                    // origin is tried; if that misses too, no action runs for this step.
                    Plane plane2 = new Plane(ReferenceManagerSplash.Instance.editorShapesCamera.transform.forward, Vector3.zero);

                    if (plane2.Raycast(currentRay, out currentDistance) && plane2.Raycast(previousRay, out previousDistance))
                    {
                        current = currentRay.GetPoint(currentDistance);
                        previous = previousRay.GetPoint(previousDistance);

                        planeCollideFlag = true;
                    }
                }

                // fixed position for electrifying joining rod as there is no ray collision with joining rod collider
                if (ShapeManager.Instance.currentShapeAction == ShapeManager.ShapeActionType.DrawJoiningRod && GearsManager.Instance.inProgressRod != null)
                {
                    GearsManager.Instance.inProgressRod.fingerPosition = current;
                    GearsManager.Instance.inProgressRod.RefreshMesh();
                }
            }

            // Orbit records no undo, so it is marked started without the threshold test and undo
            // step below.
            if (isDragStarted == false && ShapeManager.Instance.currentShapeAction == ShapeManager.ShapeActionType.CameraOrbit)
            {
                isDragStarted = true;  // start drag if touch overcomes threshold
            }

            // Terrain drags are sent unless a pinch or pan happened, the camera cube is in use, or
            // the eyedropper is on.
            if (isMFAction == false && isClickingCameraCube == false && ColorPicker.isEyeDropperEnabled == false && Singleton<World>.Instance && Singleton<World>.Instance.isActive && (DesignManager.Instance.currentModule != EnuDesignType.Competition || Competition.Instance.CanEditSelectedDesign()) && DesignManager.Instance.ShouldBeEditable())
            {
                Singleton<World>.Instance.modifyTerrain.MouseActivity(position, false, false, true, previousPosition);
            }

            if (planeCollideFlag)
            {
                // On the first step beyond the tap radius with a non-camera action, the drag is
                // marked started and an undo entry of the matching type is recorded; importer
                // drags skip the undo, and the 3D highlight is hidden while the drag runs.
                if (ShapeManager.Instance.currentShapeAction != ShapeManager.ShapeActionType.None && 
						ShapeManager.Instance.currentShapeAction != ShapeManager.ShapeActionType.CameraOrbit &&
                    isDragStarted == false && (mouseDownLocation - position).sqrMagnitude > (MAX_DRAG_THRESHOLD_FOR_TAP * MAX_DRAG_THRESHOLD_FOR_TAP))
                {
                    isDragStarted = true;  // start drag if touch overcomes threshold

                    if (MeshImporter.Instance.panel != null && MeshImporter.Instance.panel.activeSelf == false)
                    {
                        UndoRedoType undoAction = UndoRedoType.Move;

                        if (ShapeManager.Instance.currentShapeAction == ShapeManager.ShapeActionType.Rotate
                            || ShapeManager.Instance.currentShapeAction == ShapeManager.ShapeActionType.Rotate3D
                            || ShapeManager.Instance.currentShapeAction == ShapeManager.ShapeActionType.Rotate3Dfree
                            || ShapeManager.Instance.currentShapeAction == ShapeManager.ShapeActionType.Rotate3Dx
                            || ShapeManager.Instance.currentShapeAction == ShapeManager.ShapeActionType.Rotate3Dy
                            || ShapeManager.Instance.currentShapeAction == ShapeManager.ShapeActionType.Rotate3Dz)
                        {
                            undoAction = UndoRedoType.Rotate;
                        }
                        else if (ShapeManager.Instance.currentShapeAction == ShapeManager.ShapeActionType.Scale)
                        {
                            undoAction = UndoRedoType.Resize;
                        }

                        // A precise arrow direction or an axis rotation records a step-precision
                        // undo entry; all other drags record a normal one.
                        PrecisionType pType = DimensionsManager.Instance.DragStepMoveType > 0 ? PrecisionType.UpDownStep : PrecisionType.Normal;

                        if (ShapeManager.Instance.currentShapeAction == ShapeManager.ShapeActionType.Rotate3Dx 
                        || ShapeManager.Instance.currentShapeAction == ShapeManager.ShapeActionType.Rotate3Dy 
                        || ShapeManager.Instance.currentShapeAction == ShapeManager.ShapeActionType.Rotate3Dz)
                        {
                            pType = PrecisionType.UpDownStep;
                        }
                        ShapeManager.Instance.AddSelectedAndChildrenToUndo(undoAction, pType);

                        // Hide highlight while moving the shape
                        if (HighlightManager.Instance != null)
                        {
                            HighlightManager.Instance.Hide3DHighlightTemporarily();
                        }
                    }
                }

                if (ShapeManager.Instance.currentShapeAction == ShapeManager.ShapeActionType.Move)
                {
                    // LeftShift moves along an axis and skips the plane and step logic.
                    if (GetKey(KeyCode.LeftShift))
                    {
                        // hold shift to perform axis constrain move...
                        ShapeManager.Instance.MoveShape(current, previous, DragMoveType.OnAxis);
                        return;
                    }

                    // The first step longer than 0.01 world units locks the axis with the largest
                    // projection, in world or group-king space; (0.3,0.1,0) in global mode locks
                    // right. Ties favour forward, then up, and the lock lasts until release.
                    if (DimensionsManager.Instance.IsMovingOnPlane)
                    {
                        Vector3 relative = current - previous;

                        if (relative.magnitude > 0.01f)
                        {
                            if (!DimensionsManager.Instance.IsAxisLocked)
                            {
                                DimensionsManager.Instance.IsAxisLocked = true;
                                GameObject groupKing = ShapeManager.Instance.GetGroupKing("");
                                Vector3 right = ShapeManager.Instance.IsGlobalPosition ? Vector3.right : groupKing.transform.right;
                                Vector3 forward = ShapeManager.Instance.IsGlobalPosition ? Vector3.forward : groupKing.transform.forward;
                                Vector3 up = ShapeManager.Instance.IsGlobalPosition ? Vector3.up : groupKing.transform.up;

                                // Determine which would be the axis with the direction of the strongest
                                // movement to lock along with
                                Vector3 z = Vector3.Project(relative, forward);
                                Vector3 y = Vector3.Project(relative, up);
                                Vector3 x = Vector3.Project(relative, right);

                                if (z.magnitude >= y.magnitude && z.magnitude >= x.magnitude)
                                {
                                    DimensionsManager.Instance.LockedAxis = forward;
                                }
                                else if (y.magnitude >= z.magnitude && y.magnitude >= x.magnitude)
                                {
                                    DimensionsManager.Instance.LockedAxis = up;
                                }
                                else
                                {
                                    DimensionsManager.Instance.LockedAxis = right;
                                }
                            }

                            ShapeManager.Instance.MoveShape(current, previous, DragMoveType.OnPlane);

                            if (design != null && DesignInfo.IsShaperEditor(design.designType))
                            {
                                ShapeManager.Instance.HideManipulationIcons();

                                if (DimensionsManager.Instance.IsDimensionsEnabled)
                                {
                                    DimensionsManager.Instance.InSceneUIDictionary[InSceneUIType.DisplacementX].gameObject.SetActive(true);
                                    DimensionsManager.Instance.InSceneUIDictionary[InSceneUIType.DisplacementY].gameObject.SetActive(true);
                                }
                            }
                        }
                    }

                    else
                    {
                        // Step moves project the drag onto the arrow's direction and add it to a
                        // running total; each whole step length crossed moves one step. With step
                        // 0.5, a total of 0.4 and a drag adding 0.7, the total becomes 1.1, giving
                        // 2 steps forward.
                        if (DimensionsManager.Instance.DragStepMoveType > MoveDirectionType.None)
                        {
                            Vector3 raw = current - previous;
                            GameObject groupKing = ShapeManager.Instance.GetGroupKing("");

                            float similarity = 0f;

                            Vector3 dir = Vector3.zero;

                            MoveDirectionType altDir = MoveDirectionType.None;

                            Vector3 localScaleMultiplier = Vector3.one;

                            // In local mode, each axis on which the group king is mirrored has its
                            // direction sign flipped, so dragging toward the arrow still counts as
                            // positive.
                            if ((groupKing.transform.localScale.x < 0 || groupKing.transform.localScale.y < 0 || groupKing.transform.localScale.z < 0) && ShapeManager.Instance.IsGlobalPosition == false)
                            {
                                localScaleMultiplier = new Vector3(groupKing.transform.localScale.x > 0 ? localScaleMultiplier.x : -localScaleMultiplier.x
                                    , groupKing.transform.localScale.y > 0 ? localScaleMultiplier.y : -localScaleMultiplier.y
                                    , groupKing.transform.localScale.z > 0 ? localScaleMultiplier.z : -localScaleMultiplier.z);
                            }

                            switch (DimensionsManager.Instance.DragStepMoveType)
                            {
                                case MoveDirectionType.Up:
                                    dir = ShapeManager.Instance.IsGlobalPosition ? Vector3.Scale(ShapeManager.Instance.selectionControlsUpNormalised, localScaleMultiplier) : groupKing.transform.localToWorldMatrix.MultiplyVector(Vector3.Scale(ShapeManager.Instance.selectionControlsUpNormalised, localScaleMultiplier));
                                    altDir = MoveDirectionType.Down;
                                    break;
                                case MoveDirectionType.Down:
                                    dir = ShapeManager.Instance.IsGlobalPosition ? -Vector3.Scale(ShapeManager.Instance.selectionControlsUpNormalised, localScaleMultiplier) : -groupKing.transform.localToWorldMatrix.MultiplyVector(Vector3.Scale(ShapeManager.Instance.selectionControlsUpNormalised, localScaleMultiplier));
                                    altDir = MoveDirectionType.Up;
                                    break;
                                case MoveDirectionType.Left:							
                                    dir = ShapeManager.Instance.IsGlobalPosition ? -Vector3.Scale(ShapeManager.Instance.selectionControlsRightNormalised, localScaleMultiplier) : -groupKing.transform.localToWorldMatrix.MultiplyVector(Vector3.Scale(ShapeManager.Instance.selectionControlsRightNormalised, localScaleMultiplier));
                                    altDir = MoveDirectionType.Right;
                                    break;
                                case MoveDirectionType.Right:							
                                    dir = ShapeManager.Instance.IsGlobalPosition ? Vector3.Scale(ShapeManager.Instance.selectionControlsRightNormalised, localScaleMultiplier) : groupKing.transform.localToWorldMatrix.MultiplyVector(Vector3.Scale(ShapeManager.Instance.selectionControlsRightNormalised, localScaleMultiplier));
                                    altDir = MoveDirectionType.Left;
                                    break;
                            }

                            similarity = Vector3.Dot(raw.normalized, dir);

                            StepMoveUI moveDisplacement = DimensionsManager.Instance.InSceneUIDictionary[InSceneUIType.Move] as StepMoveUI;

                            float rawUpValue = DimensionsManager.Instance.StepMoveDragAccumulator + (similarity * raw.magnitude);
                            // The int cast truncates toward zero, so totals of -0.4 and 0.4 both
                            // give 0; reversing from 1.1 to 0.4 gives two steps in altDir.
                            float upValue = (int)(rawUpValue / moveDisplacement.CurrentStepLength);
                            float prevValue = (int)(DimensionsManager.Instance.StepMoveDragAccumulator / moveDisplacement.CurrentStepLength);

                            if (upValue != prevValue)
                            {
                                for (int steps = 0; steps < Mathf.Abs(upValue - prevValue); steps++)
                                {
                                    // check which motion gives a lesser shift to shape for threshold and only move that direction
                                    moveDisplacement.MoveAlongGivenAxis(upValue > prevValue ? DimensionsManager.Instance.DragStepMoveType : altDir);
                                }

                                moveDisplacement.HideOtherArrows(DimensionsManager.Instance.DragStepMoveType);
                            }

                            // The unrounded total is stored, so partial steps carry over to the
                            // next drag event.
                            DimensionsManager.Instance.StepMoveDragAccumulator = rawUpValue;

                            if (ShapeManager.Instance.currentShapeAction == ShapeManager.ShapeActionType.Move && design != null && DesignInfo.IsShaperEditor(design.designType))
                            {
                                ShapeManager.Instance.HideManipulationIcons();
                                if (DimensionsManager.Instance.IsDimensionsEnabled)
                                {
                                    DimensionsManager.Instance.InitDisplacementUI();
									
									switch (DimensionsManager.Instance.DragStepMoveType)
									{
										case MoveDirectionType.Left:
										case MoveDirectionType.Right:
											DimensionsManager.Instance.InSceneUIDictionary[InSceneUIType.DisplacementX].gameObject.SetActive(true);
											break;
										case MoveDirectionType.Up:
										case MoveDirectionType.Down:
											DimensionsManager.Instance.InSceneUIDictionary[InSceneUIType.DisplacementY].gameObject.SetActive(true);
											break;
									}
                                }
                            }
                        }
                        else
                        {
                            ShapeManager.Instance.MoveShape(current, previous, DragMoveType.FreeMove);

                            if (design != null && DesignInfo.IsShaperEditor(design.designType))
                            {
                                ShapeManager.Instance.HideManipulationIcons();

                                if (DimensionsManager.Instance.IsDimensionsEnabled)
                                {
                                    DimensionsManager.Instance.InitDisplacementUI();
                                    DimensionsManager.Instance.InSceneUIDictionary[InSceneUIType.DisplacementX].gameObject.SetActive(true);
                                    DimensionsManager.Instance.InSceneUIDictionary[InSceneUIType.DisplacementY].gameObject.SetActive(true);
                                }
                            }
                        }
                    }
                }
                else if (ShapeManager.Instance.currentShapeAction == ShapeManager.ShapeActionType.Scale)
                {
                    // Voxel designs scale through the terrain modifier and skip the step and label
                    // logic.
                    if (design != null && design.designType == EnuDesignType.Voxel)
                    {
                        Singleton<World>.Instance.modifyTerrain.ScaleShape(current, previous);
                    }
                    else
                    {
                        // Step scaling uses the same running total, but sets an absolute size:
                        // cached size plus whole steps times step length. An origin of 2 with step
                        // 0.5 and 3 steps gives 3.5.
                        if (DimensionsManager.Instance.DragStepMoveType > MoveDirectionType.None)
                        {
                            Vector3 raw = current - previous;
                            GameObject groupKing = ShapeManager.Instance.GetGroupKing("");

                            float similarity = 0f;

                            Vector3 dir = Vector3.zero;

                            Vector3 localScaleMultiplier = Vector3.one;

                            if ((groupKing.transform.localScale.x < 0 || groupKing.transform.localScale.y < 0 || groupKing.transform.localScale.z < 0) && ShapeManager.Instance.IsGlobalPosition == false)
                            {
                                localScaleMultiplier = new Vector3(groupKing.transform.localScale.x > 0 ? localScaleMultiplier.x : -localScaleMultiplier.x
                                    , groupKing.transform.localScale.y > 0 ? localScaleMultiplier.y : -localScaleMultiplier.y
                                    , groupKing.transform.localScale.z > 0 ? localScaleMultiplier.z : -localScaleMultiplier.z);
                            }
                            switch (DimensionsManager.Instance.DragStepMoveType)
                            {
                                case MoveDirectionType.Up:
                                    dir = ShapeManager.Instance.IsGlobalPosition ? Vector3.Scale(ShapeManager.Instance.selectionControlsUpNormalised, localScaleMultiplier) : groupKing.transform.localToWorldMatrix.MultiplyVector(Vector3.Scale(ShapeManager.Instance.selectionControlsUpNormalised, localScaleMultiplier));
                                    break;
                                case MoveDirectionType.Down:
                                    dir = ShapeManager.Instance.IsGlobalPosition ? -Vector3.Scale(ShapeManager.Instance.selectionControlsUpNormalised, localScaleMultiplier) : -groupKing.transform.localToWorldMatrix.MultiplyVector(Vector3.Scale(ShapeManager.Instance.selectionControlsUpNormalised, localScaleMultiplier));
                                    break;
                                case MoveDirectionType.Left:
                                    dir = ShapeManager.Instance.IsGlobalPosition ? -Vector3.Scale(ShapeManager.Instance.selectionControlsRightNormalised, localScaleMultiplier) : -groupKing.transform.localToWorldMatrix.MultiplyVector(Vector3.Scale(ShapeManager.Instance.selectionControlsRightNormalised, localScaleMultiplier));
                                    break;
                                case MoveDirectionType.Right:
                                    dir = ShapeManager.Instance.IsGlobalPosition ? Vector3.Scale(ShapeManager.Instance.selectionControlsRightNormalised, localScaleMultiplier) : groupKing.transform.localToWorldMatrix.MultiplyVector(Vector3.Scale(ShapeManager.Instance.selectionControlsRightNormalised, localScaleMultiplier));
                                    break;
                            }

                            similarity = Vector3.Dot(raw.normalized, dir);

                            ScaleArrowUI resizeDisplacement = DimensionsManager.Instance.InSceneUIDictionary[InSceneUIType.ScaleArrow] as ScaleArrowUI;

                            float rawUpValue = DimensionsManager.Instance.StepMoveDragAccumulator + (similarity * raw.magnitude);
                            float upValue = (int)(rawUpValue / resizeDisplacement.CurrentStepLength);
                            float prevValue = (int)(DimensionsManager.Instance.StepMoveDragAccumulator / resizeDisplacement.CurrentStepLength);

                            if (upValue != prevValue)
                            {
                                ShapeManager.Instance.ScaleShapeByEdge((upValue * resizeDisplacement.CurrentStepLength) + ShapeManager.Instance.CachedOriginScaleValue, DimensionsManager.Instance.DragStepMoveType);
                                resizeDisplacement.HideOtherArrows(DimensionsManager.Instance.DragStepMoveType);
                            }

                            DimensionsManager.Instance.StepMoveDragAccumulator = rawUpValue;
                        }
                        else
                        {

                            ShapeManager.Instance.ScaleShape(current, previous, -1f, "", false);
                        }

                        // In shaper editors, scaling hides the gizmo icons and shows the width and
                        // height labels when dimensions are enabled.
                        if (ShapeManager.Instance.currentShapeAction == ShapeManager.ShapeActionType.Scale && design != null && DesignInfo.IsShaperEditor(design.designType))
                        {
                            ShapeManager.Instance.HideManipulationIcons();

                            if (DimensionsManager.Instance.IsDimensionsEnabled)
                            {
                                DimensionsManager.Instance.InitDimensionUI();
                                DimensionsManager.Instance.InSceneUIDictionary[InSceneUIType.Width].gameObject.SetActive(true);
                                DimensionsManager.Instance.InSceneUIDictionary[InSceneUIType.Height].gameObject.SetActive(true);
                            }
                        }
                    }
                }
                else if (ShapeManager.Instance.currentShapeAction == ShapeManager.ShapeActionType.Rotate)
                {
                    // Voxel designs turn about the controls' forward axis through the terrain
                    // modifier; other designs rotate through ShapeManager.
                    if (design != null && design.designType == EnuDesignType.Voxel)
                    {
                        Singleton<World>.Instance.modifyTerrain.RotateShape(current, previous, ShapeManager.Instance.selectionControlsForwardNormalised);
                    }
                    else
                    {
                        ShapeManager.Instance.RotateShape(current, previous);
                    }
                    
                    if (ShapeManager.Instance.currentShapeAction == ShapeManager.ShapeActionType.Rotate && design != null && DesignInfo.IsShaperEditor(design.designType))
                    {
                        ShapeManager.Instance.HideManipulationIcons();
                        if (DimensionsManager.Instance.IsDimensionsEnabled)
                        {
                            DimensionsManager.Instance.InSceneUIDictionary[InSceneUIType.Rotate].gameObject.SetActive(true);
                        }
                        PrecisionToolUIManager.Instance.UpdateUI(PrecisionUIType.Rotation);

                        // A flat rotation deselects every rotation handle axis while the handles
                        // are shown.
                        if (ShapeManager.Instance.IsRotationHandlesOn)
                        {
                            ShapeManager.Instance.CachedRotationHandler.SetAllAxis(false);
                        }
                    }
                    
                }
                else if (ShapeManager.Instance.currentShapeAction == ShapeManager.ShapeActionType.BendCenter)
                {
                    ShapeManager.Instance.AdjustBendCenter(current, previous);
                }
                else if (ShapeManager.Instance.currentShapeAction == ShapeManager.ShapeActionType.Shear)
                {
                    ShapeManager.Instance.ShearShape(current, previous);
                }
                else if (ShapeManager.Instance.currentShapeAction == ShapeManager.ShapeActionType.Extrude)
                {
                    if (design != null && design.designType == EnuDesignType.Voxel)
                    {
                        Singleton<World>.Instance.modifyTerrain.ExtrudeShape(current, previous);
                    }
                    else
                    {
                        ShapeManager.Instance.ExtrudeShape(current, previous);
                    }
                }
                else if (ShapeManager.Instance.currentShapeAction == ShapeManager.ShapeActionType.Raise)
                {
                    if (design != null && design.designType == EnuDesignType.Voxel)
                    {
                        Singleton<World>.Instance.modifyTerrain.RaiseShape(current, previous);
                    }
                    else
                    {
                        ShapeManager.Instance.RaiseShape(current, previous);
                    }
                }
                else if (ShapeManager.Instance.currentShapeAction == ShapeManager.ShapeActionType.Rotate3D)
                {
                    if (design != null && design.designType == EnuDesignType.Voxel)
                    {
                        Singleton<World>.Instance.modifyTerrain.RotateShape(current, previous, ShapeManager.Instance.selectionControlsForwardNormalised);
                    }
                    else
                    {
                        ShapeManager.Instance.RotateShape3D(current, previous, Vector3.one, true);
                        PrecisionToolUIManager.Instance.UpdateUI(PrecisionUIType.Rotation);
                    }
                }
                else if (ShapeManager.Instance.currentShapeAction == ShapeManager.ShapeActionType.Rotate3Dx)
                {
                    // Each axis ring rotates about its own axis and shows the running rotation
                    // delta in floating UI, coloured per axis.
                    ShapeManager.Instance.RotateShape3D(current, previous, Vector3.right);
                    PrecisionToolUIManager.Instance.UpdateUI(PrecisionUIType.Rotation);
                    PrecisionToolUIManager.Instance.InitFloatingUI(position, ShapeManager.Instance.CachedRotationDelta, Colours.Instance.warmRed);
                }
                else if (ShapeManager.Instance.currentShapeAction == ShapeManager.ShapeActionType.Rotate3Dy)
                {
                    ShapeManager.Instance.RotateShape3D(current, previous, Vector3.up);
                    PrecisionToolUIManager.Instance.UpdateUI(PrecisionUIType.Rotation);
                    PrecisionToolUIManager.Instance.InitFloatingUI(position, ShapeManager.Instance.CachedRotationDelta, Colours.Instance.lime);
                }
                else if (ShapeManager.Instance.currentShapeAction == ShapeManager.ShapeActionType.Rotate3Dz)
                {
                    ShapeManager.Instance.RotateShape3D(current, previous, Vector3.forward);
                    PrecisionToolUIManager.Instance.UpdateUI(PrecisionUIType.Rotation);
                    PrecisionToolUIManager.Instance.InitFloatingUI(position, ShapeManager.Instance.CachedRotationDelta, Colours.Instance.brightBlueGuides);
                }
                else if (ShapeManager.Instance.currentShapeAction == ShapeManager.ShapeActionType.Rotate3Dfree)
                {
                    ShapeManager.Instance.RotateShape3D(current, previous, Vector3.one);
                    PrecisionToolUIManager.Instance.UpdateUI(PrecisionUIType.Rotation);
                }
                else if (ShapeManager.Instance.currentShapeAction == ShapeManager.ShapeActionType.CameraOrbit)
                {
                    // Orbit uses the screen delta on whichever camera is active; a tutorial lock
                    // or a locked game camera blocks it.
                    if (PopupTutorials.Instance.ActiveTutorial != null && PopupTutorials.Instance.ActiveTutorial.lockCameraOrbit)
                    {
                        return;
                    }

                    if (GameMaker.Instance.activeGame == null || !GameMaker.Instance.activeGame.cameraLocked)
                    {
                        if (MeshImporter.Instance.CurrentObject != null)
                        {
                            MeshImporter.Instance.modelCamera.GetComponent<CameraOrbit>().DoOrbit(delta);
                        }
                        else if (ShapeCapture.Instance.rootPanel.activeSelf)
                        {
                            ShapeCapture.Instance.CurrentCamera.GetComponent<CameraOrbit>().DoOrbit(delta);
                        }
                        else
                        {
                            ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<CameraOrbit>().DoOrbit(delta);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Pans the view: the image editor gets the raw delta, and 3D views project both positions onto
    /// a camera-facing plane and pan by previous minus current. It needs the editor or an imported
    /// object, respects the tutorial pan lock, and ignores gestures with more than two touches.
    /// </summary>
    private void OnDragMF(Vector3 position, Vector3 previousPosition, int id)
    {
        if (ImageEditor.Instance != null)
        {
            ImageEditor.Instance.OnBackgroundDragged(null, position - previousPosition);
        }

        if (ShapeManager.Instance == null || (ShapeManager.Instance.isEditorEnabled == false && MeshImporter.Instance.CurrentObject == null))
        {
            return;
        }

        if (PopupTutorials.Instance.ActiveTutorial != null && PopupTutorials.Instance.ActiveTutorial.lockCameraPan)
        {
            return;
        }
        
        isDragMFStarted = true;

        Vector3 current = Vector3.zero;
            
        if (Input.touchCount <= 2)
        {
            if (isCurrentInputSimulated == false)
            {
                // Real gestures re-derive the pan flag from the visible views; simulated and
                // middle-button calls keep the value they came with.
                isMouse3DownOnCanvas = ReferenceManagerSplash.Instance.editorShapesCamera.enabled || MeshImporter.Instance.CurrentObject != null;
            }

            Vector3 previous = Vector3.zero;
            
            // get world position for the current mouse position
            Ray currentRay = ReferenceManagerSplash.Instance.editorShapesCamera.ScreenPointToRay(position);
            Ray previousRay = ReferenceManagerSplash.Instance.editorShapesCamera.ScreenPointToRay(previousPosition);

            // For the editor camera, the plane sits at the camera position plus forward times the
            // orbit distance; the importer and capture views offset from their orbit target
            // instead.
            Plane plane = new Plane(ReferenceManagerSplash.Instance.editorShapesCamera.transform.forward, ReferenceManagerSplash.Instance.editorShapesCamera.transform.position + ReferenceManagerSplash.Instance.editorShapesCamera.transform.forward * ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<CameraOrbit>().distance);


            if (MeshImporter.Instance.CurrentObject != null)
            {
                currentRay = MeshImporter.Instance.modelCamera.ScreenPointToRay(position);
                previousRay = MeshImporter.Instance.modelCamera.ScreenPointToRay(previousPosition);

                plane = new Plane(MeshImporter.Instance.modelCamera.transform.forward, MeshImporter.Instance.modelCamera.GetComponent<CameraOrbit>().target.position + MeshImporter.Instance.modelCamera.transform.forward * MeshImporter.Instance.modelCamera.GetComponent<CameraOrbit>().distance);
            }
            else if (ShapeCapture.Instance.rootPanel.activeSelf)
            {
                currentRay = ShapeCapture.Instance.CurrentCamera.ScreenPointToRay(position);
                previousRay = ShapeCapture.Instance.CurrentCamera.ScreenPointToRay(previousPosition);

                plane = new Plane(ShapeCapture.Instance.CurrentCamera.transform.forward, ShapeCapture.Instance.CurrentCamera.GetComponent<CameraOrbit>().target.position + ShapeCapture.Instance.CurrentCamera.transform.forward * ShapeCapture.Instance.CurrentCamera.GetComponent<CameraOrbit>().distance);
            }

            float currentDistance = 0.0f;
            float previousDistance = 0.0f;
            // If either ray misses, both points stay zero and the pan shift is zero.
            if (plane.Raycast(currentRay, out currentDistance) && plane.Raycast(previousRay, out previousDistance))
            {
                current = currentRay.GetPoint(currentDistance);
                previous = previousRay.GetPoint(previousDistance);
            }


            OnPanAround(previous - current);
        }

    }

    /// <summary>
    /// Zoom. The image editor takes the negated, scaled value and nothing else runs. Otherwise any
    /// non-zoom action is cleared, the shape camera zooms when a canvas press or the importer or
    /// capture view is active, and the voxel world is notified. Skateboard presses get ten times
    /// the value.
    /// </summary>
    private void OnPinch(float val)
    {
        if (ImageEditor.Instance != null)
        {
            ImageEditor.Instance.OnPinchOccurred(-val * zoomMultiplier);
            return;
        }

        if (PopupTutorials.Instance.ActiveTutorial != null && PopupTutorials.Instance.ActiveTutorial.lockCameraZoom)
        {
            return;
        }
        
        if (ShapeManager.Instance != null && ShapeManager.Instance.currentShapeAction != ShapeManager.ShapeActionType.CameraZoom)
        {
            ShapeManager.Instance.currentShapeAction = ShapeManager.ShapeActionType.None;
        }

        if ((isMouse1DownOnCanvas || MeshImporter.Instance.CurrentObject != null || ShapeCapture.Instance.rootPanel.activeInHierarchy))
        {
            if (ShapeManager.Instance != null)
            {
                ShapeManager.Instance.OnPinchOccurred(val, zoomMultiplier);
            }

            if (ShapeManager.Instance.GetDesign() != null && ShapeManager.Instance.GetDesign().designType == EnuDesignType.Voxel)
            {
                Singleton<World>.Instance.modifyTerrain.OnPinchOccurred();
            }

            // Marks the press as a multi-finger action, so its release does not select a shape.
            isMFAction = true;
        }
        else if (isMouse1DownOn3DView)
        {
            if (SkateboardTouchActions.Instance != null)
            {
                SkateboardTouchActions.Instance.OnPinchOccurred(val * 10.0f);
            }
        }
    }

    /// <summary>
    /// A two-finger twist orbits horizontally by -8 pixels per unit, so a value of 2 gives (-16,0).
    /// Non-orbit actions are cleared, and locked tutorial or game cameras do not move.
    /// </summary>
    private void OnRotate(float val)
    {
        if (PopupTutorials.Instance.ActiveTutorial != null && PopupTutorials.Instance.ActiveTutorial.lockCameraRotate)
        {
            return;
        }
        
        if (ShapeManager.Instance != null && ShapeManager.Instance.currentShapeAction != ShapeManager.ShapeActionType.CameraOrbit)
        {
            ShapeManager.Instance.currentShapeAction = ShapeManager.ShapeActionType.None;
        }

        Vector2 positionShift = new Vector2(-8f * val, 0f);

        if (GameMaker.Instance.activeGame == null || !GameMaker.Instance.activeGame.cameraLocked)
        {
            if (MeshImporter.Instance.CurrentObject != null)
            {
                MeshImporter.Instance.modelCamera.GetComponent<CameraOrbit>().DoOrbit(positionShift);
            }
            else if (ShapeCapture.Instance.rootPanel.activeSelf)
            {
                ShapeCapture.Instance.CurrentCamera.GetComponent<CameraOrbit>().DoOrbit(positionShift);
            }
            else
            {
                ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<CameraOrbit>().DoOrbit(positionShift);
            }
        }

        if ((isMouse1DownOnCanvas || MeshImporter.Instance.CurrentObject != null || ShapeCapture.Instance.rootPanel.activeInHierarchy) )
        {
            if (ShapeManager.Instance.GetDesign() != null && ShapeManager.Instance.GetDesign().designType == EnuDesignType.Voxel)
            {
                Singleton<World>.Instance.modifyTerrain.OnPinchOccurred();
            }

            // Twisting during a canvas press also blocks tap selection on release.
            isMFAction = true;
        }
    }

    
    
    /// <summary>
    /// Pans only while isMouse3DownOnCanvas is set, moving the active viewer's camera; the shape
    /// editor blocks editor-camera panning. It then updates outlines, marks the press as
    /// multi-finger, and flags the editor view as changed since the last save.
    /// </summary>
    private void OnPanAround(Vector3 positionShift)
    {
        if (isMouse3DownOnCanvas)
        {
            if (MeshImporter.Instance.CurrentObject != null)
            {
                MeshImporter.Instance.modelCamera.GetComponent<CameraOrbit>().DoPan(positionShift);
            }
            else if (ShapeCapture.Instance.rootPanel.activeSelf)
            {
                ShapeCapture.Instance.CurrentCamera.GetComponent<CameraOrbit>().DoPan(positionShift);
            }
            else
            {
                if (ShapeEditor.IsShapeEditorEnabled == false)
                {
                    ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<CameraOrbit>().DoPan(positionShift);
                }
                if (ShapeManager.Instance.GetDesign() != null && ShapeManager.Instance.GetDesign().designType == EnuDesignType.Voxel)
                {
                    Singleton<World>.Instance.modifyTerrain.OnPanAround();
                }
            }
            
            if (MeshImporter.Instance.CurrentObject == null)
            {
                // update outline
                ShapeManager.Instance.OnZoom();
            }

            isMFAction = true;
            if (MeshImporter.Instance.CurrentObject == null)
            {
                ShapeManager.Instance.viewRotatedSinceSave = true;
            }
        }
    }
}
