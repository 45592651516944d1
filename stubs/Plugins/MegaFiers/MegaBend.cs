// Stand-in of the MegaFiers bend modifier: MegaBend bends its object's mesh about the Z axis by angle degrees
// over the mesh's height (Y), or only between from and to when doRegion is set, around the centre moved by
// Offset. The original vertices are kept; the bent ones are written to the MeshFilter's mesh each frame that a
// setting changed.
using UnityEngine;

public class MegaBend : MonoBehaviour
{
    public float angle;
    public float dir;
    public bool doRegion;
    public float from;
    public float to;
    public Vector3 Offset;
    Vector3[] original;
    Mesh target;
    float height;
    (float, float, bool, float, float, Vector3) applied;

    void Update()
    {
        var now = (angle, dir, doRegion, from, to, Offset);
        if (original != null && now.Equals(applied)) return;
        applied = now;
        ModifyMesh();
    }

    public void ModifyMesh()
    {
        var filter = GetComponent<MeshFilter>();
        if (filter == null || filter.sharedMesh == null) return;
        if (target != filter.sharedMesh)
        {
            target = filter.sharedMesh; original = target.vertices;
            float lo = float.MaxValue, hi = float.MinValue;
            foreach (var v in original) { lo = Mathf.Min(lo, v.y); hi = Mathf.Max(hi, v.y); }
            height = original.Length == 0 ? 0f : hi - lo;
        }
        float length = Mathf.Max(1e-5f, height);
        float radians = angle * Mathf.Deg2Rad;
        var bent = new Vector3[original.Length];
        for (int i = 0; i < original.Length; i++)
        {
            Vector3 p = original[i] - Offset;
            if (Mathf.Abs(radians) < 1e-5f) { bent[i] = original[i]; continue; }
            float y = p.y;
            if (doRegion) y = Mathf.Clamp(y, from, to);
            float r = length / radians;
            float theta = y / length * radians;
            float x = r - (r - p.x) * Mathf.Cos(theta);
            float ny = (r - p.x) * Mathf.Sin(theta);
            if (doRegion && p.y != y)
            {
                // past the region the mesh goes on straight along the tangent
                float extra = p.y - y;
                x += extra * Mathf.Sin(theta);
                ny += extra * Mathf.Cos(theta);
            }
            bent[i] = new Vector3(x, ny, p.z) + Offset;
        }
        target.vertices = bent;
        target.RecalculateNormals();
        target.RecalculateBounds();
    }
}
