/*
 * Runs one random automated action on the workspace panel. It either taps the tools tab, taps a
 * random background colour button, or types a random size into the platform width or height input.
 * Each branch first slides the test finger pointer to the target and acts only in the pointer's
 * callback, which then calls completion.
 */
using System;
using UnityEngine;

public class AutotestTaskWorkspacePanel: AutotestTask
{
	public LayerMask layerMask;
	
	public override void DoAutotestTask(Action completion, AutotestLogger logger)
	{
		// Range(0, 101) yields 0..100, or 101 values. Values 0..25 (26 of them) tap the tools tab,
		// 26..85 (60) tap a colour button, and 86..100 (15) edit a size input.
		int probability = UnityEngine.Random.Range(0,100+1);
		if(probability<=85)
		{
			GameObject buttonToPress = probability<=25 ? ReferenceManagerStart.Instance.toolsTabButton.gameObject : ReferenceManagerStart.Instance.bgColorButtons[UnityEngine.Random.Range(0, ReferenceManagerStart.Instance.bgColorButtons.Length)].gameObject;
			
			Vector3 buttonPosition = NGUITools.FindCameraForLayer(buttonToPress.gameObject.layer).WorldToScreenPoint(buttonToPress.transform.position);
			
			buttonPosition = ReferenceManagerSplash.Instance.popupsCamera.ScreenToWorldPoint(buttonPosition);
			AutotestController.Instance.MoveFingerPointerToPosition(buttonPosition, delegate()
			{
				Vector3 bPos2 = NGUITools.FindCameraForLayer(buttonToPress.gameObject.layer).WorldToScreenPoint(buttonToPress.transform.position);
				NGUITools.FindCameraForLayer(buttonToPress.gameObject.layer).GetComponent<UICamera>().SimulateFullTouchAtPosition(bPos2);
				
				completion();
			});
		}
		else
		{
			UIInput inp;
			if(UnityEngine.Random.Range(0,2)==0)
				inp = DesignManager.Instance.resizePlatformControlUI.platformWidthInput;
			else
				inp = DesignManager.Instance.resizePlatformControlUI.platformHeightInput;
			
			Vector3 buttonPosition = NGUITools.FindCameraForLayer(inp.gameObject.layer).WorldToScreenPoint(inp.transform.position);
			
			buttonPosition = ReferenceManagerSplash.Instance.popupsCamera.ScreenToWorldPoint(buttonPosition);
			AutotestController.Instance.MoveFingerPointerToPosition(buttonPosition, delegate()
			{

				// Range(0,200) gives 0..199. Only the chosen input is rewritten, but all three
				// inputs are passed to SetPlatformSizeFromInputs, so the other sizes are reapplied
				// from their current text.
				inp.value = UnityEngine.Random.Range(0,200).ToString();
				DesignManager.Instance.SetPlatformSizeFromInputs(DesignManager.Instance.resizePlatformControlUI.platformHeightInput, DesignManager.Instance.resizePlatformControlUI.platformWidthInput, DesignManager.Instance.resizePlatformControlUI.platformDepthInput);
				completion();
			});
		}
	}
}
