/*
 * Gives audible feedback while shapes are moved, scaled or rotated, brackets each manipulation
 * with setup and wrap-up, and works out what the mouse is over. The three sound methods play a
 * tick only when a tracked value crosses a unit, ten or angle boundary. They share
 * _lastTickValue1/_lastTickValue2 as the last value that ticked, and ActionComplete resets both to
 * zero. ActionBegun is meant to come before a manipulation and ActionComplete after it:
 * ActionBegun snapshots the starting bounds, rotation and group-king transform once, guarded by
 * anyActionMade, and ActionComplete clears that flag, counts the action, re-evaluates CSG shapes
 * and updates gear connections and power. The hover methods raycast layers in a fixed priority
 * order and return the first match.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using DarkTonic.MasterAudio;
using DataModel;
using DG.Tweening;
using Debug = UnityEngine.Debug;

public partial class ShapeManager : MonoBehaviour
{
    /// <summary>
    /// The volume comes from the largest absolute component of the mouse delta, times 5 and capped
    /// at 1. Example: delta (0.03, -0.1, 0) gives 0.1, then 0.5, so vol = 0.2 + 0.7 * 0.5 = 0.55.
    /// </summary>
    private void PlayMoveSounds(Vector3 properMouseDelta)
    {
        float mag = Mathf.Max(Mathf.Abs(properMouseDelta.x), Mathf.Abs(properMouseDelta.y), Mathf.Abs(properMouseDelta.z));

        mag = 5.0f * mag;

        // True when the whole-number part of the accumulated delta has changed since the last tick
        // (dividing by 1 changes nothing before the cast). Example: 2.7 to 3.1 gives 2 vs 3. The
        // cast truncates toward zero, so -0.5 and 0.5 both give 0; the 0.01 checks below catch
        // moves across zero.
        bool bigH = (int)(_lastTickValue1 / 1) != (int)(_horizontalDelta / 1);
        bool bigV = (int)(_lastTickValue2 / 1) != (int)(_verticalDelta / 1);

        // The cast binds before the division, so this is integer division by 10: 9.8 to 10.2 gives
        // 0 vs 1. A move into or out of the band at or below 0.01 also counts as a big change.
        bool changeH = (int)_lastTickValue1 / 10 != (int)_horizontalDelta / 10
             || ((_lastTickValue1 < 0.01f) && (_horizontalDelta > 0.01f))
             || ((_lastTickValue1 > 0.01f) && (_horizontalDelta < 0.01f));
        bool changeV = (int)_lastTickValue2 / 10 != (int)_verticalDelta / 10
            || ((_lastTickValue2 < 0.01f) && (_verticalDelta > 0.01f))
            || ((_lastTickValue2 > 0.01f) && (_verticalDelta < 0.01f));

        // With no boundary crossed, no sound plays and the last-tick values stay the same. Small
        // frame-to-frame moves therefore add up against the last ticked position, not against the
        // previous frame.
        if ((bigH || bigV || changeH || changeV))
        {
            float vol = 0.2f + 0.7f * Mathf.Min(1f, mag);
            // The pitch is lower (0.9) when the horizontal axis crossed a boundary and higher
            // (1.2) when only the vertical one did.
            float pitch = (bigH || changeH) ? 0.9f : 1.2f;

            // A crossing of ten or of zero takes priority and plays the big tick, even when a unit
            // crossing happened in the same call.
            if (changeH || changeV)
            {
                MasterAudio.PlaySoundAndForget("EditorTickMoveBig", vol, pitch);
            }
            else
            {
                MasterAudio.PlaySoundAndForget("EditorTickMove", vol, pitch);
            }
            // Keeping the current deltas as the new reference is what makes the next tick wait
            // until the next boundary.
            _timeOfLastTick = Time.time;
            _lastTickValue1 = _horizontalDelta;
            _lastTickValue2 = _verticalDelta;
        }
    }

    private void PlayScaleSounds(ViewShape viewShape, Vector3 scaleFactor)
    {
        // Each d is how far that axis's scale factor is from 1. Example: (1.1, 1, 0.96) gives 0.1,
        // 0, 0.04, so mag = 0.5 after scaling and vol = 0.3 + 0.2 * 0.5 = 0.4.
        float dx = Mathf.Abs(1f- scaleFactor.x);
        float dy = Mathf.Abs(1f- scaleFactor.y);
        float dz = Mathf.Abs(1f- scaleFactor.z);

        float mag = Mathf.Max(new float[] { dx, dy, dz });

        mag = 5.0f * mag;

        // The tick is driven by the measured extent, not by the scale delta. For a gear both
        // extents are its diameter; otherwise each is the absolute projection of the selection
        // bounds size onto the control's right or up axis.
        float mH = viewShape.IsGear ? viewShape._gearGen.radius * 2f : Mathf.Abs(Vector3.Dot(currentSelectionBounds.size, selectionControlsRightNormalised));
        float mV = viewShape.IsGear ? viewShape._gearGen.radius * 2f : Mathf.Abs(Vector3.Dot(currentSelectionBounds.size, selectionControlsUpNormalised));

        // Either extent crossing a whole unit gives a small tick; either crossing a multiple of 10
        // gives a big one. Because ActionComplete resets the references to 0, any extent of 1 or
        // more ticks on the first call of a new scale.
        bool bigH = ((int)(_lastTickValue1 / 1) != (int)(mH / 1)) || ((int)(_lastTickValue2 / 1) != (int)(mV / 1));

        bool changeH = (int)_lastTickValue1 / 10 != (int)mH / 10 || ((int)_lastTickValue2 / 10 != (int)mV / 10);

        if (bigH || changeH)
        {
            float vol = 0.3f + 0.2f * Mathf.Min(1f, mag);


            // Unit vector of the axis whose scale changed most. x or y wins only when strictly
            // largest, so ties go to z: dx = dy = 0.2, dz = 0 picks z.
            Vector3 dominant = (dx > dy && dx > dz) ? new Vector3(1f, 0f,0f) : (dy > dx && dy > dz)? new Vector3(0f, 1f,0f) : new Vector3(0f, 0f, 1f);

            // Per-axis ratio of the current bounds to the bounds snapshot taken in ActionBegun, so
            // it is the total change since the action started, not since the last frame.
            Vector3 dScale = new Vector3(currentSelectionBounds.size.x / previousSelectionBounds.size.x, currentSelectionBounds.size.y / previousSelectionBounds.size.y, currentSelectionBounds.size.z / previousSelectionBounds.size.z);

            // The pitch is the inverse of the dominant axis's ratio, so growing lowers it and
            // shrinking raises it. Example: x doubled gives 1/2 = 0.5.
            float dotProductModifier = 1f / Vector3.Dot(dominant, dScale);

            // Below 0.7 only half the drop is applied: 0.5 becomes 0.7 - 0.5 * 0.2 = 0.6. The step
            // below then sets a floor of 0.4; values above 1 from shrinking are not capped.
            if (dotProductModifier < 0.7f)
            {
                dotProductModifier = 0.7f - 0.5f * (0.7f - dotProductModifier);
            }

            if (dotProductModifier < 0.4f)
            {
                dotProductModifier = 0.4f;
            }

            if (changeH)
            {
                // The big tick pulls the pitch halfway toward 1. Example: 0.6 becomes 0.5 * 1.6 =
                // 0.8.
                dotProductModifier =  0.5f * (1f + dotProductModifier);
                MasterAudio.PlaySoundAndForget("EditorTickScaleBig", vol, dotProductModifier);
            }
            else
            {
                MasterAudio.PlaySoundAndForget("EditorTickScale", vol, dotProductModifier);
            }
            _timeOfLastTick = Time.time;
            _lastTickValue1 = mH;
            _lastTickValue2 = mV;
        }
    }

    private void PlayRotateSounds(float angle)
    {
        float mag = Mathf.Abs(angle);
        mag = 0.1f * mag;

        // A small tick plays every 5 degrees and a big one every 22.5 degrees or on crossing the
        // 0.01 band. Example: 21 to 23 gives 4 vs 4 on the 5-degree test but 0 vs 1 on the
        // 22.5-degree test, so it is a big tick.
        bool changeRot = (int)_lastTickValue1 / 5 != (int)CachedRotationDelta / 5;
        bool changeRot22 = (int)(_lastTickValue1 / 22.5f) != (int)(CachedRotationDelta / 22.5f)
            || ((_lastTickValue1 < 0.01f) && (CachedRotationDelta > 0.01f))
            || ((_lastTickValue1 > 0.01f) && (CachedRotationDelta < 0.01f));

        if ((changeRot || changeRot22))
        {
            // Big ticks play at full volume (1.0); small ones play at 0.4.
            float vol = 0.4f + (changeRot22 ? 0.6f : 0f);
            // The pitch grows with the angle's distance from 180 after wrapping by 360, mapped
            // from 0..180 to 1..1.8. Examples: 0 gives 1.8, 90 gives 1.4, 180 gives 1.0. -90 gives
            // the same as 90, because C# % keeps the sign and Abs removes it.
            float pitch = 1f + 0.8f * Mathf.InverseLerp(0f, 180, Mathf.Abs(Mathf.Abs(CachedRotationDelta % 360f) - 180));

            if (changeRot22)
            {
                MasterAudio.PlaySoundAndForget("EditorTickRotateBig", vol, pitch);
            }
            else
            {
                MasterAudio.PlaySoundAndForget("EditorTickRotate", vol, pitch);
            }
            _timeOfLastTick = Time.time;
            // Rotation tracks a single value, so only the first reference is updated.
            _lastTickValue1 = CachedRotationDelta;
        }
    }

    public void ActionBegun(bool isDeleteShape = false)
    {
        // While the import design display is shown, no manipulation setup takes place.
        if (_importDesignDisplay)
        {
            return;
        }

        // When not deleting and nothing unselected is being dragged along, a selection that is
        // flat on any axis (size below Mathf.Epsilon) is deleted instead of manipulated.
        // ActionComplete(false) then closes the action at once.
        if (!isDeleteShape && unselectedObjectsMoving.Count == 0)        // no point deleting if grabbing extruded shapes or merged shapes
        {
            if (currentSelectionBounds.size.x < Mathf.Epsilon || currentSelectionBounds.size.y < Mathf.Epsilon || currentSelectionBounds.size.z < Mathf.Epsilon)
            {
                DeleteShape(true, true, true);
                ActionComplete(false);
                return;
            }
        }

        // The snapshot is taken only on the first ActionBegun after ActionComplete cleared
        // anyActionMade. Repeated begins within one action therefore keep the original bounds,
        // rotation, position and scale; PlayScaleSounds and other code compare against these
        // previous values.
        if (!anyActionMade)
        {
            previousSelectionBounds = new Bounds(currentSelectionBounds.center, currentSelectionBounds.size);
            unSnappedSelectionBounds = new Bounds(currentSelectionBounds.center, currentSelectionBounds.size);
            previousSelectionRotation = currentSelectionRotation;

            var groupKing = GetGroupKing("");

            if (groupKing != null)
            {

                previousLocalPosition = groupKing.transform.localPosition;
                previousWorldPosition = groupKing.transform.position;

                var vsGK = groupKing.GetComponent<ViewShape>();

                if (vsGK != null)
                {
                    // The scale is read from the data model at currentTime, not from the
                    // transform.
                    previousScale = vsGK.dataModelShape.GetScale(currentTime);
                }
            }

        }
        anyActionMade = true;

        // In gear designs the machine power is switched off for the edit. ActionComplete switches
        // it back on when GearsManager.restoreMachinePower is set.
        if (GetDesign().designType == EnuDesignType.Gears)
        {
            GearsManager.Instance.ToggleMachinePower(false, true, true);
        }

        // Every non-gear shape is told the action began. Shapes carrying a CSG modifier are
        // re-evaluated straight away at currentTime.
        foreach (var v in Instance.shapeCanvas.shapesDict)
        {
            ViewShape viewShape = v.Value.GetComponent<ViewShape>();

            //don't do anything with gears
            if (viewShape.IsGear)
            {
                continue;
            }

            viewShape.ActionBegun();

            if (viewShape.dataModelShape.GetCSGType() != ModifierType.None)
            {
                viewShape.EvaluateShape(currentTime, false, false, false);
            }
        }
    }

    public bool ActionComplete(bool fromLoad = false)
    {
        // The action type and the object used for gear checks are captured first, because
        // currentShapeAction is reset and unselectedObjectsMoving is cleared before either is
        // used. The gear-check object is the first selected shape, else the first dragged
        // unselected object, else null.
        ShapeActionType shapeAction = currentShapeAction;

        GameObject objectForGearDetection = selectedShapes.Count > 0 ? selectedShapes[0] : (unselectedObjectsMoving.Count > 0) ? unselectedObjectsMoving[0] : null;

        currentShapeAction = ShapeActionType.None;



        // The tick references go back to zero so the next action's sounds measure from a fresh
        // start.
        _lastTickValue1 = 0.0f;
        _lastTickValue2 = 0.0f;

        if (shapeCanvas == null)
        {
            return false;
        }

        // Objects that were dragged along without being selected are deselected, and the list is
        // emptied.
        foreach (var item in unselectedObjectsMoving)
        {
            if (item != null)
            {
               item.GetComponent<ViewShape>().Selected = false;
            }
        }
        unselectedObjectsMoving.Clear();

        // After any 3D rotation, or a plain Rotate with rotation handles on, shaper-editor designs
        // get all rotation axes re-enabled.
        switch (shapeAction)
        {
            case ShapeActionType.Rotate3Dx:
            case ShapeActionType.Rotate3Dy:
            case ShapeActionType.Rotate3Dz:
            case ShapeActionType.Rotate3Dfree:
            case ShapeActionType.Rotate when IsRotationHandlesOn:
                if (DesignInfo.IsShaperEditor(shapeCanvas.designType))
                {
                    CachedRotationHandler.SetAllAxis(true);
                }
                break;
        }

        // Only a real action, begun through ActionBegun, updates the change timestamp and marks
        // the design printable. Camera orbit, pan and zoom are excluded from the action count
        // only.
        if (anyActionMade && shapeAction != ShapeActionType.None)
        {
            shapeCanvas.editCanvasSaveInfo.lastChange = DateTime.Now.Ticks;
            Debug.Log("SetDesignPrintable ActionComplete");
            PrinterManager.Instance.SetDesignPrintable(true);

            if (shapeAction != ShapeActionType.CameraOrbit
                        && shapeAction != ShapeActionType.CameraPan
                        && shapeAction != ShapeActionType.CameraZoom)
            {
                DesignManager.Instance.actions++;
            }
        }

        // During match replays the replay manager is told of each real action, except when the
        // completion comes from loading.
        if (DesignManager.Instance.designLoadReason == DesignManager.DesignLoadReason.matchReplay && !fromLoad && shapeAction != ShapeActionType.None)
        {
            ReplayManager.Instance.ActionMade();
        }

        // Cleared here so the next ActionBegun takes a fresh snapshot.
        anyActionMade = false;

        if (shapeCanvas.designType == EnuDesignType.Shaper || DesignInfo.IsShaperEditor(shapeCanvas.designType))
        {
            bool designIsEmpty = DesignManager.Instance.DesignIsEmpty(shapeCanvas.editCanvasSaveInfo);

            if (ShapePanelManager.Instance != null)
            {
                ShapePanelManager.Instance.clearButtonShield.SetActive(designIsEmpty);
                ShapePanelManager.Instance.finishButtonShield.SetActive(designIsEmpty || ReplayManager.Instance.LearnModeInProgress());
            }

            // First pass: every non-gear shape that was not merged by a boolean has mergedByCSG
            // reset. Its renderer is re-enabled unless the design display is selected. This must
            // finish before the evaluation pass below.
            bool isGearCheck = shapeCanvas.designType == EnuDesignType.Gears;
            foreach (KeyValuePair<int, GameObject> v in Instance.shapeCanvas.shapesDict)
            {
                GameObject tmpObj = v.Value;

                if (tmpObj == null)
                {
                    continue;
                }

                ViewShape viewShape = tmpObj.GetComponent<ViewShape>();
                if (viewShape.IsGear || viewShape.dataModelShape.modelBase.wasMergedByBoolean)
                {
                    continue;
                }
                viewShape.mergedByCSG = ModifierType.None;

                if (!designDisplaySelected)
                {
                    viewShape.GetComponent<Renderer>().enabled = true;
                }
            }

            //nested loop for proper CSG evaluations - first ungroup all
            foreach (KeyValuePair<int, GameObject> v in Instance.shapeCanvas.shapesDict)
            {
                GameObject tmpObj = v.Value;

                if (tmpObj == null)
                {
                    continue;
                }

                ViewShape shape = tmpObj.GetComponent<ViewShape>();

                if (shape.IsGear || shape.dataModelShape.modelBase.wasMergedByBoolean)
                {
                    continue;
                }

                if (shape.dataModelShape.GetCSGType() != ModifierType.None && !isGearCheck)
                {
                    if (shape.dataModelShape.modelBase.wasMergedByBoolean)
                    {
                        continue;
                    }
                    shape.evaluationPending = true;
                }

                bool designIsImageMaker = SocialManager.Instance.isImageMaker && (SocialManager.Instance.productCreatorType == EnuProductType.STLFile);

                if (shape.evaluationPending)
                {
                    // ShowLoadingIndicator(false) runs before each evaluation except in gear
                    // designs, where it runs only for image-maker STL products.
                    if (!isGearCheck || designIsImageMaker)
                    {
                        ShowLoadingIndicator(false);
                    }
                    shape.EvaluateShape(currentTime, false, false, false);
                }
            }

            // The manipulation mode is re-evaluated after all shapes are rebuilt. Non-gear designs
            // stop here and return true; gear designs go on to the gear pass below.
            EvaluateMode();

            if (!isGearCheck)
            {
                return true;
            }
        }

        if (shapeCanvas.designType == EnuDesignType.Gears)
        {
            if (GearsManager.Instance.restoreMachinePower)
            {
                GearsManager.Instance.ToggleMachinePower(true, false, false);
            }

            // Power flow is recomputed after a Move. The gear radius is refreshed after Scale,
            // Extrude or AdjustGear, and also for custom-mesh gears that were being aligned.
            var updatePowerFlow = shapeAction == ShapeActionType.Move;

            var updateGearRadius = (shapeAction == ShapeActionType.Scale) || (shapeAction == ShapeActionType.Extrude) || (shapeAction == ShapeActionType.AdjustGear);
            if (objectForGearDetection != null)
            {
                ViewShape viewShape = objectForGearDetection.GetComponent<ViewShape>();

                // The gear-specific pass runs only when the detection object has pin subtractors.
                if (viewShape.pinSubtractors.Count > 0)
                {
                    //if shape is a gear
                    if (viewShape.IsGear)
                    {
                        if (!updateGearRadius && viewShape.dataModelMesh.meshName.Contains("custom"))
                        {
                            updateGearRadius = viewShape.aligningGearInProgress;
                        }

                        if (updateGearRadius)
                        {


                            // After a Move, the tooth count saved before the move (-1 means none
                            // saved) is put back if it changed and the gear has no connected
                            // shapes. The sentinel is then reset to -1 in every case.
                            if (shapeAction == ShapeActionType.Move &&
                                viewShape.dataModelShape.modelBase.toothCount != viewShape._gearGen.gear.toothCountBeforeMove && viewShape._gearGen.gear.toothCountBeforeMove != -1 &&
                                viewShape.connectedShapes.Count == 0)
                            {
                                viewShape.dataModelShape.modelBase.toothCount = viewShape._gearGen.gear.toothCountBeforeMove;
                            }
                            viewShape._gearGen.gear.toothCountBeforeMove = -1;
                            viewShape.GearToothCountRefresh();


                            // Pinholes are rebuilt only when the shape is large enough to hold
                            // them, and that result is stored for the collider refresh below.
                            viewShape.gearPinholesVisible = viewShape.IsShapeLargeEnoughForPinholes();
                            if (viewShape.gearPinholesVisible)
                            {
                                viewShape.GearPinholeRefresh();
                            }
                        }

                        if (viewShape.aligningGearInProgress)
                        {
                            // move shapes, that are connected to this gear, that might have lost it's partner shape
                            GearsManager.Instance.ProcessViewShapeUpdates(viewShape);
                        }

                        viewShape.aligningGearInProgress = false;

                        //refresh the collider
                        if (viewShape.gearPinholesVisible)
                        {
                            foreach (var item in viewShape.pinSubtractors)
                            {
                                if (item != null)
                                {
                                    item.GetComponent<Collider>().enabled = false;
                                    item.GetComponent<Collider>().enabled = true;
                                }
                            }
                        }

                        // After a scale, if the linked gear no longer touches this one, the link
                        // is broken and a power-flow update is requested.
                        if (shapeAction == ShapeActionType.Scale)
                        {
                            var connectedGear = GearsManager.Instance.GetGearConnectedToThisGear(viewShape._gearGen.gear);
                            if (connectedGear != null)
                            {
                                if (!viewShape._gearGen.gear.isTouching(connectedGear._gearGen.gear))
                                {
                                    GearsManager.Instance.SetShapesConnectedState(false, viewShape, connectedGear);
                                    updatePowerFlow = true;
                                }
                            }
                        }
                    }


                    //power logic for extrusion
                    //if this view shape which are moving/extruding is connected to a parent
                    if (shapeAction == ShapeActionType.Extrude || shapeAction == ShapeActionType.Move)
                    {
                        var isConnectedShape = viewShape.GetJoinedShape();

                        if (isConnectedShape != null)
                        {
                            if (isConnectedShape.IsGear)
                            {
                                // Extruding a shape joined to a gear regenerates that gear and
                                // then its pinholes and colliders, the same way as above.
                                if (shapeAction == ShapeActionType.Extrude)
                                {
                                    //update radius of the connected gear, which might have increased/decreased from overlaps
                                    isConnectedShape._gearGen.ggp.GenerateGear(isConnectedShape._gearGen);
                                    //make sure update pinholes visibility and gear mesh colliders to refresh the ray cast closer to mesh boundaries
                                    isConnectedShape.gearPinholesVisible = isConnectedShape.IsShapeLargeEnoughForPinholes();

                                    if (isConnectedShape.gearPinholesVisible)
                                    {
                                        isConnectedShape.GearPinholeRefresh();
                                        foreach (var item in isConnectedShape.pinSubtractors)
                                        {
                                            if (item != null)
                                            {
                                                item.GetComponent<Collider>().enabled = false;
                                                item.GetComponent<Collider>().enabled = true;
                                            }
                                        }
                                    }
                                }
                            }

                            //find if there are connecting rods between connectedShape and viewShape
                            {
                                // A hinged rod between the two shapes is looked up first. On
                                // Extrude, a joining rod is the fallback; the rod's height is
                                // refreshed, and hinge joints are re-added only for hinged rods.
                                var connectingRod = GearsManager.Instance.GetShapesConnectingRod(viewShape, isConnectedShape, ConnectingRod.ConnectionType.hingedRod);
                                if (shapeAction == ShapeActionType.Extrude)
                                {
                                    //if connectedShapes lack a hinged rod, then try and find a joining rod
                                    if (connectingRod == null)
                                    {
                                        connectingRod = GearsManager.Instance.GetShapesConnectingRod(viewShape, isConnectedShape, ConnectingRod.ConnectionType.joiningRod);
                                    }
                                    //refresh these rods, height changes 
                                    if (connectingRod != null)
                                    {
                                        connectingRod.RefreshHeight();
                                    }

                                    //if connectedShapes have a hinged rod, refresh it to target new extents of target shape
                                    if (connectingRod != null && connectingRod.connectionType == ConnectingRod.ConnectionType.hingedRod)
                                    {
                                        connectingRod.AddHingeJoints(false);
                                    }
                                }
                                else
                                {
                                    // On Move, the rod's other end is updated. viewOne is checked
                                    // first, and viewTwo only when viewOne is the moved shape or a
                                    // gear; ends that are gears are skipped.
                                    if (connectingRod != null)
                                    {
                                        //update the other connected shape of the connecting rod when one of the connected shapes is moved
                                        //either view one or two, the one that isn't the view shape that's being moved
                                        if (connectingRod.viewOne != viewShape && !connectingRod.viewOne.IsGear)
                                        {
                                            GearsManager.Instance.ProcessViewShapeUpdates(connectingRod.viewOne);
                                        }
                                        else if (connectingRod.viewTwo != viewShape && !connectingRod.viewTwo.IsGear)
                                        {
                                            GearsManager.Instance.ProcessViewShapeUpdates(connectingRod.viewTwo);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Power flow is recomputed once, after all gear changes, and the gear pass always
            // returns true.
            if (updatePowerFlow)
            {
                GearsManager.Instance.UpdatePowerFlow(false, true);
            }
            return true;
        }
        return false;
    }

    /// <summary>
    /// The mode is evaluated lazily the first time it is needed. mousePos must be a world point,
    /// because each branch maps it into a local space with worldToLocalMatrix.
    /// </summary>
    public bool IsMouseInSelectedBound(Vector3 mousePos)
    {
        if (mode == EnuManipulationMode.NotSet)
        {
            EvaluateMode();

        }

        // In roving mode or with several shapes selected, currentSelectionBounds is tested in the
        // group king's local space, so those bounds are held in that space.
        if (mode == EnuManipulationMode.RovingControls)
        {
            var groupKing = GetGroupKing("");
            Vector3 newMousePos = groupKing.transform.worldToLocalMatrix.MultiplyPoint(mousePos);

            if (currentSelectionBounds.Contains(newMousePos))
            {
                return true;
            }
        }
        else if ( selectedShapes.Count > 0 )
        {
            if (selectedShapes.Count == 1)
            {
                var selectedFirst = selectedShapes[0];

                var meshToOperateOn = selectedFirst.GetComponent<ViewShape>().meshForCollision;

                // With one shape, its collision mesh bounds are grown by paddingMaker3D on each
                // side. Example: size (2,2,2) with padding 0.1 becomes (2.2,2.2,2.2).
                var shapeSize = meshToOperateOn.bounds;
                Bounds checkBound = new Bounds(shapeSize.center, shapeSize.size + 2 * paddingMaker3D * Vector3.one);

                Vector3 mouseTest = selectedFirst.transform.worldToLocalMatrix.MultiplyPoint(mousePos);

                if (checkBound.Contains(new Vector3(mouseTest.x, mouseTest.y, mouseTest.z)))
                {
                    return true;
                }

            }
            else
            {
                var groupKing = GetGroupKing("");
                Vector3 newMousePos = groupKing.transform.worldToLocalMatrix.MultiplyPoint(mousePos);

                if (currentSelectionBounds.Contains(newMousePos))
                {
                    return true;
                }
            }
        }

        return false;
    }

 
    public bool IsMouseOverCanvas(Vector2 currentMousePixels, out Transform hitTransform, out Vector3 mousePositionOnCanvas)
    {
        // Raycasts run in a fixed priority order and the first match returns. The order is
        // stingers, importer/capture panels, camera cube, reward dropdown, shape explorer, a UI
        // blocker, manipulation controls, rotation handles, then shapes.
        int layerMask;

        if (LevelUpStinger.Instance.IsVisible)
        {
            // Each mask is a single-bit layer mask built from the named layer's index.
            layerMask = 1 << LayerMask.NameToLayer("Stingers");
            if (Physics.Raycast(ReferenceManagerSplash.Instance.popupsCamera.ScreenPointToRay(currentMousePixels), out var tmpHit, Mathf.Infinity, layerMask))
            {
                hitTransform = tmpHit.collider.transform;
                mousePositionOnCanvas = tmpHit.point;
                return true;
            }
        }

        if (MeshImporter.Instance != null && MeshImporter.Instance.panel.activeInHierarchy || ShapeCapture.Instance != null && ShapeCapture.Instance.rootPanel.activeInHierarchy)
        {
            Camera cam = MeshImporter.Instance.panel.activeInHierarchy ? MeshImporter.Instance.modelCamera : ShapeCapture.Instance.CurrentCamera;

            layerMask = 1 << LayerMask.NameToLayer("ImportedMeshManipulation");
            if (Physics.Raycast(cam.ScreenPointToRay(currentMousePixels), out var hit, Mathf.Infinity, layerMask))
            {
                hitTransform = hit.collider.transform;
                mousePositionOnCanvas = hit.point;
                return true;
            }

            // The importer's mesh layers are tried after its manipulation handles. The same mask
            // is then cast from the popups camera, and only a collider named model_background
            // counts there.
            layerMask = 1 << LayerMask.NameToLayer("ImportedMesh") | 1 << LayerMask.NameToLayer("TransparentFX");
            if (Physics.Raycast(cam.ScreenPointToRay(currentMousePixels), out var hit1, Mathf.Infinity, layerMask))
            {
                hitTransform = hit1.collider.transform;
                mousePositionOnCanvas = hit1.point;
                return true;
            }

            cam = ReferenceManagerSplash.Instance.popupsCamera;

            if (Physics.Raycast(cam.ScreenPointToRay(currentMousePixels), out var hit2, Mathf.Infinity, layerMask))
            {
                if (hit2.collider.name.Contains("model_background"))
                {
                    hitTransform = hit2.collider.transform;
                    mousePositionOnCanvas = hit2.point;
                    return true;
                }
            }
        }

        layerMask = 1 << LayerMask.NameToLayer("Popups");
        if (Physics.Raycast(ReferenceManagerSplash.Instance.popupsCamera.ScreenPointToRay(currentMousePixels), out var hit3, Mathf.Infinity, layerMask))
        {
            if (hit3.collider.name.Contains("cameracube"))
            {
                hitTransform = hit3.collider.transform;
                mousePositionOnCanvas = hit3.point;
                return true;
            }
        }

        if (CompleteStepsHandler.Instance.standardRewardPanel.activeInHierarchy)
        {
            layerMask = 1 << LayerMask.NameToLayer("DropDown");
            if (Physics.Raycast(ReferenceManagerSplash.Instance.popupsCamera.ScreenPointToRay(currentMousePixels), out var hit4, Mathf.Infinity, layerMask))
            {
                hitTransform = hit4.collider.transform;
                mousePositionOnCanvas = hit4.point;
                return true;
            }
        }

        if (ShapeExplorer.Instance.rootObject.activeInHierarchy)
        {
            layerMask = 1 << LayerMask.NameToLayer("ShapeExplorer") | 1 << LayerMask.NameToLayer("ColorScrollLayer");
            if (Physics.Raycast(ReferenceManagerSplash.Instance.popupsCamera.ScreenPointToRay(currentMousePixels), out var hit5, Mathf.Infinity, layerMask))
            {
                hitTransform = hit5.collider.transform;
                mousePositionOnCanvas = hit5.point;
                return true;
            }
        }

        layerMask = 1 << LayerMask.NameToLayer("UILayer") |
                    1 << LayerMask.NameToLayer("UIBars") |
                    1 << LayerMask.NameToLayer("PopupLoadDrawerItems") |
                    1 << LayerMask.NameToLayer("MoviePlayer") |
                    1 << LayerMask.NameToLayer("Popups");
        
        // A hit on any of these UI layers blocks the canvas: the method returns false with a null
        // transform and a zero position, so shapes behind UI aren't picked.
        if (Physics.Raycast(ReferenceManagerStart.Instance.otherUICamera.ScreenPointToRay(currentMousePixels), out var hit6, Mathf.Infinity, layerMask))
        {
            hitTransform = null;
            mousePositionOnCanvas = Vector3.zero;
            return false;
        }

        // The skateboard 3D camera is used only when it exists and is enabled (Unity's
        // object-to-bool test); otherwise the editor shapes camera is used.
        var cameraForRaycast = EventManager.skateboard3DCamera && EventManager.skateboard3DCamera.enabled ?
             EventManager.skateboard3DCamera : ReferenceManagerSplash.Instance.editorShapesCamera;

        layerMask = 1 << LayerMask.NameToLayer("ManipulationControls");
        if (Physics.Raycast(cameraForRaycast.ScreenPointToRay(currentMousePixels), out var hit7, Mathf.Infinity, layerMask))
        {
            hitTransform = hit7.collider.transform;
            mousePositionOnCanvas = hit7.point;
            return true;
        }

        if (shapeCanvas == null || shapeCanvas.editCanvasSaveInfo == null)
        {
            hitTransform = null;
            mousePositionOnCanvas = Vector3.zero;
            return false;
        }

        // With rotation handles on, SaveOptionLayer colliders are tested before shapes.
        if (IsRotationHandlesOn)
        {
            layerMask = 1 << LayerMask.NameToLayer("SaveOptionLayer");
            if (Physics.Raycast(cameraForRaycast.ScreenPointToRay(currentMousePixels), out var hit8, Mathf.Infinity, layerMask))
            {
                hitTransform = hit8.collider.transform;
                mousePositionOnCanvas = hit8.point;
                return true;
            }
        }

        // Doodler adds the save-option and select-file layers, and Voxel adds select-file; all
        // other types test only shapes and colour scroll.
        if (shapeCanvas.designType == EnuDesignType.Doodler)
        {
            layerMask = 1 << LayerMask.NameToLayer("Shapes") | 1 << LayerMask.NameToLayer("SaveOptionLayer") | 1 << LayerMask.NameToLayer("SelectFileLayer") | 1 << LayerMask.NameToLayer("ColorScrollLayer");
        }
        else if (shapeCanvas.designType == EnuDesignType.Voxel)
        {
            layerMask = 1 << LayerMask.NameToLayer("Shapes") | 1 << LayerMask.NameToLayer("SelectFileLayer") | 1 << LayerMask.NameToLayer("ColorScrollLayer");
        }
        else
        {
            layerMask = 1 << LayerMask.NameToLayer("Shapes") | 1 << LayerMask.NameToLayer("ColorScrollLayer");
        }
        // While the mesh importer panel is open, a shape hit is ignored. A successful hit is
        // cached in _cachedShapeRaycastHit.
        if (Physics.Raycast(cameraForRaycast.ScreenPointToRay(currentMousePixels), out var hit9, Mathf.Infinity, layerMask) && !MeshImporter.Instance.panel.activeInHierarchy)
        {
            hitTransform = hit9.collider.transform;
            mousePositionOnCanvas = hit9.point;
            _cachedShapeRaycastHit = hit9;
            return true;
        }

        //nothing was hit, so calculate the mouse position from the camera
        cameraForRaycast = EventManager.skateboard3DCamera && EventManager.skateboard3DCamera.enabled ?
             EventManager.skateboard3DCamera : MeshImporter.Instance.panel.activeSelf ? MeshImporter.Instance.modelCamera : ReferenceManagerSplash.Instance.editorShapesCamera;
        // The fallback still returns true. The Vector2 widens to a Vector3 with z = 0, so the
        // world point lies at zero distance from the camera, and hitTransform may be null.
        mousePositionOnCanvas = cameraForRaycast.ScreenToWorldPoint(currentMousePixels);

        if (Physics.Raycast(cameraForRaycast.ScreenPointToRay(currentMousePixels), out var hit10, Mathf.Infinity, layerMask))
        {
            hitTransform = hit10.collider.transform;
        }
        else
        {
            hitTransform = null;
        }

        return true;
    }

    public bool IsHoveredShapeInLockedShapes(Vector3 mousePos)
    {
        // The Vector3 converts implicitly to the Vector2 parameter, so z is dropped. A shape
        // counts as locked if the active, still-locked tutorial lists its ID or if its data model
        // reports itself locked.
        var hoveredShape = FindMouseHoveredShape(mousePos);
        var hitShape = hoveredShape != null ? hoveredShape.GetComponent<ViewShape>() : null;

        if (hitShape != null &&
           PopupTutorials.Instance.ActiveTutorial != null &&
           !PopupTutorials.Instance.ActiveTutorial.unlocked &&
           PopupTutorials.Instance.ActiveTutorial.lockShapeIds.Contains(hitShape.dataModelShape.modelBase.shapeID))
        {
            return true;
        }

        // the shape might be in a flashing state, so we simply return that the shape is locked
        if (hitShape != null && hitShape.dataModelShape.IsLocked())
        {
            return true;
        }

        return false;
    }

    public GameObject FindMouseHoveredShape(Vector2 mousePos)
    {
        GameObject hoveredOverShape = null;

        int layerMask = 1 << LayerMask.NameToLayer("Shapes");
        Ray ray = ReferenceManagerSplash.Instance.editorShapesCamera.ScreenPointToRay(mousePos);

        // Only the Shapes layer is cast. If the first hit is tagged BackGround, the ray is re-cast
        // from just past that point (surfaceThicknessThreshold along the ray) to see through it.
        if (Physics.Raycast(ray, out var hit, Mathf.Infinity, layerMask))
        {
            if (hit.collider && hit.collider.tag == "BackGround")
            {
                ray.origin = hit.point + surfaceThicknessThreshold * ray.direction;
                Physics.Raycast(ray, out hit, Mathf.Infinity, layerMask);
            }

            // Only colliders tagged Layer count as shapes. If the re-cast misses, hit has no
            // collider and the result is null.
            if (hit.collider && hit.collider.tag == "Layer")
            {
                hoveredOverShape = hit.collider.gameObject;
            }
        }

        return hoveredOverShape;
    }
}
