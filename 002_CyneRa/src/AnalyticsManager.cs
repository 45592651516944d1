/*
 * Records analytics events as text lines in an in-memory list and in the Unity log, through one
 * private Record method that the public logging methods feed. Instance reuses a component found in
 * the scene or creates one on a new GameObject, and Awake makes the awakening component the
 * instance. Login stores the user id read from SocialManager, and logout logs that id before
 * clearing it. Session recording starts at most once, guarded by smartlookStarted.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Game analytics. The analytics service is an outside service that is not rebuilt here: each event
/// is recorded in events and logged. Session recording goes to the Smartlook SDK (its stand-in).
/// </summary>
public class AnalyticsManager : MonoBehaviour
{
    private static AnalyticsManager _instance;

    public static AnalyticsManager Instance
    {
        get
        {
            if (_instance == null)
            {
                _instance = FindObjectOfType<AnalyticsManager>();
                if (_instance == null)
                    _instance = new GameObject("AnalyticsManager").AddComponent<AnalyticsManager>();
            }
            return _instance;
        }
    }

    [NonSerialized] public List<string> events = new List<string>();
    [NonSerialized] public int loggedInUserId;
    [NonSerialized] public bool smartlookStarted;

    public int designsSaved;
    public bool loggedFirstAction;
    public bool shownGalleryEngagement;
    public bool startedChallenge;
    public bool startedGame;

    void Awake()
    {
        _instance = this;
    }

    public void LogEvent(string eventName, float value = -1f)
    {
        // A negative value means no value was given, so LogEvent("Jump") records "Jump" and
        // LogEvent("Jump", 3) records "Jump = 3"; a value of 0 is still printed.
        Record(value >= 0f ? eventName + " = " + value : eventName);
    }

    public void LogScreen(string screenName)
    {
        Record("Screen: " + screenName);
    }

    public void LogUnityAnalyticsEvent(string eventName, Dictionary<string, object> parameters = null)
    {
        string text = eventName;
        // Each pair is appended as " key=value" in the dictionary's enumeration order; with null
        // parameters only the event name is recorded.
        if (parameters != null)
            foreach (var kvp in parameters)
                text += " " + kvp.Key + "=" + kvp.Value;
        Record(text);
    }

    public void LoggedIn()
    {
        loggedInUserId = SocialManager.Instance.m_nUserID;
        Record("LoggedIn " + loggedInUserId);
    }

    public void LoggedOut()
    {
        // The line is recorded before the id is cleared, so it carries the id that was logged in;
        // loggedFirstAction is reset so the next user's first action is logged again.
        Record("LoggedOut " + loggedInUserId);
        loggedInUserId = 0;
        loggedFirstAction = false;
    }

    public void StartSmartlook()
    {
        if (smartlookStarted)
            return;
        smartlookStarted = true;
        SmartlookUnity.Smartlook.StartRecording();
        Record("Smartlook started");
    }

    private void Record(string text)
    {
        events.Add(text);
        Debug.Log("Analytics: " + text);
    }
}
