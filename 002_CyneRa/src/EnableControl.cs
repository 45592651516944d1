/*
 * Applies tutorial control settings on enable. With unlock set, it marks the active tutorial
 * unlocked and lifts its orbit, zoom, pan and rotate locks. It adds the listed names to
 * showControls. It always un-hides shape controls, refreshing them only for Shaper designs.
 */
using System.Collections.Generic;
using UnityEngine;

public class EnableControl : MonoBehaviour 
{
	public bool unlock;
    public List<string> enabledControlNames = new List<string>();

	void OnEnable()
	{
		if (unlock)
		{
			PopupTutorials.Instance.ActiveTutorial.unlocked = true;
			PopupTutorials.Instance.ActiveTutorial.lockCameraOrbit = false;
			PopupTutorials.Instance.ActiveTutorial.lockCameraZoom = false;
			PopupTutorials.Instance.ActiveTutorial.lockCameraPan = false;
            PopupTutorials.Instance.ActiveTutorial.lockCameraRotate = false;
        }

        if(enabledControlNames.Count > 0)
        {
            // List.AddRange keeps duplicates, so every enable appends the names again.
            PopupTutorials.Instance.ActiveTutorial.showControls.AddRange(enabledControlNames);
        }

        PopupTutorials.Instance.ActiveTutorial.hideShapeControls = false;

        ShapeManager.Instance.hideShapeControls = false;
        if(ShapeManager.Instance.GetDesign().designType == EnuDesignType.Shaper)
        {
            ShapeManager.Instance.RefreshShapeControls();
        }
    }
}
