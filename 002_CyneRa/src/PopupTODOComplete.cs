using UnityEngine;

/// <summary>
/// Shown when a TODO task is done: the player collects the task's reward, which the server
/// confirms (CompleteTODOTask) before the task counts as finished in the TODO list.
/// </summary>
public class PopupTODOComplete : MonoBehaviour
{
    public UILabel titleLabel;
    public UILabel pointsLabel;
    public UIButton collectButton;
    public GameObject loadingIndicator;

    private TODOTask _task;

    public void SetTask(TODOTask task)
    {
        _task = task;
        if (titleLabel != null) titleLabel.text = task.title;
        if (pointsLabel != null) pointsLabel.text = task.points.ToString() + " XP";
        SetWaiting(false);
    }

    /// <summary>The collect button: asks the server for the task's reward.</summary>
    public void CollectReward()
    {
        if (_task == null)
        {
            return;
        }
        SetWaiting(true);
        SocialManager.Instance.CompleteTODOTask(_task.TODOTaskId, HandleSocialEvents.Instance.gameObject);
    }

    public void RewardReceived()
    {
        SetWaiting(false);
        TODOList.Instance.RewardCollected(_task);
        Close();
    }

    /// <summary>The reward was refused or not reached: the player may try again.</summary>
    public void FailedToCollectReward()
    {
        SetWaiting(false);
    }

    public void Close()
    {
        if (TODOList.Instance != null && TODOList.Instance.ui.currentTaskCompletePopup == this)
        {
            TODOList.Instance.ui.currentTaskCompletePopup = null;
        }
        Destroy(gameObject);
    }

    private void SetWaiting(bool waiting)
    {
        if (loadingIndicator != null) loadingIndicator.SetActive(waiting);
        if (collectButton != null) collectButton.isEnabled = !waiting;
    }
}
