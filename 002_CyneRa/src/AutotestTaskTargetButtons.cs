/*
 * Drives one automated test step that picks a random entry from two button arrays, slides the test
 * finger pointer over it and simulates a full touch there. Null arrays or a null chosen entry are
 * logged and skipped, and completion is still called, so the test run keeps going.
 */
using System;
using UnityEngine;

public class AutotestTaskTargetButtons: AutotestTask
{
	public UIButton[] buttons;
	public UIButtonSelectable[] selectableButtons;
	public LayerMask layerMask;
	
	public override void DoAutotestTask(Action completion, AutotestLogger logger)
	{
		if(buttons==null || selectableButtons == null){
			Debug.LogError((buttons==null?"Buttons is null":"")+", "+(selectableButtons==null?"Selectablebuttons is null":""));
			completion();
			return;
		}

		// Integer Random.Range excludes the maximum, so one index covers both arrays. With 3
		// buttons and 2 selectable buttons the index is 0..4, and index 4 maps to
		// selectableButtons[1].
		int index = UnityEngine.Random.Range(0,buttons.Length+selectableButtons.Length);

		if((index<buttons.Length && buttons[index]==null) || (index>=buttons.Length && selectableButtons[index-buttons.Length]==null)){
			Debug.LogError("Button/selectedbutton: "+index+" is NULL");
			completion();
			return;
		}

		GameObject buttonToPress = index<buttons.Length ? buttons[index].gameObject : selectableButtons[index-buttons.Length].gameObject;

		if(buttonToPress==null){
			Debug.LogError("Selected button press: "+index+" was null");
			completion();
			return;
		}

		// The button's screen point comes from the camera that renders its layer. It is then
		// turned into popups-camera world space, which is the space MoveFingerPointerToPosition
		// receives.
		Vector3 buttonPosition = NGUITools.FindCameraForLayer(buttonToPress.gameObject.layer).WorldToScreenPoint(buttonToPress.transform.position);

		buttonPosition = ReferenceManagerSplash.Instance.popupsCamera.ScreenToWorldPoint(buttonPosition);
		AutotestController.Instance.MoveFingerPointerToPosition(buttonPosition, delegate()
		{
			// The screen point is computed again once the pointer arrives, so the touch uses the
			// button's position at that moment.
			Vector3 bPos2 = NGUITools.FindCameraForLayer(buttonToPress.gameObject.layer).WorldToScreenPoint(buttonToPress.transform.position);
			NGUITools.FindCameraForLayer(buttonToPress.gameObject.layer).GetComponent<UICamera>().SimulateFullTouchAtPosition(bPos2);

			completion();
		});
	}
}
