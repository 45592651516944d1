/*
 * Counts time from each enable and, once past delay seconds, shows the prompt by scaling it up
 * from zero, plays animPlayName and cross-fades the editor hero's animator. Disabling stops the
 * prompt's tween, hides it and plays animIdleName. ManualPause stops the count without resetting
 * the timer.
 */
using UnityEngine;
using UnityEngine.UI;

public class PromptAfterTime : MonoBehaviour
{
	public float delay = 2f;
	public GameObject prompt;
	public Animator anim;

	public string animPlayName;
	public string animIdleName;


	private bool _active;
	private float _timer;

	private void OnEnable()
	{
		_timer = 0;
	}

	private void OnDisable()
	{
		Hide();
	}

	void Update()
	{
		if (!_active)
		{
			_timer += Time.deltaTime;
			if (_timer > delay)
			{
				Show();
			}
		}
	}

	public void ManualPause()
	{
		_active = true;
	}
	public void ManualResume()
	{
		// Counting resumes unless the prompt is already showing.
		_active = prompt.activeSelf;
	}

	private void Show()
	{
		_active = true;
		anim.Play(animPlayName);
		ReferenceManagerSplash.Instance.editorHero.GetComponent<Animator>().CrossFade("whatever", .25f);

		prompt.transform.localScale = Vector3.zero;
		prompt.SetActive(true);
		iTween.ScaleTo(prompt, iTween.Hash("scale", Vector3.one, "time", .5f, "easetype", "easeOutCirc"));
	}

	private void Hide()
	{
		iTween.Stop(prompt);
		prompt.SetActive(false);
		anim.Play(animIdleName);
		_active = false;
	}
}
