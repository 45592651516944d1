/*
 * Fills the focused UIInput with random entries from words joined by spaces, then submits it.
 * Afterwards it deactivates itself so the controller's search no longer finds it.
 */
using UnityEngine;
using System;

public class AutotestTaskInput : AutotestTask
{
	public string[] words;

	public override void DoAutotestTask(Action completion, AutotestLogger logger)
	{
		UIInput input = UIInput.selection;

		if (input != null)
		{
			string sInput = GetRandomInput();
            UnityEngine.Debug.Log("TESTBOT: Text input: " + sInput);
            input.value = sInput;
			input.Submit();
			input.HideTouchScreenKeyboard();
		}
		this.gameObject.SetActive(false);
		completion();
	}

	private string GetRandomInput()
	{
		string input = string.Empty;

		// The integer upper bound is exclusive, so 0 to 4 words; zero submits an empty string.
		int numOfWords = UnityEngine.Random.Range(0, 5);
		for (int i = 0; i < numOfWords; ++i)
		{
			input += ((input.Length > 0) ? " " : "") + words[UnityEngine.Random.Range(0, words.Length)];
		}

		return input;
	}
}
