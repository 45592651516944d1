/*
 * Picks one of three menu actions at random on each pass and reports completion after the chosen
 * tap.
 */
using UnityEngine;
using System;

public class AutotestTaskMenu : AutotestTask
{
    public UniflowGallery uniflow;

    public override void DoAutotestTask(Action completion, AutotestLogger logger)
    {
        // Range(0, 101) yields 0 to 100, so this branch runs with chance 34/101, about 34%. The
        // second roll leaves about 14% for the Me tab and about 52% for a random thumbnail.
        if (UnityEngine.Random.Range(0, 101) <= 33)
        {
            // The pointer moves to the world origin before the selected thumbnail is clicked.
            AutotestController.Instance.MoveFingerPointerToPosition(Vector3.zero, new Action(() =>
            {
                uniflow.SelectedThumbnailClicked();
                completion();
            }));
        }
        else if (UnityEngine.Random.Range(0, 101) <= 20)
        {
            // The pointer goes to the tab's world position unconverted, while the tap uses the
            // tab's screen point from its own UI camera.
            AutotestController.Instance.MoveFingerPointerToPosition(HomeMenu.Instance.meTab.transform.position, new Action(() =>
            {
                var point = NGUITools.FindCameraForLayer(HomeMenu.Instance.meTab.gameObject.layer).WorldToScreenPoint(HomeMenu.Instance.meTab.transform.position);
                NGUITools.FindCameraForLayer(HomeMenu.Instance.meTab.gameObject.layer).GetComponent<UICamera>().SimulateFullTouchAtPosition(point);
                completion();
            }));
        }
        else
        {
            // An empty thumbnails list ends the pass at once.
            if (uniflow.thumbnails.Count == 0)
            {
                completion();
                return;
            }
            int rdm = UnityEngine.Random.Range(0, uniflow.thumbnails.Count);

            // The thumbnail position goes through the camera on uniflow's root to screen space,
            // then into popups camera world space, with z cleared for the pointer.
            var point = uniflow.transform.root.GetComponent<Camera>().WorldToScreenPoint(uniflow.thumbnails[rdm].transform.position);
            var point2 = ReferenceManagerSplash.Instance.popupsCamera.ScreenToWorldPoint(point);
            point2.z = 0;
            AutotestController.Instance.MoveFingerPointerToPosition(point2, new Action(() =>
            {
                uniflow.thumbnails[rdm].OnClickEvent();
                completion();
            }));
        }
    }
}
