/*
 * Runs the app's internet connectivity checks and the login flow that depends on them.
 * InternetConnectionManager starts a first TestConnection and waits for it and for LoginManager to
 * start. It then auto-logs in or shows the login screen, and after that polls TestConnection on an
 * interval that depends on whether the app is online. TestConnection, SetOfflineState,
 * LogInOffline and SetForcedOfflineMode share m_bIsConnectedToInternet, m_bAbortConnectionTest,
 * m_fLastQueryTime, offlineFromLogin, _connectCount and connectionAvailable, which decide when the
 * next test runs and how a regained connection is handled. Proxy settings can come from a PAC file
 * and are saved to PlayerPrefs before a fresh test starts.
 */
using UnityEngine.UI;
using System.Linq;
using System.Security.Cryptography;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Net.Sockets;
using SmartLocalization;
using UnityEngine;
using Debug = UnityEngine.Debug;

public partial class SocialManager : MonoBehaviour
{
	/// <summary>
	/// Downloads the PAC file and leaves the target of its last "return \"PROXY ...\"" in
	/// pacFileAddress. pacFileAddress stays empty when the download times out after about 10
	/// seconds of frame time, errors or returns no bytes. Callers must yield on this coroutine
	/// before reading pacFileAddress.
	/// </summary>
	IEnumerator GetAddressFromPacFile(string proxyAddress)
	{
		// Cleared first so a failed download never leaves an earlier result behind.
		pacFileAddress = "";
		WWW pacFile = new WWW(proxyAddress);
		float timer = 0;
		bool timedOut = false;
		// An abort leaves timedOut false, so only the error and byte checks below gate the parse.
		while (!pacFile.isDone && !m_bAbortConnectionTest)
		{
			if (timer > 10f)
			{
				timedOut = true;
				break;
			}
			timer += Time.deltaTime;
			yield return null;
		}
		if (!timedOut && pacFile.error == null && pacFile.bytesDownloaded != 0)
		{
			// LastIndexOf takes the final proxy return in the script, so earlier branches are
			// ignored.
			int indexOfProxyStart = pacFile.text.LastIndexOf("return \"PROXY ");
			if (indexOfProxyStart >= 0)
			{
				// 14 is the length of 'return "PROXY '. Example: 'return "PROXY host:8080;
				// DIRECT";' gives 'host:8080; DIRECT";' here, which the split on ';' and the quote
				// removal reduce to 'host:8080'.
				pacFileAddress = pacFile.text.Substring(indexOfProxyStart + 14);
				string[] split = pacFileAddress.Split(';');
				if (split != null && split.Length > 0)
				{
					pacFileAddress = split[0].Replace("\"", "");
				}
			}
		}
	}

	/// <summary>
	/// Splits an address on ':' into host and port, leaving either empty when absent. A leading
	/// 'key=' on the host is cut off, so 'proxy=host:8080' gives host 'host' and port '8080'.
	/// Pieces after the second are ignored.
	/// </summary>
	void GetHostAndPortFromAddress(string httpAddress, out string proxyHost, out string proxyPort)
	{
		proxyHost = "";
		proxyPort = "";
		string[] split = httpAddress.Split(new string[] { ":" }, StringSplitOptions.RemoveEmptyEntries);
		if (split.Length > 0)
		{
			proxyHost = split[0];
			if (proxyHost.Contains("="))
			{
				proxyHost = proxyHost.Substring(proxyHost.IndexOf("=") + 1);
			}
		}
		if (split.Length > 1)
		{
			proxyPort = split[1];
		}
	}

	/// <summary>
	/// Owns the connection lifecycle: a first test, a one-time choice between default-user login,
	/// auto-login and the login screen, then an endless polling loop. Each start takes a new run
	/// number, and the waits check it so that a superseded run exits instead of acting twice.
	/// </summary>
	IEnumerator InternetConnectionManager()
	{
		int run = ++connectionManagerRun;
		initialConnectionTestInProgress = true;
		m_bAbortConnectionTest = false;

		// Resets the stored proxy flag and selects the WWW/native request path in TestConnection.
		PlayerPrefs.SetInt("proxyEnabled", 0);
		_useWWW = true;

		// Started, not yielded, so the loop below can also wait for LoginManager. TestConnection
		// clears initialConnectionTestInProgress when it fails while offline or when it newly
		// gains a connection.
		StartCoroutine(TestConnection(m_sUrlFirstConnection));
		Debug.Log("initialConnectionTestInProgress " + initialConnectionTestInProgress + " loginreg started " + LoginManager.Instance.hasStarted);
		while (initialConnectionTestInProgress || !LoginManager.Instance.hasStarted) //wait for connection test to complete, wait for login panel to initialise. don't want UI messing over
		{
			yield return null;
		}
		// If GoOfflineOrTryHTTP started another run meanwhile, this run stops before logging in.
		if (run != connectionManagerRun)
		{
			yield break;
		}
		// Only a stored 1 means on; a missing key counts as off.
		bool bAutoLogIn = PlayerPrefs.GetInt("AutoLogin", 0) == 1;
		if (isImageMaker)
		{
			LoginManager.Instance.LoginDefaultUser ();
		}
		else if (bAutoLogIn)
		{
			LoginManager.Instance.autoLoginDotLoadingParent.SetActive(true);
			if (string.IsNullOrEmpty(pendingCleverUID))
			{
				LoginManager.Instance.autoLoginLabel.text = "Logging in as [c][0D598F]" + LoginManager.Instance.usernameInputText + "[-][/c]...";
				LoginManager.Instance.autoLoginLabel.gameObject.SetActive(true);
			}
			if (LoginManager.Instance._loadingDotIndex < 2)
			{
				LoginManager.Instance.FillLoadingCube ();
			}
			// Even when online, stored local credentials are tried first through LogInOffline.
			if (m_bIsConnectedToInternet)
			{
				bool loggedInOffline = LogInOffline();
				if (MakerAssets.showTimeStamps)
					Debug.LogWarning("Timestamp: " + new TimeSpan(DateTime.Now.Ticks - MakerAssets.ticksAtStart).TotalSeconds.ToString("N2") + " - login user request");

				if (loggedInOffline == false)
				{
					// Credentials are tried in a fixed order: typed username, pending OAuth token,
					// stored session tokens, then pending UID. The first non-empty one wins.
					if (LoginManager.Instance.usernameInputText != "")
					{
						LoginUser(LoginManager.Instance.usernameInputText, LoginManager.Instance.gameObject, null, "", "", true);
					}
					else if (pendingOauthToken != "")
					{
						LoginWithSchoology(LoginManager.Instance.gameObject);
					}
					else if (m_sClientSessionToken != "" && m_sSessionToken != "")
					{
						LoginUser("", LoginManager.Instance.gameObject, null, "", "", true);
					}
					else if (pendingCleverUID != "")
					{
						LoginWithClever(LoginManager.Instance.gameObject);
					}
					else
					{
						Debug.LogError("username input shouldn't be empty during auto login");
					}
				}
			}
			else
			{
				// When the first test left the app offline, the app logs in offline with the saved
				// UserID, which defaults to 0.
				Debug.Log("offline auto-login: user " + LoginManager.Instance.usernameInputText);
				HandleSocialEvents.Instance.LoginOffline(LoginManager.Instance.usernameInputText, m_sPassword, PlayerPrefs.GetInt("UserID", 0));
			}
		}

		// The start scene is loaded only if its reference manager does not exist yet, and this run
		// waits for the load.
		if (ReferenceManagerStart.Instance == null)
		{
			yield return StartCoroutine(LoginManager.Instance.LoadStartScene());
		}

		if (!isImageMaker && !bAutoLogIn)
		{
			if(LoginManager.Instance.makersLogoTweener != null && LoginManager.Instance.mainPanelTweener != null)
			{
				// Waits until a smoothed frame time drops to 0.15 s, or until 5 seconds pass. The
				// average starts at 1 and keeps 80% of its old value each frame, so steady 16 ms
				// frames give about 0.80, 0.65, 0.52 and fall below 0.15 after nine frames.
				float testStart = Time.time;
				float deltaTime = 1;
				float smoothingCoeff = 0.8f;
				do {
					yield return null;
					deltaTime = smoothingCoeff*deltaTime + (1-smoothingCoeff) * Time.deltaTime;
				} while (deltaTime > 0.15f && Time.time - testStart < 5);//wait for animations - deltatime greater than x represents the fact that they are playing so this waits for them to be finished

				if (LoginManager.Instance.makersLogoTweener != null)
				{
					LoginManager.Instance.makersLogoTweener.enabled = true;
				}
				if (LoginManager.Instance.mainPanelTweener != null)
				{
					LoginManager.Instance.mainPanelTweener.enabled = true; 
				}
			}
			// A missing UserID key marks a first-time user for the login screen.
			bool isNewUser = !PlayerPrefs.HasKey("UserID");
			LoginManager.Instance.ShowLoginScreen(isNewUser);
		}

		// A test runs only when the app is not forced offline and the interval for the current
		// state has passed since m_fLastQueryTime. SetForcedOfflineMode(false) sets that time to 0
		// so a test starts on the next frame.
		while (true)
		{
			if (run != connectionManagerRun)
			{
				yield break;
			}
			if(forcedOfflineMode || (Time.time - m_fLastQueryTime) < (m_bIsConnectedToInternet ? m_nTestExistingInternetConnectionInterval : m_nTestMissingInternetConnectionInterval))
			{
				yield return null;
				continue;
			}

			m_fLastQueryTime = Time.time;
			m_bAbortConnectionTest = false;
			// Yielded, so this loop has at most one test in flight.
			yield return StartCoroutine(TestConnection(m_sUrlConnectionTest));
		}
	}

	/// <summary>
	/// Requests url and updates the online state from the result, giving up after about 20 seconds
	/// of frame time. connectionTestURLs holds the urls under test, and its count shows whether
	/// other tests are running. The url is removed again when the test finishes.
	/// </summary>
	private IEnumerator TestConnection(string url, bool newProxyDetails = false)
	{
		Debug.Log("connection test starting to " + url + " - currently " + (m_bIsConnectedToInternet ? "Online" : "Offline") + ". Now using " + (_useWWW ? "Unity WWW" : "Best HTTP" + (PlayerPrefs.GetInt("proxyEnabledDeprecated") == 1 ? " through proxy" : " with no proxy")));

		LanguageManager languageManager = LanguageManager.Instance;
		// A second test for the same url waits in one-second steps. It gives up as soon as the app
		// is online, without ever adding the url.
		while(connectionTestURLs.Contains(url))
		{
			Debug.Log("TestConnection waiting for same url " + url);
			yield return new WaitForSeconds(1f);
			if (m_bIsConnectedToInternet)
			{
				Debug.Log("TestConnection already connected - breaking");
				yield break;
			}
		}
		connectionTestURLs.Add(url);

		bool justConnected = false;
		bool proxyEnabled = false;

		String responseString = String.Empty;
		if (_useWWW)
		{
			NativeWebRequest requestNative = null;
			WWW requestWWW = null;
			object request;
			if(usingWebPipe)
			{
				// The current UTC tick count is appended so each request URL differs. The native
				// path adds it with '?', while the WWW path adds it with '&', which expects url to
				// hold a query string already.
				requestNative = webPipe.SendHttpWebRequest(url+"?t="+DateTime.UtcNow.Ticks, null, null, 20);
				request = requestNative;
			}
			else
			{
				requestWWW = new WWW(url + "&t=" + DateTime.UtcNow.Ticks);
				request = requestWWW;
			}
			float timer = 0;
			bool timedOut = false;
			// With a matching simulatedOfflineType, Random.Range(0, 101) yields 0 to 100, so a
			// chance of 30 fails 30 of every 101 draws. Such a draw counts as a timeout without
			// waiting for the request.
			if((simulatedOfflineType == SimluatedOfflineType.ConnectionManagerFails || simulatedOfflineType == SimluatedOfflineType.BothFail) && UnityEngine.Random.Range(0, 101) < simulatedOfflineFailChance)
			{
				Debug.Log("OFFLINE: Fail by chance");
				timedOut = true;
			}
			else
			{
				while ((requestNative != null ? !requestNative.isDone : !requestWWW.isDone) && !m_bAbortConnectionTest)
				{
					timer += Time.deltaTime;
					if (timer >= 20)
					{
						timedOut = true;
						break;
					}
					yield return null;
				}
			}
			// An aborted test still stamps m_fLastQueryTime, which restarts the polling interval.
			if (m_bAbortConnectionTest)
			{
				m_fLastQueryTime = Time.time;
				Debug.Log("Connection test aborted");
			}
			else if (timedOut || GetRequestFailed(request))
			{
				m_fLastQueryTime = Time.time;
				Debug.Log("Connection test to " + url + (timedOut ? " timed out" : " error - " + (requestNative != null ? requestNative.error : requestWWW.error)));
				// Offline side effects apply only when this is the sole test in progress, so one
				// failure among several tests in flight does not change the state.
				if (connectionTestURLs.Count == 1)
				{
					// A failure while offline ends the initial test phase and runs
					// SetOfflineState. A failure while online only clears the connection flags.
					if(!m_bIsConnectedToInternet)
					{
						initialConnectionTestInProgress = false;
						SetOfflineState();
						if (m_bShowConnectionFeedback)
						{
							PopupManager.Instance.ShowInfoPopup(languageManager.GetTextValue("ConnectionErrorTitle"), languageManager.GetTextValue("ConnectionErrorTryAgain"), "OK");
						}
					}
					else
					{
						m_bIsConnectedToInternet = false;
						_connectCount = 0;
						connectionAvailable = false;
					}

					if (LoginManager.Instance.loginUserPanel.activeSelf)
					{
						foreach (GameObject go in LoginManager.Instance.offlineOverlays)
						{
							go.SetActive(true);
						}
						if (activeRegion == EnuRegion.UAE || activeRegion == EnuRegion.UAEStaging)
						{
							LoginManager.Instance.SetOnlineOverlayState(false);
						}
					}
				}
			}
			else
			{
				Debug.Log("Connection test successful! To " + url);
				responseString = GetResponseText(request);
				// Successes for urls other than the first-connection and application-server urls
				// are held one more second before they are reported.
				if(url != m_sApplicationServerAddress && url != m_sUrlFirstConnection)
				{
					yield return new WaitForSeconds(1f);
				}
				// justConnected marks an offline-to-online change; a success while already online
				// changes no connection state below.
				if (!m_bIsConnectedToInternet)
				{
					justConnected = true;
				}
            }

            if (requestNative != null)
            {
                CloseHttpWebRequest(requestNative);
            }

		}
		else
		{ 
			Debug.LogError("BestHTTP removed");
		}

		if (justConnected)
		{
			// After an offline login, _connectCount gates reconnection. Starting from 0, the first
			// two successes only count up to 2 and the third acts. After LogInOffline sets it to
			// 2, the first success acts.
			if (offlineFromLogin)
			{
				if (_connectCount < 2 && !connectionAvailable)
				{
					_connectCount++;
					//keep trying to connect
				}
				else
				{
					// In these cases the connection is only flagged available with state 1.
					// Otherwise the user is logged in again with m_sUsername, unless a login or
					// logout is already running.
					if (activeRegion == EnuRegion.UAE || activeRegion == EnuRegion.UAEStaging || m_nUserID < 0 || ReferenceManagerSplash.Instance.loginScreenCamera.gameObject.activeSelf)
					{
						connectionAvailable = true;
						UserSettings.Instance.SetConnectionState(1);
					}
					else
					{
						if(!m_bLoggingInOutInProgress)
						{
							LoginUser(m_sUsername, LoginManager.Instance.gameObject);
						}
					}
				}
			}
			else
			{
				// OnConnectionGained is raised only after the initial test phase has ended.
				m_bIsConnectedToInternet = true;
				if (!initialConnectionTestInProgress)
				{
					HandleSocialEvents.Instance.OnConnectionGained();
				}
				UserSettings.Instance.SetConnectionState(2);
				if (proxyEnabled)
				{
					if (m_bShowConnectionFeedback)
					{
						PopupManager.Instance.ShowInfoPopup(languageManager.GetTextValue("ConnectionSuccessTitle"), languageManager.GetTextValue("ConnectionProxySuccess"), "OK");
					}
				}
				else
				{
					if (m_bShowConnectionFeedback)
					{
						PopupManager.Instance.ShowInfoPopup(languageManager.GetTextValue("ConnectionSuccessTitle"), languageManager.GetTextValue("ConnectionSuccess"), "OK");
					}
				}
				UserSettings.Instance.connectionIndicatorLabel.color = new Color(0f, 0.6666667f, 12f/255f);
				UserSettings.Instance.connectionIndicatorLabel.GetComponent<TweenColor>().enabled = false;
				UserSettings.Instance.connectionIndicatorLabel.text = LanguageManager.Instance.GetTextValue("ConnectionStatusConnected");
				// Only the first-connection response is inspected. 'create_locked' disables and
				// greys both create-new buttons and enables their tooltips; otherwise analytics is
				// started unless the response holds the disabling keyword.
				if (url == m_sUrlFirstConnection)
				{
					if(responseString.Contains("create_locked"))
					{
						LoginManager.Instance.createNewButton[LoginManager.Instance.visibleIdx].GetComponent<UIButton>().enabled = false;
						LoginManager.Instance.createNewButton[LoginManager.Instance.visibleIdx].GetComponent<UIButtonScale>().enabled = false;
						foreach(MeshRenderer mr in LoginManager.Instance.createNewButton[LoginManager.Instance.visibleIdx].GetComponentsInChildren<MeshRenderer>())
						{
							// Each renderer gets a grey whose three channels all equal its shared
							// material's blue value.
							mr.material.color = new Color(mr.sharedMaterial.color.b, mr.sharedMaterial.color.b, mr.sharedMaterial.color.b);
						}
						foreach(UILabel lab in LoginManager.Instance.createNewButton[LoginManager.Instance.visibleIdx].GetComponentsInChildren<UILabel>())
						{
							lab.color = new Color(0.65f, 0.65f, 0.65f);
						}
						LoginManager.Instance.createNewButton[LoginManager.Instance.visibleIdx].GetComponent<Tooltip>().enabled = true;
						LoginManager.Instance.createNewButtonOnLogin.GetComponent<UIButton>().enabled = false;
						LoginManager.Instance.createNewButtonOnLogin.GetComponent<UIButtonScale>().enabled = false;
						LoginManager.Instance.createNewButtonOnLogin.GetComponent<UISprite>().color = new Color(0.66f, 0.66f, 0.66f);
						foreach (UISprite ss in LoginManager.Instance.createNewButtonOnLogin.GetComponentsInChildren<UISprite>())
						{
							if (ss.gameObject.name.Contains("Border"))
							{
								ss.color = new Color(0.82f, 0.82f, 0.82f);
							}
						}
						foreach (UILabel lab in LoginManager.Instance.createNewButtonOnLogin.GetComponentsInChildren<UILabel>())
						{
							lab.color = new Color(0.82f, 0.82f, 0.82f);
						}
						LoginManager.Instance.createNewButtonOnLogin.GetComponent<Tooltip>().enabled = true;
					}
					else if (!responseString.Contains("disable_smartlook"))
					{
						AnalyticsManager.Instance.StartSmartlook();
					}
				}
			}
			// Any newly gained connection, including the offline-login ones that are only counted,
			// ends the initial test phase.
			initialConnectionTestInProgress = false;
		}
		// Loading indicators are hidden and the feedback flags cleared, unless the test was
		// aborted while m_fLastQueryTime is still 0.
		if (!m_bAbortConnectionTest || m_fLastQueryTime != 0)
		{
			if (m_bShowConnectionFeedback || m_bRetryingProxyConnection)
			{
				LoginManager.Instance.HideLoadingIndicator();
				if (DesignManager.Instance != null)
				{
					DesignManager.Instance.HideLoadingIndicator();
				}
			}
			m_bShowConnectionFeedback = false;
			m_bRetryingProxyConnection = false;
		}

		// Removing the url releases any test waiting on the same url.
		connectionTestURLs.Remove(url);
		Debug.Log("connection test completed - " + (m_bIsConnectedToInternet ? "Online" : "Offline") + " using " + (_useWWW ? "Unity WWW" : "Best HTTP" + (PlayerPrefs.GetInt("proxyEnabledDeprecated") == 1 ? " through proxy" : " with no proxy")));
	}

	/// <summary>
	/// Finds a stored local user whose name matches the typed username, ignoring case, and whose
	/// password equals m_sPassword. With mustBeOfflineUser set, only negative ids count. On a match
	/// it switches to the offline-login state and returns true. _connectCount is set to 2 so the
	/// next successful test acts at once. Otherwise nothing changes and it returns false.
	/// </summary>
	public bool LogInOffline(bool mustBeOfflineUser = true)
	{
		foreach (LocalUser lu in MakerAssets.Instance.GetLocalUsers())
		{
			if (LoginManager.Instance.usernameInputText.ToLower() == lu.username.ToLower())
			{
				if (mustBeOfflineUser == false || lu.id < 0)
				{
					if (m_sPassword == lu.password)
					{
						m_bIsConnectedToInternet = false;
						_connectCount = 2;
						offlineFromLogin = true;
						UserSettings.Instance.SetConnectionState(1);
						HandleSocialEvents.Instance.LoginOffline(LoginManager.Instance.usernameInputText, m_sPassword, lu.id);
						return true;
					}
				}
			}
		}
		return false;
	}

	public void SetForcedOfflineMode(bool forcedOffline)
	{
		SetForcedOfflineMode(forcedOffline, false);
	}

	/// <summary>
	/// Forcing offline aborts any running test and stops the polling loop from starting new ones.
	/// Leaving offline also sets the abort flag, to stop a test that is still waiting. It then sets
	/// m_fLastQueryTime to 0 so the loop tests on its next frame, and m_bShowConnectionFeedback
	/// decides whether that test shows a popup.
	/// </summary>
	public void SetForcedOfflineMode(bool forcedOffline, bool showFeedback)
	{
		Color orangeishLabel = new Color(1f, 0.6f, 0f);
		if (forcedOffline)
		{
			forcedOfflineMode = true;
			m_bIsConnectedToInternet = false;
			m_bAbortConnectionTest = true;
			if (UserSettings.Instance.connectionIndicatorLabel)
			{
				// showFeedback gives an orange label with the failed text; otherwise the label is
				// red with the not-connected text.
				UserSettings.Instance.connectionIndicatorLabel.color = showFeedback ? orangeishLabel : Color.red;
			}
			UserSettings.Instance.connectionIndicatorLabel.text = LanguageManager.Instance.GetTextValue(showFeedback ? "ConnectionStatusFailed" : "ConnectionStatusNotConnected");
			UserSettings.Instance.connectionIndicatorLabel.GetComponent<TweenColor>().enabled = false;
			UserSettings.Instance.UpdateProfileButton(true, true, false);
		}
		else
		{
			forcedOfflineMode = false;
			UserSettings.Instance.connectionIndicatorLabel.GetComponent<TweenColor>().enabled = true;
			UserSettings.Instance.connectionIndicatorLabel.text = LanguageManager.Instance.GetTextValue("ConnectionStatusReconnecting");
			m_bAbortConnectionTest = true;
			m_fLastQueryTime = 0;
			m_bShowConnectionFeedback = showFeedback;
		}
		if (UserSettings.Instance.onlineToggle)
		{
			// The toggle shows online exactly when the app is not forced offline.
			UserSettings.Instance.onlineToggle.value = !forcedOffline;
		}
	}

	/// <summary>
	/// Puts the app offline: clears the connection flags, ends a login or logout in progress,
	/// updates the status label and profile, and refreshes screens that need a connection. It does
	/// nothing while forced offline, and it stops after clearing the flags if UserSettings does not
	/// exist yet.
	/// </summary>
	public void SetOfflineState()
	{
		Debug.Log("Setting offline state");
		if (forcedOfflineMode)
		{
			return;
		}
		m_bIsConnectedToInternet = false;
		_connectCount = 0;
		connectionAvailable = false;
		if (m_bLoggingInOutInProgress)
		{
			OnLoggedOut();
		}
		if (UserSettings.Instance == null)
		{
			Debug.Log("UserSettings instance not set yet");
			return;
		}
		// A user-started test shows an orange failed label; otherwise the label pulses as
		// reconnecting.
		if (m_bUserInitiatedConnectionTest)
		{
			UserSettings.Instance.connectionIndicatorLabel.color = new Color(1f, 0.6f, 0f);
			UserSettings.Instance.connectionIndicatorLabelTween.enabled = false;
			UserSettings.Instance.connectionIndicatorLabel.text = LanguageManager.Instance.GetTextValue("ConnectionStatusFailed");
		}
		else
		{
			UserSettings.Instance.connectionIndicatorLabelTween.enabled = true;
			UserSettings.Instance.connectionIndicatorLabel.text = LanguageManager.Instance.GetTextValue("ConnectionStatusReconnecting");
		}
		UserSettings.Instance.UpdateProfileOnlineStatus();

		//set buildings locked colours
		if(ChallengeManager.Instance != null)
		{
			ChallengeManager.Instance.UpdateBuildingEnabledStates();
			ChallengeManager.Instance.ClosePopupTutorials();
			HomeMenu.Instance.SetUnlockableTabsEnabledState(true);
		}
		if (HeroEditor.Instance != null)
		{
			HeroEditor.Instance.ClearDrawers(false);
		}
		//need to reactivate offline overlay for when logging in
			foreach (GameObject go in LoginManager.Instance.offlineOverlays)
			{
				go.SetActive(true);
			}
		if (activeRegion == EnuRegion.UAE || activeRegion == EnuRegion.UAEStaging)
		{
			LoginManager.Instance.SetOnlineOverlayState(false);
		}
	}

	public void ShowConnectionErrorInfoDuringLogin()
	{
		Debug.Log("ShowConnectionErrorInfoDuringLogin");
		LanguageManager languageManager = LanguageManager.Instance;
		if (PlayerPrefs.GetInt("proxyEnabledDeprecated", 0) != 1)
		{
			// The answer comes back by name through GoOfflineOrTryHTTP on this object, and
			// currentPopupData tags which popup it was.
			PopupManager.Instance.ShowYesNoPopup(languageManager.GetTextValue("PopupTitle3"), languageManager.GetTextValue("PopupContent82b"), languageManager.GetTextValue("ButtonGoOffline"), languageManager.GetTextValue("ButtonTryAgain"), gameObject, "GoOfflineOrTryHTTP");
			PopupManager.Instance.currentPopupData = "ConnectionErrorInfoDuringLogin";
		}
	}

	// A newer run of InternetConnectionManager makes older runs end their loop.
	private int connectionManagerRun;

	/// <summary>
	/// Try again restarts InternetConnectionManager, and the run counter makes the old run quit.
	/// Going offline forces offline mode, logs in the default user and shows an info popup.
	/// </summary>
	public void GoOfflineOrTryHTTP(bool tryAgain)
	{
		if (tryAgain)
		{
			// StopCoroutine with a fresh enumerator does not match the running instance; that one
			// ends itself once it sees the newer run.
			StopCoroutine(InternetConnectionManager());
			StartCoroutine(InternetConnectionManager());
		}
		else
		{
			LoginManager.Instance.HideLoadingDots();
			SetForcedOfflineMode(true);
			LoginManager.Instance.HideLoadingIndicator();
			LoginManager.Instance.LoginDefaultUser();
			LanguageManager languageManager = LanguageManager.Instance;
			PopupManager.Instance.ShowInfoPopup(languageManager.GetTextValue("PopupTitleGoOffline"), languageManager.GetTextValue("PopupContentGoOffline"), "");
		}
	}

	/// <summary>
	/// Resolves a PAC url to a host and port, then calls SetProxyInfo again with them. The username
	/// is passed on whole, so its domain is split there.
	/// </summary>
	private IEnumerator SetProxyInfoFromPacFile(string url, string username, string password, bool checkForNewConnection, bool showFeedback)
	{
		yield return StartCoroutine(GetAddressFromPacFile(url));
		string proxyHost = "";
		string proxyPort = "";
		GetHostAndPortFromAddress(pacFileAddress, out proxyHost, out proxyPort);
		SetProxyInfo(true, proxyHost, proxyPort, username, password, checkForNewConnection, showFeedback);
	}

	public void SetProxyInfo(bool enabled, string host, string port, string username, string password, bool checkForNewConnection = true, bool showFeedback = true)
	{
		_useWWW = !enabled;
		PlayerPrefs.SetInt("proxyEnabled", 0);
		if (enabled)
		{
			string domain = "";
			string user = username;
			// A name without a backslash is kept whole, with an empty domain.
			string[] split = username.Split(new string[] { "\\" }, StringSplitOptions.RemoveEmptyEntries);
			if (split.Length > 1)
			{
				domain = split[0];
				user = split[1];
			}
			if (host.EndsWith(".pac"))
			{
				StartCoroutine(SetProxyInfoFromPacFile(host, username, password, checkForNewConnection, showFeedback));
				return;
			}
				PlayerPrefs.SetString("proxyUsername", user);
			PlayerPrefs.SetString("proxyPassword", password);
			PlayerPrefs.SetString("proxyDomain", domain);
			PlayerPrefs.SetString("proxyHost", host);
			PlayerPrefs.SetString("proxyPort", port);
			PlayerPrefs.SetInt("proxyDetailsEnteredManually", 1);

			BestHTTP.HTTPRequest.IgnoreHTTPS = false;
			PlayerPrefs.SetInt("IgnoreHTTPS", 0);
			proxyIgnoreHTTPSTried = false;
			proxyWorkaroundTried = false;
		}
		// SetForcedOfflineMode(false) sets the abort flag, so the flag is cleared after that call
		// and before the test starts. Otherwise the new test would stop at once.
		if(checkForNewConnection)
		{
			m_bIsConnectedToInternet = false;
			m_bRetryingProxyConnection = true;
			LoginManager.Instance.ShowLoadingIndicator();
			SetForcedOfflineMode(false, showFeedback);
			m_bAbortConnectionTest = false;
			StartCoroutine(TestConnection(m_sUrlConnectionTest, false));
		}
	}

	public void GetWifiName()
	{
    }

    public void OnGotWifiName(string wifiName)
	{
		Debug.Log("OnGotWifiName: " + wifiName);
		// A null name is treated as empty, and the printer manager is told only when the name
		// changes.
		if(wifiName == null)
		{
			wifiName = "";
		}
		if(currentWifiName != wifiName)
		{
			PrinterManager.Instance.SwitchedWifiNetwork();
		}
		currentWifiName = wifiName;
	}

	void Update()
	{
		// Replies wait until the start scene's reference manager exists. Then at most one finished
		// reply per frame goes to HandleReply, and it is marked as processing so it is not handled
		// twice.
		if (_repliesPending.Count > 0 && ReferenceManagerStart.Instance != null)//once ready to take calls (basically once past assets loaded) it processes the replies
		{
			foreach (ReplyToProcess replyToProcess in _repliesPending)
			{
				if (replyToProcess.complete && !replyToProcess.processing)
				{
					replyToProcess.processing = true;
					HandleReply(replyToProcess.id);
					break;
				}
			}
		}
		// A pipe that asks for a reset is reset here, unless the app is waiting to exit.
		if(usingWebPipe && webPipe.needReset && !waitingForExit)
		{
			webPipe.ResetPipe();
			webPipe.needReset = false;
		}
	}

	/// <summary>
	/// Shows the progress of the slowest running upload on the bar. lowest starts at 2, above any
	/// progress value, so the bar is left alone when no upload has started or every request has
	/// errored. Example: uploads at 0.3 and 0.7 set the bar to 0.3.
	/// </summary>
	void LateUpdate()
	{
		if (progressBar != null)
		{
			if(numberOfRunningUploads > 0)
			{
				float lowest = 2;

				foreach(object request in uploadRequests)
				{
					WWW www = request as WWW;
					if(www != null && www.error == null)
					{
						if (www.uploadProgress > 0 && www.uploadProgress < lowest)
						{
							lowest = www.uploadProgress;
						}
					}
					else
					{
						NativeWebRequest nativeWebRequest = request as NativeWebRequest;
						if(nativeWebRequest != null && nativeWebRequest.error == null)
						{
							if (nativeWebRequest.uploadProgress > 0 && nativeWebRequest.uploadProgress < lowest)
							{
								lowest = nativeWebRequest.uploadProgress;
							}
						}
					}
				}
				if (lowest < 2 && lowest != progressBar.sliderValue)
				{
					progressBar.sliderValue = lowest;
				}
			}
			else
			{
				// When no uploads are running, the bar is removed and the upload list and count
				// are reset.
				progressBar.DeleteMe();
				progressBar = null;
				numberOfRunningUploads = 0;
				uploadRequests.Clear();
			}
		}
	}
}
