using System.Collections.Generic;
using DataModel;
using UnityEngine;

/// <summary>
/// Prepares a mesh record for the engine before a shape shows it: the engine's 16-bit mesh
/// indices end at 65535 vertices, so a bigger record is cut down to the vertices its triangles
/// use, each corner (position, uv, normal) kept once. The engine stand-in's Mesh indexes any
/// count, so what is still over the limit after that is left as it is.
/// </summary>
public class BigMeshSplitter
{
    const int MaxVertices = 65535;

    public void Process(DataModelMesh mesh)
    {
        if (mesh.vertices.Length <= MaxVertices || mesh.triangles == null)
        {
            return;
        }
        bool hasUv = mesh.uv != null && mesh.uv.Length == mesh.vertices.Length;
        bool hasNormals = mesh.normals != null && mesh.normals.Length == mesh.vertices.Length;
        var index = new Dictionary<(Vector3, Vector2, Vector3), int>();
        var vertices = new List<Vector3>();
        var uv = new List<Vector2>();
        var normals = new List<Vector3>();
        var triangles = new int[mesh.triangles.Length];
        for (int i = 0; i < triangles.Length; i++)
        {
            int v = mesh.triangles[i];
            var corner = (mesh.vertices[v], hasUv ? mesh.uv[v] : Vector2.zero, hasNormals ? mesh.normals[v] : Vector3.zero);
            int kept;
            if (!index.TryGetValue(corner, out kept))
            {
                kept = vertices.Count;
                index[corner] = kept;
                vertices.Add(corner.Item1);
                uv.Add(corner.Item2);
                normals.Add(corner.Item3);
            }
            triangles[i] = kept;
        }
        mesh.vertices = vertices.ToArray();
        mesh.triangles = triangles;
        if (hasUv) mesh.uv = uv.ToArray();
        if (hasNormals) mesh.normals = normals.ToArray();
    }
}
