// Stand-in of the Unity engine: Resources loads from the folder Application.dataRoot/Resources (ResourcesRoot
// may point elsewhere). Text files become TextAssets, PNG/JPG files Texture2Ds; art that is missing (prefabs,
// textures, materials, clips, meshes) is a blank placeholder of the asked type, a missing text asset is null.
// Prefabs are blank objects kept under an inactive holder, so that they run nothing until instantiated;
// the Player's prefabBuilder hook may give them their components.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public class TextAsset : Object
    {
        readonly byte[] data;
        public TextAsset() : this("") { }
        public TextAsset(string text) { data = System.Text.Encoding.UTF8.GetBytes(text ?? ""); }
        internal TextAsset(byte[] bytes) { data = bytes; }
        public string text { get { return System.Text.Encoding.UTF8.GetString(data); } }
        public byte[] bytes { get { return (byte[])data.Clone(); } }
        public override string ToString() { return text; }
    }

    public class ScriptableObject : Object
    {
        public static ScriptableObject CreateInstance(string className)
        {
            var t = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(className)).FirstOrDefault(x => x != null);
            return t == null ? null : CreateInstance(t);
        }
        /// <summary>Makes the object and sends it Awake and OnEnable, as the engine does.</summary>
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            Cloner.InitSerialized(so);
            Lifecycle.Call(so, "Awake");
            Lifecycle.Call(so, "OnEnable");
            return so;
        }
        public static T CreateInstance<T>() where T : ScriptableObject { return (T)CreateInstance(typeof(T)); }
        public void SetDirty() { }
    }

    public class ResourceRequest : AsyncOperation
    {
        internal ResourceRequest(Object asset) { this.asset = asset; Complete(); }
        public Object asset { get; private set; }
    }

    public static class Resources
    {
        static readonly string[] textExtensions = { ".txt", ".json", ".bytes", ".xml", ".csv", ".html", ".htm", ".yaml", ".fnt", ".md" };
        static readonly string[] imageExtensions = { ".png", ".jpg", ".jpeg" };
        static readonly Dictionary<string, Object> cache = new Dictionary<string, Object>();
        static GameObject holder;

        /// <summary>Set by the Player: fills a blank prefab (the path it was loaded by, its inactive-held root)
        /// with the components the prefab file would hold, as sceneBuilder does for scenes.</summary>
        public static Action<string, GameObject> prefabBuilder;
        static string root;

        /// <summary>The folder that Resources.Load reads; Application.dataRoot/Resources unless set.</summary>
        public static string ResourcesRoot
        {
            get { return root ?? Path.Combine(Application.dataRoot, "Resources"); }
            set { root = value; cache.Clear(); }
        }

        static string FindFile(string path, string[] extensions)
        {
            var basePath = Path.Combine(ResourcesRoot, path.Replace('\\', '/'));
            foreach (var e in extensions) if (File.Exists(basePath + e)) return basePath + e;
            return extensions == textExtensions && File.Exists(basePath) ? basePath : null;
        }

        static Object FromFile(string file, Type type)
        {
            var ext = Path.GetExtension(file).ToLowerInvariant();
            var name = Path.GetFileNameWithoutExtension(file);
            if (imageExtensions.Contains(ext))
            {
                var tex = new Texture2D(2, 2) { name = name };
                tex.LoadImage(File.ReadAllBytes(file));
                return tex;
            }
            return new TextAsset(File.ReadAllBytes(file)) { name = name };
        }

        /// <summary>A blank placeholder for missing art of that type; null for types that are data.</summary>
        static Object Blank(string path, Type type)
        {
            var name = Path.GetFileName(path);
            if (type == typeof(Object) || type == typeof(GameObject) || typeof(Component).IsAssignableFrom(type))
            {
                if (holder == null) { holder = new GameObject("Resources (prefabs)"); holder.SetActive(false); Object.DontDestroyOnLoad(holder); }
                var go = new GameObject(name);
                go.transform.SetParent(holder.transform, false);
                prefabBuilder?.Invoke(path, go);
                if (typeof(Component).IsAssignableFrom(type) && type != typeof(Transform) && !type.IsAbstract) return go.AddComponent(type);
                return type == typeof(Object) || type == typeof(GameObject) ? go : null;
            }
            if (typeof(Texture).IsAssignableFrom(type)) return new Texture2D(2, 2) { name = name };
            if (type == typeof(Material)) return new Material(Shader.Find("Standard")) { name = name };
            // No blank clip: the game looks clips up by a name made from the text to speak (AudioReader), and
            // fetches the speech when none is bundled, as the engine answers null for a path it does not hold.
            if (type == typeof(Mesh)) return new Mesh { name = name };
            if (typeof(ScriptableObject).IsAssignableFrom(type) && !type.IsAbstract) { var so = ScriptableObject.CreateInstance(type); so.name = name; return so; }
            return null;
        }

        public static Object Load(string path) { return Load(path, typeof(Object)); }
        public static T Load<T>(string path) where T : Object { return Load(path, typeof(T)) as T; }
        public static Object Load(string path, Type systemTypeInstance)
        {
            if (path == null) return null;
            var key = systemTypeInstance.FullName + ":" + path;
            Object cached;
            if (cache.TryGetValue(key, out cached) && cached != null) return cached;
            Object result = null;
            bool wantsText = systemTypeInstance == typeof(TextAsset) || systemTypeInstance == typeof(Object);
            bool wantsImage = typeof(Texture).IsAssignableFrom(systemTypeInstance) || systemTypeInstance == typeof(Object);
            var file = (wantsText ? FindFile(path, textExtensions) : null) ?? (wantsImage ? FindFile(path, imageExtensions) : null);
            if (file != null) result = FromFile(file, systemTypeInstance);
            if (result == null) result = Blank(path, systemTypeInstance);
            if (result != null) cache[key] = result;
            return result;
        }

        public static Object[] LoadAll(string path) { return LoadAll(path, typeof(Object)); }
        public static T[] LoadAll<T>(string path) where T : Object { return LoadAll(path, typeof(T)).Cast<T>().ToArray(); }
        /// <summary>Every file of that type in the folder and its subfolders.</summary>
        public static Object[] LoadAll(string path, Type systemTypeInstance)
        {
            var dir = Path.Combine(ResourcesRoot, path ?? "");
            if (!Directory.Exists(dir)) return new Object[0];
            bool text = systemTypeInstance == typeof(TextAsset) || systemTypeInstance == typeof(Object);
            bool image = typeof(Texture).IsAssignableFrom(systemTypeInstance) || systemTypeInstance == typeof(Object);
            var all = Directory.GetFiles(dir, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal)
                .Where(f => (text && textExtensions.Contains(Path.GetExtension(f).ToLowerInvariant())) || (image && imageExtensions.Contains(Path.GetExtension(f).ToLowerInvariant())))
                .Select(f => Load(Path.GetRelativePath(ResourcesRoot, f).Replace('\\', '/').Substring(0, Path.GetRelativePath(ResourcesRoot, f).Length - Path.GetExtension(f).Length), systemTypeInstance))
                .Where(o => o != null).ToList();
            return Object.TypedArray(systemTypeInstance, all);
        }

        public static ResourceRequest LoadAsync(string path) { return new ResourceRequest(Load(path)); }
        public static ResourceRequest LoadAsync<T>(string path) where T : Object { return new ResourceRequest(Load<T>(path)); }
        public static ResourceRequest LoadAsync(string path, Type type) { return new ResourceRequest(Load(path, type)); }
        public static void UnloadAsset(Object assetToUnload) { foreach (var k in cache.Where(p => ReferenceEquals(p.Value, assetToUnload)).Select(p => p.Key).ToList()) cache.Remove(k); }
        public static AsyncOperation UnloadUnusedAssets() { var op = new AsyncOperation(); op.Complete(); return op; }
        public static Object[] FindObjectsOfTypeAll(Type type) { return Object.TypedArray(type, Object.LiveOfType(type, true)); }
        public static T[] FindObjectsOfTypeAll<T>() where T : Object { return Object.LiveOfType(typeof(T), true).Cast<T>().ToArray(); }
    }
}
