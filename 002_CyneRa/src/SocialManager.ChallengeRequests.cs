/*
 * Builds and sends the app's requests to one web service at m_sServiceUrl, and handles cancelling
 * a design load. Most methods follow one pattern: create a WWWForm, add the username, the session
 * token in the "password" field and a value from GetToken(false), often with the user id, language
 * code and app version, then add request fields and a "method" name and start the PerformQuery
 * coroutine with that same name and a receiver object. Some methods add credentials only when
 * m_bIsLoggedIn is set, others add only the user id conditionally, and a few pass a null receiver.
 * Every request method returns as soon as the coroutine is started, and nothing here stops a
 * second call while one is still running. CancelLoadDesign and CancelMeshImport send nothing; they
 * set the _abortMesh flag, and CancelLoadDesign also restores the home screen to the list the
 * design came from.
 */
using System;
using System.Globalization;
using System.Linq;
using DataModel;
using SmartLocalization;
using UnityEngine;

public partial class SocialManager : MonoBehaviour 
{
	#region METHODS

	/// <summary>
	/// Marks the current design load as abandoned by setting _abortMesh and clearing
	/// gettingMeshesForDesign, then sends the user back to where the design was picked. The cameras
	/// are switched back on before any tab change, and the My Designs path and the gallery path
	/// restore different state.
	/// </summary>
	public void CancelLoadDesign()
	{
		this._abortMesh = true;
		DesignManager.Instance.gettingMeshesForDesign = false;
		// The source is decided only by comparing the current gallery with the My Designs button;
		// any other gallery falls into the public gallery branch below.
		var isDesignFromMyDesigns = DesignManager.Instance.currentGallery == DesignManager.Instance.buttonMyDesigns;
		// The second argument tells the camera setup whether the design came from My Designs, so
		// it is computed once and reused for the branch choice.
		EventManager.EnableHomeScreenCameras(true, isDesignFromMyDesigns);
		if (isDesignFromMyDesigns)
		{
			// The tab is opened only when it isn't already selected. SilentlySelectTab runs before
			// OpenTab, and the free design panel is hidden after the tab opens.
			if (!HomeMenu.Instance.myDesignsTab.isSelected)
			{
				HomeMenu.Instance.SilentlySelectTab(HomeMenu.Instance.myDesignsTab);
				HomeMenu.Instance.OpenTab(HomeMenu.Instance.myDesignsTab, true);
				ReferenceManagerStart.Instance.freeDesignPanel.SetActive(false);
			}
			// The replay flag is false when no design is selected, so the null check must come
			// before the hasReplayData read. For example, a selected design with replay data shows
			// the item with true; no selected design passes false.
			DesignManager.Instance.ShowSelectedGalleryItem(DesignManager.Instance.selectedDesign != null && DesignManager.Instance.selectedDesign.hasReplayData);
			// Prompts the user to pick a design again, since the one they chose was not loaded.
			ReferenceManagerStart.Instance.speechBubbleMyDesigns.SaySomething("SelectDesign", "");
		}
		else
		{
			// Cleared whether or not a design is selected; the rest of this branch runs only when
			// a design is selected.
			DesignManager.Instance.designFromGallery = false;
			if (DesignManager.Instance.selectedDesign != null)
			{
				// Same order as the My Designs branch: select silently, open, then hide the free
				// design panel.
				if (!HomeMenu.Instance.galleryTab.isSelected)
				{
					HomeMenu.Instance.SilentlySelectTab(HomeMenu.Instance.galleryTab);
					HomeMenu.Instance.OpenTab(HomeMenu.Instance.galleryTab, true);
					ReferenceManagerStart.Instance.freeDesignPanel.SetActive(false);
				}
				// Called again after the tab switch, with false to match the gallery path.
				EventManager.EnableHomeScreenCameras(true, false);
				DesignManager.Instance.ShowSelectedGalleryItem(DesignManager.Instance.selectedDesign != null && DesignManager.Instance.selectedDesign.hasReplayData);
			}
		}
	}

    /// <summary>
    /// Only raises the abort flag; unlike CancelLoadDesign it leaves the design manager state and
    /// the home screen untouched.
    /// </summary>
    public void CancelMeshImport()
    {
        this._abortMesh = true;
    }

    /// <summary>
    /// Reports that the free print voucher was saved. The user id is added without checking
    /// m_bIsLoggedIn, unlike MakeMeshesPublic below.
    /// </summary>
    public void SavedFreePrintVoucher(GameObject pReceiver)
    {
        // GetToken(false) fills the "token" field while m_sSessionToken fills "password"; both are
        // read before the form is built, so the request carries the values current at call time.
        string token = GetToken(false);
        string pw = this.m_sSessionToken;
        WWWForm form = new WWWForm();
        form.AddField("username", this.m_sUsername);
        form.AddField("user_id", this.m_nUserID);
        form.AddField("password", pw);
        form.AddField("token", token);
        form.AddField("method", "SavedFreePrintVoucher");
        // The name passed to PerformQuery is the same string as the "method" field; keep the two
        // matched when renaming a call.
        StartCoroutine(PerformQuery(m_sServiceUrl, form, "SavedFreePrintVoucher", pReceiver));
    }

    /// <summary>
    /// sMeshIDs is sent as one field exactly as given, so the caller sets its format. Username and
    /// tokens are sent in every case; user_id is added only when logged in.
    /// </summary>
    public void MakeMeshesPublic(string sMeshIDs, GameObject pReceiver)
    {
        string token = GetToken(false);
        string pw = this.m_sSessionToken;
        WWWForm form = new WWWForm();
        form.AddField("username", this.m_sUsername);
        if (m_bIsLoggedIn)
        {
            form.AddField("user_id", this.m_nUserID);
        }
        form.AddField("password", pw);
        form.AddField("token", token);
        form.AddField("MeshIDs", sMeshIDs);
        form.AddField("method", "MakeMeshesPublic");
        StartCoroutine(PerformQuery(m_sServiceUrl, form, "MakeMeshesPublic", pReceiver));
    }

    /// <summary>
    /// Sends no user_id at all, only the username, the two tokens and the mesh UID.
    /// </summary>
    public void IncrementMeshUseCount(string sMeshID, GameObject pReceiver)
    {
        string token = GetToken(false);
        string pw = this.m_sSessionToken;
        WWWForm form = new WWWForm();
        form.AddField("username", this.m_sUsername);
        form.AddField("password", pw);
        form.AddField("token", token);
        form.AddField("MeshUID", sMeshID);
        form.AddField("method", "IncrementMeshUseCount");
        StartCoroutine(PerformQuery(m_sServiceUrl, form, "IncrementMeshUseCount", pReceiver));
    }

    /// <summary>
    /// limit is passed through unchecked; any bound on it is left to the server. The language code
    /// comes from the loaded localisation culture.
    /// </summary>
    public void GetFavouriteUsers(int limit, GameObject pReceiver)
    {
        WWWForm form = new WWWForm();

        string token = GetToken(false);
        string pw = this.m_sSessionToken;

        form.AddField("username", this.m_sUsername);
        form.AddField("password", pw);
        form.AddField("token", token);
        form.AddField("user_id", this.m_nUserID);
        form.AddField("language", LanguageManager.Instance.CurrentlyLoadedCulture.languageCode);
        form.AddField("limit", limit);
        form.AddField("method", "GetFavouriteUsers");
        StartCoroutine(PerformQuery(m_sServiceUrl, form, "GetFavouriteUsers", pReceiver));
    }

    /// <summary>
    /// Creates a challenge. The defaults act as "not given" markers: bestTimeMs of -1 and a null or
    /// empty tags leave those fields out. For example, bestTimeMs 4500 sends bestTimeMs=4500, while
    /// -1 sends no field, so -1 itself can never be sent.
    /// </summary>
    public void AddUserChallenge(string title, string description, int module, string templateDesignUID, int challengeType, GameObject pReceiver, int bestTimeMs = -1, string tags = "") 
	{
		WWWForm form = new WWWForm();

		string token = GetToken(false);
		string pw = this.m_sSessionToken;

		form.AddField("username", this.m_sUsername);
		form.AddField("password", pw);
		form.AddField("token", token);
        form.AddField("user_id", this.m_nUserID);
		form.AddField("language", LanguageManager.Instance.CurrentlyLoadedCulture.languageCode);
		form.AddField("title", title);
		form.AddField("description", description);
		// module and challengeType are plain ints here, not enums, so the caller must use the
		// numbers the server expects.
		form.AddField("module", module);
		form.AddField("templateDesignUID", templateDesignUID);
		form.AddField("challengeType", challengeType);
        if (bestTimeMs != -1) {
            form.AddField("bestTimeMs", bestTimeMs);
        } 
        if (!string.IsNullOrEmpty(tags)) {
            form.AddField("tags", tags);
        }
		form.AddField("method", "AddUserChallenge");
		StartCoroutine(PerformQuery(m_sServiceUrl, form, "AddUserChallenge", pReceiver));
	}

    /// <summary>
    /// Carries no challenge id; the request names only the user and language.
    /// </summary>
    public void GetTrainingLabChallenge(GameObject pReceiver)
    {
        WWWForm form = new WWWForm();

        string token = GetToken(false);
        string pw = this.m_sSessionToken;

        form.AddField("username", this.m_sUsername);
        form.AddField("password", pw);
        form.AddField("token", token);
        form.AddField("user_id", this.m_nUserID);
        form.AddField("language", LanguageManager.Instance.CurrentlyLoadedCulture.languageCode);
        form.AddField("method", "GetTrainingLabChallenge");
        StartCoroutine(PerformQuery(m_sServiceUrl, form, "GetTrainingLabChallenge", pReceiver));
    }

    /// <summary>
    /// Fetches one challenge by id, with the user's language so the reply can match it.
    /// </summary>
    public void GetCustomChallenge(int challengeId, GameObject pReceiver) 
	{
		WWWForm form = new WWWForm();

		string token = GetToken(false);
		string pw = this.m_sSessionToken;

		form.AddField("username", this.m_sUsername);
		form.AddField("password", pw);
		form.AddField("token", token);
		form.AddField("user_id", this.m_nUserID);
		form.AddField("language", LanguageManager.Instance.CurrentlyLoadedCulture.languageCode);
		form.AddField("challengeId", challengeId);
		form.AddField("method", "GetCustomChallenge");
		StartCoroutine(PerformQuery(m_sServiceUrl, form, "GetCustomChallenge", pReceiver));
	}

    /// <summary>
    /// recipientId -1 switches to lookup by name. For example (42, "player1", 12) sends
    /// recipientId=42 and challengeId=12 and drops the name, while (-1, "player1", 12) sends
    /// recipientName=player1 instead.
    /// </summary>
    public void SendChallengeToUser(int recipientId, string recipientName, int challengeId, GameObject pReceiver)
    {
        WWWForm form = new WWWForm();

        string token = GetToken(false);
        string pw = this.m_sSessionToken;

        form.AddField("username", this.m_sUsername);
        form.AddField("password", pw);
        form.AddField("token", token);
        form.AddField("user_id", this.m_nUserID);
        form.AddField("language", LanguageManager.Instance.CurrentlyLoadedCulture.languageCode);
        if (recipientId != -1)
        {
	        form.AddField("recipientId", recipientId);
        }
        else
        {
	        form.AddField("recipientName", recipientName);
        }
        form.AddField("challengeId", challengeId);
        form.AddField("method", "SendChallengeToUser");
        StartCoroutine(PerformQuery(m_sServiceUrl, form, "SendChallengeToUser", pReceiver));
    }

    /// <summary>
    /// Usable by guests: credentials are added only when logged in. Optional filters (keywords,
    /// liked, authorId, class id, tag) are left out when unset; limit, offset, sort, scope, status,
    /// type, viewing policy, version and language are sent in every case.
    /// </summary>
    public void SearchCustomChallenges(string keywords, int authorId, int maxResults, Challenge.ChallengeType challengeType, int offset, string sort, string scope, string status, bool liked, string requestInfo, GameObject pReceiver, string tag = "") {
		WWWForm form = new WWWForm();

		if (this.m_bIsLoggedIn) {
			string token = GetToken(false);
			string pw = this.m_sSessionToken;
	
			form.AddField("username", this.m_sUsername);
			form.AddField("password", pw);
			form.AddField("token", token);
			form.AddField("user_id", this.m_nUserID);
        }
		// keywords must not be null, since Trim is called on it. Blank or whitespace-only keywords
		// are dropped, but non-blank ones are sent untrimmed: " bridge " goes out with its spaces.
		if (keywords.Trim() != string.Empty) {
			form.AddField("keywords", keywords);
		}
		
		form.AddField("limit", maxResults);
		// The enum is sent as its underlying int.
		form.AddField("challengeType", (int) challengeType);
		form.AddField("offset", offset);
		form.AddField("sort", sort);
		form.AddField("scope", scope);
        // googleClassId is added only when scope is exactly "class" and an active class is found;
        // with no active class the "class" scope is still sent, just without an id.
        if (scope == "class")
        {
            var classroom = GetActiveGoogleClass();
            if (classroom != null)
            {
                form.AddField("googleClassId", classroom.id);
            }
        }
		form.AddField("status", status);
		// A false liked sends nothing rather than 0, and authorId -1 means no author filter.
		if (liked) {
			form.AddField("liked", 1);
		}
		if (authorId != -1) {
			form.AddField("authorId", authorId);
		}
		// The viewing policy enum is sent as its int value, with the app version and language
		// alongside it.
		form.AddField("ViewingPolicy", (int) m_eViewingPolicy);
		form.AddField("version", appVersion);
		form.AddField("language", LanguageManager.Instance.CurrentlyLoadedCulture.languageCode);
        if (!string.IsNullOrEmpty(tag))
        {
			form.AddField("tag", tag);
        }
		form.AddField("method", "SearchCustomChallenges");
		// Unlike most calls this passes two extra numbers and requestInfo on to PerformQuery;
		// requestInfo is handed through unchanged and is not put in the form.
		StartCoroutine(PerformQuery(m_sServiceUrl, form, "SearchCustomChallenges", pReceiver, 20, 2, requestInfo));
	}

	/// <summary>
	/// Guests send only challengeId and stars; stars is not range-checked here.
	/// </summary>
	public void RateChallenge(int challengeId, int stars, GameObject pReceiver) {
		WWWForm form = new WWWForm();

		if (this.m_bIsLoggedIn) {
			string token = GetToken(false);
			string pw = this.m_sSessionToken;
	
			form.AddField("username", this.m_sUsername);
			form.AddField("password", pw);
			form.AddField("token", token);
			form.AddField("user_id", this.m_nUserID);
		}
		form.AddField("challengeId", challengeId);
		form.AddField("stars", stars);
		form.AddField("method", "RateChallenge");
		StartCoroutine(PerformQuery(m_sServiceUrl, form, "RateChallenge", pReceiver));
	}

	/// <summary>
	/// The location enum is sent under the key "challengeType" as its int value, with the
	/// curriculum field as well.
	/// </summary>
	public void GetUserChallengeInfo(ChallengeManager.ChallengeLocation challengeLocation, GameObject pReceiver) {
		WWWForm form = new WWWForm();

		string token = GetToken(false);
		string pw = this.m_sSessionToken;

		form.AddField("username", this.m_sUsername);
		form.AddField("password", pw);
		form.AddField("token", token);
		form.AddField("user_id", this.m_nUserID);
		form.AddField("version", this.appVersion);
		form.AddField("language", LanguageManager.Instance.CurrentlyLoadedCulture.languageCode);
		form.AddField("challengeType", (int) challengeLocation);
		form.AddField("curriculum", this.curriculum);
		form.AddField("method", "GetUserChallengeInfo");
		StartCoroutine(PerformQuery(m_sServiceUrl, form, "GetUserChallengeInfo", pReceiver));
	}

	/// <summary>
	/// Takes no parameters; the request identifies the user, app version and language only.
	/// </summary>
	public void GetDailyChallengesToSave(GameObject pReceiver)
	{
		WWWForm form = new WWWForm();

		string token = GetToken(false);
		string pw = this.m_sSessionToken;

		form.AddField("username", this.m_sUsername);
		form.AddField("password", pw);
		form.AddField("token", token);
		form.AddField("user_id", this.m_nUserID);
		form.AddField("version", this.appVersion);
		form.AddField("language", LanguageManager.Instance.CurrentlyLoadedCulture.languageCode);
		form.AddField("method", "GetDailyChallengesToSave");
		StartCoroutine(PerformQuery(m_sServiceUrl, form, "GetDailyChallengesToSave", pReceiver));
	}

	/// <summary>
	/// page -1 and an empty designUID leave those fields out. For example GetUserChallenges(10,
	/// loc, r) sends perPage=10 with no page; passing page 2 adds page=2.
	/// </summary>
	public void GetUserChallenges(int perPage, ChallengeManager.ChallengeLocation challengeLocation, GameObject pReceiver, int page = -1, string designUID = "") {
		WWWForm form = new WWWForm();

		string token = GetToken(false);
		string pw = this.m_sSessionToken;

		form.AddField("username", this.m_sUsername);
		form.AddField("password", pw);
		form.AddField("token", token);
		form.AddField("user_id", this.m_nUserID);
		form.AddField("version", this.appVersion);
		form.AddField("perPage", perPage);
		if (page != -1) {
			form.AddField("page", page);
		}
		if (designUID != "") {
			form.AddField("designUID", designUID);
		}
		form.AddField("language", LanguageManager.Instance.CurrentlyLoadedCulture.languageCode);
		form.AddField("challengeType", (int) challengeLocation);
		form.AddField("method", "GetUserChallenges");
		StartCoroutine(PerformQuery(m_sServiceUrl, form, "GetUserChallenges", pReceiver));
	}

	/// <summary>
	/// lookingForId is not put in the form; it is turned into a string and given to PerformQuery as
	/// its last argument, or null when it is -1. For example lookingForId 57 passes "57".
	/// </summary>
	public void GetPathChallenges(GameObject pReceiver, int lookingForId = -1) {
		WWWForm form = new WWWForm();

		string token = GetToken(false);
		string pw = this.m_sSessionToken;

		form.AddField("username", this.m_sUsername);
		form.AddField("password", pw);
		form.AddField("token", token);
		form.AddField("user_id", this.m_nUserID);
		form.AddField("version", this.appVersion);
		form.AddField("language", LanguageManager.Instance.CurrentlyLoadedCulture.languageCode);
		form.AddField("method", "GetPathChallenges");
		StartCoroutine(PerformQuery(m_sServiceUrl, form, "GetPathChallenges", pReceiver, 20, 3, lookingForId != -1 ? lookingForId.ToString() : null));
	}

    /// <summary>
    /// The id key is "challengeID" with capital ID, unlike "challengeId" in the challenge calls
    /// above.
    /// </summary>
    public void GetQuizData(int challengeID, GameObject receiver) {
        WWWForm form = new WWWForm();

        string token = GetToken(false);
        string pw = this.m_sSessionToken;

        form.AddField("username", this.m_sUsername);
        form.AddField("password", pw);
        form.AddField("token", token);
        form.AddField("user_id", this.m_nUserID);
        form.AddField("challengeID", challengeID);
        form.AddField("method", "GetQuizData");
        StartCoroutine(PerformQuery(m_sServiceUrl, form, "GetQuizData", receiver));
    }

    /// <summary>
    /// Sends one answer for one question; both ids use the capital "ID" spelling.
    /// </summary>
    public void SubmitQuizAnswer(int answerID, int questionID, GameObject receiver) {
        WWWForm form = new WWWForm();

        string token = GetToken(false);
        string pw = this.m_sSessionToken;

        form.AddField("username", this.m_sUsername);
        form.AddField("password", pw);
        form.AddField("token", token);
        form.AddField("user_id", this.m_nUserID);
        form.AddField("answerID", answerID);
        form.AddField("questionID", questionID);
        form.AddField("method", "SubmitQuizAnswer");
        StartCoroutine(PerformQuery(m_sServiceUrl, form, "SubmitQuizAnswer", receiver));
    }

	/// <summary>
	/// Asks for a dialogue file newer than modifiedUTC. The timestamp is formatted with
	/// TIMESTAMP_FORMAT, and the language goes under "languageCode" rather than the "language" key
	/// used elsewhere.
	/// </summary>
	public void GetUpdatedDialogue(string dialogueFileName, DateTime modifiedUTC, GameObject pReceiver) {
		WWWForm form = new WWWForm();

		string token = GetToken(false);
		string pw = this.m_sSessionToken;

		form.AddField("username", this.m_sUsername);
		form.AddField("password", pw);
		form.AddField("token", token);
		form.AddField("user_id", this.m_nUserID);
		form.AddField("version", this.appVersion);
		form.AddField("dialogueFileName", dialogueFileName);
		form.AddField("modifiedUTC", modifiedUTC.ToString(TIMESTAMP_FORMAT));
		form.AddField("languageCode", LanguageManager.Instance.CurrentlyLoadedCulture.languageCode);
		form.AddField("method", "GetUpdatedDialogue");
		StartCoroutine(PerformQuery(m_sServiceUrl, form, "GetUpdatedDialogue", pReceiver));
	}

	/// <summary>
	/// Anonymous reports are allowed: credentials are added only when logged in. Email and message
	/// are left out when null or empty.
	/// </summary>
	public void ReportAbuse(int nType, string sEmail, string sMessage, string sAssetID, int nAssetType, GameObject pReceiver)
    {
        WWWForm form = new WWWForm();

		if (m_bIsLoggedIn)
		{
			string token = GetToken(false);
			string pw = this.m_sSessionToken;

			form.AddField("username", this.m_sUsername);
			form.AddField("password", pw);
			form.AddField("token", token);
			form.AddField("user_id", this.m_nUserID);
		}

        form.AddField("type", nType);
        if (!string.IsNullOrEmpty(sEmail))
        {
            form.AddField("email", sEmail);
        }
        if (!string.IsNullOrEmpty(sMessage))
        {
            form.AddField("message", sMessage);
        }
        // AssetType is sent only together with AssetUID, so nAssetType is ignored when no asset id
        // is given.
        if (!string.IsNullOrEmpty(sAssetID))
        {
            form.AddField("AssetUID", sAssetID);
            form.AddField("AssetType", nAssetType);
        }
        form.AddField("method", "ReportAbuse");
        StartCoroutine(PerformQuery(m_sServiceUrl, form, "ReportAbuse", pReceiver));
    }

    /// <summary>
    /// A logged-in user sends credentials but no user_id and no email; a guest sends the email
    /// instead. type and message are sent in both cases.
    /// </summary>
    public void SendQuestion(int nType, string sEmail, string sMessage, string sDesignID, GameObject pReceiver)
    {
        WWWForm form = new WWWForm();

		if (m_bIsLoggedIn)
		{
			string token = GetToken(false);
			string pw = this.m_sSessionToken;

			form.AddField("username", this.m_sUsername);
			form.AddField("password", pw);
			form.AddField("token", token);
		} else {
			form.AddField("email", sEmail);
		}
        form.AddField("type", nType);
        form.AddField("message", sMessage);
        // DesignUID is added only when sDesignID is not the empty string.
        if (sDesignID != "")
        {
            form.AddField("DesignUID", sDesignID);
        }
        form.AddField("method", "SendQuestion");
        StartCoroutine(PerformQuery(m_sServiceUrl, form, "SendQuestion", pReceiver));
    }

    /// <summary>
    /// Subject and message are sent in every case; credentials and user id only when logged in.
    /// </summary>
    public void SendNotification(string sSubject, string sMessage, GameObject pReceiver)
    {
        WWWForm form = new WWWForm();

		if (m_bIsLoggedIn)
		{
			string token = GetToken(false);
			string pw = this.m_sSessionToken;

			form.AddField("username", this.m_sUsername);
			form.AddField("password", pw);
			form.AddField("token", token);
            form.AddField("user_id", this.m_nUserID);
		}

        form.AddField("subject", sSubject);
        form.AddField("message", sMessage);
        form.AddField("method", "SendNotification");
        StartCoroutine(PerformQuery(m_sServiceUrl, form, "SendNotification", pReceiver));
    }

    /// <summary>
    /// Username and both tokens are sent even when logged out; only user_id depends on
    /// m_bIsLoggedIn. The banComments field is sent as 1 when the flag is set and left out
    /// otherwise.
    /// </summary>
    public void CheckGroupNotifications(GameObject pReceiver)
    {
        WWWForm form = new WWWForm();

        string token = GetToken(false);
        string pw = this.m_sSessionToken;

        form.AddField("username", this.m_sUsername);
        if (m_bIsLoggedIn)
        {
	        form.AddField("user_id", this.m_nUserID);
        }
        form.AddField("password", pw);
        form.AddField("token", token);
        if (banComments)
        {
	        form.AddField("banComments", 1);
        }
        form.AddField("method", "CheckGroupNotifications");
        StartCoroutine(PerformQuery(m_sServiceUrl, form, "CheckGroupNotifications", pReceiver));
    }

    /// <summary>
    /// Pages through one notification group with offset and limit; the banComments rule matches
    /// CheckGroupNotifications.
    /// </summary>
    public void GetGroupNotifications(int groupNum, int offset, int limit, GameObject pReceiver)
    {
        WWWForm form = new WWWForm();
        
        string token = GetToken(false);
        string pw = this.m_sSessionToken;

        form.AddField("username", this.m_sUsername);
        if (m_bIsLoggedIn)
        {
	        form.AddField("user_id", this.m_nUserID);
        }
        form.AddField("password", pw);
        form.AddField("token", token);
        form.AddField("version", this.appVersion);
        form.AddField("groupNum", groupNum);
        form.AddField("offset", offset);
        form.AddField("limit", limit);
        if (banComments)
        {
	        form.AddField("banComments", 1);
        }
        form.AddField("method", "GetGroupNotifications");
        StartCoroutine(PerformQuery(m_sServiceUrl, form, "GetGroupNotifications", pReceiver));
    }

    /// <summary>
    /// Claims the reward of one group notification; rewardType is passed through as given.
    /// </summary>
    public void ConsumeGroupNotificationReward(int groupNotificationId, int rewardType, GameObject pReceiver)
    {
        WWWForm form = new WWWForm();
        
        string token = GetToken(false);
        string pw = this.m_sSessionToken;

        form.AddField("username", this.m_sUsername);
        if (m_bIsLoggedIn)
        {
	        form.AddField("user_id", this.m_nUserID);
        }
        form.AddField("password", pw);
        form.AddField("token", token);
        form.AddField("rewardType", rewardType);
        form.AddField("groupNotificationId", groupNotificationId);
        form.AddField("method", "ConsumeGroupNotificationReward");
        StartCoroutine(PerformQuery(m_sServiceUrl, form, "ConsumeGroupNotificationReward", pReceiver));
    }

    /// <summary>
    /// Marks one notification read and includes the app version, unlike the reward call above.
    /// </summary>
    public void MarkGroupNotificationAsRead(int groupNotificationId, GameObject pReceiver)
    {
        WWWForm form = new WWWForm();
        
        string token = GetToken(false);
        string pw = this.m_sSessionToken;

        form.AddField("username", this.m_sUsername);
        if (m_bIsLoggedIn)
        {
	        form.AddField("user_id", this.m_nUserID);
        }
        form.AddField("password", pw);
        form.AddField("token", token);
        form.AddField("version", this.appVersion);
        form.AddField("groupNotificationId", groupNotificationId);
        form.AddField("method", "MarkGroupNotificationAsRead");
        StartCoroutine(PerformQuery(m_sServiceUrl, form, "MarkGroupNotificationAsRead", pReceiver));
    }

    /// <summary>
    /// targetId is sent as a string. findMostRecent adds the field as 1 only when true, and
    /// otherwise sends nothing.
    /// </summary>
    public void GetSelectedGroupNotificationInfo(string groupType, string targetId, int offset, int limit, bool findMostRecent, GameObject pReceiver)
    {
        WWWForm form = new WWWForm();
        
        string token = GetToken(false);
        string pw = this.m_sSessionToken;

        form.AddField("username", this.m_sUsername);
        if (m_bIsLoggedIn)
        {
	        form.AddField("user_id", this.m_nUserID);
        }
        form.AddField("password", pw);
        form.AddField("token", token);
        form.AddField("version", this.appVersion);
        form.AddField("groupType", groupType);
        form.AddField("targetId", targetId);
        form.AddField("offset", offset);
        form.AddField("limit", limit);
        if (findMostRecent)
        {
	        form.AddField("findMostRecent", 1);
        }
        form.AddField("method", "GetSelectedGroupNotificationInfo");
        StartCoroutine(PerformQuery(m_sServiceUrl, form, "GetSelectedGroupNotificationInfo", pReceiver));
    }

    /// <summary>
    /// Passes a null receiver to PerformQuery. viewed is always sent, as 1 or 0, unlike the flags
    /// elsewhere that are dropped when false.
    /// </summary>
    public void CloseInAppNotification(int notification_id, bool wasViewed = false)
    {
        string token = GetToken(false);
        string pw = this.m_sSessionToken;
        WWWForm form = new WWWForm();
        form.AddField("username", this.m_sUsername);
        form.AddField("password", pw);
        form.AddField("token", token);
        if (m_bIsLoggedIn)
        {
	        form.AddField("user_id", this.m_nUserID);
        }
        form.AddField("notification_id", notification_id);
        form.AddField("viewed", wasViewed ? 1 : 0);
        form.AddField("method", "CloseInAppNotification");
        StartCoroutine(PerformQuery(m_sServiceUrl, form, "CloseInAppNotification", null));
    }

    /// <summary>
    /// idsToClose must not be null, since Select throws on a null source. The ids are joined with
    /// commas, so {3, 7, 12} becomes "3,7,12", and an empty array sends an empty string.
    /// </summary>
    public void CloseNewsForUser(int[] idsToClose)
    {
        string token = GetToken(false);
        string pw = this.m_sSessionToken;
        WWWForm form = new WWWForm();
        form.AddField("username", this.m_sUsername);
        form.AddField("password", pw);
        form.AddField("token", token);
        if (m_bIsLoggedIn)
        {
	        form.AddField("user_id", this.m_nUserID);
        }
        string strIdsToClose = string.Join(",", idsToClose.Select(p => p.ToString()).ToArray());
		form.AddField("idsToClose", strIdsToClose);
        form.AddField("method", "CloseNewsForUser");
        StartCoroutine(PerformQuery(m_sServiceUrl, form, "CloseNewsForUser", null));
    }

	/// <summary>
	/// Sends a fixed user_promised value of 1 with a null receiver.
	/// </summary>
	public void UserPromised() {
		string token = GetToken(false);
		string pw = this.m_sSessionToken;
		
		WWWForm form = new WWWForm();
		form.AddField("username", this.m_sUsername);
		form.AddField("password", pw);
		form.AddField("token", token);
		if (m_bIsLoggedIn)
		{
			form.AddField("user_id", this.m_nUserID);
		}
		form.AddField("user_promised", 1);
		form.AddField("method", "UserPromised");
		StartCoroutine(PerformQuery(m_sServiceUrl, form, "UserPromised", null));
	}

	/// <summary>
	/// Reads the waitingMissions field when called and sends it joined with commas, for example
	/// missions 2 and 5 become "2,5". Later changes to the field need another call.
	/// </summary>
	public void UpdateWaitingMissions() {
		string token = GetToken(false);
		string pw = this.m_sSessionToken;

		string strWaitingMissions = string.Join(",", waitingMissions.Select(p => p.ToString()).ToArray());
		
		WWWForm form = new WWWForm();
		form.AddField("username", this.m_sUsername);
		form.AddField("password", pw);
		form.AddField("token", token);
		if (m_bIsLoggedIn)
		{
			form.AddField("user_id", this.m_nUserID);
		}
		form.AddField("waiting_missions", strWaitingMissions);
		form.AddField("method", "UpdateWaitingMissions");
		StartCoroutine(PerformQuery(m_sServiceUrl, form, "UpdateWaitingMissions", null));
	}

	/// <summary>
	/// Sends only the method name, with no username, tokens or user id, and a null receiver.
	/// </summary>
	public void GetShouldCensor() {
		WWWForm form = new WWWForm();
		
		form.AddField("method", "GetShouldCensor");
		StartCoroutine(PerformQuery(m_sServiceUrl, form, "GetShouldCensor", null));
	}

	/// <summary>
	/// educator is sent as 1 only when true. extra_notes is dropped only when it is exactly the
	/// empty string; the contact and school fields are sent in every case.
	/// </summary>
	public void SendSchoolDetails(bool educator, string contactName, string contactEmail, string schoolName, string extraNotes, GameObject pReceiver)
    {
        WWWForm form = new WWWForm();

        string token = GetToken(false);
        string pw = this.m_sSessionToken;

        form.AddField("username", this.m_sUsername);
        if (m_bIsLoggedIn)
        {
	        form.AddField("user_id", this.m_nUserID);
        }
        form.AddField("password", pw);
        form.AddField("token", token);
        form.AddField("version", this.appVersion);
        form.AddField("method", "SendSchoolDetails");
        if (educator) {
	        form.AddField("educator", 1);
        }
        form.AddField("contact_name", contactName);
        form.AddField("contact_email", contactEmail);
        form.AddField("school_name", schoolName);
        if (extraNotes != string.Empty) {
	        form.AddField("extra_notes", extraNotes);
        }
        StartCoroutine(PerformQuery(m_sServiceUrl, form, "SendSchoolDetails", pReceiver));
    }

    /// <summary>
    /// Uses capitalised keys "Description" and "DesignUID", unlike the lowercase keys in most other
    /// calls.
    /// </summary>
    public void ShareOnActivityFeed(string description, string designUID, GameObject pReceiver)
    {
        WWWForm form = new WWWForm();

        string token = GetToken(false);
        string pw = this.m_sSessionToken;

        form.AddField("username", this.m_sUsername);
        if (m_bIsLoggedIn)
        {
	        form.AddField("user_id", this.m_nUserID);
        }
        form.AddField("password", pw);
        form.AddField("token", token);
        form.AddField("version", this.appVersion);
        form.AddField("method", "ShareOnActivityFeed");
        form.AddField("Description", description);
        form.AddField("DesignUID", designUID);
        StartCoroutine(PerformQuery(m_sServiceUrl, form, "ShareOnActivityFeed", pReceiver));
    }

    /// <summary>
    /// The design id goes under the lowercase key "uid" here, while the slicing call below uses
    /// "DesignUID".
    /// </summary>
    public void GetTimeUntilDesignSliced(string uid, GameObject pReceiver)
    {
        WWWForm form = new WWWForm();

        string token = GetToken(false);
        string pw = this.m_sSessionToken;

        form.AddField("username", this.m_sUsername);
        if (m_bIsLoggedIn)
        {
	        form.AddField("user_id", this.m_nUserID);
        }
        form.AddField("password", pw);
        form.AddField("token", token);
        form.AddField("uid", uid);
        form.AddField("method", "GetTimeUntilDesignSliced");
        StartCoroutine(PerformQuery(m_sServiceUrl, form, "GetTimeUntilDesignSliced", pReceiver));
    }

    /// <summary>
    /// pReceiver defaults to null, so the slicing request can be started without one.
    /// </summary>
    public void SliceDesignForPrinting(string sDesignUID, float speedQuality, float strength, bool generateSupports, string currentPrinter, GameObject pReceiver = null)
    {
        WWWForm form = new WWWForm();

        string token = GetToken(false);
        string pw = this.m_sSessionToken;

        form.AddField("username", this.m_sUsername);
        if (m_bIsLoggedIn)
        {
	        form.AddField("user_id", this.m_nUserID);
        }
        form.AddField("password", pw);
        form.AddField("token", token);
        form.AddField("version", this.appVersion);
        form.AddField("method", "SliceDesignForPrinting");
        form.AddField("DesignUID", sDesignUID);
        // The floats are turned into strings with the invariant culture, so the decimal separator
        // is the same on every device, for example "0.5".
        form.AddField("SpeedQuality", speedQuality.ToString(CultureInfo.InvariantCulture));
        form.AddField("Strength", strength.ToString(CultureInfo.InvariantCulture));
        // GenerateSupports is sent as 1 or 0 in every case.
        form.AddField("GenerateSupports", generateSupports ? 1 : 0);
        // The printer name is sent exactly as given.
        form.AddField("printer", currentPrinter);
        StartCoroutine(PerformQuery(m_sServiceUrl, form, "SliceDesignForPrinting", pReceiver));
    }

    #endregion
}
