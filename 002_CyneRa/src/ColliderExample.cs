/*
 * Each frame clears blocks around this object's position in the PolygonGenerator's blocks grid and
 * flags the generator to update when any block changed.
 */
using UnityEngine;

public class ColliderExample : MonoBehaviour {
	public GameObject terrain;
	PolygonGenerator tScript;
	public bool circular;
	public int size = 4;

	void Start () {
		// get the terrain script very quickly
		tScript = terrain.GetComponent("PolygonGenerator") as PolygonGenerator;
	}
	
	void Update () {
		bool updated = false;
		for( int i = 0; i < size; i++ ) {
			for( int j = 0; j < size; j++ ) {
				if( circular ) {
					// Integer division: with size 4 the offsets run -2 to 1 and the radius is 4/3
					// = 1, so only cells within distance 1 are cleared.
					if( Vector2.Distance(new Vector2(i-size/2,j-size/2), Vector2.zero) <= size/3 && RemoveBlock(i - size/2,j - size/2)) {
						updated = true;
					}
				} else {
					if( RemoveBlock(i - size/2,j - size/2) ) {
						updated = true;
					}
				}
			}
		}
		if( updated ) {
			tScript.update = true;
		}
	}
	bool RemoveBlock (float offsetX, float offsetY) {
		int x = Mathf.RoundToInt(transform.position.x + offsetX);
		// The cell is taken one unit above the position; out-of-range or already-empty cells
		// return false.
		int y = Mathf.RoundToInt(transform.position.y + 1 + offsetY);
		if(x < tScript.blocks.GetLength(0) && y < tScript.blocks.GetLength(1) && x >= 0 && y >= 0 && tScript.blocks[x,y] != 0) {
			tScript.blocks[x,y] = 0;
			return true;
		}
		return false;
	}
}
