/*
 * Holds one shape's data model as serialised bytes, keyed by shape ID, together with the canvas
 * used to find the live shape. The main constructor snapshots the live ViewShape, and
 * ExtractInformation writes a snapshot back: it deserialises a fresh model, removes any CSG
 * modifier, and installs the model on the ViewShape and in the canvas's dataShapes. The To/From
 * DataModelUndoRedoState pair converts to the persisted form, which keeps only the ID and the
 * bytes.
 */
using DataModel;
using UnityEngine;
using ProtoBuf.Meta;

[System.Serializable]
public class UndoRedoState
{
	public int shapeID;
	public float zValue = 0.0f;

	/// <summary>
	/// Stays null when the constructor finds no ViewShape for the ID.
	/// </summary>
	public byte[] bufferDataModelShape;

	ShapeCanvas shapeCanvas;

	/// <summary>
	/// Needs both a canvas and a non-null buffer, because it deserialises the buffer and reads its
	/// Length.
	/// </summary>
	public override string ToString()
	{
		DataModelShape dataModel = new DataModelShape();
		dataModel.DoDeserialize(bufferDataModelShape);

		GameObject shapeGO = shapeCanvas.GetShapeById(shapeID);

		string str = "UndoRedoState. Datamodel ID is: " + dataModel.modelBase.shapeID
			+ " groupUID " + dataModel.modelBase.groupUID
			+ ", shape is " + ((shapeGO==null)?("NULL"):(shapeGO.name))
			+ " modifiers " + dataModel.modelBase.modifiers.Count;

		if (shapeGO)
		{
			str += " pos: " + shapeGO.transform.position +
				" rot: " + shapeGO.transform.eulerAngles +
				" scale: " + shapeGO.transform.localScale;
		}
		else
		{
			str += " No transform data ";
		}

		str += " z: " + zValue + " plus around " + bufferDataModelShape.Length + " bytes of binary fluff";

		return str;
	}

	/// <summary>
	/// Only the ID and the buffer are copied; zValue and the canvas are not kept.
	/// </summary>
	public DataModelUndoRedoState ToDataModelUndoRedoState()
	{
		DataModelUndoRedoState dataModelUndoRedoState = new DataModelUndoRedoState();
		dataModelUndoRedoState.shapeID = shapeID;
		dataModelUndoRedoState.bufferDataModelShape = bufferDataModelShape;
		return dataModelUndoRedoState;
	}

	/// <summary>
	/// The constructor first snapshots whatever shape currently has that ID, then the stored bytes
	/// overwrite it, so the persisted buffer wins.
	/// </summary>
	public static UndoRedoState FromDataModelUndoRedoState(ShapeCanvas canvas, DataModelUndoRedoState s)
	{
		UndoRedoState undoRedoState = new UndoRedoState(canvas, s.shapeID);
		undoRedoState.bufferDataModelShape = s.bufferDataModelShape;
		return undoRedoState;
	}

	public UndoRedoState(ShapeCanvas canvas, int newShapeID)
	{
		this.shapeID = newShapeID;
		this.shapeCanvas = canvas;

		GameObject shape = canvas.GetShapeById(shapeID);

		ViewShape viewShape = GetViewShape();
		if (viewShape != null)
		{
			bufferDataModelShape = viewShape.dataModelShape.DoSerialize();
		}
	}

	public UndoRedoState(ShapeCanvas canvas, int newShapeID, byte[] newShapeData)
	{
		this.shapeID = newShapeID;
		this.shapeCanvas = canvas;
		bufferDataModelShape = newShapeData;
	}
		
	public GameObject GetShape()
	{
		return shapeCanvas.GetShapeById(shapeID);
	}
	
	public ViewShape GetViewShape()
	{			
		GameObject shape = shapeCanvas.GetShapeById(shapeID);
		if (shape != null)
		{
			return shape.GetComponent<ViewShape>();
		}
		return null;
	}

	/// <summary>
	/// Builds a new DataModelShape on each call, so changes to the result never alter the stored
	/// bytes.
	/// </summary>
	public DataModelShape GetDataModelShape()
	{
		if (bufferDataModelShape != null)
		{
			DataModelShape dataModelShape = new DataModelShape();			
			dataModelShape.DoDeserialize( bufferDataModelShape ); 
			return dataModelShape;
		}

		Debug.Log("Undo buffer data is null. This probably shouldn't be possible!");
		return null;
	}

	/// <summary>
	/// Returns the live ViewShape, or null when the shape is missing or the buffer is empty.
	/// </summary>
	public ViewShape ExtractInformation( bool animate = false )
	{
		ViewShape viewShape = GetViewShape();
		if ( viewShape != null )
		{
			DataModelShape dataModelShape = GetDataModelShape();
			if ( dataModelShape == null )
			{
				return null;
			}

			// Any CSG modifier in the snapshot is removed before the model is installed.
			if ( dataModelShape.GetCSGType() != ModifierType.ModifierType_Undefined )
			{
				dataModelShape.RemoveModifier( dataModelShape.GetCSGType() );
			}
			
			viewShape.dataModelShape = dataModelShape;
		
			// Replaces every dataShapes entry with a matching ID. If none match, the list is left
			// unchanged and only the ViewShape gets the model.
			for (int i = 0; i < shapeCanvas.dataShapes.Count; ++i)
			{
				if (dataModelShape.modelBase.shapeID == shapeCanvas.dataShapes[i].modelBase.shapeID)
				{
					shapeCanvas.dataShapes[i] = dataModelShape;
				}
			}

			// don't evaluate when animating as we do that elsewhere
			// This is important for shapes with undo/redo histories greater than 1.
			if (!animate)
				viewShape.EvaluateShape(ShapeManager.Instance.CurrentTime );
		}
		else
		{
			Debug.Log("ViewShape was NULL. shapeID " + shapeID);
		}

		return viewShape;
	}
}
