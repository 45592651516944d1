/*
 * Plays an entry animation each time the object is enabled. Effect 1 spins it half a turn on y
 * over 0.5 s; effect 0 grows it from zero with a whoosh sound. One second later a coroutine snaps
 * the transform back to its rest value. Disabling stops the tween and resets the transform too.
 */
using UnityEngine;
using System.Collections;
using DarkTonic.MasterAudio;

public class EffectOnEnable : MonoBehaviour
{
	/// <summary>
	/// 0 = scale up
	/// 1 = rotate
	/// </summary>
	public int effect;

	private TweenPosition _tween;

	void Awake ()
	{
		_tween = GetComponent<TweenPosition>();
	}

	void OnEnable()
	{
		if (effect == 1)
		{
			iTween.RotateBy(gameObject, iTween.Hash("y", -1f, "time", 0.5f));
		}
		else if (effect == 0)
		{
            transform.localScale = 
                Vector3.zero;
			iTween.ScaleTo(gameObject, 
                iTween.Hash("scale", Vector3.one, 
                    "time", 0.75f, "easetype", "easeOutBack",
                    "oncomplete", "ScaleComplete", "oncompletetarget", gameObject));

            MasterAudio.PlaySoundAndForget("Woosh", 1f, UnityEngine.Random.Range(1.1f, 1.88f), variationName: "Woosh4");
		}

		// Runs for both effects; one second is longer than either tween (0.5 s or 0.75 s), so the
		// rest pose is forced even if a tween stops short.
		StartCoroutine(EnsureTweenCompletes(1f));
	}

    IEnumerator EnsureTweenCompletes(float fTime)
    {
        yield return new WaitForSeconds(fTime);
        if (effect == 1)
        {
            transform.rotation = Quaternion.identity;
        }
        else if (effect == 0)
        {
            transform.localScale =
                Vector3.one;
        }
    }

	void OnDisable()
	{
		iTween.Stop(gameObject);
		Destroy(GetComponent<iTween>());
		if(_tween) _tween.enabled = false;
		if (effect == 1)
		{
			transform.rotation = Quaternion.identity;
		}
		else if (effect == 0)
		{
			transform.localScale = Vector3.one;
		}
	}

	/// <summary>
	/// Named as the scale-up's oncomplete callback, so the TweenPosition resumes only after effect
	/// 0 finishes growing.
	/// </summary>
	private void ScaleComplete()
	{
		if (_tween) _tween.enabled = true;
	}
}
