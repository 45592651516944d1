/*
 * Displays one shape of a design in the scene and keeps its GameObject in step with the
 * DataModelShape and DataModelMesh it holds. A mesh change raised by DataModelMesh reaches
 * OnMeshChanged, which rebuilds the display and collision meshes and then evaluates the shape. The
 * editing methods (Move, Scale, Rotate, Extrude, the colour and gradient setters) write to the
 * data model first and then call EvaluateShape, which sets the transform, vertices, gear parts,
 * material and colliders for a given time. When no shape action is running, evaluation hands off
 * to ProcessAfterMegafiers, which runs boolean CSG operations over the collision objects of
 * overlapping shapes. The static allViewShapes list, progressBar and cancelCSG flag are shared by
 * every instance, while highlights, wireframes and pin subtractors are child objects owned by each
 * view.
 */
using DataModel;
using CSGObject = CsgUnityMaster.CSGObject;
using DG.Tweening;
using SmartLocalization;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Vectrosity;
using Object = UnityEngine.Object;

public class ViewShape : MonoBehaviour
{
	// List of all view shapes created
	public static List<ViewShape> allViewShapes;

	/// <summary>
	/// Set in SetupView to the current DateTime tick count, written as a decimal string.
	/// </summary>
	public string timestampID;
	/// <summary>
	/// Cached in both Awake and SetupView so the editing methods can write the position, rotation
	/// and scale without looking the transform up again.
	/// </summary>
	public Transform _transform;

	// The live reference to the model
	public DataModelShape dataModelShape;
	/// <summary>
	/// The mesh data whose onMeshChangedE event drives OnMeshChanged. SetMeshInfo moves the
	/// subscription from the old mesh to the new one, and OnEnable, OnDisable and OnDestroy keep it
	/// matched to the component's enabled state.
	/// </summary>
	public DataModelMesh dataModelMesh;
	/// <summary>
	/// Generated by MeshManager.GenerateMesh in OnMeshChanged. This component destroys the previous
	/// mesh each time it is replaced, and again in OnDestroy. If EvaluateShapeCo finds that it
	/// differs from the MeshFilter's shared mesh, it destroys it and adopts the filter's mesh
	/// instead.
	/// </summary>
	public Mesh meshForDisplay;
	/// <summary>
	/// Objects currently overlapping this shape's trigger while it is selected. Each add keeps the
	/// list sorted ascending by the minimum z of the object's collider bounds.
	/// </summary>
	private List<GameObject> collidingObjects = new List<GameObject>();
	/// <summary>
	/// For gears this is the same instance as meshForDisplay; otherwise it is a separate mesh built
	/// from a clone of the mesh data. Every destroy site checks that the two differ, so a shared
	/// mesh is destroyed only once.
	/// </summary>
	public Mesh meshForCollision;
	/// <summary>
	/// Child object named "&lt;meshName&gt; Collision" on the Shapes layer, with its renderer
	/// disabled. CSG operations run on this object rather than on the visible shape.
	/// </summary>
	public GameObject collisionObject;
	public bool gearPinholesVisible = true;
	/// <summary>
	/// For gears, UpdatePinSubtractorPositions writes indices 0, 1 and 2, so three entries must
	/// exist. For other shapes there is one entry per attachment point of the mesh.
	/// </summary>
	public List<GameObject> pinSubtractors = new List<GameObject>();
	public List<ViewShape> connectedShapes = new List<ViewShape>();
	public List<ConnectingRod> connectingRods = new List<ConnectingRod>();
	public GameObject wireframeObject = null;

	public GameObject highlight = null;
	public VectorLine helpLine = null;
	public bool gearNeedsPinholeRefresh = false;
	public bool gearMeshUpdated = false;
	public bool aligningGearInProgress = false;
	public bool csgInProgress = false;
	[HideInInspector]
	public GFGearGen _gearGen;
	public int[] connectedPinholes;
	/// <summary>
	/// Stores the hinge index passed to CreateWorldPin.
	/// </summary>
	public int worldHingeIndex;
	private GameObject worldPin = null;
	private GameObject _pinBase = null;
	private GameObject _pinTop = null;
	/// <summary>
	/// Copied from SetupView's createCollision argument. It decides whether OnMeshChanged builds a
	/// collision mesh and whether EvaluateShapeCo attaches a MeshCollider.
	/// </summary>
	private bool shouldCreateCollision = true;
	/// <summary>
	/// Set true once ProcessAfterMegafiers runs a visible CSG pass, and cleared by
	/// CreateCollisionMesh. While it is true, EvaluateShapeCo leaves meshForCollision alone so the
	/// CSG result is not overwritten, and ActionBegun rebuilds a plain collision mesh.
	/// </summary>
	public bool appliedCSG = false;
	/// <summary>
	/// Set by CsgProgressHandler when the CSG library reports an error. ProcessAfterMegafiers reads
	/// it after the group union to decide whether to abort.
	/// </summary>
	private bool errorInCSG = false;

	// Highlight mesh outlining constants
	public float _pulseSpeed = 2.0f;
	public float _colourPulseDifference = 0.2f;
	public float _pulseThreshold = 0.8f;
	/// <summary>
	/// Divided by the length of the mesh bounds diagonal to give _OutlineScale. For example, 0.008
	/// divided by a diagonal of 4 gives 0.002, so larger shapes get a proportionally thinner scale
	/// factor.
	/// </summary>
	public float _outlineSizeMultiplier = 0.008f;

	// Signals that we need to update the collider but don't want to do it every frame
	private bool colliderNeedsUpdating = false;

	// If true, mesh isn't loaded so shape isn't really initialised (we need to wait for CGAL results to come back)
	public bool evaluationPending = false;

	/// <summary>
	/// Names the boolean modifier that has claimed this shape as an operand. While it is not None,
	/// ProcessAfterMegafiers will not start a CSG pass from this shape, and other shapes' passes
	/// leave it out.
	/// </summary>
	public ModifierType mergedByCSG = ModifierType.None;

	// Material info
	[HideInInspector]
	public float currentOutlineWidth = 0.5f;
	[HideInInspector]
	public Color currentColorOutline = Color.black;
	[HideInInspector]
	public float currentTexScaleX = 0.5f;
	[HideInInspector]
	public float currentTexScaleY = 0.5f;
	/// <summary>
	/// Captured in SetupView after OnMeshChanged has filled one material slot per submesh. Pin
	/// subtractor removal and RemoveModifier restore these after CSG has replaced the renderer's
	/// materials.
	/// </summary>
	public Material[] currentMaterials;
	/// <summary>
	/// currentScale and the two matrices below it are filled by DataModelShape.GetComponents in
	/// EvaluateShapeCo. They are combined as scale × shear × extra to transform mesh vertices and
	/// attachment points.
	/// </summary>
	public Vector3 currentScale;
	public Matrix4x4 currentShearMatrix;
	public Matrix4x4 currentExtraMatrix;
	/// <summary>
	/// lastFinalMatrix and lastScale are recorded at the end of each evaluation.
	/// </summary>
	public Matrix4x4 lastFinalMatrix;
	public Vector3 lastScale;

	// PULSE
	public float flash = 0.5f;
	/// <summary>
	/// Handle of the running FlashOutlineCoroutine, kept so that a new flash, or StopFlashOutline,
	/// can stop the old one.
	/// </summary>
	private IEnumerator _flashOutlineCoroutine = null;

	
	[HideInInspector]
	public float currentGradRamp = 0.0f;
	[HideInInspector]
	public float currentGradTexRamp = 0.0f;
	[HideInInspector]
	public float currentTexOffsetX = 0.0f;
	[HideInInspector]
	public float currentTexOffsetY = 0.0f;
	public float zValue = 0.0f;

	/// <summary>
	/// A single progress bar shared by all shapes. EvaluateShapeCo creates it when a modifier is
	/// active, and it is deleted when progress reaches 1, on cancel, or when CSG is not shown.
	/// </summary>
	public static UploadProgressBar progressBar;
	/// <summary>
	/// Set by the progress bar's cancel callback, CancelCSG. The next CsgProgressHandler call from
	/// any shape consumes it and returns false.
	/// </summary>
	public static bool cancelCSG = false;

	/// <summary>
	/// Taken from Renderer.material in Awake. That call returns a per-renderer material instance,
	/// so the outline and stencil values set later affect only this shape.
	/// </summary>
	private Material _mat;

	/// <summary>
	/// True once _gearGen is assigned. EvaluateShapeCo fills it from the GFGear component for
	/// meshes of type Gear, so it can read false before the first evaluation.
	/// </summary>
	public bool IsGear
	{
		get
		{
			if (_gearGen != null)
			{
				return true;
			}
			return false;
		}
	}

	/// <summary>
	/// This and the three gradient properties below read straight from dataModelShape.modelBase.
	/// Their setters further down write the same fields and re-evaluate.
	/// </summary>
	public GradientType GradientSelection
	{
		get
		{
			return dataModelShape.modelBase.baseGradient;
		}
	}

	public GradientType TextureGradientSelection
	{
		get
		{
			return dataModelShape.modelBase.textureGradient;
		}
	}

	public GradientOrientation GradientOrientation
	{
		get
		{
			return dataModelShape.modelBase.baseGradientOrientation;
		}
	}

	public GradientOrientation TextureGradientOrientation
	{
		get
		{
			return dataModelShape.modelBase.textureGradientOrientation;
		}
	}

	public bool isSelected = false;
	/// <summary>
	/// The setter applies the outline shader values before storing the flag, so the visual state
	/// and isSelected change together.
	/// </summary>
	public bool Selected
	{
		get
		{
			return isSelected;
		}
		set
		{
			SetShaderParams(value);
			isSelected = value;
		}
	}

	/// <summary>
	/// Starts from a zero-size box at the transform's position, so the result contains the pivot
	/// even when the mesh sits away from it.
	/// </summary>
	public Bounds GetWorldBounds()
	{
		Bounds bBounds = new Bounds(transform.position, Vector3.zero);

		return Encapsulate(bBounds);
	}

	/// <summary>
	/// Maps the eight corners of the local mesh bounds into world space and grows the box around
	/// them. For a rotated shape the result is the axis-aligned box around the rotated box, which
	/// can be larger than the vertices alone need. For example, a unit cube turned 45° about z
	/// spans about 1.414 in x.
	/// </summary>
	public Bounds Encapsulate(Bounds initial)
	{
		Bounds bBounds = meshForDisplay.bounds;
		initial.Encapsulate(transform.localToWorldMatrix.MultiplyPoint(bBounds.center + new Vector3(bBounds.extents.x, bBounds.extents.y, bBounds.extents.z)));
		initial.Encapsulate(transform.localToWorldMatrix.MultiplyPoint(bBounds.center + new Vector3(bBounds.extents.x, bBounds.extents.y, -bBounds.extents.z)));
		initial.Encapsulate(transform.localToWorldMatrix.MultiplyPoint(bBounds.center + new Vector3(bBounds.extents.x, -bBounds.extents.y, bBounds.extents.z)));
		initial.Encapsulate(transform.localToWorldMatrix.MultiplyPoint(bBounds.center + new Vector3(bBounds.extents.x, -bBounds.extents.y, -bBounds.extents.z)));
		initial.Encapsulate(transform.localToWorldMatrix.MultiplyPoint(bBounds.center + new Vector3(-bBounds.extents.x, bBounds.extents.y, bBounds.extents.z)));
		initial.Encapsulate(transform.localToWorldMatrix.MultiplyPoint(bBounds.center + new Vector3(-bBounds.extents.x, bBounds.extents.y, -bBounds.extents.z)));
		initial.Encapsulate(transform.localToWorldMatrix.MultiplyPoint(bBounds.center + new Vector3(-bBounds.extents.x, -bBounds.extents.y, bBounds.extents.z)));
		initial.Encapsulate(transform.localToWorldMatrix.MultiplyPoint(bBounds.center + new Vector3(-bBounds.extents.x, -bBounds.extents.y, -bBounds.extents.z)));
		return initial;
	}

	/// <summary>
	/// Registers the view in the shared static list, creating the list the first time any view
	/// wakes. It also makes sure a MeshRenderer exists before the material is assigned.
	/// </summary>
	private void Awake()
	{
		if (ViewShape.allViewShapes == null)
		{
			ViewShape.allViewShapes = new List<ViewShape>();
		}
		ViewShape.allViewShapes.Add(this);

		// Ensure we have the needed components
		if (gameObject.GetComponent<MeshRenderer>() == null)
		{
			gameObject.AddComponent<MeshRenderer>();
		}

		GetComponent<Renderer>().material = ShapeManager.Instance.materialMaker3DObject;
		_transform = gameObject.transform;
		// Reading .material right after assigning the shared maker material gives this renderer
		// its own copy, which SetShaderParams then edits.
		_mat = GetComponent<Renderer>().material;
	}

	/// <summary>
	/// Unsubscribes from the previous mesh before switching, so a stale mesh cannot call back into
	/// this view. It then runs OnMeshChanged at once to build the meshes for the new data.
	/// </summary>
	public void SetMeshInfo(DataModelMesh meshData)
	{
		if (dataModelMesh != null)
		{
			dataModelMesh.onMeshChangedE -= new DataModelMesh.MeshChangeHandler(OnMeshChanged);
		}

		dataModelMesh = meshData;
		dataModelMesh.onMeshChangedE += new DataModelMesh.MeshChangeHandler(OnMeshChanged);
		OnMeshChanged();
	}

	public DataModelMesh GetMeshInfo()
	{
		return dataModelMesh;
	}

	/// <summary>
	/// Returns without doing anything until Awake has cached the material. _OutlineRef is 1 +
	/// shapeID % 50, which falls in the range 1..50; shape 137, for example, gets 38.
	/// HighlightShape uses 51..100, so the two stencil sets do not overlap.
	/// </summary>
	private void SetShaderParams(bool selected)
	{
		if (_mat == null)
		{
			return;
		}

		int shapeID = dataModelShape.modelBase.shapeID;
		_mat.SetInt("_OutlineRef", 1 + shapeID % 50);		

		if (selected)
		{
			float fOutlineWidth = 0.1f;
			// Divides by the bounds diagonal, so a mesh with zero-size bounds produces an infinite
			// scale.
			float fOutlineScale = _outlineSizeMultiplier / meshForDisplay.bounds.size.magnitude;
			
			_mat.SetFloat("_OutlineWidth", fOutlineWidth);
			_mat.SetFloat("_OutlineScale", fOutlineScale);
			_mat.SetColor("_OutlineColor", (Color32)Colours.Instance.brightLime);
			_mat.SetInt("_StencilWrite", 255);
			Vector4 calculation = meshForDisplay.bounds.center;
			_mat.SetVector("_Pivot", calculation);
			// Selected shapes get their own render queue, 2000 + shapeID % 1000; shape 137, for
			// example, gets 2137. Deselecting puts the shape back at 2000 with a zero outline and
			// no stencil write.
			_mat.renderQueue = 2000 + (shapeID % 1000);
		}
		else
		{
			_mat.SetFloat("_OutlineWidth", 0.0f);
			_mat.SetFloat("_OutlineScale", 0.0f);
			_mat.SetInt("_StencilWrite", 0);
			_mat.renderQueue = 2000;
		}
	}

	/// <summary>
	/// Binds the view to its data shape and loads its mesh. importingMesh takes precedence over
	/// drawnShape, and otherwise MeshManager looks the mesh up by meshUID. The layer is chosen in
	/// this order: hidden gives CarouselMenu; drawn or imported gives ImportedMesh; unlocking gives
	/// Popups while a mesh reward is awaited and PopupScrollLayer otherwise; anything else gives
	/// Shapes.
	/// </summary>
	public void SetupView(DataModelShape dataShape, float fTime, bool importingMesh = false, bool unlockingShape = false, bool drawnShape = false, bool createCollision = true, bool hidden = false)
	{
		_transform = gameObject.transform;
		dataModelShape = dataShape;
		shouldCreateCollision = createCollision;

		DataModelMesh meshData = null;
		if (importingMesh)
		{
			meshData = MeshImporter.Instance.CurrentMesh;          
		}
		else if (drawnShape)
		{
			meshData = ShapeCapture.Instance.CurrentMesh;			
		}
		else
		{
			meshData = MeshManager.Instance.GetMeshData(dataShape.modelBase.meshUID);
		}

		if (hidden)
		{
			gameObject.layer = LayerMask.NameToLayer("CarouselMenu");
		}
		else
		{
			gameObject.layer = (drawnShape || importingMesh) ? LayerMask.NameToLayer("ImportedMesh") : unlockingShape ? ChallengeManager.Instance.awaitingMeshReward ? LayerMask.NameToLayer("Popups") : LayerMask.NameToLayer("PopupScrollLayer") : LayerMask.NameToLayer("Shapes");			
		}
		// The tag by which the mouse's hit is known as a shape (ShapeManager.FindMouseHoveredShape).
		gameObject.tag = "Layer";

		timestampID = DateTime.Now.Ticks.ToString();

		// Takes effect only when a caller has already assigned _gearGen. Setting the flag before
		// SetMeshInfo makes the first evaluation regenerate the gear mesh.
		if (IsGear)
		{
			gearMeshUpdated = true;
		}

		SetMeshInfo(meshData);

		// Read after SetMeshInfo, so it holds the one-material-per-submesh array that
		// OnMeshChanged assigned.
		currentMaterials = GetComponent<Renderer>().sharedMaterials;
		SetShaderParams(false);

		if (IsGear && _gearGen.gear == GearsManager.Instance.poweredGear)
		{
			dataModelShape.modelBase.hasPower = true;
		}

		// A shape already consumed by a boolean operation stays invisible, and its collider is
		// turned off.
		if (dataModelShape.modelBase.wasMergedByBoolean)
		{
			this.gameObject.GetComponent<Renderer>().enabled = false;

			if (this.gameObject.GetComponent<Collider>())
			{
				this.gameObject.GetComponent<Collider>().enabled = false;
			}
		}
	}

	/// <summary>
	/// Ignores duplicates on add, then re-sorts the whole list by collider bounds min z. Remove
	/// drops the first match. The found lists serve only as presence checks.
	/// </summary>
	public void AddRemoveCollisionObject(GameObject other, bool add)
	{
		if (add)
		{
			List<GameObject> found = collidingObjects.FindAll((GameObject go) => go == other);
			if (found.Count == 0)
			{
				collidingObjects.Add(other);
				collidingObjects = collidingObjects.OrderBy((GameObject go) =>
				{
					if (go.GetComponent<MeshCollider>() != null)
						return ((Collider)go.GetComponent<MeshCollider>()).bounds.min.z;
					else
						return go.GetComponent<Collider>().bounds.min.z;
				}).ToList();
			}
		}
		else
		{
			List<GameObject> found = collidingObjects.FindAll((GameObject go) => go == other);
			if (found.Count > 0)
			{
				collidingObjects.Remove(other);
			}
		}
	}

	/// <summary>
	/// Records overlaps only while this shape is in the selection. The enter and exit handlers act
	/// once for each matching selection entry.
	/// </summary>
	private void OnTriggerEnter(Collider other)
	{
		foreach (GameObject go in ShapeManager.Instance.selectedShapes)
		{
			if (transform.gameObject == go)
			{
				AddRemoveCollisionObject(other.gameObject, true);
			}
		}
	}

	private void OnTriggerExit(Collider other)
	{
		foreach (GameObject go in ShapeManager.Instance.selectedShapes)
		{
			if (transform.gameObject == go)
			{
				AddRemoveCollisionObject(other.gameObject, false);
			}
		}
	}

	/// <summary>
	/// Resubscribes on enable because OnDisable removed the handler. Before SetMeshInfo has run,
	/// dataModelMesh is null and nothing is subscribed.
	/// </summary>
	private void OnEnable()
	{
		if (dataModelMesh != null)
		{
			dataModelMesh.onMeshChangedE += new DataModelMesh.MeshChangeHandler(OnMeshChanged);
		}
	}

	private void OnDisable()
	{
		StopFlashOutline();

		if (dataModelMesh != null)
		{
			dataModelMesh.onMeshChangedE -= new DataModelMesh.MeshChangeHandler(OnMeshChanged);
		}
	}

	/// <summary>
	/// Destroys the filter's mesh when it is not the display mesh, then the display mesh, then the
	/// collision mesh only when it is a separate instance.
	/// </summary>
	private void OnDestroy()
	{
		if (dataModelMesh != null)
		{
			dataModelMesh.onMeshChangedE -= new DataModelMesh.MeshChangeHandler(OnMeshChanged);
		}

		if (gameObject.GetComponent<MeshFilter>().sharedMesh != meshForDisplay)
		{
			Destroy(gameObject.GetComponent<MeshFilter>().sharedMesh);
		}

		if (meshForDisplay != null)
		{
			Destroy(meshForDisplay);
		}

		if (meshForCollision != null && meshForCollision != meshForDisplay)
		{
			Destroy(meshForCollision);
		}
	}

	/// <summary>
	/// Gears reuse the display mesh for collision; other shapes get a fresh mesh built from a clone
	/// of the data. The collision child is created the first time and has only its mesh swapped
	/// after that. Any CSGObject left on it is removed and appliedCSG is cleared, so the next CSG
	/// pass starts from the unmodified shape.
	/// </summary>
	public void CreateCollisionMesh() // Called on mesh load, mesh evaluation and mesh change
	{
		if (IsGear)
		{
			meshForCollision = meshForDisplay;
		}
		else
		{
			if (meshForCollision != null && meshForCollision != meshForDisplay)
			{
				Destroy(meshForCollision);
			}
			meshForCollision = MeshManager.Instance.GetMesh(dataModelMesh.Clone());
		}

		if (collisionObject == null)
		{
			collisionObject = new GameObject(dataModelMesh.meshName + " Collision");
			collisionObject.transform.parent = transform;
			collisionObject.layer = LayerMask.NameToLayer("Shapes");
			collisionObject.AddComponent<MeshFilter>().mesh = meshForCollision;
			MeshRenderer meshRenderer = collisionObject.AddComponent<MeshRenderer>();
			meshRenderer.material = gameObject.GetComponent<MeshRenderer>().sharedMaterial;
			meshRenderer.enabled = false;
		}
		else
		{
			// Alter collision shape here
			collisionObject.GetComponent<MeshFilter>().mesh = meshForCollision;
			collisionObject.GetComponent<MeshRenderer>().enabled = false;
		}

		CSGObject csgObject = collisionObject.GetComponent<CSGObject>();
		if (csgObject != null)
		{
			Destroy(csgObject);
		}
		appliedCSG = false;
	}

	/// <summary>
	/// Renames the object "&lt;shapeID&gt;-&lt;meshName&gt;"; shape 12 with mesh "Star", for
	/// example, becomes "12-Star". It then splits oversized mesh data, generates a new display
	/// mesh, and destroys the old meshes only after the new one exists.
	/// </summary>
	public void OnMeshChanged() // Called when the mesh changes, then manually when we need to
	{
		gameObject.name = dataModelShape.modelBase.shapeID + "-" + dataModelMesh.meshName;

		if (dataModelMesh != null && dataModelMesh.vertices != null)
		{
			new BigMeshSplitter().Process(dataModelMesh);
		}

		// A z offset is generated only when a design is loaded and it is not a Curator design.
		bool generateZOffset = ShapeManager.Instance.GetDesign() != null && ShapeManager.Instance.GetDesign().designType != EnuDesignType.Curator;
		Mesh staticMesh = MeshManager.Instance.GenerateMesh(gameObject, dataModelMesh, generateZOffset);
		if (wireframeObject != null && meshForDisplay != null)
		{
			RemoveWireframeObject();
		}

		if (meshForDisplay != null)
		{
			Destroy(meshForDisplay);
		}

		if (meshForCollision != null && meshForCollision != meshForDisplay)
		{
			Destroy(meshForCollision);
		}

		meshForDisplay = staticMesh;

		Material commonMat = GetComponent<MeshRenderer>().sharedMaterial;
		// Gives every submesh the same shared material; a mesh with 3 submeshes, for example, gets
		// an array of 3 references to one material.
		Material[] commonMatArray = new Material[staticMesh.subMeshCount];
		for (int i = 0; i < commonMatArray.Length; i++)
		{
			commonMatArray[i] = commonMat;
		}
		GetComponent<MeshRenderer>().sharedMaterials = commonMatArray;

		if (shouldCreateCollision)
		{
			CreateCollisionMesh();
		}

		// Marked pending before evaluation. Evaluation, or a later CSG pass, clears the flag again
		// once the shape is usable.
		evaluationPending = true;

		
		// For some reason modifying the Z is so slow it blocks everything at the end? Do it here instead
		if (dataModelMesh.meshType == MeshType.Circle && dataModelShape.GetScale(ShapeManager.Instance.CurrentTime).z == 0)
		{
			// A circle with zero z scale is given the global extrusion depth instead. Extrude
			// calls EvaluateShape itself, so the else branch's evaluation is not needed here.
			Extrude(-ShapeManager.Instance.globalShapeExtrudeAmount, 0.0f);

		}
		else
		{
			EvaluateShape(ShapeManager.Instance.CurrentTime);
		}

		Vector2 scale = dataModelShape.GetScale(ShapeManager.Instance.CurrentTime);
		// When exactly one of x and y is negative, the shape is mirrored, and all three local
		// scale axes are negated. When both are negative the result is a plain rotation, so no
		// mirroring is applied.
		if ((scale.x < 0 && scale.y >= 0)
			|| (scale.x >= 0 && scale.y < 0))
		{
			_transform.localScale *= -1;
		}
	}

	/// <summary>
	/// Prepares a shape for interactive editing: the visible renderer comes back and the collision
	/// renderer is hidden. If a CSG result had been applied, the collision mesh is rebuilt from the
	/// data, dropping the boolean result until the next pass.
	/// </summary>
	public void ActionBegun()
	{
		if (dataModelShape.modelBase.wasMergedByBoolean)
		{
			return;
		}

		gameObject.GetComponent<Renderer>().enabled = true;

		if (collisionObject != null)
		{
			collisionObject.GetComponent<Renderer>().enabled = false;

			if (appliedCSG)
			{
				CreateCollisionMesh();
				collisionObject.GetComponent<MeshFilter>().mesh = meshForCollision;
			}
		}
	}

	/// <summary>
	/// Gears first refresh their own pin references; then every shape recomputes its pin
	/// dimensions.
	/// </summary>
	public void SetPinReferences(bool onGear, GameObject jrPinPosition = null)
	{
		if (onGear)
		{
			_gearGen.gear.SetPinReferences();
		}

		UpdatePinDimensions();
	}

	/// <summary>
	/// Uses the renderer's bounds after recalculating them. For example, with a z size of 2 and a
	/// pin base height of 0.5, bottom is (0,0,1), base is (0,0,-1.5) and pinSize is (0,0,2.1). Only
	/// gears with a pin are updated.
	/// </summary>
	public void UpdatePinDimensions()
	{
		Vector3 nonGearPinSize = GetBound(true).size;
		float pinBaseHeight = GearsManager.Instance.pinBaseHeight;
		if (IsGear && _gearGen.gear.pin != null)
		{
			Vector3 bottomPosition = new Vector3(0.0f, 0.0f, nonGearPinSize.z / 2);
			Vector3 basePosition = new Vector3(0.0f, 0.0f, -(nonGearPinSize.z / 2) - pinBaseHeight);
			Vector3 pinSize = basePosition + new Vector3(0.0f, 0.0f, 3.6f);
			_gearGen.gear.UpdatePinDimensions(basePosition, pinSize, bottomPosition);
		}
	}

	/// <summary>
	/// Any previous pin is destroyed before a new one is made. The prefab is created at the origin,
	/// turned 180° about x, and is expected to have children named "pin_top" and "pin_base".
	/// </summary>
	public void CreateWorldPin(int hingeIndex)
	{
		if (this.worldPin != null)
		{
			DestroyWorldPin();
		}
		
		worldHingeIndex = hingeIndex;
		this.worldPin = GameObject.Instantiate(GearsManager.Instance.pinWithJigsawBasePrefab, Vector3.zero, Quaternion.identity) as GameObject;
		worldPin.transform.localPosition = Vector3.zero;
		worldPin.transform.localEulerAngles = new Vector3(180, 0, 0);

		_pinTop = worldPin.transform.Find("pin_top").gameObject;
		_pinBase = worldPin.transform.Find("pin_base").gameObject;

		_pinBase.transform.localScale = Vector3.one;
		_pinTop.transform.localScale = Vector3.one;

		UpdatePinDimensions();
	}

	public void DestroyWorldPin()
	{
		if(worldPin == null)
		{
			return;
		}
		GameObject.Destroy(worldPin.gameObject);
		worldPin = null;
		_pinTop = null;
		_pinBase = null;
	}

	/// <summary>
	/// Returns the other end of the first joining or hinged rod attached to this shape, or null if
	/// there is none.
	/// </summary>
	public ViewShape GetJoinedShape()
	{
		List<ConnectingRod> rods = GearsManager.Instance.GetAllConnectingRodsToAndFromShape(this);
		foreach (ConnectingRod rod in rods)
		{
			if (rod.connectionType == ConnectingRod.ConnectionType.joiningRod || rod.connectionType == ConnectingRod.ConnectionType.hingedRod)
			{
				return (rod.viewOne == this) ? rod.viewTwo : rod.viewOne;
			}
		}
		return null;
	}

	public void OutputDebug(float fTime)
	{
	}

	/*
		Moves the shape by the delta vector with below-zero clamping
		Bounds-aware
	*/
	public void Move(Vector3 vDelta, float fTime, bool allowMoveBelowZeroZ = true, bool moveChildren = true)
	{
		// Any wireframe is dropped before the move.
		if (meshForDisplay != null && wireframeObject != null)
		{
			RemoveWireframeObject();
		}

		// The data model moves first and the transform is then read back from it, so the model
		// stays the source of the position.
		dataModelShape.Move(vDelta, fTime, moveChildren);
		_transform.localPosition = dataModelShape.GetPosition(fTime);

		// Gear meshing runs only for gears, not during an Extrude action, and not for meshes whose
		// name contains "custom".
		if (IsGear && ShapeManager.Instance.currentShapeAction != ShapeManager.ShapeActionType.Extrude
			&& !dataModelMesh.meshName.Contains("custom"))
		{
			GFGear gear = this.GetComponent<GFGear>();
			// -1 means no tooth count has been recorded yet, so the count from before the move is
			// captured only once per move sequence.
			if (gear.toothCountBeforeMove == -1)
			{
				gear.toothCountBeforeMove = dataModelShape.modelBase.toothCount;
			}

			// Find all gears, and just update them all
			foreach (GFGear otherGear in GearsManager.Instance.currentGearList)
			{
				// Don't compare with itself
				if (otherGear.view.dataModelMesh.meshName.Contains("custom") || gear == otherGear)
					continue;

				// Set gear touching state
				bool touching = gear.isTouching(otherGear);

				// Marks each other non-custom gear as connected or disconnected according to
				// whether it currently touches this one.
				if (touching)
				{
					GearsManager.Instance.SetShapesConnectedState(false, this, otherGear.view, true);
				}
				else
				{
					GearsManager.Instance.SetShapesConnectedState(false, this, otherGear.view, false);
				}
			}

			List<GFGear> touchingGears = _gearGen.gear.GetTouchingGears();

			ViewShape joinedShape = GetJoinedShape();
			GFGear joinedGear = joinedShape == null ? null : (joinedShape.IsGear ? joinedShape._gearGen.gear : null);

			ConnectingRod rod = joinedGear == null ? null : GearsManager.Instance.GetShapesConnectingRod(this, joinedShape);

			// Picks the touching gear whose transform is nearest and aligns this gear's teeth to
			// it.
			if (touchingGears.Count > 0)
			{
				GameObject closestGear = touchingGears[0].gameObject;

				foreach (GFGear g in touchingGears)
				{
					if (Vector3.Distance(this.gameObject.transform.position, g.transform.position) < Vector3.Distance(this.gameObject.transform.position, closestGear.transform.position))
						closestGear = g.gameObject;
				}

				gear.gearGen.Align(closestGear.GetComponent<GFGear>().gearGen);

				if (joinedGear != null && rod != null)
				{
					// The rod flag is true only when the joined gear turns the opposite way to the
					// nearest gear and the nearest gear is not the joined gear itself.
					rod.UpdatePlacement((joinedGear.CCW != closestGear.GetComponent<GFGear>().CCW) && closestGear != joinedGear.gameObject);
				}
			}
			else if (joinedGear != null && rod != null)
			{
				// With nothing touching, the rod is placed with true, and the joined gear copies
				// this gear's rotation if the two differ.
				rod.UpdatePlacement(true);

				if (transform.rotation != joinedGear.transform.rotation)
				{
					joinedGear.MatchRotation(gear);
				}
			}

			foreach (ConnectingRod cRod in GearsManager.Instance.GetAllConnectingRodsToAndFromShape(this))
			{
				cRod.RefreshMesh();
			}
		}
	}

	 /*
		Shears the shape by the delta vector with below-zero clamping
	*/
	public void Shear(Vector3 vCenter, Vector2 vShear, float fTime)
	{
		// The shear rotation is the group king's rotation combined with the look rotation of the
		// selection controls, so the shear follows the on-screen handles.
		ViewShape groupKingShape = ShapeManager.Instance.GetGroupKing("").GetComponent<ViewShape>();
		Quaternion rot = ShapeManager.Instance.GetGroupKing("").transform.rotation * Quaternion.LookRotation(ShapeManager.Instance.selectionControlsForwardNormalised, ShapeManager.Instance.selectionControlsUpNormalised);
		dataModelShape.Shear(vCenter, rot, vShear, fTime);
		colliderNeedsUpdating = true;
		EvaluateShape(fTime);
	}

	/*
		Scales the shape by the specified amount
	*/
	public void Scale(Vector3 vCenter, Vector3 vScale, bool bLocalScale, float fTime)
	{
		// Gears scale only their radius, by the x factor, clamped to the manager's limits. For
		// example, radius 2 × 1.5 gives 3, then the clamp applies. The rod to a joined gear is
		// re-placed according to whether pinholes still fit.
		if (dataModelMesh.meshType == MeshType.Gear)
		{
			dataModelShape.modelBase.gearRadius *= vScale.x;
			dataModelShape.modelBase.gearRadius = Mathf.Clamp(dataModelShape.modelBase.gearRadius, GearsManager.Instance.minimumGearRadius, GearsManager.Instance.maximumGearRadius);
			ViewShape joinedShape = GetJoinedShape();

			if(joinedShape != null && joinedShape.IsGear)
			{
				GFGear joinedGear = joinedShape._gearGen.gear;
				ConnectingRod rod = GearsManager.Instance.GetShapesConnectingRod(this, joinedShape);
				rod.UpdatePlacement(IsShapeLargeEnoughForPinholes());
			}
		}
		else
		{
			// Other shapes scale in the data model around vCenter, and their child shapes are
			// moved to keep their relative offsets.
			Quaternion rot = ShapeManager.Instance.GetGroupKing("").transform.rotation;
			dataModelShape.Scale(vCenter, rot, vScale, bLocalScale, fTime);
			ScaleAllChildShapes(vCenter, vScale, fTime);
		}

		colliderNeedsUpdating = true;
		EvaluateShape(fTime);

		// A factor that flips exactly one of x and y mirrors the shape, and localScale x and y are
		// negated while z is kept.
		if ((vScale.x < 0 && vScale.y >= 0)
			|| (vScale.x >= 0 && vScale.y < 0))
		{
			_transform.localScale = new Vector3(_transform.localScale.x * -1, _transform.localScale.y * -1, _transform.localScale.z);
		}
	}

	/// <summary>
	/// For each direct child (matching parentShapeID), takes the top-centre point of the child's
	/// mesh bounds and its offset from vCenter. It expresses that offset in this shape's local
	/// axes, scales it, converts it back to world, and moves the child by the difference. For
	/// example, a local offset of (2,0,0) scaled by (1.5,1,1) becomes (3,0,0), so the child moves
	/// by one unit along this shape's local x.
	/// </summary>
	public void ScaleAllChildShapes(Vector3 vCenter, Vector3 vScale, float fTime)
	{
		foreach (GameObject shapeGo in ShapeManager.Instance.shapeCanvas.shapes)
		{
			ViewShape viewShape = shapeGo.GetComponent<ViewShape>();
			if (viewShape.dataModelShape.modelBase.parentShapeID == dataModelShape.modelBase.shapeID)
			{
				Bounds shapeChildBounds = viewShape.meshForDisplay.bounds;
				Vector3 differenceFromParentToChild = shapeGo.transform.localToWorldMatrix.MultiplyPoint(shapeChildBounds.center + new Vector3(0.0f, 0.0f, shapeChildBounds.extents.z)) - vCenter;
				Vector3 asPerceivedFromParentNonScaleTransform = transform.worldToLocalMatrix.MultiplyVector(differenceFromParentToChild);
				asPerceivedFromParentNonScaleTransform.Scale(vScale);

				Vector3 adjustMove = transform.localToWorldMatrix.MultiplyVector(asPerceivedFromParentNonScaleTransform) - differenceFromParentToChild;
				viewShape.Move(adjustMove, fTime);
			}
		}
	}

	/*
		Rotates the shape by the specified amount 
	*/
	public void Rotate(Vector3 vCenter, float fRotation, float fTime)
	{
		Quaternion rot = ShapeManager.Instance.GetGroupKing("").transform.rotation;
		Quaternion shapeRot = Quaternion.AngleAxis(fRotation, -Vector3.forward);
		// The data model rotates about -forward relative to the group king. Children are turned by
		// the same angle about this shape's own world -forward axis.
		dataModelShape.Rotate(vCenter, rot, shapeRot, fTime);

		Quaternion worldRot = Quaternion.AngleAxis(fRotation, -this.transform.forward);
		RotateAllChildShapes(vCenter, worldRot, fTime);
		EvaluateShape(fTime);
	}
	
	/*
		Rotates the shape by the specified amount in the 3rd dimension
	*/
	public void Rotate3D(Vector3 vCenter, Quaternion worldRotation, float fTime)
	{
		// Turns the transform, then stores a snap rotation with the shape's own z rotation taken
		// back out. The shape is then moved by how far the rotation swings its pivot around
		// vCenter. Children are not moved by Move here (moveChildren is false), because
		// RotateAllChildShapes turns them.
		Vector3 differenceFromParentToChild = transform.position - vCenter;
		Quaternion resultRot = worldRotation * transform.rotation;
		transform.rotation = resultRot;
		float rotationZ = dataModelShape.GetRotation(fTime);
		Quaternion zQuat = resultRot * Quaternion.AngleAxis(-rotationZ, -Vector3.forward);
		SetSnapRotation(zQuat, fTime);

		Vector3 adjustMove = worldRotation * differenceFromParentToChild - differenceFromParentToChild;
		Move(adjustMove, fTime, true, false);

		RotateAllChildShapes(vCenter, worldRotation, fTime);
	}

	/*
		Rotates the shape by the specified amount in the 3rd dimension
	*/
	public void Rotate3DEuler(Vector3 vCenter, Vector3 worldEuler, float fTime)
	{
		// Returns at once when the target matches the current rotation. desiredRotation is the
		// world-space delta from the current to the target rotation, and it is used like
		// worldRotation in Rotate3D.
		Quaternion resultUnity = Quaternion.Euler(worldEuler);
		if(resultUnity == transform.rotation)
		{
			return;
		}
		Quaternion startUnity = transform.rotation;

		Quaternion desiredRotation = resultUnity * Quaternion.Inverse(startUnity);
		
		Vector3 differenceFromParentToChild = transform.position - vCenter;
		Quaternion resultRot = desiredRotation * transform.rotation;
		transform.eulerAngles = worldEuler;
		if(transform.rotation != resultRot)
		{
			Debug.Log("WTF : " + resultRot + "," + transform.rotation);
		}

		float rotationZ = dataModelShape.GetRotation(fTime);
		Quaternion zQuat = resultRot * Quaternion.AngleAxis(-rotationZ, -Vector3.forward);
		SetSnapRotation(zQuat, fTime);

		Vector3 adjustMove = desiredRotation * differenceFromParentToChild - differenceFromParentToChild;
		Move(adjustMove, fTime, true, false);

		RotateAllChildShapes(vCenter, desiredRotation, fTime);
	}

	/// <summary>
	/// Each direct child's Rotate3D calls this method again, so the rotation spreads through the
	/// whole tree of descendants.
	/// </summary>
	public void RotateAllChildShapes(Vector3 vCenter, Quaternion worldRotation, float fTime)
	{
		foreach (GameObject shapeGo in ShapeManager.Instance.shapeCanvas.shapes)
		{
			ViewShape viewShape = shapeGo.GetComponent<ViewShape>();
			if (viewShape.dataModelShape.modelBase.parentShapeID == dataModelShape.modelBase.shapeID)
			{
				viewShape.Rotate3D(vCenter, worldRotation, fTime);
			}
		}
	}

	/*
		Scales the shape in the Z direction
	*/
	public float Extrude(float extrudeDelta, float fTime)
	{
		// Returns the change actually applied. For gears, thickness drops by the delta and is
		// clamped; thickness 1 with a delta of -0.5, for example, becomes 1.5 if the maximum
		// allows it, returning -0.5. For other shapes it returns the z scale change divided by 50;
		// z going from 10 to 12.5, for example, gives -0.05.
		float actualDelta = extrudeDelta;
		if (dataModelMesh.meshType == MeshType.Gear)
		{
			float thicknessBeforeChange = dataModelShape.modelBase.gearThickness;
			dataModelShape.modelBase.gearThickness -= extrudeDelta;
			dataModelShape.modelBase.gearThickness = Mathf.Clamp(dataModelShape.modelBase.gearThickness, GearsManager.Instance.minimumGearThickness, GearsManager.Instance.maximumGearThickness);
			float thicknessAfterChange = dataModelShape.modelBase.gearThickness;
			actualDelta = thicknessBeforeChange - thicknessAfterChange;
		}
		else
		{
			float zBeforeChange = dataModelShape.GetScale(fTime).z;
			float zResult = dataModelShape.Extrude(extrudeDelta, fTime);
			// Child shapes are scaled in z around this shape's position by the factor that the
			// data model returns.
			ScaleAllChildShapes(transform.position, new Vector3(1, 1, zResult), fTime);
			float zAfterChange = dataModelShape.GetScale(fTime).z;
			actualDelta = (zBeforeChange - zAfterChange) / 50.0f;
		}
		colliderNeedsUpdating = true;
		EvaluateShape(fTime);
		return actualDelta;
	}

	/*
		Raises the shape off the stage
	*/
	public void Raise(float raiseDelta, float fTime)
	{
		dataModelShape.Raise(raiseDelta, fTime);
		EvaluateShape(fTime);
	}

	/// <summary>
	/// The slider's GameObject name selects which tooth parameter to set. The value 0..1 maps
	/// linearly between the manager's minimum and maximum; for example, teeth 8..40 at 0.5 gives
	/// 24, and the int cast truncates fractions. Only the count slider updates its label.
	/// </summary>
	public void AdjustGearVariables(GameObject slider, float value, float fTime)
	{
		switch (slider.name)
		{
			case "Slider (Angle)":
				dataModelShape.modelBase.toothAngleOffset = GearsManager.Instance.minimumGearToothAngle + (value * (GearsManager.Instance.maximumGearToothAngle - GearsManager.Instance.minimumGearToothAngle));
				break;
			case "Slider (Width)":
				dataModelShape.modelBase.toothWidth = GearsManager.Instance.minimumGearToothWidth + (value * (GearsManager.Instance.maximumGearToothWidth - GearsManager.Instance.minimumGearToothWidth));
				break;
			case "Slider (Count)":
				dataModelShape.modelBase.toothCount = (int)(GearsManager.Instance.minimumGearTeeth + (value * (GearsManager.Instance.maximumGearTeeth - GearsManager.Instance.minimumGearTeeth)));
				slider.transform.Find("value_label").GetComponent<UILabel>().text = dataModelShape.modelBase.toothCount.ToString();
				break;
			case "Slider (Length)":
				dataModelShape.modelBase.toothLength = GearsManager.Instance.minimumGearToothLength + (value * (GearsManager.Instance.maximumGearToothLength - GearsManager.Instance.minimumGearToothLength));
				break;
			case "Slider (Skew)":
				dataModelShape.modelBase.toothSkew = GearsManager.Instance.minimumGearToothSkew + (value * (GearsManager.Instance.maximumGearToothSkew - GearsManager.Instance.minimumGearToothSkew));
				break;
			case "Slider (Valley)":
				dataModelShape.modelBase.toothValleySize = GearsManager.Instance.minimumGearToothValley + (value * (GearsManager.Instance.maximumGearToothValley - GearsManager.Instance.minimumGearToothValley));
				break;
			case "Slider (ValleyAngle)":
				dataModelShape.modelBase.toothValleyAngleOffset = GearsManager.Instance.minimumGearToothValleyAngle + (value * (GearsManager.Instance.maximumGearToothValleyAngle - GearsManager.Instance.minimumGearToothValleyAngle));
				break;
			case "Slider (Twist)":
				dataModelShape.modelBase.twistAngle = GearsManager.Instance.minimumGearToothTwist + (value * (GearsManager.Instance.maximumGearToothTwist - GearsManager.Instance.minimumGearToothTwist));
				break;

		}

		ShapeManager.Instance.currentShapeAction = ShapeManager.ShapeActionType.AdjustGear;
		ShapeManager.Instance.anyActionMade = true;
		// Pinholes are hidden and the gear is flagged for regeneration, so the evaluation below
		// rebuilds the mesh through GearMeshRefresh.
		gearPinholesVisible = false;
		gearMeshUpdated = true;

		EvaluateShape(fTime);
	}

	public GameObject AddWireframeObject(Transform shape, Mesh mesh, Material mat, float time = 0.0f)
	{
		// Refuses empty meshes and meshes with 65535 or more vertices, which is the 16-bit index
		// limit.
		if (mesh.vertexCount == 0 || mesh.vertexCount >= ushort.MaxValue)
		{
			Debug.Log("Attempted to add wireframe to empty mesh");
			return null;
		}

		GameObject lineObject = new GameObject();
		lineObject.name = "wireframe";
		// Parented with an identity local transform, so the wire mesh lies exactly over the shape.
		// It is also stored in this component's wireframeObject, whichever transform it was
		// parented to. A positive time schedules removal through Invoke.
		lineObject.transform.parent = shape;
		lineObject.transform.localPosition = Vector3.zero;
		lineObject.transform.localRotation = Quaternion.identity;
		lineObject.transform.localScale = Vector3.one;
		lineObject.layer = LayerMask.NameToLayer("Shapes");

		MeshRenderer meshRenderer = lineObject.AddComponent<MeshRenderer>();
		lineObject.AddComponent<MeshFilter>().sharedMesh = mesh;
		meshRenderer.material = mat;
		lineObject.AddComponent<TheAmazingWireframeGenerator>();
		wireframeObject = lineObject;

		if (time > 0.0f)
		{
			Invoke("RemoveWireframeObject", time);
		}

		return lineObject;
	}

	/// <summary>
	/// Releases the wire mesh that WireframeManager keyed to the display mesh, then destroys the
	/// wireframe object.
	/// </summary>
	public void RemoveWireframeObject()
	{
		if (wireframeObject != null)
		{
			WireframeManager.DestroyWireMesh(meshForDisplay);
			Destroy(wireframeObject);
			wireframeObject = null;
		}
	}

	/// <summary>
	/// Reuses an existing wireframe object, only swapping its material and reactivating it. The
	/// solid renderer is hidden so that only the wires show.
	/// </summary>
	public void ShowWireframe(Material mat)
	{
		if (wireframeObject == null)
		{
			wireframeObject = AddWireframeObject(this.transform, meshForDisplay, mat);
		}
		else
		{
			if (wireframeObject.GetComponent<MeshRenderer>().material != mat)
			{
				wireframeObject.GetComponent<MeshRenderer>().material = mat;
			}
			wireframeObject.SetActive(true);
		}

		this.gameObject.GetComponent<Renderer>().enabled = false;
	}

	/// <summary>
	/// Returns the shapeID of the shape flagged as group king for groupUID, or 0 if no shape
	/// matches.
	/// </summary>
	private int GetGroupKingShapeID(ShapeCanvas shapeCanvas, string groupUID)
	{
		foreach (KeyValuePair<int, GameObject> kvp in shapeCanvas.shapesDict)
		{
			ViewShape viewShape = kvp.Value.GetComponent<ViewShape>();

			if (viewShape.dataModelShape.modelBase.groupUID == groupUID && viewShape.dataModelShape.modelBase.isGroupKing)
			{
				return viewShape.dataModelShape.modelBase.shapeID;
			}
		}

		return 0;
	}

	/*
		Thin wrapper around highlight for GroupManager
	*/
	public Material HighlightShape(Material mat, bool renderShape, float time = 0, bool hideTotal = false, bool learn = false, bool offsetScale = false)
	{
		MeshFilter meshFilter;
		MeshRenderer meshRenderer;

		// The highlight is a child object created once and reused. It has no shadows, and it
		// shares the display mesh.
		if (highlight == null)
		{
			highlight = new GameObject();
			highlight.name = "highlight";
			highlight.transform.parent = this.transform;
			highlight.transform.localPosition = Vector3.zero;
			highlight.transform.localRotation = Quaternion.identity;
			highlight.transform.localScale = Vector3.one;
			highlight.layer = LayerMask.NameToLayer("Shapes");

			meshRenderer = highlight.AddComponent<MeshRenderer>();
			meshFilter = highlight.AddComponent<MeshFilter>();
			meshRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
			meshRenderer.receiveShadows = false;
		}
		else
		{
			meshRenderer = highlight.GetComponent<MeshRenderer>();
			meshFilter = highlight.GetComponent<MeshFilter>();
		}
		meshFilter.sharedMesh = meshForDisplay;
		meshRenderer.material = mat;

		// When the wireframe material is passed in, the colour, outline and stencil setup below is
		// skipped.
		if (mat != ShapeManager.Instance.wireframeMaterialMaker3DObject)
		{
			// The colour comes from keyframe 0 rather than the current time.
			meshRenderer.material.color = DataModelShape.SerializableColorToColor32(dataModelShape.modelBase.keyframes[0].colorPrimary);
			if (renderShape)
			{
				DesignManager.Instance.SetMaterialMatcap(meshRenderer.material, dataModelShape.modelBase.keyframes[0].matcap);
			}
			if (ReplayManager.Instance.ShapeIsFromLearnCanvas(this) || learn)
			{
				meshRenderer.material.SetColor("_OutlineColor", Colours.Instance.learnOutline);
				meshRenderer.material.SetColor("_OutlineInnerColor", Colours.Instance.learnOutline);
			}
			else
			{
				meshRenderer.material.SetColor("_OutlineColor", Colours.Instance.brightLime);
			}

			// Override with some default static values
			float fOutlineWidth = 0.1f;
			float fOutlineScale = _outlineSizeMultiplier / meshForDisplay.bounds.size.magnitude;

			meshRenderer.material.SetFloat("_OutlineWidth", fOutlineWidth);
			meshRenderer.material.SetFloat("_OutlineScale", fOutlineScale);

			int shapeID = dataModelShape.modelBase.shapeID;
			// The stencil ref is 51 + shapeID % 50, giving 51..100, and the render queue is 3000 +
			// shapeID % 1000. _ColorMask 15 writes all four RGBA channels, while 0 writes none and
			// leaves only the outline visible.
			meshRenderer.material.SetInt("_OutlineRef", 51 + shapeID % 50);
			meshRenderer.material.renderQueue = 3000 + (shapeID % 1000);
			meshRenderer.material.SetInt("_ColorMask", renderShape ? 15 : 0);
			meshRenderer.material.SetInt("_StencilWrite", 255);

			// For learn shapes, old tweens on the material are killed first, then width and scale
			// pulse forever in a yoyo of 0.65 s each way. offsetScale delays the start by half a
			// cycle so that two highlights alternate.
			if (ReplayManager.Instance.ShapeIsFromLearnCanvas(this) || learn)
			{
				DG.Tweening.ShortcutExtensions.DOKill(meshRenderer.material, false);
				meshRenderer.material.SetFloat("_OutlineWidth", 0.05f);
				meshRenderer.material.SetFloat("_OutlineScale", fOutlineScale * 0.5f);

				meshRenderer.material.DOFloat(0.5f, "_OutlineWidth", 0.65f).SetDelay(offsetScale ? 0.325f : 0.0f).SetEase(Ease.InOutCubic).SetLoops(-1, LoopType.Yoyo);
				meshRenderer.material.DOFloat(fOutlineScale * 1.5f, "_OutlineScale", 0.65f).SetDelay(offsetScale ? 0.325f : 0.0f).SetEase(Ease.InOutCubic).SetLoops(-1, LoopType.Yoyo);
			}
		}

		this.gameObject.GetComponent<Renderer>().enabled = false;

		highlight.SetActive(true);

		if (time > 0.0f)
		{
			// With hideTotal, the timed call only hides the highlight and leaves the solid
			// renderer hidden; otherwise RemoveHighlight brings the renderer back.
			Invoke((hideTotal) ? "RemoveHighlightOnly" : "RemoveHighlight", time);
		}

		return meshRenderer.material;
	}

	public void SetHighlightActive(bool on)
	{
		if (highlight == null)
		{
			return;
		}

		highlight.SetActive(on);
	}

	// PULSE
	public void FlashOutline(Color to, bool disable)
	{
		// Only one flash coroutine runs per view, so a new call stops the previous one.
		if (_flashOutlineCoroutine != null)
		{
			StopCoroutine(_flashOutlineCoroutine);
		}

		_flashOutlineCoroutine = FlashOutlineCoroutine(to, disable);
		StartCoroutine(_flashOutlineCoroutine);
	}

	// PULSE
	private IEnumerator FlashOutlineCoroutine(Color to, bool disable)
	{
		// Waits flash/2, applies the "to" (or hidden) state, waits flash, applies the learn (or
		// shown) state, and repeats until stopped. With flash 0.5, for example, the first state
		// lasts 0.5 s and the learn state 0.25 s. It needs highlight to exist.
		bool learnColor = false;
		while (true)
		{
			yield return new WaitForSeconds(learnColor == false ? flash / 2.0f : flash);
			if (disable)
			{
				highlight.SetActive(learnColor ? true : false);
			}
			else
			{
				Color32 col = (learnColor == true) ? Colours.Instance.learnOutline : to;
				highlight.GetComponent<MeshRenderer>().material.SetColor("_OutlineColor", col);
			}
			
			learnColor = !learnColor;
		}
	}

	// PULSE
	private void StopFlashOutline()
	{
		// Stops any flash and resets the outline to lime. The coroutine handle itself is left set.
		if (_flashOutlineCoroutine != null)
		{
			StopCoroutine(_flashOutlineCoroutine);
		}

		if (highlight != null)
		{
			highlight.GetComponent<MeshRenderer>().material.SetColor("_OutlineColor", (Color32)Colours.Instance.brightLime);
		}
	}

	public void RemoveHighlightOnly()
	{
		if (highlight != null)
		{
			highlight.SetActive(false);
		}
	}

	public void RemoveHighlight()
	{
		// Cancels any timed removal still pending. The solid renderer is turned back on only if a
		// highlight existed.
		CancelInvoke("RemoveHighlight");

		if (highlight != null)
		{
			highlight.SetActive(false);
			this.gameObject.GetComponent<Renderer>().enabled = true;
		}
	}

	public void CancelReveal()
	{
		CancelInvoke("Reveal");
	}

	public void RevealIn(float time)
	{
		// Restarts the timer, so repeated calls keep only the latest delay.
		CancelInvoke("Reveal");

		Invoke("Reveal", time);
	}

	private void Reveal()
	{
		// During a match replay, a shape is revealed as an outline-only highlight instead of its
		// solid renderer.
		if (DesignManager.Instance.designLoadReason == DesignManager.DesignLoadReason.matchReplay)
		{
			HighlightShape(ReplayManager.Instance.outlineOnlyMat, false);
		}
		else
		{
			gameObject.GetComponent<Renderer>().enabled = true;
		}
	}

	public void Hide(bool removeHighlight = true)
	{
		RemoveWireframeObject();

		if (removeHighlight)
		{
			StopFlashOutline();
			RemoveHighlight();
		}

		this.gameObject.GetComponent<Renderer>().enabled = false;
	}

	public void Show()
	{
		this.gameObject.GetComponent<Renderer>().enabled = true;
	}

	/// <summary>
	/// Waits a frame so that the cleanup runs outside the CSG progress callback. It then drops the
	/// boolean modifier, rebuilds the mesh and ends the action.
	/// </summary>
	private IEnumerator RemoveCancelledCSG()
	{
		yield return null;

		RemoveModifier(dataModelShape.GetCSGType());
		OnMeshChanged();
		ShapeManager.Instance.ActionComplete(false);
	}

	/// <summary>
	/// On error it shows a message, schedules the cleanup, and still goes on to the progress
	/// handling and returns true. A pending cancel clears the shared flag, deletes the bar,
	/// schedules the cleanup and returns false.
	/// </summary>
	public bool CsgProgressHandler(float progress, bool error)
	{
		if (error)
		{
			ShapeManager.Instance.ShowMessageAtTop(LanguageManager.Instance.GetTextValue("EditorScreenBooleanFail"));
			DesignManager.Instance.CancelSpecialMode();

			errorInCSG = true;
			StartCoroutine(RemoveCancelledCSG());
		}
		else if (cancelCSG)
		{
			cancelCSG = false;

			if (progressBar != null)
			{
				progressBar.DeleteMe();
			}
			progressBar = null;

			StartCoroutine(RemoveCancelledCSG());
			return false;
		}

		// Pin subtractor passes have no bar; reaching progress 1 only clears csgInProgress. Other
		// passes move the shared bar and delete it at 1.
		if (pinSubtractors.Count > 0)
		{
			if (progress >= 1)
			{
				csgInProgress = false;
			}
		}
		else if (progressBar)
		{
			progressBar.sliderValue = progress;

			if (progress >= 1)
			{
				progressBar.DeleteMe();
				progressBar = null;
			}
		}

		return true;
	}

	private void CancelCSG()
	{
		cancelCSG = true;
	}

	/// <summary>
	/// Finishes an evaluation on the next frame: it refreshes the collider and, when doCSG is set
	/// and this shape is not already claimed, runs the boolean pass.
	/// </summary>
	private IEnumerator ProcessAfterMegafiers(bool doCSG)
	{
		// YIELD IS REQUIRED FOR SOME REASON!!
		yield return null;

		// CSG results are shown when the SubtractIntersectOnDownload preference is 0, which is
		// also its default. The image maker hides them except for STL output.
		bool showCSG = PlayerPrefs.GetInt("SubtractIntersectOnDownload", 0) == 0;
		if(SocialManager.Instance.isImageMaker && SocialManager.Instance.productCreatorType != EnuProductType.STLFile)
		{
			showCSG = false;
		}

		if (colliderNeedsUpdating && GetComponent<Collider>())
		{
			if (GetComponent<Collider>().GetType() == typeof(MeshCollider))
			{
				MeshCollider col = (MeshCollider)GetComponent<Collider>();
				if (col)
				{
					// Clearing and then reassigning sharedMesh makes the MeshCollider take up the
					// collision mesh's current geometry.
					col.sharedMesh = null;
					col.sharedMesh = meshForCollision;
				}
			}

			colliderNeedsUpdating = false;
		}

		if (doCSG && mergedByCSG == ModifierType.None)
		{
			CSGObject csgObject = collisionObject.GetComponent<CSGObject>();
			if (csgObject == null)
			{
				csgObject = collisionObject.AddComponent<CSGObject>();
			}

			bool gearsDesign = ShapeManager.Instance.GetDesign().designType == EnuDesignType.Gears;
			
			if (wireframeObject == null && !gearsDesign)
			{
				wireframeObject = AddWireframeObject(this.transform, this.meshForDisplay, ShapeManager.Instance.wireframeMaterialMaker3DObject);
			}
			else if(wireframeObject != null && !wireframeObject.activeSelf)
			{
				wireframeObject.SetActive(true);
			}

			if (!showCSG && wireframeObject != null)
			{
				this.gameObject.GetComponent<Renderer>().enabled = false;
			}

			if (showCSG)
			{
				this.gameObject.GetComponent<Renderer>().enabled = false;
				collisionObject.GetComponent<Renderer>().enabled = true;
			}

			bool unionedGroup = false;
			List<GameObject> unionedColliders = new List<GameObject>();
			// Grouped shapes first union the collision objects of the other selected, unclaimed
			// shapes into this one, unless the shape uses CGAL. Each absorbed shape is marked with
			// this shape's modifier and shown as a wireframe.
			if (!string.IsNullOrEmpty(dataModelShape.modelBase.groupUID))
			{
				unionedColliders.Add(collisionObject);

				foreach (GameObject shape in ShapeManager.Instance.selectedShapes)
				{
					ViewShape viewShape = shape.GetComponent<ViewShape>();

					if (shape != this.gameObject
						&& !viewShape.dataModelShape.modelBase.wasMergedByBoolean
						&& viewShape.mergedByCSG == ModifierType.None)
					{
						unionedColliders.Add(viewShape.collisionObject);
						viewShape.mergedByCSG = dataModelShape.GetCSGType();
						shape.GetComponent<Renderer>().enabled = false;
						
						if (viewShape.wireframeObject == null)
						{
							viewShape.wireframeObject = AddWireframeObject(shape.transform, viewShape.meshForDisplay, ShapeManager.Instance.wireframeMaterialMaker3DObject);
						}
						else if (!viewShape.wireframeObject.activeSelf)
						{
							viewShape.wireframeObject.SetActive(true);
						}
					}

					if (viewShape.collisionObject.GetComponent<CSGObject>() == null)
					{
						viewShape.collisionObject.AddComponent<CSGObject>();
					}
				}

				try
				{
					errorInCSG = false;
					if (!dataModelShape.IsUsingCGAL())
					{
						yield return StartCoroutine(csgObject.PerformCSG(CsgUnityMaster.CsgOperation.ECsgOperation.CsgOper_Additive, unionedColliders.ToArray(), CsgProgressHandler));
					}
				}
				finally
				{
					unionedGroup = true;
				}

				// The finally block sets unionedGroup, so this exit is taken when errorInCSG was
				// set during the union.
				if (!unionedGroup || errorInCSG)
				{
					ShapeManager.Instance.ShowMessageAtTop(LanguageManager.Instance.GetTextValue("EditorScreenBooleanFail"));
					DesignManager.Instance.CancelSpecialMode();
					ShapeManager.Instance.HideLoadingIndicator();
					yield break;
				}
			}

			List<GameObject> matchingColliders = new List<GameObject>();
			matchingColliders.Add(collisionObject);
			
			// Outside gear designs, and only when CSG is shown, the operands are this shape plus
			// every other ready, unmerged, unclaimed shape whose bounds intersect it. Shapes that
			// ignore booleans are marked as claimed but left out of the pass.
			if (!gearsDesign)
			{
				if(showCSG)
				{
					ShapeManager.Instance.groupsAffectedByBoolean.Clear();
					foreach (GameObject shape in ShapeManager.Instance.shapeCanvas.shapes)
					{
						ViewShape viewShape = shape.GetComponent<ViewShape>();
						if (viewShape.dataModelShape.modelBase.isIgnoringBoolean)
						{
							viewShape.mergedByCSG = dataModelShape.GetCSGType();
						}
						else if (shape != this.gameObject
							&& !viewShape.dataModelShape.modelBase.wasMergedByBoolean
							&& !viewShape.evaluationPending
							&& viewShape.mergedByCSG == ModifierType.None)
						{
							// Only bother if these two shapes intersect
							if (dataModelShape.IsUsingCGAL())
							{
								if (!AABBIntersect_Group(shape, this.gameObject))
								{
									Debug.Log("Skipping shape " + shape.name + " as it doesn't intersect");
									continue;
								}
							}
							else
							{
								if (!AABBIntersect(this.gameObject, shape))
								{
									Debug.Log("Skipping shape " + shape.name + " as it doesn't intersect");
									continue;
								}
							}

							matchingColliders.Add(viewShape.collisionObject);

							if (!string.IsNullOrEmpty(viewShape.dataModelShape.modelBase.groupUID))
							{
								if (!ShapeManager.Instance.groupsAffectedByBoolean.Contains(viewShape.dataModelShape.modelBase.groupUID))
								{
									ShapeManager.Instance.groupsAffectedByBoolean.Add(viewShape.dataModelShape.modelBase.groupUID);
								}
							}
						}
					}

					// Every operand, including this shape, is claimed, hidden, and given a
					// CSGObject. For subtraction it is also shown as a wireframe.
					foreach (GameObject matchingColllider in matchingColliders)
					{
						ViewShape viewShape = matchingColllider.transform.parent.GetComponent<ViewShape>();
						viewShape.mergedByCSG = dataModelShape.GetCSGType();
						viewShape.GetComponent<Renderer>().enabled = false;

						if (dataModelShape.GetCSGType() == ModifierType.Subtract)
						{
							if (viewShape.wireframeObject == null)
							{
								viewShape.wireframeObject = AddWireframeObject(viewShape.transform, viewShape.meshForDisplay, ShapeManager.Instance.wireframeMaterialMaker3DObject);
							}
							else if (!viewShape.wireframeObject.activeSelf)
							{
								viewShape.wireframeObject.SetActive(true);
							}
						}

						if (viewShape.collisionObject.GetComponent<CSGObject>() == null)
						{
							viewShape.collisionObject.AddComponent<CSGObject>();
						}
					}
				}
			}
			else
			{
				// In gear designs the operands are the gear plus its pin subtractors.
				foreach (GameObject pinSub in pinSubtractors)
				{
					matchingColliders.Add(pinSub);

					if (pinSub.GetComponent<CSGObject>() == null)
					{
						pinSub.AddComponent<CSGObject>();
					}
				}
			}

			if (showCSG)
			{
				try
				{
					errorInCSG = false;
					// Subtract maps to Subtractive, Union to Additive, and any other modifier to
					// Intersection.
					CsgUnityMaster.CsgOperation.ECsgOperation operation = dataModelShape.GetCSGType() == ModifierType.Subtract ? CsgUnityMaster.CsgOperation.ECsgOperation.CsgOper_Subtractive :
																					   ((dataModelShape.GetCSGType() == ModifierType.Union) ? CsgUnityMaster.CsgOperation.ECsgOperation.CsgOper_Additive : CsgUnityMaster.CsgOperation.ECsgOperation.CsgOper_Intersection);
					yield return StartCoroutine(csgObject.PerformCSG(operation, matchingColliders.ToArray(), CsgProgressHandler));
				}
				finally
				{
					appliedCSG = true;
				}

				if (!appliedCSG)
				{
					appliedCSG = true;
				}
			}
			else
			{
				if (progressBar != null)
				{
					progressBar.DeleteMe();
				}
				progressBar = null;
			}

			// Pending is cleared only at the end of a CSG run.
			evaluationPending = false;
		}

		ShapeManager.Instance.HideLoadingIndicator();
	}

	/// <summary>
	/// Compares the two objects' vertex-based world boxes, which are tighter than the eight-corner
	/// boxes from GetWorldBounds().
	/// </summary>
	public bool AABBIntersect(GameObject a, GameObject b)
	{
		Bounds pred = GetWorldBounds(a);
		Bounds current = GetWorldBounds(b);

		return pred.Intersects(current);
	}

	/// <summary>
	/// True as soon as any member box of one group overlaps any member box of the other.
	/// </summary>
	public bool AABBIntersect_Group(GameObject baseGroupKing, GameObject targetGroupKing)
	{
		List<Bounds> limit = GetListOfGroupBounds(baseGroupKing);
		List<Bounds> remote = GetListOfGroupBounds(targetGroupKing);

		foreach (var limiter in limit)
		{
			foreach (var current in remote)
			{
				if (current.Intersects(limiter))
				{
					return true;
				}
			}
		}

		return false;
	}

	/// <summary>
	/// The first entry is the object's own box. When the object has no ViewShape, such as a
	/// collision child, the parent's ViewShape supplies the group. Every other shape with the same
	/// groupUID then adds its box.
	/// </summary>
	private List<Bounds> GetListOfGroupBounds(GameObject groupKing)
	{
		List<Bounds> testBounds = new List<Bounds>();

		Bounds invokedBoundsProcess = GetWorldBounds(groupKing);
		testBounds.Add(invokedBoundsProcess);

		ViewShape view = groupKing.GetComponent<ViewShape>();

		if(!view && groupKing.transform.parent)
		{
			view = groupKing.transform.parent.GetComponent<ViewShape>();
		}

		if (view && !String.IsNullOrEmpty(view.dataModelShape.modelBase.groupUID))
		{
			foreach (var shapeObject in ShapeManager.Instance.shapeCanvas.shapes)
			{
				ViewShape shape = shapeObject.GetComponent<ViewShape>();
				if (shapeObject != groupKing
					&& shape.dataModelShape.modelBase.groupUID == view.dataModelShape.modelBase.groupUID)
				{
					Bounds groupMemberBounds = GetWorldBounds(shapeObject);

					testBounds.Add(groupMemberBounds);
				}
			}
		}

		return testBounds;
	}

	/// <summary>
	/// Transforms each vertex to world space and keeps the per-axis minimum and maximum. An empty
	/// vertex array, or a caught exception, leaves vMin and vMax at their starting values.
	/// </summary>
	public static Bounds GetWorldBounds(GameObject shape)
	{
		Vector3 vMin = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
		Vector3 vMax = new Vector3(float.MinValue, float.MinValue, float.MinValue);

		try
		{
			Vector3[] vertices = shape.GetComponent<MeshFilter>().sharedMesh.vertices;

			foreach (Vector3 vertLocal in vertices)
			{
				Vector3 vert = shape.gameObject.transform.localToWorldMatrix.MultiplyPoint(vertLocal);

				for (int i = 0; i < 3; ++i)
				{
					if (vMin[i] > vert[i])
					{
						vMin[i] = vert[i];
					}

					if (vMax[i] < vert[i])
					{
						vMax[i] = vert[i];
					}
				}
			}
		}
		catch (Exception e)
		{
			Debug.LogWarning("Something went wrong in AABB test: " + e.ToString());
		}

		Vector3 vCenter = (vMax + vMin) / 2.0f;
		Vector3 vSize = vMax - vMin;
		Bounds b = new Bounds(vCenter, vSize);
		return b;
	}

	public void ApplyCSG()
	{
	}
		
	/// <summary>
	/// Deactivates this view's wireframe, then destroys any other active child named "wireframe".
	/// The one just deactivated is kept for reuse.
	/// </summary>
	public void HideWireframe()
	{
		if (wireframeObject && wireframeObject.activeSelf)
		{
			wireframeObject.SetActive(false);
		}

		foreach (Transform tChild in transform)
		{
			if (tChild.name == "wireframe" && tChild.gameObject.activeSelf)
			{
				GameObject.Destroy(tChild.gameObject);
			}
		}
	}

	private void HideAllWireframes()
	{
		foreach (GameObject go in ShapeManager.Instance.shapeCanvas.shapes)
		{
			ViewShape vs = go.GetComponent<ViewShape>();
			if (vs.wireframeObject && vs.wireframeObject.activeSelf)
			{
				vs.wireframeObject.SetActive(false);
			}
		}
	}

	public bool IsShapeLargeEnoughForPinholes()
	{
		if (!IsGear)
		{
			return false;
		}

		// The gear is large enough for pin holes when the holes' reach plus the required excess is
		// still smaller than the gear's inner radius (radius minus tip length). In that case the
		// subtractor renderers are shown.
		float pinDiameter = GearsManager.Instance.pinholeRadius * 2;
		// For example, pinhole radius 0.5 and gap 0.2 give 0.5 + 0.2 + 1 = 1.7. With radius 3 and
		// tip 0.5 the effective size is 2.5, and with an excess of 0.3 the test gives 1.7 - 2.5 -
		// 0.3 = -1.1, so pinholes fit.
		float smallestPinholeSize = GearsManager.Instance.pinholeRadius + GearsManager.Instance.pinSubtractorGap + pinDiameter;
		float effectiveSizeOfGear = _gearGen.radius - _gearGen.tipLength;
		if (smallestPinholeSize - effectiveSizeOfGear - GearsManager.Instance.excessRequiredForGearPinholes < 0)
		{
			// Subtractor renderers are left as they are when the image maker is producing an STL
			// file.
			if (SocialManager.Instance.isImageMaker == false || SocialManager.Instance.productCreatorType != EnuProductType.STLFile)
			{
				foreach (GameObject pinSub in pinSubtractors) // Guarded
				{
					pinSub.GetComponent<Renderer>().enabled = true;
				}
			}

			return true;
		}
		else
		{
			if (SocialManager.Instance.isImageMaker == false || SocialManager.Instance.productCreatorType != EnuProductType.STLFile)
			{
				foreach (GameObject pinSub in pinSubtractors) // Guarded
				{
					pinSub.GetComponent<Renderer>().enabled = false;
				}
			}
			return false;
		}
	}

	/// <summary>
	/// Evaluates at time 0. When the local scale's length is not 1, it is replaced by ±1 per axis
	/// from the flip flags. The highlight's colour is then synced to keyframe 0.
	/// </summary>
	public void EvaluateNow()
	{
		EvaluateShape(0);

		if(transform.localScale.magnitude != 1)
		{
			Vector3 flipVector = new Vector3(dataModelShape.modelBase.isFlipped ? -1 : 1,
											dataModelShape.modelBase.isFlippedY ? -1 : 1,
											dataModelShape.modelBase.isFlippedZ ? -1 : 1);
			transform.localScale = flipVector;
		}

		if (highlight != null)
		{
			highlight.GetComponent<Renderer>().material.color = DataModelShape.SerializableColorToColor32(dataModelShape.modelBase.keyframes[0].colorPrimary);
		}
	}

	public void Delete()
	{
		// Destroy takes effect at the end of the frame, so the object's transform is still valid
		// when the explosion position is computed.
		Object.Destroy(this.gameObject);

		ShapeManager.Instance.ExplodeAtPosition(gameObject.transform.localToWorldMatrix.MultiplyPoint(this.meshForDisplay.bounds.center));
	}

	// Runs the evaluation coroutine to completion right away
	public void EvaluateShape(float fTime, bool forceProcess = false, bool suppressCSG = false, bool suppressProgressBar = false)
	{
		// Drains the iterator in place. A coroutine it starts with StartCoroutine, such as
		// ProcessAfterMegafiers, keeps running under Unity after this returns, and that one's
		// first step is a yield, so none of its work happens before the return.
		var token = EvaluateShapeCo(fTime, forceProcess, suppressCSG, suppressProgressBar);
		while (token != null && token.MoveNext()) { }
	}

	/*
		Evaluates the shape at a particular time
	 */
	public IEnumerator EvaluateShapeCo(float fTime, bool forceProcess = false, bool suppressCSG = false, bool suppressProgressBar = false)
	{
		if(SocialManager.Instance.isImageMaker && ProductCreator.meshRendering)
		{
			gameObject.GetComponent<MeshRenderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
		}
		// Shapes merged by a boolean skip evaluation unless forced. The one exception is
		// image-maker STL output, which falls through and evaluates fully.
		if (dataModelShape.modelBase.wasMergedByBoolean && !forceProcess)
		{
			evaluationPending = false;

			// Special case for strange generation time
			if (SocialManager.Instance.isImageMaker && SocialManager.Instance.productCreatorType == EnuProductType.STLFile)
			{
			}
			else
			{
				yield break;
			}
		}
		
		// Get the display matrix components
		Vector3 vPosition;
		float fRotationZ;
		Color colorPrimary, colorSecondary, colorRim, colorOutline2;
		float metallic, smoothness, normalStrength;
		int matcap;
		Vector3 Euler;
		dataModelShape.GetComponents(fTime, out vPosition, out fRotationZ, out currentScale, out currentShearMatrix, out currentExtraMatrix, 
									out colorPrimary, out colorSecondary, out currentColorOutline, out colorRim, out colorOutline2, 
									out currentTexScaleX, out currentTexScaleY, out currentTexOffsetX, out currentTexOffsetY, 
									out currentGradRamp, out currentGradTexRamp, out currentOutlineWidth, out Euler, 
									out metallic, out smoothness, out normalStrength, out matcap);

		// The transform keeps its previous pose if the position or rotation from the keyframes is
		// NaN.
		if (!float.IsNaN(vPosition.x) && !float.IsNaN(vPosition.y) && !float.IsNaN(fRotationZ))
		{
			_transform.localPosition = new Vector3(vPosition.x, vPosition.y, vPosition.z);
			_transform.rotation = Quaternion.Euler(Euler) * Quaternion.AngleAxis(fRotationZ, -Vector3.forward);
		}

		// Applies the flip flags as signs while keeping the current scale magnitudes.
		_transform.localScale = new Vector3((dataModelShape.modelBase.isFlipped ? -1 : 1) * Mathf.Abs(_transform.localScale.x), (dataModelShape.modelBase.isFlippedY ? -1 : 1) * Mathf.Abs(_transform.localScale.y), (dataModelShape.modelBase.isFlippedZ ? -1 : 1) * Mathf.Abs(_transform.localScale.z));

		// Applied to a vertex, the extra matrix acts first, then the shear, then the scale.
		Matrix4x4 finalMatrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, currentScale) * currentShearMatrix * currentExtraMatrix;

		if (!dataModelMesh.isBaseDataLoaded)
		{
			dataModelMesh.GetBaseData(true);
		}

		if (pinSubtractors.Count > 0)
		{
			UpdatePinSubtractorPositions();
		}

		// GEAR
		if (dataModelMesh.meshType == MeshType.Gear)
		{
			if (_gearGen == null && GetComponent<GFGear>() != null)
			{
				_gearGen = GetComponent<GFGear>().gearGen;
			}

			// The gear branch regenerates the mesh only when it is flagged. It enables pinhole
			// colliders to match visibility, and refreshes both this shape's rods and any other
			// shape's rods that include it.
			if (gearMeshUpdated == true)
			{
				GearMeshRefresh();
			}

			foreach (GameObject pinSub in pinSubtractors)
			{
				pinSub.GetComponent<Collider>().enabled = gearPinholesVisible;
			}

			UpdatePinDimensions();
			evaluationPending = false;

			if (connectingRods.Count > 0)
			{
				foreach (ConnectingRod rod in connectingRods)
				{
					rod.RefreshMesh();
				}
			}

			foreach (GameObject go in ShapeManager.Instance.shapeCanvas.shapes)
			{
				ViewShape shape = go.GetComponent<ViewShape>();
				foreach (ConnectingRod rod in shape.connectingRods)
				{
					if (rod.ContainsSingle(this))
					{
						rod.RefreshMesh();
					}
				}
			}
		}
		// OTHER SHAPE
		else if ((int)dataModelMesh.meshType < 100 && dataModelMesh.vertices != null) 
		{
			Vector3[] matrixTransformedVertices = new Vector3[dataModelMesh.vertices.Length];
			for (int i = 0; i < dataModelMesh.vertices.Length; ++i)
			{
				matrixTransformedVertices[i] = finalMatrix.MultiplyPoint(dataModelMesh.vertices[i]);
			}

			if (meshForDisplay != gameObject.GetComponent<MeshFilter>().sharedMesh)
			{
				Destroy(meshForDisplay);
				meshForDisplay = gameObject.GetComponent<MeshFilter>().sharedMesh;
			}

			MeshHelper meshHelper = GetComponent<MeshHelper>();

			ModifierType modifierType = dataModelShape.GetCSGType();
			// During an editing action, other than none, rod drawing, dimension selection or
			// camera moves, wireframes are hidden and the modifier is treated as None. This keeps
			// the progress bar and CSG out of the drag.
			if (ShapeManager.Instance.currentShapeAction != ShapeManager.ShapeActionType.None &&
				ShapeManager.Instance.currentShapeAction != ShapeManager.ShapeActionType.DrawJoiningRod &&
				ShapeManager.Instance.currentShapeAction != ShapeManager.ShapeActionType.SelectDimension &&
				ShapeManager.Instance.currentShapeAction != ShapeManager.ShapeActionType.CameraOrbit &&
				ShapeManager.Instance.currentShapeAction != ShapeManager.ShapeActionType.CameraPan &&
				ShapeManager.Instance.currentShapeAction != ShapeManager.ShapeActionType.CameraZoom)
			{
				HideAllWireframes();
				modifierType = ModifierType.None;
				if (wireframeObject)
				{
					// The shape's own wireframe survives orbit, move, rotate, 3D rotate and raise
					// actions; any other action removes it.
					if (ShapeManager.Instance.currentShapeAction != ShapeManager.ShapeActionType.CameraOrbit
						&& ShapeManager.Instance.currentShapeAction != ShapeManager.ShapeActionType.Move
						&& ShapeManager.Instance.currentShapeAction != ShapeManager.ShapeActionType.Rotate
						&& ShapeManager.Instance.currentShapeAction != ShapeManager.ShapeActionType.Rotate3D
						&& ShapeManager.Instance.currentShapeAction != ShapeManager.ShapeActionType.Raise)
					{
						RemoveWireframeObject();
					}
				}
			}
			else if (modifierType == ModifierType.None)
			{
				evaluationPending = false;
			}


			if (suppressProgressBar == false && modifierType != ModifierType.None)
			{
				if (!progressBar)
				{
					// The bar offers a cancel button only when no loading indicator existed before
					// it was hidden.
					bool cb = DesignManager.Instance.loadingIndicator == null;
					ShapeManager.Instance.HideLoadingIndicator();

					if (cb)
						progressBar = PopupManager.CreateUploadProgressBar(ReferenceManagerSplash.Instance.popupsCamera.gameObject, LanguageManager.Instance.GetTextValue("PopupContent4"), CancelCSG).GetComponent<UploadProgressBar>();
					else
						progressBar = PopupManager.CreateUploadProgressBar(ReferenceManagerSplash.Instance.popupsCamera.gameObject, LanguageManager.Instance.GetTextValue("PopupContent4")).GetComponent<UploadProgressBar>();
				}

				meshForDisplay.vertices = matrixTransformedVertices;
			}
			else
			{
				meshForDisplay.vertices = matrixTransformedVertices;
			}

			// The collision mesh gets copies of the transformed vertices and triangles unless a
			// CSG result is in place.
			if (!appliedCSG)
			{
				Vector3[] vertices = new Vector3[matrixTransformedVertices.Length];
				int[] triangles = new int[meshForDisplay.triangles.Length];
				Array.Copy(matrixTransformedVertices, 0, vertices, 0, matrixTransformedVertices.Length);
				Array.Copy(meshForDisplay.triangles, 0, triangles, 0, meshForDisplay.triangles.Length);

				if (meshForCollision != null)
				{
					meshForCollision.Clear();
					meshForCollision.vertices = vertices;
					meshForCollision.triangles = triangles;
					meshForCollision.RecalculateBounds();
				}
			}

			if (worldPin != null)
			{
				UpdatePinDimensions();
			}

			// The collider refresh and boolean pass run only once no shape action is in progress.
			if (ShapeManager.Instance.currentShapeAction == ShapeManager.ShapeActionType.None)
			{
				yield return StartCoroutine(ProcessAfterMegafiers(modifierType != ModifierType.None && !suppressCSG));
			}
		}
		else
		{
			Debug.Log("Bad mesh load attempt for shape ID " + dataModelShape.modelBase.shapeID + ". Type is: " + dataModelMesh.meshType + " (in Shaper), vertices are: " + (dataModelMesh.vertices == null ? "NULL" : "not null, count: " + dataModelMesh.vertices.Length));
			evaluationPending = false;
		}

		Material mat = GetComponent<Renderer>().material;
		mat.color = colorPrimary;
		
		bool isLearnShape = (ReplayManager.Instance.ShapeIsFromLearnCanvas(this));
		// Apply the texture changes
		mat.SetColor("_OutlineInnerColor", isLearnShape ? Colours.Instance.learnOutline : colorPrimary);
		mat.SetFloat("_Metallic", metallic);
		mat.SetFloat("_Glossiness", smoothness);
		mat.SetFloat("_BumpScale", normalStrength);
		if(!SocialManager.Instance.isImageMaker 
			|| (!ProductCreator.meshRendering && SocialManager.Instance.productCreatorType != EnuProductType.ImportedMesh))
		{
			// Matcap 0 selects the plain specular shader; any other value selects the matcap
			// variant with that index's texture. The image maker skips this for mesh rendering and
			// imported meshes.
			if (matcap == 0)
			{
				mat.shader = Shader.Find("Hidden/Toony Colors Pro 2/Variants/Mobile Specular");
			}
			else
			{
				mat.shader = Shader.Find("Hidden/Toony Colors Pro 2/Variants/Mobile Specular Matcap");
				mat.SetTexture("_MatCap", DesignManager.Instance.matcapTextures[matcap]);
			}

		}

		Color32 col = mat.color;

		// Each value is scaled to 0..255 and truncated to an int. A metallic of 0.8, for example,
		// becomes 204 in the name.
		int iMetallic = (int)(metallic * 255.0f);
		int iSmoothness = (int)(smoothness * 255.0f);
		int iNormalStrength = (int)(normalStrength * 255.0f);

		// The name packs colour and surface values in hex without padding. For example, colour
		// (255,128,0) with metallic 0.8, smoothness 0.5 and normal 1 gives "Shape-FF800.CC.7F.FF".
		mat.name = "Shape-" + col.r.ToString("X") + col.g.ToString("X") + col.b.ToString("X") + "." + iMetallic.ToString("X") + "." + iSmoothness.ToString("X") + "." + iNormalStrength.ToString("X");
		
		if (!SocialManager.Instance.isImageMaker)
		{
			ShapeManager.Instance.CalculateBounds();

			// if machine or it didn't expand the mesh
			if (((ShapeManager.Instance.GetDesign() != null &&
				ShapeManager.Instance.GetDesign().designType != EnuDesignType.Curator) ||
				MeshImporter.Instance.CurrentMesh == dataModelMesh)
				&& !dataModelShape.modelBase.wasMergedByBoolean)
			{
				if (dataModelShape.modelBase.isText)
				{
					BoxCollider boxCollider = this.gameObject.GetComponent<BoxCollider>();

					if (boxCollider == null)
					{
						boxCollider = this.gameObject.AddComponent<BoxCollider>();
					}

					meshForDisplay.RecalculateBounds();
					boxCollider.center = meshForDisplay.bounds.center;
					boxCollider.size = meshForDisplay.bounds.size;

					if (!SocialManager.Instance.isImageMaker)
					{
						GetTextWarnings();
					}
				}
				else
				{
					if (shouldCreateCollision)
					{
						MeshCollider meshCollider = this.gameObject.GetComponent<MeshCollider>();
						if (meshCollider == null)
						{
							meshCollider = this.gameObject.AddComponent<MeshCollider>();
						}
						meshCollider.sharedMesh = meshForCollision;
					}

					if (!SocialManager.Instance.isImageMaker)
					{
						GetShapeWarnings(GetBound(true));
					}
				}
			}
		}

		// Record current positions for matrix shortcut
		lastFinalMatrix = finalMatrix;
		lastScale = currentScale;
	}

	// Generate mesh for gear pieces upon model changed
	public void GearMeshRefresh()
	{
		// Copies every gear parameter from the model into the generator and regenerates the mesh.
		// The pin subtractors are rescaled only when the thickness changed. A collider refresh is
		// queued for the next frame, and the regeneration flag is cleared.
		if (dataModelShape == null || dataModelShape.modelBase == null || _gearGen == null)
			return;

		bool extrudeChanged = false;
		if (_gearGen.thickness != dataModelShape.modelBase.gearThickness)
			extrudeChanged = true;

		_gearGen.radius = dataModelShape.modelBase.gearRadius;
		_gearGen.thickness = dataModelShape.modelBase.gearThickness;
		_gearGen.numberOfTeeth = dataModelShape.modelBase.toothCount;
		_gearGen.tipLength = dataModelShape.modelBase.toothLength;
		_gearGen.tipSize = dataModelShape.modelBase.toothWidth;
		_gearGen.tipAngleOffset = dataModelShape.modelBase.toothAngleOffset;
		_gearGen.skew = dataModelShape.modelBase.toothSkew;
		_gearGen.valleySize = dataModelShape.modelBase.toothValleySize;
		_gearGen.valleyAngleOffset = dataModelShape.modelBase.toothValleyAngleOffset;
		_gearGen.twistAngle = dataModelShape.modelBase.twistAngle;

		_gearGen.ggp.GenerateGear(_gearGen);

		if (extrudeChanged)
		{
			UpdatePinSubtractorZScale();
		}

		gearPinholesVisible = IsShapeLargeEnoughForPinholes();

		colliderNeedsUpdating = true;
		
		StartCoroutine(ProcessAfterMegafiers(false));

		gearMeshUpdated = false;
	}

	public void GearToothCountRefresh()
	{	
		// Regenerates the gear with only the tooth count copied from the model.
		_gearGen.numberOfTeeth = dataModelShape.modelBase.toothCount;
		_gearGen.ggp.GenerateGear(_gearGen);
	}

	public void GearPinholeRefresh()
	{
		// Runs only when the image maker is producing an STL file.
		if(SocialManager.Instance.isImageMaker == false || SocialManager.Instance.productCreatorType != EnuProductType.STLFile)
		{
			return;
		}

		if (pinSubtractors.Count > 0)
		{
			List<GameObject> matchingColliders = new List<GameObject>();

			matchingColliders.Add(this.gameObject);
			// Adds a fresh CSGObject and destroys any older ones on the gear and on each
			// subtractor, then subtracts the subtractors from the gear. csgInProgress stays true
			// until the handler sees progress reach 1.
			CSGObject csgObject = this.gameObject.AddComponent<CSGObject>();
			foreach(CSGObject result in this.gameObject.GetComponents<CSGObject>())
			{
				if(result != null)
				{
					if(result != csgObject)
					{
						Destroy(result);
					}
				}
			}

			foreach (GameObject pinSub in pinSubtractors)
			{
				CSGObject csgObjectPinSub = pinSub.AddComponent<CSGObject>();								

				matchingColliders.Add(pinSub);

				foreach (CSGObject result in pinSub.GetComponents<CSGObject>())
				{
					if (result != null)
					{
						if (result != csgObjectPinSub)
						{
							Destroy(result);
						}
					}
				}
			}
			csgInProgress = true;
			errorInCSG = false;

			StartCoroutine(csgObject.PerformCSG(CsgUnityMaster.CsgOperation.ECsgOperation.CsgOper_Subtractive, matchingColliders.ToArray(), CsgProgressHandler, true, false));
			gearNeedsPinholeRefresh = false;

			StartCoroutine(ProcessAfterMegafiers(false));
		}
	}

	public void ProcessMegafiers(bool doCSG)
	{
		StartCoroutine(ProcessAfterMegafiers(doCSG));
	}

	public void UpdatePinSubtractorPositions()
	{
		if (IsGear)
		{
			// Three holes are placed 120° apart on a circle of radius pinDiameter + gap. For
			// example, radius 0.5 and gap 0.2 give 1.2, so the holes sit at (0,1.2,0),
			// (-1.039,-0.6,0) and (1.039,-0.6,0).
			float pinDiameter = GearsManager.Instance.pinholeRadius * 2;
			float distanceGap = pinDiameter + GearsManager.Instance.pinSubtractorGap;
			Vector3 nextPosition = new Vector3(0, distanceGap, 0);

			Vector3 gearPinholePosition = new Vector3(nextPosition.x, nextPosition.y, nextPosition.z);

			pinSubtractors[0].transform.localPosition = gearPinholePosition;
			nextPosition = Quaternion.Euler(0, 0, 120) * nextPosition;
			pinSubtractors[1].transform.localPosition = nextPosition;
			nextPosition = Quaternion.Euler(0, 0, 120) * nextPosition;
			pinSubtractors[2].transform.localPosition = nextPosition;

			// Hidden pinholes strip any pin CSG and restore the original materials; visible
			// pinholes flagged for refresh are cut again.
			if (!gearPinholesVisible)
			{
				if (this.gameObject.GetComponent<CSGObject>() != null)
				{
					RemovePinSubtractorCSG();
				}

				if (currentMaterials != null && GetComponent<Renderer>().sharedMaterials != currentMaterials)
				{
					GetComponent<Renderer>().sharedMaterials = currentMaterials;
				}
			}
			else if (gearPinholesVisible && gearNeedsPinholeRefresh)
			{
				GearPinholeRefresh();
			}
		}
		else
		{
			if (dataModelMesh.attachmentPoints != null && dataModelMesh.attachmentPoints.Length > 0)
			{
				for (int i = 0; i < dataModelMesh.attachmentPoints.Length; i++)
				{
					// Attachment points go through the shape matrix with scale divided by 20, and
					// their z is then multiplied by 0.55.
					Matrix4x4 finalMatrix2 = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, currentScale / 20.0f) * currentShearMatrix * currentExtraMatrix;
					Vector3 intialPosition = finalMatrix2.MultiplyPoint(dataModelMesh.attachmentPoints[i]);

					intialPosition.z = intialPosition.z * 0.55f;

					pinSubtractors[i].transform.localPosition = intialPosition;
				}
			}
			UpdatePinSubtractorZScale();
		}
	}

	public void UpdatePinSubtractorZScale()
	{
		if (pinSubtractors == null)
		{
			return;
		}

		if (IsGear)
		{
			Vector3 gearSubtractorScale = pinSubtractors[0].transform.localScale;
			// Gear subtractors take y = thickness/2 + 0.1; a thickness of 2, for example, gives
			// 1.1.
			gearSubtractorScale.y = (_gearGen.thickness / 2) + 0.1f;

			foreach (GameObject go in pinSubtractors)
			{
				go.transform.localScale = gearSubtractorScale;
			}
		}
		else if (dataModelMesh.attachmentPoints == null || dataModelMesh.attachmentPoints.Length == 0) 
		{
			return;
		}
		else
		{
			for (int i = 0; i < dataModelMesh.attachmentPoints.Length; i++)
			{
				Matrix4x4 finalMatrix2 = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, currentScale / 20.0f) * currentShearMatrix * currentExtraMatrix;
				Vector3 initialPosition = finalMatrix2.MultiplyPoint(dataModelMesh.attachmentPoints[i]);
				// Other subtractors take y = -0.5 × z + 2 from their transformed attachment point;
				// z of -2, for example, gives 3.
				float sizeZ = -0.5f * initialPosition.z + 2.0f;
				Vector3 scale = pinSubtractors[i].transform.localScale;
				scale.y = sizeZ;
				pinSubtractors[i].transform.localScale = scale;
			}
		}
	}

	/// <summary>
	/// Removes the CSGObject from the gear and from each subtractor, restores the saved materials,
	/// and flags the gear for regeneration.
	/// </summary>
	private void RemovePinSubtractorCSG()
	{
		CSGObject csgObject = this.gameObject.GetComponent<CSGObject>();
		if (csgObject != null)
		{
			Destroy(csgObject);
		}

		foreach (GameObject pinSub in pinSubtractors) // Guarded if we load a gear that failed midway
		{
			CSGObject csgobject = pinSub.GetComponent<CSGObject>();
			if (csgobject != null)
			{
				Destroy(csgobject);
			}
		}

		ViewShape viewShape = this.gameObject.GetComponent<ViewShape>();
		this.gameObject.GetComponent<Renderer>().sharedMaterials = viewShape.currentMaterials;

		viewShape.gearMeshUpdated = true;
	}

	public void GoToTimeEvent(float i)
	{
		EvaluateShape(i);
	}

	public void GetTextWarnings()
	{
		//only run when the warning manager is instanced
		if (WarningManager.Instance != null)
		{
			// Warns when the height is at most the minimum, or when the width is at most the
			// character count times the per-character minimum. For example, 10 characters at 0.5
			// each warn at a width of 5 or less.
			Mesh mesh = this.gameObject.GetComponent<MeshFilter>().sharedMesh;
			int stringLength = this.dataModelShape.modelBase.text.Length;
			
			if (mesh.bounds.size.y <= WarningManager.Instance.textSizeYMinimum ||
				mesh.bounds.size.x <= stringLength * WarningManager.Instance.textCharacterXMinimum) //attempting to make this work for mixed case sentences VS blocked lettering
			{
				WarningManager.Instance.AddWarning("This text is small and may\nnot print clearly", this.gameObject);
			}
			else
			{
				WarningManager.Instance.RemoveWarning("This text is small and may\nnot print clearly", this.gameObject);
			}
		}
	}
	public void GetShapeWarnings(Bounds bounds)
	{
		//only run when the warning manager is instanced
		if (WarningManager.Instance != null)
		{
			// Warns only when all three sizes are at or below their limits.
			if (bounds.size.x <= WarningManager.Instance.shapeMinimumSize &&
				bounds.size.y <= WarningManager.Instance.shapeMinimumSize &&
				bounds.size.z <= WarningManager.Instance.shapeMinimumHeight)
			{
				WarningManager.Instance.AddWarning("shape is small and may\nnot print clearly", this.gameObject);
			}
			else
			{
				WarningManager.Instance.RemoveWarning("shape is small and may\nnot print clearly", this.gameObject);
			}
		}
	}

	public void PlaybackStartEvent()
	{
	}

	public void PlaybackStopEvent()
	{
	}

	public void SetGradRamp(float fValue, float fTime, string sColorTemp)
	{
		// This setter and those below write to the data model and then re-evaluate at the given
		// time, or at the manager's current time.
		dataModelShape.SetGradRamp(fValue, fTime, sColorTemp);
		EvaluateShape(fTime);
	}

	public void SetGradientType(GradientType type)
	{
		dataModelShape.modelBase.baseGradient = type;
		EvaluateShape(ShapeManager.Instance.CurrentTime);
	}

	public void SetGradientOrientation(GradientOrientation orientation)
	{
		dataModelShape.modelBase.baseGradientOrientation = orientation;
		EvaluateShape(ShapeManager.Instance.CurrentTime);
	}

	public void SetTextureGradientType(GradientType type)
	{
		dataModelShape.modelBase.textureGradient = type;
		EvaluateShape(ShapeManager.Instance.CurrentTime);
	}

	public void SetTextureGradientOrientation(GradientOrientation orientation)
	{
		dataModelShape.modelBase.textureGradientOrientation = orientation;
		EvaluateShape(ShapeManager.Instance.CurrentTime);
	}

	public void SetOutlineWidth(float fValue, float fTime)
	{
		dataModelShape.SetOutlineWidth(fValue, fTime);
		EvaluateShape(fTime);
	}


	public bool ToggleSnapping()
	{
		return dataModelShape.ToggleSnapping();
	}

	public void SetSnapRotation(Quaternion rotation, float fTime)
	{
		dataModelShape.SetSnapRotation(rotation, fTime);
	}

	public void AddModifier(ModifierType type)
	{
		// Only flags the collider for refresh; nothing is evaluated until a caller does so.
		dataModelShape.AddModifier(type);
		colliderNeedsUpdating = true;
	}

	public void RemoveModifier(ModifierType type)
	{
		// Restores the saved materials and hides every view's wireframe.
		dataModelShape.RemoveModifier(type);
		GetComponent<Renderer>().sharedMaterials = currentMaterials;

		HideAllWireframes();
	}

	public List<float> GetModifierParams(ModifierType type)
	{
		return dataModelShape.GetModifierParams(type, 0);
	}

	public void SetModifierParams(ModifierType type, List<float> modifierParams, float fTime = 0)
	{
		// The model is given time 0 whatever fTime holds.
		dataModelShape.SetModifierParams(type, modifierParams, 0);
		colliderNeedsUpdating = true;
	}

	public void SetColor(string colProperty, Color col, float fTime = 0f, bool evaluate = true)
	{
		// Passing evaluate false lets callers set several values before a single evaluation.
		dataModelShape.SetColor(col, colProperty, fTime);
		if (evaluate)
		{
			EvaluateShape(fTime);
		}
	}

	public void SetMatcap(int matcap, float fTime, bool evaluate = true)
	{
		dataModelShape.SetMatcap(matcap, fTime);
		if (evaluate)
		{
			EvaluateShape(fTime);
		}
	}

	public void SetMetallic(float fValue, float fTime, bool evaluate = true)
	{
		dataModelShape.SetMetallic(fValue, fTime);
		if (evaluate)
		{
			EvaluateShape(fTime);
		}
	}

	public void SetSmoothness(float fValue, float fTime, bool evaluate = true)
	{
		dataModelShape.SetSmoothness(fValue, fTime);
		if (evaluate)
		{
			EvaluateShape(fTime);
		}
	}

	public void SetNormalStrength(float fValue, float fTime, bool evaluate = true)
	{
		dataModelShape.SetNormalStrength(fValue, fTime);
		if (evaluate)
		{
			EvaluateShape(fTime);
		}
	}


	public void SetGradientSettings(bool bIsTextureGradient, Color cColor, Color cColor2, GradientType type, float fGradientRamp, GradientOrientation orientation, float fTime)
	{
		// Texture gradients use _Color2 and _TexGradient; base gradients use _Color and _Gradient.
		// Both paths end with a single evaluation.
		if (bIsTextureGradient)
		{
			dataModelShape.SetColor(cColor, "_Color2", fTime);
			dataModelShape.SetColor(cColor2, "_TexGradient", fTime);
			dataModelShape.modelBase.textureGradient = type;
			dataModelShape.modelBase.textureGradientOrientation = orientation;
			dataModelShape.SetGradRamp(fGradientRamp, fTime, "_Color2");
		}
		else
		{
			dataModelShape.SetColor(cColor, "_Color", fTime);
			dataModelShape.SetColor(cColor2, "_Gradient", fTime);
			dataModelShape.modelBase.baseGradient = type;
			dataModelShape.modelBase.baseGradientOrientation = orientation;
			dataModelShape.SetGradRamp(fGradientRamp, fTime, "_Color");
		}

		EvaluateShape(fTime);
	}

	public void SetTextureScale(float valX, float valY, float fTime)
	{
		dataModelShape.SetTextureScale(valX, valY, fTime);
		EvaluateShape(fTime);
	}

	public void SetTextureOffset(float fOffsetX, float fOffsetY, float fTime)
	{
		dataModelShape.SetTextureOffset(fOffsetX, fOffsetY, fTime);
		EvaluateShape(fTime);
	}

	public Bounds GetBound(bool recalculateMeshBounds = false)
	{
		// Renderer bounds are in world space. Recalculating the mesh bounds first picks up
		// vertices that were changed since.
		if (recalculateMeshBounds)
		{
			GetComponent<MeshFilter>().sharedMesh.RecalculateBounds();
		}

		return GetComponent<Renderer>().bounds;
	}

	/*
		Used in dimension entry when multiple shapes are selected, to scale up very small shapes before they get scaled further
	*/
	public bool AssureMinimalSize(Vector3 vCenter, float fTime)
	{
		// Any axis under 0.01 is scaled up to reach it, and larger axes keep a factor of 1. For
		// example, size (0.002, 0.5) gives factors (5, 0.02), which are applied as (5, 1, 1).
		Bounds bounds = GetBound(false);
		float limit = 0.01f;
		if (Mathf.Abs(bounds.size.x) < limit || Mathf.Abs(bounds.size.y) < limit)
		{
			float scaleX = limit / bounds.size.x;
			float scaleY = limit / bounds.size.y;

			Vector3 resizeVec = Vector3.one;
			resizeVec.x = scaleX > 1.0f ? scaleX : 1.0f;
			resizeVec.y = scaleY > 1.0f ? scaleY : 1.0f;
			Scale(vCenter, resizeVec, true, fTime);
			return true;
		}
		return false;
	}
}
