using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A 2D block terrain (the samples' "terrain"): blocks[x, y] is 0 for air and another value for a
/// solid block. Setting update rebuilds the terrain's mesh and collider from the blocks on the
/// next frame.
/// </summary>
[RequireComponent(typeof(MeshFilter))]
public class PolygonGenerator : MonoBehaviour
{
    public int width = 96;
    public int height = 128;
    /// <summary>The rows of solid ground at the start.</summary>
    public int groundHeight = 64;

    public byte[,] blocks;
    public bool update;

    private Mesh _mesh;

    void Start()
    {
        _mesh = new Mesh();
        GetComponent<MeshFilter>().mesh = _mesh;
        blocks = new byte[width, height];
        for (int x = 0; x < width; x++)
        {
            for (int y = 0; y < groundHeight; y++)
            {
                blocks[x, y] = 1;
            }
        }
        BuildMesh();
    }

    void Update()
    {
        if (update)
        {
            BuildMesh();
            update = false;
        }
    }

    /// <summary>One quad for each solid block, with a collider of the same shape.</summary>
    private void BuildMesh()
    {
        List<Vector3> vertices = new List<Vector3>();
        List<int> triangles = new List<int>();
        for (int x = 0; x < blocks.GetLength(0); x++)
        {
            for (int y = 0; y < blocks.GetLength(1); y++)
            {
                if (blocks[x, y] == 0)
                {
                    continue;
                }
                int v = vertices.Count;
                vertices.Add(new Vector3(x, y, 0));
                vertices.Add(new Vector3(x + 1, y, 0));
                vertices.Add(new Vector3(x + 1, y - 1, 0));
                vertices.Add(new Vector3(x, y - 1, 0));
                triangles.Add(v);
                triangles.Add(v + 1);
                triangles.Add(v + 3);
                triangles.Add(v + 1);
                triangles.Add(v + 2);
                triangles.Add(v + 3);
            }
        }
        _mesh.Clear();
        _mesh.vertices = vertices.ToArray();
        _mesh.triangles = triangles.ToArray();
        _mesh.RecalculateNormals();

        MeshCollider meshCollider = GetComponent<MeshCollider>();
        if (meshCollider != null)
        {
            meshCollider.sharedMesh = null;
            meshCollider.sharedMesh = _mesh;
        }
    }
}
