/*
 * Drives the profile, settings, messages and question panels from one scene-wide instance, and
 * animates points and tokens as particles flying to the profile bar. A points award spawns a star
 * and remaps a star path so it ends at the bar. On arrival StarTrailComplete either updates the
 * bar directly or starts a level-up, and Update then lerps pointsFill towards incomingPointsFill,
 * calling LevelUp when a level-up bar is full. The flags _profileSlidersNeedFilling, _levellingUp
 * and _waitingToLevelUp are shared by Update, the award methods and the panel handlers; awards
 * that arrive while a level-up is held in the editor are queued and replayed later by
 * ProcessIncomingPoints. Start must snapshot the authored path nodes before any award, because
 * every remap rebuilds the nodes from that snapshot, and quitting is deferred until pending mesh
 * uploads finish.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System;
using System.IO;
using System.Linq;


/// <summary>
/// Handles the lifecycle: Show settings page (create, retrieve and display category info), save user profile settings.
/// </summary>
public class UserSettings : MonoBehaviour
{
	#region FIELDS

	/// <summary>
	/// Page currently shown in the profile area. HideWebView reopens the profile panel only when
	/// the stored page is not None.
	/// </summary>
	public enum EnuSettingsPage
	{
		None = 0,
		Profile = 1,
		Hero = 2,
		Settings = 5,
		Question = 6,
		Messages = 7,
	}

	/// <summary>
	/// Set to a page by the show handlers, and reset to None by HideMasterPanel.
	/// </summary>
	public EnuSettingsPage currentPageShowing;
	public int userLevel = 1;
	public string currentCategory = "";                     	//This is the current category the user has
	public string currentCategoryVoxel = "";						//This is the current category/theme for the user on the Voxel tab
	public string currentCategoryHero = "";							//This is the current category/theme for the user on the Hero tab
	public List<string> userCategories = new List<string>();     //These are the tabs that the user is allowed to view
	public List<string> userCategoriesVoxel = new List<string>();     //These are the tabs that the user is allowed to view
	public List<string> userCategoriesHero = new List<string>();     //These are the tabs that the user is allowed to view
	public Dictionary<string, int> newShapesInCategory = new Dictionary<string, int>();
	public Dictionary<string, int> newBlocksInCategory = new Dictionary<string, int>();
	public Dictionary<string, int> newItemsInHeroCategory = new Dictionary<string, int>();
	/// <summary>
	/// Filled by AddFeaturedPacks: Shaper packs go here, Voxel packs into blockPackDatas and Hero
	/// packs into heroPackDatas, each alongside its category in the matching userCategories list.
	/// </summary>
	public List<ShapeExplorer.ShapePackData> shapePackDatas = new List<ShapeExplorer.ShapePackData>();
	public List<ShapeExplorer.ShapePackData> blockPackDatas = new List<ShapeExplorer.ShapePackData>();
	public List<ShapeExplorer.ShapePackData> heroPackDatas = new List<ShapeExplorer.ShapePackData>();
	/// <summary>
	/// Star and token particle objects still in flight. Each is removed when its trail completes,
	/// and any that remain are destroyed by ClearPointsInformation.
	/// </summary>
	private List<GameObject> _starParticles = new List<GameObject>();
	/// <summary>
	/// Authored node positions of each star path, copied before any remapping. AwardPoints and
	/// RewardTokens rebuild the path nodes from these entries, so using a path that was never added
	/// here makes the lookup throw KeyNotFoundException.
	/// </summary>
	private Dictionary<iTweenPath, List<Vector3>> _initialPathPoints = new Dictionary<iTweenPath, List<Vector3>>();

	public float starPrefabDuration = 2.0f; //How long it takes the star to go from top right to the end of the path;
    /// <summary>
    /// Added to the lerp progress once per second of frame time in Update. At 0.25 the bar takes
    /// four seconds to travel from its start value to its target.
    /// </summary>
    public float pointsBarFillSpeed = 0.25f;
    /// <summary>
    /// Start value of the current bar lerp. A value of -1 means no lerp is under way, so Update
    /// samples pointsFill on its next pass and starts a new one.
    /// </summary>
    private float _initialSliderLerpValue = -1f;

    /// <summary>
    /// Awards held back while a level-up waits in the editor. Update drains them through
    /// ProcessIncomingPoints once the wait ends and the top bar is showing.
    /// </summary>
    public List<PointsAward> incomingPointsAwards = new List<PointsAward>();

	public GameObject unreadNotificationsBadge;
	public static string selectedGestureName;
	public static InputSelector.GestureOption selectedGesture;
	private string sPreviousUserName;                    //This string holds the username before it was edited; to be used for resetting upon cancel button
	/// <summary>
	/// Last description accepted from the server or saved. SaveInfo and SaveProfileSettings compare
	/// the input against it to decide whether anything changed, and RefreshInputFields restores it.
	/// </summary>
	private string sPreviousDescription = "";
	/// <summary>
	/// Stored by SetInfo. UpdateHeroImage shows the default hero thumbnail when this URL is null,
	/// empty or contains "atlas".
	/// </summary>
	private string _sPictureUrl;
	private string _heroUID;

	public GameObject[] itemsToHideWhenViewingSelected; //These we have to set manually as we could have several different game objects that both need to be hidden but we don't want to hide them all

	public GameObject logButtonShield;

	public Animator chatbotAnim;

	public UISlider profilePanelPointsSlider;

	public GameObject linkToGoogleButton;
	public GameObject linkToGoogleLoading;
	public GameObject alreadyLinkedToGoogle;
	
	public GameObject uiBlocker;

	public GameObject dashboardButton;

	public GameObject spinPrefab;
	private GameObject _spinObject;

	public UIInput nameInput;                                   //This holds the username
	public UILabel profileUsernameLabel;                                   //This holds the username
	public UILabel profileKarmaLabel;
	public UILabel profileEffortLabel;
	private Dictionary<int, string> codeCategories = new Dictionary<int, string>();                 //This dictionary holds the categories; dictionaries are stored in pairs as Key:Value

	public GameObject questionBubblePrefab;
	public GameObject answerBubblePrefab;

	public Transform askAQuestionGridTransform;
	public UIInput questionInput;
	public UIScrollBar questionScrollBar;
    public UIPanel questionUIPanel;
    public UIInput descriptionInput;                                //This holds a motto or description for the user


	public UILabel joinDateLabel;

	public UILabel emailLabel;
	public UIButton memberEditButton;
	public UIButton memberJoinButton;
	public UILabel memberStatusLabel;

	public UIPopupListEx whoCanCommentPopupList;
	public UIToggle measurementSystemToggle;
	public UIToggle tooltipsToggle;
	public UIToggle soundToggle;
	public GameObject logoutButton;
	public UILabel logoutButtonLabel;
	public UISprite logoutButtonIcon;
	public UILabel currentPasswordLabel;
	public UIInput currentPasswordInput;
	public UIInput newPasswordInput;
	public UIInput newPasswordConfirmationInput;
	public UISprite iconPasswordTick;
	public GameObject passwordSubmitButton;
	public GameObject addChangePasswordButton;
	public UILabel passwordHeadingLabel;
	public UILabel addChangePasswordLabel;

	public PopupUserPassword popupPassword;
	public GameObject popupChangePasswordPrefab;
	public GameObject popupAddPasswordPrefab;

	/// <summary>
	/// Last values given to UpdateProfilePoints. GetPointsFillAmount recomputes the bar fraction
	/// from them whenever a profile panel opens.
	/// </summary>
	public int currentLevelPoints;
	public int levelPointsStart;
	public int levelPointsEnd;

	public UISprite validCompetitionIndicator;

	public GameObject profileSortTabsParent;
	public UIButtonSelectable buttonProfileSettings;
	public UITexture heroTexture;
	public UISprite connectionIndicatorSprite;
	public UISprite buttonProfileStarSprite;
	public UILabel buttonProfileLevelNumLabel;
	public Transform starPathEndTransform;
    public Transform tokenPathEndTransform;
	public UISprite[] profileBarColourSprites;

	public GameObject settingsPageButton;
	public GameObject[] settingsPagePanels;

	//Polar OAuth linking
	public GameObject polarUnlinkedPanel;
	public GameObject polarLinkedPanel;

	// Profile
	public UISlider pointsFill;
    public UISlider incomingPointsFill;
	public UISlider profilePointsFill;
	public UILabel profileSettingsPointsLabel;
	public UILabel profileSettingsLevelNameLabel;
	public UILabel profileSettingsLevelNumLabel;
	public UILabel profileSettingsMedalCount;
    public UILabel profileSettingsTokenCountLabel;
    public UIButtonSelectable buttonLogout;

	public UILabel connectionIndicatorLabel;
	public TweenColor connectionIndicatorLabelTween;

	public GameObject heroLoadingLabel;
	public GameObject profileOnlinePanel;
	public GameObject profileOfflinePanel;
	public GameObject profileSyncButton;
	public UILabel profileConnectionStatusLabel;
	public UILabel profileConnectionSubStatusLabel;
	public UISprite profileConnectionIndicatorSprite;
	public GameObject profileAchievementsPanel;


	public GameObject profileMasterPanel;
	public GameObject profileSettings;
	public GameObject messagesPanel;
	public GameObject settingsSettings;
	public GameObject questionSettings;
	public GameObject downloadReport;

	public UIButtonSelectable buttonProfile;
    public UIButtonSelectable buttonHero;
    public GameObject newDesignsBadge;
	public UIButtonSelectable buttonMessages;
	public ButtonPopup buttonMessagesPopup;
	public UIButtonSelectable buttonSettings;
	public UIButtonSelectable buttonQuestion;

	public UILabel commentLabel;
	public UILabel likesLabel;
	public UILabel viewsLabel;
	public UILabel downloadsLabel;
	public UILabel followsLabel;
	public UILabel mentionsLabel;

	/// <summary>
	/// Copies of the counts shown on the profile: most are written by FillUserData, and userKarma
	/// by SetStats.
	/// </summary>
	public int userCommentCount, userMentionCount, userViewCount, userFollowerCount, userMedalCount, userSTLDownloadCount, userKarma;

	public UIToggle qualityToggle;
	public UIToggle blockerGridToggle;
    public UIToggle miniToyToggle;
	public string[] internalCategories;
	public string[] internalCategoriesVoxel;
	public string[] internalCategoriesHero;

	public GameObject pointsStarPrefab;
    public GameObject tokenParticlePrefab;
    public GameObject expandedPointsStarPrefab;
	public iTweenPath[] starPaths;
	public Transform bottomLeftAnchorTransform;
	public Transform editorBottomLeftAnchorTransform;
	public AnimationCurve starPrefabCurve;
	public AnimationCurve behindSliderCurve;
    /// <summary>
    /// True while Update should keep moving pointsFill towards incomingPointsFill. It is set by
    /// UpdateProfilePoints when the update is not instant, and by StarTrailComplete when a level-up
    /// starts.
    /// </summary>
    private bool _profileSlidersNeedFilling;
    /// <summary>
    /// True from a level-changing star arrival until LevelUp empties the bars.
    /// LevelUpAfterBarFilled waits for it to clear before it applies the new level.
    /// </summary>
    private bool _levellingUp;
    /// <summary>
    /// Lerp parameter for the bar fill. It is reset to zero whenever a new lerp starts.
    /// </summary>
    private float _progress;
    public ParticleSystem starPointsExplosionParticle;


    /// <summary>
    /// While true, the level-up animation is held: Update neither calls LevelUp nor ends the fill,
    /// and new awards are queued instead of shown. It is cleared by LeftEditor, CheckLevelUp,
    /// opening the profile in the editor, an award outside the editor, and ClearPointsInformation.
    /// </summary>
    private bool _waitingToLevelUp;

    public bool wasInShop;
	public bool loadingHero;
	[HideInInspector]
	public bool openingProfile;
	public bool userDescriptionUpdated;
	/// <summary>
	/// Set once the deferred quit starts. The OnApplicationQuit raised by the later
	/// Application.Quit then lets the quit go ahead instead of cancelling it again.
	/// </summary>
	private bool _quitApplication;

	// Settings
	public UIToggle onlineToggle;
	public UIToggle proxyEnabledToggle;
	public UIInput proxyUsernameInput;
	public UIInput proxyPasswordInput;
	public UIInput proxyAddressInput;
	public UIInput proxyPortInput;
	public UIButtonSelectable proxyApplyButton;
	public UILabel proxyOverrideLabel;
	public UILabel goOfflineLabel;

	public GameObject licenseKeyDescription;
	public GameObject sectionUnlocked;
	public GameObject sectionLocked;
	public UILabel unlockedFor;
	public UILabel classNameLabel;
	public GameObject classSection;
	public UIButton addClassCodeButton;
	public UIPopupListEx languageList;
	/// <summary>
	/// Unlock code and class category of the user, where zero means none. Both are written by
	/// UpdateUserCategorySettings and reset by Clear.
	/// </summary>
	public int codeID, categoryID;
	public LoadingIndicator licenceInputLoadingIndicator;
	public LoadingIndicator webLoadingIndicator;
	[HideInInspector]
	public bool isWaitingForServerResponse;
    public UIToggle showTipButtonsCheckbox;
    public GameObject[] tipButtons;
    /// <summary>
    /// Time of the last log upload. Starting at -60 with a 60 second gap means the log button
    /// shield is off from launch: at Time.time 0, 0 is not below -60 + 60.
    /// </summary>
    private float _lastLogSend = -60f;
    private float _betweenLogSends = 60f;
	/// <summary>
	/// Shown by SetInfo when no one is logged in or the default user is.
	/// </summary>
	public GameObject[] overlayShields;

	public string country;
	public string language;
	public Color color;
	public Color disabledInputColour;
	public Color enabledInputTextColour;
	public Color disabledInputTextColour;
	public Color selectedColour;
	public TweenScale maskerMakerHeadTweenScale;
	public GameObject speechBubbleObject;
	public UILabel speechBubbleLabel;
	public Color toggleColor;

	/// <summary>
	/// Trimmed text of the last licence code submitted through SubmitLicenceCode.
	/// </summary>
	private string licenceInputText = "";
	/// <summary>
	/// Last state applied by SetConnectionState. The starting value -1 matches no state, so the
	/// first call always applies.
	/// </summary>
	private int _previousConnectionState = -1;
	#endregion

	#region PROPERTIES

	/// <summary>
	/// Looks up categoryID in codeCategories. When there is no entry for that id, for example id 0
	/// after Clear has emptied the dictionary, the dictionary indexer throws KeyNotFoundException.
	/// </summary>
	public string GetClassName
	{
		get
		{
			return codeCategories[categoryID];
		}
	}

	/// <summary>
	/// Set in Awake. If several instances wake, the last one wins.
	/// </summary>
	private static UserSettings instance = null;                 //This allows the classto be called from other scripts

	public static UserSettings Instance
	{
		get
		{
			return instance;
		}
	}

	#endregion

	#region PUBLIC METHODS

	/// <summary>
	/// Awake runs before any Start for objects present at scene load, so other scripts can already
	/// read Instance in their own Start.
	/// </summary>
	private void Awake()
	{
		instance = this;
	}

	// Use this for initialization
	private void Start()
	{
		// The Apply button applies the proxy settings through UpdateProxyDetails; that method
		// ignores the clicked object the listener passes in.
		UIEventListener.Get(proxyApplyButton.gameObject).onClick += UpdateProxyDetails;

		// Copies each path's nodes into a new list before any award remaps them. Vector3 is a
		// value type, so the snapshot keeps the authored positions when the path nodes are
		// rewritten later.
		foreach (var path in starPaths)
		{
			List<Vector3> points = new List<Vector3>(path.nodes);
			_initialPathPoints.Add(path,points);
		}

		// Defaults used when nothing is stored: blocker lines and tooltips off, sound on.
		blockerGridToggle.value = PlayerPrefs.GetInt("ShowBlockerLines", 0) == 1;

		if (tooltipsToggle != null)
			tooltipsToggle.value = PlayerPrefs.GetInt("Tooltips", 0) == 1;

		if (soundToggle != null)
			soundToggle.value = PlayerPrefs.GetInt("Sound", 1) == 1;
		
		// Google linking is hidden in both UAE regions by disabling the parent of the link button.
		if (SocialManager.Instance.activeRegion == EnuRegion.UAE || SocialManager.Instance.activeRegion == EnuRegion.UAEStaging)
		{
			linkToGoogleButton.transform.parent.gameObject.SetActive(false);
		}
	}
    void Update()
    {
        
        // Bar fill: the first pass of a lerp records the current pointsFill as its start, then
        // each frame moves the bar towards incomingPointsFill.
        if (_profileSlidersNeedFilling)
        {
            // A new lerp starts when none is under way, or during a level-up when
            // incomingPointsFill has been moved off 1. In the level-up case the target is forced
            // back to a full bar first.
            if (_initialSliderLerpValue == -1f ||
               (_levellingUp && incomingPointsFill.value != 1f))
            {
                //incase the user selects bank token > go to points, then back to level up we reset the incoming and current
                if (_levellingUp)
                {
                    incomingPointsFill.value = 1f;
                }
                _initialSliderLerpValue = pointsFill.value;
                _progress = 0f;
            }
            // Mathf.Lerp clamps its parameter, so once _progress passes 1 the bar sits exactly on
            // the target and the Approximately check below succeeds.
            _progress += Time.deltaTime*pointsBarFillSpeed;
            float newPointBarValue = Mathf.Lerp(_initialSliderLerpValue,incomingPointsFill.value,_progress);
            pointsFill.value = newPointBarValue;
            // At the target, a level-up that is not held calls LevelUp. Otherwise, unless a
            // level-up is held, the fill ends and the -1 sentinel is restored. While a level-up is
            // held, the bar rests at its target and this check repeats every frame.
            if (Mathf.Approximately(newPointBarValue, incomingPointsFill.value))
            {
                if (_levellingUp && !_waitingToLevelUp)
                {
                    LevelUp();
                }
                else if (!_levellingUp || !_waitingToLevelUp)
                {
                    if (!_waitingToLevelUp)
                    {
                        _profileSlidersNeedFilling = false;
                        _initialSliderLerpValue = -1f;
                    }
                }
            }
        }
        // Queued awards are replayed only when no level-up is held and the top bar is showing.
        if (incomingPointsAwards.Count > 0 && !_waitingToLevelUp && HomeMenu.Instance.topBar.activeSelf)
        {
            ProcessIncomingPoints();
        }
        // While the settings page is open, the log button shield is hidden once _betweenLogSends
        // seconds have passed since the last log upload.
        if (settingsSettings.activeSelf && logButtonShield.activeSelf)
        {
            if (Time.time > _lastLogSend + _betweenLogSends)
            {
                logButtonShield.SetActive(false);
            }
        }
        // A default release stream chosen by SetReleaseOptions is applied here on the next frame,
        // then cleared so it is applied once.
        if (!string.IsNullOrEmpty(setStreamSelection))
        {
            StreamSelectionPopup.value = setStreamSelection;
            setStreamSelection = "";
        }
    }
    /// <summary>
    /// Registers the authored nodes of a path outside starPaths. challengeStarPath must be
    /// registered this way before any challenge award or token reward, unless it is also in
    /// starPaths. Adding the same path twice throws ArgumentException from Dictionary.Add.
    /// </summary>
    public void AddTweenPathInitialPositions(iTweenPath path,List<Vector3> points)
    {
        _initialPathPoints.Add(path,points);
    }
    /// <summary>
    /// Releases a held level-up, so Update can finish the bar and queued awards can play.
    /// </summary>
    public void LeftEditor()
    {
        _waitingToLevelUp = false;
    }    
    /// <summary>
    /// Empties both bars for the new level and clears _levellingUp, which lets
    /// LevelUpAfterBarFilled go on to show the new level.
    /// </summary>
    void LevelUp()
    {
        pointsFill.value = 0f;
        incomingPointsFill.value = 0f;
        _levellingUp = false;
    }
    /// <summary>
    /// Runs once per quit. The first call cancels the quit and starts QuitWhenUploadsComplete;
    /// later calls, including the one raised by that coroutine's own Application.Quit, do nothing,
    /// so the quit then goes ahead.
    /// </summary>
    private void StartApplicationQuit(){
        //cancel the quit process so we have a chance to finish current upload task
        if(!_quitApplication){
            //NOTE - CancelQuit() must be before the request to show the loadingindicator as the process executes in line (blocks further calls)
            Application.CancelQuit();
            //start a timer / loader just incase something goes very wrong
            LoginManager.Instance.ShowLoadingIndicator();
            // The design and shape managers exist only in some scenes, so their indicators are
            // shown only when both are present.
            if(DesignManager.Instance!=null && ShapeManager.Instance!=null){
                DesignManager.Instance.ShowLoadingIndicator();
                ShapeManager.Instance.ShowLoadingIndicator();
            }
            //carry on with required upload tasks, shutdown when complete
            StartCoroutine(QuitWhenUploadsComplete());
            _quitApplication = true;
        }
    }
    //only occurs on desktop platforms
    void OnApplicationQuit()
    {
        StartApplicationQuit();
    }
    /// <summary>
    /// Disables every camera it can reach. Each one is checked for null because it may not exist in
    /// the loaded scenes. It also hides the challenge screen and the game browser when their
    /// managers exist.
    /// </summary>
    private void TurnOffAllCameras()
    {
        Debug.Log("Turning off cameras");
        if (ReferenceManagerSplash.Instance.editorShapesCamera != null)
            ReferenceManagerSplash.Instance.editorShapesCamera.enabled = false;
        if (ReferenceManagerSplash.Instance.manipulationControlsCamera != null)
            ReferenceManagerSplash.Instance.manipulationControlsCamera.enabled = false;
        if (ReferenceManagerSplash.Instance.home3DSceneCamera != null)
            ReferenceManagerSplash.Instance.home3DSceneCamera.enabled = false;
        if (ReferenceManagerSplash.Instance.loginScreenCamera != null)
            ReferenceManagerSplash.Instance.loginScreenCamera.enabled = false;
        if (ReferenceManagerSplash.Instance.designBoundsCamera != null)
            ReferenceManagerSplash.Instance.designBoundsCamera.enabled = false;
        if (ReferenceManagerSplash.Instance.popupsCamera != null)
            ReferenceManagerSplash.Instance.popupsCamera.enabled = false;
        if (ReferenceManagerStart.Instance.otherUICamera != null)
            ReferenceManagerStart.Instance.otherUICamera.enabled = false;
        if (ReferenceManagerStart.Instance.uiBarsEditorScreenCamera != null)
            ReferenceManagerStart.Instance.uiBarsEditorScreenCamera.enabled = false;
        if (ReferenceManagerStart.Instance.homePageCamera != null)
            ReferenceManagerStart.Instance.homePageCamera.enabled = false;
        if (ReferenceManagerStart.Instance.uiBarsHomeScreenCamera != null)
            ReferenceManagerStart.Instance.uiBarsHomeScreenCamera.enabled = false;
        if (ReferenceManagerStart.Instance.FoldOutCategoryCamera != null)
            ReferenceManagerStart.Instance.FoldOutCategoryCamera.enabled = false;
        if (ReferenceManagerStart.Instance.isoGalleryScene != null)
        {
            Transform cameraTrans = ReferenceManagerStart.Instance.isoGalleryScene.transform.Find("Camera");
            if (cameraTrans)
            {
                cameraTrans.GetComponent<Camera>().enabled = false;
            }
        }
        if (IsoWorld.Instance != null && IsoWorld.Instance.isoWorldCamera != null)
        {
            IsoWorld.Instance.isoWorldCamera.enabled = false;
        }
        if (ChallengeManager.Instance != null)
        {
            ChallengeManager.Instance.HideChallengeScreen();
        }
        if (GameMaker.Instance != null && GameMaker.Instance.gameBrowserPanel != null)
        {
            GameMaker.Instance.gameBrowserPanel.SetActive(false);
        }
    }
    /// <summary>
    /// Offline or logged out, it quits after one frame. Otherwise it saves the open design if it
    /// changed since its last save, turns off the cameras, then polls every 0.25 seconds until
    /// MeshManager reports no meshes left to upload.
    /// </summary>
    IEnumerator QuitWhenUploadsComplete(){
        if(SocialManager.IsConnectedToInternet && SocialManager.IsLoggedIn){
            //save design (if required), then check for meshes not on server and poll until they are
            if(ShapeManager.Instance!=null && ShapeManager.Instance.GetDesign()!=null && ShapeManager.Instance.GetDesign().lastChange != ShapeManager.Instance.lastChangeSaveTime){
                ShapeManager.Instance.PrepareCanvasToSave();
                yield return StartCoroutine(ShapeManager.Instance.GetSnapshotAndSave());
            }
            else{
                yield return null; //yield so that we have an execution cycle to ensure the latest change is registered
                yield return null; //needed a couple of cycles for some reason to ensure we dont end up checking for meshes before their flagged
            }
            TurnOffAllCameras();
            int stillUploading = 0;
            int checkCount = 0;
            bool popupShown = false;
            // On the fifth check, about one second in, the loading indicators are hidden and a
            // yes/no popup offers ExitNow. popupShown keeps it to a single popup while the polling
            // goes on.
            while ((stillUploading = MeshManager.Instance.GetNumMeshesNotOnServer()) > 0)
            {
                Debug.Log("Waiting for " + stillUploading + " meshes to upload");
                if (++checkCount > 4 && !popupShown)
                {
                    LoginManager.Instance.HideLoadingIndicator();
                    if (DesignManager.Instance != null && ShapeManager.Instance != null)
                    {
                        DesignManager.Instance.HideLoadingIndicator();
                        ShapeManager.Instance.HideLoadingIndicator();
                    }
                    PopupManager.Instance.ShowYesNoPopup("Waiting For Upload", "We haven't finished uploading your shapes to our servers. Please wait. If you exit now some data may be lost. Exit now?", SmartLocalization.LanguageManager.Instance.GetTextValue("ButtonYes"), SmartLocalization.LanguageManager.Instance.GetTextValue("ButtonNo"), gameObject, "ExitNow", PopupType.message, 10, false, false);
                    popupShown = true;
                }
                yield return new WaitForSeconds(0.25f);
            }
            
        }
        yield return null;
        Debug.Log("Quitting now that uploads are complete");
        // Networking is shut down after the quit request. Application.Quit raises
        // OnApplicationQuit again, which now returns at once because _quitApplication is already
        // set.
        Application.Quit();
        if (SocialManager.Instance != null)
            SocialManager.Instance.ShutDownNetworking();
    }
    /// <summary>
    /// Callback for the waiting popup, called by name. Yes quits at once even though uploads
    /// remain; No leaves the polling loop running.
    /// </summary>
    void ExitNow(bool confirmed)
	{
		if (confirmed)
		{
            Debug.Log("Quitting as user chose to exit now");
			if (SocialManager.Instance != null)
				SocialManager.Instance.ShutDownNetworking();
			Application.Quit();
		}
    }
    public void Clear()                             //This function resets all fields
	{

		if (nameInput)
			nameInput.value = "";
		descriptionInput.value = "";
		if (joinDateLabel)
			joinDateLabel.text = "Creator since";
		if (currentPasswordInput != null)
			currentPasswordInput.value = "";
		if (newPasswordInput != null)
			newPasswordInput.value = "";
		if (newPasswordConfirmationInput)
			newPasswordConfirmationInput.value = "";

		isWaitingForServerResponse = false;
		country = "";
		language = "";

		// Clear all license key info
		sectionUnlocked.SetActive(false);
		sectionLocked.SetActive(true);


		// Passing codeCategories itself makes UpdateCategoryList clear that same dictionary and
		// then keep it, so the category list ends up empty and classNameLabel blank.
		UpdateCategoryList(ref codeCategories);

		codeID = 0;
		categoryID = 0;
	}

	/// <summary>
	/// The toggle on means metric: the stored imperialMeasurements flag is the inverse of the
	/// toggle, while the analytics value is 1 when the toggle is on.
	/// </summary>
	public void OnMeasurementsToggled()
	{
		AnalyticsManager.Instance.LogEvent("Profile:Settings:ToggleMeasurements", measurementSystemToggle.value ? 1 : 0);

		PlayerPrefs.SetInt("imperialMeasurements", measurementSystemToggle.value ? 0 : 1);

		DimensionsManager.Instance.UsingImperialSystem = !measurementSystemToggle.value;
	}

	public void OnTooltipsToggled()
	{
		PlayerPrefs.SetInt("Tooltips", tooltipsToggle.value ? 1 : 0);
	}

	/// <summary>
	/// Stores the choice, then fires one of two code-triggered sound events on the PerfManager
	/// object: event 2 when sound is switched on, event 1 when it is switched off.
	/// </summary>
	public void OnSoundToggled()
	{
		PlayerPrefs.SetInt("Sound", soundToggle.value ? 1 : 0);

		if (soundToggle.value)
            PerfManager.Instance.gameObject.GetComponent<DarkTonic.MasterAudio.EventSounds>().ActivateCodeTriggeredEvent2();
		else
            PerfManager.Instance.gameObject.GetComponent<DarkTonic.MasterAudio.EventSounds>().ActivateCodeTriggeredEvent1();
	}

	/// <summary>
	/// Restores the name and description inputs to the last accepted values, undoing unsaved edits,
	/// and blanks every password field.
	/// </summary>
	public void RefreshInputFields()                //This function resets all fields
	{
		if(nameInput)
			nameInput.value = sPreviousUserName;
		descriptionInput.value = sPreviousDescription;

		currentPasswordInput.value = "";
		newPasswordInput.value = "";
		if(newPasswordConfirmationInput)
			newPasswordConfirmationInput.value = "";
	}

	/// <summary>
	/// Shows the indicator and plays its scale tween forward from whatever state the tween is in.
	/// </summary>
	public void CompetitionIndicatorFadeIn()
	{
		validCompetitionIndicator.gameObject.SetActive(true);
		validCompetitionIndicator.GetComponent<TweenScale>().PlayForward();
    }

	public void HideCompetitionIndicator()
	{
		if (validCompetitionIndicator == null) return;
		validCompetitionIndicator.gameObject.SetActive(false);
	}

    public void ConnectToPolarButtonPressed()
    {
        // hide if we are already linked (probably never called as the button will be hidden by the panel already)
        if (polarLinkedPanel.activeSelf)
        {
            return;
        }
        SocialManager.Instance.PolarPreLogin(gameObject);
        DesignManager.Instance.ShowLoadingIndicator();		
    }

    /// <summary>
    /// Closes the web view, confirms the link in a popup, and swaps the unlinked panel for the
    /// linked one. ConfirmUnlinkPolar does the reverse swap.
    /// </summary>
    public void PolarTokenApproved()
    {
        HideWebView();
        SmartLocalization.LanguageManager lm = SmartLocalization.LanguageManager.Instance;
        PopupManager.Instance.ShowInfoPopup(lm.GetTextValue("PopupTitleLinkPolar"), lm.GetTextValue("PopupContentLinkPolar"), lm.GetTextValue("ButtonOk"));
        polarUnlinkedPanel.SetActive(false);
        polarLinkedPanel.SetActive(true);
    }

    public void UnlinkPolarButtonPressed()
    {
        SmartLocalization.LanguageManager lm = SmartLocalization.LanguageManager.Instance;
        // ConfirmUnlinkPolar is named as the popup callback and receives the user's answer.
        PopupManager.Instance.ShowYesNoPopup(lm.GetTextValue("PopupTitleUnlinkPolar"), lm.GetTextValue("PopupContentUnlinkPolar"), lm.GetTextValue("ButtonYes"), lm.GetTextValue("ButtonNo"), gameObject, "ConfirmUnlinkPolar");
    }

    void ConfirmUnlinkPolar(bool unlink)
    {
        if (unlink)
        {
            SocialManager.Instance.UnlinkPolarAccount();
            // Clearing the stored token also makes OnShowSettingsClicked show the unlinked panel
            // the next time settings open.
            SocialManager.Instance.polarAccessToken = string.Empty;
            polarLinkedPanel.SetActive(false);
            polarUnlinkedPanel.SetActive(true);
        }
    }

    /// <summary>
    /// Handles only a reply whose request_type is PolarPreLogin, opening its accessUrl in the web
    /// view. Replies of any other type are ignored.
    /// </summary>
    private void HandleReplies(Dictionary<string, object> aData)
    {
        if ((string)aData["request_type"] == "PolarPreLogin")
        {
            string sUrl = (string)aData["accessUrl"];
            ShowWebView(sUrl);
            return;
        }
    }
    /// <summary>
    /// Walks forwards, oldest first, stepping the index back after RemoveAt so no entry is skipped. Awards for a different user id are
    /// dropped without being shown.
    /// </summary>
    public void ProcessIncomingPoints()
    {
        for (int i = 0; i < incomingPointsAwards.Count; i++)
        {
            if (SocialManager.Instance.m_nUserID == incomingPointsAwards[i].userId)
            {
                // Queued awards replay with challengeReward false, so they always take a random
                // star path.
                AwardPoints(incomingPointsAwards[i].pointsValue, incomingPointsAwards[i].currentPoints,
                            incomingPointsAwards[i].levelPointsStart, incomingPointsAwards[i].levelPointsEnd,
                            incomingPointsAwards[i].userLevel,incomingPointsAwards[i].levelName,
                            incomingPointsAwards[i].tokens, false);
            }
            incomingPointsAwards.RemoveAt(i--);
        }
    }
    /// <summary>
    /// Destroys all star and token objects still in flight, drops the queued awards and clears the
    /// bar and level-up flags, so Update stops animating the bar.
    /// </summary>
    public void ClearPointsInformation()
    {
        if (_starParticles.Count > 0)
        {
            for (int i = _starParticles.Count -1; i >= 0; i-- )
            {
                Destroy(_starParticles[i]);
            }
            _starParticles.Clear();
        }
        incomingPointsAwards.Clear();
        _profileSlidersNeedFilling = false;
        _levellingUp = false;
        _waitingToLevelUp = false;
    }
    /// <summary>
    /// Spawns a star whose size follows the award and sends it along a star path remapped to end at
    /// the profile bar. All bar and level handling is deferred to StarTrailComplete.
    /// </summary>
    public void AwardPoints(int pointsValue, int currentPoints,int levelPointsStart,int levelPointsEnd,int userLevel, string levelName, int tokens, bool challengeReward = false)
    {
        if (SocialManager.Instance.isImageMaker)
        {
            return; //ignore incoming points when an editor instance is being used to generate image for imagemaker
        }
        if ( _waitingToLevelUp && ShapeManager.Instance.isEditorEnabled)
        {
            //we are awaiting a style change panel change as part of an level up, so store the points to be calculated on return and display there
            incomingPointsAwards.Add(new PointsAward(SocialManager.Instance.m_nUserID,pointsValue, currentPoints, levelPointsStart, levelPointsEnd, userLevel, levelName, tokens));

            return;
        }
        // Outside the editor a held level-up is released, since this award is shown straight away.
        if (_waitingToLevelUp && !ShapeManager.Instance.isEditorEnabled)
        {
            _waitingToLevelUp = false;
        }

        GameObject goPointStar = Instantiate(pointsStarPrefab);
        _starParticles.Add(goPointStar);
        // Emission is half the points, clamped to 10..50: 30 points give 15 and 200 points give
        // 50. The first child system emits 5 less than that.
        int emissionRate = Mathf.RoundToInt(pointsValue * 0.5f);
        emissionRate = Mathf.Clamp(emissionRate, 10, 50);
		goPointStar.GetComponent<ParticleSystem>().emissionRate = emissionRate;
		goPointStar.transform.GetChild(0).GetComponent<ParticleSystem>().emissionRate = emissionRate - 5;

		// Above 100 points an expanded star is parented on top and the main emission is halved;
		// for 200 points it drops from 50 to 25, while the child keeps 45.
		if (pointsValue > 100)
		{
			GameObject goExpandedPointsStar = Instantiate(expandedPointsStarPrefab);
			goExpandedPointsStar.transform.parent = goPointStar.transform;
			goExpandedPointsStar.transform.localPosition = Vector3.zero;
			goPointStar.GetComponent<ParticleSystem>().emissionRate = (int)(emissionRate / 2f);
		}
        // The order of this list is the contract with StarTrailComplete, which reads it back by
        // index 0 to 9. Adding or moving a value means changing both methods.
        List<object> parameters = new List<object>();
        parameters.Add(goPointStar);
		parameters.Add(pointsValue);
		parameters.Add(currentPoints);
		parameters.Add(levelPointsStart);
		parameters.Add(levelPointsEnd);
		parameters.Add(userLevel);
        parameters.Add(levelName);
        parameters.Add(tokens);
        parameters.Add(challengeReward);
        parameters.Add(ShapeManager.Instance != null && ShapeManager.Instance.isEditorEnabled);
        // Challenge rewards use the challenge path and a one second flight; other awards pick a
        // random path from starPaths and take starPrefabDuration.
        iTweenPath chosenPath = challengeReward ? ChallengeManager.Instance.challengeStarPath : starPaths[UnityEngine.Random.Range(0, starPaths.Length)];
        // The end point is the offset of starPathEndTransform from the bottom-left anchor, scaled
        // by Screen.height / 768 so it follows the screen height, then turned into a world point
        // by the popups camera. At 1080 pixels high the factor is 1.40625.
        Vector3 anchorChange = starPathEndTransform.localPosition - bottomLeftAnchorTransform.localPosition;
        float scaleChangeForResolutions = Screen.height / 768.0f;
        anchorChange.x *= scaleChangeForResolutions;
        anchorChange.y *= scaleChangeForResolutions;
        Vector3 startPosition = ReferenceManagerSplash.Instance.popupsCamera.ScreenToWorldPoint(anchorChange);
        Vector3 defaultFourThreeResolution = new Vector3(-1.3333f, -1f, 0f);

        // worldToUIRatio compares the world position of the screen's bottom-left corner with the
        // reference corner. When that corner maps exactly onto the reference the ratio is 1, and
        // the path keeps its authored size.
        Vector3 startingPosition = ReferenceManagerSplash.Instance.popupsCamera.ScreenToWorldPoint(Vector3.zero);
        Vector3 worldToUIRatio = new Vector3(startingPosition.x / defaultFourThreeResolution.x, startingPosition.y / defaultFourThreeResolution.y, 1f);
        Vector3 originalEndPosition = _initialPathPoints[chosenPath][chosenPath.nodeCount - 1];

		// Each node is rebuilt from the snapshot: shifted so the authored last node sits at the
		// origin, scaled, then moved to the end point, so the last node always lands exactly on
		// it. Because the snapshot is the source every time, repeated awards do not compound the
		// shift.
		for (int i = 0; i < chosenPath.nodeCount; i++)
        {
            chosenPath.nodes[i] = _initialPathPoints[chosenPath][i] - originalEndPosition;
            chosenPath.nodes[i].Scale(worldToUIRatio);
            chosenPath.nodes[i] += startPosition;
        }


        DarkTonic.MasterAudio.MasterAudio.PlaySoundAndForget("StarPath");
		// iTween finds the completion callback by name on this object and passes it the parameter
		// list.
		iTween.MoveTo(goPointStar, iTween.Hash("path", iTweenPath.GetPath(chosenPath.pathName), "movetopath", false, "time", challengeReward ? 1.0f : starPrefabDuration, "easetype", "linear", "oncomplete", "StarTrailComplete", "oncompletetarget", gameObject, "oncompleteparams", parameters));
    }
    /// <summary>
    /// Same flight as AwardPoints without the size rules. It always uses challengeStarPath, ends at
    /// tokenPathEndTransform, and finishes in TokenTrailComplete with the list (object, token
    /// count).
    /// </summary>
    public void RewardTokens(int tokens)
    {

		GameObject goTokenParticle = Instantiate(tokenParticlePrefab);
		_starParticles.Add(goTokenParticle);

        List<object> parameters = new List<object>();
        parameters.Add(goTokenParticle);
		parameters.Add(tokens);

		iTweenPath chosenPath = ChallengeManager.Instance.challengeStarPath;

		Vector3 anchorChange = tokenPathEndTransform.localPosition - bottomLeftAnchorTransform.transform.localPosition;
		float scaleChangeForResolutions = Screen.height / 768.0f;
		anchorChange.x *= scaleChangeForResolutions;
		anchorChange.y *= scaleChangeForResolutions;
		Vector3 startPosition = ReferenceManagerSplash.Instance.popupsCamera.ScreenToWorldPoint(anchorChange);
		Vector3 defaultFourThreeResolution = new Vector3(-1.3333f, -1f, 0f);

		Vector3 startingPosition = ReferenceManagerSplash.Instance.popupsCamera.ScreenToWorldPoint(Vector3.zero);
		Vector3 worldToUIRatio = new Vector3(startingPosition.x / defaultFourThreeResolution.x, startingPosition.y / defaultFourThreeResolution.y, 1f);
		Vector3 originalEndPosition = _initialPathPoints[chosenPath][chosenPath.nodeCount - 1];

		for (int i = 0; i < chosenPath.nodeCount; i++)
		{
			chosenPath.nodes[i] = _initialPathPoints[chosenPath][i] - originalEndPosition;
			chosenPath.nodes[i].Scale(worldToUIRatio);
			chosenPath.nodes[i] += startPosition;
		}


		iTween.MoveTo(goTokenParticle, iTween.Hash("path", iTweenPath.GetPath(chosenPath.pathName), "movetopath", false, "time", starPrefabDuration, "easetype", "linear", "oncomplete", "TokenTrailComplete", "oncompletetarget", gameObject, "oncompleteparams", parameters));
	}

	/// <summary>
	/// Stops emission but destroys the object three seconds later, so particles already emitted
	/// stay on screen. The token label is read from SocialManager, not from the list.
	/// </summary>
	private void TokenTrailComplete(List<object> arguments)
	{
		GameObject goPointStar = (GameObject)arguments[0];
		_starParticles.Remove(goPointStar);
		int pointsValue = (int)arguments[1];

		goPointStar.GetComponent<ParticleSystem>().enableEmission = false;

		profileSettingsTokenCountLabel.text = NumberToShortString(SocialManager.Instance.tokens);

		if (CompleteStepsHandler.Instance.standardRewardPanel.activeSelf)
			CompleteStepsHandler.Instance.RewardReceived();

        Destroy(goPointStar, 3f);
	}
	/// <summary>
	/// Unpacks the list built by AwardPoints in the same order, plays the arrival effects, then
	/// decides between a plain bar update and a level-up.
	/// </summary>
	private void StarTrailComplete(List<object> arguments)
    {
        GameObject goPointStar = (GameObject)arguments[0];
        _starParticles.Remove(goPointStar);
		int pointsValue = (int)arguments[1];
		int currentPoints = (int)arguments[2];
		int pointsStart = (int)arguments[3];
		int pointsEnd = (int)arguments[4];
		int userLevel = (int)arguments[5];
        string levelName = (string)arguments[6];
        int tokens = (int)arguments[7];
        bool challengeReward = (bool)arguments[8];
        bool isEditorEnabled = (bool)arguments[9];

        starPointsExplosionParticle.Play();
        starPointsExplosionParticle.GetComponentInChildren<ParticleSystem>().Play();
        goPointStar.GetComponent<ParticleSystem>().enableEmission = false;
		foreach (ParticleSystem childParticleSystem in goPointStar.GetComponentsInChildren<ParticleSystem>())
		{
			childParticleSystem.enableEmission = false;
		}


		if(HomeMenu.Instance.topBar.activeInHierarchy)
	        DarkTonic.MasterAudio.MasterAudio.PlaySoundAndForget("StarPathEnd");

        Destroy(goPointStar, 3f);
        // The level label doubles as the current level: if the award's level differs, a level-up
        // starts. int.Parse throws if the label is not a whole number. The level-up is held while
        // the editor is open or mesh downloads are running.
        if (int.Parse(buttonProfileLevelNumLabel.text) != userLevel)
        {
            _levellingUp = true;
            _waitingToLevelUp = ShapeManager.Instance.isEditorEnabled || SocialManager.Instance.HasActiveMeshDownloads;

            // The coroutine waits until Update has filled the bar and called LevelUp, then applies
            // the new level and points.
            StartCoroutine(LevelUpAfterBarFilled(currentPoints, pointsStart, pointsEnd, userLevel, levelName, tokens));
            _profileSlidersNeedFilling = true;
        }
        else
        {
            // Same level: the bar animates to the new fraction without a stinger.
            UpdateProfilePoints(currentPoints, pointsStart, pointsEnd, false);
        }
    }
	/// <summary>
	/// Waits only while the top bar is hidden and a sync is also running, so either the top bar
	/// appearing or the sync ending lets the stinger show. The last argument is true here and false
	/// from LevelUpAfterBarFilled.
	/// </summary>
	public IEnumerator LevelUpWhenLoginComplete(int userLevel, string levelName, int tokensForPreviousUse)
	{
		while (!HomeMenu.Instance.topBar.activeInHierarchy && SocialManager.Instance.syncInProgress)
		{
			yield return null;
		}
		LevelUpStinger.Instance.ShowLevelUpStinger(userLevel, levelName, tokensForPreviousUse,true);

	}
    /// <summary>
    /// Waits for LevelUp to clear _levellingUp and for mouse button 1 to be released. A logout
    /// meanwhile drops the level-up without showing it. The token total passed to UpdateLevel is
    /// the current balance plus this award.
    /// </summary>
    IEnumerator LevelUpAfterBarFilled(int currentPoints, int levelPointsStart, int levelPointsEnd, int userLevel, string levelName, int tokens)
    {
        while (_levellingUp || DesktopInputManager.Instance.isMouse1Down)
        {
            yield return null;
        }
        if (!HandleSocialEvents.Instance.isLoggedIn)
        {
            yield break;
        }
        UpdateLevel(userLevel, levelName, SocialManager.Instance.tokens + tokens);
        UpdateProfilePoints(currentPoints, levelPointsStart, levelPointsEnd, false);
        LevelUpStinger.Instance.ShowLevelUpStinger(userLevel, levelName, tokens,false);
    }
	/// <summary>
	/// The fraction is (points - pointsStart) / (pointsEnd - pointsStart): 150 points in a 100..300
	/// level gives 0.25 and the label 50/200. pointsEnd must differ from pointsStart. The incoming
	/// and profile bars jump to the fraction; pointsFill jumps too when instant, otherwise Update
	/// animates it.
	/// </summary>
	public void UpdateProfilePoints(int points, int pointsStart, int pointsEnd, bool instant)
	{
		if (!pointsFill.gameObject.activeSelf)
		{
			pointsFill.gameObject.SetActive(true);
            incomingPointsFill.gameObject.SetActive(true);
		}
		int span = pointsEnd - pointsStart;
		float fillAmount = (float)(points - pointsStart) / (float)span;
        incomingPointsFill.value = fillAmount;
	    profilePointsFill.value = fillAmount;

		if (instant)
		{
            pointsFill.value = fillAmount;
        }
        else
        {
            _profileSlidersNeedFilling = true;
        }
	    profileSettingsPointsLabel.text = ((int)(fillAmount * span)).ToString() + "/" + span.ToString();

		// These stored values feed GetPointsFillAmount when a panel opens later.
		levelPointsStart = pointsStart;
		levelPointsEnd = pointsEnd;
		currentLevelPoints = points;
	}
	/// <summary>
	/// Same fraction as UpdateProfilePoints, computed from the last values it stored.
	/// </summary>
	public float GetPointsFillAmount()
	{
		return (float)(currentLevelPoints - levelPointsStart) / (float)(levelPointsEnd - levelPointsStart);
	}
	/// <summary>
	/// buttonProfileLevelNumLabel, written here, is what StarTrailComplete parses to spot a level
	/// change. Arabic level names are reshaped before display.
	/// </summary>
	public void UpdateLevel(int levelNum, string levelName, int tokens)
	{
		userLevel = levelNum;
		buttonProfileLevelNumLabel.text = levelNum.ToString();
		profileSettingsLevelNumLabel.text = levelNum.ToString();
        if (ArabicSupport.ArabicFixer.IsCurrentLanguageArabic)
        {
            levelName = ArabicSupport.ArabicFixer.Fix(levelName, true);
        }
        profileSettingsLevelNameLabel.text = levelName;
    }

	/// <summary>
	/// Sets the named layer on the object and then, depth first, on every descendant.
	/// </summary>
	private void ChangeLayersRecursively(Transform trans, string name)
	{
		trans.gameObject.layer = LayerMask.NameToLayer(name);
		foreach (Transform child in trans)
		{
			ChangeLayersRecursively(child, name);
		}
	}
	/// <summary>
	/// Opens the web dashboard in the browser, passing the client session token in the query
	/// string.
	/// </summary>
	public void OnDashboardButtonPresssed()
	{
		Application.OpenURL(SocialManager.Instance.activeWebServerAddress + "/dashboard?token=" + SocialManager.Instance.m_sClientSessionToken);
    }
    /// <summary>
    /// Flips each settings page panel. OnShowSettingsClicked calls it when the first panel is
    /// hidden, which always makes that panel visible.
    /// </summary>
    public void ToggleSettingsPage()
    {
        foreach (var panel in settingsPagePanels)
        {
            panel.SetActive(!panel.activeSelf);
        }
    }
    /// <summary>
    /// The toggle on selects quality level 0 and off selects 3 through PerfManager; the analytics
    /// value is 1 when on.
    /// </summary>
    public void OnQualityToggleToggled()
	{
		AnalyticsManager.Instance.LogEvent("Profile:Settings:QualityToggled", qualityToggle.value ? 1 : 0);

		if (qualityToggle.value)
		{
			PerfManager.Instance.SetQuality(0);
		}
		else
		{
			PerfManager.Instance.SetQuality(3);
		}
	}

	/// <summary>
	/// The stored flag is read back by Start with a default of 0. Textures are reapplied so an open
	/// world shows the change at once.
	/// </summary>
	public void OnBlockerLinesToggled()
	{
		AnalyticsManager.Instance.LogEvent("Profile:Settings:ToggleBlockerLines", blockerGridToggle.value ? 1 : 0);

		if (blockerGridToggle.value)
		{
			PlayerPrefs.SetInt("ShowBlockerLines", 1);
		}
		else
		{
			PlayerPrefs.SetInt("ShowBlockerLines", 0);
		}

		if (World.Instance != null)
		{
			World.Instance.ApplyTexturesFromData();
		}
	}

    /// <summary>
    /// Enabling starts the printer connection and, in the editor, switches to the printer tab;
    /// disabling switches back to the tools tab. The labels are recoloured only when both are
    /// given, with the active one white.
    /// </summary>
    public void OnMiniToyToggled(UILabel labelOff = null, UILabel labelOn = null)
    {
        var lm = SmartLocalization.LanguageManager.Instance;
        PrinterManager.Instance.showPrinterTab = miniToyToggle.value;
        if (miniToyToggle.value)
        {
            PlayerPrefs.SetInt("MiniToyEnabled", 1);
            if (labelOff != null && labelOn != null)
            {
                labelOff.color = toggleColor;
                labelOn.color = Color.white;
            }
            PrinterManager.Instance.InitPrinterConnection();
            if (ShapeManager.Instance.isEditorEnabled)
            {
                DesignManager.Instance.SetVisibleTab(ReferenceManagerStart.Instance.printerTabButton);
            }
        }
        else
        {
            PlayerPrefs.SetInt("MiniToyEnabled", 0);
            if (labelOff != null && labelOn != null)
            {
                labelOff.color = Color.white;
                labelOn.color = toggleColor;
            }
            if (ShapeManager.Instance.isEditorEnabled)
            {
                DesignManager.Instance.SetVisibleTab(ReferenceManagerStart.Instance.toolsTabButton);
            }

        }
    }

    /// <summary>
    /// The user button shows the username only for a logged-in user who is not the default user.
    /// Online selects connection state 2; offline selects 1 when a connection is available, else 0.
    /// </summary>
    public void UpdateProfileOnlineStatus()
    {
	    if (SocialManager.IsLoggedIn && SocialManager.Instance.m_nUserID != SocialManager.Instance.m_nDefaultUserID)
	    {
		    LoginManager.Instance.userButtonLabel.text = SocialManager.Instance.m_sUsername;
        }
	    else
	    {
            LoginManager.Instance.userButtonLabel.text = SmartLocalization.LanguageManager.Instance.GetTextValue("ConnectionStatusNotConnected");
        }

        if (SocialManager.Instance.m_bIsConnectedToInternet)
        {
            //Level fill bar changes
            pointsFill.GetComponentInChildren<UISprite>().color = new Color(1, 0.8745098f, 0.6039216f, 0.6666667f);
            incomingPointsFill.GetComponentInChildren<UISprite>().color = new Color(0.8745098f, 0.7176471f, 0.38039216f, 0.6666667f);

            //Settings page changes
            SetConnectionState(2);
            //Profile button changes
            HomeMenu.Instance.meShieldObject.gameObject.SetActive(true);

            HomeMenu.Instance.meTab.additionalTweenTarget = pointsFill.foregroundWidget.gameObject;
            HomeMenu.Instance.meTab.ResetDefaultColours(false, true);
        }
        else
        {
            //Level fill bar changes
            pointsFill.GetComponentInChildren<UISprite>().color = new Color(0.7529412f, 0.75686276f, 0.7647059f, 0.6666667f);
            incomingPointsFill.GetComponentInChildren<UISprite>().color = new Color(0.9019608f, 0.9019608f, 0.9019608f, 0.6666667f);

            //Settings page changes
            SetConnectionState(SocialManager.Instance.connectionAvailable ? 1 : 0);

            HomeMenu.Instance.meShieldObject.SetActive(false);

            HomeMenu.Instance.meTab.additionalTweenTarget = null;
        }
    }

    /// <summary>
    /// In forced offline mode the offline toggle handler runs first, leaving forced offline mode,
    /// or applying proxy details when a proxy is on; then the sync popup opens.
    /// </summary>
    public void SyncButtonPressed()
	{
        if (SocialManager.Instance.forcedOfflineMode)
        {
            OnGoOfflineToggled(null);
        }
        PopupManager.Instance.ShowSyncUserPopup(null, "");
    }

    /// <summary>
    /// Only calls UpdateProfileOnlineStatus.
    /// </summary>
    public void UpdateProfileButton(bool show = true, bool colliderEnabled = true, bool maintainProfileSelection = false)
	{

        UpdateProfileOnlineStatus();
	}

	public int GetCodeID()
	{
		return codeID;
	}

	public int GetCategoryID()
	{
		return categoryID;
	}

	/// <summary>
	/// Works out the hero's change time, either from the hero design when no date string is given
	/// or by parsing the string as UTC and converting it to local time; an unparsable string falls
	/// back to now. When not using local data, an empty or atlas picture URL shows the built-in
	/// default thumbnail, and online the picture is fetched from the URL. With useLocal nothing is
	/// loaded here.
	/// </summary>
	private void UpdateHeroImage(bool useLocal, string utcDateString = null)
	{
        DateTime lastChangeTime;
        if (string.IsNullOrEmpty(utcDateString))
        {
            var hero = DesignManager.Instance.GetUserHero();
            if (hero != null)
            {
                lastChangeTime = hero.modificationDate;
            }
            else
            {
                lastChangeTime = DateTime.MinValue;
            }
        }
        else
        {
            Debug.Log(utcDateString + ", uselocal? " + useLocal);
            if (DateTime.TryParse(utcDateString, out lastChangeTime))
            {
                lastChangeTime = DateTime.SpecifyKind(lastChangeTime, DateTimeKind.Utc).ToLocalTime();
            }
            else
            {
                lastChangeTime = DateTime.Now;
            }
        }

        if (!useLocal)
        {
            if (_sPictureUrl == null || _sPictureUrl == "" || _sPictureUrl.Contains("atlas"))
            {
                heroTexture.mainTexture = Resources.Load("default_hero_pics/thumb") as Texture2D;
                return;
            }
        }

        if (!useLocal && SocialManager.IsConnectedToInternet)
        {
            StartCoroutine(SocialManager.Instance.GetUserPicture(_sPictureUrl, heroTexture, false, null, utcDateString));
			return;
        }
    }

    /// <summary>
    /// Records the name and description as the accepted values that SaveInfo, SaveProfileSettings
    /// and RefreshInputFields compare against or restore. It then updates the labels, the proxy
    /// fields (only when the proxyEnabledDeprecated pref is 1) and the overlay shields, and finally
    /// the hero image.
    /// </summary>
    public void SetInfo(string sName, string sDescription, string sDate, string sPictureUrl, string heroUID = "", string utcDateString = "",bool useLocal = false)
    {
        sPreviousUserName = sName;
        // The label shows SocialManager's current username, not sName.
        profileUsernameLabel.text = SocialManager.Instance.m_sUsername;
		sPreviousDescription = sDescription;
		descriptionInput.value = sPreviousDescription;

		if (joinDateLabel)
			joinDateLabel.text = SocialManager.Instance.creatorSinceLocalisation + sDate;

		if (PlayerPrefs.GetInt("proxyEnabledDeprecated") == 1)
		{
			SetProxyInfo();
		}
		foreach (var shield in overlayShields)
		{
			shield.SetActive(!SocialManager.IsLoggedIn || SocialManager.IsDefaultUser);
		}
		_sPictureUrl = sPictureUrl;
        _heroUID = heroUID;

        UpdateHeroImage(useLocal, utcDateString);
    }

	/// <summary>
	/// Below 1000 the plain number is returned; from 1000 it has one decimal and k, and from
	/// 1000000 one decimal and M. For example, 1500 gives 1.5k and 2500000 gives 2.5M, using the
	/// current culture's decimal separator.
	/// </summary>
	public string NumberToShortString(int value)
	{
		string displayString = value.ToString();
		if (value >= 1000000)
		{
			float floatedValue = (float)value / 1000000.0f;
			displayString = floatedValue.ToString("F1") + "M";
		}
		else if (value >= 1000)
		{
			displayString = ((float)value / 1000.0f).ToString("F1") + "k";
		}

		return displayString;
	}

	/// <summary>
	/// Shows design karma plus comment karma as one total, and unhides the parent row of the karma
	/// label.
	/// </summary>
	public void SetStats(int designKarma, int commentKarma, int effort)
	{
		int totalKarma = designKarma + commentKarma;
		profileKarmaLabel.transform.parent.gameObject.SetActive(true);
		profileKarmaLabel.text = NumberToShortString(totalKarma);
		profileEffortLabel.text = NumberToShortString(effort);
		userKarma = totalKarma;
		Debug.Log("Set stats to " + profileKarmaLabel.text + " - " + profileEffortLabel.text);
	}

	private void SetProxyInfo()
	{

		if (proxyEnabledToggle != null)
		{
            proxyEnabledToggle.value = PlayerPrefs.GetInt("proxyEnabled") == 1;
		}
		proxyUsernameInput.value = (PlayerPrefs.GetString("proxyDomain") != "" ? PlayerPrefs.GetString("proxyDomain") + "\\" : "") + PlayerPrefs.GetString("proxyUsername");
		proxyPasswordInput.value = PlayerPrefs.GetString("proxyPassword");
		proxyPortInput.value = PlayerPrefs.GetString("proxyPort");
		proxyAddressInput.value = PlayerPrefs.GetString("proxyHost");
	}

	public void SaveInfo()   //This function saves the username change to the server
	{
		if (!SocialManager.IsLoggedIn)
		{
			var lm = SmartLocalization.LanguageManager.Instance;
			PopupManager.Instance.ShowInfoPopup(lm.GetTextValue("PopupTitle17"), lm.GetTextValue("PopupContent8"), lm.GetTextValue("ButtonOk"));
			return;
		}

		if (!SocialManager.IsConnectedToInternet)
		{
			var lm = SmartLocalization.LanguageManager.Instance;
			PopupManager.Instance.ShowInfoPopup(lm.GetTextValue("PopupTitle17"), lm.GetTextValue("ConnectionError"), lm.GetTextValue("ButtonOk"));
			return;
		}

		string newUserName = nameInput.value.Trim();
		string newDescription = descriptionInput.value.Trim();

		// Nothing is sent when the name is empty or unchanged and the description is also
		// unchanged: the panel just goes back.
		if (newUserName == "" || sPreviousUserName == newUserName)
		{
			if (sPreviousDescription == newDescription  )
			{
				LoginManager.Instance.OnBackButtonClicked();
				return;
			}
		}

		// An empty name keeps the old one, so only the description may change.
		if (newUserName == "")
		{
			nameInput.value = sPreviousUserName;
			newUserName = sPreviousUserName;
		}
		else
		{
			sPreviousUserName = newUserName;
		}

		sPreviousDescription = newDescription;

		// Don't allow email changes here

		DesignManager.Instance.ShowLoadingIndicator();
		// HandleSocialEvents' object is passed as the target, as in the other server calls here.
		SocialManager.Instance.SetUserInfo(newUserName, newDescription, HandleSocialEvents.Instance.gameObject);
	}

    /// <summary>
    /// Stores the choice per user under ShowTips_ plus the user id, and saves PlayerPrefs at once.
    /// </summary>
    public void OnShowTipsCheckboxChanged()
    {
        PlayerPrefs.SetInt("ShowTips_" + SocialManager.Instance.m_nUserID, showTipButtonsCheckbox.value ? 1 : 0);
        PlayerPrefs.Save();
        RefreshShowTips(false);
    }

    /// <summary>
    /// User id 0 always shows tips; otherwise the stored flag decides, defaulting to shown. If the
    /// checkbox disagrees it is corrected and, unless bForce is set, the method returns before
    /// touching the buttons. The button loop stops at the first null entry.
    /// </summary>
    public void RefreshShowTips(bool bForce)
    {
        bool bShow = SocialManager.Instance.m_nUserID == 0 || PlayerPrefs.GetInt("ShowTips_" + SocialManager.Instance.m_nUserID, 1) == 1;

        if (showTipButtonsCheckbox != null && showTipButtonsCheckbox.value != bShow)
        {
            showTipButtonsCheckbox.value = bShow;
            if (!bForce)
                return;
        }

        if (tipButtons != null)
        {
            for (int i = 0; i < tipButtons.Length && tipButtons[i] != null; i++)
            {
                tipButtons[i].SetActive(bShow);
            }
        }
    }
    /// <summary>
    /// Maps the chosen entry to a category id. A known id different from the current one is sent to
    /// the server; an unknown non-empty entry shows an error and blanks the dropdown.
    /// </summary>
    public void OnDropdownOptionChanged()
    {
        string sDropdownEntry = UIPopupListEx.current.value;
        int nNewCategory = GetCodeForCategory(sDropdownEntry);

        if (nNewCategory != -1)
        {
            if (nNewCategory != categoryID)
            {
                DesignManager.Instance.ShowLoadingIndicator();
                SocialManager.Instance.SetCategory(nNewCategory, HandleSocialEvents.Instance.gameObject);
            }
        }
        else if (sDropdownEntry != "")
        {
            SmartLocalization.LanguageManager lm = SmartLocalization.LanguageManager.Instance;
            PopupManager.Instance.ShowInfoPopup(lm.GetTextValue("PopupTitle39"), lm.GetTextValue("PopupContent11"), lm.GetTextValue("ButtonOk"));

            if (UIPopupListEx.current.value != "")
                UIPopupListEx.current.value = "";
        }
    }

    public void OnCommentsOptionChanged()
    {
        string whoCanCommentValue = whoCanCommentPopupList.value == "People I follow" ? "followed" : char.ToUpper(whoCanCommentPopupList.value[0]) + whoCanCommentPopupList.value.Substring(1);
        SocialManager.Instance.UpdateWhoCanComment(whoCanCommentValue, HandleSocialEvents.Instance.gameObject);
    }

    // User can choose their language
    public void OnLanguageOptionChanged()
    {
        // Reads the entry from whichever popup list fired, preferring UIPopupList.
        string entry = "";
        if (UIPopupList.current)
            entry = UIPopupList.current.value;
        else if (UIPopupListEx.current)
            entry = UIPopupListEx.current.value;
        SocialManager.Instance.SetLanguageByName(entry);

        var lm = SmartLocalization.LanguageManager.Instance;
        // Connection label: connected when online; otherwise not connected in forced offline mode,
        // and reconnecting when not forced offline.
        connectionIndicatorLabel.text = lm.GetTextValue(SocialManager.Instance.m_bIsConnectedToInternet
            ? "ConnectionStatusConnected"
            : SocialManager.Instance.forcedOfflineMode
				? "ConnectionStatusNotConnected"
				: "ConnectionStatusReconnecting");

		if (!SocialManager.Instance.m_bIsConnectedToInternet)
		{
			LoginManager.Instance.userButtonLabel.text = SmartLocalization.LanguageManager.Instance.GetTextValue("ConnectionStatusNotConnected");
		}
		else
		{
			// Online, the level title is fetched again for the new language's code.
			SocialManager.Instance.GetUserLevelTitle(SmartLocalization.LanguageManager.Instance.CurrentlyLoadedCulture.languageCode,HandleSocialEvents.Instance.gameObject);
		}

		UpdateMemberStatus();
		// When latestVersion is set, it replaces <arg> in the out-of-date text; otherwise the
		// up-to-date text is appended to the version label.
		if (SocialManager.Instance.latestVersion != string.Empty)
		{
			string outOfDateText = lm.GetTextValue("VersionOutOfDate");

            SocialManager.Instance.versionLabel.text = SocialManager.Instance.originalVersionText + " " + outOfDateText.Replace("<arg>", SocialManager.Instance.latestVersion);
        }
        else
		{	
			string upToDateText = lm.GetTextValue("VersionUpToDate");
			SocialManager.Instance.versionLabel.text = SocialManager.Instance.originalVersionText + " " + upToDateText;
        }


        // The question button appears only online, and only for a language code starting with en.
        buttonQuestion.gameObject.SetActive(SocialManager.Instance.m_bIsConnectedToInternet && SmartLocalization.LanguageManager.Instance.CurrentlyLoadedCulture.languageCode.StartsWith("en"));
    }

	public void OnReleaseStreamOptionChanged()
	{
		// Stores the chosen stream under ReleaseStream.
		string entry = "";
		if (UIPopupList.current)
			entry = UIPopupList.current.value;
		else if (UIPopupListEx.current)
			entry = UIPopupListEx.current.value;
		Debug.Log("Set Stream to " + entry);
		PlayerPrefs.SetString("ReleaseStream", entry);
	}

	/// <summary>
	/// Pending default stream. Update applies it to StreamSelectionPopup and then clears it.
	/// </summary>
	public string setStreamSelection = "";
    /// <summary>
    /// Rebuilds the stream list, leaving out any stream named ondisk in any letter case, and hands
    /// the default stream to Update via setStreamSelection.
    /// </summary>
    public void SetReleaseOptions(List<WindowsUpdate.Stream> streams, WindowsUpdate.Stream defaultStream)
    {
		if (streams == null)
		{
			Debug.LogError("No streams list supplied!");
			return;
		}

		if (StreamSelectionPopup == null)
		{
			Debug.LogError("OI! The streamselectionpopup reference isn't set. Go set that pls.");
			return;
		}

		StreamSelectionPopup.Clear();
		foreach (var stream in streams)
		{
			if (stream.name.ToLower() != "ondisk")
                StreamSelectionPopup.AddItem(stream.name);
		}

		if (defaultStream != null)
			setStreamSelection = defaultStream.name;
    }

    public UIPopupListEx StreamSelectionPopup;

	/// <summary>
	/// Reverse lookup from category name to id, returning -1 when the name is absent. With
	/// duplicate names, the first one enumerated wins.
	/// </summary>
	public int GetCodeForCategory(string category)
	{
		if (codeCategories.ContainsValue(category))
		{
			foreach (var kvp in codeCategories)
			{
				if (kvp.Value == category)
				{
					return kvp.Key;
				}
			}
		}
		return -1;
	}

    // Category is a block of international string entries, with a reference number
	public void UpdateCategoryList(ref Dictionary<int, string> categories)
	{
        // Remove old category entries
        codeCategories.Clear();
        codeCategories = categories;


	    if (categories.Count > 0)
        {
            //Sort by the key
            List<int> keys = new List<int>(categories.Keys);
            keys.Sort((c1, c2) => c1.CompareTo(c2));
            List<string> entries = new List<string>();
            foreach (int key in keys)
            {
                entries.Add(categories[key]);
            }
            classNameLabel.text = entries[0];
        }
        else
        {
            classNameLabel.text = "";
        }
    }

    /// <summary>
    /// Keeps the current unlock code and its shown description, changing only the class.
    /// </summary>
    public void UpdateUserCategorySettings(int categoryUID)
    {
        string unlockCodeDescription = unlockedFor != null ? unlockedFor.text : "";
        UpdateUserCategorySettings(codeID, unlockCodeDescription, categoryUID);
    }


    /// <summary>
    /// A non-zero code shows its description and is remembered as LastUnlockCodeId. The unlocked
    /// section shows only for a positive code, so a negative one records its description but stays
    /// locked. The class row shows only when classId is in codeCategories.
    /// </summary>
    public void UpdateUserCategorySettings(int unlockCodeId, string unlockCodeDescription, int classId)
	{
		if (unlockCodeId != 0)
		{
			unlockedFor.text = unlockCodeDescription;
			licenseKeyDescription.SetActive(true);
			PlayerPrefs.SetInt("LastUnlockCodeId", unlockCodeId);
		}

		codeID = unlockCodeId;
		categoryID = classId;

		if (codeCategories.ContainsKey(categoryID))
		{
			classSection.SetActive(true);
			classNameLabel.text = codeCategories[categoryID];
		}
		else
		{
			classSection.SetActive(false);
			classNameLabel.text = "";
		}
		sectionUnlocked.SetActive((unlockCodeId > 0));
		sectionLocked.SetActive((unlockCodeId <= 0));

		settingsPageButton.SetActive(false);	//No longer a settings menu, so no longer needed
	}

	/// <summary>
	/// Non-members without a code get the add prompt, code holders without an email get the school
	/// prompt, and everyone else gets the edit prompt.
	/// </summary>
	public void MemberJoinButtonPressed()
	{
		if (SocialManager.Instance.localUserInfo.memberLevel == 0 && codeID == 0)
		{
			PopupManager.Instance.ShowMembersOnlyPopup("settingsAdd");
		}
		else if (codeID != 0 && SocialManager.Instance.m_sEmail == "")
		{
			PopupManager.Instance.ShowMembersOnlyPopup("settingsAddSchool");
		}
		else
		{
			PopupManager.Instance.ShowMembersOnlyPopup("settingsEdit");
		}
	}

	/// <summary>
	/// Either an email or a class code counts as having an email. In the UAE regions both member
	/// buttons are hidden; elsewhere, edit shows for email users who did not sign in through a
	/// third party, and join shows for those without an email.
	/// </summary>
	public void SetMemberStatus(string email)
	{
		SocialManager.Instance.m_sEmail = email;
		bool hasEmail = SocialManager.Instance.m_sEmail != "" || codeID != 0;

		bool thirdParty = SocialManager.Instance.UsedThirdPartyLogin();

		if (!string.IsNullOrEmpty(email))
		{
			emailLabel.text = email;
		}
		else
		{
			emailLabel.text = SmartLocalization.LanguageManager.Instance.GetTextValue("LabelNoEmail");
		}

		emailLabel.gameObject.SetActive(hasEmail);

		if (SocialManager.Instance.activeRegion == EnuRegion.UAE || SocialManager.Instance.activeRegion == EnuRegion.UAEStaging)
		{
			memberJoinButton.gameObject.SetActive(false);
			memberEditButton.gameObject.SetActive(false);
		}
		else
		{
			memberEditButton.gameObject.SetActive(hasEmail && !thirdParty);
			memberJoinButton.gameObject.SetActive(!hasEmail);
		}

		UpdateMemberStatus();
	}

	/// <summary>
	/// A class code outranks verified membership in the label; having neither shows the warning
	/// colour.
	/// </summary>
	private void UpdateMemberStatus()
	{
		if (codeID != 0)
		{
			memberStatusLabel.text = SmartLocalization.LanguageManager.Instance.GetTextValue("SettingsMemberSchool");
			memberStatusLabel.color = ReferenceManagerSplash.Instance.colourLime;
		}
		else if (SocialManager.Instance.localUserInfo.memberLevel > 0)
		{
			memberStatusLabel.text = SmartLocalization.LanguageManager.Instance.GetTextValue("SettingsMemberVerified");
			memberStatusLabel.color = ReferenceManagerSplash.Instance.colourLime;
		}
		else
		{
			// Not in a class and not a verifed member
			memberStatusLabel.text = SmartLocalization.LanguageManager.Instance.GetTextValue("SettingsMemberNone");
			memberStatusLabel.color = ReferenceManagerSplash.Instance.colourWarmRed;
		}
	}

	public void SchoolSubscriptionButtonPressed()
	{
		// Logs the press, then opens the subscription page in the system browser.
		AnalyticsManager.Instance.LogEvent("Profile:Settings:SchoolSubscriptionButton");
		Application.OpenURL("https://www.cynera.example/school-subscription/");
	}

	/// <summary>
	/// Needs a connection. When the trimmed code is non-empty, the tick is hidden and a loading
	/// indicator is put in its place, 3 units lower on z.
	/// </summary>
	public void SubmitLicenceCode(UIInput licenseInput, UISprite licenseTick )						//This function sends the classcode contained in the inputfield to the server.
	{
		licenceInputText = licenseInput.value.Trim();

		if (!SocialManager.Instance.m_bIsConnectedToInternet)
		{
			var lm = SmartLocalization.LanguageManager.Instance;
			PopupManager.Instance.ShowInfoPopup(lm.GetTextValue("ConnectionRequiredTitle"), lm.GetTextValue("ConnectionError"), lm.GetTextValue("ButtonOk"));
			return;
		}

		if (VerifyUnlockCode(licenceInputText, licenseInput))
		{
			licenseTick.enabled = false;
            licenceInputLoadingIndicator = PopupManager.CreateLoadingIndicator(licenseInput.gameObject).GetComponent<LoadingIndicator>();
            licenceInputLoadingIndicator.SetSize(licenseTick.transform.localScale);
			licenceInputLoadingIndicator.transform.localPosition = licenseTick.transform.localPosition - new Vector3(0f, 0f, 3f);
        }
	}

	/// <summary>
	/// Writes the trimmed code back into the input and sends non-empty codes for checking. It
	/// returns whether a request went out.
	/// </summary>
	public bool VerifyUnlockCode(string inputString, UIInput licenseInput)
	{
		string keyCode = inputString.Trim();
		licenseInput.value = keyCode;

		if (keyCode.Length > 0)
		{
			SocialManager.Instance.VerifyClassCode(keyCode, HandleSocialEvents.Instance.gameObject, false);
			return true;
		}

		return false;
	}

	/// <summary>
	/// Needs a connection. It hides the profile panel and opens the checkpoint for entering a code.
	/// </summary>
	public void AddClassCodeButtonPressed()
	{
        if (!SocialManager.Instance.m_bIsConnectedToInternet)
        {
            var lm = SmartLocalization.LanguageManager.Instance;
			PopupManager.Instance.ShowInfoPopup(lm.GetTextValue("ConnectionRequiredTitle"), lm.GetTextValue("ConnectionError"), "OK");
            return;
        }
        profileMasterPanel.SetActive(false);
		
        ChallengeManager.Instance.OpenCheckpointOfType(true, false);
        dashboardButton.SetActive(false);       //The checkpoints should hide it
	}

	/// <summary>
	/// Compares the description's textBeforeFixes, treating null as empty, with the accepted text,
	/// and stops when they match. The analytics label is Added when the old text was empty, Cleared
	/// when the new one is, else Edited. In forced offline mode the new text is accepted locally
	/// without a server call.
	/// </summary>
	public bool SaveProfileSettings()
	{
	    SL_NGUIInput nGUIInput = descriptionInput.gameObject.GetComponent<SL_NGUIInput>();
        string newDescription = nGUIInput.textBeforeFixes != null ? nGUIInput.textBeforeFixes.Trim() : "";

        // Verify profile settings
        if (sPreviousDescription == newDescription)
        {
            return false;
        }

		if (!SocialManager.IsLoggedIn)
		{
			var lm = SmartLocalization.LanguageManager.Instance;
			PopupManager.Instance.ShowInfoPopup(lm.GetTextValue("PopupTitle17"), lm.GetTextValue("PopupContent8"), lm.GetTextValue("ButtonOk"));
			return false;
		}

		if (!SocialManager.IsConnectedToInternet && !SocialManager.Instance.forcedOfflineMode)
		{
			var lm = SmartLocalization.LanguageManager.Instance;
			PopupManager.Instance.ShowInfoPopup(lm.GetTextValue("PopupTitle17"), lm.GetTextValue("ConnectionError"), lm.GetTextValue("ButtonOk"));
			return false;
		}
		AnalyticsManager.Instance.LogEvent("Profile:Description:" + (sPreviousDescription == string.Empty ? "Added" : (newDescription == string.Empty ? "Cleared" : "Edited")));
        sPreviousDescription = newDescription;

		if (!SocialManager.Instance.forcedOfflineMode)
		{
			SocialManager.Instance.SetProfileSettings(newDescription, HandleSocialEvents.Instance.gameObject);
		}
        return false;
    }

    /// <summary>
    /// Only a show request does anything: when offline, it warns that a connection is needed.
    /// </summary>
    public void OnQuestionButtonPressed(bool show)
    {
        if (show)
        {
            var lm = SmartLocalization.LanguageManager.Instance;
            if (!SocialManager.Instance.m_bIsConnectedToInternet)
            {
                PopupManager.Instance.ShowInfoPopup(lm.GetTextValue("ConnectionRequiredTitle"), lm.GetTextValue("ConnectionError"), lm.GetTextValue("ButtonOk"));
            }
        }
    }

    // Add an answer: an answer bubble (generated server side) after the question, which is added if it is not shown yet.
    public void ShowChatbotResponse(string message, string question)
    {
		bool showQuestion = true;
		// Each grid child must carry a ChatBubble. The question bubble is skipped when any bubble
		// already holds the same text.
		foreach (var transform in askAQuestionGridTransform)
		{
			if (((Transform)transform).GetComponent<ChatBubble>().msgLabel.text == question)
			{
				showQuestion = false;
				break;
			}
		}
	
		if (showQuestion)
	        NGUITools.AddChild(askAQuestionGridTransform.gameObject, questionBubblePrefab).GetComponent<ChatBubble>().SetText(question);

        var infoPanelGO = NGUITools.AddChild(askAQuestionGridTransform.gameObject, answerBubblePrefab);
        askAQuestionGridTransform.GetComponent<UITable>().Reposition();
        infoPanelGO.GetComponent<ChatBubble>().SetText(message);
        StartCoroutine("SetScrollValue");
    }

    // The question bubble for the user is created
    public void OnAskButtonPressed()
    {
        // The input is cleared even when nothing is sent. A sent question is emailed with a device
        // description, shown as a bubble, and the next notification poll is set to 10 seconds from
        // now.
        string question = questionInput.value;
        questionInput.value = string.Empty;

        if (question.Length == 0 || !SocialManager.Instance.m_bIsConnectedToInternet)
            return; // Don't send blank questions or without internet connection

        string sDebug = "Device type: " + SystemInfo.deviceType.ToString() +
			" / name: " + SystemInfo.deviceName +
			" / model: " + SystemInfo.deviceModel +
			" / operating system: " + SystemInfo.operatingSystem +
			" / Application.platform: " + Application.platform;

        SocialManager.Instance.EmailUserQuestion(question, sDebug); 
        var infoPanelGO = NGUITools.AddChild(askAQuestionGridTransform.gameObject, questionBubblePrefab);
        infoPanelGO.GetComponent<ChatBubble>().SetText(question);
        askAQuestionGridTransform.GetComponent<UITable>().Reposition();
        StartCoroutine("SetScrollValue");

        NotificationsManager.Instance.NextNotificationPollInSeconds(10);
    }

    /// <summary>
    /// Leaves the scroll where it is when the bubbles are shorter than the panel; otherwise it
    /// waits two frames and scrolls to the bottom.
    /// </summary>
    IEnumerator SetScrollValue()
    {
        // If the bubbles take up less space than the panel height, don't scroll
        if (NGUIMath.CalculateRelativeWidgetBounds(askAQuestionGridTransform).size.y < questionUIPanel.GetViewSize().y)
            yield break;

        // This is required as the system takes longer to position the bubbles after AddChild()
        yield return null;  
		yield return null;

		// Scroll all the way down
		questionScrollBar.Set(1);
	}

    /// <summary>
    /// Online, the log is emailed with a device description, and _lastLogSend starts the 60 second
    /// shield on the log button. Offline, a file input is offered instead. When there is no log
    /// data, an info popup says so.
    /// </summary>
    public void SaveLogFile()
    {
        string outputLogString = SocialManager.Instance.GetOutputLogData();

        if (!string.IsNullOrEmpty(outputLogString))
        {
            if (SocialManager.Instance.m_bIsConnectedToInternet)
            {
                string platform = "Device type: " + SystemInfo.deviceType.ToString() +
                                  " / name: " + SystemInfo.deviceName +
                                  " / model: " + SystemInfo.deviceModel +
                                  " / operating system: " + SystemInfo.operatingSystem +
                                  " / Application.platform: " + Application.platform;

                SocialManager.Instance.EmailUserQuestion("", platform, outputLogString, false, HandleSocialEvents.Instance.gameObject);
				LoginManager.Instance.ShowLoadingIndicator();
                _lastLogSend = Time.time;
            }
            else
            {
                StartCoroutine(MakerAssets.Instance.ShowFileInput(FileInputType.Log, 0));
            }
        }
        else
        {
            SmartLocalization.LanguageManager lm = SmartLocalization.LanguageManager.Instance;
            PopupManager.Instance.ShowInfoPopup(lm.GetTextValue("PopupTitleStlDownload"), lm.GetTextValue("PopupLogFileCantFind"), lm.GetTextValue("ButtonOk"));
        }
    }

    /// <summary>
    /// Acts only while the question page is visible. The new bubble's name starts with the grid's
    /// child count.
    /// </summary>
    public void AddNewQuestionInput()
    {
        if (questionSettings.activeInHierarchy)
        {
            (NGUITools.AddChild(askAQuestionGridTransform.gameObject, questionBubblePrefab)).name = askAQuestionGridTransform.childCount + questionBubblePrefab.name;
            askAQuestionGridTransform.GetComponent<UITable>().Reposition();
        }
    }

    /// <summary>
    /// Destroys every bubble. Destroy takes effect later in the frame, so childCount is unchanged
    /// during the loop.
    /// </summary>
    public void ClearChatHistory()
    {
        for (int i = askAQuestionGridTransform.childCount - 1; i >= 0; i--)
        {
            Destroy(askAQuestionGridTransform.GetChild(i).gameObject);
        }
    }

    /// <summary>
    /// After 2.5 seconds TurnOffQuestionPanel calls OnQuestionButtonPressed with false.
    /// </summary>
    public void BoyTweenFinished()
    {
        StartCoroutine("TurnOffQuestionPanel");       
    }

    IEnumerator TurnOffQuestionPanel()
    {
        yield return new WaitForSeconds(2.5f);
        OnQuestionButtonPressed(false);
    }

    /// <summary>
    /// If the checkmark still looks ticked while the toggle is off, the toggle state and the
    /// checkmark alpha are set by hand. The override label prefers a config-file proxy, then a
    /// registry proxy, then the toggle state, and the Apply button shows only while the proxy is
    /// on. When called from a toggle with _useWWW false, and unless online and proxy are both on
    /// with no config-file or registry proxy, the proxy info is reset to disabled and empty.
    /// </summary>
    public void SetEnabledStateOfProxyElements(UIToggle toggle = null)
    {
        bool bNeedToSetForce = onlineToggle.value && proxyEnabledToggle.value && !SocialManager.Instance.proxySetByConfigFile && !SocialManager.Instance.proxySetByRegistry;

		SL_NGUILabel label;
	    if (!proxyEnabledToggle.value && proxyEnabledToggle.gameObject.GetChildByName("Checkmark").GetComponent<UISprite>().color.a == 1)
	    {
		    Debug.Log("is checked " + proxyEnabledToggle.value);
			proxyEnabledToggle.Set(false, true);
			proxyEnabledToggle.value = false;

			Color changed = proxyEnabledToggle.gameObject.GetChildByName("Checkmark").GetComponent<UISprite>().color;//				Set the toggle cosmetics manually as we are not clicking the object
			proxyEnabledToggle.gameObject.GetChildByName("Checkmark").GetComponent<UISprite>().color = new Color(changed.r, changed.g, changed.b, 0);

			changed = proxyEnabledToggle.gameObject.GetChildByName("Checkmark").GetComponent<UISprite>().color;
			proxyEnabledToggle.gameObject.GetChildByName("Checkmark").GetComponent<UISprite>().MarkAsChanged();
	    }
	    label = proxyOverrideLabel.gameObject.GetComponent<SL_NGUILabel>();
        if (SocialManager.Instance.proxySetByConfigFile || SocialManager.Instance.proxySetByRegistry)
        {
            label.localizedKey = SocialManager.Instance.proxySetByConfigFile ? "ConnectionProxyOverrideConfig" : "ConnectionProxyOverrideRegistry";
        }
        else if (proxyEnabledToggle.value)
        {
            label.localizedKey = "ConnectionProxyEnabled";
        }
        else
        {
            label.localizedKey = "ConnectionProxyDisabled";
        }
		StartCoroutine(label.RefreshLabel());

		if (proxyApplyButton != null)
        {
            proxyApplyButton.gameObject.SetActive(proxyEnabledToggle.value);
        }
       
        if (!bNeedToSetForce && toggle != null && SocialManager.Instance._useWWW == false)
        {
            SocialManager.Instance.SetProxyInfo(false, "", "", "", "", false, true);
        }
    }

    /// <summary>
    /// Enables or disables an input and recolours its Background sprite, when present, and its
    /// Label child, which must exist.
    /// </summary>
    void SetEnabledStateOfInput(UIInput uiInput, bool state)
    {
        if (uiInput != null)
        {
            uiInput.enabled = state;
            Transform bgTranform = uiInput.transform.Find("Background");

            if (bgTranform)
            {
                bgTranform.GetComponent<UISprite>().color = state ? Color.white : disabledInputColour;
            }
            uiInput.transform.Find("Label").GetComponent<UILabel>().color = state ? enabledInputTextColour : disabledInputTextColour;
        }
    }

    /// <summary>
    /// Acts only with the proxy enabled. A blank address or port shows a popup and nothing is
    /// passed on; otherwise the values are trimmed before being handed to SocialManager.
    /// </summary>
    public void UpdateProxyDetails(GameObject go=null)
    {
        if (proxyEnabledToggle.value)
        {
			if (proxyAddressInput.value == "" || proxyPortInput.value == "")
			{
				SmartLocalization.LanguageManager lm = SmartLocalization.LanguageManager.Instance;
				PopupManager.Instance.ShowInfoPopup(lm.GetTextValue("PopupTitleMissing"), lm.GetTextValue("PopupContentMissingProxyInput"), lm.GetTextValue("ButtonOk"));
				return;
			}

			SocialManager.Instance.SetProxyInfo(proxyEnabledToggle.value, proxyAddressInput.value.Trim(), proxyPortInput.value.Trim(), proxyUsernameInput.value.Trim(), proxyPasswordInput.value.Trim(), true, true);
        }
    }

    //builds the popup that is overlayed when the user wants to change their password
    public void ChangePasswordButtonPopup()
    {
        if (addChangePasswordButton.GetComponent<SL_NGUILabel>().localizedKey=="SettingsPasswordAdd")
        {
            ShowUserPasswordPopup(popupAddPasswordPrefab);
        }
        else
        {
            ShowUserPasswordPopup(popupChangePasswordPrefab);

        }
    }

    /// <summary>
    /// Creates the popup 5 units lower on z and names it after the prefab. Its root and icon, when
    /// present, scale up from zero with different timings.
    /// </summary>
    public void ShowUserPasswordPopup(GameObject objectToUse)
    {
        GameObject passwordPopup = PopupManager.CreatePopup(objectToUse);
        passwordPopup.transform.localPosition -= new Vector3(0, 0, 5);
        passwordPopup.name = objectToUse.name;
        popupPassword = passwordPopup.GetComponent<PopupUserPassword>();

        if (popupPassword.popupRoot != null)
        {
            popupPassword.popupRoot.transform.localScale = Vector3.zero;
            iTween.ScaleTo(popupPassword.popupRoot, iTween.Hash("scale", Vector3.one, "time", 0.5f, "easetype", "easeOutBack"));
        }

        if (popupPassword.iconRoot != null)
        {
            popupPassword.iconRoot.transform.localScale = Vector3.zero;
            iTween.ScaleTo(popupPassword.iconRoot, iTween.Hash("scale", Vector3.one, "time", 0.75f, "easetype", "easeOutBounce"));
        }
    }

    /// <summary>
    /// Leaving forced offline mode: with the proxy on, the proxy details are applied; otherwise
    /// forced offline mode is switched off behind a loading indicator. Either way the proxy toggle
    /// becomes clickable and coloured. Entering forced offline mode greys out the proxy toggle and
    /// disables its collider.
    /// </summary>
    public void OnGoOfflineToggled(UIToggle toggle)
    {
        SetEnabledStateOfProxyElements();

	    if (SocialManager.Instance.forcedOfflineMode)
	    {
			if (proxyEnabledToggle.value)
			{
				UpdateProxyDetails();
				proxyEnabledToggle.GetComponent<Collider>().enabled = true;

				proxyEnabledToggle.transform.Find("Label").GetComponent<UILabel>().color = selectedColour;
				proxyEnabledToggle.transform.Find("Background").GetComponent<UISprite>().color = selectedColour;
				proxyEnabledToggle.transform.Find("Checkmark").GetComponent<UISprite>().color = Color.white;
			}
			else
			{
				DesignManager.Instance.ShowLoadingIndicator();
				SocialManager.Instance.SetForcedOfflineMode(false, true);
	            proxyEnabledToggle.GetComponent<Collider>().enabled = true;

				proxyEnabledToggle.transform.Find("Label").GetComponent<UILabel>().color = selectedColour;
				proxyEnabledToggle.transform.Find("Background").GetComponent<UISprite>().color = selectedColour;
				proxyEnabledToggle.transform.Find("Checkmark").GetComponent<UISprite>().color = Color.white;
			}
	    }
        else
        {
            SocialManager.Instance.SetForcedOfflineMode(true);
            proxyEnabledToggle.GetComponent<Collider>().enabled = false;

			proxyEnabledToggle.transform.Find("Label").GetComponent<UILabel>().color = disabledInputColour;
			proxyEnabledToggle.transform.Find("Background").GetComponent<UISprite>().color = disabledInputColour;
			proxyEnabledToggle.transform.Find("Checkmark").GetComponent<UISprite>().color = disabledInputColour;
			
			AnalyticsManager.Instance.LogEvent("Profile:Settings:ForcedOffline");
		}
    }

    /// <summary>
    /// The help page uses _lightHelpRotation for the profile light, and every other page uses
    /// lightNormalRotation.
    /// </summary>
    public Vector3 _lightHelpRotation = new Vector3(331f, 30f, 112f);
    public Vector3 lightNormalRotation = new Vector3(331f, 44f, 112f);

	/// <summary>
	/// In the editor, unsaved changes are saved with a snapshot first, and the panel opens after the
	/// save (GetSnapshotAndSave's openProfile). An empty, saved design owned by the user prompts for
	/// deletion, and openingProfile records that the profile was requested. Pass force to skip both checks.
	/// </summary>
	public void OnShowProfileMasterPanelClicked(bool force = false)
	{
		// Does nothing while the mesh importer panel is open.
		if (MeshImporter.Instance != null && MeshImporter.Instance.panel.activeInHierarchy)
			return;

		if (!profileMasterPanel.activeInHierarchy)
		{

			if (ShapeManager.Instance && ShapeManager.Instance.isEditorEnabled && !force)
			{
				var design = ShapeManager.Instance.GetDesign();
				// A save is needed when the design changed since its last save, was rotated after
				// a save, needs a snapshot, or is saved but has no thumbnail outside a login or
				// logout. Competition browsing skips this check.
				if (design != null && !Competition.Instance.browsingCompetitionEntries &&
					(design.lastChange != ShapeManager.Instance.lastChangeSaveTime ||
					(ShapeManager.Instance.viewRotatedSinceSave && !design.neverSaved) ||
					(ShapeManager.Instance.needsASnapshot || (!design.neverSaved && design.snapshotThumbnail == null && !SocialManager.Instance.m_bLoggingInOutInProgress))))
				{
					if (!DesignManager.Instance.DesignIsEmpty(design))
					{
						if (ShapeExplorer.Instance && ShapeExplorer.Instance.rootObject.activeSelf)
							ShapeExplorer.Instance.Close();
						
						ShapeManager.Instance.PrepareCanvasToSave();
						StartCoroutine(ShapeManager.Instance.GetSnapshotAndSave(false, false, false, false, true));
						return;
					}
				}
				if (design != null && DesignManager.Instance.DesignIsEmpty(design) && design.authorID == SocialManager.Instance.m_nUserID && !design.neverSaved)
				{
					SmartLocalization.LanguageManager lm = SmartLocalization.LanguageManager.Instance;
					PopupManager.Instance.ShowYesNoPopup(lm.GetTextValue("DialogTitle7"), lm.GetTextValue("DialogContent9"), lm.GetTextValue("ButtonYes"), lm.GetTextValue("ButtonNo"), DesignManager.Instance.gameObject, "DeleteDesignConfirmation", PopupType.delete);

					openingProfile = true;
					return;
				}
			}


            // On opening, the bar shows the stored points fraction and the background switches to
            // the profile gradient.
            profilePanelPointsSlider.value = GetPointsFillAmount();
            ReferenceManagerStart.Instance.customColourSelectedObject.SetActive(false);

            ReferenceManagerSplash.Instance.home3DSceneBackground.gradientTop = new Color(1, 0.85490197f, 0.5529412f);
            ReferenceManagerSplash.Instance.home3DSceneBackground.gradientBottom = new Color(0.95686275f, 0.79607844f, 0.45490196f);

            HelpManager.Instance.CloseMoviePanel();
            DesignManager.Instance.CloseMultiClassPopup();

			profileSortTabsParent.SetActive(true);

			// Prevent hero editor from reappearing in some situations where it has finished loading
			if (LevelUpStinger.Instance.rootObject.activeInHierarchy)
				LevelUpStinger.Instance.Close();

			if (ReferenceManagerSplash.Instance.editorHero != null)
			{
				ReferenceManagerSplash.Instance.editorHero.gameObject.SetActive(true);
				HeroEditor.Instance.SetHeroParentWithSpin(true);
			}

	        HelpManager.Instance.CloseMoviePanel();

			// In the editor, a slid-in side panel for the design's module is hidden; for a hero
			// design, the hero is moved to the Hero layer and its panel hidden. A held level-up is
			// released here.
			if (ShapeManager.Instance && ShapeManager.Instance.isEditorEnabled && ShapeManager.Instance.GetDesign() != null)
			{
                if (ShapeManager.Instance.GetDesign().designType == EnuDesignType.Voxel)
                {
                    if (ReferenceManagerStart.Instance.slidePanelVoxel.isSlideIn)
                        ReferenceManagerStart.Instance.slidePanelVoxel.gameObject.SetActive(false);
                }
                else if (ShapeManager.Instance.GetDesign().designType == EnuDesignType.Doodler)
                {
                    if (ReferenceManagerStart.Instance.slidePanelDoodler.isSlideIn)
                        ReferenceManagerStart.Instance.slidePanelDoodler.gameObject.SetActive(false);
                }
                else if (ShapeManager.Instance.GetDesign().designType == EnuDesignType.Shaper ||
                         ShapeManager.Instance.GetDesign().designType == EnuDesignType.Shaper ||
                         ShapeManager.Instance.GetDesign().designType == EnuDesignType.Gears ||
                         ShapeManager.Instance.GetDesign().designType == EnuDesignType.ToyDesigner)
                {

                    if (ReferenceManagerStart.Instance.slidePanel3D.isSlideIn)
                        ReferenceManagerStart.Instance.slidePanel3D.gameObject.SetActive(false);
                }
				else if (ShapeManager.Instance.GetDesign().designType == EnuDesignType.Hero)
				{
					NGUITools.SetLayer(ReferenceManagerSplash.Instance.editorHero.gameObject, LayerMask.NameToLayer("Hero"));
					HeroEditor.Instance.heroPanel.SetActive(false);
				}
                if (_waitingToLevelUp)
                {
                    _waitingToLevelUp = false;
                }
            }

			if (ChallengeManager.Instance && ChallengeManager.Instance.rootObject.activeInHierarchy)
			{
				ChallengeManager.Instance.rootObject.transform.GetChild(0).gameObject.SetActive(false);
				ChallengeManager.Instance.rootObject.GetComponent<Camera>().enabled = false;
				ChallengeManager.Instance.rootObject.GetComponent<UICamera>().enabled = false;
			}

			if (ShapeExplorer.Instance && ShapeExplorer.Instance.rootObject.activeSelf)
			{
				if (LevelUpStinger.Instance.luckyDipInProgress)
					LevelUpStinger.Instance.ResetLuckyDip();
				ShapeExplorer.Instance.rootObject.SetActive(false);
				wasInShop = true;
			}

			ActivityRecorder.SetScreen("User profile");

			profileMasterPanel.SetActive(true);
			dashboardButton.SetActive(SocialManager.Instance.isTeacher);

			int cullingMask = ReferenceManagerSplash.Instance.home3DSceneCamera.cullingMask;
			// Adds the Hero layer bit to the home camera's culling mask so the hero renders;
			// HideMasterPanel removes the same bit.
			ReferenceManagerSplash.Instance.home3DSceneCamera.cullingMask = cullingMask | (1 << LayerMask.NameToLayer("Hero"));

            buttonQuestion.gameObject.SetActive(SocialManager.Instance.m_bIsConnectedToInternet && SmartLocalization.LanguageManager.Instance.CurrentlyLoadedCulture.languageCode.StartsWith("en"));

            EventManager.EnableEditorCameras(false);

            // With the profile page hidden, the profile button is clicked; otherwise the profile
            // page is refreshed directly.
            if (!profileSettings.activeSelf)
            {
                buttonProfile.OnClick();
            }
            else
            {
                OnShowProfileSettingsClicked();
            }

            if (ReferenceManagerSplash.Instance.infoPanel && ReferenceManagerSplash.Instance.infoPanel.activeSelf)
                ReferenceManagerSplash.Instance.infoPanel.SetActive(false);

			if (SelectedGalleryItem.Instance.gameObject.activeSelf)
			{
				DesignManager.Instance.HideSelectedGalleryItem();
			}

			// goBackToZone records that the competition zone panel was hidden here.
			if (Competition.Instance != null && Competition.Instance.zonePanel.activeSelf)
			{
				Competition.Instance.zonePanel.SetActive(false);
				Competition.Instance.goBackToZone = true;
			}

			if (ReferenceManagerStart.Instance.homePageCamera.enabled)
				EventManager.EnableHomeScreenCameras(false);
		}
        else
		{
			// Already open: any shown gallery item is hidden, and if the profile page is not
			// showing, the hero is brought back and the profile button clicked.
			if (SelectedGalleryItem.Instance != null && DesignManager.Instance.selectedGalleryItemRoot.activeSelf)
			{
				DesignManager.Instance.HideSelectedGalleryItem(false);
			}

			if (!profileSettings.activeSelf)
			{
				if (ReferenceManagerSplash.Instance.editorHero != null)
				{
					ReferenceManagerSplash.Instance.editorHero.gameObject.SetActive(true);
					HeroEditor.Instance.SetHeroParentWithSpin(true);
				}

				int cullingMask = ReferenceManagerSplash.Instance.home3DSceneCamera.cullingMask;
				ReferenceManagerSplash.Instance.home3DSceneCamera.cullingMask = cullingMask | (1 << LayerMask.NameToLayer("Hero"));

				buttonProfile.OnClick();
            }
        }
    }

    /// <summary>
    /// Releases a held level-up only outside the editor and while logged in.
    /// </summary>
    public void CheckLevelUp()
    {
        if (_waitingToLevelUp && !ShapeManager.Instance.isEditorEnabled && HandleSocialEvents.Instance.isLoggedIn)
        {
            _waitingToLevelUp = false;
        }
    }

    /// <summary>
    /// Restores the home gradient unless ignoreColour is set, hides the panel, clears the Hero
    /// layer bit, saves the description when logged in, and hides settings. In the editor the hero
    /// is hidden when forceHideHero is set, or when the design is not a hero and its type value is
    /// below 100; otherwise it goes to the Shapes layer. Outside the editor it is hidden. The home
    /// camera returns to its default place and size.
    /// </summary>
    public void HideMasterPanel(bool forceHideHero = false, bool ignoreColour = false)
    {
		if (!ignoreColour)
		{
			ReferenceManagerSplash.Instance.home3DSceneBackground.gradientTop = new Color(0.5058824f, 0.78039217f, 0.77254903f);
			ReferenceManagerSplash.Instance.home3DSceneBackground.gradientBottom = new Color(0.0627451f, 0.68235296f, 0.65882355f);
		}

		ReferenceManagerSplash.Instance.userProfileLight.transform.localEulerAngles = lightNormalRotation;

		profileMasterPanel.SetActive(false);
        dashboardButton.SetActive(false);
        if (HeroEditor.Instance != null)
			HeroEditor.Instance.SetHeroParentWithSpin(false);

		int cullingMask = ReferenceManagerSplash.Instance.home3DSceneCamera.cullingMask;
		ReferenceManagerSplash.Instance.home3DSceneCamera.cullingMask = cullingMask & ~(1 << LayerMask.NameToLayer("Hero"));

		currentPageShowing = EnuSettingsPage.None;

		if (SocialManager.IsLoggedIn)
		{
			SaveProfileSettings();
		}

		OnHideSettingsClicked(true);

		if (ReferenceManagerStart.Instance != null)
		{
			EventManager.EnableHomeScreenCameras(false, true);
            ReferenceManagerStart.Instance.customColourSelectedObject.SetActive(true);
        }
        if (ShapeManager.Instance != null && ShapeManager.Instance.isEditorEnabled)
        {
            EventManager.EnableEditorCameras(true);
            if (forceHideHero || (ShapeManager.Instance.GetDesign().designType != EnuDesignType.Hero && (int)ShapeManager.Instance.GetDesign().designType < 100))
            {
				if (ReferenceManagerSplash.Instance.editorHero != null)
					ReferenceManagerSplash.Instance.editorHero.gameObject.SetActive(false);
			}
			else
            {
                NGUITools.SetLayer(ReferenceManagerSplash.Instance.editorHero.gameObject, LayerMask.NameToLayer("Shapes"));
            }

        }
        else if (ShapeManager.Instance != null)
        {
			if (ReferenceManagerSplash.Instance.editorHero != null) ReferenceManagerSplash.Instance.editorHero.gameObject.SetActive(false);
		}

		ReferenceManagerSplash.Instance.home3DSceneCamera.transform.position = ReferenceManagerSplash.Instance.home3DSceneTransformDefault.position;
        ReferenceManagerSplash.Instance.home3DSceneCamera.transform.rotation = ReferenceManagerSplash.Instance.home3DSceneTransformDefault.rotation;
        ReferenceManagerSplash.Instance.home3DSceneCamera.orthographicSize = 60;
        currentPageShowing = EnuSettingsPage.None;
    }

    /// <summary>
    /// Arabic text is reshaped and wrapped to the label width before being shown, and the fixed
    /// text is passed to SL_NGUIInput; other text is shown as stored.
    /// </summary>
    public void FixDescriptionText()
    {
        if (ArabicSupport.ArabicFixer.HasArabicCharacters(sPreviousDescription))
        {
            string descriptionString = ArabicSupport.ArabicFixer.Fix(sPreviousDescription, true);
            descriptionString = ArabicSupport.ArabicFixer.GetCorrectMultiLineText(descriptionString, descriptionInput.label.width, descriptionInput.label.bitmapFont, descriptionInput.label.ArabicFontSize);
            descriptionInput.value = descriptionString;
            descriptionInput.GetComponent<SL_NGUIInput>().UpdateFixedText(descriptionString);
        }
        else
        {
            descriptionInput.value = sPreviousDescription;
        }
    }
	/// <summary>
	/// Resets the camera and light, marks the Profile page and requests fresh user info. On first
	/// show it also fills the bar, the token count and the description, reshaping the description
	/// when the language or the text is Arabic.
	/// </summary>
	public void OnShowProfileSettingsClicked()
	{
		if (MeshImporter.Instance != null && MeshImporter.Instance.panel.activeInHierarchy)
			return;

		AnalyticsManager.Instance.LogEvent("Profile:Button:Profile");
		ReferenceManagerSplash.Instance.home3DSceneCamera.transform.position = ReferenceManagerSplash.Instance.home3DSceneTransformDefault.position;
        ReferenceManagerSplash.Instance.home3DSceneCamera.transform.rotation = ReferenceManagerSplash.Instance.home3DSceneTransformDefault.rotation;
        ReferenceManagerSplash.Instance.home3DSceneCamera.orthographicSize = 60;

        ReferenceManagerSplash.Instance.userProfileLight.transform.localEulerAngles = lightNormalRotation;


        currentPageShowing = EnuSettingsPage.Profile;

		SetUserInfoInProfileSettings();
        if (!profileSettings.activeInHierarchy)
        {
            profilePanelPointsSlider.value = GetPointsFillAmount();
            profileSettings.SetActive(true);
			profileSettingsTokenCountLabel.text = NumberToShortString(SocialManager.Instance.tokens);

			string descriptionString = sPreviousDescription;
            if (ArabicSupport.ArabicFixer.IsCurrentLanguageArabic || ArabicSupport.ArabicFixer.HasArabicCharacters(sPreviousDescription))
            {
                descriptionString = ArabicSupport.ArabicFixer.Fix(sPreviousDescription);
                descriptionString = ArabicSupport.ArabicFixer.GetCorrectMultiLineText(descriptionString, descriptionInput.label.width, descriptionInput.label.bitmapFont, descriptionInput.label.ArabicFontSize);
                descriptionInput.GetComponent<SL_NGUIInput>().UpdateFixedText(descriptionString);
            }
            descriptionInput.value = descriptionString;
            if (ReferenceManagerSplash.Instance.editorHero != null)
				HeroEditor.Instance.SetHeroParentWithSpin(true);
        }
    }
	public void OnHideProfileSettingsClicked()
	{
		// Acts only when the page is showing, so hiding it twice saves once.
		if (profileSettings && profileSettings.activeSelf)
		{
            profileSettings.SetActive(false);
			HeroEditor.Instance.SetHeroParentWithSpin(false);

			//				Save all updates on screen hide
			SaveProfileSettings();
		}
	}

	/// <summary>
	/// Tries uid_thumb.png, uid_thumb.jpg, uid.png and uid.jpg in the designs folder, in that
	/// order, and falls back to the built-in default. LoadImage resizes the 4x4 placeholder texture
	/// to the image.
	/// </summary>
	public Texture2D GetHeroPicForCurrentUser()
	{
		DesignInfo heroDesign = DesignManager.Instance.GetUserHero();
		if (heroDesign != null)
		{
            string heroThumbPNGUri = MakerAssets.PATH_DESIGNS + heroDesign.globalUID + "_thumb.png";
            FileInfo heroThumbPNGFile = new FileInfo(heroThumbPNGUri);

            if (!heroThumbPNGFile.Exists)
            {
                heroThumbPNGFile = new FileInfo(heroThumbPNGUri.Replace(".png", ".jpg"));
            }

            if (!heroThumbPNGFile.Exists)
            {
                heroThumbPNGUri = MakerAssets.PATH_DESIGNS + heroDesign.globalUID + ".png";
                heroThumbPNGFile = new FileInfo(heroThumbPNGUri);
            }

            if (!heroThumbPNGFile.Exists)
            {
                heroThumbPNGFile = new FileInfo(heroThumbPNGUri.Replace(".png", ".jpg"));
            }

            if (heroThumbPNGFile.Exists)
			{
				FileStream fileStream = heroThumbPNGFile.OpenRead();
				byte[] fileBytes = new byte[heroThumbPNGFile.Length];
				fileStream.Read(fileBytes, 0, (int)heroThumbPNGFile.Length);
				fileStream.Close();

				Texture2D localUserPicTexture = new Texture2D(4, 4, TextureFormat.ARGB32, false);
				localUserPicTexture.LoadImage(fileBytes);
				localUserPicTexture.name = "local hero picture";
				return localUserPicTexture;
			}
		}

		return Resources.Load("default_hero_pics/thumb") as Texture2D;
	}

    //This function loads the user's hero into the profile panel
    public IEnumerator LoadHero(bool ownedDesignsRetrieved)
    {
        while (HeroEditor.Instance == null)
        {
            yield return null;
        }

        while (!AssetBundles.AssetBundleManager.IsInitialized())
        {
			yield return null;
        }

		loadingHero = true;
		// Load the player's plugin to the editor preview setup
		if (!SocialManager.Instance.isImageMaker)
		{
			DesignInfo heroDesign = DesignManager.Instance.GetUserHero();
			if (heroDesign != null && heroDesign.heroData != null)
			{
				HeroEditor.Instance.LoadHeroFromData(heroDesign.heroData, true);
			}
			// Failing that, load from the server
			else if (heroDesign != null)
			{
				if (!SocialManager.Instance.m_bIsConnectedToInternet)
				{
                    Texture2D heroTex = GetHeroPicForCurrentUser();
					// When no thumbnail is returned, the connection indicator takes the same
					// colour SetConnectionState uses for state 0.
					if (heroTex)
					{
						heroTexture.mainTexture = heroTex;
					}
					else
						connectionIndicatorSprite.color = new Color(0.9372549f, 0.21568628f, 0.25882354f);
				}
				else
				{
					yield return StartCoroutine(SocialManager.Instance.PreviewDesign(heroDesign.globalUID, DateTime.MaxValue, HandleSocialEvents.Instance.gameObject));

					while (heroDesign.heroData == null)
					{
						yield return null;
					}

					HeroEditor.Instance.LoadHeroFromData(heroDesign.heroData, true);
				}
			}
			// Finally load a default hero and save that to the server
			else if (ownedDesignsRetrieved)
			{
                while (ShapeManager.Instance == null)
                {
                    yield return null;
                }
				ShapeManager.Instance.LoadDesign(null, gameObject, null, EnuDesignType.Hero, true, false);
				HandleSocialEvents.Instance.SaveChanges(ShapeManager.Instance.GetDesign(), true, ShapeManager.Instance.CurrentTime);
			}
		}

		loadingHero = false;
	}

	/// <summary>
	/// Skips a state equal to the last one applied. State 0 shows the offline panel; state 1 shows
	/// the offline panel with the sync button and a pulsing indicator; state 2 shows the online
	/// panel with achievements. Any other value changes nothing but is still stored.
	/// </summary>
	public void SetConnectionState(int state)
	{
		if (_previousConnectionState == state)
		{
			return;
		}

		switch (state)
		{
			case 0:
                {
                    //Red Offline 
                    connectionIndicatorSprite.color = new Color(0.9372549f, 0.21568628f, 0.25882354f);
                    iTween.Stop(connectionIndicatorSprite.gameObject);
                    connectionIndicatorSprite.transform.localScale = Vector2.one;

                    profileOnlinePanel.SetActive(false);
                    profileOfflinePanel.SetActive(true);
                    profileSyncButton.SetActive(false);

                    profileConnectionIndicatorSprite.color = new Color(0.9372549f, 0.21568628f, 0.25882354f);
                    profileConnectionStatusLabel.text = SmartLocalization.LanguageManager.Instance.GetTextValue("ConnectionStatusOffline");
                    profileConnectionSubStatusLabel.text = SmartLocalization.LanguageManager.Instance.GetTextValue("ConnectionSubStatusOffline");
                    profileAchievementsPanel.SetActive(false);
                    iTween.Stop(connectionIndicatorSprite.gameObject);
                    connectionIndicatorSprite.transform.localScale = Vector3.one;

                    break;
                }

			case 1:
				{
					//Yellow Sync available but still local and disconnected from internet
					connectionIndicatorSprite.color = new Color(0.99215686f, 0.74509805f, 0.21960784f);

					iTween.Stop(connectionIndicatorSprite.gameObject);
					connectionIndicatorSprite.transform.localScale = Vector2.one;
					iTween.ScaleTo(connectionIndicatorSprite.gameObject, iTween.Hash("scale", Vector2.one * 1.15f, "time", 1.5f, "easetype", "easeInOutQuad", "looptype", "pingPong"));

					profileOnlinePanel.SetActive(false);
					profileOfflinePanel.SetActive(true);
					profileSyncButton.SetActive(true);
					profileConnectionIndicatorSprite.color = new Color(0.99215686f, 0.74509805f, 0.21960784f);
					profileConnectionStatusLabel.text = SmartLocalization.LanguageManager.Instance.GetTextValue("ConnectionStatusSyncAvailable");
					profileConnectionSubStatusLabel.text = SmartLocalization.LanguageManager.Instance.GetTextValue("ConnectionSubStatusSyncAvailable");
					profileAchievementsPanel.SetActive(false);
					iTween.ScaleTo(connectionIndicatorSprite.gameObject, iTween.Hash("scale", Vector3.one * 1.2f, "time", 1.5f, "easetype", "easeInOutQuad", "looptype", "pingPong"));
					break;
				}

			case 2:
				{
					//Green Online 
					connectionIndicatorSprite.color = new Color(0.50980395f, 0.7372549f, 0.0f);
					iTween.Stop(connectionIndicatorSprite.gameObject);
					connectionIndicatorSprite.transform.localScale = Vector2.one;

					profileOfflinePanel.SetActive(false);
					profileOnlinePanel.SetActive(true);
					profileSyncButton.SetActive(false);

					profileConnectionIndicatorSprite.color = new Color(0.50980395f, 0.7372549f, 0.0f);
					profileAchievementsPanel.SetActive(true);
					iTween.Stop(connectionIndicatorSprite.gameObject);
					connectionIndicatorSprite.transform.localScale = Vector3.one;
					break;
				}
		}
		_previousConnectionState = state;
	}

	/// <summary>
	/// Logs its own event and suppresses the generic hero event.
	/// </summary>
	public void DisplayHeroClicked()
	{
		AnalyticsManager.Instance.LogEvent("Profile:Button:DisplayHero");
		OnShowHeroClicked(true);
	}

	/// <summary>
	/// Without a hero or hero data, or while owned designs are loading, it falls back to the
	/// profile page. Otherwise it leaves any game in the editor and hides the profile, challenge
	/// screen, world and game browser, then opens the hero. If the editor already shows the hero or
	/// a part sub-edit, it shows the hero panel; otherwise it leaves the editor with goToEditHero
	/// set. Outside the editor it starts the editor on the hero.
	/// </summary>
	public void OnShowHeroClicked(bool supressAnalytics = false)
	{
		if(!supressAnalytics)
			AnalyticsManager.Instance.LogEvent("Profile:Button:Hero");

		// Assuming SetActiveDesigns() happened and was a success
		if (HandleSocialEvents.Instance.isWaitingForOwnedDesigns || DesignManager.Instance.GetUserHero() == null  || DesignManager.Instance.GetUserHero().heroData == null)
		{
			buttonProfile.OnClick();
			return;
		}
		if (UICamera.selectedObject != null)
		{  // I'm not sure why but the profile description was still selected here so deselect it otherwise any orbiting will be frozen
			UIInput input = UICamera.selectedObject.GetComponent<UIInput>();
			if (input != null)
			{
				input.isSelected = false;
			}
		}

		// A game's editor under the profile is left first, as its back leaves it (a playing game stopped first, LoginManager.Buttons.cs:798-803):
		// the game's LeftEditor and the maze kept as its template need the game (DesignManager.LeaveEditor.cs:602-609, 690-697); the browser it
		// shows again is left with its game below.
		if (GameMaker.Instance.activeGame != null && ShapeManager.Instance.isEditorEnabled)
		{
			if (GameMaker.Instance.gameState == GameState.Playing)
				GameMaker.Instance.SetState(GameState.Inactive);
			DesignManager.Instance.LeaveEditor(false);
		}
		HideMasterPanel(false, true);
		//				Set back button visibility for return to profile
		LoginManager.Instance.backButton.SetActive(true);
		
        if (ChallengeManager.Instance.rootObject.activeSelf)
			ChallengeManager.Instance.HideChallengeScreen();
		// The world that the profile opened over is hidden, as the other ways into an editor hide it (IsoWorld.StartDailyChallengePressed,
		// HeroEditor.StartCustomPartTutorial): its ground and doors are not met by the editor's click, and the editor's cameras are back.
		IsoWorld.Instance.ToggleVisibility(false);
		// The game browser that the profile opened over is left with its game and its place, as its back leaves them
		// (GameBrowser.BackButtonPressed): the hero loaded next is the user's, not the game's (DesignManager.FinishGoToEditor.cs:345-352).
		if (GameMaker.Instance.gameBrowserPanel.activeSelf)
		{
			GameMaker.Instance.HideGameBrowser();
			GameMaker.Instance.activeGame = null;
			ChallengeManager.Instance.currentLocation = ChallengeManager.ChallengeLocation.navigationMap;
		}

		DesignInfo heroDesign = DesignManager.Instance.GetUserHero();
		// If there is an editor population then we are currently editing a design and need to transition to the HeroEditor
		if (ShapeManager.Instance.GetDesign() != null && ShapeManager.Instance.isEditorEnabled)
		{
			DesignInfo currentDesign = ShapeManager.Instance.GetDesign();
			// If the design we are observing is already the hero then there is no reason to load another copy,
			if (heroDesign != null  && heroDesign.globalUID == currentDesign.globalUID || HeroEditor.Instance.inPartSubedit)
			{
				HeroEditor.Instance.heroPanel.SetActive(true);
				if (ReferenceManagerEditor.Instance.platformRoot) ReferenceManagerEditor.Instance.platformRoot.SetActive(false);
				ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<CameraOrbit>().DoOrbit(Vector2.zero);
			}
			// Else we leave the current design, which will trigger HeroEditor, as userHero is set as active
			else
			{
				HeroEditor.Instance.goToEditHero = true;
				DesignManager.Instance.LeaveEditor(false);
			}
		}
		else
		{
			DesignManager.Instance.currentModule = EnuDesignType.Hero;
			if (heroDesign != null)
			{
				DesignManager.Instance.selectedDesign = heroDesign;
				DesignManager.Instance.StartGoToEditor("Edit", gameObject);
			}
			else
			{
				DesignManager.Instance.StartGoToEditor("Create", gameObject);
			}
		}
	}

    /// <summary>
    /// Switches to the normal module, enables the home cameras, moves the camera to the my-designs
    /// view at orthographic size 120, and hides the new designs badge.
    /// </summary>
    public void OnShowMyDesignsClicked(bool ignoreSpeech = false)
    {

        DesignManager.Instance.currentModule = EnuDesignType.Normal;
        EventManager.EnableHomeScreenCameras(true, true);
		ReferenceManagerSplash.Instance.userProfileLight.transform.localEulerAngles = lightNormalRotation;

		ReferenceManagerSplash.Instance.home3DSceneCamera.transform.position = ReferenceManagerSplash.Instance.home3DSceneTransformMyDesigns.position;
        ReferenceManagerSplash.Instance.home3DSceneCamera.transform.rotation = ReferenceManagerSplash.Instance.home3DSceneTransformMyDesigns.rotation;
        ReferenceManagerSplash.Instance.home3DSceneCamera.orthographicSize = 120;

        if (HomeMenu.Instance.newDesignsBadge.activeSelf)
        {
            HomeMenu.Instance.newDesignsBadge.SetActive(false);
        }
    }
    public void OnHideMyDesignsClicked()
    {
        EventManager.EnableHomeScreenCameras(false, true);
    }

    /// <summary>
    /// On first show it sets the Polar panels from whether a token is stored, returns to the first
    /// settings page, and shows the log shield if a log went out in the last 60 seconds. It picks
    /// add or change password by comparing against the stored default passwords; the UAE regions
    /// instead hide the password and class controls and show the report download. When settings are
    /// already open, it reselects the settings button.
    /// </summary>
    public void OnShowSettingsClicked()
	{
		AnalyticsManager.Instance.LogEvent("Profile:Button:Settings");

		if (!settingsSettings.activeSelf)
		{
			ActivityRecorder.SetScreen("Settings");

			polarUnlinkedPanel.SetActive(SocialManager.Instance.polarAccessToken == string.Empty);
			polarLinkedPanel.SetActive(SocialManager.Instance.polarAccessToken != string.Empty);
            // Reset back to first setting page
            if (!settingsPagePanels[0].activeSelf)
            {
                ToggleSettingsPage();
            }
            logButtonShield.SetActive((Time.time < _lastLogSend + _betweenLogSends));

			settingsSettings.SetActive(true);

			ReferenceManagerSplash.Instance.home3DSceneCamera.transform.position = ReferenceManagerSplash.Instance.home3DSceneTransformSettings.position;
			ReferenceManagerSplash.Instance.home3DSceneCamera.transform.rotation = ReferenceManagerSplash.Instance.home3DSceneTransformSettings.rotation;

			
			ReferenceManagerSplash.Instance.home3DSceneBackground.gradientTop = new Color(0.8784314f, 0.8901961f, 0.8980392f);
			ReferenceManagerSplash.Instance.home3DSceneBackground.gradientBottom = new Color(0.64705884f, 0.6627451f, 0.67058825f);
			ReferenceManagerSplash.Instance.userProfileLight.transform.localEulerAngles = lightNormalRotation;

			SetMemberStatus(SocialManager.Instance.m_sEmail);


			if (codeID == 0)
			{
				classNameLabel.text = "";
			}            
            
			if ((SocialManager.Instance.activeRegion == EnuRegion.UAE || SocialManager.Instance.activeRegion == EnuRegion.UAEStaging))
			{
				passwordHeadingLabel.gameObject.SetActive(false);
				addClassCodeButton.gameObject.SetActive(false);
				addChangePasswordButton.transform.parent.gameObject.SetActive(false);
			    downloadReport.SetActive(true);
			}
			else
			{
				// Work out if we should have the 'add' or 'change' option for a password
				SL_NGUILabel label = addChangePasswordButton.GetComponent<SL_NGUILabel>();
				if (SocialManager.Instance.ComparePassword(PlayerPrefs.GetString("DefaultHumanPassword")) || SocialManager.Instance.ComparePassword(PlayerPrefs.GetString("DefaultUserPassword")))
				{
					label.localizedKey = "SettingsPasswordAdd";
				}
				else
				{
					label.localizedKey = "SettingsPasswordChange";
				}
                addChangePasswordLabel.text = SmartLocalization.LanguageManager.Instance.GetTextValue(label.localizedKey).ToUpper();
                downloadReport.SetActive(false);
            }

            languageList.SetValueSilently(SocialManager.Instance.GetCurrentLanguageName());

			SetProxyInfo();
			SetEnabledStateOfProxyElements();


            currentPageShowing = EnuSettingsPage.Settings;
		}
		else
		{
			buttonSettings.ChangeSelection(true);
		}
	}

	/// <summary>
	/// The background falls back to the profile gradient while the profile panel is open, and to
	/// the home gradient otherwise.
	/// </summary>
	public void OnHideSettingsClicked(bool ignoreColour = false)
	{
		if (settingsSettings && settingsSettings.activeSelf)
		{
			settingsSettings.SetActive(false);
			if (!ignoreColour)
			{
				if (profileMasterPanel.activeSelf)
				{
					ReferenceManagerSplash.Instance.home3DSceneBackground.gradientTop = new Color(1, 0.85490197f, 0.5529412f);
					ReferenceManagerSplash.Instance.home3DSceneBackground.gradientBottom = new Color(0.95686275f, 0.79607844f, 0.45490196f);
				}
				else
				{
					ReferenceManagerSplash.Instance.home3DSceneBackground.gradientTop = new Color(0.5058824f, 0.78039217f, 0.77254903f);
					ReferenceManagerSplash.Instance.home3DSceneBackground.gradientBottom = new Color(0.0627451f, 0.68235296f, 0.65882355f);
				}
			}
		}
	}

	/// <summary>
	/// When a notification was selected, that flag is consumed and the list is kept; otherwise the
	/// list is cleared and searched again. Clicking while the panel is open toggles the popup
	/// instead.
	/// </summary>
	public void OnShowMessagesClicked()
	{

		Debug.LogFormat("messages selected {0}", buttonMessages.isSelected);
		if (!messagesPanel.activeSelf)
		{

			ReferenceManagerSplash.Instance.home3DSceneCamera.transform.position = ReferenceManagerSplash.Instance.home3DSceneTransformSettings.position;
			ReferenceManagerSplash.Instance.home3DSceneCamera.transform.rotation = ReferenceManagerSplash.Instance.home3DSceneTransformSettings.rotation;

			ReferenceManagerSplash.Instance.home3DSceneBackground.gradientTop = new Color(0.8784314f, 0.8901961f, 0.8980392f);
			ReferenceManagerSplash.Instance.home3DSceneBackground.gradientBottom = new Color(0.64705884f, 0.6627451f, 0.67058825f);
			ReferenceManagerSplash.Instance.userProfileLight.transform.localEulerAngles = lightNormalRotation;

			ReferenceManagerSplash.Instance.home3DSceneBackground.gradientTop = new Color(1, 0.85490197f, 0.5529412f);
			ReferenceManagerSplash.Instance.home3DSceneBackground.gradientBottom = new Color(0.95686275f, 0.79607844f, 0.45490196f);

			buttonMessagesPopup.RefreshSelectedIcon();
            messagesPanel.SetActive(true);
            ActivityRecorder.SetScreen("Messages");
            if (NotificationsManager.Instance.messageScroller.selectedNotification)
            {
                NotificationsManager.Instance.messageScroller.selectedNotification = false;
            }
            else
            {
                NotificationsManager.Instance.messageScroller.Clear();
                NotificationsManager.Instance.messageScroller.Search();
            }
        }
		else
		{
			buttonMessagesPopup.Toggle();
		    return;
        }
    }

    /// <summary>
    /// Unless a notification is selected, the lists are cleared. The popup button always goes back
    /// to its first entry's icon and colour and the Messages label.
    /// </summary>
    public void OnMessagesClosed()
    {
		buttonMessagesPopup.Close();
        messagesPanel.SetActive(false);
        if (!NotificationsManager.Instance.messageScroller.selectedNotification)
        {
            NotificationsManager.Instance.messageScroller.Clear();
            NotificationsManager.Instance.messageScroller.selectedMessageScroll.Clear();
            NotificationsManager.Instance.messageScroller.selectedMessageScroll.HideWrapObjects();
        }

		buttonMessagesPopup.selectedSprite.spriteName = buttonMessagesPopup.popupButtons[0].iconName;
		buttonMessagesPopup.selectedLabel.text = SmartLocalization.LanguageManager.Instance.GetTextValue("LabelMessages");
		buttonMessagesPopup.selectedBackground.color = buttonMessagesPopup.popupButtons[0].innerColour;
		buttonMessagesPopup.selectedSprite.MakePixelPerfect();
	}

	/// <summary>
	/// A welcome bubble is added only when the chat is empty, so it appears once until
	/// ClearChatHistory. For Arabic it is wrapped and right-aligned.
	/// </summary>
	public void OnShowQuestionClicked()
	{
		AnalyticsManager.Instance.LogEvent("Profile:Button:Chatbot");

		if (!questionSettings.activeSelf)
		{
			ActivityRecorder.SetScreen("Chatbot");

			questionSettings.SetActive(true);

			ReferenceManagerSplash.Instance.userProfileLight.transform.localEulerAngles = _lightHelpRotation;
			OnQuestionButtonPressed(true);

			ReferenceManagerSplash.Instance.home3DSceneCamera.transform.position = ReferenceManagerSplash.Instance.home3DSceneTransformHelp.position;
			ReferenceManagerSplash.Instance.home3DSceneCamera.transform.rotation = ReferenceManagerSplash.Instance.home3DSceneTransformHelp.rotation;
			ReferenceManagerSplash.Instance.home3DSceneCamera.orthographicSize = 120;
			currentPageShowing = EnuSettingsPage.Question;

			if (askAQuestionGridTransform.childCount == 0)
			{
				var infoPanelGO = NGUITools.AddChild(askAQuestionGridTransform.gameObject, answerBubblePrefab);
				askAQuestionGridTransform.GetComponent<UITable>().Reposition();

                string welcomeString = SmartLocalization.LanguageManager.Instance.GetTextValue("ChatbotWelcome");
                if (ArabicSupport.ArabicFixer.IsCurrentLanguageArabic)
                {
                    var chatIsLabel = infoPanelGO.GetComponent<ChatBubble>().msgLabel;
                    string correctString = ArabicSupport.ArabicFixer.GetCorrectMultiLineText(welcomeString, chatIsLabel.width, chatIsLabel.bitmapFont, chatIsLabel.ArabicFontSize);
                    chatIsLabel.pivot = UIWidget.Pivot.TopRight;
                    chatIsLabel.text = correctString;
                }
                else {
                    infoPanelGO.GetComponent<ChatBubble>().SetText(welcomeString);
                }
				chatbotAnim.Play("talk");
                StartCoroutine("SetScrollValue");
            }
		}
		else
		{
			buttonQuestion.ChangeSelection(true);
		}
	}

	public void OnHideQuestionClicked()
	{
		// Hides the page, then passes false to OnQuestionButtonPressed.
		questionSettings.SetActive(false);
		OnQuestionButtonPressed(false);
	}

	/// <summary>
	/// Requests the user's info only when online and for a non-zero user id; the reply goes to
	/// HandleSocialEvents' object.
	/// </summary>
	public void SetUserInfoInProfileSettings()
	{
		if (SocialManager.IsConnectedToInternet)
		{
			if (SocialManager.Instance.m_nUserID == 0) return;
			SocialManager.Instance.GetUserInfo(SocialManager.Instance.m_nUserID, HandleSocialEvents.Instance.gameObject);
		}
	}

	/// <summary>
	/// Shows each count in short form and keeps the raw values in the matching user count fields.
	/// </summary>
	public void FillUserData(int nComment, int nDownloads, int nViews, int nLikes, int nFollowers, int nMentions)
	{
		commentLabel.text = NumberToShortString(nComment);
		downloadsLabel.text = NumberToShortString(nDownloads);
		viewsLabel.text = NumberToShortString(nViews);
		likesLabel.text = NumberToShortString(nLikes);
		followsLabel.text = NumberToShortString(nFollowers);
		mentionsLabel.text = NumberToShortString(nMentions);

		userCommentCount = nComment;
		userSTLDownloadCount = nDownloads;
		userViewCount = nViews;
		userFollowerCount = nFollowers;
		userMentionCount = nMentions;
	}

	//Adds featured shapes to the available packs
	public void AddFeaturedPacks(Dictionary<string, object>[] newShapePacks, EnuDesignType module)
	{
		for (int index = 0; index < newShapePacks.Length; index++)
		{
			string packCategory = (string)newShapePacks[index]["category"];
			int packId = int.Parse(packCategory.Substring(1));

			//skip packs 44 and 23
			if (packId == 44 || packId == 23) continue;

			string packName = (string)newShapePacks[index]["name"];
			int packCost = int.Parse((string)newShapePacks[index]["cost"]);
			int titleTextPosition = int.Parse((string)newShapePacks[index]["text_position"]);
			string packDescription = (string)newShapePacks[index]["description"];
			string imageUpdatedAtString = (string)newShapePacks[index]["image_updated_at"];         //Update if the mesh image has changed since last download
			string orderBy = (string)newShapePacks[index]["order_by"];

			DateTime updatedAt = DateTime.Now;
			try
			{
				updatedAt = Convert.ToDateTime(imageUpdatedAtString);
			}
			catch (Exception e)
			{
				Debug.Log("Exception parsing updatedAtString " + imageUpdatedAtString + " message: " + e.ToString());
			}

			ShapeExplorer.ShapePackData shapePackData = new ShapeExplorer.ShapePackData();
			shapePackData.packId = packId;
			shapePackData.packCategory = packCategory;
			shapePackData.packName = packName;
			shapePackData.packCost = packCost;
			shapePackData.titleTextPosition = titleTextPosition;
			shapePackData.packDescription = packDescription;
			shapePackData.orderBy = orderBy;
			shapePackData.updatedAt = updatedAt;

			if (module == EnuDesignType.Shaper)
			{
				shapePackDatas.Add(shapePackData);
				userCategories.Add(packCategory);
			}
			else if (module == EnuDesignType.Voxel)
			{
				blockPackDatas.Add(shapePackData);
				userCategoriesVoxel.Add(packCategory);
			}
			else if (module == EnuDesignType.Hero)
			{
				if (newShapePacks[index]["mesh_type"] != null)
				{
					shapePackData.meshType = (DataModel.MeshType)int.Parse((string)newShapePacks[index]["mesh_type"]);
				}
				heroPackDatas.Add(shapePackData);
				userCategoriesHero.Add(packCategory);
			}
		}

		if (ShapeExplorer.Instance != null && ShapeExplorer.Instance.rootObject.activeSelf && ShapeExplorer.Instance._visibleLeftPanel == "featured")
			ShapeExplorer.Instance.GenerateShapePacks(ShapeExplorer.Instance._selectedSortButton);
	}

	/// <summary>
	/// Creates the indicator once, anchored to the top-right of the popups camera with no
	/// background or collider. It stays until HideWebLoadingIndicator deletes it and clears the
	/// reference.
	/// </summary>
	public void ShowWebLoadingIndicator()
	{
		// If it doesn't exist, create the loading icon
		if (webLoadingIndicator == null)
		{
			webLoadingIndicator = PopupManager.CreateLoadingIndicator(ReferenceManagerSplash.Instance.popupsCamera.gameObject).GetComponent<LoadingIndicator>();
			webLoadingIndicator.background.enabled = false;
			webLoadingIndicator.SetSize(buttonLogout.transform.localScale);
			webLoadingIndicator.spinner.SetAnchor(ReferenceManagerSplash.Instance.popupsCamera.gameObject, 1f, -30, 1f, -30, 1f, -10, 1f, -10);
			webLoadingIndicator.transform.parent = ReferenceManagerSplash.Instance.popupsCamera.transform;
			webLoadingIndicator.background.GetComponent<BoxCollider>().enabled = false;
		}
	}

	public void HideWebLoadingIndicator()
	{
		if (webLoadingIndicator)
		{
			webLoadingIndicator.DeleteMe();
			webLoadingIndicator = null;
		}
	}

	/// <summary>
	/// Logs the request, hides the hero and starts Google sign-in through a loopback address.
	/// </summary>
	public void LinkWithGoogle()
	{
		if (!SocialManager.Instance.m_bIsConnectedToInternet)
		{
			var lm = SmartLocalization.LanguageManager.Instance;
			PopupManager.Instance.ShowInfoPopup(lm.GetTextValue("ConnectionRequiredTitle"), lm.GetTextValue("ConnectionError"), "OK");
		}
		AnalyticsManager.Instance.LogEvent("Settings:LinkTo:Google");

		ReferenceManagerSplash.Instance.editorHero.gameObject.SetActive(false);
		CyneRa.OAuth2.GoogleOAuth2.LoginLoopbackAddress(false);
	}

	/// <summary>
	/// Undoes the linking UI, restoring the button, top bar and hero, and shows the error with the
	/// other account's name wrapped in NGUI colour markup.
	/// </summary>
	public void GoogleUserAlreadyLinked(string username)
	{
		LoginManager.Instance.HideLoadingIndicator();
		linkToGoogleLoading.SetActive(false);
		linkToGoogleButton.SetActive(true);
		HomeMenu.Instance.topBar.SetActive(true);
		ReferenceManagerSplash.Instance.editorHero.gameObject.SetActive(true);
		SmartLocalization.LanguageManager lm = SmartLocalization.LanguageManager.Instance;
		PopupManager.Instance.ShowInfoPopup(lm.GetTextValue("PopupTitleStlDownload"), lm.GetTextValue("CheckpointAccountLinkedError").Replace("<arg>", "[c][F27B7D]" + username + "[-][/c]"), lm.GetTextValue("ButtonOk"));
	}


	/// <summary>
	/// Does nothing when the web view object is inactive. Otherwise it opens the URL, hides the top
	/// bar, profile panel and login camera, deselects any input, and during a checkpoint also hides
	/// the hero and the current question mark.
	/// </summary>
	public void ShowWebView(string url)
	{
		if (!ReferenceManagerStart.Instance.webView.gameObject.activeSelf) return;

		StartCoroutine(ReferenceManagerStart.Instance.webView.ShowWebView(url));
		ShowWebLoadingIndicator();
		LoginManager.Instance.backButton.SetActive(true);
		HomeMenu.Instance.topBar.SetActive(false);
		dashboardButton.SetActive(false);
		if (UICamera.selectedObject != null)
		{  // I'm not sure why but the profile description was still selected here so deselect it otherwise any orbiting will be frozen
			UIInput input = UICamera.selectedObject.GetComponent<UIInput>();
			if (input != null)
			{
				input.isSelected = false;
			}
		}
		if (profileMasterPanel.activeSelf)
		{
			profileMasterPanel.SetActive(false);
		}
		ReferenceManagerSplash.Instance.loginScreenCamera.gameObject.SetActive(false);
		if (ChallengeManager.CheckpointActive)
		{
			ReferenceManagerSplash.Instance.editorHero.gameObject.SetActive(false);
			ChallengeManager.Instance.checkpointQuestionMark[LoginManager.Instance.visibleIdx].SetActive(false);
		}

		UpdateProfileButton(false, false);
    }

	/// <summary>
	/// Returns when there is no active web view. During a checkpoint, the do-you-use screen comes
	/// back and the method returns early. Otherwise the profile panel returns only when a profile
	/// page was showing. With clearTokensIfNotLoggedIn, OnLoggedOut is called when the user is not
	/// logged in.
	/// </summary>
	public void HideWebView(bool showProfileButton = true,bool clearTokensIfNotLoggedIn = false)
	{
        Debug.Log("HideWebView " + showProfileButton + ", " + clearTokensIfNotLoggedIn);
		if (ReferenceManagerStart.Instance.webView == null || !ReferenceManagerStart.Instance.webView.gameObject.activeSelf)
			return;

		ReferenceManagerSplash.Instance.home3DSceneCamera.enabled = true;
		ReferenceManagerStart.Instance.webView.SetVisibility(false);
		HideWebLoadingIndicator();
		LoginManager.Instance.backButton.SetActive(false);
		Instance.dashboardButton.SetActive(SocialManager.Instance.isTeacher);

		if (ChallengeManager.CheckpointActive)
		{
			ChallengeManager.Instance.ToggleDoYouUseLoadingIndicators(false);
			ChallengeManager.Instance.checkpointDoYouUse.SetActive(true);
			ReferenceManagerSplash.Instance.editorHero.gameObject.SetActive(true);
			return;
		}
		else
		{
			if (currentPageShowing != EnuSettingsPage.None)
			{
				profileMasterPanel.SetActive(true);
				HomeMenu.Instance.topBar.SetActive(true);
				ReferenceManagerSplash.Instance.editorHero.gameObject.SetActive(true);
				dashboardButton.SetActive(SocialManager.Instance.isTeacher);
			}
		}
        if (clearTokensIfNotLoggedIn && !SocialManager.Instance.m_bIsLoggedIn)
        {
            SocialManager.Instance.OnLoggedOut();
        }

		UpdateProfileButton(showProfileButton, showProfileButton, true);
	}
	#endregion
}
