// The host's part of loading a scene: scenes are not written, so each scene's root objects are built here,
// one object per manager that the scene holds, inactive while they are filled in, then activated together
// so that Awake and OnEnable run as they do when the engine loads a scene. As the scene file would, each
// manager's serialized fields that name another root of the scene are pointed at it, and the other null
// GameObject/Component fields get blank child objects (Engine.FillSerializedFields). A manager whose class
// does not compile yet is left out with a line in the log.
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
            [Splash] = new[] { "ReferenceManagerSplash", "SocialManager", "LoginManager", "HandleSocialEvents", "PopupManager", "MakerAssets",
                "UserSettings", "MeshManager", "NotificationsManager", "NewsManager", "Competition", "PerfManager", "AnalyticsManager",
                "ChallengeManager", "Onboarding", "TODOList", "HelpManager", "MECharacterManager", "GenericEventHandler",
                "OperationCancelController", "MeshImporter", "PrinterManager", "DesktopInputManager", "FirebaseManager", "CameraFader" },
            ["Maker3DStart"] = new[] { "ReferenceManagerStart", "DesignManager", "SelectedGalleryItem", "Search", "GameBrowser", "ChallengeBrowser",
                "IsoWorld", "HomeMenu", "TemplateBrowser", "ScreenShot", "GetSnapShot", "ColourQuantizer" },
            ["Maker3DEditor"] = new[] { "ReferenceManagerEditor", "ShapeManager", "ShapeEditor", "DimensionsManager", "CameraCubeController",
                "HeroEditor", "Controller", "GameMaker", "ShapePanelManager", "VoxelPanelManager", "ShapeExplorer" },
        };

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
                var type = Game.GetType(name);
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
            foreach (var go in roots) go.SetActive(true);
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
