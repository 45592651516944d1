using UnityEngine;

/// <summary>
/// Sits on a tutorial step's panel and names the action that moves the tutorial to its next step.
/// The input code advances on ZoomToShape and ResetCamera; DragAllShapesIntoArea is watched here:
/// once every shape of the canvas lies inside this object's box collider, the step advances.
/// </summary>
public class AdvanceTutorialOnAction : MonoBehaviour
{
    public enum ActionType
    {
        ZoomToShape,
        ResetCamera,
        DragAllShapesIntoArea
    }

    public ActionType action;

    private bool _advanced;

    void OnEnable()
    {
        _advanced = false;
    }

    void Update()
    {
        if (_advanced || action != ActionType.DragAllShapesIntoArea || PopupTutorials.Instance == null || PopupTutorials.Instance.ActiveTutorial == null)
        {
            return;
        }

        BoxCollider area = GetComponent<BoxCollider>();
        if (area == null || ShapeManager.Instance == null || ShapeManager.Instance.shapeCanvas == null || ShapeManager.Instance.shapeCanvas.shapes.Count == 0)
        {
            return;
        }

        foreach (GameObject shape in ShapeManager.Instance.shapeCanvas.shapes)
        {
            if (!area.bounds.Contains(shape.transform.position))
            {
                return;
            }
        }

        _advanced = true;
        PopupTutorials.Instance.NextPressed();
    }
}
