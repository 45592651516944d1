using UnityEngine;
using System.Collections.Generic;
using DataModel;
using System.Linq;
using UnityEngine.Events;

/// <summary>
/// This class provides functionality for viewing, measurement and modification of active shape(s) within the shape canvas.
/// 
/// All are functions are applied to the current active shape(s).
/// </summary>
public partial class ShapeManager : MonoBehaviour {

	/// <summary>
	/// Enlarge the shape by its top edge or right edge...
	/// </summary>
	/// <param name="applyValue">The new size along the dragged axis. If applyValue is -1, the shapes are only rescaled with the current scale.</param>
	/// <param name="dragDirection">will use the square edges to scale the shape.</param>
	public void ScaleShapeByEdge(float applyValue, MoveDirectionType dragDirection) {	
		if( SocialManager.Instance.m_bIsConnectedToInternet && !_usedScale) {
				_usedScale = true;
				SocialManager.Instance.AwardPoints ("used_control_scale");
		}

		ActionBegun ();

        Vector3 scaledBounds = currentSelectionBounds.size;
		
		GameObject topLeftShape = GetGroupKing();// the top left shape is the one which we drag acctually.
        
		if(topLeftShape == null){
			Debug.LogError("Scaling with no object selected.");
			return;
		}

		ViewShape viewShape=topLeftShape.GetComponent<ViewShape>();

        int dragAxis = -1; // The axis which will be scaled.

		// -1 is a sentinel, not a size: with it the drag-axis block is skipped, no axis is chosen
		// and the current bounds are only re-clamped and reapplied. A real target of exactly -1
		// cannot be requested.
		if( applyValue != -1 ) { // if applyValue == -1, we only needs to scale games using current scale.


            // A flipped shape has its local axes mirrored, so each pivot offset is negated per
            // flipped axis to land on the same visual corner.
            Vector3 flipCorrection = new Vector3(
                viewShape.dataModelShape.modelBase.isFlipped ? -1 : 1,
                viewShape.dataModelShape.modelBase.isFlippedY  ? -1 : 1,
                viewShape.dataModelShape.modelBase.isFlippedZ ? -1 : 1);
			
			switch(dragDirection) {
			case MoveDirectionType.Left:
                // The pivot is the edge opposite the dragged one, so the dragged edge moves while
                // the far edge stays put. Dragging Left moves two control-widths right of the
                // top-left corner.
                Vector3 topLeft = Vector3.Scale(Vector3.Scale(currentSelectionBounds.extents, (selectionTopLeftNormalised - 1f * selectionControlsUpNormalised + 2f * selectionControlsRightNormalised)), flipCorrection);
                selectionActionPivot = viewShape.transform.localToWorldMatrix.MultiplyPoint(currentSelectionBounds.center + topLeft);
                break;
			case MoveDirectionType.Right:
                Vector3 topRight = Vector3.Scale(Vector3.Scale(currentSelectionBounds.extents, (selectionTopLeftNormalised - 1f * selectionControlsUpNormalised)), flipCorrection);
                selectionActionPivot = viewShape.transform.localToWorldMatrix.MultiplyPoint(currentSelectionBounds.center + topRight);
                break;
			case MoveDirectionType.Up:
                Vector3 upperLeft = Vector3.Scale(Vector3.Scale(currentSelectionBounds.extents, (selectionTopLeftNormalised - 2f * selectionControlsUpNormalised - 1f * selectionControlsRightNormalised)), flipCorrection);
                 selectionActionPivot = viewShape.transform.localToWorldMatrix.MultiplyPoint(currentSelectionBounds.center + upperLeft);
                break;
			case MoveDirectionType.Down:
                Vector3 bottomLeft = Vector3.Scale(Vector3.Scale(currentSelectionBounds.extents, (selectionTopLeftNormalised - 1f * selectionControlsRightNormalised)), flipCorrection);
                selectionActionPivot = viewShape.transform.localToWorldMatrix.MultiplyPoint(currentSelectionBounds.center + bottomLeft);
                break;
			}

            scaledBounds = currentSelectionBounds.size;
            
            // Gears always take the size along the control's right axis, whatever direction was
            // dragged, since a gear's face is scaled as one dimension.
            if (dragDirection == MoveDirectionType.Left || dragDirection == MoveDirectionType.Right || (viewShape.IsGear)) {
                // The controls may be rotated onto any local axis, so the first non-zero component
                // of the control direction picks which bounds component receives applyValue.
                if (selectionControlsRightNormalised.x != 0f) {
                    scaledBounds.x = applyValue;
                    dragAxis = 0;
                } else if (selectionControlsRightNormalised.y != 0f) {
                    scaledBounds.y = applyValue;
                    dragAxis = 1;
                } else {
                    scaledBounds.z = applyValue;
                    dragAxis = 2;
                }
            }
            else if (dragDirection == MoveDirectionType.Up || dragDirection == MoveDirectionType.Down) {
                if (selectionControlsUpNormalised.y != 0f) {
                    scaledBounds.y = applyValue;
                    dragAxis = 1;
                } else if (selectionControlsUpNormalised.x != 0f) {
                    scaledBounds.x = applyValue;
                    dragAxis = 0;
                } else {
                    scaledBounds.z = applyValue;
                    dragAxis = 2;
                }
            }
        }

        //Keep limitation
        scaledBounds.x = Mathf.Clamp(scaledBounds.x, minimumShapeScale, HeroEditor.Instance.inPartSubedit ? maximumHeroPartScale : maximumShapeScale);
        scaledBounds.y = Mathf.Clamp(scaledBounds.y, minimumShapeScale, HeroEditor.Instance.inPartSubedit ? maximumHeroPartScale : maximumShapeScale);
        scaledBounds.z = Mathf.Clamp(scaledBounds.z, minimumShapeScale, HeroEditor.Instance.inPartSubedit ? maximumHeroPartScale : maximumShapeScale);


		Vector3 scaleMultiplier = Vector3.zero;

		// The multiplier is new size over current size per axis. For example, width 4 dragged to 6
		// gives x = 1.5 while untouched axes stay 1. A zero-size axis in the current bounds would
		// divide by zero here.
		scaleMultiplier = new Vector3(scaledBounds.x / currentSelectionBounds.size.x, scaledBounds.y / currentSelectionBounds.size.y, scaledBounds.z / currentSelectionBounds.size.z); 
		
		if (GetOptionScaleProportional()) {
            // With the -1 path dragAxis stays -1 and falls through to z, unless the shape is a
            // gear, which always uses x.
            float scaleFactor = (dragAxis == 0 || viewShape.IsGear) ? scaleMultiplier.x : (dragAxis == 1) ? scaleMultiplier.y : scaleMultiplier.z;
			scaleMultiplier = Vector3.one * scaleFactor;
			// Proportional scaling pivots on the selection centre instead of the opposite edge, so
			// the shape grows evenly in all directions.
			selectionActionPivot = viewShape.transform.localToWorldMatrix.MultiplyPoint(currentSelectionBounds.center);
		}
		else if(viewShape.IsGear){
			// In non-proportional mode a gear only changes along z, and its x and y stay fixed.
			scaleMultiplier.x = 1;
			scaleMultiplier.y = 1;
		}

        //Scale game
		foreach(GameObject shape in selectedShapes) {
			ViewShape viewShape2=shape.GetComponent<ViewShape>();
			
			//Stop the hair from growing any further once it is large enough during the hair tutorial.
			if (PopupTutorials.Instance.PopupTutorialActive && (PopupTutorials.Instance.ActiveTutorialName == "Grow your hair") && GetOptionScaleProportional()) {
                Vector3 scale = viewShape2.dataModelShape.GetScale(currentTime);
                if (scale.x > 37) {
                    // This overwrites the shared multiplier, so the cap also applies to every
                    // later shape in the loop and to the scale sounds.
                    scaleMultiplier = Vector3.Min(Vector3.one, scaleMultiplier);
                }
			}

            viewShape2.Scale(selectionActionPivot, scaleMultiplier, false, currentTime);
		}

		if(applyValue != -1) {
			if( viewShape.IsGear ) {
				// The result is stored in gearPinholesVisible as returned, and the pinholes are
				// rebuilt only when that value is true.
				viewShape.gearPinholesVisible = viewShape.IsShapeLargeEnoughForPinholes();
				if( viewShape.gearPinholesVisible ) {
					viewShape.GearPinholeRefresh();
				}

			}
		}

		// Bounds are recalculated after all shapes are scaled, because the next drag reads
		// currentSelectionBounds as its starting size.
		CalculateBounds();

		viewShape.RemoveWireframeObject();

		PlayScaleSounds(viewShape,scaleMultiplier);
	}

    /// <summary>
    /// Forces shapes to be even or larger than a minimal size. Used for FBX imports.
    /// </summary>
    public void AssureMinimalShapeSize(List<GameObject> shapes)
    {
        foreach (GameObject shape in shapes) {
            // All shapes use the shared selectionActionPivot as their anchor, and bounds are
            // recalculated once after the loop.
            shape.GetComponent<ViewShape>().AssureMinimalSize(selectionActionPivot, currentTime);
        }
        CalculateBounds();
    }

	/// <summary>
    /// Applies the shear to the current active shape, based upon the input mouse coords.
    /// All shear occurs around the top left of the current active shape.
    /// </summary>
	public void ShearShape(Vector3 currentMousePos, Vector3 previousMousePos) {
		if( SocialManager.Instance.m_bIsConnectedToInternet && !_usedShear) {
			_usedShear = true;
			SocialManager.Instance.AwardPoints ("used_control_shear");
		}

		ActionBegun ();

        GameObject selectedShape = GetGroupKing();
		if(selectedShape==null) {
			Debug.LogWarning("Attempted shear with no shape selected. Should never get here");
			return;
		}

        // Apply the shear to the shape based upon the input mouse coords
        ViewShape viewShape=selectedShape.GetComponent<ViewShape>();

        // Mouse movement is brought into the shape's local space, so the shear follows the shape's
        // own x axis whatever its rotation.
        Vector3 worldDelta = selectedShape.transform.worldToLocalMatrix.MultiplyVector( currentMousePos - previousMousePos );

		Vector2 localDelta = Vector2.zero;

		if( _mode != EnuManipulationMode.RovingControls ) {
			localDelta = new Vector2(worldDelta.x, 0);
		}
		else {
			// The control will be in a different rotation, project the movement onto the controls' local *right*
			localDelta = new Vector2(Vector3.Dot(selectionControlsRightNormalised, worldDelta), 0);
		}
		//Decrease the shear speed
		localDelta *= 0.05f;

		foreach(GameObject shape in selectedShapes) {
			shape.GetComponent<ViewShape>().Shear(selectionActionPivot, localDelta, currentTime);
		}

		
		CalculateBounds();

		viewShape.RemoveWireframeObject();


	}
	
	/// <summary>
    /// Applies Rotation to the current active shape, based upon the input mouse coords.
    /// All rotate occurs around the current selection box defined by the mouse coords and calculated in CalculateBounds
    /// </summary>
	public void RotateShape(Vector3 currentMousePos, Vector3 previousMousePos) {
        // Returns before ActionBegun and the usage award, so an empty selection records nothing.
        if (selectedShapes.Count <= 0) {
            return;
        }

		ActionBegun ();

		if( SocialManager.Instance.m_bIsConnectedToInternet && !_usedRotate) {
				_usedRotate = true;
				SocialManager.Instance.AwardPoints ("used_control_rotate");
		}

        GameObject selectedShape = GetGroupKing();
		if(selectedShape==null) {
			Debug.LogWarning("Attempted rotate with no shape selected. Should never get here!");
			return;
		}

		// This local delta is only adjusted here and is not used for the angle below, which uses
		// world positions.
		Vector3 localDelta = selectedShape.transform.worldToLocalMatrix.MultiplyVector( currentMousePos - previousMousePos );
		// The coordinate system of unity is left-handed and as you look down the z-axis (looking from the camera towards the centre of the world), the x-axis points to the right and the y-axis points to the top.
		// Since we are using the delta in shape space and since x is often flipped the sign of the delta (the current position of the plane 
		// is mapped relative our rotation origin rather than the previous position of the plane), the delta is inverted
		//because of the down shift, and the y axis is downwards and not upwards as expected, the sign is inverted.
		localDelta.y = -localDelta.y;

		// Browse all game and list of center position of rotate .
        Vector3 rotateCentre = GetRotateCentre(selectedShape);

        //Use the position of two mouse to calculate the to Vector from rotate centre to mouse..
		Vector3 mouseRotateCentreToPrevious = previousMousePos-rotateCentre;
		Vector3 mouseRotateCentreToCurrent = currentMousePos-rotateCentre;

        //Caculate the angle between 2 Vector, The direction is always counter clockwise.
		Vector3 rotateForward = GetRotateForward(selectedShape);

        //get THE rotate angle from the 2 vector.
		float deltaAngle = Vector3.Angle(mouseRotateCentreToPrevious, mouseRotateCentreToCurrent);

		// Vector3.Angle is always between 0 and 180. The sign comes from which side of the plane
		// through previous and forward the current point lies on.
		Vector3 cross = Vector3.Cross(mouseRotateCentreToPrevious, rotateForward);
		
		if(Vector3.Dot(mouseRotateCentreToCurrent, cross) < 0) {
			deltaAngle = -deltaAngle;
		}

        //Angle Constraint, We are use a cachedAngle  to contrary the deltaAngle , it makes the rotate around correctly.
        if (!StartAngleLock) {
            //the first time it is executed, the initialization of angle constaint variable.
            StartAngleLock = true;

            Vector3 upperLeft = selectionControlsRightNormalised - selectionControlsUpNormalised;
            // The right-minus-up diagonal against up is 135 degrees for perpendicular unit
            // controls.
            CachedStartRotationAngle = Vector3.Angle(upperLeft, selectionControlsUpNormalised);

            //  Cached Origin Matrix is for calculating the constaint angle in rotation, it has been moved out of Active Shapes
            //Because that will make the start angle always change into zero we move it into the parent of shapes
            if (!cachedOriginMatrix) {
                cachedOriginMatrix = new GameObject("Cached Transform").transform;
                // The cache transform is parented to the product creator, not to the shapes, so
                // later rotations of the selection do not move it.
                cachedOriginMatrix.SetParent(ReferenceManagerEditor.Instance.productCreator.transform);
            }

            cachedOriginMatrix.localPosition = selectedShape.transform.localPosition;
            cachedOriginMatrix.localRotation = selectedShape.transform.localRotation;
            cachedOriginMatrix.localScale = selectedShape.transform.localScale;
        }

		// The running total drives the on-screen arc, while only the per-frame delta is applied to
		// the shapes.
		CachedRotationDelta += deltaAngle;
        
		// Apply the rotate amount to each of the selected shapes
		DrawCircle(selectedShape, CachedRotationDelta);

		RotateShapeByAngle(deltaAngle, rotateForward, selectedShape);
	}

	/// <summary>
	/// Rotate Shapes by angle specified in parameters.
	/// </summary>
	/// <param name="angle"></param>
	/// <param name="rotateForward"></param>
	public void RotateShapeByAngle(float angle, Vector3 rotateForward, GameObject shape = null) {
		if(!shape) {
			shape = GetGroupKing ();
		}

		Vector3 rotateCentre = GetRotateCentre (shape);

		// Apply the rotate amount to each of the selected shapes
		RotateShapeByAngle(angle, rotateForward, rotateCentre, shape);
	}

    /// <summary>
    /// All selected shapes turn about one shared centre, so a group keeps its layout. 2D mode
    /// rotates about z, and roving controls rotate in 3D about rotateForward.
    /// </summary>
    public void RotateShapeByAngle(float angle, Vector3 rotateForward,  Vector3 rotateCentre, GameObject shape = null) {
        if (!shape) {
            shape = GetGroupKing();
        }

        Debug.Log("Rotating about centre point " + rotateCentre);

        foreach (GameObject selectedShape in selectedShapes) {
            ViewShape shapeManager = selectedShape.GetComponent<ViewShape>();
			if(_mode != EnuManipulationMode.RovingControls) {
				shapeManager.Rotate(rotateCentre, angle, currentTime);
			}
			else {
				shapeManager.Rotate3D(rotateCentre, Quaternion.AngleAxis(-angle, rotateForward), currentTime);
			}

			// The sound is triggered once per selected shape, not once per rotation.
			PlayRotateSounds(angle);
		}

        //If shape has a mechanical joint, rotate the connected shape to prevent intersection
        if (shape != null) {
            // This looks up ViewShape on the shape argument, so this block runs only if that
            // shape carries a gear ViewShape.
            ViewShape vShape = shape.GetComponent<ViewShape>();
            if (vShape && vShape.IsGear) {
                foreach (ViewShape connectedShape in vShape.connectedShapes) {
                    if (vShape.IsGear && connectedShape.IsGear) {
                        if (!vShape._gearGen.gear.isTouching(connectedShape._gearGen.gear)) {

                            Bounds bounds = vShape.meshForCollision.bounds;
                            // Connected gears turn about the top-face centre of this gear's
                            // collision mesh, mapped through the connected shape's transform.
                            Vector3 rotationCentreInOtherShape = connectedShape.transform.localToWorldMatrix.MultiplyPoint(bounds.center + new Vector3(0, 0, bounds.extents.z));

                            connectedShape.Rotate(rotationCentreInOtherShape, angle, currentTime);
                        }
                    }
                }
            }
        }

       	CalculateBounds();
    }

	public void RotateShapeByEuler(Vector3 rotateEulers, GameObject shape) {

		Vector3 rotateCentre = GetRotateCentre (shape); 
		foreach(GameObject selectedShape in selectedShapes) {
			selectedShape.GetComponent<ViewShape>().Rotate3DEuler(rotateCentre, rotateEulers, currentTime);
		}

		//If shape has a mechanical joint, rotate the connected shape to prevent intersection
		if( shape != null ) {
			ViewShape vShape = shape.GetComponent<ViewShape>();
			if(vShape && vShape.IsGear) {
				foreach(ViewShape connectedShape in vShape.connectedShapes) {
					if(vShape.IsGear && connectedShape.IsGear ) {
						if(!vShape._gearGen.gear.isTouching(connectedShape._gearGen.gear)) {
							
							Bounds bounds = vShape.meshForCollision.bounds;
							Vector3 rotationCentreInOtherShape = connectedShape.transform.localToWorldMatrix.MultiplyPoint( bounds.center + new Vector3(0, 0, bounds.extents.z) );

							connectedShape.Rotate3DEuler(rotationCentreInOtherShape, rotateEulers, currentTime);
						}
					}
				}
			}
			
		}
		
		CalculateBounds();
	}

    /// <summary>
    /// Get the centre of rotation for a shape based on shapeCanvas mode.
    /// </summary>
    /// <param name="shape"></param>
    /// <returns></returns>
    Vector3 GetRotateCentre(GameObject shape) {
        Vector3 rotateCentre = Vector3.zero;

		if( _mode != EnuManipulationMode.RovingControls ) {
			// The centre point is lifted to the top face (+z extent) of the selection bounds,
			// matching the extrude pivot.
			rotateCentre = shape.transform.localToWorldMatrix.MultiplyPoint( currentSelectionBounds.center + new Vector3(0, 0, currentSelectionBounds.extents.z) );
		}
		else {
			Vector3 topLeftInShape = Vector3.Scale(currentSelectionBounds.extents,  selectionTopLeftNormalised - selectionControlsUpNormalised + selectionControlsRightNormalised);
			rotateCentre = shape.transform.localToWorldMatrix.MultiplyPoint(currentSelectionBounds.center + topLeftInShape);
		}

        return rotateCentre;
    }

    /// <summary>
    /// Get the Rotation forward by shapeCancvas mode
    /// </summary>
    /// <param name="shape"></param>
    /// <returns></returns>
	Vector3 GetRotateForward(GameObject shape) {
        Vector3 rotateForward = Vector3.zero;

		if( _mode != EnuManipulationMode.RovingControls ) {
			rotateForward = shape.transform.forward;
		}
		else {
			// In roving mode the axis comes from the controls' own orientation, rotated by the
			// current selection rotation.
			rotateForward = currentSelectionRotation * selectionControlsForwardNormalised;
		}

        return rotateForward;
    }
	
	/// <summary>
    /// Applies Extrusion to the current active shape, based upon the input mouse coords.  Will increase the Z component of the active shape.
    /// 
    /// If the forcedZDimension is not -1, then the shape will be forced to that size.
    /// </summary>
	public void ExtrudeShape(Vector3 currentMousePos, Vector3 previousMousePos, float forcedZDimension = -1, GameObject joinedShape = null) {

		if( SocialManager.Instance.m_bIsConnectedToInternet && !_usedExtrude) {
				_usedExtrude = true;
				SocialManager.Instance.AwardPoints ("used_control_extrude");
		}

		ActionBegun ();

		GameObject selectedShape = joinedShape==null ? GetGroupKing() : joinedShape;
		if(selectedShape==null) {
			Debug.LogWarning("Attempted extrude with no shape selected. We should never get here!");
			return;
		}
		
        ViewShape viewShape = selectedShape.GetComponent<ViewShape>();

        Vector3 worldDelta = selectedShape.transform.worldToLocalMatrix.MultiplyVector( currentMousePos - previousMousePos ); //local transform
		// only extrude in metric .Z , ignore metric .X, .Y
		worldDelta.x = 0;
		worldDelta.y = 0;

        // A joined shape is resolved only on the outer call. Recursive calls pass joinedShape,
        // which yields null here and stops further recursion.
        ViewShape joinedViewShape = (joinedShape != null) ? null : viewShape.GetJoinedShape();
		ConnectingRod connectingRod = (joinedViewShape != null) ? GearsManager.Instance.GetShapesConnectingRod(viewShape, joinedViewShape, ConnectingRod.ConnectionType.hingedRod) : null ;

		//Hide gear pinholes during extrude for performance
		if(viewShape.GetMeshInfo().meshType == MeshType.gear){
			viewShape.gearPinholesVisible = false;
			viewShape.gearMeshUpdated = true;
		}

		if( joinedViewShape != null ) {
			if(joinedViewShape.IsGear ) {
				joinedViewShape._gearGen.gear.GetComponent<ViewShape>().gearPinholesVisible = false; //Hide gear pinholes during extrude for performance
				joinedViewShape._gearGen.gear.GetComponent<ViewShape>().gearMeshUpdated = true;
			}


			if( connectingRod != null ) {
				connectingRod.RemoveAllConfigJoints();
				connectingRod.RefreshHeight();
			}
		}

		// Both paths produce a ratio to the current depth. For example, depth 2 with a forced 3
		// gives 1.5, and a drag of -0.5 gives 2.5/2 = 1.25. A depth of 0 would divide by zero.
		float lastZ = currentSelectionBounds.size.z;
        float scaleZ = 0;

        if (forcedZDimension != -1) {
            float scaleFactor = forcedZDimension / lastZ;
            scaleZ = scaleFactor;
        }
        else {
            float newZ = lastZ - worldDelta.z;
            float ratio = newZ/lastZ;
            scaleZ = ratio;
        }

		float minimumHeight = (shapeCanvas.designType == EnuDesignType.Gears) ? GearsManager.Instance.minimumGearThickness : minimumShapeHeight;
		float maximumHeight = (shapeCanvas.designType == EnuDesignType.Gears) ? GearsManager.Instance.maximumGearThickness : maximumShapeHeight;

		// The minimum is checked first and the maximum last, so if the limits ever crossed, the
		// maximum would win.
		if( lastZ * scaleZ < minimumHeight) {
			scaleZ = minimumHeight / lastZ;
		}
		

        if (lastZ * scaleZ > maximumHeight) {
            scaleZ = maximumHeight / lastZ;
		}


		//Should scale about the centre of the top edge of the shape. So we determine the point and heace the translation due to this scale about this point, and translate it back by the same amount..
		Vector3 centreOfTopEdge = viewShape.transform.localToWorldMatrix.MultiplyPoint(currentSelectionBounds.center + new Vector3(0, 0, currentSelectionBounds.extents.z));


		foreach(GameObject shape in selectedShapes) {

            // The recursive call for a joined shape extrudes that shape, else each selected shape.
            ViewShape viewShape2 = joinedShape != null ? viewShape : shape.GetComponent<ViewShape>();

			if( MeshManager.Instance.GetMeshData(viewShape2.dataModelShape.modelBase.meshUID).meshType == MeshType.gear ) {

                if (forcedZDimension != -1) {
                    // For forced sizes on gears, the delta becomes current thickness minus target,
                    // so Extrude moves the thickness toward the target.
                    worldDelta.z = viewShape2._gearGen.thickness - forcedZDimension;
                }

				// Extrude returns the delta it actually applied, which may be smaller after
				// clamping. It is zero when nothing changed, which stops the joined recursion.
				worldDelta.z = viewShape2.Extrude(worldDelta.z, currentTime);

                // Half the applied delta shifts the gear so it grows symmetrically instead of only
                // from one face.
                viewShape2.Move( viewShape2.transform.localToWorldMatrix.MultiplyVector( 0.5f * worldDelta), currentTime, true, true);

				if(joinedViewShape != null) {
					if(worldDelta.z != 0 ) {
                         ExtrudeShape(currentMousePos, previousMousePos, forcedZDimension, joinedViewShape.gameObject);
					}
				}

				if( connectingRod ) {
                    connectingRod.RefreshPins();
                }

                if (forcedZDimension != -1 && viewShape.IsGear) {
                    currentShapeAction = ShapeActionType.Extrude;
                    // A forced gear size completes the extrude action immediately, without
                    // resetting the pivot, as it is not part of an ongoing drag.
                    ActionComplete(fromLoad: false);
                }
			}
			else {
                viewShape2.Scale(centreOfTopEdge, new Vector3(1, 1, scaleZ), bLocalScale: false, currentTime);

                if (forcedZDimension != -1 && viewShape.IsGear == false) {
                    viewShape.meshForCollision = viewShape.meshForDisplay;
                }
                if (joinedViewShape != null) {
                    ExtrudeShape(currentMousePos, previousMousePos, forcedZDimension, joinedViewShape.gameObject);
                }

				if( connectingRod ) {
                    connectingRod.RefreshPins();
                }
			}


 
        }


		CalculateBounds();
	}
	
	/// <summary>
    /// Applies Raise to the current active shape, based upon the input mouse coords. Will increase the Z position of the active shape.
    /// </summary>
	public void RaiseShape(Vector3 currentMousePos, Vector3 previousMousePos) {
		if ( GetDesign().designType == EnuDesignType.Gears ) {
			return;
		}

		ActionBegun ();

		if( SocialManager.Instance.m_bIsConnectedToInternet && !_usedRaise) {
				_usedRaise = true;
				SocialManager.Instance.AwardPoints ("used_control_raise");
		}

        GameObject topLeftShape = GetGroupKing();
        if (topLeftShape == null)
		{
			Debug.LogWarning("Attempted RaiseShape with nothing selected. Should never get here!");
			return;
		}

		// Get the mouse delta
		Vector3 localSpaceDelta = topLeftShape.transform.worldToLocalMatrix.MultiplyVector(currentMousePos - previousMousePos);
		localSpaceDelta.x = 0;
		localSpaceDelta.y = 0;
		Vector3 worldSpaceDelta = topLeftShape.transform.localToWorldMatrix.MultiplyVector(localSpaceDelta);
        // Apply the raise amount to each of the selected shapes
        foreach (GameObject shape in selectedShapes)
		{
			// Without force, only the selected shapes move and not the whole model.
			shape.GetComponent<ViewShape>().Move( worldSpaceDelta, currentTime, false, moveChildren: true); //Call move without force to avoid moving the whole model in a stop
		}

		CalculateBounds();
	}
	

	
	/// <summary>
	/// Drops the selected shapes onto the shapes beneath them, or back onto the base plane.
	/// </summary>
	public void ResetRaise(bool stackOnShapes = true) {
		if ( GetDesign().designType == EnuDesignType.Gears ) {
			return;
		}

		if(selectedShapes.Count == 0 || selectedShapes[0] == null) {
            Debug.LogWarning("ResetRaise attempted with nothing selected. Should never get here");
            return;
        }

		GameObject shape = selectedShapes[0];

        Bounds meshBounds = shape.GetComponent<ViewShape>().meshForDisplay.bounds;
		Vector3 rotateCentre = shape.transform.localToWorldMatrix.MultiplyPoint(meshBounds.center + new Vector3(0, 0, meshBounds.extents.z));

        // Temporarily disable the shapes raycast to supress false positives for raycast interactions
        shape.layer = LayerMask.NameToLayer("Ignore Raycast");

        bool collided = false;
		Vector3 collisionPoint = Vector3.zero;


        if (stackOnShapes) //if raise shape on top of shapes
		{

			// Use a raycast to find the point to raise to
            int sceneFloorLayerMask = 1 << LayerMask.NameToLayer("Shapes");
			// The ray starts 100 units behind the shape's top-face centre and points along its
			// forward axis, so it starts outside anything directly below.
			Ray ray = new Ray(rotateCentre - 100*shape.transform.forward, shape.transform.forward);
			RaycastHit hit;

			if(Physics.Raycast(ray, out hit, Mathf.Infinity, sceneFloorLayerMask))
			{
				collided = true;

				// Skip over shapes that are attached, or children of, shape
				while(collided && (hit.collider.gameObject == shape || shapeCanvas.ShapeHasParent(hit.collider.gameObject, shape)))
				{
					ray.origin = hit.point + surfaceThicknessThreshold * shape.transform.forward;
					// Add the width portion to avoid hitting it again
					collided = Physics.Raycast( ray, out hit, Mathf.Infinity, sceneFloorLayerMask );
				}

				// If the skip loop ends with no hit, collided is false, so this stale point is
				// never used.
				collisionPoint = hit.point;
			}
		}
		else {
			collided = true;
			// Without stacking, the shape drops to world z = 0 directly beneath its top-face
			// centre.
			collisionPoint = new Vector3(rotateCentre.x, rotateCentre.y, 0);
		}

		// Reset all the raises
        if (collided){
            foreach (GameObject selectedShape in selectedShapes)
			{
				// Moves by the difference between the hit point and the top-face centre, so the
				// top face lands on the surface found.
				selectedShape.GetComponent<ViewShape>().Move( collisionPoint-rotateCentre, currentTime, true, moveChildren: true); //Call move with force to actually move the whole model into place
			}
		}

        //restore layer
        shape.layer = LayerMask.NameToLayer("Shapes");

		CalculateBounds();

        anyActionMade = true;
	}

    /// <summary>
    /// Rotates shape during 3D design mode.
    /// </summary>
    /// <param name="currentMousePos"></param>
    /// <param name="previousMousePos"></param>
    public void RotateShape3D(Vector3 currentMousePos, Vector3 previousMousePos, Vector3 allowedAxes, bool useCameraAxis = false)
    {
		//Detect if an imported mesh is being previewed
		bool previewingMesh = MeshImporter.Instance.panel.activeSelf && MeshImporter.Instance.CurrentObject != null;
		bool rotateModel = !previewingMesh && shapeCanvas.designType == EnuDesignType.Avatar;
		GameObject shape = previewingMesh ? MeshImporter.Instance.CurrentObject : rotateModel ? Controller.Instance.characterPoser.CurrentBone : GetGroupKing();
		
		if(shape==null) {
			Debug.LogWarning("Null shape in RotateShape3D");
			return;
		}

		// When posing an avatar, viewShape is null and is dereferenced only on the previewingMesh
		// path, which excludes rotateModel.
		ViewShape viewShape = rotateModel ? null : shape.GetComponent<ViewShape>();

		Vector3 shapePosition = shape.transform.position;
		Vector3 rotateAxis;

		Vector3 rotateCentre = (previewingMesh || !rotateModel) ? shape.transform.localToWorldMatrix.MultiplyPoint(previewingMesh ? viewShape.meshForDisplay.bounds.center : currentSelectionBounds.center) : shape.transform.position;
		
		Quaternion incrementalRotation = Quaternion.identity;

		float deltaAngle = 0;

		if(currentShapeAction == ShapeActionType.Rotate3Dfree) {
			//Rotate about an axis that is normal to both the camera direction and the mouse movement.
			Vector3 cameraVector = ReferenceManagerSplash.Instance.editorShapesCamera.transform.position - shapePosition;
			Vector3 mouseDirection = currentMousePos - previousMousePos;
			Vector3 pivotAxis = Vector3.Cross(cameraVector, mouseDirection);

			//Apply the speed reduction the closer the shape is to camera
			deltaAngle = freeRotateSpeedCurveByScalar.Evaluate(currentControlScaler) * mouseDirection.magnitude;

			rotateAxis = pivotAxis;
		}
        else {

			// A request for more than one axis is reduced to a single axis, depending on whether
			// the camera looks more along the shape's right or its up.
			if (allowedAxes.sqrMagnitude > 1) {
				float rightCameraDot = Vector3.Dot(ReferenceManagerSplash.Instance.editorShapesCamera.transform.forward, shape.transform.right);
				float upCameraDot = Vector3.Dot(ReferenceManagerSplash.Instance.editorShapesCamera.transform.forward, shape.transform.up);

				if (Mathf.Abs(rightCameraDot) > Mathf.Abs(upCameraDot)) {
					allowedAxes = Vector3.right;
				}
				else {
					allowedAxes = Vector3.forward;
				}
			}

			if (allowedAxes.x == 1) {
				rotateAxis = shape.transform.right;
			}
			else if (allowedAxes.y == 1) {
				rotateAxis = shape.transform.up;
			}
			else  {
				rotateAxis = shape.transform.forward;
			}

			

            // The names are swapped relative to their contents. The sign test below uses them
            // consistently with that swap.
            Vector3 prevMouseToRotateCentre = currentMousePos - rotateCentre;
            Vector3 currMouseToRotateCentre = previousMousePos - rotateCentre;

			deltaAngle = Vector3.Angle(prevMouseToRotateCentre, currMouseToRotateCentre);
            Vector3 cross = Vector3.Cross(currMouseToRotateCentre, -rotateAxis);
            
            if (Vector3.Dot(prevMouseToRotateCentre, cross) < 0){
                deltaAngle = -deltaAngle;
            }


			Vector3 dirToCamera = rotateCentre - (previewingMesh ? MeshImporter.Instance.modelCamera.transform.position : ReferenceManagerSplash.Instance.editorShapesCamera.transform.position);
			dirToCamera.Normalize();
			// Try to make the rotation more natural when orthonogal with camera
			if(Mathf.Abs(Vector3.Dot(rotateAxis, dirToCamera)) < 0.9f) {
				Vector3 cameraUpFacingRotationPlane = Vector3.Cross(rotateAxis, dirToCamera);

				//How far did we drag in the orthogonal vector cameraUpFacingRotationPlane?
				float camProjectedMag = Vector3.Dot(cameraUpFacingRotationPlane, currentMousePos-previousMousePos);

				//We subtract from the cam mag incase the rotation plane is facing away from camera and rotation goes against the controller
				//Then normalize by an arbritary screen space length
				float projectionScreenNormalization = 60;
				deltaAngle = (-180*camProjectedMag)/projectionScreenNormalization;

				Debug.DrawRay(rotateCentre, 10*rotateAxis, Color.blue, 2);
				Debug.DrawRay(rotateCentre, 10*cameraUpFacingRotationPlane, Color.cyan, 2);
				Debug.DrawLine(previousMousePos, currentMousePos, Color.green, 2);
				Debug.DrawRay(rotateCentre, cross, Color.black, 2); 
			}		

			if(MeshImporter.Instance.AcceptingRotation) {
				MeshImporter.Instance.currentRotationDrag += deltaAngle;

				// The importer accumulates the drag and emits whole snap increments. Once a new
				// increment is reached, the accumulator is cleared.
				int newAngleSnap = (int) Mathf.Round(MeshImporter.Instance.currentRotationDrag/MeshImporter.Instance.rotationSnapIncrement)*MeshImporter.Instance.rotationSnapIncrement;
				if(newAngleSnap != MeshImporter.Instance.previousAngleIncrement) {
					MeshImporter.Instance.previousAngleIncrement = newAngleSnap;
					MeshImporter.Instance.currentRotationDrag = 0;
				}

				deltaAngle = newAngleSnap;

				if(deltaAngle != 0 ) {
					 MeshImporter.Instance.ShowSnapRotation(allowedAxes, (int) -deltaAngle);
				}

			}
		}
		
        //Snap the rotation to the step unit of the precise rotation tool
        var rotationController = PrecisionToolUIManager.Instance.precisionSideUIDict[PrecisionUIType.Rotation] as PreciseRotationUI;
        // The drag total is cut into whole RotationStepUnit steps, and rotation is applied only
        // when a step boundary is crossed. For example, with 15 degree steps, going from 14 to 16
        // applies 15. The int cast truncates toward zero, so steps are symmetric about zero.
        float newAccumulation = DimensionsManager.Instance.StepRotateDragAccumulator + deltaAngle;
        float NewStepCount = (int)(newAccumulation / rotationController.RotationStepUnit);
        float currentStepCount = (int)(DimensionsManager.Instance.StepRotateDragAccumulator / rotationController.RotationStepUnit);
        if (NewStepCount != currentStepCount)
        {
            deltaAngle = (NewStepCount - currentStepCount) * rotationController.RotationStepUnit;
        }
        else
        {
            deltaAngle = 0.0f;
        }
        incrementalRotation = Quaternion.AngleAxis(deltaAngle, rotateAxis);
        CachedRotationDelta += deltaAngle;
        DimensionsManager.Instance.StepRotateDragAccumulator = newAccumulation;


		// Apply the rotate amount to shape
		if(rotateModel){
			// Rotate the Avatar instead
			GameObject bone = Controller.Instance.characterPoser.CurrentBone;
			bone.transform.rotation = incrementalRotation * bone.transform.rotation;
			Controller.Instance.characterPoser.isPosed = true;
			Controller.Instance.characterPoser.needsBoneRotationUpdate = true;

			// Posing points are awarded at most once every three minutes.
			if(SocialManager.Instance.m_bIsConnectedToInternet && System.DateTime.Now > Controller.Instance.characterPoser.lastHasPosedDailyCheck.AddMinutes(3)) {
				Controller.Instance.characterPoser.lastHasPosedDailyCheck = System.DateTime.Now;
				SocialManager.Instance.AwardPoints("pose_character");
			}
		}
		else {
			if(previewingMesh) {
				viewShape.Rotate3D(rotateCentre, incrementalRotation, currentTime);
			}
			else {
				foreach(GameObject selectedShape in selectedShapes) {
					selectedShape.GetComponent<ViewShape>().Rotate3D(rotateCentre, incrementalRotation, currentTime);
				}
			}
			
			// This flag is cleared unconditionally, so the bounds and anyActionMade updates below
			// always run on this path, even after a preview rotation.
			previewingMesh = false; // allows the rotation value in the precision widget to change after importing a mesh
			if (!previewingMesh)
				CalculateBounds();
		}

		if (!previewingMesh)
			anyActionMade = true;

		PlayRotateSounds(deltaAngle);
    }

	public void RotateShape3D(Vector3 eulerAngles) {

		GameObject shape = GetGroupKing();
		
		if(shape==null) {
			Debug.LogWarning("Null shape in RotateShape3D");
			return;
		}

		Vector3 rotateCentre = shape.transform.localToWorldMatrix.MultiplyPoint(currentSelectionBounds.center);
		

		Quaternion newRotation = Quaternion.Euler(eulerAngles);
		Quaternion currentRotation = shape.transform.rotation;
		// This gives the world rotation delta that takes the current rotation to the target,
		// applied about the selection centre.
		Quaternion incrementalRotation = newRotation * Quaternion.Inverse(currentRotation);

		// Undo is recorded only when the rotation actually changes, so no-op calls leave no undo
		// entry.
		if(currentRotation != newRotation) {

			AddSelectedAndChildrenToUndo(UndoRedoType.shapeAdjust, PrecisionType.rotate3DChange);

			foreach(GameObject selectedShape in selectedShapes) {
				selectedShape.GetComponent<ViewShape>().Rotate3D(rotateCentre, incrementalRotation, currentTime);
			}
		}

		CalculateBounds();
		anyActionMade = true;
	}

    public void Reset3DRotation(GameObject shape)
    {
        if(shape == null)
        {
            Debug.LogWarning("Null shape to Reset3DRotation");
            return;
        }

        ViewShape viewShape = shape.GetComponent<ViewShape>();


        Bounds meshBounds = viewShape.meshForCollision.bounds;
        Vector3 rotateCentreWorld = shape.transform.position;
        Vector3 rotateCentreLocal = shape.transform.localToWorldMatrix.MultiplyPoint(meshBounds.center);


        // The snap rotation is cleared but the model's z rotation is kept, so only tilt out of the
        // plane is removed.
        viewShape.dataModelShape.SetSnapRotation(Quaternion.identity, currentTime);
        Quaternion worldRot = viewShape.transform.rotation;
        float zRot = viewShape.dataModelShape.GetRotation(currentTime);
        viewShape.transform.localRotation = Quaternion.AngleAxis(zRot, -Vector3.forward);
        // The change in world rotation is passed to the child shapes so they follow the parent.
        Quaternion incrementalRotation = viewShape.transform.rotation * Quaternion.Inverse(worldRot);

        viewShape.RotateAllChildShapes(viewShape.transform.position, incrementalRotation, currentTime);

        //Move the shape so the object doesn't jump
        Vector3 oldShapePosWorld = (rotateCentreLocal - rotateCentreWorld);

        Vector3 rotatedLocalDeltaCentre = incrementalRotation * (oldShapePosWorld);
        Vector3 moveVec = oldShapePosWorld - rotatedLocalDeltaCentre;
        viewShape.Move(moveVec, currentTime, true, true);

        CalculateBounds();
        anyActionMade = true;
    }
}
