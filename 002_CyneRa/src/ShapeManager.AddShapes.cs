/*
 * Adds shapes to the editing canvas and keeps the editor's per-frame state in step. Shape creation
 * goes through shapeCanvas.AddShape, and this class then aligns the result to a chosen attachment
 * point, snaps it onto what lies below, builds child attachment-point objects, records undo and
 * updates the selection. Importing a design happens in two stages: ImportDesign starts a
 * DesignDisplay load and sets designDisplaySelected and _designDisplayLoading, and Update later
 * moves the loaded children into the canvas with offset shape IDs, one shared group UID and a
 * single group king. Undo states go through two AddToUndo overloads, each of which clears the redo
 * list and stamps lastChange. OnCameraMove swaps shapes the camera sits inside to a translucent
 * wireframe, and the remaining methods drive the top message, the save icon, the editor slide
 * panel and debug gizmos.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;


public partial class ShapeManager : MonoBehaviour
{
    /// <summary>
    /// For each shape, tests whether the camera position newPos lies inside the shape's collider.
    /// If it does, the shape is shown as a wireframe and its own renderer is hidden. If it does
    /// not, the renderer is restored and the wireframe is hidden. Nothing is done while a design
    /// display is selected for import.
    /// </summary>
    public void OnCameraMove(Vector3 newPos, bool doWireframeWhenInsideShapes)
    {
        // Don't do when boolean setup active - can't edit meshes directly.
        if (booleanMode != DataModel.ModifierType.None) return;

        foreach (var kvp in Instance.shapeCanvas.shapesDict)
        {
            GameObject shapeGO = kvp.Value;
            ViewShape viewShape = shapeGO.GetComponent<ViewShape>();

            if (!designDisplaySelected)
            {
                // Don't do wireframes inside objects when either grouping or snapping switched on.
                if ((!groupingActive && !SnappingActive) || (!SnappingActive && selectedShapes.Contains(shapeGO)))
                {
                    Bounds bnds = viewShape.GetBound(false);
                    Collider col = viewShape.GetComponent<Collider>();
                    if (col != null)
                    {
                        // The length of the bounds diagonal caps both raycasts, so hits are only
                        // searched within one shape-size of the camera.
                        float maxDist = bnds.size.magnitude;
                        Ray rayTowardsCamera = new Ray(newPos, Vector3.forward);
                        RaycastHit hitForward;
                        // Collider.Raycast only reports hits on this one collider. The ray runs
                        // along world +Z from the camera position.
                        bool hitTheCamera = col.Raycast(rayTowardsCamera, out hitForward, maxDist);
                        // If the forward cast missed, hitForward is default and this value is just
                        // newPos's distance from the origin. It is only used in the hit branch
                        // below.
                        float distanceFromCameraToHit = (hitForward.point - newPos).magnitude;
                        RaycastHit hitBack;
                        bool hitTheOrbittingPiece;
                        if (hitTheCamera)
                        {
                            // Casts from the forward hit point back toward the camera over the
                            // same distance. The shape counts as surrounding the camera when the
                            // return hit lands closer to newPos than the forward hit did. For
                            // example, a forward hit at 5 units and a return hit 2 units from the
                            // camera gives 2 < 5, so the wireframe is shown.
                            col.Raycast(new Ray(newPos + Vector3.forward * distanceFromCameraToHit, -Vector3.forward), out hitBack, distanceFromCameraToHit);
                            hitTheOrbittingPiece = (hitBack.point - newPos).magnitude < distanceFromCameraToHit;
                        }
                        else
                        {
                            // With no forward hit, the cast starts maxDist ahead and comes back
                            // toward the camera. Any hit within that range marks the shape for the
                            // wireframe.
                            hitTheOrbittingPiece = col.Raycast(new Ray(newPos + Vector3.forward * maxDist, -Vector3.forward), out hitBack, maxDist);
                        }

                        if (hitTheOrbittingPiece)
                        {
                            // A new material instance is made on every call for a qualifying
                            // shape. Its main colour is the shape's first material colour at half
                            // alpha, while the wire colour keeps the full colour. For example,
                            // (1,0,0,1) gives _Color (1,0,0,0.5) and _V_WIRE_Color (1,0,0,1).
                            // currentMaterials must hold at least one entry.
                            Material newMat = new Material(wireframeInsideObject);
                            Color shapeColour = viewShape.currentMaterials[0].color;
                            Color newMatWire = shapeColour;
                            newMatWire.a = 0.5f;
                            newMat.SetColor("_Color", newMatWire);
                            newMat.SetColor("_V_WIRE_Color", shapeColour);

                            // -- V_WIRE for the wireframe. -- Whole object
                            if (viewShape.wireframeObject == null)
                            {
                                // When the wireframe object is first created, the shape's own
                                // renderer is hidden straight away, as for later calls that reuse
                                // the object.
                                viewShape.wireframeObject = viewShape.AddWireframeObject(viewShape.transform, viewShape.meshForDisplay, newMat, 0f);
                                if (viewShape.wireframeObject != null)
                                    shapeGO.GetComponent<Renderer>().enabled = false;
                            }
                            else
                            {
                                if (viewShape.wireframeObject.GetComponent<MeshRenderer>().material != newMat)
                                {
                                    Material oldMat = viewShape.wireframeObject.GetComponent<MeshRenderer>().sharedMaterial;
                                    viewShape.wireframeObject.GetComponent<MeshRenderer>().material = newMat;
                                    // The replaced material is destroyed unless it is one of the
                                    // three wireframe materials held by this class. Those are
                                    // handed to many shapes, for example by ImportDesign, so
                                    // destroying one would break other shapes.
                                    if (oldMat != wireframeMaterialNotInGroup && oldMat != wireframeMaterialInGroup && oldMat != wireframeMaterialMaker3DObject)
                                        Destroy(oldMat);
                                }
                                viewShape.wireframeObject.SetActive(true);
                                shapeGO.GetComponent<Renderer>().enabled = false;
                            }
                            // -- End V_WIRE
                        }
                        else
                        {
                            if (viewShape.wireframeObject != null)
                            {
                                // The shape's renderer is re-enabled only if its wireframe was
                                // actually showing; the wireframe is then hidden either way.
                                if (viewShape.wireframeObject.activeSelf)
                                {
                                    shapeGO.GetComponent<Renderer>().enabled = true;
                                }
                                viewShape.HideWireframe();
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Creates a shape from texture and mesh IDs and then finishes it. It aligns the shape to a
    /// selected attachment point, snaps it onto what is below unless scaleOverride is set, records
    /// undo, adds attachment-point children and starts a Z-scale grow-in. When the canvas returns
    /// null, none of these steps run and null is returned.
    /// </summary>
    public GameObject AddShape(string textureID, string meshID, Vector3 vInitialPosition, bool isText = false, string fontName = "", string text = "", bool addToUndo = true, float scaleOverride = -1)
    {
        GameObject obj = shapeCanvas.AddShape(textureID, meshID, vInitialPosition, isText, fontName, text, addToUndo, scaleOverride);

        if (obj == null)
        {
            return null;
        }

        ViewShape viewShape = obj.GetComponent<ViewShape>();

        // This is true only in Attachment mode with a point chosen. The shape then takes the
        // point's rotation, and the later Move to the snap hit is skipped so the shape keeps the
        // position it was given.
        bool snappingToAttachmentPoint = mode == EnuManipulationMode.Attachment && selectedAttachmentPoint != null;
        if(snappingToAttachmentPoint)
        {
            // Establish rotation dodgy way, because properly is the same problem EvaluateMode has, as string is also 'between' in dump data model
            viewShape.SetSnapRotation(selectedAttachmentPoint.transform.rotation, currentTime);
            viewShape.transform.rotation = selectedAttachmentPoint.transform.rotation;
        }

        // The test is an exact comparison with the default -1, so any other value, even another
        // negative one, skips snapping.
        if (scaleOverride == -1)
        { // Either don't snap up, or skip the snapping up if set scale - will give smaller models a chance to catch up, look less weird when large design is made and added to
            Vector3 hitPoint;
            RaycastHit hit;
            Quaternion hitRotation;
            // SnapShapeToBelow still runs when snapping to an attachment point; only the follow-up
            // Move is skipped in that case.
            SnapShapeToBelow(obj, out hitPoint, out hitRotation, out hit, snappingToAttachmentPoint);
            if (!snappingToAttachmentPoint)
            {
                // Keeping as separate because of the currentTime
                viewShape.Move(hitPoint, currentTime, true, true);
            }
        }

        if (addToUndo)
        {
            // newDrawnShape is a one-shot flag. The next added shape records ADD_DRAWN_SHAPE and
            // clears the flag, so later adds record ADD_SHAPE.
            if (newDrawnShape == true)
            {
                AddToUndo(obj, DataModel.UndoRedoType.ADD_DRAWN_SHAPE);
                newDrawnShape = false;
            }
            else
            {
                AddToUndo(obj, DataModel.UndoRedoType.ADD_SHAPE);
            }
        }

        if(viewShape.dataModelMesh.attachmentPoints != null)
        {
            // Each attachment point becomes an empty child named AttachmentPoint, placed at the
            // mesh-local position and Euler rotation with the same index. attachmentRotations is
            // read with attachmentPoints' indices, so it needs at least as many entries.
            for (int i = 0; i < viewShape.dataModelMesh.attachmentPoints.Length; i++)
            {
                GameObject ga = new GameObject();
                ga.transform.parent = obj.transform;
                ga.transform.localPosition = viewShape.dataModelMesh.attachmentPoints[i];
                ga.transform.localRotation = Quaternion.Euler(viewShape.dataModelMesh.attachmentRotations[i]);
                ga.name = "AttachmentPoint";
            }
        }

        var originalSize = obj.transform.localScale;
        // The Z scale starts at zero and tweens back to its original value over 0.33 s with
        // OutBack easing, which overshoots before settling. ShapeScaling runs on each tween update
        // so CalculateBounds follows the changing size.
        obj.transform.localScale = new Vector3(originalSize.x, originalSize.y, 0);
        DG.Tweening.TweenSettingsExtensions.OnUpdate(DG.Tweening.TweenSettingsExtensions.SetEase(DG.Tweening.ShortcutExtensions.DOScaleZ(obj.transform, originalSize.z, 0.33f), Ease.OutBack), ShapeScaling);

        PrinterManager.Instance.SetDesignPrintable(true);
        return obj;
    }

    /// <summary>
    /// Used as the DOTween update callback, so CalculateBounds runs on every step of the grow-in.
    /// </summary>
    void ShapeScaling()
    {
        CalculateBounds();
    }
    
    public bool ProcessingCSGs()
    {
        return shapeCanvas.ProcessingCSGs();
    }

    /// <summary>
    /// Wraps AddShape for adds made from the UI. It loads the mesh base data first and may override
    /// the position. It then makes the new shape the only selection, unless doNotSelect is set, and
    /// resets its raise. applyingBoolean suppresses both the undo record and the raise reset.
    /// Returns the ViewShape, or null when creation failed.
    /// </summary>
    public ViewShape AddAndSelectShape(Vector3 pos, string uniqueID, bool clearSelection = true, bool stackOnOtherShapes = false, bool applyingBoolean = false, bool doNotSelect = false, float scaleOverride = -1)
    {
        // Can't create new shapes and use them when importing them! Isn't synchronous. Cheap fix to stop
        // exceptions is to move this here.
        var dataMeshModel = MeshManager.Instance.GetMeshData(uniqueID);
        // Base data is loaded here, before AddShape, so the shape is created from data that is
        // already loaded.
        if(dataMeshModel != null && !dataMeshModel.isBaseDataLoaded)
        {
            dataMeshModel.GetBaseData();
        }

        // For attachment, when adding new shape, need to place it at the attachment point, using the idea that
        // the attachment point is in the same location in equiv world space as it is for the model.
        if (mode == EnuManipulationMode.Attachment && selectedAttachmentPoint != null)
            pos = selectedAttachmentPoint.transform.position;

        //do Get the ID of the shape object (its prefab?) that's been selected and create the new object with given UID
        IsRotationHandlesOn = false; // Not sure what this is used for, but can't hurt

        /* Testing a theory out (box overriding any shape interactions with ray cast) beta version */
        if (dataMeshModel != null && dataMeshModel.meshType == DataModel.MeshType.MESH_BOX && shapeCanvas.shapesDict.Count > 0)
        {
            // Each box added to a non-empty canvas is placed 0.4 radians further round a 60-unit
            // circle in XY, keeping the Z passed in. This runs after the attachment override, so
            // it replaces that position. For example, addAngle 0 becomes -0.4, giving
            // (60·cos(-0.4), 60·sin(-0.4), z), roughly (55.3, -23.4, z).
            addAngle -= 0.4f;
            pos = new Vector3(60 * Mathf.Cos(addAngle), 60 * Mathf.Sin(addAngle), pos.z);
        }

        // Need to do the stuff adding new shape directly after creation inside AddNewShape
        GameObject obj = AddShape("", uniqueID, pos, false, "", "", !applyingBoolean, scaleOverride);

        // The loading indicator is hidden before the null check, so it also goes away when
        // creation failed.
        HideLoadingIndicator();

        if (obj == null)
        {
            return null;
        }

        if (!doNotSelect)
        {
            // Definitely select the newly created object
            selectedShapes.Clear();
            // The new shape becomes the only selected shape before OnSelectionChanged runs.
            selectedShapes.Add(obj);

            if (isTextSelected)
            {
                TextPanelState.Instance.OnLayerSelect(null, false);
            }

            OnSelectionChanged();
        }

        // Switching back to local, but not if attachment mode, because then on creating your local rotation needs setting, done in AddShape 
        // and rendering sorted in Update
        if (mode != EnuManipulationMode.Attachment || this.selectedAttachmentPoint == null)
        {
            if (!applyingBoolean && !HeroEditor.Instance.inPartSubedit)
            {
                ResetRaise(stackOnOtherShapes);
            }
        }

        // During match replays, every add is also reported to the replay as an ADD_SHAPE action.
        if (DesignManager.Instance.designLoadReason == DesignManager.DesignLoadReason.matchReplay)
        {
            ReplayManager.Instance.ActionMade(true, DataModel.UndoRedoType.ADD_SHAPE);
        }

        RefreshUndoRedoClearButtons();

        return obj.GetComponent<ViewShape>();
    }

    /// <summary>
    /// Variant used while building booleans. It calls shapeCanvas.AddShape directly, never records
    /// undo, and repeats AddShape's attachment alignment, snapping and attachment-point children.
    /// Unlike AddShape, it has no grow-in tween and no newDrawnShape handling. It selects only when
    /// addToSelect is true, and the replay records ADD_MESH_OR_TEXT.
    /// </summary>
    public ViewShape AddBooleanShape(Vector3 pos, string uniqueID, float scaleOverride = -1, bool addToSelect = false)
    {
        // Can't create new shapes and use them when importing them! Isn't synchronous. Cheap fix to stop
        // exceptions is to move this here.
        var dataMeshModel = MeshManager.Instance.GetMeshData(uniqueID);
        if (dataMeshModel != null && !dataMeshModel.isBaseDataLoaded)
        {
            dataMeshModel.GetBaseData();
        }

        // For attachment, when adding new shape, need to place it at the attachment point, using the idea that
        // the attachment point is in the same location in equiv world space as it is for the model.
        if (mode == EnuManipulationMode.Attachment && selectedAttachmentPoint != null)
            pos = selectedAttachmentPoint.transform.position;

        //do Get the ID of the shape object (its prefab?) that's been selected and create the new object with given UID
        IsRotationHandlesOn = false; // Not sure what this is used for, but can't hurt

        /* Testing a theory out (box overriding any shape interactions with ray cast) beta version */
        if (dataMeshModel != null && dataMeshModel.meshType == DataModel.MeshType.MESH_BOX && shapeCanvas.shapes.Count > 0)
        {
            addAngle -= 0.4f;
            pos = new Vector3(60 * Mathf.Cos(addAngle), 60 * Mathf.Sin(addAngle), pos.z);
        }

        // Need to do the stuff adding new shape directly after creation inside AddNewShape
        // Always add no undo - using plan of adding all at end.
        GameObject obj = shapeCanvas.AddShape("", uniqueID, pos, false, "", "", false, scaleOverride);

        if (obj == null)
        {
            // The indicator is hidden on this failure path as well as on the success path below.
            HideLoadingIndicator();
            return null;
        }

        var viewShape = obj.GetComponent<ViewShape>();

        bool snappingToAttachmentPoint = mode == EnuManipulationMode.Attachment && selectedAttachmentPoint != null;
        if (snappingToAttachmentPoint)
        {
            // Establish rotation dodgy way, because properly is the same problem EvaluateMode has, as string is also 'between' in dump data model
            viewShape.SetSnapRotation(selectedAttachmentPoint.transform.rotation, currentTime);
            viewShape.transform.rotation = selectedAttachmentPoint.transform.rotation;
        }

        if (scaleOverride == -1)
        { // Either don't snap up, or skip the snapping up if set scale - will give smaller models a chance to catch up, look less weird when large design is made and added to
            Vector3 hitPoint;
            RaycastHit hit;
            Quaternion hitRotation;
            SnapShapeToBelow(obj, out hitPoint, out hitRotation, out hit, snappingToAttachmentPoint);
            if (!snappingToAttachmentPoint)
            {
                // Keeping as separate because of the currentTime
                viewShape.Move(hitPoint, currentTime, true, true);
            }
        }

        if (viewShape.dataModelMesh.attachmentPoints != null)
        {
            for (int i = 0; i < viewShape.dataModelMesh.attachmentPoints.Length; i++)
            {
                GameObject ga = new GameObject();
                ga.transform.parent = obj.transform;
                ga.transform.localPosition = viewShape.dataModelMesh.attachmentPoints[i];
                ga.transform.localRotation = Quaternion.Euler(viewShape.dataModelMesh.attachmentRotations[i]);
                ga.name = "AttachmentPoint";
            }
        }

        PrinterManager.Instance.SetDesignPrintable(true);

        if (DesignManager.Instance.designLoadReason == DesignManager.DesignLoadReason.matchReplay)
        {
            ReplayManager.Instance.ActionMade(true, DataModel.UndoRedoType.ADD_MESH_OR_TEXT);
        }

        HideLoadingIndicator();

        if (addToSelect)
        {
            // Definitely select the newly created object
            selectedShapes.Clear();
            // Selects the last entry of shapeCanvas.shapes, not obj itself.
            selectedShapes.Add(shapeCanvas.shapes[shapeCanvas.shapes.Count - 1]);

            if (isTextSelected)
            {
                TextPanelState.Instance.OnLayerSelect(null, false);
            }

            OnSelectionChanged();
        }
        
        RefreshUndoRedoClearButtons();

        return viewShape;
    }

    /// <summary>
    /// Rebuilds a shape from saved data. Undo is recorded only for top-level shapes, meaning
    /// parentObject is null, and only when addUndoAction is set. Attachment-point children are
    /// added as in the other overloads, and a bend modifier in the data triggers InitialiseBend.
    /// obj is used without a null check, so the canvas is expected to return a shape.
    /// </summary>
    public GameObject AddShape(DataModelShape dataShape, GameObject parentObject, bool addUndoAction, bool duplicated = false, bool fillingCanvas = false, bool createCollision = true)
    {
        GameObject obj = shapeCanvas.AddShape(dataShape, parentObject, addUndoAction, duplicated, fillingCanvas, createCollision, currentTime);

        ViewShape viewShape = obj.GetComponent<ViewShape>();

        if (parentObject == null)
        {
            if(addUndoAction)
                AddToUndo(obj, DataModel.UndoRedoType.ADD_SHAPE);
        }

        if (viewShape.dataModelMesh.attachmentPoints != null)
        {
            for (int i = 0; i < viewShape.dataModelMesh.attachmentPoints.Length; i++)
            {
                GameObject ga = new GameObject();
                ga.transform.parent = obj.transform;
                ga.transform.localPosition = viewShape.dataModelMesh.attachmentPoints[i];
                ga.transform.localRotation = Quaternion.Euler(viewShape.dataModelMesh.attachmentRotations[i]);
                ga.name = "AttachmentPoint";
            }
        }

        if (dataShape.modelBase.modifiers.Contains(DataModel.ModifierType.MODIFIER_BEND))
        {
            InitialiseBend(viewShape);
        }

        return obj;
    }

    /// <summary>
    /// Begins merging another design into the current one. Existing shapes not merged by a boolean
    /// switch to the not-in-group wireframe, and the selection is cleared. A DesignDisplay at the
    /// origin with identity transform then starts loading the design. The import is finished by
    /// Update once the display reports Ready or Failed, and the two flags set at the end are what
    /// Update waits on.
    /// </summary>
    public void ImportDesign(DesignInfo designInfo)
    {
        // Set non ungrouped shapes (more recently enlarged shapes)  to wireframe
        foreach (var kvp in Instance.shapeCanvas.shapesDict) 
        {
            ViewShape viewShape = kvp.Value.GetComponent<ViewShape>();
            
            if (!viewShape.dataModelShape.modelBase.wasMergedByBoolean)
                viewShape.ShowWireframe(wireframeMaterialNotInGroup);
        }

        DeselectAllShapes();

        // The display is created once and reused. Update destroys its GameObject after each
        // import, and Unity's overloaded null check then makes this branch create a fresh one.
        if (_importDesignDisplay == null)
        {
            var go = new GameObject("ImportDesignDisplay");
            _importDesignDisplay = go.AddComponent<DesignDisplay>();
        }
        
        _importDesignDisplay.transform.position = Vector3.zero;
        _importDesignDisplay.transform.localScale = Vector3.one;
        _importDesignDisplay.transform.localRotation = Quaternion.identity;

        _importDesignDisplay.DisplayDesign(designInfo.globalUID, designInfo.modificationDate, -1, false, TODOList.Instance.ImportedDesign, true, true);

        ShowLoadingIndicator(false);

        designDisplaySelected = true;
        _designDisplayLoading = true;
    }

    /// <summary>
    /// Picks the slide panel for the design type: voxel, doodler, or the 3D panel for every other
    /// type. The panel and its dependent UI are only toggled when the panel's active state differs
    /// from showPanel. Avatar designs and a missing canvas return before anything changes. Tab
    /// buttons and the camera cube are set on every call.
    /// </summary>
    public void ShowHideEditorSlidePanel(bool showPanel)
    {
        if (shapeCanvas == null || shapeCanvas.designType == EnuDesignType.Avatar)
        {
            return;
        }

        PanelSlider slidePanel = ReferenceManagerStart.Instance.slidePanel3D;
        if (shapeCanvas.designType == EnuDesignType.Voxel)
        {
            slidePanel = ReferenceManagerStart.Instance.slidePanelVoxel;
        }
        else if (shapeCanvas.designType == EnuDesignType.Doodler)
        {
            slidePanel = ReferenceManagerStart.Instance.slidePanelDoodler;
        }

        if (showPanel != slidePanel.gameObject.activeSelf)
        {
            // The block size panel belongs only to the voxel editor, so it follows that panel's
            // state.
            if (slidePanel == ReferenceManagerStart.Instance.slidePanelVoxel)
            {
                ReferenceManagerStart.Instance.blockSizePanel.SetActive(showPanel);
            }

            slidePanel.gameObject.SetActive(showPanel);

            if (shapeCanvas.designType != EnuDesignType.Voxel)
            {
                PopulateAssets.Instance.UpdateGridShapes(shapeCanvas.designType);
            }

            if (ShapePanelManager.Instance)
            {
                ShapePanelManager.Instance.EnableDisableShaperExclusiveButtons(DesignInfo.IsShaperEditor(shapeCanvas.designType));
            }
        }

        // Tab buttons need the panel shown and either a non-competition module or an editable
        // competition design. Doodler, Hero and HeroLook types never show them.
        bool showTabButtons = showPanel &&
            (DesignManager.Instance.currentModule != EnuDesignType.Competition || Competition.Instance.CanEditSelectedDesign()) &&
            shapeCanvas.designType != EnuDesignType.Doodler &&
            shapeCanvas.designType != EnuDesignType.Hero &&
            shapeCanvas.designType != EnuDesignType.HeroLook;
        ReferenceManagerStart.Instance.tabButtonParent.SetActive(showTabButtons);

        // The camera cube also needs the user to own the design, and the design must have been
        // loaded for normal editing or template editing.
        bool showCameraCube = showPanel && DesignManager.Instance.ownerOfCurrentDesign &&
            (DesignManager.Instance.currentModule != EnuDesignType.Competition || Competition.Instance.CanEditSelectedDesign()) &&
            (DesignManager.Instance.designLoadReason == DesignManager.DesignLoadReason.normal ||
             DesignManager.Instance.designLoadReason == DesignManager.DesignLoadReason.editTemplate);
        ReferenceManagerSplash.Instance.cameraCubeController.SetActive(showCameraCube);
    }
    
    /// <summary>
    /// Debug draw for each selected shape, with spheres of radius 1. A green sphere marks the
    /// centre of the mesh bounds' +Z face and a red one marks the bounds centre, both through the
    /// shape's local-to-world matrix. A further green sphere marks the data model position at
    /// currentTime.
    /// </summary>
    void OnDrawGizmos()
    {
        if (selectedShapes.Count > 0)
        {
            Gizmos.color = Color.green;

            foreach (GameObject selectedShape in selectedShapes)
            {
                if (selectedShape == null)
                {
                    continue;
                }

                ViewShape viewShape = selectedShape.GetComponent<ViewShape>();

                if (viewShape == null)
                {
                    continue;
                }

                Bounds bounds = viewShape.meshForDisplay.bounds;
                Gizmos.DrawSphere(selectedShape.transform.localToWorldMatrix.MultiplyPoint(bounds.center + new Vector3(0, 0, bounds.extents.z)), 1);

                Gizmos.color = Color.red;
                Gizmos.DrawSphere(selectedShape.transform.localToWorldMatrix.MultiplyPoint(bounds.center), 1);

                Gizmos.color = Color.green;
                Gizmos.DrawSphere(viewShape.dataModelShape.GetPosition(currentTime), 1);
            }
        }
    }

    /// <summary>
    /// Linear scan of the selection. Every selected object must carry a ViewShape, since the
    /// GetComponent result is dereferenced without a check.
    /// </summary>
    public bool ShapeIDIsSelected(int shapeID)
    {
        foreach (var shape in selectedShapes)
        {
            if (shape.GetComponent<ViewShape>().dataModelShape.modelBase.shapeID == shapeID)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Linear scan over shapeCanvas.shapes that returns the first ViewShape with a matching ID, or
    /// null.
    /// </summary>
    public ViewShape GetViewShapeByID(int shapeID)
    {
        foreach (var shape in shapeCanvas.shapes)
        {
            ViewShape viewShape = shape.GetComponent<ViewShape>();

            if (viewShape.dataModelShape.modelBase.shapeID == shapeID)
            {
                return viewShape;
            }
        }

        return null;
    }

    /// <summary>
    /// Acts only while the editor is enabled. It restarts each child's UITweener from the
    /// beginning, so every child needs one. Cancelling the pending hide before scheduling a new one
    /// means repeated saves keep the icon up for 3 s after the last save.
    /// </summary>
    public void ShowSaveIcon()
    {
        if (isEditorEnabled)
        {
            saveIcon.SetActive(true);

            foreach (Transform child in saveIcon.transform)
            {
                UITweener tween = child.GetComponent<UITweener>();
                tween.ResetToBeginning();
                tween.PlayForward();
            }

            CancelInvoke("HideSaveIcon");
            Invoke("HideSaveIcon", 3);
        }
    }

    public void HideSaveIcon()
    {
        saveIcon.SetActive(false);
    }

    public void ShowMessageAtTop(string sText, string spriteName = "", bool leaveUp = false)
    {
        // Cancelling the pending hide first gives each new message its own full 3 s. leaveUp keeps
        // the message up until HideMessageAtTop is called.
        CancelInvoke("HideMessageAtTop");

        messagePanel.SetActive(true);
        messageLabel.text = sText;
        if (spriteName != "")
        {
            messageSprite.spriteName = spriteName;
            // Disabling and re-enabling the sprite makes Unity run its enable handling again with
            // the new sprite name.
            messageSprite.enabled = false;
            messageSprite.enabled = true;
        }
        else
        {
            // An empty spriteName means the message shows without an icon.
            messageSprite.enabled = false;
        }
        if (!leaveUp)
            Invoke("HideMessageAtTop", 3);
    }

    public void HideMessageAtTop()
    {
        CancelInvoke("HideMessageAtTop");
        messagePanel.SetActive(false);
    }

    /// <summary>
    /// Clears the vertex colours of every unselected shape, other than objToKeepDisplaying, that
    /// has any. The shape's material shader is then set back to materialMaker3DObject's shader.
    /// Shapes without vertex colours are skipped, so the per-frame calls from Update only act after
    /// colours were set.
    /// </summary>
    void ResetSnapFaceDisplays(GameObject objToKeepDisplaying)
    {
        foreach (var kvp in shapeCanvas.shapesDict)
        {
            GameObject shapeGO = kvp.Value;
            // Attempt to fix error "MissingReferenceException: The object of type 'GameObject' has been destroyed but you are still trying to access it"
            // Which occures in TimeChange
            try
            {
                ViewShape viewShape = shapeGO.GetComponent<ViewShape>();
                // The bare checks on viewShape and meshForDisplay use Unity's object truthiness,
                // which is false for destroyed objects.
                if (viewShape && !viewShape.isSelected && shapeGO != objToKeepDisplaying && (viewShape.meshForDisplay && viewShape.meshForDisplay.colors.Length != 0))
                {
                    // An empty array removes the vertex colours, and the Length check above then
                    // skips this shape until colours are set again.
                    viewShape.meshForDisplay.colors = new Color[0];
                    viewShape.GetComponent<Renderer>().material.shader = this.materialMaker3DObject.shader;
                }
            }
            catch (MissingReferenceException)
            {
                Debug.LogWarning("ResetSnapFaceDisplays on null shape!");
            }
        }
    }

    // Update is called once per frame
    void Update()
    {
        // Outside Move actions, snap-face colouring is cleared every frame. During CameraOrbit,
        // the manipulation controls are also rebuilt every frame, as long as both stored control
        // axes are non-zero and snapping is off.
        if (currentShapeAction != ShapeActionType.Move)
        {
            ResetSnapFaceDisplays(null);

            if (currentShapeAction == ShapeActionType.CameraOrbit)
            {
                if (selectionControlsForwardNormalised != Vector3.zero && selectionControlsUpNormalised != Vector3.zero)
                {
                    if (!SnappingActive)
                    {
                        // This here is called was CreateManipulationControls which just made selection controls appear that were the correct scale and in the correct place.
                        CreateManipulationControls(currentSelectionBounds, currentSelectionRotation, IsGlobalPosition); //This is done when orbiting its turned off, but should reappear on orbit / look!
                    }
                }
            }
        }

        // Holding either Shift key shows the proportional-scale icon. Releasing it restores the
        // free-resize icon unless the proportional option is on. Both branches check the current
        // name first, so the sprite is only assigned when it changes.
        if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
        {
            if (scaleSprite != null && scaleSprite.spriteName != "MAK_Shape Controls_Scale")
                scaleSprite.spriteName = "MAK_Shape Controls_Scale";
        }
        else if (!GetOptionScaleProportional() && scaleSprite != null && scaleSprite.spriteName == "MAK_Shape Controls_Scale")
            scaleSprite.spriteName = "MAK_Shape Control Buttons_Free Resize";

        ReferenceManagerSplash.Instance.logoPlane.SetActive(showLogo);
        if (showLogo && !logoPositionSet)
        {
            // The logo is placed once, at 98% of the screen width and 2% of its height, 10 units
            // in front of the editor camera. Its scale is the world distance covered by the screen
            // X range from 80% to 98% at that depth, multiplied by 300 × 0.361. For example, a
            // span of 2 world units gives a scale of 216.6 on every axis.
            ReferenceManagerSplash.Instance.logoPlane.transform.position = ReferenceManagerSplash.Instance.editorShapesCamera.ScreenToWorldPoint(new Vector3(0.98f * Screen.width, 0.02f * Screen.height, 10));
            Vector3 otherPoint = ReferenceManagerSplash.Instance.editorShapesCamera.ScreenToWorldPoint(new Vector3(0.8f * Screen.width, 0.02f * Screen.height, 10));
            float distance = (ReferenceManagerSplash.Instance.logoPlane.transform.position - otherPoint).magnitude;
            ReferenceManagerSplash.Instance.logoPlane.transform.localScale = Vector3.one * 300 * 0.361f * distance;
            logoPositionSet = true;
        }

        // Time is counted only while TimeSinceLastAction is below 10, so idle periods are added to
        // neither the design's editingTime nor sessionTimeInEditor.
        if (GetDesign() != null && DesktopInputManager.Instance.TimeSinceLastAction < 10)
        {
            GetDesign().editingTime += Time.deltaTime;
            sessionTimeInEditor += Time.deltaTime;
        }

        // Completes an import started by ImportDesign. It runs once, because _designDisplayLoading
        // is cleared straight away. It also runs on Failed, in which case whatever children the
        // display holds are processed.
        if (designDisplaySelected && _designDisplayLoading && (_importDesignDisplay.state == DesignDisplay.State.Ready || _importDesignDisplay.state == DesignDisplay.State.Failed))
        {
            _designDisplayLoading = false;
            HideLoadingIndicator();

            var importedShapeGOs = new List<GameObject>();

            // Imported IDs are offset by the current highest shape ID, so positive imported IDs
            // land above every existing one. For example, with lastShapeID 40, imported shapes 1,
            // 2 and 5 become 41, 42 and 45, and lastShapeID rises to 45.
            int currentMostShapeId = DataModelShape.lastShapeID;

            // Children are collected first because the loop below reparents them, which would
            // change the transform being enumerated.
            foreach (Transform child in _importDesignDisplay.transform)
            {
                importedShapeGOs.Add(child.gameObject);
            }

            var groupFixId = SocialManager.Instance.GenerateGUID();
            var largestGroupKingForKey = new Dictionary<string, ViewShape>();
            var boundsForKey = new Dictionary<string, Bounds>();

            foreach (GameObject kingOrChildShape in importedShapeGOs)
            {
                ViewShape viewShape = kingOrChildShape.GetComponent<ViewShape>();
                if (viewShape != null)
                {
                    // Change shape to ensure each shape added is unique
                    int newShapeId = viewShape.dataModelShape.modelBase.shapeID + currentMostShapeId;
                    if (newShapeId > DataModelShape.lastShapeID)
                        DataModelShape.lastShapeID = newShapeId;

                    // String.Replace swaps every occurrence of the old ID's digits in the name,
                    // not only a trailing ID.
                    viewShape.name = viewShape.name.Replace(viewShape.dataModelShape.modelBase.shapeID.ToString(), newShapeId.ToString());
                    DataModelShape dataModelShape = new DataModelShape();
                    // A serialize/deserialize round trip gives the imported shape its own copy of
                    // the data model before its ID is changed.
                    dataModelShape.DoDeserialize(viewShape.dataModelShape.DoSerialize());
                    dataModelShape.modelBase.shapeID = newShapeId;
                    viewShape.dataModelShape = dataModelShape;

                    if (viewShape.dataModelShape.modelBase.createdByShapes != null && 
                        viewShape.dataModelShape.modelBase.createdByShapes.Count > 0)
                    {
                        for (int i = 0; i < viewShape.dataModelShape.modelBase.createdByShapes.Count; i++)
                        {
                            // These entries get the same offset as the shape IDs, so they keep
                            // pointing at the renumbered shapes.
                            viewShape.dataModelShape.modelBase.createdByShapes[i] += currentMostShapeId;
                        }
                    }


                    // Shapes merged by a boolean take no part in bounds, in the choice of king or
                    // in regrouping, though they are still registered below.
                    if (!dataModelShape.modelBase.wasMergedByBoolean)
                    {
                        // boundsForKey accumulates the union of world bounds for each original
                        // group UID. The first shape seeds the entry with GetWorldBounds, and
                        // later shapes grow it through Encapsulate.
                        if (boundsForKey.ContainsKey(viewShape.dataModelShape.modelBase.groupUID))
                        {
                            Bounds shapeBounds = boundsForKey[viewShape.dataModelShape.modelBase.groupUID];
                            boundsForKey[viewShape.dataModelShape.modelBase.groupUID] = viewShape.Encapsulate(shapeBounds);
                        }
                        else
                        {
                            boundsForKey.Add(viewShape.dataModelShape.modelBase.groupUID, viewShape.GetWorldBounds());
                        }

                        // The first king seen for each UID is kept. Shapes with no group UID
                        // compete for the empty key, where an unrotated shape replaces a rotated
                        // one.
                        if (viewShape.dataModelShape.modelBase.isGroupKing && !largestGroupKingForKey.ContainsKey(viewShape.dataModelShape.modelBase.groupUID))
                        {
                            largestGroupKingForKey.Add(viewShape.dataModelShape.modelBase.groupUID, viewShape);
                        }
                        else if (string.IsNullOrEmpty(viewShape.dataModelShape.modelBase.groupUID))
                        {
                            // There are some legacy files, where the shape is not in a group
                            if (!largestGroupKingForKey.ContainsKey(""))
                            {
                                largestGroupKingForKey.Add("", viewShape);
                            }
                            else
                            {
                                // Favour a shape without a rotation
                                if (largestGroupKingForKey[""].dataModelShape.GetCombinedRotation(CurrentTime) != Quaternion.identity &&
                                    viewShape.dataModelShape.GetCombinedRotation(CurrentTime) == Quaternion.identity)
                                {
                                    largestGroupKingForKey[""] = viewShape;
                                }
                            }
                        }

                        // Give all shapes a common group id for undo purposes
                        viewShape.dataModelShape.modelBase.groupUID = groupFixId;
                    }

                    // Every imported shape loses king status here, and only the one chosen after
                    // the loop gets it back.
                    viewShape.dataModelShape.modelBase.isGroupKing = false;

                    shapeCanvas.dataShapes.Add(viewShape.dataModelShape);
                    // Dictionary.Add throws if the new ID is already a key.
                    shapeCanvas.shapesDict.Add(viewShape.dataModelShape.modelBase.shapeID, viewShape.gameObject);

                    viewShape.transform.parent = shapeCanvas.canvas;
                }
            }

            // We should have encountered all the groups now, find the largest extents, and set that as the shape
            string largestGroupKey = "";
            // The largest group is picked by squared bounds size, and only sizes above 0 can be
            // picked. For example, group A of size (2,2,2) scores 12 and beats group B of size
            // (3,1,1), which scores 11.
            float maxExtent = 0;
            foreach (var kvp in boundsForKey)
            {
                if (kvp.Value.size.sqrMagnitude > maxExtent)
                {
                    maxExtent = kvp.Value.size.sqrMagnitude;
                    largestGroupKey = kvp.Key;
                }
            }

            // If the largest group had no king recorded, no imported shape becomes king and only
            // an error is logged.
            if (largestGroupKingForKey.ContainsKey(largestGroupKey))
            {
                largestGroupKingForKey[largestGroupKey].dataModelShape.modelBase.isGroupKing = true;
            }
            else
            {
                Debug.LogError("Largest group uid not found " + largestGroupKey);
            }

            // Every imported child, including boolean-merged ones and any without a ViewShape,
            // goes into one ADD_SHAPE undo state.
            AddToUndo(importedShapeGOs, DataModel.UndoRedoType.ADD_SHAPE);

            designDisplaySelected = false;
            // The shapes were reparented to the canvas above, so destroying the display does not
            // take them with it.
            Destroy(_importDesignDisplay.gameObject);

            if (importedShapeGOs.Count > 0)
            {
                // Only the first imported object is passed to SelectOrDeselectShape.
                SelectOrDeselectShape(importedShapeGOs[0], false, false, false);
            }

            EvaluateMode();

            CalculateBounds();
        }
    }

    /// <summary>
    /// Local-to-world matrix of this manager's own transform.
    /// </summary>
    Matrix4x4 GetContainerTransform()
    {
        return this.transform.localToWorldMatrix;
    }

    /// <summary>
    /// The undo set is the selection, or unselectedObjectsMoving when nothing is selected, plus
    /// every canvas shape whose parentShapeID matches a shape already in the set. The for loop
    /// re-reads Count on each pass, so children added during the loop are visited too and deeper
    /// descendants are collected. For example, if A is selected, B is A's child and C is B's child,
    /// then i=0 adds B and i=1 adds C.
    /// </summary>
    public void AddSelectedAndChildrenToUndo(DataModel.UndoRedoType type, DataModel.PrecisionType precisionType = DataModel.PrecisionType.None)
    {
        List<GameObject> undoObjects = null;

        if (selectedShapes.Count > 0)
        {
            undoObjects = new List<GameObject>(selectedShapes);
        }
        else
        {
            undoObjects = new List<GameObject>(unselectedObjectsMoving);
        }

        for (int i = 0; i < undoObjects.Count; i++)
        {
            ViewShape viewShape = undoObjects[i].GetComponent<ViewShape>();
            foreach (var kvp in Instance.shapeCanvas.shapesDict) // Before I was using the hierarchy - this worked within one design
            {
                GameObject shape = kvp.Value;
                ViewShape shapeVS = shape.GetComponent<ViewShape>();
                // The Contains check keeps each shape in the list only once.
                if (!undoObjects.Contains(shape))
                {
                    if (shapeVS.dataModelShape.modelBase.parentShapeID == viewShape.dataModelShape.modelBase.shapeID)
                    {
                        undoObjects.Add(shape);
                    }
                }
            }
        }

        AddToUndo(undoObjects, type, "", null, false, precisionType);
    }

    /// <summary>
    /// Pushes an undo state for a single object and is skipped entirely for the image maker. The
    /// state captures the editor camera's position and angles and the previous lastChange. Redo is
    /// cleared because a new action replaces that history, and lastChange is then stamped with the
    /// current local time in ticks.
    /// </summary>
    public void AddToUndo(GameObject undoObject, DataModel.UndoRedoType type)
    {
        if(SocialManager.Instance.isImageMaker)
        {
            // validator, not really necessary. Could overwrite for smaller devices.
            return;
        }

        Vector3 cameraPosition = ReferenceManagerSplash.Instance.editorShapesCamera.transform.position;
        Vector3 cameraEulerAngles = ReferenceManagerSplash.Instance.editorShapesCamera.transform.eulerAngles;

        DesignEditorState undoState = new DesignEditorState(shapeCanvas, undoObject, type, cameraPosition, cameraEulerAngles, shapeCanvas.editCanvasSaveInfo.lastChange, SocialManager.Instance.m_sUsername);
        shapeCanvas.undoStates.Add(undoState);

        shapeCanvas.redoStates.Clear();

        // The button shields are only touched when the panel manager exists.
        if (ShapePanelManager.Instance != null)
        {
            ShapePanelManager.Instance.undoButtonShield.SetActive(false);
            ShapePanelManager.Instance.redoButtonShield.SetActive(true);
        }

        shapeCanvas.editCanvasSaveInfo.lastChange = System.DateTime.Now.Ticks;
    }

    /// <summary>
    /// Works like the single-object overload, but when ignoreColourChange is set it drops the new
    /// state if the last state is CHANGE_COLOUR for the same set of shape IDs. For example,
    /// colouring {3,5} and then {5,3} leaves one undo state. Redo is cleared and lastChange is
    /// updated whether or not the state is added.
    /// </summary>
    public void AddToUndo(List<GameObject> undoObjects, DataModel.UndoRedoType type, string parent_id = "", List<int> relatedShapeIDs = null, bool ignoreColourChange = false, DataModel.PrecisionType precisionType = DataModel.PrecisionType.None)
    {
        if (SocialManager.Instance.isImageMaker)
        {
            // validator, not really necessary. Could overwrite for smaller devices.
            return;
        }

        Vector3 cameraPosition = ReferenceManagerSplash.Instance.editorShapesCamera.transform.position;
        Vector3 cameraEulerAngles = ReferenceManagerSplash.Instance.editorShapesCamera.transform.eulerAngles;
        
        DesignEditorState undoState = new DesignEditorState(shapeCanvas, undoObjects, relatedShapeIDs, type, cameraPosition, cameraEulerAngles, GetOptionScaleProportional(), precisionType, shapeCanvas.editCanvasSaveInfo.lastChange, SocialManager.Instance.m_sUsername, parent_id);
        // Ignore adding this state if the last one was a color change which was applied to these shape IDs.
        if (!ignoreColourChange ||
            shapeCanvas.undoStates.Count == 0 ||
            shapeCanvas.undoStates[shapeCanvas.undoStates.Count - 1].actionType != DataModel.UndoRedoType.CHANGE_COLOUR ||
            !IdListsMatch(relatedShapeIDs, shapeCanvas.undoStates[shapeCanvas.undoStates.Count - 1].relatedShapeIDList))
        {
            shapeCanvas.undoStates.Add(undoState);
        }
        shapeCanvas.redoStates.Clear();
        
        ShapePanelManager.Instance.undoButtonShield.SetActive(false);
        ShapePanelManager.Instance.redoButtonShield.SetActive(true);

        shapeCanvas.editCanvasSaveInfo.lastChange = System.DateTime.Now.Ticks;
    }

    /// <summary>
    /// Compares the two lists as sets, so order and duplicates are ignored and null counts as
    /// empty. For example, [1,2,2] and [2,1] match, as do null and []. null and [4] do not match.
    /// </summary>
    private bool IdListsMatch(List<int> list1, List<int> list2)
    {
        if ((list1 == null || list1.Count == 0) && (list2 == null || list2.Count == 0))
        {
            return true;
        }

        if (list1 == null || list2 == null)
        {
            return false;
        }

        HashSet<int> set = new HashSet<int>(list1);
        return set.SetEquals(list2);
    }
}
