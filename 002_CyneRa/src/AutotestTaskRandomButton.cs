/*
 * Taps a random visible control anywhere in the scene. It gathers active UIButton,
 * UIButtonSelectable and OnDragShape components and drops invisible ones and the test-control
 * buttons. It then picks one uniformly from the combined set, moves the finger pointer to it,
 * simulates a full touch and writes the control's path and a screenshot to the report.
 */
using UnityEngine;
using System.Collections.Generic;
using System;

public class AutotestTaskRandomButton : AutotestTask
{
    public LayerMask layerMask;

    public override void DoAutotestTask(Action completion, AutotestLogger logger)
    {
        List<UIButton> btns = new List<UIButton>();
        List<UIButtonSelectable> btnsSelectable = new List<UIButtonSelectable>();
        List<OnDragShape> dragShapes = new List<OnDragShape>();

        btns = new List<UIButton>(GameObject.FindObjectsOfType<UIButton>());
        // Iterating backwards keeps each removal from shifting entries not yet visited.
        for (int i = btns.Count - 1; i >= 0; --i)
        {
            // Direct children of the two test control roots are excluded, keeping the bot off its
            // own controls.
            if (btns[i].transform.parent == AutotestController.Instance.testControlsRoot.transform
                || btns[i].transform.parent == AutotestController.Instance.testControlsButtonsRoot.transform)
            {
                btns.Remove(btns[i]);
                continue;
            }

            if (!IsVisible(btns[i].gameObject))
            {
                btns.Remove(btns[i]);
            }
        }

        btnsSelectable = new List<UIButtonSelectable>(GameObject.FindObjectsOfType<UIButtonSelectable>());
        for (int i = btnsSelectable.Count - 1; i >= 0; --i)
        {
            if (!IsVisible(btnsSelectable[i].gameObject))
            {
                btnsSelectable.Remove(btnsSelectable[i]);
            }
        }

        dragShapes = new List<OnDragShape>(GameObject.FindObjectsOfType<OnDragShape>());
        for (int i = dragShapes.Count - 1; i >= 0; --i)
        {
            if (!IsVisible(dragShapes[i].gameObject))
            {
                dragShapes.Remove(dragShapes[i]);
            }
        }

        // With nothing visible, the pass completes without a tap.
        if ((btns.Count + btnsSelectable.Count + dragShapes.Count) == 0)
        {
            completion();
            return;
        }

        // One index spans all three lists in order. Example: 3 buttons, 2 selectables and 4 drag
        // shapes give indices 0 to 8; index 4 maps to btnsSelectable[1] and index 7 to
        // dragShapes[2].
        int rand = UnityEngine.Random.Range(0, btns.Count + btnsSelectable.Count + dragShapes.Count);

        var buttonToPress = rand < btns.Count ? btns[rand].gameObject : (rand >= btns.Count && rand < btns.Count + btnsSelectable.Count ? btnsSelectable[rand - btns.Count].gameObject : dragShapes[rand - btns.Count - btnsSelectable.Count].gameObject);
        if (buttonToPress == null)
        {
            completion();
            return;
        }
        string name = "";

        // Builds the hierarchy path from the object up to its root, each name followed by '/'. For
        // example, Play under Panel under Root gives Root/Panel/Play/.
        GameObject parent = buttonToPress;
        do
        {
            name = parent.name + "/" + name;
            if (parent.transform.parent == null)
                break;
            if (parent.transform.parent.gameObject == null)
                break;

            parent = parent.transform.parent.gameObject;
        } while (true);

        UnityEngine.Debug.Log("TESTBOT: Pressing randomly selected button: " + name);
        var point = NGUITools.FindCameraForLayer(buttonToPress.gameObject.layer).WorldToScreenPoint(buttonToPress.transform.position);
        // For scroll bars, the tap point moves to a random height within the collider: screen y
        // minus half the collider height, plus a random 0 to that height. Example: a height of 200
        // and a roll of 150 shift y by +50.
        if (buttonToPress.GetComponent<UIScrollBar>() != null)
        {
            float rdmYPoint = UnityEngine.Random.Range(0, buttonToPress.GetComponent<BoxCollider>().size.y);

            float wordlPoint = point.y - buttonToPress.GetComponent<BoxCollider>().size.y / 2 + rdmYPoint;
            point.y = wordlPoint;
        }
		point = ReferenceManagerSplash.Instance.popupsCamera.ScreenToWorldPoint(point);

        // The touch goes to the control's screen point, recomputed on arrival. Exceptions from the
        // touch or the report are swallowed, so completion runs either way.
        AutotestController.Instance.MoveFingerPointerToPosition(point, new Action(() =>
        {
            try
            {
                var point2 = NGUITools.FindCameraForLayer(buttonToPress.gameObject.layer).WorldToScreenPoint(buttonToPress.transform.position);
                NGUITools.FindCameraForLayer(buttonToPress.gameObject.layer).GetComponent<UICamera>().SimulateFullTouchAtPosition(point2);
                logger.WriteText("Pressing randomly selected button: " + name);
                logger.WritePicture();

                

            }
            catch
            {

            }
            completion();
        })); 
    }

    /// <summary>
    /// An object counts as visible when its layer has an enabled UI camera and its position is
    /// inside the viewport, edges included. Drag objects and drag scroll views must also lie within
    /// their panel's visible area. A drag scroll view with no scroll view or no panel counts as
    /// hidden.
    /// </summary>
    private bool IsVisible(GameObject obj)
    {
        if (NGUITools.FindCameraForLayer(obj.layer) == null || !NGUITools.FindCameraForLayer(obj.layer).enabled)
        {
            return false;
        }

        Vector3 objPos = NGUITools.FindCameraForLayer(obj.layer).WorldToViewportPoint(obj.transform.position);

        if (objPos.x < 0 || objPos.x > 1 || objPos.y < 0 || objPos.y > 1)
        {
            return false;
        }

        if (obj.GetComponent<UIDragObject>() != null)
        {
            if (!obj.GetComponent<UIDragObject>().panelRegion.IsVisible(obj.transform.position))
            {
                return false;
            }
        }
        else if (obj.GetComponent<UIDragScrollView>() != null)
        {
            UIDragScrollView dragScroll = obj.GetComponent<UIDragScrollView>();
            if (dragScroll.scrollView == null || dragScroll.scrollView.panel == null)
            {
                return false;
            }

            if (!obj.GetComponent<UIDragScrollView>().scrollView.panel.IsVisible(obj.transform.position))
            {
                return false;
            }
        }
        return true;
    }
}
