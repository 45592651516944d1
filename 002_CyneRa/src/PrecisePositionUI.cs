/*
 * Drives the precise position panel: three coordinate inputs, a move-step input, a global/local
 * mode toggle and a reset button. InitPrecisionUI wires the input events. Submitting or leaving a
 * coordinate field runs SetGlobalPosition, which strips unit text, checks range, converts inches
 * to mm, moves the shape through ShapeManager and redraws with UpdateUIDisplay. UpdateUIDisplay
 * reads the selection from ShapeManager, formats values in mm or inches with z negated, and places
 * an origin marker on the selection. _cachedGlobalPosition links the two, so a just-entered value
 * is shown as typed rather than recomputed.
 */
using UnityEngine;
using System.Linq;
using System.Text.RegularExpressions;
using System.Globalization;
using DataModel;
using SmartLocalization;

public class PrecisePositionUI : PrecisionToolUIBase
{
	[SerializeField] private UIInput _moveUnitInput;
	[SerializeField] private UIToggle _positionModeToggle;
	[SerializeField] private UIButton _resetButton;

	// Display the position user values are entering.
	// Do not update when value is close to the cached value.
	private float _diffThreshold = 0.01f;
	/// <summary>
	/// Last position the user entered, in mm with z in scene sign; UpdateUIDisplay shows it instead
	/// of the measured position when the two lie within _diffThreshold.
	/// </summary>
	private Vector3 _cachedGlobalPosition;

	public UIInput MoveUnitInput { get { return _moveUnitInput; } }

	// Center marker that indicate shape origin position.
	public GameObject originMarkerPrefab;
	private Vector3 _cachedDisplayValue;						// Value directly from ShapeManager

	private GameObject _shapeOriginMarker;
	private GameObject _platformOriginMaker;
	private bool _originMarkersInit = false;

	/// <summary>
	/// Filled lazily from DimensionsManager's in-scene UI table; holds the step length in mm and
	/// its allowed range.
	/// </summary>
	private StepMoveUI _cachedStepMoveUI;

	public override void InitPrecisionUI()
	{
		// EventDelegate.Set replaces the delegates already on each list, so a second
		// InitPrecisionUI does not stack handlers. Each coordinate handler sends all three fields,
		// so editing one axis resubmits the other two as displayed.
		EventDelegate.Set(_inputX.onSubmit, () => SetGlobalPosition(_inputX.value, _inputY.value, _inputZ.value));
		EventDelegate.Set(_inputY.onSubmit, () => SetGlobalPosition(_inputX.value, _inputY.value, _inputZ.value));
		EventDelegate.Set(_inputZ.onSubmit, () => SetGlobalPosition(_inputX.value, _inputY.value, _inputZ.value));
		EventDelegate.Set(_inputX.onSelect, () => SelectedInput(_inputX));
		EventDelegate.Set(_inputY.onSelect, () => SelectedInput(_inputY));
		EventDelegate.Set(_inputZ.onSelect, () => SelectedInput(_inputZ));
		// OnSelect will truncate the value of input, so we go ahead and do the submit logic also on OnDeselect
		EventDelegate.Set(_inputX.onDeselect, () => SetGlobalPosition(_inputX.value, _inputY.value, _inputZ.value));
		EventDelegate.Set(_inputY.onDeselect, () => SetGlobalPosition(_inputX.value, _inputY.value, _inputZ.value));
		EventDelegate.Set(_inputZ.onDeselect, () => SetGlobalPosition(_inputX.value, _inputY.value, _inputZ.value));

		EventDelegate.Set(_moveUnitInput.onSubmit, ReadMoveUnitInput);
		EventDelegate.Set(_moveUnitInput.onSelect, () => SelectedInput(_moveUnitInput));
		EventDelegate.Set(_moveUnitInput.onDeselect, ReadMoveUnitInput);

		EventDelegate.Set(_positionModeToggle.onChange, TogglePositionMode);
		EventDelegate.Set(_resetButton.onClick, OnResetButtonClickedListener);

		// Origin Markers
		_shapeOriginMarker = Instantiate(originMarkerPrefab);
		// The shape marker follows the selection in UpdateUIDisplay; the platform marker stays
		// fixed at the world origin, offset 0.1 toward negative z and turned 180 degrees about z.
		_platformOriginMaker = Instantiate(originMarkerPrefab, new Vector3(0, 0, -0.1f), Quaternion.Euler(0, 0, 180));


		UpdateUnitStepInputLabel();
		// Removing before adding leaves a single subscription even if InitPrecisionUI runs more
		// than once.
		DimensionsManager.Instance.OnImperialSystemStateChanged -= OnImperialSystemStateChangeListener;
		DimensionsManager.Instance.OnImperialSystemStateChanged += OnImperialSystemStateChangeListener;
	}

	private void SelectedInput(UIInput input)
	{
		// Keeps only the first number in the field so the user edits a plain value, e.g. 12.50
		// [sup]mm becomes 12.50 and -.5 with an inch mark becomes -.5; text with no digits becomes
		// empty.
		Regex re = new Regex(@"(-?(\d+(\.\d+)?)|(\.\d+))|(-?(\.\d+))");
		string strings = (re.Match(input.value)).Value;
		input.value = strings;
	}

	private void DeselectedInput(UIInput input)
	{
		input.label.supportEncoding = true;

	}

	private void ToggleOriginMarkers(bool on)
	{
		_platformOriginMaker.SetActive(on);
		_shapeOriginMarker.SetActive(on);
	}

	// ReadUIDisplay: read the global position data from ShapeManager, and format the readable mm values.
	// Update the UI display.
	public override void UpdateUIDisplay()
	{
		Vector3 shapeCenterPosition;
		var groupKing = ShapeManager.Instance.GetGroupKing();
		var bounds = ShapeManager.Instance.currentSelectionBounds;
		var selectedObjOrientation = ShapeManager.Instance.currentSelectionRotation;

		if (groupKing)
		{
			shapeCenterPosition = groupKing.transform.position;
			// In local mode the value is the pivot at the center of the bounds' front z face,
			// rotated by the selection rotation and offset by the king's position, then passed
			// through the king's world-to-local matrix with MultiplyVector.
			if (!ShapeManager.Instance.IsGlobalPosition)
			{
				Vector3 relativeRotationPivotPosition;
				relativeRotationPivotPosition = selectedObjOrientation * new Vector3(bounds.center.x, bounds.center.y, bounds.center.z + bounds.extents.z) + groupKing.transform.position;
				shapeCenterPosition = groupKing.transform.worldToLocalMatrix.MultiplyVector(relativeRotationPivotPosition);
			}

			// Within 0.01 of the last entered value, the entered value is shown, so small
			// adjustments made by the move do not change what the user typed; otherwise the
			// measured position becomes the display value.
			if (Vector3.Distance(shapeCenterPosition, _cachedGlobalPosition) <= _diffThreshold)
			{
				_cachedDisplayValue = _cachedGlobalPosition;
				Vector3 temp = _cachedDisplayValue;
				if (DimensionsManager.Instance.UsingImperialSystem)
				{
					// 0.03937008 turns mm into inches, e.g. 25.4 mm shows as 1; z is then negated
					// for display, and fields being edited are left untouched.
					temp *= 0.03937008f;
				}

				temp.z = -temp.z;

				if (!_inputX.isSelected)
				{
					_inputX.value = temp.x.ToString(DimensionsManager.Instance.UsingImperialSystem ? DimensionsManager.Instance.ISDecimalType : DimensionsManager.Instance.MetricDecimalType) + (DimensionsManager.Instance.UsingImperialSystem ? " \"" : " [sup]mm");
				}

				if (!_inputY.isSelected)
				{
					_inputY.value = temp.y.ToString(DimensionsManager.Instance.UsingImperialSystem ? DimensionsManager.Instance.ISDecimalType : DimensionsManager.Instance.MetricDecimalType) + (DimensionsManager.Instance.UsingImperialSystem ? " \"" : " [sup]mm");
				}

				if (!_inputZ.isSelected)
				{
					_inputZ.value = temp.z.ToString(DimensionsManager.Instance.UsingImperialSystem ? DimensionsManager.Instance.ISDecimalType : DimensionsManager.Instance.MetricDecimalType) + (DimensionsManager.Instance.UsingImperialSystem ? " \"" : " [sup]mm");
				}
			}
			else
			{
				_cachedDisplayValue = shapeCenterPosition;
				// Convert to user selected measurement mode.
				Vector3 cachedDisplayValue = _cachedDisplayValue;
				if (DimensionsManager.Instance.UsingImperialSystem)
				{
					cachedDisplayValue *= 0.03937008f;
				}

				cachedDisplayValue.z = -cachedDisplayValue.z;

				if (!_inputX.isSelected)
				{
					_inputX.value = cachedDisplayValue.x.ToString(DimensionsManager.Instance.UsingImperialSystem ? DimensionsManager.Instance.ISDecimalType : DimensionsManager.Instance.MetricDecimalType) + (DimensionsManager.Instance.UsingImperialSystem ? " \"" : " [sup]mm");
				}

				if (!_inputY.isSelected)
				{
					_inputY.value = cachedDisplayValue.y.ToString(DimensionsManager.Instance.UsingImperialSystem ? DimensionsManager.Instance.ISDecimalType : DimensionsManager.Instance.MetricDecimalType) + (DimensionsManager.Instance.UsingImperialSystem ? " \"" : " [sup]mm");
				}

				if (!_inputZ.isSelected)
				{
					_inputZ.value = cachedDisplayValue.z.ToString(DimensionsManager.Instance.UsingImperialSystem ? DimensionsManager.Instance.ISDecimalType : DimensionsManager.Instance.MetricDecimalType) + (DimensionsManager.Instance.UsingImperialSystem ? " \"" : " [sup]mm");
				}
			}

			//update location of origin marker
			Vector3 relativeMarkerOffset;
			// The marker sits at the same front-face pivot used for local mode, in world space,
			// and takes the selection's rotation.
			relativeMarkerOffset = selectedObjOrientation * new Vector3(bounds.center.x, bounds.center.y, bounds.center.z + bounds.extents.z) + groupKing.transform.position;
			_shapeOriginMarker.transform.position = relativeMarkerOffset;
			_shapeOriginMarker.transform.rotation = selectedObjOrientation;
		}
		else
		{
			// With no group king there is nothing to position, so the fields show a dash and an
			// open precise move panel is closed.
			_inputX.value = "-";
			_inputY.value = "-";
			_inputZ.value = "-";
			if (ShapeManager.Instance.IsPreciseMoveUIOn)
			{
				PrecisionToolUIManager.Instance.TogglePrecisionToolMoveUI();
			}
		}
	}

	private void SetGlobalPosition(string valueX, string valueY, string valueZ)
	{
		// all string manipulation in here to strip away formatting

		// change the , to . for european formats
		valueX = valueX.Replace(",", ".");
		valueY = valueY.Replace(",", ".");
		valueZ = valueZ.Replace(",", ".");

		// remove the superscript label the value is bound to if it is here
		valueX = valueX.Replace("\n", "");
		valueY = valueY.Replace("\n", "");
		valueZ = valueZ.Replace("\n", "");

		// parse the value from the inputs
		Regex re = new Regex(@"(-?(\d+(\.\d+)?)|(\.\d+))|(-?(\.\d+))");
		// Takes the first number in each string; an empty match then fails TryParse below.
		valueX = (re.Match(valueX)).Value;
		valueY = (re.Match(valueY)).Value;
		valueZ = (re.Match(valueZ)).Value;

		Vector3 targetPosition = new Vector3();
		// Parsing uses the invariant culture after commas became dots, so 1,5 reads as 1.5; if any
		// axis fails, the range popup shows and nothing moves.
		if (float.TryParse(valueX, NumberStyles.Float, CultureInfo.InvariantCulture, out targetPosition.x) && float.TryParse(valueY, NumberStyles.Float, CultureInfo.InvariantCulture, out targetPosition.y) && float.TryParse(valueZ, NumberStyles.Float, CultureInfo.InvariantCulture, out targetPosition.z))
		{
			// The 250 limit applies to the numbers as typed, before the inch-to-mm conversion
			// below.
			if (Mathf.Abs(targetPosition.x) > 250f || Mathf.Abs(targetPosition.y) > 250f || Mathf.Abs(targetPosition.z) > 250f)
			{
				// Prompt out of range popup.
				string title = LanguageManager.Instance.GetTextValue("CheckpointPasswordHeaderMismatch");
				string body = LanguageManager.Instance.GetTextValue("PrecisionInputErrorRange250");
				PopupManager.Instance.ShowInfoPopup(title, body, "OK", null, "", PopupType.message);
				if (UIInput.current != null)
				{
					// Only encoding is restored here; unlike the success path, the field is not
					// deselected.
					UIInput.current.label.supportEncoding = true;

				}
				return;
			}
		}
		else
		{
			// Prompt out of range popup.
			string title = LanguageManager.Instance.GetTextValue("CheckpointPasswordHeaderMismatch");
			string body = LanguageManager.Instance.GetTextValue("PrecisionInputErrorRange250");
			PopupManager.Instance.ShowInfoPopup(title, body, "OK", null, "", PopupType.message);
			if (UIInput.current != null)
			{
				UIInput.current.label.supportEncoding = true;

			}
			return;
		}

		_cachedGlobalPosition = targetPosition;

		// Displayed z is the negated scene z, so the sign is flipped back before moving; in inches
		// each axis is then scaled by 25.4, e.g. 2 becomes 50.8 mm.
		_cachedGlobalPosition.z = -_cachedGlobalPosition.z;

		// Convert to mm
		if (DimensionsManager.Instance.UsingImperialSystem)
		{
			_cachedGlobalPosition.x *= 25.4f;
			_cachedGlobalPosition.y *= 25.4f;
			_cachedGlobalPosition.z *= 25.4f;
		}

		Vector3 returnValue = ShapeManager.Instance.MoveShapeToPosition(_cachedGlobalPosition);
		// A nonzero result from ShapeManager replaces the cache with the position it reports,
		// while a zero vector keeps the entered value; UpdateUIDisplay then compares against this
		// cache.
		if (returnValue != Vector3.zero) _cachedGlobalPosition = returnValue;
		UpdateUIDisplay();


		// De-select the text input field.
		if (UIInput.current != null)
		{
			UIInput.current.label.supportEncoding = true;
			UIInput.current.isSelected = false;
		}


		// If in match replay, record the action
		if (DesignManager.Instance.designLoadReason == DesignManager.DesignLoadReason.matchReplay)
		{
			ReplayManager.Instance.ActionMade();
		}
	}

	/// <summary>
	/// Read user input for move unit and set the current step move distance. 
	/// If user input is out of range (0 ~ 100), a popup will prompt to inform
	/// the users. 
	/// </summary>
	private void ReadMoveUnitInput()
	{
		if (_cachedStepMoveUI == null)
		{
			_cachedStepMoveUI = DimensionsManager.Instance.InSceneUIDictionary[InSceneUIType.Move] as StepMoveUI;
		}

		var num = -1f;
		Regex re = new Regex(@"(-?(\d+(\.\d+)?)|(\.\d+))|(-?(\.\d+))");
		var strings = (re.Match(_moveUnitInput.value)).Value;

		// The allowed range comes from the step UI and is compared with the number as typed,
		// before any inch conversion; on failure the popup shows and the field keeps its text.
		if (!float.TryParse(strings, out num) || num < _cachedStepMoveUI.minMaxrange.x ||
		    num > _cachedStepMoveUI.minMaxrange.y)
		{
			// Show popup tip to users to tell them move unit can only be set 0~100 (inch/mm)
			var title = LanguageManager.Instance.GetTextValue("CheckpointPasswordHeaderMismatch");
			var body = LanguageManager.Instance.GetTextValue("PrecisionInputErrorRange0to100");
			PopupManager.Instance.ShowInfoPopup(title, body, "OK", null, "", PopupType.message);
		}
		else
		{
			// Cache UI displayed value is in imperial system, convert num to [mm] to meet requirements
			// in ShapeManger.Instance.CurrentStepMoveLength
			_cachedStepMoveUI.CurrentStepLength =
				DimensionsManager.Instance.UsingImperialSystem ? num * 25.4f : num;
			// Only a valid value deselects the field and rewrites it with its unit.
			_moveUnitInput.isSelected = false;
			_moveUnitInput.label.supportEncoding = true;
			UpdateUnitStepInputLabel();
		}
	}

	/// <summary>
	/// Use current step move length in mm, convert it as mm or inch (determined by imperial system)
	/// and display in move unit input label.
	/// </summary>
	private void UpdateUnitStepInputLabel(float readValue = 1f)
	{
		// Uses the readValue argument, 1 by default, when no step UI is registered yet; a found
		// one fills the cache for later calls.
		if (_cachedStepMoveUI != null)
		{
			readValue = _cachedStepMoveUI.CurrentStepLength;
		}
		else if (DimensionsManager.Instance.InSceneUIDictionary != null && 
			DimensionsManager.Instance.InSceneUIDictionary.ContainsKey(InSceneUIType.Move) &&
		         DimensionsManager.Instance.InSceneUIDictionary[InSceneUIType.Move] != null)
		{
			// Fill cache.
			_cachedStepMoveUI = DimensionsManager.Instance.InSceneUIDictionary[InSceneUIType.Move] as StepMoveUI;
			readValue = _cachedStepMoveUI.CurrentStepLength;
		}

		// The step length is stored in mm, so 10 mm shows as 0.3937008 inches before ISDecimalType
		// formatting, or as 10 with the metric format.
		_moveUnitInput.value = DimensionsManager.Instance.UsingImperialSystem
			? (readValue * 0.03937008f).ToString(DimensionsManager.Instance.ISDecimalType) + " \""
			: readValue.ToString(DimensionsManager.Instance.MetricDecimalType) + " [sup]mm";
	}

	private void OnImperialSystemStateChangeListener(bool to)
	{
		// Only the step label is redrawn here; the coordinate fields change on the next
		// UpdateUIDisplay call.
		UpdateUnitStepInputLabel();
	}

	private void TogglePositionMode()
	{
		ShapeManager.Instance.SetPositionMode(_positionModeToggle.value);
	}

	public override void OnPreciseToolUIStateChanged()
	{
		// Markers show only while the panel root is active; hiding the panel also resets
		// ShapeManager's position mode and unchecks the toggle.
		ToggleOriginMarkers(anchorRoot.activeSelf);
		if (!anchorRoot.activeSelf)
		{
			ShapeManager.Instance.ResetPositionMode();
			// Reset PositionMode
			_positionModeToggle.value = false;
		}
	}

	private void OnResetButtonClickedListener()
	{
		// Submits 0 on every axis through the normal path, so the reset is range-checked, moved,
		// redrawn and recorded in replay like typed input.
		_inputX.value = "0";
		_inputY.value = "0";
		_inputZ.value = "0";

		SetGlobalPosition(_inputX.value, _inputY.value, _inputZ.value);
	}
}
