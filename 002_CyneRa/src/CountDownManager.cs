/*
 * Plays a countdown by starting one particle system per second from a list, counting down through
 * the entries, then the "GO" effect at index 10, then an optional callback. One static instance is
 * kept, and any later copy removes this component in Awake. Starting a new countdown stops the one
 * already running.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class CountDownManager : MonoBehaviour
{
	public static CountDownManager Instance;

	// VE + Particle Systems of numbers
	[Header("Component Refs")]
	[SerializeField] private List<ParticleSystem> _partsList = new List<ParticleSystem>();

	private Coroutine _countDownCoroutine;

	private void Awake()
	{
		if (Instance != null)
		{
			Destroy(this);
			return;
		}
		Instance = this;
	}

	public void StartCountDownFrom(int num, Action toDoAfter = null)
	{
		// The upper limit depends on the list size. Zero passes the check: it gives index -1, so
		// the loop is skipped and only "GO" plays.
		if (num > _partsList.Count - 3 || num < 0)
		{
			Debug.LogError("Please Input Valid Num: from 1 to 9");
			return;
		}

		if (_countDownCoroutine != null)
		{
			StopCoroutine(_countDownCoroutine);
			_countDownCoroutine = null;
		}

		_countDownCoroutine = StartCoroutine(CountDownEnumerator(num - 1, toDoAfter));
	}

	IEnumerator CountDownEnumerator(int index, Action toDoAfter)
	{
		int timer = index;
		// For example, num 3 gives index 2, which plays entries 2, 1 and 0, one second apart.
		while (timer >= 0)
		{
			_partsList[timer].Play();
			timer--;
			yield return new WaitForSeconds(1);
		}
		// Play "GO"
		_partsList[10].Play();
		yield return new WaitForSeconds(1);

		toDoAfter?.Invoke();
	}
}
