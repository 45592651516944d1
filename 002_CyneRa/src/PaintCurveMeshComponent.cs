/*
 * Lets the user draw tube-shaped curves onto a loaded model by dragging, and keeps them as a
 * Doodle. doodle.curves and curveGameObjects are parallel lists that every add, delete, undo and
 * clear updates at the same index. A drag starts in OnTouchBegan where the touch ray hits the main
 * object. Update then smooths the touch, adds points and rebuilds the mesh. OnTouchEnded keeps the
 * curve or, with fewer than two points, treats the touch as a tap that selects a curve. Start
 * creates the lists, so it must run before touches or LoadDoodle arrive.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using FSA;
using System;
using System.Xml.Serialization;

public class PaintCurveMeshComponent : MonoBehaviour 
{
	public delegate void SelectedCurve(Vector2 pos);
	public event SelectedCurve OnSelectedCurve;

	public delegate void UnselectedCurve();
	public event UnselectedCurve OnUnselectedCurve;

	public string[] iconNames;

	public Material material;
	public Material selectedMaterial;
	public LayerMask mainObjectLayerMask;
	public int curveLayer;
	public string scene = "DoodlerOcto";

	public Camera cam;
	/// <summary>
	/// Inverse of screen DPI, turning pixel movement into inches so touch speed is measured in
	/// inches per second.
	/// </summary>
	float invDPI;

	/// <summary>
	/// Id of the touch drawing the current curve, or -1 when no stroke is in progress; only one
	/// stroke runs at a time.
	/// </summary>
	int gestureId = -1;
	/// <summary>
	/// -1 when nothing is selected; otherwise an index valid in both doodle.curves and
	/// curveGameObjects.
	/// </summary>
	int selectedIndex = -1;

	AsyncOperation ao;

	Transform curveParent;
	Transform mainObjectParent;

	ArrayCache cache;
	Doodle doodle;
	FSA.Curve3 currentCurve;
	GameObject currentGO;
	
	public bool IsCurveSelected
	{
		get { return selectedIndex >= 0; }
	}
	
	GameObject CreateCurveGO()
	{
        // Each new curve object stamps the current design's lastChange with the current tick
        // count.
        ShapeManager.Instance.GetDesign().lastChange = System.DateTime.Now.Ticks;

        GameObject go = new GameObject("Curve")
        {
            layer = curveLayer,
            transform =
            {
                parent = curveParent,
                localRotation = Quaternion.identity,
                localPosition = Vector3.zero,
                localScale = Vector3.one
            }
        };

        go.AddComponent<MeshFilter>();
		go.AddComponent<MeshRenderer>();
		// The collider gets its mesh only after the tube mesh is built: at the end of a stroke or
		// after a successful load.
		go.AddComponent<MeshCollider>();

		MeshFilter filter = go.GetComponent<MeshFilter>();
		Mesh m = new Mesh();
		m.name = "Doodler PCMC";
		// Marked dynamic because Update rewrites this mesh after every added point while drawing.
		m.MarkDynamic();
		filter.sharedMesh = m;

		MeshRenderer renderer = go.GetComponent<MeshRenderer>();
		renderer.sharedMaterial = material;

		return go;
	}
	
	Vector2 touchPos;
	Vector2 filteredTouchPos;

	float touchSpeed;
	float filteredTouchSpeed;

	Vector3 lastPt;
	
	List<GameObject> curveGameObjects;

	public Doodle Doodle
	{
		get { return doodle; }
	}

	public void LoadDoodle(Doodle d)
	{
		// Existing curves and objects are cleared first; curves are then added back in order, each
		// as its own copy.
		ClearCurves();

		foreach (var c in d.curves)
		{
			GameObject go = CreateCurveGO();

			MeshFilter f = go.GetComponent<MeshFilter>();
			
			float estLength = c.LengthAt(1.0f);
			// Curves whose tube mesh fails are left out of both lists, so the loaded doodle can
			// hold fewer curves than d, and their empty objects are destroyed.
			bool success = c.TubeMesh(cache, f.sharedMesh, (int)(estLength), 6, 1.5f, 1.0f, 1.0f, 0);
			if (success) {
				go.GetComponent<MeshCollider>().sharedMesh = f.sharedMesh;
			
				doodle.curves.Add(new FSA.Curve3(c));
				curveGameObjects.Add(go);
			}
			else
			{
				Destroy(f.sharedMesh);
				Destroy(go);
			}
		}
		
		// Passing false makes LoadModel take d.scene as a scene name rather than an icon name.
		LoadModel(d.scene, false);
	}

	public void ClearModel()
	{
		for (int i = mainObjectParent.childCount - 1; i >= 0; i--)
		{
			Destroy(mainObjectParent.GetChild(i).gameObject);
		}
	}

	public void LoadModel(string input, bool icon = true)
	{
		if (icon)
		{
			// Unknown icon names fall back to DoodlerPlaque, as does a null or empty scene name
			// below.
			switch (input)
			{
				case "octo_icon":
					scene = "DoodlerOcto";
					break;
				case "cone_icon":
					scene = "DoodlerCone";
					break;
				case "cube_icon":
					scene = "DoodlerCube";
					break;
				case "luggageTag_icon":
					scene = "DoodlerLuggageTag";
					break;
				case "plaque_icon":
					scene = "DoodlerPlaque";
					break;
				case "bearing_icon":
					scene = "DoodlerBearing";
					break;
				case "doll_icon":
					scene = "DoodlerDoll";
					break;
				case "elephant_icon":
					scene = "DoodlerElephant";
					break;
				case "elf_head_icon":
					scene = "DoodlerElfHead";
					break;
				case "moai_icon":
					scene = "DoodlerMoai";
					break;
				case "neko_icon":
					scene = "DoodlerNeko";
					break;
				case "squirrel_icon":
					scene = "DoodlerSquirrel";
					break;
				case "treefrog_icon":
					scene = "DoodlerTreeFrog";
					break;
				default:
					scene = "DoodlerPlaque";
					break;
			}
		}
		else
		{
			scene = input;
			if (scene == null || scene.Length == 0)
			{
				Debug.Log("Empty scene type for doodler");
				scene = "DoodlerPlaque";
			}
		}

		Debug.Log("Scene type for doodler is '" + scene + "' input '" + input + "'");

		DesignInfo design = ShapeManager.Instance.GetDesign();
		if (design != null)
		{
			design.lastChange = System.DateTime.Now.Ticks;
		}

		StartCoroutine(ProcessLoadModel());
	}

	IEnumerator ProcessLoadModel()
	{
		ShapeManager.Instance.ShowLoadingIndicator(false);

		DateTime loadStart = DateTime.Now;
		bool success = true;

		// With a Pro license the additive load is asynchronous and gives up after two minutes,
		// sending the design to SkipCurrentDesign. Otherwise the load is synchronous, and this
		// waits with no time limit until a 'Doodler Model' object with at least one child exists.
		if (Application.HasProLicense())
		{
			ao = Application.LoadLevelAdditiveAsync(scene);
			
			while (!ao.isDone && (DateTime.Now - loadStart).TotalMinutes < 2)
			{
				Debug.Log("Loading " + scene + ": " + ao.progress);
				yield return null;
			}

			if (!ao.isDone)
			{
				success = false;
			}
		}
		else
		{
			Application.LoadLevelAdditive(scene);
			
			while (!GameObject.Find("Doodler Model"))
			{
				yield return null;
			}
			
			while (GameObject.Find("Doodler Model").transform.childCount < 1)
			{
				yield return null;
			}
		}

		if (success)
		{
			ContinueLoadModel();
		}
		else
		{
			ProductCreator.Instance.SkipCurrentDesign("ProcessLoadModel", "Error loading doodler model scene", null);
		}

		// The indicator is hidden on both the success and the timeout path.
		ShapeManager.Instance.HideLoadingIndicator();
	}

	void ContinueLoadModel()
	{
		ClearModel();

		// The loaded scene's root is found by name; its first child becomes the model, and the
		// emptied root is destroyed so the next load's Find returns the new root.
		GameObject oldDoodleOBJ = GameObject.Find("Doodler Model");
		GameObject doodleOBJ = oldDoodleOBJ.transform.GetChild(0).gameObject;

		doodleOBJ.transform.parent = mainObjectParent;
		doodleOBJ.layer = LayerMask.NameToLayer ("SaveOptionLayer");

		doodle.scene = scene;
		
		// Rotation becomes x=0, y=180, z = previous y minus 180; for a previous y of 180, z
		// becomes 0.
		doodleOBJ.transform.localEulerAngles = new Vector3(0, 180, doodleOBJ.transform.localEulerAngles.y - 180);

		if (oldDoodleOBJ != null)
		{
			Destroy(oldDoodleOBJ);
		}

		if (SocialManager.Instance.isImageMaker)
		{
			Debug.Log("Invoking FinishLoadingDesign");
			ProductCreator.Instance.SendMessage("FinishLoadingDesign", SceneTypes.makeDoodler);
		}
	}
	
	public void DeleteSelection(bool bDelete=true)
	{
		if (selectedIndex >= 0 && bDelete)
		{
			// The same index is removed from both lists to keep them aligned; selectedIndex is
			// reset without raising OnUnselectedCurve.
			doodle.curves.RemoveAt(selectedIndex);
			Destroy(curveGameObjects[selectedIndex]);
			curveGameObjects.RemoveAt(selectedIndex);

			if (PerfManager.Instance.IsLowMemoryDevice())
			{
				Resources.UnloadUnusedAssets();
			}

			selectedIndex = -1;
		}
	}

	public void ClearSelection()
	{
		if (selectedIndex >= 0)
		{
			// Restores the normal material before forgetting the index, and raises
			// OnUnselectedCurve only when a selection existed.
			if (curveGameObjects.Count > 0)
			{
				curveGameObjects[selectedIndex].GetComponent<Renderer>().material = material;
				selectedIndex = -1;

				if (OnUnselectedCurve != null)
				{
					OnUnselectedCurve();
				}
			}
		}
	}

	// Use this for initialization
	void Start()
	{
		if (Screen.dpi == 0)
		{
			invDPI = 1.0f / 72f; //assuming every desktop environment is set to 72 dpi
		}
		else
		{
			invDPI = 1.0f / Screen.dpi;
		}

		doodle = new Doodle();
		curveParent = transform.Find("Curves");
		mainObjectParent = transform.Find("MainObject");
		cache = new ArrayCache();
		curveGameObjects = new List<GameObject>();
	}

	void OnEnable()
	{
		BasicTouch.OnTouchBegan += OnTouchBegan;
		BasicTouch.OnTouchMoved += OnTouchMoved;
		BasicTouch.OnTouchEnded += OnTouchEnded;
	}

	void OnDisable()
	{
		BasicTouch.OnTouchBegan -= OnTouchBegan;
		BasicTouch.OnTouchMoved -= OnTouchMoved;
		BasicTouch.OnTouchEnded -= OnTouchEnded;
	}
	
	void OnDestroy()
	{
		BasicTouch.OnTouchBegan -= OnTouchBegan;
		BasicTouch.OnTouchMoved -= OnTouchMoved;
		BasicTouch.OnTouchEnded -= OnTouchEnded;
	}

	void OnTouchBegan(BasicGesture gesture)
	{
		if (DesignManager.Instance.currentModule == EnuDesignType.Competition)
		{
			return;
		}

		if (gestureId < 0)
		{
			// Both filtered values restart at the new touch. Speed starts at 5, which gives the
			// first point a size of 1 through the formula below.
			touchPos = gesture.position;

			filteredTouchPos = touchPos;
			touchSpeed = 5;
			filteredTouchSpeed = 5;

			Ray r = cam.ScreenPointToRay(touchPos);
			RaycastHit rh;
			// A stroke starts only when the ray hits the main object layer within 1000 units and
			// no popup is open.
			if(Physics.Raycast(r.origin, r.direction, out rh, 1000, mainObjectLayerMask) && PopupManager.Instance.CurrentPopup == null)
			{
				ClearSelection();


				gestureId = gesture.id;
				currentGO = CreateCurveGO();
				Curve3 c = new Curve3();

                c.LengthSamples = 200;
				c.isLoop = false;
				
				currentCurve = c;
				
				lastPt = rh.point;
				
				
				// Size shrinks as speed rises: speed at or below 1 gives s=1 and size 2, speed 3
				// gives s=0.5 and size 1.25, and speed 5 or more gives size 1.
				float s = 1 - Mathf.Clamp((filteredTouchSpeed - 1.0f) / 4.0f, 0.0f, 1.0f);
				c.AddPoint(rh.point, rh.normal, Mathf.Lerp(1.0f, 2.0f, s * s));  
			}
		}
	}

	void OnTouchMoved(BasicGesture gesture)
	{
		if (DesignManager.Instance.currentModule == EnuDesignType.Competition)
		{
			return;
		}

		if (gesture.id == gestureId)
		{
			// Only the raw position is stored here; smoothing and point adding happen in Update.
			touchPos = gesture.position;
		}
	}

	public void SelectCurve(int index, Vector2 touchPos)
	{
		selectedIndex = index;
		curveGameObjects[selectedIndex].GetComponent<Renderer>().material = selectedMaterial;
		if (OnSelectedCurve != null)
		{
			OnSelectedCurve(touchPos);
		}
	}

	void OnTouchEnded(BasicGesture gesture)
	{
		if (DesignManager.Instance.currentModule == EnuDesignType.Competition)
		{
			return;
		}

		if (gesture.id == gestureId)
		{
			gestureId = -1;

			// Fewer than two points means a tap: the unused curve object is destroyed and the tap
			// is tested against existing curves.
			if (currentCurve.Count < 2)
			{
				Destroy(currentGO.GetComponent<MeshFilter>().sharedMesh);
				Destroy(currentGO);
				if (PerfManager.Instance.IsLowMemoryDevice())
				{
					Resources.UnloadUnusedAssets();
				}

				RaycastHit rh;
				Ray r = cam.ScreenPointToRay(filteredTouchPos);

                int mask = 1 << curveLayer;

                bool result = Physics.Raycast(r.origin, r.direction, out rh, 1000, mask);

                if (!result)
				{
					// If the thin ray misses, a sphere cast of radius 4 is tried, so a tap near
					// but not on a curve can still select it.
					result = Physics.SphereCast(r.origin, 4f, r.direction, out rh, 1000, mask);
				}

				if (result)
				{
					GameObject selectedGO = rh.collider.gameObject;
					// IndexOf maps the hit collider back to its slot, so only tracked curves can
					// be selected.
					int index = curveGameObjects.IndexOf( selectedGO );
					if (index >= 0)
					{
						ClearSelection();
						SelectCurve(index, filteredTouchPos);
					}
				}
			}
			else
			{
				ClearSelection();

				MeshFilter f = currentGO.GetComponent<MeshFilter>();
				
				f.sharedMesh.RecalculateBounds();

				currentGO.GetComponent<MeshCollider>().sharedMesh = f.sharedMesh;

				// The finished curve is appended to both lists at the same index.
				doodle.curves.Add(currentCurve);
				curveGameObjects.Add(currentGO);
			}

			currentGO = null;
			currentCurve = null;
		}
		else
		{
			// A touch that is not the drawing gesture clears the selection unless a desktop drag
			// has started.
			if (!DesktopInputManager.Instance.isDragStarted)
			{
				ClearSelection();
			}
		}

	}

	public void ClearCurves(bool bClear=true)
	{
		if (bClear)
		{
			// The selection is cleared before the objects are destroyed, while its renderer still
			// exists.
			ClearSelection();
			foreach (GameObject g in curveGameObjects)
			{
				Destroy(g);
			}
			curveGameObjects.Clear();
			doodle.curves.Clear();

			if (PerfManager.Instance.IsLowMemoryDevice())
			{
				Resources.UnloadUnusedAssets();
			}	
		}
	}

   
	
	// Update is called once per frame
	void Update()
	{
		if (gestureId >= 0)
		{
			float lerp = 0.6f;

			//Calculate touch speed;

			Vector2 prevFilteredTouchPos = filteredTouchPos;
			// Exponential smoothing with lerp 0.6: each frame keeps 40% of the old filtered
			// position and adds 60% of the raw one, and speed is smoothed the same way.
			filteredTouchPos = (1 - lerp) * filteredTouchPos + lerp * touchPos;
			touchSpeed = ((filteredTouchPos - prevFilteredTouchPos) * invDPI / Time.deltaTime).magnitude;
			filteredTouchSpeed = (1 - lerp) * filteredTouchSpeed + lerp * touchSpeed;

			Ray r = cam.ScreenPointToRay(filteredTouchPos);
			RaycastHit rh;
			if (Physics.Raycast(r.origin, r.direction, out rh, 1000, mainObjectLayerMask))
			{
				// A point is added only once the hit has moved at least sqrt(0.3), about 0.55
				// units, from the last added point.
				if ((lastPt - rh.point).sqrMagnitude >= 0.3f) {

					float s = 1 - Mathf.Clamp((filteredTouchSpeed - 1.0f) / 4.0f, 0.0f, 1.0f);
					currentCurve.AddPoint(rh.point, rh.normal, Mathf.Lerp(1.0f, 2.0f, s * s));
					lastPt = rh.point;
					
					MeshFilter f = currentGO.GetComponent<MeshFilter>();


					float estLength = currentCurve.LengthAt(1.0f);
					// The length estimate is floored at 10 before being passed to TubeMesh, so
					// short strokes still get that minimum value.
					if (estLength < 10) estLength = 10;

					currentCurve.TubeMesh(cache, f.sharedMesh, (int)(estLength), 6, 1.5f, 1.0f, 1.0f, 0);
				}
			}
		}
	}

	public void Undo()
	{
		if (doodle.curves.Count > 0)
		{
			int index = doodle.curves.Count - 1;
			// Clearing the selection first, when the last curve is the selected one, keeps
			// selectedIndex from pointing past the end after removal.
			if (index == selectedIndex)
			{
				ClearSelection();
			}

			doodle.curves.RemoveAt(index);
			Destroy(curveGameObjects[index]);
			curveGameObjects.RemoveAt(index);

			if (PerfManager.Instance.IsLowMemoryDevice())
			{
				Resources.UnloadUnusedAssets();
			}
		}
	}
}
