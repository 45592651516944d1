using UnityEngine;

/// <summary>
/// The learn-mode pointer: it highlights the button, drawer shape or 3D shape that the next step
/// of a replay needs, and can hide the 3D highlight while the user drags.
/// </summary>
public class HighlightManager : MonoBehaviour
{
    public static HighlightManager Instance;

    public string highlightedName = "";
    public GameObject highlighted3DShape;
    public bool hidden3DHighlight;

    void Awake()
    {
        Instance = this;
    }

    /// <summary>Highlights the interface object of that name; false when there is none.</summary>
    public bool Highlight(string objectName, bool isButton, bool left = false, bool up = false, bool down = false, float rotation = 0f)
    {
        highlighted3DShape = null;
        GameObject target = GameObject.Find(objectName);
        highlightedName = target != null ? objectName : "";
        return target != null;
    }

    /// <summary>Highlights the drawer tile of a mesh.</summary>
    public void HighlightShape(string meshUid)
    {
        highlighted3DShape = null;
        highlightedName = meshUid;
    }

    /// <summary>Highlights a shape of the canvas; false when there is none.</summary>
    public bool HighlightShape3D(GameObject shape)
    {
        highlighted3DShape = shape;
        highlightedName = "";
        hidden3DHighlight = false;
        return shape != null;
    }

    public void HideHighlight()
    {
        highlightedName = "";
        highlighted3DShape = null;
        hidden3DHighlight = false;
    }

    public void Hide3DHighlightTemporarily()
    {
        hidden3DHighlight = highlighted3DShape != null;
    }

    public void ShowTemporarilyHidden3DHighlight()
    {
        hidden3DHighlight = false;
    }
}
