/*
 * Loads the level named by levelName 0.1 seconds after Start.
 */
using UnityEngine;

public class ContinueImmediately : MonoBehaviour {

	public string levelName;

	void Start()
	{
		Invoke("LoadLevel", 0.1f);
	}

	void LoadLevel()
	{
		Application.LoadLevel(levelName);
	}
}
