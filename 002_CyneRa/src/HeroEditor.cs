/*
 * Drives the hero customisation screen as a single MonoBehaviour reached through Instance. It
 * switches slot tabs and panels, fills the part scrollers and keeps the price input valid. Parts
 * are cached per slot in meshesBySlot, where a null list means the slot has not been loaded.
 * SlotSelected reads that cache. When a slot's list is null it calls GetMeshPartsForSlot, which
 * either fills Aura and Pose from MeshManager at once or sends one SocialManager request per slot;
 * SlotMeshesReceived later clears the pending mark and redraws through FillMeshPartsForSlot.
 * ClearDrawers, ClearSlotMeshes and PopulateDefaultHeroMeshes reset or refill the cache. Most of
 * them then call ReselectSelectedSlot so the visible list matches the cache.
 */
using System.Collections.Generic;
using UnityEngine;
using System.Collections;
using DataModel;
using System;
using System.Linq;
using PaintIn3D;
using TextFx;

public partial class HeroEditor : MonoBehaviour
{
    /// <summary>
    /// Assigned in Awake, so a HeroEditor that wakes later replaces the earlier one, and any read
    /// before Awake sees null.
    /// </summary>
    public static HeroEditor Instance;
    public string defaultVoice;

    public TextFxNGUI heroPartText;
    public GameObject genericHeroPrefab;
    [HideInInspector]
    public bool goToEditHero;
    public Transform avatarOffScreenTransform;
    public Transform avatarOnScreenTransform;
    public Transform avatarBottomLeftScreenTransform;
    public Transform avatarIncomingCommentTransform;
    public GameObject editorHeroPrefab;
    public Light commenterLight;
    /// <summary>
    /// Replaced in Awake by a fresh 17-element array, so any Inspector value is discarded. It is
    /// indexed by (int)slot minus (int)MeshType.Hair, and a non-null entry means a part is shown in
    /// that slot.
    /// </summary>
    public GameObject[] displayedParts;
    public GameObject minimumPriceWarningPanel;
    public GameObject minimumPriceDetailPanel;
    public UILabel minimumPriceWarningLabel;
    public UILabel minimumPriceDetailedWarningLabel;
    public UILabel minimumPriceDetailPartsLabel;
    public UILabel minimumPriceDetailPartsPriceLabel;
    public UILabel minimumPriceDetailPartsCostLabel;
    public UILabel minimumPriceDetailPartsProfitLabel;
    public UILabel minimumPriceDetailPartsSellPriceLabel;
    public UILabel minimumPriceDetailPartsSellProfitLabel;
    public UILabel minimumPriceDetailPartsYouGetLabel;
    public GameObject partNotForSalePanel;
    public GameObject partNotForSaleInfoPrefab;
    public UIScrollView partNotForSaleScrollView;
    public UIGrid partNotForSaleGrid;

    public ColourPreset[] presetColourButtons;
    public GameObject[] presetSelectedParents;

    public GameObject upButton;
    public GameObject downButton;
    public GameObject upDownButtonParent;
    public Transform tabButtonParent;

    public GameObject heroPanel;
    public GameObject skinPanel;
    public GameObject partPanel;
    public GameObject paintPanel;
    public GameObject lookPanel;

    public GameObject partLoadingIndicatorPrefab;

    public Material transparentMaterial;

    /// <summary>
    /// Holds one key for each slot from Hair to AnimatedSound that has meshes. A null value means
    /// the slot has not been fetched yet, and reading a slot without a key, such as Skin or
    /// HandLeftExtended, throws KeyNotFoundException.
    /// </summary>
    public Dictionary<MeshType, List<DataModelMesh>> meshesBySlot;

    public bool savingLook;
    public bool leavingCustomPart;

    public UIButtonSelectable showHidePartsButton;
    
    public GameObject paintSubPanel;
    public GameObject stickerSubPanel;
    public UITexture[] stickerButtonTextures;
    public Texture2D removePartTexture;

    public AssetBundleLoader assetBundleLoader;

    public UIButtonSelectable[] slotTabButtons;

    public Material customCostumeMat;
    public Material regularCostumeMat;

    public Transform skinButtonParent;
    public Color[] hairColours;

    public Color selectedSkinColour;
    public Color selectedHairColour;

    public GameObject createPartShield;
    public GameObject editPartShield;
    public GameObject duplicatePartShield;
    public GameObject[] shopButtonShields;

	public GameObject paintComponentParent;

    public List<string> loadingParts;
	
	public P3dPaintSphere circleBrush;
	public P3dPaintDecal squareBrush;
	public P3dPaintDecal sprayBrush;
	public P3dPaintDecal stickerBrush;
	public P3dPaintSphere eraserBrush;
    public Texture2D paintTexture;
    public UILabel slotHeaderLabel;

    private HeroLookSavePanelUI _heroLookSavePanelUI;
    /// <summary>
    /// Created lazily under the parent of meshTitlePanel from a Resources prefab. Unity's
    /// overloaded bool check treats a destroyed panel as missing, so a new one is made on the next
    /// read.
    /// </summary>
    public HeroLookSavePanelUI HeroLookSavePanelUI
    {
        get
        {
            if (!_heroLookSavePanelUI)
            {
                GameObject heroLooksPanelPrefab = Resources.Load("Prefabs/HeroLookSavePanel") as GameObject;
                GameObject heroLookObj = NGUITools.AddChild(meshTitlePanel.transform.parent.gameObject, heroLooksPanelPrefab);
                _heroLookSavePanelUI = heroLookObj.GetComponent<HeroLookSavePanelUI>();
            }

            return _heroLookSavePanelUI;
        }
    }

    public GameObject meshTitlePanel;
    public UIInput meshTitleInput;
    public UIInput meshPriceInput;
    /// <summary>
    /// Zero means only empty or negative prices get reset. A positive value is also enforced as the
    /// lowest accepted price in PriceInputDeselected.
    /// </summary>
    private int _meshMinimumPrice = 0;

    public GameObject notForSaleObject;

    public GameObject[] undoButtonShields;
    public GameObject[] redoButtonShields;
    public GameObject[] clearButtonShields;
    public GameObject[] finishButtonShields;
    public GameObject finishButton;

    private Material _heroMat;
    public GameObject[] buyButtonLocks;

    public GameObject hairTabButton;
    public GameObject itemsUiPanel;
    public GameObject actionButtonsPanel;
    public GameObject colourButtonParent;
    public UIButtonSelectable hairSortButton;
    public UIButtonSelectable defaultSkinColourButton;

    public GameObject[] partLoadingIndicators;
    public Transform sortButtonParent;

    public Material WhiteMaterialForSnapshot;

    public GameObject buyButtonObject;

    public int tweenFinishCount = 0;
    public ColourPreset selectedPreset;

    public string selectedCategory;

    [HideInInspector]
    public DataModelHero originalHeroData;
    public GameObject heroFinishPanel;
    public bool finishedHero;
    public GameObject heroFinishButton;

    public UIButtonSelectable lookButton;
    public UIButtonSelectable skinButton;
    public GameObject looksShield;

    private string _designUidToWear;

    public bool needsSnapshot;
    public bool _painting;
    public GameObject _selectedBrush;
    public DataModelMesh _currentPartMesh;
    public GameObject selectedPartButton;

    private EditType _currentEditType = new EditType();

    public Transform _selectedColour;
    public Transform _selectedSticker;
    private bool slotTabsHidden = false;

    /// <summary>
    /// Set by ClearDrawers. While it is true, a further ClearDrawers(true) does nothing, so the
    /// default lists are not rebuilt twice.
    /// </summary>
    private bool _showingDefaultMeshes = false;
    /// <summary>
    /// In the code here it is flipped only by ToggleDeleteOnHeroPartButtons.
    /// </summary>
    public bool _showingDeleteOnPartButtons { get; private set; }
    private bool _loadingPoseInEditor = false;

    public DesignInfo CurrentCostumeDesign { get; private set; }

    public InfiniteScroll partScroller;
    public InfiniteScroll lookScroller;
    public UIScrollView partGrid;

    public GameObject partButtonPrefab;

    public Material heroBackgroundMaterial;

    public bool hasDrawn = false;

    public bool inPartSubedit = false;

    public MeshType heroPartEditingType = MeshType.undecided;

    private Vector3 originalHeroPosition;

    private Vector3 originalHeroScale;

    private Quaternion originalHeroRotation;

    private bool heroPartsAreClickable = false;

    /// <summary>
    /// The Look slot uses its own scroller. Every other slot, Skin included, shares partScroller,
    /// so anything done to CurrentScroller depends on selectedSlot having been set first.
    /// </summary>
    public InfiniteScroll CurrentScroller
    {
        get
        {
            if (selectedSlot != MeshType.Look)
            {
                return partScroller;
            }
            else
            {
                return lookScroller;
            }
        }
    }

    /// <summary>
    /// Tracks _fetchingPartsForHero, a separate collection from fetchingMeshParts, which
    /// GetMeshPartsForSlot uses for slot lists.
    /// </summary>
    public bool IsFetchingParts()
    {
        return _fetchingPartsForHero.Count > 0;
    }

    /// <summary>
    /// Skin and HandLeftExtended have no part list of their own. HandLeftExtended is served from
    /// HandLeft's list wherever parts are drawn or fetched, and neither slot gets a meshesBySlot
    /// key.
    /// </summary>
    public static bool PartHasMeshes(MeshType m)
    {
        return m != MeshType.HandLeftExtended && m != MeshType.Skin;
    }

    /// <summary>
    /// Registers the price input's select handler by method name and its deselect handler by
    /// delegate. It then seeds meshesBySlot with null entries so that the first SlotSelected for
    /// each slot triggers a fetch.
    /// </summary>
    void Awake()
    {
        Instance = this;

        displayedParts = new GameObject[17];

        LoadLocalSkinAndHairColourPalette();
        heroFinishButton = heroFinishPanel.GetComponentInChildren<UIButton>().gameObject;

        meshPriceInput.onSelect.Add(new EventDelegate(this, "PriceInputSelected"));

        meshesBySlot = new Dictionary<MeshType, List<DataModelMesh>>();
        // Walks every integer from Hair through AnimatedSound inclusive, in the same way as
        // ClearDrawers and PopulateDefaultHeroMeshes.
        for (int m = (int)MeshType.Hair; m <= (int)MeshType.AnimatedSound; m++)
        {
            if (PartHasMeshes((MeshType)m))
            {
                meshesBySlot.Add((MeshType)m, null);
            }
        }

        meshPriceInput.onDeselect.Add(new EventDelegate(PriceInputDeselected));
    }

	/// <summary>
	/// Reading Renderer.material gives this hero its own material instance. The true argument lets
	/// the search find a Renderer on an inactive child too.
	/// </summary>
	void Start () 
	{
        Hero hero = ReferenceManagerSplash.Instance.editorHero;
        _heroMat = hero.GetComponentInChildren<Renderer>(true).material;

        slotHeaderLabel.text = GetFriendlySlotName(selectedSlot);
    }

    #region LOADING INDICTORS

    /// <summary>
    /// Shows or hides every indicator together. FillMeshPartsForSlot and SlotSelected hide them
    /// once a list is available.
    /// </summary>
    public void ToggleScrollLoadingIndicators(bool visible)
    {
        for(int i = 0; i < partLoadingIndicators.Length; i++)
        {
            partLoadingIndicators[i].SetActive(visible);
        }
    }

    #endregion
    /// <summary>
    /// The tab strip has two fixed scroll positions, y 0 and y 108, and only the arrow that leads
    /// to the other position is visible.
    /// </summary>
    public void UpButtonPressed()
    {
        upButton.SetActive(false);
        tabButtonParent.localPosition = new Vector2(tabButtonParent.localPosition.x, 0f);
        downButton.SetActive(true);
    }
    public void DownButtonPressed()
    {
        downButton.SetActive(false);
        tabButtonParent.localPosition = new Vector2(tabButtonParent.localPosition.x, 108f);
        upButton.SetActive(true);
    }

    /// <summary>
    /// Turns delete mode off only when it is on. SlotSelected calls it first, so changing tab
    /// always leaves delete mode.
    /// </summary>
    public void HideDeleteOnHeroParts()
    {
        if (_showingDeleteOnPartButtons)
        {
            ToggleDeleteOnHeroPartButtons();
        }
    }

    /// <summary>
    /// While a popup tutorial is active, delete mode can be turned off but not on.
    /// </summary>
    public void ToggleDeleteOnHeroPartButtons()
    {
        if(PopupTutorials.Instance.PopupTutorialActive && !_showingDeleteOnPartButtons){
			return;
		}
		
        _showingDeleteOnPartButtons = !_showingDeleteOnPartButtons;
        // Only direct children of the current scroller are visited, so any part button nested
        // deeper keeps its old state.
        foreach(Transform tr in CurrentScroller.transform)
        {
            HeroPartButton hPartButton = tr.GetComponent<HeroPartButton>();
            if (hPartButton != null && hPartButton.GetPartId != "clear")
            {
                // A delete badge appears only on parts that have a design uid, a user id other
                // than -1, and that are not rewarded parts.
                hPartButton.deletePanel.gameObject.SetActive(_showingDeleteOnPartButtons &&
                    !string.IsNullOrEmpty(hPartButton.GetDesignUid) &&
                    hPartButton.GetPartUserId != -1 &&
                    !IsRewardedPart(hPartButton.GetDesignUid));
            }
            else if (hPartButton != null && hPartButton.GetPartId == "clear")
            {
                // In delete mode the "clear" button swaps its clear sprite for a back icon and
                // hides its listed extras, and it reverses this when the mode ends.
                hPartButton.clearSprite.gameObject.SetActive(!_showingDeleteOnPartButtons);
                hPartButton.backIconObject.SetActive(_showingDeleteOnPartButtons);
                foreach (GameObject go in hPartButton.disableForBackButton)
                {
                    go.SetActive(!_showingDeleteOnPartButtons);
                }
            }
        }
    }

    /// <summary>
    /// Waits one frame before selecting, so buttons added in the same frame exist when the "clear"
    /// uid is looked up.
    /// </summary>
    public IEnumerator SelectClearButton()
    {
        yield return null;
        SelectButtonWithUid("clear");
    }

    #region INPUT
    public void FindAndSelectColourPreset(Color colour)
    {
        // find button with colour
        foreach (ColourPreset cp in presetColourButtons)
        {
            // Matches only an exact Color equal to the first sprite's colour, and the first
            // matching preset wins. If nothing matches, nothing is selected.
            if (cp.sprites[0].color == colour)
            {
                SelectColourPreset(cp);
                return;
            }
        }
    }

    #region PRICE INPUT & WARNING

    private void PriceInputDeselected()
    {
        Debug.LogFormat("MESHPANEL: PriceInputDeselected - _notForSaleParts.Count > 0 = {0}, meshPriceInput.value = {1}", (_notForSaleParts.Count > 0).ToString(), meshPriceInput.value);

        // When the design has parts that are not for sale, the price field is hidden and replaced
        // by the not-for-sale list, and no price checking happens.
        if (_notForSaleParts.Count > 0)
        {
            notForSaleObject.SetActive(true);
            meshPriceInput.label.gameObject.SetActive(false);
            meshTitlePanel.SetActive(false);
            ShowNotForSalePartsPanel(_notForSaleParts);
            return;
        }

        try
        {
            // The empty test comes first, so int.Parse is never given an empty string. For
            // example, with a minimum of 50 the input "30" becomes "50", and with a minimum of 0
            // the input "-5" becomes "0"; both show the warning.
            if (meshPriceInput.value == string.Empty ||
            int.Parse(meshPriceInput.value) < 0 ||
            _meshMinimumPrice > 0 && int.Parse(meshPriceInput.value) < _meshMinimumPrice)
            {
                meshPriceInput.value = _meshMinimumPrice.ToString();
                ShowMinimumPriceWarning();
            }
        }
        catch (OverflowException)
        {
            meshPriceInput.value = _meshMinimumPrice.ToString();
        }
        catch (FormatException)
        {
            meshPriceInput.value = _meshMinimumPrice.ToString();
        }

        // The detail panel is refreshed only while it is open, so it reflects the corrected price.
        if (minimumPriceDetailPanel.activeSelf)
        {
            UpdateMinimumPriceDetailLabel();
        }
    }

    #endregion PRICE INPUT & WARNING
    /// <summary>
    /// Overrides the default palette with colours saved in PlayerPrefs as ints. A button or index
    /// without a saved key keeps its Inspector colour.
    /// </summary>
    private void LoadLocalSkinAndHairColourPalette()
    {
        for (int i = 0; i < skinButtonParent.childCount; i++)
        {
            Transform skinButton = skinButtonParent.GetChild(i);
            string skinID = skinButton.name;
            // Skin colours are keyed by each button's GameObject name, so renaming a button
            // orphans its saved colour. The colour goes onto the sprite of the button's first
            // child.
            if (PlayerPrefs.HasKey("HeroSkinColour_" + skinID))
            {
                int intColour = PlayerPrefs.GetInt("HeroSkinColour_" + skinID);
                skinButton.GetChild(0).GetComponent<UISprite>().color = ColorPicker.IntToColor(intColour);
            }
        }

        for (int i = 0; i < hairColours.Length; i++)
        {
            // Hair colours are keyed by array index, so reordering hairColours attaches saved
            // colours to different entries.
            if (PlayerPrefs.HasKey("HeroHairColour_" + i))
            {
                int intColour = PlayerPrefs.GetInt("HeroHairColour_" + i);
                hairColours[i] = ColorPicker.IntToColor(intColour);
            }
        }
    }

    #endregion INPUT
    /// <summary>
    /// Gives the plural tab header for a slot. HandLeft and HandLeftExtended share one text, and
    /// any slot not listed, including Look, falls back to the Looks text.
    /// </summary>
    public string GetFriendlySlotName(MeshType meshType)
    {
        SmartLocalization.LanguageManager lm = SmartLocalization.LanguageManager.Instance;
        if (meshType == MeshType.Skin)
            return lm.GetTextValue("HeroTypeSkin");
        else if (meshType == MeshType.BackExtended)
            return lm.GetTextValue("HeroTypeBackExtended");
        else if (meshType == MeshType.HandLeftExtended)
            return lm.GetTextValue("HeroTypeHandExtended");
        else if (meshType == MeshType.HandLeft)
            return lm.GetTextValue("HeroTypeHandExtended");
        else if (meshType == MeshType.Aura)
            return lm.GetTextValue("HeroTypeAuras");
        else if (meshType == MeshType.Base)
            return lm.GetTextValue("HeroTypeBases");
        else if (meshType == MeshType.Costume)
            return lm.GetTextValue("HeroTypeCostumes");
        else if (meshType == MeshType.HeadExtended)
            return lm.GetTextValue("HeroTypeHeadExtended");
        else if (meshType == MeshType.Hair)
            return lm.GetTextValue("HeroTypeHair");
        else if (meshType == MeshType.Eye)
            return lm.GetTextValue("HeroTypeEyes");
        else if (meshType == MeshType.Nose)
            return lm.GetTextValue("HeroTypeNoses");
        else if (meshType == MeshType.Mouth)
            return lm.GetTextValue("HeroTypeMouths");
        else if (meshType == MeshType.Ear)
            return lm.GetTextValue("HeroTypeEars");
        else if (meshType == MeshType.Beard)
            return lm.GetTextValue("HeroTypeBeardExtended");
        else if (meshType == MeshType.Pose)
            return lm.GetTextValue("HeroTypePoses");
        else if (meshType == MeshType.AnimatedSound)
            return lm.GetTextValue("HeroTypeSound");
        else
            return lm.GetTextValue("HeroTypeLooks");
    }

    /// <summary>
    /// Gives the label used when saving a design. Several types use singular keys here where
    /// GetFriendlySlotName uses plural ones, and both hand types share one text.
    /// </summary>
    public string GetSaveSlotName(EnuDesignType designType)
    {
        SmartLocalization.LanguageManager lm = SmartLocalization.LanguageManager.Instance;

        if (designType == EnuDesignType.HeroSkin)
        {
            return lm.GetTextValue("HeroTypeSkin");
        }
        else if (designType == EnuDesignType.HeroBack)
        {
            return lm.GetTextValue("HeroTypeBackSingular");
        }
        else if (designType == EnuDesignType.HeroRightHand)
        {
            return lm.GetTextValue("HeroTypeHandExtended");
        }
        else if (designType == EnuDesignType.HeroLeftHand)
        {
            return lm.GetTextValue("HeroTypeHandExtended");
        }
        else if (designType == EnuDesignType.HeroAura)
        {
            return lm.GetTextValue("HeroTypeAuraSingular");
        }
        else if (designType == EnuDesignType.HeroBase)
        {
            return lm.GetTextValue("HeroTypeBaseSingular");
        }
        else if (designType == EnuDesignType.HeroCostume)
        {
            return lm.GetTextValue("HeroTypeCostumeSingular");
        }
        else if (designType == EnuDesignType.HeroHead)
        {
            return lm.GetTextValue("HeroTypeHeadExtended");
        }
        else if (designType == EnuDesignType.HeroHair)
        {
            return lm.GetTextValue("HeroTypeHair");
        }
        else if (designType == EnuDesignType.HeroEye)
        {
            return lm.GetTextValue("HeroTypeEyes");
        }
        else if (designType == EnuDesignType.HeroNose)
        {
            return lm.GetTextValue("HeroTypeNoseSingular");
        }
        else if (designType == EnuDesignType.HeroMouth)
        {
            return lm.GetTextValue("HeroTypeMouthSingular");
        }
        else if (designType == EnuDesignType.HeroEar)
        {
            return lm.GetTextValue("HeroTypeEars");
        }
        else if (designType == EnuDesignType.HeroBeard)
        {
            return lm.GetTextValue("HeroTypeBeardExtended");
        }
        else if (designType == EnuDesignType.HeroPose)
        {
            return lm.GetTextValue("HeroTypePoses");
        }
        else   // all other design types
        {
            return lm.GetTextValue("HeroTypeLooks");
        }
    }

    /// <summary>
    /// Aura and Pose are rebuilt from MeshManager and drawn at once. Every other slot is requested
    /// from SocialManager at most once while its request is pending, and repeated calls during that
    /// time are ignored.
    /// </summary>
    public void GetMeshPartsForSlot(MeshType meshType)
    {
		if(meshType == MeshType.HandLeftExtended) meshType = MeshType.HandLeft;
        if (meshType == MeshType.Aura || meshType == MeshType.Pose)
        {
            // manually populate pose and aura parts
            meshesBySlot[meshType] = new List<DataModelMesh>();
            // gather meshes based on slot
            meshesBySlot[meshType].AddRange(MeshManager.Instance.GetHeroMeshesForSlot(meshType));
            FillMeshPartsForSlot(meshType);
        }
        else if (!fetchingMeshParts.Contains(meshType))
        {
            ToggleScrollLoadingIndicators(true);
            // The slot stays in fetchingMeshParts until SlotMeshesReceived removes it or
            // ClearDrawers clears the set.
            fetchingMeshParts.Add(meshType);
            SocialManager.Instance.GetHeroSlotMeshes(meshType, HandleSocialEvents.Instance.gameObject);
        }
    }

    /// <summary>
    /// Always clears the pending mark, even when the slot is no longer selected. It redraws only
    /// the visible slot, and HandLeft data also redraws when the HandLeftExtended tab is showing.
    /// </summary>
    public void SlotMeshesReceived(MeshType meshType)
    {
        fetchingMeshParts.Remove(meshType);

        if (selectedSlot == meshType || (selectedSlot == MeshType.HandLeftExtended && meshType == MeshType.HandLeft))
        {
            // refresh the parts list
            FillMeshPartsForSlot(meshType);
        }
    }

    /// <summary>
    /// Does nothing while the slot's list is still null, and the loading indicators stay on. With a
    /// list present the indicators are hidden, but nothing is drawn during part sub-editing or
    /// painting.
    /// </summary>
    public void FillMeshPartsForSlot(MeshType meshType)
    {
		if(meshType == MeshType.HandLeftExtended) meshType = MeshType.HandLeft;
        if (meshesBySlot[meshType] != null)
        {
            Debug.LogFormat("fill all {0} of the {1} meshes", meshesBySlot[meshType].Count, meshType.ToString());
            ToggleScrollLoadingIndicators(false);
            if (inPartSubedit || _painting)
            {
                return;
            }
            // FILL NEW SCROLL VIEW

            List<DataModelMesh> slotMeshes = meshesBySlot[meshType];

            // Meshes still awaiting a server response are inserted at the front of the slot's
            // cached list, so they appear first.
            List<DataModelMesh> waitingForResponseMeshes = MeshManager.Instance.GetWaitingForResponseMeshesOfType(meshType);
            if (waitingForResponseMeshes.Count > 0)
            {
                slotMeshes.InsertRange(0, waitingForResponseMeshes);
            }

            if (meshType == MeshType.Pose)
            {
                // The idle pose is filtered into a new list, so it is hidden from the scroller but
                // kept in meshesBySlot.
                slotMeshes = slotMeshes.Where(x => x.meshName != "idle").ToList();
            }

            List<ISearchable> searchables = slotMeshes.ConvertAll(x => (ISearchable)x);
            CurrentScroller.AddSearchResults(searchables, 0, -1);
        }
    }

    public void FilterCurrentParts()
    {
        // run for the current slot
        CurrentScroller.Clear();
        // An empty filter shows every part; otherwise matching is a case-sensitive substring test
        // on meshName. Reads the slot's meshesBySlot entry (HandLeft's for HandLeftExtended), so it
        // needs a non-null entry for that slot.
        MeshType filterSlot = selectedSlot == MeshType.HandLeftExtended ? MeshType.HandLeft : selectedSlot;
        // With the filter "ar", a part named "Hair01" is kept and "hair01" is dropped.
        List<ISearchable> searchables = 
            CurrentScroller.filter == string.Empty ? meshesBySlot[filterSlot].ConvertAll(x => (ISearchable)x) :
            meshesBySlot[filterSlot].Where(x => x.meshName.Contains(CurrentScroller.filter)).ToList().ConvertAll(x => (ISearchable)x);
        CurrentScroller.AddSearchResults(searchables, 0, -1);
        CurrentScroller.scrollView.resetPositionNow = true;
    }

    /// <summary>
    /// With populateWithDefault true, every slot with meshes ends up with a non-null list, so
    /// selecting a tab draws at once instead of fetching.
    /// </summary>
    public void ClearDrawers(bool populateWithDefault)
    {
        if (_showingDefaultMeshes && populateWithDefault) return;

        // The old dictionary is emptied before it is replaced, so any other holder of the old
        // reference also sees it empty.
        meshesBySlot.Clear();
        meshesBySlot = new Dictionary<MeshType, List<DataModelMesh>>();
        for (int m = (int)MeshType.Hair; m <= (int)MeshType.AnimatedSound; m++)
        {
            if (PartHasMeshes((MeshType)m))
            {
                meshesBySlot.Add((MeshType)m, null);
            }
        }

        if (populateWithDefault)
        {
            this.PopulateDefaultHeroMeshes(true);
        }

        _showingDefaultMeshes = populateWithDefault;
        // Forgetting pending requests lets a later GetMeshPartsForSlot send a fresh request for
        // any slot.
        fetchingMeshParts.Clear();

        // Redraws only when the editor is on and the part panel is visible, so the visible list
        // matches the rebuilt cache.
        if (ShapeManager.Instance != null && ShapeManager.Instance.isEditorEnabled && partPanel.activeInHierarchy)
        {
            ReselectSelectedSlot();
        }
    }

    /// <summary>
    /// Picks only from the initial hero meshes, never from owned designs. It returns an empty
    /// string for slots without meshes or when no initial mesh fits; for example, three matches
    /// give an index from 0 to 2.
    /// </summary>
    public string GetRandomMeshUidInSlot(MeshType slot)
    {
        if (!PartHasMeshes(slot))
        {
            return string.Empty;
        }

        List<DataModelMesh> meshesInSlot = new List<DataModelMesh>();

        List<DataModelMesh> overrideMeshes = new List<DataModelMesh>();
        foreach (string uid in MeshManager.Instance.initialHeroMeshUids)
        {
            overrideMeshes.Add(MeshManager.Instance.GetMeshData(uid));
        }

        meshesInSlot = overrideMeshes.Where(x => x.meshType == slot).ToList();

        if (meshesInSlot.Count > 0)
        {
            return meshesInSlot[UnityEngine.Random.Range(0, meshesInSlot.Count)].uniqueID;
        }

        return string.Empty;
    }

    /// <summary>
    /// Every slot with meshes gets the initial meshes of its type, or an empty list. When
    /// includeOwned is true, the meshes of owned hero designs are appended, except merged skins.
    /// </summary>
    public void PopulateDefaultHeroMeshes(bool includeOwned)
    {
        // Used on HeroEditor.ClearDrawers
        List<DataModelMesh> overrideMeshes = new List<DataModelMesh>();
        foreach (string uid in MeshManager.Instance.initialHeroMeshUids)
        {
            overrideMeshes.Add(MeshManager.Instance.GetMeshData(uid));
        }

        for (int m = (int)MeshType.Hair; m <= (int)MeshType.AnimatedSound; m++)
        {
            if (PartHasMeshes((MeshType)m))
            {
                if (overrideMeshes != null)
                {
                    List<DataModelMesh> overrideMeshesInSlot = overrideMeshes.Where(x => x.meshType == (MeshType)m).ToList();
                    if (overrideMeshesInSlot != null && overrideMeshesInSlot.Count > 0)
                    {
                        // ToList creates a new list, so appending owned parts below never changes
                        // MeshManager's data.
                        meshesBySlot[(MeshType)m] = overrideMeshesInSlot;
                    }
                    else
                    {
                        meshesBySlot[(MeshType)m] = new List<DataModelMesh>();
                    }
                }
                else
                {
                    meshesBySlot[(MeshType)m] = new List<DataModelMesh>();
                }
            }
        }

        if (includeOwned)
        {
            // add owned parts
            DesignInfo[] ownedDesigns = DesignManager.Instance.ownedDesigns.Values.Where(x =>
                DesignManager.IsEqualOrChildEnuDesignType(x.designType, EnuDesignType.Hero) &&
                x.designType != EnuDesignType.HeroMergedSkin).ToArray();

            for (int owned = 0; owned < ownedDesigns.Length; owned++)
            {

                DataModelMesh ownedMesh = MeshManager.Instance.GetMeshDataWithDesignUid(ownedDesigns[owned].globalUID);
                if (ownedMesh != null)
                {
                    // Owned parts are filed under their own meshType, whatever slot is selected.
                    meshesBySlot[ownedMesh.meshType].Add(ownedMesh);
                }
            }
        }
    }

    /// <summary>
    /// Returns true only when no slot shows a part, the skin is white, the base model is still
    /// named "Base", and the animation is "idle". Any one difference makes the hero count as
    /// edited.
    /// </summary>
    public bool IsHeroEmpty()
    {
        foreach (GameObject displayedPart in displayedParts)
        {
            if (displayedPart != null)
            {
                return false;
            }
        }

        

        Hero hero = ReferenceManagerSplash.Instance.editorHero;
        // During an active game with an avatar, that avatar is checked instead of the editor hero.
        if (GameMaker.Instance.activeGame != null && GameMaker.Instance.activeGame.avatar != null)
        {
            hero = GameMaker.Instance.activeGame.avatar.GetComponent<Hero>();
        }
		
		if(hero.skinColour != Color.white){
			return false;
		}

        // check if it's a custom pose
        if (hero != null &&
            hero.baseModelTransform.name != "Base")
        {
            return false;
        }

        // check if it's a custom animation
        if (hero != null &&
            hero.animationName != "idle")
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Used when leaving hero edit from any place. 
    /// </summary>
    public void ResetUnlockedShapesToInitial()
    {
        // Marks every initial mesh as unlocked again, then redraws the current slot if the editor
        // is on so lock icons update.
        foreach (string uid in MeshManager.Instance.initialHeroMeshUids)
        {
            MeshManager.Instance.GetMeshData(uid).unlocked = true;
        }

        if (ShapeManager.Instance && ShapeManager.Instance.isEditorEnabled)
        {
            ReselectSelectedSlot();
        }
    }

    /// <summary>
    /// Passing the current slot as forcedSlot skips SlotSelected's same-slot early return, so the
    /// list is rebuilt.
    /// </summary>
    public void ReselectSelectedSlot()
    {
        SlotSelected("", this.selectedSlot);
    }

    /// <summary>
    /// A tab click gives slotName, and the new slot is the MeshType member named "Hero" plus
    /// slotName. Enum.Parse throws ArgumentException when no such member exists.
    /// </summary>
    public void SlotSelected(string slotName, MeshType forcedSlot = MeshType.undecided)
    {
        HideDeleteOnHeroParts();

        // Clicking the tab that is already open does nothing, because a tab click never passes a
        // forced slot.
        if (slotName == selectedSlot.ToString() && forcedSlot == MeshType.undecided)
        {
            return;
        }

        if (_painting)
        {
            return;
        }

        // While the tabs are hidden, a click only calls HideSlotTabs and the selected slot stays
        // the same.
        if (slotTabsHidden)
        {
            HideSlotTabs();
            return;
        }

        if (forcedSlot == MeshType.undecided)
            selectedSlot = (MeshType)Enum.Parse(typeof(MeshType), "Hero" + slotName);
        else
            selectedSlot = forcedSlot;

        Debug.Log("SELECTEDSLOT: " + selectedSlot + " from string \"" + slotName + "\" or enum " + forcedSlot);

        slotHeaderLabel.text = GetFriendlySlotName(selectedSlot);

        // onChange is detached while the search text is cleared, so clearing it does not start a
        // filter pass. The handlers are then put back.
        List<EventDelegate> deList = CurrentScroller.searchInput.onChange;
        CurrentScroller.searchInput.onChange = null;
        CurrentScroller.searchInput.value = string.Empty;
        CurrentScroller.searchInput.onChange = deList;

        partPanel.SetActive(selectedSlot != MeshType.Skin && selectedSlot != MeshType.Look);
        skinPanel.SetActive(selectedSlot == MeshType.Skin);
        lookPanel.SetActive(selectedSlot == MeshType.Look);

        if (CurrentScroller.init)
        {
            CurrentScroller.Clear();
            CurrentScroller.HideWrapObjects();
        }

        // HandLeftExtended draws HandLeft's list, matching the mapping in GetMeshPartsForSlot.
        MeshType drawingMesh = selectedSlot == MeshType.HandLeftExtended ? MeshType.HandLeft : selectedSlot;

            // Skin has no part list, so it only switches panels.
            if (selectedSlot != MeshType.Skin)
            {
                // DO WE NEED TO LOAD THIS DATA?
                if (meshesBySlot[drawingMesh] == null)
                {
                    Debug.LogFormat("fetching meshes for slot {0}", drawingMesh);
                    // fill up with what we can
                    GetMeshPartsForSlot(drawingMesh);
                }
                else
                {
                    ToggleScrollLoadingIndicators(false);
                    List<ISearchable> searchables = meshesBySlot[drawingMesh].ConvertAll(x => (ISearchable)x);
                    if (CurrentScroller.Initialized)
                    {
                        Debug.LogFormat("display all {0} {1} meshes", meshesBySlot[drawingMesh].Count, drawingMesh);
                        // show the meshes!
                        CurrentScroller.AddSearchResults(searchables, 0, -1);
                    }
                    else
                    {
                        Debug.Log("part scroller is not initialized... waiting to fill");
                        // If the scroller is not ready, a coroutine adds the parts once it has
                        // initialised.
                        StartCoroutine(FillPartsAfterInit(searchables));
                    }
                }
            }

        RefreshUndoRedoClearButtons();
    }

    /// <summary>
    /// CurrentScroller is read again each frame, so if the slot changes while waiting, the parts go
    /// to whichever scroller is current then.
    /// </summary>
    private IEnumerator FillPartsAfterInit(List<ISearchable> isbs)
    {
        while (!CurrentScroller.Initialized)
        {
            yield return null;
        }

        Debug.LogFormat("part scroller initialized! display all {0} {1} meshes", isbs.Count, selectedSlot);
        // show the meshes!
        CurrentScroller.AddSearchResults(isbs, 0, -1);
    }

    /// <summary>
    /// Throws KeyNotFoundException for slots without a meshesBySlot key. The redraw runs only when
    /// exactly this slot is selected, and it starts a new fetch because the list is now null.
    /// </summary>
    public void ClearSlotMeshes(MeshType slot)
    {
        if (meshesBySlot[slot] == null) return;
        meshesBySlot[slot] = null;
        if (ShapeManager.Instance.isEditorEnabled && ReferenceManagerStart.Instance.heroPanel.activeInHierarchy && selectedSlot == slot)
        {
            ReselectSelectedSlot();
        }
    }

    /// <summary>
    /// When spinning, the hero is parented to the spawn transform, and iTween turns that transform
    /// one full revolution around z every 20 seconds in a loop. The hero's own rotation stays fixed
    /// relative to it.
    /// </summary>
    public void SetHeroParentWithSpin(bool spinning = false, bool checkpoint = false)
    {
        Hero hero = ReferenceManagerSplash.Instance.editorHero;
        // rotate the spawnpoint of the hero, not the hero
        if (spinning)
        {
            hero.transform.parent = ReferenceManagerSplash.Instance.heroSpawnTransform;

            iTween.RotateBy(ReferenceManagerSplash.Instance.heroSpawnTransform.gameObject, iTween.Hash(
            "z", 1,
            "time", 20.0f,
            "easetype", "easeInOutCubic",
            "looptype", "loop"));
            
            // Facing set relative to the spinning spawn point, with the hero centred on it.
            hero.transform.localRotation = Quaternion.Euler(90, 180, 0);
            hero.transform.localPosition = Vector3.zero;
        }
        else
        {
            if (hero)
            {
                hero.transform.parent = null;
                // When not spinning, a logged-in player outside a checkpoint gets the tilted
                // 90-degree pose; otherwise the hero stands upright at 0 degrees.
                hero.transform.rotation = (SocialManager.Instance.m_bIsLoggedIn && !checkpoint) ? Quaternion.Euler(90, 180, 0) : Quaternion.Euler(0, 180, 0);
            }
            // The loop tween is stopped before the spawn rotation is reset, or the tween would
            // keep turning it.
            iTween.Stop(ReferenceManagerSplash.Instance.heroSpawnTransform.gameObject);
            ReferenceManagerSplash.Instance.heroSpawnTransform.rotation = Quaternion.identity;
        }
    }

    /// <summary>
    /// The shown part is found at index selectedSlot minus Hair, so Hair uses index 0. Hair and
    /// Beard can always be recoloured once shown, and other parts need more than one colour preset.
    /// </summary>
    public bool CanChangeColour()
    {
        if (displayedParts[(int)selectedSlot - (int)MeshType.Hair] != null)
        {
            if (selectedSlot == MeshType.Hair || selectedSlot == MeshType.Beard)
            {
                return true;
            }
            if (displayedParts[(int)selectedSlot - (int)MeshType.Hair].GetComponent<HeroPart>().presets.Count > 1)
            {
                return true;
            }
        }

        return false;
    }
}
