/*
 * Replaces the mesh UVs with cylindrical coordinates: U is each vertex's world-space angle around
 * Y in radians, V its world height.
 */
using UnityEngine;

[RequireComponent(typeof(MeshFilter))]
public class CylindricalUVs : MonoBehaviour
{
    void Start()
    {
        var mesh = GetComponent<MeshFilter>().mesh;
        var vertices = mesh.vertices;
        var uvs = mesh.uv;

        for (int i = 0; i < vertices.Length; i++)
        {
            Vector3 v = this.transform.TransformPoint(vertices[i]);
            uvs[i] = new Vector2((Mathf.Atan2(v.z, v.x)), v.y);
        }
        mesh.uv = uvs;

    }
}
