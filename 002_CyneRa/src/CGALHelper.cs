using CGAL_Dotnet;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using UnityEngine;

public class CGALHelper : MonoBehaviour
{
	/// <summary>
	/// Flips only when at least one axis is negative. The whole local scale is passed as the
	/// multipliers, not just its signs, so (-2,1,1) maps a vertex x of 1 to -2.
	/// </summary>
	public static Mesh CheckNegativeScaleThenFlip(GameObject inputShape, Mesh inputMesh)
    {
		if(inputShape.transform.localScale.x < 0 || inputShape.transform.localScale.y < 0 || inputShape.transform.localScale.z < 0)
        {
			inputMesh = FlipMeshInDirection(inputMesh, inputShape.transform.localScale.x, inputShape.transform.localScale.y, inputShape.transform.localScale.z);
		}
		return inputMesh;
	}

	/// <summary>
	/// Returns true when the scale components multiply to a non-positive value. A zero axis also
	/// counts. Only the immediate parent is checked, and only when the object's own product is
	/// positive.
	/// </summary>
	public static bool CheckNegativeScale(GameObject inputShape, out Vector3 negativeScale)
	{
		Vector3 scale = inputShape.transform.localScale;
		// An even number of negative axes cancels out: (-1,-1,1) gives 1 and counts as not
		// negative.
		if (scale.x * scale.y * scale.z > 0)
		{
			Transform parent = inputShape.transform.parent;
			if (parent)
			{
				if (parent.localScale.x * parent.localScale.y * parent.localScale.z < 0)
				{
					negativeScale = parent.localScale;
					return true;
				}
				else
				{
					negativeScale = Vector3.one;
					return false;
				}
			}
			negativeScale = Vector3.one;
			return false;
		}
		else
		{
			negativeScale = scale;
			return true;
		}
	}

	/// <summary>
	/// Looks only one level up. Deeper descendants of a ViewShape return null.
	/// </summary>
	public static GameObject GetBaseShapeGO(GameObject inputShapeGO)
	{
		//Checks if selected object is the basic shape, then returns the input gameobject with no modifications
		if (inputShapeGO.GetComponent<ViewShape>())
			return inputShapeGO;

		Transform parent = inputShapeGO.transform.parent;

		//Checks if selected object is a hole/subtract shape, then returns the ShapeElement object of the hole/subtract shape
		if (parent && parent.GetComponent<ViewShape>())
        {
			//selected object was a hole/subtract shape, with its ShapeElement as the parent gameobject
			return parent.gameObject;

        }

		//Select object is not a shape, return null
		return null;
	} 

	/// <summary>
	/// Builds a new mesh with only vertices and triangles. Normals, UVs and submeshes of the target
	/// are not copied.
	/// </summary>
	public static Mesh FlipMeshInDirection(Mesh targetMesh, float xDir, float yDir, float zDir)
    {
		Mesh originalMesh = new Mesh();
		originalMesh.indexFormat = targetMesh.indexFormat;
		Vector3[] originalVertices = new Vector3[targetMesh.vertexCount];

		//negatively scaled objects flip all their vertices over their pivots
		//check if target has negative axies, then flip vertices accordingly
		for (int i = 0; i < targetMesh.vertexCount; i++)
		{
			originalVertices[i] = new Vector3(targetMesh.vertices[i].x * xDir, targetMesh.vertices[i].y * yDir, targetMesh.vertices[i].z * zDir);
		}
		originalMesh.vertices = originalVertices;

		//Recalculate new triangles, if an odd number of axies are negative
		if (xDir * yDir * zDir < 0)
		{
			originalMesh.triangles = targetMesh.triangles.Reverse().ToArray();
		}
		else
		{
			originalMesh.triangles = targetMesh.triangles;
		}

		return originalMesh;
	}

    /// <summary>
    /// Every pointer is attempted even after one fails. An empty array returns true.
    /// </summary>
    public static bool FreeObject(IntPtr[] objs, PointerType type)
    {
		bool result = true;
		for (int i = 0; i < objs.Length; i++)
		{
			result &= FreeObject(objs[i], type);
		}
		return result;
    }

    /// <summary>
    /// PointerType.Mesh and PointerType.DotNet (the Marshal.StringToHGlobalAnsi buffers) are freed
    /// through Marshal.FreeHGlobal. Other types are left allocated and return false. Exceptions are
    /// logged, not rethrown.
    /// </summary>
    public static bool FreeObject(IntPtr obj, PointerType type)
    {
		try
		{
			if (type == PointerType.Mesh || type == PointerType.DotNet)
			{
				Marshal.FreeHGlobal(obj);
			}
            else
            {
				Debug.Log("<color=red>Unknown Type</color>");
				return false;
            }
		}
		catch (Exception e)
		{
			Debug.Log("<color=red>Free Object Failed: " + e.Message + "</color>");
			return false;
		}

		return true;
	}

    /// <summary>
    /// Collects direct children only, with the parent first when included.
    /// </summary>
    public static List<GameObject> GetChildrenGOs(GameObject parent, bool includeParent = true)
    {
        List<GameObject> returnList = new List<GameObject>();

        if(includeParent)
            returnList.Add(parent);

        foreach (Transform child in parent.transform)
            returnList.Add(child.gameObject);

        return returnList;
    }
}
