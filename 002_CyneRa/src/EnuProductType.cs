/// <summary>What the product creator (image maker / generator worker) makes.</summary>
public enum EnuProductType
{
	NoProduct,
	Image,
	STLFile,
	STLTest,
	Obj,
	Glb,
	Gcode,
	Brick,
	ImportedMesh,
	BabylonMesh,
	BabylonMeshFromDesign,
	BabylonScene,
}
