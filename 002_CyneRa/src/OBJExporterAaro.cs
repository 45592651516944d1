using System.IO;
using UnityEngine;

/// <summary>
/// The OBJ export the image maker calls by file path: the same job as ObjExporter.MeshesToFile,
/// which does the writing (the .obj and its .mtl beside it).
/// </summary>
public static class OBJExporterAaro
{
    public static void Export(string path, MeshFilter[] meshFilters)
    {
        string folder = Path.GetDirectoryName(path);
        ObjExporter.MeshesToFile(meshFilters, string.IsNullOrEmpty(folder) ? "." : folder, Path.GetFileNameWithoutExtension(path));
    }
}
