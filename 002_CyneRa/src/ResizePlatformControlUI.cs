/*
 * Turns the three platform dimension fields into numeric editors. Awake wires each field's select,
 * submit and deselect events, and EventDelegate.Set replaces any handlers already in those lists.
 * Selecting a field strips its text down to a bare number so the user edits only the value.
 * Submitting or leaving a field passes that input to DesignManager, which does the actual resize.
 */
using System.Text.RegularExpressions;
using UnityEngine;

public class ResizePlatformControlUI : MonoBehaviour
{
	public UIInput platformWidthInput;

	public UIInput platformHeightInput;

	public UIInput platformDepthInput;

	private void Awake()
	{
		// Awake reads all three inputs, so each must be assigned before this component wakes.
		EventDelegate.Set(this.platformWidthInput.onSelect, delegate()
		{
			this.SelectedInput(this.platformWidthInput);
		});
		EventDelegate.Set(this.platformHeightInput.onSelect, delegate()
		{
			this.SelectedInput(this.platformHeightInput);
		});
		EventDelegate.Set(this.platformDepthInput.onSelect, delegate()
		{
			this.SelectedInput(this.platformDepthInput);
		});
		// Submit and deselect both call the same DesignManager method, so pressing enter and
		// clicking away behave the same.
		EventDelegate.Set(this.platformWidthInput.onSubmit, delegate()
		{
			DesignManager.Instance.DeselectedPlatformDimensionInput(this.platformWidthInput);
		});
		EventDelegate.Set(this.platformHeightInput.onSubmit, delegate()
		{
			DesignManager.Instance.DeselectedPlatformDimensionInput(this.platformHeightInput);
		});
		EventDelegate.Set(this.platformDepthInput.onSubmit, delegate()
		{
			DesignManager.Instance.DeselectedPlatformDimensionInput(this.platformDepthInput);
		});
		EventDelegate.Set(this.platformWidthInput.onDeselect, delegate()
		{
			DesignManager.Instance.DeselectedPlatformDimensionInput(this.platformWidthInput);
		});
		EventDelegate.Set(this.platformHeightInput.onDeselect, delegate()
		{
			DesignManager.Instance.DeselectedPlatformDimensionInput(this.platformHeightInput);
		});
		EventDelegate.Set(this.platformDepthInput.onDeselect, delegate()
		{
			DesignManager.Instance.DeselectedPlatformDimensionInput(this.platformDepthInput);
		});
	}

	private void SelectedInput(UIInput input)
	{
		// Keeps the first number in the text, for example "12.5 m" becomes "12.5" and ".75cm"
		// becomes ".75". If the text has no digits, the match is empty and the field is cleared.
		string text = Regex.Match(input.value, "(\\d+(\\.\\d+)?)|(\\.\\d+)").Value;
		input.value = text;
	}

	private void DeselectedInput(UIInput input)
	{
		input.label.supportEncoding = true;
	}
}
