/*
 * Runs the maze game mode for a voxel design. In the editor it turns the design's item list into
 * voxel colours and spawned marker, portal, zombie and jump objects. In play it spawns the avatar,
 * times the run, records a ghost and reports results. UpdateMazeData is the single rebuild step:
 * placing, removing, resizing and loading all edit design.gameData.items and then call it, so
 * scene objects follow the list. A published run goes through DesignLoaded, StartCameraPan,
 * PanComplete, CreateCountdown and CountdownEnded, then ReachedMazeEnd and CompleteActiveGame,
 * while editor test runs start the timer in StartPlaying; Update advances _timer, samples ghost
 * frames and replays a loaded GhostRun.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PicaVoxel;
using DataModel;
using DarkTonic.MasterAudio;

using SmartLocalization;
using UnityEngine;

/// <summary>
/// Holds scene references and per-run state as fields. Its methods reach the design through
/// ShapeManager.Instance.GetDesign() and the voxel grid through
/// Singleton&lt;World&gt;.Instance.modifyTerrain.voxelObject on every call rather than keeping
/// their own copies.
/// </summary>
public class MazeMaker : MakerGame
{
    [Header("MazeMaker Members")]
    public Color[] gridColours = new Color[2];
    /// <summary>
    /// Picked by a portal pair's itemValue modulo the array length, so tags past the end reuse
    /// colours; with 4 colours, tag 5 gets index 1.
    /// </summary>
    public Color[] portalColours;
    public GameObject gridItemPrefab;
    public Material platformMaterial;
    /// <summary>
    /// Indexed directly: 0 and 1 for the start and end markers, 7 for portals, and the numeric
    /// ItemType value for zombies and jump pickups, so the array order must follow that enum.
    /// </summary>
    public GameObject[] itemPrefabs;
    public Transform itemButtonParent;
    /// <summary>
    /// Filled in Awake from the children of itemButtonParent that carry a UIButtonSelectable;
    /// SelectedItem and DeselectItems restyle every entry.
    /// </summary>
    private List<UIButtonSelectable> _itemButtons;
    public GameObject itemSelectedShields;
    public GameObject boxAddShield;
    public GameObject jumpButton;
    public UITexture jumpIconTexture;
    public GameObject jumpCountCircle;
    public UILabel jumpCountLabel;
    public GameObject jumpCountInfinite;
    public GameObject jumpSpacePrompt;
    /// <summary>
    /// While false, UpdateJumps shows the jump prompt each time a jump count appears; DesignCreated
    /// and DesignLoaded reset it.
    /// </summary>
    public bool usedJumpThisMaze = false;
    public Transform tutorialCameraPanStart;
    public Transform bridgeViewTransform;
    public GameObject titlePanel;
    public UILabel titleNameLabel;
    public UILabel titleAuthorLabel;
    public TweenAlpha titleTween;
    public TweenAlpha authorTween;
    public float panTime = 1.5f;
    public GameObject[] tutorialPanels;
    public GameObject ghostCubes;
    public GameObject endGameTutorialUiPanel;
    public GameObject tutorialPanelOverlays;
    public Color startPositionColour;
    public Color endPositionColour;
    /// <summary>
    /// Scene objects for portals, zombies and jump items, each with the grid cells it covers;
    /// cleared and refilled by UpdateMazeData and searched by cell in the lookup helpers.
    /// </summary>
    private List<ItemObject> _itemObjects = new List<ItemObject>();
    /// <summary>
    /// Subtracted from a marker's position to place the intro camera, which starts at the end
    /// marker minus this offset and moves to the start marker minus this offset.
    /// </summary>
    public Vector3 _panOffset = new Vector3(-9.9f, 6.1f, -10.2f);
    public GameObject startMarkerPrefab, endMarkerPrefab;
    public GameObject endGameUiPanel;
    public UILabel endGameHeaderLabel;
    public UILabel endGameTimerLabel;
    public UILabel endGamePreviousLabel;
    public GameObject confettiParticle;
    /// <summary>
    /// -1 means no test run has finished yet for the design being edited; only editor test runs
    /// update it.
    /// </summary>
    public int bestTimeThisCreation = -1;
    public GameObject keepMakingButton;
    /// <summary>
    /// Created and moved by UpdateMazeData; StartPlaying and ResetPlay aim the avatar from start to
    /// end with them, and StartCameraPan needs both to run the intro pan.
    /// </summary>
    private GameObject _startMarker, _endMarker;
    private UIButtonSelectable _previousModeButton;
    [Header("Control UI")]
    public GameObject TouchControls;
    public GameObject TouchJoystick;
    public GameObject TouchJoystickShield;
    public GameObject needStartHint;
    public GameObject needEndHint;
    public GameObject needTestHint;
    public GameObject needTestShield, testShield;
    public GameObject keyboardHint;
    public GameObject resetButton;
    /// <summary>
    /// True between placing a portal's entrance and its exit; PlaceItem flips it on each portal
    /// placement.
    /// </summary>
    public bool placingPortalExit = false;
    /// <summary>
    /// Tag given to the next portal placed; both ends of a pair share it, and it increases only
    /// after the exit is placed.
    /// </summary>
    public int portalIdx = 0;
    /// <summary>
    /// Gates the timer and ghost code in Update; set by CountdownEnded, by PanComplete in the
    /// tutorial, by StartPlaying for editor tests and by ResetPlay, and cleared when the end is
    /// reached or play is reset.
    /// </summary>
    private bool _counting = false;
    /// <summary>
    /// Seconds since the run started. It also drives the tutorial keyboard hint and is rounded to
    /// milliseconds for scores.
    /// </summary>
    private float _timer = 0;
    private bool movedHero;
    /// <summary>
    /// Seconds between recorded ghost frames; with 0.25, a 10 second run stores about 40 frames
    /// plus the final one added in ReachedMazeEnd.
    /// </summary>
    public float recordDelta = 0.25f;
    private List<DataModel.DataModelGhostFrame> _recordingGhost = new List<DataModel.DataModelGhostFrame>();
    /// <summary>
    /// World positions of lava voxels. Null until CacheLavaLocations runs, and set back to null by
    /// EndPlaying, so each play rescans the grid.
    /// </summary>
    private List<Vector3> _lavaPoints;
    private List<Vector3> _icePoints;
    public GameObject versusPanelPrefab, ghost;
    public Animator ghostAnim;
    public ParticleSystem ghostTrailParticle;
    public string[] ghostLookUids;
    /// <summary>
    /// True only when CountdownEnded found a ghostRun with frames; switches CompleteActiveGame to
    /// the race result panel.
    /// </summary>
    private bool _racing = false;
    /// <summary>
    /// Index of the ghost frame being interpolated toward; frame _ghostFrame - 1 is the one behind
    /// it.
    /// </summary>
    private int _ghostFrame;
    private bool _recording;
    private float _recordTimer;
    /// <summary>
    /// Keeps the ghost's jump animation from restarting on every Update while the same frame
    /// segment plays.
    /// </summary>
    private bool _jumpedThisFrame = false;
    /// <summary>
    /// Set when playback runs past the last ghost frame, meaning the ghost finished before the
    /// player.
    /// </summary>
    private bool _ghostFinished = false;
    public GameObject raceEndGamePanel;
    public UILabel raceHeaderLabel;
    public UILabel[] raceUsernameLabels;
    public UILabel[] raceTimesLabels;
    public UILabel raceDeltaLabel;
    public UILabel raceResultLabel;
    public GhostRun ghostRun;
    /// <summary>
    /// Handle to the DeleteCountdownObject coroutine, so ResetPlay can stop it when it destroys the
    /// countdown object itself.
    /// </summary>
    private Coroutine killCountdown;
    public override void Awake()
    {
        base.Awake();

        // Each child button is wired to SelectedItem with itself as the parameter. EventDelegate
        // finds the method by the string name, so renaming SelectedItem means changing this string
        // too.
        _itemButtons = new List<UIButtonSelectable>();
        foreach (Transform child in itemButtonParent)
        {
            UIButtonSelectable button = child.GetComponent<UIButtonSelectable>();

            if (button != null)
            {
                _itemButtons.Add(button);

                EventDelegate ed = new EventDelegate(this, "SelectedItem");
                ed.parameters[0].value = button;

                button.onClick.Add(ed);
            }
        }

        // Cached because Update drives the ghost animator every frame while racing.
        ghostAnim = ghost.GetComponent<Animator>();
    }

    private void Update()
    {
        // All timed work runs only between a start (CountdownEnded, PanComplete, StartPlaying or
        // ResetPlay) and ReachedMazeEnd or a reset.
        if (_counting)
        {
            _timer += Time.deltaTime;

            // A frame is sampled whenever _recordTimer drops below zero, and SaveGhostFrame then
            // reloads it with recordDelta. Tutorial runs never sample here.
            if (_recording && !tutorial)
            {
                if (_recordTimer < 0)
                {
                    SaveGhostFrame();
                }
                else
                {
                    _recordTimer -= Time.deltaTime;
                }
            }

            // Frames carry timestamps, so the ghost is placed by interpolating between the frame
            // just passed and the next one.
            if (ghostRun != null)
            {
                // Once the index passes the last frame the ghost has finished; the dance plays
                // once because _ghostFinished latches.
                if (_ghostFrame > ghostRun.ghostFrames.Count - 1)
                {
                    if (!_ghostFinished)
                    {
                        _ghostFinished = true;
                        ghostAnim.Play("chickenDance");
                    }
                }
                else
                {
                    // The index moves at most one frame per Update call; while _timer is already
                    // past the next frame's time, InverseLerp clamps t to 1.
                    if (_timer > ghostRun.ghostFrames[_ghostFrame].time)
                    {
                        _jumpedThisFrame = false;
                        _ghostFrame++;
                    }
                    // Index 0 has no previous frame, so nothing is placed until the first advance.
                    // Example: frames at 0.0, 0.25 and 0.5 seconds with _timer at 0.3 give index
                    // 2, duration 0.25, currTime 0.05 and t 0.2.
                    if (_ghostFrame < ghostRun.ghostFrames.Count && _ghostFrame > 0)
                    {
                        DataModel.DataModelGhostFrame prevFrame = ghostRun.ghostFrames[_ghostFrame - 1];

                        float duration = ghostRun.ghostFrames[_ghostFrame].time - prevFrame.time;
                        float currTime = _timer - prevFrame.time;
                        float t = Mathf.InverseLerp(0, duration, currTime);
                        ghost.transform.position = Vector3.Lerp(SerializableVector3ToVector3(prevFrame.points), SerializableVector3ToVector3(ghostRun.ghostFrames[_ghostFrame].points), t);
                        ghost.transform.rotation = Quaternion.Lerp(Quaternion.Euler(SerializableVector3ToVector3(prevFrame.directions)), Quaternion.Euler(SerializableVector3ToVector3(ghostRun.ghostFrames[_ghostFrame].directions)), t);

                        // This velocity is the step between two recorded positions, not a
                        // per-second rate. Falling needs a z step of at least 8 and no hit within
                        // 1 unit along +z for a raycast limited by layer mask 2048.
                        Vector3 vel = SerializableVector3ToVector3(ghostRun.ghostFrames[_ghostFrame].points) - SerializableVector3ToVector3(prevFrame.points);
                        ghostAnim.SetBool("falling", vel.z >= 8 && !Physics.Raycast(ghost.transform.position, new Vector3(0, 0, 2), 1f, 2048));
                        ghostAnim.SetBool("move", vel.magnitude > 0.02f);
                        ghostAnim.SetFloat("vely", vel.magnitude);

                        // The jump flag on the frame behind the ghost plays the jump animation
                        // once per segment; _jumpedThisFrame is cleared whenever the index
                        // advances.
                        if (prevFrame.jump && !_jumpedThisFrame)
                        {
                            ghost.GetComponent<Animator>().Play("jump");
                            _jumpedThisFrame = true;
                        }
                    }
                }
            }
        }

        // Tutorial only: if the hero has not moved after 3 seconds of running timer while input is
        // free, the keyboard hint appears until MovedHero hides it.
        if (tutorial && !cameraLocked && !controlsLocked && !movedHero)
        {
            if (_timer > 3)
            {
                if (!keyboardHint.activeSelf)
                {
                    keyboardHint.SetActive(true);
                }
            }
        }
    }

    /// <summary>
    /// Plain component copies between the serialisable vector used in saved ghost and item data and
    /// Unity's Vector3.
    /// </summary>
    public Vector3 SerializableVector3ToVector3(SerializableVector3 sv3)
    {
        return new Vector3(sv3.x, sv3.y, sv3.z);
    }

    public SerializableVector3 Vector3ToSerializabelVector3(Vector3 v3)
    {
        return new SerializableVector3(v3.x, v3.y, v3.z);
    }

    /// <summary>
    /// Appends the avatar's current position, Euler rotation and run time to the recording buffer
    /// and restarts the sampling interval. Passing jump as true marks the frame, so playback plays
    /// the ghost's jump animation from it.
    /// </summary>
    public void SaveGhostFrame(bool jump = false)
    {
        DataModelGhostFrame frame = new DataModelGhostFrame();
        frame.points = Vector3ToSerializabelVector3(mazeAvatar.transform.position);
        frame.directions = Vector3ToSerializabelVector3(mazeAvatar.transform.rotation.eulerAngles);
        frame.time = _timer;
        frame.jump = jump;
        _recordingGhost.Add(frame);
        _recordTimer = recordDelta;
    }

    /// <summary>
    /// Resets movedHero and _timer so the keyboard hint timing starts fresh, then leaves the paint
    /// tool as the only selected editor tool.
    /// </summary>
    public override void StartTutorial()
    {
        base.StartTutorial();

        movedHero = false;

        _timer = 0;

        tutorialPanelOverlays.SetActive(true);

        ReferenceManagerStart.Instance.selectablePaint.OnClick();
        ReferenceManagerStart.Instance.selectableCamera.ChangeSelection(false);
        ReferenceManagerStart.Instance.selectableAdd.ChangeSelection(false);
        ReferenceManagerStart.Instance.selectableSubtract.ChangeSelection(false);
        ReferenceManagerStart.Instance.selectableBoxAdd.ChangeSelection(false);
        ReferenceManagerStart.Instance.selectableBoxSubtract.ChangeSelection(false);
        ReferenceManagerStart.Instance.selectableBoxPaint.ChangeSelection(false);
        ReferenceManagerStart.Instance.selectableFillPaint.ChangeSelection(false);
        ReferenceManagerStart.Instance.selectableFace.ChangeSelection(false);
    }

    /// <summary>
    /// Prepares a new maze: the simple platform replaces the normal one, the block size slider
    /// returns to 0 and the maze is marked untested. A _maze_in_progress tag with the user's id and
    /// language is added to the design. portalIdx restarts at 0 because the design has no portals
    /// yet.
    /// </summary>
    public override void DesignCreated()
    {
        //specifically for Mazes
        ReferenceManagerEditor.Instance.platformRoot.SetActive(false);
        ReferenceManagerEditor.Instance.simplePlatformObject.SetActive(true);

        hasPressedFinish = false;
        bestTimeThisCreation = -1;

        ((UIProgressBar)ReferenceManagerStart.Instance.blockSizeSlider).Set(0, true);
        ReferenceManagerStart.Instance.SetBlockSize();

        ReferenceManagerStart.Instance.SwitchVoxelPanel(true);

        SetWinnable(false);
        usedJumpThisMaze = false;

        DataModel.DataModelTag mazeCreationTag = new DataModel.DataModelTag();
        mazeCreationTag.text = "_maze_in_progress";
        mazeCreationTag.userID = SocialManager.Instance.m_nUserID;
        mazeCreationTag.languageCode = LanguageManager.Instance.CurrentlyLoadedCulture.languageCode;
        ShapeManager.Instance.GetDesign().tagDatas.Add(mazeCreationTag);
        portalIdx = 0;
    }

    /// <summary>
    /// Makes this maker GameMaker's active game and labels its challenges as maze type.
    /// </summary>
    public override void EnterGame()
    {
        Debug.Log("EnterGame " + name);
        GameMaker.Instance.activeGame = this;
        challengeType = Challenge.ChallengeType.maze;
    }

    /// <summary>
    /// Rebuilds the scene from saved items and caches lava and ice positions, then branches on the
    /// load reason. Playing a published maze starts the intro pan and resets the per-play counters;
    /// any other reason sets up the editor as DesignCreated does and marks the maze untested.
    /// </summary>
    public override void DesignLoaded()
    {
        ReferenceManagerEditor.Instance.platformRoot.SetActive(false);

        avatar.SetActive(false);
        avatar.GetComponent<MazeAvatar>().isLoading = false;

        DesignInfo design = ShapeManager.Instance.GetDesign();

        UpdateMazeData(design.gameData.items, Singleton<World>.Instance.modifyTerrain.voxelObject.GetCurrentFrame());

        CacheLavaLocations();
        CacheIceLocations();

        bestTimeThisCreation = -1;

        if(DesignManager.Instance.designLoadReason == DesignManager.DesignLoadReason.playGame)
        {
            if (!tutorial)
            {
                MasterAudio.PlaySoundAndForget("SlideIn");
            }

            StartCameraPan();

            runsThisPlay = 0;
            sawRatingThisPlay = false;
        }
        else
        {
            hasPressedFinish = false;
            ((UIProgressBar)ReferenceManagerStart.Instance.blockSizeSlider).Set(0, true);
            ReferenceManagerStart.Instance.SetBlockSize();
            ReferenceManagerStart.Instance.SwitchVoxelPanel(true);

            ReferenceManagerEditor.Instance.simplePlatformObject.SetActive(true);

            SetWinnable(false);
        }

        usedJumpThisMaze = false;

        Singleton<World>.Instance.modifyTerrain.SyncUndoItemsToWorld();


        // portalIdx continues after the highest existing pair tag so new pairs never reuse one.
        // Example: portal values 0, 0, 1, 1 give portalIdx 2.
        if (design.gameData.items.Exists(x => x.itemType == ItemType.Portal))
        {
            int biggestPortalTag = design.gameData.items.Where(x => x.itemType == ItemType.Portal).Max(x => x.itemValue);
            portalIdx = biggestPortalTag + 1;
        }

    }

    /// <summary>
    /// Any edit marks the maze untested again, which shows needTestShield.
    /// </summary>
    public override void DesignModified()
    {
        SetWinnable(false);
    }

    /// <summary>
    /// True when any of the six block-material buttons is selected.
    /// </summary>
    public override bool MaterialSelected()
    {
        return ReferenceManagerStart.Instance.addIceBlockButton.isSelected ||
               ReferenceManagerStart.Instance.addLavaBlockButton.isSelected ||
               ReferenceManagerStart.Instance.addGrassBlockButton.isSelected ||
               ReferenceManagerStart.Instance.addBrickBlockButton.isSelected ||
               ReferenceManagerStart.Instance.addStoneBlockButton.isSelected ||
               ReferenceManagerStart.Instance.addWoodBlockButton.isSelected;
    }

    /// <summary>
    /// Restores every item button to the plain circle sprite and unselected colour, then hides both
    /// shields.
    /// </summary>
    public override void DeselectItems()
    {
        foreach (var button in _itemButtons)
        {
            button.transform.GetChild(0).GetComponent<UISprite>().spriteName = "LargerCircle1";
            button.ChangeSelection(false);
            button.UpdateColor(true, true);
        }

        itemSelectedShields.SetActive(false);
        boxAddShield.SetActive(false);
    }

    /// <summary>
    /// Scans every array position of the current frame, with z outermost, and keeps the world
    /// position of each active voxel whose data byte is 252. Cost grows with XSize * YSize * ZSize.
    /// The list feeds GetDistanceToClosestLavaBlock.
    /// </summary>
    private void CacheLavaLocations()
    {
        _lavaPoints = new List<Vector3>();

        for (int z = 0; z < Singleton<World>.Instance.modifyTerrain.voxelObject.GetCurrentFrame().ZSize; z++)
        {
            for (int y = 0; y < Singleton<World>.Instance.modifyTerrain.voxelObject.GetCurrentFrame().YSize; y++)
            {
                for (int x = 0; x < Singleton<World>.Instance.modifyTerrain.voxelObject.GetCurrentFrame().XSize; x++)
                {
                    PicaVoxelPoint index = new PicaVoxelPoint(x, y, z);

                    Voxel? maybeVoxel = Singleton<World>.Instance.modifyTerrain.voxelObject.GetVoxelAtArrayPosition(index, false);

                    if (maybeVoxel.HasValue)
                    {
                        if (maybeVoxel.Value.Active)
                        {
                            if (maybeVoxel.Value.data == 252) //lava colour
                            {
                                _lavaPoints.Add(Singleton<World>.Instance.modifyTerrain.voxelObject.GetCurrentFrame().GetVoxelWorldPosition(index));
                            }
                        }
                    }
                }
            }
        }
    }



    /// <summary>
    /// Same scan as CacheLavaLocations, but for data byte 253, filling _icePoints.
    /// </summary>
    private void CacheIceLocations()
    {
        _icePoints = new List<Vector3>();

        for (int z = 0; z < Singleton<World>.Instance.modifyTerrain.voxelObject.GetCurrentFrame().ZSize; z++)
        {
            for (int y = 0; y < Singleton<World>.Instance.modifyTerrain.voxelObject.GetCurrentFrame().YSize; y++)
            {
                for (int x = 0; x < Singleton<World>.Instance.modifyTerrain.voxelObject.GetCurrentFrame().XSize; x++)
                {
                    PicaVoxelPoint index = new PicaVoxelPoint(x, y, z);

                    Voxel? maybeVoxel = Singleton<World>.Instance.modifyTerrain.voxelObject.GetVoxelAtArrayPosition(index, false);

                    if (maybeVoxel.HasValue)
                    {
                        if (maybeVoxel.Value.Active)
                        {
                            if (maybeVoxel.Value.data == 253) //ice colour
                            {
                                _icePoints.Add(Singleton<World>.Instance.modifyTerrain.voxelObject.GetCurrentFrame().GetVoxelWorldPosition(index));
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Linear search for the smallest distance from the avatar to any cached lava cell. It returns
    /// -1 when the maze has no lava, so a negative result means none, not near.
    /// </summary>
    public float GetDistanceToClosestLavaBlock()
    {
        if(_lavaPoints.Count == 0)
        {
            return -1;
        }

        float distance = Mathf.Infinity;

        for (int i = 0; i < _lavaPoints.Count; i++)
        {
            float dist = Vector3.Distance(mazeAvatar.transform.position, _lavaPoints[i]);
            if (dist < distance)
            {
                distance = dist;
            }
        }

        return distance;
    }

    /// <summary>
    /// Ice counterpart of GetDistanceToClosestLavaBlock, returning -1 in the same way when there is
    /// no ice.
    /// </summary>
    public float GetDistanceToClosestIceBlock()
    {
        if (_icePoints.Count == 0)
        {
            return -1;
        }

        float distance = Mathf.Infinity;

        for (int i = 0; i < _icePoints.Count; i++)
        {
            float dist = Vector3.Distance(mazeAvatar.transform.position, _icePoints[i]);
            if (dist < distance)
            {
                distance = dist;
            }
        }

        return distance;
    }

    /// <summary>
    /// Reads the avatar's jump count. -1 shows the rainbow icon and the infinite marker, a positive
    /// count shows the yellow icon and the number, and 0 hides the button. The button pops in with
    /// a bounce only when it was hidden, while the count circle bounces on every update. ResetPlay
    /// sets jumps to 0 and calls this to hide the button.
    /// </summary>
    public void UpdateJumps()
    {
        int numJumps = avatar.GetComponent<MazeAvatar>().jumps;
        if (numJumps > 0 || numJumps == -1)
        {
            string textureName = numJumps == -1 ? "Rainbow Spring_84px" : "Yellow Spring_84px";
            // Textures load by path from a Resources folder, so these names must match the asset
            // names exactly.
            jumpIconTexture.mainTexture = Resources.Load("GameMaker/MazeMaker/" + textureName) as Texture2D;
            if (!jumpButton.activeSelf)
            {
                jumpButton.transform.localScale = Vector3.zero;
                jumpButton.SetActive(true);
                iTween.ScaleTo(jumpButton, iTween.Hash("scale", Vector3.one, "time", 0.5f, "easetype", "easeOutBounce"));
            }
            jumpCountInfinite.SetActive(numJumps == -1);
            jumpCountLabel.gameObject.SetActive(numJumps > 0);
            jumpCountCircle.transform.localScale = Vector3.one * 0.85f;
            jumpCountLabel.text = numJumps.ToString();
            iTween.ScaleTo(jumpCountCircle, iTween.Hash("scale", Vector3.one, "time", 0.35f, "easetype", "easeOutBounce"));
            if (!usedJumpThisMaze)
            {
                jumpSpacePrompt.SetActive(true);
            }
        }
        else if (numJumps == 0 && jumpButton.activeSelf)
        {
            jumpButton.SetActive(false);
        }
    }

    /// <summary>
    /// Marks only the clicked button with the dashed circle and clears the palette buttons. The
    /// shields go up unless the clicked button is one of the six block-material buttons.
    /// </summary>
    public void SelectedItem(UIButtonSelectable selected)
    {
        foreach (var button in _itemButtons)
        {
            button.transform.GetChild(0).GetComponent<UISprite>().spriteName = (button == selected) ? "dashed_circle" : "LargerCircle1";
            button.ChangeSelection(selected == button);
            button.UpdateColor(true, true);
        }
        ReferenceManagerStart.Instance.DeselectPaletteButtons();
        itemSelectedShields.SetActive(selected != ReferenceManagerStart.Instance.addLavaBlockButton && selected != ReferenceManagerStart.Instance.addIceBlockButton && selected != ReferenceManagerStart.Instance.addGrassBlockButton && selected != ReferenceManagerStart.Instance.addBrickBlockButton && selected != ReferenceManagerStart.Instance.addStoneBlockButton && selected != ReferenceManagerStart.Instance.addWoodBlockButton);
        boxAddShield.SetActive(selected != ReferenceManagerStart.Instance.addLavaBlockButton && selected != ReferenceManagerStart.Instance.addIceBlockButton && selected != ReferenceManagerStart.Instance.addGrassBlockButton && selected != ReferenceManagerStart.Instance.addBrickBlockButton && selected != ReferenceManagerStart.Instance.addStoneBlockButton && selected != ReferenceManagerStart.Instance.addWoodBlockButton);
        // && binds tighter than ||, so this reads: a listed tool or the start or end button is
        // selected, or a non-block item is chosen while box add is selected. In either case the
        // single add tool becomes the only selected tool.
        if ((ReferenceManagerStart.Instance.selectableBoxPaint.isSelected || ReferenceManagerStart.Instance.selectableFillPaint.isSelected || ReferenceManagerStart.Instance.selectablePaint.isSelected || ReferenceManagerStart.Instance.selectableFace.isSelected || ReferenceManagerStart.Instance.selectableCamera.isSelected || ReferenceManagerStart.Instance.addStartPointButton.isSelected || ReferenceManagerStart.Instance.addEndPointButton.isSelected) ||
            (selected != ReferenceManagerStart.Instance.addLavaBlockButton && selected != ReferenceManagerStart.Instance.addIceBlockButton && selected != ReferenceManagerStart.Instance.addGrassBlockButton && selected != ReferenceManagerStart.Instance.addBrickBlockButton && selected != ReferenceManagerStart.Instance.addStoneBlockButton && selected != ReferenceManagerStart.Instance.addWoodBlockButton) &&
                 ReferenceManagerStart.Instance.selectableBoxAdd.isSelected)
        {
            ReferenceManagerStart.Instance.selectableAdd.OnClick();
            ReferenceManagerStart.Instance.selectableCamera.ChangeSelection(false);
            ReferenceManagerStart.Instance.selectableSubtract.ChangeSelection(false);
            ReferenceManagerStart.Instance.selectablePaint.ChangeSelection(false);
            ReferenceManagerStart.Instance.selectableBoxAdd.ChangeSelection(false);
            ReferenceManagerStart.Instance.selectableBoxSubtract.ChangeSelection(false);
            ReferenceManagerStart.Instance.selectableBoxPaint.ChangeSelection(false);
            ReferenceManagerStart.Instance.selectableFillPaint.ChangeSelection(false);
            ReferenceManagerStart.Instance.selectableFace.ChangeSelection(false);
        }
    }

    /// <summary>
    /// In the tutorial, records the first movement so Update stops showing the keyboard hint, and
    /// hides the hint now.
    /// </summary>
    public void MovedHero()
    {
        if (tutorial)
        {
            movedHero = true;
            keyboardHint.SetActive(false);
        }
    }

    /// <summary>
    /// Locks controls and, outside the tutorial, shows the maze title and author from the selected
    /// game. With both markers present, the camera starts at the end marker looking at it and,
    /// after 1 second, moves over panTime seconds to the start marker, then iTween calls
    /// PanComplete. Without both markers, PanComplete runs straight away.
    /// </summary>
    private void StartCameraPan()
    {
        controlsLocked = true;

        if (!tutorial)
        {
            string title = GameBrowser.Instance.GetSelectedGame().title;
            // Arabic titles are reshaped before display, and for an Arabic UI the author line puts
            // the localized label after the name.
            if (ArabicSupport.ArabicFixer.HasArabicCharacters(title))
            {
                title = ArabicSupport.ArabicFixer.Fix(title, true);
            }

            titleNameLabel.text = title;

            if (ArabicSupport.ArabicFixer.IsCurrentLanguageArabic)
            {
                titleAuthorLabel.text = GameBrowser.Instance.GetSelectedGame().authorName + " " + LanguageManager.Instance.GetTextValue("DetailsPanel1");
            }
            else
            {
                titleAuthorLabel.text = LanguageManager.Instance.GetTextValue("DetailsPanel1") + " " + GameBrowser.Instance.GetSelectedGame().authorName;
            }

      

            titlePanel.SetActive(true);
            titleTween.ResetToBeginning();
            titleTween.PlayForward();
            authorTween.ResetToBeginning();
            authorTween.PlayForward();
        }

        if(_endMarker != null && _startMarker != null)
        {
            MasterAudio.PlaySoundAndForget("MazeReveal", 1, null, 0.5f);
            CameraFader.Instance.FadeBackIn(0.5f);
            ReferenceManagerSplash.Instance.editorShapesCamera.transform.position = _endMarker.transform.position - _panOffset;
            ReferenceManagerSplash.Instance.editorShapesCamera.transform.LookAt(_endMarker.transform.position, Vector3.back);

            Vector3 targetPanPos = _startMarker.transform.position - _panOffset;
            iTween.MoveTo(ReferenceManagerSplash.Instance.editorShapesCamera.gameObject, iTween.Hash("position", targetPanPos, "time", panTime, "delay", 1f, "easetype", "easeInOutQuad", "oncomplete", "PanComplete", "oncompletetarget", gameObject));
        }
        else
        {
            PanComplete();
        }

    }

    /// <summary>
    /// Hides the title, unlocks controls and switches GameMaker to Playing. The tutorial starts
    /// timing at once. Otherwise the reset button is hidden and the countdown sound starts, with
    /// CreateCountdown half a second later and CountdownEnded three seconds after that.
    /// </summary>
    private void PanComplete()
    {
        titlePanel.SetActive(false);
        controlsLocked = false;
        GameMaker.Instance.SetState(GameState.Playing);
        if (tutorial)
        {
            _timer = 0;
            _counting = true;
        }
        else
        {
            resetButton.SetActive(false);
            isCountdownActive = true;
            MasterAudio.PlaySound("CountdownFull");
            // Invoked by name; LeftEditor cancels CreateCountdown and CountdownEnded by the same
            // names.
            Invoke("CreateCountdown", 0.5f);
        }
    }

    /// <summary>
    /// Starts the timed run: the timer and ghost index go to zero and recording begins. Racing
    /// turns on only when a ghostRun with at least one frame is loaded. The countdown object is
    /// removed later by DeleteCountdownObject.
    /// </summary>
    public void CountdownEnded()
    {
        _timer = 0;
        _ghostFrame = 0;
        _counting = true;
        _recording = true;
        _racing = (ghostRun != null && ghostRun.ghostFrames.Count > 0);
        ghost.SetActive(_racing);
        if (_racing)
        {
            ghostAnim.SetBool("in3d", true);
        }
        _ghostFinished = false;
        isCountdownActive = false;
        resetButton.SetActive(true);

        killCountdown = StartCoroutine(DeleteCountdownObject());
    }

    /// <summary>
    /// Waits for the countdown particle system's start delay, read at time 0 of its curve, plus its
    /// duration, then destroys the object. The second null check covers ResetPlay or LeftEditor
    /// destroying it during the wait.
    /// </summary>
    public IEnumerator DeleteCountdownObject()
    {
        if (ReferenceManagerStart.Instance.toonCountdownObject != null)
        {
            ParticleSystem ps = ReferenceManagerStart.Instance.toonCountdownObject.GetComponent<ParticleSystem>();

            yield return new WaitForSeconds(ps.main.startDelay.Evaluate(0) + ps.main.duration);

            if(ReferenceManagerStart.Instance.toonCountdownObject != null)
            {
                Destroy(ReferenceManagerStart.Instance.toonCountdownObject);
            }

            killCountdown = null;
        }


    }

    /// <summary>
    /// Advances tutorialStep and applies that step's UI. Step 1 disables game triggers, locks
    /// controls and shows panel 0. Step 2 flies the camera to bridgeViewTransform, and
    /// ZoomedToBridge then shows panel 1. Step 3 swaps to panel 2 and locks the camera, step 4 adds
    /// panel 3, and step 5 replaces panels 2 and 3 with panel 4. Any other step number only
    /// increments.
    /// </summary>
    public override void ProgressTutorial()
    {
        tutorialStep++;

        Debug.Log("ProgressTutorial, now at step " + tutorialStep);

        if (tutorialStep == 1){
            foreach (var trigger in gameTriggers)
            {
                trigger.gameObject.SetActive(false);
            }

            resetButton.SetActive(false);
            controlsLocked = true;
            testShield.SetActive(true);
            avatar.GetComponent<MazeAvatar>().ResetAnim();
            tutorialPanels[0].SetActive(true);
        }
        else if (tutorialStep == 2)
        {
            tutorialPanels[0].SetActive(false);
            controlsLocked = true;
            // Both tweens target the same transform; ZoomedToBridge runs when the 2 second move
            // ends, after the 1.5 second rotation has finished.
            iTween.MoveTo(ReferenceManagerSplash.Instance.editorShapesCamera.gameObject, iTween.Hash("position", bridgeViewTransform, "time", 2, "easetype", "easeInOutCubic", "oncomplete", "ZoomedToBridge", "oncompletetarget", gameObject));
            iTween.RotateTo(ReferenceManagerSplash.Instance.editorShapesCamera.gameObject, iTween.Hash("rotation", bridgeViewTransform, "time", 1.5f, "easetype", "easeInOutCubic"));
        }
        else if (tutorialStep == 3)
        {
            testShield.SetActive(false);
            tutorialPanels[1].SetActive(false);
            tutorialPanels[2].SetActive(true);
            cameraLocked = true;
        }
        else if (tutorialStep == 4)
        {
            tutorialPanels[3].SetActive(true);
        }
        else if (tutorialStep == 5)
        {
            tutorialPanels[2].SetActive(false);
            tutorialPanels[3].SetActive(false);
            tutorialPanels[4].SetActive(true);
        }
    }

    /// <summary>
    /// iTween callback: unlocks controls, has CameraOrbit update its internal values from the
    /// camera's new pose and shows the ghost cubes. Panel 1 appears only if the tutorial is still
    /// on step 2.
    /// </summary>
    private void ZoomedToBridge()
    {
        controlsLocked = false;
        ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<CameraOrbit>().UpdateInternalValues(false);
        ghostCubes.SetActive(true);

        if (tutorialStep == 2)
        {
            tutorialPanels[1].SetActive(true);
        }
    }

    /// <summary>
    /// Checks in turn for a design, a voxel design type, game data with an item list and a loaded
    /// voxel frame. The first one missing is logged, and the method returns without changing the
    /// scene. Only when all are present does it rebuild through UpdateMazeData.
    /// </summary>
    public override void UpdateItems()
    {
        DesignInfo design = ShapeManager.Instance.GetDesign();

        if(design == null)
        {
            Debug.LogError("Attempting to load MazeMaker items on a null design.");
            return;
        }

        if(design.designType != EnuDesignType.Voxel)
        {
            Debug.LogError("Attempting to load MazeMaker items on a " + design.designType + " design: " + design.globalUID);
            return;
        }

        if(design.gameData == null || design.gameData.items == null)
        {
            Debug.LogError("Attempting to load MazeMaker items with no gamedata");
            return;
        }

        if(Singleton<World>.Instance.modifyTerrain == null || Singleton<World>.Instance.modifyTerrain.voxelObject == null || Singleton<World>.Instance.modifyTerrain.voxelObject.GetCurrentFrame() == null)
        {
            Debug.LogError("Attempting to load MazeMaker items with no blocker data loaded");
            return;
        }

        UpdateMazeData(design.gameData.items, Singleton<World>.Instance.modifyTerrain.voxelObject.GetCurrentFrame());
    }

    /// <summary>
    /// Ends the run: stops timing and recording and hides the jump button. Tutorial runs show the
    /// tutorial end panel. Other runs round the time to milliseconds (12.3456 s gives 12346), score
    /// it and save the ghost.
    /// </summary>
    public void ReachedMazeEnd()
    {
        if (_recording)
        {
            //make sure we get that last frame recorded
            SaveGhostFrame();
        }

        _counting = false;

        // Captures whether this run was recording before the flag is cleared, so a second call
        // does not save the ghost again.
        bool oneMoreGhost = _recording;
        _recording = false;

        jumpButton.SetActive(false);

        if (tutorial)
        {
            resetButton.SetActive(false);
            endGameTutorialUiPanel.SetActive(true);
        }
        else
        {
            int timeMilliseconds = Mathf.RoundToInt(_timer * 1000);
            CompleteActiveGame(timeMilliseconds);

            resetButton.SetActive(false);
            ReferenceManagerStart.Instance.gameBackToEditButton.SetActive(false);

            if (oneMoreGhost)
            {
                SaveGhost();
            }

            // The ghost has not reached its last frame, so the player won the race and the ghost
            // plays the defeated animation.
            if (ghostRun != null && !_ghostFinished)
            {
                ghostAnim.Play("defeated");
            }
        }
    }

    /// <summary>
    /// Wraps the recorded frames in a GhostRun keyed by the active challenge id, saves it, then
    /// empties the buffer for the next run.
    /// </summary>
    private void SaveGhost()
    {
        GhostRun ghost = new GhostRun(_recordingGhost, ChallengeManager.Instance.activeChallenge.id);
        ghost.Save();
        _recordingGhost.Clear();

        Debug.Log("saved ghost with " + ghost.ghostFrames.Count + " frames");
    }

    /// <summary>
    /// Builds the end-of-run text. Playing a published maze compares the run with the challenge's
    /// bestScore, where -1 means no earlier finish. A new best updates the local leaderboard copy
    /// and the server; otherwise the run is reported without the best flag. Editing tracks only
    /// bestTimeThisCreation. The race panel or the timer panel follows, then the fanfare.
    /// </summary>
    public void CompleteActiveGame(int milliseconds)
    {
        LanguageManager lm = LanguageManager.Instance;
        if (DesignManager.Instance.designLoadReason == DesignManager.DesignLoadReason.playGame)
        {
            // Example: with a best of 12000, a run of 11500 takes this branch with
            // previousHighScore 12000, and a run of 12500 goes to the else branch.
            if (ChallengeManager.Instance.activeChallenge.bestScore == -1 || milliseconds < ChallengeManager.Instance.activeChallenge.bestScore)
            {
                bool isFirstHighestScore = (ChallengeManager.Instance.activeChallenge.bestScore == -1);
                int previousHighScore = 0;
                if (!isFirstHighestScore)
                {
                    previousHighScore = ChallengeManager.Instance.activeChallenge.bestScore;
                }

                //new highest score
                ChallengeManager.Instance.activeChallenge.bestScore = milliseconds;

                SocialManager.Instance.UpdateUserChallenge("", "complete", ChallengeManager.Instance.activeChallenge.id, null, milliseconds, true, true);

                //find if we have a best time
                //if we do update it, if not, replace the slowest time on the leadboard (the fifth one)
                bool hasBestTime = false;

                // Leaderboard entries can be null. An existing entry with the user's name is
                // overwritten with the new time. Otherwise a ranking below 6 replaces slot 4, the
                // fifth entry.
                for(int i = 0; i < ChallengeManager.Instance.activeChallenge.bestScores.Length; i++)
                {
                    BestScore currBestScore = ChallengeManager.Instance.activeChallenge.bestScores[i];
                    if(currBestScore != null && currBestScore.username == SocialManager.Instance.m_sUsername)
                    {
                        currBestScore.score = milliseconds;
                        hasBestTime = true;
                        break;
                    }
                }

                if (!hasBestTime)
                {
                    if (ChallengeManager.Instance.activeChallenge.GetTimeRanking(milliseconds) < 6)
                    {
                        ChallengeManager.Instance.activeChallenge.bestScores[4] = new BestScore(SocialManager.Instance.m_sUsername, milliseconds);

                        hasBestTime = true;

                    }
                }

                if (hasBestTime)
                {
                    // Re-sorts ascending by time, with null entries pushed last through
                    // float.MaxValue, so the replaced slot moves to its place.
                    ChallengeManager.Instance.activeChallenge.bestScores = ChallengeManager.Instance.activeChallenge.bestScores.OrderBy(x => (x != null ? x.score : float.MaxValue)).ToArray();
                }

                // rank -1 means the user is not on the leaderboard and gets the personal-best
                // text; 0 is the top spot and shows confetti.
                int rank = ChallengeManager.Instance.activeChallenge.GetUserRank(SocialManager.Instance.m_sUsername);
                confettiParticle.SetActive(rank == 0);

            
                if (rank != -1)
                {
                    if (rank == 0)
                    {
                        endGameHeaderLabel.text = lm.GetTextValue("MazeManiaEndWorldRecord");
                        endGamePreviousLabel.text = lm.GetTextValue("MazeManiaEndSubWorldRecord");
                        endGameHeaderLabel.color = new Color(253f / 255f, 190f / 255f, 56f / 255f);
                        MasterAudio.PlaySoundAndForget(mazeAvatar.GetComponent<Hero>().voiceName + "FinishBest", 1, null, 0.8f);

                        // The task counts only when the player is not the maze's author.
                        if (ChallengeManager.Instance.activeChallenge.authorId != SocialManager.Instance.m_nUserID)
                        {
                            TODOList.Instance.DidTask(TODOList.Objective.MazeWorldRecord);
                        }
                    }
                    else
                    {
                        // Rank is zero-based, so 1 shows 2ND, 2 shows 3RD, and 3 or 4 show 4TH or
                        // 5TH; rank 0 is handled above.
                        endGameHeaderLabel.text = lm.GetTextValue("MazeManiaEndPlaced").Replace("<arg>", (rank + 1).ToString() + (rank + 1 == 2 ? "ND" : (rank + 1 == 3 ? "RD" : "TH")));
                        endGamePreviousLabel.text = lm.GetTextValue("MazeManiaEndSubPlaced");

                        endGameHeaderLabel.color = new Color(242f / 255f, 123f / 255f, 125f / 255f);

                        MasterAudio.PlaySoundAndForget(mazeAvatar.GetComponent<Hero>().voiceName + "FinishBest", 1, null, 0.8f);

                        if (ChallengeManager.Instance.activeChallenge.authorId != SocialManager.Instance.m_nUserID)
                        {
                            TODOList.Instance.DidTask(TODOList.Objective.MazeTop5);
                        }
                    }
                }
                else
                {
                    endGameHeaderLabel.text = lm.GetTextValue("MazeManiaEndPersonalBest");
                    endGameHeaderLabel.color = new Color(130f / 255f, 188f / 255f, 0f / 255f);

                    // There is no earlier time to show when this was the first finish.
                    if (isFirstHighestScore)
                    {
                        endGamePreviousLabel.text = "";
                    }
                    else
                    {
                        if (ArabicSupport.ArabicFixer.IsCurrentLanguageArabic)
                        {
                            endGamePreviousLabel.text = GameBrowser.Instance.FormatMilliseconds(previousHighScore) + " " + lm.GetTextValue("MazeManiaEndSubPreviousBest");
                        }
                        else
                        {
                            endGamePreviousLabel.text = lm.GetTextValue("MazeManiaEndSubPreviousBest") + " " + GameBrowser.Instance.FormatMilliseconds(previousHighScore);
                        }
                    }

                    MasterAudio.PlaySoundAndForget(mazeAvatar.GetComponent<Hero>().voiceName + "FinishBest", 1, null, 0.8f);
                }

                // Refreshes the browser's time section only when it still shows this challenge.
                if (GameBrowser.Instance.GetSelectedGame().id == ChallengeManager.Instance.activeChallenge.id)
                {
                    GameBrowser.Instance.UpdateSelectedTimeSection(ChallengeManager.Instance.activeChallenge);
                }
            }
            else
            {
                endGameHeaderLabel.text = lm.GetTextValue("MazeManiaEndYourTime");
                if (ArabicSupport.ArabicFixer.IsCurrentLanguageArabic)
                {
                    endGamePreviousLabel.text = GameBrowser.Instance.FormatMilliseconds(ChallengeManager.Instance.activeChallenge.bestScore) + " " + lm.GetTextValue("MazeManiaEndSubYourBest");
                }
                else
                {
                    endGamePreviousLabel.text = lm.GetTextValue("MazeManiaEndSubYourBest") + " " + GameBrowser.Instance.FormatMilliseconds(ChallengeManager.Instance.activeChallenge.bestScore);
                }

                endGameHeaderLabel.color = new Color(0, 173f / 255f, 168f / 255f);

                // Reports the completion with the new-best flag false.
                SocialManager.Instance.UpdateUserChallenge("", "complete", ChallengeManager.Instance.activeChallenge.id, null, milliseconds, false, true);

                MasterAudio.PlaySoundAndForget(mazeAvatar.GetComponent<Hero>().voiceName + "Finish", 1, null, 0.8f);
            }

            keepMakingButton.SetActive(false);
        }
        else
        {
            // Editor tests keep the fastest time for this design; runs of 9000 then 9500 leave
            // 9000 shown as the best.
            if (bestTimeThisCreation == -1 || milliseconds < bestTimeThisCreation)
            {
                bestTimeThisCreation = milliseconds;
            }

            endGameHeaderLabel.text = lm.GetTextValue("MazeManiaEndYourTime");

            if (bestTimeThisCreation != -1)
            {
                if (ArabicSupport.ArabicFixer.IsCurrentLanguageArabic)
                {
                    endGamePreviousLabel.text = GameBrowser.Instance.FormatMilliseconds(bestTimeThisCreation) + " " + lm.GetTextValue("MazeManiaEndSubYourBest");
                }
                else
                {
                    endGamePreviousLabel.text = lm.GetTextValue("MazeManiaEndSubYourBest") + " " + GameBrowser.Instance.FormatMilliseconds(bestTimeThisCreation);
                }
            }
            else
            {
                endGamePreviousLabel.text = "";
            }

            endGameHeaderLabel.color = new Color(0, 173f / 255f, 168f / 255f);
            keepMakingButton.SetActive(true);

            MasterAudio.PlaySoundAndForget(mazeAvatar.GetComponent<Hero>().voiceName + "FinishNormal");
        }

        // _ghostFinished true means the ghost reached its last frame first, so the player's time
        // turns red and the ghost's lime. The ghost's total is its last frame time in
        // milliseconds, and the delta is the absolute difference: 11500 against 12000 shows 500.
        if (_racing)
        {
            raceUsernameLabels[0].text = SocialManager.Instance.m_sUsername;
            raceUsernameLabels[1].text = ghost.GetComponent<MECharacter>().username;

            raceTimesLabels[0].text = GameBrowser.Instance.FormatMilliseconds(milliseconds);
            raceTimesLabels[0].color = (_ghostFinished) ? Colours.Instance.warmRed : Colours.Instance.lime;
            int ghostTotal = Mathf.RoundToInt(ghostRun.ghostFrames[ghostRun.ghostFrames.Count - 1].time * 1000f);
            raceTimesLabels[1].text = GameBrowser.Instance.FormatMilliseconds(ghostTotal);
            raceTimesLabels[1].color = (_ghostFinished) ? Colours.Instance.lime : Colours.Instance.warmRed;

            int delta = Mathf.Abs(milliseconds - ghostTotal);

            raceDeltaLabel.text = GameBrowser.Instance.FormatMilliseconds(delta);
            raceDeltaLabel.color = (_ghostFinished) ? Colours.Instance.warmRed : Colours.Instance.lime;

            raceResultLabel.text = (_ghostFinished) ? "You lost by: " : "You won by: ";
            raceHeaderLabel.text = (_ghostFinished) ? "You lost!" : "You won!";

            raceEndGamePanel.SetActive(true);
        }
        else
        {
            endGameTimerLabel.text = GameBrowser.Instance.FormatMilliseconds(milliseconds);
            endGameUiPanel.SetActive(true);
        }

        MasterAudio.PlaySoundAndForget("MazeFinishFanfare", 1, null, 0.88f);
    }

    /// <summary>
    /// A restart during a timed play run first reports the partial time to the server with the
    /// completion flags false. It then unlocks the camera, hides the end panels and calls
    /// ResetPlay(true), which respawns the avatar and starts a new countdown or timer.
    /// </summary>
    public void RestartMaze()
    {
        if (DesignManager.Instance.designLoadReason == DesignManager.DesignLoadReason.playGame && _counting && ChallengeManager.Instance.activeChallenge != null)
        {
            int timeMilliseconds = Mathf.RoundToInt(_timer * 1000);
            SocialManager.Instance.UpdateUserChallenge("", "", ChallengeManager.Instance.activeChallenge.id, null, timeMilliseconds, false, false);
        }

        GameMaker.Instance.activeGame.cameraLocked = false;

        if(DesignManager.Instance.designLoadReason != DesignManager.DesignLoadReason.playGame)
        {
            ReferenceManagerStart.Instance.gameBackToEditButton.SetActive(true);
        }

        endGameUiPanel.SetActive(false);
        raceEndGamePanel.SetActive(false);
        resetButton.SetActive(false);
        ResetPlay(true);
    }

    /// <summary>
    /// Snapshots the editor camera's position, rotation and field of view; CloseEndGameUi restores
    /// them before saving the design's metadata.
    /// </summary>
    public override void EditorFinishButtonPressed()
    {
        snapCameraPosition = ReferenceManagerSplash.Instance.editorShapesCamera.transform.position;
        snapCameraRotation = ReferenceManagerSplash.Instance.editorShapesCamera.transform.rotation;
        snapCameraFov = ReferenceManagerSplash.Instance.editorShapesCamera.fieldOfView;

        CloseEndGameUi();
    }

    /// <summary>
    /// Tutorial: records locally and on the server that the user has made a maze. Playing a
    /// published maze: shows the rating panel and stays in the game. Otherwise: forces the Inactive
    /// state if still Playing, saves shared metadata with the restored camera pose when editing a
    /// non-tutorial maze, and leaves the editor.
    /// </summary>
    public void CloseEndGameUi()
    {
        if (tutorial)
        {
            endGameTutorialUiPanel.SetActive(false);
            GameBrowser.Instance.hasMadeMaze = true;
            SocialManager.Instance.localUserInfo.hasMadeMaze = true;
            SocialManager.Instance.localUserInfo.Save();
            SocialManager.Instance.AddUserCompletionByName("has_made_maze", "", HandleSocialEvents.Instance.gameObject);
        }
        else
        {
       
            endGameUiPanel.SetActive(false);
            raceEndGamePanel.SetActive(false);
            hasPressedFinish = true;
        }

        if (!tutorial && DesignManager.Instance.designLoadReason == DesignManager.DesignLoadReason.playGame)
        {
            GameMaker.Instance.ShowRateGamePanel();
            sawRatingThisPlay = true;
        }
        else
        {
            if (GameMaker.Instance.gameState == GameState.Playing)
            {
                //just in case it's not reset yet
                GameMaker.Instance.SetState(GameState.Inactive);
            }

            bool savePuzzle = (!tutorial && DesignManager.Instance.designLoadReason != DesignManager.DesignLoadReason.playGame);

            if (savePuzzle)
            {
                DesignInfo design = ShapeManager.Instance.GetDesign();

                if (design != null)
                {
                    ReferenceManagerSplash.Instance.editorShapesCamera.transform.position = snapCameraPosition;
                    ReferenceManagerSplash.Instance.editorShapesCamera.transform.rotation = snapCameraRotation;
                    ReferenceManagerSplash.Instance.editorShapesCamera.fieldOfView = snapCameraFov;
                    ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<CameraOrbit>().UpdateInternalValues(false);
                    design.isShared = true;
                    // lastChange holds DateTime ticks, which are 100-nanosecond units of local
                    // time.
                    design.lastChange = System.DateTime.Now.Ticks;
                    design.SaveMetadata(true);
                }
            }

            DesignManager.Instance.LeaveEditor(false, false, false, false, null, false, savePuzzle);
        }
    }

    /// <summary>
    /// Removes every item with ignoreData set, so voxel colours stay as they are, and marks the
    /// maze untested.
    /// </summary>
    public override void DesignCleared()
    {
        RemoveAllItems(ShapeManager.Instance.GetDesign(), true);
        SetWinnable(false);
    }

    /// <summary>
    /// Maps the first selected placement button, in this order, to its ItemType value; returns -1
    /// when none is selected.
    /// </summary>
    public override int GetPlacingItemType()
    {
        if (ReferenceManagerStart.Instance.addStartPointButton.isSelected)
        {
            return (int)ItemType.StartPoint;
        }
        else if (ReferenceManagerStart.Instance.addEndPointButton.isSelected)
        {
            return (int)ItemType.EndPoint;
        }
        else if (ReferenceManagerStart.Instance.addIceBlockButton.isSelected)
        {
            return (int)ItemType.Ice;
        }
        else if (ReferenceManagerStart.Instance.addLavaBlockButton.isSelected)
        {
            return (int)ItemType.Lava;
        }

        else if (ReferenceManagerStart.Instance.addGrassBlockButton.isSelected)
        {
            return (int)ItemType.Grass;
        }
        else if (ReferenceManagerStart.Instance.addBrickBlockButton.isSelected)
        {
            return (int)ItemType.Brick;
        }
        else if (ReferenceManagerStart.Instance.addStoneBlockButton.isSelected)
        {
            return (int)ItemType.Stone;
        }
        else if (ReferenceManagerStart.Instance.addWoodBlockButton.isSelected)
        {
            return (int)ItemType.Wood;
        }

        else if (ReferenceManagerStart.Instance.addSingleJumpButton.isSelected)
        {
            return (int)ItemType.SingleJump;
        }
        else if (ReferenceManagerStart.Instance.addInfiniteJumpButton.isSelected)
        {
            return (int)ItemType.InfiniteJump;
        }
        else if (ReferenceManagerStart.Instance.addZombieBlockButton.isSelected)
        {
            return (int)ItemType.Zombie;
        }
        else if (ReferenceManagerStart.Instance.addPortalBlockButton.isSelected)
        {
            return (int)ItemType.Portal;
        }
        
        return -1;
    }

    /// <summary>
    /// Rebuilds the maze's scene state from the item list. It destroys the markers and item
    /// objects, then handles each item: start and end cells are painted in their marker colours,
    /// portal, zombie and jump objects are spawned, and block materials are written into the voxel
    /// data. It finishes by rebuilding chunk meshes, reapplying textures and marking the maze
    /// untested, so every caller makes the maze need testing again.
    /// </summary>
    public void UpdateMazeData(List<DataModel.Item> items, PicaVoxel.Frame frame)
    {
        DestroyImmediate(_startMarker);
        DestroyImmediate(_endMarker);

        foreach (var itemObject in _itemObjects)
        {
            DestroyImmediate(itemObject.itemObj);
        }
        _itemObjects.Clear();


        foreach (var item in items)
        {
            PicaVoxelPoint point = ToPicaVoxelPoint(item.itemPosition);
            Vector3 worldPos = Singleton<World>.Instance.modifyTerrain.voxelObject.GetVoxelWorldPosition(point.X, point.Y, point.Z);
            if (item.itemType == ItemType.StartPoint || item.itemType == ItemType.EndPoint)
            {
                // The user's selected colour is saved before SelectColour and restored afterwards,
                // so the palette selection stays as it was.
                int prevColor = VoxelPersistance.SelectedColor;
                int data = Singleton<World>.Instance.modifyTerrain.SelectColour((item.itemType == ItemType.StartPoint) ? (Color32)startPositionColour : (Color32)endPositionColour, (byte)0, (byte)0, true);
                Singleton<World>.Instance.modifyTerrain.voxelObject.SetVoxelAtArrayPosition(point, new Voxel { data = (byte)data }, true);
                VoxelPersistance.SelectedColor = prevColor;

                if (item.itemType == ItemType.StartPoint)
                {
                    // DestroyImmediate above makes the old marker compare equal to null, so a new
                    // one is made on every rebuild; the move branch applies only when the list
                    // holds a second start point.
                    if (_startMarker == null)
                    {
                        // Markers sit half a unit along -z from the cell centre, and the child
                        // makes one full turn about y every 5 seconds, looping.
                        _startMarker = Instantiate(itemPrefabs[0], worldPos - Vector3.forward * 0.5f, startMarkerPrefab.transform.rotation);
                        iTween.RotateBy(_startMarker.transform.GetChild(0).gameObject, iTween.Hash("y", -1, "time", 5f, "easetype", "linear", "looptype", "loop"));
                    }
                    else
                    {
                        _startMarker.transform.position = worldPos - Vector3.forward * 0.5f;
                    }
                }
                else if (item.itemType == ItemType.EndPoint)
                {
                    if (_endMarker == null)
                    {
                        _endMarker = Instantiate(itemPrefabs[1], worldPos - Vector3.forward * 0.5f, endMarkerPrefab.transform.rotation);
                        iTween.RotateBy(_endMarker.transform.GetChild(0).gameObject, iTween.Hash("y", -1, "time", 5f, "easetype", "linear", "looptype", "loop"));
                        // The end marker gets a BoxCollider; the start marker gets none here.
                        _endMarker.AddComponent<BoxCollider>();
                    }
                    else
                    {
                        _endMarker.transform.position = worldPos - Vector3.forward * 0.5f;
                    }
                }   
            }
            else if (item.itemType == ItemType.Portal)
            {
                // Portals use prefab 7 and are named by their pair tag, which also picks their
                // colour.
                GameObject obj = Instantiate(itemPrefabs[7], worldPos, itemPrefabs[7].transform.rotation);
                PicaVoxelPoint[] points = new PicaVoxelPoint[] { point };
                obj.transform.name = item.itemValue.ToString();
                Color colour = portalColours[item.itemValue % portalColours.Length];
                obj.GetComponent<Portal>().SetColourAndActivate(colour);
                _itemObjects.Add(new ItemObject(obj, points, item.itemType));
            }
            else if (item.itemType == ItemType.Zombie || item.itemType == ItemType.SingleJump || item.itemType == ItemType.InfiniteJump)
            {
                // The enum value indexes itemPrefabs. These items cover their own cell and the one
                // at z - 1, so point lookups from either cell find them. itemValue counts quarter
                // turns about Vector3.back; 3 gives 270 degrees.
                int i = (int)item.itemType;
                GameObject obj = Instantiate(itemPrefabs[i], worldPos - Vector3.forward * 0.5f, itemPrefabs[i].transform.rotation);
                PicaVoxelPoint[] points = new PicaVoxelPoint[] { point, point + new PicaVoxelPoint(0, 0, -1) };
                obj.transform.Rotate(Vector3.back, item.itemValue * 90f);
                _itemObjects.Add(new ItemObject(obj, points, item.itemType));
            }
            else
            {
                // Block materials are stored as voxel data of 255 minus the ItemType value; a
                // value of 5 gives 250.
                int newColor = 255 - (int)item.itemType;
                Singleton<World>.Instance.modifyTerrain.voxelObject.SetVoxelAtArrayPosition(point, new Voxel { data = (byte)newColor }, true);
            }
        }

        Singleton<World>.Instance.modifyTerrain.voxelObject.UpdateAllChunks();
        Singleton<World>.Instance.ApplyTexturesFromData();

        SetWinnable(false);
    }

    /// <summary>
    /// Looks for a portal object whose design item has tag idx and which lies more than 3 units
    /// from target, which picks the other end of the pair. It moves target to that portal's cell
    /// centre plus 1.1 units along directionNormalized, activates the portal and stops at the first
    /// match. With XSize 10 and x 3 the world x is 3 - 5 + 0.5 = -1.5; with ZSize 8 and z 4 the
    /// world z is -4.
    /// </summary>
    public void PortalHeroFromIdx(int idx, Transform target, Vector3 directionNormalized)
    {
        foreach(var item in _itemObjects)
        {
            DataModel.Item itemData = GetItemAtPoint(item.points[0]);
            if(itemData != null && itemData.itemType == ItemType.Portal && itemData.itemValue == idx && Vector3.Distance(target.position, item.itemObj.transform.position) > 3)
            {
                PicaVoxel.Frame frame = Singleton<World>.Instance.modifyTerrain.voxelObject.GetCurrentFrame();
                Vector3 moveOut = directionNormalized * 1.1f;
                target.position = new Vector3(itemData.itemPosition.x - frame.XSize / 2f + 0.5f, itemData.itemPosition.y - frame.YSize / 2f + 0.5f, itemData.itemPosition.z - frame.ZSize) + moveOut;

                item.itemObj.GetComponent<Portal>().Activate();

                MasterAudio.PlaySoundAndForget("Portal");
                break;
            }
        }
    }

    public void DeleteLinkedPortal(int idx)
    {
        
    }

    /// <summary>
    /// Stores the painted data byte on a zombie or jump item at the cell, stopping at the first
    /// match; other item types and empty cells are left unchanged. RemoveItem writes this byte back
    /// to the voxel when the item is removed with data.
    /// </summary>
    public override void PaintItemAtPoint(PicaVoxelPoint point, int data)
    {
        DesignInfo design = ShapeManager.Instance.GetDesign();
        if (design != null)
        {
            foreach (DataModel.Item item in design.gameData.items)
            {
                if (item.itemPosition.x == point.X && item.itemPosition.y == point.Y && item.itemPosition.z == point.Z)
                {
                    if (item.itemType == ItemType.Zombie || item.itemType == ItemType.SingleJump || item.itemType == ItemType.InfiniteJump)
                    {
                        item.itemData = (byte)data;
                        return;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Walks the items backwards so removals do not skip entries. Any item whose cell now lies
    /// outside the frame is removed, with its voxel data restored, and the scene is then rebuilt.
    /// </summary>
    public override void PlatformResized()
    {
        DesignInfo design = ShapeManager.Instance.GetDesign();
        for (int i = design.gameData.items.Count - 1; i >= 0; i--)
        {
            DataModel.Item item = design.gameData.items[i];
            if (Singleton<World>.Instance.modifyTerrain.voxelObject.IsPointOutsideOfFrame(ToPicaVoxelPoint(item.itemPosition)))
            {
                RemoveItem(design, item, false, false);
            }
        }
        UpdateMazeData(design.gameData.items, Singleton<World>.Instance.modifyTerrain.voxelObject.GetCurrentFrame());
    }

    /// <summary>
    /// Returns to editing: hides the avatar and end panels, shows the editor controls and
    /// re-enables item objects. Each editor button handler is told to show only this maker's
    /// validItemTypes. In the tutorial it advances from step 1, shows the ghost cubes at step 4,
    /// and flies the camera to the bridge view with the camera locked.
    /// </summary>
    public override void StartEditor()
    {
        Debug.Log("Set up mazemaker editor!");
        avatar.GetComponent<MazeAvatar>().isLoading = false;
        avatar.SetActive(false);
        endGameUiPanel.SetActive(false);
        raceEndGamePanel.SetActive(false);
        ReferenceManagerSplash.Instance.cameraCubeController.SetActive(true);
        ReferenceManagerStart.Instance.gameBackToEditButton.SetActive(false);
        ReferenceManagerStart.Instance.tabButtonParent.SetActive(true);
        ReferenceManagerEditor.Instance.simplePlatformObject.SetActive(true);

       
        if (tutorial)
        {
            if(tutorialStep == 1)
            {
                ProgressTutorial();
            }
            else if(tutorialStep == 4)
            {
                ghostCubes.SetActive(true);
            }

            iTween.MoveTo(ReferenceManagerSplash.Instance.editorShapesCamera.gameObject, iTween.Hash("position", bridgeViewTransform, "time", 2, "easetype", "easeInOutCubic", "oncomplete", "ZoomedToBridge", "oncompletetarget", gameObject));
            iTween.RotateTo(ReferenceManagerSplash.Instance.editorShapesCamera.gameObject, iTween.Hash("rotation", bridgeViewTransform, "time", 1.5f, "easetype", "easeInOutCubic"));
            cameraLocked = true;
        }

        foreach (var item in _itemObjects)
        {
            item.itemObj.SetActive(true);
        }


        foreach (var button in ReferenceManagerStart.Instance.editorButtonHandlers)
        {
            button.ShowCorrectButtons(validItemTypes.ToList(), false);
        }
    }

    /// <summary>
    /// Tears the mode down. It stops maze audio and returns to the browser according to tutorial
    /// progress or load reason. It cancels pending countdown invokes and the countdown object so
    /// they cannot fire after leaving, destroys item objects, resets the UI and camera, stops
    /// recording, hides the ghost and unlocks input.
    /// </summary>
    public override void LeftEditor(DesignManager.DesignLoadReason designLoadReson)
    {
        Debug.Log("Leave mazemaker editor!");
        MasterAudio.StopBus("MazeBus");
        MasterAudio.StopAllOfSound(mazeAvatar.GetComponent<Hero>().voiceName + "Slip");

        bool backfromTutorial = false;

        if (tutorial)
        {
            // Steps past 2 count as finishing the tutorial. Earlier exits go back through
            // BackButtonPressed at the end, after tutorial has been reset.
            if (GameMaker.Instance.activeGame.tutorialStep > 2)
            {
                GameMaker.Instance.OpenGameBrowser(GameMaker.Instance.games[0]); //go back to maze in game browser
                GameBrowser.Instance.newToMazesSteps[0].SetActive(true);
                GameBrowser.Instance.newToMazesSteps[1].SetActive(false);
                GameBrowser.Instance.newToMazesPanel.SetActive(true);
                TODOList.Instance.DidTask(TODOList.Objective.MazeManiaTutorial);
            }
            else
            {
                backfromTutorial = true;
            }

        }
        else
        {
            if (designLoadReson == DesignManager.DesignLoadReason.playGame)
            {
                GameMaker.Instance.gameBrowserPanel.SetActive(true);
                GameBrowser.Instance.browserPanel.SetActive(false);
                GameBrowser.Instance.selectedGamePanel.SetActive(true);

                // After five or more runs without the rating panel being seen, it is shown if the
                // user has not rated the game (myRating -1).
                if (runsThisPlay >= 5 && !sawRatingThisPlay)
                {
                    if(GameBrowser.Instance.GetSelectedGame().myRating == -1)
                    {
                        GameMaker.Instance.ShowRateGamePanel();
                    }                    
                }
            }
            else
            {
                GameMaker.Instance.gameBrowserPanel.SetActive(true);
                if (hasPressedFinish)
                {
                    GameBrowser.Instance.FinishedNewGame();
                }
                else
                {
                    GameBrowser.Instance.BackFromNewGame();
                }
            }    
        }

        MasterAudio.StopAllOfSound("CountdownFull");
        MasterAudio.StopAllOfSound("MazeReveal");
        CancelInvoke("CreateCountdown");
        CancelInvoke("CountdownEnded");
        if (ReferenceManagerStart.Instance.toonCountdownObject != null)
        {
            Destroy(ReferenceManagerStart.Instance.toonCountdownObject);
        }
        ClearItemObjects();
        DeselectItems();
        if (ReferenceManagerStart.Instance.currentColor != null) ReferenceManagerStart.Instance.SetCurrentColor(ReferenceManagerStart.Instance.currentColor, true);
        iTween.Stop(ReferenceManagerSplash.Instance.editorShapesCamera.gameObject);
        ReferenceManagerSplash.Instance.editorShapesCamera.fieldOfView = 60;
        jumpButton.SetActive(false);
        jumpIconTexture.mainTexture = null;


        ReferenceManagerSplash.Instance.cameraCubeController.SetActive(false);
        ClearHints();
        DeselectItems();
        tutorialPanelOverlays.SetActive(false);
        ReferenceManagerEditor.Instance.simplePlatformObject.SetActive(false);
        GameMaker.Instance.tapToPlaceItemPanel.SetActive(false);
        titlePanel.SetActive(false);
        ReferenceManagerStart.Instance.SwitchVoxelPanel(false);
        ReferenceManagerStart.Instance.gameBackToEditButton.SetActive(false);

        endGameUiPanel.SetActive(false);
        raceEndGamePanel.SetActive(false);
        ghostCubes.SetActive(false);
        endGameTutorialUiPanel.SetActive(false);

        if (ReferenceManagerStart.Instance.addStartPointButton.isSelected)
        {
            ReferenceManagerStart.Instance.addStartPointButton.ChangeSelection(false);
            ReferenceManagerStart.Instance.addStartPointButton.UpdateColor(true, true);
        }

        if (ReferenceManagerStart.Instance.addEndPointButton.isSelected)
        {
            ReferenceManagerStart.Instance.addEndPointButton.ChangeSelection(false);
            ReferenceManagerStart.Instance.addEndPointButton.UpdateColor(true, true);
        }

        _counting = false;
        _recording = false;
        _recordingGhost.Clear();
        if (ghost.activeSelf)
        {
            ghost.GetComponent<MECharacter>().Clear(false);
            ghost.SetActive(false);
        }
        isCountdownActive = false;
        cameraLocked = false;
        controlsLocked = false;
        // Restores the normal platform's visibility from the PlateVisibility preference; the
        // default of 1 means visible.
        ReferenceManagerEditor.Instance.platformRoot.SetActive((PlayerPrefs.GetInt("PlateVisibility", 1) == 1));

        keyboardHint.SetActive(false);
        foreach (var trigger in gameTriggers)
        {
            trigger.gameObject.SetActive(false);
        }

        tutorial = false;

        if (backfromTutorial)
        {
            GameBrowser.Instance.BackButtonPressed();
        }
    }

    /// <summary>
    /// Hides the start, end and test hints and every tutorial panel, but turns needTestShield on.
    /// </summary>
    public void ClearHints()
    {
        needStartHint.SetActive(false);
        needEndHint.SetActive(false);
        foreach (var panel in tutorialPanels)
        {
            panel.SetActive(false);
        }
        needTestHint.SetActive(false);
        needTestShield.SetActive(true);
    }

    /// <summary>
    /// Hides the challenge and browser screens and instantiates the versus panel prefab.
    /// </summary>
    public void StartRace()
    {
        ChallengeManager.Instance.HideChallengeScreen();
        GameMaker.Instance.gameBrowserPanel.SetActive(false);
        Instantiate(versusPanelPrefab);
    }

    /// <summary>
    /// Checks the design and starts a play session. The avatar goes to the start item's cell, or
    /// stays at (0, 0, -10) if there is none; a missing start or end shows its hint and returns
    /// false. On success it caches hazards if needed, shows the avatar, activates zombies and
    /// spawns the avatar facing from the start marker to the end marker. Editor test runs start
    /// timing here; published play waits for the countdown.
    /// </summary>
    public override bool StartPlaying()
    {
        Debug.Log("Play mazemaker!");
        avatar.GetComponent<MazeAvatar>().isLoading = false;
        avatar.SetActive(false);
        ClearHints();
        // Gravity is zeroed for the session; EndPlaying sets it back to (0, -9.8, 0).
        Physics.gravity = new Vector3(0, 0, 0);
        bool hasStart = false;
        bool hasFinish = false;
        DesignInfo design = ShapeManager.Instance.GetDesign();
        Frame frame = Singleton<World>.Instance.modifyTerrain.voxelObject.GetCurrentFrame();
        // Colliders for the voxel mesh are generated before the avatar is spawned into it.
        frame.GenerateMeshColliders();
        // Initializing avatar.
        avatar.transform.position = new Vector3(0, 0, -10); 
        foreach (DataModel.Item item in design.gameData.items)
        {
            if (item.itemType == ItemType.StartPoint)
            {
                hasStart = true;
                // Cell to world: centred on x and y with a half-cell offset, while z is measured
                // back from the frame's depth.
                avatar.transform.position = new Vector3(item.itemPosition.x - frame.XSize / 2f + 0.5f,
                    item.itemPosition.y - frame.YSize / 2f + 0.5f,
                    item.itemPosition.z - frame.ZSize);
            }
            else if (item.itemType == ItemType.EndPoint)
            { 
                hasFinish = true;
            }
        }
        if (!hasStart)
        {
            needStartHint.SetActive(true);
            return false;
        }
        if (!hasFinish)
        {
            needEndHint.SetActive(true);
            return false;
        }

        if(_lavaPoints == null)
        {
            CacheLavaLocations();
        }

        if (_icePoints == null)
        {
            CacheIceLocations();
        }

        ReferenceManagerEditor.Instance.simplePlatformObject.SetActive(false);
        ClearHints();
        ghostCubes.SetActive(false);
        avatar.SetActive(true);
        SetZombiesActive(true);

        Vector3 avatarForward = (_endMarker.transform.position - _startMarker.transform.position);

        // The spawn angle is 90 minus the direction's angle in degrees (57.2958 converts from
        // radians): a start-to-end vector of (0, 1) gives 0, and (1, 0) gives 90.
        avatar.GetComponent<MazeAvatar>().Spawn(90 - 57.2958f * Mathf.Atan2(avatarForward.y, avatarForward.x));
  
        ReferenceManagerSplash.Instance.cameraCubeController.SetActive(false);
        if (DesignManager.Instance.designLoadReason != DesignManager.DesignLoadReason.playGame)
        {
            _timer = 0;
            _counting = true;
        }
        resetButton.SetActive(true);
        GameMaker.Instance.tapToPlaceItemPanel.SetActive(false);
        ReferenceManagerEditor.Instance.simplePlatformObject.SetActive(false);
        return true;
    }

    /// <summary>
    /// Leaving to Inactive mid-run reports the partial time to the server. Zombies are then reset
    /// and deactivated, gravity is restored and the avatar is hidden. The hazard caches are dropped
    /// so the next StartPlaying rescans. The simple platform returns only when the previous state
    /// was editing with the editor enabled.
    /// </summary>
    public override void EndPlaying(GameState state)
    {
        //just incase the player stops executin by leaving the game; update these on server
        if (state == GameState.Inactive && GameMaker.Instance.gameState != GameState.Inactive && ChallengeManager.Instance.activeChallenge != null && _counting)
        {
            int timeMilliseconds = Mathf.RoundToInt(_timer * 1000);
            SocialManager.Instance.UpdateUserChallenge("", "", ChallengeManager.Instance.activeChallenge.id, null, timeMilliseconds, false, false);
        }
        
        GameMaker.Instance.activeGame.cameraLocked = false;
        ResetZombies();
        avatar.GetComponent<MazeAvatar>().CancelZoomOnFace();
        SetZombiesActive(false);

        jumpButton.SetActive(false);

        Debug.Log("Stop playing mazemaker!");
        Physics.gravity = new Vector3(0, -9.8f, 0);
        avatar.SetActive(false);

        _lavaPoints = null;
        _icePoints = null;


        resetButton.SetActive(false);
        if (GameMaker.Instance.prevState == GameState.Editing && ShapeManager.Instance.isEditorEnabled) 
            ReferenceManagerEditor.Instance.simplePlatformObject.SetActive(true);
    }

    /// <summary>
    /// Does nothing in the tutorial. With no argument it uses the current design, or null when that
    /// design is empty; the browser then refreshes its template display.
    /// </summary>
    public override void SetTemplateDesign(DesignInfo designInfo = null)
    {
        if (tutorial) return;
        if (designInfo == null)
        {
            designInfo = ShapeManager.Instance.GetDesign();
            if (DesignManager.Instance.DesignIsEmpty(designInfo))
            {
                templateDesign = null;
            }
            else
            {
                templateDesign = designInfo;
            }
        }
        else
        {
            templateDesign = designInfo;
        }

        GameBrowser.Instance.UpdateTemplateDesign();
    }

    /// <summary>
    /// Only zombies rotate: itemValue steps 0, 1, 2, 3 and back to 0, and the scene object turns 90
    /// degrees about Vector3.back, matching the itemValue * 90 rotation UpdateMazeData applies on
    /// rebuild.
    /// </summary>
    public override void RotateItemAtPoint(PicaVoxelPoint point)
    {
        DesignInfo design = ShapeManager.Instance.GetDesign();

        if (design != null)
        {
            foreach (DataModel.Item item in design.gameData.items)
            {
                if (item.itemType == ItemType.Zombie && item.itemPosition.x == point.X && item.itemPosition.y == point.Y && item.itemPosition.z == point.Z)
                {
                    item.itemValue++;
                    if (item.itemValue > 3)
                    {
                        item.itemValue = 0;
                    }
                    (_itemObjects.Where(x => x.ContainsPoint(point))).FirstOrDefault().itemObj.transform.Rotate(Vector3.back, 90f);
                    return;
                }
            }
        }
    }

    /// <summary>
    /// For each zombie item, finds the scene object covering its cell and sets its active state.
    /// ResetZombies and StopZombies use the same lookup, which needs _itemObjects rebuilt from the
    /// current items.
    /// </summary>
    public void SetZombiesActive(bool activeState)
    {
        DesignInfo design = ShapeManager.Instance.GetDesign();

        if (design != null)
        {
            if (design.gameData != null)
            {
                foreach (DataModel.Item item in design.gameData.items)
                {
                    if (item.itemType == ItemType.Zombie)
                    {
                        GetItemObjectAtPoint(ToPicaVoxelPoint(item.itemPosition)).itemObj.GetComponent<Zombie>().SetActiveState(activeState);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Same lookup as SetZombiesActive, calling Reset on each zombie; EndPlaying and ResetPlay use
    /// it between runs.
    /// </summary>
    public void ResetZombies()
    {
        DesignInfo design = ShapeManager.Instance.GetDesign();

        if (design != null)
        {
            if (design.gameData != null)
            {
                foreach (DataModel.Item item in design.gameData.items)
                {
                    if (item.itemType == ItemType.Zombie)
                    {
                        GetItemObjectAtPoint(ToPicaVoxelPoint(item.itemPosition)).itemObj.GetComponent<Zombie>().Reset();
                    }
                }
            }
        }
    }

    /// <summary>
    /// Same lookup again, calling Stop on each zombie.
    /// </summary>
    public void StopZombies()
    {
        DesignInfo design = ShapeManager.Instance.GetDesign();

        if (design != null)
        {
            if (design.gameData != null)
            {
                foreach (DataModel.Item item in design.gameData.items)
                {
                    if (item.itemType == ItemType.Zombie)
                    {
                        GetItemObjectAtPoint(ToPicaVoxelPoint(item.itemPosition)).itemObj.GetComponent<Zombie>().Stop();
                    }
                }
            }
        }
    }

    /// <summary>
    /// Removes items from the end of the list so indices stay valid. Batch mode skips the per-item
    /// terrain notification, and cleared as true leaves voxel data untouched. Scene objects are
    /// destroyed afterwards in one pass.
    /// </summary>
    private void RemoveAllItems(DesignInfo design, bool cleared = false)
    {
        for (int i = design.gameData.items.Count - 1; i >= 0; i--)
        {
            RemoveItem(design, design.gameData.items[i], cleared, true);
        }
        foreach (ItemObject io in _itemObjects)
        {
            DestroyImmediate(io.itemObj);
        }
        _itemObjects.Clear();
    }

    /// <summary>
    /// Public removal neither restores voxel data nor notifies the terrain.
    /// </summary>
    public override void RemoveItem(DesignInfo design, DataModel.Item item)
    {
        RemoveItem(design, item, true, true);
    }

    /// <summary>
    /// Uses Destroy, which takes effect at the end of the frame, unlike the DestroyImmediate used
    /// during rebuilds; the list is cleared at once.
    /// </summary>
    public override void ClearItemObjects()
    {
        if (_startMarker != null)
        {
            Destroy(_startMarker);
        }
        if (_endMarker != null)
        {
            Destroy(_endMarker);
        }
        foreach (ItemObject io in _itemObjects)
        {
            Destroy(io.itemObj);
        }
        _itemObjects.Clear();
    }

    /// <summary>
    /// Start and end items destroy their marker. Unless batch is set, the terrain is told of the
    /// removal; unless ignoreData is set, the voxel at the item's cell gets back the itemData byte
    /// saved at placement. Finally the design drops the item.
    /// </summary>
    private void RemoveItem(DesignInfo design, DataModel.Item item, bool ignoreData = false, bool batch = false)
    {
        if (item.itemType == ItemType.StartPoint)
        {
            DestroyImmediate(_startMarker);
        }
        else if (item.itemType == ItemType.EndPoint)
        {
            DestroyImmediate(_endMarker);
        }

        if (!batch)
        {
            Singleton<World>.Instance.modifyTerrain.OnItemChange(item, false);
        }

        if (!ignoreData)
        {
            Singleton<World>.Instance.modifyTerrain.voxelObject.SetVoxelAtArrayPosition(ToPicaVoxelPoint(item.itemPosition), new Voxel { data = item.itemData }, true);
        }

        design.RemoveItem(item);
    }

    /// <summary>
    /// Removes the item at a cell, taking the other end of a portal pair with it. It rebuilds
    /// chunks and returns the removed item's saved data byte, or null when nothing is there.
    /// </summary>
    public override byte? RemoveItemAtPoint(PicaVoxelPoint point, bool ignoreData)
    {
        DesignInfo design = ShapeManager.Instance.GetDesign();

        for (int i = design.gameData.items.Count - 1; i >= 0; i--)
        {
            DataModel.Item item = design.gameData.items[i];

            if (point == ToPicaVoxelPoint(item.itemPosition))
            {
                if (item.itemType == ItemType.Portal)
                {
                    DataModel.Item linkedPortalItem = GetLinkedPortalItem(item);
                    if (linkedPortalItem != null)
                    {
                        RemoveItemObjectAtPosition(ToPicaVoxelPoint(linkedPortalItem.itemPosition));
                        RemoveItem(design, linkedPortalItem, ignoreData, false);
                    }
                }

                RemoveItemObjectAtPosition(point);
                byte prevData = item.itemData;
                RemoveItem(design, item, ignoreData, false);
                Singleton<World>.Instance.modifyTerrain.voxelObject.UpdateAllChunks();
                return prevData;
            }
        }
        return null;
    }

    /// <summary>
    /// Returns the first other portal with the same tag, or null for an unpaired entrance.
    /// </summary>
    private DataModel.Item GetLinkedPortalItem(DataModel.Item item)
    {
        foreach(DataModel.Item otherItem in ShapeManager.Instance.GetDesign().gameData.items)
        {
            if (otherItem != item && otherItem.itemType == ItemType.Portal && otherItem.itemValue == item.itemValue)
            {
                return otherItem;
            }
        }
        return null;
    }

    /// <summary>
    /// Returns the first item whose stored position truncates to this cell, or null.
    /// </summary>
    public override DataModel.Item GetItemAtPoint(PicaVoxelPoint point)
    {
        foreach (DataModel.Item item in ShapeManager.Instance.GetDesign().gameData.items)
        {
            if (point == ToPicaVoxelPoint(item.itemPosition))
            {
                return item;
            }
        }
        return null;
    }

    /// <summary>
    /// Matches any cell an object covers, so a zombie or jump item is also found from its z - 1
    /// cell.
    /// </summary>
    public override ItemObject GetItemObjectAtPoint(PicaVoxelPoint point)
    {
        foreach (ItemObject io in _itemObjects)
        {
            if (io.ContainsPoint(point))
            {
                return io;
            }
        }
        return null;
    }
    
    public ItemObject GetItemObjectFromGameObject(GameObject itemGameObject)
    {
        foreach (ItemObject io in _itemObjects)
        {
            if (io.itemObj == itemGameObject)
            {
                return io;
            }
        }
        return null;
    }

    public override bool ItemExistsAtPoint(PicaVoxelPoint point)
    {
        DesignInfo design = ShapeManager.Instance.GetDesign();

        foreach (DataModel.Item item in design.gameData.items)
        {
            if (point == ToPicaVoxelPoint(item.itemPosition))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Searches from the end and removes only the first object covering the cell.
    /// </summary>
    private void RemoveItemObjectAtPosition(PicaVoxelPoint point)
    {
        for (int i = _itemObjects.Count - 1; i >= 0; i--)
        {
            if (_itemObjects[i].ContainsPoint(point))
            {
                DestroyImmediate(_itemObjects[i].itemObj);
                _itemObjects.RemoveAt(i);
                return;
            }
        }
    }

    /// <summary>
    /// Puts the run back to its starting state: the avatar returns to the start cell with its
    /// animation reset, jumps are cleared, zombies reset, recording is dropped and the ghost is
    /// hidden. With restartTimer it respawns the avatar facing the end marker, facing 90 when a
    /// marker is missing since atan2(0, 0) is 0. It then starts a fresh countdown for published
    /// play, or restarts the timer at once. Without restartTimer it only shows the reset button.
    /// </summary>
    public override void ResetPlay(bool restartTimer)
    {
        DesignInfo design = ShapeManager.Instance.GetDesign();

        Frame frame = Singleton<World>.Instance.modifyTerrain.voxelObject.GetCurrentFrame();
        avatar.transform.position = new Vector3(0, 0, -10);
        avatar.GetComponent<MazeAvatar>().ResetAnim();
        avatar.SetActive(true);
        foreach (DataModel.Item item in design.gameData.items)
        {
            if (item.itemType == ItemType.StartPoint)
            {
                avatar.transform.position = new Vector3(item.itemPosition.x - frame.XSize / 2f + 0.5f,
                    item.itemPosition.y - frame.YSize / 2f + 0.5f,
                    item.itemPosition.z - frame.ZSize);
            }
        }
        avatar.GetComponent<MazeAvatar>().jumps = 0;
        UpdateJumps();
        ResetZombies();
        avatar.GetComponent<MazeAvatar>().CancelZoomOnFace();
        _counting = false;
        _recording = false;
        _recordingGhost.Clear();
        if (ghost.activeSelf)
        {
            ghost.SetActive(false);
        }

        foreach (var item in _itemObjects)
        {
            item.itemObj.SetActive(true);
        }

        if (restartTimer)
        {
            Vector3 avatarForward = Vector3.zero;

            if (_endMarker != null && _startMarker != null)
            {
                avatarForward = (_endMarker.transform.position - _startMarker.transform.position);
            }

            avatar.GetComponent<MazeAvatar>().Spawn(90 - 57.2958f * Mathf.Atan2(avatarForward.y, avatarForward.x));

            if (DesignManager.Instance.designLoadReason == DesignManager.DesignLoadReason.playGame && !tutorial)
            {
                isCountdownActive = true;

                // An older countdown object is destroyed, and its cleanup coroutine stopped,
                // before a new countdown starts.
                if (ReferenceManagerStart.Instance.toonCountdownObject != null)
                {
                    Destroy(ReferenceManagerStart.Instance.toonCountdownObject);

                    if (killCountdown != null)
                    {
                        StopCoroutine(killCountdown);
                    }
                }

                MasterAudio.PlaySound("CountdownFull");
                Invoke("CreateCountdown", 0.5f);

                resetButton.SetActive(false);
                // Counts restarts of a published maze; LeftEditor uses this count to offer rating.
                runsThisPlay++;
            }
            else
            {
                _timer = 0;
                _counting = true;
                resetButton.SetActive(true);
            }
        }
        else
        {
            resetButton.SetActive(true);
        }
    }

    /// <summary>
    /// Instantiates the countdown under its parent and schedules CountdownEnded three seconds
    /// later.
    /// </summary>
    private void CreateCountdown()
    {
        ReferenceManagerStart.Instance.toonCountdownObject = Instantiate(ReferenceManagerStart.Instance.toonCountdownPrefab, ReferenceManagerStart.Instance.toonCountdownParent);
        Invoke("CountdownEnded", 3); 
    }

    /// <summary>
    /// Adds an item at a cell unless one is already there; clicking an existing zombie without
    /// dragging rotates it instead. Start and end points replace any existing item of their type
    /// and keep the voxel's own data. Portals alternate between entrance and exit. Every successful
    /// placement saves metadata and rebuilds the scene.
    /// </summary>
    public override void PlaceItem(Voxel voxel, Vector3 worldPosition, PicaVoxelPoint arrayPoint, ItemType itemType, bool dragging)
    {
        DesignInfo design = ShapeManager.Instance.GetDesign();
        DataModel.Item newItem = null;

        DataModel.Item itemToRemove = design.GetItemOfType(itemType);

        foreach (DataModel.Item item in design.gameData.items)
        {
            if (item.itemPosition.x == arrayPoint.X && item.itemPosition.y == arrayPoint.Y && item.itemPosition.z == arrayPoint.Z)
            {
                if (item.itemType == ItemType.Zombie && !dragging)
                {
                    item.itemValue++;
                    if (item.itemValue > 3)
                    {
                        item.itemValue = 0;
                    }
                    (_itemObjects.Where(x => x.ContainsPoint(arrayPoint))).FirstOrDefault().itemObj.transform.Rotate(Vector3.back, 90f);
                }
                return;
            }
        }

        if (itemType == ItemType.StartPoint || itemType == ItemType.EndPoint)
        {
            if (itemToRemove != null)
            {
                RemoveItem(design, itemToRemove, false, false);
            }

            newItem = new DataModel.Item();
            newItem.itemType = itemType;
            newItem.itemPosition = ToSerializableVector(arrayPoint);
            newItem.itemData = voxel.data;

            design.gameData.items.Add(newItem);
            Singleton<World>.Instance.modifyTerrain.OnItemChange(newItem, true);
        }
        else
        {
            newItem = new DataModel.Item();
            newItem.itemType = itemType;
            newItem.itemPosition = ToSerializableVector(arrayPoint);
            // A voxel data byte of zero falls back to the selected palette colour, so RemoveItem
            // has a colour to restore.
            newItem.itemData = voxel._data == 0 ? (byte)VoxelPersistance.SelectedColor : voxel._data;

            design.gameData.items.Add(newItem);

            // The first portal of a pair shows panel shields and a prompt for the exit. The second
            // clears them and advances portalIdx, so both ends share one itemValue.
            if(newItem.itemType == ItemType.Portal)
            {
                newItem.itemValue = portalIdx;

                if (placingPortalExit)
                {
                    ShapeManager.Instance.ShowOrHidePanelShields(false);
                    ShapeManager.Instance.HideMessageAtTop();

                    placingPortalExit = false;
                    portalIdx++;
                }
                else
                {
                    ShapeManager.Instance.ShowOrHidePanelShields(true);
                    ShapeManager.Instance.ShowMessageAtTop("Place the portal's exit", "", false);
                    placingPortalExit = true;
                }
            }


            Singleton<World>.Instance.modifyTerrain.OnItemChange(newItem, true);
        }

        design.SaveMetadata(true);
        UpdateMazeData(design.gameData.items, Singleton<World>.Instance.modifyTerrain.voxelObject.GetCurrentFrame());
    }

    /// <summary>
    /// false shows needTestShield and true hides it.
    /// </summary>
    public void SetWinnable(bool newState)
    {
        Debug.Log("Maze is winnable: " + newState.ToString());
        needTestShield.SetActive(!newState);
    }

    /// <summary>
    /// Clears the other hints and shows the test hint.
    /// </summary>
    public void DemandTest()
    {
        ClearHints();
        needTestHint.SetActive(true);
    }

    /// <summary>
    /// The casts truncate toward zero, so 2.9 gives 2 and -0.5 gives 0.
    /// </summary>
    public static PicaVoxelPoint ToPicaVoxelPoint(SerializableVector3 serializedVector)
    {
        return new PicaVoxelPoint((int)serializedVector.x, (int)serializedVector.y, (int)serializedVector.z);
    }

    public static SerializableVector3 ToSerializableVector(PicaVoxelPoint point)
    {
        return new SerializableVector3((float)point.X, (float)point.Y, (float)point.Z);
    }
}
