/*
 * Taps a random button on the open popup. When no popup is showing, it deactivates the popup task
 * object and completes.
 */
using UnityEngine;
using System.Collections.Generic;
using System;

public class AutotestTaskPopup : AutotestTask
{
    public LayerMask layerMask;

    public override void DoAutotestTask(Action completion, AutotestLogger logger)
    {
        // If both kinds of popup are open, CurrentPopup is used.
        if ((PopupManager.Instance.CurrentPopup != null) || (PopupManager.Instance.currentTextPopup != null))
        {
                List<UIButtonSelectable> btns = new List<UIButtonSelectable>();
            if (PopupManager.Instance.CurrentPopup != null)
            {
             
                btns = new List<UIButtonSelectable>(PopupManager.Instance.CurrentPopup.GetComponentsInChildren<UIButtonSelectable>());
                
            }
            else if(PopupManager.Instance.currentTextPopup != null)
            {
                btns = new List<UIButtonSelectable>(PopupManager.Instance.currentTextPopup.GetComponentsInChildren<UIButtonSelectable>());
            }
            // A popup without UIButtonSelectable children ends the pass without a tap.
            if (btns.Count == 0)
            {
                completion();
                return;
            }
            var buttonToPress = btns[UnityEngine.Random.Range(0, btns.Count)].gameObject;
            if (buttonToPress == null)
            {
                UnityEngine.Debug.Log("Buttontopress was null");
                return;
            }
                var point = NGUITools.FindCameraForLayer(buttonToPress.gameObject.layer).WorldToScreenPoint(buttonToPress.transform.position);
                point = ReferenceManagerSplash.Instance.popupsCamera.ScreenToWorldPoint(point);
                // On arrival, the screen point is recomputed because the button may have moved
                // during the finger move. Any exception from the touch is swallowed, so completion
                // still runs.
                AutotestController.Instance.MoveFingerPointerToPosition(point, new Action(() =>
                {
                    try
                    {
                        var point2 = NGUITools.FindCameraForLayer(buttonToPress.gameObject.layer).WorldToScreenPoint(buttonToPress.transform.position);
                        NGUITools.FindCameraForLayer(buttonToPress.gameObject.layer).GetComponent<UICamera>().SimulateFullTouchAtPosition(point2);
                    }
                    catch { }
                    completion();
                }));
        }
        else
        {
            // Deactivating this object removes any AutotestTask on it from the controller's
            // search.
            PopupManager.Instance.popupAutotestTask.SetActive(false);
            completion();
        }
    }
}
