using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using SmartLocalization;
using UnityEngine;

public class PrinterManager : MonoBehaviour
{
	/// <summary>
	/// Singleton reference, assigned in Start rather than Awake, so it stays null for any code that
	/// runs before this component's Start.
	/// </summary>
	public static PrinterManager Instance;

	/// <summary>
	/// Identity string of the chosen printer, in the same form as printer button names, because
	/// buttons are matched to it by name. Disconnect and AP mode set it back to defaultPrinter. Its
	/// starting value "" differs from defaultPrinter, so ConnectionMonitor's STA branch can be
	/// taken before any printer was chosen.
	/// </summary>
	public string currentPrinter = "";

	/// <summary>
	/// Folder used when naming the gcode file; StartPrint fills it on demand through SetGcodePath
	/// while it is still empty.
	/// </summary>
	public string gcodePath = "";

	/// <summary>
	/// Connection state machine; ConnectionMonitor, OnShowConnectionContents and the button
	/// handlers all branch on it, and several callbacks only act in specific states.
	/// </summary>
	public EnuConnectionProcessState connectionProcessStatus;

	/// <summary>
	/// Printer job state; it is compared with &lt; and &gt;= PrintPrinting in several places, so
	/// the order of the enum values is part of the logic.
	/// </summary>
	public EnuPrinterState printerStatus;

	public Transform printerButtonGrid;

	public GameObject printerButton;

	public UIButton refreshPrinterListButton;

	public UILabel printersFoundLabel;

	public UILabel noPrintersFoundLabel;

	/// <summary>
	/// Start forces this to false before testing it, so the device check and InitPrinterConnection
	/// call that follow it in Start are not reached.
	/// </summary>
	public bool showPrinterTab;

	public bool isConnected;

	/// <summary>
	/// True from SearchForPrinters until AllPrintersReceived handles a list; ConnectionMonitor
	/// waits on it for up to 10 s, and OnButtonBack uses it to pick the state to return to.
	/// </summary>
	public bool searchingForPrinters;

	private bool skippedConnectionMonitorOnce;

	/// <summary>
	/// Status string last passed to OnPrintStatus, written at its end; it lets the phase branches
	/// reset or restart the progress bar only when a phase begins, not on every repeat message.
	/// </summary>
	public string previousPrintStatus = "";

	/// <summary>
	/// Name shown when another user holds the printer; OnConnectFail fills it from the fail reason.
	/// </summary>
	public string otherUserName = "";

	private bool switchingMode;

	/// <summary>
	/// Set once wifi details are sent (SetWifiDetails) or the printer is reset to AP (OnSetAPMode).
	/// While it is set, ConnectionMonitor does nothing and SearchForPrinters uses the
	/// SearchingAfterSTA state. OnServerConnectionGained and OnConnected clear it.
	/// </summary>
	private bool modeWasJustSet;

	private bool applicationPausedSinceModeSet;

	public PrinterButton currentPrinterButton;

	/// <summary>
	/// Set by StartLoadingFilament and cleared by StopLoadingFilament; it decides whether heating
	/// readings move printerStatus to LoadHeating and whether the setup cancel button stops
	/// loading.
	/// </summary>
	private bool loadFilamentRequested;

	/// <summary>
	/// Whether the current design can be printed; with no printer job running, it controls the
	/// shields over the quality and print tabs.
	/// </summary>
	public bool isDesignPrintable;

	/// <summary>
	/// StartPrint sets this when the settings string stored under the design's uid equals the
	/// current settings, so a file already made with those settings can be reused. OnPrintStatus
	/// reads it on FileOpenError to force a fresh slice. A StartPrint call made while it is already
	/// true sets it to false.
	/// </summary>
	private bool isTryingToPrintExistingFile;

	/// <summary>
	/// Time.time at which ConnectionMonitor's idle wait ends. Other methods move it
	/// (ReconnectOnLostConnection sets it 1 s ahead) to bring the next attempt forward, and the
	/// popup shows it as a countdown.
	/// </summary>
	private float connectionRetryTime;

	/// <summary>
	/// Previous OnPrintProgress string; getting the same value again while printerStatus is
	/// PrintPausing is taken as confirmation that the pause took effect.
	/// </summary>
	private string lastPrintProgress = "";

	public UILabel connectionStatusLabel;

	public UploadProgressBar printerListProgressBar;

	public UILabel printingStatusLabel;

	/// <summary>
	/// Placeholder printer entry of the form "name,address" used for AP mode and after a
	/// disconnect; AllPrintersReceived never makes a button for an item equal to it.
	/// </summary>
	private string defaultPrinter = "default,192.168.0.100";

	/// <summary>
	/// Wifi name recorded when the last search started.
	/// </summary>
	private string	_lastWifiSearch	= string.Empty;

	/// <summary>
	/// Addresses that AllPrintersReceived leaves out of the printer list; SwitchedWifiNetwork
	/// empties it.
	/// </summary>
	private List<string>	_resetIps	= new List<string>();

	/// <summary>
	/// Address to "seen in the current search". SearchForPrinters marks every entry false,
	/// AllPrintersReceived marks seen ones true, and StopSearching removes unseen ones with their
	/// buttons. It stays null until the first SearchForPrinters, and StopSearching,
	/// AllPrintersReceived and OnSetAPMode use it without a null check.
	/// </summary>
	public Dictionary<string, bool>	printerIPsFoundInSearch;

	/// <summary>
	/// Coroutine handles are kept so that a progress animation can be stopped before a new one
	/// starts on the same bar.
	/// </summary>
	private Coroutine setupProgressBarUpdateFunction;

	private Coroutine apModeProgressBarUpdateFunction;

	public UploadProgressBar printingProgressBar;

	private Coroutine printingProgressBarUpdateFunction;


	private Coroutine detectingFinishFunction;

	/// <summary>
	/// True while a print is being sent or run on the printer; it keeps GetProgressWhilePrinting
	/// looping, and CancelPrint resets locally only when it is false.
	/// </summary>
	public bool isPrinting;

	/// <summary>
	/// Uid of the design being printed; UpdateNowPrintingPanel compares against it after its
	/// thumbnail download, so a result for an earlier print is not applied.
	/// </summary>
	private string _printingUid	= string.Empty;

	private Coroutine nowPrintingUpdateFunction;

	public GameObject nowPrintingPanel;

	public UITexture nowPrintingDesignTexture;

	public UILabel nowPrintingTimeLabel;

	public GameObject nowPrintingLoadingIcon;

	public GameObject phoneButtonConnection;

	public GameObject phoneButtonSetup;

	/// <summary>
	/// The phoneButton*Shield objects are active while the matching tab is unavailable: the setup
	/// shield while not connected, and the quality and print shields while the design is not
	/// printable.
	/// </summary>
	public GameObject phoneButtonSetupShield;

	public GameObject phoneButtonQuality;

	public GameObject phoneButtonQualityShield;

	public GameObject phoneButtonPrint;

	public GameObject phoneButtonPrintShield;

	public GameObject printerSettingsPanel;

	public UILabel printerSettingsTitleLabel;

	public GameObject buttonCloseConnectionPanel;

	public GameObject phoneConnectedBackground;

	public GameObject phoneConnectionPopup;

	public GameObject phoneConnectionButtonCancel;

	public GameObject phoneConnectionButtonConfirm;

	public GameObject phoneConnectionButtonBack;

	public GameObject phoneConnectionButtonHelp;

	public GameObject phoneConnectionButtonFinish;

	public UILabel phoneConnectionLabel;

	public GameObject phoneButtonsContents;

	public GameObject phoneConnectionStep1Contents;

	public GameObject phoneConnectionStep2Contents;

	public GameObject phoneWifiContents;

	public GameObject phoneConnectionStep4Contents;

	public GameObject phoneSetupPanel;

	public GameObject phoneSetupMenu;

	public GameObject phoneSetupButtonCancel;

	public GameObject phoneSetupButtonConfirm;

	public GameObject phoneSetupButtonHelp;

	public GameObject phoneSetupTemperatureDisplay;

	public UILabel phoneSetupTemperatureLabel;

	public UILabel phoneSetupTemperatureLabelTarget;

	public GameObject phoneSetupTemperatureCooling;

	public GameObject phoneSetupTemperatureHeating;

	public GameObject phoneSetupLoad;

	public GameObject phoneSetupLoadQuestion;

	public GameObject phoneSetupUnload;

	public GameObject phoneSetupUnloadQuestion;

	public GameObject phoneSetupCalibrate1;

	public GameObject phoneSetupCalibrate2;

	public GameObject phoneSetupCalibrate3;

	public UploadProgressBar phoneSetupProgressBar;

	public GameObject calibrateButtonShields;

	public UILabel phonePreviousCalibrationLabel;

	public UILabel phoneNewCalibrationLabel;

	public GameObject phonePreviousCalibrationLine;

	public GameObject phoneNewCalibrationLine;

	public UISlider phoneQualitySpeedSlider;

	public UISlider phoneQualityStrengthSlider;

	public UIToggle phoneQualitySupportsToggle;

	public GameObject phonePrinterListContents;

	public UploadProgressBar phonePrinterListProgressBar;

	public UIInput phoneInputWifiName;

	public UIInput phoneInputPassword;

	public GameObject phonePrintStatus;

	public GameObject phonePrintConfirm;

	public UILabel phonePrintConfirmTitleLabel;

	public UILabel phonePrintConfirmInfoLabel;

	public GameObject phonePrintButtonCancel;

	public GameObject phonePrintButtonPause;

	public GameObject phonePrintButtonResume;

	public GameObject phonePrintStatus0Icon;

	public GameObject phonePrintStatus1Info;

	public GameObject phonePrintStatus1Icon;

	public GameObject phonePrintStatus2Info;

	public GameObject phonePrintStatus2Icon;

	public GameObject phonePrintStatus3Info;

	public GameObject phonePrintStatus3Icon;

	public GameObject phonePrintStatus4Info;

	public GameObject phonePrintStatus4Icon;

	public UILabel phonePrintStatusInfoLabel;

	/// <summary>
	/// A second set of shields, separate from the phoneButton*Shield fields; these are raised while
	/// the setup or print popup is open or a print job runs, and mostly lowered only once
	/// printerStatus is back to Idle.
	/// </summary>
	public GameObject phoneButtonShieldConnection;

	public GameObject phoneButtonShieldSetup;

	public GameObject phoneButtonShieldQuality;

	public GameObject phoneButtonShieldPrint;

	/// <summary>
	/// Makes InitPrinterConnection do its work once only.
	/// </summary>
	private bool initialised;

	/// <summary>
	/// Start of the current timed phase (slicing, fetching, sending or printing);
	/// SetPrintStatusInfoForTime measures elapsed time from it, so each phase resets it when it
	/// begins.
	/// </summary>
	private float	_startTime					= 0.0f;

	private bool	_pollingProgress			= false;

	/// <summary>
	/// Set when the user confirms an AP reset and cleared by the next SearchForPrinters.
	/// </summary>
	private bool	_printerResetSinceLastSearch	= false;

	/// <summary>
	/// Latest printer list string; it is held here until the debounced AllPrintersReceived parses
	/// it.
	/// </summary>
	private string printerListString = string.Empty;

	/// <summary>
	/// Shields are shown only while the design is unprintable and printerStatus is below
	/// PrintPrinting, so during a running print the quality and print tabs stay usable whatever
	/// design is open.
	/// </summary>
	public void SetDesignPrintable(bool printable)
	{
		isDesignPrintable = printable;
		
		phoneButtonPrintShield.SetActive(!isDesignPrintable && printerStatus < EnuPrinterState.PrintPrinting);
		phoneButtonQualityShield.SetActive(!isDesignPrintable && printerStatus < EnuPrinterState.PrintPrinting);
	}

	/// <summary>
	/// Restores the quality controls from the same PlayerPrefs keys and defaults (0.4, 0.6,
	/// supports on) that StartPrint and SaveAndPrintDesign read, so the defaults must be changed in
	/// all three places together.
	/// </summary>
	private void Start()
	{
		Instance = this;
		LanguageManager.Instance.OnChangeLanguage += OnLanguageChanged;
		phoneQualitySpeedSlider.value = PlayerPrefs.GetFloat("PrintSpeedQuality", 0.4f);
		phoneQualityStrengthSlider.value = PlayerPrefs.GetFloat("PrintStrength", 0.6f);
		phoneQualitySupportsToggle.value = (PlayerPrefs.GetInt("PrintSupports", 1) == 1);
		showPrinterTab = false;
		if (showPrinterTab)
		{
			// Substring checks on SystemInfo.deviceModel that switch the tab off for the matching
			// devices.
			if (SystemInfo.deviceModel.Contains("iPhone OS 6") || SystemInfo.deviceModel.Contains("iPhone OS 7"))
			{
				showPrinterTab = false;
			}
		}
		
		if (showPrinterTab)
		{
			InitPrinterConnection();	
		}
	}

	/// <summary>
	/// Runs its body once per instance; later calls return at once because initialised is already
	/// true.
	/// </summary>
	public void InitPrinterConnection()
	{
		if (initialised)
		{
			return;
		}

		initialised = true;
		
		showPrinterTab = false;
	}

	public void SetGcodePath()
	{
		// The printer's native side answers with its storage folder; here, the app's own data folder.
		OnGotGcodePath(Application.persistentDataPath);
	}

	/// <summary>
	/// Endless coroutine that keeps trying to reach a printer. Each pass picks at most one action
	/// from the wifi name and connection state, then idles until connectionRetryTime. AP attempts
	/// are capped at 3 and STA attempts at 1 through local counters, which are reset when a
	/// connection is up or when a plain search runs. Example: while the phone is on a "minitoy..."
	/// network, it makes up to three AP attempts, each given 10 s, before other branches are tried.
	/// </summary>
	public IEnumerator ConnectionMonitor()
	{
		// Counters are local to the coroutine, so stopping and restarting it also resets the
		// attempt limits.
		int connectAttemptsAPMode = 0;
		int connectAttemptsSTAMode = 0;

		while (true)
		{
			// Default gap between passes is 5 s; the branches below replace it with 2 s or 10 s
			// depending on the outcome.
			connectionRetryTime = Time.time + 5f;
			
			// Nothing is attempted while connected, right after a mode change, or while the popup
			// is waiting on the user (another user holds the printer, or the add-printer question
			// is showing).
			if (!isConnected && !modeWasJustSet && connectionProcessStatus != EnuConnectionProcessState.OtherUserConnected && connectionProcessStatus != EnuConnectionProcessState.AddPrinterQuestion)
			{
				Debug.Log("ConnectionMonitor: current state " + connectionProcessStatus + ", printer " + printerStatus);
				// GetWifiName refreshes SocialManager.currentWifiName; the one-frame yield runs
				// before that name is read by the branches below.
				SocialManager.Instance.GetWifiName();
				yield return null;
				float startTime = Time.time;
				if (LoginManager.Instance.inLoginProcess)
				{
					// Leave connection manager until we're finished logging in to avoid race condition
					connectionRetryTime = Time.time + 2f;
				}
				else if (connectionProcessStatus == EnuConnectionProcessState.SearchingAfterSTA)
				{
					// We've just set the mode to STA so give it a few seconds to connect
					UpdateConnectionStatusLabel();
					// Waits up to 10 s for another callback to move the state out of
					// SearchingAfterSTA, for example a connection or a printer list.
					while (connectionProcessStatus == EnuConnectionProcessState.SearchingAfterSTA && Time.time - startTime < 10f)
					{
						yield return null;
					}

					// If the first 10 s brought nothing, the leftover buttons are pruned and,
					// after 2 s and a fresh wifi name, a second search is run.
					if (connectionProcessStatus == EnuConnectionProcessState.SearchingAfterSTA)
					{
						StopSearching();
						yield return new WaitForSeconds(2f);
						SocialManager.Instance.GetWifiName();
						yield return null;

						// Setting modeWasJustSet first makes SearchForPrinters choose
						// SearchingAfterSTA again, and it also keeps later monitor passes idle
						// until OnServerConnectionGained or OnConnected clears the flag.
						modeWasJustSet = true;
						SearchForPrinters();
						// startTime is reset, so this second search gets its own 10 s window.
						startTime = Time.time;
						while (connectionProcessStatus == EnuConnectionProcessState.SearchingAfterSTA && Time.time - startTime < 10f)
						{
							yield return null;
						}
						// After both windows (about 22 s) the state falls back to WifiNotConnected
						// when no wifi name is known, and to NoPrintersFound otherwise.
						if (connectionProcessStatus == EnuConnectionProcessState.SearchingAfterSTA)
						{
							if (SocialManager.Instance.currentWifiName == "")
							{
								connectionProcessStatus = EnuConnectionProcessState.WifiNotConnected;
							}
							else
							{
								connectionProcessStatus = EnuConnectionProcessState.NoPrintersFound;
							}
						}
					}
					if (phoneConnectionPopup.activeSelf)
					{
						OnShowConnectionContents();
					}
				}
				else if (SocialManager.Instance.currentWifiName.ToLower().StartsWith("minitoy") && connectAttemptsAPMode < 3)
				{
					Debug.Log("ConnectionMonitor: connect in AP mode - wifi network is " + SocialManager.Instance.currentWifiName);
					ConnectInAPMode();
					connectAttemptsAPMode++;
					if (phoneConnectionPopup.activeSelf)
					{
						OnShowConnectionContents();
					}
					startTime = Time.time;
					// Waits up to 10 s for OnConnected to replace ConnectingAPMode; if the state
					// has not changed, Disconnect gives up and resets the UI.
					while (connectionProcessStatus == EnuConnectionProcessState.ConnectingAPMode && Time.time - startTime < 10f)
					{
						yield return null;
					}
					if (connectionProcessStatus == EnuConnectionProcessState.ConnectingAPMode)
					{
						Disconnect();
					}
					if (phoneConnectionPopup.activeSelf)
					{
						OnShowConnectionContents();
					}
					// A failed AP attempt retries after 2 s instead of the default 5 s.
					if (connectionProcessStatus != EnuConnectionProcessState.ConnectedAPMode)
					{
						connectionRetryTime = Time.time + 2f;
					}
				}
				else if ((currentPrinter != defaultPrinter || connectionProcessStatus == EnuConnectionProcessState.ConnectingInSTAMode) && connectAttemptsSTAMode == 0)
				{
					// When ChoosePrinterAndConnect or OnButtonNext has already set
					// ConnectingInSTAMode, the search is skipped and only the wait below runs.
					if (connectionProcessStatus != EnuConnectionProcessState.ConnectingInSTAMode)
					{
						// After a lost connection the known printer is retried without a new
						// search.
						if (connectionProcessStatus == EnuConnectionProcessState.LostConnection)
						{
							ConnectInSTAMode();
							if (phoneConnectionPopup.activeSelf)
							{
								OnShowConnectionContents();
							}
						}
						else
						{
							SearchForPrinters();
							startTime = Time.time;
							// AllPrintersReceived clears searchingForPrinters; if it has not done
							// so within 10 s, the search is stopped and unseen buttons are pruned.
							while (searchingForPrinters && Time.time - startTime < 10f)
							{
								yield return null;
							}
							if (searchingForPrinters)
							{
								Debug.Log("printer search timed out, stopping");
								StopSearching();
							}
							else
							{
								// Buttons are named after their printer entry, so the remembered
								// printer is found by comparing names; the automatic connect
								// happens only while the connection popup is hidden.
								foreach (Transform child in printerButtonGrid)
								{
									PrinterButton component = child.GetComponent<PrinterButton>();
									if (component.name == currentPrinter && !phoneConnectionPopup.activeSelf)
									{
										Debug.Log("ConnectionMonitor: connect in STA mode to " + currentPrinter);
										currentPrinterButton = component;
										connectAttemptsSTAMode++;
										ConnectInSTAMode();
										if (phoneConnectionPopup.activeSelf)
										{
											OnShowConnectionContents();
										}
									}
								}
							}
						}
					}
					// Shared wait for all STA paths: up to 10 s for ConnectedSTAMode or another
					// state, otherwise Disconnect.
					startTime = Time.time;
					while (connectionProcessStatus == EnuConnectionProcessState.ConnectingInSTAMode && Time.time - startTime < 10f)
					{
						yield return null;
					}
					if (connectionProcessStatus == EnuConnectionProcessState.ConnectingInSTAMode)
					{
						Disconnect();
					}
					if (phoneConnectionPopup.activeSelf)
					{
						OnShowConnectionContents();
					}
					// A failed STA attempt retries after 2 s.
					if (connectionProcessStatus != EnuConnectionProcessState.ConnectedSTAMode)
					{
						connectionRetryTime = Time.time + 2f;
					}
				}
				else if (SocialManager.Instance.currentWifiName != "")
				{
					Debug.Log("ConnectionMonitor: search for printers");
					connectAttemptsAPMode = 0;
					connectAttemptsSTAMode = 0;
					SearchForPrinters();
					if (phoneConnectionPopup.activeSelf)
					{
						OnShowConnectionContents();
					}
					startTime = Time.time;
					while (connectionProcessStatus == EnuConnectionProcessState.SearchingForPrinters && Time.time - startTime < 10f)
					{
						yield return null;
					}
					// A search still running after 10 s is stopped so that unseen buttons are
					// removed; SearchingAfterSTA is not affected by StopSearching.
					if (connectionProcessStatus == EnuConnectionProcessState.SearchingForPrinters)
					{
						StopSearching();
					}
					if (phoneConnectionPopup.activeSelf)
					{
						OnShowConnectionContents();
					}
					// Searches are spaced 10 s apart.
					connectionRetryTime = Time.time + 10f;
				}
				else
				{
					if (phoneConnectionPopup.activeSelf)
					{
						OnShowConnectionContents();
					}
					
					connectionRetryTime = Time.time + 10f;
				}
			}
			else if (isConnected)
			{
				connectAttemptsAPMode = 0;
				connectAttemptsSTAMode = 0;
			}
			else
			{
				Debug.Log("Skipping connecction monitor - isConnected " + isConnected + " modeWasJustSet " + modeWasJustSet + " connectionProcessStatus " + connectionProcessStatus + " inLoginProcess " + LoginManager.Instance.inLoginProcess + ", printer " + printerStatus);			
			}

			// Idle wait, refreshing the popup at most about once a second so its countdown text
			// keeps moving; other methods can shorten the wait by lowering connectionRetryTime.
			float lastUIUpdate = Time.time;
			while (Time.time < connectionRetryTime)
			{
				if (phoneConnectionPopup.activeSelf && Time.time - lastUIUpdate > 1f)
				{
					OnShowConnectionContents();
					lastUIUpdate = Time.time;
				}
				yield return null;
			}
		}
	}

	/// <summary>
	/// Only changes local state: currentPrinter becomes the placeholder, which OnButtonNext later
	/// reads as meaning AP, and the state becomes the one ConnectionMonitor waits on.
	/// </summary>
	public void ConnectInAPMode()
	{
		currentPrinter = defaultPrinter;
		connectionProcessStatus = EnuConnectionProcessState.ConnectingAPMode;
	}

	/// <summary>
	/// Sets the state that ConnectionMonitor waits on for up to 10 s before calling Disconnect.
	/// </summary>
	public void ConnectInSTAMode()
	{
		connectionProcessStatus = EnuConnectionProcessState.ConnectingInSTAMode;
	}

	/// <summary>
	/// A new network means earlier exclusions no longer apply, so all addresses may be listed
	/// again.
	/// </summary>
	public void SwitchedWifiNetwork()
	{
		_resetIps.Clear ();
	}

	public void OnDisconnectButtonPressed()

	{
		Disconnect();
	}

	/// <summary>
	/// Resets the local connection state and UI. With currentPrinter back at the placeholder,
	/// ConnectionMonitor stops taking the STA branch unless a connect is requested again.
	/// </summary>
	public void Disconnect()
	{
		connectionProcessStatus = EnuConnectionProcessState.NotConnected;
		isConnected = false;

		if (currentPrinterButton != null)
		{
			currentPrinterButton.SetState(false);
		}

		currentPrinter = defaultPrinter;
		phoneButtonSetupShield.SetActive(true);
		phoneConnectedBackground.SetActive(false);
		phoneConnectionButtonFinish.SetActive(false);
		phoneButtonQualityShield.SetActive(!isDesignPrintable);
		phoneButtonPrintShield.SetActive(!isDesignPrintable);
		UpdateConnectionStatusLabel();
	}

	public void OnGotGcodePath(string path)
	{
		Debug.Log("Gcode path is " + path);
		gcodePath = path;
	}

	/// <summary>
	/// Requests an STA connection to the tapped printer. The state is set before the popup refresh
	/// so the popup shows the printer list view. The choice is saved under "LocalPrinter", and
	/// buttonObj must carry a PrinterButton.
	/// </summary>
	public void ChoosePrinterAndConnect(string printerInfo, GameObject buttonObj)
	{
		connectionProcessStatus = EnuConnectionProcessState.ConnectingInSTAMode;
		phonePrinterListProgressBar.transform.parent.gameObject.SetActive(false);

		if (phoneConnectionPopup.activeSelf)
		{
			OnShowConnectionContents();
		}
		PlayerPrefs.SetString("LocalPrinter", printerInfo);
		currentPrinter = printerInfo;
		currentPrinterButton = buttonObj.GetComponent<PrinterButton>();
		Debug.Log("current printer is " + currentPrinterButton.name);
	}

	/// <summary>
	/// Starts a new search round. Every known address is marked unseen so StopSearching can prune
	/// those that do not reply. The refresh button is locked, and the state becomes
	/// SearchingAfterSTA or SearchingForPrinters depending on modeWasJustSet.
	/// </summary>
	public void SearchForPrinters()
	{
		searchingForPrinters = true;
		if (printerIPsFoundInSearch == null)
		{
			printerIPsFoundInSearch = new Dictionary<string, bool>();	
		}
		else
		{
			// Copying the keys first lets the loop assign through the indexer without enumerating
			// the live key collection.
			foreach (string key in new List<string>(printerIPsFoundInSearch.Keys))
			{
				printerIPsFoundInSearch[key] = false;
			}
		}

		// The refresh button is disabled, tinted and its icon spun; AllPrintersReceived undoes
		// this when a list arrives, and EnableRefreshButton does so after 10 s if none does.
		refreshPrinterListButton.GetComponent<Collider>().enabled = false;
		refreshPrinterListButton.transform.Find("border").GetComponent<UISprite>().color = new Color(0.97633135f, 0.87058824f, 0.67058825f);
		refreshPrinterListButton.transform.Find("inner").GetComponent<UISprite>().color = new Color(0.97633135f, 0.87058824f, 0.67058825f);
		iTween.RotateBy(refreshPrinterListButton.transform.Find("icon").gameObject, iTween.Hash("z", 1f, "time", 6f, "easetype", "linear", "looptype", "loop"));
		// Both calls use the coroutine name, so stopping by name first leaves only one 10 s unlock
		// timer running.
		StopCoroutine("EnableRefreshButton");
		StartCoroutine("EnableRefreshButton");

		_lastWifiSearch = SocialManager.Instance.currentWifiName;
		_printerResetSinceLastSearch = false;

		Debug.Log ("SearchForPrinters " + modeWasJustSet);

		if (modeWasJustSet)
		{
			phonePrinterListProgressBar.transform.parent.gameObject.SetActive(false);
			UpdateConnectionStatusLabel();
			connectionProcessStatus = EnuConnectionProcessState.SearchingAfterSTA;
		}
		else 
		{
			connectionProcessStatus = EnuConnectionProcessState.SearchingForPrinters;
		}
	}

	/// <summary>
	/// Removes buttons for printers not seen in the latest round (absent or marked false), except a
	/// button that is currently connected, and drops their keys too. Only SearchingForPrinters is
	/// demoted to NotConnected; other states are left to the caller.
	/// </summary>
	public void StopSearching()
	{
		foreach (Transform child in printerButtonGrid)
		{
			PrinterButton component = child.GetComponent<PrinterButton>();
			if (!component.connected)
			{
				if (!printerIPsFoundInSearch.ContainsKey(component.ip) || !printerIPsFoundInSearch[component.ip])
				{
					UnityEngine.Object.Destroy(component.gameObject);
					if (printerIPsFoundInSearch.ContainsKey(component.ip))
					{
						printerIPsFoundInSearch.Remove(component.ip);
					}
				}
			}
		}
		if (connectionProcessStatus == EnuConnectionProcessState.SearchingForPrinters)
		{
			connectionProcessStatus = EnuConnectionProcessState.NotConnected;
		}
	}

	public void DelayedSearchForPrinters()
	{
	}

	/// <summary>
	/// Called when the server connection returns. SearchForPrinters runs while modeWasJustSet is
	/// still true, so this search is tagged SearchingAfterSTA, which ConnectionMonitor then watches
	/// once the flag is cleared below.
	/// </summary>
	public void OnServerConnectionGained()
	{
		if (modeWasJustSet && connectionProcessStatus == EnuConnectionProcessState.SettingSTAMode)
		{
			SearchForPrinters();
			if (phoneConnectionPopup.activeSelf)
			{
				OnShowConnectionContents();
			}
		}
		modeWasJustSet = false;
	}

	/// <summary>
	/// Moves the monitor's next pass to 1 s from now without changing connectionProcessStatus. A
	/// LostConnection state then sends the STA branch straight to ConnectInSTAMode when a real
	/// printer is remembered.
	/// </summary>
	public void ReconnectOnLostConnection()
	{
		isConnected = false;

		Debug.Log("ReconnectOnLostConnection - state: connection " + connectionProcessStatus + ", printer " + printerStatus);
		connectionRetryTime = Time.time + 1f;
	}

	/// <summary>
	/// Handles a successful connection; mode "AP" means direct, and any other value is treated as
	/// STA. The steps are: make sure a button exists for currentPrinter, highlight only that
	/// button, update shields and labels, set the connected state, then resume any pending print
	/// work and any calibration stopped while cooling.
	/// </summary>
	public void OnConnected(string mode)
	{
		Debug.Log("OnConnected to minitoy, currentPrinterButton is " + (currentPrinterButton != null ? currentPrinterButton.name : "null") + " - state: connection " + connectionProcessStatus + ", printer " + printerStatus);
		CancelInvoke("ConnectTimeout");
		modeWasJustSet = false;
		isConnected = true;
		bool flag = false;
		foreach (Transform child in printerButtonGrid)
		{
			if (child.name == currentPrinter)
			{
				flag = true;
				break;
			}
		}
		// A printer connected without being in the list (for example, remembered from an earlier
		// session) gets a new button; the placeholder never does.
		if (!flag && currentPrinter != defaultPrinter)
		{
			GameObject gameObject = NGUITools.AddChild(printerButtonGrid.gameObject, printerButton);
			gameObject.GetComponent<PrinterButton>().SetPrinter(currentPrinter);
			printerButtonGrid.GetComponent<UIGrid>().repositionNow = true;
			currentPrinterButton = gameObject.GetComponent<PrinterButton>();
		}

		Debug.Log("currentPrinterButton is now " + (currentPrinterButton != null ? currentPrinterButton.name : "null"));

		foreach (Transform child2 in printerButtonGrid)
		{
			child2.gameObject.GetComponent<PrinterButton>().SetState(currentPrinterButton != null && child2.gameObject == currentPrinterButton.gameObject);
		}



		phoneButtonSetupShield.SetActive(false);
		// The print shield stays down during a running print even for an unprintable design.
		phoneButtonPrintShield.SetActive(!isDesignPrintable && printerStatus != EnuPrinterState.PrintPrinting);
		UpdateConnectionStatusLabel();
		phoneConnectedBackground.SetActive(true);
		phoneConnectionButtonFinish.SetActive(true);

		if (mode == "AP")
		{
			connectionProcessStatus = EnuConnectionProcessState.ConnectedAPMode;
			SocialManager.Instance.SetOfflineState();
		}
		else
		{
			connectionProcessStatus = EnuConnectionProcessState.ConnectedSTAMode;
		}

		if (phoneConnectionPopup.activeSelf)
		{
			OnShowConnectionContents();
		}

		// "PrintReadyForDesign" holds the gcode name: a 36-character design uid followed by the
		// settings string. It is offered for printing only if it still equals the stored
		// started-design and settings keys joined together, e.g. uid +
		// "-quality-0.4-strength-0.6-supports-t". A stored value shorter than 36 characters would
		// make Substring throw.
		string printReadyForDesign = PlayerPrefs.GetString("PrintReadyForDesign");

		if (printReadyForDesign != "")
		{
			string designUid = printReadyForDesign.Substring(0, 36);
			if (PlayerPrefs.GetString("PrintProcessStartedForDesign") + PlayerPrefs.GetString("PrintProcessStartedSettings") == printReadyForDesign)
			{
				LanguageManager languageManager = LanguageManager.Instance;

				string designName = string.Empty;
				DesignInfo di = DesignManager.Instance.GetDesign(designUid);
				if (di != null)
				{
					string title = di.title == string.Empty ? languageManager.GetTextValue("DetailsPanel31") : di.title;
					designName = languageManager.GetTextValue("PrinterReadyToPrintInfo").Replace("<arg>", title);
				}
				else
				{
					designName = languageManager.GetTextValue("PrinterReadyToPrintInfoNoTitle");
				}
				// The answer is delivered to StartReadyToPrintDesign on this object.
				PopupManager.Instance.ShowYesNoPopup(languageManager.GetTextValue("PrinterReadyToPrintTitle"), designName, 
				                                     languageManager.GetTextValue("ButtonYes"), languageManager.GetTextValue("ButtonNo"), 
				                                     base.gameObject, "StartReadyToPrintDesign");
			}
			else
			{
				Debug.Log("Ignored gcode ready for design " + printReadyForDesign);
			}
		}
		else if (PlayerPrefs.GetString("PrintProcessStartedForDesign") != "")
		{
			StartPrint(true, PlayerPrefs.GetString("PrintProcessStartedForDesign"));
		}
		// A calibration that was waiting for the printer to cool is restarted now that the link is
		// back; OnDisconnected cancels its pending retry.
		if (printerStatus == EnuPrinterState.CalibrateCooling)
		{
			StartCalibration();
		}
	}

	private void OnLanguageChanged(LanguageManager thisLanguageManager)
	{
		UpdateConnectionStatusLabel();
	}

	/// <summary>
	/// Shows one of three states: connected (green, with different text when on a "minitoy"
	/// network), connecting (amber) while setting or connecting in STA mode, and not connected
	/// (red) otherwise. Nothing happens until ReferenceManagerStart exists and the label is
	/// assigned.
	/// </summary>
	private void UpdateConnectionStatusLabel()
	{
		if (ReferenceManagerStart.Instance != null && connectionStatusLabel != null)
		{
			if (isConnected)
			{
				string printerMessageType = SocialManager.Instance.currentWifiName.ToLower().StartsWith("minitoy") ? "PrinterConnectedByAP" : "ConnectionStatusConnected";
				string statusMessage = LanguageManager.Instance.GetTextValue(printerMessageType);
				connectionStatusLabel.text = statusMessage;
				connectionStatusLabel.color = new Color32(130, 188, 0, 255);
			}
			else if (connectionProcessStatus == EnuConnectionProcessState.SettingSTAMode || connectionProcessStatus == EnuConnectionProcessState.ConnectingInSTAMode)
			{
				connectionStatusLabel.text = LanguageManager.Instance.GetTextValue("PrinterConnectSTAConnecting");
				connectionStatusLabel.color = new Color32(253, 190, 56, 255);
			}
			else
			{
				connectionStatusLabel.text = LanguageManager.Instance.GetTextValue("ConnectionStatusNotConnected");
				connectionStatusLabel.color = new Color32(239, 55, 66, 255);
			}
		}
	}
	
	/// <summary>
	/// Answer from the "ready to print" popup. On yes in AP mode with the connection popup open,
	/// the popup is closed and the print tab opened in PrintFetchingGcode first. OnGcodeReceived
	/// then checks the stored name against the started-design keys again, and sends only when
	/// connected.
	/// </summary>
	private void StartReadyToPrintDesign(bool print)
	{
		if (print)
		{
			string printReadyForDesign = PlayerPrefs.GetString("PrintReadyForDesign");
			Debug.Log("StartReadyToPrintDesign with connectionProcessStatus: " + connectionProcessStatus + ", printerStatus: " + printerStatus + " and designReadyToPrint: " + printReadyForDesign);
			if (connectionProcessStatus == EnuConnectionProcessState.ConnectedAPMode)
			{
				if (phoneConnectionPopup.activeSelf)
				{				
					phoneButtonConnection.GetComponent<UIButtonSelectable>().isSelected = false;
					phoneConnectionPopup.SetActive(false);
					phoneButtonShieldSetup.SetActive(false);
					phoneButtonShieldQuality.SetActive(false);
					phoneButtonShieldPrint.SetActive(false);
					printerStatus = EnuPrinterState.PrintFetchingGcode;
					phoneButtonPrint.GetComponent<UIButtonSelectable>().isSelected = true;
					OnButtonPrint();
				}
			}			
			OnGcodeReceived(printReadyForDesign);
		}
	}

	/// <summary>
	/// Maps connected states to LostConnection and connecting states to NotConnected; other states
	/// are kept. ReconnectOnLostConnection runs only if the link was up, and then the UI is reset
	/// as in Disconnect, except that currentPrinter is kept for the retry.
	/// </summary>
	public void OnDisconnected()
	{
		Debug.Log("OnDisconnected from minitoy / " + connectionProcessStatus + ", isConnected: " + isConnected);
		if (connectionProcessStatus == EnuConnectionProcessState.ConnectedAPMode || connectionProcessStatus == EnuConnectionProcessState.ConnectedSTAMode)
		{
			connectionProcessStatus = EnuConnectionProcessState.LostConnection;
		}
		else if (connectionProcessStatus == EnuConnectionProcessState.ConnectingAPMode || connectionProcessStatus == EnuConnectionProcessState.ConnectingInSTAMode)
		{
			connectionProcessStatus = EnuConnectionProcessState.NotConnected;
		}

		if (currentPrinterButton)
		{
			currentPrinterButton.SetState(false);
		}
		if (isConnected)
		{
			isConnected = false;
			ReconnectOnLostConnection();
		}
		UpdateConnectionStatusLabel();
		phoneConnectedBackground.SetActive(false);
		phoneConnectionButtonFinish.SetActive(false);
		phoneButtonSetupShield.SetActive(true);
		phoneButtonQualityShield.SetActive(!isDesignPrintable);
		phoneButtonPrintShield.SetActive(!isDesignPrintable);
		// Stops the 10 s calibration retry scheduled by OnStartCalibration, because it needs the
		// link.
		if (printerStatus == EnuPrinterState.CalibrateCooling)
		{
			CancelInvoke("StartCalibration");
		}
	}

	/// <summary>
	/// A reason beginning with "OtherUser" means the printer is held by someone else. The state
	/// then becomes OtherUserConnected, which ConnectionMonitor leaves alone until the user acts.
	/// Any other reason just returns to NotConnected.
	/// </summary>
	public void OnConnectFail(string reason)
	{
		Debug.Log("OnConnectFail " + reason);
		if (reason.StartsWith("OtherUser"))
		{
			connectionProcessStatus = EnuConnectionProcessState.OtherUserConnected;
			// The user name is the text after the first 10 characters, i.e. after "OtherUser" and
			// one separator, e.g. "OtherUser/abc" gives "abc". A reason shorter than 10 characters
			// makes Substring throw.
			otherUserName = reason.Substring(10);
			if (phoneConnectionPopup.activeSelf)
			{
				OnShowConnectionContents();
			}
		}
		else
		{
			connectionProcessStatus = EnuConnectionProcessState.NotConnected;
		}
	}

	public void OnApplicationPause(bool pauseStatus)
	{
	}

	public void OnShowPrinterContents()
	{
	}

	public void OnRefreshPrinterListButtonPressed()
	{
		SearchForPrinters();
	}

	/// <summary>
	/// Rebuilds the connection popup for the current state. The else-if chain is checked in order,
	/// so the specific states win over the fallback "minitoy" wifi test and the plain connected and
	/// not-connected views. The confirm button is first centred and hidden cancel, and two-button
	/// layouts then move confirm to x=41 and back to x=-41.
	/// </summary>
	public void OnShowConnectionContents()
	{
		Debug.Log("OnShowConnectionContents " + connectionProcessStatus);

		phoneConnectionButtonCancel.SetActive(false);
		phoneConnectionButtonConfirm.transform.localPosition = new Vector3(0f, phoneConnectionButtonConfirm.transform.localPosition.y, phoneConnectionButtonConfirm.transform.localPosition.z);
		OnShowAnyPrinterPopup();
		if (phoneConnectionButtonHelp)
		{
			phoneConnectionButtonHelp.SetActive(false);
		}
		// && binds tighter than ||, so this reads as (connected in STA) or any searching or
		// connecting-in-STA state; all of these show the printer list view.
		if (isConnected && connectionProcessStatus == EnuConnectionProcessState.ConnectedSTAMode || connectionProcessStatus == EnuConnectionProcessState.SearchingForPrinters || connectionProcessStatus == EnuConnectionProcessState.NoPrintersFound || connectionProcessStatus == EnuConnectionProcessState.ConnectingInSTAMode || connectionProcessStatus == EnuConnectionProcessState.SearchingAfterSTA)
		{
			phoneConnectionStep1Contents.SetActive(false);
			phoneConnectionStep2Contents.SetActive(false);
			phoneWifiContents.SetActive(false);
			phoneButtonsContents.SetActive(false);
			phoneConnectionLabel.gameObject.SetActive(false);
			phonePrinterListProgressBar.transform.parent.gameObject.SetActive(false);
			// The "no printers" label appears only in the search or none-found states, and only
			// when the list is empty.
			noPrintersFoundLabel.gameObject.SetActive((connectionProcessStatus == EnuConnectionProcessState.NoPrintersFound || connectionProcessStatus == EnuConnectionProcessState.SearchingForPrinters) && printerButtonGrid.transform.childCount == 0);
			printersFoundLabel.text = LanguageManager.Instance.GetTextValue("PrinterPrintersFoundOn").Replace("<arg>", SocialManager.Instance.currentWifiName);
			phoneConnectionStep4Contents.SetActive(true);
		}
		else if (connectionProcessStatus == EnuConnectionProcessState.AddPrinterQuestion)
		{
			phoneConnectionStep1Contents.SetActive(true);
			phoneConnectionStep2Contents.SetActive(false);
			phoneWifiContents.SetActive(false);
			phoneConnectionStep4Contents.SetActive(false);
			phoneButtonsContents.SetActive(true);
			phoneConnectionButtonCancel.SetActive(false);
			phoneConnectionButtonConfirm.transform.localPosition = new Vector3(41f, phoneConnectionButtonConfirm.transform.localPosition.y, phoneConnectionButtonConfirm.transform.localPosition.z);
			phoneConnectionButtonBack.transform.localPosition = new Vector3(-41f, phoneConnectionButtonConfirm.transform.localPosition.y, phoneConnectionButtonConfirm.transform.localPosition.z);
			phoneConnectionButtonConfirm.SetActive(true);
			phoneConnectionButtonBack.SetActive(true);
			phoneConnectionLabel.text = LanguageManager.Instance.GetTextValue("PrinterConnectNotConnected");
			phoneConnectionLabel.gameObject.SetActive(true);
		}
		else if (connectionProcessStatus == EnuConnectionProcessState.WifiNotConnected)
		{
			phoneConnectionStep1Contents.SetActive(false);
			phoneConnectionStep2Contents.SetActive(false);
			phoneWifiContents.SetActive(false);
			phoneConnectionStep4Contents.SetActive(false);
			phonePrinterListProgressBar.transform.parent.gameObject.SetActive(false);
			phoneConnectionButtonConfirm.SetActive(true);
			phoneConnectionButtonCancel.SetActive(false);
			phoneConnectionButtonBack.SetActive(false);
			phoneButtonsContents.SetActive(true);
			phoneConnectionLabel.text = LanguageManager.Instance.GetTextValue("PrinterConnectSTANoWiFi");
			phoneConnectionLabel.gameObject.SetActive(true);
		}
		else if (connectionProcessStatus == EnuConnectionProcessState.SettingSTAMode)
		{
			UpdateConnectionStatusLabel();
			phoneConnectionStep1Contents.SetActive(false);
			phoneConnectionStep2Contents.SetActive(false);
			phoneWifiContents.SetActive(false);
			phoneConnectionStep4Contents.SetActive(false);
			phoneButtonsContents.SetActive(false);
			phoneConnectionLabel.text = LanguageManager.Instance.GetTextValue("PrinterConnectSTA3");
			phoneConnectionLabel.gameObject.SetActive(true);
		}
		else if (connectionProcessStatus == EnuConnectionProcessState.OtherUserConnected)
		{
			phoneConnectionStep1Contents.SetActive(false);
			phoneConnectionStep2Contents.SetActive(false);
			phoneWifiContents.SetActive(false);
			phoneConnectionStep4Contents.SetActive(false);
			phoneButtonsContents.SetActive(true);
			phoneConnectionButtonCancel.SetActive(false);
			phoneConnectionButtonConfirm.SetActive(true);
			phoneConnectionButtonBack.SetActive(true);
			phoneConnectionButtonConfirm.transform.localPosition = new Vector3(41f, phoneConnectionButtonConfirm.transform.localPosition.y, phoneConnectionButtonConfirm.transform.localPosition.z);
			phoneConnectionButtonBack.transform.localPosition = new Vector3(-41f, phoneConnectionButtonConfirm.transform.localPosition.y, phoneConnectionButtonConfirm.transform.localPosition.z);
			phoneConnectionLabel.text = LanguageManager.Instance.GetTextValue("PrinterConnectOtherUser").Replace("<arg>", otherUserName);
			phoneConnectionLabel.gameObject.SetActive(true);
		}
		else if (connectionProcessStatus == EnuConnectionProcessState.EnteringWifiDetails)
		{
			phoneConnectionStep1Contents.SetActive(false);
			phoneConnectionStep2Contents.SetActive(false);
			phoneWifiContents.SetActive(true);
			phoneConnectionStep4Contents.SetActive(false);
			phoneButtonsContents.SetActive(true);
			phoneConnectionLabel.text = LanguageManager.Instance.GetTextValue("PrinterConnectSTA2");
			phoneConnectionButtonCancel.SetActive(false);
			phoneConnectionButtonBack.SetActive(true);
			phoneConnectionButtonBack.transform.localPosition = new Vector3(-41f, phoneConnectionButtonCancel.transform.localPosition.y, phoneConnectionButtonCancel.transform.localPosition.z);
			phoneConnectionButtonConfirm.transform.localPosition = new Vector3(41f, phoneConnectionButtonConfirm.transform.localPosition.y, phoneConnectionButtonConfirm.transform.localPosition.z);
		}
		else if (connectionProcessStatus == EnuConnectionProcessState.ConnectingAPMode || !isConnected && SocialManager.Instance.currentWifiName.ToLower().StartsWith("minitoy"))
		{
			phoneConnectionStep1Contents.SetActive(true);
			phoneConnectionStep2Contents.SetActive(false);
			phoneWifiContents.SetActive(false);
			phoneConnectionStep4Contents.SetActive(false);
			phoneButtonsContents.SetActive(false);
			phoneConnectionLabel.text = LanguageManager.Instance.GetTextValue("PrinterConnectAPConnecting");
			phoneConnectionLabel.gameObject.SetActive(true);
		}
		else if (isConnected)
		{
			Debug.Log("is connected / " + connectionProcessStatus);
			if (connectionProcessStatus != EnuConnectionProcessState.ConnectedAPMode)
			{
				Debug.Log("Error1 - connectionProcessStatus " + connectionProcessStatus);
			}
			phoneConnectionStep1Contents.SetActive(false);
			phoneConnectionStep2Contents.SetActive(true);
			phoneWifiContents.SetActive(false);
			phoneConnectionStep4Contents.SetActive(false);
			phoneButtonsContents.SetActive(true);
			phoneConnectionButtonCancel.SetActive(false);
			phoneConnectionButtonBack.SetActive(false);
			phoneConnectionButtonConfirm.transform.localPosition = new Vector3(0f, phoneConnectionButtonConfirm.transform.localPosition.y, phoneConnectionButtonConfirm.transform.localPosition.z);
			phoneConnectionButtonConfirm.SetActive(true);
			phoneConnectionLabel.text = LanguageManager.Instance.GetTextValue("PrinterConnectSTA1").Replace("<arg>", SocialManager.Instance.currentWifiName);
			phoneConnectionLabel.gameObject.SetActive(true);
		}
		else
		{
			Debug.Log("is NOT connected / " + connectionProcessStatus);
			if (connectionProcessStatus != EnuConnectionProcessState.NotConnected && connectionProcessStatus != EnuConnectionProcessState.LostConnection)
			{
				Debug.Log("Error2 - connectionProcessStatus " + connectionProcessStatus);
			}
			phoneConnectionStep1Contents.SetActive(false);
			phoneConnectionStep2Contents.SetActive(false);
			phoneWifiContents.SetActive(false);
			phoneButtonsContents.SetActive(false);
			phoneConnectionLabel.gameObject.SetActive(false);
			printersFoundLabel.text = LanguageManager.Instance.GetTextValue("PrinterPrintersFoundOn").Replace("<arg>", SocialManager.Instance.currentWifiName);
			noPrintersFoundLabel.gameObject.SetActive(connectionProcessStatus == EnuConnectionProcessState.NotConnected && printerButtonGrid.transform.childCount == 0);
		
			phoneConnectionStep4Contents.SetActive(true);
			// The label text is chosen in order: mode just set, on a "minitoy" network, no wifi
			// name, and otherwise a countdown to the next search.
			if (modeWasJustSet && PlayerPrefs.GetString("LocalPrinter") != "STAModeJustSet")
			{
				phoneConnectionLabel.text = LanguageManager.Instance.GetTextValue("PrinterConnectAP1");
			}
			else if (SocialManager.Instance.currentWifiName != null && SocialManager.Instance.currentWifiName.ToLower().StartsWith("minitoy"))
			{
				phoneConnectionLabel.text = LanguageManager.Instance.GetTextValue("PrinterConnect");
			}
			else if (SocialManager.Instance.currentWifiName == "" || SocialManager.Instance.currentWifiName == "")
			{
				phoneConnectionLabel.text = LanguageManager.Instance.GetTextValue("PrinterConnectNotConnected");
			}
			else
			{
				// Seconds until connectionRetryTime, formatted "00", e.g. 7.4 s left shows "07".
				phoneConnectionLabel.text = LanguageManager.Instance.GetTextValue("PrinterConnectSearchSoon").Replace("<arg>", SocialManager.Instance.currentWifiName).Replace("<arg2>", (connectionRetryTime - Time.time).ToString("00")) + "\n\n" + LanguageManager.Instance.GetTextValue("PrinterConnectNotConnected");
			}
		}
	}

	public void OnHideConnectionContents()
	{
		if (printerSettingsPanel.activeSelf)
		{
			CloseCurrentPrinterSettings();
		}
		OnHideAnyPrinterPopup();
	}

	public void OnShowSetupContents()
	{
		phoneButtonShieldConnection.SetActive(true);
		phoneButtonShieldQuality.SetActive(true);
		phoneButtonShieldPrint.SetActive(true);
		OnShowAnyPrinterPopup();
	}

	/// <summary>
	/// Shields are lowered only when the printer is Idle, so they stay up while loading or
	/// calibrating continues in the background.
	/// </summary>
	public void OnHideSetupContents()
	{
		if (printerStatus == EnuPrinterState.Idle)
		{
			phoneButtonShieldConnection.SetActive(false);
			phoneButtonShieldSetup.SetActive(false);
			phoneButtonShieldQuality.SetActive(false);
			phoneButtonShieldPrint.SetActive(false);
		}
		OnHideAnyPrinterPopup();
	}

	/// <summary>
	/// The camera cube controller is switched off while any printer popup is open.
	/// </summary>
	public void OnShowAnyPrinterPopup()
	{
		ReferenceManagerSplash.Instance.cameraCubeController.SetActive(false);
	}

	/// <summary>
	/// It is switched back on one frame later via ShowCameraCubeControllerNextFrame.
	/// </summary>
	public void OnHideAnyPrinterPopup()
	{
		StartCoroutine(ShowCameraCubeControllerNextFrame());
	}

	public IEnumerator ShowCameraCubeControllerNextFrame()
	{
		yield return null;
		ReferenceManagerSplash.Instance.cameraCubeController.SetActive(true);
	}

	/// <summary>
	/// AddPrinterQuestion also pauses ConnectionMonitor and makes AllPrintersReceived skip incoming
	/// lists until the user leaves the question.
	/// </summary>
	public void OnAddPrinterButtonPressed()
	{
		Debug.Log("add printer button pressed");
		connectionProcessStatus = EnuConnectionProcessState.AddPrinterQuestion;
		OnShowConnectionContents();
	}

	/// <summary>
	/// Only a direct (AP) connection can be dropped from this button.
	/// </summary>
	public void OnButtonDisconnect()
	{
		if (connectionProcessStatus == EnuConnectionProcessState.ConnectedAPMode)
		{
			Disconnect();
		}
	}

	public void OnButtonCancel()
	{
		if (connectionProcessStatus == EnuConnectionProcessState.AddPrinterQuestion)
		{
			connectionProcessStatus = EnuConnectionProcessState.SearchingForPrinters;
		}
		else
		{
			connectionProcessStatus = EnuConnectionProcessState.ConnectedAPMode;
		}
		OnShowConnectionContents();
	}

	/// <summary>
	/// Leaving the add-printer or other-user views returns to the list: SearchingForPrinters while
	/// a search runs or buttons exist, and NoPrintersFound when the list is empty. Leaving wifi
	/// entry goes back to the connected-in-AP view.
	/// </summary>
	public void OnButtonBack()
	{
		if (connectionProcessStatus == EnuConnectionProcessState.AddPrinterQuestion || connectionProcessStatus == EnuConnectionProcessState.OtherUserConnected)
		{
			if (connectionProcessStatus == EnuConnectionProcessState.OtherUserConnected)
			{
				UpdateConnectionStatusLabel();
			}
			connectionProcessStatus = (searchingForPrinters ? EnuConnectionProcessState.SearchingForPrinters : ((printerButtonGrid.transform.childCount <= 0) ? EnuConnectionProcessState.NoPrintersFound : EnuConnectionProcessState.SearchingForPrinters));
		}
		else if (connectionProcessStatus == EnuConnectionProcessState.EnteringWifiDetails)
		{
			connectionProcessStatus = EnuConnectionProcessState.ConnectedAPMode;
		}
		OnShowConnectionContents();
	}

	/// <summary>
	/// Confirm button, acting by state. With another user holding the printer, it takes control by
	/// requesting the connect that matches the mode (placeholder printer means AP). In AP mode it
	/// opens wifi entry, and on wifi entry it submits the details.
	/// </summary>
	public void OnButtonNext()
	{
		if (connectionProcessStatus == EnuConnectionProcessState.OtherUserConnected)
		{
			Debug.Log("Gain control - printer is " + currentPrinter + " default " + defaultPrinter);
			if (currentPrinter == defaultPrinter)
			{
				connectionProcessStatus = EnuConnectionProcessState.ConnectingAPMode;
			}
			else
			{
				connectionProcessStatus = EnuConnectionProcessState.ConnectingInSTAMode;
			}
			if (phoneConnectionPopup.activeSelf)
			{
				OnShowConnectionContents();
			}
		}
		else if (connectionProcessStatus == EnuConnectionProcessState.AddPrinterQuestion)
		{
			Debug.Log("Calling OpenWifiSettings - connectionProcessStatus " + connectionProcessStatus);
		}
		else if (connectionProcessStatus == EnuConnectionProcessState.ConnectedAPMode)
		{
			OnShowSTAStep2();
		}
		else if (connectionProcessStatus == EnuConnectionProcessState.EnteringWifiDetails)
		{
			SetWifiDetails();
		}
	}

	/// <summary>
	/// The filament request is checked first, so cancel stops loading in any printer state;
	/// otherwise Idle returns to the menu, and calibration states cancel calibration.
	/// </summary>
	public void OnSetupButtonCancel()
	{
		Debug.Log("OnSetupButtonCancel " + printerStatus);
		if (loadFilamentRequested)
		{
			StopLoadingFilament();
		}
		else if (printerStatus == EnuPrinterState.Idle)
		{
			phoneSetupMenu.SetActive(true);
			phoneSetupCalibrate1.SetActive(false);
		}
		else if (printerStatus == EnuPrinterState.CalibrateCooling || printerStatus == EnuPrinterState.CalibrateMeasuring || printerStatus == EnuPrinterState.CalibrateUserInput)
		{
			CancelCalibration();
		}
	}

	public void OnSetupButtonNext()
	{
		if (printerStatus == EnuPrinterState.Idle)
		{
			StartCalibration();
		}
		else if (printerStatus == EnuPrinterState.LoadLoading)
		{
			StopLoadingFilament();
		}
		else if (printerStatus == EnuPrinterState.CalibrateUserInput)
		{
			SaveCalibration();
		}
	}

	/// <summary>
	/// During or after PrintPrinting it shows the status panel. Otherwise it needs internet, then
	/// asks to prepare a print (not connected) or to start one (connected and Idle). The
	/// no-internet path returns early without raising the other tabs' shields.
	/// </summary>
	public void OnButtonPrint()
	{		
		OnShowAnyPrinterPopup();
		if (printerStatus >= EnuPrinterState.PrintPrinting)
		{
			phonePrintStatus.SetActive(true);
		}
		else
		{
			if (!SocialManager.Instance.m_bIsConnectedToInternet)
			{
				LanguageManager languageManager = LanguageManager.Instance;
				PopupManager.Instance.ShowInfoPopup(languageManager.GetTextValue("ConnectionErrorTitle"), 
				                                    languageManager.GetTextValue("ConnectionErrorTryAgain"), 
				                                    languageManager.GetTextValue("ButtonOk"), null, "");
				phoneButtonPrint.GetComponent<UIButtonSelectable>().isSelected = false;
				return;
			}
			else
			{
				if (!isConnected || printerStatus == EnuPrinterState.Idle)
				{
					LanguageManager languageManager = LanguageManager.Instance;
					phonePrintConfirmTitleLabel.text = (!isConnected) ? languageManager.GetTextValue("PrinterStartPrepare") : languageManager.GetTextValue("PrinterStartPrint");
					phonePrintConfirmInfoLabel.text = (!isConnected) ? languageManager.GetTextValue("PrinterStartPrepareInfo") : languageManager.GetTextValue("PrinterLoadQuestionBeforePrint");
					phonePrintConfirm.SetActive(true);

				}
				else
				{
					Debug.Log("Print status is " + printerStatus);
				}
			}
		}
		phoneButtonShieldConnection.SetActive(true);
		phoneButtonShieldSetup.SetActive(true);
		phoneButtonShieldQuality.SetActive(true);
	}

	public void OnHidePrintContents()
	{
		OnHideAnyPrinterPopup();
		phonePrintStatus.SetActive(false);
		phonePrintConfirm.SetActive(false);
		if (printerStatus == EnuPrinterState.Idle)
		{
			phoneButtonShieldConnection.SetActive(false);
			phoneButtonShieldSetup.SetActive(false);
			phoneButtonShieldQuality.SetActive(false);
		}
	}

	public void OnShowSTAStep2()
	{
		connectionProcessStatus = EnuConnectionProcessState.EnteringWifiDetails;
		if (phoneConnectionPopup.activeSelf)
		{
			OnShowConnectionContents();
		}
	}

	/// <summary>
	/// Saves the entered wifi name and password (an empty password is stored as "dummy") and moves
	/// to SettingSTAMode with modeWasJustSet, so ConnectionMonitor stays idle until the server
	/// connection is back. A 30 s progress animation with 21 steps runs meanwhile.
	/// </summary>
	public void SetWifiDetails()
	{
		string value = phoneInputWifiName.value;
		string text = phoneInputPassword.value;
		if (text == "")
		{
			text = "dummy";
		}
		PlayerPrefs.SetString("LastWifiName", value);
		PlayerPrefs.SetString("LastWifiPassword", text);
		Debug.Log("SetWifiDetails " + value);
		connectionProcessStatus = EnuConnectionProcessState.SettingSTAMode;
		modeWasJustSet = true;
		applicationPausedSinceModeSet = false;
		phonePrinterListProgressBar.transform.parent.gameObject.SetActive(true);

		StartCoroutine(UpdateProgressBar(30f, phonePrinterListProgressBar, 21));

		if (phoneConnectionPopup.activeSelf)
		{
			OnShowConnectionContents();
		}
		if (SocialManager.Instance.forcedOfflineMode)
		{
			SocialManager.Instance.SetForcedOfflineMode(false);
		}
	}

	/// <summary>
	/// Debounce: each list cancels the pending AllPrintersReceived and schedules it 1 s later, so a
	/// burst is handled once using only the last string. Example: lists at 0 s and 0.5 s are
	/// handled at 1.5 s, with the second one.
	/// </summary>
	public void ReceivePrinterList(string printers)
	{
		Debug.Log("ReceivePrinterList " + printers + " isConnected " + isConnected);
		CancelInvoke("AllPrintersReceived");
		printerListString = printers;
		Invoke("AllPrintersReceived", 1f);
	}

	/// <summary>
	/// Unlocks the refresh button, then merges the received list into the button grid, unless an AP
	/// connection or the add-printer question is active.
	/// </summary>
	private void AllPrintersReceived()
	{
		StopCoroutine("EnableRefreshButton");
		refreshPrinterListButton.GetComponent<Collider>().enabled = true;
		refreshPrinterListButton.transform.Find("border").GetComponent<UISprite>().color = new Color(0f, 0.6784314f, 0.65882355f);
		refreshPrinterListButton.transform.Find("inner").GetComponent<UISprite>().color = new Color(0.99215686f, 0.74509805f, 0.21960784f);
		iTween.Stop(refreshPrinterListButton.transform.Find("icon").gameObject);

		if (connectionProcessStatus == EnuConnectionProcessState.ConnectingAPMode || connectionProcessStatus == EnuConnectionProcessState.ConnectedAPMode || connectionProcessStatus == EnuConnectionProcessState.AddPrinterQuestion)
		{
			Debug.Log("Skipping AllPrintersReceived since we're in " + connectionProcessStatus);
			return;
		}

		Debug.Log("AllPrintersReceived " + printerListString + " isConnected " + isConnected);
		phonePrinterListProgressBar.transform.parent.gameObject.SetActive(false);
		// Items are separated by '/', and each item's address is the text after its last comma,
		// e.g. "alpha,x" gives "x". An item without a comma uses the whole item, and an empty list
		// string yields one empty item.
		foreach (string item in printerListString.Split(new char[1]
		{
			'/'
		}))
		{
			var ip = item.Substring(item.LastIndexOf(',') + 1);
			if (!_resetIps.Contains(ip) && item != defaultPrinter)
			{
				// A known address is only marked as seen; a new one gets a button named by
				// SetPrinter, with the scroll view reset around the insert.
				if (printerIPsFoundInSearch.ContainsKey(ip))
				{
					printerIPsFoundInSearch[ip] = true;
				}
				else
				{
					printerIPsFoundInSearch.Add(ip, true);
					printerButtonGrid.transform.parent.GetComponent<UIScrollView>().ResetPosition();
					NGUITools.AddChild(printerButtonGrid.gameObject, printerButton).GetComponent<PrinterButton>().SetPrinter(item);
					printerButtonGrid.transform.parent.GetComponent<UIScrollView>().ResetPosition();
				}
			}
		}
		if (phoneConnectionPopup.activeSelf)
		{
			OnShowConnectionContents();
		}
		phonePrinterListProgressBar.transform.parent.gameObject.SetActive(false);
		// The grid is repositioned one frame later so that the buttons added this frame are
		// included.
		StartCoroutine("RepositionGrid");
		// Clearing the flag ends ConnectionMonitor's wait for this search.
		searchingForPrinters = false;
	}

	private IEnumerator RepositionGrid()
	{
		yield return null;
		printerButtonGrid.GetComponent<UIGrid>().repositionNow = true;
	}

	/// <summary>
	/// Fallback unlock for the refresh button 10 s after a search starts if no list arrived;
	/// SearchForPrinters and AllPrintersReceived stop it by name.
	/// </summary>
	private IEnumerator EnableRefreshButton()
	{
		yield return new WaitForSeconds(10f);
		refreshPrinterListButton.GetComponent<Collider>().enabled = true;
		refreshPrinterListButton.transform.Find("border").GetComponent<UISprite>().color = new Color(0f, 0.6784314f, 0.65882355f);
		refreshPrinterListButton.transform.Find("inner").GetComponent<UISprite>().color = new Color(0.99215686f, 0.74509805f, 0.21960784f);
		iTween.Stop(refreshPrinterListButton.transform.Find("icon").gameObject);
	}

	/// <summary>
	/// Tapping the printer that is already connected does nothing; otherwise the old highlight is
	/// cleared and an STA connect to the tapped printer is requested, using the button's name as
	/// the printer entry.
	/// </summary>
	public void PrinterButtonPressed(GameObject buttonObj)
	{
		if (currentPrinterButton != null)
		{
			if (buttonObj == currentPrinterButton.gameObject && isConnected)
			{
				return;
			}
			currentPrinterButton.SetState(false);
		}
		string printerInfo = buttonObj.name;
		ChoosePrinterAndConnect(printerInfo, buttonObj);

		UpdateConnectionStatusLabel();
	}

	public void ShowCurrentPrinterSettings()
	{
		printerSettingsTitleLabel.text = currentPrinter;
		printerSettingsPanel.SetActive(true);
		buttonCloseConnectionPanel.SetActive(false);
	}

	public void CloseCurrentPrinterSettings()
	{
		printerSettingsPanel.SetActive(false);
		buttonCloseConnectionPanel.SetActive(true);
	}

	public void DisconnectButtonPressed()
	{
		OnDisconnectButtonPressed();
		CloseCurrentPrinterSettings();
	}

	/// <summary>
	/// Only asks for confirmation; the reset starts in ConfirmSetAPMode.
	/// </summary>
	public void ResetButtonPressed()
	{
		SetAPMode();
		CloseCurrentPrinterSettings();
	}

	/// <summary>
	/// While not connected and online, runs a search round and calls itself again 20 s later.
	/// SearchForPrinters replaces the NoPrintersFound state with its own search state, and the flag
	/// is cleared right after so ConnectionMonitor does not wait on this round. When offline, it
	/// only shows the no-wifi view and does not reschedule.
	/// </summary>
	public void PrinterListTimeout()
	{
		Debug.Log("PrinterListTimeout " + isConnected);
		if (!isConnected)
		{
			if (SocialManager.IsConnectedToInternet)
			{
				connectionProcessStatus = EnuConnectionProcessState.NoPrintersFound;
				phonePrinterListProgressBar.transform.parent.gameObject.SetActive(false);
				SearchForPrinters();
				searchingForPrinters = false;
				if (phoneConnectionPopup.activeSelf)
				{
					OnShowConnectionContents();
				}
				Invoke("PrinterListTimeout", 20f);
			}
			else
			{
				connectionProcessStatus = EnuConnectionProcessState.WifiNotConnected;
				if (phoneConnectionPopup.activeSelf)
				{
					OnShowConnectionContents();
				}
			}
		}
	}

	/// <summary>
	/// Result of sending wifi details. On failure, "Disconnected" brings the monitor retry forward.
	/// Any status except "Timeout" shows a popup whose text keys are built from it (status "Foo"
	/// uses "PrinterErrorFooTitle" and "PrinterErrorFoo"). The popup then returns to wifi entry for
	/// another try.
	/// </summary>
	public void OnSetSTAMode(string status)
	{
		Debug.Log("OnSetSTAMode " + status);
		if (status == "Success")
		{
			switchingMode = true;
			switchingMode = false;
		}
		else
		{
			if (status == "Disconnected")
			{
				ReconnectOnLostConnection();
			}
			if (status != "Timeout")
			{
				PopupManager.Instance.ShowInfoPopup(LanguageManager.Instance.GetTextValue("PrinterError" + status + "Title"), LanguageManager.Instance.GetTextValue("PrinterError" + status), LanguageManager.Instance.GetTextValue("ButtonOk"), null, "");
			}
			connectionProcessStatus = EnuConnectionProcessState.EnteringWifiDetails;
			phonePrinterListProgressBar.transform.parent.gameObject.SetActive(false);
			if (phoneConnectionPopup.activeSelf)
			{
				OnShowConnectionContents();
			}
		}
	}

	public void SetAPMode()
	{
		PopupManager.Instance.ShowYesNoPopup(LanguageManager.Instance.GetTextValue("PopupTitleWarning"), LanguageManager.Instance.GetTextValue("PrinterResetQuestion"), LanguageManager.Instance.GetTextValue("ButtonYes"), LanguageManager.Instance.GetTextValue("ButtonCancel"), base.gameObject, "ConfirmSetAPMode", PopupType.warning);
	}

	/// <summary>
	/// On confirm, the list view is replaced by a 30 s progress animation, and the printer is
	/// treated as the placeholder from now on; OnSetAPMode stops the animation.
	/// </summary>
	public void ConfirmSetAPMode(bool confirmed)
	{
		if (confirmed)
		{
			phoneConnectionStep4Contents.SetActive(false);
			phonePrinterListProgressBar.transform.parent.gameObject.SetActive(true);
			phonePrinterListProgressBar.ResetBar();
			apModeProgressBarUpdateFunction = StartCoroutine(UpdateProgressBar(30f, phonePrinterListProgressBar, 21));
			_printerResetSinceLastSearch = true;
			currentPrinter = defaultPrinter;
		}
	}

	/// <summary>
	/// On success, the reset printer's button and address entry are removed (this needs
	/// currentPrinterButton to be set) and OnDisconnected resets the link UI. The state is then
	/// forced to NotConnected, overriding OnDisconnected's mapping. modeWasJustSet is set, and the
	/// placeholder is stored as the "LocalPrinter".
	/// </summary>
	public void OnSetAPMode(string status)
	{
		Debug.Log("OnSetAPMode(" + status + ")");
		if (apModeProgressBarUpdateFunction != null)
		{
			StopCoroutine(apModeProgressBarUpdateFunction);
		}
		phonePrinterListProgressBar.transform.parent.gameObject.SetActive(false);
		if (status == "Success")
		{
			printerIPsFoundInSearch.Remove(currentPrinterButton.ip);
			UnityEngine.Object.Destroy(currentPrinterButton.gameObject);
			switchingMode = true;
			OnDisconnected();
			switchingMode = false;
			modeWasJustSet = true;
			applicationPausedSinceModeSet = false;
			connectionProcessStatus = EnuConnectionProcessState.NotConnected;
			PlayerPrefs.SetString("LocalPrinter", defaultPrinter);
			if (phoneConnectionPopup.activeSelf)
			{
				OnShowConnectionContents();
			}
		}
		else
		{
			if (status == "Disconnected")
			{
				currentPrinterButton.SetState(false);
			}
			else if (status != "Timeout")
			{
				PopupManager.Instance.ShowInfoPopup(LanguageManager.Instance.GetTextValue("PrinterError" + status + "Title"), LanguageManager.Instance.GetTextValue("PrinterError" + status), LanguageManager.Instance.GetTextValue("ButtonOk"), null, "");
			}
		}
	}

	/// <summary>
	/// Fills the bar in half-steps of duration/numDots. Example: 30 s with 21 dots gives a step of
	/// about 1.43; it starts at one step and adds about 0.71 every 0.71 s, so after 40 ticks (about
	/// 28.6 s) it stops and empties the bar. With loop set it wraps to 0 at the end and never
	/// finishes.
	/// </summary>
	public IEnumerator UpdateProgressBar(float duration, UploadProgressBar progressBar, int numDots, bool loop = false)
	{
		float step = duration / numDots;
		float progress = step;
		Debug.Log("Progress bar step " + step + " duration " + duration + " numDots " + numDots);
		while (progress < duration)
		{
			yield return new WaitForSeconds(step * 0.5f);
			progress += step * 0.5f;
			progressBar.sliderValue = progress / duration;
			if (loop && progress >= duration)
			{
				progressBar.ResetBar();
				progress = 0f;
			}
		}
		progressBar.ResetBar();
		yield break;
	}

	/// <summary>
	/// Marks the request and shows only a centred cancel button; the heating and loading callbacks
	/// fill in the rest of the screen.
	/// </summary>
	public void StartLoadingFilament()
	{
		loadFilamentRequested = true;
		phoneSetupTemperatureDisplay.SetActive(false);
		phoneSetupUnloadQuestion.SetActive(false);
		phoneSetupLoadQuestion.SetActive(false);
		phoneSetupButtonConfirm.SetActive(false);
		phoneSetupButtonCancel.transform.localPosition = new Vector3(0f, phoneSetupButtonCancel.transform.localPosition.y, phoneSetupButtonCancel.transform.localPosition.z);
		phoneSetupButtonCancel.SetActive(true);
	}

	/// <summary>
	/// "LoadingSuspended" either continues the load (if still requested) or shows cancel. "Success"
	/// enters LoadLoading and shows the load and unload questions, and other statuses are handled
	/// as errors. Screen.sleepTimeout of -1 keeps the screen on while loading, and the Idle paths
	/// later restore -2, the system setting.
	/// </summary>
	public void OnLoadFilament(string status)
	{
		Debug.Log("OnLoadFilament " + status);
		if (status == "LoadingSuspended")
		{
			if (loadFilamentRequested)
			{
				ContinueLoadingFilament();
			}
			else
			{
				phoneSetupButtonCancel.transform.localPosition = new Vector3(-41f, phoneSetupButtonCancel.transform.localPosition.y, phoneSetupButtonCancel.transform.localPosition.z);
				phoneSetupButtonCancel.SetActive(true);
			}
		}
		else if (status != "Success")
		{
			if (status == "Disconnected")
			{
				ReconnectOnLostConnection();
			}
			else if (status != "Timeout")
			{
				PopupManager.Instance.ShowInfoPopup(LanguageManager.Instance.GetTextValue("PrinterError" + status + "Title"), LanguageManager.Instance.GetTextValue("PrinterError" + status), LanguageManager.Instance.GetTextValue("ButtonOk"), null, "");
			}
		}
		else
		{
			printerStatus = EnuPrinterState.LoadLoading;
			PlayerPrefs.SetString("LastPrinterStatus", printerStatus.ToString());
			Screen.sleepTimeout = -1;
			phoneSetupTemperatureDisplay.SetActive(false);
			phoneSetupUnloadQuestion.SetActive(true);
			phoneSetupLoadQuestion.SetActive(true);
			phoneSetupCalibrate1.SetActive(false);
			phoneSetupCalibrate2.SetActive(false);
			phoneSetupCalibrate3.SetActive(false);
			phoneSetupButtonConfirm.SetActive(true);
			phoneSetupButtonConfirm.transform.localPosition = new Vector3(41f, phoneSetupButtonConfirm.transform.localPosition.y, phoneSetupButtonConfirm.transform.localPosition.z);
			phoneSetupButtonCancel.transform.localPosition = new Vector3(-41f, phoneSetupButtonCancel.transform.localPosition.y, phoneSetupButtonCancel.transform.localPosition.z);
			phoneSetupButtonCancel.SetActive(true);
		}
	}

	public void ContinueLoadingFilament()
	{
	}

	/// <summary>
	/// Shows a temperature reading against a fixed 200 target and moves to LoadHeating when loading
	/// was requested. The reading is parsed with the invariant culture, so a non-numeric value
	/// throws. Colour bands are: under 75, under 150, under 190, and 190 or more.
	/// </summary>
	public void OnHeating(string temperature)
	{
		if (loadFilamentRequested)
		{
			printerStatus = EnuPrinterState.LoadHeating;
			PlayerPrefs.SetString("LastPrinterStatus", printerStatus.ToString());
			Screen.sleepTimeout = -1;
		}
		phoneSetupTemperatureLabelTarget.text = 200 + "º";
		phoneSetupTemperatureLabelTarget.color = new Color32(239, 55, 66, 255);
		phoneSetupTemperatureCooling.SetActive(false);
		phoneSetupTemperatureHeating.SetActive(true);
		phoneSetupTemperatureDisplay.SetActive(true);
		phoneSetupButtonConfirm.SetActive(false);
		phoneSetupButtonCancel.transform.localPosition = new Vector3(0f, phoneSetupButtonCancel.transform.localPosition.y, phoneSetupButtonCancel.transform.localPosition.z);
		phoneSetupButtonCancel.SetActive(true);
		phoneSetupTemperatureLabel.text = temperature + "º";
		float num = float.Parse(temperature, CultureInfo.InvariantCulture);
		if (num < 75f)
		{
			phoneSetupTemperatureLabel.color = new Color32(0, 173, 168, 255);
		}
		else if (num < 150f)
		{
			phoneSetupTemperatureLabel.color = new Color32(252, 190, 54, 255);
		}
		else if (num < 190f)
		{
			phoneSetupTemperatureLabel.color = new Color32(246, 140, 40, 255);
		}
		else
		{
			phoneSetupTemperatureLabel.color = new Color32(239, 55, 66, 255);
			// Each reading of 190 or more pushes HeatingFinished back to 3 s later, so it fires 3
			// s after the last such reading; e.g. 195 at 0 s and 198 at 1 s fire it at 4 s.
			CancelInvoke("HeatingFinished");
			Invoke("HeatingFinished", 3f);
		}
	}

	/// <summary>
	/// Treats heating as done by feeding a "Success" load result, but only if the printer is still
	/// in LoadHeating (a cancel puts it back to Idle).
	/// </summary>
	public void HeatingFinished()
	{
		if (printerStatus == EnuPrinterState.LoadHeating)
		{
			Debug.Log("HeatingFinished ");
			OnLoadFilament("Success");
		}
	}

	/// <summary>
	/// Cancels both the request and any pending HeatingFinished, returns the setup screen to its
	/// menu and lets the screen sleep again.
	/// </summary>
	public void StopLoadingFilament()
	{
		loadFilamentRequested = false;
		CancelInvoke("HeatingFinished");
		phoneSetupMenu.SetActive(true);
		phoneSetupLoad.SetActive(false);
		phoneSetupButtonCancel.transform.localPosition = new Vector3(-41f, phoneSetupButtonCancel.transform.localPosition.y, phoneSetupButtonCancel.transform.localPosition.z);
		phoneSetupButtonCancel.SetActive(true);
		printerStatus = EnuPrinterState.Idle;
		PlayerPrefs.SetString("LastPrinterStatus", printerStatus.ToString());
		Screen.sleepTimeout = -2;
	}

	/// <summary>
	/// A successful stop while printerStatus is PrintPrinting also ends the print locally through
	/// OnStopPrinting.
	/// </summary>
	public void OnStopLoadFilament(string status)
	{
		if (status != "Success")
		{
			if (status == "Disconnected")
			{
				ReconnectOnLostConnection();
			}
		}
		else if (printerStatus == EnuPrinterState.PrintPrinting)
		{
			Debug.Log("OnStopLoadFilament end printing hack - OnStopPrinting");
			OnStopPrinting("Success");
		}
	}

	/// <summary>
	/// Switches the setup screen to the calibration progress page; OnStartCalibration also
	/// schedules this 10 s ahead while the printer is too hot.
	/// </summary>
	public void StartCalibration()
	{
		Debug.Log("StartCalibration - connection state " + connectionProcessStatus + ", printer " + printerStatus);
		phoneSetupButtonConfirm.SetActive(false);
		phoneSetupButtonCancel.SetActive(false);
		phoneSetupCalibrate1.SetActive(false);
		phoneSetupCalibrate2.SetActive(true);
		phoneSetupCalibrate3.SetActive(false);
	}

	/// <summary>
	/// Calibration responses. "OverTemp" means the printer is too hot: the reading after the first
	/// 9 characters (e.g. "OverTemp/92" gives "92") is shown through OnHeating, the target is then
	/// changed to 75 with cooling icons, and a retry is scheduled in 10 s. "PlatformMoving" starts
	/// the progress page once, errors return to the first page, and "Success" moves to user
	/// adjustment.
	/// </summary>
	public void OnStartCalibration(string status)
	{
		Debug.Log("OnStartCalibration " + status);
		if (status.StartsWith("OverTemp"))
		{
			printerStatus = EnuPrinterState.CalibrateCooling;
			PlayerPrefs.SetString("LastPrinterStatus", printerStatus.ToString());
			Screen.sleepTimeout = -1;
			phoneSetupTemperatureDisplay.SetActive(true);
			string temperature = status.Substring(9);
			OnHeating(temperature);
			phoneSetupTemperatureLabelTarget.text = 75 + "º";
			phoneSetupTemperatureLabelTarget.color = new Color32(0, 173, 168, 255);
			phoneSetupTemperatureCooling.SetActive(true);
			phoneSetupTemperatureHeating.SetActive(false);
			phoneSetupProgressBar.gameObject.SetActive(false);
			phoneSetupButtonConfirm.SetActive(false);
			phoneSetupButtonCancel.transform.localPosition = new Vector3(0f, phoneSetupButtonCancel.transform.localPosition.y, phoneSetupButtonCancel.transform.localPosition.z);
			phoneSetupButtonCancel.SetActive(true);
			Invoke("StartCalibration", 10f);
		}
		else if (status == "PlatformMoving")
		{
			// Repeated "PlatformMoving" messages are ignored after the first, so the 30 s /
			// 10-step progress animation is not restarted.
			if (printerStatus != EnuPrinterState.CalibrateMeasuring)
			{
				printerStatus = EnuPrinterState.CalibrateMeasuring;
				PlayerPrefs.SetString("LastPrinterStatus", printerStatus.ToString());
				Screen.sleepTimeout = -1;
				phoneSetupCalibrate1.SetActive(false);
				phoneSetupCalibrate2.SetActive(true);
				phoneSetupTemperatureDisplay.SetActive(false);
				phoneSetupButtonConfirm.SetActive(false);
				phoneSetupButtonCancel.SetActive(false);
				phoneSetupProgressBar.gameObject.SetActive(true);
				phoneSetupProgressBar.ResetBar();


				if (setupProgressBarUpdateFunction != null)
				{
					StopCoroutine(setupProgressBarUpdateFunction);
				}
				setupProgressBarUpdateFunction = StartCoroutine(UpdateProgressBar(30f, phoneSetupProgressBar, 10));
			}
		}
		else if (status != "Success" && status != "")
		{
			phoneSetupCalibrate1.SetActive(true);
			phoneSetupCalibrate2.SetActive(false);
			phoneSetupCalibrate3.SetActive(false);
			phoneSetupButtonConfirm.SetActive(true);
			phoneSetupButtonConfirm.transform.localPosition = new Vector3(41f, phoneSetupButtonConfirm.transform.localPosition.y, phoneSetupButtonConfirm.transform.localPosition.z);
			phoneSetupButtonCancel.transform.localPosition = new Vector3(-41f, phoneSetupButtonCancel.transform.localPosition.y, phoneSetupButtonCancel.transform.localPosition.z);
			phoneSetupButtonCancel.SetActive(true);
			if (status == "Disconnected")
			{
				ReconnectOnLostConnection();
			}
			else if (status != "Timeout")
			{
				string message = LanguageManager.Instance.GetTextValue("PrinterError" + status + "Title");
				string message2 = LanguageManager.Instance.GetTextValue("PrinterError" + status);
				if (message != "")
				{
					PopupManager.Instance.ShowInfoPopup(message, message2, LanguageManager.Instance.GetTextValue("ButtonOk"), null, "");
				}
			}
		}
		else if (status == "Success")
		{
			phoneSetupProgressBar.gameObject.SetActive(false);
			phoneSetupCalibrate2.SetActive(false);
			calibrateButtonShields.SetActive(false);
			phoneSetupCalibrate3.SetActive(true);
			phoneSetupTemperatureDisplay.SetActive(false);
			phoneSetupButtonConfirm.SetActive(true);
			phoneSetupButtonConfirm.transform.localPosition = new Vector3(41f, phoneSetupButtonConfirm.transform.localPosition.y, phoneSetupButtonConfirm.transform.localPosition.z);
			phoneSetupButtonCancel.transform.localPosition = new Vector3(-41f, phoneSetupButtonCancel.transform.localPosition.y, phoneSetupButtonCancel.transform.localPosition.z);
			phoneSetupButtonCancel.SetActive(true);
			printerStatus = EnuPrinterState.CalibrateUserInput;
			PlayerPrefs.SetString("LastPrinterStatus", printerStatus.ToString());
			CalibrationDown();
		}
	}

	public void SaveCalibration()
	{
	}

	/// <summary>
	/// "PlatformMoving" locks the buttons. On "Success" the printer goes back to Idle, and the
	/// setup menu is restored if the panel is open; otherwise OnHideSetupContents runs so that the
	/// shields come down.
	/// </summary>
	public void OnSaveCalibration(string status)
	{
		Debug.Log("OnSaveCalibration " + status);
		if (status == "PlatformMoving")
		{
			phoneSetupButtonCancel.SetActive(false);
			phoneSetupButtonConfirm.SetActive(false);
			calibrateButtonShields.SetActive(true);
		}
		else if (status == "Success")
		{
			printerStatus = EnuPrinterState.Idle;
			PlayerPrefs.SetString("LastPrinterStatus", printerStatus.ToString());
			Screen.sleepTimeout = -2;
			if (phoneSetupPanel.activeSelf)
			{
				phoneSetupMenu.SetActive(true);
				phoneSetupCalibrate3.SetActive(false);
				phoneSetupButtonCancel.transform.localPosition = new Vector3(-41f, phoneSetupButtonCancel.transform.localPosition.y, phoneSetupButtonCancel.transform.localPosition.z);
				phoneSetupButtonCancel.SetActive(true);
			}
			else
			{
				OnHideSetupContents();
			}
		}
		else if (status == "Disconnected")
		{
			ReconnectOnLostConnection();
		}
		else if (status != "Timeout")
		{
			PopupManager.Instance.ShowInfoPopup(LanguageManager.Instance.GetTextValue("PrinterError" + status + "Title"), LanguageManager.Instance.GetTextValue("PrinterError" + status), LanguageManager.Instance.GetTextValue("ButtonOk"), null, "");
		}
	}

	/// <summary>
	/// Resets locally without waiting for the printer and cancels any pending cooling retry;
	/// OnCancelCalibration updates the screen when the printer answers.
	/// </summary>
	public void CancelCalibration()
	{
		phoneSetupButtonCancel.SetActive(false);
		phoneSetupButtonConfirm.SetActive(false);
		printerStatus = EnuPrinterState.Idle;
		PlayerPrefs.SetString("LastPrinterStatus", printerStatus.ToString());
		Screen.sleepTimeout = -2;
		CancelInvoke("StartCalibration");
	}

	public void OnCancelCalibration(string status)
	{
		Debug.Log("OnCancelCalibration " + status);
		if (status == "PlatformMoving")
		{
			calibrateButtonShields.SetActive(true);
		}
		else if (status == "Success")
		{
			phoneSetupMenu.SetActive(true);
			phoneSetupCalibrate2.SetActive(false);
			phoneSetupCalibrate3.SetActive(false);
			phoneSetupButtonCancel.transform.localPosition = new Vector3(-41f, phoneSetupButtonCancel.transform.localPosition.y, phoneSetupButtonCancel.transform.localPosition.z);
			phoneSetupButtonCancel.SetActive(true);
		}
		else if (status == "Disconnected")
		{
			ReconnectOnLostConnection();
		}
		else if (status != "Timeout")
		{
			PopupManager.Instance.ShowInfoPopup(LanguageManager.Instance.GetTextValue("PrinterError" + status + "Title"), LanguageManager.Instance.GetTextValue("PrinterError" + status), LanguageManager.Instance.GetTextValue("ButtonOk"), null, "");
		}
	}

	public void CalibrationUp()
	{
	}

	public void CalibrationDown()
	{
	}

	/// <summary>
	/// Any status other than an "OverTemp..." one or "Success" sends the setup screen back to the
	/// first calibration page.
	/// </summary>
	public void OnUpdateCalibration(string status)
	{
		if (status.StartsWith("OverTemp") || status == "Success")
		{
			return;
		}
		phoneSetupCalibrate1.SetActive(true);
		phoneSetupCalibrate2.SetActive(false);
		phoneSetupCalibrate3.SetActive(false);
		phoneSetupProgressBar.gameObject.SetActive(false);
		phoneSetupTemperatureDisplay.SetActive(false);
		phoneSetupButtonConfirm.SetActive(true);
		phoneSetupButtonConfirm.transform.localPosition = new Vector3(41f, phoneSetupButtonConfirm.transform.localPosition.y, phoneSetupButtonConfirm.transform.localPosition.z);
		phoneSetupButtonCancel.transform.localPosition = new Vector3(-41f, phoneSetupButtonCancel.transform.localPosition.y, phoneSetupButtonCancel.transform.localPosition.z);
		phoneSetupButtonCancel.SetActive(true);
	}

	/// <summary>
	/// Expects "previous/new" offsets, shows each as 8 minus the value, and places each line at
	/// twice that height. Example: "7.5/6.25" shows 0.50 and 1.75 with lines at y=1 and y=3.5. Any
	/// other number of parts is only logged.
	/// </summary>
	public void OnUpdateCalibrationData(string data)
	{
		Debug.Log("OnUpdateCalibrationData " + data);
		string[] array = data.Split(new char[1]
		{
			'/'
		});
		if (array.Length == 2)
		{
			float num = float.Parse(array[0], CultureInfo.InvariantCulture);
			float num2 = float.Parse(array[1], CultureInfo.InvariantCulture);
			float num3 = 8f - num;
			float num4 = 8f - num2;
			phonePreviousCalibrationLabel.text = num3.ToString("F2");
			phoneNewCalibrationLabel.text = num4.ToString("F2");
			phonePreviousCalibrationLine.transform.localPosition = new Vector3(0f, 2f * num3);
			phoneNewCalibrationLine.transform.localPosition = new Vector3(0f, 2f * num4);
		}
		else
		{
			Debug.Log("fail");
		}
	}

	public void OnSpeedQualityChange()
	{
		// UIProgressBar.current is the slider raising this NGUI event; the value is saved under
		// the key StartPrint reads for its settings string.
		float value = UIProgressBar.current.value;
		PlayerPrefs.SetFloat("PrintSpeedQuality", value);
	}

	public void OnStrengthChange()
	{
		float value = UIProgressBar.current.value;
		PlayerPrefs.SetFloat("PrintStrength", value);
	}

	/// <summary>
	/// Saves the supports choice; when both labels are given, the active side is drawn white and
	/// the other in the user toggle colour.
	/// </summary>
	public void OnSupportsToggled(UILabel labelOff = null, UILabel labelOn = null)
	{
		LanguageManager languageManager = LanguageManager.Instance;
		if (phoneQualitySupportsToggle.value)
		{
			PlayerPrefs.SetInt("PrintSupports", 1);
			if (labelOff != null && labelOn != null)
			{
				labelOff.color = UserSettings.Instance.toggleColor;
				labelOn.color = Color.white;
			}
		}
		else
		{
			PlayerPrefs.SetInt("PrintSupports", 0);
			if (labelOff != null && labelOn != null)
			{
				labelOff.color = Color.white;
				labelOn.color = UserSettings.Instance.toggleColor;
			}
		}
	}

	/// <summary>
	/// Picks up a print already running on the printer while the app thinks it is Idle.
	/// StartPrint(true) sets PrintGeneratingSTL and starts PollProgress, and printerStatus is then
	/// overwritten with PrintPrinting, so PollProgress sends at most one request before its loop
	/// ends.
	/// </summary>
	public void OnPrintInProgress()
	{
		if (printerStatus == EnuPrinterState.Idle)
		{
			StartPrint(true);
			printerStatus = EnuPrinterState.PrintPrinting;
			nowPrintingUpdateFunction = StartCoroutine(UpdateNowPrintingPanel());
			PlayerPrefs.SetString("LastPrinterStatus", printerStatus.ToString());
			phoneButtonPrintShield.SetActive(false);
			phonePrintStatus1Info.SetActive(false);
			phonePrintStatus1Icon.SetActive(false);
			phonePrintStatus4Info.SetActive(true);
			phonePrintStatus4Icon.SetActive(true);
			phonePrintButtonCancel.transform.localPosition = new Vector3(-41f, phonePrintButtonCancel.transform.localPosition.y, phonePrintButtonCancel.transform.localPosition.z);
			phonePrintButtonPause.SetActive(true);
			phonePrintButtonPause.GetComponent<UIButtonSelectable>().enabled = true;
			phonePrintButtonResume.SetActive(false);
		}
	}

	/// <summary>
	/// Starts or resumes the print pipeline. It does nothing when there is neither internet nor a
	/// printer link. The UI is reset to "generating" only when alreadySliced is true or no slice is
	/// already recorded, so a second call during a running slice has no effect. A new server slice
	/// is requested only when not alreadySliced and the design's stored settings do not match.
	/// </summary>
	public void StartPrint(bool alreadySliced = false, string existingDesignUID = "")
	{
		if (!SocialManager.Instance.m_bIsConnectedToInternet && !isConnected)
		{
			Debug.Log("Print when not connected either to wifi or direct to a printer");
			return;
		}

		// Without a printer link any recorded slice is forgotten, so a new one can start;
		// OnConnected sets isConnected before calling here, so its resume keeps the key.
		if (!isConnected)
		{
			PlayerPrefs.SetString("PrintProcessStartedForDesign", "");
		}
		
		if (gcodePath == "")
		{
			SetGcodePath();
		}

		// An explicit uid wins; otherwise the design open in ShapeManager is used, and with
		// neither the uid stays "".
		string designUid = existingDesignUID;
		if (string.IsNullOrEmpty(designUid) && ShapeManager.Instance.GetDesign() != null) 
		{ 
			designUid = ShapeManager.Instance.GetDesign().globalUID;
		}
		_printingUid = designUid;
		string oldSettings = PlayerPrefs.GetString(designUid);
		// Settings fingerprint, e.g. quality 0.4, strength 0.6, supports on gives
		// "-quality-0.4-strength-0.6-supports-t". A currentPrinter starting with "MiniToy_2017"
		// adds "-old-version", so a different printer kind gets a different fingerprint.
		string currentSettings = "-quality-" + PlayerPrefs.GetFloat("PrintSpeedQuality", 0.4f).ToString("F1") + "-strength-" + PlayerPrefs.GetFloat("PrintStrength", 0.6f).ToString("F1") + "-supports-" + ((PlayerPrefs.GetInt("PrintSupports", 1) == 1) ? "t" : "f") + (currentPrinter.StartsWith("MiniToy_2017") ? "-old-version" : "");
		isTryingToPrintExistingFile = (!isTryingToPrintExistingFile && oldSettings == currentSettings);
		Debug.Log("StartPrint - isTryingToPrintExistingFile " + isTryingToPrintExistingFile + " already sliced " + alreadySliced + " existing design in print process - " + PlayerPrefs.GetString("PrintProcessStartedForDesign") + PlayerPrefs.GetString("PrintProcessStartedSettings"));
		if (alreadySliced || PlayerPrefs.GetString("PrintProcessStartedForDesign") == "")
		{
			if (!alreadySliced && !isTryingToPrintExistingFile)
			{
				NotificationsManager.Instance.SwitchPollingStatus(false, false);
				// These keys mark the slice in progress; HandleReplies, OnConnected and
				// OnGcodeReceived all compare against them, and OnStopPrinting clears them.
				PlayerPrefs.SetString("PrintProcessStartedForDesign", designUid);
				PlayerPrefs.SetString("PrintProcessStartedSettings", currentSettings);
				PlayerPrefs.SetString("PrintReadyForDesign", "");
				Debug.Log("setting pref settings to - " + currentSettings);
				StartCoroutine(SaveAndPrintDesign());

			}
			phonePrintStatus0Icon.SetActive(false);
			phonePrintStatus1Info.SetActive(true);
			phonePrintStatus1Icon.SetActive(true);
			phonePrintStatus2Info.SetActive(false);
			phonePrintStatus2Icon.SetActive(false);
			phonePrintStatus3Info.SetActive(false);
			phonePrintStatus3Icon.SetActive(false);
			phonePrintStatus4Info.SetActive(false);
			phonePrintStatus4Icon.SetActive(false);
			printerStatus = EnuPrinterState.PrintGeneratingSTL;
			PlayerPrefs.SetString("LastPrinterStatus", printerStatus.ToString());
			printingStatusLabel.text = LanguageManager.Instance.GetTextValue("PrinterProgressGenerating");
			printingProgressBar.sliderValue = 0f;
			Screen.sleepTimeout = -1;
			if (printingProgressBarUpdateFunction != null)
			{
				StopCoroutine(printingProgressBarUpdateFunction);
			}
			// A slice that is already under way is followed by polling; a new slice starts polling
			// only once HandleReplies gets the slice reply.
			if (alreadySliced)
			{
				StartCoroutine("PollProgress");
			}
			isPrinting = false;
			phonePrintButtonCancel.transform.localPosition = new Vector3(0f, phonePrintButtonCancel.transform.localPosition.y, phonePrintButtonCancel.transform.localPosition.z);
			phonePrintButtonPause.SetActive(false);
			phonePrintButtonResume.SetActive(false);
			phoneButtonShieldConnection.SetActive(true);
			phoneButtonShieldSetup.SetActive(true);
			phoneButtonShieldQuality.SetActive(true);
		}
	}

	/// <summary>
	/// Autosaves the design and waits frame by frame until it is synced, so the server slices the
	/// saved version. It then requests slicing of ShapeManager's current design with the stored
	/// settings and this object as reply target.
	/// </summary>
	public IEnumerator SaveAndPrintDesign()
	{
		ShapeManager.Instance.AutoSaveDesign();
		while (!ShapeManager.Instance.GetDesign().isSynced)
		{
			yield return null;
		}

		Debug.Log("slicing with speed " + PlayerPrefs.GetFloat("PrintSpeedQuality", 0.4f) + ", strength " + PlayerPrefs.GetFloat("PrintStrength", 0.6f) + ", supports " + (PlayerPrefs.GetInt("PrintSupports", 1) == 1));

		SocialManager.Instance.SliceDesignForPrinting(ShapeManager.Instance.GetDesign().globalUID, PlayerPrefs.GetFloat("PrintSpeedQuality", 0.4f), PlayerPrefs.GetFloat("PrintStrength", 0.6f), PlayerPrefs.GetInt("PrintSupports", 1) == 1, currentPrinter, gameObject);
		printingProgressBar.sliderValue = 0f;
	}

	/// <summary>
	/// Every 4 s while slicing, asks for the remaining slice time of the recorded design; it stops
	/// once printerStatus leaves the two generating states.
	/// </summary>
	private IEnumerator PollProgress()
	{
		while (printerStatus == EnuPrinterState.PrintGeneratingSTL || printerStatus == EnuPrinterState.PrintGeneratingGcode)
		{
			string text = PlayerPrefs.GetString("PrintProcessStartedForDesign");
			if (text != null && text != string.Empty)
			{
				SocialManager.Instance.GetTimeUntilDesignSliced(text, gameObject);
			}
			yield return new WaitForSeconds(4f);
		}
	}

	/// <summary>
	/// Handles server replies. "result" must be a boxed int (any other boxed type makes the cast
	/// throw), and a non-zero value means success. A slice reply for a uid other than the recorded
	/// one is ignored, so a cancelled slice does not start polling.
	/// </summary>
	private void HandleReplies(Dictionary<string, object> aData)
	{
		string a = (string)aData["request_type"];
		
		if ((int)aData["result"] != 0)
		{
			if (a == "SliceDesignForPrinting")
			{
				if (aData.ContainsKey("printUid"))
				{
					string designUidForReply = (string)aData["printUid"];
					string designUid = PlayerPrefs.GetString("PrintProcessStartedForDesign");
					if (designUidForReply != designUid)
					{
						return;
					}

					_startTime = Time.time;
					Debug.Log("slice design for printing reply...");
					StartCoroutine("PollProgress");
				}
				else
				{
					Debug.Log ("PrinterManager.HandleReplies no printUid");
				}
			}
			else if (a == "GetTimeUntilDesignSliced")
			{
				// Elapsed time is measured from when the slice reply arrived.
				float elapsed = Time.time - _startTime;
				float progressProportion = 0.0f;
				// "gcodeOnServer" ends polling and starts the file fetch. Its "uid", "url",
				// "fileSuffix" and "notificationId" entries are read with direct casts, so each
				// must be present.
				if (aData.ContainsKey("gcodeOnServer"))
				{
					StopCoroutine("PollProgress");
					Debug.Log("okay we got the gcode mate...");
					printerStatus = EnuPrinterState.PrintFetchingGcode;
					printingProgressBar.sliderValue = 1f;
					printingStatusLabel.text = LanguageManager.Instance.GetTextValue("PrinterProgressFetching");
					_startTime = Time.time;

					string designUid = (string)aData["uid"];
					string json = (string)aData["url"];
					string fileSuffix = (string)aData["fileSuffix"];

					Debug.Log("closing notification...");
					SocialManager.Instance.CloseInAppNotification((int)aData["notificationId"], false);

					SocialManager.Instance.GetFile(designUid, json, fileSuffix, false, false, false, true);
				}
				else if (aData.ContainsKey("remain"))
				{
					// Progress = elapsed / (remaining + elapsed); e.g. 30 s elapsed with "90"
					// remaining gives 0.25.
					float sliceRemain = float.Parse((string)aData["remain"], CultureInfo.InvariantCulture);
					float sliceTotal = sliceRemain + elapsed;
					progressProportion = elapsed / sliceTotal;
					Debug.Log("generation progress is " + progressProportion);
					printingProgressBar.sliderValue = progressProportion;
				}
				else if (aData.ContainsKey("waitingForNotification"))
				{
					Debug.Log("stl and gcode exist on server... waiting on notification to be added");
				}
				else 
				{
					Debug.Log("successful result in GetTimings but doesn't have gCodeOnServer or remain");
				}
				
				// Runs for every time reply; replies without "remain" pass 0, which shows "???" as
				// the remaining time.
				SetPrintStatusInfoForTime(progressProportion);
			}
		}
		else
		{
			Debug.Log(a + " failed response");
		}
	}

	/// <summary>
	/// If nothing has been sent to the printer yet, the job is reset locally as a successful stop;
	/// in both cases isPrinting ends false.
	/// </summary>
	public void CancelPrint()
	{
		Debug.Log("CancelPrint");
		if (!isPrinting)
		{
			Debug.Log("CancelPrint OnStopPrinting");
			OnStopPrinting("Success");
		}
		isPrinting = false;
	}

	/// <summary>
	/// Every status ends the job locally; only statuses other than "Success", "Disconnected" and
	/// "Timeout" add an error popup. Clearing the three print keys stops OnConnected from resuming
	/// and makes OnGcodeReceived drop any late gcode. The progress and thumbnail coroutines are
	/// stopped and their handles cleared.
	/// </summary>
	public void OnStopPrinting(string status)
	{
		Debug.Log("OnStopPrint " + status);
		if (status == "Success")
		{
		}
		else if (status == "Disconnected")
		{
			ReconnectOnLostConnection();
		}
		else if (status != "Timeout")
		{
			PopupManager.Instance.ShowInfoPopup(LanguageManager.Instance.GetTextValue("PrinterError" + status + "Title"), LanguageManager.Instance.GetTextValue("PrinterError" + status), LanguageManager.Instance.GetTextValue("ButtonOk"), null, "");
		}
		PlayerPrefs.SetString("PrintProcessStartedForDesign", "");
		PlayerPrefs.SetString("PrintProcessStartedSettings", "");
		PlayerPrefs.SetString("PrintReadyForDesign", "");
		_printingUid = string.Empty;
		printerStatus = EnuPrinterState.Idle;
		PlayerPrefs.SetString("LastPrinterStatus", printerStatus.ToString());
		isTryingToPrintExistingFile = false;
		Screen.sleepTimeout = -2;
		phonePrintButtonCancel.transform.localPosition = new Vector3(0f, phonePrintButtonCancel.transform.localPosition.y, phonePrintButtonCancel.transform.localPosition.z);
		phonePrintButtonPause.SetActive(false);
		phonePrintButtonResume.SetActive(false);
		phonePrintStatus.SetActive(false);
		phonePrintStatus0Icon.SetActive(true);
		phonePrintStatus1Icon.SetActive(false);
		phonePrintStatus2Icon.SetActive(false);
		phonePrintStatus3Icon.SetActive(false);
		phonePrintStatus4Icon.SetActive(false);
		phoneButtonShieldConnection.SetActive(false);
		phoneButtonShieldSetup.SetActive(false);
		phoneButtonShieldQuality.SetActive(false);
		if (printingProgressBarUpdateFunction != null)
		{
			StopCoroutine(printingProgressBarUpdateFunction);
		}
		printingProgressBarUpdateFunction = null;
		if (nowPrintingUpdateFunction != null)
		{
			StopCoroutine(nowPrintingUpdateFunction);
		}
		nowPrintingUpdateFunction = null;
		nowPrintingPanel.SetActive(false);
	}

	/// <summary>
	/// The filename is the design uid plus settings string. Anything not matching the recorded
	/// slice is dropped.
	/// </summary>
	public void OnGcodeReceived(string filename)
	{

		string currentPrintingDesignUid = PlayerPrefs.GetString("PrintProcessStartedForDesign") + PlayerPrefs.GetString("PrintProcessStartedSettings");
		
		// bonkers check... don't want to start a print unless the expected printing uid is the same
		if (currentPrintingDesignUid != filename)
		{
			Debug.Log("Aborting print as user has previously cancelled print process for design " + filename + " currently expecting design " + currentPrintingDesignUid);
			return;
		}

		// With a printer link the gcode goes to the printer: the sending phase starts and
		// isPrinting becomes true.
		if (isConnected)
		{
			printingStatusLabel.text = LanguageManager.Instance.GetTextValue("PrinterProgressSending");
			printerStatus = EnuPrinterState.PrintSendingToSdCard;
			Debug.Log("OnGcodeReceived " + gcodePath + "/" + filename);
			_startTime = Time.time;
			printingProgressBar.sliderValue = 0f;
			printingProgressBar.ResetBar();
			PlayerPrefs.SetString("PrintReadyForDesign", "");
			isPrinting = true;
		} 
		else
		{
			PlayerPrefs.SetString("PrintReadyForDesign", filename);
			string designTitle = DesignManager.Instance.GetDesign(filename.Substring(0,36)).title;
			if (designTitle == string.Empty)
			{
				designTitle = "untitled";
			}
			NotificationsManager.Instance.AddInAppNotification(-96, "design_gcode_ready", "", LanguageManager.Instance.GetTextValue("NotificationGcodeReady").Replace("<arg>", designTitle), "");
			printerStatus = EnuPrinterState.Idle;
			phonePrintStatus1Icon.SetActive(false);
			OnHidePrintContents();
			Screen.sleepTimeout = -2;
			Debug.Log("printReadyForDesign set to " + filename);
		}
	}

	/// <summary>
	/// Fills the "now printing" panel with the thumbnail of the design being printed, using the
	/// cached snapshot when there is one and downloading otherwise. The panel is shown only if a
	/// design was found and, after a download, its texture arrived.
	/// </summary>
	public IEnumerator UpdateNowPrintingPanel()
	{
		string designUid = _printingUid;
		
		nowPrintingLoadingIcon.SetActive(false);
		nowPrintingDesignTexture.mainTexture = null;
		if (designUid != string.Empty)
		{
			DesignInfo designInfo = DesignManager.Instance.GetDesign(designUid);
			if (designInfo == null)
			{
				designUid = string.Empty;
			}
			else if (designInfo.snapshotThumbnail != null)
			{
				nowPrintingDesignTexture.mainTexture = designInfo.GetThumbnailSnapshot();
			}
			else
			{
				nowPrintingLoadingIcon.gameObject.SetActive(true);
				// Only reached when DesignManager has an entry for this uid.
				yield return SocialManager.Instance.LoadTexturePerformQuery(designInfo.thumbnailUrl, "", 2);
				// The uid is compared again after the download because a newer print may have
				// started meanwhile; in that case the texture is not applied.
				if (designUid == _printingUid)
				{
					if (SocialManager.Instance.m_dRequestedTextures.ContainsKey(designInfo.thumbnailUrl))
					{
						nowPrintingLoadingIcon.SetActive(false);
						nowPrintingDesignTexture.mainTexture = SocialManager.Instance.m_dRequestedTextures[designInfo.thumbnailUrl];
					}
					else
					{
						designUid = string.Empty;
					}
				}
			}
		}
		nowPrintingPanel.SetActive(designUid != string.Empty);
	}

	/// <summary>
	/// Writes elapsed and estimated remaining time for the current phase. Elapsed 125 s shows
	/// "2:05s" and 3725 s shows "1:02:05s". With progress p &gt; 0 the estimated total is
	/// elapsed/p, raised to the next multiple of 10 (100 becomes 110, 97 becomes 100). Example: 30
	/// s at 0.25 gives 120, then 130, so 100 s remain ("1:40s"). With p = 0 the remaining time
	/// reads "???" and the now-printing label is left as it was.
	/// </summary>
	public void SetPrintStatusInfoForTime(float progressProportion)
	{
		float elapsed = Time.time - _startTime;
		int seconds = (int)(elapsed);
		int minutes = seconds / 60;
		int hours = minutes / 60;
		minutes = minutes % 60;
		seconds = seconds % 60;
		string elapsedTimeString = ((hours > 0) ? hours.ToString() + ":" : "") + ((hours > 0) ? minutes.ToString("00") + ":" : minutes.ToString() + ":") + seconds.ToString("00") + "s";
		Debug.Log ("Elapsed " + elapsedTimeString);
		string remainingTimeString = "???";
		if (progressProportion > 0)
		{
			int estimatedTotal = (int)(elapsed / progressProportion);
			estimatedTotal = (1 + estimatedTotal / 10) * 10;
			int	estimatedRemaining = estimatedTotal - (int)elapsed;
			int estimatedRemainingMinutes = estimatedRemaining / 60;
			int estimatedRemainingHours = estimatedRemainingMinutes / 60;
			estimatedRemainingMinutes = estimatedRemainingMinutes % 60;
			estimatedRemaining = estimatedRemaining % 60;
			remainingTimeString = ((estimatedRemainingHours > 0) ? estimatedRemainingHours.ToString() + ":" : "") + ((estimatedRemainingHours > 0) ? estimatedRemainingMinutes.ToString("00") + ":" : estimatedRemainingMinutes.ToString() + ":") + estimatedRemaining.ToString("00") + "s";
			nowPrintingTimeLabel.text = remainingTimeString;
		}
		Debug.Log("remain " + remainingTimeString);
		phonePrintStatusInfoLabel.text = LanguageManager.Instance.GetTextValue("PrinterProgressElapsed").Replace("<arg>", elapsedTimeString) + remainingTimeString + LanguageManager.Instance.GetTextValue("PrinterProgressRemaining");
	}

	/// <summary>
	/// Percentage string to fraction, e.g. "45" gives 0.45; parsed with the invariant culture.
	/// </summary>
	public void OnPrintUploadProgress(string progress)
	{
		Debug.Log("Upload progress " + progress);
		float num = float.Parse(progress, CultureInfo.InvariantCulture) / 100f;
		printingProgressBar.sliderValue = num;
		SetPrintStatusInfoForTime(num);
	}

	/// <summary>
	/// Accepts "done/total" or a percentage, e.g. "120/480" and "25" both give 0.25. With an offset
	/// of 0 and a span of 1, the bar shows the fraction directly.
	/// </summary>
	public void OnPrintProgress(string progress)
	{
		Debug.Log("Print progress " + progress);
		// The same progress arriving twice while pausing is taken as the pause having taken
		// effect.
		if (lastPrintProgress == progress && printerStatus == EnuPrinterState.PrintPausing)
		{
			OnPause("Success");
		}
		lastPrintProgress = progress;
		float num = 0f;
		float num2 = 1f - num;
		string[] array = progress.Split(new char[] { '/' });
		float num3 = 0f;
		if (array.Length > 1)
		{
			float num4 = float.Parse(array[0], CultureInfo.InvariantCulture);
			float num5 = float.Parse(array[1], CultureInfo.InvariantCulture);
			num3 = num4 / num5;
		}
		else
		{
			num3 = float.Parse(progress, CultureInfo.InvariantCulture) / 100f;
		}
		printingProgressBar.sliderValue = num + num2 * num3;
		SetPrintStatusInfoForTime(num3);
	}

	/// <summary>
	/// Print phase messages from the printer. Each branch moves the status icons forward and sets
	/// printerStatus, and previousPrintStatus is updated at the end for every status.
	/// </summary>
	public void OnPrintStatus(string status)
	{
		Debug.Log("OnPrintStatus " + status);
		if (status == "FileOpenError")
		{
			// The reused file could not be opened: clearing the settings stored under the design
			// uid makes StartPrint see a mismatch and slice again.
			if (isTryingToPrintExistingFile)
			{
				PlayerPrefs.SetString(PlayerPrefs.GetString("PrintProcessStartedForDesign"), string.Empty);
				StartPrint();
			}
		}
		else if (status == "NoPlatformDetected")
		{
			if (printerStatus == EnuPrinterState.PrintLevelling)
			{
				printerStatus = EnuPrinterState.PrintStopping;
			}
			OnPrintCompleted();
			PopupManager.Instance.ShowInfoPopup(LanguageManager.Instance.GetTextValue("PrinterError" + status + "Title"), LanguageManager.Instance.GetTextValue("PrinterError" + status), LanguageManager.Instance.GetTextValue("ButtonOk"), null, "");
		}
		else if (status.StartsWith("Heating"))
		{
			if (previousPrintStatus != status)
			{
				if (printingProgressBarUpdateFunction != null)
				{
					StopCoroutine(printingProgressBarUpdateFunction);
				}
				printingProgressBar.ResetBar();
			}
			// Format "Heating/current/target", e.g. "Heating/100/200" fills the bar to 0.5;
			// missing parts make the indexing throw.
			string[] array = status.Split(new char[1]
			{
				'/'
			});
			float num = float.Parse(array[1], CultureInfo.InvariantCulture);
			float num2 = float.Parse(array[2], CultureInfo.InvariantCulture);
			printingProgressBar.sliderValue = num / num2;
			phonePrintStatusInfoLabel.text = LanguageManager.Instance.GetTextValue("PrinterProgressHeatingInfo") + num + "º / " + num2 + "º";
			phonePrintStatus1Info.SetActive(false);
			phonePrintStatus1Icon.SetActive(false);
			phonePrintStatus2Info.SetActive(true);
			phonePrintStatus2Icon.SetActive(true);
			printerStatus = EnuPrinterState.PrintHeating;
			PlayerPrefs.SetString("LastPrinterStatus", printerStatus.ToString());
			// The print keys are cleared once heating starts, so the job is no longer treated as a
			// pending slice by OnConnected or OnGcodeReceived.
			PlayerPrefs.SetString("PrintProcessStartedForDesign", "");
			PlayerPrefs.SetString("PrintProcessStartedSettings", "");
			PlayerPrefs.SetString("PrintReadyForDesign", "");
		}
		else if (status == "Levelling" || status == "Homing")
		{
			// Homing and levelling are ignored once printing has started or while already in that
			// phase; the 30 s / 18-step animation starts only when entering from another status.
			if (previousPrintStatus != "StartingPrint" && previousPrintStatus != "Levelling" && previousPrintStatus != "Homing")
			{
				if (previousPrintStatus != status)
				{
					printingProgressBar.ResetBar();
					if (printingProgressBarUpdateFunction != null)
					{
						StopCoroutine(printingProgressBarUpdateFunction);
					}
					printingProgressBarUpdateFunction = StartCoroutine(UpdateProgressBar(30f, printingProgressBar, 18));
				}
				phonePrintStatus1Info.SetActive(false);
				phonePrintStatus1Icon.SetActive(false);
				phonePrintStatus2Info.SetActive(false);
				phonePrintStatus2Icon.SetActive(false);
				phonePrintStatus3Info.SetActive(true);
				phonePrintStatus3Icon.SetActive(true);
				phonePrintStatusInfoLabel.text = "";
				printerStatus = EnuPrinterState.PrintLevelling;
				PlayerPrefs.SetString("LastPrinterStatus", printerStatus.ToString());
			}
		}
		else if (status == "StartingPrint")
		{
			isPrinting = true;
			if (previousPrintStatus != status)
			{
				if (printingProgressBarUpdateFunction != null)
				{
					StopCoroutine(printingProgressBarUpdateFunction);
				}
				printingProgressBar.ResetBar();
				// Progress is followed by GetProgressWhilePrinting while isPrinting stays true,
				// and the phase timer restarts for the time estimates.
				printingProgressBarUpdateFunction = StartCoroutine(GetProgressWhilePrinting());
				_startTime = Time.time;
			}
			phonePrintStatus1Info.SetActive(false);
			phonePrintStatus1Icon.SetActive(false);
			phonePrintStatus2Info.SetActive(false);
			phonePrintStatus2Icon.SetActive(false);
			phonePrintStatus3Info.SetActive(false);
			phonePrintStatus3Icon.SetActive(false);
			phonePrintStatus4Info.SetActive(true);
			phonePrintStatus4Icon.SetActive(true);
			phonePrintButtonCancel.transform.localPosition = new Vector3(-41f, phonePrintButtonCancel.transform.localPosition.y, phonePrintButtonCancel.transform.localPosition.z);
			phonePrintButtonPause.SetActive(true);
			phonePrintButtonResume.SetActive(false);
			printerStatus = EnuPrinterState.PrintPrinting;
			StartCoroutine(UpdateNowPrintingPanel());
			PlayerPrefs.SetString("LastPrinterStatus", printerStatus.ToString());
		}
		else if (status == "Disconnected")
		{
			phoneButtonSetupShield.SetActive(true);
			phoneButtonQualityShield.SetActive(!isDesignPrintable);
			phoneButtonPrintShield.SetActive(!isDesignPrintable);
		}
		else if (status != "Timeout")
		{
			PopupManager.Instance.ShowInfoPopup(LanguageManager.Instance.GetTextValue("PrinterError" + status + "Title"), LanguageManager.Instance.GetTextValue("PrinterError" + status), LanguageManager.Instance.GetTextValue("ButtonOk"), null, "");
		}
		previousPrintStatus = status;
	}

	/// <summary>
	/// Loops every 5 s while isPrinting is true, logging the printer state; CancelPrint and
	/// OnStopPrinting end it by clearing the flag or stopping its handle.
	/// </summary>
	public IEnumerator GetProgressWhilePrinting()
	{
		while (isPrinting)
		{
			Debug.Log("GetProgressWhilePrinting - " + printerStatus);
			yield return new WaitForSeconds(5f);
		}
		Debug.Log("GetProgressWhilePrinting end - " + printerStatus);
	}

	/// <summary>
	/// "Disconnected" runs OnDisconnected only if the link was up. SD card statuses show a popup,
	/// and other statuses are used only in the form "PrintState/a/b".
	/// </summary>
	public void OnPrinterStatus(string status)
	{
		if (status == "Connected")
		{
		}
		else if (status == "Disconnected")
		{
			if (isConnected)
			{
				OnDisconnected();
			}
			isConnected = false;
			if (phoneConnectionPopup.activeSelf)
			{
				OnShowConnectionContents();
			}
		}
		else
		{
			if (status == "SDCardRemoved" || status == "SDCardReady")
			{
				PopupManager.Instance.ShowInfoPopup(LanguageManager.Instance.GetTextValue("PrinterError" + status + "Title"), LanguageManager.Instance.GetTextValue("PrinterError" + status), LanguageManager.Instance.GetTextValue("ButtonOk"), null, "");
			}
			else
			{
				if (!status.StartsWith("PrintState"))
				{
					return;
				}
				string[] array = status.Split(new char[1]
				{
					'/'
				});
				Debug.Log("OnPrinterStatus " + status + " " + array.Length);
				// Only a first code of "201" is acted on. StartPrint(true) first resets the job to
				// the generating view and starts polling, and then the second code is replayed as
				// the matching print status (heating with a 0/200 reading, homing, starting, or
				// paused).
				if (array.Length == 3)
				{
					string text = array[1];
					string b = array[2];
					if (text == "201")
					{
						StartPrint(true);
						if (b == "302")
						{
							isPrinting = true;
							OnPrintStatus("Heating/0/200");
						}
						else if (b == "303" || b == "304")
						{
							isPrinting = true;
							OnPrintStatus("Homing");
						}
						else if (b == "305")
						{
							isPrinting = true;
							OnPrintStatus("StartingPrint");
						}
						else if (b == "306")
						{
							isPrinting = true;
							OnPause("Success");
						}
					}
				}
			}
		}
	}

	/// <summary>
	/// Disables the pause button until OnPause answers, and marks PrintPausing so that
	/// OnPrintProgress can confirm the pause from repeated progress.
	/// </summary>
	public void PausePrint()
	{
		if (isPrinting)
		{
			phonePrintButtonPause.GetComponent<UIButtonSelectable>().enabled = false;
			printerStatus = EnuPrinterState.PrintPausing;
		}
	}

	/// <summary>
	/// The pause button is re-enabled whatever the outcome; only "Success" swaps it for the resume
	/// button.
	/// </summary>
	public void OnPause(string status)
	{
		Debug.Log("OnPausePrint " + status);
		phonePrintButtonPause.GetComponent<UIButtonSelectable>().enabled = true;
		if (status == "Success")
		{
			phonePrintButtonPause.SetActive(false);
			phonePrintButtonResume.SetActive(true);
		}
		else if (status == "Disconnected")
		{
			ReconnectOnLostConnection();
		}
		else if (status != "Timeout")
		{
			PopupManager.Instance.ShowInfoPopup(LanguageManager.Instance.GetTextValue("PrinterError" + status + "Title"), LanguageManager.Instance.GetTextValue("PrinterError" + status), LanguageManager.Instance.GetTextValue("ButtonOk"), null, "");
		}
	}

	public void ResumePrint()
	{
	}

	/// <summary>
	/// On success the printer is back in PrintPrinting with the pause button shown again.
	/// </summary>
	public void OnResume(string status)
	{
		Debug.Log("OnResumePrint " + status);
		if (status == "Success")
		{
			printerStatus = EnuPrinterState.PrintPrinting;
			phonePrintButtonPause.SetActive(true);
			phonePrintButtonResume.SetActive(false);
		}
		else if (status == "Disconnected")
		{
			ReconnectOnLostConnection();
		}
		else if (status != "Timeout")
		{
			PopupManager.Instance.ShowInfoPopup(LanguageManager.Instance.GetTextValue("PrinterError" + status + "Title"), LanguageManager.Instance.GetTextValue("PrinterError" + status), LanguageManager.Instance.GetTextValue("ButtonOk"), null, "");
		}
	}

	public IEnumerator DetectFinish()
	{
		while (true)
		{
			yield return new WaitForSeconds(10f);
		}
	}

	/// <summary>
	/// A finished print is handled the same as a successful stop.
	/// </summary>
	public void OnPrintCompleted()
	{
		Debug.Log("OnPrintCompleted - OnStopPrinting");
		OnStopPrinting("Success");
	}
}
