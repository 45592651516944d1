using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

/// <summary>
/// Records which screen (and sub-screen) the user is on. While the server asks for it
/// (screenDataDuration at log-in), the screen changes are reported every minute and when the
/// recorder stops, through OnReportActivity (SocialManager.SendScreenData).
/// </summary>
public class ActivityRecorder : MonoBehaviour
{
    private static ActivityRecorder _instance;

    public static ActivityRecorder Instance
    {
        get
        {
            if (_instance == null)
            {
                _instance = FindObjectOfType<ActivityRecorder>();
                if (_instance == null)
                    _instance = new GameObject("ActivityRecorder").AddComponent<ActivityRecorder>();
            }
            return _instance;
        }
    }

    public event Action<byte[]> OnReportActivity;

    public float reportInterval = 60f;

    private readonly List<string> screens = new List<string>();
    private int reportedCount;
    private bool recording;
    private int userId;
    private float lastReportTime;

    void Awake()
    {
        _instance = this;
    }

    /// <summary>Notes the screen the user is now on.</summary>
    public static void SetScreen(string screen, string subScreen = "")
    {
        Instance.screens.Add(DateTime.Now.ToString("HH:mm:ss") + "\t" + screen + (string.IsNullOrEmpty(subScreen) ? "" : "\t" + subScreen));
    }

    public void StartScreenChangeRecorder(int userId)
    {
        this.userId = userId;
        recording = true;
        reportedCount = screens.Count;
        lastReportTime = Time.time;
    }

    public void StopScreenChangeRecorder()
    {
        if (!recording)
            return;
        Report();
        recording = false;
    }

    void Update()
    {
        if (recording && Time.time - lastReportTime >= reportInterval)
            Report();
    }

    private void Report()
    {
        lastReportTime = Time.time;
        if (screens.Count <= reportedCount)
            return;

        StringBuilder sb = new StringBuilder("user " + userId + "\n");
        for (int i = reportedCount; i < screens.Count; i++)
            sb.Append(screens[i]).Append('\n');
        reportedCount = screens.Count;

        if (OnReportActivity != null)
            OnReportActivity(Encoding.UTF8.GetBytes(sb.ToString()));
    }

    /// <summary>The screens seen, oldest first.</summary>
    public string[] GetScreenTestResults()
    {
        return screens.ToArray();
    }

    public string WriteToString()
    {
        return string.Join("\n", screens);
    }
}
