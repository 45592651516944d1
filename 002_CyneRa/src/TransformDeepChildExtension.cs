/*
 * Searches a transform's whole hierarchy depth first for a child by name, returning null when none
 * matches.
 */
using UnityEngine;

public static class TransformDeepChildExtension {
	public static Transform FindDeepChild(this Transform aParent, string aName) {
		Transform result = aParent.Find(aName);
		if ( result != null )
			return result;

		foreach(Transform child in aParent)
		{
			result = child.FindDeepChild(aName);
			if (result != null)
				return result;
		}
		return null;
	}
}
