using UnityEngine;

/// <summary>
/// The game window's native settings. The engine stand-in has no window, so the title is kept and
/// logged.
/// </summary>
public static class NativeWindowControl
{
    public static string title = "";

    public static void SetTitle(string newTitle)
    {
        title = newTitle;
        Debug.Log("Window title: " + newTitle);
    }
}
