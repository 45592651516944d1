/*
 * Keeps the shapes of one design as GameObjects keyed by shape ID, next to the data models that
 * are saved with the design, and builds them from a saved design. FillCanvasAndGoToEditor loads
 * fonts and checks for missing content. FillCanvas then creates each plain shape through AddShape,
 * queues shapes made by boolean operations, generates them in GenerateBooleanShapes and rebuilds
 * the undo list from the saved history. Undo and Redo take the newest DesignEditorState from
 * undoStates or redoStates, apply it to the shapes and push the opposite entry onto the other
 * list. Animated redo steps collect tweens into a sequence that PlayStepSequence starts, and
 * PrepareCanvasToSave writes shapes and history back into editCanvasSaveInfo.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using DataModel;
using SmartLocalization;
using DG.Tweening;
using AssetBundles;
using VacuumShaders.TextureAdjustments;
using CsgUnityMaster;

public class ShapeCanvas : MonoBehaviour {

    /// <summary>
    /// Maps each shape ID to its GameObject and is the lookup behind GetShapeById and most loops
    /// here. Dictionary.Add throws on a repeated key, so the data-model AddShape gives a clashing
    /// ID a new value before it registers the object.
    /// </summary>
    public Dictionary<int, GameObject> shapesDict = new Dictionary<int, GameObject>();
	/// <summary>
	/// Builds a new list from the dictionary values on every read. Adding to or removing from it
	/// leaves shapesDict unchanged, and its order is the dictionary's enumeration order.
	/// </summary>
	public List<GameObject> shapes {
		get {
			return shapesDict.Values.ToList ();
		}
	}

    /// <summary>
    /// The data models that are written into the design on save and that FillCanvas reads to create
    /// shapes. It is not kept equal to shapesDict: the string-based AddShape adds here only without
    /// a scale override, the data-model AddShape never adds here, and SetDataShapes rebuilds it
    /// from the dictionary before saving.
    /// </summary>
    public List<DataModelShape> dataShapes = new List<DataModelShape>();

	/// <summary>
	/// Highest shape ID found in dataShapes and the saved undo history, recomputed in FillCanvas.
	/// The data-model AddShape hands out maxShapeID + 1 to a shape whose ID is already taken, and
	/// for the main canvas FillCanvas copies it to DataModelShape.lastShapeID.
	/// </summary>
	private int maxShapeID;

    /// <summary>
    /// Stacks whose newest entry is the last element. Undo applies the last undoStates entry and
    /// pushes its inverse onto redoStates; Redo does the same in the other direction.
    /// </summary>
    public List<DesignEditorState> undoStates = new List<DesignEditorState>();
    public List<DesignEditorState> redoStates = new List<DesignEditorState>();

    /// <summary>
    /// The design being edited. designType copes with null, but several methods here read its
    /// fields without a check, so it has to be set, for example through SetDesign, before shapes
    /// are added or undo steps run.
    /// </summary>
    public DesignInfo editCanvasSaveInfo;

    /// <summary>
    /// Mesh UIDs that CheckShapeContent found without loaded base data. RequestContentIfRequired
    /// sends them in one request and sets bIsWaitingForMissingMeshes; LoadDesign resets both.
    /// </summary>
    public List<string> missingMeshes = new List<string>();
    public bool bIsWaitingForMissingMeshes;
    /// <summary>
    /// Set by CsgProgressHandler when the CSG code reports an error, and set or reset directly in
    /// GenerateBooleanShapes, which reads it after each PerformCSG coroutine to decide whether a
    /// result counts as created.
    /// </summary>
    public bool errorInCSG;

    /// <summary>
    /// Parent for new shapes when no parent object is given; AddShape falls back to this
    /// component's transform when it is unset.
    /// </summary>
    public Transform canvas;
    /// <summary>
    /// Object holding a TTFText and a MeshFilter, used to build text meshes. The text code reads it
    /// from ShapeManager.Instance.shapeCanvas, not from this instance, so it has to be set on the
    /// main canvas.
    /// </summary>
    public GameObject Text3d;

    /// <summary>
    /// Data models whose mesh must be produced by CSG from their createdByShapes. AddShape queues
    /// shapes here during a fill, and FillCanvas adds merge results from the undo history.
    /// GenerateBooleanShapes drains the queue and clears it when it ends.
    /// </summary>
    private List<DataModelShape> shapesToGenerateByBoolean = new List<DataModelShape>();
	/// <summary>
	/// IDs whose mesh has already been generated during the current fill. When
	/// GenerateBooleanShapes calls AddShape for such an ID with fillingCanvas set, the shape is
	/// built instead of being queued a second time. FillCanvas clears this list at its start.
	/// </summary>
	private List<int> shapeIDsCreatedByBoolean = new List<int>();

    /// <summary>
    /// Shaper is the fallback when no design is set, so the property is readable before SetDesign.
    /// </summary>
    public EnuDesignType designType {
        get {
            if( editCanvasSaveInfo == null ) {
                return EnuDesignType.Shaper;
            }
            return editCanvasSaveInfo.designType;
        }
    }

    /// <summary>
    /// Pairs a shape with a group UID. RedoGroup fills these lists so the highlight step can find
    /// the shapes of the group that changed.
    /// </summary>
    private struct GroupChange {
        public ViewShape vs;
        public string groupUid;

        public GroupChange(ViewShape vs, string groupUid) {
            this.vs = vs;
            this.groupUid = groupUid;
        }
    }

	/// <summary>
	/// Returns the registered object first. With includeUndo, a miss is searched for in undoStates
	/// from newest to oldest: the first saved state with this ID and a non-empty buffer is
	/// deserialized and built under parentObject. That temporary shape goes into tempShapes, which
	/// must then be non-null. GenerateBooleanShapes uses this to rebuild constituents that exist
	/// only in the history and removes them afterwards. Returns null when nothing matches.
	/// </summary>
	public GameObject GetShapeById( int shapeId, bool includeUndo = false, GameObject parentObject = null, List<GameObject> tempShapes = null ) {
        if( shapesDict.ContainsKey(shapeId) ) {
            return shapesDict[shapeId];
        }
        
        if(includeUndo) {
            for( int d = undoStates.Count - 1; d >= 0; d-- ) {
                foreach (UndoRedoState state in undoStates[d].shapeStatesList) {
                    if (state.shapeID == shapeId) {
                        // An entry with an empty buffer is logged and skipped, so an older entry
                        // with the same ID can still be used.
                        if( state.bufferDataModelShape == null ||
                            state.bufferDataModelShape.Length == 0) {
                            Debug.LogError("REPLAY: redostate DMS has no data: " + state.shapeID + ". How did this happen?");
                            continue;
                        } else {
                            DataModelShape dms = new DataModelShape();
                            dms.DoDeserialize(state.bufferDataModelShape);
                            Debug.Log("Step " + d + " - adding constituent shape - id: " + shapeId + " modifier " + dms.GetCSGType());
                            // With fillingCanvas set, AddShape registers the object in shapesDict,
                            // so a later lookup of this ID finds it in the dictionary and does not
                            // rebuild it again.
                            GameObject shapeObject = this.AddShape(dms, parentObject, false, false, true, true, 0f);
                            tempShapes.Add(shapeObject);
                            return shapeObject;
                        }
                    }
                }
            }
        }
        
        return null;
    }
    
    /// <summary>
    /// Detaches a shape from both collections and destroys it; null is ignored. The ID comes from
    /// the ViewShape's data model when there is one. Otherwise it is found by a reverse search of
    /// the dictionary, where a miss yields the default pair and so key 0.
    /// </summary>
    public void RemoveShape(GameObject shape) {
        if (shape == null) {
            return;
        }

        int id;

		// Only a shape with a ViewShape has a data model that can be taken out of dataShapes; an
		// object without one is only removed from the dictionary.
		ViewShape viewShape = shape.GetComponent<ViewShape>();
		if (viewShape) {
			id = shape.GetComponent<ViewShape>().dataModelShape.modelBase.shapeID;
            dataShapes.Remove(viewShape.dataModelShape);
        } else {
			id = shapesDict.FirstOrDefault(x => x.Value == shape).Key;
        }

        shapesDict.Remove(id);
        // Object.Destroy is deferred until the end of the frame, so the object can still be seen
        // during the rest of this frame, but it is already gone from both collections.
        Destroy(shape);
    }


    /// <summary>
    /// Returns 0 for null, and also for an object with no ViewShape that is not a value in
    /// shapesDict, because FirstOrDefault then gives the default key.
    /// </summary>
    public int GetShapeIdByShape(GameObject shape) {
        if (shape == null) {
            return 0;
        }
        
        int id;
        if (shape.GetComponent<ViewShape>()) {
            id = shape.GetComponent<ViewShape>().dataModelShape.modelBase.shapeID;
        } else {
			id = shapesDict.FirstOrDefault(x => x.Value == shape).Key;
        }
        return id;
    }
    
    
    /// <summary>
    /// Returns the world-space centre of the union of bounds for all shapes whose groupUID matches.
    /// At least one shape must carry that UID, since the first match is indexed directly, and every
    /// registered shape must have a ViewShape. The first match is the lead: its display-mesh
    /// bounds, in its own local space, are grown to hold each other member, and the centre is then
    /// mapped back to world space.
    /// </summary>
    public Vector3 GetWorldCenterOfGroupedShapes(string groupUid) {
        List<GameObject> shapesInGroup = new List<GameObject>();
        foreach (KeyValuePair<int, GameObject> entry in shapesDict) {
            GameObject shapeObject = entry.Value;
            ViewShape viewShape = shapeObject.GetComponent<ViewShape>();
            if (viewShape.dataModelShape.modelBase.groupUID == groupUid) {
                shapesInGroup.Add(shapeObject);
            }
        }
        
        GameObject groupLead = shapesInGroup[0];
        Bounds newBounds = groupLead.GetComponent<ViewShape>().meshForDisplay.bounds;
        foreach (GameObject shapeObject in shapesInGroup) {
            if (shapeObject == groupLead)
                continue;
            
            Bounds shapeObjBounds = shapeObject.GetComponent<ViewShape>().meshForDisplay.bounds;
            // Each other member's bounds are re-centred on its position expressed in the lead's
            // local space and shifted back along z by its own z extent. For example, with
            // extents.z of 0.5 the box is centred 0.5 units below that point on local z.
            shapeObjBounds.center = groupLead.transform.worldToLocalMatrix.MultiplyPoint(shapeObject.transform.position) - new Vector3(0f, 0f, shapeObjBounds.extents.z);
            newBounds.Encapsulate(shapeObjBounds);
        }
        Vector3 centerPoint = groupLead.transform.localToWorldMatrix.MultiplyPoint(newBounds.center);

        return centerPoint;
    }


    /// <summary>
    /// Returns the first shape whose position is within 0.1 units of the point; the test uses the
    /// squared distance, 0.1 squared being 0.01. With several shapes that close, which one is found
    /// depends on dictionary order. Returns null when none is near.
    /// </summary>
    public GameObject ShapeAtPosition(Vector3 position) {
        foreach (KeyValuePair<int, GameObject> entry in shapesDict) {
            GameObject shapeObject = entry.Value;
            if ((position - shapeObject.transform.position).sqrMagnitude < 0.01f) {
                return shapeObject;
            }
        }
        return null;
    }


    /// <summary>
    /// Walks the parentShapeID chain upwards. -1 means no parent, and a direct match with the
    /// parent's shape ID returns true. Otherwise the shape whose ID equals parentShapeID is found
    /// among the other registered shapes and the test is repeated from there. False when either
    /// object lacks a ViewShape or the chain leads to an ID that is not registered.
    /// </summary>
    public bool ShapeHasParent(GameObject shapeToTest, GameObject parent) {
        ViewShape shapeToTestScript = shapeToTest.GetComponent<ViewShape>();
        ViewShape parentScript = parent.GetComponent<ViewShape>();
        if(shapeToTestScript != null && parentScript != null) {
            if(shapeToTestScript.dataModelShape.modelBase.parentShapeID == -1) {
                return false;
            } else if(shapeToTestScript.dataModelShape.modelBase.parentShapeID == parentScript.dataModelShape.modelBase.shapeID) {
                return true;
            } else {
                foreach (KeyValuePair<int, GameObject> entry in shapesDict) {
                    GameObject testShape = entry.Value;
                    ViewShape testShapeScript = testShape.GetComponent<ViewShape>();
                    if(testShape != shapeToTest && shapeToTestScript.dataModelShape.modelBase.parentShapeID == testShapeScript.dataModelShape.modelBase.shapeID ) {
                        return ShapeHasParent(testShape, parent);
                    }
                }
            }
        }
        return false;
    }


    /// <summary>
    /// True when both shapes carry the same groupUID. An empty UID counts only when both arguments
    /// are the same ViewShape: two different ungrouped shapes return false, and one ungrouped shape
    /// tested against itself returns true.
    /// </summary>
    public bool ShapeInGroup(GameObject shape1, GameObject shape2) {
        ViewShape script1 = shape1.GetComponent<ViewShape>();
        ViewShape script2 = shape2.GetComponent<ViewShape>();
        if(script1 != null && script2 != null) {
            if(script1 == script2 || script1.dataModelShape.modelBase.groupUID != "") {
                if( script1.dataModelShape.modelBase.groupUID == script2.dataModelShape.modelBase.groupUID ) {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Stops at the first shape whose ViewShape reports csgInProgress; every registered shape must
    /// have a ViewShape.
    /// </summary>
    public bool ProcessingCSGs() {
		bool anyInProgress = false;
		foreach (KeyValuePair<int, GameObject> entry in shapesDict) {
			GameObject shapeObject = entry.Value;
			if( shapeObject.GetComponent<ViewShape>().csgInProgress ) {
				anyInProgress = true;
				break;
			}
		}
		
		return anyInProgress;
	}



    public DesignInfo GetDesign() {
        return editCanvasSaveInfo;
    }
    
    
    /// <summary>
    /// Creates a new shape from a mesh ID in the catalogue at a starting position, for example when
    /// the user adds one. For gear designs, when the dictionary already holds more than maxGears
    /// shapes, a popup is shown and null returned. editCanvasSaveInfo is read without a null check,
    /// so a design must be set first.
    /// </summary>
    public GameObject AddShape(string textureID, string meshID, Vector3 vInitialPosition, bool isText = false, string fontName = "", string text = "", bool addToUndo = true, float scaleOverride = -1f) {

        if (editCanvasSaveInfo.designType == EnuDesignType.Gears &&
            shapesDict.Count > GearsManager.Instance.maxGears) {
            PopupManager.Instance.ShowInfoPopup(LanguageManager.Instance.GetTextValue("PopupTitleMaxGears"), LanguageManager.Instance.GetTextValue("PopupContentMaxGears"), LanguageManager.Instance.GetTextValue("ButtonOk"), null, "", PopupType.warning, "", "", false);
            return null;
        }


        DataModelMesh mesh = MeshManager.Instance.GetMeshData(meshID);
		// A scaleOverride of -1 means no override: the mesh's initialScale is used on all axes, so
		// initialScale 2 gives (2, 2, 2), while an override of 0.5 gives (0.5, 0.5, 0.5).
		Vector3 scale = scaleOverride == -1f ? Vector3.one * mesh.initialScale : Vector3.one * scaleOverride ;

		// While editing a hero part whose editing type is in the range 101 to 105, and only when
		// the add is recorded for undo, the scale is cut to a fifth: (2, 2, 2) becomes (0.4, 0.4,
		// 0.4).
		if( HeroEditor.Instance.inPartSubedit && addToUndo && (int)HeroEditor.Instance.heroPartEditingType >= 101 && (int)HeroEditor.Instance.heroPartEditingType <= 105  ) {
			scale *= 0.2f;
		}

		// Imported meshes get a z scale of zero, flattening them on that axis.
		if (mesh.meshType == MeshType.imported) {
			scale.z = 0f;
		}
		DataModelShape dataShape = DataModelShape.CreateShape(meshID, textureID, vInitialPosition, scale);

        dataShape.modelBase.isText = isText;
        dataShape.modelBase.text = text;
        dataShape.modelBase.fontName = fontName;
        
        // Only the default path with no override tracks the shape here and at the dictionary step
        // below. With an override the object is created and returned but appears in neither
        // dataShapes nor shapesDict, so lookups by ID and saving do not see it.
        if(scaleOverride == -1f) {
            dataShapes.Add(dataShape);
        }
        
        GameObject shapeObject = new GameObject(mesh.meshName);
        

        // The parent is filled in on first use, so a canvas without an assigned transform parents
        // shapes to itself.
        if (canvas == null) {
            canvas = this.transform;
        }
        shapeObject.transform.parent = canvas;
        ViewShape viewShape = shapeObject.AddComponent<ViewShape>();
        // Gear meshes are set up before SetupView so the view is built with the gear data in
        // place.
        if(mesh.meshType == MeshType.gear) {
            GearsManager.Instance.SetupGear(shapeObject, null);
        }

        
        if (ReferenceManagerStart.Instance.currentColor) {
			// The data model is attached before the colour setters run, because they write into
			// it. They leave the evaluation to SetupView below, which reattaches the same data once
			// the shape has its mesh.
			viewShape.dataModelShape = dataShape;
            PaletteColor pc = ReferenceManagerStart.Instance.currentColor.GetComponent<PaletteColor>();
            viewShape.SetColor( "_Color", ReferenceManagerStart.Instance.currentColor.GetComponent<Renderer>().material.color, ShapeManager.Instance.CurrentTime, false );
			viewShape.SetMetallic( pc.metallic, ShapeManager.Instance.currentTime, false );
			viewShape.SetSmoothness( pc.smoothness, ShapeManager.Instance.currentTime, false );
			viewShape.SetNormalStrength( pc.normalStrength, ShapeManager.Instance.currentTime, false );
			viewShape.SetMatcap( pc.matcap, ShapeManager.Instance.currentTime, false );
        }
        
		// Attaches the data model and builds the visible shape at the shared current time; the
		// colour setters above only wrote values into the model.
		viewShape.SetupView( dataShape, ShapeManager.Instance.currentTime );
        

        // Gear designs number each new shape. Gears are moved 2.5 units towards negative z and
        // have their mesh processed, while other shapes get pinhole subtractors and are flagged
        // for a pinhole refresh.
        if (editCanvasSaveInfo.designType == EnuDesignType.Gears) {
            GearsManager.Instance.AssignShapeNumber(viewShape);
            if(mesh.meshType == MeshType.gear) {
                shapeObject.transform.position -= new Vector3(0f, 0f, 2.5f); //small adjust on the z-axis so the gears are always rendering on top
                GearsManager.Instance.ProcessViewShapeUpdates(viewShape, true, false);
                viewShape.gearMeshUpdated = true;
            } else {
                GearsManager.Instance.AddPinholeSubtractors(viewShape);
                viewShape.gearNeedsPinholeRefresh = true;
            }
        }
		
		
        if (scaleOverride == -1f) {
            shapesDict.Add( dataShape.modelBase.shapeID, shapeObject );
        }

		// Shadows are cast from both faces of the renderer, so thin or open meshes still cast
		// them.
		shapeObject.GetComponent<Renderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.TwoSided;
        return shapeObject;
    }

    /// <summary>
    /// Builds the view for an existing data model and is used when filling the canvas, restoring
    /// saved states and adding boolean results. It does not add the model to dataShapes; callers
    /// that need that do it. Returns null when a gear design is over its limit, and null when the
    /// shape is queued for boolean generation instead of being built.
    /// </summary>
    public GameObject AddShape( DataModelShape dataShape, GameObject parentObject, bool addUndoAction, bool duplicated = false, bool fillingCanvas = false, bool createCollision = true, float currentTime = 0f, bool hidden = false ) {
        if (editCanvasSaveInfo != null && editCanvasSaveInfo.designType == EnuDesignType.Gears &&
            shapesDict.Count > GearsManager.Instance.maxGears) {
            return null;
        }
        
        // A clashing ID is replaced in the data model itself with the next free value. With
        // maxShapeID at 12 the shape becomes 13 and maxShapeID becomes 13, so later clashes keep
        // counting upwards.
        if (shapesDict.ContainsKey(dataShape.modelBase.shapeID)) {
            Debug.LogError("Error - shape ID " + dataShape.modelBase.shapeID + " already exists in dictionary - changing to " + (maxShapeID + 1));
            dataShape.modelBase.shapeID = ++maxShapeID;
        }

        // During a fill, CreateAdd, CreateSubtract and CreateIntersect modifiers are stripped from
        // shapes that were not merged into a boolean result, so only shapes still part of a result
        // keep their role. The loop runs backwards so the index stays valid if a removal shortens
        // the list.
        if (fillingCanvas) {
            //only delete the redundant create modifiers if this shape wasn't merged by a boolean
            for (int i = dataShape.modelBase.modifiers.Count - 1; i >= 0; i--) {
                if (dataShape.modelBase.modifiers[i] == ModifierType.CreateAdd || dataShape.modelBase.modifiers[i] == ModifierType.CreateSubtract || dataShape.modelBase.modifiers[i] == ModifierType.CreateIntersect) {
                    if (!dataShape.modelBase.wasMergedByBoolean) {
                        dataShape.RemoveModifier(dataShape.modelBase.modifiers[i]);
                    }
                }
            }
            // This pass only reports null entries in the dictionary, logging the hierarchy path of
            // this canvas, which is built by walking up the parents, for example "Root/Canvas/".
            // It does not remove them.
            foreach (KeyValuePair<int, GameObject> entry in shapesDict) {
                GameObject existingShape = entry.Value;
                if (existingShape == null) {
                    string msg = "";
                    Transform transformTrace = transform;
                    while (transformTrace != null) {
                        msg = transformTrace.name + "/" + msg;
                        transformTrace = transformTrace.parent;
                    }
                    Debug.LogError("There was a null shape in shapes list while adding a shape to " + msg);
                    continue;
                }
            }
        }
        // The object is created before the mesh is looked up, so the path that queues a shape must
        // destroy it again.
        GameObject shapeObject = new GameObject();
        
        DataModelMesh mesh = MeshManager.Instance.GetMeshData(dataShape.modelBase.meshUID);

        // Enters the fallback block when the mesh is unknown, or when, during a fill, the shape is
        // a boolean result that has not been generated yet in this fill.
        if (mesh == null || (fillingCanvas && (dataShape.modelBase.createdByShapes != null && dataShape.modelBase.createdByShapes.Count > 0) && !shapeIDsCreatedByBoolean.Contains(dataShape.modelBase.shapeID))) {
			// A shape with constituents is a boolean result. It is either rebuilt from a cached
			// mesh below, or queued for GenerateBooleanShapes.
			if( dataShape.modelBase.createdByShapes != null && dataShape.modelBase.createdByShapes.Count > 0 ) {
                bool forceRegenerate = false;
                if (mesh != null) {
                    //a cached mesh may be incorrect, so it needs to be regenerated
                    if (SocialManager.Instance.isImageMaker) { 
                        MeshManager.Instance.RemoveMesh(mesh.uniqueID);
                        forceRegenerate = true;
                    } else if (editCanvasSaveInfo != null && editCanvasSaveInfo.appVersion != null && editCanvasSaveInfo.appVersion.Length > 3 && editCanvasSaveInfo.appVersion.StartsWith("v3") && float.Parse(editCanvasSaveInfo.appVersion.Substring(1, 1) + "." + editCanvasSaveInfo.appVersion.Substring(3).Replace(".", "")) < 3.86f) {
                        // The version string is turned into a number from its second character, a
                        // dot, and everything from the fourth character on without dots. "v3.8.5"
                        // gives "3.85", which is below 3.86, so the cached mesh is dropped; "v3.9"
                        // gives 3.9 and the cache is kept.
                        MeshManager.Instance.RemoveMesh(mesh.uniqueID);
                        forceRegenerate = true;
                    }
                } else {
                    // With no cached mesh at all, a boolean result can only come from
                    // regeneration.
                    forceRegenerate = true;
                }

                // When regeneration is not forced, the cached mesh is kept and the shape is built
                // normally below.
                if (forceRegenerate) {
					// The shape is queued and no view is created, so the empty shapeObject made
					// above is destroyed.
					shapesToGenerateByBoolean.Add(dataShape);
					Destroy(shapeObject);
					return null;
                }
            } else { 
                // A plain shape whose mesh is unknown takes the first Model-type mesh found in
                // MeshManager.Meshes, and its meshUID is rewritten, so saving it later stores that
                // substitute. At least one Model mesh must be loaded, since mesh is read right
                // after this search.
                foreach (KeyValuePair<string, DataModelMesh> key in MeshManager.Instance.Meshes) {
                    DataModelMesh loopMesh = key.Value;
                    if (loopMesh != null) {
                        if (loopMesh.meshType == MeshType.Model) {
                            mesh = loopMesh;
                            break;
                        }
                    }
                }
                dataShape.modelBase.meshUID = mesh.uniqueID;
            }
        }

        // The object is named after the mesh's name.
        shapeObject.name = mesh.meshName;


        if (canvas == null) {
            canvas = this.transform;
        }
        
        // An explicit parentObject wins over the canvas.
        shapeObject.transform.parent = parentObject != null ? parentObject.transform : canvas;

		// The local scale is reset after parenting; the shape's own scale is applied from its data
		// model.
		shapeObject.transform.localScale = Vector3.one;
        ViewShape viewShape = shapeObject.AddComponent<ViewShape>();

        
        if(mesh.meshType == MeshType.gear) {
            GearsManager.Instance.SetupGear(shapeObject, dataShape);
        }

        // SetupView receives the collision and hidden flags from the caller, so replays and
        // temporary shapes can skip collision or start hidden.
        viewShape.SetupView(dataShape, currentTime, false, false, false, createCollision, hidden);

        // Only duplicated shapes get a new gear number here; shapes loaded from a save keep
        // theirs. Gears rebuild their mesh, pinholes and pin dimensions, and the pinhole refresh
        // is left out for duplicates or when pinholes are not visible.
        if(editCanvasSaveInfo != null && editCanvasSaveInfo.designType == EnuDesignType.Gears) {
            if(duplicated) {
                GearsManager.Instance.AssignShapeNumber(viewShape);
            }
            if(mesh.meshType != MeshType.gear) {
                GearsManager.Instance.AddPinholeSubtractors(viewShape);
                viewShape.gearNeedsPinholeRefresh = true;
            } else {
                GearsManager.Instance.ProcessViewShapeUpdates(viewShape, true, false);
                viewShape.gearMeshUpdated = true;
                viewShape.gearNeedsPinholeRefresh = true;
                viewShape.GearMeshRefresh();
                if(!duplicated && viewShape.gearPinholesVisible) {
                    viewShape.GearPinholeRefresh();
                }
                viewShape.UpdatePinDimensions();
            }
        }

		// The ID is known to be unique here because clashes were renumbered above.
		shapesDict.Add( dataShape.modelBase.shapeID, shapeObject );
		shapeObject.GetComponent<Renderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.TwoSided;
		
		//we're assuming the canvas being used is a temp canvas in ProductCreator
		if( SocialManager.Instance.isImageMaker && ProductCreator.meshTypeForTest == 1 && ProductCreator.meshTester ) {
			// Centres the shape at the world origin: the display-mesh centre, scaled by
			// initialScale, is moved to world space and the shape is moved by its negative.
			Bounds localCenterBounds = viewShape.meshForDisplay.bounds;
			Vector3 shapeWorldCenterPosition = viewShape.transform.localToWorldMatrix.MultiplyPoint(mesh.initialScale * localCenterBounds.center);
			viewShape.Move( -shapeWorldCenterPosition, currentTime, true,true );
		}

		// Shapes merged into a boolean result stay in the scene, hidden and without active
		// colliders, so undoing the merge can show them again.
		if( viewShape.dataModelShape.modelBase.wasMergedByBoolean ) {
			viewShape.GetComponent<Renderer>().enabled = false;
			if( viewShape.GetComponent<Collider>() != null ) {
				viewShape.GetComponent<Collider>().enabled = false; 
			}
		}

		// In image-maker rendering, the count taken after registration decides each shape's role.
		// The first shape goes on the "ManipulationControls" layer with two fixed material
		// colours, the second becomes unlit on the "Water" layer, and later shapes get the
		// "UnlitAlpha" shader.
		if( SocialManager.Instance.isImageMaker && ProductCreator.meshRendering ) {
			Bounds localCenterBounds = viewShape.meshForDisplay.bounds;
			Vector3 shapeWorldCenterPosition = viewShape.transform.localToWorldMatrix.MultiplyPoint(mesh.initialScale * localCenterBounds.center);
			// This point is the bounds centre scaled by 1.08 instead of 1. Under an identity
			// transform with initialScale 1 and centre (0, 1, 0), it is (0, 1.08, 0), and the
			// second shape is moved by -(0, 0.08, 0).
			Vector3 shapeStretchWorldPosition = viewShape.transform.localToWorldMatrix.MultiplyPoint(mesh.initialScale * 1.08f * localCenterBounds.center);
			
			if(  shapesDict.Count == 1 ) {
                shapeObject.layer = LayerMask.NameToLayer("ManipulationControls");
                viewShape.gameObject.GetComponent<Renderer>().material.SetColor("_HColor", new Color(0.537254890f,0.537254890f,0.537254890f,1f));
				viewShape.gameObject.GetComponent<Renderer>().material.SetColor( "_SColor", new Color(0.309803933f,0.309803933f,0.309803933f,1f));
            } else if ( shapesDict.Count == 2 ) {
				shapeObject.layer = LayerMask.NameToLayer("Water");
				viewShape.GetComponent<Renderer>().material.shader = Shader.Find("Unlit/UnlitColourOnly");
				if ( ProductCreator.meshTypeForTest == 1 ) {
					viewShape.Move( -(shapeStretchWorldPosition - shapeWorldCenterPosition), currentTime, true, true );
				}
			} else {
				viewShape.GetComponent<Renderer>().material.shader = Shader.Find("UnlitAlpha");
			}
      
		}

        return shapeObject;
    }


    /// <summary>
    /// Replaces each data model with a copy made by serializing and deserializing it, keeping the
    /// order. Objects held elsewhere, such as the models attached to views, stop being the ones
    /// stored in dataShapes.
    /// </summary>
    public void CloneDataModelShapes() {
        Debug.Log("REPLAY: Disconnect dms " + dataShapes.Count);

        List<DataModelShape> _dataShapes = new List<DataModelShape>();

        foreach( var dms in dataShapes ) {
			DataModelShape clone = new DataModelShape();
			clone.DoDeserialize(dms.DoSerialize());
			_dataShapes.Add(clone);
        }
        
        dataShapes.Clear();
        dataShapes.AddRange( _dataShapes );
    }


	/// <summary>
	/// Coroutine that builds the meshes of queued boolean results. Each pass scans the queue for an
	/// entry whose constituents all exist, evaluates them, runs CSG, builds the mesh and adds the
	/// shape, then starts the scan again. It stops when a pass makes no progress. With forUndo,
	/// constituents missing from the canvas are rebuilt from the undo history and removed again at
	/// the end. Entries still queued at the end have their constituents turned back into ordinary
	/// shapes, and the queue is cleared.
	/// </summary>
	public IEnumerator GenerateBooleanShapes(GameObject parentObject, float currentTime, bool forUndo = false) {
		// Shape IDs already evaluated in this run, so a constituent shared by several results is
		// evaluated and given a CSGObject only once.
		List<int> evaluatedShapes = new List<int>();
		// Entries that failed are taken out of the queue until the loop ends, so the scan does not
		// keep picking them.
		List<DataModelShape> failedShapes = new List<DataModelShape>();
		// Meshes made in this run; in the image maker their caches are deleted at the end.
		List<DataModelMesh> generatedMeshes = new List<DataModelMesh>();
        // Shapes rebuilt from the undo history by GetShapeById; they are removed from the canvas
        // after the loop.
        List<GameObject> tempShapes = new List<GameObject>();


        // Each pass handles at most one entry and then breaks out of the for loop, so the queue
        // can change safely between passes.
        while(shapesToGenerateByBoolean.Count > 0) {
            DataModelShape generated = null;
			GameObject generatedObject = null;
            for( int d = 0; d < shapesToGenerateByBoolean.Count; d++) {
                DataModelShape dms = shapesToGenerateByBoolean[d];
                GameObject masterShape = null;
				List<ViewShape> viewShapesToMerge = new List<ViewShape>();
				List<int> createdByList = dms.modelBase.createdByShapes;
				// A result made from exactly one shape is followed down to that shape's own
				// constituents, repeatedly. If A is made from [B] and B from [C, D], the list
				// becomes [C, D]. The walk stops when the shape is missing or has a null list. An
				// empty list ends it too, leaving a list with no entries.
				while (createdByList.Count == 1) {
					GameObject shapeObject = GetShapeById( createdByList[0], forUndo, parentObject, tempShapes );
					if (shapeObject == null || shapeObject.GetComponent<ViewShape>() == null || shapeObject.GetComponent<ViewShape>().dataModelShape.modelBase.createdByShapes == null ) {
						break;
					}

					createdByList = shapeObject.GetComponent<ViewShape>().dataModelShape.modelBase.createdByShapes;
				}

                // A booleanMaster of 0 means none was stored. If the stored master cannot be
                // found, the first constituent with a CSG type becomes the master in the loop
                // below.
                if(dms.modelBase.booleanMaster != 0) {
                    masterShape = GetShapeById(dms.modelBase.booleanMaster, forUndo, parentObject, tempShapes);
                }

				foreach (int id in createdByList) {
					GameObject shapeObject = GetShapeById( id, forUndo, parentObject, tempShapes );
					if (shapeObject != null && shapeObject.GetComponent<ViewShape>() != null) {
						ViewShape viewShape = shapeObject.GetComponent<ViewShape>();
						viewShapesToMerge.Add(viewShape);
						if (masterShape == null && viewShape.dataModelShape.GetCSGType() != ModifierType.none) {
							masterShape = viewShape.gameObject;
						}

						// CSG works on each shape's collision object, so one is created for a
						// constituent that lacks it.
						if (viewShape.collisionObject == null) {
							Debug.Log("Shape " + viewShape.name + " didn't have a collisionobject");
							viewShape.CreateCollisionMesh();
						}

						if (!evaluatedShapes.Contains(viewShape.dataModelShape.modelBase.shapeID)) {
							evaluatedShapes.Add(viewShape.dataModelShape.modelBase.shapeID);
							// Each new constituent is evaluated at the current time before the CSG
							// step, and the coroutine waits for this to finish.
							yield return StartCoroutine(viewShape.EvaluateShapeCo(currentTime, true, true, true));
							if (viewShape.collisionObject.GetComponent<CsgUnityMaster.CSGObject>() == null) {
								viewShape.collisionObject.AddComponent<CsgUnityMaster.CSGObject>();
							}
						}
					}
				}

				// No master among present constituents, or fewer constituents found than listed:
				// the entry is left queued for this pass and the scan moves on. If no entry in the
				// pass makes progress, the outer loop ends.
				if (masterShape == null && viewShapesToMerge.Count > 0) {
					Debug.Log("Skipping as no master found");
				} else if (createdByList.Count == viewShapesToMerge.Count) {
					// createdShape means a mesh for the result exists or was just made; skipShape
					// means the result was replaced by an empty mesh and its constituents were
					// deleted.
					bool createdShape = false;
                    bool skipShape = false;
					// Cleared so an error from an earlier entry does not count against this one.
					errorInCSG = false;
					if (createdByList.Count > 0) {

						// The master's collision object holds the CSG result after PerformCSG,
						// which CreateMeshFromBoolean later reads.
						ViewShape masterViewShape = masterShape.GetComponent<ViewShape>();
						CsgUnityMaster.CSGObject masterCsgObject = masterViewShape.collisionObject.GetComponent<CsgUnityMaster.CSGObject>();
						ModifierType csgType = masterViewShape.dataModelShape.GetCSGType();
						
                        ViewShape styleMasterViewShape = null;
                        // A booleanStyleMaster chosen by the user is looked up without the undo
                        // history; when it is missing, styleMasterViewShape stays null and the
                        // pass below may pick one.
                        GameObject styleMasterGameObject = GetShapeById(dms.modelBase.booleanStyleMaster);
                        if (styleMasterGameObject != null) {
                            styleMasterViewShape = styleMasterGameObject.GetComponent<ViewShape>();
	                    }
						
						// The squared length of the current pick's renderer-bounds size, not a
						// volume: a size of (1, 2, 2) stores 9.
						float biggestVolume = 0;

						List<GameObject> objectsToMerge = new List<GameObject>();
						List<GameObject> objectsToUnion = new List<GameObject>();

                        CSGObject unionMaster = null;

						// Local scales before evaluation, restored once the CSG steps are done.
						List<Vector3> viewShapesOrigScale = new List<Vector3>();
						for (int j = 0; j < viewShapesToMerge.Count; j++) {
							ViewShape viewShape = viewShapesToMerge[j];
							viewShapesOrigScale.Add(viewShape.transform.localScale);
                            // Chooses a style master only when the user has not. For CreateAdd
                            // only the CSG master qualifies. For CreateSubtract, a shape takes
                            // over when there is no pick yet, when the pick is the CSG master, or
                            // when the shape is a group king. Otherwise it must be a non-master
                            // whose size beats the pick, and a king pick cannot be replaced. Other
                            // CSG types pick none here.
                            if( dms.modelBase.booleanStyleMaster == 0) { //if no style master has been set (ie not chosen by the user)
                                bool takeAsStyleMaster = true;
                                if(!(csgType == ModifierType.CreateAdd && viewShape == masterViewShape)) {
                                    if(csgType != ModifierType.CreateSubtract) {
                                        takeAsStyleMaster = false;
                                    } else if( styleMasterViewShape != null && styleMasterViewShape != masterViewShape && !viewShape.dataModelShape.modelBase.isGroupKing) { //don't even try to override the role of the group king
                                        if(styleMasterViewShape.dataModelShape.modelBase.isGroupKing || viewShape == masterViewShape) {
                                            takeAsStyleMaster = false;
                                        } else {
											Bounds boundsOfSizeTest = ShapeManager.Instance.RendererBoundsFromMeshBounds(viewShape);
											Vector3 bsize = boundsOfSizeTest.size;
                                            // Example for subtract with master M, then A and B,
                                            // sizes squared 4, 9 and 1: M takes it first (4), A
                                            // replaces M because the pick is the master (9), and B
                                            // fails 1 > 9, so A stays the pick.
                                            if( !(bsize.sqrMagnitude > biggestVolume) ) {
                                                takeAsStyleMaster = false;
                                            }
                                        }
                                    }
                                }
                                if(takeAsStyleMaster) {
									styleMasterViewShape = viewShape;
									Bounds boundsOfSize = ShapeManager.Instance.RendererBoundsFromMeshBounds(viewShape);
									Vector3 size = boundsOfSize.size;
                                    biggestVolume = size.sqrMagnitude;
                                }
                            }

							// When the master is grouped, shapes in its group, the master
							// included, are collected for a union first and the rest for the
							// merge; the master's CSGObject leads the union. When the master is
							// ungrouped, other grouped shapes go to the union list and everything
							// else, the master included, goes to the merge list.
							if (masterViewShape.dataModelShape.modelBase.groupUID != string.Empty) {
								if (viewShape.dataModelShape.modelBase.groupUID == masterViewShape.dataModelShape.modelBase.groupUID) {
									objectsToUnion.Add(viewShape.collisionObject);
								} else {
									objectsToMerge.Add(viewShape.collisionObject);
								}

								if (viewShape == masterViewShape) {
									unionMaster = viewShape.collisionObject.GetComponent<CSGObject>();
								}
							} else if (viewShape != masterViewShape && viewShape.dataModelShape.modelBase.groupUID != string.Empty) {
								objectsToUnion.Add(viewShape.collisionObject);
							} else {
								objectsToMerge.Add(viewShape.collisionObject);
							}
						}
						
                        // With no pick, the CSG master's transform also defines the result's local
                        // space.
                        if( styleMasterViewShape == null ) {
                            Debug.Log("style master not found - using csg master");
                            styleMasterViewShape = masterViewShape;
                        }
                        
						// CGAL is used when the image maker exports with CGAL or any constituent's
						// data asks for it. The group union below is then not run, and
						// CreateMeshFromBoolean uses a different matrix.
						bool usesCGAL = false;

						foreach (ViewShape viewShape in viewShapesToMerge) {
							if (( SocialManager.Instance.isImageMaker && SocialManager.Instance.doCGALExport ) || viewShape.dataModelShape.IsUsingCGAL()) {
								usesCGAL = true;
							}
						}

                        // A mesh already stored under the result's meshUID is used as it is, and
                        // no CSG is run.
                        if (MeshManager.Instance.GetMeshData(dms.modelBase.meshUID) != null) {
                            createdShape = true;
                        } else if (createdByList.Count > 0) {
							// When every constituent is in one group, nothing is left to merge
							// with the union, so the union list becomes the merge list. If none of
							// those shapes has a CSG type, the master gets CreateSubtract.
							if (objectsToMerge.Count == 0) {
								Debug.Log("Hack - all shapes listed in createdByShapes are in the same group. Do a subtract or intersect instead of a union... if there's no boolean operation set, add subtract to the dataModel since that's what the code was falling back to by default when creating the design");
                                bool allShapesNoCSGType = true;
                                foreach (GameObject obj in objectsToUnion) {                                 
                                    // The shape is read from the collision object's parent, which
                                    // is where this code expects the ViewShape to sit.
                                    ViewShape shapeWhichIsAMaster = obj.transform.parent.GetComponent<ViewShape>();
                                    if (shapeWhichIsAMaster != null && shapeWhichIsAMaster.dataModelShape.GetCSGType() != ModifierType.none) {
                                        allShapesNoCSGType = false;
                                    }
                                }
                                if (allShapesNoCSGType) {
                                    Debug.Log("All shapes have no CSG type... add subtract to Master");
                                    masterViewShape.dataModelShape.AddModifier(ModifierType.CreateSubtract);
                                }

								objectsToMerge.AddRange(objectsToUnion);
								objectsToUnion.Clear();
							}
							
							bool unionedGroup = false;
							// Two or more grouped shapes are first joined additively into the
							// union master. The union master is taken out of its own operand list,
							// and the result then joins the merge list as one object. For example
							// [G1, G2, G3] with G1 as master unions G2 and G3 into G1, and G1 is
							// merged.
							if (objectsToUnion.Count >= 2) {
								if (unionMaster == null) {
									unionMaster = objectsToUnion[0].GetComponent<CSGObject>();
								}

                                objectsToUnion.Remove(unionMaster.gameObject);
                                
                                // The finally block adds the union master to the merge list even
                                // when the coroutine is stopped early, and marks the union as done
                                // only when no error was flagged.
                                try {
                                errorInCSG = false;
                                if ( !usesCGAL ) {
									yield return StartCoroutine(unionMaster.PerformCSG( CsgOperation.ECsgOperation.CsgOper_Additive, objectsToUnion.ToArray(), CsgProgressHandler, true, false ));
                                }
                                } finally {
                                    if( !errorInCSG ) {
                                        unionedGroup = true;
                                    }
								    objectsToMerge.Add( unionMaster.gameObject );
                                }
								// A failed union sets errorInCSG, which skips the main CSG step
								// below.
								if (!unionedGroup) {
									errorInCSG = true;
									Debug.Log("Error performing CSG union"); 
								}
							} else {
								// A single grouped shape needs no union and is merged directly.
								foreach (GameObject gObject in objectsToUnion) {
									objectsToMerge.Add(gObject);
								}
							}
							
							if (!errorInCSG) {
								try {
                                // A master without a CSG type is treated as subtracting.
                                if( masterViewShape.dataModelShape.GetCSGType() == ModifierType.none ) {
                                    Debug.Log("CSGType is none, setting to subtract on " + masterShape.name);
                                    masterViewShape.dataModelShape.AddModifier(ModifierType.CreateSubtract);
                                }

                                // If every merged shape already has a CSG type, no CSG runs. An
                                // empty mesh is saved under the result's meshUID, every
                                // constituent is destroyed and deregistered, and the entry leaves
                                // the queue. createdShape is set, so the result is still added
                                // further down, while skipShape keeps CreateMeshFromBoolean from
                                // running.
                                bool allShapesHaveCSGType = true;
                                foreach (GameObject obj in objectsToMerge) {
                                    
                                    ViewShape shapeWhichIsAMaster = obj.transform.parent.GetComponent<ViewShape>();
                                    if (shapeWhichIsAMaster != null && shapeWhichIsAMaster.dataModelShape.GetCSGType() == ModifierType.none ) {
                                        allShapesHaveCSGType = false;
                                    }
                                }
                                if (allShapesHaveCSGType) {
									Debug.Log("All shapes have a CSG type set... skip the shape and remove constituent shapes");
									DataModelMesh mesh = new DataModelMesh();
									mesh.uniqueID = dms.modelBase.meshUID;
									mesh.ownerID = SocialManager.Instance.m_nUserID;
									mesh.ownerName = SocialManager.Instance.m_sUsername;
									// The empty mesh is named after this canvas object's name.
									mesh.meshName = name;
                                    mesh.SetLocalisedName(mesh.meshName);
									mesh.meshType = MeshType.Model;
									mesh.isBaseDataLoaded = true;
                                    mesh.attachmentPoints = new Vector3[0];
                                    mesh.attachmentRotations = new Vector3[0];
                                    mesh.initialScale = 1f;                                    
                                    mesh.isGenerated = true;
									Vector3[] verts = new Vector3[0];
									mesh.vertices = verts;
									Vector2[] uv = new Vector2[0];
									mesh.uv = uv;
									int[] tris = new int[0];
									mesh.triangles = tris;
									mesh.Save(true, true, true, false);
									generatedMeshes.Add(mesh);

                                    //we also need to delete all of the created shapes:
                                    createdShape = true;
                                    // errorInCSG is set as well, so the finally block below does
                                    // not set createdShape for a second reason.
                                    skipShape = true; //we need to fail gracefully
                                    errorInCSG = true;
                                    objectsToUnion.Clear();
									foreach (int id in createdByList) {
										GameObject deleteMe = GetShapeById(id);
										
								        dataShapes.Remove(deleteMe.GetComponent<ViewShape>().dataModelShape);
								        shapesDict.Remove(id);
								        Destroy(deleteMe);
									}
 
									shapesToGenerateByBoolean.Remove(dms); //fail silently
                                } else {
									string createdByStringd = "";
									foreach (int id in createdByList) {
										createdByStringd = createdByStringd + id + "-";
									}
									Debug.Log("Generating shape from " + createdByStringd);
									
									// CreateAdd maps to additive and CreateSubtract to
									// subtractive; any other type, intersect included, maps to
									// intersection.
									ModifierType masterCsgType = masterViewShape.dataModelShape.GetCSGType();
									CsgOperation.ECsgOperation operation = (masterCsgType == ModifierType.CreateAdd ? CsgOperation.ECsgOperation.CsgOper_Additive : (masterCsgType == ModifierType.CreateSubtract ? CsgOperation.ECsgOperation.CsgOper_Subtractive : CsgOperation.ECsgOperation.CsgOper_Intersection));
									// Without a CSGObject on the master there is nothing to run
									// the operation on, so the entry counts as an error.
									if (masterCsgObject == null) {
										errorInCSG = true;
										Debug.LogError("  " + masterShape.name + "'s collisionObject has no CSGObject");
									} else {
										yield return StartCoroutine(masterCsgObject.PerformCSG( operation, objectsToMerge.ToArray(), CsgProgressHandler, false, false ));
									}
								}
								} finally {
									// Also runs if the coroutine is stopped; createdShape is set
									// only when no error was flagged.
									if( !errorInCSG ) {
										createdShape = true;
									}
								}
							}
							
							// The mesh is built from the master's collision mesh, now holding the
							// CSG result, and expressed in the style master's space.
							if (createdShape && !skipShape) {
								DataModelMesh mesh = CreateMeshFromBoolean(masterViewShape, styleMasterViewShape, createdByList, dms.modelBase.meshUID);
								if (mesh != null) {
									generatedMeshes.Add(mesh);
								}
							}

						}
                        
						// Results from designs saved before 3.86 are shifted so they land where
						// the older placement put them.
						if( editCanvasSaveInfo.appVersion != null && editCanvasSaveInfo.appVersion.StartsWith("v3") ) {
							// A string of three characters or fewer, such as "v3", gives 0 and so
							// is treated as older than 3.86.
							float appVersion = editCanvasSaveInfo.appVersion != null && editCanvasSaveInfo.appVersion.Length > 3 ? float.Parse(editCanvasSaveInfo.appVersion.Substring(1, 1) + "." + editCanvasSaveInfo.appVersion.Substring(3).Replace(".", "")) : 0f;
							Debug.Log( "Design app version is " + appVersion );
                            if( appVersion < 3.86f ) {
								// The shift cancels the translation between the CSG master's and
								// the style master's frames. Multiplying the matrix by a direction
								// with w = 0 gives zero, so the result is minus the translation
								// column: a difference translating by (1, 0, 2) gives (-1, 0, -2).
								Matrix4x4 difference = styleMasterViewShape.transform.worldToLocalMatrix * masterViewShape.transform.localToWorldMatrix;
								Vector3 adjustmentMatrixPosition = (Vector3)(difference * (Vector4)Vector3.zero) - difference.MultiplyPoint(Vector3.zero);
								dms.ModifyExtraTransformMatrix(currentTime, Matrix4x4.Translate(adjustmentMatrixPosition));
							}
                        }

						if (SocialManager.Instance.isImageMaker) {
							//Store this so we can convert the position into local space relative to the modelBase when generating the progressive meshline grid
							dms.booleanTransformMatrix = styleMasterViewShape.transform.worldToLocalMatrix;
						}

						// Puts back the local scales recorded before the style pass, whatever
						// evaluation and CSG did to them.
						for( int i = 0; i < viewShapesToMerge.Count; i++ ) {
							viewShapesToMerge[i].transform.localScale = viewShapesOrigScale[i];
						}
						// Cleared so the next entry starts without a leftover pick.
						styleMasterViewShape = null;
						unionMaster = null;
					}


					// Marks this entry as handled in this pass. Created results are added and the
					// scan restarts. A skipped entry is already out of the queue, and a failed one
					// is moved to failedShapes.
					generated = dms; 
					if( createdShape) {
						// The ID is recorded before AddShape so that AddShape, still in filling
						// mode, builds the result from its new mesh instead of queuing it again.
						shapeIDsCreatedByBoolean.Add(dms.modelBase.shapeID );
						generatedObject = AddShape( dms, parentObject, false, false, true, true, 0f );
                        // Both branches break the scan. Under forUndo the generated result is
                        // temporary too and is removed with the rebuilt constituents.
                        if (forUndo == false) {
                            break;
                        } else {
                            tempShapes.Add(generatedObject);
                            break;
                        }
					} else if( skipShape ) {
						break;
					} else {
						failedShapes.Add( dms );
						// Failed shapes leave the queue for the rest of this run and get re-added
						// after the loop, so they are not picked up again straight away.
						shapesToGenerateByBoolean.Remove( dms );
						break; //failed shapes are re-added after the loop to prevent an infinite loop
					}
				}
            }
        	// After a success the entry leaves the queue and the scan restarts from the first
        	// entry, since a newly built result may be a constituent another entry was waiting
        	// for.
        	if (generated != null && generatedObject != null) {
				shapesToGenerateByBoolean.Remove(generated); //don't do the same shape twice
				generated = null;
				generatedObject = null;
			} else if (generated == null || shapesToGenerateByBoolean.Contains(generated)) {
				// Ends the loop when a pass handled nothing, or when the handled entry is still
				// queued because AddShape returned null; going on would repeat the same work.
				break;
			}
        }

        // The loop runs over a copy, and RemoveShape also takes each temporary shape out of
        // dataShapes and shapesDict.
        foreach( GameObject go in tempShapes.ToArray() ) { 
            RemoveShape(go);
        }
        tempShapes.Clear();
		// Failures go back into the queue so the clean-up below can find their constituents.
		shapesToGenerateByBoolean.AddRange(failedShapes);

		if( SocialManager.Instance.isImageMaker ) {
			foreach( var mesh in generatedMeshes ) {
				mesh.DeleteCache();
			}
		}

        // For each result that could not be built, its constituents are unmarked as merged, their
        // CSG modifier is removed and they are re-evaluated, so they remain as ordinary shapes.
        if(shapesToGenerateByBoolean.Count > 0) {
            Debug.Log("Failed to generate all shapes - " + shapesToGenerateByBoolean.Count );
            foreach (DataModelShape dms in shapesToGenerateByBoolean) {
                foreach(int id in dms.modelBase.createdByShapes) {
                    GameObject failedBooleanObject = GetShapeById(id);
                    if(failedBooleanObject != null) {
                        ViewShape failedBooleanViewShape = failedBooleanObject.GetComponent<ViewShape>();
                        failedBooleanViewShape.dataModelShape.modelBase.wasMergedByBoolean = false;
                        failedBooleanViewShape.dataModelShape.RemoveModifier(failedBooleanViewShape.dataModelShape.GetCSGType());
                        failedBooleanViewShape.EvaluateShape(currentTime, false);
                    }
                }
            }
        }
        // The queue always ends empty, so the next fill starts fresh.
        shapesToGenerateByBoolean.Clear();
    }



 

	/// <summary>
	/// Coroutine that creates every shape of the design, then boolean results, gear links and the
	/// undo history. A null design argument falls back to the field. Rebuilt history entries are
	/// appended to undoStates, which this method does not clear. maxShapeID is recomputed from the
	/// shapes and the history.
	/// </summary>
	public IEnumerator FillCanvas(GameObject parentObject, bool createCollision = true, DesignInfo editCanvasSaveInfo = null, float currentTime = 0f, bool createDummyDataModelShapes = false) {
        
        if ( editCanvasSaveInfo == null ) {
            editCanvasSaveInfo = this.editCanvasSaveInfo;
        }

		// lastChange is read before any shapes are built; for the editor canvas it is written back
		// afterwards.
		long lastChangeTime = editCanvasSaveInfo.lastChange;

		shapesToGenerateByBoolean.Clear();
		shapeIDsCreatedByBoolean.Clear();
		// For a product-creator mesh export, only the first shape whose mesh is not yet exported
		// is added. It is moved to the origin, scaled to 20 and unrotated, and recorded as
		// exported, so each call handles one shape.
		if (SocialManager.Instance.isImageMaker && SocialManager.Instance.productCreatorType == EnuProductType.BabylonMeshFromDesign) {
			foreach (var dataShape in this.dataShapes) {
				if (!ProductCreator.Instance.meshesGenerated.Contains(dataShape.modelBase.meshUID)) {
					dataShape.modelBase.keyframes[0].positionX = 0f;
					dataShape.modelBase.keyframes[0].positionY = 0f;
					dataShape.modelBase.keyframes[0].positionZ = 0f;
					dataShape.modelBase.keyframes[0].scaleX = 20f; //preview images end up at this scale with these types of designs, but dynamically resized
                    dataShape.modelBase.keyframes[0].scaleY = 20f;
                    dataShape.modelBase.keyframes[0].scaleZ = 20f;
					dataShape.modelBase.keyframes[0].rotation = 0f;
					dataShape.modelBase.keyframes[0].snapRotationX = 0f;
					dataShape.modelBase.keyframes[0].snapRotationY = 0f;
					dataShape.modelBase.keyframes[0].snapRotationZ = 0f;
					AddShape(dataShape, parentObject, false, false, true, true, 0f);
					ProductCreator.Instance.meshesGenerated.Add(dataShape.modelBase.meshUID);
					break;
				}
			}
		} else {
			// Shapes start hidden in a show replay that is not yet set up, or in a match replay
			// while the author's design is loading.
			bool hideShapes = (DesignManager.Instance.designLoadReason == DesignManager.DesignLoadReason.showReplay && !ReplayManager.Instance.setup) || (DesignManager.Instance.designLoadReason == DesignManager.DesignLoadReason.matchReplay && ReplayManager.Instance.UidIsAuthorLoading(editCanvasSaveInfo.meshUid));
			// Plain shapes are built first. Boolean results are queued by AddShape and built
			// afterwards, once their constituents exist.
			foreach (var dataShape in this.dataShapes) {
				AddShape( dataShape, parentObject, false, false, true, createCollision, 0f, hideShapes );
			}
		}

		yield return StartCoroutine( GenerateBooleanShapes(parentObject, currentTime));

        if(designType == EnuDesignType.Gears) {
            //We're waiting a frame so we're sure all the pin sizes have been updated before we add/clear the larger pins if those are connected
            yield return null;
            // After the wait, each shape's pin subtractor z scale is updated before joined shapes
            // and power flow are recomputed.
            foreach (KeyValuePair<int, GameObject> entry in shapesDict) {
                ViewShape vs = entry.Value.GetComponent<ViewShape>();
                if(vs != null) {
                    vs.UpdatePinSubtractorZScale();
                }
            }
            GearsManager.Instance.SetJoinedShapes();
            GearsManager.Instance.UpdatePowerFlow(true, false);
        }

        //Used to retrieve the maximum shapeid from this group. Need to ensure we dont allocate above this number
        maxShapeID = 0;
        // Takes the largest ID among the data models: IDs 3, 7 and 5 give 7, and an empty list
        // leaves 0.
        foreach (var dataShape in this.dataShapes) {
            maxShapeID = dataShape.modelBase.shapeID > maxShapeID ? dataShape.modelBase.shapeID : maxShapeID;
        }

		// Only the interactive editor canvas, with no parent object and outside the image maker,
		// restores lastChange.
		if (!SocialManager.Instance.isImageMaker && parentObject == null) {
			editCanvasSaveInfo.lastChange = lastChangeTime; //track if the canvas has been altered
		}

		// For the main canvas, when ShapeManager reports the action complete, the coroutine waits
		// frame by frame until no shape has evaluationPending. A null entry is logged and stops
		// the check for that frame, which ends the wait.
		if( this == ShapeManager.Instance.shapeCanvas && ShapeManager.Instance.ActionComplete(true) ) {
			//wait for all shapes to be fully evaluated (important for the boolean shapes)
            bool processing = true;
            while ( processing ) {
                processing = false;
                foreach (var shapeObj in shapesDict) {
                    GameObject go = shapeObj.Value;
                    if (go == null) {
                        Debug.LogError("Got null shape in FillCanvas on " + name + " waiting for shapes to be processed.");
                        break;
                    }
                    if (go.GetComponent<ViewShape>().evaluationPending) {
                        processing = true;
                        break;
                    }
                }
                if (processing) {
                    yield return null;
                }
            }
		}


		//Undo History
		if (editCanvasSaveInfo != null && editCanvasSaveInfo.undoList != null && editCanvasSaveInfo.undoList.Count > 0 && editCanvasSaveInfo.designType != EnuDesignType.Hero) {

			// Each saved history entry becomes a DesignEditorState; a missing camera position or
			// direction falls back to the design defaults. Hero designs skip this whole block.
			for (int i = 0; i < editCanvasSaveInfo.undoList.Count; i++) {
				DataModelUndoHistory history = editCanvasSaveInfo.undoList[i];
				Vector3 cameraPosition = history.cameraPos != null ? new Vector3(history.cameraPos.x, history.cameraPos.y, history.cameraPos.z) : DesignInfo.defaultCameraPosition;
				Vector3 cameraRotation = history.cameraDir != null ? new Vector3(history.cameraDir.x, history.cameraDir.y, history.cameraDir.z) : DesignInfo.defaultCameraRotation;
				DesignEditorState userAction = new DesignEditorState(history.actionType, history.modificationDate.Ticks, cameraPosition, cameraRotation, editCanvasSaveInfo.authorName);
                
				// Comment steps keep their text in parentUID. In an advanced challenge and a
				// language other than English, the text is replaced by the challenge's localised
				// version, looked up by the hash of the text, when one exists.
				if (userAction.actionType == UndoRedoType.commentEvaluate) {
					userAction.text = history.parentUID;
					if (ChallengeManager.Instance.activeChallenge != null && ChallengeManager.Instance.activeChallenge.challengeType == Challenge.ChallengeType.advanced && !LanguageManager.Instance.CurrentlyLoadedCulture.languageCode.StartsWith("en") && ChallengeManager.Instance.activeChallenge.contentLocalisations.Count() > 0) {
						// we need to localise it
						string hash = SocialManager.Instance.GetMd5Hash(userAction.text);
						if (ChallengeManager.Instance.activeChallenge.contentLocalisations.ContainsKey(hash)) {
							userAction.text = ChallengeManager.Instance.activeChallenge.contentLocalisations[hash];
						}
					}
				}

				for (int relatedIndex = 0; relatedIndex < history.relatedShapeIDs.Count; relatedIndex++) {
					userAction.relatedShapeIDList.Add(history.relatedShapeIDs[relatedIndex]);
				}

                userAction.resizeMode = history.resizeMode;
				userAction.precisionType = history.precisionType;

				// Each serialized shape becomes an UndoRedoState on this canvas. maxShapeID is
				// raised to the largest ID in the history, so new shapes do not reuse an ID that
				// an undo could bring back: a canvas maximum of 10 with 14 in the history gives
				// 14.
				int serializedShapesCount = history.serializedShapes.Count;
                for (int j = 0; j < serializedShapesCount; j++) { 
					DataModelUndoRedoState redoState = history.serializedShapes[j];

					UndoRedoState undoRedostate = new UndoRedoState( this, redoState.shapeID, redoState.bufferDataModelShape);
					userAction.shapeStatesList.Add (undoRedostate);
					maxShapeID = redoState.shapeID > maxShapeID ? redoState.shapeID : maxShapeID;

					// Merge results whose mesh is not loaded are queued once per shape ID, so they
					// can be generated against the history below.
					if( history.actionType == UndoRedoType.mergeShapes ) {
						DataModelShape dms = new DataModelShape();
						dms.DoDeserialize( redoState.bufferDataModelShape );
						if (dms.modelBase.createdByShapes != null && dms.modelBase.createdByShapes.Count > 0 && MeshManager.Instance.GetMeshData(dms.modelBase.meshUID) == null) {
							bool alreadyAdded = false;
							foreach (DataModelShape booleanShape in shapesToGenerateByBoolean) {
								if (booleanShape.modelBase.shapeID == dms.modelBase.shapeID) {
									alreadyAdded = true;
								}
							}
							if (!alreadyAdded) {
								shapesToGenerateByBoolean.Add(dms);
							}
						}
					}
				}

				undoStates.Add(userAction);
			}
			
			// forUndo lets GetShapeById rebuild constituents from the undoStates just filled;
			// those temporary shapes are removed when generation ends.
			if (shapesToGenerateByBoolean.Count > 0) {
				yield return StartCoroutine(  GenerateBooleanShapes( parentObject, currentTime, true ) );
			}
		}
		
		// Consumes the initial-gear flag and reserves one more ID.
		if( GearsManager.Instance.addedInitialGear ) {
			GearsManager.Instance.addedInitialGear = false;
			maxShapeID++;
		}
		// Only the main canvas publishes its maximum as the starting point for new shape IDs.
		if( this == ShapeManager.Instance.shapeCanvas) {
			DataModelShape.lastShapeID = maxShapeID;
		}
    }

	/// <summary>
	/// Coroutine that prepares a design for display or editing. It loads the font store when
	/// needed, sets the editor background, requests missing meshes and waits for hero parts. For
	/// the main canvas with nothing missing, it finishes either through the product creator or by
	/// filling through ShapeManager and entering the editor.
	/// </summary>
	public IEnumerator FillCanvasAndGoToEditor(GameObject parentObject, GameObject caller, bool goToEditor = true, DesignInfo editCanvasSaveInfo = null, bool enableCollision = true) {
        
        if (editCanvasSaveInfo == null) {
            editCanvasSaveInfo = this.editCanvasSaveInfo;
        }

        // Fonts are only checked when no font store is loaded yet.
        if (TTFTextFontStore.Instance == null) {
            //We need to load the font store asset bundle and wait for the TTFTextFontStore to attach in its awake
            bool containsText = false;
            // Set when a text shape, on the canvas or in a createShape history entry, uses a font
            // whose name starts with one of the listed prefixes.
            bool containsChineseFonts = false;
            // Runs backwards because text shapes with empty text are removed from dataShapes as
            // they are found.
            for(int i = dataShapes.Count-1; i >= 0; i--) {
                DataModelShape shape = dataShapes[i];
                if(shape.modelBase.isText) {
					if (shape.modelBase.text == null || shape.modelBase.text.Trim() == "") {
						//bail if we have an empty text box
						Debug.Log("Culling non-text");
						dataShapes.RemoveAt(i);
						continue;
					} else {
						containsText = true;
						if (shape.modelBase.fontName.StartsWith("FangSong") ||
						    shape.modelBase.fontName.StartsWith("Microsoft YaHei") ||
						    shape.modelBase.fontName.StartsWith("KaiTi")) {
							containsChineseFonts = true;
						}
					}
                }
            }
			if (editCanvasSaveInfo != null && editCanvasSaveInfo.undoList != null && editCanvasSaveInfo.undoList.Count > 0) {
				for (int i = 0; i < editCanvasSaveInfo.undoList.Count; i++) {
					DataModelUndoHistory history = editCanvasSaveInfo.undoList[i];
					Vector3 cameraPosition = history.cameraPos != null ? new Vector3(history.cameraPos.x, history.cameraPos.y, history.cameraPos.z) : Vector3.zero;
					Vector3 cameraRotation = history.cameraDir != null ? new Vector3(history.cameraDir.x, history.cameraDir.y, history.cameraDir.z) : Vector3.zero;
					if (history.actionType == UndoRedoType.createShape) {

						DesignEditorState userAction = new DesignEditorState(history.actionType, history.modificationDate.Ticks, cameraPosition, cameraRotation, history.username );

						for (int j = 0; j < history.serializedShapes.Count; j++) {
							DataModelUndoRedoState redoState = history.serializedShapes[j];
							DataModelShape tempDataModelShape = new DataModelShape();
							tempDataModelShape.DoDeserialize(redoState.bufferDataModelShape);
							if (tempDataModelShape.modelBase.isText) {
								containsText = true;
								if (tempDataModelShape.modelBase.fontName.StartsWith("FangSong") || tempDataModelShape.modelBase.fontName.StartsWith("Microsoft YaHei") || tempDataModelShape.modelBase.fontName.StartsWith("KaiTi")) {
									containsChineseFonts = true;
								}
							}
						}
					}
				}
			}

            // The font store with Chinese fonts is loaded for such fonts, for the image maker, or
            // for any text under a culture code starting with "zh"; otherwise the regular store is
            // loaded only when there is text.
            if(containsChineseFonts || SocialManager.Instance.isImageMaker || (containsText && LanguageManager.Instance.CurrentlyLoadedCulture.languageCode.StartsWith("zh"))) {
                yield return AssetBundleManager.LoadLevelAsync("scene_font_store_chinese", "TTFTextFontStoreChinese", true);//this is the scene, which is also now the asset name
                TextPanelState.Instance.chineseFontsUsed = true;
            }
            else if(containsText) {
                AssetBundleManager.SetSourceAssetBundleDirectoryBase();
                yield return AssetBundleManager.LoadLevelAsync("scene_font_store", "TTFTextFontStore", true);//this is the scene, which is also now the asset name
                TextPanelState.Instance.chineseFontsUsed = false;
            }
            if(containsText) {
                // The store sets its Instance when it wakes, so the coroutine waits frame by frame
                // for it before refreshing the text panel's language.
                while (TTFTextFontStore.Instance == null) {
                    yield return null;
                }
				TextPanelState.Instance.OnLanguageChanged(LanguageManager.Instance);
            }
        }

        // Only the main canvas sets the editor background. Hero designs, design types numbered 100
        // or above, and part sub-editing use fixed hero colours.
        if (this == ShapeManager.Instance.shapeCanvas) {
                if (designType == EnuDesignType.Hero || 
                    (int)designType >= 100 || HeroEditor.Instance.inPartSubedit) {
                    //hero background for hero design types
                    DesignManager.Instance.SetBackgroundColor("F8D282");
                    // Colour components are divided by 255 to fall in the 0 to 1 range Color
                    // expects: 255/255 gives 1.
                    ReferenceManagerSplash.Instance.home3DSceneBackground.gradientTop = new Color(255f/255f, 218f/255f, 141f/255f, 1.0f);
                    ReferenceManagerSplash.Instance.home3DSceneBackground.gradientBottom = new Color(244f/255f, 203f/255f, 116f/255f, 1.0f);
                } else {
                    
                    // The design's own background colour, or a default one, is applied only when
                    // the design passed in is this canvas's design.
                    if (editCanvasSaveInfo == this.editCanvasSaveInfo && this.editCanvasSaveInfo != null) {

                        string colStr = editCanvasSaveInfo.bgColor != null ? editCanvasSaveInfo.bgColor : "70C1BE";
                        
                        DesignManager.Instance.UpdateSelectedBgColorButton(colStr);
                        DesignManager.Instance.SetBackgroundColor(colStr);
                    }
                }
        }

        bool waitForContent = false;
        // Fills missingMeshes, and for text shapes builds their meshes, before the request below
        // reads that list.
        CheckForContentToDownload(editCanvasSaveInfo);
        bool loadFailed = false;
        // True when a request for missing meshes was sent. loadFailed is set when meshes are
        // missing while offline outside the image maker.
        waitForContent = RequestContentIfRequired(caller, goToEditor, out loadFailed);

        if ( editCanvasSaveInfo.designType == EnuDesignType.HeroLook) {
            // Each of the three waits polls every 0.1 seconds and gives up after 10 seconds. The
            // log works out the elapsed time: ending with 7 seconds left logs 3.
            float timeout = Time.time + 10;
            while (HeroEditor.Instance.IsFetchingParts() && Time.time < timeout) {
                yield return new WaitForSeconds(0.1f);
            }
            Debug.Log("Waiting for parts to fetch took " + (10 - (timeout - Time.time)) + " seconds");

            timeout = Time.time + 10;
            while ( HeroEditor.Instance.ArePartsLoading() && Time.time < timeout ) {
                yield return new WaitForSeconds( 0.1f ); 
            }
            Debug.Log("Waiting for parts to load took " + (10 - (timeout - Time.time)) + " seconds");

            timeout = Time.time + 10;
            while (HeroEditor.Instance.AreDesignDisplaysLoading() && Time.time < timeout) {
                yield return new WaitForSeconds(0.1f);
            }
            Debug.Log("Waiting for design displays to load took " + (10 - (timeout - Time.time)) + " seconds");
            Debug.Log("Ready.");
        }

        Debug.Log("Are we the 'main' canvas? " + (this == ShapeManager.Instance.shapeCanvas) + " waitForContent " + waitForContent.ToString() + " loadFailed " + loadFailed.ToString());
        if( this == ShapeManager.Instance.shapeCanvas) {
            // Continues only when nothing is being downloaded and nothing failed; when meshes were
            // requested, the coroutine just logs and ends.
            if (waitForContent == false && loadFailed == false) {
                // In the image maker the product creator finishes loading, and the editor is not
                // entered.
                if( SocialManager.Instance.isImageMaker ) {
                    DesignManager.Instance.TurnOnEditorLights();
                    StartCoroutine(ProductCreator.Instance.FinishLoading( parentObject ) );
                    yield break;                    
                }

                if (goToEditor) {
                    if (SelectedGalleryItem.Instance && DesignManager.Instance.selectedGalleryItemRoot.activeSelf) {
                        DesignManager.Instance.selectedGalleryItemRoot.SetActive(false);
                    }

                    // Filling goes through ShapeManager.Instance.FillCanvas, not this canvas's
                    // FillCanvas, before the editor is finished and the loading indicator hidden.
                    yield return StartCoroutine(ShapeManager.Instance.FillCanvas(parentObject, enableCollision, null));
                    
                    DesignManager.Instance.FinishGoingToEditor(true);
                    DesignManager.Instance.HideLoadingIndicator();
                    yield break;
                }
            } else if (loadFailed) {
                // A failed load leaves the editor and hides both loading indicators.
                DesignManager.Instance.LeaveEditor(false, false, true, false, null, false, false, false); //goes to a regular set up of the editor
                if (SelectedGalleryItem.Instance) {
                    SelectedGalleryItem.Instance.HideFullScreenLoadingIndicator();
                }
                DesignManager.Instance.HideLoadingIndicator();
                Debug.Log("Load failed in shape canvas");
            } else {
                Debug.Log("Waiting for content in shape canvas");
            }
        }
	}

    /// <summary>
    /// Destroys the registered shape objects when asked, telling GearsManager about each one for
    /// gear designs, then empties the dictionary. dataShapes is given a new list, so a list shared
    /// with a design through SetDesign keeps its contents.
    /// </summary>
    public void ClearCanvas( DesignInfo target, bool removeRedundantAssetsData, bool removeGameObjects = true) {
        if ( removeGameObjects ) {
            foreach (KeyValuePair<int, GameObject> entry in shapesDict) {
                GameObject shapeObject = entry.Value;
                if (target != null && target.designType == EnuDesignType.Gears) {
                    GearsManager.Instance.ShapeDeleted(shapeObject.GetComponent<ViewShape>());
                }
                Destroy(shapeObject);
            }
        }
        shapesDict.Clear();

        // A new list, not Clear, so callers still holding the old list keep the shapes they had.
        dataShapes = new List<DataModelShape>();
	}

	/// <summary>
	/// Saves the current design unless a tutorial game is active, the complete-steps panel is open
	/// or the design should not be editable. The canvas is prepared first so shapes and history are
	/// current.
	/// </summary>
	public void AutoSaveDesign( bool localOnly )
	{
        if (GameMaker.Instance.activeGame != null && GameMaker.Instance.activeGame.tutorial) {
            //we need to fully stop autosaving these designs since they've been altered 
            return;
        }
		else if (CompleteStepsHandler.Instance.completeMasterPanel.activeSelf == true || !DesignManager.Instance.ShouldBeEditable()) {
			//if these get resaved, they're labelled as normal designs and we go through processes that interfere with the tutorial gameplay
			return;
		}
        
		PrepareCanvasToSave();
		HandleSocialEvents.Instance.SaveChanges( editCanvasSaveInfo, true, ShapeManager.Instance.currentTime, false, localOnly );
	}
	
	
	/// <summary>
	/// Decides whether meshes must be downloaded before the design can be shown. It returns true
	/// only after a request has been sent, and false when nothing is missing or when loading
	/// failed.
	/// </summary>
	public bool RequestContentIfRequired( GameObject caller, bool goToEditor, out bool loadFailed) {
		
		loadFailed = false;
        // Offline with missing meshes, outside the image maker: a popup is shown, the list is
        // cleared and loadFailed is reported.
        if ( !SocialManager.IsConnectedToInternet && !SocialManager.Instance.isImageMaker &&  missingMeshes.Count > 0 ) {
			LanguageManager languageManager = LanguageManager.Instance;
			
			PopupManager.Instance.ShowInfoPopup( languageManager.GetTextValue("PopupTitle42"), languageManager.GetTextValue("PopupContent8"), languageManager.GetTextValue("ButtonOk"), null, "", PopupType.message, "", "", false );
			loadFailed = true;
            missingMeshes.Clear();
			return false;
		}

        if (SocialManager.Instance.isImageMaker && SocialManager.IsConnectedToInternet == false) {
			Debug.Log( "Requesting meshes when not connected to the internet! Should check to see if the file exported, or if this killed the export, or what" );
        }
        
		if (missingMeshes.Count == 0) {
			return false;
		}
		
		if (missingMeshes.Count > 0) {
			// Missing UIDs are sent as one comma-joined string: ["a", "b"] becomes "a,b".
			string join = string.Join(",", missingMeshes.ToArray());
			SocialManager.Instance.GetMissingMeshes(false, editCanvasSaveInfo.globalUID, join, caller, true); //iscombo true
		    // Stays set until LoadDesign resets it.
		    bIsWaitingForMissingMeshes = true;
		}
		return true;
	}
	
	/// <summary>
	/// Checks one shape's mesh. Shapes with an empty meshUID, or one already listed as missing, are
	/// skipped. A known mesh without base data is asked to load it. Every checked UID is added once
	/// to the design's meshUIDList.
	/// </summary>
	void CheckShapeContent( DataModelShape dataShape) {
		
		if ( dataShape.modelBase.meshUID != "" && !missingMeshes.Contains( dataShape.modelBase.meshUID ) ) {
			DataModelMesh mesh = MeshManager.Instance.GetMeshData(dataShape.modelBase.meshUID);
			if (mesh != null && !mesh.isBaseDataLoaded) {
                mesh.GetBaseData(true);
			}
			if (!dataShape.modelBase.isText) {
                // Boolean results are never reported missing, since their meshes are generated
                // locally. Text shapes are skipped because their meshes are built from the font.
                if ((dataShape.modelBase.createdByShapes == null || dataShape.modelBase.createdByShapes.Count == 0)) {
                    // A mesh counts as missing when it is unknown or still not marked loaded after
                    // GetBaseData.
                    if (mesh == null || !mesh.isBaseDataLoaded) {
                        missingMeshes.Add(dataShape.modelBase.meshUID);
                    } else if (mesh == null) {
                        Debug.LogError( "null mesh " + dataShape.modelBase.meshUID );
                    }
                }
			}
			if (!editCanvasSaveInfo.meshUIDList.Contains (dataShape.modelBase.meshUID)) {
				editCanvasSaveInfo.meshUIDList.Add (dataShape.modelBase.meshUID);
			}
		}
	}

	/// <summary>
	/// The mesh data of a text shape by its uid; one that is not cached is made and added.
	/// </summary>
	DataModelMesh GetOrAddTextMesh(string meshUID) {
		DataModelMesh textMesh = MeshManager.Instance.GetMeshData(meshUID);
		// A new mesh is marked as generated text, so callers' text checks accept it; an existing
		// non-text mesh under the same ID is returned unchanged.
		if (textMesh == null) {
			textMesh = new DataModelMesh();
			textMesh.meshName = "Text";
			textMesh.SetLocalisedName("Text");
			textMesh.uniqueID = meshUID;
			textMesh.tagDatas = new List<DataModel.DataModelTag>();
			textMesh.isText = true;
			textMesh.isGenerated = true;
			MeshManager.Instance.AddMeshData(textMesh);
		}
		return textMesh;
	}

	/// <summary>
	/// Builds text meshes locally and gathers missing meshes for every shape in the given design
	/// and in its createShape history entries. Gear designs return after logging and check nothing.
	/// The design argument's shapeList is read before the gear check, so it must be set.
	/// </summary>
	public void CheckForContentToDownload(DesignInfo editCanvasSaveInfo) {
        Debug.Log("editcanvassaveinfo " + (editCanvasSaveInfo == null ? "NULL" : editCanvasSaveInfo.globalUID + (editCanvasSaveInfo.shapeList == null ? " shapelist NULL" : " shapelist count " + editCanvasSaveInfo.shapeList.Count.ToString())));
		List<DataModelShape> shapes = editCanvasSaveInfo.shapeList;
		if ( designType == EnuDesignType.Gears ) {
			return;
		}

		foreach (var dataShape in shapes) {
            if (dataShape.modelBase.isText) {
                string text = dataShape.modelBase.text;
                string fontName = dataShape.modelBase.fontName;
                string statMeshUID = dataShape.modelBase.meshUID;
                if (text != "") {
                    // Text meshes are built on the shared Text3d object of the main canvas, one
                    // shape at a time.
                    TTFText textComponent = ShapeManager.Instance.shapeCanvas.Text3d.GetComponent<TTFText>();
                    // An empty font name and one legacy name map to a default font, and another
                    // legacy name maps to its replacement.
                    if (fontName == "" || fontName == "Trebuchet MS (Regular)") {
                        fontName = "Arial (Bold)";
                    } else if (fontName == "#44 Font (Regular)") {
                        fontName = "Font #44 ME (Regular)";
                    }
                    textComponent.FontId = fontName;
                    // For fonts outside the listed prefixes, control characters and anything
                    // outside printable ASCII (codes 32 to 126) become spaces. "Hé" followed by a
                    // newline becomes "H" and two spaces; Replace changes every copy of the
                    // character at once.
                    if (!fontName.StartsWith("FangSong") && !fontName.StartsWith("Microsoft YaHei") && !fontName.StartsWith("Microsoft KaiTi") && !fontName.StartsWith("KaiTi")) {
						for (int i = 0; i < text.Length; i++) {
							if (text[i] < (char)32 || text[i] >= (char)127) text = text.Replace(text[i], ' ');
						}
                    }
                    // The cleaned text is written back into the data model, so it is what gets
                    // saved.
                    dataShape.modelBase.text = text;

					textComponent.Text = text;
                    textComponent.RebuildMesh();

                    // A cached mesh that is not text is left alone, and this shape is skipped.
                    DataModelMesh textMesh = GetOrAddTextMesh(statMeshUID);
                    if(textMesh.isText == false) {
                        Debug.LogError("Mesh data id found for text object, but existing mesh isn't text - would be overwritten");
                        continue;
                    }

                    //These values for generating the text are required to be set before we call AddShape - since the animation loop relies on these values.
                    Mesh txMesh = ShapeManager.Instance.shapeCanvas.Text3d.GetComponent<MeshFilter>().mesh;
                    txMesh.name = "Text3d " + text;
                    textMesh.isBaseDataLoaded = true;
                    // The stored arrays are copies, so rebuilding Text3d for the next shape does
                    // not change this mesh's data.
                    textMesh.vertices = (Vector3[])txMesh.vertices.Clone();
                    textMesh.uv = (Vector2[])txMesh.uv.Clone();
                    textMesh.triangles = (int[])txMesh.triangles.Clone();
                    textMesh.ExtractOutlineFromText(textComponent);
                }
            } else {
                CheckShapeContent(dataShape);
            }
        }

        // Shapes created in the history may be restored by undo or redo, so their meshes are
        // checked too, and the design is flagged as listing undo meshes.
        if (editCanvasSaveInfo != null && editCanvasSaveInfo.undoList != null && editCanvasSaveInfo.undoList.Count > 0) {
            for (int i = 0; i < editCanvasSaveInfo.undoList.Count; i++) {
                DataModelUndoHistory history = editCanvasSaveInfo.undoList[i];
                Vector3 cameraPosition = history.cameraPos != null ? new Vector3(history.cameraPos.x, history.cameraPos.y, history.cameraPos.z) : Vector3.zero;
                Vector3 cameraRotation = history.cameraDir != null ? new Vector3(history.cameraDir.x, history.cameraDir.y, history.cameraDir.z) : Vector3.zero;
                if (history.actionType == UndoRedoType.createShape) {
                    
                    DesignEditorState userAction = new DesignEditorState(history.actionType, history.modificationDate.Ticks, cameraPosition, cameraRotation, history.username);
	                
                    for (int j = 0; j < history.serializedShapes.Count; j++) {
                        DataModelUndoRedoState redoState = history.serializedShapes[j];
                        DataModelShape tempDataModelShape = new DataModelShape();
                        tempDataModelShape.DoDeserialize(redoState.bufferDataModelShape);
                        CheckShapeContent(tempDataModelShape);
					}
                }
			}
			editCanvasSaveInfo.meshUIDListContainsUndo = true;
		}

	}
    
	
	/// <summary>
	/// This will copy most values from the current design into a new edit canvas save info.  We make a copy so we can make changes and then allow canceling the change.
	/// </summary>
	public void CopyDesignIntoEditCanvasSaveInfo () {
		// The source design's fields are copied into a new object, so design must be non-null.
		DesignInfo design = editCanvasSaveInfo;
        Debug.Log("SET DESIGN (new):  WAS " + (editCanvasSaveInfo == null ? "NULL" : editCanvasSaveInfo.globalUID));
		editCanvasSaveInfo = new DesignInfo();
        // Only one type-specific payload is copied, by writing it to bytes and reading it back.
        // For shape designs dataShapes then points at the new design's shape list.
        if (design.designType == EnuDesignType.Doodler && design.doodleData != null) {
            editCanvasSaveInfo.DoodleFromByteArray(design.DoodleToByteArray());
        } else if (design.designType == EnuDesignType.Avatar && design.characterBoneData != null) {
            editCanvasSaveInfo.BoneInfoFromByteArray(design.BoneInfoToByteArray());
        } else if ( (design.designType == EnuDesignType.Hero || design.designType == EnuDesignType.HeroLook) && design.heroData != null) {
            editCanvasSaveInfo.HeroDataFromByteArray(design.HeroDataToByteArray());
		} else if ( design.designType == EnuDesignType.Voxel && design.gameData != null) {
			editCanvasSaveInfo.ItemsFromGameData(design.ItemsToGameData());
        } else {
            editCanvasSaveInfo.ReadShapesFromByteArray(design.ShapesToByteArray());
            dataShapes = editCanvasSaveInfo.shapeList;
        }

        // The new design records the source as its parent.
        editCanvasSaveInfo.parentUID = design.globalUID;
        editCanvasSaveInfo.parentTitle = design.title;
		editCanvasSaveInfo.parentAuthorID = design.authorID;
        editCanvasSaveInfo.parentAuthorName = design.authorName;
        editCanvasSaveInfo.parentLanguageCode = design.languageCode;
        editCanvasSaveInfo.otherData = design.otherData;
        editCanvasSaveInfo.designType = design.designType;

        // Tags, sharing, colours, description and thumbnail are copied only when the source
        // belongs to the current user or the default user.
        if (design.authorID == SocialManager.Instance.m_nUserID || design.authorID == SocialManager.Instance.m_nDefaultUserID) {
            for (int i = 0; i < design.tagDatas.Count; i++) {
                editCanvasSaveInfo.tagDatas.Add(design.tagDatas[i]);
            }
            editCanvasSaveInfo.isShared = design.isShared;
            editCanvasSaveInfo.isCustomisable = design.isCustomisable;
            editCanvasSaveInfo.colorBase = design.colorBase;
            editCanvasSaveInfo.colorBearings = design.colorBearings;
            editCanvasSaveInfo.colorBushings = design.colorBushings;
            editCanvasSaveInfo.colorTrucks = design.colorTrucks;
            editCanvasSaveInfo.colorWheels = design.colorWheels;
            editCanvasSaveInfo.description = design.description;
            Texture2D thumb = design.GetThumbnailSnapshot();
            editCanvasSaveInfo.snapshotThumbnail = thumb;
        }
        
        editCanvasSaveInfo.cameraPosition = design.cameraPosition;
		editCanvasSaveInfo.cameraRotation = design.cameraRotation;
		editCanvasSaveInfo.cameraFOV = design.cameraFOV;
		// Dates and lastChange are set to now, and a new global UID and the current user make it a
		// new, unsaved, unshared design.
		editCanvasSaveInfo.modificationDate = System.DateTime.Now;
		editCanvasSaveInfo.creationDate = System.DateTime.Now;
		editCanvasSaveInfo.hotScore = System.DateTime.Now;
        editCanvasSaveInfo.lastChange = System.DateTime.Now.Ticks;

        editCanvasSaveInfo.authorID = SocialManager.Instance.m_nUserID;
		editCanvasSaveInfo.authorName = SocialManager.Instance.m_sUsername;
		editCanvasSaveInfo.authorPictureUrl = SocialManager.Instance.m_sUserPictureUrl;
        editCanvasSaveInfo.globalUID = SocialManager.Instance.GenerateGUID();

		editCanvasSaveInfo.neverSaved = true;
        editCanvasSaveInfo.isShared = false;
	}

	/// <summary>
	/// Clears the missing-mesh state from any earlier load and always returns true.
	/// </summary>
	public bool LoadDesign(DesignInfo canvasInfo, ref DesignInfo target, GameObject caller, GameObject parentObject, EnuDesignType typeIfNew = EnuDesignType.Shaper, bool isNew = false, bool goToEditor = true, bool preserveCamera = false) {
        bIsWaitingForMissingMeshes = false;
        missingMeshes.Clear();

        return true;
    }

    
    /// <summary>
    /// Passed to every PerformCSG call. On an error it shows a message and sets errorInCSG, which
    /// GenerateBooleanShapes checks once the CSG coroutine ends. It always returns true.
    /// </summary>
    private bool CsgProgressHandler(float progress, bool error) {
        if (error == true) {
            Debug.Log("Got fail from CSG code in ShapeManager");

            ShapeManager.Instance.ShowMessageAtTop(LanguageManager.Instance.GetTextValue("EditorScreenBooleanFail"), "");
            errorInCSG = true;
        }
        return true;
	}

	/// <summary>
	/// Copies the CSG result held in the master's collision mesh into a new generated mesh,
	/// registers it with MeshManager and saves it. The name lists the constituent IDs, so 3 and 7
	/// give "3-7-". An empty uid gets a new GUID. Vertices are moved into the style master's space,
	/// so a shape placed with that transform shows the result where it was computed.
	/// </summary>
	public DataModelMesh CreateMeshFromBoolean( ViewShape csgMasterViewShape, ViewShape styleMasterViewShape, List<int> createdByShapes, string uid = "" ) {
		string newMeshName = "";
		foreach (int id in createdByShapes) {
			newMeshName += id + "-";
		}
		DataModelMesh mesh = new DataModelMesh();
		if( uid != "" ) {
			mesh.uniqueID = uid;
		} else {
			mesh.uniqueID = SocialManager.Instance.GenerateGUID();
		}

		mesh.ownerID = SocialManager.Instance.m_nUserID;
		mesh.ownerName = SocialManager.Instance.m_sUsername;
		mesh.meshName = newMeshName;
		mesh.SetLocalisedName(mesh.meshName);
		mesh.meshType = MeshType.Model;
		mesh.isBaseDataLoaded = true;//its generated so cant be loaded
        mesh.attachmentPoints = new Vector3[0];
        mesh.attachmentRotations = new Vector3[0];
        mesh.initialScale = 1f;
        mesh.isGenerated = true;
		Vector3[] newVerts = new Vector3[csgMasterViewShape.meshForCollision.vertices.Length];
		Array.Copy(csgMasterViewShape.meshForCollision.vertices, newVerts, csgMasterViewShape.meshForCollision.vertices.Length);
		// Without CGAL the inverse of the style master's full transform is used. With CGAL only
		// its position and rotation are inverted, so its scale stays in the vertices. A style
		// master at the origin with scale 2 and a world vertex at (2, 0, 0) gives (1, 0, 0)
		// without CGAL and (2, 0, 0) with it.
		Matrix4x4 vertexTransformationMatrix;
		if (csgMasterViewShape.dataModelShape.IsUsingCGAL()) {
			vertexTransformationMatrix = Matrix4x4.TRS( styleMasterViewShape.transform.position, styleMasterViewShape.transform.rotation, Vector3.one ).inverse * csgMasterViewShape.transform.localToWorldMatrix;
		} else {
			vertexTransformationMatrix = styleMasterViewShape.transform.worldToLocalMatrix * csgMasterViewShape.transform.localToWorldMatrix;
		} 
		for (int j = 0; j < newVerts.Length; j++) {
			newVerts[j] = vertexTransformationMatrix.MultiplyPoint(newVerts[j]);
		}
        mesh.vertices = newVerts;
		// UVs are copied for as many entries as there are vertices, so the UV array must be at
		// least that long.
		Vector2[] newUVs = new Vector2[csgMasterViewShape.meshForCollision.vertices.Length];
		Array.Copy(csgMasterViewShape.meshForCollision.uv, newUVs, csgMasterViewShape.meshForCollision.vertices.Length);
		mesh.uv = newUVs;

		// Triangles of all submeshes are joined into one list in submesh order: sizes 6 and 9 give
		// 15 entries, the second block starting at index 6.
		int intSize = 0;
		for (int i = 0; i < csgMasterViewShape.meshForCollision.subMeshCount; i++) {
			intSize += csgMasterViewShape.meshForCollision.GetTriangles(i).Length;
		}

		int[] newTris = new int[intSize];
		int copiedIndex = 0;
		if (csgMasterViewShape.meshForCollision.subMeshCount > 1) {
			for (int i = 0; i < csgMasterViewShape.meshForCollision.subMeshCount; i++) {
				int itemCount = csgMasterViewShape.meshForCollision.GetTriangles(i).Length;
				Array.Copy(csgMasterViewShape.meshForCollision.GetTriangles(i), 0, newTris, copiedIndex, itemCount);
				copiedIndex += itemCount;
			}

		} else {
			Array.Copy(csgMasterViewShape.meshForCollision.triangles, newTris, csgMasterViewShape.meshForCollision.triangles.Length);
		}

		mesh.triangles = newTris;
		// Registered before saving, so the following AddShape can find it by UID.
		MeshManager.Instance.AddMeshData(mesh);

		mesh.Save(true, true, true, false); //isTrueSave

		return mesh;
	}

	/// <summary>
	/// Rebuilds dataShapes from the data models of all registered shapes, in dictionary order.
	/// Hidden merged constituents are included, and shapes made with a scale override are not.
	/// </summary>
	public void SetDataShapes() {
	    List<DataModelShape> dataShapes = new List<DataModelShape>();
		foreach (KeyValuePair<int, GameObject> entry in shapesDict) {
			GameObject shapeObject = entry.Value;
			dataShapes.Add(shapeObject.GetComponent<ViewShape>().dataModelShape);
		}
		// Clear empties the old list object itself, so a design whose shapeList is that same list
		// is emptied too before the new list replaces it here.
		this.dataShapes.Clear();
		this.dataShapes = dataShapes;
	}

    /// <summary>
    /// dataShapes and the design's shapeList become the same list, so a change through either shows
    /// in both until one is replaced. A null design leaves dataShapes unchanged.
    /// </summary>
    public void SetDesign(DesignInfo newDesign) {
        Debug.Log("SET DESIGN: " + (newDesign == null ? "NULL" : newDesign.globalUID) + " WAS " + (editCanvasSaveInfo == null ? "NULL" : editCanvasSaveInfo.globalUID));
        editCanvasSaveInfo = newDesign;
        if (newDesign != null) {
            dataShapes = newDesign.shapeList;
        }
    }

    /// <summary>
    /// Order matters: dataShapes is rebuilt from the canvas first, type-specific data is filled in,
    /// and then the list is stored in the design. Only the main canvas converts its undo history.
    /// </summary>
    public void PrepareCanvasToSave() {
        Debug.Log("REPLAY: PrepareCanvasToSave");
        SetDataShapes();
        if(designType == EnuDesignType.Avatar) {
            editCanvasSaveInfo.otherData = Controller.Instance.GetAvatarRecipe();
			Debug.LogError("Saving avatar/character with no actual data! (How do we abort this?)");
		}
        if (designType == EnuDesignType.Doodler) {
            editCanvasSaveInfo.doodleData = Singleton<DoodlerIO>.Instance.GetDoodlerDataModel();
            editCanvasSaveInfo.otherData = "";
        }
        if (designType == EnuDesignType.Voxel) {
            editCanvasSaveInfo.otherData = Singleton<World>.Instance.GetData();
        }
        editCanvasSaveInfo.shapeList = dataShapes;
        editCanvasSaveInfo.modificationDate = System.DateTime.Now;
		if( this == ShapeManager.Instance.shapeCanvas ) {
            Debug.Log("REPLAY: IsEditorCanvas. Convert " + undoStates.Count + " undo states");
            ConvertUndoSteps();
            Debug.Log("REPLAY: IsEditorCanvas. Converted " + editCanvasSaveInfo.undoList.Count + " undo states");

        }
	}

	/// <summary>
	/// Writes undoStates into the design's undoList, the reverse of the rebuild in FillCanvas. The
	/// list is cleared first so entries are not doubled. redoStates is not saved.
	/// </summary>
	public void ConvertUndoSteps() {
		editCanvasSaveInfo.shapeList = dataShapes;
        editCanvasSaveInfo.modificationDate = System.DateTime.Now;
        if (editCanvasSaveInfo.undoList == null) {
			editCanvasSaveInfo.undoList = new List<DataModelUndoHistory>();
		} else {
			editCanvasSaveInfo.undoList.Clear();
		}
		for (int i = 0; i < undoStates.Count; i++) {
			DesignEditorState state = undoStates[i];
			DataModelUndoHistory dataStateHistory = new DataModelUndoHistory();
			dataStateHistory.actionType = state.actionType;
			// Stored ticks become a DateTime, matching the Ticks that FillCanvas reads back.
			dataStateHistory.modificationDate = new DateTime(state.modificationTime);
			dataStateHistory.cameraPos = new SerializableVector3(state.cameraPos.x, state.cameraPos.y, state.cameraPos.z);
			dataStateHistory.cameraDir = new SerializableVector3(state.cameraDir.x, state.cameraDir.y, state.cameraDir.z);
			
			dataStateHistory.resizeMode = state.resizeMode;
			dataStateHistory.precisionType = state.precisionType;
			
			// Comment steps store their text in parentUID, which FillCanvas reads back as the
			// comment.
			if (state.actionType == UndoRedoType.commentEvaluate) {
				dataStateHistory.parentUID = state.text;
			} else {
				dataStateHistory.parentUID = state.parentUID;
			}

			dataStateHistory.serializedShapes = new List<DataModelUndoRedoState>();
			for (int j = 0; j < state.shapeStatesList.Count; j++) {
				UndoRedoState stateORS = state.shapeStatesList[j];
				DataModelUndoRedoState dataStateORS = new DataModelUndoRedoState();
				dataStateORS.shapeID = stateORS.shapeID;
				// The serialized buffer is shared by reference, not copied.
				dataStateORS.bufferDataModelShape = stateORS.bufferDataModelShape;

				dataStateHistory.serializedShapes.Add(dataStateORS);
			}

			for (int j = 0; j < state.relatedShapeIDList.Count; j++) {
				dataStateHistory.relatedShapeIDs.Add(state.relatedShapeIDList[j]);
			}
            dataStateHistory.username = state.username;
			editCanvasSaveInfo.undoList.Add(dataStateHistory);
		}
	}

    /// <summary>
    /// Undoes the newest step; returns null when there is nothing to undo.
    /// </summary>
    public DesignEditorState Undo(bool animate = false, bool enableCollision = true) {
		if (undoStates.Count == 0) {
			return null;
		}
        DesignEditorState undo = undoStates[undoStates.Count - 1];
        return Undo(undo, animate, enableCollision);        
    }

    /// <summary>
    /// Applies one undo entry. The inverse entry goes onto redoStates, built from the current
    /// shapes before the saved data replaces them. The entry is then removed by reference, and the
    /// new newest undo entry, or null, is returned. Any entry in the list can be passed.
    /// </summary>
    public DesignEditorState Undo(DesignEditorState undo, bool animate = false, bool enableCollision = true) {
        Vector3 cameraPos = undo.cameraPos;
        Vector3 cameraDir = undo.cameraDir;
        bool resizeMode = undo.resizeMode;
        PrecisionType precisionType = undo.precisionType;

        // Property changes such as move, scale, flip, colour or mesh changes. The redo entry is
        // built from the canvas and the affected IDs first, then each saved shape state is
        // applied, and shapes no longer present are skipped.
        if( undo.actionType == UndoRedoType.transformShape || undo.actionType == UndoRedoType.scaleShape || undo.actionType == UndoRedoType.flipShape || undo.actionType == UndoRedoType.rotateShapeKeepRig || undo.actionType == UndoRedoType.magnetSnapRotation || undo.actionType == UndoRedoType.shapeColourChange || undo.actionType == UndoRedoType.bendShape || undo.actionType == UndoRedoType.replaceShape || undo.actionType == UndoRedoType.ShapeChangeMatcap || undo.actionType == UndoRedoType.ShapeChanged || undo.actionType == UndoRedoType.SelectedMove ) {
			List<int> shapeIDs = new List<int>();
			foreach (UndoRedoState state in undo.shapeStatesList) {
				shapeIDs.Add(state.shapeID);
			}
			DesignEditorState redo = new DesignEditorState(this, shapeIDs, null, undo.actionType, cameraPos, cameraDir, resizeMode, precisionType, editCanvasSaveInfo.lastChange,undo.username);
			redoStates.Add(redo);

			foreach(UndoRedoState state in undo.shapeStatesList) {
				GameObject shapeObject = GetShapeById( state.shapeID );
				if (shapeObject != null) {
					// The scale at time 0 is read before the saved state is applied and is used as
					// the base for the animated scale ratio.
					Vector3 shapeScale = shapeObject.GetComponent<ViewShape>().dataModelShape.GetScale( 0f );
					ViewShape viewShape = state.ExtractInformation(animate);
					state.ExtractInformation(animate);

					if( animate ) {
                        if(DesignManager.Instance.designLoadReason == DesignManager.DesignLoadReason.matchReplay) {
                            viewShape.HighlightShape( ReplayManager.Instance.outlineOnlyMat, false, 0f, false, false );
                        }

                        if ( undo.actionType == UndoRedoType.transformShape ) {
                            viewShape.transform.DOMove( viewShape.dataModelShape.GetPosition(), ReplayManager.Instance.StepTime );
						} else if ( undo.actionType == UndoRedoType.rotateShapeKeepRig ) {
							viewShape.transform.DOMove(viewShape.dataModelShape.GetPosition(), ReplayManager.Instance.StepTime);
							Quaternion rotationAmount = viewShape.dataModelShape.GetSnapRotation();
							float spin = viewShape.dataModelShape.GetRotation();
							// The rotation is the snap rotation followed by the spin about the
							// negative z axis, the same as in Redo.
							Quaternion newRotqq = rotationAmount * Quaternion.AngleAxis(spin, -Vector3.forward);
							viewShape.transform.DORotateQuaternion( newRotqq, ReplayManager.Instance.StepTime);
                        } else if( undo.actionType == UndoRedoType.scaleShape) {
							viewShape.transform.DOMove(viewShape.dataModelShape.GetPosition(), ReplayManager.Instance.StepTime);
							// Tweens to the ratio of restored to previous scale: going from 2 back
							// to 1 on an axis tweens that axis of localScale to 0.5.
							Vector3 vec3Relief = new Vector3(viewShape.dataModelShape.GetScale().x / shapeScale.x, viewShape.dataModelShape.GetScale().y / shapeScale.y, viewShape.dataModelShape.GetScale().z / shapeScale.z);
							viewShape.transform.DOScale( vec3Relief, ReplayManager.Instance.StepTime);
                        } else if( undo.actionType == UndoRedoType.shapeColourChange) {
                            if(viewShape.highlight != null) {
                                viewShape.highlight.GetComponent<Renderer>().material.SetColor("_OutlineColor", DataModelShape.SerializableColorToColor32(viewShape.dataModelShape.modelBase.keyframes[0].colorPrimary));
                            }
                            // Colour changes set the outline colour from the first keyframe's
                            // primary colour when a highlight exists, then shake the shape.
                            viewShape.transform.DOShakeScale( ReplayManager.Instance.StepTime / 2f, 0.25f, 50, 90f, true );
                            viewShape.EvaluateNow();
                        } else {
							viewShape.EvaluateNow();
						}
					}
				}
			}
		}

        else if(undo.actionType == UndoRedoType.commentEvaluate) {
			// A comment step only records its text and camera for redo; nothing on the canvas
			// changes.
			DesignEditorState redo = new DesignEditorState(UndoRedoType.commentEvaluate, undo.text, undo.username, cameraPos, cameraDir);
			redoStates.Add (redo);
		}

		else if(undo.actionType == UndoRedoType.splitLabel) {
			DesignEditorState redo = new DesignEditorState( UndoRedoType.splitLabel, undo.username);
			redoStates.Add (redo);
		}
        
        else if (undo.actionType == UndoRedoType.mergeShapes) {
            // The first saved state is the merged result; the rest hold the constituents' group
            // data.
            List<int> shapeIDs = new List<int>();
            foreach (UndoRedoState state in undo.shapeStatesList) {
                shapeIDs.Add(state.shapeID);
            }
            DesignEditorState redo = new DesignEditorState(this, shapeIDs, null, undo.actionType, cameraPos, cameraDir, resizeMode, precisionType, editCanvasSaveInfo.lastChange, undo.username);
            redoStates.Add(redo);

            GameObject shapeToUndoGroupMergedBy = GetShapeById(undo.shapeStatesList[0].shapeID);
            if(shapeToUndoGroupMergedBy != null) {
                ViewShape viewShapeUndoGroupMergedBy = shapeToUndoGroupMergedBy.GetComponent<ViewShape>();
				// Each constituent gets its create and hide modifiers removed and its merged flag
				// cleared, and its renderer and collider are enabled again.
				foreach (int id in viewShapeUndoGroupMergedBy.dataModelShape.modelBase.createdByShapes) {
					GameObject shapeObject = GetShapeById(id);
                    if(shapeObject != null) {
                        ViewShape viewShapeCreatedByMerge = shapeObject.GetComponent<ViewShape>();
                        if (viewShapeCreatedByMerge.dataModelShape.modelBase.shapeID == id) {
                            if (!dataShapes.Contains(viewShapeCreatedByMerge.dataModelShape)) {
                                Debug.LogWarning("This viewshape's datamodel shape isn't in shapemanager. How did this happen?");
                            }
                            
                            viewShapeCreatedByMerge.dataModelShape.RemoveModifier(ModifierType.CreateSubtract);
                            viewShapeCreatedByMerge.dataModelShape.RemoveModifier(ModifierType.CreateAdd);
                            viewShapeCreatedByMerge.dataModelShape.RemoveModifier(ModifierType.hide);
                            viewShapeCreatedByMerge.dataModelShape.modelBase.wasMergedByBoolean = false;
							shapeObject.GetComponent<Renderer>().enabled = true;
							viewShapeCreatedByMerge.OnMeshChanged();
                            if (shapeObject.GetComponent<Collider>() != null) {
                                shapeObject.GetComponent<Collider>().enabled = true;
                            }
						}
					}
				}
                // The result is taken out of the dictionary and dataShapes before it is destroyed.
                shapesDict.Remove(viewShapeUndoGroupMergedBy.dataModelShape.modelBase.shapeID);
                for (int i = dataShapes.Count-1; i >= 0; i--) {
                    if (dataShapes[i].modelBase.shapeID == viewShapeUndoGroupMergedBy.dataModelShape.modelBase.shapeID) {
                        dataShapes.RemoveAt(i);
                    }
                }
                Destroy(shapeToUndoGroupMergedBy);
            }
            ReplayManager.Instance.appliedBoolean = false;
            // Removes the result's state from this entry itself, so UndoGroup sees only
            // constituents; the redo entry was already pushed above, so UndoGroup adds none.
            undo.shapeStatesList.RemoveAt(0);
            UndoGroup(undo, false);
        }

        else if ( undo.actionType == UndoRedoType.deleteGroup ) {
            // Group deletions only restore group UIDs and king flags, with a redo entry.
            UndoGroup(undo, true);
        }

		else if(undo.actionType == UndoRedoType.replaceShapeMeshVoxelEdit ) {
			// Mesh UIDs are taken from the saved states in order. The index advances for missing
			// shapes too, so it stays in line with the states.
			List<string> newMeshUIDs = new List<string>();
			int undoMeshIndex = 0;
			List<int> shapeIDs = new List<int>();
			
			foreach (UndoRedoState state in undo.shapeStatesList) {
				shapeIDs.Add(state.shapeID); 
				newMeshUIDs.Add(state.GetDataModelShape().modelBase.meshUID);
			}

			DesignEditorState redo = new DesignEditorState(this, shapeIDs, null, undo.actionType, cameraPos, cameraDir, resizeMode, precisionType, editCanvasSaveInfo.lastChange,undo.username);
			redoStates.Add(redo);

			foreach (UndoRedoState state in undo.shapeStatesList) {
				GameObject shapeObject = GetShapeById(state.shapeID);
				if (shapeObject != null) {
					// Meshes are matched to shapes by position in the list.
					DataModelMesh newMesh = MeshManager.Instance.GetMeshData( newMeshUIDs[undoMeshIndex] );

					ViewShape viewShape = shapeObject.GetComponent<ViewShape>();
					// The mesh is swapped before the saved state is applied.
					viewShape.dataModelShape.modelBase.meshUID = newMesh.uniqueID;
					viewShape.SetMeshInfo(newMesh);
					state.ExtractInformation(false);
				}
				undoMeshIndex++;
			}
		}

		else if ( undo.actionType == UndoRedoType.textChange ) {
			// Text changes rebuild each shape's text mesh from the saved font and text on the
			// shared Text3d object, then apply the saved state.
			List<int> shapeIDs = new List<int>();
			foreach (UndoRedoState state in undo.shapeStatesList) {
				shapeIDs.Add(state.shapeID);
			}
			DesignEditorState redo = new DesignEditorState(this, shapeIDs, null, undo.actionType, cameraPos, cameraDir, resizeMode, precisionType, editCanvasSaveInfo.lastChange,undo.username);
			redoStates.Add(redo);
			foreach (UndoRedoState state in undo.shapeStatesList) {
				GameObject shapeObject = GetShapeById(state.shapeID);
				if (shapeObject != null) {
                    DataModelShape dms = new DataModelShape ();
                    dms.DoDeserialize(state.bufferDataModelShape);
					state.ExtractInformation(false);
					string fontName = dms.modelBase.fontName;
					string text = dms.modelBase.text;
					TTFText textComponent = ShapeManager.Instance.shapeCanvas.Text3d.GetComponent<TTFText>();
					textComponent.FontId = fontName;
					textComponent.Text = text;
					textComponent.RebuildMesh();

					DataModelMesh textMesh = GetOrAddTextMesh(dms.modelBase.meshUID);
                    // A cached non-text mesh under the text's mesh ID is left alone, and the shape
                    // is skipped.
                    if (textMesh.isText == false) {
                        Debug.LogError("Mesh data id found for text object, but existing mesh isn't text - would be overwritten");
                        continue;
                    }
					Mesh txMesh = ShapeManager.Instance.shapeCanvas.Text3d.GetComponent<MeshFilter>().mesh;
					txMesh.name = "Text3d " + text;
					textMesh.isBaseDataLoaded = true;
					textMesh.vertices = (Vector3[]) txMesh.vertices.Clone();
					textMesh.uv = (Vector2[]) txMesh.uv.Clone();
					textMesh.triangles = (int[]) txMesh.triangles.Clone();
					textMesh.ExtractOutlineFromText(textComponent);
					textMesh.OnMeshChanged();
				}
			}
		}

		else if (undo.actionType == UndoRedoType.createShape || undo.actionType == UndoRedoType.importShape || undo.actionType == UndoRedoType.uiCopyShape) {
			// Undoing a create, import or copy removes those shapes.
			List<int> shapeIDs = new List<int>();
			List<int> relatedShapeIDList = new List<int>();
			foreach (int id in undo.relatedShapeIDList) {
				relatedShapeIDList.Add(id);
			}
			foreach (UndoRedoState state in undo.shapeStatesList) {
				shapeIDs.Add(state.shapeID);
			}
			DesignEditorState redo = new DesignEditorState(this, shapeIDs, relatedShapeIDList, undo.actionType, cameraPos, cameraDir, resizeMode, precisionType, editCanvasSaveInfo.lastChange,undo.username);
			redoStates.Add(redo);

			foreach (UndoRedoState state in undo.shapeStatesList) {
				GameObject shapeObject = GetShapeById(state.shapeID);
				if (shapeObject != null) {
		        	// Undoing an import on the main canvas also removes the imported mesh from the
		        	// drawn category, from the visible grid, from the server when online, and from
		        	// MeshManager.
		        	if ( undo.actionType == UndoRedoType.importShape && this == ShapeManager.Instance.shapeCanvas ) { //we want to delete an imported mesh when undoing
		                string Meshuid = state.GetDataModelShape().modelBase.meshUID;

		                if(HandleSocialEvents.Instance.meshInCategoriesIds.ContainsKey("_drawn")) {
							HandleSocialEvents.Instance.meshInCategoriesIds["_drawn"].Remove(Meshuid);
						}
						if (UserSettings.Instance.currentCategory == "_drawn") {
		                    ShapeExplorer.Instance.RemoveShapeFromGrid( ReferenceManagerStart.Instance.shape3DInShapePanelGrid.GetComponent<UIGrid>(), Meshuid);	
						}
		                
						if( SocialManager.Instance.m_bIsConnectedToInternet ) {
				            SocialManager.Instance.RemoveMeshFromDrawer( Meshuid, MeshType.imported, HandleSocialEvents.Instance.gameObject );
				        }
		                MeshManager.Instance.RemoveMesh(Meshuid);
		            }

					ViewShape viewShape = shapeObject.GetComponent<ViewShape>();
					if (viewShape.IsGear) {
						GearsManager.Instance.ShapeDeleted(viewShape);
					}
					// Every data model with this shape ID is removed, walking backwards so indices
					// stay valid.
					for (int i = dataShapes.Count-1; i >= 0; i--) {
						if (dataShapes[i].modelBase.shapeID == viewShape.dataModelShape.modelBase.shapeID) {
							dataShapes.RemoveAt(i);
						}
					}
					shapesDict.Remove(viewShape.dataModelShape.modelBase.shapeID);

					// The animated path highlights the shape with the outline material, flashes it
					// red four times in 0.8 seconds (eight 0.1-second tweens), then deletes it.
					if (animate) {
						
						Material mat = viewShape.HighlightShape( ReplayManager.Instance.outlineOnlyMat, false );
						Sequence s = DOTween.Sequence();
						for( int i = 0; i < 4; i++ ) {
	                        s.Append( mat.DOColor(Color.red, 0.1f ));
							s.Append( mat.DOColor(new Color(0f, 0f, 0f, 0f), 0.1f ));
						}
                    	s.OnComplete( viewShape.Delete );
						s.Play();
					} else {
						Destroy( shapeObject );
					}
				}
			}
		}

        else if (undo.actionType == UndoRedoType.deleteshape) {
			List<int> shapeIDs = new List<int>();
			// Stops a shape from being restored twice in the same step.
			List<int> createdShapeIDs = new List<int>();

			foreach (UndoRedoState state in undo.shapeStatesList) {
				shapeIDs.Add(state.shapeID);
			}
			foreach (UndoRedoState state in undo.shapeStatesList) {
				ViewShape viewShape = UnDoDeletedObjects(state, enableCollision, createdShapeIDs);
                if ( viewShape != null ) {
                    if( animate ) {
                        if( DesignManager.Instance.designLoadReason == DesignManager.DesignLoadReason.matchReplay ) {
                            viewShape.HighlightShape( ReplayManager.Instance.outlineOnlyMat, false, 0f, false, false );
                        }

                        viewShape.transform.DOShakeScale( ReplayManager.Instance.StepTime / 2f, 0.25f, 50, 90f, true );
                    }
                }
			}
			// The redo entry is built after the shapes are restored, so it records them as they
			// are now.
			DesignEditorState redo = new DesignEditorState(this, shapeIDs, null, undo.actionType, cameraPos, cameraDir, resizeMode, precisionType, editCanvasSaveInfo.lastChange,undo.username);
			redoStates.Add(redo);
			// A stored parent UID is written back into the design.
			if (undo.parentUID != "")
				editCanvasSaveInfo.parentUID = undo.parentUID;
		}

		else if ( undo.actionType == UndoRedoType.selectPart ) {
			// Reselects the part stored in removedPartUid and records the same slot and UIDs for
			// redo.
			HeroEditor.Instance.SelectPart ( undo.meshType, undo.removedPartUid, null, true, ReferenceManagerSplash.Instance.editorHero, true, false, true, "", false );
			DesignEditorState redo = new DesignEditorState( undo.meshType, undo.removedPartUid, undo.addedPartUid, editCanvasSaveInfo.lastChange,undo.username );
			redoStates.Add (redo);
		}

		else if ( undo.actionType == UndoRedoType.heroPartColorOrTextureSetting ) {
			// Current colour targets and hue settings are copied first, so they can go into the
			// redo entry before the saved ones are applied. The saved arrays must be at least as
			// long as the part's.
			HeroPart heroPart = HeroEditor.Instance.GetPartInSlot(undo.meshType);
			Color[] currentColorTarget = new Color[heroPart.crep.Length];
			Adjust_HueSaturateLightness[] currentHueSetting = new Adjust_HueSaturateLightness[heroPart.hue.Length];
			for (int i = 0; i < heroPart.crep.Length; i++) {
				currentColorTarget[i] = heroPart.crep[i].targetColor;
			}
			for (int i = 0; i < heroPart.hue.Length; i++) {
				currentHueSetting[i] = new Adjust_HueSaturateLightness (heroPart.hue[i]);
			}
			for ( int i = 0; i < heroPart.crep.Length; i++ ) {
				heroPart.crep[i].targetColor = undo.crepTargets[i];
			}
			for ( int i = 0; i < heroPart.hue.Length; i++ ) {
				heroPart.hue[i] = undo.hueTargets[i];
			}
			heroPart.UpdateColours (true);
			DesignEditorState redo = new DesignEditorState( undo.meshType, currentColorTarget, currentHueSetting, editCanvasSaveInfo.lastChange, undo.username);
			redoStates.Add (redo);
		}
		else if ( undo.actionType == UndoRedoType.heroSkinColor ) {
			// The current skin colour goes into the redo entry before the saved colour is applied.
			DesignEditorState redo = new DesignEditorState( undo.meshType, HeroEditor.Instance.selectedSkinColour, cameraPos, cameraDir, editCanvasSaveInfo.lastChange,undo.username );
			redoStates.Add (redo);		
			HeroEditor.Instance.SetSkinColour( undo.singleColour, true, true, true );
			HeroEditor.Instance.UpdateSelectedSkinButton (undo.singleColour);
		}
		else if ( undo.actionType == UndoRedoType.heroHairColorActionType ) {
			// The same as skin colour, for hair.
			DesignEditorState redo = new DesignEditorState( undo.meshType, HeroEditor.Instance.selectedHairColour, cameraPos, cameraDir, editCanvasSaveInfo.lastChange,undo.username );
			redoStates.Add (redo);
			HeroEditor.Instance.SetHairColour( undo.singleColour );
		}
		else if ( undo.actionType == UndoRedoType.multipleHeroOperations ) {
			// A snapshot of the current hero data, with its own parts list, goes into the redo
			// entry before the saved hero is loaded.
			DesignEditorState redo = new DesignEditorState (
				new DataModelHero () {
					animationFrame = editCanvasSaveInfo.heroData.animationFrame,
					animationName = editCanvasSaveInfo.heroData.animationName,
					hairColor = editCanvasSaveInfo.heroData.hairColor,
					parts = editCanvasSaveInfo.heroData.parts != null ? new List<DataHeroPartSetup>(editCanvasSaveInfo.heroData.parts) : new List<DataHeroPartSetup>(),
					skinColor = editCanvasSaveInfo.heroData.skinColor
			}, editCanvasSaveInfo.lastChange, undo.username);
			redoStates.Add (redo);
			HeroEditor.Instance.LoadHeroFromData( undo.dataModelHero, false, true, false, true );
		}
        else if( undo.actionType == UndoRedoType.itemDelete ) {
            // Item steps move the stored item in or out of the game data and push the opposite
            // item step, then refresh an active game.
            editCanvasSaveInfo.gameData.items.Remove (undo.itemData);
            redoStates.Add(new DesignEditorState(undo.itemData, UndoRedoType.itemAdd, 0L, undo.username));
            if (GameMaker.Instance.activeGame != null) {
                GameMaker.Instance.activeGame.UpdateItems();
            }
        }

        else if (undo.actionType == UndoRedoType.itemAdd) {
            editCanvasSaveInfo.gameData.items.Add(undo.itemData);
            redoStates.Add(new DesignEditorState(undo.itemData, UndoRedoType.itemDelete, 0L, undo.username));
            if (GameMaker.Instance.activeGame != null) {
                GameMaker.Instance.activeGame.UpdateItems();
            }
        }
		// The design's last-change time goes back to the time of the undone step.
		editCanvasSaveInfo.lastChange = undo.modificationTime;
		undoStates.Remove (undo);
		// In a match replay on the main canvas, undoing the last matched step steps the replay
		// back until two non-comment steps have been removed, removing a shape link for each, then
		// forward one step. For example back over a comment, a move, a comment and a create counts
		// two. Otherwise a current create or boolean step loses its shape link.
		if (DesignManager.Instance.designLoadReason == DesignManager.DesignLoadReason.matchReplay && this == ShapeManager.Instance.shapeCanvas) {
			if (undo == ReplayManager.Instance.GetUndoStepForLastMatch()) {
				int stepsToRemove = 2;
				while (stepsToRemove > 0) {
					if (ReplayManager.Instance.PrevStep(false, true, false) != UndoRedoType.commentEvaluate) {
						stepsToRemove--;
						ReplayManager.Instance.RemoveOldShapeLink();
					}
				}
				ReplayManager.Instance.NextStep( true );
				ReplayManager.Instance.RemoveUndoStepForLastMatch();
			} else if( ReplayManager.Instance.CurrentReplayerState.actionType == UndoRedoType.createShape || ReplayManager.Instance.CurrentReplayerState.actionType == UndoRedoType.Boolean ) {
				ReplayManager.Instance.RemoveOldShapeLink();
			}
		}
		if (undoStates.Count > 0) {
			return undoStates[undoStates.Count - 1];
		} else {
			return null;
		}
    }

    /// <summary>
    /// Restores group UIDs and king flags from the saved states onto the live shapes, and on the
    /// main canvas selects the first live one. The merge undo passes addRedo as false because it
    /// pushed its own entry.
    /// </summary>
    private void UndoGroup(DesignEditorState undo, bool addRedo = true) {
        List<int> shapeIDs = new List<int>();
        foreach (UndoRedoState state in undo.shapeStatesList) {
            shapeIDs.Add(state.shapeID);
        }

        if (addRedo) {
            Vector3 cameraPos = undo.cameraPos;
            Vector3 cameraDir = undo.cameraDir;
            DesignEditorState redo = new DesignEditorState(this, shapeIDs, null, undo.actionType, cameraPos, cameraDir, undo.resizeMode, undo.precisionType, editCanvasSaveInfo.lastChange, undo.username);
            redoStates.Add(redo);
        }

        //We use temp variables here so we don't accidentally use values that 
        //the foreach loop will insert into the undo state if its been used prior to this
        string[] groupUIDs = new string[undo.shapeStatesList.Count];
        bool[] isGroupKings = new bool[undo.shapeStatesList.Count];

        // Values are read in list order, and the arrays are indexed the same way in the loop
        // below.
        int index = 0;
        foreach (UndoRedoState state in undo.shapeStatesList) {
            DataModelShapeBase dmb = state.GetDataModelShape().modelBase;
            groupUIDs[index] = dmb.groupUID;
            isGroupKings[index] = dmb.isGroupKing;
            index++;
        }

        ViewShape groupSelectViewShape = null;
        index = 0;
        foreach (UndoRedoState state in undo.shapeStatesList) {
            ViewShape viewShape = state.GetViewShape();
            if (viewShape != null) {
                if (groupSelectViewShape == null) {
                    groupSelectViewShape = viewShape;
                }
                viewShape.dataModelShape.modelBase.groupUID = groupUIDs[index];
                viewShape.dataModelShape.modelBase.isGroupKing = isGroupKings[index];
            }
            index++;
        }

        //select the grouped shapes
        if (this == ShapeManager.Instance.shapeCanvas && groupSelectViewShape != null) {
            ShapeManager.Instance.DeselectAllShapes();
            ShapeManager.Instance.SelectOrDeselectShape(groupSelectViewShape.gameObject, false, false);
        }
    }

    /// <summary>
    /// Plays a sound for a replayed step, only in show replays and only for the listed action
    /// types.
    /// </summary>
    private void PlayContextualSound(UndoRedoType actionType) {  
		if( DesignManager.Instance.designLoadReason != DesignManager.DesignLoadReason.showReplay )
			return;
		string sound = string.Empty;
		if( actionType == UndoRedoType.uiCopyShape )
			sound = "CopyShape";
		else if( actionType == UndoRedoType.flipShape )
			sound = "FlipShape";
		else if( actionType == UndoRedoType.magnetSnapRotation )
			sound = "MagnetSnap";
		else if( actionType == UndoRedoType.shapeColourChange )
			sound = "SetColour";
		else if( actionType == UndoRedoType.createShape || actionType == UndoRedoType.importShape )
			sound = "AddShape";
		else if( actionType == UndoRedoType.textChange )
			sound = "Input";
		else if( actionType == UndoRedoType.deleteshape )
			sound = "DeleteShape";
		else if( actionType == UndoRedoType.transformShape )
			sound = "ReplayMove";
		else if( actionType == UndoRedoType.rotateShapeKeepRig )
			sound = "ReplayRotate";
		else if( actionType == UndoRedoType.scaleShape)
			sound = "ReplayScale";
		if( sound != string.Empty ) {
			// Pitch rises as the step-time multiplier falls: 2.1 gives pitch 1, 0.009 gives 2, and
			// 1.05 gives about 1.5, since InverseLerp gives about 0.498 there.
			float versusSpeed = 1f - Mathf.InverseLerp(0.009f, 2.1f, ReplayManager.Instance.StepTimeMultiplier);
			float adjustedPitch = 1.0f + versusSpeed;
			DarkTonic.MasterAudio.MasterAudio.PlaySoundAndForget(sound, pitch: adjustedPitch);
		}
	}
	
	/// <summary>
	/// Sequence being built by the current Redo, paused until PlayStepSequence starts it.
	/// </summary>
	private Sequence _stepSequence;
	/// <summary>
	/// The sequence last started, kept so StopPlayingStepSequence can kill it.
	/// </summary>
	private Sequence _playedStepSequence;

	/// <summary>
	/// Redoes the newest redo entry and returns it, or null when there is none. Its inverse goes
	/// onto undoStates. In animated replays, tweens for each shape are joined into a new
	/// _stepSequence, which is paused and waits for PlayStepSequence. A Redo call before that
	/// replaces an unplayed sequence.
	/// </summary>
	public DesignEditorState Redo( bool animate = false, bool enableCollision = true ) {
        if (redoStates.Count == 0)
        {
            return null;
        }
        DesignEditorState redo = redoStates[redoStates.Count - 1];
        Vector3 cameraPos = redo.cameraPos;
        Vector3 cameraDir = redo.cameraDir;
        bool resizeMode = redo.resizeMode;
        PrecisionType precisionType = redo.precisionType;
		bool waitForCommentToPlay = false;
		_stepSequence = DOTween.Sequence();
		if( animate ) {
			// In match replays or admin mode the camera moves to the step's view, except for label
			// and comment steps.
			if( DesignManager.Instance.designLoadReason == DesignManager.DesignLoadReason.matchReplay || ReplayManager.Instance.adminMode ) {
				if( redo.actionType != UndoRedoType.splitLabel && redo.actionType != UndoRedoType.commentEvaluate ) {
					ReplayManager.Instance.MoveCamera( redo.cameraPos, redo.cameraDir, null );
				}
				else if( redo.actionType == UndoRedoType.commentEvaluate ) {

					Vector3 cameraPosition = ReferenceManagerSplash.Instance.editorShapesCamera.transform.position;

					// A comment moves the camera only when a camera position was stored (not zero)
					// and it differs from the current one. It then shows the commenter, and the
					// comment is displayed when the camera move ends, so it is not shown again
					// below.
					if( cameraPos != Vector3.zero && !HelperExtension.AreRoughlyEqual(cameraPos, cameraPosition) ) {
						ReplayManager.Instance.ReplayerUIManager.GetLearnUI().descriptionPanel.SetActive(false);
						ReplayManager.Instance.ReplayerUIManager.GetLearnUI().timerDisplay.SetTimerPaused(true, true);
						ReplayManager.Instance.ReplayerUIManager.GetLearnUI().commenterObject.SetActive(true);
						ReplayManager.Instance.ReplayerUIManager.GetLearnUI().commenterObject.transform.DOKill();
						HeroEditor.Instance.commenterLight.enabled = true;
						ReplayManager.Instance.ReplayerUIManager.GetLearnUI().commenterObject.transform.DOMove( HeroEditor.Instance.avatarIncomingCommentTransform.position, 0.66f ).SetEase(Ease.OutQuad);
						ReplayManager.Instance.ReplayerUIManager.GetLearnUI().commenterObject.GetComponent<MECharacter>().PlayAnimation("victory");
						ReplayManager.Instance.MoveCamera( cameraPos, cameraDir, ReplayManager.Instance.ShowCurrentComment );

						ShapeManager.Instance.DeselectAllShapes();
						ShapeManager.Instance.ShowOrHidePanelShields( true );
						waitForCommentToPlay = true;
					}
				}
			}
		}
        
		if (redo.actionType == UndoRedoType.transformShape || redo.actionType == UndoRedoType.scaleShape || redo.actionType == UndoRedoType.flipShape || redo.actionType == UndoRedoType.rotateShapeKeepRig || redo.actionType == UndoRedoType.magnetSnapRotation || redo.actionType == UndoRedoType.shapeColourChange || redo.actionType == UndoRedoType.bendShape || redo.actionType == UndoRedoType.replaceShape || redo.actionType == UndoRedoType.ShapeChangeMatcap || redo.actionType == UndoRedoType.ShapeChanged || redo.actionType == UndoRedoType.SelectedMove) {
            List<int> shapeIDs = new List<int>();
            foreach (UndoRedoState state in redo.shapeStatesList)
            {
                shapeIDs.Add(state.shapeID);
            }
            // As in Undo, the inverse entry is built from the current shapes before the saved
            // states are applied.
            DesignEditorState undo = new DesignEditorState(this, shapeIDs, null, redo.actionType, cameraPos, cameraDir, resizeMode, precisionType, editCanvasSaveInfo.lastChange, redo.username);
            undoStates.Add(undo);
			if( animate ) {
			    PlayContextualSound( redo.actionType );
			}
			foreach (UndoRedoState state in redo.shapeStatesList) {
	            GameObject shapeObject = GetShapeById( state.shapeID );
				// A missing shape is skipped, as on the undo path.
				if( shapeObject == null ) {
					continue;
				}
				// The scale at time 0 before applying is the base for the scale and flip ratios
				// below.
				Vector3 shapeScale = shapeObject.GetComponent<ViewShape>().dataModelShape.GetScale( 0f );
				ViewShape viewShape = state.ExtractInformation(animate);
				if( animate ) {
					if( DesignManager.Instance.designLoadReason == DesignManager.DesignLoadReason.matchReplay ) {
						viewShape.HighlightShape( ReplayManager.Instance.outlineOnlyMat, false, 0f, false, false );
					} else if( DesignManager.Instance.designLoadReason == DesignManager.DesignLoadReason.showReplay ) {
						viewShape.HighlightShape( ReplayManager.Instance.outlineOnlyMat, true, ReplayManager.Instance.StepTime, false, false );
					}	
				}

				if( viewShape == null ) {
					continue;
				}

				// Each flipped axis gets -1: a shape flipped only on x gives (-1, 1, 1).
				Vector3 normalise = new Vector3( viewShape.dataModelShape.modelBase.isFlipped ? -1 : 1, viewShape.dataModelShape.modelBase.isFlippedY ? -1 : 1, viewShape.dataModelShape.modelBase.isFlippedZ ? -1 : 1 );
				if( animate ) {
					if( viewShape != null && shapeObject != null ) {
						if( DesignManager.Instance.designLoadReason == DesignManager.DesignLoadReason.matchReplay ) {
							viewShape.HighlightShape( ReplayManager.Instance.outlineOnlyMat, false, 0f, false, false );
						} else if( DesignManager.Instance.designLoadReason == DesignManager.DesignLoadReason.showReplay ) {
							viewShape.HighlightShape( ReplayManager.Instance.outlineOnlyMat, true, ReplayManager.Instance.StepTime, false, false );
						}

						if( redo.actionType == UndoRedoType.transformShape ) {
							Sequence tweenSequence = DOTween.Sequence();
							tweenSequence.Append(viewShape.transform.DOMove(viewShape.dataModelShape.GetPosition(), ReplayManager.Instance.StepTime));
							_stepSequence.Join(tweenSequence);
						} else if( redo.actionType == UndoRedoType.rotateShapeKeepRig ) {
							Sequence tweenSequence = DOTween.Sequence();
							tweenSequence.Append( viewShape.transform.DOMove(viewShape.dataModelShape.GetPosition(), ReplayManager.Instance.StepTime) );
							Quaternion rotationAmount = viewShape.dataModelShape.GetSnapRotation();
							float spin = viewShape.dataModelShape.GetRotation();
							Quaternion newRotqq = rotationAmount * Quaternion.AngleAxis(spin, -Vector3.forward);
							tweenSequence.Join( viewShape.transform.DORotateQuaternion( newRotqq, ReplayManager.Instance.StepTime));
							_stepSequence.Join(tweenSequence);
						} else if( redo.actionType == UndoRedoType.scaleShape ) {
							Sequence tweenSequence = DOTween.Sequence();
							tweenSequence.Append( viewShape.transform.DOMove(viewShape.dataModelShape.GetPosition(), ReplayManager.Instance.StepTime) );
							// The tween target is new scale over previous scale per axis: going
							// from 1 to 3 on x gives 3. The shape is re-evaluated when the tween
							// ends.
							Vector3 vec3Relief = new Vector3(viewShape.dataModelShape.GetScale().x / shapeScale.x, viewShape.dataModelShape.GetScale().y / shapeScale.y, viewShape.dataModelShape.GetScale().z / shapeScale.z);
							tweenSequence.Join( viewShape.transform.DOScale( vec3Relief, ReplayManager.Instance.StepTime ) );
							tweenSequence.OnComplete(viewShape.EvaluateNow);
							_stepSequence.Join(tweenSequence);
						} else if( redo.actionType == UndoRedoType.shapeColourChange ) {
							Sequence tweenSequence = DOTween.Sequence();
							ViewShape vs = viewShape;
							// In a match replay on the replayer's canvas, the highlight moves from
							// this shape to the user's linked shape.
							if(viewShape.highlight != null && DesignManager.Instance.designLoadReason == DesignManager.DesignLoadReason.matchReplay && ReplayManager.Instance.ReplayerShapeCanvas == this) {
								viewShape.RemoveHighlightOnly();
								ViewShape shapeLink = ReplayManager.Instance.GetUsersShapeLink(vs.dataModelShape.modelBase.shapeID);
								if(shapeLink != null) {
									shapeLink.HighlightShape(ReplayManager.Instance.outlineOnlyMat, true, 0f, false, true);
								} else {
									Debug.LogError("shape link not valid for id " + vs.dataModelShape.modelBase.shapeID);
								}

							}

							tweenSequence.AppendCallback(vs.EvaluateNow);
							_stepSequence.Join(tweenSequence);
						} else if( redo.actionType == UndoRedoType.flipShape ) {
							Sequence tweenSequence = DOTween.Sequence();
							// The flip target is the scale ratio times the flip sign: an unchanged
							// scale flipped on x gives (-1, 1, 1).
							Vector3 vec3Relief = new Vector3(viewShape.dataModelShape.GetScale().x / shapeScale.x * normalise.x, viewShape.dataModelShape.GetScale().y / shapeScale.y * normalise.y, viewShape.dataModelShape.GetScale().z / shapeScale.z * normalise.z);
							tweenSequence.Append(viewShape.transform.DOScale( vec3Relief, ReplayManager.Instance.StepTime ));
							tweenSequence.Join(viewShape.transform.DOMove(viewShape.dataModelShape.GetPosition(), ReplayManager.Instance.StepTime));
							Quaternion rotationAmount = viewShape.dataModelShape.GetSnapRotation();
							float spin = viewShape.dataModelShape.GetRotation();
							Quaternion newRotqq = rotationAmount * Quaternion.AngleAxis(spin, -Vector3.forward);
							tweenSequence.Join( viewShape.transform.DORotateQuaternion( newRotqq, ReplayManager.Instance.StepTime));
							_stepSequence.Join(tweenSequence);
						} else {
							viewShape.EvaluateNow();
						}

					}
				}
			}
		} else if( redo.actionType == UndoRedoType.commentEvaluate ) {
			// Shows the comment right away only when animating and no camera move will show it
			// later.
			DesignEditorState undo = new DesignEditorState( UndoRedoType.commentEvaluate, redo.text, redo.username, cameraPos, cameraDir);
			undoStates.Add(undo);
			if( !waitForCommentToPlay && animate ) {
				ReplayManager.Instance.ShowComment( redo.text );
			}
		} else if(redo.actionType == UndoRedoType.splitLabel) {
			// Shows the split label and records a matching undo entry.
			ReplayManager.Instance.ShowSplitLabel(true );
			DesignEditorState undo = new DesignEditorState(UndoRedoType.splitLabel, redo.username);
			undoStates.Add(undo);
		}
		
        else if (redo.actionType == UndoRedoType.mergeShapes ) {
            ViewShape generatedViewShape = UnDoDeletedObjects(redo.shapeStatesList[0], enableCollision); //for merge shapes, this datamodelshape has the createdbyShapes value set, so AddShape generates it with boolean operations
			// When animating, the result fades in when the step sequence starts; otherwise any
			// reveal is cancelled.
			if( animate && generatedViewShape != null ) {
				// The result is hidden here and faded in when the step sequence starts.
				generatedViewShape.GetComponent<Renderer>().enabled = false;
				//Fade in
				_stepSequence.OnStart(() => generatedViewShape.RevealIn(ReplayManager.Instance.StepTime ));

			} else if( generatedViewShape != null ) {
				generatedViewShape.CancelReveal();
			}
	        if (generatedViewShape != null) {
                // The undo entry lists the result's ID first, then the constituents, the order the
                // merge undo expects.
                List<int> generatedShapeIDs = new List<int>();
                generatedShapeIDs.Add(generatedViewShape.dataModelShape.modelBase.shapeID);
                for (int i = 1; i < redo.shapeStatesList.Count; i++) {
                    generatedShapeIDs.Add(redo.shapeStatesList[i].shapeID);
                }
                string newGroupUID = SocialManager.Instance.GenerateGUID();
	            // Each constituent is hidden without a collider, takes the modifiers stored for it
	            // in the redo entry and is marked as merged. Grouped constituents share one new
	            // group UID. In animated replays they get a wireframe when the sequence starts.
	            foreach (int id in generatedViewShape.dataModelShape.modelBase.createdByShapes) {
		            GameObject shapeObject = GetShapeById(id);
	                if (shapeObject != null) {
						ViewShape viewShape = shapeObject.GetComponent<ViewShape>();
                        if (viewShape.dataModelShape.modelBase.shapeID == id) {
							viewShape.CancelReveal();
							viewShape.RemoveHighlight();
							shapeObject.GetComponent<Renderer>().enabled = false;
							if( shapeObject.GetComponent<Collider>() != null ) {
								shapeObject.GetComponent<Collider>().enabled = false;
							}
							for( int i = 1; i < redo.shapeStatesList.Count; i++ ) {
								DataModelShape partOfRedoDataModelShape = redo.shapeStatesList[i].GetDataModelShape();
								if( partOfRedoDataModelShape.modelBase.shapeID == id ) {
									viewShape.dataModelShape.modelBase.modifiers = partOfRedoDataModelShape.modelBase.modifiers;									
									break;
								}
							}
							viewShape.dataModelShape.modelBase.wasMergedByBoolean = true;

                            if (viewShape.dataModelShape.modelBase.groupUID != string.Empty ) {
                                viewShape.dataModelShape.modelBase.groupUID = newGroupUID; 
                            }

                            if( animate ) {
								Sequence tweenSequence = DOTween.Sequence();
								ViewShape view = viewShape;
								tweenSequence.OnStart(() => view.AddWireframeObject (view.transform, view.meshForDisplay, ShapeManager.Instance.wireframeMaterialMaker3DObject, ReplayManager.Instance.StepTime));
								_stepSequence.Join(tweenSequence);
							}
						}
	                }
	            }
                
				DesignEditorState undo = new DesignEditorState( this, generatedShapeIDs, null, redo.actionType, cameraPos, cameraDir, resizeMode, precisionType, editCanvasSaveInfo.lastChange,redo.username );
	            undoStates.Add(undo);
	        }
			
			// The result's state is removed from this entry itself, and RedoGroup then applies the
			// saved group UID and king flag to the remaining constituents without pushing a second
			// undo entry.
			redo.shapeStatesList.RemoveAt (0);
			RedoGroup( redo, false );
		} else if( redo.actionType == UndoRedoType.replaceShapeMeshVoxelEdit ) {
			// As in Undo, meshes are matched to the saved states by position in the list.
			List<string> newMeshUIDs = new List<string> ();
			int undoMeshIndex = 0;
            List<int> shapeIDs = new List<int>();
            foreach (UndoRedoState state in redo.shapeStatesList)
            {
                shapeIDs.Add(state.shapeID);
				newMeshUIDs.Add( state.GetDataModelShape().modelBase.meshUID );
			}            
            DesignEditorState undo = new DesignEditorState( this, shapeIDs, null, redo.actionType, cameraPos, cameraDir, resizeMode, precisionType, editCanvasSaveInfo.lastChange,redo.username );
            undoStates.Add(undo);

            foreach (UndoRedoState state in redo.shapeStatesList) {

				GameObject shapeObject = GetShapeById( state.shapeID );
				if (shapeObject != null) {
					DataModelMesh newMesh = MeshManager.Instance.GetMeshData( newMeshUIDs[undoMeshIndex] );
					ViewShape viewShape = shapeObject.GetComponent<ViewShape>();
					viewShape.dataModelShape.modelBase.meshUID = newMesh.uniqueID;
					viewShape.SetMeshInfo(newMesh);
					state.ExtractInformation(false);
				}
				undoMeshIndex++;
			}
		}

		else if( redo.actionType == UndoRedoType.textChange ) {
			// Like the undo path, but the outline is taken with ExtractOutlinePoints and the shape
			// is highlighted for replays.
			List<int> shapeIDs = new List<int>();
			foreach (UndoRedoState state in redo.shapeStatesList)
			{
				shapeIDs.Add(state.shapeID);
			}
			DesignEditorState undo = new DesignEditorState(this, shapeIDs, null, redo.actionType, cameraPos, cameraDir, resizeMode, precisionType, editCanvasSaveInfo.lastChange, redo.username);
			undoStates.Add(undo);

			if( animate ) {
			    PlayContextualSound( redo.actionType );
			}
			foreach (UndoRedoState state in redo.shapeStatesList) {
	            GameObject shapeObject = GetShapeById( state.shapeID );
				if (shapeObject != null) {
                    DataModelShape dms = new DataModelShape ();
                    dms.DoDeserialize(state.bufferDataModelShape);
					state.ExtractInformation(false);
					string fontName = dms.modelBase.fontName;
					string text = dms.modelBase.text;
					TTFText textComponent = ShapeManager.Instance.shapeCanvas.Text3d.GetComponent<TTFText>();
					textComponent.FontId = fontName;
					textComponent.Text = text;
					textComponent.RebuildMesh();
					// As on the undo path, a text mesh that is not cached is created.
					DataModelMesh textMesh = GetOrAddTextMesh(dms.modelBase.meshUID);
					Mesh txMesh = ShapeManager.Instance.shapeCanvas.Text3d.GetComponent<MeshFilter>().mesh;
					txMesh.name = "Text3d " + text;
					textMesh.isBaseDataLoaded = true;
					textMesh.vertices = (Vector3[]) txMesh.vertices.Clone();
					textMesh.uv = (Vector2[]) txMesh.uv.Clone();
					textMesh.triangles = (int[]) txMesh.triangles.Clone();
					textMesh.ExtractOutlinePoints();
					textMesh.OnMeshChanged();
					
					ViewShape viewShape = shapeObject.GetComponent<ViewShape>();
					if( DesignManager.Instance.designLoadReason == DesignManager.DesignLoadReason.matchReplay ) {
						viewShape.HighlightShape( ReplayManager.Instance.outlineOnlyMat, false, 0f, false, false );
					} else if( DesignManager.Instance.designLoadReason == DesignManager.DesignLoadReason.showReplay ) {
						viewShape.HighlightShape( ReplayManager.Instance.outlineOnlyMat, true, ReplayManager.Instance.StepTime, false, false );
					}
				}
			}
		}

		else if (redo.actionType == UndoRedoType.createShape || redo.actionType == UndoRedoType.importShape || redo.actionType == UndoRedoType.uiCopyShape) {
			List<int> shapeIDs = new List<int>();
            List<int> relatedShapeIDList = new List<int>();
            foreach( int id in redo.relatedShapeIDList ) {
                relatedShapeIDList.Add(id);
            }
			foreach (UndoRedoState state in redo.shapeStatesList)
			{
				shapeIDs.Add(state.shapeID);
			}
			if( animate ) {
			    PlayContextualSound( redo.actionType );
			}
			// Stops a shape from being restored twice in the same step.
			List<int> createdShapeIDs = new List<int>();
            int shapeindex = 0;
			foreach (UndoRedoState state in redo.shapeStatesList) {
                ViewShape viewShape = UnDoDeletedObjects(state, enableCollision, createdShapeIDs);
				if( animate && viewShape != null ) {
					if( redo.actionType == UndoRedoType.uiCopyShape ) {
						// For copies, relatedShapeIDList gives the source shape at the same index
						// as each state, looked up on the replay display's canvas. It needs an
						// entry for each state.
						GameObject importOriginalViewShape = ReplayManager.Instance.display.canv.GetShapeById( redo.relatedShapeIDList[shapeindex] );
						if( importOriginalViewShape != null ) {
							Sequence tweenSequence = DOTween.Sequence();
							ViewShape viewShapeClosure = null;
							// In show replays the copy is highlighted as the sequence starts, then
							// the source, and the copy snaps to its position. In match replays the
							// copy is hidden first and snaps after a 0.33-second pause.
							if( DesignManager.Instance.designLoadReason == DesignManager.DesignLoadReason.showReplay ) {
								viewShapeClosure = viewShape;
								tweenSequence.OnStart(() => viewShapeClosure.HighlightShape( ReplayManager.Instance.outlineOnlyMat, true, ReplayManager.Instance.StepTime, false, false ) );
								ViewShape sourceViewShape = importOriginalViewShape.GetComponent<ViewShape>();
								tweenSequence.AppendCallback ( () => sourceViewShape.HighlightShape( ReplayManager.Instance.outlineOnlyMat, false, ReplayManager.Instance.StepTime, false, false ) );
								tweenSequence.Append ( viewShape.transform.DOMove(viewShape.dataModelShape.GetPosition(), 0f, false) );
							} else if( DesignManager.Instance.designLoadReason == DesignManager.DesignLoadReason.matchReplay ) {
								viewShapeClosure = viewShape;
								viewShape.Hide( true );
								tweenSequence.Append ( viewShape.transform.DOMove(viewShape.dataModelShape.GetPosition(), 0f, false) );
                                tweenSequence.AppendInterval(0.33f);
							}

							tweenSequence.AppendCallback ( delegate() { viewShapeClosure.HighlightShape( ReplayManager.Instance.outlineOnlyMat, false, 0f, false, false ); } );
							tweenSequence.Join( viewShape.transform.DOShakeScale( 0.5f, 1f, 50, 90f, true ) );
							_stepSequence.Join(tweenSequence);
						}
					} else {
						Sequence tweenSequence = DOTween.Sequence();
						if( DesignManager.Instance.designLoadReason == DesignManager.DesignLoadReason.showReplay ) {
							tweenSequence.OnStart(() => viewShape.HighlightShape( ReplayManager.Instance.outlineOnlyMat, true, ReplayManager.Instance.StepTime, false, false ) );
						} else if ( DesignManager.Instance.designLoadReason == DesignManager.DesignLoadReason.matchReplay ) {
							// Created shapes in a match replay start hidden and get the outline
							// highlight when the sequence starts.
							viewShape.Hide( true );
							tweenSequence.OnStart(() => viewShape.HighlightShape( ReplayManager.Instance.outlineOnlyMat, false, 0f, false, false ) );
						}
						tweenSequence.Append( viewShape.transform.DOShakeScale( ReplayManager.Instance.StepTime / 2f, 0.25f, 50, 90f, true ) );
						_stepSequence.Join(tweenSequence);
					}
				}
				shapeindex++;
            }
            // The undo entry is built after the shapes are restored.
            DesignEditorState undoNew = new DesignEditorState(this, shapeIDs, relatedShapeIDList, redo.actionType, cameraPos, cameraDir, resizeMode, precisionType, editCanvasSaveInfo.lastChange, redo.username);
			undoStates.Add(undoNew);
		}

		else if (redo.actionType == UndoRedoType.deleteshape) {
			List<int> shapeIDs = new List<int>();
			foreach (UndoRedoState state in redo.shapeStatesList) {
				shapeIDs.Add(state.shapeID);
			}
			DesignEditorState undo = new DesignEditorState( this, shapeIDs, null, redo.actionType, cameraPos, cameraDir, resizeMode, precisionType, editCanvasSaveInfo.lastChange,redo.username );
			undoStates.Add(undo);
			if( animate ) {
			    PlayContextualSound( redo.actionType );
			}
			foreach (UndoRedoState state in redo.shapeStatesList) {
				GameObject shapeObject = GetShapeById( state.shapeID );
				if (shapeObject != null) {
					// The shape leaves the dictionary and every matching data model before it is
					// deleted.
					shapesDict.Remove(shapeObject.GetComponent<ViewShape>().dataModelShape.modelBase.shapeID);
					for (int i = dataShapes.Count - 1; i >= 0; i--) {
						if (dataShapes[i].modelBase.shapeID == shapeObject.GetComponent<ViewShape>().dataModelShape.modelBase.shapeID) {
							dataShapes.RemoveAt(i);
						}
					}
                    if (animate) {
                        // In animated match replays this object is not deleted here; the user's
                        // linked shape is highlighted instead.
                        if(DesignManager.Instance.designLoadReason == DesignManager.DesignLoadReason.matchReplay) {
                            ViewShape shapeLink = ReplayManager.Instance.GetUsersShapeLink(shapeObject.GetComponent<ViewShape>().dataModelShape.modelBase.shapeID);
                            if(shapeLink != null) {
                                shapeLink.HighlightShape(ReplayManager.Instance.outlineOnlyMat, true, 0f, false, true);
                            } else {
                                Debug.LogError("shape link not valid for id " + shapeObject.GetComponent<ViewShape>().dataModelShape.modelBase.shapeID);
                            }
                        } else {
                            shapeObject.GetComponent<ViewShape>().Delete();
                        }
                    } else {
						Destroy( shapeObject );
					}
                }
			}
			// When the redone step carries a parent UID, the design's parent UID is cleared.
			if ( redo.parentUID != "" ) {
				editCanvasSaveInfo.parentUID = "";
			}
		}

		else if (redo.actionType == UndoRedoType.deleteGroup) {
			// Group deletions reapply the saved group data, with an undo entry and optional
			// highlighting.
			RedoGroup(redo, true, animate);
		}

		else if ( redo.actionType == UndoRedoType.selectPart ) {
			HeroEditor.Instance.SelectPart( redo.meshType, redo.removedPartUid, null, true, ReferenceManagerSplash.Instance.editorHero, true, false, true, "", false );
			DesignEditorState undo = new DesignEditorState (redo.meshType, redo.removedPartUid, redo.addedPartUid, editCanvasSaveInfo.lastChange, redo.username);
			undoStates.Add (undo);
		}
		else if ( redo.actionType == UndoRedoType.heroPartColorOrTextureSetting ) {
			HeroPart heroPart = HeroEditor.Instance.GetPartInSlot(redo.meshType);
			Color[] currentColorTarget = new Color[heroPart.crep.Length];
			Adjust_HueSaturateLightness[] currentHueSetting = new Adjust_HueSaturateLightness[heroPart.hue.Length];

			for (int i = 0; i < heroPart.crep.Length; i++) {
				currentColorTarget[i] = heroPart.crep[i].targetColor;
			}
			for (int i = 0; i < heroPart.hue.Length; i++) {
				currentHueSetting[i] = new Adjust_HueSaturateLightness (heroPart.hue[i]);
			}

			for ( int i = 0; i < heroPart.crep.Length; i++ ) {
				heroPart.crep[i].targetColor = redo.crepTargets[i];
			}
			for ( int i = 0; i < heroPart.hue.Length; i++ ) {
				heroPart.hue[i] = redo.hueTargets[i];
			}
			heroPart.UpdateColours (true);
			DesignEditorState undo = new DesignEditorState( redo.meshType, currentColorTarget, currentHueSetting, editCanvasSaveInfo.lastChange, redo.username);
			undoStates.Add (undo);
		}
		else if ( redo.actionType == UndoRedoType.heroSkinColor ) {
			DesignEditorState undo = new DesignEditorState( redo.meshType, HeroEditor.Instance.selectedSkinColour, cameraPos, cameraDir, editCanvasSaveInfo.lastChange, redo.username );
			undoStates.Add (undo);		
			HeroEditor.Instance.SetSkinColour( redo.singleColour, true, true, true );
			HeroEditor.Instance.UpdateSelectedSkinButton (redo.singleColour);
		}
		else if ( redo.actionType == UndoRedoType.heroHairColorActionType ) {
			DesignEditorState undo = new DesignEditorState( redo.meshType, HeroEditor.Instance.selectedHairColour, cameraPos, cameraDir, editCanvasSaveInfo.lastChange, redo.username );
			undoStates.Add (undo);
			HeroEditor.Instance.SetHairColour( redo.singleColour );
		}
		else if ( redo.actionType == UndoRedoType.multipleHeroOperations ) {
			DesignEditorState undo = new DesignEditorState (
				new DataModelHero () {
					animationFrame = editCanvasSaveInfo.heroData.animationFrame,
					animationName = editCanvasSaveInfo.heroData.animationName,
					hairColor = editCanvasSaveInfo.heroData.hairColor,
					parts = editCanvasSaveInfo.heroData.parts != null ? new List<DataHeroPartSetup>(editCanvasSaveInfo.heroData.parts) : new List<DataHeroPartSetup>(),
					skinColor = editCanvasSaveInfo.heroData.skinColor
				}, editCanvasSaveInfo.lastChange, redo.username
			);
			undoStates.Add (undo);
			HeroEditor.Instance.LoadHeroFromData( redo.dataModelHero, false, true, false, true );
		}
		// Paused so it plays only when PlayStepSequence is called.
		_stepSequence.Pause();
		editCanvasSaveInfo.lastChange = redo.modificationTime;
		redoStates.Remove (redo);

		if( DesignManager.Instance.designLoadReason == DesignManager.DesignLoadReason.matchReplay && this == ShapeManager.Instance.shapeCanvas ) {
			// Tells the match replay that a step was made on the main canvas.
			ReplayManager.Instance.ActionMade(true, redo.actionType);
		}
		return redo;
    }
    
    /// <summary>
    /// Starts the sequence built by the last Redo and remembers it for StopPlayingStepSequence. A
    /// second call without a new Redo starts nothing.
    /// </summary>
    public void PlayStepSequence() {
		if (_stepSequence != null) {
			_stepSequence.Play();
			_playedStepSequence = _stepSequence;
		}
		_stepSequence = null;
	}

	/// <summary>
	/// Kills the sequence last started, if any, and forgets it.
	/// </summary>
	public void StopPlayingStepSequence() {
		if (_playedStepSequence != null) {
			_playedStepSequence.Kill();
			_playedStepSequence = null;
		}
	}
    
    
    /// <summary>
    /// Applies saved group UIDs and king flags to the live shapes, optionally pushing an undo
    /// entry. In animated show replays it highlights the affected group. On the main canvas the
    /// first live shape is selected.
    /// </summary>
    private void RedoGroup( DesignEditorState redo, bool addUndo = true, bool animate = false ) {
        List<int> shapeIDs = new List<int>();
        foreach (UndoRedoState state in redo.shapeStatesList) {
            shapeIDs.Add(state.shapeID);
        }

        if (addUndo) {
            Vector3 cameraPos = redo.cameraPos;
            Vector3 cameraDir = redo.cameraDir;
            DesignEditorState undo = new DesignEditorState(this, shapeIDs, null, redo.actionType, cameraPos, cameraDir, redo.resizeMode, redo.precisionType, editCanvasSaveInfo.lastChange, redo.username);
            undoStates.Add(undo);
        }

        //We use temp variables here so we don't accidentally use values that 
        //the foreach loop will insert into the redo state if its been used prior to this
        string[] groupUIDs = new string[redo.shapeStatesList.Count];
        bool[] isGroupKings = new bool[redo.shapeStatesList.Count];
        
        int index = 0;
        foreach (UndoRedoState state in redo.shapeStatesList) {
            DataModelShapeBase dmb = state.GetDataModelShape().modelBase;
            groupUIDs[index] = dmb.groupUID;
            isGroupKings[index] = dmb.isGroupKing;
            index++;
        }

        ViewShape groupSelectViewShape = null;
        index = 0;
		// Pairs of each shape with its group UID before and after the change; the after list
		// drives the highlight below.
		List<GroupChange> undoGroupChanges = new List<GroupChange>();
		List<GroupChange> redoGroupChanges = new List<GroupChange>();
		foreach ( UndoRedoState state in redo.shapeStatesList ) {
			ViewShape viewShape = state.GetViewShape();
			if ( viewShape != null ) {
				if (groupSelectViewShape == null) {
					groupSelectViewShape = viewShape;
				}
				undoGroupChanges.Add( new GroupChange(viewShape, viewShape.dataModelShape.modelBase.groupUID) );
				redoGroupChanges.Add( new GroupChange(viewShape, groupUIDs[index]) );
				viewShape.dataModelShape.modelBase.groupUID = groupUIDs[index];
				viewShape.dataModelShape.modelBase.isGroupKing = isGroupKings[index];
			}
			index++;
		}

		// The affected group is the last non-empty new group UID in the list. Its shapes are
		// highlighted unless they are merged into a boolean result.
		if ( animate && DesignManager.Instance.designLoadReason != DesignManager.DesignLoadReason.matchReplay && DesignManager.Instance.designLoadReason == DesignManager.DesignLoadReason.showReplay ) {
			string groupUIDAffected = string.Empty;
			foreach( var groupChange in redoGroupChanges ) {
				if( !string.IsNullOrEmpty(groupChange.groupUid) )
					groupUIDAffected = groupChange.groupUid;
			}
			//highlight the shapes of the affected group
			for (int i = 0; i < redoGroupChanges.Count; i++) {
				var groupChange = redoGroupChanges[i];
				if ( groupUIDAffected == groupChange.groupUid && groupChange.vs.dataModelShape.modelBase.wasMergedByBoolean == false) {
					groupChange.vs.HighlightShape( ReplayManager.Instance.outlineOnlyMat, false, ReplayManager.Instance.StepTime, false, false );
				}
			}
		}

        //select the grouped shapes
        if (this == ShapeManager.Instance.shapeCanvas && groupSelectViewShape != null) {
            ShapeManager.Instance.DeselectAllShapes();
            ShapeManager.Instance.SelectOrDeselectShape(groupSelectViewShape.gameObject, false, false);
        }
    }

    /// <summary>
    /// Restores one saved shape through AddShape, with no parent and not in filling mode, and
    /// returns its ViewShape or null. With a createdShapeIDs list, an ID already restored in this
    /// step returns null.
    /// </summary>
    private ViewShape UnDoDeletedObjects(UndoRedoState s, bool enableCollision = true, List<int> createdShapeIDs = null) {
        
		DataModelShape tempDataModelShape = s.GetDataModelShape();
        if( createdShapeIDs != null ) {
            if( createdShapeIDs.Contains( tempDataModelShape.modelBase.shapeID ) ) {
                //the same shape should only be restored once in a step
                return null;
            }
            createdShapeIDs.Add( tempDataModelShape.modelBase.shapeID );
        }

		GameObject viewShapeObject = AddShape(tempDataModelShape, null, false, false, false, enableCollision);
        // The data model is added to dataShapes even when AddShape returned null, for example when
        // a boolean result was queued instead of built.
        if (tempDataModelShape != null) {
            dataShapes.Add(tempDataModelShape);
        }
		if (viewShapeObject != null) {
			return viewShapeObject.GetComponent<ViewShape>();
		} else {
			return null;
		}
    }
}
