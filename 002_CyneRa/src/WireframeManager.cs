using UnityEngine;

/// <summary>
/// Releases the wire meshes that wireframe objects built from a shape's display mesh, before that
/// mesh changes or goes.
/// </summary>
public static class WireframeManager
{
    public static void DestroyWireMesh(Mesh source)
    {
        if (source == null)
        {
            return;
        }
        foreach (TheAmazingWireframeGenerator generator in Object.FindObjectsOfType<TheAmazingWireframeGenerator>())
        {
            MeshFilter filter = generator.GetComponent<MeshFilter>();
            if (generator.originalMesh == source && filter != null && filter.sharedMesh != null && filter.sharedMesh != source)
            {
                Object.Destroy(filter.sharedMesh);
                filter.sharedMesh = null;
            }
        }
    }
}
