/// <summary>
/// Pairs a shape-editor undo action type with the mesh data it affects.
/// </summary>
[System.Serializable]
public class ShapeEditorState
{
	public EnuShapeEditorUndoRedoType actionType;
	public DataModelMesh shapeData;

	public ShapeEditorState(DataModelMesh meshData, EnuShapeEditorUndoRedoType type)
	{
		this.actionType = type;
		this.shapeData = meshData;
	}
}
