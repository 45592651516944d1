/*
 * Tracks the player's to-do tasks in two lists: an onboarding set built from locally stored task
 * definitions and user progress, and a server-supplied set that expires after a countdown.
 * Gameplay code reports actions through the DidTask overloads, which use the onboarding list until
 * hasCompletedOnboardingTasks is set and the server list after that. Reports advance progress, and
 * a task that reaches its target shows a completion popup; collecting the reward marks it done,
 * saves onboarding tasks and can end onboarding. Server rows of onboarding progress are staged by
 * PrepareOnboardingUserTasksForSave and merged into local records by SaveOnboardingUserTasks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using DarkTonic.MasterAudio;
using Firebase.Auth;
using UnityEngine;
using UnityEngine.UI;
using Random = UnityEngine.Random;

public class TODOList : MonoBehaviour
{
	/// <summary>
	/// Assigned in Awake so other code can reach the component statically; a later Awake replaces
	/// it.
	/// </summary>
	public static TODOList Instance;

	public TODOListUI ui;

    /// <summary>
    /// Loaded on the first LoadOnboardingTasksForUser call and reused by later calls.
    /// </summary>
    private DataModelTODOTask[] _onboardingTaskData;

	public TODOTask[] onboardingTasks;
	public bool hasCompletedOnboardingTasks;

	public TODOTask[] tasks;
	public bool hasExpiry;
	/// <summary>
	/// Measured on the realtimeSinceStartup clock, not wall-clock time; set by AddTasks from the
	/// first task row.
	/// </summary>
	public float expiresAt;

    /// <summary>
    /// Holds staged server rows between PrepareOnboardingUserTasksForSave and
    /// SaveOnboardingUserTasks.
    /// </summary>
    private Dictionary<string, System.Object>[] _tempOnboardingUserTasks;

	public enum Objective
	{
		DesignLike,
		DesignComment,
		FollowUser,
		RainbowCard,
		MazeWorldRecord,
		SecondsOnDesign,
		ShareMission,
		ColoursInDesign,
		ImportDesign,
		ProTrainingScore,
		EnterTrainingLab,
		CompleteChallenge,
		CompleteChallengeCourse,
		BuildRocket,
		EnterCompetition,
		MazeManiaTutorial,
		MazeTop5,
		ReachLevel,
		WatchVideo,
		ShareMaze,
		SaveLook,
		DrawShape,
		SpecialEffect,
		DesignReplay,
		AddTitleDescription,
    }

	void Awake ()
	{
		Instance = this;
	}

	void Update ()
	{
		// The countdown runs only while logged in with a server task list; onboarding tasks never
		// expire.
		if (SocialManager.Instance.m_bIsLoggedIn && tasks != null) {
			if (hasExpiry) {
				float remainingSec = expiresAt - Time.realtimeSinceStartup;
				// For example, 3725 seconds left shows as 1 h 2 min 5 s.
				ui.UpdateTimeRemaining (TimeSpan.FromSeconds (remainingSec).Hours, TimeSpan.FromSeconds (remainingSec).Minutes, TimeSpan.FromSeconds (remainingSec).Seconds);
				// TasksExpired clears hasExpiry, so expiry fires once per task assignment.
				if (Time.realtimeSinceStartup >= expiresAt) {
					TasksExpired ();
				}
			}
		}
	}

	public void ClearTasks ()
	{
		tasks = null;
        onboardingTasks = null;
		ui.ClearTasks ();
	}

    public void LoadOnboardingTasksForUser()
    {
        if( _onboardingTaskData == null)
            _onboardingTaskData = MakerAssets.Instance.GetOnboardingTasks();

        onboardingTasks = new TODOTask[_onboardingTaskData.Length];
        int index = 0;
        foreach (DataModelTODOTask data in _onboardingTaskData)
        {
            // With no stored user record, the task starts at zero progress and not done.
            DataModelUserTODOTask user = MakerAssets.Instance.GetUserTODOTaskForTaskId(data.id);
            onboardingTasks[index] = new TODOTask(data.id,
                                                  data.title,
                                                  data.objective,
                                                  data.points,
                                                  data.iValue,
                                                  data.sValue,
                                                  user != null ? user.progress : 0,
                                                  data.cumulative,
                                                  data.parentId,
                                                  user != null ? user.done : false,
                                                  data.iconType);
            index++;
        }

        // The array is built even after onboarding, because RewardCollected and
        // IsParentTaskComplete still read it.
        if (!hasCompletedOnboardingTasks)
            ui.FillTasks(onboardingTasks);
    }

    public void PrepareOnboardingUserTasksForSave(Dictionary<string, System.Object>[] taskDatas)
    {
        _tempOnboardingUserTasks = taskDatas;
    }

    public void SaveOnboardingUserTasks()
    {
        // Does nothing unless rows were staged; every value is read as a string, and a done value
        // of "t" means true.
        if (_tempOnboardingUserTasks == null)
            return;

        foreach (var taskData in _tempOnboardingUserTasks)
        {
            // check if user task exists
            int taskId = Int32.Parse((string)taskData["todo_task_id"]);
            int progress = Int32.Parse((string)taskData["progress"]);
            bool done = (string)taskData["done"] == "t";
            DateTime updatedAt;
            DateTime record = DateTime.MaxValue;
            // Server times are treated as UTC and shown locally; an unparseable time becomes now,
            // so that row replaces any local record older than five seconds.
            if (DateTime.TryParse((string)taskData["updated_at"], out record))
            {
                updatedAt = DateTime.SpecifyKind(record, DateTimeKind.Utc).ToLocalTime();
            }
            else
            {
                updatedAt = DateTime.Now;
            }

            DataModelUserTODOTask curTODOTask = MakerAssets.Instance.GetUserTODOTaskForTaskId(taskId);
            if (curTODOTask != null)
            {
                // Example: local record at 12:00:00, server row at 12:00:04 keeps the local
                // values; a server row at 12:00:06 overwrites them.
                if (updatedAt > curTODOTask.updatedAt.AddSeconds(5)) // add 5 seconds since saving to server can take 1-2 seconds
                {
                    curTODOTask.isSynced = true;
                    curTODOTask.updatedAt = updatedAt;
                    curTODOTask.progress = progress;
                    curTODOTask.done = done;
                    curTODOTask.Save();
                }
            }
            else
            {
                // No local record yet, so the server row is stored as a new record already marked
                // synced.
                var userTask = new DataModelUserTODOTask()
                {
                    isSynced = true,
                    taskId = Int32.Parse((string)taskData["todo_task_id"]),
                    userId = SocialManager.Instance.m_nUserID,
                    progress = Int32.Parse((string)taskData["progress"]),
                    done = (string)taskData["done"] == "t",
                    updatedAt = updatedAt,
                };
                userTask.Save();
            }
        }

        // Cleared so a second call does not apply the same rows again.
        _tempOnboardingUserTasks = null;
    }

	public void AddTasks (Dictionary<string, System.Object>[] taskDatas)
	{
		// Replaces the whole server list. A missing i_value or parent_id becomes -1 and a missing
		// s_value becomes empty, so such a task completes on any matching report.
		tasks = new TODOTask[taskDatas.Length];
		int index = 0;
		foreach (var taskData in taskDatas) {
            TODOTask task = new TODOTask(Int32.Parse((string)taskData["todo_task_id"]),
                (string)taskData["title"],
                (string)taskData["objective"],
                Int32.Parse((string)taskData["points"]),
                taskData["i_value"] != null ? Int32.Parse((string)taskData["i_value"]) : -1,
                taskData["s_value"] != null ? (string)taskData["s_value"] : "",
                Int32.Parse((string)taskData["progress"]),
                (string)taskData["cumulative"] == "t",
                taskData["parent_id"] != null ? Int32.Parse((string)taskData["parent_id"]) : -1,
                (string)taskData["done"] == "t",
                (string)taskData["icon_type"]
            );
			tasks [index] = task;

			// start the expiry time
			if (index == 0) {
                DateTime tempTime;
                DateTime.TryParse((string)taskData["time_remaining"], out tempTime);
                TimeSpan t = new TimeSpan(tempTime.Hour, tempTime.Minute, Mathf.Clamp(tempTime.Second+1, 0, 60));
				float tot = (int)t.TotalSeconds;
				expiresAt = Time.realtimeSinceStartup + tot;
				hasExpiry = true;
			}
			index++;
		}

		ui.FillTasks (tasks);
        Debug.Log("added " + tasks.Length + " tasks");
	}

	/// <summary>
	/// These overloads pass 0 or empty strings for unused arguments; an empty actionId turns off
	/// duplicate checks.
	/// </summary>
	public void DidTask (Objective objective)
	{
		DidTask (objective, 0, "", "");
	}

    public void DidTask(Objective objective, int iValue)
    {
        DidTask(objective, iValue, "", "");
    }

    public void DidTask(Objective objective, string sValue)
    {
        DidTask(objective, 0, sValue, "");
    }

    public void DidTask(Objective objective, int iValue, string actionId)
    {
		DidTask (objective, iValue, "", actionId);
    }

    public void DidTask(Objective objective, string sValue, string actionId)
    {
		DidTask (objective, 0, sValue, actionId);
	}

	/// <summary>
	/// Each undone task with a matching objective is handled by kind: counted when iValue is
	/// positive, matched when sValue is set, otherwise completed on any report.
	/// </summary>
	void DidTask (Objective objective, int iValue, string sValue, string actionId)
	{
        TODOTask[] taskList = hasCompletedOnboardingTasks ? tasks : onboardingTasks;
        if (taskList == null)
            return;

		for (int i=0; i<taskList.Length; i++) {
			if (!taskList [i].done && taskList [i].objective == objective) {
                if (taskList[i].iValue > 0)
                {
                    // if the task has actionable id's check to see if we've already logged this task
                    if (!string.IsNullOrEmpty(actionId))
                    {
                        if (taskList[i].actionIds.Contains(actionId))
                        {
                            continue;
                        }
                        taskList[i].actionIds.Add(actionId);
                    }

                    // Cumulative tasks add each report; others keep the highest value seen, so
                    // reports of 3 then 2 leave progress at 3.
                    if (taskList[i].cumulative)
                    {
                        taskList[i].progress += iValue;
                    }
                    else if (iValue > taskList[i].progress)
                    {
                        taskList[i].progress = iValue;
                    }

                    Debug.Log("incrememnting task '" + taskList[i].title +"', now at "+ taskList[i].progress);
                    // The server is sent the raw reported value whether or not local progress
                    // changed.
                    SocialManager.Instance.IncrementTODOTask(taskList[i].TODOTaskId, iValue);

                    // CompleteTask only shows the popup; done stays false until RewardCollected,
                    // so later reports can reach this task again.
                    if (taskList[i].progress >= taskList[i].iValue)
                    {
                        CompleteTask(taskList[i]);
                    }
                    else
                    {
                        ui.RefreshTask(taskList[i]);
                    }
                }
                else if (!string.IsNullOrEmpty(taskList[i].sValue))
                {
                    if (sValue == taskList[i].sValue)
                    {
                        CompleteTask(taskList[i]);
                    }
                }
                else
                {
                    CompleteTask(taskList[i]);
                }
			}
		}
	}

	void CompleteTask (TODOTask task)
	{
        // During onboarding, only tasks the UI reports as active can complete; progress on others
        // is still kept.
        if (!hasCompletedOnboardingTasks && !ui.IsTaskActive(task))
            return;

		Debug.Log ("Completing task '" + task.title+"'");
		ui.ShowCompletePopup (task);
	}

	public void ImportedDesign (GameObject obj)
	{
		DidTask (Objective.ImportDesign);
	}

	/// <summary>
	/// Called after the reward is collected. An onboarding task is saved as a record holding only
	/// ids and the done flag, then the onboarding list is checked to see whether every task is
	/// done.
	/// </summary>
	public void RewardCollected (TODOTask task)
	{
        task.done = true;

        if (!hasCompletedOnboardingTasks)
        {
            var userTask = new DataModelUserTODOTask()
            {
                taskId = task.TODOTaskId,
                userId = SocialManager.Instance.m_nUserID,
                done = true
            };
            userTask.Save();
        }

		ui.CompleteTask (task);

        bool allComplete = true;
        foreach( var taskCheck in onboardingTasks)
        {
            if( !taskCheck.done)
            {
                allComplete = false;
                break;
            }
        }
        
        if (!hasCompletedOnboardingTasks && allComplete)
            CompleteOnboardingTasks();
	}

	/// <summary>
	/// Coroutine that waits one frame at a time until no completion popup is showing.
	/// </summary>
	public IEnumerator ShowNewTasksWhenClear (List<TODOTask> tasks)
	{
		while (ui.currentTaskCompletePopup != null) {
			yield return null;
		}
		ui.ShowNewTasks (tasks);
	}

	/// <summary>
	/// Clears the expired list, then asks the server for a new one when online, or shows the
	/// offline state.
	/// </summary>
	void TasksExpired ()
	{
		print ("task list has expired... refreshing now");
		hasExpiry = false;
		tasks = null;
        ui.ClearTasks();
        if (SocialManager.Instance.m_bIsConnectedToInternet)
        {
            ui.SetState(TODOListUI.UIState.Loading);
            SocialManager.Instance.RefreshTODOTasks(HandleSocialEvents.Instance.gameObject);
		}
        else
        {
            ui.SetState(TODOListUI.UIState.Offline);
        }
    }

    /// <summary>
    /// Compares createdAt with now minus the seconds left before expiry; with 600 s left, anything
    /// created in the last ten minutes counts. Returns false when no expiry is running.
    /// </summary>
    public bool WasCreatedThisTODOAssignment(DateTime createdAt)
    {
        float remainingSec = expiresAt - Time.realtimeSinceStartup;
        DateTime assignmentTime = DateTime.Now.Subtract(TimeSpan.FromSeconds(remainingSec));
        return hasExpiry && createdAt > assignmentTime;
    }

    /// <summary>
    /// Returns true when no onboarding task has the parent id, which includes the -1 used for no
    /// parent.
    /// </summary>
    public bool IsParentTaskComplete(TODOTask task)
    {
        foreach (var t in onboardingTasks)
        {
            if (t.TODOTaskId == (task.parentId))
            {
                return t.done;
            }
        }
        return true;
    }

	public void CompleteOnboardingTasks ()
	{
        // Set first so that later DidTask calls use the server list straight away.
        hasCompletedOnboardingTasks = true;
        SocialManager.Instance.CompleteOnboardingTasks(HandleSocialEvents.Instance.gameObject);
    }

}
