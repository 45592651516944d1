/*
 * Drives replay playback controls by flipping the shared play and spin flags on the ReplayManager
 * singleton and then pushing each new flag to the matching ReplayUI button. The singleton owns all
 * playback state, and this component only changes its flags and steps it.
 */
using UnityEngine;

public class ReplayerGrabberManager : MonoBehaviour
{
	public int setTo;


	public void InitReplayerGrabber()
	{
		ReplayManager.Instance.ReplayerUIManager.SetReplayerUIPage(ReplayerUIPage.ReplayUI,true);

		// Admin mode opens paused and every other mode opens playing: whichever flag combination
		// disagrees gets toggled.
		if(ReplayManager.Instance.adminMode && ReplayManager.Instance.IsPlaying)
		{
			ToggleReplay();
		}else if(!ReplayManager.Instance.adminMode && !ReplayManager.Instance.IsPlaying)
		{
			ToggleReplay();
		}
	}

	public void SetPlayPauseReplayer(bool to)
	{
		ReplayManager.Instance.IsPlaying = to;
		ReplayManager.Instance.ReplayerUIManager.SetPlayPauseButton(ReplayManager.Instance.IsPlaying);
	}

	public void ToggleReplay()
	{
		ReplayManager.Instance.IsPlaying = !ReplayManager.Instance.IsPlaying;

		if (ReplayManager.Instance.IsPlaying)
		{
			// Pressing play with no step left rewinds to the start rather than playing nothing.
			if (!ReplayManager.Instance.HasNextStep())
			{
				ResetReplayer();
			}
		}

		ReplayManager.Instance.ReplayerUIManager.SetPlayPauseButton(ReplayManager.Instance.IsPlaying);
	}

	public void ToggleSpin()
	{
		ReplayManager.Instance.isSpinEnabled = !ReplayManager.Instance.isSpinEnabled;

		if (ReplayManager.Instance.isSpinEnabled)
		{
			ReplayManager.Instance.EditorShapeCamOrbit.ActivateConstantRotation(0f);
		}
		else
		{
			ReplayManager.Instance.EditorShapeCamOrbit.StopConstantRotation();
		}

		ReplayManager.Instance.ReplayerUIManager.SetSpinButton(ReplayManager.Instance.isSpinEnabled);
	}

	/// <summary>
	/// Reapplies the current spin flag without flipping it, bringing camera and button back in
	/// line.
	/// </summary>
	public void SetSpin()
	{
		if (ReplayManager.Instance.isSpinEnabled)
		{
			ReplayManager.Instance.EditorShapeCamOrbit.ActivateConstantRotation(0f);
		}
		else
		{
			ReplayManager.Instance.EditorShapeCamOrbit.StopConstantRotation();
		}

		ReplayManager.Instance.ReplayerUIManager.SetSpinButton(ReplayManager.Instance.isSpinEnabled);
	}

	public void ResetReplayer()
	{
		ReplayManager.Instance.ResetReplayer();
	}

	public void SetReplayerStepTo(int stepIndex)
	{
		// Seeking always pauses first, even when the index is rejected.
		ReplayManager.Instance.IsPlaying = false;
		ReplayManager.Instance.ReplayerUIManager.SetPlayPauseButton(ReplayManager.Instance.IsPlaying);

		// Valid indices run from 0 to TotalReplayerStep inclusive. The replay then walks one step
		// at a time, so CurrentStep 5 and target 2 give diff 3 and three PrevStep calls.
		if (stepIndex >= 0 && stepIndex <= ReplayManager.Instance.TotalReplayerStep)
		{
			int diff = ReplayManager.Instance.CurrentStep - stepIndex;

			if (diff > 0)
			{
				for (int i = 0; i < diff; ++i)
				{
					ReplayManager.Instance.PrevStep(false, false, false);
				}
			}
			else if (diff < 0)
			{
				for (int i = 0; i < Mathf.Abs(diff); ++i)
				{
					ReplayManager.Instance.NextStep(false);
				}
			}
		}
	}
}
