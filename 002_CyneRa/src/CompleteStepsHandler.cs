/*
 * Runs the screens shown after a design is finished: a standard panel with an optional reward to
 * tap, a broadcast panel and record panels, switched by turning GameObjects on and off.
 * ResetToStandardPanel brings back the standard panel from the others and picks the speech line.
 * In tutorial mode, buttonShields cover the finish buttons, and AdvanceCompleteStep and IconUsed
 * lift them one by one in index order, jiggling the button that comes next. ExplodeReward plays
 * the reward effects, and two seconds later RewardReceived either returns to the standard panel or
 * ends the process. _currentCompleteStep counts steps forward and back, and stepping back from 1
 * cancels the whole flow.
 */
using UnityEngine;
using System.Collections;

public class CompleteStepsHandler : MonoBehaviour
{

	/// <summary>
	/// Set in Awake, so callers may only use it once this object has woken; if there are several
	/// instances, the last one to wake wins.
	/// </summary>
	public static CompleteStepsHandler Instance;

	// The finish steps by their index in buttonShields: the broadcast button is the third, as the
	// speech lines of ResetToStandardPanel and IconUsed order them ("BroadcastDesign" at index 2).
	public enum CompleteButtons { Broadcast = 2 }

	public GameObject completeMasterPanel;
	/// <summary>
	/// An active shield covers its button. Tutorial progress lifts shields in array order, and
	/// AllShieldsActive treats "all still active" as "nothing used yet".
	/// </summary>
	public GameObject[] buttonShields;
	public GameObject polaroidPanel;

	public GameObject standardMasterPanel;
	public GameObject standardRewardObject;
	public GameObject standardRewardPanel;
	public GameObject standardBottomPanel;

	public GameObject inputTutorialObject;

	public GameObject strikethroughPublic;

	public GameObject tokenRewardMesh;
	public GameObject pointsRewardMesh;

	public GameObject tappingFinger;

	public GameObject broadcastPanel;

	public GameObject recordMasterPanel;
	public GameObject recordInProgressPanel;
	public GameObject recordDisplayPanel;

	public SpeechBubble speechBubble;

	public GameObject skipButton;
	public GameObject finishButton;
	public GameObject cancelButton;

	public GameObject overlay;
	public Renderer authorRenderer;
	public GameObject rewardExplosionParticlePrefab;
	public GameObject pointsRewardParticlePrefab;
	public GameObject tokensRewardParticlePrefab;

	//the current screen that the author is on - coincides with the screen that the player is on
	public int CurrentCompleteStep
	{
		get { return _currentCompleteStep; }
		set { _currentCompleteStep = value; }
	}
	/// <summary>
	/// Starts at 1. ResetToStandardPanel sets it back to 1, and PreviousCompleteStep cancels the
	/// whole flow when it is 1.
	/// </summary>
	int _currentCompleteStep = 1;

	public bool tutorial;

	void Awake()
	{
		Instance = this;
	}

	void Start()
	{
		// iTween's RotateBy counts in full turns, so this spins the reward one full turn around y
		// every 10 seconds, forever.
		iTween.RotateBy(standardRewardObject, iTween.Hash("y", -1f, "time", 10f, "easetype", "easeInOutQuad", "looptype", "loop"));
	}

	void Update()
	{
		// Shows the tapping hint once, after the reward panel has been open for 5 seconds.
		// ExplodeReward sets _tapShown so that the hint never shows after the reward has been
		// tapped.
		if (standardRewardPanel.activeInHierarchy && _tapShown == false && Time.time > timeRewardPanelOpened + 5)
		{
			tappingFinger.SetActive(true);
			_tapShown = true;
		}
	}

	public void SetShieldVisibility(bool show)
	{
		foreach (GameObject shield in buttonShields)
		{
			shield.SetActive(show);
		}
	}

	/// <summary>
	/// The overlay and standard master panel are turned on before the early return. With no current
	/// finish panel, the speech line and the step reset to 1 are both skipped.
	/// </summary>
	public void ResetToStandardPanel(bool showReward, bool stepsDone = false)
	{
		broadcastPanel.SetActive(false);
		recordMasterPanel.SetActive(false);
		standardMasterPanel.SetActive(true);
		overlay.SetActive(true);
		if (DesignManager.Instance.CurrentFinishPanel == null)
		{
			return;
		}

		DesignManager.Instance.CurrentFinishPanel.rootPanel.SetActive(true);

		// Only the regular finish panel switches between its reward and bottom panels. The
		// competition panel only gets its root turned on.
		if (DesignManager.Instance.CurrentFinishPanel == DesignManager.Instance.regularFinishPanel)
		{
			standardRewardPanel.SetActive(showReward);
			standardBottomPanel.SetActive(!showReward);
			polaroidPanel.SetActive(true);

			if (showReward)
			{
				timeRewardPanelOpened = Time.time;
				_tapShown = false;
				tappingFinger.SetActive(false);

				// Any reward type other than points shows the token mesh.
				pointsRewardMesh.SetActive(ChallengeManager.Instance.activeChallenge.rewardType == Challenge.RewardType.points);
				tokenRewardMesh.SetActive(ChallengeManager.Instance.activeChallenge.rewardType != Challenge.RewardType.points);

				standardRewardObject.SetActive(true);
				standardRewardObject.GetComponent<BoxCollider>().enabled = true;
			}
			else
			{
				if (tutorial)
				{
					// Stops the skip button's jiggle and straightens it before its visibility is
					// decided, so it never stays tilted.
					iTween.Stop(skipButton.gameObject);
					skipButton.transform.localRotation = Quaternion.identity;
				}
				// Skip shows only in the tutorial while steps remain. Finish shows outside the
				// tutorial or once the steps are done.
				skipButton.SetActive(!stepsDone && tutorial);
				finishButton.SetActive(!tutorial || stepsDone);
			

				// hasShownMemberPopup limits the members-only popup to one showing for
				// non-members.
				if (!SocialManager.Instance.IsMember && !SocialManager.Instance.hasShownMemberPopup)
				{
					PopupManager.Instance.ShowMembersOnlyPopup("finish_panel", "");
					SocialManager.Instance.hasShownMemberPopup = true;
				}
			}
		}

		MaskedMakers.Instance.ShowMaskedMakersOnCompleteScreen();

		//change speechbubble
		if (tutorial && !AllShieldsActive() && !stepsDone)
		{
			// Maps the jiggled button to its line: 0 is Rename, 1 SaveImage, 2 BroadcastDesign,
			// and any other index RecordVideo.
			string scriptLine = currentButtonIndex == 0 ?
				"Rename" : currentButtonIndex == 1 ? "SaveImage" : currentButtonIndex == 2 ? "BroadcastDesign" : "RecordVideo";
			speechBubble.SaySomething(scriptLine, "");

			// A jiggle is started only when the button's parent has no iTween component yet, so
			// repeated resets don't stack tweens.
			if (buttonShields[currentButtonIndex].transform.parent.GetComponent<iTween>() == null)
			{
				JiggleButton(buttonShields[currentButtonIndex].transform.parent.gameObject);
			}
		}
		else
		{
			if (stepsDone)
			{
				StopJiggleButton(buttonShields[currentButtonIndex].transform.parent.gameObject);
			}
			// Worked cases: with showReward set, the line is always ClaimReward; without it,
			// tutorial with steps pending gives TutorialInputs; everything else gives Standard.
			string scriptLine = showReward ? "ClaimReward" : tutorial && !stepsDone ? "TutorialInputs" : "Standard";

			// The competition finish panel has its own speech bubble.
			if(DesignManager.Instance.CurrentFinishPanel == DesignManager.Instance.competitionFinishPanel)
			{
				DesignManager.Instance.CurrentFinishPanel.speechBubble.SaySomething(scriptLine, "");
			}
			else
			{
				speechBubble.SaySomething(scriptLine, "");
			}
			
		}

		//reset step to 1
		_currentCompleteStep = 1;
	}

	/// <summary>
	/// Checks every shield without stopping early. An empty array gives true.
	/// </summary>
	public bool AllShieldsActive()
	{
		bool rtn = true;

		foreach (GameObject shield in buttonShields)
		{
			if (shield.activeSelf == false)
			{
				rtn = false;
			}
		}
		return rtn;
	}

	void HighlightSkipButton()
	{
		JiggleButton(skipButton);
	}

	public void RewardReceived()
	{
		// Goes back to the standard panel unless a popup tutorial exists for the active
		// challenge's English title, in which case the complete-design process is ended instead.
		if (PopupTutorials.Instance == null || 
			ChallengeManager.Instance.activeChallenge == null ||
			!PopupTutorials.Instance.PopupTutorialExists(ChallengeManager.Instance.activeChallenge.englishTitle))
		{
			ResetToStandardPanel(false, false);
		}
		else
		{
			DesignManager.Instance.EndCompleteDesignProcess(false, false);
		}
	}

	/// <summary>
	/// The button currently jiggled in the tutorial sequence, starting at 0.
	/// </summary>
	int currentButtonIndex = 0;
	public void IconUsed(int index)
	{
		StopJiggleButton(buttonShields[currentButtonIndex].transform.parent.gameObject);

		// Buttons run from index 0 to 3 when the record button is active, and to 2 otherwise. For
		// example, with record inactive, index 1 moves to 2, while index 2 stays put because 3 is
		// not below 3.
		if ((recordButton.activeSelf && index + 1 < 4) || (!recordButton.activeSelf && index + 1 < 3))
		{
			currentButtonIndex = index + 1;

			// Only a shield that is still up is lifted and jiggled, so repeated calls for the same
			// index don't replay the speech.
			if (buttonShields[currentButtonIndex].activeSelf)
			{
				buttonShields[currentButtonIndex].SetActive(false);
				JiggleButton(buttonShields[currentButtonIndex].transform.parent.gameObject);
				speechBubble.SaySomething(currentButtonIndex == 1 ? "SaveImage" : currentButtonIndex == 2 ? "BroadcastDesign" : "RecordVideo", "");
			}
		}

		// Reaching the last button swaps skip for finish and cancel. The AllDone line also needs
		// hasDoneLastStep.
		if ((recordButton.activeSelf && currentButtonIndex == 3) || (!recordButton.activeSelf && currentButtonIndex == 2))
		{
			skipButton.SetActive(false);
			finishButton.SetActive(true);
			cancelButton.SetActive(true);

			if (tutorial && hasDoneLastStep == true)
				speechBubble.SaySomething("AllDone", "");
		}
	}

	void JiggleButton(GameObject button)
	{
		// Starts at +45 degrees and swings to -45 and back, taking one second each way.
		button.transform.localEulerAngles = new Vector3(0, 0, 45);
		iTween.RotateTo(button, iTween.Hash("z", -45f, "time", 1f, "easetype", "easeInOutBack", "looptype", "pingPong"));
	}

	void StopJiggleButton(GameObject button)
	{
		iTween.Stop(button);
		// Stopping the tweens alone would leave the button at whatever angle it had reached, so
		// its rotation is reset here.
		button.transform.rotation = Quaternion.identity;
	}

	float timeRewardPanelOpened = 0;
	bool _tapShown = false;

	/// <summary>
	/// Does nothing without an active challenge or while the reward panel is hidden in the
	/// hierarchy. Reward types other than points and tokens get only the explosion and shake.
	/// </summary>
	public void ExplodeReward()
	{
		if (ChallengeManager.Instance.activeChallenge == null)
			return;

		if (!standardRewardPanel.activeInHierarchy)
			return;

		_tapShown = true;
		standardRewardObject.SetActive(false);

		Instantiate(rewardExplosionParticlePrefab, standardRewardObject.transform.position, pointsRewardParticlePrefab.transform.rotation);
		iTween.ShakePosition(standardMasterPanel, iTween.Hash("x", 10f, "islocal", true, "time", 1f));
		if (ChallengeManager.Instance.activeChallenge.rewardType == Challenge.RewardType.points)
		{
			Instantiate(pointsRewardParticlePrefab, standardRewardObject.transform.position, pointsRewardParticlePrefab.transform.rotation);
		}
		else if (ChallengeManager.Instance.activeChallenge.rewardType == Challenge.RewardType.tokens)
		{
			Instantiate(tokensRewardParticlePrefab, standardRewardObject.transform.position, pointsRewardParticlePrefab.transform.rotation);
		}

		// Gives the particles two seconds before RewardReceived moves on.
		StartCoroutine(RewardAnimationComplete());
	}

	IEnumerator RewardAnimationComplete()
	{
		yield return new WaitForSeconds(2);
		RewardReceived();
	}

	public void PublicButtonPressed()
	{
		DesignInfo curDesign = ShapeManager.Instance.GetDesign();
		// Designs without a globalUID cannot be shared, so nothing is toggled for them.
		if (curDesign == null || string.IsNullOrEmpty(curDesign.globalUID))
		{
			return;
		}

		strikethroughPublic.SetActive(!strikethroughPublic.activeSelf);

		// A visible strikethrough means private, so after toggling, shared is its inverse.
		bool new_isShared = !strikethroughPublic.activeSelf;
		curDesign.isShared = new_isShared;

		//Save metadata to trigger syncing.
		curDesign.SaveMetadata(true);

		// When offline, the design is flagged unsynced rather than shared.
		if (SocialManager.Instance.m_bIsConnectedToInternet)
			SocialManager.Instance.ShareDesign(curDesign.globalUID, new_isShared, HandleSocialEvents.Instance.gameObject);
		else
			curDesign.isSynced = false;

		string scriptLine = new_isShared ? "PublicOn" : "PublicOff";
		speechBubble.SaySomething(scriptLine, "");
	}


	public GameObject descriptionError;
	public GameObject recordButton;
	public GameObject recordButtonCompetition;
	public UIInput broadcastInput;
	public UILabel broadcastUsernameLabel;
	public UIToggle broadcastTermsToggle;
	public GameObject broadcastErrorTerms;
	public GameObject broadcastErrorTokens;
	public UILabel broadcastUserTokenCountLabel;
	public UILabel authorPhoneLabel;
	public UITexture authorPhoneTexture;
	public GameObject deleteVideoWarningObject;


	public void BroadcastButtonPressed()
	{
		broadcastErrorTerms.SetActive(false);
		broadcastErrorTokens.SetActive(false);
		descriptionError.SetActive(false);
		MaskedMakers.Instance.HideMaskedMakersOnCompleteScreen(false);

		authorPhoneTexture.mainTexture = ReferenceManagerStart.Instance.polaroidUITexture.mainTexture;
		authorPhoneLabel.text = SocialManager.Instance.m_sUsername;

		// Makes room for the fixed 25-character suffix and the username within 140 characters. For
		// example, a 10-character username leaves 140 - 25 - 10 = 105.
		broadcastInput.characterLimit = 140 - " - made with Brickyard 3D".Length - SocialManager.Instance.m_sUsername.Length;

		DesignInfo curDesign = ShapeManager.Instance.GetDesign();
		if (curDesign.description != "")
		{
			broadcastInput.value = curDesign.description;
		}
		else
		{
			broadcastInput.value = "";
		}
		broadcastTermsToggle.value = false;
		broadcastUserTokenCountLabel.text = SocialManager.Instance.tokens.ToString();
		// Hides the finish panel's root while broadcasting. ResetToStandardPanel turns it back on.
		DesignManager.Instance.CurrentFinishPanel.rootPanel.SetActive(false);

		broadcastPanel.SetActive(true);
	}

	public void SaveShareButtonPressed()
	{
		AnalyticsManager.Instance.LogEvent("SGI:Button:SaveImage", -1f);
		StartCoroutine(MakerAssets.Instance.SaveImageForSharing(ShapeManager.Instance.GetDesign().title));
	}

	/// <summary>
	/// Recording runs in three calls: ClearForRecord hides the standard UI and overlay,
	/// StartRecording shows the in-progress panel, and FinishRecording swaps it for the display
	/// panel and restores the overlay.
	/// </summary>
	public void ClearForRecord()
	{
		MaskedMakers.Instance.HideMaskedMakersOnCompleteScreen(false);
		standardMasterPanel.SetActive(false);
		broadcastPanel.SetActive(false);
		recordMasterPanel.SetActive(true);
		recordInProgressPanel.SetActive(false);
		recordDisplayPanel.SetActive(false);
		overlay.SetActive(false);
	}

	public void StartRecording()
	{
		recordInProgressPanel.SetActive(true);
		recordDisplayPanel.SetActive(false);
	}

	public void FinishRecording()
	{
		recordInProgressPanel.SetActive(false);
		recordDisplayPanel.SetActive(true);
		overlay.SetActive(true);
	}

	public bool hasDoneLastStep;

	/// <summary>
	/// Cancels any pending HighlightSkipButton invoke. With the reward still showing, it goes to
	/// the standard panel. In the tutorial, if no shield has been lifted, it lifts the first and
	/// says Public; otherwise IconUsed moves on to the next button.
	/// </summary>
	public void AdvanceCompleteStep()
	{
		_currentCompleteStep++;

		CancelInvoke("HighlightSkipButton");

		if (standardRewardPanel.activeSelf)
		{
			ResetToStandardPanel(false);
		}
		else
		{
			if (tutorial)
			{
				StopJiggleButton(skipButton);
				if (AllShieldsActive())
				{
					inputTutorialObject.SetActive(false);
					buttonShields[0].SetActive(false);
					JiggleButton(buttonShields[0].transform.parent.gameObject);
					speechBubble.SaySomething("Public", "");
				}
				else
				{
					IconUsed(currentButtonIndex);
				}
			}
		}
	}

	/// <summary>
	/// At step 1 the whole complete-design flow is cancelled. Otherwise broadcast errors and the
	/// phone texture are cleared, the record panel is hidden, and the step goes back by one,
	/// resubmitting the description at step 2 or the title at step 1.
	/// </summary>
	public void PreviousCompleteStep()
	{
		if (_currentCompleteStep == 1)
		{
			DesignManager.Instance.CancelCompleteDesign(true);
			return;
		}

		if(broadcastPanel.activeSelf)
		{
			broadcastErrorTerms.SetActive(false);
			broadcastErrorTokens.SetActive(false);
			descriptionError.SetActive(false);
			authorPhoneTexture.mainTexture = null;
		}
	
		if(recordMasterPanel.activeSelf)
		{
			recordMasterPanel.SetActive(false);
		}

		_currentCompleteStep--;

		if (_currentCompleteStep == 2)
		{
			DesignManager.Instance.SubmitDesignDescription(true);
		}
		else if (_currentCompleteStep == 1)
		{
			SubmitDesignTitle();
		}
	}

	public void EnablePolaroidButton(int index)
	{

		// Indexes past the end of buttonShields are ignored.
		if (buttonShields.Length <= index)
		{
			return;
		}

		buttonShields[index].SetActive(false);
	}

	/// <summary>
	/// Reads the title from the input that fired the event, or from the polaroid title input if
	/// there is none. For Arabic text the pre-shaping text is used when SL_NGUIInput is present.
	/// The design is saved only when the title is non-empty and changed.
	/// </summary>
	public void SubmitDesignTitle()
	{
		string title = "";
		if(UIInput.current != null)
		{
			title = UIInput.current.value;
			if (ArabicSupport.ArabicFixer.HasArabicCharacters(title) && UIInput.current.GetComponent<SL_NGUIInput>())
			{
				title = UIInput.current.GetComponent<SL_NGUIInput>().textBeforeFixes;
			}
			UIInput.current.RemoveFocus();
		}
		else
		{
			title = ReferenceManagerStart.Instance.polaroidTitleInput.value;
			if (ArabicSupport.ArabicFixer.HasArabicCharacters(title) && ReferenceManagerStart.Instance.polaroidTitleInput.GetComponent<SL_NGUIInput>())
			{
				title = ReferenceManagerStart.Instance.polaroidTitleInput.GetComponent<SL_NGUIInput>().textBeforeFixes;
			}
		}
	
		DesignInfo curInfo = ShapeManager.Instance.GetDesign();

		if (title != "" && curInfo.title != title)
		{
			curInfo.title = title;
			curInfo.modificationDate = System.DateTime.Now;
			ShapeManager.Instance.lastChangeSaveTime = curInfo.lastChange;

			HandleSocialEvents.Instance.SaveChanges (curInfo, false);
		}

		// In the tutorial, a filled description with every shield still up advances the step.
		if (tutorial && ReferenceManagerStart.Instance.polaroidDescriptionInput.value != string.Empty && AllShieldsActive())
		{
			AdvanceCompleteStep();
		}
	}

	public void PressedDeleteVideoButton()
	{
		// Stops any running tween first, so that each press replays the pop-in from zero to full
		// scale over half a second.
		deleteVideoWarningObject.transform.localScale = Vector3.zero;
		deleteVideoWarningObject.SetActive(true);
		iTween.Stop(deleteVideoWarningObject);
		iTween.ScaleTo(deleteVideoWarningObject, iTween.Hash("scale", Vector3.one, "time", 0.5f, "easetype", "easeOutBack"));
	}
}
