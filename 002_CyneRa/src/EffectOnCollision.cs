/*
 * Plays a particle system together with a DOTween rotation shake on a chosen transform, using the
 * duration, strength, vibrato and randomness set in the inspector.
 */
using DG.Tweening;
using UnityEngine;

public class EffectOnCollision : MonoBehaviour
{
	public ParticleSystem particleSystem;
	public Transform shakeTransform;
	public float shakeDuration;
	public float shakeStrength;
	public float shakeRandomness;
	public int shakeVibrato;
	
	public void Play()
	{
		particleSystem.Play();
		shakeTransform.DOShakeRotation(
			shakeDuration,
			shakeStrength,
			shakeVibrato,
			shakeRandomness);
	}
}
