/*
 * Runs the import flow for a user's mesh file. StartMeshUpload reads a local file of at most
 * 20,000,000 bytes and sends it to SocialManager for validation, and Update polls the request
 * handle passed to StartUploadProgress until FinishUpload posts a notification. OpenMesh shows the
 * importer in a loading state, and OnMeshDataReceived builds the preview object once a
 * DataModelMesh has been set in _currentDataModelMesh, for example by DataModelMeshFromData.
 * SetTab and NextButtonPressed step through the numbered stages. On the last stage, SnapIcon
 * captures two icons and CompleteMesh submits and saves the mesh. CloseMeshImporter resets the
 * shared state that these methods pass to one another through the instance fields.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using ArabicSupport;
using DataModel;
using UnityEngine;
using UnityStandardAssets.ImageEffects;
using SmartLocalization;

/// <summary>
/// Awake stores each instance in the static Instance, so if several exist, the one that woke last
/// is the one other code reaches.
/// </summary>
public class MeshImporter : MonoBehaviour
{
    public static MeshImporter Instance;
    public GameObject panel;
    public GameObject uploadProgressObject;
    public UploadProgressBar uploadProgressBar;
    public UILabel uploadProgressLabel;
    public GameObject loadingProgressObject;
    public UploadProgressBar loadingProgressBar;
    public Camera shadowCamera;
    public Camera outlineCamera;
    public Material materialMeshOutline;
    public Material materialMeshShadow;
    public UIInput meshTitleInput;
    /// <summary>
    /// Parallel to stagePanels: button i selects stage i + 1 and shows stagePanels[i]. Stages are
    /// 1-based throughout SetTab.
    /// </summary>
    public UIButtonSelectable[] tabButtons;
    public GameObject[] stagePanels;
    public Camera modelCamera;
    public UIViewport cameraViewport;
    public Transform targetTransform;
    public GameObject rotationHandlesPrefab;
    public GameObject platform;
    public UISlider scaleSlider;
    public GameObject okayButtonObject;
    public UILabel okayButtonText;
    public UIToggle licenseToggle;
    public GameObject meshImportCameraObject;
    public UITexture iconTexture;
    public GameObject newIconQuestionPanel;
    public GameObject newIconSnapPanel;
    public Transform topLeft;
    public Transform topLeftIcon;
    public Transform bottomRight;
    public Transform bottomRightIcon;
    public UISprite iconBorder;
    public GameObject snapShotBackground;
    public List<Camera> allCameras = new List<Camera>();
    public GameObject licenseErrorObject;
    public GameObject licensePanelQuestion;
    public GameObject licensePanelMine;
    public GameObject licensePanelNotMine;
    public UIInput licenseUrlInput;
    public GameObject urlErrorObject;
    public GameObject hasBeenScaledLabelObject;
    public UILabel authorLabel;
    public UIInput descriptionInput;
    public UILabel selectedTokenCostLabel;
    public UISlider costSlider;

    public DataModelMesh CurrentMesh
    {
        get => _currentDataModelMesh;
        set => _currentDataModelMesh = value;
    }

    public GameObject CurrentObject => _currentMeshObject;

    /// <summary>
    /// Reset to zero by CloseMeshImporter together with previousAngleIncrement.
    /// </summary>
    public float currentRotationDrag = 0.0f;
    public int previousAngleIncrement = 0;
    public int rotationSnapIncrement = 5;
    public UILabel snapRotationLabel;
    /// <summary>
    /// Axis whose running total ShowSnapRotation displays. Starting on a different axis restarts
    /// the total at zero.
    /// </summary>
    private UnityEngine.Vector3 _currentRotationAxis = UnityEngine.Vector3.zero;

    public GameObject iconPanel;
    private Texture2D _snappedIcon;
    /// <summary>
    /// Uids that OpenMesh has requested but OnMeshDataReceived has not yet displayed.
    /// IsWaitingOnMesh reads this list, and closing the importer empties it.
    /// </summary>
    private List<string> _waitingOnMeshes = new List<string>();
    /// <summary>
    /// Meshes submitted by CompleteMesh, keyed by uid, until MeshEdited removes them.
    /// Dictionary.Add throws if the same uid is completed again before that removal.
    /// </summary>
    private Dictionary<string, DataModelMesh> _editingTheseMeshes = new Dictionary<string, DataModelMesh>();
    private float _currentRotationValue = 0.0f;
    /// <summary>
    /// -1 means no mesh has been measured yet, and ScaleSliderMoved ignores slider changes while it
    /// holds that value. After a slider move it holds the normalised 0 to 1 slider value, because
    /// ScaleSliderMoved overwrites the absolute scale written by SetScale.
    /// </summary>
    private float _previousScale = -1.0f;
    /// <summary>
    /// Unit vector of the largest bounds axis of the loaded mesh. It stays zero until a mesh is
    /// loaded, and LabelFromAxis maps zero to "Depth".
    /// </summary>
    private Vector3 _largestAxis = Vector3.zero;
    private GameObject _shadowMeshObj;
    private GameObject _outlineMeshObj;
    private DataModelMesh _currentDataModelMesh;
    private GameObject _currentMeshObject;
    private GameObject _rotationHandles;
    /// <summary>
    /// Notification that opened the mesh. CompleteMesh closes it after submitting.
    /// </summary>
    private int _associatedNotificationId;
    /// <summary>
    /// Parsed from the server's has_been_scaled field and shown as a label on stage 1.
    /// </summary>
    private bool _hasBeenScaled;
    public bool HasBeenScaled { set => _hasBeenScaled = value; }
    /// <summary>
    /// Handle of the upload being tracked. A non-null value together with a visible progress object
    /// is what makes Update poll.
    /// </summary>
    private object _request;

    /// <summary>
    /// Uses Unity's overloaded null comparison, so this turns false once Destroy has taken effect
    /// on the handles, even though the field is never set to null.
    /// </summary>
    public bool AcceptingRotation => _rotationHandles != null;

    private void Awake()
    {
        Instance = this;
        cameraViewport.sourceCamera = ReferenceManagerSplash.Instance.popupsCamera;

        // Binds each tab button to SetTab through its method name, passing the 1-based stage. For
        // example, the third button calls SetTab(3).
        for (var i = 0; i < tabButtons.Length; i++)
        {
            var eventDelegate = new EventDelegate(this, "SetTab");
            eventDelegate.parameters[0].value = i + 1;
            EventDelegate.Set(tabButtons[i].onClickWhenSelecting, eventDelegate);
        }
    }

    private void Update()
    {
        // Hiding the progress object also pauses polling, so FinishUpload runs only while the bar
        // is visible.
        if (_request != null && uploadProgressObject.activeSelf)
        {
            if (!SocialManager.RequestIsDone(_request))
            {
                uploadProgressBar.sliderValue = SocialManager.GetUploadProgress(_request);
            }
            else
            {
                FinishUpload();
            }
        }
    }

    /// <summary>
    /// Exact string match against each pending uid. An empty list returns false.
    /// </summary>
    public bool IsWaitingOnMesh(string meshId)
    {
        foreach (var id in _waitingOnMeshes)
        {
            if (id == meshId)
            {
                return true;
            }
        }
        return false;
    }

    public IEnumerator StartMeshUpload(string path)
    {
        // Removes the first "root/" segment only. For example, "/data/root/a.stl" becomes
        // "/data/a.stl".
        if (path.Contains("root/") == true)
        {
            int index = path.IndexOf("root/");
            path = path.Remove(index, 5);
            Debug.Log("stl test without root =" + path);
        }

        var fileInfo = new FileInfo(path);
        if (fileInfo.Exists)
        {
            // check file size, don't import anything over 20mb
            if (fileInfo.Length > 20000000)
            {
                // Limit is strict: a file of exactly 20,000,000 bytes is accepted. Larger files
                // get a popup and the coroutine ends before anything is read.
                var languageManager = LanguageManager.Instance;
                PopupManager.Instance.ShowInfoPopup(languageManager.GetTextValue("PopupTitle45"), languageManager.GetTextValue("PopupContentFileSizeError"), languageManager.GetTextValue("ButtonOk"), null);
                yield break;
            }

            //  read stl data
            var fileStream = fileInfo.OpenRead();
            // Whole file is read into one buffer sized from its length. This is bounded by the
            // size check above.
            var stlData = new byte[fileInfo.Length];
            fileStream.Read(stlData, 0, stlData.Length);
            fileStream.Close();

            // get filename and build vars
            var fileExtension = fileInfo.Extension;
            // Spaces become underscores before RemoveSpecialCharacters runs. The extension, which
            // FileInfo returns with its leading dot, is appended afterwards, so the dot is not
            // passed through the cleaning.
            var fileName = StringExtension.RemoveSpecialCharacters(Path.GetFileNameWithoutExtension(path).Replace(" ", "_"));
            fileName += fileExtension;

            // Label is prepared here, but the progress bar only becomes visible when
            // StartUploadProgress runs.
            Instance.uploadProgressLabel.text = LanguageManager.Instance.GetTextValue("UploadingTitle") + " " + fileName + "...";

            // Replies are routed to the HandleSocialEvents object. The request handle that Update
            // polls arrives separately through StartUploadProgress.
            SocialManager.Instance.UploadMeshForValidation(fileName, stlData, HandleSocialEvents.Instance.gameObject);
        }
        else
        {
            Debug.Log("file doesn't exist");
        }

        // All work above happens in the coroutine's first step. This final yield only ends it one
        // frame later.
        yield return null;
    }

    public void StartUploadProgress(object request)
    {
        // In-app notifications stay hidden for the whole upload. CancelSTLUpload shows them again,
        // while FinishUpload shows only its own notification.
        NotificationsManager.Instance.HideInAppNotifications();
        uploadProgressBar.ResetBar();
        uploadProgressObject.SetActive(true);
        _request = request;
    }

    public void CancelSTLUpload()
    {
        // Sets SocialManager's cancel flag and clears _request, so Update stops polling and
        // FinishUpload is not reached for this upload.
        SocialManager.Instance.cancelSTLUpload = true;
        uploadProgressObject.SetActive(false);

        _request = null;
        NotificationsManager.Instance.ShowInAppNotifications();
    }

    private void FinishUpload()
    {
        uploadProgressObject.SetActive(false);
        _request = null;

        var text = LanguageManager.Instance.GetTextValue("NotificationMeshUploaded");
        // Adds a local notification of type mesh_uploaded with the localised text and displays it
        // at once.
        var notification = NotificationsManager.Instance.AddInAppNotification(-98, "mesh_uploaded", "",
            text, "", "", "", "", "", 0, false, "", "", "", false);
        NotificationsManager.Instance.ShowSpecificNotification(notification);
    }

    public void OpenMesh(int notificationId, string uid, string url)
    {
        // Puts the importer in its loading state. SetTab refuses to act while
        // loadingProgressObject is active, and only OnMeshDataReceived hides that object again.
        shadowCamera.enabled = false;

        loadingProgressBar.ResetBar();
        loadingProgressObject.SetActive(true);
        platform.SetActive(false);
        ReenableMeshCamera();
        okayButtonObject.SetActive(false);

        // The loop variable shadows the panel field. The panel activated after the loop is the
        // field, the importer's root.
        foreach (var panel in stagePanels)
        {
            panel.SetActive(false);
        }

        panel.SetActive(true);

        _associatedNotificationId = notificationId;
        var paletteButtons = ReferenceManagerStart.Instance.paletteButtons;
        // Hides the palette while importing. CloseMeshImporter may show it again depending on the
        // open design.
        paletteButtons[0].transform.parent.gameObject.SetActive(false);

        authorLabel.text = "by " + SocialManager.Instance.m_sUsername;

        // Recorded before both requests so IsWaitingOnMesh reports the uid while its info and file
        // are being fetched.
        _waitingOnMeshes.Add(uid);
        SocialManager.Instance.GetBasicMeshInfo(new List<string> { uid }, HandleSocialEvents.Instance.gameObject);

        SocialManager.Instance.GetFile(uid, url, "", true, false, false, false,  false, null, null);
    }

    /// <summary>
    /// Needs _currentDataModelMesh to be set, since it is dereferenced. When the mesh file is
    /// already available the preview is built immediately; otherwise this only fills in the title.
    /// </summary>
    public void ShowMeshMetaData()
    {
        meshTitleInput.value = _currentDataModelMesh.GetLocalisedName();

        if (MeshManager.Instance.IsMeshFileAvailable(_currentDataModelMesh.uniqueID))
        {
            OnMeshDataReceived();
        }
    }

    /// <summary>
    /// "DisplayName" and "has_been_scaled" must exist and be strings, or the indexer or cast
    /// throws. The picture URLs are optional and default to "". The result also replaces the
    /// current mesh.
    /// </summary>
    public DataModelMesh DataModelMeshFromData(string meshUID, Dictionary<string, object> meshData)
    {
        DataModelMesh mesh = new DataModelMesh();
        mesh.uniqueID = meshUID;
        // Ownership is taken from the logged-in user rather than from meshData.
        mesh.ownerID = SocialManager.Instance.m_nUserID;
        mesh.ownerName = SocialManager.Instance.m_sUsername;

        string meshTitle = (string)meshData["DisplayName"];
        string boolValue = (string)meshData["has_been_scaled"];
        // Any value containing a "t" after lowercasing counts as true. "True" gives true; "False"
        // and "1" give false.
        _hasBeenScaled = boolValue.ToLower().Contains("t");

        if (LanguageManager.Instance.CurrentlyLoadedCulture.languageCode == "fa-IR" ||
            LanguageManager.Instance.CurrentlyLoadedCulture.languageCode.StartsWith("ar"))
        {
            ArabicSupport.ArabicFixer.Fix(meshTitle, false, false);
        }

        mesh.meshName = meshTitle;
        mesh.SetLocalisedName(meshTitle);
        mesh.meshType = DataModel.MeshType.STL;
        mesh.pictureUrl = meshData.ContainsKey("picture_url") ? (string)meshData["picture_url"] : "";
        mesh.largePictureUrl = meshData.ContainsKey("large_picture_url") ? (string)meshData["large_picture_url"] : "";

        _currentDataModelMesh = mesh;

        return mesh;
    }

    public void OnMeshDataReceived()
    {
        if (_currentDataModelMesh == null)
        {
            return;
        }

        // If the importer was closed before the data arrived, every pending wait is dropped and
        // nothing is built.
        if (panel.activeInHierarchy == false || _currentDataModelMesh == null)
        {
            _waitingOnMeshes.Clear();
            return;
        }

        _waitingOnMeshes.Remove(_currentDataModelMesh.uniqueID);

        // Shape at the origin with unit scale and a fixed colour. It is wrapped in a new ViewShape
        // object named after the mesh.
        var shape = DataModelShape.CreateShape(_currentDataModelMesh.uniqueID, "", Vector3.zero, Vector3.one);
        shape.SetColor(new Color(0.41960785f, 0.37254903f, 0.32549021f, 1), "_Color");

        var meshObject = new GameObject(_currentDataModelMesh.meshName);
        var viewShape = meshObject.AddComponent<ViewShape>();
        viewShape.SetupView(shape, 0, true, false, false, true);

        var meshBounds = viewShape.meshForDisplay.bounds.size;
        // Picks the largest extent and its axis; ties resolve x first, then y, then z. For
        // example, bounds (2, 5, 5) give 5 on Vector3.up.
        var largestX = Mathf.Max(meshBounds.x, meshBounds.y, meshBounds.z);
        _largestAxis = largestX == meshBounds.x ? Vector3.right : (largestX == meshBounds.y ? Vector3.up : Vector3.forward);

        // InverseLerp clamps to 0..1. If the minimum were 10 and the maximum 110, an extent of 60
        // would give 0.5.
        var initialScaleNormalised = Mathf.InverseLerp(ShapeManager.Instance.minimumShapeScale, ShapeManager.Instance.maximumShapeScale, largestX);
        // Set before the slider value so that any change callback sees the two values equal and
        // ScaleSliderMoved returns without rescaling.
        _previousScale = initialScaleNormalised;
        scaleSlider.value = initialScaleNormalised;

        // The preview shows the mesh at one hundredth of its size.
        meshObject.transform.localScale = Vector3.one * 0.01f;
        _currentMeshObject = meshObject;

        // get the largest local bounds for scaling the camera
        var meshBoundsSize = meshBounds;
        // The object has no parent yet, so this only applies the 0.01 scale. For example, a bounds
        // size of (100, 50, 50) becomes (1, 0.5, 0.5), giving an orbit distance of about 1.22.
        var meshLocalToWorldBounds = meshObject.transform.localToWorldMatrix.MultiplyVector(meshBoundsSize);
        var largestMagnitude = meshLocalToWorldBounds.magnitude;
        // The distance must be written before UpdateExternalValues runs.
        meshImportCameraObject.GetComponent<CameraOrbit>().distance = largestMagnitude;
        meshImportCameraObject.GetComponent<CameraOrbit>().UpdateExternalValues();

        // Must happen before SetTab(1) below, because SetTab returns early while the loading
        // object is active.
        loadingProgressObject.SetActive(false);

        // Outline copy: a child sharing the mesh at 1.08 scale, shifted by -0.04 on each axis. It
        // sits on the built-in Ignore Raycast layer, so default raycasts pass through it.
        _outlineMeshObj = NGUITools.AddChild(_currentMeshObject.transform.gameObject);
        _outlineMeshObj.transform.localScale = Vector3.one * 1.08f;
        _outlineMeshObj.transform.localPosition = Vector3.zero;
        _outlineMeshObj.transform.localPosition -= new Vector3(0.04f, 0.04f, 0.04f);
        _outlineMeshObj.AddComponent<MeshFilter>().mesh = _currentMeshObject.GetComponent<MeshFilter>().mesh;
        _outlineMeshObj.AddComponent<MeshRenderer>().material = materialMeshOutline;
        _outlineMeshObj.layer = LayerMask.NameToLayer("Ignore Raycast");

        // Shadow copy uses the same scale and shift plus a further (0.05, 0, 0.1), a total offset
        // of (-0.09, -0.04, -0.14). It sits on the Carousel layer.
        _shadowMeshObj = NGUITools.AddChild(_currentMeshObject.transform.gameObject);
        _shadowMeshObj.transform.localScale = Vector3.one * 1.08f;
        _shadowMeshObj.transform.localPosition = Vector3.zero;
        _shadowMeshObj.transform.localPosition -=
            new Vector3(0.04f, 0.04f, 0.04f) + new Vector3(0.05f, 0, 0.1f);
        _shadowMeshObj.AddComponent<MeshFilter>().mesh = _currentMeshObject.GetComponent<MeshFilter>().mesh;
        _shadowMeshObj.AddComponent<MeshRenderer>().material = materialMeshShadow;
        _shadowMeshObj.layer = LayerMask.NameToLayer("Carousel");
        
        // SetTab(1) hides the platform and then shows it again for stage 1, so the net result is a
        // visible platform.
        platform.SetActive(true);
        
        // the first tab
        SetTab(1);
    }

    /// <summary>
    /// Pass completed true only from a successful submit; any other close is logged as a cancel.
    /// The outline, shadow and rotation handles are children of the mesh object and are removed
    /// with it. _previousScale is not reset, but ScaleSliderMoved also checks that the mesh object
    /// is null.
    /// </summary>
    public void CloseMeshImporter(bool completed = false)
    {
        panel.SetActive(false);
        okayButtonObject.SetActive(false);

        licenseToggle.value = false;
        currentRotationDrag = 0.0f;
        previousAngleIncrement = 0;
        _currentRotationValue = 0.0f;
        _currentDataModelMesh = null;

        _waitingOnMeshes.Clear();

        if (_currentMeshObject)
        {
            Destroy(_currentMeshObject);
        }

        if (_outlineMeshObj)
        {
            Destroy(_outlineMeshObj);
        }

        if (_shadowMeshObj)
        {
            Destroy(_shadowMeshObj);
        }

        _currentMeshObject = null;

        if (!completed)
        {
            AnalyticsManager.Instance.LogEvent("MeshImport:Cancelled");
        }

        // Restores the palette only in the editor with the workspace panel hidden. It stays hidden
        // for Avatar, Hero and Doodler designs and for competition designs that cannot be edited.
        // With no design the type is -1, and the palette is shown unless the current module is
        // Competition and the selected design cannot be edited.
        if (ShapeManager.Instance.isEditorEnabled &&
            !ReferenceManagerStart.Instance.workspacePanel.activeSelf)
        {
            var currentAssetType = ShapeManager.Instance.GetDesign() != null
                ? (int)ShapeManager.Instance.GetDesign().designType
                : -1;

            ReferenceManagerStart.Instance.paletteButtons[0].transform.parent.gameObject.SetActive(
                !(currentAssetType ==
                (int)EnuDesignType.Avatar ||
                currentAssetType == (int)EnuDesignType.Hero ||
                currentAssetType == (int)EnuDesignType.Doodler ||
                (DesignManager.Instance.currentModule == EnuDesignType.Competition &&
                 !Competition.Instance.CanEditSelectedDesign()))
            );
        }
    }

    public void NextButtonPressed()
    {
        var index = 0;

        // Finds the first selected tab. If none is selected the index stays 0, so the next press
        // goes to stage 2.
        for (var i = 0; i < tabButtons.Length; i++)
        {
            if (tabButtons[i].isSelected)
            {
                index = i;
                break;
            }
        }

        // Tab index i is stage i + 1, so SetTab(index + 2) is the following stage. With five tabs
        // and the third selected, this calls SetTab(4).
        if (index < tabButtons.Length - 1)
        {
            SetTab(index + 2);
        }
        else
        {
            // make sure people agree to licensing and contribution terms
            if (licensePanelMine.activeSelf && !licenseToggle.value)
            {
                // Stopping by name before starting again restarts the three-second error display
                // instead of running two copies. Unity's string StopCoroutine affects only
                // coroutines started by name.
                StopCoroutine("ShowForgotLicenseError");
                StartCoroutine("ShowForgotLicenseError");
            }
            else if (licensePanelNotMine.activeSelf && licenseUrlInput.value == "")
            {
                StopCoroutine("ShowUrlEmptyError");
                StartCoroutine("ShowUrlEmptyError");
            }
            else
            {
                // The last stage with valid license input captures the icons, and SnapIcon then
                // calls CompleteMesh.
                StartCoroutine("SnapIcon");
            }
        }
    }

    /// <summary>
    /// Moves the mesh by the negated highest z among its bound points, so that point lands on z =
    /// 0. Points spanning z -3 to 2 are moved by -2 and end up spanning -5 to 0.
    /// </summary>
    public void SnapToPlatform()
    {
        // point bounds
        var pointBounds = ShapeManager.Instance.GetBoundsPointsNoAlloc(_currentMeshObject);
        var lastPointZ = float.NegativeInfinity;
        for (var i = 0; i < pointBounds.Length; i++)
        {
            if (pointBounds[i].z > lastPointZ)
            {
                lastPointZ = pointBounds[i].z;
            }
        }

        // move
        var m = _currentMeshObject.GetComponent<ViewShape>();
        var snapMove = new Vector3(0, 0, -lastPointZ);
        m.Move(snapMove, ShapeManager.Instance.CurrentTime, true);

        AnalyticsManager.Instance.LogEvent("MeshImport:Button:Snap");
    }

    /// <summary>
    /// Keeps a running total per axis and restarts the hide timer on each call, so the label
    /// disappears 2.5 seconds after the last adjustment. Two +5 steps on Vector3.up show "y : 10";
    /// a following +5 on Vector3.right shows "x : 5". Any axis other than right or up is labelled
    /// z.
    /// </summary>
    public void ShowSnapRotation(Vector3 axis, int adjustment)
    {
        if (axis != _currentRotationAxis)
        {
            _currentRotationValue = 0.0f;
            _currentRotationAxis = axis;
        }

        _currentRotationValue += adjustment;

        snapRotationLabel.text = (axis == Vector3.right ? "x : " : (axis == Vector3.up ? "y : " : "z : ")) +
                                 _currentRotationValue.ToString();
        snapRotationLabel.gameObject.SetActive(true);

        StopCoroutine("HideAngleLabel");
        StartCoroutine("HideAngleLabel");
    }

    private IEnumerator HideAngleLabel()
    {
        yield return new WaitForSeconds(2.5f);
        snapRotationLabel.gameObject.SetActive(false);
    }

    /// <summary>
    /// Zeroes the total but keeps _currentRotationAxis, so the next adjustment on the same axis
    /// counts up from zero.
    /// </summary>
    public void ResetRotation()
    {
        ShapeManager.Instance.Reset3DRotation(_currentMeshObject);
        _currentRotationValue = 0.0f;

        StopCoroutine("HideAngleLabel");
        snapRotationLabel.gameObject.SetActive(false);

        AnalyticsManager.Instance.LogEvent("MeshImport:Button:ResetRotation");
    }

    /// <summary>
    /// Resets the sprite to the tween's start colour, leaves it for three seconds, then plays the
    /// tween from the beginning. The error object itself stays active. ShowUrlEmptyError follows
    /// the same steps.
    /// </summary>
    private IEnumerator ShowForgotLicenseError()
    {
        AnalyticsManager.Instance.LogEvent("MeshImport:Error:License");

        licenseErrorObject.SetActive(true);

        var tweenColour = licenseErrorObject.GetComponent<TweenColor>();
        tweenColour.GetComponent<UISprite>().color = tweenColour.from;

        yield return new WaitForSeconds(3);

        tweenColour.ResetToBeginning();
        tweenColour.PlayForward();
    }

    private IEnumerator ShowUrlEmptyError()
    {
        AnalyticsManager.Instance.LogEvent("MeshImport:Error:Url");
        urlErrorObject.SetActive(true);

        var tweenColour = urlErrorObject.GetComponent<TweenColor>();
        tweenColour.GetComponent<UISprite>().color = tweenColour.from;
        yield return new WaitForSeconds(3);

        tweenColour.ResetToBeginning();
        tweenColour.PlayForward();
    }

    /// <summary>
    /// Stage is 1-based and matches tabButtons and stagePanels. The button reads Done only on the
    /// last stage. Stage 1 removes the rotation handles and shows the platform and scaled label;
    /// stage 2 creates handles; stages 3 and above remove them.
    /// </summary>
    public void SetTab(int stage)
    {
        // dont allow moving to next stage if we haven't initialised mesh
        if (loadingProgressObject.activeInHierarchy) return;

        for (var i = 0; i < tabButtons.Length; i++)
        {
            tabButtons[i].ChangeSelection(stage - 1 == i);
        }

        for (var i = 0; i < stagePanels.Length; i++)
        {
            stagePanels[i].SetActive(i == (stage - 1));
        }

        var t = LanguageManager.Instance;
        okayButtonText.text = (stage == tabButtons.Length ? t.GetTextValue("ButtonDone") : t.GetTextValue("ButtonNext")).ToUpper();
        if (!okayButtonObject.activeSelf)
        {
            okayButtonObject.SetActive(true);
        }
        platform.SetActive(false);

        // show mesh on front camera but this camera if we are not doing icon snaps
        if (stage < 3)
        {
            cameraViewport.topLeft = topLeft;
            cameraViewport.bottomRight = bottomRight;

            if (!_currentMeshObject.activeSelf)
            {
                _currentMeshObject.SetActive(true);
            }

            if (!okayButtonObject.activeSelf)
            {
                okayButtonObject.SetActive(true);
            }
        }

        if (stage == 1)
        {
            if (_rotationHandles)
            {
                Destroy(_rotationHandles);
            }
            platform.SetActive(true);

            hasBeenScaledLabelObject.SetActive(_hasBeenScaled);
        }
        else if (stage == 2)
        {
            // Handles are parented to the mesh object and centred on its display-mesh bounds in
            // local space, so they follow the mesh as it moves.
            _rotationHandles = Instantiate(rotationHandlesPrefab);
            _rotationHandles.transform.parent = _currentMeshObject.transform;
            var mesh = _currentMeshObject.GetComponent<ViewShape>().meshForDisplay;
            var meshBounds = mesh.bounds;
            _rotationHandles.transform.localPosition = meshBounds.center;
            _rotationHandles.transform.localRotation = Quaternion.identity;
            _rotationHandles.transform.localScale = Vector3.one;
        }
        else if (stage >= 3)
        {
            if (_rotationHandles)
            {
                Destroy(_rotationHandles);
            }

            cameraViewport.topLeft = topLeft;
            cameraViewport.bottomRight = bottomRight;

            // if we complete a scale change we want to ask about submission settings first
            if (stage == 5)
            {
                // Runs after the okay button was enabled above; SetLicensePanel hides it again
                // until the user answers the ownership question.
                SetLicensePanel("question");
            }
        }

        AnalyticsManager.Instance.LogEvent("MeshImport:Button:Tab");
    }

    public void CostSliderMoved(UISlider slider)
    {
        // Slider 0..1 maps to a cost of 1..25. For example, 0.45 gives 11.25 and shows 11, while 0
        // gives 0 and is raised to 1.
        var cost = Mathf.Clamp(Mathf.RoundToInt(slider.value * 25), 1, 25);
        selectedTokenCostLabel.text = cost.ToString();
    }

    /// <summary>
    /// Any string other than the three panel names hides all three panels and shows the okay
    /// button.
    /// </summary>
    private void SetLicensePanel(string panel)
    {
        licensePanelQuestion.SetActive(panel == "question");
        licensePanelMine.SetActive(panel == "mine");
        licensePanelNotMine.SetActive(panel == "not_mine");
        okayButtonObject.SetActive(panel != "question");
    }

    public void OnYesOrNoLicenseButtonPressed(string bName)
    {
        // Any name containing "yes" selects the owner panel; every other name selects the not-mine
        // panel.
        if (bName.Contains("yes"))
        {
            SetLicensePanel("mine");
        }
        else
        {
            SetLicensePanel("not_mine");
        }

        AnalyticsManager.Instance.LogEvent("MeshImport:Button:Ownership");
    }

    /// <summary>
    /// Frame order matters. Frame one renders without the platform; the viewport is then disabled
    /// so the camera rect can be set to 260 by 260 pixels. Other enabled scene cameras are switched
    /// off and remembered. The next frame supplies the 256 pixel icon, and after the field of view
    /// is widened, the frame after that supplies the 64 pixel thumbnail. CompleteMesh can still
    /// return early, for a short title or no connection, after both icons have been written and
    /// sent.
    /// </summary>
    private IEnumerator SnapIcon()
    {
        // hide the base of the model
        platform.SetActive(false);

        // turn on white shadow camera
        shadowCamera.enabled = true;

        // render mesh without the shadow
        yield return new WaitForEndOfFrame();
        modelCamera.GetComponent<UIViewport>().enabled = false;

        var w = 260.0f / Screen.width;
        var h = 260.0f / Screen.height;
        modelCamera.rect = new Rect(modelCamera.rect.x, modelCamera.rect.y, w, h);
        var bottomLeft = new Vector2(modelCamera.ViewportToScreenPoint(new Vector3(0, 0)).x,
            modelCamera.ViewportToScreenPoint(new Vector3(0, 0)).y);
        List<Camera> enabledCameras = new List<Camera>();
        var combinedScenes = new List<Camera>(ReferenceManagerSplash.Instance.sceneCameras);
        combinedScenes.AddRange(ReferenceManagerStart.Instance.sceneCameras);
        combinedScenes.AddRange(ReferenceManagerEditor.Instance.sceneCameras);
        foreach (var cam in combinedScenes)
        {
            // The three capture cameras are skipped so they are never disabled here. Null entries
            // are skipped by the check below.
            if(cam == shadowCamera || cam == modelCamera || cam == outlineCamera) continue;
            if (cam != null && cam.enabled)
            {
                enabledCameras.Add(cam);
                cam.enabled = false;
            }
        }
        outlineCamera.gameObject.SetActive(true);
        shadowCamera.gameObject.GetComponent<Blur>().blurSpread = .6f;
        shadowCamera.gameObject.SetActive(true);
        yield return new WaitForEndOfFrame();

        _snappedIcon = new Texture2D(256, 256, TextureFormat.ARGB32, false);

        // ReadPixels copies the rendered screen at end of frame, starting at the camera rect's
        // lower-left corner.
        _snappedIcon.ReadPixels(new Rect(bottomLeft.x, bottomLeft.y, 256, 256), 0, 0);
        _snappedIcon.Apply();
        _snappedIcon.name = "MeshImporter SnapIcon";
        var bytesSnappedIcon = _snappedIcon.EncodeToPNG();
        shadowCamera.gameObject.GetComponent<Blur>().blurSpread = .1f;

        // Adjust the field of view around the object
        var distance = modelCamera.transform.position.magnitude;
        var originalFieldOfView = modelCamera.fieldOfView;
        // Widens the view so the same distance covers four times the frustum height. At 30 degrees
        // the new angle is 2 × atan(4 × tan 15°), about 94 degrees. The distance is measured from
        // the world origin.
        var frustumHeight = 2.0f * distance * Mathf.Tan(modelCamera.fieldOfView * 0.5f * Mathf.Deg2Rad);
        frustumHeight *= 4;
        modelCamera.fieldOfView = 2.0f * Mathf.Atan(frustumHeight * 0.5f / distance) * Mathf.Rad2Deg;
        yield return new WaitForEndOfFrame();

        var thumb = new Texture2D(64, 64, TextureFormat.ARGB32, false);
        // The 64 pixel square starts 37.5% into the 260 pixel rect, that is 97.5 pixels in, so it
        // is centred on the view.
        bottomLeft = new Vector2(modelCamera.ViewportToScreenPoint(new Vector3(0.375f, 0.375f)).x,
            modelCamera.ViewportToScreenPoint(new Vector3(0.375f, 0.375f)).y);

        thumb.ReadPixels(new Rect(bottomLeft.x, bottomLeft.y, 64, 64), 0, 0);
        thumb.Apply();
        thumb.name = "MeshImporter SnapIcon thumb";
        var bytesThumb = thumb.EncodeToPNG();

        // The original field of view is put back for later imports and snapshots.
        modelCamera.fieldOfView = originalFieldOfView;

        // save icons to be sent to the server
        File.WriteAllBytes(MakerAssets.PATH_MESHES + _currentDataModelMesh.uniqueID + ".png", bytesThumb);
        File.WriteAllBytes(MakerAssets.PATH_MESHES + _currentDataModelMesh.uniqueID + "_lrg.png", bytesSnappedIcon);

        _currentDataModelMesh.largeTexture = _snappedIcon;
        _currentDataModelMesh.texture = thumb;

        // turn off the shadow camera again
        shadowCamera.gameObject.SetActive(false);
        outlineCamera.gameObject.SetActive(false);

        // restore cameras
        foreach (var cam in enabledCameras) {
            cam.enabled = true;
        }

        // update icons on the server
        StartCoroutine(SocialManager.Instance.EditMeshIcons(_currentDataModelMesh.uniqueID, bytesThumb, bytesSnappedIcon,
            null, null, HandleSocialEvents.Instance.gameObject));

        modelCamera.GetComponent<UIViewport>().enabled = true;
        CompleteMesh();
    }

    /// <summary>
    /// Forgets a submitted mesh once its edit is reported. Unknown uids are ignored.
    /// </summary>
    public void MeshEdited(string meshId)
    {
        if (_editingTheseMeshes.ContainsKey(meshId))
        {
            _editingTheseMeshes.Remove(meshId);
        }
    }

    public void CompleteMesh()
    {
        if (SocialManager.Instance.m_bIsConnectedToInternet == true)
        {
            var languageManager = LanguageManager.Instance;
            // Titles shorter than three characters stop the submit with a popup, leaving the
            // importer open.
            if (meshTitleInput.value.Length < 3)
            {
                PopupManager.Instance.ShowInfoPopup(languageManager.GetTextValue("PopupTitle45"), languageManager.GetTextValue("PopupContentShortTitle"), languageManager.GetTextValue("ButtonOk"), null);
                return;
            }

            // Snapping happens before the transform is read, so the saved position already
            // includes the platform snap.
            SnapToPlatform();

            var s = _currentMeshObject.GetComponent<ViewShape>();
            // Only the x component of the shape's scale is passed on.
            _currentDataModelMesh.ScaleAndRotate(s.dataModelShape.GetScale(ShapeManager.Instance.CurrentTime).x, s.dataModelShape.GetSnapRotation(ShapeManager.Instance.CurrentTime), s.dataModelShape.GetPosition(ShapeManager.Instance.CurrentTime));

            var licenseUrl = "";
            // A source link is stored only when the not-mine panel is showing.
            if (licensePanelNotMine.activeSelf)
            {
                licenseUrl = licenseUrlInput.value;
                _currentDataModelMesh.source_link = licenseUrl;
            }

            // The submitted cost uses the same 1 to 25 range as the label.
            var cost = Mathf.Clamp(Mathf.RoundToInt(costSlider.value * 25), 1, 25);

            var tagData = new DataModelTag();
            tagData.text = "_imported";
            tagData.userID = SocialManager.Instance.m_nUserID;
            tagData.languageCode = LanguageManager.Instance.CurrentlyLoadedCulture.languageCode;
            _currentDataModelMesh.tagDatas.Add(tagData);

            // submit to the server
            SocialManager.Instance.EditMesh(_currentDataModelMesh.uniqueID, meshTitleInput.value,
                descriptionInput.value, cost, "_imported", licenseUrl, _currentDataModelMesh.DoSerializeBase(), true, "",
                HandleSocialEvents.Instance.gameObject);
            SocialManager.Instance.AddMeshToDrawer(_currentDataModelMesh.uniqueID, EnuDesignType.Shaper,
                HandleSocialEvents.Instance.gameObject);

            // Dictionary.Add throws if this uid is already pending from an earlier submit.
            _editingTheseMeshes.Add(_currentDataModelMesh.uniqueID, _currentDataModelMesh);

            PopupManager.Instance.ShowInfoPopup(languageManager.GetTextValue("PopupTitleShapeReady"), languageManager.GetTextValue("PopupContentShapeReady"), languageManager.GetTextValue("ButtonOk"), null);

            // clear notification
            NotificationsManager.Instance.CloseNotification(_associatedNotificationId, false);

            // The mesh is saved before the drawer, unlock, description, cost and name fields are
            // updated below. The later Save or SaveMetadata call writes those values.
            _currentDataModelMesh.Save(true, true);

            // update datamodelmesh metadata
            MeshManager.Instance.AddMeshData(_currentDataModelMesh);

            _currentDataModelMesh.isInDrawer = true;
            _currentDataModelMesh.unlocked = true;
            _currentDataModelMesh.SetLocalisedDescription(descriptionInput.value);
            _currentDataModelMesh.cost = cost;
            _currentDataModelMesh.meshName = meshTitleInput.value;

            // Inserts at the front of the _imported category list, but only if that list already
            // exists.
            if (HandleSocialEvents.Instance.meshInCategoriesIds.ContainsKey("_imported"))
            {
                HandleSocialEvents.Instance.meshInCategoriesIds["_imported"].Insert(0, _currentDataModelMesh.uniqueID);
            }

            // add to shape importer Carousel
            PopulateAssets.Instance.AddNewShape(_currentDataModelMesh.uniqueID, "_imported");

            // Checks again after AddMeshData above. With no entry it saves and adds once more;
            // otherwise only the metadata is rewritten.
            if (MeshManager.Instance.GetMeshData(_currentDataModelMesh.uniqueID) == null)
            {
                _currentDataModelMesh.Save(true, true, false);
                MeshManager.Instance.AddMeshData(_currentDataModelMesh);
            }
            else
            {
                _currentDataModelMesh.SaveMetadata();
            }

            AnalyticsManager.Instance.LogEvent("MeshImport:Completed");

            CloseMeshImporter(true);
        }
        else
        {
            // Offline: nothing is submitted and the importer stays open.
            var languageManager = LanguageManager.Instance;
            PopupManager.Instance.ShowInfoPopup(languageManager.GetTextValue("ConnectionRequiredTitle"), languageManager.GetTextValue("ConnectionErrorTryAgain"), languageManager.GetTextValue("ButtonOk"), null);
        }
    }

    public void ReenableMeshCamera()
    {
        meshImportCameraObject.SetActive(true);
    }

    public void ScaleSliderMoved(UISlider slider)
    {
        // Ignores moves before a mesh is measured or after closing, and repeats of the last value.
        if (_previousScale == -1.0f || _currentMeshObject == null) return;
        if (slider.value == _previousScale) return;

        // Maps the slider to the shape scale range with a floor of 5. With a minimum of 1 and
        // maximum of 101, a slider value of 0.02 gives 3, which is raised to 5.
        var targetScale = Mathf.Lerp(ShapeManager.Instance.minimumShapeScale, ShapeManager.Instance.maximumShapeScale, slider.value);
        targetScale = Mathf.Clamp(targetScale, 5, ShapeManager.Instance.maximumShapeScale);

        SetScale(targetScale);

        _previousScale = slider.value;
    }

    /// <summary>
    /// Passes the scale to ShapeManager.ScaleShape with the label of the largest axis found in
    /// OnMeshDataReceived. Nothing happens if the mesh object has no ViewShape.
    /// </summary>
    private void SetScale(float scale)
    {
        var viewShape = _currentMeshObject.GetComponent<ViewShape>();
        if (viewShape == null) return;

        var boundsSize = viewShape.meshForDisplay.bounds.size;
        var axisString = LabelFromAxis(_largestAxis);
        ShapeManager.Instance.ScaleShape(Vector3.zero, Vector3.zero, scale, axisString, true);

        _previousScale = scale;
    }

    /// <summary>
    /// Any vector other than right or up, including the initial zero vector, maps to "Depth".
    /// </summary>
    private string LabelFromAxis(Vector3 axis)
    {
        if(axis == Vector3.right) return "Width";
        if(axis == Vector3.up) return "Height";
        return "Depth";
    }
}
