/*
 * Routes clicks from UI buttons to editor, gallery, social and popup actions, and switches cameras
 * and panels between the editor and home screens. Each button carries an EventManager whose
 * clicktype picks a branch in OnClick; many branches then decide by the button's GameObject name
 * or its parent's name, and objectToUse names the target the branch acts on. The static
 * EnableEditorCameras and EnableHomeScreenCameras turn camera sets, viewports and module panels on
 * or off from the current design's type and DesignManager state, so their results depend on the
 * design already loaded into ShapeManager. Most actions call singletons such as ShapeManager,
 * DesignManager, SocialManager and PopupManager rather than keeping state here.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DarkTonic.MasterAudio;
using SmartLocalization;
using UnityEngine;

/// <summary>
/// Attached to each clickable button; ShowPopupScreen also adds it at runtime to wire the cancel
/// and OK buttons of a new tags screen.
/// </summary>
public class EventManager : MonoBehaviour
{
	/// <summary>
	/// The numbers are explicit and leave gaps, and Unity stores an enum field such as clicktype by
	/// its numeric value, so changing a number here re-targets buttons already set up in scenes or
	/// prefabs. Values with no case in OnClick, such as RateOrUnrateComment, MoveUp or Buy, do
	/// nothing when clicked through this component.
	/// </summary>
	public enum enuClickType
	{
		InstantiateObject = 0,
		RateOrUnrateComment = 1,
		Undo = 2,
		Redo = 3,
		Delete = 4,
		SelectTextInput = 5,
		ShareDesign = 6,
		HideDesignDetailsPanel = 7,
		DuplicateLayer = 9,
		ShowPopup = 10,
		HidePanel = 11,
		IncrementCurveCount = 12,
		DecrementCurveCount = 13,
		ShowPopupScreen = 14,
		DeleteDesign = 15,
		AddNewTag = 16,
		LikeOrUnlikeDesign = 17,
		Submit = 18,
		LeaveEditor = 19,
		FavoriteOrUnfavoriteDesign = 20,
		LogOut = 21,
		FinishMeshCreation = 22,
		CreateOrEditMesh = 23,
		CancelMeshCreation = 24,
		ChangeGallery = 27,
		ClosePopup = 28,
		SwitchToEditor = 29,
		PanelSlider = 30,
		MoveUp = 31,
		MoveDown = 32,
		MoveTop = 33,
		MoveBottom = 34,
		MultiSelectOn = 35,
		MultiSelectOff = 36,
		FontChange = 42,
		FollowOrUnfollowUser = 43,
		SetUserInfo = 44,
		ShowUserPopup = 45,
		SubtractShape = 48,
		EnableMode = 49,
		ClearAll = 50,
		DeleteDoodle = 51,
		UndoDoodle = 52,
		SwapDoodlerModels = 53,
		DrawShape = 54,
		ToggleRotateMode = 55,
		ToggleScaleMode = 56,
		GradientLinear = 100,
		GradientRadial = 101,
		GradientColor1 = 102,
		GradientColor2 = 103,
		GradientReverse = 104,
		TextureColorClick = 105,
		GradientClick = 106,
		IncrementOutlineWidth = 107,
		DecrementOutlineWidth = 108,
		FillColor = 109,
		OutlineColor = 110,
		SearchDesigns = 112,
		EyeDropper = 113,
		ExpandMusic = 117,
		ExpandTimeLine = 118,
		ShowImageFileBrowser = 119,
		ShapeTypeChange = 120,
		PointTypeChange = 121,
		PointDelete = 122,
		EnableOrDisableObject = 123,
		ShowTextInputPopup = 124,
		MakeGradientHorizontal = 126,
		MakeGradientVertical = 127,
		ZoomToNormal = 128,
		ZoomIn = 129,
		Buy = 200,
		Show3DView = 201,
		SkipLogin = 202,
		LogInWithFacebook = 204,
		ShareOnFacebook = 205,
		GradientFlat = 206,
		ShowHideBtnCustomise = 207,
		LogOutFromFacebook = 208,
		SaveToDisk = 209,
		ResetPassword = 210,
		Maker3DChangeBG = 211,
		Maker3DChangeColor = 212,
		AddToStickers = 213,
		ProgressTutorial = 215,
		SetAvatarSliders = 216,
		OpenWebsite = 217,
		SetAvatarMode = 218,
		AddComment = 220,
		CancelComment = 221,
		AddToCart = 226,
		OpenShoppingCart = 227,
		RemoveFromCart = 228,
		SetBlockerMode = 229,
		ToggleDimensions = 230,
		ShowModulePurchase = 231,
		ProgressOllieTutorial = 232,
		CancelTutorial = 233,
		ExitApplication = 234,
		ChangeLanguage = 235,
		ToggleGearMachine = 236,
		ShowSaveMessage = 237,
		MinMaxWindow = 238,
		ShowUserPasswordPopup = 240,
		ShowUserSettings = 241
	}

	/// <summary>
	/// Chooses which branch of OnClick runs; set per button.
	/// </summary>
	public enuClickType clicktype;

	/// <summary>
	/// Target of the action, with a different meaning for each click type: a prefab to clone or
	/// show as a popup, a popup to close, an input to read, a panel to toggle, or a palette swatch.
	/// Several branches read it without a null check, so those click types need it set.
	/// </summary>
	public GameObject objectToUse;

	public static GameObject _3DUIPanel;

	public static GameObject _DoodlerUIPanel;

	/// <summary>
	/// Read by the ZoomToNormal and ZoomIn cases: when it exists and is enabled, zooming goes to
	/// SkateboardTouchActions instead of ShapeManager.
	/// </summary>
	public static Camera skateboard3DCamera;

	public static string moduleChosen;

	/// <summary>
	/// Chooses one of four branches by the loaded design's type. Avatar, Doodler and Voxel get
	/// their own branch only when enable is true and a design exists; every other case, including
	/// any call with enable false, takes the final branch. Each branch switches the editor shapes
	/// camera and the UI cameras on or off together with their UICamera components, sets the
	/// viewport's bottom-right corner, and picks which module panel is active. A shared tail then
	/// shows or hides editor-wide controls.
	/// </summary>
	public static void EnableEditorCameras(bool enable)
	{
		// Avatar designs always get the full-screen viewport corner and hide all three module
		// panels.
		if (enable && ShapeManager.Instance.GetDesign() != null && ShapeManager.Instance.GetDesign().designType == EnuDesignType.Avatar)
		{
			if (ReferenceManagerSplash.Instance.editorShapesCamera != null)
			{
				ReferenceManagerSplash.Instance.editorShapesCamera.enabled = enable;
				ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<UICamera>().enabled = enable;
				// In image-maker mode the canvas zoom is reset when the camera is turned on.
				if (SocialManager.Instance.isImageMaker)
				{
					ShapeManager.Instance.ZoomCanvasToNormal();
				}
			}
			if (ReferenceManagerSplash.Instance.manipulationControlsCamera != null)
			{
				ReferenceManagerSplash.Instance.manipulationControlsCamera.enabled = enable;
				ReferenceManagerSplash.Instance.manipulationControlsCamera.GetComponent<UICamera>().enabled = enable;
			}
			if (ReferenceManagerStart.Instance.otherUICamera != null)
			{
				ReferenceManagerStart.Instance.otherUICamera.enabled = enable;
				ReferenceManagerStart.Instance.otherUICamera.GetComponent<UICamera>().enabled = enable;
			}
			if (ReferenceManagerStart.Instance.uiBarsEditorScreenCamera != null)
			{
				ReferenceManagerStart.Instance.uiBarsEditorScreenCamera.enabled = enable;
				ReferenceManagerStart.Instance.uiBarsEditorScreenCamera.GetComponent<UICamera>().enabled = enable;
			}
			if (enable)
			{
				ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<UIViewport>().bottomRight = ReferenceManagerSplash.Instance.fullScreenBottomRight;
			}
			ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<UIViewport>().enabled = enable;
			if (DesignManager.Instance.UIPanel3D != null)
			{
				DesignManager.Instance.UIPanel3D.SetActive(value: false);
			}
			if (DesignManager.Instance.UIPanelDoodler != null)
			{
				DesignManager.Instance.UIPanelDoodler.SetActive(value: false);
			}
			if (DesignManager.Instance.UIPanelVoxel != null)
			{
				DesignManager.Instance.UIPanelVoxel.SetActive(value: false);
			}
		}
		else if (enable && ShapeManager.Instance.GetDesign() != null && ShapeManager.Instance.GetDesign().designType == EnuDesignType.Doodler)
		{
			if (ReferenceManagerSplash.Instance.editorShapesCamera != null)
			{
				ReferenceManagerSplash.Instance.editorShapesCamera.enabled = enable;
				ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<UICamera>().enabled = enable;
				// The Doodler design is re-centred on the camera each time this branch enables it.
				ShapeManager.Instance.ReCenterDesignToCamera();
			}
			if (ReferenceManagerStart.Instance.uiBarsEditorScreenCamera != null)
			{
				ReferenceManagerStart.Instance.uiBarsEditorScreenCamera.enabled = enable;
				ReferenceManagerStart.Instance.uiBarsEditorScreenCamera.GetComponent<UICamera>().enabled = enable;
			}
			if (ReferenceManagerStart.Instance.otherUICamera != null)
			{
				ReferenceManagerStart.Instance.otherUICamera.enabled = enable;
				ReferenceManagerStart.Instance.otherUICamera.GetComponent<UICamera>().enabled = enable;
			}
			if (enable)
			{
				// The full-screen corner is used when the design is a competition entry this user
				// can't edit, when DesignManager asks for fullscreen, or when a match replay is
				// loading; otherwise the editor corner is used.
				if ((DesignManager.Instance.currentModule == EnuDesignType.Competition && !Competition.Instance.CanEditSelectedDesign()) || DesignManager.Instance.ShouldBeFullscreen() || DesignManager.Instance.designLoadReason == DesignManager.DesignLoadReason.matchReplay)
				{
					ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<UIViewport>().bottomRight = ReferenceManagerSplash.Instance.fullScreenBottomRight;
				}
				else
				{
					ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<UIViewport>().bottomRight = ReferenceManagerSplash.Instance.editorBottomRight;
				}
			}
			ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<UIViewport>().enabled = enable;
			if (DesignManager.Instance.UIPanel3D != null)
			{
				DesignManager.Instance.UIPanel3D.SetActive(value: false);
			}
			if (DesignManager.Instance.UIPanelDoodler != null)
			{
				DesignManager.Instance.UIPanelDoodler.SetActive(value: true);
			}
			if (DesignManager.Instance.UIPanelVoxel != null)
			{
				DesignManager.Instance.UIPanelVoxel.SetActive(value: false);
			}
			// Closes the custom colour picker if it was left open when the Doodler editor starts.
			if (ReferenceManagerStart.Instance.shaperCustomColorPickerPanel.gameObject.activeSelf && enable)
			{
				ReferenceManagerStart.Instance.shaperCustomColorPickerPanel.gameObject.SetActive(value: false);
			}
			Singleton<DoodlerIO>.Instance.doodlerIsActive = true;
		}
		else if (enable && ShapeManager.Instance.GetDesign() != null && ShapeManager.Instance.GetDesign().designType == EnuDesignType.Voxel)
		{
			if (ReferenceManagerSplash.Instance.editorShapesCamera != null)
			{
				ReferenceManagerSplash.Instance.editorShapesCamera.enabled = enable;
				ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<UICamera>().enabled = enable;
				ShapeManager.Instance.ReCenterDesignToCamera();
			}
			if (ReferenceManagerSplash.Instance.manipulationControlsCamera != null)
			{
				ReferenceManagerSplash.Instance.manipulationControlsCamera.enabled = enable;
				ReferenceManagerSplash.Instance.manipulationControlsCamera.GetComponent<UICamera>().enabled = enable;
			}
			if (ReferenceManagerStart.Instance.uiBarsEditorScreenCamera != null)
			{
				ReferenceManagerStart.Instance.uiBarsEditorScreenCamera.enabled = enable;
				ReferenceManagerStart.Instance.uiBarsEditorScreenCamera.GetComponent<UICamera>().enabled = enable;
			}
			if (ReferenceManagerStart.Instance.otherUICamera != null)
			{
				ReferenceManagerStart.Instance.otherUICamera.enabled = enable;
				ReferenceManagerStart.Instance.otherUICamera.GetComponent<UICamera>().enabled = enable;
			}
			if (enable)
			{
				if ((DesignManager.Instance.currentModule == EnuDesignType.Competition && !Competition.Instance.CanEditSelectedDesign()) || DesignManager.Instance.ShouldBeFullscreen() || DesignManager.Instance.designLoadReason == DesignManager.DesignLoadReason.matchReplay)
				{
					ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<UIViewport>().bottomRight = ReferenceManagerSplash.Instance.fullScreenBottomRight;
				}
				else
				{
					ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<UIViewport>().bottomRight = ReferenceManagerSplash.Instance.editorBottomRight;
				}
			}
			ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<UIViewport>().enabled = enable;
			// Voxel also switches the fold-out category camera, which the Avatar and Doodler
			// branches leave untouched.
			ReferenceManagerStart.Instance.FoldOutCategoryCamera.enabled = enable;
			ReferenceManagerStart.Instance.FoldOutCategoryCamera.GetComponent<UICamera>().enabled = enable;
			if (DesignManager.Instance.UIPanel3D != null)
			{
				DesignManager.Instance.UIPanel3D.SetActive(value: false);
			}
			if (DesignManager.Instance.UIPanelDoodler != null)
			{
				DesignManager.Instance.UIPanelDoodler.SetActive(value: false);
			}
			if (DesignManager.Instance.UIPanelVoxel != null)
			{
				DesignManager.Instance.UIPanelVoxel.SetActive(value: true);
			}
			// Activates the voxel world and clears the terrain modifier's counting flag as the
			// editor opens.
			Singleton<World>.Instance.isActive = true;
			Singleton<World>.Instance.modifyTerrain.counting = false;
			if (ReferenceManagerStart.Instance.shaperCustomColorPickerPanel.gameObject.activeSelf && enable)
			{
				ReferenceManagerStart.Instance.shaperCustomColorPickerPanel.gameObject.SetActive(value: false);
			}
		}
		else
		{
			// Reached for any other design type, for no loaded design, and for every call with
			// enable false, so this branch is also the one that turns all editor cameras off.
			if (ReferenceManagerSplash.Instance.editorShapesCamera != null)
			{
				ReferenceManagerSplash.Instance.editorShapesCamera.enabled = enable;
				ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<UICamera>().enabled = enable;
				if (enable)
				{
					if ((DesignManager.Instance.currentModule == EnuDesignType.Competition && !Competition.Instance.CanEditSelectedDesign()) || DesignManager.Instance.ShouldBeFullscreen() || DesignManager.Instance.designLoadReason == DesignManager.DesignLoadReason.matchReplay)
					{
						ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<UIViewport>().bottomRight = ReferenceManagerSplash.Instance.fullScreenBottomRight;
					}
					else
					{
						ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<UIViewport>().bottomRight = ReferenceManagerSplash.Instance.editorBottomRight;
					}
				}
				ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<UIViewport>().enabled = enable;
				if (SocialManager.Instance.isImageMaker)
				{
					ShapeManager.Instance.ZoomCanvasToNormal();
				}
			}
			if (ReferenceManagerStart.Instance.uiBarsEditorScreenCamera != null)
			{
				ReferenceManagerStart.Instance.uiBarsEditorScreenCamera.enabled = enable;
				ReferenceManagerStart.Instance.uiBarsEditorScreenCamera.GetComponent<UICamera>().enabled = enable;
			}
			if (ReferenceManagerSplash.Instance.manipulationControlsCamera != null)
			{
				ReferenceManagerSplash.Instance.manipulationControlsCamera.enabled = enable;
				ReferenceManagerSplash.Instance.manipulationControlsCamera.GetComponent<UICamera>().enabled = enable;
			}
			if (ReferenceManagerStart.Instance.otherUICamera != null)
			{
				ReferenceManagerStart.Instance.otherUICamera.enabled = enable;
				ReferenceManagerStart.Instance.otherUICamera.GetComponent<UICamera>().enabled = enable;
			}
			ReferenceManagerStart.Instance.FoldOutCategoryCamera.enabled = enable;
			ReferenceManagerStart.Instance.FoldOutCategoryCamera.GetComponent<UICamera>().enabled = enable;
			// This branch activates UIPanel3D whether enable is true or false, and hides the
			// Doodler and Voxel panels.
			if (DesignManager.Instance.UIPanel3D != null)
			{
				DesignManager.Instance.UIPanel3D.SetActive(value: true);
			}
			if (DesignManager.Instance.UIPanelDoodler != null)
			{
				DesignManager.Instance.UIPanelDoodler.SetActive(value: false);
			}
			if (DesignManager.Instance.UIPanelVoxel != null)
			{
				DesignManager.Instance.UIPanelVoxel.SetActive(value: false);
			}
			// Unlike the Doodler and Voxel branches, this one checks the picker reference before
			// reading it and closes the picker through DesignManager.HideColourPicker.
			if ((bool)ReferenceManagerStart.Instance.shaperCustomColorPickerPanel && ReferenceManagerStart.Instance.shaperCustomColorPickerPanel.gameObject.activeSelf && enable)
			{
				DesignManager.Instance.HideColourPicker();
			}
		}
		if (enable)
		{
			// Falls back to NoModule when no design is loaded, so the type checks below need no
			// null test.
			EnuDesignType enuDesignType = ((ShapeManager.Instance.GetDesign() != null) ? ShapeManager.Instance.GetDesign().designType : EnuDesignType.NoModule);
			// The tab buttons show only when all of these hold: the user owns the design, the
			// module is not Competition or the competition entry is editable, the type is not
			// Avatar, Hero or HeroLook, and the design was loaded for the normal reason. For
			// example an owned Shaper design loaded normally shows them, while the same design
			// opened as a match replay hides them.
			ReferenceManagerStart.Instance.tabButtonParent.SetActive(DesignManager.Instance.ownerOfCurrentDesign && ((DesignManager.Instance.currentModule != EnuDesignType.Competition) || Competition.Instance.CanEditSelectedDesign()) && enuDesignType != EnuDesignType.Avatar && enuDesignType != EnuDesignType.Hero && enuDesignType != EnuDesignType.HeroLook && DesignManager.Instance.designLoadReason == DesignManager.DesignLoadReason.normal);
			if (ShapeManager.Instance.GetDesign() != null && ShapeManager.Instance.GetDesign().bgColor != null)
			{
				DesignManager.Instance.UpdateSelectedBgColorButton(ShapeManager.Instance.GetDesign().bgColor);
			}
			// Editor mode shows the back button, hides the home top bar and dashboard button, and
			// points the warning manager at the editor camera.
			LoginManager.Instance.backButton.SetActive(value: true);
			HomeMenu.Instance.topBar.SetActive(value: false);
			UserSettings.Instance.dashboardButton.SetActive(value: false);
			if (WarningManager.Instance != null)
			{
				WarningManager.Instance.currentCamera = ReferenceManagerSplash.Instance.editorShapesCamera;
			}
		}
		else
		{
			// Disabling hides the tab buttons, all three module slide panels and the hero panel.
			ReferenceManagerStart.Instance.tabButtonParent.SetActive(value: false);
			ReferenceManagerStart.Instance.slidePanel3D.gameObject.SetActive(value: false);
			ReferenceManagerStart.Instance.slidePanelVoxel.gameObject.SetActive(value: false);
			ReferenceManagerStart.Instance.slidePanelDoodler.gameObject.SetActive(value: false);
			ReferenceManagerStart.Instance.heroPanel.SetActive(value: false);
		}
	}

	/// <summary>
	/// Switches the home screen between the gallery, My Designs and the competition zone, and sets
	/// the 3D home scene's camera, background colours and speech bubbles. showMyDesigns picks My
	/// Designs over the gallery, fromSelectedGalleryItem silences the curator's greeting, and
	/// supressAnalytics skips the screen log. With enable false it turns the same cameras off and
	/// hides the curator bubble.
	/// </summary>
	public static void EnableHomeScreenCameras(bool enable, bool showMyDesigns = false, bool fromSelectedGalleryItem = false, bool supressAnalytics = false)
	{
		// Outside competitions the UI bars follow the view: leaving My Designs puts them back to
		// the gallery layout, and entering it switches them to the My Designs layout.
		if (DesignManager.Instance.currentModule != EnuDesignType.Competition)
		{
			if (!showMyDesigns && DesignManager.Instance.inMyDesignsView)
			{
				DesignManager.Instance.SetUIBarsToGallery();
			}
			else if (showMyDesigns)
			{
				DesignManager.Instance.SetUIBarsToMyDesigns();
			}
			if (ReferenceManagerStart.Instance.uiBarsHomeScreenCamera != null)
			{
				// Kept off in My Designs even when enabling; the enable block further down sets
				// this camera again from the challenge tab.
				ReferenceManagerStart.Instance.uiBarsHomeScreenCamera.enabled = enable && !showMyDesigns;
				ReferenceManagerStart.Instance.uiBarsHomeScreenCamera.GetComponent<UICamera>().enabled = enable && !showMyDesigns;
				ReferenceManagerStart.Instance.uiBarsHomeScreenCamera.gameObject.SetActive(enable && !showMyDesigns);
			}
			Camera playbackCamera = DesignManager.Instance.playbackCamera;
			// The playback camera is toggled only when it is a different camera from the home 3D
			// scene camera, so that shared camera is not switched off here.
			if (playbackCamera != null && ReferenceManagerSplash.Instance != null && playbackCamera != ReferenceManagerSplash.Instance.home3DSceneCamera)
			{
				playbackCamera.enabled = enable;
				playbackCamera.GetComponent<UICamera>().enabled = enable;
				playbackCamera.gameObject.SetActive(enable);
			}
			// When enabling, exactly one of the two iso scenes is active; when disabling, both go
			// off.
			ReferenceManagerStart.Instance.isoGalleryScene.SetActive(enable && !showMyDesigns);
			ReferenceManagerStart.Instance.isoMyDesigns.SetActive(enable&showMyDesigns);
			if (enable)
			{
				ActivityRecorder.SetScreen(showMyDesigns ? "My designs" : "Gallery", "");
			}
		}
		else if (enable)
		{
			// In the competition module, enabling only opens the zone panels; disabling leaves
			// them as they are here.
			ReferenceManagerStart.Instance.zoneUiPanel.SetActive(value: true);
			ReferenceManagerStart.Instance.zoneIsoPanel.SetActive(value: true);
			Competition.Instance.zonePanel.SetActive(value: true);
		}
		if (ReferenceManagerStart.Instance.homePageCamera != null)
		{
			ReferenceManagerStart.Instance.homePageCamera.enabled = enable;
			ReferenceManagerStart.Instance.homePageCamera.GetComponent<UICamera>().enabled = enable;
			ReferenceManagerStart.Instance.homePageCamera.gameObject.SetActive(enable);
		}
		if (enable)
		{
			// The challenge tab and a Hero design open in the editor decide which of three
			// backgrounds shows; the hero background takes precedence over the other two.
			bool isSelected = HomeMenu.Instance.challengeTab.isSelected;
			bool flag = ShapeManager.Instance.isEditorEnabled && ShapeManager.Instance.GetDesign() != null && ShapeManager.Instance.GetDesign().designType == EnuDesignType.Hero;
			ReferenceManagerStart.Instance.isoGalleryBackground.SetActive(!isSelected && !flag);
			ReferenceManagerStart.Instance.isoGalleryChallengeBackground.SetActive(isSelected && !flag);
			ReferenceManagerStart.Instance.isoGalleryHeroBackground.SetActive(flag);
			// The challenge section shows only when the challenge tab is selected and the zone
			// panel is not already open.
			ReferenceManagerStart.Instance.challengeGallerySection.SetActive(isSelected && !Competition.Instance.zonePanel.activeSelf);
			// This runs after the earlier assignment, so when enabling, the bars camera follows
			// the challenge tab: off when the tab is selected, on otherwise, even in My Designs.
			ReferenceManagerStart.Instance.uiBarsHomeScreenCamera.enabled = !isSelected;
			ReferenceManagerStart.Instance.uiBarsHomeScreenCamera.GetComponent<UICamera>().enabled = !isSelected;
			ReferenceManagerStart.Instance.uiBarsHomeScreenCamera.gameObject.SetActive(!isSelected);
			if (showMyDesigns)
			{
				ReferenceManagerStart.Instance.isoMyDesigns.SetActive(value: true);
				// My Designs moves the home scene camera to its My Designs transform, sets an
				// orthographic size of 120, applies its own background gradient and resets the
				// user-profile light rotation.
				ReferenceManagerSplash.Instance.userProfileLight.transform.localEulerAngles = UserSettings.Instance.lightNormalRotation;
				ReferenceManagerSplash.Instance.home3DSceneCamera.transform.position = ReferenceManagerSplash.Instance.home3DSceneTransformMyDesigns.position;
				ReferenceManagerSplash.Instance.home3DSceneCamera.transform.rotation = ReferenceManagerSplash.Instance.home3DSceneTransformMyDesigns.rotation;
				ReferenceManagerSplash.Instance.home3DSceneCamera.orthographicSize = 120f;
				ReferenceManagerSplash.Instance.home3DSceneBackground.gradientTop = new Color(0f, 0.6627451f, 0.8784314f);
				ReferenceManagerSplash.Instance.home3DSceneBackground.gradientBottom = new Color(0.4627451f, 0.74509805f, 0.8392157f);
				int cullingMask = ReferenceManagerSplash.Instance.home3DSceneCamera.cullingMask;
				// Adds the Hero layer's bit to the existing culling mask; for example a layer
				// index of 9 ORs in 1 << 9 = 512, leaving every other layer as it was.
				ReferenceManagerSplash.Instance.home3DSceneCamera.cullingMask = cullingMask | (1 << LayerMask.NameToLayer("Hero"));
				if (ReferenceManagerSplash.Instance.editorHero != null)
				{
					ReferenceManagerSplash.Instance.editorHero.gameObject.SetActive(value: true);
				}
				// The My Designs bubble depends on how many designs the user owns: 0 or 1 gives
				// ShowNone, 2 to 4 gives ShowSome, and 5 or more gives ShowLots.
				if (DesignManager.Instance.ownedDesigns.Count <= 1)
				{
					ReferenceManagerStart.Instance.speechBubbleMyDesigns.SaySomething("ShowNone");
				}
				else if (DesignManager.Instance.ownedDesigns.Count < 5)
				{
					ReferenceManagerStart.Instance.speechBubbleMyDesigns.SaySomething("ShowSome");
				}
				else
				{
					ReferenceManagerStart.Instance.speechBubbleMyDesigns.SaySomething("ShowLots");
				}
			}
			else if (DesignManager.Instance.galleryType == DesignManager.GalleryType.Regular)
			{
				// The regular gallery and any other gallery type each get their own pair of
				// gradient colours for the home scene background.
				ReferenceManagerSplash.Instance.home3DSceneBackground.gradientTop = new Color(0.5058824f, 0.78039217f, 0.77254903f);
				ReferenceManagerSplash.Instance.home3DSceneBackground.gradientBottom = new Color(0.0627451f, 0.68235296f, 0.65882355f);
			}
			else
			{
				ReferenceManagerSplash.Instance.home3DSceneBackground.gradientTop = new Color(1f, 0.85490197f, 0.5529412f);
				ReferenceManagerSplash.Instance.home3DSceneBackground.gradientBottom = new Color(0.95686275f, 0.79607844f, 0.45490196f);
			}
			if (!supressAnalytics)
			{
				AnalyticsManager.Instance.LogScreen(showMyDesigns ? "myDesigns" : "gallery");
			}
			// The curator says Offline when there is no connection. Online, it speaks only when no
			// search is active: an empty phrase after closing a selected item, otherwise a
			// competition or gallery greeting. An active search leaves the bubble as it is.
			if (!SocialManager.Instance.m_bIsConnectedToInternet)
			{
				DesignManager.Instance.curatorSpeechBubble.SaySomething("Offline");
			}
			else if (string.IsNullOrEmpty(DesignManager.Instance.currentSearchDescription))
			{
				DesignManager.Instance.curatorSpeechBubble.SaySomething(fromSelectedGalleryItem ? "" : ((DesignManager.Instance.currentModule == EnuDesignType.Competition) ? "EnterCompetitionGallery" : "EnterGallery"));
			}
		}
		else
		{
			DesignManager.Instance.curatorSpeechBubble.Hide();
		}
	}

	/// <summary>
	/// Called on a button click; the switch runs one action for clicktype. Many cases decide
	/// further by this object's name, so renaming a button in a scene can change which action runs.
	/// </summary>
	public void OnClick()
	{
		switch (clicktype)
		{
		case enuClickType.Undo:
			Undo();
			break;
		case enuClickType.Redo:
			Redo();
			break;
		case enuClickType.Delete:
			DeleteShape();
			break;
		case enuClickType.ShareDesign:
			ShareDesign();
			break;
		case enuClickType.DuplicateLayer:
			ShapeManager.Instance.DuplicateLayers();
			break;
		case enuClickType.ShowPopup:
			ShowPopup();
			break;
		case enuClickType.SearchDesigns:
			Search.Instance.OnSubmit(Search.Instance.searchInput.value);
			break;
		case enuClickType.ShowPopupScreen:
			ShowPopupScreen();
			break;
		case enuClickType.ShowTextInputPopup:
			ShowTextInputPopup();
			break;
		case enuClickType.ShowUserPopup:
			ShowUserPopup();
			break;
		case enuClickType.ShowUserPasswordPopup:
			ShowUserPasswordPopup();
			break;
		case enuClickType.AddNewTag:
			AddNewTag();
			break;
		case enuClickType.Submit:
			Submit();
			break;
		case enuClickType.LikeOrUnlikeDesign:
			LikeOrUnlikeDesign();
			break;
		case enuClickType.FavoriteOrUnfavoriteDesign:
			FavoriteOrUnfavoriteDesign();
			break;
		case enuClickType.DeleteDesign:
			DesignManager.Instance.DeleteDesignByUserRequest();
			break;
		case enuClickType.FollowOrUnfollowUser:
			FollowOrUnfollowUser();
			break;
		case enuClickType.SetUserInfo:
			SetUserInfo();
			break;
		case enuClickType.LogOut:
			LogOut();
			break;
		case enuClickType.HidePanel:
			HidePanel();
			break;
		case enuClickType.ClosePopup:
			// These two named objects destroy objectToUse directly instead of going through
			// ClosePopup's routing by button name.
			if (base.name == "ButtonCloseCreateScreen" || base.name == "PopupSyncUser")
			{
				UnityEngine.Object.Destroy(objectToUse);
			}
			else
			{
				ClosePopup();
			}
			break;
		case enuClickType.InstantiateObject:
			if ((bool)objectToUse)
			{
				// Unity names a clone with a (Clone) suffix, so the prefab's name is copied back
				// onto it.
				UnityEngine.Object.Instantiate(objectToUse).name = objectToUse.name;
			}
			break;
		case enuClickType.ChangeGallery:
			ChangeGallery();
			break;
		case enuClickType.SwitchToEditor:
			// Clears any pending new-design action and sets its location back to positive infinity
			// on both axes.
			if (DesignManager.Instance.actionForNewDesign != "")
			{
				DesignManager.Instance.locationForNewDesign = new Vector2(float.PositiveInfinity, float.PositiveInfinity);
				DesignManager.Instance.actionForNewDesign = "";
			}
			// The name tests run in order and Contains is case-sensitive. A name containing AR
			// takes the AR path even if it also contains Edit; only the exact name Button
			// (Continue) resumes; names with Edit, then Customise or Copy, come next; anything
			// else creates a new Shaper design.
			if (base.gameObject.name.Contains("AR"))
			{
				DesignManager.Instance.designFromGallery = true;
				UserSettings.Instance.HideMasterPanel();
				DesignManager.Instance.designLoadReason = DesignManager.DesignLoadReason.doAR;
				DesignManager.Instance.StartGoToEditor("Customise", base.gameObject);
			}
			else if (base.gameObject.name == "Button (Continue)")
			{
				DesignManager.Instance.StartGoToEditor("Resume", base.gameObject);
			}
			else if (base.gameObject.name.Contains("Edit"))
			{
				DesignManager.Instance.designFromGallery = true;
				// A Voxel design linked to a challenge whose challengeType is 5 opens in Customise
				// mode with the first entry of GameMaker.games as the active game, rather than in
				// Edit mode.
				if (DesignManager.Instance.selectedDesign != null && DesignManager.Instance.selectedDesign.designType == EnuDesignType.Voxel && DesignManager.Instance.selectedDesign.linkedId > 0 && DesignManager.Instance.selectedDesign.challengeType == 5)
				{
					GameMaker.Instance.activeGame = GameMaker.Instance.games[0];
					DesignManager.Instance.StartGoToEditor("Customise", base.gameObject);
				}
				else
				{
					DesignManager.Instance.StartGoToEditor("Edit", base.gameObject);
				}
			}
			else if (base.gameObject.name.Contains("Customise") || base.gameObject.name.Contains("Copy"))
			{
				if (base.gameObject.name.Contains("Copy"))
				{
					AnalyticsManager.Instance.LogEvent("SGI:Button:Copy");
				}
				DesignManager.Instance.designFromGallery = true;
				UserSettings.Instance.HideMasterPanel();
				DesignManager.Instance.StartGoToEditor("Customise", base.gameObject);
			}
			else
			{
				DesignManager.Instance.currentModule = EnuDesignType.Shaper;
				DesignManager.Instance.StartGoToEditor("Create", base.gameObject);
			}
			break;
		case enuClickType.PanelSlider:
			SlidePanel();
			break;
		case enuClickType.FontChange:
			FontChange();
			break;
		case enuClickType.ExpandTimeLine:
			ExpandOrCollapsePanel(bIsTimeLine: true);
			break;
		case enuClickType.ExpandMusic:
			ExpandOrCollapsePanel(bIsTimeLine: false);
			break;
		case enuClickType.ShapeTypeChange:
			ShapeEditor.Instance.ChangeShapeType();
			break;
		case enuClickType.PointTypeChange:
			ShapeEditor.Instance.ChangePointType();
			break;
		case enuClickType.PointDelete:
			RuntimeEditor.Instance.DeleteActiveControl();
			break;
		case enuClickType.HideDesignDetailsPanel:
			// Both selections are cleared before the details panel is hidden.
			DesignManager.Instance.selectedGalleryItem = null;
			DesignManager.Instance.selectedDesign = null;
			DesignManager.Instance.HideSelectedGalleryItem();
			break;
		case enuClickType.EnableOrDisableObject:
			// The tag buttons fall back to homePageCameraRoot when no target was set; the menu
			// buttons are hidden for Button (Tags) and shown for the other two. The fallback and
			// the menu change happen only on the first click, because objectToUse stays assigned
			// afterwards.
			if (base.name == "Button (Tags)" || base.name == "Button (CancelTags)" || base.name == "Button (OKTags)")
			{
				if (objectToUse == null)
				{
					objectToUse = ReferenceManagerStart.Instance.homePageCameraRoot;
					if (base.name == "Button (Tags)")
					{
						ReferenceManagerSplash.Instance.menuButtons.SetActive(value: false);
					}
					else
					{
						ReferenceManagerSplash.Instance.menuButtons.SetActive(value: true);
					}
				}
				objectToUse.SetActive(!objectToUse.activeSelf);
			}
			else if (base.name == "CloseColourPicker")
			{
				DesignManager.Instance.HideColourPicker();
			}
			else if (objectToUse.name == "TitleTextbox")
			{
				// The title becomes editable only for a design with no author (ID 0), by the
				// default user, or by the current user. The label hides, the input shows
				// pre-filled with the label text (or empty for an untitled design), and the input
				// takes focus.
				if (DesignManager.Instance.selectedDesign.authorID == 0 || DesignManager.Instance.selectedDesign.authorID == SocialManager.Instance.m_nDefaultUserID || DesignManager.Instance.selectedDesign.authorID == SocialManager.Instance.m_nUserID)
				{
					base.gameObject.SetActive(value: false);
					objectToUse.SetActive(value: true);
					if (DesignManager.Instance.selectedDesign.title != "")
					{
						objectToUse.GetComponent<UIInput>().value = base.gameObject.GetComponent<UILabel>().text;
					}
					else
					{
						objectToUse.GetComponent<UIInput>().value = "";
					}
					objectToUse.GetComponent<UIInput>().isSelected = true;
				}
			}
			else
			{
				objectToUse.SetActive(!objectToUse.activeSelf);
			}
			break;
		case enuClickType.ClearAll:
		{
			// Logged as the module's friendly name followed by :Button:Bomb, but only when a
			// design is loaded.
			DesignInfo design5 = ShapeManager.Instance.GetDesign();
			if (design5 != null)
			{
				AnalyticsManager.Instance.LogEvent(ShapeManager.Instance.GetFriendlyModuleName(design5.designType) + ":Button:Bomb");
			}
			// With the shape editor open, the save dialog is shown instead and nothing is cleared.
			if (ShapeEditor.IsShapeEditorEnabled)
			{
				ShapeEditor.Instance.ShowSaveDialog();
				break;
			}
			// After the printable flag is cleared, each design type clears in its own way:
			// Shaper-editor types explode and delete every shape, Doodler asks first, and Voxel
			// clears the world. The checks are separate ifs, so a type that matches none of them
			// is only marked unprintable.
			PrinterManager.Instance.SetDesignPrintable(printable: false);
			DesignInfo design4 = ShapeManager.Instance.GetDesign();
			if (DesignInfo.IsShaperEditor(design4.designType))
			{
				ShapeManager.Instance.DeleteAllShapes(bDelete: true, explode: true);
				MasterAudio.PlaySoundAndForget("ClearAll");
			}
			if (design4.designType == EnuDesignType.Doodler)
			{
				LanguageManager instance3 = LanguageManager.Instance;
				// The yes/no popup receives the painter's GameObject, the name ClearCurves and the
				// clear_doodles popup type; its title and body are built by putting the
				// DialogContent14 text in place of <arg>.
				PopupManager.Instance.ShowYesNoPopup(instance3.GetTextValue("DialogTitle9").Replace("<arg>", instance3.GetTextValue("DialogContent14")), instance3.GetTextValue("DialogContent11").Replace("<arg>", instance3.GetTextValue("DialogContent14")), instance3.GetTextValue("ButtonYes"), instance3.GetTextValue("ButtonNo"), Singleton<DoodlerIO>.Instance.painter.gameObject, "ClearCurves", PopupType.clear_doodles);
			}
			if (design4.designType == EnuDesignType.Voxel)
			{
				Singleton<World>.Instance.ClearAll();
				MasterAudio.PlaySoundAndForget("ClearAll");
			}
			break;
		}
		case enuClickType.DeleteDoodle:
			// Deletes only when a curve is selected.
			if (Singleton<DoodlerIO>.Instance.painter.IsCurveSelected)
			{
				Singleton<DoodlerIO>.Instance.painter.DeleteSelection();
			}
			break;
		case enuClickType.UndoDoodle:
			Singleton<DoodlerIO>.Instance.painter.Undo();
			break;
		case enuClickType.SwapDoodlerModels:
		{
			LanguageManager instance = LanguageManager.Instance;
			// The confirmation names SwapDoodlerMainObject on this button's object; that is the
			// method at the end of this class that takes a bool.
			PopupManager.Instance.ShowYesNoPopup(instance.GetTextValue("DialogTitle6"), instance.GetTextValue("DialogContent7"), instance.GetTextValue("ButtonYes"), instance.GetTextValue("ButtonNo"), base.gameObject, "SwapDoodlerMainObject", PopupType.clear_doodles);
			break;
		}
		case enuClickType.DrawShape:
			ShapePanelManager.Instance.OnDrawButtonClicked();
			break;
		case enuClickType.SelectTextInput:
		{
			UIInput component2 = objectToUse.GetComponent<UIInput>();
			// Focuses the input only if it is active in the hierarchy and not already focused.
			if (objectToUse.activeInHierarchy && !component2.isSelected)
			{
				component2.isSelected = true;
			}
			break;
		}
		case enuClickType.CreateOrEditMesh:
			// The two checks are separate. If the save dialog leaves the editor enabled, the
			// second test fails and no new shape is started; a cleared new shape is created only
			// when the editor is closed.
			if (ShapeEditor.IsShapeEditorEnabled)
			{
				ShapeEditor.Instance.ShowSaveDialog();
			}
			if (!ShapeEditor.IsShapeEditorEnabled)
			{
				ShapeEditor.Instance.ClearShapeId();
				ShapeEditor.Instance.CreateOrEditShape(true);
			}
			break;
		case enuClickType.FinishMeshCreation:
			// SaveChanges is a coroutine, so it is started on ShapeEditor's own MonoBehaviour.
			ShapeEditor.Instance.StartCoroutine(ShapeEditor.Instance.SaveChanges());
			break;
		case enuClickType.CancelMeshCreation:
			ShapeEditor.Instance.ShowSaveDialog();
			break;
		case enuClickType.ShowImageFileBrowser:
			// The file browser is skipped while the blocker tutorial is active, but the popup
			// closes either way.
			if (!Singleton<World>.Instance.blockerTutorialActive)
			{
				MakerAssets.Instance.StartCoroutine(MakerAssets.Instance.ShowFileInput(FileInputType.Texture, 0));
			}
			ClosePopup();
			break;
		case enuClickType.ShowHideBtnCustomise:
			ShowHideBtnCustomise();
			break;
		case enuClickType.ResetPassword:
			LoginManager.Instance.PressedForgotPassword();
			AnalyticsManager.Instance.LogEvent("User:Button:ForgotPassword");
			break;
		case enuClickType.SaveToDisk:
			AnalyticsManager.Instance.LogEvent("SGI:Button:STL");
			ShowExportPopup();
			break;
		case enuClickType.ShowUserSettings:
			UserSettings.Instance.OnShowProfileSettingsClicked();
			break;
		case enuClickType.ZoomToNormal:
			// Order of precedence: an enabled skateboard camera zooms itself; otherwise a visible
			// bottom panel re-centres the design; otherwise the canvas zoom is reset.
			if ((bool)skateboard3DCamera && skateboard3DCamera.enabled)
			{
				SkateboardTouchActions.Instance.ZoomToNormal();
			}
			else if (PanelSlider.bottomPanelVisible)
			{
				ShapeManager.Instance.ReCenterDesignToCamera();
			}
			else
			{
				ShapeManager.Instance.ZoomCanvasToNormal();
			}
			break;
		case enuClickType.ZoomIn:
			if ((bool)skateboard3DCamera && skateboard3DCamera.enabled)
			{
				SkateboardTouchActions.Instance.ZoomIn();
			}
			else
			{
				ShapeManager.Instance.ZoomIn();
			}
			break;
		case enuClickType.IncrementCurveCount:
			ShapeEditor.Instance.IncrementOrDecrementCurveCount(bIncrement: true);
			break;
		case enuClickType.DecrementCurveCount:
			ShapeEditor.Instance.IncrementOrDecrementCurveCount(bIncrement: false);
			break;
		case enuClickType.EyeDropper:
			// Sets the eyedropper to the opposite of its current state.
			ColorPicker.EnableOrDisableDropper(!ColorPicker.isEyeDropperEnabled);
			break;
		case enuClickType.Maker3DChangeBG:
			// Copies this button's sprite name onto the target's sprite.
			objectToUse.GetComponent<UISprite>().spriteName = base.gameObject.GetComponent<UISprite>().spriteName;
			break;
		case enuClickType.Maker3DChangeColor:
		{
			PaletteColor component = objectToUse.GetComponent<PaletteColor>();
			// flag is true when the first selected shape already matches the swatch on colour,
			// metallic, glossiness and bump scale; the float values are compared with exact
			// equality.
			bool flag = false;
			if (ShapeManager.Instance.selectedShapes.Count > 0 && ShapeManager.Instance.selectedShapes[0].GetComponent<Renderer>().material.color == component.GetComponent<Renderer>().material.color && ShapeManager.Instance.selectedShapes[0].GetComponent<Renderer>().material.GetFloat("_Metallic") == component.metallic && ShapeManager.Instance.selectedShapes[0].GetComponent<Renderer>().material.GetFloat("_Glossiness") == component.smoothness && ShapeManager.Instance.selectedShapes[0].GetComponent<Renderer>().material.GetFloat("_BumpScale") == component.normalStrength)
			{
				flag = true;
			}
			// Applies the swatch when it is not the current colour, or when selected shapes don't
			// match it yet; otherwise a click on the current swatch toggles the custom colour
			// picker. For example, clicking the current red swatch with a blue shape selected
			// applies red, and clicking it again once the shape is red opens the picker.
			if ((ReferenceManagerStart.Instance.currentColor != objectToUse.transform) || (!flag && (ShapeManager.Instance.selectedShapes.Count > 0)))
			{
				ReferenceManagerStart.Instance.SetCurrentColor(objectToUse.transform, bAllowToggle: true);
				Color color = objectToUse.GetComponent<Renderer>().material.color;
				// Voxel designs select the colour, locked, in the terrain modifier; other types
				// apply the colour and material settings through ShapeManager.
				if (ShapeManager.Instance.GetDesign().designType == EnuDesignType.Voxel)
				{
					Singleton<World>.Instance.modifyTerrain.SelectColour(objectToUse.transform, bLocked: true);
				}
				else
				{
					ShapeManager.Instance.SetMaker3DColor(color, component);
				}
			}
			else if (ReferenceManagerStart.Instance.shaperCustomColorPickerPanel.gameObject.activeSelf)
			{
				DesignManager.Instance.HideColourPicker();
			}
			else
			{
				ShapeManager.Instance.ShowColourPicker();
			}
			break;
		}
		case enuClickType.SetAvatarSliders:
			// Passes the target's name to the avatar controller, if one exists.
			if (Controller.Instance != null)
			{
				Controller.Instance.SetSliders(objectToUse.name);
			}
			break;
		case enuClickType.OpenWebsite:
			// The target's name picks the address: the exact name MEStoreLink first, then any name
			// containing license, else the active web server address, which also covers a null
			// target.
			if (objectToUse != null && objectToUse.name == "MEStoreLink")
			{
				Application.OpenURL("https://itunes.apple.com/app/sample-design-app/id000000000");
			}
			else if (objectToUse != null && objectToUse.name.Contains("license"))
			{
				Application.OpenURL("https://www.design-portal.example//model-licensing");
			}
			else
			{
				Application.OpenURL(SocialManager.Instance.activeWebServerAddress);
			}
			break;
		case enuClickType.SetAvatarMode:
			Controller.Instance.UIButtonPress(objectToUse);
			break;
		case enuClickType.ChangeLanguage:
			// The button's name is the language code. The language is loaded only when the button
			// is selected and that code differs from the current culture.
			if (base.gameObject.GetComponent<UIButtonSelectable>().isSelected)
			{
				LanguageManager instance2 = LanguageManager.Instance;
				if (instance2.CurrentlyLoadedCulture.languageCode != base.gameObject.name)
				{
					instance2.ChangeLanguage(base.gameObject.name);
				}
			}
			break;
		case enuClickType.CancelComment:
			SelectedGalleryItem.Instance.CancelComment();
			break;
		case enuClickType.SetBlockerMode:
			// ButtonPlace and ButtonDestroy set place or destroy mode; any other name changes
			// nothing.
			if (base.name == "ButtonPlace")
			{
				Singleton<World>.Instance.modifyTerrain.destroyMode = false;
			}
			else if (base.name == "ButtonDestroy")
			{
				Singleton<World>.Instance.modifyTerrain.destroyMode = true;
			}
			break;
		case enuClickType.ShowModulePurchase:
			// The parent's name picks the module by substring, tested in this order, so a name
			// containing both Shaper and Gears maps to Shaper. With no parent or no match, nothing
			// is shown.
			if (base.transform.parent != null)
			{
				if (base.transform.parent.name.Contains("Shaper"))
				{
					ShowModulePurchasePopup(EnuDesignType.Shaper);
				}
				else if (base.transform.parent.name.Contains("Character"))
				{
					ShowModulePurchasePopup(EnuDesignType.Avatar);
				}
				else if (base.transform.parent.name.Contains("Blocker"))
				{
					ShowModulePurchasePopup(EnuDesignType.Voxel);
				}
				else if (base.transform.parent.name.Contains("Doodler"))
				{
					ShowModulePurchasePopup(EnuDesignType.Doodler);
				}
				else if (base.transform.parent.name.Contains("Toy Designer"))
				{
					ShowModulePurchasePopup(EnuDesignType.ToyDesigner);
				}
				else if (base.transform.parent.name.Contains("Gears"))
				{
					ShowModulePurchasePopup(EnuDesignType.Gears);
				}
			}
			break;
		case enuClickType.ExitApplication:
			Debug.Log("Quitting - user clicked to exit application");
			Application.Quit();
			break;
		case enuClickType.ToggleGearMachine:
			// Power goes on for ButtonStart and off for any other name.
			GearsManager.Instance.ToggleMachinePower(base.name == "ButtonStart");
			break;
		case enuClickType.ShowSaveMessage:
			if (ShapeManager.Instance != null && ShapeManager.Instance.isEditorEnabled)
			{
				// The default text is always replaced: EditorScreen28 when logged in and online,
				// EditorScreen29 otherwise.
				string text = "Saved to My Designs on this device";
				if (SocialManager.IsLoggedIn && SocialManager.IsConnectedToInternet)
				{
					text = SmartLocalization.LanguageManager.Instance.GetTextValue("EditorScreen28");
				}
				else
				{
					text = SmartLocalization.LanguageManager.Instance.GetTextValue("EditorScreen29");
				}
				ShapeManager.Instance.ShowMessageAtTop(text, "");
			}
			break;
		case enuClickType.MinMaxWindow:
			// Toggles fullscreen: from fullscreen the app goes to a 1024 by 768 window, and from a
			// window it goes fullscreen at the last entry of Screen.resolutions.
			if (Screen.fullScreen)
			{
				Screen.SetResolution(1024, 768, fullscreen: false);
			}
			else
			{
				Screen.SetResolution(Screen.resolutions[Screen.resolutions.Length - 1].width, Screen.resolutions[Screen.resolutions.Length - 1].height, fullscreen: true);
			}
			break;
		}
	}

	/// <summary>
	/// Coroutine that shows the loading indicator and yields one frame at a time until the avatar
	/// controller finishes loading. It then hides the indicator and finishes loading through
	/// ProductCreator in image-maker mode, or through DesignManager otherwise.
	/// </summary>
	private IEnumerator PickUpAvatarAndSave()
	{
		DesignManager.Instance.ShowLoadingIndicator(false);
		while (Controller.Instance.loading)
		{
			yield return null;
		}
		DesignManager.Instance.HideLoadingIndicator();
		if (SocialManager.Instance.isImageMaker)
		{
			ProductCreator.Instance.FinishLoadingDesign();
		}
		else
		{
			DesignManager.Instance.FinishLoadingDesign();
		}
	}

	/// <summary>
	/// Voxel designs undo in the terrain modifier and every other type undoes in ShapeManager, each
	/// logging its own event. A loaded design is required, because its type is read directly.
	/// </summary>
	private void Undo()
	{
		if (ShapeManager.Instance.GetDesign().designType == EnuDesignType.Voxel)
		{
			AnalyticsManager.Instance.LogEvent("Blocker:Button:Undo");
			Singleton<World>.Instance.modifyTerrain.Undo();
		}
		else
		{
			AnalyticsManager.Instance.LogEvent("Shaper:Button:Undo");
			ShapeManager.Instance.Undo();
		}
	}

	private void DeleteShape()
	{
		ShapeManager.Instance.DeleteShape();
	}

	/// <summary>
	/// Mirrors Undo: Voxel redo goes to the terrain modifier, other types to ShapeManager.
	/// </summary>
	private void Redo()
	{
		if (ShapeManager.Instance.GetDesign().designType == EnuDesignType.Voxel)
		{
			AnalyticsManager.Instance.LogEvent("Blocker:Button:Redo");
			Singleton<World>.Instance.modifyTerrain.Redo();
		}
		else
		{
			AnalyticsManager.Instance.LogEvent("Shaper:Button:Redo");
			ShapeManager.Instance.Redo();
		}
	}

	/// <summary>
	/// Only a selected font button applies its font, named by the target label's text, through
	/// EventDelegatemanager.
	/// </summary>
	private void FontChange()
	{
		if (GetComponent<UIButtonSelectable>().isSelected)
		{
			EventDelegatemanager.FontChange(objectToUse.GetComponent<UILabel>().text);
		}
	}

	/// <summary>
	/// Clicking a selected timeline or music button while the shape editor is open deselects the
	/// button and shows the save dialog; otherwise nothing happens.
	/// </summary>
	private void ExpandOrCollapsePanel(bool bIsTimeLine)
	{
		UIButtonSelectable component = GetComponent<UIButtonSelectable>();
		if (ShapeEditor.IsShapeEditorEnabled & component.isSelected)
		{
			component.ChangeSelection(false);
			ShapeEditor.Instance.ShowSaveDialog();
		}
	}

	/// <summary>
	/// Copies this button's selection onto the target's enabled state, but only when the target is
	/// named Button (Customisable).
	/// </summary>
	private void ShowHideBtnCustomise()
	{
		if (objectToUse.name == "Button (Customisable)")
		{
			bool isSelected = base.gameObject.GetComponent<UIButtonSelectable>().isSelected;
			objectToUse.GetComponent<UIButtonSelectable>().isEnabled = isSelected;
		}
	}

	/// <summary>
	/// Starts the slide on the target's PanelSlider component.
	/// </summary>
	private void SlidePanel()
	{
		objectToUse.GetComponent<PanelSlider>().StartSliding();
	}

	/// <summary>
	/// Needs a selected design with a global UID. The shared flag flips locally first. Online, the
	/// new state is sent to SocialManager with HandleSocialEvents as the reply target; offline, the
	/// design is marked unsynced and its metadata saved.
	/// </summary>
	private void ShareDesign()
	{
		DesignInfo selectedDesign = DesignManager.Instance.selectedDesign;
		if (selectedDesign != null && !string.IsNullOrEmpty(selectedDesign.globalUID))
		{
			selectedDesign.isShared = !selectedDesign.isShared;
			Debug.Log("TODO: update share state of design?");
			if (SocialManager.IsConnectedToInternet)
			{
				SocialManager.Instance.ShareDesign(selectedDesign.globalUID, selectedDesign.isShared, HandleSocialEvents.Instance.gameObject);
			}
			else
			{
				selectedDesign.isSynced = false;
				selectedDesign.SaveMetadata();
			}
			AnalyticsManager.Instance.LogEvent("SGI:Button:PublicEye");
		}
	}

	private void ShowPopup()
	{
		// The popup keeps the prefab's name instead of a clone name.
		PopupManager.CreatePopup(objectToUse).name = objectToUse.name;
	}

	/// <summary>
	/// For the Buy button, an open shape editor shows its save dialog (deselecting the button) and
	/// an offline device shows a connection error; both return before any popup is made.
	/// </summary>
	private void ShowPopupScreen()
	{
		if (base.gameObject.name == "Button (Buy)")
		{
			if (ShapeEditor.IsShapeEditorEnabled)
			{
				UIButtonSelectable component = GetComponent<UIButtonSelectable>();
				if (component.isSelected)
				{
					component.ChangeSelection(false);
				}
				ShapeEditor.Instance.ShowSaveDialog();
				return;
			}
			if (!SocialManager.IsConnectedToInternet)
			{
				LanguageManager instance = LanguageManager.Instance;
				PopupManager.Instance.ShowInfoPopup(instance.GetTextValue("PopupTitle4"), instance.GetTextValue("ConnectionError"), instance.GetTextValue("ButtonOk"));
				return;
			}
		}
		GameObject gameObject = PopupManager.CreatePopup(objectToUse);
		gameObject.name = objectToUse.name;
		// A comments popup is bound to the selected design. With no cached comments it requests
		// the first 10 when online and shows its loading indicator; otherwise it fills from the
		// cache. Offline with no cache, the list stays empty.
		CommentList component2 = gameObject.GetComponent<CommentList>();
		if ((bool)component2)
		{
			DesignInfo selectedDesign = DesignManager.Instance.selectedDesign;
			component2.SetDesignInfo(selectedDesign);
			if (selectedDesign.commentList.Count == 0)
			{
				if (SocialManager.IsConnectedToInternet)
				{
					SocialManager.Instance.GetComments(selectedDesign.globalUID, 10, "", HandleSocialEvents.Instance.gameObject, -1);
					component2.ShowMainLoadingIndicator();
				}
			}
			else
			{
				component2.PopulateWithComments(-1);
			}
		}
		else
		{
			// The new tags screen gets EventManager components added to its cancel and OK buttons,
			// set to EnableOrDisableObject with the enclosing SelectedGalleryItem's object as
			// target, so each click toggles that object through OnClick.
			if (objectToUse.name == "ScreenTagsNew")
			{
				GameObject obj = gameObject.transform.Find("Button (CancelTags)").gameObject;
				EventManager eventManager = obj.AddComponent<EventManager>();
				eventManager.clicktype = enuClickType.EnableOrDisableObject;
				eventManager.objectToUse = GetComponentInParent<SelectedGalleryItem>().gameObject;
				GameObject obj2 = gameObject.transform.Find("Button (OKTags)").gameObject;
				EventManager eventManager2 = obj2.AddComponent<EventManager>();
				eventManager2.clicktype = enuClickType.EnableOrDisableObject;
				eventManager2.objectToUse = GetComponentInParent<SelectedGalleryItem>().gameObject;
			}
		}
	}

	/// <summary>
	/// Only the Report button acts: it logs the event, closes the more-options popout, then opens
	/// the report popup for the selected design's UID only when connected.
	/// </summary>
	private void ShowTextInputPopup()
	{
		if (base.gameObject.name == "Button (ReportDesign)")
		{
			AnalyticsManager.Instance.LogEvent("SGI:Button:Report");
			SelectedGalleryItem.Instance.moreButtonPopout.Close();
			if (!SocialManager.Instance.m_bIsConnectedToInternet)
			{
				PopupManager.Instance.ShowInfoPopup(LanguageManager.Instance.GetTextValue("ConnectionRequiredTitle"), LanguageManager.Instance.GetTextValue("ConnectionError"), "OK");
			}
			else
			{
				PopupManager.Instance.ShowReportPopup(EnuReportPopupType.ReportDesign, DesignManager.Instance.selectedDesign.globalUID);
			}
		}
	}

	/// <summary>
	/// Does nothing offline. The user comes from the first source found: an enclosing Comment, the
	/// game browser's selected game if its panel is showing, the challenge browser's selected
	/// challenge in the same way, or else the selected design's author. A user ID of 0 opens no
	/// popup.
	/// </summary>
	public void ShowUserPopup()
	{
		if (!SocialManager.Instance.m_bIsConnectedToInternet)
		{
			return;
		}
		int userId = 0;
		string username = "";
		Comment componentInParent = base.transform.GetComponentInParent<Comment>();
		if ((bool)componentInParent)
		{
			userId = componentInParent.commentData.userId;
			username = componentInParent.commentData.username;
		}
		else if (GameBrowser.Instance.selectedGamePanel.activeInHierarchy && GameBrowser.Instance.GetSelectedGame() != null)
		{
			Challenge selectedGame = GameBrowser.Instance.GetSelectedGame();
			Debug.Log("challenge: " + ((selectedGame == null) ? "NULL" : (selectedGame.authorName + ": " + selectedGame.authorId)) + " GameBrowser " + ((GameBrowser.Instance.selectedGamePanel == null) ? "NULL" : GameBrowser.Instance.selectedGamePanel.name));
			userId = selectedGame.authorId;
			username = selectedGame.authorName;
		}
		else if (ChallengeBrowser.Instance.selectedChallengePanel.activeInHierarchy && ChallengeBrowser.Instance.GetSelectedChallenge() != null)
		{
			Challenge selectedChallenge = ChallengeBrowser.Instance.GetSelectedChallenge();
			Debug.Log("challenge: " + ((selectedChallenge == null) ? "NULL" : (selectedChallenge.authorName + ": " + selectedChallenge.authorId)) + " ChallengeBrowser " + ((ChallengeBrowser.Instance.selectedChallengePanel == null) ? "NULL" : ChallengeBrowser.Instance.selectedChallengePanel.name));
			userId = selectedChallenge.authorId;
			username = selectedChallenge.authorName;
		}
		else
		{
			userId = DesignManager.Instance.selectedDesign.authorID;
			username = DesignManager.Instance.selectedDesign.authorName;
		}
		if (userId == 0)
		{
			return;
		}
		GameObject gameObject3 = PopupManager.CreatePopup(objectToUse);
		// The popup is moved 5 units back along its local z before it is named and bound to the
		// user.
		gameObject3.transform.localPosition -= new Vector3(0f, 0f, 5f);
		gameObject3.name = objectToUse.name;
		UserPopup component = gameObject3.GetComponent<UserPopup>();
		component.SetUser(userId, username);
		PopupManager.Instance.currentUserPopup = component;
		AnalyticsManager.Instance.LogEvent("SGI:Button:UserProfile");
	}

	/// <summary>
	/// Uses the same creation steps as ShowUserPopup without the user lookup, then hands the
	/// popup's PopupUserPassword component to UserSettings.
	/// </summary>
	public void ShowUserPasswordPopup()
	{
		GameObject gameObject = PopupManager.CreatePopup(objectToUse);
		gameObject.transform.localPosition -= new Vector3(0f, 0f, 5f);
		gameObject.name = objectToUse.name;
		UserSettings.Instance.popupPassword = gameObject.GetComponent<PopupUserPassword>();
	}

	private void AddNewTag()
	{
		// Forwards the click as an OnSubmit message to the target.
		objectToUse.SendMessage("OnSubmit");
	}

	/// <summary>
	/// The screen root is the parent, or the grandparent when the parent's name contains anchor in
	/// any letter case; only a ScreenComments root posts a comment.
	/// </summary>
	private void Submit()
	{
		GameObject gameObject;
		if (base.transform.parent.name.ToLower().Contains("anchor"))
		{
			gameObject = base.transform.parent.parent.gameObject;
		}
		else
		{
			gameObject = base.transform.parent.gameObject;
		}
		if (gameObject.name == "ScreenComments")
		{
			// Login is checked before connectivity, and each failure shows its own popup and
			// returns.
			if (!SocialManager.IsLoggedIn)
			{
				LanguageManager instance2 = LanguageManager.Instance;
				PopupManager.Instance.ShowInfoPopup(instance2.GetTextValue("PopupTitle7"), instance2.GetTextValue("PopupContent8"), instance2.GetTextValue("ButtonOk"));
				return;
			}
			if (!SocialManager.IsConnectedToInternet)
			{
				LanguageManager instance3 = LanguageManager.Instance;
				PopupManager.Instance.ShowInfoPopup(instance3.GetTextValue("PopupTitle7"), instance3.GetTextValue("ConnectionError"), instance3.GetTextValue("ButtonOk"));
				return;
			}
			UIInput component = objectToUse.GetComponent<UIInput>();
			string text = component.value.Trim();
			// A message that is empty after trimming, such as three spaces, clears the input and
			// shows a popup instead of posting.
			if (!(text != ""))
			{
				component.value = "";
				LanguageManager instance4 = LanguageManager.Instance;
				PopupManager.Instance.ShowInfoPopup(instance4.GetTextValue("PopupTitle7"), instance4.GetTextValue("PopupContent9"), instance4.GetTextValue("ButtonOk"));
				return;
			}
			DesignInfo selectedDesign = DesignManager.Instance.selectedDesign;
			// The comment is stamped with the current UTC time in SocialManager's timestamp format
			// and sent with the first cached comment's id, or 0 when there is none. The screen is
			// destroyed right after the request is sent, without waiting for a reply.
			string timeStamp = DateTime.UtcNow.ToString(SocialManager.TIMESTAMP_FORMAT);
			SocialManager.Instance.AddComment(selectedDesign.globalUID, timeStamp, text, (selectedDesign.commentList.Count > 0) ? selectedDesign.commentList[0].id : 0, HandleSocialEvents.Instance.gameObject);
			UnityEngine.Object.Destroy(gameObject);
		}
	}

	/// <summary>
	/// Routes by this button's name. Left, top-left and OK buttons, and right, top-right and Cancel
	/// buttons, send OnLeftButtonClicked or OnRightButtonClicked to a SimplePopup or TextInputPopup
	/// target and destroy any other target. Centre and bottom buttons send their own message, and
	/// the overlay background acts as the right button. Any other name destroys the target, except
	/// PopupPlayback, which clears the current gallery item instead.
	/// </summary>
	private void ClosePopup()
	{
		if (base.gameObject.name == "Button (Left)" || base.gameObject.name == "Button (TopLeft)" || base.gameObject.name == "Button (OK)")
		{
			if (objectToUse == null)
			{
				return;
			}
			if (objectToUse.GetComponent<SimplePopup>() != null || objectToUse.GetComponent<TextInputPopup>() != null)
			{
				objectToUse.SendMessage("OnLeftButtonClicked");
			}
			else
			{
				UnityEngine.Object.Destroy(objectToUse);
			}
		}
		else if (base.gameObject.name == "Button (Right)" || base.gameObject.name == "Button (TopRight)" || base.gameObject.name == "Button (Cancel)")
		{
			if (objectToUse == null)
			{
				return;
			}
			if (objectToUse.GetComponent<SimplePopup>() != null || objectToUse.GetComponent<TextInputPopup>() != null)
			{
				// Only this right-side message allows a target with no receiver.
				objectToUse.SendMessage("OnRightButtonClicked", SendMessageOptions.DontRequireReceiver);
			}
			else
			{
				UnityEngine.Object.Destroy(objectToUse);
			}
		}
		else if (base.gameObject.name == "Button (Center)" || base.gameObject.name == "Button (TopCenter)")
		{
			objectToUse.SendMessage("OnCenterButtonClicked");
		}
		else if (base.gameObject.name == "Button (BottomLeft)")
		{
			objectToUse.SendMessage("OnBottomLeftButtonClicked");
		}
		else if (base.gameObject.name == "Button (BottomCenter)")
		{
			objectToUse.SendMessage("OnBottomCenterButtonClicked");
		}
		else if (base.gameObject.name == "Button (BottomRight)")
		{
			objectToUse.SendMessage("OnBottomRightButtonClicked");
		}
		else if (base.gameObject.name == "Background (Overlay)")
		{
			objectToUse.SendMessage("OnRightButtonClicked");
		}
		else if (!(objectToUse == null))
		{
			if (objectToUse.name == "PopupPlayback")
			{
				DesignManager.Instance.SetCurrentGalleryItem(null);
			}
			else
			{
				UnityEngine.Object.Destroy(objectToUse);
			}
		}
	}

	/// <summary>
	/// Simulates a click on the target by sending it OnClick, with its UIPlaySound turned off
	/// meanwhile so the forwarded click plays no sound. SendMessage runs synchronously, so the
	/// sound is back on before the method returns. MinMaxPanel refreshes afterwards when it exists.
	/// </summary>
	private void HidePanel()
	{
		if ((bool)objectToUse)
		{
			UIPlaySound component = objectToUse.GetComponent<UIPlaySound>();
			if ((bool)component)
			{
				component.enabled = false;
			}
			objectToUse.SendMessage("OnClick");
			if ((bool)component)
			{
				component.enabled = true;
			}
		}
		if ((bool)MinMaxPanel.Instance)
		{
			MinMaxPanel.Instance.Refresh();
		}
	}

	/// <summary>
	/// Uses this button's UIButtonSelectable unless the target has one. In that case the target's
	/// button is selected if needed, and the flag passed to DesignManager becomes false. The
	/// gallery changes only when that button is selected and differs from the current gallery.
	/// </summary>
	private void ChangeGallery()
	{
		bool flag = true;
		UIButtonSelectable uIButtonSelectable = GetComponent<UIButtonSelectable>();
		if (objectToUse != null && objectToUse.GetComponent<UIButtonSelectable>() != null)
		{
			flag = false;
			uIButtonSelectable = objectToUse.GetComponent<UIButtonSelectable>();
			if (!uIButtonSelectable.isSelected)
			{
				uIButtonSelectable.ChangeSelection(true);
			}
		}
		if (uIButtonSelectable.isSelected && uIButtonSelectable != DesignManager.Instance.currentGallery)
		{
			DesignManager.Instance.ChangeGallery(uIButtonSelectable, flag);
		}
	}

	/// <summary>
	/// Static so other code can pass a design; a null argument falls back to the selected design.
	/// </summary>
	public static void LikeOrUnlikeDesign(DesignInfo _designInfo = null, bool supressAnalytics = false)
	{
		DesignInfo designInfo;
		if (_designInfo != null)
		{
			designInfo = _designInfo;
		}
		else
		{
			designInfo = DesignManager.Instance.selectedDesign;
		}
		if (!supressAnalytics)
		{
			AnalyticsManager.Instance.LogEvent("SGI:Button:Like");
		}
		if (SocialManager.IsConnectedToInternet)
		{
			// flag holds the intended new state before the toggle below, and the parent update
			// uses it. Example: with 4 likes and not yet liked, flag is true, HeartUpLike plays,
			// the like is sent, the state becomes liked, likes becomes 5, and a parent design
			// found by parentUID also goes up by 1.
			bool flag = !designInfo.isLikedByMe;
			if (flag)
			{
				MasterAudio.PlaySound("HeartUpLike");
				SocialManager.Instance.LikeDesign(designInfo.globalUID);
				// Liking someone else's design counts toward the DesignLike objective; liking your
				// own design does not.
				if (designInfo.authorID != SocialManager.Instance.m_nUserID)
				{
					TODOList.Instance.DidTask(TODOList.Objective.DesignLike, 1, designInfo.globalUID);
				}
			}
			else
			{
				MasterAudio.PlaySound("HeartUpUnlike");
				SocialManager.Instance.UnlikeDesign(designInfo.globalUID);
			}
			// The local state and count change as soon as the request is sent, and the metadata is
			// saved.
			designInfo.isLikedByMe = !designInfo.isLikedByMe;
			designInfo.likes += (designInfo.isLikedByMe ? 1 : (-1));
			designInfo.SaveMetadata();
			if (designInfo.parentUID != "")
			{
				DesignInfo design = DesignManager.Instance.GetDesign(designInfo.parentUID);
				if (design != null)
				{
					design.likes = (flag ? (design.likes + 1) : (design.likes - 1));
					design.SaveMetadata();
				}
			}
		}
		else
		{
			// Offline, nothing changes; the popup title names the action that failed, based on the
			// current liked state.
			LanguageManager instance = LanguageManager.Instance;
			PopupManager.Instance.ShowInfoPopup(designInfo.isLikedByMe ? instance.GetTextValue("PopupTitle9") : instance.GetTextValue("PopupTitle8"), instance.GetTextValue("ConnectionError"), instance.GetTextValue("ButtonOk"));
		}
		// The UI refresh runs online and offline. When the details view is open, it refreshes its
		// buttons and every browser tile showing the same design. Otherwise, when browsing
		// competition entries, the heart sprite and button follow the state, and a like adds a
		// heart particle on the UI layer.
		if (DesignManager.Instance.selectedGalleryItemRoot.activeSelf)
		{
			SelectedGalleryItem.Instance.RefreshSelectableButtons(designInfo.isLikedByMe);
			foreach (Transform item in DesignManager.Instance.wrapContent.transform)
			{
				BrowserItemClick component = item.GetComponent<BrowserItemClick>();
				if (component.designInfo != null && component.designInfo.globalUID == designInfo.globalUID)
				{
					component.RefreshDesignInfo();
				}
			}
		}
		else if (Competition.Instance.browsingCompetitionEntries)
		{
			Competition.Instance.descriptionPanel_heartSprite.spriteName = (designInfo.isLikedByMe ? "MAK_Heart Solid" : "MAK_Heart Outline");
			Competition.Instance.descriptionPanel_likeButton.ChangeSelection(designInfo.isLikedByMe);
			if (designInfo.isLikedByMe)
			{
				GameObject gameObject = NGUITools.AddChild(Competition.Instance.descriptionPanel_heartSprite.gameObject, DesignManager.Instance.heartParticlePrefab);
				DesignManager.Instance.SetLayerRecursively(gameObject, LayerMask.NameToLayer("UILayer"));
			}
		}
	}

	/// <summary>
	/// Ignores clicks while a favourite request for this design is running; the flag is set after
	/// sending. Logged in and online, it sends favourite or unfavourite depending on the current
	/// state, with HandleSocialEvents as the reply target. The favourite state itself is not
	/// changed here.
	/// </summary>
	private void FavoriteOrUnfavoriteDesign()
	{
		DesignInfo selectedDesign = DesignManager.Instance.selectedDesign;
		if (selectedDesign.isFavoritedRequestRunning)
		{
			return;
		}
		if (SocialManager.IsLoggedIn)
		{
			if (SocialManager.IsConnectedToInternet)
			{
				if (selectedDesign.isFavorited)
				{
					SocialManager.Instance.UnfavoriteDesign(selectedDesign.globalUID, HandleSocialEvents.Instance.gameObject);
				}
				else
				{
					SocialManager.Instance.FavoriteDesign(selectedDesign.globalUID, HandleSocialEvents.Instance.gameObject);
				}
				selectedDesign.isFavoritedRequestRunning = true;
			}
			else
			{
				LanguageManager instance2 = LanguageManager.Instance;
				PopupManager.Instance.ShowInfoPopup(selectedDesign.isFavorited ? instance2.GetTextValue("PopupTitle12") : instance2.GetTextValue("PopupTitle11"), instance2.GetTextValue("ConnectionError"), instance2.GetTextValue("ButtonOk"));
			}
		}
		else
		{
			// When not logged in, the log-in message is shown; offline, the connection error is
			// shown. Both popups are titled by the action that was attempted.
			LanguageManager instance3 = LanguageManager.Instance;
			PopupManager.Instance.ShowInfoPopup(selectedDesign.isFavorited ? instance3.GetTextValue("PopupTitle12") : instance3.GetTextValue("PopupTitle11"), instance3.GetTextValue("PopupContent8"), instance3.GetTextValue("ButtonOk"));
		}
		if (DesignManager.Instance.selectedGalleryItemRoot.activeSelf)
		{
			SelectedGalleryItem.Instance.RefreshSelectableButtons(false);
		}
	}

	/// <summary>
	/// Follows or unfollows the user shown in UserPopup, based on its isFollowedByMe state. It
	/// needs login and a connection, and each failure shows its own popup; the follow state is not
	/// changed here.
	/// </summary>
	private void FollowOrUnfollowUser()
	{
		if (SocialManager.IsLoggedIn)
		{
			if (SocialManager.IsConnectedToInternet)
			{
				if (UserPopup.Instance.isFollowedByMe)
				{
					SocialManager.Instance.UnfollowUser(UserPopup.Instance.currentUserId, HandleSocialEvents.Instance.gameObject);
				}
				else
				{
					SocialManager.Instance.FollowUser(UserPopup.Instance.currentUserId, HandleSocialEvents.Instance.gameObject);
				}
			}
			else
			{
				LanguageManager instance2 = LanguageManager.Instance;
				PopupManager.Instance.ShowInfoPopup(UserPopup.Instance.isFollowedByMe ? instance2.GetTextValue("PopupTitle14") : instance2.GetTextValue("PopupTitle13"), instance2.GetTextValue("ConnectionError"), instance2.GetTextValue("ButtonOk"));
			}
		}
		else
		{
			LanguageManager instance3 = LanguageManager.Instance;
			PopupManager.Instance.ShowInfoPopup(UserPopup.Instance.isFollowedByMe ? instance3.GetTextValue("PopupTitle14") : instance3.GetTextValue("PopupTitle13"), instance3.GetTextValue("PopupContent8"), instance3.GetTextValue("ButtonOk"));
		}
	}

	/// <summary>
	/// The panel is hidden first through HidePanel's forwarded click, then the info is saved.
	/// </summary>
	private void SetUserInfo()
	{
		HidePanel();
		UserSettings.Instance.SaveInfo();
	}

	private void LogOut()
	{
		AnalyticsManager.Instance.LogEvent("User:Button:LogOut");
		LoginManager.Instance.LogOut();
		HidePanel();
	}

	/// <summary>
	/// Merges every MeshFilter under this object into the MeshFilter of text, using each source's
	/// world matrix, hides the source objects and shows text. Clearing the mesh first makes Unity
	/// create a new mesh when .mesh is read, so CombineMeshes writes into a fresh mesh.
	/// </summary>
	private Transform CombineTextMeshes(GameObject text)
	{
		MeshFilter[] componentsInChildren = GetComponentsInChildren<MeshFilter>();
		CombineInstance[] array = new CombineInstance[componentsInChildren.Length];
		for (int i = 0; i < componentsInChildren.Length; i++)
		{
			array[i].mesh = componentsInChildren[i].sharedMesh;
			array[i].transform = componentsInChildren[i].transform.localToWorldMatrix;
			componentsInChildren[i].gameObject.SetActive(value: false);
		}
		text.transform.GetComponent<MeshFilter>().mesh = null;
		text.transform.GetComponent<MeshFilter>().mesh.CombineMeshes(array);
		text.transform.gameObject.SetActive(value: true);
		return text.transform;
	}

	/// <summary>
	/// Shows the need-key popup on PopupManager's object with the StlDownloadHaveProductKey text
	/// key.
	/// </summary>
	public static void ShowModulePurchasePopup(EnuDesignType type)
	{
		_ = SmartLocalization.LanguageManager.Instance;
		PopupManager.Instance.ShowNeedKeyPopup(PopupManager.Instance.gameObject, "StlDownloadHaveProductKey");
	}

	/// <summary>
	/// Logged-in, non-default users whose account lacks export rights for the design's module get
	/// the purchase popup. Otherwise a positive stlLimit caps downloads: with a limit of 3 and 3
	/// downloads the limit message shows, while a limit of 0 means no cap and always opens the STL
	/// popup. Other users see a connection-required popup, and the send popout is closed in every
	/// case.
	/// </summary>
	public static void ShowExportPopup()
	{
		DesignInfo selectedDesign = DesignManager.Instance.selectedDesign;
		if (SocialManager.IsLoggedIn && !SocialManager.IsDefaultUser)
		{
			if (selectedDesign.designType == EnuDesignType.Avatar && !SocialManager.Instance.m_bCanExportAvatar || (selectedDesign.designType == EnuDesignType.Doodler && !SocialManager.Instance.m_bCanExportDoodler) || (selectedDesign.designType == EnuDesignType.Shaper && !SocialManager.Instance.m_bCanExportKeychain) || (selectedDesign.designType == EnuDesignType.Voxel && !SocialManager.Instance.m_bCanExportBlocker) || (selectedDesign.designType == EnuDesignType.ToyDesigner && !SocialManager.Instance.m_bCanExportToyDesigner) || (selectedDesign.designType == EnuDesignType.Gears && !SocialManager.Instance.m_bCanExportGears))
			{
				ShowModulePurchasePopup(selectedDesign.designType);
			}
			else
			{
				LanguageManager instance = LanguageManager.Instance;
				if (SocialManager.Instance.stlLimit > 0 && SocialManager.Instance.stlDownloads >= SocialManager.Instance.stlLimit)
				{
					AnalyticsManager.Instance.LogEvent("User:PressGetStlAtLimit");
					PopupManager.Instance.ShowInfoPopup(instance.GetTextValue("PopupTitleStlDownload"), instance.GetTextValue("PopupContentStlLimit"), instance.GetTextValue("ButtonOk"), null, string.Empty, PopupType.message);
				}
				else
				{
					PopupManager.Instance.ShowGetStlPopup();
				}
			}
		}
		else
		{
			PopupManager.Instance.ShowInfoPopup(LanguageManager.Instance.GetTextValue("ConnectionRequiredTitle"), LanguageManager.Instance.GetTextValue("ConnectionError"), "OK");
		}
		SelectedGalleryItem.Instance.sendMEButtonPopout.Close();
	}

	/// <summary>
	/// Runs a BooleanRT operation of the enum's default type, with the first object as obj1,
	/// against each other object in turn, so the first object's mesh builds up the results. The
	/// returned list holds only that object's MeshFilter. The list must contain at least one
	/// object, because the first entry is read directly.
	/// </summary>
	private List<MeshFilter> BRTMeshFilterList(List<GameObject> gol)
	{
		List<MeshFilter> result = new List<MeshFilter>();
		GameObject gameObject = gol[0];
		BooleanRT booleanRT = gameObject.AddComponent<BooleanRT>();
		booleanRT.type = default(BooleanRTLib.BooleanType);
		booleanRT.obj1 = gameObject.transform;
		foreach (GameObject item in gol)
		{
			if (!(item == gameObject))
			{
				booleanRT.obj2 = item.transform;
				booleanRT.ExecuteNow();
			}
		}
		result.Add(gameObject.GetComponent<MeshFilter>());
		return result;
	}

	/// <summary>
	/// Acts only on a true answer: it clears the curves and the model, then loads the model named
	/// by the sprite on the target's Icon child.
	/// </summary>
	private void SwapDoodlerMainObject(bool bSwap)
	{
		if (bSwap)
		{
			PaintCurveMeshComponent painter = Singleton<DoodlerIO>.Instance.painter;
			painter.ClearCurves(true);
			painter.ClearModel();
			painter.LoadModel(objectToUse.GetChildByName("Icon").GetComponent<UISprite>().spriteName);
		}
	}
}
