/*
 * Draws the on-screen measuring guides for a selection: coloured displacement lines with end ticks
 * and distance labels while a group is moved, and a wireframe box round the selection.
 * DrawMoveLines measures how far the current group king has moved since it was first seen, builds
 * the lines either in world space or in the king's own space, passes every line to DrawLines, and
 * then places, turns and fills the matching labels held by DimensionsManager. The previous
 * positions, the cached king and the last label positions are fields, so each call works from what
 * earlier calls stored. Create3DBoxBorder and DrawBoxBorderEdges turn a Bounds into three discrete
 * lines through the same DrawLines helper. The file also holds the manager's tuning fields, its
 * action enums and the setup entry points for the snapping tool and the special mode UI.
 */
using System;
using System.Collections.Generic;

using UnityEngine;
using Vectrosity;

public partial class ShapeManager : MonoBehaviour
{
    /// <summary>
    /// Draws the lines for dimensions when moving.
    /// </summary>
    private void DrawMoveLines(bool dotted)
    {
        Vector3 padding = Vector3.one;

        // Padding pushes the displacement lines off the selection's faces: none for Shaper
        // designs, half a unit for Voxel designs and paddingMaker3D on every axis for any other
        // design type.
        switch (shapeCanvas.designType)
        {
            case EnuDesignType.Shaper:
                padding = Vector3.zero;
                break;
            case EnuDesignType.Voxel:
                padding = Vector3.one * 0.5f;
                break;
            default:
                padding = Vector3.one * paddingMaker3D;
                break;
        }

        // Without a group king there is nothing to measure, so the method returns before it
        // touches any line or label.
        GameObject groupKing = GetGroupKing(string.Empty);
        bool isNewGroupKing = false;

        if (groupKing == null)
        {
            return;
        }

        // The first time a king is seen, its present local and world positions become the
        // baseline. Every later delta is measured from that baseline, and isNewGroupKing stops
        // this call from placing labels at a zero-length line.
        if (_cachedGroupKing != groupKing)
        {
            isNewGroupKing = true;
            previousLocalPosition = groupKing.transform.localPosition;
            previousWorldPosition = groupKing.transform.position;
            _cachedGroupKing = groupKing;
        }

        Vector3 localPreviousKingPos;
        Vector3 localRotatedDelta;

        float horizontalDelta;
        float verticalDelta;

        Vector3 localOffsetX;
        Vector3 localOffsetY;

        Vector3 deltaXMinDistPosStart;
        Vector3 deltaYMinDistPosStart;

        Vector3 deltaXMinDistPosEnd;
        Vector3 deltaYMinDistPosEnd;

        Vector3 lastDeltaPosX;
        Vector3 lastDeltaPosYTail;

        Vector3 lastDeltaPosY;
        Vector3 lastDeltaPosXTail;

        // World-space branch: the world delta of the king is projected onto the control's right
        // and up axes, and the points are built from the king's world position.
        if (IsGlobalPosition)
        {
            localPreviousKingPos = groupKing.transform.position - previousWorldPosition;

            //we just need the positive direction in our transformed version to check the delta direction later

            horizontalDelta = Vector3.Dot(localPreviousKingPos, selectionControlsRightNormalised);
            verticalDelta = Vector3.Dot(localPreviousKingPos, selectionControlsUpNormalised);

            // Movement of more than 0.1 units along an axis puts the line on the negative side of
            // the bounds. Any smaller or negative movement puts it on the positive side, so the
            // line always runs from the trailing face.
            float directionX = horizontalDelta > 0.1 ? -1f : 1f;
            float directionY = verticalDelta > 0.1 ? -1f : 1f;

            // Vector3.Scale keeps only the extent along the signed axis. Example: extents
            // (10,5,5), padding 0, right (1,0,0) and directionX -1 give (-10,0,0).
            localOffsetX = Vector3.Scale(currentSelectionBounds.extents + padding, directionX * selectionControlsRightNormalised);
            localOffsetY = Vector3.Scale(currentSelectionBounds.extents + padding, directionY * selectionControlsUpNormalised);

            int sign = +1;

            // The sign moves both lines to the opposite forward face while a scale is active or
            // was the last action shown. Otherwise they sit on the face at minus the forward
            // extent.
            if (currentShapeAction == ShapeActionType.Scale || _lastShapeActionForDisplay == ShapeActionType.Scale)
            {
                sign = -1;
            }

            localOffsetX = localOffsetX - sign * Vector3.Scale(currentSelectionBounds.extents, selectionControlsForwardNormalised);
            localOffsetY = localOffsetY - sign * Vector3.Scale(currentSelectionBounds.extents, selectionControlsForwardNormalised);

            // The start is the current trailing face. Inside this branch IsGlobalPosition is true,
            // so the world-position form of each expression is the one used.
            deltaXMinDistPosStart = ((!IsGlobalPosition) ? groupKing.transform.TransformPoint(currentSelectionBounds.center + localOffsetX) : groupKing.transform.position + localOffsetX);
            deltaYMinDistPosStart = ((!IsGlobalPosition) ? groupKing.transform.TransformPoint(currentSelectionBounds.center + localOffsetY) : groupKing.transform.position + localOffsetY);

            deltaXMinDistPosEnd = ((!IsGlobalPosition) ? groupKing.transform.TransformPoint(currentSelectionBounds.center + localOffsetX - horizontalDelta * selectionControlsRightNormalised) : groupKing.transform.position + localOffsetX - horizontalDelta * selectionControlsRightNormalised);
            deltaYMinDistPosEnd = ((!IsGlobalPosition) ? groupKing.transform.TransformPoint(currentSelectionBounds.center + localOffsetY - verticalDelta * selectionControlsUpNormalised) : groupKing.transform.position + localOffsetY - verticalDelta * selectionControlsUpNormalised);

            // The end tick is a 3-unit segment through the end point, laid across the line: ±1.5
            // along up for the X line and ±1.5 along right for the Y line.
            lastDeltaPosX = deltaXMinDistPosEnd + selectionControlsUpNormalised * 1.5f;
            lastDeltaPosXTail = deltaXMinDistPosEnd - selectionControlsUpNormalised * 1.5f;
            lastDeltaPosY = deltaYMinDistPosEnd + selectionControlsRightNormalised * 1.5f;
            lastDeltaPosYTail = deltaYMinDistPosEnd - selectionControlsRightNormalised * 1.5f;
        }
        else
        {
            // Local branch: the delta comes from localPosition against the stored baseline. Every
            // point is built around the bounds centre in the king's space and then mapped to world
            // space.
            localPreviousKingPos = (groupKing.transform.localPosition - previousLocalPosition);
            // The delta is carried through the king's world-to-local matrix before it is
            // projected, so the right and up axes are read in the king's frame.
            localRotatedDelta = groupKing.transform.worldToLocalMatrix.MultiplyVector(localPreviousKingPos);

            horizontalDelta = Vector3.Dot(localRotatedDelta, selectionControlsRightNormalised);
            verticalDelta = Vector3.Dot(localRotatedDelta, selectionControlsUpNormalised);

            float directionX = horizontalDelta > 0.1 ? -1f : 1f;
            float directionY = verticalDelta > 0.1 ? -1f : 1f;

            localOffsetX = Vector3.Scale(currentSelectionBounds.extents + padding, directionX * selectionControlsRightNormalised);
            localOffsetY = Vector3.Scale(currentSelectionBounds.extents + padding, directionY * selectionControlsUpNormalised);

            int sign = +1;

            if (currentShapeAction == ShapeActionType.Scale || _lastShapeActionForDisplay == ShapeActionType.Scale)
            {
                sign = -1;
            }

            localOffsetX = localOffsetX - sign * Vector3.Scale(currentSelectionBounds.extents, selectionControlsForwardNormalised);
            localOffsetY = localOffsetY - sign * Vector3.Scale(currentSelectionBounds.extents, selectionControlsForwardNormalised);

            deltaXMinDistPosStart = ((!IsGlobalPosition) ? groupKing.transform.localToWorldMatrix.MultiplyPoint(currentSelectionBounds.center + localOffsetX) : groupKing.transform.position + localOffsetX);
            deltaYMinDistPosStart = ((!IsGlobalPosition) ? groupKing.transform.localToWorldMatrix.MultiplyPoint(currentSelectionBounds.center + localOffsetY) : groupKing.transform.position + localOffsetY);

            deltaXMinDistPosEnd = ((!IsGlobalPosition) ? groupKing.transform.localToWorldMatrix.MultiplyPoint(currentSelectionBounds.center + localOffsetX - horizontalDelta * selectionControlsRightNormalised) : groupKing.transform.position + localOffsetX - horizontalDelta * selectionControlsRightNormalised);
            deltaYMinDistPosEnd = ((!IsGlobalPosition) ? groupKing.transform.localToWorldMatrix.MultiplyPoint(currentSelectionBounds.center + localOffsetY - verticalDelta * selectionControlsUpNormalised) : groupKing.transform.position + localOffsetY - verticalDelta * selectionControlsUpNormalised);

            // The end ticks are offset in local space before the transform, so they follow the
            // king's rotation and scale.
            lastDeltaPosX = groupKing.transform.localToWorldMatrix.MultiplyPoint(currentSelectionBounds.center + localOffsetX - horizontalDelta * selectionControlsRightNormalised + selectionControlsUpNormalised * 1.5f);
            lastDeltaPosXTail = groupKing.transform.localToWorldMatrix.MultiplyPoint(currentSelectionBounds.center + localOffsetX - horizontalDelta * selectionControlsRightNormalised - selectionControlsUpNormalised * 1.5f);
            lastDeltaPosY = groupKing.transform.localToWorldMatrix.MultiplyPoint(currentSelectionBounds.center + localOffsetY - verticalDelta * selectionControlsUpNormalised + selectionControlsRightNormalised * 1.5f);
            lastDeltaPosYTail = groupKing.transform.localToWorldMatrix.MultiplyPoint(currentSelectionBounds.center + localOffsetY - verticalDelta * selectionControlsUpNormalised - selectionControlsRightNormalised * 1.5f);
        }

        // Each array is one segment (start, end), the layout DrawLines expects for a discrete
        // line.
        Vector3[] linePosVectorsX = { deltaXMinDistPosStart, deltaXMinDistPosEnd };
        Vector3[] linePosVectorsY = { deltaYMinDistPosStart, deltaYMinDistPosEnd };

        // ResetMoveIndicatorLine receives the displacement line and its end-tick line together
        // with the new segment before any drawing happens.
        ResetMoveIndicatorLine(ref _3DlinesPreviousX, ref _3DLineEndX, linePosVectorsX);
        ResetMoveIndicatorLine(ref _3DlinesPreviousY, ref _3DLineEndY, linePosVectorsY);

        // When the forward axis has no z component, the Y displacement line and the X end tick are
        // drawn hidden, while the X line and Y tick stay visible.
        bool hideWireframe = selectionControlsForwardNormalised.z == 0;

        Vector3[] lastLinePosVectorX = { lastDeltaPosX, lastDeltaPosXTail };
        Vector3[] lastLinePosVectorY = { lastDeltaPosY, lastDeltaPosYTail };

        // Stored in fields because the local label placement further down reads _horizontalDelta
        // and _verticalDelta rather than the locals.
        _horizontalDelta = horizontalDelta;
        _verticalDelta = verticalDelta;

        // The shown distance is the drawn segment's length, not the signed delta, so it is never
        // negative.
        float horizontalDistance = (linePosVectorsX[1] - linePosVectorsX[0]).magnitude;
        float verticalDistance = (linePosVectorsY[1] - linePosVectorsY[0]).magnitude;

        // Lengths are in millimetres, as the metric label suffix shows. Multiplying by 0.03937008
        // (1/25.4) gives inches for the imperial label.
        if (DimensionsManager.Instance.UsingImperialSystem)
        {
            horizontalDistance = horizontalDistance * 0.03937008f;
            verticalDistance = verticalDistance * 0.03937008f; ;
        }

        Color horizonalColor = DimensionsManager.Instance.CachedHorizontalColor;
        Color verticalColor = DimensionsManager.Instance.CachedVerticalColor;

        //snap to horizontal or vertical, on one axis
        if (!DimensionsManager.Instance.HasDisplacementUIInit)
        {
            // The displacement UI is set up lazily on the first call that needs it, before its
            // entries are read from InSceneUIDictionary.
            DimensionsManager.Instance.InitDisplacementUI();
        }

        // FreeMove shows both axes. Horizontal and Vertical drags show one axis chosen by the drag
        // direction. Any other move type hides all four lines and both labels.
        switch (DimensionsManager.Instance.CurrentMoveType)
        {
            case DragMoveType.FreeMove:
                DrawLines(ref _3DlinesPreviousX, linePosVectorsX, false, horizonalColor, false, "Horizontal Displacement Line");
                DrawLines(ref _3DlinesPreviousY, linePosVectorsY, hideWireframe, verticalColor, false, "Vertical Displacement Line");

                DrawLines(ref _3DLineEndX, lastLinePosVectorX, hideWireframe, horizonalColor, false, "HorizontalEnd");
                DrawLines(ref _3DLineEndY, lastLinePosVectorY, false, verticalColor, false, "VerticalEnd");

                DimensionsManager.Instance.InSceneUIDictionary[InSceneUIType.DisplacementX].childRoot.SetActive(true);
                DimensionsManager.Instance.InSceneUIDictionary[InSceneUIType.DisplacementY].childRoot.SetActive(true);
                break;
            case DragMoveType.Horizontal:
            case DragMoveType.Vertical:
                // Left or Right draws only the X line and tick, and Up or Down only the Y ones.
                // The other axis is left as it was, not hidden.
                if (DimensionsManager.Instance.DragStepMoveType == MoveDirectionType.Left || DimensionsManager.Instance.DragStepMoveType == MoveDirectionType.Right)
                {
                    DrawLines(ref _3DlinesPreviousX, linePosVectorsX, false, horizonalColor, false, "Horizontal Displacement Line");
                    DrawLines(ref _3DLineEndX, lastLinePosVectorX, hideWireframe, horizonalColor, false, "HorizontalEnd");
                    DimensionsManager.Instance.InSceneUIDictionary[InSceneUIType.DisplacementX].childRoot.SetActive(true);
                }
                else if (DimensionsManager.Instance.DragStepMoveType == MoveDirectionType.Up || DimensionsManager.Instance.DragStepMoveType == MoveDirectionType.Down)
                {
                    DrawLines(ref _3DlinesPreviousY, linePosVectorsY, hideWireframe, verticalColor, false, "Vertical Displacement Line");
                    DrawLines(ref _3DLineEndY, lastLinePosVectorY, false, verticalColor, false, "VerticalEnd");
                    DimensionsManager.Instance.InSceneUIDictionary[InSceneUIType.DisplacementY].childRoot.SetActive(true);
                }
                else
                {
                    // With no step direction, the longer displacement wins and equal non-zero
                    // lengths show both. When both are zero, none of the three tests holds and
                    // nothing is drawn or hidden.
                    if (horizontalDistance == verticalDistance && horizontalDistance != 0f)
                    {
                        DrawLines(ref _3DlinesPreviousX, linePosVectorsX, false, horizonalColor, false, "Horizontal Displacement Line");
                        DrawLines(ref _3DlinesPreviousY, linePosVectorsY, hideWireframe, verticalColor, false, "Vertical Displacement Line");

                        DrawLines(ref _3DLineEndX, lastLinePosVectorX, hideWireframe, horizonalColor, false, "HorizontalEnd");
                        DrawLines(ref _3DLineEndY, lastLinePosVectorY, false, verticalColor, false, "VerticalEnd");

                        DimensionsManager.Instance.InSceneUIDictionary[InSceneUIType.DisplacementX].childRoot.SetActive(true);
                        DimensionsManager.Instance.InSceneUIDictionary[InSceneUIType.DisplacementY].childRoot.SetActive(true);
                    }
                    else if (horizontalDistance > verticalDistance)
                    {
                        DrawLines(ref _3DlinesPreviousX, linePosVectorsX, false, horizonalColor, false, "Horizontal Displacement Line");
                        DrawLines(ref _3DLineEndX, lastLinePosVectorX, hideWireframe, horizonalColor, false, "HorizontalEnd");
                        DimensionsManager.Instance.InSceneUIDictionary[InSceneUIType.DisplacementX].childRoot.SetActive(true);
                    }
                    else if (horizontalDistance < verticalDistance)
                    {
                        DrawLines(ref _3DlinesPreviousY, linePosVectorsY, hideWireframe, verticalColor, false, "Vertical Displacement Line");
                        DrawLines(ref _3DLineEndY, lastLinePosVectorY, false, verticalColor, false, "VerticalEnd");
                        DimensionsManager.Instance.InSceneUIDictionary[InSceneUIType.DisplacementY].childRoot.SetActive(true);
                    }
                }
                break;
            // HideLine skips null entries, so this is safe before any line has been created.
            default:
                DimensionsManager.Instance.InSceneUIDictionary[InSceneUIType.DisplacementX].childRoot.SetActive(false);
                DimensionsManager.Instance.InSceneUIDictionary[InSceneUIType.DisplacementY].childRoot.SetActive(false);
                List<VectorLine> linesToHide = new List<VectorLine>();
                linesToHide.Add(_3DlinesPreviousX);
                linesToHide.Add(_3DlinesPreviousY);
                linesToHide.Add(_3DLineEndX);
                linesToHide.Add(_3DLineEndY);
                HideLine(linesToHide);
                break;
        }

        // A label is only placed when its line exists and is active after the drawing above. A new
        // king instead gets a zero reading, because its baseline was just reset.
        if (_3DlinesPreviousX != null && _3DlinesPreviousX.active && !isNewGroupKing)
        {
            SceneUIBase sceneUIX = DimensionsManager.Instance.InSceneUIDictionary[InSceneUIType.DisplacementX];

            Vector3 deltaX = linePosVectorsX[1] - linePosVectorsX[0];
            float deltaXMagnitude = deltaX.magnitude;


            UIPanel panelX = sceneUIX.GetComponent<UIPanel>();
            // Sizes come from the label panel's world corner span, scaled by currentControlScaler.
            // The label width is 6% of that span and the threshold is 12%, so a line shorter than
            // about two label widths is too short to hold its label.
            float labelWidth = (panelX.worldCorners[0] - panelX.worldCorners[3]).magnitude * 0.06f * currentControlScaler;
            _moveLabelThreshold_X = (panelX.worldCorners[0] - panelX.worldCorners[3]).magnitude * 0.12f * currentControlScaler;


            float objectWidth;
            float objectDepth;

            // Short line: the label moves beside the object instead of over the line.
            if (deltaXMagnitude < _moveLabelThreshold_X)
            {
                // A zero-length line has no direction to read, so the label keeps the last
                // position cached for it.
                if (deltaXMagnitude == 0)
                {
                    sceneUIX.transform.position = _cachedMinDistX;
                }
                else
                {
                    // Bounds.Expand(1f) grows the size by 1, so the half-width and half-depth
                    // below each get 0.5 more clearance.
                    Bounds tempBounds = currentSelectionBounds;
                    tempBounds.Expand(1f);
                    Vector3 objectExtent = Vector3.Scale(tempBounds.size, selectionControlsRightNormalised);
                    objectWidth = objectExtent.magnitude / 2f;
                    objectExtent = Vector3.Scale(tempBounds.size, selectionControlsForwardNormalised);
                    objectDepth = objectExtent.magnitude / 2f;

                    // In local mode the right axis is carried into world space with the king's
                    // transform, so it can be compared with the world-space delta.
                    Vector3 sideToCheck = (!IsGlobalPosition) ? groupKing.transform.TransformVector(selectionControlsRightNormalised) : selectionControlsRightNormalised;

                    // The dot product's sign picks the side of the object the label goes to,
                    // following the direction of the line.
                    if (Vector3.Dot(deltaX, sideToCheck) > 0)
                    {
                        sceneUIX.transform.position = CalculateDistLabelPos(groupKing, selectionControlsUpNormalised, selectionControlsRightNormalised, labelWidth, objectWidth, objectDepth, 1f);
                    }
                    else
                    {
                        sceneUIX.transform.position = CalculateDistLabelPos(groupKing, selectionControlsUpNormalised, selectionControlsRightNormalised, labelWidth, objectWidth, objectDepth, -1f);
                    }
                    _cachedMinDistX = sceneUIX.transform.position;
                }
            }
            else
            {
                // Long line: the label sits 5 units up from the middle of the line. In local mode
                // the middle is rebuilt in king space from half the stored delta.
                sceneUIX.transform.position = (!IsGlobalPosition) ? groupKing.transform.localToWorldMatrix.MultiplyPoint(currentSelectionBounds.center + localOffsetX - _horizontalDelta / 2f * selectionControlsRightNormalised + selectionControlsUpNormalised * 5f) : (linePosVectorsX[1] + linePosVectorsX[0]) / 2f + 5f * selectionControlsUpNormalised;
                _cachedMinDistX = sceneUIX.transform.position;
            }

            // The label faces along the forward axis with up as its up. The base rotation is
            // currentSelectionRotation in world mode and the king's rotation in local mode.
            sceneUIX.transform.rotation = (IsGlobalPosition ? currentSelectionRotation * Quaternion.LookRotation(selectionControlsForwardNormalised, selectionControlsUpNormalised) : groupKing.transform.rotation * Quaternion.LookRotation(selectionControlsForwardNormalised, selectionControlsUpNormalised));
            sceneUIX.transform.localScale = DimensionsManager.Instance.CahcedInitialDimensionScale * currentControlScaler;

            // The text is the converted distance in the format DimensionsManager holds for the
            // unit system, followed by an inch mark or a superscript mm suffix.
            sceneUIX.uiLabel.text = (DimensionsManager.Instance.UsingImperialSystem ? horizontalDistance.ToString(DimensionsManager.Instance.ISDecimalType) : horizontalDistance.ToString(DimensionsManager.Instance.MetricDecimalType)) + (DimensionsManager.Instance.UsingImperialSystem ? " \"" : " [sup]mm");
            sceneUIX.backgroundSprite.color = horizonalColor;
        }
        else if (isNewGroupKing)
        {
            // A new king shows 0 in the current unit format. The label's position and rotation are
            // left unchanged.
            SceneUIBase sceneUIX = DimensionsManager.Instance.InSceneUIDictionary[InSceneUIType.DisplacementX];
            sceneUIX.uiLabel.text = 0.ToString(DimensionsManager.Instance.UsingImperialSystem ? DimensionsManager.Instance.ISDecimalType : DimensionsManager.Instance.MetricDecimalType) + (DimensionsManager.Instance.UsingImperialSystem ? " \"" : " [sup]mm");
            sceneUIX.backgroundSprite.color = horizonalColor;
        }

        // The Y label follows the same steps as the X label, with the roles of up and right
        // swapped.
        if (_3DlinesPreviousY != null && _3DlinesPreviousY.active && !isNewGroupKing)
        {
            SceneUIBase sceneUIY = DimensionsManager.Instance.InSceneUIDictionary[InSceneUIType.DisplacementY];

            Vector3 deltaY = linePosVectorsY[1] - linePosVectorsY[0];
            float deltaYMagnitude = deltaY.magnitude;

            UIPanel panelY = sceneUIY.GetComponent<UIPanel>();
            float labelWidth = (panelY.worldCorners[0] - panelY.worldCorners[3]).magnitude * 0.06f * currentControlScaler;
            _moveLabelThreshold_Y = (panelY.worldCorners[0] - panelY.worldCorners[3]).magnitude * 0.12f * currentControlScaler;

            float objectWidth;
            float objectDepth;

            if (deltaYMagnitude < _moveLabelThreshold_Y)
            {
                if (deltaYMagnitude == 0)
                {
                    sceneUIY.transform.position = _cachedMinDistY;
                }
                else
                {
                    // Unlike the X case, the bounds are not expanded here, so the Y label is
                    // placed against the raw half-sizes.
                    Vector3 objectExtent = Vector3.Scale(currentSelectionBounds.size, selectionControlsUpNormalised);
                    objectWidth = objectExtent.magnitude / 2f;
                    objectExtent = Vector3.Scale(currentSelectionBounds.size, selectionControlsForwardNormalised);
                    objectDepth = objectExtent.magnitude / 2f;

                    Vector3 sideToCheck = (!IsGlobalPosition) ? groupKing.transform.TransformVector(selectionControlsUpNormalised) : selectionControlsUpNormalised;

                    if (Vector3.Dot(deltaY, sideToCheck) > 0)
                    {
                        // For the Y label, right is the 5-unit lift axis and up is the side axis
                        // that flip picks.
                        sceneUIY.transform.position = CalculateDistLabelPos(groupKing, selectionControlsRightNormalised, selectionControlsUpNormalised, labelWidth, objectWidth, objectDepth, 1f);
                    }
                    else
                    {
                        sceneUIY.transform.position = CalculateDistLabelPos(groupKing, selectionControlsRightNormalised, selectionControlsUpNormalised, labelWidth, objectWidth, objectDepth, -1f);
                    }
                    _cachedMinDistY = sceneUIY.transform.position;
                }
            }
            else
            {
                sceneUIY.transform.position = (!IsGlobalPosition) ? groupKing.transform.localToWorldMatrix.MultiplyPoint(currentSelectionBounds.center + localOffsetY - _verticalDelta / 2f * selectionControlsUpNormalised + selectionControlsRightNormalised * 5f) : (linePosVectorsY[1] + linePosVectorsY[0]) / 2f + 5f * selectionControlsRightNormalised;
                _cachedMinDistY = sceneUIY.transform.position;
            }

            // The local form turns the label with the negated right axis as its up, while the
            // world form uses right itself.
            sceneUIY.transform.rotation = IsGlobalPosition ? currentSelectionRotation * Quaternion.LookRotation(selectionControlsForwardNormalised, selectionControlsRightNormalised) : groupKing.transform.rotation * Quaternion.LookRotation(selectionControlsForwardNormalised, -1f * selectionControlsRightNormalised);
            sceneUIY.transform.localScale = DimensionsManager.Instance.CahcedInitialDimensionScale * currentControlScaler;

            sceneUIY.uiLabel.text = (DimensionsManager.Instance.UsingImperialSystem ? verticalDistance.ToString(DimensionsManager.Instance.ISDecimalType) : verticalDistance.ToString(DimensionsManager.Instance.MetricDecimalType)) + (DimensionsManager.Instance.UsingImperialSystem ? " \"" : " [sup]mm");
            sceneUIY.backgroundSprite.color = verticalColor;
        }
        else if (isNewGroupKing)
        {
            SceneUIBase sceneUIY = DimensionsManager.Instance.InSceneUIDictionary[InSceneUIType.DisplacementY];
            sceneUIY.uiLabel.text = 0.ToString(DimensionsManager.Instance.UsingImperialSystem ? DimensionsManager.Instance.ISDecimalType : DimensionsManager.Instance.MetricDecimalType) + (DimensionsManager.Instance.UsingImperialSystem ? " \"" : " [sup]mm");
            sceneUIY.backgroundSprite.color = verticalColor;
        }
    }

    /// <summary>
    /// Places a label beside the selection: 5 units along xOffset, flip times (labelWidth +
    /// objectWidth) along yOffset, and back by objectDepth along forward. Example: labelWidth 3,
    /// objectWidth 10.5 and flip -1 give 13.5 units to the negative side. World mode adds this to
    /// the king's world position. Local mode adds it to the bounds centre and transforms the result
    /// by the king.
    /// </summary>
    private Vector3 CalculateDistLabelPos(GameObject centerObject, Vector3 xOffset, Vector3 yOffset, float labelWidth, float objectWidth, float objectDepth, float flip)
    {
        return IsGlobalPosition ? centerObject.transform.position + 5f * xOffset + flip * (labelWidth + objectWidth) * yOffset - objectDepth * selectionControlsForwardNormalised : centerObject.transform.TransformPoint(currentSelectionBounds.center + 5f * xOffset + flip * (labelWidth + objectWidth) * yOffset - objectDepth * selectionControlsForwardNormalised);
    }

    /// <summary>
    /// Describes one selection control: its UI type, the scene object it belongs to, its point on
    /// the 2D shape and optional menu positions for each design mode.
    /// </summary>
    private struct ControlType
    {
        /// <summary>
        /// Type of control
        /// </summary>
        public ShapeUIType type;

        /// <summary>
        /// will point to the corresponding Shape prefix in the scene
        /// </summary>
        public GameObject parent;

        /// <summary>
        /// the position of the control on the 2d shape
        /// </summary>
        public Vector2 shapePos;

        /// <summary>
        /// the position of the scale, rotation and extrude controls in the menu respectively for shaping mode
        /// </summary>
        public Vector2? menuPosShaper;

        /// <summary>
        /// the position of the scale, rotation and extrude controls in the menu respectively for voxel mode
        /// </summary>
        public Vector2? menuPosVoxel;

        /// <summary>
        /// the position of the scale, rotation and extrude controls in the menu respectively for toy mode
        /// </summary>
        public Vector2? menuPosToy;

        public ControlType(ShapeUIType type, GameObject parent, Vector2? shapePos = null, Vector2? menuPosShaper = null, Vector2? menuPosVoxel = null, Vector2? menuPosToy = null)
        {
            this.type = type;
            this.parent = parent;
            // A missing shape position becomes Vector2.zero, while the menu positions stay
            // nullable so a missing one remains null.
            this.shapePos = (shapePos == null) ? Vector2.zero : shapePos.Value;
            this.menuPosShaper = menuPosShaper;
            this.menuPosVoxel = menuPosVoxel;
            this.menuPosToy = menuPosToy;
        }
    }

    /// <summary>
    /// Coarse kinds of manipulation: none, move, rotate, scale and shear.
    /// </summary>
    public enum ActionType
    {
        None,
        Move,
        Rotate,
        Scale,
        Shear
    }

    /// <summary>
    /// Every action the manager can be in, from shape edits and camera moves to painting and
    /// snapping. DrawMoveLines checks this against Scale to pick the forward face for the move
    /// lines.
    /// </summary>
    public enum ShapeActionType
    {
        None,
        Move,
        Scale,
        Shear,
        Rotate,
        Extrude,
        Raise,
        Rotate3D,
        Rotate3Dx,
        Rotate3Dy,
        Rotate3Dz,
        Rotate3Dfree,
        CameraOrbit,
        CameraPan,
        CameraZoom,
        BendCenter,
        Loading,
        AdjustGear,
        DrawJoiningRod,
        Delete,
        Flip,
        Capture,
        SelectDimension,
        DoNothing,
        Painting,
        Snapping
    }



    /// <summary>
    /// Scaling factor for shapes when placed in scene
    /// </summary>
    public float globalShapeScalingFactor = 1.0f;

    /// <summary>
    /// Scaling factor for Extrusion shapes when placed in scene
    /// </summary>
    public float globalShapeExtrudeAmount = 1.6f;

    public int subdivisionAmountForModifiers = 16;

    /// <summary>
    /// value for min scale
    /// </summary>
    public float minimumShapeScale = 1f;

    /// <summary>
    /// value for max scale
    /// </summary>
    public float maximumShapeScale = 200f;

    /// <summary>
    /// value for max scale hero parts
    /// </summary>
    public float maximumHeroPartScale = 100f;

    /// <summary>
    /// value for the default metallic value of shapes
    /// </summary>
    public float defaultShapeMetallic = 0.165f;

    /// <summary>
    /// value for the default smoothness value of shapes
    /// </summary>
    public float defaultShapeSmoothness = 0.35f;

    /// <summary>
    /// value for the default normal strength value of shapes
    /// </summary>
    public float defaultShapeNormalStrength = 0.75f;

    /// <summary>
    /// Padding between the used shape's width and length and the start and end points of the guide line
    /// </summary>
    public float sizeGuideLinePadding = 4f;

    /// <summary>
    /// Length from the start point to the end point of the guide line
    /// </summary>
    public float sizeGuideLineLength = 10f;

    public float shapeArrowMoveAmount = 1f;

    /// <summary>
    /// Holds the currently/previously selected shapes
    /// </summary>
    public List<GameObject> selectedShapes = new List<GameObject>();

    /// <summary>
    /// Holds the UserDesign ID of the last edited design
    /// </summary>
    public string lastEditedDesignId = "";

    /// <summary>
    /// DrawMoveLines reads these bounds in the group king's local space unless IsGlobalPosition is
    /// set. It uses the centre, extents and size to place lines and labels.
    /// </summary>
    public Bounds currentSelectionBounds = new Bounds(Vector3.zero, Vector3.zero);
    public Bounds currentLocalBounds = new Bounds(Vector3.zero, Vector3.zero);
    public Quaternion currentSelectionRotation = Quaternion.identity;

    public Bounds previousSelectionBounds = new Bounds(Vector3.zero, Vector3.zero);
    public Bounds unSnappedSelectionBounds = new Bounds(Vector3.zero, Vector3.zero);

    public Quaternion previousSelectionRotation = Quaternion.identity;
    /// <summary>
    /// Baseline of the move measurement, written when DrawMoveLines first sees a new group king.
    /// </summary>
    public Vector3 previousLocalPosition = Vector3.zero;
    public Vector3 previousWorldPosition = Vector3.zero;
    public Vector3 previousScale = Vector3.zero;

    private Vector3 bendCenterOffset = new Vector3(0, 11f, 0);

    private List<EnuManipulationMode> _modes = new List<EnuManipulationMode>();

    /// <summary>
    /// Multiplier applied to line widths, label thresholds and label scale, so the guides grow and
    /// shrink together.
    /// </summary>
    public float currentControlScaler = 1f;
    /// <summary>
    /// Colour of the selection box border lines.
    /// </summary>
    public Color linecolor = new Color32(50, 223, 227, 255);

    public Color snapColor = new Color(243f / 255f, 120 / 255f, 32f / 255f);

    /// <summary>
    /// value for the maximum allowed height of a shape
    /// </summary>
    public float maximumShapeHeight = 50f;

    /// <summary>
    /// value for the minimum allowed height of a shape
    /// </summary>
    public float minimumShapeHeight = 1.6f;

    /// <summary>
    /// Array has a copy of all unselected shapes that are moving due to snapping.
    /// </summary>
    [HideInInspector]
    public List<GameObject> unselectedObjectsMoving = new List<GameObject>();

    /// <summary>
    /// camera zoom limit
    /// </summary>
    public float zoomMax = 10f, zoomMin = 0.05f, zoomInStep = 1f;

    /// <summary>
    /// Angle of rotaion on clicking rotate
    /// </summary>
    public float addAngle = 180f;

    /// <summary>
    /// value by whicj selection controls are increased in 3D mode
    /// </summary>
    public float paddingMaker3D = 10f;
    /// <summary>
    /// value by whicj selection controls are increased in 2d mode
    /// </summary>
    public float paddingNormal = 0.1f;

    // The value under which we should stop worrying that our surface is thick
    private float surfaceThicknessThreshold = 0.001f;

    public string shapeToAdd = "";

    private Dictionary<int, string> _initialGroups = new Dictionary<int, string>();

    private List<GameObject> _initialShapes = new List<GameObject>();

    public List<string> groupsAffectedByBoolean = new List<string>();

    /// <summary>
    /// Holds how shopping cart and colour changed UI was before starting the snap tool
    /// </summary>
    private List<CachedUIStatus> _cachedUIStatusList = new List<CachedUIStatus>();

    public SnappingToolController SnappingTool => _snappingToolController;

    public RaycastHit LastRaycastHit => _cachedShapeRaycastHit;

    /// <summary>
    /// False when the tool is missing or destroyed (by Unity's object truth test) or not running,
    /// and true otherwise.
    /// </summary>
    public bool SnappingActive
    {
        get
        {
            if (!SnappingTool || (SnappingTool && !SnappingTool.IsRunning))
            {
                return false;
            }
            else
            {
                return true;
            }
        }
    }

    public float shakeMagnitude = 5f;

    /// <summary>
    /// Creates the snapping tool controller from its Resources prefab on first use, under the
    /// parent of PrecisionToolUIManager. Every call then re-initialises it and starts a snapping
    /// action.
    /// </summary>
    public void InitSnappingTool()
    {
        if (!(bool)_snappingToolController)
        {
            GameObject snapToolObject = Instantiate(Resources.Load($"Prefabs/SnappingToolController") as GameObject, PrecisionToolUIManager.Instance.transform.parent);
            _snappingToolController = snapToolObject.GetComponent<SnappingToolController>();
        }

        _snappingToolController.InitSnappingToolController();
        _snappingToolController.TriggerSnappingAction();
    }

    /// <summary>
    /// Opens a page of the special mode UI, creating the UI from its prefab when no controller
    /// instance exists. Before showing the page it calls the help button handler if help is showing
    /// and the get-started handler if the challenge panel is open. It then hides the tab buttons
    /// and the colour picker when a ReferenceManagerStart exists.
    /// </summary>
    public void InitSpecialModeUI(SpecialModeUIType page)
    {
        if (SpecialModeUIController.Instance == null)
        {
            Instantiate(Resources.Load($"Prefabs/SpecialModeUI") as GameObject, PrecisionToolUIManager.Instance.transform.parent);
        }

        SpecialModeUIController.Instance.InitUI(page);

        if (HelpManager.Instance.helping)
        {
            HelpManager.Instance.OnHelpButtonClicked();
        }

        if (ReferenceManagerStart.Instance && ReferenceManagerStart.Instance.challengePanel.activeSelf)
        {
            ChallengeManager.Instance.GetStartedButtonPressed();
        }

        if (ReferenceManagerStart.Instance)
        {
            ReferenceManagerStart.Instance.tabButtonParent.SetActive(false);
            DesignManager.Instance.HideColourPicker();
        }
    }

    /// <summary>
    /// False when no special mode controller exists, so this never throws before the UI has been
    /// created.
    /// </summary>
    public bool IsSpecialModeOpen(SpecialModeUIType mode)
    {
        return SpecialModeUIController.Instance != null && SpecialModeUIController.Instance.IsModeOpen(mode);
    }

    /// <summary>
    /// With to true, every selected shape in the canvas dictionary is shown as a wireframe with its
    /// normal renderer turned off. With false, all wireframes are removed.
    /// </summary>
    public void SetSelectedShapeMode(bool to)
    {
        if (to)
        {
            foreach (KeyValuePair<int, GameObject> item in Instance.shapeCanvas.shapesDict)
            {
                GameObject shapeInScene = item.Value;

                // Selection is tested with List.Contains, so each shape in the dictionary costs a
                // scan of selectedShapes.
                if (selectedShapes.Contains(shapeInScene))
                {
                    ViewShape viewShape = shapeInScene.GetComponent<ViewShape>();

                    // Shapes merged by a boolean operation are skipped and keep their normal
                    // rendering.
                    if (!viewShape.dataModelShape.modelBase.wasMergedByBoolean)
                    {
                        // The wireframe material shows group membership: an empty groupUID takes
                        // the not-in-group material.
                        Material desiredMaterial = viewShape.dataModelShape.modelBase.groupUID == string.Empty ? wireframeMaterialNotInGroup : wireframeMaterialInGroup;

                        // The wireframe object is created once per view shape. Later calls only
                        // swap its material when it differs and reactivate it.
                        if (!viewShape.wireframeObject)
                        {
                            viewShape.wireframeObject = viewShape.AddWireframeObject(viewShape.transform, viewShape.meshForDisplay, desiredMaterial);
                        }
                        else
                        {
                            if (viewShape.wireframeObject.GetComponent<MeshRenderer>().sharedMaterial != desiredMaterial)
                            {
                                viewShape.wireframeObject.GetComponent<MeshRenderer>().sharedMaterial = desiredMaterial;
                            }

                            viewShape.wireframeObject.SetActive(true);
                        }

                        shapeInScene.GetComponent<Renderer>().enabled = false;
                    }
                }
            }
        }
        else
        {
            RemoveAllWireframes();
        }
    }

    /// <summary>
    /// Draws the box round the selection as three lines, one per axis, each holding the four box
    /// edges that run along that axis. The corners are in the group king's space unless global;
    /// global boxes are turned by rotation about their centre. With show false the lines are only
    /// updated and stay hidden.
    /// </summary>
    void Create3DBoxBorder(Bounds bounds, Quaternion rotation, bool global, bool show)
    {
        GameObject groupKing = GetGroupKing("");
        Vector3[] corners = new Vector3[8];
        for (int i = 0; i < 8; i++)
        {
            // Bit 1 picks the x side, bit 2 the y side and bit 4 the z side of the corner.
            Vector3 offset = Vector3.Scale(bounds.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
            // Corners are in world space either way. Global bounds are rotated about their centre,
            // and local ones go through the king's matrix. Without a king they fall back to the
            // rotated form.
            corners[i] = (global || groupKing == null)
                ? bounds.center + rotation * offset
                : groupKing.transform.localToWorldMatrix.MultiplyPoint(bounds.center + offset);
        }
        DrawBoxBorderEdges(ref _3DlinesX, "Box Border X", corners, 1, show);
        DrawBoxBorderEdges(ref _3DlinesY, "Box Border Y", corners, 2, show);
        DrawBoxBorderEdges(ref _3DlinesZ, "Box Border Z", corners, 4, show);
    }

    // The edges along one axis join each corner without that axis bit to the corner with it.
    void DrawBoxBorderEdges(ref VectorLine lineRef, string lineName, Vector3[] corners, int axisBit, bool show)
    {
        // Eight points make four discrete segments, one per box edge along the axis.
        Vector3[] points = new Vector3[8];
        int n = 0;
        // For axisBit 1 the corners without that bit are 0, 2, 4 and 6, giving the segments 0-1,
        // 2-3, 4-5 and 6-7.
        for (int i = 0; i < 8; i++)
        {
            if ((i & axisBit) != 0)
                continue;
            points[n++] = corners[i];
            points[n++] = corners[i | axisBit];
        }
        DrawLines(ref lineRef, points, false, linecolor, false, lineName);
        lineRef.active = show;
    }

    /// <summary>
    /// Draws a line of separate segments through the points (each pair is one segment) in the
    /// given colour, creating it on first use and refilling it afterwards. A dotted line cuts each
    /// segment into dashes with gaps between; with hideWireframe the line is kept but not shown.
    /// </summary>
    void DrawLines(ref VectorLine lineRef, Vector3[] points, bool hideWireframe, Color color, bool dotted, string lineName)
    {
        // Dotting replaces every segment with 8 dashes, so a line of n segments becomes 8n
        // segments.
        if (dotted)
        {
            const int dashes = 8;
            Vector3[] dashPoints = new Vector3[points.Length / 2 * dashes * 2];
            for (int i = 0; i + 1 < points.Length; i += 2)
                for (int d = 0; d < dashes; d++)
                {
                    // Each dash covers the first half of its eighth of the segment. Example: a
                    // segment from 0 to 8 along x gives dashes 0–0.5, 1–1.5, up to 7–7.5.
                    dashPoints[(i / 2 * dashes + d) * 2] = Vector3.Lerp(points[i], points[i + 1], (float)d / dashes);
                    dashPoints[(i / 2 * dashes + d) * 2 + 1] = Vector3.Lerp(points[i], points[i + 1], (d + 0.5f) / dashes);
                }
            points = dashPoints;
        }
        float lineWidth = sizeGuideLineWidth * currentControlScaler;
        // The existing line is only refilled when its point count matches. A different count
        // destroys it so it is rebuilt at the new size.
        if (lineRef != null && lineRef.points3.Length != points.Length)
        {
            VectorLine.Destroy(ref lineRef);
            lineRef = null;
        }
        if (lineRef == null)
        {
            // LineType.Discrete makes each consecutive pair of points its own segment rather than
            // one joined path.
            lineRef = new VectorLine(lineName, points, selectionLineMaterial, lineWidth, LineType.Discrete);
        }
        else
        {
            // The width is reset on reuse so changes to currentControlScaler take effect on lines
            // that already exist.
            lineRef.lineWidth = lineWidth;
            for (int i = 0; i < points.Length; i++)
            {
                lineRef.points3[i] = points[i];
            }
        }
        // Colour and visibility are set on every call, so a hidden line keeps its points current
        // and can be shown later without rebuilding.
        lineRef.color = color;
        lineRef.active = !hideWireframe;
        lineRef.Draw3D();
    }

    /// <summary>
    /// Deactivates each line in the list, skipping any that has not been created yet.
    /// </summary>
    void HideLine(List<VectorLine> lines)
    {
        foreach (VectorLine line in lines)
        {
            if (line != null)
            {
                line.active = false;
            }
        }
    }

    /// <summary>
    /// Hides the move displacement lines and their end marks.
    /// </summary>
    public void HideAllLines()
    {
        // The box border lines are not included and keep their current visibility.
        HideLine(new List<VectorLine> { _3DlinesPreviousX, _3DlinesPreviousY, _3DLineEndX, _3DLineEndY });
    }
}
