// The host's part of loading a prefab from Resources: prefab files are not written, so a prefab the game
// loads by path comes as a blank object (the engine stand-in's Resources), and this gives it the component
// that the game reads off it, as the prefab file would.
using System.Collections.Generic;
using System.Linq;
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
            ["Prefabs/SpecialModeUI"] = "SpecialModeUIController",
            ["SnappingIndicator"] = "SnapIndicator",
            ["Prefabs/SnappingToolController"] = "SnappingToolController",
            ["prefab_UniflowBackground"] = "UniflowZoomBackground",
            ["prefab_UniflowThumbnail"] = "MeshRenderer",
            ["Prefabs/PathStatusDot"] = "UISprite",
        };

        /// <summary>Children of a prefab ("name:Component", the component left out where none is read) that the game
        /// finds by name or with GetComponentInChildren.</summary>
        public static readonly Dictionary<string, string[]> Children = new Dictionary<string, string[]>
        {
            ["Prefabs/PathStatusUI"] = new[] { "Table:UITable", "Label:UILabel", "Flag:", "FinishFlag:UISprite", "SentIcon:UISprite", "FeedbackButton:UIButton" },
            // The replayer's pages, each named for its page (ReplayerUIPage).
            ["Prefabs/DesignReplayerUI"] = new[] { "ReplayUI:ReplayUIUnit", "LearnUI:ReplayLearnUIUnit", "LearnFinishUI:ReplayerFinishUIUnit", "StartUI:ReplayerStartUIUnit" },
            ["Prefabs/PopupShaperImport"] = new[] { "Button (Design):UIButton", "Button (STL):UIButton", "Button (Close):UIButton", "overlay:UIWidget" },
            ["Prefabs/DesignBrowser"] = new[] { "scrollPanel:UIPanel" },
            // The side panel of each special mode, named for its mode (SpecialModeUIType).
            ["Prefabs/SpecialModeUI"] = new[] { "Boolean:BooleanSidePanelUI", "Grouping:GroupingSidePanelUI" },
        };

        public static void Build(string path, GameObject prefab)
        {
            string name;
            string[] children;
            if (Children.TryGetValue(path, out children))
                foreach (var child in children)
                {
                    var go = new GameObject(child.Split(':')[0]);
                    go.transform.SetParent(prefab.transform, false);
                    var part = child.EndsWith(":") ? null : Scenes.TypeOf(child.Split(':')[1]);
                    if (part != null) Engine.FillSerializedFields(go.AddComponent(part));
                }
            // The design browser's list is its scroll view's wrap content, over rows that import the design clicked.
            if (path == "Prefabs/DesignBrowser")
            {
                var panel = prefab.transform.GetChild(0).gameObject;
                Engine.FillSerializedFields(panel.AddComponent<UIScrollView>(), 1);
                var wrap = new GameObject("Designs");
                wrap.transform.SetParent(panel.transform, false);
                for (int i = 0; i < Scenes.GalleryTiles; i++)
                {
                    var row = new GameObject("Design" + i, typeof(UIButton));
                    row.transform.SetParent(wrap.transform, false);
                    Engine.FillSerializedFields(row.AddComponent<DesignScrollItemDisplay>(), 1);
                }
                var list = wrap.AddComponent<InfiniteScrollDesigns>();
                list.wrapContent = wrap.AddComponent<UIWrapContent>();
                list.scrollView = panel.GetComponent<UIScrollView>();
                list.root = prefab;
                Engine.FillSerializedFields(list, 1);
                // Its search input, buttons and indicators lie elsewhere in the browser, not among the rows.
                foreach (var part in wrap.GetComponentsInChildren<Transform>(true).Where(t => t.parent == wrap.transform && t.GetComponent<WrapObject>() == null).ToList())
                    part.SetParent(prefab.transform, false);
            }
            if (!Components.TryGetValue(path, out name)) return;
            var type = Scenes.TypeOf(name);
            if (type == null) return;
            var c = prefab.AddComponent(type);
            Engine.FillSerializedFields(c);
            // A renderer's material is art: a blank one.
            if (c is Renderer) ((Renderer)c).sharedMaterial = new Material(Shader.Find("Standard"));
            // The members popup's panels, one of each kind and hidden until it opens one: a message label where it writes one,
            // an input and a loading mark where a code or an email is typed.
            var members = c as PopupMembersOnly;
            if (members != null)
                members.panels = ((PopupMembersOnly.PanelType[])System.Enum.GetValues(typeof(PopupMembersOnly.PanelType))).Select(kind =>
                {
                    var panel = new PopupMembersOnly.Panel { panelType = kind, obj = new GameObject(kind.ToString()) };
                    System.Func<string, GameObject> child = label => { var go = new GameObject(label); go.transform.SetParent(panel.obj.transform, false); return go; };
                    panel.obj.transform.SetParent(prefab.transform, false);
                    panel.obj.SetActive(false);
                    bool typed = kind == PopupMembersOnly.PanelType.EnterClassCode || kind == PopupMembersOnly.PanelType.EnterEmail;
                    if (typed || kind == PopupMembersOnly.PanelType.Age || kind == PopupMembersOnly.PanelType.Edit || kind == PopupMembersOnly.PanelType.ComingSoon)
                        panel.messageLabel = child("Message").AddComponent<UILabel>();
                    if (typed)
                    {
                        panel.input = child("Input").AddComponent<UIInput>();
                        panel.loading = child("Loading");
                        panel.loading.SetActive(false);
                    }
                    return panel;
                }).ToArray();
            // What the scene tables give such an object, a prefab gives it too, its parts filled as loading it does.
            Scenes.AddSceneComponents(c);
            foreach (var part in prefab.GetComponentsInChildren<MonoBehaviour>(true)) Engine.FillSerializedFields(part, 1);
            var replayer = c as ReplayerUIManager;
            if (replayer != null)
                foreach (Transform child in prefab.transform)
                {
                    ReplayerUIPage page;
                    if (System.Enum.TryParse(child.name, out page)) replayer.replayerUIDictionary[page] = child.GetComponent<UIBase>();
                }
            var modes = c as SpecialModeUIController;
            if (modes != null)
                foreach (Transform child in prefab.transform)
                {
                    SpecialModeUIType mode;
                    if (System.Enum.TryParse(child.name, out mode)) modes.specialModeUIDictionary[mode] = child.GetComponent<SpecialModeUIBase>();
                }
            // The learn page's feedback clip: the box punches once it shows, and the step moves on once it ends.
            var feedback = replayer != null ? ((ReplayLearnUIUnit)replayer.replayerUIDictionary[ReplayerUIPage.LearnUI]).feedbackAnim : null;
            if (feedback != null)
            {
                feedback.gameObject.AddComponent<AnimationEventReceiver>();
                feedback.runtimeAnimatorController = new RuntimeAnimatorController { animationClips = new[] { new AnimationClip { name = "show", events = new[] {
                    new AnimationEvent { functionName = "FeedbackOn", time = 0.5f }, new AnimationEvent { functionName = "FeedbackFinished", time = 1.5f } } } } };
            }
            // The replayer's buttons and the states their pages set (ReplayLearnUIUnit.cs:91/121-122, ReplayerUIManager.cs:91/99); a disabled one takes no click.
            if (replayer != null)
            {
                var learn = (ReplayLearnUIUnit)replayer.replayerUIDictionary[ReplayerUIPage.LearnUI];
                var replay = (ReplayUIUnit)replayer.replayerUIDictionary[ReplayerUIPage.ReplayUI];
                foreach (var (button, ids) in new[] { (learn.previousButton, new[] { "previous", "disabled" }), (learn.commentNextButton, new[] { "disabled", "done", "next" }),
                    (replay.playPauseButton, new[] { "pause", "play" }), (replay.spinButton, new[] { "pause", "play" }) })
                {
                    button.myStates = ids.Select(id => new MEButton.ButtonState {
                        id = id, iconSpriteName = "", labelKey = "", clickable = id != "disabled", enable = new GameObject[0], disable = new GameObject[0] }).ToArray();
                    // Each button's UIButton and collider are its own (the click reaches them).
                    button.button = button.GetComponent<UIButton>();
                    button.collider = button.gameObject.AddComponent<BoxCollider>();
                }
                // The replay page's two buttons: play/pause and spin.
                replay.playPauseButton.button.onClick.Add(new EventDelegate(replay.grabberManager, "ToggleReplay"));
                replay.spinButton.button.onClick.Add(new EventDelegate(replay.grabberManager, "ToggleSpin"));
            }
        }
    }
}
