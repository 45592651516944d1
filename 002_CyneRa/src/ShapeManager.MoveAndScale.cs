/*
 * Moves and resizes the shapes of the editor scene in response to mouse drags, typed values and
 * snapping requests, all as part of the ShapeManager partial class. Drag moves go through
 * MoveShape, which filters the raw mouse step into a constrained, clamped offset. MoveShape then
 * applies that offset to the selected shapes, or else to shapes being dragged without selection,
 * or else to an imported design display. Typed positions and sizes go through MoveShapeToPosition,
 * ScaleShapeTo and SetDimensionOfSelected, and drag or typed resizing ends in ScaleShape. Every
 * path shares the cached selection bounds, the group king object and currentTime, and most of them
 * recompute the bounds with CalculateBounds once the shapes have changed.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using System.Linq;

public partial class ShapeManager : MonoBehaviour
{
    /// <summary>
    /// Applies one mouse drag step to whatever is being manipulated. The step first goes through
    /// any axis or plane constraint, is divided by the canvas scale and capped in length. It is
    /// then clamped so the selection stays within reach of the origin. After the shapes move,
    /// snapping and attachment rules may take the move back.
    /// </summary>
    public void MoveShape(Vector3 currentMousePos, Vector3 previousMousePos, DragMoveType dragMoveType = DragMoveType.FreeMove)
    {
        // While an active tutorial is still locked and forbids movement, the whole drag is
        // ignored.
        if (PopupTutorials.Instance.ActiveTutorial != null)
        {
            if (!PopupTutorials.Instance.ActiveTutorial.unlocked && PopupTutorials.Instance.ActiveTutorial.lockMovement)
            {
                return;
            }
        }

        // Grouping and snapping own the shapes while they run, so drag moves are refused during
        // them.
        if (groupingActive || SnappingActive)
        {
            return;
        }

        ActionBegun();

        Vector3 deltaMove = currentMousePos - previousMousePos;

        switch (dragMoveType)
        {
            case DragMoveType.OnAxis:
                deltaMove = SetOneSideMoveDelta(deltaMove);
                break;
            case DragMoveType.OnPlane:
                deltaMove = MoveOnCurrentPlane(deltaMove, DimensionsManager.Instance.LockedAxis);
                break;
            case DragMoveType.FreeMove:
                break;
        }
        // The move type is stored after filtering so the dimension display can tell whether this
        // drag was free, axis-bound or plane-bound.
        DimensionsManager.Instance.CurrentMoveType = dragMoveType;

        // Converts the step into canvas units. For example, with a canvas scale of 2, a step of
        // (4,0,0) becomes (2,0,0).
        deltaMove /= canvas.localScale.x;



        // Caps one step at length 10, so a single jumpy mouse frame can't throw the selection far
        // away.
        deltaMove = Vector3.ClampMagnitude(deltaMove, 10f);

        if (selectedShapes.Count > 0)
        {
            // Shortens the step so the selection centre ends no farther than 1000 from the origin.
            // For example, a centre at (995,0,0) and a step of (10,0,0) clamp to (1000,0,0), which
            // leaves a step of (5,0,0).
            deltaMove = Vector3.ClampMagnitude(currentSelectionBounds.center + deltaMove, 1000) - currentSelectionBounds.center;

            // kingPos is only used for the part-subedit box below: in local mode it is the
            // selection centre moved into world space by the king's matrix, and in global mode it
            // is the king's position.
            GameObject kingObject = GetGroupKing();
            Vector3 kingPos;
            if (!IsGlobalPosition)
                kingPos = kingObject.transform.localToWorldMatrix.MultiplyPoint(currentSelectionBounds.center);
            else
                kingPos = kingObject.transform.position;

            if (HeroEditor.Instance.inPartSubedit)
            {

                // While editing a hero part, the reference point is kept inside a box of x and y
                // from -60 to 60 and z from -125 to 0. For example, with kingPos.x at 55 and a
                // step.x of 10, the step is cut to 5 so x lands on 60.
                Vector3 min = new Vector3(-60, -60, -125);
                Vector3 max = new Vector3(60, 60, 0);
                for (int i = 0; i < 3; i++)
                {
                    if (deltaMove[i] + kingPos[i] >= max[i])
                        deltaMove[i] = max[i] - kingPos[i];
                    if (deltaMove[i] + kingPos[i] <= min[i])
                        deltaMove[i] = min[i] - kingPos[i];
                }
            }

            foreach (GameObject selectedObject in selectedShapes)
            {
                if (selectedObject != null)
                {
                    // Walks up the parent chain and skips any shape sitting under a DesignDisplay
                    // or under a ShapeCanvas other than Instance.canvas, so shapes nested inside
                    // other designs are not moved directly.
                    bool isDesignLevel = false;
                    Transform topLevelTransform = selectedObject.transform;

                    while (topLevelTransform != null)
                    {
                        if (topLevelTransform.gameObject.GetComponent<DesignDisplay>() != null || (topLevelTransform.gameObject.GetComponent<ShapeCanvas>() != null && topLevelTransform.gameObject.GetComponent("ShapeCanvas") != Instance.canvas))
                        {
                            isDesignLevel = true;
                        }

                        topLevelTransform = topLevelTransform.parent;
                    }

                    if (isDesignLevel)
                        continue;
                }

                // Gear designs move only in x and y, except while an extrude action is running.
                if (shapeCanvas.designType == EnuDesignType.Gears && currentShapeAction != ShapeActionType.Extrude)
                {
                    deltaMove.z = 0;  // no z axis for gears
                }

                selectedObject.GetComponent<ViewShape>().Move(deltaMove, currentTime);
            }

            // If snapping does not place the selection while a surface attachment is in progress,
            // every selected shape is moved back by the same step, so an attachment that finds no
            // surface stays where it was.
            if (!SnapSelectedShapes())
            {
                // don't snap any surface attachments
                if (mode == EnuManipulationMode.Attachment || (SnappingTool && SnappingTool.IsAttaching))
                {
                    foreach (GameObject selectedObject in selectedShapes)
                    {
                        selectedObject.GetComponent<ViewShape>().Move(-deltaMove, currentTime);
                    }
                }
            }
            // Keeps the bend-centre icon on the first selected shape, offset by the stored bend
            // centre and the bend's own offset.
            if (cachedShapeUIs[ShapeUIType.BendCenterIcon] != null)
            {
                MegaBend megaBend = selectedShapes[0].GetComponent<MegaBend>();
                if (megaBend != null)
                {
                    cachedShapeUIs[ShapeUIType.BendCenterIcon].transform.position = selectedShapes[0].transform.position - (bendCenterOffset) - megaBend.Offset;
                }
            }
        }
        else if (unselectedObjectsMoving.Count > 0)
        {
            // Handles shapes dragged without being selected, applying the same design-level filter
            // as above to each one.
            foreach (GameObject selectedObject in unselectedObjectsMoving)
            {
                if (selectedObject != null)
                {
                    bool isDesignLevel = false;
                    Transform topLevelTransform = selectedObject.transform;

                    while (topLevelTransform != null)
                    {
                        if (topLevelTransform.gameObject.GetComponent<DesignDisplay>() != null || (topLevelTransform.gameObject.GetComponent<ShapeCanvas>() != null && topLevelTransform.gameObject.GetComponent("ShapeCanvas") != Instance.canvas))
                        {
                            isDesignLevel = true;
                        }

                        topLevelTransform = topLevelTransform.parent;
                    }

                    if (isDesignLevel)
                        continue;
                }

                ViewShape viewShape = selectedObject.GetComponent<ViewShape>();
                if (PopupTutorials.Instance.ActiveTutorial != null)
                {
                    if (!PopupTutorials.Instance.ActiveTutorial.unlocked)
                    {
                        // A tutorial lock on movement, on this shape's id, or the named tutorial
                        // returns from the whole method. Any remaining shapes, the bounds update
                        // and the move sounds are then skipped for this step.
                        if (PopupTutorials.Instance.ActiveTutorial.lockMovement || PopupTutorials.Instance.ActiveTutorial.lockShapeIds.Contains(viewShape.dataModelShape.modelBase.shapeID) || PopupTutorials.Instance.ActiveTutorialName == "Fish out of water")
                        {
                            return;
                        }
                    }
                }
                // A locked shape also ends the whole step, with the same effect as the tutorial
                // lock.
                if (viewShape.dataModelShape.IsLocked())
                    return;

                // Clamps against this object's own position rather than the selection centre, so
                // each dragged shape stays within 1000 of the origin.
                deltaMove = Vector3.ClampMagnitude(selectedObject.transform.position + deltaMove, 1000f) - selectedObject.transform.position;
                if (shapeCanvas.designType == EnuDesignType.Gears && currentShapeAction != ShapeActionType.Extrude)
                {
                    deltaMove.z = 0;  // no z axis for gears
                }

                viewShape.Move(deltaMove, currentTime);
                // Marks the dragged shape as selected so it shows as the one being manipulated.
                viewShape.Selected = true;

                // In attachment mode each shape has to land on a surface below it. When
                // SnapShapeToBelow finds none, the shape's move is undone.
                if (mode == EnuManipulationMode.Attachment || (SnappingTool && SnappingTool.IsAttaching))
                {
                    Vector3 surfaceHitPointOffset;
                    RaycastHit surfaceHitPoint;
                    Quaternion lastViewShapeRotation;
                    if (!SnapShapeToBelow(selectedObject, out surfaceHitPointOffset, out lastViewShapeRotation, out surfaceHitPoint, false))
                    {
                        viewShape.Move(-deltaMove, currentTime);
                    }
                }
            }
            // Runs snapping once after all unselected shapes have moved, so they can snap as a
            // set.
            SnapSelectedShapes();
        }
        else if (designDisplaySelected)
        {
            // With no shapes involved, an imported design display takes the filtered step
            // directly. This path skips the 1000 clamp and the snapping.
            _importDesignDisplay.transform.position += deltaMove;
        }


        // Bounds are recomputed after every path so the next step clamps against the new selection
        // centre.
        CalculateBounds();
        // The move's displacement lines and labels follow the selection.
        if (selectedShapes.Count > 0) DrawMoveLines(false);
        // Sounds are driven by the final step after clamping, so a step cut to zero at a boundary
        // gives the sound a zero step.
        PlayMoveSounds(deltaMove);
    }

    /// <summary>
    /// Moves the selection so its reference point lands on a typed position, and returns where the
    /// reference point ended up. It returns Vector3.zero when the move is refused or nothing is
    /// selected. When the typed position is already within 0.01 it returns the current reference
    /// point.
    /// </summary>
    public Vector3 MoveShapeToPosition(Vector3 enteredPosition, bool forceGlobalPosition = false, bool forceShapeBottom = false)
    {
        Vector3 currentPosition = Vector3.zero;

        // Same tutorial lock as a drag, except that the named tutorial may still set positions
        // while locked.
        if (PopupTutorials.Instance.ActiveTutorial != null)
        {
            if (!PopupTutorials.Instance.ActiveTutorial.unlocked && PopupTutorials.Instance.ActiveTutorial.lockMovement && PopupTutorials.Instance.ActiveTutorialName != "Catch the rabbit")
            {
                return currentPosition;
            }
        }

        if (groupingActive || SnappingActive)
        {
            return currentPosition;
        }

        // Without a group king there is no reference point, so the call returns zero.
        GameObject kingObject = GetGroupKing();
        if (kingObject == null)
        {
            return currentPosition;
        }

        Vector3 kingPos = kingObject.transform.position;
        Vector3 currentObjectPos;

        // In local mode the reference point is the centre of the selection's +z face, rotated by
        // the selection rotation and offset by the king's position. It is then taken into the
        // king's local space, so typed values are read in the king's frame.
        if (!IsGlobalPosition && !forceGlobalPosition)
        {
            Vector3 worldShapePos = currentSelectionRotation * new Vector3(currentSelectionBounds.center.x, currentSelectionBounds.center.y, currentSelectionBounds.center.z + currentSelectionBounds.extents.z) + kingPos;
            kingPos = kingObject.transform.worldToLocalMatrix.MultiplyVector(worldShapePos);
        }

        else if (forceGlobalPosition && forceShapeBottom)
        {
            // With both global flags set, the same +z face centre is used but kept in world space.
            kingPos = currentSelectionRotation * new Vector3(currentSelectionBounds.center.x, currentSelectionBounds.center.y, currentSelectionBounds.center.z + currentSelectionBounds.extents.z) + kingPos;
        }

        // The offset to apply. For example, typing (10,0,0) in global mode with the king at
        // (4,0,0) gives an offset of (6,0,0).
        currentObjectPos = enteredPosition - kingPos;

        // A local offset is turned back into a world direction before shapes move, because
        // ViewShape.Move is fed world steps everywhere else in this class.
        if (!IsGlobalPosition && !forceGlobalPosition)
        {
            currentObjectPos = kingObject.transform.localToWorldMatrix.MultiplyVector(currentObjectPos);
        }
        // Offsets of 0.01 or less are treated as no change, so typing the current value adds no
        // undo entry and moves nothing.
        if (currentObjectPos.magnitude > 0.01f)
        {
            ActionBegun();
            // The named tutorial moves without recording undo. Elsewhere the whole selection and
            // its children are stored as one major undo step before moving.
            if (PopupTutorials.Instance.ActiveTutorialName != "Catch the rabbit")
                AddSelectedAndChildrenToUndo(DataModel.UndoRedoType.SelectedMove, DataModel.PrecisionType.Major);

            if (selectedShapes.Count > 0)
            {
                foreach (GameObject selectedObject in selectedShapes)
                {
                    if (shapeCanvas.designType == EnuDesignType.Gears && currentShapeAction != ShapeActionType.Extrude)
                    {
                        currentObjectPos.z = 0;  // no z axis for gears
                    }
                    selectedObject.GetComponent<ViewShape>().Move(currentObjectPos, currentTime);
                }

                if (!SnapSelectedShapes())
                {
                    // don't snap any surface attachments
                    if (mode == EnuManipulationMode.Attachment || (SnappingTool && SnappingTool.IsAttaching))
                    {
                        foreach (GameObject selectedObject in selectedShapes)
                        {
                            selectedObject.GetComponent<ViewShape>().Move(-currentObjectPos, currentTime);
                        }
                    }
                }

                if (cachedShapeUIs[ShapeUIType.BendCenterIcon] != null)
                {
                    MegaBend megaBend = selectedShapes[0].GetComponent<MegaBend>();
                    if (megaBend != null)
                    {
                        cachedShapeUIs[ShapeUIType.BendCenterIcon].transform.position = selectedShapes[0].transform.position - (bendCenterOffset) - megaBend.Offset;
                    }
                }
                // The returned position is the reference point plus the applied offset, in the
                // same frame as the entered value. In the example above that gives (10,0,0).
                currentPosition = kingPos + currentObjectPos;
            }
            ActionComplete();
            CalculateBounds();
        }
        else
        {
            // For a no-op the reference point itself is returned, so the caller can show the
            // current value.
            currentPosition = kingPos;
        }
        return currentPosition;
    }

    /// <summary>
    /// Translates the selection so anchorPosition lands on toPosition, recording one exact undo
    /// step first and re-evaluating the mode afterwards.
    /// </summary>
    public void SnapShapeToPosition(Vector3 toPosition, Vector3 anchorPosition)
    {
        AddSelectedAndChildrenToUndo(DataModel.UndoRedoType.SelectedMove, DataModel.PrecisionType.Exact);
        Vector3 currentObjectPos = toPosition - anchorPosition;
        foreach (GameObject gameObject in selectedShapes)
        {
            gameObject.GetComponent<ViewShape>().Move(currentObjectPos, currentTime, true);
        }
        EvaluateMode();
    }

    /// <summary>
    /// Rotates, then translates the selection so the anchor takes the target rotation and position,
    /// all in one exact undo step.
    /// </summary>
    public void SnapShapeToPosition(Vector3 toPosition, Quaternion toRotation, Transform anchorTransform)
    {
        AddSelectedAndChildrenToUndo(DataModel.UndoRedoType.ShapeChanged, DataModel.PrecisionType.Exact);

        // Left-multiplying the anchor's rotation by this correction gives toRotation, so applying
        // it to the selection turns the anchor onto the target orientation.
        Quaternion rotationCorrection = toRotation * Quaternion.Inverse(anchorTransform.rotation);
        foreach (GameObject gameObject in selectedShapes)
        {
            // The rotation pivots on the anchor's position, which leaves that point where it was.
            // This is why the translation below can measure from anchorTransform.position after
            // rotating.
            gameObject.GetComponent<ViewShape>().Rotate3D(anchorTransform.position, rotationCorrection, currentTime);
        }

        Vector3 currentObjectPos = toPosition - anchorTransform.position;
        foreach (GameObject gameObject in selectedShapes)
        {
            gameObject.GetComponent<ViewShape>().Move(currentObjectPos, currentTime, true);
        }
        EvaluateMode();
    }

    /// <summary>
    /// Moves the selection by moveUnit along a given direction, for nudges from buttons or keys. It
    /// uses the same locks, clamps, subedit box, gear rule, snapping and bend icon as a drag step,
    /// but has no canvas-scale division and no length-10 cap.
    /// </summary>
    public void MoveShapeOnAxis(float moveUnit, Vector3 directionAxis)
    {
        if (PopupTutorials.Instance.ActiveTutorial != null)
        {
            if (!PopupTutorials.Instance.ActiveTutorial.unlocked && PopupTutorials.Instance.ActiveTutorial.lockMovement)
            {
                return;
            }
        }

        if (groupingActive || SnappingActive)
        {
            return;
        }

        ActionBegun();
        // The step is the direction scaled by the unit, so a non-unit directionAxis lengthens the
        // step by its own magnitude.
        Vector3 moveChange = moveUnit * directionAxis;
        if (selectedShapes.Count > 0)
        {
            moveChange = Vector3.ClampMagnitude(currentSelectionBounds.center + moveChange, 1000f) - currentSelectionBounds.center;

            GameObject kingObject = GetGroupKing();
            Vector3 kingPos;
            if (!IsGlobalPosition)
                kingPos = kingObject.transform.localToWorldMatrix.MultiplyPoint(currentSelectionBounds.center);
            else
                kingPos = kingObject.transform.position;

            // Same hero-part box as a drag: x and y within 60 of zero, z between -125 and 0.
            if (HeroEditor.Instance.inPartSubedit)
            {

                Vector3 min = new Vector3(-60, -60, -125);
                Vector3 max = new Vector3(60, 60, 0);
                for (int i = 0; i < 3; i++)
                {
                    if (moveChange[i] + kingPos[i] >= max[i])
                        moveChange[i] = max[i] - kingPos[i];
                    if (moveChange[i] + kingPos[i] <= min[i])
                        moveChange[i] = min[i] - kingPos[i];
                }
            }

            foreach (GameObject selectedObject in selectedShapes)
            {
                if (shapeCanvas.designType == EnuDesignType.Gears && currentShapeAction != ShapeActionType.Extrude)
                {
                    moveChange.z = 0;  // no z axis for gears
                }
                selectedObject.GetComponent<ViewShape>().Move(moveChange, currentTime);
            }

            if (!SnapSelectedShapes())
            {
                // don't snap any surface attachments
                if (mode == EnuManipulationMode.Attachment || (SnappingTool && SnappingTool.IsAttaching))
                {
                    foreach (GameObject selectedObject in selectedShapes)
                    {
                        selectedObject.GetComponent<ViewShape>().Move(-moveChange, currentTime);
                    }
                }
            }

            if (cachedShapeUIs[ShapeUIType.BendCenterIcon] != null)
            {
                MegaBend megaBend = selectedShapes[0].GetComponent<MegaBend>();
                if (megaBend != null)
                {
                    cachedShapeUIs[ShapeUIType.BendCenterIcon].transform.position = selectedShapes[0].transform.position - (bendCenterOffset) - megaBend.Offset;
                }
            }
        }
        else if (unselectedObjectsMoving.Count > 0)
        {
            // Unselected shapes here skip the design-level filter that MoveShape applies. A
            // tutorial or shape lock still returns from the whole method, skipping the bounds and
            // sound calls.
            foreach (GameObject selectedObject in unselectedObjectsMoving)
            {
                ViewShape viewShape = selectedObject.GetComponent<ViewShape>();
                if (PopupTutorials.Instance.ActiveTutorial != null)
                {
                    if (!PopupTutorials.Instance.ActiveTutorial.unlocked)
                    {
                        if (PopupTutorials.Instance.ActiveTutorial.lockMovement || PopupTutorials.Instance.ActiveTutorial.lockShapeIds.Contains(viewShape.dataModelShape.modelBase.shapeID) || PopupTutorials.Instance.ActiveTutorialName == "Fish out of water")
                        {
                            return;
                        }
                    }
                }
                if (viewShape.dataModelShape.IsLocked())
                    return;

                moveChange = Vector3.ClampMagnitude(selectedObject.transform.position + moveChange, 1000f) - selectedObject.transform.position;
                if (shapeCanvas.designType == EnuDesignType.Gears && currentShapeAction != ShapeActionType.Extrude)
                {
                    moveChange.z = 0;  // no z axis for gears
                }

                viewShape.Move(moveChange, currentTime);
                viewShape.Selected = true;
                if (mode == EnuManipulationMode.Attachment || (SnappingTool && SnappingTool.IsAttaching))
                {
                    Vector3 surfaceHitPointOffset;
                    RaycastHit surfaceHitPoint;
                    Quaternion lastViewShapeRotation;
                    if (!SnapShapeToBelow(selectedObject, out surfaceHitPointOffset, out lastViewShapeRotation, out surfaceHitPoint, false))
                    {
                        viewShape.Move(-moveChange, currentTime);
                    }
                }
            }
            SnapSelectedShapes();
        }

        CalculateBounds();
        PlayMoveSounds(moveChange);
    }

    /// <summary>
    /// Applies a value typed into an in-scene dimension field: Width and Height resize the
    /// selection, and Rotate sets its angle about the axis the controls face.
    /// </summary>
    public void SetDimensionOfSelected(string dimensionLabelName, InSceneUIType dimensionUIType, float value)
    {
        // Drops focus from the active text input first, so the field stops editing before the
        // shapes change.
        if (UIInput.current != null)
        {
            UIInput.current.isSelected = false;
        }

        // Avatar designs ignore typed dimensions entirely, including the dimension refresh.
        if (shapeCanvas.designType != EnuDesignType.Avatar)
        {
            switch (dimensionUIType)
            {
                case InSceneUIType.Width:
                case InSceneUIType.Height:
                    // Width and Height pass zero mouse positions and the typed size into
                    // ScaleShape, which then takes its typed-size path named by the label.
                    AddSelectedAndChildrenToUndo(DataModel.UndoRedoType.Scale, DataModel.PrecisionType.Exact);
                    ScaleShape(Vector3.zero, Vector3.zero, value, dimensionLabelName);
                    break;
                case InSceneUIType.Rotate:
                    AddSelectedAndChildrenToUndo(DataModel.UndoRedoType.Rotate, DataModel.PrecisionType.Exact);
                    GameObject kingObject = GetGroupKing();

                    // RotationScale marks the axis the controls face, with its sign removed, so
                    // the typed angle lands on that one axis.
                    Vector3 RotationScale = new Vector3(Mathf.Abs(selectionControlsForwardNormalised.x), Mathf.Abs(selectionControlsForwardNormalised.y), Mathf.Abs(selectionControlsForwardNormalised.z));
                    Vector3 currentObjectRotation;
                    // Both branches clear the king's angle on the facing axis before the typed
                    // value is added. With angles (10,20,30) and forward (0,0,1), subtracting
                    // gives (10,20,0). With forward (0,0,-1), adding Scale((10,20,30),(0,0,-1))
                    // also gives (10,20,0).
                    if (selectionControlsForwardNormalised.x == -1 || selectionControlsForwardNormalised.y == -1 || selectionControlsForwardNormalised.z == -1)
                    {
                        currentObjectRotation = (kingObject.transform.localEulerAngles) + Vector3.Scale(kingObject.transform.localEulerAngles, selectionControlsForwardNormalised);
                    }
                    else
                    {
                        currentObjectRotation = (kingObject.transform.localEulerAngles) - Vector3.Scale(kingObject.transform.localEulerAngles, selectionControlsForwardNormalised);
                    }
                    // Continuing the example, a typed 45 gives (10,20,45), which becomes the
                    // king's new Euler rotation.
                    Vector3 newEulerAngles = currentObjectRotation + value * RotationScale;
                    RotateShapeByEuler(newEulerAngles, kingObject);
                    break;
            }
            // Types other than Width, Height and Rotate record no undo and change nothing, but the
            // dimension display is still refreshed.
            DimensionsManager.Instance.UpdateNow();
        }

    }

    /// <summary>
    /// Clears the one-shot flags for each control, so the next use of a control can award its
    /// points again. For example, scaling checks _usedScale before awarding points.
    /// </summary>
    public void ResetHasUsedBools()
    {
        _usedSnap = false;
        _usedShear = false;
        _usedScale = false;
        _usedRotate = false;
        _usedRaise = false;
        _usedFlip = false;
        _usedExtrude = false;
    }
    /// <summary>
    /// Scales the selection so the chosen axis of the selection bounds takes a typed size, pivoting
    /// on the bounds centre.
    /// </summary>
    public void ScaleShapeTo(DimensionType axisToChange, float setToValue)
    {
        // Points for using scale are awarded only once until the flags are reset, and only while
        // online.
        if (SocialManager.Instance.m_bIsConnectedToInternet && !_usedScale)
        {
            _usedScale = true;
            SocialManager.Instance.AwardPoints("used_control_scale", null);
        }
        GameObject kingObject = GetGroupKing();
        if (kingObject == null)
        {
            Debug.LogWarning("Scaling with no object selected.");
            return;
        }

        ViewShape aViewShape = kingObject.GetComponent<ViewShape>();

        Vector3 scaleVector = Vector3.zero;

        // The pivot is the selection bounds centre, carried into world space through the king's
        // matrix.
        selectionActionPivot = aViewShape.transform.localToWorldMatrix.MultiplyPoint(currentSelectionBounds.center);

        switch (axisToChange)
        {
            case DimensionType.X:
                // The factor is target over current size. For example, a width of 4 set to 6 gives
                // (1.5,1,1).
                scaleVector = new Vector3(setToValue / currentSelectionBounds.size.x, 1, 1);
                break;
            case DimensionType.Y:
                scaleVector = new Vector3(1, setToValue / currentSelectionBounds.size.y, 1);
                break;
            case DimensionType.Z:
                scaleVector = new Vector3(1, 1, setToValue / currentSelectionBounds.size.z);
                break;
            default:
                return;
        }
        if (GetOptionScaleProportional())
        {
            // Proportional scaling takes the first component that isn't 1, in x, y, z order, and
            // applies it on all axes. The example becomes (1.5,1.5,1.5).
            float scaleValue = scaleVector.x == 1 ? scaleVector.y == 1 ? scaleVector.z : scaleVector.y : scaleVector.x;
            scaleVector = Vector3.one * scaleValue;
        }
        else if (aViewShape.IsGear)
        {
            // Gears scaled non-proportionally change only in z.
            scaleVector.x = 1;
            scaleVector.y = 1;
        }

        // Factors within 0.01 of one are skipped, so re-entering the current size adds no undo
        // step.
        if (Vector3.Distance(scaleVector, Vector3.one) > 0.01f)
        {
            AddSelectedAndChildrenToUndo(DataModel.UndoRedoType.Scale, DataModel.PrecisionType.Major);
            foreach (GameObject gameObject in selectedShapes)
            {
                ViewShape gameObjectViewShape = gameObject.GetComponent<ViewShape>();
                // During the named tutorial, a proportional scale on a shape whose x scale exceeds
                // 37 can only shrink it. The capped factor stays in place for the shapes after it
                // in the loop.
                if (PopupTutorials.Instance.PopupTutorialActive && PopupTutorials.Instance.ActiveTutorialName == "Grow your hair" && GetOptionScaleProportional() && gameObjectViewShape.dataModelShape.GetScale(currentTime).x > 37)
                {
                    scaleVector = Vector3.Min(Vector3.one, scaleVector);
                }
                gameObjectViewShape.Scale(selectionActionPivot, scaleVector, false, currentTime);
            }
            CalculateBounds();
            aViewShape.RemoveWireframeObject();
        }
    }


    /// <summary>
    /// Resizes from a mouse drag, or from a typed size when desiredSize is not -1. It also resizes
    /// a freshly imported mesh when meshImport is set. The drag step becomes a size change in the
    /// king's local space, is added to the bounds size and clamped, and is turned into per-axis
    /// factors about a chosen pivot. A sticky snap then pulls sizes near the previous size back
    /// onto it.
    /// </summary>
    public void ScaleShape(Vector3 currentMousePos, Vector3 previousMousePos, float desiredSize = -1, string axisLabel = "", bool meshImport = false)
    {
        if (SocialManager.Instance.m_bIsConnectedToInternet && !_usedScale)
        {
            _usedScale = true;
            SocialManager.Instance.AwardPoints("used_control_scale", null);
        }

        // A mesh import scales outside the usual action flow, so no action is begun for it.
        if (!meshImport)
        {
            ActionBegun();
        }
        Vector3 currentShapeSize = currentSelectionBounds.size;
        Vector3 SizeScale = new Vector3();

        // For an import the importer's current object stands in for the group king, even though it
        // may not be selected.
        GameObject kingObject = meshImport ? MeshImporter.Instance.CurrentObject : GetGroupKing();
        if (kingObject == null)
        {
            Debug.LogWarning("Scaling with no object selected. Should never get here!");
            return;
        }

        ViewShape aViewShape = kingObject.GetComponent<ViewShape>();

        // A non-proportional drag on a gear extrudes it as well, and the scaling below then keeps
        // its x and y at 1.
        if (aViewShape.IsGear && !GetOptionScaleProportional())
        {
            ExtrudeShape(currentMousePos, previousMousePos);
        }

        // Index of the axis a typed size targets: 0, 1 or 2. It stays -1 for drags and Depth,
        // which makes the proportional pick below fall through to z.
        int DimensionToScale = -1;

        // With one shape, or an import, the collision mesh bounds set the pivot, and pinholes are
        // hidden while scaling if the gear has pin subtractors.
        if (selectedShapes.Count == 1 || meshImport)
        {

            Bounds aBounds = aViewShape.meshForCollision.bounds;

            if (aViewShape.pinSubtractors.Count > 0)
            {
                aViewShape.gearPinholesVisible = false;
                aViewShape.gearMeshUpdated = true;
            }

            // The mouse step in the king's local space is the raw size change.
            SizeScale = kingObject.transform.worldToLocalMatrix.MultiplyVector(currentMousePos - previousMousePos);
            if (mode != EnuManipulationMode.RovingControls)
            {
                // y is inverted for the fixed controls. Flipped shapes also invert x, so dragging
                // the same way grows them.
                SizeScale.y = -SizeScale.y;
                Vector3 flipComponent = new Vector3(aViewShape.dataModelShape.modelBase.isFlipped ? -1 : 1, aViewShape.dataModelShape.modelBase.isFlippedY ? -1 : 1, aViewShape.dataModelShape.modelBase.isFlippedZ ? -1 : 1);
                // The pivot is the mesh bounds corner at +x, +y, +z, with each axis moved to the
                // opposite side when the shape is flipped on it.
                selectionActionPivot = kingObject.transform.localToWorldMatrix.MultiplyPoint(aBounds.center + Vector3.Scale(aBounds.extents, flipComponent));
                if (aViewShape.dataModelShape.modelBase.isFlipped)
                {
                    SizeScale.x = -SizeScale.x;
                }
            }
            else
            {
                Vector3 flipComponent = new Vector3(aViewShape.dataModelShape.modelBase.isFlipped ? -1 : 1, aViewShape.dataModelShape.modelBase.isFlippedY ? -1 : 1, aViewShape.dataModelShape.modelBase.isFlippedZ ? -1 : 1);
                // For roving controls the pivot is placed from the top-left control direction
                // minus twice the up direction, scaled by the selection extents and the flip
                // signs. The drag step is flipped the same way.
                Vector3 maxOverScaledFlippedNormalised = Vector3.Scale(Vector3.Scale(currentSelectionBounds.extents, selectionTopLeftNormalised - 2 * selectionControlsUpNormalised), flipComponent);
                selectionActionPivot = kingObject.transform.localToWorldMatrix.MultiplyPoint(currentSelectionBounds.center + maxOverScaledFlippedNormalised);
                SizeScale.Scale(flipComponent);
            }
        }
        else
        {
            SizeScale = aViewShape.transform.worldToLocalMatrix.MultiplyVector(currentMousePos - previousMousePos);
            if (mode != EnuManipulationMode.RovingControls)
            {
                // A multi-shape selection with fixed controls pivots on the bounds corner at -x,
                // +y, +z.
                selectionActionPivot = kingObject.transform.localToWorldMatrix.MultiplyPoint(currentSelectionBounds.center + new Vector3(-currentSelectionBounds.extents.x, currentSelectionBounds.extents.y, currentSelectionBounds.extents.z));
            }
            else
            {
                Vector3 flipComponent = new Vector3(aViewShape.dataModelShape.modelBase.isFlipped ? -1 : 1, aViewShape.dataModelShape.modelBase.isFlippedY ? -1 : 1, aViewShape.dataModelShape.modelBase.isFlippedZ ? -1 : 1);
                Vector3 maxOverScaledFlippedNormalised = Vector3.Scale(Vector3.Scale(currentSelectionBounds.extents, selectionTopLeftNormalised - 2 * selectionControlsUpNormalised), flipComponent);
                selectionActionPivot = kingObject.transform.localToWorldMatrix.MultiplyPoint(currentSelectionBounds.center + maxOverScaledFlippedNormalised);
                SizeScale.Scale(flipComponent);
            }
        }
        // When a control axis points along a negative world axis, the drag on that axis is
        // inverted so that dragging outward grows the shape.
        if (mode == EnuManipulationMode.RovingControls)
        {
            if (selectionControlsUpNormalised == Vector3.left || selectionControlsRightNormalised == Vector3.left)
            {
                SizeScale.x = -SizeScale.x;
            }
            if (selectionControlsUpNormalised == Vector3.down || selectionControlsRightNormalised == Vector3.down)
            {
                SizeScale.y = -SizeScale.y;
            }
            if (selectionControlsUpNormalised == Vector3.back || selectionControlsRightNormalised == Vector3.back)
            {
                SizeScale.z = -SizeScale.z;
            }
        }

        // For example, a size of (2,2,2) and a drag of (0.5,0,0) give (2.5,2,2).
        currentShapeSize = currentSelectionBounds.size + SizeScale;

        if (GetOptionScaleProportional())
        {
            // Proportional scaling counts the drag twice, so the same example becomes (3,2,2),
            // doubling the response to the mouse.
            currentShapeSize += SizeScale;
        }

        // The -1 default marks a drag. Any other value is a typed size, which replaces the drag
        // result and moves the pivot to the bounds centre.
        if (desiredSize != -1)
        {
            selectionActionPivot = aViewShape.transform.localToWorldMatrix.MultiplyPoint(currentSelectionBounds.center);

            currentShapeSize = meshImport ? aViewShape.meshForCollision.bounds.size : currentSelectionBounds.size;
            // Width follows whichever axis the right control points along. Gears always take this
            // branch, and an import always uses x.
            if (axisLabel.Contains("Width") || aViewShape.IsGear)
            {
                if (meshImport || selectionControlsRightNormalised.x != 0)
                {
                    currentShapeSize.x = desiredSize;
                    DimensionToScale = 0;
                }
                else if (selectionControlsRightNormalised.y != 0)
                {
                    currentShapeSize.y = desiredSize;
                    DimensionToScale = 1;
                }
                else
                {
                    currentShapeSize.z = desiredSize;
                    DimensionToScale = 2;
                }
            }
            else if (axisLabel.Contains("Height"))
            {
                if (meshImport || selectionControlsUpNormalised.y != 0)
                {
                    currentShapeSize.y = desiredSize;
                    DimensionToScale = 1;
                }
                else if (selectionControlsUpNormalised.x != 0)
                {
                    currentShapeSize.x = desiredSize;
                    DimensionToScale = 0;
                }
                else
                {
                    currentShapeSize.z = desiredSize;
                    DimensionToScale = 2;
                }
            }
            else if (axisLabel.Contains("Depth"))
            {
                // Depth sets z but leaves DimensionToScale at -1.
                currentShapeSize.z = desiredSize;
            }
        }

        // Each axis is kept between the minimum size and the maximum, which is smaller in
        // hero-part subedit if the two maximums differ, so no drag or typed value can shrink past
        // the floor or grow past the cap.
        currentShapeSize.x = Mathf.Clamp(currentShapeSize.x, minimumShapeScale, HeroEditor.Instance.inPartSubedit ? maximumHeroPartScale : maximumShapeScale);
        currentShapeSize.y = Mathf.Clamp(currentShapeSize.y, minimumShapeScale, HeroEditor.Instance.inPartSubedit ? maximumHeroPartScale : maximumShapeScale);
        currentShapeSize.z = Mathf.Clamp(currentShapeSize.z, minimumShapeScale, HeroEditor.Instance.inPartSubedit ? maximumHeroPartScale : maximumShapeScale);

        // The factors are new size over old size, taken from the mesh bounds for imports and from
        // the selection bounds otherwise. The (3,2,2) example over (2,2,2) gives (1.5,1,1).
        Vector3 localScale = Vector3.zero;
        if (meshImport)
        {
            localScale = new Vector3(currentShapeSize.x / aViewShape.meshForCollision.bounds.size.x, currentShapeSize.y / aViewShape.meshForCollision.bounds.size.y, currentShapeSize.z / aViewShape.meshForCollision.bounds.size.z);
        }
        else
        {
            localScale = new Vector3(currentShapeSize.x / currentSelectionBounds.size.x, currentShapeSize.y / currentSelectionBounds.size.y, currentShapeSize.z / currentSelectionBounds.size.z);
        }
        if (GetOptionScaleProportional())
        {
            if (desiredSize != -1)
            {
                // A typed proportional size takes the factor of the targeted axis: x for gears,
                // and z when the index is -1.
                float scaleProportion = (DimensionToScale == 0 || aViewShape.IsGear) ? localScale.x : (DimensionToScale == 1) ? localScale.y : localScale.z;

                localScale = Vector3.one * scaleProportion;
            }

            else
            {
                // A proportional drag uses whichever of x or y moved more, so the example uses 1.5
                // on all axes.
                float scaleProportion = (Mathf.Abs(SizeScale.x) > Mathf.Abs(SizeScale.y)) ? localScale.x : localScale.y;
                localScale = Vector3.one * scaleProportion;
            }
            // Proportional scaling pivots on the centre, or on the shape's position for an import,
            // so the shape grows evenly in every direction.
            selectionActionPivot = meshImport ? aViewShape.dataModelShape.GetPosition(currentTime) : aViewShape.transform.localToWorldMatrix.MultiplyPoint(currentSelectionBounds.center);
        }
        else if (aViewShape.IsGear)
        {
            // Non-proportional gears keep x and y fixed and only change in z.
            localScale.x = 1;
            localScale.y = 1;
        }
        else if (desiredSize == -1)
        {
            // The unsnapped bounds follow the raw drag, so the size the mouse would give without
            // snapping stays known.
            unSnappedSelectionBounds.size = Vector3.Scale(localScale, unSnappedSelectionBounds.size);

            // Both ratios are measured against previousSelectionBounds, the size that sizing snaps
            // back to.
            Vector3 currentSelectionSizeRatio = new Vector3(currentSelectionBounds.size.x / previousSelectionBounds.size.x, currentSelectionBounds.size.y / previousSelectionBounds.size.y, currentSelectionBounds.size.z / previousSelectionBounds.size.z);
            Vector3 unSnappedSelectionSizeRatio = new Vector3(unSnappedSelectionBounds.size.x / previousSelectionBounds.size.x, unSnappedSelectionBounds.size.y / previousSelectionBounds.size.y, unSnappedSelectionBounds.size.z / previousSelectionBounds.size.z);

            Vector3 snaponDifference = currentSelectionSizeRatio - Vector3.one;
            Vector3 snapOffDifference = unSnappedSelectionSizeRatio - Vector3.one;
            float snapBias = 0.05f; //the 'stickyness' of the snap-to sizing
            // On each axis, a current size within 5% of the previous size counts as stuck to it.
            // If the raw size has moved more than 5% away, the raw ratio is used, for example 1.1.
            // Otherwise the factor is 1 over the current ratio. A current 2.06 against a previous
            // 2 gives a ratio of 1.03, and the factor 1/1.03 applied to 2.06 gives back 2.
            if (Mathf.Abs(snaponDifference.x) < snapBias)
            {
                if (Mathf.Abs(snapOffDifference.x) > snapBias)
                {
                    localScale.x = unSnappedSelectionSizeRatio.x;
                }
                else
                {
                    localScale.x = 1 / currentSelectionSizeRatio.x;
                }
            }
            if (Mathf.Abs(snaponDifference.y) < snapBias)
            {
                if (Mathf.Abs(snapOffDifference.y) > snapBias)
                {
                    localScale.y = unSnappedSelectionSizeRatio.y;
                }
                else
                {
                    localScale.y = 1 / currentSelectionSizeRatio.y;
                }
            }
            if (Mathf.Abs(snaponDifference.z) < snapBias)
            {
                if (Mathf.Abs(snapOffDifference.z) > snapBias)
                {
                    localScale.z = unSnappedSelectionSizeRatio.z;
                }
                else
                {
                    localScale.z = 1 / currentSelectionSizeRatio.z;
                }
            }
        }

        // An import scales only its own object, because it is not part of the selection.
        if (meshImport)
        {
            aViewShape.Scale(selectionActionPivot, localScale, false, currentTime);
        }
        else
        {
            foreach (GameObject gameObject in selectedShapes)
            {
                ViewShape gameObjectViewShape = gameObject.GetComponent<ViewShape>();
                // Same tutorial cap as ScaleShapeTo: above an x scale of 37, the proportional
                // factor can only shrink.
                if (PopupTutorials.Instance.PopupTutorialActive && PopupTutorials.Instance.ActiveTutorialName == "Grow your hair" && GetOptionScaleProportional() && gameObjectViewShape.dataModelShape.GetScale(currentTime).x > 37)
                {
                    localScale = Vector3.Min(Vector3.one, localScale);
                }
                gameObjectViewShape.Scale(selectionActionPivot, localScale, false, currentTime);
            }
        }

        // After a typed resize, gear pinholes show again only if the gear is now large enough for
        // them, and they are rebuilt when shown.
        if (desiredSize != -1 && aViewShape.IsGear)
        {
            aViewShape.gearPinholesVisible = aViewShape.IsShapeLargeEnoughForPinholes();

            if (aViewShape.gearPinholesVisible)
                aViewShape.GearPinholeRefresh();
        }

        // Bounds are recomputed before the sounds, so the next drag step measures from the new
        // size.
        CalculateBounds();
        aViewShape.RemoveWireframeObject();
        PlayScaleSounds(aViewShape, localScale);
    }

    /// <summary>
    /// Keeps only the part of a drag step along the selection axis (global, or the group king's)
    /// that the step follows most, so an axis-constrained drag moves on one axis.
    /// </summary>
    Vector3 SetOneSideMoveDelta(Vector3 deltaMove)
    {
        // Without a group king, or in global mode, the world axes are used. Otherwise the king's
        // own right, up and forward axes are used.
        GameObject groupKing = GetGroupKing("");
        bool global = IsGlobalPosition || groupKing == null;
        Vector3[] axes = {
            global ? Vector3.right : groupKing.transform.right,
            global ? Vector3.up : groupKing.transform.up,
            global ? Vector3.forward : groupKing.transform.forward };

        // Starts at zero, so a zero step stays zero.
        Vector3 strongest = Vector3.zero;
        foreach (Vector3 axis in axes)
        {
            Vector3 part = Vector3.Project(deltaMove, axis);
            // Only a strictly larger projection replaces the current one, so on a tie the earlier
            // axis (right, then up) wins. For example, a global step of (3,1,0) keeps (3,0,0).
            if (part.sqrMagnitude > strongest.sqrMagnitude)
                strongest = part;
        }
        return strongest;
    }

    /// <summary>
    /// Keeps only the part of a drag step along the axis locked at the start of the drag.
    /// </summary>
    Vector3 MoveOnCurrentPlane(Vector3 deltaMove, Vector3 lockedAxis)
    {
        // Vector3.Project returns zero when the axis is zero, so an unset locked axis stops plane
        // moves entirely.
        return Vector3.Project(deltaMove, lockedAxis);
    }
}
