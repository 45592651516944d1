using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Text;
using System.Timers;
using DataModel;
using Firebase;
using Firebase.Auth;
using SmartLocalization;
using UnityEngine;
using Debug = UnityEngine.Debug;
using QRCoder;
using ICSharpCode.SharpZipLib.GZip;
using ICSharpCode.SharpZipLib.Tar;
using CyneRa.Utilities;

#if !UNITY_WSA
using System.Security.Cryptography;
#endif

public partial class SocialManager : MonoBehaviour
{
	public void OnLoggedOut()
	{
		m_bIsLoggedIn = false;
		offlineFromLogin = false;

		LoginManager.Instance.createdUserThisSession = false;

		// Clear the points & chat info
		UserSettings.Instance.ClearPointsInformation();
		UserSettings.Instance.ClearChatHistory();

		m_sEmail = "";
		m_sUsername = "";
		if (ActivityRecorder.Instance)
		{
			ActivityRecorder.Instance.StopScreenChangeRecorder();
		}
#region PLACEHOLDER_EDITORS
		if (HeroEditor.Instance != null)
		{
            HeroEditor.Instance.goToEditHero = false;
			HeroEditor.Instance.ClearEditorHero();
			//clear the cache of parts available for this character
			HeroEditor.Instance.meshesBySlot = new Dictionary<MeshType, List<DataModelMesh>>();
			for (int mt = 100; mt < 117; mt++)
			{
				if (HeroEditor.PartHasMeshes((MeshType)mt))
				{
					HeroEditor.Instance.meshesBySlot.Add((MeshType)mt, null);
				}
			}
			HeroEditor.Instance.lookScroller.Clear();
			HeroEditor.Instance.lookScroller.HideWrapObjects();
        }
#endregion
		if (IsoWorld.Instance != null)
		{
			//clear out the entire academy
			IsoWorld.Instance.ToggleVisibility(false);
			//clear any rocket visited info
			IsoWorld.Instance.RocketPad.Clear();
			IsoWorld.Instance.RocketFlight.Clear();
			if (IsoWorld.Instance.lookingAtDailyChallenge)
			{
				IsoWorld.Instance.ResetLookingAtDailyChallenge();
			}

			if(Onboarding.Instance.phase == 0)
				HomeMenu.Instance.ShowTopBar();
		}
		else
		{
			Debug.LogWarning("Isoworld instance was null?");
		}
		if (MECharacterManager.Instance)
		{
			MECharacterManager.Instance.ClearCharacters();
		}
		if (Onboarding.Instance != null && Onboarding.Instance.dummyCurriculumChallenge != null)
		{
			Onboarding.Instance.dummyCurriculumChallenge.userChallenges.Clear();
		}
		// force logout of any admin accounts on this device
		if (!m_bGroupLoginActive)
		{
			m_sPassword = "";
			m_sGroupUsername = "";
		}

		NotificationsManager.Instance.messageScroller.Clear();
		NotificationsManager.Instance.messageScroller.Reset();
		NotificationsManager.Instance.messageScroller.selectedMessageScroll.Clear();
		NotificationsManager.Instance.messageScroller.selectedMessageScroll.HideWrapObjects();
		NotificationsManager.Instance.messageScroller.selectedNotification = false;
		UserSettings.Instance.unreadNotificationsBadge.SetActive(false);
		NotificationsManager.Instance.queuedNotifications.Clear();
		LoginManager.Instance.schoolInfo.Clear();

		m_sSessionToken = "";
		m_nUserID = 0;
		m_bCanExportKeychain = false;
		m_bCanExportDoodler = false;
		m_bCanExportAvatar = false;
		m_bCanExportBlocker = false;
		m_bCanExportToyDesigner = false;
		m_bCanExportGears = false;
		teacherEmail = string.Empty;
		UserSettings.Instance.wasInShop = false;

		HomeMenu.Instance.newDesignsBadge.SetActive(false);
		localUserInfo = null;
		hasShownMemberPopup = false;
		UserSettings.Instance.heroTexture.mainTexture = null;
#region PLACEHOLDER_EDITORS
		if (HeroEditor.Instance)
        {
		    HeroEditor.Instance.selectedSkinColour = Color.white;
		    HeroEditor.Instance.selectedHairColour = new Color(155f/255f, 95f/255f, 14f/255f);
        }
#endregion
        TODOList.Instance.ClearTasks();

		if (Competition.Instance)
        {
			if (Competition.Instance.currentCompetitionDetails != null)
			{
                Competition.Instance.ClearCurrentCompetition();
			}
            if (Competition.Instance.zonePanel && Competition.Instance.zonePanel.activeSelf)
			{
                Competition.Instance.DisplayCompetitionZone(false, false, true, false);
            }
        }
		if (PopulateAssets.Instance)
		{
			PopulateAssets.Instance.hasPopulatedDrawers = false;
			PopulateAssets.Instance.ResetCurrentCategories();
		}
		if (SelectedGalleryItem.Instance)
			SelectedGalleryItem.Instance.ResetPurchaseState();
		if (ImageEditor.Instance)
			ImageEditor.Instance.OnCancelButtonClicked(null);
		UserSettings.Instance.blockPackDatas.Clear();
		UserSettings.Instance.shapePackDatas.Clear();
		UserSettings.Instance.heroPackDatas.Clear();
		UserSettings.Instance.dashboardButton.SetActive(false);
		if (ShapeExplorer.Instance)
		{
			if (ShapeExplorer.Instance.rootObject.activeInHierarchy)
			{
				ShapeExplorer.Instance.Close();
			}
			ShapeExplorer.Instance.ResetInternalPacks();
			ShapeExplorer.Instance.userHasNoShaperUnlocksLeft = false;
			ShapeExplorer.Instance.userHasNoBlockerUnlocksLeft = false;
			ShapeExplorer.Instance.userHasNoHeroUnlocksLeft = false;
			ShapeExplorer.Instance.StopCoroutine("GetSmallShapePackImagesCoroutine");
			ShapeExplorer.Instance.outOfOrderSign.SetActive(false);
		}

		if (ChallengeBrowser.Instance)
		{
			ChallengeBrowser.Instance.HideSelectedChallenge();
			ChallengeBrowser.Instance.ClearFavouriteUsers();
			ChallengeBrowser.Instance.ResetScopes();
			ChallengeBrowser.Instance.seenUserChallenges = false;
			ChallengeBrowser.Instance.newToUserChallengesPanel.SetActive(false);
		}

		if (DesignManager.Instance)
		{
			DesignManager.Instance.ResetScopes();
		}

		if (ChallengeManager.Instance != null)
		{
			ChallengeManager.Instance.isoChallenges.Clear();
			ChallengeManager.Instance.ClearChallenges();
			ChallengeManager.Instance.HideChallengeScreen();
			ChallengeManager.Instance.checkpointRoot.SetActive(false);
			ChallengeManager.Instance.firstTimeToWorld = true;
			ChallengeManager.Instance.locationsFetchedThisSession = new bool[Enum.GetValues(typeof(ChallengeManager.ChallengeLocation)).Length];
			ChallengeManager.Instance.ClosePopupTutorials();
			ChallengeManager.Instance.skipChoiceScreen = false;
			if (ChallengeManager.CheckpointActive)
			{
				ChallengeManager.Instance.checkpointRealNameLoadingIndicator[LoginManager.Instance.visibleIdx].SetActive(false);
			}
			ChallengeManager.Instance.currentLocation = ChallengeManager.ChallengeLocation.navigationMap;
			IsoWorld.Instance.heroLocation = DoorType.academy;
		}
		
		LoginManager.Instance.realNamePanel.SetActive(false);
		if (LoginManager.Instance.realNameLoadingIndicator[LoginManager.Instance.visibleIdx] != null)
		{
			LoginManager.Instance.realNameLoadingIndicator[LoginManager.Instance.visibleIdx].SetActive(false);
		}
		if (LoginManager.Instance.newUserLoadingIndicator[LoginManager.Instance.visibleIdx] != null)
		{
			LoginManager.Instance.newUserLoadingIndicator[LoginManager.Instance.visibleIdx].SetActive(false);
		}

		if (ReferenceManagerStart.Instance)
		{
			ReferenceManagerStart.Instance.freeDesignPanel.SetActive(false);
		}

		if (ShapePanelManager.Instance != null)
		{
			ShapePanelManager.Instance.newShapesBadge.SetActive(false);
		}

		if (VoxelPanelManager.Instance != null)
		{
			VoxelPanelManager.Instance.newShapesBadge.SetActive(false);
		}

		NotificationsManager.Instance.ClearInAppNotifications();
		NotificationsManager.Instance.lastSetPasswordNotification = DateTime.Now.Subtract(new TimeSpan(1, 0, 0));
		NotificationsManager.Instance.SwitchPollingStatus(false, false);

		if (DesignManager.Instance != null)
		{
			if (DesignManager.Instance.UIPanel3D && DesignManager.Instance.UIPanel3D.activeSelf)
			{
				DesignManager.Instance.UIPanel3D.SetActive(false);
			}
			if (DesignManager.Instance.UIPanelDoodler && DesignManager.Instance.UIPanelDoodler.activeSelf)
			{
				DesignManager.Instance.UIPanelDoodler.SetActive(false);
			}
			if (DesignManager.Instance.UIPanelVoxel && DesignManager.Instance.UIPanelVoxel.activeSelf)
			{
				DesignManager.Instance.UIPanelVoxel.SetActive(false);
			}
			DesignManager.Instance.ClearDesigns();
		}

		UserSettings.Instance.licenseKeyDescription.SetActive(false);
		UserSettings.Instance.sectionUnlocked.SetActive(false);
		UserSettings.Instance.sectionLocked.SetActive(true);

		if (SampleWebView.Instance != null)
		{
			SampleWebView.Instance.onLogOut();
		}

		if (!string.IsNullOrEmpty(m_googleUID) || !string.IsNullOrEmpty(pendingGoogleUID))
		{
			m_googleUID = pendingGoogleUID = String.Empty;
			PlayerPrefs.DeleteKey("googleUID");
		}
		m_cleverUID = pendingCleverUID = String.Empty;
		PlayerPrefs.DeleteKey("cleverUID");

		m_microsoftUID = pendingMicrosoftUID = String.Empty;
		PlayerPrefs.DeleteKey("microsoftUID");

		m_appleUID = pendingAppleUID = String.Empty;
		PlayerPrefs.DeleteKey("appleUID");

		m_uaemoeUID = pendingUAEMOEUID = String.Empty;
		PlayerPrefs.DeleteKey("uaemoeUID");

		m_sOauthToken = pendingOauthToken = String.Empty;
		PlayerPrefs.DeleteKey("schoologyToken");
		// Clear the OAuth stored credentials
		m_sOauthToken = oAuthUIDRef = oAuthService = String.Empty;
		PlayerPrefs.DeleteKey("oAuthToken");
		PlayerPrefs.DeleteKey("oAuthService");
		googleClasses.Clear();

		// just in case logout is called during edit session
		if (ShapeManager.Instance != null && ShapeManager.Instance.isEditorEnabled)
		{
			if(BuyOptions.Instance != null)
			{
				Destroy(BuyOptions.Instance.gameObject);
			}
			if (ShapeEditor.IsShapeEditorEnabled)
			{
				ShapeEditor.Instance.DiscardChanges();
			}
			DesignInfo designInfo = ShapeManager.Instance.GetDesign();
			if (designInfo != null)
			{
				designInfo.lastChange = ShapeManager.Instance.lastChangeSaveTime;
				ShapeManager.Instance.needsASnapshot = false;
				ShapeManager.Instance.viewRotatedSinceSave = false;
				HeroEditor.Instance.needsSnapshot = false;
			}

			DesignManager.Instance.LeaveEditor(false, false, false, false, null);
			ShapeManager.Instance.HideLoadingIndicator();
			DesignManager.Instance.HideLoadingIndicator();
		}
		
		if (GameMaker.Instance)
		{
			GameBrowser.Instance.HideSelectedGame();
			GameBrowser.Instance.ClearFavouriteUsers();
			GameBrowser.Instance.ResetScopes();
			GameMaker.Instance.games[0].templateDesign = null;
			GameMaker.Instance.games[0].tutorialStep = 0;
			GameBrowser.Instance.hasMadeMaze = false;
			GameBrowser.Instance.templatePanel.SetActive(false);
			GameBrowser.Instance.gameScroller.Clear();
			GameBrowser.Instance.ClearTemplateDesigns();
			GameMaker.Instance.HideGameBrowser();
		}
		
		MeshManager.Instance.ClearMeshes();
		UserSettings.Instance.Clear();
		
		if (ShapeManager.Instance)
		{
			ShapeManager.Instance.lastEditedDesignId = ""; // need this to prevent merging when login different user
		}

		// clear any pending + completed social events e.g. share item previews
		HandleSocialEvents.Instance.ClearLists();

		if (DesignManager.Instance)
		{
			DesignManager.Instance.HideLoadingIndicator();
		}
		HandleSocialEvents.Instance.isWaitingForHeroMeshes = false;
		HandleSocialEvents.Instance.isLoggedIn = false;
		m_bLoggingInOutInProgress = false;
		if (!(UITestRunner.testModeActive)) Application.runInBackground = (false);
		if (!LoginManager.Instance.loginStep1_5.activeInHierarchy && !LoginManager.Instance.loginStep3a.activeInHierarchy && SelectedGalleryItem.Instance != null && DesignManager.Instance.selectedGalleryItemRoot.activeSelf)
		{
			DesignManager.Instance.HideSelectedGalleryItem();
		}

		// show the group log screen
		if (Instance.m_bGroupLoginActive)
		{
			LoginManager.Instance.ShowGroupLoginScreen();
			LoginManager.Instance.userButtonLabel.text = "";
#region PLACEHOLDER_EDITORS
			UserSettings.Instance.UpdateProfileButton(false);
#endregion
			UserSettings.Instance.HideMasterPanel(false, false);
			ReferenceManagerSplash.Instance.loginScreenCamera.gameObject.SetActive(true);
			ReferenceManagerSplash.Instance.loginScreenCamera.enabled = true;
			ReferenceManagerSplash.Instance.loginScreenCamera.GetComponent<UICamera>().enabled = true;
			LoginManager.Instance.loginScreenShowRequested = true;
		}
		else
		{
			PlayerPrefs.SetInt("AutoLogin", 0);            
			PlayerPrefs.SetString("DisplayName", "");            
			PlayerPrefs.SetInt("UserID", 0);            
			PlayerPrefs.Save();
			LoginManager.Instance.ShowLoginScreen();
		}

		AnalyticsManager.Instance.LoggedOut();

		if (HandleSocialEvents.Instance.loadLocalContentCoroutine != null)
		{
			StopCoroutine(HandleSocialEvents.Instance.loadLocalContentCoroutine);
		}

        if (MakerAssets.Instance.loadLocalDesignCoroutine != null)
        {
            StopCoroutine(MakerAssets.Instance.loadLocalDesignCoroutine);
        }

        if (MakerAssets.Instance.loadLocalMeshCoroutine != null)
        {
            StopCoroutine(MakerAssets.Instance.loadLocalMeshCoroutine);
        }

		Debug.Log("User successfully logged out!");
	}

	public string CleanUnicode(string textStore)
	{
		List<string> unicode = new List<string>();
		int z = -1;
		while (true)
		{
			z = textStore.IndexOf("\\u", z + 1);
			int nOffset = z + 6;

			if (z > -1 && nOffset > z && nOffset <= textStore.Length)
			{
				string candidate = textStore.Substring(z + 2, (nOffset - (z + 2)));
				if (Regex.IsMatch(candidate, "[a-f0-9][a-f0-9][a-f0-9][a-f0-9]"))
				{
					unicode.Add(candidate);
				}
			}
			else
			{
				break;
			}
		}

		foreach (string uni in unicode)
		{
			int number = System.Int32.Parse(uni, System.Globalization.NumberStyles.AllowHexSpecifier);

			if (number >= 0xD800 && number <= 0xDFFF)
			{
				textStore = textStore.Replace("\\u" + uni, "");
			}
		}

		return textStore;
	}

	private ReplyToProcess GetReplyById(string id)
	{
		foreach (var reply in _repliesPending) {
			if (reply.id == id) {
				return reply;
			}
		}
		return null;
	}

	// used when tokens have been spent
	public void UsedTokens(int numSpent)
	{
		if (numSpent > tokens)
		{
			Debug.LogError("user spent more tokens than they owen... shouldn't reach here");
			return;
		}
		
		tokens -= numSpent;
        UserSettings.Instance.profileSettingsTokenCountLabel.text = Instance.tokens.ToString();

		if (m_bIsConnectedToInternet)
		{
			AwardTokens(-numSpent);
		}
	}
	
	// used when tokens are gained
	public void GainedTokens(int numGained, bool updateLabel = true, bool localOnly = false, bool teacherGiven = false)
	{
		tokens += numGained;
        if (updateLabel)
            UserSettings.Instance.profileSettingsTokenCountLabel.text = tokens.ToString();

		if (m_bIsConnectedToInternet && !localOnly)
		{
			AwardTokens(numGained);
			if (teacherGiven)
			{
				RemoveTokensFromTeacherGroup(numGained);
			}
		}
	}

	public bool IsValidLoginMethod(string sMethod)
    {
        return (sMethod == "LoginUser" || sMethod == "LogoutUser" || sMethod == "CreateAccountWithUsername" ||
                sMethod == "LoginWithQR" || IsValid3rdPartyLoginMethod(sMethod) ||
                // multi method calls:
                sMethod.StartsWith("ApplePreLogin") || sMethod.StartsWith("CleverPreLogin") || sMethod.StartsWith("GoogleAuthPreLogin") ||
                sMethod.StartsWith("MicrosoftPreLogin") || sMethod.StartsWith("SchoologyAuthPreLogin") || sMethod == "UAEMOEPreLogin" ||
				sMethod.StartsWith("SendForgetPasswordLink") ||
				sMethod == "GetInitialHeroMeshUids" || sMethod == "GetRandomUsername" ||
				sMethod == "SetUserCurriculum"
        );
    }

	public bool IsValid3rdPartyLoginMethod(string sMethod)
        {
            return  (sMethod == "LoginWithApple" || sMethod == "LoginWithAppleAppAuth" || sMethod == "LoginWithAppleOAuth" ||
				sMethod == "LoginWithClever" || sMethod == "LoginWithCleverOAuth" ||
				sMethod == "LoginWithGoogleFirebase" || sMethod == "LoginWithGoogleAppAuth" || sMethod == "LoginWithGoogle" || sMethod == "LoginWithGoogleOAuth" ||
				sMethod == "LoginWithMicrosoft" || sMethod == "LoginWithMicrosoftAppAuth" || sMethod == "LoginWithMicrosoftOAuth" ||
				sMethod == "LoginWithSchoology" || sMethod == "LoginWithSchoologyAppAuth" || sMethod == "LoginWithSchoologyOAuth" ||
				sMethod == "LoginWithUAEMOE" || sMethod == "LoginWithUAEMOEOAuth" );
        }

    public void LogDictionary(Dictionary<string, object> aData)
	{
		string sResult =  (new TimeSpan(DateTime.Now.Ticks - MakerAssets.ticksAtStart).TotalSeconds.ToString("N2")) + "\n";
        
		if (aData != null)
		{
			foreach (var pair in aData)
			{
				if (pair.Key != "result" && pair.Key != "request_type") {
					sResult += pair.Key + "=\"" + pair.Value + "\"\n";
				}
				if (pair.Value != null)
				{
					try
					{
						Dictionary<string, object>[] dicts = (Dictionary<string, object>[])pair.Value;
						foreach (var dict in dicts)
						{
							sResult += "\n";
							foreach (var pair2 in dict)
							{
								sResult += pair2.Key + "    =\"" + pair2.Value + "\"\n";
							}
							sResult += "\n";
                        }
					}
					catch
					{						
					}
					if (pair.Value is IDictionary)
					{
						Dictionary<string, object> dict = (Dictionary<string, object>)pair.Value;
						foreach (var pair2 in dict)
						{
							sResult += pair2.Key + "    =\"" + pair2.Value + "\"\n";
						}
						sResult += "\n";
                    }
					else if (pair.Value.GetType() == typeof(string).MakeArrayType())
					{
						
						string[] arrayValues = (string[])pair.Value;
						foreach(string str in arrayValues){
							sResult += str + "\n";
						}
						sResult += "\n";
						
						
					}
				}
			}
			Debug.Log (sResult);
		}
	}

	public void AppGetMECharacters(GameObject pReceiver)
	{
		WWWForm request = new WWWForm();
        request.AddField("version", appVersion);
		request.AddField("method", "AppGetMECharacters");

		StartCoroutine(PerformQuery(m_sServiceUrl, request, "AppGetMECharacters", pReceiver));
	}
    
    void HandleReply(string linkedReplyId, string fMethod = "", GameObject fReceiver = null, string fClientData = "")
    {
        LanguageManager lm = LanguageManager.Instance;

		var reply = GetReplyById(linkedReplyId);
		var fro = reply == null ? fReceiver : reply.pReceiver;
		var sMethod = reply == null ? fMethod : reply.sMethod;
		var clientDat = reply == null ? fClientData : reply.clientData;
		var fdata = reply == null ? null : reply.aData;

		// if logged out on device we need to ignore everything except login/logout calls when they arrive back
		if(!IsValidLoginMethod(sMethod) && !m_bIsLoggedIn && !isImageMaker && sMethod != "CheckTeacherPin" && sMethod != "AppGetMECharacters")
		{
			Debug.Log("Ignore " + sMethod + " due to logout");
			return;
		}

		if (reply != null && reply.exception != null)
		{
			Debug.Log("Exception from processing " + sMethod + " : " + reply.exception.Message + " - text is: ");
			Debug.Log(reply.responseData);
		}
		
        // store the last response method and result for automated tests to check up on
		lastResponse = sMethod + (fdata != null ? (fdata.ContainsKey("result") ? fdata["result"] : "no result") : "null");

        // no data dictionary present means some other error handled before talking with the server (e.g. file upload failure)
        if (fdata == null)
        {
            fdata = new Dictionary<string, object>();
            fdata.Add("result", 0);
            fdata.Add("request_type", sMethod);
        }

        if (!fdata.ContainsKey("result"))
        {
            // if no result given due to an error then assume failure
            fdata.Add("result", 0);

            Debug.LogError("This shouldn't even happen - result added in PrepareReply");
        }

		// if there was client connectivity error then go offline
		if (fdata.ContainsKey("connectionError"))
		{
			SetOfflineState();
		}

		// if there was DNS error and we receive it go offline
		if(fdata.ContainsKey("msg") && fdata["msg"].ToString().Contains("the remote name could not be resolved"))
        {
			SetOfflineState();
		}
		if (clientDat != null)
		{
			fdata.Add("clientData", clientDat);
		}

		bool tokenReceived = false;
		string msg = "";

		// if token is invalid should force log-out
		if ((int)fdata["result"] == -1)
		{
			// if there was a user login id, check that matches current user, otherwise may have been from slow response (i.e. retried without timeout and login user hasn't logged out yet)
			if(!fdata.ContainsKey("id") || (string)(fdata["id"]) == m_nUserID.ToString())
			{
				LogDictionary(fdata);
				tokenReceived = true;
				fdata["result"] = 0;  // treat the failure
			}
			else
			{
				Debug.Log("Ignore token error if it relates to old user (e.g. from retry of slow response)");
				return;
			}
		}

		if (fdata.ContainsKey("msg"))
		{
			if (lm && fdata.ContainsKey("msgKey"))
				msg = lm.GetTextValue((string)fdata["msgKey"]);
			else
				msg = (string)fdata["msg"];
		}

		if (!IsValidLoginMethod(sMethod))
		{
			if (sMethod == "ChangePassword")
			{
				if ((int)fdata["result"] != 0)
				{
					PasswordUpdated(m_sPasswordClear);
				}
			}
			else if (sMethod == "GetMissingMeshes" || sMethod == "GetDesignData" || sMethod == "GetMeshData")
			{
				fdata.Add("receiver", fro);
				fro = HandleSocialEvents.Instance.gameObject;
			}
			else if (sMethod == "AddMesh")
			{
				if (isImageMaker && ProductCreator.waitingOnAddMesh)
				{
					ProductCreator.waitingOnAddMesh = false;
				}
			}
			else if (sMethod == "SetExportFlag")
			{
				if ((int)fdata["result"] == 0)
				{
					if (lm)
					{
						PopupManager.Instance.ShowInfoPopup(lm.GetTextValue("PopupTitle56"), (msg == "" ? lm.GetTextValue("PopupContent11") : msg) + "\n" + lm.GetTextValue("PopupContent44"), lm.GetTextValue("ButtonOk"), null);
					}
					else
					{
						PopupManager.Instance.ShowInfoPopup("Buy Export Addon Error", (msg == "" ? "Unknown error has occurred." : msg) + "\nPlease contact our support team.", "OK", null);
					}
                }
                else
                {
					if (fdata.ContainsKey("CanExportKeychain"))
					{
						m_bCanExportKeychain = (string)fdata["CanExportKeychain"] == "t";
						m_bCanExportDoodler = (string)fdata["CanExportDoodler"] == "t";
						m_bCanExportAvatar = (string)fdata["CanExportAvatar"] == "t";
						m_bCanExportBlocker = (string)fdata["CanExportBlocker"] == "t";
						m_bCanExportToyDesigner = fdata.ContainsKey("CanExportToyDesigner") && (string)fdata["CanExportToyDesigner"] == "t";
						m_bCanExportGears = fdata.ContainsKey("CanExportGears") && (string)fdata["CanExportGears"] == "t";
					}
				}
			}
            else if (sMethod == "GetShouldCensor")
            {
                if ((int) fdata["result"] != 0)
                {
                    m_bShouldCensorGirlCharacter = (bool) fdata["censor"];
                    PlayerPrefs.SetInt("ShouldCensor", m_bShouldCensorGirlCharacter ? 1 : 0);
                }
            }
            else if (sMethod == "AppGetMECharacters")
            {
                if ((int)fdata["result"] == 1 && fdata.ContainsKey("me_characters"))
                {
                    if (!new DirectoryInfo(MakerAssets.PATH_ME_CHARACTERS).Exists)
                    {
	                    Directory.CreateDirectory(MakerAssets.PATH_ME_CHARACTERS);
                    }

	                var buildTime = DateTime.MinValue;
	                if (!DateTime.TryParse(CyneRa.Settings.StaticSettings.buildInfo.buildTime, out buildTime))
	                {
		                Debug.Log("Failed to parse build built time " + CyneRa.Settings.StaticSettings.buildInfo.buildTime);
	                }

	                var cachedCharsFile = new FileInfo(MakerAssets.PATH_ME_CHARACTERS + "MECharacters.cache");
	                if (cachedCharsFile.Exists)
	                {
		                GetHeroDesignCache.cachedCharacters = File.ReadAllLines(cachedCharsFile.FullName).ToList();
	                }
	                
                    var dicts = (Dictionary<string, object>[])fdata["me_characters"];
                    foreach (var dict in dicts)
                    {
	                    var meCharId = dict["MECharacterID"].ToString();
	                    var charUpdatedTime = DateTime.Now;
	                    if (!DateTime.TryParse((string)dict["MEHeroUpdatedAt"], out charUpdatedTime))
	                    {
		                    Debug.Log("Failed to parse character update time " + (string)dict["MEHeroUpdatedAt"]);                        
	                    }
	                    
						var encodedMeCharID = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(meCharId));
	                    if (GetHeroDesignCache.cachedCharacters == null || 
	                        !cachedCharsFile.Exists ||
	                        !GetHeroDesignCache.cachedCharacters.Contains(encodedMeCharID) || 
	                        cachedCharsFile.LastWriteTime <= charUpdatedTime)
	                    {
		                    var maybeProbablyCachedFile = Path.Combine(UnityEngine.Application.streamingAssetsPath, meCharId + ".tar.gz");
		                    if (new FileInfo(maybeProbablyCachedFile).Exists && buildTime > charUpdatedTime)
		                    {
			                    GetHeroDesignCache.GenerateCache(maybeProbablyCachedFile, MakerAssets.PATH_ME_CHARACTERS + meCharId, meCharId);
		                    }
		                    else
		                    {
			                    var savedPath = MakerAssets.PATH_ME_CHARACTERS + meCharId +".tar.gz";
			                    var charzTar = new FileInfo(savedPath);
			                    if (!charzTar.Exists || charzTar.CreationTime < charUpdatedTime)
			                    {
				                    StartCoroutine(GetHeroDesignCache.GetFileFromUrl((string) dict["MECharacterDataUrl"], savedPath, MakerAssets.PATH_ME_CHARACTERS + meCharId, meCharId));
				                    GetHeroDesignCache.coroutines.Add(meCharId);
			                    }
		                    }						    
	                    }                    
                    }
                    
                    StartCoroutine(GetHeroDesignCache.RecordCacheTime(cachedCharsFile.FullName));

                    MECharacterManager.Instance.CachedMECharacters = dicts;
                }
            }
        }

        if (fdata.ContainsKey("new_points_info"))
        {
			var tempDict = (Dictionary<string, object>)fdata["new_points_info"];
            var pointsAdded = (int)tempDict["points_added"];
            var currentPoints = (int)tempDict["current_points"];
            var levelEnd = Int32.Parse((string)tempDict["level_end"]);
            var pointsRequired = Int32.Parse((string) tempDict["points_required"]);
            var levelNumber = Int32.Parse((string)tempDict["level"]);
            var levelName = (string) tempDict["title"];
			var tokensAdded = 0;
			if (tempDict.ContainsKey("tokens"))
			{
				tokensAdded = (int) tempDict["tokens"];
			}
			var levelUp = fdata.ContainsKey("challengeReward") && ShapeManager.Instance.isEditorEnabled;
            UserSettings.Instance.AwardPoints(pointsAdded, currentPoints, levelEnd - pointsRequired, levelEnd, levelNumber,
                levelName, tokensAdded, levelUp);
        }

		// handle responses
		if (fro && fro.activeInHierarchy)
			fro.SendMessage("HandleReplies", fdata);

		if (!isImageMaker && tokenReceived && sMethod != "LogoutUser" && IsLoggedIn)
		{
            AnalyticsManager.Instance.LogEvent("User:LogOutDueToToken", -1);

			// flag that given reply has invalid token - force logout in this case, on first encounter
			m_bLoggingInOutInProgress = true;
			OnLoggedOut();
			if (m_bIsConnectedToInternet)
			{
				LoginManager.Instance.ShowInfoPopup(lm.GetTextValue("PopupTitle79"), lm.GetTextValue("PopupContent73"));
			}
		}
		else if(isImageMaker && tokenReceived)
		{
			Debug.Log("token outdated for method " + sMethod);
		}

		for (var i = _repliesPending.Count - 1; i >= 0; i--) {
			var aReply = _repliesPending [i];
			if (aReply.id == linkedReplyId ) {
				_repliesPending.RemoveAt(i);
				return;
			}
		}
	}
    
    public void ShutDownNetworking()
    {
        if (usingWebPipe && webPipe != null)
        {
            webPipe.Close();
        }

        waitingForExit = true;
    }

    private void CloseHttpWebRequest( NativeWebRequest request )
    {
        webPipe.CloseHttpWebRequest(request);
    }
}
