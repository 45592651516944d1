/*
 * Hides the visible panel when a click falls outside its collider bounds, except when the hovered
 * object is listed in buttonsToSkip or sits on the Popups layer.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;

public class GenericEventHandler : MonoBehaviour {
	public List<GameObject> buttonsToSkip;
	[HideInInspector]
	public PanelSlider visiblePanel;
	
	public static GenericEventHandler Instance;
	
	void Awake () {
		Instance = this;
	}
	
	void Start () {
		UICamera.onClick += OnClick;
	}
	
	void OnDestroy () {
		UICamera.onClick -= OnClick;
	}
	
	void OnClick (GameObject go) {
		if (visiblePanel && visiblePanel.panelCollider && !buttonsToSkip.Contains (UICamera.hoveredObject) && UICamera.hoveredObject.layer != LayerMask.NameToLayer ("Popups")) {
			// Taking z from the collider's own centre makes the containment test depend only on
			// the hit's x and y.
			Vector3 lastPoint = new Vector3 (UICamera.lastHit.point.x, UICamera.lastHit.point.y, visiblePanel.panelCollider.bounds.center.z);
			if (!visiblePanel.panelCollider.bounds.Contains (lastPoint)) {
				visiblePanel.ForceHide ();
				// Clearing it stops later clicks from acting until a panel is assigned again.
				visiblePanel = null;
			}
		}
	}
}
