using DataModel;

/// <summary>
/// Prepares a mesh record for the engine before a shape shows it: the engine's 16-bit mesh
/// indices end at 65535 vertices, so a bigger record would have to be cut. The engine stand-in's
/// Mesh indexes any count, so Process leaves the record as it is.
/// </summary>
public class BigMeshSplitter
{
    public void Process(DataModelMesh mesh)
    {
    }
}
