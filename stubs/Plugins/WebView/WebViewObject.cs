// Stand-in of the gree unity-webview plugin's WebViewObject (a web view is a device that is not rebuilt): it keeps
// what the game asks of it (the URL or HTML loaded, the scripts evaluated, visibility and margins) and shows nothing.
using System.Collections.Generic;
using UnityEngine;

public class WebViewObject : MonoBehaviour
{
    public string Url { get; private set; }
    public string Html { get; private set; }
    public bool Visible { get; private set; }
    public int MarginLeft { get; private set; }
    public int MarginTop { get; private set; }
    public int MarginRight { get; private set; }
    public int MarginBottom { get; private set; }
    public readonly List<string> EvaluatedScripts = new List<string>();

    public void LoadURL(string url) { Url = url; Html = null; }
    public void LoadHTML(string html, string baseUrl = null) { Html = html; Url = baseUrl; }
    public void EvaluateJS(string js) { EvaluatedScripts.Add(js); }
    public void SetVisibility(bool v) { Visible = v; }
    public void SetMargins(int left, int top, int right, int bottom) { MarginLeft = left; MarginTop = top; MarginRight = right; MarginBottom = bottom; }
    public void ClearCookies() { }
}
