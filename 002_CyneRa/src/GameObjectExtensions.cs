using UnityEngine;

public static class GameObjectExtensions
{
    /// <summary>The first object of that name under this one, at any depth; null when there is none.</summary>
    public static GameObject GetChildByName(this GameObject gameObject, string name)
    {
        Transform child = gameObject.transform.FindDeepChild(name);
        return child != null ? child.gameObject : null;
    }
}
