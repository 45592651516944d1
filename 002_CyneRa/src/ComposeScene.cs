using UnityEngine;

/// <summary>
/// Scene script with no behaviour; Start and Update are empty.
/// </summary>
public class ComposeScene : MonoBehaviour {

	// Use this for initialization
	void Start () {
		
	}
	
	// Update is called once per frame
	void Update () {
		
	}
}
