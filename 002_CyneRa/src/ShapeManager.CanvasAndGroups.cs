/*
 * Loads designs into the editor canvas, clears them, copies or re-meshes the selected shapes, and
 * keeps the selection box and its manipulation controls up to date. FillCanvas waits for the
 * canvas to load, then starts two repeating autosaves and sets up the editor. ClearCanvas stops
 * those autosaves, empties the canvas, undo/redo history and selection, and nulls the design
 * reference it is given. The members share selectedShapes, unselectedObjectsMoving and the group
 * "king" flag. GetGroupKing chooses the shape whose transform frames the selection box, and
 * CalculateBounds rebuilds currentSelectionBounds and the controls after nearly every change to
 * the selection or the canvas contents.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using DataModel;
using UnityEngine;
using System.Linq;
using UnityEngine.Events;
using DG.Tweening;
using DarkTonic.MasterAudio;
using UnityEngine.EventSystems;

public partial class ShapeManager : MonoBehaviour 
{
    /// <summary>
    /// Coroutine that sets the action to Loading and fills the canvas with the given design, or
    /// with the canvas's current design when none is passed. Editor setup such as grid shapes,
    /// autosaves and doodler handling runs only when this is not the image maker and parentObject
    /// is null. The undo/redo buttons, the platform visibility and the loading indicator are
    /// refreshed in every case.
    /// </summary>
    public IEnumerator FillCanvas(GameObject parentObject, bool createCollision = true, DesignInfo editCanvasSaveInfo = null)
    {
        currentShapeAction = ShapeActionType.Loading;
        if (editCanvasSaveInfo == null)
            editCanvasSaveInfo = shapeCanvas.editCanvasSaveInfo;
        // Yielding the nested IEnumerator makes the coroutine wait until the canvas is fully
        // filled, so the checks below (for example dataShapes.Count) see the loaded shapes.
        yield return shapeCanvas.FillCanvas(parentObject, createCollision, editCanvasSaveInfo, currentTime);

        if (!SocialManager.Instance.isImageMaker && parentObject == null) // don't do any of the input stuff below if this is just an import
        {
            PopulateAssets.Instance.UpdateGridShapes(editCanvasSaveInfo.designType);
            if (ShapePanelManager.Instance)
                ShapePanelManager.Instance.EnableDisableShaperExclusiveButtons(DesignInfo.IsShaperEditor(editCanvasSaveInfo.designType));
            // Start our autosave timers
		    InvokeRepeating("AutoSaveDesign", 15f, 600f);
		    InvokeRepeating("AutoSaveDesignLocal", 30f, 30f);

            // An empty shaper or Shape design starts with the doodler painter cleared. Recomputing
            // bounds with nothing selected hides the manipulation controls.
            if (shapeCanvas.dataShapes.Count == 0 && (DesignInfo.IsShaperEditor(editCanvasSaveInfo.designType) || editCanvasSaveInfo.designType == EnuDesignType.Shape))
            {
                if (ReferenceManagerEditor.Instance.doodlerPainter)
                {
                    ReferenceManagerEditor.Instance.doodlerPainter.ClearModel();
                    ReferenceManagerEditor.Instance.doodlerPainter.ClearCurves();
                }
                
                CalculateBounds();
                EventDelegatemanager.ShapeSelectAndDeselect();
            }
            else if (editCanvasSaveInfo.designType == EnuDesignType.Doodler && !isLoading)
            {
                // Doodler design outside a load: if the painter's MainObject has no children, the
                // shape dictionary is emptied and a default "plaque_icon" model is loaded unless
                // the doodler tutorial is running. DoodlerIO is enabled either way.
                if(DoodlerIO.Instance.painter.gameObject.GetChildByName("MainObject").transform.childCount == 0)
                {
                    shapeCanvas.shapesDict.Clear();

                    if (!Singleton<DoodlerIO>.Instance.doodlerTutorialActive)
                        Singleton<DoodlerIO>.Instance.painter.GetComponent<PaintCurveMeshComponent>().LoadModel("plaque_icon");
                }
                DoodlerIO.Instance.enabled = true;
            }
        }
        
        // Make sure we have the correct buttons being shown
        RefreshUndoRedoClearButtons();

        CameraOrbit orbitCam = ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<CameraOrbit>();
        if (orbitCam)
            orbitCam.UpdatePlatformVisibility();

        if(!SocialManager.Instance.isImageMaker)
            if(DesignManager.Instance != null)
                DesignManager.Instance.HideLoadingIndicator();
    }

    /// <summary>
    /// Clears the canvas's own edit design. Because that field is passed by ref, it becomes null
    /// when the clear finishes.
    /// </summary>
    public void ClearCanvas(bool removeRedundantAssetsData, bool removeGameObjects = true)
    {
        ClearCanvas(ref shapeCanvas.editCanvasSaveInfo, removeRedundantAssetsData, removeGameObjects);
    }

	/// <summary>
	/// Stops both autosave repeats started by FillCanvas before any other teardown, then closes
	/// editor panels, clears the doodler and leaves bend mode. After that it empties the canvas,
	/// voxel data, undo/redo history, selection and current layer, and finally sets the caller's
	/// target to null.
	/// </summary>
	public void ClearCanvas(ref DesignInfo target, bool removeRedundantAssetsData, bool removeGameObjects = true)
	{
        if (IsInvoking("AutoSaveDesign"))
            CancelInvoke("AutoSaveDesign");
        if (IsInvoking("AutoSaveDesignLocal"))
            CancelInvoke("AutoSaveDesignLocal");
        
        if (!SocialManager.Instance.isImageMaker)
        {
            if (scrollViewModelsPanel && scrollViewModelsPanel.activeSelf)
                scrollViewModelsPanel.SetActive(false);
            if (scrollViewShapes3DPanel && scrollViewShapes3DPanel.activeSelf)
                scrollViewShapes3DPanel.SetActive(false);

            if (TextPanelState.Instance != null)
                TextPanelState.Instance.OnLayerSelect(null, false);
        }

        if (ReferenceManagerEditor.Instance.doodlerObject && ReferenceManagerEditor.Instance.doodlerObject.activeSelf)
        {
            Singleton<DoodlerIO>.Instance.painter.ClearModel();
            Singleton<DoodlerIO>.Instance.painter.ClearCurves();
        }

        // Bend mode is treated as on while its centre icon exists, so toggling here turns it off.
        if (cachedShapeUIs[ShapeUIType.BendCenterIcon] != null)
            ToggleBendMode();

        // target is passed by value here, so only the assignment further down nulls the caller's
        // reference.
        shapeCanvas.ClearCanvas(target, removeRedundantAssetsData, removeGameObjects);

        // properly dispose of voxel memory if ClearCanvas is called on voxels
        if (shapeCanvas != null && shapeCanvas.designType == EnuDesignType.Voxel && Singleton<World>.Instance != null)
        {
            Singleton<World>.Instance.ClearAllData();
        }

        // Undo and redo states belong to the design being cleared, so they are dropped with it.
        shapeCanvas.undoStates.Clear();
		shapeCanvas.redoStates.Clear();
            
        selectedShapes.Clear();
        unselectedObjectsMoving.Clear();
        currentLayer = null;

		Debug.Log("SET DESIGN (null):  WAS " + (target == null ? "NULL" : target.globalUID));
        // Sets the caller's variable to null. Through the first overload, that variable is
        // shapeCanvas.editCanvasSaveInfo.
        target = null;
        
        // Reset all our gameplay specific flags
		needsASnapshot = false;
        viewRotatedSinceSave = false;

        // With the selection now empty, this hides the manipulation controls.
        CalculateBounds();

        // Mesh data is cleared only when redundant-asset removal was asked for and the device is
        // low-memory. Unused Unity assets are unloaded on every clear on a low-memory device.
        if (removeRedundantAssetsData && PerfManager.Instance.IsLowMemoryDevice())
        {
            MeshManager.Instance.ClearMeshData();
        }

        if (PerfManager.Instance.IsLowMemoryDevice())
        {
            Resources.UnloadUnusedAssets();
        }
    }

    /// <summary>
    /// Copies every selected shape and offsets each copy from its original. The copies become the
    /// new selection, and one undo entry records them together with their originals' IDs. If the
    /// shape editor is open, its save dialog is shown and nothing is copied.
    /// </summary>
    public void DuplicateLayers()
    {
        if(ShapeEditor.IsShapeEditorEnabled)
        {
            ShapeEditor.Instance.ShowSaveDialog();
            return;
        }

        if (selectedShapes.Count == 0)
            return;
        // With more than one shape selected, all copies share one fresh group GUID, so they form a
        // new group apart from the originals. A single copy gets an empty groupUID and so belongs
        // to no group.
        bool equateModel = selectedShapes.Count > 1;

        string newBooleanModel = equateModel ? SocialManager.Instance.GenerateGUID() : string.Empty;

        // The default offset is 5 units along world X. With a king, the offset is 5 times
        // selectionControlsRightNormalised mapped by the king's localToWorldMatrix, which applies
        // its rotation and scale. For example, if that vector is (1,0,0) and the king is rotated
        // 90° about Y at unit scale, the offset is (0,0,-5).
        Vector3 pos = new Vector3(5, 0, 0);

        GameObject kingObject = GetGroupKing();
        if (kingObject != null)
            pos = 5f * kingObject.transform.localToWorldMatrix.MultiplyVector(selectionControlsRightNormalised);

        MasterAudio.PlaySoundAndForget ("CopyShape");

        // The shake tweens of all originals are joined into one sequence, which plays once after
        // the loop.
        Sequence s = DOTween.Sequence();
        List<GameObject> newSelectedShapes = new List<GameObject>();

        List<int> originIds = new List<int>();
        foreach (GameObject shape in selectedShapes)
        {
            ViewShape vShape = shape.GetComponent<ViewShape>();
            originIds.Add(vShape.dataModelShape.modelBase.shapeID);
            s.Join(shape.transform.DOShakeScale(0.5f, 0.5f, 50));
            // create a new shape (at the exact position) from current serialised data
            byte[] bytes = vShape.dataModelShape.DoSerialize();
            DataModelShape dm = new DataModelShape();
            dm.DoDeserialize(bytes);

            // overwrite shapeID with our next incremental id
            DataModelShape.lastShapeID++;
            dm.modelBase.shapeID = DataModelShape.lastShapeID;

            // group all copied shapes that originally came in a boolean making
            dm.modelBase.groupUID = newBooleanModel;
            
            //This part is needed so that we copy also the text meshes
            if (dm.modelBase.isText)
            {
                DataModelMesh meshData = MeshManager.Instance.GetMeshData(dm.modelBase.meshUID).Clone();
                meshData.uniqueID = SocialManager.Instance.GenerateGUID();
                dm.modelBase.meshUID = meshData.uniqueID;
                MeshManager.Instance.AddMeshData(meshData);
            }
            else if (dm.modelBase.hasPower || dm.modelBase.isJoined)
            {
                dm.modelBase.hasPower = false;
                dm.modelBase.isJoined = false;
            }

            GameObject cloned = AddShape(dm, null, false, true, false, true);
            newSelectedShapes.Add(cloned);
            // now move the new shape one shape unit to the right relative to the copied original
            ViewShape shapeView = cloned.GetComponent<ViewShape>();
            cloned.GetComponent<ViewShape>().Move(pos, currentTime, true, true);
            //it is important to update the shape (parameters won't apply unless the shape is evaluated)
            if (shapeView.IsGear)
            {
                GearsManager.Instance.ProcessViewShapeUpdates(shapeView, true, true);
                shapeView.EvaluateShape(currentTime, false);
                GearsManager.Instance.UpdatePowerFlow();
            }
        }
        s.Play();
        if(newSelectedShapes.Count > 0)
        {
            AddToUndo(newSelectedShapes, UndoRedoType.DuplicateShape, "", originIds);
        }

        //if replay, remove highlight glow from previous shape
        if (DesignManager.Instance.designLoadReason == DesignManager.DesignLoadReason.matchReplay &&
            ReplayManager.Instance.CurrentReplayerState.actionType == UndoRedoType.DuplicateShape &&
            selectedShapes.Contains(ReplayManager.Instance.stepHighlightedShape))
        {
            ReplayManager.Instance.stepHighlightedShape = null;
        }
        
        // The originals are deselected and the copies are selected, so further edits act on the
        // copies.
        selectedShapes.Clear ();
        selectedShapes = newSelectedShapes;
        if (isTextSelected)
        {
            FindAndSelectTextLayer();
        }
        CalculateBounds ();
        EventDelegatemanager.ShapeSelectAndDeselect();
        OnSelectionChanged ();
        

        //if this final state of the design must be included in the replay, set to take a snapshot
        if(DesignManager.Instance.designLoadReason == DesignManager.DesignLoadReason.matchReplay)
            ReplayManager.Instance.ActionMade(true, UndoRedoType.DuplicateShape);

    }

    /// <summary>
    /// Gives every selected non-text shape the mesh sMeshId. The undo entry is recorded before any
    /// mesh changes, so it captures the old meshes. The mesh data is looked up once and shared by
    /// all the shapes being changed.
    /// </summary>
    public void ReplaceShape(string sMeshId)
    {
        if (selectedShapes.Count == 0)
            return;
        List<GameObject> toBeReplaced = new List<GameObject>();
        foreach (GameObject shape in selectedShapes)
        {
            if (shape.GetComponent<ViewShape>().dataModelShape.modelBase.isText) continue;
            toBeReplaced.Add(shape);
        }

        AddToUndo(toBeReplaced, UndoRedoType.ReplaceShape);

        DataModelMesh shapeMesh = MeshManager.Instance.GetMeshData(sMeshId);
        for(int i=0; i < toBeReplaced.Count; ++i)
        {
            ViewShape viewShape = toBeReplaced[i].GetComponent<ViewShape>();
            viewShape.dataModelShape.modelBase.meshUID = sMeshId;
            viewShape.SetMeshInfo(shapeMesh);
        }

        CalculateBounds();
    }

    /// <summary>
    /// Draws the 12 edges of an axis-aligned box for one frame in Unity's Scene view: four around
    /// the +z face, four around the -z face, and four joining them.
    /// </summary>
    public void DrawDebugBounds(Bounds bounds, Color col)
    {
        Debug.DrawLine(bounds.center + new Vector3(bounds.extents.x,bounds.extents.y,bounds.extents.z),bounds.center+ new Vector3(-bounds.extents.x,bounds.extents.y,bounds.extents.z),col);
        Debug.DrawLine(bounds.center + new Vector3(-bounds.extents.x,bounds.extents.y,bounds.extents.z),bounds.center + new Vector3(-bounds.extents.x,-bounds.extents.y,bounds.extents.z),col);
        Debug.DrawLine(bounds.center + new Vector3(-bounds.extents.x,-bounds.extents.y,bounds.extents.z),bounds.center + new Vector3(bounds.extents.x,-bounds.extents.y,bounds.extents.z),col);
        Debug.DrawLine(bounds.center + new Vector3(bounds.extents.x,-bounds.extents.y,bounds.extents.z),bounds.center + new Vector3(bounds.extents.x,bounds.extents.y,bounds.extents.z),col);
        Debug.DrawLine(bounds.center + new Vector3(bounds.extents.x,bounds.extents.y,-bounds.extents.z),bounds.center + new Vector3(-bounds.extents.x,bounds.extents.y,-bounds.extents.z),col);
        Debug.DrawLine(bounds.center + new Vector3(-bounds.extents.x,bounds.extents.y,-bounds.extents.z),bounds.center + new Vector3(-bounds.extents.x,-bounds.extents.y,-bounds.extents.z),col);
        Debug.DrawLine(bounds.center + new Vector3(-bounds.extents.x,-bounds.extents.y,-bounds.extents.z),bounds.center + new Vector3(bounds.extents.x,-bounds.extents.y,-bounds.extents.z),col);
        Debug.DrawLine(bounds.center + new Vector3(bounds.extents.x,-bounds.extents.y,-bounds.extents.z),bounds.center + new Vector3(bounds.extents.x,bounds.extents.y,-bounds.extents.z),col);

        Debug.DrawLine(bounds.center + new Vector3(bounds.extents.x,bounds.extents.y,bounds.extents.z),bounds.center + new Vector3(bounds.extents.x,bounds.extents.y,-bounds.extents.z),col);
        Debug.DrawLine(bounds.center + new Vector3(bounds.extents.x,-bounds.extents.y,bounds.extents.z),bounds.center + new Vector3(bounds.extents.x,-bounds.extents.y,-bounds.extents.z),col);
        Debug.DrawLine(bounds.center + new Vector3(-bounds.extents.x,-bounds.extents.y,bounds.extents.z),bounds.center + new Vector3(-bounds.extents.x,-bounds.extents.y,-bounds.extents.z),col);
        Debug.DrawLine(bounds.center + new Vector3(-bounds.extents.x,bounds.extents.y,bounds.extents.z),bounds.center + new Vector3(-bounds.extents.x,bounds.extents.y,-bounds.extents.z),col);
    }

    /// <summary>
    /// Draws two quads, p00–p03 and p10–p13, each as a closed loop, and joins them corner to corner
    /// by matching index.
    /// </summary>
    public void DrawDebugBox(Vector3 p00, Vector3 p01, Vector3 p02, Vector3 p03, Vector3 p10, Vector3 p11, Vector3 p12, Vector3 p13, Color col)
    {
        Debug.DrawLine(p00, p01,col);
        Debug.DrawLine(p01, p02, col);
        Debug.DrawLine(p02, p03, col);
        Debug.DrawLine(p03, p00, col);

        Debug.DrawLine(p10, p11, col);
        Debug.DrawLine(p11, p12, col);
        Debug.DrawLine(p12, p13, col);
        Debug.DrawLine(p13, p10, col);

        Debug.DrawLine(p00, p10, col);
        Debug.DrawLine(p01, p11, col);
        Debug.DrawLine(p02, p12, col);
        Debug.DrawLine(p03, p13, col);
    }
    
    /// <summary>
    /// Scans the shapes in current canvas and calculates the bounds of the selection.
    /// In the local case of Editor mode, we can be selecting a single shape or a grouped shape inside Current Doodler
    /// </summary>
    public void CalculateBounds()
    {
        // Both values are reset on every call. With no king, the box stays at zero size at the
        // origin.
        currentSelectionBounds = new Bounds();
        currentSelectionRotation = Quaternion.identity;
        if (designDisplaySelected){
            currentSelectionBounds = _importDesignDisplay.GetBounds();
            CreateManipulationControls (currentSelectionBounds, currentSelectionRotation, true);
        }
        else
        {
        	// this function is ambiguous because the bounds of each shape can be in either local or world space 
            // depending on which shape were actually calculating the bounds for. This convoluted method is an
            // attempt to accurately always get the have the bounds in the local space of the shape designated as king
            // Commented polarity is target reference coordinate system tagging
            GameObject kingShape = GetGroupKing ();
            ViewShape kingViewShape = null;
            
            if (kingShape != null) { // King Local
                kingViewShape = kingShape.GetComponent <ViewShape> ();            
                if (kingViewShape != null)
                {
                    // In global mode the box is world-aligned and starts as a point at the king's
                    // position. In local mode it starts as the king's mesh bounds in the king's
                    // own space, and the king's rotation orients the controls.
                    if (IsGlobalPosition) {
                        currentSelectionBounds.center = kingShape.transform.position;
                    }
                    else
                    {
                        currentSelectionBounds = kingViewShape.meshForDisplay.bounds;
                        currentSelectionRotation = kingViewShape.transform.rotation;
                    }
                }
            }

            if (selectedShapes.Count == 0)
                HideManipulationControls ();
        	
            if (!ShapeEditor.IsShapeEditorEnabled && selectedShapes.Count > 0)
            {
                if (kingViewShape != null)
                {
                    foreach (GameObject selectedShape in selectedShapes) // Your Local
                    {
                        // In local mode the king is skipped because its bounds already seed the
                        // box. In global mode the king's corners are added like any other shape's.
                        if (!IsGlobalPosition && selectedShape == kingViewShape.gameObject)
                            continue;

                        Bounds bounds = selectedShape.GetComponent <ViewShape> ().meshForDisplay.bounds;
                        
                        // This matrix maps the shape's mesh space into world space (global mode)
                        // or into the king's local space (local mode).
                        Matrix4x4 m;
                        if (IsGlobalPosition) {
                            m = selectedShape.transform.localToWorldMatrix;
                        }
                        else
                        {
                            m = kingViewShape.transform.worldToLocalMatrix * selectedShape.transform.localToWorldMatrix;
                        }

                        // All eight corners are transformed because a rotated box's extent depends
                        // on every corner. Using only the two opposite corners could leave the
                        // combined box too small.
                        currentSelectionBounds.Encapsulate (m.MultiplyPoint (bounds.center + bounds.extents));
                        currentSelectionBounds.Encapsulate (m.MultiplyPoint (bounds.center - bounds.extents));
                        
                        currentSelectionBounds.Encapsulate (m.MultiplyPoint (bounds.center + new Vector3 (-bounds.extents.x, bounds.extents.y, bounds.extents.z)));
                        currentSelectionBounds.Encapsulate (m.MultiplyPoint (bounds.center + new Vector3 (-bounds.extents.x, bounds.extents.y, -bounds.extents.z)));
                        currentSelectionBounds.Encapsulate (m.MultiplyPoint (bounds.center + new Vector3 (-bounds.extents.x, -bounds.extents.y, bounds.extents.z)));
                        currentSelectionBounds.Encapsulate (m.MultiplyPoint (bounds.center + new Vector3 (bounds.extents.x, -bounds.extents.y, bounds.extents.z)));
                        currentSelectionBounds.Encapsulate (m.MultiplyPoint (bounds.center + new Vector3 (bounds.extents.x, -bounds.extents.y, -bounds.extents.z)));
                        currentSelectionBounds.Encapsulate (m.MultiplyPoint (bounds.center + new Vector3 (bounds.extents.x, bounds.extents.y, -bounds.extents.z)));
                    }
				
				    // If no text is selected and the combined box is flat on any axis, for example
				    // size (2,2,0), the selection is deleted and the deletion is added to undo.
				    if (TextPanelState.Instance.isTextObjectSelected == false)
				    {   	
					    if (currentSelectionBounds.size.x < Mathf.Epsilon || currentSelectionBounds.size.y < Mathf.Epsilon || currentSelectionBounds.size.z < Mathf.Epsilon)
					    {
						    DeleteShape(bDelete: true, deletingAll: false, addToUndo: true);
					    }
				    }
                }
                // Runs even when no king was found, in which case the controls are built from the
                // zero-size box.
                CreateManipulationControls (currentSelectionBounds, currentSelectionRotation, IsGlobalPosition);
            }
        }
        
        // Calculate width / height/ depth. Disabled if dimensions panel off, disabled on the new tab during signatures tutorial step 2,
        //                                 disabled on the Booleans tab during boolean tutorial step 3
        if (DimensionsManager.Instance != null && booleanMode == ModifierType.None && !groupingActive && !SnappingActive
            && PopupTutorials.Instance.ActiveTutorialName != "Catch the rabbit")
        {
            DimensionsManager.Instance.UpdateNow();
        }
    }

    /// <summary>
    /// The selection is emptied before OnSelectionChanged and CalculateBounds run, so both see no
    /// selection, and CalculateBounds therefore hides the controls. Gears are deselected and bend
    /// mode is left afterwards.
    /// </summary>
    public void DeselectAllShapes()
    {
        selectedShapes.Clear();
        TextPanelState.Instance.OnLayerSelect(null, false);
		OnSelectionChanged();
        CalculateBounds();
        EventDelegatemanager.ShapeSelectAndDeselect();
        if (isTextSelected == true)
        {
            TextPanelState.Instance.OnLayerSelect(null, false);
        }

        if (GearsManager.Instance != null)
        {
            GearsManager.Instance.DeselectGears();
        }
        
        if (cachedShapeUIs[ShapeUIType.BendCenterIcon] != null)
            ToggleBendMode();
    }
    
    /// <summary>
    /// Searches from the most recently added shape backwards, and the first text shape found
    /// becomes the text panel's layer. If no text shape is selected, nothing changes.
    /// </summary>
    public void FindAndSelectTextLayer()
    {
        for (int k = selectedShapes.Count - 1; k >= 0; k--)
        {
            ViewShape viewSelectedShape = selectedShapes[k].GetComponent<ViewShape>();
            if (viewSelectedShape.dataModelShape.modelBase.isText)
            {
                TextPanelState.Instance.OnLayerSelect(selectedShapes[k],true);
                return;
            }
        }
    }

    /// <summary>
    /// Find the player's selected group's "king": the shape that determines the boolean model visually. Can be an empty,
    /// It takes priority in grouping operations (grouping/explode/equate)
    /// </summary>
    public GameObject GetGroupKing (string groupUid = "")
    {
        if (MeshImporter.Instance != null && MeshImporter.Instance.CurrentObject != null)
        {
            return MeshImporter.Instance.CurrentObject;
        }
        else if (shapeCanvas != null && shapeCanvas.designType == EnuDesignType.Voxel)
        {
            return VoxelPersistance.BrushTransformObject;
        }
        else if (unselectedObjectsMoving.Count > 0)
        {
            return GetUnselectedGroupKing();
        }
        else if (selectedShapes.Count == 0 && groupUid == string.Empty) {
            return null;
        }
        
        if (selectedShapes.Count == 1) {
            return selectedShapes[0];
        }
        
        if (groupUid == string.Empty)
            groupUid = selectedShapes [0].GetComponent <ViewShape> ().dataModelShape.modelBase.groupUID;
        foreach (    KeyValuePair<int, GameObject> k in Instance.shapeCanvas.shapesDict) {
            ViewShape shapeSelected = k.Value.GetComponent <ViewShape> ();
            if (shapeSelected.dataModelShape.modelBase.groupUID == groupUid && shapeSelected.dataModelShape.modelBase.isGroupKing)
                return shapeSelected.gameObject;
        }
        
        if (selectedShapes.Count == 0)
            return null;
        //king shape missing, make the first selected shape the king
        selectedShapes [0].GetComponent <ViewShape> ().dataModelShape.modelBase.isGroupKing = true;
        return selectedShapes [0];
    }
    
    /// <summary>
    /// Like GetGroupKing but for unselected moving shapes. It never promotes a king, so it returns
    /// null when none in the group is flagged.
    /// </summary>
    public GameObject GetUnselectedGroupKing ()
    {
        if (unselectedObjectsMoving.Count == 0)
            return null;
        if (unselectedObjectsMoving.Count == 1)
        {
            return unselectedObjectsMoving[0];
        }
        
        string groupUid = unselectedObjectsMoving [0].GetComponent <ViewShape> ().dataModelShape.modelBase.groupUID;
        foreach (    KeyValuePair<int, GameObject> k in Instance.shapeCanvas.shapesDict) {
            ViewShape shapeSelected = k.Value.GetComponent <ViewShape> ();
            if (shapeSelected.dataModelShape.modelBase.groupUID == groupUid && shapeSelected.dataModelShape.modelBase.isGroupKing)
                return shapeSelected.gameObject;
        }
        return null;
    }
    
    /// <summary>
    /// Picks as the new king the remaining member whose backward (-forward) direction is closest in
    /// angle to the group's average backward direction. For example, with backward directions
    /// (0,0,1), (0,0,1) and (1,0,0), the normalized sum is about (0.447,0,0.894), giving angles of
    /// about 26.6°, 26.6° and 63.4°. Because the comparison is strict, ties go to the first member
    /// enumerated. Only the new king's flag is set here. If no other member exists, nothing
    /// changes.
    /// </summary>
    void SetNewKingOfGroup(string groupUid, ViewShape oldKing)
    {
        List<ViewShape> shapesTmp = new List<ViewShape>();
        Vector3 accum = new Vector3 ();
        foreach (    KeyValuePair<int, GameObject> k in Instance.shapeCanvas.shapesDict) {
            ViewShape shapeSelected = k.Value.GetComponent<ViewShape>();
            if (shapeSelected == oldKing)
                continue;
            if (shapeSelected.dataModelShape.modelBase.groupUID != groupUid)
                continue;
            accum = accum + -shapeSelected.transform.forward;
            shapesTmp.Add(shapeSelected);
        }
        
        Vector3 norma = accum.normalized;
        
        ViewShape newKing = null;
        float minAngle = Mathf.Infinity;
        
        foreach (    ViewShape shape in shapesTmp) {
            float theAngle = Vector3.Angle (-shape.transform.forward, norma);
            if (theAngle < minAngle) {
                minAngle = theAngle;
                newKing = shape;
            }
        }
        
        if (newKing != null) {
            newKing.dataModelShape.modelBase.isGroupKing = true;
        }
    }

    /// <summary>
    /// Selects or deselects the shape under the pointer. Nothing happens while browsing competition
    /// entries that cannot be edited, while recording video, when the design is not editable, for
    /// tutorial-locked or locked shapes, and for hits inside a DesignDisplay or another
    /// ShapeCanvas.
    /// </summary>
    public void SelectShapeAtPosition(Vector2 mousePos, bool shouldAffectGroup = false, bool ignoreGroupedShapes = false)
	{
        if ((Competition.Instance.browsingCompetitionEntries && !Competition.Instance.CanEditSelectedDesign()) ||
            DesignManager.Instance.RecordingVideo || 
            !DesignManager.Instance.ShouldBeEditable())
            return;

        GameObject theShape = FindMouseHoveredShape(mousePos);
        bool shouldDeselectPrevious = false;

        if (PopupTutorials.Instance.ActiveTutorial != null && !PopupTutorials.Instance.ActiveTutorial.unlocked && 
            theShape != null && PopupTutorials.Instance.ActiveTutorial.lockShapeIds.Contains(theShape.GetComponent<ViewShape>().dataModelShape.modelBase.shapeID))
            return;

        if (theShape != null && theShape.GetComponent<ViewShape>().dataModelShape.IsLocked())
            return;

        if (theShape != null)
        {
            // disregard hits on DesignDisplay panel
            Transform t = theShape.transform;
            // Walks up to the root, so a hit on any child of a display panel or a foreign canvas
            // is ignored.
            while (t != null)
            {
                if (t.gameObject.GetComponent <DesignDisplay>() != null || 
                    (t.gameObject.GetComponent<ShapeCanvas>() != null && t.gameObject.GetComponent <ShapeCanvas> () != ShapeManager.Instance.canvas))
                {
                    return;
                }
                t = t.parent;
            }
        }

        if (theShape)
        {
            // While grouping with one shape selected, clicking that same shape is ignored, so it
            // cannot toggle itself off.
            if (groupingActive && selectedShapes.Count == 1)
            {
                if (theShape == selectedShapes[0])
                    return;
            }

            //Register action for undo if affectGroup, and we are not in a selection
            if (shouldAffectGroup)
            {
                Vector3 camPos = ReferenceManagerSplash.Instance.editorShapesCamera.transform.position;
                Vector3 camAngle = ReferenceManagerSplash.Instance.editorShapesCamera.transform.eulerAngles;
                DesignEditorState stateToSave = new DesignEditorState(shapeCanvas, selectedShapes, null, UndoRedoType.SelectShape, camPos, camAngle, GetOptionScaleProportional(),
                    default(PrecisionType), shapeCanvas.editCanvasSaveInfo.lastChange, SocialManager.Instance.m_sUsername, "");
                shapeCanvas.undoStates.Add(stateToSave);
            }

            shouldDeselectPrevious = true;
            SelectOrDeselectShape(theShape, shouldAffectGroup, ignoreGroupedShapes);
        }
		else
		{
            // A click on empty space changes nothing during the early steps of the "Bug catcher"
            // tutorial, or while grouping or snapping.
            if ((PopupTutorials.Instance.PopupTutorialActive) && (PopupTutorials.Instance.ActiveTutorialName == "Bug catcher")
                && (PopupTutorials.Instance.ActiveTutorialStep < 6))
                return;

            if (groupingActive || SnappingActive)
                return;

            // The deselect sound plays only if something was selected.
            if (selectedShapes.Count > 0)
                shouldDeselectPrevious = true;
            selectedShapes.Clear ();
            if (shouldDeselectPrevious)
                MasterAudio.PlaySoundAndForget ("DeselectShape");
            if (isTextSelected == true)
                {
                    TextPanelState.Instance.OnLayerSelect(null, false);
                }
        }

        //If we have something selected, we deselect the other objects that we had selected in move tool
        if (selectedShapes.Count > 0 && unselectedObjectsMoving.Count > 0)
        {
            unselectedObjectsMoving.Clear();
        }

        // Selection listeners fire only after a hit, or after a miss that cleared a non-empty
        // selection.
        if (shouldDeselectPrevious)
            OnSelectionChanged ();
	}

    /// <summary>
    /// Frames the camera looks at a specific shape, and any other shapes that are part of its boolean group
    /// </summary>
    public void CentreCameraOnShape(GameObject shape)
    {
        CameraOrbit cameraOrbit = ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<CameraOrbit>();
        TweenTransform tweenTransform = ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<TweenTransform>();

        Bounds composedBounds = shape.GetComponentInChildren<Collider>().bounds;

        // Get all shapes in the same boolean as this shape and add it to calc
        ViewShape thisShapeView = shape.GetComponent<ViewShape>();
        if (thisShapeView != null && thisShapeView.dataModelShape.modelBase.groupUID != string.Empty)
        {
            foreach (KeyValuePair<int, GameObject> k in Instance.shapeCanvas.shapesDict)
            {
                GameObject shapeToCheck = k.Value;
                if (shapeToCheck.GetComponent<ViewShape>().dataModelShape.modelBase.groupUID ==
                    thisShapeView.dataModelShape.modelBase.groupUID)
                {
                    // Group members are read through GetComponent on their own object, while the
                    // clicked shape uses GetComponentInChildren.
                    Bounds shapeBounds = shapeToCheck.GetComponent<Collider>().bounds;
                    composedBounds.Encapsulate(shapeBounds.min);
                    composedBounds.Encapsulate(shapeBounds.max);
                }
            }
        }
        
        MasterAudio.PlaySoundAndForget("Woosh", 1f, null, 0f, "Woosh3");
        
        Vector3 lookPos = composedBounds.center;
        float dist = composedBounds.size.magnitude;
		cameraOrbit.SetTargetPosition (lookPos, dist, tweenTransform);
    }
}
