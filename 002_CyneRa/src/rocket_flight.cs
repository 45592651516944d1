/*
 * Each frame sets a gentle floating motion: local position, pitch and roll follow sines of elapsed
 * time while yaw keeps increasing.
 */
using UnityEngine;

public class rocket_flight : MonoBehaviour {
	
	private Vector3 pos = new Vector3(0f, 0f, 0f);
	private Vector3 rot = new Vector3(0f, 0f, 0f);
	private float t = 0f;
	
	void Start () {
	}
	
	void Update () {
		t += Time.deltaTime;
		
		pos.x = 2.4f + 0.1f * Mathf.Sin(t * 0.2f);
		pos.y = 1f + 0.2f * Mathf.Sin(t * 0.5f);
		pos.z = 0.1f * Mathf.Sin(t * 0.08f);
		
		// Yaw grows by one degree per second, because Euler angles are in degrees.
		rot.y += Time.deltaTime;
		rot.x = 90f + 15f* Mathf.Sin(t * 0.5f);
		rot.z = 15f* Mathf.Sin(t * 0.3f);
		
		transform.localPosition = pos;
		transform.localEulerAngles = rot;
	}
}
