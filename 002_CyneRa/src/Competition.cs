/*
 * Holds the current competition's details and drives the competition zone screens: the info banner
 * with its countdown, the hall of fame and current-entries galleries, the entry page and the entry
 * description panel. SetCompetitionFromArray parses server data into currentCompetitionDetails,
 * and SetCurrentCompetition also updates the shared terms label and video button. Most other
 * methods read or change that object. It is null until a competition is set and again after
 * ClearCurrentCompetition, and only some methods check for that. Submissions are stored at once
 * with id -1, and HandleReplies keeps or undoes them when the server replies. The banner texture
 * is cached on disk, keyed by competition id.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using DG.Tweening;
using CyneRa.Utilities;
using UnityEngine;

public class Competition : MonoBehaviour
{
	/// <summary>
	/// Registers the singleton; if more than one instance awakes, the last one to do so is the one
	/// Instance points to.
	/// </summary>
	private void Awake()
	{
		Debug.Log("Competition awake");
		Competition.Instance = this;
	}

	/// <summary>
	/// Refreshes the countdown each frame, but only while the zone panel is visible and a
	/// competition is set.
	/// </summary>
	private void Update()
	{
		if (this.zonePanel != null && this.zonePanel.activeInHierarchy && this.currentCompetitionDetails != null)
		{
			// Once end_time has passed the span is clamped to zero.
			TimeSpan timeSpan = this.currentCompetitionDetails.end_time - DateTime.UtcNow;
			if (timeSpan < TimeSpan.Zero)
			{
				timeSpan = TimeSpan.Zero;
			}
			// "D2" pads to at least two digits, so 3 days, 4 hours and 5 minutes show as 03, 04
			// and 05; 100 or more days show three digits. Seconds are not shown.
			ReferenceManagerStart.Instance.countdownLabelDays.text = timeSpan.Days.ToString("D2");
			ReferenceManagerStart.Instance.countdownLabelHours.text = timeSpan.Hours.ToString("D2");
			ReferenceManagerStart.Instance.countdownLabelMins.text = timeSpan.Minutes.ToString("D2");
		}
	}

	/// <summary>
	/// Every value is read as a string and parsed, so a missing key or a non-numeric id throws.
	/// With several competitions in the array each call overwrites the same details object, so the
	/// last one wins and its id is returned. An empty array returns -1.
	/// </summary>
	public int SetCompetitionFromArray(Dictionary<string, object> aCompetitionArray)
	{
		int result = -1;
		foreach (Dictionary<string, object> dictionary in ((Dictionary<string, object>[])aCompetitionArray["Competition"]))
		{
			result = int.Parse((string)dictionary["id"]);
			int moduleInt = int.Parse((string)dictionary["module"]);
			string cTitle = (string)dictionary["title"];
			string cDescription = (string)dictionary["description"];
			string cSubject = (string)dictionary["email_subject"];
			string cSubjectExt = (string)dictionary["email_subject_extended"];
			string cPrize = (string)dictionary["email_prize"];
			string cTermsAndConditions = (string)dictionary["terms_and_conditions"];
			string cEmailTitle = (string)dictionary["email_title"];
			string language = (string)dictionary["language"];
			// A null url becomes an empty string, which SetCurrentCompetition treats as "no video"
			// and uses to grey out the play button.
			string videoUrl = (dictionary["url"] != null) ? ((string)dictionary["url"]) : string.Empty;
			DateTime endTime = Convert.ToDateTime((string)dictionary["end_time"]);
			this.SetCurrentCompetition(result, moduleInt, cTitle, cDescription, cSubject, cEmailTitle, cSubjectExt, cPrize, cTermsAndConditions, language, endTime, videoUrl);
		}
		// The submission loop writes into currentCompetitionDetails, so that object must already
		// exist, either from the loop above or from an earlier call. With several submissions, the
		// last one is kept.
		if (aCompetitionArray.ContainsKey("CurrentUserSubmission"))
		{
			foreach (Dictionary<string, object> dictionary2 in ((Dictionary<string, object>[])aCompetitionArray["CurrentUserSubmission"]))
			{
				CompetitionSubmission competitionSubmission = new CompetitionSubmission();
				competitionSubmission.id = int.Parse((string)dictionary2["id"]);
				competitionSubmission.design_id = (string)dictionary2["design_id"];
				competitionSubmission.submission_description = (string)dictionary2["description"];
				this.currentCompetitionDetails.userSubmission = competitionSubmission;
			}
		}
		return result;
	}

	/// <summary>
	/// Reuses the existing details object instead of replacing it, so a userSubmission already
	/// stored on it survives unless a later step overwrites it.
	/// </summary>
	public void SetCurrentCompetition(int cId, int moduleInt, string cTitle, string cDescription, string cSubject, string cEmailTitle, string cSubjectExt, string cPrize, string cTermsAndConditions, string language, DateTime endTime, string videoUrl)
	{
		if (this.currentCompetitionDetails == null)
		{
			this.currentCompetitionDetails = new CompetitionDetails();
		}
		this.currentCompetitionDetails.id = cId;
		this.currentCompetitionDetails.module = (EnuDesignType)moduleInt;
		this.currentCompetitionDetails.title = cTitle;
		this.currentCompetitionDetails.description = cDescription;
		this.currentCompetitionDetails.subject = cSubject;
		this.currentCompetitionDetails.email_title = cEmailTitle;
		this.currentCompetitionDetails.subjectExt = cSubjectExt;
		this.currentCompetitionDetails.prize = cPrize;
		// Builds the banner address from the server, the id and the loaded language. For example,
		// id 12 with language code "en" gives
		// "<server>/competitions/get_tablet_banner/12.jpg?l=en".
		this.currentCompetitionDetails.banner_url = string.Concat(new object[]
		{
			SocialManager.Instance.activeWebServerAddress,
			"/competitions/get_tablet_banner/",
			cId,
			".jpg?l=",
			SmartLocalization.LanguageManager.Instance.CurrentlyLoadedCulture.languageCode
		});
		this.currentCompetitionDetails.termsAndConditions = cTermsAndConditions;
		this.currentCompetitionDetails.language = language;
		this.currentCompetitionDetails.end_time = endTime;
		this.currentCompetitionDetails.videoUrl = videoUrl;
		// Reset first, so a competition without a link in its terms never keeps the previous
		// competition's terms link.
		this.currentCompetitionDetails.termsUrl = "";
		if (cTermsAndConditions.Contains("http://") || cTermsAndConditions.Contains("https://"))
		{
			// The match starts at the first "http", and the URL text is then wrapped in the
			// label's colour markup.
			int num = cTermsAndConditions.IndexOf("http");
			this.currentCompetitionDetails.termsUrl = Regex.Match(cTermsAndConditions.Substring(num), "https?:\\/\\/(www\\.)?[-a-zA-Z0-9@:%._\\+~#=]{1,256}\\.[a-zA-Z0-9()]{1,6}\\b([-a-zA-Z0-9()@:%_\\+.~#?&//=]*)").Value;
			cTermsAndConditions = cTermsAndConditions.Insert(num + this.currentCompetitionDetails.termsUrl.Length, "[-][/c]");
			cTermsAndConditions = cTermsAndConditions.Insert(num, "[c][0066ff]");
			// The label's collider is enabled only when the terms contain a link, so the label can
			// be tapped only in that case.
			ReferenceManagerStart.Instance.competitionTermsLabel.GetComponent<BoxCollider>().enabled = true;
			ReferenceManagerStart.Instance.RefreshCompetitionTermsLabelColliderSize();
		}
		else
		{
			ReferenceManagerStart.Instance.competitionTermsLabel.GetComponent<BoxCollider>().enabled = false;
		}
		ReferenceManagerStart.Instance.competitionTermsLabel.text = cTermsAndConditions;
		ReferenceManagerStart.Instance.watchVideoCompetitionCollider.enabled = (videoUrl != null && videoUrl != string.Empty);
		ReferenceManagerStart.Instance.watchVideoCompetitionSprite.spriteName = ((videoUrl != null && videoUrl != string.Empty) ? "MAK_Comp - Play TV" : "MAK_Comp - Play TV grey");
		Debug.Log("Current competition is " + cTitle + " with url " + this.currentCompetitionDetails.termsUrl);
	}

	/// <summary>
	/// After this call, Update stops the countdown. Any method here that reads
	/// currentCompetitionDetails without a null check will throw until a competition is set again.
	/// </summary>
	public void ClearCurrentCompetition()
	{
		this.currentCompetitionDetails = null;
	}

	/// <summary>
	/// Records the entry locally before the server confirms it. Id -1 marks it as pending, and
	/// HandleReplies clears it again, together with the design's "entry" status, if submission
	/// fails.
	/// </summary>
	public void SetDesignAsMyEntry(DesignInfo designInfo)
	{
		this.currentCompetitionDetails.userSubmission = new CompetitionSubmission
		{
			id = -1,
			design_id = designInfo.globalUID,
			submission_description = string.Empty
		};
		SocialManager.Instance.SubmitDesignToCompetition(this.currentCompetitionDetails.id, designInfo.globalUID, string.Empty, string.Empty, true, base.gameObject, string.Empty);
		designInfo.challengeType = -1;
		designInfo.linkedId = this.currentCompetitionDetails.id;
		designInfo.linkedTitle = this.currentCompetitionDetails.title;
		designInfo.linkedStatus = "entry";
		// Ends the "create new entry" mode started by CurrentEntryButtonPressed.
		this.creatingNewEntry = false;
	}

	public void GoToEditorAndViewEntry()
	{
		// Set before the editor opens, so the editor can tell the design is being viewed as a
		// competition entry.
		this.browsingCompetitionEntries = true;
		DesignManager.Instance.StartGoToEditor("Customise", SelectedGalleryItem.Instance.customiseButtonSmall, false, EnuDesignType.NoModule);
	}

	/// <summary>
	/// Requires the current user to own the design, plus two separate tests, each passing if either
	/// the editor's design or the selected design satisfies it: not locked, and not a HeroLook.
	/// Because each test may be met by a different one of the two designs, both conditions need not
	/// hold for the same design.
	/// </summary>
	public bool CanEditSelectedDesign()
	{
		return DesignManager.Instance.ownerOfCurrentDesign && ((ShapeManager.Instance.GetDesign() != null && !ShapeManager.Instance.GetDesign().locked) || (DesignManager.Instance.selectedDesign != null && !DesignManager.Instance.selectedDesign.locked)) && ((ShapeManager.Instance.GetDesign() != null && ShapeManager.Instance.GetDesign().designType != EnuDesignType.HeroLook) || (DesignManager.Instance.selectedDesign != null && DesignManager.Instance.selectedDesign.designType != EnuDesignType.HeroLook));
	}

	/// <summary>
	/// Opens the panel in a loading state and requests the entry text. HandleReplies fills the
	/// panel when a reply with request type "FetchCompetitionEntryDescription" arrives.
	/// </summary>
	public void SetCompetitionDescriptionPanelState(bool show, EnuDesignType designType = EnuDesignType.Normal)
	{
		if (show)
		{
			this.competitionDescriptionPanel.SetActive(true);
			this.descriptionPanel_descriptionObject.SetActive(false);
			this.descriptionPanel_likeButton.gameObject.SetActive(false);
			this.descriptionPanel_loadingObject.SetActive(true);
			this.hallOfFameTabDescription.gameObject.SetActive(true);
			this.hallOfFameTabDecision.gameObject.SetActive(true);
			// The description tab is clicked while still active, so it is the selected tab. The
			// two tabs are then hidden again outside the hall of fame, where there is no decision
			// to show.
			this.hallOfFameTabDescription.OnClick();
			if (!this.inHallOfFame)
			{
				this.hallOfFameTabDescription.gameObject.SetActive(false);
				this.hallOfFameTabDecision.gameObject.SetActive(false);
			}
			// Needs both a current competition and a selected design, since both ids are read
			// without null checks.
			SocialManager.Instance.FetchCompetitionEntryDescription(this.currentCompetitionDetails.id, DesignManager.Instance.selectedDesign.globalUID, base.gameObject);
			return;
		}
		this.competitionDescriptionPanel.SetActive(false);
	}

	/// <summary>
	/// Clears the entry only when the removed design is the user's submission for the current
	/// competition. Any other design id is ignored.
	/// </summary>
	public void RemoveDesignFromCompetition(string designUid)
	{
		if (this.currentCompetitionDetails != null && this.currentCompetitionDetails.userSubmission != null && this.currentCompetitionDetails.userSubmission.design_id == designUid)
		{
			AnalyticsManager.Instance.LogEvent("Competition:Entry:Deleted", -1f);
			this.currentCompetitionDetails.userSubmission = null;
		}
	}

	/// <summary>
	/// Linear search over the pending design ids. PreviewDesignReply removes an id from this list
	/// and moves on one slot.
	/// </summary>
	public bool IsWaitingForDesign(string design_id)
	{
		using (List<string>.Enumerator enumerator = this._designIdsIAmWaitingFor.GetEnumerator())
		{
			while (enumerator.MoveNext())
			{
				if (enumerator.Current == design_id)
				{
					return true;
				}
			}
		}
		return false;
	}

	public void ZoneBackButtonPress()
	{
		// Hides the zone, which also shuts the home-page camera and the movie panel. The user is
		// then returned to the Shaper module and the challenge screen.
		this.DisplayCompetitionZone(false, false, true, false);
		this.browsingCompetitionEntries = false;
		DesignManager.Instance.currentModule = EnuDesignType.Shaper;
		ChallengeManager.Instance.ShowChallengeScreen(false, -1);
	}

	/// <summary>
	/// flag stays true in every branch except the editor one. When the editor is open it is left
	/// without opening the zone here; otherwise the zone is opened directly. The notification is
	/// closed in every case.
	/// </summary>
	public void OnCompetitionNotificationClicked()
	{
		bool flag = true;
		if (ShapeManager.Instance.isEditorEnabled)
		{
			DesignManager.Instance.LeaveEditor(true, false, false, false, null, false, false, false);
			flag = false;
		}
		else if (ReferenceManagerStart.Instance.homePageCamera.enabled || DesignManager.Instance.selectedGalleryItemRoot.activeSelf)
		{
			EventManager.EnableHomeScreenCameras(false, false, false, false);
			if (DesignManager.Instance.selectedGalleryItemRoot.activeSelf)
			{
				DesignManager.Instance.HideSelectedGalleryItem(true, false, false);
			}
		}
		// Over the game browser, or the profile opened over it, the zone opens as from the world: the browser is left with its game
		// and its place, as the tabs leave it (else the entry is taken for the game's, DesignManager.FinishGoToEditor.cs:345-352), and the
		// challenges tab is selected, under which the editor is left for the zone (DesignManager.LeaveEditor.cs:610-614).
		else if (GameMaker.Instance.gameBrowserPanel.activeSelf)
		{
			HomeMenu.Instance.LeaveChallengeScreenAndProfile();
			HomeMenu.Instance.SilentlySelectTab(HomeMenu.Instance.challengeTab);
		}
		if (flag)
		{
			this.DisplayCompetitionZone(true, false, false, false);
		}
		NotificationsManager.Instance.CloseNotification(-1, false, false);
	}

	/// <summary>
	/// When shown, the zone resets its module, popup index and slot index, restarts the banner load
	/// and logs the visit if online. It then takes one of three paths. With the banner panel closed
	/// and not coming from the editor, it presses the info button. With the banner panel closed and
	/// coming from the editor, it reopens the selected gallery item. With the banner panel open, it
	/// shows the sort buttons and, after a submission, the "JustSubmit" line. When hidden, it shuts
	/// the home camera and movie panel and destroys the banner texture.
	/// </summary>
	public void DisplayCompetitionZone(bool visible, bool dontShowVisible = false, bool fetchNewDesigns = true, bool fromEditor = false)
	{
		this.zonePanel.SetActive(visible);
		if (visible)
		{
			EventManager.EnableHomeScreenCameras(false, false, false, false);
			ChallengeManager.Instance.rootObject.SetActive(false);
			ActivityRecorder.SetScreen("Competition hall", "");
			DesignManager.Instance.currentModule = EnuDesignType.Competition;
			DesignManager.Instance.currentModulePopupIndex = 0;
			this.goBackToZone = false;
			this._currentSlotIndex = 0;
			base.StartCoroutine(this.RefreshBannerImage());
			ReferenceManagerStart.Instance.competitionCountdown.SetActive(true);
			// After a submission the "Enter" line is skipped. The flag is cleared either further
			// down, when the banner panel is already open, or in GoToInfoPanel, which the info
			// button press can lead to.
			if (!this.justSubmitEntry)
			{
				ReferenceManagerStart.Instance.refereeSpeechBubble.SaySomething("Enter", "");
			}
			foreach (GameObject gameObject in SelectedGalleryItem.Instance.itemsToHideWhenViewingCompetition)
			{
				gameObject.SetActive(true);
			}
			if (this.currentCompetitionDetails != null)
			{
				ReferenceManagerStart.Instance.currentEntryIcon.spriteName = ((this.currentCompetitionDetails.userSubmission != null) ? "MAK_Challenge - Yellow Flag 80px" : "MAK_Challenge - Green Flag 80px");
			}
			if (SocialManager.Instance.m_bIsConnectedToInternet)
			{
				AnalyticsManager.Instance.LogScreen("competition");
				SocialManager.Instance.AwardPoints("visit_competition_zone", null, false, -1);
			}
			if (!ReferenceManagerStart.Instance.bannerPanel.activeSelf && !fromEditor)
			{
				ReferenceManagerStart.Instance.zone_infoPanelButton.OnClick();
				return;
			}
			if (!ReferenceManagerStart.Instance.bannerPanel.activeSelf)
			{
				EventManager.EnableHomeScreenCameras(true, false, false, false);
				DesignManager.Instance.ShowSelectedGalleryItem(false);
				return;
			}
			if (!ReferenceManagerStart.Instance.competitionSortButtons.activeSelf)
			{
				ReferenceManagerStart.Instance.competitionSortButtons.SetActive(true);
			}
			if (this.justSubmitEntry)
			{
				ReferenceManagerStart.Instance.refereeSpeechBubble.SaySomething("JustSubmit", "");
				this.justSubmitEntry = false;
				return;
			}
		}
		else
		{
			if (ReferenceManagerStart.Instance.homePageCamera.enabled)
			{
				DesignManager.Instance.ClearSearchedDesigns();
				ReferenceManagerStart.Instance.homePageCamera.enabled = false;
				ReferenceManagerStart.Instance.homePageCamera.GetComponent<UICamera>().enabled = false;
				ReferenceManagerStart.Instance.homePageCamera.gameObject.SetActive(false);
			}
			HelpManager.Instance.CloseMoviePanel();
			// Banner textures are created fresh by RefreshBannerImage on every opening, so each
			// one is destroyed on close to avoid piling up textures.
			UnityEngine.Object.Destroy(this.zone_bannerImage.mainTexture);
			this.browsingCompetitionEntries = false;
		}
	}

	/// <summary>
	/// Shows the cached banner file if there is one; otherwise downloads it and saves it for next
	/// time. Without a current competition, the blank 4×4 placeholder is shown.
	/// </summary>
	private IEnumerator RefreshBannerImage()
	{
		Texture2D texture = new Texture2D(4, 4);
		this.zone_bannerLoadingIndicator.gameObject.SetActive(true);
		string text = MakerAssets.PATH_UI_TEXTURES + "competitions\\";
		if (!Directory.Exists(text))
		{
			Directory.CreateDirectory(text);
		}
		if (this.currentCompetitionDetails != null)
		{
			// Keeps only this competition's banner in the cache folder. With id 7, every .jpg
			// except "competition_7.jpg" is deleted.
			foreach (string text2 in Directory.GetFiles(text, "*.jpg"))
			{
				if (new FileInfo(text2).Name != "competition_" + this.currentCompetitionDetails.id.ToString() + ".jpg")
				{
					File.Delete(text2);
				}
			}
			string text3 = string.Concat(new object[]
			{
				text,
				"competition_",
				this.currentCompetitionDetails.id
			});
			FileInfo fileInfo = new FileInfo(text3 + ".jpg");
			if (fileInfo.Exists)
			{
				Debug.Log("texture exists in " + text3 + ".jpg");
				FileStream fileStream = fileInfo.OpenRead();
				byte[] array = new byte[fileInfo.Length];
				fileStream.Read(array, 0, (int)fileInfo.Length);
				fileStream.Close();
				texture.LoadImage(array);
			}
			else
			{
				string banner_url = this.currentCompetitionDetails.banner_url;
				// Waits for the download, then takes the texture out of the shared request
				// dictionary and removes its entry so the dictionary does not keep it.
				yield return base.StartCoroutine(SocialManager.Instance.LoadTexturePerformQuery(banner_url, "", 2, true, ""));
				texture = SocialManager.Instance.m_dRequestedTextures[banner_url];
				SocialManager.Instance.m_dRequestedTextures.Remove(banner_url);
				if (texture != null)
				{
					Debug.Log("files doesn't exist. Saving to " + text3 + ".jpg");
					// text3 has no extension; the lookup above appends ".jpg" to the same base
					// path.
					ImageCompression.EncodeJPGToFile(texture, 95, text3);
				}
			}
		}
		// The zone may have been closed while the load was running. In that case the texture is
		// destroyed instead of shown, since DisplayCompetitionZone only destroys the texture
		// currently assigned to the image.
		if (this.zonePanel.activeInHierarchy)
		{
			this.zone_bannerLoadingIndicator.gameObject.SetActive(false);
			this.zone_bannerImage.mainTexture = texture;
		}
		else if (texture != null)
		{
			UnityEngine.Object.Destroy(texture);
		}
		yield break;
	}

	/// <summary>
	/// Removes the id from the pending list and moves on to the next slot.
	/// </summary>
	public void PreviewDesignReply(DesignInfo designInfo)
	{
		this._designIdsIAmWaitingFor.Remove(designInfo.globalUID);
		this._currentSlotIndex++;
	}

	/// <summary>
	/// Without a submission, starts creating a new design in the competition's module and sets
	/// creatingNewEntry, which SetDesignAsMyEntry resets. With a submission, selects that design
	/// and opens it for editing.
	/// </summary>
	public void CurrentEntryButtonPressed()
	{
		if (this.currentCompetitionDetails.userSubmission == null)
		{
			this.creatingNewEntry = true;
			DesignManager.Instance.StartGoToEditor("Create", null, false, this.currentCompetitionDetails.module);
			return;
		}
		DesignManager.Instance.selectedDesign = DesignManager.Instance.GetDesign(this.currentCompetitionDetails.userSubmission.design_id);
		DesignManager.Instance.StartGoToEditor("Edit", SelectedGalleryItem.Instance.editButton, false, EnuDesignType.NoModule);
	}

	/// <summary>
	/// Fills the entry page from the design and the stored submission. Both fields end up empty
	/// when there is nothing to show.
	/// </summary>
	public void SetDesignOnCompetitionEntryPage(DesignInfo designInfo)
	{
		if (designInfo.title != "")
		{
			string value = designInfo.title;
			this.entry_designNameInput.value = value;
		}
		else
		{
			this.entry_designNameInput.value = "";
		}
		if (this.currentCompetitionDetails.userSubmission != null)
		{
			this.entry_designDescriptionInput.value = this.currentCompetitionDetails.userSubmission.submission_description;
		}
		else
		{
			this.entry_designDescriptionInput.value = "";
		}
		Texture2D thumbnailSnapshot = designInfo.GetThumbnailSnapshot();
		if (thumbnailSnapshot != null)
		{
			this.entry_designPicture.mainTexture = thumbnailSnapshot;
			this.entry_designPicture.name = "Picture size: " + this.entry_designPicture.mainTexture.width + "x" + this.entry_designPicture.mainTexture.height;
			// Shows the picture at one texel per widget pixel, cropped around its centre. A
			// 200×100 widget with a 400×400 thumbnail gives a UV size of 0.5×0.25 and an offset of
			// (0.25, 0.375).
			float width = (float)this.entry_designPicture.width / (float)this.entry_designPicture.mainTexture.width;
			float height = (float)this.entry_designPicture.height / (float)this.entry_designPicture.mainTexture.height;
			this.entry_designPicture.uvRect = new Rect(0.5f * (1f - width), 0.5f * (1f - height), width, height);
		}
	}

	/// <summary>
	/// Saves the edited title on the selected design even when it is empty. Only a non-empty title
	/// is copied to the gallery item label.
	/// </summary>
	public void OnTitleTextboxSubmit()
	{
		string text = UIInput.current.value;
		text = text.Trim();
		DesignInfo designInfo = DesignManager.Instance.selectedDesign;
		// Removes line breaks and tabs inside the title as well, since Trim only strips them from
		// the ends.
		text = text.Replace("\r", "").Replace("\n", "").Replace("\t", "");
		designInfo.title = text;
		designInfo.modificationDate = DateTime.Now;
		// The thumbnail frame is the animation length times 30, rounded; a length of 2.5 gives
		// frame 75.
		int thumbnailFrameNumber = Mathf.RoundToInt(designInfo.GetAnimationLength() * 30f);
		HandleSocialEvents.Instance.SaveChanges(designInfo, false, thumbnailFrameNumber, false, false);
		if (text == "")
		{
			this.entry_designNameInput.value = "";
			return;
		}
		SelectedGalleryItem.Instance.titleLabel.text = text;
	}

	/// <summary>
	/// Returns the zone to its banner view: it clears the gallery, switches off the home-page
	/// camera and refreshes the entry flag icon. The "Submit" analytics event and "JustSubmit" line
	/// play once after a submission, and later calls fall back to "Enter".
	/// </summary>
	public void GoToInfoPanel()
	{
		AnalyticsManager.Instance.LogEvent("Competition:SortButton:Info", -1f);
		if (!ReferenceManagerStart.Instance.bannerPanel.activeSelf)
		{
			ReferenceManagerStart.Instance.bannerPanel.SetActive(true);
		}
		if (!ReferenceManagerStart.Instance.competitionSortButtons.activeSelf)
		{
			ReferenceManagerStart.Instance.competitionSortButtons.SetActive(true);
		}
		ReferenceManagerStart.Instance.competitionCountdown.SetActive(true);
		DesignManager.Instance.ClearGalleryItems();
		ReferenceManagerStart.Instance.homePageCamera.enabled = false;
		ReferenceManagerStart.Instance.homePageCamera.GetComponent<UICamera>().enabled = false;
		ReferenceManagerStart.Instance.homePageCamera.gameObject.SetActive(false);
		// Yellow flag when the user already has an entry, green when not. This requires a current
		// competition.
		ReferenceManagerStart.Instance.currentEntryIcon.spriteName = ((this.currentCompetitionDetails.userSubmission != null) ? "MAK_Challenge - Yellow Flag 80px" : "MAK_Challenge - Green Flag 80px");
		this.browsingCompetitionEntries = false;
		if (this.justSubmitEntry)
		{
			AnalyticsManager.Instance.LogEvent("Competition:Entry:Submit", -1f);
			ReferenceManagerStart.Instance.refereeSpeechBubble.SaySomething("JustSubmit", "");
			this.justSubmitEntry = false;
			return;
		}
		ReferenceManagerStart.Instance.refereeSpeechBubble.SaySomething("Enter", "");
	}

	/// <summary>
	/// The countdown is hidden while browsing entries and shown again by GoToInfoPanel.
	/// </summary>
	public void GoToHallOfFame()
	{
		AnalyticsManager.Instance.LogEvent("Competition:Button:HallOfFame", -1f);
		ReferenceManagerStart.Instance.refereeSpeechBubble.SaySomething("HallOfFame", "");
		ReferenceManagerStart.Instance.competitionCountdown.SetActive(false);
		this.SearchCurrentCompetitionInGallery(true, false);
	}

	public void GoToCurrentEntries()
	{
		AnalyticsManager.Instance.LogEvent("Competition:Button:CurrentEntries", -1f);
		ReferenceManagerStart.Instance.refereeSpeechBubble.SaySomething("CurrentEntries", "");
		ReferenceManagerStart.Instance.competitionCountdown.SetActive(false);
		this.SearchCurrentCompetitionInGallery(false, true);
	}

	/// <summary>
	/// Hides the banner and other gallery sections, then loads the competition gallery filtered by
	/// the two flags. inHallOfFame is kept so the description panel can decide whether to show its
	/// tabs.
	/// </summary>
	public void SearchCurrentCompetitionInGallery(bool hallOfFame, bool currentEntries)
	{
		if (ReferenceManagerStart.Instance.bannerPanel.activeSelf)
		{
			ReferenceManagerStart.Instance.bannerPanel.SetActive(false);
		}
		if (ReferenceManagerStart.Instance.isoGalleryScene.activeSelf)
		{
			ReferenceManagerStart.Instance.isoGalleryScene.SetActive(false);
		}
		if (ReferenceManagerStart.Instance.isoMyDesigns.activeSelf)
		{
			ReferenceManagerStart.Instance.isoMyDesigns.SetActive(false);
		}
		if (ReferenceManagerStart.Instance.challengeGallerySection.activeSelf)
		{
			ReferenceManagerStart.Instance.challengeGallerySection.SetActive(false);
		}
		if (!DesignManager.Instance.galleryRoot.activeSelf)
		{
			DesignManager.Instance.galleryRoot.SetActive(true);
		}
		this.inHallOfFame = hallOfFame;
		DesignManager.Instance.ClearSearchedDesigns();
		DesignManager.Instance.ChangeGallery(DesignManager.Instance.buttonGallery, true, hallOfFame, currentEntries);
		ReferenceManagerStart.Instance.homePageCamera.enabled = true;
		ReferenceManagerStart.Instance.homePageCamera.GetComponent<UICamera>().enabled = true;
		ReferenceManagerStart.Instance.homePageCamera.gameObject.SetActive(true);
	}

	/// <summary>
	/// For both request types, a "result" of 0 means failure.
	/// </summary>
	private void HandleReplies(Dictionary<string, object> aData)
	{
		string a = (string)aData["request_type"];
		if (a == "SubmitDesignToCompetition")
		{
			DesignManager.Instance.HideLoadingIndicator();
			if ((int)aData["result"] == 0)
			{
				// Rolls back the local entry created by SetDesignAsMyEntry, but only while it is
				// still pending (id -1). A confirmed entry from an earlier submission is kept.
				if (this.currentCompetitionDetails.userSubmission != null && this.currentCompetitionDetails.userSubmission.id == -1)
				{
					DesignInfo pendingDesign = DesignManager.Instance.GetDesign(this.currentCompetitionDetails.userSubmission.design_id);
					if (pendingDesign != null && pendingDesign.linkedStatus == "entry")
					{
						pendingDesign.linkedStatus = string.Empty;
					}
					this.currentCompetitionDetails.userSubmission = null;
				}
				// When the server reports an existing submission, the method returns without
				// showing the error popup.
				if (aData.ContainsKey("ExistingSubmissionId"))
				{
					string value = (string)aData["ExistingSubmissionId"];
					string value2 = (string)aData["ExistingSubmissionName"];
					return;
				}
				PopupManager.Instance.ShowInfoPopup(SmartLocalization.LanguageManager.Instance.GetTextValue("PopupTitleSubmissionError", true), SmartLocalization.LanguageManager.Instance.GetTextValue("PopupContentSubmissionError", true), "OK", null, "", PopupType.message, "", "", false);
				return;
			}
			else
			{
				// An "updated" reply changes only the description of the existing submission, so
				// userSubmission must already be set.
				if (aData.ContainsKey("updated"))
				{
					this.currentCompetitionDetails.userSubmission.submission_description = (string)aData["description"];
					return;
				}
				this.currentCompetitionDetails.userSubmission = new CompetitionSubmission
				{
					id = int.Parse((string)aData["submission_id"]),
					design_id = (string)aData["design_id"],
					submission_description = ((string)aData["description"]).Replace("''", "'")
				};
				return;
			}
		}
		else if (a == "FetchCompetitionEntryDescription")
		{
			if ((int)aData["result"] != 0)
			{
				// A reply for a design that is no longer selected is dropped, so a slow reply
				// cannot overwrite the panel of a newer selection.
				if ((string)aData["design_id"] != DesignManager.Instance.selectedDesign.globalUID)
				{
					return;
				}
				this.descriptionPanel_heartSprite.spriteName = (DesignManager.Instance.selectedDesign.isLikedByMe ? "MAK_Heart Solid" : "MAK_Heart Outline");
				this.descriptionPanel_loadingObject.SetActive(false);
				this.descriptionPanel_descriptionObject.SetActive(true);
				this.descriptionPanel_descriptionLabel.text = (string)aData["description"];
				this.descriptionPanel_titleLabel.text = ((DesignManager.Instance.selectedDesign.title == "") ? "untitled" : DesignManager.Instance.selectedDesign.title);
				this.descriptionPanel_userLabel.text = "by [FFBE00]" + DesignManager.Instance.selectedDesign.authorName + "[-]";
				this.descriptionPanel_likeButton.gameObject.SetActive(true);
				this.descriptionPanel_likeButton.ChangeSelection(DesignManager.Instance.selectedDesign.isLikedByMe);
				// The ribbon is shown only for designs with hall-of-fame data, and it takes its
				// sprite from the design's linked status.
				this.hallOfFamePanelRibbonSprite.gameObject.SetActive(aData.ContainsKey("hall_of_fame_array"));
				if (aData.ContainsKey("hall_of_fame_array"))
				{
					Dictionary<string, object> dictionary = (Dictionary<string, object>)aData["hall_of_fame_array"];
					bool flag = DesignManager.Instance.selectedDesign.linkedStatus.StartsWith("school");
					string text = DesignManager.Instance.selectedDesign.linkedStatus.Contains("winner") ? ("[fada9e]" + SmartLocalization.LanguageManager.Instance.GetTextValue("CompResultWinner", true) + "[-]") : ("[259ff8]" + SmartLocalization.LanguageManager.Instance.GetTextValue("CompResultRunnerUp", true) + "[-]");
					string arg = (string)dictionary["teacher_email_title"];
					string arg2 = (string)dictionary["judges_comment"];
					// "<arg>" is replaced first; it does not match inside "<arg2>", where "arg" is
					// followed by "2", so the second placeholder survives for its own replacement.
					string text2 = SmartLocalization.LanguageManager.Instance.GetTextValue("CompResult", true).Replace("<arg>", text).Replace("<arg2>", arg);
					// The school name is appended only when the status starts with "school" and
					// the reply includes a school name.
					if (flag && dictionary.ContainsKey("schoolName"))
					{
						string arg3 = (string)dictionary["schoolName"];
						text2 = text2 + " " + SmartLocalization.LanguageManager.Instance.GetTextValue("DetailsPanel1", true) + " " + arg3;
					}
					this.hallOfFameResultLabel.text = text2;
					this.hallOfFameDecisionLabel.text = "'" + arg2 + "'";
					this.hallOfFamePanelRibbonSprite.spriteName = this.GetSpriteNameFromSubmissionStatus(DesignManager.Instance.selectedDesign.linkedStatus);
				}
				return;
			}
			Debug.Log("Couldn't get description for design : " + DesignManager.Instance.selectedDesign.globalUID);
			return;
		}
		else
		{
			return;
		}
	}

	/// <summary>
	/// Exact, case-sensitive matches only. School and regular statuses share the gold and silver
	/// sprites, and any other status gives an empty name.
	/// </summary>
	public string GetSpriteNameFromSubmissionStatus(string status)
	{
		if (status == "winner" || status == "school winner")
		{
			return "All Icons_2021_64px_Comp - Gold";
		}
		if (status == "runner up" || status == "school runner up")
		{
			return "All Icons_2021_64px_Comp - Silver";
		}
		if (status == "entry")
		{
			return "All Icons_2021_64px_Comp - Entry";
		}
		return string.Empty;
	}

	/// <summary>
	/// Fisher–Yates shuffle in place. Each position from the end is swapped with a random index at
	/// or below it, so lists of 0 or 1 items are left unchanged. A new Random is made on each call.
	/// </summary>
	private void Shuffle(List<CompetitionSubmission> list)
	{
		System.Random random = new System.Random();
		int num = list.Count;
		while (num > 1)
		{
			num--;
			int index = random.Next(num + 1);
			CompetitionSubmission value = list[index];
			list[index] = list[num];
			list[num] = value;
		}
	}

	public static Competition Instance;

	public bool inHallOfFame;

	/// <summary>
	/// Null when no competition is set. Update, RemoveDesignFromCompetition and
	/// DisplayCompetitionZone check for this; the other readers do not.
	/// </summary>
	public CompetitionDetails currentCompetitionDetails;

	public bool browsingCompetitionEntries;

	/// <summary>
	/// Set elsewhere after a submission and cleared by whichever of DisplayCompetitionZone or
	/// GoToInfoPanel first plays the "JustSubmit" line.
	/// </summary>
	public bool justSubmitEntry;

	public Color alterableTextColour;

	public Color unalterableTextColour;

	public UILabel entry_titleLabel;

	public UILabel entry_descriptionLabel;

	public UIInput entry_designNameInput;

	public UIInput entry_designDescriptionInput;

	public UIToggle entry_agreedToggle;

	public UITexture entry_designPicture;

	public UIPopupList entry_ageRangePopup;

	public UIInput entry_emailInput;

	public GameObject zonePanel;

	public UITexture zone_bannerImage;

	public GameObject zone_bannerLoadingIndicator;

	public bool goBackToZone;

	public GameObject competitionDescriptionPanel;

	public GameObject descriptionPanel_descriptionObject;

	public GameObject descriptionPanel_loadingObject;

	public UILabel descriptionPanel_descriptionLabel;

	public UILabel descriptionPanel_userLabel;

	public UILabel descriptionPanel_titleLabel;

	public UIButtonSelectable descriptionPanel_likeButton;

	public UISprite descriptionPanel_heartSprite;

	public UISprite hallOfFamePanelRibbonSprite;

	public UILabel hallOfFameResultLabel;

	public UILabel hallOfFameDecisionLabel;

	public UIButtonSelectable hallOfFameTabDescription;

	public UIButtonSelectable hallOfFameTabDecision;

	public bool creatingNewEntry;

	/// <summary>
	/// Design ids whose previews are still expected; PreviewDesignReply removes each one as its
	/// reply arrives.
	/// </summary>
	private List<string> _designIdsIAmWaitingFor = new List<string>();

	private int _currentSlotIndex;

	private int _judgesCommentBackgroundHeight;

	private int _judgesLabelHeight;

	[Tooltip("Set this if you want to force a particular competition id to show... for dev use only!!!")]
	public int forcedCompetitionId = -1;
}
