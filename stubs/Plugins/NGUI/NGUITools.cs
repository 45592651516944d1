// Stand-in for NGUI's static helpers (the NGUI UI plugin): NGUITools (object helpers), NGUIMath
// (widget extents) and NGUIText (text settings and encoding).
using System.Collections.Generic;
using System.Text;
using UnityEngine;

public static partial class NGUITools
{
    public static float soundVolume = 1f;

    // A new child object under the parent (a copy of the prefab when given), on the parent's layer.
    public static GameObject AddChild(GameObject parent) { return AddChild(parent, true); }
    public static GameObject AddChild(GameObject parent, bool undo)
    {
        var go = new GameObject();
        if (parent != null)
        {
            var t = go.transform;
            t.SetParent(parent.transform, false);
            t.localPosition = Vector3.zero;
            t.localRotation = Quaternion.identity;
            t.localScale = Vector3.one;
            go.layer = parent.layer;
        }
        return go;
    }
    public static GameObject AddChild(GameObject parent, GameObject prefab)
    {
        var go = (GameObject)Object.Instantiate(prefab);
        if (go != null)
        {
            go.name = prefab.name;
            if (parent != null)
            {
                var t = go.transform;
                t.SetParent(parent.transform, false);
                t.localPosition = Vector3.zero;
                t.localRotation = Quaternion.identity;
                t.localScale = Vector3.one;
                go.layer = parent.layer;
            }
            go.SetActive(true);
        }
        return go;
    }
    public static T AddChild<T>(GameObject parent) where T : Component
    {
        var go = AddChild(parent);
        go.name = typeof(T).Name;
        return go.AddComponent<T>();
    }

    public static T AddMissingComponent<T>(this GameObject go) where T : Component
    {
        var comp = go.GetComponent<T>();
        return comp != null ? comp : go.AddComponent<T>();
    }

    public static T FindInParents<T>(GameObject go) where T : Component { return go == null ? null : go.GetComponentInParent<T>(); }
    public static T FindInParents<T>(Transform trans) where T : Component { return trans == null ? null : trans.GetComponentInParent<T>(); }

    public static void SetActive(GameObject go, bool state) { SetActive(go, state, true); }
    public static void SetActive(GameObject go, bool state, bool compatibilityMode) { if (go != null) go.SetActive(state); }
    public static void SetActiveSelf(GameObject go, bool state) { if (go != null && go.activeSelf != state) go.SetActive(state); }
    public static void SetActiveChildren(GameObject go, bool state) { foreach (Transform c in go.transform) c.gameObject.SetActive(state); }
    public static bool GetActive(Behaviour mb) { return mb != null && mb.enabled && mb.gameObject.activeInHierarchy; }
    public static bool GetActive(GameObject go) { return go != null && go.activeInHierarchy; }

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
    public static void Destroy(Object obj) { if (obj != null) Object.Destroy(obj is Transform tr ? tr.gameObject : obj); }
    public static void DestroyImmediate(Object obj) { if (obj != null) Object.DestroyImmediate(obj); }

    public static void BringForward(GameObject go) { }
    public static void PushBack(GameObject go) { }
    public static void MarkParentAsChanged(GameObject go) { foreach (var w in go.GetComponentsInChildren<UIWidget>()) w.MarkAsChanged(); }

    public static int CalculateNextDepth(GameObject go)
    {
        int depth = -1;
        foreach (var w in go.GetComponentsInChildren<UIWidget>()) depth = Mathf.Max(depth, w.depth);
        return depth + 1;
    }
    public static int AdjustDepth(GameObject go, int adjustment)
    {
        var panel = go.GetComponent<UIPanel>();
        if (panel != null) { panel.depth += adjustment; return 1; }
        foreach (var w in go.GetComponentsInChildren<UIWidget>(true)) w.depth += adjustment;
        return 2;
    }

    public static string GetHierarchy(GameObject obj)
    {
        var sb = new StringBuilder(obj.name);
        for (var t = obj.transform.parent; t != null; t = t.parent) sb.Insert(0, t.name + "\\");
        return sb.ToString();
    }
}

public static partial class NGUIMath
{
    public static float Lerp(float from, float to, float factor) { return from * (1f - factor) + to * factor; }
    public static int ClampIndex(int val, int max) { return val < 0 ? 0 : val < max ? val : max - 1; }
    public static int RepeatIndex(int val, int max) { if (max < 1) return 0; while (val < 0) val += max; while (val >= max) val -= max; return val; }
    public static string DecimalToHex24(int num) { return (num & 0xFFFFFF).ToString("X6"); }
    public static int HexToDecimal(char ch) { return System.Uri.IsHexDigit(ch) ? System.Convert.ToInt32(ch.ToString(), 16) : 0xF; }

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
    public enum SymbolStyle { None, Normal, Colored }

    public static int fontSize = 16;
    public static Alignment alignment = Alignment.Left;
    public static int rectWidth = 1000000;
    public static int rectHeight = 1000000;
    public static bool encoding;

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

    public static string EncodeColor(Color c) { return NGUIMath.DecimalToHex24((Mathf.RoundToInt(c.r * 255f) << 16) | (Mathf.RoundToInt(c.g * 255f) << 8) | Mathf.RoundToInt(c.b * 255f)); }
}
