/*
 * Plain data holder pairing a DataModelMesh with completion, buffer text and identifier fields.
 */
using UnityEngine;

public class ConvertableDataModelMesh {
	public bool complete;
	public DataModelMesh dataModelMesh;
	public string bufferString;
	public bool bMissingMeshesInDrawer;
	public string sDesignID;
	public string groupId;
}
