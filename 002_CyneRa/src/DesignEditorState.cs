/*
 * Records snapshots of the design, hero and maker editors for batching edits and for the undo/redo
 * stack. Each constructor fills only the fields its kind of action needs and leaves the rest at
 * their defaults. Shape-based constructors build one UndoRedoState per shape, which serialises
 * that shape's live data model through a ShapeCanvas at construction time. ToDataModelUndoHistory
 * converts a snapshot into the DataModelUndoHistory form, and GetViewShapeById resolves a stored
 * shape back to its live ViewShape.
 */
using UnityEngine;
using System.Collections.Generic;
using System;
using DataModel;
using VacuumShaders.TextureAdjustments;

// Used to record the complete state of the design editor at a particular point in time.
// This intended for batching up multiple modifications (into an array of shape snapshots)
// and for adding to the undo/redo stack. Attributes are suffixed by their intended context.
[System.Serializable]
public class DesignEditorState
{
	public DataModel.UndoRedoType actionType; // generic
	public long modificationTime; // generic
	public string parentUID = ""; // comments
	public string text = ""; // comments
	public string username = ""; // comments, generic
	public Vector3 cameraPos; // design view & maker viw
	public Vector3 cameraDir; // design view & maker view

	/// <summary>
	/// Each entry holds a serialised copy of one shape taken when this state was built; the list
	/// order follows the order of the shapes or IDs passed in.
	/// </summary>
	public List<UndoRedoState> shapeStatesList = new List<UndoRedoState>(); // used for design editor and maker view
	public List<int> relatedShapeIDList = new List<int>(); // used for design editor
	public bool resizeMode = false; // used for desgin view
	public PrecisionType precisionType = PrecisionType.Normal; // used for desgin view

	public MeshType meshType; // used for hero / maker view
	public DataModelHero dataModelHero; // used for hero view
	public Color[] crepTargets; // used for hero / maker view
	public Adjust_HueSaturateLightness[] hueTargets; // used for hero / maker view
	public Color singleColour; // used for hero / maker view
	public string addedPartUid = string.Empty; // used for hero view
	public string removedPartUid = string.Empty; // used for hero view
	public Item itemData;

	/// <summary>
	/// Debug text only. It calls UndoRedoState.ToString for every shape, and that call deserialises
	/// each buffer, so the cost grows with the number and size of stored shapes.
	/// </summary>
	public override string ToString()
	{
		string str = "DesignEditorState. Action: " + actionType
			+ " by " + username
			+ " at time " + modificationTime
			+ " with parentID: " + parentUID
			+ ". Affects " + this.shapeStatesList.Count + " shapes:\n";

		for (int i = 0; i < this.shapeStatesList.Count; ++i)
		{
			str += "  [" + i + "]: " + shapeStatesList[i].ToString() + "\n";
		}

		str += "  hero editor vars: "
			+ " meshtype: " + meshType
			+ ", datamodelhero: " + dataModelHero
			+ " Added: " + addedPartUid
			+ " Removed: " + removedPartUid
			+ " colour " + singleColour;

		return str;
	}

	/// <summary>
	/// Generic or comment-thread state with camera and an optional parent. No shapes are captured,
	/// so shapeStatesList stays empty.
	/// </summary>
	public DesignEditorState(
		DataModel.UndoRedoType type,
		long time,
		Vector3 cameraPos,
		Vector3 cameraDir,
		string authorName,
		string parent_id = "")
	{
		actionType = type;
		modificationTime = time;
		username = authorName;
		parentUID = parent_id;
		this.cameraPos = cameraPos;
		this.cameraDir = cameraDir;
	}

	/// <summary>
	/// Same as the constructor above but without an author, so username keeps its default empty
	/// value.
	/// </summary>
	public DesignEditorState(
		DataModel.UndoRedoType type,
		long time,
		Vector3 cameraPos,
		Vector3 cameraDir)
	{
		actionType = type;
		modificationTime = time;
		this.cameraPos = cameraPos;
		this.cameraDir = cameraDir;
	}

	/// <summary>
	/// Comment state holding the text and author; modificationTime is not set and stays 0.
	/// </summary>
	public DesignEditorState(
		DataModel.UndoRedoType type,
		string commentText,
		string authorName,
		Vector3 cameraPos,
		Vector3 cameraDir)
	{
		actionType = type;
		text = commentText;
		username = authorName;
		this.cameraPos = cameraPos;
		this.cameraDir = cameraDir;
	}

	/// <summary>
	/// Minimal state with only type and author; camera vectors stay at Vector3.zero.
	/// </summary>
	public DesignEditorState(
		DataModel.UndoRedoType type,
		string authorName)
	{
		actionType = type;
		username = authorName;
	}

	/// <summary>
	/// Always tagged as a reports-case batch of multiple changes. Each incoming state is used only
	/// to find its GameObject; the snapshot itself is taken again against the replayer's canvas, so
	/// the incoming buffers are discarded.
	/// </summary>
	public DesignEditorState(
		List<UndoRedoState> shapeStates,
		Vector3 cameraPos,
		Vector3 cameraDir,
		string authorName)
	{
		this.actionType = UndoRedoType.UndoRedoType_ReportsCaseMultipleChanges;
		this.username = authorName;
		this.cameraPos = cameraPos;
		this.cameraDir = cameraDir;

		foreach (UndoRedoState shapeState in shapeStates)
		{
			GameObject shape = shapeState.GetShape();

			if (shape != null)
			{
				ViewShape viewShape = shape.GetComponent<ViewShape>();
				if (viewShape != null)
				{
					// The shape ID comes from the live ViewShape's data model, not from
					// shapeState.shapeID.
					UndoRedoState state = new UndoRedoState(ReplayManager.Instance.ReplayerShapeCanvas, viewShape.dataModelShape.modelBase.shapeID);
					// A null buffer means no ViewShape was found for that ID on the replayer
					// canvas, so the entry is dropped rather than stored empty.
					if (state.bufferDataModelShape != null)
					{
						this.shapeStatesList.Add(state);
					}
				}
			}
		}
	}

	/// <summary>
	/// Single shape by ID. Unlike the list constructors, the state is added even if its buffer came
	/// back null.
	/// </summary>
	public DesignEditorState(
		ShapeCanvas canvas,
		int shapeID,
		DataModel.UndoRedoType type,
		Vector3 cameraPos,
		Vector3 cameraDir,
		long time,
		string authorName
	)
	{
		this.actionType = type;
		this.modificationTime = time;

		this.shapeStatesList.Add(new UndoRedoState(canvas, shapeID));
		this.cameraPos = cameraPos;
		this.cameraDir = cameraDir;
		this.username = authorName;
	}

	/// <summary>
	/// Single shape given as a GameObject. shape must not be null; if it has no ViewShape, an error
	/// is logged and the list stays empty.
	/// </summary>
	public DesignEditorState(
		ShapeCanvas canvas,
		GameObject shape,
		DataModel.UndoRedoType type,
		Vector3 cameraPos,
		Vector3 cameraDir,
		long time,
		string authorName
		)
	{
		this.actionType = type;
		this.modificationTime = time;

		ViewShape viewShape = shape.GetComponent<ViewShape>();
		if (viewShape != null)
		{
			this.shapeStatesList.Add(new UndoRedoState(canvas, viewShape.dataModelShape.modelBase.shapeID));
		}
		else
		{
			Debug.LogError("No viewshape on game object when adding DesignEditorState for undo");
		}

		this.cameraPos = cameraPos;
		this.cameraDir = cameraDir;
		this.username = authorName;
	}


	/// <summary>
	/// Batch by GameObject. Null entries, objects without a ViewShape and shapes that serialise to
	/// nothing are skipped. For example, [A, null, B without ViewShape] yields one stored state.
	/// relatedShapeIDs may be null.
	/// </summary>
	public DesignEditorState(
		ShapeCanvas canvas,
		List<GameObject> shapes,
		List<int> relatedShapeIDs,
		DataModel.UndoRedoType type,
		Vector3 cameraPos,
		Vector3 cameraDir,
		bool resizeMode,
		PrecisionType precisionType,
		long time,
		string authorName,
		string parent_id = "")
	{
		this.actionType = type;
		this.modificationTime = time;
		this.username = authorName;
		this.parentUID = parent_id;
		this.cameraPos = cameraPos;
		this.cameraDir = cameraDir;
		this.resizeMode = resizeMode;
		this.precisionType = precisionType;

		foreach (GameObject shape in shapes)
		{
			if (shape != null)
			{
				ViewShape viewShape = shape.GetComponent<ViewShape>();
				if (viewShape != null)
				{
					UndoRedoState state = new UndoRedoState(canvas, viewShape.dataModelShape.modelBase.shapeID);
					if (state.bufferDataModelShape != null)
					{
						this.shapeStatesList.Add(state);
					}
				}
			}
		}

		if (relatedShapeIDs != null)
		{
			foreach (int shapeID in relatedShapeIDs)
			{
				this.relatedShapeIDList.Add(shapeID);
			}
		}
	}

	/// <summary>
	/// Batch by ID. Duplicate IDs are not merged; each produces its own snapshot. IDs with no live
	/// ViewShape on the canvas are skipped.
	/// </summary>
	public DesignEditorState(
		ShapeCanvas canvas,
		List<int> shapeIDs,
		List<int> relatedShapeIDs,
		DataModel.UndoRedoType type,
		Vector3 cameraPos,
		Vector3 cameraDir,
		bool resizeMode,
		PrecisionType precisionType,
		long time,
		string authorName,
		string parent_id = "")
	{
		this.actionType = type;
		this.modificationTime = time;
		this.username = authorName;
		this.parentUID = parent_id;
		this.cameraPos = cameraPos;
		this.cameraDir = cameraDir;
		this.resizeMode = resizeMode;
		this.precisionType = precisionType;

		foreach (int shapeID in shapeIDs)
		{
			UndoRedoState state = new UndoRedoState(canvas, shapeID);
			if (state.bufferDataModelShape != null)
			{
				this.shapeStatesList.Add(state);
			}
		}

		if (relatedShapeIDs != null)
		{
			foreach (int shapeID in relatedShapeIDs)
			{
				this.relatedShapeIDList.Add(shapeID);
			}
		}
	}

	/// <summary>
	/// Hero part swap: records which part was added and which was removed for the given mesh type.
	/// </summary>
	public DesignEditorState(
		MeshType meshType,
		string addedPartName,
		string removedPartName,
		long time,
		string authorName)
	{
		this.actionType = UndoRedoType.UndoRedoType_ChangeHeroParts;
		this.modificationTime = time;
		this.meshType = meshType;
		this.addedPartUid = addedPartName;
		this.removedPartUid = removedPartName;
		this.username = authorName;
	}

	/// <summary>
	/// Hero material change. Both arrays are stored by reference, so later changes to the caller's
	/// arrays show up in this state.
	/// </summary>
	public DesignEditorState(
		MeshType meshType,
		Color[] crepTargets,
		Adjust_HueSaturateLightness[] hueTargets,
		long time,
		string authorName)
	{
		this.actionType = UndoRedoType.UndoRedoType_ChangeHeroMaterial;
		this.modificationTime = time;
		this.meshType = meshType;
		this.hueTargets = hueTargets;
		this.crepTargets = crepTargets;
		this.username = authorName;
	}

	public DesignEditorState(
		MeshType meshType,
		Color colour,
		Vector3 cameraPos,
		Vector3 cameraDir,
		long time,
		string authorName)
	{
		// A skin colour is undone as heroSkinColor; the other colour step, the hair colour, as heroHairColorActionType.
		this.actionType = meshType == MeshType.Skin ? UndoRedoType.UndoRedoType_SelectCustomPart : UndoRedoType.UndoRedoType_SelectWorldPart;
		this.modificationTime = time;
		this.meshType = meshType;
		this.singleColour = colour;
		this.cameraPos = cameraPos;
		this.cameraDir = cameraDir;
		this.username = authorName;
	}

	/// <summary>
	/// Accessory change stores the whole DataModelHero object by reference.
	/// </summary>
	public DesignEditorState(
		DataModelHero dataModelHero,
		long time,
		string authorName)
	{
		this.actionType = UndoRedoType.UndoRedoType_ChangeAccessories;
		this.modificationTime = time;
		this.dataModelHero = dataModelHero;
		this.username = authorName;
	}

	public DesignEditorState(
		Item item,
		UndoRedoType type,
		long time,
		string authorName)
	{
		this.itemData = item;
		this.actionType = type;
		this.modificationTime = time;
		this.username = authorName;
	}

	// Calling this sorts out the transformation from our "new" to their "old" data model.
	public DataModelUndoHistory ToDataModelUndoHistory()
	{
		DataModelUndoHistory dataModelUndoHistory = new DataModelUndoHistory();
		dataModelUndoHistory.actionType = actionType;
		// modificationTime is read as a tick count, not as seconds or milliseconds.
		dataModelUndoHistory.modificationDate = new System.DateTime(this.modificationTime);
		dataModelUndoHistory.parentUID = this.parentUID;
		dataModelUndoHistory.serializedShapes = new List<DataModelUndoRedoState>();
		dataModelUndoHistory.cameraPos = ToSerializableVector(cameraPos);
		dataModelUndoHistory.cameraDir = ToSerializableVector(cameraDir);
		dataModelUndoHistory.resizeMode = resizeMode;
		dataModelUndoHistory.precisionType = precisionType;

		foreach (UndoRedoState state in this.shapeStatesList)
		{
			dataModelUndoHistory.serializedShapes.Add(state.ToDataModelUndoRedoState());
		}

		foreach (int id in this.relatedShapeIDList)
		{
			dataModelUndoHistory.relatedShapeIDs.Add(id);
		}

		dataModelUndoHistory.username = SocialManager.Instance.m_sUsername;

		return dataModelUndoHistory;
	}

	/// <summary>
	/// Returns the live ViewShape for the first stored state whose ID matches. Returns null when no
	/// state matches or when the shape is no longer on its canvas.
	/// </summary>
	public ViewShape GetViewShapeById(int id)
	{
		foreach (UndoRedoState state in this.shapeStatesList)
		{
			if (state.shapeID == id)
			{
				return state.GetViewShape();
			}
		}

		return null;
	}

	public static SerializableVector3 ToSerializableVector(Vector3 point)
	{
		return new SerializableVector3(point.x, point.y, point.z);
	}
}
