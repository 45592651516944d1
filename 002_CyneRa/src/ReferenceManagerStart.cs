/*
 * Holds the start scene's inspector-set references plus a few helpers that act on them: palette
 * selection, blocker tool selection, block size, the voxel panel's button handlers and the
 * competition terms label's collider. The palette helpers share currentColor and
 * colorEditIconShowing; SetCurrentColor and DeselectPaletteButtons both end in
 * ShowHideColorEditIcon, which keeps the flag false whenever no colour is current. The loops skip
 * null entries in their arrays and tool fields, so unset slots do not throw there, but
 * SetBlockSize and RefreshCompetitionTermsLabelColliderSize need blockSizeSlider and
 * competitionTermsLabel assigned. Instance is only set in Awake, so code running before this
 * object wakes finds it null.
 */
using UnityEngine;

/// <summary>
/// The start scene's references (home and gallery panels, editor tools and palette, competition
/// zone, polaroid, token award): the scene's objects set in the inspector, and Instance, set in
/// Awake. SocialManager holds server replies until Instance exists. It also keeps the editor's
/// current palette colour and the selection of the blocker tools.
/// Array fields start empty, as a loaded scene leaves them.
/// </summary>
public class ReferenceManagerStart : MonoBehaviour
{
    /// <summary>
    /// Each Awake overwrites it, and nothing in this class clears it when the object is destroyed.
    /// </summary>
    public static ReferenceManagerStart Instance;

    [Header("Cameras")]
    public Camera homePageCamera;
    public GameObject homePageCameraRoot;
    public Camera otherUICamera;
    public Camera uiBarsHomeScreenCamera;
    public Camera uiBarsEditorScreenCamera;
    public Camera FoldOutCategoryCamera;
    public Camera[] sceneCameras = new Camera[0];

    [Header("Home and gallery")]
    public GameObject mainUiRoot;
    public GameObject mainUiBottomAnchor;
    public GameObject freeDesignPanel;
    public GameObject heroPanel;
    public GameObject isoGalleryScene;
    public GameObject isoGalleryBackground;
    public GameObject isoGalleryChallengeBackground;
    public GameObject isoGalleryHeroBackground;
    public GameObject isoMyDesigns;
    public GameObject challengeGallerySection;
    public UILabel challengeGalleryLabel;
    public UISprite challengeSprite;
    public SpeechBubble speechBubbleMyDesigns;
    public SampleWebView webView;

    [Header("Editor tabs and panels")]
    public GameObject tabButtonParent;
    public GameObject[] tabShields = new GameObject[0];
    public UIButton toolsTabButton;
    public UIButton workspaceTabButton;
    public UIButton challengeTabButton;
    public UIButton printerTabButton;
    public GameObject workspacePanel;
    public GameObject challengePanel;
    public GameObject printerPanel;
    public GameObject panelShield;
    public GameObject matcapPanel;
    public GameObject bendShapePanel;
    public GameObject flashObject;
    public GameObject buttonAttributes;
    public GameObject gameBackToEditButton;
    public GameObject watchChallengeVideoEditorButton;
    public GameObject challengeMarkButton;
    public UILabel challengeTitleLabel;
    public UILabel challengeDescriptionLabel;
    public GameObject[] completeChallenge3DPanelObjects = new GameObject[0];
    public UILabel[] finishLabels = new UILabel[0];
    public UISprite[] finishSprites = new UISprite[0];
    public PanelSlider slidePanel3D;
    public PanelSlider slidePanelDoodler;
    public PanelSlider slidePanelVoxel;
    public ShapePanelManager shapePanelManager;
    public VoxelPanelManager voxelPanelManager;
    public EditorButtonDisplayHandler[] editorButtonHandlers = new EditorButtonDisplayHandler[0];

    [Header("Shape grids")]
    public GameObject shape3DInShapePanelGrid;
    public UIScrollView shape3DInShapePanelDraggablePanel;
    public GameObject shape3DInToyDesignerGrid;
    public UIScrollView shape3DInToyDesignerDraggablePanel;
    public GameObject shape3DInGearsGrid;
    public UIScrollView shape3DInGearsDraggablePanel;
    public GameObject shape3DInVoxelGrid;
    public UIScrollView shape3DInVoxelDraggablePanel;
    public GameObject doodlerShapeGrid;
    public UIScrollView doodlerShapeGridDraggablePanel;
    public UIDragScrollView shape3DDragCollider;
    public UIScrollBar shape3DGridScrollBar;

    [Header("Colour")]
    public PaletteColor[] paletteButtons = new PaletteColor[0];
    /// <summary>
    /// The transform of the selected palette button, or null when none is selected; the edit icon
    /// is moved onto it.
    /// </summary>
    public Transform currentColor;
    /// <summary>
    /// Written only by ShowHideColorEditIcon in this class, so it is true only while a colour is
    /// current and the icon was asked for.
    /// </summary>
    [HideInInspector] public bool colorEditIconShowing;
    public GameObject colorEditIcon;
    public ColorPicker colorPicker;
    public GameObject shaperCustomColorPickerPanel;
    public GameObject customColourSelectedObject;
    public GameObject backgroundCustomColorPanel;
    public ColorPicker backgroundCustomColorPicker;
    public UIButton[] bgColorButtons = new UIButton[0];
    public UIButton selectedBgColorButton;
    public Color origColor;
    public UIViewport viewportColorOptions;
    public Transform shaperColorTopLeft;
    public Transform shaperColorBottomRight;
    public Transform voxelColorTopLeft;
    public Transform voxelColorBottomRight;

    [Header("Floor and print area")]
    public UIButtonSelectable floorNoneButton;
    public UIButtonSelectable floorSolidButton;
    public UIButtonSelectable floorGridButton;
    public UIButtonSelectable printAreaOnButton;
    public UIButtonSelectable printAreaOffButton;

    /// <summary>
    /// These nine selectables are the whole set SelectedBlockerMode switches among; a new tool
    /// field is left out of that switching until it is added to that method's array.
    /// </summary>
    [Header("Blocker tools")]
    public UIButtonSelectable selectableCamera;
    public UIButtonSelectable selectableAdd;
    public UIButtonSelectable selectableSubtract;
    public UIButtonSelectable selectablePaint;
    public UIButtonSelectable selectableFillPaint;
    public UIButtonSelectable selectableFace;
    public UIButtonSelectable selectableBoxAdd;
    public UIButtonSelectable selectableBoxSubtract;
    public UIButtonSelectable selectableBoxPaint;
    public GameObject blockSizePanel;
    public UISlider blockSizeSlider;
    /// <summary>
    /// Top of the range SetBlockSize maps the slider onto; with 5 the slider yields the five sizes
    /// 1 to 5.
    /// </summary>
    public int maxBlockSize = 5;
    /// <summary>The edge of the block the blocker tools add, set from blockSizeSlider.</summary>
    [HideInInspector] public int blockSize = 1;

    [Header("Game kit items")]
    public UIButtonSelectable addStartPointButton;
    public UIButtonSelectable addEndPointButton;
    public UIButtonSelectable addCheckpointButton;
    public UIButtonSelectable addGrassBlockButton;
    public UIButtonSelectable addStoneBlockButton;
    public UIButtonSelectable addWoodBlockButton;
    public UIButtonSelectable addBrickBlockButton;
    public UIButtonSelectable addIceBlockButton;
    public UIButtonSelectable addLavaBlockButton;
    public UIButtonSelectable addPortalBlockButton;
    public UIButtonSelectable addZombieBlockButton;
    public UIButtonSelectable addSingleJumpButton;
    public UIButtonSelectable addInfiniteJumpButton;
    public UIButtonSelectable addTimerButton;
    public UIButtonSelectable addQuizButton;
    public UIButtonSelectable addPersonButton;
    public UIButtonSelectable addBillboardButton;
    public UIButtonSelectable addButtonButton;
    public UIButtonSelectable addDesignDisplayButton;
    public UIButtonSelectable addCameraPositionButton;
    public UIButtonSelectable addCameraTargetButton;
    public GameObject toonCountdownPrefab;
    public Transform toonCountdownParent;
    [HideInInspector] public GameObject toonCountdownObject;

    [Header("Avatar")]
    public GameObject UIPanelAvatar;
    public UISlider avatarAnimationSlider;
    public GameObject avatarAnimationsPanel;
    public GameObject avatarGenderPanel;
    public GameObject avatarModePanel;
    public GameObject avatarPlayPausePanel;
    public GameObject avatarSilhouettePanel;
    public UIPopupListEx avatarPopup;
    public UILabel avatarDimensionLabel;
    public GameObject[] sliderParentObjects = new GameObject[0];
    public GameObject completeAvatarButton;
    public RenderHeads.Media.AVProVideo.MediaPlayer gestureVideoPlayer;
    public Transform gesturesParent;

    [Header("Polaroid")]
    public GameObject polaroidObject;
    public Transform polaroidOffScreen;
    public UIInput polaroidTitleInput;
    public UIInput polaroidDescriptionInput;
    public UITexture polaroidUITexture;
    public Color polaroidOverlayColour;

    [Header("Competition zone")]
    public GameObject zoneIsoPanel;
    public GameObject zoneUiPanel;
    public UIButtonSelectable zone_infoPanelButton;
    public GameObject bannerPanel;
    public GameObject competitionCountdown;
    public UILabel countdownLabelDays;
    public UILabel countdownLabelHours;
    public UILabel countdownLabelMins;
    public GameObject competitionSortButtons;
    public GameObject competitionTermsAndConditionsPanel;
    public UILabel competitionTermsLabel;
    public UISprite currentEntryIcon;
    public SpeechBubble refereeSpeechBubble;
    public Collider watchVideoCompetitionCollider;
    public UISprite watchVideoCompetitionSprite;

    [Header("Token award")]
    public GameObject tokenAwardPanel;
    public GameObject tokenAwardIconRoot;
    public GameObject tokenAwardScaleRoot;
    public UILabel tokenPanelMessageLabel;

    void Awake()
    {
        // A second copy of this component waking later would replace the reference.
        Instance = this;
    }

    /// <summary>
    /// Makes a palette button the current colour. With bAllowToggle the edit icon shows on it, so a
    /// second tap on the same button opens the custom colour picker.
    /// </summary>
    public void SetCurrentColor(Transform colour, bool bAllowToggle)
    {
        currentColor = colour;
        ShowHideColorEditIcon(bAllowToggle);
    }

    public void ShowHideColorEditIcon(bool show)
    {
        // The flag only follows show while a colour is current, so a null colour passed to
        // SetCurrentColor hides the icon even when show is true.
        colorEditIconShowing = show && currentColor != null;
        // With no icon assigned the flag is still updated, so colorEditIconShowing can be true
        // with nothing on screen.
        if (colorEditIcon != null)
        {
            colorEditIcon.SetActive(colorEditIconShowing);
            // The icon is repositioned each time it is shown, so it sits on whichever button was
            // picked last rather than where it was first placed.
            if (colorEditIconShowing)
                colorEditIcon.transform.position = currentColor.position;
        }
    }

    public void DeselectPaletteButtons()
    {
        // Clearing currentColor first guarantees ShowHideColorEditIcon leaves colorEditIconShowing
        // false.
        currentColor = null;
        ShowHideColorEditIcon(false);
    }

    /// <summary>Lets the palette buttons take clicks, or not (while a panel slides).</summary>
    public void SetColourColliderState(bool enabled)
    {
        // Empty array slots and buttons without a Collider are skipped; the rest all get the same
        // enabled state.
        foreach (PaletteColor button in paletteButtons)
        {
            Collider c = button != null ? button.GetComponent<Collider>() : null;
            if (c != null)
                c.enabled = enabled;
        }
    }

    /// <summary>Selects one blocker tool and deselects the others.</summary>
    public void SelectedBlockerMode(UIButtonSelectable mode)
    {
        // The array is rebuilt from the fields on each call, so reassigned tool fields are picked
        // up; a mode that matches none of them, null included, deselects all nine.
        UIButtonSelectable[] tools = { selectableCamera, selectableAdd, selectableSubtract, selectablePaint, selectableFillPaint, selectableFace, selectableBoxAdd, selectableBoxSubtract, selectableBoxPaint };
        foreach (UIButtonSelectable tool in tools)
        {
            // Each non-null tool is told its state, so exactly the matching one is selected and
            // any previously selected one is turned off.
            if (tool != null)
                tool.ChangeSelection(tool == mode);
        }
    }

    /// <summary>Takes the block size from the slider: 1 at its start, maxBlockSize at its end.</summary>
    public void SetBlockSize()
    {
        // The slider's 0 to 1 is scaled to 0 to maxBlockSize-1, rounded, then shifted up by one;
        // with maxBlockSize 5, a value of 0.6 gives 2.4, rounds to 2, so blockSize is 3.
        // Mathf.RoundToInt sends halves to the even integer, so 0.875 gives 3.5, rounds to 4 and
        // yields 5.
        blockSize = 1 + Mathf.RoundToInt(blockSizeSlider.value * (maxBlockSize - 1));
    }

    /// <summary>The voxel panel shows the game kit's item buttons in a game, the block tools otherwise.</summary>
    public void SwitchVoxelPanel(bool gameMode)
    {
        // Every handler gets the same active state: true shows them all, false hides them all;
        // null entries are skipped.
        foreach (EditorButtonDisplayHandler handler in editorButtonHandlers)
        {
            if (handler != null)
                handler.gameObject.SetActive(gameMode);
        }
    }

    /// <summary>Fits the terms label's collider to its text, so the whole link takes the click.</summary>
    public void RefreshCompetitionTermsLabelColliderSize()
    {
        // Requires competitionTermsLabel to be assigned; a label without a BoxCollider is left as
        // it is.
        BoxCollider box = competitionTermsLabel.GetComponent<BoxCollider>();
        if (box == null)
            return;
        // localSize is the label widget's current size, so call this after the text changes; for a
        // 300 by 40 label and a collider depth of 1 the box becomes 300, 40, 1. Only the size
        // changes: the collider's centre is left where it was.
        Vector2 size = competitionTermsLabel.localSize;
        box.size = new Vector3(size.x, size.y, box.size.z);
    }
}
