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
                "SocialManager" },
            ["Maker3DStart"] = new[] { "ReferenceManagerStart", "DesignManager", "SelectedGalleryItem", "Search", "GameBrowser", "ChallengeBrowser",
                "IsoWorld", "HomeMenu", "TemplateBrowser", "ScreenShot", "GetSnapShot", "ColourQuantizer", "GameMaker", "DesktopInputManager", "ShapeCapture", "ShapeExplorer" },
            ["Maker3DEditor"] = new[] { "ReferenceManagerEditor", "ShapeManager", "ShapeEditor", "DimensionsManager", "CameraCubeController",
                "HeroEditor", "Controller", "ShapePanelManager", "VoxelPanelManager",
                "TextPanelState", "PopulateAssets", "World" },
        };

        /// <summary>The doodler's base model scenes (PaintCurveMeshComponent.LoadModel): each holds one root,
        /// "Doodler Model", over the model (art: a blank mesh with a blank material).</summary>
        public static readonly string[] DoodlerModels = { "DoodlerOcto", "DoodlerCone", "DoodlerCube", "DoodlerLuggageTag", "DoodlerPlaque",
            "DoodlerBearing", "DoodlerDoll", "DoodlerElephant", "DoodlerElfHead", "DoodlerMoai", "DoodlerNeko", "DoodlerSquirrel", "DoodlerTreeFrog" };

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
            // The voxel module's volume, which the World's ModifyTerrain edits.
            ["ReferenceManagerEditor.voxelObject"] = new[] { "PicaVoxel.Volume" },
            // The in-app notification banner opens and closes with its scale tween.
            ["NotificationsManager.inAppNotificationObject"] = new[] { "TweenScale" },
            // The shape drawer: its curve editor on the mesh creator, the name input's localisation glue.
            ["ShapeEditor.meshCreator"] = new[] { "RuntimeEditor" },
            ["ShapeEditor.inputName"] = new[] { "SL_NGUIInput" },
        };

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
            // Each background colour button holds its selection mark and its colour swatch.
            var start = c as ReferenceManagerStart;
            if (start != null)
                foreach (var button in start.bgColorButtons)
                    if (button != null && button.transform.Find("color") == null)
                    {
                        new GameObject("selected").transform.SetParent(button.transform, false);
                        var swatch = new GameObject("color");
                        swatch.transform.SetParent(button.transform, false);
                        swatch.AddComponent<UISprite>();
                    }
            // The drawer's draw button opens the shape drawer; the drawer and the capture panel start hidden.
            var shapes = c as ShapePanelManager;
            if (shapes != null && shapes.drawButton != null) EventDelegate.Add(shapes.drawButton.onClick, () => shapes.OnDrawButtonClicked());
            var drawer = c as ShapeEditor;
            if (drawer != null && drawer.meshCreator != null) drawer.meshCreator.SetActive(false);
            var capture = c as ShapeCapture;
            if (capture != null && capture.rootPanel != null) capture.rootPanel.SetActive(false);
            // The doodler: its painter with the parents of its curves and model and its tube materials, and
            // DoodlerIO on the doodler object over that painter; the doodler is hidden until a doodle opens.
            var editorRefs = c as ReferenceManagerEditor;
            if (editorRefs != null && editorRefs.doodlerPainter != null && editorRefs.doodlerObject != null)
            {
                var painter = editorRefs.doodlerPainter;
                foreach (var part in new[] { "Curves", "MainObject" })
                    if (painter.transform.Find(part) == null) new GameObject(part).transform.SetParent(painter.transform, false);
                if (painter.material == null) painter.material = new Material(Shader.Find("Standard")) { name = "Tube" };
                if (painter.selectedMaterial == null) painter.selectedMaterial = new Material(Shader.Find("Standard")) { name = "Selected tube" };
                (editorRefs.doodlerObject.GetComponent<DoodlerIO>() ?? editorRefs.doodlerObject.AddComponent<DoodlerIO>()).painter = painter;
                editorRefs.doodlerObject.SetActive(false);
            }
            // The skybox material that the background colour tints (art: a blank one).
            var designs = c as DesignManager;
            if (designs != null && designs.skyboxMat == null) designs.skyboxMat = new Material(Shader.Find("Standard")) { name = "skybox" };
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
            if (Array.IndexOf(DoodlerModels, scene) >= 0)
            {
                var model = new GameObject(scene);
                model.transform.SetParent(new GameObject("Doodler Model").transform, false);
                model.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = scene };
                model.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = scene };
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
