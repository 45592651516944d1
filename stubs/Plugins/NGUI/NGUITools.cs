// Stand-in for NGUI's static helpers (the NGUI UI plugin): NGUITools (object helpers), NGUIMath
// (widget extents) and NGUIText (text settings and encoding).
using System.Text;
using UnityEngine;

public static partial class NGUITools
{
    // A new child object under the parent (a copy of the prefab when given), on the parent's layer.
    public static GameObject AddChild(GameObject parent)
    {
        var go = new GameObject();
        Attach(go, parent);
        return go;
    }
    public static GameObject AddChild(GameObject parent, GameObject prefab)
    {
        var go = (GameObject)Object.Instantiate(prefab);
        if (go == null) return null;
        go.name = prefab.name;
        Attach(go, parent);
        go.SetActive(true);
        return go;
    }
    static void Attach(GameObject go, GameObject parent)
    {
        if (parent == null) return;
        var t = go.transform;
        t.SetParent(parent.transform, false);
        t.localPosition = Vector3.zero;
        t.localRotation = Quaternion.identity;
        t.localScale = Vector3.one;
        go.layer = parent.layer;
    }

    public static T AddMissingComponent<T>(this GameObject go) where T : Component
    {
        var comp = go.GetComponent<T>();
        return comp != null ? comp : go.AddComponent<T>();
    }

    public static T FindInParents<T>(GameObject go) where T : Component { return go == null ? null : go.GetComponentInParent<T>(); }

    public static bool GetActive(Behaviour mb) { return mb != null && mb.enabled && mb.gameObject.activeInHierarchy; }

    public static void SetLayer(this GameObject go, int layer)
    {
        go.layer = layer;
        var t = go.transform;
        for (int i = 0; i < t.childCount; i++) SetLayer(t.GetChild(i).gameObject, layer);
    }

    public static void DestroyChildren(this Transform t)
    {
        for (int i = t.childCount - 1; i >= 0; i--) Object.Destroy(t.GetChild(i).gameObject);
    }
}

public static partial class NGUIMath
{

    // Smallest and largest corner of the widgets under `content`, in the space of `relativeTo`.
    public static bool RelativeExtents(Transform relativeTo, Transform content, bool considerInactive, out Vector3 min, out Vector3 max)
    {
        min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
        max = new Vector3(float.MinValue, float.MinValue, float.MinValue);
        bool any = false;
        if (content == null) { min = max = Vector3.zero; return false; }
        foreach (var w in content.GetComponentsInChildren<UIWidget>(considerInactive))
        {
            if (!considerInactive && !w.enabled) continue;
            foreach (var c in w.worldCorners)
            {
                var p = relativeTo != null ? relativeTo.InverseTransformPoint(c) : c;
                min = Vector3.Min(min, p);
                max = Vector3.Max(max, p);
                any = true;
            }
        }
        if (!any) min = max = Vector3.zero;
        return any;
    }
}

public static class NGUIText
{
    public enum Alignment { Automatic, Left, Center, Right, Justified }

    public static int fontSize = 16;
    public static Alignment alignment = Alignment.Left;
    public static int rectWidth = 1000000;
    public static int rectHeight = 1000000;

    // Takes out the colour and style tags ([ff0000], [-], [b], [/b], [url=...], ...) of a text.
    public static string StripSymbols(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        var sb = new StringBuilder(text.Length);
        for (int i = 0; i < text.Length; i++)
        {
            if (text[i] == '[')
            {
                int end = text.IndexOf(']', i + 1);
                if (end > i && IsTag(text.Substring(i + 1, end - i - 1))) { i = end; continue; }
            }
            sb.Append(text[i]);
        }
        return sb.ToString();
    }

    static bool IsTag(string inner)
    {
        if (inner == "-" || inner == "b" || inner == "/b" || inner == "i" || inner == "/i" || inner == "u" || inner == "/u" || inner == "s" || inner == "/s"
            || inner == "sub" || inner == "/sub" || inner == "sup" || inner == "/sup" || inner == "/url" || inner == "/c" || inner == "c") return true;
        if (inner.StartsWith("url=")) return true;
        if (inner.Length == 6 || inner.Length == 8)
        {
            foreach (char ch in inner) if (!System.Uri.IsHexDigit(ch)) return false;
            return true;
        }
        return false;
    }

}
