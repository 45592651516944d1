/*
 * Drives an orbit camera whose pose is kept as two angles (x turns about Z, y tilts out of the XY
 * plane), a distance and a pan offset from the target. Input and preset methods change these
 * values and call UpdateExternalValues, which turns them into a camera pose, or into the end pose
 * of a running TweenTransform. UpdateInternalValues reads the values back after tweens, lerps or
 * the self-rotation have moved the transform directly. Update eases the field of view, pulls
 * distance and pan back into range, and starts the delayed self-rotation, which spins the camera
 * under a temporary pivot with DOTween.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DarkTonic.MasterAudio;
using DG.Tweening;
using UnityEngine;
using UnityEngine.Events;
using UnityStandardAssets.ImageEffects;

public class CameraOrbit : MonoBehaviour
{
	public Camera _camera;
	public Transform target;
	/// <summary>
	/// Passed to ShapeManager and terrain OnCameraMove together with each new camera position.
	/// </summary>
	public bool doWireframeWhenInsideShapes;

	/// <summary>
	/// Set by ActivateConstantRotation; the spin itself begins only once Time.time passes
	/// constantRotationStartTime and constantRotationStarted becomes true.
	/// </summary>
	public bool constantRotationActive = false;
	bool constantRotationStarted = false;
	float constantRotationStartTime;
	/// <summary>
	/// Period in seconds of one full turn once the spin has sped up; SpeedUpRotation starts from
	/// the 1000 held in constantRotationCurrentDuration and closes half the gap each step.
	/// </summary>
	public float constantRotationDuration = 44.0f;
	public bool constantRotationAutoStart = true;
	float constantRotationCurrentDuration = 1000f;
	/// <summary>
	/// Pivot placed at the orbit centre; the camera is its child while spinning, and it is
	/// destroyed when the spin stops.
	/// </summary>
	GameObject constantRotationParent = null;
	Quaternion constantRotationInitialRotation;
	Vector3 constantRotationInitialPosition;
	/// <summary>
	/// Parent captured in Start and given back to the camera by StopConstantRotation.
	/// </summary>
	Transform initialParent = null;
	Coroutine constantRotationCoroutine = null;

	public float zOffset = 20;
	public float distance = 10.0f;
	/// <summary>
	/// Update and UpdateExternalValues keep distance between these; the pan offset is pulled back
	/// once it exceeds twice maxDistance.
	/// </summary>
	public float minDistance = 10f;
	public float maxDistance = 400f;

	public float rotationSpeedMultiplier = 0.3f;

	public int requireMouseButton = -1;

	// The current x and y rotation of the camera around the target
	public float x = 0.0f;
	public float y = 0.0f;

	/// <summary>
	/// Range for y, applied through ClampAngle in DoOrbit.
	/// </summary>
	public float yMinLimit = -20f;
	public float yMaxLimit = 80f;

	/// <summary>
	/// Defaults that ResetView returns to; snapshotted in Start and overwritten by
	/// ResetDefaultPosition or UpdateDefaultPosition.
	/// </summary>
	private float initialX = 0f;
	private float initialY = 0f;

	private Vector3 initialPositionShift = Vector3.zero;
	private float initialDistance = 120f;
	private float initialFieldOfView = 0f;

	private bool _visiblePlatform = false;
	public bool cameraLerping = false;
	public float lerpSpeed = 0.6f;
	/// <summary>
	/// Offset of the orbit centre from target.position, changed by panning.
	/// </summary>
	public Vector3 totalPositionShift = Vector3.zero;

	private float _fadePerSecond = 5f;
	/// <summary>
	/// Last TweenTransform given to TweenToPosition; while it is active, UpdateExternalValues moves
	/// its end pose instead of the camera.
	/// </summary>
	private TweenTransform lastKnownActiveTween = null;
	private Vector3 _originalPosition;
	private Quaternion _originalRotation;

	private DepthOfField _depthOfField;
	private GameObject _focalTransformObject;
	private float _targetFieldOfView = 60f;
	private bool _zooming = false;
	private string _currentMaterialStyle = "Opaque";
	/// <summary>
	/// Set by UpdateExternalValues; if that runs before Start, Start keeps the angles instead of
	/// deriving them from the transform.
	/// </summary>
	private bool _valuesUpdated = false;
	public float zoomSpeed = 3.5f;
	public float tweenTime = 0.95f;
	public Ease moveEaseType;
	public Ease rotateEaseType;
	public bool tweening = false;

	/// <summary>
	/// Records the scene pose for RevertToOriginalPositionAndRotation and, when a DepthOfField
	/// effect is present, gives it a new empty object as its focal transform.
	/// </summary>
	void Awake()
	{
		_originalPosition = transform.position;
		_originalRotation = transform.rotation;

		_depthOfField = GetComponent<DepthOfField>();
		if (_depthOfField)
		{
			_focalTransformObject = new GameObject();
			_focalTransformObject.name = "focal_transform";
			_depthOfField.focalTransform = _focalTransformObject.transform;
		}
		if (_camera == null)
		{
			_camera = gameObject.GetComponent<Camera>();
		}


	}

	void Start()
	{
		// Snapshots the current orbit values as the defaults that ResetView restores.
		if (!_valuesUpdated)
		{
			ResetAngles();
		}

		initialX = x;
		initialY = y;

		initialDistance = distance;
		initialFieldOfView = _camera.fieldOfView;
		initialPositionShift = totalPositionShift;

		initialParent = transform.parent;

		// Freezing the rigidbody's rotation stops physics from turning the camera against the
		// orbit.
		if (GetComponent<Rigidbody>())
			GetComponent<Rigidbody>().freezeRotation = true;
	}

	/// <summary>
	/// Only sets the defaults for the current design type; the camera moves to them when ResetView
	/// is called.
	/// </summary>
	public void ResetDefaultPosition()
	{
		DesignInfo di = ShapeManager.Instance.GetDesign();

		// bit of a hack until we sort this head on
		if (di != null && di.designType == EnuDesignType.Voxel)
		{
			initialX = 37f;
			initialY = 45f;
			initialDistance = 55f;
			initialFieldOfView = 60f;
			initialPositionShift = Vector3.zero;
		}
		else
		{
			initialX = 0f;
			initialY = 50f;
			initialDistance = 120f;
			initialFieldOfView = 60f;
			initialPositionShift = Vector3.zero;
		}

		Debug.Log("ORBITCAM: Reset default pos: " + initialX + ", " + initialY + ", " + initialDistance + ", " + initialFieldOfView + ", " + initialPositionShift);
	}

	public void UpdateDefaultPosition()
	{
		// useful in templates screen, when we have arranged the camera in a way we want to
		initialX = x;
		initialY = y;

		initialDistance = distance;
		initialFieldOfView = _camera.fieldOfView;
		initialPositionShift = totalPositionShift;
	}

	// call this method to make the camera rotate by itself after an initial wait time
	public void ActivateConstantRotation(float initialWaitTime)
	{
		// Calls made while the spin is already active are ignored, so the first start time is
		// kept.
		if (!constantRotationActive)
		{
			Debug.Log("StartConstantRotation in " + initialWaitTime);
			constantRotationActive = true;
			constantRotationStartTime = Time.time + initialWaitTime;
			constantRotationStarted = false;
			// Restarting from a 1000 s period makes the spin begin very slowly and then speed up
			// in SpeedUpRotation.
			constantRotationCurrentDuration = 1000f;
		}
	}

	// here we actually start the constant rotation
	void StartConstantRotation()
	{
		constantRotationStarted = true;

		if (constantRotationParent == null)
		{
			constantRotationParent = new GameObject();
		}

		// The pivot sits at the orbit centre, so spinning it turns the camera around the same
		// point that the orbit values describe.
		constantRotationParent.transform.position = target.transform.position + totalPositionShift;

		constantRotationInitialRotation = transform.rotation;
		constantRotationInitialPosition = transform.position;
		transform.parent = constantRotationParent.transform;
		// Only one speed-up coroutine runs at a time; StopConstantRotation clears the handle.
		if (constantRotationCoroutine == null)
		{
			constantRotationCoroutine = StartCoroutine(SpeedUpRotation());
		}
	}

	/// <summary>
	/// Every 0.2 s moves the period halfway toward constantRotationDuration and restarts the
	/// endless tween with it. With the defaults 1000 and 44 the periods are 522, 283, 163.5,
	/// 103.75, 73.9, 58.9 and 51.5. The next value, 47.7, is within 5 of 44, so it snaps to 44,
	/// starts the last tween and breaks.
	/// </summary>
	public System.Collections.IEnumerator SpeedUpRotation()
	{
		while (constantRotationActive)
		{
			if (constantRotationStarted)
			{
				constantRotationCurrentDuration = 0.5f * constantRotationCurrentDuration + 0.5f * constantRotationDuration;
				// Snapping within 5 s makes the equality check below true, which ends the loop.
				if (constantRotationCurrentDuration < constantRotationDuration + 5f)
				{
					constantRotationCurrentDuration = constantRotationDuration;
				}
				// The previous tween is killed and a new incremental, relative, endless tween
				// replaces it on the parent every 0.2 seconds until the period settles; Destroy of
				// the parent in StopConstantRotation is what ends the last one.
				constantRotationParent.transform.DOKill();
				constantRotationParent.transform.DORotate(-Vector3.forward * 360, constantRotationCurrentDuration, RotateMode.FastBeyond360).SetLoops(-1, LoopType.Incremental).SetEase(Ease.Linear).SetRelative();
				if (constantRotationCurrentDuration == constantRotationDuration)
				{
					break;
				}
			}
			yield return new WaitForSeconds(0.2f);
		}
	}

	/// <summary>
	/// Used on user orbit: stops the spin and, with auto start on, schedules it again 2 s later.
	/// During the initial wait, before the spin has begun, it does nothing, so the scheduled start
	/// stays in place.
	/// </summary>
	public void ResetConstantRotation()
	{
		if (constantRotationStarted)
		{
			StopConstantRotation();
			if (constantRotationAutoStart)
			{
				ActivateConstantRotation(2.0f);
			}
		}
	}

	/// <summary>
	/// The camera is unparented before its pivot is destroyed so it is not destroyed with it.
	/// UpdateInternalValues then reads the spun pose back, so the next orbit continues from where
	/// the spin stopped.
	/// </summary>
	public void StopConstantRotation()
	{
		transform.parent = initialParent;
		Destroy(constantRotationParent);
		constantRotationParent = null;
		UpdateInternalValues();
		constantRotationActive = false;
		constantRotationStarted = false;
		if (constantRotationCoroutine != null)
		{
			StopCoroutine(constantRotationCoroutine);
		}
		constantRotationCoroutine = null;
	}

	void Update()
	{
		// Zoom if needed
		if (_zooming)
		{
			// Each frame covers zoomSpeed*deltaTime of the remaining gap, about 5.6% at 60 fps
			// with the default 3.5, until Mathf.Approximately reports that the target is reached.
			_camera.fieldOfView = Mathf.Lerp(_camera.fieldOfView, _targetFieldOfView, Time.deltaTime * zoomSpeed);
			if (Mathf.Approximately(_camera.fieldOfView, _targetFieldOfView))
			{
				_zooming = false;
			}
		}

		// make sure that we aren't too far away from the target
		if (totalPositionShift.magnitude > maxDistance * 2)
		{
			// While the pan offset exceeds twice maxDistance (800 by default), it shrinks by 1%
			// per frame.
			totalPositionShift *= 0.99f;
			UpdateExternalValues();
		}

		// make sure that we keep a minimum distance to the target
		if (distance < minDistance)
		{
			// A distance below half the minimum is first raised to half; UpdateExternalValues then
			// lifts it to minDistance, e.g. 3 becomes 5, then 5.05, then 10 when minDistance is
			// 10.
			if (distance < minDistance / 2)
			{
				distance = minDistance / 2;
			}
			distance *= 1.010f;
			UpdateExternalValues();
		}

		if (distance > maxDistance)
		{
			// Above maxDistance the distance shrinks by 1% per frame; 500 with a maximum of 400
			// takes 23 frames to get back under.
			distance *= 0.99f;
			UpdateExternalValues();
		}

		// if user is not moving camera we can start with constant rotation now
		if (constantRotationActive == true && constantRotationStarted == false && Time.time > constantRotationStartTime)
		{
			StartConstantRotation();
		}

		// Mode is evaluated every frame while a MoveCamera or TweenToPosition tween is running.
		if (tweening)
		{
			ShapeManager.Instance.EvaluateMode();
		}
	}

	public void AdjustFieldOfView(float newFOV)
	{
		// Only records the target; Update does the easing.
		_targetFieldOfView = newFOV;
		_zooming = true;
	}

	public void StopZoom()
	{
		_zooming = false;
	}

	public void StopLerp()
	{
		// Cancels the lerp and the Controller tween, then reads the camera's current pose back
		// into the orbit values.
		cameraLerping = false;
		if (Controller.Instance != null)
		{
			Controller.Instance.StopTween();
		}
		UpdateInternalValues();
	}

	void ResetAngles()
	{
		// Takes the angles from Euler angles: x from Z, and y from X minus 270, so an X of 320
		// gives y = 50.
		var localCam = _camera.transform.eulerAngles;
		x = localCam.z;
		y = localCam.x - 270;
	}

	public void RevertToOriginalPositionAndRotation()
	{
		// Restores the pose recorded in Awake and the initial field of view; distance and pan are
		// left as they are.
		transform.position = _originalPosition;
		transform.rotation = _originalRotation;

		_camera.fieldOfView = initialFieldOfView;

		ResetAngles();
	}

	private void CameraNeedsLerp()
	{
		if (!SocialManager.Instance.isImageMaker)
			cameraLerping = true;
	}

	public void SetPlatformVisibility(bool isVisible)
	{
		// The Competition module and Gears or Curator designs leave the platform untouched; part
		// sub-edit forces it hidden. Only the platform root's collider is switched.
		if (DesignManager.Instance.currentModule == EnuDesignType.Competition || (ShapeManager.Instance.GetDesign() != null && (ShapeManager.Instance.GetDesign().designType == EnuDesignType.Gears || ShapeManager.Instance.GetDesign().designType == EnuDesignType.Curator)))
		{
			return;
		}

		_visiblePlatform = isVisible;

		if (HeroEditor.Instance.inPartSubedit)
		{
			_visiblePlatform = false;
		}

		// disable platform mesh collider
		var collider = ReferenceManagerEditor.Instance.platformRoot.GetComponent<Collider>();
		if (collider != null)
			collider.enabled = _visiblePlatform;

	}

	public void UpdatePlatformVisibility()
	{
		// The result reaches the scene only through the collider of the inner base renderer.
		if (HeroEditor.Instance.inPartSubedit)
		{
			var collider = ReferenceManagerEditor.Instance.baseInnerRenderer.gameObject.GetComponent<Collider>();
			_visiblePlatform = false;
			if (collider != null)
			{
				collider.enabled = false;
				return;
			}
		}
		else if (ReferenceManagerSplash.Instance.editorShapesCamera == this._camera && ShapeManager.Instance.GetDesign() != null)
		{
			EnuDesignType editorType = ShapeManager.Instance.GetDesign().designType;

			if (editorType != EnuDesignType.Competition && editorType != EnuDesignType.Hero && editorType != EnuDesignType.HeroLook && editorType != EnuDesignType.Gears && editorType != EnuDesignType.Curator)
			{
				// For the other design types the platform shows when y is at least -5 or the
				// design is empty, and hides when y drops below -5.
				if (((y >= -5f) && !_visiblePlatform) || DesignManager.Instance.DesignIsEmpty(ShapeManager.Instance.GetDesign()))
				{
					_visiblePlatform = true;
				}
				else if (y < -5f && _visiblePlatform)
				{
					_visiblePlatform = false;
				}

				// disable platform mesh collider
				var collider = ReferenceManagerEditor.Instance.baseInnerRenderer.gameObject.GetComponent<Collider>();
				if (collider != null)
				{
					collider.enabled = _visiblePlatform;
				}
			}
			else
			{
				// The listed design types keep the platform collider off.
				_visiblePlatform = false;

				var collider = ReferenceManagerEditor.Instance.baseInnerRenderer.gameObject.GetComponent<Collider>();
				collider.enabled = false;
			}
		}
	}

	public void DoZoom(float delta)
	{
		// Ignored while the active game locks the camera. Below distance 10 the step scales with
		// distance, e.g. delta 2 at distance 5 becomes 1. UpdateExternalValues then keeps the
		// result at or above minDistance.
		if (GameMaker.Instance.activeGame != null && GameMaker.Instance.activeGame.cameraLocked)
			return;

		if (distance < 10)
		{
			delta = delta * (distance / 10);
		}

		if (distance < 0.02f && delta < 0)
		{
			delta = 0;
		}
		distance += delta;

		UpdateExternalValues();
	}

	public void DoOrbit(Vector2 delta)
	{
		// For the editor shapes camera, this first cancels DOTween moves, honours a locked game
		// camera and restarts the self-rotation.
		if (_camera == ReferenceManagerSplash.Instance.editorShapesCamera)
		{
			if (tweening)
				transform.DOKill();

			if (GameMaker.Instance)
			{
				if (GameMaker.Instance.activeGame != null && GameMaker.Instance.activeGame.cameraLocked)
					return;
			}

			if (constantRotationActive)
			{
				ResetConstantRotation();
			}
		}

		if (_zooming)
		{
			_zooming = false;
		}

		if (cameraLerping)
		{
			StopLerp();
		}

		// With the default multiplier of 0.3, a delta of 10 turns x by 3 degrees; vertical
		// movement is inverted into y.
		delta = rotationSpeedMultiplier * delta;

		x += delta.x;
		y -= delta.y;

		if (!cameraLerping)
		{
			// ClampAngle wraps once by 360 and then clamps to the y limits, e.g. -370 becomes -10,
			// which lies inside -20..80.
			y = ClampAngle(y, yMinLimit, yMaxLimit);
		}

		UpdateExternalValues();

		// When EvaluateMode returns false and shapes are selected, bounds are recalculated;
		// otherwise voxel designs rebuild their manipulation controls for the new view.
		if (!ShapeManager.Instance.EvaluateMode() && ShapeManager.Instance.selectedShapes.Count > 0)
		{
			ShapeManager.Instance.CalculateBounds();
		}
		else
		{
			if (ShapeManager.Instance.GetDesign() != null && ShapeManager.Instance.GetDesign().designType == EnuDesignType.Voxel)
			{
				ShapeManager.Instance.CreateVoxelManipulationControls(VoxelPersistance.BrushSourceBounds, VoxelPersistance.BrushRotationQuantised, true);
			}
		}

		ShapeManager.Instance.viewRotatedSinceSave = true;

		if (_camera == ReferenceManagerSplash.Instance.editorShapesCamera)
		{
			HandleDesignBoundsVisibilty();
		}
	}

	/// <summary>
	/// Shows each base bounds bar only if a point 0.1 units past it, on the line from the camera,
	/// lies outside the hitbox collider's bounds. Image maker mode must also be off and the print
	/// area visible. The design must be Voxel, or Shaper with the bar in the Shaper list; a missing
	/// design counts as Shaper.
	/// </summary>
	public void HandleDesignBoundsVisibilty()
	{
		for (int i = 0; i < ReferenceManagerEditor.Instance.baseBoundsBars.Length; i++)
		{
			GameObject bounds = ReferenceManagerEditor.Instance.baseBoundsBars[i];
			Vector3 boundsPos = bounds.transform.position + (ReferenceManagerEditor.Instance.baseBoundsBars[i].transform.position - this.transform.position).normalized * 0.1f;
			EnuDesignType moduleType = ShapeManager.Instance.GetDesign() != null ? ShapeManager.Instance.GetDesign().designType : EnuDesignType.Shaper;
			bool barEnabled = !ReferenceManagerEditor.Instance.hitboxCollider.bounds.Contains(boundsPos) && !SocialManager.Instance.isImageMaker &&
							  (moduleType == EnuDesignType.Voxel || (moduleType == EnuDesignType.Shaper && ReferenceManagerEditor.Instance.boundBarsForShaper.Contains(bounds)))
							  && DesignManager.Instance.printAreaVisible;

			ReferenceManagerEditor.Instance.baseBoundsBars[i].SetActive(barEnabled);
		}
	}

	public void DoPan(Vector3 positionShift)
	{
		// Ignored while the active game locks the camera; otherwise the shift adds to the pan
		// offset of the orbit centre.
		if (GameMaker.Instance.activeGame != null && GameMaker.Instance.activeGame.cameraLocked)
			return;

		if (cameraLerping)
		{
			StopLerp();
		}

		totalPositionShift = totalPositionShift + positionShift;

		UpdateExternalValues();
		if (_camera == ReferenceManagerSplash.Instance.editorShapesCamera)
		{
			HandleDesignBoundsVisibilty();
		}

		ShapeManager.Instance.EvaluateMode();
	}

	public void SetTargetPosition(Vector3 newCentre, float distance = 120, TweenTransform tween = null)
	{
		//Clunky way to transform a FROM camera state into TO state with transforms...
		//Doing the math backwards to get it back in the euler world camera code expels
		this.totalPositionShift = newCentre;
		this.distance = Mathf.Max(distance, minDistance);
		if (tween == null)
		{
			UpdateExternalValues();
		}
		else
		{
			TweenToPosition(tween);
		}
	}

	public Vector3 GetCurrentTargetPos()
	{
		// Point distance units ahead of the camera, which is the orbit centre while pose and
		// values agree.
		return _camera.transform.position + (_camera.transform.forward * distance);
	}


	/// <summary>
	/// Inverse of UpdateExternalValues: rebuilds distance, pan, y and x from the camera transform.
	/// Distance is the length of the world origin's projection onto the view direction, capped at
	/// 120, unless keepDistanceValue keeps the current value.
	/// </summary>
	public void UpdateInternalValues(bool keepDistanceValue = false)
	{
		if (!keepDistanceValue)
		{
			var distanceV = Vector3.Dot(Vector3.zero - _camera.transform.position, _camera.transform.forward) * _camera.transform.forward;
			distance = distanceV.magnitude;

			distance = Mathf.Min(120f, distance);
		}

		var camCenter = _camera.transform.position + _camera.transform.forward * distance;
		totalPositionShift = camCenter - target.position;
		var localPos = _camera.transform.position - camCenter; // local means centered around the camCenter not where the real camera currently is
		var projectedPos = new Vector3(localPos.x, localPos.y, 0);
		// y is the tilt of the centre-to-camera vector out of the XY plane (0 to 90), negative
		// when it points to +Z. x is its heading from -Y, negative when it points to +X. These
		// match the signs that UpdateExternalValues uses.
		y = Vector3.Angle(projectedPos, localPos);
		if (localPos.z > 0f)
			y = -y;
		x = Vector3.Angle(projectedPos, Vector3.down);
		if (localPos.x > 0f)
			x = -x;

		UpdatePlatformVisibility();
	}

	public Vector2 GetRotation()
	{
		// Same angle derivation as UpdateInternalValues, but the distance is the camera's distance
		// from the world origin, capped at 120, and no state changes.
		var distanceFromTarget = Mathf.Min(120f, _camera.transform.position.magnitude);
		var camCenter = _camera.transform.position + _camera.transform.forward * distanceFromTarget;
		var localPos = _camera.transform.position - camCenter; // local means centered around the camCenter not where the real camera currently is
		var projectedPos = new Vector3(localPos.x, localPos.y, 0);
		var localY = Vector3.Angle(projectedPos, localPos);
		if (localPos.z > 0f)
			localY = -localY;
		var localX = Vector3.Angle(projectedPos, Vector3.down);
		if (localPos.x > 0f)
			localX = -localX;

		return new Vector2(localX, localY);
	}

	public void UpdateExternalValues()
	{
		// Make sure we don't get too close
		if (distance < minDistance)
		{
			distance = minDistance;
		}

		var platformPos = Vector3.zero;
		var rotation = Vector3.zero;


		// The offset from the centre is (0, -distance, 0) turned by -x about Z, then tilted by -y
		// about the perpendicular axis in the XY plane. At x = 0, y = 0 the camera sits on -Y; y =
		// 90 puts it on the -Z side. It looks back along -offset.
		platformPos = Quaternion.Euler(0, 0, -x) * new Vector3(0, -distance, 0);
		rotation = Vector3.Cross(platformPos, Vector3.forward);
		platformPos = Quaternion.AngleAxis(-y, rotation) * platformPos;

		UpdatePlatformVisibility();

		if (!cameraLerping)
		{
			// While a TweenTransform is running, only its end pose is moved, so orbiting during
			// the tween changes where it lands.
			if (lastKnownActiveTween != null && lastKnownActiveTween.isActiveAndEnabled)
			{
				lastKnownActiveTween.to.position = target.position + totalPositionShift + platformPos;
				lastKnownActiveTween.to.rotation = Quaternion.LookRotation(-platformPos, Vector3.Cross(platformPos, rotation));

				ShapeManager.Instance.OnCameraMove(lastKnownActiveTween.to.position, doWireframeWhenInsideShapes);
				World.Instance.modifyTerrain.OnCameraMove(lastKnownActiveTween.to.position, doWireframeWhenInsideShapes);
			}
			else
			{
				_camera.transform.rotation = Quaternion.LookRotation(-platformPos, Vector3.Cross(platformPos, rotation));
				_camera.transform.position = target.position + totalPositionShift + platformPos;

				ShapeManager.Instance.OnCameraMove(_camera.transform.position, doWireframeWhenInsideShapes);
				World.Instance.modifyTerrain.OnCameraMove(_camera.transform.position, doWireframeWhenInsideShapes);
			}
		}

		_valuesUpdated = true;
	}

	/// <summary>
	/// Runs DOTween move and rotate over tweenTime. Completing the move clears tweening and reads
	/// the pose back with the distance kept; callback runs when the rotation finishes.
	/// </summary>
	public void MoveCamera(Vector3 point, Vector3 dir, TweenCallback callback = null)
	{
		tweening = true;

		transform.DOMove(point, tweenTime).SetEase(moveEaseType).OnComplete(TweenComplete);

		if (callback != null)
		{
			transform.DORotate(dir, tweenTime, RotateMode.Fast).SetEase(rotateEaseType).OnComplete(callback);
		}
		else
		{
			transform.DORotate(dir, tweenTime, RotateMode.Fast).SetEase(rotateEaseType);
		}
	}

	void TweenComplete()
	{
		tweening = false;
		UpdateInternalValues(true);
	}

	/// <summary>
	/// Tweens from the current camera pose to the pose of the current orbit values. Here distance
	/// is raised to a fixed 10, not to minDistance. TweenComplete is added to onFinished so the
	/// pose is read back at the end.
	/// </summary>
	public void TweenToPosition(TweenTransform t)
	{
		// Make sure we don't get too close
		if (distance < 10f)
		{
			distance = 10f;
		}

		lastKnownActiveTween = t;

		EventDelegate.Add(t.onFinished, TweenComplete);

		var platformPos = Vector3.zero;
		var rotation = Vector3.zero;


		platformPos = Quaternion.Euler(0, 0, -x) * new Vector3(0, -distance, 0);
		rotation = Vector3.Cross(platformPos, Vector3.forward);
		platformPos = Quaternion.AngleAxis(-y, rotation) * platformPos;

		UpdatePlatformVisibility();

		t.from.position = _camera.transform.position;
		t.from.rotation = _camera.transform.rotation;
		t.to.rotation = Quaternion.LookRotation(-platformPos, Vector3.Cross(platformPos, rotation));
		t.to.position = target.position + totalPositionShift + platformPos;

		ShapeManager.Instance.OnCameraMove(t.to.position, doWireframeWhenInsideShapes);
		World.Instance.modifyTerrain.OnCameraMove(t.to.position, doWireframeWhenInsideShapes);

		// Restarting from the beginning makes the tween use the new from and to even if it was
		// already playing.
		t.ResetToBeginning();
		t.PlayForward();

		tweening = true;
	}

	public void BirdsEyeView(TweenTransform t = null)
	{
		// Top view: y = 90, the initial heading, no pan and distance 120.
		y = 90;
		x = initialX;
		totalPositionShift = Vector3.zero;

		distance = 120;
		if (t == null)
		{
			UpdateExternalValues();
		}
		else
		{
			TweenToPosition(t);
		}
	}

	public void TweenTo(float x, float y, float dist)
	{
		this.x = x;
		this.y = y;
		this.distance = dist;
		// Uses this object's TweenTransform; TweenTo sets the distance as well, while
		// tweenToRotation keeps it.
		TweenToPosition(GetComponent<TweenTransform>());
	}

	public void ResetView(TweenTransform tween = null)
	{
		// Restores all defaults, including field of view and platform visibility, then jumps or
		// tweens there.
		x = initialX;
		y = initialY;
		totalPositionShift = initialPositionShift;

		distance = initialDistance;

		_camera.fieldOfView = initialFieldOfView;
		SetPlatformVisibility(true);
		if (tween == null)
		{
			UpdateExternalValues();
		}
		else
		{
			TweenToPosition(tween);
		}

		// If we're in a tutorial, attempt to move to the next step
		if (PopupTutorials.Instance.ActiveTutorial != null)
		{
			// If the current tutorial step waits for a camera reset, it is advanced.
			AdvanceTutorialOnAction atoa = PopupTutorials.Instance.ActiveTutorial.steps[PopupTutorials.Instance.ActiveTutorialStep].panel.GetComponent<AdvanceTutorialOnAction>();
			if (atoa != null && atoa.action == AdvanceTutorialOnAction.ActionType.ResetCamera)
			{
				PopupTutorials.Instance.NextPressed(false);
			}
		}
	}

	public void tweenToRotation(Vector2 to)
	{
		tweenToRotation(to.x, to.y);
	}

	public void tweenToRotation(float x, float y)
	{
		this.x = x;
		this.y = y;
		TweenToPosition(GetComponent<TweenTransform>());
	}

	static bool RoughlyEqual(float a, float b)
	{
		// True only when the values differ by less than 1, e.g. 10 and 10.9 but not 10 and 11.
		float acceptableDifference = 1f;
		return Math.Abs(a - b) < acceptableDifference;
	}

	static float ClampAngle(float angle, float min, float max)
	{
		// Wraps only once, so -800 becomes -440 and then clamps to min.
		if (angle < -360F)
			angle += 360F;
		if (angle > 360F)
			angle -= 360F;
		return Mathf.Clamp(angle, min, max);
	}

}
