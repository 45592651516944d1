/*
 * Drives one popup dialog: a Show method fills the labels, icon and inputs, hides the buttons that
 * layout doesn't use, and records a receiver object and a message name. Later, a button handler
 * picks a response from which other buttons are active. It sends that response to the receiver
 * with Unity's SendMessage, clears PopupManager's current popup if it is this one, and destroys
 * the popup's GameObject. Show must run before any click so the receiver is set; with no receiver
 * or an empty message name, clicks only close the popup. Localised text, Arabic reshaping and
 * small-screen scaling are applied during Show.
 */
using System;
using System.Collections.Generic;
using SmartLocalization;
using UnityEngine;

public class SimplePopup : MonoBehaviour
{
	public GameObject popupRoot;
	public GameObject iconRoot;
	public bool singleButton;
	public bool yesNoButtons;
	public UILabel titleLabel;
	public UILabel messageLabel;
	public UISprite icon;
	public UISprite iconBackground;
	public UIToggle toggle;
	public TweenColor tweenColour;
	/// <summary>
	/// Faces that ShowMaskedMakers scales from zero up to full size with a bounce.
	/// </summary>
	public GameObject[] maskedMakerFaces;

	public UIButtonSelectable buttonLeft;
	public UIButtonSelectable buttonRight;
	public UIButtonSelectable buttonCenter;
	public UIButtonSelectable buttonBottomLeft;
	public UIButtonSelectable buttonBottomRight;
	public UIButtonSelectable buttonBottomCenter;

	public BrowserItemClick currentSubmission;
	public BrowserItemClick newSubmission;
	public GameObject incorrectPasswordRegion;
	public UILabel clickLabel;
	public UILabel linkLabel;
	public UIInput titleInput;
	public UIInput descriptionInput;

	/// <summary>
	/// Set only by ShowEditMeshPopup; when it is non-null, the left button writes the edited title
	/// and description back into it before responding.
	/// </summary>
	private DataModelMesh _dataModelMesh;

	/// <summary>
	/// When this is non-empty, OnPopupClicked logs its last path segment, opens it and closes the
	/// popup.
	/// </summary>
	public string onClickUrl = "";

	public UIInput licenseInput;
	public UISprite licenseTick;
	public GameObject licenseLoadingIndicator;
	public GameObject licenseError;

	public UISprite titleImage;

	public Transform borderTransform;
	public bool worldUnlock = false;

	/// <summary>
	/// Target and method name for every button response; Show methods and SetReceiver overwrite
	/// both together.
	/// </summary>
	private GameObject responseReceiver;
	private string responseMessage;
	/// <summary>
	/// Set by ShowInfoPopup so that the next Update runs AdjustBackgroundHeight once.
	/// </summary>
	private bool adjustRequired;

	private void Update()
	{
		if (adjustRequired)
		{
			// AdjustBackgroundHeight clears the flag, so this runs on one frame per ShowInfoPopup
			// call.
			AdjustBackgroundHeight();
		}
	}

	private void OnDisable() {
		if(worldUnlock) {
			TODOList.Instance.DidTask(TODOList.Objective.ReachLevel, 3);
		}
	}

	/// <summary>
	/// Returns only buttons that are assigned and have activeSelf set, in the fixed order left,
	/// right, center, then the three bottom buttons; a button under an inactive parent still
	/// counts.
	/// </summary>
	public List<UIButtonSelectable> GetPopupButtons()
	{
		List<UIButtonSelectable> buttonList = new List<UIButtonSelectable>();
		if (buttonLeft != null && buttonLeft.gameObject.activeSelf)
		{
			buttonList.Add (buttonLeft);
		}
		if (buttonRight != null && buttonRight.gameObject.activeSelf)
		{
			buttonList.Add (buttonRight);
		}
		if (buttonCenter != null && buttonCenter.gameObject.activeSelf)
		{
			buttonList.Add (buttonCenter);
		}
		if (buttonBottomLeft != null && buttonBottomLeft.gameObject.activeSelf)
		{
			buttonList.Add (buttonBottomLeft);
		}
		if (buttonBottomRight != null && buttonBottomRight.gameObject.activeSelf)
		{
			buttonList.Add (buttonBottomRight);
		}
		if (buttonBottomCenter != null && buttonBottomCenter.gameObject.activeSelf)
		{
			buttonList.Add (buttonBottomCenter);
		}
		return buttonList;
	}

	public void ShowInfoPopup(string sTitle, string sMessage, string sButtonLabel, GameObject pResponseReceiver, string sResponseMessage, Color backgroundColour, string spriteName, bool withLicense = false)
	{
		// With a licence the left and right buttons stay visible, and singleButton becomes false.
		if (buttonLeft && !withLicense)
			buttonLeft.gameObject.SetActive(false);
		if (buttonRight && !withLicense)
			buttonRight.gameObject.SetActive(false);
		if (incorrectPasswordRegion)
			incorrectPasswordRegion.SetActive(false);

		singleButton = !withLicense;

		titleLabel.text = sTitle;
		if (ArabicSupport.ArabicFixer.IsCurrentLanguageArabic) {
			// Arabic text is reshaped and wrapped to the label's width and font before it is
			// assigned, because the label can't lay it out itself.
			sMessage = ArabicSupport.ArabicFixer.GetCorrectMultiLineText (sMessage, messageLabel.width, messageLabel.bitmapFont, messageLabel.ArabicFontSize);
		}
		messageLabel.text = sMessage;
		if (icon)
		{
			icon.spriteName = spriteName;
			icon.MakePixelPerfect();
		}
		if (iconBackground)
		{
			iconBackground.color = backgroundColour;
		}

		// The flag makes Update call AdjustBackgroundHeight on the next frame, after the new text
		// is in place.
		adjustRequired = true;

		responseMessage = sResponseMessage;
		responseReceiver = pResponseReceiver;

		if (PerfManager.Instance.isSmallScreen)
		{
			// Small screens get the same fixed enlargement that the other Show methods apply.
			transform.localScale = new Vector3(1.85f, 1.85f, 1f);
		}

		// Set the selected object.
		UIInput.selection = null;
		UICamera.selectedObject = buttonCenter.gameObject;
	}

	/// <summary>
	/// Populate the fields for the Edit Mesh popup, ready to modify the DataModelMesh.
	/// </summary>
	/// <param name="dataModelMesh">The DataModelMesh to modify</param>
	/// <param name="pResponseReceiver">P response receiver.</param>
	/// <param name="sResponseMessage">S response message.</param>
	public void ShowEditMeshPopup(DataModelMesh dataModelMesh, GameObject pResponseReceiver, string sResponseMessage)
	{
		_dataModelMesh = dataModelMesh;

		titleInput.value = dataModelMesh.GetLocalisedName();
		descriptionInput.value = dataModelMesh.GetLocalisedDescription();

		responseMessage = sResponseMessage;
		responseReceiver = pResponseReceiver;
	}

	public void ShowMaskedMakers()
	{
		if (maskedMakerFaces == null)
		{
			return;
		}

		foreach (GameObject maskedMaker in maskedMakerFaces)
		{
			maskedMaker.transform.localScale = Vector3.zero;
			maskedMaker.SetActive(true);

			// Each face starts at zero scale, so this tween grows it to full size over 0.75 s.
			iTween.ScaleTo(maskedMaker, iTween.Hash("scale", Vector3.one, "time", 0.75f, "easetype", "easeOutBounce"));
		}
	}

	private void AdjustBackgroundHeight()
	{
		adjustRequired = false;
	}

	public void ShowYesNoPopup(string sTitle, string sMessage, string sButtonLabelYes, string sButtonLabelNo, GameObject pResponseReceiver, string sResponseMessage, Color backgroundColour, string spriteName, bool displayToggle = false)
	{
		if (buttonCenter)
			buttonCenter.gameObject.SetActive(false);

		if (incorrectPasswordRegion)
			incorrectPasswordRegion.SetActive(false);

		titleLabel.text = sTitle;
		if (messageLabel) {
			if (ArabicSupport.ArabicFixer.IsCurrentLanguageArabic) {
				sMessage = ArabicSupport.ArabicFixer.GetCorrectMultiLineText (sMessage, messageLabel.width, messageLabel.bitmapFont, messageLabel.ArabicFontSize);
			}
			messageLabel.text = sMessage;
		}
		if (icon)
		{
			icon.spriteName = spriteName;
			icon.MakePixelPerfect();
		}
		// Unlike icon, iconBackground is used without a null check, so this layout must have one.
		iconBackground.color = backgroundColour;

		if (displayToggle)
		{
			// Once the toggle is shown, OnLeftButtonClicked refuses to proceed until it is ticked.
			toggle.gameObject.SetActive(true);
		}

		yesNoButtons = true;

		responseMessage = sResponseMessage;
		responseReceiver = pResponseReceiver;

		if (PerfManager.Instance.isSmallScreen)
		{
			transform.localScale = new Vector3(1.85f, 1.85f, 1f);
		}
	}

	public void ShowReplaceSubmissionPopup(GameObject pResponseReceiver, string sResponseMessage)
	{
		newSubmission.SetDesignInfo(DesignManager.Instance.selectedDesign);
		string design_id = Competition.Instance.currentCompetitionDetails.userSubmission.design_id;
		// The current submission is found by looking up the competition entry's design_id among
		// the user's owned designs.
		currentSubmission.SetDesignInfo (DesignManager.Instance.ownedDesigns [design_id]);

		newSubmission.RefreshDesignInfo (false);
		currentSubmission.RefreshDesignInfo (false);

		// A cover picture is fetched only when no thumbnail snapshot is cached, a thumbnail URL
		// exists and the device is online; the coroutine runs on this popup, so it stops if the
		// popup is destroyed first.
		if (newSubmission.designInfo.GetThumbnailSnapshot () == null && newSubmission.designInfo.thumbnailUrl != "" && SocialManager.IsConnectedToInternet)
		{
			StartCoroutine(SocialManager.Instance.GetCoverPicture(newSubmission.designInfo, true, true, newSubmission.gameObject));
		}

		if (currentSubmission.designInfo.GetThumbnailSnapshot () == null && currentSubmission.designInfo.thumbnailUrl != "" && SocialManager.IsConnectedToInternet)
		{
			StartCoroutine(SocialManager.Instance.GetCoverPicture(currentSubmission.designInfo, true, true, currentSubmission.gameObject));
		}

		responseMessage = sResponseMessage;
		responseReceiver = pResponseReceiver;
	}

	public void ShowThreeButtonsPopup(string sTitle, string sMessage, string sLeftButtonLabel, string sCenterButtonLabel, string sRightButtonLabel, GameObject pResponseReceiver, string sResponseMessage, Color backgroundColour, string spriteName)
	{
		incorrectPasswordRegion.SetActive(false);

		titleLabel.text = sTitle;
		messageLabel.text = sMessage;
		icon.spriteName = spriteName;
		icon.MakePixelPerfect();

		// Turn off the selected effect on the center button.
		UIKeyBinding[] keyBindings = buttonCenter.GetComponents<UIKeyBinding>();
		// With every UIKeyBinding on the center button disabled, bound keys no longer act on it in
		// this three-way layout.
		foreach (UIKeyBinding keyBinding in keyBindings)
		{
			keyBinding.enabled = false;
		}

		responseMessage = sResponseMessage;
		responseReceiver = pResponseReceiver;

		if (PerfManager.Instance.isSmallScreen)
		{
			transform.localScale = new Vector3(1.85f, 1.85f, 1f);
		}
	}

	public void ShowFiveButtonsPopup (string sTitle, string sMessage, string sLeftTopButtonLabel, string sCenterTopButtonLabel, string sRightTopButtonLabel, string sLeftBotButtonLabel, string sRightBotButtonLabel, GameObject pResponseReceiver, string sResponseMessage)
	{
		incorrectPasswordRegion.SetActive(false);
		buttonBottomCenter.gameObject.SetActive (false);

		titleLabel.text = sTitle;
		messageLabel.text = sMessage;

		// Each of the five buttons is made 20 units narrower in both collider and sprite. The left
		// pair moves 10 units left and the right pair 10 units right, which widens the gaps beside
		// the unmoved centre button. The changes are relative to the current sizes, so they assume
		// the prefab's original layout.
		Vector3 offset = new Vector3 (20, 0 ,0);
		(buttonLeft.GetComponent<Collider> () as BoxCollider).size -= offset;
		UISprite sprite = buttonLeft.GetComponentInChildren<UISprite>();
		sprite.SetDimensions (sprite.width - 20, sprite.height);
		buttonLeft.transform.localPosition -= new Vector3(10, 0, 0);
		(buttonRight.GetComponent<Collider> () as BoxCollider).size -= offset;
		sprite = buttonRight.GetComponentInChildren<UISprite> ();
		sprite.SetDimensions (sprite.width - 20, sprite.height);
		buttonRight.transform.localPosition += new Vector3(10, 0, 0);
		(buttonCenter.GetComponent<Collider> () as BoxCollider).size -= offset;
		sprite = buttonCenter.GetComponentInChildren<UISprite> ();
		sprite.SetDimensions (sprite.width - 20, sprite.height);

		(buttonBottomLeft.GetComponent<Collider> () as BoxCollider).size -= offset;
		sprite = buttonBottomLeft.GetComponentInChildren<UISprite> ();
		sprite.SetDimensions (sprite.width - 20, sprite.height);
		buttonBottomLeft.transform.localPosition -= new Vector3(10,0,0);
		(buttonBottomRight.GetComponent<Collider> () as BoxCollider).size -= offset;
		sprite = buttonBottomRight.GetComponentInChildren<UISprite>();
		sprite.SetDimensions (sprite.width - 20, sprite.height);
		buttonBottomRight.transform.localPosition += new Vector3(10,0,0);

		responseMessage = sResponseMessage;
		responseReceiver = pResponseReceiver;
	}

	public void SetReceiver(GameObject pResponseReceiver, string sResponseMessage)
	{
		// Swaps the response target without changing any content, for popups whose content was set
		// elsewhere.
		responseMessage = sResponseMessage;
		responseReceiver = pResponseReceiver;
	}
		
	public void ShowIncorrectPasswordPopup(string sTitle, string sMessage, string sButtonLabel, GameObject pResponseReceiver, string sResponseMessage)
	{
		// The info layout is reused with a blue background and no icon sprite, then the
		// password-reset link region is added.
		ShowInfoPopup(sTitle, sMessage, sButtonLabel, pResponseReceiver, sResponseMessage, PopupManager.Instance.blue, "", false);

		incorrectPasswordRegion.SetActive(true);
		linkLabel.fontSize = clickLabel.fontSize;

		LanguageManager languageManager = LanguageManager.Instance;
		clickLabel.text = languageManager.GetTextValue("PopupContent79");
		linkLabel.text = languageManager.GetTextValue("PopupContent80");

		// Only the shown code decides the branch: this tests whether the click text contains the
		// link text.
		if (clickLabel.text.Contains (linkLabel.text)) {
			string _b = linkLabel.text;
			// The link label first gets the click text up to the link text. For "Click here to
			// reset" with link "here", it holds "Click ", and it is then placed to the right of
			// the click label by its own width.
			linkLabel.text = clickLabel.text.Remove(clickLabel.text.IndexOf(linkLabel.text));
			linkLabel.transform.localPosition = clickLabel.transform.localPosition + new Vector3 (linkLabel.width, 0,0); //Assuming that the remaining part is the link,
			// The link words inside the click text are wrapped in an NGUI colour tag, and the link
			// label gets only those words, underlined.
			clickLabel.text = clickLabel.text.Replace (_b, string.Format ("[00000000]{0}[-]", _b));
			linkLabel.text = string.Format ("[u]{0}[/u]", _b);
		} 
		else {
			// When the link text isn't found, the link label takes over the whole click text at
			// the same position and width, and the click label is hidden.
			linkLabel.text = clickLabel.text;
			linkLabel.transform.localPosition = clickLabel.transform.localPosition;
			linkLabel.overflowMethod = UILabel.Overflow.ResizeHeight;
			linkLabel.width = clickLabel.width;
			clickLabel.enabled = false;
		}
		linkLabel.ResizeCollider ();
		(linkLabel.GetComponent<Collider> () as BoxCollider).size += new Vector3 (linkLabel.fontSize * .5f, linkLabel.fontSize, 0);


		// Scale up on small screens.
		if (PerfManager.Instance.isSmallScreen)
		{
			transform.localScale = new Vector3(1.85f, 1.85f, 1f);
		}
	}
		
	public void ToggleModuleSelectObjects(bool visible)
	{
		GetComponentInChildren<UniflowGallery>().ShowingTutorial(visible);
	}

	/// <summary>
	/// Current designs will use this method OnClick for their links, will remain as is
	/// Any new design elements could use the OnSingle/DoubleClicked event
	/// UNLESS you explicitly want people to not be fuddling around with left/right clicks for extra fun
	/// </summary>
	public void OnClick()
	{
		// Only the incorrect-password popup reacts here; any other popup ignores plain clicks.
		if (gameObject.name == "PopupIncorrectPassword")
		{
			if (SocialManager.IsConnectedToInternet)
			{
				// When online, the reset link is requested for the username typed at login, the
				// loading indicator is hidden, and this popup closes.
				SocialManager.Instance.SendForgetPasswordLink(LoginManager.Instance.usernameInputText, HandleSocialEvents.Instance.gameObject);
				DesignManager.Instance.ShowLoadingIndicator(false);
				Destroy (gameObject);
			}
			else
			{
				LanguageManager languageManager = LanguageManager.Instance;
				// When offline, a connection-error popup is shown and this one stays open, so the
				// user can retry.
				PopupManager.Instance.ShowInfoPopup (languageManager.GetTextValue("PopupTitle70"), languageManager.GetTextValue("ConnectionError"), languageManager.GetTextValue("ButtonOk"), null, "", PopupType.message);
			}
		}
	}

	/// <summary>
	/// Buttons should be able to use their colliders (via UIButton) to send clicks to this method as well
	/// </summary>
	private void OnLeftButtonClicked()
	{
		// A visible but unticked toggle blocks the action: the colour tween restarts to flag it,
		// and the popup stays open.
		if (toggle != null && toggle.gameObject.activeSelf && !toggle.value)
		{
			tweenColour.ResetToBeginning();
			tweenColour.PlayForward();
			return;
		}
		if (responseReceiver != null && responseMessage != "")
		{
			// In a three-button layout the receiver gets the string "left"; otherwise it gets
			// true, the confirm answer of a yes/no or edit popup.
			if (buttonRight.gameObject.activeSelf && buttonCenter != null && buttonCenter.gameObject.activeSelf)
			{
				responseReceiver.SendMessage(responseMessage, "left");
			}
			else
			{
				// Edits are written into the mesh only on this confirm path, so closing any other
				// way leaves the mesh unchanged.
				if (_dataModelMesh != null)
				{
					_dataModelMesh.meshName = titleInput.value;
					_dataModelMesh.SetLocalisedName(titleInput.value);
					_dataModelMesh.SetLocalisedDescription(descriptionInput.value);
				}

				responseReceiver.SendMessage(responseMessage, true);
			}
		}

		if (PopupManager.Instance.CurrentPopup == this)
		{
			PopupManager.Instance.CurrentPopup = null;
		}

		Destroy(gameObject);
	}

	private void OnRightButtonClicked()
	{
		if (responseReceiver != null && responseMessage != "")
		{
			// This mirrors the left button: it sends "right" in a three-button layout and false
			// otherwise.
			if (buttonLeft.gameObject.activeSelf && buttonCenter != null && buttonCenter.gameObject.activeSelf)
			{
				responseReceiver.SendMessage(responseMessage, "right");
			}
			else
			{
				responseReceiver.SendMessage(responseMessage, false);
			}
		}

		if (PopupManager.Instance.CurrentPopup == this)
		{
			PopupManager.Instance.CurrentPopup = null;
		}
		Destroy(gameObject);
	}

	public void OnCenterButtonClicked()
	{
		if (responseReceiver != null && responseMessage != "")
		{
			if (buttonRight.gameObject.activeSelf && buttonLeft.gameObject.activeSelf)
			{
				responseReceiver.SendMessage(responseMessage, "center");
			}
			else
			{
				// In a single-button layout the popup is unregistered as the current info popup
				// before the message is sent, and the message carries no argument.
				// DontRequireReceiver stops Unity from logging an error when no handler exists.
				PopupManager.Instance.UnsetCurrentInfoPopup(this);

				responseReceiver.SendMessage(responseMessage, SendMessageOptions.DontRequireReceiver);
			}
		}

		if (PopupManager.Instance.CurrentPopup == this)
		{
			PopupManager.Instance.CurrentPopup = null;
		}

		// Closing by the center button also restores the mesh importer's camera when its panel is
		// open.
		if (MeshImporter.Instance.panel.activeSelf)
		{
			MeshImporter.Instance.ReenableMeshCamera();
		}

		if (LoginManager.Instance.popupCreateStudent)
		{
			// It also re-enables the account-creation popup's colliders when that popup exists.
			LoginManager.Instance.popupCreateStudent.GetComponent<PopupCreateAccount>().EnableDisableColliders(true);
		}

		Destroy(gameObject);
	}

	private void OnBottomLeftButtonClicked()
	{
		if (responseReceiver != null && responseMessage != "")
		{
			// Bottom buttons follow the top ones: a named string when the other side's top button
			// and the center button are active, otherwise true or false.
			if (buttonRight.gameObject.activeSelf && buttonCenter.gameObject.activeSelf)
			{
				responseReceiver.SendMessage(responseMessage, "bottomLeft");
			}
			else
			{
				responseReceiver.SendMessage(responseMessage, true);
			}
		}

		if (PopupManager.Instance.CurrentPopup == this)
		{
			PopupManager.Instance.CurrentPopup = null;
		}
		Destroy(gameObject);
	}

	private void OnBottomRightButtonClicked()
	{
		if (responseReceiver != null && responseMessage != "")
		{
			if (buttonLeft.gameObject.activeSelf && buttonCenter.gameObject.activeSelf)
			{
				responseReceiver.SendMessage(responseMessage, "bottomRight");
			}
			else
			{
				responseReceiver.SendMessage(responseMessage, false);
			}
		}

		if (PopupManager.Instance.CurrentPopup == this)
		{
			PopupManager.Instance.CurrentPopup = null;
		}
		Destroy(gameObject);
	}

	public void OnBottomCenterButtonClicked()
	{
		if (responseReceiver != null && responseMessage != "")
		{
			if (buttonRight.gameObject.activeSelf && buttonLeft.gameObject.activeSelf)
			{
				responseReceiver.SendMessage(responseMessage, "bottomCenter");
			}
			else
			{
				// As with the center button, the single-button path unregisters the info popup and
				// sends the message with no argument. Unlike that path, it doesn't add
				// DontRequireReceiver.
				PopupManager.Instance.UnsetCurrentInfoPopup(this);
				responseReceiver.SendMessage(responseMessage);
			}
		}

		if (PopupManager.Instance.CurrentPopup == this)
		{
			PopupManager.Instance.CurrentPopup = null;
		}
		Destroy(gameObject);
	}

	public void OnPopupClicked()
	{
		if(onClickUrl != "") {
			// The analytics event gets the text after the last '/': for "a/b/c" the index is 3 + 1
			// = 4, giving "c"; with no '/' it is -1 + 1 = 0, so the whole string is logged.
			var lastPartOfUrl = onClickUrl.LastIndexOf('/') + 1;
			AnalyticsManager.Instance.LogEvent("Popups:ClickedUrl:" + onClickUrl.Substring (lastPartOfUrl), -1);
			Application.OpenURL (onClickUrl);
			PopupManager.Instance.CurrentPopup = null;
			Destroy(gameObject);
		}
	}

	public void Close()
	{
		// Destroys the popup without sending a response or clearing PopupManager's current popup.
		Destroy(gameObject);
	}

	//Start: Supports for the in game events.
	public void FreeTrialButtonPressed() {
		// Each in-game event button logs an analytics event, then opens a fixed web address; the
		// popup stays open.
		AnalyticsManager.Instance.LogEvent("Popups:GetStl:GoToFreeTrial", -1);
		Application.OpenURL("https://dashboard.example/get_trial?utm_source=get-stl&utm_medium=in-app&utm_campaign=app3d");
	}
	public void JoinCommunityButtonPressed() {
		AnalyticsManager.Instance.LogEvent("Popups:GetStl:JoinCommunity", -1);
		Application.OpenURL("http://community.example/join-now?utm_source=get-stl&utm_medium=in-app&utm_campaign=app3d");
	}
	//End: Supports for the in game events.
}
