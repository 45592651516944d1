/*
 * Runs the detail screen for one gallery design, always working on
 * DesignManager.Instance.selectedDesign. It fills the labels, author picture, cost, badges and
 * image for that design, and handles the like, buy, edit, replay, comment and navigation actions.
 * A single static Instance is set in Awake and cleared in OnDestroy so other classes can reach it.
 * UpdateInfo is the main refresh path and drives RefreshLocalizableTexts,
 * RefreshSelectableButtons, RefreshDesignImage and comment loading, while OnChangeLanguage re-runs
 * only the text and button parts. Server requests pass HandleSocialEvents.Instance.gameObject as
 * their reply target.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using ArabicSupport;
using SmartLocalization;
using DarkTonic.MasterAudio;

/// <summary>
/// Most public fields are scene references set in the inspector; Awake, Start and UpdateInfo
/// dereference many of them without null checks, so each must be assigned wherever this component
/// is used.
/// </summary>
public class SelectedGalleryItem : MonoBehaviour
{

	/// <summary>
	/// Reason stored in loadReason; inside this class only OnParentTitleClicked assigns a value
	/// (Parent), just before it requests a server preview of the parent design.
	/// </summary>
	public enum enuLoadReason { DesignLike, DesignComment, Parent, Link, ChallengeTop5, Notification, None }

	/// <summary>
	/// Assigned in Awake only when the scene checks there pass, and reset to null in OnDestroy, so
	/// it can be null in the Maker3DStart and Maker3DEditor scenes when no splash reference manager
	/// exists.
	/// </summary>
	public static SelectedGalleryItem Instance;

	public enuLoadReason loadReason;

	public ButtonClicker likeButtonClicker;

	public UITexture designImage;
	public UIPanel scrollPanel;
	public MEButtonPopout sendMEButtonPopout;
	public MEButtonPopout moreButtonPopout;
	public GameObject backToTopButton;
	/// <summary>
	/// ScrollViewDragFinished compares scrollPanel.clipOffset.y against this value; offsets below
	/// it show backToTopButton and offsets at or above it hide the button.
	/// </summary>
	public float backToTopButtonThreshold;
	public UIInput commentInput;
	public CommentList commentList;
	public Transform associatedPanel;
	/// <summary>
	/// Added to the right edge of the rendered title in RefreshLocalizableTexts so the associated
	/// panel sits just past the title text.
	/// </summary>
	public int associatedPanelGap;
	public Transform titleLayoutParent;
	/// <summary>
	/// Upper limit on the associated panel's local x, so a long title cannot push the panel past
	/// this point.
	/// </summary>
	public float maxAssociatedPanelRight;
	public GameObject privateMark;
	public GameObject commentsDisabledMark;
	public GameObject notForSaleMark;
	public GameObject editDetailsButton;
	public GameObject ownerCost;
	public UILabel ownerCostLabel;
	public Transform statsTr;
	public UIButton challengeSectionBackButton;
	public GameObject othersButton;
	public Transform attributionPoint;
	public GameObject backButton;
	public UILabel baseAuthorLabel;
	public UILabel immediateAuthorLabel;

	public GameObject authorPictureLoadingIndicator;
	public UITexture authorPicture;
	public UISprite authorPicShield;
	/// <summary>
	/// The five shield colours are chosen in UpdateInfo: the avatar colour for any non-Regular
	/// gallery type, otherwise the My Designs, competition, challenge or regular colour, in that
	/// order of priority.
	/// </summary>
	public Color authorPicShieldRegularColour;
	public Color authorPicShieldMyDesignsColour;
	public Color authorPicShieldAvatarColour;
	public Color authorPicShieldCompetitionColour;
	public Color authorPicShieldChallengeColour;

	public UILabel creationDateLabel;
	/// <summary>
	/// Turned on in UpdateInfo when the design is a hero part, meaning its type is HeroBeard or
	/// later but not HeroLook.
	/// </summary>
	public GameObject[] heroPartShields;
	/// <summary>
	/// While online these are always hidden; while offline they are shown only when the design's
	/// data has not been loaded.
	/// </summary>
	public GameObject[] enableWhenNoData;
	/// <summary>
	/// The mirror of enableWhenNoData: shown while online, and while offline shown only when the
	/// design's data is loaded.
	/// </summary>
	public GameObject[] disableWhenNoData;
	/// <summary>
	/// Each shield is active exactly when there is no internet connection, set on every UpdateInfo
	/// call.
	/// </summary>
	public UISprite[] offlineShields;
	public GameObject challengeInfo;
	public UILabel challengeTitle;
	public GameObject competitionInfo;
	public UILabel competitionTitle;
	public GameObject tapMe;
	public UILabel descriptionLabel;
	public UILabel costLabel;
	public GameObject costButton;
	public UISprite costNotForSaleSprite;
	public GameObject costFreeObject;
	public GameObject setPricePanel;
	public UIInput setPriceInput;
	public GameObject setPriceNotForSale;
	public GameObject buyDesignPanel;
	public UILabel buyDesignLabel;
	public GameObject buyDesignYesButton;
	public GameObject buyDesignCloseButton;
	public GameObject buyDesignCross;
	public UILabel buyDesignCostLabel;
	public GameObject myDesignsHighlight;
	public UITexture myDesignsHighlightTexture;
	public UISprite editIconSprite;
	public GameObject yesNoPanel;
	public UILabel titleLabel;
	public UILabel viewsLabel;
	public UILabel likesLabel;
	public UISprite winnerRibbon;

	public GameObject deleteButton;
	public GameObject saveButton;
	public GameObject versionButton;
	public GameObject versionButtonShield;
	public GameObject replayButton;
	public GameObject replayButtonShield;
	public GameObject proTrainingButton;

	public UILabel commentsButtonLabel;
	public UIButtonSelectable likeButton;
	public UISprite likeButtonSprite;

	public GameObject moreButton;
	public UIButtonSelectable reportAbuseButton;

	/// <summary>
	/// Toggled by ToggleItemsOnSelectedGalleryScreen when the current gallery is not My Designs and
	/// the module is not Competition.
	/// </summary>
	public GameObject[] itemsToHideWhenViewingSelected;
	/// <summary>
	/// Toggled instead of the regular list when the current gallery is My Designs; that case also
	/// shows or hides the editor hero.
	/// </summary>
	public GameObject[] itemsToHideWhenViewingSelectedMyDesigns;

	/// <summary>
	/// Toggled when the current module is Competition; this case is checked first, ahead of the
	/// gallery choice.
	/// </summary>
	public GameObject[] itemsToHideWhenViewingCompetition;

	[HideInInspector]
	public bool areRemoveButtonsVisible = false;

	/// <summary>
	/// Set to true whenever PurchaseDesignButtonPressed opens the yes/no panel; cleared by
	/// NoButtonPressed and ResetPurchaseState.
	/// </summary>
	[HideInInspector]
	public bool purchaseQuestionActive = false;

	/// <summary>
	/// Read by YesButtonPressed, which only acts while it is true; cleared there and by
	/// NoButtonPressed and ResetPurchaseState.
	/// </summary>
	[HideInInspector]
	public bool editQuestionActive = false;

	//fullscreen loading indicator (when not loading design)
	public LoadingIndicator fullScreenLoadingIndicator;

	//Small Edit button
	public GameObject customiseButtonSmall;

	/// <summary>
	/// Also passed to DesignManager.StartGoToEditor as the source button for the Edit and Resume
	/// routes.
	/// </summary>
	public GameObject editButton;

	/// <summary>
	/// Read by BackButtonPressed to return to the challenge screen; OnDisable clears it, so it only
	/// lasts while this panel stays enabled.
	/// </summary>
	public bool fromChallengePolaroid = false;
	public bool fromUserChallenge = false;

	/// <summary>
	/// Only HideLoadingIndicator reads or clears this field in this class.
	/// </summary>
	private LoadingIndicator loadingIndicator;

	[HideInInspector]
	public bool lastSearchSucceed = true;

	//Lazy Loading vars
	[HideInInspector]
	public int loadedPhotosLimit = 6;

	//Curator
	[HideInInspector]
	public string waitingToEditPurchasedParentUID = string.Empty;

	/// <summary>
	/// Captured in Awake so RefreshLocalizableTexts can undo the forced right alignment it applies
	/// to Arabic descriptions.
	/// </summary>
	private NGUIText.Alignment originalDescriptionAlignment;
	/// <summary>
	/// True only while the description label has been forced to right alignment, so the original
	/// alignment is restored just once.
	/// </summary>
	private bool descriptionAlignmentChanged;

	#region ARRANGE/UNSORTED

	public InfiniteScrollComments commentScroller;

	/// <summary>
	/// -1 means a top-level comment; ReplyToCommentPressed stores the parent id here, and
	/// SubmitComment sends any value of zero or below as parent 0.
	/// </summary>
	public int currentCommentParentId = -1;

	//comment count
	public GameObject commentCount;

	//comments enabled
	public GameObject commentsAvailablePanel;
	/// <summary>
	/// Exactly one of commentsAvailablePanel and commentsUnavailablePanel is active, because
	/// ToggleItemsOnSelectedGalleryScreen sets them from opposite conditions.
	/// </summary>
	public GameObject commentsUnavailablePanel;

	/// <summary>
	/// Confirmation panel opened by DeleteComment and closed by both confirm and cancel, and also
	/// closed on every UpdateInfo.
	/// </summary>
	public GameObject deleteCommentConfirmPanel;

	//edit comment
	private Comment _editingComment;
	/// <summary>
	/// Comment GameObject held between DeleteComment and DeleteCommentConfirmed; the confirm step
	/// reads the Comment from its parents.
	/// </summary>
	private GameObject _deletingComment;

	/// <summary>
	/// x holds the close button's starting local x and y the yes button's starting local x;
	/// OpenBuyDesignPanel moves the close button into the yes slot when the yes button is hidden.
	/// </summary>
	Vector2 _buyDesignButtonLocalXs;

	/// <summary>
	/// Most recent heart particle created by RefreshSelectableButtons; each new call overwrites the
	/// reference.
	/// </summary>
	GameObject _heartParticle = null;

	#endregion

	#region INITIALIZATION

	/// <summary>
	/// Leaves Instance unset and skips all wiring in the two Maker3D scenes when no splash
	/// reference manager exists, so the rest of this method can assume its references are present.
	/// </summary>
	void Awake()
	{
		if (ReferenceManagerSplash.Instance == null)
		{
			if (UnityEngine.SceneManagement.SceneManager.GetActiveScene().name == "Maker3DStart" || UnityEngine.SceneManagement.SceneManager.GetActiveScene().name == "Maker3DEditor")
			{
				return;
			}
		}

		Instance = this;

		// Read here, before OpenBuyDesignPanel ever moves the close button, so both stored values
		// are the starting layout positions.
		_buyDesignButtonLocalXs = new Vector2(buyDesignCloseButton.transform.localPosition.x, buyDesignYesButton.transform.localPosition.x);

		challengeSectionBackButton.onClick.Add(new EventDelegate(LoginManager.Instance.OnBackButtonClicked));

		// Each finished drag re-checks the scroll offset to decide whether the back-to-top button
		// is shown.
		commentList.scrollView.onDragFinished += ScrollViewDragFinished;

		// Saved before any refresh can change the label, so it is the inspector-set alignment.
		originalDescriptionAlignment = descriptionLabel.alignment;
	}

	void Start()
	{
		//localize

		UIEventListener.Get(baseAuthorLabel.gameObject).onClick += OnBaseAuthorLabelClicked;
		// Start does the first UpdateInfo, then subscribes to language changes and applies the
		// current language at once, so texts are localized even before any language switch.
		UIEventListener.Get(immediateAuthorLabel.gameObject).onClick += OnImmediateAuthorLabelClicked;
		designImage.name = "GalleryItem DesignImage";
		UpdateInfo();

		LanguageManager lm = LanguageManager.Instance;
		lm.OnChangeLanguage += OnChangeLanguage;
		// Calling the handler directly runs the same refresh a language change would, using the
		// language already loaded.
		OnChangeLanguage(lm);

		// On small screens the whole panel is scaled to 0.75 of its size.
		if (PerfManager.Instance.isSmallScreen)
		{
			transform.localScale = Vector3.one * 0.75f;
		}

		// The delegate is bound by method name, so renaming SelectedCommentInput would break this
		// hook without a compile error.
		commentInput.onSelect.Add(new EventDelegate(this, "SelectedCommentInput"));
	}

	void OnDestroy()
	{
		// Unsubscribes only when a LanguageManager exists, so teardown order does not matter for
		// this handler.
		if (LanguageManager.HasInstance)
		{
			LanguageManager.Instance.OnChangeLanguage -= OnChangeLanguage;
		}

		Instance = null;
	}

	void OnChangeLanguage(LanguageManager thisLanguageManager)
	{
		// With no selected design there is nothing to relabel, so the handler returns; otherwise
		// titles, author labels, like texts and the comment count are rebuilt in the new language.
		DesignInfo selectedDesign = DesignManager.Instance.selectedDesign;
		if (selectedDesign == null)
		{
			return;
		}

		LanguageManager lm = LanguageManager.Instance;

		RefreshLocalizableTexts(selectedDesign);
		RefreshSelectableButtons();

		//update comment count
		if (commentList != null)
		{
			UpdateCountLabel();
		}
	}


	void OnEnable()
	{
		if (ReferenceManagerSplash.Instance == null)
		{
			if (UnityEngine.SceneManagement.SceneManager.GetActiveScene().name == "Maker3DStart" || UnityEngine.SceneManagement.SceneManager.GetActiveScene().name == "Maker3DEditor")
			{
				return;
			}
		}
	}

	void OnDisable()
	{
		// Clearing the flag here keeps a later back press from returning to the challenge screen
		// after the panel has been closed some other way.
		fromChallengePolaroid = false;
	}

	#endregion

	void SelectedCommentInput()
	{
		// For a non-member when membership is mandatory, clearing UIInput.current and
		// UICamera.selectedObject takes focus away from the input so no text can be typed, then
		// the members-only popup is shown.
		if (!SocialManager.Instance.IsMember && SocialManager.Instance.MembershipMandatory)
		{
			UIInput.current = null;
			UICamera.selectedObject = null;
			PopupManager.Instance.ShowMembersOnlyPopup("comments", "");
		}
	}

	public Comment.CommentData ParseComment(Dictionary<string, object> commentData)
	{
		// Every field is read by key and cast to string, so a missing key or a non-string value
		// throws; the numeric fields go through int.Parse and throw on text that is not a whole
		// number.
		Comment.CommentData commentInfo = new Comment.CommentData();
		commentInfo.id = int.Parse((string)commentData["id"]);
		commentInfo.userId = int.Parse((string)commentData["user_id"]);
		commentInfo.username = (string)commentData["username"];
		commentInfo.userPictureUrl = (string)commentData["picture_url"];
		commentInfo.text = (string)commentData["text"];
		commentInfo.likes = int.Parse((string)commentData["likes"]);
		commentInfo.parentId = int.Parse((string)commentData["parent_id"]);

		// The server timestamp is treated as UTC and converted to local time; if it cannot be
		// parsed, the current local time is used in its place.
		if (System.DateTime.TryParse((string)commentData["created_at"], out commentInfo.date))
		{
			commentInfo.date = System.DateTime.SpecifyKind(commentInfo.date, System.DateTimeKind.Utc).ToLocalTime();
		}
		else
		{
			commentInfo.date = System.DateTime.Now;
		}

		// A null rate becomes 0; any other value is parsed and then narrowed to a short for
		// myRate.
		int rating = commentData["rate"] != null ? int.Parse((string)commentData["rate"]) : 0;
		commentInfo.myRate = (short)rating;

		return commentInfo;
	}

	void ScrollViewDragFinished()
	{
		// For example, with a threshold of -500, a clip offset of -800 shows the button and -200
		// hides it; the activeSelf checks avoid calling SetActive when nothing changes.
		if (scrollPanel.clipOffset.y < backToTopButtonThreshold)
		{
			if (!backToTopButton.activeSelf)
			{
				backToTopButton.SetActive(true);
			}
		}
		else
		{
			if (backToTopButton.activeSelf)
			{
				backToTopButton.SetActive(false);
			}
		}
	}

	void DeselectedDescriptionInput()
	{
		DesignManager.Instance.SubmitSelectedGalleryItemDescription();
	}

	public void CancelComment()
	{
		// Clears the input and drops both reply and edit state, so the next submission is a new
		// top-level comment.
		commentInput.value = string.Empty;
		commentInput.isSelected = false;
		currentCommentParentId = -1;
		_editingComment = null;

		if (DesignManager.Instance.selectedDesign != null)
		{
			// The no-comments label appears only when the design's comment count is zero and the
			// list has no child objects at all.
			commentList.noCommentsLabel.gameObject.SetActive(DesignManager.Instance.selectedDesign.comments == 0 && commentList.transform.childCount == 0);
		}

		CloseExtendedAddComment();
	}

	public void BackToTop()
	{
		// These flags ask the scroll view and its container to reset on their next update rather
		// than right away.
		commentList.scrollView.resetPositionNow = true;
		commentList.container.repositionNow = true;
		backToTopButton.SetActive(false);
	}

	public void EditExistingComment(Comment comment)
	{
		_editingComment = comment;
	}

	public void CloseExtendedAddComment()
	{
		currentCommentParentId = -1;
		_editingComment = null;
	}

	public void ReplyToCommentPressed(int parentId)
	{
		// Replying always requires membership, unlike SelectedCommentInput, which blocks only when
		// membership is mandatory.
		if (!SocialManager.Instance.IsMember)
		{
			PopupManager.Instance.ShowMembersOnlyPopup("comments", "");
			return;
		}

		currentCommentParentId = parentId;
		PopupManager.Instance.ShowTextInputPopup(EnuTextInputPopupType.CommentReply, PopupType.message);
	}

	public void DeleteCommentConfirmed()
	{
		AnalyticsManager.Instance.LogEvent("SGI:Comment:DeleteConfirmed");

		// Needs DeleteComment to have run first, because _deletingComment is the object picked
		// there.
		Comment comment = _deletingComment.GetComponentInParent<Comment>();

		// The server delete is sent only when online, but the local removal below always runs, so
		// offline deletions vanish from the list without reaching the server.
		if (SocialManager.Instance.m_bIsConnectedToInternet)
		{
			SocialManager.Instance.DeleteComment(comment.commentData.id, DesignManager.Instance.selectedDesign.globalUID, HandleSocialEvents.Instance.gameObject);
		}

		//local update
		if (comment.commentData.parentId != 0)
		{
			// SingleOrDefault throws if two top-level comments share the parent id, and returns
			// null if none matches, which skips the reply clean-up.
			Comment.CommentData parentComment = DesignManager.Instance.selectedDesign.commentList.Where(s => s.id == comment.commentData.parentId).SingleOrDefault();
			if (parentComment != null)
			{
				if (parentComment.repliesCmntData != null && parentComment.repliesCmntData.Count > 0)
				{
					foreach (Comment.CommentData reply in parentComment.repliesCmntData)
					{
						if (reply.id == comment.commentData.id)
						{
							// The break right after Remove matters: carrying on the foreach over a
							// list that was just changed would throw.
							parentComment.repliesCmntData.Remove(reply);
							break;
						}
					}
				}
			}
		}

		// Removes the comment from the design's top-level list; for a reply that is not in that
		// list this call changes nothing.
		DesignManager.Instance.selectedDesign.commentList.Remove(comment.commentData);

		// The whole visible list is rebuilt from the edited data rather than only the deleted row
		// being removed.
		commentList.Clear();
		commentList.UpdateComments();

		deleteCommentConfirmPanel.SetActive(false);
	}

	public void DeleteCommentCanceled()
	{
		deleteCommentConfirmPanel.SetActive(false);
	}

	public void DeleteComment(GameObject commentObj)
	{
		AnalyticsManager.Instance.LogEvent("SGI:Comment:Delete");
		_deletingComment = commentObj;
		deleteCommentConfirmPanel.SetActive(true);
	}

	public void SubmitComment(List<string> mentions)
	{
		// Offline, the method returns before CancelComment, so the typed text stays in the input.
		if (!SocialManager.Instance.m_bIsConnectedToInternet)
		{
			PopupManager.Instance.ShowInfoPopup(LanguageManager.Instance.GetTextValue("ConnectionRequiredTitle"), LanguageManager.Instance.GetTextValue("ConnectionError"), "OK", null);
			return;
		}

		// When the text has Arabic characters and the input carries SL_NGUIInput, textBeforeFixes
		// holds the text before display shaping, and that text is what gets stored and sent
		// instead of the shaped input.
		string inputText = commentInput.value.Trim();
		string textBeforeFixes = "";
		if (ArabicSupport.ArabicFixer.HasArabicCharacters(inputText))
		{
			if (commentInput.GetComponent<SL_NGUIInput>() != null)
			{
				textBeforeFixes = commentInput.GetComponent<SL_NGUIInput>().textBeforeFixes;
			}
		}

		//Edit
		if (_editingComment != null)
		{
			// In edit mode an empty input changes nothing; the local copy keeps the shaped input
			// text while the server receives the pre-fix text when there is one.
			if (inputText != "")
			{
				_editingComment.commentData.text = inputText;

				// Mentions are joined with a "[{}]" separator, so ["ann", "bo"] becomes
				// "ann[{}]bo"; a null list gives an empty string.
				string mentionString = mentions != null ? string.Join("[{}]", mentions.Select(x => x.ToString()).ToArray()) : "";
				if (textBeforeFixes != "")
				{
					SocialManager.Instance.UpdateComment(_editingComment.commentData.id, textBeforeFixes, HandleSocialEvents.Instance.gameObject, mentionString);
				}
				else
				{
					SocialManager.Instance.UpdateComment(_editingComment.commentData.id, inputText, HandleSocialEvents.Instance.gameObject, mentionString);
				}
				
				commentList.UpdateComments();

				AnalyticsManager.Instance.LogEvent("SGI:Comment:Update");
			}
		}

		//Add
		else
		{
			if (inputText != "")
			{
				DesignInfo designInfo = DesignManager.Instance.selectedDesign;

				DateTime dateUtcNow = DateTime.UtcNow;
				// The timestamp is formatted with SocialManager.TIMESTAMP_FORMAT and parsed back
				// below, so the local date comes from the same string that is sent; if parsing
				// fails the date keeps its default value.
				string dateStr = dateUtcNow.ToString(SocialManager.TIMESTAMP_FORMAT);

				// Reply state of -1 or 0 both become 0, which the AddComment call treats as a
				// top-level comment.
				int commentParentId = (currentCommentParentId > 0) ? currentCommentParentId : 0;

				Comment.CommentData cmtdata = new Comment.CommentData();
				cmtdata.userId = SocialManager.Instance.m_nUserID;
				cmtdata.username = SocialManager.Instance.m_sUsername;
				cmtdata.userPictureUrl = SocialManager.Instance.m_sUserPictureUrl;

				if (textBeforeFixes != "")
				{
					cmtdata.text = textBeforeFixes;
				}
				else
				{
					cmtdata.text = inputText;
				}

				if (DateTime.TryParse(dateStr, out cmtdata.date))
				{
					cmtdata.date = DateTime.SpecifyKind(cmtdata.date, DateTimeKind.Utc).ToLocalTime();
				}

				cmtdata.justAdded = true;

				if (commentParentId > 0)
				{
					cmtdata.parentId = commentParentId;
				}

				// The new comment is inserted at index 0 and counted locally before the server
				// call, so the list shows it at once; justAdded marks it as created on this
				// device.
				designInfo.commentList.Insert(0, cmtdata);
				designInfo.comments++;
				commentList.UpdateComments(-1, cmtdata);

				string mentionString = mentions != null ? string.Join("[{}]", mentions.Select(x => x.ToString()).ToArray()) : "";

				if (textBeforeFixes != "")
				{
					SocialManager.Instance.AddComment(designInfo.globalUID, dateStr, textBeforeFixes, (designInfo.commentList.Count > 0) ? designInfo.commentList[0].id : 0, HandleSocialEvents.Instance.gameObject, commentParentId, mentionString);
				}
				else
				{
					SocialManager.Instance.AddComment(designInfo.globalUID, dateStr, inputText, (designInfo.commentList.Count > 0) ? designInfo.commentList[0].id : 0, HandleSocialEvents.Instance.gameObject, commentParentId, mentionString);
				}
				

				// The extra value is 0 when commenting on your own design and 1 otherwise.
				AnalyticsManager.Instance.LogEvent("SGI:Comment:Add", (designInfo.authorID == SocialManager.Instance.m_nUserID) ? 0 : 1);

				if (mentionString != string.Empty)
				{
					AnalyticsManager.Instance.LogEvent("SGI:Comment:Mention");
				}

				// When membership is optional, non-members can still post, but they are shown the
				// members-only popup afterwards.
				if (!SocialManager.Instance.IsMember && !SocialManager.Instance.MembershipMandatory)
				{
					PopupManager.Instance.ShowMembersOnlyPopup("comment", "");
				}

				// To-do credit is given only for comments on other users' designs.
				if (designInfo.authorID != SocialManager.Instance.m_nUserID)
				{
					//todos
					TODOList.Instance.DidTask(TODOList.Objective.DesignComment, 1, designInfo.globalUID);
				}
			}
		}

		// Runs after both the add and the edit path, including when the input was empty, so the
		// input and reply state are always cleared.
		CancelComment();
	}

	public void BackButtonPressed()
	{
		// Copied before HideSelectedGalleryItem: if hiding disables this object, OnDisable clears
		// fromChallengePolaroid, and the copy keeps the value it had before.
		bool challengePolaroidWasActive = fromChallengePolaroid;
		DesignManager.Instance.HideSelectedGalleryItem(false);

		//Back from Hero
		if (NotificationsManager.Instance.messageScroller.selectedNotification)
		{
			//Turn On
			EventManager.EnableHomeScreenCameras(false);

			//Silently set back buttons visible and make sure hero camera off
			UserSettings.Instance.OnShowProfileMasterPanelClicked(false);

			// Leaving from a selected notification turns the home-screen UI bars camera off fully
			// and then opens the messages screen.
			ReferenceManagerStart.Instance.uiBarsHomeScreenCamera.enabled = false;
			ReferenceManagerStart.Instance.uiBarsHomeScreenCamera.GetComponent<UICamera>().enabled = false;
			ReferenceManagerStart.Instance.uiBarsHomeScreenCamera.gameObject.SetActive(false);

			//Go to messages
			UserSettings.Instance.buttonMessages.OnClick();
		}
		else if (NotificationsManager.Instance.cameThroughNotification)
		{
			// The notification flag is consumed here, so a later back press takes one of the other
			// routes.
			NotificationsManager.Instance.cameThroughNotification = false;

			//Turn On
			EventManager.EnableHomeScreenCameras(false);

			UserSettings.Instance.HideMasterPanel(false, false);
		}
		else if (challengePolaroidWasActive)
		{
			// Routes are checked in a fixed order: selected notification, arrival through a
			// notification, challenge polaroid, user challenge, and then the gallery.
			fromChallengePolaroid = false;
			ChallengeManager.Instance.ShowChallengeScreen(false);
		}
		else if(fromUserChallenge)
        {
			// A user challenge returns to the challenge tab without firing tab events, and hides
			// the editor hero.
			fromUserChallenge = false;
			HomeMenu.Instance.SilentlySelectTab(HomeMenu.Instance.challengeTab);
			ChallengeManager.Instance.ShowChallengeScreen(false);
			ReferenceManagerSplash.Instance.editorHero.gameObject.SetActive(false);
		}
		else
		{
			// With no current gallery, the last search text is submitted again to rebuild the
			// results.
			if (DesignManager.Instance.currentGallery == null)
			{
				Search.Instance.OnSubmit(Search.Instance.searchInput.value);
			}
			else
			{
				// Only the My Designs gallery also turns the UI bars camera back on, in all three
				// of its forms.
				bool buildingMyDesign = DesignManager.Instance.currentGallery == DesignManager.Instance.buttonMyDesigns;
				//Turn On
				EventManager.EnableHomeScreenCameras(true, buildingMyDesign);
				if (buildingMyDesign)
				{
					ReferenceManagerStart.Instance.uiBarsHomeScreenCamera.enabled = true;
					ReferenceManagerStart.Instance.uiBarsHomeScreenCamera.GetComponent<UICamera>().enabled = true;
					ReferenceManagerStart.Instance.uiBarsHomeScreenCamera.gameObject.SetActive(true);
				}
			}
		}
	}

	/// <summary>
	/// Shows or hides the stuff on the selected gallery screen
	/// </summary>
	public void ToggleItemsOnSelectedGalleryScreen(bool visible, bool dontShowHero = false)
	{
		// Comment panels depend only on the ban flag and connectivity; the item lists that follow
		// are picked by module first, then by whether the gallery is My Designs.
		commentsAvailablePanel.SetActive(!SocialManager.Instance.banComments && SocialManager.Instance.m_bIsConnectedToInternet);
		commentsUnavailablePanel.SetActive(SocialManager.Instance.banComments || !SocialManager.Instance.m_bIsConnectedToInternet);

		if (DesignManager.Instance.currentModule == EnuDesignType.Competition)
		{
			foreach (GameObject go in itemsToHideWhenViewingCompetition)
			{
				go.SetActive(visible);
			}
		}
		else if (DesignManager.Instance.currentGallery != DesignManager.Instance.buttonMyDesigns)
		{
			foreach (GameObject go in itemsToHideWhenViewingSelected)
			{
				go.SetActive(visible);
			}

		}
		else
		{
			foreach (GameObject go in itemsToHideWhenViewingSelectedMyDesigns)
			{
				go.SetActive(visible);
			}

			if (ReferenceManagerSplash.Instance.editorHero != null)
			{
				// The editor hero is shown only when the items are visible and the caller did not
				// pass dontShowHero.
				ReferenceManagerSplash.Instance.editorHero.gameObject.SetActive(visible && !dontShowHero);
			}
		}

		// When the shape editor is open on a Hero design, the back button is hidden.
		bool garageToShaper = ShapeManager.Instance.isEditorEnabled && ShapeManager.Instance.GetDesign() != null && ShapeManager.Instance.GetDesign().designType == EnuDesignType.Hero;
		backButton.SetActive(!garageToShaper);
	}

	public void SaveShareButtonPressed()
	{
		// The load reason must be set before OpenDesign, which may start the editor; for hero-part
		// designs OpenDesign returns early and the reason stays set.
		DesignManager.Instance.designLoadReason = DesignManager.DesignLoadReason.saveImage;
		OpenDesign();
	}

	public void RecordVideoButtonPressed()
	{
		AnalyticsManager.Instance.LogEvent("SGI:Button:RecordVideo");
		DesignManager.Instance.designLoadReason = DesignManager.DesignLoadReason.recordVideo;
		OpenDesign();
	}

	void ResetCommentsList()
	{
		if (commentList != null)
		{
			// Leaves the list empty, detached from any design and disabled; UpdateInfo assigns the
			// new design straight after calling this.
			commentList.HideLoadingIndicator();
			commentList.Clear();

			if (commentList.container != null)
			{
				commentList.container.Reposition();
			}

			commentList.SetDesignInfo(null);

			commentList.enabled = false;
		}
	}

	/// <summary>
	/// Update the selected gallery item
	/// </summary>
	public void UpdateInfo(bool commentsBanned = false)
	{
		// Returns early with no selected design; otherwise this refreshes every part of the panel
		// from that design and starts comment loading.
		DesignInfo selectedDesign = DesignManager.Instance.selectedDesign;

		if (selectedDesign == null)
		{
			return;
		}

		deleteCommentConfirmPanel.SetActive(false);

		//set default picture
		authorPicture.mainTexture = null;
		// The author picture is blanked and its spinner shown first; RefreshLocalizableTexts then
		// either sets a picture and hides the spinner, or starts a download.
		authorPictureLoadingIndicator.SetActive(true);

		DesignInfo designInfo = DesignManager.Instance.selectedDesign;
		LanguageManager lm = LanguageManager.Instance;

		if (commentList != null)
		{
			// Comments are reset only when the selected design changed, so calling UpdateInfo
			// again for the same design keeps the loaded comments.
			if (designInfo != commentList.designInfo)
			{
				ResetCommentsList();
				commentList.SetDesignInfo(designInfo);
			}
		}

		//update texts
		RefreshLocalizableTexts(selectedDesign);

		// The collider is fitted to the printed text width and centred at half that width; for
		// example, a printed width of 180 gives a centre x of 90 and a size of 180.
		BoxCollider collider = baseAuthorLabel.GetComponent<Collider>() as BoxCollider;
		collider.center = new Vector3(baseAuthorLabel.printedSize.x * 0.5f, collider.center.y, 0.0f);
		collider.size = new Vector3(baseAuthorLabel.printedSize.x, collider.size.y, 0.0f);

		//show author names only if they're different
		immediateAuthorLabel.gameObject.SetActive(designInfo.baseParentAuthorID != 0 && designInfo.baseParentAuthorID != SocialManager.Instance.m_nUserID && (designInfo.linkedId == -1 || designInfo.challengeType != 0));

		// The immediate-author label above and this button share one rule: a base parent author
		// exists who is not the current user, and the design is not linked to a type-0 challenge.
		// This button also needs the base parent to differ from the direct parent.
		othersButton.SetActive(designInfo.baseParentAuthorID != 0 && designInfo.baseParentAuthorID != SocialManager.Instance.m_nUserID && designInfo.baseParentUID != designInfo.parentUID && (designInfo.linkedId == -1 || designInfo.challengeType != 0));

		//offline shields
		foreach (UISprite shield in offlineShields)
		{
			// The UI assumes no stored data is on screen while offline, so these shields appear
			// whenever there is no connection.
			shield.gameObject.SetActive(!SocialManager.Instance.m_bIsConnectedToInternet);
		}

		//if we're trying to view a part, show a shield over it
		foreach (GameObject shield in heroPartShields)
		{
			shield.SetActive(designInfo.designType >= EnuDesignType.HeroBeard && designInfo.designType != EnuDesignType.HeroLook);
		}

		// A design with a parent and an empty link status shows neither badge; a positive linkedId
		// with challengeType -1 is a competition entry, and one with challengeType 0 or more is a
		// challenge entry.
		if (designInfo.parentUID != string.Empty && designInfo.linkedStatus == string.Empty)
		{
			competitionInfo.SetActive(false);
			challengeInfo.SetActive(false);
		}
		else if (designInfo.linkedId > 0 && designInfo.challengeType == -1)
		{
			competitionInfo.SetActive(true);
			challengeInfo.SetActive(false);
		}
		else if (designInfo.linkedId > 0 && designInfo.challengeType >= 0)
		{
			challengeInfo.SetActive(true);
			competitionInfo.SetActive(false);
		}
		else
		{
			competitionInfo.SetActive(false);
			challengeInfo.SetActive(false);
		}

		bool designBelongsToUser = designInfo.authorID == SocialManager.Instance.m_nUserID;

		// Cost codes throughout: -1 means not for sale, 0 means free, and above 0 is a token
		// price.
		SetSelectedItemCostLabel(designInfo.cost);

		if (string.IsNullOrEmpty(designInfo.description))
		{
			descriptionLabel.text = lm.GetTextValue("ShapeExplorerEmptyDescription");
		}
		else
		{
			string description = designInfo.description;
			// Arabic text is reshaped for display before being put on the label.
			if (ArabicSupport.ArabicFixer.HasArabicCharacters(description))
			{
				description = ArabicSupport.ArabicFixer.Fix(description, true);
			}

			descriptionLabel.text = description;
		}

		costButton.SetActive(!designBelongsToUser);
		privateMark.SetActive(!designInfo.isShared);
		// Views are shown only for shared designs; likes and comment counts use the short number
		// format.
		viewsLabel.text = designInfo.isShared ? UserSettings.Instance.NumberToShortString(designInfo.views) : string.Empty;
		likesLabel.text = UserSettings.Instance.NumberToShortString(designInfo.likes);
		commentsDisabledMark.SetActive(false);

		commentsButtonLabel.text = UserSettings.Instance.NumberToShortString(designInfo.comments);

		commentCount.SetActive(designInfo.comments > 0);

		// Owned designs move the stats row to y -70 and other designs to y -50, keeping its x.
		statsTr.localPosition = new Vector2(statsTr.localPosition.x, designBelongsToUser ? -70f : -50);
		notForSaleMark.SetActive(designInfo.cost == -1);
		// Owners see the numeric cost, or an empty label when the design is not for sale.
		ownerCostLabel.text = designInfo.cost >= 0 ? designInfo.cost.ToString() : string.Empty;
		ownerCost.SetActive(designBelongsToUser);
		editDetailsButton.SetActive(designBelongsToUser);

		if (DesignManager.Instance.galleryType == DesignManager.GalleryType.Regular)
		{
			// The tab checks run in order, so My Designs takes priority over an open competition
			// zone, and that over the challenge tab.
			if (HomeMenu.Instance.myDesignsTab.isSelected)
			{
				authorPicShield.color = authorPicShieldMyDesignsColour;
			}
			else if (Competition.Instance.zonePanel.activeSelf)
			{
				authorPicShield.color = authorPicShieldCompetitionColour;
			}
			else if (HomeMenu.Instance.challengeTab.isSelected)
			{
				authorPicShield.color = authorPicShieldChallengeColour;
			}
			else
			{
				authorPicShield.color = authorPicShieldRegularColour;
			}
		}
		else
		{
			authorPicShield.color = authorPicShieldAvatarColour;
		}

		if (SocialManager.Instance.m_bIsConnectedToInternet)
		{
			foreach (GameObject go in enableWhenNoData)
			{
				go.SetActive(false);
			}

			foreach (GameObject go in disableWhenNoData)
			{
				go.SetActive(true);
			}
		}
		else
		{
			// Offline, what is shown depends on whether the design's data is already loaded on
			// this device.
			bool designDataIsLoaded = designInfo.isDataLoaded;

			foreach (GameObject go in enableWhenNoData)
			{
				go.SetActive(!designDataIsLoaded);
			}

			foreach (GameObject go in disableWhenNoData)
			{
				go.SetActive(designDataIsLoaded);
			}
		}

		// Owners of non-look designs get the pencil icon, everyone else the search icon; the edit
		// button appears for non-part designs and for HeroLook only in the Regular gallery.
		editIconSprite.spriteName = (designBelongsToUser && designInfo.designType != EnuDesignType.HeroLook) ? "MAK_Gallery Icons_Edit pencil" : "64px_Search-New";
		editButton.SetActive(designInfo.designType < EnuDesignType.HeroBeard || ((DesignManager.Instance.galleryType == DesignManager.GalleryType.Regular) && designInfo.designType == EnuDesignType.HeroLook));

		// Ownership here means author id 0, the current user, or the default user, matching the
		// checks in OpenDesign and RefreshSelectableButtons; owners get delete and version buttons
		// instead of the customise and more buttons.
		if (designInfo.authorID == 0 || designInfo.authorID == SocialManager.Instance.m_nUserID || designInfo.authorID == SocialManager.Instance.m_nDefaultUserID)
		{
				deleteButton.SetActive(true);
				versionButton.SetActive(true);
				versionButtonShield.SetActive(designInfo.designType >= EnuDesignType.HeroBeard);
				customiseButtonSmall.SetActive(false);
				moreButton.gameObject.SetActive(false);

			// Owned designs give OnSelectionLost a chance to free textures when memory is low,
			// before the image refresh below.
			OnSelectionLost(true);
		}
		else
		{
			versionButton.SetActive(false);
			deleteButton.SetActive(false);
			customiseButtonSmall.SetActive(designInfo.designType < EnuDesignType.HeroBeard);
			moreButton.gameObject.SetActive(true);
		}

		RefreshSelectableButtons();
		// Passes true when a full snapshot or a thumbnail exists, which lets RefreshDesignImage
		// use the texture path.
		RefreshDesignImage(designInfo != null && (designInfo.snapshotTexture != null || designInfo.GetThumbnailSnapshot() != null));
		// Any of these five link statuses shows a ribbon, whose sprite is chosen from the status
		// by Competition.
		bool hasCompetitionRibbon = designInfo.linkedStatus == "winner" ||
					designInfo.linkedStatus == "school winner" ||
					designInfo.linkedStatus == "runner up" ||
					designInfo.linkedStatus == "school runner up" ||
					designInfo.linkedStatus == "entry";

		winnerRibbon.gameObject.SetActive(hasCompetitionRibbon);

		if (winnerRibbon.gameObject.activeSelf)
		{
			winnerRibbon.spriteName = Competition.Instance.GetSpriteNameFromSubmissionStatus(designInfo.linkedStatus);
		}

		if (!commentsBanned)
		{
			// An empty local comment list triggers a request for the first 10 comments when online
			// and the design has a global UID; otherwise only the no-comments label is hidden. A
			// list that already has entries is shown from memory.
			if (designInfo.commentList.Count == 0)
			{
				if (SocialManager.IsConnectedToInternet && designInfo.globalUID != string.Empty)
				{
					SocialManager.Instance.GetComments(designInfo.globalUID, 10, "", HandleSocialEvents.Instance.gameObject);
					commentList.noCommentsLabel.gameObject.SetActive(false);
					commentList.ShowMainLoadingIndicator();
				}
				else
				{
					commentList.noCommentsLabel.gameObject.SetActive(false);
				}
			}
			else
			{
				commentList.PopulateWithComments();
			}
		}

		// Every refresh starts with the back-to-top button hidden, since a fresh or re-filled list
		// starts at the top.
		backToTopButton.SetActive(false);
	}

	public void UpdateCountLabel()
	{
		// Keeps three places in step with the design's comment count: the button label, the
		// matching gallery tile, and the count badge.
		if (DesignManager.Instance.selectedDesign == null)
		{
			return;
		}
		commentsButtonLabel.text = UserSettings.Instance.NumberToShortString(DesignManager.Instance.selectedDesign.comments);

		BrowserItemClick clickedItem = DesignManager.Instance.GetBrowserItemByDesignUid(DesignManager.Instance.selectedDesign.globalUID);
		if (clickedItem)
		{
			clickedItem.labelComments.text = DesignManager.Instance.selectedDesign.comments.ToString();
		}

		commentCount.SetActive(DesignManager.Instance.selectedDesign.comments > 0);
	}


	public void TokenPressed()
	{
		AnalyticsManager.Instance.LogEvent("SGI:Button:Token");
		OpenBuyDesignPanel();
	}

	public void MarkCommentsAsOff()
	{
		commentsDisabledMark.SetActive(true);
		commentsButtonLabel.text = "";
	}

	/// <summary>
	/// Opens the buy design panel module
	/// </summary>
	public void OpenBuyDesignPanel()
	{
		LanguageManager lm = LanguageManager.Instance;
		// Text key choice: cost above 0 with too few tokens gives not-enough, cost above 0
		// otherwise gives the cost text, cost 0 gives free, and -1 gives not-for-sale. For
		// example, cost 30 with 20 tokens picks not-enough; "<arg>" is then replaced by the cost.
		string buyText = lm.GetTextValue((DesignManager.Instance.selectedDesign.cost > 0 && SocialManager.Instance.tokens < DesignManager.Instance.selectedDesign.cost) ? "BuyDesignPanelNotEnoughTokens" : ((DesignManager.Instance.selectedDesign.cost > 0 ?"BuyDesignPanelCost" : (DesignManager.Instance.selectedDesign.cost == 0 ?"BuyDesignPanelFree" : "BuyDesignPanelNotForSale"))), true).Replace("<arg>", DesignManager.Instance.selectedDesign.cost.ToString());
		if (ArabicSupport.ArabicFixer.IsCurrentLanguageArabic)
		{
			// In Arabic the text is re-wrapped to fit the label width with its bitmap font and
			// Arabic font size.
			buyText = ArabicSupport.ArabicFixer.GetCorrectMultiLineText(buyText, buyDesignLabel.width, buyDesignLabel.bitmapFont, buyDesignLabel.ArabicFontSize);
		}

		buyDesignLabel.text = buyText;

		if (DesignManager.Instance.selectedDesign.cost == -1)
		{
			AnalyticsManager.Instance.LogEvent("SGI:PricePopup:NotForSale");
		}

		// Designs that are not for sale can never be bought; cost 0 is always affordable, and a
		// positive cost needs at least that many tokens.
		bool canAfford = DesignManager.Instance.selectedDesign.cost >= 0 && SocialManager.Instance.tokens >= DesignManager.Instance.selectedDesign.cost;

		buyDesignYesButton.SetActive(canAfford);
		buyDesignCross.SetActive(!canAfford);
		buyDesignCostLabel.gameObject.SetActive(canAfford);

		if (buyDesignCostLabel.gameObject.activeSelf)
		{
			// A cost of 0 shows the localized free text instead of the number 0.
			buyDesignCostLabel.text = DesignManager.Instance.selectedDesign.cost > 0 ? DesignManager.Instance.selectedDesign.cost.ToString() : LanguageManager.Instance.GetTextValue("DesignCostFree");
		}

		// When the yes button is hidden, the close button moves into the yes button's slot so the
		// panel layout stays balanced.
		buyDesignCloseButton.transform.localPosition = new Vector2(canAfford ? _buyDesignButtonLocalXs.x : _buyDesignButtonLocalXs.y, buyDesignCloseButton.transform.localPosition.y);

		buyDesignPanel.SetActive(true);
	}

	/// <summary>
	/// buy the design from the gallery panel
	/// </summary>
	public void PurchaseDesignFromGallery()
	{
		// This path does not re-check the token balance; the yes button that reaches it is shown
		// by OpenBuyDesignPanel only when the design is affordable.
		LanguageManager lm = LanguageManager.Instance;

		if (!SocialManager.Instance.m_bIsConnectedToInternet)
		{
			PopupManager.Instance.ShowInfoPopup(lm.GetTextValue("ConnectionStatusOffline"), lm.GetTextValue("PopupContentOfflinePurchase"), lm.GetTextValue("ButtonOk"), null);
		}
		else
		{
			AnalyticsManager.Instance.LogEvent("SGI:PricePopup:BoughtDesign");

			DesignInfo purchasedDesign = DesignManager.Instance.selectedDesign;

			// Tokens are deducted and the label updated locally before the purchase request is
			// sent.
			SocialManager.Instance.tokens -= purchasedDesign.cost;
			UserSettings.Instance.profileSettingsTokenCountLabel.text = SocialManager.Instance.tokens.ToString();
			string newUID = SocialManager.Instance.GenerateGUID();

			MasterAudio.PlaySoundAndForget("BuyItem");
			HomeMenu.Instance.newDesignsBadge.SetActive(true);

			buyDesignPanel.SetActive(false);

			myDesignsHighlightTexture.mainTexture = designImage.mainTexture;

			myDesignsHighlight.SetActive(true);
			// Types before HeroBeard are bought through SocialManager with the My Designs
			// highlight, HeroLook goes through HeroEditor, and the remaining hero parts switch to
			// the hero-only view with a separate highlight animation.
			if (purchasedDesign.designType < EnuDesignType.HeroBeard)
			{
				HomeMenu.Instance.myDesignsTab.gameObject.AddComponent<UIPanel>().depth = 51;

				myDesignsHighlight.GetComponent<Animator>().Play("myDesignFrame_anim");
				SocialManager.Instance.PurchaseDesign(DesignManager.Instance.selectedDesign.globalUID, newUID, false, HandleSocialEvents.Instance.gameObject);
			}
			else if (purchasedDesign.designType == EnuDesignType.HeroLook)
			{
				HomeMenu.Instance.myDesignsTab.gameObject.AddComponent<UIPanel>().depth = 51;

				myDesignsHighlight.GetComponent<Animator>().Play("myDesignFrame_anim");
				HeroEditor.Instance.PurchaseHeroLook(DesignManager.Instance.selectedDesign.globalUID);
			}
			else
			{
				HomeMenu.Instance.ToggleHeroOnly(true);
				myDesignsHighlight.GetComponent<Animator>().Play("myDesignFrameToHero_anim");
				SocialManager.Instance.PurchaseDesign(DesignManager.Instance.selectedDesign.globalUID, newUID, false, HandleSocialEvents.Instance.gameObject);
			}
		}
	}

	/// <summary>
	/// Editing design button pressed
	/// </summary>
	public void EditDesignDetails()
	{
		// Only the design's author can open the edit-details popup; for anyone else this does
		// nothing.
		if (DesignManager.Instance.selectedDesign.authorID == SocialManager.Instance.m_nUserID)
		{
			PopupManager.Instance.ShowEditDetailsPopup(DesignManager.Instance.selectedDesign);
		}
	}

	/// <summary>
	/// Sets the design cost when designLabel on selected gallery item
	/// </summary>
	public void SetSelectedItemCostLabel(int cost)
	{
		// For example, cost 15 shows the label "15" and fills the set-price input with "15"; cost
		// 0 shows the free object; cost -1 shows the not-for-sale sprite and hides the price input
		// label.
		if (cost == -1)
		{
			costLabel.gameObject.SetActive(false);
			costFreeObject.SetActive(false);
			costNotForSaleSprite.gameObject.SetActive(true);

			setPriceNotForSale.SetActive(true);
			setPriceInput.label.gameObject.SetActive(false);
		}
		else
		{
			costNotForSaleSprite.gameObject.SetActive(false);
			costFreeObject.SetActive(cost == 0);
			costLabel.gameObject.SetActive(cost > 0);
			costLabel.text = cost.ToString();

			setPriceNotForSale.SetActive(false);
			setPriceInput.label.gameObject.SetActive(true);

			setPriceInput.value = cost.ToString();
		}

	}

	public void ResetPurchaseState()
	{
		// Closes the yes/no panel and clears every pending purchase and edit state.
		yesNoPanel.SetActive(false);

		editQuestionActive = false;
		purchaseQuestionActive = false;
		waitingToEditPurchasedParentUID = string.Empty;
	}

	/// <summary>
	/// pop up a panel asking the user if they want to buy the design, or just edit it
	/// </summary>
	public void PurchaseDesignButtonPressed()
	{
		// The offline popup does not stop the method, so the cost checks below still run after it
		// is shown.
		if (!SocialManager.Instance.m_bIsConnectedToInternet)
		{
			LanguageManager lm1 = LanguageManager.Instance;
			PopupManager.Instance.ShowInfoPopup(lm1.GetTextValue("PopupTitle17"), lm1.GetTextValue("ConnectionError"), lm1.GetTextValue("ButtonOk"), null);
		}

		// Checks run in order: free, teacher, not for sale, affordable, and not enough tokens.
		// Because the teacher check comes before the not-for-sale check, a teacher viewing a
		// not-for-sale design gets the free-for-teachers message.
		if (DesignManager.Instance.selectedDesign.cost == 0)
		{
			DesignManager.Instance.curatorSpeechBubble.SaySomething("FreeDesign", "");
			yesNoPanel.SetActive(true);
			purchaseQuestionActive = true;
		}
		else if (SocialManager.Instance.isTeacher)
		{
			DesignManager.Instance.curatorSpeechBubble.SaySomething("FreeForTeachers","");
			yesNoPanel.SetActive(true);
			purchaseQuestionActive = true;
		}
		else if (DesignManager.Instance.selectedDesign.cost == -1)
		{
			DesignManager.Instance.curatorSpeechBubble.SaySomething("NotForSale", "");
		}
		else if (SocialManager.Instance.tokens >= DesignManager.Instance.selectedDesign.cost)
		{
			DesignManager.Instance.curatorSpeechBubble.SaySomething("PurchaseQuestion","");
			yesNoPanel.SetActive(true);
			purchaseQuestionActive = true;
		}
		else
		{
			DesignManager.Instance.curatorSpeechBubble.SaySomething("NotEnoughTokens","");
		}
	}

	public void ChallengeTitlePressed()
	{
		AnalyticsManager.Instance.LogEvent("SGI:Button:ChallengeTitle");

		// The search text is "_challenge" followed by the id, so challenge 42 searches
		// "_challenge42" with the linked title as its label.
		int challengeId = DesignManager.Instance.selectedDesign.linkedId;
		string search = "_challenge" + challengeId;

		DesignManager.Instance.HideSelectedGalleryItem(ReferenceManagerStart.Instance.challengeGallerySection.activeSelf);

		// The switch to the regular gallery happens only when neither the gallery scene nor the
		// challenge gallery section is active.
		if (!ReferenceManagerStart.Instance.isoGalleryScene.activeSelf && !ReferenceManagerStart.Instance.challengeGallerySection.activeSelf)
		{
			SwitchToRegularGallery();
		}

		Search.Instance.OnSubmit(search, DesignManager.Instance.selectedDesign.linkedTitle);
	}

	public void CompetitionTitlePressed()
	{
		AnalyticsManager.Instance.LogEvent("SGI:Button:CompetitionTitle");

		// Competition entries are found with "_cid" plus the linked id; the challenge gallery
		// header is reused with a trophy sprite.
		string search = "_cid" + DesignManager.Instance.selectedDesign.linkedId;

		DesignManager.Instance.HideSelectedGalleryItem();
		ReferenceManagerStart.Instance.challengeGalleryLabel.text = DesignManager.Instance.selectedDesign.linkedTitle;
		ReferenceManagerStart.Instance.challengeSprite.spriteName = "MAK_Big Tropy";

		if (!ReferenceManagerStart.Instance.isoGalleryScene.activeSelf)
		{
			SwitchToRegularGallery();
		}

		Search.Instance.OnSubmit(search, DesignManager.Instance.selectedDesign.linkedTitle);
	}

	void SwitchToRegularGallery()
	{
		// Leaves either My Designs or the competition zone for the regular Shaper gallery; from
		// any other screen this does nothing.
		if (ReferenceManagerStart.Instance.isoMyDesigns.activeSelf)
		{
			DesignManager.Instance.currentModule = EnuDesignType.Shaper;
			HomeMenu.Instance.SilentlySelectTab(HomeMenu.Instance.galleryTab);
			DesignManager.Instance.currentGallery = DesignManager.Instance.buttonGallery;

			if (ReferenceManagerSplash.Instance.editorHero != null)
			{
				ReferenceManagerSplash.Instance.editorHero.gameObject.SetActive(false);
			}

			EventManager.EnableHomeScreenCameras(true);
		}
		else if (ReferenceManagerStart.Instance.zoneIsoPanel.activeSelf)
		{
			Competition.Instance.DisplayCompetitionZone(false, false, true);
			DesignManager.Instance.currentModule = EnuDesignType.Shaper;
			EventManager.EnableHomeScreenCameras(true);
		}
	}

	public void YesButtonPressed()
	{
		// The method acts only while an edit question is open; a purchase question answered with
		// yes does nothing here.
		if (editQuestionActive)
		{
			// The selected design's global UID is kept as the parent to look for among the user's
			// owned designs.
			waitingToEditPurchasedParentUID = DesignManager.Instance.selectedDesign.globalUID;

			foreach (DesignInfo d in DesignManager.Instance.ownedDesigns.Values)
			{
				// The first owned design whose parentUID matches becomes selected and opens in the
				// editor, and the pending UID is cleared.
				if (d.parentUID != string.Empty && d.parentUID == waitingToEditPurchasedParentUID)
				{
					DesignManager.Instance.selectedDesign = d;
					DesignManager.Instance.StartGoToEditor("Edit", editButton, false, EnuDesignType.NoModule);
					waitingToEditPurchasedParentUID = string.Empty;
					editQuestionActive = false;
					break;
				}
			}

			// When no owned copy matched, the panel and loading indicator are hidden, but the
			// pending UID stays set.
			if (waitingToEditPurchasedParentUID != string.Empty)
			{
				yesNoPanel.SetActive(false);
				DesignManager.Instance.ShowLoadingIndicator(false);
			}

			editQuestionActive = false;
		}
	}

	public void NoButtonPressed()
	{
		// Hides the panel and the curator bubble, then clears both question flags.
		CancelYesNo();
		purchaseQuestionActive = false;
		editQuestionActive = false;
	}

	public void CancelYesNo()
	{
		yesNoPanel.SetActive(false);
		DesignManager.Instance.curatorSpeechBubble.Hide();
	}

	void HandleReplies(Dictionary<string, object> aData)
	{
		// Only competition-status replies are handled; the result field is cast to int, and any
		// other request type is ignored.
		if ((string)aData["request_type"] == "GetDesignCompetitionStatus")
		{
			if ((int)aData["result"] == 1 && aData.ContainsKey("status"))
			{
				UnityEngine.Debug.Log("Got competition status of a design");

				// The ribbon is shown only when the reply is for the design still selected and its
				// status is "winner".
				if (DesignManager.Instance.selectedDesign != null && DesignManager.Instance.selectedDesign.globalUID == (string)aData["design_id"] && ((string)aData["status"]) == "winner" && winnerRibbon != null)
				{
					winnerRibbon.gameObject.SetActive(true);
				}
			}
			else
			{
				UnityEngine.Debug.Log("Couldn't get competition status of a design. Might not exist.");
			}
		}
	}

    #region SPECIFIC GALLERY STUFF

    /// <summary>
    /// Loops through the serialised text areas and manually sets their text
    /// </summary>
    void RefreshLocalizableTexts(DesignInfo selectedDesign)
	{
		// English fallbacks are used when no LanguageManager exists; the title falls back to the
		// untitled text and is reshaped when it has Arabic characters.
		LanguageManager lm = LanguageManager.Instance;

		string parentIdentifier = "by";

		string untitledText = "untitled";
		if (lm)
		{
			parentIdentifier = lm.GetTextValue("DetailsPanel1");
			untitledText = lm.GetTextValue("DetailsPanel31");
		}

		string designTitle = selectedDesign.title.Trim();
		if (designTitle == string.Empty)
		{
			designTitle = untitledText;
		}
		else if (ArabicSupport.ArabicFixer.HasArabicCharacters(designTitle))
		{
			designTitle = ArabicSupport.ArabicFixer.Fix(designTitle, true);
		}
		titleLabel.text = designTitle;
		// GetSides returns left, top, right and bottom, so index 2 is the title's right edge. For
		// example, a right edge at 300 with gap 20 and limit 400 gives 320, while an edge at 420
		// is capped at 400.
		float associatedPanelRight = Mathf.Min(titleLabel.GetSides(titleLayoutParent)[2].x + associatedPanelGap, maxAssociatedPanelRight);
		associatedPanel.transform.localPosition = new Vector2(associatedPanelRight, associatedPanel.transform.localPosition.y);

		string authorNameStr = "";
		// The design's own author is credited when there is no base parent, the base parent is the
		// author, or the design is linked to a type-0 challenge; otherwise the base parent author
		// is credited under a different colour tag.
		if (selectedDesign.baseParentAuthorID == 0 || selectedDesign.baseParentAuthorID == selectedDesign.authorID || (selectedDesign.linkedId != -1 && selectedDesign.challengeType == 0))
		{
			authorNameStr += "[c][F27B7D]" + selectedDesign.authorName + "[-][/c]";
		}
		else
		{
			authorNameStr += "[c][9E58A2]" + selectedDesign.baseParentAuthorName + "[-][/c]";
		}

		// The Arabic layout reverses the order: the immediate label holds the credited name with
		// the identifier, and the base label holds the design author with an Arabic connective.
		// Other languages show "by" plus the credited name, then "and" plus the design author.
		if (ArabicFixer.IsCurrentLanguageArabic)
		{
			immediateAuthorLabel.text = string.Format("{0} {1}", authorNameStr, parentIdentifier);
			baseAuthorLabel.text = "[c][F27B7D]" + selectedDesign.authorName + "[-][/c]" + " و ";
		}
		else
		{
			baseAuthorLabel.text = string.Format("{0} {1}", parentIdentifier, authorNameStr);
			immediateAuthorLabel.text = "and" + " [c][F27B7D]" + selectedDesign.authorName + "[-][/c]";
		}

		othersButton.SetActive(selectedDesign.baseParentAuthorID != 0 && selectedDesign.baseParentAuthorID != SocialManager.Instance.m_nUserID && selectedDesign.parentUID != selectedDesign.baseParentUID && (selectedDesign.linkedId == -1 || selectedDesign.challengeType != 0));

		// Picture source in order: the user's own hero texture, the bundled default when the URL
		// is empty, mentions "atlas" or is 40 characters or fewer, then a cached picture found by
		// UID, and finally a download when online.
		if (selectedDesign.authorID == SocialManager.Instance.m_nUserID)
		{
			authorPictureLoadingIndicator.SetActive(false);
			authorPicture.mainTexture = UserSettings.Instance.heroTexture.mainTexture;
		}
		else if (selectedDesign.authorPictureUrl == null || selectedDesign.authorPictureUrl == "" || selectedDesign.authorPictureUrl.Contains("atlas") || selectedDesign.authorPictureUrl.Length <= 40)
		{
			authorPictureLoadingIndicator.SetActive(false);
			authorPicture.mainTexture = Resources.Load("default_hero_pics/full") as Texture2D;
		}
		else
		{
			string uid = SocialManager.Instance.GetUIDFromURL(selectedDesign.authorPictureUrl);

			// The texture is cleared before FindUserPicture so its first check, which returns the
			// current author picture, cannot hand back the previous design's image.
			authorPicture.mainTexture = null;

			if (uid != null)
			{
				authorPicture.mainTexture = FindUserPicture(selectedDesign.authorID, uid);
			}

			// The spinner stays on only while a download is running; it is turned off when offline
			// or when a cached picture was found.
			if (SocialManager.Instance.m_bIsConnectedToInternet && authorPicture.mainTexture == null)
			{
				SocialManager.Instance.StartCoroutine(SocialManager.Instance.GetUserPicture(selectedDesign.authorPictureUrl,
			authorPicture, false, null, null));
			}
			else
			{
				authorPictureLoadingIndicator.SetActive(false);
			}
		}

		creationDateLabel.text = DesignManager.Instance.GetRelativeTimespan(selectedDesign.creationDate);

		// Designs with a parent and no link status leave both title labels as they were.
		if (selectedDesign.parentUID != "" && selectedDesign.linkedStatus == string.Empty)
		{
			//old design having parentUID
		}
		else if (selectedDesign.linkedId > 0 && selectedDesign.challengeType == -1)
		{
			competitionTitle.text = selectedDesign.linkedTitle;
		}
		else if (selectedDesign.linkedId > 0 && selectedDesign.challengeType >= 0)
		{
			string titleStr = selectedDesign.linkedTitle;
			if (ArabicSupport.ArabicFixer.HasArabicCharacters(titleStr))
			{
				titleStr = ArabicSupport.ArabicFixer.Fix(titleStr, true);
			}

			challengeTitle.text = titleStr;
		}

		// Only the owner's description is refreshed here, with right alignment for Arabic text and
		// the original alignment restored once the text is no longer Arabic.
		if (selectedDesign.authorID == SocialManager.Instance.m_nUserID)
		{
			string description = selectedDesign.description;
			if (ArabicSupport.ArabicFixer.HasArabicCharacters(description))
			{
				description = ArabicSupport.ArabicFixer.Fix(description, true);

				descriptionLabel.alignment = NGUIText.Alignment.Right;
				descriptionAlignmentChanged = true;
			}
			else
			{
				if(descriptionAlignmentChanged)
				{
					descriptionLabel.alignment = originalDescriptionAlignment;
					descriptionAlignmentChanged = false;
				}
			}

			descriptionLabel.text = description;
		}
	}

    public UnityEngine.Texture2D FindUserPicture(int userId, string heroUid = "")
    {
        // Search order: the author picture already on this panel, then any loaded comment with a
        // picture by the same user, then a stored file named by the UID. Returns null when none is
        // found.
        if (DesignManager.Instance.selectedDesign != null && DesignManager.Instance.selectedDesign.authorID == userId && authorPicture.mainTexture != null)
        {
            return (Texture2D)authorPicture.mainTexture;
        }

        if (commentList != null)
        {
            foreach (Comment c in commentList.commentList)
            {
                if (c.commentData.userId == userId && c.userPicture.mainTexture != null)
                {
                    return (Texture2D)c.userPicture.mainTexture;
                }
            }
        }

        //Hero pic
        if (heroUid != string.Empty)
        {
            // A .png file is tried first, then the same path with .jpg.
            string path = MakerAssets.PATH_DESIGNS + heroUid + ".png";
            FileInfo imageFileInfo = new FileInfo(path);

            if (!imageFileInfo.Exists)
            {
                imageFileInfo = new FileInfo(path.Replace(".png", ".jpg"));
            }

            if (imageFileInfo.Exists)
            {
                // The 4x4 texture is only a starting size; LoadImage resizes it to the decoded
                // file's dimensions.
                Texture2D newTexture = new Texture2D(4, 4);
                FileStream fileStream = imageFileInfo.OpenRead();
                byte[] dataFile = new byte[imageFileInfo.Length];
                fileStream.Read(dataFile, 0, (int)imageFileInfo.Length);
                fileStream.Close();
                newTexture.LoadImage(dataFile);

                return newTexture;
            }
        }

        return null;
    }
    #endregion

    #region LOADING IDICATOR

    public void HideLoadingIndicator()
	{
		// DeleteMe is called, then the reference is cleared so a second call does nothing.
		if (loadingIndicator)
		{
			loadingIndicator.DeleteMe();
			loadingIndicator = null;
		}
	}
	public void HideFullScreenLoadingIndicator()
	{
		if (fullScreenLoadingIndicator)
		{
			fullScreenLoadingIndicator.DeleteMe();
			fullScreenLoadingIndicator = null;
		}
	}

	public void ShowFullScreenLoadingIndicator()
	{
		// A new indicator is made only when none exists and the camera fader is not already
		// loading. Its size keeps a height of 768 and scales the width to the screen, so 1920x1080
		// gives 1920*768/1080 = 1365 in integer math.
		if (!fullScreenLoadingIndicator && !CameraFader.Instance.LoadingNow)
		{
			fullScreenLoadingIndicator = PopupManager.CreateLoadingIndicator(ReferenceManagerSplash.Instance.popupsCamera.gameObject, true).GetComponent<LoadingIndicator>();
			fullScreenLoadingIndicator.SetSize(new Vector3((UnityEngine.Screen.width * 768) / UnityEngine.Screen.height, 768, 1));
		}
	}
	
	#endregion

	/// <summary>
	/// Loads the design image when the user selects a design from the gallery
	/// </summary>
	public void RefreshDesignImage(bool bIsSet)
	{
		DesignInfo info = DesignManager.Instance.selectedDesign;

		// A true flag means a snapshot or thumbnail exists; bestTxt below is then used directly,
		// so callers must not pass true without one.
		if (info != null && bIsSet)
		{
			tapMe.SetActive(false);
			HideLoadingIndicator();

			if (info.snapshotTexture == null)
			{
				// For owned, default-user or built-in designs, a full-resolution snapshot is tried
				// first; if it is still missing and a URL exists, the cover picture is downloaded.
				if (info.authorID == 0 || info.authorID == SocialManager.Instance.m_nUserID || info.authorID == SocialManager.Instance.m_nDefaultUserID || DesignInfo.ListContains(MakerAssets.Instance.defaultDesigns, info))
				{
					info.GetFullResSnapshot();
				}

				if (info.snapshotTexture == null && info.snapshotUrl != "")
				{
					DesignManager.Instance.StartCoroutine(SocialManager.Instance.GetCoverPicture(info, false, true, gameObject));
				}
			}

			// The full snapshot is preferred, falling back to the thumbnail.
			Texture2D bestTxt = info.snapshotTexture != null ? info.snapshotTexture : info.GetThumbnailSnapshot();

			//Fix aspect ratio
			float newWidth = (float)designImage.width / (float)bestTxt.width;
			float newHeight = (float)designImage.height / (float)bestTxt.height;

			// Each ratio is widget size over texture size. If either is above 1, both are scaled
			// so the larger becomes 1. For a 600x400 widget and a 300x300 texture, ratios 2 and
			// 1.33 become 1 and 0.667.
			if (newWidth > 1f || newHeight > 1f)
			{
				if (newWidth > newHeight)
				{
					newHeight /= newWidth;
					newWidth = 1f;
				}
				else
				{
					newWidth /= newHeight;
					newHeight = 1f;
				}
			}

			designImage.mainTexture = bestTxt;
			designImage.name = "GalleryItem DesignImage " + info.title + ":" + info.globalUID;
			if (designImage.mainTexture != null)
			{
				designImage.name += " w: " + designImage.mainTexture.width + " h: " + designImage.mainTexture.height;
			}

			// Centres the sampled region: for the example above the rect is (0, 0.167, 1, 0.667),
			// showing the middle two thirds vertically.
			designImage.uvRect = new Rect(0.5f * (1f - newWidth), 0.5f * (1f - newHeight), newWidth, newHeight);
		}
		else
		{
			designImage.mainTexture = null;
			
			// Without a usable texture the image is cleared and, when online, the cover picture is
			// requested for this design.
			if (SocialManager.Instance.m_bIsConnectedToInternet)
			{
				SocialManager.Instance.StartCoroutine(SocialManager.Instance.GetCoverPicture(info, false, true, gameObject));
			}
		}
	}

	/// <summary>
	/// Loads the design image when the user selects a Photo from the gallery
	/// </summary>
	public void RefreshPhotoImage(PhotoInfo info)
	{
		DesignInfo selectedDesign = DesignManager.Instance.selectedDesign;

		if (selectedDesign != null && info != null)
		{
			if (info.photoHiRes != null || info.photoThumbnail != null)
			{
				// The high-resolution photo is preferred over the thumbnail.
				designImage.mainTexture = info.photoHiRes != null ? info.photoHiRes : info.photoThumbnail;
				designImage.name = "GalleryItem DesignImage " + selectedDesign.title + ":" + selectedDesign.globalUID;

				if (designImage.mainTexture != null)
				{
					designImage.name += " w: " + designImage.mainTexture.width + " h: " + designImage.mainTexture.height;
				}

				//Fix aspect ratio
				float newWidth = (float)designImage.width / (float)designImage.mainTexture.width;
				float newHeight = (float)designImage.height / (float)designImage.mainTexture.height;

				// Same ratio fitting as RefreshDesignImage: when either ratio exceeds 1, the
				// larger is set to 1 and the other is divided by it.
				if (newWidth > 1f || newHeight > 1f)
				{
					if (newWidth > newHeight)
					{
						newHeight /= newWidth;
						newWidth = 1f;
					}
					else
					{
						newWidth /= newHeight;
						newHeight = 1f;
					}
				}

				designImage.uvRect = new Rect(0.5f * (1f - newWidth), 0.5f * (1f - newHeight), newWidth, newHeight);
			}
			else
			{
				designImage.mainTexture = null;
			}
		}
		else
		{
			designImage.mainTexture = null;
		}

		// The image widget is disabled whenever no texture ended up assigned.
		designImage.enabled = designImage.mainTexture != null;
	}

	/// <summary>
	/// refreshes the selectable buttons
	/// </summary>
	public void RefreshSelectableButtons(bool showHeartParticle = false)
	{
		DesignInfo info = DesignManager.Instance.selectedDesign;

		if (info == null)
		{
			return;
		}

		LanguageManager lm = LanguageManager.Instance;
		// English like texts are fallbacks, replaced by localized keys when a LanguageManager
		// exists, then upper-cased.
		string likeStr = (info.isLikedByMe ? "Liked" : "Like");
		string hintLikeStr = (info.isLikedByMe ? "I Like This" : "Like This");

		if (lm != null)
		{
			likeStr = (info.isLikedByMe ? lm.GetTextValue("DetailsPanel12") : lm.GetTextValue("DetailsPanel11"));
			hintLikeStr = info.isLikedByMe ? lm.GetTextValue("DetailsPanel10") : lm.GetTextValue("DetailsPanel9");
		}

		likeStr = likeStr.ToUpper();
		hintLikeStr = hintLikeStr.ToUpper();

		string shareBoardTextStr = !info.isShared ? lm.GetTextValue("ButtonLabelHidden") : lm.GetTextValue("ButtonLabelShowing");

		// The press sound depends on whether this press will like or unlike the design.
		likeButtonClicker.mouseDownSound = info.isLikedByMe ? "HeartDownUnlike" : "HeartDownLike";

		bool designBelongsToUser = info.authorID == 0 || info.authorID == SocialManager.Instance.m_nUserID || info.authorID == SocialManager.Instance.m_nDefaultUserID;

		// While a like request is running, the button is disabled so the state cannot be toggled
		// twice; its selection, count and sprite refresh only when no request is running.
		if (info.isLikedRequestRunning)
		{
			likeButton.isEnabled = false;

			if (likeButton)
			{
				likeButton.isEnabled = false;
			}
		}
		else
		{
			likeButton.isEnabled = true;

			if (likeButton)
			{
				likeButton.isEnabled = true;
				likeButton.ChangeSelection(info.isLikedByMe);
			}

			likesLabel.text = UserSettings.Instance.NumberToShortString(info.likes);

			likeButtonSprite.spriteName = info.isLikedByMe ? "MAK_Gallery_Like - Solid" : "MAK_Gallery_Like - Outline";

			// The heart particle is parented to the like sprite and moved onto the sprite's layer
			// so the same camera renders it.
			if (showHeartParticle)
			{
				_heartParticle = NGUITools.AddChild(likeButtonSprite.gameObject, DesignManager.Instance.heartParticlePrefab);
				DesignManager.Instance.SetLayerRecursively(_heartParticle, likeButtonSprite.gameObject.layer);
			}

		}
	}

	/// <summary>
	/// Called from the Selectec Gallery Item title textbox
	/// </summary>
	public void OnTitleTextboxSubmit()
	{
		// Must be called from the submit event of an input that carries SL_NGUIInput, since it
		// reads UIInput.current and its pre-fix text.
		DesignInfo desInfo = DesignManager.Instance.selectedDesign;

		string currentText = UIInput.current.GetComponent<SL_NGUIInput>().textBeforeFixes;
		// Compares the trimmed display value against the stored title; on a change, the pre-fix
		// text is trimmed and stripped of carriage returns, newlines and tabs before saving.
		if (UIInput.current.value.Trim() != desInfo.title)
		{
			currentText = currentText.Trim();
			currentText = currentText.Replace("\r", "").Replace("\n", "").Replace("\t", "");
			desInfo.title = currentText;
			desInfo.modificationDate = DateTime.Now;

			AnalyticsManager.Instance.LogEvent("SGI:Design:TitleChanged");

			// Animation length is converted to frames at 30 per second, so 2.5 seconds becomes 75
			// frames.
			int animationLengthFrames = Mathf.RoundToInt(desInfo.GetAnimationLength() * 30);
			HandleSocialEvents.Instance.SaveChanges(desInfo, false, animationLengthFrames);

			//also save this in the metadata
			DataModelMesh mesh = MeshManager.Instance.GetMeshDataWithDesignUid(desInfo.globalUID);
			// The local mesh metadata is renamed too, when a mesh with this design's UID exists.
			if (mesh != null)
			{
				mesh.meshName = currentText;
				mesh.modificationDate = System.DateTime.Now;

				mesh.SaveMetadata();
			}
		}

		titleLabel.text = currentText;

		//arabic
		if (ArabicSupport.ArabicFixer.IsCurrentLanguageArabic || ArabicSupport.ArabicFixer.HasArabicCharacters(currentText))
		{
			// The panel label gets the text before shaping, while the gallery tile below receives
			// the shaped text.
			currentText = ArabicSupport.ArabicFixer.Fix(currentText, true);
		}

		DesignManager.Instance.selectedDesign.languageCode = LanguageManager.Instance.CurrentlyLoadedCulture.languageCode;

		// Only the first gallery tile with the same global UID is updated, and the method returns
		// right after.
		foreach (Transform galleryItemTr in DesignManager.Instance.wrapContent.transform)
		{
			BrowserItemClick browserItem = galleryItemTr.GetComponent<BrowserItemClick>();
			if (browserItem != null)
			{
				if (browserItem.designInfo != null)
				{
					if (DesignManager.Instance.selectedDesign != null)
					{
						if (browserItem.designInfo.globalUID == DesignManager.Instance.selectedDesign.globalUID)
						{
							browserItem.labelTitle.text = currentText;

							return;
						}
					}
				}
			}
		}
	}

    #region OPEN DESIGN

    public void OnSelectionLost(bool forced)
    {
        // Textures are freed on low-memory devices, or when the low-memory check with a
        // 15*1024*1024 (15,728,640) byte threshold reports true.
        if (PerfManager.Instance.IsLowMemoryDevice() || PerfManager.Instance.IsInLowMemoryState(15 * 1024 * 1024))
        {
            DesignManager.Instance.selectedDesign.DestroyTextures(true);
        }
    }

    /// <summary>
    /// Opens the selected gallery item
    /// </summary>
    public void OpenDesign()
    {
        DesignInfo selectedDesign = DesignManager.Instance.selectedDesign;

        // Hero-part designs return at once, and so does HeroLook when in the Hero gallery; only
        // HeroLook in other galleries gets past this check.
        if (selectedDesign.designType >= EnuDesignType.HeroBeard && (selectedDesign.designType != EnuDesignType.HeroLook || DesignManager.Instance.galleryType == DesignManager.GalleryType.Hero))
        {
            return;
        }

        // If the shape editor is open, a Hero design shows the buy panel and any other design
        // leaves the editor first.
        if (ShapeManager.Instance.isEditorEnabled)
        {
            if (ShapeManager.Instance.GetDesign().designType == EnuDesignType.Hero)
            {
                OpenBuyDesignPanel();
            }
            else
            {
                DesignManager.Instance.LeaveEditor(false, false, false, true);
            }
        }

        DesignManager.Instance.selectedDesign = selectedDesign;
        Competition.Instance.browsingCompetitionEntries = DesignManager.Instance.currentModule == EnuDesignType.Competition;
        DesignManager.Instance.designFromGallery = true;

        if (selectedDesign.designType == EnuDesignType.Hero || selectedDesign.designType == EnuDesignType.HeroLook)
        {
            DesignManager.Instance.currentModule = EnuDesignType.Hero;
        }

        if (selectedDesign != null)
        {
            // Offline, a design whose data is not loaded cannot be opened, and a popup explains
            // why.
            if (!SocialManager.Instance.m_bIsConnectedToInternet && !selectedDesign.isDataLoaded)
            {
                PopupManager.Instance.ShowInfoPopup("No connection", "You'll need to go online if you want to edit this design.", "OK", null);
            }
            else
            {
                // Owners get Customise for locked or marked-challenge designs, Resume when it was
                // the last design edited, and Edit otherwise; challenge types 10 and 14 also set
                // up a game before the editor opens.
                if (selectedDesign.authorID == 0 || selectedDesign.authorID == SocialManager.Instance.m_nUserID || selectedDesign.authorID == SocialManager.Instance.m_nDefaultUserID)
                {
                    UserSettings.Instance.HideMasterPanel(true, false);

                    if (selectedDesign.challengeType == 10 || selectedDesign.challengeType == 14)
                    {
                        GameMaker.Instance.SetGame(GameMaker.Instance.games[1], GameState.Editing);
                    }

                    if (selectedDesign.locked || ChallengeManager.Instance.IsMarkedChallenge(selectedDesign))
                    {
                        DesignManager.Instance.StartGoToEditor("Customise", customiseButtonSmall, false, EnuDesignType.NoModule);
                    }
                    else if (ShapeManager.Instance.lastEditedDesignId == selectedDesign.globalUID)
                    {
                        DesignManager.Instance.StartGoToEditor("Resume", editButton, false, EnuDesignType.NoModule);
                    }
                    else
                    {
                        DesignManager.Instance.StartGoToEditor("Edit", editButton, false, EnuDesignType.NoModule);
                    }
                }
                else if (selectedDesign.isCustomisable)
                {
                    // Other users' designs open only when customisable; otherwise a popup is
                    // shown.
                    EventManager.EnableHomeScreenCameras(false);
                    DesignManager.Instance.StartGoToEditor("Customise", customiseButtonSmall, false, EnuDesignType.NoModule);
                }
                else
                {
                    LanguageManager lm = LanguageManager.Instance;
                    PopupManager.Instance.ShowInfoPopup(lm.GetTextValue("PopupTitle58"), lm.GetTextValue("PopupContent78"), lm.GetTextValue("ButtonOk"), null);
                }
            }
        }
    }

    public void OnReplay()
    {
        // Both replay entry points differ only in the admin flag set before the shared
        // StartReplay.
        ReplayManager.Instance.adminMode = false;
        StartReplay();
    }

    public void OnAdminReplay()
    {
        ReplayManager.Instance.adminMode = true;
        StartReplay();
    }

    void StartReplay()
    {
        DesignInfo selectedDesign = DesignManager.Instance.selectedDesign;

        // The load reason and replay setup must be in place before the editor starts, which opens
        // in Create mode with the design's own type.
        DesignManager.Instance.designFromGallery = true;
        DesignManager.Instance.designLoadReason = DesignManager.DesignLoadReason.showReplay;
        ReplayManager.Instance.SetupReplay(selectedDesign.globalUID);
        DesignManager.Instance.StartGoToEditor("Create", null, false, selectedDesign.designType);
        AnalyticsManager.Instance.LogEvent("SGI:Button:Replay");
    }

    public void OnLearn()
    {
        DesignInfo selectedDesign = DesignManager.Instance.selectedDesign;

        DesignManager.Instance.designFromGallery = true;
        DesignManager.Instance.designLoadReason = DesignManager.DesignLoadReason.matchReplay;

        ReplayManager.Instance.SetupReplay(selectedDesign.globalUID);

        //reset
        if (selectedDesign.undoList.Exists(x => x.actionType == DataModel.UndoRedoType.Reset))
        {
            // A design whose undo history contains a Reset action opens in Customise mode;
            // otherwise the learn replay opens in Create mode.
            DesignManager.Instance.StartGoToEditor("Customise", null, false, selectedDesign.designType);
        }
        else
        {
            DesignManager.Instance.StartGoToEditor("Create", null, false, selectedDesign.designType);
        }

        AnalyticsManager.Instance.LogEvent("SGI:Button:Learn");
    }
    #endregion

    public void ShowAttribution()
	{
		DesignInfo info = DesignManager.Instance.selectedDesign;

		// The anchor is projected from the home page camera to the screen and back out through the
		// popups camera, so the panel lands over the point although the two use different cameras.
		Vector3 screenPoint = ReferenceManagerStart.Instance.homePageCamera.WorldToScreenPoint(attributionPoint.position);
		Vector3 worldRelativeToPopupsCamera = ReferenceManagerSplash.Instance.popupsCamera.ScreenToWorldPoint(screenPoint);
		DesignManager.Instance.galleryAttributionPanel.transform.position = worldRelativeToPopupsCamera;

		DesignManager.Instance.galleryAttributionPanel.Show(info);
	}

	void OnBaseAuthorLabelClicked(GameObject go)
	{
		DesignInfo info = DesignManager.Instance.selectedDesign;

		if (info != null)
		{
			// Mirrors the label: a linked design with challenge type 0, or one with no base parent
			// author, opens the design author's page instead of the base parent's.
			if (info.baseParentAuthorID != 0 && (info.linkedId == -1 || info.challengeType != 0))
			{
				ShowDesignsByAuthor(info.baseParentAuthorID, info.baseParentAuthorName);
			}
			else
			{
				ShowDesignsByAuthor(info.authorID, info.authorName);
			}
		}
	}

	void OnImmediateAuthorLabelClicked(GameObject go)
	{
		DesignInfo info = DesignManager.Instance.selectedDesign;

		if (info != null)
		{
			ShowDesignsByAuthor(info.authorID, info.authorName);
		}
	}

	public void ShowDesignsByAuthor(int authorUID, string authorName)
	{
		if (!SocialManager.IsConnectedToInternet)
		{
			LanguageManager lm = LanguageManager.Instance;
			PopupManager.Instance.ShowInfoPopup(lm.GetTextValue("PopupTitle61"), lm.GetTextValue("ConnectionError"), lm.GetTextValue("ButtonOk"), null);
			return;
		}

		//go to my designs if it's the default user or myself
		if (authorUID == SocialManager.Instance.m_nDefaultUserID || authorUID == SocialManager.Instance.m_nUserID)
		{
			// The current user or the default user goes to My Designs instead of a search,
			// switching gallery only if needed.
			if (DesignManager.Instance.currentGallery != DesignManager.Instance.buttonMyDesigns)
			{
				DesignManager.Instance.ChangeGallery(DesignManager.Instance.buttonMyDesigns);
			}

			DesignManager.Instance.HideSelectedGalleryItem(true);
			return;
		}

		//if we aren't already on the gallery screen, go to it.
		if (!HomeMenu.Instance.galleryTab.isSelected)
		{
			// The gallery tab is selected without events, then its selection logic runs.
			HomeMenu.Instance.SilentlySelectTab(HomeMenu.Instance.galleryTab);
			HomeMenu.Instance.GalleryTabSelected(false);
		}

		//reset the search box
		DesignManager.Instance.HideSelectedGalleryItem();

		if (UserSettings.Instance.profileMasterPanel.activeSelf)
		{
			UserSettings.Instance.HideMasterPanel(false);
		}

		// With no author name, the localized fallback is used with its first letter upper-cased.
		if (authorName == "")
		{
			authorName = LanguageManager.Instance.GetTextValue("DetailsPanel33");
			authorName = authorName[0].ToString().ToUpper() + authorName.Substring(1);
		}

		// The author search runs through an empty input with the name shown on its label, then the
		// gallery switches to other users' designs.
		Search.Instance.authorToSearchFor = authorUID;
		Search.Instance.searchInput.value = "";
		Search.Instance.searchInput.label.text = authorName;
		Search.Instance.sPreviousInputText = "";

		EventManager.EnableHomeScreenCameras(true, false);
		DesignManager.Instance.ChangeGallery(DesignManager.Instance.buttonOtherUsersDesigns, false, false);
	}

	public void OnParentTitleClicked(GameObject go)
	{
		DesignInfo s = DesignManager.Instance.selectedDesign;
		
		if (s != null)
		{
			DesignInfo p = DesignManager.Instance.GetDesign(s.parentUID);
			if (p != null)
			{
				AnalyticsManager.Instance.LogEvent("SGI:Button:ParentTitle");

				// The view switches to the main gallery only when the parent belongs to someone
				// else and the gallery tab is not already selected.
				if (p.authorID != SocialManager.Instance.m_nUserID && !(HomeMenu.Instance.galleryTab.isSelected))
				{
					HomeMenu.Instance.SilentlySelectTab(HomeMenu.Instance.galleryTab);
					DesignManager.Instance.ChangeGallery(DesignManager.Instance.buttonGallery);
					EventManager.EnableHomeScreenCameras(true);
				}

				// The parent replaces the current selection and is shown, and its thumbnail is
				// fetched when missing, a URL exists and the device is online.
				DesignManager.Instance.SetCurrentGalleryItem(null);
				DesignManager.Instance.selectedDesign = p;
				DesignManager.Instance.ShowSelectedGalleryItem(p.hasReplayData);

				if (p.GetThumbnailSnapshot() == null && p.thumbnailUrl != "" && SocialManager.IsConnectedToInternet)
				{
					HandleSocialEvents.Instance.StartCoroutine(SocialManager.Instance.GetCoverPicture(p, true, true, gameObject));
				}
			}
			else //try to load it from the server
			{
				// When the parent is not held locally, it is previewed from the server with a
				// full-screen loading indicator and loadReason set to Parent; offline, a
				// connection popup is shown instead.
				if (SocialManager.IsConnectedToInternet)
				{
					ShowFullScreenLoadingIndicator();
					Instance.loadReason = enuLoadReason.Parent;
					StartCoroutine(SocialManager.Instance.PreviewDesign(s.parentUID, DateTime.MaxValue, HandleSocialEvents.Instance.gameObject));
				}
				else
				{
					LanguageManager lm = LanguageManager.Instance;
					PopupManager.Instance.ShowInfoPopup(lm.GetTextValue("PopupTitle61"), lm.GetTextValue("ConnectionError"), lm.GetTextValue("ButtonOk"), null);
				}
			}
		}
	}
}
