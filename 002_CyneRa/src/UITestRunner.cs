/*
 * Starts the UI replay test once per run when test mode is on, either from the inspector flag or
 * from a RUNTEST command-line argument. It collects log lines containing "TEST", and it signals
 * the result through a "done" file: a pass writes a success line, while any error or exception
 * writes the abort reason and quits at once.
 */
using UnityEngine;
using System.IO;
using System;

public class UITestRunner : MonoBehaviour
{
	private string logfile = "";
	public static UITestRunner instance;

	private PlayUITests tests = null;

	private void Awake()
	{
		instance = this;
		// The inspector flag is copied into the static field that Start and Update read.
		testModeActive = isTestModeActive;
	}

	public bool isTestModeActive = false;
	public static bool testModeActive = false;
	
	private void Start()
	{
		var args = System.Environment.GetCommandLineArgs();
		if (args != null)
		{
			foreach (var a in args)
			{
				// Any argument containing RUNTEST, in any letter case, turns test mode on; Start
				// runs before the first Update, so this takes effect in time.
				if (a != null && a.ToUpper().Contains("RUNTEST"))
				{
					testModeActive = true;
				}
			}
		}
	}

	System.Collections.IEnumerator DoTheThings()
	{
		// cleanup from last tests
		if (File.Exists("done"))
			File.Delete("done");
		Debug.Log("Hi there. Let's run some tests and stuff.");
		tests = new PlayUITests();
		yield return tests.PlayUITest();
		Debug.Log("Okay, we're done here.");
		// On failure, HandleLog has already written "done" and quit, so returning here keeps that
		// abort report from being overwritten.
		if (testsFailed)
			yield break;
		var f = File.CreateText("done");
		f.WriteLine("All tests passed ok!");
		f.Write(logfile);
		f.Close();
		Application.Quit();
	}

	public enum Tests
	{
		AllTests = 0,
		Login_Registration = 1,
		Profile = 2,
		AllTutorials = 3,
		Tutorial1 = 4,
		Tutorial2 = 5,
		Hero = 6,
		Competition = 7,
		GameZone = 8,
		Gallery = 9,
		SelectedGalleryItem = 10,
		Create = 11,
		Shaper = 12,
		Blocker = 13,
		Character = 14,
		ToyDesigner = 15,
		Doodler = 16,
		Cogger = 17,
		World = 18
	}
	public string currentTest;
	public UITestRunner.Tests runTest;
	bool testsRunning = false;
	bool testsFailed = false;
	void Update()
	{
		if (testModeActive)
		{
			if (!testsRunning)
			{
				// testsRunning is set in both branches, so Update starts the coroutine or logs the
				// message only once.
				testsRunning = true;
				Application.logMessageReceived += HandleLog;
				StartCoroutine(DoTheThings());
			}
		}
		else
		{
			if (!testsRunning)
			{
				Debug.Log("Not running tests as RUNTEST was not passed");
				testsRunning = true;
			}
		}
	}

	void OnDestroy()
	{
		Application.logMessageReceived -= HandleLog;
	}

	void HandleLog(string logString, string stackTrace, LogType type)
	{
		// Any error or exception aborts the whole run, writing the collected log and the failing
		// message.
		if (type == LogType.Exception || type == LogType.Error)
        {
			var f = File.CreateText("done");
			f.Write(logfile);
			f.WriteLine("Aborting due to fatal " + logString + " at " + stackTrace);
			testsFailed = true;
			f.Close();
			Application.Quit();
		}

		// Only messages containing "TEST" are kept, with stack-trace lines indented by a tab.
		stackTrace = stackTrace.Replace("\n", "\n\t");
		if (logString.Contains("TEST"))
		{
			logfile = logfile + type.ToString() + ": " + logString + "\n" + stackTrace + "\n";
		}
	}
}
