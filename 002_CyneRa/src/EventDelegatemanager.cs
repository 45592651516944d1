using System;
using UnityEngine;

/// <summary>
/// Game-wide events that other parts can listen to: a font picked for text, a panel slid in or
/// out, the shape selection changed.
/// </summary>
public static class EventDelegatemanager
{
    public static event Action<string> OnFontChange;
    public static event Action<GameObject, bool> OnPanelScroller;
    public static event Action OnShapeSelectAndDeselect;

    public static void FontChange(string fontName)
    {
        if (OnFontChange != null) OnFontChange(fontName);
    }

    public static void PanelScroller(GameObject panel, bool slideIn)
    {
        if (OnPanelScroller != null) OnPanelScroller(panel, slideIn);
    }

    public static void ShapeSelectAndDeselect()
    {
        if (OnShapeSelectAndDeselect != null) OnShapeSelectAndDeselect();
    }
}
