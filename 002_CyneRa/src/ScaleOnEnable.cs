/*
 * Makes an object pop in each time it is enabled. It starts at zero scale, plays a pitched whoosh
 * and tweens up to full size.
 */
using System;
using DarkTonic.MasterAudio;
using DG.Tweening;
using UnityEngine;

public class ScaleOnEnable : MonoBehaviour
{
	private void OnEnable()
	{
		base.transform.localScale = Vector3.zero;
		// The pitch is random between 1.1 and 1.88, so repeated pops sound slightly different.
		MasterAudio.PlaySoundAndForget("Woosh", 1f, new float?(UnityEngine.Random.Range(1.1f, 1.88f)), 0f, "Woosh4", null);
		base.transform.DOScale(1f, 0.75f).SetEase(Ease.OutBack);
	}

	private void OnDisable()
	{
		// Stops the scale tween so it does not keep running while the object is disabled.
		base.transform.DOKill(false);
	}
}
