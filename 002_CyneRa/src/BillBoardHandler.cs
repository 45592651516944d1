/*
 * A billboard component whose loading indicator spins from Awake until GetImage has SocialManager
 * fetch a texture for a location. The handler then takes the texture out of the shared dictionary
 * and shows it on the mesh's second material.
 */
using System.Collections;
using UnityEngine;

public class BillBoardHandler : MonoBehaviour
{
	public MeshRenderer meshRenderer;
	public GameObject	loadingIndicator;

	void Awake()
	{
		// In RotateBy a z of 1 is one full turn, so the indicator makes one local turn every 10
		// seconds, looping linearly.
		iTween.RotateBy(loadingIndicator, iTween.Hash("z", 1, "time", 10, "islocal", true, "easetype", "linear", "looptype", "loop"));
	}

	public void GetImage(string url)
	{
		StartCoroutine(_GetImage(url));
	}

	IEnumerator _GetImage(string location)
	{
		yield return StartCoroutine(SocialManager.Instance.LoadTexturePerformQuery(location, "", 2, true, ""));
		Texture2D tex = SocialManager.Instance.m_dRequestedTextures[location];
		// Removing the entry means the shared dictionary no longer holds this location once the
		// texture is handed over.
		SocialManager.Instance.m_dRequestedTextures.Remove(location);
		if (tex != null)
		{
			loadingIndicator.SetActive(false);
			meshRenderer.materials[1].mainTexture = tex;
		}
	}
}
