// Stand-in of Unity's AssetBundleManager sample. No asset bundles ship with the scripts: loading a bundled level
// loads the scene of that name through the engine (whose scene builder makes its root objects) and then runs
// the builder that a stand-in registered for that level name (e.g. the TTF Text font store). With no bundles to
// wait for, the manager is initialised from the start, as a loaded one is, and an engine reset leaves it so.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace AssetBundles
{
    public abstract class AssetBundleLoadOperation : IEnumerator
    {
        public object Current { get { return null; } }
        public bool MoveNext() { return !IsDone(); }
        public void Reset() { }
        public abstract bool IsDone();
    }

    public class AssetBundleLoadLevelOperation : AssetBundleLoadOperation
    {
        public readonly string assetBundleName, levelName;
        public readonly bool isAdditive;
        readonly AsyncOperation load;
        bool done;

        public AssetBundleLoadLevelOperation(string assetBundleName, string levelName, bool isAdditive)
        {
            this.assetBundleName = assetBundleName; this.levelName = levelName; this.isAdditive = isAdditive;
            load = UnityEngine.SceneManagement.SceneManager.LoadSceneAsync(levelName, isAdditive ? UnityEngine.SceneManagement.LoadSceneMode.Additive : UnityEngine.SceneManagement.LoadSceneMode.Single);
        }

        public override bool IsDone()
        {
            if (!load.isDone) return false;
            if (!done)
            {
                done = true;
                Action build;
                if (AssetBundleManager.levelBuilders.TryGetValue(levelName, out build)) build();
            }
            return true;
        }
    }

    public class AssetBundleManager : MonoBehaviour
    {
        internal static readonly Dictionary<string, Action> levelBuilders = new Dictionary<string, Action>();
        static string baseDownloadingURL = "AssetBundles";

        static AssetBundleManager() { Engine.Resetting += () => baseDownloadingURL = "AssetBundles"; }

        /// <summary>Registers what a bundled level puts in the scene.</summary>
        public static void RegisterLevel(string levelName, Action build) { levelBuilders[levelName] = build; }


        public static void SetSourceAssetBundleDirectoryBase()
        {
            baseDownloadingURL = System.IO.Path.Combine(Application.streamingAssetsPath, "AssetBundles");
        }

        public static bool IsInitialized() { return baseDownloadingURL != null; }

        public static AssetBundleLoadOperation LoadLevelAsync(string assetBundleName, string levelName, bool isAdditive)
        {
            return new AssetBundleLoadLevelOperation(assetBundleName, levelName, isAdditive);
        }
    }
}
