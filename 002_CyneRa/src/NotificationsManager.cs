/*
 * Takes notification data from server polling, turns each entry into either a side effect or a
 * toast, and rotates the toasts through one on-screen banner. A coroutine asks SocialManager for
 * group notifications about once a minute. Replies come back through HandleReplies, which drops
 * closed ids and unknown types and passes each entry to AddInAppNotification. Special types there
 * change app state and return null; the rest join inAppNotifications, or queuedNotifications while
 * the editor is open. Update shows, rotates and hides the banner, and a click routes by type to a
 * screen or popup, usually ending in CloseNotification, which records the id, tells the server and
 * moves to the next toast. Separate parsers build message-panel entries and their localized text.
 */
using SmartLocalization;
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System;
using ArabicSupport;
using DarkTonic.MasterAudio;
using DataModel;
using Random = UnityEngine.Random;

/// <summary>
/// Scene-wide singleton. Most methods here reach other managers through their static Instance
/// fields and dereference them without null checks, so those managers must already exist by the
/// time Update first runs.
/// </summary>
public class NotificationsManager : MonoBehaviour
{
	// Singleton
	public static NotificationsManager Instance;
	
	/// <summary>
	/// Toasts that can rotate through the banner. currentlyDisplayedInAppNotification should point
	/// into this list; the rotation logic treats a current item that is no longer in it as "start
	/// again at index 0".
	/// </summary>
	public List<InAppNotification> inAppNotifications = new List<InAppNotification>();
	public bool cameThroughNotification = false;//used to display the notification message when it was clicked
	public string lastNotificationTypeClicked = "";
	
	/// <summary>
	/// Inspector table of known notification types. A type missing from it is ignored by
	/// HandleReplies, and it also supplies the banner icon sprite name and background colour.
	/// </summary>
	public NotificationType[] notificationTypes;
	/// <summary>
	/// Group names are matched against this array's order in GetGroupIdFromName, so the array index
	/// is the group id.
	/// </summary>
	public NotificationGroupMetaInfo[] notificationGroupMetaInfos;

	public InfiniteScrollMessages messageScroller;
	
	public InAppNotification currentlyDisplayedInAppNotification;
	public bool lastNotificationClickWasEffortReward = false;
	
	/// <summary>
	/// Time.time of the last rotation or show. Update compares it with notificationScrollTime to
	/// decide when to move to the next toast.
	/// </summary>
	private float _lastNotificationScroll = 0f;
	public float notificationScrollTime = 7f;

	[HideInInspector]
	public bool scrollLocked = false;

	/// <summary>
	/// Toasts received while the editor is open wait here, so the banner does not appear over
	/// editing. AddQueuedNotifications moves them into inAppNotifications in one step.
	/// </summary>
	public List<InAppNotification> queuedNotifications = new List<InAppNotification>();
	public List<InAppNotification> cachedNotifications = new List<InAppNotification>();

	/// <summary>
	/// Ids already closed locally. Incoming server entries with these ids are skipped, so a toast
	/// dismissed before the server learns of it does not return on the next poll.
	/// ClearInAppNotifications empties it.
	/// </summary>
	public List<int> notificationIdsClosed = new List<int>();

	/// <summary>
	/// Disabled while the banner shrinks to switch toasts and re-enabled by
	/// NotificationTweenComplete, so a click cannot land on a toast that is halfway through being
	/// replaced.
	/// </summary>
	public BoxCollider[] notificationColliders;
	public GameObject inAppNotificationObject;
	public UISprite inAppNotificationIconBackground;
	public UISprite inAppNotificationIcon;
	public UILabel inAppNotificationLabel;
	public UITexture inAppNotificationTexture;

	/// <summary>
	/// Set when a chatbot reply is clicked before the profile panel is open. FillChatbotResponse
	/// clears it once it posts the replies.
	/// </summary>
	[HideInInspector] public bool readyToFillResponse = false;

	public DateTime lastSetPasswordNotification = DateTime.MinValue;
	public bool lastNotificationClickedWasChatbot;

	/// <summary>
	/// Downloaded custom icons keyed by notification id. The textures are created in
	/// LoadNotificationIcon and destroyed here when their notification closes or everything is
	/// cleared.
	/// </summary>
	private Dictionary<int, Texture2D> inAppNotificationIcons = new Dictionary<int, Texture2D>();
	private bool _displayingInAppNotifications = false;
	private TweenScale _inAppNotificationTweener;
	/// <summary>
	/// Poll period in seconds. FetchNotificationCoroutine resets secondsBeforeNextPoll to this
	/// after each request.
	/// </summary>
	private int _secondsBetweenPolls = 60;
	/// <summary>
	/// Countdown, decremented once per second by FetchNotificationCoroutine. Setting it to 0 makes
	/// the next loop pass send a request straight away.
	/// </summary>
	public int secondsBeforeNextPoll = 60;

	public bool _fetchingNotifications = false;
	/// <summary>
	/// Handle of the single pending delayed-poll coroutine, kept so a newer request can stop the
	/// older one.
	/// </summary>
	private IEnumerator _nextPollCoroutine;

	private bool _gettingChallenge;
	private Challenge _challenge;

	public int unreadNotificationCount;

    public void RegisterForNotifications() 
	{
    }

    /// <summary>
    /// Publishes the singleton and caches the banner's scale tweener. inAppNotificationObject must
    /// be assigned in the inspector, or GetComponent here throws.
    /// </summary>
    private void Awake()
	{
		Instance = this;
		_inAppNotificationTweener = inAppNotificationObject.GetComponent<TweenScale>();
	}

	/// <summary>
	/// Runs every frame. First, while offline, it removes all toasts except the three challenge
	/// result types. Then it either rotates and, when needed, hides the visible banner, or shows
	/// the hidden banner once there is something to show in an allowed place.
	/// </summary>
	void Update() 
	{
		///remove any notification types we no longer want to see when offline
		if (!SocialManager.Instance.m_bIsConnectedToInternet) {
			// Walks backwards because RemoveNotificationWithId shrinks the list. A forward index
			// would skip the item that slides into the removed slot.
			for (int a = inAppNotifications.Count - 1; a >= 0; a--) {
				if (inAppNotifications[a].type != "challenge_pass" && inAppNotifications[a].type != "challenge_fail" && inAppNotifications[a].type != "challenge_feedback") {
					RemoveNotificationWithId(inAppNotifications[a].id);
					// After each removal the banner advances. When the list has emptied,
					// SetNextInAppNotification returns false and the banner is hidden instead.
					if (!SetNextInAppNotification(true)) HideInAppNotifications();
				}
			}
		}

		if (_displayingInAppNotifications) {
			// With the default notificationScrollTime of 7, a banner shown at Time.time 10 rotates
			// at the first frame past 17. The timestamp is reset even when rotation is skipped, so
			// the next check waits another full period.
			if (Time.time > _lastNotificationScroll + notificationScrollTime) {
				_lastNotificationScroll = Time.time;
				if (inAppNotifications.Count > 1 && !scrollLocked) {
					SetNextInAppNotification(true);
				}
			}
			// The banner is hidden as soon as a blocking panel, popup or mode appears. The else
			// branch re-shows it on a later frame once the place is valid again.
			if (!IsInValidPlaceForNotification()) {
				HideInAppNotifications();
			}
		} else if (inAppNotifications.Count > 0 && IsInValidPlaceForNotification()) {
			ShowInAppNotifications();
		}
	}
	
	/// <summary>
	/// Compares by reference, so it is true only for the very GroupNotification object the message
	/// scroller has selected, and only while the scroller is active in the hierarchy.
	/// </summary>
	public bool MessagesOpenOnGroupNotification(GroupNotification groupNotification)
	{
		return messageScroller.gameObject.activeInHierarchy && messageScroller._selectedGroupNotification != null && messageScroller._selectedGroupNotification == groupNotification;
	}

	/// <summary>
	/// Linear search of notificationGroupMetaInfos. The result is the array index, or -1 with a log
	/// line when no entry has that name.
	/// </summary>
	public int GetGroupIdFromName(string groupName)
	{
		for (int i = 0; i < notificationGroupMetaInfos.Length; i++) {
			if (groupName == notificationGroupMetaInfos[i].name) {
				return i;
			}
		}
		Debug.LogFormat("Couldn't find notification group id with name {0}", groupName);
		return -1;
	}

	public string GetIconNameForGroup(int groupNum)
	{
		if (groupNum == 0) {
			return "";
		}
		else if (groupNum == 1) {
			return "";
		}
		else if (groupNum == 2) {
			return "";
		}
		else if (groupNum == 3) {
			return "";
		}
		else if (groupNum == 4) {
			return "";
		}
		else if (groupNum == 5) {
			return "";
		}
		else if (groupNum == 6) {
			return "";
		}
		else if (groupNum == 7) {
			return "";
		}
		return "";
	}

	/// <summary>
	/// Builds an InAppNotification straight from one server record. Every key read by direct
	/// indexing must be present, or the dictionary throws; only "question" may be absent. Server
	/// booleans arrive as the string "t".
	/// </summary>
	public InAppNotification ParseNotification(Dictionary<string, object> notificationData)
	{
		var inAppNotification = new InAppNotification();
		// int.Parse throws on a null or non-numeric value, so id, tokens and points_value must
		// always hold digits.
		inAppNotification.id = int.Parse((string)notificationData["id"]);
		inAppNotification.type = (string)notificationData["type_of"];
		inAppNotification.target_uid = (string)notificationData["design_uid"];
		inAppNotification.tokens = int.Parse((string)notificationData["tokens"]);
		inAppNotification.name = (string)notificationData["name"];
		// The "chatbot" name is what later routes the toast into the question-and-answer log
		// instead of a popup.
		inAppNotification.chatbotResponse = inAppNotification.name == "chatbot";
		inAppNotification.question = notificationData.ContainsKey("question") ? (string)notificationData["question"] : string.Empty;
		inAppNotification.isLocalized = (string)notificationData["is_localized"] == "t";
		inAppNotification.text = (string)notificationData["text"];
		inAppNotification.message = (string)notificationData["message"];
		// These keys must exist but may hold null. A null value stays null, while creator_id falls
		// back to -1.
		inAppNotification.textArgument = notificationData["text_argument"] != null ? (string)notificationData["text_argument"] : null;
		inAppNotification.msgArgument = notificationData["message_argument"] != null ? (string)notificationData["message_argument"] : null;
		inAppNotification.msgArgument2 = notificationData["message_argument_2"] != null ? (string)notificationData["message_argument_2"] : null;
		inAppNotification.hasPoints = (string)notificationData["points"] == "t";
		inAppNotification.pointsValue = int.Parse((string)notificationData["points_value"]);
		inAppNotification.creatorId = notificationData["creator_id"] != null ? int.Parse((string)notificationData["creator_id"]) : -1;
		inAppNotification.language = (string)notificationData["language"];
		// Timestamps are read as UTC and shown in local time. For example, "12:00" parsed on a
		// device at UTC+2 becomes 14:00. If parsing fails, the current local time is used so
		// sorting and relative-time text still work.
		if (DateTime.TryParse((string)notificationData["created_at"], out inAppNotification.createdAt)) {
			inAppNotification.createdAt = DateTime.SpecifyKind(inAppNotification.createdAt, DateTimeKind.Utc).ToLocalTime();
		} else {
			inAppNotification.createdAt = DateTime.Now;
		}
		return inAppNotification;
	}

	/// <summary>
	/// Parses one message-group summary in the same way as ParseNotification. id, group_num and
	/// count must be numeric; value may be absent; points, tokens and read may be null, in which
	/// case they fall back to 0, 0 and false.
	/// </summary>
	public GroupNotification ParseGroupNotification(Dictionary<string, object> groupNotificationData)
	{
		var groupNotification = new GroupNotification();
		groupNotification.id = int.Parse((string)groupNotificationData["id"]);
		groupNotification.groupType = (string)groupNotificationData["type_of"];
		groupNotification.groupNum = int.Parse((string)groupNotificationData["group_num"]);
		groupNotification.targetId = (string)groupNotificationData["target_id"];
		// A null target id is turned into an empty string so later code can compare or concatenate
		// it without null checks.
		if (groupNotification.targetId == null) groupNotification.targetId = "";

		groupNotification.param1 = (string)groupNotificationData["param1"];
		groupNotification.param2 = (string)groupNotificationData["param2"];
		groupNotification.count = int.Parse((string)groupNotificationData["count"]);
		groupNotification.value = groupNotificationData.ContainsKey("value") ? int.Parse((string)groupNotificationData["value"]) : 0;
		groupNotification.points = groupNotificationData["points"] != null ? int.Parse((string)groupNotificationData["points"]) : 0;
		groupNotification.tokens = groupNotificationData["tokens"] != null ? int.Parse((string)groupNotificationData["tokens"]) : 0;
		groupNotification.read = groupNotificationData["read"] != null ? ((string)groupNotificationData["read"]) == "t" : false;
		if (DateTime.TryParse((string)groupNotificationData["updated_at"], out groupNotification.updatedAt)) {
			groupNotification.updatedAt = DateTime.SpecifyKind(groupNotification.updatedAt, DateTimeKind.Utc).ToLocalTime();
		} else {
			groupNotification.updatedAt = DateTime.Now;
		}
		
		return groupNotification;
	}

	/// <summary>
	/// Builds the display data for one message inside the selected group. The template is chosen by
	/// groupType, and &lt;arg&gt;, &lt;arg2&gt; and &lt;arg3&gt; are filled with names, titles and
	/// a relative time. indexZero marks the first entry, which alone gets a summary footer,
	/// underline or Go button. Some cases read messageScroller._selectedGroupNotification, so a
	/// group must already be selected. An unrecognised groupType returns an entry with only
	/// createdAt set.
	/// </summary>
	public SelectedNotificationInfo ParseSelectedNotificationInfo(string groupType, Dictionary<string, object> info, bool indexZero)
	{
		var selectedNotificationInfo = new SelectedNotificationInfo();
		
		if (DateTime.TryParse((string)info["created_at"], out selectedNotificationInfo.createdAt)) {
			selectedNotificationInfo.createdAt = DateTime.SpecifyKind(selectedNotificationInfo.createdAt, DateTimeKind.Utc).ToLocalTime();
		} else {
			selectedNotificationInfo.createdAt = DateTime.Now;
		}

		var localizationManager = LanguageManager.Instance;
		switch (groupType) {
			case "design_like": {
				selectedNotificationInfo.id = int.Parse((string)info["id"]);
				string username = (string)info["username"];
				string pictureUrl = (string)info["picture_url"];
				string title = (string)info["display_name"];
				// An untitled design falls back to a localized default title. Titles containing
				// Arabic characters are reshaped by ArabicFixer before they go into the label.
				if (string.IsNullOrEmpty(title)) title = localizationManager.GetTextValue("DetailsPanel31");
				else if (ArabicFixer.HasArabicCharacters(title)) title = ArabicFixer.Fix(title, true);

				selectedNotificationInfo.showAuthorPic = true;
				selectedNotificationInfo.userId = int.Parse((string)info["user_id"]);
				selectedNotificationInfo.pictureUrl = pictureUrl;
				selectedNotificationInfo.text = localizationManager.GetTextValue("MessageSelectedLike").Replace("<arg>", username).Replace("<arg2>", title).Replace("<arg3>", DesignManager.Instance.GetRelativeTimespan(selectedNotificationInfo.createdAt, false));
				if (indexZero) {
					int count = messageScroller._selectedGroupNotification.count;
					// Picks the plural or singular word from the group's total. With count 1 the
					// singular string is used; with count 5 the footer reads "5" followed by the
					// plural word.
					string likeStr = count > 1 ? localizationManager.GetTextValue("SettingsLikes").ToLower() : localizationManager.GetTextValue("DetailsPanel11").ToLower();
					selectedNotificationInfo.text += "\n\n" + localizationManager.GetTextValue("MessageSelectedLikeFooter").Replace("<arg>", count.ToString()).Replace("<arg2>", likeStr);

					selectedNotificationInfo.underline = true;
				}
				break;
			}
			case "design_comment":
			case "user_mention":
			case "comment_reply": {
				selectedNotificationInfo.id = int.Parse((string)info["id"]);
				string username = (string)info["username"];
				string pictureUrl = (string)info["picture_url"];
				string commentText = (string)info["text"];
				// Long comments are cut to their first 400 characters before Arabic reshaping, so
				// the text block stays bounded.
				if (commentText.Length > 400) commentText = commentText.Substring(0, 400);
				if (ArabicFixer.HasArabicCharacters(commentText)) commentText = ArabicFixer.Fix(commentText, true);
				string designTitle = messageScroller._selectedGroupNotification.param2;
				if (string.IsNullOrEmpty(designTitle)) designTitle = localizationManager.GetTextValue("DetailsPanel31");
				else if (ArabicFixer.HasArabicCharacters(designTitle)) designTitle = ArabicFixer.Fix(designTitle, true);

				selectedNotificationInfo.showAuthorPic = true;
				selectedNotificationInfo.userId = int.Parse((string)info["user_id"]);
				selectedNotificationInfo.pictureUrl = pictureUrl;
				// parent_id 0 marks a top-level comment and selects the "root" template, which
				// names the design. Replies use a template without the design title.
				selectedNotificationInfo.rootComent = int.Parse((string)info["parent_id"]) == 0;
				if (selectedNotificationInfo.rootComent) selectedNotificationInfo.text = localizationManager.GetTextValue("MessageSelectedCommentRoot").Replace("<arg>", username).Replace("<arg2>", designTitle).Replace("<arg3>", DesignManager.Instance.GetRelativeTimespan(selectedNotificationInfo.createdAt, false));
				else selectedNotificationInfo.text = localizationManager.GetTextValue("MessageSelectedCommentReply").Replace("<arg>", username).Replace("<arg2>", DesignManager.Instance.GetRelativeTimespan(selectedNotificationInfo.createdAt, false));
				selectedNotificationInfo.text += "\n\n" + commentText;
				selectedNotificationInfo.myValue = info["rate"] != null ? int.Parse((string)info["rate"]) : 0;
				break;
			}
			case "user_message": {
				selectedNotificationInfo.id = int.Parse((string)info["id"]);
				string pictureUrl = (string)info["picture_url"];
				string commentText = (string)info["text"];
			
				selectedNotificationInfo.showAuthorPic = true;
				selectedNotificationInfo.userId = int.Parse((string)info["user_id"]);
				selectedNotificationInfo.pictureUrl = pictureUrl;
				// Direct messages use the raw text, followed by the relative time wrapped in a
				// colour tag, instead of a localized template.
				selectedNotificationInfo.text = commentText + " [c][AEDEDF]" + DesignManager.Instance.GetRelativeTimespan(selectedNotificationInfo.createdAt, false) + "[-][/c]";
				break;
			}
			case "sold_design":
			case "sold_shape": {
				selectedNotificationInfo.id = int.Parse((string)info["id"]);
				string username = (string)info["username"];
				selectedNotificationInfo.showAuthorPic = true;
				selectedNotificationInfo.pictureUrl = (string)info["picture_url"];
				string title = (string)info["display_name"];
				if (string.IsNullOrEmpty(title)) title = localizationManager.GetTextValue("DetailsPanel31");
				else if (ArabicFixer.HasArabicCharacters(title)) title = ArabicFixer.Fix(title, true);
				selectedNotificationInfo.text = localizationManager.GetTextValue("MessageSelectedSale").Replace("<arg>", username).Replace("<arg2>", title).Replace("<arg3>", DesignManager.Instance.GetRelativeTimespan(selectedNotificationInfo.createdAt, false));
				selectedNotificationInfo.userId = int.Parse((string)info["user_id"]);
				if (indexZero) {
					int count = messageScroller._selectedGroupNotification.value;
					string tokenStr = count > 1 ? localizationManager.GetTextValue("UserSettingsTokens") : localizationManager.GetTextValue("UserSettingsToken");
					// groupType.Substring(5) drops the leading "sold_", so "sold_design" yields
					// "design" and "sold_shape" yields "shape" for <arg>. The token total comes
					// from the group's value field, not from count.
					selectedNotificationInfo.text += "\n\n" + localizationManager.GetTextValue("MessageSelectedSaleRoot").Replace("<arg>", groupType.Substring(5)).Replace("<arg2>", count.ToString()).Replace("<arg3>", tokenStr);

					selectedNotificationInfo.underline = true;
				}
				break;
			}
			case "new_followed_design": {
				selectedNotificationInfo.id = int.Parse((string)info["id"]);
				string username = (string)info["username"];
				string title = (string)info["display_name"];
				selectedNotificationInfo.targetUid = (string)info["design_uid"];
				if (string.IsNullOrEmpty(title)) title = localizationManager.GetTextValue("DetailsPanel31");
				selectedNotificationInfo.text = localizationManager.GetTextValue("MessageSelectedFollowedDesign").Replace("<arg>", username).Replace("<arg2>", title).Replace("<arg3>", DesignManager.Instance.GetRelativeTimespan(selectedNotificationInfo.createdAt, false));
				break;
			}
			case "new_follower": {
				selectedNotificationInfo.id = int.Parse((string)info["id"]);
				string username = (string)info["username"];
				selectedNotificationInfo.showAuthorPic = true;
				selectedNotificationInfo.pictureUrl = (string)info["picture_url"];
				selectedNotificationInfo.text = localizationManager.GetTextValue("MessageSelectedNewFollower").Replace("<arg>", username).Replace("<arg2>", DesignManager.Instance.GetRelativeTimespan(selectedNotificationInfo.createdAt, false));
				selectedNotificationInfo.showFollow = true;
				selectedNotificationInfo.userId = int.Parse((string)info["user_id"]);
				// myValue is 1 when the server sent any is_following value and 0 when it sent
				// null; it goes alongside showFollow.
				selectedNotificationInfo.myValue = info["is_following"] == null ? 0 : 1;
				break;
			}
			case "game_share":
			case "challenge_share": {
				selectedNotificationInfo.id = int.Parse((string)info["id"]);
				string username = (string)info["username"];
				selectedNotificationInfo.showAuthorPic = true;
				selectedNotificationInfo.pictureUrl = (string)info["picture_url"];
				selectedNotificationInfo.userId = int.Parse((string)info["user_id"]);
				string title = (string)info["challenge_name"];
				selectedNotificationInfo.text = localizationManager.GetTextValue("MessageSelectedShare").Replace("<arg>", username).Replace("<arg2>", title).Replace("<arg3>", DesignManager.Instance.GetRelativeTimespan(selectedNotificationInfo.createdAt, false));
				// Only the first share entry shows the Go button.
				selectedNotificationInfo.showGoButton = indexZero;
				break;
			}
			case "teacher_given_tokens": {
				selectedNotificationInfo.id = int.Parse((string)info["id"]);
				// When the server sends no teacher name, a fixed English fallback is used instead
				// of a localized string.
				string teacherName = info["teacher_name"] != null ? (string)info["teacher_name"] : "Your Teacher";
				int tokens = int.Parse((string)info["tokens"]);
				selectedNotificationInfo.text = localizationManager.GetTextValue("MessageSelectedTeacherGivenTokens").Replace("<arg>", teacherName).Replace("<arg2>", tokens.ToString()).Replace("<arg3>", DesignManager.Instance.GetRelativeTimespan(selectedNotificationInfo.createdAt, false));
				break;
			}
			case "challenge_outcome": {
				selectedNotificationInfo.id = int.Parse((string)info["id"]);
				string challengeName = (string)info["title"];
				string comment = (string)info["comment"];

				// myValue is 1 only when challenge_type parses to 3, and 0 otherwise.
				selectedNotificationInfo.myValue = int.Parse((string)info["challenge_type"]) == 3 ? 1 : 0;
				selectedNotificationInfo.text = localizationManager.GetTextValue("MessageSelectedChallengeOutcome").Replace("<arg>", challengeName).Replace("<arg2>", DesignManager.Instance.GetRelativeTimespan(selectedNotificationInfo.createdAt, false));
				selectedNotificationInfo.text += "\n\n\"" + comment + "\"";
				break;
			}
			case "challenge_feedback": {
				selectedNotificationInfo.id = int.Parse((string)info["id"]);
				string studentName = (string)info["message_argument"];
				string feedback = (string)info["message_argument_2"];
				selectedNotificationInfo.text = localizationManager.GetTextValue("MessageSelectedChallengeFeedback").Replace("<arg>", studentName).Replace("<arg2>", DesignManager.Instance.GetRelativeTimespan(selectedNotificationInfo.createdAt, false));
				selectedNotificationInfo.text += "\n\n\"" + feedback + "\"";
				break;
			}
			case "news_item": {
				selectedNotificationInfo.id = int.Parse((string)info["id"]);
				string message = (string)info["message"];
				selectedNotificationInfo.text = message;
				selectedNotificationInfo.pictureUrl = (string)info["image_url"];
				selectedNotificationInfo.showImage = true;
				break;
			}
			case "beat_maze_time": {
				selectedNotificationInfo.id = int.Parse((string)info["id"]);
				string username = (string)info["username"];
				selectedNotificationInfo.showAuthorPic = true;
				selectedNotificationInfo.pictureUrl = (string)info["picture_url"];
				selectedNotificationInfo.userId = int.Parse((string)info["user_id"]);
				string title = (string)info["challenge_name"];
				selectedNotificationInfo.text = localizationManager.GetTextValue("MessageSelectedBeatTime").Replace("<arg>", username).Replace("<arg2>", title).Replace("<arg3>", DesignManager.Instance.GetRelativeTimespan(selectedNotificationInfo.createdAt, false));
				break;
			}
			case "design_hot":
			case "design_hot_school": {
				selectedNotificationInfo.id = int.Parse((string)info["id"]);
				string designName = (string)info["display_name"];
				if (string.IsNullOrEmpty(designName)) designName = localizationManager.GetTextValue("DetailsPanel31");
				selectedNotificationInfo.text = localizationManager.GetTextValue("MessageSelectedDesignHot").Replace("<arg>", designName).Replace("<arg2>", DesignManager.Instance.GetRelativeTimespan(selectedNotificationInfo.createdAt, false));
				break;
			}
			case "stl_ready": {
				selectedNotificationInfo.id = int.Parse((string)info["id"]);
				selectedNotificationInfo.pictureUrl = (string)info["thumbnail_url"];
				// The STL entry takes its name argument from the selected group's param1 rather
				// than from the message itself.
				selectedNotificationInfo.text = localizationManager.GetTextValue("MessageSelectedSTL").Replace("<arg>", messageScroller._selectedGroupNotification.param1).Replace("<arg2>", DesignManager.Instance.GetRelativeTimespan(selectedNotificationInfo.createdAt, false));
				selectedNotificationInfo.showImage = true;
				break;
			}
		}
		return selectedNotificationInfo;
	}

	/// <summary>
	/// Schedules a single delayed poll. Any earlier pending delay is stopped first, so repeated
	/// calls push the poll back instead of stacking several polls.
	/// </summary>
	public void NextNotificationPollInSeconds(float seconds)
	{
		if (_nextPollCoroutine != null) StopCoroutine(_nextPollCoroutine);
		_nextPollCoroutine = _NextNotificationPollInSeconds(seconds);
		StartCoroutine(_nextPollCoroutine);
	}

	/// <summary>
	/// After the delay, and only while logged in, it clears the polling flag, waits one frame, and
	/// then restarts polling with an immediate fetch.
	/// </summary>
	private IEnumerator _NextNotificationPollInSeconds(float seconds)
	{
		yield return new WaitForSeconds(seconds);

		if (HandleSocialEvents.Instance.isLoggedIn) { 
			// we fool the coroutine to stop for a frame here so polling still switches properly
			_fetchingNotifications = false;
			yield return null;
			SwitchPollingStatus(true, true);
		}
	}

	/// <summary>
	/// Turns the polling loop on or off. The loop is started and stopped by its string name,
	/// because Unity's StopCoroutine(string) only stops coroutines that were started by that same
	/// name. fetchNow zeroes the countdown so the restarted loop sends a request on its first pass.
	/// </summary>
	public void SwitchPollingStatus(bool pollState, bool fetchNow = false)
	{
		_fetchingNotifications = pollState;
		StopCoroutine("FetchNotificationCoroutine");
		if (_fetchingNotifications) {
			if (fetchNow) secondsBeforeNextPoll = 0;
			StartCoroutine("FetchNotificationCoroutine");
		}
	}

	/// <summary>
	/// One pass per second. While a login is in progress the loop waits frame by frame without
	/// counting down. Trace: the poll happens when the value is 0, it is reset to 60 and
	/// decremented to 59, and the values then reach 0 again 60 passes later, giving about 60
	/// seconds between requests. Offline passes still reset the countdown, so the next try also
	/// waits a full period.
	/// </summary>
	public IEnumerator FetchNotificationCoroutine()
	{
		while (_fetchingNotifications) {
			while (LoginManager.Instance.inLoginProcess) {
				yield return null;
			}

			if (secondsBeforeNextPoll <= 0) {
				if (SocialManager.Instance.m_bIsConnectedToInternet) SocialManager.Instance.CheckGroupNotifications(gameObject);
				secondsBeforeNextPoll = _secondsBetweenPolls;
			}
			secondsBeforeNextPoll--;

			yield return new WaitForSeconds(1);
		}
	}

	/// <summary>
	/// Handles server replies for the two notification requests. Each reply is routed by its
	/// request_type field. Other request types are ignored.
	/// </summary>
	private void HandleReplies(Dictionary<string, object> aData)
	{
		string requestType = (string)aData["request_type"];

		if (requestType == "GetUserNotifications") {
			if (aData.ContainsKey("Notifications")) {
				bool tryOpenInAppNotification = false;

				var chatbotNotifications = new List<InAppNotification>();

				// The notification list arrives as an array of dictionaries. This branch reads the
				// target from "design_id", while the CheckGroupNotifications branch below reads
				// "design_uid".
				foreach (Dictionary<string, object> element in (Dictionary<string, object>[]) aData["Notifications"]) {
					int id = int.Parse((string)element["id"]);

					if (!notificationIdsClosed.Contains(id)) {
						string typeString = (string)element["type_of"];
						if (VersionContainsNotificationType(typeString)) {
							string name = element.ContainsKey("name") ? (string)element["name"] : string.Empty;
							string question = element.ContainsKey("question") ? (string)element["question"] : string.Empty;
							InAppNotification created = AddInAppNotification(
								id,
								typeString,
								(string)element["image_url"],
								(string)element["text"], 
								(string)element["text_argument"],
								element.ContainsKey("design_id") && !string.IsNullOrEmpty((string)element["design_id"]) ? (string)element["design_id"] : "",
								(string)element["message"],
								(string)element["message_argument"],
								(string)element["message_argument_2"],
								int.Parse((string)element["tokens"]),
								(string)element["is_localized"] == "t",
								"",
								name,
								question,
								false
							);
							// Chatbot replies go straight into the conversation log only while the
							// question panel is open. Otherwise they become ordinary toasts. A
							// null result means the entry was consumed as a side effect, was a
							// duplicate, or was queued for the editor.
							if (created != null && created.chatbotResponse && UserSettings.Instance.questionSettings.activeInHierarchy) {
								chatbotNotifications.Add(created);
							} 
							else if (created != null) {
								tryOpenInAppNotification = true;
							}
						}
						else {
							Debug.Log("Ignored notification of type " + typeString);
						}
					}		
				}

				if (chatbotNotifications.Count > 0) {
					StartCoroutine(AddChatbotResponses(chatbotNotifications));
				}

				if (!_displayingInAppNotifications && tryOpenInAppNotification) {
					ShowInAppNotifications();
				}
			}

			// While the question panel is open, the next poll is pulled in to 10 seconds, so
			// chatbot answers arrive sooner than the normal 60-second cycle.
			if (UserSettings.Instance.questionSettings.activeInHierarchy) {
				NextNotificationPollInSeconds(10);
			}
		} 
		else if (requestType == "CheckGroupNotifications") {
			if (aData.ContainsKey("count") && aData["count"] != null) {
				// The unread count drives the badge. It is only updated when the reply carries a
				// non-null count, so a reply without one leaves the old badge state.
				unreadNotificationCount = int.Parse((string)aData["count"]);
				UserSettings.Instance.unreadNotificationsBadge.SetActive(unreadNotificationCount > 0);
			}

			if (aData.ContainsKey("Notifications")) {
				bool tryOpenInAppNotification = false;
				
				// AddInAppNotification adds the target id of challenge_share entries to
				// waitingMissions. Comparing the count before and after the loop tells whether
				// SocialManager needs to refresh its mission list.
				int waitingMissionCount = SocialManager.Instance.waitingMissions.Count;
				
				var chatbotNotifications = new List<InAppNotification>();
				
				foreach (var element in (Dictionary<string, object>[]) aData["Notifications"]) {
					int id = int.Parse((string)element["id"]);

					if (!notificationIdsClosed.Contains(id)) {
						string typeString = (string)element["type_of"];

						if (VersionContainsNotificationType(typeString)) {
							string name = element.ContainsKey("name") ? (string)element["name"] : string.Empty;
							string question = element.ContainsKey("question") ? (string)element["question"] : string.Empty;
							InAppNotification created = AddInAppNotification(
								id,
								typeString,
								(string)element["image_url"],
								(string)element["text"],
								(string)element["text_argument"],
								element.ContainsKey("design_uid") && !string.IsNullOrEmpty((string)element["design_uid"]) ? (string)element["design_uid"] : "",
								(string)element["message"],
								(string)element["message_argument"],
								(string)element["message_argument_2"],
								int.Parse((string)element["tokens"]),
								(string)element["is_localized"] == "t",
								"",
								name,
								question,
								false
							);
							if (created != null && created.chatbotResponse && UserSettings.Instance.questionSettings.activeInHierarchy) {
								chatbotNotifications.Add(created);
							} 
							else if (created != null) {
								tryOpenInAppNotification = true;
							}
						}
					}		
				}
				
				if (SocialManager.Instance.waitingMissions.Count != waitingMissionCount) {
					SocialManager.Instance.UpdateWaitingMissions(); 
				}
				
				if (chatbotNotifications.Count > 0) {
					StartCoroutine(AddChatbotResponses(chatbotNotifications));
				}

				if (!_displayingInAppNotifications && tryOpenInAppNotification) {
					ShowInAppNotifications();
				}
			}
			// Karma and effort stats are applied only on a non-zero result and only when all three
			// keys are present. A partial set is ignored.
			if ((int) aData["result"] != 0) {
				//stats are passed back with the notification checks, updating user stat view here
				if (aData.ContainsKey("designKarma") && aData.ContainsKey("commentKarma") && aData.ContainsKey("effort")) {
					UserSettings.Instance.SetStats((int) aData["designKarma"], (int) aData["commentKarma"], (int) aData["effort"]);
				}
			}
		}
	}

	/// <summary>
	/// Moves a batch of chatbot toasts into the conversation log. Every toast is closed first,
	/// which also marks its id as closed so polling does not bring it back. Then the talk animation
	/// plays and each reply is shown half a second apart.
	/// </summary>
	private IEnumerator AddChatbotResponses(List<InAppNotification> chatbotNotifications)
	{
		// Each reply keeps its own entry, even when two replies share the same message.
		var chatbotResponses = new List<KeyValuePair<string, string>>();//message, question
		
		foreach (var notification in chatbotNotifications) {
			chatbotResponses.Add(new KeyValuePair<string, string>(notification.message, notification.question));
			// fromButton is false here, so CloseNotification does not also add the same question
			// to the log; this loop adds it below.
			CloseNotification(notification.id, false, false);
		}
		
		UserSettings.Instance.chatbotAnim.Play("talk");

		foreach (var chatbotResponse in chatbotResponses) {
			UserSettings.Instance.ShowChatbotResponse(chatbotResponse.Key, chatbotResponse.Value);
			yield return new WaitForSeconds(0.5f);
		}
	}

	/// <summary>
	/// True when the type name appears in the inspector notificationTypes table. Unknown types from
	/// the server are dropped by HandleReplies.
	/// </summary>
	private bool VersionContainsNotificationType(string typeName)
	{
		foreach (NotificationType notificationType in notificationTypes) {
			if (notificationType.typeName == typeName) return true;
		}

		return false;
	}

	public bool InAppNotificationExists(int id) {
		foreach (InAppNotification notification in inAppNotifications) {
			if (notification.id == id) return true;
		}

		return false;
	}

    private void OnDestroy()
    {
    }

    /// <summary>
    /// Turns one incoming notification into either a side effect or a toast. It returns null when
    /// the entry is a duplicate id, a state change (app version, zone lock, training timer,
    /// membership, STL file), a type that is never shown as a toast, or a toast held in the queue
    /// while the editor is open. Otherwise it builds the display text and message, records any
    /// link, starts the icon download and challenge bookkeeping, appends the toast to
    /// inAppNotifications and returns it.
    /// </summary>
    public InAppNotification AddInAppNotification(
		int id,
		string type, 
		string icon_url, 
		string text,
		string text_argument = "", 
		string target_design_uid = "",
		string message = "",
		string message_argument = "",
		string message_argument_2 = "",
		int tokens = 0,
		bool isLocalized = false,
		string location = "",
		string nName = "",
		string question = "",
		bool localAssessment = false
	) {
		// redundancy testing, should not be highlighted
		if (InAppNotificationExists(id)) {
			return null;
		}
		
		//app update check
		if (nName == "NewAppVersion") {
			// The popup calls back OutOfDateResponse on this object. The id is recorded as closed
			// and closed on the server, so the prompt is not repeated on the next poll.
			PopupManager.Instance.ShowOutOfDatePopup(gameObject, "OutOfDateResponse");
			notificationIdsClosed.Add(id);
			SocialManager.Instance.CloseInAppNotification(id, false);
			return null;
		}

		if (type == "news_item") {//we don't actually need to add news item notifcations to in app, they appear from the notification drop down only
			return null;
		}

		if (type == "game_zone_locked") {
			// The text "no" sets the available flag to true. The building is only toggled when the
			// stored flag actually changes, so repeated notifications do not re-toggle it.
			bool available = text == "no";
			if (SocialManager.Instance.gameZoneAvailableForUser != available) {
				SocialManager.Instance.gameZoneAvailableForUser = available;
				ChallengeManager.Instance.SetBuildingEnabled(DoorType.game, SocialManager.Instance.gameZoneAvailableForUser);
			}
			return null;
		}

		if (type == "pro_training_timer_off") {
			bool available = text == "no";
			if (SocialManager.Instance.proTrainingTimerOnForUser != available) {
				SocialManager.Instance.proTrainingTimerOnForUser = available;
			}
			return null;
		}

		if (type == "gcode_on_server") {
			return null;
		}

		if (type == "membership_update") {
			int memberLevel = 0;
			// The member level is updated only when text_argument parses as an integer. The
			// members-only popup appears only when the resulting level is above 0.
			if (int.TryParse(text_argument, out memberLevel)) {
				SocialManager.Instance.localUserInfo.memberLevel = memberLevel;
			}
			UserSettings.Instance.SetMemberStatus(text);
			if (SocialManager.Instance.localUserInfo.memberLevel > 0) PopupManager.Instance.ShowMembersOnlyPopup("membership_update", message_argument);
			SocialManager.Instance.CloseInAppNotification(id, false);
			notificationIdsClosed.Add(id);
			return null;
		}

		// set up our local notification object
		InAppNotification notification = new InAppNotification();

		notification.id = id;
		notification.type = type;
		notification.target_uid = target_design_uid;
		notification.tokens = tokens;
		notification.location = location;

		notification.name = nName;
		notification.chatbotResponse = nName == "chatbot";
		notification.question = question;

		// Any type containing this substring returns here, after the earlier fields have been set
		// but before the toast is added.
		if (notification.type.Contains("prompt_to_review")) {
			return null;
		}
		
		//mesh uploaded notification, something about the server fucks around if we add delay between toasts, so lets remove redundant ones
		if (type == "mesh_ready" || type == "auto_update") {
			// A new mesh_ready replaces any waiting mesh_uploaded toasts, and a new auto_update
			// replaces older auto_update toasts, so only the latest of each kind stays in the
			// list.
			string typeOldName = type;
			if (type == "mesh_ready") typeOldName = "mesh_uploaded";
			bool needToResetInAppNotificationScale = false;
			for (int i = inAppNotifications.Count - 1; i >= 0; i--) {
				if (inAppNotifications[i] != null && inAppNotifications[i].type == typeOldName) {
					inAppNotifications.RemoveAt(i);
					needToResetInAppNotificationScale = true;
				}
			}
			if (needToResetInAppNotificationScale) {
				// Hiding resets the banner scale to y = 0. The next ShowInAppNotifications then
				// replays the open tween and updates the display for whichever toast comes up.
				HideInAppNotifications();//this will make sure the inappnotifiactions panels size gets reset later
			}
		}

		if (type == "stl_on_server") { //this means the per-request stl printable file has been generated for the given design
			// A text_argument containing "zip" tells GetFile to treat the download as an archive.
			// The notification is closed on the server, but its id is not added to
			// notificationIdsClosed.
			bool isZip = text_argument.Contains("zip");
			Debug.Log("received notification that requested stl " + target_design_uid + " is ready... downloading");
			SocialManager.Instance.GetFile(target_design_uid, text, "", false, false, true, false, isZip);
			SocialManager.Instance.CloseInAppNotification(id, false);
			return null;
		}

		// set up the notification message
		string resultText = isLocalized ? LanguageManager.Instance.GetTextValue(text) : text;
		
		// replace any arguments
		if (text_argument != null && text_argument != "") {
			// For challenge result types the argument is parsed as the challenge id and is not
			// substituted into the text. int.Parse throws if it is not numeric.
			if (type == "prompt_to_review") {
				notification.ab_key = int.Parse(text_argument);
			} else if (type == "challenge_pass" || type == "challenge_fail" || type == "challenge_feedback") {
				notification.targetId = int.Parse(text_argument);//users have requested challenge pass by uid in the text field
			} else {
				resultText = resultText.Replace("<arg>", text_argument);
			}
		}

		// set up the notification message
		string resultMessage = isLocalized ? LanguageManager.Instance.GetTextValue(message) : message;

		// process undefined notifications so we get the message if we can
		if (message_argument != null && message_argument != "") {
			// Comment and mention types put the comment id in message_argument. Share types take
			// their target id from message itself and put the sharer's name into <arg2> of the
			// text.
			if (type == "comment" || type == "user_mention") {
				notification.targetId = int.Parse(message_argument);// intercept messagarugments, since the comment notifications require an id
			} 
			else if (type == "challenge_share" || type == "game_share") {
				notification.targetId = int.Parse(message);//user has requested share&go challenge and game shares notifications to target id rather than uid
				resultText = resultText.Replace("<arg2>", message_argument);
			}
			else {
				// When the message has no <arg> placeholder, the argument becomes the popup title
				// instead. If message_argument_2 also finds no <arg2>, it replaces that title, so
				// the second argument wins.
				if (resultMessage.Contains("<arg>")) resultMessage = resultMessage.Replace("<arg>", message_argument);
				else notification.messageTitle = message_argument; // set a title to display in a popup if we need to
				
				if (message_argument_2 != null && message_argument_2 != "") {
					if (resultMessage.Contains("<arg2>")) resultMessage = resultMessage.Replace("<arg2>", message_argument_2);
					else notification.messageTitle = message_argument_2; // set a title to display in a popup if we need to
				}
			}
		}

		// Pulls the first link out of the message into notification.url and recolours it with
		// markup for display.
		if (resultMessage != null && resultMessage.Contains("http"))
		{
			string resultMessageLower = resultMessage.ToLower();
			
			int startFormatLinkIndex = resultMessageLower.IndexOf("<a href=\"");
			if (startFormatLinkIndex != -1)
			{
				// The 9 added to the match position skips the nine characters of the opening link
				// tag up to and including its quote. Indices found in the lower-cased copy are
				// used on the original text, which has the same length.
				int startIndex = startFormatLinkIndex + 9;
				int endIndex = resultMessageLower.IndexOf("\"", startIndex);
				notification.url = resultMessage.Substring(startIndex, endIndex - startIndex);

				int displayHyperlinkIndex = resultMessageLower.IndexOf(">", startIndex);
				int endHyperlinkIndex = resultMessageLower.IndexOf("</a>", startIndex);
				
				// The visible link text sits between the first ">" and "</a>" after the opening
				// quote. The tag is replaced by that text in a colour tag, and the 4 skips the
				// closing "</a>".
				if (displayHyperlinkIndex != -1 && endHyperlinkIndex != -1) {
					displayHyperlinkIndex++;
					var hyperlinkText = resultMessage.Substring(displayHyperlinkIndex, endHyperlinkIndex - displayHyperlinkIndex);
					resultMessage = resultMessage.Substring(0, startFormatLinkIndex) + "[c][00ADA8]" + hyperlinkText + "[-][/c]" + resultMessage.Substring(endHyperlinkIndex + 4); // strip the <a> tag
				}
			}
			else
			{
				// plain url without a link tag, highlight it in place
				int startLinkIndex = resultMessage.IndexOf("http");
				int endLinkIndex = resultMessage.IndexOf(' ', startLinkIndex);

				// A link at the very end of the message has no following space, so it runs to the
				// end of the string.
				if (endLinkIndex == -1) {
					endLinkIndex = resultMessage.Length;
				}

				notification.url = resultMessage.Substring(startLinkIndex, endLinkIndex - startLinkIndex);

				// the order here is important so indices don't shift between inserts
				resultMessage = resultMessage.Insert(endLinkIndex, "[-][/c]");
				resultMessage = resultMessage.Insert(startLinkIndex, "[c][0066ff]");
			}
		}

		notification.text = resultText;
		notification.message = resultMessage;
			
		if (type == "comment") {
			//this is an auto-icon notification from a comment, need to display a custom icon
			if (icon_url == null || icon_url == "") icon_url = "atlas://mm_1";
			if (icon_url.StartsWith("atlas://")) {//if it's an atlased in-app image, we remove the atlas identifer and select the corrsponding default image
				notification.pictureName = icon_url.Substring(8);
			} else {//if the id doesn't match an atlas entry we have a custom icon to load
				notification.pictureName = icon_url;
			}
		} else if (icon_url != null && icon_url.Contains("http")) {// this is a regular notification with a custom icon
			// The toast is marked as having a custom icon at once. The texture arrives later
			// through LoadNotificationIcon, keyed by this id.
			notification.custom_icon = true;
			StartCoroutine(LoadNotificationIcon(icon_url, id));
		}

		//take care of anything to do with challenges (checking if challenge completed first, then assessment challege stuff)
		if (!localAssessment) {
			// Local assessments skip this step. Server pass and fail results update the cached
			// challenge asynchronously in PassOrFailChallenge.
			if (type == "challenge_pass" || type == "challenge_fail") {//set the local challenges to reflect the web response
				StartCoroutine(PassOrFailChallenge(notification.targetId, notification.target_uid, type == "challenge_pass" ? "pass" : (type == "challenge_fail" ? "fail" : ""), notification.message));
			}
		}
		
		//if this notification is a race challenge, add it's id to the cache of missions that we're allowable to face
		if (type == "challenge_share" && !SocialManager.Instance.waitingMissions.Contains(notification.targetId)) {
			SocialManager.Instance.waitingMissions.Add(notification.targetId);
		}

		// queue the notification to the local list
		// queue if we're in the editor and it's not a mesh notification (which is just images stored in a cache so it should be fine to allow them here)
		if (ShapeManager.Instance.isEditorEnabled && type != "mesh_ready" && type != "mesh_uploaded") {
			queuedNotifications.Add(notification);
			return null;
		}
		
		inAppNotifications.Add(notification);

		return notification;
	}

	/// <summary>
	/// Call this after the editor closes. It appends the held toasts in their arrival order and
	/// shows the banner if it is hidden.
	/// </summary>
	public void AddQueuedNotifications()
	{
		if (queuedNotifications.Count > 0) {
			inAppNotifications.AddRange(queuedNotifications);
			queuedNotifications.Clear();
			if (!_displayingInAppNotifications) ShowInAppNotifications();
		}
	}

	/// <summary>
	/// Popup callback for the out-of-date prompt. Only a "yes" answer opens the store page.
	/// </summary>
	public void OutOfDateResponse(bool wantsNewVersion)
	{
		if (wantsNewVersion)
		{
			SocialManager.Instance.OpenCyneRaOnDeviceStore();
		}
	}

	/// <summary>
	/// Brings a chosen toast to the front. The current pointer is set one place before the toast,
	/// so that the SetNextInAppNotification call inside ShowInAppNotifications steps onto it. With
	/// three toasts and a target at index 0, the pointer goes to index 2 and the step wraps to 0.
	/// The banner only switches if it is hidden, because ShowInAppNotifications returns early while
	/// it is active.
	/// </summary>
	public void ShowSpecificNotification(InAppNotification notification)
	{
		if (inAppNotifications.Count > 1)
		{
			int nextIndex = 0;
			int currentTestingId = inAppNotifications.IndexOf(notification);
			if (currentTestingId > 0)
			{
				nextIndex = currentTestingId-1;
			}
			else
			{
				nextIndex = inAppNotifications.Count - 1;
			}
			currentlyDisplayedInAppNotification = inAppNotifications[nextIndex];
		}
		ShowInAppNotifications();
	}

	/// <summary>
	/// Advances the current pointer to the next toast, wrapping to 0. A null current toast, or one
	/// no longer in the list, gives index -1, so the first toast is chosen. With updateDisplayed
	/// set and a different toast or a hidden banner, the banner shrinks over 0.75 s with colliders
	/// off, then RevealNextNotification fills in the new content. Returns false only when the list
	/// is empty.
	/// </summary>
	private bool SetNextInAppNotification(bool updateDisplayed)
	{
		if (inAppNotifications.Count == 0) return false;

		int currentlyDisplayedNotificationId = currentlyDisplayedInAppNotification != null ? inAppNotifications.IndexOf(currentlyDisplayedInAppNotification) : -1;
		int currentlyDisplayedId = currentlyDisplayedInAppNotification != null ? currentlyDisplayedInAppNotification.id : -1;

		int nextNotificationId = currentlyDisplayedNotificationId + 1;
		//if we hit the end, reset to the beginning
		if (nextNotificationId >= inAppNotifications.Count) {
			nextNotificationId = 0;
		}

		currentlyDisplayedInAppNotification = inAppNotifications[nextNotificationId];

		if (updateDisplayed) {
			if (currentlyDisplayedId != currentlyDisplayedInAppNotification.id || !inAppNotificationObject.activeSelf) { //we don't need to disable active collider or reset the button animation if it's the same notification we're updating to
				iTween.ScaleTo(inAppNotificationObject, iTween.Hash("y", 0, "time", 0.75f, "easetype", "easeInQuad", "oncomplete", "RevealNextNotification", "oncompletetarget", gameObject));
				foreach (var coll in notificationColliders) {
					coll.enabled = false;
				}
			}
		}
		return true;
	}

	/// <summary>
	/// iTween's oncomplete target. It only forwards to UpdateCurrentNotification.
	/// </summary>
	private void RevealNextNotification()
	{
		UpdateCurrentNotification();
	}

	/// <summary>
	/// Empties the toast list and the closed-id list, destroys every cached icon texture and clears
	/// the current pointer. The banner object itself is not hidden here.
	/// </summary>
	public void ClearInAppNotifications()
	{
		// clear in-app notification(s)
		inAppNotifications.Clear();
		notificationIdsClosed.Clear();
		// clear icon textures
		foreach (int key in inAppNotificationIcons.Keys)
		{
			GameObject.Destroy(inAppNotificationIcons[key]);
		}
		inAppNotificationIcons.Clear();
		currentlyDisplayedInAppNotification = null;
	}

	/// <summary>
	/// Opens the banner on the next toast. It does nothing in a blocked place, while the banner is
	/// already active, or when there is nothing to show.
	/// </summary>
	public void ShowInAppNotifications()
	{
		if (!IsInValidPlaceForNotification()) return;
		
		if (inAppNotificationObject.activeSelf) return;

		// update id of currently displayed notification
		int currentlyDisplayedId = currentlyDisplayedInAppNotification != null ? currentlyDisplayedInAppNotification.id : -1;
		if (!SetNextInAppNotification(false)) return;
		
		_lastNotificationScroll = Time.time;
		_displayingInAppNotifications = true;
		inAppNotificationObject.SetActive(true);
		
		// A banner left at y = 0 by HideInAppNotifications always replays the open tween. A banner
		// still at full scale showing the same toast is left untouched.
		if (currentlyDisplayedId != currentlyDisplayedInAppNotification.id || inAppNotificationObject.transform.localScale.y == 0) { //we don't need to reset the animation if the notification type/icon etc still the same
			_inAppNotificationTweener.ResetToBeginning();
			_inAppNotificationTweener.PlayForward();
			UpdateCurrentNotification();
		}
	}

	/// <summary>
	/// Closes the banner instantly, with no tween. Scale y is set to 0, which makes the next show
	/// replay the opening animation.
	/// </summary>
	public void HideInAppNotifications()
	{
		if (inAppNotificationObject == null) return;
		_displayingInAppNotifications = false;
		((TweenScale)inAppNotificationObject.GetComponent(typeof(TweenScale))).enabled = false;
		inAppNotificationObject.transform.localScale = new Vector3(1, 0, 1);
		inAppNotificationObject.SetActive(false);
	}

	/// <summary>
	/// Writes the current toast into the banner. It sets the label first so the colliders are sized
	/// from it, picks either the downloaded texture or a type sprite, and tints the icon
	/// background. If the banner is still partly closed, it scales it open and plays the sound. The
	/// current toast must not be null.
	/// </summary>
	void UpdateCurrentNotification()
	{
		// set label so colliders are correct size
		inAppNotificationLabel.text = currentlyDisplayedInAppNotification.text;
		
		// set icon texture if there is one, otherwise use sprite icon and background
		inAppNotificationTexture.gameObject.SetActive(currentlyDisplayedInAppNotification.custom_icon);
		inAppNotificationIcon.gameObject.SetActive(!currentlyDisplayedInAppNotification.custom_icon);
		inAppNotificationIconBackground.gameObject.SetActive(!currentlyDisplayedInAppNotification.custom_icon);
		
		if (currentlyDisplayedInAppNotification.custom_icon) {
			// If the download has not finished, the texture is left as it is; LoadNotificationIcon
			// assigns it when it arrives, provided this toast is still current.
			if (inAppNotificationIcons.ContainsKey(currentlyDisplayedInAppNotification.id)) {
				inAppNotificationTexture.mainTexture = inAppNotificationIcons[currentlyDisplayedInAppNotification.id];
			}
		} 
		else {
			inAppNotificationIcon.spriteName = GetIconNameForType(currentlyDisplayedInAppNotification.type);
			inAppNotificationIcon.MakePixelPerfect();
		}

		// set icon background colour
		inAppNotificationIconBackground.color = GetIconColourForType(currentlyDisplayedInAppNotification.type);

		// tween open if closed
		if (inAppNotificationObject.transform.localScale.y < 1) {
			// The colliders stay off until this 0.33 s tween calls NotificationTweenComplete.
			iTween.ScaleTo(inAppNotificationObject, iTween.Hash("y", 1, "time", 0.33f, "easetype", "easeOutQuad", "oncomplete", "NotificationTweenComplete", "oncompletetarget", gameObject));
			MasterAudio.PlaySoundAndForget("NewNotification");
		}
		
		inAppNotificationIcon.MakePixelPerfect();
	}

	/// <summary>
	/// Re-enables the banner colliders that SetNextInAppNotification turned off, once the open
	/// tween has finished.
	/// </summary>
	void NotificationTweenComplete()
	{
		foreach (var coll in notificationColliders) {
			coll.enabled = true;
		}
	}
	
	/// <summary>
	/// Looks the type up in the inspector table. An unknown type gets no sprite name.
	/// </summary>
	string GetIconNameForType(string type)
	{
		foreach (NotificationType notificationType in notificationTypes) {
			if (notificationType.typeName == type) return notificationType.iconName;
		}

		return "";
	}
	
	/// <summary>
	/// Same lookup as GetIconNameForType. An unknown type gets a white background.
	/// </summary>
	Color GetIconColourForType(string type)
	{
		foreach (NotificationType notificationType in notificationTypes) {
			if (notificationType.typeName == type) return notificationType.iconColor;
		}

		return Color.white;
	}

	/// <summary>
	/// Downloads a custom icon. A failed request simply ends with no texture, so the toast shows an
	/// empty texture area. The 4×4 texture is resized by LoadImageIntoTexture. Only the first
	/// texture for an id is kept, and it is applied at once if that toast is on screen.
	/// </summary>
	IEnumerator LoadNotificationIcon(string address, int notificationId)
	{
		WWW www = new WWW(address);
		yield return www;                                                                                           
		if (!string.IsNullOrEmpty(www.error)) yield break;
		Texture2D remoteTexture = null;
		remoteTexture = new Texture2D(4, 4);
		www.LoadImageIntoTexture(remoteTexture);
		remoteTexture.name = "Notification icon";

		if (!inAppNotificationIcons.ContainsKey(notificationId)) {
			inAppNotificationIcons.Add(notificationId, remoteTexture);
		}

		if (currentlyDisplayedInAppNotification != null)
		{
			if (currentlyDisplayedInAppNotification.id == notificationId)
			{
				inAppNotificationTexture.mainTexture = inAppNotificationIcons[notificationId];
			}
		}
	}

	/// <summary>
	/// Dismiss button. Token toasts still award their tokens when dismissed, review prompts log
	/// with their ab_key, and every other type logs a close event for its type. Then the current
	/// toast is closed with fromButton set.
	/// </summary>
	public void CloseNotificationButtonPressed() 
	{
		if (currentlyDisplayedInAppNotification.type == "tokens") {
			bool teacherGiven = currentlyDisplayedInAppNotification.name == "TeacherGiven";
			SocialManager.Instance.GainedTokens(currentlyDisplayedInAppNotification.tokens, true, false, teacherGiven);
		} else if (currentlyDisplayedInAppNotification.type == "prompt_to_review") {
			AnalyticsManager.Instance.LogEvent("Notifications:CloseReview", currentlyDisplayedInAppNotification.ab_key);
		} else {
			AnalyticsManager.Instance.LogEvent("Notifications:Close:" + currentlyDisplayedInAppNotification.type);
		}
		
		CloseNotification(-1, true);
	}

	/// <summary>
	/// Closes a toast by forcedId, or the one on screen when forcedId is -1, and then shows the
	/// next toast or hides the banner. The id is recorded as closed, except for -99 and -97. Only
	/// non-negative ids are removed by id and closed on the server. For a negative id, the toast
	/// removed is the one on screen, whatever the forced id was.
	/// </summary>
	public void CloseNotification(int forcedId = -1, bool fromButton = false, bool wasViewed = false)
	{
		scrollLocked = false;
		if (forcedId == -1 && currentlyDisplayedInAppNotification == null) return;

		int notificationIdFromDictionary = forcedId == -1 ? currentlyDisplayedInAppNotification.id : forcedId;

		if (notificationIdFromDictionary != -99 && notificationIdFromDictionary != -97) {
			notificationIdsClosed.Add(notificationIdFromDictionary);
		}

		if (notificationIdFromDictionary >= 0) {// check we actually have an id , we might not for local notifications like training reminders, for example
			// if we want to add the question to conversation log, we have to iterate and find the target before removing it
			if (fromButton) {
				// A toast carrying a question is added to the chatbot log before it is removed,
				// and the log table is asked to reposition.
				foreach (var n in inAppNotifications) {
					if (n.id == notificationIdFromDictionary && !string.IsNullOrEmpty(n.question)) {
						UserSettings.Instance.ShowChatbotResponse(n.message, n.question);
						UserSettings.Instance.askAQuestionGridTransform.GetComponent<UITable>().repositionNow = true;
					}
				}
			}
			
			// remove notification
			RemoveNotificationWithId(notificationIdFromDictionary);
		}
		else {
			// this notification was generated by the app so just remove it
			inAppNotifications.Remove(currentlyDisplayedInAppNotification);
		}

		// The icon texture is destroyed here because this class created it.
		if (inAppNotificationIcons.ContainsKey(notificationIdFromDictionary)) {
			GameObject.Destroy(inAppNotificationIcons[notificationIdFromDictionary]);
			inAppNotificationIcons.Remove(notificationIdFromDictionary);
		}

		if (notificationIdFromDictionary >= 0) {
			SocialManager.Instance.CloseInAppNotification(notificationIdFromDictionary, wasViewed);
		}

		// Clearing the pointer makes SetNextInAppNotification start again at index 0 instead of
		// stepping past the removed toast.
		currentlyDisplayedInAppNotification = null;

		if (!SetNextInAppNotification(false)) {
			HideInAppNotifications();
		} else {
			UpdateCurrentNotification();
		}
	}

	/// <summary>
	/// Removes the first toast with this id. It returns immediately after removing, so the foreach
	/// does not keep enumerating the changed list.
	/// </summary>
	private void RemoveNotificationWithId(int id)
	{
		// find the notification with the supplied id
		foreach (InAppNotification notification in inAppNotifications) {
			if (notification.id == id) {
				inAppNotifications.Remove(notification);
				return;
			}
		}
	}

	/// <summary>
	/// Fixed name-to-number map, 0 to 8, with -1 for unknown names. It does not depend on the
	/// inspector notificationGroupMetaInfos order that GetGroupIdFromName uses.
	/// </summary>
	private int GetGroupFromName(string groupName)
	{
		if (groupName == "CyneRa") return 0;
		if (groupName == "Teacher") return 1;
		if (groupName == "News") return 2;
		if (groupName == "Likes") return 3;
		if (groupName == "Comments") return 4;
		if (groupName == "Mentions") return 5;
		if (groupName == "Invites") return 6;
		if (groupName == "Sales") return 7;
		if (groupName == "Followers") return 8;
		return -1;
	}

	public void SelectGroupFilter(string groupName)
	{
		var groupNum = GetGroupFromName(groupName);
	}

	/// <summary>
	/// Handles a click on the banner. It records the toast's type, chatbot flag and effort-reward
	/// flag for later navigation, logs an open event, and routes by type. Most cases close the
	/// toast. Competition, share and file-ready clicks leave it open, and design clicks close it
	/// only when the design is already loaded.
	/// </summary>
	public void OnInAppNotificationClicked()
	{
		lastNotificationTypeClicked = currentlyDisplayedInAppNotification.type;
		Competition.Instance.browsingCompetitionEntries = false;//reset this, so if we come from competition it doesn't try and reopen it again
		lastNotificationClickedWasChatbot = currentlyDisplayedInAppNotification.chatbotResponse;
		lastNotificationClickWasEffortReward = (currentlyDisplayedInAppNotification.name == "EffortReward");
		
		if (currentlyDisplayedInAppNotification.type == "direct_message") {
			AnalyticsManager.Instance.LogEvent("Notifications:Open:" + currentlyDisplayedInAppNotification.name);
		} else if (currentlyDisplayedInAppNotification.type != "prompt_to_review") { //we do not want to fire off an event for this since it is handled below, we'd prefer the prompts to be shown as messages
			AnalyticsManager.Instance.LogEvent("Notifications:Open:" + currentlyDisplayedInAppNotification.type);
		}

		switch (currentlyDisplayedInAppNotification.type) {
		case "competition":
			Competition.Instance.OnCompetitionNotificationClicked();
			break;
			
		case "comment":
		case "liked":
		case "featured":
		case "user_mention":
		case "design_hot":
		case "design_hot_school":
		case "new_followed_design":
			OpenTargetDesign();
			break;
			
		case "comment_multiple":
		case "liked_multiple":
		case "mesh_uploaded":
			CloseNotification(-1, false, true);
			break;
			
		case "mesh_ready":
			OpenImportedMesh();
			break;
		case "message":
		case "direct_message":
			if (currentlyDisplayedInAppNotification.chatbotResponse) {
				OpenChatbotResponse(currentlyDisplayedInAppNotification.message, currentlyDisplayedInAppNotification.question);
			} else {
				if (currentlyDisplayedInAppNotification.name == "EffortReward") {//if it's an effort reward, we display all messages and close the notification...
					OpenMessages();
					CloseNotification(-1, false, true);
				} else {//otherwise, display just the notification text popup and leave it in the queue
					// ShowMessage shows the text in an info popup and then closes the toast
					// itself.
					ShowMessage();
				}
			}
			break;

		case "graphics_change": // graphics change
		case "set_password":
			// When the settings panel is not already open, the user is taken out of the editor or
			// onto the profile settings, any open gallery item is backed out of, and the me tab is
			// selected. The toast is closed either way.
			if (!UserSettings.Instance.settingsSettings.activeInHierarchy) {
				if (ShapeManager.Instance.isEditorEnabled)
				{
					DesignManager.Instance.LeaveEditor(false, false, false, false, null, true);
				}
				else
				{
					UserSettings.Instance.OnShowProfileMasterPanelClicked(false);
					UserSettings.Instance.buttonSettings.OnClick();
				}
				
				if (DesignManager.Instance.selectedGalleryItemRoot.activeSelf)
				{
					LoginManager.Instance.OnBackButtonClicked();
				}

				ReferenceManagerStart.Instance.freeDesignPanel.SetActive(false);
				HomeMenu.Instance.SilentlySelectTab(HomeMenu.Instance.meTab);
			}
			
			CloseNotification(-1, false, true);
			break;

		case "tokens": {
			bool teacherGiven = currentlyDisplayedInAppNotification.name == "TeacherGiven";
			ShowTokenAward(teacherGiven);
			break;
		}
		case "in_school_prompt":
			PopupManager.Instance.ShowTextInputPopup(EnuTextInputPopupType.SchoolDetails, PopupType.enter_email);
			CloseNotification(-1, false, true);
			break;
		case "teacher_challenge": {
			Debug.Log("TODO: this probably needs fixing now since the cached challenge changes... leaving for now tho because this notification is never given (web side not implemented)");
			SocialManager.Instance.GetUserChallenges(ChallengeManager.Instance.challengeObjects.Length, ChallengeManager.Instance.currentLocation, HandleSocialEvents.Instance.gameObject, -1, "");
			OpenChallengeList();
			CloseNotification(-1, false, true);
			break;
		}
		case "challenge_pass":
			AnalyticsManager.Instance.LogEvent("Notifications:OpenChallengePass");
			// The design uid is kept in currentDesignUID for the OpenChallenge callback of the
			// yes/no popup. The message holds a literal backslash-n, which is turned into a real
			// line break.
			currentDesignUID = currentlyDisplayedInAppNotification.target_uid;
			PopupManager.Instance.ShowYesNoPopup(currentlyDisplayedInAppNotification.text, currentlyDisplayedInAppNotification.message.Replace("\\n", "\n"), LanguageManager.Instance.GetTextValue("ButtonYes"), LanguageManager.Instance.GetTextValue("ButtonNo"), gameObject, "OpenChallenge", PopupType.message, 10, false, false);
			CloseNotification(-1, false, true);
			break;
		case "challenge_fail":
			AnalyticsManager.Instance.LogEvent("Notifications:OpenChallengeFail");
			currentDesignUID = currentlyDisplayedInAppNotification.target_uid;
			PopupManager.Instance.ShowYesNoPopup(currentlyDisplayedInAppNotification.text, currentlyDisplayedInAppNotification.message.Replace("\\n", "\n"), LanguageManager.Instance.GetTextValue("ButtonYes"), LanguageManager.Instance.GetTextValue("ButtonNo"), gameObject, "OpenChallenge", PopupType.message, 10, false, false);
			CloseNotification(-1, false, true);
			break;
		case "challenge_feedback":
			AnalyticsManager.Instance.LogEvent("Notifications:OpenChallengeFeedback");
			currentDesignUID = currentlyDisplayedInAppNotification.target_uid;
			PopupManager.Instance.ShowYesNoPopup(currentlyDisplayedInAppNotification.text, currentlyDisplayedInAppNotification.message.Replace("\\n", "\n"), LanguageManager.Instance.GetTextValue("ButtonYes"), LanguageManager.Instance.GetTextValue("ButtonNo"), gameObject, "OpenChallenge", PopupType.message, 10, false, false);
			CloseNotification(-1, false, true);
			break;
		case "challenge_share":
			ChallengeBrowser.Instance.OpenChallengeById(currentlyDisplayedInAppNotification.targetId);
			break;
		case "game_share":
			GameBrowser.Instance.OpenGameById(currentlyDisplayedInAppNotification.targetId);
			break;
		case "prompt_to_review":
			AnalyticsManager.Instance.LogEvent("Notifications:OpenReview", currentlyDisplayedInAppNotification.ab_key);
			PopupManager.Instance.ShowYesNoPopup("Question", currentlyDisplayedInAppNotification.message, LanguageManager.Instance.GetTextValue("ButtonYes"), LanguageManager.Instance.GetTextValue("ButtonNo"), gameObject, "ThisUserLovesTheApp", PopupType.message, 10, true, false);
			CloseNotification(-1, false, true);
			break;
		case "design_stl_ready":
			// Rotation is locked while the file dialog is open. CloseNotification unlocks it.
			scrollLocked = true;
			StartCoroutine(MakerAssets.Instance.ShowFileInput(FileInputType.Stl));
			break;
		case "design_zip_ready":
			scrollLocked = true;
			StartCoroutine(MakerAssets.Instance.ShowFileInput(FileInputType.Zip));
			break;
		case "auto_update":
			// The info popup appears only when the toast text contains "restart". Either way the
			// toast is closed.
			if (currentlyDisplayedInAppNotification.text.Contains("restart")) {// sets the texts to show on the popup - this is the one that would show after successful auto update if we want to show it in the future
				PopupManager.Instance.ShowInfoPopup(LanguageManager.Instance.GetTextValue("PopupTitleUpdated"), LanguageManager.Instance.GetTextValue("PopupContentUpdated"), LanguageManager.Instance.GetTextValue("ButtonOk"), null, "", PopupType.message);
			}
			CloseNotification(-1, false, true);
			break;
		case "makers_promise": {
			PopupManager.Instance.ShowPromisePopup();
			CloseNotification(-1, false, true);
			break;
		}
		}
	}

	/// <summary>
	/// Applies a server pass or fail to the locally cached challenge. It uses the cached curriculum
	/// challenge, or waits for a custom challenge to be fetched. It stores an assessment, using a
	/// new one with ResultIndex 2 for "fail" and 0 otherwise when none exists. If the curriculum
	/// challenge map is open and the design is of challenge type 1 or 16, the list is reloaded so
	/// the result shows at once. A challenge that cannot be found is skipped.
	/// </summary>
	public IEnumerator PassOrFailChallenge(int challengeId, string designUID, string status, string message)
	{
		//we read from cache and don't fetch challenge from server as the information we need should be filed in after login
		Challenge challenge = MakerAssets.Instance.GetCurriculumChallenge(challengeId);
		if (challenge == null) {// if its null, it means it's a custom challenge, so try fetching from the server
			yield return ChallengeManager.Instance.GetCustomChallenge(challengeId);
			challenge = ChallengeManager.Instance.customChallenges.ContainsKey(challengeId) ? ChallengeManager.Instance.customChallenges[challengeId] : null;
		}

		if (challenge != null) {
			// The null-conditional keeps a challenge with no UserChallenge from throwing; it gets
			// a fresh assessment instead.
			DataModelAssessment assessment = challenge.UserChallenge?.assessment;
			if (assessment == null) {
				assessment = new DataModelAssessment();
				assessment.ChallengeId = challengeId;
				assessment.Feedback = message;
				assessment.ResultIndex = status == "fail" ? 2 : 0;
			}
			//lets cache this complete/assessment (this will also handle checkpoint notification marking/addition)
			MakerAssets.Instance.UpdateUserChallenge(challenge, SocialManager.Instance.m_nUserID, designUID, status, assessment);

			//if we're on the challenge map, we need to refresh the icons so the challenge shows up completed without delay
			if (HomeMenu.Instance.challengeTab.isSelected && ChallengeManager.Instance.currentLocation == ChallengeManager.ChallengeLocation.curriculumChallenges && ChallengeManager.Instance.challengeMap.activeSelf) {
				DesignInfo designInfo = DesignManager.Instance.GetDesign(designUID);
				if (designInfo != null && (designInfo.challengeType == 1 || designInfo.challengeType == 16)) {
					ChallengeManager.Instance.ClearChallenges();
					ChallengeManager.Instance.currentLocation = ChallengeManager.ChallengeLocation.curriculumChallenges;
					// currentLoadedChallenges is only updated when this location was already
					// fetched this session and a design uid is present.
					if (ChallengeManager.Instance.locationsFetchedThisSession[(int)ChallengeManager.Instance.currentLocation] && designUID != "")
					{
						ChallengeManager.Instance.currentLoadedChallenges = ChallengeManager.Instance.currentLocation;
					}
					ChallengeManager.Instance.challenges = MakerAssets.Instance.GetChallenges(1, SocialManager.Instance.curriculum);
					OpenChallengeList();
				}
			}
		}
    }

	/// <summary>
	/// Lists every state in which the banner must not be shown, including login, popups, tutorials,
	/// editing modes, active game play, assessment panels and several full-screen panels. The first
	/// matching condition returns false.
	/// </summary>
	public bool IsInValidPlaceForNotification()
	{
		if (ChallengeManager.Instance && ChallengeManager.CheckpointActive) return false;
		if (LoginManager.Instance.inLoginProcess) return false;
		if (UserSettings.Instance.settingsSettings.activeSelf) return false;
		if (PopupManager.Instance.CurrentPopup != null || PopupManager.Instance.currentTextPopup != null) return false;
		if (MeshImporter.Instance.panel.activeInHierarchy) return false;
		if (LevelUpStinger.Instance.IsVisible) return false;
		if (MaskedMakers.Instance.AreVisible) return false;
		if (ShapeManager.Instance.groupingActive || ShapeManager.Instance.booleanMode != ModifierType.Normal || ShapeManager.Instance.SnappingActive) return false;
		if (ShapePanelManager.Instance != null && ShapePanelManager.Instance.panelEditor.activeSelf) return false;
		if (CompleteStepsHandler.Instance.completeMasterPanel.activeSelf) return false;
		if (MeshImporter.Instance != null && MeshImporter.Instance.uploadProgressObject.activeSelf) return false;//fix for the progress bar of the uploader getting covered
		if (PopupTutorials.Instance != null && PopupTutorials.Instance.PopupTutorialActive) return false;
		if (GameMaker.Instance.activeGame != null && GameMaker.Instance.gameState == GameState.Playing) return false;
		if (LocalAssessmentManager.Instance.PasswordPanel.activeInHierarchy || LocalAssessmentManager.Instance.LocalAssessmentPanel.activeInHierarchy) return false;
		return true;
	}

	/// <summary>
	/// Answer to the review prompt. "Yes" leads to a second popup whose answer goes to
	/// WriteAReview; "no" opens the feedback text input.
	/// </summary>
	public void ThisUserLovesTheApp(bool lovesIt)
	{
		var ltm = LanguageManager.Instance;
		if (lovesIt) {
			PopupManager.Instance.ShowYesNoPopup("Question", "That's great! Will you take a minute to rate CyneRa for us? Together we can create a whole world of Makers!", ltm.GetTextValue("ButtonYes"), ltm.GetTextValue("ButtonNo"), gameObject, "WriteAReview", PopupType.message, 10, true, false);
		} else {
			PopupManager.Instance.ShowTextInputPopup(EnuTextInputPopupType.Feedback, PopupType.message);
		}
	}

	/// <summary>
	/// Second popup callback. Only a "yes" answer opens the store page.
	/// </summary>
	public void WriteAReview(bool willWrite)
	{
		if (willWrite) {
			SocialManager.Instance.OpenCyneRaOnDeviceStore();
		}
	}

	/// <summary>
	/// Opens a design from a toast, or from designInfo when one is given. From the editor it only
	/// leaves the editor. A design that is already loaded opens in My Designs when the current user
	/// wrote it, or in the gallery otherwise, and the toast is closed. A design not yet loaded
	/// shows a loading indicator and is fetched by PreviewDesign, with a load reason that says
	/// where the request came from.
	/// </summary>
	public void OpenTargetDesign(DesignInfo designInfo = null, bool isFromChallengeTop5 = false)
	{
		if (designInfo == null) {
			DesignManager.Instance.selectedDesign = DesignManager.Instance.GetDesign(currentlyDisplayedInAppNotification.target_uid);
		}
		else {
			DesignManager.Instance.selectedDesign = designInfo;
		}
		
		if (ShapeManager.Instance != null && ShapeManager.Instance.isEditorEnabled)
		{
			DesignManager.Instance.LeaveEditor(true);
		}
		else
		{	
			//target design may be local, but our comments will be on server so we have to be careful not to show a local proxy of a remote design 
			if (DesignManager.Instance.selectedDesign != null && DesignManager.Instance.selectedDesign.authorID == SocialManager.Instance.m_nUserID) {
				
				if (!HomeMenu.Instance.myDesignsTab.isSelected) {
					HomeMenu.Instance.SilentlySelectTab(HomeMenu.Instance.myDesignsTab);
					HomeMenu.Instance.OpenTab(HomeMenu.Instance.myDesignsTab, true);
					ReferenceManagerStart.Instance.freeDesignPanel.SetActive(false);
				}

				// Replay is requested only when the design has replay data.
				DesignManager.Instance.ShowSelectedGalleryItem(DesignManager.Instance.selectedDesign != null && DesignManager.Instance.selectedDesign.hasReplayData);
			}
			else {
				if (!HomeMenu.Instance.galleryTab.isSelected) {
					HomeMenu.Instance.SilentlySelectTab(HomeMenu.Instance.galleryTab);
					HomeMenu.Instance.OpenTab(HomeMenu.Instance.galleryTab, true);
					ReferenceManagerStart.Instance.freeDesignPanel.SetActive(false);
				}
				EventManager.EnableHomeScreenCameras(true);
				DesignManager.Instance.ShowSelectedGalleryItem(DesignManager.Instance.selectedDesign != null && DesignManager.Instance.selectedDesign.hasReplayData);
			}

			if (DesignManager.Instance.selectedDesign != null) {
				// The cover picture is fetched only when no thumbnail snapshot exists, a thumbnail
				// url is set and the device is online.
				if (DesignManager.Instance.selectedDesign.GetThumbnailSnapshot() == null && (DesignManager.Instance.selectedDesign.thumbnailUrl != "" && SocialManager.IsConnectedToInternet)) {
					StartCoroutine(SocialManager.Instance.GetCoverPicture(DesignManager.Instance.selectedDesign, false, false, SelectedGalleryItem.Instance.gameObject));
				}
				
				if (lastNotificationTypeClicked == "comment" || lastNotificationTypeClicked == "user_mention") {
					// if we've come from a comment, lets navigate to that design and comment 
					string[] oldCommentIds = new string[DesignManager.Instance.selectedDesign.commentList.Count];
					for (int i = 0; i < DesignManager.Instance.selectedDesign.commentList.Count; i++) {
						oldCommentIds[i] = DesignManager.Instance.selectedDesign.commentList[i].id.ToString();
					}
					// Comment and mention clicks send the ids of the comments already held, joined
					// with commas (for example "12,15,20"), along with the target comment id from
					// the toast, to request the design's comments.
					string oldCommentIdsAttached = String.Join(",", oldCommentIds);
					if (DesignManager.Instance.selectedDesign.globalUID != string.Empty) {
						SocialManager.Instance.GetComments(DesignManager.Instance.selectedDesign.globalUID, 10, oldCommentIdsAttached, HandleSocialEvents.Instance.gameObject, currentlyDisplayedInAppNotification.targetId);						
					}
				}

				CloseNotification(-1, false, true);
			} else {
				SelectedGalleryItem.Instance.ShowFullScreenLoadingIndicator();
				SelectedGalleryItem.Instance.loadReason = isFromChallengeTop5 ? SelectedGalleryItem.enuLoadReason.ChallengeTop5 : (lastNotificationTypeClicked == "comment" || lastNotificationTypeClicked == "user_mention" ? SelectedGalleryItem.enuLoadReason.DesignComment : SelectedGalleryItem.enuLoadReason.Notification);
				StartCoroutine(SocialManager.Instance.PreviewDesign(designInfo == null ? currentlyDisplayedInAppNotification.target_uid : designInfo.globalUID, DateTime.MaxValue, HandleSocialEvents.Instance.gameObject));
			}
		}
		ChallengeManager.Instance.cameThroughChallenge = false;
	}

	/// <summary>
	/// Switches to the challenge tab and shows the challenge screen, centred on challengeId when
	/// one is given. From the editor it only leaves the editor and does not open the screen.
	/// </summary>
	public void OpenChallengeList(int challengeId = -1)
	{
		bool open = true;
		if (ShapeExplorer.Instance.rootObject.activeInHierarchy)
		{
			ShapeExplorer.Instance.Close();
		}
		if (ShapeManager.Instance.isEditorEnabled) {
			DesignManager.Instance.LeaveEditor(true);
			open = false;
		} else if (Competition.Instance.zonePanel.activeSelf) {
			Competition.Instance.DisplayCompetitionZone(false, false);
		}
		if (!HomeMenu.Instance.challengeTab.isSelected) {
			HomeMenu.Instance.SilentlySelectTab(HomeMenu.Instance.challengeTab);
		}

		if (open) {
			ChallengeManager.Instance.ShowChallengeScreen(false, challengeId);
		}
	}

	/// <summary>
	/// Design uid of the challenge toast that was last clicked. It is read by the OpenChallenge
	/// popup callback.
	/// </summary>
	public string currentDesignUID = "";

	/// <summary>
	/// Yes/no popup callback for challenge result toasts. It also runs on "no" while the curriculum
	/// challenge map is open, because &amp;&amp; binds tighter than ||. A curriculum design (type
	/// 1) reloads the curriculum list, any other known design opens that design, and an empty uid
	/// reloads the list and centres on the last challenge.
	/// </summary>
	public void OpenChallenge(bool opt) {
		if (opt || ChallengeManager.Instance.currentLocation == ChallengeManager.ChallengeLocation.curriculumChallenges && ChallengeManager.Instance.challengeMap.activeSelf) {
			if (!string.IsNullOrEmpty(currentDesignUID)) {
				DesignInfo designInfo = DesignManager.Instance.GetDesign(currentDesignUID);

				if (designInfo != null && designInfo.challengeType == 1) {//if it's a curriculum challenge, reload the curriculum challenges and open the list
					ChallengeManager.Instance.ClearChallenges();
					ChallengeManager.Instance.currentLocation = ChallengeManager.ChallengeLocation.curriculumChallenges;
					if (ChallengeManager.Instance.locationsFetchedThisSession[(int)ChallengeManager.Instance.currentLocation] && currentDesignUID != "")
					{
						ChallengeManager.Instance.currentLoadedChallenges = ChallengeManager.Instance.currentLocation;
					}
					ChallengeManager.Instance.challenges = MakerAssets.Instance.GetChallenges(1, SocialManager.Instance.curriculum);
					OpenChallengeList();
				} else if (designInfo != null) {
					OpenTargetDesign(designInfo);
				}
			} else { // for curriculum missions, we don't have a design ID, so open challenge browser at the last challenge
				ChallengeManager.Instance.ClearChallenges();
				ChallengeManager.Instance.currentLocation = ChallengeManager.ChallengeLocation.curriculumChallenges;
				ChallengeManager.Instance.challenges = MakerAssets.Instance.GetChallenges(1, SocialManager.Instance.curriculum);
				OpenChallengeList();
				ChallengeManager.Instance.CenterOnLastChallenge();
			}
		}
	}

	private void OpenImportedMesh()
	{
		// Builds the mesh path from the asset root, "mesh/", the first two characters of the uid
		// as a folder, and then the uid with ".msh". A uid of "ab12" gives "mesh/ab/ab12.msh". A
		// uid shorter than two characters makes Substring throw.
		MeshImporter.Instance.OpenMesh(currentlyDisplayedInAppNotification.id, currentlyDisplayedInAppNotification.target_uid, SocialManager.Instance.m_sAssetRootUrl + "mesh/" + currentlyDisplayedInAppNotification.target_uid.Substring(0,2) + "/" + currentlyDisplayedInAppNotification.target_uid + ".msh");
	}

	private void ShowMessage()
	{
		var localizationManager = LanguageManager.Instance;
		// Falls back to the localized "message" title when AddInAppNotification set no popup title
		// from the arguments.
		string title = string.IsNullOrEmpty(currentlyDisplayedInAppNotification.messageTitle) ? localizationManager.GetTextValue("PopupTitleMessage") : currentlyDisplayedInAppNotification.messageTitle;
		PopupManager.Instance.ShowInfoPopup(title, currentlyDisplayedInAppNotification.message, localizationManager.GetTextValue("ButtonOk"), null, "", PopupType.message, "", currentlyDisplayedInAppNotification.url);
		CloseNotification(-1, false, true);
	}

	/// <summary>
	/// Opens the messages panel with the filter that GetGroupFromName maps to 0. From the editor it
	/// only leaves the editor. If the panel fails to open after clicking through to the me tab, it
	/// logs and stops.
	/// </summary>
	private void OpenMessages()
	{
		if (Competition.Instance.zonePanel.activeSelf) {
			Competition.Instance.DisplayCompetitionZone(false, false);
		}

		bool open = true;

		if (ShapeManager.Instance.isEditorEnabled) {
			DesignManager.Instance.LeaveEditor(true);
			return;
		} 
		
		if (!UserSettings.Instance.profileMasterPanel.activeInHierarchy) {
			HomeMenu.Instance.OpenTab(HomeMenu.Instance.meTab);
			HomeMenu.Instance.SilentlySelectTab(HomeMenu.Instance.meTab);
			UserSettings.Instance.buttonMessages.OnClick();
			open = UserSettings.Instance.messagesPanel.activeSelf;
		} else if (!UserSettings.Instance.buttonMessages.isSelected) {
			UserSettings.Instance.buttonMessages.OnClick();
		}

		if (!open) {
			Debug.Log("failed to open messages?");
			return;
		}
		
		messageScroller.SelectedFilter("CyneRa");//this will reset our selected filter to show all 'news'
		UserSettings.Instance.buttonMessagesPopup.SetSelectedByTitle("CyneRa");
	}

	/// <summary>
	/// Opens the profile panel for a chatbot reply. If the panel is not active straight after
	/// opening the tab, the fill is deferred through readyToFillResponse instead of being done now.
	/// </summary>
	private void OpenChatbotResponse(string message, string question)
	{
		if (Competition.Instance.zonePanel.activeSelf) {
			Competition.Instance.DisplayCompetitionZone(false, false);
		}

		bool open = true;

		if (ShapeManager.Instance.isEditorEnabled) {
			DesignManager.Instance.LeaveEditor(true);
			return;
		} 

		if (!UserSettings.Instance.profileMasterPanel.activeInHierarchy) {
			HomeMenu.Instance.OpenTab(HomeMenu.Instance.meTab);
			HomeMenu.Instance.SilentlySelectTab(HomeMenu.Instance.meTab);
			open = UserSettings.Instance.profileMasterPanel.activeSelf;
		}
		
		if (!open) {//if we are opening from another page, we need to check it has opened first or it'll fuck up
			readyToFillResponse = true;
		} else {
			FillChatbotResponse();
		}
	}

	/// <summary>
	/// Clears the deferral flag and hides any open gallery item. It turns off the UI bars camera
	/// and its UICamera, and opens the question section. It then passes every current toast, not
	/// only chatbot ones, to AddChatbotResponses, which logs and closes each one.
	/// </summary>
	public void FillChatbotResponse()
	{
		readyToFillResponse = false;

		//leave the gallery screen if in gallery, so we can select a question to ask
		DesignManager.Instance.HideSelectedGalleryItem();
		
		//move the ui cam back (mainly for when we just navigated to the profile panel from the gallery)
		ReferenceManagerStart.Instance.uiBarsHomeScreenCamera.gameObject.SetActive(false);//beware: scrollview issues could come from having the scrollview camera disabled and the action bars uicam enabled
		ReferenceManagerStart.Instance.uiBarsHomeScreenCamera.enabled = false;
		ReferenceManagerStart.Instance.uiBarsHomeScreenCamera.GetComponent<UICamera>().enabled = false;
		
		//active the ask a question button
		UserSettings.Instance.buttonQuestion.OnClick();
		
		//post all our current notifications
		var chatbotNotifcations = new List<InAppNotification>();
		foreach (var notification in inAppNotifications) {
			chatbotNotifcations.Add(notification);
		}
		
		StartCoroutine(AddChatbotResponses(chatbotNotifcations));
	}

	/// <summary>
	/// Shows the token award panel. Both tweened roots are set to zero scale and their running
	/// tweens stopped, so the pop-in plays from the start even if a previous award is still
	/// animating. The tokens are granted, and the toast is closed.
	/// </summary>
	private void ShowTokenAward(bool teacherGiven)
	{
		var localizationManager = LanguageManager.Instance;
		//tokens <Name> sent you <Number> tokens
		ReferenceManagerStart.Instance.tokenPanelMessageLabel.text = currentlyDisplayedInAppNotification.message + " " + localizationManager.GetTextValue("RewardTokensEarned").Replace("<arg>", currentlyDisplayedInAppNotification.tokens.ToString());

		ReferenceManagerStart.Instance.tokenAwardScaleRoot.transform.localScale = Vector3.zero;
		iTween.Stop(ReferenceManagerStart.Instance.tokenAwardScaleRoot);

		ReferenceManagerStart.Instance.tokenAwardIconRoot.transform.localScale = Vector3.zero;
		iTween.Stop(ReferenceManagerStart.Instance.tokenAwardIconRoot);
		
		//show token award panel
		ReferenceManagerStart.Instance.tokenAwardPanel.SetActive(true);
		
		iTween.ScaleTo(ReferenceManagerStart.Instance.tokenAwardScaleRoot, iTween.Hash("scale", Vector3.one, "time", 0.35f, "easetype", "easeOutBack"));
		iTween.ScaleTo(ReferenceManagerStart.Instance.tokenAwardIconRoot, iTween.Hash("scale", Vector3.one, "time", 0.75f, "easetype", "easeOutBounce"));
		
		SocialManager.Instance.GainedTokens(currentlyDisplayedInAppNotification.tokens, true, false, teacherGiven);
		
		CloseNotification(-1, false, true);
	}

	/// <summary>
	/// Closes the token award panel and opens the shape explorer.
	/// </summary>
	public void RewardShopButtonPressed(GameObject go = null)
	{
		ReferenceManagerStart.Instance.tokenAwardPanel.SetActive(false);
		ShapeExplorer.Instance.Open(false);
	}
}
