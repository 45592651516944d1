/*
 * Spins this object from horizontal mouse or touch drags. A drag counts only after the press has
 * lasted more than 0.25 seconds and only if it didn't start over GUI. After release the spin eases
 * to a stop.
 */
using UnityEngine;

public class ObjectSpinner : MonoBehaviour {

	public bool useY;

	private Vector3 theSpeed;
	private Vector3 avgSpeed;
	private Controller theController;
	private bool fingerDown;
	private float touchLimiter;
	private float rotationSpeed = 10f;

	void Start(){
		theController = Controller.Instance;
	}

	void Update(){
		if(fingerDown){
			touchLimiter += Time.deltaTime;
		}
		if(Input.GetMouseButtonDown(0) && !theController.usingGUI){
			fingerDown = true;
			touchLimiter = 0f;
		}
		if(Input.GetMouseButtonUp(0)){
			fingerDown = false;
		}

		if(Input.GetMouseButton(0) && touchLimiter > 0.25f && !theController.usingGUI){
			// Dragging 0.5 units of Mouse X gives a speed of -0.5, which turns the object -5
			// degrees that frame.
			theSpeed = new Vector3(-Input.GetAxis("Mouse X"), 0f, 0f);
			avgSpeed = Vector3.Lerp(avgSpeed, theSpeed, Time.deltaTime * 5f);
		} else {
			// With no active drag, each frame keeps 90% of the last speed, which gives the spin
			// its coasting.
			theSpeed = Vector3.Lerp(theSpeed, Vector3.zero, 0.1f);
		}

		if(!useY){
			transform.Rotate(0f, theSpeed.x * rotationSpeed, 0f);
		} else {
			transform.Rotate(0f, 0f, theSpeed.x * rotationSpeed);
		}
	}
}
