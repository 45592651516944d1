/*
 * Shows the intro card for a replayed design and starts the learning session when its button is
 * pressed. SetDisplay fills in the title and author, fades the camera back in and prepares the
 * commenter. OnStartButtonClicked rewinds the replay to its start index, switches to the LearnUI
 * page, and starts or disables the timer.
 */
using UnityEngine;
using DarkTonic.MasterAudio;

public class ReplayerStartUIUnit : UIBase
{
	public UIWidget anchorRoot;
	public UIButton startButton;
	public TextFx.TextFxNGUI designNameLabel;
	public TextFx.TextFxNGUI authorNameLabel;

	public override void InitUI()
	{
		EventDelegate.Set(startButton.onClick, OnStartButtonClicked);
	}

	public override void SetDisplay(bool to)
	{
		anchorRoot.gameObject.SetActive(to);

		if (to)
		{
			var name = ReplayManager.Instance.display.displayedDesign.title.Trim();
			// An empty or whitespace-only title falls back to a localized default.
			if(name == string.Empty)
			{
				name = SmartLocalization.LanguageManager.Instance.GetTextValue("DetailsPanel31");
			}

			designNameLabel.SetText(name);

			designNameLabel.AnimationManager.PlayAnimation(0);

			// Arabic text puts the author before the "with" label. Other languages put it after.
			if (ArabicSupport.ArabicFixer.IsCurrentLanguageArabic)
			{
				authorNameLabel.text = ReplayManager.Instance.display.displayedDesign.authorName + " " + SmartLocalization.LanguageManager.Instance.GetTextValue("LabelWith");
			}
			else
			{
				authorNameLabel.text = SmartLocalization.LanguageManager.Instance.GetTextValue("LabelWith") + " " + ReplayManager.Instance.display.displayedDesign.authorName;
			}

			// The slide-in sound and the half-second fade play only when the camera is faded out.
			if(CameraFader.Instance.FadedOut)
            {
				MasterAudio.PlaySoundAndForget("SlideIn");
				CameraFader.Instance.FadeBackIn(0.5f);
			}
			var learnUI = ReplayManager.Instance.ReplayerUIManager.replayerUIDictionary[ReplayerUIPage.LearnUI] as ReplayLearnUIUnit;
			if (ReplayManager.Instance.HasComments())
			{
				learnUI.InitCommenter();
			}
		}
	}

	void OnStartButtonClicked()
	{
		anchorRoot.gameObject.SetActive(false);

		ReplayManager.Instance.EditorShapeCamOrbit.StopConstantRotation();

		ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<CameraOrbit>().ResetView();

		// Start and end indices must be set before anything below reads _startIdx.
		ReplayManager.Instance.SetStartEndIndex();

		// A start index of -1 or 0 means the replay begins at its first step, so no rewind of the
		// cloned design is needed.
		if(ReplayManager.Instance._startIdx != -1 && ReplayManager.Instance._startIdx != 0)
		{
			ReplayManager.Instance.RewindClonedDesign();
		}

		ReplayManager.Instance.LoadAndRewindSteps();

		ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<UIViewport>().bottomRight = ReferenceManagerSplash.Instance.editorBottomRight;

        ShapeManager.Instance.ShowHideEditorSlidePanel(true);

		ReplayManager.Instance.ReplayerUIManager.SetReplayerUIPage(ReplayerUIPage.LearnUI, true);

		ReplayManager.Instance.ReplayerUIManager.GetLearnUI().descriptionPanel.SetActive(true);

		var rai = ReplayManager.Instance.ParseEditorState(ReplayManager.Instance.CurrentReplayerState);
		ReplayManager.Instance.ReplayerUIManager.UpdateDescriptionLabel(rai);

		// For a mid-replay start, the state steps back and forward once so the cursor can be
		// shown, and all shapes are then hidden.
		if(ReplayManager.Instance._startIdx != -1 && ReplayManager.Instance._startIdx != 0)
		{
			ReplayManager.Instance.ForcePrevStep();
			
			ReplayManager.Instance.NextStep(true); //clears cursor so that it can be shown on screen

			ReplayManager.Instance.HideAllShapes(true, true);
		}

		// The timer is handled only at the first playable step: step 0, or the step right after
		// the start index.
		if (ReplayManager.Instance.HasNextStep() && (ReplayManager.Instance.CurrentStep == 0 || ((ReplayManager.Instance._startIdx != -1) && (ReplayManager.Instance.CurrentStep == ReplayManager.Instance._startIdx + 1))))
		{
			if(SocialManager.Instance.proTrainingTimerOnForUser)
			{
				ReplayManager.Instance.ReplayerUIManager.GetLearnUI().timerDisplay.StartTimer(ReplayManager.Instance.learnStartTime, ReplayManager.Instance.TimerExpired);
			}
			else
			{
				ReplayManager.Instance.ReplayerUIManager.GetLearnUI().timerDisplay.Disable();
			}


			// Only a replay with no start index advances to its first step automatically.
			if(ReplayManager.Instance._startIdx == -1)
			{
				(ReplayManager.Instance.ReplayerUIManager.replayerUIDictionary[ReplayerUIPage.LearnUI] as ReplayLearnUIUnit).OnNextButtonClickListener(true);
			}
		}
	}
}
