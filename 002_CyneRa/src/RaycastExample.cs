using UnityEngine;

/// <summary>
/// Each frame, casts a ray towards the target and fills the block just outside the surface it hits.
/// </summary>
public class RaycastExample : MonoBehaviour {
	public GameObject terrain;
	PolygonGenerator tScript;
	LayerMask layerMask = 1 << 0;
	public GameObject target;
	
	void Start () {
		// get the terrain script very quickly
		tScript = terrain.GetComponent("PolygonGenerator") as PolygonGenerator;
	}
	
	void Update () {
		RaycastHit hit;
		float distance = Vector3.Distance(transform.position, target.transform.position);
		
		// fire ray from position pinting at target
		if( Physics.Raycast(transform.position, (target.transform.position - transform.position).normalized, out hit, distance, layerMask) ) {
			
			// draw the line red.
			Debug.DrawLine (transform.position, hit.point, Color.red);
			
			// move the hit-point by the normal by a value
			Vector2 pos = new Vector2(hit.point.x, hit.point.y);
			// Stepping half a unit along the normal moves the point off the surface into the empty
			// cell in front of it.
			pos += new Vector2(hit.normal.x, hit.normal.y) * 0.5f;
			
			// draw a new line from the hit-position to the moved (x,y) and original z
			Debug.DrawLine (hit.point, new Vector3(pos.x, pos.y, hit.point.z), Color.magenta);
			
			// set the block at the moved hit-point
			tScript.blocks[Mathf.RoundToInt(pos.x-0.5f), Mathf.RoundToInt(pos.y+0.5f)] = 1;
			// The array write alone does not redraw the terrain; this flag requests the rebuild.
			tScript.update = true;
		} else {
			// if didn't hit the tjing, draw a blue ray
			Debug.DrawLine (transform.position, target.transform.position, Color.blue);
		}
	}
}
