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
            [Splash] = new[] { "ReferenceManagerSplash", "PerfManager", "LoginManager", "HandleSocialEvents", "PopupManager", "MakerAssets",
                "UserSettings", "MeshManager", "NotificationsManager", "NewsManager", "Competition", "AnalyticsManager",
                "ChallengeManager", "Onboarding", "TODOList", "HelpManager", "MECharacterManager", "GenericEventHandler",
                "OperationCancelController", "MeshImporter", "PrinterManager", "FirebaseManager", "CameraFader", "SampleWebView", "LevelUpStinger",
                "PopupTutorials", "SocialManager" },
            ["Maker3DStart"] = new[] { "ReferenceManagerStart", "DesignManager", "SelectedGalleryItem", "Search", "GameBrowser", "ChallengeBrowser",
                "IsoWorld", "HomeMenu", "TemplateBrowser", "ScreenShot", "GetSnapShot", "ColourQuantizer", "GameMaker", "DesktopInputManager", "ShapeCapture", "ShapeExplorer",
                "ShapePanelManager", "MaskedMakers", "HighlightManager", "MazeMaker", "GameKit" },
            ["Maker3DEditor"] = new[] { "ReferenceManagerEditor", "ShapeManager", "ShapeEditor", "DimensionsManager", "CameraCubeController",
                "HeroEditor", "Controller", "VoxelPanelManager", "PopulateAssets", "GearsManager", "CompleteStepsHandler", "ReplayManager", "TextPanelState" },
        };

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
            ["MazeMaker.ghost"] = new[] { "Animator" },
            ["GameKit.avatar"] = new[] { "Animator", "MazeAvatar", "Hero" },
            ["SocialManager.versionLabel"] = new[] { "BoxCollider" },
            ["PopupManager.popupInfoPrefab"] = new[] { "SimplePopup" },
            ["PopupManager.loadingIndicatorPrefab"] = new[] { "LoadingIndicator", "UIPanel" },
            ["PopupManager.popupInfo2RowPrefab"] = new[] { "SimplePopup" },
            ["UserSettings.incomingPointsFill"] = new[] { "UISprite" },
            ["ReferenceManagerSplash.movieBase"] = new[] { "CaptureBase" },
            ["AvatarMovement"] = new[] { "AI.NavMeshAgent", "Animator" },
            ["LoginManager.makersLogoTweener"] = new[] { "MeshRenderer" },
            // A hero is animated, and its model is a child with a skinned renderer (Hero.Clear renames it "Base") and a collider.
            ["Hero"] = new[] { "Animator" },
            ["Hero.baseModelTransform"] = new[] { "SkinnedMeshRenderer", "BoxCollider" },
            ["MECharacter"] = new[] { "Animator" },
            ["MECharacter.baseModelTransform"] = new[] { "SkinnedMeshRenderer", "BoxCollider" },
            ["HeroEditor.heroFinishPanel/finishButton"] = new[] { "UIButton" },
            ["ReferenceManagerSplash.editorShapesCamera"] = new[] { "CameraOrbit", "UIViewport" },
            ["PaletteColor"] = new[] { "MeshRenderer" },
            ["ReferenceManagerStart.bgColorButtons/color"] = new[] { "UISprite" },
            ["ReferenceManagerStart.toolsTabButton"] = new[] { "UISprite" },
            ["ReferenceManagerStart.workspaceTabButton"] = new[] { "UISprite" },
            ["ReferenceManagerStart.challengeTabButton"] = new[] { "UISprite" },
            ["ReferenceManagerEditor.simplePlatformObject"] = new[] { "MeshRenderer" },
            // The doodler keeps its curves and its loaded model under these children (found by name).
            ["PaintCurveMeshComponent/Curves"] = new string[0],
            ["PaintCurveMeshComponent/MainObject"] = new string[0],
        };

        /// <summary>Panels (Class.field) that the scene keeps hidden until the game shows them.</summary>
        public static readonly string[] HiddenPanels =
        {
            "LoginManager.massLoginScreen", "LoginManager.usernamePanel", "LoginManager.createNewUserPanel", "LoginManager.loginStep1_5",
            "LoginManager.loginStep3a", "ChallengeManager.checkpointRoot", "ChallengeManager.rootObject", "LevelUpStinger.rootObject",
            "MeshImporter.panel", "HomeMenu.topBar", "Competition.zonePanel", "DesignManager.selectedGalleryItemRoot",
            "UserSettings.profileMasterPanel", "ShapeExplorer.rootObject", "ReferenceManagerSplash.infoPanel", "HeroEditor.meshTitlePanel",
            "CompleteStepsHandler.completeMasterPanel", "ShapeEditor.meshCreator", "MazeMaker.avatar", "MazeMaker.ghost", "GameKit.avatar",
            "UserSettings.settingsSettings",
            // The sync popup's steps: each shows when the popup comes to it.
            "PopupSyncUser.loadingPanel", "PopupSyncUser.doYouHaveAccountPanel", "PopupSyncUser.loginToUserPanel", "PopupSyncUser.loginToUAEPanel",
            "PopupSyncUser.successPanel", "PopupSyncUser.multiHeroPanel", "PopupSyncUser.nameTakenPanel", "PopupSyncUser.errorPanel",
            "PopupSyncUser.enterPasswordPanel", "PopupSyncUser.enterPasswordLoadingIndicator", "PopupSyncUser.enterPasswordError",
        };

        /// <summary>Object fields (Class.field) that the scene leaves empty: the game sets them as it runs.</summary>
        public static readonly string[] LeftEmpty = { "DesignManager.selectedGalleryItem", "GameMaker.activeGame", "GameMaker.pausedGame",
            "LoginManager.popupCreateStudent", "UserSettings.popupPassword" };

        static void AddSceneComponents(Component root)
        {
            foreach (var c in root.GetComponentsInChildren<Component>(true))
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
                        if (child.Length > 1) go = (go.transform.Find(child[1]) ?? NewChild(go, child[1])).gameObject;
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

        static Transform NewChild(GameObject parent, string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            return go.transform;
        }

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
                        (part.GetType().GetField(panel.Substring(part.GetType().Name.Length + 1)).GetValue(part) as GameObject)?.SetActive(false);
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
            }
            // The materials that the scene gives a manager are art: blank ones stand in.
            foreach (var f in c.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
                if (f.FieldType == typeof(Material) && f.GetValue(c) as Material == null) f.SetValue(c, new Material(Shader.Find("Standard")) { name = f.Name });
            // The shape editor's controls are listed in the scene, one entry per kind, made when first shown.
            var shapes = c as ShapeManager;
            if (shapes != null)
                foreach (ShapeUIType type in Enum.GetValues(typeof(ShapeUIType)))
                    if (!shapes.cachedShapeUIs.ContainsKey(type)) shapes.cachedShapeUIs[type] = null;
            // The settings' password popups: one adds a first password, the other changes it.
            var settings = c as UserSettings;
            if (settings != null)
            {
                settings.popupAddPasswordPrefab.GetComponent<PopupUserPassword>().popupType = PopupUserPassword.PopupType.NEW;
                settings.popupChangePasswordPrefab.GetComponent<PopupUserPassword>().popupType = PopupUserPassword.PopupType.CHANGE;
            }
            // The game maker lists the scene's games, the maze first.
            var maker = c as GameMaker;
            if (maker != null)
                maker.games = new MakerGame[] { UnityEngine.Object.FindObjectOfType<MazeMaker>(true), UnityEngine.Object.FindObjectOfType<GameKit>(true) };
            var challenges = c as ChallengeManager;
            if (challenges != null)
                foreach (var o in challenges.challengeObjects)
                {
                    if (o == null || o.transform.parent.Find("path") != null) continue;
                    var path = new GameObject("path");
                    path.transform.SetParent(o.transform.parent, false);
                    var step = new GameObject("step");
                    step.transform.SetParent(path.transform, false);
                    step.AddComponent<UISprite>();
                }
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
            foreach (var c in built) { AddSceneComponents(c); SetSceneValues(c); }
            Engine.ActivateTogether(roots);
            return built;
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
}
