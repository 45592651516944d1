/*
 * Runs the editor's special modes (grouping, boolean, snapping and an imported design display),
 * the mirror flip, the proportional-scale preference, colour picker setup and camera zoom for this
 * partial ShapeManager. Grouping is entered and left through ToggleGrouping: on entry it pushes an
 * undo state, records every shape's group ID and the current selection, shields the side panels
 * and wireframes the unselected shapes. On exit it drops that undo state if the selection is
 * unchanged; CancelGrouping restores the recorded groups first and then toggles out.
 * ApplyChangesFromSpecialMode and CancelSpecialMode handle whichever mode is active, checking
 * grouping, then boolean, then snapping. Both zoom paths, OnPinchOccurred and ZoomCanvasToNormal,
 * end in OnZoom, which refreshes mesh bounds, selection controls and the zoom buttons.
 */
using UnityEngine;
using System.Linq;
using System.Collections.Generic;  // For List class
using DataModel;

public partial class ShapeManager : MonoBehaviour
{
    /// <summary>
    /// Switches grouping mode on or off. While help is active it only plays the Group movie and
    /// changes nothing. Entering reads selectedShapes[0], so at least one shape must be selected.
    /// </summary>
    public void ToggleGrouping()
    {
        if (HelpManager.Instance.helping)
        {
            HelpManager.Instance.PlayMovie("Group");
            return;
        }

        groupingActive = !groupingActive;

        if (groupingActive)
        {
            // Make sure the Undo button correctly represents the scene
            var cameraPosition = ReferenceManagerSplash.Instance.editorShapesCamera.transform.position;
            var cameraRotation = ReferenceManagerSplash.Instance.editorShapesCamera.transform.eulerAngles;
            // This one undo state covers the whole grouping session. On exit it is removed again
            // if the selection ended up the same as on entry.
            DesignEditorState state = new DesignEditorState(shapeCanvas, selectedShapes, null, UndoRedoType.GroupingChange, cameraPosition, cameraRotation, GetOptionScaleProportional(), PrecisionType.None, shapeCanvas.editCanvasSaveInfo.lastChange,
                SocialManager.Instance.m_sUsername, "");
            shapeCanvas.undoStates.Add(state);

            // Records each shape's groupUID keyed by shapeID so CancelGrouping can put every group
            // back. The map is cleared on exit, so each session starts empty.
            foreach (KeyValuePair<int,GameObject> kvp in Instance.shapeCanvas.shapesDict)
            {
                GameObject shape = kvp.Value;
                _initialGroups.Add(shape.GetComponent<ViewShape>().dataModelShape.modelBase.shapeID, shape.GetComponent<ViewShape>().dataModelShape.modelBase.groupUID);
            }

            foreach (GameObject shape in selectedShapes)
            {
                // This copy of the selection is compared against on exit and becomes the selection
                // again in CancelGrouping.
                _initialShapes.Add(shape);
            }

            // turn off challenge UI if it's on
            if (ReferenceManagerStart.Instance.challengePanel.activeSelf)
            {
                ChallengeManager.Instance.GetStartedButtonPressed();
            }

            ShowOrHidePanelShields(true);

            // A first selected shape with no group gets a fresh GUID and is marked group king, so
            // the selection carries a group ID from the start of the session.
            if(selectedShapes[0].GetComponent<ViewShape>().dataModelShape.modelBase.groupUID == string.Empty)
            {
                selectedShapes[0].GetComponent<ViewShape>().dataModelShape.modelBase.groupUID = SocialManager.Instance.GenerateGUID();
                selectedShapes[0].GetComponent<ViewShape>().dataModelShape.modelBase.isGroupKing = true;
            }

            // Unselected shapes get a wireframe whose material shows whether they already belong
            // to a group. Shapes merged by a boolean are skipped here and in RemoveAllWireframes.
            foreach (KeyValuePair<int,GameObject> kvp in Instance.shapeCanvas.shapesDict)
            {
                GameObject shape = kvp.Value;
                if (!selectedShapes.Contains(shape))
                {
                    ViewShape viewShape = shape.GetComponent<ViewShape>();
                    if (!viewShape.dataModelShape.modelBase.wasMergedByBoolean)
                    {
                        viewShape.ShowWireframe(viewShape.dataModelShape.modelBase.groupUID == string.Empty ? wireframeMaterialNotInGroup : wireframeMaterialInGroup);
                    }
                }
            }

            InitSpecialModeUI(SpecialModeUIType.Grouping);
        }
        else
        {
            // The test is true only when the selection is unchanged: same count and no shape
            // outside the initial set. Example: initial {A,B} and final {B,A} give equal counts
            // and an empty Except, so the last undo state is removed. A final {A,B,C} keeps it.
            // The removal assumes the last undo state is the one pushed on entry.
            if (!(selectedShapes.Count != _initialShapes.Count || selectedShapes.Except(_initialShapes).Any()))
            {
                shapeCanvas.undoStates.RemoveAt(shapeCanvas.undoStates.Count - 1);
            }

            RemoveAllWireframes();

            // remove grouping info in case we created a group
            if (selectedShapes.Count == 1)
            {
                selectedShapes[0].GetComponent<ViewShape>().dataModelShape.modelBase.groupUID = "";
                selectedShapes[0].GetComponent<ViewShape>().dataModelShape.modelBase.isGroupKing = false;
            }
            
            ShowOrHidePanelShields(false);            
            // Both records are emptied before EvaluateMode, so the next session records afresh.
            _initialShapes.Clear();
            _initialGroups.Clear();

            EvaluateMode();

            // During a match replay the grouping change is reported to ReplayManager as an action.
            if (DesignManager.Instance.designLoadReason == DesignManager.DesignLoadReason.matchReplay)
            {
                ReplayManager.Instance.ActionMade(true, UndoRedoType.GroupingChange);
            }

        }
    }

    /// <summary>
    /// Locks or unlocks the side UI around a special mode. Showing hides manipulation controls and
    /// dimension labels, shows the panel shield and shields the tab buttons. Hiding reverses this
    /// and also closes the grouping control panel and the special-mode UI.
    /// </summary>
    public void ShowOrHidePanelShields(bool showShields)
    {
        if (showShields)
        {
            HideManipulationControls(true);

            if (DimensionsManager.Instance.IsDimensionsEnabled)
            {
                DimensionsManager.Instance.SetAllActive(false);
            }

            ReferenceManagerStart.Instance.panelShield.SetActive(true);
            DesignManager.Instance.ToggleShieldOnTabButtons(true);

            // The parent of the first palette button holds the palette, so hiding it hides every
            // palette button.
            ReferenceManagerStart.Instance.paletteButtons[0].transform.parent.gameObject.SetActive(false);
        }
        else
        {

            if (DimensionsManager.Instance.IsDimensionsEnabled)
            {
                DimensionsManager.Instance.UpdateNow();
            }

            ReferenceManagerStart.Instance.panelShield.SetActive(false);
            DesignManager.Instance.ToggleShieldOnTabButtons(false);

            // The palette only returns when none of the workspace, challenge, printer, precision
            // or custom colour picker panels is open.
            if (!ReferenceManagerStart.Instance.workspacePanel.activeSelf && !ReferenceManagerStart.Instance.challengePanel.activeSelf && !ReferenceManagerStart.Instance.printerPanel.activeSelf && !PrecisionToolUIManager.Instance.IsPrecisionOpen & !ReferenceManagerStart.Instance.shaperCustomColorPickerPanel.activeSelf)
            {
                ReferenceManagerStart.Instance.paletteButtons[0].transform.parent.gameObject.SetActive(true);
            }

            DesignManager.Instance.groupingControlPanel.SetActive(false);

            if(SpecialModeUIController.Instance)
            {
                SpecialModeUIController.Instance.ResetAllPages();
                SpecialModeUIController.Instance.CloseUI();
            }

            SetActiveManipulationControls(true);

            // If the precision tool is open, only the first active precision UI in the order
            // scale, rotate, move has its flag cleared and its UI toggled.
            if (PrecisionToolUIManager.Instance.IsPrecisionOpen)
            {
                if (IsPreciseScaleUIOn)
                {
                    IsPreciseScaleUIOn = !IsPreciseScaleUIOn;
                    PrecisionToolUIManager.Instance.TogglePrecisionToolResizeUI();
                }
                else if (IsRotationHandlesOn)
                {
                    IsRotationHandlesOn = !IsRotationHandlesOn;
                    PrecisionToolUIManager.Instance.TogglePrecisionToolRotateUI();
                }
                else if (IsPreciseMoveUIOn)
                {
                    IsPreciseMoveUIOn = !IsPreciseMoveUIOn;
                    PrecisionToolUIManager.Instance.TogglePrecisionToolMoveUI();
                }
            }
        }
    }

    /// <summary>
    /// Confirms the active special mode. For grouping this means leaving grouping through
    /// ToggleGrouping, which keeps the edited groups. Boolean mode is confirmed by setting it to
    /// None, and snapping is forced off. Only the first active mode is handled.
    /// </summary>
    public void ApplyChangesFromSpecialMode()
    {
        ReferenceManagerStart.Instance.tabButtonParent.SetActive(true);

        if (groupingActive)
        {
            ToggleGrouping();
        }
        else if (booleanMode != ModifierType.None)
        {
            SetBoolean(ModifierType.None);
        }
        else if (SnappingActive)
        {
            Debug.Log("Snapping Completed");
            _snappingToolController.ForceDisableSnapping();
        }
    }

    /// <summary>
    /// Cancels the active special mode. Grouping and boolean modes restore their earlier state.
    /// Snapping is reverted through Undo, so it relies on an undo step existing for it. A design
    /// display is destroyed and the selection cleared.
    /// </summary>
    public void CancelSpecialMode()
    {

        ReferenceManagerStart.Instance.tabButtonParent.SetActive(true);

        if (groupingActive)
        {
            CancelGrouping();
        }
        else if (booleanMode != ModifierType.None)
        {
            CancelBoolean();
        }
        else if (SnappingActive)
        {
            Undo();
        }
        else if(designDisplaySelected)
        {
            designDisplaySelected = false;
            Destroy(_importDesignDisplay.gameObject);
            ShowOrHidePanelShields(false);
            RemoveAllWireframes();
            DeselectAllShapes();
        }
    }

    /// <summary>
    /// Removes wireframes and turns each shape's own renderer back on. Shapes merged by a boolean
    /// are left as they are, so they stay hidden.
    /// </summary>
    public void RemoveAllWireframes()
    {
        foreach (KeyValuePair<int, GameObject> kvp in Instance.shapeCanvas.shapesDict)
        {
            GameObject shape = kvp.Value;
            ViewShape viewShape = shape.GetComponent<ViewShape>();
            if (!viewShape.dataModelShape.modelBase.wasMergedByBoolean)
            {
                if (viewShape.wireframeObject != null)
                {
                    viewShape.RemoveWireframeObject();
                }
                shape.GetComponent<Renderer>().enabled = true;
            }
        }
    }

    /// <summary>
    /// Gives each shape its recorded group ID back, looked up by shapeID, so every shape present
    /// now must have been recorded on entry. Restoring the selection before ToggleGrouping makes
    /// the exit test see an unchanged selection, so the entry undo state is discarded too.
    /// </summary>
    public void CancelGrouping()
    {
        foreach (KeyValuePair<int, GameObject> kvp in Instance.shapeCanvas.shapesDict)
        {
            GameObject shape = kvp.Value;
            shape.GetComponent<ViewShape>().dataModelShape.modelBase.groupUID = _initialGroups[shape.GetComponent<ViewShape>().dataModelShape.modelBase.shapeID];
            // Shapes that end up without a group lose any king flag set during the session.
            if (shape.GetComponent<ViewShape>().dataModelShape.modelBase.groupUID == string.Empty)
                shape.GetComponent<ViewShape>().dataModelShape.modelBase.isGroupKing = false;
        }
        selectedShapes.Clear();
        selectedShapes.AddRange(_initialShapes);
        OnSelectionChanged();
        ToggleGrouping();
    }

    /// <summary>
    /// Reverts a pending boolean operation on every shape not merged by a boolean. It removes the
    /// subtract or additive marker, checking subtract first, plus AppliedCSG from the data model.
    /// It then either rebuilds the mesh or destroys the CSG component, and returns the mode to
    /// None.
    /// </summary>
    public void CancelBoolean()
    {
        // cancel all shapes
        foreach (KeyValuePair<int, GameObject> kvp in Instance.shapeCanvas.shapesDict)
        {
            GameObject shape = kvp.Value;
            ViewShape viewShape = shape.GetComponent<ViewShape>();
            if (!viewShape.dataModelShape.modelBase.wasMergedByBoolean)
            {
                // remove the modifier which indicates this is a boolean modification we are applying 
                if (viewShape.dataModelShape.modelBase.modifiers.Contains(ModifierType.SubtractModifer))
                {
                    viewShape.RemoveModifier(ModifierType.SubtractModifer);
                    viewShape.dataModelShape.RemoveModifier(ModifierType.AppliedCSG);
                }
                else if (viewShape.dataModelShape.modelBase.modifiers.Contains(ModifierType.AdditiveModifier))
                {
                    viewShape.RemoveModifier(ModifierType.AdditiveModifier);
                    viewShape.dataModelShape.RemoveModifier(ModifierType.AppliedCSG);
                }

                // Update the mesh if the operation was applied
                if (viewShape.appliedCSG)
                {
                    viewShape.OnMeshChanged();
                    viewShape.EvaluateShape(currentTime);
                }
                // Destroy the CSG component if it has been applied
                else if (viewShape.mergedByCSG != ModifierType.None)
                {
                    var csgObject = viewShape.collisionObject.GetComponent<CsgUnityMaster.CSGObject>();
                    if (csgObject != null)
                        Destroy(csgObject);
                }
                
                // The collision object's renderer is hidden again and the shape's own renderer
                // shown.
                viewShape.collisionObject.GetComponent<Renderer>().enabled = false;
                shape.GetComponent<Renderer>().enabled = true;
            }
        }

        booleanMode = ModifierType.None;
        ShowOrHidePanelShields(false);
        SetActiveManipulationControls(true);

        if (ReferenceManagerStart.Instance)
        {
            ReferenceManagerStart.Instance.tabButtonParent.SetActive(true);
            DesignManager.Instance.HideColourPicker();
        }
    }

    /// <summary>
    /// Opens the snapping tool, or plays the Snap help movie when help is active.
    /// </summary>
    public void ToggleSnapping()
    {
        if (HelpManager.Instance.helping)
        {
            HelpManager.Instance.PlayMovie("Snap");
            return;
        }

        // Points are awarded only while online and once per manager instance, through the
        // _usedSnap flag.
        if (SocialManager.Instance.m_bIsConnectedToInternet && !_usedSnap)
        {
            _usedSnap = true;
            SocialManager.Instance.AwardPoints("used_control_snap");
        }

        InitSnappingTool();

        uiActionMade = true;
    }

    public bool GetOptionSnapRotateUpright()
    {
        // Upright rotation snapping applies only in Attachment mode.
        return mode == EnuManipulationMode.Attachment;
    }

    /// <summary>
    /// Decides proportional scaling in this order: an open importer with a model forces true. Gears
    /// returns true only while both the right and up control axes have zero z. Holding either Shift
    /// key forces true. Otherwise the value stored per design type in PlayerPrefs is used.
    /// </summary>
    public bool GetOptionScaleProportional()
    {
        // Force scale proportional for imported meshes
        if (MeshImporter.Instance.panel.activeSelf && MeshImporter.Instance.CurrentObject != null)
        {
            return true;
        }

        var designType = shapeCanvas != null ? shapeCanvas.designType : EnuDesignType.Shaper;

        if (designType == EnuDesignType.Gears)
        {
            // Stay constrained to the ground plane
            if (selectionControlsRightNormalised.z == 0.0f && selectionControlsUpNormalised.z == 0.0f)
                return true;
            // Otherwise allow the user to manipulate in between the planes
            return false;
        }

        if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
            return true;

        // With no stored value, ToyDesigner defaults to proportional (1) and the other types to 0.
        var defaultValue = designType == EnuDesignType.ToyDesigner ? 1 : 0;

        // All shaper editors and Hero share one preference key, so a setting saved in one is read
        // by the others.
        if (DesignInfo.IsShaperEditor(designType) || designType == EnuDesignType.Hero)
            designType = EnuDesignType.Shaper;

        // Example: a Hero design reads the key "OptionScaleProportional-Shaper", so it shares the
        // setting saved by the shaper editors.
        return PlayerPrefs.GetInt("OptionScaleProportional-" + designType.ToString(), defaultValue) == 1;
    }
    /// <summary>
    /// Stores a new proportional-scale choice and returns the resulting value. It compares against
    /// the effective value, overrides included, so while Shift is held a request for true writes
    /// nothing. When the change is not from a click, resizeSwap.Set is called.
    /// </summary>
    public bool SetScaleMode(bool newOption, bool fromClick)
    {
        bool proportional = GetOptionScaleProportional();
        if (proportional != newOption)
        {
            proportional = newOption;
            var designType = shapeCanvas != null ? shapeCanvas.designType : EnuDesignType.Shaper;
            // Hero shares the Shaper key, as in the getter.
            if (DesignInfo.IsShaperEditor(designType) || designType == EnuDesignType.Hero)
                designType = EnuDesignType.Shaper;
            PlayerPrefs.SetInt("OptionScaleProportional-" + designType.ToString(), proportional ? 1 : 0);

            if (!fromClick && resizeSwap != null)
            {
                resizeSwap.Set();
            }
        }

        return proportional;
    }


    /// <summary>
    /// Returns the unit axis of the component with the largest absolute value. Ties go to the later
    /// axis: x equal to y falls through to the y-or-z test, and y equal to z gives z. Example:
    /// (0.2,-0.9,0.3) gives (0,1,0); the zero vector gives (0,0,1).
    /// </summary>
    Vector3 GetMainAxis(Vector3 source)
    {
        Vector3 result = Vector3.zero;
        if (Mathf.Abs(source.x) > Mathf.Abs(source.y))
        {
            if (Mathf.Abs(source.x) > Mathf.Abs(source.z))
                result.x = 1;
            else
                result.z = 1;
        }
        else
        {
            if (Mathf.Abs(source.y) > Mathf.Abs(source.z))
                result.y = 1;
            else
                result.z = 1;
        }
        return result;
    }

    /// <summary>
    /// Same choice of axis as GetMainAxis, but keeps the sign of that component. Example:
    /// (0.2,-0.9,0.3) gives (0,-1,0). Mathf.Sign returns 1 for zero, so the zero vector gives
    /// (0,0,1).
    /// </summary>
    Vector3 GetMainAxisWithSign(Vector3 source)
    {
        Vector3 result = Vector3.zero;
        if (Mathf.Abs(source.x) > Mathf.Abs(source.y))
        {
            if (Mathf.Abs(source.x) > Mathf.Abs(source.z))
                result.x = 1 * Mathf.Sign(source.x);
            else
                result.z = 1 * Mathf.Sign(source.z);
        }
        else
        {
            if (Mathf.Abs(source.y) > Mathf.Abs(source.z))
                result.y = 1 * Mathf.Sign(source.y);
            else
                result.z = 1 * Mathf.Sign(source.z);
        }
        return result;
    }

    /// <summary>
    /// Mirrors every selected shape across the plane through the selection bounds' centre, whose
    /// normal is the selection's right control axis. The undo record is added before the group-king
    /// check, so a flip that returns early still leaves that entry.
    /// </summary>
    public void FlipShape()
    {
        if (HelpManager.Instance.helping)
        {
            HelpManager.Instance.PlayMovie("Mirror");
            return;
        }

        if (SocialManager.Instance.m_bIsConnectedToInternet && !_usedFlip)
        {
            _usedFlip = true;
            SocialManager.Instance.AwardPoints("used_control_flip");
        }

        DarkTonic.MasterAudio.MasterAudio.PlaySoundAndForget("FlipShape");
        AddSelectedAndChildrenToUndo(UndoRedoType.Flip);

        if (GetGroupKing() == null)
        {
            Debug.LogWarning("Attempted flip with nothing selected. Should never get here.");
            return;
        }

        ViewShape viewShape = GetGroupKing().GetComponent<ViewShape>();
        //control points are calculated as if the bounds were zero degrees
        Vector3 controlPointWorld = (viewShape.transform.localToWorldMatrix).MultiplyPoint(currentSelectionBounds.center);
        Vector3 zeroRotWorldSelectionControlsRight = (viewShape.transform.localToWorldMatrix).MultiplyVector(selectionControlsRightNormalised).normalized;
        Debug.DrawLine(controlPointWorld, controlPointWorld + (zeroRotWorldSelectionControlsRight * 5f), Color.white, 5);
        foreach (GameObject obj in selectedShapes)
        {
            var shape = obj.GetComponent<ViewShape>();
            Bounds localBounds = shape.meshForCollision.bounds;
            Vector3 centerWorld = shape.transform.localToWorldMatrix.MultiplyPoint(localBounds.center);

            //flip
            Vector3 centerLocal2 = shape.transform.worldToLocalMatrix.MultiplyVector(zeroRotWorldSelectionControlsRight);
            // The flip axis is the shape's local axis closest to the mirror normal. op holds -1 on
            // that axis and 1 elsewhere; for example, axis (0,0,1) gives op (1,1,-1).
            Vector3 flipAxisAdjusted = GetMainAxis(centerLocal2);
            Vector3 op = Vector3.one - 2f * flipAxisAdjusted;

            //rotation
            Vector3 curAxis = GetMainAxisWithSign(centerLocal2);
            // b is the world direction of the shape's signed main axis. Reflecting -b over the
            // normal gives 2(b·n)n - b, which is b turned half a turn about the mirror normal; z
            // is the rotation from b to c.
            Vector3 b = shape.transform.localToWorldMatrix.MultiplyVector(curAxis);
            Vector3 a = Vector3.Reflect(-(viewShape.transform.worldToLocalMatrix.MultiplyVector(b)), selectionControlsRightNormalised);
            Vector3 c = viewShape.transform.localToWorldMatrix.MultiplyVector(a);
            Quaternion z = Quaternion.FromToRotation(b, c);

            // The rotation about the shape's centre is followed by the negative scale on the
            // chosen local axis.
            shape.Rotate3D(centerWorld, z, currentTime);

            shape.transform.localScale = Vector3.Scale(op, shape.transform.localScale);

            //translation
            Vector3 movedCenter2 = shape.transform.localToWorldMatrix.MultiplyPoint(localBounds.center);
            float proj = Vector3.Dot(centerWorld - controlPointWorld, zeroRotWorldSelectionControlsRight);
            Vector3 destinationPoint = centerWorld - 2 * proj * zeroRotWorldSelectionControlsRight;

            shape.Move(destinationPoint - movedCenter2, currentTime, true, true); 
            // end transslation

            //Update ViewshapeState flip props
            shape.dataModelShape.modelBase.isFlipped = shape.transform.localScale.x < 0;
            shape.dataModelShape.modelBase.isFlippedY = shape.transform.localScale.y < 0;
            shape.dataModelShape.modelBase.isFlippedZ = shape.transform.localScale.z < 0;
        }

        // The flip icon shows the king's flag for the axis the right control direction lies on: x
        // if its x is nonzero, else y, else z.
        cachedShapeUIs[ShapeUIType.FlipIcon].GetComponent<UIButtonSelectable>().ChangeSelection(
            selectionControlsRightNormalised.x != 0 
                ? viewShape.dataModelShape.modelBase.isFlipped 
                : selectionControlsRightNormalised.y != 0 
                    ? viewShape.dataModelShape.modelBase.isFlippedY 
                    : viewShape.dataModelShape.modelBase.isFlippedZ);

        ActionComplete();

        uiActionMade = true;
    }

    /// <summary>
    /// Stores the chosen attachment point and rebuilds the attachment display.
    /// </summary>
    public void SelectAttachmentPoint(Transform attachmentPoint)
    {
        selectedAttachmentPoint = attachmentPoint.gameObject;
        CreateAttachmentDisplay();

        uiActionMade = true;
    }

    /// <summary>
    /// An orthographic size of exactly 4 counts as normal zoom and triggers a zoom in. At any other
    /// size the design is re-centred if the bottom panel is visible. Otherwise the view is reset,
    /// except while the shape editor is enabled.
    /// </summary>
    public void ZoomEvent(bool zoomAtTouchPosition)
    {
        if (ReferenceManagerSplash.Instance.editorShapesCamera.orthographicSize == 4f)
        {
            ZoomIn(zoomAtTouchPosition);
        }
        else
        {
            if (PanelSlider.bottomPanelVisible)
            {
                ReCenterDesignToCamera();
            }
            else
            {
                if (ShapeEditor.IsShapeEditorEnabled)
                {
                    return;
                }
                ZoomCanvasToNormal();
            }
        }
    }

    public void ZoomIn(bool zoomAtTouchPosition = false)
    {
        // Zooms in by one step by passing the negated zoomInStep to OnPinchOccurred.
        OnPinchOccurred(-zoomInStep, 1, zoomAtTouchPosition);
    }

    /// <summary>
    /// Scales the pinch value by 0.15 before handing it to the camera's orbit. Example: val -2
    /// gives DoZoom(-0.3). The importer model camera takes priority, then the capture camera, then
    /// the editor camera. With no design, import or capture nothing zooms, but OnZoom still runs.
    /// </summary>
    public void OnPinchOccurred(float val, float zoomMultiplier, bool zoomAtTouchPosition = false)
    {
        float val2 = val * 0.15f;

        var importer = MeshImporter.Instance;
        var importerModel = importer.CurrentObject != null;
        var capture = ShapeCapture.Instance.rootPanel.activeSelf;
        if (Instance.GetDesign() != null || importerModel || capture)
        {
            var camera = importerModel
                ? importer.modelCamera
                : capture
                    ? ShapeCapture.Instance.CurrentCamera
                    : ReferenceManagerSplash.Instance.editorShapesCamera;
            camera.gameObject.GetComponent<CameraOrbit>().DoZoom(val2);
        }

        OnZoom();
    }

    /// <summary>
    /// Opens the custom colour picker. An active tutorial is paused with its overlays hidden. The
    /// palette is hidden except for Hero and HeroLook, and the matcap panel is shown only for
    /// shaper editors.
    /// </summary>
    public void ShowColourPicker()
    {
        if (PopupTutorials.Instance.ActiveTutorial != null)
        {
            PopupTutorials.Instance.SetOverlaysActive(false);
            PopupTutorials.Instance.PauseTutorial();
        }

        if (shapeCanvas != null)
            AnalyticsManager.Instance.LogEvent(GetFriendlyModuleName(shapeCanvas.designType) + ":OpenColourPicker");

        SetSphereRendererToCurrentColor();
        SetSelectedMatcap();

        DesignManager.Instance.ToggleShieldOnTabButtons(true);
        
            ReferenceManagerStart.Instance.shaperCustomColorPickerPanel.gameObject.SetActive(true);
            if (shapeCanvas != null && shapeCanvas.designType != EnuDesignType.Hero && shapeCanvas.designType != EnuDesignType.HeroLook)
            {
                ReferenceManagerStart.Instance.paletteButtons[0].transform.parent.gameObject
                    .SetActive(false);
            }
            ReferenceManagerStart.Instance.matcapPanel.SetActive(shapeCanvas != null && DesignInfo.IsShaperEditor(shapeCanvas.designType));

        // Hero designs and running tutorials also hide the Hero slot tabs.
        if ((shapeCanvas != null && shapeCanvas.designType == EnuDesignType.Hero) || PopupTutorials.Instance.ActiveTutorial != null)
        {
            HeroEditor.Instance.HideSlotTabs();
        }
    }

    /// <summary>
    /// Loads the preview sphere and the picker's original values from the current colour. For Hero
    /// the colour comes from the selected tab: skin, then hair, then the painting swatch, then the
    /// preset's first sprite. If none applies, origColor keeps its previous value.
    /// </summary>
    void SetSphereRendererToCurrentColor()
    {
        if (shapeCanvas != null && shapeCanvas.designType == EnuDesignType.Hero)
        {

            if (HeroEditor.Instance.GetSelectedTab() == MeshType.HeroBase)
            {
                DesignManager.Instance.origColor = HeroEditor.Instance.selectedSkinColour;
            }
            else if (HeroEditor.Instance.GetSelectedTab() == MeshType.HeroHair || HeroEditor.Instance.GetSelectedTab() == MeshType.HeroFacialHair)
            {
                DesignManager.Instance.origColor = HeroEditor.Instance.selectedHairColour;
            }
            else if (HeroEditor.Instance._painting)
            {
                DesignManager.Instance.origColor = HeroEditor.Instance._selectedColour.transform.GetChild(0).GetComponent<UISprite>().color;
            }
            else if(HeroEditor.Instance.selectedPreset != null && HeroEditor.Instance.selectedPreset.sprites.Length > 0)
            {
                DesignManager.Instance.origColor = HeroEditor.Instance.selectedPreset.sprites[0].color;
            }

            DesignManager.Instance.sphereRenderer.material.color = DesignManager.Instance.origColor;
        }
        else
        {
            DesignManager.Instance.sphereRenderer.material.color = ReferenceManagerStart.Instance.currentColor.GetComponent<Renderer>().material.color;

            // The sphere copies the palette entry's metallic, smoothness and normal strength.
            var palColor = ReferenceManagerStart.Instance.currentColor.GetComponent<PaletteColor>();

            // This is used with the new flat shading type
            DesignManager.Instance.sphereRenderer.material.SetFloat("_Metallic", palColor.metallic);
            DesignManager.Instance.sphereRenderer.material.SetFloat("_Glossiness", palColor.smoothness);
            DesignManager.Instance.sphereRenderer.material.SetFloat("_BumpScale", palColor.normalStrength);
            // Matcap index 0, a missing canvas or a non-shaper editor uses the plain specular
            // shader. Otherwise the matcap variant is used with the texture at that index.
            if (palColor.matcap == 0 || shapeCanvas == null || !DesignInfo.IsShaperEditor(shapeCanvas.designType))
                DesignManager.Instance.sphereRenderer.material.shader = Shader.Find("Hidden/Toony Colors Pro 2/Variants/Mobile Specular");
            else
            {
                DesignManager.Instance.sphereRenderer.material.shader = Shader.Find("Hidden/Toony Colors Pro 2/Variants/Mobile Specular Matcap");
                DesignManager.Instance.sphereRenderer.material.SetTexture("_MatCap", DesignManager.Instance.matcapTextures[palColor.matcap]);
            }

            // The orig values record the starting material so the picker can compare against it or
            // restore it.
            DesignManager.Instance.origColor = ReferenceManagerStart.Instance.currentColor.GetComponent<Renderer>().material.color;

            DesignManager.Instance.origMetallic = palColor.metallic;
            DesignManager.Instance.origSmoothness = palColor.smoothness;
            DesignManager.Instance.origNormal = palColor.normalStrength;
            DesignManager.Instance.origMatcap = palColor.matcap;
        }
    }

    /// <summary>
    /// Marks the matcap button matching the current colour. A button without a UITexture stands for
    /// matcap 0. The others match when their texture equals matcapTextures at the current index.
    /// &amp;&amp; binds tighter than ||, so the two cases are separate alternatives.
    /// </summary>
    void SetSelectedMatcap()
    {
        var origMatcap = ReferenceManagerStart.Instance.currentColor.GetComponent<PaletteColor>().matcap;
        foreach (var btn in DesignManager.Instance.matcapButtons)
        {
            var matcapTexture = btn.GetComponentInChildren<UITexture>();
            btn.ChangeSelection(origMatcap == 0 && matcapTexture == null ||
                                matcapTexture != null && DesignManager.Instance.matcapTextures[origMatcap] == matcapTexture.mainTexture );
        }
    }

    /// <summary>
    /// Returns the editor camera to its default view. An active game, a Voxel design and Hero or
    /// HeroLook designs each get a fixed position, rotation and field of view. The Hero branch does
    /// not update the orbit's default position. Any other case replays the camera's transform tween
    /// and resets the orbit view along it.
    /// </summary>
    public void ZoomCanvasToNormal()
    {
        DarkTonic.MasterAudio.MasterAudio.PlaySoundAndForget("Woosh", 1f, null, 0f, "Woosh3");

        if (GameMaker.Instance.activeGame != null)
        {
            ReferenceManagerSplash.Instance.editorShapesCamera.transform.localPosition = DesignInfo.defaultGameCameraPosition;
            ReferenceManagerSplash.Instance.editorShapesCamera.transform.localEulerAngles = DesignInfo.defaultGameCameraRotation;
            ReferenceManagerSplash.Instance.editorShapesCamera.fieldOfView = DesignInfo.defaultGameCameraFOV;
            ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<CameraOrbit>().UpdateInternalValues();
            ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<CameraOrbit>().UpdateDefaultPosition();
        }
        else if (GetDesign() != null && GetDesign().designType == EnuDesignType.Voxel)
        {
            ReferenceManagerSplash.Instance.editorShapesCamera.transform.localPosition = DesignInfo.defaultBlockerCameraPosition;
            ReferenceManagerSplash.Instance.editorShapesCamera.transform.localEulerAngles = DesignInfo.defaultBlockerCameraRotation;
            ReferenceManagerSplash.Instance.editorShapesCamera.fieldOfView = DesignInfo.defaultBlockerCameraFOV;
            ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<CameraOrbit>().UpdateInternalValues();
            ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<CameraOrbit>().UpdateDefaultPosition();
        }
        else if (GetDesign() != null && (GetDesign().designType == EnuDesignType.Hero || GetDesign().designType == EnuDesignType.HeroLook))
        {
            ReferenceManagerSplash.Instance.editorShapesCamera.transform.localPosition = DesignInfo.defaultHeroCameraPosition;
            ReferenceManagerSplash.Instance.editorShapesCamera.transform.localEulerAngles = DesignInfo.defaultHeroCameraRotation;
            ReferenceManagerSplash.Instance.editorShapesCamera.fieldOfView = DesignInfo.defaultHeroCameraFOV;
            ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<CameraOrbit>().UpdateInternalValues();
        }
        else
        {
            ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<TweenTransform>().ResetToBeginning();
            ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<TweenTransform>().PlayForward();

            ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<CameraOrbit>().ResetView(ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<TweenTransform>());
        }

        OnZoom();
    }

    public void ReCenterDesignToCamera()
    {
        AverageDesignPosition();
    }

    /// <summary>
    /// Points the editor camera at the mean position of the design's shapes, keeping its distance.
    /// An empty design leaves the camera where it is.
    /// </summary>
    void AverageDesignPosition()
    {
        if (shapeCanvas == null || shapeCanvas.shapesDict.Count == 0)
            return;

        // Example: shapes at (0,0,0) and (2,4,0) sum to (2,4,0), so the target is (1,2,0) at the
        // orbit's current distance.
        Vector3 sum = Vector3.zero;
        foreach (KeyValuePair<int, GameObject> kvp in shapeCanvas.shapesDict)
            sum += kvp.Value.transform.position;

        Camera editorCamera = ReferenceManagerSplash.Instance.editorShapesCamera;
        CameraOrbit cameraOrbit = editorCamera.GetComponent<CameraOrbit>();
        cameraOrbit.SetTargetPosition(sum / shapeCanvas.shapesDict.Count, cameraOrbit.distance, editorCamera.GetComponent<TweenTransform>());
    }

    /// <summary>
    /// Refreshes everything that depends on the view after a zoom. Each shape's shared mesh has its
    /// bounds recalculated; destroyed shapes and those without a mesh are skipped. Because the mesh
    /// is shared, the new bounds apply to every object using it.
    /// </summary>
    public void OnZoom()
    {
        foreach (KeyValuePair<int, GameObject> kvp in Instance.shapeCanvas.shapesDict)
        {
            GameObject shape = kvp.Value;
            if (shape)
            {
                MeshFilter mf = shape.GetComponent<MeshFilter>();
                if (mf)
                {
                    Mesh mesh = mf.sharedMesh;
                    if (mesh)
                    {
                        mesh.RecalculateBounds();
                    }
                }
            }
        }

        // With a selection the selection bounds are recalculated. With none in a Voxel design, the
        // brush controls are rebuilt from the stored brush bounds and rotation.
        if (selectedShapes.Count > 0)
        {
            CalculateBounds();
        }
        else if(shapeCanvas != null && shapeCanvas.designType == EnuDesignType.Voxel)
        {
            CreateVoxelManipulationControls(VoxelPersistance.BrushSourceBounds, VoxelPersistance.BrushRotationQuantised, true);
        }

        if (buttonZoomNormal)
        {
            // The normal-zoom button is enabled only away from the default orthographic size of 4.
            buttonZoomNormal.isEnabled = ReferenceManagerSplash.Instance.editorShapesCamera.orthographicSize != 4f;
        }

        if (buttonZoomIn)
        {
            // Zoom in stays enabled while the orthographic size is at least 1/zoomMax. Example:
            // zoomMax 4 keeps it enabled down to a size of 0.25.
            buttonZoomIn.isEnabled = ReferenceManagerSplash.Instance.editorShapesCamera.orthographicSize >= 1f / zoomMax;
        }
    }
}
