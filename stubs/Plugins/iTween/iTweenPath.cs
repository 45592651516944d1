// Stand-in for iTweenPath (the iTween visual path editor's component): a named list of nodes that
// iTween's "path" argument takes.
using System.Collections.Generic;
using UnityEngine;

public class iTweenPath : MonoBehaviour
{
    public static Dictionary<string, iTweenPath> paths = new Dictionary<string, iTweenPath>();
    public string pathName = "";
    public List<Vector3> nodes = new List<Vector3>() { Vector3.zero, Vector3.zero };
    public int nodeCount;

    void OnEnable()
    {
        if (!paths.ContainsKey(pathName.ToLowerInvariant())) paths.Add(pathName.ToLowerInvariant(), this);
        if (nodeCount == 0) nodeCount = nodes.Count;
    }
    void OnDisable() { paths.Remove(pathName.ToLowerInvariant()); }

    public static Vector3[] GetPath(string requestedName)
    {
        requestedName = requestedName.ToLowerInvariant();
        if (paths.TryGetValue(requestedName, out var p)) return p.nodes.ToArray();
        Debug.Log("No path with that name (" + requestedName + ") exists! Are you sure you wrote it correctly?");
        return null;
    }
}
