using UnityEngine;
using System;
using System.Collections.Generic;
using SmartLocalization;

/* PopupTutorial.cs
 * 
 * A very generic tutorial that complies and moves the user between pages based on
 * merely the amount of items within the List GameObject called Steps. 
 * */

// Serializable class represents a Panel and something that might get toggled on 
// It really is only a panel, but in the case of the people ascii characters,
// there also are more panels. 
[Serializable]
public class Step
{
	public GameObject panel;
	public GameObject[] buttonsToHighlight;
}

[Serializable]
public class PopupTutorial
{
	public GameObject rootPanel;
	public string name;

	public EventDelegate onStart;
	public EventDelegate onNext;
	public EventDelegate onComplete;

	public List<Step> steps = new List<Step>();
	public bool requiresOverlay;
	public List<string> showControls = new List<string>();
	public bool hideShapeControls;
	public bool lockMovement;
	public bool lockCameraOrbit;
	public bool lockCameraZoom;
	public bool lockCameraRotate;
	public bool lockCameraPan;
	public bool lockResetCamera;
	public bool lockZoomToShape;
	public List<int> lockShapeIds = new List<int>();
	public bool unlocked;
	public Challenge challenge;
}
