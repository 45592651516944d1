using UnityEngine;

public class UtilityScript : MonoBehaviour {
	// Use this for initialization
	void Start () {
		// Find skips inactive objects, so Undo and Redo must be active when Start runs.
		GameObject.Find("Undo").GetComponent<UIButton>().isEnabled = false;
		GameObject.Find("Redo").GetComponent<UIButton>().isEnabled = false;
	}
	
	// Update is called once per frame
	void Update () {
	}
}
