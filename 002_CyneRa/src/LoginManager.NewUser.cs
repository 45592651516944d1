/*
 * Drives the new-user and login screens: it builds a blank hero design and hands it to the editor,
 * validates and submits the real-name and grade form, walks the class-choice steps, and plays the
 * welcome sequence once an account exists. It also reads login data passed in through a launch URI
 * and manages loading indicators and the group-login student grid. Many UI fields are parallel
 * arrays indexed by visibleIdx, so every method reads and writes the same slot. _tempHero is the
 * design in progress, shared by StartMakeHeroButtonPressed, EditTempHero, BackToMakingHeroPressed
 * and BackToLoginOrNewPanel.
 */
using UnityEngine;
using System.Collections;
using DarkTonic.MasterAudio;
using DG.Tweening;
using System.Collections.Generic;
using SmartLocalization;
using UnityEngine.UI;
using System.Linq;
using CyneRa;
using CyneRa.Utilities;
using Object = UnityEngine.Object;
using UnityEngine.SceneManagement;
using DataModel;

using Random = UnityEngine.Random;
using System;

public partial class LoginManager : MonoBehaviour
{

	#region Login Screen
	/// <summary>
	/// Discards any hero in progress and resets the editor hero, so the next
	/// StartMakeHeroButtonPressed builds a fresh design. It then closes the sub-panels, moves the
	/// camera to the login-or-new transform for visibleIdx, and tells SocialManager the user is
	/// logged out.
	/// </summary>
	public void BackToLoginOrNewPanel()
	{
		if (_tempHero != null)
		{
			HeroEditor.Instance.ResetHero(false, true);
			_tempHero = null;
		}

		HideErrors();
		loginUserPanel.SetActive(false);
		teacherPasswordPanel[visibleIdx].SetActive(false);
		letsCreatePanel.SetActive(false);

		var transforms = ReferenceManagerSplash.Instance.home3DSceneTransformLoginOrNew;
		ReferenceManagerSplash.Instance.home3DSceneCamera.transform.position = transforms[visibleIdx].position;
		ReferenceManagerSplash.Instance.home3DSceneCamera.transform.rotation = transforms[visibleIdx].rotation;
		ReferenceManagerSplash.Instance.editorHero.gameObject.SetActive(true);

		SocialManager.Instance.OnLoggedOut();
	}

	/// <summary>
	/// Schedules CreateNewAvatarTimeout for 5 seconds later through Invoke before loading starts.
	/// An existing _tempHero is reused, so coming back here keeps earlier edits instead of creating
	/// a new design.
	/// </summary>
	public void StartMakeHeroButtonPressed()
	{
		Invoke("CreateNewAvatarTimeout", 5f);
		if (_tempHero == null)
		{
			_tempHero = new DesignInfo
			{
				designType = EnuDesignType.Hero,
				appVersion = SocialManager.Instance.appVersion,
				cameraPosition = DesignInfo.defaultHeroCameraPosition,
				cameraRotation = DesignInfo.defaultHeroCameraRotation,
				cameraFOV = DesignInfo.defaultHeroCameraFOV,
				heroData = new DataModelHero(),
				modificationDate = DateTime.Now,
				creationDate = DateTime.Now,
				hotScore = DateTime.Now,
				lastChange = DateTime.Now.Ticks,
				globalUID = SocialManager.Instance.GenerateGUID(),
				neverSaved = true,
				isShared = false,
				isDataLoaded = true
			};
		}
		ShowLoadingIndicator();
		// The coroutine is started by name, so it can also be stopped by name with StopCoroutine.
		StartCoroutine("EditTempHero");

		AnalyticsManager.Instance.LogUnityAnalyticsEvent("startMakeHero", null);
		AnalyticsManager.Instance.LogEvent("User:Create:StartHeroPressed");
	}

	/// <summary>
	/// Returns at once while a tutorial is active. Otherwise, if an output log exists and the
	/// device is online, it emails that log along with device and platform details. The error is
	/// logged in every case that gets past the tutorial check, including when nothing is sent.
	/// </summary>
	void CreateNewAvatarTimeout()
	{
		if (PopupTutorials.Instance.ActiveTutorial != null) { return; }

		string log = SocialManager.Instance.GetOutputLogData();
		if (!string.IsNullOrEmpty(log) && SocialManager.Instance.m_bIsConnectedToInternet)
		{
			string userdetails = "Device type: " + SystemInfo.deviceType + " / name: " + SystemInfo.deviceName + " / model: " + SystemInfo.deviceModel + " / operating system: " + SystemInfo.operatingSystem + " / Application.platform: " + Application.platform;
			SocialManager.Instance.EmailUserQuestion("CreateNewAvatarTimeout", userdetails, log, false, HandleSocialEvents.Instance.gameObject);
		}
		Debug.LogError("BROKEN?");
    }

    /// <summary>
    /// Loads the editor scene first if ShapeManager has no instance, and waits for that coroutine
    /// to finish before it sets paths and default meshes. It then waits frame by frame until local
    /// meshes finish loading, and only after that opens the editor on _tempHero.
    /// </summary>
    IEnumerator EditTempHero()
	{
		if (ShapeManager.Instance == null)
		{
			yield return MakerAssets.Instance.StartCoroutine(LoadEditorScene());
		}
		MakerAssets.Instance.SetPaths(true);
		MeshManager.Instance.RemoveNonDefaultMeshes();
		HeroEditor.Instance.PopulateDefaultHeroMeshes(false);
		HideLoadingIndicator();

		ReferenceManagerSplash.Instance.loginScreenCamera.gameObject.SetActive(false);
		DesignManager.Instance.selectedDesign = _tempHero;

		while (MakerAssets.Instance.isLoadingLocalMeshes)
		{
			yield return null;
		}
		DesignManager.Instance.StartGoToEditor("Edit", SelectedGalleryItem.Instance.editButton);
    }

	/// <summary>
	/// Clears _originalUsername so the username panel opens as a new entry, not an edit of an
	/// existing name.
	/// </summary>
	public void OpenUsernamePanel()
	{
		letsCreatePanel.SetActive(false);
		ResetUsernamePanel();
		_originalUsername = string.Empty;
		OpenPanel(usernamePanel);
		ReferenceManagerSplash.Instance.home3DSceneCamera.transform.position = ReferenceManagerSplash.Instance.home3DSceneTransformLetsCreate[visibleIdx].position;
		ReferenceManagerSplash.Instance.home3DSceneCamera.transform.rotation = ReferenceManagerSplash.Instance.home3DSceneTransformLetsCreate[visibleIdx].rotation;
	}

	/// <summary>
	/// Puts the username panel back to its normal state: the question sprite is hidden, the input
	/// is empty, and the header and sub-header show their normal texts and colours.
	/// </summary>
	public void ResetUsernamePanel()
	{
		usernameQuestionSprite[visibleIdx].SetActive(false);
		newUsernameInput[visibleIdx].value = string.Empty;
		usernameHeaderLabel[visibleIdx].text = LanguageManager.Instance.GetTextValue("LoginUsernameHeaderNormal");
		usernameHeaderLabel[visibleIdx].color = new Color(0, 0.6784314f, 0.65882355f);
		usernameSubHeaderLabel[visibleIdx].text = LanguageManager.Instance.GetTextValue("LoginUsernameSubHeaderNormal");
	}

	public void ViewPrivacyPolicy()
	{
		Application.OpenURL("https://www.cynera.example/legal-privacy");
	}

	/// <summary>
	/// In the checkpoint case the input is prefilled with realName, and textBeforeFixes is set to
	/// match because SubmitRealName reads that property, not value. The non-checkpoint branch
	/// always clears the input and does not use realName.
	/// </summary>
	public void ResetRealNamePanel(string realName = "")
	{
		if (ChallengeManager.Instance != null && ChallengeManager.CheckpointActive)
		{
			ChallengeManager.Instance.checkpointRealNameLoadingIndicator[visibleIdx].SetActive(false);
			ChallengeManager.Instance.checkpointRealNameInput[visibleIdx].value = realName;
			ChallengeManager.Instance.checkpointRealNameInput[visibleIdx].gameObject.GetComponent<SL_NGUIInput>().textBeforeFixes = realName;
			ChallengeManager.Instance.checkpointRealNameGradePopup[visibleIdx].value = ChallengeManager.Instance.checkpointRealNameGradePopup[visibleIdx].defaultItem;
			ChallengeManager.Instance.checkpointRealNameHeader[visibleIdx].text = LanguageManager.Instance.GetTextValue("RealNameHeader");
			ChallengeManager.Instance.checkpointRealNameHeader[visibleIdx].color = new Color(0, 0.6784314f, 0.65882355f);
			ChallengeManager.Instance.checkpointRealNameSubHeader[visibleIdx].text = LanguageManager.Instance.GetTextValue("RealNameSubHeader");
			ChallengeManager.Instance.checkpointRealNameInputBorder[visibleIdx].color = new Color(0.8117647f, 0.827451f, 0.827451f);
			ChallengeManager.Instance.checkpointRealNameGradeBorder[visibleIdx].color = new Color(0.8117647f, 0.827451f, 0.827451f);
		}
		else
		{
			realNameLoadingIndicator[visibleIdx].SetActive(false);
			realNameInput[visibleIdx].value = string.Empty;
			realNameGradePopup[visibleIdx].value = realNameGradePopup[visibleIdx].defaultItem;
			realNameHeader[visibleIdx].text = LanguageManager.Instance.GetTextValue("RealNameHeader");
			realNameHeader[visibleIdx].color = new Color(0, 0.6784314f, 0.65882355f);
			realNameSubHeader[visibleIdx].text = LanguageManager.Instance.GetTextValue("RealNameSubHeader");
			realNameInputBorder[visibleIdx].color = new Color(0.8117647f, 0.827451f, 0.827451f);
			realNameGradeBorder[visibleIdx].color = new Color(0.8117647f, 0.827451f, 0.827451f);
		}
	}

	/// <summary>
	/// Both fields are checked before the method decides anything, so the name border and the grade
	/// border can both show an error at once. A name made only of whitespace counts as empty. A
	/// grade counts as missing when it is null or still equal to the popup's default item.
	/// </summary>
	public void SubmitRealName()
	{
		if (ChallengeManager.Instance != null && ChallengeManager.CheckpointActive)
		{
			bool errorProblem = false;
			if (ChallengeManager.Instance.checkpointRealNameInput[visibleIdx].value.Trim() == string.Empty)
			{
				ChallengeManager.Instance.checkpointRealNameInputBorder[visibleIdx].color = new Color(0.9372549f, 0.21568628f, 0.25882354f);
				errorProblem = true;
			}
			else
			{
				ChallengeManager.Instance.checkpointRealNameInputBorder[visibleIdx].color = new Color(0.8117647f, 0.827451f, 0.827451f);
			}
			if (ChallengeManager.Instance.checkpointRealNameGradePopup[visibleIdx].value == null || ChallengeManager.Instance.checkpointRealNameGradePopup[visibleIdx].value == ChallengeManager.Instance.checkpointRealNameGradePopup[visibleIdx].defaultItem)
			{
				ChallengeManager.Instance.checkpointRealNameGradeBorder[visibleIdx].color = new Color(0.9372549f, 0.21568628f, 0.25882354f);
				errorProblem = true;
			}
			else
			{
				ChallengeManager.Instance.checkpointRealNameGradeBorder[visibleIdx].color = new Color(0.8117647f, 0.827451f, 0.827451f);
			}
			if (errorProblem)
			{
				ChallengeManager.Instance.checkpointRealNameHeader[visibleIdx].text = LanguageManager.Instance.GetTextValue("PopupTitleStlDownload");
				ChallengeManager.Instance.checkpointRealNameSubHeader[visibleIdx].text = LanguageManager.Instance.GetTextValue("RealNameError");
				ChallengeManager.Instance.checkpointRealNameHeader[visibleIdx].color = new Color(0.9372549f, 0.21568628f, 0.25882354f);

				// On a failed check the editor hero's Animator crossfades to the "defeated" state
				// over 0.25 seconds.
				ReferenceManagerSplash.Instance.editorHero.GetComponent<Animator>().CrossFade("defeated", 0.25f);
			}
			else
			{
				// The submitted name comes from textBeforeFixes, trimmed, not from the displayed
				// value.
				var realName = ChallengeManager.Instance.checkpointRealNameInput[visibleIdx].gameObject.GetComponent<SL_NGUIInput>().textBeforeFixes.Trim();
				var gradeDescription = ChallengeManager.Instance.checkpointRealNameGradePopup[visibleIdx].value;
				ChallengeManager.Instance.checkpointRealNameLoadingIndicator[visibleIdx].SetActive(true);
				SocialManager.Instance.SubmitRealNameAndGrade(realName, gradeDescription, gameObject);
				// In the checkpoint path the local user info is refreshed, then realname is set
				// and saved.
				MakerAssets.Instance.SetLocalUserInfo(false);
				SocialManager.Instance.localUserInfo.realname = realName;
				SocialManager.Instance.localUserInfo.Save();
				AnalyticsManager.Instance.LogEvent("Checkpoint:RealName:Submit");
			}
		}
		else
		{
			// Same validation as the checkpoint branch, but applied to this panel's own fields.
			bool errorProblem = false;
			if (realNameInput[visibleIdx].value.Trim() == string.Empty)
			{
				realNameInputBorder[visibleIdx].color = new Color(0.9372549f, 0.21568628f, 0.25882354f);
				errorProblem = true;
			}
			else
			{
				realNameInputBorder[visibleIdx].color = new Color(0.8117647f, 0.827451f, 0.827451f);
			}
			if (realNameGradePopup[visibleIdx].value == null || realNameGradePopup[visibleIdx].value == realNameGradePopup[visibleIdx].defaultItem)
			{
				realNameGradeBorder[visibleIdx].color = new Color(0.9372549f, 0.21568628f, 0.25882354f);
				errorProblem = true;
			}
			else
			{
				realNameGradeBorder[visibleIdx].color = new Color(0.8117647f, 0.827451f, 0.827451f);
			}
			if (errorProblem)
			{
				realNameHeader[visibleIdx].text = LanguageManager.Instance.GetTextValue("PopupTitleStlDownload");
				realNameSubHeader[visibleIdx].text = LanguageManager.Instance.GetTextValue("RealNameError");
				realNameHeader[visibleIdx].color = new Color(0.9372549f, 0.21568628f, 0.25882354f);

				ReferenceManagerSplash.Instance.editorHero.GetComponent<Animator>().CrossFade("defeated", 0.25f);
			}
			else
			{
				var realName = realNameInput[visibleIdx].gameObject.GetComponent<SL_NGUIInput>().textBeforeFixes.Trim();
				var gradeDescription = realNameGradePopup[visibleIdx].value;
				realNameLoadingIndicator[visibleIdx].SetActive(true);
				SocialManager.Instance.SubmitRealNameAndGrade(realName, gradeDescription, gameObject);
				// Creates a UserInfo when none exists so realname can be stored. Unlike the
				// checkpoint path, nothing is saved here.
				if (SocialManager.Instance.localUserInfo == null)
				{
					SocialManager.Instance.localUserInfo = new UserInfo();
				}
				SocialManager.Instance.localUserInfo.realname = realName;
				AnalyticsManager.Instance.LogEvent("Login:RealName:Submit");
			}
		}
	}

	/// <summary>
	/// Maps 1 to "K-2" and 2 to "3-4". Any other value, including 0 and negative numbers, returns
	/// "5-8".
	/// </summary>
	public static string GetGradeFromCurriculum(int curric)
	{
		if (curric == 1)
		{
			return "K-2";
		}
		if (curric == 2)
		{
			return "3-4";
		}
		return "5-8";
	}

	public void BackFromRealName()
	{
		realNamePanel.SetActive(false);
		classChoicePanel.SetActive(true);
	}

	/// <summary>
	/// When online, the login screen is hidden through a coroutine. When offline, the stored
	/// username, password and user ID are passed to LoginOffline instead.
	/// </summary>
	public void WelcomeNextButtonPressed()
	{
		MasterAudio.StopAllOfSound("WelcomeLoop");

		if (SocialManager.Instance.m_bIsConnectedToInternet)
		{
			StartCoroutine(HideLoginScreen(false, true));
		}
		else
		{
			HandleSocialEvents.Instance.LoginOffline(SocialManager.Instance.m_sUsername, SocialManager.Instance.m_sPassword, SocialManager.Instance.m_nUserID);
		}
	}

	/// <summary>
	/// Reopens the editor on the existing _tempHero without loading again. If _tempHero is null,
	/// selectedDesign becomes null.
	/// </summary>
	public void BackToMakingHeroPressed()
	{
		ReferenceManagerSplash.Instance.loginScreenCamera.gameObject.SetActive(false);
		DesignManager.Instance.selectedDesign = _tempHero;
		DesignManager.Instance.StartGoToEditor("Edit", SelectedGalleryItem.Instance.editButton);
    }

    public void NotInSchoolPressed()
	{
		ipDetectedPanel.SetActive(false);
		ChallengeManager.Instance.OpenCheckpointOfType(true, false);

		AnalyticsManager.Instance.LogUnityAnalyticsEvent("notInDetectedSchool");
		AnalyticsManager.Instance.LogEvent("User:Create:NotInDetectedIp");
	}

	public void YesInSchoolPressed()
	{
		ipDetectedPanel.SetActive(false);
		classChoicePanel.SetActive(true);

		AnalyticsManager.Instance.LogUnityAnalyticsEvent("yesInDetectedSchool");
		AnalyticsManager.Instance.LogEvent("User:Create:YesInDetectedIp");
	}

	/// <summary>
	/// Class-code settings are cleared only when a code ID is set (nonzero), before the IP-detected
	/// panel is shown again.
	/// </summary>
	public void BackToIpDetectedPanel()
	{
		if (UserSettings.Instance.GetCodeID() != 0)
		{
			UserSettings.Instance.UpdateUserCategorySettings(0, "", 0);
			SocialManager.Instance.ClearCodes();
		}
		classChoicePanel.SetActive(false);
		ipDetectedPanel.SetActive(true);
	}

	/// <summary>
	/// Finds the first detected class whose title matches the popup text and verifies its friendly
	/// code. The loading indicator is shown even when no title matches, in which case nothing is
	/// verified.
	/// </summary>
	public void ClassCodeNextButtonPressed()
	{
		foreach (var c in _detectedClasses)
		{
			if (c.title == classChoicePopup[visibleIdx].value)
			{
				SocialManager.Instance.VerifyClassCode(c.friendlyCode, HandleSocialEvents.Instance.gameObject);
				break;
			}
		}

		classChoiceLoading[visibleIdx].SetActive(true);
		AnalyticsManager.Instance.LogUnityAnalyticsEvent("selectedClass");
		AnalyticsManager.Instance.LogEvent("User:Create:SetClass");
	}

	/// <summary>
	/// Every response follows the same path: teachers go straight to OnCreatedUser, and all other
	/// users get a reset real-name panel.
	/// </summary>
	public void ChooseClassResponse(bool success)
	{
		classChoiceLoading[visibleIdx].SetActive(false);
		classChoicePanel.SetActive(false);
		if (SocialManager.Instance.isTeacher)
		{
			OnCreatedUser();
		}
		else
		{
			ResetRealNamePanel();
			realNamePanel.SetActive(true);
		}
	}
	#endregion

	#region Login And Create New Account

	void ResetSubmitUsernameButton()
	{
		_usernameSuggested = false;
	}

	/// <summary>
	/// Tweens the camera to the welcome transform over 1 second. Its orthographic size is tweened
	/// to 44 through the AdjustCameraOrthoSize update callback.
	/// </summary>
	public void OnCreatedUser()
	{
		iTween.MoveTo(ReferenceManagerSplash.Instance.home3DSceneCamera.gameObject, iTween.Hash("position", ReferenceManagerSplash.Instance.home3DSceneTransformWelcomeHero.transform.position, "time", 1f, "easetype", iTween.EaseType.easeInOutCubic));
		iTween.RotateTo(ReferenceManagerSplash.Instance.home3DSceneCamera.gameObject, iTween.Hash("rotation", ReferenceManagerSplash.Instance.home3DSceneTransformWelcomeHero.transform, "time", 1f, "easetype", iTween.EaseType.easeInOutCubic));
		iTween.ValueTo(this.gameObject, iTween.Hash("from", ReferenceManagerSplash.Instance.home3DSceneCamera.orthographicSize, "to", 44f,
			"time", 1f, "easetype", iTween.EaseType.easeInOutCubic, "onupdate", "AdjustCameraOrthoSize", "onupdatetarget", gameObject));
		ReferenceManagerSplash.Instance.editorHero.GetComponent<Animator>().Play("chickenDance");
		MasterAudio.PlaySoundAndForget("SlideIn");
		MasterAudio.PlaySoundAndForget("WelcomeLoop");

		// Resets the creation flags and tutorial prompts, reloads the local user info and user
		// list, and marks that a user was created this session.
		creatingUser = false;
		SocialManager.Instance.doneCustomPartTutorial = false;
		SocialManager.Instance.closedCustomPartPrompt = false;
		HandleSocialEvents.Instance.ClearLists();

		ReferenceManagerSplash.Instance.loginScreenCamera.gameObject.SetActive(true);
		loginOrNewPanel.SetActive(false);
		loginStep1.SetActive(true);
		ChallengeManager.Instance.checkpointRoot.SetActive(false);
		MakerAssets.Instance.SetLocalUserInfo(false);
		SocialManager.Instance.LoadUserList();
		createdUserThisSession = true;

		HideErrors();
		loginUserPanel.SetActive(false);
		// The Next button starts hidden. ShowWelcomeNextButton, started by name, runs after the
		// welcome panel appears.
		welcomeUserNextButton[visibleIdx].gameObject.SetActive(false);
		welcomeUsernameLabel[visibleIdx].text = SocialManager.Instance.m_sUsername + "!";
		welcomeUserPanel.SetActive(true);

		StartCoroutine("ShowWelcomeNextButton");

		AnalyticsManager.Instance.LogUnityAnalyticsEvent("createdNewUser");
		AnalyticsManager.Instance.LogEvent("User:Create:Complete");
	}

	/// <summary>
	/// The offline overlay shows only when there is no internet connection. The camera gets the
	/// default position and an orthographic size of 60; its rotation is left as it is. A logged-in
	/// session is ended.
	/// </summary>
	public void OnBackToLoginButtonPressed()
	{
		createNewUserPanel.SetActive(false);
		loginStep3a.SetActive(false);

		bool NoInternet = !SocialManager.Instance.m_bIsConnectedToInternet;
		offlineOverlays[visibleIdx].SetActive(NoInternet);

		loginUserPanel.SetActive(true);

		ReferenceManagerSplash.Instance.home3DSceneCamera.transform.position = ReferenceManagerSplash.Instance.home3DSceneTransformDefault.position;
		ReferenceManagerSplash.Instance.home3DSceneCamera.orthographicSize = 60f;

		if (SocialManager.IsLoggedIn)
		{
			LogOut();
		}
	}
	#endregion

	#region Uri Scheme Launch

	/// <summary>
	/// Auto-login comes from the "AutoLogin" PlayerPrefs key. When the key is absent it defaults to
	/// 1, which means true.
	/// </summary>
	public void ReceiveLaunchLoginData(string uri)
	{
		string uriData = GetUriData(uri);
		ProcessUriData(uriData, PlayerPrefs.GetInt("AutoLogin", 1) == 1);
	}

	/// <summary>
	/// Returns the text after the scheme prefix, or null when the URI is empty or has no such
	/// prefix. A null result makes every later GetURISubstring call return "".
	/// </summary>
	private string GetUriData(string uri)
	{
		if (!string.IsNullOrEmpty(uri))
		{
			UnityEngine.Debug.Log("GetUriData " + uri);

			string s = GetURISubstring(uri, "cynera://");

			UnityEngine.Debug.Log("string after uri scheme= " + s);

			if (s != "")
			{
				return s;
			}	
		}

		return null;
	}

	/// <summary>
	/// Splits on str and returns the second piece, or "" when str is absent or uri is empty. If str
	/// appears more than once, only the text between the first and second occurrences is returned.
	/// Example: "a/design_uid=xyz&amp;b" with "design_uid=" gives "xyz&amp;b".
	/// </summary>
	private string GetURISubstring(string uri, string str)
	{
		string rem = "";
		if (!string.IsNullOrEmpty(uri))
		{
			string[] split = uri.Split(new[] { str }, System.StringSplitOptions.None);

			if (split.Length > 1)
			{
				rem = split[1];
			}
		}
		return rem;
	}

	/// <summary>
	/// Returns true only when a login segment with at least one non-empty "&amp;" part was found.
	/// Otherwise it returns bAutoLogIn unchanged.
	/// </summary>
	private bool ProcessUriData(string uriData, bool bAutoLogIn)
	{
		string ri = "design_uid=";
		string sOUT = GetURISubstring(uriData, ri);

		if (sOUT != "")
		{
			UnityEngine.Debug.Log("uriData after design uid: " + sOUT);

			// Only the first 36 characters after the key are kept. A 40-character tail is cut to
			// 36, and anything shorter than 36 leaves designToLoadAfterLogin as it was.
			if(sOUT.Length > 36)
			{
				designToLoadAfterLogin = sOUT.Substring(0, 36);
			}
			else if (sOUT.Length == 36)
			{
				designToLoadAfterLogin = sOUT;
			}

		}

		// "login/?" is tried first. "login?" is tried only when that yields nothing.
		string subLaunchData = GetURISubstring(uriData, "login/?");

		if(subLaunchData == "")
		{
			subLaunchData = GetURISubstring(uriData, "login?");
		}

		UnityEngine.Debug.Log("Launch login data " + subLaunchData);

		if (subLaunchData != "")
		{
			// An existing logged-in session is ended before new credentials are written over it.
			if (SocialManager.Instance.m_bIsLoggedIn && !string.IsNullOrEmpty(SocialManager.Instance.m_sUsername))
			{
				LogOut();
			}

			string value = "";
			usernameInputText = "";
			existingUsernameInputStep1[visibleIdx].value = "";

			// RemoveEmptyEntries drops empty pieces, so "a=1&&b=2" gives two parts.
			string[] subData = subLaunchData.Split(new[] { "&" }, System.StringSplitOptions.RemoveEmptyEntries);

			if (subData.Length > 0)
            {
				var insterestingPart = subData.Where(s => s.StartsWith("client_session_token=")); //pick all strings that start with this
				if (insterestingPart != null && insterestingPart.Count() > 0)
                {
					UnityEngine.Debug.Log("Matches " + insterestingPart);
					UnityEngine.Debug.Log("matches.FirstOrDefault() " + insterestingPart.FirstOrDefault());

					string[] ar;

					ar = insterestingPart.FirstOrDefault().Split(new[] { "client_session_token=" }, System.StringSplitOptions.RemoveEmptyEntries);
					if (ar.Length > 0)
                    {
						SocialManager.Instance.m_sClientSessionToken = ar[0];
					}

					// StartsWith matters here: "client_session_token=..." does not start with
					// "session_token=", so the client token part is never taken as the session
					// token.
					ar = subData.Where(s => s.StartsWith("session_token=")).FirstOrDefault().Split(new[] { "session_token=" }, System.StringSplitOptions.RemoveEmptyEntries);
					if (ar.Length > 0)
					{ 
						SocialManager.Instance.m_sSessionToken = ar[0]; 
					}

					ar = subData.Where(s => s.StartsWith("user_id=")).FirstOrDefault().Split(new[] { "user_id=" }, System.StringSplitOptions.RemoveEmptyEntries);
					if (ar.Length > 0)
					{
						UnityEngine.Debug.Log("ar[0] " + ar[0]);

						if (ar[0].Length > 0)
						{
							// int.Parse throws a FormatException when user_id is not an integer.
							// An empty value is skipped.
							SocialManager.Instance.m_nUserID = int.Parse(ar[0]);
						}						
					}

					// Token-based launches clear the OAuth token and the stored username and
					// password, so no earlier credentials carry over.
					SocialManager.Instance.m_sOauthToken = "";
					SocialManager.Instance.m_sUsername = "";
					SocialManager.Instance.m_sPassword = "";

				} else //Clever
                {
					// Contains is used, so a part holding "uid=" also satisfies this "id=" test
					// and enters the branch.
					insterestingPart = subData.Where(s => s.Contains("id=")); //pick all strings that contain this
					if (insterestingPart != null && insterestingPart.Count() > 0)
					{
						string[] ar = insterestingPart.FirstOrDefault().Split(new[] { "id=" }, System.StringSplitOptions.RemoveEmptyEntries);

						var tokenInterestingPart = subData.Where(s => s.Contains("token=")); //pick all strings that contain token

						if (tokenInterestingPart != null && tokenInterestingPart.Count() > 0)
						{
							ar = subData.Where(s => s.Contains("token=")).FirstOrDefault().Split(new[] { "token=" }, System.StringSplitOptions.RemoveEmptyEntries);
							if (ar.Length > 0)
							{
								// Surrounding double quotes are trimmed from the token value
								// before it is stored as pendingOauthToken.
								value = ar[0].Trim(new char[] { '\"' });
							}

							SocialManager.Instance.pendingOauthToken = value;
						}

						var tokenInterestingPart2 = subData.Where(s => s.Contains("uid=")); //pick all strings that contain uid

						if (tokenInterestingPart2 != null && tokenInterestingPart2.Count() > 0)
						{
							// Splitting on "uid=" keeps the text after the first occurrence, with
							// quotes trimmed. That text becomes pendingCleverUID.
							ar = subData.Where(s => s.Contains("uid=")).FirstOrDefault().Split(new[] { "uid=" }, System.StringSplitOptions.RemoveEmptyEntries);
							if (ar.Length > 0)
							{
								value = ar[0].Trim(new char[] { '\"' });
							}

							SocialManager.Instance.pendingCleverUID = value;
						}

						SocialManager.Instance.m_sUsername = "";
						SocialManager.Instance.m_sPassword = "";
					}
				}

				return true;
			}
		}

		return bAutoLogIn;
	}
    #endregion

    #region loading

	public void HideLoadingIndicator()
	{
		if (loadingIndicator)
		{
			loadingIndicator.DeleteMe();
			loadingIndicator = null;
		}
	}

	/// <summary>
	/// Always shows the tick or cross sprite. On failure the fail object is scaled up from zero to
	/// one over 0.75 seconds with easeOutBack. Any running tween on it is stopped first so repeated
	/// failures restart the animation cleanly.
	/// </summary>
	public void HideLicenceInputLoadingIndicator(bool hasSucceeded)
	{
		if (licenceInputLoadingIndicator)
		{
			licenceInputLoadingIndicator.DeleteMe();
			licenceInputLoadingIndicator = null;
		}

		iconLicenceTick[visibleIdx].spriteName = hasSucceeded ? "MAK_LicenseTick" : "MAK_LicenseCross";
		iconLicenceTick[visibleIdx].enabled = true;
		if (!hasSucceeded)
		{
			productKeyFailObject[visibleIdx].transform.localScale = Vector3.zero;
			productKeyFailObject[visibleIdx].SetActive(true);
			iTween.Stop(productKeyFailObject[visibleIdx]);
			iTween.ScaleTo(productKeyFailObject[visibleIdx], iTween.Hash("scale", Vector3.one, "time", 0.75f, "easetype", iTween.EaseType.easeOutBack));
		}
	}


	/// <summary>
	/// Creates the indicator only when none exists. Its width keeps a 768-high reference scale
	/// using integer arithmetic: a 1920x1080 screen gives 1920*768/1080 = 1365, so the size is
	/// (1365, 768, 1).
	/// </summary>
	public void ShowLoadingIndicator()
	{
		DebugLogUtils.Log("ShowLoadingIndicator - already showing: " + (loadingIndicator != null));
		if (loadingIndicator == null)
		{
			loadingIndicator = PopupManager.CreateLoadingIndicator(loadingIndicatorParent, true).GetComponent<LoadingIndicator>();
			loadingIndicator.GetComponent<UIPanel>().depth = 11;
			loadingIndicator.SetSize(new Vector3(UnityEngine.Screen.width * 768 / UnityEngine.Screen.height, 768, 1));
		}
	}

	/// <summary>
	/// While the info popup shows, the create-student popup's colliders are turned off, if that
	/// popup exists.
	/// </summary>
	public void ShowInfoPopup(string sTitle, string sMessage)
	{
		PopupManager.Instance.ShowInfoPopup(sTitle, sMessage, LanguageManager.Instance.GetTextValue("ButtonOk"), gameObject);

		if (popupCreateStudent)
		{
			popupCreateStudent.GetComponent<PopupCreateAccount>().EnableDisableColliders(false);
		}
	}

	/// <summary>
	/// Does nothing when the dots' parent is already inactive. Otherwise it deactivates each dot
	/// and then the parent.
	/// </summary>
	public void HideLoadingDots()
	{
		if (!autoLoginDotLoadingParent.activeSelf)
		{
			return;
		}

		foreach (Renderer rend in autoLoginLoadingDots)
		{
			rend.gameObject.SetActive(false);
		}

		autoLoginDotLoadingParent.SetActive(false);
	}

	private void ShowLoadingCube(GameObject cube)
	{
		cube.SetActive(true);
		cube.GetComponent<TweenColor>().PlayForward();
	}

	/// <summary>
	/// With more than one class, the popup lists a localized "all classes" entry first and then
	/// every class name. The change handler is added only when onChange holds exactly one delegate,
	/// so repeated calls don't add it twice. With one class, a plain label is shown and the grid is
	/// loaded here directly.
	/// </summary>
	public void ShowGroupLoginScreen()
	{
		SocialManager.Instance.m_bGroupLoginChosen = false;
		massLoginScreen.SetActive(true);
		loginStep1.SetActive(false);
		MaskedMakers.Instance.leftSpeechBubble.SetActive(false);
		backButton.SetActive(false);
		HomeMenu.Instance.topBar.SetActive(false);

		HideSlowLoginWarning();
		HideLoadingIndicator();

		numStudentsLabel.text = SocialManager.Instance.studentDetailsList.Count.ToString();

		ClearStudentsGrid();

		if (classNamesList.Count > 1)
		{
			classNameLabel.gameObject.SetActive(false);
			classesPopup.gameObject.SetActive(true);
			classesPopup.items.Clear();

			if (classesPopup.onChange.Count == 1)
			{
				EventDelegate ev = new EventDelegate(this, "OnClassesPopupSelectionChanged");
				EventDelegate.Add(classesPopup.onChange, ev);
			}

			string allClassesString = LanguageManager.Instance.GetTextValue("LoginStepGroupAllClasses");

			classesPopup.items.Add(allClassesString);

			classesPopup.items.AddRange(classNamesList);

			classesPopup.value = allClassesString;
		}
		else
		{
			classNameLabel.text = classNamesList[0];
			classNameLabel.gameObject.SetActive(true);
			classesPopup.gameObject.SetActive(false);
			LoadGrid(SocialManager.Instance.studentDetailsList);
		}
		studentsGrid.Reposition();
	}

	/// <summary>
	/// Each student's userUID is parsed as an int and compared with userId. Only the first match
	/// gets the new picture URL, and nothing changes when no student matches.
	/// </summary>
	public void SetStudentInfoPictureUrl(int userId, string pictureUrl)
	{
		foreach (StudentDetails st in SocialManager.Instance.studentDetailsList)
		{
			int stUserID = int.Parse(st.userUID);
			if (userId == stUserID)
			{
				st.pictureUrl = pictureUrl;
				break;
			}
		}
	}

	/// <summary>
	/// Item 0 is the "all classes" entry, so choosing it shows the full list. Any other choice
	/// filters students whose className equals the selected text exactly, and the count label shows
	/// the filtered total.
	/// </summary>
	public void OnClassesPopupSelectionChanged()
	{
		UnityEngine.Debug.Log("OnClassesPopupSelectionChanged " + classesPopup.items.Count);

		if (classesPopup.items.Count == 0)
		{
			return;
		}

		string selectedClass = classesPopup.value;
		ClearStudentsGrid();

		if (classesPopup.value == classesPopup.items[0])
		{
			numStudentsLabel.text = SocialManager.Instance.studentDetailsList.Count.ToString();
			LoadGrid(SocialManager.Instance.studentDetailsList);
			return;
		}

		var newStudentList = SocialManager.Instance.studentDetailsList.Where(s => s.className == selectedClass).ToList();
		numStudentsLabel.text = newStudentList.Count().ToString();

		LoadGrid(newStudentList);
	}
	#endregion
}
