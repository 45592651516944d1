/*
 * Drives a step-by-step replay of a stored design on its own replay canvas, in two modes picked by
 * DesignManager's load reason: showReplay plays the recorded edit history back, and matchReplay
 * turns each recorded step into a task the learner repeats on the main editor canvas. A step is
 * applied by redoing the replay canvas's next state, so the current step is always the last entry
 * of its undo list. In match mode Update calls ShowHighlight each frame to choose one prompt and
 * its highlights, and calls CheckLearnStep to score the learner; a pass plays feedback, and
 * FeedbackComplete then advances or calls ShowFinish. ShapeLink pairs tie learner shape ids to
 * replay shape ids, and most guidance and scoring lookups go through them. SetupReplay starts a
 * run, InitUIPage is its load callback, and EndReplay applies the remaining steps, saves edits and
 * restores normal editor state.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DarkTonic.MasterAudio;
using DG.Tweening;
using DataModel;
using SmartLocalization;
using ArabicSupport;

/// <summary>
/// Meant as a single scene instance reached through Instance. It owns the replay DesignDisplay, the
/// per-run match state (links, lives, timers, prompt key) and lazily created UI helper components
/// that sit on one instantiated replay UI object.
/// </summary>
public class ReplayManager : MonoBehaviour {
// statics
    public static ReplayManager Instance;

// public vars
    public DesignDisplay display;
    public Material outlineMat;
    /// <summary>
    /// The material passed to every HighlightShape call in this class, for both replay and learner
    /// shapes.
    /// </summary>
    public Material outlineOnlyMat;
    public bool isCustom;
    public bool adminMode;
    /// <summary>
    /// Cleared on each NextStep. When it is set while correctBoolean is false, ShowHighlight
    /// overrides any other prompt with "PressUndo".
    /// </summary>
    public bool appliedBoolean = false;
    /// <summary>
    /// Written by ShowHighlight while the boolean panel is open: true when the panel's mode equals
    /// the step's mode, false otherwise. GeneratedBooleanShape links a newly made shape only while
    /// it is true.
    /// </summary>
    public bool correctBoolean = false;
    /// <summary>
    /// Seconds added back to the learn timer each time UseLife spends a life.
    /// </summary>
    public float learnStartTime = 30;
    /// <summary>
    /// Seconds added to the learn timer on each passed step in CheckLearnStep.
    /// </summary>
    public float learnMatchTime = 10;
    public float learnMaxTime = 30;
    /// <summary>
    /// Copied into lives by SetupReplay and ResetLearnMode.
    /// </summary>
    public int startingLives = 3;
    public int actionsForAdvice = 10;
    public int actionsForPopup = 10;
    /// <summary>
    /// Reset to true on every NextStep and flipped by ToggleShowOutlineOnly, which shows or hides
    /// the replay shapes to match.
    /// </summary>
    public bool showOutlineOnly = true;
    /// <summary>
    /// When false, Update never auto-checks; a step can then only pass through ActionMade(true) or
    /// ManualAdvance.
    /// </summary>
    public bool shouldAutoStep = true;
    /// <summary>
    /// Score cut-off on a 0 to 100 scale. CheckLearnStep needs a score strictly above it (96
    /// passes, 95 does not at the default), and ShowHighlight prompts a move when a linked shape's
    /// position score is at or below it.
    /// </summary>
    public float autoStepThreshold = 95f;
    public bool isSpinEnabled = true;
    /// <summary>
    /// Move steps whose measured delta is shorter than this set autoSkipThisStep. At the default of
    /// 0 no magnitude is below it, so Move steps never auto-skip.
    /// </summary>
    public float skipStepThreshold = 0f;
    /// <summary>
    /// Set by ParseEditorState for Move steps under skipStepThreshold and Modify steps with no
    /// visible change. FeedbackComplete reads it right after advancing, clears it and advances once
    /// more, so such a step is passed over without a task.
    /// </summary>
    public bool autoSkipThisStep = false;
    /// <summary>
    /// Holds the editor's current proportional-scale option while a Scale step is checked; it picks
    /// which toggle prompt text ShowHighlight shows.
    /// </summary>
    private bool _switchResizeFrom = false;
    /// <summary>
    /// True from ShowFeedback until FeedbackComplete. While true, CheckLearnStep cannot pass and
    /// ShowHighlight returns false at once.
    /// </summary>
    private bool _showingFeedback = false;
    /// <summary>
    /// Category selected before SetLearnShapePack switched to "Learn"; EndReplay passes it back to
    /// the shape panel in match mode.
    /// </summary>
    private string _previousCategory;
    /// <summary>
    /// Set once in Awake; StepTime scales with it.
    /// </summary>
    public float StepTimeMultiplier { get; set; }
    /// <summary>
    /// Enables autoplay in Update; NextStep clears it when no redo state remains.
    /// </summary>
    public bool IsPlaying { get; set; }
    public bool IsShowingFeedback() { return _showingFeedback; }
    /// <summary>
    /// True while less than one StepTime has passed since the last step during playback, false once
    /// it has elapsed or EndReplay runs.
    /// </summary>
    public bool AnimationLock { get; private set; }
    /// <summary>
    /// Reads the backing field rather than the lazy ReplayerUIManager property, so the replay UI
    /// must already exist when this is used.
    /// </summary>
    public MECharacter AuthorCharacter { get { return _replayerUIManager.GetLearnUI().authorCharacter; } }

    /// <summary>
    /// Outcome stored in lastLearnResult by ShowFinish. On timeout completedSteps is the replay's
    /// applied step count; on success both counts equal the total.
    /// </summary>
    public struct LearnResult {
        public bool timeExpired;
        public int totalSteps;
        public int completedSteps;
        public LearnResult(bool timeExpired, int totalSteps, int completedSteps) {
            this.timeExpired = timeExpired;
            this.totalSteps = totalSteps;
            this.completedSteps = completedSteps;
        }
    }
    /// <summary>
    /// Serializable so the link list can show in the Unity inspector.
    /// </summary>
    [System.Serializable]
    public class ShapeLink { public int userShapeId, replayShapeId; public ShapeLink(int userShapeId, int replayShapeId) { this.userShapeId = userShapeId; this.replayShapeId = replayShapeId; } }
    /// <summary>
    /// Cleared by SetupReplay and ResetLearnMode, added to by ActionMade, GeneratedBooleanShape and
    /// the Add branch of ShowHighlight, and pruned by RemoveOldShapeLink and
    /// RemoveAllDeletedShapeLinks.
    /// </summary>
    [SerializeField] public List<ShapeLink> shapeLinks = new List<ShapeLink>();

    /// <summary>
    /// Set whenever the replay history itself is edited. In showReplay EndReplay then converts the
    /// undo steps and saves the design, and clears the flag.
    /// </summary>
    public bool alteredSteps = false;
    /// <summary>
    /// Seconds per step during autoplay. A multiplier of 2 gives 0.5 × 2 = 1 second per step.
    /// </summary>
    public float StepTime { get { return 0.5f * StepTimeMultiplier; } }

    /// <summary>
    /// Number of steps applied so far. After three redos from an empty undo list this is 3.
    /// </summary>
    public int CurrentStep { get { return display.canv.undoStates.Count; } }
    /// <summary>
    /// Undo plus redo count, which stays the same while steps move between the lists; 0 before the
    /// display exists.
    /// </summary>
    public int TotalReplayerStep { get {
        if (ReplayerShapeCanvas == null) return 0;
        return ReplayerShapeCanvas.redoStates.Count + ReplayerShapeCanvas.undoStates.Count; 
    } }
    public ShapeCanvas ReplayerShapeCanvas { get { return display == null ? null : display.canv; } }
    /// <summary>
    /// Last undo entry, which is the most recently applied step; null before any step is applied.
    /// Most of the guidance code dereferences it and relies on it being non-null.
    /// </summary>
    public DesignEditorState CurrentReplayerState {
        get {
            return ReplayerShapeCanvas != null && ReplayerShapeCanvas.undoStates != null && ReplayerShapeCanvas.undoStates.Count > 0 ?
                ReplayerShapeCanvas.undoStates[ReplayerShapeCanvas.undoStates.Count-1] : null;
        }
    }
    /// <summary>
    /// Mode the current Boolean step expects. ParseEditorState sets it from the step's shapes, and
    /// ShowHighlight compares it with the editor's boolean mode.
    /// </summary>
    private DataModel.ModifierType _booleanType = DataModel.ModifierType.Subtract;
    /// <summary>
    /// Sign vectors such as (0,-1,0) written by SetAxisFromDelta and SetDirectionFromDelta during
    /// ParseEditorState. ShowHighlight and HighlightHandle read them to pick which handle or
    /// precision input field to point at.
    /// </summary>
    private Vector3 _axis, _direction;
    /// <summary>
    /// Copy of the current Scale step's resizeMode; it changes how the axis is chosen and which
    /// scale highlight is shown.
    /// </summary>
    private bool _uniformScale = false;
    private MoveDirectionType _handleDirection;
    /// <summary>
    /// Makes sure the replay step sequence is played at most once per step in match mode; NextStep
    /// resets it.
    /// </summary>
    private bool _playedSequence = false;
    /// <summary>
    /// Set true when a Modify step is parsed as a font change and false when parsed as a text
    /// change.
    /// </summary>
    public bool fontChange = false;
    /// <summary>
    /// Set by LoadAndRewindSteps; only then does reaching the last step with animation in
    /// showReplay credit the replay task.
    /// </summary>
    public bool watchedFromBeginning = false;
    /// <summary>
    /// True when the step being parsed is a ChangeColour step with a matcap above 0 and the current
    /// replay step is not an Add; it turns on the custom-colour prompt chain in ShowHighlight.
    /// </summary>
    public bool stateUsesMatcap = false;
    /// <summary>
    /// Reset on every NextStep. Once set, the matcap prompt switches from choosing a matcap to
    /// closing the picker.
    /// </summary>
    public bool matcapChosen = false;
    /// <summary>
    /// Reset on every NextStep and on each Add parse. While set, CheckLearnStep scores Add and
    /// ChangeColour steps with the colour-ignoring score.
    /// </summary>
    public bool colourChosen = false;
    /// <summary>
    /// Decremented by UseLife and passed to the total score; reset to startingLives.
    /// </summary>
    public int lives = 3;
    /// <summary>
    /// Set by ShowFinish; cleared by SetupReplay, ResetLearnMode and UseLife. While set, Update
    /// does no guidance and CheckLearnStep returns false.
    /// </summary>
    private bool _finished = false;

    /// <summary>
    /// Palette button the current colour step should point at, chosen by
    /// UpdateUnselectedPaletteButton.
    /// </summary>
    private Transform _highlightColourTransform;

    /// <summary>
    /// Comment visibility counts only in match mode, so NextStep's hide-and-resume-timer path runs
    /// only there.
    /// </summary>
    public bool LearnCommentVisible {
        get {
            return DesignManager.Instance.designLoadReason == DesignManager.DesignLoadReason.matchReplay && this.ReplayerUIManager.CommentVisible();
        }
    }

    /// <summary>
    /// The last redo entry, which is the state the next Redo applies, since the redo list is
    /// consumed from its end.
    /// </summary>
    public DesignEditorState NextReplayerState {
        get {
            return ReplayerShapeCanvas != null && ReplayerShapeCanvas.redoStates != null && ReplayerShapeCanvas.redoStates.Count > 0 ?
                ReplayerShapeCanvas.redoStates[display.canv.redoStates.Count-1] : null;
        }
    }

    public LearnResult lastLearnResult;
    /// <summary>
    /// When set, MoveCamera also places a marker object at each target camera pose.
    /// </summary>
    public bool showAuthorCamera = false;
    public GameObject authorCameraPrefab;
    /// <summary>
    /// Instantiated on first use by MoveCamera and destroyed by EndReplay.
    /// </summary>
    private GameObject _authorCameraObject;

    /// <summary>
    /// Learner-canvas shape the current step acts on, normally found through shapeLinks in
    /// ParseEditorState. The group check and Magnet steps can also set it, and Magnet steps put the
    /// step's replay shape here. ShowHighlight outlines it and asks the learner to select it.
    /// </summary>
    public GameObject stepHighlightedShape = null;

    /// <summary>
    /// Refilled on each Delete step parse with the learner shapes linked to the step's replay
    /// shapes.
    /// </summary>
    public List<GameObject> shapesToDelete = new List<GameObject>();
    /// <summary>
    /// Ids of replay shapes that exist at the split start point. ResetReplayer fills it, and
    /// HideAllShapes leaves those shapes visible unless forced.
    /// </summary>
    private List<int> _lockedReplayShapes = new List<int>();
    /// <summary>
    /// Learner shapes that existed right after RewindClonedDesign. ShowHighlight does not prompt an
    /// undo for them when they have no link.
    /// </summary>
    private List<GameObject> _prePlacedShapes = new List<GameObject>();
    /// <summary>
    /// Learner-canvas undo state recorded at each passed step. GoBackOneStep undoes the learner
    /// back to the last entry.
    /// </summary>
    private List<DesignEditorState> _undoStepsForMatches = new List<DesignEditorState>();

    /// <summary>
    /// On first use loads the DesignReplayerUI prefab from Resources and instantiates it under the
    /// main UI root. The Unity null check also recreates it if the object was destroyed.
    /// </summary>
    public ReplayerUIManager ReplayerUIManager {
        get {
            if (!_replayerUIManager) {
                GameObject prefab = Resources.Load("Prefabs/DesignReplayerUI") as GameObject;
                GameObject rep = Instantiate(prefab, ReferenceManagerStart.Instance.mainUiRoot.transform);
                _replayerUIManager = rep.GetComponent<ReplayerUIManager>();
            }
            return _replayerUIManager;
        }
    }

    /// <summary>
    /// Reuses the score component on the replay UI object, or adds one there, so it lives and dies
    /// with that object.
    /// </summary>
    public ReplayerScoreManager ReplayerScoreManager {
        get {
            if (!_replayerScoreManager) {
                _replayerScoreManager = ReplayerUIManager.GetComponent<ReplayerScoreManager>();
                if (!_replayerScoreManager) {
                    _replayerScoreManager = ReplayerUIManager.gameObject.AddComponent<ReplayerScoreManager>();
                }
            }
            return _replayerScoreManager;
        }
    }

    /// <summary>
    /// Same lazy lookup-or-add pattern as ReplayerScoreManager, on the same UI object.
    /// </summary>
    public ReplayerGrabberManager ReplayerGrabberManager {
        get {
            if (!_replayerGrabberManager) {
                _replayerGrabberManager = ReplayerUIManager.GetComponent<ReplayerGrabberManager>();
                if (!_replayerGrabberManager) {
                    _replayerGrabberManager = ReplayerUIManager.gameObject.AddComponent<ReplayerGrabberManager>();
                }
            }
            return _replayerGrabberManager;
        }
    }

    // private vars
    public float animationTime { get; private set; }
    /// <summary>
    /// Set by ActionMade and cleared whenever the replay steps forward, back or is reset.
    /// </summary>
    public bool HasActedThisStep { get; private set; }
    /// <summary>
    /// Key of the prompt ShowHighlight chose on the previous frame, such as "SelectShape",
    /// "PressUndo" or "GroupShape" plus a shape id. ShowHighlight compares the new key with it so
    /// that highlights and labels are rebuilt only when the prompt changes. Empty means no blocking
    /// prompt, so the step is guided by its own type. NextStep and EndReplay reset it.
    /// </summary>
    private string _interimDisplay = "";
    private CameraOrbit _editorShapeCamOrbit;
    /// <summary>
    /// Cached on first read from the editor shapes camera.
    /// </summary>
    public CameraOrbit EditorShapeCamOrbit {
        get {
            if (!_editorShapeCamOrbit) {
                _editorShapeCamOrbit = ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<CameraOrbit>();
            }
            return _editorShapeCamOrbit;
        }
    }
    private ReplayerUIManager _replayerUIManager;
    private ReplayerScoreManager _replayerScoreManager;
    private ReplayerGrabberManager _replayerGrabberManager;
    
    /// <summary>
    /// Index just after the first Split step, or -1 when there is none or splits were stripped; set
    /// by SetStartEndIndex. Steps before it form the fixed starting design: ResetReplayer applies
    /// up to it and HasPrevStep will not go below it.
    /// </summary>
    public int _startIdx = 0;
    public bool setup = false;
    /// <summary>
    /// Last applied-step count reported to analytics; NextStep reports only when the count has
    /// moved past it. -1 after SetupReplay.
    /// </summary>
    public int _reportedStep = -1;
    /// <summary>
    /// Time.time when the run started; ShowFinish uses it for the total time sent to the funnel.
    /// </summary>
    public float _startTime = 0;
    /// <summary>
    /// Time.time when the current step began; NextStep reports the difference and restarts it.
    /// </summary>
    public float _stepStartTime = 0;
    /// <summary>
    /// Learner actions during the current step; counted by ActionMade and reported then zeroed by
    /// NextStep.
    /// </summary>
    public int _numStepActions = 0;
    public float cameraMatchThreshold = 100;

    /// <summary>
    /// Throttles the Update log to one line every 3 seconds.
    /// </summary>
    private float _lastUpdateLog = 0;

    /// <summary>
    /// Throttles the score log in CheckLearnStep to every 3 seconds, except for a pass, which
    /// always logs.
    /// </summary>
    private float _lastScoreCheckLog = 0;
    
    // functions
/// <summary>
/// Handles the get undo step for last match.
/// </summary>
    public DesignEditorState GetUndoStepForLastMatch() 
    {
        // Returns null when no step has been passed yet, which GoBackOneStep and the Rotate check
        // in ShowHighlight treat as "no earlier match".
        if (_undoStepsForMatches.Count > 0) return _undoStepsForMatches[_undoStepsForMatches.Count - 1];
        return null;
    }

/// <summary>
/// Handles the remove undo step for last match.
/// </summary>
    public void RemoveUndoStepForLastMatch()
    {
        // An empty list makes this RemoveAt(-1), which throws, so a caller must know at least one
        // match was recorded.
        _undoStepsForMatches.RemoveAt(_undoStepsForMatches.Count - 1);
    }

/// <summary>
/// Handles the remove old shape link.
/// </summary>
    public void RemoveOldShapeLink()
    {
        // The stale link is removed after the loop, so the foreach never changes the list it is
        // walking.
        ShapeLink found = null;
        foreach(ShapeLink key in shapeLinks) {
            // When the replay shape is missing the condition short-circuits; otherwise
            // CurrentReplayerState is read and must be non-null.
            GameObject replayShape = display.canv.GetShapeById(key.replayShapeId);
            GameObject userShape = ShapeManager.Instance.shapeCanvas.GetShapeById(key.userShapeId);
            // Only the first stale link is removed per call. For Add and Boolean steps a missing learner shape
            // also makes the link stale.
            if(replayShape == null || ((CurrentReplayerState.actionType == UndoRedoType.Add || CurrentReplayerState.actionType == UndoRedoType.Boolean) && userShape == null)) {
                found = key;
                break;
            }
        }
        if(found != null) shapeLinks.Remove(found);
    }

/// <summary>
/// Handles the remove all deleted shape links.
/// </summary>
    public void RemoveAllDeletedShapeLinks()
    {
        // Walks backwards so each RemoveAt shifts only entries already checked. With links 0, 1, 2
        // where 1 and 2 are stale: i = 2 removes, i = 1 removes, i = 0 keeps.
        for (int i = shapeLinks.Count - 1; i >= 0; i--)
        {
            ShapeLink key = shapeLinks[i];
            GameObject replayShape = display.canv.GetShapeById(key.replayShapeId);
            GameObject userShape = ShapeManager.Instance.shapeCanvas.GetShapeById(key.userShapeId);
            // A missing replay shape always makes the link stale; a missing learner shape counts
            // only on a Delete step, where deleting the learner shape is the expected action.
            if (replayShape == null || (CurrentReplayerState.actionType == UndoRedoType.Delete && userShape == null))
            {
                shapeLinks.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// Singleton guard: only the first instance keeps running, and Destroy(this) removes only the
    /// duplicate component, not its GameObject.
    /// </summary>
    void Awake () {
        if(Instance != null) {
            Destroy(this);
            return;
        }

        Instance = this;

        // Sets the playback speed factor once; StepTime depends on it.
        StepTimeMultiplier = ReplayUIUnit.GetStepTimeMultiplier(0.5f);
    }

    void Start () {
        // The replay display exists only after Start, so SetupReplay and every step method need
        // Start to have run.
        display = new GameObject("Design Replayer").AddComponent<DesignDisplay>();
    }


    /// <summary>
    /// Runs three independent jobs each frame: autoplay timing, match-mode guidance, and the
    /// automatic step check.
    /// </summary>
    void Update () {
        if (IsPlaying) {
            animationTime += Time.deltaTime;
            this.ReplayerUIManager.UpdateReplaySlider();

            // During autoplay one step is applied per StepTime because NextStep sets animationTime
            // back to 0. With StepTime 0.5 and 0.1-second frames, a step follows about every fifth
            // or sixth frame. Only showReplay advances here; in other modes this only toggles
            // AnimationLock.
            if (animationTime > StepTime) {
                AnimationLock = false;
                if (DesignManager.Instance.designLoadReason == DesignManager.DesignLoadReason.showReplay && HasNextStep()) {
                    NextStep(true);
                }
            } else {
                AnimationLock = true;
            }
        }

        // Match-mode guidance runs each frame after setup until the run finishes; a false return
        // from ShowHighlight means nothing should be highlighted.
        if (DesignManager.Instance.designLoadReason == DesignManager.DesignLoadReason.matchReplay && setup && !_finished)
        {
            if (!ShowHighlight())
            {
                HighlightManager.Instance.HideHighlight();
            }

            // Diagnostic only: logs whether the auto-check below would run, at most every 3
            // seconds.
            if (Time.time > _lastUpdateLog + 3)
            {
                bool willAutoCheck = _interimDisplay == string.Empty && DesignManager.Instance.designLoadReason == DesignManager.DesignLoadReason.matchReplay && CurrentReplayerState != null && ShapeManager.Instance.currentShapeAction == ShapeManager.ShapeActionType.None;                Debug.LogFormat("PRO: Update() willAutoCheck = {0}, _interimDisplay = {1}, CurrentReplayerState.actionType = {2}, currentShapeAction = {3}", willAutoCheck, _interimDisplay, CurrentReplayerState == null ? "null" : CurrentReplayerState.actionType.ToString(), ShapeManager.Instance.currentShapeAction.ToString());
                _lastUpdateLog = Time.time;
            }
        }


        // Auto-scoring runs only while no prompt is blocking (_interimDisplay empty), no shape
        // action is in progress, the editor is enabled and a replay step is current, so
        // half-finished gestures and wrong states are never scored.
        if (shouldAutoStep && setup && ShapeManager.Instance.isEditorEnabled && CurrentReplayerState != null && !_finished && _interimDisplay == string.Empty && DesignManager.Instance.designLoadReason == DesignManager.DesignLoadReason.matchReplay && CurrentReplayerState != null && ShapeManager.Instance.currentShapeAction == ShapeManager.ShapeActionType.None)
        {
            CheckLearnStep();
        }
    }


/// <summary>
/// Handles the setup replay.
/// </summary>
/// <param name="designUid">Design uid.</param>
    public void SetupReplay(string designUid)
    {
        if (string.IsNullOrEmpty(designUid))
        {
            Debug.LogError("SetupReplay with empty design uid");
            return;
        }

        // Called with false before the display load begins.
        ShapeManager.Instance.ShowLoadingIndicator(false);
        alteredSteps = false;
        _reportedStep = -1;
        _numStepActions = 0;

        lives = startingLives;

        _startTime = Time.time;
        _stepStartTime = Time.time;

        shapeLinks.Clear();
        _undoStepsForMatches.Clear();
        setup = false;

        Debug.Log("SetupReplay: starting");
        // Stays DateTime.MinValue when DesignManager does not know the design; that value is then
        // passed to DisplayDesign.
        System.DateTime updatedAt = System.DateTime.MinValue;
        DesignInfo d = DesignManager.Instance.GetDesign(designUid);
        Debug.Log("SetupReplay: " + designUid + " is " + (d == null ? "NULL" : "not null")); 
        if (d != null) updatedAt = d.modificationDate;
        _finished = false;
        Debug.Log("SetupReplay: updatedAt is " + updatedAt.ToLongTimeString());
        // InitUIPage is handed over as the completion callback, so UI setup waits for the design
        // to finish loading or fail.
        display.DisplayDesign (designUid, updatedAt, -1, false, InitUIPage, true, false);
    }

/// <summary>
/// Return true if a learn mode match is currently in progress - i.e. show button lit up
/// </summary>
/// <returns></returns>
    public bool LearnModeInProgress()
    {
        // Same three conditions that gate the per-frame guidance in Update.
        return DesignManager.Instance.designLoadReason == DesignManager.DesignLoadReason.matchReplay && setup && !_finished;
    }

/// <summary>
/// Checks if it's a shape drawn by the user
/// </summary>
/// <returns><c>true</c>, if shape is from learn canvas was ged, <c>false</c> otherwise.</returns>
/// <param name="view">View.</param>
    public bool ShapeIsFromLearnCanvas (ViewShape view)
    {
        // True only in match mode and only when the shape's root transform is the replay canvas,
        // so any learner-canvas shape returns false.
        bool learnLoad = DesignManager.Instance.designLoadReason == DesignManager.DesignLoadReason.matchReplay;
        bool fromCanvas = display != null && display.canv != null && (view.transform.root == display.canv.transform);
        return learnLoad && fromCanvas;
    }

/// <summary>
/// Returns true if the given avatar ID is an author load ID for a promode course
/// </summary>
/// <returns><c>true</c>, if author loading was uided, <c>false</c> otherwise.</returns>
/// <param name="uid">UID.</param>
    public bool UidIsAuthorLoading(string uid)
    {
        // False when there is no author character or it has no loading list.
        return AuthorCharacter != null && AuthorCharacter.loadingUids != null && AuthorCharacter.loadingUids.Contains (uid);
    }

/// <summary>
/// Determines whether this instance has comments.
/// </summary>
/// <returns><c>true</c> if this instance has comments; otherwise, <c>false</c>.</returns>
    public bool HasComments() 
    {
        // Counts only applied steps (the undo list), so comments still waiting in the redo list do
        // not count.
        return display.canv.undoStates.Where(x => x.actionType == UndoRedoType.Comment).Count() > 0;
    }
/// <summary>
/// Determines whether the camera is at the author's view
/// </summary>
/// <returns><c>true</c> if camera at author view the specified threshold; otherwise, <c>false</c>.</returns>
/// <param name="threshold">Threshold.</param>
    public bool CameraAtAuthorView(float threshold)
    {
        float posMatch = Mathf.Clamp(100-Vector3.Distance(CurrentReplayerState.cameraPos, ReferenceManagerSplash.Instance.editorShapesCamera.transform.position),0,100);
        float dirDelta = Vector3.Distance(CurrentReplayerState.cameraDir, ReferenceManagerSplash.Instance.editorShapesCamera.transform.eulerAngles)/180;
        float dirMatch = Mathf.Clamp(100 - dirDelta*100,0,100);

        float score = (posMatch + dirMatch)/2;

        return score > threshold;
    }

/// <summary>
/// Handles the set camera to author view.
/// </summary>
    public void SetCameraToAuthorView()
    {
        // Does nothing before the first step is applied.
        if(CurrentReplayerState == null) return;
        MoveCamera(CurrentReplayerState.cameraPos, CurrentReplayerState.cameraDir);
        if(DesignManager.Instance.designLoadReason == DesignManager.DesignLoadReason.matchReplay) {
            // Uses the backing field, so the replay UI must already exist in match mode.
            _replayerUIManager.GetLearnUI ().cameraButtonHighlight.SetActive (false);
        }
    }


/// <summary>
/// Handles the update view point.
/// </summary>
    public void UpdateViewPoint(){
        // Replaces the current step's recorded camera with the live camera pose, and marks the
        // history edited so a showReplay run saves it in EndReplay.
        CurrentReplayerState.cameraPos = ReferenceManagerSplash.Instance.editorShapesCamera.transform.position;
        CurrentReplayerState.cameraDir = ReferenceManagerSplash.Instance.editorShapesCamera.transform.eulerAngles;
        alteredSteps = true;
    }

/// <summary>
/// Resets the camera position and direction data of a comment state 
/// </summary>
    public void ClearCommentCameraData() {
        // Only Comment steps are cleared; all other steps keep their camera and alteredSteps stays
        // as it is.
        if(CurrentReplayerState.actionType == UndoRedoType.Comment) {
            CurrentReplayerState.cameraPos = Vector3.zero;
            CurrentReplayerState.cameraDir = Vector3.zero;
            alteredSteps = true;
        }
    }

/// <summary>
/// Handles the load draw step.
/// </summary>
    private void LoadProTraining()
    {
        SetupReplay(ChallengeManager.Instance.activeChallenge.templateDesignUID);
        DesignManager.Instance.StartGoToEditor("Create", null, false, ChallengeManager.Instance.activeChallenge.module);
    }



/// <summary>
/// Checks the group status.
/// </summary>
/// <returns>The group status.</returns>
    public void CheckGroupStatus(out bool addingToGroup, out ViewShape viewShapeToChange)
    {
        addingToGroup = false;
        viewShapeToChange = null;

        // Maps each replay group uid to the learner group uid first seen with it, and counts how
        // many linked replay shapes each replay group has in this step.
        Dictionary<string, string> expectedGroupUids = new Dictionary<string, string>();
        Dictionary<string, int> groupCounts = new Dictionary<string, int>();
        List<int> matchedIds = new List<int>();

        foreach(UndoRedoState state in CurrentReplayerState.shapeStatesList)
        {
            GameObject bs = state.GetShape();
            // State shapes no longer on the replay canvas are skipped.
            if(bs == null) continue;

            ViewShape replayerViewShape = bs.GetComponent<ViewShape>();
            DataModelShapeBase modelBase = replayerViewShape.dataModelShape.modelBase;

            // Replay shapes without a link, or whose linked learner shape is gone, are skipped and
            // never flagged.
            ShapeLink shapeLink = shapeLinks.Where(x => x.replayShapeId == modelBase.shapeID).FirstOrDefault();
            if (shapeLink == null)
            {
                continue;
            }
            GameObject us = ShapeManager.Instance.shapeCanvas.GetShapeById(shapeLink.userShapeId);
            if(us == null)
            {
                Debug.Log("UserShape is null for shape ID " + shapeLink.userShapeId + " replay shape id " + shapeLink.replayShapeId);
                continue;
            }

            ViewShape userViewShape = us.GetComponent<ViewShape>();

            // Both ungrouped: grouping matches for this pair.
            if(modelBase.groupUID == "" && userViewShape.dataModelShape.modelBase.groupUID == "") continue;
            if(modelBase.groupUID != "")
            {
                bool userShapeIsSelected = ShapeManager.Instance.selectedShapes.Contains(us);
                // A grouped replay shape needs its learner shape grouped and selected; otherwise
                // the learner shape is flagged to be added.
                if(userViewShape.dataModelShape.modelBase.groupUID == "" || !userShapeIsSelected)
                {
                    addingToGroup = true;
                    viewShapeToChange = userViewShape;
                    break;
                }
                else
                {
                    matchedIds.Add(shapeLink.userShapeId);
                    if(!expectedGroupUids.ContainsKey(modelBase.groupUID)) 
                    {
                        expectedGroupUids.Add(modelBase.groupUID, userViewShape.dataModelShape.modelBase.groupUID);
                        groupCounts.Add(modelBase.groupUID, 1);
                    }
                    else 
                    {
                        groupCounts[modelBase.groupUID] += 1;
                        // Later shapes of the same replay group must map to the same learner
                        // group; a group king is exempt from this check.
                        if(expectedGroupUids[modelBase.groupUID] != userViewShape.dataModelShape.modelBase.groupUID && !modelBase.isGroupKing)
                        {
                            addingToGroup = true;
                            viewShapeToChange = userViewShape;
                            break;
                        }
                    }
                }
            }
            else
            {
                bool noShapesAreGrouped = true;
                // test if no shapes are grouped
                foreach(UndoRedoState state3 in CurrentReplayerState.shapeStatesList)
                {
                    GameObject bs3 = state3.GetShape();
                    if(bs3 == null) continue;
                    if(bs3.GetComponent<ViewShape>().dataModelShape.modelBase.groupUID != string.Empty){ noShapesAreGrouped = false; break; }
                }
                // The replay shape is ungrouped while its linked learner shape is grouped. The
                // learner shape is flagged for change unless exactly one shape is selected and no
                // replay shape is grouped.
                if(ShapeManager.Instance.selectedShapes.Count == 1 && noShapesAreGrouped)
                {
                    // do nothing
                }
                else
                {
                    // Replay shape ungrouped but learner shape grouped: flagged with addingToGroup
                    // false, which ShowHighlight shows as an ungroup prompt.
                    viewShapeToChange = userViewShape;
                    break;
                }
            }
        }
        // A mismatch from the first pass wins and skips the membership count.
        if(viewShapeToChange != null) return;
        foreach(KeyValuePair<string, string> kvp in expectedGroupUids)
        {
            // Example: a replay group with 3 linked shapes maps to learner group "g". Any shape in
            // "g" that is not one of the matched learner shapes is returned for removal; if none,
            // 3 expected against 3 found sets addingToGroup. Shapes merged by a boolean are not
            // counted.
            int expectedGroupCount =  groupCounts[kvp.Key];
            int actualGroupCount = 0;
            foreach(GameObject go in ShapeManager.Instance.shapeCanvas.shapes)
            {
                ViewShape vs = go.GetComponent<ViewShape>();
                if(vs.dataModelShape.modelBase.groupUID != "" && vs.dataModelShape.modelBase.groupUID == kvp.Value)
                {
                    if(vs.dataModelShape.modelBase.wasMergedByBoolean) continue;
                    actualGroupCount++;
                    if(!matchedIds.Contains(vs.dataModelShape.modelBase.shapeID))
                    {
                        viewShapeToChange = vs;
                        return;
                    }
                }
            }
            // No shape was flagged, so viewShapeToChange stays null, which ShowHighlight turns
            // into the "GroupFinish" confirm prompt.
            if(expectedGroupCount >= actualGroupCount)
            {
                addingToGroup = true;
            }
        }
    }

/// <summary>
/// Handles the generated boolean shape.
/// </summary>
/// <param name="shapeID">Shape I.</param>
    public void GeneratedBooleanShape(int shapeID)
    {
        // Links only during a Boolean step, after ShowHighlight has seen the matching boolean
        // mode.
        if(setup && CurrentReplayerState != null && CurrentReplayerState.actionType == UndoRedoType.Boolean && correctBoolean)
        {
            // The first state shape not merged by the boolean is taken as the result shape on the
            // replay side; the argument becomes the learner side of the new link.
            UndoRedoState mergedShape = CurrentReplayerState.shapeStatesList.Where(x => !x.GetDataModelShape().modelBase.wasMergedByBoolean).FirstOrDefault();
            if(mergedShape != null)
            {
                int shapeId = mergedShape.GetDataModelShape().modelBase.shapeID;
                this.shapeLinks.Add(new ShapeLink(shapeID, shapeId));
            }
        }
    }

/// <summary>
/// Hides all highlights.
/// </summary>
    private void HideAllHighlights()
    {
        // Replay shapes lose only their highlight, while learner shapes lose the full highlight
        // unless they were merged by a boolean.
        foreach(GameObject go in display.canv.shapes)
        {
            ViewShape vs = go.GetComponent<ViewShape>();
            if(vs != null) vs.RemoveHighlightOnly();
        }
        foreach(GameObject go in ShapeManager.Instance.shapeCanvas.shapes)
        {
            ViewShape vs = go.GetComponent<ViewShape>();
            if(vs != null && !vs.dataModelShape.modelBase.wasMergedByBoolean) vs.RemoveHighlight();
            else if(vs != null) vs.RemoveHighlightOnly();
        }
    }

/// <summary>
/// Determines whether this instance show highlight.
/// </summary>
/// <returns><c>true</c> if this instance show highlight; otherwise, <c>false</c>.</returns>
    private bool ShowHighlight()
    {
        // Uses the backing field, so the replay UI must already exist.
        if(_showingFeedback || _replayerUIManager.CommentVisible() || CurrentReplayerState == null) return false;
        // While the learner is dragging a shape the current highlight is kept untouched.
        if(ShapeManager.Instance.currentShapeAction == ShapeManager.ShapeActionType.Move) return true;
        bool hideOutlines = false;
        // The overlay is hidden each frame; the Basic precision and Add branches switch it back
        // on.
        _replayerUIManager.GetLearnUI().editorOverlay.gameObject.SetActive(false);
        string newDisplay = string.Empty;
        // Collects prompt text; it reaches the label only if some branch sets text.
        ReplayActionInfo highlightObject = new ReplayActionInfo();

        if (DesignManager.Instance.designLoadReason == DesignManager.DesignLoadReason.matchReplay && setup )
        {
            // shapes
            if(newDisplay == string.Empty && ShapeManager.Instance.groupingActive)
            {
                bool addingToGroup = false;
                ViewShape viewShapeToChange = null;
                CheckGroupStatus(out addingToGroup, out viewShapeToChange);
                if(viewShapeToChange != null)
                {
                    stepHighlightedShape = viewShapeToChange.gameObject;
                    if(addingToGroup)
                    {
                        // The key holds the shape id, so a different flagged shape changes the key
                        // and rebuilds the highlights.
                        newDisplay = "GroupShape"+viewShapeToChange.dataModelShape.modelBase.shapeID;
                        highlightObject.text = SmartLocalization.LanguageManager.Instance.GetTextValue("PromptGroupAdd");
                        if (ArabicFixer.IsCurrentLanguageArabic) { highlightObject.arabicUnfixedText = SmartLocalization.LanguageManager.Instance.GetTextValue("PromptGroupAdd", false); }
                    }
                    else
                    {
                        newDisplay = "UngroupShape"+viewShapeToChange.dataModelShape.modelBase.shapeID;
                        highlightObject.text = SmartLocalization.LanguageManager.Instance.GetTextValue("PromptGroupRemove");
                        if (ArabicFixer.IsCurrentLanguageArabic) { highlightObject.arabicUnfixedText = SmartLocalization.LanguageManager.Instance.GetTextValue("PromptGroupRemove", false); }
                    }
                    if(newDisplay != _interimDisplay) 
                    {
                        display.canv.StopPlayingStepSequence();
                        HideAllHighlights();
                        HighlightManager.Instance.HideHighlight();
                        viewShapeToChange.HighlightShape(outlineOnlyMat, true, 0, false, true);
                        // When the learner shape is already in a group, every member of that group
                        // is outlined too.
                        if(addingToGroup && !string.IsNullOrEmpty(viewShapeToChange.dataModelShape.modelBase.groupUID)) 
                        {
                            foreach(GameObject go in ShapeManager.Instance.shapeCanvas.shapes)
                            {
                                ViewShape other = go.GetComponent<ViewShape>();
                                if(other.dataModelShape.modelBase.groupUID == viewShapeToChange.dataModelShape.modelBase.groupUID)
                                {
                                    other.HighlightShape(outlineOnlyMat, true, 0, false, true);
                                }
                            }
                        }
                    }
                }
                else
                {
                    // Grouping already matches, so the learner is asked to confirm the group.
                    stepHighlightedShape = null;
                    HideAllHighlights();
                    newDisplay = "GroupFinish";
                    highlightObject.text = SmartLocalization.LanguageManager.Instance.GetTextValue("PromptGroupConfirm");
                    if (ArabicFixer.IsCurrentLanguageArabic) { highlightObject.arabicUnfixedText = SmartLocalization.LanguageManager.Instance.GetTextValue("PromptGroupConfirm", false); }
                }
            }

            // The step's target exists on the learner canvas but is not the selection. Both
            // branches use the same key, so prompt text and outlines are set only on the frame the
            // prompt first appears.
            if(newDisplay == string.Empty && stepHighlightedShape != null && ShapeManager.Instance.shapeCanvas.shapes.Contains(stepHighlightedShape))
            {
                if(ShapeManager.Instance.selectedShapes.Count == 0)
                {
                    if(_interimDisplay != "SelectShape")
                    {
                        highlightObject.text = SmartLocalization.LanguageManager.Instance.GetTextValue("PromptSelectShape");
                        if (ArabicFixer.IsCurrentLanguageArabic) { highlightObject.arabicUnfixedText = SmartLocalization.LanguageManager.Instance.GetTextValue("PromptSelectShape", false); }
                        HideAllHighlights();
                        ViewShape vs = stepHighlightedShape.GetComponent<ViewShape>();
                        vs.HighlightShape(outlineOnlyMat, true, 0, false, true);
                        if(!string.IsNullOrEmpty(vs.dataModelShape.modelBase.groupUID))
                        {
                            foreach(GameObject go in ShapeManager.Instance.shapeCanvas.shapes)
                            {
                                ViewShape other = go.GetComponent<ViewShape>();
                                if(other.dataModelShape.modelBase.groupUID == vs.dataModelShape.modelBase.groupUID)
                                {
                                    other.HighlightShape(outlineOnlyMat, true, 0, false, true);
                                }
                            }
                        }
                    }
                    newDisplay = "SelectShape";
                }
                else if(!ShapeManager.Instance.selectedShapes.Contains(stepHighlightedShape))
                {
                    if(_interimDisplay != "SelectShape")
                    {
                        highlightObject.text = SmartLocalization.LanguageManager.Instance.GetTextValue("PromptSelectShape");
                        if (ArabicFixer.IsCurrentLanguageArabic) { highlightObject.arabicUnfixedText = SmartLocalization.LanguageManager.Instance.GetTextValue("PromptSelectShape", false); }
                        HideAllHighlights();
                        ViewShape vs = stepHighlightedShape.GetComponent<ViewShape>();
                        vs.HighlightShape(outlineOnlyMat, true, 0, false, true);
                        if(!string.IsNullOrEmpty(vs.dataModelShape.modelBase.groupUID))
                        {
                            foreach(GameObject go in ShapeManager.Instance.shapeCanvas.shapes)
                            {
                                ViewShape other = go.GetComponent<ViewShape>();
                                if(other.dataModelShape.modelBase.groupUID == vs.dataModelShape.modelBase.groupUID)
                                {
                                    other.HighlightShape(outlineOnlyMat, true, 0, false, true);
                                }
                            }
                        }
                    }
                    newDisplay = "SelectShape";
                }

            }

            if(newDisplay == string.Empty)
            {
                // Checks each linked pair for missing shapes, wrong rotation axis or drifted
                // position; the first problem found decides the prompt.
                foreach(ShapeLink key in shapeLinks) 
                {
                    // For Move, Scale and Magnet steps, shapes that this step itself changes are
                    // skipped, so only untouched shapes are checked for drift.
                    if(CurrentReplayerState.actionType == UndoRedoType.Move 
                        || CurrentReplayerState.actionType == UndoRedoType.Scale
                        || CurrentReplayerState.actionType == UndoRedoType.Magnet)
                    {
                        bool skip = false;
                        foreach(UndoRedoState r in CurrentReplayerState.shapeStatesList)
                        {
                            if(key.replayShapeId == r.shapeID)
                            {
                              skip = true;
                              break;
                            }
                        }
                        if(skip) continue;
                  }

                    GameObject replayShape = display.canv.GetShapeById(key.replayShapeId);
                    ViewShape replayViewShape = null;
                    GameObject userShape = ShapeManager.Instance.shapeCanvas.GetShapeById(key.userShapeId);
                    if(replayShape != null) replayViewShape = replayShape.GetComponent<ViewShape>();

                    // Delete steps skip this check because their linked shapes are expected to
                    // disappear.
                    if(CurrentReplayerState.actionType != UndoRedoType.Delete) 
                    {
                        // Either end of the link is missing: the learner must undo. The Undo
                        // button is highlighted and the loop stops.
                        if(replayViewShape == null || userShape == null ){ 
                            newDisplay = "PressUndo"; 
                            highlightObject.text = SmartLocalization.LanguageManager.Instance.GetTextValue("PromptUndo");
                            if (ArabicFixer.IsCurrentLanguageArabic) { highlightObject.arabicUnfixedText = SmartLocalization.LanguageManager.Instance.GetTextValue("PromptUndo", false); }
                            hideOutlines = true;
                            HideAllHighlights();
                            HighlightManager.Instance.Highlight("Undo", true, false, false, false);
                            break;
                        } else {
                                ViewShape userViewShape =  userShape.GetComponent<ViewShape>();
                                if (userViewShape == null)
                                {
                                    Debug.LogError("userViewShape is null - id " + key.userShapeId);
                                    continue;
                                }

                                // Rotate steps are checked only when the learner's newest undo
                                // entry is a Rotate made after the last recorded match. The
                                // learner's resulting rotation is rebuilt from its snap rotation
                                // and an angle around -forward.
                                if(CurrentReplayerState.actionType == UndoRedoType.Rotate)
                                {
                                    DesignEditorState prevStep = GetUndoStepForLastMatch();
                                    DesignEditorState currentStep = ShapeManager.Instance.shapeCanvas.undoStates[ShapeManager.Instance.shapeCanvas.undoStates.Count-1];
                                    if(prevStep != currentStep && currentStep.actionType == UndoRedoType.Rotate)
                                    {
                                        foreach(UndoRedoState state in currentStep.shapeStatesList)
                                        {
                                            DataModelShape d = state.GetDataModelShape();
                                            if(d.modelBase.shapeID != key.userShapeId) continue;
                                            Quaternion targetSnap = d.GetSnapRotation(0);
                                            float targetAngle = d.GetRotation(0);
                                            Quaternion target = targetSnap*Quaternion.AngleAxis(targetAngle, -Vector3.forward);

                                            Quaternion replayerSnap = userViewShape.dataModelShape.GetCombinedRotation();
                                            Quaternion currentReplayerState = replayViewShape.dataModelShape.GetCombinedRotation();

                                            Quaternion replayDiff = Quaternion.Inverse(replayerSnap)*currentReplayerState;
                                            Quaternion userDiff = Quaternion.Inverse(target)*currentReplayerState;

                                            // Either difference within 0.01 of identity means the
                                            // rotations already agree.
                                            if(replayDiff.IsSimilar(Quaternion.identity, 0.01f) || userDiff.IsSimilar(Quaternion.identity, 0.01f)) continue;
                                            else
                                            {
                                                // Compares the rotation axes of the two differences.
                                                // Axes 5 to 175 degrees apart mean the learner
                                                // turned around another axis, such as 90 degrees for
                                                // X against Y, and an undo is prompted; near 0 or
                                                // 180 is the same axis in either sense.
                                                Vector3 axis1 = new Vector3(replayDiff.x, replayDiff.y, replayDiff.z).normalized;
                                                Vector3 axis2 = new Vector3(userDiff.x, userDiff.y, userDiff.z).normalized;
                                                float angle = Vector3.Angle(axis1, axis2);
                                                if(angle > 5 && angle < 175) 
                                                {
                                                    newDisplay = "PressUndo";
                                                    highlightObject.text = SmartLocalization.LanguageManager.Instance.GetTextValue("PromptUndo");
                                                    if (ArabicFixer.IsCurrentLanguageArabic) { highlightObject.arabicUnfixedText = SmartLocalization.LanguageManager.Instance.GetTextValue("PromptUndo", false); }
                                                }
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // Non-rotate steps: a position score at or below
                                    // autoStepThreshold prompts a move. Example: 80 against 95
                                    // prompts, 97 does not. Replay shapes are hidden and the
                                    // target replay shape is outlined once, when the prompt first
                                    // appears.
                                    if(this.ReplayerScoreManager.GetPositionScore(replayViewShape.dataModelShape.GetPosition(0), userViewShape.dataModelShape.GetPosition(0), false) <= autoStepThreshold)
                                    {
                                        newDisplay = "MoveShape";
                                        if(_interimDisplay != newDisplay) {
                                            HideAllShapes(true);
                                            HideAllHighlights();
                                            HighlightManager.Instance.HideHighlight();
                                            replayViewShape.HighlightShape(outlineOnlyMat, false, 0, false, true);

                                            highlightObject.text = SmartLocalization.LanguageManager.Instance.GetTextValue("PromptMoveShape");
                                            if (ArabicFixer.IsCurrentLanguageArabic) { highlightObject.arabicUnfixedText = SmartLocalization.LanguageManager.Instance.GetTextValue("PromptMoveShape", false); }
                                        }
                                    }
                                }
                            }
                    }
                }
            }

            // On steps that do not create shapes, a learner shape with no link means an extra
            // shape was made, so an undo is prompted. Shapes placed by RewindClonedDesign are
            // exempt, and creation steps are left out because their new shapes are unlinked until
            // ActionMade links them.
            if(newDisplay == string.Empty && CurrentReplayerState != null && 
                CurrentReplayerState.actionType != UndoRedoType.Duplicate && 
                CurrentReplayerState.actionType != UndoRedoType.Add && 
                CurrentReplayerState.actionType != UndoRedoType.Boolean) {
                foreach(GameObject go in ShapeManager.Instance.shapeCanvas.shapes) {
                    if(_prePlacedShapes.Contains(go)) continue;
                    ViewShape vs = go.GetComponent<ViewShape>();
                    if(vs && shapeLinks.Where(x => x.userShapeId == vs.dataModelShape.modelBase.shapeID).FirstOrDefault() == null) {
                        newDisplay = "PressUndo"; 
                        highlightObject.text = SmartLocalization.LanguageManager.Instance.GetTextValue("PromptUndo");
                        if (ArabicFixer.IsCurrentLanguageArabic) { highlightObject.arabicUnfixedText = SmartLocalization.LanguageManager.Instance.GetTextValue("PromptUndo", false); }
                        HideAllShapes(true);
                        break;
                    }
                }
            }

            // A boolean applied with the wrong mode always forces an undo prompt, replacing any
            // key chosen above.
            if(appliedBoolean && ! correctBoolean)
            {
                newDisplay = "PressUndo"; 
                highlightObject.text = SmartLocalization.LanguageManager.Instance.GetTextValue("PromptUndo");
                if (ArabicFixer.IsCurrentLanguageArabic) { highlightObject.arabicUnfixedText = SmartLocalization.LanguageManager.Instance.GetTextValue("PromptUndo", false); }
                HideAllShapes(true);
            }

            // With a precision panel open: a precise step with its matching tool showing needs
            // nothing; a precise step with another tab showing asks for the right tab; a
            // non-precise step asks to close whichever precision tool is on.
            if(newDisplay == string.Empty && PrecisionToolUIManager.Instance.IsPrecisionOpen) {
                if(CurrentReplayerState.precisionType != PrecisionType.None) {
                    if((CurrentReplayerState.actionType == UndoRedoType.Scale 
                        && ShapeManager.Instance.IsPreciseScaleUIOn) 
                        || (CurrentReplayerState.actionType == UndoRedoType.Rotate 
                            && ShapeManager.Instance.IsRotationHandlesOn)
                        || (CurrentReplayerState.actionType == UndoRedoType.Move 
                            && ShapeManager.Instance.IsPreciseMoveUIOn)) 
                    {
                       // Don't do anything
                    } else if (CurrentReplayerState.actionType == UndoRedoType.Move)
                    {
                        highlightObject.text = SmartLocalization.LanguageManager.Instance.GetTextValue("PromptOpenPrecisionMove");
                        if (ArabicFixer.IsCurrentLanguageArabic) { highlightObject.arabicUnfixedText = SmartLocalization.LanguageManager.Instance.GetTextValue("PromptOpenPrecisionMove", false); }
                        newDisplay = "OpenPrecisionMove";
                    }
                    else if(CurrentReplayerState.actionType == UndoRedoType.Scale)
                    {
                        highlightObject.text = SmartLocalization.LanguageManager.Instance.GetTextValue("PromptOpenPrecisionScale");
                        if (ArabicFixer.IsCurrentLanguageArabic) { highlightObject.arabicUnfixedText = SmartLocalization.LanguageManager.Instance.GetTextValue("PromptOpenPrecisionScale", false); }
                        newDisplay = "OpenPrecisionScale";
                    }
                    else if(CurrentReplayerState.actionType == UndoRedoType.Rotate)
                    {
                        highlightObject.text = SmartLocalization.LanguageManager.Instance.GetTextValue("PromptOpenPrecisionRotate");
                        if (ArabicFixer.IsCurrentLanguageArabic) { highlightObject.arabicUnfixedText = SmartLocalization.LanguageManager.Instance.GetTextValue("PromptOpenPrecisionRotate", false); }
                        newDisplay = "OpenPrecisionRotate";
                    }
                } else
                {
                    // Outlines are hidden even when no precision tool is on and the key stays
                    // empty.
                    hideOutlines = true;
                    if(ShapeManager.Instance.IsPreciseMoveUIOn) 
                    {
                        highlightObject.text = SmartLocalization.LanguageManager.Instance.GetTextValue("PromptClosePrecisionMove");
                        if (ArabicFixer.IsCurrentLanguageArabic) { highlightObject.arabicUnfixedText = SmartLocalization.LanguageManager.Instance.GetTextValue("PromptClosePrecisionMove", false); }
                        newDisplay = "ClosePrecisionMove";
                    }
                    else if(ShapeManager.Instance.IsPreciseScaleUIOn) 
                    {
                        highlightObject.text = SmartLocalization.LanguageManager.Instance.GetTextValue("PromptClosePrecisionScale");
                        if (ArabicFixer.IsCurrentLanguageArabic) { highlightObject.arabicUnfixedText = SmartLocalization.LanguageManager.Instance.GetTextValue("PromptClosePrecisionScale", false); }
                        newDisplay = "ClosePrecisionScale";
                    }
                    else if(ShapeManager.Instance.IsRotationHandlesOn) 
                    {
                        highlightObject.text = SmartLocalization.LanguageManager.Instance.GetTextValue("PromptClosePrecisionRotate");
                        if (ArabicFixer.IsCurrentLanguageArabic) { highlightObject.arabicUnfixedText = SmartLocalization.LanguageManager.Instance.GetTextValue("PromptClosePrecisionRotate", false); }
                        newDisplay = "ClosePrecisionRotate";
                    }
                    HideAllShapes(true);
                }
            }

            // An open custom colour picker on a step that is not a colour change must be closed
            // first.
            if(newDisplay == string.Empty && ReferenceManagerStart.Instance.shaperCustomColorPickerPanel != null && ReferenceManagerStart.Instance.shaperCustomColorPickerPanel.gameObject.activeSelf && CurrentReplayerState.actionType != UndoRedoType.ChangeColour) 
            {
                highlightObject.text = SmartLocalization.LanguageManager.Instance.GetTextValue("PromptCloseCustomColour");
                if (ArabicFixer.IsCurrentLanguageArabic) { highlightObject.arabicUnfixedText = SmartLocalization.LanguageManager.Instance.GetTextValue("PromptCloseCustomColour", false); }
                newDisplay = "ApplyCustomColour";
            }


            // Scale steps also need the editor's proportional option to equal the step's recorded
            // resize mode; the text names the toggle according to the current setting.
            if(newDisplay == string.Empty && CurrentReplayerState.actionType == UndoRedoType.Scale)
            {
                _switchResizeFrom = ShapeManager.Instance.GetOptionScaleProportional();
                if(_switchResizeFrom !=  CurrentReplayerState.resizeMode)
                {
                    highlightObject.text = SmartLocalization.LanguageManager.Instance.GetTextValue((_switchResizeFrom ? "PromptToggleResizeFree" : "PromptToggleResizeFixed"));
                    if (ArabicFixer.IsCurrentLanguageArabic) { highlightObject.arabicUnfixedText = SmartLocalization.LanguageManager.Instance.GetTextValue((_switchResizeFrom ? "PromptToggleResizeFree" : "PromptToggleResizeFixed"), false); }
                    newDisplay = "SwapResize";
                }
            }

            // Matcap colour steps: with the picker closed, the edit icon is shown and the learner
            // is asked to open it; with it open, the text asks to pick a matcap or, once one is
            // chosen, to close the picker. With the picker closed and a matcap already chosen, no
            // prompt is set.
            if (newDisplay == string.Empty && CurrentReplayerState.actionType == UndoRedoType.ChangeColour  && stateUsesMatcap) 
            {
                if(ReferenceManagerStart.Instance.shaperCustomColorPickerPanel.activeSelf || !matcapChosen) 
                {
                    if(!ReferenceManagerStart.Instance.shaperCustomColorPickerPanel.activeSelf) 
                    {
                        ReferenceManagerStart.Instance.ShowHideColorEditIcon(true);
                        if(_interimDisplay != "OpenCustomColours") {
                            HighlightManager.Instance.HideHighlight();
                            highlightObject.text = SmartLocalization.LanguageManager.Instance.GetTextValue("PromptCustomColour");
                            if (ArabicFixer.IsCurrentLanguageArabic) { highlightObject.arabicUnfixedText = SmartLocalization.LanguageManager.Instance.GetTextValue("PromptCustomColour", false); }
                        }
                        newDisplay = "OpenCustomColours";
                    } else {
                        if(!matcapChosen) 
                        {
                            highlightObject.text = SmartLocalization.LanguageManager.Instance.GetTextValue("PromptChooseCustomColour");
                            if (ArabicFixer.IsCurrentLanguageArabic) { highlightObject.arabicUnfixedText = SmartLocalization.LanguageManager.Instance.GetTextValue("PromptChooseCustomColour", false); }
                        }
                        else 
                        {
                            highlightObject.text = SmartLocalization.LanguageManager.Instance.GetTextValue("PromptCloseCustomColour");
                            if (ArabicFixer.IsCurrentLanguageArabic) { highlightObject.arabicUnfixedText = SmartLocalization.LanguageManager.Instance.GetTextValue("PromptCloseCustomColour", false); }
                        }
                        newDisplay = "SelectMatcap";
                        highlightObject.undoRedoType = UndoRedoType.ChangeColour;
                    }
                }
            }


            // Precise Move, Scale and Rotate steps whose tool is not showing ask the learner to
            // open it.
            if(newDisplay == string.Empty && CurrentReplayerState.precisionType != PrecisionType.None
                && CurrentReplayerState.actionType == UndoRedoType.Move 
                && !ShapeManager.Instance.IsPreciseMoveUIOn) 
            {
                highlightObject.text = SmartLocalization.LanguageManager.Instance.GetTextValue("PromptOpenPrecisionMove");
                if (ArabicFixer.IsCurrentLanguageArabic) { highlightObject.arabicUnfixedText = SmartLocalization.LanguageManager.Instance.GetTextValue("PromptOpenPrecisionMove", false); }
                newDisplay = "OpenPrecisionMove";
            }

            if(newDisplay == string.Empty && CurrentReplayerState.precisionType != PrecisionType.None
                && CurrentReplayerState.actionType == UndoRedoType.Scale && !ShapeManager.Instance.IsPreciseScaleUIOn) 
            {
                highlightObject.text = SmartLocalization.LanguageManager.Instance.GetTextValue("PromptOpenPrecisionScale");
                if (ArabicFixer.IsCurrentLanguageArabic) { highlightObject.arabicUnfixedText = SmartLocalization.LanguageManager.Instance.GetTextValue("PromptOpenPrecisionScale", false); }
                newDisplay = "OpenPrecisionScale";
            }

            if(newDisplay == string.Empty && CurrentReplayerState.precisionType != PrecisionType.None
                && CurrentReplayerState.actionType == UndoRedoType.Rotate && !ShapeManager.Instance.IsRotationHandlesOn) 
            {
                highlightObject.text = SmartLocalization.LanguageManager.Instance.GetTextValue("PromptOpenPrecisionRotate");
                if (ArabicFixer.IsCurrentLanguageArabic) { highlightObject.arabicUnfixedText = SmartLocalization.LanguageManager.Instance.GetTextValue("PromptOpenPrecisionRotate", false); }
                newDisplay = "OpenPrecisionRotate";
            }

            // Boolean panel open: a wrong mode asks to pick the step's mode and clears
            // correctBoolean; the right mode asks to confirm and sets it. Example: the step
            // expects Intersect and the panel is on Subtract, so the key becomes
            // "SelectBooleanIntersect".
            if(newDisplay == string.Empty && CurrentReplayerState.actionType == UndoRedoType.Boolean && ShapeManager.Instance.IsSpecialModeOpen(SpecialModeUIType.Boolean)) {
                if(ShapeManager.Instance.booleanMode != _booleanType) 
                {
                    if(_interimDisplay != "SelectBoolean"+_booleanType.ToString()) 
                    {
                        string boolName = _booleanType == DataModel.ModifierType.Subtract ? SmartLocalization.LanguageManager.Instance.GetTextValue("TitleBooleanSubtract") : (_booleanType == DataModel.ModifierType.Intersect ? SmartLocalization.LanguageManager.Instance.GetTextValue("TitleBooleanIntersect") : _booleanType.ToString());
                        highlightObject.text = SmartLocalization.LanguageManager.Instance.GetTextValue("PromptCutType").Replace("<arg>", boolName);
                        if (ArabicFixer.IsCurrentLanguageArabic)
                        {
                            boolName = _booleanType == DataModel.ModifierType.Subtract ? SmartLocalization.LanguageManager.Instance.GetTextValue("TitleBooleanSubtract", false) : (_booleanType == DataModel.ModifierType.Intersect ? SmartLocalization.LanguageManager.Instance.GetTextValue("TitleBooleanIntersect", false) : _booleanType.ToString());
                            highlightObject.arabicUnfixedText = SmartLocalization.LanguageManager.Instance.GetTextValue("PromptCutType", false).Replace("<arg>", boolName);
                        }
                    }
                    newDisplay = "SelectBoolean"+_booleanType.ToString();
                    correctBoolean = false;
                } 
                else 
                {
                    highlightObject.text =  SmartLocalization.LanguageManager.Instance.GetTextValue("PromptConfirm");
                    if (ArabicFixer.IsCurrentLanguageArabic) { highlightObject.arabicUnfixedText = SmartLocalization.LanguageManager.Instance.GetTextValue("PromptConfirm", false); }
                    newDisplay = "ConfirmBoolean"+_booleanType.ToString();
                    correctBoolean = true;
                }
            }

            // Add steps where the shape already matches but its colour does not: a score above 0
            // and at or below the threshold, with the colour-ignoring score above it and no colour
            // chosen yet. Example at 95: score 70 with colour-ignoring 98 switches the step to a
            // colour prompt.
            if(newDisplay == string.Empty && CurrentReplayerState.actionType == UndoRedoType.Add)
            {
                float ignoreColourScore = 0;
                float score = this.ReplayerScoreManager.GetScoreBasedOnAction(CurrentReplayerState.actionType, out ignoreColourScore);
                if(score > 0 && score <= autoStepThreshold && ignoreColourScore > autoStepThreshold && !colourChosen)
                {
                    CalculateCurrentStepScore();

                    // Links the step's first replay shape if no link exists yet, taking the first
                    // selected learner shape or else the first shape of the learner's newest undo
                    // entry.
                    int replayShapeID = CurrentReplayerState.shapeStatesList[0].GetViewShape().dataModelShape.modelBase.shapeID;
                    ShapeLink shapeLink = shapeLinks.Where(x => x.replayShapeId == replayShapeID).FirstOrDefault();
                    if(shapeLink == null)
                    {
                        GameObject sourceShape = null;
                        if(ShapeManager.Instance.selectedShapes.Count > 0) sourceShape = ShapeManager.Instance.selectedShapes[0];
                        else if(ShapeManager.Instance.shapeCanvas.undoStates.Count > 0 && ShapeManager.Instance.shapeCanvas.undoStates[ShapeManager.Instance.shapeCanvas.undoStates.Count - 1].shapeStatesList.Count > 0)
                        {
                            int id = ShapeManager.Instance.shapeCanvas.undoStates[ShapeManager.Instance.shapeCanvas.undoStates.Count -1].shapeStatesList[0].shapeID;
                            sourceShape = ShapeManager.Instance.shapeCanvas.GetShapeById(id);
                        }
                        this.shapeLinks.Add(new ShapeLink(sourceShape.GetComponent<ViewShape>().dataModelShape.modelBase.shapeID, CurrentReplayerState.shapeStatesList[0].GetViewShape().dataModelShape.modelBase.shapeID));
                    }
                    if(CurrentReplayerState.shapeStatesList.Count > 0)
                    {
                        // A ChangeColour copy of the step is parsed only to get the target colour
                        // text, palette colour and matcap; the replay history is not changed.
                        DesignEditorState copy = new DesignEditorState(display.canv, CurrentReplayerState.shapeStatesList[0].GetShape(), UndoRedoType.ChangeColour, CurrentReplayerState.cameraPos, CurrentReplayerState.cameraDir, CurrentReplayerState.modificationTime, CurrentReplayerState.username);
                        if(ShapeManager.Instance.selectedShapes.Count > 0) 
                        {
                            CurrentReplayerState.shapeStatesList[0].GetViewShape().RemoveHighlightOnly();
                            ViewShape vs = GetUsersShapeLink(ShapeManager.Instance.selectedShapes[0].GetComponent<ViewShape>().dataModelShape.modelBase.shapeID);
                            if(vs != null) vs.HighlightShape(outlineOnlyMat, true, 0, false, true);
                        }
                        ReplayActionInfo rai = ParseEditorState(copy);
                        // Kept false so the matcap prompt chain does not take over an Add step.
                        stateUsesMatcap = false;
                        if(rai != null)  
                        {
                            this.ReplayerUIManager.UpdateDescriptionLabel(rai);
                            _replayerUIManager.GetLearnUI().SetPaletteColor(rai.colour, rai.matcap);
                            UpdateUnselectedPaletteButton(rai);
                        }
                    }
                } else if(score <= autoStepThreshold && !colourChosen) { 
                    // colourChosen is saved and restored around parsing because the Add branch of
                    // ParseEditorState clears it.
                    bool colour = colourChosen;
                    ReplayActionInfo rai = ParseEditorState(CurrentReplayerState);
                    if(rai != null) this.ReplayerUIManager.UpdateDescriptionLabel(rai);
                    colourChosen = colour;
                    _replayerUIManager.GetLearnUI().editorOverlay.gameObject.SetActive(true);
                }

            }
        }
        if(!string.IsNullOrEmpty(highlightObject.text)) this.ReplayerUIManager.UpdateDescriptionLabel(highlightObject);
        // No blocking prompt: the step's sequence plays once per step, and when the previous frame
        // had a prompt, its highlights are removed and the step's own label and outlines are
        // restored.
        if(newDisplay == string.Empty) {
            if(!_playedSequence) 
            {
                display.canv.PlayStepSequence();
                _playedSequence = true;
            }
            if(_interimDisplay != string.Empty) {
                HighlightManager.Instance.HideHighlight();
                if(stepHighlightedShape != null) 
                {
                    ViewShape vs = stepHighlightedShape.GetComponent<ViewShape>();
                    vs.RemoveHighlight();
                    if(!string.IsNullOrEmpty(vs.dataModelShape.modelBase.groupUID))
                    {
                        foreach(GameObject go in ShapeManager.Instance.shapeCanvas.shapes)
                        {
                            ViewShape other = go.GetComponent<ViewShape>();
                            if(other.dataModelShape.modelBase.groupUID == vs.dataModelShape.modelBase.groupUID)
                            {
                                other.RemoveHighlight();
                            }
                        }
                    }
                }
                HideAllHighlights();
                highlightObject = ParseEditorState(CurrentReplayerState);
                this.ReplayerUIManager.UpdateDescriptionLabel(highlightObject);
                foreach(UndoRedoState state in CurrentReplayerState.shapeStatesList)
                {
                    GameObject replayShape = display.canv.GetShapeById(state.shapeID);
                    if (replayShape == null)
                    {
                        Debug.Log("replayShape is null - id " + state.shapeID);
                        continue;
                    }

                    // Colour steps outline the learner target; other steps outline the step's
                    // replay shapes.
                    if(CurrentReplayerState.actionType == UndoRedoType.ChangeColour)
                    {
                        if(stepHighlightedShape != null) stepHighlightedShape.GetComponent<ViewShape>().HighlightShape(outlineOnlyMat, true, 0, false, true);
                    }
                    else
                    {
                        replayShape.GetComponent<ViewShape>().HighlightShape(outlineOnlyMat, false, 0, false, true);
                    }
                }
            }
        }

        // Stored before the tail below so the next frame can detect a change of prompt.
        _interimDisplay = newDisplay;

        // Select, group and snap prompts point at the target shape in 3D. The text becomes the
        // snap text while snapping, the find text when the 3D highlight reports failure, and
        // otherwise the select text. While grouping the label is left alone because the grouping
        // block set its own text.
        if(_interimDisplay == "SelectShape" ||
            ( (ShapeManager.Instance.groupingActive || ShapeManager.Instance.SnappingActive) && stepHighlightedShape != null))
        {
            bool didHighlight = HighlightManager.Instance.HighlightShape3D(stepHighlightedShape);
            if(ShapeManager.Instance.SnappingActive) highlightObject.text = SmartLocalization.LanguageManager.Instance.GetTextValue("PromptSnapTarget");
            else if(!didHighlight) highlightObject.text = SmartLocalization.LanguageManager.Instance.GetTextValue("PromptFindShape");
            else highlightObject.text = SmartLocalization.LanguageManager.Instance.GetTextValue("PromptSelectShape");
            if (ArabicFixer.IsCurrentLanguageArabic)
            {
                if(ShapeManager.Instance.SnappingActive) highlightObject.arabicUnfixedText = SmartLocalization.LanguageManager.Instance.GetTextValue("PromptSnapTarget", false);
                else if(!didHighlight) highlightObject.arabicUnfixedText = SmartLocalization.LanguageManager.Instance.GetTextValue("PromptFindShape", false);
                else highlightObject.arabicUnfixedText = SmartLocalization.LanguageManager.Instance.GetTextValue("PromptSelectShape", false);
            }
            if(!ShapeManager.Instance.groupingActive) this.ReplayerUIManager.UpdateDescriptionLabel(highlightObject);
        }

        else if(_interimDisplay == "PressUndo")
        {
            // With a precision panel open, the undo button inside the open tab is highlighted
            // instead of the main one.
            if (PrecisionToolUIManager.Instance.IsPrecisionOpen)
            {
                if (ShapeManager.Instance.IsPreciseMoveUIOn)
                {
                    HighlightManager.Instance.Highlight("UndoPrecisionPosition", true);
                }
                else if (ShapeManager.Instance.IsPreciseScaleUIOn)
                {
                    HighlightManager.Instance.Highlight("UndoPrecisionSize", true);
                }
                else
                {
                    HighlightManager.Instance.Highlight("UndoPrecisionRotate", true);
                }
            }
            else
            {
                HighlightManager.Instance.Highlight("Undo", true);
            }
        }
        else if(_interimDisplay.StartsWith("ClosePrecision"))
        {
            // Points at the tool that must be closed; with none on, returns false so Update hides
            // the highlight.
            if(ShapeManager.Instance.IsPreciseScaleUIOn) HighlightManager.Instance.Highlight("Scale", true, true, false, false);
            else if (ShapeManager.Instance.IsPreciseMoveUIOn) HighlightManager.Instance.Highlight("Move", true);
            else if (ShapeManager.Instance.IsRotationHandlesOn) HighlightManager.Instance.Highlight("Rotate", true, true, false, false);
            else return false; // Unnecessary state to update
        }
        else if(_interimDisplay == "OpenCustomColours")
        {
            HighlightManager.Instance.Highlight(ReferenceManagerStart.Instance.currentColor.name, false);
        }
        else if(_interimDisplay == "ApplyCustomColour")
        {
            HighlightManager.Instance.Highlight("ApplyCustomColour", true);
        }
        else if(_interimDisplay == "SelectMatcap") 
        {
            if(!matcapChosen) {
                HighlightManager.Instance.Highlight("Matcaps", false);
            } else {
                HighlightManager.Instance.Highlight("ApplyCustomColour", true);
            }
        }
        else if(_interimDisplay == "GroupFinish")
        {
            HighlightManager.Instance.Highlight("GroupApply", true);
        }
        else if(_interimDisplay.StartsWith("ConfirmBoolean")) 
        {
            HighlightManager.Instance.Highlight("BooleanTick", true);
        } 
        else if(_interimDisplay == "SwapResize") {
            hideOutlines = true;
            if(ShapeManager.Instance.selectedShapes.Count > 0) HighlightManager.Instance.Highlight("SwapResize", true, true, false, false);
            else return false;
        }
        else if(_interimDisplay.StartsWith("OpenPrecision")) {
            hideOutlines = true;
            if(ShapeManager.Instance.selectedShapes.Count > 0)
            {
                if(PrecisionToolUIManager.Instance.IsPrecisionOpen)
                {
                    if(_interimDisplay.Contains("Move")) HighlightManager.Instance.Highlight("PrecisionMoveTab", true, false, false, false);
                    else if(_interimDisplay.Contains("Scale")) HighlightManager.Instance.Highlight("PrecisionScaleTab", true, false, false, false);
                    else if(_interimDisplay.Contains("Rotate")) HighlightManager.Instance.Highlight("PrecisionRotateTab", true, false, false, false);
                } else
                {
                    if(_interimDisplay.Contains("Move")) HighlightManager.Instance.Highlight("Move", true);
                    else if(_interimDisplay.Contains("Scale")) HighlightManager.Instance.Highlight("Scale", true, true, false, false);
                    else if(_interimDisplay.Contains("Rotate")) HighlightManager.Instance.Highlight("Rotate", true, true, false, false);
                }
            }
            else return false;
        }
        else if(_interimDisplay.StartsWith("SelectBoolean"))
        {
            HighlightManager.Instance.Highlight(_booleanType.ToString(), true);
        }
        else if(_interimDisplay == string.Empty) // empty display means guide the step according to its type
        {
            switch(CurrentReplayerState.actionType) {
                // Only precise Move steps get highlights. Advanced points at a drag handle; Basic
                // points at the input field for the dominant axis, for example _axis (0,1,0) gives
                // "PrecisionMoveInputY"; with the tool closed, the Move button.
                case UndoRedoType.Move:
                    if(CurrentReplayerState.precisionType != PrecisionType.None) {
                        if(ShapeManager.Instance.IsPreciseMoveUIOn) {
                            if(CurrentReplayerState.precisionType == PrecisionType.Advanced) {
                                hideOutlines = false;
                                if(!HighlightHandle(UndoRedoType.Move, _axis, _direction)) 
                                {
                                    return false;
                                }
                            } else if (CurrentReplayerState.precisionType == PrecisionType.Basic) {
                                string highlightString = _axis.x != 0 ? "PrecisionMoveInputX" : (_axis.y != 0 ? "PrecisionMoveInputY" : "PrecisionMoveInputZ");
                                HighlightManager.Instance.Highlight(highlightString, false);
                                _replayerUIManager.GetLearnUI().editorOverlay.gameObject.SetActive(true);
                                hideOutlines = true;
                            }
                        } else {
                            if(ShapeManager.Instance.selectedShapes.Count > 0) HighlightManager.Instance.Highlight("Move", true);
                            hideOutlines = true;
                        }
                    }
                    break;


                // Non-precise Scale picks the on-screen scale control for the world axis. The
                // control vector whose component on that axis is non-zero decides the side: left
                // comes from the sign of direction times that component, flipped when the
                // component points negative. Example: _axis x, control right x = 1, direction x =
                // 1 gives left false; right x = -1 flips it to left false again. Neither vector
                // aligned re-parses and returns false.
                case UndoRedoType.Scale:
                    if(ShapeManager.Instance.selectedShapes.Count > 0) 
                    {
                        if(CurrentReplayerState.precisionType != PrecisionType.None) 
                        {
                            if(ShapeManager.Instance.IsPreciseScaleUIOn) 
                            {
                                if(CurrentReplayerState.precisionType == PrecisionType.Advanced) 
                                {
                                    if(!HighlightHandle(UndoRedoType.Scale, _axis, _direction)) 
                                    {
                                        return false;
                                    }
                                }
                                else if (CurrentReplayerState.precisionType == PrecisionType.Basic) 
                                {
                                    string highlightString = _axis.x != 0 ? "PrecisionSizeInputX" : (_axis.y != 0 ? "PrecisionSizeInputY" : "PrecisionSizeInputZ");
                                    HighlightManager.Instance.Highlight(highlightString, false);
                                    _replayerUIManager.GetLearnUI().editorOverlay.gameObject.SetActive(true);
                                    hideOutlines = true;
                                }
                            } else 
                            {
                                if(ShapeManager.Instance.selectedShapes.Count > 0) HighlightManager.Instance.Highlight("Scale", true, true, false, false);
                                hideOutlines = true;
                            }
                        } 
                        else
                        {
                            bool onRight = false;
                            bool left = false;
                            if(_axis.x != 0) {
                                if(ShapeManager.Instance.selectionControlsRightNormalised.x != 0) {
                                    onRight = ShapeManager.Instance.selectionControlsRightNormalised.x < 0;
                                    left = _direction.x*ShapeManager.Instance.selectionControlsRightNormalised.x < 0;
                                    if(onRight) left = !left;
                                    // Uniform scaling with the controls in these orientations
                                    // flips the left flag once more.
                                    if((_uniformScale && ShapeManager.Instance.selectionControlsRightNormalised.x > 0 
                                            && ShapeManager.Instance.selectionControlsUpNormalised.y < 0)
                                            || (_uniformScale && _axis.x < 0 && _direction.x == 0 
                                            && _direction.z < 0 && ShapeManager.Instance.selectionControlsRightNormalised.x > 0 
                                            && ShapeManager.Instance.selectionControlsUpNormalised.z < 0))
                                    {
                                        left = !left;
                                    }
                                    HighlightManager.Instance.Highlight("Scale", false, left);
                                } else if(ShapeManager.Instance.selectionControlsUpNormalised.x != 0) {
                                    onRight = ShapeManager.Instance.selectionControlsUpNormalised.x > 0;
                                    if(_uniformScale) onRight = !onRight;
                                    left = _direction.x*ShapeManager.Instance.selectionControlsUpNormalised.x < 0;
                                    if(onRight) left = !left;
                                    // When matched through the up vector, non-uniform scaling
                                    // passes -90 as the last argument and uniform scaling passes
                                    // 0.
                                    HighlightManager.Instance.Highlight("Scale", false, left, false, false, _uniformScale ? 0 : -90);
                                } else {
                                    ParseEditorState(CurrentReplayerState);
                                    return false;
                                }
                            } else if(_axis.y != 0) {
                                if(ShapeManager.Instance.selectionControlsRightNormalised.y != 0) {
                                    onRight = ShapeManager.Instance.selectionControlsRightNormalised.y < 0;
                                    left = _direction.y*ShapeManager.Instance.selectionControlsRightNormalised.y < 0;
                                    if(onRight) left = !left;
                                    HighlightManager.Instance.Highlight("Scale", false, left);
                                } else if(ShapeManager.Instance.selectionControlsUpNormalised.y != 0) {
                                    onRight = ShapeManager.Instance.selectionControlsUpNormalised.y > 0;
                                    left = _direction.y*ShapeManager.Instance.selectionControlsUpNormalised.y < 0;
                                    if(onRight) left = !left;
                                    if(_uniformScale) {
                                        if(_axis.y < 0 && ShapeManager.Instance.selectionControlsUpNormalised.y < 0) {
                                            if(ShapeManager.Instance.selectionControlsRightNormalised.z < 0 ||
                                                ShapeManager.Instance.selectionControlsRightNormalised.x > 0) {
                                                left = !left;
                                            }
                                        }
                                    }
                                    HighlightManager.Instance.Highlight("Scale", false, left, false, false, _uniformScale ? 0 : -90);
                                } else {
                                    ParseEditorState(CurrentReplayerState);
                                    return false;
                                }
                            } else if(_axis.z != 0) {
                                if(ShapeManager.Instance.selectionControlsRightNormalised.z != 0) {
                                    onRight = ShapeManager.Instance.selectionControlsRightNormalised.z < 0;
                                    left = _direction.z*ShapeManager.Instance.selectionControlsRightNormalised.z < 0;
                                    if(onRight) left = !left;
                                    HighlightManager.Instance.Highlight("Scale", false, left);
                                } else if(ShapeManager.Instance.selectionControlsUpNormalised.z != 0) {
                                    onRight = ShapeManager.Instance.selectionControlsUpNormalised.z > 0;
                                    left = _direction.z*ShapeManager.Instance.selectionControlsUpNormalised.z < 0;
                                    if(onRight) left = !left;
                                    HighlightManager.Instance.Highlight("Scale", false, left, false, false, _uniformScale ? 0 : -90);
                                } else {
                                    ParseEditorState(CurrentReplayerState);
                                    return false;
                                }
                            }
                        }
                    } else return false;
                    break;


                // Rotate follows the Scale pattern for precise steps; non-precise steps highlight
                // the Rotate control.
                case UndoRedoType.Rotate:
                    if(ShapeManager.Instance.selectedShapes.Count > 0) 
                    {
                        if(CurrentReplayerState.precisionType != PrecisionType.None) 
                        {
                            if(ShapeManager.Instance.IsRotationHandlesOn) 
                            {
                                if(CurrentReplayerState.precisionType == PrecisionType.Advanced) 
                                {
                                    if(!HighlightHandle(UndoRedoType.Rotate, _axis, _direction)) 
                                    {
                                        return false;
                                    }
                                }
                                else if (CurrentReplayerState.precisionType == PrecisionType.Basic) 
                                {
                                    string highlightString = _axis.x != 0 ? "PrecisionRotateInputX" : (_axis.y != 0 ? "PrecisionRotateInputY" : "PrecisionRotateInputZ");
                                    HighlightManager.Instance.Highlight(highlightString, false);
                                    _replayerUIManager.GetLearnUI().editorOverlay.gameObject.SetActive(true);
                                    hideOutlines = true;
                                }
                            } else 
                            {
                                if(ShapeManager.Instance.selectedShapes.Count > 0) HighlightManager.Instance.Highlight("Rotate", true, true, false, false);
                                hideOutlines = true;
                            }
                        }
                        else
                        {
                            HighlightManager.Instance.Highlight("Rotate", false, true, false, false);
                        }
                    } else return false;
                    break;


                // Menu-driven actions point at the Menu button while the menu is closed, then at
                // the action's button.
                case UndoRedoType.Delete:
                    if(ShapeManager.Instance.selectedShapes.Count > 0) 
                    {
                        if(!ShapeManager.Instance.MenuOpen) 
                        {
                            HighlightManager.Instance.Highlight("Menu", true);
                        } else 
                        {
                            HighlightManager.Instance.Highlight("Delete", true);
                        }
                    } else return false;
                    break;

                case UndoRedoType.Boolean:
                    if(ShapeManager.Instance.selectedShapes.Count > 0) 
                    {
                        HideAllHighlights();
                        // Boolean steps clear all outlines, then point at the tick when the
                        // boolean panel is open.
                        if(ShapeManager.Instance.IsSpecialModeOpen(SpecialModeUIType.Boolean)) 
                        {
                            HighlightManager.Instance.Highlight("BooleanTick", true);
                        } else if(!ShapeManager.Instance.MenuOpen) 
                        {
                            HighlightManager.Instance.Highlight("Menu", true);
                        } else 
                        {
                            HighlightManager.Instance.Highlight("Cut", true);
                        }
                    } else return false;
                    break;
                case UndoRedoType.Group:
                    if(ShapeManager.Instance.selectedShapes.Count > 0) 
                    {
                        hideOutlines = true;
                        if(!ShapeManager.Instance.MenuOpen) 
                        {
                            HighlightManager.Instance.Highlight("Menu", true);
                        } else 
                        {
                            HighlightManager.Instance.Highlight("Group", true);
                        }
                    } else return false;
                    break;
                case UndoRedoType.FlipShape:
                    if(ShapeManager.Instance.selectedShapes.Count > 0) 
                    {
                        if(!ShapeManager.Instance.MenuOpen) 
                        {
                            HighlightManager.Instance.Highlight("Menu", true);
                        } else 
                        {
                            HighlightManager.Instance.Highlight("Flip", true);
                        }
                    } else return false;
                    break;
                case UndoRedoType.Magnet:
                    if(ShapeManager.Instance.selectedShapes.Count > 0) 
                    {
                        // While snapping, the step's first replay shape becomes the highlight
                        // target; otherwise the target is cleared.
                        if(ShapeManager.Instance.SnappingActive) 
                        {
                            stepHighlightedShape = CurrentReplayerState.shapeStatesList.Count > 0 ? CurrentReplayerState.shapeStatesList[0].GetShape() : null;
                        } else 
                        {
                            stepHighlightedShape = null;
                        }
                        if(!ShapeManager.Instance.MenuOpen) 
                        {
                            HighlightManager.Instance.Highlight("Menu", true);
                        } else 
                        {
                            HighlightManager.Instance.Highlight("Magnet", true);
                        }
                    } else return false;
                    break;
                case UndoRedoType.Duplicate:
                    if(ShapeManager.Instance.selectedShapes.Count > 0) 
                    {
                        if(!ShapeManager.Instance.MenuOpen) 
                        {
                            HighlightManager.Instance.Highlight("Menu", true);
                        } else 
                        {
                            HighlightManager.Instance.Highlight("Copy", true);
                        }
                    } else return false;
                    break;
                case UndoRedoType.StartDrawing:
                    HighlightManager.Instance.Highlight("DrawShape", true);
                    break;

                // Once the new shape is linked, the Add step points at the target palette colour;
                // before that it points at the text button or at the mesh in the shape panel.
                case UndoRedoType.Add: 
                    if(CurrentReplayerState.shapeStatesList.Count > 0) {
                        int replayShapeID = CurrentReplayerState.shapeStatesList[0].GetViewShape().dataModelShape.modelBase.shapeID;
                        ShapeLink shapeLink = shapeLinks.Where(x => x.replayShapeId == replayShapeID).FirstOrDefault();
                        if(shapeLink != null) {
                            if(_highlightColourTransform != null) 
                            {
                                HighlightManager.Instance.Highlight(_highlightColourTransform.name, false);
                            }
                            break;
                        }
                    }
                    DataModelMesh curMeshData = CurrentReplayerState.shapeStatesList.Count > 0 ? 
                        CurrentReplayerState.shapeStatesList[0].GetViewShape().dataModelMesh : 
                        null;

                    if(curMeshData != null) {
                        hideOutlines = true;
                        if(curMeshData.isText) HighlightManager.Instance.Highlight("AddText", false);
                        else HighlightManager.Instance.HighlightShape(curMeshData.uniqueID);
                    }
                    break;
                case UndoRedoType.ChangeColour:
                    // Nothing is highlighted when the target palette button is already the current
                    // colour.
                    if(_highlightColourTransform != null && ReferenceManagerStart.Instance.currentColor != _highlightColourTransform) {
                        HighlightManager.Instance.Highlight(_highlightColourTransform.name, false);
                    }

                    break;
                // Types without guidance return false, so Update hides the highlight.
                default:
                    return false;
            }
        }

        // Set by branches whose guidance is a UI control rather than a shape.
        if(hideOutlines) HideAllHighlights();

        return true;
    }

/// <summary>
/// Highlights the handle.
/// </summary>
/// <returns><c>true</c>, if handle was highlighted, <c>false</c> otherwise.</returns>
/// <param name="actionType">Action type.</param>
/// <param name="axis">Axis.</param>
/// <param name="direction">Direction.</param>
    private bool HighlightHandle(UndoRedoType actionType, Vector3 axis, Vector3 direction)
    {
        bool fallback = true;
        string highlightString = "Precision" + actionType.ToString() + "Handle";
        bool onRight = false;
        bool left = false;
        if(axis.x != 0) {
            if(ShapeManager.Instance.selectionControlsRightNormalised.x != 0) {
                if(actionType == UndoRedoType.Scale) onRight = ShapeManager.Instance.selectionControlsRightNormalised.x < 0;
                left = direction.x*ShapeManager.Instance.selectionControlsRightNormalised.x < 0;
                // Same left-flag flip as the non-precise scale path; onRight is only computed for
                // Scale, so Move and Rotate never flip.
                if(onRight) left = !left;
                if(axis.x*ShapeManager.Instance.selectionControlsRightNormalised.x < 0)
                {
                    HighlightManager.Instance.Highlight(highlightString + "Left", false, left, actionType == UndoRedoType.Scale);
                }
                else
                {
                    HighlightManager.Instance.Highlight(highlightString + "Right", false, left, false, actionType == UndoRedoType.Scale);
                }
            } else if(ShapeManager.Instance.selectionControlsUpNormalised.x != 0) {
                if(actionType == UndoRedoType.Scale) onRight = ShapeManager.Instance.selectionControlsUpNormalised.x > 0;
                left = direction.x*ShapeManager.Instance.selectionControlsUpNormalised.x < 0;
                if(onRight) left = !left;
                if(axis.x*ShapeManager.Instance.selectionControlsUpNormalised.x < 0)
                {
                    HighlightManager.Instance.Highlight(highlightString + "Down", false, left, false, actionType == UndoRedoType.Move);
                }
                else
                {
                    HighlightManager.Instance.Highlight(highlightString + "Up", false, left, actionType == UndoRedoType.Scale);
                }
            } else {
                fallback = false;
            }
        } else if(axis.y != 0) {
            if(ShapeManager.Instance.selectionControlsRightNormalised.y != 0) {
                if(actionType == UndoRedoType.Scale) onRight = ShapeManager.Instance.selectionControlsRightNormalised.y < 0;
                left = direction.y*ShapeManager.Instance.selectionControlsRightNormalised.y < 0;
                if(onRight) left = !left;
                if(axis.y*ShapeManager.Instance.selectionControlsRightNormalised.y < 0)
                {
                    HighlightManager.Instance.Highlight(highlightString + "Left", false, left, actionType == UndoRedoType.Scale);
                }
                else
                {
                    HighlightManager.Instance.Highlight(highlightString + "Right", false, left, false, actionType == UndoRedoType.Scale);
                }
            } else if(ShapeManager.Instance.selectionControlsUpNormalised.y != 0) {
                if(actionType == UndoRedoType.Scale) onRight = ShapeManager.Instance.selectionControlsUpNormalised.y > 0;
                left = direction.y*ShapeManager.Instance.selectionControlsUpNormalised.y < 0;
                if(onRight) left = !left;
                if(axis.y*ShapeManager.Instance.selectionControlsUpNormalised.y < 0)
                {
                    HighlightManager.Instance.Highlight(highlightString + "Down", false, left, false, actionType == UndoRedoType.Move);
                }
                else
                {
                    HighlightManager.Instance.Highlight(highlightString + "Up", false, left, actionType == UndoRedoType.Scale);
                }
            } else {
                fallback = false;
            }
        } else if(axis.z != 0) {
            if(ShapeManager.Instance.selectionControlsRightNormalised.z != 0) {
                if(actionType == UndoRedoType.Scale) onRight = ShapeManager.Instance.selectionControlsRightNormalised.z < 0;
                left = direction.z*ShapeManager.Instance.selectionControlsRightNormalised.z < 0;
                if(onRight) left = !left;
                if(axis.z*ShapeManager.Instance.selectionControlsRightNormalised.z < 0)
                {
                    HighlightManager.Instance.Highlight(highlightString + "Left", false, left, actionType == UndoRedoType.Scale);
                }
                else
                {
                    HighlightManager.Instance.Highlight(highlightString + "Right", false, left, false, actionType == UndoRedoType.Scale);
                }
            } else if(ShapeManager.Instance.selectionControlsUpNormalised.z != 0) {
                if(actionType == UndoRedoType.Scale) onRight = ShapeManager.Instance.selectionControlsUpNormalised.z > 0;
                left = direction.z*ShapeManager.Instance.selectionControlsUpNormalised.z < 0;
                if(onRight) left = !left;
                if(axis.z*ShapeManager.Instance.selectionControlsUpNormalised.z < 0)
                {
                    HighlightManager.Instance.Highlight(highlightString + "Down", false, left, false, actionType == UndoRedoType.Move);
                }
                else
                {
                    HighlightManager.Instance.Highlight(highlightString + "Up", false, left, actionType == UndoRedoType.Scale);
                }
            } else {
                fallback = false;
            }
        }
        return fallback;
    }

/// <summary>
/// Handles the shapeUITypeby action.
/// </summary>
/// <returns>The u itypeby action.</returns>
/// <param name="actionType">Action type.</param>
    private ShapeUIType ShapeUITypeByAction(UndoRedoType actionType)
    {
        if(actionType == UndoRedoType.Scale) return ShapeUIType.ScaleIcon;
        else if(actionType == UndoRedoType.Rotate) return ShapeUIType.RotateIcon;
        else return ShapeUIType.None;
    }

/// <summary>
/// Moves the camera to a place over a duration.
/// </summary>
/// <param name="pos">Position.</param>
/// <param name="dir">Dir.</param>
/// <param name="callback">Callback.</param>
    public void MoveCamera(Vector3 pos, Vector3 dir, TweenCallback callback = null) {
        if(showAuthorCamera) {
            if(_authorCameraObject == null) _authorCameraObject = Instantiate(authorCameraPrefab);
            _authorCameraObject.transform.position = pos;
            _authorCameraObject.transform.eulerAngles = dir;
        }
        DesktopInputManager.Instance.ReleaseMouseDown();
        EditorShapeCamOrbit.MoveCamera(pos, dir, callback);
    }

/// <summary>
/// Handles the init UI page.
/// </summary>
/// <param name="gObj">G object.</param>
    private void InitUIPage(GameObject gObj)
    {
        if (display.state == DesignDisplay.State.Failed)
        {
            ShapeManager.Instance.HideLoadingIndicator();
            LoginManager.Instance.OnBackButtonClicked();
        }
        else
        {
            ShapeManager.Instance.ShowHideEditorSlidePanel(false);

            ShapeManager.Instance.HideLoadingIndicator();

            if(DesignManager.Instance.designLoadReason == DesignManager.DesignLoadReason.matchReplay) {
                ReferenceManagerSplash.Instance.editorShapesCamera.transform.localPosition = display.canv.GetDesign().cameraPosition;
                ReferenceManagerSplash.Instance.editorShapesCamera.transform.localEulerAngles = display.canv.GetDesign().cameraRotation;
                ReferenceManagerSplash.Instance.editorShapesCamera.fieldOfView = display.canv.GetDesign().cameraFOV;

                // The camera transform was written directly, so the orbit controller's own values
                // must be refreshed from it.
                ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<CameraOrbit>().UpdateInternalValues();
                SetLearnShapePack();
                this.ReplayerUIManager.InitReplayerUI();
                this.ReplayerScoreManager.InitReplayerScores();
                this.ReplayerUIManager.SetGlobalReplayerUI(true);
                this.ReplayerUIManager.SetReplayerUIPage(ReplayerUIPage.StartUI);
                EditorShapeCamOrbit.ActivateConstantRotation(0); 
                MasterAudio.PlaySoundAndForget("ProTrainingIntro");
            } else {
                this.ReplayerUIManager.InitReplayerUI();
                this.ReplayerGrabberManager.InitReplayerGrabber();
                this.ReplayerUIManager.SetGlobalReplayerUI(true);
                LoadAndRewindSteps();
            }
        }
    }

/// <summary>
/// Backup meshes in whole shape set.
/// </summary>
    public void SetLearnShapePack()
    {
        if(HandleSocialEvents.Instance.meshInCategoriesIds.ContainsKey("Learn")) return;
        List<string> meshIds = new List<string>();
        foreach(string key in display.displayedDesign.meshUIDList) {
            DataModelMesh match = MeshManager.Instance.GetMeshData(key);
            if(match != null && !match.isText && !match.isGenerated && !meshIds.Contains(key)) meshIds.Add(key);
        }
        HandleSocialEvents.Instance.meshInCategoriesIds.Add("Learn", meshIds);
        _previousCategory = UserSettings.Instance.currentCategory;
        UserSettings.Instance.currentCategory = "Learn";
        StartCoroutine(PopulateAssets.Instance.PopulateShapes(false));
        if(ShapePanelManager.Instance) ShapePanelManager.Instance.RefreshUserCategories();
    }

/// <summary>
/// Deletes the current step.
/// </summary>
    public void DeleteCurrentStep()
    {
        display.canv.undoStates.RemoveAt(display.canv.undoStates.Count-1);
        PrevStep(false);
        alteredSteps = true;
    }

/// <summary>
/// Actions the made.
/// </summary>
/// <param name="checkStep">If set to <c>true</c> check step.</param>
/// <param name="actionType">Action type.</param>
    public void ActionMade(bool checkStep = false, UndoRedoType actionType = UndoRedoType.None)
    {   
        _numStepActions++;
        HasActedThisStep = true;

        Debug.LogFormat("PRO: ActionMade() checkStep = {0}, actionType = {1}, _numStepActions = {2}", checkStep, actionType, _numStepActions);
        bool nextStep = false;
        // Only callers passing true can advance the step from here; Update's auto-check is
        // separate.
        if(checkStep) {
            nextStep = CheckLearnStep();
            Debug.LogFormat("PRO:  ActionMade() Did we advance? {0}", nextStep ? "YES" : "NO");
        }

        if(actionType == UndoRedoType.Add
            || actionType == UndoRedoType.Duplicate
            || actionType == UndoRedoType.Boolean) 
        {
            if(ShapeManager.Instance.selectedShapes.Count == 1) 
            {
                int shapeId = -1;
                if(
                    (CurrentReplayerState.actionType == UndoRedoType.Add 
                        || CurrentReplayerState.actionType == UndoRedoType.Duplicate 
                        || CurrentReplayerState.actionType == UndoRedoType.Boolean)
                    && (ShapeManager.Instance.selectedShapes[0].GetComponent<ViewShape>().dataModelShape.modelBase.meshUID == CurrentReplayerState.shapeStatesList[0].GetViewShape().dataModelShape.modelBase.meshUID
                        || CurrentReplayerState.actionType == UndoRedoType.Boolean)
                ) shapeId = CurrentReplayerState.shapeStatesList[0].GetViewShape().dataModelShape.modelBase.shapeID;

                if(ShapeManager.Instance.selectedShapes.Count >= 1) {
                    shapeLinks.Add(
                        new ShapeLink(
                            ShapeManager.Instance.selectedShapes[0].GetComponent<ViewShape>().dataModelShape.modelBase.shapeID,
                            shapeId
                        ) 
                    );
                }
            } else if (ShapeManager.Instance.selectedShapes.Count > 1 && ShapeManager.Instance.shapeCanvas.undoStates != null && ShapeManager.Instance.shapeCanvas.undoStates.Count > 0) {
                // Several selected shapes: the i-th entry of the learner's last related-id list is
                // taken as the source of the i-th selected shape, and its link gives the source's
                // replay id. Each replay state shape whose related id equals that replay id is
                // linked to the selected shape. Example: learner copies A and B, linked to 10 and
                // 11; related [A, B] and replay related [10, 11] pair selected 0 with state shape
                // 0.
                DesignEditorState lastAction = ShapeManager.Instance.shapeCanvas.undoStates[ShapeManager.Instance.shapeCanvas.undoStates.Count-1];
                for(int i = 0;  i < ShapeManager.Instance.selectedShapes.Count; i++) {
                    int myRelatedSourceId = lastAction.relatedShapeIDList[i];
                    ShapeLink source = shapeLinks.Where(x => x.userShapeId == myRelatedSourceId).FirstOrDefault();
                    for(int j = 0; j < CurrentReplayerState.shapeStatesList.Count; j++) {
                        if(CurrentReplayerState.relatedShapeIDList[j] == source.replayShapeId) {
                            int userRelatedId = -1;
                            if(CurrentReplayerState.actionType == UndoRedoType.Add 
                                    || CurrentReplayerState.actionType == UndoRedoType.Duplicate 
                                    || CurrentReplayerState.actionType == UndoRedoType.Boolean)  {
                                if(ShapeManager.Instance.selectedShapes[i].GetComponent<ViewShape>().dataModelShape.modelBase.meshUID == CurrentReplayerState.shapeStatesList[j].GetViewShape().dataModelShape.modelBase.meshUID) {
                                    userRelatedId = CurrentReplayerState.shapeStatesList[j].GetViewShape().dataModelShape.modelBase.shapeID;
                                } else {
                                    List<int> createdByShapes =  ShapeManager.Instance.selectedShapes[i].GetComponent<ViewShape>().dataModelShape.modelBase.createdByShapes;
                                    List<int> myCreatedById = CurrentReplayerState.shapeStatesList[j].GetViewShape().dataModelShape.modelBase.createdByShapes;
                                    // Meshes differ, as with boolean results: the pair still
                                    // counts when both were made from the same non-zero number of
                                    // shapes.
                                    if(createdByShapes.Count > 0 && myCreatedById.Count > 0 && createdByShapes.Count == myCreatedById.Count) {
                                        userRelatedId = CurrentReplayerState.shapeStatesList[j].GetViewShape().dataModelShape.modelBase.shapeID;
                                    }
                                }
                            }
                            shapeLinks.Add(
                                new ShapeLink(ShapeManager.Instance.selectedShapes[i].GetComponent<ViewShape>().dataModelShape.modelBase.shapeID,
                                    userRelatedId)
                            );
                        }
                    }
                }
            }
        }
    }

/// <summary>
/// Checks the step.
/// </summary>
/// <returns><c>true</c>, if step was checked, <c>false</c> otherwise.</returns>
    public bool CheckLearnStep() {
        if(_finished) return false;
        float ignoreColourScore = 0;
        float score = this.ReplayerScoreManager.GetScoreBasedOnAction(CurrentReplayerState.actionType, out ignoreColourScore);
        if(CurrentReplayerState.actionType == UndoRedoType.ChangeColour || CurrentReplayerState.actionType == UndoRedoType.Add) if(colourChosen) score = ignoreColourScore;
        bool didPass = score > autoStepThreshold && !_showingFeedback;
        if (Time.time > _lastScoreCheckLog + 3 || didPass)
        {
            Debug.LogFormat("PRO: CheckLearnStep() didPass = {0}, score = {1}, scoreIgnoringColour = {2}", didPass, score, ignoreColourScore);
            _lastScoreCheckLog = Time.time;
        }

        if (score > autoStepThreshold && !_showingFeedback) {
            HideAllShapes(true);
            ShowFeedback();
            this.ReplayerUIManager.GetLearnUI().timerDisplay.AddTime(learnMatchTime);

            // When an Add was followed by a colour change, the learner state before the colour
            // change is recorded, so GoBackOneStep also undoes that colour change.
            if(CurrentReplayerState.actionType == UndoRedoType.Add && ShapeManager.Instance.shapeCanvas.undoStates[ShapeManager.Instance.shapeCanvas.undoStates.Count-1].actionType == UndoRedoType.ChangeColour && ShapeManager.Instance.shapeCanvas.undoStates.Count >= 2)
            {
                _undoStepsForMatches.Add(ShapeManager.Instance.shapeCanvas.undoStates[ShapeManager.Instance.shapeCanvas.undoStates.Count-2]);
            } else
            {
                _undoStepsForMatches.Add(ShapeManager.Instance.shapeCanvas.undoStates[ShapeManager.Instance.shapeCanvas.undoStates.Count-1]);
            }

            return true;
        }
        return false;
    }

/// <summary>
/// Does it happen all at once.
/// </summary>
    public void ManualAdvance() {
        HideAllShapes(true);
        ShowFeedback();
    }

/// <summary>
/// Shows the feedback.
/// </summary>
    private void ShowFeedback() {
        Debug.Log("PRO: ShowFeedback()");
        // Blocks further passes and guidance until FeedbackComplete clears the flag.
        _showingFeedback = true;
        _replayerUIManager.GetLearnUI().boxTail.SetActive(false);
        _replayerUIManager.GetLearnUI().editorOverlay.gameObject.SetActive(false);
        _replayerUIManager.GetLearnUI().feedbackAnim.Play("show");
        this.ReplayerUIManager.GetLearnUI().timerDisplay.SetTimerPaused(true);
        MasterAudio.PlaySoundAndForget("ProTrainingFeedback");
    }

/// <summary>
/// Handles everything that should happen when feedback has completed.
/// </summary>
    public void FeedbackComplete()
    {
        if( HasNextStep()) {
            this.ReplayerUIManager.GetLearnUI().timerDisplay.SetTimerPaused(false);
            NextStep(true);
            if(autoSkipThisStep) 
            {
                autoSkipThisStep = false;
                NextStep(true);
            }
        } else {
            ShowFinish(false);
        }
        _showingFeedback = false;
    }

/// <summary>
/// Shows the finish.
/// </summary>
    public void ShowFinish(bool timeExpired) {
        _finished = true;
        this.ReplayerUIManager.GetLearnUI().timerDisplay.SetTimerPaused(true);
        ShapeManager.Instance.ShowOrHidePanelShields(false);
        DesignManager.Instance.SetVisibleTab(ReferenceManagerStart.Instance.toolsTabButton);
        Debug.Log("PRO: ShowFinish() timeExpired = " + timeExpired);
        if(timeExpired) 
        {
            lastLearnResult = new LearnResult(true, TotalReplayerStep, display.canv.undoStates.Count);
        } else 
        {
            CalculateCurrentStepScore();
            int score = CalcualteTotalScore();
            if(ChallengeManager.Instance.activeChallenge != null) 
            {
                // The challenge becomes "complete" when it has no reward value or is already
                // complete, otherwise "started"; only "complete" is also sent through
                // SocialManager.
                string status = string.IsNullOrEmpty(ChallengeManager.Instance.activeChallenge.rewardValue) || ChallengeManager.Instance.activeChallenge.Status == "complete" ? "complete" : "started";
                MakerAssets.Instance.UpdateUserChallenge(ChallengeManager.Instance.activeChallenge, SocialManager.Instance.m_nUserID, ShapeManager.Instance.GetDesign().globalUID, status, null, score, (int)ShapeManager.Instance.GetDesign().editingTime);
                
                if(status == "complete") {
                    SocialManager.Instance.UpdateUserChallenge(ShapeManager.Instance.GetDesign().globalUID, status, ChallengeManager.Instance.activeChallenge.id, null, -1, false, true, score, (int)ShapeManager.Instance.GetDesign().editingTime, 0);
                }

                // The stored best accuracy only goes up: it is replaced only when this score is
                // higher.
                if(score > ChallengeManager.Instance.activeChallenge.accuracy)
                {
                    ChallengeObject cho = ChallengeManager.Instance.GetChallengeObjectById(ChallengeManager.Instance.activeChallenge.id);
                    if(cho != null)
                    {
                        cho.challenge.accuracy = score;
                        cho.ConfigureToStatus(false);
                    }
                }
            }
            lastLearnResult = new LearnResult(false, TotalReplayerStep, TotalReplayerStep);
        }

        ShapeManager.Instance.DeselectAllShapes();
        foreach (GameObject go in ShapeManager.Instance.shapeCanvas.shapes) {
            if(go.activeSelf && go.GetComponent<Renderer>().enabled) {
                go.GetComponent<ViewShape>().RemoveHighlight();
            }
        }
        HighlightManager.Instance.HideHighlight();

        if (timeExpired) {
            _replayerUIManager.SetReplayerUIPage(ReplayerUIPage.LearnFinishUI);
        } else {
            // The design's saved camera position is local to the camera's parent, so
            // TransformPoint turns it into world space for MoveCamera.
            Vector3 finPos = ReferenceManagerSplash.Instance.editorShapesCamera.transform.parent.TransformPoint(display.canv.GetDesign().cameraPosition);
            MoveCamera(finPos, display.canv.GetDesign().cameraRotation, () => { this.PauseAndShowComplete();});
            _replayerUIManager.SetReplayerUIPage(ReplayerUIPage.RevealUI);
        }

        ShapeManager.Instance.RefreshUndoRedoClearButtons();
        AnalyticsManager.Instance.LogEvent(ShapeManager.Instance.GetFriendlyModuleName(ShapeManager.Instance.GetDesign().designType) + ":Replay:" + (timeExpired ? "Timeout" : "Ended"));
        string funnelRef = "Match-" + display.displayedDesign.linkedId;
        // The funnel step label holds the applied-step count, so a timed-out run reports how far
        // it got.
        string funnelStep = "Complete-" + display.canv.undoStates.Count;
        float funnelTimeTaken = Time.time - _startTime;
        SocialManager.Instance.HitFunnelEvent(funnelRef + ":" + funnelStep, funnelTimeTaken.ToString("F1"));
    }

/// <summary>
/// Adds a slight delay when showing the real work in the maker
/// </summary>
    public void PauseAndShowComplete()
    {
        // Waits 2 seconds so the finished design stays in view before the finish page opens.
        StartCoroutine(cPauseAndShowComplete());
    }

    private IEnumerator cPauseAndShowComplete()
    {
        yield return new WaitForSeconds(2.0f);
        _replayerUIManager.SetReplayerUIPage(ReplayerUIPage.LearnFinishUI);
    }

/// <summary>
/// Handles the close result.
/// </summary>
    public void FinishAndExit()
    {
        if(HeroEditor.Instance._painting || HeroEditor.Instance.inPartSubedit) 
        {
            HeroEditor.Instance.CustomPartBackButtonPressed();
            return;
        } else if(HeroEditor.Instance.meshTitlePanel.activeSelf) 
        {
            HeroEditor.Instance.CompleteNewPart();
            return;
        } else if(ChallengeManager.Instance.activeChallenge != null && ChallengeManager.Instance.activeChallenge.challengeType == Challenge.ChallengeType.advanced) 
        {
            EndReplay();
            DesignManager.Instance.CompleteDesignButtonPressed(false);
            return;
        } else if(ReferenceManagerStart.Instance.homePageCamera.enabled) 
        {
            EventManager.EnableHomeScreenCameras(false, false, false, false);
            EventManager.EnableEditorCameras(true);
            ReferenceManagerSplash.Instance.cameraCubeController.SetActive(true);
            ReferenceManagerEditor.Instance.directionalLighting.SetActive(true);
            ReferenceManagerStart.Instance.heroPanel.SetActive(true);
            HeroEditor.Instance.ReselectSelectedSlot();
        } else
        {
            if (GameMaker.Instance.gameState == GameState.Playing)
            {
                GameMaker.Instance.SetState(GameState.Inactive);
            }

            if(CompleteStepsHandler.Instance.completeMasterPanel.activeSelf || ReferenceManagerSplash.Instance.movieBase.GetComponent<RenderHeads.Media.AVProMovieCapture.CaptureBase>().IsCapturing()) 
            {
                DesignManager.Instance.EndCompleteDesignProcess ();
            } else if (ShapeManager.Instance.booleanMode != DataModel.ModifierType.None)
            {
                ShapeManager.Instance.CancelBoolean ();
            }
            else if (!CompleteStepsHandler.Instance.completeMasterPanel.activeInHierarchy)
            {
                if (ShapeManager.Instance.GetDesign() != null) AnalyticsManager.Instance.LogEvent(ShapeManager.Instance.GetFriendlyModuleName(ShapeManager.Instance.GetDesign().designType) + ":Button:Back");
                DesignManager.Instance.LeaveEditor();
            }
        }
    }

/// <summary>
/// Shows the current comment.
/// </summary>
    public void ShowCurrentComment() {
        // Shows the current step's comment after a delay.
        StartCoroutine(cShowCommentAfterPause());
    }

/// <summary>
/// Shows the current comment after a short pause.
/// </summary>
    private IEnumerator cShowCommentAfterPause() 
    {
        yield return new WaitForSeconds(1.25f);
        // CurrentReplayerState is read after the 1.25-second wait, so a step change during the
        // wait shows the new step's text.
        ShowComment(CurrentReplayerState.text);
    }

/// <summary>
/// Shows the comment.
/// </summary>
/// <param name="text">Text.</param>
    public void ShowComment(string text)
    {
        // In match mode the timer is paused while the comment shows; NextStep resumes it when it
        // hides the comment with animation.
        if(DesignManager.Instance.designLoadReason == DesignManager.DesignLoadReason.matchReplay) this.ReplayerUIManager.GetLearnUI().timerDisplay.SetTimerPaused(true, true);
        _replayerUIManager.ShowComment(text);
    }

/// <summary>
/// Shows the split label.
/// </summary>
/// <param name="forward">If set to <c>true</c> forward.</param>
    public void ShowSplitLabel(bool forward) {
        bool isLastSplit = true;
        if(GetNumberOfSplits() > 1) {
            if(forward) {
                if(display.canv.redoStates.Where(x => x.actionType == UndoRedoType.Split).Count() == 1) isLastSplit = false;
            } else {
                if(display.canv.undoStates.Where(x => x.actionType == UndoRedoType.Split).Count() == 2) isLastSplit = false;
            }
        }
        _replayerUIManager.GetLearnUI().ShowSplitLabel(isLastSplit);
    }

    private int GetNumberOfSplits() {
        return display.canv.undoStates.Where(x => x.actionType == UndoRedoType.Split).Count() + display.canv.redoStates.Where(x => x.actionType == UndoRedoType.Split).Count();
    }

/// <summary>
/// Handles the insert comment.
/// </summary>
/// <param name="type">Type.</param>
/// <param name="comment">Comment.</param>
    public void InsertReplayStep(UndoRedoType type, string comment = "") {
        if(type == UndoRedoType.Split && GetNumberOfSplits() > 0)
        {
            if(display.canv.undoStates.Exists(x => x.actionType == UndoRedoType.Split)) {
                    DesignEditorState idState = display.canv.undoStates.Where(x => x.actionType == UndoRedoType.Split).FirstOrDefault();
                display.canv.undoStates.Remove(idState);
            } else if(display.canv.redoStates.Exists(x => x.actionType == UndoRedoType.Split)) {
                DesignEditorState idState = display.canv.redoStates.Where(x => x.actionType == UndoRedoType.Split).FirstOrDefault();
                display.canv.redoStates.Remove(idState);
            }
        }

        Vector3 cameraPos = ReferenceManagerSplash.Instance.editorShapesCamera.transform.position;
        Vector3 cameraDir = ReferenceManagerSplash.Instance.editorShapesCamera.transform.eulerAngles;
        DesignEditorState state = type == UndoRedoType.Comment 
            ? new DesignEditorState(type, comment, SocialManager.Instance.m_sUsername, cameraPos, cameraDir)
            : new DesignEditorState(type, SocialManager.Instance.m_sUsername);
        // Redo consumes the redo list from its end, so adding here makes the new state the very
        // next step, which NextStep then applies.
        display.canv.redoStates.Add(state);
        NextStep();
        alteredSteps = true;
    }

    public void InsertColourReplayStep() {
        // Only allowed right after an Add step; the new state copies that step's shape states,
        // camera and author, and is applied at once.
        if(CurrentReplayerState == null || CurrentReplayerState.actionType != UndoRedoType.Add) return;
        DesignEditorState state = new DesignEditorState(CurrentReplayerState.shapeStatesList, CurrentReplayerState.cameraPos, CurrentReplayerState.cameraDir, CurrentReplayerState.username);
        display.canv.redoStates.Add(state);
        NextStep();
        alteredSteps = true;
    }

/// <summary>
/// Handles the set start end index.
/// </summary>
    public void SetStartEndIndex() {
        if(DesignManager.Instance.designLoadReason == DesignManager.DesignLoadReason.showReplay && !adminMode) 
        {
            if(display.canv.redoStates.Count > 0) 
            {
                display.canv.redoStates.RemoveAll(x => x.actionType == UndoRedoType.Comment || x.actionType == UndoRedoType.Split);
            } else 
            {
                display.canv.undoStates.RemoveAll(x => x.actionType == UndoRedoType.Comment || x.actionType == UndoRedoType.Split);
            }
            _startIdx = -1;
        } else if(DesignManager.Instance.designLoadReason == DesignManager.DesignLoadReason.showReplay && adminMode || DesignManager.Instance.designLoadReason == DesignManager.DesignLoadReason.matchReplay) 
        {
            if(display.canv.redoStates.Count > 0) 
            {
                if(display.canv.redoStates.Where(x => x.actionType == UndoRedoType.Split).FirstOrDefault() != null) 
                {
                    _startIdx = display.canv.redoStates.IndexOf(display.canv.redoStates.Where(x => x.actionType == UndoRedoType.Split).First())+1;
                } else 
                {
                    _startIdx = -1;
                }
            } else 
            {
                if(display.canv.undoStates.Where(x => x.actionType == UndoRedoType.Split).FirstOrDefault() != null) 
                {
                    _startIdx = display.canv.undoStates.IndexOf(display.canv.undoStates.Where(x => x.actionType == UndoRedoType.Split).First())+1;
                } else 
                {
                    _startIdx = -1;
                }
            }
        }
    }

/// <summary>
/// Handles the load and rewind steps.
/// </summary>
    public void LoadAndRewindSteps() {
        ResetReplayer();
        AnalyticsManager.Instance.LogEvent("Design:Replay:Start");
        DesignManager.Instance.selectedDesign = display.displayedDesign;
        foreach(Transform go in display.transform) {
            if(go.GetComponent<ViewShape>() != null) {
                go.gameObject.layer = LayerMask.NameToLayer("Shapes");
            }
        }
        setup = true;
        watchedFromBeginning = true;
    }

/// <summary>
/// Resets the learn mode to start position with intact design.
/// </summary>
    public void ResetLearnMode()
    {
        Debug.Log("PRO: ResetLearnMode()");
        ShapeManager.Instance.DeleteAllShapes();
        ShapeManager.Instance.shapeCanvas.undoStates.Clear();
        ShapeManager.Instance.shapeCanvas.redoStates.Clear();
        this.ReplayerUIManager.GetLearnUI().timerDisplay.SetTimerPaused(true);
        ReferenceManagerStart.Instance.panelShield.SetActive(false);
        shapeLinks.Clear();
        if(this.ReplayerUIManager.GetLearnUI().commenterObject != null) this.ReplayerUIManager.GetLearnUI().commenterObject.transform.position = HeroEditor.Instance.avatarOffScreenTransform.position;
        lives = startingLives;
        // Applied without animation, so no per-step analytics are sent.
        while(HasNextStep()) 
        {
            NextStep(false);
        }
        ShowAllShapes();
        ReferenceManagerSplash.Instance.editorShapesCamera.transform.localPosition = display.canv.GetDesign().cameraPosition;
        ReferenceManagerSplash.Instance.editorShapesCamera.transform.localEulerAngles = display.canv.GetDesign().cameraRotation;
        ReferenceManagerSplash.Instance.editorShapesCamera.fieldOfView = display.canv.GetDesign().cameraFOV;

        ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<CameraOrbit>().UpdateInternalValues();
        InitUIPage(null);
        _finished = false;
    }

/// <summary>
/// Goes back to the start of the active match.
/// </summary>
    public void GoBackOneStep()
    {
        while(ShapeManager.Instance.shapeCanvas.undoStates.Count > 0 && ShapeManager.Instance.shapeCanvas.undoStates[ShapeManager.Instance.shapeCanvas.undoStates.Count - 1] != GetUndoStepForLastMatch()) {
            ShapeManager.Instance.Undo();
        }
        Debug.Log("PRO: GoBackOneStep() CurrentReplayerState.actionType = " + (CurrentReplayerState == null ? "null" : CurrentReplayerState.actionType.ToString()));
    }

/// <summary>
/// Resets the replayer.
/// </summary>
    public void ResetReplayer() {
        Debug.Log("PRO: ResetReplayer()");
        if(_replayerUIManager) {
            _replayerUIManager.HideComment();
            _replayerUIManager.GetLearnUI().HideSplitLabel();
        }
        _lockedReplayShapes.Clear();
        animationTime = 0;
        while (HasPrevStep(true)) {
            PrevStep(false, false, true);
        }
        if(_startIdx != -1) {
            while(display.canv.undoStates.Count < _startIdx+1) {
                NextStep(false);
            }
            foreach(GameObject go in display.canv.shapes) 
            {
                ViewShape vs = go.GetComponent<ViewShape>();
                vs.Show();
                _lockedReplayShapes.Add(vs.dataModelShape.modelBase.shapeID);
            }
        }
        HasActedThisStep = false;
        this.ReplayerUIManager.UpdateReplaySlider();
    }

/// <summary>
/// Handles the next step.
/// </summary>
/// <param name="animate">If set to <c>true</c> animate.</param>
    public UndoRedoType? NextStep(bool animate = true) {
        // _reportedStep keeps each step count from being reported twice when the same count comes
        // round again.
        if(animate && _reportedStep < display.canv.undoStates.Count) {
            if(DesignManager.Instance.designLoadReason == DesignManager.DesignLoadReason.matchReplay) {
                _reportedStep = display.canv.undoStates.Count;
                float timeTaken = Time.time - _stepStartTime;
                _stepStartTime = Time.time;
                string funnelRef = "Match-" + display.displayedDesign.linkedId;
                string funnelStep = "Step-" + display.canv.undoStates.Count;
                AnalyticsManager.Instance.LogEvent(funnelRef + ":" + funnelStep + ":" + _numStepActions + "-" + timeTaken.ToString("F1"));
                SocialManager.Instance.HitFunnelEvent(funnelRef + ":" + funnelStep, _numStepActions + "-" + timeTaken.ToString("F1"));
            }
            _numStepActions = 0;
        }
        if(_replayerUIManager) {
            if (LearnCommentVisible) {
                _replayerUIManager.HideComment();
                if(animate) this.ReplayerUIManager.GetLearnUI().timerDisplay.SetTimerPaused(false);
            }
            _replayerUIManager.GetLearnUI().HideSplitLabel();
        }
        HasActedThisStep = false;
        appliedBoolean = false;
        if(DesignManager.Instance.designLoadReason == DesignManager.DesignLoadReason.matchReplay) {
            // Runs before Redo so the score is stored under the step being left.
            CalculateCurrentStepScore();
        }
        animationTime = 0;
        showOutlineOnly = true;
        if(DesignManager.Instance.designLoadReason == DesignManager.DesignLoadReason.matchReplay) HideAllShapes(true);
        display.canv.Redo(animate);
        // In match mode following Modify steps are applied at once as one task, stopping at a
        // non-Modify step or at a font change on the same text shape, which remains its own step.
        if(DesignManager.Instance.designLoadReason == DesignManager.DesignLoadReason.matchReplay && animate && CurrentReplayerState != null && CurrentReplayerState.actionType == UndoRedoType.Modify) {
            while(true) 
            {
                if(display.canv.redoStates.Count == 0) break;
                if(display.canv.redoStates[display.canv.redoStates.Count - 1].shapeStatesList.Count > 0 && CurrentReplayerState.shapeStatesList.Count > 0) 
                {
                    DataModelShape peek = display.canv.redoStates[display.canv.redoStates.Count - 1].shapeStatesList[0].GetDataModelShape();
                    DataModelShape number = CurrentReplayerState.shapeStatesList[0].GetDataModelShape();
                    if(peek.modelBase.isText && peek.modelBase.shapeID == number.modelBase.shapeID && peek.modelBase.fontName != number.modelBase.fontName) break;
                }
                if(display.canv.redoStates[display.canv.redoStates.Count - 1].actionType != UndoRedoType.Modify) break;
              
                display.canv.Redo(false);
            }
        }
        _playedSequence = false;

        if(DesignManager.Instance.designLoadReason == DesignManager.DesignLoadReason.matchReplay) 
        {
            matcapChosen = false;
            colourChosen = false;
            ReplayActionInfo rai = ParseEditorState(CurrentReplayerState);
            // A null parse returns before the username, prompt key and end-of-replay handling
            // below.
            if(rai == null) return null;
            this.ReplayerUIManager.UpdateDescriptionLabel(rai);
            if(rai.undoRedoType == UndoRedoType.ChangeColour) {
                _replayerUIManager.GetLearnUI().SetPaletteColor(rai.colour, rai.matcap);
                UpdateUnselectedPaletteButton(rai);
            }
        }
        else
        {
            display.canv.PlayStepSequence();
        }

        if(adminMode) this.ReplayerUIManager.UpdateUsername(CurrentReplayerState.actionType.ToString());
        else this.ReplayerUIManager.UpdateUsername(CurrentReplayerState.username);
        
        // Cleared so the next ShowHighlight treats the step as new.
        _interimDisplay = string.Empty;

        if(animate) {
            _replayerUIManager.GetLearnUI().UpdateTotalStepLabel();
        }
        // After the last step autoplay stops; in showReplay the play button resets, and watching
        // an animated replay from the beginning counts the replay task.
        if(!HasNextStep()) { 
            IsPlaying = false;
            if(DesignManager.Instance.designLoadReason == DesignManager.DesignLoadReason.showReplay) _replayerUIManager.SetPlayPauseButton(false);
            if(animate && watchedFromBeginning && DesignManager.Instance.designLoadReason == DesignManager.DesignLoadReason.showReplay) TODOList.Instance.DidTask(TODOList.Objective.DesignReplay, 1);
        }
        return CurrentReplayerState.actionType;
    }

/// <summary>
/// Updates the unselected palette button.
/// </summary>
/// <param name="rai">Rai.</param>
    private void UpdateUnselectedPaletteButton(ReplayActionInfo rai) 
    {
        for(int i = 0; i < ReferenceManagerStart.Instance.paletteButtons.Length; i++) 
        {
            PaletteColor go = ReferenceManagerStart.Instance.paletteButtons[i];
            if(go.GetComponent<Renderer>().material.color == rai.colour && go.matcap == rai.matcap) 
            {
                _highlightColourTransform = go.transform; 
                return;
            }
        }
        // Example: button 0 is the current colour, so the index becomes 1 and button 1 takes the
        // target colour and matcap.
        int trueDefault = ReferenceManagerStart.Instance.paletteButtons[0].transform == ReferenceManagerStart.Instance.currentColor ? 1 : 0;
        PaletteColor adjusted = ReferenceManagerStart.Instance.paletteButtons[trueDefault];
        _highlightColourTransform = adjusted.transform;
        Material mat = adjusted.transform.GetComponent<Renderer>().material;
        PaletteColor pc = adjusted.transform.GetComponent<PaletteColor>();
        mat.color = rai.colour;
        pc.matcap = rai.matcap;
        DesignManager.Instance.SetMaterialMatcap(mat, rai.matcap);
        ShapeManager.Instance.SaveLocalColour();
    }

/// <summary>
/// Parses the data about a shape state
/// </summary>
/// <returns>The editor state.</returns>
/// <param name="thisDesignEditorState">This design editor state.</param>
    public ReplayActionInfo ParseEditorState(DesignEditorState thisDesignEditorState) {
        ReplayActionInfo info = new ReplayActionInfo();
        if(thisDesignEditorState == null) {
            Debug.Log("null design editor state");
            return info;
        } else {
            DataModelShape fromState = null;
            DataModelShape toState = null;
            ViewShape finalViewShape = null;

            Vector3 delta = Vector3.zero;
            Vector3 scaleDelta = Vector3.zero;
            Vector3 deltaLocal = Vector3.zero;
            Vector3 scaleDeltaFinal = Vector3.zero;
            _handleDirection = MoveDirectionType.None;
            // Comment steps have no target shape.
            if(thisDesignEditorState.actionType == UndoRedoType.Comment) stepHighlightedShape = null;
            if(thisDesignEditorState.shapeStatesList!= null && thisDesignEditorState.shapeStatesList.Count > 0) 
            {
                // Multi-shape steps are measured around one reference shape: the group king, or
                // for a Boolean the shape with modifiers that was not created from other shapes.
                // Without one, the deltas stay zero.
                if(thisDesignEditorState.shapeStatesList.Count > 1) 
                {
                    UndoRedoState kingState = thisDesignEditorState.shapeStatesList.Where(x => x.GetDataModelShape().modelBase.isGroupKing).FirstOrDefault();
                    if(kingState == null && thisDesignEditorState.actionType == UndoRedoType.Boolean) kingState = thisDesignEditorState.shapeStatesList.Where(x => (x.GetDataModelShape().modelBase.createdByShapes == null || x.GetDataModelShape().modelBase.createdByShapes.Count == 0) && x.GetDataModelShape().modelBase.modifiers.Count > 0).FirstOrDefault();
                    if(kingState != null) 
                    {
                        fromState = kingState.GetDataModelShape();
                        if(fromState != null) 
                        {
                            int id = fromState.modelBase.shapeID;
                            GameObject foundObject = display.canv.GetShapeById(id);


                            if(foundObject) 
                            {
                                finalViewShape = foundObject.GetComponent<ViewShape>();
                                toState = finalViewShape.dataModelShape;
                                Vector3 prevState = finalViewShape.lastScale;
                                Vector3 nextState = toState.GetScale(ShapeManager.Instance.CurrentTime);
                                Vector3 scaleValue = new Vector3(nextState.x / prevState.x, nextState.y / prevState.y, nextState.z / prevState.z);
                                // The inverse of the reference shape's live position, rotation and
                                // scale ratio puts every corner into its local frame.
                                Matrix4x4 local = Matrix4x4.TRS(toState.GetPosition(ShapeManager.Instance.CurrentTime), toState.GetCombinedRotation(ShapeManager.Instance.CurrentTime), scaleValue);
                                local = local.inverse;
                                Bounds currentBounds = finalViewShape.meshForDisplay.bounds;
                                Bounds mergedBoundsForD = new Bounds();
                                Bounds mergedBoundsForC = new Bounds();
                                foreach(UndoRedoState state in thisDesignEditorState.shapeStatesList) 
                                {
                                    DataModelShape d = state.GetDataModelShape();
                                    int subId = d.modelBase.shapeID;
                                    GameObject rg = display.canv.GetShapeById(subId);
                                    if(rg) 
                                    {
                                        ViewShape e = rg.GetComponent<ViewShape>();
                                        Bounds eBounds = e.meshForDisplay.bounds;
                                        Vector3 scaleEDelta = e.lastScale;
                                        Vector3 scaleEBase = e.dataModelShape.GetScale(ShapeManager.Instance.CurrentTime);
                                        Vector3 scaleEValue = new Vector3(scaleEBase.x / scaleEDelta.x, scaleEBase.y / scaleEDelta.y, scaleEBase.z / scaleEDelta.z);
                                        Matrix4x4 eIndividual = Matrix4x4.TRS(e.dataModelShape.GetPosition(ShapeManager.Instance.CurrentTime), e.dataModelShape.GetCombinedRotation(ShapeManager.Instance.CurrentTime), scaleEValue);
                                        Matrix4x4 finalCallForD = local * eIndividual;

                                        Matrix4x4 worldToLocal = ((Component)finalViewShape).transform.worldToLocalMatrix;
                                        // Bounds start at size zero, so the first corner sets the
                                        // centre instead of being merged with the default origin.
                                        if(mergedBoundsForD.size == Vector3.zero) 
                                        {
                                            mergedBoundsForD.center = finalCallForD.MultiplyPoint(eBounds.center+eBounds.extents);
                                        } else 
                                        {
                                            mergedBoundsForD.Encapsulate(finalCallForD.MultiplyPoint(eBounds.center+eBounds.extents));
                                        }
                                        mergedBoundsForD.Encapsulate(finalCallForD.MultiplyPoint(eBounds.center-eBounds.extents));
                                        mergedBoundsForD.Encapsulate(finalCallForD.MultiplyPoint(eBounds.center + new Vector3(-eBounds.extents.x, eBounds.extents.y, eBounds.extents.z)));
                                        mergedBoundsForD.Encapsulate(finalCallForD.MultiplyPoint(eBounds.center + new Vector3(-eBounds.extents.x, eBounds.extents.y, -eBounds.extents.z)));
                                        mergedBoundsForD.Encapsulate(finalCallForD.MultiplyPoint(eBounds.center + new Vector3(-eBounds.extents.x, -eBounds.extents.y, eBounds.extents.z)));
                                        mergedBoundsForD.Encapsulate(finalCallForD.MultiplyPoint(eBounds.center + new Vector3(eBounds.extents.x, -eBounds.extents.y, eBounds.extents.z)));
                                        mergedBoundsForD.Encapsulate(finalCallForD.MultiplyPoint(eBounds.center + new Vector3(eBounds.extents.x, -eBounds.extents.y, -eBounds.extents.z)));
                                        mergedBoundsForD.Encapsulate(finalCallForD.MultiplyPoint(eBounds.center + new Vector3(eBounds.extents.x, eBounds.extents.y, -eBounds.extents.z)));

                                        // The C bounds use each shape's stored position and
                                        // rotation, where the D bounds use its live ones; their
                                        // difference is the step's change.
                                        Matrix4x4 finalCallForC = local * Matrix4x4.TRS(d.GetPosition(ShapeManager.Instance.CurrentTime), d.GetCombinedRotation(ShapeManager.Instance.CurrentTime), scaleEValue);

                                        if(mergedBoundsForC.size == Vector3.zero) 
                                        {
                                            mergedBoundsForC.center = finalCallForC.MultiplyPoint(eBounds.center+eBounds.extents);
                                        } else 
                                        {
                                            mergedBoundsForC.Encapsulate(finalCallForC.MultiplyPoint(eBounds.center+eBounds.extents));
                                        }
                                        mergedBoundsForC.Encapsulate(finalCallForC.MultiplyPoint(eBounds.center-eBounds.extents));
                                        mergedBoundsForC.Encapsulate(finalCallForC.MultiplyPoint(eBounds.center + new Vector3(-eBounds.extents.x, eBounds.extents.y, eBounds.extents.z)));
                                        mergedBoundsForC.Encapsulate(finalCallForC.MultiplyPoint(eBounds.center + new Vector3(-eBounds.extents.x, eBounds.extents.y, -eBounds.extents.z)));
                                        mergedBoundsForC.Encapsulate(finalCallForC.MultiplyPoint(eBounds.center + new Vector3(-eBounds.extents.x, -eBounds.extents.y, eBounds.extents.z)));
                                        mergedBoundsForC.Encapsulate(finalCallForC.MultiplyPoint(eBounds.center + new Vector3(eBounds.extents.x, -eBounds.extents.y, eBounds.extents.z)));
                                        mergedBoundsForC.Encapsulate(finalCallForC.MultiplyPoint(eBounds.center + new Vector3(eBounds.extents.x, -eBounds.extents.y, -eBounds.extents.z)));
                                        mergedBoundsForC.Encapsulate(finalCallForC.MultiplyPoint(eBounds.center + new Vector3(eBounds.extents.x, eBounds.extents.y, -eBounds.extents.z)));
                                    }
                                }
                                // delta is the centre shift and scaleDelta the size change of the
                                // merged bounds, both in the reference shape's local frame.
                                delta = mergedBoundsForD.center - mergedBoundsForC.center;
                                scaleDelta = mergedBoundsForD.size - mergedBoundsForC.size;
                                deltaLocal = (local).MultiplyVector(toState.GetScale(ShapeManager.Instance.CurrentTime)/2 + toState.GetPosition(ShapeManager.Instance.CurrentTime)- new Vector3(0,1,0));
                            }
                        }
                    }
                } else {
                    fromState = thisDesignEditorState.shapeStatesList[0].GetDataModelShape();
                    if(fromState == null) return null;
                    int id = fromState.modelBase.shapeID;
                    GameObject foundObject = display.canv.GetShapeById(id);
                    if(foundObject) {
                        finalViewShape = foundObject.GetComponent<ViewShape>();
                        toState = finalViewShape.dataModelShape;
                        Matrix4x4 local = ((Component)finalViewShape).transform.worldToLocalMatrix;
                        // Only the direction is converted (MultiplyVector), so delta is the
                        // position change measured along the shape's own axes.
                        delta = local.MultiplyVector(toState.GetPosition(ShapeManager.Instance.CurrentTime) - fromState.GetPosition(ShapeManager.Instance.CurrentTime));
                        Vector3 ltoS = toState.GetScale(ShapeManager.Instance.CurrentTime);
                        Vector3 lfromS = fromState.GetScale(ShapeManager.Instance.CurrentTime);
                        scaleDelta = new Vector3(ltoS.x / lfromS.x, ltoS.y / lfromS.y, ltoS.z / lfromS.z);
                        // Shrink ratios become negative reciprocals, so the sign says grow or
                        // shrink and the size says by how much. Example: 2 to 1 gives 0.5, which
                        // becomes -2; 1 to 3 stays 3.
                        scaleDelta = new Vector3(scaleDelta.x >= 1 ? scaleDelta.x : -1 / scaleDelta.x, scaleDelta.y >= 1 ? scaleDelta.y : -1 / scaleDelta.y, scaleDelta.z >= 1 ? scaleDelta.z : -1 / scaleDelta.z);
                        Matrix4x4 boundsWorldToLocal =  ((Component)finalViewShape).transform.worldToLocalMatrix;
                        deltaLocal = boundsWorldToLocal.MultiplyVector(toState.GetPosition(ShapeManager.Instance.CurrentTime));
                        deltaLocal = boundsWorldToLocal.MultiplyVector(toState.GetPosition(ShapeManager.Instance.CurrentTime) - fromState.GetPosition(ShapeManager.Instance.CurrentTime));
                        Bounds currentBounds = finalViewShape.meshForDisplay.bounds;
                        
                        DataModelMesh meshMatch = MeshManager.Instance.GetMeshData(toState.modelBase.meshUID);
                        Vector3 bounds = Vector3.one;
                        if(meshMatch != null) 
                        {
                            Bounds meshBounds = meshMatch.GetBounds();
                            bounds = meshBounds.size;
                        }
                        // Live size along each axis: scale times the mesh bounds size, or times
                        // one when the mesh is unknown. Example: scale (2,1,1) with bounds
                        // (10,10,10) gives (20,10,10).
                        scaleDeltaFinal = Vector3.Scale(toState.GetScale(ShapeManager.Instance.CurrentTime), bounds);
                    }
                }


                if(fromState != null) 
                {
                    int linkId = fromState.modelBase.shapeID;
                    // A Duplicate step is linked through its source shape, the first related id,
                    // rather than through the new copy.
                    if(thisDesignEditorState.actionType == UndoRedoType.Duplicate && thisDesignEditorState.relatedShapeIDList != null && thisDesignEditorState.relatedShapeIDList.Count > 0) linkId = thisDesignEditorState.relatedShapeIDList[0];
                    ShapeLink hl = shapeLinks.Where(x => x.replayShapeId == linkId).FirstOrDefault();
                    // Without a link the target is cleared, so ShowHighlight falls back to
                    // outlining replay shapes.
                    if(hl != null) {
                        ViewShape id = ShapeManager.Instance.GetViewShapeByID(hl.userShapeId);
                        stepHighlightedShape = id != null ? id.gameObject : null;
                        if(thisDesignEditorState.actionType == UndoRedoType.Duplicate && stepHighlightedShape != null) 
                        {
                            ViewShape vs = stepHighlightedShape.GetComponent<ViewShape>();
                            vs.HighlightShape(outlineOnlyMat, true, 0, false, true, true);
                            if(!string.IsNullOrEmpty(vs.dataModelShape.modelBase.groupUID)) 
                            {
                                foreach(GameObject go in ShapeManager.Instance.shapeCanvas.shapes)
                                {
                                    ViewShape other = go.GetComponent<ViewShape>();
                                    if(other.dataModelShape.modelBase.groupUID == vs.dataModelShape.modelBase.groupUID)
                                    {
                                        other.HighlightShape(outlineOnlyMat, true, 0, false, true);
                                    }
                                }
                            }
                        }
                    } else {
                        stepHighlightedShape = null;
                    }
                } else {
                    stepHighlightedShape = null;
                }
                
                info.undoRedoType = thisDesignEditorState.actionType;
                switch (thisDesignEditorState.actionType) {
                    case UndoRedoType.Move:
                        if(delta.magnitude < skipStepThreshold) 
                        {
                            autoSkipThisStep = true;
                        }
                        // Basic: the largest delta component picks the axis, and the text gives
                        // the distance along it and the coloured axis letter. Advanced: axis and
                        // direction choose a drag handle. Otherwise a plain move prompt.
                        if(thisDesignEditorState.precisionType == PrecisionType.Basic) 
                        {
                            SetAxisFromDelta(delta, null, false, true);
                            info.text = SmartLocalization.LanguageManager.Instance.GetTextValue("PromptPrecisionInput").Replace("<arg>", GetPositionInAxis(deltaLocal, _axis)).Replace("<arg2>", GetAxisStringWithColour(_axis));
                            if (ArabicFixer.IsCurrentLanguageArabic) { info.arabicUnfixedText = SmartLocalization.LanguageManager.Instance.GetTextValue("PromptPrecisionInput", false).Replace("<arg>", GetPositionInAxis(deltaLocal, _axis)).Replace("<arg2>", GetAxisStringWithColour(_axis)); }
                            
                        } else if(thisDesignEditorState.precisionType == PrecisionType.Advanced) {
                            SetAxisFromDelta(delta, null);
                            SetDirectionFromDelta(delta);
                            info.text = SmartLocalization.LanguageManager.Instance.GetTextValue("PromptPrecisionHandle").Replace("<arg>",GetAxisColourNameString(_axis)).Replace("<arg2>", SmartLocalization.LanguageManager.Instance.GetTextValue("PromptMove").ToLower());
                            if (ArabicFixer.IsCurrentLanguageArabic) { info.arabicUnfixedText = SmartLocalization.LanguageManager.Instance.GetTextValue("PromptPrecisionHandle", false).Replace("<arg>", GetAxisColourNameString(_axis, false)).Replace("<arg2>", SmartLocalization.LanguageManager.Instance.GetTextValue("PromptMove", false)); }
                        } else {
                            if (ArabicFixer.IsCurrentLanguageArabic) {
                                // Arabic builds the displayed text with the suffix first and the
                                // unfixed text verb first; other languages append the suffix.
                                info.text = (thisDesignEditorState.shapeStatesList.Count > 1 ? SmartLocalization.LanguageManager.Instance.GetTextValue("PromptSuffixThem") : SmartLocalization.LanguageManager.Instance.GetTextValue("PromptSuffixIt")) + " " + SmartLocalization.LanguageManager.Instance.GetTextValue("PromptMove");
                                info.arabicUnfixedText = SmartLocalization.LanguageManager.Instance.GetTextValue("PromptMove", false) + " " + (thisDesignEditorState.shapeStatesList.Count > 1 ? SmartLocalization.LanguageManager.Instance.GetTextValue("PromptSuffixThem", false) : SmartLocalization.LanguageManager.Instance.GetTextValue("PromptSuffixIt", false));
                            }
                            else
                            {
                                info.text = SmartLocalization.LanguageManager.Instance.GetTextValue("PromptMove") + (thisDesignEditorState.shapeStatesList.Count > 1 ? SmartLocalization.LanguageManager.Instance.GetTextValue("PromptSuffixThem") : SmartLocalization.LanguageManager.Instance.GetTextValue("PromptSuffixIt"));
                            }
                        }
                        
                        info.iconName = "MAK_Shaper_Move";
                        break;
                    case UndoRedoType.Scale:
                        _uniformScale = thisDesignEditorState.resizeMode;
                        // Uniform scaling treats every axis as growing. With no measured size
                        // change, the sign comes from the live depth instead.
                        if(_uniformScale) 
                        {
                            scaleDelta = new Vector3(1, 1, 1);
                        } else if(scaleDelta.magnitude < 0.0001f) 
                        {
                            if(scaleDeltaFinal.z > 0 && ! _uniformScale) 
                            {
                                scaleDelta = new Vector3(-1, -1, -1);
                            } else 
                            {
                                scaleDelta = new Vector3(1, 1, 1);
                            }
                        }
                        if(thisDesignEditorState.precisionType == PrecisionType.Basic) 
                        {
                            // The signed live size selects the axis. For uniform input,
                            // SetAxisFromDelta picks the first whole-number component of the
                            // signed scale.
                            Vector3 baseDelta = Vector3.Scale(scaleDeltaFinal, scaleDelta);
                            SetAxisFromDelta(baseDelta, Vector3.Scale(toState.GetScale(ShapeManager.Instance.CurrentTime), scaleDelta), _uniformScale, true);
                            string amount = GetScaleInAxis(_axis, toState.GetScale(ShapeManager.Instance.CurrentTime));
                            string size = GetAxisStringWithColour(_axis);
                            
                            info.text = SmartLocalization.LanguageManager.Instance.GetTextValue("PromptPrecisionInput").Replace("<arg>", amount).Replace("<arg2>", size);
                            if (ArabicFixer.IsCurrentLanguageArabic) { info.arabicUnfixedText = SmartLocalization.LanguageManager.Instance.GetTextValue("PromptPrecisionInput", false).Replace("<arg>", amount).Replace("<arg2>", size); }
                        } 
                        else 
                        {
                            Vector3 baseDelta = Vector3.Scale(scaleDeltaFinal, scaleDelta);
                            SetAxisFromDelta(baseDelta, Vector3.Scale(toState.GetScale(ShapeManager.Instance.CurrentTime), scaleDelta), _uniformScale);
                            SetDirectionFromDelta(scaleDeltaFinal);
                            if(thisDesignEditorState.precisionType == PrecisionType.Advanced) 
                            {
                                info.text = SmartLocalization.LanguageManager.Instance.GetTextValue("PromptPrecisionHandle").Replace("<arg>", GetAxisColourNameString(_axis)).Replace("<arg2>", SmartLocalization.LanguageManager.Instance.GetTextValue("PromptResize").ToLower());
                                if (ArabicFixer.IsCurrentLanguageArabic) { info.arabicUnfixedText = SmartLocalization.LanguageManager.Instance.GetTextValue("PromptPrecisionHandle", false).Replace("<arg>", GetAxisColourNameString(_axis, false)).Replace("<arg2>", SmartLocalization.LanguageManager.Instance.GetTextValue("PromptResize", false)); }
                            } else {
                                if (ArabicFixer.IsCurrentLanguageArabic) {
                                    info.text = SmartLocalization.LanguageManager.Instance.GetTextValue("PromptResize");
                                    info.arabicUnfixedText = SmartLocalization.LanguageManager.Instance.GetTextValue("PromptResize", false);
                                }
                                else
                                {
                                    info.text = SmartLocalization.LanguageManager.Instance.GetTextValue("PromptResize") + (thisDesignEditorState.shapeStatesList.Count > 1 ? SmartLocalization.LanguageManager.Instance.GetTextValue("PromptSuffixThem") : SmartLocalization.LanguageManager.Instance.GetTextValue("PromptSuffixIt"));
                                }
                            }
                        }
                        info.iconName = "MAK_Shape Controls_Scale";
                        break;
                    case UndoRedoType.Rotate:
                        if(thisDesignEditorState.precisionType == PrecisionType.Basic) 
                        {
                            // Basic rotation takes the axis of the largest Euler angle of the
                            // shape's world rotation combined with its stored rotation, and the
                            // text shows the live angle on it.
                            SetAxisFromDelta((finalViewShape.transform.rotation*fromState.GetCombinedRotation(0)).eulerAngles, null, false, true);


                            info.text = SmartLocalization.LanguageManager.Instance.GetTextValue("PromptPrecisionInput").Replace("<arg>", GetRotationInAxis(toState, _axis)).Replace("<arg2>", GetAxisStringWithColour(_axis));
                            if (ArabicFixer.IsCurrentLanguageArabic) { info.arabicUnfixedText = SmartLocalization.LanguageManager.Instance.GetTextValue("PromptPrecisionInput", false).Replace("<arg>", GetRotationInAxis(toState, _axis)).Replace("<arg2>", GetAxisStringWithColour(_axis)); }
                        } else if(thisDesignEditorState.precisionType == PrecisionType.Advanced) {
                            // Advanced: the rotation from stored to live is split into angle and
                            // axis, and the axis is turned by the stored rotation before the
                            // dominant axis is taken.
                            Quaternion otherAxis = toState.GetCombinedRotation(ShapeManager.Instance.CurrentTime);
                            Quaternion baseForRotationStart = Quaternion.Inverse(fromState.GetCombinedRotation(ShapeManager.Instance.CurrentTime));
                            Quaternion rotationPosition = (toState.GetCombinedRotation(ShapeManager.Instance.CurrentTime)*Quaternion.Inverse(fromState.GetCombinedRotation(ShapeManager.Instance.CurrentTime)));
                            float axRot;
                            Vector3 axOfRot;
                            rotationPosition.ToAngleAxis(out axRot, out axOfRot);
                            Vector3 axBasedOnRot = Quaternion.Inverse(baseForRotationStart) * axOfRot;
                            SetAxisFromDelta(axBasedOnRot, null);


                            info.text = SmartLocalization.LanguageManager.Instance.GetTextValue("PromptPrecisionHandle").Replace("<arg>", GetAxisColourNameString(_axis)).Replace("<arg2>", SmartLocalization.LanguageManager.Instance.GetTextValue("PromptRotate").ToLower());
                            if (ArabicFixer.IsCurrentLanguageArabic) { info.arabicUnfixedText = SmartLocalization.LanguageManager.Instance.GetTextValue("PromptPrecisionHandle", false).Replace("<arg>", GetAxisColourNameString(_axis, false)).Replace("<arg2>", SmartLocalization.LanguageManager.Instance.GetTextValue("PromptRotate", false)); }
                        } else {
                            string left = SmartLocalization.LanguageManager.Instance.GetTextValue("PromptRotate");
                            string leftIfArabic = SmartLocalization.LanguageManager.Instance.GetTextValue("PromptRotate", false);
                            string right = thisDesignEditorState.shapeStatesList.Count > 1 ? SmartLocalization.LanguageManager.Instance.GetTextValue("PromptSuffixThem") : SmartLocalization.LanguageManager.Instance.GetTextValue("PromptSuffixIt");
                            string rightIfArabic = thisDesignEditorState.shapeStatesList.Count > 1 ? SmartLocalization.LanguageManager.Instance.GetTextValue("PromptSuffixThem", false) : SmartLocalization.LanguageManager.Instance.GetTextValue("PromptSuffixIt", false);
                            if (ArabicFixer.IsCurrentLanguageArabic) {
                                info.text = right + " " + left;
                                info.arabicUnfixedText = leftIfArabic + " " + rightIfArabic;
                            } else
                            {
                                info.text = left + right;
                            }
                        }
                        info.iconName = "MAK_Shape Controls_Rotate";
                        break;
                    case UndoRedoType.Add:
                        // Each Add step starts with no colour chosen.
                        colourChosen = false;
                        DataModelMesh curMesh = thisDesignEditorState.shapeStatesList.Count > 0 ? 
                            thisDesignEditorState.shapeStatesList[0].GetViewShape().dataModelMesh : 
                            null;
                        if(curMesh != null) {
                            if(curMesh.isText) 
                            {
                                info.text = SmartLocalization.LanguageManager.Instance.GetTextValue("PromptAddText");
                                if (ArabicFixer.IsCurrentLanguageArabic) { info.arabicUnfixedText = SmartLocalization.LanguageManager.Instance.GetTextValue("PromptAddText", false); }
                            } else { 
                                string shapeName = curMesh.GetLocalisedName();
                                // The unfixed Arabic text is built before the shape name is fixed
                                // for display.
                                info.arabicUnfixedText = SmartLocalization.LanguageManager.Instance.GetTextValue("PromptAddShape", false).Replace("<arg>", shapeName);
                                if (ArabicFixer.IsCurrentLanguageArabic) { shapeName = ArabicFixer.Fix(shapeName); }
                                info.text = SmartLocalization.LanguageManager.Instance.GetTextValue("PromptAddShape").Replace("<arg>", shapeName);
                            }
                        }
                        info.iconName = "";
                        break;
                    case UndoRedoType.StartDrawing:
                        info.text = SmartLocalization.LanguageManager.Instance.GetTextValue("PromptDrawShape");
                        if (ArabicFixer.IsCurrentLanguageArabic) { info.arabicUnfixedText = SmartLocalization.LanguageManager.Instance.GetTextValue("PromptDrawShape", false); }
                        info.iconName = "";
                        break;
                    case UndoRedoType.Duplicate:
                        if (ArabicFixer.IsCurrentLanguageArabic)
                        {
                            info.text = (thisDesignEditorState.shapeStatesList.Count > 1 ? SmartLocalization.LanguageManager.Instance.GetTextValue("PromptSuffixThem") : SmartLocalization.LanguageManager.Instance.GetTextValue("PromptSuffixIt")) + " " + SmartLocalization.LanguageManager.Instance.GetTextValue("PromptCopy");
                            info.arabicUnfixedText = SmartLocalization.LanguageManager.Instance.GetTextValue("PromptCopy", false) + " " + (thisDesignEditorState.shapeStatesList.Count > 1 ? SmartLocalization.LanguageManager.Instance.GetTextValue("PromptSuffixThem", false) : SmartLocalization.LanguageManager.Instance.GetTextValue("PromptSuffixIt", false));
                        }
                        else
                        {
                            info.text = SmartLocalization.LanguageManager.Instance.GetTextValue("PromptCopy") + (thisDesignEditorState.shapeStatesList.Count > 1 ? SmartLocalization.LanguageManager.Instance.GetTextValue("PromptSuffixThem") : SmartLocalization.LanguageManager.Instance.GetTextValue("PromptSuffixIt"));
                        }
                        info.iconName = "MAK_Shape Controls_Copy";
                        break;
                    case UndoRedoType.FlipShape:
                        if (ArabicFixer.IsCurrentLanguageArabic)
                        {
                            info.text = (thisDesignEditorState.shapeStatesList.Count > 1 ? SmartLocalization.LanguageManager.Instance.GetTextValue("PromptSuffixThem") : SmartLocalization.LanguageManager.Instance.GetTextValue("PromptSuffixIt")) + " " + SmartLocalization.LanguageManager.Instance.GetTextValue("PromptFlip");
                            info.arabicUnfixedText = SmartLocalization.LanguageManager.Instance.GetTextValue("PromptFlip", false) + " " + (thisDesignEditorState.shapeStatesList.Count > 1 ? SmartLocalization.LanguageManager.Instance.GetTextValue("PromptSuffixThem", false) : SmartLocalization.LanguageManager.Instance.GetTextValue("PromptSuffixIt", false));
                        } else
                        {
                            info.text = SmartLocalization.LanguageManager.Instance.GetTextValue("PromptFlip") + (thisDesignEditorState.shapeStatesList.Count > 1 ? SmartLocalization.LanguageManager.Instance.GetTextValue("PromptSuffixThem") : SmartLocalization.LanguageManager.Instance.GetTextValue("PromptSuffixIt"));
                        }
                        info.iconName = "MAK_Shape Controls_Mirror";
                        break;
                    case UndoRedoType.ChangeColour:
                        // The target colour and matcap come from the first keyframe of the step's
                        // first shape; with no shapes the colour is red and the matcap 0.
                        info.colour = thisDesignEditorState.shapeStatesList.Count > 0 ? 
                            DataModelShape.SerializableColorToColor32(thisDesignEditorState.shapeStatesList[0].GetViewShape().dataModelShape.modelBase.keyframes[0].colorPrimary) : 
                            (Color32)Color.red;
                        info.matcap = thisDesignEditorState.shapeStatesList.Count > 0 ? 
                            thisDesignEditorState.shapeStatesList[0].GetViewShape().dataModelShape.modelBase.keyframes[0].matcap : 
                            0;

                        // Reads the current replay step, not the parsed state, so parsing a colour
                        // copy during an Add step keeps the matcap chain off.
                        stateUsesMatcap = info.matcap > 0 && !(CurrentReplayerState.actionType == UndoRedoType.Add);
                        if(stateUsesMatcap) {
                            if(stateUsesMatcap && !ReferenceManagerStart.Instance.shaperCustomColorPickerPanel.activeSelf) 
                            {
                                info.text = SmartLocalization.LanguageManager.Instance.GetTextValue("PromptCustomColour");
                                if (ArabicFixer.IsCurrentLanguageArabic) { info.arabicUnfixedText = SmartLocalization.LanguageManager.Instance.GetTextValue("PromptCustomColour", false); }
                            } else 
                            {
                                info.text = SmartLocalization.LanguageManager.Instance.GetTextValue("PromptChooseCustomColour");
                                if (ArabicFixer.IsCurrentLanguageArabic) { info.arabicUnfixedText = SmartLocalization.LanguageManager.Instance.GetTextValue("PromptChooseCustomColour", false); }
                            }
                        } else 
                        {
                            info.text = SmartLocalization.LanguageManager.Instance.GetTextValue("PromptChooseColour");
                            if (ArabicFixer.IsCurrentLanguageArabic) { info.arabicUnfixedText = SmartLocalization.LanguageManager.Instance.GetTextValue("PromptChooseColour", false); }
                        }
                        break;
                    case UndoRedoType.Delete:
                        if (ArabicFixer.IsCurrentLanguageArabic) {
                            info.text = (thisDesignEditorState.shapeStatesList.Count > 1 ? SmartLocalization.LanguageManager.Instance.GetTextValue("PromptSuffixThem") : SmartLocalization.LanguageManager.Instance.GetTextValue("PromptSuffixIt")) + " " + SmartLocalization.LanguageManager.Instance.GetTextValue("PromptDelete");
                            info.arabicUnfixedText = SmartLocalization.LanguageManager.Instance.GetTextValue("PromptDelete", false) + " " + (thisDesignEditorState.shapeStatesList.Count > 1 ? SmartLocalization.LanguageManager.Instance.GetTextValue("PromptSuffixThem", false) : SmartLocalization.LanguageManager.Instance.GetTextValue("PromptSuffixIt", false));
                        }
                        else
                        {
                            info.text = SmartLocalization.LanguageManager.Instance.GetTextValue("PromptDelete") + (thisDesignEditorState.shapeStatesList.Count > 1 ? SmartLocalization.LanguageManager.Instance.GetTextValue("PromptSuffixThem") : SmartLocalization.LanguageManager.Instance.GetTextValue("PromptSuffixIt"));
                        }
                        info.iconName = "MAK_Shape Controls_Delete";
                        // Rebuilt for each Delete step from the learner shapes linked to the
                        // step's replay shapes; replay shapes without a live link are left out.
                        shapesToDelete.Clear();
                        foreach(UndoRedoState state in thisDesignEditorState.shapeStatesList) 
                        {
                            ShapeLink kek = shapeLinks.Where(x => x.replayShapeId == state.shapeID).FirstOrDefault();
                            if(kek != null) 
                            {
                                int id = kek.userShapeId;
                                GameObject foundObject = ShapeManager.Instance.shapeCanvas.GetShapeById(id);
                                if(foundObject) 
                                {
                                    shapesToDelete.Add(foundObject);
                                }
                            }
                        }
                        break;
                    case UndoRedoType.Group:
                        // The learner shape linked to the group king among the step's shapes
                        // becomes the target, and CheckGroupStatus decides between group and
                        // ungroup wording.
                        List<int> ids = thisDesignEditorState.shapeStatesList.Select(x => x.shapeID).ToList<int>();
                        foreach(KeyValuePair<int, GameObject> kek in ReplayerShapeCanvas.shapesDict.Where(x => ids.Contains(x.Key)).ToList()) 
                        {
                            ViewShape vs = kek.Value.GetComponent<ViewShape>();
                            if(vs.dataModelShape.modelBase.isGroupKing) 
                            {
                                ShapeLink hl = shapeLinks.Where(x => x.replayShapeId == vs.dataModelShape.modelBase.shapeID).FirstOrDefault();
                                if(hl != null) 
                                {
                                    ViewShape id = ShapeManager.Instance.GetViewShapeByID(hl.userShapeId);
                                    stepHighlightedShape = id != null ? id.gameObject : null;
                                }
                            }
                        }

                        bool addingToGroup = false;
                        ViewShape viewShapeToChange = null;
                        CheckGroupStatus(out addingToGroup, out viewShapeToChange);
                        if(addingToGroup) 
                        {
                            if (ArabicFixer.IsCurrentLanguageArabic)
                            {
                                info.text = SmartLocalization.LanguageManager.Instance.GetTextValue("PromptGroup");
                                info.arabicUnfixedText = SmartLocalization.LanguageManager.Instance.GetTextValue("PromptGroup", false);
                            }
                            else
                            {
                                info.text = SmartLocalization.LanguageManager.Instance.GetTextValue("PromptGroup") + SmartLocalization.LanguageManager.Instance.GetTextValue("PromptSuffixThem");
                            }
                        } else 
                        {
                            if (ArabicFixer.IsCurrentLanguageArabic)
                            {
                                info.text = SmartLocalization.LanguageManager.Instance.GetTextValue("PromptUngroup");
                                info.arabicUnfixedText = SmartLocalization.LanguageManager.Instance.GetTextValue("PromptUngroup", false);
                            }
                            else
                            {
                                info.text = SmartLocalization.LanguageManager.Instance.GetTextValue("PromptUngroup") + SmartLocalization.LanguageManager.Instance.GetTextValue("PromptSuffixThem");
                            }

                        }
                        info.iconName = "MAK_Shape Control__Link";
                        break;

                    case UndoRedoType.Magnet:
                        if (ArabicFixer.IsCurrentLanguageArabic)
                        {
                            info.text = (thisDesignEditorState.shapeStatesList.Count > 1 ? SmartLocalization.LanguageManager.Instance.GetTextValue("PromptSuffixThem") : SmartLocalization.LanguageManager.Instance.GetTextValue("PromptSuffixIt")) + " " + SmartLocalization.LanguageManager.Instance.GetTextValue("PromptSnap");
                            info.arabicUnfixedText = SmartLocalization.LanguageManager.Instance.GetTextValue("PromptSnap", false) + " " + (thisDesignEditorState.shapeStatesList.Count > 1 ? SmartLocalization.LanguageManager.Instance.GetTextValue("PromptSuffixThem", false) : SmartLocalization.LanguageManager.Instance.GetTextValue("PromptSuffixIt", false));
                        }
                        else
                        {
                            info.text = SmartLocalization.LanguageManager.Instance.GetTextValue("PromptSnap") + (thisDesignEditorState.shapeStatesList.Count > 1 ? SmartLocalization.LanguageManager.Instance.GetTextValue("PromptSuffixThem") : SmartLocalization.LanguageManager.Instance.GetTextValue("PromptSuffixIt"));
                        }

                        info.iconName = "MAK_Shape Controls_Magnet";
                        break;
                    case UndoRedoType.Ungroup:
                        if (ArabicFixer.IsCurrentLanguageArabic)
                        {
                            info.text = SmartLocalization.LanguageManager.Instance.GetTextValue("PromptUngroup");
                            info.arabicUnfixedText = SmartLocalization.LanguageManager.Instance.GetTextValue("PromptUngroup", false);
                        }
                        else
                        {
                            info.text = SmartLocalization.LanguageManager.Instance.GetTextValue("PromptUngroup") + SmartLocalization.LanguageManager.Instance.GetTextValue("PromptSuffixThem");
                        }
                        info.iconName = "MAK_Shape Control__Link";
                        break;
                    case UndoRedoType.Boolean:
                        // Subtract is the default; the first shape with a boolean type other than
                        // None sets it. Any type other than Subtract gets the intersect icon.
                        _booleanType = DataModel.ModifierType.Subtract;
                        foreach(UndoRedoState state in thisDesignEditorState.shapeStatesList) 
                        {
                            DataModelShape d = state.GetDataModelShape();
                            if(d != null) 
                            {
                                _booleanType = d.GetCSGType();
                                if(_booleanType != DataModel.ModifierType.None) break;
                            }
                        }
                        info.text = _booleanType == DataModel.ModifierType.Subtract ? SmartLocalization.LanguageManager.Instance.GetTextValue("PromptBooleanSubtract") : (_booleanType == DataModel.ModifierType.Intersect ? SmartLocalization.LanguageManager.Instance.GetTextValue("PromptBooleanIntersect") : _booleanType.ToString());
                        if (ArabicFixer.IsCurrentLanguageArabic) { info.arabicUnfixedText = _booleanType == DataModel.ModifierType.Subtract ? SmartLocalization.LanguageManager.Instance.GetTextValue("PromptBooleanSubtract", false) : (_booleanType == DataModel.ModifierType.Intersect ? SmartLocalization.LanguageManager.Instance.GetTextValue("PromptBooleanIntersect", false) : _booleanType.ToString()); }
                        info.iconName = _booleanType == DataModel.ModifierType.Subtract ? "MAK_Shape Controls_Subtract" : "MAK_Shape Controls_Intersect";
                        
                        break;
                    case UndoRedoType.Modify:
                        bool change = false;
                        // A font change is prompted only when some learner text shape with the
                        // same text, ignoring case, still has a different font. A text change is
                        // prompted by itself. Neither change marks the step for auto-skip.
                        if(fromState.modelBase.fontName != toState.modelBase.fontName) 
                        {
                            // list all shapes with a label that matches the label of the shape whose font just changed
                            foreach(KeyValuePair<int, GameObject> go in ShapeManager.Instance.shapeCanvas.shapesDict) 
                            {
                                ViewShape vs = go.Value.GetComponent<ViewShape>();
                                if(vs.dataModelShape.modelBase.isText && vs.dataModelShape.modelBase.text.ToLower() == toState.modelBase.text.ToLower() && vs.dataModelShape.modelBase.fontName != toState.modelBase.fontName) 
                                {
                                    info.text = SmartLocalization.LanguageManager.Instance.GetTextValue("PromptFont").Replace("<arg>", toState.modelBase.fontName);
                                    if (ArabicFixer.IsCurrentLanguageArabic) { info.arabicUnfixedText = SmartLocalization.LanguageManager.Instance.GetTextValue("PromptFont", false).Replace("<arg>", toState.modelBase.fontName); }
                                    fontChange = true;
                                    change = true;
                                }
                            }
                        } else if(toState.modelBase.text.ToLower() != fromState.modelBase.text.ToLower()) 
                        {
                            string textName = toState.modelBase.text;
                            info.text = SmartLocalization.LanguageManager.Instance.GetTextValue("PromptText").Replace("<arg>", textName);
                            if (ArabicFixer.IsCurrentLanguageArabic) { info.arabicUnfixedText = SmartLocalization.LanguageManager.Instance.GetTextValue("PromptText", false).Replace("<arg>", textName); }
                            fontChange = false;
                            change = true;
                        }
                        if(!change) autoSkipThisStep = true;
                        break;
                    default:
                        break;
                }
            
            }

        }
        return info;
    }

/// <summary>
/// Gets the users shape.
/// </summary>
/// <returns>The users shape.</returns>
/// <param name="id">The replay shape id.</param>
    public ViewShape GetUsersShapeLink(int id)
    {
        foreach(ShapeLink kekids in shapeLinks)
        {
            if(kekids.replayShapeId == id)
            {
                GameObject id2 = ShapeManager.Instance.shapeCanvas.GetShapeById(kekids.userShapeId);
                if(id2) 
                {
                    return id2.GetComponent<ViewShape>();
                }
            }
        }
        return null;
    }

/// <summary>
/// Sets the axis from the given delta value after filtration.
/// </summary>
/// <param name="delta">Delta.</param>
    void SetAxisFromDelta(Vector3 delta, Vector3? final = null, bool uniformScale = false, bool isForInput = false) {
        Vector3 kek = new Vector3(Mathf.Abs(delta.x), Mathf.Abs(delta.y), Mathf.Abs(delta.z));
        float max = Mathf.Max(new float[] { kek.x, kek.y, kek.z });
        if(uniformScale) {
            if(isForInput) {
                if(((Vector3)final).x == (int)((Vector3)final).x) {
                    _axis = Vector3.right*Mathf.Sign(delta.x);
                } else if(((Vector3)final).y == (int)((Vector3)final).y) {
                    _axis = Vector3.up*Mathf.Sign(delta.y);
                } else {
                    _axis = Vector3.forward*Mathf.Sign(delta.z);
                }
            } else {
                if(ShapeManager.Instance.selectionControlsRightNormalised.x != 0 || ShapeManager.Instance.selectionControlsUpNormalised.x != 0) {
                    _axis = Vector3.right*Mathf.Sign(delta.x);
                } else {
                    _axis = Vector3.up*Mathf.Sign(delta.y);
                }

            }
        } else {
            _axis = new Vector3(Mathf.Abs(delta.x) == max ? 1f * Mathf.Sign(delta.x) : 0, Mathf.Abs(delta.y) == max ? 1 * Mathf.Sign(delta.y) : 0, Mathf.Abs(delta.z) == max ? 1f * Mathf.Sign(delta.z) : 0);
        }
    }

/// <summary>
/// Direction/axis scale/movement direction. (x1, y1, z1) signifying x+, y+ and z- are all expanding/scaling/movement.
/// </summary>
/// <param name="delta">Delta.</param>
    void SetDirectionFromDelta(Vector3 delta, bool isForInput = false) {
        // Like the general axis rule, using Approximately so near-ties count: (0.2, 0, -0.9) gives
        // (0,0,-1).
        float max = Mathf.Max(new float[] {Mathf.Abs(delta.x), Mathf.Abs(delta.y), Mathf.Abs(delta.z)});
        _direction = new Vector3(Mathf.Approximately(Mathf.Abs(delta.x), max) ? 1f*Mathf.Sign(delta.x) : 0, Mathf.Approximately(Mathf.Abs(delta.y), max) ? 1f* Mathf.Sign(delta.y) : 0, Mathf.Approximately(Mathf.Abs(delta.z), max) ? 1f*Mathf.Sign(delta.z) : 0);
        Debug.Log("Direction is " + _direction + " from delta " + delta);
    }

/// <summary>
/// x1, y1, z1 -> X      Y      Z
/// </summary>
/// <returns>The axis string with colour.</returns>
/// <param name="axis">Axis.</param>
    private string GetAxisStringWithColour(Vector3 axis) 
    {
        string result = "";
        if(axis == Vector3.right || axis == -Vector3.right) {
            result = "[c][EF3742]X";
        } else if(axis == Vector3.up || axis == -Vector3.up) {
            result = "[c][81BB41]Y";
        } else {
            result = "[c][2BABE3]Z";
        }
        if (ArabicFixer.IsCurrentLanguageArabic) { result += "[-][/c]"; }
        return result;
    }

/// <summary>
/// x1, y1, z1 -> the colour that it aligns with
/// </summary>
/// <returns>The axis string with colour.</returns>
/// <param name="axis">Axis.</param>
    private string GetAxisColourNameString(Vector3 axis, bool fixArabic = true) 
    {
        if(axis == Vector3.right || axis == -Vector3.right) {
            return "[c][EF3742]" + SmartLocalization.LanguageManager.Instance.GetTextValue("AxisColourRed", fixArabic) + "[-][/c]";
        } else if(axis == Vector3.up || axis == -Vector3.up) {
            return "[c][81BB41]" + SmartLocalization.LanguageManager.Instance.GetTextValue("AxisColourGreen", fixArabic) + "[-][/c]";
        } else {
            return "[c][2BABE3]" + SmartLocalization.LanguageManager.Instance.GetTextValue("AxisColourBlue", fixArabic) + "[-][/c]";
        }
    }

/// <summary>
/// Gets the scale metric 
/// </summary>
/// <returns>The scale in axis.</returns>
/// <param name="axis">Axis.</param>
/// <param name="scale">Scale.</param>
    private string GetScaleInAxis(Vector3 axis, Vector3 scale) {
        float scaleValue;
        if(axis == Vector3.right || axis == -Vector3.right) {
            scaleValue = scale.x;
        } else if(axis == Vector3.up || axis == -Vector3.up) {
            scaleValue = scale.y;
        } else {
            scaleValue = scale.z;
        }
        if(DimensionsManager.Instance.UsingImperialSystem) return DoFormat(scaleValue*0.03937008f);
        return string.Format("{0:0.#}", scaleValue);
    }

    /// <summary>
    /// Formats to two decimals and drops them when they are both zero: 3.001 gives "3", 1.5 gives
    /// "1.50".
    /// </summary>
    public static string DoFormat(double myNumber)
    {
        var s = string.Format("{0:0.00}", myNumber);

        if (s.EndsWith("00"))
        {
            return ((int)myNumber).ToString();
        }
        else
        {
            return s;
        }
    }

/// <summary>
/// Gets the position in axis.
/// </summary>
/// <returns>The position in axis.</returns>
/// <param name="pos">Position.</param>
/// <param name="axis">Axis.</param>
    private string GetPositionInAxis(Vector3 pos, Vector3 axis) {
        float posValue;
        if(axis == Vector3.right || axis == -Vector3.right) {
            posValue = pos.x;
        } else if(axis == Vector3.up || axis == -Vector3.up) {
            posValue = pos.y;
        } else {
            posValue = -pos.z;
        }
        if(DimensionsManager.Instance.UsingImperialSystem) return DoFormat(posValue*0.03937008f);
        return string.Format("{0:0.#}", posValue);
    }

/// <summary>
/// Gets the rotation in axis.
/// </summary>
/// <returns>The rotation in axis.</returns>
/// <param name="dms">Dms.</param>
/// <param name="axis">Axis.</param>
    private string GetRotationInAxis(DataModelShape dms, Vector3 axis) {
        Vector3 rot = dms.GetCombinedRotation(ShapeManager.Instance.CurrentTime).eulerAngles;
        float rotInAxis;
        if(axis == Vector3.right || axis == -Vector3.right) {
            rotInAxis = rot.x;
        } else if(axis == Vector3.up || axis == -Vector3.up) {
            rotInAxis = rot.y;
        } else {
            rotInAxis = rot.z;
        }
        return string.Format("{0:0.#}", rotInAxis);
    }

/// <summary>
/// Skips to the late comment which the user loaded from.
/// </summary>
    public void RewindClonedDesign() {
        int steps = display.canv.redoStates.Count+display.canv.undoStates.Count - _startIdx;
        for(int i = 0; i < steps; i++) {
            ShapeManager.Instance.Undo();
        }
        _prePlacedShapes.AddRange(ShapeManager.Instance.shapeCanvas.shapes);
        ShapeManager.Instance.shapeCanvas.redoStates.Clear();
        ShapeManager.Instance.shapeCanvas.undoStates.Clear();
        ShapeManager.Instance.RefreshUndoRedoClearButtons();
    }

/// <summary>
/// Undo but force it for the Boolean's sake.
/// </summary>
    public void ForcePrevStep()
    {
        display.canv.Undo(false);
    }

/// <summary>
/// Handles the prev step.
/// </summary>
/// <param name="animate">If set to <c>true</c> animate.</param>
    public UndoRedoType? PrevStep(bool animate = true, bool hideComments = false, bool force = false) {
        if(_replayerUIManager) {
            _replayerUIManager.HideComment();
            _replayerUIManager.GetLearnUI().HideSplitLabel();
        }
        HasActedThisStep = false;
        animationTime = 0;
        if(HasPrevStep(force)) {
            DesignEditorState thisDesignEditorState = display.canv.Undo(animate);
            if(thisDesignEditorState != null) {
                if(adminMode) this.ReplayerUIManager.UpdateUsername(thisDesignEditorState.actionType.ToString());
                else this.ReplayerUIManager.UpdateUsername(thisDesignEditorState.username);
                if(thisDesignEditorState.actionType == UndoRedoType.Comment) {
                    if(!hideComments) 
                    {
                        ShowComment(thisDesignEditorState.text);
                    }
                } else if(thisDesignEditorState.actionType == UndoRedoType.Split) 
                {
                    ShowSplitLabel(false);
                }
                return thisDesignEditorState.actionType;
            } else {
                return UndoRedoType.Remove;
            }
        } else {
            return null;
        }
    }

/// <summary>
/// Determines whether this instance has next step.
/// </summary>
/// <returns><c>true</c> if this instance has next step; otherwise, <c>false</c>.</returns>
    public bool HasNextStep() {
        // Pending steps remain exactly when the redo list is not empty.
        return display.canv.redoStates.Count > 0;
    }

/// <summary>
/// Determines whether this instance has prev step.
/// </summary>
/// <returns><c>true</c> if this instance has prev step; otherwise, <c>false</c>.</returns>
    public bool HasPrevStep(bool force = false) {
    if(!force && _startIdx != -1 && (!SocialManager.Instance.isAdmin || DesignManager.Instance.designLoadReason == DesignManager.DesignLoadReason.matchReplay)) {
            return display.canv.undoStates.Count > _startIdx+1;
        } else {
            return display.canv.undoStates.Count > 0;
        }
    }

/// <summary>
/// Toggles the show outline only.
/// </summary>
    public bool ToggleShowOutlineOnly() {
        // Uses the old value to choose, then flips it and returns the new value.
        if(showOutlineOnly) {
            ShowAllShapes();
        } else {
            HideAllShapes(false);
        }
        showOutlineOnly = !showOutlineOnly;
        return showOutlineOnly;
    }

/// <summary>
/// Hides all shapes.
/// </summary>
    public void HideAllShapes(bool removeHighlight = true, bool force = false) {
        if(display.canv != null) {
            foreach (GameObject go in display.canv.shapes) {
                ViewShape vs = go.GetComponent<ViewShape>();
                if(!_lockedReplayShapes.Contains(vs.dataModelShape.modelBase.shapeID) || force) 
                {
                    vs.Hide(removeHighlight);
                }
            }
        }

        foreach(GameObject go in ShapeManager.Instance.shapeCanvas.shapes)
        {
            ViewShape vs = go.GetComponent<ViewShape>();
            if(vs.highlight != null && vs.highlight.activeSelf) 
            {
                vs.RemoveHighlight();
            }
        }
    }

/// <summary>
/// Shows all shapes.
/// </summary>
    private void ShowAllShapes() {
        // Shapes merged away by a boolean stay hidden.
        if(display.canv != null) {
            foreach (GameObject go in display.canv.shapes) {
                ViewShape vs = go.GetComponent<ViewShape>();
                if(!vs.dataModelShape.modelBase.wasMergedByBoolean) vs.Show();
            }
        }
    }

/// <summary>
/// Ends the replay.
/// </summary>
    public void EndReplay(bool forceCloseUI = true) {
        if(display == null || display.canv == null || display.state != DesignDisplay.State.Ready) {
            return;
        }
        if(_replayerUIManager) {
            _replayerUIManager.HideComment();
            _replayerUIManager.GetLearnUI().HideSplitLabel();
        }
        this.ReplayerUIManager.GetLearnUI().timerDisplay.SetTimerPaused(true);
        IsPlaying = false;
        AnimationLock = false;
        _interimDisplay = string.Empty;

        HighlightManager.Instance.HideHighlight();
        if(_authorCameraObject) 
        {
            Destroy(_authorCameraObject);
        }


        while (HasNextStep()) {
            NextStep(false);
        }

        // Captured before the load reason is reset below, because the match cleanup at the end
        // still needs it.
        bool isPromode = DesignManager.Instance.designLoadReason == DesignManager.DesignLoadReason.matchReplay;

        if (DesignManager.Instance.designLoadReason == DesignManager.DesignLoadReason.showReplay || DesignManager.Instance.designLoadReason == DesignManager.DesignLoadReason.matchReplay) {
            if(DesignManager.Instance.designLoadReason == DesignManager.DesignLoadReason.showReplay) {
                // A showReplay with edited steps converts and saves them; a match run restores the
                // previous shape category, removes "Learn" and stops its sound bus.
                if(alteredSteps) {
                    display.canv.ConvertUndoSteps();
                    HandleSocialEvents.Instance.SaveChanges(display.displayedDesign, false, ShapeManager.Instance.CurrentTime, false, false);
                    alteredSteps = false;
                }
            } else {
                ReferenceManagerStart.Instance.shapePanelManager.UserCategoryChanged(_previousCategory, false);
                HandleSocialEvents.Instance.meshInCategoriesIds.Remove("Learn");
                MasterAudio.StopBus("ProTrainingBus");
            }
            DesignManager.Instance.designLoadReason = DesignManager.DesignLoadReason.normal;
            ChallengeManager.Instance.pressFinishWhenDonePrompt.SetActive(Onboarding.Instance.ShouldShowFinishPrompt());
        }
        if(forceCloseUI) 
        {
            this.ReplayerUIManager.CloseAllPage();
            this.ReplayerUIManager.SetGlobalReplayerUI(false);
        }
        if (display != null) {
            display.Clear();
        }

        if(isPromode) {
            _replayerUIManager.DestroyCommenter();
            ReferenceManagerStart.Instance.panelShield.SetActive(false);
        }
        _prePlacedShapes.Clear();
    }

/// <summary>
/// Condenses the current step score into an easily reference-able dictionary value
/// </summary>
    public void CalculateCurrentStepScore() 
    {
        if(ReplayerShapeCanvas.undoStates.Count == 0) return;
        if(this.ReplayerScoreManager.replayerMatchScoreDict == null) return;
        if(!this.ReplayerScoreManager.replayerMatchScoreDict.ContainsKey(ReplayerShapeCanvas.undoStates.Count))
        {
            this.ReplayerUIManager.UpdateCurrentStepScore(this.ReplayerScoreManager.CalculateCurrentScore(ReplayerShapeCanvas.undoStates.Count, CurrentReplayerState));
        }
    }

/// <summary>
/// Calcualtes the total score.
/// </summary>
/// <returns>The total score.</returns>
    public int CalcualteTotalScore()
    {
        if(DesignManager.Instance.designLoadReason == DesignManager.DesignLoadReason.matchReplay) 
        {
            int rawTotalScore = this.ReplayerScoreManager.CalculateTotalScore();
            float timeBonus = SocialManager.Instance.proTrainingTimerOnForUser ? this.ReplayerUIManager.GetLearnUI().timerDisplay.TimeRemaining : 0;
            
            this.ReplayerUIManager.UpdateTotalScore(rawTotalScore, lives, timeBonus);
            return _replayerUIManager.GetFinishUI().completeUI.GetScoreAsPercentage();
        }
        return 0;
    }

/// <summary>
/// Timer has finished - run fail conditions
/// </summary>
    public void TimerExpired() 
    {
        if(SocialManager.Instance.proTrainingTimerOnForUser) {
            ShapeManager.Instance.groupingActive = false;
            ShowFinish(true);
        }
    }

/// <summary>
/// Removes one life, refreshes learn match and replays the sequences 
/// </summary>
    public void UseLife()
    {
        lives--;
        GoBackOneStep();
        _replayerUIManager.SetReplayerUIPage(ReplayerUIPage.LearnUI);
        Debug.LogFormat("PRO: UseLife() lives = {0}", lives);
        this.ReplayerUIManager.GetLearnUI().timerDisplay.AddTime(learnStartTime);
        this.ReplayerUIManager.GetLearnUI().timerDisplay.SetTimerPaused(false);
        ShapeManager.Instance.ShowHideEditorSlidePanel(true);
        ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<UIViewport>().bottomRight =  ReferenceManagerSplash.Instance.editorBottomRight;
        ReferenceManagerStart.Instance.shapePanelManager.finishButtonShield.SetActive(true);
        _finished = false;
    }
}
