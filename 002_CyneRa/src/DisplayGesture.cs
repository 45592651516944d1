using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Vectrosity;
using DarkTonic.MasterAudio;

public class DisplayGesture : MonoBehaviour
{
    public InputSelectorLauncher inputSelectorLauncher;
    public GestureType gestureType;
    public int target = -1;
    public Transform targetTransform;
    public bool reverse;
    public string customAnimName;
    public string videoName;
    public string videoNameMac;
    public bool playVideoAndAnim;

	public Animator handAnimator;
	public string handAnimationName;

    private GameObject _gesture;
    private Vector3 _start;
    private Vector3 _end;
    public AnimationCurve curve = AnimationCurve.EaseInOut(0, 0, 1, 1);
    private float _animStart;
    private float _animLength = 2f;
    private float _dragUpTime = 0.25f;
    private VectorLine _line;
    private AdvanceTutorialOnAction _advance;

    void Awake()
    {
        _advance = GetComponent<AdvanceTutorialOnAction>();
        if (_advance == null) _advance = GetComponentInChildren<AdvanceTutorialOnAction>();
    }

	void OnEnable()
	{
        ClearGestures();

        bool createGesture = true;

        if (inputSelectorLauncher != null)
        {
#if UNITY_WEBGL && !UNITY_EDITOR_OSX && !UNITY_STANDALONE_OSX
            if (UserSettings.selectedGesture.hasVideos && videoNameMac != "")
#else
            if (UserSettings.selectedGesture.hasVideos && videoName != "")
#endif
            {
                ReferenceManagerStart.Instance.gestureVideoPlayer.transform.parent.gameObject.SetActive(true);
#if UNITY_ANDROID && !UNITY_EDITOR
                var videoName_ANDROID = UserSettings.selectedGesture.videoName;
                ReferenceManagerStart.Instance.gestureVideoPlayer.OpenVideoFromFile(RenderHeads.Media.AVProVideo.MediaPlayer.FileLocation.RelativeToStreamingAssetsFolder, UserSettings.selectedGesture.videoPrefix + @"/androids/" + videoName_ANDROID, true);
#else
#if UNITY_WEBGL && !UNITY_EDITOR_OSX && !UNITY_STANDALONE_OSX
                ReferenceManagerStart.Instance.gestureVideoPlayer.OpenVideoFromFile(RenderHeads.Media.AVProVideo.MediaPlayer.FileLocation.RelativeToStreamingAssetsFolder, UserSettings.selectedGesture.videoPrefix + videoNameMac, true);
#else
                ReferenceManagerStart.Instance.gestureVideoPlayer.OpenVideoFromFile(RenderHeads.Media.AVProVideo.MediaPlayer.FileLocation.RelativeToStreamingAssetsFolder, UserSettings.selectedGesture.videoPrefix + videoName, true);
#endif
#endif
                createGesture = playVideoAndAnim;
            }
            else
            {
                if (gestureType != GestureType.ClearGestures)
                {
                    if (!((gestureType == GestureType.DoubleTapShape || gestureType == GestureType.DoubleTapPlatform) && UserSettings.selectedGesture.prefabName == "pinchZoom"))
                    {
                        _gesture = inputSelectorLauncher.CreateGesturePrefab();
                        Animator anim = _gesture.GetComponent<Animator>();
                        if (anim == null) anim = _gesture.GetComponentInChildren<Animator>();
                        if (!string.IsNullOrEmpty(customAnimName))
                        {
                            anim.Play(customAnimName);
                        }
                        else if (!string.IsNullOrEmpty(UserSettings.selectedGesture.customAnim))
                        {
                            anim.Play(UserSettings.selectedGesture.customAnim);
                        }
                        else
                        {
                            if (reverse)
                                anim.Play("reverse");
                        }
                        createGesture = false;
                    }
                }
            }
        }

		if (createGesture)
		{
            if (handAnimator != null)
            {
                handAnimator.Play(handAnimationName);
                return;
            }

            if (gestureType == GestureType.PinchZoom || gestureType == GestureType.PanCamera)
            {
                AddHand();
            }
            else if (gestureType.ToString().StartsWith("Drag"))
            {
                _line = new VectorLine("Lines", new Vector3[] { Vector3.zero, Vector3.zero }, PopupTutorials.Instance.dragLineMaterial, PopupTutorials.Instance.dragLineWidth, LineType.Discrete);
            }
            else if (gestureType == GestureType.DoubleTapPlatform)
            {
                targetTransform.GetComponent<Animator>().Play("doubleTap");
            }
        }
	}

	void OnDisable()
	{
        if (_gesture) RemoveHand();
        if(_line != null) Destroy(_line.vectorObject);
        ReferenceManagerStart.Instance.gestureVideoPlayer.transform.parent.gameObject.SetActive(false);
    }

	void Update()
	{
        if (handAnimator != null)
            return;

        if (gestureType == GestureType.SelectShape || gestureType == GestureType.DoubleTapShape)
        {
            if (gestureType == GestureType.SelectShape && _gesture != null && ShapeManager.Instance.selectedShapes.Count > 0 && !ShapeInDesignatedArea(ShapeManager.Instance.selectedShapes[0]))
            {
                RemoveHand();
            }
            else if (ShapeManager.Instance.shapeCanvas.shapes.Count > 0 && (ShapeManager.Instance.selectedShapes.Count == 0 || ShapeInDesignatedArea(ShapeManager.Instance.selectedShapes[0])))
            {
                if (_gesture == null)
                {
                    AddHand();
                }

                Vector3 pos = GetShapeToSelectPosition(gestureType == GestureType.SelectShape);
                Vector2 screenPos = ReferenceManagerSplash.Instance.editorShapesCamera.WorldToScreenPoint(pos);
                var otherScreenPos = ReferenceManagerStart.Instance.otherUICamera.ScreenToWorldPoint(screenPos);
                _gesture.transform.position = otherScreenPos;
            }
        }
        else if (gestureType == GestureType.SelectMenu || gestureType == GestureType.SelectDelete || gestureType == GestureType.SelectResize)
        {
            if (ShapeManager.Instance.selectedShapes.Count == 0 && _gesture != null)
            {
                RemoveHand();
            }
            else if(ShapeManager.Instance.selectedShapes.Count > 0)
            {
                if(_gesture == null)
                {
                    AddHand();
                }
                Vector3 pos = (gestureType == GestureType.SelectMenu ? ShapeManager.Instance.cachedShapeUIs[ShapeUIType.MenuIcon].transform.position : (gestureType == GestureType.SelectDelete ? ShapeManager.Instance.cachedShapeUIs[ShapeUIType.DeleteIcon].transform.position : ShapeManager.Instance.resizeSwap.swapButtonTrans.position));
                Vector2 screenPos = ReferenceManagerSplash.Instance.editorShapesCamera.WorldToScreenPoint(pos);
                var otherScreenPos = ReferenceManagerStart.Instance.otherUICamera.ScreenToWorldPoint(screenPos);
                _gesture.transform.position = otherScreenPos;
            }
        }
        else if (gestureType == GestureType.DragFixedResize || gestureType == GestureType.DragFreeResize)
        {
            if (!ShapeManager.Instance.cachedShapeUIs[ShapeUIType.ScaleIcon].activeSelf && _gesture != null)
            {
                RemoveHand();
            }
            else if (ShapeManager.Instance.cachedShapeUIs[ShapeUIType.ScaleIcon].activeSelf)
            {
                if (_gesture == null)
                {
                    AddHand();
                }

                Vector2 screenStart = Vector2.zero;
                Vector2 screenEnd = Vector2.zero;

                if (gestureType == GestureType.DragFreeResize && ShapeManager.Instance.selectionControlsUpNormalised.z == 0)
                {
                    Transform shapeTransform = DesignInfo.IsShaperEditor(ShapeManager.Instance.GetDesign().designType) ? ShapeManager.Instance.selectedShapes[0].transform : VoxelPersistance.BrushTransformObject.transform;
                    if (Vector3.Dot(ReferenceManagerSplash.Instance.editorShapesCamera.transform.forward, shapeTransform.forward) > 0.0f)
                    {
                        _start = ReferenceManagerStart.Instance.otherUICamera.ScreenToWorldPoint(new Vector2((float)Screen.width * 0.15f, Screen.height * 0.33f));
                        _end = ReferenceManagerStart.Instance.otherUICamera.ScreenToWorldPoint(new Vector2(Screen.width * 0.15f, Screen.height * 0.66f));
                    }
                    else
                    {
                        _start = ReferenceManagerStart.Instance.otherUICamera.ScreenToWorldPoint(new Vector2((float)Screen.width * 0.15f, Screen.height * 0.66f));
                        _end = ReferenceManagerStart.Instance.otherUICamera.ScreenToWorldPoint(new Vector2(Screen.width * 0.15f, Screen.height * 0.33f));
                    }
                }
                else
                {
                    Vector3 dragOrigin = ShapeManager.Instance.cachedShapeUIs[ShapeUIType.ScaleIcon].transform.Find("dragOrigin").transform.position;
                    screenStart = ReferenceManagerSplash.Instance.editorShapesCamera.WorldToScreenPoint(dragOrigin);
                    _start = ReferenceManagerStart.Instance.otherUICamera.ScreenToWorldPoint(screenStart);

                    dragOrigin = ShapeManager.Instance.cachedShapeUIs[ShapeUIType.ScaleIcon].transform.Find("dragOrigin").transform.position + new Vector3(0, 0, -20);
                    screenEnd = ReferenceManagerSplash.Instance.editorShapesCamera.WorldToScreenPoint(dragOrigin);

                    if (gestureType == GestureType.DragFixedResize) screenEnd += new Vector2(125, 0);

                    _end = ReferenceManagerStart.Instance.otherUICamera.ScreenToWorldPoint(screenEnd);
                }

                if (Time.time > _animStart + _animLength)
                {
                    _animStart = Time.time;
                }

                _gesture.transform.GetChild(0).gameObject.SetActive((Time.time - _animStart) < _dragUpTime);
                _gesture.transform.GetChild(1).gameObject.SetActive((Time.time - _animStart) >= _dragUpTime);
                _gesture.transform.GetChild(2).gameObject.SetActive((Time.time - _animStart) >= _dragUpTime);

                float t = Mathf.InverseLerp(_animStart, _animStart + _animLength, Time.time);
                _gesture.transform.position = Vector2.Lerp(_start, _end, curve.Evaluate(t));
                if (_line != null) DrawLine();
            }
        }
        else if (gestureType == GestureType.DragShapeToTarget)
        {
            if (ShapeManager.Instance.selectedShapes.Count > 0 && !ShapeInDesignatedArea(ShapeManager.Instance.selectedShapes[0]))
            {
                if (_gesture == null)
                {
                    AddHand();
                }

                Vector3 start = GetShapeToSelectPosition();
                Vector2 screenStart = ReferenceManagerSplash.Instance.editorShapesCamera.WorldToScreenPoint(start);
                _start = ReferenceManagerStart.Instance.otherUICamera.ScreenToWorldPoint(screenStart);

                Vector3 end = this.targetTransform.position;
                Vector2 screenEnd = ReferenceManagerSplash.Instance.editorShapesCamera.WorldToScreenPoint(end);
                _end = ReferenceManagerStart.Instance.otherUICamera.ScreenToWorldPoint(screenEnd);

                if (Time.time > _animStart + _animLength)
                {
                    _animStart = Time.time;
                }

                _gesture.transform.GetChild(0).gameObject.SetActive((Time.time - _animStart) < _dragUpTime);
                _gesture.transform.GetChild(1).gameObject.SetActive((Time.time - _animStart) >= _dragUpTime);
                _gesture.transform.GetChild(2).gameObject.SetActive((Time.time - _animStart) >= _dragUpTime);

                float t = Mathf.InverseLerp(_animStart, _animStart + _animLength, Time.time);
                _gesture.transform.position = Vector2.Lerp(_start, _end, curve.Evaluate(t));
                if (_line != null) DrawLine();
            }
            else if (_gesture != null)
            {
                RemoveHand();
            }
        }
        else if (gestureType == GestureType.DragBlocksToTarget)
        {
            if (VoxelPersistance.BrushTransformObject != null)
            {
                if (_gesture == null)
                {
                    AddHand();
                }

                Vector3 start = VoxelPersistance.BrushTransformObject.transform.position;
                Vector2 screenStart = ReferenceManagerSplash.Instance.editorShapesCamera.WorldToScreenPoint(start);
                _start = ReferenceManagerStart.Instance.otherUICamera.ScreenToWorldPoint(screenStart);

                Vector3 end = targetTransform.position;
                Vector2 screenEnd = ReferenceManagerSplash.Instance.editorShapesCamera.WorldToScreenPoint(end);
                _end = ReferenceManagerStart.Instance.otherUICamera.ScreenToWorldPoint(screenEnd);

                if (Time.time > _animStart + _animLength)
                {
                    _animStart = Time.time;
                }

                _gesture.transform.GetChild(0).gameObject.SetActive((Time.time - _animStart) < _dragUpTime);
                _gesture.transform.GetChild(1).gameObject.SetActive((Time.time - _animStart) >= _dragUpTime);
                _gesture.transform.GetChild(2).gameObject.SetActive((Time.time - _animStart) >= _dragUpTime);

                float t = Mathf.InverseLerp(_animStart, _animStart + _animLength, Time.time);
                _gesture.transform.position = Vector2.Lerp(_start, _end, curve.Evaluate(t));
                if (_line != null) DrawLine();
            }
            else if (_gesture != null)
            {
                RemoveHand();
            }
        }
        else if (gestureType == GestureType.DragBlockerBox)
        {
            if (_gesture == null)
            {
                AddHand();
            }

            Vector3 worldPos = World.Instance.modifyTerrain.voxelObject.GetCurrentFrame().GetVoxelWorldPosition(14, 14, 25);
            Debug.DrawLine(worldPos, worldPos + Vector3.forward * 10, Color.blue);
            Vector3 start = ReferenceManagerSplash.Instance.editorShapesCamera.WorldToScreenPoint(worldPos);
            _start = (Vector2)ReferenceManagerStart.Instance.otherUICamera.ScreenToWorldPoint(start);

            Vector3 end = World.Instance.modifyTerrain.voxelObject.GetCurrentFrame().GetVoxelWorldPosition(24, 25, 35);
            Vector2 screenEnd = ReferenceManagerSplash.Instance.editorShapesCamera.WorldToScreenPoint(end);
            _end = (Vector2)ReferenceManagerStart.Instance.otherUICamera.ScreenToWorldPoint(screenEnd);

            if (Time.time > _animStart + _animLength)
            {
                _animStart = Time.time;
            }

            _gesture.transform.GetChild(0).gameObject.SetActive((Time.time - _animStart) < _dragUpTime);
            _gesture.transform.GetChild(1).gameObject.SetActive((Time.time - _animStart) >= _dragUpTime);
            _gesture.transform.GetChild(2).gameObject.SetActive((Time.time - _animStart) >= _dragUpTime);

            float t = Mathf.InverseLerp(_animStart, _animStart + _animLength, Time.time);
            _gesture.transform.position = Vector2.Lerp(_start, _end, curve.Evaluate(t));
            if (_line != null) DrawLine();
        }
    }
    
    public void ClearGestures()
    {
        for (int i = ReferenceManagerStart.Instance.gesturesParent.childCount - 1; i >= 0; i--)
        {
            Destroy(ReferenceManagerStart.Instance.gesturesParent.GetChild(i).gameObject);
        }
        ReferenceManagerStart.Instance.gestureVideoPlayer.transform.parent.gameObject.SetActive(false);
    }

    private void DrawLine()
    {
        if(_line.vectorObject == null)
            _line = new VectorLine("Lines", new Vector3[] { Vector3.zero, Vector3.zero }, PopupTutorials.Instance.dragLineMaterial, PopupTutorials.Instance.dragLineWidth, LineType.Discrete);

        if (_line.points3.Length < PopupTutorials.Instance.dragLineSteps)
        {
            _line.Resize(PointsInLine(_start, _gesture.transform.position, PopupTutorials.Instance.dragLineSteps).ToArray());
        }
        else
        {
            _line.points3 = PointsInLine(_start, _gesture.transform.position, PopupTutorials.Instance.dragLineSteps).ToArray();
        }
        float[] d = new float[PopupTutorials.Instance.dragLineSteps - 1];
        for (int i = 0; i < PopupTutorials.Instance.dragLineSteps - 1; i++)
        {
            d[i] = i * (PopupTutorials.Instance.dragLineWidth / PopupTutorials.Instance.dragLineSteps);
        }
        _line.SetWidths(d);
        _line.smoothWidth = true;
        _line.Draw3D();
        _line.vectorObject.layer = LayerMask.NameToLayer("UILayer");
    }

    private List<Vector3> PointsInLine(Vector3 start, Vector3 end, float count)
    {
        List<Vector3> list = new List<Vector3>();
        float d = Vector3.Distance(start, end) / count;
        for (int i = 1; i <= count; i++)
        {
            list.Add(LerpByDistance(start, end, i * d));
        }
        return list;
    }

    private Vector3 LerpByDistance(Vector3 A, Vector3 B, float x)
    {
        return x * Vector3.Normalize(B - A) + A;
    }
	
	private void AddHand()
	{
        if(gestureType == GestureType.PinchZoom)
        {
            if (SystemInfo.deviceModel.ToLower().Contains("chromebook"))
            {
                _gesture = NGUITools.AddChild(ReferenceManagerStart.Instance.gesturesParent.gameObject, Resources.Load("gestures/altDrag") as GameObject);
            }
            else
            {
                _gesture = NGUITools.AddChild(ReferenceManagerStart.Instance.gesturesParent.gameObject, Resources.Load("gestures/altDrag") as GameObject) as GameObject;
                _gesture.GetComponent<UIWidget>().SetAnchor(ReferenceManagerStart.Instance.otherUICamera.gameObject);
            }
        }
        else if (gestureType == GestureType.PanCamera)
        {
            _gesture = NGUITools.AddChild(ReferenceManagerStart.Instance.gesturesParent.gameObject, Resources.Load("gestures/ctrlDrag") as GameObject) as GameObject;
            _gesture.GetComponent<Animator>().Play("glove_key_drag_square_anim");
            _gesture.GetComponent<UIWidget>().SetAnchor(ReferenceManagerStart.Instance.otherUICamera.gameObject);
        }
        else
        { 
            _gesture = NGUITools.AddChild(ReferenceManagerStart.Instance.gesturesParent.gameObject, Resources.Load("gestures/gloveTap") as GameObject) as GameObject;
            if (gestureType == GestureType.DoubleTapShape || gestureType == GestureType.DoubleTapPlatform)
            {
                _gesture.GetComponent<Animator>().Play("doubleTap");
            }
        }

        Animator anim = _gesture.GetComponent<Animator>();
        if (anim == null) anim = _gesture.GetComponentInChildren<Animator>();

        if (gestureType.ToString().StartsWith("Drag"))
        {
            anim.enabled = false;
        }

        if (reverse)
            anim.Play("reverse");

        _animStart = Time.time;
	}

    private void RemoveHand()
	{
		if (_line != null) Destroy(_line.vectorObject);
		Destroy(_gesture);
	}

    private Vector3 GetShapeToSelectPosition(bool skipLocked = true)
    {
        for (int i = 0; i < ShapeManager.Instance.shapeCanvas.shapes.Count; i++)
        {
            var shapeView = ShapeManager.Instance.shapeCanvas.shapes[i].GetComponent<ViewShape>();
            if (!skipLocked || (!PopupTutorials.Instance.ActiveTutorial.lockShapeIds.Contains(shapeView.dataModelShape.modelBase.shapeID)))
            {
                if (gestureType != GestureType.DragShapeToTarget || ShapeManager.Instance.selectedShapes.Contains(shapeView.gameObject))
                {
                    if (target == -1 || shapeView.dataModelShape.modelBase.shapeID == this.target)
                    {
                        if (_advance && _advance.action == AdvanceTutorialOnAction.ActionType.DragAllShapesIntoArea)
                        {
                            if (_advance.GetComponent<BoxCollider>().bounds.Contains(ShapeManager.Instance.shapeCanvas.shapes[i].transform.position))
                            {
                                continue;
                            }
                        }

                        if (shapeView.dataModelShape.modelBase.shapeID == target)
                        {
                            var mat = ShapeManager.Instance.shapeCanvas.shapes[i].transform.localToWorldMatrix;
                            var localCenter = mat.MultiplyPoint(shapeView.meshForDisplay.bounds.center);
                            return (localCenter);
                        }
                        else if (shapeView.dataModelShape.modelBase.isGroupKing || shapeView.dataModelShape.modelBase.shapeID == this.target)
                        {
                            var kingCenter = ShapeManager.Instance.shapeCanvas.GetWorldCenterOfGroupedShapes(shapeView.dataModelShape.modelBase.groupUID);
                            return kingCenter;
                        }
                    }
                }
            }
        }

        return Vector3.zero;
    }

    private bool ShapeInDesignatedArea(GameObject shape)
    {
        AdvanceTutorialOnAction advance = GetComponentInChildren<AdvanceTutorialOnAction>();
        if (advance && advance.action == AdvanceTutorialOnAction.ActionType.DragAllShapesIntoArea)
        {
            var viewShape = shape.GetComponent<ViewShape>();
            if (viewShape.dataModelShape.modelBase.groupUID != string.Empty)
            {
                shape = ShapeManager.Instance.GetGroupKing(viewShape.dataModelShape.modelBase.groupUID); 
            }
            if (advance.GetComponent<BoxCollider>().bounds.Contains(shape.transform.position))
            {
                return true; 
            }
            else
            {
                return false;
            }
        }

        return false;
    }
}
