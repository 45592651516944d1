/*
 * Runs snap mode for the selected shape: a snapping panel, an indicator object placed on the
 * shape, and the move that puts the shape onto a target surface. InitSnappingToolController wires
 * the UI once. TriggerSnappingAction starts a session. SetSnappingIndicatorTransform and
 * SnapShapeToPosition are fed a surface hit by the caller. SnapShapeToPosition ends the session
 * through ForceDisableSnapping. IsRunning and the indicator are shared between these steps, and
 * the indicator also sets the anchor transform that ShapeManager snaps with. The snap distance is
 * entered in a text field and shown with metric or imperial units.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using DarkTonic.MasterAudio;
using DataModel;
using SmartLocalization;
using UnityEngine;
using UnityEngine.EventSystems;

public enum SnappingMode { MoveOnly, MoveAndRotate }
public class SnappingToolController : MonoBehaviour
{
    public GameObject infoLabelSnapPointBottom;
    public GameObject infoLabelSnapPointChoose;
    [SerializeField] GameObject _panelRoot;
    [SerializeField] UIToggle _modeToggle;
    [SerializeField] public UIToggle snapPointToggle;
    [SerializeField] UIInput _snappingDistInput;
    int _snappingDirectionMultiplier = -1; //direction is negative for Z towards outside - obsolete, currently -Z is set to same direction as surface normal in selected mode
    /// <summary>
    /// Accepted snap distance range: x is the minimum (0) and y the maximum (10), both inclusive.
    /// </summary>
    Vector2 _minMaxRange = new Vector2(0f, 10f);
    [SerializeField] Material _transparentMat;
    [SerializeField] UIButton _cancelSnapBtn;

    /// <summary>
    /// Makes the listener wiring in InitSnappingToolController run only once, however often the
    /// method is called.
    /// </summary>
    bool _hasInit;

    /// <summary>
    /// Is is that shape is currently being moved?
    /// </summary>
    public bool IsRunning { get; private set; }
    /// <summary>
    /// Translate only or rotate and translate?
    /// </summary>
    public SnappingMode CurrentMode { get; set; }
    public bool IsAttaching { get; private set; }

    /// <summary>
    /// Final snapping distance - value entered in UI field
    /// </summary>
    float _snapDist;

    /// <summary>
    /// The indicator instance. It is null when none exists, created by
    /// CreateSnappingIndicatorDisplay and destroyed by ResetIndicator.
    /// </summary>
    SnapIndicator _snappingIndicator;

    /// <summary>
    /// Group king of the current selection while a session runs; cleared when the indicator is
    /// hidden.
    /// </summary>
    GameObject _cachedSelectedShape;
    List<Material> _cachedMatList = new List<Material>();

    /// <summary>
    /// Whether the palette buttons were visible before snap mode hid them, so they can be restored
    /// to that state.
    /// </summary>
    bool _cachedPaletteButtonState;

    MeshRenderer _shapeBaseMeshRenderer;

    /// <summary>
    /// The mode is set again each time the object is enabled, so it starts as MoveAndRotate.
    /// </summary>
    void OnEnable()
    {
        UpdateSnappingMode();
    }

    public void InitSnappingToolController()
    {
        if (!_hasInit)
        {
            IsRunning = false;

            _hasInit = true;
            EventDelegate.Set(snapPointToggle.onChange, UpdateSnapPoint);
            EventDelegate.Set(_snappingDistInput.onSubmit, ReadSnapDistInput);
            EventDelegate.Set(_snappingDistInput.onSelect, SelectedSnapDistInput);
            EventDelegate.Set(_snappingDistInput.onDeselect, ReadSnapDistInput);

            // The cancel button runs the global back-button handler.
            EventDelegate.Set(_cancelSnapBtn.onClick, LoginManager.Instance.OnBackButtonClicked);

            // Removing before adding keeps exactly one subscription even if this block ever ran
            // again.
            DimensionsManager.Instance.OnImperialSystemStateChanged -= OnImperialSystemStateChangeListener;
            DimensionsManager.Instance.OnImperialSystemStateChanged += OnImperialSystemStateChangeListener;

            // The toggle starts off with notification enabled, so UpdateSnapPoint runs and shows
            // the bottom info label.
            snapPointToggle.Set(false, true);
        }

        UpdateSnappingMode();
        UpdateSnapDistInputLabel();
    }

    void UpdateSnappingMode()
    {
        CurrentMode = SnappingMode.MoveAndRotate;
    }

    /// <summary>
    /// With the toggle on, the indicator animates and the "choose a point" label shows. With it
    /// off, the indicator is rebuilt at its default pose on the shape and its animation is stopped.
    /// </summary>
    public void UpdateSnapPoint()
    {
        Debug.Log("UpdateSnapPoint " + snapPointToggle.value);
        if (snapPointToggle.value)
        {
            if (_snappingIndicator != null)
            {
                _snappingIndicator.EnableTweeners();
            }
            infoLabelSnapPointBottom.SetActive(false);
            infoLabelSnapPointChoose.SetActive(true);
        }
        else
        {
            if (_snappingIndicator != null)
            {
                ResetIndicator();
                CreateSnappingIndicatorDisplay();
            }
            if (_snappingIndicator != null)
            {
                _snappingIndicator.DisableTweeners();
            }
            infoLabelSnapPointBottom.SetActive(true);
            infoLabelSnapPointChoose.SetActive(false);
        }
    }

    // triggers during OnMouseDown action for selected shape
    public void TriggerSnappingAction()
    {
        // ShowSnappingIndicator sets IsRunning on the first trigger, so the shields and the magnet
        // loop start on that same press.
        ShowSnappingIndicator();
        if (IsRunning)
        {
            SetSnappingUIMode(IsRunning);
        }
    }

    public void ForceDisableSnapping()
    {
        HideSnappingIndicator();
        SetSnappingUIMode(false);
    }

    /// <summary>
    /// Switches shape-manager panel shields and selected-shape mode together with the looping
    /// magnet sound.
    /// </summary>
    void SetSnappingUIMode(bool to)
    {
        ShapeManager.Instance.ShowOrHidePanelShields(to);
        ShapeManager.Instance.SetSelectedShapeMode(to);

        if (to)
        {
            MasterAudio.PlaySoundAndForget("MagnetLoop");
        }
        else
        {
            MasterAudio.StopAllOfSound("MagnetLoop");
        }
    }

    /// <summary>
    /// Runs only when no session is active, so repeated triggers do not rebuild the side UI or the
    /// indicator.
    /// </summary>
    void ShowSnappingIndicator()
    {
        if (IsRunning == false)
        {
            IsRunning = true;
            SetSideUI(true);
            CreateSnappingIndicatorDisplay();
            SetBaseToTransparent(true);

            DesignInfo design = ShapeManager.Instance.GetDesign();

            if (design != null)
            {
                // For hero part designs (types 100 and up), the base collider is enabled only while
                // snapping so the base can be a snap target.
                if ((int)design.designType >= 100)
                {
                    MeshCollider baseCollider = ReferenceManagerSplash.Instance.editorHero.baseModelTransform.GetComponent<MeshCollider>();
                    if (baseCollider != null)
                    {
                        baseCollider.enabled = true;
                    }

                }
            }
        }
    }

    /// <summary>
    /// Mirrors ShowSnappingIndicator and runs only while a session is active. It destroys the
    /// indicator, restores the side UI, and disables the base collider for hero-part designs again.
    /// </summary>
    void HideSnappingIndicator()
    {
        if (IsRunning == true)
        {
            SetBaseToTransparent(false);
            ResetIndicator();
            SetSideUI(false);
            _cachedSelectedShape = null;
            IsRunning = false;

            DesignInfo design = ShapeManager.Instance.GetDesign();

            if (design != null)
            {
                if ((int)design.designType >= 100)
                {
                    MeshCollider baseCollider = ReferenceManagerSplash.Instance.editorHero.baseModelTransform.GetComponent<MeshCollider>();
                    if (baseCollider != null)
                    {
                        baseCollider.enabled = false;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Takes the first number in the field, so unit text is ignored, e.g. "2.5 mm" gives 2.5. Text
    /// with no number gives an empty match and fails TryParse. Values outside 0–10, such as -1,
    /// show an error popup and keep the previous distance.
    /// </summary>
    void ReadSnapDistInput()
    {
        var regexMetricOrImperial = new Regex("(-?(\\d+(\\.\\d+)?)|(\\.\\d+))|(-?(\\.\\d+))");
        Match match = regexMetricOrImperial.Match(_snappingDistInput.value);
        bool conversionSuccessful = float.TryParse(match.Value, out float distance2);

        if (!conversionSuccessful || distance2 < _minMaxRange.x || distance2 > _minMaxRange.y)
        {
            string title = LanguageManager.Instance.GetTextValue("CheckpointPasswordHeaderMismatch");
            string msg = LanguageManager.Instance.GetTextValue("SnapInputRangeError");
            PopupManager.Instance.ShowInfoPopup(title, msg, "OK");
            return;
        }

        _snapDist = distance2;
        _snappingDistInput.isSelected = false;
        _snappingDistInput.label.supportEncoding = true;
    }

    /// <summary>
    /// Shows the stored distance with the unit system's decimal format, followed by an inch mark or
    /// an "mm" written with NGUI's [sup] tag.
    /// </summary>
    void UpdateSnapDistInputLabel()
    {
        var isImperial = DimensionsManager.Instance.UsingImperialSystem;
        _snappingDistInput.value = _snapDist.ToString(isImperial ? DimensionsManager.Instance.ISDecimalType : DimensionsManager.Instance.MetricDecimalType) + (isImperial ? " \"" : " [sup]mm");
    }

    /// <summary>
    /// Called when the field gains focus. It keeps only the first unsigned number, e.g. "2.50
    /// [sup]mm" becomes "2.50", so the user edits the bare value.
    /// </summary>
    void SelectedSnapDistInput()
    {
        var regexMetricOrImperial = new Regex("(\\d+(\\.\\d+)?)|(\\.\\d+)");
        Match match = regexMetricOrImperial.Match(_snappingDistInput.value);
        _snappingDistInput.value = match.Value;
    }

    void OnImperialSystemStateChangeListener(bool to)
    {
        UpdateSnapDistInputLabel();
    }

    /// <summary>
    /// While snapping, the tab buttons and the palette are hidden and the snapping panel is shown.
    /// The palette's earlier visibility is saved at that point and restored on exit.
    /// </summary>
    void SetSideUI(bool to)
    {
        if (ReferenceManagerStart.Instance)
        {
            ReferenceManagerStart.Instance.tabButtonParent.SetActive(!to);
            DesignManager.Instance.HideColourPicker();
        }

        if (to)
        {
            _panelRoot.SetActive(true);
            _cachedPaletteButtonState = ReferenceManagerStart.Instance.paletteButtons[0].transform.parent.gameObject.activeSelf;
            ReferenceManagerStart.Instance.paletteButtons[0].transform.parent.gameObject.SetActive(!to);
        }
        else
        {
            _panelRoot.SetActive(false);
            ReferenceManagerStart.Instance.paletteButtons[0].transform.parent.gameObject.SetActive(_cachedPaletteButtonState);
        }
    }

    void ResetIndicator()
    {
        if (_snappingIndicator != null)
        {
            Destroy(_snappingIndicator.gameObject);
            _snappingIndicator = null;
        }
    }

    /// <summary>
    /// Needs at least one selected shape. The indicator is created only once per session and scaled
    /// from the shape's scale at the current time, e.g. shape scale (2,2,2) gives (0.1,0.1,0.1).
    /// Later calls only reset its pose.
    /// </summary>
    void CreateSnappingIndicatorDisplay()
    {
        //create original indicator prefab on first creation
        if (ShapeManager.Instance.selectedShapes.Count > 0)
        {
            _cachedSelectedShape = ShapeManager.Instance.GetGroupKing("");
            ViewShape viewShape = _cachedSelectedShape.GetComponent<ViewShape>();

            if (viewShape)
            {
                if (_snappingIndicator == null)
                {
                    var go = ShapeManager.Instance.CreateShapeUIPrefab(Resources.Load("SnappingIndicator") as GameObject, "SnappingIndicator");
                    go.layer = LayerMask.NameToLayer("Shapes");
                    _snappingIndicator = go.GetComponent<SnapIndicator>();

                    //set dynamic scale of the indicator - depending on shape's current scale
                    Vector3 shapeScale = viewShape.dataModelShape.GetScale(ShapeManager.Instance.CurrentTime);
                    _snappingIndicator.transform.localScale = 0.05f * shapeScale;
                }

                SetDefaultIndicator(viewShape);
            }
        }
    }

    /// <summary>
    /// Turns the indicator 180° about the shape's local Y axis. Mapping Vector3.zero through
    /// localToWorldMatrix places it at the shape's pivot in world space.
    /// </summary>
    void SetDefaultIndicator(ViewShape viewShape)
    {
        //calculate exact rotation world space from shape's normal
        _snappingIndicator.transform.rotation = viewShape.transform.rotation * Quaternion.Euler(0f, 180f, 0f);

        //closest global position on shape's surface
        _snappingIndicator.transform.position = viewShape.transform.localToWorldMatrix.MultiplyPoint3x4(Vector3.zero);
    }

    void SetIndicatorTransform(Vector3 globalPosition, Quaternion globalRotation)
    {
        _snappingIndicator.transform.position = globalPosition;
        _snappingIndicator.transform.rotation = globalRotation;
    }

    /// <summary>
    /// LookRotation of the inverted normal points the indicator's forward axis into the hit
    /// surface.
    /// </summary>
    public void SetSnappingIndicatorTransform(Vector3 hitPosition, Vector3 hitNormal)
    {
        SetIndicatorTransform(hitPosition, Quaternion.LookRotation(-hitNormal));
    }

    //snaper for external shape
    public void SnapShapeToPosition(Vector3 toPosition, Vector3 toNormal)
    {
        // The target is pushed along the surface normal by the entered distance times the
        // direction multiplier (-1). For example, a distance of 2 with normal (0,1,0) moves the
        // target 2 units to (x, y-2, z).
        toPosition += toNormal * _snappingDirectionMultiplier * _snapDist;

        switch (CurrentMode)
        {
            case SnappingMode.MoveOnly:
                ShapeManager.Instance.SnapShapeToPosition(toPosition, _snappingIndicator.transform.position);
                break;

            case SnappingMode.MoveAndRotate:
                // In MoveAndRotate mode the shape is aligned to face along the surface normal,
                // with the indicator's transform passed as the anchor.
                ShapeManager.Instance.SnapShapeToPosition(toPosition, Quaternion.LookRotation(toNormal), _snappingIndicator.transform);
                break;
        }

        MasterAudio.PlaySoundAndForget("MagnetSnap");
        // A successful snap ends the session at once, stopping the magnet loop and clearing the
        // indicator, then marks the design as changed.
        ForceDisableSnapping();
        ShapeManager.Instance.anyActionMade = true;
    }

    void SetBaseToTransparent(bool to)
    {
    }
}
