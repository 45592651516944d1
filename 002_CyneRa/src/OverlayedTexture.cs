/*
 * Picks a body-area texture and toggles a visibility flag three times, 0.75 seconds apart, ending
 * hidden. Asking again for the same area is ignored until Clear resets it.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class OverlayedTexture : MonoBehaviour {

	public Texture2D texFace;
	public Texture2D texUpper;
	public Texture2D texLower;
	public Vector3 myTarget;

	public Texture2D currentTex;
	public string currentArea;

	private bool visible = false;

	private int numFlashes;

	public void Clear(){
		StopCoroutine("OneFlash");
		visible = false;
		currentArea = null;
	}

	void OnGUI(){
	}

	public void FlashTex(string area){
		if(area == currentArea) return;

		currentArea = area;
		if(area == "face"){
			currentTex = texFace;
		} else if(area == "upper"){
			currentTex = texUpper;
		} else {
			currentTex = texLower;
		}

		// The flashing is started by name, so stopping by name cancels a running sequence before
		// the new one starts.
		StopCoroutine("OneFlash");
		numFlashes = 3;
		visible = true;
		StartCoroutine("OneFlash");
	}

	IEnumerator OneFlash(){
		yield return new WaitForSeconds(0.75f);
		visible = !visible;
		numFlashes--;
		if(numFlashes > 0){
			StartCoroutine("OneFlash");
		}
	}
}
