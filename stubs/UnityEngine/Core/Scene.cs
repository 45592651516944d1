// Stand-in of the Unity engine: scenes are not written; a scene here is a name that objects belong to.
namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal static readonly Scene DontDestroyOnLoadScene = new Scene { name = "DontDestroyOnLoad", buildIndex = -1, isLoaded = true };
        public string name { get; internal set; }
        public int buildIndex { get; internal set; }
        public bool isLoaded { get; internal set; }
        public string path { get { return name; } }
        public bool IsValid() { return name != null; }
        public static bool operator ==(Scene a, Scene b) { return a.name == b.name; }
        public static bool operator !=(Scene a, Scene b) { return a.name != b.name; }
        public override bool Equals(object o) { return o is Scene && (Scene)o == this; }
        public override int GetHashCode() { return name == null ? 0 : name.GetHashCode(); }
    }

    public static partial class SceneManager
    {
        static Scene active = new Scene { name = "Splash", buildIndex = 0, isLoaded = true };
        public static Scene GetActiveScene() { return active; }
        public static bool SetActiveScene(Scene scene) { active = scene; return true; }
    }
}
