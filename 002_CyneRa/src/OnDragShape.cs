/*
 * Backs one shape tile in a drawer or shape explorer and turns NGUI press and drag messages into
 * either a scroll gesture or a tap that adds, replaces or captures the bound mesh in the current
 * design. OnPress(true) records the start position and time, OnDrag and Update can cancel the tap
 * by distance or by age, and OnPress(false) acts only if the press still counts as a tap, then
 * resets the shared state. SetMeshInfo must bind a DataModelMesh before a tap can do anything; it
 * subscribes to the mesh's change event, which OnDestroy and rebinding remove again. AddNewLayer
 * is the coroutine that picks where a new shape spawns, with one placement rule each for hero part
 * sub-editing, centred adds and mouse-driven adds.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using DG.Tweening;
using DarkTonic.MasterAudio;
using DataModel;
using SmartLocalization;

public class OnDragShape : MonoBehaviour
{
    /// <summary>
    /// Set to true only by SetMeshInfo; while it is false, uniqueID returns an empty string and
    /// AddNewLayer adds nothing.
    /// </summary>
    bool isShape = false;
    bool isGroup = false;

    public GameObject target = null;
    public bool inShapeExplorer = false;

    /// <summary>
    /// Compared only against the vertical offset from the press point, in UICamera touch units, and
    /// it sets draggedTooFarToAdd.
    /// </summary>
    private static float MAX_DRAG_THRESHOLD_FOR_ADD = 50f;
    /// <summary>
    /// Compared as a squared distance, so any move of more than 40 units (squared length above
    /// 1600) from the press point turns the press into a drag.
    /// </summary>
    private static float MAX_DRAG_THRESHOLD_FOR_TAP = 40f;
    /// <summary>
    /// In seconds of Time.time; Update drops a press held longer than this without dragging, so its
    /// release is not treated as a tap.
    /// </summary>
    private static float MAX_TIME_FOR_TAP = 1f;

	bool isPressed;

    public int chainFlashTimes = 10;

    DataModelMesh dataModelMesh;

    public GameObject removeFromDrawerButton;
    public GameObject loadingIndicator;
    public UITexture iconTexture = null;
    public GameObject lockIconObject = null;
    public GameObject newIconObject = null;  
    public GameObject noResultObject = null;
    public GameObject selectedObject = null;

    public UISprite indicator;

    public UIDragScrollView dragPanelContents;

    public bool isShapeTemplate = true;

    public DataModelMesh GetMesh { get { return dataModelMesh; } }

    /// <summary>
    /// Id of the bound mesh, or an empty string when no mesh is bound; OnPress compares it with
    /// PopulateAssets' selected shape id.
    /// </summary>
    public string uniqueID
    {
        get
        {
            if (isShape == true)
            {
                return dataModelMesh.uniqueID;
            }
            else
            {
                return "";
            }
        }
    }

    /// <summary>
    /// Returns the mesh's unlocked flag as it stands, so true means unlocked; it needs SetMeshInfo
    /// to have bound a mesh.
    /// </summary>
    public bool MeshLocked
    {
        get { return dataModelMesh.unlocked; }
    }

    /// <summary>
    /// Defaults target to this GameObject so SetMeshInfo has something to rename, and always takes
    /// dragPanelContents from this object, replacing any value assigned in the inspector.
    /// </summary>
    private void Awake()
    {
        if (target == null)
        {
            target = this.gameObject;
        }
        dragPanelContents = GetComponent<UIDragScrollView>();
    }

    /// <summary>
    /// Removes the handler so the mesh's change event does not keep a reference to this destroyed
    /// component.
    /// </summary>
    private void OnDestroy()
    {
        if (dataModelMesh != null)
        {
            dataModelMesh.onMeshChangedE -= OnMeshChanged;
        }
    }

    /// <summary>
    /// Example: a press at Time.time 2.0 that is still held and undragged at 3.1 clears isPressed,
    /// so the later release skips the tap branch and only resets state.
    /// </summary>
    private void Update()
    {
        if (!dragged && isPressed && Time.time - timePressed > MAX_TIME_FOR_TAP)
        {
            isPressed = false;
        }
    }

    /// <summary>
    /// Runs a full press and release in one call; because dragged is false and isPressed has just
    /// been set, this takes the tap path unless the shape editor or the eyedropper intercepts it.
    /// </summary>
    public void TriggerOnPress()
    {
        OnPress(true);
        OnPress(false);
    }

    public void OnPress(bool pressed)
    {
        // In shape editor mode a press only records its position and returns before isPressed is
        // set; a release without a drag asks to save when another shape is selected, then carries
        // on to the common reset below.
        if (ShapeEditor.IsShapeEditorEnabled)
        {
            if (!pressed)
            {
                if (!dragged)
                {
                    if (PopulateAssets.Instance.selectedShapeId != uniqueID)
                    {
                        ShapeEditor.Instance.ShowSaveDialog();
                    }
                }
                dragged = false;

            }
            else
            {
                mouseDownLocation = UICamera.currentTouch != null ? UICamera.currentTouch.pos : Vector2.zero;
                return;
            }
        }

        // While the eyedropper is active, presses and releases both return early, so none of the
        // press state is reset here.
        if(ColorPicker.isEyeDropperEnabled)
        {
            return;
        }

        // dragged is not cleared on press; it is cleared only by the reset at the end of a
        // release.
        if (pressed)
        {
            isPressed = true;
            mouseDownLocation = UICamera.currentTouch != null ? UICamera.currentTouch.pos : Vector2.zero;
            timePressed = Time.time;
            draggedTooFarToAdd = false;
            return;
        }

        else if (!dragged && isPressed)
        {
            if (inShapeExplorer)
            {
                ShapeExplorer.Instance.SelectShape(this, "");
            }
            else
            {
                if (dataModelMesh != null)
                {
                    // Locked meshes are blocked only when a design is loaded and it is not a
                    // ToyDesigner design; with no design loaded, a locked mesh goes on to be
                    // added.
                    if ( !dataModelMesh.unlocked
                        && ((ShapeManager.Instance.GetDesign() != null
                        && ShapeManager.Instance.GetDesign().designType != EnuDesignType.ToyDesigner)))
                    {
                        if(DesignManager.Instance.designLoadReason == DesignManager.DesignLoadReason.matchReplay)
                        {
                            // Allow to add it - the match replay feature will handle the visibility.
                        }
                        else
                        {
                            // Logs an analytics event named after the design's module, then either
                            // shows an offline popup or opens the explorer on this mesh's card;
                            // both paths return without adding the shape.
                            string moduleName = ShapeManager.Instance.GetFriendlyModuleName(
                                ShapeManager.Instance.GetDesign().designType);
                            AnalyticsManager.Instance.LogEvent(
                                moduleName + ":Button:LockedShape",
                                -1f);
                            if (!SocialManager.Instance.m_bIsConnectedToInternet)
                            {
                                LanguageManager lm = LanguageManager.Instance;
                                PopupManager.Instance.ShowInfoPopup(lm.GetTextValue("ConnectionErrorTitle"),
                                    lm.GetTextValue("PopupContentShapeLockedOffline"),
                                    lm.GetTextValue("ButtonOk"),
                                    null);
                            }
                            else if (ShapeExplorer.Instance != null)
                            {
                                ShapeExplorer.Instance.OpenOnCard(dataModelMesh.uniqueID);
                            }
                            return;
                        }
                    }

                    // GetBaseData(true) is tried only when base data is missing. If it returns
                    // false, the mesh is not added now: offline shows a popup, online records the
                    // id in ShapeManager.shapeToAdd and requests the mesh data with this
                    // GameObject.
                    if (!dataModelMesh.isBaseDataLoaded && dataModelMesh.GetBaseData(true) == false)
                    {
                        if (!SocialManager.Instance.m_bIsConnectedToInternet)
                        {
                            LanguageManager lm = LanguageManager.Instance;
                            PopupManager.Instance.ShowInfoPopup(
                                lm.GetTextValue("ConnectionErrorTitle"),
                                lm.GetTextValue("PopupContentMissingMeshData"),
                                lm.GetTextValue("ButtonOk"),
                                null);
                        }
                        else
                        {
                            ShapeManager.Instance.shapeToAdd = dataModelMesh.uniqueID;
                            SocialManager.Instance.GetMeshData(dataModelMesh.uniqueID, this.gameObject);
                        }

                        // Clears the new badge here as well, because this path returns before the
                        // badge handling further down.
                        if (newIconObject != null && newIconObject.activeSelf)
                        {
                            dataModelMesh.newShape = false;
                            newIconObject.SetActive(false);
                        }
                        return;
                    }

                    // Chooses among three outcomes: in a ToyDesigner design with a shape on the
                    // selected attachment point, that shape is replaced; FantasyCapture meshes or
                    // Voxel designs start a capture unless the blocker tutorial is active;
                    // anything else adds a new layer at the centre.
                    var design = ShapeManager.Instance.GetDesign();
                    if (design != null
                        && design.designType == EnuDesignType.ToyDesigner
                        && ShapeManager.Instance.selectedAttachmentPoint != null
                        && ShapeManager.Instance.ShapeAtPosition(ShapeManager.Instance.selectedAttachmentPoint.transform.position) != null)
                    {
                        ShapeManager.Instance.ReplaceShape(uniqueID);
                    }
                    else if (dataModelMesh.meshType == DataModel.MeshType.FantasyCapture || (design != null && design.designType == EnuDesignType.Voxel))
                    {
                        if (!World.Instance.blockerTutorialActive)
                        {
                            StartCoroutine(World.Instance.AddCapture(dataModelMesh));
                        }
                    }
                    else
                    {
                        StartCoroutine(AddNewLayer(true));
                    }
                }
                else
                {
                    Debug.Log("DataModelMesh null in OnDragShape.OnPress");
                }
            }

            if (newIconObject != null && newIconObject.activeSelf)
            {
                dataModelMesh.newShape = false;
                newIconObject.SetActive(false);
            }
        }

        // Runs after every release that reaches here, and on the early returns of a press, so the
        // next gesture starts clean and the scroll view is re-enabled.
        isPressed = false;
        dragged = false;
        if (dragPanelContents != null)
        {
            dragPanelContents.enabled = true;
        }
    }

    /// <summary>
    /// Falls back to hiding the lock icon straight away when the component is inactive, because
    /// Unity cannot start a coroutine on an inactive object.
    /// </summary>
    public void BreakChains()
    {
        if (isActiveAndEnabled)
        {
            StartCoroutine("BreakChainsCoroutine");
        }
        else
        {
            lockIconObject.SetActive(false);
        }
    }

    /// <summary>
    /// With chainFlashTimes at 10, the broken-chain icon toggles ten times at 0.1 s steps, about
    /// one second in all, and is then hidden whatever state the toggling left it in.
    /// </summary>
    private IEnumerator BreakChainsCoroutine()
    {
        lockIconObject.GetComponent<UISprite>().spriteName = "chain_broken";

        for (int i = 0; i < chainFlashTimes; ++i)
        {
            lockIconObject.SetActive(!lockIconObject.activeSelf);
            yield return new WaitForSeconds(0.1f);
        }

        lockIconObject.SetActive(false);
    }

    /// <summary>
    /// The pop sound plays and the loading indicator hides only once the mesh returns a non-null
    /// texture; a null texture leaves the indicator showing.
    /// </summary>
    public void OnTextureChanged()
    {
        if (dataModelMesh != null && iconTexture != null)
        {
            iconTexture.mainTexture = dataModelMesh.GetTexture();

            if (iconTexture.mainTexture != null)
            {
                MasterAudio.PlaySoundAndForget("MeshPopIn", 1f, HelperExtension.GetRandomMusicalPitch());
                loadingIndicator.SetActive(false);
            }
        }
    }

    /// <summary>
    /// Plays the add sound, then places the shape by one of three rules; only the centred branch
    /// yields, waiting one frame after hiding the loading indicator.
    /// </summary>
    public IEnumerator AddNewLayer(bool inCentre)
    {
        MasterAudio.PlaySoundAndForget("AddShape");

        if (HeroEditor.Instance.inPartSubedit)
        {
            // The base model collider is switched on for the sphere casts so they can hit the
            // hero, and its previous state is restored afterwards.
            MeshCollider baseModelCollider = ReferenceManagerSplash.Instance.editorHero.baseModelTransform.GetComponent<MeshCollider>();
            bool previousEnabled = baseModelCollider ? baseModelCollider.enabled : false;
            if (baseModelCollider)
            {
                baseModelCollider.enabled = true;
            }

            RaycastHit hitInfo;
            Camera gridCam = ReferenceManagerSplash.Instance.editorShapesCamera;
            Ray ray = gridCam.ScreenPointToRay(new Vector3(gridCam.pixelWidth / 2f, gridCam.pixelHeight / 2f, 0));
            Vector3 spawnPosition;

            // First casts a radius-2 sphere from the centre of the editor shapes camera's screen.
            // On a miss it casts again from the ray origin toward the edited part's parent. If
            // both miss, the shape spawns at that parent's position.
            bool raycastHit = Physics.SphereCast(ray, 2f, out hitInfo);
            if (!raycastHit)
            {
                raycastHit = Physics.SphereCast(ray.origin, 2f, 
                    HeroEditor.Instance.GetPartParentTransform(HeroEditor.Instance.heroPartEditingType).position -
                    ray.origin, out hitInfo);
            }

            if (raycastHit)
            {
                spawnPosition = hitInfo.point;
            }
            else
            {
                spawnPosition = HeroEditor.Instance.GetPartParentTransform(HeroEditor.Instance.heroPartEditingType).position;
            }

            if (isShape)
            {
                ShapeManager.Instance.AddAndSelectShape(spawnPosition, uniqueID, true);
            }

            if (baseModelCollider)
            {
                baseModelCollider.enabled = previousEnabled;
            }
        }
        else if (inCentre)
        {
            ShapeManager.Instance.ShowLoadingIndicator(false);
            yield return null;
            if (isShape)
            {
                // Spawns at the world origin; the final argument is true unless the loaded design
                // is a ToyDesigner design.
                ShapeManager.Instance.AddAndSelectShape(Vector3.zero, uniqueID, true, ShapeManager.Instance.GetDesign() == null || ShapeManager.Instance.GetDesign().designType != EnuDesignType.ToyDesigner);
            }
        }
        else
        {
            // Intersects the last mouse ray with the z = 0 plane, or with a plane through the
            // origin facing the camera when the camera forward is more than about 60 degrees off
            // the z axis.
            Ray ray = ReferenceManagerSplash.Instance.editorShapesCamera.ScreenPointToRay(DesktopInputManager.Instance.LastMousePosition);
            Plane plane = new Plane(Vector3.forward, Vector3.zero);

            // Example: a camera looking straight down has a dot of 0 with Vector3.forward, which
            // is below 0.5, so the camera-facing plane is used instead of z = 0.
            if (Mathf.Abs(Vector3.Dot(ReferenceManagerSplash.Instance.editorShapesCamera.transform.forward, Vector3.forward)) < 0.5f)
            {
                plane = new Plane(ReferenceManagerSplash.Instance.editorShapesCamera.transform.forward, Vector3.zero);
            }

            float distance = 0;
            if (plane.Raycast(ray, out distance))
            {
                Vector3 pos = ray.GetPoint(distance);

                if (isShape)
                {
                    ShapeManager.Instance.AddAndSelectShape(pos, uniqueID, true);
                }

                // After a hit, ShapeManager is switched to the Move action and the hit point is
                // stored as the last canvas mouse position.
                ShapeManager.Instance.currentShapeAction = ShapeManager.ShapeActionType.Move;
                DesktopInputManager.Instance.lastMousePositionOnCanvas = pos;
            }
        }
    }
    
    /// <summary>
    /// Example: a press at (100,100) dragged to (130,130) is 1800 squared units away, more than
    /// 1600, so dragged becomes true; the vertical offset of 30 stays under the 50 add threshold.
    /// </summary>
    private void OnDrag(Vector2 delta)
    {
        if (isPressed)
        {
            if (dragged == false)
            {
                if ((mouseDownLocation - UICamera.currentTouch.pos).sqrMagnitude > MAX_DRAG_THRESHOLD_FOR_TAP * MAX_DRAG_THRESHOLD_FOR_TAP)
                {
                    dragged = true;
                    return;
                }
            }

            if (!draggedTooFarToAdd)
            {
                if (Mathf.Abs((mouseDownLocation - UICamera.currentTouch.pos).y) > MAX_DRAG_THRESHOLD_FOR_ADD)
                {
                    draggedTooFarToAdd = true;
                }
            }
        }
    }

    /// <summary>
    /// Rebinds the tile to another mesh: the old handler is removed, the new one is added, target
    /// is renamed "Shape" plus the id, and OnMeshChanged runs once at once.
    /// </summary>
    public void SetMeshInfo(DataModelMesh meshData)
    {
        isShape = true;
        isGroup = false;

        if (dataModelMesh != null)
        {
            dataModelMesh.onMeshChangedE -= OnMeshChanged;
        }

        dataModelMesh = meshData;

        if (dataModelMesh != null && target != null)
        {
            dataModelMesh.onMeshChangedE += OnMeshChanged;

            target.name = "Shape" + dataModelMesh.uniqueID;

            OnMeshChanged();
            // The lock icon is left untouched when the tile's grandparent is the ToyDesigner 3D
            // grid; elsewhere it shows only for locked meshes outside match replay.
            if (lockIconObject != null && transform.parent != null && transform.parent.parent != null && transform.parent.parent.gameObject != ReferenceManagerStart.Instance.shape3DInToyDesignerGrid)
            {
                lockIconObject.SetActive(!dataModelMesh.unlocked && !(DesignManager.Instance.designLoadReason == DesignManager.DesignLoadReason.matchReplay));
            }                    
        }
        else
        {
            Debug.LogWarning("SetMeshInfo called with null meshData " + meshData + " or target " + target);
        }
    }

    private void OnMeshChanged()
    {
    }

    /// <summary>
    /// Gesture state shared by OnPress, OnDrag and Update; dragged stays set until the next release
    /// resets it.
    /// </summary>
    bool draggedTooFarToAdd = false;
    float timePressed = 0;
    Vector2 mouseDownLocation = Vector2.zero;
    bool dragged = false;
}
