/*
 * Polls each frame until an UMAData is present, hands it to the scene's UMACustomization, runs
 * AvatarSetup once and then removes itself.
 */
using UnityEngine;
using UMA;

public class UMADataFeeder : MonoBehaviour {

	public UMAData d;

	private bool passedData = false;

	private UMACustomization cust;

	void Start(){
		cust = GameObject.Find("UMACustomization").GetComponent<UMACustomization>();
	}

	void Update () {
		if(d == null){
			d = GetComponent<UMAData>();
		}
		if(!passedData && d != null){
			passedData = true;
			cust.umaData = d;
			cust.AvatarSetup();
			Destroy(this);
		}
	}
}
