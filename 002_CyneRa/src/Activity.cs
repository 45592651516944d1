using UnityEngine;

/// <summary>
/// One step of a recorded UI test (a line of a test file, see AutotestController.GetActivitiesFromFile):
/// a touch, a drag, a scroll, a key, text typed into an input, a platform choice, a screen test,
/// or the start or end of an "#if" block. screenSize is the resolution it was recorded at.
/// </summary>
public class Activity
{
    public bool ifCondition;
    public bool endIf;
    public string objectPath;
    public float time;
    public Vector2 screenSize;

    /// <summary>The position in screen pixels of the recording.</summary>
    public Vector2 touchPos;
    /// <summary>The position on the 768-high interface, from the screen's centre.</summary>
    public Vector2 localTouchPos;
    public bool pressed;
    public bool unpressed;

    public bool usedInput;
    public string input;
    public bool submit;

    public bool platform;
    public int value;

    public bool screenTest;
    public string[] gridHits;

    public bool drag;
    public bool ngui;
    public Vector2 delta;

    public bool scrollView;
    public Vector2 absolute;

    public bool key;
    public int keyCode;

    public Activity()
    {
    }

    /// <summary>Text typed into the input at objectPath, submitted or not.</summary>
    public Activity(Vector2 screenSize, string input, string objectPath, bool submit, float time)
    {
        this.screenSize = screenSize;
        usedInput = true;
        this.input = input;
        this.objectPath = objectPath;
        this.submit = submit;
        this.time = time;
    }

    /// <summary>The platform the test was recorded for (LoginManager.visibleIdx).</summary>
    public Activity(Vector2 screenSize, int subPlatformInfo, float time)
    {
        this.screenSize = screenSize;
        platform = true;
        value = subPlatformInfo;
        this.time = time;
    }

    /// <summary>A drag from touchPos by delta, through NGUI or through the 3D input.</summary>
    public Activity(Vector2 screenSize, Vector2 touchPos, Vector2 delta, float time, bool ngui)
    {
        this.screenSize = screenSize;
        drag = true;
        this.touchPos = touchPos;
        this.delta = delta;
        this.time = time;
        this.ngui = ngui;
    }

    /// <summary>The scroll view at objectPath moved to an absolute position.</summary>
    public Activity(Vector2 screenSize, string objectPath, Vector2 absolute, float time)
    {
        this.screenSize = screenSize;
        scrollView = true;
        this.objectPath = objectPath;
        this.absolute = absolute;
        this.time = time;
    }

    /// <summary>A screen test: the names of the grid cells expected to be hit.</summary>
    public Activity(Vector2 screenSize, string[] gridHits, float time)
    {
        this.screenSize = screenSize;
        screenTest = true;
        this.gridHits = gridHits;
        this.time = time;
    }

    /// <summary>A key going down (pressed) or up.</summary>
    public Activity(Vector2 screenSize, int keyCode, bool shift, bool pressed, float time)
    {
        this.screenSize = screenSize;
        key = true;
        this.keyCode = keyCode;
        this.pressed = pressed;
        unpressed = !pressed;
        this.time = time;
    }

    /// <summary>A touch of the object at objectPath, going down, up, or neither.</summary>
    public Activity(Vector2 screenSize, Vector2 localTouchPos, Vector2 touchPos, string objectPath, float time, bool pressed, bool unpressed)
    {
        this.screenSize = screenSize;
        this.localTouchPos = localTouchPos;
        this.touchPos = touchPos;
        this.objectPath = objectPath;
        this.time = time;
        this.pressed = pressed;
        this.unpressed = unpressed;
    }
}
