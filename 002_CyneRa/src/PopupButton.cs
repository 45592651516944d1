/*
 * Serializable inspector data for one popup button: its text keys, icon, colour and click
 * delegate.
 */
using UnityEngine;

[System.Serializable]
public class PopupButton
{
	public string title;
	public string iconName;
	public int iconWidth;
	public int iconHeight;
	public Color innerColour;
	public string labelKey;
	public string extendedLabelKey;
	public string customLabel;
	public EventDelegate onClick;
	[HideInInspector] public bool active = true;
}
