/*
 * Runs a timed shape-matching round. StartPlaying resets the counters, spawns a randomly placed
 * ghost shape and shows the waiting panel. Update then compares the first selected editor shape
 * with the ghost every frame. When position, Euler angles and scale all fall within
 * matchThreshold, Match counts it, removes both shapes and spawns the next ghost. The first match
 * only ends the waiting phase and starts the countdown from startTime. EndGame fires when the
 * countdown reaches zero, and after that Update does nothing until the flags are set again.
 */
using PicaVoxel;
using UnityEngine;
using System;

public class GameMatch : MakerGame {
    public GameObject cabinetPanel;
    public GameObject shaperPanelShield;
    public Material ghostMat;

    public GameObject inGameUiPanel;
    public UILabel timeLabel;
    public UILabel matchLabel;
    public UILabel scoreLabel;

    public GameObject waitingForMatchPanel;

    public string[] matchUids;

    public Vector3 spawnTopLeft;
    public Vector3 spawnBottomRight;
    public float minScale;
    public float maxScale;

    public float startTime = 30f;
    public float matchThreshold = 2f;

    /// <summary>
    /// _ghost is the target shape the player must line up with, and it is replaced on every match.
    /// </summary>
    private ViewShape _ghost;
    private float _lastMatch;
    private bool _waitingForMatch;

    private bool _playing;
    private float _timer;

    private int _matches;
    private int _score;

    public override bool StartPlaying()
    {
        Debug.Log("MATCH: StartPlaying");

        ResetGame();
        SpawnGhost();

        waitingForMatchPanel.SetActive(true);

        _waitingForMatch = true;

        return true;
    }

    public override void EndPlaying(GameState state)
    {
        Debug.Log("MATCH: EndPlaying");
    }

    public override void EnterGame()
    {
        Debug.Log("MATCH: EnterGame");

        cabinetPanel.SetActive(true);
    }

    public override void LeftEditor(DesignManager.DesignLoadReason designLoadReson)
    {
        Debug.Log("MATCH: LeftEditor");
    }

    public override void DesignCreated()
    {
        Debug.Log("MATCH: DesignCreated");

        StartPlaying();
    }

    public override void StartEditor()
    {
        Debug.Log("MATCH: StartEditor");
    }

    void Update()
    {
        if (_playing || _waitingForMatch)
        {
            if (!_waitingForMatch)
            {
                // Update timer
                _timer = Mathf.Clamp(_timer - Time.deltaTime, 0, startTime);
                // The clamp keeps _timer within 0 to startTime, so the exact == 0 test below can
                // be reached. With 0.01 left and a 0.02 frame, _timer becomes 0 rather than -0.01,
                // and "0.##" shows "0".
                timeLabel.text = _timer.ToString("0.##");

                if (_timer == 0)
                {
                    EndGame();
                }
            }

            // Matching runs in the waiting phase too, because the first match is what starts the
            // countdown.
            MatchTransforms();
        }
    }

    public void CabinetStartButtonPressed()
    {
        DesignManager.Instance.designLoadReason = DesignManager.DesignLoadReason.playGame;

        cabinetPanel.SetActive(false);
        shaperPanelShield.SetActive(true);

        // Goto create game
        DesignManager.Instance.StartGoToEditor("Create", gameObject, false, EnuDesignType.Shaper);
    }

    private void ResetGame()
    {
        _lastMatch = Time.time;
        _timer = startTime;
        _matches = 0;
        _score = 0;
    }

    private void EndGame()
    {
        _playing = false;

        Debug.LogFormat("MATCH: you matched {0} shapes and got {1} points", _matches, _score);
    }

    public void Match()
    {
        _matches++;

        Debug.LogFormat("MATCH: matched ghost in {0} seconds... currently matched {1} ghosts", Time.time - _lastMatch, _matches);

        matchLabel.text = _matches.ToString();

        _lastMatch = Time.time;

        // The ghost and the player's matched shape are both removed before a new ghost spawns, so
        // the next comparison uses the fresh target.
        Destroy(_ghost.gameObject);

        ShapeManager.Instance.DeleteShape(true, false, true);

        SpawnGhost();

        if (_waitingForMatch)
        {
            // Start game loop
            waitingForMatchPanel.SetActive(false);
            _waitingForMatch = false;
            _playing = true;
            inGameUiPanel.SetActive(true);
        }
    }

    private void SpawnGhost()
    {
        // Random.Range with ints excludes the upper bound, so any index in matchUids can be
        // picked, and the array must not be empty.
        string uid = matchUids[UnityEngine.Random.Range(0, matchUids.Length)];

        Vector3 spawnPos = new Vector3(
            UnityEngine.Random.Range(spawnTopLeft.x, spawnBottomRight.x),
            UnityEngine.Random.Range(spawnTopLeft.y, spawnBottomRight.y),
            UnityEngine.Random.Range(spawnTopLeft.z, spawnBottomRight.z)
            );

        float scale = UnityEngine.Random.Range(minScale, maxScale);

        _ghost = ShapeManager.Instance.AddAndSelectShape(spawnPos, uid, true, false, false, true, scale);

        _ghost.transform.rotation = UnityEngine.Random.rotation; 

        // Replacing sharedMaterials with the single ghostMat draws the ghost differently from the
        // player's shapes.
        _ghost.GetComponent<Renderer>().sharedMaterials = new Material[]{ ghostMat};
    }

    private void MatchTransforms()
    {
        // There is nothing to compare until a ghost exists and a shape is selected, and only the
        // first selected shape is checked.
        if (_ghost == null || ShapeManager.Instance.selectedShapes.Count == 0)
            return;

        ViewShape shape = ShapeManager.Instance.selectedShapes[0].GetComponent<ViewShape>();

        if (VectorsWithinThreshold(shape.transform.position, _ghost.transform.position, matchThreshold) &&
            VectorsWithinThreshold(shape.transform.eulerAngles, _ghost.transform.eulerAngles, matchThreshold) &&
            VectorsWithinThreshold(shape.currentScale, _ghost.currentScale, matchThreshold)
            )
        {
            Match();
        }
    }

    private bool VectorsWithinThreshold(Vector3 a, Vector3 b, float threshold)
    {
        // Each axis is checked on its own with a strict less-than. With threshold 2, positions
        // (1,0,0) and (2.5,0,0) match because the difference is 1.5, but a difference of exactly 2
        // does not.
        return Mathf.Abs(a.x - b.x) < threshold &&
               Mathf.Abs(a.y - b.y) < threshold &&
               Mathf.Abs(a.z - b.z) < threshold;

    }

    public override int GetPlacingItemType()
    {
        return -1;
    }
}
