/*
 * Reacts to session events for a single live component: connection regained, online or offline
 * login, language changes, and per-frame work in Update. Awake publishes the component through
 * Instance and seeds the "_44" and "_23" category entries with the basic and classic shape lists.
 * OnLoggedIn takes one of two paths. Online, it starts server fetches and a login timeout that
 * Update counts down. Offline, it polls FinishLoggingInWhenOffline every half second until local
 * content has loaded, then builds categories from local meshes. Update also drains queued mesh
 * groups, one per frame, once all their conversions are complete.
 */
using System.Collections.Generic;
using UnityEngine;
using SmartLocalization;
using System;
using Firebase.Auth;
using MHLab.PATCH.Debugging;

public partial class HandleSocialEvents : MonoBehaviour
{
  //EVENTS
  public event AudioReceived audioReceivedEvent;

  // Object references
  public List<ConvertableDataModelMesh> meshesToConvert;
  /// <summary>
  /// Queue of group ids awaiting completion. Update only examines the first entry each frame and
  /// removes it once every meshesToConvert entry with that group id reports complete.
  /// </summary>
  private List<string> meshGroupsReadyToProcess = new List<string>();
  public Dictionary<string, GameObject> receiversByGroupId;
  /// <summary>
  /// Assigned in Awake. If several components exist, the last one to wake is the one Instance
  /// returns.
  /// </summary>
  private static HandleSocialEvents instance;

  // Public variables
  public List<string> meshesToShare;
  [HideInInspector] public List<string> textureInDrawerIDs, videoInDrawerIDs;
  [HideInInspector] public List<string> meshInDrawerIDs;
  /// <summary>
  /// Maps a category id to the mesh ids shown in it. The "_44" entry holds the same list object as
  /// _basicShapeIds, so filling either one is seen through both.
  /// </summary>
  public Dictionary<string, List<string>> meshInCategoriesIds = new Dictionary<string, List<string>>();
  public Dictionary<string, List<string>> meshInVoxelCategoriesIds = new Dictionary<string, List<string>>();
  public Dictionary<string, List<string>> meshInHeroCategoriesIds = new Dictionary<string, List<string>>();
  [HideInInspector] public List<string> meshInToyDesignerDrawerIDs;
  [HideInInspector] public List<string> meshInVoxelDrawerIDs;
  [HideInInspector] public List<string> meshInHeroDrawerIDs;
  [HideInInspector] public List<string> groupInDrawerIDs, groupTemplateIDs;
  [HideInInspector] public List<string> swatchTextureIDs, swatchVideoIDs;
  [HideInInspector] public Dictionary<string, object>[] swatchData;
  [HideInInspector] public List<string> designsViewed;
  public Dictionary<string, object>[] wheelPrices, truckPrices, deckPrices, shipmentPrices;
  public bool isWaitingForOwnedDesigns;
  private bool isWaitingForMeshes;
  public bool isWaitingForHeroMeshes;
  public bool isWaitingForChallenges;
  public bool isFetchingCompletedChallenges;
  public bool isFetchingShapePackSmallImages;
  public bool isFetchingInitialHeroMeshUids;
  public float timeoutLengthForLogin;
  /// <summary>
  /// Seconds left before the slow-login dialog. It only decreases while countingForLoginTimeout is
  /// true, and OnLoggedIn and CancelDataRetrieval reset it to timeoutLengthForLogin.
  /// </summary>
  private float _timeoutTimer;
  public bool countingForLoginTimeout;
  public bool moreMissingMeshes;
  private string _lastSavedDesignId;
  private int _numSavesOnThisDesign;
  private int _addMeshCallsInProgress;

  private bool _parsingOwnedDesigns;
  private List<DesignInfo> _ownedDesigns = new List<DesignInfo>();
  System.Threading.Thread _ownedDesignsThread;

  // Coroutines
  public Coroutine loadLocalContentCoroutine;

  // Shapes
  private List<string> _basicShapeIds = new List<string>();
  /// <summary>
  /// Returns the list object itself, the same one registered under "_44" in Awake.
  /// </summary>
  public List<string> BasicShapeIds { get { return _basicShapeIds; } }
  private List<string> _classicShapeIds = new List<string>();
  public List<string> ClassicShapeIds { get { return _classicShapeIds; } }

  //STATE
  [HideInInspector] public bool isLoggedIn;

  /// <summary>
  /// Null until Awake has run on the component.
  /// </summary>
  public static HandleSocialEvents Instance
  {
    get { return instance; }
  }

  /// <summary>
  /// Reflects only isWaitingForMeshes, not the other public waiting flags.
  /// </summary>
  public bool IsWaitingForData
  {
    get { return this.isWaitingForMeshes; }
  }

  void Awake()
  {
    instance = this;

    // Stores the list references rather than copies, so later additions to _basicShapeIds and
    // _classicShapeIds appear in these categories without being re-added.
    meshInCategoriesIds.Add("_44", _basicShapeIds);
    meshInVoxelCategoriesIds.Add("_23", _classicShapeIds);
  }

  void Start()
  {
    LanguageManager.Instance.OnChangeLanguage += OnLanguageChanged;
  }

  /// <summary>
  /// Asks the server again only for meshes that lack a name in the newly loaded culture.
  /// </summary>
  private void OnLanguageChanged (LanguageManager thisLanguageManager)
  {
    // Skipped while the language is switched as part of login, and when nobody is logged in.
    if (SocialManager.Instance.switchingLanguageOnLogin || !SocialManager.IsLoggedIn)
      return;

    //meshes that have no name in the newly loaded language yet
    List<string> missingMeshIds = new List<string>();
    foreach (KeyValuePair<string, DataModelMesh> kv in MeshManager.Instance.Meshes)
    {
      // Generated meshes are never requested. For example, with culture code "fr", a mesh whose
      // localisationsName only has an "en" key is added, and so is one whose dictionary is null.
      if (!kv.Value.isGenerated)
      {
        if (kv.Value.localisationsName == null || !kv.Value.localisationsName.ContainsKey(thisLanguageManager.CurrentlyLoadedCulture.languageCode))
          missingMeshIds.Add(kv.Key);
      }
    }

    // The list is passed even when nothing is missing.
    SocialManager.Instance.GetBasicMeshInfo(missingMeshIds, gameObject);
  }

  /// <summary>
  /// Empties the share, drawer and viewed lists, then refills the toy designer drawer with a fixed
  /// id set.
  /// </summary>
  public void ClearLists()
  {
    meshesToShare.Clear();
    meshInDrawerIDs.Clear();
    meshInVoxelDrawerIDs.Clear();
    meshInToyDesignerDrawerIDs.Clear();
    designsViewed.Clear();

    //HACK
    Debug.Log("Hack to set toy designer meshes");
    // Fixed id set written into the toy designer drawer after every clear.
    string[] toySetIds = new string[] {"99c41a02-1f7f-4d2f-a070-444811d8a279", "88120f5c-f8e4-4fb9-ac10-b3e28a1c8e2f", "0a671570-1276-4443-9e13-5da6322b43f9", "0f6cb31e-5b39-4adb-b070-80e8bf235d9a", "174432a7-c606-44b4-a995-7e7357d35b40",
      "e69fa981-efa9-4b2a-8e56-d0dcf320d932", "77e3080c-d183-4564-8fae-03e31b2e4a49", "9b1678dc-0633-4901-b0c2-de6d8591f317", "9f00a683-5d48-4b4f-9f66-7dbb7b02d3ba", "ba415917-73ee-4b7c-81ea-1a1aa7bc7a16",
      "e9ece05e-15bd-4c10-b1e9-d90441118940", "03e3d597-05ca-4514-a51b-95971c5cdad7", "8539e7b0-4c3c-46d5-ac48-c24fc96e0600", "a9c14d7f-4b76-4b0a-a9b4-d6e9e5475ea6", "ca6c3ba8-228a-4ace-9e30-3aa16526262c",
      "7591eed7-6092-443e-80fd-a0ca170bb22d", "fe57c399-7b90-45bd-b4b9-7aea2bb5da05", "03c9b861-9630-49cc-973e-6eb09159e37f", "015f03c2-3111-41b9-afd9-2420212997f8", "12cbe9aa-ace2-4f22-ad89-b99157b0cda1",
      "57bd8868-22fe-49de-b688-ab2d9c8638e3", "79c126c8-563b-40a9-9cf2-92b3c58fe070", "95c05cde-ee7c-4a89-a17e-5ee01d9c7fad", "64c9c85f-8bb5-456b-8265-e0d4a5b66804", "4d1bec4b-6db0-41b3-8160-c7b90f0049ab",
      "ac7d3f79-fd9e-4688-81bb-60bd033101ed", "a2bdc1dd-42ac-4434-b94f-df3b1eb7d85f", "2c248fbd-6fb9-4880-9ac9-3cee936997aa", "2020389b-fd70-40a2-b5c3-cd3f356a2f19", "ffbad59e-7ab3-479c-b701-1dc7c72cafd3",
      "f47d8c0a-e29d-4900-a5a3-b956a7b9961a", "f719692f-feb1-4869-b5ac-87774d4886a2", "5950e132-060b-4694-8bac-13ee737388d0", "ebe7b059-1201-4522-861c-1e0e9a111b69", "c0134f07-da26-4690-9643-b8b6567d66f9",
      "5490d1a4-10d5-44b4-ad00-23ea407d8bf6", "0e1244d3-db0f-4a53-9f64-cf6eb69fbfbb", "c5c2a325-4d86-4f57-93ad-da58d5e87fb2", "c7094584-da97-478a-a73f-c6e148e78134", "f5d7ef23-cdb5-4a8f-98f4-f7dda1ad97aa",
      "fc753907-5cfc-43f4-9164-ff28ca401ea3", "afe74341-3df8-48c9-a8da-abb96180cc34", "0fdf01ed-da14-420f-acd2-999e661ec1b3", "ca0275ff-9df0-4840-8ee0-417a4ad8d02d", "60de9e90-2efa-46ad-9665-84512f8fe928",
      "575af95a-c3fa-4059-bd62-aa963b80f6c0"};
    meshInToyDesignerDrawerIDs.AddRange(toySetIds);

    // Only meshes already present in MeshManager get the flag. Ids whose mesh is not yet loaded
    // stay in the drawer list without being flagged.
    foreach (string id in toySetIds)
    {
      DataModelMesh dMesh = MeshManager.Instance.GetMeshData(id);
      if (dMesh != null) dMesh.isInToyDesignerDrawer = true;
    }
  }

  public void OnConnectionGained()
  {
    // True only when the login camera is inactive, the start references exist, the web view is
    // hidden and no login or logout is in progress. The same value is used for the first two
    // arguments.
    bool showProfileSounds = !ReferenceManagerSplash.Instance.loginScreenCamera.gameObject.activeSelf && ReferenceManagerStart.Instance != null && !ReferenceManagerStart.Instance.webView.visible && !SocialManager.Instance.m_bLoggingInOutInProgress;
    UserSettings.Instance.UpdateProfileButton(showProfileSounds, showProfileSounds, false);

    // Repeats on every reconnect until teacherPinChecked becomes true.
    if (!SocialManager.Instance.teacherPinChecked)
      SocialManager.Instance.CheckTeacherPin(gameObject);

    // A user id of 0 or below skips all syncing, even when logged in.
    if (SocialManager.IsLoggedIn && SocialManager.Instance.m_nUserID > 0)
    {
      // While the owned-design fetch is still pending, it is restarted instead of syncing, so the
      // local-to-server syncs only run once that flag has been cleared.
      if (isWaitingForOwnedDesigns)
        StartCoroutine(SocialManager.Instance.GetOwnedDesigns(gameObject));
      else
      {
        //do potential save
        SyncLocalToServerDesign();
        RemoveDeletedDesigns();
        SyncLocalToServerUserChallenges();
        SyncLocalToServerUserTasks();
      }

      CheckForUnsyncedMeshes();

      // Category lists with fewer than 50 ids are dropped. A "_drawn" list of 12 ids is removed,
      // while one with 50 or more is kept. FinishLoggingInWhenOffline creates these four keys.
      if (meshInCategoriesIds.ContainsKey("_drawn") && meshInCategoriesIds["_drawn"].Count < 50)
      {
        meshInCategoriesIds.Remove("_drawn");
      }

      if (meshInCategoriesIds.ContainsKey("_imported") && meshInCategoriesIds["_imported"].Count < 50)
      {
        meshInCategoriesIds.Remove("_imported");
      }

      if (meshInVoxelCategoriesIds.ContainsKey("_mine") && meshInVoxelCategoriesIds["_mine"].Count < 50)
      {
        meshInVoxelCategoriesIds.Remove("_mine");
      }

      if (meshInVoxelCategoriesIds.ContainsKey("_community") && meshInVoxelCategoriesIds["_community"].Count < 50)
      {
        meshInVoxelCategoriesIds.Remove("_community");
      }

      // The open editor's panel is repopulated only if its grid has no children, using the shaper
      // or voxel category that matches the design type.
      if (ShapeManager.Instance != null && ShapeManager.Instance.isEditorEnabled && ShapeManager.Instance.GetDesign() != null)
      {
        if (ShapeManager.Instance.GetDesign().designType == EnuDesignType.Shaper && ReferenceManagerStart.Instance.shape3DInShapePanelGrid.transform.childCount == 0 && ShapePanelManager.Instance != null)
        {
          ShapePanelManager.Instance.UserCategoryChanged(UserSettings.Instance.currentCategory, true);
        }
        else if (ShapeManager.Instance.GetDesign().designType == EnuDesignType.Voxel && ReferenceManagerStart.Instance.shape3DInVoxelGrid.transform.childCount == 0 && VoxelPanelManager.Instance != null)
        {
          VoxelPanelManager.Instance.UserCategoryChanged(UserSettings.Instance.currentCategoryVoxel, true);
        }
      }

      // Runs on every reconnect with a positive user id.
      HeroEditor.Instance.ClearDrawers(false);
      // Challenge building states and the notice board are only refreshed while the iso world is
      // showing.
      if (IsoWorld.Instance.isoWorldRoot.activeSelf)
      {
        ChallengeManager.Instance.UpdateBuildingEnabledStates();
        if (IsoWorld.Instance.lookingAtDailyChallenge)
          IsoWorld.Instance.UpdateNoticeBoard();
      }
      // During onboarding the tabs unlock only after the NewUserIntro phase; otherwise they follow
      // worldAvailableForUser.
      if (Onboarding.Instance.onboardingActive)
        HomeMenu.Instance.SetUnlockableTabsEnabledState(Onboarding.Instance.phase > Onboarding.Phase.NewUserIntro);
      else
        HomeMenu.Instance.SetUnlockableTabsEnabledState(SocialManager.Instance.worldAvailableForUser);
    }

    // The offline overlays are hidden whether or not a user is logged in.
    foreach (GameObject offlineOverlay in LoginManager.Instance.offlineOverlays)
      offlineOverlay.SetActive(false);

    //we hide the offline overlay on the login screen for UAE product since they're cool with using it offline
    if (SocialManager.Instance.activeRegion == EnuRegion.UAE || SocialManager.Instance.activeRegion == EnuRegion.UAEStaging)
      LoginManager.Instance.SetOnlineOverlayState(true);

    // Called last, after the overlays and login state have been updated.
    DesignManager.Instance.ConfigureGalleryOnlineState();
  }

  /// <summary>
  /// createAccount loads the hero instead of fetching owned designs. syncedId is passed to
  /// RecheckOwnedDesigns. showMakersIntro only reaches HideLoginScreen.
  /// </summary>
  public void OnLoggedIn(bool showMakersIntro = false, bool createAccount = false, int syncedId = 0)
  {
    MakerAssets.Instance.SetPaths(false);

    // Shows the group chooser and returns before any other state changes, so isLoggedIn keeps its
    // previous value.
    if (SocialManager.Instance.m_bGroupLoginActive && !SocialManager.Instance.m_bGroupLoginChosen)
    {
      LoginManager.Instance.ShowGroupLoginScreen();
      return;
    }

    SocialManager.Instance.LoadUserList();
    // Drawer lists are cleared and the toy set restored before local content starts loading.
    ClearLists();

    if (DesignManager.Instance != null)
      DesignManager.Instance.RecheckOwnedDesigns(syncedId);

    // The handle is kept in loadLocalContentCoroutine.
    loadLocalContentCoroutine = StartCoroutine(MakerAssets.Instance.LoadLocalContent(false));

    if (Competition.Instance != null && Competition.Instance.currentCompetitionDetails != null)
    {
      // 168 is used as the cache resolution for both the competition banner and the training lab
      // poster.
      int cachedBannerResolution = 168;
      // Both images are cached only when competition details are present.
      StartCoroutine(MakerAssets.Instance.CacheRuntimeImages("competitions/", "competition_" + Competition.Instance.currentCompetitionDetails.id, Competition.Instance.currentCompetitionDetails.banner_url, cachedBannerResolution));

      StartCoroutine(MakerAssets.Instance.CacheRuntimeImages("training_lab/", "training_lab_poster", "world/training_lab_poster.png", cachedBannerResolution));
    }

		if (MakerAssets.showTimeStamps)
		{
			// Elapsed seconds since ticksAtStart. DateTime ticks are 100 ns units, so 25,000,000
			// ticks prints as "2.50".
			Debug.LogWarning ("Timestamp: " + new TimeSpan(DateTime.Now.Ticks - MakerAssets.ticksAtStart).TotalSeconds.ToString("N2") + " - HandleSocialEvents->OnLoggedIn after loading local content");
		}

    UserSettings.Instance.RefreshShowTips(true);

    if (DesignManager.Instance != null)
    {
      DesignManager.Instance.isPreview = false;
      DesignManager.Instance.SetVisibleGalleryScopeButtons(SocialManager.Instance.m_eViewingPolicy, false);

      DesignManager.Instance.userEditingDesignCalledThisSession = false;
    }

    if (ShapePanelManager.Instance != null && ShapePanelManager.Instance.drawButton.isSelected)
    {
      ShapePanelManager.Instance.drawButton.ChangeSelection(false);
      ShapePanelManager.Instance.OnDrawButtonClicked(false);
    }

    TODOList.Instance.SaveOnboardingUserTasks();
    AnalyticsManager.Instance.LoggedIn();

    // Online path, skipped for the image maker. The else branch below handles offline login.
    if (SocialManager.IsConnectedToInternet && !SocialManager.Instance.isImageMaker)
    {
      if (SocialManager.IsLoggedIn)
      {
        //Send log immediately after an acceptable login to try get blob URL before a possible crash occurs
        Debugger.SendLogfile();

        // Starts the login timeout. Update shows the slow-connection dialog once the timer drops
        // below zero.
        _timeoutTimer = timeoutLengthForLogin;
        countingForLoginTimeout = true;

        // Current progress flags are copied into localUserInfo and saved.
        // FinishLoggingInWhenOffline restores exactly these fields on a later offline login.
        SocialManager.Instance.localUserInfo.hasCreatedFirstDesign = SocialManager.Instance.userHasCreatedFirstDesign;
        SocialManager.Instance.localUserInfo.hasUsedFinishProcess = SocialManager.Instance.userHasUsedFinishProcess;
        SocialManager.Instance.localUserInfo.hasMadeMaze = GameBrowser.Instance.hasMadeMaze;
        SocialManager.Instance.localUserInfo.hasUnlockedWorld = SocialManager.Instance.worldAvailableForUser;
        SocialManager.Instance.localUserInfo.doneCustomPartTutorial = SocialManager.Instance.doneCustomPartTutorial;
        SocialManager.Instance.localUserInfo.curriculum = SocialManager.Instance.curriculum;
        SocialManager.Instance.localUserInfo.onboardingStep = (int)Onboarding.Instance.phase;
        SocialManager.Instance.localUserInfo.unlockCode = UserSettings.Instance.codeID;
        SocialManager.Instance.localUserInfo.classCode = UserSettings.Instance.categoryID;
        SocialManager.Instance.localUserInfo.memberLevel = SocialManager.Instance.tempMemberLevel;
        SocialManager.Instance.localUserInfo.finishedOnboardingTasks = TODOList.Instance.hasCompletedOnboardingTasks;
        SocialManager.Instance.localUserInfo.Save();

        // A new account loads the hero and leaves isWaitingForOwnedDesigns unchanged.
        if (createAccount)
          StartCoroutine(UserSettings.Instance.LoadHero(true));
        else
        {
          StartCoroutine(SocialManager.Instance.GetOwnedDesigns(gameObject));
          // StartCoroutine runs GetOwnedDesigns up to its first yield before returning, so this
          // flag is set after that first step. The loading labels mirror the flag.
          isWaitingForOwnedDesigns = true;
          if (DesignManager.Instance != null)
            DesignManager.Instance.ownedDesignsLoadingLabel.SetActive(isWaitingForOwnedDesigns);
          UserSettings.Instance.heroLoadingLabel.SetActive(isWaitingForOwnedDesigns);
        }

        StartCoroutine(SyncLocalToServerMesh());

        //missing challenges check
        SyncLocalToServerUserChallenges();
        // Runs alongside the mesh sync coroutine started just above.
        SyncLocalToServerUserTasks();

        if (ChallengeManager.Instance != null)
        {

          // Challenges are cleared before UpdateBuildingEnabledStates runs a few lines below.
          ChallengeManager.Instance.ClearChallenges();
        }

        RemoveDeletedDesigns();

        if (ChallengeManager.Instance != null)
          ChallengeManager.Instance.UpdateBuildingEnabledStates();

        // Marks challenges, completed challenges and hero meshes as pending for this login.
        isWaitingForChallenges = true;
        isFetchingCompletedChallenges = true;
        isWaitingForHeroMeshes = true;

        // On low-memory devices the small shape pack images are never fetched, and their flag
        // stays as it was.
        if (!PerfManager.Instance.IsLowMemoryDevice())
        {
          ShapeExplorer.Instance.GetSmallShapePackImages();
          isFetchingShapePackSmallImages = true;
        }
      }

      // Registration and polling both run whenever a NotificationsManager instance exists, even if
      // the user is not logged in.
      if (NotificationsManager.Instance)
      {
        //register for notifications
        NotificationsManager.Instance.RegisterForNotifications();
      }

      if (NotificationsManager.Instance)
        NotificationsManager.Instance.SwitchPollingStatus(true, true);

    // The login screen is hidden only when no sync is running and the user is not
    // offline-from-login. A running sync stops the timeout. If neither condition holds, the timer
    // keeps running. offlineFromLogin is reset to false further down this branch.
    if (!SocialManager.Instance.syncInProgress && !SocialManager.Instance.offlineFromLogin)
        StartCoroutine(LoginManager.Instance.HideLoginScreen(showMakersIntro));
    else if (SocialManager.Instance.syncInProgress)
      countingForLoginTimeout = false;

    Debug.Log("HandleSocialEvents.. stl upload.. stlToLoadAfterLogin = " + LoginManager.Instance.stlToLoadAfterLogin);
      // A queued STL is uploaded once and the queue is set to "", so a later login does not upload
      // it again.
      if (!string.IsNullOrEmpty(LoginManager.Instance.stlToLoadAfterLogin))
      {
        StartCoroutine(MeshImporter.Instance.StartMeshUpload(LoginManager.Instance.stlToLoadAfterLogin));
        LoginManager.Instance.stlToLoadAfterLogin = "";
      }

      UserSettings.Instance.settingsPageButton.SetActive(false);

      SocialManager.Instance.offlineFromLogin = false;

      SocialManager.Instance.GetWifiName();
    }
    else
    {
      // Offline path: no timeout is counted. The image maker never marks itself
      // offline-from-login.
      countingForLoginTimeout = false;

      if (!SocialManager.Instance.isImageMaker)
        SocialManager.Instance.offlineFromLogin = true;

      //poll until the local content has loaded to finish logging in offline
      InvokeRepeating("FinishLoggingInWhenOffline", 0, 0.5f);
    }

    // Set on both paths, even though the offline path finishes later in
    // FinishLoggingInWhenOffline.
    isLoggedIn = true;
  }

  void Update()
  {
    // Fires once per countdown because the flag is cleared. If the login camera is no longer
    // active by then, nothing is shown.
    if (countingForLoginTimeout)
    {
      if (_timeoutTimer < 0)
      {
        countingForLoginTimeout = false;

        if (ReferenceManagerSplash.Instance.loginScreenCamera.gameObject.activeSelf)
        {
          LanguageManager lm = LanguageManager.Instance;
          // The popup calls CancelDataRetrieval on this object. Its bool chooses going offline
          // over waiting again.
          PopupManager.Instance.ShowYesNoPopup(lm.GetTextValue("DialogTitle17"), lm.GetTextValue("DialogContent29"), lm.GetTextValue("ButtonGoOffline"), lm.GetTextValue("ButtonWait"), gameObject, "CancelDataRetrieval", PopupType.message, 10, false);

          LoginManager.Instance.HideLoadingIndicator();

          // Tags the open popup; CancelDataRetrieval clears the tag.
          PopupManager.Instance.currentPopupData = "SlowConnectionOnLogin";
        }
      }

      // The decrement follows the check, so the dialog appears on the first frame after the timer
      // has gone negative.
      _timeoutTimer -= Time.deltaTime;
    }

    // At most one group is processed per frame.
    if (meshGroupsReadyToProcess.Count > 0)
    {
      string groupId = meshGroupsReadyToProcess[0];
      ConvertableDataModelMesh converter = null;

      // Stops at the first incomplete converter of the group. converter ends up as the first
      // complete entry of the group, and its design id is compared below.
      bool allComplete = true;
      foreach (ConvertableDataModelMesh mc in meshesToConvert)
      {
        if (mc.groupId == groupId)
        {
          if (!mc.complete)
          {
            allComplete = false;
            break;
          }
          else if (converter == null)
          {
            converter = mc;
          }
        }
      }

      if (allComplete)
      {
        // Design loading is finished only if the canvas is waiting for missing meshes and the open
        // design's globalUID matches the group's design id.
        if (ShapeManager.Instance != null && ShapeManager.Instance.shapeCanvas.bIsWaitingForMissingMeshes &&
            ShapeManager.Instance.GetDesign() != null && ShapeManager.Instance.GetDesign().globalUID == converter.sDesignID)
        {
          // The image maker finishes through ProductCreator; otherwise DesignManager finishes only
          // when the editor is waiting to open.
          if (SocialManager.Instance.isImageMaker)
            ProductCreator.Instance.FinishLoadingDesign();
          else if (ShapeManager.Instance.bWaitingToGoToEditor)
            DesignManager.Instance.FinishLoadingDesign();

          ShapeManager.Instance.shapeCanvas.bIsWaitingForMissingMeshes = false;
          ShapeManager.Instance.shapeCanvas.missingMeshes.Clear();
        }

        // Iterates backwards so RemoveAt does not shift entries that have not been visited yet.
        for (int i = meshesToConvert.Count - 1; i >= 0; i--)
        {
          if (meshesToConvert[i].groupId == groupId)
            meshesToConvert.RemoveAt(i);
        }
        // Removes the first occurrence only. A duplicated group id is checked again next frame.
        meshGroupsReadyToProcess.Remove(groupId);
      }
    }
  }

  /// <summary>
  /// Only removes deleted designs.
  /// </summary>
  public void GetInfoForNewAccount()
  {
    RemoveDeletedDesigns();
  }

  /// <summary>
  /// Callback for the slow-login popup.
  /// </summary>
  public void CancelDataRetrieval(bool goOffline)
  {
    PopupManager.Instance.currentPopupData = "";

    if (goOffline)
    {
      // Going offline returns to the login screen.
      SocialManager.Instance.SetForcedOfflineMode(false);
      LoginManager.Instance.ShowLoginScreen(false);
    }
    else
    {
      // Waiting restarts the full timeout and shows the loading indicator again.
      _timeoutTimer = timeoutLengthForLogin;
      countingForLoginTimeout = true;

      LoginManager.Instance.ShowLoadingIndicator();
    }
  }

  /// <summary>
  /// Stores the credentials on SocialManager before OnLoggedIn, which takes its offline branch when
  /// there is no connection. Onboarding tasks load afterwards, and the auto-login keys are written
  /// last.
  /// </summary>
  public void LoginOffline(string username, string password, int userId)
  {
    SocialManager.Instance.m_sUsername = username;
    SocialManager.Instance.m_sPassword = password;
    SocialManager.Instance.m_nUserID = userId;

    HomeMenu.Instance.SetUnlockableTabsEnabledState(true);
    OnLoggedIn();
    TODOList.Instance.LoadOnboardingTasksForUser();

    // Save the account credentials for auto-login.
    PlayerPrefs.SetInt("AutoLogin", 1);
    PlayerPrefs.SetString("Username", username);
    PlayerPrefs.SetInt("UserID", userId);
    PlayerPrefs.SetString("PasswordHash", password);
  }

  /// <summary>
  /// Polled every 0.5 seconds by InvokeRepeating from OnLoggedIn. Each call does nothing until the
  /// start references and MakerAssets exist and both local loads have finished. It then runs once
  /// and cancels the polling at the end.
  /// </summary>
  public void FinishLoggingInWhenOffline()
  {
    if (ReferenceManagerStart.Instance != null && MakerAssets.Instance != null &&
        !MakerAssets.Instance.isLoadingLocalDesigns && !MakerAssets.Instance.isLoadingLocalMeshes)
    {
      // Restores the fields saved on the last online login. Without saved info the current values
      // remain.
      if (SocialManager.Instance.localUserInfo != null)
      {
        SocialManager.Instance.userHasCreatedFirstDesign = SocialManager.Instance.localUserInfo.hasCreatedFirstDesign;
        SocialManager.Instance.userHasUsedFinishProcess = SocialManager.Instance.localUserInfo.hasUsedFinishProcess;
        SocialManager.Instance.doneCustomPartTutorial = SocialManager.Instance.localUserInfo.doneCustomPartTutorial;
        GameBrowser.Instance.hasMadeMaze = SocialManager.Instance.localUserInfo.hasMadeMaze;
        SocialManager.Instance.worldAvailableForUser = SocialManager.Instance.localUserInfo.hasUnlockedWorld;
        ChallengeBrowser.Instance.seenUserChallenges = SocialManager.Instance.localUserInfo.seenUserChallenges;
        SocialManager.Instance.curriculum = SocialManager.Instance.localUserInfo.curriculum;
        Onboarding.Instance.phase = (Onboarding.Phase)SocialManager.Instance.localUserInfo.onboardingStep;
        UserSettings.Instance.codeID = SocialManager.Instance.localUserInfo.unlockCode;
        UserSettings.Instance.categoryID = SocialManager.Instance.localUserInfo.classCode;
        SocialManager.Instance.tempMemberLevel = SocialManager.Instance.localUserInfo.memberLevel;
        TODOList.Instance.hasCompletedOnboardingTasks = SocialManager.Instance.localUserInfo.finishedOnboardingTasks;
      }

      UserSettings.Instance.profileUsernameLabel.text = SocialManager.Instance.m_sUsername;
      // The default hero and hero load are skipped while a user is being created.
      if (!LoginManager.Instance.creatingUser)
      {
        HeroEditor.Instance.PopulateDefaultHeroMeshes(true);
        StartCoroutine(UserSettings.Instance.LoadHero(true));
      }

      // The internal categories are appended to the user's shaper and voxel category lists.
      UserSettings.Instance.userCategories.AddRange(UserSettings.Instance.internalCategories);
      UserSettings.Instance.userCategoriesVoxel.AddRange(UserSettings.Instance.internalCategoriesVoxel);

      List<DataModelMesh> myDrawings = new List<DataModelMesh>();
      List<DataModelMesh> myImported = new List<DataModelMesh>();
      List<DataModelMesh> myCreations = new List<DataModelMesh>();
      List<DataModelMesh> communityCreations = new List<DataModelMesh>();
      List<DataModelMesh> shapePackCreations = new List<DataModelMesh>();
      List<DataModelMesh> otherCreations = new List<DataModelMesh>();

      // Sorts unlocked meshes outside the "_44" and "_23" categories whose base data loads.
      // Flat-extruded and voxel meshes go by category into drawn, imported or other. Shape meshes
      // go by owner, then community, then shape pack.
      foreach (DataModelMesh dm in MeshManager.Instance.Meshes.Values)
      {
        if (dm != null && dm.unlocked && (dm.category == null || (dm.category != "_44" && dm.category != "_23")))
        {
          if (dm.GetBaseData(false))
          {
            if (dm.meshType == DataModel.MeshType.FlatExtruded || dm.meshType == DataModel.MeshType.Voxel)
            {
              if (dm.category == "_drawn")
                myDrawings.Add(dm);
              else if (dm.category == "_imported")
                myImported.Add(dm);
              else
                otherCreations.Add(dm);
            }
            else if (dm.meshType == DataModel.MeshType.Shape)
            {
              if (dm.ownerID == SocialManager.Instance.m_nUserID)
                myCreations.Add(dm);
              else if (dm.category == "_community")
                communityCreations.Add(dm);
              else
                shapePackCreations.Add(dm);
            }
          }
        }
      }

      // The "_drawn", "_imported", "_mine" and "_community" keys are always created, even when
      // empty. The lists are replaced only when matching meshes exist.
      if (!meshInCategoriesIds.ContainsKey("_drawn"))
        meshInCategoriesIds.Add("_drawn", new List<string>());
      if (myDrawings.Count > 0)
        meshInCategoriesIds["_drawn"] = MakerAssets.Instance.GetLocalMeshListForCategory(myDrawings, false);

      if (!meshInCategoriesIds.ContainsKey("_imported"))
        meshInCategoriesIds.Add("_imported", new List<string>());
      if (myImported.Count > 0)
        meshInCategoriesIds["_imported"] = MakerAssets.Instance.GetLocalMeshListForCategory(myImported, false);

      // An "_offline" category is added to both the list and the map only when there are
      // uncategorised meshes.
      if (otherCreations.Count > 0)
      {
        if (!UserSettings.Instance.userCategories.Contains("_offline"))
          UserSettings.Instance.userCategories.Add("_offline");

        if (!meshInCategoriesIds.ContainsKey("_offline"))
          meshInCategoriesIds.Add("_offline", new List<string>());
        meshInCategoriesIds["_offline"] = MakerAssets.Instance.GetLocalMeshListForCategory(otherCreations, false);
      }

      if (!meshInVoxelCategoriesIds.ContainsKey("_mine"))
        meshInVoxelCategoriesIds.Add("_mine", new List<string>());
      if (myCreations.Count > 0)
        meshInVoxelCategoriesIds["_mine"] = MakerAssets.Instance.GetLocalMeshListForCategory(myCreations, false);

      if (!meshInVoxelCategoriesIds.ContainsKey("_community"))
        meshInVoxelCategoriesIds.Add("_community", new List<string>());
      if (communityCreations.Count > 0)
        meshInVoxelCategoriesIds["_community"] = MakerAssets.Instance.GetLocalMeshListForCategory(communityCreations, false);

      if (shapePackCreations.Count > 0)
      {
        if (!UserSettings.Instance.userCategoriesVoxel.Contains("_offline"))
          UserSettings.Instance.userCategoriesVoxel.Add("_offline");

        if (!meshInVoxelCategoriesIds.ContainsKey("_offline"))
          meshInVoxelCategoriesIds.Add("_offline", new List<string>());
        meshInVoxelCategoriesIds["_offline"] = MakerAssets.Instance.GetLocalMeshListForCategory(shapePackCreations, false);
      }

      // Falls back when the saved category has no offline content. For example, a server category
      // id is replaced by "_44", and the voxel equivalent by "_23".
      if (UserSettings.Instance.currentCategory != "_drawn" && UserSettings.Instance.currentCategory != "_imported" && UserSettings.Instance.currentCategory != "_44")
        UserSettings.Instance.currentCategory = "_44";

      if (UserSettings.Instance.currentCategoryVoxel != "_mine" && UserSettings.Instance.currentCategoryVoxel != "_community" && UserSettings.Instance.currentCategoryVoxel != "_23")
        UserSettings.Instance.currentCategoryVoxel = "_23";

      SocialManager.Instance.doneCustomPartTutorial = true; // Just to make sure it's enabled on offline login.

      // Offline challenge data is set only when a ChallengeManager exists.
      if (ChallengeManager.Instance != null)
        ChallengeManager.Instance.SetOfflineChallengeData();

      // The logged-in state on SocialManager is set here for the offline path.
      SocialManager.Instance.m_bIsLoggedIn = true;

      StartCoroutine(LoginManager.Instance.HideLoginScreen(false));

      // The hero picture is applied only if one exists for the current user.
      Texture2D texture = UserSettings.Instance.GetHeroPicForCurrentUser();
      if (texture)
        UserSettings.Instance.heroTexture.mainTexture = texture;

      // Stops the repeating invoke after the first successful pass.
      CancelInvoke("FinishLoggingInWhenOffline");
    }
  }
}
