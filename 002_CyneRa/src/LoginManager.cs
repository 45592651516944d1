/*
 * Runs the login screen. Start reads saved credentials from PlayerPrefs to decide whether to
 * auto-login, forces US English outside Australian time zones, fills the previous-user dropdown
 * and subscribes to deep links. Incoming links are sorted by the text after "://": some go to an
 * OAuth handler, and the rest go to OpenURL, which either resumes a login or opens a design once
 * the design and shape managers exist. Button handlers start QR, OAuth or default-user logins and
 * switch panels, and the *TokenApproved callbacks finish each OAuth login through SocialManager.
 * Most UI fields are arrays with one entry per layout, indexed by visibleIdx. Awake, then Start,
 * then the two-frame StartAfterDeepLinkDelay coroutine must run before hasStarted turns true.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using DataModel;
using ImaginationOverflow.UniversalDeepLinking;
using CyneRa.OAuth2;
using QRCode;
using SmartLocalization;
using UnityEngine;
using CyneRa.PlatformPermissions;
using UnityEngine.SceneManagement;
using UnityEngine.Serialization;


public partial class LoginManager : MonoBehaviour {
	/// <summary>
	/// Set in Awake; code here reads fields such as visibleIdx through Instance, so a
	/// later-awakened LoginManager would replace this reference.
	/// </summary>
	public static LoginManager Instance;

	public UILabel autoLoginLabel;

	/// <summary>
	/// Like the other per-layout arrays, this is indexed by visibleIdx (0 for the normal layout, 1
	/// for small screens); LoginButtonPressed shows the entry for the current layout only when
	/// there is no internet connection.
	/// </summary>
	public GameObject[] offlineOverlays;

	public GameObject[] productKeyFailObject;

	public GameObject loginUsernameError;

	public GameObject loginPasswordError;

	public GameObject loginBackButton;


	public GameObject[] loginButtonsC;

	public GameObject[] loginDummyButtonsC;

	public UIInput[] usernameInputC;

	public UIInput[] passwordInputC;


	public GameObject[] loginButtons;

	public GameObject[] loginButtonsChina;

	public GameObject[] loginButtonsUAE;

	public GameObject[] loginButtonParentsOnline;

	public GameObject[] loginButtonParentsOffline;

	public GameObject[] hideForUAE;
	public GameObject onlineOverlayForUAE;

	[HideInInspector]
	public bool showSharePanelAfterLoggingIn = false;

	/// <summary>
	/// Set only at the end of StartAfterDeepLinkDelay; until then OpenURL does not start a login
	/// itself but sets bAutoLogIn so the normal startup path logs in.
	/// </summary>
	public bool hasStarted;

	public LoadingIndicator loadingIndicator;

	private LoadingIndicator licenceInputLoadingIndicator;
	/// <summary>
	/// Set in Start when the process command line contains "-no-webview".
	/// </summary>
	public bool webviewDisabled;
	/// <summary>
	/// Cleared on resume when no user ID is set; OnApplicationQuit logs a no-login quit event while
	/// this is false.
	/// </summary>
	public bool hasLoggedInThisSession;
	[HideInInspector]
	public GameObject loadDesignCaller;
	[HideInInspector]
	public EnuDesignType loadDesignType;

	//forgotten password
	public UILabel[] forgotPasswordLabel;
	public GameObject[] forgotPasswordLoadingIndicator;

	public GameObject schoologyButton;


	/// <summary>
	/// Index of the next auto-login dot that FillLoadingCube paints white; it stops advancing at
	/// autoLoginLoadingDots.Length.
	/// </summary>
	public int _loadingDotIndex = 0;




	public GameObject labelOrLoginWith;

	public TweenColor makersLogoTweener;

	public GameObject debugLabel;
	public List<LanguageSelector> languageSelectors;

	public GameObject[] teacherPasswordPanel;
	public UILabel[] teacherPasswordLabel;
	public UIInput[] teacherPasswordInput;
	public UISprite[] teacherPasswordBorder;



	public GameObject parentCarerPanel;

	public UIInput[] parentUsernameSearchInput;

	public GameObject[] parentUsernameSearchLoadingIndicator;

	public UIButton[] parentUsernameSearchButton;

	public GameObject[] youAreFollowingPanel;

	public GameObject[] followingUsernamePrefab;

	public UIGrid[] followingUsersGrid;

	public GameObject[] followUsernameNotFoundError;

	void Awake () {
		Instance = this;

		//take care of our activity recorder events
		ActivityRecorder.Instance.OnReportActivity += SocialManager.Instance.SendScreenData;
		// loginOptionFirstPanels needs at least one element before Awake, or this indexing throws.
		loginOrNewPanel = loginOptionFirstPanels[0];

		// Starts with no pending caller for a design load.
		loadDesignCaller = null;

		Debug.Log("Device type: " + SystemInfo.deviceType.ToString() + " / name: " + SystemInfo.deviceName 
						+ " / model: " + SystemInfo.deviceModel.ToString() + " / operating system: " + SystemInfo.operatingSystem 
						+ " / Application.platform: " +  Application.platform + "");
	}

	public GameObject loadingIndicatorParent;


	public UIPopupListEx[] usernameListStep1;
	private bool _userListInit;

	public UIInput[] newUsernameStep1;
	public UIInput[] existingUsernameInputStep1;
	public UIInput[] passwordStep1Input;
	public GameObject step1Msg;
	public UILabel[] newUserInputLabel;

	public UIButton newUsernameSubmitButton;
	/// <summary>
	/// Channels use Unity's 0 to 1 scale: 123/255 is about 0.48 and 195/255 about 0.76, giving a
	/// mid blue.
	/// </summary>
	public Color acceptSuggestedUsernameButtonColor = new Color(0f,123f/255f,195f/255f,1);
	/// <summary>
	/// When true, OnCreateNewUserButtonPressed calls ResetSubmitUsernameButton before it shows the
	/// create panel.
	/// </summary>
	private bool _usernameSuggested = false;
	public bool creatingUser = false;

	public bool detectedKnownIp;
	public QRCodeDecodeController qrCodeController;
	public GameObject qrPefab;
	private GameObject _qrObject;
	public GameObject qrUIPanel;

	public UIInput inputUsernameStep1_5;
	public UILabel messageLabelStep1_5;

	public UIPopupListEx step1_5_1SchoolPopup;
	public UIPopupListEx step1_5_1ClassPopup;


	public UILabel step1_5_1SchoolLabel;
	public UILabel step1_5_1ClassLabel;

	private School _selectedSchool;
	private Class _selectedClass;


	public GameObject[] categorySectionStep3a;
	public UIInput[] inputPasswordStep3a;
	public UILabel[] labelLicenceDescriptionStep3a;
	public UIPopupListEx[] categoryListStep3a;
	public UISprite[] iconLicenceTick;

	public UIToggle[] autoLoginCheckboxes;
	public GameObject autoLoginDotLoadingParent;
	public Renderer[] autoLoginLoadingDots;

	void Start() {
		// Clears any stored design request so that OnApplicationPause only acts on requests
		// written after this launch.
		PlayerPrefs.SetString("RequestDesignLoad", "");
		// If no selectors were assigned, it collects every LanguageSelector loaded, including
		// inactive ones, which FindObjectsOfTypeAll also returns.
		if (languageSelectors == null || languageSelectors.Count == 0)
		{ 
			LanguageSelector[] temp = Resources.FindObjectsOfTypeAll<LanguageSelector>();
			languageSelectors = new List<LanguageSelector>(temp);
		}

		// Must be set before the selector loop and the username popup below, which both index by
		// it.
		visibleIdx = PerfManager.Instance.isSmallScreen ? 1 : 0;

		// Only a local time-zone id containing "Australia" keeps the current language; any other
		// id switches to en-US and rewrites each selector's flag and label for the current layout.
		if (!TimeZoneInfo.Local.Id.Contains("Australia"))
		{
			LanguageManager.Instance.ChangeLanguage("en-US");

			foreach (var languageSelector in languageSelectors)
			{
				languageSelector.selectedFlagSprite[visibleIdx].spriteName = "MAK_Language Icons_English USA";
				languageSelector.languageLabel[visibleIdx].text = "American English";
			}
		}

		// Each later language change rebuilds the login buttons and the flag icon through
		// OnLanguageChanged.
		LanguageManager.Instance.OnChangeLanguage += OnLanguageChanged;

		//populate drop down list with previous users
		string loadedList = PlayerPrefs.GetString("UserList", "");
		// The saved list is comma separated and empty entries are dropped, so "amy,,bo," adds two
		// items; duplicates are not filtered and only the current layout's popup is filled.
		if ( loadedList != "" )
		{
			char[] delim = {','};
			string[] strings = loadedList.Split( delim, StringSplitOptions.RemoveEmptyEntries );

			foreach ( string s in strings )
				usernameListStep1[visibleIdx].items.Add( s );
		}

		ReferenceManagerSplash.Instance.loginScreenCamera.enabled = true;
		ReferenceManagerSplash.Instance.loginScreenCamera.GetComponent<UICamera>().enabled = true;

		// Resets the launch-attempt counter each time the login screen starts.
		PlayerPrefs.SetInt( "LaunchAttempts", 0 );

		// AutoLogin defaults to 1 when it was never saved, so a first run tries auto-login unless
		// the checks below turn it off.
		bAutoLogIn = PlayerPrefs.GetInt( "AutoLogin", 1 ) == 1;
		Debug.Log( "Initial auto login is " + bAutoLogIn );

		string password = PlayerPrefs.GetString( "Password", "" );
		string passwordHash = PlayerPrefs.GetString( "PasswordHash", "" );
		string username = PlayerPrefs.GetString( "Username", "" );

		// A missing username, or one longer than 80 characters, turns auto-login off.
		if ( username.Length == 0 || username.Length > 80 )
		{
			bAutoLogIn = false;
		}

		// A stored hash is used as is. Otherwise a stored plain password is hashed with
		// GetMd5Hash. Otherwise the DefaultHumanPassword pref is hashed and auto-login is turned
		// off, and the username is left as it was.
		if ( bAutoLogIn && passwordHash.Length > 0 )
		{
			SocialManager.Instance.m_sUsername = username;
			SocialManager.Instance.m_sPassword = passwordHash;
		}
		else if( bAutoLogIn && password.Length > 0 )
		{
			SocialManager.Instance.m_sUsername = username;
			SocialManager.Instance.m_sPassword = SocialManager.Instance.GetMd5Hash( password );
		}
		else
		{
			SocialManager.Instance.m_sPassword = SocialManager.Instance.GetMd5Hash(PlayerPrefs.GetString("DefaultHumanPassword")); 
			bAutoLogIn = false;
		}

		// Environment.CommandLine holds the whole command line of the process, including the
		// executable path.
		string startupParams = System.Environment.CommandLine;
		Debug.Log( "Launch uri " + startupParams + ", auto login is " + bAutoLogIn + " with username " +
			username);

		if (startupParams != null && startupParams.Contains("-no-webview"))
		{
			webviewDisabled = true;
		}

		// Keeps the saved username even when auto-login was turned off above.
		usernameInputText = username;

		// The default path is kept unless dataPath lies under ProgramData; then the exe is looked
		// for two folders above dataPath, e.g. dataPath C:\ProgramData\A\B\Game_Data resolves to
		// the same file name in C:\ProgramData\A.
		string editorAppPath = "C:\\ProgramData\\CyneRa3D\\CyneRa3D.exe";
		if (Application.dataPath.Contains("ProgramData"))
			editorAppPath = Directory.GetParent(Directory.GetParent(Application.dataPath).FullName).FullName + Path.DirectorySeparatorChar + "CyneRa3D.exe";

		LinkProviderFactory.DeferredExePath = editorAppPath;
		Debug.Log("DeferredExePath for deep linking is " + editorAppPath);

		// The handler is attached before the delay coroutine starts, so links delivered in the
		// first frames arrive while hasStarted is still false.
		DeepLinkManager.Instance.LinkActivated += Instance_LinkActivated;
		StartCoroutine(StartAfterDeepLinkDelay());
	}

	/// <summary>
	/// Waits two frames so a launch-time deep link can run first; OpenURL may set bAutoLogIn true
	/// during that window, and the final value is saved to AutoLogin here. Every auto-login
	/// checkbox is then switched on whatever bAutoLogIn is, and only after that is hasStarted set.
	/// </summary>
	IEnumerator StartAfterDeepLinkDelay()
	{
		// allow deep link to be processed

		yield return null; // allow Start() to finish
		yield return null; // allow halfway through Update() if necessary

		PlayerPrefs.SetInt("AutoLogin", bAutoLogIn ? 1 : 0);
		Debug.Log("Set auto login to " + bAutoLogIn);

		foreach (var autoLoginCheckbox in autoLoginCheckboxes)
		{
			autoLoginCheckbox.startsActive = true;
			autoLoginCheckbox.value = true;
		}

		hasStarted = true;

	}

	private void Instance_LinkActivated(LinkActivation s)
	{
	    string uri = s.Uri;
		UnityEngine.Debug.Log("Instance_LinkActivated " + uri);
	    int idxStart = uri.IndexOf("://") + 3;
	    int idxEnd = uri.IndexOf("?");
        if (idxEnd < 0)
            idxEnd = uri.Length;

        string urlType = uri.Substring(idxStart, idxEnd - idxStart);
		UnityEngine.Debug.Log(urlType);
		switch (urlType)
		{
			case "clever":
				{
					CleverOAuth2.LinkActivated(s);
					break;
				}
			case "uaemoe":
			{
				UAEMOEOAuth2.LinkActivated(s);
				break;
			}
			case "schoology":
			{
				break;
			}
			default:
				{
					OpenURL(s.Uri);
					break;
				}
		}
	}

	/// <summary>
	/// For a login link, a pending Schoology OAuth token takes priority over stored session tokens,
	/// and both need an internet connection; if neither applies, nothing happens. Before startup
	/// finishes, only bAutoLogIn is set. Otherwise, if designToLoadAfterLogin is set, the design
	/// link is handled instead.
	/// </summary>
	public void OpenURL(string url)
	{
		if(ProcessUriData(url, PlayerPrefs.GetInt("AutoLogin", 1) == 1))
        {
        	if(hasStarted)
        	{
	        	if(SocialManager.Instance.m_bIsConnectedToInternet && SocialManager.Instance.pendingOauthToken != "")
				{
					ShowLoadingIndicator();
					SocialManager.Instance.LoginWithSchoology(gameObject);
				}
				else if(SocialManager.Instance.m_bIsConnectedToInternet && SocialManager.Instance.m_sClientSessionToken != "" && SocialManager.Instance.m_sSessionToken != "")
				{
					ShowLoadingIndicator();
					SocialManager.Instance.LoginUser("", gameObject);
				}
        	}
        	// else login screen hasn't started, auto login will happen anyway after app finishes startup
        	else
        	{
        		bAutoLogIn = true;
        	}
        }
        else if(designToLoadAfterLogin != "") // deep link / home screen shortcut
        {
	        Debug.Log("Got request for design load: \"" + designToLoadAfterLogin + "\"");
	        
	        // While either manager is missing or a login is in progress, the same url is retried
	        // later. designToLoadAfterLogin is left set until one of the lookups below has run.
	        if (DesignManager.Instance == null || ShapeManager.Instance == null || inLoginProcess)
	        {
		        StartCoroutine(LoadDesignWhenReady(url));
	        }
	        else {
		        DesignInfo info = DesignManager.Instance.GetDesign(designToLoadAfterLogin);

		        Debug.Log("Design info == " + (info == null ? "NULL" : info.globalUID));

		        // A design not in the local lists is searched for on the server, and Update keeps
		        // polling DesignIdToLoad until it appears.
		        if (info == null)
		        {
			        Debug.Log("Design isn't in lists, attempting load");
			        Search.Instance.OnSubmit(designToLoadAfterLogin, true, 0);
			        DesignIdToLoad = designToLoadAfterLogin;
		        }
		        else
		        {
			        Debug.Log("open design");
			        HideLoadingIndicator();
			        NotificationsManager.Instance.OpenTargetDesign(info, false);
		        }
	        
		        designToLoadAfterLogin = "";
	        }
        }
	}

	/// <summary>
	/// Polls each frame until both managers exist and no login is running, waits one more frame,
	/// then calls OpenURL again with the same url.
	/// </summary>
	IEnumerator LoadDesignWhenReady(string url)
	{
		while (DesignManager.Instance == null || ShapeManager.Instance == null || inLoginProcess)
		{
			yield return null;
		}
		
		yield return null;
		
		OpenURL(url); // now we are ready to request the load
	}

	/// <summary>
	/// A null or empty path is ignored. When logged out, the path is kept for after login; a later
	/// call overwrites it, so only the last path is kept.
	/// </summary>
	public void LoadSTL(string path)
	{
		Debug.Log("Loading STL from " + path);
		if (!String.IsNullOrEmpty(path))
		{
			if (SocialManager.IsLoggedIn)
			{
				StartCoroutine(MeshImporter.Instance.StartMeshUpload(path));
			}
			else
			{
				stlToLoadAfterLogin = path;
			}
		}
	}

	/// <summary>
	/// Each frame: once a design requested by search shows up in DesignManager, it is opened and
	/// the id cleared, so it opens once. The Apple auth manager is also updated each frame while it
	/// exists.
	/// </summary>
	void Update()
	{
		if (DesignIdToLoad != "")
		{
			DesignInfo info = DesignManager.Instance.GetDesign(DesignIdToLoad);
			if (info != null)
			{
				NotificationsManager.Instance.OpenTargetDesign(info, false);
				DesignIdToLoad = "";
			}
		}

		if (AppleOAuth2.appleAuthManager != null)
		{
			AppleOAuth2.appleAuthManager.Update();
		}
	}

	public GameObject backButton;
	public GameObject logoutButton;

	public UILabel userButtonLabel;

	public void OnLanguageChanged(LanguageManager thisLanguageManager)
	{
		ConfigureLoginButtons();

		SetCurrentLanguageIcon(thisLanguageManager.CurrentlyLoadedCulture.languageCode);
	}

	/// <summary>
	/// Only a resume (pauseStatus false) triggers the work below.
	/// </summary>
	void OnApplicationPause(bool pauseStatus)
	{
		// clear on suspend/resume
		if (!pauseStatus && SocialManager.Instance.m_nUserID == 0)
		{
			hasLoggedInThisSession = false;
		}

		if (!pauseStatus)
		{
	        // A stored design request is turned into a design_uid link for OpenURL, and then
	        // cleared so it runs once.
	        string url = PlayerPrefs.GetString("RequestDesignLoad");
	        if (url != "")
	        {
		        Debug.Log("Got request for design load: \"" + url + "\"");
		        OpenURL("cynera://design_uid=" + url);
		        
		        PlayerPrefs.SetString("RequestDesignLoad", "");
	        }

			// handle pending deep link
			string deepLink = PlayerPrefs.GetString("DeepLink");
			if (deepLink != "")
			{
				Debug.Log("Triggering deep link: " + deepLink);
				// Quote characters are stripped before the link is triggered, and the pref is
				// cleared afterwards so the link fires only once.
				deepLink = deepLink.Replace("\"", "");
				DeepLinkManager.Instance.ManuallyTriggerDeepLink(deepLink);
				PlayerPrefs.SetString("DeepLink", "");
			}
		}
	}

	void OnApplicationQuit()
	{
		// The user list is saved before the analytics quit events.
		SocialManager.Instance.SaveUserList();
		
		if (!hasLoggedInThisSession)
		{
			AnalyticsManager.Instance.LogEvent("User:Quit:NoLogin");
		}

		AnalyticsManager.Instance.LoggedOut();
	}

	/// <summary>
	/// The loading indicator shown here is hidden at the end of ShowQrCode in each of its branches.
	/// </summary>
	public void LoginWithQR()
	{
		ShowLoadingIndicator();
		StartCoroutine(Instance.ShowQrCode());
		AnalyticsManager.Instance.LogEvent("User:LoginWith:QR");
	}

	/// <summary>
	/// Requests Windows camera permission and waits frame by frame until the check finishes. An
	/// unavailable camera and a denied permission each show their own popup; otherwise the scanner
	/// prefab is created and QRResult is subscribed to its scan result.
	/// </summary>
	public IEnumerator ShowQrCode()
	{
		var popupTitle = "PopupTitlePermissionCamera";
		var popupContent = "";

		CameraPermission.RequestWindowsCameraPersmission();
		popupContent = "PopupContentPermissionCameraWindows";

		while (!CameraPermission.hasCheckedCameraPermission)
		{
			yield return null;
		}

		if (!CameraPermission.isCameraAvailable)
		{
			LanguageManager languageManager = LanguageManager.Instance;
			PopupManager.Instance.ShowInfoPopup(languageManager.GetTextValue("PopupTitleCameraNotAvailable"),
				languageManager.GetTextValue("PopupContentCameraNotAvailable"),
				languageManager.GetTextValue("ButtonOk"), null, string.Empty, PopupType.message, "");
		}
		else if (!CameraPermission.isCameraAllowed)
		{
			LanguageManager languageManager = LanguageManager.Instance;
			PopupManager.Instance.ShowInfoPopup(languageManager.GetTextValue(popupTitle),
				languageManager.GetTextValue(popupContent),
				languageManager.GetTextValue("ButtonOk"), null, string.Empty, PopupType.message, "");
		}
		else
		{
			_qrObject = Instantiate(qrPefab, Vector3.zero, Quaternion.identity);
			qrCodeController = _qrObject.GetComponentInChildren<QRCodeDecodeController>();
			qrCodeController.onQRScanFinished += QRResult;
		}
		
		HideLoadingIndicator();
	}

	public GameObject loginOrNewPanel;
	public GameObject[] loginOptionFirstPanels;
	public GameObject letsCreatePanel;
	public GameObject[] createNewButton;
	public GameObject createNewButtonOnLogin;
	public GameObject[] loginButton;
	public GameObject[] letsCreateNextButton;
	public GameObject[] newUsernameNextButton;
	public GameObject[] notInSchoolButton;

	public GameObject usernamePanel;
	public UILabel[] usernameHeaderLabel;
	public UILabel[] usernameSubHeaderLabel;
	public GameObject[] usernameRandomButton;
	public GameObject[] usernameQuestionSprite;

	public GameObject offlineAddPasswordPanel;
	public UIInput[] offlineAddPasswordInput;

	public GameObject welcomeUserPanel;
	public UILabel[] welcomeUsernameLabel;
	public UIButton[] welcomeUserNextButton;

	public GameObject ipDetectedPanel;
	public UILabel[] ipDetectedClassName;

	public GameObject classChoicePanel;
	public UIPopupListEx[] classChoicePopup;
	public GameObject[] classChoiceLoading;

	public GameObject realNamePanel;
	public UILabel[] realNameHeader;
	public UILabel[] realNameSubHeader;
	public UIInput[] realNameInput;
	public UIPopupListEx[] realNameGradePopup;
	public UISprite[] realNameInputBorder;
	public UISprite[] realNameGradeBorder;
	public GameObject[] realNameLoadingIndicator;

	public GameObject loginStep1;
	public GameObject loginStep1_5;
	public GameObject loginStep1_5_1;
	public GameObject loginStep3a;

	public GameObject userTypePanel;
	public UILabel[] userTypeHeaderLabel;

	public GameObject enterKeyPanel;
	public UILabel[] enterKeyHeaderLabel;
	public UILabel[] dontHaveAKeyButtonLabel;
	public UIInput[] enterKeyInput;

	public GameObject moreInfoPanel;

	public GameObject tellMeMorePanel;
	public UIInput[] tellMeMoreNameInput;
	public UIInput[] tellMeMoreEmailInput;
	public UIInput[] tellMeMoreSchoolInput;
	public UIInput[] tellMeMoreYearLevelInput;
	public GameObject[] tellMeMoreErrorName;
	public GameObject[] tellMeMoreErrorEmail;
	public GameObject[] tellMeMoreErrorSchool;

	public GameObject thanksPanel;

	public TweenAlpha mainPanelTweener;

	public GameObject loginUserPanel;
	public GameObject createNewUserPanel;
	public UIInput[] newUsernameInput;
	public GameObject[] newUserLoadingIndicator;

	/// <summary>
	/// Stops and removes the scanner before routing the code. During an active challenge checkpoint
	/// the code is added to the checkpoint and HandleSocialEvents receives the result; otherwise it
	/// is used to log in, with this object receiving the result.
	/// </summary>
	private void QRResult(string qr)
	{
		qrCodeController.StopWork();
		Destroy(_qrObject);

		qrUIPanel.SetActive(false);

		if (ChallengeManager.Instance != null && ChallengeManager.CheckpointActive)
		{
			ReferenceManagerSplash.Instance.loginScreenCamera.gameObject.SetActive(false);
			SocialManager.Instance.AddQrCodeAtCheckpoint(qr, HandleSocialEvents.Instance.gameObject);
		}
		else
		{
			ShowLoadingIndicator();
			SocialManager.Instance.LoginWithQR(qr, gameObject);
		}
	}

	/// <summary>
	/// Outside user creation with an active checkpoint, the class-code UI is restored, and the iso
	/// world too unless the me tab is selected. In every other case the checkpoint UI is restored
	/// if it exists and step 1 of login is shown.
	/// </summary>
	public void CancelQR()
	{
		DestroyQrObject();
		
		if (!creatingUser && ChallengeManager.Instance != null && ChallengeManager.CheckpointActive)
		{
			ReferenceManagerSplash.Instance.loginScreenCamera.gameObject.SetActive(false);
			
			ChallengeManager.Instance.checkpointClassCode.SetActive(true);
			ChallengeManager.Instance.checkpointClassCodeLoadingPanel[visibleIdx].SetActive(false);

			if (!HomeMenu.Instance.meTab.isSelected)
			{
				IsoWorld.Instance.isoWorldRoot.SetActive(true);
			}
		}
		else
		{
			if (ChallengeManager.Instance != null && ChallengeManager.Instance.checkpointClassCode)
			{
				ChallengeManager.Instance.checkpointClassCode.SetActive(true);
				ChallengeManager.Instance.checkpointClassCodeLoadingPanel[visibleIdx].SetActive(false);
			}
			
			loginStep1.SetActive(true);
		}
	}


	/// <summary>
	/// Expects qrCodeController to be assigned, as the success branch of ShowQrCode does.
	/// </summary>
	public void DestroyQrObject()
	{
		qrCodeController.StopWork();
		
		Destroy(_qrObject);
	
		qrUIPanel.SetActive(false);
	}

	/// <summary>
	/// Each LoginWith method logs an analytics event, starts that provider's loopback login and,
	/// during an active checkpoint, hides the checkpoint password loading indicator; the matching
	/// callback below completes the login.
	/// </summary>
	public void LoginWithApple()
	{
		AnalyticsManager.Instance.LogEvent("User:LoginWith:Apple");
		AppleOAuth2.LoginLoopbackAddress(true);
		
		if (ChallengeManager.Instance != null && ChallengeManager.CheckpointActive)
		{
			ChallengeManager.Instance.checkpointPasswordLoading[Instance.visibleIdx].SetActive(false);
		}
	}

	public void LoginWithClever()
	{
		AnalyticsManager.Instance.LogEvent("User:LoginWith:Clever");
		CleverOAuth2.LoginLoopbackAddress(true);
		
		if (ChallengeManager.Instance != null && ChallengeManager.CheckpointActive)
		{
			ChallengeManager.Instance.checkpointPasswordLoading[Instance.visibleIdx].SetActive(false);
		}
	}

	public void LoginWithGoogle()
	{
		AnalyticsManager.Instance.LogEvent("User:LoginWith:Google");
		GoogleOAuth2.LoginLoopbackAddress(true);
		
		if (ChallengeManager.Instance != null && ChallengeManager.CheckpointActive)
		{
			ChallengeManager.Instance.checkpointPasswordLoading[Instance.visibleIdx].SetActive(false);
		}
	}

	public void LoginWithMicrosoft()
	{
		AnalyticsManager.Instance.LogEvent("User:LoginWith:Microsoft");
		MicrosoftOAuth2.LoginLoopbackAddress(true);
		
		if (ChallengeManager.Instance != null && ChallengeManager.CheckpointActive)
		{
			ChallengeManager.Instance.checkpointPasswordLoading[Instance.visibleIdx].SetActive(false);
		}
	}

	public void LoginWithSchoology()
	{
		AnalyticsManager.Instance.LogEvent("User:LoginWith:Schoology");
		SchoologyOAuth.LoginLoopbackAddress(true);
		
		if (ChallengeManager.Instance != null && ChallengeManager.CheckpointActive)
		{
			ChallengeManager.Instance.checkpointPasswordLoading[Instance.visibleIdx].SetActive(false);
		}
	}

	public void LoginWithUAEMOE()
	{
		AnalyticsManager.Instance.LogEvent("User:LoginWith:UAEMOE");
		UAEMOEOAuth2.LoginLoopbackAddress(true);
		
		if (ChallengeManager.Instance != null && ChallengeManager.CheckpointActive)
		{
			ChallengeManager.Instance.checkpointPasswordLoading[Instance.visibleIdx].SetActive(false);
		}
	}

	/// <summary>
	/// Each token callback hides the web view, shows the loading indicator and asks SocialManager
	/// to finish the login with this object as the receiver of the result.
	/// </summary>
	public void CleverTokenApproved()
	{
		Debug.Log("CleverTokenApproved");

		UserSettings.Instance.HideWebView();
		ShowLoadingIndicator();
		SocialManager.Instance.LoginWithClever(gameObject);
	}

	public void MicrosoftTokenResponse(string url)
	{
		UserSettings.Instance.HideWebView();
		// Only a redirect url containing "code=" counts as approval; otherwise the login screen
		// returns unless a checkpoint is active.
		if (url.Contains("code="))
		{
			Debug.Log("MicrosoftTokenApproved");
			ShowLoadingIndicator();
			SocialManager.Instance.LoginWithMicrosoft(gameObject);
		}
		else
		{
			Debug.Log("Microsoft login error - url: " + url);
			if (!ChallengeManager.CheckpointActive)
			{
				ShowLoginScreen();
			}
		}
	}

	public void AppleTokenApproved()
	{
		Debug.Log("AppleTokenApproved");

		UserSettings.Instance.HideWebView();
		ShowLoadingIndicator();
		SocialManager.Instance.LoginWithApple(gameObject);
	}
	
	public void UAEMOETokenApproved()
	{
		Debug.Log("UAEMOETokenApproved");

		UserSettings.Instance.HideWebView();
		ShowLoadingIndicator();
		SocialManager.Instance.LoginWithUAEMOE(gameObject);
	}

	public void SchoologyTokenApproved()
	{
		Debug.Log("SchoologyTokenApproved");

		UserSettings.Instance.HideWebView();
		ShowLoadingIndicator();
		SocialManager.Instance.LoginWithSchoology(gameObject);
	}

	public void GoogleTokenApproved()
	{
		Debug.Log("Google token approved");

		UserSettings.Instance.HideWebView();

		// During a checkpoint no loading indicator is shown, but the login is still requested.
		if (ChallengeManager.CheckpointActive)
		{
			Debug.Log("google token approved... anything?");
		}
		else
		{
			ShowLoadingIndicator();
		}

		SocialManager.Instance.LoginWithGoogle(gameObject);
	}
	#region LoginPanel


	#endregion LoginPanel

	#region button presses

	public void OpenPanel(GameObject panel)
	{
		panel.SetActive(true);
	}

	/// <summary>
	/// Does nothing while the dot parent is inactive. With five dots, calls one to five paint dots
	/// 0 to 4 and later calls do nothing.
	/// </summary>
	public void FillLoadingCube()
	{
		if (!autoLoginDotLoadingParent.activeSelf)
		{
			return;
		}
		
		if (_loadingDotIndex >= 0 && _loadingDotIndex < autoLoginLoadingDots.Length)
		{
			autoLoginLoadingDots[_loadingDotIndex].material.color = Color.white;
			_loadingDotIndex += 1;
		}
	}

	/// <summary>
	/// Uses the saved UserID without a server login. A nonzero ID restores the saved username, and
	/// zero clears it; either way OnLoggedIn runs directly.
	/// </summary>
	public void LoginDefaultUser()
	{
		ShowLoadingIndicator();

		SocialManager.Instance.m_nUserID = PlayerPrefs.GetInt("UserID", 0);

		if (SocialManager.Instance.m_nUserID != 0)
		{
			SocialManager.Instance.m_sUsername = PlayerPrefs.GetString("Username", "");
		}
		else
		{
			SocialManager.Instance.m_nUserID = 0;
			SocialManager.Instance.m_sUsername = "";
		}

		HandleSocialEvents.Instance.OnLoggedIn(false, false, 0);
	}

	public void OnCreateNewUserButtonPressed()
	{
		if (_usernameSuggested)
		{
			ResetSubmitUsernameButton();
		}

		HideErrors();
		loginUserPanel.SetActive(false);
		teacherPasswordPanel[visibleIdx].SetActive(false);
		loginOrNewPanel.SetActive(false);
		createNewUserPanel.SetActive(true);

		// Carries the username typed on the login step into the new-user field.
		newUsernameStep1[visibleIdx].value = existingUsernameInputStep1[visibleIdx].value;
	}

	public void HideErrors()
	{
		loginPasswordError.SetActive(false);
		loginUsernameError.SetActive(false);
	}

	public void LoginButtonPressed()
	{
		ReferenceManagerSplash.Instance.editorHero.gameObject.SetActive(false);

		loginOrNewPanel.SetActive(false);
		// The offline overlay is shown only when there is no internet connection.
		offlineOverlays[visibleIdx].SetActive(!SocialManager.Instance.m_bIsConnectedToInternet);

		OpenPanel(loginUserPanel);
		AnalyticsManager.Instance.LogUnityAnalyticsEvent("loginPressed");
		AnalyticsManager.Instance.LogEvent("User:Login:PressLogin");

	}

	public void CreateNewButtonPressed()
	{
		loginUserPanel.SetActive(false);
		loginOrNewPanel.SetActive(false);

		OpenPanel(letsCreatePanel);

		// Clears the hero and moves the 3D camera to the lets-create pose for the current layout.
		ReferenceManagerSplash.Instance.editorHero.Clear(true);
		ReferenceManagerSplash.Instance.editorHero.gameObject.SetActive(true);


		ReferenceManagerSplash.Instance.home3DSceneCamera.transform.position = ReferenceManagerSplash.Instance.home3DSceneTransformLetsCreate[visibleIdx].position;
		ReferenceManagerSplash.Instance.home3DSceneCamera.transform.rotation = ReferenceManagerSplash.Instance.home3DSceneTransformLetsCreate[visibleIdx].rotation;

		AnalyticsManager.Instance.LogUnityAnalyticsEvent("makeNewHeroPressed");
		AnalyticsManager.Instance.LogEvent("User:Create:CreateNewPressed");
	}

	#endregion


	#region Mass Login

	public GameObject massLoginScreen;

	public GameObject studentDetailsPrefab;

	public GameObject popupPasswordAskPrefab;

	public GameObject popupPasswordAsk;

	public UIGrid studentsGrid;

	public UILabel selectedStudentName;
	public UILabel classNameLabel;
	public UILabel numStudentsLabel;

	[HideInInspector]
	public List<string> classNamesList;

	public UIPopupListEx classesPopup;

	public GameObject createStudentPopupPrefab;

	#endregion

	[HideInInspector] public GameObject popupCreateStudent;

	#region button_presses

	public GameObject[] button_HaveAccount;
	public GameObject[] createUserButtonStep1;
	public GameObject[] loginButtonStep1;
	public GameObject[] nextButtonStep1;

	public GameObject massLogoutButton;


	#endregion



	public bool createdUserThisSession;

	private UserType _lastUserTypePressed;

	DesignInfo _tempHero;

	/// <summary>
	/// True whenever a temporary hero exists, even one with no parts.
	/// </summary>
	public bool EditingTempHero
	{
		get
		{
			return _tempHero != null;
		}
	}

	/// <summary>
	/// Unlike EditingTempHero, this also requires hero data with at least one part.
	/// </summary>
	public bool TempHeroHasData {
		get {
			return _tempHero != null && _tempHero.heroData != null && _tempHero.heroData.parts != null && _tempHero.heroData.parts.Count > 0;
		}
	}

	public DesignInfo TempHeroData
	{
		get
		{
			return _tempHero;
		}
	}

	[HideInInspector]
	public int visibleIdx;

	/// <summary>
	/// Decided in Start, set true by OpenURL if a login link arrives before hasStarted, and saved
	/// to PlayerPrefs in StartAfterDeepLinkDelay.
	/// </summary>
	bool bAutoLogIn;
}
