/*
 * Replays recorded UI sessions as a Unity play-mode test. It picks a folder of recorded ".txt"
 * scripts from UITestRunner.instance.runTest, loads each script into a list of Activity steps
 * through AutotestController, and consumes that list from the front. PlayUITest owns the loop, the
 * IF/endif skipping and the timing between steps, while DoSimulateTask turns the step at index 0
 * into simulated touches, drags, key states, scroll moves or assertions. The fields carry state
 * between the two methods: _activities is the shared queue, _scrollView caches a lookup across
 * steps, and _dragDelta adds up a drag's movement until release.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NUnit.Framework;
using UnityEngine;
using UnityEngine.TestTools;

public class PlayUITests : CyneRaUITest {

	/// <summary>
	/// Game time runs this many times faster during replay; waits are multiplied by the same factor
	/// so that real-time gaps stay as recorded.
	/// </summary>
	private float timeScale = 5f;
	private List<Activity> _activities;
	private float _actionTime = 0;
	private UIScrollView _scrollView;
	private string _scrollViewPath;
	/// <summary>
	/// Sum of drag deltas since the last press; it is reset on both press and release and handed to
	/// the release touch.
	/// </summary>
	private Vector2 _dragDelta;

	[UnityTest]
	[Timeout(180000 * 1000)]
	public IEnumerator PlayUITest() {
		
		yield return LoadSplashScene();

		// The splash scene's reference manager must exist before any screen navigation or popup
		// lookup can run.
		while (ReferenceManagerStart.Instance == null) {
			yield return null;
		}

		string testfilepath = Application.dataPath + "/tests/";
		// Each enum value maps to one folder; a value with no case keeps the default, the whole
		// tests folder.
		switch(UITestRunner.instance.runTest){
			case UITestRunner.Tests.AllTests: testfilepath = Application.dataPath + "/tests/"; break;
			case UITestRunner.Tests.AllTutorials: testfilepath = Application.dataPath + "/tests/AllTutorials"; break;
			case UITestRunner.Tests.Tutorial1: testfilepath = Application.dataPath + "/tests/AllTutorials/Tutorial1"; break;
			case UITestRunner.Tests.Tutorial2: testfilepath = Application.dataPath + "/tests/AllTutorials/Tutorial2"; break;
			case UITestRunner.Tests.Login_Registration: testfilepath = Application.dataPath + "/tests/Login_Registration/"; break;
			case UITestRunner.Tests.Profile: testfilepath = Application.dataPath + "/tests/Profile/"; break;
			case UITestRunner.Tests.Hero: testfilepath = Application.dataPath + "/tests/Hero/"; break;
			case UITestRunner.Tests.Competition: testfilepath = Application.dataPath + "/tests/Competition/"; break;
			case UITestRunner.Tests.GameZone: testfilepath = Application.dataPath + "/tests/GameZone/"; break;
			case UITestRunner.Tests.Gallery: testfilepath = Application.dataPath + "/tests/Gallery/"; break;
			case UITestRunner.Tests.SelectedGalleryItem: testfilepath = Application.dataPath + "/tests/SelectedGalleryItem/"; break;
			case UITestRunner.Tests.Create: testfilepath = Application.dataPath + "/tests/Create/"; break;
			case UITestRunner.Tests.Shaper: testfilepath = Application.dataPath + "/tests/Create/Shaper/"; break;
			case UITestRunner.Tests.Blocker: testfilepath = Application.dataPath + "/tests/Create/Blocker"; break;
			case UITestRunner.Tests.Character: testfilepath = Application.dataPath + "/tests/Create/Character/"; break;
			case UITestRunner.Tests.ToyDesigner: testfilepath = Application.dataPath + "/tests/Create/ToyDesigner/"; break;
			case UITestRunner.Tests.Doodler: testfilepath = Application.dataPath + "/tests/Create/Doodler/"; break;
			case UITestRunner.Tests.Cogger: testfilepath = Application.dataPath + "/tests/Create/Cogger/"; break;
			case UITestRunner.Tests.World: testfilepath = Application.dataPath + "/tests/World/"; break;
			default: break;
		}

		// The search is recursive, so a parent choice such as AllTests or Create also runs every
		// script in its nested folders.
		string[] tests = Directory.GetFiles(testfilepath, "*.txt", SearchOption.AllDirectories);

		if (tests == null || tests.Length == 0) {
			Debug.Log("TEST: no local tests found");
			yield break;
		}

		// The speed-up is only applied once at least one script exists.
		Time.timeScale = timeScale;

		for (int i = 0; i < tests.Length; i ++) {
			string testName = Path.GetFileNameWithoutExtension(tests[i]);
			UITestRunner.instance.currentTest = testName;

			Debug.LogFormat("TEST: starting test {0}", testName);
			bool waitingForEndIf = false;

			// Each script starts from the start screen, so a script does not depend on where the
			// previous one ended.
			yield return GoToStartScreen();

			//sometimes on tests this wasn't getting cleared, clearing manually
			if (GameMaker.Instance != null) {
				GameMaker.Instance.activeGame = null;
			}

			_activities = AutotestController.Instance.GetActivitiesFromFile(tests[i]);
			_actionTime = 3f;
			// The total is the count minus one because the counter starts at zero: a 10-step
			// script logs steps 0/9 through 9/9.
			int _activityCount = 0, _totalActivities = _activities.Count - 1;

			while(_activities.Count > 0){

				Debug.LogFormat("TEST: Activities {0}", _activities.Count);

				Activity activity = _activities[0];

				// A failed IF sets waitingForEndIf, and every following step is discarded until
				// the next endIf activity clears the flag.
				if (waitingForEndIf && !activity.endIf) {
					Debug.LogFormat("TEST: skipping step {0}/{1}", _activityCount, _totalActivities);
				}else if (activity.endIf) {
					if (waitingForEndIf) {
						waitingForEndIf = false;
					}
					Debug.Log("TEST: end if reached");
				} else if (activity.ifCondition) {

					// Visible means found by path and active in the hierarchy; a missing or hidden
					// object skips the block.
					GameObject objectUnderQuestion = GameObject.Find(activity.objectPath);
					var isVisible = objectUnderQuestion != null && objectUnderQuestion.activeInHierarchy;
					Debug.LogFormat("TEST: IF {0} is visible - it {1}", _activityCount, isVisible ? "IS... proceeding into IF block" : "IS NOT... skipping to #endif");
					if (!isVisible) {
						waitingForEndIf = true;
					}
				} else {
					Debug.LogFormat("TEST: starting step {0}/{1} - ObjectPath={2} - Position{3} - pressed = {4} - unpressed = {5} - time {6}", _activityCount, _totalActivities, activity.objectPath, activity.touchPos, activity.pressed, activity.unpressed, activity.time);

					// Popups that can appear at unrecorded moments are dismissed before each step,
					// so they do not intercept the replayed input.
					if (LevelUpStinger.Instance != null && LevelUpStinger.Instance.IsVisible) {
						Debug.Log("TEST: closing level up screen");
						LevelUpStinger.Instance.Close(false);
					}

					if (PopupManager.Instance != null && PopupManager.Instance.CurrentPopup != null && PopupManager.Instance.CurrentPopup.worldUnlock) {
						Debug.Log("TEST: closing world unlock popup");
						PopupManager.Instance.CurrentPopup.Close();
					}

					if (PopupManager.Instance && PopupManager.Instance.CurrentPopup && PopupManager.Instance.CurrentPopup.titleLabel.text == "Connection Successful")
					{
						PopupManager.Instance.CurrentPopup.Close();
					}

					if (PopupManager.Instance && PopupManager.Instance.currentPopupData == "SlowConnectionOnLogin") {
						PopupManager.Instance.currentPopupData = "";
						if (PopupManager.Instance.CurrentPopup != null) {
							PopupManager.Instance.CurrentPopup.gameObject.SetActive(false);
							GameObject.Destroy(PopupManager.Instance.CurrentPopup.gameObject);
						}
					}

					if (!string.IsNullOrEmpty(activity.objectPath)) {

						// Steps on comment inputs are dropped without being simulated; this branch
						// removes the step itself and uses continue, so it bypasses the shared
						// removal at the bottom of the loop.
						if (activity.objectPath.Contains("Input - comment")) {
                            _activities.RemoveAt(0);
                            _activityCount++;
                            continue;
						}

						// The object is looked up once here, and that reference is what the wait
						// checks.
						var uiObject = GameObject.Find(activity.objectPath);

						Debug.LogFormat("TEST: waiting for object {0}", activity.objectPath);
						yield return WaitFor(new ObjectAppeared(uiObject));
					}

					// Must run while this step is still at index 0, because DoSimulateTask reads
					// _activities[0].
					DoSimulateTask();

					// The wait is the recorded gap to the next step. WaitForSeconds counts scaled
					// time, so multiplying by timeScale keeps the real gap: times 2.0 and 3.5 at
					// scale 5 give 7.5 scaled seconds, which is 1.5 real seconds.
					if (_activities.Count > 1) {
						_actionTime = _activities[1].time - activity.time;
					} else {
						_actionTime = 0;
					}

					yield return new WaitForSeconds(_actionTime * timeScale);

					Debug.LogFormat("TEST: step {0}/{1} complete", _activityCount,  _totalActivities);
				}

				// Shared removal for endIf, IF, skipped and simulated steps alike; it keeps index
				// 0 pointing at the next step.
				_activities.RemoveAt(0);
				_activityCount ++;
			}

			Debug.LogFormat("TEST: completed test {0}", testName);
		}
	}

	/// <summary>
	/// Simulates the current step, _activities[0]; the first matching flag decides the kind of
	/// input, in this order: platform, screenTest, drag, scrollView, key, then plain press or
	/// release.
	/// </summary>
	public void DoSimulateTask() {

		Activity activity = _activities[0];

		if (!activity.usedInput) {

			if (activity.platform) {
				// A platform step sets the device panel index, then refreshes only the active
				// PanelByDevice objects.
				LoginManager.Instance.visibleIdx = activity.value;

				var panels = UnityEngine.Object.FindObjectsOfType(typeof(PanelByDevice)) as PanelByDevice[];

				for (int ii = 0; ii < panels.Length; ii ++) {
					if (panels[ii].gameObject.activeInHierarchy) {
						panels[ii].Set();
					}
				}

				Debug.Log("TEST: current screen resolution: " + Screen.currentResolution.width + ", " + Screen.currentResolution.height);

				Debug.Log("TEST: test recorded at resolution: " + activity.screenSize.x + ", " + activity.screenSize.y);

				// The resolution is applied to the screen and to every display, so recorded
				// positions line up with the size they were captured at.
				Screen.SetResolution((int)activity.screenSize.x, (int)activity.screenSize.y, false);

				foreach (Display display in Display.displays) {
					Debug.Log("TEST: display size was: " + display.renderingWidth + ", " + display.renderingHeight);
					display.SetRenderingResolution((int)activity.screenSize.x, (int)activity.screenSize.y);
					Debug.Log("TEST: display size set to: " + display.renderingWidth + ", " + display.renderingHeight);
				}

				Debug.Log("TEST: screen resolution set to: " + Screen.currentResolution.width + ", " + Screen.currentResolution.height);

				Assert.AreEqual(activity.value, LoginManager.Instance.visibleIdx);
			} else if (activity.screenTest) {
				Debug.Log("TEST: asserting grid equality");

				// The live and recorded counts must match, then each live result is compared with
				// its recorded entry.
				string[] moadScraplog = ActivityRecorder.Instance.GetScreenTestResults();

				// The counts are compared first, so the loop below cannot index past either array.
				Assert.AreEqual(activity.gridHits.Count(), moadScraplog.Length);

				for (int i = 0; i < moadScraplog.Length; i++) {
					Assert.AreEqual(activity.gridHits[i], moadScraplog[i]);
				}
			} else if (activity.drag) {
				// NGUI drags go as a touch through the popups camera; other drags go to
				// DesktopInputManager and move the click indicator.
				if (activity.ngui) {
					var input = ReferenceManagerSplash.Instance.popupsCamera.GetComponent<UICamera>();

					input.SimulateTouchOnScreen(activity.touchPos, false, false, true);
				} else {

					DesktopInputManager.Instance.OnDrag(activity.touchPos, activity.delta);

					// The indicator position is scaled to a 1024x768 reference: a touch at x 1000
					// recorded on a 2048-wide screen shows at x 500.
					var shownPosition = new Vector3(activity.touchPos.x / (activity.screenSize.x / 1024f), activity.touchPos.y / (activity.screenSize.y / 768f));

					AutotestController.Instance.clickIndicator.transform.localPosition = shownPosition;

					_dragDelta += activity.delta;
				}
			} else if (activity.scrollView) {

				// The cached scroll view is reused while the path stays the same and the cached
				// component is still non-null.
				if (_scrollView == null || activity.objectPath != _scrollViewPath) {
					_scrollViewPath = activity.objectPath;
					var go = GameObject.Find(activity.objectPath);

					_scrollView = go != null ? go.GetComponent<UIScrollView>() : null;
				}

				// Fails the test when the path finds no object or the object has no UIScrollView.
				Assert.IsNotNull(_scrollView);

				Debug.LogFormat("TEST: moving scroll bar {0}", activity.absolute);
				_scrollView.MoveAbsolute(activity.absolute);
			} else if (activity.key) {

				Debug.LogFormat("TEST: key {0} is {1}", activity.keyCode, activity.pressed ? "down" : "up");
				// pressed maps to Pressed, unpressed to Up, and a step with neither flag to Hold.
				KeyCodeState state = activity.pressed ? KeyCodeState.Pressed : (activity.unpressed ? KeyCodeState.Up : KeyCodeState.Hold);
				DesktopInputManager.Instance.keyStates[activity.keyCode] = state;
			} else {

				var objectToClick = GameObject.Find(activity.objectPath);

				if (activity.pressed) {
					
					Debug.Log("TEST: onmouse1down at " + activity.touchPos);

					// Clickable objects are hit at their current projected centre, so the click
					// follows layout changes instead of using the recorded coordinates.
					if (objectToClick && isObjectClickable(objectToClick)) {
						var clickCam = NGUITools.FindCameraForLayer(objectToClick.layer);

						Vector2 screenPos;

						screenPos = clickCam.WorldToScreenPoint(objectToClick.transform.position);

						Debug.Log("TEST: touchedPos on screen at " + screenPos);

						var input = ReferenceManagerSplash.Instance.popupsCamera.GetComponent<UICamera>();

						input.SimulateTouchOnScreen(screenPos, true, false, false);

						// Text inputs get focus directly instead of a desktop mouse-down.
						if (objectToClick.GetComponent<UIInput>()) {
							objectToClick.GetComponent<UIInput>().isSelected = true;
						} else {
							DesktopInputManager.Instance.OnMouse1Down(screenPos, 0);
						}

						var shownPosition = new Vector3(screenPos.x / (activity.screenSize.x / 1024f), screenPos.y / (activity.screenSize.y / 768f));

						AutotestController.Instance.clickIndicator.transform.localPosition = shownPosition;
						AutotestController.Instance.clickIndicator.SetActive(true);

					} else {
						// For objects that are not found or not clickable, the recorded touch
						// position is replayed as is.
						var input = ReferenceManagerSplash.Instance.popupsCamera.GetComponent<UICamera>();

						input.SimulateTouchOnScreen(activity.touchPos, true, false, false);

						DesktopInputManager.Instance.OnMouse1Down(activity.touchPos, 0);

						var shownPosition = new Vector3(activity.touchPos.x / (activity.screenSize.x / 1024f), activity.touchPos.y / (activity.screenSize.y / 768f));
						AutotestController.Instance.clickIndicator.transform.localPosition = shownPosition;
						AutotestController.Instance.clickIndicator.SetActive(true);
					}

					// A press starts a new drag, so deltas from earlier gestures are dropped.
					_dragDelta = Vector2.zero;
				} else if (activity.unpressed) {
					Debug.Log("TEST: onmouse1up at " + activity.touchPos);


					if (objectToClick && isObjectClickable(objectToClick)) {
						var clickCam = NGUITools.FindCameraForLayer(objectToClick.layer);
						Vector2 screenPos = clickCam.WorldToScreenPoint(objectToClick.transform.position);

						var input = ReferenceManagerSplash.Instance.popupsCamera.GetComponent<UICamera>();

						// The release carries the drag movement accumulated since the press.
						input.SimulateTouchOnScreen(screenPos, false, true, false, _dragDelta);
						DesktopInputManager.Instance.OnMouse1Up(screenPos, 0);
					} else {
						var input = ReferenceManagerSplash.Instance.popupsCamera.GetComponent<UICamera>();

						input.SimulateTouchOnScreen(activity.touchPos, false, true, false, _dragDelta);

						DesktopInputManager.Instance.OnMouse1Up(activity.touchPos, 0);
					}



					// Release ends any drag, hides the indicator and clears the accumulated delta
					// for the next gesture.
					DesktopInputManager.Instance.isDragStarted = false;
					AutotestController.Instance.clickIndicator.SetActive(false);
					_dragDelta = Vector2.zero;
				}
			}
		}
	}

	/// <summary>
	/// An object counts as clickable when it has one of the listed input components, has no
	/// BrowserItemClick, and is not on the UILayer or ManipulationControls layers.
	/// </summary>
	private bool isObjectClickable(GameObject obj) {

		var clickable = false;

		string layerName = LayerMask.LayerToName(obj.layer);

		if (obj.GetComponent<UIButton>()
			|| obj.GetComponent<UIButtonSelectable>()
			|| obj.GetComponent<OnDragShape>()
			|| obj.GetComponent<UIInput>()
			|| obj.GetComponent<UIToggle>()
		)
		{
			if (!obj.GetComponent<BrowserItemClick>()
				&& layerName != "UILayer" && layerName != "ManipulationControls")
			{
				clickable = true;
			}
		}

		return clickable;
	}
}
