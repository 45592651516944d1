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
                "MaskedMakers", "LocalAssessmentManager", "SocialManager" },
            ["Maker3DStart"] = new[] { "ReferenceManagerStart", "DesignManager", "SelectedGalleryItem", "Search", "GameBrowser", "ChallengeBrowser",
                "IsoWorld", "HomeMenu", "TemplateBrowser", "ScreenShot", "GetSnapShot", "ColourQuantizer", "GameMaker", "DesktopInputManager", "ShapeCapture", "ShapeExplorer" },
            ["Maker3DEditor"] = new[] { "ReferenceManagerEditor", "ShapeManager", "ShapeEditor", "DimensionsManager", "CameraCubeController",
                "HeroEditor", "Controller", "ShapePanelManager", "VoxelPanelManager", "CompleteStepsHandler" },
        };

        /// <summary>Components that the scene gives the object that a manager's field names (Class.field), or every
        /// object that holds a class (Class), beside the field's or class's own; the game gets them with GetComponent.</summary>
        public static readonly Dictionary<string, string[]> SceneComponents = new Dictionary<string, string[]>
        {
            // The game's cameras are NGUI cameras: it switches each one's UICamera with it.
            ["Camera"] = new[] { "UICamera" },
            ["UserSettings.connectionIndicatorLabel"] = new[] { "TweenColor" },
            ["UserSettings.pointsFill"] = new[] { "UISprite" },
            ["SocialManager.versionLabel"] = new[] { "BoxCollider" },
            ["PopupManager.popupInfoPrefab"] = new[] { "SimplePopup" },
            ["PopupManager.loadingIndicatorPrefab"] = new[] { "LoadingIndicator", "UIPanel" },
            ["PopupManager.popupInfo2RowPrefab"] = new[] { "SimplePopup" },
            ["UserSettings.incomingPointsFill"] = new[] { "UISprite" },
            ["ReferenceManagerSplash.movieBase"] = new[] { "CaptureBase" },
            ["AvatarMovement"] = new[] { "AI.NavMeshAgent", "Animator" },
            ["LoginManager.makersLogoTweener"] = new[] { "MeshRenderer" },
            ["DesignManager.gridPanel"] = new[] { "UIScrollView" },
            ["AttributionPanel.authorLabel"] = new[] { "UIButton" },
            ["SelectedGalleryItem.myDesignsHighlight"] = new[] { "Animator" },
            ["SelectedGalleryItem.baseAuthorLabel"] = new[] { "BoxCollider" },
            ["NotificationsManager.inAppNotificationObject"] = new[] { "TweenScale" },
            ["InfiniteScrollMessages.scrollView"] = new[] { "UIPanel" },
            ["PopupManager.userPopup"] = new[] { "UserPopup" },
        };

        /// <summary>Serialized fields (Class.field) that the scene leaves empty: runtime state that the game sets itself.</summary>
        public static readonly string[] LeftEmpty = { "DesignManager.selectedGalleryItem", "PopupManager.currentTextPopup" };

        /// <summary>Panels (Class.field) that the scene holds hidden until the game shows them.</summary>
        public static readonly string[] StartHidden = { "ChallengeManager.checkpointRoot", "UserSettings.settingsSettings", "MeshImporter.panel",
            "MeshImporter.uploadProgressObject", "LevelUpStinger.rootObject", "CompleteStepsHandler.completeMasterPanel",
            "LocalAssessmentManager.PasswordPanel", "LocalAssessmentManager.LocalAssessmentPanel", "MaskedMakers.rootObject", "ShapePanelManager.panelEditor" };

        /// <summary>How many design tiles the gallery's wrap content holds; the game recycles them as it scrolls.</summary>
        public const int GalleryTiles = 12;

        static void AddSceneComponents(Component root)
        {
            foreach (var c in root.GetComponentsInChildren<Component>(true))
                foreach (var entry in SceneComponents)
                {
                    var parts = entry.Key.Split('.');
                    if (parts[0] != c.GetType().Name) continue;
                    var target = parts.Length == 1 ? c : c.GetType().GetField(parts[1], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(c);
                    var go = target is Component ? ((Component)target).gameObject : target as GameObject;
                    if (go == null) continue;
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

        // What the scene sets beyond references and the game's code relies on: the login screen's lists of earlier
        // users start with their placeholder entry (item 0, "a new user"), before the names saved on this machine, and
        // its makers logo fades to clear;
        // beside the challenge objects lies the "path" of steps that they find by name and colour.
        static void SetSceneValues(Component c)
        {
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
            foreach (var field in LeftEmpty.Where(e => e.StartsWith(c.GetType().Name + ".", StringComparison.Ordinal)))
                c.GetType().GetField(field.Substring(field.IndexOf('.') + 1)).SetValue(c, null);
            foreach (var field in StartHidden.Where(e => e.StartsWith(c.GetType().Name + ".", StringComparison.Ordinal)))
                ((GameObject)c.GetType().GetField(field.Substring(field.IndexOf('.') + 1)).GetValue(c)).SetActive(false);
            // The gallery's tiles, each with its click handler, lie under its wrap content.
            var designs = c as DesignManager;
            if (designs != null && designs.wrapContent.transform.childCount == 0)
                for (int i = 0; i < GalleryTiles; i++)
                {
                    var tile = new GameObject("BrowserItem" + i);
                    tile.transform.SetParent(designs.wrapContent.transform, false);
                    Engine.FillSerializedFields(tile.AddComponent<BrowserItemClick>(), 1);
                }
            // The design page's buttons: the author's picture opens the user popup, whose follow button follows
            // or unfollows; the more menu holds the report button.
            var page = c as SelectedGalleryItem;
            if (page != null && page.authorPicture.GetComponent<EventManager>() == null)
            {
                Button(page.authorPicture.gameObject, EventManager.enuClickType.ShowUserPopup).objectToUse = PopupManager.Instance.userPopup;
                Button(Child(page.moreButtonPopout.gameObject, "Button (ReportDesign)"), EventManager.enuClickType.ShowTextInputPopup);
            }
            var popups = c as PopupManager;
            if (popups != null && popups.reportDesignPrefab.GetComponent<ReportPopup>() == null)
            {
                Button(Child(popups.userPopup, "Button (Follow)"), EventManager.enuClickType.FollowOrUnfollowUser);
                var report = popups.reportDesignPrefab.AddComponent<ReportPopup>();
                Engine.FillSerializedFields(report);
                report.optionsScreen.buttonNext.AddComponent<UIButton>();
                report.optionsScreen.buttonNext.AddComponent<UIButtonScale>();
            }
            // The notification types that the in-app banner (hidden until one comes) shows, the message centre's groups (group 0:
            // comments) and its list's rows.
            var notifications = c as NotificationsManager;
            if (notifications != null && notifications.notificationTypes.Length == 0)
            {
                notifications.notificationTypes = new[] { "competition", "comment", "liked", "featured", "user_mention", "design_hot", "design_hot_school",
                    "new_followed_design", "comment_multiple", "liked_multiple", "mesh_uploaded", "mesh_ready", "message", "direct_message", "graphics_change",
                    "set_password", "tokens", "in_school_prompt", "teacher_challenge", "challenge_pass", "challenge_fail", "challenge_feedback", "challenge_share",
                    "game_share", "prompt_to_review", "design_stl_ready", "design_zip_ready", "auto_update", "makers_promise" }
                    .Select(t => new NotificationType { typeName = t }).ToArray();
                notifications.inAppNotificationObject.SetActive(false);
                for (int i = 0; i < GalleryTiles; i++)
                    Engine.FillSerializedFields(Child(notifications.messageScroller.wrapContent.gameObject, "Message" + i).AddComponent<NotificationDisplay>(), 1);
                notifications.notificationGroupMetaInfos = new[] { "Comments", "CyneRa", "Replies" }.Select(g => new NotificationGroupMetaInfo { name = g, labelKey = "" }).ToArray();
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
            // The message centre starts hidden.
            var settings = c as UserSettings;
            if (settings != null) settings.messagesPanel.SetActive(false);
            // The news modal starts hidden; its items (news item prefab copies) go into a grid inside a scroll view.
            var news = c as NewsManager;
            if (news != null && news.newsItemGrid.GetComponent<UIGrid>() == null)
            {
                news.newsModal.SetActive(false);
                var view = Child(news.newsModal, "ScrollView");
                view.AddComponent<UIPanel>();
                view.AddComponent<UIScrollView>();
                news.newsItemGrid.transform.SetParent(view.transform, false);
                news.newsItemGrid.AddComponent<UIGrid>();
                news.newsScrollBar.AddComponent<UIScrollBar>();
                Engine.FillSerializedFields(news.newsItemPrefab.AddComponent<NewsItem>(), 1);
            }
            // The hero editor's finish panel holds its finish button.
            var hero = c as HeroEditor;
            if (hero != null && hero.heroFinishPanel.GetComponentInChildren<UIButton>(true) == null)
                Child(hero.heroFinishPanel, "Finish").AddComponent<UIButton>();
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

        static GameObject Child(GameObject parent, string name)
        {
            var child = new GameObject(name);
            child.transform.SetParent(parent.transform, false);
            return child;
        }

        static EventManager Button(GameObject go, EventManager.enuClickType click)
        {
            var button = go.AddComponent<EventManager>();
            button.clicktype = click;
            return button;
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
