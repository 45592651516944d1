using UnityEngine;

public static class TransformExtensions
{
    /**
     * Transforms position from local space to world space, ignoring the 
     * transforms local scale but not the ancestor transform scales!
     */
    public static Vector3 TransformPointUnscaled(this Transform transform, Vector3 position)
    {
        var localToWorldMatrix = Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one);
        return localToWorldMatrix.MultiplyPoint3x4(position);
    }

    /**
     * Transforms position from world space to local space, ignoring the 
     * transforms local scale but not the ancestor transform scales!
     */
    public static Vector3 InverseTransformPointUnscaled(this Transform transform, Vector3 position)
    {
        // Inverse of the same unit-scale matrix, so it undoes TransformPointUnscaled exactly.
        var worldToLocalMatrix = Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;
        return worldToLocalMatrix.MultiplyPoint3x4(position);
    }
}
