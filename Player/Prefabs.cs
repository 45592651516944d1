// The host's part of loading a prefab from Resources: prefab files are not written, so a prefab the game
// loads by path comes as a blank object (the engine stand-in's Resources), and this gives it the component
// that the game reads off it, as the prefab file would.
using System.Collections.Generic;
using UnityEngine;

namespace Player
{
    public static class Prefabs
    {
        /// <summary>The component class of each prefab path that the game's code takes from it.</summary>
        public static readonly Dictionary<string, string> Components = new Dictionary<string, string>
        {
            ["Prefabs/StagingIndicator"] = "StagingServerIndicatorUI",
            ["Prefabs/QuizUI"] = "QuizDisplay",
            ["Prefabs/PopupMembersOnly"] = "PopupMembersOnly",
            ["Prefabs/HeroLookSavePanel"] = "HeroLookSavePanelUI",
            ["Prefabs/DesignReplayerUI"] = "ReplayerUIManager",
            ["Prefabs/DesignBrowser"] = "InfiniteScrollDesigns",
            ["Prefabs/SpecialModeUI"] = "SpecialModeUIController",
            ["SnappingIndicator"] = "SnapIndicator",
            ["prefab_UniflowBackground"] = "UniflowZoomBackground",
            ["prefab_UniflowThumbnail"] = "MeshRenderer",
        };

        public static void Build(string path, GameObject prefab)
        {
            string name;
            if (!Components.TryGetValue(path, out name)) return;
            var type = Scenes.TypeOf(name);
            if (type == null) return;
            var c = prefab.AddComponent(type);
            Engine.FillSerializedFields(c);
        }
    }
}
