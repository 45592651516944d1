using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using DarkTonic.MasterAudio;
using DataModel;
using SmartLocalization;
using ArabicSupport;
using CyneRa;
using CyneRa.PlatformPermissions;
using DG.Tweening;

public class ChallengeManager : MonoBehaviour
{
	/// <summary>
	/// The values are also used as integers: as indices into locationsFetchedThisSession and as the
	/// first argument to MakerAssets.GetChallenges. navigationMap is -1, so the list locations
	/// start at index 0.
	/// </summary>
	public enum ChallengeLocation
	{
		navigationMap = -1,
		firstChallenges,
		curriculumChallenges,
		dailyChallenges,
		challengeBrowser,
		selectedCustomChallenge,
		gameBrowser,
		gameSelectedGame,
		competitionChallenges,
		choice,
		advancedChallenges,
		videoRoom
	}

	/// <summary>
	/// Set in Awake. The static PerPage and CheckpointActive properties, and the coroutines here,
	/// reach this component through it.
	/// </summary>
	public static ChallengeManager Instance;

	/// <summary>
	/// Where the user is now. ConfigureChallengeTab reads it to choose the panels, and may reset it
	/// to navigationMap when the game zone is unavailable.
	/// </summary>
	public ChallengeLocation currentLocation = ChallengeLocation.navigationMap;

	[HideInInspector]
	public bool cameThroughChallenge;

	/// <summary>
	/// Challenges for the loaded location, kept in idx order by AddChallenge. GetChallengesFromPage
	/// selects pages by idx, and most lookups in this class search only this list.
	/// </summary>
	public List<Challenge> challenges = new List<Challenge>();

	/// <summary>
	/// Filled by AddIsoChallenges. No method in this class clears it, so repeated calls append.
	/// </summary>
	public List<Challenge> isoChallenges = new List<Challenge>();

	/// <summary>
	/// Every challenge ParseChallenge has produced, keyed by id. A later parse of the same id
	/// replaces the entry, and GetChallengeById falls back to it when the loaded list lacks an id.
	/// </summary>
	public Dictionary<int, Challenge> allParsedChallenges = new Dictionary<int, Challenge>();

	public GameObject challengeGetStartedButton;
	public Camera gestureCamera;
	public ParticleSystem confetti;

	public GameObject isoChallengeObject;

	// Locations
	public UISprite backgroundSprite;
	public UILabel headerLabel;

	// Video Panel
	public GameObject videoPanel;
	public InfiniteScrollChallenges videoScroller;
	public Transform videoCharacterParent;

	// Advanced panel
	public GameObject advancedPanel;
	public InfiniteScrollChallenges advancedScroller;
	public Transform advancedCharacterParent;
	public TagsFlow advancedTagsFlow;
	public UITable advancedChallengeTagTable;
	public GameObject advancedChallengeTagLoading;
	public GameObject advancedChallengeTagPrefab;
	public GameObject advancedTagsOverlayPanel;
	public UISprite advancedTagsMoreOverlay;
	public bool fetchingTagInfo;
	public Color[] advancedTagColours;
	
	// Challenge panel
	public UIScrollView scrollView;
	public Challenge dailyChallenge;
	public float maskedMakerScale = 0.75f;

	/// <summary>
	/// Like most checkpoint arrays, this holds one entry per layout and is indexed by
	/// LoginManager.Instance.visibleIdx, so only the visible layout's object is touched.
	/// </summary>
	public GameObject[] passwordMismatchErrors;

	public GameObject[] linkWithButtons;
	public GameObject[] linkWithButtonsChina;

	// Checkpoint
	public GameObject checkpointRoot;
	public GameObject[] checkpointQuestionMark;
	public GameObject[] checkpointExclamationPoint;
	public GameObject checkpointClassCode;
	public UILabel[] checkpointClassCodeHeaderLabel;
	public UILabel[] checkpointClassCodeSubHeaderLabel;
	public UIInput[] checkpointClassCodeInput;
	public GameObject[] checkpointClassCodeLoadingPanel;
	public GameObject checkpointDoYouUse;
	public UILabel[] checkpointDoYouUseLabel;
	public GameObject[] checkpointDoYouUseLoading;
	public PromptAfterTime[] checkpointDoYouUsePrompt;
	public GameObject checkpointPassword;
	public GameObject[] checkpointPasswordBackButton;
	public GameObject[] checkpointClassCodeSkipButton;
	public UILabel[] checkpointPasswordHeader;
	public UILabel[] checkpointPasswordSubHeader;
	public UIInput[] checkpointPasswordInput;
	public UIInput[] checkpointPasswordInput2;
	public GameObject[] checkpointPasswordLoading;
	public GameObject checkpointNoPassword;
	public GameObject alreadySafe;
	public GameObject checkpointRealNamePanel;
	public UILabel[] checkpointRealNameHeader;
	public UILabel[] checkpointRealNameSubHeader;
	public UIInput[] checkpointRealNameInput;
	public UIPopupListEx[] checkpointRealNameGradePopup;
	public UILabel[] checkpointRealNameWhatGradeLabel;
	public UISprite[] checkpointRealNameInputBorder;
	public UISprite[] checkpointRealNameGradeBorder;
	public GameObject[] checkpointRealNameLoadingIndicator;

	// World Panel
	public GameObject worldIntroductionPanel;
	public GameObject newRoomsPrompt;
	public GameObject pressFinishWhenDonePrompt;

	public UICenterOnChild uiCenterOnChild;
	public GameObject progressToken;

	public GameObject needNewVersionPanel;
	public GameObject firstPagePanel;
	public GameObject previousPagePanel;
	public GameObject nextPageButton;
	public GameObject nextPageButtonShield;

	// Allocation of UI objects
	public GameObject rootObject;
	public GameObject challengeMap;
	public GameObject navigationMap;

	// Choice panel
	public GameObject choicePanel;
	public GameObject choiceIsoPanel;
	public Camera choiceCamera;
	/// <summary>
	/// _choiceCamPos, _choiceCamRot and _choiceFov record the choice camera's pose at Awake. The
	/// choice branch of ConfigureChallengeTab snaps or tweens the camera back to them.
	/// </summary>
	private Vector3 _choiceCamPos;
	private Quaternion _choiceCamRot;
	private float _choiceFov;
	public Door[] choiceDoors;
	public Transform choiceCharacterParent;
	public TextureLoader choicePosterTextureLoader;

	public SpeechBubble videoRoomSpeechBubble;
	/// <summary>
	/// Tag texts gathered by AddAdvancedTutorialTag, without duplicates and in insertion order.
	/// They are passed to advancedTagsFlow each time the tag row is rebuilt.
	/// </summary>
	private List<string> _advancedTutorialTags = new List<string>();
	private List<string> _orderedTags = new List<string>();
	public SpeechBubble advancedTutorialSpeechBubble;

	// Status tracker
	public ChallengeLocation currentLoadedChallenges;
	public ChallengeObject[] challengeObjects;
	/// <summary>
	/// One-based page shown in the challenge map. Page N covers idx (N-1)*PerPage through
	/// N*PerPage-1.
	/// </summary>
	public int openPage = 1;

	public float lastTimeUpdate = -100f;

	[HideInInspector]
	public List<int> fetchingPages = new List<int>();

	/// <summary>
	/// One flag per ChallengeLocation value, sized in Awake and indexed by (int)location. It
	/// records that the server data for that location was fetched this session, so requests are not
	/// repeated; index 0 is firstChallenges.
	/// </summary>
	public bool[] locationsFetchedThisSession;
	/// <summary>
	/// Set when GetUserChallengeInfo is requested, so ConfigureChallengeTab does not send a second
	/// request while the first is pending.
	/// </summary>
	public bool fetchingChallengeInfo;

	/// <summary>
	/// The challenge being worked on. ChallengeActionButtonPressed and OpenCheckpointOfType set it;
	/// CompleteActiveChallenge, GrantActiveReward and the gallery read it; ClearChallenges and
	/// CloseCheckpoint reset it to null.
	/// </summary>
	public Challenge activeChallenge;
	public bool firstTimeToWorld = true;
	
	public GameObject popupTutorialIsoWorldStart;
	public GameObject popupTutorialUnlockedAt;
	public GameObject popupTutorialGameZoneLocked;
	public Coroutine popupTutorialCoroutine;
	/// <summary>
	/// Value GetNumTutorialsCompleted returns before the first location has been fetched this
	/// session.
	/// </summary>
	public int tutorialsComplete;

	public int totalTutorials;

	public iTweenPath challengeStarPath;

	public bool awaitingMeshReward;

	public Transform capsuleSpawnPosition;
	public Transform shapeRewardPositionTransform;
	public GameObject rewardExplosionParticlePrefab;
	public GameObject pointsRewardParticlePrefab;
	public GameObject tokensRewardParticlePrefab;

	public Transform maskedMakerOffscreenTransform;
	public Transform maskedMakerOnscreenTransform;

	public GameObject countdownParentObject;
	public UILabel countdownTimeLabel;

	public bool fadedOutMission;

	/// <summary>
	/// Filled by HandleReplies from GetCustomChallenge replies, keyed by id. A repeat reply for the
	/// same id replaces the earlier challenge.
	/// </summary>
	public Dictionary<int, Challenge> customChallenges = new Dictionary<int, Challenge>();

	// pathStatus
	private GameObject _pathStatusUIPrefab;
	private GameObject _pathStatusDotPrefab;
	private GameObject _pathStatusUI;
	private UITable _pathStatusTable;
	private UILabel _pathStatusLabel;
	private GameObject _pathStatusCustomFlag;
	private UISprite _pathStatusFinishFlag;
	private UISprite _pathStatusSentIcon;
	private UIButton _pathStatusButtonFeedback;
	private GameObject _pathStatusFeedbackUI;
	private GameObject _pathStatusFeedbackUIPrefab;
	private UILabel _pathStatusFeedbackLabel;
	private List<GameObject> _pathStatusDots;

	public GameObject galleryRootObject;
	public UILabel galleryTitleLabel;
	public BrowserItemClick[] challengePolaroids;
	/// <summary>
	/// Polaroid local positions captured in Start, so ShowChallengeGallery can put every polaroid
	/// back before animating it in again.
	/// </summary>
	private Vector3[] _initalPolaroidLocalPositions;
	public Transform[] polaroidTargetTransforms;
	[HideInInspector]
	public Challenge lastClickedChallenge;

	public UILabel offlineLabel;
	/// <summary>
	/// Number of challenges completed in order on the current path, so the challenge whose idx
	/// equals it is the current one. FillChallenges, ShowPathStatus, CenteredOnChild and
	/// CompleteActiveChallenge read or advance it.
	/// </summary>
	public int numCompleted;

	[HideInInspector]
	public bool unlockWorld;
	public bool trainingLabPromptWasUp;

	public bool enableDevChallengeCaching;

	private GameObject _capsule;
	private DataModelMesh _meshToAward;
	private GameObject _shapeRewardObject;
	/// <summary>
	/// The slot being centred on. CenteredOnChild checks it when centring ends to decide whether to
	/// play the unlock sequence.
	/// </summary>
	private ChallengeObject _centeringOn;
	/// <summary>
	/// Handle to the running CompleteChallenge animation, so the page buttons can stop it before
	/// clearing the slots.
	/// </summary>
	private Coroutine _unlockCoroutine;

	/// <summary>
	/// Polled by GetTrainingLabChallenge and GetCustomChallenge and cleared in HandleReplies. Both
	/// requests share this flag, so a reply to either one ends the wait of both.
	/// </summary>
	private bool _gettingCustomChallenge;
	public Challenge trainingLabChallenge;

	/// <summary>
	/// Set by UnlockWorld and reset in ExitChallengeMap. While it is set, WorldButtonPressed goes
	/// to the world instead of the choice screen, and ExitChallengeMap queues the new rooms prompt.
	/// </summary>
	public bool skipChoiceScreen;

	/// <summary>
	/// PathChallengesExist treats path ids below this as present without asking MakerAssets.
	/// </summary>
	public const int MaxLocalCurriculum = 9;

	// Real name panel layout
	private UILabel whatGradeLabel;
	private UIPopupListEx popupGrade;
	/// <summary>
	/// True while the real-name widgets sit at their Arabic positions, so switching away from
	/// Arabic restores the original positions only once.
	/// </summary>
	private bool realNameWidgetsPositionsChanged;
	[SerializeField]
	private Vector3 originalLabelPosition;
	[SerializeField]
	private Vector3 originalpopupPosition;
	private Vector3 arabicWhatGradeLabelPosition;
	private Vector3 arabicPopupGradePosition;

	/// <summary>
	/// Location requested by the dev caching shortcut in Update.
	/// </summary>
	public ChallengeLocation hackLocation;

	/// <summary>
	/// Header for the curriculum screen. While it holds this key it is localised through
	/// LanguageManager; any other value is shown as it is.
	/// </summary>
	public string worldLocationCurriculumTitle = "WorldLocationCurriculum";

	/// <summary>
	/// Page size
	/// </summary>
	public static int PerPage
	{
		// Equals the number of ChallengeObject slots, so resizing that array in the scene changes
		// every page calculation.
		get { return Instance.challengeObjects.Length; }
	}

	public static bool CheckpointActive
	{
		// Reads activeSelf, so this is true whenever the checkpoint root is switched on, whatever
		// the state of its parents.
		get { return Instance.checkpointRoot.activeSelf; }
	}

	/// <summary>
	/// Registers the singleton, hooks the centring callback and captures the choice camera pose.
	/// Awake runs before any Start in the scene, so the pose is recorded before other scripts move
	/// the camera.
	/// </summary>
	void Awake()
	{
		Instance = this;
		activeChallenge = null;
		uiCenterOnChild.onFinished += CenteredOnChild;
		// The enum has twelve values including navigationMap's -1, so every location from 0 to 10
		// has a slot.
		locationsFetchedThisSession = new bool[Enum.GetValues(typeof(ChallengeLocation)).Length];

		_choiceCamPos = choiceCamera.transform.position;
		_choiceCamRot = choiceCamera.transform.rotation;
		_choiceFov = choiceCamera.fieldOfView;
	}

	void Start()
	{
		// Registers a fresh list built from the star path's nodes. Vector3 is a value type, so
		// later edits to the nodes do not change the registered copy.
		UserSettings.Instance.AddTweenPathInitialPositions(challengeStarPath, new List<Vector3>(challengeStarPath.nodes));
		_initalPolaroidLocalPositions = new Vector3[challengePolaroids.Length];
		for (int i = 0; i < challengePolaroids.Length; i++)
		{
			_initalPolaroidLocalPositions[i] = challengePolaroids[i].transform.localPosition;
		}

		// Starting offline after a login this session, this stops HandleSocialEvents from waiting
		// on a challenge reply. Otherwise FillChallenges would return early while
		// isWaitingForChallenges stays set.
		if (!SocialManager.IsConnectedToInternet && LoginManager.Instance.hasLoggedInThisSession)
		{
			SetOfflineChallengeData();
		}

		LanguageManager.Instance.OnChangeLanguage += OnLanguageChanged;
		// The label and popup are picked once for the visible layout. The Arabic positions keep
		// the original y and z and replace only x.
		whatGradeLabel = checkpointRealNameWhatGradeLabel[LoginManager.Instance.visibleIdx];
		popupGrade = checkpointRealNameGradePopup[LoginManager.Instance.visibleIdx];
		originalLabelPosition = whatGradeLabel.transform.localPosition;
		originalpopupPosition = popupGrade.transform.localPosition;
		arabicWhatGradeLabelPosition = new Vector3(-7f, originalLabelPosition.y, originalLabelPosition.z);
		arabicPopupGradePosition = new Vector3(-212f, originalpopupPosition.y, originalpopupPosition.z);

		// Applies the current language straight away, because subscribing to OnChangeLanguage does
		// not itself run the handler.
		OnLanguageChanged(LanguageManager.Instance);
	}

	/// <summary>
	/// Runs on every language change. When logged in it drops the loaded challenges and marks
	/// nothing as loaded, so ConfigureChallengeTab reloads on the next visit. It then picks the
	/// account-linking buttons for the language and moves the real-name widgets for Arabic.
	/// </summary>
	private void OnLanguageChanged(LanguageManager thisLanguageManager)
	{
		if (SocialManager.IsLoggedIn)
		{
			ClearChallenges();
			currentLoadedChallenges = ChallengeLocation.navigationMap;
		}

		// Only the two Chinese culture codes show the China linking buttons; every other language
		// shows the standard set.
		bool locIsChinese = (thisLanguageManager.CurrentlyLoadedCulture.languageCode == "zh-CHS" || thisLanguageManager.CurrentlyLoadedCulture.languageCode == "zh-HK");
		foreach (GameObject chinaButton in linkWithButtonsChina)
		{
			chinaButton.SetActive(locIsChinese);
		}
		foreach (GameObject otherButton in linkWithButtons)
		{
			otherButton.SetActive(!locIsChinese);
		}

		if (ArabicFixer.IsCurrentLanguageArabic)
		{
			whatGradeLabel.transform.localPosition = arabicWhatGradeLabelPosition;
			popupGrade.transform.localPosition = arabicPopupGradePosition;
			realNameWidgetsPositionsChanged = true;
		}
		else // not arabic
		{
			// Positions are restored only when an Arabic switch moved them, so the originals
			// captured in Start are not rewritten on every change.
			if (realNameWidgetsPositionsChanged)
			{
				whatGradeLabel.transform.localPosition = originalLabelPosition;
				Debug.Log("changing what grade label to position: " + whatGradeLabel.transform.localPosition);
				popupGrade.transform.localPosition = originalpopupPosition;
				realNameWidgetsPositionsChanged = false;
			}
		}
	}
	
	/// <summary>
	/// Moves DesktopInputManager's minTimeForWorldClick 0.2 s ahead, the same guard
	/// ExitChallengeMap applies after leaving the map, and then hides both popup tutorials.
	/// </summary>
	public void ClosePopupTutorials()
	{
		DesktopInputManager.Instance.minTimeForWorldClick = Time.time + 0.2f;
		if (popupTutorialCoroutine != null)
		{
			StopCoroutine(popupTutorialCoroutine);
		}
		popupTutorialUnlockedAt.SetActive(false);
		popupTutorialGameZoneLocked.SetActive(false);
		trainingLabPromptWasUp = false;
	}

	public void SetOfflineChallengeData()
	{
		HandleSocialEvents.Instance.isWaitingForChallenges = false;
	}

	/// <summary>
	/// Path ids below MaxLocalCurriculum always count as present. Higher ids need a non-empty list
	/// from MakerAssets.GetChallenges(1, id). Example: id 4 returns true at once, while id 12
	/// depends on GetChallenges(1, 12).
	/// </summary>
	public bool PathChallengesExist(int pathId)
	{
		if (pathId < MaxLocalCurriculum)
		{
			return true;
		}

		var pathChallenges = MakerAssets.Instance.GetChallenges(1, pathId);

		return ((pathChallenges != null) && (pathChallenges.Count > 0));
	}

	/// <summary>
	/// Opens the mission browser directly, without going through ConfigureChallengeTab. When
	/// missions are waiting it searches with the "teacher", "hot" and "all" scopes from page 0;
	/// otherwise it searches with the browser's default scopes.
	/// </summary>
	public void OpenChallengeBrowser()
	{
		IsoWorld.Instance.ToggleVisibility(false);
		rootObject.SetActive(true);
		challengeMap.SetActive(false);
		ChallengeBrowser.Instance.spaceBackground.SetActive(true);
		ChallengeBrowser.Instance.createChallengePanel.SetActive(false);
		ChallengeBrowser.Instance.selectedChallengePanel.SetActive(false);
		ChallengeBrowser.Instance.browserPanel.SetActive(true);

		if (SocialManager.Instance.waitingMissions.Count > 0)
		{
			ChallengeBrowser.Instance.ResetScopes("teacher", "hot", "all");
			ChallengeBrowser.Instance.missionScroller.Search("teacher", "hot", "all", 0, true);
		}
		else
		{
			ChallengeBrowser.Instance.ResetScopes();
			ChallengeBrowser.Instance.missionScroller.Search();
		}
		currentLocation = ChallengeLocation.challengeBrowser;

		// show the new to user promotion panel once
		if (!ChallengeBrowser.Instance.seenUserChallenges)
		{
			// On the first visit this records a seen_custom_challenges completion on the server,
			// saves the flag locally and shows the promotion panel. The saved flag stops the panel
			// from appearing again.
			SocialManager.Instance.AddUserCompletionByName("seen_custom_challenges", "", HandleSocialEvents.Instance.gameObject);
			ChallengeBrowser.Instance.seenUserChallenges = true;
			SocialManager.Instance.localUserInfo.seenUserChallenges = true;
			SocialManager.Instance.localUserInfo.Save();
			ChallengeBrowser.Instance.newToUserChallengesPanel.SetActive(true);
		}
	}

	public void ViewPrivacyPolicy()
	{
		Application.OpenURL("https://www.privacy.example/legal-privacy");
	}

	/// <summary>
	/// Routes the training lab entry. Onboarding users past AdvancedTutorialIntro, and users
	/// outside onboarding at level 3 or above, get the choice screen; everyone else goes straight
	/// to the basic tutorial map.
	/// </summary>
	public void EnterTutorialChallenges()
	{
		AnalyticsManager.Instance.LogEvent("Challenge:World:EnterTutorial");

		TODOList.Instance.DidTask(TODOList.Objective.EnterTrainingLab);

		// if the user is still mid-onboarding... or is doing an advanced path
		if ((Onboarding.Instance.onboardingActive && Onboarding.Instance.phase > Onboarding.Phase.AdvancedTutorialIntro) ||
			(!Onboarding.Instance.onboardingActive && UserSettings.Instance.userLevel >= 3))
		{
			OpenChallengeChoice();
		}
		else
		{
			EnterChallengeMap(ChallengeLocation.firstChallenges);
		}
	}

	/// <summary>
	/// previous tells the choice screen which door to animate. navigationMap means a plain open
	/// with the doors idle.
	/// </summary>
	public void OpenChallengeChoice(ChallengeLocation previous = ChallengeLocation.navigationMap)
	{
		currentLocation = ChallengeLocation.choice;
		ConfigureChallengeTab(false, false, false, previous);
	}

	public void EnterCurriculumChallenges()
	{
		// Without a class code (code id 0) and outside the UAE regions, this opens the class code
		// checkpoint instead of the curriculum map. In the UAE regions the map opens regardless.
		if (UserSettings.Instance.GetCodeID() == 0 && SocialManager.Instance.activeRegion != EnuRegion.UAE && SocialManager.Instance.activeRegion != EnuRegion.UAEStaging)
		{
			OpenCheckpointOfType(true);
		}
		else
		{
			AnalyticsManager.Instance.LogEvent("Challenge:World:EnterCurriculum");
			EnterChallengeMap(ChallengeLocation.curriculumChallenges);
		}
	}

	public void EnterDailyChallenges()
	{
		AnalyticsManager.Instance.LogEvent("Challenge:World:EnterDaily");
		EnterChallengeMap(ChallengeLocation.dailyChallenges);
	}

	/// <summary>
	/// Only records the location; ConfigureChallengeTab does the panel switching and loading for
	/// it.
	/// </summary>
	public void EnterChallengeMap(ChallengeLocation challengeLocation)
	{
		currentLocation = challengeLocation;

		ConfigureChallengeTab();
	}

	public void ExitChallengeMap()
	{
		AnalyticsManager.Instance.LogScreen("world");
		currentLocation = ChallengeLocation.navigationMap;
		ClearChallenges();
		// The world leaves the game browser that ConfigureChallengeTab hides, and its game, as its back does (GameBrowser.BackButtonPressed).
		GameMaker.Instance.activeGame = null;

		ConfigureChallengeTab(false, false, false);
		if(skipChoiceScreen && !Onboarding.Instance.onboardingActive)
		{
			// The new rooms prompt appears one second after the world shows, and only after
			// UnlockWorld set skipChoiceScreen outside onboarding. HideNewRoomPrompt cancels it if
			// it has not fired yet.
			Invoke("ShowNewRoomsPrompt", 1f);
		}

		// Cleared here so the skip applies to a single exit.
		skipChoiceScreen = false;
		DesktopInputManager.Instance.minTimeForWorldClick = Time.time + 0.2f;
	}

	public void ShowNewRoomsPrompt()
	{
		newRoomsPrompt.SetActive(true);
	}

	public void HideNewRoomPrompt()
	{
		CancelInvoke("ShowNewRoomsPrompt");
		newRoomsPrompt.SetActive(false);
	}

    /// <summary>
    /// Counts completed tutorial challenges. Once the first location has been fetched it recounts
    /// from MakerAssets; otherwise it returns the tutorialsComplete field. The local variable
    /// shadows that field, so the recount does not update it.
    /// </summary>
    public int GetNumTutorialsCompleted()
    {
        if (locationsFetchedThisSession[0])
        {
            var firstChallenges = MakerAssets.Instance.GetChallenges(0, SocialManager.Instance.curriculum);
            int tutorialsComplete = 0;

            for (int i = 0; i < firstChallenges.Count; ++i)
            {
                if (firstChallenges[i].Status == Challenge.CompleteStatus) tutorialsComplete += 1;
            }
            return tutorialsComplete;
        }

        return tutorialsComplete;
    }

	/// <summary>
	/// Enables or greys out a world building by door type. It toggles the building's disable target
	/// and its arrow, sets the _Greyscale shader float on every material (0 when enabled, 1 when
	/// disabled) and stops the Animator when disabled. Missing buildings and arrows are skipped.
	/// </summary>
	public void SetBuildingEnabled(DoorType doorType, bool enabled)
	{
		// disable any building collider
		if (IsoWorld.Instance.buildingComponentsToDisable[(int)doorType])
		{
			IsoWorld.Instance.buildingComponentsToDisable[(int)doorType].SetActive(enabled);

		}

		GameObject building = IsoWorld.Instance.buildings[(int)doorType];
		if (building)
		{
			var arrow = building.transform.Find("arrow");
			if (arrow)
			{
				arrow.gameObject.SetActive(enabled);
			}
			var meshes = building.GetComponentsInChildren<MeshRenderer>();
			foreach (var meshRenderer in meshes)
			{
				// Reading Renderer.materials gives this renderer its own material instances, so
				// the greyscale value does not spread to other objects that share the material.
				foreach (var material in meshRenderer.materials)
				{
					material.SetFloat("_Greyscale", enabled ? 0 : 1);
				}
			}
			Animator anim = building.GetComponent<Animator>();
			if (anim)
			{
				anim.enabled = enabled;
			}
		}
	}
	public void AddAdvancedTutorialTag(string text)
	{
		if (!_advancedTutorialTags.Contains(text))
		{
			_advancedTutorialTags.Add(text);
		}
	}

	/// <summary>
	/// Hides the loading indicator once the tags have arrived, then fills the flow with no tag
	/// highlighted.
	/// </summary>
	public void ShowAdvancedTutorialTags()
	{
		if (advancedChallengeTagLoading.activeSelf)
		{
			advancedChallengeTagLoading.SetActive(false);
		}

		advancedTagsFlow.PopulateWithTags(_advancedTutorialTags, null);
	}

	/// <summary>
	/// A second press collapses the overlay. Expanding allows up to 10 rows and sizes the overlay
	/// as row count times row height, each truncated to int first: 3 rows of height 42.5 give 3 ×
	/// 42 = 126.
	/// </summary>
	public void MorePressed()
	{
		if (advancedTagsOverlayPanel.activeSelf)
		{
			HideMoreTags();
			return;
		}
		advancedTagsFlow.moreButton.SetState("close");
		advancedTagsFlow.maxRowCount = 10f;
		advancedTagsFlow.PopulateWithTags(_advancedTutorialTags, null);
		advancedTagsMoreOverlay.height = (int)advancedTagsFlow.currentRowCount * (int)advancedTagsFlow.rowHeight;
		advancedTagsFlow.popupPanel.SetActive(true);
		advancedTagsOverlayPanel.SetActive(true);
		UpdateTagStates();
	}

	/// <summary>
	/// Collapses the tags back to one row and highlights the scroller's current filter. It does
	/// nothing when the overlay is closed, which is why WorldButtonPressed and HideChallengeScreen
	/// call it without checking.
	/// </summary>
	public void HideMoreTags()
	{
		if (advancedTagsOverlayPanel.activeSelf)
		{
			advancedTagsFlow.moreButton.SetState("more");
			advancedTagsFlow.maxRowCount = 1f;
			advancedTagsFlow.PopulateWithTags(_advancedTutorialTags, advancedScroller.tag);
			advancedTagsOverlayPanel.SetActive(false);
			advancedTagsFlow.popupPanel.SetActive(false);
			UpdateTagStates();
		}
	}

	/// <summary>
	/// Pressing the active tag again, or passing null, clears the filter; any other tag becomes the
	/// filter. The overlay closes and the scroller searches again in both cases.
	/// </summary>
	public void SearchAdvancedTutorialsByTag(TagButton tagButton)
	{
		if (tagButton == null || tagButton.tag == advancedScroller.tag)
		{
			advancedScroller.tag = string.Empty;
		}
		else
		{
			advancedScroller.tag = tagButton.tag;
		}
		HideMoreTags();
		UpdateTagStates();
		advancedScroller.Search();
	}

	private void UpdateTagStates()
	{
		foreach (TagButton tagButton in advancedTagsFlow.tagList)
		{
			// The first argument marks the button whose tag is the current filter; the second is
			// true when no filter is set.
			tagButton.SetState(tagButton.tag == advancedScroller.tag, advancedScroller.tag == String.Empty);
		}
	}

	/// <summary>
	/// Central panel switch. It hides the creation, share and game panels, then shows the panels,
	/// cameras, character placement and content for currentLocation. noSearch skips searches,
	/// challengesFilled means FillChallenges has already run, and previous chooses the door
	/// animation on the choice screen.
	/// </summary>
	public void ConfigureChallengeTab(bool noSearch = false, bool fromRocketDesign = false, bool challengesFilled = false, ChallengeLocation previous = ChallengeLocation.navigationMap)
	{
		ChallengeBrowser.Instance.createChallengePanel.SetActive(false);
		ChallengeBrowser.Instance.shareChallengePanel.SetActive(false);

		GameMaker.Instance.gameBrowserPanel.SetActive(false);

		// Game locations fall back to the world map when the game zone is not available to this
		// user.
		if (!SocialManager.Instance.gameZoneAvailableForUser)
		{
			if (currentLocation == ChallengeLocation.gameBrowser || currentLocation == ChallengeLocation.gameSelectedGame)
			{
				currentLocation = ChallengeLocation.navigationMap;
			}
		}

		// Only the basic tutorial map keeps the gesture camera on; this method never turns it back
		// on.
		if (currentLocation != ChallengeLocation.firstChallenges)
		{
			gestureCamera.enabled = false;
		}

		if (currentLocation == ChallengeLocation.navigationMap && ReferenceManagerSplash.Instance.editorHero._anim != null)
		{
			ReferenceManagerSplash.Instance.editorHero.SetIn3D(true);
		}

		// Moving anywhere other than the daily map or the world ends the world's focus on the
		// daily challenge.
		if (IsoWorld.Instance.lookingAtDailyChallenge && currentLocation != ChallengeLocation.dailyChallenges && currentLocation != ChallengeLocation.navigationMap)
		{
			IsoWorld.Instance.ResetLookingAtDailyChallenge();
		}

		// challenge browser
		if (currentLocation == ChallengeLocation.challengeBrowser || currentLocation == ChallengeLocation.selectedCustomChallenge)
		{
			ActivityRecorder.SetScreen("Mission Maker");
			IsoWorld.Instance.ToggleVisibility(false);
			rootObject.SetActive(true);
			challengeMap.SetActive(false);
			choicePanel.SetActive(false);
			videoPanel.SetActive(false);
			advancedPanel.SetActive(false);
			advancedTagsFlow.gameObject.SetActive(false);

			ChallengeBrowser.Instance.spaceBackground.SetActive(true);
			
			ReferenceManagerSplash.Instance.editorHero.gameObject.SetActive(false);
			// The search box is emptied before searching, so the browser search starts with no
			// typed text.
			if (currentLocation == ChallengeLocation.challengeBrowser)
			{
				ChallengeBrowser.Instance.browserPanel.SetActive(true);
				ChallengeBrowser.Instance.missionScroller.searchInput.value = string.Empty;
				if (!noSearch)
				{
					ChallengeBrowser.Instance.missionScroller.Search();
				}
			}
			else // showing selected challenge (which should only have been entered into if sent something via iso world)
			{
				ChallengeBrowser.Instance.browserPanel.SetActive(false);
				ChallengeBrowser.Instance.selectedChallengePanel.SetActive(true);
				ChallengeBrowser.Instance.GetChallengeIfWaiting(); // no longer used.. but no harm in checking
			}
		}
		else if (currentLocation == ChallengeLocation.gameBrowser || currentLocation == ChallengeLocation.gameSelectedGame)
		{
			ActivityRecorder.SetScreen("Maze mania");
			challengeMap.SetActive(false);
			choicePanel.SetActive(false);
			videoPanel.SetActive(false);
			advancedPanel.SetActive(false);
			advancedTagsFlow.gameObject.SetActive(false);

			ChallengeBrowser.Instance.spaceBackground.SetActive(false);
			
			ChallengeBrowser.Instance.selectedChallengePanel.SetActive(false);
			foreach (BrowserItemClick item in GameBrowser.Instance.templateItems)
			{
				item.Clear(true);
			}
			GameBrowser.Instance.templatePanel.SetActive(false);
			GameBrowser.Instance.titleScreenPanel.SetActive(false);

            // Opening the browser reuses the active game, or the first game in the list if none is
            // active. The selected-game view instead shows its panel and calls GetGameIfWaiting.
            bool openGameBrowser = currentLocation == ChallengeLocation.gameBrowser;
            if (openGameBrowser)
				GameMaker.Instance.OpenGameBrowser(GameMaker.Instance.activeGame != null ? GameMaker.Instance.activeGame : GameMaker.Instance.games[0]);
            else
            {
                GameBrowser.Instance.browserPanel.SetActive(false);
                GameBrowser.Instance.selectedGamePanel.SetActive(true);
                GameMaker.Instance.gameBrowserPanel.SetActive(true);
                GameBrowser.Instance.GetGameIfWaiting();			
			}
		}
		// isoworld
		else if (currentLocation == ChallengeLocation.navigationMap)
		{
			// The hero is shown in the world except during the NewUserIntro onboarding phase.
			if (!Onboarding.Instance.onboardingActive || Onboarding.Instance.phase != Onboarding.Phase.NewUserIntro)
			{
				ReferenceManagerSplash.Instance.editorHero.gameObject.SetActive(true);
			}

			// update the character's parent
			bool currentlyInCurriculum =
				(Onboarding.Instance.phase > Onboarding.Phase.WaitingForLevel3) &&
				(Onboarding.Instance.phase < Onboarding.Phase.UnlockWorldIntro);

			// currentlyInCurriculum holds for onboarding phases strictly between WaitingForLevel3
			// and UnlockWorldIntro. In those phases the training character goes to the onboarding
			// transform; otherwise it goes to its default world spot.
			if (currentlyInCurriculum)
			{
				MECharacterManager.Instance.SetCharacterParent(MECharacterManager.Instance.trainingLabCharacter, Onboarding.Instance.GetCurriculumTrainingCharTransform(), true);
			}
			else
			{
				MECharacterManager.Instance.SetCharacterParent(MECharacterManager.Instance.trainingLabCharacter, IsoWorld.Instance.trainingCharacterDefaultTrans, true);
			}

			ChallengeBrowser.Instance.spaceBackground.SetActive(false);

			// Marking navigationMap as loaded means the next challenge location always differs
			// from it, so that location reloads.
			currentLoadedChallenges = currentLocation;
			challengeMap.SetActive(false);
			choicePanel.SetActive(false);
			videoPanel.SetActive(false);
			advancedPanel.SetActive(false);
			advancedTagsFlow.gameObject.SetActive(false);
			ChallengeBrowser.Instance.browserPanel.SetActive(false);
			ChallengeBrowser.Instance.selectedChallengePanel.SetActive(false);

			IsoWorld.Instance.ToggleVisibility(true);

			bool performedLiftOff = false; // track the fact that we're handling the camera and character movement (because there is liftoff or onboarding)

			// Returning from the game zone zooms on the default map target with the fixed values
			// 110 and 440, and skips the onboarding target choice.
			if (IsoWorld.Instance.heroLocation == DoorType.game)
			{
				MasterAudio.PlaySoundAndForget("Woosh", 1, null, 0f, "Woosh5");
				CameraFader.Instance.ZoomCamera(IsoWorld.Instance.isoWorldCamera, IsoWorld.Instance.currentMapDefaultCameraTarget, 1.85f, 110, 440);
			}
			else if (!IsoWorld.Instance.lookingAtDailyChallenge)
			{
                // pick which target to zoom to:
                // 1. if the user hasn't unlocked the world yet, get them used to the position by showing the empty room first
                // 2. regardless of whether the user has explored the world before... move the zoom camera target to the right place
                // (and restore the position after the zoom is complete
				var cameraTarget = 	!Onboarding.Instance.onboardingActive || Onboarding.Instance.phase == Onboarding.Phase.NewUserIntro ? IsoWorld.Instance.worldUnlockedCameraTarget :
					Onboarding.Instance.phase > Onboarding.Phase.UnlockWorldIntro ? IsoWorld.Instance.currentMapDefaultCameraTarget :
					Onboarding.Instance.phase >= Onboarding.Phase.WaitingForCurriculum ? IsoWorld.Instance.challengeCentralCameraTarget : IsoWorld.Instance.trainingLabCameraTarget;

				// Users at UnlockWorldIntro without a class code see the training lab instead.
				if (Onboarding.Instance.phase == Onboarding.Phase.UnlockWorldIntro && UserSettings.Instance.GetCodeID() == 0)
				{
					cameraTarget = IsoWorld.Instance.trainingLabCameraTarget;
				}

				// Returning users get an animated zoom from the current orthographic size.
				// First-time visitors have the target and size set instantly, and during the
				// curriculum or unlock intros onboarding also places the user and starts its
				// phase.
				if (Onboarding.Instance.userHasBeenToWorld)
				{
					MasterAudio.PlaySoundAndForget("Woosh", 1, null, 0f, "Woosh5");
					CameraFader.Instance.ZoomCamera(IsoWorld.Instance.isoWorldCamera, cameraTarget, 1.85f, IsoWorld.Instance.isoWorldCamera.orthographicSize, IsoWorld.Instance.IsoCameraSize);
				}
				else
				{
					// config the target
					Transform cameraTargetXform = IsoWorld.Instance.cameraTarget.transform.parent;
					// Parenting cameraTarget to the chosen target, zeroing its local position and
					// then restoring the old parent moves it onto the target's world position.
					// Assigning transform.parent keeps the world position, so the move survives
					// the reparenting.
					IsoWorld.Instance.cameraTarget.transform.parent = cameraTarget;
					IsoWorld.Instance.cameraTarget.transform.localPosition = Vector3.zero;
					IsoWorld.Instance.cameraTarget.transform.parent = cameraTargetXform;

					// NewUserIntro uses the unlocked-world camera size; every other phase uses
					// IsoCameraSize.
					IsoWorld.Instance.isoWorldCamera.orthographicSize = Onboarding.Instance.phase == Onboarding.Phase.NewUserIntro ? IsoWorld.Instance.worldUnlockedIsoCameraSize : IsoWorld.Instance.IsoCameraSize;

					// force a reset if necessary
					if (currentlyInCurriculum)
					{
						Onboarding.Instance.SetUserAndCharacterPlaces();
						// Marks that onboarding placed the hero, so the exit-room placement below
						// is skipped.
						performedLiftOff = true;
					}

					if (Onboarding.Instance.phase == Onboarding.Phase.CurriculumIntro || Onboarding.Instance.phase == Onboarding.Phase.UnlockWorldIntro)
					{
						Onboarding.Instance.StartPhase();
					}
				}
			
				// Set after either branch, so later visits take the animated zoom.
				Onboarding.Instance.userHasBeenToWorld = true;
			}

			UpdateBuildingEnabledStates();

			// On the first online visit before the world is unlocked, the hero is placed once at
			// the third exit transform. Afterwards it goes to the exit transform for its current
			// location.
			if (!SocialManager.Instance.worldAvailableForUser && firstTimeToWorld && SocialManager.Instance.m_bIsConnectedToInternet)
			{
				// show the TV
				firstTimeToWorld = false;

				if (!performedLiftOff)
				{
					IsoWorld.Instance.ManualHeroPlacement(IsoWorld.Instance.heroExitRoomTransforms[2]);
				}
			}
			else
			{
				// the user hasn't seen their iso world room and user challenge room yet...
				// set the hero parent if they've already seen it and the world hasn't already been positioned during this session
				// this ensures the character is correctly positioned after closing the editor
				if (!performedLiftOff)
				{
					IsoWorld.Instance.ManualHeroPlacement(IsoWorld.Instance.heroExitRoomTransforms[(int)IsoWorld.Instance.heroLocation]);
				}
			}
		}
		else if (currentLocation == ChallengeLocation.choice)
		{
			// The choice screen keeps rootObject on and parents the training character to the
			// choice scene. The poster texture is loaded only the first time.
			if (!rootObject.activeSelf)
			{
				rootObject.SetActive(true);
			}
			challengeMap.SetActive(false);
			videoPanel.SetActive(false);
			advancedPanel.SetActive(false);
			advancedTagsFlow.gameObject.SetActive(false);
			ReferenceManagerSplash.Instance.editorHero.gameObject.SetActive(false);
			// Choice from navigation panel comes with gesture camera initial open position
			if (previous == ChallengeLocation.navigationMap)
			{
				foreach (var door in choiceDoors)
				{
					door.anim.Play("idle");
				}

				choiceCamera.transform.position = _choiceCamPos;
				choiceCamera.transform.rotation = _choiceCamRot;
				choiceCamera.fieldOfView = _choiceFov;
				choicePanel.SetActive(true);
			}
			else // choice from challenge screen comes with animation which goes to the doors and open 1 door
			{
				// Door to animate depends on where the user came from: videoRoom gives 0,
				// advancedChallenges gives 2, anything else gives 1. Each door jumps to the last
				// frame (normalized time 1) of open or idle; then the chosen door plays close
				// while the camera tweens back over 0.5 s.
				int doorToPlayOpenOnIndex = previous == ChallengeLocation.videoRoom ? 0 : previous == ChallengeLocation.advancedChallenges ? 2 : 1;
				for (int i = 0; i < choiceDoors.Length; i++)
				{
					var animToPlay = (i == doorToPlayOpenOnIndex) ? "open" : "idle";
					choiceDoors[i].anim.Play(animToPlay, 0, 1);
				}
				choicePanel.SetActive(true);
				choiceCamera.transform.DOMove(_choiceCamPos, 0.5f);
				choiceCamera.transform.DORotateQuaternion(_choiceCamRot, 0.5f);
				choiceCamera.DOFieldOfView(_choiceFov, 0.5f);
				choiceDoors[doorToPlayOpenOnIndex].anim.Play("close");
			}
			MECharacterManager.Instance.SetCharacterParent(MECharacterManager.Instance.trainingLabCharacter, choiceCharacterParent);
			if (!choicePosterTextureLoader.set)
				choicePosterTextureLoader.LoadImage("world/training_lab_poster.png", "training_lab", "training_lab_poster");
			IsoWorld.Instance.ToggleVisibility(false);
		}
		else if (currentLocation == ChallengeLocation.videoRoom)
		{
			ReferenceManagerSplash.Instance.editorHero.gameObject.SetActive(false);
			GoToVideoRoom();
		}
		else if (currentLocation == ChallengeLocation.advancedChallenges)
		{
			choicePanel.SetActive(false);
			advancedPanel.SetActive(true);
			advancedTagsFlow.gameObject.SetActive(true);
			IsoWorld.Instance.ToggleVisibility(false);
			rootObject.SetActive(true);
			ReferenceManagerSplash.Instance.editorHero.gameObject.SetActive(false);
			MECharacterManager.Instance.SetCharacterParent(MECharacterManager.Instance.trainingLabCharacter, advancedCharacterParent);
			advancedTutorialSpeechBubble.SaySomething("EnterAdvancedTutorials");
			// Tags are fetched once per session and not while a fetch is pending; the scroller
			// searches on every entry.
			if (!locationsFetchedThisSession[(int)currentLocation] && !fetchingTagInfo)
			{
				SocialManager.Instance.GetAdvancedChallengeTags(HandleSocialEvents.Instance.gameObject);
				advancedChallengeTagLoading.SetActive(true);
				fetchingTagInfo = true;
			}
			advancedScroller.Search();
		}
		// challenge screen
		else
		{
			// The remaining locations (basic, curriculum, daily and competition) share the
			// challenge map. The list is rebuilt only when the location has changed since the last
			// load.
			if (!rootObject.activeSelf)
			{
				rootObject.SetActive(true);
			}

			ChallengeBrowser.Instance.spaceBackground.SetActive(false);

			ChallengeBrowser.Instance.browserPanel.SetActive(false);
			ChallengeBrowser.Instance.selectedChallengePanel.SetActive(false);
			choicePanel.SetActive(false);
			videoPanel.SetActive(false);
			scrollView.gameObject.SetActive(true);

			if (currentLocation != currentLoadedChallenges)
			{
				ClearChallenges();

				// don't look for challenges in Curriculum unless we've specifically been told to get them
				if (currentLocation == ChallengeLocation.curriculumChallenges && SocialManager.Instance.m_bIsConnectedToInternet)
				{
					if (!noSearch)
					{
						SocialManager.Instance.GetPathChallenges(HandleSocialEvents.Instance.gameObject);
					}
				}
				else
				{
					// UAE regions are pinned to curriculum 5 before local assets are loaded.
					if (SocialManager.Instance.activeRegion == EnuRegion.UAE || SocialManager.Instance.activeRegion == EnuRegion.UAEStaging)
					{
						SocialManager.Instance.curriculum = 5;
					}
					// parse challenges from file
					var loadedChallenges = MakerAssets.Instance.GetChallenges((int) currentLocation, SocialManager.Instance.curriculum);

					// check for new ones from the server
					if (SocialManager.Instance.m_bIsConnectedToInternet &&
						!locationsFetchedThisSession[(int) currentLocation] &&
						!fetchingChallengeInfo)
					{
						SocialManager.Instance.GetUserChallengeInfo(currentLocation, HandleSocialEvents.Instance.gameObject);
						fetchingChallengeInfo = true;
					}

					// add them to the screen
					foreach (var challenge in loadedChallenges)
					{
						AddChallenge(challenge.idx, challenge);
					}
					currentLoadedChallenges = currentLocation;

					// this is a bit rubbish, soz
					bool isUncompleted = false;

					// The loop index is one-based, so dividing by PerPage gives the page of the
					// first unfinished challenge. With PerPage 6, an unfinished 8th challenge
					// gives ceil(8/6) = 2. When all are complete the last page is used: 13
					// challenges give ceil(13/6) = 3.
					for (int i = 1; i < challenges.Count + 1; i++)
					{
						if (challenges[i - 1].Status != Challenge.CompleteStatus)
						{
							openPage = Mathf.CeilToInt((float) i/(float) PerPage);
							Debug.Log("set page to " + openPage);
							isUncompleted = true;
							break;
						}
					}
		
					if (!isUncompleted)
					{
						openPage = Mathf.CeilToInt((float)challenges.Count / (float)PerPage);
						Debug.Log("all challenges complete... set page to " + openPage);
					}	

					// if filled already we've already been through this process from the server callback
					if (!challengesFilled)
					{
						// Passing -1 lets FillChallenges choose the page from numCompleted or
						// openPage.
						FillChallenges(-1, "", -1);
					}
				}
			}

			if (currentLocation == ChallengeLocation.firstChallenges)
			{
				ActivityRecorder.SetScreen("Training academy");
				headerLabel.text = LanguageManager.Instance.GetTextValue("WorldLocationTraining");

				backgroundSprite.gradientTop = new Color(129f / 255f, 199f / 255f, 197f / 255f);
				backgroundSprite.gradientBottom = new Color(16f / 255f, 174f / 255f, 168f / 255f);
			}
			else if (currentLocation == ChallengeLocation.advancedChallenges)
			{
				headerLabel.text = "Advanced tutorials";

				backgroundSprite.gradientTop = new Color(219f / 255f, 151f / 255f, 224f / 255f);
				backgroundSprite.gradientBottom = new Color(158f / 255f, 88f / 255f, 162f / 255f);
			}
			else if (currentLocation == ChallengeLocation.curriculumChallenges)
			{
				ActivityRecorder.SetScreen("Challenge central");
				// The title field is localised only while it still holds the default key.
				headerLabel.text = worldLocationCurriculumTitle == "WorldLocationCurriculum" ? LanguageManager.Instance.GetTextValue (worldLocationCurriculumTitle) : worldLocationCurriculumTitle;

				backgroundSprite.gradientTop = new Color(255f / 255f, 220f / 255f, 146f / 255f);
				backgroundSprite.gradientBottom = new Color(255f / 255f, 200f / 255f, 84f / 255f);
			}
			else if (currentLocation == ChallengeLocation.dailyChallenges)
			{
				ActivityRecorder.SetScreen("Daily challenge");
				headerLabel.text = LanguageManager.Instance.GetTextValue("WorldLocationDaily");

				backgroundSprite.gradientTop = new Color(216f/255f, 189f/255f, 218f/255f);
				backgroundSprite.gradientBottom = new Color(158f/255f, 88f/255f, 162f/255f);
			}
			
			ReferenceManagerSplash.Instance.editorHero.gameObject.SetActive(false);

			// Tint for locked slots: one colour for the basic map, one for curriculum and a third
			// for every other location, all with alpha 200/255.
			UnityEngine.Color gridColor = currentLocation == ChallengeLocation.firstChallenges ? new Color(117f / 255f, 199f / 255f, 195f / 255f, 200f / 255f) :
				currentLocation == ChallengeLocation.curriculumChallenges ? new Color(1f, 228f / 255f, 171f / 255f, 200f / 255f) : new Color(218f / 255f, 158f / 255f, 221f / 255f, 200f / 255f);
			foreach (var challengeObject in challengeObjects)
			{
				challengeObject.lockedPanel.GetComponentInChildren<UISprite>().color = gridColor;
			}

			challengeMap.SetActive(true);

			IsoWorld.Instance.ToggleVisibility(false);
		}
		
		// Runs for every location: the dashboard button is hidden whenever the challenge map ended
		// up active.
		if (challengeMap.activeInHierarchy)
		{
			UserSettings.Instance.dashboardButton.SetActive(false);
		}
	}

	/// <summary>
	/// Recomputes every world building from onboarding, connectivity and account flags. Offline,
	/// daily stays enabled; curriculum stays enabled offline only with a class code and local path
	/// challenges, or in the UAE regions; home, stadium, user challenges and game all need a
	/// connection.
	/// </summary>
	public void UpdateBuildingEnabledStates()
	{
		SetBuildingEnabled(DoorType.daily, Onboarding.Instance.IsBuildingEnabled(DoorType.daily) || !SocialManager.Instance.m_bIsConnectedToInternet);
		SetBuildingEnabled(DoorType.curriculum, (Onboarding.Instance.IsBuildingEnabled(DoorType.curriculum) && SocialManager.Instance.m_bIsConnectedToInternet) ||
			(!SocialManager.Instance.m_bIsConnectedToInternet && UserSettings.Instance.GetCodeID() != 0 && PathChallengesExist(SocialManager.Instance.curriculum)) ||
			(!SocialManager.Instance.m_bIsConnectedToInternet && (SocialManager.Instance.activeRegion == EnuRegion.UAE || SocialManager.Instance.activeRegion == EnuRegion.UAEStaging)));
		SetBuildingEnabled(DoorType.home, SocialManager.Instance.worldAvailableForUser && SocialManager.Instance.m_bIsConnectedToInternet);
		SetBuildingEnabled(DoorType.stadium, Onboarding.Instance.IsBuildingEnabled(DoorType.stadium) && SocialManager.Instance.m_bIsConnectedToInternet);
		SetBuildingEnabled(DoorType.userChallenges, Onboarding.Instance.IsBuildingEnabled(DoorType.userChallenges) && SocialManager.Instance.m_bIsConnectedToInternet);
		SetBuildingEnabled(DoorType.game, SocialManager.Instance.gameZoneAvailableForUser && SocialManager.Instance.m_bIsConnectedToInternet && Onboarding.Instance.IsBuildingEnabled(DoorType.game));
	}

	/// <summary>
	/// Sets currentLocation itself, so it works when called from the choice screen as well as from
	/// ConfigureChallengeTab's videoRoom branch.
	/// </summary>
	public void GoToVideoRoom()
	{
		choicePanel.SetActive(false);
		currentLocation = ChallengeLocation.videoRoom;
		videoPanel.SetActive(true);
		MECharacterManager.Instance.SetCharacterParent(MECharacterManager.Instance.trainingLabCharacter, videoCharacterParent);
		videoRoomSpeechBubble.SaySomething("EnterVideoRoom");
		videoScroller.Search();
	}

	public void GoToBasicChallenges()
	{
		EnterChallengeMap(ChallengeLocation.firstChallenges);
	}

	public void GoToAdvancedChallenges()
	{
		EnterChallengeMap(ChallengeLocation.advancedChallenges);
	}

	void Update()
	{
		// With dev caching enabled, the C key requests 500 user challenges for hackLocation.
		if (enableDevChallengeCaching && Input.GetKeyDown(KeyCode.C))
		{
			SocialManager.Instance.GetUserChallenges(500, hackLocation, HandleSocialEvents.Instance.gameObject);
		}

		// Reapplies the Arabic or original grade-label position every frame, which overrides any
		// other change to that label's position.
		if (ArabicFixer.IsCurrentLanguageArabic)
		{
			if (whatGradeLabel.transform.localPosition != arabicWhatGradeLabelPosition)
			{
				whatGradeLabel.transform.localPosition = arabicWhatGradeLabelPosition;
			}
		}
		else
		{
			if (whatGradeLabel.transform.localPosition != originalLabelPosition)
			{
				whatGradeLabel.transform.localPosition = originalLabelPosition;
			}
		}
	}

	/// <summary>
	/// Searches only the loaded list and returns the first user challenge that matches all three
	/// keys, or null.
	/// </summary>
	public UserChallenge GetUserChallengeFromChallenges(int userId, int challengeId, string designUid)
	{
		foreach (Challenge challenge in challenges)
		{
			if (challenge.userChallenges.Count > 0)
			{
				foreach (UserChallenge userChallenge in challenge.userChallenges)
				{
					if (userChallenge.userId == userId && userChallenge.challengeId == challengeId && userChallenge.designUID == designUid)
					{
						return userChallenge;
					}
				}
			}
		}
		return null;
	}

	public void GetStartedButtonPressed()
	{
		challengeGetStartedButton.SetActive(false);
		DesignManager.Instance.SetVisibleTab(ReferenceManagerStart.Instance.toolsTabButton);
	}

	public void HideChallengeLoadingIndicators()
	{
		foreach (var cO in challengeObjects)
		{
			cO.SetLoadingState(false);
		}
	}

	/// <summary>
	/// True for curriculum designs whose linked status is complete, pass or fail; waiting, empty or
	/// any other status gives false.
	/// </summary>
	public bool IsMarkedChallenge(DesignInfo design)
	{
		return design.challengeType == (int)Challenge.ChallengeType.curriculum
			&& (design.linkedStatus == Challenge.CompleteStatus || design.linkedStatus == Challenge.PassStatus || design.linkedStatus == Challenge.FailStatus);
	}

	public bool IsPathChallenge(DesignInfo design)
	{
		return design.challengeType == (int)Challenge.ChallengeType.pathAssessment;
	}

	public void BackFromChallengeGallery()
	{
		HomeMenu.Instance.OpenTab(HomeMenu.Instance.challengeTab, false);
	}

	public void ShowTrainingLabPromptHandAfterDelay()
	{
		Invoke("ShowTrainingLabPromptHand", 5);
	}

	void ShowTrainingLabPromptHand()
	{
		IsoWorld.Instance.trainingLabPromptHand.gameObject.SetActive(true);
	}

	/// <summary>
	/// Waits 5 s, then keeps waiting while both the checkpoint and the unlocked-at popup are open.
	/// If the world is visible and the training character has spawned, the character then waves.
	/// </summary>
	public IEnumerator ShowPopupTutorialSoon()
	{
		yield return new WaitForSeconds(5);
		while (checkpointRoot.activeSelf && popupTutorialUnlockedAt.activeSelf)
		{
			yield return null;
		}
		if (IsoWorld.Instance.isoWorldRoot.activeSelf && MECharacterManager.Instance.trainingLabCharacter.HasSpawned)
		{
			MECharacterManager.Instance.trainingLabCharacter.PlayAnimation("Wave");
		}
	}
	
	/// <summary> 
	/// Show the challenge screen. 
	/// </summary> 
	public void ShowChallengeScreen(bool noSearch = false, int challengeId = -1)
	{
		// Ignored while a login or logout is in progress.
		if (SocialManager.Instance.m_bLoggingInOutInProgress)
		{
			return;
		}
		// close user panel and others if they are open
		if (UserSettings.Instance.profileMasterPanel.activeSelf)
		{
			UserSettings.Instance.HideMasterPanel(false, false);
		}
		
		if (ReferenceManagerStart.Instance.freeDesignPanel.activeSelf)
		{
			ReferenceManagerStart.Instance.freeDesignPanel.SetActive(false);
		}
		
		DesignManager.Instance.CloseMultiClassPopup();
		
		AnalyticsManager.Instance.LogScreen("challengeMap");
		
		ReferenceManagerSplash.Instance.home3DSceneBackground.gradientTop = new Color(129f / 255f, 199f / 255f, 197f / 255f);
		ReferenceManagerSplash.Instance.home3DSceneBackground.gradientBottom = new Color(16f / 255f, 174f / 255f, 168f / 255f);
		
		// Both home-screen UI cameras are switched off completely (camera, UICamera and
		// GameObject) before the challenge root's camera and UICamera are enabled.
		ReferenceManagerStart.Instance.uiBarsHomeScreenCamera.enabled = false;
		ReferenceManagerStart.Instance.uiBarsHomeScreenCamera.GetComponent<UICamera>().enabled = false;
		ReferenceManagerStart.Instance.uiBarsHomeScreenCamera.gameObject.SetActive(false);

		ReferenceManagerStart.Instance.homePageCamera.enabled = false;
		ReferenceManagerStart.Instance.homePageCamera.GetComponent<UICamera>().enabled = false;
		ReferenceManagerStart.Instance.homePageCamera.gameObject.SetActive(false);

		rootObject.SetActive(true);
		rootObject.GetComponent<Camera>().enabled = true;
		rootObject.GetComponent<UICamera>().enabled = true;
		
		// Online curriculum asks the server for the path, focused on challengeId when one is
		// given, and passes noSearch so ConfigureChallengeTab does not request it a second time.
		if (currentLocation == ChallengeLocation.curriculumChallenges && SocialManager.Instance.m_bIsConnectedToInternet)
		{
			SocialManager.Instance.GetPathChallenges(HandleSocialEvents.Instance.gameObject, challengeId);
			ConfigureChallengeTab(true);
			return;
		}

		// An explicit challenge id selects its page through GetPageForId, which gives -1 if the id
		// is not in the list; otherwise openPage is used.
		int pageToShow = (challengeId == -1) ? openPage : GetPageForId(challengeId);

		// When this location's list is already loaded and no reply is pending, the page is filled
		// now and challengesFilled is passed so the tab setup does not fill it again. Otherwise
		// ConfigureChallengeTab loads and fills.
		if (currentLocation == currentLoadedChallenges && HandleSocialEvents.Instance.isWaitingForChallenges == false)
		{
			FillChallenges(pageToShow, "", challengeId);
			ConfigureChallengeTab(noSearch, false, true);
		}
		else
		{

			ConfigureChallengeTab(noSearch);
		}		
	}

	public int GetPageForId(int challengeId)
	{
		for (int i = 0; i < challenges.Count; i++)
		{
			if (challenges[i].id == challengeId)
			{
				// Page number for the challenge's list position, the same split as
				// GetChallengesFromPage: with PerPage 6, positions 0..5 give page 1 and 6..11 page 2.
				return Mathf.FloorToInt((float)i / (float)PerPage) + 1;
			}
		}
		return -1;
	}

	/// <summary>
	/// Unlocks the world: ends onboarding if it is active, enables the locked tabs, saves
	/// hasUnlockedWorld, shows the unlock popup and refreshes the buildings if the world is on
	/// screen. skipChoiceScreen makes the next world exit skip the choice screen and queue the new
	/// rooms prompt.
	/// </summary>
	public void UnlockWorld()
	{
		unlockWorld = false;
		skipChoiceScreen = true;
		HomeMenu.Instance.SetUnlockableTabsEnabledState(true);
		// give a congrats popup,
		if (Onboarding.Instance.onboardingActive)
		{
			Onboarding.Instance.CompleteOnboarding();
		}

		SocialManager.Instance.worldAvailableForUser = true;
		SocialManager.Instance.localUserInfo.hasUnlockedWorld = true;
		SocialManager.Instance.localUserInfo.Save();
		string popupTitle = LanguageManager.Instance.GetTextValue("WorldUnlockHeader");
		string popupMessage = LanguageManager.Instance.GetTextValue("WorldUnlockBody");
		PopupManager.Instance.ShowInfoPopup(popupTitle, popupMessage, "OK", null, "", PopupType.message, "", "", true);

		// this is making the user buildings available and the collider prompts
		if (IsoWorld.Instance.isoWorldRoot.activeSelf)
		{
			UpdateBuildingEnabledStates();
		}
		popupTutorialUnlockedAt.SetActive(false);
	}

	public void WorldButtonPressed()
	{
		// skipChoiceThisTime is true inside a training-lab room (basic, advanced or video) for
		// users in the Unlocked onboarding phase, or at level 3 and above outside onboarding.
		// Example: a level 4 user in the video room returns to the choice screen with the video
		// door animated.
		bool skipChoiceThisTime;
		if (Onboarding.Instance.onboardingActive)
		{
			skipChoiceThisTime = Onboarding.Instance.phase == Onboarding.Phase.Unlocked && (currentLocation 
				==  ChallengeLocation.firstChallenges || currentLocation 
				==  ChallengeLocation.advancedChallenges || currentLocation == ChallengeLocation.videoRoom);
		}
		else
		{
			skipChoiceThisTime = UserSettings.Instance.userLevel >= 3 && ((currentLocation == ChallengeLocation.firstChallenges)
			                                                              	|| (currentLocation == ChallengeLocation.advancedChallenges) || (currentLocation == ChallengeLocation.videoRoom));
		}

		// skipChoiceScreen, set by UnlockWorld, overrides the return, so the first exit after
		// unlocking goes to the world.
		if (!skipChoiceScreen && skipChoiceThisTime)
		{
			HideMoreTags();
			OpenChallengeChoice(currentLocation);
		}
		else
		{
			if(AnalyticsManager.Instance.loggedFirstAction == false)
			{
				AnalyticsManager.Instance.LogEvent("User:FirstAction:OpenWorld");
				AnalyticsManager.Instance.loggedFirstAction = true;
			}

			// With a notification selected, the world button opens the messages panel on the
			// profile instead of the world.
			if (NotificationsManager.Instance.messageScroller.selectedNotification)
			{
				rootObject.SetActive(false);
				ClearChallenges(); // otherwise when the user saves an edited design that they came to from the TV, things get confused.
				HomeMenu.Instance.SilentlySelectTab(HomeMenu.Instance.meTab);
				UserSettings.Instance.OnShowProfileMasterPanelClicked(false);
				UserSettings.Instance.buttonMessages.OnClick();
				currentLoadedChallenges = ChallengeLocation.firstChallenges;
			}
			else
			{						
				AnalyticsManager.Instance.LogEvent("Challenge:World:Open", 1f);
				ExitChallengeMap();
			}
		}
	}

	/// <summary>
	/// Closes any playing movie and the tag overlay before hiding the root, so neither stays
	/// visible after the challenge screen.
	/// </summary>
	public void HideChallengeScreen()
	{
		HelpManager.Instance.CloseMoviePanel();
		HideMoreTags();
		rootObject.SetActive(false);
		advancedTagsFlow.gameObject.SetActive(false);
	}

	private bool ChallengeExists(int challengeId)
	{
		foreach (Challenge challenge in challenges)
		{
			if (challenge.id == challengeId)
			{
				return true;
			}
		}

		return false;
	}

	// the design UID will be in the user challenges. But not the design... because you're loading other users' designs
	public Challenge GetChallengeByDesignId(string designUID)
	{		
		// Matches each loaded challenge's user design UID and returns the first match, or null.
		foreach (Challenge challenge in challenges)
		{
			if (challenge.UserDesignUID == designUID)
			{
				return challenge;
			}
		}

		return null;
	}

	// The object may have been fetched a while ago, but the current state is determined by the info just updated in GetLevels
	public ChallengeObject GetChallengeObjectById(int id)
	{
		// Null slots and slots without a challenge are logged and skipped instead of throwing.
		foreach (ChallengeObject obj in challengeObjects)
		{
			if (obj == null)
			{
				Debug.LogWarning("NULL challengeObject?");
				continue;
			}
			if (obj.challenge == null)
			{
				Debug.LogWarning("NULL challengeObject.challenge?");
				continue;
			}
			if (obj.challenge.id == id)
			{
				return obj;
			}
		}
		return null;
	}

	/// <summary>
	/// Looks in the loaded list first and then in every challenge ever parsed, so challenges from
	/// other locations can still be found.
	/// </summary>
	public Challenge GetChallengeById(int challengeId)
	{
		foreach (Challenge challenge in challenges)
		{
			if (challenge.id == challengeId)
			{
				return challenge;
			}
		}

		if (allParsedChallenges.ContainsKey(challengeId))
		{
			return allParsedChallenges[challengeId];
		}

		return null;
	}

	/// <summary>
	/// An unknown id counts as incomplete.
	/// </summary>
	public bool IsChallengeComplete(int challengeId)
	{
		var challenge = GetChallengeById(challengeId);
		return challenge != null && IsChallengeComplete(challenge);
	}

	/// <summary>
	/// Completion here means the user owns at least one design linked to the challenge; the
	/// challenge's Status is not checked.
	/// </summary>
	public bool IsChallengeComplete(Challenge challenge)
	{
		return GetNewestDesignForChallenge(challenge) != null;
	}

	// matches dataUsage.dataUsageDesigns behaviour
	public DesignInfo GetNewestDesignForChallenge(Challenge challenge)
	{
		// Keeps the design with the latest modification date. Ties keep the first one seen, and a
		// design dated DateTime.MinValue is never picked because the comparison is strict.
		DesignInfo latestDesign = null;
		DateTime latestModificationDate = DateTime.MinValue;
		foreach (var design in DesignManager.Instance.ownedDesigns.Values)
		{
			if (design.linkedId == challenge.id && design.modificationDate > latestModificationDate)
			{
				latestDesign = design;
				latestModificationDate = design.modificationDate;
			}
		}

		return latestDesign;
	}

	/// <summary>
	/// Requests the training lab challenge and waits frame by frame until HandleReplies clears the
	/// flag. It then plays trainingLabChallenge if that field is set.
	/// </summary>
	public IEnumerator GetTrainingLabChallenge()
	{
		_gettingCustomChallenge = true;
		SocialManager.Instance.GetTrainingLabChallenge(gameObject);
		while (_gettingCustomChallenge)
		{
			yield return null;
		}
		if (trainingLabChallenge != null)
		{
			GameBrowser.Instance.PlayGame(trainingLabChallenge);
		}
	}

	/// <summary>
	/// Only waits for the reply; HandleReplies stores the parsed challenge in customChallenges.
	/// </summary>
	public IEnumerator GetCustomChallenge(int challengeId)
	{
		_gettingCustomChallenge = true;
		SocialManager.Instance.GetCustomChallenge(challengeId, gameObject);
		while (_gettingCustomChallenge)
		{
			yield return null;
		}
	}

	public DesignInfo GetDesignForCustomChallenge(int challengeId)
	{		
		foreach (DesignInfo design in DesignManager.Instance.ownedDesigns.Values)
		{
			if (design.challengeType == (int)Challenge.ChallengeType.custom && design.linkedId == challengeId)
			{
				return design;
			}
		}
		return null;
	}

	/// <summary>
	/// Adds a challenge to the challenge list.
	/// </summary>
	/// <param name="challenge">Challenge.</param>
	public void AddChallenge(int idx, Challenge challenge)
	{
		// Duplicate ids are ignored, so reloading the same list does not grow it.
		if (ChallengeExists(challenge.id))
		{
			return;
		}
		challenge.idx = idx;

		// ensure that challenges list order matches idx
		if (idx > challenges.Count - 1)
		{
			challenges.Add(challenge);
		}
		else
		{
			challenges.Insert(idx, challenge);
		}
	}

	/// <summary>
	/// Empties the list and every slot, forgets the active challenge and pending pages, and stops
	/// waiting for a challenge reply so FillChallenges can run again.
	/// </summary>
	public void ClearChallenges()
	{
		challenges.Clear();
		foreach (ChallengeObject c in challengeObjects)
		{
			c.Clear();
		}
		activeChallenge = null;
		fetchingPages.Clear();

		HandleSocialEvents.Instance.isWaitingForChallenges = false;
	}

	/// <summary>
	/// Parses and appends each entry; ParseChallenge also records each one in allParsedChallenges.
	/// </summary>
	public void AddIsoChallenges(Dictionary<string, object>[] isoChallengesArray)
	{
		foreach (Dictionary<string, object> challenge in isoChallengesArray)
		{
			var isoChallenge = ParseChallenge(challenge);
			
			isoChallenges.Add(isoChallenge);
		}

	}

	/// <summary>
	/// The rocket ship challenge is the first competition challenge MakerAssets returns, compared
	/// by id.
	/// </summary>
	public bool IsRocketShipChallenge(Challenge challenge)
	{
		return GetRocketShipChallenge().id == challenge.id;
	}

	public Challenge GetRocketShipChallenge()
	{
		return MakerAssets.Instance.GetChallenges((int)Challenge.ChallengeType.competition)[0];
	}

	/// <summary>
	/// Builds a Challenge from a server dictionary whose values arrive as strings. id, title,
	/// description, sub_title and module are read without a key check, so a reply missing any of
	/// them throws; numeric fields go through int.Parse. The result replaces any earlier entry for
	/// the same id in allParsedChallenges.
	/// </summary>
	public Challenge ParseChallenge(Dictionary<string, object> challenge)
	{
		Challenge newChallenge = new Challenge();

		newChallenge.id = int.Parse((string)challenge["id"]);
		// A missing challenge_type defaults to competition.
		newChallenge.challengeType = challenge.ContainsKey ("challenge_type") ? (Challenge.ChallengeType)int.Parse((string)challenge["challenge_type"]) : Challenge.ChallengeType.competition;
		newChallenge.title = (string)challenge["title"];
		newChallenge.description = (string)challenge["description"];

		string subTitleRaw = (string)challenge["sub_title"];

		// if the string contains a "\\n" in it then when it's saved down to the PlayerPrefs this turns it into a "\\" and an "n" instead of a "\n". To fix this we have to replace that string here. 
		subTitleRaw = subTitleRaw.Replace("\\n", "\n");

		newChallenge.subtitle = subTitleRaw;
		
		newChallenge.module = (EnuDesignType)int.Parse((string)challenge["module"]);

		// hidden is true only for the exact string t.
		newChallenge.hidden = challenge.ContainsKey("hidden") && (string)challenge ["hidden"] == "t";
	
		if (challenge.ContainsKey("reward_type"))
		{
			newChallenge.rewardType = (Challenge.RewardType)int.Parse((string)challenge["reward_type"]);
		}

		if (challenge.ContainsKey("reward_value"))
		{
			newChallenge.rewardValue = (string)challenge["reward_value"];
		}

		// design_uid is the templateDesignUID and is the one that will be loaded from in ch editor mode or the one to copy if create mode
		newChallenge.templateDesignUID = challenge.ContainsKey("design_uid") && challenge["design_uid"] != null ? (string)challenge["design_uid"] : string.Empty;

		// "top_url" is generally the design thumbnail bitmap url. But top is a sad name so we rendered it as thumbnail instead
		newChallenge.topDesignThumbUrl = challenge.ContainsKey("top_url") && challenge["top_url"] != null ? (string)challenge["top_url"] : string.Empty;

		// "url" is the points to the video player url
		newChallenge.url = challenge.ContainsKey("url") && challenge["url"] != null ? (string)challenge["url"] : string.Empty;

		// englishTitle falls back to the localised title. ShowPopupsWhenLoaded and the special
		// editor cases look things up by it.
		newChallenge.englishTitle = challenge.ContainsKey("english_title") && challenge["english_title"] != null ? (string)challenge["english_title"] : newChallenge.title;

		if (challenge.ContainsKey("completes") && challenge["completes"] != null)
		{
			newChallenge.completes = int.Parse((string)challenge["completes"]);
		}

		if (challenge.ContainsKey("rate_count") && challenge["rate_count"] != null)
		{
			newChallenge.rateCount = int.Parse((string)challenge["rate_count"]);
		}

		if (challenge.ContainsKey("rate_sum") && challenge["rate_sum"] != null)
		{
			newChallenge.rateSum = int.Parse((string)challenge["rate_sum"]);
		}

		if (challenge.ContainsKey("my_rating") && challenge["my_rating"] != null)
		{
			newChallenge.myRating = int.Parse((string)challenge["my_rating"]);
		}

		// used in competition and advanced
		if (challenge.ContainsKey("shares"))
		{
			newChallenge.shares = int.Parse((string)challenge["shares"]);
		}

		// used in custom challenges to see who made the challenge
		if (challenge.ContainsKey("username"))
		{
			newChallenge.authorName = (string)challenge["username"];
		}

		// used in custom challenges
		if (challenge.ContainsKey("author_id") && challenge["author_id"] != null)
		{
			newChallenge.authorId = int.Parse((string)challenge["author_id"]);
		}

		// actually used in custom challenges to signify the users' personal best.
		if (challenge.ContainsKey("my_best_time") && challenge["my_best_time"] != null)
		{
			newChallenge.bestScore = int.Parse((string)challenge["my_best_time"]);
		}

		// used in custom challenges
		if (challenge.ContainsKey("difficulty") && challenge["difficulty"] != null)
		{
			newChallenge.difficulty = int.Parse((string)challenge["difficulty"]);
		}

		// used in negative curriculum challenges (negative numbers not possible with 'order')
		if (challenge.ContainsKey("curriculum_level") && challenge["curriculum_level"] != null)
		{
			newChallenge.curriculumLevel = int.Parse((string)challenge["curriculum_level"]);
		}

		if (challenge.ContainsKey("runs"))
		{
			newChallenge.runs = int.Parse((string)challenge["runs"]);
		}

		// inherit_design_from_id is parsed only when it is a string, so a null or non-string value
		// leaves the Challenge default.
		if (challenge.ContainsKey("inherit_design_from_id") && challenge["inherit_design_from_id"] is string)
		{
			newChallenge.inheritDesignFromId = int.Parse((string)challenge["inherit_design_from_id"]);
		}

		// Only game challenges read accuracy, and only quiz challenges read the quiz fields.
		if (newChallenge.challengeType == Challenge.ChallengeType.game)
		{
			if (challenge.ContainsKey("accuracy") && challenge["accuracy"] != null)
			{
				newChallenge.accuracy = int.Parse((string)challenge["accuracy"]);
			}
		}
		else if (newChallenge.challengeType == Challenge.ChallengeType.quiz)
		{
			if (challenge.ContainsKey("quiz_score") && challenge["quiz_score"] != null)
			{
				newChallenge.quizScore = int.Parse((string)challenge["quiz_score"]);
			}
			if (challenge.ContainsKey("quiz_questions") && challenge["quiz_questions"] != null)
			{
				newChallenge.quizQuestions = int.Parse((string)challenge["quiz_questions"]);
			}
		}

		if (challenge.ContainsKey("bestTimes"))
		{
			// Entries fill bestScores in order, so bestScores must already have room for every
			// entry in the array.
			var bestTimesArr = (Dictionary<string, object>[])challenge["bestTimes"];
			int i = 0;
			foreach (var bestTime in bestTimesArr)
			{
				newChallenge.bestScores[i] = new BestScore((string)bestTime["username"], int.Parse((string)bestTime["best_time_ms"]));
				i++;
			}
		}

		if (challenge.ContainsKey("created_at"))
		{
			DateTime creationDate = DateTime.MaxValue;

			// Parsed creation times are marked UTC without conversion; an unparsable value becomes
			// the current UTC time.
			if (DateTime.TryParse((string)challenge["created_at"], out creationDate))
			{
				newChallenge.creationDate = DateTime.SpecifyKind(creationDate, DateTimeKind.Utc);
			}
			else
			{
				newChallenge.creationDate = DateTime.UtcNow;
			}
		}

		// curriculum_info is read only when it is not a string. Entries lacking short_name or
		// description are logged key by key and skipped.
		if (challenge.ContainsKey("curriculum_info")&&  !(challenge["curriculum_info"].GetType() == "".GetType()))
		{
			var curricumInfoArr = (Dictionary<string, object>[])challenge["curriculum_info"];
			newChallenge.curriculumInfo = new List<ChallengeCurriculumInfo>();

			for (int i = 0; i < curricumInfoArr.Length; i++)
			{
				if (curricumInfoArr[i].ContainsKey("short_name") && curricumInfoArr[i].ContainsKey("description"))
				{
					var parentCurriculumID = int.Parse((string)curricumInfoArr[i]["parent_curriculum_id"]);
					ChallengeCurriculumInfo curriculumInfo = new ChallengeCurriculumInfo((string)curricumInfoArr[i]["short_name"], (string)curricumInfoArr[i]["description"], parentCurriculumID);
					newChallenge.curriculumInfo.Add(curriculumInfo);
				}
				else
				{
					Debug.LogWarning("Curriculum has wrong keys: ");

					foreach (var key in curricumInfoArr[i].Keys)
					{
						Debug.Log("    " + i + "," + key + ": " + (curricumInfoArr[i][key] == null ? "NULL" : curricumInfoArr[i][key].ToString()));
					}
				}
			}
		}

		// parse content / localisation buffer. [Parse function can be extracted into common code as nearly exactly the same in BusManager and here]
		if (challenge.ContainsKey("content"))
		{
			string lines = (string)challenge["content"];
			if (!String.IsNullOrEmpty(lines))
			{
				// Each non-empty line is key,text. Splitting at the first comma only keeps commas
				// inside the text, so the line title,Hello, world gives key title and text "Hello,
				// world". Escaped newlines in the text become real ones, a line without a comma is
				// logged, and a key repeated in one buffer throws from Dictionary.Add.
				var split = lines.Split('\n');
				var contentLocalisations = new Dictionary<string, string>();
				foreach (var line in split)
				{
					if (String.IsNullOrEmpty(line))
					{
						continue;
					}
					var contentPair = line.Split(new char[] { ',' }, 2); // only split once incase comma is used in content

					if (contentPair.Length == 2)
					{
						var key = contentPair[0].Trim();
						var content = contentPair[1].Replace("\\n", "\n");
						contentLocalisations.Add(key, content);
					}
					else
					{
						Debug.Log("Localisation format incorrect for challenge " + newChallenge.id + " line: " + line);
					}
				}
				newChallenge.contentLocalisations = contentLocalisations;
			}
		}

		// keep a list of every challenge ever downloaded for quick lookup (i.e. at reward screen)
		if (!allParsedChallenges.ContainsKey(newChallenge.id))
		{
			allParsedChallenges.Add(newChallenge.id, newChallenge);
		}
		else
		{
			allParsedChallenges[newChallenge.id] = newChallenge;
		}

		return newChallenge;
	}

	/// <summary>
	/// Creates a local user-challenge record for the logged-in user, marked synced, with creation
	/// time now and the given update time. It saves the record, then attaches it to the challenge.
	/// </summary>
	public void CreateLocalUserChallenge(Challenge challenge, string designUID, string status, DateTime updatedAt, int score = 0, int score2 = 0, int score3 = 0)
	{
		UserChallenge localUserChallenge = new UserChallenge();
		localUserChallenge.userId = SocialManager.Instance.m_nUserID;
		localUserChallenge.challengeId = challenge.id;
		localUserChallenge.designUID = designUID;
		localUserChallenge.status = status;
		localUserChallenge.isSynced = true;

		localUserChallenge.createdAt = DateTime.Now;
		localUserChallenge.updatedAt = updatedAt;
		localUserChallenge.score = score;
		localUserChallenge.score2 = score2;
		localUserChallenge.score3 = score3;

		localUserChallenge.Save();

		challenge.userChallenges.Add(localUserChallenge);
	}

	/// <summary>
	/// Merges one server user-challenge row into the local records. Rows with neither a status nor
	/// a design UID, or without uc_updated_at, are ignored. An existing local record takes the
	/// server status only when the server time is more than 5 s newer, and is attached once;
	/// otherwise a new local record is created.
	/// </summary>
	public void ParseUserChallenges(Dictionary<string, object> data, Challenge challenge)
	{
		string userChallengeStatus = (string) data["status"];
		string userDesignUID = data.ContainsKey("user_design_uid") && data["user_design_uid"] != null ? (string) data["user_design_uid"] : string.Empty;

		if (userChallengeStatus != "" || userDesignUID != "")
		{
			if (data.ContainsKey("uc_updated_at") && data["uc_updated_at"] != null)
			{
				DateTime updatedAt = DateTime.MaxValue;
				DateTime serverUpdatedAt;
				if (DateTime.TryParse((string)data["uc_updated_at"], out updatedAt))
				{
					// Server times are read as UTC and converted to local time so they compare
					// with local updatedAt; an unparsable value counts as now.
					serverUpdatedAt = DateTime.SpecifyKind(updatedAt, DateTimeKind.Utc).ToLocalTime();
				}
				else
				{
					serverUpdatedAt = DateTime.Now;
				}

				// The lookup uses the challenge's current UserDesignUID, while a new record is
				// created with the row's user_design_uid.
				UserChallenge localUserChallenge = MakerAssets.Instance.GetLocalUserChallenge(SocialManager.Instance.m_nUserID, challenge.id, challenge.UserDesignUID);
				
				if (localUserChallenge != null)
				{
					// Only override if greater than 5 seconds difference, in case the user has just completed a challenge and the reward is still being fetched from the server
					if (serverUpdatedAt > localUserChallenge.updatedAt.AddSeconds(5.0))
					{
						localUserChallenge.isSynced = true;
						localUserChallenge.updatedAt = serverUpdatedAt;
						localUserChallenge.status = userChallengeStatus;
						localUserChallenge.Save();
					}
					
					//Check if userChallenge already exists and only add if not
					bool alreadyParsed = false;
					foreach (UserChallenge userChallenge in challenge.userChallenges)
					{
						if (localUserChallenge.designUID == userChallenge.designUID
						    && localUserChallenge.userId == userChallenge.userId
						    && localUserChallenge.challengeId == userChallenge.challengeId)
						{
							alreadyParsed = true;
						}
					}
					
					if (!alreadyParsed)
					{
						challenge.userChallenges.Add(localUserChallenge);
					}
				}
				else
				{
					CreateLocalUserChallenge(challenge, userDesignUID, userChallengeStatus, serverUpdatedAt);
				}
			}
		}
	}

	/// <summary>
	/// Fills in the challenges with the specified page. If none specified, finds
	/// the appropriate page to fetch (if CurrentChallenge is set it will
	/// display the page containing that challenge, otherwise it will show the 
	/// last one completed). This is called again once we know the user's progress.
	/// </summary>
	/// <param name="page">The page to show the challenges from.</param>
	public void FillChallenges(int page = -1, string designUID = "", int challengeId = -1)
	{
		// Returns at once while a challenge reply is pending; ClearChallenges and
		// SetOfflineChallengeData release this wait.
		if(HandleSocialEvents.Instance.isWaitingForChallenges == true)
		{
			return;
		}
		int idOfChallengeToShow = -1;

		// The challenge to centre on is the explicit id first, then the challenge linked to the
		// given design.
		if (challengeId != -1)
		{
			idOfChallengeToShow = challengeId;	
		}
		else if (designUID != "")
		{
			int linkedId = DesignManager.Instance.GetDesign(designUID).linkedId;
			idOfChallengeToShow = linkedId;
		}

		// The current challenge is the one whose idx equals numCompleted, which is the next one to
		// do.
		Challenge currentChallenge = challenges.FirstOrDefault(s => s.idx == numCompleted);

		// With no page and no target given, the page follows progress: numCompleted 7 with PerPage
		// 6 gives 1 + 7 / 6 = 2 by integer division, and openPage is updated to match. A missing
		// page otherwise falls back to openPage.
		if (page == -1 && idOfChallengeToShow == -1 && currentChallenge != null)
		{
			page = 1 + numCompleted / PerPage;
			openPage = page;
		}
		else if (page == -1)
		{
			page = openPage;
		}

		// endOfPage is the first idx on the page and start is one past the last: page 2 with
		// PerPage 6 gives 6 and 12.
		int start = PerPage * page;
		int endOfPage = start - PerPage;

		// if we didn't fetch any new information about the current challenge
		// we should display the page with the last completed... currentchallenge is only set
		// once we've downloaded new info about the challenge
		if (currentChallenge == null && challenges.Count > 0)
		{
			// Without a current challenge, the list entry at the page's first position stands in,
			// or the first entry when that position lies past the end of the list.
			if (endOfPage < challenges.Count)
			{
				currentChallenge = challenges[endOfPage];
			}
			else
			{
				currentChallenge = challenges[0];
			}
		}

		// We didn't set a specific challenge id at the top, but we need to know
		// whether we should show a new challenge or not. If complete, assume not
		// (otherwise we would have set that challenge already), instead, show the next challenge.
		if (idOfChallengeToShow == -1 && currentChallenge != null && currentChallenge.newlyCompleted)
		{
			// A newly completed current challenge sends the view to the challenge whose id is one
			// higher.
			idOfChallengeToShow = currentChallenge.id + 1;
		}

		Debug.Log("CurrentChallenge is " + (currentChallenge != null ? currentChallenge.title + "(" + currentChallenge.englishTitle + ")" : "null") + " and id to show is " + idOfChallengeToShow);

		List<Challenge> challengesForPage = GetChallengesFromPage(page);

		// An empty page leaves the slots untouched, so a later reply can fill them.
		if (challengesForPage.Count == 0)
		{
			Debug.Log("challenges don't contain page " + page + "? maybe still fetching...");
			return;
		}
		else
		{
			Debug.Log("filling challenge page " + page + " with " + challengesForPage.Count + " challenges. Object count " + challengeObjects.Length);
		}

		firstPagePanel.SetActive(page == 1);
		previousPagePanel.SetActive((page > 1));

		bool noMoreChallengesToShow = true;
		// Goes through every slot. Filled slots get a challenge; on the daily map, the slot just
		// after the last challenge becomes a countdown to the next UTC midnight; all remaining
		// slots are hidden along with their paths.
		for (int i = 0; i < PerPage; i++)
		{
			if (i <= challengeObjects.Length - 1 
				&& i < challengesForPage.Count)
			{
				challengeObjects[i].gameObject.SetActive(true);
				challengeObjects[i].SetValues(challengesForPage[i]);
				
				// hide the path for the last challenge if it's not the last on the page and not daily
				if (currentLocation != ChallengeLocation.dailyChallenges && i == challengesForPage.Count - 1 && i != PerPage - 1)
				{
					challengeObjects[i].GetNextPathParent.gameObject.SetActive(false);
				}
			}
			else if (currentLocation == ChallengeLocation.dailyChallenges && i == challengesForPage.Count) // show the countdown
			{
				challengeObjects[i].gameObject.SetActive(true);
				challengeObjects[i].SetToDailyCountdown();
				challengeObjects[i].SetCountdown(DateTime.UtcNow.Date.AddDays(1));
				noMoreChallengesToShow = false;
			}
			else
			{
				challengeObjects[i].gameObject.SetActive(false);
				challengeObjects[i].GetNextPathParent.gameObject.SetActive(false);
				noMoreChallengesToShow = false;
			}
		}

		// noMoreChallengesToShow stays true only when every slot held a challenge. It then becomes
		// whether the page's last challenge is already completed, that is, its idx is below
		// numCompleted.
		if (noMoreChallengesToShow)
		{
			noMoreChallengesToShow = (challengesForPage[challengesForPage.Count-1].idx < numCompleted); // current challenge is completed
	}		

		// The next-page button appears unless this page holds the list's last challenge. Its
		// shield covers it unless the page is full and its last challenge is completed.
		nextPageButton.SetActive(!challengesForPage.Contains(challenges[challenges.Count - 1]));
		nextPageButtonShield.SetActive(!noMoreChallengesToShow && nextPageButton.activeSelf);

		DeselectChallengeObjects();
		
		// Centring goes to the explicit target first. Otherwise it goes to the current challenge
		// when numCompleted falls on this page, for example numCompleted 8 on page 2 with PerPage
		// 6, since 6 ≤ 8 < 12, and that slot is also highlighted.
		if (idOfChallengeToShow != -1)
		{
			CenterOnChallengeObject(idOfChallengeToShow);
		}
		else if (currentChallenge != null && numCompleted >= endOfPage && numCompleted < start)
		{
			_centeringOn = GetChallengeObjectById(currentChallenge.id);
			if (_centeringOn != null)
			{
				Debug.Log("active challenge on this page.... centering on " + _centeringOn.name + " (" + _centeringOn.transform.GetSiblingIndex() + ")");
				StartCoroutine(StartCenterOnChild(_centeringOn.transform));
				_centeringOn.SetHighlightedState(true);
			}
		}

		// The path status dots and flags are refreshed after every fill.
		ShowPathStatus();
	}

	/// <summary>
	/// Feedback comes only from the list's last challenge, when it is a path assessment whose user
	/// challenge carries an assessment; escaped newlines are turned into real ones. Anything else
	/// gives an empty string.
	/// </summary>
	public string GetPathFeedback()
	{
		if (challenges.Count > 0 &&
		    challenges[challenges.Count -1].challengeType == Challenge.ChallengeType.pathAssessment &&
		    challenges[challenges.Count - 1].UserChallenge != null &&
		    challenges[challenges.Count - 1].UserChallenge.assessment != null)
		{
			return challenges[challenges.Count - 1].UserChallenge.assessment.Feedback.Replace("\\n", "\n");
		}
		else
		{
			return String.Empty;
		}
	}

	/// <summary>
	/// Handler for the feedback button. The popup inserts the feedback at &lt;arg&gt;, or shows the
	/// no-feedback message when there is none.
	/// </summary>
	private void ShowTeacherFeedback()
	{
		string feedbackText = GetPathFeedback();
		if (!String.IsNullOrEmpty(feedbackText))
		{
			PopupManager.Instance.ShowInfoPopup(LanguageManager.Instance.GetTextValue("ChallengePathPassedTitle"), LanguageManager.Instance.GetTextValue("ChallengePathPassedMessage").Replace("<arg>", feedbackText), LanguageManager.Instance.GetTextValue("ButtonOk"), gameObject, "", PopupType.message);
		}
		else
		{
			PopupManager.Instance.ShowInfoPopup(LanguageManager.Instance.GetTextValue("ChallengePathPassedTitle"), LanguageManager.Instance.GetTextValue("ChallengePathPassedMessageNoFeedback"), LanguageManager.Instance.GetTextValue("ButtonOk"), gameObject, "", PopupType.message);
		}
	}

	/// <summary>
	/// Draws the path progress bar by the header: one dot per loaded challenge, coloured against
	/// numCompleted, plus a label, flag and confetti chosen from the last challenge's status. The
	/// UI is instantiated once from Resources, and its parts are found by name.
	/// </summary>
	public void ShowPathStatus()
	{
		// Converts the screen's bottom-right corner into the header parent's space; only its x is
		// used to place the bar.
		var ownerPosition = headerLabel.transform.parent.worldToLocalMatrix.MultiplyPoint(ReferenceManagerSplash.Instance.fullScreenBottomRight.position);

		if (_pathStatusTable == null)
		{
			if (_pathStatusUIPrefab == null)
			{
				_pathStatusUIPrefab = Resources.Load("Prefabs/PathStatusUI") as GameObject;
			}

			if (_pathStatusDotPrefab == null)
			{
				_pathStatusDotPrefab = Resources.Load("Prefabs/PathStatusDot") as GameObject;
			}

			_pathStatusUI = Instantiate(_pathStatusUIPrefab, headerLabel.transform.parent, false);
			_pathStatusTable = _pathStatusUI.transform.GetComponentInChildren<UITable>();
			_pathStatusLabel = _pathStatusUI.transform.GetComponentInChildren<UILabel>(); 
			_pathStatusCustomFlag = _pathStatusUI.transform.Find("Flag").gameObject;
			_pathStatusFinishFlag = _pathStatusUI.transform.Find("FinishFlag").GetComponent<UISprite>();
			_pathStatusSentIcon = _pathStatusUI.transform.Find("SentIcon").GetComponent<UISprite>();
			_pathStatusButtonFeedback = _pathStatusUI.transform.GetComponentInChildren<UIButton>();
			_pathStatusDots = new List<GameObject>();

			EventDelegate.Set(_pathStatusButtonFeedback.onClick, ShowTeacherFeedback);
		}

		// Dots are rebuilt only when their count differs from the list, and the spacing is then
		// recomputed. For 5 challenges the padding is 0.5 × (348 − 4 × 10) / 4 = 38.5 and the
		// table x is −505.8 − 38.5 = −544.3; with one challenge or none, the spacing is left
		// unchanged.
		if (_pathStatusDots.Count != challenges.Count)
		{
			foreach (GameObject dot in _pathStatusDots)
			{
				Destroy(dot);
			}
			_pathStatusDots.Clear();

			for (int i = 0; i < challenges.Count; i++)
			{
				_pathStatusDots.Add(Instantiate(_pathStatusDotPrefab, _pathStatusTable.transform, false));
			}

			if (challenges.Count > 1)
			{
				_pathStatusTable.padding = new Vector2(0.5f * (348f - (challenges.Count - 1) * 10) / (challenges.Count - 1), 0f);
				_pathStatusTable.transform.localPosition = new Vector3(-505.8f - _pathStatusTable.padding.x, 7f, 0f);
				_pathStatusTable.repositionNow = true;
			}
		}

		// Set to colours
		for (int i = 0; i < challenges.Count; i++)
		{
			UISprite dot = _pathStatusDots[i].GetComponent<UISprite>();

			if (dot != null)
			{
				Color completed_dot_color;
				ColorUtility.TryParseHtmlString("#F27B7D", out completed_dot_color);
				
				Color current_dot_color;
				ColorUtility.TryParseHtmlString("#82BC00", out current_dot_color);

				// Dots before numCompleted take the completed colour, the dot at numCompleted
				// takes the current colour, and the rest are white. With numCompleted 2, dots 0
				// and 1 show as completed and dot 2 as current.
				dot.color = i < numCompleted ? completed_dot_color : i == numCompleted ? current_dot_color : Color.white;
			}
		}

		// Set overall status flag/text
		bool showFeedbackButon = false;
		bool showWellDone = false;
		bool showWaitingForFeedback = false;
		Color statusColor;
		ColorUtility.TryParseHtmlString("#82BC41", out statusColor);

		if (challenges.Count > 0)
		{
			// The label reads in progress while more than the last step remains or the last
			// challenge has no status. Otherwise it reads waiting, well done (pass or complete) or
			// try again, depending on that status; only try again changes the flag colour.
			if (numCompleted < challenges.Count - 1 || challenges[challenges.Count - 1].Status == String.Empty)
			{
				_pathStatusLabel.text = LanguageManager.Instance.GetTextValue("StatusInProgress");
				ColorUtility.TryParseHtmlString("#82BC41", out statusColor);
			}
			else if (challenges[challenges.Count - 1].Status == Challenge.WaitingStatus)
			{
				_pathStatusLabel.text = LanguageManager.Instance.GetTextValue("StatusWaiting");
				showWaitingForFeedback = true;
			}
			else if (challenges[challenges.Count - 1].Status == Challenge.PassStatus || challenges[challenges.Count - 1].Status == Challenge.CompleteStatus)
			{
				_pathStatusLabel.text = LanguageManager.Instance.GetTextValue("StatusWellDone");
				showWellDone = true;
			}
			else if (challenges[challenges.Count - 1].Status == Challenge.FailStatus)
			{
				_pathStatusLabel.text = LanguageManager.Instance.GetTextValue("StatusTryAgain");
				ColorUtility.TryParseHtmlString("#EF3742", out statusColor);
			}

			showFeedbackButon = challenges.Count > 0 &&
			                    challenges[challenges.Count - 1].challengeType == Challenge.ChallengeType.pathAssessment &&
			                    challenges[challenges.Count - 1].UserChallenge != null &&
			                    challenges[challenges.Count - 1].UserChallenge.assessment != null;
		}

		// The bar sits 90 left of the corner when the feedback button shows, and 30 otherwise.
		_pathStatusUI.transform.localPosition = new Vector3(ownerPosition.x - (showFeedbackButon ? 90 : 30), 0, 0);
		_pathStatusButtonFeedback.gameObject.SetActive(showFeedbackButon);

		// Well done shows the finish flag with confetti, waiting shows the sent icon, and every
		// other case tints the custom flag's children whose names start with Flag in the status
		// colour.
		if (showWellDone)
		{
			_pathStatusCustomFlag.gameObject.SetActive(false);
			_pathStatusFinishFlag.gameObject.SetActive(true);
			_pathStatusSentIcon.gameObject.SetActive(false);
			confetti.Play();
		}
		else if (showWaitingForFeedback)
		{
			_pathStatusCustomFlag.gameObject.SetActive(false);
			_pathStatusFinishFlag.gameObject.SetActive(false);
			_pathStatusSentIcon.gameObject.SetActive(true);
			confetti.Stop();
		}
		else
		{
			_pathStatusCustomFlag.gameObject.SetActive(true);
			_pathStatusFinishFlag.gameObject.SetActive(false);
			_pathStatusSentIcon.gameObject.SetActive(false);
			confetti.Stop();

			foreach (Transform child in _pathStatusCustomFlag.transform)
			{
				if (child.name.StartsWith("Flag"))
				{
					child.GetComponent<UISprite>().color = statusColor;
				}
			}
		}
	}

	/// <summary>
	/// Centres on the last slot, which CenterOnChallengeIndex maps to the next page button.
	/// </summary>
	public void CenterOnLastChallenge()
	{
		int lastCenteringOn = challengeObjects.Count() - 1;
		if (lastCenteringOn >= 0)
		{
			CenterOnChallengeIndex(lastCenteringOn);
		}
	}

	///	Centers on the challenge id specified (in the challengeObjects array)
	public void CenterOnChallengeObject(int challengeIdToShow)
	{
		// An id that is on no slot gives IndexOf -1, and nothing moves.
		_centeringOn = GetChallengeObjectById(challengeIdToShow);
		int idx = Array.IndexOf(challengeObjects, _centeringOn);
		
		if (idx != -1)
		{
			CenterOnChallengeIndex(idx);
		}
	}

	/// <summary>
	/// Center on challenge at specified index of challengeObjects array
	/// </summary>
	private void CenterOnChallengeIndex(int idx)
	{
		Transform centerTarget = null;
        // if the index is at the end of the array then the user has reached the end of the page and has unlocked a page of challenges
		if (idx == challengeObjects.Length - 1)
		{
            centerTarget = nextPageButton.transform;
        }
        else
        {
            centerTarget = challengeObjects[idx].transform;
        }
		
		Debug.Log("centering on challenge.... " + centerTarget.name + " (" + centerTarget.GetSiblingIndex() + ")");
		StartCoroutine(StartCenterOnChild(centerTarget)); 
	}

	/// <summary>
	/// Refreshes every slot whose challenge uses the given user design UID by calling
	/// ConfigureToStatus(false).
	/// </summary>
	public void UpdateChallengeStatus(string userDesignUD, string status)
	{
		foreach (var cO in challengeObjects)
		{
			if (cO.challenge != null && cO.challenge.UserDesignUID == userDesignUD)
			{
				Debug.Log("do i need to set status on this challengeObject's challenge...?");
				cO.ConfigureToStatus(false);
			}
		}
	}

	private void DeselectChallengeObjects()
	{
		foreach (ChallengeObject challengeObject in challengeObjects)
		{
			challengeObject.SetHighlightedState(false);
		}
	}

	/// <summary>
	/// Stops the scroll view's spring, waits one frame, then enables the centring component and
	/// centres on the target. CenteredOnChild runs when centring finishes.
	/// </summary>
	private IEnumerator StartCenterOnChild(Transform tr)
	{
		scrollView.StopSpring();

		yield return null;

		uiCenterOnChild.enabled = true;
		uiCenterOnChild.CenterOn(tr);
	}

	/// <summary>
	/// Starts the first slot's challenge unless that slot is still loading.
	/// </summary>
	public void StartHereButtonPressed()
	{
		// this is ugly because of the overloading of parameters for scrolling version
		if (!challengeObjects[0].loadingPanel.activeSelf)
		{
			ChallengeActionButtonPressed(challengeObjects[0]);
		}
	}

	/// <summary>
	/// Runs when centring ends and disables the centring component. If the target was newly
	/// completed, it advances numCompleted unless the next challenge is already unlocked, clears
	/// the flag so this runs once, and plays the unlock animation.
	/// </summary>
	private void CenteredOnChild()
	{
		uiCenterOnChild.enabled = false;
		if (_centeringOn != null && _centeringOn.challenge != null && _centeringOn.challenge.newlyCompleted)
		{
			if (!_centeringOn.IsNextUnlocked)
			{
				numCompleted++;
			}
			_centeringOn.challenge.newlyCompleted = false;
			_unlockCoroutine = StartCoroutine(CompleteChallenge(_centeringOn));
		}
	}

	/// <summary>
	/// Unlock animation for a slot. It punches each path segment 0.1 s apart with rising pitch
	/// (segment 0 at 0.8, segment 3 at 0.95), then either reveals the next page button when this is
	/// the last slot, or unlocks and highlights the next slot. It ends by refreshing the path
	/// status.
	/// </summary>
	private IEnumerator CompleteChallenge(ChallengeObject challengeObject)
	{
		int idx = Array.IndexOf(challengeObjects, challengeObject);

		challengeObject.SetHighlightedState(false);

		int i = 0;
		foreach (Transform t in challengeObject.GetNextPathParent)
		{
			var parentUI = t.gameObject.GetComponent<UISprite>();
			parentUI.color = Color.white;
			iTween.PunchScale(t.gameObject, iTween.Hash("amount", Vector3.one * 1.5f, "time", 1f));
			MasterAudio.PlaySoundAndForget("MeshPopIn", 1, 0.8f + (i * 0.05f), 0f, null);
			i++;
			yield return new WaitForSeconds(0.1f);
		}
		
		if (idx == challengeObjects.Length - 1)
		{
			Debug.Log("detected the last challenge on this page... unlocking next page button");
			nextPageButtonShield.SetActive(false);
			MasterAudio.PlaySoundAndForget("MeshPopIn", 1, 0.8f + (challengeObject.GetNextPathParent.childCount * 0.05f), 0f, null);
			iTween.PunchScale(nextPageButton, iTween.Hash("amount", Vector3.one * 0.5f, "time", 1f));
		}
		else
		{
			Debug.Log("unlocking challengeobject at idx " + idx);
			challengeObjects[idx + 1].lockedPanel.SetActive(false);
			challengeObjects[idx + 1].SetHighlightedState (true);
			if (challengeObjects[idx + 1].iconShields)
			{
				challengeObjects[idx + 1].iconShields.SetActive(false);
			}
			MasterAudio.PlaySoundAndForget("LuckyDipJingle");
			iTween.PunchScale(challengeObjects[idx + 1].gameObject, iTween.Hash("amount", Vector3.one * 0.25f, "time", 1.5f));
		}

		ShowPathStatus();
	}

	/// <summary>
	/// Checks the page slots, not the challenges list, for a challenge with the same id.
	/// </summary>
	private bool ChallengeExists(Challenge challenge)
	{
		foreach (ChallengeObject o in challengeObjects)
		{
			if (o.challenge.id == challenge.id)
			{
				return true;
			}
		}

		return false;
	}

	private List<Challenge> GetChallengesFromPage(int page)
	{
		// Page p covers idx (p − 1) × PerPage through that plus PerPage − 1, sorted by idx; page 2
		// with PerPage 6 covers idx 6 to 11. During the two curriculum intro phases a dummy
		// challenge is put first.
		var startIdx = ((page - 1) * PerPage);
		var endIdx = startIdx + (PerPage - 1);

		List<Challenge> result = 
			(from s in challenges where s.idx >= startIdx && s.idx <= endIdx orderby s.idx select s).ToList();

		// prepend the fake curriculum or ...
		if (Onboarding.Instance.phase == Onboarding.Phase.CurriculumIntro ||
			Onboarding.Instance.phase == Onboarding.Phase.WaitingForCurriculum)
		{
			// make sure nothing occupies idx 0, or the dummy challenge will be duplicated. The whole
			// list moves up one, once: a later call finds idx 0 free and leaves the list as it is.
			if (challenges.Exists(s => s.idx == 0))
			{
				foreach (var challenge in challenges)
				{
					challenge.idx += 1;
				}
			}

			// onboarding -> curriculum is such a rare occurrence that it's fine for it to be rather complicated
			var dummyChallenge = Onboarding.Instance.GetDummyCurriculumChallenge();
			if (dummyChallenge != null)
			{
				result.Insert(0, dummyChallenge);
				// Drops the last entry when the dummy takes the page over its size; moved up one,
				// that challenge opens the next page.
				if (result.Count > PerPage)
				{
					result.RemoveAt(result.Count - 1);
				}
			}
			else
			{
				// just try getting the daily again...
				SocialManager.Instance.GetCustomChallenge(Onboarding.Instance.practiceChallengeId, HandleSocialEvents.Instance.gameObject);
			}
		}
		
		return result;
	}

	/// <summary>
	/// Offline, with no local challenges for the next page, this shows the offline popup and stays
	/// put. Otherwise it stops any unlock animation, clears the slots, advances openPage, fills
	/// that page if it has challenges and resets the scroll position.
	/// </summary>
	public void NextPageButtonPressed()
	{
		Debug.Log("TODO: some way to know if we're on the last page of challenges to prevent showing next page button");
		AnalyticsManager.Instance.LogEvent("Challenge:Button:NextPage");
		if (_unlockCoroutine != null)
		{
			StopCoroutine(_unlockCoroutine);
		}
		
		if (!SocialManager.Instance.m_bIsConnectedToInternet && (GetChallengesFromPage(openPage+1).Count == 0))
		{
			LanguageManager lm = LanguageManager.Instance;
			PopupManager.Instance.ShowInfoPopup(lm.GetTextValue("CategoryOffline"), lm.GetTextValue("PopupContentOfflineChallengePage"), lm.GetTextValue("ButtonOk"), null, "", PopupType.message);
		}
		else
		{
			foreach (var cO in challengeObjects)
			{
				cO.Clear();
			}
			
			openPage++;
			
			if (GetChallengesFromPage(openPage).Count > 0)
			{
				FillChallenges(openPage);
			}
			else
			{
				Debug.Log("missing next page of challenges?");
			}
			scrollView.ResetPosition();
		}
	}

	/// <summary>
	/// Mirror of NextPageButtonPressed going back one page. Reaching page 1 swaps the previous-page
	/// panel for the first-page panel before the fill.
	/// </summary>
	public void PreviousPageButtonPressed()
	{
		if (_unlockCoroutine != null)
		{
			StopCoroutine(_unlockCoroutine);
		}

		AnalyticsManager.Instance.LogEvent("Challenge:Button:PreviousPage");
		
		if(AnalyticsManager.Instance.loggedFirstAction == false)
		{
			AnalyticsManager.Instance.LogEvent("User:FirstAction:ChallengePreviousPage");
			AnalyticsManager.Instance.loggedFirstAction = true;
		}
		
		if (!SocialManager.Instance.m_bIsConnectedToInternet && (GetChallengesFromPage(openPage-1).Count == 0))
		{
			LanguageManager lm = LanguageManager.Instance;
			PopupManager.Instance.ShowInfoPopup(lm.GetTextValue("CategoryOffline"), lm.GetTextValue("PopupContentOfflineChallengePage"), lm.GetTextValue("ButtonOk"), null, "", PopupType.message);
		}
		else
		{
			foreach (var cO in challengeObjects)
			{
				cO.Clear();
			}
			
			openPage--;
			
			if (openPage == 1)
			{
				previousPagePanel.SetActive(false);
				firstPagePanel.SetActive(true);
			}
			
			if (GetChallengesFromPage(openPage).Count > 0)
			{
				FillChallenges(openPage);
			}
			else
			{
				Debug.Log("missing previous page of challenges?");
			}
		}
	}

	/// <summary>
	/// Clears the loading state on every slot holding a Hero module challenge; empty slots are
	/// skipped.
	/// </summary>
	public void HeroReady()
	{
		foreach (ChallengeObject cO in challengeObjects)
		{
			if (cO.challenge == null)
				continue;
			if (cO.challenge.module == EnuDesignType.Hero)
			{
				cO.SetLoadingState(false);
			}
		}
	}

	/// <summary>
	/// Yes/no answer handler for the help popup, called by name. It starts the dummy curriculum
	/// challenge with goAheadWithDummy set, so the question is not asked again, and passes the
	/// answer on as helpMe.
	/// </summary>
	void UserWantsHelp(bool helpMe)
	{
		ChallengeActionButtonPressed(null, Onboarding.Instance.dummyCurriculumChallenge, true, helpMe);
	}

	/// <summary>
	/// Handles a challenge's start or claim button. After guards for a missing challenge, an
	/// unloaded hero, the dummy's help question and offline content, it claims a passed challenge's
	/// reward, opens the path submission popup, plays a video, or opens the editor or game for the
	/// challenge.
	/// </summary>
	public void ChallengeActionButtonPressed(ChallengeObject co, Challenge setChallenge = null, bool goAheadWithDummy = false, bool helpMe = false)
	{
		if (co == null && setChallenge == null)
		{
			Debug.Log("ChallengeActionButtonPressed with null challenge object");
			return;
		}

		// co may be null when setChallenge is given (the practice challenge's help answer), but
		// the reward effects still dereference co.
		Challenge challenge = setChallenge != null ? setChallenge : co.challenge;

		// hero hasn't loaded yet
		if (challenge.module == EnuDesignType.Hero && (HandleSocialEvents.Instance.isWaitingForOwnedDesigns
			|| DesignManager.Instance.GetUserHero() == null || DesignManager.Instance.GetUserHero().heroData == null))
		{
			return;
		}

		LanguageManager lm = LanguageManager.Instance;

		// The dummy curriculum challenge first asks whether the user wants help; UserWantsHelp
		// calls back with goAheadWithDummy true.
		if (challenge != null && (challenge == Onboarding.Instance.dummyCurriculumChallenge && goAheadWithDummy == false))
		{
			PopupManager.Instance.ShowYesNoPopup(lm.GetTextValue("PopupTitleWantHelp"), lm.GetTextValue("PopupMsgWantHelp"), "", "", gameObject, "UserWantsHelp", PopupType.message, 10, false, false);
			return;
		}

		if (co != null) co.tapGesture.SetActive(false);

		DesignInfo design = DesignManager.Instance.GetDesign(challenge.UserDesignUID);

		// Offline, a non-tutorial challenge whose user design is unknown or not loaded cannot
		// open, and shows the offline popup instead.
		if ((challenge.challengeType != Challenge.ChallengeType.tutorial) && (challenge.UserDesignUID != "") && !SocialManager.Instance.m_bIsConnectedToInternet && (design == null || !design.isDataLoaded))
		{
			PopupManager.Instance.ShowInfoPopup(lm.GetTextValue("PopupTitleStlDownload"), lm.GetTextValue("PopupMessageChallengeOffline"), lm.GetTextValue("ButtonOk"), null, "", PopupType.message);
			return;
		}

		// Offline, advanced challenges need their template design cached; video and quiz
		// challenges need a connection, and videos play at once without the editor.
		if (challenge.challengeType == Challenge.ChallengeType.advanced)
		{
			// offline and not saved locally
			if (!SocialManager.Instance.m_bIsConnectedToInternet && MakerAssets.Instance.GetCachedDesign(challenge.templateDesignUID, DateTime.MinValue) == null)
			{
				PopupManager.Instance.ShowInfoPopup(lm.GetTextValue("PopupTitleStlDownload"), lm.GetTextValue("PopupMessageChallengeOffline"), lm.GetTextValue("ButtonOk"), null, "", PopupType.message);
				return;
			}
		}
		else if (challenge.challengeType == Challenge.ChallengeType.video)
		{
			if (!SocialManager.Instance.m_bIsConnectedToInternet)
			{
				PopupManager.Instance.ShowInfoPopup(lm.GetTextValue("PopupTitleStlDownload"), lm.GetTextValue("PopupMessageChallengeOffline"), lm.GetTextValue("ButtonOk"), null, "", PopupType.message);
				return;
			}
			activeChallenge = challenge;
			HelpManager.Instance.PlayMovieFromUrl(challenge.url, true);
			return;
		}
		else if (challenge.challengeType == Challenge.ChallengeType.quiz)
		{
			if (!SocialManager.Instance.m_bIsConnectedToInternet)
			{
				PopupManager.Instance.ShowInfoPopup(lm.GetTextValue("PopupTitleStlDownload"), lm.GetTextValue("PopupMessageChallengeOffline"), lm.GetTextValue("ButtonOk"), null, "", PopupType.message);
				return;
			}
		}

		activeChallenge = challenge;

		// Passed challenges are claimed here. The reward is granted, the user's design is locked
		// so later opens use Customise instead of Edit, effects play, and the local record is set
		// to complete.
		if (challenge.Status == Challenge.PassStatus)
		{
			if(AnalyticsManager.Instance.loggedFirstAction == false)
			{
				AnalyticsManager.Instance.LogEvent("User:FirstAction:GetChallengeReward");
				AnalyticsManager.Instance.loggedFirstAction = true;
			}

			GrantActiveReward();

			if (challenge.challengeType != Challenge.ChallengeType.pathAssessment && challenge.UserDesignUID != null)
			{
				var uploadedDesign = DesignManager.Instance.GetDesign(challenge.UserDesignUID);

				if (uploadedDesign != null)
				{
					uploadedDesign.locked = true;
					uploadedDesign.SaveMetadata(true);
				}
			}

			Instantiate(rewardExplosionParticlePrefab, co.startButton.transform.position, co.startButton.transform.rotation);
			iTween.ShakePosition(co.gameObject, iTween.Hash("x", 10, "islocal", true, "time", 1));

			if (challenge.rewardType == Challenge.RewardType.points)
			{
				Instantiate(pointsRewardParticlePrefab, co.startButton.transform.position, Quaternion.Euler(new Vector3(270, 180, 0)));
			}
			else if (challenge.rewardType == Challenge.RewardType.tokens)
			{
				Instantiate(tokensRewardParticlePrefab, co.startButton.transform.position, Quaternion.Euler(new Vector3(270, 180, 0)));
			}
			
			// configure the local challenge to show as complete..
			MakerAssets.Instance.UpdateUserChallenge(activeChallenge, SocialManager.Instance.m_nUserID, activeChallenge.UserDesignUID, Challenge.CompleteStatus, null);

			co.ConfigureToStatus(false);

			AnalyticsManager.Instance.LogEvent("Challenge:Curriculum:ClaimReward");
			activeChallenge = null;
		}
		else if (challenge.challengeType == Challenge.ChallengeType.pathAssessment)
		{
			PopupManager.Instance.ShowChallengePathSubmitPopup(challenge.description, challenge.Status);
		}
		else
		{
			if(AnalyticsManager.Instance.loggedFirstAction == false)
			{
				AnalyticsManager.Instance.LogEvent("User:FirstAction:StartChallenge");
				AnalyticsManager.Instance.loggedFirstAction = true;
			}
			
			AnalyticsManager.Instance.startedChallenge = true;			
			
			// Any other case leaves the challenge screen for the editor; cameThroughChallenge
			// records that route.
			HideChallengeScreen();
			DesignManager.Instance.currentModule = activeChallenge.module;
			cameThroughChallenge = true;
			
			// if it's a hero edit with no user design yet...
			if (DesignManager.Instance.currentModule == EnuDesignType.Hero && string.IsNullOrEmpty(activeChallenge.UserDesignUID) && DesignManager.Instance.GetUserHero() != null && activeChallenge.idx == 0)
			{
				MakerAssets.Instance.UpdateUserChallenge(activeChallenge, SocialManager.Instance.m_nUserID, DesignManager.Instance.GetUserHero().globalUID, activeChallenge.Status, null);
			}
			// if there is no userChallenge for this challenge... by writing here we're not guaranteed to have one
			// but the editor will look for the challenge regardless, so if it's a new challenge it'll just be nothing
			// if it's a legacy challenge (i.e. a challenge with no userdesignuid) it'll be the tutorial without file improvements
			else if (activeChallenge.challengeType == Challenge.ChallengeType.tutorial)
			{
				MakerAssets.Instance.UpdateUserChallenge(activeChallenge, SocialManager.Instance.m_nUserID, "", activeChallenge.Status, null);
			}

			Debug.Log("challenge with templateDesignUID " + activeChallenge.templateDesignUID + " userDesignUID " + activeChallenge.UserDesignUID);
			// The design to open is the user's hero for Hero challenges; otherwise the user's own
			// design, falling back to the template.
			string designToLoad = DesignManager.Instance.currentModule == EnuDesignType.Hero && DesignManager.Instance.GetUserHero() != null ? DesignManager.Instance.GetUserHero().globalUID : 
				string.IsNullOrEmpty(activeChallenge.UserDesignUID) ? activeChallenge.templateDesignUID : activeChallenge.UserDesignUID;

			// rocket example
			bool loadingFromOtherChallenge = false;
			// A challenge with no design of its own that inherits from another loaded challenge
			// opens that challenge's user design. loadingFromOtherChallenge then forces Customise
			// rather than Edit.
			if (activeChallenge.inheritDesignFromId != -1 && string.IsNullOrEmpty(activeChallenge.UserDesignUID))
			{
				var inheritChallenge = challenges.Where(x => x.id == activeChallenge.inheritDesignFromId).FirstOrDefault();
				if (inheritChallenge != null)
				{
					designToLoad = inheritChallenge.UserDesignUID;
					loadingFromOtherChallenge = true;
				}
			}

			if (activeChallenge.challengeType == Challenge.ChallengeType.tutorial)
			{
				// activeChallenge.Status null means in progress, i.e. started but not completed... because "pass" isn't valid at this point
				bool firstTimeDoingChallenge = (activeChallenge.Status != Challenge.CompleteStatus && activeChallenge.Status != Challenge.StartedStatus);

				// The analytics name uses a one-based position: idx 0 logs
				// startTutorialChallenge_1, or redoTutorialChallenge_1 after a start or a
				// completion.
				string suffix = firstTimeDoingChallenge ? "startTutorialChallenge_" + (activeChallenge.idx + 1) : "redoTutorialChallenge_" + (activeChallenge.idx + 1);
				AnalyticsManager.Instance.LogUnityAnalyticsEvent(suffix);
			}

			// Game kit and quiz challenges load through the second game in GameMaker behind a
			// fade, and return before the editor setup and popup tutorials below.
			if (activeChallenge.challengeType == Challenge.ChallengeType.gameKit || activeChallenge.challengeType == Challenge.ChallengeType.quiz)
			{
				GameMaker.Instance.SetGame(GameMaker.Instance.games[1], GameState.Inactive);
				GameMaker.Instance.loadingTemplateUID = designToLoad;
				DesignManager.Instance.designLoadReason = DesignManager.DesignLoadReason.playGame;			
				CameraFader.Instance.FadeToBlack(0.5f, GameMaker.Instance.gameObject, "LoadFadeComplete", true);
				return;
			}
			else
			{
				string category = activeChallenge.challengeType == Challenge.ChallengeType.curriculum ? "Curriculum" : activeChallenge.challengeType == Challenge.ChallengeType.daily ? "Daily" : "Tutorial";
				// The analytics status is Start when there is no design to load; otherwise Redo
				// after completion, Resume after a start, and Start in any other case.
				string status = designToLoad != "" ? (activeChallenge.Status == Challenge.CompleteStatus ? "Redo" : activeChallenge.Status == Challenge.StartedStatus ? "Resume" : "Start") : "Start";
				AnalyticsManager.Instance.LogEvent("Challenge:" + category + ":" + status, activeChallenge.id);
				
				// advanced - dress it up
				if (activeChallenge.challengeType == Challenge.ChallengeType.advanced)
				{
					DesignManager.Instance.designLoadReason = DesignManager.DesignLoadReason.matchReplay;
					ReplayManager.Instance.SetupReplay(activeChallenge.templateDesignUID);
					DesignManager.Instance.StartGoToEditor("Create", null, false, activeChallenge.module);
				}
				else if (designToLoad != "") // resume or redo
				{
					DesignInfo di = DesignManager.Instance.GetDesign(designToLoad);

					if (goAheadWithDummy && helpMe)
					{
						DesignManager.Instance.designLoadReason = DesignManager.DesignLoadReason.matchReplay;
						DesignInfo dummyDesignInfo = DesignManager.Instance.GetDesign(Onboarding.Instance.dummyCurriculumChallenge.templateDesignUID);
						
						ReplayManager.Instance.SetupReplay(dummyDesignInfo.globalUID);
						DesignManager.Instance.StartGoToEditor("Create", null, true);
					}
					else if (di != null && di.authorID == SocialManager.Instance.m_nUserID && !di.locked && !loadingFromOtherChallenge)
					{
						DesignManager.Instance.selectedDesign = di;

						DesignManager.Instance.StartGoToEditor("Edit", gameObject, false);
					}
					else if (di != null)
					{
						DesignManager.Instance.selectedDesign = di;

						DesignManager.Instance.StartGoToEditor("Customise", gameObject, false);
					}
					else
					{
						ShapeManager.Instance.ShowLoadingIndicator(false);
						StartCoroutine(PreviewAndCustomiseDesign(designToLoad));
					}
				}
				else // new design from challenge
				{
					// Without a design, a fresh Create session starts for the challenge.
					DesignManager.Instance.StartGoToEditor("Create", null, true);
				}

				// Hero challenges press the hero editor's Up button after opening.
				if (activeChallenge.module == EnuDesignType.Hero)
				{
					HeroEditor.Instance.UpButtonPressed();
				}

				// some challenges need the camera selectable pressed to move the camera back to 2D
				if(activeChallenge.englishTitle == "Beard maker" || activeChallenge.englishTitle == "Spooky painting" || activeChallenge.englishTitle == "Open a present!" || activeChallenge.englishTitle == "Alien attack!"){
					if(ReferenceManagerStart.Instance.selectableCamera.isSelected == false){
						ReferenceManagerStart.Instance.selectableCamera.OnClick();
					}

					ReferenceManagerStart.Instance.selectableAdd.ChangeSelection(false);
					ReferenceManagerStart.Instance.selectableSubtract.ChangeSelection(false);
					ReferenceManagerStart.Instance.selectablePaint.ChangeSelection(false);
					ReferenceManagerStart.Instance.selectableBoxAdd.ChangeSelection(false);
					ReferenceManagerStart.Instance.selectableBoxSubtract.ChangeSelection(false);
					ReferenceManagerStart.Instance.selectableBoxPaint.ChangeSelection(false);
					ReferenceManagerStart.Instance.selectableFillPaint.ChangeSelection(false);
					ReferenceManagerStart.Instance.selectableFace.ChangeSelection(false);
				}

				// Hat design mode
				if(activeChallenge.englishTitle == "Make a hat for your Hero"){
					HeroEditor.Instance.SlotSelected ("", DataModel.MeshType.Hat_Customisation);
				}
			
			}

			StartCoroutine(ShowPopupsWhenLoaded(activeChallenge));
		}
	}

	/// <summary>
	/// Once the loading indicator is gone, looks for a scene object named after the challenge's
	/// English title. Its children become the steps of a popup tutorial, registered once and
	/// started every time, and the block size slider is reset to 0. Challenges with a video URL
	/// then wait for a design and open the video while online.
	/// </summary>
	public IEnumerator ShowPopupsWhenLoaded(Challenge challenge)
	{
		// Ok, so this "if" is done to ensure that we are getting the challenge tutorial that gets spawned in,not the gallery one
		while (ShapeManager.Instance.loadingIndicator != null)
		{
			yield return null;
		}
		GameObject go = GameObject.Find(challenge.englishTitle);
		if (go != null)
		{
			if (!PopupTutorials.Instance.PopupTutorialExists(challenge.englishTitle))
			{
				PopupTutorial popuTutorial = new PopupTutorial();
				popuTutorial.name = challenge.englishTitle;
				foreach (Transform tr in go.transform)
				{
					Step step = new Step();
					step.panel = tr.gameObject;
					popuTutorial.steps.Add(step);
				}
				popuTutorial.challenge = challenge;
				popuTutorial.rootPanel = go;
				PopupTutorials.Instance.popupTutorials.Add(popuTutorial);
			}
			PopupTutorials.Instance.StartPopupTutorial(challenge.englishTitle);
			ReferenceManagerStart.Instance.blockSizeSlider.GetComponent<UISlider>().value = 0;
			ReferenceManagerStart.Instance.SetBlockSize();
		}
		// first time to the editor popup bubbles
		if (!string.IsNullOrEmpty(challenge.url) && SocialManager.Instance.m_bIsConnectedToInternet)
		{
			while (ShapeManager.Instance.GetDesign() == null)
			{
				yield return null;
			}
			WatchChallengeVideoEditorButtonPressed();
		}
	}

	/// <summary>
	/// Downloads a preview of a design the user does not have, passing the quiz flag when the
	/// active challenge is a quiz. It waits until the design is registered or the loading indicator
	/// is gone, selects it and opens it in Customise.
	/// </summary>
	public IEnumerator PreviewAndCustomiseDesign(string designUID)
	{
		SelectedGalleryItem.Instance.loadReason = SelectedGalleryItem.enuLoadReason.None;
		yield return StartCoroutine(SocialManager.Instance.PreviewDesign(designUID, System.DateTime.MaxValue, HandleSocialEvents.Instance.gameObject, ChallengeManager.Instance.activeChallenge != null && ChallengeManager.Instance.activeChallenge.challengeType == Challenge.ChallengeType.quiz));

		while (DesignManager.Instance.GetDesign(designUID) == null && ShapeManager.Instance.loadingIndicator != null)
		{
			yield return null;
		}

		DesignManager.Instance.selectedDesign = DesignManager.Instance.GetDesign(designUID);

		ShapeManager.Instance.HideLoadingIndicator();

		DesignManager.Instance.StartGoToEditor("Customise", gameObject, false);
	}

	/// <summary>
	/// Marks the onboarding hero challenge complete with the user's hero design, locally and, when
	/// online, on the server. newlyCompleted makes the next centring on it play the unlock
	/// animation. A missing hero or challenge is only logged.
	/// </summary>
	public void CompleteHeroChallenge()
	{
		DesignInfo hero = DesignManager.Instance.GetUserHero();
		Challenge heroChallenge = GetHeroChallenge();

		if (hero == null || heroChallenge == null)
		{
			Debug.Log("Trying to complete hero challenge for new user but the " + (hero == null ? "hero design info": "hero challenge") + " is null");
			return;
		}

		MakerAssets.Instance.UpdateUserChallenge(heroChallenge, SocialManager.Instance.m_nUserID, hero.globalUID, Challenge.CompleteStatus, null);
		if (SocialManager.Instance.m_bIsConnectedToInternet)
			SocialManager.Instance.UpdateUserChallenge(hero.globalUID, Challenge.CompleteStatus, heroChallenge.id, null);

		// don't need to attempt the rewards stuff as the server will automatically grant points and go into the directory creating part of GetLevels
		heroChallenge.newlyCompleted = true;
	}

	/// <summary>
	/// The hero challenge is the Hero module challenge at idx 0 of the type 0 list;
	/// GetHeroCustomPartChallenge returns the first other Hero challenge in that list.
	/// </summary>
	Challenge GetHeroChallenge()
	{
		foreach (Challenge c in MakerAssets.Instance.GetChallenges(0))
		{
			if (c.module == EnuDesignType.Hero && c.idx == 0)
			{
				return c;
			}
		}

		return null;
	}

	public Challenge GetHeroCustomPartChallenge()
	{
		foreach (Challenge c in MakerAssets.Instance.GetChallenges(0))
		{
			if (c.module == EnuDesignType.Hero && c.idx != 0)
			{
				return c;
			}
		}
		return null;
	}

	/// <summary>
	/// Records the end of the active challenge. It picks the design to report, advances the local
	/// status, links the design, syncs with the server when online, flags completion for the unlock
	/// animation, refreshes the slot and saves the user challenge. The local update comes before
	/// the server call, so the call sends the new Status.
	/// </summary>
	public void CompleteActiveChallenge()
	{
		if (activeChallenge == null)
		{
			Debug.Log("Active challenge is null");
			return;
		}
		
		string designUIDToSend = "";

		// quiz has no design
		if (activeChallenge.challengeType != Challenge.ChallengeType.quiz)
		{
			if (ShapeManager.Instance.GetDesign() != null)
			{
				designUIDToSend = ShapeManager.Instance.GetDesign().globalUID;
			}
		}
		
		// Falls back to the design already linked to the challenge when the editor has none or the
		// challenge is a quiz.
		if (string.IsNullOrEmpty(designUIDToSend))
		{
			if (activeChallenge.UserDesignUID != "")
			{
				designUIDToSend = activeChallenge.UserDesignUID;
			}
		}

		// Keep in synch with server. Unless it becomes 'pass', you can't 'rebeat' a challenge
		if (activeChallenge.Status == Challenge.PassStatus)
		{
			MakerAssets.Instance.UpdateUserChallenge(activeChallenge, SocialManager.Instance.m_nUserID, designUIDToSend, Challenge.CompleteStatus, null);

			// Claiming the current challenge advances numCompleted and plays the unlock animation
			// straight away; claiming an earlier one changes neither.
			if (activeChallenge.idx == numCompleted)
			{
				numCompleted++;
				_unlockCoroutine = StartCoroutine(CompleteChallenge(GetChallengeObjectById(activeChallenge.id)));
			}
		}
		else if (activeChallenge.Status != Challenge.CompleteStatus)
		{
			string localDesignUID = activeChallenge.challengeType == Challenge.ChallengeType.tutorial || activeChallenge.challengeType == Challenge.ChallengeType.video ? "" : designUIDToSend;
			MakerAssets.Instance.UpdateUserChallenge(activeChallenge, SocialManager.Instance.m_nUserID, localDesignUID, 
				activeChallenge.challengeType == Challenge.ChallengeType.curriculum || activeChallenge.challengeType == Challenge.ChallengeType.pathAssessment ? 
				Challenge.WaitingStatus : Challenge.CompleteStatus, null);
		}

		// configure the change in user challenge for the design
		if (designUIDToSend != "" && activeChallenge.challengeType != Challenge.ChallengeType.tutorial && activeChallenge.challengeType != Challenge.ChallengeType.quiz)
		{
			activeChallenge.UserChallenge.designUID = designUIDToSend;
		}
		
		// Dummy curriculum challenge needs special case here because we don't store user progress on it
		if (Onboarding.Instance.dummyCurriculumChallenge != null && activeChallenge == Onboarding.Instance.dummyCurriculumChallenge)
		{
			Onboarding.Instance.PhaseComplete();
		}
		
		// Whatever design the user challenge now holds is what the server receives.
		if (!string.IsNullOrEmpty(activeChallenge.UserChallenge.designUID))
		{
			designUIDToSend = activeChallenge.UserChallenge.designUID;
		}

		if (SocialManager.Instance.m_bIsConnectedToInternet)
		{
			SocialManager.Instance.UpdateUserChallenge(designUIDToSend, activeChallenge.Status, activeChallenge.id, null, -1, false, true, activeChallenge.UserChallenge.score, activeChallenge.UserChallenge.score2, activeChallenge.UserChallenge.score3);
		}

		// newlyCompleted makes the next centring on this challenge play the unlock animation.
		if (activeChallenge.Status == Challenge.CompleteStatus)
		{
			activeChallenge.newlyCompleted = true;
			if (activeChallenge.challengeType == Challenge.ChallengeType.pathAssessment)
			{
				TODOList.Instance.DidTask(TODOList.Objective.CompleteChallengeCourse);
			}
		}
		
		if (activeChallenge.challengeType == Challenge.ChallengeType.tutorial) // every time someone goes through a tut it's created afresh
		{
			activeChallenge.UserChallenge.designUID = String.Empty;
		}
		
		// update the statuses
		if (activeChallenge.challengeType != Challenge.ChallengeType.custom && activeChallenge.challengeType != Challenge.ChallengeType.daily)
		{
			var co = GetChallengeObjectById(activeChallenge.id);
			if (co != null)
			{
				co.ConfigureToStatus(ShapeManager.Instance.isEditorEnabled);
			}
		} 

		if (activeChallenge.UserChallenge != null)
		{
			activeChallenge.UserChallenge.Save();
		}
	}

	public void RewardClicked()
	{
		CompleteStepsHandler.Instance.standardRewardObject.GetComponent<BoxCollider>().enabled = false;
		CompleteStepsHandler.Instance.tappingFinger.SetActive(false);
		GrantActiveReward();
	}

	/// <summary>
	/// Completes the active challenge and grants its reward. Points are awarded on the server when
	/// online; tokens go to GainedTokens in either case; runInBackground skips the sound and
	/// explosion. rewardValue must parse as an int. Reward types other than points and tokens match
	/// no case, so CompleteActiveChallenge is not called for them.
	/// </summary>
	public void GrantActiveReward(bool runInBackground = false)
	{
		// Logs the per-position completion event only when an object named after the English title
		// is in the scene.
		if(GameObject.Find(activeChallenge.englishTitle) != null)
		{
			AnalyticsManager.Instance.LogUnityAnalyticsEvent("completeChallenge_" + activeChallenge.idx);
		}
		
		if (activeChallenge != null)
		{
			string category = activeChallenge.challengeType == Challenge.ChallengeType.curriculum ? "Curriculum" : activeChallenge.challengeType == Challenge.ChallengeType.daily ? "Daily" : "Tutorial";
			AnalyticsManager.Instance.LogEvent("Challenge:" + category + ":Finish", activeChallenge.id);
		}

		switch (activeChallenge.rewardType)
		{
			case Challenge.RewardType.points:
				CompleteActiveChallenge();
				if (!runInBackground)
				{
					MasterAudio.PlaySoundAndForget("RewardPoints");
					CompleteStepsHandler.Instance.ExplodeReward();
				}
				if (SocialManager.Instance.m_bIsConnectedToInternet)
				{
					SocialManager.Instance.AwardPoints("challenge", gameObject, false, int.Parse(activeChallenge.rewardValue));
				}
				break;
			case Challenge.RewardType.tokens:
				CompleteActiveChallenge();
				if (!runInBackground)
				{
					CompleteStepsHandler.Instance.ExplodeReward();
					MasterAudio.PlaySoundAndForget("RewardTokens");
				}

				SocialManager.Instance.GainedTokens(int.Parse(activeChallenge.rewardValue), true, false, false);
				break;
		}
	}

	// used by SocialManager
	private void HandleReplies(Dictionary<string, object> aData)
	{
		// Reply dictionaries carry request_type and an int result, where 0 means failure. A failed
		// AwardPoints is only logged; challenge replies store the first parsed challenge as the
		// training lab challenge or in customChallenges.
		string requestTypeString = (string) aData["request_type"];

		if (requestTypeString == "AwardPoints")
		{
			if ((int) aData["result"] == 0)
			{
				Debug.Log("Failed AwardPoints call when collecting challenge reward");
				return;
			}
		}
		else if (requestTypeString == "GetCustomChallenge" || requestTypeString == "GetTrainingLabChallenge")
		{
			if ((int) aData["result"] != 0)
			{
				var challengeList = (Dictionary<string, object>[]) aData["challenge"];
				if (challengeList.Length != 0)
				{
					Challenge parsedChallenge = ParseChallenge(challengeList[0]);
					if (parsedChallenge != null)
					{
						if (requestTypeString == "GetTrainingLabChallenge")
						{
							trainingLabChallenge = parsedChallenge;
						}
						else
						{
							if (!customChallenges.ContainsKey(parsedChallenge.id))
							{
								customChallenges.Add(parsedChallenge.id, parsedChallenge);
							}
							else
							{
								customChallenges[parsedChallenge.id] = parsedChallenge;
							}
						}
					}
				}
			}
			// Cleared whether the request succeeded or not, so the waiting coroutines end either
			// way.
			_gettingCustomChallenge = false;
		}
	}

	public void OpenCheckpoint()
	{
		OpenCheckpointOfType(true);
	}

	/// <summary>
	/// Opens the checkpoint on the step the account needs. With forcePassword, or with no password
	/// set and no class code requested, it starts the password flow: the password panel in China,
	/// the account-linking panel elsewhere. Otherwise it shows the enter-code panel with a skip
	/// button when there is no code, the change-code panel when showClassCode is set, or the
	/// already-safe panel. Coming from the challenge root or the profile tab also moves the 3D
	/// camera and hero.
	/// </summary>
	public void OpenCheckpointOfType(bool showClassCode, bool forcePassword = false)
	{
		AnalyticsManager.Instance.LogEvent("Checkpoint:Open");
		AnalyticsManager.Instance.LogScreen("checkpoint");

		ReferenceManagerSplash.Instance.loginScreenCamera.gameObject.SetActive(false);
		LoginManager.Instance.loginStep1.SetActive(false);

		bool isChina = false;
		if (SocialManager.Instance.activeRegion == EnuRegion.China || SocialManager.Instance.activeRegion == EnuRegion.ChinaStaging)
		{
			isChina = true;
		}

		if (rootObject.activeSelf || HomeMenu.Instance.meTab.isSelected)
		{
			rootObject.SetActive(false);
			HomeMenu.Instance.topBar.SetActive(false);
			Transform cameraTransform;
			if ((forcePassword || (!SocialManager.Instance.WasPasswordSet() && !showClassCode)) && !isChina)
			{
				cameraTransform = ReferenceManagerSplash.Instance.home3DSceneTransformDoYouUse[LoginManager.Instance.visibleIdx];
			}
			else
			{
				cameraTransform = ReferenceManagerSplash.Instance.home3DSceneTransformLetsCreate[LoginManager.Instance.visibleIdx];
				ShowCheckpointHeroIcon(0);
			}

			ReferenceManagerSplash.Instance.home3DSceneCamera.transform.position = cameraTransform.position;
			ReferenceManagerSplash.Instance.home3DSceneCamera.transform.rotation = cameraTransform.rotation;
			checkpointPasswordBackButton[LoginManager.Instance.visibleIdx].SetActive(!LoginManager.Instance.creatingUser);
			ReferenceManagerSplash.Instance.home3DSceneCamera.orthographicSize = PerfManager.Instance.isSmallScreen ? 130 : 200;
			// ugly chain
			int cm = ReferenceManagerSplash.Instance.home3DSceneCamera.cullingMask;
			// Shift binds tighter than OR, so this adds the Hero layer bit to the mask, and leaves
			// the mask unchanged when the bit is already set.
			ReferenceManagerSplash.Instance.home3DSceneCamera.cullingMask = cm | 1 << LayerMask.NameToLayer("Hero");

			HeroEditor.Instance.SetHeroParentWithSpin(false, true);
			ReferenceManagerSplash.Instance.editorHero.gameObject.SetActive(true);
			
			activeChallenge = GetCheckpointChallenge();
		}

		checkpointNoPassword.SetActive(false);
		checkpointRealNamePanel.SetActive(false);
		checkpointDoYouUse.SetActive(false);
		checkpointDoYouUseLoading[LoginManager.Instance.visibleIdx].SetActive(false);

		Color checkpointHeaderColor = new Color(0, 173.0f / 255.0f, 168.0f / 255.0f);
		
		if (forcePassword || (!SocialManager.Instance.WasPasswordSet() && !showClassCode))
		{
			alreadySafe.SetActive(false);
			checkpointClassCode.SetActive(false);
			checkpointPassword.SetActive(false);

			if (isChina) // going straight to password
			{
				checkpointNoPassword.SetActive(false);
				UpdatePanel(checkpointPasswordInput, checkpointPasswordHeader, checkpointPasswordSubHeader, "CheckpointPasswordHeader",
					"CheckpointPasswordSubHeader", checkpointHeaderColor, checkpointPasswordInput2);
				checkpointPassword.SetActive(true);
				checkpointPasswordLoading[LoginManager.Instance.visibleIdx].SetActive(false);
			}
			else
			{
				checkpointDoYouUseLabel[LoginManager.Instance.visibleIdx].text = LanguageManager.Instance.GetTextValue("LoginUserTypeHeader").Replace("<arg>", SocialManager.Instance.m_sUsername);
				checkpointDoYouUse.SetActive(true);
				ReferenceManagerSplash.Instance.home3DSceneCamera.transform.position = ReferenceManagerSplash.Instance.home3DSceneTransformDoYouUse[LoginManager.Instance.visibleIdx].position;
				ReferenceManagerSplash.Instance.home3DSceneCamera.transform.rotation = ReferenceManagerSplash.Instance.home3DSceneTransformDoYouUse[LoginManager.Instance.visibleIdx].rotation;
			}
		}
		else if (UserSettings.Instance.GetCodeID() == 0)
		{
			AnalyticsManager.Instance.LogUnityAnalyticsEvent("openedCheckpointOnClassCode");
			alreadySafe.SetActive(false);
			HideErrors();
			checkpointPassword.SetActive(false);
			UpdatePanel(checkpointClassCodeInput, checkpointClassCodeHeaderLabel, checkpointClassCodeSubHeaderLabel, "CheckpointEnterCodeHeader",
				"CheckpointEnterCodeSubHeader", checkpointHeaderColor);
			checkpointClassCode.SetActive(true);
			checkpointClassCodeSkipButton[LoginManager.Instance.visibleIdx].SetActive(true);
		}
		else if (showClassCode)
		{
			AnalyticsManager.Instance.LogUnityAnalyticsEvent("openedCheckpointOnChangeClassCode");
			alreadySafe.SetActive(false);
			HideErrors();
			checkpointPassword.SetActive(false);
			UpdatePanel(checkpointClassCodeInput, checkpointClassCodeHeaderLabel, checkpointClassCodeSubHeaderLabel, "CheckpointChangeCodeHeader",
				"CheckpointChangeCodeSubHeader", checkpointHeaderColor);
			checkpointClassCode.SetActive(true);
			checkpointClassCodeSkipButton[LoginManager.Instance.visibleIdx].SetActive(false);
		}
		else
		{
			AnalyticsManager.Instance.LogEvent("Checkpoint:Open:AlreadyComplete");
			HideErrors();
			checkpointClassCode.SetActive(false);
			checkpointPassword.SetActive(false);
			alreadySafe.SetActive(true);
		}

		checkpointRoot.SetActive(true);
	}

	/// <summary>
	/// Moves from the linking panel to the password panel. It clears both inputs, focuses the first
	/// one and points the camera at the lets-create view.
	/// </summary>
	public void ChoosePasswordButtonPressed()
	{
		checkpointPassword.SetActive(false);
		checkpointDoYouUse.SetActive(false);
		Color checkpointHeaderColor = new Color(0, 173.0f / 255.0f, 168.0f / 255.0f);
		
		UpdatePanel(checkpointPasswordInput, checkpointPasswordHeader, checkpointPasswordSubHeader, "CheckpointPasswordHeader",
			"CheckpointPasswordSubHeader", checkpointHeaderColor, checkpointPasswordInput2);
		checkpointPassword.SetActive(true);
		checkpointPasswordInput[LoginManager.Instance.visibleIdx].isSelected = true;
		checkpointPasswordLoading[LoginManager.Instance.visibleIdx].SetActive(false);
		ReferenceManagerSplash.Instance.home3DSceneCamera.transform.position = ReferenceManagerSplash.Instance.home3DSceneTransformLetsCreate[LoginManager.Instance.visibleIdx].position;
		ReferenceManagerSplash.Instance.home3DSceneCamera.transform.rotation = ReferenceManagerSplash.Instance.home3DSceneTransformLetsCreate[LoginManager.Instance.visibleIdx].rotation;
		ShowCheckpointHeroIcon(0);
	}

	/// <summary>
	/// The checkpoint challenge is found by English title in the loaded list; null when the list
	/// does not contain it.
	/// </summary>
	Challenge GetCheckpointChallenge()
	{
		foreach (Challenge c in challenges)
		{
			if (c.englishTitle == "CHECKPOINT")
			{
				return c;
			}
		}

		return null;
	}

	/// <summary>
	/// Resets a checkpoint panel for the visible layout. It empties the input or inputs, sets the
	/// localised header in the given colour, and sets the sub header, wrapped to the label's width
	/// through ArabicFixer when the language is Arabic.
	/// </summary>
	public void UpdatePanel(UIInput[] input, UILabel[] header, UILabel[] subHeader, string headerKey,
		string subHeaderKey, Color colour, UIInput[] input2 = null)
	{
		input[LoginManager.Instance.visibleIdx].value = string.Empty;
		if (input2 != null)
		{
			input2[LoginManager.Instance.visibleIdx].value = string.Empty;
		}
		header[LoginManager.Instance.visibleIdx].text = LanguageManager.Instance.GetTextValue(headerKey);
		header[LoginManager.Instance.visibleIdx].color = colour;

		var arabicSubHeaderLabel = subHeader[LoginManager.Instance.visibleIdx];
		var originalSubHeaderString = LanguageManager.Instance.GetTextValue(subHeaderKey);
		if (ArabicFixer.IsCurrentLanguageArabic)
		{
			arabicSubHeaderLabel.text = ArabicFixer.GetCorrectMultiLineText(originalSubHeaderString,
				arabicSubHeaderLabel.width, arabicSubHeaderLabel.bitmapFont, arabicSubHeaderLabel.ArabicFontSize);
		}
		else
		{
			arabicSubHeaderLabel.text = originalSubHeaderString;
		}
	}

	/// <summary>
	/// Leaves the checkpoint for one of three places. While creating a user it goes to the
	/// challenge tab; with the me tab selected, to the profile panel with the hero; otherwise to
	/// the challenge root with a refilled page, dropping to the world if it is visible.
	/// </summary>
	public void CloseCheckpoint()
	{
		activeChallenge = null;

		checkpointRoot.SetActive(false);

		// ugly chain
		int cm = ReferenceManagerSplash.Instance.home3DSceneCamera.cullingMask;
		// The same OR as in OpenCheckpointOfType, so the Hero layer stays in the culling mask
		// after closing.
		ReferenceManagerSplash.Instance.home3DSceneCamera.cullingMask = cm | 1 << LayerMask.NameToLayer("Hero");

		HomeMenu.Instance.topBar.SetActive(true);
		if (LoginManager.Instance.creatingUser)
		{
			HomeMenu.Instance.ChallengeTabSelected(false, false);
			HomeMenu.Instance.SilentlySelectTab(HomeMenu.Instance.challengeTab);
		}
		else if (HomeMenu.Instance.meTab.isSelected)
		{
			UserSettings.Instance.profileMasterPanel.SetActive(true);
			HeroEditor.Instance.SetHeroParentWithSpin(true, false);
		}
		else
		{
			rootObject.SetActive(true);
			FillChallenges();
			if (IsoWorld.Instance.visible)
			{
				ExitChallengeMap();
			}
		}
	}

	/// <summary>
	/// Icon 0 shows the question mark and the whatever animation; any other value shows the
	/// exclamation point and defeated. The new icon grows from zero scale over 0.5 s, after any
	/// running tween on it is stopped.
	/// </summary>
	public void ShowCheckpointHeroIcon(int icon)
	{
		ReferenceManagerSplash.Instance.editorHero.GetComponent<Animator>().CrossFade(icon == 0 ? "whatever" : "defeated", 0.25f);
		var idx = LoginManager.Instance.visibleIdx;
		var newIconObject = icon == 0 ? checkpointQuestionMark[idx] : checkpointExclamationPoint[idx];
		if (icon == 0)
		{
			checkpointExclamationPoint[idx].SetActive(false);
		}
		else
		{
			checkpointQuestionMark[idx].SetActive(false);
		}
		newIconObject.transform.localScale = Vector3.zero;
		iTween.Stop(newIconObject);
		newIconObject.SetActive(true);
		iTween.ScaleTo(newIconObject, iTween.Hash("scale", Vector3.one, "time", 0.5f, "easetype", "easeOutBack"));
	}

	public void CheckpointQrCodePressed()
	{
		AnalyticsManager.Instance.LogEvent("Checkpoint:ClassCode:QR");
		StartCoroutine(ShowQrCodeIfAllowed());
	}

	/// <summary>
	/// Shows a loading indicator around the QR flow while camera permission is unchecked or denied.
	/// If permission ends up granted, it hides the class code panel, both hero icons and the iso
	/// world, and shows the login camera.
	/// </summary>
	public IEnumerator ShowQrCodeIfAllowed()
	{
		if (!CameraPermission.hasCheckedCameraPermission || !CameraPermission.isCameraAllowed)
		{
			GameObject loadingIndicator = PopupManager.CreateLoadingIndicator(ReferenceManagerSplash.Instance.popupHighRoot.gameObject, true);
			yield return StartCoroutine(LoginManager.Instance.ShowQrCode());
			Destroy(loadingIndicator);
		}
		else
		{
			yield return StartCoroutine(LoginManager.Instance.ShowQrCode());
		}
        if (CameraPermission.isCameraAllowed)
        {
            ReferenceManagerSplash.Instance.loginScreenCamera.gameObject.SetActive(true);
            checkpointClassCodeLoadingPanel[LoginManager.Instance.visibleIdx].SetActive(true);
            checkpointClassCode.SetActive(false);
            checkpointQuestionMark[LoginManager.Instance.visibleIdx].SetActive(false);
            checkpointExclamationPoint[LoginManager.Instance.visibleIdx].SetActive(false);
            IsoWorld.Instance.isoWorldRoot.SetActive(false);
        }
	}

	/// <summary>
	/// Reads the code only while the class code panel is visible; an empty code sends nothing.
	/// Verification goes to the server with HandleSocialEvents as the receiver.
	/// </summary>
	public void CheckpointSubmitClassCode()
	{
		AnalyticsManager.Instance.LogEvent("Checkpoint:ClassCode:Submit");
		string codeString = string.Empty;
		if (checkpointClassCode.activeSelf)
		{
			codeString = checkpointClassCodeInput[LoginManager.Instance.visibleIdx].value;
		}

		if (codeString != string.Empty)
		{
			if (checkpointClassCode.activeSelf)
			{
				checkpointClassCodeLoadingPanel[LoginManager.Instance.visibleIdx].SetActive(true);
			}
			SocialManager.Instance.VerifyClassCode(codeString, HandleSocialEvents.Instance.gameObject, false);
		}
	}

	/// <summary>
	/// Undoes the QR view; the iso world comes back only while the checkpoint is open.
	/// </summary>
	public void BackFromQrButtonPressed()
	{
		AnalyticsManager.Instance.LogEvent("Checkpoint:ClassCode:CancelQR");

		ReferenceManagerSplash.Instance.loginScreenCamera.gameObject.SetActive(false);
		LoginManager.Instance.DestroyQrObject();
		checkpointClassCode.SetActive(true);
		checkpointClassCodeLoadingPanel[LoginManager.Instance.visibleIdx].SetActive(false);
		if (CheckpointActive)
		{
			IsoWorld.Instance.isoWorldRoot.SetActive(true);
		}
	}

	/// <summary>
	/// Success moves on to the real-name panel, pre-filled with the given name. Failure turns the
	/// header into the error text and colour and shows the exclamation icon.
	/// </summary>
	public void ClassCodeResponse(bool success, string realName = "")
	{
		checkpointClassCodeLoadingPanel[LoginManager.Instance.visibleIdx].SetActive(false);
		if (success)
		{
			AnalyticsManager.Instance.LogEvent("Checkpoint:ClassCode:AddedCode");
			checkpointClassCode.SetActive(false);
			LoginManager.Instance.ResetRealNamePanel(realName);
			checkpointRealNamePanel.SetActive(true);
		}
		else
		{
			AnalyticsManager.Instance.LogEvent("Checkpoint:ClassCode:FailedCode");
			if (checkpointClassCode.activeSelf)
			{
				checkpointClassCodeHeaderLabel[LoginManager.Instance.visibleIdx].text = LanguageManager.Instance.GetTextValue("PopupTitleStlDownload");
				checkpointClassCodeHeaderLabel[LoginManager.Instance.visibleIdx].color = new Color(239.0f / 255.0f, 55.0f / 255.0f, 66.0f / 255.0f);
				checkpointClassCodeSubHeaderLabel[LoginManager.Instance.visibleIdx].text = LanguageManager.Instance.GetTextValue("CheckpointEnterCodeSubHeaderError");
			}
			ShowCheckpointHeroIcon(1);
		}
	}

	public void SubmitRealName()
	{
		LoginManager.Instance.SubmitRealName();
	}

	public void BackFromRealName()
	{
		UpdatePanel(checkpointClassCodeInput, checkpointClassCodeHeaderLabel, checkpointClassCodeSubHeaderLabel, "CheckpointEnterCodeHeader",
			"CheckpointEnterCodeSubHeader", new Color(0, 173.0f / 255.0f, 168.0f / 255.0f));
		checkpointClassCode.SetActive(true);
	}

	/// <summary>
	/// Skipping the class code finishes user creation when a user is being created; otherwise it
	/// closes the checkpoint.
	/// </summary>
	public void DontHaveProductKeyPressed()
	{
		AnalyticsManager.Instance.LogEvent("Checkpoint:ClassCode:DontHave");
		AnalyticsManager.Instance.LogUnityAnalyticsEvent("checkpointDontHaveClassCode");
		checkpointClassCode.SetActive(false);
		if (LoginManager.Instance.creatingUser)
		{
			LoginManager.Instance.OnCreatedUser();
		}
		else
		{
			CloseCheckpoint();
		}
	}

	/// <summary>
	/// Shows the no-password confirmation; ConfirmSkipPassword carries on from there, and
	/// BackToAddPassword returns to the password panel.
	/// </summary>
	public void SkipPasswordPressed()
	{
		HideErrors();
		checkpointPassword.SetActive(false);
		checkpointNoPassword.SetActive(true);
		ShowCheckpointHeroIcon(0);
	}

	public void ConfirmSkipPassword()
	{
		AnalyticsManager.Instance.LogEvent("Checkpoint:Password:ConfirmSkip");
		ShowClassFlowIfNeeded();
	}

	/// <summary>
	/// Decides what follows the password step. An UnlockCode in the reply is verified directly.
	/// Otherwise, online outside the UAE regions with detected classes, the detected-class login
	/// panel opens; online at a known address without a class code, the checkpoint reopens on the
	/// code panel; anything else finishes user creation or closes the checkpoint.
	/// </summary>
	public void ShowClassFlowIfNeeded(Dictionary<string, object> aData = null)
	{
		bool bypassClassFlow = aData != null && aData.ContainsKey("UnlockCode");

		if (!bypassClassFlow && SocialManager.Instance.activeRegion != EnuRegion.UAE && SocialManager.Instance.activeRegion != EnuRegion.UAEStaging && SocialManager.Instance.m_bIsConnectedToInternet && LoginManager.Instance._detectedClasses.Count() > 0)
		{
			checkpointRoot.SetActive(false);
			ReferenceManagerSplash.Instance.loginScreenCamera.gameObject.SetActive(true);
			LoginManager.Instance.loginStep1.SetActive(true);
			LoginManager.Instance.ipDetectedPanel.SetActive(true);
		}
		else if (!bypassClassFlow && SocialManager.Instance.m_bIsConnectedToInternet && LoginManager.Instance.detectedKnownIp && UserSettings.Instance.GetCodeID() == 0)
		{
			OpenCheckpointOfType(true);
		}
		else
		{
			if (bypassClassFlow)
			{
				// Copies the unlock code under CodeUID before handing the dictionary to
				// VerifyCodeReply.
				aData["CodeUID"] = aData["UnlockCode"];
				HandleSocialEvents.Instance.VerifyCodeReply(aData);
			}

			if (LoginManager.Instance.creatingUser)
			{
				MakerAssets.Instance.SetLocalUserInfo(false);

				LoginManager.Instance.OnCreatedUser();
			}
			else
			{
				CloseCheckpoint();
			}
		}
	}

	public void BackToAddPassword()
	{
		checkpointNoPassword.SetActive(false);
		UpdatePanel(checkpointPasswordInput, checkpointPasswordHeader, checkpointPasswordSubHeader, "CheckpointPasswordHeader",
			"CheckpointPasswordSubHeader", new Color(0, 173.0f / 255.0f, 168.0f / 255.0f), checkpointPasswordInput2);
		checkpointPassword.SetActive(true);
		checkpointPasswordLoading[LoginManager.Instance.visibleIdx].SetActive(false);
	}

	/// <summary>
	/// In China the password flow starts on the password panel, so back closes the checkpoint
	/// there. Elsewhere it returns to the linking panel, with its camera view and no hero icon.
	/// </summary>
	public void BackToDoYouUse()
	{
		bool isChina = false;
		if (SocialManager.Instance.activeRegion == EnuRegion.China || SocialManager.Instance.activeRegion == EnuRegion.ChinaStaging)
		{
			isChina = true;
		}

		if (isChina)
		{
			CloseCheckpoint();
			return;
		}

		checkpointPassword.SetActive(false);
		checkpointDoYouUse.SetActive(true);
		ReferenceManagerSplash.Instance.home3DSceneCamera.transform.position = ReferenceManagerSplash.Instance.home3DSceneTransformDoYouUse[LoginManager.Instance.visibleIdx].position;
		ReferenceManagerSplash.Instance.home3DSceneCamera.transform.rotation = ReferenceManagerSplash.Instance.home3DSceneTransformDoYouUse[LoginManager.Instance.visibleIdx].rotation;
		checkpointQuestionMark[LoginManager.Instance.visibleIdx].SetActive(false);
		checkpointExclamationPoint[LoginManager.Instance.visibleIdx].SetActive(false);
	}

	/// <summary>
	/// Switches both password inputs between plain and masked text, then redraws their labels.
	/// </summary>
	public void CheckpointShowPasswordToggled(UIButtonSelectable showButton)
	{
		if (showButton.isSelected)
		{
			checkpointPasswordInput[LoginManager.Instance.visibleIdx].inputType = UIInput.InputType.Standard;
			checkpointPasswordInput2[LoginManager.Instance.visibleIdx].inputType = UIInput.InputType.Standard;
		}
		else
		{
			checkpointPasswordInput[LoginManager.Instance.visibleIdx].inputType = UIInput.InputType.Password;
			checkpointPasswordInput2[LoginManager.Instance.visibleIdx].inputType = UIInput.InputType.Password;
		}
		checkpointPasswordInput[LoginManager.Instance.visibleIdx].UpdateLabel();
		checkpointPasswordInput2[LoginManager.Instance.visibleIdx].UpdateLabel();
	}

	public void CheckpointPasswordSubmit()
	{
		// An empty first input sends nothing. Otherwise it shows loading and sends the first
		// input's value to ChangePassword.
		if (checkpointPasswordInput[LoginManager.Instance.visibleIdx].value == string.Empty)
		{
			return;
		}
		checkpointPasswordLoading[LoginManager.Instance.visibleIdx].SetActive(true);
		AnalyticsManager.Instance.LogEvent("Checkpoint:Password:Submit");
		SocialManager.Instance.ChangePassword(checkpointPasswordInput[LoginManager.Instance.visibleIdx].value, HandleSocialEvents.Instance.gameObject);
	}

	// Clear any previous errors e.g. on back button or on password panel input changed
	public void HideErrors()
	{
		// Headers in the normal colour have a red component of 0, so any red above 0 marks an
		// error state that needs resetting.
		if (checkpointPasswordHeader[LoginManager.Instance.visibleIdx].color.r > 0)
		{
			checkpointPasswordHeader[LoginManager.Instance.visibleIdx].text = LanguageManager.Instance.GetTextValue("CheckpointPasswordHeader");
			checkpointPasswordHeader[LoginManager.Instance.visibleIdx].color = new Color(0, 173.0f / 255.0f, 168.0f / 255.0f);
			checkpointPasswordSubHeader[LoginManager.Instance.visibleIdx].text = LanguageManager.Instance.GetTextValue("CheckpointPasswordSubHeader");
			ShowCheckpointHeroIcon(0);
		}
		passwordMismatchErrors[LoginManager.Instance.visibleIdx].SetActive(false);
	}

	/// <summary>
	/// Success continues into the class flow; failure is only logged, with the loading indicator
	/// already hidden.
	/// </summary>
	public void AddPasswordResponse(bool success)
	{
		checkpointPasswordLoading[LoginManager.Instance.visibleIdx].SetActive(false);
		if (success)
		{
			AnalyticsManager.Instance.LogEvent("Checkpoint:Password:Set");
			ShowClassFlowIfNeeded();
		}
		else
		{
			Debug.Log("add password unsuccessful... what am i supposed to do here?");
		}
	}

	public void BackFromEnterPasswordPressed()
	{
		HideErrors();
		checkpointPassword.SetActive(false);
		CloseCheckpoint();
	}

	/// <summary>
	/// While creating a user, back from the code goes to the detected-class panel when classes were
	/// detected, and otherwise to the forced password flow. Outside user creation it closes the
	/// checkpoint.
	/// </summary>
	public void BackFromEnterClassCodePressed()
	{
		if (LoginManager.Instance.creatingUser)
		{
			if (LoginManager.Instance._detectedClasses.Count() > 0)
			{
				checkpointRoot.SetActive(false);
				ReferenceManagerSplash.Instance.loginScreenCamera.gameObject.SetActive(true);
				LoginManager.Instance.loginStep1.SetActive(true);
				LoginManager.Instance.ipDetectedPanel.SetActive(true);
			}
			else
			{
				OpenCheckpointOfType(false, true);
			}
		}
		else
		{
			CloseCheckpoint();
		}
	}

	/// <summary>
	/// Shows or hides the loading indicator on every layout, and pauses or resumes the visible
	/// prompt timer to match.
	/// </summary>
	public void ToggleDoYouUseLoadingIndicators(bool show)
	{
		foreach (GameObject go in checkpointDoYouUseLoading)
		{
			go.SetActive(show);
		}
		if (show)
		{
			checkpointDoYouUsePrompt[LoginManager.Instance.visibleIdx].ManualPause();
		}
		else
		{
			checkpointDoYouUsePrompt[LoginManager.Instance.visibleIdx].ManualResume();
		}
	}

	/// <summary>
	/// Each linking button logs its provider, starts that provider's loopback login and hides the
	/// loading indicators.
	/// </summary>
	public void LinkToApplePressed()
	{
		AnalyticsManager.Instance.LogEvent("Checkpoint:LinkTo:Apple");
		CyneRa.OAuth2.AppleOAuth2.LoginLoopbackAddress(true);
		ToggleDoYouUseLoadingIndicators(false);
	}

	public void LinkToCleverPressed()
	{
		AnalyticsManager.Instance.LogEvent("Checkpoint:LinkTo:Clever");
		CyneRa.OAuth2.CleverOAuth2.LoginLoopbackAddress(true);
		ToggleDoYouUseLoadingIndicators(false);
	}

	public void LinkToGooglePressed()
	{
		AnalyticsManager.Instance.LogEvent("Checkpoint:LinkTo:Google");
		CyneRa.OAuth2.GoogleOAuth2.LoginLoopbackAddress(true);
		ToggleDoYouUseLoadingIndicators(false);
	}

	public void LinkToMicrosoftPressed()
	{
		AnalyticsManager.Instance.LogEvent("Checkpoint:LinkTo:Microsoft");
		CyneRa.OAuth2.MicrosoftOAuth2.LoginLoopbackAddress(true);
		ToggleDoYouUseLoadingIndicators(false);
	}
    public void LinkToSchoologyPressed()
    {
        AnalyticsManager.Instance.LogEvent("Checkpoint:LinkTo:Schoology");
        CyneRa.OAuth2.SchoologyOAuth.LoginLoopbackAddress(true);
        ToggleDoYouUseLoadingIndicators(false);
    }
    public void LinkToUAEMOEPressed()
    {
        AnalyticsManager.Instance.LogEvent("Checkpoint:LinkTo:UAEMOE");
        CyneRa.OAuth2.UAEMOEOAuth2.LoginLoopbackAddress(true);
        ToggleDoYouUseLoadingIndicators(false);
    }
	public void LinkToWeChatPressed()
	{
		// no current implementation for china
	}

	/// <summary>
	/// Runs when the chosen account is already linked to another user. It returns to the linking
	/// panel, shows the in-use popup and clears the web view's cookies when a web view exists.
	/// </summary>
	public void CheckpointUserLinkedError(string username)
	{
		checkpointDoYouUse.SetActive(true);
		ToggleDoYouUseLoadingIndicators(false);

		PopupManager.Instance.ShowEmailInUsePopup(username);
		if (SampleWebView.Instance != null)
		{
			SampleWebView.Instance.ClearCookies();
		}
	}

	/// <summary>
	/// Finishes the active challenge when the reward reply arrives, then updates the reward panel
	/// if it is open.
	/// </summary>
	public void RewardResponseReceived()
	{
		CompleteActiveChallenge();
		if (CompleteStepsHandler.Instance.standardRewardPanel.activeSelf)
		{
			CompleteStepsHandler.Instance.RewardReceived();
		}
	}

	/// <summary>
	/// Starts the shape reward. It slides the polaroid away, spawns the capsule on the Popups layer
	/// (the capsule and its direct children only) and moves it along capsule_reward_path over 1.5
	/// s. CapsulePathComplete runs at the end of the path and uses the stored mesh.
	/// </summary>
	public void ShowMeshReward(DataModelMesh dataModelMesh)
	{
		// move the current object offscreen
		iTween.MoveTo(ReferenceManagerStart.Instance.polaroidObject, iTween.Hash("position", ReferenceManagerStart.Instance.polaroidOffScreen.localPosition, "islocal", true, "time", 0.75f, "easetype", "easeInSine"));
		_capsule = Instantiate(LevelUpStinger.Instance.capsulePrefab, capsuleSpawnPosition.position, LevelUpStinger.Instance.capsulePrefab.transform.rotation) as GameObject;
		_capsule.layer = LayerMask.NameToLayer("Popups");
		foreach (Transform tran in _capsule.transform)
		{
		  tran.gameObject.layer = LayerMask.NameToLayer("Popups");
		}

		iTween.MoveTo(_capsule, iTween.Hash(
			"path", iTweenPath.GetPath("capsule_reward_path"),
			"movetopath", false,
			"time", 1.5f,
			"easetype", "easeOutQuad",
			"oncomplete", "CapsulePathComplete",
			"oncompletetarget", gameObject));

		_meshToAward = dataModelMesh;
	}

	/// <summary>
	/// Opens the capsule, waits 0.5 s, then builds a view of the rewarded mesh scaled so its
	/// largest side is 0.75 units and spins it in a loop; bounds of 2 × 1 × 0.5 give a scale of
	/// 0.375. The mesh id then goes to the top of the shape library and of each category this user
	/// tagged it with, a new category triggering a refresh, and the mesh is unlocked in the grids.
	/// </summary>
	IEnumerator CapsulePathComplete()
	{
		// the top of the capsule opens, reveal the reprent surface for that part
		iTween.RotateBy(_capsule.transform.Find("top").gameObject, iTween.Hash("x", 0.2f, "islocal", true, "time", 1));
		yield return new WaitForSeconds(0.5f);

		var randomMesh = DataModelShape.CreateShape(_meshToAward.uniqueID, "", Vector3.zero, Vector3.one);

		_shapeRewardObject = new GameObject(_meshToAward.meshName);
		var viewShape = _shapeRewardObject.AddComponent<ViewShape>();
		viewShape.SetupView(randomMesh, 0, false, true, false, true, false);
		_shapeRewardObject.GetComponent<Renderer>().material = LevelUpStinger.Instance.rewardShapeMaterial;
		_shapeRewardObject.GetComponent<Renderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
		_shapeRewardObject.GetComponent<Renderer>().reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;

		var bounds = viewShape.GetBound(true);
		var scale = 0.75f / Mathf.Max(new float[] { bounds.size.x, bounds.size.y, bounds.size.z });
		_shapeRewardObject.transform.localScale = Vector3.one * scale;
		_shapeRewardObject.transform.rotation = Quaternion.Euler(45, 0, 0);
		_shapeRewardObject.transform.position = shapeRewardPositionTransform.position;

		// rotate the shape
		iTween.RotateBy(_shapeRewardObject, iTween.Hash("z", 1, "time", 10, "islocal", true, "easetype", "linear", "looptype", "loop"));

		// put the mesh in the lists
		if (HandleSocialEvents.Instance.meshInCategoriesIds.ContainsKey("_shape_library"))
		{
			HandleSocialEvents.Instance.meshInCategoriesIds["_shape_library"].Insert(0, _meshToAward.uniqueID); // put it at the top of the list
		}

		bool addedNewCategory = false;

		foreach (var tagData in _meshToAward.tagDatas)
		{
			if (tagData.userID == SocialManager.Instance.m_nUserID)
			{
				if (HandleSocialEvents.Instance.meshInCategoriesIds.ContainsKey(tagData.text))
				{
					HandleSocialEvents.Instance.meshInCategoriesIds[tagData.text].Insert(0, _meshToAward.uniqueID);
				}
				else
				{
					HandleSocialEvents.Instance.meshInCategoriesIds.Add(tagData.text, new List<string> {_meshToAward.uniqueID});
					addedNewCategory = true;
				}
			}
		}

		if (addedNewCategory)
		{
			ShapePanelManager.Instance.RefreshUserCategories(); // it'll get picked up at re-open
		}

		ShapeExplorer.Instance.UnlockShapeInGrids(_meshToAward.uniqueID, true);
		
		_meshToAward = null;
		awaitingMeshReward = false;
	}

	/// <summary>
	/// Destroys the spinning shape and the capsule when they exist.
	/// </summary>
	public void ClearMeshReward()
	{
		if (_shapeRewardObject != null)
		{
			Destroy(_shapeRewardObject);
		}

		if (_capsule != null)
		{
			Destroy(_capsule);
		}
	}

	/// <summary>
	/// Unlinks a deleted design. If it was the daily challenge's design, only that challenge is
	/// cleared. Otherwise the local user-challenge files with the design are deleted, and the first
	/// matching user challenge is removed from each loaded challenge.
	/// </summary>
	public void RemoveDesignFromAnyChallenges(string designUID)
	{
		// handle daily challenge special behaviour, because it operates differently
		var dailyChallenge = MakerAssets.Instance.GetDailyChallenge();

		if (dailyChallenge.UserDesignUID == designUID)
		{
			ClearUserDesignFromChallenge(dailyChallenge);
			return;
		}

		MakerAssets.Instance.DeleteUserChallengeWithDesignUid(designUID);

		foreach (Challenge challenge in challenges)
		{
			foreach (UserChallenge userChallenge in challenge.userChallenges)
			{
				if (userChallenge.designUID == designUID)
				{
					challenge.userChallenges.Remove(userChallenge);
					AnalyticsManager.Instance.LogEvent("Challenge:DeleteDesign");
					// Stopping right after the removal keeps the foreach from moving on over a
					// list it just modified, which would throw.
					break;
				}
			}
		}
	}

	public void ClearUserDesignFromChallenge(Challenge challenge)
	{
		// update local and server
		// Now setting status to this rather than status to "" which then in the challenge.Status getter would result in "complete" when set from "waiting"
		if (challenge.UserChallenge != null)
		{
			MakerAssets.Instance.UpdateUserChallenge(challenge, SocialManager.Instance.m_nUserID, "", challenge.UserChallenge.status, null);
			if (SocialManager.Instance.m_bIsConnectedToInternet)
			{
				SocialManager.Instance.UpdateUserChallenge("", challenge.UserChallenge.status, challenge.id, HandleSocialEvents.Instance.gameObject);
			}
		}
	}

	/// <summary>
	/// Shows other users' designs for the active challenge. It sets the title (fixed and wrapped
	/// for Arabic), resets every polaroid, requests matching levels tagged with the challenge id
	/// sorted by effort, and flies the polaroids in; FillChallengeGallery places the results later.
	/// </summary>
	public void ShowChallengeGallery()
	{
		iTween.Stop(galleryRootObject, true);
		if (ArabicFixer.IsCurrentLanguageArabic)
		{
			var fixedTitle = ArabicFixer.Fix(activeChallenge.title, true);
			fixedTitle  = ArabicFixer.GetCorrectMultiLineText(fixedTitle, galleryTitleLabel.width,
				galleryTitleLabel.bitmapFont, galleryTitleLabel.ArabicFontSize);
			galleryTitleLabel.text = fixedTitle;
		}
		else
		{
			galleryTitleLabel.text = activeChallenge.title;
		}

		for (int i = 0; i < challengePolaroids.Length; i++)
		{
			challengePolaroids[i].transform.localPosition = _initalPolaroidLocalPositions[i];
			challengePolaroids[i].transform.localRotation = Quaternion.identity;
			challengePolaroids[i].Clear(true); // prevent it doing a fade out tween
			challengePolaroids[i].gameObject.SetActive(true); // in case we close back to a different screen
		}

		galleryRootObject.SetActive(true);
		SocialManager.Instance.GetMatchingLevels("_challenge" + activeChallenge.id, -1, -1, false, -1, 
			false, challengePolaroids.Length, 0, "effort", "desc", "", false, false, HandleSocialEvents.Instance.gameObject, "challenge" + activeChallenge.id, false, -1);

		for (int i = 0; i < challengePolaroids.Length; i++)
		{
			// Polaroids are staggered 0.15 s apart: polaroid 3 starts moving at 0.45 s and
			// rotating at 0.7 s.
			float delay = i * 0.15f;
			iTween.MoveTo(challengePolaroids[i].gameObject, iTween.Hash("position", polaroidTargetTransforms[i].localPosition, "islocal", true, "time", 0.5f, "delay", delay, "easetype", "easeOutExpo"));
			iTween.RotateTo(challengePolaroids[i].gameObject, iTween.Hash("z", polaroidTargetTransforms[i].localEulerAngles.z, "islocal", true, "time", 0.25f, "delay", delay+0.25f, "easetype", "easeOutExpo"));
		}

		MasterAudio.PlaySoundAndForget("PolaroidsSlideIn");
	}

	public bool IsChallengePolaroid(BrowserItemClick browserItemClick)
	{
		foreach (var polaroid in challengePolaroids)
		{
			if (polaroid == browserItemClick)
			{
				return true;
			}
		}

		return false;
	}

	public void CloseChallengeGallery()
	{
		foreach (var polaroid in challengePolaroids)
		{
			polaroid.Clear(true);
		}
		galleryRootObject.SetActive(false);
	}

	/// <summary>
	/// Polaroid i shows design i. Thumbnails already loaded show at once, missing ones are fetched
	/// online when a URL exists, and polaroids beyond the list are hidden.
	/// </summary>
	public void FillChallengeGallery(List<DesignInfo> designs)
	{
		for (int i = 0; i < challengePolaroids.Length; i++)
		{
			if (designs.Count > i)
			{
				if (!challengePolaroids[i].gameObject.activeSelf)
				{
					challengePolaroids[i].gameObject.SetActive(true);
				}
				DesignInfo design = designs[i];
				challengePolaroids[i].SetDesignInfo(design);
				challengePolaroids[i].RefreshDesignInfo(false);

				if (design.GetThumbnailSnapshot() != null)
				{
					challengePolaroids[i].OnImageReceived();
				}
				else if (design.GetThumbnailSnapshot() == null &&
				         design.thumbnailUrl != "" &&
				         SocialManager.IsConnectedToInternet)
				{
					StartCoroutine(SocialManager.Instance.GetCoverPicture(design, true, true, challengePolaroids[i].gameObject));
				}
			}
			else
			{
				challengePolaroids[i].gameObject.SetActive(false);
			}
		}
	}

	public void ContinueOnPolaroidsPressed()
	{
		DesignManager.Instance.EndCompleteDesignProcess(true, false);
	}

	public void ShowMeMorePressed()
	{
		// Reads the id and title first, ends the design process, then searches for designs tagged
		// with this challenge and hides the challenge screen.
		int idToSearch = activeChallenge.id;
		string titleToDisplay = activeChallenge.title;
		DesignManager.Instance.EndCompleteDesignProcess(true, true);
		DesignManager.Instance.createNewDesignInfoPanel.SetActive(false);
		Search.Instance.OnSubmit("_challenge" + idToSearch, titleToDisplay);
		HideChallengeScreen();
	}

	public void WatchChallengeVideoEditorButtonPressed()
	{
		lastClickedChallenge = activeChallenge;
		HelpManager.Instance.PlayMovie("challenge");
	}

	/// This function loads a challenge from disk if necessary and returns
	/// the relevant Challenge
	public Challenge LoadChallenge(int challengeType, int challengeID)
	{
		// append user progress to challenge objects loaded from disk:
		foreach (var loadedChallenge in challenges)
		{
			Debug.Log("Looking for " + challengeType + ", " + challengeID + ". Have " + (int)loadedChallenge.challengeType + ", " + loadedChallenge.id + ", " + loadedChallenge.idx);
			if (loadedChallenge.id == challengeID && (int) loadedChallenge.challengeType == challengeType)
			{
				return loadedChallenge;
			}
		}

		// Chinese cultures read the zh folder and every other language reads en. Only curriculum,
		// daily and tutorial types have local files.
		string path = System.IO.Path.Combine("challenges", LanguageManager.Instance.CurrentlyLoadedCulture.languageCode.StartsWith("zh") ? "zh" : "en");
		if (challengeType == (int)Challenge.ChallengeType.curriculum)
		{
			path = System.IO.Path.Combine(path, "curriculum");
		}
		else if (challengeType == (int)Challenge.ChallengeType.daily)
		{
			path = System.IO.Path.Combine(path, "daily");
		}
		else if (challengeType == (int)Challenge.ChallengeType.tutorial)
		{
			path = System.IO.Path.Combine(path, "tutorial");
		}
		else
		{
			Debug.Log("We don't store challenges for " + challengeType);
			return null;
		}


		TextAsset loadedChallengeFile = null;

		if (challengeType == (int)Challenge.ChallengeType.curriculum) // do some sort-of deep searching so we don't have to move files
		{

			string pathPrefix = path;
			// loop through sub-folders

			for (int i = 0; i <= 9; i++)
			{
				// Tries sub-folders 0 to 9 in order and stops at the first hit: id 42 tries
				// challenges/en/curriculum/0/42.chl, then 1/42.chl, and so on.
				path = System.IO.Path.Combine(pathPrefix, System.IO.Path.Combine(i.ToString(),challengeID + ".chl"));
				Debug.Log("Attempt load from: " + path);
				loadedChallengeFile = Resources.Load<TextAsset>(path);

				if (loadedChallengeFile != null)
				{
					break;
				}
			}
		}
		else
		{
			path = System.IO.Path.Combine(path, challengeID + ".chl");
			Debug.Log("Attempt load from: " + path);
			loadedChallengeFile = Resources.Load<TextAsset>(path);
		}

		if (loadedChallengeFile == null)
		{
			Debug.Log("No such file, or some such error");
			return null;
		}

		var challenge = new Challenge();
		challenge.Deserialize(loadedChallengeFile.bytes);

		// load in the user's values
		string challengeFileExtMask = SocialManager.Instance.m_nUserID + "_" + challenge.id + "_*";
		var challengeFiles = System.IO.Directory.GetFiles(MakerAssets.PATH_USER_CHALLENGES, challengeFileExtMask);
			// fields are (userID,challengeID,designUID)
		if (challengeFiles.Length != 0)
		{
			foreach (var challengeFile in challengeFiles)
			{
				System.IO.FileInfo fileinfo = new System.IO.FileInfo(challengeFile);
				var loadedFileHandle = fileinfo.OpenRead();

				var userChallenge = new UserChallenge();

				var fileData = new byte[fileinfo.Length];
				loadedFileHandle.Read(fileData, 0, fileData.Length);
				loadedFileHandle.Close();

				userChallenge.Deserialize(fileData);

				challenge.userChallenges.Add(userChallenge);
			}

			// do some sorting in case there is more than one
			if (challengeFiles.Length > 1)
			{
				// When there are several records, they are ordered by creation time, oldest first.
				challenge.userChallenges = challenge.userChallenges.OrderBy(x => x.createdAt).ToList();
			}
		}

		// Appended directly without AddChallenge, so it lands at the end of the list whatever its
		// idx.
		challenges.Add(challenge);

		return challenge;
	}
}
