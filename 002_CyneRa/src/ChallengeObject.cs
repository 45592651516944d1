/*
 * Drives one challenge card on the challenge map. SetValues fills the card from a Challenge:
 * titles, type icons, gallery button, lock panel and the path segment leading onward. It then
 * wires the start button to ChallengeManager.ChallengeActionButtonPressed with this card as the
 * argument. ConfigureToStatus picks the status badge's sprite, colour and size from the challenge
 * type and its Status string. SetPathStatus tints the sibling "path" sprites, whose first child's
 * colour IsNextUnlocked reads back. Clear returns the card to a loading, unhighlighted, white-path
 * state, and SetToDailyCountdown with SetCountdown swaps the content for an hour and minute timer.
 */
using System;
using UnityEngine;
using SmartLocalization;

public class ChallengeObject : MonoBehaviour
{
	public UILabel titleLabel;
	public UILabel subtitleLabel;
	public GameObject lockedPanel;
	public GameObject loadingPanel;
	public UIButton startButton;
	public Animator playButtonAnim;
	public GameObject galleryButton;
	public GameObject offlineImage;
	public UISprite statusIcon, statusBackground;
	public UILabel statusLabel;
	public UISprite borderSprite;
	public GameObject selected;
	public GameObject checkpointPanel;
	public GameObject buttonsPanel;
	public GameObject checkpointButtonLocked;
	public GameObject checkpointButtonUnlocked;
	public GameObject dailyCountdown;
	public GameObject iconButton;
	public GameObject waitingLabel;
	public GameObject practice;
	public GameObject videoIcon;
	public GameObject proTrainingIcon;
	public GameObject quizIcon;
	public GameObject freeDesignIcon;
	public GameObject iconShields;
	public GameObject tapGesture;

	/// <summary>
	/// Set by SetValues and read by ConfigureToStatus and the button handlers without a null check,
	/// so SetValues must run first.
	/// </summary>
	public Challenge challenge;
	/// <summary>
	/// Copied from challenge.idx in SetValues; SetHighlightedState compares it with 1 to decide the
	/// tap hint.
	/// </summary>
	public int idx;

	private NGUIText.Alignment originalTitleAlignment;
	private NGUIText.Alignment originalDescriptionAlinment;
	/// <summary>
	/// Marks that the labels were forced to Right alignment, so a later non-Arabic SetValues
	/// restores the originals only once.
	/// </summary>
	private bool hasBeenArabic = false;

	void Awake()
	{
		// Captured here, before any SetValues can overwrite alignment with Right.
		originalTitleAlignment = titleLabel.alignment;
		originalDescriptionAlinment = subtitleLabel.alignment;
	}

	private Transform _nextPathParent;
	/// <summary>
	/// Finds the "path" child of this card's parent, which is a sibling of the card, and caches it;
	/// if Find returns null the lookup repeats on every access.
	/// </summary>
	public Transform GetNextPathParent {
		get {
			if (_nextPathParent == null)
			{
				_nextPathParent = transform.parent.Find("path");
			}
			return _nextPathParent;
		}
	}

	public bool IsNextUnlocked {
		get {
			// True only when the path is active and its first child is exactly white, which
			// SetPathStatus(false) produces; any locked tint gives false. Expects the path to have
			// at least one child.
			return GetNextPathParent.gameObject.activeSelf && GetNextPathParent.GetChild (0).GetComponent<UISprite> ().color == Color.white;
		}
	}

	public void SetLoadingState(bool loading)
	{
		loadingPanel.SetActive (loading);
		// The icon button stays hidden while the offline image is showing, even after loading
		// ends.
		iconButton.SetActive (!loading && !offlineImage.activeSelf);

		// Entering loading blanks the texts and hides the icons; leaving it re-shows nothing else,
		// so SetValues and ConfigureToStatus must repaint the card.
		if (loading) {
			titleLabel.text = string.Empty;
			subtitleLabel.text = string.Empty;
			galleryButton.SetActive(false);
			videoIcon.SetActive(false);
			proTrainingIcon.SetActive(false);
			quizIcon.SetActive(false);
			lockedPanel.SetActive(false);
			iconShields.SetActive(false);
			freeDesignIcon.SetActive(false);
			waitingLabel.SetActive(false);
		}
	}

	public void SetValues(Challenge challenge)
	{
		// A null challenge only logs, leaving the card as it was.
		if (challenge == null) {Debug.Log("Challenge object null in SetValues");return;}
		// These lines re-show what SetToDailyCountdown hid.
		titleLabel.gameObject.SetActive (true);
		subtitleLabel.gameObject.SetActive (true);
		buttonsPanel.gameObject.SetActive (true);
		dailyCountdown.gameObject.SetActive(false);

		GetNextPathParent.gameObject.SetActive (true);
		statusLabel.gameObject.SetActive(false);

		if (practice != null)
		{
			practice.SetActive(Onboarding.Instance.dummyCurriculumChallenge != null && Onboarding.Instance.dummyCurriculumChallenge == challenge);
		}

		this.challenge = challenge;

		string title = challenge.title;
		string description = challenge.subtitle;

		// Arabic text is reshaped and wrapped to each label's width here, then the labels are
		// right-aligned.
		if (ArabicSupport.ArabicFixer.IsCurrentLanguageArabic)
		{
			hasBeenArabic = true;
			title = ArabicSupport.ArabicFixer.Fix (title, true);
			description = ArabicSupport.ArabicFixer.Fix (description, true);
			title = ArabicSupport.ArabicFixer.GetCorrectMultiLineText (title, titleLabel.width, titleLabel.bitmapFont, titleLabel.ArabicFontSize);
			description = ArabicSupport.ArabicFixer.GetCorrectMultiLineText (description, subtitleLabel.width, subtitleLabel.bitmapFont, subtitleLabel.ArabicFontSize);
			titleLabel.alignment = NGUIText.Alignment.Right;
			subtitleLabel.alignment = NGUIText.Alignment.Right;
		}
		else if (hasBeenArabic)
		{
			hasBeenArabic = false;
			titleLabel.alignment = originalTitleAlignment;
			subtitleLabel.alignment = originalDescriptionAlinment;
		}
		titleLabel.text = title;
		subtitleLabel.text = description;

		// Cleared before the new handler is added so repeated SetValues calls don't stack
		// handlers.
		startButton.onClick.Clear ();
		startButton.GetComponent<Collider> ().enabled = true;

		if (videoIcon) {
			videoIcon.SetActive (challenge.challengeType == Challenge.ChallengeType.video);
		}
		if (proTrainingIcon) {
			proTrainingIcon.SetActive (challenge.challengeType == Challenge.ChallengeType.advanced);
		}
		if (quizIcon) {
			quizIcon.SetActive (challenge.challengeType == Challenge.ChallengeType.quiz);
		}
		if (freeDesignIcon)
		{
			freeDesignIcon.SetActive(challenge.challengeType == Challenge.ChallengeType.autoPass || challenge.challengeType == Challenge.ChallengeType.curriculum);
		}


		// The chained assignment gives the title and the border the same colour.
		titleLabel.color = borderSprite.color = new Color(0f / 255f, 173f / 255f, 168f / 255f);

		// Gallery access is offered only for completed challenges that are not video, quiz or
		// Hero-module, and only while online.
		galleryButton.SetActive (challenge.challengeType != Challenge.ChallengeType.video 
					&& challenge.challengeType != Challenge.ChallengeType.quiz
					&& challenge.module != EnuDesignType.Hero
					&& challenge.Status == "complete" 
					&& SocialManager.Instance.m_bIsConnectedToInternet);
		// Runs after this.challenge is assigned, because ConfigureToStatus reads that field.
		ConfigureToStatus ();
		EventDelegate clickEvent = new EventDelegate ();
		clickEvent.Set (ChallengeManager.Instance, "ChallengeActionButtonPressed");
		// Fills the target method's first parameter with this card.
		clickEvent.parameters [0].value = this;
		startButton.onClick.Add (clickEvent);

		// On the navigation map the loading state is left alone. Elsewhere the card loads while
		// online and this location hasn't been fetched this session. Otherwise, for the Hero
		// module, it also loads while owned designs are awaited or the user hero or its data is
		// missing.
		if (ChallengeManager.Instance.currentLocation != ChallengeManager.ChallengeLocation.navigationMap) {
			bool loadingThisChallenge = SocialManager.Instance.m_bIsConnectedToInternet && !ChallengeManager.Instance.locationsFetchedThisSession [(int)ChallengeManager.Instance.currentLocation];

			if (!loadingThisChallenge) {
				if (challenge.module == EnuDesignType.Hero) {
					loadingThisChallenge = HandleSocialEvents.Instance.isWaitingForOwnedDesigns || DesignManager.Instance.GetUserHero () == null || DesignManager.Instance.GetUserHero ().heroData == null;
				}
			}

			// Passing true blanks the labels and icons set above.
			SetLoadingState (loadingThisChallenge);
		}

		idx = challenge.idx;
		// With numCompleted 3, idx 0 to 3 are unlocked. The path after idx 2 is white, while the
		// path after idx 3 gets the locked tint, since that needs idx < numCompleted.
		bool unlocked = challenge.idx <= ChallengeManager.Instance.numCompleted;
		lockedPanel.SetActive (!unlocked);
		if (iconShields) {
			// Shields appear on locked cards that show one of the four type icons set above.
			iconShields.SetActive (!unlocked && (proTrainingIcon.activeSelf || videoIcon.activeSelf || quizIcon.activeSelf || freeDesignIcon.activeSelf));
		}

		// The last challenge in the manager's list, matched by id, has no onward path.
		if (ChallengeManager.Instance.challenges [ChallengeManager.Instance.challenges.Count - 1].id == challenge.id) {
			GetNextPathParent.gameObject.SetActive (false);
		} else {
			GetNextPathParent.gameObject.SetActive (true);
			bool completedChallenge = challenge.idx < ChallengeManager.Instance.numCompleted;
			SetPathStatus (!completedChallenge);
		}
	}

	public void SetHighlightedState(bool highlight)
	{
		selected.SetActive (highlight);
		playButtonAnim.Play (highlight ? "pulse" : "idle");

		// The tap hint appears only on a highlighted tutorial card at idx 1. This method can
		// enable the gesture camera but never disables it.
		bool showTapGesture = highlight && idx == 1 && challenge != null && challenge.challengeType == Challenge.ChallengeType.tutorial;

		tapGesture.SetActive (showTapGesture);
		if (showTapGesture && !ChallengeManager.Instance.gestureCamera.enabled) {
			ChallengeManager.Instance.gestureCamera.enabled = true;
		}
	}

	public void ConfigureToStatus(bool fromEditor = false)
	{
		DesignInfo design = DesignManager.Instance.GetDesign (challenge.UserDesignUID);

		// The offline icon shows when not called from the editor, for a non-standard challenge
		// that has a design UID, while offline and without loaded design data; the icon button is
		// hidden in its place.
		bool showOfflineIcon = !fromEditor && challenge.challengeType != Challenge.ChallengeType.standard && challenge.UserDesignUID != "" && !SocialManager.Instance.m_bIsConnectedToInternet && (design == null || !design.isDataLoaded);
		offlineImage.SetActive (showOfflineIcon);
		iconButton.gameObject.SetActive (!showOfflineIcon);

		// For video, advanced and quiz challenges, an incomplete one gets a 52x52 flag. A
		// completed video gets a tick; a completed advanced or quiz challenge shows a score
		// instead of a sprite.
		if (challenge.challengeType == Challenge.ChallengeType.video || challenge.challengeType == Challenge.ChallengeType.advanced || challenge.challengeType == Challenge.ChallengeType.quiz) {
			statusBackground.color = challenge.Status == "complete" ? Colours.Instance.muskPink : Colours.Instance.sunny;

			if (challenge.Status != "complete") {
				statusIcon.spriteName = "MAK_Challenge - Green Flag 80px";
				statusIcon.width = 52;
				statusIcon.height = 52;
			} else {
				if (challenge.challengeType == Challenge.ChallengeType.video) {
					statusIcon.spriteName = "tick";
					statusIcon.width = 36;
					statusIcon.height = 27;
				} else {
					statusIcon.spriteName = "";

					if (challenge.challengeType == Challenge.ChallengeType.advanced) {
						// Accuracy -1 shows "-"; 85 shows "85%".
						statusLabel.text = challenge.accuracy == -1 ? "-" : challenge.accuracy + "%";
					} else if (challenge.challengeType == Challenge.ChallengeType.quiz) {
						// Shown as score over questions, e.g. "3/5".
						statusLabel.text = challenge.quizScore + "/" + challenge.quizQuestions;
					}

					statusLabel.gameObject.SetActive(true);
				}
						
			}
		} else if (challenge.englishTitle == "Catch the rabbit") {
			if (challenge.UserChallenge == null) {
				challenge.bestScore = -1;
			} else {
				challenge.bestScore = challenge.UserChallenge.bestScore;
			}
			if (challenge.Status != "complete") {
				statusIcon.spriteName = "MAK_Challenge - Green Flag 80px";
				statusBackground.color = new Color (253f / 255f, 190f / 255f, 56f / 255f);
				statusIcon.width = 52;
				statusIcon.height = 52;
			} else {
				statusIcon.spriteName = "";
				statusBackground.color = Colours.Instance.muskPink;
				statusLabel.text = challenge.bestScore.ToString ();
				statusLabel.gameObject.SetActive (true);
			}
		} else {
			// Status maps to a sprite: complete, waiting, pass and fail each have their own. Any
			// other status picks one of two flags by whether a design UID exists. Complete icons
			// are 48x48 and all others 52x52.
			statusIcon.spriteName = challenge.Status == "complete" ? "MAK_Finish Buttons_Finish Flag" : (challenge.Status == "waiting" ? "MAK_Challenges_Hourglass" : challenge.Status == "pass" ? "MAK_Modal_Big M Token" : challenge.Status == "fail" ? "MAK_Gallery Icons_Edit pencil" : (string.IsNullOrEmpty (challenge.UserDesignUID) ? "MAK_Challenge - Green Flag 80px" : "MAK_Challenge - Yellow Flag 80px"));
			statusBackground.color = challenge.Status == "complete" ? Colours.Instance.muskPink : (challenge.Status == "waiting" ? new Color (127f / 255f, 214f / 255f, 211f / 255f) : (challenge.Status == "pass" ? new Color (127f / 255f, 214f / 255f, 211f / 255f) : (challenge.Status == "fail" ? new Color (44f / 255f, 171f / 255f, 226f / 255f) : (string.IsNullOrEmpty (challenge.UserDesignUID) ? new Color (253f / 255f, 190f / 255f, 56f / 255f) : new Color (130f / 255f, 188f / 255f, 0f / 255f)))));
			statusIcon.width = challenge.Status == "complete" ? 48 : 52;
			statusIcon.height = challenge.Status == "complete" ? 48 : 52;
		}

		// Only "waiting" spins the icon and fades its first child. ResetToBeginning restarts both
		// tweens on every call.
		waitingLabel.SetActive (challenge.Status == "waiting");
		statusIcon.gameObject.GetComponent<TweenRotation> ().enabled = challenge.Status == "waiting";
		statusIcon.gameObject.GetComponent<TweenRotation> ().ResetToBeginning ();

		if (statusIcon.transform.childCount > 0) {
			// The first child mirrors the sprite chosen above.
			statusIcon.transform.GetChild (0).GetComponent<UISprite> ().spriteName = statusIcon.spriteName;
			statusIcon.transform.GetChild (0).GetComponent<TweenAlpha> ().enabled = challenge.Status == "waiting";
			statusIcon.transform.GetChild (0).GetComponent<TweenAlpha> ().ResetToBeginning ();
		}
	}

	/// <summary>
	/// Hides the card content, path and loading panel and shows only the countdown.
	/// </summary>
	public void SetToDailyCountdown()
	{
		titleLabel.gameObject.SetActive (false);
		subtitleLabel.gameObject.SetActive (false);
		buttonsPanel.gameObject.SetActive (false);
		dailyCountdown.gameObject.SetActive (true);
		GetNextPathParent.gameObject.SetActive (false);
		loadingPanel.SetActive (false);
	}

	public void SetCountdown(DateTime endTime)
	{
		// Uses the Hours and Minutes components, so a span of 1 day 2 hours 5 minutes shows "02"
		// and "05".
		TimeSpan span = endTime - DateTime.UtcNow;

		dailyCountdown.transform.Find ("Label - timeHours").GetComponent<UILabel>().text = span.Hours.ToString ("D2");
		dailyCountdown.transform.Find ("Label - timeMins").GetComponent<UILabel>().text = span.Minutes.ToString ("D2");
	}

	/// <summary>
	/// An unlocked path is white; a locked one is tinted by location: teal on the first challenges, pale
	/// yellow in curriculum challenges, lilac elsewhere.
	/// </summary>
	void SetPathStatus(bool locked)
	{
		Color pathColour = !locked ? Color.white : (ChallengeManager.Instance.currentLocation == ChallengeManager.ChallengeLocation.firstChallenges ? new Color (117f / 255f, 199f / 255f, 195f / 255f): (ChallengeManager.Instance.currentLocation == ChallengeManager.ChallengeLocation.curriculumChallenges ? new Color(255f/255f, 228f/255f, 171f/255f) : new Color (218f / 255f, 158f / 255f, 221f / 255f)));

		// Every path child gets the same colour.
		for (int i = 0; i < GetNextPathParent.childCount; i++) {
			GetNextPathParent.GetChild (i).GetComponent<UISprite> ().color = pathColour;
		}
	}

	/// <summary>
	/// Leaves the card loading, idle, with a white path and no practice marker.
	/// </summary>
	public void Clear()
	{
		SetLoadingState (true);
		SetHighlightedState (false);
		SetPathStatus (false);

		if (practice != null)
		{
			practice.SetActive(false);
		}
	}

	public void TexturePressed()
	{
		// Triggers the same manager action as the start button.
		ChallengeManager.Instance.ChallengeActionButtonPressed (this);
	}

	public void GalleryButtonPressed()
	{
		// The first-action event is logged only while the shared flag is unset.
		if (!AnalyticsManager.Instance.loggedFirstAction)
		{
			AnalyticsManager.Instance.LogEvent("User:FirstAction:ChallengeGallery",-1);
			AnalyticsManager.Instance.loggedFirstAction = true;
		}
		// Online, it switches to the button gallery, titles it, searches by "_challenge" plus the
		// id and hides the challenge screen; offline, it shows a localised connection popup.
		if (SocialManager.Instance.m_bIsConnectedToInternet)
		{
			AnalyticsManager.Instance.LogEvent("Challenge:Button:ViewGallery",challenge.idx);
			if (DesignManager.Instance.currentGallery != DesignManager.Instance.buttonGallery)
			{
				DesignManager.Instance.currentGallery = DesignManager.Instance.buttonGallery;
			}

			DesignManager.Instance.createNewDesignInfoPanel.SetActive (false);
			DesignManager.Instance.UpdateDesignButtons(false, false);

			string challengeGalleryLabel = ArabicSupport.ArabicFixer.IsCurrentLanguageArabic ? ArabicSupport.ArabicFixer.Fix (challenge.title, true) : challenge.title;
			ReferenceManagerStart.Instance.challengeGalleryLabel.text = challengeGalleryLabel;
			ReferenceManagerStart.Instance.challengeSprite.spriteName = "New Challenge Module_1803_map 2";
			EventManager.EnableHomeScreenCameras (true);
			DesignManager.Instance.galleryRoot.SetActive (true);

			SelectedGalleryItem.Instance.ToggleItemsOnSelectedGalleryScreen (true);

			Search.Instance.OnSubmit("_challenge" + challenge.id, challenge.title);
			ChallengeManager.Instance.cameThroughChallenge = true;

			ChallengeManager.Instance.HideChallengeScreen ();

		}
		else
		{
			LanguageManager LM = LanguageManager.Instance;
			PopupManager.Instance.ShowInfoPopup(LM.GetTextValue("ConnectionErrorTitle"),LM.GetTextValue("PopupContent8"),LM.GetTextValue("ButtonOk"));
		}
	}

	public void WatchVideoButtonPressed()
	{
		// Records the challenge before the "challenge" movie plays.
		ChallengeManager.Instance.lastClickedChallenge = challenge;
		HelpManager.Instance.PlayMovie ("challenge");
	}
}
