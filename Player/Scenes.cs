// The host's part of loading a scene: scenes are not written, so each scene's root objects are built here,
// one object per manager that the scene holds, inactive while they are filled in, then activated together
// (Engine.ActivateTogether) so that Awake and OnEnable run as they do when the engine loads a scene. As the
// scene file would, each manager's serialized fields that name another root of the scene are pointed at it, and
// the rest are filled as deserializing gives them (Engine.FillSerializedFields: blank objects for references).
// The few components and values that the game reads off those blank objects by GetComponent or by name, beside
// the field's own type, are added here (SceneComponents, SetSceneValues). A manager whose class is not in the
// build is left out with a line in the log.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Player
{
    public static class Scenes
    {
        public const string Splash = "Splash";

        /// <summary>The root managers of each scene, by class name.</summary>
        public static readonly Dictionary<string, string[]> Roots = new Dictionary<string, string[]>
        {
            // SocialManager wakes last: its Awake starts the connection manager, which at once waits on LoginManager.Instance.
            [Splash] = new[] { "ReferenceManagerSplash", "PerfManager", "LoginManager", "PopupManager", "MakerAssets",
                "UserSettings", "MeshManager", "NotificationsManager", "NewsManager", "Competition", "AnalyticsManager",
                "ChallengeManager", "Onboarding", "TODOList", "HelpManager", "MECharacterManager", "GenericEventHandler",
                "OperationCancelController", "MeshImporter", "PrinterManager", "FirebaseManager", "CameraFader", "SampleWebView", "LevelUpStinger",
                "PopupTutorials", "UITestRunner", "AutotestController", "LocalAssessmentManager", "SocialManager" },
            ["Maker3DStart"] = new[] { "ReferenceManagerStart", "DesignManager", "SelectedGalleryItem", "Search", "GameMaker", "GameBrowser", "ChallengeBrowser",
                "IsoWorld", "HomeMenu", "TemplateBrowser", "ScreenShot", "GetSnapShot", "ColourQuantizer", "DesktopInputManager", "ShapeCapture", "ShapeExplorer",
                "ShapePanelManager", "VoxelPanelManager", "MaskedMakers", "MazeMaker", "GameKit" },
            // The precision tool's panels subscribe to the unit system's change (PrecisePositionUI.InitPrecisionUI) before
            // DimensionsManager's Start first changes it (DimensionsManager.cs:59).
            ["Maker3DEditor"] = new[] { "ReferenceManagerEditor", "ShapeManager", "ShapeEditor", "PrecisionToolUIManager", "DimensionsManager", "CameraCubeController",
                "HeroEditor", "Controller", "ProductCreator",
                "TextPanelState", "WarningManager", "HighlightManager", "GearsManager", "ReplayManager", "Colours", "PopulateAssets", "CompleteStepsHandler", "World" },
            // The avatar designer's asset scenes, one a body type: the customization that the designer finds by name.
            ["UMAAssetsMale"] = new[] { "UMACustomization" },
            ["UMAAssetsFemale"] = new[] { "UMACustomization" },
            ["UMAAssetsTroll"] = new[] { "UMACustomization" },
        };

        /// <summary>The doodler's base model scenes (PaintCurveMeshComponent.LoadModel): each holds one root,
        /// "Doodler Model", over the model (art: a blank mesh with a blank material, and a box for its shape).</summary>
        public static readonly string[] DoodlerModels = { "DoodlerOcto", "DoodlerCone", "DoodlerCube", "DoodlerLuggageTag", "DoodlerPlaque",
            "DoodlerBearing", "DoodlerDoll", "DoodlerElephant", "DoodlerElfHead", "DoodlerMoai", "DoodlerNeko", "DoodlerSquirrel", "DoodlerTreeFrog" };

        /// <summary>Components that the scene gives the object that a manager's field names (Class.field), or every
        /// object that holds a class (Class), beside the field's or class's own; the game gets them with GetComponent.
        /// A "/child" after the key puts them on a child object of that name.</summary>
        public static readonly Dictionary<string, string[]> SceneComponents = new Dictionary<string, string[]>
        {
            // The game's cameras are NGUI cameras: it switches each one's UICamera with it.
            ["Camera"] = new[] { "UICamera" },
            ["UserSettings.connectionIndicatorLabel"] = new[] { "TweenColor" },
            ["UserSettings.pointsFill"] = new[] { "UISprite" },
            ["UserSettings.descriptionInput"] = new[] { "SL_NGUIInput" },
            ["DesignManager.gridPanel"] = new[] { "UIScrollView" },
            ["PopupManager.syncUserPopup"] = new[] { "PopupSyncUser" },
            // The settings' password button names its popup by its label's key; the popups are prefabs.
            ["UserSettings.addChangePasswordButton"] = new[] { "SL_NGUILabel" },
            ["UserSettings.popupChangePasswordPrefab"] = new[] { "PopupUserPassword" },
            ["UserSettings.popupAddPasswordPrefab"] = new[] { "PopupUserPassword" },
            ["MazeMaker.avatar"] = new[] { "Animator", "MazeAvatar", "Hero" },
            ["MazeMaker.ghost"] = new[] { "Animator", "MECharacter" },
            ["GameKit.avatar"] = new[] { "Animator", "MazeAvatar", "Hero", "SkinnedMeshRenderer" },
            ["SocialManager.versionLabel"] = new[] { "BoxCollider" },
            // The manager's own replies (AppGetMECharacters, AddMesh from MakerAssets) come to its object: the reply handler stands beside it.
            ["SocialManager"] = new[] { "HandleSocialEvents" },
            ["PopupManager.popupInfoPrefab"] = new[] { "SimplePopup" },
            ["PopupManager.popupGetStlPrefab"] = new[] { "TextInputPopup" },
            ["PopupManager.loadingIndicatorPrefab"] = new[] { "LoadingIndicator", "UIPanel" },
            ["PopupManager.popupInfo2RowPrefab"] = new[] { "SimplePopup" },
            // The store's key popup (have a key or not) and the key entry popup it leads to.
            ["PopupManager.needKeyPopup"] = new[] { "SimplePopup" },
            // The STL download's questions after "no key": at school (yes/no without a header), student or educator, then the educators' popup.
            ["PopupManager.popupYesNoWithoutHeaderPrefab"] = new[] { "SimplePopup" },
            ["PopupManager.yesNoStudentPrefab"] = new[] { "SimplePopup" },
            ["PopupManager.popupForEducatorsPrefab"] = new[] { "SimplePopup" },
            ["PopupManager.popupInfoLicensePrefab"] = new[] { "TextInputPopup" },
            // The message centre's reply to a comment: a popup with a text input and its send button.
            ["PopupManager.popupCommentReplyPrefab"] = new[] { "TextInputPopup" },
            ["PopupManager.uploadProgressBarPrefab"] = new[] { "UploadProgressBar" },
            ["UserSettings.incomingPointsFill"] = new[] { "UISprite" },
            ["ReferenceManagerSplash.movieBase"] = new[] { "CaptureBase" },
            ["AvatarMovement"] = new[] { "AI.NavMeshAgent", "Animator" },
            ["LoginManager.makersLogoTweener"] = new[] { "MeshRenderer" },
            // The login screen's log-in and create buttons: NGUI buttons (a sprite on a collider); the create button's tooltip shows when creating is locked.
            ["LoginManager.loginButton"] = new[] { "UISprite", "UIButton", "UIButtonScale", "BoxCollider" },
            ["LoginManager.createNewButton"] = new[] { "UISprite", "UIButton", "UIButtonScale", "Tooltip", "BoxCollider" },
            // The log-in panel's back button, the same kind of button.
            ["LoginManager.loginBackButton"] = new[] { "UISprite", "UIButton", "BoxCollider" },
            // The voxel module's volume, which the World's ModifyTerrain edits.
            ["ReferenceManagerEditor.voxelObject"] = new[] { "PicaVoxel.Volume" },
            // A hero is animated, and its model is a child with a skinned renderer (Hero.Clear renames it "Base") and a collider.
            ["Hero"] = new[] { "Animator" },
            ["Hero.baseModelTransform"] = new[] { "SkinnedMeshRenderer", "BoxCollider", "MeshCollider" },
            ["MECharacter"] = new[] { "Animator" },
            // A button reads its text aloud.
            ["AudioReader"] = new[] { "UIButton" },
            ["MECharacter.baseModelTransform"] = new[] { "SkinnedMeshRenderer", "BoxCollider" },
            ["HeroEditor.heroFinishPanel/finishButton"] = new[] { "UIButton" },
            // The finish panel's form errors flash.
            ["FinishPanel.missingTitleError"] = new[] { "TweenColor" }, ["FinishPanel.missingDescriptionError"] = new[] { "TweenColor" },
            ["FinishPanel.missingEmailError"] = new[] { "TweenColor" }, ["FinishPanel.ageGroupError"] = new[] { "TweenColor" }, ["FinishPanel.notAgreedError"] = new[] { "TweenColor" },
            ["ReferenceManagerSplash.editorShapesCamera"] = new[] { "CameraOrbit", "UIViewport", "TweenTransform" },
            ["PaletteColor"] = new[] { "MeshRenderer" },
            ["ReferenceManagerStart.bgColorButtons/color"] = new[] { "UISprite" },
            ["ReferenceManagerStart.bendShapePanel"] = new[] { "UISlider" },
            ["ReferenceManagerStart.toolsTabButton"] = new[] { "UISprite" },
            ["ReferenceManagerStart.workspaceTabButton"] = new[] { "UISprite" },
            ["ReferenceManagerStart.challengeTabButton"] = new[] { "UISprite" },
            ["ReferenceManagerEditor.simplePlatformObject"] = new[] { "MeshRenderer" },
            // The doodler keeps its curves and its loaded model under these children (found by name).
            ["PaintCurveMeshComponent/Curves"] = new string[0],
            ["PaintCurveMeshComponent/MainObject"] = new string[0],
            // The editor: its camera orbits the design, the palette's swatches show their colour, the current one is a swatch.
            ["ReferenceManagerStart.currentColor"] = new[] { "PaletteColor", "MeshRenderer" },
            ["ReferenceManagerEditor.baseInnerRenderer"] = new[] { "BoxCollider" },
            // The labels of the selection's dimensions, its precise move arrows and scale arrow (prefabs).
            ["DimensionsManager._dimensionLabelPrefab"] = new[] { "DimensionLabelUI" },
            ["DimensionsManager._preciseMovePrefab"] = new[] { "StepMoveUI" },
            ["DimensionsManager._scaleArrowPrefab"] = new[] { "ScaleArrowUI" },
            // The labels of a move's displacement (a prefab): a label on its own panel.
            ["DimensionsManager._displacementUIPrefab"] = new[] { "SceneUIBase", "UIPanel" },
            // The drawers' grids of shapes and models.
            ["ReferenceManagerStart.shape3DInShapePanelGrid"] = new[] { "UIGrid" },
            ["ReferenceManagerStart.shape3DInToyDesignerGrid"] = new[] { "UIGrid" },
            ["ReferenceManagerStart.shape3DInGearsGrid"] = new[] { "UIGrid" },
            ["ReferenceManagerStart.shape3DInVoxelGrid"] = new[] { "UIGrid" },
            ["ReferenceManagerStart.doodlerShapeGrid"] = new[] { "UIGrid" },
            // A drawer item: its drag script shows the shape's icon and adds the shape when pressed.
            ["PopulateAssets.shape3DInShapePanelPrefab"] = new[] { "OnDragShape" },
            // A doodler's model drawer item: its icon names the model, its click swaps the base model (EventManager.SwapDoodlerModels).
            ["PopulateAssets.modelInModelPanelPrefab/Icon"] = new[] { "UISprite" },
            // The in-app notification banner opens and closes with its scale tween.
            ["NotificationsManager.inAppNotificationObject"] = new[] { "TweenScale" },
            // The shape drawer: its curve editor on the mesh creator, the name input's localisation glue.
            ["ShapeEditor.meshCreator"] = new[] { "RuntimeEditor" },
            ["ShapeEditor.inputName"] = new[] { "SL_NGUIInput" },
            // The shape drawer's category list, in its category panel, and the button that it copies a category: a label,
            // the category's new shapes' count (with its label), its delete button last.
            ["ShapePanelManager.categoryRootPanel"] = new[] { "FoldOutList" },
            ["FoldOutList.buttonPrefab"] = new[] { "UIButton", "UILabel" },
            ["FoldOutList.buttonPrefab/new_shapes"] = new[] { "UILabel" },
            ["FoldOutList.buttonPrefab/delete"] = new[] { "UIButton" },
            // Each background colour button holds its selection mark beside its colour swatch.
            ["ReferenceManagerStart.bgColorButtons/selected"] = new string[0],
            ["AttributionPanel.authorLabel"] = new[] { "UIButton" },
            // The attribution panel's rows of who edited a design are copies of a label that is a button; the design page's
            // others button opens the panel.
            ["AttributionPanel.editedByPrefab"] = new[] { "UILabel", "UIButton" },
            ["SelectedGalleryItem.othersButton"] = new[] { "UIButton", "BoxCollider" },
            ["SelectedGalleryItem.editButton"] = new[] { "UIButton" },
            ["SelectedGalleryItem.myDesignsHighlight"] = new[] { "Animator" },
            ["SelectedGalleryItem.baseAuthorLabel"] = new[] { "BoxCollider" },
            // The design page's comment row, which its list copies: the row, with its picture and the delete and edit buttons.
            ["CommentList.commentPrefab"] = new[] { "Comment" },
            // The page's comment input offers the users named after "@" (SuggestionInput) and keeps the text as typed.
            ["SelectedGalleryItem.commentInput"] = new[] { "SL_NGUIInput", "SuggestionInput" },
            ["InfiniteScrollMessages.scrollView"] = new[] { "UIPanel" },
            ["InfiniteScrollSelectedMessages.scrollView"] = new[] { "UIPanel" },
            ["InfiniteScrollChallenges.scrollView"] = new[] { "UIPanel" },
            // The competition's terms label is a link, clickable where it has one.
            ["ReferenceManagerStart.competitionTermsLabel"] = new[] { "BoxCollider" },
            ["PopupManager.userPopup"] = new[] { "UserPopup" },
            // The dialogue box types its text out.
            ["MECharacterManager.dialogueTextLabel"] = new[] { "TypewriterEffect" },
            // A dialogue's own buttons: each a button over its label, its background and its icon.
            ["MECharacterManager.customButtonPrefab"] = new[] { "UIButton" },
            ["MECharacterManager.customButtonPrefab/label"] = new[] { "UILabel" },
            ["MECharacterManager.customButtonPrefab/inner"] = new[] { "UISprite" },
            ["MECharacterManager.customButtonPrefab/icon"] = new[] { "UISprite" },
            // The avatar designer: its body type buttons, its bone targets' model and its three avatar prefabs.
            ["ReferenceManagerStart.avatarGenderPanel/ButtonBoy"] = new[] { "UIButtonSelectable" },
            ["ReferenceManagerStart.avatarGenderPanel/ButtonGirl"] = new[] { "UIButtonSelectable" },
            ["ReferenceManagerStart.avatarGenderPanel/ButtonTroll"] = new[] { "UIButtonSelectable" },
            ["CharacterPoser.boneTargetPrefab"] = new[] { "MeshRenderer", "BoxCollider" },
            // Its mode buttons (one selected at a time); the poser's rotation handles, one an axis, are dragged.
            ["ReferenceManagerStart.avatarModePanel/ButtonAttributes"] = new[] { "UIButtonSelectable" },
            ["ReferenceManagerStart.avatarModePanel/ButtonPose"] = new[] { "UIButtonSelectable" },
            ["ReferenceManagerStart.avatarModePanel/ButtonBones"] = new[] { "UIButtonSelectable" },
            ["CharacterPoser.rotationHandlesPrefb/rotate_x"] = new[] { "BoxCollider" },
            ["CharacterPoser.rotationHandlesPrefb/rotate_y"] = new[] { "BoxCollider" },
            ["CharacterPoser.rotationHandlesPrefb/rotate_z"] = new[] { "BoxCollider" },
            ["Controller.man"] = new[] { "UMA.UMADynamicAvatar", "UMADataFeeder" },
            ["Controller.girl"] = new[] { "UMA.UMADynamicAvatar", "UMADataFeeder" },
            ["Controller.troll"] = new[] { "UMA.UMADynamicAvatar", "UMADataFeeder" },
            ["ReferenceManagerStart.avatarPlayPausePanel/ButtonPlayPause"] = new[] { "UIButtonSelectable" },
            // The hero walks the world with a navigation agent.
            ["ReferenceManagerSplash.editorHero"] = new[] { "AI.NavMeshAgent", "AvatarMovement" },
            ["ChallengeObject.lockedPanel"] = new[] { "UISprite" },
            ["ChallengeObject.startButton"] = new[] { "BoxCollider" },
            ["ChallengeObject.galleryButton"] = new[] { "UIButton", "BoxCollider" },
            // A game's item prefabs turn their model (child) as they stand in the maze.
            ["MazeMaker.itemPrefabs/model"] = new string[0],
            ["ChallengeObject.statusIcon"] = new[] { "TweenRotation" },
            ["TODOListUI.taskDisplayPrefab"] = new[] { "TODOTaskDisplay" },
            ["GameMaker.clickMarker"] = new[] { "Animator" },
            ["IsoWorld.clickMarker"] = new[] { "Animator" },
            // The game kit's script editor rows: an event's (its name, add and clear buttons), a command's (its pick list), a parameter's (its input).
            ["GameKit.scriptEventUIPrefab"] = new[] { "UILabel" },
            ["GameKit.scriptEventUIPrefab/button (Add)"] = new[] { "UIButton" },
            ["GameKit.scriptEventUIPrefab/button (Clear)"] = new[] { "UIButton" },
            ["GameKit.scriptCommandUIPrefab"] = new[] { "UIPopupListEx" },
            ["GameKit.scriptParameterUIPrefab"] = new[] { "UIInput" },
            ["QuizDisplay.answerPrefab"] = new[] { "QuizAnswerUIUnit" },
            ["TODOListUI.taskCompletePopupPrefab"] = new[] { "PopupTODOComplete" },
            ["TODOListUI.popupNewTaskPrefab"] = new[] { "PopupTODONew" },
            ["ChallengeManager.rootObject"] = new[] { "Camera", "UICamera" },
            // The sound toggle's on and off events are set on PerfManager's object; the go-offline toggle greys the proxy toggle.
            ["PerfManager"] = new[] { "EventSounds" },
            ["UserSettings.proxyEnabledToggle"] = new[] { "BoxCollider" },
            ["UserSettings.pointsStarPrefab"] = new[] { "ParticleSystem" },
            ["UserSettings.proxyOverrideLabel"] = new[] { "SL_NGUILabel" },
            ["UserSettings.questionBubblePrefab"] = new[] { "ChatBubble" },
            ["UserSettings.answerBubblePrefab"] = new[] { "ChatBubble" },
            ["UserSettings.askAQuestionGridTransform"] = new[] { "UITable" },
            // The settings' report entry is the teacher's progress report.
            ["UserSettings.downloadReport"] = new[] { "ReportGenerator" },
            // The finish panel's reward, clicked to collect it.
            ["CompleteStepsHandler.standardRewardObject"] = new[] { "BoxCollider" },
            ["ReplayLearnCompleteUnit.spriteStrip"] = new[] { "UISprite" },
            // The learn page's box resizes with its border and mask.
            ["ReplayLearnUIUnit.learnBoxAnimator"] = new[] { "UISprite" },
            ["ReplayLearnUIUnit.learnBoxAnimator/border"] = new[] { "UISprite" },
            ["ReplayLearnUIUnit.learnBoxAnimator/Sprite"] = new[] { "UISprite" },
            // The editor's view cube turns with the camera; a list's scroll view clips it with its panel.
            ["ReferenceManagerSplash.cameraCubeController"] = new[] { "CameraCubeController" },
            ["InfiniteScroll.scrollView"] = new[] { "UIPanel" },
            // The mesh import wizard's camera orbits the mesh; its icon snap turns off the model camera's viewport and blurs the shadow.
            ["MeshImporter.meshImportCameraObject"] = new[] { "Camera", "CameraOrbit" },
            ["MeshImporter.modelCamera"] = new[] { "UIViewport" },
            ["MeshImporter.shadowCamera"] = new[] { "Blur" },
            // Its licence and URL errors are sprites that fade out.
            ["MeshImporter.licenseErrorObject"] = new[] { "UISprite", "TweenColor" },
            ["MeshImporter.urlErrorObject"] = new[] { "UISprite", "TweenColor" },
            // The start scene's NGUI root: its widgets (the drawer's grids) sit under it.
            ["ReferenceManagerStart"] = new[] { "UIRoot" },
            // The printer list: its button prefab (a sprite button), its grid, its refresh button (a collider over a border, an
            // inner sprite and an icon), and the button that opens the printer connection popup.
            ["PrinterManager.printerButton"] = new[] { "UISprite", "UIButton", "PrinterButton" },
            ["PrinterManager.printerButtonGrid"] = new[] { "UIGrid" },
            ["PrinterManager.refreshPrinterListButton"] = new[] { "BoxCollider" },
            ["PrinterManager.refreshPrinterListButton/border"] = new[] { "UISprite" },
            ["PrinterManager.refreshPrinterListButton/inner"] = new[] { "UISprite" },
            ["PrinterManager.refreshPrinterListButton/icon"] = new[] { "UISprite" },
            ["PrinterManager.phoneButtonConnection"] = new[] { "UIButton" },
            // The design page's details popup (a prefab): its title and description inputs' localisation glue.
            ["PopupManager.editDetailsPrefab"] = new[] { "EditDetailsUI" },
            ["EditDetailsUI.titleInput"] = new[] { "SL_NGUIInput" },
            ["EditDetailsUI.descriptionInput"] = new[] { "SL_NGUIInput" },
            // The share panels' user button (a prefab): the user's name, the button that shares, the mark of a user shared with.
            ["ChallengeBrowser.shareChallengeUserButtonPrefab"] = new[] { "AtUserButton" },
            ["GameBrowser.shareGameUserButtonPrefab"] = new[] { "AtUserButton" },
            // The game list's panel clips its rows: a row whose image comes in within it pops in (GameBrowseObject.cs:101).
            ["GameBrowser.gridPanel"] = new[] { "UIPanel" },
            // The countdown (a prefab) is a particle effect: its copy goes once it has played (MazeMaker.cs:655, FinishPanel.cs:920).
            ["ReferenceManagerStart.toonCountdownPrefab"] = new[] { "ParticleSystem" },
            // A quiz token (a prefab) shatters by its animation, then goes (QuizDisplay.cs:480).
            ["QuizDisplay.dropTokenPrefab"] = new[] { "Animator" },
            // The game avatars' orbit camera (MazeAvatar.Awake then takes the editor camera's) turns a camera on its own object (CameraOrbit.cs:92, 335).
            ["MazeAvatar.mazeCam"] = new[] { "Camera" },
        };

        /// <summary>Panels (Class.field) that the scene keeps hidden until the game shows them.</summary>
        public static readonly string[] HiddenPanels =
        {
            "LoginManager.massLoginScreen", "LoginManager.usernamePanel", "LoginManager.classChoicePanel", "LoginManager.createNewUserPanel", "LoginManager.loginStep1_5",
            // The new user's "let's create" panel shows when the login-or-new panel's create button is pressed (LoginManager.CreateNewButtonPressed).
            "LoginManager.letsCreatePanel",
            // The welcome panel shows once an account is made (LoginManager.NewUser.cs:381); ConfigureLoginScreen hides it (LoginManager.LoginScreen.cs:590).
            "LoginManager.welcomeUserPanel",
            "LoginManager.loginStep3a", "ChallengeManager.checkpointRoot", "ChallengeManager.rootObject", "LevelUpStinger.rootObject",
            "MeshImporter.panel", "HomeMenu.topBar", "Competition.zonePanel", "DesignManager.selectedGalleryItemRoot",
            "UserSettings.profileMasterPanel", "ShapeExplorer.rootObject", "ReferenceManagerSplash.infoPanel", "HeroEditor.meshTitlePanel",
            "CompleteStepsHandler.completeMasterPanel", "CompleteStepsHandler.standardRewardPanel", "ShapeEditor.meshCreator", "ReferenceManagerStart.challengePanel",
            "ReferenceManagerEditor.doodlerObject", "ShapeCapture.rootPanel", "UserSettings.messagesPanel", "NotificationsManager.inAppNotificationObject",
            "NewsManager.newsModal", "ReferenceManagerStart.avatarGenderPanel", "ReferenceManagerStart.bendShapePanel", "UserSettings.settingsSettings",
            // The chatbot page shows when its button opens it, with its welcome (UserSettings.OnShowQuestionClicked).
            "UserSettings.questionSettings",
            "MeshImporter.uploadProgressObject", "LocalAssessmentManager.PasswordPanel", "LocalAssessmentManager.LocalAssessmentPanel", "MaskedMakers.rootObject",
            "ShapePanelManager.panelEditor", "ShapePanelManager.categoryRootPanel", "MazeMaker.ghost", "MazeMaker.avatar", "GameKit.avatar",
            // The import wizard's licence and URL errors show when its Next is refused (MeshImporter.cs:515/531).
            "MeshImporter.licenseErrorObject", "MeshImporter.urlErrorObject",
            // The game kit's script editor opens when an item is selected; its item bar in a game's editor (SwitchVoxelPanel), its shields
            // while an item is picked (MazeMaker.cs:525-526, GameKit.cs:994-1005); the tap-to-place panel is only ever hidden (MazeMaker.cs:1469).
            "GameKit.scriptEditorPanel", "GameKit.itemButtonParent", "GameKit.itemSelectedShields", "GameKit.boxAddShield", "GameMaker.tapToPlaceItemPanel",
            // The editor's colour picker opens when asked for (an open one holds the learn timer).
            "ReferenceManagerStart.shaperCustomColorPickerPanel",
            // A maze's end panels show when its hero reaches the end; the game kit's at a game's end (GameKit.cs:1305).
            "MazeMaker.endGameUiPanel", "MazeMaker.raceEndGamePanel", "GameKit.endGamePanel",
            // The games' rating panel shows after a maze's end (GameMaker.ShowRateGamePanel); a tutorial's end panel, the confetti
            // and a game's title at their game's end and start (GameKit.cs:1060, 1157, 2092; MazeMaker.cs:579, 785).
            "GameMaker.rateGamePanel", "GameKit.endGameTutorialUiPanel", "GameKit.confettiParticle", "GameKit.titlePanel",
            "MazeMaker.endGameTutorialUiPanel", "MazeMaker.titlePanel",
            // A maze's jump button shows while its hero has jumps (MazeMaker.UpdateJumps).
            "MazeMaker.jumpButton",
            // A character's dialogue box shows when a dialogue starts (else the voxel world takes no mouse release).
            "MECharacterManager.dialogueBox",
            // Its yes/no buttons show at a yes/no question (MECharacterManager.cs:379); the world's notice board at the daily challenge (IsoWorld.cs:462).
            "MECharacterManager.dialogueYesNoButtons", "IsoWorld.noticeBoardUi",
            // The sync popup's steps: each shows when the popup comes to it.
            "PopupSyncUser.loadingPanel", "PopupSyncUser.doYouHaveAccountPanel", "PopupSyncUser.loginToUserPanel", "PopupSyncUser.loginToUAEPanel",
            "PopupSyncUser.successPanel", "PopupSyncUser.multiHeroPanel", "PopupSyncUser.nameTakenPanel", "PopupSyncUser.errorPanel",
            "PopupSyncUser.enterPasswordPanel", "PopupSyncUser.enterPasswordLoadingIndicator", "PopupSyncUser.enterPasswordError",
            "PrinterManager.phoneConnectionPopup", "GameMaker.gameBrowserPanel",
            // The game browser's panels show as a game is picked, made or shared, its loading signs while the server answers.
            "GameBrowser.shareGamePanel", "GameBrowser.shareGameLoading", "GameBrowser.browserPanel", "GameBrowser.selectedGamePanel", "GameBrowser.createGamePanel",
            "GameBrowser.createGameLoading", "GameBrowser.selectedLoading", "GameBrowser.templatePanel", "GameBrowser.newToMazesPanel", "GameBrowser.titleScreenPanel",
            "GameBrowser.sentTween",
            // The challenge browser's the same, as a challenge is opened, made or shared.
            "ChallengeBrowser.shareChallengePanel", "ChallengeBrowser.shareChallengeLoading", "ChallengeBrowser.selectedChallengePanel",
            "ChallengeBrowser.createChallengeLoading", "ChallengeBrowser.createChallengePanel", "ChallengeBrowser.selectedLoading",
            // Its promotion shows once, as a user first opens it (ChallengeManager.cs:416).
            "ChallengeBrowser.newToUserChallengesPanel",
            // The challenge rooms' panels show as the user enters a room (ChallengeManager.ConfigureChallengeTab), its gallery, prompt and
            // more tags when asked for, the checkpoint's spinners (one a layout) once a password or name is sent.
            "ChallengeManager.galleryRootObject", "ChallengeManager.advancedTagsOverlayPanel", "ChallengeManager.advancedChallengeTagLoading",
            "ChallengeManager.newRoomsPrompt", "ChallengeManager.choicePanel", "ChallengeManager.videoPanel", "ChallengeManager.advancedPanel",
            "ChallengeManager.checkpointPasswordLoading", "ChallengeManager.checkpointRealNameLoadingIndicator",
            // The finish panels show when a design is finished (FinishPanel.cs:387), their rating when a challenge is rated.
            "FinishPanel.rateChallengePanel", "FinishPanel.rootPanel",
            // The competition zone's banner shows by its info button (Competition.GoToInfoPanel), an entry's description when opened,
            // its terms when asked for (back closes them first in a competition, LoginManager.Buttons.cs:619-623).
            "Competition.descriptionPanel_loadingObject", "Competition.zone_bannerLoadingIndicator", "Competition.competitionDescriptionPanel",
            "ReferenceManagerStart.bannerPanel", "ReferenceManagerStart.competitionTermsAndConditionsPanel",
            // The comment row that the design page's list copies: hidden, while its copies show.
            "CommentList.commentPrefab",
            // The comment input's suggestions show while "@" and a name's first letters are typed (SuggestionInput.OpenSuggestions).
            "SuggestionInput.suggestionPanel",
            // The attribution panel shows when the design page's others button is pressed.
            "DesignManager.galleryAttributionPanel",
            // The video panel, its overlay and the home screen's overlay show only while a video plays (HelpManager.StartPlayVideo).
            "HelpManager.overlay", "HelpManager.movieTexturePanel", "HomeMenu.overlay",
            // The locked doors' popups show when such a door is clicked (DesktopInputManager.cs:1472, 1528).
            "ChallengeManager.popupTutorialUnlockedAt", "ChallengeManager.popupTutorialGameZoneLocked",
            // A key entry popup's checking indicator and its error show once a key is sent, and refused.
            "TextInputPopup.licenseLoadingIndicator", "TextInputPopup.licenseError",
            // The checkpoint's class code spinner (one a layout) shows once a code is sent (ChallengeManager.CheckpointSubmitClassCode).
            "ChallengeManager.checkpointClassCodeLoadingPanel",
            // The voxel drawer's category panel opens by its category button.
            "VoxelPanelManager.categoryRootPanel",
            // The world shows when the challenge tab first shows it (ChallengeManager.ConfigureChallengeTab, IsoWorld.ToggleVisibility).
            "IsoWorld.isoWorldRoot",
            // The world's click marker shows where a click sends the hero (IsoWorld.MoveHeroToLocation); the hero editor's
            // panel shows when a hero opens in the editor (DesignManager.ConfigureEditor).
            "IsoWorld.clickMarker", "ReferenceManagerStart.heroPanel",
            // The editors' side panels and tab buttons show as an editor opens (ShapeManager.AddShapes.cs:458-504, DesignManager.GoToEditor.cs:231, 289, 322;
            // EventManager.cs:361); closing it hides them (EventManager.cs:378-381).
            "ReferenceManagerStart.slidePanel3D", "ReferenceManagerStart.slidePanelVoxel", "ReferenceManagerStart.slidePanelDoodler",
            "ReferenceManagerStart.tabButtonParent",
            // The block-size panel shows with the voxel panel's slide and the tools tab (PanelSlider.cs:245-248, DesignManager.EditorTabs.cs:88-91).
            "ReferenceManagerStart.blockSizePanel",
            // The share panels' user button marks a user shared with, or picked with the keys, once he is (ChallengeBrowser.cs:429, SuggestionInput.cs:443).
            "AtUserButton.done", "AtUserButton.selected",
            // The login screen's steps, errors and spinners, each shown at its step, press or reply (the LoginManager pieces, ChallengeManager.ShowClassFlowIfNeeded).
            "LoginManager.classesPopup", "LoginManager.ipDetectedPanel", "LoginManager.offlineAddPasswordPanel", "LoginManager.parentCarerPanel",
            "LoginManager.realNamePanel", "LoginManager.thanksPanel", "LoginManager.teacherPasswordPanel", "LoginManager.productKeyFailObject",
            "LoginManager.followUsernameNotFoundError", "LoginManager.tellMeMoreErrorEmail", "LoginManager.newUserLoadingIndicator",
            "LoginManager.forgotPasswordLoadingIndicator", "LoginManager.classChoiceLoading", "LoginManager.realNameLoadingIndicator",
            // The gallery's and design page's popups, purchase controls and spinners, shown when asked for (DesignManager.GalleryView.cs, SelectedGalleryItem.cs).
            "DesignManager.multiClassPopup", "DesignManager.wearItNowLoadingIndicator", "DesignManager.buyDesignControls",
            "SelectedGalleryItem.deleteCommentConfirmPanel", "SelectedGalleryItem.yesNoPanel", "SelectedGalleryItem.buyDesignPanel",
            "SelectedGalleryItem.authorPictureLoadingIndicator", "CommentList.mainLoadingIndicator", "ReferenceManagerSplash.overlayPanel",
            // Spinners while a video, the drawers' shapes, a picture or a message's STL load; the tooltip while hovered.
            "HelpManager.loadingIndicator", "ShapePanelManager.shapesLoadingIndicator", "VoxelPanelManager.shapesLoadingIndicator",
            "TextureLoader.loadingIndicator", "InfiniteScrollMessages.downloadingSTLPanel", "ReferenceManagerSplash.tooltip",
            // The popups' errors and spinners, shown once their input is sent or refused; menus' panels once pressed.
            "PopupSyncUser.nameTakenError", "PopupSyncUser.nameTakenLoading", "PopupUserPassword.loadPanel", "TextInputPopup.incorrectEmailError",
            "TextInputPopup.missingNameError", "TextInputPopup.missingSchoolError", "SimplePopup.incorrectPasswordRegion", "UserPopup.heroLoading",
            "ButtonPopup.popupPanel", "MEButtonPopout.panel",
            // The editor's token award, flash, shields, background colour panel and top message, each at its event (NotificationsManager, ShapeManager, DesignManager.EditorTabs.cs).
            "ReferenceManagerStart.tokenAwardPanel", "ReferenceManagerStart.flashObject", "ReferenceManagerStart.panelShield",
            "ReferenceManagerStart.backgroundCustomColorPanel", "ShapeManager.messagePanel", "ShapeExplorer.outOfOrderSign",
            // The hero editor's price warnings and not-for-sale list, shown when a price or part is refused (HeroEditor.Edit.cs:583, HeroEditor.Looks.cs:714).
            "HeroEditor.minimumPriceDetailPanel", "HeroEditor.minimumPriceWarningPanel", "HeroEditor.partNotForSalePanel",
            // The finish's panels show when it opens on its standard panel, or records, or shares (CompleteStepsHandler.ResetToStandardPanel, ClearForRecord).
            "CompleteStepsHandler.broadcastPanel", "CompleteStepsHandler.recordMasterPanel", "CompleteStepsHandler.standardMasterPanel",
            "CompleteStepsHandler.overlay", "CompleteStepsHandler.broadcastErrorTerms", "CompleteStepsHandler.broadcastErrorTokens",
            "CompleteStepsHandler.descriptionError", "CompleteStepsHandler.deleteVideoWarningObject",
            // The import's progress while a mesh loads (MeshImporter.OpenMesh); the printer's settings once opened (ShowCurrentPrinterSettings).
            "MeshImporter.loadingProgressObject", "PrinterManager.printerSettingsPanel",
        };

        /// <summary>The entries of the scene's option menus (Class.field): each entry's title is the value that its click
        /// hands to the menu's handler (a root, or a field of the menu's owner after '.', then its method); the first is selected.</summary>
        public static readonly Dictionary<string, string> OptionMenus = new Dictionary<string, string>
        {
            ["DesignManager.searchScopeOptions"] = "Search OnSortButtonClicked World School Class Mine",
            ["DesignManager.searchSortOptions"] = "Search OnSortButtonClicked Hot New Top",
            // The design type menu: "All" (NoModule, Search.cs:94-96) and each design type once, by name (Search.cs:99); Default is Shaper's.
            ["DesignManager.searchTypeOptions"] = "Search OnTypeButtonSelected All " + string.Join(" ", Enum.GetValues(typeof(EnuDesignType)).Cast<EnuDesignType>().Distinct().Except(new[] { EnuDesignType.Default, EnuDesignType.NoModule })),
            ["DesignManager.searchOwnerOptions"] = "Search OnOwnerButtonClicked All Me",
            ["ChallengeBrowser.scopeButtonPopup"] = ".missionScroller OnScopeButtonClicked world school class teacher",
            ["ChallengeBrowser.sortButtonPopup"] = ".missionScroller OnSortButtonClicked hot new top",
            ["ChallengeBrowser.statusButtonPopup"] = ".missionScroller OnStatusButtonClicked all ready",
            ["GameBrowser.scopeButtonPopup"] = ".gameScroller OnScopeButtonClicked world school class",
            ["GameBrowser.sortButtonPopup"] = ".gameScroller OnSortButtonClicked hot new top",
            ["GameBrowser.statusButtonPopup"] = ".gameScroller OnStatusButtonClicked all ready",
        };

        /// <summary>Fields (Class.field) that name a prefab: no scene object, it runs nothing until copied.</summary>
        public static readonly string[] PrefabFields = { "Controller.man", "Controller.girl", "Controller.troll", "DesignManager.uniflowGallery",
            "PrinterManager.printerButton", "PopupManager.editDetailsPrefab", "ShapeManager.rotationHandlePrefab",
            "PopulateAssets.modelInModelPanelPrefab",
            "ChallengeBrowser.shareChallengeUserButtonPrefab", "GameBrowser.shareGameUserButtonPrefab" };

        /// <summary>Serialized fields (Class.field) that the scene leaves empty: runtime state that the game sets itself.</summary>
        public static readonly string[] LeftEmpty = { "DesignManager.selectedGalleryItem", "HeroEditor.selectedPartButton", "Controller.umaData",
            "GameMaker.activeGame", "GameMaker.pausedGame", "PopupManager.currentTextPopup", "LoginManager.popupCreateStudent", "UserSettings.popupPassword",
            "World.modifyTerrain", "DesignManager._designBrowserPrefab", "PrinterManager.currentPrinterButton", "GenericEventHandler.visiblePanel",
            "GearsManager.inProgressRod", "PopupManager.currentMembersOnlyPopup", "ShapeManager.cachedRotationHAndlerGO" };

        /// <summary>How many design tiles the gallery's wrap content holds; the game recycles them as it scrolls.</summary>
        public const int GalleryTiles = 12;

        internal static void AddSceneComponents(Component root)
        {
            // Components that these add fill their own fields with more objects: those are visited too.
            var seen = new HashSet<Component>();
            for (var found = root.GetComponentsInChildren<Component>(true); found.Count(seen.Add) > 0; found = root.GetComponentsInChildren<Component>(true))
            foreach (var c in found)
                foreach (var entry in SceneComponents)
                {
                    var child = entry.Key.Split('/');
                    var parts = child[0].Split('.');
                    if (parts[0] != c.GetType().Name) continue;
                    var target = parts.Length == 1 ? c : c.GetType().GetField(parts[1], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(c);
                    foreach (var each in target is Array ? ((Array)target).Cast<object>() : new[] { target })
                    {
                    var go = each is Component ? ((Component)each).gameObject : each as GameObject;
                    if (go == null) continue;
                    if (child.Length > 1) go = go.transform.Find(child[1])?.gameObject ?? Child(go, child[1]);
                    foreach (var name in entry.Value)
                    {
                        var type = TypeOf(name);
                        if (type == null || go.GetComponent(type) != null) continue;
                        var added = go.AddComponent(type);
                        Engine.FillSerializedFields(added, 1);
                        var ren = added as Renderer;
                        if (ren != null && ren.sharedMaterial == null) ren.sharedMaterial = new Material(Shader.Find("Standard"));
                    }
                    }
                }
        }

        /// <summary>The user ids of the scene's two characters on the server's character list.</summary>
        public const int MissionMakerId = 101, TrainingLabId = 102;

        static void SetCharacter(MECharacter character, int userId, string dialogueFileName)
        {
            character.loadType = MECharacter.LoadType.UserId;
            character.userId = userId;
            character.dialogueFileName = dialogueFileName;
            // Hidden until the place where it stands is shown.
            character.gameObject.SetActive(false);
        }

        static Color Opaque(string rgb) { return ColorPicker.IntToColor(unchecked((int)0xFF000000) | Convert.ToInt32(rgb, 16)); }

        // What the scene sets beyond references and the game's code relies on: the login screen's lists of earlier
        // users start with their placeholder entry (item 0, "a new user"), before the names saved on this machine, and
        // its makers logo fades to clear;
        // beside the challenge objects lies the "path" of steps that they find by name and colour; the panels that the
        // scene keeps hidden start hidden, the fields it leaves empty stay empty, and its materials are blank ones.
        static void SetSceneValues(Component c)
        {
            foreach (var part in c.GetComponentsInChildren<Component>(true))
                foreach (var panel in HiddenPanels)
                    if (panel.StartsWith(part.GetType().Name + "."))
                    {
                        object value = part.GetType().GetField(panel.Substring(part.GetType().Name.Length + 1)).GetValue(part);
                        foreach (var go in value as GameObject[] ?? new[] { value as GameObject ?? (value as Component)?.gameObject }) go?.SetActive(false);
                    }
            foreach (var field in LeftEmpty)
                if (field.StartsWith(c.GetType().Name + "."))
                    c.GetType().GetField(field.Substring(c.GetType().Name.Length + 1)).SetValue(c, null);
            var login = c as LoginManager;
            if (login != null)
            {
                foreach (var list in login.usernameListStep1)
                    if (list != null && list.items.Count == 0) list.items.Add("");
                // The makers logo fades out when the login screen goes.
                if (login.makersLogoTweener != null)
                {
                    login.makersLogoTweener.to = Color.clear;
                    login.makersLogoTweener.enabled = false;
                }
                // Its buttons press its handlers: they stand on the login-or-new panel (loginOptionFirstPanels[0], LoginManager.Awake;
                // the panel that BackToLoginOrNewPanel shows again) in the login screen camera's view, the log-in button below its
                // middle, the create button above it, drawn over the scene behind them; the tooltip is off until creating is
                // locked (SocialManager.Connection.cs:398).
                foreach (var button in login.loginButton.Concat(login.createNewButton))
                {
                    bool create = Array.IndexOf(login.createNewButton, button) >= 0;
                    EventDelegate.Add(button.GetComponent<UIButton>().onClick, create ? login.CreateNewButtonPressed : login.LoginButtonPressed);
                    button.transform.SetParent(login.loginOptionFirstPanels[0].transform, false);
                    button.transform.localPosition = new Vector3(0, create ? 1 : -1, 10);
                    button.GetComponent<UISprite>().depth = 1;
                    if (create) button.GetComponent<Tooltip>().enabled = false;
                }
                // The log-in panel's back button, at its top left, goes back to the login-or-new panel.
                EventDelegate.Add(login.loginBackButton.GetComponent<UIButton>().onClick, login.BackToLoginOrNewPanel);
                login.loginBackButton.transform.SetParent(login.loginUserPanel.transform, false);
                login.loginBackButton.transform.localPosition = new Vector3(-1.5f, 1, 10);
                login.loginBackButton.GetComponent<UISprite>().depth = 1;
                // The welcome panel holds the new user's name and its next button (LoginManager.NewUser.cs:379-381), which goes on into the game.
                foreach (var next in login.welcomeUserNextButton)
                {
                    EventDelegate.Add(next.onClick, login.WelcomeNextButtonPressed);
                    next.transform.SetParent(login.welcomeUserPanel.transform, false);
                }
                foreach (var label in login.welcomeUsernameLabel) label.transform.SetParent(login.welcomeUserPanel.transform, false);
            }
            // The top bar's challenge, gallery, my designs and me tabs open their screens (HomeMenu's handlers).
            var homeMenu = c as HomeMenu;
            if (homeMenu != null && homeMenu.galleryTab.onClick.Count == 0)
            {
                EventDelegate.Add(homeMenu.challengeTab.onClick, () => homeMenu.ChallengeTabSelected());
                EventDelegate.Add(homeMenu.galleryTab.onClick, () => homeMenu.GalleryTabSelected(false));
                EventDelegate.Add(homeMenu.myDesignsTab.onClick, () => homeMenu.MyDesignsTabSelected(false));
                EventDelegate.Add(homeMenu.meTab.onClick, homeMenu.MeTabSelected);
            }
            // The import wizard's licence and URL errors fade out as the makers logo does, shown until their fade is played.
            var importer = c as MeshImporter;
            if (importer != null)
                foreach (var error in new[] { importer.licenseErrorObject, importer.urlErrorObject })
                {
                    var fade = error.GetComponent<TweenColor>();
                    fade.from = Color.white;
                    fade.to = Color.clear;
                    fade.enabled = false;
                }
            // The hero editor's palette: ten hair colours, one a preset button ("Preset (n)", its tick hidden), and
            // the skin buttons (selectable), each showing its colour on its first child.
            var hero = c as HeroEditor;
            if (hero != null)
            {
                if (hero.hairColours.Length == 0)
                    hero.hairColours = new[] { "1A1A1A", "4B2E1E", "8B5A2B", "D8B25A", "E8D9A8", "B03A2E", "8E8E8E", "F2F2F2", "2E6FD8", "D84FA0" }
                        .Select(Opaque).ToArray();
                for (int i = 0; i < hero.presetColourButtons.Length; i++)
                {
                    hero.presetColourButtons[i].name = "Preset (" + i + ")";
                    hero.presetColourButtons[i].selected.SetActive(false);
                }
                if (hero.skinButtonParent.childCount == 0)
                    foreach (var skin in new[] { "F5D0B0", "E0AC80", "C68642", "8D5524", "5C3A1E" })
                    {
                        var button = Child(hero.skinButtonParent.gameObject, "Skin" + skin);
                        button.AddComponent<UIButtonSelectable>();
                        Child(button, "Colour").AddComponent<UISprite>().color = Opaque(skin);
                    }
                // The look and skin tabs, and the slot tabs (slot 100 + their index), press their slot, as a tab press reaches
                // SlotSelected; they are one group, where a pressed tab is the selected one.
                var slotTabs = hero.transform.Find("SlotTabs") ?? Child(hero.gameObject, "SlotTabs").transform;
                var slotNames = new[] { "Hair", "FacialHair", "Hat", "Eye", "Nose", "Mouth", "Ear", "Costume", "Back", "Hand" };
                foreach (var (tab, slot) in hero.slotTabButtons.Select((tab, i) => (tab, slotNames[i])).Append((hero.lookButton, "Look")).Append((hero.skinButton, "Base")))
                    if (tab.onClick.Count == 0)
                    {
                        var press = new EventDelegate(hero, "SlotSelected");
                        press.parameters[0].value = slot;
                        tab.onClick.Add(press);
                        tab.transform.SetParent(slotTabs, false);
                        tab.selectableButtonRoot = slotTabs;
                    }
                // The part panel's shop button opens the hero gallery on the slot's parts.
                if (hero.partPanel.transform.Find("shopButton") == null)
                    Child(hero.partPanel, "shopButton").AddComponent<UIButton>().onClick.Add(new EventDelegate(hero, "ShopButtonClicked"));
                // The part and look lists are each their own wrap content: their rows are part buttons (each over its border), their other parts lie beside them.
                foreach (var parts in new[] { hero.partScroller, hero.lookScroller })
                if (parts.GetComponentInChildren<HeroPartButton>(true) == null)
                {
                    UnityEngine.Object.DestroyImmediate(parts.wrapContent.gameObject);
                    foreach (var other in parts.transform.Cast<Transform>().ToArray()) other.SetParent(parts.transform.parent, false);
                    parts.wrapContent = parts.gameObject.AddComponent<UIWrapContent>();
                    for (int i = 0; i < 8; i++)
                    {
                        var row = Child(parts.gameObject, "Part" + i);
                        Child(row, "Border").AddComponent<UISprite>();
                        Engine.FillSerializedFields(row.AddComponent<HeroPartButton>(), 1);
                    }
                }
            }
            foreach (var menu in OptionMenus.Where(m => m.Key.StartsWith(c.GetType().Name + ".", StringComparison.Ordinal)))
            {
                var popup = (ButtonPopup)c.GetType().GetField(menu.Key.Split('.')[1]).GetValue(c);
                var words = menu.Value.Split(' ');
                var handler = (MonoBehaviour)(words[0][0] == '.' ? c.GetType().GetField(words[0].Substring(1)).GetValue(c) : UnityEngine.Object.FindObjectOfType(TypeOf(words[0]), true));
                popup.popupButtons = words.Skip(2).Select(title =>
                {
                    var click = new EventDelegate(handler, words[1]);
                    click.parameters[0].value = title;
                    return new PopupButton { title = title, labelKey = title, iconName = "", extendedLabelKey = "", customLabel = "", onClick = click };
                }).ToArray();
            }
            foreach (var field in PrefabFields.Where(e => e.StartsWith(c.GetType().Name + ".", StringComparison.Ordinal)))
            {
                var prefabs = c.transform.Find("prefabs") ?? Child(c.gameObject, "prefabs").transform;
                prefabs.gameObject.SetActive(false);
                var prefab = c.GetType().GetField(field.Substring(field.IndexOf('.') + 1)).GetValue(c);
                (prefab as GameObject ?? ((Component)prefab).gameObject).transform.SetParent(prefabs, false);
            }
            // The messages menu lists the message centre's groups; the home menu's module gallery shows a picture a module (art: blank).
            if (c is UserSettings) ((UserSettings)c).buttonMessagesPopup.isMessagesPopup = true;
            // The type menu offers the kinds of the gallery shown (ButtonPopup.cs:190-221).
            if (c is DesignManager) ((DesignManager)c).searchTypeOptions.isDesignTypePopup = true;
            // The profile's object, by the name that a design's data fetched for it is sent back to (DesignManager.GoToEditor.cs:448).
            if (c is UserSettings) c.gameObject.name = "User Settings";
            // The competition's object, by the name that an entry's data fetched for it is sent back to (DesignManager.GoToEditor.cs:444).
            if (c is Competition) c.gameObject.name = "competition_manager";
            // The zone's banner loading sign shows as the zone opens and is hidden only while it shows (Competition.cs:329, 381-384):
            // it stands under the zone's panel, with the zone's back button (ZoneBackButtonPress, that no code calls: the scene wires it).
            var competition = c as Competition;
            if (competition != null && competition.zonePanel.transform.Find("Button (Back)") == null)
            {
                competition.zone_bannerLoadingIndicator.transform.SetParent(competition.zonePanel.transform, false);
                Child(competition.zonePanel, "Button (Back)").AddComponent<UIButton>().onClick.Add(new EventDelegate(competition.ZoneBackButtonPress));
            }
            foreach (var gallery in c.GetComponentsInChildren<UniflowGallery>(true))
                if (gallery.photoList.Count == 0)
                {
                    gallery.photoList.AddRange(Enumerable.Range(0, 9).Select(i => new Texture2D(4, 4) { name = "Module" + i }));
                    gallery.featuredBorderMaterial = new Material(Shader.Find("Standard"));
                }
            // The game browser's template page: five tiles, one a starter design.
            var games = c as GameBrowser;
            if (games != null && games.templateItems.Length > 5) games.templateItems = games.templateItems.Take(5).ToArray();
            // Its share panel also takes a typed name: the send button shares the game with that user (GameBrowser.ShareGameToUsername).
            if (games != null && games.shareGamePanel.GetComponentInChildren<UIInput>(true) == null)
            {
                var send = new EventDelegate(games, "ShareGameToUsername");
                send.parameters[0].obj = Child(games.shareGamePanel, "Input (Username)", typeof(UIInput));
                Child(games.shareGamePanel, "Button (Send)").AddComponent<UIButton>().onClick.Add(send);
            }
            // Its create panel: typing a title or description sets the create button's state (GameBrowser.InputChanged), and
            // the clickable create button publishes the game.
            if (games != null && games.createGameTitleInput.onChange.Count == 0)
            {
                foreach (var input in new[] { games.createGameTitleInput, games.createGameDescriptionInput }) EventDelegate.Add(input.onChange, games.InputChanged);
                games.createClickableNext.AddComponent<UIButton>().onClick.Add(new EventDelegate(games.CreateGame));
            }
            // A game's avatar is found on its avatar object when the game wakes.
            var game = c as MakerGame;
            // Each game is set to the kind of challenge it makes.
            if (game != null) game.challengeType = game is GameKit ? Challenge.ChallengeType.gameKit : Challenge.ChallengeType.maze;
            if (game != null && game.mazeAvatar != null && game.mazeAvatar.gameObject != game.avatar)
            {
                UnityEngine.Object.DestroyImmediate(game.mazeAvatar.gameObject);
                game.mazeAvatar = null;
            }
            // The two characters of the scene: each is a user of the server's character list, with its dialogue file.
            if (c is IsoWorld) SetCharacter(((IsoWorld)c).missionMakerCharacter, MissionMakerId, "missionMaker");
            // The world's characters stand in the world, under its root, shown and hidden with it (IsoWorld.ToggleVisibility):
            // its mission maker, and the place of the training lab's character there; so do the rocket on the pad and the
            // flight rocket, which IsoWorld.EditRocket clears while the world is hidden, to redraw the design when it is back.
            if (c is IsoWorld)
            {
                ((IsoWorld)c).missionMakerCharacter.transform.SetParent(((IsoWorld)c).isoWorldRoot.transform, false);
                ((IsoWorld)c).RocketPad.transform.SetParent(((IsoWorld)c).isoWorldRoot.transform, false);
                ((IsoWorld)c).RocketFlight.transform.SetParent(((IsoWorld)c).isoWorldRoot.transform, false);
                // The mission maker stands at a place of his own, off the hero's start and the doors' row.
                ((IsoWorld)c).missionMakerCharacter.transform.localPosition = new Vector3(-6, 0, 2);
                // The pad stands at a place of its own too, where the rocket rests again after a launch (Rocketship.Launch).
                ((IsoWorld)c).RocketPad.transform.localPosition = new Vector3(6, 0, 2);
                // The pad's building stands there (its sound's distance, IsoWorld.cs:158), its exit before it: the mission maker's
                // "Not now" walks the hero there (IsoWorld.CancelRocket). Both beside the rocket, which flies off at a launch.
                foreach (var place in new[] { ((IsoWorld)c).buildings[(int)DoorType.rocketPad].transform, ((IsoWorld)c).heroExitRoomTransforms[(int)DoorType.rocketPad] })
                    place.SetParent(((IsoWorld)c).isoWorldRoot.transform, false);
                ((IsoWorld)c).buildings[(int)DoorType.rocketPad].transform.localPosition = ((IsoWorld)c).RocketPad.transform.localPosition;
                ((IsoWorld)c).heroExitRoomTransforms[(int)DoorType.rocketPad].localPosition = ((IsoWorld)c).RocketPad.transform.localPosition + new Vector3(0, 0, -2);
                ((IsoWorld)c).trainingCharacterDefaultTrans.SetParent(((IsoWorld)c).isoWorldRoot.transform, false);
            }
            if (c is MECharacterManager) SetCharacter(((MECharacterManager)c).trainingLabCharacter, TrainingLabId, "trainingLab");
            // The dialogue box's press goes on to the next line (DialogueBoxPressed); its yes and no buttons answer a question.
            var speech = c as MECharacterManager;
            if (speech != null && speech.dialogueYesNoButtons.transform.childCount == 0)
            {
                speech.dialogueBox.AddComponent<UIButton>().onClick.Add(new EventDelegate(speech.DialogueBoxPressed));
                Child(speech.dialogueYesNoButtons, "Button (Yes)").AddComponent<UIButton>().onClick.Add(new EventDelegate(speech.SpeechPositivePressed));
                Child(speech.dialogueYesNoButtons, "Button (No)").AddComponent<UIButton>().onClick.Add(new EventDelegate(speech.SpeechNegativePressed));
            }
            // Each character is clicked as a door of its own to talk: the hero walks to its entrance, before it (the training
            // lab's character, the onboarding's guide, is met elsewhere until the advanced tutorial).
            var lab = (c as MECharacterManager)?.trainingLabCharacter;
            if (lab != null) lab.guide = true;
            foreach (var character in new[] { lab, (c as IsoWorld)?.missionMakerCharacter }.Where(ch => ch != null && ch.GetComponent<DoorEnterTrigger>() == null))
            {
                var talk = character.gameObject.AddComponent<DoorEnterTrigger>();
                talk.doorType = DoorType.MECharacter;
                talk.meCharacter = character;
                talk.entranceTransform = Child(character.gameObject, "entrance").transform;
                talk.entranceTransform.localPosition = new Vector3(0, 0, -2);
                // Its body takes the world's click as a door's does (IsoWorld.IsMouseOverWalkableTerrain: a collider tagged Door on the Hero layer).
                var body = character.gameObject.AddComponent<BoxCollider>();
                body.center = new Vector3(0, 1, 0);
                body.size = new Vector3(1, 2, 1);
                character.tag = "Door";
                character.gameObject.layer = LayerMask.NameToLayer("Hero");
            }
            // The onboarding's intros, one a phase that starts one (Onboarding.StartPhase): the hero walks in, the training
            // lab's character walks up and talks (the world's intro then turns the camera to the world and talks again);
            // where each stands and the camera's aim are blank places.
            var onboarding = c as Onboarding;
            if (onboarding != null && onboarding.locationIntroductions.Length == 0)
                onboarding.locationIntroductions = new[] { Onboarding.Phase.NewUserIntro, Onboarding.Phase.CurriculumIntro,
                    Onboarding.Phase.UnlockWorldIntro, Onboarding.Phase.AdvancedTutorialIntro }.Select(phase => new Onboarding.LocationIntro {
                    phase = phase, character = UnityEngine.Object.FindObjectOfType<MECharacterManager>(true).trainingLabCharacter,
                    stages = ("EnterPlayer,EnterCharacter,StartDialogue" + (phase == Onboarding.Phase.UnlockWorldIntro ? ",TweenCamera,StartDialogue" : ""))
                        .Split(',').Select(s => new Onboarding.LocationIntro.Stage {
                        stageEnum = Enum.Parse<Onboarding.LocationIntro.StageEnum>(s),
                        nextEnum = s == "StartDialogue" ? Onboarding.LocationIntro.Stage.NextEnum.None : Onboarding.LocationIntro.Stage.NextEnum.OnComplete }).ToList(),
                    cameraZoomTrans = Child(onboarding.gameObject, phase + " camera").transform, cameraZoomSize = 10,
                    playerStartTransform = Child(onboarding.gameObject, phase + " hero start").transform, playerEndTransform = Child(onboarding.gameObject, phase + " hero end").transform,
                    characterStartTrans = Child(onboarding.gameObject, phase + " character start").transform, characterEndTrans = Child(onboarding.gameObject, phase + " character end").transform
                    }).ToArray();
            // The guide stands where an intro leaves it, in the world, beside the hero, and takes that place's layer
            // (MECharacterManager.SetCharacterParent): the world click's.
            if (onboarding != null)
                foreach (var intro in onboarding.locationIntroductions)
                {
                    intro.characterEndTrans.gameObject.layer = LayerMask.NameToLayer("Hero");
                    intro.characterEndTrans.localPosition = new Vector3(2, 0, 0);
                }
            // The avatar designer's animations and the recipe of each body type's prefab.
            var designer = c as Controller;
            if (designer != null)
            {
                designer.animatorController = new RuntimeAnimatorController { animationClips = new[] { "Idle", "Walk", "Wave" }.Select(n => new AnimationClip { name = n }).ToArray() };
                foreach (var (prefab, race) in new[] { (designer.man, "HumanMale"), (designer.girl, "HumanFemale"), (designer.troll, "Elven") })
                {
                    var recipe = ScriptableObject.CreateInstance<UMA.UMATextRecipe>();
                    recipe.Save(new UMA.UMAData.UMARecipe { raceName = race }, null);
                    var avatar = prefab.GetComponent<UMA.UMADynamicAvatar>();
                    prefab.tag = "avatar";
                    avatar.umaRecipe = recipe;
                    // The avatar's data, context and generator are made when it is built, not held by the prefab.
                    foreach (var made in new Component[] { avatar.umaData, avatar.context, avatar.umaGenerator }) UnityEngine.Object.DestroyImmediate(made.gameObject);
                    avatar.umaData = null; avatar.context = null; avatar.umaGenerator = null;
                    var feeder = prefab.GetComponent<UMADataFeeder>();
                    UnityEngine.Object.DestroyImmediate(feeder.d.gameObject);
                    feeder.d = null;
                }
                // Its buttons (modes, body types, animations, play) press the designer's handler, one selected at a time in
                // each group; the poser turns the bones of its list, clicked on their targets.
                var refs = ReferenceManagerStart.Instance;
                foreach (var button in new[] { refs.avatarModePanel, refs.avatarGenderPanel, refs.avatarAnimationsPanel, refs.avatarPlayPausePanel }
                    .SelectMany(panel => panel.GetComponentsInChildren<UIButtonSelectable>(true)))
                {
                    button.selectableButtonRoot = button.transform.parent;
                    var press = new EventDelegate(designer, "UIButtonPress");
                    press.parameters[0].value = button.gameObject;
                    button.onClick.Add(press);
                }
                var poser = designer.characterPoser;
                poser.rotatableBoneNames = new List<string> { "Hips", "LowerBack", "Head", "RightFoot" };
                poser.boneTargetPrefab.name = "BoneTarget";
                var held = Child(poser.gameObject, "prefabs");
                held.SetActive(false);
                foreach (var prefab in new[] { poser.boneTargetPrefab, poser.rotationHandlesPrefb })
                {
                    prefab.transform.SetParent(held.transform, false);
                    foreach (var part in prefab.GetComponentsInChildren<Transform>(true)) part.gameObject.layer = LayerMask.NameToLayer("ManipulationControls");
                }
                foreach (Transform axis in poser.rotationHandlesPrefb.transform) axis.localPosition = axis.name == "rotate_x" ? Vector3.right : axis.name == "rotate_y" ? Vector3.up : Vector3.forward;
            }
            // The editor scene's palette and its shape controls.
            var startRefs = c as ReferenceManagerStart;
            if (startRefs != null)
            {
                // The competition zone's info button shows its banner (Competition.GoToInfoPanel), as the zone's opening presses it
                // (Competition.cs:286); it is one of the zone's sort buttons (Competition.cs:466) and stands with them.
                var zone = UnityEngine.Object.FindObjectOfType<Competition>(true);
                if (startRefs.zone_infoPanelButton.onClick.Count == 0)
                    EventDelegate.Add(startRefs.zone_infoPanelButton.onClick, zone.GoToInfoPanel);
                startRefs.zone_infoPanelButton.transform.SetParent(startRefs.competitionSortButtons.transform, false);
                // Its entry button (its flag icon, Competition.cs:275) opens the editor on the user's entry or a new one
                // (Competition.CurrentEntryButtonPressed); the gallery's current entries and hall of fame buttons (DesignManager.cs:77,
                // 464-480), among the zone's sort buttons, list the competition's entries and the judged ones (Competition.GoToCurrentEntries, GoToHallOfFame).
                var designManager = UnityEngine.Object.FindObjectOfType<DesignManager>(true);
                if (designManager.buttonCurrentEntries.onClick.Count == 0)
                {
                    startRefs.currentEntryIcon.gameObject.AddComponent<UIButton>().onClick.Add(new EventDelegate(zone.CurrentEntryButtonPressed));
                    EventDelegate.Add(designManager.buttonCurrentEntries.onClick, zone.GoToCurrentEntries);
                    EventDelegate.Add(designManager.buttonHallOfFame.onClick, zone.GoToHallOfFame);
                    designManager.buttonCurrentEntries.transform.SetParent(startRefs.competitionSortButtons.transform, false);
                    designManager.buttonHallOfFame.transform.SetParent(startRefs.competitionSortButtons.transform, false);
                }
                // The editor's tabs each show their own panel (DesignManager.SetVisibleTab, which also closes a kit item's script editor).
                foreach (var tab in new[] { startRefs.toolsTabButton, startRefs.workspaceTabButton, startRefs.challengeTabButton, startRefs.printerTabButton })
                    if (tab.onClick.Count == 0)
                    {
                        var show = new EventDelegate(designManager, "SetVisibleTab");
                        show.parameters[0].value = tab;
                        tab.onClick.Add(show);
                    }
                // The zone's banner, sort buttons, entry button, countdown, referee and panels show only with the zone (Competition.cs:262, 469-475, 267;
                // EventManager.cs:428-430): they stand under its panel, which its back and the top bar's tabs hide (Competition.cs:251). The
                // entry's description panel shows in the editor, without the zone (DesignManager.FinishGoToEditor.cs:207-208), and stays beside it.
                foreach (var part in new[] { startRefs.bannerPanel, startRefs.competitionSortButtons, startRefs.competitionCountdown,
                    startRefs.zoneUiPanel, startRefs.zoneIsoPanel, startRefs.refereeSpeechBubble.gameObject, startRefs.currentEntryIcon.gameObject })
                    part.transform.SetParent(zone.zonePanel.transform, false);
                // The block-size panel belongs to the voxel editor's tools tab (DesignManager.EditorTabs.cs:88): it stands in the voxel panel,
                // which only the voxel editor shows and leaving the editor hides (ShapeManager.AddShapes.cs:479-485, EventManager.cs:380).
                startRefs.blockSizePanel.transform.SetParent(startRefs.slidePanelVoxel.transform, false);
                // Its slider stands in it, at its start (a block of 1), and sets the block size as it moves (ReferenceManagerStart.SetBlockSize;
                // MazeMaker.cs:264, 320, GameKit.cs:242 set it back).
                startRefs.blockSizeSlider.transform.SetParent(startRefs.blockSizePanel.transform, false);
                startRefs.blockSizeSlider.Set(0, false);
                EventDelegate.Add(startRefs.blockSizeSlider.onChange, startRefs.SetBlockSize);
                // The nine blocker tools are the voxel panel's too (SelectedBlockerMode; the voxel editor, the maze and the kit pick them,
                // DesignManager.FinishGoToEditor.cs:146-162, MazeMaker.cs:244-250, GameKit.cs:1021): they stand in it, one group under one root, so that
                // selecting one deselects the others (UIButtonSelectable.cs:35-38). A press on one is a press in the open panel, which the
                // outside-click handler skips (GenericEventHandler.cs:23-27; here the panel's collider has no extent, a press no hit point).
                var tools = Child(startRefs.slidePanelVoxel.gameObject, "tools");
                var outsideClicks = UnityEngine.Object.FindObjectOfType<GenericEventHandler>(true);
                foreach (var tool in new[] { startRefs.selectableCamera, startRefs.selectableAdd, startRefs.selectableSubtract, startRefs.selectablePaint,
                    startRefs.selectableFillPaint, startRefs.selectableFace, startRefs.selectableBoxAdd, startRefs.selectableBoxSubtract, startRefs.selectableBoxPaint })
                {
                    UnityEngine.Object.DestroyImmediate(tool.selectableButtonRoot.gameObject);
                    tool.selectableButtonRoot = tools.transform;
                    tool.transform.SetParent(tools.transform, false);
                    outsideClicks.buttonsToSkip.Add(tool.gameObject);
                }
                // The add and subtract tools set a stroke's mode by their names (EventManager.cs:939-947: ButtonPlace clears destroy mode, ButtonDestroy sets it),
                // also when the game selects one by its OnClick (DesignManager.FinishGoToEditor.cs:146-151, MazeMaker.cs:533, GameKit.cs:1021): their selection runs that click.
                startRefs.selectableAdd.name = "ButtonPlace";
                startRefs.selectableSubtract.name = "ButtonDestroy";
                foreach (var tool in new[] { startRefs.selectableAdd, startRefs.selectableSubtract })
                    tool.onClickWhenSelecting.Add(new EventDelegate(Button(tool.gameObject, EventManager.enuClickType.SetBlockerMode).OnClick));
                // The palette's swatches stand in a row of their own, which the editor shows and hides.
                if (startRefs.paletteButtons.Length > 0 && startRefs.paletteButtons[0].transform.parent == startRefs.transform)
                {
                    var row = Child(startRefs.gameObject, "palette");
                    foreach (var swatch in startRefs.paletteButtons) swatch.transform.SetParent(row.transform, false);
                }
                // The palette's swatches, each in its own colour.
                var colours = new[] { Color.white, Color.green, Color.blue, Color.red, Color.yellow, Color.cyan, Color.magenta, Color.grey, Color.black };
                for (int i = 0; i < startRefs.paletteButtons.Length; i++)
                    startRefs.paletteButtons[i].GetComponent<Renderer>().sharedMaterial.color = colours[i % colours.Length];
                // The shape and model drawers' grids lay out their items in rows of four.
                startRefs.shape3DInShapePanelGrid.GetComponent<UIGrid>().maxPerLine = 4;
                startRefs.doodlerShapeGrid.GetComponent<UIGrid>().maxPerLine = 4;
                // The avatar designer's attributes button is the first of its mode panel.
                if (startRefs.buttonAttributes.transform.parent != startRefs.avatarModePanel.transform)
                {
                    UnityEngine.Object.DestroyImmediate(startRefs.buttonAttributes);
                    startRefs.buttonAttributes = startRefs.avatarModePanel.transform.Find("ButtonAttributes").gameObject;
                }
                // The avatar designer's animation buttons, each named after the animation it plays.
                if (startRefs.avatarAnimationsPanel.transform.Find("AvatarAnimations") == null)
                {
                    var animations = Child(startRefs.avatarAnimationsPanel, "AvatarAnimations");
                    foreach (var name in new[] { "Idle", "Walk", "Wave" }) Child(animations, name).AddComponent<UIButtonSelectable>();
                }
                // Its body sliders, in one group a body area, each named after the body value it sets.
                if (startRefs.sliderParentObjects.All(p => p.transform.childCount == 0))
                    startRefs.sliderParentObjects = new[] { ("overview", "height,weight"), ("head", "headSize,earsSize"),
                        ("upper body", "armLength,handsSize"), ("lower body", "legsSize,feetSize") }.Select(g =>
                        {
                            var group = Child(startRefs.gameObject, g.Item1);
                            foreach (var name in g.Item2.Split(',')) Child(group, name).AddComponent<UISlider>().value = 0.5f;
                            return group;
                        }).ToArray();
            }
            // The precision tool's tab buttons (size, position, rotation; one selected at a time) and its side panels for
            // size, position and rotation, each its own anchor: hidden, with its inputs, until its tool opens.
            var precision = c as PrecisionToolUIManager;
            if (precision != null)
            {
                var tabs = Child(precision.gameObject, "tabs");
                foreach (PrecisionUIType panel in Enum.GetValues(typeof(PrecisionUIType)))
                {
                    var tab = Child(tabs, panel + " tab").AddComponent<UIButtonSelectable>();
                    tab.selectableButtonRoot = tabs.transform;
                    Engine.FillSerializedFields(tab, 1);
                    precision.tabButtonDict[panel] = tab;
                    var go = new GameObject(panel + " panel");
                    go.transform.SetParent(precision.transform, false);
                    go.SetActive(false);
                    var ui = (PrecisionToolUIBase)go.AddComponent(TypeOf("Precise" + panel + "UI"));
                    ui.anchorRoot = go;
                    Engine.FillSerializedFields(ui, 2);
                    precision.precisionSideUIDict[panel] = ui;
                }
            }
            var dimensions = c as DimensionsManager;
            if (dimensions != null)
            {
                var label = dimensions.GetComponentInChildren<DimensionLabelUI>(true);
                if (label != null) Engine.FillSerializedFields(label.squashDetection.gameObject.AddComponent<TriggerOnSizeThreshold>(), 1);
                // Each label's input shows its text on the label's own UILabel, which it holds.
                foreach (var ui in dimensions.GetComponentsInChildren<SceneUIBase>(true)) ui.uiLabel.transform.SetParent(ui.uiInput.transform, false);
                // The precise size tool's arrows (the scale arrow prefab's buttons), each named as the editor's press handler
                // knows it (DesktopInputManager.cs:1071), are controls: a collider on the controls' layer. The prefab is kept
                // out of the scene, as the shape controls' prefabs are.
                var arrows = dimensions.GetComponentInChildren<ScaleArrowUI>(true);
                arrows?.gameObject.SetActive(false);
                foreach (var (field, side) in new[] { ("_topArrowButton", "Top"), ("_botArrowButton", "Down"), ("_leftArrowButton", "Left"), ("_rightArrowButton", "Right") })
                {
                    var arrow = arrows?.transform.Find(field)?.gameObject;
                    if (arrow == null) continue;
                    arrow.name = "PreciseScale" + side + "Arrow";
                    arrow.layer = LayerMask.NameToLayer("ManipulationControls");
                    arrow.AddComponent<BoxCollider>().size = ControlSize;
                }
            }
            // The editor's camera sits in the scene's 3D UI root, whose scale sets the design's space: a new design's camera
            // (DesignInfo.defaultCameraPosition, a local position) stands at CameraOrbit's first distance, 120, from the centre.
            var splash = c as ReferenceManagerSplash;
            // The hero walks by its own agent and movement (the onboarding and the world find them on it).
            if (splash != null && splash.editorHero.avatarMovement.gameObject != splash.editorHero.gameObject)
            {
                UnityEngine.Object.DestroyImmediate(splash.editorHero.avatarMovement.gameObject);
                UnityEngine.Object.DestroyImmediate(splash.editorHero.navMeshAgent.gameObject);
                splash.editorHero.avatarMovement = splash.editorHero.GetComponent<AvatarMovement>();
                splash.editorHero.navMeshAgent = splash.editorHero.GetComponent<UnityEngine.AI.NavMeshAgent>();
            }
            if (splash != null && splash.editorShapesCamera.transform.parent == splash.transform)
            {
                var root = Child(splash.gameObject, "UI Root (3D)");
                root.transform.localScale = Vector3.one * (120f / DesignInfo.defaultCameraPosition.magnitude);
                splash.editorShapesCamera.transform.SetParent(root.transform, false);
                // Its tween (off until the camera orbit plays it) runs between two points of that root, not of the camera.
                var tween = splash.editorShapesCamera.GetComponent<TweenTransform>();
                tween.enabled = false;
                foreach (var end in new[] { tween.from, tween.to }) end.SetParent(root.transform, false);
                // Its viewport's corners are UI layout, with no source camera here (none is the main one): it draws the whole screen.
                var viewport = splash.editorShapesCamera.GetComponent<UIViewport>();
                UnityEngine.Object.DestroyImmediate(viewport.sourceCamera.gameObject);
                viewport.sourceCamera = null;
                // It is off until an editor opens (EventManager.EnableEditorCameras), so that a click on the world is not taken for one on the canvas (DesktopInputManager.cs:798).
                splash.editorShapesCamera.enabled = false;
            }
            // An orbit camera turns the camera it sits on (its field is left empty in the scene: Awake takes its own).
            foreach (var orbit in c.GetComponentsInChildren<CameraOrbit>(true))
                if (orbit._camera != null && orbit._camera.gameObject != orbit.gameObject) { UnityEngine.Object.DestroyImmediate(orbit._camera.gameObject); orbit._camera = orbit.GetComponent<Camera>(); }
            var editor = c as ShapeManager;
            if (editor != null)
            {
                // The four shape controls and the bend centre are made when first shown; the menu's icons are in the scene,
                // each named as the editor's click handler knows it (DesktopInputManager.cs:1640-1800; boolean, duplicate,
                // bend and capture have no ShapeUIType; the boolean icon's side panel picks subtract or intersect). Each
                // control is a collider on the layer that the editor's press ray meets, with the controls' tag (the made ones
                // take both as they are made); the menu's icons stand beside the menu control (SelectionIconPlace). They are the
                // menu's items, which the editor hides (_menuItemParent, ShapeManager.ManipulationControls.cs:25-27, made only when the scene has
                // none, 530) and the menu control's tap shows (its menuRoot, DesktopInputManager.cs:1654): hidden until then.
                int controls = LayerMask.NameToLayer("ManipulationControls"), placed = 0;
                editor.panelManipulationControl.layer = controls;
                var menu = editor._menuItemParent = new GameObject("menu icons");
                menu.transform.SetParent(editor.transform, false);
                menu.SetActive(false);
                foreach (ShapeUIType type in Enum.GetValues(typeof(ShapeUIType))) editor.cachedShapeUIs[type] = null;
                foreach (var name in new[] { "DeleteIcon", "FlipIcon", "GroupIcon", "MenuBooleanIcon", "DuplicateIcon", "RaiseIcon",
                    "SnappingIcon", "BendIcon", "CaptureIcon", "ShearIcon", "ExtrudeIcon" })
                {
                    var icon = new GameObject(name);
                    icon.transform.SetParent(name == "ShearIcon" || name == "ExtrudeIcon" ? editor.transform : menu.transform, false);
                    foreach (var part in new[] { "Background", "Icon" })
                    {
                        var sprite = new GameObject(part);
                        sprite.transform.SetParent(icon.transform, false);
                        sprite.AddComponent<UISprite>();
                    }
                    Engine.FillSerializedFields(icon.AddComponent<UIButtonSelectable>(), 1);
                    icon.layer = controls;
                    icon.tag = "ManipulationControls";
                    icon.AddComponent<BoxCollider>().size = ControlSize;
                    // Shear on the lower edge, extrude on the left one (not the menu's), the menu's items beside the menu control.
                    var place = icon.AddComponent<SelectionIconPlace>();
                    (place.from, place.to, place.along) = name == "ShearIcon" ? (ShapeUIType.MoveIcon, ShapeUIType.RotateIcon, 0.5f)
                        : (ShapeUIType.MenuIcon, ShapeUIType.MoveIcon, 0.5f);
                    if (icon.transform.parent == menu.transform) place.slot = ++placed;
                    if (Enum.TryParse(name, out ShapeUIType type)) editor.cachedShapeUIs[type] = icon;
                }
                // The shape controls' prefabs (a blank icon each, kept out of the scene): the parts that the editor finds on them.
                var prefabs = new GameObject("shape UI prefabs");
                prefabs.SetActive(false);
                foreach (ShapeUIType type in Enum.GetValues(typeof(ShapeUIType)))
                {
                    var prefab = new GameObject(type.ToString());
                    prefab.transform.SetParent(prefabs.transform, false);
                    foreach (var part in new[] { "Icon", "ForLabelPositioning", "dragOrigin", "Background" })
                        new GameObject(part).transform.SetParent(prefab.transform, false);
                    prefab.transform.GetChild(0).gameObject.AddComponent<UISprite>();
                    var typeComponent = type == ShapeUIType.ScaleIcon ? "ResizeSwap" : type == ShapeUIType.MenuIcon ? "MenuControl" : null;
                    if (typeComponent != null) Engine.FillSerializedFields(prefab.AddComponent(TypeOf(typeComponent)), 1);
                    if (type == ShapeUIType.MenuIcon) prefab.GetComponent<MenuControl>().menuRoot = menu; // the menu's items above
                    Engine.FillSerializedFields(prefab.AddComponent<UIButtonSelectable>(), 1);
                    prefab.AddComponent<BoxCollider>().size = ControlSize;
                    // The four corner controls (ShapeManager.ManipulationControls.cs:548-553) are saved hidden: a copy shows once placed round a selection
                    // (ShapeManager.ManipulationControls.cs:727-729), and one made with no selection (a press on the empty canvas, ShapeManager.AddShapes.cs:676-683) stays hidden.
                    if (type == ShapeUIType.MenuIcon || type == ShapeUIType.MoveIcon || type == ShapeUIType.RotateIcon || type == ShapeUIType.ScaleIcon)
                    {
                        prefab.AddComponent<SelectionIconPlace>().corner = true;
                        prefab.SetActive(false);
                    }
                    editor.shapeUIPrefabs[type] = prefab;
                }
                // Extrude goes with the selection's controls, which the editor shows and hides (ShapeManager.ManipulationControls.cs:20-47, the menu control at
                // 288-292) without it: it stands on the menu control (its edge's first end), a child of that prefab that each made menu control holds.
                editor.cachedShapeUIs[ShapeUIType.ExtrudeIcon].transform.SetParent(editor.shapeUIPrefabs[ShapeUIType.MenuIcon].transform, false);
                editor.cachedShapeUIs[ShapeUIType.ExtrudeIcon] = null;
                // The rotation tool's handles (a prefab, copied when first shown): one an axis and a free one, each a control
                // named as the editor's press handler knows it (DesktopInputManager.cs:1166-1200), each a ring round its axis, the free one round the diagonal.
                // The handler, at the selection's centre, is scaled so that 20 units are at least half the selection's diagonal
                // (ShapeManager.ManipulationControls.cs:707): the axis rings have a radius of 25, outside the selection, the free one 33, outside them. However the
                // handler is turned, each ring shows a curve (a line when seen edge-on) that the others, in other planes, cross at a few points
                // only, and that an icon covers only in part: each has spots where a press meets it alone.
                var handler = editor.rotationHandlePrefab.AddComponent<RotationHandler>();
                Engine.FillSerializedFields(handler, 1);
                foreach (RotationHandlerType axis in Enum.GetValues(typeof(RotationHandlerType)))
                {
                    var handle = Child(editor.rotationHandlePrefab, "rotate_" + axis.ToString().ToLower());
                    handle.layer = controls;
                    handle.AddComponent<MeshCollider>().sharedMesh = Ring(axis == RotationHandlerType.X ? Vector3.right : axis == RotationHandlerType.Y ? Vector3.up
                        : axis == RotationHandlerType.Z ? Vector3.forward : Vector3.one.normalized, axis == RotationHandlerType.Free ? 33 : 25);
                    handler.rotationHandleAxis[axis] = new GameObjectList { gameobjects = { handle } };
                }
                // A free drag turns by the mouse's move times this curve's value at the controls' scale (ShapeManager.RotateAndExtrude.cs:755):
                // a plain 3 degrees a unit, as an axis drag turns (180 degrees over 60 units).
                editor.freeRotateSpeedCurveByScalar = new AnimationCurve(new Keyframe(0, 3));
            }
            // The drawer's draw button opens the shape drawer.
            var shapes = c as ShapePanelManager;
            if (shapes != null && shapes.drawButton != null) EventDelegate.Add(shapes.drawButton.onClick, () => shapes.OnDrawButtonClicked());
            // Its category button shows the category panel and opens its list (both toggles); the list's button prefab is kept
            // out of the scene, its new shapes' count and delete button shrunk to nothing until the list shows them.
            if (shapes != null && shapes.transform.Find("ButtonCategories") == null)
            {
                var list = shapes.categoryRootPanel.GetComponent<FoldOutList>();
                var button = Child(shapes.gameObject, "ButtonCategories");
                Button(button, EventManager.enuClickType.EnableOrDisableObject).objectToUse = shapes.categoryRootPanel;
                button.AddComponent<UIButton>().onClick.Add(new EventDelegate(list, "OpenList"));
                var held = Child(shapes.gameObject, "prefabs");
                held.SetActive(false);
                list.buttonPrefab.transform.SetParent(held.transform, false);
                foreach (Transform part in list.buttonPrefab.transform) part.localScale = Vector3.zero;
            }
            // Its clear, undo and redo buttons (each under its shield) clear the design and take a step back and forth.
            if (shapes != null)
                foreach (var (shield, name, click) in new[] { (shapes.clearButtonShield, "ButtonClear", EventManager.enuClickType.ClearAll),
                    (shapes.undoButtonShield, "ButtonUndo", EventManager.enuClickType.Undo), (shapes.redoButtonShield, "ButtonRedo", EventManager.enuClickType.Redo) })
                    if (shield != null && shield.transform.parent == shapes.transform)
                    {
                        var button = Child(shapes.gameObject, name);
                        Button(button, click);
                        shield.transform.SetParent(button.transform, false);
                    }
            // The voxel drawer's category button opens and closes its category panel, which holds a tab a voxel category of
            // the user's (UserSettings.internalCategoriesVoxel, the ones without packs): a tab's click shows its category.
            var voxels = c as VoxelPanelManager;
            if (voxels != null && voxels.transform.Find("ButtonCategories") == null)
            {
                Button(Child(voxels.gameObject, "ButtonCategories"), EventManager.enuClickType.EnableOrDisableObject).objectToUse = voxels.categoryRootPanel;
                foreach (var category in VoxelCategories)
                {
                    var tab = new EventDelegate(voxels, "UserCategoryChanged");
                    tab.parameters[0].value = category;
                    Child(voxels.categoryRootPanel, "Tab " + category).AddComponent<UIButton>().onClick.Add(tab);
                }
            }
            // The doodler: its painter's tube materials, and DoodlerIO over that painter, beside it and awake from the scene's start: the
            // model drawer is filled when the editor first opens, before the doodler object shows (DesignManager.GoToEditor.cs:509, PopulateAssets.cs:631).
            var editorRefs = c as ReferenceManagerEditor;
            if (editorRefs != null && editorRefs.doodlerPainter != null && editorRefs.doodlerObject != null)
            {
                var painter = editorRefs.doodlerPainter;
                if (painter.material == null) painter.material = new Material(Shader.Find("Standard")) { name = "Tube" };
                if (painter.selectedMaterial == null) painter.selectedMaterial = new Material(Shader.Find("Standard")) { name = "Selected tube" };
                (painter.GetComponent<DoodlerIO>() ?? painter.gameObject.AddComponent<DoodlerIO>()).painter = painter;
                // It paints what the editor camera sees on the base model (its layer), and the doodler's touch input
                // (BasicTouch) is on the doodler object.
                if (ReferenceManagerSplash.Instance != null) painter.cam = ReferenceManagerSplash.Instance.editorShapesCamera;
                painter.mainObjectLayerMask = 1 << LayerMask.NameToLayer("SaveOptionLayer");
                if (editorRefs.doodlerObject.GetComponent<BasicTouch>() == null) Engine.FillSerializedFields(editorRefs.doodlerObject.AddComponent<BasicTouch>(), 1);
                // Its base models, one a model drawer item (PopulateAssets.PopulateModels), by the icon names that LoadModel knows.
                if (painter.iconNames.Length == 0)
                    painter.iconNames = new[] { "octo_icon", "cone_icon", "cube_icon", "luggageTag_icon", "plaque_icon", "bearing_icon", "doll_icon",
                        "elephant_icon", "elf_head_icon", "moai_icon", "neko_icon", "squirrel_icon", "treefrog_icon" };
            }
            // The model drawer's item asks whether to clear the doodles and swaps the model that its own icon names.
            var assets = c as PopulateAssets;
            if (assets != null && assets.modelInModelPanelPrefab.GetComponent<EventManager>() == null)
                Button(assets.modelInModelPanelPrefab, EventManager.enuClickType.SwapDoodlerModels).objectToUse = assets.modelInModelPanelPrefab;
            // The voxel world's hitbox: a box on the shapes' layer where the volume first stands (as large as a volume may grow,
            // 256 blocks a side), that a click on the world meets; a child of the volume, it is hidden with the voxel world.
            if (editorRefs != null && !(editorRefs.hitboxCollider is BoxCollider))
            {
                // Its blocks are 1 unit a side: a volume of 80 fills the view of the blocker camera, 55 units away.
                var volume = editorRefs.voxelObject.GetComponent<PicaVoxel.Volume>();
                volume.VoxelSize = 1f;
                var hitbox = editorRefs.hitboxCollider.gameObject;
                UnityEngine.Object.DestroyImmediate(editorRefs.hitboxCollider);
                hitbox.name = "Hitbox";
                hitbox.layer = LayerMask.NameToLayer("Shapes");
                var box = hitbox.AddComponent<BoxCollider>();
                box.size = Vector3.one * 256 * volume.VoxelSize;
                box.center = volume.transform.position + box.size / 2 - hitbox.transform.position;
                editorRefs.hitboxCollider = box;
                // It stands centred over the world's origin, its top (z grows downward) at the ground: a maze's hero starts there (MazeMaker.cs:1561).
                volume.transform.position = new Vector3(-volume.XSize / 2f, -volume.YSize / 2f, -volume.ZSize) * volume.VoxelSize;
                hitbox.transform.SetParent(volume.transform, true);
            }
            // The printer connection popup's list step holds the printers' grid in its scroll view, the refresh button (which
            // searches) and the search's progress bar in its own panel; the connection button opens the popup with its contents.
            var printers = c as PrinterManager;
            if (printers != null && printers.printerButtonGrid.parent == printers.transform)
            {
                var list = printers.phoneConnectionStep4Contents;
                list.transform.SetParent(printers.phoneConnectionPopup.transform, false);
                var view = Child(list, "Scroll View");
                view.AddComponent<UIPanel>();
                view.AddComponent<UIScrollView>();
                printers.printerButtonGrid.SetParent(view.transform, false);
                printers.phonePrinterListProgressBar.transform.SetParent(Child(list, "Progress").transform, false);
                foreach (var part in new Component[] { printers.refreshPrinterListButton, printers.noPrintersFoundLabel, printers.printersFoundLabel }) part.transform.SetParent(list.transform, false);
                EventDelegate.Add(printers.refreshPrinterListButton.onClick, printers.OnRefreshPrinterListButtonPressed);
                EventDelegate.Add(printers.phoneButtonConnection.GetComponent<UIButton>().onClick, () => { printers.phoneConnectionPopup.SetActive(true); printers.OnShowConnectionContents(); });
            }
            // The voxel volume, which the image maker finds by its name (ProductCreator.cs:1702).
            if (editorRefs != null && editorRefs.voxelObject != null) editorRefs.voxelObject.name = "PicaVoxel Volume";
            foreach (var field in LeftEmpty.Where(e => e.StartsWith(c.GetType().Name + ".", StringComparison.Ordinal)))
                c.GetType().GetField(field.Substring(field.IndexOf('.') + 1)).SetValue(c, null);
            // The gallery's tiles, each with its click handler, lie under its wrap content.
            var designs = c as DesignManager;
            if (designs != null && designs.wrapContent.transform.childCount == 0)
                for (int i = 0; i < GalleryTiles; i++)
                {
                    var tile = new GameObject("BrowserItem" + i);
                    tile.transform.SetParent(designs.wrapContent.transform, false);
                    Engine.FillSerializedFields(tile.AddComponent<BrowserItemClick>(), 1);
                }
            // The material (matcap) buttons: the first, with no texture, is the plain material; each other shows its
            // matcap (art: blank textures).
            if (designs != null && (designs.matcapTextures == null || designs.matcapTextures.Length == 0))
            {
                designs.matcapTextures = new Texture[4];
                designs.matcapButtons = new UIButtonSelectable[4];
                for (int i = 0; i < 4; i++)
                {
                    designs.matcapTextures[i] = new Texture2D(4, 4) { name = "Matcap" + i };
                    var button = Child(designs.gameObject, "Matcap" + i);
                    designs.matcapButtons[i] = button.AddComponent<UIButtonSelectable>();
                    Engine.FillSerializedFields(designs.matcapButtons[i], 1);
                    if (i > 0) Child(button, "Texture").AddComponent<UITexture>().mainTexture = designs.matcapTextures[i];
                }
            }
            // The design page's buttons: the author's picture opens the user popup, whose follow button follows
            // or unfollows; the more menu holds the report button.
            var page = c as SelectedGalleryItem;
            if (page != null && page.authorPicture.GetComponent<EventManager>() == null)
            {
                Button(page.authorPicture.gameObject, EventManager.enuClickType.ShowUserPopup).objectToUse = PopupManager.Instance.userPopup;
                Button(Child(page.moreButtonPopout.gameObject, "Button (ReportDesign)"), EventManager.enuClickType.ShowTextInputPopup);
                // Its delete button asks, then deletes the user's own design (DesignManager.DeleteDesignByUserRequest).
                Button(page.deleteButton, EventManager.enuClickType.DeleteDesign);
                // Its save button downloads the design's STL (EventManager.ShowExportPopup: the export right, or the key popup).
                Button(page.saveButton, EventManager.enuClickType.SaveToDisk);
                // Its back button closes it, back where it was opened from (BackButtonPressed: a message's row, SelectedGalleryItem.cs:585-598).
                page.backButton.AddComponent<UIButton>().onClick.Add(new EventDelegate(page.BackButtonPressed));
            }
            // The page's comment input and list stand in its comments panel, which comments switched off hide (SelectedGalleryItem.cs:651).
            if (page != null && page.commentInput.transform.parent != page.commentsAvailablePanel.transform)
                foreach (var part in new Component[] { page.commentInput, page.commentList }) part.transform.SetParent(page.commentsAvailablePanel.transform, false);
            // A comment row's delete and edit buttons hand the page their row (DeleteComment takes a child of it, a copy's own);
            // the delete asks first, in the page's confirm panel: its yes deletes, its no keeps the comment.
            var commentRow = page != null ? page.commentList.commentPrefab.GetComponent<Comment>() : null;
            if (commentRow != null && commentRow.deleteButton.onClick.Count == 0)
            {
                var delete = new EventDelegate(page, "DeleteComment");
                delete.parameters[0].obj = commentRow.deleteButton.gameObject;
                commentRow.deleteButton.onClick.Add(delete);
                var edit = new EventDelegate(page, "EditExistingComment");
                edit.parameters[0].obj = commentRow;
                commentRow.editButton.onClick.Add(edit);
                Child(page.deleteCommentConfirmPanel, "Button (Yes)").AddComponent<UIButton>().onClick.Add(new EventDelegate(page, "DeleteCommentConfirmed"));
                Child(page.deleteCommentConfirmPanel, "Button (No)").AddComponent<UIButton>().onClick.Add(new EventDelegate(page, "DeleteCommentCanceled"));
            }
            // The comment input's suggestion panel holds its grid of up to five of the share panels' user buttons (each pressed on its
            // own object); the input's change and submit (Return) reach it.
            var suggest = page != null ? page.commentInput.GetComponent<SuggestionInput>() : null;
            if (suggest != null && suggest.maxSuggestions == 0)
            {
                UnityEngine.Object.DestroyImmediate(suggest.suggestionButtonPrefab);
                suggest.suggestionButtonPrefab = UnityEngine.Object.FindObjectOfType<ChallengeBrowser>(true).shareChallengeUserButtonPrefab;
                suggest.suggestionButtonPrefab.AddComponent<UIButton>();
                suggest.suggestionGrid.transform.SetParent(suggest.suggestionPanel.transform, false);
                suggest.maxSuggestions = 5;
                EventDelegate.Add(page.commentInput.onChange, suggest.OnValueChanged);
                EventDelegate.Add(page.commentInput.onSubmit, suggest.OnSubmit);
            }
            // The page's customise and edit buttons, named as a design load's receiver is checked (DesignManager.RetryLoadingDesign).
            if (page != null) page.customiseButtonSmall.name = "Button (Customise)";
            if (page != null) page.editButton.name = "Button (Edit)";
            // The page's edit button opens the design in its editor.
            if (page != null && page.editButton.GetComponent<UIButton>().onClick.Count == 0) EventDelegate.Add(page.editButton.GetComponent<UIButton>().onClick, page.OpenDesign);
            // The page's others button (a remix of a remix) shows who edited the design in the attribution panel.
            if (page != null && page.othersButton.GetComponent<UIButton>().onClick.Count == 0) EventDelegate.Add(page.othersButton.GetComponent<UIButton>().onClick, page.ShowAttribution);
            // The page's token button opens its buy panel (SelectedGalleryItem.cs:972), whose yes button, in it, buys the design
            // (PurchaseDesignFromGallery) and whose close button hides it (SelectedGalleryItem.cs:1008-1021).
            if (page != null && page.costButton.GetComponent<UIButton>() == null)
            {
                page.costButton.AddComponent<UIButton>().onClick.Add(new EventDelegate(page, "TokenPressed"));
                page.buyDesignYesButton.transform.SetParent(page.buyDesignPanel.transform, false);
                page.buyDesignYesButton.AddComponent<UIButton>().onClick.Add(new EventDelegate(page, "PurchaseDesignFromGallery"));
                page.buyDesignCloseButton.transform.SetParent(page.buyDesignPanel.transform, false);
                Button(page.buyDesignCloseButton, EventManager.enuClickType.EnableOrDisableObject).objectToUse = page.buyDesignPanel;
            }
            var popups = c as PopupManager;
            if (popups != null && popups.reportDesignPrefab.GetComponent<ReportPopup>() == null)
            {
                Button(Child(popups.userPopup, "Button (Follow)"), EventManager.enuClickType.FollowOrUnfollowUser);
                var report = popups.reportDesignPrefab.AddComponent<ReportPopup>();
                Engine.FillSerializedFields(report);
                report.optionsScreen.buttonNext.AddComponent<UIButton>();
                report.optionsScreen.buttonNext.AddComponent<UIButtonScale>();
                // Its three options pick themselves (with their background and label, which names them), Next goes on to the
                // screen the option leads to (hidden until then), and each of those screens' Ok button ends that screen.
                var options = report.optionsScreen;
                for (int i = 0; i < 3; i++)
                {
                    var option = Child(options.gameObject, "Option" + (i + 1));
                    var pick = new EventDelegate(options, "OnOptionSelect");
                    pick.parameters[0].obj = option;
                    pick.parameters[1].obj = options.optionsBackground[i];
                    pick.parameters[2].obj = options.optionsLabel[i];
                    options.optionsLabel[i].text = new[] { "ReportOptionDontLike", "ReportOptionTooHard", "ReportOptionInappropriate" }[i];
                    option.AddComponent<UIButton>().onClick.Add(pick);
                }
                options.buttonNext.GetComponent<UIButton>().onClick.Add(new EventDelegate(options, "OnNextButtonClick"));
                foreach (var screen in new MonoBehaviour[] { report.messageIconScreen, report.messageOnlyScreen, report.emailInputScreen })
                {
                    screen.gameObject.SetActive(false);
                    Child(screen.gameObject, "Button (Ok)").AddComponent<UIButton>().onClick.Add(new EventDelegate(screen, "OnOkButtonClick"));
                }
            }
            // The details popup's inputs show their text on a label.
            if (popups != null) foreach (var input in popups.editDetailsPrefab.GetComponentsInChildren<UIInput>(true)) Engine.FillSerializedFields(input, 1);
            // The info, yes/no and key popups' left, right and centre buttons answer through the popup's own handlers (EventManager.ClosePopup);
            // their "don't ask again" toggle shows only when asked for.
            if (popups != null)
                foreach (var popup in new[] { popups.popupInfoPrefab, popups.popupInfo2RowPrefab, popups.needKeyPopup, popups.popupYesNoWithoutHeaderPrefab,
                    popups.yesNoStudentPrefab, popups.popupForEducatorsPrefab }.Select(p => p.GetComponent<SimplePopup>()))
                    foreach (var (button, side) in new[] { (popup.buttonLeft, "Left"), (popup.buttonRight, "Right"), (popup.buttonCenter, "Center") })
                        if (button.GetComponent<EventManager>() == null)
                        {
                            button.name = "Button (" + side + ")";
                            Button(button.gameObject, EventManager.enuClickType.ClosePopup).objectToUse = popup.gameObject;
                            popup.toggle.gameObject.SetActive(false);
                        }
            // The sync popup's heroes are heroes as the scene's are: their slots, and their model a child with a skinned renderer.
            if (popups != null)
                foreach (var shown in popups.syncUserPopup.GetComponent<PopupSyncUser>().heroes.Where(h => h.baseModelTransform == null))
                {
                    Engine.FillSerializedFields(shown, 1);
                    AddSceneComponents(shown);
                }
            // The key popup asks yes (a key) or no: it has no centre button.
            if (popups != null) popups.needKeyPopup.GetComponent<SimplePopup>().buttonCenter.gameObject.SetActive(false);
            // The notification types that the in-app banner shows, the message centre's groups (group 0:
            // comments), its list's rows and the selected group's rows.
            var notifications = c as NotificationsManager;
            if (notifications != null && notifications.notificationTypes.Length == 0)
            {
                notifications.notificationTypes = new[] { "competition", "comment", "liked", "featured", "user_mention", "design_hot", "design_hot_school",
                    "new_followed_design", "comment_multiple", "liked_multiple", "mesh_uploaded", "mesh_ready", "message", "direct_message", "graphics_change",
                    "set_password", "tokens", "in_school_prompt", "teacher_challenge", "challenge_pass", "challenge_fail", "challenge_feedback", "challenge_share",
                    "game_share", "prompt_to_review", "design_stl_ready", "design_zip_ready", "auto_update", "makers_promise", "stl_on_server" }
                    .Select(t => new NotificationType { typeName = t }).ToArray();
                for (int i = 0; i < GalleryTiles; i++)
                    Engine.FillSerializedFields(Child(notifications.messageScroller.wrapContent.gameObject, "Message" + i).AddComponent<NotificationDisplay>(), 1);
                // The selected group's items, a row each; a comment's like and dislike icons are outlined until rated (solid).
                for (int i = 0; i < GalleryTiles; i++)
                {
                    var item = Child(notifications.messageScroller.selectedMessageScroll.wrapContent.gameObject, "Item" + i).AddComponent<SelectedNotificationDisplay>();
                    Engine.FillSerializedFields(item, 1);
                    item.likeSprite.spriteName = "likeOutline";
                    item.dislikeSprite.spriteName = "dislikeOutline";
                }
                // The list stands in the profile's messages page (UserSettings.OnShowMessagesClicked fills it as the page shows).
                notifications.messageScroller.transform.SetParent(UnityEngine.Object.FindObjectOfType<UserSettings>(true).messagesPanel.transform, false);
                notifications.notificationGroupMetaInfos = new[] { "Comments", "CyneRa", "Replies" }.Select(g => new NotificationGroupMetaInfo { name = g, labelKey = "" }).ToArray();
                // The in-app banner's click opens what it tells of (OnInAppNotificationClicked: nothing else calls it).
                notifications.inAppNotificationObject.AddComponent<UIButton>().onClick.Add(new EventDelegate(notifications, "OnInAppNotificationClicked"));
            }
            // A button popup's entries are copies of its button prefab: an NGUI button with an icon, an inner sprite and a label.
            foreach (var popup in c.GetComponentsInChildren<ButtonPopup>(true))
                if (popup.popupButtonPrefab != null && popup.popupButtonPrefab.GetComponent<UIButton>() == null)
                {
                    popup.popupButtonPrefab.AddComponent<UIButton>();
                    Child(popup.popupButtonPrefab, "icon").AddComponent<UISprite>();
                    Child(popup.popupButtonPrefab, "inner").AddComponent<UISprite>();
                    Child(popup.popupButtonPrefab, "label").AddComponent<UILabel>();
                }
            // The news modal's items (news item prefab copies) go into a grid inside a scroll view.
            var news = c as NewsManager;
            if (news != null && news.newsItemGrid.GetComponent<UIGrid>() == null)
            {
                var view = Child(news.newsModal, "ScrollView");
                view.AddComponent<UIPanel>();
                view.AddComponent<UIScrollView>();
                news.newsItemGrid.transform.SetParent(view.transform, false);
                news.newsItemGrid.AddComponent<UIGrid>();
                news.newsScrollBar.AddComponent<UIScrollBar>();
                Engine.FillSerializedFields(news.newsItemPrefab.AddComponent<NewsItem>(), 1);
            }
            // The game maker lists the scene's games, the maze first; a game kit runs each script command with its asset.
            var maker = c as GameMaker;
            if (maker != null)
            {
                maker.games = new MakerGame[] { UnityEngine.Object.FindObjectOfType<MazeMaker>(true), UnityEngine.Object.FindObjectOfType<GameKit>(true) };
                // The rating panel's five stars, each named by its star count (GameMaker.RateStarPressed).
                maker.rateGameStars = Enumerable.Range(0, 5).Select(i => i < maker.rateGameStars.Length ? maker.rateGameStars[i] : Child(maker.rateGamePanel, "star").AddComponent<UISprite>()).ToArray();
                for (int i = 0; i < 5; i++) maker.rateGameStars[i].name = (i + 1).ToString();
                // The game browser's game kit button opens it on the game kit (the game door opens it on the maze).
                var kitButton = Child(maker.gameBrowserPanel, "Button (GameKit)").AddComponent<UIButton>();
                kitButton.onClick.Add(new EventDelegate(maker, "OpenGameBrowser"));
                kitButton.onClick[0].parameters[0].value = maker.games[1];
            }
            // The maze's end marker, that the hero's sweep meets by name (MazeAvatar.cs:407).
            if (c is MazeMaker) ((MazeMaker)c).itemPrefabs[1].name = "EndMarker";
            // The maze's portal pairs' colours (MazeMaker.cs:1245), plain ones; its item prefabs, no scene objects, only copied.
            var mazeItems = c as MazeMaker;
            if (mazeItems != null && mazeItems.portalColours.Length == 0)
            {
                mazeItems.portalColours = new[] { Color.cyan, Color.magenta, Color.yellow, Color.green, Color.red };
                var held = Child(mazeItems.gameObject, "prefabs");
                held.SetActive(false);
                foreach (var prefab in mazeItems.itemPrefabs) prefab.transform.SetParent(held.transform, false);
                // A portal: over its cell a block-high trigger, tagged Portal and named by its pair (MazeMaker.cs:1241), that the hero's
                // sweep (its pickup sends him to the pair, ItemPickup.cs:47) and a walking zombie meet (Zombie.cs:68); its particles take its pair's colour.
                GameObject portal = mazeItems.itemPrefabs[(int)DataModel.ItemType.Portal];
                portal.tag = "Portal";
                portal.AddComponent<BoxCollider>().center = new Vector3(0, 0, -1);
                portal.AddComponent<ItemPickup>().itemType = DataModel.ItemType.Portal;
                var glow = Child(portal, "particles").AddComponent<ParticleSystem>();
                var flash = Child(portal, "activation").AddComponent<ParticleSystem>();
                var effect = portal.AddComponent<Portal>();
                effect.particleSystems = new[] { glow };
                effect.particleRenderers = new Renderer[] { glow.gameObject.AddComponent<MeshRenderer>() };
                effect.particleRenderers[0].sharedMaterial = new Material(Shader.Find("Standard"));
                effect.activationParticle = flash;
                effect.allParticleSystems = new[] { glow };
                // A single and an infinite jump: over its cell, as a portal, a trigger that the hero's sweep meets (its pickup gives him
                // his jumps, ItemPickup.cs:25-40); the jump button holds its icon, its counts and its prompt; the reset button restarts a run.
                foreach (var jump in new[] { DataModel.ItemType.SingleJump, DataModel.ItemType.InfiniteJump })
                {
                    mazeItems.itemPrefabs[(int)jump].AddComponent<BoxCollider>().center = new Vector3(0, 0, -0.5f);
                    mazeItems.itemPrefabs[(int)jump].AddComponent<ItemPickup>().itemType = jump;
                }
                foreach (var part in new Component[] { mazeItems.jumpIconTexture, mazeItems.jumpCountCircle.transform, mazeItems.jumpCountLabel,
                    mazeItems.jumpCountInfinite.transform, mazeItems.jumpSpacePrompt.transform })
                    part.transform.SetParent(mazeItems.jumpButton.transform, false);
                mazeItems.resetButton.AddComponent<UIButton>().onClick.Add(new EventDelegate(mazeItems.RestartMaze));
                // A zombie stands upright (z grows downward), looking along the floor (toward -y) for the hero on the Default layer; its
                // model, animated, keeps the volume's axes (a holder turns it back), so that it looks down for the ground and at its feet
                // for a wall (Zombie.cs:93-94) and turns round about the upright (Flip); its body (tagged Zombie, Zombie.cs:58) stands
                // over its feet, clear of the ray it looks along from them.
                GameObject zombie = mazeItems.itemPrefabs[(int)DataModel.ItemType.Zombie];
                zombie.transform.rotation = Quaternion.LookRotation(Vector3.down, Vector3.back);
                var walker = Walker(zombie);
                var holder = Child(zombie, "holder");
                holder.transform.localRotation = Quaternion.Inverse(zombie.transform.rotation);
                walker.model.transform.SetParent(holder.transform, false);
                var body = walker.model.AddComponent<BoxCollider>();
                (body.center, body.size, body.tag) = (new Vector3(0, 0, -0.5f), new Vector3(0.6f, 0.6f, 0.8f), "Zombie");
                walker.senselayerMask = 1 << LayerMask.NameToLayer("Default");
                // The hero that it meets is tagged Hero (Zombie.cs:45, 82).
                mazeItems.avatar.GetComponent<Hero>().baseModelTransform.tag = "Hero";
            }
            var kit = c as GameKit;
            if (kit != null)
            {
                kit.commandDictionary = new CommandDictionary();
                // One end panel under two names, as the maze's endGameUiPanel: a timed finish shows it as endGameUiPanel, a win or a loss
                // as endGamePanel (GameKit.cs:1295, 2093), each close hides it (:1305, 1329); its close button closes it (CloseEndGameUi),
                // its restart button plays the game again (RestartGame).
                if (kit.endGameUiPanel != kit.endGamePanel) UnityEngine.Object.DestroyImmediate(kit.endGameUiPanel);
                kit.endGameUiPanel = kit.endGamePanel;
                Child(kit.endGamePanel, "Button (Close)").AddComponent<UIButton>().onClick.Add(new EventDelegate(kit.CloseEndGameUi));
                Child(kit.endGamePanel, "Button (Restart)").AddComponent<UIButton>().onClick.Add(new EventDelegate(kit.RestartGame));
                foreach (var command in new[] { "Add Points:AddScore", "Win Game:WinGame", "Lose Game:LoseGame", "Hide:CommandHide", "Reveal:CommandReveal",
                    "Move By:CommandMove", "Show Quiz Question:CommandShowQuizQuestion", "Display Challenge:CommandDisplayChallenge", "Go To Challenge:CommandGotoChallenge",
                    "Display Design:CommandDisplayDesign", "New Design:CommandNewDesign", "Destroy Colour:DestroyColour", "Say:Say", "Display Image:DisplayImage" })
                    kit.commandDictionary.Add(command.Split(':')[0], (CommandInvoke)ScriptableObject.CreateInstance(TypeOf(command.Split(':')[1])));
                // Its item prefabs, one an item type, each turning its model (a child); its avatar item is animated.
                if (kit.itemPrefabs.Length <= (int)DataModel.ItemType.DESIGN_TIMER)
                    kit.itemPrefabs = Enumerable.Range(0, (int)DataModel.ItemType.DESIGN_TIMER + 1).Select(i => i < kit.itemPrefabs.Length ? kit.itemPrefabs[i] : Child(kit.gameObject, "itemPrefabs" + i)).ToArray();
                foreach (var prefab in kit.itemPrefabs.Where(p => p.transform.Find("model") == null)) Child(prefab, "model");
                // They are only copied, no scene objects, as the maze's; its zombie stands still (Zombie.Update acts in a maze), but the
                // game's end stops it and its restart resets it (GameKit.StopZombies, ResetZombies).
                if (kit.itemPrefabs[(int)DataModel.ItemType.Zombie].GetComponent<Zombie>() == null)
                {
                    var kitHeld = Child(kit.gameObject, "prefabs");
                    kitHeld.SetActive(false);
                    foreach (var prefab in kit.itemPrefabs) prefab.transform.SetParent(kitHeld.transform, false);
                    Walker(kit.itemPrefabs[(int)DataModel.ItemType.Zombie]);
                }
                if (kit.itemPrefabs[(int)DataModel.ItemType.DESIGN_AVATAR].GetComponent<Animator>() == null) kit.itemPrefabs[(int)DataModel.ItemType.DESIGN_AVATAR].AddComponent<Animator>();
                // Its items stand on their block, a block high: the hero's sweep meets them.
                foreach (var prefab in kit.itemPrefabs.Skip((int)DataModel.ItemType.DESIGN_BUTTON).Where(p => p.GetComponent<Collider>() == null))
                    prefab.AddComponent<BoxCollider>().center = new Vector3(0, 0, -0.5f);
                // Its item bar, the maze's too (both makers read the same buttons, GetPlacingItemType, and show the same shields): the editor's
                // buttons of the start, the end, the maze's blocks and items and the kit's items, each over its icon.
                var refs = UnityEngine.Object.FindObjectOfType<ReferenceManagerStart>(true);
                var mazeMaker = UnityEngine.Object.FindObjectOfType<MazeMaker>(true);
                mazeMaker.itemButtonParent = kit.itemButtonParent;
                mazeMaker.itemSelectedShields = kit.itemSelectedShields;
                mazeMaker.boxAddShield = kit.boxAddShield;
                // The bar is the one handler that the games ask to show their items (ShowCorrectButtons), each button with the item type
                // that the makers' GetPlacingItemType gives it, the scroll view over its drag collider: the maze's 12 types, the kit's those it
                // draws and plays (UpdateMazeData): the start, the end, the zombie, the jumps and its own items. It shows in a game's
                // editor alone (SwitchVoxelPanel, a panel that starts hidden).
                var mazeTypes = new[] { DataModel.ItemType.StartPoint, DataModel.ItemType.EndPoint, DataModel.ItemType.Ice, DataModel.ItemType.Lava, DataModel.ItemType.Grass,
                    DataModel.ItemType.Brick, DataModel.ItemType.Stone, DataModel.ItemType.Wood, DataModel.ItemType.Portal, DataModel.ItemType.Zombie,
                    DataModel.ItemType.SingleJump, DataModel.ItemType.InfiniteJump };
                var kitTypes = Enumerable.Range((int)DataModel.ItemType.DESIGN_BUTTON, 9).Cast<DataModel.ItemType>();
                mazeMaker.validItemTypes = mazeTypes;
                kit.validItemTypes = new[] { DataModel.ItemType.StartPoint, DataModel.ItemType.EndPoint, DataModel.ItemType.Zombie, DataModel.ItemType.SingleJump,
                    DataModel.ItemType.InfiniteJump }.Concat(kitTypes).ToArray();
                if (kit.itemButtonParent.childCount == 0)
                {
                    var bar = kit.itemButtonParent.gameObject.AddComponent<EditorButtonDisplayHandler>();
                    kit.itemButtonParent.gameObject.AddComponent<UIScrollView>();
                    foreach (var blank in refs.editorButtonHandlers) UnityEngine.Object.DestroyImmediate(blank.gameObject);
                    refs.editorButtonHandlers = new[] { bar };
                    bar.buttons = new List<UIButtonSelectable> { refs.addStartPointButton, refs.addEndPointButton, refs.addIceBlockButton, refs.addLavaBlockButton, refs.addGrassBlockButton,
                        refs.addBrickBlockButton, refs.addStoneBlockButton, refs.addWoodBlockButton, refs.addPortalBlockButton, refs.addZombieBlockButton,
                        refs.addSingleJumpButton, refs.addInfiniteJumpButton, refs.addButtonButton, refs.addBillboardButton, refs.addPersonButton,
                        refs.addCheckpointButton, refs.addDesignDisplayButton, refs.addCameraPositionButton, refs.addCameraTargetButton, refs.addQuizButton, refs.addTimerButton };
                    var types = mazeTypes.Concat(kitTypes).ToArray();
                    for (int i = 0; i < bar.buttons.Count; i++)
                    {
                        var button = bar.buttons[i];
                        button.buttonType = types[i];
                        button.transform.SetParent(kit.itemButtonParent, false);
                        var icon = button.transform.childCount > 0 ? button.transform.GetChild(0).gameObject : Child(button.gameObject, "icon");
                        if (icon.GetComponent<UISprite>() == null) icon.AddComponent<UISprite>();
                    }
                    bar.dragCollider = Child(kit.itemButtonParent.gameObject, "dragCollider");
                }
            }
            // The heroes that walk the games speak with the game's voice.
            foreach (var walker in c.GetComponentsInChildren<Hero>(true)) if (walker.voiceName == "") walker.voiceName = "VK";
            // The world's buildings: the hero walks to a door and goes in. The world's click (IsoWorld.IsMouseOverWalkableTerrain)
            // meets colliders on the Hero layer tagged Walkable (the ground, walked on) or Door (DesktopInputManager.cs:1424-1435):
            // each door stands in a row behind the ground's middle, its entrance before it; the world's camera looks down on
            // them, orthographic at the sizes that its zooms come back to (IsoWorld.IsoCameraSize).
            var world = c as IsoWorld;
            if (world != null)
            {
                var ground = Child(world.isoWorldRoot, "Ground").AddComponent<BoxCollider>();
                ground.center = new Vector3(0, -0.05f, 0);
                ground.size = new Vector3(40, 0.1f, 40);
                ground.tag = "Walkable";
                ground.gameObject.layer = LayerMask.NameToLayer("Hero");
                var types = new[] { DoorType.daily, DoorType.curriculum, DoorType.academy, DoorType.game };
                for (int i = 0; i < types.Length; i++)
                {
                    var door = Child(world.isoWorldRoot, "Door " + types[i]).AddComponent<DoorEnterTrigger>();
                    door.transform.localPosition = new Vector3(-9 + 6 * i, 0, 8);
                    door.doorType = types[i];
                    var frame = door.gameObject.AddComponent<BoxCollider>();
                    frame.center = new Vector3(0, 1.5f, 0);
                    frame.size = new Vector3(2, 3, 1);
                    door.tag = "Door";
                    door.gameObject.layer = LayerMask.NameToLayer("Hero");
                    door.entranceTransform = Child(door.gameObject, "entrance").transform;
                    door.entranceTransform.localPosition = new Vector3(0, 0, -2);
                    // Its exit, where the hero comes out of its room (IsoWorld.HeroExitRoom, ChallengeManager.cs:830), is its entrance;
                    // its building is the door (its greying, ChallengeManager.SetBuildingEnabled). Both arrays are indexed by DoorType.
                    world.heroExitRoomTransforms[(int)types[i]].SetParent(door.entranceTransform, false);
                    world.buildings[(int)types[i]].transform.SetParent(door.transform, false);
                    // The rocket's building is challenge central's, whose teleporter the hero hears by distance (IsoWorld.cs:145-153,
                    // _loopChallengeCentral): the curriculum's door ("Challenge Central", DesktopInputManager.cs:1465).
                    if (types[i] == DoorType.curriculum) world.buildings[(int)DoorType.rocket].transform.SetParent(door.transform, false);
                }
                // The mission maker's exit is his entrance: a mission begun with him comes back there (ChallengeManager.cs:830).
                world.heroExitRoomTransforms[(int)DoorType.MECharacter].SetParent(world.missionMakerCharacter.GetComponent<DoorEnterTrigger>().entranceTransform, false);
                // The training lab's character stands beside the place where the hero meets it (Onboarding.GetGuideEngagePosition), on the click's layer.
                world.trainingCharacterDefaultTrans.gameObject.layer = LayerMask.NameToLayer("Hero");
                world.trainingCharacterDefaultTrans.localPosition = new Vector3(2, 0, 0);
                world.isoWorldCamera.orthographic = true;
                world.isoWorldCamera.orthographicSize = world.worldLockedIsoCameraSize = world.worldUnlockedIsoCameraSize = 12;
                world.isoWorldCamera.transform.position = new Vector3(0, 20, -20);
                world.isoWorldCamera.transform.rotation = Quaternion.Euler(45, 0, 0);
            }
            // Each challenge list of the scene searches its own kind; the game browser's, the active game's.
            if (c is ChallengeBrowser)
            {
                ((ChallengeBrowser)c).missionScroller.challengeType = Challenge.ChallengeType.custom;
                // The challenge gallery's rows, each a challenge's tile.
                for (int i = 0; i < 4 && ((ChallengeBrowser)c).missionScroller.wrapContent.transform.childCount < 4; i++)
                    Engine.FillSerializedFields(Child(((ChallengeBrowser)c).missionScroller.wrapContent.gameObject, "Mission" + i).AddComponent<ChallengeBrowseObject>(), 1);
                // The challenge gallery's background, list, a challenge's page and its create and share panels show only within the
                // challenge screen (ChallengeManager.cs:390-395, 660-686; ChallengeBrowser.cs:356, 437): they stand in it, so that hiding
                // its root (HideChallengeScreen) or the screen under the profile (UserSettings.cs:2203) hides them too; each loading
                // sign stands in its panel.
                var browser = (ChallengeBrowser)c;
                var screen = UnityEngine.Object.FindObjectOfType<ChallengeManager>(true).rootObject.transform.GetChild(0);
                foreach (var panel in new[] { browser.spaceBackground, browser.browserPanel, browser.selectedChallengePanel, browser.createChallengePanel, browser.shareChallengePanel })
                    panel.transform.SetParent(screen, false);
                foreach (var (panel, loading) in new[] { (browser.selectedChallengePanel, browser.selectedLoading), (browser.createChallengePanel, browser.createChallengeLoading),
                    (browser.shareChallengePanel, browser.shareChallengeLoading) })
                    loading.transform.SetParent(panel.transform, false);
                // Its promotion shows over the list at the gallery's first opening (ChallengeManager.cs:395-416) and stands in it;
                // its close button hides it (EventManager.cs:724).
                browser.newToUserChallengesPanel.transform.SetParent(browser.browserPanel.transform, false);
                Button(Child(browser.newToUserChallengesPanel, "Button (Close)"), EventManager.enuClickType.EnableOrDisableObject).objectToUse = browser.newToUserChallengesPanel;
            }
            // The finish panels' five rating stars, each named by its star count.
            if (c is DesignManager)
                foreach (var finish in new[] { ((DesignManager)c).regularFinishPanel, ((DesignManager)c).competitionFinishPanel })
                    finish.rateChallengeStars = finish.rateChallengeStars.Take(5).Select((star, i) => { star.name = (i + 1).ToString(); return star; }).ToArray();
            // The editor's buy controls (the curator's question, shown at DesignManager.GalleryView.cs:238) hold the button that buys the
            // design opened (DesignManager.GalleryView.cs:267).
            if (c is DesignManager && ((DesignManager)c).buyDesignControls.transform.Find("Button (Buy)") == null)
                Child(((DesignManager)c).buyDesignControls, "Button (Buy)").AddComponent<UIButton>().onClick.Add(new EventDelegate((DesignManager)c, "PurchaseActiveDesign"));
            // Its wear-it-now button, shown once a look is bought (DesignManager.GalleryView.cs:295), puts the look on (HeroEditor.PartClicks.cs:83); the
            // hero editor comes after this manager, so it is found at the press.
            if (c is DesignManager && ((DesignManager)c).wearItNowButton.GetComponent<UIButton>() == null)
                ((DesignManager)c).wearItNowButton.AddComponent<UIButton>().onClick.Add(new EventDelegate(() => HeroEditor.Instance.WearItNowButtonClicked()));
            // The competition's finish panel asks for the entry's details.
            if (c is DesignManager) ((DesignManager)c).competitionFinishPanel.panelType = PanelType.competition;
            if (c is GameBrowser) ((GameBrowser)c).gameScroller.challengeType = Challenge.ChallengeType.none;
            // The game browser's list and panels stand under the maps browser's root, hidden until a game is chosen: the code
            // shows them with that root and hides only the root as the user leaves (GameMaker.cs:306-321, 354-357;
            // ChallengeManager.cs:632, 713-715; GameKit.cs:1759-1762). Each panel's parts that the code shows with it (its
            // loading signs, time row, next buttons, steps, template tiles and own tile: GameBrowser.cs:241, 577, 647, 847, 907-915, 932-945, 985-997,
            // 1011, 1161) stand under that panel; the game's page has its play button (GameBrowser.PlaySelectedGame), the own tile its
            // click, with no starter: keep making the user's own maze or start a blank one (GameBrowser.SelectTemplate(null), GameBrowser.cs:289-300).
            if (games != null && games.gameScroller.transform.parent == games.transform)
            {
                var mapsBrowser = UnityEngine.Object.FindObjectOfType<GameMaker>(true).gameBrowserPanel.transform;
                foreach (var panel in new[] { games.gameScroller.gameObject, games.browserPanel, games.selectedGamePanel, games.titleScreenPanel,
                    games.templatePanel, games.createGamePanel, games.shareGamePanel, games.newToMazesPanel })
                    panel.transform.SetParent(mapsBrowser, false);
                foreach (var (panel, parts) in new[] { (games.selectedGamePanel, new[] { games.selectedLoading, games.selectedTextureLoading, games.myTimePanel }),
                    (games.createGamePanel, new[] { games.createGameLoading, games.createClickableNext, games.createUnclickableNext }),
                    (games.shareGamePanel, new[] { games.shareGameLoading, games.sentTween.gameObject }),
                    (games.templatePanel, games.templateItems.Select(t => t.gameObject)
                        .Concat(new[] { games.templateOwnPlus, games.templateMakeYourOwnTex.gameObject, games.templateOwnLabel.gameObject }).ToArray()), (games.newToMazesPanel, games.newToMazesSteps) })
                    foreach (var part in parts) part.transform.SetParent(panel.transform, false);
                Child(games.selectedGamePanel, "Button (Play)").AddComponent<UIButton>().onClick.Add(new EventDelegate(games.PlaySelectedGame));
                games.templateMakeYourOwnTex.gameObject.AddComponent<UIButton>().onClick.Add(new EventDelegate(games, "SelectTemplate"));
                // The maps browser's create button, over its title screen and its list, opens the template page (GameBrowser.CreateGameButtonPressed).
                Child(mapsBrowser.gameObject, "Button (Create)").AddComponent<UIButton>().onClick.Add(new EventDelegate(games.CreateGameButtonPressed));
            }
            // The game browser's rows, each a game's tile.
            if (c is GameBrowser)
                for (int i = 0; i < 4 && ((GameBrowser)c).gameScroller.wrapContent.transform.childCount < 4; i++)
                    Engine.FillSerializedFields(Child(((GameBrowser)c).gameScroller.wrapContent.gameObject, "Game" + i).AddComponent<GameBrowseObject>(), 1);
            if (c is ChallengeManager)
            {
                ((ChallengeManager)c).advancedScroller.challengeType = Challenge.ChallengeType.advanced;
                // The pro training room's rows, each a pro training challenge's tile.
                for (int i = 0; i < 4 && ((ChallengeManager)c).advancedScroller.wrapContent.transform.childCount < 4; i++)
                    Engine.FillSerializedFields(Child(((ChallengeManager)c).advancedScroller.wrapContent.gameObject, "ProTraining" + i).AddComponent<TutorialBrowseObject>(), 1);
                ((ChallengeManager)c).videoScroller.challengeType = Challenge.ChallengeType.video;
            }
            var help = c as HelpManager;
            // The scene's videos: the challenge's and competition's own (their urls come with them), and the editor's help clips.
            if (help != null)
                help.videos = new[] { "challenge", "competition", "Group", "Snap", "Mirror", "Raise", "Rotate", "Scale", "Shear" }.Select(title => new ShortVideo {
                    title = title, extension = ".mp4", videoType = title == "challenge" ? EnuVideoType.Challenge : title == "competition" ? EnuVideoType.Competition : EnuVideoType.Other,
                    path = title == "challenge" || title == "competition" ? "" : "Videos/" + title + ".mp4" }).ToArray();
            // In help mode the tools' buttons flash between two colours.
            if (help != null) help.flashColours = new[] { Color.white, Color.yellow };
            // Each side panel's hide button (PanelSlider.hideButton, the editors' panels and the game maker's) is its tab, whose click
            // slides it (EventManager.SlidePanel, EventManager.cs:1104); a click outside the open panel hides it through that click
            // (GenericEventHandler.OnClick, PanelSlider.ForceHide, PanelSlider.cs:254-259), which skips the listed tabs' own clicks
            // (GenericEventHandler.cs:23). The editors' panels are named as the slide's end looks for them (PanelSlider.cs:241).
            foreach (var slider in c.GetComponentsInChildren<PanelSlider>(true))
                if (slider.hideButton != null && slider.hideButton.GetComponent<EventManager>() == null)
                {
                    Button(slider.hideButton, EventManager.enuClickType.PanelSlider).objectToUse = slider.gameObject;
                    UnityEngine.Object.FindObjectOfType<GenericEventHandler>(true).buttonsToSkip.Add(slider.hideButton);
                }
            var start = c as ReferenceManagerStart;
            if (start != null)
                foreach (var panel in new[] { start.slidePanel3D, start.slidePanelDoodler, start.slidePanelVoxel }) panel.name = "S" + panel.name.Substring(1);
            var todo = c as TODOList;
            // The task list's prefabs run nothing until made, its popups are set while one is open, its progress goes red to green.
            if (todo != null)
            {
                foreach (var prefab in new[] { todo.ui.taskDisplayPrefab, todo.ui.taskCompletePopupPrefab, todo.ui.popupNewTaskPrefab }) prefab.SetActive(false);
                todo.ui.currentTaskCompletePopup = null;
                todo.ui.currentNewTaskPopup = null;
                todo.ui.progressColours = new[] { Color.red, Color.green };
            }
            // The settings page's proxy toggle has its label, background and checkmark, its language picker the game's
            // languages, its Google link and password buttons their own rows, its report entry its content choice; the
            // points star trails a second particle system.
            var settings = c as UserSettings;
            if (settings != null)
            {
                foreach (var part in new[] { "Label", "Background", "Checkmark" })
                    if (settings.proxyEnabledToggle.transform.Find(part) == null)
                        Child(settings.proxyEnabledToggle.gameObject, part, part == "Label" ? typeof(UILabel) : typeof(UISprite));
                foreach (var button in new[] { settings.linkToGoogleButton, settings.addChangePasswordButton })
                    if (button.transform.parent == settings.transform)
                        button.transform.SetParent(Child(settings.gameObject, button.name + " row", typeof(UIWidget)).transform, false);
                if (settings.pointsStarPrefab.transform.childCount == 0) Child(settings.pointsStarPrefab, "trail", typeof(ParticleSystem));
                // A pick in the language list tells the settings.
                if (settings.languageList.items.Count == 0)
                {
                    settings.languageList.items.AddRange(new[] { "English (UK)", "English (US)", "Chinese (Simplified) (中文)", "Chinese (Traditional) (中文)",
                        "Japanese (日本人)", "Korean (한국인)", "Persian (ف)", "Arabic (" + ArabicSupport.ArabicFixer.Fix("العربية", true) + ")" });
                    EventDelegate.Add(settings.languageList.onChange, settings.OnLanguageOptionChanged);
                }
                // Who may comment on the user's designs: a pick tells the settings.
                if (settings.whoCanCommentPopupList.items.Count == 0)
                {
                    settings.whoCanCommentPopupList.items.AddRange(new[] { "Everyone", "People I follow", "Nobody" });
                    EventDelegate.Add(settings.whoCanCommentPopupList.onChange, settings.OnCommentsOptionChanged);
                }
                // The profile's hero button opens the user's hero in the editor (UserSettings.OnShowHeroClicked, "Profile:Button:Hero").
                if (settings.buttonHero.onClick.Count == 0) EventDelegate.Add(settings.buttonHero.onClick, () => settings.OnShowHeroClicked());
                // The profile's pages stand in the profile, its profile, messages, settings and chatbot buttons in one group (one selected
                // at a time): a tap hides the other pages and shows its own (UserSettings.cs:2230-2239, 2775, 2800-2835, NotificationsManager.cs:1620-1622).
                // Its page shows from the start, so the profile button is selected.
                if (settings.buttonMessages.onClick.Count == 0)
                {
                    var pages = new[] { settings.profileSettings, settings.messagesPanel, settings.settingsSettings, settings.questionSettings };
                    var tabs = new[] { settings.buttonProfile, settings.buttonMessages, settings.buttonSettings, settings.buttonQuestion };
                    var shows = new EventDelegate.Callback[] { settings.OnShowProfileSettingsClicked, settings.OnShowMessagesClicked, settings.OnShowSettingsClicked, settings.OnShowQuestionClicked };
                    var hides = new EventDelegate.Callback[] { settings.OnHideProfileSettingsClicked, settings.OnMessagesClosed, () => settings.OnHideSettingsClicked(), settings.OnHideQuestionClicked };
                    var group = Child(settings.profileMasterPanel, "Tabs").transform;
                    for (int i = 0; i < tabs.Length; i++)
                    {
                        pages[i].transform.SetParent(settings.profileMasterPanel.transform, false);
                        tabs[i].transform.SetParent(group, false);
                        tabs[i].selectableButtonRoot = group;
                        for (int j = 0; j < hides.Length; j++) if (j != i) EventDelegate.Add(tabs[i].onClick, hides[j]);
                        EventDelegate.Add(tabs[i].onClick, shows[i]);
                    }
                    settings.buttonProfile.isSelected = true;
                    // The chatbot's conversation stands in its page's scroll view: a bubble is added only while the page shows
                    // (UserSettings.cs:1910-1912), the hide hides the page alone (UserSettings.cs:2886-2888), and the bubbles
                    // are measured against that view (UserSettings.cs:1863).
                    settings.questionUIPanel.transform.SetParent(settings.questionSettings.transform, false);
                    settings.askAQuestionGridTransform.SetParent(settings.questionUIPanel.transform, false);
                }
                var report = settings.downloadReport.GetComponent<ReportGenerator>();
                if (report.ContentDropdown.items.Count == 0) report.ContentDropdown.items.Add("All designs");
                // The password popups: one adds a first password, the other changes it.
                settings.popupAddPasswordPrefab.GetComponent<PopupUserPassword>().popupType = PopupUserPassword.PopupType.NEW;
                settings.popupChangePasswordPrefab.GetComponent<PopupUserPassword>().popupType = PopupUserPassword.PopupType.CHANGE;
                // The shape drawer's own categories: the basic shapes, the user's drawn and imported shapes (HandleSocialEvents.cs:579).
                if (settings.internalCategories.Length == 0) settings.internalCategories = new[] { "_44", "_drawn", "_imported" };
                // The units toggle starts on metric; the game turns it off for imperial units (DimensionsManager.SetMeasurementLabel).
                settings.measurementSystemToggle.startsActive = true;
                // The voxel drawer's own categories: the classic blocks, the user's own (captures) and the community's.
                settings.internalCategoriesVoxel = VoxelCategories;
            }
            // The promise popup reads its welcome aloud: its audio button is a button that reads the message.
            if (popups != null && popups.popupPromisePrefab.GetComponent<PromisePopup>() == null)
            {
                var promise = popups.popupPromisePrefab.AddComponent<PromisePopup>();
                Engine.FillSerializedFields(promise, 2);
                promise.mainAudioButton.gameObject.AddComponent<UIButton>();
                promise.mainAudioButton.labelsToRead = new[] { promise.messageLabel };
            }
            // The replayer starts with no split step: a replay plays from its beginning (SetStartEndIndex sets it for learn mode).
            if (c is ReplayManager) ((ReplayManager)c)._startIdx = -1;
            var challenges = c as ChallengeManager;
            // No challenge map is loaded when the scene starts.
            if (challenges != null) challenges.currentLoadedChallenges = ChallengeManager.ChallengeLocation.navigationMap;
            // The challenge screen, the root's first child, holds its map: the profile hides it while the root stays open,
            // and back shows it again (UserSettings.cs:2203, LoginManager.Buttons.cs:636).
            // The training lab's rooms show only within the challenge screen (ChallengeManager.cs:834-905, 1064-1068): they stand in it beside its map.
            if (challenges != null && challenges.rootObject.transform.childCount == 0)
            {
                var screen = Child(challenges.rootObject, "ChallengeScreen").transform;
                foreach (var part in new[] { challenges.challengeMap, challenges.choicePanel, challenges.videoPanel, challenges.advancedPanel })
                    part.transform.SetParent(screen, false);
                // The pro training room's tag row shows and hides with that room (ChallengeManager.cs:666-668, 888-890): it stands in it.
                challenges.advancedTagsFlow.transform.SetParent(challenges.advancedPanel.transform, false);
                // The map's world button leaves it for the world (ChallengeManager.WorldButtonPressed).
                Child(challenges.challengeMap, "Button (World)").AddComponent<UIButton>().onClick.Add(new EventDelegate(challenges.WorldButtonPressed));
            }
            // The pro training room's tags button: "close" while all its tags show, "more" while one row does (ChallengeManager.cs:582/595).
            if (challenges != null && challenges.advancedTagsFlow.moreButton.myStates.Length == 0)
                challenges.advancedTagsFlow.moreButton.myStates = new[] { "close", "more" }.Select(id => new MEButton.ButtonState {
                    id = id, iconSpriteName = "", labelKey = "", enable = new GameObject[0], disable = new GameObject[0] }).ToArray();
            // The checkpoint's inputs stand under their panels, and its panels under its root: hiding a panel, or the root
            // (ChallengeManager.CloseCheckpoint), takes the focus from its input.
            if (challenges != null)
                foreach (var (inputs, panel) in new[] { (challenges.checkpointPasswordInput, challenges.checkpointPassword), (challenges.checkpointPasswordInput2, challenges.checkpointPassword),
                    (challenges.checkpointClassCodeInput, challenges.checkpointClassCode), (challenges.checkpointRealNameInput, challenges.checkpointRealNamePanel) })
                    foreach (var input in inputs) input.transform.SetParent(panel.transform, false);
            if (challenges != null)
                foreach (var panel in new[] { challenges.checkpointPassword, challenges.checkpointClassCode, challenges.checkpointRealNamePanel,
                    challenges.checkpointDoYouUse, challenges.checkpointNoPassword, challenges.alreadySafe })
                    panel.transform.SetParent(challenges.checkpointRoot.transform, false);
            // The training lab's three doors, each numbered by its room: the video room's, the basic challenges', the pro training room's.
            if (challenges != null && challenges.choiceDoors.Length > 3)
                challenges.choiceDoors = challenges.choiceDoors.Take(3).Select((door, i) => { door.doorType = i; door.zoomTime = 0.5f; return door; }).ToArray();
            if (challenges != null)
                foreach (var o in challenges.challengeObjects)
                {
                    // The status icon's first child pulses a copy of its sprite.
                    var pulse = o == null || o.statusIcon.transform.childCount == 0 ? null : o.statusIcon.transform.GetChild(0).gameObject;
                    if (pulse != null && pulse.GetComponent<TweenAlpha>() == null) { if (pulse.GetComponent<UISprite>() == null) pulse.AddComponent<UISprite>(); pulse.AddComponent<TweenAlpha>(); }
                    // The daily countdown's labels, found by name.
                    foreach (var name in new[] { "Label - timeHours", "Label - timeMins" })
                        if (o != null && o.dailyCountdown.transform.Find(name) == null) new GameObject(name, typeof(UILabel)).transform.SetParent(o.dailyCountdown.transform, false);
                    // Its gallery button opens the challenge's page (ChallengeObject.GalleryButtonPressed).
                    if (o != null && o.galleryButton.GetComponent<UIButton>().onClick.Count == 0) EventDelegate.Add(o.galleryButton.GetComponent<UIButton>().onClick, o.GalleryButtonPressed);
                    if (o == null || o.transform.parent.Find("path") != null) continue;
                    var path = new GameObject("path");
                    path.transform.SetParent(o.transform.parent, false);
                    var step = new GameObject("step");
                    step.transform.SetParent(path.transform, false);
                    step.AddComponent<UISprite>();
                }
        }

        static readonly string[] VoxelCategories = { "_23", "_mine", "_community" };

        /// <summary>The size of a shape control's icon (its collider), at the control's scale: flat, as a widget is, so that
        /// seen at a slant it stands over no more than its face.</summary>
        static readonly Vector3 ControlSize = new Vector3(6, 6, 0);

        /// <summary>A zombie item's prefab, the maze's or the kit's: a Zombie over its model (a child), which is animated; its mark,
        /// hidden, shows when it sees the hero.</summary>
        static Zombie Walker(GameObject zombie)
        {
            var walker = zombie.AddComponent<Zombie>();
            walker.model = zombie.transform.Find("model").gameObject;
            walker.model.AddComponent<Animator>();
            Engine.FillSerializedFields(walker, 1);
            walker.exclamation.SetActive(false);
            return walker;
        }

        static GameObject Child(GameObject parent, string name)
        {
            var child = new GameObject(name);
            child.transform.SetParent(parent.transform, false);
            return child;
        }

        /// <summary>A ring round an axis through the origin: a tube of a control's half width bent round a circle of the radius.</summary>
        static Mesh Ring(Vector3 axis, float radius)
        {
            const int around = 48, tube = 6;
            Vector3 u = Vector3.Cross(axis, Mathf.Abs(axis.y) < 0.9f ? Vector3.up : Vector3.right).normalized, v = Vector3.Cross(axis, u);
            var vertices = new Vector3[around * tube];
            var triangles = new List<int>();
            for (int i = 0; i < around; i++)
                for (int j = 0; j < tube; j++)
                {
                    float a = 2 * Mathf.PI * i / around, b = 2 * Mathf.PI * j / tube;
                    Vector3 spoke = Mathf.Cos(a) * u + Mathf.Sin(a) * v;
                    vertices[i * tube + j] = radius * spoke + ControlSize.x / 4 * (Mathf.Cos(b) * spoke + Mathf.Sin(b) * axis);
                    int next = (i + 1) % around * tube, up = (j + 1) % tube;
                    triangles.AddRange(new[] { i * tube + j, next + j, next + up, i * tube + j, next + up, i * tube + up });
                }
            return new Mesh { name = "ring", vertices = vertices, triangles = triangles.ToArray() };
        }

        static EventManager Button(GameObject go, EventManager.enuClickType click)
        {
            var button = go.AddComponent<EventManager>();
            button.clicktype = click;
            return button;
        }

        static Component Child(GameObject parent, string name, Type component, int depth = 1)
        {
            var added = Child(parent, name).AddComponent(component);
            Engine.FillSerializedFields(added, depth);
            return added;
        }

        internal static Type TypeOf(string name)
        {
            foreach (var a in new[] { Game, typeof(UICamera).Assembly, typeof(GameObject).Assembly })
            {
                var t = a.GetType(name) ?? a.GetType("UnityEngine." + name) ?? a.GetTypes().FirstOrDefault(x => x.Name == name && typeof(Component).IsAssignableFrom(x));
                if (t != null) return t;
            }
            return null;
        }

        static readonly System.Reflection.Assembly Game = typeof(GzipUtil).Assembly;

        /// <summary>Builds a scene's root objects and activates them; configure runs on each component before activation.</summary>
        public static List<Component> Build(string scene, Action<Component> configure = null)
        {
            var built = new List<Component>();
            string[] names;
            if (Array.IndexOf(DoodlerModels, scene) >= 0)
            {
                var model = new GameObject(scene);
                model.transform.SetParent(new GameObject("Doodler Model").transform, false);
                model.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = scene };
                model.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = scene };
                model.AddComponent<BoxCollider>().size = new Vector3(100, 100, 20); // the model's shape, that the doodler paints on
                return built;
            }
            if (!Roots.TryGetValue(scene, out names)) { Debug.Log("Player: scene " + scene + " has no roots here"); return built; }
            var roots = new List<GameObject>();
            foreach (var name in names)
            {
                var type = TypeOf(name);
                if (type == null || !typeof(Component).IsAssignableFrom(type)) { Debug.Log("Player: " + scene + " leaves out " + name + " (not in the build)"); continue; }
                var go = new GameObject(name);
                go.SetActive(false);
                var c = go.AddComponent(type);
                configure?.Invoke(c);
                roots.Add(go);
                built.Add(c);
            }
            foreach (var c in built) Wire(c, built);
            foreach (var c in built) Engine.FillSerializedFields(c);
            foreach (var c in built) { AddSceneComponents(c); SetSceneValues(c); BlankMaterials(c); }
            Engine.ActivateTogether(roots);
            return built;
        }

        // The materials that the scene assigns to a manager's fields are art: a blank one, named after the field, stands in.
        static void BlankMaterials(Component c)
        {
            foreach (var f in c.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
                if (f.FieldType == typeof(Material) && f.GetValue(c) as Material == null)
                    f.SetValue(c, new Material(Shader.Find("Standard")) { name = f.Name });
        }

        // Points the component's null serialized fields that take one of the scene's roots at that root.
        static void Wire(Component c, List<Component> roots)
        {
            for (var t = c.GetType(); t != null && t.Assembly == Game; t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || (!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) || f.GetValue(c) as UnityEngine.Object != null) continue;
                    var root = roots.FirstOrDefault(r => r != c && f.FieldType.IsInstanceOfType(r));
                    if (root != null) f.SetValue(c, root);
                    else if (f.FieldType == typeof(GameObject) && roots.Any(r => r.name == f.Name)) f.SetValue(c, roots.First(r => r.name == f.Name).gameObject);
                }
        }
    }

    /// <summary>The scene's layout of one of the editor's selection icons (its anchors, which no engine lays out here).
    /// Shear and extrude stand on the line through two of the corner controls that the editor places around the
    /// selection, at along of the way from the first, turned and sized as they are; they can be pressed while the first shows.
    /// Each of them, a corner control too (which the editor places), is drawn beside its place, its sprites and collider
    /// with it, half an icon off it on the side away from the selection's middle (half-way between the menu and rotate
    /// controls, at opposite corners): however small the selection (a single block), and seen at a slant, a press on it
    /// meets no icon. The places are the controls' own, less that shift.
    /// The menu's items (slot 1 on) are laid on the screen, facing the camera at the menu control's depth, in rows of three
    /// beside the drawn menu control, 1.2 icons apart as the editor steps its menu items (ShapeManager.ManipulationControls.cs:637-638): on the
    /// first of the four sides round it, away from the selection's middle first, where all are on the screen and none meets
    /// another control shown; however the corner controls' face stands and the view is turned.</summary>
    public class SelectionIconPlace : MonoBehaviour
    {
        public ShapeUIType from, to;
        public float along;
        public int slot;
        public bool corner;
        Vector3 placed, shift; // where it was last put, and how far beside its place

        // A control's place: where the editor put it, less the shift beside it once it has been put there.
        static Vector3 Place(GameObject control)
        {
            var icon = control.GetComponent<SelectionIconPlace>();
            return icon != null && control.transform.position == icon.placed ? icon.placed - icon.shift : control.transform.position;
        }

        void LateUpdate()
        {
            var editor = ShapeManager.Instance;
            var box = GetComponent<BoxCollider>();
            Vector3 place = Place(gameObject);
            GameObject menu = editor == null ? null : editor.cachedShapeUIs[ShapeUIType.MenuIcon], rotate = editor == null ? null : editor.cachedShapeUIs[ShapeUIType.RotateIcon];
            if (slot > 0)
            {
                if (menu != null && rotate != null) BesideMenu(editor, menu, rotate);
                return;
            }
            if (!corner)
            {
                GameObject a = editor == null ? null : editor.cachedShapeUIs[from], b = editor == null ? null : editor.cachedShapeUIs[to];
                box.enabled = a != null && b != null && a.activeInHierarchy;
                if (a == null || b == null) return;
                if (transform.parent != a.transform) (transform.rotation, transform.localScale) = (a.transform.rotation, a.transform.localScale);
                place = Place(a) + along * (Place(b) - Place(a));
            }
            if (menu == null || rotate == null) return;
            Vector3 outward = transform.InverseTransformDirection(place - (Place(menu) + Place(rotate)) / 2).normalized;
            // A corner control goes off both of its edges, so that two at the ends of a short edge (a row of blocks) stand apart.
            outward = corner ? new Vector3(Mathf.Sign(outward.x), Mathf.Sign(outward.y), 0) : new Vector3(Mathf.Round(outward.x), Mathf.Round(outward.y), 0);
            shift = transform.TransformVector(Vector3.Scale(outward, box.size));
            transform.position = placed = place + shift;
        }

        void BesideMenu(ShapeManager editor, GameObject menu, GameObject rotate)
        {
            Camera view = ReferenceManagerSplash.Instance.editorShapesCamera;
            transform.rotation = view.transform.rotation;
            transform.localScale = menu.transform.localScale;
            Vector3 at = view.WorldToScreenPoint(menu.transform.position), middle = view.WorldToScreenPoint((Place(menu) + Place(rotate)) / 2);
            float step = 1.2f * (view.WorldToScreenPoint(menu.transform.position + view.transform.up * menu.GetComponent<BoxCollider>().size.y * menu.transform.lossyScale.y) - at).magnitude;
            Rect screen = view.pixelRect;
            var others = editor.cachedShapeUIs.Values.Append(menu.transform.Find("ExtrudeIcon")?.gameObject).Where(c => c != null && c != menu && c.activeInHierarchy && c.transform.parent != transform.parent)
                .Select(c => (Vector2)view.WorldToScreenPoint(c.transform.position)).ToList();
            Vector2 outward = new Vector2(at.x < middle.x ? -1 : 1, at.y < middle.y ? -1 : 1);
            Func<Vector2, int, Vector2> spot = (side, i) => new Vector2(at.x + side.x * (i % 3 + 1) * step, at.y + side.y * (i / 3) * step);
            int items = transform.parent.childCount; // the menu's items, each laid by its own SelectionIconPlace
            Func<Vector2, bool> fits = side => Enumerable.Range(0, items).Select(i => spot(side, i)).All(p =>
                p.x - step / 2 > screen.xMin && p.x + step / 2 < screen.xMax && p.y - step / 2 > screen.yMin && p.y + step / 2 < screen.yMax
                && others.All(o => Mathf.Max(Mathf.Abs(o.x - p.x), Mathf.Abs(o.y - p.y)) >= step));
            Vector2 side = new[] { outward, new Vector2(outward.x, -outward.y), new Vector2(-outward.x, outward.y), -outward }.FirstOrDefault(fits);
            Vector2 here = spot(side == Vector2.zero ? outward : side, slot - 1); // no side clear: away from the selection
            transform.position = view.ScreenToWorldPoint(new Vector3(here.x, here.y, at.z));
        }
    }
}
