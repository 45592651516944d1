/*
 * Drives a reusable NGUI popup whose text inputs and three buttons serve several purposes, chosen
 * by EnuTextInputPopupType. ShowTextInputPopup must run first: it stores the type and prefills
 * fields, and the left and right click handlers branch on that stored type. The left button
 * validates input and hands it to SocialManager, ReplayManager or other managers, and the right
 * and center buttons cancel; every path that finishes destroys the popup's GameObject. The same
 * inputs carry different meanings per type, and a separate license section submits unlock codes,
 * showing a spinner until HideLicenceInputLoadingIndicator reports the result.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Collections;
using SmartLocalization;
using ArabicSupport;
using DataModel;

public class TextInputPopup : MonoBehaviour {

	public Transform parentElement;
	public GameObject popupRoot;
	public GameObject iconRoot;
	public UISprite icon, iconBackground;
	public UILabel titleLabel, messageLabel;
	public UIButtonSelectable buttonLeft, buttonRight, buttonCenter;
	public UIInput textInput;
	public GameObject emailArea;
	public Transform emailLabel;
	public UIInput emailInput, thirdInput, fourthInput;
	public TutorialBrowseObject exampleBrowseObject;
	public UIInput licenseInput;
	public UISprite licenseTick;
	public GameObject licenseLoadingIndicator;
	public GameObject licenseError;
	[HideInInspector]
	public UIButtonSelectable buttonToUncheck;
	/// <summary>
	/// Set by ShowTextInputPopup and read by both click handlers to decide what the inputs mean and
	/// where their values go.
	/// </summary>
	public EnuTextInputPopupType type;

	public Transform backgroundTransform, borderTransform;

	public GameObject maskedMakerFace, maskedMakerSpeechBubble;

	public GameObject incorrectEmailError, missingNameError, missingSchoolError;

	/// <summary>
	/// Resting local y of parentElement, captured in Awake. CheckDeselect slides the panel back to
	/// it after an input loses focus.
	/// </summary>
	public float _localY;

	void Awake(){
		if (parentElement) { _localY = parentElement.transform.localPosition.y; }
	}
	void Start(){
		if(licenseLoadingIndicator)
			iTween.RotateBy(licenseLoadingIndicator, iTween.Hash("z", -1f, "time", 7f, "easetype", "linear", "looptype", "loop"));
	}

	/// <summary>
	/// Slides the panel so the selected input's world y lands at 0.5. Example: an input at y = −0.3
	/// gives delta 0.8, so the parent moves up 0.8. Stopping first cancels any slide still running,
	/// so only one tween drives the parent.
	/// </summary>
	public void InputSelected(UIInput input) {
		float delta = 0.5f - input.transform.position.y;
		float parentY = (parentElement.position + Vector3.up * delta).y;
		iTween.Stop(parentElement.gameObject);
		iTween.MoveTo(parentElement.gameObject, iTween.Hash("y", parentY, "time", 0.5f, "easetype", "easeOutBack"));
	}

	public void InputDeselected() {
		// Stopping before starting keeps at most one CheckDeselect coroutine waiting, so repeated
		// deselects do not stack slide-back tweens.
		StopCoroutine("CheckDeselect");
		StartCoroutine("CheckDeselect");
	}

	/// <summary>
	/// Holds the panel in place while the pointer hovers any of the three popup buttons. Once it
	/// leaves, the panel eases back to the stored local y; this tween is local, while
	/// InputSelected's is in world space.
	/// </summary>
	IEnumerator CheckDeselect() {
		while(UICamera.hoveredObject!=null && ((buttonLeft != null && UICamera.hoveredObject == buttonLeft.gameObject)
			|| (buttonRight != null && UICamera.hoveredObject == buttonRight.gameObject)
			|| (buttonCenter != null && UICamera.hoveredObject == buttonCenter.gameObject))) {
			// hovering over a button, so wait until not hovering
			yield return null;
		}
		iTween.Stop(parentElement.gameObject);
		iTween.MoveTo(parentElement.gameObject, iTween.Hash("y", _localY, "time", 0.5f, "islocal", true, "easetype", "easeOutBack"));
	}

	/// <summary>
	/// Returns only non-null, active buttons in left, right, center order. The list is empty when
	/// none qualify.
	/// </summary>
	public List<UIButtonSelectable> GetPopupButtons(){
		
		List<UIButtonSelectable> returnList = new List<UIButtonSelectable>();

		if(buttonLeft != null && buttonLeft.gameObject.activeSelf)
		{
			returnList.Add(buttonLeft);
		}
		if(buttonRight != null && buttonRight.gameObject.activeSelf)
		{
			returnList.Add(buttonRight);
		}
		if(buttonCenter != null && buttonCenter.gameObject.activeSelf)
		{
			returnList.Add(buttonCenter);
		}

		return returnList;
	}

	public void ShowTextInputPopup(EnuTextInputPopupType eType, Color backgroundColour) {
		if(eType == EnuTextInputPopupType.SetProxyCredentials)
		{
			type = EnuTextInputPopupType.SetProxyCredentials;
			textInput.value = (PlayerPrefs.GetString("proxyDomain")!="" ? PlayerPrefs.GetString("proxyDomain")+"\\" : "") + PlayerPrefs.GetString("proxyUsername");
			fourthInput.value = PlayerPrefs.GetString("proxyPassword");
			emailInput.value = PlayerPrefs.GetString("proxyHost");
			thirdInput.value = PlayerPrefs.GetString("proxyPort");
		}
		else
		{
			type = eType;
			
			if (type == EnuTextInputPopupType.SendSTLEmail || type == EnuTextInputPopupType.SendSTLEmailGears) {
				// The account email is prefilled only for a logged-in, non-default user, and only
				// if it passes the same email pattern the left button checks later.
				if (SocialManager.IsLoggedIn && !SocialManager.IsDefaultUser){
					Regex rgx3 = new Regex( CyneRa.Utilities.InputValidation.emailValidationRegex, RegexOptions.IgnoreCase );
					if(rgx3.IsMatch(SocialManager.Instance.m_sEmail))
						emailInput.value = SocialManager.Instance.m_sEmail;
				}
			}

			// Small screens enlarge the popup, except for SchoolDetails, which keeps its authored
			// scale.
			if (PerfManager.Instance.isSmallScreen && eType != EnuTextInputPopupType.SchoolDetails) {
				transform.localScale = new Vector3(1.85f, 1.85f, 1);
			}

			if (eType == EnuTextInputPopupType.SetChallengeInfo) {

				// Both inputs feed the live preview tile, so typing updates its title and
				// description through UpdateExampleTutorialObject.
				EventDelegate.Add(emailInput.onChange, UpdateExampleTutorialObject);
				EventDelegate.Add(textInput.onChange, UpdateExampleTutorialObject);

				DesignInfo design = ReplayManager.Instance.display.canv.GetDesign();
				string authorName = design.authorName;

				// For Arabic the author name goes before the localized label rather than after it.
				if (ArabicFixer.IsCurrentLanguageArabic) {
					exampleBrowseObject.authorLabel.text = authorName + " "  + LanguageManager.Instance.GetTextValue("DetailsPanel1");
				}
				else {
					exampleBrowseObject.authorLabel.text = LanguageManager.Instance.GetTextValue("DetailsPanel1") + " "  + authorName;
				}

				if (design.snapshotThumbnail != null) {
					exampleBrowseObject.designTex.mainTexture = design.snapshotThumbnail;
				}
			}
		}
	}

	public void UpdateExampleTutorialObject() {
		exampleBrowseObject.titleLabel.text = emailInput.value;
		exampleBrowseObject.descriptionLabel.text = textInput.value;
	}

	/// <summary>
	/// Runs only while online; offline, proxy settings are still saved and the popup closes, and
	/// any other type shows a connection error and stays open. Every early return leaves the popup
	/// open so the user can correct the input.
	/// </summary>
	public void OnLeftButtonClicked () {
		if (SocialManager.IsConnectedToInternet) {
			if (textInput != null)
				textInput.value = textInput.value.Trim();
			
			string content = "";
			Regex rgx;

			// The shared email and message checks are skipped for the proxy and challenge types,
			// which validate their own fields.
			if (type != EnuTextInputPopupType.SetProxyCredentials && type != EnuTextInputPopupType.SetChallengeInfo)
			{
				// A logged-in, non-default user's account email is used without checking, except
				// for SendSTLEmail, which always validates the typed address. SendSTLEmailGears
				// still uses the account email.
				if (SocialManager.IsLoggedIn && !SocialManager.IsDefaultUser && type != EnuTextInputPopupType.SendSTLEmail) {
					content = SocialManager.Instance.m_sEmail;
				}
				else
				{
					content = emailInput.value.Trim();
					emailInput.value = content;
					rgx = new Regex( CyneRa.Utilities.InputValidation.emailValidationRegex, RegexOptions.IgnoreCase );
					if(content == "" || !rgx.IsMatch(content)) {
						AnalyticsManager.Instance.LogEvent("Popup:Fail:Email", (int)type);
						ShowEmailError();
						return;
					}
				}
				
				// Free-text types need a message of at least 5 characters, so "hi" is rejected.
				// The STL and SchoolDetails types are exempt.
				if( type != EnuTextInputPopupType.SendSTLEmail && type != EnuTextInputPopupType.SendSTLEmailGears && type != EnuTextInputPopupType.SchoolDetails && textInput.value.Length < 5 ) {
					AnalyticsManager.Instance.LogEvent("Popup:Fail:Message", (int)type);
					LanguageManager lm = LanguageManager.Instance;
					PopupManager.Instance.ShowInfoPopup(lm.GetTextValue("PopupTitle36"), lm.GetTextValue("PopupContent60"), lm.GetTextValue("ButtonOk"), null, string.Empty, PopupType.message);
					return;
				}
			}

			// The default type sends nothing, but still reaches the closing steps below and
			// destroys the popup.
			if (type == default(EnuTextInputPopupType)) {
				// nothing to send for the default type
			}
			else if (type == EnuTextInputPopupType.SetChallengeInfo) {
				if(string.IsNullOrEmpty(emailInput.value.Trim()) || string.IsNullOrEmpty(textInput.value.Trim())) {
					return;
				}

				ShapeManager.Instance.ShowLoadingIndicator(false);

				DesignInfo design = ReplayManager.Instance.display.canv.GetDesign();

				// The challenge title comes from emailInput and its description from textInput,
				// the same mapping the preview tile uses. thirdInput is passed as the last
				// argument.
				SocialManager.Instance.AddUserChallenge(emailInput.value.Trim(), textInput.value.Trim(), (int)design.designType, design.globalUID, 12, HandleSocialEvents.Instance.gameObject, -1, thirdInput.value.Trim());

				// The design is marked shared and its metadata saved right after the request is
				// issued.
				design.isShared = true;
				design.SaveMetadata();
			}
			else if (type == EnuTextInputPopupType.ReplayComment) {
				if (!string.IsNullOrEmpty(textInput.value.Trim())) {
					ReplayManager.Instance.InsertReplayStep(UndoRedoType.KCAction_Comment, textInput.value.Trim());
				}
			}
			else if (type == EnuTextInputPopupType.ReportChallenge || type == EnuTextInputPopupType.ReportComment || type == EnuTextInputPopupType.ReportUser) {
				// done in the report popups
			}
			else if (type == EnuTextInputPopupType.SendSTLEmail || type == EnuTextInputPopupType.SendSTLEmailGears) {
				AnalyticsManager.Instance.LogEvent("Popups:GetSTL:ByEmail");
				// The local download count and the server increment happen only when stlLimit is
				// positive.
				if (SocialManager.Instance.stlLimit > 0) {
					SocialManager.Instance.stlDownloads++;
					SocialManager.Instance.IncrementStlDownloads(HandleSocialEvents.Instance.gameObject);
				}
				// content holds either the validated typed address or the account email chosen
				// above.
				SocialManager.Instance.ExportDesignToSTL(DesignManager.Instance.selectedDesign.globalUID, content, false, HandleSocialEvents.Instance.gameObject);
				
				LanguageManager lm = LanguageManager.Instance;
				PopupManager.Instance.ShowInfoPopup(lm.GetTextValue("DialogTitle12"), lm.GetTextValue("PopupContent18"), lm.GetTextValue("ButtonOk"), null, string.Empty, PopupType.message);
			}
			else if (type == EnuTextInputPopupType.SchoolDetails) {

				// All three errors are hidden first, so each attempt shows at most one: a blank
				// textInput, then a blank thirdInput, then an invalid email, in that order.
				missingSchoolError.SetActive(false);
				missingNameError.SetActive(false);
				incorrectEmailError.SetActive(false);

				if(textInput.value.Trim() == string.Empty) {
					missingSchoolError.transform.localScale = Vector3.zero;
					missingSchoolError.SetActive(true);
					iTween.ScaleTo(missingSchoolError, iTween.Hash("scale", Vector3.one, "time", 0.5f, "easetype", "easeOutBack"));
					return;
				}
				if(thirdInput.value.Trim() == string.Empty) {
					missingNameError.transform.localScale = Vector3.zero;
					missingNameError.SetActive(true);
					iTween.ScaleTo(missingNameError, iTween.Hash("scale", Vector3.one, "time", 0.5f, "easetype", "easeOutBack"));
					return;
				}

				// content is reset from the typed field here, so for SchoolDetails an account
				// email picked in the shared block above is not used.
				content = emailInput.value.Trim();
				emailInput.value = content;
				rgx = new Regex( CyneRa.Utilities.InputValidation.emailValidationRegex, RegexOptions.IgnoreCase );
				if(!rgx.IsMatch(content)) {
					incorrectEmailError.transform.localScale = Vector3.zero;
					incorrectEmailError.SetActive(true);
					iTween.ScaleTo(incorrectEmailError, iTween.Hash("scale", Vector3.one, "time", 0.5f, "easetype", "easeOutBack"));
					return;
				}

				SocialManager.Instance.SendSchoolDetails(false, thirdInput.value, content, textInput.value, string.Empty, HandleSocialEvents.Instance.gameObject);

				LanguageManager lm = LanguageManager.Instance;
				PopupManager.Instance.ShowInfoPopup(lm.GetTextValue("DialogTitle13"), lm.GetTextValue("QuestionSchoolDetailsReceived"), lm.GetTextValue("ButtonOk"), null,string.Empty, PopupType.message);
			}
			else if (type == EnuTextInputPopupType.SetProxyCredentials) {
				// The inputs go in the same roles they were filled with in ShowTextInputPopup:
				// emailInput host, thirdInput port, textInput user, fourthInput password. The
				// offline path differs only in its final argument.
				SocialManager.Instance.SetProxyInfo(true, emailInput.value,
				                                    thirdInput.value, textInput.value, 
				                                    fourthInput.value, true, true);
			}
			else if (type == EnuTextInputPopupType.Feedback) {
				string deviceInfo = "Device type: " + SystemInfo.deviceType + " / name: " + SystemInfo.deviceName + " / model: " + SystemInfo.deviceModel + " / operating system: " + SystemInfo.operatingSystem + " / Application.platform: " + Application.platform;
				// The send also depends on m_bIsConnectedToInternet, a separate flag from the
				// IsConnectedToInternet check at the top.
				if (SocialManager.Instance.m_bIsConnectedToInternet)
					SocialManager.Instance.EmailUserQuestion(textInput.value, deviceInfo, "", true);
			}
			else if (type == EnuTextInputPopupType.CommentReply) {
				string commentText = textInput.value.Trim();
				// When the text has Arabic characters and an SL_NGUIInput is attached, the raw
				// text held before display fixes is sent instead of the shaped one.
				if (ArabicFixer.HasArabicCharacters(commentText) && textInput.GetComponent<SL_NGUIInput>()) {
					commentText = textInput.GetComponent<SL_NGUIInput>().textBeforeFixes;
				}
				// With the gallery item open, the reply targets the selected design. Otherwise it
				// takes the notification target id up to its first colon, so "abc:7" gives "abc".
				string designUid = (DesignManager.Instance.selectedGalleryItemRoot.activeSelf) ? DesignManager.Instance.selectedDesign.globalUID : NotificationsManager.Instance.messageScroller._selectedGroupNotification.targetId.Split(':')[0];
				int parentId = (DesignManager.Instance.selectedGalleryItemRoot.activeSelf) ? SelectedGalleryItem.Instance.currentCommentParentId : NotificationsManager.Instance.messageScroller.replyingToCommentId;
				int localCommentId = 0;
				// A local reply row is added only in the gallery view; otherwise localCommentId
				// stays 0.
				if (DesignManager.Instance.selectedGalleryItemRoot.activeSelf) {
					localCommentId = SelectedGalleryItem.Instance.commentList.AddCommentReply(commentText, SelectedGalleryItem.Instance.currentCommentParentId);
				}
				SocialManager.Instance.AddComment(designUid, System.DateTime.UtcNow.ToString(SocialManager.TIMESTAMP_FORMAT), commentText, 0, HandleSocialEvents.Instance.gameObject, -1, "", parentId, localCommentId);
			}
		}
		else {
			if (type == EnuTextInputPopupType.SetProxyCredentials)
			{
				SocialManager.Instance.SetProxyInfo(true, emailInput.value,
				                                    thirdInput.value, textInput.value, 
				                                    fourthInput.value, true, false);
				Destroy(gameObject);
				return;
			}
			else {
				LanguageManager lm = LanguageManager.Instance;
				PopupManager.Instance.ShowInfoPopup(lm.GetTextValue("ConnectionErrorTitle"), lm.GetTextValue("ConnectionError"), lm.GetTextValue("ButtonOk"), null,string.Empty, PopupType.message);
				return;
			}
		}

		// The closing steps for every completed online type: close the extended comment view,
		// uncheck the button that opened the popup, and destroy the popup.
		SelectedGalleryItem.Instance.CloseExtendedAddComment();
		if (buttonToUncheck != null) {
			buttonToUncheck.ChangeSelection(false);
		}
		Destroy(gameObject);
	}

	void ShowEmailError() {
		// Stopping any running scale tween makes the error pop in again from zero scale on every
		// failed attempt.
		iTween.Stop(incorrectEmailError);
		incorrectEmailError.transform.localScale = Vector3.zero;
		incorrectEmailError.SetActive(true);
		iTween.ScaleTo(incorrectEmailError, iTween.Hash("scale", Vector3.one, "time", 0.5f, "easetype", "easeOutBack"));
	}

	public void OnRightButtonClicked () {
		if (buttonToUncheck != null) {
			buttonToUncheck.ChangeSelection(false);
		}
		// Cancelling proxy entry clears the connection-test flag, hides the login spinner and
		// cancels pending data retrieval.
		if (type == EnuTextInputPopupType.SetProxyCredentials) {
			SocialManager.Instance.initialConnectionTestInProgress = false;
			LoginManager.Instance.HideLoadingIndicator();
			HandleSocialEvents.Instance.CancelDataRetrieval(true);
		}
		else if (type == EnuTextInputPopupType.SendSTLEmail) {
			LanguageManager lm = LanguageManager.Instance;
			PopupManager.Instance.ShowInfoPopup(lm.GetTextValue("PopupTitleGettingStl"), lm.GetTextValue("PopupContentGettingStl"), lm.GetTextValue("ButtonOk"), null, string.Empty, PopupType.message);
			
			// The empty address with true requests in-app delivery instead of email. The next
			// notification poll is pulled forward to 10 seconds.
			SocialManager.Instance.ExportDesignToSTL(DesignManager.Instance.selectedDesign.globalUID, "", true, HandleSocialEvents.Instance.gameObject);
			NotificationsManager.Instance.NextNotificationPollInSeconds(10f);
			AnalyticsManager.Instance.LogEvent("Popups:GetSTL:InApp");

			if (SocialManager.Instance.stlLimit > 0) {
				SocialManager.Instance.stlDownloads++;
				SocialManager.Instance.IncrementStlDownloads(HandleSocialEvents.Instance.gameObject);
			}
		}
		else if (type == EnuTextInputPopupType.ReportUser) {
			// Cancelling a user report shows the user popup's panel and buttons again.
			PopupManager.Instance.currentUserPopup.isoPanel.SetActive(true);
			PopupManager.Instance.currentUserPopup.buttonRoot.SetActive(true);
		}

		Destroy(gameObject);
	}

	private void OnCenterButtonClicked() {
		if (buttonToUncheck != null) {
			buttonToUncheck.ChangeSelection(false);
		}
		Destroy(gameObject);
	}

	public void NotInSchoolPressed () {
		LanguageManager lm = LanguageManager.Instance;
		PopupManager.Instance.ShowInfoPopup(lm.GetTextValue("PopupTitleNoSchool"), lm.GetTextValue("PopupContentNoSchool"), lm.GetTextValue("ButtonOk"), null, string.Empty, PopupType.message);
		Destroy(gameObject);
	}

	/// <summary>
	/// Hiding with success also shows the tick and calls LicenseKeyAdded. The tick is then turned
	/// off again when GetCodeID returns 0, so that check must come after the call.
	/// </summary>
	public void UpdateLicenceSection() {
		HideLicenceInputLoadingIndicator(true);
		if (UserSettings.Instance.GetCodeID() == 0) {
			licenseTick.enabled = false;
		}
	}

	/// <summary>
	/// The error and the tick are always opposite: success shows the tick, failure shows the error.
	/// </summary>
	public void HideLicenceInputLoadingIndicator(bool hasSucceeded) {
		licenseLoadingIndicator.SetActive(false);
		licenseError.SetActive(!hasSucceeded);
		licenseTick.enabled = hasSucceeded;
		if (hasSucceeded) {
			PopupManager.Instance.LicenseKeyAdded();
		}
	}

	public void LicenseInputChanged() {
		licenseError.SetActive(false);
	}

	/// <summary>
	/// The parameter, not the licenseInput field, is read here.
	/// </summary>
	public void SubmitLicenceCode(UIInput licenseInput) {

		// An active spinner means a code is already being checked, so resubmits are ignored until
		// HideLicenceInputLoadingIndicator turns it off.
		if (licenseLoadingIndicator.activeSelf) { return; }

		string input = licenseInput.value.Trim();
		if (!SocialManager.Instance.m_bIsConnectedToInternet) {
			LanguageManager lm = LanguageManager.Instance;
			PopupManager.Instance.ShowInfoPopup(lm.GetTextValue("ConnectionRequiredTitle"), lm.GetTextValue("ConnectionError"), lm.GetTextValue("ButtonOk"), null, "", PopupType.message);
		}
		else if (UserSettings.Instance.VerifyUnlockCode(input, licenseInput)) {
			licenseTick.enabled = false;

			licenseLoadingIndicator.SetActive(true);
		}
	}
}
