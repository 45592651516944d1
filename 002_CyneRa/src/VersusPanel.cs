/*
 * Plays a versus intro. Start hides the top bar, moves the shared editor hero to playerTr, and
 * starts loading a randomly styled ghost from the active MazeMaker under enemyAnim. Update polls
 * objects that the timeline switches on: when enterPlayerTrigger goes active, the timeline pauses
 * and the loaded ghost enters, and both characters' animator speeds are eased along animSlowCurve.
 * pauseDuration seconds after the enemy slowdown ends, ResumeTimeline restores the speeds and the
 * timeline. When endTrigger goes active, EndVersus returns the ghost, starts the selected game and
 * destroys the panel. The active game is taken to be a MazeMaker throughout.
 */
using UnityEngine;
using UnityEngine.Playables;

public class VersusPanel : MonoBehaviour
{

    public PlayableDirector timeline;

    public UILabel usernameLabel;
    public UILabel enemyNameLabel;
    public Animator enemyNameAnim;

    public Transform playerTr;
    public Animator enemyAnim;

    public GameObject enterPlayerTrigger;
    public AnimationCurve animSlowCurve;
    public float animSlowTime;

    public float animEnemySlowTime;

    public Transform endTrigger;

    /// <summary>
    /// _enemyReady is set by the load callback; _enemyEntered keeps EnterEnemy to a single call.
    /// </summary>
    bool _enemyReady;
    bool _enemyEntered;

    bool _doSlowAnim;
    float _slowAnimTimer;

    bool _doSlowEnemyAnim;
    float _slowEnemyAnimTimer;

    public float pauseDuration = 2.5f;

    /// <summary>
    /// _pauseActive limits the pause to the first frame the trigger is seen; _ended guards
    /// EndVersus the same way.
    /// </summary>
    bool _pauseActive;
    bool _ended;

    /// <summary>
    /// The hero's scale before RevealUserAvatar changed it, restored in EndVersus.
    /// </summary>
    Vector3 _editorHeroScale;

    void Start()
    {
        HomeMenu.Instance.HideTopBar();

        RevealUserAvatar();

        LoadEnemyAvatar();
    }

    void Update()
    {
        if (_enemyReady && !_enemyEntered)
        {
            // Entry needs both the load callback and the trigger, so whichever of the two arrives
            // last starts it.
            if (enterPlayerTrigger.activeSelf)
            {
                EnterEnemy();
            }
        }

        // Pause hero on run cycle
        if (enterPlayerTrigger.activeSelf)
        {
            if (!_pauseActive)
            {
                timeline.Pause();

                _pauseActive = true;
            }
        }

        // controlling the hero animation speed
        if (_doSlowAnim)
        {
            _slowAnimTimer -= Time.deltaTime;

            // InverseLerp maps the timer running from full down to zero onto 0..1; with
            // animSlowTime 2 and 0.5 s left, val is 0.75, which the curve turns into the animator
            // speed.
            float val = Mathf.InverseLerp(animSlowTime, 0f, _slowAnimTimer);

            float anim = animSlowCurve.Evaluate(val);
            ReferenceManagerSplash.Instance.editorHero.GetComponent<Animator>().speed = anim;

            // The speed stays at the last curve value until ResumeTimeline sets it back to 1.
            if (_slowAnimTimer <= 0f)
            {
                _doSlowAnim = false;
            }
        }

        // controlling the speed
        if (_doSlowEnemyAnim)
        {
            _slowEnemyAnimTimer -= Time.deltaTime;

            float val = Mathf.InverseLerp(animEnemySlowTime, 0f, _slowEnemyAnimTimer);

            float anim = animSlowCurve.Evaluate(val);

            MazeMaker mm = GameMaker.Instance.activeGame as MazeMaker;

            mm.ghost.GetComponent<Animator>().speed = anim;

            if (_slowEnemyAnimTimer <= 0f)
            {
                // The timeline paused when the trigger appeared stays paused until pauseDuration
                // seconds after this slowdown finishes.
                Invoke("ResumeTimeline", pauseDuration);

                _doSlowEnemyAnim = false;
            }
        }

        if (endTrigger.gameObject.activeSelf && !_ended)
        {
            EndVersus();
        }
    }

    // Sets the name label and enables the model
    void RevealUserAvatar()
    {
        usernameLabel.text = SocialManager.Instance.m_sUsername;

        ReferenceManagerSplash.Instance.editorHero.transform.position = playerTr.position;

        ReferenceManagerSplash.Instance.editorHero.transform.rotation = playerTr.rotation;

        _editorHeroScale = ReferenceManagerSplash.Instance.editorHero.transform.localScale;
        ReferenceManagerSplash.Instance.editorHero.transform.localScale = playerTr.localScale;

        // NGUITools.SetLayer applies the layer to the hero's whole hierarchy.
        NGUITools.SetLayer(ReferenceManagerSplash.Instance.editorHero.gameObject, LayerMask.NameToLayer("PanelScrollLayer"));
        ReferenceManagerSplash.Instance.editorHero.gameObject.SetActive(true);

        // Plays run3 on animator layer 2 and gives that layer full weight so it overrides the
        // lower layers.
        ReferenceManagerSplash.Instance.editorHero.GetComponent<Animator>().Play("run3", 2);
        ReferenceManagerSplash.Instance.editorHero.GetComponent<Animator>().SetLayerWeight(2, 1f);

        _slowAnimTimer = animSlowTime;
        _doSlowAnim = true;
    }

    void LoadEnemyAvatar()
    {
        // Grab the ghost
        MazeMaker mm = GameMaker.Instance.activeGame as MazeMaker;
        GameObject ghostPrefab = mm.ghost;

        // The ghost is reused rather than instantiated: it is reparented under enemyAnim and reset
        // to its local origin, so the enter animation carries it.
        ghostPrefab.SetActive(true);

        ghostPrefab.transform.parent = enemyAnim.transform;
        ghostPrefab.transform.localPosition = Vector3.zero;
        ghostPrefab.transform.localRotation = Quaternion.identity;
        ghostPrefab.transform.localScale = Vector3.one;

        // Give the character a random look
        MECharacter enemyChar = ghostPrefab.GetComponent<MECharacter>();

        // Integer Random.Range excludes the upper bound, so any index from 0 to Length-1 can be
        // picked.
        enemyChar.lookUid = mm.ghostLookUids[Random.Range(0, mm.ghostLookUids.Length)];

        enemyChar.loadType = MECharacter.LoadType.LookUid;

        // EnemyReady is passed as the callback for when the character has finished loading.
        enemyChar.InitCharacter(EnemyReady, false);
    }

    public void EnemyReady()
    {
        _enemyReady = true;
    }

    void EnterEnemy()
    {
        Debug.Log("fully loaded the enemy avatar");

        // grab the current ghost
        MazeMaker mm = GameMaker.Instance.activeGame as MazeMaker;
        GameObject ghost = mm.ghost;

        // set the layer and run
        NGUITools.SetLayer(ghost, LayerMask.NameToLayer("PanelScrollLayer"));

        ghost.GetComponent<Animator>().Play("fastRun", 2);
        ghost.GetComponent<Animator>().SetLayerWeight(2, 1f);

        // play the enemy enter
        enemyAnim.Play("enter");

        enemyNameLabel.text = ghost.GetComponent<MECharacter>().username;
        enemyNameAnim.Play("enter");

        _enemyEntered = true;

        _slowEnemyAnimTimer = animEnemySlowTime;
        _doSlowEnemyAnim = true;
    }

    void ResumeTimeline()
    {
        ReferenceManagerSplash.Instance.editorHero.GetComponent<Animator>().speed = 1f;
        MazeMaker mm = GameMaker.Instance.activeGame as MazeMaker;
        mm.ghost.GetComponent<Animator>().speed = 1f;

        timeline.Resume();
    }

    void EndVersus()
    {
        _ended = true;

        // pool the ghost again
        MazeMaker mm = GameMaker.Instance.activeGame as MazeMaker;
        GameObject ghost = mm.ghost;

        // Puts the ghost back under the MazeMaker, on the Shapes layer and inactive, so the game
        // can use it again.
        ghost.transform.parent = mm.transform;
        NGUITools.SetLayer(ghost, LayerMask.NameToLayer("Shapes"));
        ghost.SetActive(false);

        // play the selected game
        GameBrowser.Instance.PlaySelectedGame();

        // reset and show the top bar
        HomeMenu.Instance.topBar.SetActive(false);
        HomeMenu.Instance.ShowTopBar();

        // reset the editor hero
        ReferenceManagerSplash.Instance.editorHero.transform.localScale = _editorHeroScale;

        // destroy the panel
        Destroy(gameObject);
    }

}
