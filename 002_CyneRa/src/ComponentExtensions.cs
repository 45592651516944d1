using UnityEngine;

/// <summary>Small helpers on engine components that the game's scripts call as extensions.</summary>
public static class ComponentExtensions
{
    /// <summary>Shows a mesh in the filter (the shared one, so it is not copied).</summary>
    public static void SetSharedMesh(this MeshFilter filter, Mesh mesh)
    {
        filter.sharedMesh = mesh;
    }

    /// <summary>The nearest component of that type on the object or above it; null when there is none.</summary>
    public static T FirstAncestorOfType<T>(this GameObject gameObject) where T : Component
    {
        return gameObject == null ? null : gameObject.GetComponentInParent<T>();
    }
}
