/*
 * Singleton MonoBehaviour that runs the design gallery's UI state and the in-memory design
 * collections. Awake publishes Instance and hooks the wrap-content item event; Start pulls the
 * current search options and subscribes to language changes. Language changes, gallery switches
 * and search setup keep the scope, sort and type popups and the search fields consistent. Design
 * lookups search the owned, featured, searched, previewed and recently-used collections in a fixed
 * order, with challenge top designs taking precedence. Cleared lists are moved into a bounded
 * least-recently-used cache unless memory is low, in which case their textures are freed at once.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System;
using SmartLocalization;
using UnityEngine.SceneManagement;
using RenderHeads.Media.AVProMovieCapture;
using ArabicSupport;

public partial class DesignManager : MonoBehaviour
{
/// <summary>
/// Changed through SetGalleryType, which returns early when the value is unchanged so the search
/// fields are only rewritten on a real switch.
/// </summary>
public DesignManager.GalleryType galleryType;
public DesignManager.PlatformState platformState;
	
	public AttributionPanel galleryAttributionPanel;

	public UIButtonSelectable[] matcapButtons;
	public Texture[] matcapTextures;
	public Material skyboxMat;

	public FinishPanel regularFinishPanel;
	public FinishPanel competitionFinishPanel;

	public GameObject depthInputObject;
	public Transform workspaceItemsParent;

	public GameObject wearItNowButton;
	public GameObject wearItNowLoadingIndicator;

	[HideInInspector]
	public bool drawingLocked;

	public string[] excludeDefaultUids;

	public UILabel specialModeLabel;
	public GameObject groupingControlPanel;

	public GameObject browserItemTemplate;
	public GameObject gridPanel;

	public UILabel backButtonLabel;
	public GameObject galleryRoot;
	public GameObject selectedGalleryItemRoot;

	public Renderer sphereRenderer;

	public GameObject buyDesignControls;
	public UILabel buyDesignLabel;
	public GameObject buyDesignCuratorPrefab;
	/// <summary>
	/// Instance of buyDesignCuratorPrefab, kept separate from the prefab reference.
	/// </summary>
	GameObject _buyDesignCurator;
	public Transform curatorOnscreenTransform;
	public Transform curatorOffscreenTransform;
	public float buyDesignCuratorScale;

	public ButtonPopup searchScopeOptions;
	public ButtonPopup searchSortOptions;
	public ButtonPopup searchTypeOptions;
	public ButtonPopup searchOwnerOptions;
	public GameObject[] scopeDividers;

	public GameObject searchBox;

	public UIButtonSelectable buttonGallery;
	public UIButtonSelectable buttonMyDesigns;
	public UIButtonSelectable buttonOtherUsersDesigns;

	public GameObject buttonClassMultipleExtension;
	public GameObject multiClassPopup;
	public GameObject classButtonPrefab;
	public Transform popupMultipleClassButtonParent;

	public GameObject[] disableForMultipleClassPanel;

	bool _multiClassVisible;

	public UIButtonSelectable buttonHallOfFame;
	public UIButtonSelectable buttonCurrentEntries;

	public GameObject[] objectsToTweenOnStart;

	public GameObject buttonClearResultsObject;
	public GameObject ownedDesignsLoadingLabel;

	[HideInInspector]
	public bool isOtherUserDesigns;

	public SpeechBubble curatorSpeechBubble;
	public GameObject offlineGalleryItem;

	public GameObject[] selectedGalleryItemsToDisableForCurator;

	/// <summary>
	/// Cleared to null by Start and ClearDesigns, and compared against buttonMyDesigns in
	/// OnChangeLanguage to pick the back-button text.
	/// </summary>
	[HideInInspector]
	public UIButtonSelectable currentGallery;
	[HideInInspector]
	public UIButtonSelectable previousGallery;
	/// <summary>
	/// Filled in Start from Search.Instance.GetCurrentSearchOptions(false).
	/// </summary>
	[HideInInspector]
	public string searchOptionsWhenSwitchingGalleries;

	[HideInInspector]
	public bool designFromGallery;

	public GameObject menuButtons;

	public GameObject createNewDesignInfoPanel;
	public UILabel createNewDesignInfoLabel;

	public GameObject buttonResultsCreate;
	public GameObject buttonResultsSearch;

	/// <summary>
	/// Last fallback consulted by GetDesign, after the default and template designs.
	/// </summary>
	public DesignInfo designFromNotification;

	public bool featuredDesignsReceived;
	public bool allFeaturedDesignsReceived;

	/// <summary>
	/// Assigned in Awake, but only when the scene guard there does not destroy this object.
	/// </summary>
	public static DesignManager Instance;

	[HideInInspector]
	public GameObject selectedGalleryItem;
	[HideInInspector]
	public DesignInfo selectedDesign;
	public GameObject playbackPanelPrefab;

	public UIPanel mainHomeScreenPanel;
	public LoadingIndicator loadingIndicator;

	[HideInInspector]
	public bool isPreview;

	public Camera playbackCamera;
	public GameObject playbackDataParent;
	public GameObject mapNavPopup;
	public GameObject prefabImageTarget;
	public GameObject UIPanel3D;
	public GameObject UIPanelDoodler;
	public GameObject UIPanelVoxel;
	public GameObject UIPanelGears;
	public UniflowGallery uniflowGallery;
	/// <summary>
	/// True while the editor shapes camera's CameraOrbit has constant rotation active, which is
	/// read as the video-recording state.
	/// </summary>
	public bool RecordingVideo { get { return ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<CameraOrbit>().constantRotationActive;}}

	[HideInInspector]
	public bool duplicatedOthersDesign;
	public bool creatingNewDesign;
	public bool savingDesignInLeaveEditor;
	public bool gettingMeshesForDesign { get; set; }

	[HideInInspector]
	public bool needsScrollViewReset;

	public UIWrapContent wrapContent;
	public int currentGalleryStartIndex;

	/// <summary>
	/// Debounce flag set for one second by OnGalleryEndReachedDelay, so repeated end-reached calls
	/// from the wrap content are ignored.
	/// </summary>
	bool _galleryEndReachedRunning;
	int childIndex;
	bool currentlyResettingGallery;

	public GameObject heartParticlePrefab;

	int _lastGalleryStartEventIdx;
	public bool onlineLastGalleryChange;

	private Vector3 originalFeaturedButtonPosition;

	Quaternion _origCameraRotation;
	Vector3 _origCameraPosition;
	Transform _shapesCameraParent;
	GameObject _rotationParent;

	public UISlider micSensitivitySlider;
	public UISlider recordingTimeSlider;

	public bool ownerOfCurrentDesign;
	public bool inMyDesignsView { get; set; }

	public int origMatcap;
	public Color origColor { get; set; }
	public float origMetallic { get; set; }
	public float origSmoothness { get; set; }
	public float origNormal { get; set; }

	public ResizePlatformControlUI resizePlatformControlUI;

	public GameObject buyDesignButton;
	public GameObject buyConfirmPurchaseButton;

	public int actions;

	public bool printAreaVisible { get; set; }

	Vector3 _resizeInput;
	public bool userEditingDesignCalledThisSession { get; set; }

	bool hasBeenArabic;
	NGUIText.Alignment originalTitleAlignment;
	NGUIText.Alignment originaleDescriptionAlignment;

	public DesignLoadReason designLoadReason;

	/// <summary>
	/// Loaded from Resources on first use if not assigned in the inspector.
	/// </summary>
	public GameObject _designBrowserPrefab;
	/// <summary>
	/// Cached so later ShowDesignBrowser calls reuse the same instance instead of instantiating
	/// another.
	/// </summary>
	InfiniteScrollDesigns _designBrowser;
	/// <summary>
	/// Opens the Design Browser UI and loads all of the current user's designs.
	/// </summary>
	/// <param name="shouldCreateIfNotExist">Whether or not the function should create a new Design Browser if none yet exists</param>
	/// <returns>The Design Browser object instance. This can be used to call the browser's public functions after this function is called.</returns>
	public InfiniteScrollDesigns ShowDesignBrowser(bool shouldCreateIfNotExist = true)
	{
		// The prefab is instantiated under popupHighRoot and the scroll component is found under
		// its "scrollPanel" child, so the prefab must contain that child.
		if (!_designBrowser && shouldCreateIfNotExist)
		{
			if (!_designBrowserPrefab) _designBrowserPrefab = Resources.Load("Prefabs/DesignBrowser") as GameObject;
			GameObject go = Instantiate(_designBrowserPrefab, ReferenceManagerSplash.Instance.popupHighRoot.transform);
			_designBrowser = go.transform.Find("scrollPanel").GetComponentInChildren<InfiniteScrollDesigns>();
		}
		// With shouldCreateIfNotExist false and no existing browser, null is returned.
		if (!_designBrowser) return null;
		// Every successful call activates the overlay and reruns Search, even when the browser
		// already existed.
		ReferenceManagerSplash.Instance.overlayPanel.SetActive(true);
		_designBrowser.Search();
		return _designBrowser;
    }

	public DesignInfo leaveEditorDesignOverride;

	/// <summary>
	/// Example: an owner opening with reason showReplay gets false, because replay, AR and
	/// video-recording loads are view-only whoever owns the design; HeroLook designs are never
	/// editable.
	/// </summary>
	public bool ShouldBeEditable()
	{
		//editable = user is owner of design, or loaded from template in curriculum mode or in tutorial
		return (ownerOfCurrentDesign || designLoadReason == DesignLoadReason.editTemplate || PopupTutorials.Instance.ActiveTutorial != null) && 
			(designLoadReason != DesignLoadReason.showReplay &&
			 designLoadReason != DesignLoadReason.doAR &&
			designLoadReason != DesignLoadReason.recordVideo && 
			(selectedDesign == null || selectedDesign.designType != EnuDesignType.HeroLook));
	}

	public bool ShouldBeFullscreen()
	{
		// Fullscreen is the negation of the embedded-editor conditions. Example: an editable
		// design loaded with reason normal while no game is playing and no tutorial game is active
		// returns false; the same design loaded for recordVideo returns true.
		return !(ShouldBeEditable() &&
			designLoadReason != DesignLoadReason.recordVideo &&
			(designLoadReason != DesignLoadReason.playGame || GameMaker.Instance.activeGame == null || !GameMaker.Instance.activeGame.fullScreenPlayMode) &&
			(designLoadReason != DesignLoadReason.normal || GameMaker.Instance.gameState != GameState.Playing) &&
			(GameMaker.Instance.activeGame == null || !GameMaker.Instance.activeGame.tutorial) &&
			(selectedDesign == null || selectedDesign.designType != EnuDesignType.HeroLook));
	}

	void Awake()
	{
		if (ReferenceManagerSplash.Instance == null)
		{
			// Without the splash reference manager, these two scenes destroy this object before
			// Instance is assigned or the wrap-content event is hooked.
			if (SceneManager.GetActiveScene().name == "Maker3DStart" ||
				 SceneManager.GetActiveScene().name == "Maker3DEditor")
			{
				Destroy(this.gameObject);
				return;
			}
		}

		Instance = this;

		selectedDesign = null;

		// Add wrapped children initialization event
		wrapContent.onInitializeItem += GalleryItemWrapped;
	}

	void Start()
	{
		if (ReferenceManagerSplash.Instance == null)
		{
			// Same scene guard as Awake, so no search, language or tween setup happens on an
			// object already marked for destruction.
			if (SceneManager.GetActiveScene().name == "Maker3DStart" ||
				 SceneManager.GetActiveScene().name == "Maker3DEditor")
			{
				return;
			}
		}

		currentGallery = null;
		currentModule = EnuDesignType.Normal;
		// Overrides the inspector value with the home menu's tab, so gallery comparisons use the
		// same object HomeMenu selects.
		buttonMyDesigns = HomeMenu.Instance.myDesignsTab;
		selectedGalleryItemRoot.SetActive(false);
		searchOptionsWhenSwitchingGalleries = Search.Instance.GetCurrentSearchOptions(false/*bFormatForTaglib*/);

		LanguageManager levelLanguageManager = LanguageManager.Instance;
		levelLanguageManager.OnChangeLanguage += OnChangeLanguage;
		// Called once directly so labels and buttons reflect the current language before any
		// change event fires.
		OnChangeLanguage(levelLanguageManager);

		foreach (GameObject go in objectsToTweenOnStart)
			iTween.RotateBy(go, iTween.Hash("z", -1f, "time", 7f, "easetype", "linear", "looptype", "loop"));

		// Starting alignments of the challenge labels are recorded here, before any
		// language-dependent change to them.
		originalTitleAlignment = ReferenceManagerStart.Instance.challengeTitleLabel.alignment;
		originaleDescriptionAlignment = ReferenceManagerStart.Instance.challengeDescriptionLabel.alignment;
	}

	void Update()
	{
		// While a movie capture is running, the slider mirrors the live microphone loudness every
		// frame.
		if (ReferenceManagerSplash.Instance.movieBase && ReferenceManagerSplash.Instance.movieBase.GetComponent<CaptureBase>().IsCapturing())
		{
			micSensitivitySlider.value = ReferenceManagerSplash.Instance.micInput.MicLoudness;
		}
	}

    void OnDestroy()
    {
        // Unsubscribes only when the language manager still exists.
        if (LanguageManager.HasInstance)
        {
            LanguageManager.Instance.OnChangeLanguage -= OnChangeLanguage;
        }
    }

    void OnChangeLanguage(LanguageManager thisLanguageManager)
    {
        // The gallery is refreshed with a flag saying whether the wrap content already shows
        // items.
        FinishChangingTheGallery(wrapContent.GetActiveChildCount() > 0);
        UpdateDesignButtons();

        if (backButtonLabel)
        {
            // The "my designs" tab gets GalleryPanel2 and any other gallery gets GalleryPanel15;
            // when viewing another user's designs the label is left as it is.
            if (currentGallery == buttonMyDesigns)
            {
                backButtonLabel.text = LanguageManager.Instance.GetTextValue("GalleryPanel2");
            }
            else if (isOtherUserDesigns == false)
            {
                backButtonLabel.text = LanguageManager.Instance.GetTextValue("GalleryPanel15");
            }
        }
    }

    public void SetGalleryType(GalleryType newGalleryType)
	{
		if (newGalleryType == galleryType)
			return;
		galleryType = newGalleryType;

		searchScopeOptions.SetSelectedByTitle(Search.Instance.CurrentSelectedScope);
		searchSortOptions.SetSelectedByTitle(Search.Instance.CurrentSelectedSort);
		searchTypeOptions.SetSelectedByTitle(Search.Instance.CurrentSelectedType);

		// This local shadows the inMyDesignsView property and reads the tab's selection state
		// directly; it decides whether the My Designs ordering or the general ordering is written.
		bool inMyDesignsView = buttonMyDesigns.isSelected;

		// Sort titles map to order keys: Hot and School to "hot", Most Viewed to "views", any
		// title starting with Top to the title itself, Newest to "dates". Every mapped case sorts
		// descending; other titles leave both order fields unchanged.
		if (Search.Instance.CurrentSelectedSort == "Hot" || Search.Instance.CurrentSelectedSort == "School")
		{
			Search.Instance.sCurrentShowBy = "desc";
			if (inMyDesignsView)
			{
				Search.Instance.sMyDesignsOrderBy = "hot";
			}
			else
			{
				Search.Instance.sCurrentOrderBy = "hot";
			}
		}
		else if (Search.Instance.CurrentSelectedSort == "Most Viewed")
		{
			Search.Instance.sCurrentShowBy = "desc";
			if (inMyDesignsView)
			{
				Search.Instance.sMyDesignsOrderBy = "views";
			}
			else
			{
				Search.Instance.sCurrentOrderBy = "views";
			}
		}
		else if (Search.Instance.CurrentSelectedSort.StartsWith("Top"))
		{
			Search.Instance.sCurrentShowBy = "desc";
			if (inMyDesignsView)
			{
				Search.Instance.sMyDesignsOrderBy = Search.Instance.CurrentSelectedSort;
			}
			else
			{
				Search.Instance.sCurrentOrderBy = Search.Instance.CurrentSelectedSort;
			}
		}
		else if (Search.Instance.CurrentSelectedSort == "Newest")
		{
			Search.Instance.sCurrentShowBy = "desc";
			if (inMyDesignsView)
			{
				Search.Instance.sMyDesignsOrderBy = "dates";
			}
			else
			{
				Search.Instance.sCurrentOrderBy = "dates"; 
			}
		}
	}

	public IEnumerator _SearchUserInGalleryWhenReady (int userId, string username)
	{
		// Waits one frame at a time until the shape editor is closed before switching to the
		// gallery tab.
		while (ShapeManager.Instance.isEditorEnabled)
			yield return null;
		HomeMenu.Instance.SilentlySelectTab (HomeMenu.Instance.galleryTab);
		SetGalleryType (GalleryType.Regular);
		currentModule = EnuDesignType.Normal;
		SelectedGalleryItem.Instance.ShowDesignsByAuthor (userId, username);
	}

	public void SetVisibleGalleryScopeButtons(EnuPolicyScope viewingPolicy, bool ignoreChallengeBrowser = false)
	{
		//reset scope buttons visibility
		if (HomeMenu.Instance.CurrentTab != HomeMenu.Instance.myDesignsTab)
		{
			searchScopeOptions.gameObject.SetActive(true);
			searchSortOptions.transform.localPosition = new Vector3(138, 0, 0);
			searchTypeOptions.transform.localPosition = new Vector3(244, 0, 0);
			scopeDividers[0].SetActive(true);
			scopeDividers[1].SetActive(true);
			scopeDividers[2].SetActive(true);
		}

		// A true ignoreChallengeBrowser skips both the challenge and the game browser scope
		// updates.
		if (ChallengeBrowser.Instance && !ignoreChallengeBrowser)
		{
			ChallengeBrowser.Instance.SetVisibleScopes(viewingPolicy);
		}

		if (GameBrowser.Instance && !ignoreChallengeBrowser)
		{
			GameBrowser.Instance.SetVisibleScopes(viewingPolicy);
		}
		
	}

	public bool UserHasMultipleClasses()
	{
		int classes = 0;
		// A nonzero code ID counts as one class, added to the Google class count. Example: code ID
		// set plus one Google class gives 2, so true; no code ID and one Google class gives 1, so
		// false.
		if(UserSettings.Instance.GetCodeID() != 0)
		{
			classes = 1;
		}
		classes += SocialManager.Instance.googleClasses.Count;
		return classes > 1;
	}

	public void UpdateDesignButtons(bool hallOfFame = false, bool myDesigns = false)
	{
		if (currentModule == EnuDesignType.Competition)
		{
			// Competition mode has no scope popup, so the sort popup moves to x 260 and only the
			// Hall of Fame / Current Entries pair is toggled.
			searchScopeOptions.gameObject.SetActive(false);
			searchSortOptions.transform.localPosition = new Vector3(260, 0, 0);

			if (hallOfFame)
			{
				buttonHallOfFame.ChangeSelection(true);
				buttonCurrentEntries.ChangeSelection(false);
			}
			else
			{
				buttonCurrentEntries.ChangeSelection(true);
				buttonHallOfFame.ChangeSelection(false);
			}
		}
		else
		{
			if (myDesigns)
			{
				SetUIBarsToMyDesigns();
				SetVisibleGalleryScopeButtons(SocialManager.Instance.m_eViewingPolicy, true);
			}
			else
			{
				// Outside My Designs, the scope, sort and type popups, their dividers and the
				// search box are shown only while online.
				searchScopeOptions.gameObject.SetActive(SocialManager.IsConnectedToInternet);
				searchSortOptions.gameObject.SetActive(SocialManager.IsConnectedToInternet);
				searchTypeOptions.gameObject.SetActive(SocialManager.IsConnectedToInternet);
				scopeDividers[0].SetActive(SocialManager.IsConnectedToInternet);
				scopeDividers[1].SetActive(SocialManager.IsConnectedToInternet);
				scopeDividers[2].SetActive(SocialManager.IsConnectedToInternet);
				searchBox.SetActive(SocialManager.IsConnectedToInternet);

				if (SocialManager.IsConnectedToInternet)
				{
					SetVisibleGalleryScopeButtons(SocialManager.Instance.m_eViewingPolicy, true);
				}
			}
		}

		// Operator precedence groups each side of the || as a whole: the My Designs order is
		// checked when myDesigns is true, the general order otherwise. "dates" selects the "new"
		// title.
		if (myDesigns && Search.Instance.sMyDesignsOrderBy == "dates" || !myDesigns && Search.Instance.sCurrentOrderBy == "dates")
		{
			searchSortOptions.SetSelectedByTitle("new");
		}
		else if (myDesigns && Search.Instance.sMyDesignsOrderBy == "hot" || !myDesigns && Search.Instance.sCurrentOrderBy == "hot")
		{
			searchSortOptions.SetSelectedByTitle("hot");
		}
		else if (myDesigns && Search.Instance.sMyDesignsOrderBy.StartsWith("Top"))
		{
			searchSortOptions.SetSelectedByTitle(Search.Instance.sMyDesignsOrderBy);
		}
		else if (!myDesigns && Search.Instance.sCurrentOrderBy.StartsWith("Top"))
		{
			searchSortOptions.SetSelectedByTitle(Search.Instance.sCurrentOrderBy);
		}
		if (currentModule != EnuDesignType.Competition)
		{
			if (myDesigns)
			{
				searchTypeOptions.SetSelectedByTitle(Search.Instance.selectedMyDesignsType);
			}
			else
			{
				searchTypeOptions.SetSelectedByTitle(Search.Instance.CurrentSelectedType);
			}
		}
		// Clears the remembered search, so ConfigureGalleryOnlineState will not replay it
		// afterward.
		currentResultsForText = "";
		currentSearchDescription = "";
	}

	public void ResetScopes()
	{
		// Defaults: world scope, hot sort, all status; ResetFilters then runs on the search state.
		ResetScopes("world", "hot", "all");
	}

	public void ResetScopes(string scope, string sort, string status)
	{
		searchScopeOptions.SetSelectedByTitle(scope);
		searchSortOptions.SetSelectedByTitle(sort);
		searchTypeOptions.SetSelectedByTitle(status);
		Search.Instance.sCurrentOrderBy = sort;
		Search.Instance.ResetFilters();
	}

	public void ConfigureGalleryForSearch(string sInputText, string sSearchDescription)
	{
		string sHandledInput = sInputText;

		// sInputText must be non-empty because its first character is read. Underscore inputs
		// naming a challenge only make the curator say the challenge line and return without
		// storing the search or showing the clear button.
		if (sHandledInput[0] == '_')
		{
			if (sHandledInput.Contains("_challenge") || sHandledInput.Contains("cid"))
			{
				curatorSpeechBubble.SaySomething("Challenge", "");
				return;
			}
		}
		// If contains Arabic, fix the string before showing it
		if (ArabicFixer.HasArabicCharacters(sHandledInput))
		{
			// Only the text shown in the speech bubble is reshaped; the stored results text keeps
			// the raw input.
			sHandledInput = ArabicFixer.Fix(sHandledInput);
		}

		curatorSpeechBubble.SaySomething("Search", sHandledInput);
		currentResultsForText = sInputText;
		currentSearchDescription = sInputText;
		buttonClearResultsObject.SetActive(true);
	}

	public void ConfigureGalleryOnlineState()
	{
		if (SocialManager.IsConnectedToInternet == true)
		{
			// When online, a remembered search is replayed so the curator and clear button come
			// back.
			if (currentResultsForText != "")
			{
				ConfigureGalleryForSearch(currentResultsForText, currentSearchDescription);
			}
		}

		if (SocialManager.IsConnectedToInternet == false)
		{
			// When offline and not on My Designs, scope and sort popups are hidden.
			if (HomeMenu.Instance.CurrentTab != HomeMenu.Instance.myDesignsTab)
			{
				searchScopeOptions.gameObject.SetActive(false);
				searchSortOptions.gameObject.SetActive(false);
			}
		}
	}

	//Helper functions for adding or searching the collections to prevent nulls
	public bool ListContainsDesign(List<DesignInfo> listToSearch, string designId)
	{
		// Null entries are skipped; the first entry whose globalUID matches wins.
		foreach (DesignInfo comp in listToSearch)
		{
			if (comp == null)
				continue;

			if (comp.globalUID == designId)
				return true;
		}
		return false;
	}

	public int GetIndexOfDesignInList(List<DesignInfo> listToSearch, string designId)
	{
		// Returns the index of the first non-null match, or -1 when none matches.
		for (int ret = 0; ret < listToSearch.Count; ret++)
		{
			DesignInfo comp = listToSearch[ret];
			if (comp == null)
				continue;

			if (comp.globalUID == designId)
				return ret;
		}
		return -1;
	}

	public DesignInfo GetDesignInfoFromList(List<DesignInfo> listToSearch, string designId)
	{
		foreach (DesignInfo comp in listToSearch)
		{
			if (comp == null)
				continue;

			if(comp.globalUID == designId)
				return comp;
		}
		return null;
	}

    public void ClearSearchedDesigns()
    {
        ClearDesignDictionary(searchedDesigns, true);
    }

    public void ClearFeaturedDesigns()
    {
        ClearDesignDictionary(featuredDesigns, true);
        featuredDesignsReceived = false;
        allFeaturedDesignsReceived = false;
    }

    void ClearDesignDictionary(List<DesignInfo> designs, bool keepSelectedDesign = false)
	{
		// Under low memory, textures of the listed designs are destroyed at once (except the
		// selected design when keepSelectedDesign is set) and nothing enters the recently-used
		// cache.
		if(PerfManager.Instance != null && (PerfManager.Instance.IsLowMemoryDevice() || PerfManager.Instance.IsInLowMemoryState(15728640L)))
		{
			foreach(DesignInfo currDesign in designs) 
			{
				if(currDesign != null)
				{
					if(keepSelectedDesign == false || currDesign != selectedDesign)
					{
						currDesign.DestroyTextures(false);
					}
				}
			}
		}
		else if (designs != recentlyUsedDesigns)
		{
			foreach(DesignInfo currDesign in designs) 
			{
				if(currDesign != null)
				{
					recentlyUsedDesigns.Remove(currDesign);

					if(recentlyUsedDesignKeys.Contains(currDesign.globalUID) == true)
					{
						recentlyUsedDesignKeys.Remove(currDesign.globalUID);
					}

					// Eviction example: with maxCachedDesigns 3 and keys [a,b,c], adding d removes
					// a and destroys its textures, leaving [b,c,d]. If the oldest key has no
					// matching design, nothing is evicted and that key stays.
					if(recentlyUsedDesignKeys.Count >= PerfManager.Instance.maxCachedDesigns)
					{
                        if (ListContainsDesign(recentlyUsedDesigns, recentlyUsedDesignKeys.First.Value))
                        {
                            recentlyUsedDesigns[GetIndexOfDesignInList(recentlyUsedDesigns, recentlyUsedDesignKeys.First.Value)].DestroyTextures(false);
                            recentlyUsedDesigns.RemoveAt(GetIndexOfDesignInList(recentlyUsedDesigns, recentlyUsedDesignKeys.First.Value));
                            recentlyUsedDesignKeys.RemoveFirst();
                        }
                    }
					
					recentlyUsedDesigns.Add(currDesign);
					recentlyUsedDesignKeys.AddLast(currDesign.globalUID); 
				}
			}
		}

		// The source list is always emptied. Clearing the cache itself also drops its key order so
		// keys and designs stay in step; outside low memory this path does not call
		// DestroyTextures on the cached designs.
		designs.Clear();
		if (designs == recentlyUsedDesigns) recentlyUsedDesignKeys.Clear();
	}

	public void ClearDesigns()
	{
		// A copy of the owned values is passed so textures can be handled, after which the
		// dictionary itself is cleared.
		ClearDesignDictionary(ownedDesigns.Values.ToList());
		ownedDesigns.Clear();
		ClearDesignDictionary(searchedDesigns);
		ClearDesignDictionary(previewedDesigns); 
		ClearFeaturedDesigns();
		// The cache is cleared last, after the other lists have been moved into it.
		ClearDesignDictionary(recentlyUsedDesigns);
		currentGallery = null;
		previousGallery = null;
		currentModule = EnuDesignType.Normal;
		ResetGallery(false);
	}
		
	public void OnGalleryEndReached()
	{
		// wrap content component will repeatedly call this function
		if (_galleryEndReachedRunning) return;
		// The delay coroutine is stopped and started by name, so it must stay a named IEnumerator
		// method for this to find it.
		base.StopCoroutine("OnGalleryEndReachedDelay");
		base.StartCoroutine("OnGalleryEndReachedDelay");

		//If we're low on memory we want to show a warning popup because it won't be able to load all the designs
		if(buttonMyDesigns.isSelected == false && allFeaturedDesignsReceived == false && PerfManager.Instance != null && PerfManager.Instance.IsInLowMemoryState(15728640L))
		{
			if (PopupManager.Instance.CurrentPopup == null)
			{
				LanguageManager popupLanguageManager = LanguageManager.Instance;
				PopupManager.Instance.ShowInfoPopup(
					popupLanguageManager.GetTextValue("PopupTitle1"),
					popupLanguageManager.GetTextValue("PopupContent1"),
					popupLanguageManager.GetTextValue("ButtonOk"),
					null,
					"",
					PopupType.message);
				return;
			}
		}
	}

	IEnumerator OnGalleryEndReachedDelay()
	{
		_galleryEndReachedRunning = true;
		yield return new WaitForSeconds(1.0f);
		_galleryEndReachedRunning = false;
	}

	public DesignInfo GetDesign(string uid)
	{
		DesignInfo design = null;
		// Lookup order: owned, featured, searched, previewed, recently used, default designs, game
		// templates, then the notification design.
		if (ownedDesigns.ContainsKey(uid))//check your designs 
		{
			design = ownedDesigns[uid];
		}
		else if (ListContainsDesign(featuredDesigns, uid))
		{
			design = GetDesignInfoFromList(featuredDesigns, uid);
		}
		else if (ListContainsDesign(searchedDesigns, uid))
		{
			design = GetDesignInfoFromList(searchedDesigns, uid);
		}
		else if (ListContainsDesign(previewedDesigns, uid))
		{
			design = GetDesignInfoFromList(previewedDesigns, uid);
		}
		else if (ListContainsDesign(recentlyUsedDesigns, uid))
		{
			//Move to last place in the cache since it's being used recently so it gets destroyed last
			recentlyUsedDesignKeys.Remove(uid);
			recentlyUsedDesignKeys.AddLast(uid);
			design = GetDesignInfoFromList(recentlyUsedDesigns, uid);
		}
        else if (ListContainsDesign(MakerAssets.Instance.defaultDesigns, uid))
        {
            design = GetDesignInfoFromList(MakerAssets.Instance.defaultDesigns, uid);
        }
        else if (ListContainsDesign(GameBrowser.Instance.templateDesigns, uid))
        {
            design = GetDesignInfoFromList(GameBrowser.Instance.templateDesigns, uid);
        }
        else if (designFromNotification.globalUID == uid)
        {
            design = designFromNotification;
        }

        // A matching challenge top design is returned even if an earlier collection already
        // matched.
        for (int i = 0; i < ChallengeBrowser.Instance.selectedTopDesigns.Length; i++)
		{
			if(ChallengeBrowser.Instance.selectedTopDesigns[i] != null && 
				ChallengeBrowser.Instance.selectedTopDesigns[i].designInfo != null && 
				ChallengeBrowser.Instance.selectedTopDesigns[i].designInfo.globalUID == uid)
			{
				return ChallengeBrowser.Instance.selectedTopDesigns[i].designInfo;
			}
		}

		return design;
	}

    public DesignInfo GetDesignWithMeshUid(string meshUid)
    {
        // Returns null for a null or empty mesh UID; otherwise each collection is searched in turn
        // and the first match is returned.
        if (string.IsNullOrEmpty(meshUid))
            return null;

        DesignInfo info = ownedDesigns.Values.Where(x => x.meshUid == meshUid).FirstOrDefault();

        if(info == null)
            info = featuredDesigns.Where(x => x.meshUid == meshUid).FirstOrDefault();

        if (info == null)
            info = searchedDesigns.Where(x => x.meshUid == meshUid).FirstOrDefault();

        if (info == null)
            info = previewedDesigns.Where(x => x.meshUid == meshUid).FirstOrDefault();

        if (info == null)
            info = recentlyUsedDesigns.Where(x => x.meshUid == meshUid).FirstOrDefault();

        if(info == null)
            info = ownedDesigns.Values.Where(x => x.meshUid == meshUid).FirstOrDefault();

        return info;
    }

    public void RecheckOwnedDesigns(int syncedId = 0)
    {
        if (SocialManager.IsLoggedIn)
        {
            List<DesignInfo> designsToRemoveFromCollection = new List<DesignInfo>();

            // Designs with no author, designs by the default user after a real user logs in, and
            // designs by syncedId are taken over by the current user and saved.
            foreach (DesignInfo _info in ownedDesigns.Values)
            {
                if ((_info.authorID == 0) ||
                    (_info.authorID == SocialManager.Instance.m_nDefaultUserID && SocialManager.Instance.m_nUserID != SocialManager.Instance.m_nDefaultUserID) ||
                    (syncedId != 0 && _info.authorID == syncedId))
                {
                    _info.authorID = SocialManager.Instance.m_nUserID;
                    _info.authorName = SocialManager.Instance.m_sUsername;
                    _info.authorPictureUrl = SocialManager.Instance.m_sUserPictureUrl;

                    _info.SaveMetadata();
                }
                else if (!SocialManager.Instance.syncInProgress && _info.authorID != SocialManager.Instance.m_nUserID && _info.authorID != SocialManager.Instance.m_nDefaultUserID)
                {
                    designsToRemoveFromCollection.Add(_info);
                }

                // Every design checked here has its buyerID reset to 0, whichever branch it took.
                _info.buyerID = 0;
            }

            foreach (DesignInfo _info in designsToRemoveFromCollection)
            {
                ownedDesigns.Remove(_info.globalUID);
            }

            if (ShapeManager.Instance != null && ShapeManager.Instance.isEditorEnabled)
            {
                // The design open in the editor gets only its authorID updated; name, picture and
                // metadata save are not touched here.
                DesignInfo _info = ShapeManager.Instance.GetDesign();

                if (_info != null &&
                    (_info.authorID == 0 ||
                    (_info.authorID == SocialManager.Instance.m_nDefaultUserID && SocialManager.Instance.m_nUserID != SocialManager.Instance.m_nDefaultUserID)))
                {
                    _info.authorID = SocialManager.Instance.m_nUserID;
                }
            }
        }
    }
}
