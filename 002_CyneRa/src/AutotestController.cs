/*
 * Drives the in-app test bot in one of two modes. In testing mode, DoAutotesting keeps picking the
 * highest-priority active AutotestTask, passes it the shared logger and waits for its completion
 * callback, and every so often changes SocialManager's simulated connection failure. In replay
 * mode, StartReplay parses the activity log into _activities, and DoActivityLog plays them front
 * to back through DoSimulateTask, which moves a finger pointer and injects touches or text. Both
 * modes share the finger pointer, actionTime and the _pause flag. StartReplay has to run before
 * InitialiseTestbot, because the mode flags it sets decide which loop starts.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Unity.Jobs;
using System;
using System.Linq;
using UnityEngine.SceneManagement;
using System.Text.RegularExpressions;
using System.Globalization;

public class AutotestController : MonoBehaviour
{
    /// <summary>
    /// Set in Awake, so the most recently awakened instance wins. The task classes reach the
    /// controller through it.
    /// </summary>
    public static AutotestController Instance { get; private set; }

    /// <summary>
    /// When false, InitialiseTestbot does nothing; StartReplay does not check it.
    /// </summary>
    public bool testingEnabled = true;

    public GameObject clickIndicator;

    public float delayInReplayer = 1f;
    /// <summary>
    /// Seconds waited at the start of every DoAutotesting pass, before a task is chosen.
    /// </summary>
    public float timeBetweenClicks = 1f;
    /// <summary>
    /// Duration in seconds of each finger move in DoMoveFinger. During replay it is rewritten for
    /// each activity to the recorded gap between activities.
    /// </summary>
    public float actionTime = 1f;

    public UILabel platformLabel;

    public GameObject testControlsRoot;
    public GameObject testControlsButtonsRoot;

    public GameObject fingerPrefab;
    private Transform _fingerPointer;
    private Animator _fingerAnim;

    public AutotestTaskLogin loginTestTask;
    public AutotestTaskInput autotestTaskInput;

    /// <summary>
    /// While true, DoAutotesting keeps looping and counting down but runs no tasks.
    /// </summary>
    public bool creatingUser = false;

    private bool _initialised = false;

    /// <summary>
    /// _testing gives world-space finger movement ending with a snap and a press animation.
    /// _replaying gives local-space movement and makes PlayAutotests leave the testing loop
    /// stopped.
    /// </summary>
    private bool _testing = false;
    public bool _replaying = false;

    /// <summary>
    /// Set by PauseAutotests. It cuts a finger move short and holds the move's completion callback
    /// until PlayAutotests clears it.
    /// </summary>
    private bool _pause = false;

    /// <summary>
    /// Replay queue. The head is the activity being performed and is removed only after it
    /// completes.
    /// </summary>
    List<Activity> _activities = new List<Activity>();

    /// <summary>
    /// Number of DoAutotesting passes left before the simulated connection state is rolled again.
    /// </summary>
    int stepsUntilConnectionChange = 100;

    void Awake()
    {
        Instance = this;
    }

    // Update is called once per frame
    void Update()
    {

    }

    public void DisablePlatformLabel()
    {
        platformLabel.gameObject.SetActive(false);
    }

    #region Replayer
    /// <summary>
    /// Shared report writer handed to every task. It is created here only when a replay starts.
    /// </summary>
    public AutotestLogger logger;

    /// <summary>
    /// Keeps the screen awake, then chooses the mode by whether the log file exists. With a log, it
    /// spawns the finger under the popups camera so its local position lines up with the replayed
    /// coordinates, shows the test controls, opens a new report and starts replaying at once.
    /// Without a log, it only switches to testing mode and leaves InitialiseTestbot to start the
    /// task loop.
    /// </summary>
    public void StartReplay()
    {
        Screen.sleepTimeout = SleepTimeout.NeverSleep;
        if (File.Exists(Application.persistentDataPath + "/activity_log.txt"))
        {
            _replaying = true;
            _testing = false;

            Debug.Log("Replaying...");
            GameObject fingerInstance = Instantiate(fingerPrefab, ReferenceManagerSplash.Instance.popupsCamera.transform);
            _fingerPointer = fingerInstance.transform;
            _fingerAnim = fingerInstance.GetComponent<Animator>();
            testControlsRoot.SetActive(true);

            logger = new AutotestLogger("");

            _activities = GetActivitiesFromFile(Application.persistentDataPath + "/activity_log.txt");

            // Marking the testbot initialised keeps InitialiseTestbot from starting a second
            // replay loop over the same list.
            _initialised = true;
            StartCoroutine("DoActivityLog");
        }
        else
        {
            _testing = true;
            _replaying = false;

            Debug.Log("No activity log found");
        }
    }
    #endregion Replayer

    #region Initialise Testbot

    /// <summary>
    /// Runs at most once. Later calls, and any call while testingEnabled is false, return early.
    /// The loop it starts depends on _replaying as set by StartReplay.
    /// </summary>
    public void InitialiseTestbot()
    {
        if (_initialised || !testingEnabled) { return; }

        _initialised = true;
        Debug.Log("initialising testbot as " + ((_replaying) ? "replay bot!" : "test bot"));
        if (_replaying)
        {
            StartCoroutine("DoActivityLog");
        }
        else
        {
            // Started by string name so PauseAutotests can stop it with the string form of
            // StopCoroutine. That form only matches coroutines started by name.
            StartCoroutine("DoAutotesting");
        }
    }

    /// <summary>
    /// Coroutine to iterate autotest tasks
    /// Will take the testing task with the highest priority and execute it
    /// </summary>
    IEnumerator DoAutotesting()
    {
        while (true)
        {
            Application.runInBackground = true;
            yield return new WaitForSeconds(timeBetweenClicks);
            if (!creatingUser && !SocialManager.Instance.m_bLoggingInOutInProgress)
            {
                // Only active components are found, so a task that deactivates its own GameObject
                // drops out of selection.
                AutotestTask[] autotestTasks = GameObject.FindObjectsOfType<AutotestTask>();
                if (autotestTasks.Length > 0)
                {
                    // OrderByDescending is stable, so among tasks with equal priority the first
                    // one returned by the search is chosen.
                    AutotestTask autotestTaskToDo = autotestTasks.OrderByDescending(item => item.priority).First();

                    // The pass blocks until the task calls its completion callback; a task that
                    // never calls it holds the loop here.
                    bool waitingOnTask = true;
                    autotestTaskToDo.DoAutotestTask(() =>
                    {
                        waitingOnTask = false;
                    }, logger);
                    while (waitingOnTask)
                    {
                        yield return null;
                    }
                }
            }

            // Counts down once per pass, including passes that skipped tasks. At zero, a roll of 0
            // to 3 sets a 100, 90, 50 or 10 percent failure chance for simulated offline calls,
            // and any higher roll turns simulation off.
            if (stepsUntilConnectionChange <= 0)
            {
                int random = (int)UnityEngine.Random.Range(0f, 5f);
                if (random == 0)
                {
                    SocialManager.Instance.simulatedOfflineType = SimluatedOfflineType.BothFail;
                    SocialManager.Instance.simulatedOfflineFailChance = 100;
                }
                else if (random == 1)
                {
                    SocialManager.Instance.simulatedOfflineType = SimluatedOfflineType.BothFail;
                    SocialManager.Instance.simulatedOfflineFailChance = 90;
                }
                else if (random == 2)
                {
                    SocialManager.Instance.simulatedOfflineType = SimluatedOfflineType.BothFail;
                    SocialManager.Instance.simulatedOfflineFailChance = 50;
                }
                else if (random == 3)
                {
                    SocialManager.Instance.simulatedOfflineType = SimluatedOfflineType.BothFail;
                    SocialManager.Instance.simulatedOfflineFailChance = 10;
                }
                else
                {
                    SocialManager.Instance.simulatedOfflineType = SimluatedOfflineType.None;
                    SocialManager.Instance.simulatedOfflineFailChance = 0;
                }

                // The next change comes after another 100 to 200 passes.
                stepsUntilConnectionChange = 100 + (int)UnityEngine.Random.Range(0f, 100f);

                Debug.Log("Okay. Your new connection state is: " + SocialManager.Instance.simulatedOfflineType + " with chance: " + SocialManager.Instance.simulatedOfflineFailChance + " for the next: " + stepsUntilConnectionChange);
            }
            else
            {
                stepsUntilConnectionChange--;
            }
        }
    }

    /// <summary>
    /// Parses one activity per non-empty line. Apart from #if and #endif markers, each line is
    /// comma separated and starts with the recording resolution as width:height. The prefix of the
    /// second field (input:, platform:, drag, scroll:, screentest:, keycode:) picks the kind;
    /// anything else is read as a touch. Numbers are parsed with the invariant culture, so '.' is
    /// the decimal point on every device. A malformed field throws out of the method, and the
    /// finally block still closes the reader.
    /// </summary>
    public List<Activity> GetActivitiesFromFile(string path)
    {
        List<Activity> activities = new List<Activity>();
        int i = 0;
        StreamReader sr = new StreamReader(path);
        try
        {
        while(!sr.EndOfStream)
        {
            string line = sr.ReadLine();
            if(line == string.Empty)
            {
                continue;
            }

            Activity activity = null;
            line = line.TrimStart();
            // Marker lines have the form #if:objectPath:time and are split on colons.
            if(line.StartsWith("#if"))
            {
                activity = new Activity();
                activity.ifCondition = true; 
                string[] split2 = line.Split(new[] { ':' });
                activity.objectPath = split2[1];
                activity.time = float.Parse(split2[2], CultureInfo.InvariantCulture);
            }
            else if (line.StartsWith("#endif"))
            {
                activity = new Activity();
                activity.endIf = true;
            }
            else
            {
                string[] split = Regex.Split(line, ",");
                string[] split2 = split[0].Split(new[] { ':' });
                string x = split2[0];
                string y = split2[1];
                Vector2 refResolution = new Vector2(float.Parse(x, CultureInfo.InvariantCulture), float.Parse(y, CultureInfo.InvariantCulture));
                if (split[1].StartsWith("input:"))
                {
                    // Takes the text after the first colon. The typed text may therefore contain
                    // colons but not commas, which already split the line.
                    string input = split[1].Substring(split[1].IndexOf(':') + 1);
                    bool submit = bool.Parse(split[2]);
                    string path2 = split[3];
                    float time = float.Parse(split[4], CultureInfo.InvariantCulture);
                    activity = new Activity(refResolution, input, path2, submit, time);
                }
                else if (split[1].StartsWith("platform:"))
                {
                    int subPlatformInfo = int.Parse(split[1].Split(new[] { ':' })[1]);
                    float time = float.Parse(split[2], CultureInfo.InvariantCulture);
                    activity = new Activity(refResolution, subPlatformInfo, time);
                }
                else if (split[1].StartsWith("drag"))
                {
                    // Both drag and dragngui lines land here; only the longer prefix sets useGui.
                    bool useGui = split[1].StartsWith("dragngui");
                    string[] touch = split[1].Split(new[] { ':' });
                    Vector2 touchPos = new Vector2(float.Parse(touch[1], CultureInfo.InvariantCulture), float.Parse(touch[2], CultureInfo.InvariantCulture));
                    string[] drag = split[2].Split(new[] { ':' });
                    Vector2 dragPos = new Vector2(float.Parse(drag[0], CultureInfo.InvariantCulture), float.Parse(drag[1], CultureInfo.InvariantCulture));
                    float time = float.Parse(split[3], CultureInfo.InvariantCulture);
                    activity = new Activity(refResolution, touchPos, dragPos, time, useGui);
                }
                else if (split[1].StartsWith("scroll:"))
                {
                    string[] scroll = split[1].Split(new[] { ':' });
                    Vector2 dragPos = new Vector2(float.Parse(scroll[1], CultureInfo.InvariantCulture), float.Parse(scroll[2], CultureInfo.InvariantCulture));
                    string path2 = split[2];
                    float time = float.Parse(split[3], CultureInfo.InvariantCulture);
                    activity = new Activity(refResolution, path2, dragPos, time);
                }
                else if (split[1].StartsWith("screentest:"))
                {
                    // Screen names are separated by '@'.
                    string[] names = split[1].Substring(split[1].IndexOf(':') + 1).Split(new[] { '@' });
                    float time = float.Parse(split[2], CultureInfo.InvariantCulture);
                    activity = new Activity(refResolution, names, time);
                }
                else if (split[1].StartsWith("keycode:"))
                {
                    int keycode = int.Parse(split[1].Substring(split[1].IndexOf(':') + 1));
                    bool shift = bool.Parse(split[2]);
                    bool pressed = bool.Parse(split[3]);
                    float time = float.Parse(split[4], CultureInfo.InvariantCulture);
                    activity = new Activity(refResolution, keycode, shift, pressed, time);
                }
                else
                {
                    // Touch line: width:height,x:y,objectPath,time,pressed,released. The raw x:y
                    // is kept as conversionTouchResolution, while touchPos is recentred on the
                    // middle of the screen and scaled by 768 / Screen.height. Example: resolution
                    // 1024:768, touch 612:484 and a 1536-pixel-high screen give offsets -512 and
                    // -384, so (100, 100) * 0.5 = (50, 50).
                    string[] split3 = split[1].Split(new[] { ':' });
                    string x3 = split3[0];
                    string y3 = split3[1];
                    Vector2 conversionTouchResolution = new Vector2(float.Parse(x3, CultureInfo.InvariantCulture), float.Parse(y3, CultureInfo.InvariantCulture));
                    float conversionHeight = (768f / Screen.height);
                    float xOffset = (refResolution.x / 2f) * (-1);
                    float yOffset = (refResolution.y / 2f) * (-1);
                    Vector2 touchPos = new Vector2(xOffset + float.Parse(x3, CultureInfo.InvariantCulture), yOffset + float.Parse(y3, CultureInfo.InvariantCulture));
                    touchPos = touchPos * conversionHeight;
                    string path2 = split[2];
                    float time = float.Parse(split[3], CultureInfo.InvariantCulture);
                    bool pressed = bool.Parse(split[4]); // To know if we just press (down) the button
                    bool unPressed = bool.Parse(split[5]); // To know if we release (up) the button


                    activity = new Activity(refResolution, touchPos, conversionTouchResolution, path2, time, pressed, unPressed);
                }
            }
            // Markers and actions share one list, in file order.
            activities.Add(activity);
            i++;
        }
        }
        finally
        {
        sr.Close();
        }
        return activities;
    }

    /// <summary>
    /// Replays the queue one head at a time. Each activity runs with the current actionTime;
    /// afterwards actionTime becomes the recorded gap to the next activity, so the next move or
    /// input delay lasts as long as it did in the recording. The first activity uses 0.5 seconds.
    /// Example: times 2.0 and 3.5 give the second activity 1.5 seconds.
    /// </summary>
    public IEnumerator DoActivityLog()
    {
        _replaying = true;
        actionTime = 0.5f;

        while (_activities.Count > 0)
        {
            Activity activity = _activities[0];
            bool waitingOnTask = true;
            DoSimulateTask(() =>
            {
                waitingOnTask = false;
            });
            while (waitingOnTask)
            {
                yield return null;
            }
            
            if (_activities.Count > 1)
            {
                actionTime = _activities[1].time - activity.time;
            }
            else
            {
                // With a gap of 0, a finger move completes at once.
                actionTime = 0;
            }

            // The head is removed only after completion, because DoSimulateTask reads
            // _activities[0] itself.
            _activities.RemoveAt(0);
        }
        _replaying = false;
    }

    /// <summary>
    /// Performs _activities[0] and calls completion when done. An input activity waits actionTime,
    /// then writes into the focused UIInput if there is one, submitting when the log says so;
    /// completion runs even with no field selected. Any other activity moves the finger to
    /// localTouchPos and then sends a press or a release at touchPos to both the NGUI camera and
    /// DesktopInputManager, swapping the finger's two child visuals. With neither flag set, only
    /// the move happens.
    /// </summary>
    public void DoSimulateTask(Action completion)
    {
        Activity activity = _activities[0];
        if (activity.usedInput)
        {
            WaitTime(actionTime, () => {
                if (UIInput.selection != null)
                {
                    UIInput.selection.value = activity.input;
                    if (activity.submit)
                    {
                    UIInput.selection.Submit();
                        if (UIInput.selection)
                        {
                            UIInput.selection.HideTouchScreenKeyboard();
                        }
                    }
                }
                    
                    completion();
            });

        }
        else
        {
            MoveFingerPointerToPosition(activity.localTouchPos, new Action(() =>
            {
                if (activity.pressed)
                {
                    ReferenceManagerSplash.Instance.popupsCamera.GetComponent<UICamera>().SimulateTouchOnScreen(activity.touchPos, true, false, false);
                    DesktopInputManager.Instance.OnMouse1Down(activity.touchPos, 0);
                    _fingerAnim.enabled = false;
                    _fingerPointer.transform.GetChild(0).gameObject.SetActive(false);
                    _fingerPointer.transform.GetChild(1).gameObject.SetActive(true);
                }
                else if (activity.unpressed)
                {
                    ReferenceManagerSplash.Instance.popupsCamera.GetComponent<UICamera>().SimulateTouchOnScreen(activity.touchPos, false, true, false);
                    DesktopInputManager.Instance.OnMouse1Up(activity.touchPos, 0);
                    _fingerAnim.enabled = false;
                    _fingerPointer.transform.GetChild(0).gameObject.SetActive(true);
                    _fingerPointer.transform.GetChild(1).gameObject.SetActive(false);
                }
                completion();
            }));
        }
    }


    #endregion Initialise Testbot

    #region Move Finger

    /// <summary>
    /// Runs completion after delay seconds, in a coroutine owned by this component.
    /// </summary>
    public void WaitTime(float delay, Action completion)
    {
        StartCoroutine(DoWaitTime(delay, completion));
    }

    IEnumerator DoWaitTime(float delay, Action completion)
    {
        yield return new WaitForSeconds(delay);
        completion();
    }

    public void MoveFingerPointerToPosition(Vector3 toPosition, Action completion)
    {
        StartCoroutine(DoMoveFinger(toPosition, completion));
    }

    /// <summary>
    /// Moves the pointer from its current position to toPosition over actionTime seconds, in world
    /// space when testing and in local space when replaying. A pause ends the movement early, and
    /// completion is held until the pause clears. Only in testing mode is the pointer then snapped
    /// to the target and the press animation played; a replayed move that was cut short stays where
    /// it stopped. With actionTime 0 the loop body never runs, so there is no division by zero.
    /// </summary>
    IEnumerator DoMoveFinger(Vector3 toPosition, Action completion)
    {
        Vector3 fromPosition = _testing ? _fingerPointer.transform.position : _fingerPointer.transform.localPosition;
        float startTime = Time.time;
        while ((Time.time - startTime) < actionTime && !_pause)
        {
            if (_testing)
            {
                _fingerPointer.position = Vector3.Lerp(fromPosition, toPosition, (Time.time - startTime) / actionTime);
            }
            else if (_replaying)
            {
                _fingerPointer.localPosition = Vector3.Lerp(fromPosition, toPosition, (Time.time - startTime) / actionTime);
            }
            yield return null;
        }
        // When paused, completion waits until play resumes.
        while (_pause)
        {
            yield return null;
        }
        if(!_pause)
        {
            if (_testing)
            {
                _fingerPointer.position = toPosition;
                _fingerAnim.Play("press");
            }
            completion();
        }
    }

    #endregion Move Finger

    /// <summary>
    /// Stops only the testing loop. A running replay is not stopped, but its finger moves hold
    /// their completion until PlayAutotests.
    /// </summary>
    public void PauseAutotests()
    {
        StopCoroutine("DoAutotesting");
        _pause = true;
    }

    /// <summary>
    /// Starts a fresh testing loop unless replaying. stepsUntilConnectionChange is a field, so its
    /// countdown carries over.
    /// </summary>
    public void PlayAutotests()
    {
        _pause = false;
        if (!_replaying)
        {
            StartCoroutine("DoAutotesting");
        }
    }

    /// <summary>
    /// Stores the current user name so later login tasks reuse this account, then runs the login
    /// task's post-creation taps.
    /// </summary>
    public void CreatedTestbot()
    {
        PlayerPrefs.SetString("TestBotName", SocialManager.Instance.m_sUsername);
        StartCoroutine(loginTestTask.CreatedTestbot());
    }

    public void SaveActivityLog()
    {
    }

    /// <summary>
    /// File.Delete does not throw when the file is absent. After this call, a later StartReplay
    /// selects testing mode.
    /// </summary>
    public void RemoveActivityLogAndRestart()
    {
        PauseAutotests();
        File.Delete(Application.persistentDataPath + "/activity_log.txt");
    }

}
