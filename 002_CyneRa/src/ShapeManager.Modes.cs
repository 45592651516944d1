/*
 * Orients the shape editor's selection controls to face the editor camera and draws the rotation
 * guide arc and sector with Vectrosity lines. EvaluateMode picks the manipulation mode, finds
 * which of the selection's three axes points most along the view, and writes shared fields:
 * selectionControlsUpNormalised, selectionControlsRightNormalised, selectionTopLeftNormalised and
 * selectionControlsForwardNormalised. GetCirclePoints and DrawCircle read the up and right fields
 * to lay the arc in the camera-facing plane, and DrawDoubleSidedLine renders it. Each toggle flips
 * one precision-tool flag and brings the side panel, in-scene dimension UI, tutorials and activity
 * recorder into line with it. SetPositionMode and ResetPositionMode set _isGlobalSelect and then
 * re-run EvaluateMode so the orientation fields are recomputed.
 */
using System;
using UnityEngine;
using System.Linq;
using Vectrosity;
using UnityEngine.Rendering;
using DataModel;

public partial class ShapeManager : MonoBehaviour
{
    /// <summary>
    /// Returns false when the splash reference is missing, when the editor is disabled, or in local
    /// mode with no object from GetGroupKing. Every other path returns true. The first two cases
    /// return before _mode is touched.
    /// </summary>
    public bool EvaluateMode()
    {
        if (ReferenceManagerSplash.Instance == null)
        {
            return false;
        }

        bool toReturn = false;
        if (!isEditorEnabled)
        {
            return false;
        }

        // Attachment is chosen only for the toy designer with the advanced-control toggle off. The
        // no-selection branch below resets _mode to RovingControls, so Attachment survives only
        // while something is selected.
        if (shapeCanvas != null && shapeCanvas.designType == EnuDesignType.ToyDesigner
            && ShapePanelManager.Instance != null && !ShapePanelManager.Instance.advancedControlToggle.value)
        {
            _mode = EnuManipulationMode.Attachment;
            toReturn = true;
        }
        else
        {
            _mode = EnuManipulationMode.RovingControls;
        }

        //if shapes are selected
        if (designDisplaySelected || selectedShapes.Count > 0 || unselectedObjectsMoving.Count > 0
            || (shapeCanvas != null && shapeCanvas.designType == EnuDesignType.Voxel && VoxelPersistance.BrushTransformObject != null))
        {
            // In local mode the axes come from this object's transform. If it is null, the method
            // returns false with _mode already set but the orientation fields left as they were.
            GameObject temp = GetGroupKing("");
            if (!IsGlobalPosition && temp == null)
            {
                return false;
            }

            Vector3 targetCamToCenter;
            Vector3 tempUp;
            Vector3 tempRight;
            Vector3 tempFwd;

            //Set direction values
            if (IsGlobalPosition)
            {
                // Global mode uses world axes and aims from the camera to the centre of
                // currentSelectionBounds. Local mode aims at the reference transform's position
                // instead.
                tempUp = Vector3.up;
                tempRight = Vector3.right;
                tempFwd = Vector3.forward;
                targetCamToCenter = currentSelectionBounds.center - ReferenceManagerSplash.Instance.editorShapesCamera.transform.position;
            }
            else
            {
                Transform tempTransform = temp.transform;
                tempUp = tempTransform.up;
                tempRight = tempTransform.right;
                tempFwd = tempTransform.forward;
                targetCamToCenter = tempTransform.position - ReferenceManagerSplash.Instance.editorShapesCamera.transform.position;
            }

            // Each dot product projects the camera-to-target vector onto one axis. The axis with
            // the largest absolute value is the one the camera looks most along, and the controls
            // are laid in the plane of the other two. Its sign tells which side of the object the
            // camera is on.
            float upToTargetDot = Vector3.Dot(tempUp, targetCamToCenter);
            float rightToTargetDot = Vector3.Dot(tempRight, targetCamToCenter);
            float fwdToTargetDot = Vector3.Dot(tempFwd, targetCamToCenter);

            float upToTargetDotAbs = Mathf.Abs(upToTargetDot);
            float rightToTargetDotAbs = Mathf.Abs(rightToTargetDot);
            float fwdToTargetDotAbs = Mathf.Abs(fwdToTargetDot);

            //if fwd > right && fwd > up
            if (fwdToTargetDotAbs > rightToTargetDotAbs && fwdToTargetDotAbs > upToTargetDotAbs)
            {
                float rightToUpOfCam = Vector3.Dot(tempRight, ReferenceManagerSplash.Instance.editorShapesCamera.transform.up);
                float upToUpOfCam = Vector3.Dot(tempUp, ReferenceManagerSplash.Instance.editorShapesCamera.transform.up);

                // Whichever of the up and right axes is more parallel to the camera's up becomes
                // the control up direction, signed so it points up on screen. This keeps the
                // controls upright when the object is rolled.
                if (Mathf.Abs(upToUpOfCam) > Mathf.Abs(rightToUpOfCam))
                {
                    if (upToUpOfCam > 0)
                    {
                        // Corner components are -1 or 1 per axis. Here x=-1 is the left edge, y=1
                        // the top, and z=-1 the face nearer a camera that looks along +forward.
                        selectionTopLeftNormalised = new Vector3(-1, 1, -1);
                        selectionControlsUpNormalised = Vector3.up;
                        selectionControlsRightNormalised = Vector3.right;
                    }
                    else
                    {
                        selectionTopLeftNormalised = new Vector3(1, -1, -1);
                        selectionControlsUpNormalised = Vector3.down;
                        selectionControlsRightNormalised = Vector3.left;
                    }
                }
                else
                {
                    if (rightToUpOfCam > 0)
                    {
                        selectionTopLeftNormalised = new Vector3(1, 1, -1);
                        selectionControlsUpNormalised = Vector3.right;
                        selectionControlsRightNormalised = Vector3.down;
                    }
                    else
                    {
                        selectionTopLeftNormalised = new Vector3(-1, -1, -1);
                        selectionControlsUpNormalised = Vector3.left;
                        selectionControlsRightNormalised = Vector3.up;
                    }
                }
                // The camera is on the +forward side looking back, so screen right is mirrored.
                // Example: corner (-1,1,-1) with right=(1,0,0) becomes right (-1,0,0), corner
                // (-1,1,-1)-2*(-1,0,0)=(1,1,-1), and then z=1, giving (1,1,1).
                if (fwdToTargetDot < 0)
                {
                    selectionControlsRightNormalised = -selectionControlsRightNormalised;
                    selectionTopLeftNormalised -= (2 * selectionControlsRightNormalised);
                    selectionTopLeftNormalised.z = 1;
                }
            }
            else
            {
                // Up or right dominates here. Ties with forward land in this branch because the
                // test above is strict.
                float fwdToUpOfCam = Vector3.Dot(tempFwd, ReferenceManagerSplash.Instance.editorShapesCamera.transform.up);
                float rightToUpOfCam = Vector3.Dot(tempRight, ReferenceManagerSplash.Instance.editorShapesCamera.transform.up);
                float upToUpOfCam = Vector3.Dot(tempUp, ReferenceManagerSplash.Instance.editorShapesCamera.transform.up);

                //if yz is standing horizontal
                if (Mathf.Abs(upToTargetDot) > Mathf.Abs(rightToTargetDot))
                {
                    //fwd is vertical, up is horizontal, right is forward/back
                    if (Mathf.Abs(fwdToUpOfCam) > Mathf.Abs(rightToUpOfCam))
                    {
                        // Worked case: camera straight above looking down with its up along world
                        // forward, global mode. targetCamToCenter=(0,-5,0), so upToTargetDot=-5
                        // and fwdToUpOfCam=1. That gives corner (-1,1,1), control up=forward,
                        // right=right.
                        if (fwdToUpOfCam > 0)
                        {
                            if (upToTargetDot > 0)
                            {
                                selectionTopLeftNormalised = new Vector3(1, -1, 1);
                                selectionControlsUpNormalised = Vector3.forward;
                                selectionControlsRightNormalised = Vector3.left;
                            }
                            else
                            {
                                selectionTopLeftNormalised = new Vector3(-1, 1, 1);
                                selectionControlsUpNormalised = Vector3.forward;
                                selectionControlsRightNormalised = Vector3.right;
                            }
                        }
                        else
                        {
                            if (upToTargetDot > 0)
                            {
                                selectionTopLeftNormalised = new Vector3(-1, -1, -1);
                                selectionControlsUpNormalised = Vector3.back;
                                selectionControlsRightNormalised = Vector3.right;
                            }
                            else
                            {
                                selectionTopLeftNormalised = new Vector3(1, 1, -1);
                                selectionControlsUpNormalised = Vector3.back;
                                selectionControlsRightNormalised = Vector3.left;
                            }
                        }
                    }
                    else if (rightToUpOfCam > 0)
                    {
                        if (upToTargetDot > 0)
                        {
                            selectionTopLeftNormalised = new Vector3(1, -1, -1);
                            selectionControlsUpNormalised = Vector3.right;
                            selectionControlsRightNormalised = Vector3.forward;
                        }
                        else
                        {
                            selectionTopLeftNormalised = new Vector3(1, 1, 1);
                            selectionControlsUpNormalised = Vector3.right;
                            selectionControlsRightNormalised = Vector3.back;
                        }
                    }
                    else
                    {
                        if (upToTargetDot > 0)
                        {
                            selectionTopLeftNormalised = new Vector3(-1, -1, 1);
                            selectionControlsUpNormalised = Vector3.left;
                            selectionControlsRightNormalised = Vector3.back;
                        }
                        else
                        {
                            selectionTopLeftNormalised = new Vector3(-1, 1, -1);
                            selectionControlsUpNormalised = Vector3.left;
                            selectionControlsRightNormalised = Vector3.forward;
                        }
                    }
                }
                else
                {
                    // Right dominates, so the controls lie in the up/forward plane. Each corner's
                    // x is -1 when rightToTargetDot is positive and 1 otherwise, matching the near
                    // face.
                    if (Mathf.Abs(fwdToUpOfCam) > Mathf.Abs(upToUpOfCam))
                    {
                        if (fwdToUpOfCam > 0)
                        {
                            if (rightToTargetDot > 0)
                            {
                                selectionTopLeftNormalised = new Vector3(-1, -1, 1);
                                selectionControlsUpNormalised = Vector3.forward;
                                selectionControlsRightNormalised = Vector3.up;
                            }
                            else
                            {
                                selectionTopLeftNormalised = new Vector3(1, 1, 1);
                                selectionControlsUpNormalised = Vector3.forward;
                                selectionControlsRightNormalised = Vector3.down;
                            }
                        }
                        else
                        {
                            if (rightToTargetDot > 0)
                            {
                                selectionTopLeftNormalised = new Vector3(-1, 1, -1);
                                selectionControlsUpNormalised = Vector3.back;
                                selectionControlsRightNormalised = Vector3.down;
                            }
                            else
                            {
                                selectionTopLeftNormalised = new Vector3(1, -1, -1);
                                selectionControlsUpNormalised = Vector3.back;
                                selectionControlsRightNormalised = Vector3.up;
                            }
                        }
                    }
                    else if (upToUpOfCam > 0)
                    {
                        if (rightToTargetDot > 0)
                        {
                            selectionTopLeftNormalised = new Vector3(-1, 1, 1);
                            selectionControlsUpNormalised = Vector3.up;
                            selectionControlsRightNormalised = Vector3.back;
                        }
                        else
                        {
                            selectionTopLeftNormalised = new Vector3(1, 1, -1);
                            selectionControlsUpNormalised = Vector3.up;
                            selectionControlsRightNormalised = Vector3.forward;
                        }
                    }
                    else
                    {
                        if (rightToTargetDot > 0)
                        {
                            selectionTopLeftNormalised = new Vector3(-1, -1, -1);
                            selectionControlsUpNormalised = Vector3.down;
                            selectionControlsRightNormalised = Vector3.forward;
                        }
                        else
                        {
                            selectionTopLeftNormalised = new Vector3(1, -1, 1);
                            selectionControlsUpNormalised = Vector3.down;
                            selectionControlsRightNormalised = Vector3.back;
                        }
                    }
                }
            }
            // Forward is the cross product of right and up. In the worked case above,
            // Cross((1,0,0),(0,0,1))=(0,-1,0), pointing away from the overhead camera.
            Vector3 newForward = Vector3.Cross(selectionControlsRightNormalised, selectionControlsUpNormalised);
            // While unselected objects are moving, forward and _lastShapeActionForDisplay stay as
            // they were, even though up and right were already overwritten above. A changed
            // forward clears the last action to None.
            if (newForward != selectionControlsForwardNormalised && (ShapeManager.Instance.unselectedObjectsMoving.Count == 0))
            {
                selectionControlsForwardNormalised = newForward;
                _lastShapeActionForDisplay = ShapeActionType.None;
            }
            toReturn = true;
        }
        else
        {
            // Nothing is selected and no voxel brush is active, so roving controls apply and any
            // Attachment choice from above is dropped.
            _mode = EnuManipulationMode.RovingControls;
            toReturn = true;
        }
        // Runs only with real selected shapes, and after the orientation fields are set. A
        // selected design display or a voxel brush alone skips it.
        if (toReturn && selectedShapes.Count > 0)
        {
            HideManipulationControls(false);
            CalculateBounds();
        }
        // Reached on every path except the three early returns.
        SetCameraYLimits();
        return toReturn;
    }

    /// <summary>
    /// Only the mode changes. The orientation fields keep their last values until EvaluateMode runs
    /// again.
    /// </summary>
    public void ResetMode()
    {
        _mode = EnuManipulationMode.RovingControls;
    }

    /// <summary>
    /// Pins the orbit's vertical limits at ±89 degrees each time the mode is evaluated. Any other
    /// values set on the CameraOrbit are overwritten.
    /// </summary>
    private void SetCameraYLimits()
    {
        CameraOrbit camOrbit = ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<CameraOrbit>();
        camOrbit.yMaxLimit = 89;
        camOrbit.yMinLimit = -89;
    }

    /// <summary>
    /// Returns the new state. Every side panel is hidden before the rotation panel is shown or
    /// hidden to match, so at most this panel stays open from this call.
    /// </summary>
    public bool ToggleRotationHandles()
    {
        IsRotationHandlesOn = !IsRotationHandlesOn;
        CachedRotationHandler.SetAllAxis(IsRotationHandlesOn);
        PrecisionToolUIManager.Instance.HideAllPrecisionSidePanelUI();
        PrecisionToolUIManager.Instance.TogglePrecisionSidePanelUI(PrecisionUIType.Rotation, IsRotationHandlesOn);
        // With shapes selected, the controls are activated and the SetIconState coroutine is
        // started, so the icons update over later frames rather than inside this call.
        if (selectedShapes.Count > 0)
        {
            SetActiveManipulationControls(true);
            StartCoroutine(SetIconState());
        }
        if (DimensionsManager.Instance.IsDimensionsEnabled)
        {
            // Turning on records the "Precision Rotate" screen, clicks the rotation tab, and calls
            // SetAllActive(false, null) on the in-scene dimension UI. It also hides the Rotate
            // in-scene item and pauses any active tutorial after hiding its overlays.
            if (IsRotationHandlesOn)
            {
                ActivityRecorder.SetScreen(GetDesign().designType + " editor", "Precision Rotate");
                PrecisionToolUIManager.Instance.tabButtonDict[PrecisionUIType.Rotation].OnClick();
                DimensionsManager.Instance.SetAllActive(!IsRotationHandlesOn, null);
                DimensionsManager.Instance.InSceneUIDictionary[InSceneUIType.Rotate].gameObject.SetActive(false);
                if (PopupTutorials.Instance.ActiveTutorial != null)
                {
                    PopupTutorials.Instance.SetOverlaysActive(false);
                    PopupTutorials.Instance.PauseTutorial();
                }
            }
            // Turning off clears the recorded sub-screen and calls DimensionsManager.UpdateNow. It
            // resumes the tutorial before showing its overlays again, the reverse of the pause
            // order.
            if (!IsRotationHandlesOn)
            {
                ActivityRecorder.SetScreen(GetDesign().designType + " editor", "");
                DimensionsManager.Instance.UpdateNow();
                if (PopupTutorials.Instance.ActiveTutorial != null)
                {
                    PopupTutorials.Instance.ResumeTutorial();
                    PopupTutorials.Instance.SetOverlaysActive(true);
                }
            }
        }
        return IsRotationHandlesOn;
    }

    /// <summary>
    /// Unlike the rotation and size toggles, this calls CalculateBounds instead of
    /// SetActiveManipulationControls when shapes are selected.
    /// </summary>
    public bool TogglePreciseMoveUI()
    {
        IsPreciseMoveUIOn = !IsPreciseMoveUIOn;
        PrecisionToolUIManager.Instance.HideAllPrecisionSidePanelUI();
        PrecisionToolUIManager.Instance.TogglePrecisionSidePanelUI(PrecisionUIType.Position, IsPreciseMoveUIOn);
        if (selectedShapes.Count > 0)
        {
            CalculateBounds();
            StartCoroutine(SetIconState());
        }
        if (DimensionsManager.Instance.IsDimensionsEnabled)
        {
            if (IsPreciseMoveUIOn)
            {
                // An open help session is closed through its own button handler before the
                // position tab is clicked.
                if (HelpManager.Instance.helping)
                {
                    HelpManager.Instance.OnHelpButtonClicked();
                }

                PrecisionToolUIManager.Instance.tabButtonDict[PrecisionUIType.Position].OnClick();
                // Passes the Move, DisplacementX and DisplacementY types along with false, where
                // the rotation toggle passes null.
                DimensionsManager.Instance.SetAllActive(!IsPreciseMoveUIOn, new InSceneUIType[] { InSceneUIType.Move, InSceneUIType.DisplacementX, InSceneUIType.DisplacementY });
                if (PopupTutorials.Instance.ActiveTutorial != null)
                {
                    PopupTutorials.Instance.SetOverlaysActive(false);
                    PopupTutorials.Instance.PauseTutorial();
                }
                ActivityRecorder.SetScreen(GetDesign().designType + " editor", "Precision Move");
            }
            else
            {
                // The off path does not call DimensionsManager.UpdateNow, unlike the rotation
                // toggle.
                if (PopupTutorials.Instance.ActiveTutorial != null)
                {
                    PopupTutorials.Instance.ResumeTutorial();
                    PopupTutorials.Instance.SetOverlaysActive(true);
                }
                ActivityRecorder.SetScreen(GetDesign().designType + " editor", "");
            }
        }
        return IsPreciseMoveUIOn;
    }

    public bool TogglePreciseScale()
    {
        IsPreciseScaleUIOn = !IsPreciseScaleUIOn;
        PrecisionToolUIManager.Instance.HideAllPrecisionSidePanelUI();
        PrecisionToolUIManager.Instance.TogglePrecisionSidePanelUI(PrecisionUIType.Dimension, IsPreciseScaleUIOn);
        if (selectedShapes.Count > 0)
        {
            SetActiveManipulationControls(true);
            StartCoroutine(SetIconState());
        }   
        if (DimensionsManager.Instance.IsDimensionsEnabled)
        {
            if (IsPreciseScaleUIOn)
            {
                ActivityRecorder.SetScreen(GetDesign().designType + " editor", "Precision Size");
                PrecisionToolUIManager.Instance.tabButtonDict[PrecisionUIType.Dimension].OnClick();
                DimensionsManager.Instance.SetAllActive(false, new InSceneUIType[] { InSceneUIType.Height, InSceneUIType.Width });
                // The "Grow your hair" tutorial keeps running while sizing until it reaches its
                // last step. Any other active tutorial is paused at once.
                if (PopupTutorials.Instance.ActiveTutorial != null && (PopupTutorials.Instance.IsTutorialOnLastStep || PopupTutorials.Instance.ActiveTutorialName != "Grow your hair"))
                {
                    PopupTutorials.Instance.SetOverlaysActive(false);
                    PopupTutorials.Instance.PauseTutorial();
                }
            }
            else
            {
                ActivityRecorder.SetScreen(GetDesign().designType + " editor", "");
                if (PopupTutorials.Instance.ActiveTutorial != null)
                {
                    PopupTutorials.Instance.ResumeTutorial();
                    PopupTutorials.Instance.SetOverlaysActive(true);
                }
            }
        }
        return IsPreciseScaleUIOn;
    }

    /// <summary>
    /// Gets the points of the guide circle around the selection center, while distinguishing between direction of object (Code taken from responses in http://answers.unity3d.com/questions/383804/calculate-spherical-coordinates-of-mouse-position.html)
    /// </summary>
    Vector3[] GetCirclePoints(float radius, float degreeToRotate, Transform originTransform, float startAngle = 0)
    {
        // Clamped to one full turn either way. anglePerPoint spreads the sweep evenly: with 720
        // points, 90 degrees gives 0.125 degrees per point.
        degreeToRotate = Mathf.Clamp(degreeToRotate, -360, 360);
        float anglePerPoint = degreeToRotate / CIRCLE_POINT_SIZE;
        Vector3 scaleFactor = Vector3.one;
        // When any axis is mirrored, positive-scale axes get -1 and negative ones keep 1. Example:
        // localScale (-2,1,1) gives scaleFactor (1,-1,-1). With no negative axis it stays (1,1,1).
        if (originTransform.localScale.x < 0 || originTransform.localScale.y < 0 || originTransform.localScale.z < 0)
        {
            scaleFactor = new Vector3(originTransform.localScale.x > 0 ? -scaleFactor.x : scaleFactor.x,
                                      originTransform.localScale.y > 0 ? -scaleFactor.y : scaleFactor.y,
                                      originTransform.localScale.z > 0 ? -scaleFactor.z : scaleFactor.z);
        }
        // startAngle is added to radian steps and fed to Cos and Sin, so it is used as radians.
        float currentAngle = startAngle;
        Vector3[] toReturn = new Vector3[CIRCLE_POINT_SIZE];
        for (int i = 0; i < CIRCLE_POINT_SIZE; i++)
        {
            // The step is taken before the first point, so point 0 already lies one step past
            // startAngle. The angle decreases, so a positive sweep moves from control right toward
            // control down.
            currentAngle -= anglePerPoint * Mathf.Deg2Rad;

            float newHorizontalDistance = radius * Mathf.Cos(currentAngle);
            float newVerticalDistance = radius * Mathf.Sin(currentAngle);

            // Each point sits in the plane of control up and right, offset from the bounds centre.
            // TransformPoint then treats that position as local to originTransform and returns it
            // in world space.
            Vector3 verticalCircleSpawnPoint = Vector3.Scale(selectionControlsUpNormalised, scaleFactor) * newVerticalDistance;
            Vector3 horizontalCircleSpawnPoint = Vector3.Scale(selectionControlsRightNormalised, scaleFactor) * newHorizontalDistance;

            Vector3 unCompensatedPoint = currentSelectionBounds.center + verticalCircleSpawnPoint + horizontalCircleSpawnPoint;

            var circlePoint = originTransform.TransformPoint((unCompensatedPoint));
            toReturn[i] = circlePoint;
        }
        return toReturn;
    }

    /// <summary>
    /// Does nothing when shapeKing is null or destroyed. DrawCircle reads circlePoints[719], so it
    /// needs CIRCLE_POINT_SIZE to be at least 720.
    /// </summary>
    void DrawCircle(GameObject shapeKing, float angleToRotate)
    {
        if (shapeKing)
        {
            #region draw values
            // Radius is the larger full extent of the bounds along control right and up. Example:
            // size (2,4,1) with right=(1,0,0) and up=(0,1,0) gives 2 and 4, so the radius is 4.
            float selectionXScale = Mathf.Abs(Vector3.Dot(currentSelectionBounds.size, selectionControlsRightNormalised));
            float selectionYScale = Mathf.Abs(Vector3.Dot(currentSelectionBounds.size, selectionControlsUpNormalised));
            Vector3[] circlePoints = GetCirclePoints(Mathf.Max(selectionXScale, selectionYScale), angleToRotate, cachedOriginMatrix, CachedStartRotationAngle);
            if (circlePoints.Length < 3)
                return;
            Quaternion positionRotation = Quaternion.identity;
            Vector3 lineRotator = (circlePoints[1] - circlePoints[0]); //any 2 consecutive points will guarantee a normal that's perpendicular to center of the circle (NOTE: If the center were to move, the circlePoints order would need to be revised
            lineRotator.Normalize();
            // Angle in degrees between the camera-to-first-point ray and world forward. It is used
            // as a rotation about the first segment's direction, and inverted when that direction
            // points left on screen.
            float dot = Vector3.Angle(circlePoints[0] - ReferenceManagerSplash.Instance.editorShapesCamera.transform.position, Vector3.forward);
            positionRotation = Quaternion.AngleAxis(dot, lineRotator);
            if (Vector3.Dot(lineRotator, ReferenceManagerSplash.Instance.editorShapesCamera.transform.right) < 0)
            {
                positionRotation = Quaternion.Inverse(positionRotation);
            }
            // Quaternion times position rotates each point about the world origin, not about the
            // circle centre.
            for (int i = 0; i < circlePoints.Length; i++)
            {
                circlePoints[i] = positionRotation * circlePoints[i];
            }
            //sector logic
            Vector3 endCircle = circlePoints[719], startCircle = cachedOriginMatrix.TransformPoint(currentSelectionBounds.center), endMid = circlePoints[0];
            Vector3[] sectorEdges = new Vector3[] { endCircle, startCircle, startCircle, endMid };
            sectorEdges[1] = positionRotation * sectorEdges[1];
            sectorEdges[2] = positionRotation * sectorEdges[2];
            #endregion
            #region draw lines
            // Type 1 turns the arc into a spline. The sector edges stay as straight discrete
            // segments.
            DrawDoubleSidedLine(ref _circleLine, "Circle Line", circlePoints, 1, positionRotation);
            DrawDoubleSidedLine(ref _sectorEdgeLine, "Edge Line", sectorEdges, 0, positionRotation);
            #endregion
        }
    }

    /// <summary>
    /// Creates the line through the ref on first use and afterwards reuses it by copying points in
    /// place. Reuse relies on points3 holding at least points.Length entries, meaning the same
    /// count used when the line was created.
    /// </summary>
    void DrawDoubleSidedLine(ref VectorLine _LineRef, string lineName, Vector3[] points, int lineType, Quaternion positionRotation)
    {
        float startingIndicatorWidth = sizeGuideLineWidth * currentControlScaler;
        {
            if (_LineRef == null)
            {
                _LineRef = new VectorLine(lineName, points, PrecisionToolUIManager.Instance.RotationIndicatorMat, startingIndicatorWidth, LineType.Discrete);
            }
            else
            {
                _LineRef.lineWidth = startingIndicatorWidth;
                for (int i = 0; i < points.Length; i++)
                {
                    _LineRef.points3[i] = points[i];
                }
            }
            if (_LineRef != null)
            {
                // The line object gets the inverse of the rotation that DrawCircle applied to the
                // points.
                _LineRef.vectorObject.transform.rotation = Quaternion.Inverse(positionRotation);
                // Reading Renderer.material gives this renderer its own material instance, so the
                // colour and tiling changes below do not alter the shared material.
                Material temp = _LineRef.vectorObject.GetComponent<Renderer>().material;
                Color theColor = DimensionsManager.Instance.InSceneUIDictionary[InSceneUIType.Rotate].backgroundSprite.color;
                // Past a full turn, brightness shifts by whole turns divided by ten, clamped to
                // ±1. Example: 750 gives 750/360=2.08, ceil 3, so 0.3. -750 gives ceil(-2.08)=-2,
                // so -0.2.
                if (CachedRotationDelta > 360 || CachedRotationDelta < -360)
                {
                    float counter = Mathf.Clamp(Mathf.Ceil(CachedRotationDelta / 360) / 10, -1, 1);
                    theColor = theColor.ChangeColorBrightness(counter);
                }
                temp.color = theColor;

                // Texture tiling follows the length of the first segment, so the texture repeats
                // more on larger circles.
                float lineScaleFactor = (points[1] - points[0]).magnitude;
                temp.mainTextureScale = new Vector2(lineScaleFactor, 1);
                temp.mainTextureOffset = new Vector2(0.25f, 0);
                if (!temp.doubleSidedGI)
                {
                    temp.doubleSidedGI = true;
                }
                _LineRef.active = true;
                // With 720 points the spline gets 360 segments and is not closed into a loop.
                if (lineType == 1)
                {
                    _LineRef.MakeSpline(points, points.Length / 2, false);
                }
                _LineRef.Draw3D();
                // The layer is set on every draw after Draw3D.
                _LineRef.vectorObject.layer = LayerMask.NameToLayer("Shapes");
            }
        }
    }

    /// <summary>
    /// Re-runs EvaluateMode at once so the orientation fields follow the new global or local
    /// choice.
    /// </summary>
    public void SetPositionMode(bool to)
    {
        _isGlobalSelect = to;
        EvaluateMode();
    }

    public void ResetPositionMode()
    {
        _isGlobalSelect = false;
        EvaluateMode();
    }

    /// <summary>
    /// Destroys the indicator only when its point count differs from updatePoints, so the caller
    /// can rebuild it at the new size, and hides the end line. A null or same-length line is left
    /// untouched.
    /// </summary>
    private void ResetMoveIndicatorLine(ref VectorLine indicatorLine, ref VectorLine endLine, Vector3[] updatePoints)
    {
        if (indicatorLine != null && indicatorLine.points3.Length != updatePoints.Length)
        {
            VectorLine.Destroy(ref indicatorLine);
            indicatorLine = null;
            if (endLine != null) endLine.active = false;
        }
    }
}
