// Stand-in of the Unity engine: scenes are not written; a scene here is a name that objects belong to.
// Loading a scene (SceneManager.LoadScene*, Application.LoadLevel*) happens on the next frame, as in the engine:
// a single load destroys the root objects of the scenes left (not those kept by DontDestroyOnLoad), records
// the new scene, calls SceneManager.sceneBuilder (the Player's hook that builds the scene's root objects),
// then raises sceneLoaded; the AsyncOperation completes then.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }
    public struct LoadSceneParameters
    {
        public LoadSceneMode loadSceneMode { get; set; }
        public LoadSceneParameters(LoadSceneMode mode) : this() { loadSceneMode = mode; }
    }

    public struct Scene
    {
        internal static readonly Scene DontDestroyOnLoadScene = new Scene { name = "DontDestroyOnLoad", buildIndex = -1, isLoaded = true };
        public string name { get; internal set; }
        public int buildIndex { get; internal set; }
        public bool isLoaded { get; internal set; }
        public string path { get { return name; } }
        public int handle { get { return name == null ? 0 : name.GetHashCode(); } }
        public bool IsValid() { return name != null; }
        public GameObject[] GetRootGameObjects()
        {
            var self = this;
            return Object.FindObjectsOfType<GameObject>(true).Where(g => g.transform.parent == null && g.scene == self).ToArray();
        }
        public static bool operator ==(Scene a, Scene b) { return a.name == b.name; }
        public static bool operator !=(Scene a, Scene b) { return a.name != b.name; }
        public override bool Equals(object o) { return o is Scene && (Scene)o == this; }
        public override int GetHashCode() { return name == null ? 0 : name.GetHashCode(); }
    }

    public static partial class SceneManager
    {
        static Scene active = new Scene { name = "Splash", buildIndex = 0, isLoaded = true };
        static readonly List<Scene> loaded = new List<Scene> { active };

        /// <summary>The scenes of the build, in build order (the Player may set them); a name not in it gets the next index.</summary>
        public static readonly List<string> buildScenes = new List<string>();
        /// <summary>Set by the Player: builds the root objects of the scene of that name, as loading the scene file would.</summary>
        public static Action<string> sceneBuilder;

        public static event UnityEngine.Events.UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityEngine.Events.UnityAction<Scene> sceneUnloaded;
        public static event UnityEngine.Events.UnityAction<Scene, Scene> activeSceneChanged;

        public static Scene GetActiveScene() { return active; }
        public static Scene GetSceneByName(string name) { return loaded.FirstOrDefault(s => s.name == name); }
        public static Scene GetSceneByBuildIndex(int index) { return loaded.FirstOrDefault(s => s.buildIndex == index); }

        static int IndexOf(string name) { int i = buildScenes.IndexOf(name); if (i < 0) { buildScenes.Add(name); i = buildScenes.Count - 1; } return i; }
        static string NameOf(int index) { while (buildScenes.Count <= index) buildScenes.Add("Scene" + buildScenes.Count); return buildScenes[index]; }

        /// <summary>Loads the scene now (the engine's work of one scene load), then completes the operation.</summary>
        static void DoLoad(string name, LoadSceneMode mode, AsyncOperation op)
        {
            var scene = new Scene { name = name, buildIndex = IndexOf(name), isLoaded = true };
            if (mode == LoadSceneMode.Single)
            {
                foreach (var go in Object.FindObjectsOfType<GameObject>(true).Where(g => g.transform.parent == null && g.scene != Scene.DontDestroyOnLoadScene).ToArray())
                    go.DestroyNow();
                var left = loaded.ToArray();
                loaded.Clear();
                foreach (var s in left) if (s != scene) sceneUnloaded?.Invoke(s);
            }
            loaded.RemoveAll(s => s == scene);
            loaded.Add(scene);
            var old = active;
            if (mode == LoadSceneMode.Single) { active = scene; Time.levelLoadedAt = Time.time; }
            // Objects the builder makes belong to the scene being loaded.
            var keep = active; active = scene;
            try { sceneBuilder?.Invoke(name); }
            finally { active = mode == LoadSceneMode.Single ? scene : keep; }
            sceneLoaded?.Invoke(scene, mode);
            if (mode == LoadSceneMode.Single && old != scene) activeSceneChanged?.Invoke(old, scene);
            op.Complete();
        }

        static AsyncOperation Schedule(string name, LoadSceneMode mode)
        {
            var op = new AsyncOperation();
            Action poll = null;
            poll = () =>
            {
                if (!op.allowSceneActivation) return;
                Engine.framePolls.Remove(poll);
                DoLoad(name, mode, op);
            };
            Engine.framePolls.Add(poll);
            return op;
        }

        public static void LoadScene(string sceneName) { Schedule(sceneName, LoadSceneMode.Single); }
        public static void LoadScene(string sceneName, LoadSceneMode mode) { Schedule(sceneName, mode); }
        public static void LoadScene(int sceneBuildIndex) { Schedule(NameOf(sceneBuildIndex), LoadSceneMode.Single); }
        public static void LoadScene(int sceneBuildIndex, LoadSceneMode mode) { Schedule(NameOf(sceneBuildIndex), mode); }
        public static Scene LoadScene(string sceneName, LoadSceneParameters parameters) { Schedule(sceneName, parameters.loadSceneMode); return new Scene { name = sceneName, buildIndex = IndexOf(sceneName) }; }
        public static AsyncOperation LoadSceneAsync(string sceneName) { return Schedule(sceneName, LoadSceneMode.Single); }
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode) { return Schedule(sceneName, mode); }
        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex) { return Schedule(NameOf(sceneBuildIndex), LoadSceneMode.Single); }
        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex, LoadSceneMode mode) { return Schedule(NameOf(sceneBuildIndex), mode); }
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneParameters parameters) { return Schedule(sceneName, parameters.loadSceneMode); }

        /// <summary>Destroys the scene's root objects and forgets it.</summary>
        public static AsyncOperation UnloadSceneAsync(string sceneName) { return UnloadSceneAsync(GetSceneByName(sceneName)); }
        public static AsyncOperation UnloadSceneAsync(int sceneBuildIndex) { return UnloadSceneAsync(GetSceneByBuildIndex(sceneBuildIndex)); }
        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            var op = new AsyncOperation();
            if (!scene.IsValid()) return null;
            foreach (var go in scene.GetRootGameObjects()) Object.Destroy(go);
            loaded.RemoveAll(s => s == scene);
            sceneUnloaded?.Invoke(scene);
            op.Complete();
            return op;
        }

        internal static void Reset()
        {
            active = new Scene { name = "Splash", buildIndex = 0, isLoaded = true };
            loaded.Clear(); loaded.Add(active);
        }
    }
}
