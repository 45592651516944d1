/*
 * Fills the editor's NGUI shape drawers (shape panel, toy designer, gears and voxel) and the
 * shape-explorer search grid with tiles built from MeshManager mesh data, and fills a separate
 * models grid from the painter's icon names. PopulateShapes is the main coroutine. It waits for
 * local meshes to finish loading and skips work when the requested category is already displayed.
 * It can clear grids through ClearShapes, then creates tiles with AddShapeToGrid, which names each
 * tile by its position in a category ID list held by HandleSocialEvents. UpdateGridShapes switches
 * which sections and scroll panels are visible for each design type, and SetTagForGridShapes
 * filters the toy-designer tiles by the tag popup. When a grid is inactive, the code sets
 * repositionNow/resetPositionNow flags instead of calling Reposition and ResetPosition at once.
 */
using System.Collections;

using System.Collections.Generic;

using UnityEngine;

using DarkTonic.MasterAudio;

using DataModel;



public class PopulateAssets : MonoBehaviour

{

	public UnityEngine.Texture involuteGearIcon;

	public UnityEngine.Texture customGearIcon;

	/// <summary>
	/// Only shape3DInShapePanelPrefab gets the icon texture and loading-indicator setup in
	/// AddShapeToGrid, because that method compares the prefab it receives against this field by
	/// reference.
	/// </summary>
	public UnityEngine.GameObject patternPrefab;
	public UnityEngine.GameObject shapeInShapePanelPrefab;
	public UnityEngine.GameObject shape3DInShapePanelPrefab;
	public UnityEngine.GameObject modelInModelPanelPrefab;
	public UnityEngine.GameObject shapes3dLoadingIndicator;
	public UnityEngine.GameObject currentShapesGrid;

	/// <summary>
	/// Set in Awake from ReferenceManagerStart rather than the inspector. PopulateModels and
	/// ClearModelsGrid do nothing when it is missing.
	/// </summary>
	private UnityEngine.GameObject currentModelsGrid;
	private UIScrollView currentModelsPanel;
	

	/// <summary>
	/// Assigned in Awake, so the last PopulateAssets to wake becomes the instance. PopulateShapes
	/// and AddNewShape read their prefabs through it.
	/// </summary>
	public static PopulateAssets Instance;

	public GameObject shapesPanelButton;

	public GameObject loadingItemPrefab;

	/// <summary>
	/// Set by PopulateItemsInDrawers as soon as its coroutines are started, not when they finish.
	/// </summary>
	public bool hasPopulatedDrawers;

	public UnityEngine.Transform shape3DGridLoadingIndicatorAnchor;

	/// <summary>
	/// Category, or search term set through SearchedShapeExplorer, last shown in the explorer grid.
	/// PopulateShapes skips refilling the explorer when this equals the target unless forceUpdate
	/// is set. The voxel and non-voxel passes share it.
	/// </summary>
	private string _displayedShapeExplorerCategory;

	/// <summary>
	/// Last category filled into the editor shape grids. A matching request is skipped, so blanking
	/// this (ResetCurrentCategories) makes the next fill run for any non-empty category.
	/// </summary>
	public string displayedEditorCategory;

	/// <summary>
	/// Same skip check as displayedEditorCategory, but for the voxel grid pass of PopulateShapes.
	/// </summary>
	public string displayedEditorCategoryVoxel;

	[HideInInspector]
	public string selectedShapeId = "";

	[HideInInspector]
	public bool lastFetchSucceeded = true;


	

	void Awake()

	{

		Instance = this;

		// Overwrites any inspector value, so currentShapesGrid is always the shape-panel grid from
		// ReferenceManagerStart. ReferenceManagerStart.Instance must therefore exist before this
		// Awake runs.
		currentShapesGrid = ReferenceManagerStart.Instance.shape3DInShapePanelGrid;
		currentModelsGrid = ReferenceManagerStart.Instance.doodlerShapeGrid;
		currentModelsPanel = ReferenceManagerStart.Instance.doodlerShapeGridDraggablePanel;

	}



	// Use this for initialization

	void Start()

	{

	}

	public void PopulateItemsInDrawers ()
	{
		// NoModule makes PopulateShapes run both its non-voxel and voxel passes, with clearing on,
		// for the currently selected categories.
		StartCoroutine (PopulateShapes(false, EnuDesignType.NoModule, true, false, ""));
		// StopCoroutine by name only stops coroutines that were started by name, which is why
		// PopulateModels is started with the string overload. A second call therefore ends the
		// first run instead of letting two fills of the models grid interleave.
		StopCoroutine ("PopulateModels");
		StartCoroutine ("PopulateModels");
		// Set right after starting the coroutines, before any tile exists.
		hasPopulatedDrawers = true;
	}



	//Result – the game object of the first MeshRenderer found under root

	private static UnityEngine.GameObject GetShapeObject(UnityEngine.Transform root) {

		UnityEngine.GameObject result = null;

		// GetComponentInChildren searches root itself and its active descendants. If it finds
		// nothing it returns null, and reading gameObject then throws, so root must contain an
		// active MeshRenderer.
		result = root.GetComponentInChildren<UnityEngine.MeshRenderer>().gameObject;
		return result;
	}



	private UnityEngine.GameObject AddModelToGrid(string iconname, UnityEngine.GameObject prefab, UnityEngine.GameObject grid){

		UnityEngine.GameObject go;

		go = GameObject.Instantiate (prefab);

		// Reparent, then reset local position and scale, so the tile starts at the grid origin at
		// unit size until the grid lays it out.
		go.transform.parent = grid.transform;

		go.transform.localPosition = Vector3.zero;

		go.transform.localScale = Vector3.one;

		 

		// The prefab needs a child named Icon that carries a UISprite, and iconname must name a
		// sprite that this UISprite can display.
		go.GetChildByName("Icon").GetComponent<UISprite>().spriteName = iconname;

		return go;

	}

	public UnityEngine.GameObject AddShapeToGrid(string keyId, UnityEngine.GameObject prefab, UnityEngine.GameObject grid, bool shapeExplorer = false, float newScale = 1.0f, int index = -1){

		// GetMeshData's result is used without a null check, so keyId must be a mesh MeshManager
		// knows.
		DataModelMesh newMesh = MeshManager.Instance.GetMeshData(keyId);


		UnityEngine.GameObject go;

		go = GameObject.Instantiate (prefab);

		go.transform.parent = grid.transform;

		// Picks the ID list that defines tile order. The voxel grid uses the current voxel
		// category's list, and the shape-panel grid uses the current shape category's list. Every
		// other grid, including the gears grid and the explorer search grid, uses the toy-designer
		// drawer list. A missing category key yields null.
		List<string> idList = (grid == ReferenceManagerStart.Instance.shape3DInVoxelGrid) ? (HandleSocialEvents.Instance.meshInVoxelCategoriesIds.ContainsKey(UserSettings.Instance.currentCategoryVoxel) ? HandleSocialEvents.Instance.meshInVoxelCategoriesIds[UserSettings.Instance.currentCategoryVoxel] : null) :
			(grid == ReferenceManagerStart.Instance.shape3DInShapePanelGrid) ? (HandleSocialEvents.Instance.meshInCategoriesIds.ContainsKey(UserSettings.Instance.currentCategory) ? HandleSocialEvents.Instance.meshInCategoriesIds[UserSettings.Instance.currentCategory] : null) : HandleSocialEvents.Instance.meshInToyDesignerDrawerIDs;


		// An explicit index wins. Otherwise the index is the ID's position in idList, or -1 when
		// the list is null or doesn't hold the ID.
		int newIndex = (index != -1) ? index : (idList != null ? idList.IndexOf(keyId) : -1);

		// Example: a locked mesh at index 5 is named locked005 and an unlocked one 005. An index
		// of -1 formats as -001.
		go.name = (!newMesh.unlocked ? "locked" : "") + newIndex.ToString("000");

		OnDragShape dragScript = go.GetComponent<OnDragShape>();

		// The OnDragShape of the 3D shape-panel prefab may sit on the root or on a child named
		// Background; the code below assumes one of them has it.
		if (prefab == shape3DInShapePanelPrefab)

		{

			if (dragScript == null)

			{

				dragScript = go.GetChildByName ("Background").GetComponent<OnDragShape> ();

			}

			UITexture texture = dragScript.iconTexture;

			if (newMesh.meshType == DataModel.MeshType.gear)

			{

				// Gears get a fixed icon chosen by a substring of the mesh name. A gear whose name
				// contains neither involute nor custom keeps the prefab's texture.
				if (newMesh.meshName.Contains("involute"))

				{

					texture.mainTexture = involuteGearIcon;

				}

				else if (newMesh.meshName.Contains("custom"))

				{

					texture.mainTexture = customGearIcon;

				}

			}

			else

			{

				// Subscribing lets a texture that is set on the mesh later reach this tile through
				// the drag script's OnTextureChanged handler.
				newMesh.onTextureChangedE += dragScript.OnTextureChanged;

				texture.mainTexture = newMesh.GetTexture();



				// While isTextureRequestRunning is set, no further download starts for this mesh,
				// so other tiles of the same mesh depend on the event above. The .jpg suffix is
				// written back to the mesh's pictureUrl, so later checks see the suffixed URL.
				if (texture.mainTexture == null && !string.IsNullOrEmpty(newMesh.pictureUrl) && !newMesh.isTextureRequestRunning)

				{

					newMesh.isTextureRequestRunning = true;

					if(!newMesh.pictureUrl.EndsWith(".jpg"))

						newMesh.pictureUrl += ".jpg";

					StartCoroutine(SocialManager.Instance.LoadMeshTextureWWW(newMesh.pictureUrl, newMesh.uniqueID, texture));

				}

			}



			// If a texture is already there, the tile shows at once: a pop sound plays at a random
			// musical pitch and the loading indicator is hidden. Otherwise the indicator keeps the
			// prefab's state.
			if (texture.mainTexture != null) {

				MasterAudio.PlaySoundAndForget("MeshPopIn",1f, HelperExtension.GetRandomMusicalPitch());

				dragScript.loadingIndicator.SetActive (false);

			}

			dragScript.inShapeExplorer = shapeExplorer;

		}



		// Iterating a Transform visits only immediate children, so only the tile root and its
		// direct children take the grid's layer; deeper descendants keep the prefab's layers.
		go.layer = grid.layer;

		foreach (UnityEngine.Transform t in go.transform) {

			t.gameObject.layer = grid.layer;

			UIButtonSelectable uiSelectable = t.GetComponent<UIButtonSelectable>();

			// Selectable buttons get this grid as their selection root. If dragScript is still
			// null, the first such child that has an OnDragShape supplies it.
			if (uiSelectable != null) {

				uiSelectable.selectableButtonRoot = grid.transform;

				if (dragScript == null)

					dragScript = t.GetComponent<OnDragShape> ();

			}

		}

		// Scale and position are applied after reparenting and child setup. newScale multiplies
		// uniformly, so 0.5 gives a half-size tile.
		go.transform.localScale = UnityEngine.Vector3.one * newScale;

		go.transform.localPosition = UnityEngine.Vector3.zero;
		
		// Shows the new badge for meshes flagged newShape, when the prefab has a badge object.
		if((newMesh.newShape) && dragScript != null && dragScript.newIconObject != null)
			dragScript.newIconObject.SetActive(true);

		if (dragScript != null) {

			// Tiles without any OnDragShape get no mesh data bound.
			dragScript.SetMeshInfo (newMesh);

		}

		return go;

	}



	/// <summary>
	/// Shows the UI sections and scroll panel for designType: a toy-designer layout, a gears
	/// layout, or the shaper layout for every other type except Voxel. Voxel changes no sections
	/// but still runs the table reposition and the panel resets below.
	/// </summary>
	public void UpdateGridShapes(EnuDesignType designType){

		if (DesignManager.Instance.UIPanel3D != null)

		{

			DesignManager.Instance.UIPanel3D.SetActive (true);

		}

		
		// The toy designer hides the shaper, gears, table and help controls, and rebuilds the tag
		// popup starting from All.
		if (designType == EnuDesignType.ToyDesigner) {

			if (ShapePanelManager.Instance && ShapePanelManager.Instance.toyDesignerSection) {

				ShapePanelManager.Instance.toyDesignerSection.SetActive (true);

			}


			if (ShapePanelManager.Instance && ShapePanelManager.Instance.shaperSection) {

				ShapePanelManager.Instance.shaperSection.SetActive (false);

			}


			if (ShapePanelManager.Instance && ShapePanelManager.Instance.gearsSection) {

				ShapePanelManager.Instance.gearsSection.SetActive (false);

			}


			if (ShapePanelManager.Instance && ShapePanelManager.Instance.tableSectionMachine) {

				ShapePanelManager.Instance.tableSectionMachine.SetActive (false);

			}


			if (ShapePanelManager.Instance && ShapePanelManager.Instance.tableSectionBuildingMaterials) {

				ShapePanelManager.Instance.tableSectionBuildingMaterials.SetActive (false);

			}


			if (ShapePanelManager.Instance && ShapePanelManager.Instance.tableSectionShaperControls) {

				ShapePanelManager.Instance.tableSectionShaperControls.SetActive (false);

			}
			
			if (ShapePanelManager.Instance && ShapePanelManager.Instance.helpButton) {

				ShapePanelManager.Instance.helpButton.SetActive (false);

			}


			if (ShapePanelManager.Instance && ShapePanelManager.Instance.popupListMeshTags) {

				ShapePanelManager.Instance.popupListMeshTags.gameObject.SetActive (true);

				ShapePanelManager.Instance.popupListMeshTags.items.Clear ();

				ShapePanelManager.Instance.popupListMeshTags.items.Add ("All");

			}

			

			ReferenceManagerStart.Instance.shape3DInShapePanelDraggablePanel.gameObject.SetActive(false);

			ReferenceManagerStart.Instance.shape3DInGearsDraggablePanel.gameObject.SetActive(false);
			ReferenceManagerStart.Instance.shape3DInToyDesignerDraggablePanel.gameObject.SetActive(true);
			// The shared drag collider scrolls whichever panel is visible, so it is retargeted on
			// each switch.
			ReferenceManagerStart.Instance.shape3DDragCollider.scrollView = ReferenceManagerStart.Instance.shape3DInToyDesignerDraggablePanel;

			if (ShapePanelManager.Instance != null && ShapePanelManager.Instance.popupListMeshTags != null) {

				// Collects popup entries from tags on toy-designer drawer meshes. Only tags that
				// start with an underscore and aren't listed markers are used, with the underscore
				// stripped and duplicates skipped. Example: _animals adds animals, while
				// _shape_pack_1, _imported and head add nothing.
				foreach (DataModelMesh t in MeshManager.Instance.Meshes.Values) {

					if (t.isInToyDesignerDrawer) {

						foreach (DataModel.DataModelTag tag in t.tagDatas) {

							string theTag = tag.text;

							if (theTag != null && theTag.Length > 0 && theTag != "_shape_library" && theTag != "_imported" && theTag != "_drawn" && !theTag.Contains("_card_pack") &&

								theTag != "toydesigner" && theTag != "shaper" && theTag != "gears" && theTag [0] == '_' && !theTag.StartsWith ("_shape_pack") && !theTag.StartsWith("_initial")) {

								string tagName = (theTag [0] == '_') ? theTag.Substring (1) : theTag;

								if (!ShapePanelManager.Instance.popupListMeshTags.items.Contains (tagName)) {

									ShapePanelManager.Instance.popupListMeshTags.items.Add (tagName);

								}

							}

						}

					}

				}

			}

			if(ShapePanelManager.Instance)
			{
				// Applies the current popup value with refreshGrid false, so this call skips the
				// toy grid's reposition and panel reset.
				this.SetTagForGridShapes(false);
			}

		} else if (designType == EnuDesignType.Gears) {

			if (ShapePanelManager.Instance && ShapePanelManager.Instance.toyDesignerSection) {

				ShapePanelManager.Instance.toyDesignerSection.SetActive (false);

			}


			if (ShapePanelManager.Instance && ShapePanelManager.Instance.shaperSection) {

				ShapePanelManager.Instance.shaperSection.SetActive (false);

			}


			if (ShapePanelManager.Instance && ShapePanelManager.Instance.gearsSection) {

				ShapePanelManager.Instance.gearsSection.SetActive (true);

			}


			if (ShapePanelManager.Instance && ShapePanelManager.Instance.tableSectionMachine) {

				ShapePanelManager.Instance.tableSectionMachine.SetActive (true);

			}


			if (ShapePanelManager.Instance && ShapePanelManager.Instance.tableSectionBuildingMaterials) {

				ShapePanelManager.Instance.tableSectionBuildingMaterials.SetActive (true);

			}


			if (ShapePanelManager.Instance && ShapePanelManager.Instance.tableSectionShaperControls) {

				ShapePanelManager.Instance.tableSectionShaperControls.SetActive (false);

			}
			
			if (ShapePanelManager.Instance && ShapePanelManager.Instance.helpButton) {

				ShapePanelManager.Instance.helpButton.SetActive (false);

			}


			ReferenceManagerStart.Instance.shape3DInShapePanelDraggablePanel.gameObject.SetActive(false);
			ReferenceManagerStart.Instance.shape3DInToyDesignerDraggablePanel.gameObject.SetActive(false);
			ReferenceManagerStart.Instance.shape3DInGearsDraggablePanel.gameObject.SetActive(true);
			ReferenceManagerStart.Instance.shape3DDragCollider.scrollView = ReferenceManagerStart.Instance.shape3DInGearsDraggablePanel;

		}
		else if (designType != EnuDesignType.Voxel)
		{
			
			// The shaper layout hides the tag popup and shows the shaper controls and help button.
			if (ShapePanelManager.Instance && ShapePanelManager.Instance.toyDesignerSection) {

				ShapePanelManager.Instance.toyDesignerSection.SetActive (false);

			}


			if (ShapePanelManager.Instance && ShapePanelManager.Instance.shaperSection) {

				ShapePanelManager.Instance.shaperSection.SetActive (true);

			}


			if (ShapePanelManager.Instance && ShapePanelManager.Instance.gearsSection) {

				ShapePanelManager.Instance.gearsSection.SetActive (false);

			}


			if (ShapePanelManager.Instance && ShapePanelManager.Instance.popupListMeshTags) {

				ShapePanelManager.Instance.popupListMeshTags.gameObject.SetActive (false);

			}


			if (ShapePanelManager.Instance && ShapePanelManager.Instance.tableSectionMachine) {

				ShapePanelManager.Instance.tableSectionMachine.SetActive (false);

			}


			if (ShapePanelManager.Instance && ShapePanelManager.Instance.tableSectionBuildingMaterials) {

				ShapePanelManager.Instance.tableSectionBuildingMaterials.SetActive (false);

			}


			if (ShapePanelManager.Instance && ShapePanelManager.Instance.tableSectionShaperControls) {

				ShapePanelManager.Instance.tableSectionShaperControls.SetActive (true);

			}
			
			if (ShapePanelManager.Instance && ShapePanelManager.Instance.helpButton) {

				ShapePanelManager.Instance.helpButton.SetActive (true);

			}


			ReferenceManagerStart.Instance.shape3DInGearsDraggablePanel.gameObject.SetActive(false);
			ReferenceManagerStart.Instance.shape3DInToyDesignerDraggablePanel.gameObject.SetActive(false);
			ReferenceManagerStart.Instance.shape3DInShapePanelDraggablePanel.gameObject.SetActive(true);
			ReferenceManagerStart.Instance.shape3DDragCollider.scrollView = ReferenceManagerStart.Instance.shape3DInShapePanelDraggablePanel;

		}

		if (ShapePanelManager.Instance != null) {

			// Reposition is requested through a flag here, which is why ResetPositions waits
			// before resetting the panels.
			ShapePanelManager.Instance.menuTable.repositionNow = true;

		}



		StartCoroutine (ResetPositions ());

	}

	private IEnumerator ResetPositions ()
	{

		// Waiting two frames gives the repositioning requested above time to run before the scroll
		// panels snap back. Only panels still active are reset.
		yield return null;
		yield return null;

		if (ReferenceManagerStart.Instance.shape3DInShapePanelDraggablePanel.gameObject.activeInHierarchy) {

			ReferenceManagerStart.Instance.shape3DInShapePanelDraggablePanel.ResetPosition ();

		}

		if (ReferenceManagerStart.Instance.shape3DInToyDesignerDraggablePanel.gameObject.activeInHierarchy) {

			ReferenceManagerStart.Instance.shape3DInToyDesignerDraggablePanel.ResetPosition ();

		}


	}


	/// <summary>
	/// A tile is shown when the popup value is All, when its mesh has that value as a tag with an
	/// underscore prefix, or when it is one of MeshManager's default meshes and has the bare tag.
	/// Example: value animals shows meshes tagged _animals plus default meshes tagged animals.
	/// ShapePanelManager.Instance and its popup must exist.
	/// </summary>
	public void SetTagForGridShapes(bool refreshGrid = true)
	{

		int itemsShowing = 0;

		foreach (UnityEngine.Transform shape in ReferenceManagerStart.Instance.shape3DInToyDesignerGrid.transform) {

			OnDragShape[] shapes = shape.GetComponentsInChildren<OnDragShape> (true);

			if (shapes.Length > 0) {

				// The first OnDragShape in the tile, inactive ones included, identifies its mesh.
				// Tiles with none keep their active state.
				string meshID = shapes [0].uniqueID;

				DataModelMesh dm = MeshManager.Instance.GetMeshData (meshID);

				bool activeState = ShapePanelManager.Instance.popupListMeshTags.value == "All" || dm.ContainsTag ("_" + ShapePanelManager.Instance.popupListMeshTags.value)


					|| (MeshManager.Instance.defaultMeshes.Contains (dm) && dm.ContainsTag (ShapePanelManager.Instance.popupListMeshTags.value));



				shape.gameObject.SetActive (activeState);

				if (activeState) {

					itemsShowing++;

				}

			}

		}

		UIGrid grid = ReferenceManagerStart.Instance.shape3DInToyDesignerGrid.GetComponent<UIGrid> ();

		// If the grid is inactive, Reposition and ResetPosition are deferred through flags.
		// Otherwise they run now.
		if (refreshGrid) {

			if (!grid.gameObject.activeInHierarchy) {

				grid.repositionNow = true;
				ReferenceManagerStart.Instance.shape3DInToyDesignerDraggablePanel.resetPositionNow = true;

			} else {

				grid.Reposition ();

				ReferenceManagerStart.Instance.shape3DInToyDesignerDraggablePanel.ResetPosition();

			}

			
			ShapePanelManager.Instance.menuTable.repositionNow = true;

		}

	}





	/// <summary>
	/// Rebuilds the models grid from the painter's icon names, creating one tile per frame. Tiles
	/// start inactive and are switched on a row at a time. Example: with maxPerLine 4 and 10 icons,
	/// rows activate after the 4th and 8th tile, and the last 2 after the loop. maxPerLine must be
	/// nonzero for the modulo.
	/// </summary>
	public IEnumerator PopulateModels ()
	{
		ClearModelsGrid();
		
		if (currentModelsGrid) 
		{
			int itemsAdded = 0;

			List<UnityEngine.GameObject> itemsToActivate = new List<UnityEngine.GameObject>();
			UIGrid gridComponent = currentModelsGrid.GetComponent<UIGrid>();

			if (DoodlerIO.Instance != null && DoodlerIO.Instance.painter != null && DoodlerIO.Instance.painter.iconNames != null) {

				foreach (string iconname in DoodlerIO.Instance.painter.iconNames) {

					UnityEngine.GameObject go = AddModelToGrid(iconname, modelInModelPanelPrefab, currentModelsGrid);
					itemsToActivate.Add(go);

					go.SetActive(false);

					if (++itemsAdded % gridComponent.maxPerLine == 0)
					{
						for (int i = 0; i < itemsToActivate.Count; i++)
						{

							itemsToActivate[i].SetActive(true);

						}

						itemsToActivate.Clear();

						if (!currentModelsGrid.activeInHierarchy) {

							gridComponent.repositionNow = true;

						}

						else {

							gridComponent.Reposition();
						}

					}

					// Yielding after each icon spreads tile creation over frames.
					yield return null;
				}
				
			}

			// This also runs when no icon was added, so an emptied grid is still repositioned.
			if (itemsAdded == 0 || itemsToActivate.Count > 0)
			{
				for (int i = 0; i < itemsToActivate.Count; i++)
				{

					itemsToActivate[i].SetActive(true);

				}

				itemsToActivate.Clear();

				if (!currentModelsGrid.activeInHierarchy) {

					gridComponent.repositionNow = true;

				}
				else {

					gridComponent.Reposition();
				}

			}

		}

	}

	/// <summary>
	/// Renames each tile in the shape or voxel grid to its zero-padded position in the current
	/// category's ID list, then repositions the grid and resets its panel. Voxel mode follows the
	/// current design's type. The category key must exist in the matching dictionary, and every
	/// tile must hold an OnDragShape.
	/// </summary>
	public void RefreshCurrentCategoryIndexes(){


		bool voxelMode = (ShapeManager.Instance.GetDesign () != null && ShapeManager.Instance.GetDesign ().designType == EnuDesignType.Voxel);

		string category = (voxelMode) ? UserSettings.Instance.currentCategoryVoxel : UserSettings.Instance.currentCategory;

		UIGrid grid = voxelMode ? ReferenceManagerStart.Instance.shape3DInVoxelGrid.GetComponent<UIGrid>() : ReferenceManagerStart.Instance.shape3DInShapePanelGrid.GetComponent<UIGrid>();

		List<string> idList = voxelMode ? HandleSocialEvents.Instance.meshInVoxelCategoriesIds[category]	: HandleSocialEvents.Instance.meshInCategoriesIds[category];

		foreach (Transform t in grid.GetChildList()) {

			OnDragShape dragShape = t.GetComponentInChildren<OnDragShape>();

			// Example: a tile whose ID is third in the list becomes 002, and one missing from the
			// list becomes -001. Unlike AddShapeToGrid, no locked prefix is added.
			t.name =  idList.IndexOf(dragShape.uniqueID).ToString("000");

		}

		grid.enabled = true;

		grid.Reposition();
		
		if (voxelMode) {

			ReferenceManagerStart.Instance.shape3DInVoxelDraggablePanel.ResetPosition();
		}else {

			ReferenceManagerStart.Instance.shape3DInShapePanelDraggablePanel.ResetPosition();

		}


	}

	/// <summary>
	/// Voxel-only version of the renumbering above. It does nothing when the current voxel category
	/// has no ID list.
	/// </summary>
	public void RefreshCurrentVoxelCategoryIndexes(){


		string voxelCategory = UserSettings.Instance.currentCategoryVoxel;

		UIGrid voxelGrid = ReferenceManagerStart.Instance.shape3DInVoxelGrid.GetComponent<UIGrid>();

		if (HandleSocialEvents.Instance.meshInVoxelCategoriesIds.ContainsKey (voxelCategory)) {


			List<string> voxelIdList = HandleSocialEvents.Instance.meshInVoxelCategoriesIds [voxelCategory];

			foreach (Transform t in voxelGrid.GetChildList ()) {

				OnDragShape dragShape = t.GetComponentInChildren<OnDragShape> ();

				t.name = voxelIdList.IndexOf (dragShape.uniqueID).ToString ("000");

			}

			voxelGrid.enabled = true;

			voxelGrid.Reposition ();

			ReferenceManagerStart.Instance.shape3DInVoxelDraggablePanel.ResetPosition ();
		}

	}

	/// <summary>
	/// With all three displayed categories blank, the next PopulateShapes call refills for any
	/// non-empty category.
	/// </summary>
	public void ResetCurrentCategories(){

		displayedEditorCategory = "";
		displayedEditorCategoryVoxel = "";
		_displayedShapeExplorerCategory = "";

	}

	/// <summary>
	/// With the search term stored as the displayed explorer category, a later explorer
	/// PopulateShapes refills unless its category equals that term.
	/// </summary>
	public void SearchedShapeExplorer (string searchTerm)
	{
		_displayedShapeExplorerCategory = searchTerm;
	}

	/// <summary>
	/// Appends each mesh whose category is the current shape category to meshInDrawerIDs;
	/// otherwise, if it is the current voxel category, to meshInVoxelDrawerIDs. If both current
	/// categories are equal, matches go only to the first list. IDs already in a list are appended
	/// again.
	/// </summary>
	public void AddLocalMeshes(List<string> meshInDrawerIDs, List<string> meshInVoxelDrawerIDs){

		foreach (KeyValuePair<string,DataModelMesh> kvp in MeshManager.Instance.Meshes) {

			DataModelMesh dm = kvp.Value;

			if (dm.category == UserSettings.Instance.currentCategory) {

				meshInDrawerIDs.Add (dm.uniqueID);
			}else if (dm.category == UserSettings.Instance.currentCategoryVoxel) {

				meshInVoxelDrawerIDs.Add (dm.uniqueID);
			}

		}

	}

	/// <summary>
	/// The non-voxel pass runs for every designType except Voxel, and the voxel pass for Voxel and
	/// NoModule, so NoModule runs both. A pass fills only when forceUpdate is set or its target
	/// differs from the category last displayed; a non-empty forcedCategory replaces the current
	/// category. With clear false, tiles are appended and IDs already in the grid are skipped.
	/// </summary>
	public IEnumerator PopulateShapes (bool shapeExplorer, EnuDesignType designType = EnuDesignType.NoModule, bool clear = true, bool forceUpdate = false, string forcedCategory = "")
	{
		Debug.LogFormat("PopulateShapes - shapeExplorer {0} designType {1}", shapeExplorer, designType);
		// Polls once per frame until MakerAssets finishes loading local meshes, so mesh data and
		// category lists are read only after that load.
		while(MakerAssets.Instance.isLoadingLocalMeshes)
		{
			yield return null;
		}
		

		List<string> idList = null;

		if (designType != EnuDesignType.Voxel) {

			string catToFill = forcedCategory == "" ? UserSettings.Instance.currentCategory : forcedCategory;

			if (forceUpdate ||
			    (shapeExplorer && _displayedShapeExplorerCategory != catToFill) ||
			    (!shapeExplorer && displayedEditorCategory != catToFill)) {

				if (HandleSocialEvents.Instance.meshInCategoriesIds.ContainsKey (catToFill)) {

					idList = HandleSocialEvents.Instance.meshInCategoriesIds [catToFill];

				}



				if (clear) {

					ClearShapes (shapeExplorer);

				}


				// Iterating a copy of the values keeps the loop's enumeration valid even if
				// MeshManager's dictionary changes meanwhile.
				List<DataModelMesh> meshes = new List<DataModelMesh>(MeshManager.Instance.Meshes.Values);

				int itemsAdded = 0;
				List<UnityEngine.GameObject> itemsToActivate = new List<UnityEngine.GameObject> ();

				// Replaced below by the explorer or shape-panel grid. When the shape-panel grid is
				// missing, this pass adds nothing but still records the category.
				UIGrid grid = currentShapesGrid.GetComponent<UIGrid>();

				if (ReferenceManagerStart.Instance.shape3DInShapePanelGrid) {


					itemsAdded = 0;

					grid = shapeExplorer ? ShapeExplorer.Instance.searchGrid : ReferenceManagerStart.Instance.shape3DInShapePanelGrid.GetComponent<UIGrid> ();
					UIGrid gridInToyDesigner = ReferenceManagerStart.Instance.shape3DInToyDesignerGrid != null ? ReferenceManagerStart.Instance.shape3DInToyDesignerGrid.GetComponent<UIGrid> () : null;

					int itemsAddedInTD = itemsAdded;
					List<UnityEngine.GameObject> itemsToActivateInTD = new List<UnityEngine.GameObject> ();


					//Sort toydesigner shapes

					HandleSocialEvents.Instance.meshInToyDesignerDrawerIDs.Sort (delegate(string x, string y) {

						// Sorts the toy-designer drawer IDs by the first of these tags each mesh
						// has, with no match ranking last, then by string comparison of the IDs.
						// Example: a mesh tagged head (rank 2) sorts after one tagged _body (rank
						// 0), and two meshes with none (rank 4) fall back to comparing IDs. If
						// either ID isn't in MeshManager, only the ID comparison applies.
						string[] tags = { "_body","limb","head","other" };


						if (MeshManager.Instance.Meshes.ContainsKey (x) & MeshManager.Instance.Meshes.ContainsKey (y)) {

							int i0 = 0;
							int i1 = 0;

							for (i0 = 0; i0 < tags.Length; i0++) {

								if (MeshManager.Instance.Meshes [x].ContainsTag (tags [i0])) {
									break;
								}

							}

							for (i1 = 0; i1 < tags.Length; i1++) {

								if (MeshManager.Instance.Meshes [y].ContainsTag (tags [i1])) {
									break;
								}

							}

							if (i0 < i1) {

								return -1;

							} else if (i0 > i1) {

								return 1;
							}


						}

						return string.Compare (x, y);

					});


					// When appending, IDs of tiles already in the target grid are collected, so
					// the same mesh isn't added twice.
					List<string> alreadyAddedIds = new List<string>(); 

					if (!clear) {

						foreach (Transform t in shapeExplorer ? ShapeExplorer.Instance.searchGrid.transform : ReferenceManagerStart.Instance.shape3DInShapePanelGrid.transform) {

							OnDragShape onDragShapeInGrid = t.GetComponentInChildren<OnDragShape> ();

							if (onDragShapeInGrid != null) {

								alreadyAddedIds.Add (onDragShapeInGrid.uniqueID);

							}

						}
					}

					foreach (DataModelMesh dm in meshes) {




						// The mesh with this fixed ID is set unlocked and placed in the gears grid
						// whatever its category.
						if (dm.uniqueID == "1f591628-c16c-43d1-8966-1ec7bd1def18") {

							dm.unlocked = true;
							AddShapeToGrid (dm.uniqueID, Instance.shape3DInShapePanelPrefab, ReferenceManagerStart.Instance.shape3DInGearsGrid, false, 1.0f);

							if (!ReferenceManagerStart.Instance.shape3DInGearsGrid.activeInHierarchy) {

								ReferenceManagerStart.Instance.shape3DInGearsGrid.GetComponent<UIGrid> ().repositionNow = true;
								ReferenceManagerStart.Instance.shape3DInGearsDraggablePanel.resetPositionNow = true;

							} else {

								ReferenceManagerStart.Instance.shape3DInGearsGrid.GetComponent<UIGrid> ().Reposition ();
								ReferenceManagerStart.Instance.shape3DInGearsDraggablePanel.ResetPosition();

							}

						}
						// A mesh goes into the category grid only if it is in the category's ID
						// list, and that list position becomes its tile name.
						if (idList != null && idList.Contains(dm.uniqueID) && !alreadyAddedIds.Contains(dm.uniqueID)) {


							// && binds tighter than ||, so voxel meshes are always skipped, and in
							// the _drawn category every non-shape mesh is skipped too.
							if (catToFill == "_drawn" &&  dm.meshType != DataModel.MeshType.shape || dm.meshType == DataModel.MeshType.voxel)
								continue;
							

							UnityEngine.GameObject go = AddShapeToGrid(dm.uniqueID, Instance.shape3DInShapePanelPrefab,
								grid.gameObject, shapeExplorer,1.0f, idList.IndexOf(dm.uniqueID));
							
							itemsToActivate.Add (go);
							go.SetActive(false);

							// Same row-at-a-time activation as PopulateModels. This loop never
							// yields, so all tiles are created within one frame.
							if (++itemsAdded % grid.maxPerLine == 0) {
								for (int i = 0; i < itemsToActivate.Count; i++) {

									itemsToActivate [i].SetActive (true);

								}

								itemsToActivate.Clear ();
							}
						}

						// Every mesh flagged for the toy-designer drawer is added there too,
						// regardless of category; the explorer skips this. The toy-designer grid
						// must exist here, since its maxPerLine is read.
						if (!shapeExplorer && dm.isInToyDesignerDrawer) {


							UnityEngine.GameObject go2 = AddShapeToGrid(dm.uniqueID, Instance.shape3DInShapePanelPrefab,
								ReferenceManagerStart.Instance.shape3DInToyDesignerGrid, shapeExplorer);
							itemsToActivateInTD.Add (go2);
							go2.SetActive(false);

							if (++itemsAddedInTD % gridInToyDesigner.maxPerLine == 0) {
								for (int i = 0; i < itemsToActivateInTD.Count; i++) {

									itemsToActivateInTD [i].SetActive (true);

								}

								itemsToActivateInTD.Clear ();
							}

						}


						// Each gear mesh is added to the gears grid, which is repositioned after
						// every addition, or deferred while inactive.
						if (dm.meshType == DataModel.MeshType.gear && ReferenceManagerStart.Instance.shape3DInGearsGrid != null) {
							AddShapeToGrid (dm.uniqueID, Instance.shape3DInShapePanelPrefab, ReferenceManagerStart.Instance.shape3DInGearsGrid);

							if (!ReferenceManagerStart.Instance.shape3DInGearsGrid.activeInHierarchy) {

								ReferenceManagerStart.Instance.shape3DInGearsGrid.GetComponent<UIGrid> ().repositionNow = true;
								ReferenceManagerStart.Instance.shape3DInGearsDraggablePanel.resetPositionNow = true;

							} else {

								ReferenceManagerStart.Instance.shape3DInGearsGrid.GetComponent<UIGrid> ().Reposition ();
								ReferenceManagerStart.Instance.shape3DInGearsDraggablePanel.ResetPosition();

							}

						}

					}


					// Activates the last, partial row that the modulo check never reached.
					if (itemsAdded == 0 || itemsToActivate.Count > 0) {
						for (int i = 0; i < itemsToActivate.Count; i++) {

							itemsToActivate [i].SetActive (true);

						}

						itemsToActivate.Clear ();

					}

					// The explorer grid is repositioned at once. The editor grid waits for
					// activation while hidden, and its panel resets only on a full refill, so
					// appending keeps the scroll position.
					if (shapeExplorer) {
						grid.Reposition ();
						if (ShapeExplorer.Instance.searchPanelScrollView.gameObject.activeInHierarchy) {
							ShapeExplorer.Instance.searchPanelScrollView.ResetPosition ();
						}
					} else {
						if (!ReferenceManagerStart.Instance.shape3DInShapePanelGrid.activeInHierarchy) {

							grid.repositionNow = true;
							ReferenceManagerStart.Instance.shape3DInShapePanelDraggablePanel.resetPositionNow = true;

						} else {

							grid.Reposition ();
							if (clear) {
							ReferenceManagerStart.Instance.shape3DInShapePanelDraggablePanel.ResetPosition ();
							}
						}
					}

					if (ReferenceManagerStart.Instance.shape3DInToyDesignerGrid) {

						if (itemsAddedInTD == 0 || itemsToActivateInTD.Count > 0) {
							for (int i = 0; i < itemsToActivateInTD.Count; i++) {

								itemsToActivateInTD [i].SetActive (true);

							}

							itemsToActivateInTD.Clear ();

						}



						if (!ReferenceManagerStart.Instance.shape3DInToyDesignerGrid.activeInHierarchy) {

							gridInToyDesigner.repositionNow = true;
							ReferenceManagerStart.Instance.shape3DInToyDesignerDraggablePanel.resetPositionNow = true;

						} else {

							gridInToyDesigner.Reposition ();
							ReferenceManagerStart.Instance.shape3DInToyDesignerDraggablePanel.ResetPosition();

						}
						
					}
					


				}



				// The category is recorded only after the grids are filled, and the loading
				// indicators are hidden.
				if (shapeExplorer) {

					_displayedShapeExplorerCategory = catToFill;
					ShapeExplorer.Instance.searchLoadingIndicator.SetActive(false);
				} else {
					displayedEditorCategory = catToFill;
				}

				if(ShapePanelManager.Instance && ShapePanelManager.Instance.shapesLoadingIndicator.activeSelf)
				{
					ShapePanelManager.Instance.shapesLoadingIndicator.SetActive(false);
				}

			}
			

		}


		if (designType == EnuDesignType.Voxel || designType == EnuDesignType.NoModule) {

			// A non-empty forcedCategory overrides the voxel category too, so a NoModule call with
			// one fills both passes from the same name.
			string catToFill = forcedCategory != "" ? forcedCategory : UserSettings.Instance.currentCategoryVoxel;

			if (forceUpdate ||
			    (shapeExplorer && _displayedShapeExplorerCategory != catToFill) ||
			    (!shapeExplorer && displayedEditorCategoryVoxel != catToFill)) {
				if (HandleSocialEvents.Instance.meshInVoxelCategoriesIds.ContainsKey (catToFill)) {

					idList = HandleSocialEvents.Instance.meshInVoxelCategoriesIds [catToFill];

				} else {

					idList = null;
				}


				if (clear) {

					ClearShapes (shapeExplorer, true);

				}


				List<DataModelMesh> meshes = new List<DataModelMesh>(MeshManager.Instance.Meshes.Values);


				UIGrid grid = shapeExplorer ? ShapeExplorer.Instance.searchGrid : ReferenceManagerStart.Instance.shape3DInVoxelGrid.GetComponent<UIGrid>();

				List<string> alreadyAddedIds = new List<string>(); 

				if (!clear) {

					foreach (Transform t in grid.transform) {

						OnDragShape onDragShapeInGrid = t.GetComponentInChildren<OnDragShape> ();

						if (onDragShapeInGrid != null) {

							alreadyAddedIds.Add (onDragShapeInGrid.uniqueID);

						}

					}
				}

				foreach (DataModelMesh dm in meshes) {


					// Adds voxel meshes whose category equals the target. For _offline it also
					// takes meshes listed under _offline in the voxel category IDs. Unlike the
					// non-voxel pass, tiles aren't hidden and activated in rows.
					if (dm.meshType == DataModel.MeshType.voxel) {

						if(dm.category == catToFill || (catToFill == "_offline" && HandleSocialEvents.Instance.meshInVoxelCategoriesIds.ContainsKey("_offline") &&
								HandleSocialEvents.Instance.meshInVoxelCategoriesIds["_offline"].Contains(dm.uniqueID))){

							if (!alreadyAddedIds.Contains (dm.uniqueID)) {

								AddShapeToGrid (dm.uniqueID, Instance.shape3DInShapePanelPrefab,
									grid.gameObject, shapeExplorer);

							}

						}

					}

				}

				// The panel resets only on a full refill when the grid is active; a hidden grid
				// gets both flags instead.
				UIScrollView voxelFillPanel = shapeExplorer ? ShapeExplorer.Instance.searchPanelScrollView : ReferenceManagerStart.Instance.shape3DInVoxelDraggablePanel;

				if (!grid.gameObject.activeInHierarchy) {

					grid.repositionNow = true;
					voxelFillPanel.resetPositionNow = true;

				} else {

					grid.Reposition ();

					if (clear) {
					voxelFillPanel.ResetPosition ();
					}

				}



				if (shapeExplorer) {
					_displayedShapeExplorerCategory = catToFill;
				} else {
					displayedEditorCategoryVoxel = catToFill;
				}

				if(VoxelPanelManager.Instance && VoxelPanelManager.Instance.shapesLoadingIndicator.activeSelf)
				{
					VoxelPanelManager.Instance.shapesLoadingIndicator.SetActive(false);
				}

			}


		}



	}

	/// <summary>
	/// With a category: _mine goes to the front of the voxel drawer list and into the voxel grid,
	/// and a category that is the current shape category gets a tile in the shape grid. Any other
	/// category shows a badge and raises a per-category counter, for blocks in a voxel design and
	/// for shapes otherwise. With no category, the mesh's drawer flags and type choose the grid.
	/// </summary>
	public void AddNewShape(string sIdKey, string category = ""){

		DataModelMesh newMesh = MeshManager.Instance.GetMeshData (sIdKey);

		if (category != "") {

			if (category == "_mine") {

				// After the tile is added, RefreshCurrentVoxelCategoryIndexes renames the grid's
				// tiles from the current voxel category list.
				HandleSocialEvents.Instance.meshInVoxelDrawerIDs.Insert (0, sIdKey);
				UnityEngine.GameObject go = AddShapeToGrid (sIdKey, Instance.shape3DInShapePanelPrefab,
					ReferenceManagerStart.Instance.shape3DInVoxelGrid.gameObject);

				go.GetComponentInChildren<OnDragShape> ().newIconObject.SetActive (true);

				if (VoxelPanelManager.Instance.noResultsObject.activeSelf) {
					VoxelPanelManager.Instance.noResultsObject.SetActive (false);
				}

				RefreshCurrentVoxelCategoryIndexes ();

			} else if (UserSettings.Instance.currentCategory == category) {

				// Index 0 names the tile 000 (or locked000) until RefreshCurrentCategoryIndexes
				// renames every tile from the category list.
				UnityEngine.GameObject go = AddShapeToGrid (sIdKey, Instance.shape3DInShapePanelPrefab, currentShapesGrid, false, 1.0f, 0);
				go.GetComponentInChildren<OnDragShape> ().newIconObject.SetActive (true);
				RefreshCurrentCategoryIndexes ();

			}else if(ShapeManager.Instance.GetDesign() != null &&  ShapeManager.Instance.GetDesign().designType == EnuDesignType.Voxel)
			{
				
				if (VoxelPanelManager.Instance != null) {

					VoxelPanelManager.Instance.newShapesBadge.SetActive (true);

				}

				// Example: two new blocks in a category not on screen leave a count of 2 for it;
				// the first one adds the key with 1.
				if (UserSettings.Instance.newBlocksInCategory.ContainsKey (category)) {
					UserSettings.Instance.newBlocksInCategory [category] += 1;
				} else {
					UserSettings.Instance.newBlocksInCategory.Add (category, 1);
				}
					

			}else {




				if (ShapePanelManager.Instance != null) {

					ShapePanelManager.Instance.newShapesBadge.SetActive (true);
				}

				if (UserSettings.Instance.newShapesInCategory.ContainsKey (category)) {
					UserSettings.Instance.newShapesInCategory [category] += 1;
				} else {

					UserSettings.Instance.newShapesInCategory.Add (category, 1);
				}

			}

		} else {

			// Drawer meshes of type shape use the plain prefab in the current shapes grid. Free
			// meshes use the 3D prefab in the shape-panel grid, or in the toy-designer grid when
			// the current design is a toy designer. Other combinations add nothing.
			if(newMesh.isInDrawer || newMesh.isInToyDesignerDrawer)
			{
				if (newMesh.isInDrawer && newMesh.meshType == DataModel.MeshType.shape)
				{
					AddShapeToGrid (sIdKey, shapeInShapePanelPrefab, currentShapesGrid);
					if (!currentShapesGrid.activeInHierarchy) {

						currentShapesGrid.GetComponent<UIGrid>().repositionNow = true;

					} else {

						currentShapesGrid.GetComponent<UIGrid>().Reposition();
					}
				}
				else if(newMesh.meshType == DataModel.MeshType.free
				)
				{
					UnityEngine.GameObject currentGridIdObject = ReferenceManagerStart.Instance.shape3DInShapePanelGrid;

					DesignInfo designTarget = ShapeManager.Instance != null ? ShapeManager.Instance.GetDesign() : null;

					if(designTarget != null && designTarget.designType == EnuDesignType.ToyDesigner)
					{
						currentGridIdObject = ReferenceManagerStart.Instance.shape3DInToyDesignerGrid;
					}

					AddShapeToGrid (sIdKey, shape3DInShapePanelPrefab, currentGridIdObject);
					if (!currentGridIdObject.activeInHierarchy) {

						currentGridIdObject.GetComponent<UIGrid>().repositionNow = true;

					} else {

						currentGridIdObject.GetComponent<UIGrid>().Reposition();
					}
				
				}

			}

		}




	}

	public OnDragShape GetShapeFromGrid(string meshId){

		// Searches the shape-panel grid only and returns null when no tile has the ID.
		foreach (Transform t in ReferenceManagerStart.Instance.shape3DInShapePanelGrid.GetComponent<UIGrid>().GetChildList()) {

			OnDragShape dragShape = t.GetComponentInChildren<OnDragShape>();

			if (dragShape && dragShape.uniqueID == meshId) {

				return dragShape;

			}

		}

		return null;

	}

	public void ClearModelsGrid ()
	{
		if (!currentModelsGrid) { return; }
		
		// Iterates backward, so moving children out of the grid doesn't shift the indexes still to
		// visit.
		for (int i = currentModelsGrid.transform.childCount - 1; i >= 0; i--) 
		{
			Transform child = currentModelsGrid.transform.GetChild(i);

			// Destroy only takes effect later in the frame, so the child is moved out first;
			// otherwise the Reposition below would still lay it out.
			child.parent = child.parent.parent;
			Destroy(child.gameObject);
		}
		
		if (!currentModelsGrid.activeInHierarchy) {

			currentModelsGrid.GetComponent<UIGrid>().repositionNow = true;
			currentModelsPanel.resetPositionNow = true;


		} else {

			currentModelsGrid.GetComponent<UIGrid>().Reposition();
			currentModelsPanel.ResetPosition();
		}
	}

	public void ClearShapes (bool shapeExplorer, bool voxel =  false)
	{
		// Clears the shape-panel, toy-designer and gears grids for the editor, the voxel grid in
		// voxel mode, and the search grid for the explorer.
		if(!shapeExplorer && !voxel)
		{
			int startIndex = 0;
			ClearShapeGrid (ReferenceManagerStart.Instance.shape3DInShapePanelGrid, ReferenceManagerStart.Instance.shape3DInShapePanelDraggablePanel, startIndex);
			ClearShapeGrid (ReferenceManagerStart.Instance.shape3DInToyDesignerGrid, ReferenceManagerStart.Instance.shape3DInToyDesignerDraggablePanel, startIndex);
			ClearShapeGrid (ReferenceManagerStart.Instance.shape3DInGearsGrid, ReferenceManagerStart.Instance.shape3DInGearsDraggablePanel, 0);
		}else if(!shapeExplorer && voxel)
		{
			ClearShapeGrid (ReferenceManagerStart.Instance.shape3DInVoxelGrid, ReferenceManagerStart.Instance.shape3DInVoxelDraggablePanel, 0);
		}
		else
		{
			ClearShapeGrid (ShapeExplorer.Instance.searchGrid.gameObject, ShapeExplorer.Instance.searchPanelScrollView, 0);
		}
	}

	public void ClearShapeGrid (GameObject grid, UIScrollView draggablePanel, int minItemIndex)
	{
		if (grid != null) {
			// Children with indexes below minItemIndex are kept, so 0 clears everything. Each
			// removed child is moved under the UIRoot above it before the deferred Destroy, so the
			// Reposition below no longer counts it; a UIRoot must exist in the child's parents.
			for (int i = grid.transform.childCount - 1; i >= minItemIndex; i--) {
				Transform child = grid.transform.GetChild (i);

				var parent = NGUITools.FindInParents<UIRoot> (child.gameObject);

				child.parent = parent.transform;

				Destroy (child.gameObject);
			}

			// draggablePanel must be non-null whenever grid is, since both branches use it.
			if (!grid.activeInHierarchy) {

				grid.GetComponent<UIGrid> ().repositionNow = true;
				draggablePanel.resetPositionNow = true;

			} else {

				grid.GetComponent<UIGrid> ().Reposition ();
				draggablePanel.ResetPosition ();
			}
		}
	}
}
