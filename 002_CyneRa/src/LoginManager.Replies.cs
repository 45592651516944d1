/*
 * Handles decoded server replies for the login flow, choosing what to do from the reply's
 * "request_type" entry and its integer "result" entry. HandleReplies branches on the request type:
 * random username suggestions, single sign-on pre-login steps that open a web view and remember a
 * pending identifier, QR group login, real-name submission, follow search, account-link replies
 * and generic login replies. Failed logins are sent to retries, sync-popup callbacks or error UI
 * according to error keys and message text. Successful logins promote the pending sign-on
 * identifier, then copy profile, permissions, level, categories and roster data into the shared
 * singletons (SocialManager, UserSettings, ChallengeManager and others) and persist parts of it to
 * PlayerPrefs. Several early returns end the success path when a sync popup, an open checkpoint or
 * the settings screen consumes the reply.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using SmartLocalization;
using System.Linq;
using CyneRa.OAuth2;
using DG.Tweening;
using DataModel;

	public partial class LoginManager : MonoBehaviour {
		/// <summary>
		/// Expects aData to hold "request_type" as a string; nearly every branch also casts
		/// aData["result"] straight to int, so a reply without that key throws KeyNotFoundException
		/// and a non-int value throws InvalidCastException. The branches form one else-if chain, so
		/// each reply runs exactly one of them, and the first match in source order wins.
		/// </summary>
		private void HandleReplies(Dictionary<string, object> aData)
		{
			// Despite its name, this holds the request type the reply answers, such as "LoginUser"
			// or "CleverPreLogin"; the success flag lives in aData["result"].
			string result = (string)aData["request_type"];
            // Replies to "CreateAccount" match nothing here, so they pass through the method
            // without any effect.
            if (result != "CreateAccount")
            {
                // A suggested username has two possible consumers: the sync-user popup while a
                // sync is running, otherwise the new-user username panel.
                if (result == "GetRandomUsername")
                {
                    // While syncing, a reply that arrives after the popup was closed is dropped,
                    // because the popup reference is null.
                    if (SocialManager.Instance.syncInProgress)
                    {
                        if (PopupManager.Instance.currentSyncUserPopup != null)
                        {
                            // Only result 1 fills the popup; if the reply reports success but has
                            // no "randomUsername", the popup is left unchanged and shows no error.
                            if ((int)aData["result"] == 1)
                            {
                                if (aData.ContainsKey("randomUsername"))
                                {
                                    PopupManager.Instance.currentSyncUserPopup.SetRandomisedName((string)aData["randomUsername"]);

                                }
                            }
                            else
                            {
                                PopupManager.Instance.currentSyncUserPopup.ShowError();
                            }
                        }
                    }
                    else
                    {
                        // visibleIdx picks which copy of each parallel UI array is on screen, and
                        // every indexed widget in this method relies on it. The input is filled
                        // only while the username panel is visible.
                        if (usernamePanel.activeSelf)
                        {
                            if (aData.ContainsKey("randomUsername"))
                            {
                                newUsernameInput [visibleIdx].value = (string)aData ["randomUsername"];
                            }
                        }
                        // The spinner is turned off on every outcome, including a failed request
                        // or one with no suggestion, so it cannot stay spinning.
                        newUserLoadingIndicator [visibleIdx].SetActive (false);
                    }
                }
                else if (result == "SchoologyAuthPreLogin")
                {
                    // This pre-login step never reads aData["result"]; a reply without
                    // "request_token" does nothing, and the loading indicator stays as it was.
                    if (aData.ContainsKey("request_token"))
                    {
                        // This temporary token is kept until a later successful login, where the
                        // pending-identifier chain copies it into m_sOauthToken and saves it under
                        // "schoologyToken".
                        SocialManager.Instance.pendingOauthToken = (string)aData["request_token"];
                        // Every "http:" in the callback is replaced with "https:", so a server
                        // address configured with plain http still yields a secure callback.
                        string oauthCallback = SocialManager.Instance.m_sApplicationServerAddress + "soauth.php&oauth_token=" + aData["request_token"];
                        oauthCallback = oauthCallback.Replace("http:", "https:");
                        // A "custom_url" in the reply replaces the default host.
                        string baseUrl = "https://app.schoology.com";
                        if (aData.ContainsKey("custom_url"))
                        {
                            baseUrl = (string)aData["custom_url"];

                        }
                        // The callback is escaped once more and appended after an already-encoded
                        // "destination" path, so it travels as a nested query value. A "school_id"
                        // adds a "school=<id>&" parameter before "destination"; without it the
                        // query begins directly with "destination=".
                        string theUrl = baseUrl + "/login/ldap?" + (aData.ContainsKey("school_id") ? "school=" + (string)aData["school_id"] + "&" : "") + "destination=oauth%2Fauthorize%2F%3Foauth_callback=" + UnityEngine.Networking.UnityWebRequest.EscapeURL(oauthCallback);

                        Debug.Log("Schoology url : " + baseUrl);

                        UserSettings.Instance.ShowWebView (theUrl);

                        // During an open challenge checkpoint, only the checkpoint's "do you use"
                        // panel is hidden and the shared loading indicator is left on; otherwise
                        // the indicator is hidden.
                        if (ChallengeManager.Instance != null && ChallengeManager.CheckpointActive)
                        {
                            ChallengeManager.Instance.checkpointDoYouUse.SetActive(false);
                        }
                        else
                        {
                            HideLoadingIndicator();
                        }
                    }
                }
                else if (result == "CleverPreLogin")
                {
                    // On success the sign-in page URL and a UID arrive together. The UID is held
                    // as pending until the login reply that follows.
                    if ((int)aData["result"] == 1)
                    {
                        string cleverUrl = (string)aData["url"];
                        // pendingCleverUID is promoted to m_cleverUID and saved under "cleverUID"
                        // once the matching login succeeds.
                        SocialManager.Instance.pendingCleverUID = (string)aData["uid"];

                        if (ChallengeManager.Instance != null && ChallengeManager.CheckpointActive)
                        {
                            ChallengeManager.Instance.checkpointDoYouUse.SetActive(false);
                        }
                        else
                        {
                            HideLoadingIndicator();
                        }

                        UserSettings.Instance.ShowWebView(cleverUrl);
                    }
                    else
                    {
                        // Any result other than 1 shows a localized connection-error popup;
                        // nothing pending is stored.
                        PopupManager.Instance.ShowInfoPopup(LanguageManager.Instance.GetTextValue("ConnectionErrorTitle"), LanguageManager.Instance.GetTextValue("ConnectionErrorTryAgain"), LanguageManager.Instance.GetTextValue("ButtonOk"));
                    }

                    // Runs after both outcomes, so the loading indicator ends up hidden even on
                    // the checkpoint path, where the block above only hid the panel.
                    HideLoadingIndicator();
                }
                else if (result == "MicrosoftPreLogin")
                {
                    // Same handshake as the Clever step: store the pending UID, open the returned
                    // URL in the web view, then hide the checkpoint panel or the loading
                    // indicator.
                    if ((int)aData["result"] == 1)
                    {
                        string microsoftUrl = (string)aData["url"];
                        // pendingMicrosoftUID is later promoted to m_microsoftUID under the
                        // "microsoftUID" preference.
                        SocialManager.Instance.pendingMicrosoftUID = (string)aData["uid"];
                        UserSettings.Instance.ShowWebView(microsoftUrl);

                        if (ChallengeManager.Instance != null && ChallengeManager.CheckpointActive)
                        {
                            ChallengeManager.Instance.checkpointDoYouUse.SetActive(false);
                        }
                        else
                        {
                            HideLoadingIndicator();
                        }
                    }
                    else
                    {
                        PopupManager.Instance.ShowInfoPopup(LanguageManager.Instance.GetTextValue("ConnectionErrorTitle"), LanguageManager.Instance.GetTextValue("ConnectionErrorTryAgain"), LanguageManager.Instance.GetTextValue("ButtonOk"));
                    }

                    // Hides the indicator on both outcomes, like the Clever step.
                    HideLoadingIndicator();
                }
                else if (result == "ApplePreLogin")
                {
                    // Same handshake again; the UID waits in pendingAppleUID until a successful
                    // login stores it as "appleUID".
                    if ((int)aData["result"] == 1)
                    {
                        string appleUrl = (string)aData["url"];
                        SocialManager.Instance.pendingAppleUID = (string)aData["uid"];
                        UserSettings.Instance.ShowWebView(appleUrl);

                        if (ChallengeManager.Instance != null && ChallengeManager.CheckpointActive)
                        {
                            ChallengeManager.Instance.checkpointDoYouUse.SetActive(false);
                        }
                        else
                        {
                            HideLoadingIndicator();
                        }
                    }
                    else
                    {
                        PopupManager.Instance.ShowInfoPopup(LanguageManager.Instance.GetTextValue("ConnectionErrorTitle"), LanguageManager.Instance.GetTextValue("ConnectionErrorTryAgain"), LanguageManager.Instance.GetTextValue("ButtonOk"));
                    }

                    // Hides the indicator on both outcomes.
                    HideLoadingIndicator();
                }
                else if (result == "UAEMOEPreLogin")
                {
                    // Same handshake; the UID waits in pendingUAEMOEUID until a successful login
                    // stores it as "uaemoeUID".
                    if ((int)aData["result"] == 1)
                    {
                        string uaemoeUrl = (string)aData["url"];
                        SocialManager.Instance.pendingUAEMOEUID = (string)aData["uid"];
                        UserSettings.Instance.ShowWebView(uaemoeUrl);

                        if (ChallengeManager.Instance != null && ChallengeManager.CheckpointActive)
                        {
                            ChallengeManager.Instance.checkpointDoYouUse.SetActive(false);
                        }
                        else
                        {
                            HideLoadingIndicator();
                        }
                    }
                    else
                    {
                        PopupManager.Instance.ShowInfoPopup(LanguageManager.Instance.GetTextValue("ConnectionErrorTitle"), LanguageManager.Instance.GetTextValue("ConnectionErrorTryAgain"), LanguageManager.Instance.GetTextValue("ButtonOk"));
                    }

                    // Hides the indicator on both outcomes.
                    HideLoadingIndicator();
                }
                else if (result == "GoogleAuthPreLogin")
                {
                    // Unlike the other providers, this reply sends its identifier under "uid_ref"
                    // rather than "uid".
                    if ((int)aData["result"] == 1)
                    {
                        string authUrl = (string)aData["url"];
                        SocialManager.Instance.pendingGoogleUID = (string)aData["uid_ref"];
                        // Only the checkpoint panel is touched here; the general indicator is
                        // hidden below for both outcomes.
                        if (ChallengeManager.Instance != null && ChallengeManager.CheckpointActive)
                        {
                            ChallengeManager.Instance.checkpointDoYouUse.SetActive(false);
                        }
                        UserSettings.Instance.ShowWebView(authUrl);
                    }
                    else
                    {
                        PopupManager.Instance.ShowInfoPopup(LanguageManager.Instance.GetTextValue("ConnectionErrorTitle"), LanguageManager.Instance.GetTextValue("ConnectionErrorTryAgain"), LanguageManager.Instance.GetTextValue("ButtonOk"));
                    }

                    HideLoadingIndicator();
                }
                else if (result == "LoginWithQR")
                {
                    // On success the reply carries the login username and password hash; a class
                    // QR code can also carry a "UserInfos" roster that turns on group login.
                    if ((int)aData["result"] == 1)
                    {
                        // The roster is built only when group mode is not already active, so a
                        // second QR login during an active group session keeps the existing
                        // student list.
                        if (SocialManager.Instance.m_bGroupLoginActive == false &&
                            aData.ContainsKey("UserInfos"))
                        {
                            Dictionary<string, object>[] userInfos = (Dictionary<string, object>[])aData["UserInfos"];
                            // The group credentials are copied from the current m_sUsername and
                            // m_sPassword before m_sPassword is overwritten further down, so they
                            // keep the values from before this QR login.
                            if (userInfos.Length > 0) {
                                SocialManager.Instance.studentDetailsList = new List<StudentDetails>();
                                SocialManager.Instance.m_bGroupLoginActive = true;
                                SocialManager.Instance.m_sGroupUsername = SocialManager.Instance.m_sUsername;
                                SocialManager.Instance.m_sGroupPassword = SocialManager.Instance.m_sPassword;
                            } else {
                                // An empty roster turns group mode off but does not replace
                                // studentDetailsList, so the loop and the sort below work on
                                // whatever list was already there.
                                SocialManager.Instance.m_bGroupLoginActive = false;
                            }

                            classNamesList = new List<string>();

                            foreach (Dictionary<string, object> userInfo in userInfos)
                            {
                                // Each roster entry must have UserUID, UserName, PictureUrl, Level
                                // and NumDesigns as strings; a missing key throws
                                // KeyNotFoundException.
                                string sUserUID = (string)userInfo["UserUID"];
                                string sUserName = (string)userInfo["UserName"];
                                string sUserPictureURL = (string)userInfo["PictureUrl"];
                                string sLevel = (string)userInfo["Level"];
                                string sNumDesigns = (string)userInfo["NumDesigns"];

                                // An entry without "CategoryName" takes the class of the first
                                // student already in the list, or "" if the list is still empty.
                                // Example: entries A with "Red" and then B with no category give B
                                // the class "Red".
                                string className = userInfo.ContainsKey("CategoryName") ? (string)userInfo["CategoryName"] : (SocialManager.Instance.studentDetailsList.Count > 0 ? SocialManager.Instance.studentDetailsList[0].className : "");

                                StudentDetails studentDetails = new StudentDetails(sUserUID, sUserName, sUserPictureURL, sLevel, sNumDesigns, className);
                                SocialManager.Instance.studentDetailsList.Add(studentDetails);

                                // classNamesList gets each distinct non-empty class name once;
                                // empty names are left out.
                                if (!string.IsNullOrEmpty(className) && !classNamesList.Contains(className))
                                {
                                    classNamesList.Add(className);
                                }
                            }

                            // Both lists are replaced by sorted copies: students ordered by user
                            // name, class names alphabetically.
                            SocialManager.Instance.studentDetailsList = SocialManager.Instance.studentDetailsList.OrderBy(s => s.userName).ToList();
                            classNamesList = classNamesList.OrderBy(s => s).ToList();
                        }

                        string sUsername = (string)aData["username"];
                        string scPasswordhash = (string)aData["password"];
                        // The returned password is stored before LoginUser is called, so the login
                        // request uses it; the login reply comes back into this method under a
                        // login request type.
                        SocialManager.Instance.m_sPassword = scPasswordhash;
                        SocialManager.Instance.LoginUser(sUsername, gameObject, null, "", "", true);
                    }
                    else
                    {
                        // On failure the QR panel closes. The checkpoint receives a negative
                        // class-code response; otherwise the login step 1 screen returns with an
                        // invalid-QR speech bubble.
                        qrUIPanel.SetActive(false);
                        if (ChallengeManager.Instance != null && ChallengeManager.CheckpointActive)
                        {
                            ChallengeManager.Instance.ClassCodeResponse(false);
                        }
                        else
                        {
                            HideLoadingIndicator();
                            loginStep1.SetActive(true);

                            string errorMessage = LanguageManager.Instance.GetTextValue("MaskedMakerInvalidQr");
                            MaskedMakers.Instance.SaySomething(LanguageManager.Instance.GetTextValue("PopupTitleStlDownload"),
                                errorMessage);
                        }
                    }
                }
                else if (result == "SubmitRealNameAndGrade")
                {
                    // "curriculum" arrives as a string and is parsed with int.Parse, which throws
                    // on a non-numeric value. It is saved both on SocialManager and in the
                    // persisted local user info.
                    if ((int)aData["result"] == 1)
                    {
                        int curriculum = int.Parse((string) aData["curriculum"]);

                        SocialManager.Instance.curriculum = curriculum;
                        SocialManager.Instance.localUserInfo.curriculum = SocialManager.Instance.curriculum;
                        SocialManager.Instance.localUserInfo.Save();

                        realNamePanel.SetActive(false);
                        // The checkpoint's real-name panel is hidden whenever ChallengeManager
                        // exists, whether or not a checkpoint is active.
                        if (ChallengeManager.Instance != null)
                        {
                            ChallengeManager.Instance.checkpointRealNamePanel.SetActive(false);
                        }
                        
                        // During account creation, finishing the real-name step completes creation
                        // through OnCreatedUser.
                        if (creatingUser)
                        {
                            OnCreatedUser();
                        }
                        else
                        {
                            // Outside creation, an active checkpoint is closed; if the home menu's
                            // challenge tab is selected, the player is taken on to the curriculum
                            // challenges.
                            if (ChallengeManager.Instance != null && ChallengeManager.CheckpointActive)
                            {
                                ChallengeManager.Instance.CloseCheckpoint();

                                if (HomeMenu.Instance != null && HomeMenu.Instance.challengeTab.isSelected)
                                {
                                    ChallengeManager.Instance.EnterCurriculumChallenges();
                                }
                            }
                        }
                    }
                    else
                    {
                        // A failed submission only stops the spinner, leaving the real-name panel
                        // open so the user can try again.
                        if (ChallengeManager.Instance != null && ChallengeManager.CheckpointActive)
                        {
                            ChallengeManager.Instance.checkpointRealNameLoadingIndicator[visibleIdx].SetActive(false);
                        }
                        else
                        {
                            realNameLoadingIndicator[visibleIdx].SetActive(false);
                        }
                    }
                }
                else if (result == "SearchForUserAndFollow")
                {
                    // The spinner and the search button's collider are reset before the result is
                    // checked, so the button works again after either outcome.
                    parentUsernameSearchLoadingIndicator[visibleIdx].SetActive(false);
                    parentUsernameSearchButton[visibleIdx].GetComponent<Collider>().enabled = true;

                    if ((int)aData["result"] == 1)
                    {
                        // On success the search box is cleared and the "you are following" panel
                        // is shown the first time a user is followed.
                        parentUsernameSearchInput[visibleIdx].value = string.Empty;

                        string followedUsername = (string) aData["followedUsername"];

                        if (!youAreFollowingPanel[visibleIdx].activeSelf)
                        {
                            youAreFollowingPanel[visibleIdx].SetActive(true);
                        }

                        // Adds one label row per followed user and re-lays out the grid; nothing
                        // here checks whether the name is already listed.
                        NGUITools.AddChild(followingUsersGrid[visibleIdx].gameObject, followingUsernamePrefab[visibleIdx])
                            .GetComponent<UILabel>().text = followedUsername;
                        followingUsersGrid[visibleIdx].Reposition();
                    }
                    else
                    {
                        // A failed search shows a speech bubble and turns on the not-found error
                        // object.
                        MaskedMakers.Instance.SaySomething(LanguageManager.Instance.GetTextValue("PopupTitleStlDownload"), "There's nobody with that username!");
                        followUsernameNotFoundError[visibleIdx].SetActive(true);
                    }
                }
                else if (SocialManager.Instance.IsValid3rdPartyLoginMethod(result) &&
                         (aData.ContainsKey("linked_user_id") || aData.ContainsKey("other_user_linked")))
                {
                    // Reached only for third-party login methods whose reply carries
                    // "linked_user_id" or "other_user_linked"; other third-party replies fall
                    // through to the general login branch. Outside a sync the loading indicator is
                    // hidden; during a sync the editor hero and the design loading indicator are
                    // hidden.
                    if (!SocialManager.Instance.syncInProgress)
                    {
                        HideLoadingIndicator();
                    }
                    else
                    {
                        if (DesignManager.Instance != null)
                        {
                            ReferenceManagerSplash.Instance.editorHero.gameObject.SetActive(false);
                            DesignManager.Instance.HideLoadingIndicator();
                        }
                    }

                    if (aData.ContainsKey("user_email"))
                    {
                        SocialManager.Instance.teacherEmail = (string)aData["user_email"];
                    }

                    // Teacher status comes from whether the "is_teacher" key is present; its value
                    // is never read.
                    SocialManager.Instance.isTeacher = aData.ContainsKey("is_teacher");

                    // Three outcomes: a link result with success, a conflict where another user is
                    // already linked (result 0), or anything else, which shows the generic OAuth
                    // error popup.
                    if (aData.ContainsKey("linked_user_id") && (int)aData["result"] == 1)
                    {
                        // A linked id of -1 ends a running sync with an "Unable to login" popup;
                        // outside a sync it starts the create-user coroutine with the request type
                        // and reply data.
                        if ((int)aData["linked_user_id"] == -1) // means user not linked, or just linked to teacher
                        {
                            if (SocialManager.Instance.syncInProgress)
                            {
                                SocialManager.Instance.syncInProgress = false;
                                ReferenceManagerSplash.Instance.editorHero.gameObject.SetActive(true);

                                // The popup names the account email when the reply has one,
                                // otherwise "SSO".
                                string thirdPartyName =
                                    aData.ContainsKey("user_email") ? (string) aData["user_email"] : "SSO";
                                PopupManager.Instance.ShowInfoPopup("Unable to login", "You don't have an account yet. Please logout and login again using your " + thirdPartyName + " account.", "OK", null, "", PopupType.message);
                            }
                            else
                            {
                                StartCoroutine(ShowCreateUserFlow(result, aData));
                            }
                        }
                        else
                        {
                            // A linked account found while the settings screen is open, for a
                            // request type starting with "LoginWithGoogle", completes linking from
                            // settings: the password hash is saved to PlayerPrefs and the Google
                            // link widgets switch to the linked state. Other cases change no UI
                            // here.
                            if (UserSettings.Instance.settingsSettings.activeSelf && result.StartsWith("LoginWithGoogle"))
                            {
                                PlayerPrefs.SetString("PasswordHash", (string) aData["password"]);
                                SocialManager.Instance.m_sPassword = (string) aData["password"];
                                PlayerPrefs.Save();

                                UserSettings.Instance.linkToGoogleButton.SetActive(false);
                                UserSettings.Instance.linkToGoogleLoading.SetActive(false);
                                UserSettings.Instance.alreadyLinkedToGoogle.SetActive(true);

                                HomeMenu.Instance.topBar.SetActive(true);
                                ReferenceManagerSplash.Instance.editorHero.gameObject.SetActive(true);
                            }
                        }
                    }
                    else if (aData.ContainsKey("other_user_linked") && (int)aData["result"] == 0)
                    {
                        // "linked_username" must be present in this case. It is shown by the
                        // checkpoint if active, otherwise by the settings screen if open; if
                        // neither is open, nothing is shown.
                        string linkedUsername = (string) aData["linked_username"];
                        if (ChallengeManager.CheckpointActive)
                        {
                            ChallengeManager.Instance.CheckpointUserLinkedError(linkedUsername);
                        }
                        else if (UserSettings.Instance.settingsSettings.activeSelf)
                        {
                            UserSettings.Instance.GoogleUserAlreadyLinked(linkedUsername);
                        }
                    }
                    else
                    {
                        // Any other combination of keys and result is treated as a malformed
                        // reply.
                        OAuth2Utils.ShowErrorPopup(string.Empty, string.Empty, "bad_response");
                    }
                }
                else if (aData.ContainsKey("existing_teacher_email") &&
                         SocialManager.Instance.IsValidLoginMethod(result))
                {
                    // Reached for login methods whose reply reports an existing teacher email,
                    // meaning the account must be created or chosen. Teacher status again depends
                    // only on the presence of "is_teacher".
                    SocialManager.Instance.teacherEmail = (string) aData["existing_teacher_email"];
                    SocialManager.Instance.isTeacher = aData.ContainsKey("is_teacher");

                    if (SocialManager.Instance.syncInProgress)
                    {
                        // Read before the popup check, so "user_name_suggestion" must be present
                        // whenever a sync is running.
                        var usernameSuggestion = (string) aData["user_name_suggestion"];
                        if (PopupManager.Instance.currentSyncUserPopup != null)
                        {
                            // The sync popup's failReason codes used in this method are: 0 for a
                            // taken username or a wrong password, 1 for user not found, 2 for this
                            // existing-teacher case, and -1 with success true for a completed
                            // login.
                            PopupManager.Instance.currentSyncUserPopup.LoginUserResponse(success:false, failReason:2, requestedUsername:string.Empty, suggestedUsername:usernameSuggestion);
                        }
                        else
                        {
                            // If the popup has been closed, the sync flag is cleared so later
                            // replies take the normal login paths.
                            SocialManager.Instance.syncInProgress = false;
                        }
                    }
                    else
                    {
                        StartCoroutine(ShowCreateUserFlow(result, aData));
                    }
                }
                else if (SocialManager.Instance.IsValidLoginMethod(result))
                {
                    // General login replies. The in-progress flag is cleared first; the
                    // token-error path below sets it again just before logging out.
                    SocialManager.Instance.m_bLoggingInOutInProgress = false;

                    string[] settings = {
                        "sendExceptions",
                        "sendExceptionLogs",
                        "sendLauncherLogs"
                    };

                    // Each diagnostic setting present in the reply is copied into PlayerPrefs; the
                    // value must be a boxed int or the cast throws.
                    foreach (string setting in settings) {
                        if (aData.ContainsKey(setting)) {
                            PlayerPrefs.SetInt(setting, (int) aData[setting]);
                            Debug.Log("Setting " + setting + " to " + ((int) aData[setting]).ToString());
                        }
                    }

					// Only 0 counts as failure; any other value, not just 1, takes the success
					// path in the else branch.
					if ((int)aData["result"] == 0) {
                        if (newUserLoadingIndicator [visibleIdx] != null) {
							newUserLoadingIndicator [visibleIdx].SetActive (false);
						}
						HideLoadingIndicator ();

						if (newUserLoadingIndicator != null && newUserLoadingIndicator[visibleIdx] != null) {
							newUserLoadingIndicator[visibleIdx].SetActive(false);
						}
						
						// A connection error marks the client offline and re-runs the submit
						// action for whichever screen is showing: the new-username panel or the
						// login button handler.
						if (aData.ContainsKey("connectionError"))
						{
							SocialManager.Instance.m_bIsConnectedToInternet = false;
							
							if (usernamePanel.activeSelf)
							{
								SubmitNewUsername();
							}
							else
							{
								OnLoginButtonPressed(null);
							}
						}
						else if (SocialManager.Instance.m_bGroupLoginActive && result == "CreateAccountWithUsername")
                        {
							popupCreateStudent.GetComponent<PopupCreateAccount>().ShowUsernameTakenError();
						} else if (aData.ContainsKey("UserLinked")) {
							// This reply uses "LinkedUsername", capitalized, unlike the
							// "linked_username" key read by the account-link branch above.
							string linkedUsername = (string)aData["LinkedUsername"];
							if (ChallengeManager.CheckpointActive) {
								ChallengeManager.Instance.CheckpointUserLinkedError(linkedUsername);
							} else if (UserSettings.Instance.settingsSettings.activeSelf) {
								UserSettings.Instance.GoogleUserAlreadyLinked(linkedUsername);
							}
						} else if (aData.ContainsKey("TokenError")) {
							// The in-progress flag is set before OnLoggedOut runs. The checkpoint
							// or settings UI is then reset, a popup appears only while online, and
							// the forced logout is logged as an analytics event.
							SocialManager.Instance.m_bLoggingInOutInProgress = true;

							SocialManager.Instance.OnLoggedOut();

							if (ChallengeManager.Instance != null && ChallengeManager.CheckpointActive)
							{
								ChallengeManager.Instance.checkpointDoYouUse.SetActive(false);
							}
							else if (UserSettings.Instance.settingsSettings.activeSelf)
							{
								UserSettings.Instance.linkToGoogleLoading.SetActive(false);
								UserSettings.Instance.linkToGoogleButton.SetActive(true);
								ReferenceManagerSplash.Instance.editorHero.gameObject.SetActive(true);
							}
							
							
							if (SocialManager.Instance.m_bIsConnectedToInternet)
							{
								ShowInfoPopup (LanguageManager.Instance.GetTextValue ("PopupTitle79"), LanguageManager.Instance.GetTextValue ("PopupContent73"));
							}
							AnalyticsManager.Instance.LogEvent ("User:LogOutDueToToken");
						} else if (aData.ContainsKey("UserDoesNotExist")) {
							// The popup appears only while online. If the sample web view exists,
							// it is logged out and the method returns at once.
							if (SocialManager.Instance.m_bIsConnectedToInternet)
							{
								ShowInfoPopup (LanguageManager.Instance.GetTextValue ("PopupTitleStlDownload"), LanguageManager.Instance.GetTextValue ("LoginAccountDoesntExistError"));
							}
							if (SampleWebView.Instance != null)
							{
                                SampleWebView.Instance.onLogOut();
                                return;
							}
						} else if (result == "CreateAccountWithUsername" && aData.ContainsKey("possibleTeacher")) {
							// A username creation that looks like a teacher account asks the user
							// to log in instead, cancels creation and drops any pending sign-on
							// identifiers.
							string information = LanguageManager.Instance.GetTextValue ("MMWantToLogIn");
							
							MaskedMakers.Instance.SaySomething (LanguageManager.Instance.GetTextValue ("PopupTitleStlDownload"), information);
							creatingUser = false;

							ClearPendingIDs();
						} else if (result == "LoginWithSchoology" && !aData.ContainsKey("schoology_error") && SocialManager.Instance.thirdPartyLoginAttempts < 5) {
							UserSettings.Instance.HideWebView(false);
							ShowLoadingIndicator();
							SocialManager.Instance.LoginWithSchoology (this.gameObject);
						} else if (result == "LoginWithClever" && !aData.ContainsKey("clever_error") && SocialManager.Instance.thirdPartyLoginAttempts < 5) {
							// Clever, Microsoft, Apple and UAEMOE retries show the checkpoint's
							// own loading indicators when a checkpoint is active; the Schoology
							// retry above always uses the general indicator.
							UserSettings.Instance.HideWebView(false);
                            if (ChallengeManager.Instance != null && ChallengeManager.CheckpointActive)
                            {
                                ChallengeManager.Instance.ToggleDoYouUseLoadingIndicators(true);
                            }
                            else
                            {
                                ShowLoadingIndicator();
                            }
							SocialManager.Instance.LoginWithClever (this.gameObject);
						} else if (result == "LoginWithMicrosoft" && !aData.ContainsKey("microsoft_error") && SocialManager.Instance.thirdPartyLoginAttempts < 5) {
							UserSettings.Instance.HideWebView(false);
                            if (ChallengeManager.Instance != null && ChallengeManager.CheckpointActive)
                            {
                                ChallengeManager.Instance.ToggleDoYouUseLoadingIndicators(true);
                            }
                            else
                            {
                                ShowLoadingIndicator();
                            }
							SocialManager.Instance.LoginWithMicrosoft(this.gameObject);
                        } else if (result == "LoginWithApple" && !aData.ContainsKey("apple_error") && SocialManager.Instance.thirdPartyLoginAttempts < 5) {
                            UserSettings.Instance.HideWebView(false);
                            if (ChallengeManager.Instance != null && ChallengeManager.CheckpointActive)
                            {
                                ChallengeManager.Instance.ToggleDoYouUseLoadingIndicators(true);
                            }
                            else
                            {
                                ShowLoadingIndicator();
                            }
                            SocialManager.Instance.LoginWithApple(gameObject);
                        } else if (result == "LoginWithUAEMOE" && !aData.ContainsKey("uaemoe_error") && SocialManager.Instance.thirdPartyLoginAttempts < 5) {
                            UserSettings.Instance.HideWebView(false);
                            if (ChallengeManager.Instance != null && ChallengeManager.CheckpointActive)
                            {
                                ChallengeManager.Instance.ToggleDoYouUseLoadingIndicators(true);
                            }
                            else
                            {
                                ShowLoadingIndicator();
                            }
                            Debug.Log("Retry " + SocialManager.Instance.thirdPartyLoginAttempts);
                            SocialManager.Instance.LoginWithUAEMOE(this.gameObject);
                        }
                        else {
							// Generic failure. Pending identifiers are dropped, and the message
							// shown is "msg", replaced by the localized text for "msgKey" when one
							// is given.
							ClearPendingIDs ();

							string informationMessage = aData.ContainsKey("msg") ? (string)aData ["msg"] : "";
							string informationMessageKey = aData.ContainsKey("msgKey") ? (string)aData ["msgKey"] : "";
							// The lowercase copy is taken from the raw "msg" before any
							// localization, so the text matches below test the server's wording,
							// not the translated one.
							string infoMessageLowerCase = informationMessage.ToLower();
							
							LanguageManager lm = LanguageManager.Instance;
							
							if (informationMessageKey != "" && lm != null) {
								informationMessage = lm.GetTextValue (informationMessageKey);
							}

							// A Microsoft error also logs the sample web view out, when one
							// exists.
							if (aData.ContainsKey("microsoft_error") && SampleWebView.Instance != null)
							{
								SampleWebView.Instance.onLogOut();
							}
							
							// With a checkpoint open, the error goes to the checkpoint: its
							// spinner stops, the "do you use" panel returns, and a popup shows the
							// message.
							if (ChallengeManager.Instance != null && ChallengeManager.CheckpointActive)
							{
								ChallengeManager.Instance.ToggleDoYouUseLoadingIndicators(false);
								ChallengeManager.Instance.checkpointDoYouUse.SetActive(true);
								PopupManager.Instance.ShowInfoPopup (lm.GetTextValue ("PopupTitle3"), informationMessage,
									lm.GetTextValue ("ButtonOk"), null, "", PopupType.message);
							}
							else if (SocialManager.Instance.syncInProgress && infoMessageLowerCase.Contains("account with selected username already exists in the database"))
							{
								// A username clash during a sync must carry "requested_username"
								// and "suggested_username", which are passed back to the sync
								// popup.
								var requestedUsername = (string) aData["requested_username"];
								var suggestedUsername = (string) aData["suggested_username"];
								if (PopupManager.Instance.currentSyncUserPopup != null)
								{
									PopupManager.Instance.currentSyncUserPopup.LoginUserResponse(false, 0, requestedUsername, suggestedUsername);
								}
								else
								{
									SocialManager.Instance.syncInProgress = false;
								}
							}
							else if (creatingUser && step1Msg != null) {
								// During account creation, creatingUser is cleared so a later
								// submission starts a fresh attempt.
								if (aData.ContainsKey("connectionError"))
								{
									return; 
								}
								
								creatingUser = false;
								// A taken username fills the input with the server's suggestion,
								// turns the header red, and shows the original name in the
								// subheader, wrapped in NGUI color tags in place of "<arg>".
								if (infoMessageLowerCase.Contains("account with selected username already exists in the database")) {
									
									string originalUsername = (string)aData["requested_username"];
									string fixedUsername =(string) aData["suggested_username"];
									
									newUserLoadingIndicator [visibleIdx].SetActive (false);
									usernameHeaderLabel[visibleIdx].text = LanguageManager.Instance.GetTextValue ("PopupTitleStlDownload");usernameHeaderLabel[visibleIdx].color = new Color (0.9372549f, 0.21568628f, 0.25882354f);
									usernameSubHeaderLabel[visibleIdx].text = LanguageManager.Instance.GetTextValue ("LoginUsernameSubHeaderTaken").Replace("<arg>", "[c][EF3742]"+originalUsername+"[-][/c]");
									newUsernameInput [visibleIdx].value = fixedUsername;
									
									// Any running tween on the question sprite is stopped and the
									// sprite reset to zero scale before growing to full size
									// again, so repeated clashes replay the pop-in animation.
									usernameQuestionSprite [visibleIdx].transform.localScale = Vector3.zero;
									iTween.Stop (usernameQuestionSprite [visibleIdx]);
									usernameQuestionSprite [visibleIdx].SetActive (true);
									iTween.ScaleTo (usernameQuestionSprite [visibleIdx], iTween.Hash ("scale", Vector3.one, "time", .5f, "easetype", "easeOutBack"));
									
									ReferenceManagerSplash.Instance.editorHero.GetComponent<Animator> ().CrossFade ("whatever", 0.25f);
									// The rejected name is kept in _originalUsername, and the
									// clash is logged to both analytics channels.
									_originalUsername = originalUsername;
									
									AnalyticsManager.Instance.LogUnityAnalyticsEvent("usernameWasTaken");
									AnalyticsManager.Instance.LogEvent ("User:Create:UsernameTaken");

								} else
								{
									ShowInfoPopup (LanguageManager.Instance.GetTextValue ("PopupTitle3"), informationMessage);
								}
							}
							else if (infoMessageLowerCase.Contains("password incorrect")) {
								// A wrong password is handled per context only for "LoginUser";
								// any other request type simply returns to the login screen.
								if (result == "LoginUser")
								{
									if (SocialManager.Instance.syncInProgress)
									{
										if (PopupManager.Instance.currentSyncUserPopup != null)
										{
											PopupManager.Instance.currentSyncUserPopup.LoginUserResponse(false,0);
										}
										else
										{
											SocialManager.Instance.syncInProgress = false;
										}
									}
									else if (loginStep1.activeSelf)
									{
										// An automatic login with a stale saved password drops
										// back to the login screen rather than showing an error.
										if (PlayerPrefs.GetInt("AutoLogin", 0) == 1)
										{
											ShowLoginScreen(false);
										} 
										else
										{
											// One fallback retry: if the hash tried was the hash
											// of the "DefaultHumanPassword" preference, the login
											// is retried with the hash of "DefaultUserPassword".
											// If that also fails, m_sPassword now differs from the
											// first hash, so the next reply shows the password
											// error and does not loop (unless the two preferences
											// hash alike).
											if (SocialManager.Instance.m_sPassword == SocialManager.Instance.GetMd5Hash(PlayerPrefs.GetString("DefaultHumanPassword")))
											{
												SocialManager.Instance.m_sPassword = SocialManager.Instance.GetMd5Hash(PlayerPrefs.GetString("DefaultUserPassword")); 
												ShowLoadingIndicator();
												SocialManager.Instance.LoginUser(usernameInputText, gameObject, null, "", "", true);	
											} 
											else 
											{
												loginPasswordError.SetActive(true);
											}
										}
									} 
									else if (SocialManager.Instance.m_bGroupLoginChosen) 
									{
										// In group mode, the password popup is reopened, and the
										// bool passed tells ShowUserPasswordPopup whether one
										// already exists.
										if (popupPasswordAsk != null) 
										{
											ShowUserPasswordPopup(true);
										} else 
										{
											ShowUserPasswordPopup(false);
										}
									}
									else
									{
										ShowLoginScreen(false);
									}
									
									AnalyticsManager.Instance.LogEvent ("User:Login:WrongPassword");
								}
								else
								{
									ShowLoginScreen(false);
								}
							}
							else if (infoMessageLowerCase.Contains("user cannot be found") && result == "LoginUser" && !loginStep1.activeSelf)
							{
								if (SocialManager.Instance.syncInProgress)
								{
									if (PopupManager.Instance.currentSyncUserPopup != null)
									{
										PopupManager.Instance.currentSyncUserPopup.LoginUserResponse(false,1);
									}
									else
									{
										SocialManager.Instance.syncInProgress = false;
									}
								}
								else
								{
									ShowLoginScreen(false);
								}
							} else if ((infoMessageLowerCase.Contains("user must be at") || infoMessageLowerCase.Contains("用户必须在"))) {
								PopupManager.Instance.ShowInfoPopup (lm.GetTextValue ("PopupTitle3"), informationMessage,
									lm.GetTextValue ("ButtonOk"), null, "", PopupType.message);
								ShowLoginScreen (false);
							} else if (aData.ContainsKey("schoology_error")) {
								// A Schoology error shows a speech bubble only when step 1 is on
								// screen; the login screen is restored in both cases.
								if (loginStep1.activeSelf) {
									MaskedMakers.Instance.SaySomething (lm.GetTextValue ("PopupTitleStlDownload"), LanguageManager.Instance.GetTextValue ("MMLoginError"));
								}

								ShowLoginScreen (false);
							} else if (!aData.ContainsKey("connectionError")) {
								if (SocialManager.Instance.syncInProgress)
								{
									if (PopupManager.Instance.currentSyncUserPopup != null)
									{
										PopupManager.Instance.currentSyncUserPopup.ShowError();
									}
									else
									{
										SocialManager.Instance.syncInProgress = false;
									}
								}
								else if (SocialManager.Instance.offlineFromLogin && SocialManager.Instance.m_nUserID > 0) {
									SocialManager.Instance.offlineFromLogin = true;
									SocialManager.Instance._connectCount = 0;

									Debug.Log ("Regained connection using an online user who has been offline since login, but LoginUser failed... resetting connectCount");
								} else if (loginStep1.activeSelf) {
									MaskedMakers.Instance.SaySomething (lm.GetTextValue ("PopupTitleStlDownload"), LanguageManager.Instance.GetTextValue ("ServerMessage8"));
									HideLoadingIndicator ();
								} else {
									ShowInfoPopup (lm.GetTextValue ("PopupTitle3"), informationMessage);
									Debug.Log ("Set auto login to false");
									PlayerPrefs.SetInt ("AutoLogin", 0);
								}
							}
						}
					} else {
						// Success path. For a plain "LoginUser", the sign-on identifiers and OAuth
						// token are reloaded from PlayerPrefs, replacing the in-memory values
						// before any pending identifier is promoted below.
						if (result == "LoginUser")
						{
							// Ignore these as they are only set when the login is initially created
							SocialManager.Instance.m_googleUID = PlayerPrefs.GetString("googleUID", string.Empty);
							SocialManager.Instance.m_cleverUID = PlayerPrefs.GetString("cleverUID", string.Empty);
							SocialManager.Instance.m_microsoftUID = PlayerPrefs.GetString("microsoftUID", string.Empty);
							SocialManager.Instance.m_appleUID = PlayerPrefs.GetString("appleUID", string.Empty);
							if (PlayerPrefs.HasKey("oAuthToken"))
							{
							    SocialManager.Instance.m_sOauthToken = PlayerPrefs.GetString("oAuthToken", string.Empty);
							    SocialManager.Instance.oAuthService = PlayerPrefs.GetString("oAuthService", string.Empty);

							} else {
							    // Backwards compatibility
							    SocialManager.Instance.m_sOauthToken = PlayerPrefs.GetString("schoologyToken", string.Empty);
							}
                        }
						
						// At most one pending identifier is promoted per login, checked in this
						// order: Google, Clever, Microsoft, Apple, UAEMOE, Schoology token, OAuth
						// reference. The one promoted is saved to PlayerPrefs and its pending
						// field cleared; any others stay pending.
						if (SocialManager.Instance.pendingGoogleUID != string.Empty) {
							SocialManager.Instance.m_googleUID = SocialManager.Instance.pendingGoogleUID;
							PlayerPrefs.SetString("googleUID", SocialManager.Instance.m_googleUID);

							SocialManager.Instance.pendingGoogleUID = string.Empty;
						}else if (SocialManager.Instance.pendingCleverUID != string.Empty) {
							SocialManager.Instance.m_cleverUID = SocialManager.Instance.pendingCleverUID;
							PlayerPrefs.SetString ("cleverUID", SocialManager.Instance.m_cleverUID);

							SocialManager.Instance.pendingCleverUID = string.Empty;
						}
                        else if (SocialManager.Instance.pendingMicrosoftUID != string.Empty)
                        {
                            SocialManager.Instance.m_microsoftUID = SocialManager.Instance.pendingMicrosoftUID;
                            PlayerPrefs.SetString("microsoftUID", SocialManager.Instance.m_microsoftUID);

                            SocialManager.Instance.pendingMicrosoftUID = string.Empty;
                        }
                        else if (SocialManager.Instance.pendingAppleUID != string.Empty)
                        {
                            SocialManager.Instance.m_appleUID = SocialManager.Instance.pendingAppleUID;
                            PlayerPrefs.SetString("appleUID", SocialManager.Instance.m_appleUID);

                            SocialManager.Instance.pendingAppleUID = string.Empty;
                        }
                        else if (SocialManager.Instance.pendingUAEMOEUID != string.Empty)
                        {
                            SocialManager.Instance.m_uaemoeUID = SocialManager.Instance.pendingUAEMOEUID;
                            PlayerPrefs.SetString("uaemoeUID", SocialManager.Instance.m_uaemoeUID);

                            SocialManager.Instance.pendingUAEMOEUID = string.Empty;
                        }
                        else if (SocialManager.Instance.pendingOauthToken != string.Empty) {
                            // This exchanges a temp token for a real one that persists
						    SocialManager.Instance.m_sOauthToken = SocialManager.Instance.pendingOauthToken;
                            // Backwards compatibility
						    PlayerPrefs.SetString("schoologyToken", SocialManager.Instance.m_sOauthToken);
						    SocialManager.Instance.pendingOauthToken = string.Empty;
                        } else if (SocialManager.Instance.oAuthUIDRef != string.Empty && SocialManager.Instance.oAuthService != string.Empty)
                        {
                            // The OAuth reference becomes the stored token, saved together with
                            // its service name; both are read back by the "LoginUser" restore
                            // above on the next login.
                            SocialManager.Instance.m_sOauthToken = SocialManager.Instance.oAuthUIDRef;
                            PlayerPrefs.SetString("oAuthToken", SocialManager.Instance.m_sOauthToken);
                            PlayerPrefs.SetString("oAuthService", SocialManager.Instance.oAuthService);
                            SocialManager.Instance.oAuthUIDRef = string.Empty;
                        }

						// The onboarding flag is the string "t" for true. The character and
						// practice challenge ids are parsed only when onboarding is active. With
						// no "Onboarding" block, onboarding is off.
						if (aData.ContainsKey("Onboarding")) {
							Dictionary<string, object> onboardingData = (Dictionary<string, object>)aData["Onboarding"];
							Onboarding.Instance.onboardingActive = (string)onboardingData["Active"] == "t";
							if (Onboarding.Instance.onboardingActive) {
								int characterId = int.Parse((string)onboardingData["CharacterId"]);
								Onboarding.Instance.SetCharacterId (characterId);

								int practiceChallengeId = int.Parse((string)onboardingData["PracticeChallengeId"]);
								Onboarding.Instance.SetPracticeChallengeId (practiceChallengeId);
							}
						} else {
							Onboarding.Instance.onboardingActive = false;
						}

						if (aData.ContainsKey("news"))
						{
							// Each value in the "news" dictionary must hold id, title, text_short,
							// text_long, image_url and video_url; a null "url" becomes "". The
							// whole list is passed to the news manager at once.
							List<NewsData> items = new List<NewsData>();
							foreach (KeyValuePair<string, object> item in (Dictionary<string, object>) aData["news"]) {
								Dictionary<string, object> dict = (Dictionary<string, object>)item.Value;

								string linkUrl = dict["url"] != null ? (string)dict["url"] : "";
								items.Add(new NewsData(int.Parse((string)dict["id"]), (string)dict["title"],
										(string)dict["text_short"], (string)dict["text_long"], 
										(string)dict["image_url"], (string)dict["video_url"], linkUrl));

                                
							}
							NewsManager.Instance.NewsItemsReceived(items);
                        }

						// With a checkpoint open, a single sign-on login only finishes the
						// checkpoint: it parses unlock code info, shows the class flow if needed,
						// stores the password hash, and returns before any profile setup below.
						if (ChallengeManager.Instance != null && ChallengeManager.CheckpointActive)
						{
							if (SocialManager.Instance.IsValid3rdPartyLoginMethod(result) ||
								result == "LoginWithGoogle" ||
							    result == "LoginWithGoogleFirebase" ||
							    result == "LoginWithGoogleAppAuth" ||
								result == "LoginWithSchoology" ||
							    result == "LoginWithSchoologyAppAuth" ||
							    result == "LoginWithClever" ||
							    result == "LoginWithMicrosoft" ||
							    result == "LoginWithMicrosoftAppAuth" ||
							    result == "LoginWithAppleAppAuth" ||
							    result == "LoginWithApple" ||
							    result == "LoginWithUAEMOE")
							{
								HideLoadingIndicator();
								ParseUnlockCodeInfo(aData);
								ChallengeManager.Instance.ShowClassFlowIfNeeded(aData);
								PlayerPrefs.SetString("PasswordHash", (string)aData["password"]);
								SocialManager.Instance.m_sPassword = (string)aData["password"];
								PlayerPrefs.Save();
							    // && binds tighter than ||, so the Google widgets switch when a
							    // Google UID exists, or when an OAuth token exists and the service
							    // is "google".
							    if (SocialManager.Instance.m_googleUID != string.Empty || SocialManager.Instance.m_sOauthToken != string.Empty && SocialManager.Instance.oAuthService == "google")
							    {
							        UserSettings.Instance.linkToGoogleButton.SetActive(false);
							        UserSettings.Instance.linkToGoogleLoading.SetActive(false);
							        UserSettings.Instance.alreadyLinkedToGoogle.SetActive(true);
							    }
								return;
							}
						}

						if (UserSettings.Instance.settingsSettings.activeSelf)
						{
							// While settings is open, these Google variants mean the user linked
							// Google from settings; the hash is saved, the link UI updated, and
							// the method returns before profile setup.
							if (result == "LoginWithGoogle" ||
							    result == "LoginWithGoogleFirebase" ||
							    result == "LoginWithGoogleAppAuth" ||
							    result == "LoginWithGoogleOAuth")
							{
								HideLoadingIndicator();
								
								PlayerPrefs.SetString("PasswordHash", (string)aData["password"]);
								SocialManager.Instance.m_sPassword = (string)aData["password"];
								PlayerPrefs.Save();
								
								UserSettings.Instance.linkToGoogleButton.SetActive(false);
								UserSettings.Instance.linkToGoogleLoading.SetActive(false);
								UserSettings.Instance.alreadyLinkedToGoogle.SetActive(true);
								
								HomeMenu.Instance.topBar.SetActive(true);
								ReferenceManagerSplash.Instance.editorHero.gameObject.SetActive(true);
								
								return;
							}
						}
						
						// A single user who is already online and logged in ignores repeat login
						// replies; group sessions and offline-since-login users carry on.
						if (SocialManager.Instance.m_bIsLoggedIn == true && SocialManager.Instance.m_bGroupLoginActive == false && SocialManager.Instance.m_nUserID > 0 && SocialManager.Instance.offlineFromLogin == false) {
							Debug.Log("Ignoring login result as already logged in");
							return;
						}

						// Assets load from "asset_url" when given, otherwise from the application
						// server address.
						SocialManager.Instance.m_sAssetRootUrl = aData.ContainsKey("asset_url") ? aData["asset_url"] as string : SocialManager.Instance.m_sApplicationServerAddress;

						Debug.Log("Asset url is " + SocialManager.Instance.m_sAssetRootUrl);
						
						SocialManager.Instance.m_sEmail = aData.ContainsKey("Email") ? aData["Email"] as string : "";

						// A successful reply without "UserName" is logged in full and sends the
						// user back to the login screen.
						if (aData.ContainsKey("UserName")) {
							SocialManager.Instance.m_sUsername = aData["UserName"] as string;
						} else {
							Debug.Log ("Valid login result but no username");
							SocialManager.Instance.LogDictionary (aData);
							ShowLoginScreen (false);
							return;
						}

						// Only replace normal user password if we are logging into an account
						if (aData.ContainsKey("Password") && !SocialManager.Instance.m_bGroupLoginChosen) {
							SocialManager.Instance.m_sPassword = aData["Password"] as string;
						}
							
						// "SessionToken" and "UserUID" are needed; a missing UserUID gives
						// int.Parse a null and throws.
						SocialManager.Instance.m_sSessionToken = aData["SessionToken"] as string;
						SocialManager.Instance.m_nUserID = int.Parse(aData["UserUID"] as string);
						SocialManager.Instance.m_sUserPictureUrl = aData.ContainsKey("PictureUrl") ? (string)aData["PictureUrl"] : "";
						
						// The link button shows only when there is neither a "googleUser" key nor
						// a stored Google UID. The linked badge also turns on for a Google OAuth
						// token, so both widgets can be off or on at once.
						UserSettings.Instance.linkToGoogleButton.SetActive(!aData.ContainsKey("googleUser") && SocialManager.Instance.m_googleUID == string.Empty);
						UserSettings.Instance.alreadyLinkedToGoogle.SetActive(aData.ContainsKey("googleUser") || 
						                                                      SocialManager.Instance.m_googleUID != string.Empty ||
						                                                      (SocialManager.Instance.oAuthService == "google" && SocialManager.Instance.m_sOauthToken != string.Empty));

						// UAE regions accept curriculum values 4 through 7 only; a missing, null
						// or out-of-range value becomes 4 and is sent back to the server. Example:
						// "9" becomes 4.
						if (SocialManager.Instance.activeRegion == EnuRegion.UAE || SocialManager.Instance.activeRegion == EnuRegion.UAEStaging)
						{
							int curriculum = 0;
							if (aData.ContainsKey("curriculum") && aData["curriculum"] != null) {
								curriculum = int.Parse ((string)aData ["curriculum"]);
							}
							
							// validate the curriculum value just in case something bogus has been set
							if (curriculum < 4 || curriculum > 7) {
								curriculum = 4;
							}

							SocialManager.Instance.curriculum = curriculum;
							SocialManager.Instance.SetUserCurriculum(curriculum, HandleSocialEvents.Instance.gameObject);
						} else if (aData.ContainsKey("curriculum") && aData["curriculum"] != null) {
							int curriculum = int.Parse((string) aData["curriculum"]);
							SocialManager.Instance.curriculum = curriculum == 0 ? 1 : curriculum;
						} else {
							SocialManager.Instance.curriculum = 1;
						}

						// Same roster building as the QR branch, with two differences: entries
						// whose UserUID is missing or "0" are not added as students, and their
						// class name is still collected, because it is read before that check.
						if (SocialManager.Instance.m_bGroupLoginActive == false && aData.ContainsKey("UserInfos")) {
							Dictionary<string, object>[] userInfos = (Dictionary<string, object>[])aData["UserInfos"];
							if (userInfos.Length > 0) {
								SocialManager.Instance.studentDetailsList = new List<StudentDetails>();
								SocialManager.Instance.m_bGroupLoginActive = true;
								SocialManager.Instance.m_sGroupUsername = SocialManager.Instance.m_sUsername;
								SocialManager.Instance.m_sGroupPassword = SocialManager.Instance.m_sPassword;
							} else {
								SocialManager.Instance.m_bGroupLoginActive = false;
							}
							
							Instance.classNamesList = new List<string>();

							foreach (Dictionary<string, object> userInfo in userInfos) {
								string className = userInfo.ContainsKey("CategoryName") ? (string)userInfo["CategoryName"] : (SocialManager.Instance.studentDetailsList.Count > 0 ? SocialManager.Instance.studentDetailsList[0].className : "");
								if (!string.IsNullOrEmpty(className) && !Instance.classNamesList.Contains(className))
								{
									Instance.classNamesList.Add(className);
								}

								string sUserUID = "0";
								if (userInfo.ContainsKey("UserUID"))
								{
									sUserUID = (string)userInfo["UserUID"];
								}

								if (sUserUID != "0")
								{
									string sUserName = (string)userInfo["UserName"];
									string sUserPictureURL = (string)userInfo["PictureUrl"];
									string sLevel = (string)userInfo["Level"];
									string sNumDesigns = (string)userInfo["NumDesigns"];

                                    StudentDetails studentDetails =
                                        new StudentDetails(sUserUID, sUserName, sUserPictureURL, sLevel, sNumDesigns, className);
                                    SocialManager.Instance.studentDetailsList.Add(studentDetails);
								}
							}

							SocialManager.Instance.studentDetailsList = SocialManager.Instance.studentDetailsList.OrderBy(s => s.userName).ToList();
							Instance.classNamesList = Instance.classNamesList.OrderBy(s => s).ToList();
						} else if (!SocialManager.Instance.isImageMaker) {
							// logged in as group member
							SocialManager.Instance.m_bIsLoggedIn = true;
						}

						// Without "hasCreatedDesign", the user is treated as having made a first
						// design.
						if (aData.ContainsKey("hasCreatedDesign")) {
							SocialManager.Instance.userHasCreatedFirstDesign = (int)aData["hasCreatedDesign"] == 1;
						} else {
							SocialManager.Instance.userHasCreatedFirstDesign = true;
						}
						// Reads the key by indexer, so it must be present; a null value or "t"
						// counts as finished.
						TODOList.Instance.hasCompletedOnboardingTasks = aData["finished_onboarding_tasks"] == null || (string) aData["finished_onboarding_tasks"] == "t";

                        // Finished users get their to-do tasks added directly; unfinished users
                        // get them prepared for saving as onboarding tasks.
                        if (aData.ContainsKey("todo_tasks"))
                        {
	                        if (TODOList.Instance.hasCompletedOnboardingTasks)
	                        {
		                        TODOList.Instance.AddTasks((Dictionary<string, object>[])aData["todo_tasks"]);    
	                        }
	                        else
	                        {
		                        TODOList.Instance.PrepareOnboardingUserTasksForSave((Dictionary<string, object>[])aData["todo_tasks"]);
	                        }
                        }

						if (aData.ContainsKey("user_promised")) {
						    SocialManager.Instance.hasPromised = (int) aData["user_promised"] == 1;
						}

						// Example: "3,7" gives [3, 7] and "5" gives [5]. Each comma-separated item
						// goes through int.Parse unguarded, while a single value's FormatException
						// is caught and logged, leaving the list empty.
						if (aData.ContainsKey("waiting_missions")) {
							SocialManager.Instance.waitingMissions = new List<int>();
							string waiting = (string) aData["waiting_missions"];
							if (waiting.Contains(",")) {
								SocialManager.Instance.waitingMissions = new List<int>(Array.ConvertAll(waiting.Split(','), int.Parse));
							} else {
								try {
									int mission = int.Parse (waiting);
									SocialManager.Instance.waitingMissions.Add (mission);
								} catch (FormatException) {
									Debug.Log ("Unable to parse '" + waiting + "'");
								}
							}

						} else {
							SocialManager.Instance.waitingMissions = new List<int>(); // may not have been non-null at this point
						}

						// Admin requires "accountType" to be present, non-null and exactly
						// "admin".
						SocialManager.Instance.isAdmin = aData.ContainsKey("accountType") && (aData["accountType"] != null) && ((string)aData["accountType"] == "admin");
						
						// The presence of the prompt key means the custom-part tutorial is still
						// pending, and the prompt counts as closed exactly when the tutorial is
						// done.
						SocialManager.Instance.doneCustomPartTutorial = !aData.ContainsKey("showCustomPartsTutorialPrompt");
						SocialManager.Instance.closedCustomPartPrompt = SocialManager.Instance.doneCustomPartTutorial;
						SocialManager.Instance.userHasUsedFinishProcess = aData.ContainsKey("HasUsedFinishProcess");

						SocialManager.Instance.newToTabbedUi = aData.ContainsKey("newToTabbedUi");
						
						// The step number is cast directly to the Onboarding.Phase enum. A missing
						// step means Unlocked, and Unlocked turns onboarding off even if the
						// "Onboarding" block above turned it on.
						if (aData.ContainsKey("onboarding_step") && aData["onboarding_step"] != null) {
							Onboarding.Instance.phase = (Onboarding.Phase)int.Parse((string)aData["onboarding_step"]);
						} else {
							Onboarding.Instance.phase = Onboarding.Phase.Unlocked;
						}
						if (Onboarding.Instance.phase == Onboarding.Phase.Unlocked) {
							Onboarding.Instance.onboardingActive = false;
						}

                        if (aData.ContainsKey("who_can_comment") && aData["who_can_comment"] != null)
                        {
                            string whoCanComment = (string) aData["who_can_comment"];
                            // The first letter is capitalized to match the popup entries:
                            // "everyone" becomes "Everyone", "nobody" becomes "Nobody", and
                            // "followed" maps to "Followed". Other values leave the setting
                            // untouched.
                            if (whoCanComment == "everyone" || whoCanComment == "nobody")
                            {
                                string whoCanCommentFormatted = char.ToUpper(whoCanComment[0]) + whoCanComment.Substring(1);
                                UserSettings.Instance.whoCanCommentPopupList.SetValueSilently(whoCanCommentFormatted);
                            }
                            else if (whoCanComment == "followed")
                            {
                                UserSettings.Instance.whoCanCommentPopupList.SetValueSilently("Followed");
                            }
                        }

						string language = aData.ContainsKey("language_code") ? aData["language_code"] as string : "";

                        // The language switches only when a culture is loaded, differs from the
                        // account's language code and is supported. The flag is held only while
                        // ChangeLanguage runs.
                        if (LanguageManager.Instance.CurrentlyLoadedCulture != null &&
                            language != LanguageManager.Instance.CurrentlyLoadedCulture.languageCode &&
                            LanguageManager.Instance.IsCultureSupported(language))
						{
							SocialManager.Instance.switchingLanguageOnLogin = true;
							LanguageManager.Instance.ChangeLanguage(language);
							SocialManager.Instance.switchingLanguageOnLogin = false;
						}

						// Censorship is fetched when it was never decided, or when it was decided
						// as off and the account language is "fa-IR".
						if (!PlayerPrefs.HasKey("ShouldCensor") || (PlayerPrefs.GetInt("ShouldCensor") == 0 && language == "fa-IR")) {
							SocialManager.Instance.GetShouldCensor();
						}

                        if (aData.ContainsKey("CanExportKeychain"))
                        {
                            // "CanExportKeychain" gates the whole group, so the Doodler, Avatar
                            // and Blocker keys must also be present. Toy Designer and Gears are
                            // optional and default to false.
                            SocialManager.Instance.m_bCanExportKeychain = (string) aData["CanExportKeychain"] == "t";
                            SocialManager.Instance.m_bCanExportDoodler = (string) aData["CanExportDoodler"] == "t";
                            SocialManager.Instance.m_bCanExportAvatar = (string) aData["CanExportAvatar"] == "t";
                            SocialManager.Instance.m_bCanExportBlocker = (string) aData["CanExportBlocker"] == "t";
                            SocialManager.Instance.m_bCanExportToyDesigner = 
                                (aData.ContainsKey("CanExportToyDesigner") && (string) aData["CanExportToyDesigner"] == "t");
                            SocialManager.Instance.m_bCanExportGears =
	                            (aData.ContainsKey("CanExportGears") && (string) aData["CanExportGears"] == "t");
                        }
						
						if (aData.ContainsKey("SharingPolicy"))
						{
							// "ViewingPolicy" must be present whenever "SharingPolicy" is. Each
							// value is cast to EnuPolicyScope when inside the checked range;
							// otherwise it falls back to Class for unlock-code accounts, else
							// Worldwide.
							int sharePolicy = int.Parse((string)aData["SharingPolicy"]);
							if (sharePolicy >= 0 && sharePolicy <= Enum.GetNames(typeof(EnuPolicyScope)).Length) {
								SocialManager.Instance.m_eSharingPolicy = (EnuPolicyScope)sharePolicy;
							} else if (aData.ContainsKey("UnlockCode")) {
								SocialManager.Instance.m_eSharingPolicy = EnuPolicyScope.Class;
							} else {
								SocialManager.Instance.m_eSharingPolicy = EnuPolicyScope.Worldwide;
							}

							int viewPolicy = int.Parse((string)aData["ViewingPolicy"]);
							if (viewPolicy >= 0 && viewPolicy <= Enum.GetNames(typeof(EnuPolicyScope)).Length) {
								SocialManager.Instance.m_eViewingPolicy = (EnuPolicyScope)viewPolicy;
							} else if (aData.ContainsKey("UnlockCode")) {
								SocialManager.Instance.m_eViewingPolicy = EnuPolicyScope.Class;
							} else {
								SocialManager.Instance.m_eViewingPolicy = EnuPolicyScope.Worldwide;
							}
						}
						
						if (aData.ContainsKey("stl_limit"))
						{
							// When "stl_limit" is sent, "stl_download_count" must also be present,
							// with null counting as 0. Without a limit, both values reset to 0.
							SocialManager.Instance.stlLimit = int.Parse((string)aData["stl_limit"]);
							if (aData["stl_download_count"] != null)
							{
								SocialManager.Instance.stlDownloads = int.Parse((string)aData["stl_download_count"]);
							}
							else
							{
								SocialManager.Instance.stlDownloads = 0;
							}
						}
						else
						{
							SocialManager.Instance.stlLimit = 0;
							SocialManager.Instance.stlDownloads = 0;
						}
						
                        // Both flags depend only on whether the key is present.
                        ChallengeBrowser.Instance.seenUserChallenges = aData.ContainsKey("hasSeenUserChallenges");
                        GameBrowser.Instance.hasMadeMaze = aData.ContainsKey("hasMadeMaze");

						if (aData.ContainsKey("tutorialProgress"))
						{
							Dictionary<string, object> tutProgressData = aData["tutorialProgress"] as Dictionary<string, object>;
							if (tutProgressData != null)
							{
							    // Null totals count as 0. A reply without "tutorialProgress" falls
							    // back to 10 total and 0 done.
							    ChallengeManager.Instance.totalTutorials = tutProgressData["total"] == null ? 0 : int.Parse((string)tutProgressData["total"]);
							    ChallengeManager.Instance.tutorialsComplete = tutProgressData["done"] == null ? 0 : int.Parse((string)tutProgressData["done"]);
							}
						}
						else
						{
							ChallengeManager.Instance.totalTutorials = 10;
							ChallengeManager.Instance.tutorialsComplete = 0;
						}

                        SocialManager.Instance.trialUser = aData.ContainsKey("trial_user");
                        SocialManager.Instance.banComments = aData.ContainsKey("ban_comments");

                        // This presence check of "isTeacher" overrides the value set from
                        // "is_teacher" in earlier branches. The logout button moves to x -260 for
                        // teachers and -40 for others, keeping its y.
                        SocialManager.Instance.isTeacher = aData.ContainsKey("isTeacher");
						UserSettings.Instance.logoutButton.transform.localPosition = new Vector2(SocialManager.Instance.isTeacher ? -260 : -40, UserSettings.Instance.logoutButton.transform.localPosition.y);
						
						LanguageManager langMgr = LanguageManager.Instance;

						if (aData.ContainsKey("latestVersion"))
						{
							SocialManager.Instance.latestVersion = (string)aData["latestVersion"];
							// An out-of-date client shows the latest version in place of "<arg>"
							// and makes the label clickable; an up-to-date one disables its
							// collider.
							SocialManager.Instance.versionLabel.text = SocialManager.Instance.originalVersionText + " " + langMgr.GetTextValue("VersionOutOfDate").Replace("<arg>", (string)aData["latestVersion"]);
							SocialManager.Instance.versionLabel.gameObject.GetComponent<Collider>().enabled = true;    
						}
						else
						{
							SocialManager.Instance.latestVersion = string.Empty;
							SocialManager.Instance.versionLabel.text = SocialManager.Instance.originalVersionText + " " + langMgr.GetTextValue("VersionUpToDate");
							SocialManager.Instance.versionLabel.gameObject.GetComponent<Collider>().enabled = false;
						}
						
						// set level info if sent before clearing of design cache 
						
						if (aData.ContainsKey("level_info")) {
							Dictionary<string, object> levelInfo = (Dictionary<string, object>)aData["level_info"];
							
							SocialManager.Instance.tokens = levelInfo.ContainsKey("tokens") ? int.Parse((string)levelInfo["tokens"]) : 0;
							
							// "level", "level_end", "points_required" and "title" are required;
							// "tokens", "current_points" and "medals" default to 0.
							int newLevel = int.Parse((string)levelInfo["level"]);

							int currentPoints = levelInfo.ContainsKey("current_points") ? int.Parse((string) levelInfo["current_points"]) : 0;
							int pointsEnd = int.Parse((string)levelInfo["level_end"]);
							int pointsRequired = int.Parse((string)levelInfo["points_required"]);
							string newTitle = (string)levelInfo["title"];
							int newMedalCount = levelInfo.ContainsKey("medals") ? int.Parse((string)levelInfo["medals"]) : 0;
							
							// NB: pass the current (new) level boundaries to the three functions below...
							
							// ignoreBurst is set to true to prevent the new symbol burst animation in case we've been offline and just reconnected
							UserSettings.Instance.UpdateProfilePoints(currentPoints, pointsEnd - pointsRequired, pointsEnd, true);
							UserSettings.Instance.UpdateLevel(newLevel, newTitle, SocialManager.Instance.tokens);
							UserSettings.Instance.profileSettingsTokenCountLabel.text = SocialManager.Instance.tokens.ToString();
							UserSettings.Instance.profileSettingsMedalCount.text = newMedalCount.ToString();
							
							// Any value other than "f" counts as having seen a level-up; a missing
							// key counts as not seen.
							SocialManager.Instance.userHasLevelledUpBefore = aData.ContainsKey("has_seen_level_up") ? (string)aData["has_seen_level_up"] != "f" : false;

							if (aData.ContainsKey("tokensForPreviousUse"))
							{
								// The reward arrives as an int and is granted by a coroutine once
								// login has finished.
								int amt = (int)aData["tokensForPreviousUse"];
								StartCoroutine(UserSettings.Instance.LevelUpWhenLoginComplete(newLevel, newTitle, amt));
							}

							// The world unlocks from level 3 upward. This flag also drives the
							// unlockable tabs below when onboarding is off.
							SocialManager.Instance.worldAvailableForUser = newLevel >= 3;
						}

						if (aData.ContainsKey("member_level") && aData["member_level"] != null) {
							SocialManager.Instance.tempMemberLevel = int.Parse((string)aData["member_level"]);
						}
						else {
							SocialManager.Instance.tempMemberLevel = 0;
						}
						
						// The server's cutoff replaces the built-in default only when it parses;
						// it is read as UTC and converted to local time.
						SocialManager.Instance.MembershipCutoffDate = new DateTime(2021, 4, 25);
						if (aData.ContainsKey("member_cutoff_date") && DateTime.TryParse((string)aData["member_cutoff_date"], out var cutoffDate))
						{
							SocialManager.Instance.MembershipCutoffDate = DateTime.SpecifyKind(cutoffDate, DateTimeKind.Utc).ToLocalTime();
						}

                        if (Onboarding.Instance.onboardingActive)
						{
							// During onboarding, the tabs open only after the NewUserIntro phase
							// has passed.
							HomeMenu.Instance.SetUnlockableTabsEnabledState(Onboarding.Instance.phase > Onboarding.Phase.NewUserIntro);
						}
						else
						{
							HomeMenu.Instance.SetUnlockableTabsEnabledState(SocialManager.Instance.worldAvailableForUser);
						}
						SocialManager.Instance.gameZoneAvailableForUser = true;
						SocialManager.Instance.proTrainingTimerOnForUser = true;

						if (aData.ContainsKey("noUnlocksLeft")) 
        				{
        					// These three flags are only ever set to true here; a reply without
        					// the keys leaves any earlier true value in place.
        					ShapeExplorer.Instance.userHasNoShaperUnlocksLeft = true;
      					}
					  
				        if (aData.ContainsKey("noVoxelUnlocksLeft")) 
      					{
        					ShapeExplorer.Instance.userHasNoBlockerUnlocksLeft = true;
      					}
      					if (aData.ContainsKey("noHeroUnlocksLeft")) 
				        {
				        	ShapeExplorer.Instance.userHasNoHeroUnlocksLeft = true;
				      	}

				        if (aData.ContainsKey("polar_access_token") && aData["polar_access_token"] != null)
				        {
					        // A missing or null Polar token is stored as an empty string.
					        SocialManager.Instance.polarAccessToken = (string) aData["polar_access_token"];
				        }
				        else
				        {
					        SocialManager.Instance.polarAccessToken = string.Empty;
				        }

                        // Reset categories in case of Sync
                        UserSettings.Instance.currentCategory = "_44";
						UserSettings.Instance.currentCategoryVoxel = "_23";

						// The "_offline" category list from offline use is discarded, along with
						// its mesh map entry; open editor panels are refreshed so they show the
						// reset category.
						if (UserSettings.Instance.userCategories.Contains("_offline")){
							UserSettings.Instance.userCategories.Clear();
							HandleSocialEvents.Instance.meshInCategoriesIds.Remove("_offline");
							if (ShapeManager.Instance.isEditorEnabled){
								ShapePanelManager.Instance.RefreshUserCategories();
								ShapePanelManager.Instance.UserCategoryChanged(UserSettings.Instance.currentCategory, true);
							}
						}
						// Same reset for the voxel categories.
						if (UserSettings.Instance.userCategoriesVoxel.Contains("_offline")){
							UserSettings.Instance.userCategoriesVoxel.Clear();
							HandleSocialEvents.Instance.meshInVoxelCategoriesIds.Remove("_offline");
							if (ShapeManager.Instance.isEditorEnabled){
								VoxelPanelManager.Instance.RefreshUserCategories();
								VoxelPanelManager.Instance.UserCategoryChanged(UserSettings.Instance.currentCategoryVoxel, true);
							}
						}

						if (aData.ContainsKey("isoChallenges")) {
							Dictionary<string, object>[] isoChallenges = (Dictionary<string, object>[])aData["isoChallenges"];

							// The challenge list is passed to ChallengeManager as sent.
							ChallengeManager.Instance.AddIsoChallenges(isoChallenges);
						}
						
						// A group account's top-level login, or the reply to creating a student,
						// skips adding categories.
						bool addUserCategories = true;
						if (SocialManager.Instance.m_bGroupLoginActive)
						{
							// login top level
							if (aData.ContainsKey("UserInfos") || result == "CreateAccountWithUsername")
							{
								addUserCategories = false;
							}
						}
						
						if (addUserCategories)
						{
                            // Internal categories are appended first, then featured packs from the
                            // reply, for each of the Shaper, Voxel and Hero design types.
                            UserSettings.Instance.userCategories.AddRange(UserSettings.Instance.internalCategories);

							if (aData.ContainsKey("currentShapeCategories"))
							{
								Dictionary<string, object>[] aCategories = (Dictionary<string, object>[])aData["currentShapeCategories"];
								UserSettings.Instance.AddFeaturedPacks(aCategories, EnuDesignType.Shaper);
						    }
						
							UserSettings.Instance.userCategoriesVoxel.AddRange(UserSettings.Instance.internalCategoriesVoxel);
						
							if (aData.ContainsKey("currentVoxelCategories"))
							{
								Dictionary<string, object>[] aCategories = (Dictionary<string, object>[])aData["currentVoxelCategories"];
								UserSettings.Instance.AddFeaturedPacks(aCategories, EnuDesignType.Voxel);
							}
					
							UserSettings.Instance.userCategoriesHero.AddRange(UserSettings.Instance.internalCategoriesHero);
						
							if (aData.ContainsKey("currentHeroCategories"))
							{
								Dictionary<string, object>[] aCategories = (Dictionary<string, object>[])aData["currentHeroCategories"];
								UserSettings.Instance.AddFeaturedPacks(aCategories, EnuDesignType.Hero);
							}
							
							if (ShapePanelManager.Instance != null)
							{
								ShapePanelManager.Instance.RefreshUserCategories();
							}
						}

						if (SocialManager.Instance.m_bGroupLoginActive)
						{
							// Creating a student in a group session closes the create popup and
							// adds the student to the roster and grid with level "1", no designs
							// and the selected class; "All Classes" is stored as "General".
							if (result == "CreateAccountWithUsername") {
								Destroy(Instance.popupCreateStudent);
								string sUserUID = (string)aData["UserUID"];
                                string sUserName = (string)aData["UserName"];

								string newClassName = Instance.classesPopup.value;
								if (newClassName == "All Classes")
								{
									newClassName = "General";
								}

								var studentDetails = new StudentDetails(sUserUID, sUserName, "", "1", "0", newClassName);
								SocialManager.Instance.studentDetailsList.Add(studentDetails);
								Instance.AddStudentToGrid(studentDetails);
							}
						} else {
							// Single-user logins persist the numeric user id.
							PlayerPrefs.SetInt ("UserID",SocialManager.Instance.m_nUserID);
						}

						PlayerPrefs.Save ();
						
						Debug.Log("User " + SocialManager.Instance.m_sUsername + " has completed " + result);

						if (MakerAssets.showTimeStamps) {
							Debug.LogWarning("Timestamp: " + new TimeSpan(DateTime.Now.Ticks - MakerAssets.ticksAtStart).TotalSeconds.ToString("N2") + " - login user response");
						}

						// popupPasswordAsk is tested through UnityEngine.Object's bool conversion,
						// so an already-destroyed popup is skipped.
						if (popupPasswordAsk) {
							Destroy(popupPasswordAsk);
						}

						FillLoadingCube ();

						string description = aData.ContainsKey("Description") ? (string)aData["Description"] : "";
						string location = aData.ContainsKey("Location") ? (string)aData["Location"] : "";

						string date = "";

						// The creation date is read as UTC and shown in local time. It falls back
						// to now when missing or unparsable, and is formatted as unpadded day,
						// short month name and four-digit year.
						DateTime acctCreationDate = DateTime.Now;

						if (aData.ContainsKey("AccountCreationDate"))
						{
						    if (DateTime.TryParse((string)aData["AccountCreationDate"], out acctCreationDate))
						    {
						        acctCreationDate = DateTime.SpecifyKind(acctCreationDate, DateTimeKind.Utc).ToLocalTime();
						    }
						    else
						    {
						        acctCreationDate = DateTime.Now;
						    }
						}

					    date = acctCreationDate.ToString("d MMM, yyyy");

						// Recent usernames are kept for non-group logins only. If the login field
						// held an email, the email is what gets recorded.
						if (SocialManager.Instance.m_bGroupLoginChosen == false) {
							string loginUsername = SocialManager.Instance.m_sUsername;
							if (SocialManager.IsEmail(usernameInputText)) {
								loginUsername = SocialManager.Instance.m_sEmail;
							}
							// Index 0 is never saved; the current name moves to index 1 and the
							// list is cut to 11 entries. Example: [x, a, b] logging in as b
							// becomes [x, b, a] and is saved as "b,a".
							usernameListStep1 [visibleIdx].items.Remove (loginUsername);
							usernameListStep1 [visibleIdx].items.Insert (1, loginUsername);

							while (usernameListStep1 [visibleIdx].items.Count > 11) {
								usernameListStep1 [visibleIdx].items.RemoveAt (11);
							}

							string userList = usernameListStep1 [visibleIdx].items [1];
							for (int item = 2; item < usernameListStep1 [visibleIdx].items.Count; item++) {
								userList += "," + usernameListStep1 [visibleIdx].items [item];
							}

							PlayerPrefs.SetString ("UserList", userList);

							usernameListStep1 [visibleIdx].value = loginUsername;

							UserSettings.Instance.profileUsernameLabel.text = SocialManager.Instance.m_sUsername;

							// The hash is kept only when UpdateAutoLoginFlag reports saved
							// credentials; otherwise display name and user id are cleared too. The
							// plain "Password" key is deleted on every login.
							bool usingSavedCredentials = UpdateAutoLoginFlag ();

							PlayerPrefs.SetString ("Username", SocialManager.Instance.m_sUsername);
							PlayerPrefs.SetString ("PasswordHash", usingSavedCredentials ? SocialManager.Instance.m_sPassword : "");
							PlayerPrefs.DeleteKey ("Password");
							if (!usingSavedCredentials) {
								PlayerPrefs.SetString ("DisplayName", "");
								PlayerPrefs.SetInt ("UserID", 0);
							}

							PlayerPrefs.Save ();
						}

						if (Competition.Instance != null && aData.ContainsKey("ValidCompetition")) {
							Dictionary<string, object> compInfo = (Dictionary<string, object>)aData["ValidCompetition"];
							// Competition data is applied only when the Competition singleton
							// exists.
							Competition.Instance.SetCompetitionFromArray (compInfo);
						}

                        string tempPictureURL = aData.ContainsKey("PictureUrl") ? (string)aData["PictureUrl"] : "";

						if (aData.ContainsKey("creatingExistingUser"))
						{
							creatingUser = false;
						}

						if (aData.ContainsKey("UnlockCode"))
						{
							// A null code counts as 0, and only a positive code with a
							// "CodeDescription" updates categories.
							string unlockCode = (string)aData["UnlockCode"];
                            int unlockCodeValue = 0;
							if (unlockCode != null) {
								unlockCodeValue = int.Parse(unlockCode);
							}
							
							if (unlockCodeValue > 0 && aData.ContainsKey("CodeDescription"))
							{
								// set category info, if this is a class unlock code then refresh the category unlock list as it may
								// have new items that we don't have all the graphics for
								string unlockCodeDescription = (string)aData["CodeDescription"];

								int categoryID;
								// "CategoryUID" takes priority; otherwise "CodeCategory" must be
								// present.
								if (aData.ContainsKey("CategoryUID"))
								{
									categoryID = int.Parse((string)aData["CategoryUID"]);
								}
								else
								{
									categoryID = int.Parse((string)aData["CodeCategory"]);
								}

								Dictionary<int, string> categories = new Dictionary<int, string>();
								if (aData.ContainsKey("Categories"))
								{
									Dictionary<string, object>[] aCategories = (Dictionary<string, object>[])aData["Categories"];
									foreach (Dictionary<string, object> category in aCategories)
									{
										int categoryUID = int.Parse((string)category["CategoryUID"]);
										string categoryName = (string)category["CategoryName"];

										// Dictionary.Add throws ArgumentException if the reply
										// repeats a CategoryUID.
										categories.Add(categoryUID, categoryName);
									}
								}
								UserSettings.Instance.UpdateCategoryList(ref categories);
								
								UserSettings.Instance.UpdateUserCategorySettings(unlockCodeValue, unlockCodeDescription, categoryID);
							}
						}

						if (aData.ContainsKey("GoogleClasses"))
						{
							// Each Google class is appended to googleClasses without clearing
							// earlier entries.
							Dictionary<string, object>[] aCategories = (Dictionary<string, object>[])aData["GoogleClasses"];
							foreach (Dictionary<string, object> category in aCategories)
							{
								int classId = int.Parse((string)category["id"]);
								string googleId = (string)category["google_id"];
								string className = (string)category["name"];

								SocialManager.Instance.googleClasses.Add(new GoogleClass(classId, googleId, className));
							}
							// Without an active code or category, the first class becomes active
							// and the class switcher appears only when there is more than one
							// class; otherwise it is always shown.
							if (UserSettings.Instance.GetCodeID() == 0 || UserSettings.Instance.GetCategoryID() == 0)
							{
								SocialManager.Instance.googleClasses[0].isActive = true;
								DesignManager.Instance.SetMultipleClassesAvailable(SocialManager.Instance.googleClasses.Count > 1);
							}
							else
							{
								DesignManager.Instance.SetMultipleClassesAvailable(true);
							}
						}
						else
						{
							DesignManager.Instance.SetMultipleClassesAvailable(false);
						}

						// Screen-change recording starts only when the value is exactly 1.
						if (aData.ContainsKey("screenDataDuration") && (int)aData["screenDataDuration"] == 1) {
							ActivityRecorder.Instance.StartScreenChangeRecorder (SocialManager.Instance.m_nUserID);
						}

						string currentUserPictureUrl = "";
						DateTime modificationDateOfCurrentHero = DateTime.Now;

						// A finished account creation outside a sync turns the temporary hero into
						// the new user's first shared design and moves the local data to the new
						// account.
						if (creatingUser && !SocialManager.Instance.syncInProgress) {
							newUserLoadingIndicator [visibleIdx].SetActive (false);
							usernamePanel.SetActive (false);

							// The temporary hero's id and modification date are kept here for the
							// profile SetInfo call at the end, because _tempHero is cleared below.
							currentUserPictureUrl = _tempHero.globalUID;
							modificationDateOfCurrentHero = _tempHero.modificationDate;
								
							_tempHero.authorID = SocialManager.Instance.m_nUserID;
							_tempHero.authorName = SocialManager.Instance.m_sUsername;
							_tempHero.authorPictureUrl = SocialManager.Instance.m_sUserPictureUrl;
							_tempHero.isShared = true;
							_tempHero.Save (false, true);
							MakerAssets.Instance.MoveCurrentDataToNewUser ();

							HandleSocialEvents.Instance.SaveChanges(_tempHero, false, ShapeManager.Instance.CurrentTime, true);
							
							_tempHero = null;

							ChallengeManager.Instance.CompleteHeroChallenge();

							// Accounts not using the "belvolin" service go on to the checkpoint if
							// no password was set, else to the class flow; "belvolin" accounts
							// finish creation directly.
							if(SocialManager.Instance.oAuthService != "belvolin") {
								ParseUnlockCodeInfo(aData);
								
								if (!SocialManager.Instance.WasPasswordSet()) {
									ChallengeManager.Instance.OpenCheckpointOfType(false, false);
								} else {
									ChallengeManager.Instance.ShowClassFlowIfNeeded(aData);
								}
							} else if (creatingUser) {
                                MakerAssets.Instance.SetLocalUserInfo(false);
								OnCreatedUser();
							}

							// Challenges are reset and the navigation map becomes the current
							// location for the new account.
							if (ChallengeManager.Instance != null) {
								ChallengeManager.Instance.ClearChallenges();
								ChallengeManager.Instance.currentLocation = ChallengeManager.ChallengeLocation.navigationMap;
							}

							HandleSocialEvents.Instance.GetInfoForNewAccount();
							HandleSocialEvents.Instance.isLoggedIn = true;

							if (NotificationsManager.Instance)
							{
								NotificationsManager.Instance.RegisterForNotifications();	
								NotificationsManager.Instance.SwitchPollingStatus(true, false);
							}
						}
						else {
							// A sync-popup login fills the profile, reports success with code -1
							// and returns, skipping OnLoggedIn and the final SetInfo.
							if (result == "LoginUser" || result == "CreateAccountWithUsername")
							{
								if (PopupManager.Instance.currentSyncUserPopup != null && SocialManager.Instance.syncInProgress)
								{
									if (aData.ContainsKey("heroUID"))
									{
										string uid = (string)aData["heroUID"];
										string modificationDate = aData.ContainsKey("heroUpdatedAt") ? (string)aData["heroUpdatedAt"] : string.Empty;
										UserSettings.Instance.SetInfo(SocialManager.Instance.m_sUsername, description, date, tempPictureURL, uid, modificationDate, false);
									}
									else
									{
										UserSettings.Instance.SetInfo(SocialManager.Instance.m_sUsername, description, date, tempPictureURL, "", "", false);
									}
									
									PopupManager.Instance.currentSyncUserPopup.LoginUserResponse(true,-1);
									return;
								}
							}
							
							// A user who had been offline since login is shown as connected again:
							// the connection indicator turns green, its color tween stops and its
							// text changes.
							if (SocialManager.Instance.offlineFromLogin && SocialManager.Instance.m_nUserID > 0) {
								Debug.Log("successful login after being offlineFromLogin with a known user account");
								SocialManager.Instance.m_bIsConnectedToInternet = true;
								UserSettings.Instance.SetConnectionState(2);
								UserSettings.Instance.UpdateProfileOnlineStatus();
								UserSettings.Instance.connectionIndicatorLabel.color = new Color(0, 0.6666667f, 0.047058824f);
								UserSettings.Instance.connectionIndicatorLabel.GetComponent<TweenColor>().enabled = false;
								UserSettings.Instance.connectionIndicatorLabel.text = LanguageManager.Instance.GetTextValue("ConnectionStatusConnected");
							}

							HandleSocialEvents.Instance.OnLoggedIn ();
						}

						// The profile hero comes from the server's "heroUID" when given, otherwise
						// from the newly created hero (with its date and true as the last
						// argument), otherwise it is left empty.
						if (aData.ContainsKey("heroUID"))
						{
							string uid = (string) aData["heroUID"];
							string modificationDate = aData.ContainsKey("heroUpdatedAt") ? (string) aData["heroUpdatedAt"] : string.Empty;
							UserSettings.Instance.SetInfo(SocialManager.Instance.m_sUsername, description, date, tempPictureURL, uid, modificationDate, false);
						}
						else if (creatingUser && !SocialManager.Instance.syncInProgress)
						{
							UserSettings.Instance.SetInfo(SocialManager.Instance.m_sUsername, description, date, tempPictureURL, currentUserPictureUrl, modificationDateOfCurrentHero.ToString(), true);
						}
						else
						{
							UserSettings.Instance.SetInfo(SocialManager.Instance.m_sUsername, description, date, tempPictureURL, "", "", false);
						}

						// Late session recording starts only when the reply asks for it.
						if (aData.ContainsKey("StartSmartlookLate"))
						{
							AnalyticsManager.Instance.StartSmartlook();
						}
					}
				}
			}
		}
	}
