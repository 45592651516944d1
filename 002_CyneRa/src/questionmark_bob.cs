using UnityEngine;

public class questionmark_bob : MonoBehaviour {
	// Update is called once per frame
	void Update () {
		// Bobs between heights 2 and 2.2; the absolute sine gives a bounce with a period of about
		// 3.14 seconds.
		transform.localPosition = new Vector3(0f, 2f + (0.2f * Mathf.Abs(Mathf.Sin(Time.timeSinceLevelLoad))), 0f);
	}
}
