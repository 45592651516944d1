using UnityEngine;

/// <summary>
/// Box-projected texture coordinates for a mesh that has none (an imported STL). The vertices come
/// three a triangle, unshared, as the STL importer gives them: each triangle is projected onto the
/// plane that faces its normal most, in units of scale.
/// </summary>
public static class UvCalculator
{
    public static Vector2[] CalculateUVs(Vector3[] vertices, float scale)
    {
        Vector2[] uvs = new Vector2[vertices.Length];
        for (int i = 0; i < vertices.Length; i += 3)
        {
            Vector3 normal = Vector3.forward;
            if (i + 2 < vertices.Length)
            {
                normal = Vector3.Cross(vertices[i + 1] - vertices[i], vertices[i + 2] - vertices[i]);
            }
            float x = Mathf.Abs(normal.x), y = Mathf.Abs(normal.y), z = Mathf.Abs(normal.z);
            for (int c = i; c < i + 3 && c < vertices.Length; c++)
            {
                Vector3 v = vertices[c] * scale;
                if (x >= y && x >= z)
                {
                    uvs[c] = new Vector2(v.z, v.y);
                }
                else if (y >= z)
                {
                    uvs[c] = new Vector2(v.x, v.z);
                }
                else
                {
                    uvs[c] = new Vector2(v.x, v.y);
                }
            }
        }
        return uvs;
    }
}
