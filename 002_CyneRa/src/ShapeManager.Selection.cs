/*
 * Handles selecting, grouping and snapping shapes in the editor. SelectOrDeselectShape toggles one
 * shape in selectedShapes and widens the change to every shape that shares its groupUID. In
 * grouping mode it also writes each affected shape into the newest GroupingTogether undo state
 * before changing its groupUID. OnSelectionChanged then syncs panels, buttons and each shape's
 * Selected flag, and deletes unselected text layers whose text is empty. SnapSelectedShapes asks
 * SnapShapeToBelow for a move and rotation for each moving shape, applies the best one to that
 * shape, and shifts the rest by the same offset. MoveAllShapesWithParent and
 * ScaleAllShapesWithParent pass a move or scale on to shapes linked by parentShapeID.
 */
using DarkTonic.MasterAudio;
using DataModel;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public partial class ShapeManager : MonoBehaviour
{
    /// <summary>
    /// Toggles the shape: a selected shape is removed, any other is added. shouldAffectGroup makes
    /// this call behave like grouping mode even when groupingActive is off. ignoreGroupedShapes
    /// stops the change spreading to the rest of the shape's group. fromClick only controls whether
    /// a sound plays. Every path that gets past the early returns ends by recording the group
    /// king's position and calling EvaluateMode.
    /// </summary>
    public void SelectOrDeselectShape(GameObject shape, bool shouldAffectGroup, bool ignoreGroupedShapes = false, bool fromClick = false)
    {

        ViewShape vs = shape.GetComponent<ViewShape>();

        // A shape with no ViewShape is logged and left alone, before any selection or undo state
        // is touched.
        if (vs == null)
        {
            Debug.Log("null viewshape in SelectOrDeselectShape");
            return;
        }

        //Don't do anything to shapes that are just there to boolean others
        if (vs.dataModelShape.modelBase.wasMergedByBoolean) return;

        GameObject keyGearInChain;
        if (selectedShapes.Contains(shape))
        {
            // While the "Bug catcher" tutorial is before step 6, a selected shape cannot be
            // deselected; new selections are still allowed.
            bool tutorialProtectedShape = PopupTutorials.Instance.PopupTutorialActive && PopupTutorials.Instance.ActiveTutorialName 
                == "Bug catcher" && PopupTutorials.Instance.ActiveTutorialStep < 6;
            if (tutorialProtectedShape) return;

            bool textWasMoved = false;
            //Deselect this shape
            selectedShapes.Remove(shape);
            if (groupingActive | shouldAffectGroup)
            {
                //We need to add to the undo
                DesignEditorState state = shapeCanvas.undoStates[shapeCanvas.undoStates.Count - 1];
                // The caller must already have pushed a GroupingTogether state, so undoStates must
                // not be empty. A wrong type is only logged, and the shape is still recorded into
                // that state.
                if (state.actionType != UndoRedoType.GroupingTogether) { Debug.LogError("Expected group undo type but found " + state.actionType); }

                //Add the newly grouped shape to the undo state
                if (!state.shapeStatesList.Where(x => x.shapeID == vs.dataModelShape.modelBase.shapeID).Any())
                {
                    // The snapshot is taken before groupUID and isGroupKing change below, so undo
                    // can restore the old group. It is added at most once per shapeID, and only
                    // when a buffer shape was captured.
                    UndoRedoState newState = new UndoRedoState(shapeCanvas, vs.dataModelShape.modelBase.shapeID);
                    if (newState.bufferDataModelShape != null)
                    {
                        state.shapeStatesList.Add(newState);
                    }
                }

                //If this is the king of the group we need to pass the kingship to someone else!
                if (vs.dataModelShape.modelBase.isGroupKing) {
                    // The king role is handed on while this shape still carries the groupUID, and
                    // only then is the shape's own flag cleared.
                    SetNewKingOfGroup(vs.dataModelShape.modelBase.groupUID, vs);
                    vs.dataModelShape.modelBase.isGroupKing = false;
                }
                // An empty groupUID marks the shape as not belonging to any group.
                vs.dataModelShape.modelBase.groupUID = "";
                if (groupingActive)
                {
                    // In grouping mode, a shape taken out of the group is drawn only as a
                    // wireframe in the not-in-group material. An existing wireframe object is
                    // reused rather than created again.
                    if (vs.wireframeObject == null)
                    {
                        vs.wireframeObject = vs.AddWireframeObject(vs.transform, vs.meshForDisplay, wireframeMaterialNotInGroup);
                    }
                    else
                    {
                        vs.wireframeObject.SetActive(true);
                    }

                    shape.GetComponent<Renderer>().enabled = false;
                }

                if (fromClick)
                {
                    MasterAudio.PlaySoundAndForget("RemoveShapeFromGroup");
                }
            }
            else
            {
                // Outside grouping, deselecting a grouped shape also drops every other member of
                // its group from the selection, unless ignoreGroupedShapes is set.
                if (vs.dataModelShape.modelBase.groupUID != string.Empty && !ignoreGroupedShapes)
                {
                    foreach (KeyValuePair<int, GameObject> p in Instance.shapeCanvas.shapesDict)
                    {
                        GameObject s = p.Value;
                        if (s.GetComponent<ViewShape>().dataModelShape.modelBase.groupUID == vs.dataModelShape.modelBase.groupUID)
                        {
                            if (selectedShapes.Contains(s))
                                selectedShapes.Remove(s);
                        }
                    }
                }

                if (fromClick)
                {
                    MasterAudio.PlaySoundAndForget("DeselectShape");
                }
            }

            // When the shape being deselected carries a gear, the gear selection is cleared as
            // well.
            if (GearsManager.Instance != null && shape.GetComponent<GFGear>() != null)
            {
                GearsManager.Instance.DeselectGears();
            }

            // When the deselected shape was the active text layer, the text panel is cleared and
            // another text layer is searched for. textWasMoved is set only here.
            if (isTextSelected && selectedText == shape)
            {
                TextPanelState.Instance.OnLayerSelect(null, false);
                textWasMoved = true;
            }
            if (textWasMoved)
            {
                FindAndSelectTextLayer();
            }
        }
        else
        {
            // A plain selection replaces the current one. Grouping mode or shouldAffectGroup adds
            // to it instead.
            if (!groupingActive && !shouldAffectGroup)
            {
                selectedShapes.Clear();
            }

            selectedShapes.Add(shape);

            //If we are grouping we need to add all shapes to the same group
            if (groupingActive | shouldAffectGroup)
            {
                // The target group comes from the first selected shape. Example: A is ungrouped
                // and selected, and B is then clicked in grouping mode. selectedShapes is [A, B];
                // A gets a new GUID G and becomes king, and B is given G in the loop below.
                string newGroupUID = selectedShapes[0].GetComponent<ViewShape>().dataModelShape.modelBase.groupUID;
                if (newGroupUID == string.Empty)
                {
                    //Create a new GroupUID
                    newGroupUID = SocialManager.Instance.GenerateGUID();
                    selectedShapes[0].GetComponent<ViewShape>().dataModelShape.modelBase.groupUID = newGroupUID;
                    selectedShapes[0].GetComponent<ViewShape>().dataModelShape.modelBase.isGroupKing = true;
                }

                // Holds the clicked shape plus the members of its current group, which are all
                // moved into newGroupUID.
                List<GameObject> shapesToGroup = new List<GameObject>
                {
                    shape
                };

                //We want to select for the entire group
                if (vs.dataModelShape.modelBase.groupUID != string.Empty && !ignoreGroupedShapes)
                {
                    //Get the already grouped shapes
                    string exisitingUID = vs.dataModelShape.modelBase.groupUID;
                    // Merges the clicked shape's old group into the target group. Every other
                    // member loses its king flag so the target group keeps a single king, and each
                    // member is added to the selection. The clicked shape is already in the list,
                    // so its own flag is not changed here.
                    foreach (KeyValuePair<int, GameObject> p in Instance.shapeCanvas.shapesDict)
                    {
                        GameObject s = p.Value;
                        ViewShape viewShape = s.GetComponent<ViewShape>();
                        if (viewShape.dataModelShape.modelBase.groupUID == exisitingUID && !shapesToGroup.Contains(s))
                        {
                            if (viewShape.dataModelShape.modelBase.isGroupKing)
                            {
                                viewShape.dataModelShape.modelBase.isGroupKing = false;
                            }

                            shapesToGroup.Add(s);

                            if (!selectedShapes.Contains(s))
                            {
                                selectedShapes.Add(s);
                            }
                        }
                    }
                }

                //Now do whatever we need to do to these selected shapes
                foreach (GameObject s in shapesToGroup)
                {
                    // Each shape is recorded into the undo state before its groupUID is
                    // overwritten, using the same once-per-shapeID check as the removal path.
                    ViewShape sView = s.GetComponent<ViewShape>();

                    //Check if the current shape has been added to an existing undo state - if it has we don't, if not we add
                    DesignEditorState state = shapeCanvas.undoStates[shapeCanvas.undoStates.Count - 1];
                    if (state.actionType != UndoRedoType.GroupingTogether) { Debug.LogError("Expected group undo type but found " + state.actionType); }
                    if (!state.shapeStatesList.Where(x => x.shapeID == sView.dataModelShape.modelBase.shapeID).Any())
                    {
                        UndoRedoState newState = new UndoRedoState(shapeCanvas, sView.dataModelShape.modelBase.shapeID);
                        if (newState.bufferDataModelShape != null)
                        {
                            state.shapeStatesList.Add(newState);
                        }
                    }

                    sView.dataModelShape.modelBase.groupUID = newGroupUID;
                    // This mirrors the removal path: a shape joining the group has its wireframe
                    // hidden and its renderer shown again.
                    if (groupingActive)
                    {
                        if (sView.wireframeObject != null)
                        {
                            sView.HideWireframe();
                        }

                        s.GetComponent<Renderer>().enabled = true;
                    }

                }

                if (fromClick)
                {
                    MasterAudio.PlaySoundAndForget("AddShapeToGroup");
                }
            }
            else
            {
                // A normal selection widens to every shape on the canvas that shares the clicked
                // shape's groupUID.
                if (vs.dataModelShape.modelBase.groupUID != string.Empty && !ignoreGroupedShapes)
                {
                    foreach (KeyValuePair<int, GameObject> p in Instance.shapeCanvas.shapesDict)
                    {
                        GameObject s = p.Value;
                        if (s.GetComponent<ViewShape>().dataModelShape.modelBase.groupUID == vs.dataModelShape.modelBase.groupUID)
                        {
                            if (!selectedShapes.Contains(s))
                                selectedShapes.Add(s);
                        }
                    }
                }

                if (fromClick)
                {
                    MasterAudio.PlaySoundAndForget("SelectShape");
                }
            }

            // Selecting a gear shape starts the gear manager's selection coroutine.
            if (GearsManager.Instance != null)
            {
                GFGear gear = shape.GetComponent<GFGear>();
                if (gear != null)
                {
                    StartCoroutine(GearsManager.Instance.SelectGear(gear));
                }
            }

            // The text panel opens only for a single selected text shape outside grouping mode.
            // Otherwise an open text selection is closed, unless multi-select is on.
            if (vs.dataModelShape.modelBase.isText && !groupingActive && selectedShapes.Count == 1)
            {
                TextPanelState.Instance.OnLayerSelect(shape, true);
            }
            else if (!isMultiSelect && isTextSelected)
            {
                TextPanelState.Instance.OnLayerSelect(null, false);
            }

            //Record the last group king added into the current selection
            keyGearInChain = GetGroupKing();
            // _lastSelectedShape becomes the group king of the whole selection, which is not
            // always the shape that was clicked.
            if (keyGearInChain != null)
            {
                ViewShape vsObject = keyGearInChain.GetComponent<ViewShape>();
                _lastSelectedShape = vsObject;
            }
        }

        ReferenceManagerStart.Instance.ShowHideColorEditIcon(false);
        _lastShapeActionForDisplay = ShapeActionType.None;
        
        // The king's local and world positions are stored after every toggle, whichever branch
        // ran.
        keyGearInChain = GetGroupKing();
        if (keyGearInChain != null)
        {
            previousLocalPosition = keyGearInChain.transform.localPosition;
            previousWorldPosition = keyGearInChain.transform.position;
        }

        EvaluateMode();
    }

    /// <summary>
    /// Runs after the selection changes. It clears per-selection state, closes the colour picker if
    /// it is open, recomputes bounds, raises the select event and re-evaluates the mode. It then
    /// updates buttons and gear panels by selection size and removes empty text layers that are no
    /// longer selected.
    /// </summary>
    public void OnSelectionChanged()
    {
        selectedAttachmentPoint = null;
        colorWasSetSinceSelection = false;

        if (ReferenceManagerStart.Instance.shaperCustomColorPickerPanel != null && ReferenceManagerStart.Instance.shaperCustomColorPickerPanel.gameObject.activeSelf)
        {
            DesignManager.Instance.HideColourPicker();
        }

        CalculateBounds();

        EventDelegatemanager.ShapeSelectAndDeselect();

        EvaluateMode();

        // Group and ungroup buttons are disabled when fewer than two shapes are selected; with two
        // or more they are not touched here.
        if (selectedShapes.Count < 2)
        {
            if (groupButton != null)
            {
                groupButton.isEnabled = false;
            }
            if (ungroupButton != null)
            {
                ungroupButton.isEnabled = false;
            }

            if (selectedShapes.Count == 0)
            {
                //Reset the mode when everything is deselected
                if (cachedShapeUIs[ShapeUIType.BendCenterIcon] != null)
                {
                    // With nothing selected, bend mode is toggled off when its centre icon exists,
                    // and the gear selection is cleared.
                    ToggleBendMode();
                }

                if (GearsManager.Instance != null)
                {
                    GearsManager.Instance.DeselectGears();
                }
            }
            else if (selectedShapes.Count == 1)
            {
                ViewShape vs = selectedShapes[0].GetComponent<ViewShape>();
                if (GearsManager.Instance != null)
                {
                    // With one shape selected, a gear shape reopens its gear, while any other
                    // shape hides the gear variables panel if it is showing.
                    if (vs.IsGear)
                    {
                        StartCoroutine(GearsManager.Instance.SelectGear(vs._gearGen.gear));
                    }
                    else if (GearsManager.Instance.gearVariablesPanel.activeSelf)
                    {
                        GearsManager.Instance.gearVariablesPanel.SetActive(false);
                    }
                }
            }
        }
        else
        {
            // Counts how many shapes in a row, starting at index 0, share the first shape's
            // groupUID, stopping at the first mismatch. Example: groups [G, G, H, G] give 2. A
            // first shape with no group gives 0.
            string groupUID = selectedShapes[0].GetComponent<ViewShape>().dataModelShape.modelBase.groupUID;
            int sameColls = 0;
            if (groupUID != "")
            {
                sameColls = 1; //At least first cell has the same value as itself
                for (int i = 1; i < selectedShapes.Count; i++)
                {
                    if (selectedShapes[i].GetComponent<ViewShape>().dataModelShape.modelBase.groupUID == groupUID)
                    {
                        sameColls++;
                    }
                    else
                    {
                        break;
                    }
                }
            }
        }

        //Hide any unselected text layers that are edited to be empty
        List<GameObject> unselectedEmptyText = new List<GameObject>(selectedShapes);
        // Collects unselected text layers whose text is empty; they are deleted once the loop
        // ends.
        List<GameObject> shapesToDelete = new List<GameObject>();
        List<DesignEditorState> undoneTextStates = new List<DesignEditorState>();
        // Every canvas shape gets its Selected flag here, including those queued for deletion.
        foreach (KeyValuePair<int, GameObject> p in Instance.shapeCanvas.shapesDict)
        {
            GameObject shape = p.Value;
            ViewShape vs = shape.GetComponent<ViewShape>();
            bool isSelected = selectedShapes.Contains(shape);
            if (!isSelected && vs.dataModelShape.modelBase.isText && vs.dataModelShape.modelBase.text == "")
            {
                shapesToDelete.Add(shape);
                DesignEditorState undoStateToFind = null;
                int undoIndex = shapeCanvas.undoStates.Count - 1;
                // Walks back from the newest undo state until a TextAdded one not yet undone is
                // taken.
                while (undoIndex >= 0 && (undoStateToFind == null || undoStateToFind.actionType != UndoRedoType.TextAdded || undoneTextStates.Contains(undoStateToFind)))
                {
                    undoStateToFind = shapeCanvas.undoStates[undoIndex];
                    undoIndex--;
                }
                // The loop can also end because it ran out of states, so the result is checked
                // again. Each TextAdded state is undone at most once per call. Two empty layers
                // therefore undo the two newest distinct TextAdded states, chosen by order, not by
                // matching the shape.
                if (undoStateToFind != null && undoStateToFind.actionType == UndoRedoType.TextAdded && !undoneTextStates.Contains(undoStateToFind))
                {
                    undoneTextStates.Add(undoStateToFind);
                    shapeCanvas.Undo(undoStateToFind, false, true);
                }
            }
            vs.Selected = isSelected;
        }

        // DeleteShape works on selectedShapes, so the list is briefly swapped for the deletion
        // queue. It is then set back to the copy taken before the loop.
        selectedShapes = shapesToDelete;
        DeleteShape(true, false, true);
        selectedShapes = unselectedEmptyText;

        // The menu is closed at once when the selection ends up empty.
        if (selectedShapes != null && menuControl != null && selectedShapes.Count == 0 && menuControl.open)
        {
            menuControl.CloseInstant();
        }
    }

    /// <summary>
    /// Moves every shape whose parentShapeID equals parentID by delta. Grouped children are
    /// skipped, and a shape that names itself as parent is logged and skipped.
    /// </summary>
    public void MoveAllShapesWithParent(int parentID, Vector3 delta, float time)
    {

        foreach (KeyValuePair<int, GameObject> p in Instance.shapeCanvas.shapesDict)
        {
            ViewShape shape = p.Value.GetComponent<ViewShape>();
            if (shape.dataModelShape.modelBase.parentShapeID == parentID && shape.dataModelShape.modelBase.groupUID == string.Empty)
            {
                if (shape.dataModelShape.modelBase.shapeID == shape.dataModelShape.modelBase.parentShapeID)
                {
                    Debug.LogError("Shape parented to itself! " + parentID);
                    continue;
                }

                shape.Move(delta, time, true, true);
            }
        }
    }

    /// <summary>
    /// Scales every direct child of parentID around center. Unlike the move, grouped children and
    /// self-parented shapes are not skipped here.
    /// </summary>
    public void ScaleAllShapesWithParent(int parentID, Vector3 center, Vector3 scale, float time)
    {

        foreach (KeyValuePair<int, GameObject> p in Instance.shapeCanvas.shapesDict)
        {
            ViewShape shape = p.Value.GetComponent<ViewShape>();
            if (shape.dataModelShape.modelBase.parentShapeID == parentID)
            {
                shape.Scale(center, scale, false, time);
            }
        }
    }

    /// <summary>
    /// Returns the eight corners of the mesh's local bounds, each transformed to world space, so
    /// the corners follow the object's rotation and scale. Indices 0 to 3 lie on the local minus-Z
    /// side and 4 to 7 on plus-Z. Even indices are minus-X and odd ones plus-X. It returns null
    /// when the object has no MeshFilter, so callers must check.
    /// </summary>
    public Vector3[] GetBoundsPointsNoAlloc(GameObject go)
    {
        Vector3[] bounds = new Vector3[8];
        //Get the bounding box points for an individual object
        MeshFilter mf = go.GetComponent<MeshFilter>();
        if (mf == null)
        {
            Debug.Log("No MeshFilter on object");
            for (int i = 0; i < bounds.Length; i++)
            {
                bounds[i] = go.transform.position;
            }
            return null;
        }
        Transform localToWorld = go.transform;
        Vector3 center = mf.mesh.bounds.center;
        Vector3 extents = mf.mesh.bounds.extents;
        
        bounds[0] = localToWorld.TransformPoint(new Vector3(center.x - extents.x, center.y + extents.y, center.z - extents.z));  // Front top left corner
        bounds[1] = localToWorld.TransformPoint(new Vector3(center.x + extents.x, center.y + extents.y, center.z - extents.z));  // Front top right corner
        bounds[2] = localToWorld.TransformPoint(new Vector3(center.x - extents.x, center.y - extents.y, center.z - extents.z));  // Front bottom left corner
        bounds[3] = localToWorld.TransformPoint(new Vector3(center.x + extents.x, center.y - extents.y, center.z - extents.z));  // Front bottom right corner
        bounds[4] = localToWorld.TransformPoint(new Vector3(center.x - extents.x, center.y + extents.y, center.z + extents.z));  // Back top left corner
        bounds[5] = localToWorld.TransformPoint(new Vector3(center.x + extents.x, center.y + extents.y, center.z + extents.z));  // Back top right corner
        bounds[6] = localToWorld.TransformPoint(new Vector3(center.x - extents.x, center.y - extents.y, center.z + extents.z));  // Back bottom left corner
        bounds[7] = localToWorld.TransformPoint(new Vector3(center.x + extents.x, center.y - extents.y, center.z + extents.z));  // Back bottom right corner

        return bounds;
    }

    public bool SnapSelectedShapes(bool addUndo = false)
    {
        // Starts at float.MaxValue so that the first shape that snaps always wins the first
        // comparison.
        float closestShape = float.MaxValue;
        Vector3 snapMove = Vector3.zero;
        Quaternion snapRotation = Quaternion.identity;
        RaycastHit hit = new RaycastHit();
        ViewShape snappedViewShape = null;

        bool snapped = false;

        // snap the selection if there is more than one object selected
        // otherwise snap the objects that are currently not selected
        foreach (GameObject mobj in (selectedShapes.Count > 0) ? selectedShapes : unselectedObjectsMoving)
        {
            // Destroyed or missing entries in the moving list are skipped.
            if (mobj == null) continue;

            if (SnapShapeToBelow(mobj, out Vector3 localSnapMove, out Quaternion localSnapRotation, out RaycastHit localHit, false, addUndo))
            {
                // the shape can come from different relative positions
                // we move it to snap completely in the direction we are currently facing
                // we also want to move it as close as possible
                //
                // we pick the shape that we want to snap to based on the angle
                // between the two. the smaller the angle the better
                float shapeAngle = Vector3.Dot(localSnapMove, ReferenceManagerSplash.Instance.editorShapesCamera.transform.forward);
                // The lowest dot product between the move and the camera's forward wins, so a move
                // toward the camera beats one away from it. Example: moves with dots 0.5 and -0.2
                // pick the -0.2 one. On a tie the earlier shape is kept.
                if (shapeAngle < closestShape)
                {
                    closestShape = shapeAngle;
                    snapMove = localSnapMove;
                    snapRotation = localSnapRotation;
                    snappedViewShape = mobj.GetComponent<ViewShape>();
                    hit = localHit;
                    snapped = true;
                }
            }
        }

        if (snapped)
        {
            // Undo covers the whole moving set. When the rotate-upright option is on, no undo
            // state is recorded here.
            if (addUndo && !GetOptionSnapRotateUpright())
            {
                AddToUndo((selectedShapes.Count > 0) ? selectedShapes : unselectedObjectsMoving, UndoRedoType.TransformShape);
            }

            // The new rotation is the snap rotation with the shape's own stored angle applied on
            // top, about minus Z. In below mode snapRotation is identity, so only that angle
            // remains.
            float angle = snappedViewShape.dataModelShape.GetRotation(currentTime);
            Quaternion currentRotation = snappedViewShape.transform.rotation;

            snappedViewShape.transform.localRotation = snapRotation * Quaternion.AngleAxis(angle, -Vector3.forward);

            // The change between the old and new world rotation is applied to child shapes,
            // pivoting on the snapped shape's position.
            Quaternion deltaRot = snappedViewShape.transform.rotation * Quaternion.Inverse(currentRotation);
            snappedViewShape.RotateAllChildShapes(snappedViewShape.transform.position, deltaRot, currentTime);

            // For a torus the move is worked out again from the hit point. The centre ends up one
            // Z extent behind the hit along the shape's rotated plus Z, so its plus-Z bound face
            // sits on the surface. This uses the rotation set just above.
            if (MeshManager.Instance.GetMeshData(snappedViewShape.dataModelShape.modelBase.meshUID).meshType == MeshType.Torus)
            {
                Bounds localBound = snappedViewShape.meshForDisplay.bounds;
                Vector3 shapeCenter = snappedViewShape.transform.localToWorldMatrix.MultiplyPoint(localBound.center);
                Vector3 snapLoc = hit.point;
                Vector3 zExt = new Vector3(0.0f, 0.0f, localBound.extents.z);
                Vector3 rotatedZEx = snappedViewShape.transform.localToWorldMatrix.MultiplyVector(zExt);

                snapMove = snapLoc - rotatedZEx - shapeCenter;
            }
            // The transform and the data model are moved by the same delta so they stay in step,
            // and the snap rotation is stored at currentTime.
            snappedViewShape.transform.localPosition += snapMove;
            snappedViewShape.dataModelShape.Move(snapMove, currentTime, true);
            snappedViewShape.dataModelShape.SetSnapRotation(snapRotation, currentTime);

            // The other moving shapes get only the translation. The rotation is applied to the
            // snapped shape alone.
            foreach (GameObject mobj in (selectedShapes.Count > 0) ? selectedShapes : unselectedObjectsMoving)
            {
                if (mobj == null || mobj == snappedViewShape.gameObject) continue;
                ViewShape vs = mobj.GetComponent<ViewShape>();
                if (vs != null) vs.Move(snapMove, currentTime, true, true);
            }

            Mesh snappedMesh = null;
            Material snappedMaterial = null;
            // The surface that was hit is found from the raycast; it may be the background or any
            // collider without a ViewShape.
            ViewShape vsSnapped = hit.collider != null ? hit.collider.GetComponent<ViewShape>() : null;
            
            if (vsSnapped != null && vsSnapped.GetComponent<Renderer>() != null)
            {
                snappedMesh = vsSnapped.meshForDisplay;
                if (vsSnapped.GetComponent<Renderer>() != null)
                {
                    snappedMaterial = vsSnapped.GetComponent<Renderer>().material;
                }
            }

            // On meshes under 1000 vertices, vertices whose normal lies within about 37 degrees of
            // the hit normal (dot above 0.8) are tinted snapColor and all others white. The
            // material is switched to the vertex-coloured shader so the tint shows.
            if (snappedMesh != null && snappedMaterial != null && snappedMesh.vertexCount < 1000)
            {
                Color[] colors = new Color[snappedMesh.vertexCount];
                for (int i = 0; i < snappedMesh.vertexCount; i++)
                {
                    if (Vector3.Dot(snappedMesh.normals[i], hit.normal) > 0.8f)
                    {
                        colors[i] = snapColor;
                    }
                    else
                    {
                        colors[i] = Color.white;
                    }
                }

                snappedMesh.colors = colors;
                snappedMaterial.shader = UnityEngine.Shader.Find("Custom/VertexColored");

                ResetSnapFaceDisplays(hit.collider.gameObject);
            }
            else
            {
                // A hit on the background highlights the base's inner renderer. Any other case
                // clears the snap face displays.
                if(hit.collider != null && hit.collider.tag == "BackGround")
                {
                    ResetSnapFaceDisplays(ReferenceManagerEditor.Instance.baseInnerRenderer.gameObject);
                }
                else
                {
                    ResetSnapFaceDisplays(null);
                }
            }
        }

        return snapped;
    }

    /// <summary>
    /// Returns the movement required to snap the shape exactly on top of the object below it.
    /// </summary>
    public bool SnapShapeToBelow(GameObject shape, out Vector3 moveDelta, out Quaternion snapRotation, out RaycastHit hit, bool attachmentMode = false, bool addUndoState = false)
    {
        // Fills moveDelta, snapRotation and hit for one shape and returns whether a target was
        // found. In shape-to-shape mode it also sets the shape's parentShapeID, tints the target
        // face and may add an undo state. It does this even when SnapSelectedShapes later picks a
        // different shape.
        ViewShape view = shape.GetComponent<ViewShape>();
        Camera cam = ReferenceManagerSplash.Instance.editorShapesCamera;
        // Every raycast below is limited to the Shapes layer.
        int layerMask = 1 << LayerMask.NameToLayer("Shapes");
        Ray ray = new Ray();
        bool snap = true;
        moveDelta = Vector3.zero;
        snapRotation = Quaternion.identity;

        //Not a group - must have snapping mode enabled
        if (selectedShapes.Count < 2 && 
             view.dataModelShape.modelBase.isSnapping == false &&
             mode != EnuManipulationMode.Attachment &&
            (!SnappingTool ||
             SnappingTool && !SnappingTool.IsAttaching))
        {
            // With at most one shape selected, no snap happens unless one of three things holds:
            // the shape has snapping on, attachment mode is active, or a snapping tool exists and
            // is attaching. The out parameters are given defaults because C# requires them on
            // every return path.
            hit = new RaycastHit();
            return false;
        }

        //If snapping mode is enabled for a shape in a group - all the shapes should be snapping!
        GameObject snappingKey = GetGroupKing();

        // Nothing selected means there is no group king to decide snapping, so nothing is snapped.
        if (snappingKey == null)
        {
            Debug.LogWarning("Attempted SnapShapeToBelow with nothing selected. Should never get here!");
            moveDelta = Vector3.zero;
            hit = new RaycastHit();
            return false;
        }

        // With two or more shapes selected, the king's isSnapping setting decides for the whole
        // selection.
        ViewShape vsSnapping = selectedShapes.Count < 2 ? view : snappingKey.GetComponent<ViewShape>();

        if (selectedShapes.Count >= 2 && vsSnapping.dataModelShape.modelBase.isSnapping == false)
        {
            hit = new RaycastHit();
            return false;
        }

        // snapping straight down isn't dependent on the shape
        // we can do all the calculation based on the bounding box
        Bounds localBound = view.meshForDisplay.bounds;
        // The world-space centre of the shape's display mesh bounds is the reference point for
        // below mode.
        Vector3 localPoint = shape.transform.localToWorldMatrix.MultiplyPoint(localBound.center);

        //Perform our shape to below snap (as normal)
        if (!(GetOptionSnapRotateUpright()) && 
            SnappingTool && !SnappingTool.IsAttaching)
        {
            // Below mode works along the line from the camera through the shape's centre. The
            // shape is moved straight away from the camera until its far side meets the first
            // surface behind it.
            Vector3 cameraSpaceDirection = localPoint - cam.transform.position;
            Vector3 cameraSpaceNormalizedDirection = cameraSpaceDirection.normalized;

            Vector3 size = vsSnapping.transform.localToWorldMatrix.MultiplyVector(currentSelectionBounds.size);
            Vector3 absoluteDirection = new Vector3(Mathf.Abs(cameraSpaceNormalizedDirection.x), Mathf.Abs(cameraSpaceNormalizedDirection.y), Mathf.Abs(cameraSpaceNormalizedDirection.z));
            Vector3 absoluteSize = new Vector3(Mathf.Abs(size.x), Mathf.Abs(size.y), Mathf.Abs(size.z));

            // Projects the selection's world size onto the absolute direction to get a distance at
            // least as long as the shape along the ray, then doubles it. Example: size (2, 1, 4)
            // with direction (0, 0, 1) gives 4, so the ray starts 8 units past the centre.
            float absoluteSizeAlongAxis = Vector3.Dot(absoluteDirection, absoluteSize);
            Vector3 startPos = localPoint + 2.0f * absoluteSizeAlongAxis * cameraSpaceNormalizedDirection;

            // The first cast points back toward the camera from behind the shape, so it lands on
            // the far side of the moving shape or its group.
            ray = new Ray(startPos, -cameraSpaceNormalizedDirection);
            Vector3 hitPoint = localPoint;
            if (Physics.Raycast(ray, out hit, Mathf.Infinity, layerMask))
            {
                // make sure we don't snap to the item we are currently moving
                while (snap && (hit.collider.tag == "ManipulationControls" || !shapeCanvas.ShapeInGroup(hit.collider.gameObject, shape)))
                {
                    // Each retry starts just past the last hit along the ray, so the same surface
                    // is not hit again. Reaching the background stops the search and turns
                    // snapping off.
                    ray.origin = hit.point - (surfaceThicknessThreshold * cameraSpaceNormalizedDirection);
                    snap = Physics.Raycast(ray, out hit, Mathf.Infinity, layerMask);
                    //We use this tag to prevent shapes snapping to the background! This will need changing when/if you can move it
                    if (snap && hit.collider != null && hit.collider.tag == "BackGround")
                    {
                        snap = false;
                    }
                }
            }
            else
            {
                snap = false;
            }

            // If the far side was not found, snap is already false and the second cast below
            // cannot set a move.
            if (snap)
            {
                hitPoint = hit.point;
            }

            //And now do a cast straight through for accurate depth position
            ray = new Ray(cam.transform.position, cameraSpaceNormalizedDirection);
            // The second cast runs from the camera through the centre. It passes over controls,
            // the shape, its group and its children, and stops at the first other surface behind
            // them.
            if (Physics.Raycast(ray, out hit, Mathf.Infinity, layerMask))
            {
                // make sure we don't snap to the item we are currently moving or the selection
                while (snap && (hit.collider.tag == "ManipulationControls" || hit.collider.gameObject == shape || shapeCanvas.ShapeInGroup(hit.collider.gameObject, shape) || shapeCanvas.ShapeHasParent(hit.collider.gameObject,shape)))
                {
                    ray.origin = hit.point + (surfaceThicknessThreshold * cameraSpaceNormalizedDirection);
                    snap = Physics.Raycast(ray, out hit, Mathf.Infinity, layerMask);
                }
            }
            else
            {
                snap = false;
            }

            if (snap)
            {
                // The move carries the far-side point onto that surface. The result is zero
                // whenever either search failed.
                moveDelta = hit.point - hitPoint;
            }
        }
        //We perform our shape to shape snap!
        else
        {
            // In shape-to-shape mode the contact point is the centre of the mesh bounds' plus-Z
            // face in world space. In ToyDesigner designs, shapes other than a torus use their
            // stored position at currentTime instead.
            Vector3 snapPoint = shape.transform.localToWorldMatrix.MultiplyPoint(localBound.center + new Vector3(0.0f, 0.0f, localBound.extents.z));
            Quaternion snapPointRotation = Quaternion.identity;
            Vector3 cubePostion = view.dataModelShape.GetPosition(currentTime);
            if (shapeCanvas.designType == EnuDesignType.ToyDesigner)
            {
                if (MeshManager.Instance.GetMeshData(view.dataModelShape.modelBase.meshUID).meshType != MeshType.Torus)
                {
                    snapPoint = cubePostion;
                }
            }
            // The ray starts 100 units back along the camera's forward and passes through the
            // contact point. In attachment mode it follows the shape's own forward instead.
            ray = new Ray(snapPoint - (100 * cam.transform.forward), cam.transform.forward);
            if (attachmentMode)
            {
                ray = new Ray(snapPoint - (100 * shape.transform.forward), shape.transform.forward);
            }

            if (Physics.Raycast(ray, out hit, Mathf.Infinity, layerMask))
            {
                ViewShape vsShape = shape.GetComponent<ViewShape>();
                ViewShape vsSnap = hit.collider.gameObject.GetComponent<ViewShape>();

                // make sure we don't snap to the item we are currently moving or in the same group
                while (snap && (
                    hit.collider.tag == "ManipulationControls" 
                    || hit.collider.gameObject == shape 
                    || shapeCanvas.ShapeHasParent(hit.collider.gameObject, shape)
                    || (vsShape.dataModelShape.modelBase.groupUID != "" && vsSnap != null && vsSnap.dataModelShape.modelBase.groupUID == vsShape.dataModelShape.modelBase.groupUID)
                    || (attachmentMode && (hit.collider.tag == "BackGround" || selectedShapes.Count > 0 && selectedShapes[0] != shape && selectedShapes[0] != hit.collider.gameObject))
                    ))
                {
                    ray.origin = hit.point + (surfaceThicknessThreshold * cam.transform.forward);
                    if (attachmentMode)
                    {
                        ray.origin = hit.point + (surfaceThicknessThreshold * shape.transform.forward);
                    }

                    snap = Physics.Raycast(ray, out hit, Mathf.Infinity, layerMask);
                    // The ViewShape under the new hit is refreshed so the group check on the next
                    // pass uses it.
                    vsSnap = snap ? hit.collider.gameObject.GetComponent<ViewShape>() : null;
                }

                if (snap)
                {
                    // Only the first selected shape is recorded for undo here, and only when the
                    // caller asked for it.
                    if (addUndoState && selectedShapes.Count > 0)
                    {
                        AddToUndo(selectedShapes[0], UndoRedoType.TransformShape);
                    }

                    // The rotation points the shape's plus Z into the surface, with world minus Z
                    // as up. Moving the contact point to the hit then places that face on the
                    // surface.
                    snapPointRotation = Quaternion.LookRotation(-hit.normal, Vector3.back);

                    Vector3 hitPoint = hit.point;
                    moveDelta = hitPoint - snapPoint;
                    snapRotation = snapPointRotation;

                    Mesh mesh = null;
                    Material material = null;
                    ViewShape viewShape = hit.collider.GetComponent<ViewShape>();
                    if (viewShape)
                    {
                        mesh = viewShape.meshForDisplay;
                        material = viewShape.GetComponent<Renderer>().material;
                        // The surface that was hit becomes the shape's parent. A hit without a
                        // ViewShape, such as the background, sets the parent to -1.
                        view.dataModelShape.modelBase.parentShapeID = viewShape.dataModelShape.modelBase.shapeID;
                    }
                    else
                    {
                        view.dataModelShape.modelBase.parentShapeID = -1;
                    }
                    // The same face tint is used as in SnapSelectedShapes, but with a fixed colour
                    // instead of snapColor.
                    if (mesh != null && material != null && mesh.vertexCount < 1000)
                    {
                        Color[] colors = new Color[mesh.vertexCount];
                        for (int i = 0; i < mesh.vertexCount; i++)
                        {
                            if (Vector3.Dot(mesh.normals[i], hit.normal) > 0.8f)
                            {
                                colors[i] = new Color(0.9529412f, 0.47058824f, 0.1254902f);
                            }
                            else
                            {
                                colors[i] = Color.white;
                            }
                        }

                        mesh.colors = colors;
                        material.shader = UnityEngine.Shader.Find("Custom/VertexColored");

                        ResetSnapFaceDisplays(hit.collider.gameObject);
                    }
                    else
                    {
                        ResetSnapFaceDisplays(null);
                    }
                }
            }

            // When no target was found, any face highlight is cleared.
            if (!snap)
            {
                ResetSnapFaceDisplays(null);
            }
        }

        return snap;
    }
}
