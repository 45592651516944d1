// Stand-in of the TTF Text plugin: TTFText keeps its text and font and, on RebuildMesh, builds a plain block mesh
// with one box per visible character laid along the line (no font outlines are read). The font store registers
// itself as the content of its bundled levels.
using System.Collections.Generic;
using UnityEngine;

public class TTFTextFontStore : MonoBehaviour
{
    public static TTFTextFontStore Instance { get; private set; }

    static TTFTextFontStore()
    {
        foreach (var level in new[] { "TTFTextFontStore", "TTFTextFontStoreChinese" })
        {
            string name = level;
            AssetBundles.AssetBundleManager.RegisterLevel(name, () => new GameObject(name).AddComponent<TTFTextFontStore>());
        }
    }

    void Awake() { if (Instance == null) Instance = this; }
    void OnDestroy() { if (Instance == this) Instance = null; }
}

public class TTFText : MonoBehaviour
{
    public string Text = "";
    public string FontId = "";
    public float Size = 1f;
    public float Depth = 0.2f;

    public void RebuildMesh()
    {
        var filter = GetComponent<MeshFilter>() ?? gameObject.AddComponent<MeshFilter>();
        if (GetComponent<MeshRenderer>() == null) gameObject.AddComponent<MeshRenderer>();
        var verts = new List<Vector3>(); var tris = new List<int>();
        float advance = 0.6f * Size, x = 0f, y = 0f;
        foreach (char c in Text ?? "")
        {
            if (c == '\n') { x = 0f; y -= Size * 1.2f; continue; }
            if (!char.IsWhiteSpace(c)) AddBox(verts, tris, new Vector3(x, y, 0), new Vector3(advance * 0.9f, Size, Depth));
            x += advance;
        }
        var mesh = filter.sharedMesh ?? new Mesh { name = "TTFText" };
        mesh.Clear();
        mesh.vertices = verts.ToArray();
        mesh.triangles = tris.ToArray();
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        filter.sharedMesh = mesh;
    }

    static void AddBox(List<Vector3> v, List<int> t, Vector3 min, Vector3 size)
    {
        int b = v.Count;
        for (int i = 0; i < 8; i++) v.Add(min + new Vector3((i & 1) * size.x, ((i >> 1) & 1) * size.y, ((i >> 2) & 1) * size.z));
        int[] faces = { 0, 2, 3, 0, 3, 1, 4, 5, 7, 4, 7, 6, 0, 1, 5, 0, 5, 4, 2, 6, 7, 2, 7, 3, 0, 4, 6, 0, 6, 2, 1, 3, 7, 1, 7, 5 };
        foreach (var f in faces) t.Add(b + f);
    }
}
