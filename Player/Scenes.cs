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
                "IsoWorld", "HomeMenu", "TemplateBrowser", "ScreenShot", "GetSnapShot", "ColourQuantizer", "GameMaker", "DesktopInputManager", "ShapeCapture", "ShapeExplorer", "ShapePanelManager" },
            ["Maker3DEditor"] = new[] { "ReferenceManagerEditor", "ShapeManager", "ShapeEditor", "DimensionsManager", "CameraCubeController",
                "HeroEditor", "Controller", "VoxelPanelManager",
                "PopulateAssets", "ReplayManager" },
            // The avatar designer's asset scenes, one a body type: the customization that the designer finds by name.
            ["UMAAssetsMale"] = new[] { "UMACustomization" },
            ["UMAAssetsFemale"] = new[] { "UMACustomization" },
            ["UMAAssetsTroll"] = new[] { "UMACustomization" },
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
            ["SocialManager.versionLabel"] = new[] { "BoxCollider" },
            ["PopupManager.popupInfoPrefab"] = new[] { "SimplePopup" },
            ["PopupManager.loadingIndicatorPrefab"] = new[] { "LoadingIndicator", "UIPanel" },
            ["PopupManager.popupInfo2RowPrefab"] = new[] { "SimplePopup" },
            ["UserSettings.incomingPointsFill"] = new[] { "UISprite" },
            ["ReferenceManagerSplash.movieBase"] = new[] { "CaptureBase" },
            ["AvatarMovement"] = new[] { "AI.NavMeshAgent", "Animator" },
            ["LoginManager.makersLogoTweener"] = new[] { "MeshRenderer" },
            // A hero is animated, and its model is a child with a renderer (Hero.Clear renames it "Base").
            ["Hero"] = new[] { "Animator" },
            ["Hero/Body"] = new[] { "SkinnedMeshRenderer" },
            ["HeroEditor.heroFinishPanel/finishButton"] = new[] { "UIButton" },
            // The hero editor bakes the base model into a collider for clicking parts.
            ["Hero.baseModelTransform"] = new[] { "SkinnedMeshRenderer", "BoxCollider" },
            ["ReferenceManagerSplash.editorShapesCamera"] = new[] { "CameraOrbit", "UIViewport" },
            ["PaletteColor"] = new[] { "MeshRenderer" },
            // The doodler's painter finds its two holders by name.
            ["ReferenceManagerEditor.doodlerPainter/MainObject"] = new string[0],
            ["ReferenceManagerEditor.doodlerPainter/Curves"] = new string[0],
            ["ReferenceManagerEditor.simplePlatformObject"] = new[] { "MeshRenderer" },
            // The dialogue box types its text out.
            ["MECharacterManager.dialogueTextLabel"] = new[] { "TypewriterEffect" },
            // The avatar designer: its body type buttons, its bone targets' model and its three avatar prefabs.
            ["ReferenceManagerStart.avatarGenderPanel/ButtonBoy"] = new[] { "UIButtonSelectable" },
            ["ReferenceManagerStart.avatarGenderPanel/ButtonGirl"] = new[] { "UIButtonSelectable" },
            ["ReferenceManagerStart.avatarGenderPanel/ButtonTroll"] = new[] { "UIButtonSelectable" },
            ["CharacterPoser.boneTargetPrefab"] = new[] { "MeshRenderer" },
            ["Controller.man"] = new[] { "UMA.UMADynamicAvatar" },
            ["Controller.girl"] = new[] { "UMA.UMADynamicAvatar" },
            ["Controller.troll"] = new[] { "UMA.UMADynamicAvatar" },
            ["ReferenceManagerStart.avatarPlayPausePanel/ButtonPlayPause"] = new[] { "UIButtonSelectable" },
            // The hero walks the world with a navigation agent.
            ["ReferenceManagerSplash.editorHero"] = new[] { "AI.NavMeshAgent" },
        };

        static void AddSceneComponents(Component root)
        {
            foreach (var c in root.GetComponentsInChildren<Component>(true))
                foreach (var entry in SceneComponents)
                {
                    var child = entry.Key.Split('/');
                    var parts = child[0].Split('.');
                    if (parts[0] != c.GetType().Name) continue;
                    var target = parts.Length == 1 ? c : c.GetType().GetField(parts[1], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(c);
                    var go = target is Component ? ((Component)target).gameObject : target as GameObject;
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

        static Transform NewChild(GameObject parent, string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            return go.transform;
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
                // The class login screen shows only when a class logs in.
                login.massLoginScreen.SetActive(false);
            }
            // The hero editor's palette: ten hair colours, one a preset button ("Preset (n)", its tick hidden), and
            // the skin buttons, each showing its colour on its first child.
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
                // Its costume materials (blank art).
                foreach (var field in typeof(HeroEditor).GetFields().Where(f => f.FieldType == typeof(Material) && f.GetValue(hero) == null))
                    field.SetValue(hero, new Material(Shader.Find("Standard")) { name = field.Name });
                // No part button is selected until one is picked.
                hero.selectedPartButton = null;
                if (hero.skinButtonParent.childCount == 0)
                    foreach (var skin in new[] { "F5D0B0", "E0AC80", "C68642", "8D5524", "5C3A1E" })
                    {
                        var button = NewChild(hero.skinButtonParent.gameObject, "Skin" + skin);
                        NewChild(button.gameObject, "Colour").gameObject.AddComponent<UISprite>().color = Opaque(skin);
                    }
            }
            // The two characters of the scene: each is a user of the server's character list, with its dialogue file.
            if (c is IsoWorld) SetCharacter(((IsoWorld)c).missionMakerCharacter, MissionMakerId, "missionMaker");
            if (c is MECharacterManager) SetCharacter(((MECharacterManager)c).trainingLabCharacter, TrainingLabId, "trainingLab");
            // The avatar designer's body type panel shows when a new avatar is started.
            if (c is ReferenceManagerStart) ((ReferenceManagerStart)c).avatarGenderPanel.SetActive(false);
            // Its animation buttons, each named after the animation it plays.
            if (c is ReferenceManagerStart && ((ReferenceManagerStart)c).avatarAnimationsPanel.transform.Find("AvatarAnimations") == null)
            {
                var animations = NewChild(((ReferenceManagerStart)c).avatarAnimationsPanel, "AvatarAnimations").gameObject;
                foreach (var name in new[] { "Idle", "Walk", "Wave" }) NewChild(animations, name).gameObject.AddComponent<UIButtonSelectable>();
            }
            // Its body sliders, in one group a body area, each named after the body value it sets.
            if (c is ReferenceManagerStart && ((ReferenceManagerStart)c).sliderParentObjects.All(p => p.transform.childCount == 0))
                ((ReferenceManagerStart)c).sliderParentObjects = new[] { ("overview", "height,weight"), ("head", "headSize,earsSize"),
                    ("upper body", "armLength,handsSize"), ("lower body", "legsSize,feetSize") }.Select(g =>
                    {
                        var group = NewChild(c.gameObject, g.Item1).gameObject;
                        foreach (var name in g.Item2.Split(',')) NewChild(group, name).gameObject.AddComponent<UISlider>().value = 0.5f;
                        return group;
                    }).ToArray();
            // The avatar designer's animations and the recipe of each body type's prefab.
            var designer = c as Controller;
            if (designer != null)
            {
                designer.umaData = null;
                designer.animatorController = new RuntimeAnimatorController { animationClips = new[] { "Idle", "Walk", "Wave" }.Select(n => new AnimationClip { name = n }).ToArray() };
                foreach (var (prefab, race) in new[] { (designer.man, "HumanMale"), (designer.girl, "HumanFemale"), (designer.troll, "Elven") })
                {
                    var recipe = ScriptableObject.CreateInstance<UMA.UMATextRecipe>();
                    recipe.Save(new UMA.UMAData.UMARecipe { raceName = race }, null);
                    var avatar = prefab.GetComponent<UMA.UMADynamicAvatar>();
                    avatar.umaRecipe = recipe;
                    // The avatar's data, context and generator are made when it is built, not held by the prefab.
                    foreach (var made in new Component[] { avatar.umaData, avatar.context, avatar.umaGenerator }) UnityEngine.Object.DestroyImmediate(made.gameObject);
                    avatar.umaData = null; avatar.context = null; avatar.umaGenerator = null;
                }
            }
            var editor = c as ShapeManager;
            if (editor != null)
            {
                foreach (ShapeUIType type in Enum.GetValues(typeof(ShapeUIType))) editor.cachedShapeUIs[type] = null;
                foreach (var field in typeof(ShapeManager).GetFields().Where(f => f.FieldType == typeof(Material) && f.GetValue(editor) == null))
                    field.SetValue(editor, new Material(Shader.Find("Standard")) { name = field.Name });
            }
            var challenges = c as ChallengeManager;
            // The checkpoint screens show only while a checkpoint is running.
            if (challenges != null) challenges.checkpointRoot.SetActive(false);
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
