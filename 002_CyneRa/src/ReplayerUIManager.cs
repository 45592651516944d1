/*
 * Owns the replay UI pages, stored in a dictionary from page enum to UI unit, and routes score,
 * comment, description and button updates to the right unit. Showing one page hides all the
 * others. Each typed helper casts its dictionary entry with as, so an entry of the wrong type
 * comes back null. CurrentReplayerState reads the newest undo state of the replay canvas.
 */
using UnityEngine;

public class ReplayerUIManager : MonoBehaviour
{
	public ReplayerUIDictionary replayerUIDictionary;

	[SerializeField]
	private UIPanel _rootPanel;

	#region Getter

	public bool IsDisplaying
	{
		get
		{
			// Visibility follows the root panel's own active flag, not its parents'.
			return _rootPanel.gameObject.activeSelf;
		}
	}

	public ShapeCanvas ReplayerShapeCanvas
    {
        get
        {
            return ReplayManager.Instance.display.canv;
        }
    }

	public DesignEditorState CurrentReplayerState
    {
        get
        {
			// The newest replay state is the last entry on the replay canvas's undo stack. It is
			// null when the canvas or the stack is missing or empty.
			if(ReplayerShapeCanvas && ReplayerShapeCanvas.undoStates != null && ReplayerShapeCanvas.undoStates.Count > 0)
			{				
				return ReplayerShapeCanvas.undoStates[ReplayerShapeCanvas.undoStates.Count - 1];
			}
			return null;
        }
    }

	#endregion

	#region Core UI

	public void SetGlobalReplayerUI(bool to)
	{
		_rootPanel.gameObject.SetActive(to);
	}

	public void SetReplayerUIPage(ReplayerUIPage page, bool to = true)
	{
		// Showing a page hides every other page. Hiding touches only the given page.
		if (to)
		{
			foreach (var pair in replayerUIDictionary)
			{
				if (pair.Key == page)
				{
					pair.Value.SetDisplay(true);
				}
				else
				{
					pair.Value.SetDisplay(false);
				}
			}
		}
		else
		{
			replayerUIDictionary[page].SetDisplay(false);
		}
	}

	public void CloseAllPage()
	{
		foreach (var pair in replayerUIDictionary)
		{
			pair.Value.SetDisplay(false);
		}
	}

	public void SetPlayPauseButton(bool playing)
	{
		(replayerUIDictionary[ReplayerUIPage.ReplayUI] as ReplayUIUnit).playPauseButton.SetState(playing ? "pause" : "play");
	}

	public void SetSpinButton(bool spinning)
	{
		(replayerUIDictionary[ReplayerUIPage.ReplayUI] as ReplayUIUnit).spinButton.SetState(spinning ? "pause" : "play");
	}

	#endregion

	public void InitReplayerUI()
	{
		foreach (var pair in replayerUIDictionary)
		{
			pair.Value.InitUI();
		}
	}

	public void UpdateCurrentStepScore(float score)
	{
		(replayerUIDictionary[ReplayerUIPage.LearnUI] as ReplayLearnUIUnit).UpdateScoreLabel(score);
	}

	public void UpdateTotalScore(int score, int lives, float timeRemaining)
	{
		(replayerUIDictionary[ReplayerUIPage.LearnFinishUI] as ReplayerFinishUIUnit).UpdateTotalScore(score, lives, timeRemaining);
	}

	public void UpdateReplaySlider()
	{
		(replayerUIDictionary[ReplayerUIPage.ReplayUI] as ReplayUIUnit).UpdateReplaySlider();
	}

	public void ShowComment(string text)
	{
		(replayerUIDictionary[ReplayerUIPage.LearnUI] as ReplayLearnUIUnit).ShowComment(text);
	}

	public void HideComment()
	{
		if (CommentVisible())
		{
			(replayerUIDictionary[ReplayerUIPage.LearnUI] as ReplayLearnUIUnit).HideComment();
		}
	}

	public void DestroyCommenter()
	{
		(replayerUIDictionary[ReplayerUIPage.LearnUI] as ReplayLearnUIUnit).DestroyCommenter();
	}

	public ReplayLearnUIUnit GetLearnUI()
	{
		return (replayerUIDictionary[ReplayerUIPage.LearnUI] as ReplayLearnUIUnit);
	}

	public ReplayerFinishUIUnit GetFinishUI()
	{
		return (replayerUIDictionary[ReplayerUIPage.LearnFinishUI] as ReplayerFinishUIUnit);
	}

	public void UpdateDescriptionLabel(ReplayActionInfo rai)
	{
		var r = (replayerUIDictionary[ReplayerUIPage.LearnUI] as ReplayLearnUIUnit);
		// The description is cleared with null when no replay state exists, whatever rai holds.
		if (CurrentReplayerState != null)
        {
			r.UpdateDescriptionLabel(rai);
		}
        else
        {
			r.UpdateDescriptionLabel(null);
		}
	}

	public void UpdateUsername(string username)
	{
		(replayerUIDictionary[ReplayerUIPage.ReplayUI] as ReplayUIUnit).UpdateUsername(username);
	}

	public bool CommentVisible()
	{
		// Returns false when the dictionary is empty or the LearnUI entry is missing or of another
		// type.
		if (replayerUIDictionary.Count > 0)
		{
			var r = (replayerUIDictionary[ReplayerUIPage.LearnUI] as ReplayLearnUIUnit);
			if (r)
			{
				return r.commentObject.activeSelf;
			}
		}

		return false;
	}
}
