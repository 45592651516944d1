/*
 * Base component for one autotest action. The controller runs the highest-priority active one and
 * waits for its completion callback.
 */
using UnityEngine;
using System;

[System.Serializable]
public class AutotestTask : MonoBehaviour
{
	public int priority;

	public virtual void DoAutotestTask(Action completion, AutotestLogger logger)
	{
		Debug.LogError("[AutotestTask] DoAutotestTask must be overridden");
		completion();
	}
}
