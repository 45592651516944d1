/*
 * Configures the session as a singleton component, working out the server region in Awake.
 * Registry values are read first and the config file overrides them. When neither sets a region, a
 * Chinese system language selects the China region. Awake also derives the UI language from the
 * Windows locale and system language, builds the version strings and calls SetServerUrls so every
 * service URL exists before the connection-manager coroutine starts. Start then picks asset roots
 * for image-making builds, hands device details to the web pipe and shows the staging indicator.
 * Alongside sit pluralised label helpers, language-name mapping, a log hook that mails a capped
 * number of exceptions with the output log attached, and JSON persistence of the remembered user
 * list.
 */
using ArabicSupport;
using BestHTTP;
using CyneRa;
using CyneRa.Settings;
using CyneRa.Utilities;
using Microsoft.Win32;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using UnityEngine;

public partial class SocialManager : MonoBehaviour
{
    /// <summary>
    /// These static shortcuts read fields through Instance, so they need a SocialManager in the
    /// scene; if none exists Instance returns null and reading them throws.
    /// </summary>
    public static bool IsLoggedIn { get { return Instance.m_bIsLoggedIn; } }
    /// <summary>
    /// Hard-wired to false, so callers that branch on a default user never take that branch.
    /// </summary>
    public static bool IsDefaultUser { get { return false; } }
    public static bool IsConnectedToInternet { get { return Instance.m_bIsConnectedToInternet; } }
    public const int maxUsernameLength = 80;
    private static UploadProgressBar progressBar;
    private UploadProgressBar downloadProgressBar;
    private static int numberOfRunningUploads;
    public static bool usingWebPipe;

    public bool IsMember
    {
        get
        {
            // Either source is enough: a member level of 0 with a code ID of 12 still counts as a
            // member.
            return localUserInfo.memberLevel > 0 || UserSettings.Instance.codeID > 0;
        }
    }

    public bool MembershipMandatory
    {
        get
        {
            // DateTime.Now.Date is today at midnight, compared with the full cutoff value, so a
            // cutoff carrying a time of day (say 10:00) only becomes mandatory from the following
            // day.
            return System.DateTime.Now.Date >= MembershipCutoffDate;
        }
    }

    public bool isImageMaker;
    public EnuProductType productCreatorType;
    public bool doCGALExport;
    public bool attemptFailedGenerateRequests;
    public bool useDev;
    public EnuRegion simulatedRegion;
    public SimluatedOfflineType simulatedOfflineType;
    public UILabel versionLabel;
    public string latestVersion;
    /// <summary>
    /// Filled lazily by Instance on first access and reused afterwards.
    /// </summary>
    private static SocialManager m_pInstance;
    public UserInfo localUserInfo;
    public EnuRegion activeRegion;
    public EnuCultureRegion cultureRegion;
    public string queueSas;
    public string queueUrl;
    public string teacherPIN;
    public bool teacherPinChecked;
    public int thirdPartyLoginAttempts;
    public UserList userList;
    [HideInInspector] public int m_nUserID;
    [HideInInspector] public int m_nDefaultUserID;
    [HideInInspector] public bool m_bLoggingInOutInProgress;
    [HideInInspector] public int tokens;
    [HideInInspector] public bool isTeacher;
    [HideInInspector] public bool isAdmin;
    [HideInInspector] public bool hasPromised;
    [HideInInspector] public bool m_bGroupLoginActive;
    [HideInInspector] public bool m_bGroupLoginChosen;
    [HideInInspector] public List<StudentDetails> studentDetailsList;
    [HideInInspector] public string m_sApplicationName;
    public bool userHasLevelledUpBefore;
    public bool userHasCreatedFirstDesign;
    public bool userHasUsedFinishProcess;
    public bool worldAvailableForUser;
    public bool gameZoneAvailableForUser;
    public bool proTrainingTimerOnForUser;
    public bool newToTabbedUi;
    public bool doneCustomPartTutorial;
    public bool closedCustomPartPrompt;
    public DateTime MembershipCutoffDate;
    public int tempMemberLevel;
    public bool hasShownMemberPopup;
    public int stlDownloads;
    public int stlLimit;
    public bool banComments;
    public bool trialUser;
    [HideInInspector] public bool m_bCanExportKeychain;
    [HideInInspector] public bool m_bCanExportDoodler;
    [HideInInspector] public bool m_bCanExportAvatar;
    [HideInInspector] public bool m_bCanExportBlocker;
    [HideInInspector] public bool m_bCanExportToyDesigner;
    [HideInInspector] public bool m_bCanExportGears;
    [HideInInspector] public bool syncInProgress;
    public bool m_bIsLoggedIn;

    /// <summary>
    /// Set in Awake from the length of a freshly generated GUID string.
    /// </summary>
    public static int GUID_LENGTH;
    [HideInInspector] public bool m_bIsConnectedToInternet;
    [HideInInspector] public bool forcedOfflineMode;
    [HideInInspector] public bool connectionAvailable;
    public bool proxySetByRegistry;
    public bool proxySetByConfigFile;
    public bool proxyWorkaroundTried;
    public bool proxyIgnoreHTTPSTried;
    public float m_fLastQueryTime;
    public bool m_bShowConnectionFeedback;
    public bool m_bRetryingProxyConnection;
    public bool m_bUserInitiatedConnectionTest;
    public bool m_bAbortConnectionTest;
    public bool initialConnectionTestInProgress;
    public bool offlineFromLogin;
    public List<string> connectionTestURLs;
    public bool isCurrentlyGettingOwnedDesigns;
    public bool singleRequestMode;
    public bool requestInProgress;
    [HideInInspector] public bool switchingLanguageOnLogin;
    [HideInInspector] public bool cancelSTLUpload;
    public float timeToResumeGeneratingImages;
    public string storageAccount;
    public string storageContainer;
    public string storageToken;
    public float storageTokenExpiryTime;
    private bool _abortMesh;
    public int _connectCount;
    const string EN_US = "en-US";
    const string EN_UK = "en-UK";
    const string EN_GB = "en-GB";
    const string EN_AU = "en-AU";
    const string EN_NZ = "en-NZ";

    /// <summary>
    /// Windows call returning the user's locale ID; Awake wraps it in a try block, so where it
    /// cannot be loaded the culture region stays at its USA default.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("KERNEL32.DLL")] static extern int GetUserDefaultLCID();

    StagingServerIndicatorUI _stagingServerIndicatorUI;
    /// <summary>
    /// Getter for StagingServerIndicatorUI, will instantiate the prefab object if
    /// the reference is not found
    /// </summary>
    public StagingServerIndicatorUI StagingServerIndicatorUI
    {
        get
        {
            // Unity's overloaded boolean treats a destroyed indicator as missing, so a new one is
            // created from the prefab after the old one is destroyed.
            if (!_stagingServerIndicatorUI)
            {
                GameObject prefabStagingInicator = Resources.Load("Prefabs/StagingIndicator") as GameObject;
                // Parents the new indicator under the popups camera so it renders with the other
                // popups.
                GameObject gameObjectStagingIndicator = NGUITools.AddChild(ReferenceManagerSplash.Instance.popupsCamera.gameObject, prefabStagingInicator);
                _stagingServerIndicatorUI = gameObjectStagingIndicator.GetComponent<StagingServerIndicatorUI>();
            }
            return _stagingServerIndicatorUI;
        }
    }

    public List<UILabel> lblWords;

    public bool printerConnected;

    private bool waitingForExit;

    public bool HasActiveMeshDownloads
    {
        get
        {
            // True when either the download list or the request list still holds an entry.
            if (_activeMeshDownloads.Count > 0)
                return true;
            if (_activeMeshDownloadRequests.Count > 0)
                return true;
            return false;
        }
    }

    public bool WasPasswordSet()
    {
        // A password counts as set for teachers, for any third-party or OAuth login, or when the
        // stored hash differs from the MD5 hashes of both default passwords in PlayerPrefs. For
        // example, with no third-party IDs and m_sPassword equal to the hash of
        // DefaultUserPassword, this returns false.
        return isTeacher || !string.IsNullOrEmpty(m_googleUID) || !string.IsNullOrEmpty(m_cleverUID) || !string.IsNullOrEmpty(m_microsoftUID) || !string.IsNullOrEmpty(m_appleUID) || !string.IsNullOrEmpty(m_sOauthToken) ||
            (m_sPassword != GetMd5Hash(PlayerPrefs.GetString("DefaultHumanPassword")) && m_sPassword != GetMd5Hash(PlayerPrefs.GetString("DefaultUserPassword")));
    }

    public bool UsedThirdPartyLogin()
    {
        // Same third-party checks as WasPasswordSet, without the teacher and default-password
        // tests.
        return !string.IsNullOrEmpty(m_googleUID) || !string.IsNullOrEmpty(m_cleverUID) || !string.IsNullOrEmpty(m_microsoftUID) || !string.IsNullOrEmpty(m_appleUID) || !string.IsNullOrEmpty(m_sOauthToken);
    }

    public string tokenLocalisation(int tokens)
    {
        // Only exactly 1 takes the singular key; 0 and negative counts get the plural. A leading
        // space is added so the result can follow a number directly.
        if (tokens == 1)
        {
            string singularWord = SmartLocalization.LanguageManager.Instance.GetTextValue("UserSettingsToken");
            return " " + singularWord;
        }
        string pluralWord = SmartLocalization.LanguageManager.Instance.GetTextValue("UserSettingsTokens");
        return " " + pluralWord;
    }

    /// <summary>
    /// Same singular/plural rule and leading space as tokenLocalisation.
    /// </summary>
    public string medalsLocalisation(int medals)
    {
        if (medals == 1)
        {
            string singularWord = SmartLocalization.LanguageManager.Instance.GetTextValue("UserSettingsMedal");
            return " " + singularWord;
        }
        string pluralWord = SmartLocalization.LanguageManager.Instance.GetTextValue("UserSettingsMedals");
        return " " + pluralWord;
    }

    /// <summary>
    /// Same singular/plural rule and leading space as tokenLocalisation.
    /// </summary>
    public string awardsLocalisation(int awards)
    {
        if (awards == 1)
        {
            string singularWord = SmartLocalization.LanguageManager.Instance.GetTextValue("UserSettingsAward");
            return " " + singularWord;
        }
        string pluralWord = SmartLocalization.LanguageManager.Instance.GetTextValue("UserSettingsAwards");
        return " " + pluralWord;
    }

    public string followersLocalisation(int followers)
    {
        // Same singular/plural rule as the other helpers, with the leading space added once at the
        // end.
        string returnString = string.Empty;
        if (followers == 1)
        {
            returnString = SmartLocalization.LanguageManager.Instance.GetTextValue("SettingsFollower");
        }
        else
        {
            returnString = SmartLocalization.LanguageManager.Instance.GetTextValue("SettingsFollowers");
        }
        return " " + returnString;
    }

    public string insertTokenLocalisation
    {
        get { return SmartLocalization.LanguageManager.Instance.GetTextValue("ShapeExplorerInsertToken"); }
    }

    public string collectLocalisation
    {
        get { return SmartLocalization.LanguageManager.Instance.GetTextValue("ShapeExplorerCollect"); }
    }

    public string logoutLocalisation
    {
        get { return SmartLocalization.LanguageManager.Instance.GetTextValue("ButtonLogOut"); }
    }

    public string loginLocalisation
    {
        get { return SmartLocalization.LanguageManager.Instance.GetTextValue("ButtonLogIn"); }
    }

    public string creatorSinceLocalisation
    {
        // The trailing space lets a date be appended straight after the label.
        get { return SmartLocalization.LanguageManager.Instance.GetTextValue("UserSettingsCreatorSince") + " "; }
    }

    public static bool IsEmail(string text)
    {
        // A new case-insensitive Regex is built on every call; a null text makes Regex.Match throw
        // rather than return false.
        string emailValidPatter = InputValidation.emailValidationRegex;
        Regex rx = new Regex(emailValidPatter, RegexOptions.IgnoreCase);
        return rx.Match(text).Success;
    }

    /// <summary>
    /// Registered in OnEnable. It only acts on exceptions while connected, and limits mails with a
    /// counter and window start kept in PlayerPrefs so the limit survives restarts.
    /// </summary>
    void HandleLog(string condition, string stackTrace, LogType type)
    {
        if (type == LogType.Exception && m_bIsConnectedToInternet)
        {
            string lastDateString = PlayerPrefs.GetString("LastExceptionDate");
            int numExceptionsToday = PlayerPrefs.GetInt("NumExceptionsOnDay", 0);
            DateTime lastDateTime;
            bool lastDateValidDateTimeParse = false;
            // The date is written with DateTime.Now.ToString() and parsed back with TryParse, both
            // in the current culture. An unparsable value counts as no window.
            if (DateTime.TryParse(lastDateString, out lastDateTime))
            {
                // Days == 0 means under 24 hours since the window began, not the same calendar
                // day: a first exception at 23:00 and another at 08:00 the next day are 9 hours
                // apart and share a window.
                if ((DateTime.Now-lastDateTime).Days == 0)
                {
                    lastDateValidDateTimeParse = true;
                }
            }

            // Trace: the first exception sets the count to 1 and sends. Later ones raise it to 2…6
            // and each sends. Once the count is 6, every exception in the window returns here, so
            // at most six mails go out per window.
            if (lastDateValidDateTimeParse && numExceptionsToday > 5)
            {
                return;
            }


            // Starts a new window at the current time with this exception as the first of it.
            if (!lastDateValidDateTimeParse)
            {
                PlayerPrefs.SetString("LastExceptionDate", DateTime.Now.ToString());
                PlayerPrefs.SetInt("NumExceptionsOnDay", 1);
            }
            else
            {
                PlayerPrefs.SetInt("NumExceptionsOnDay", numExceptionsToday+1);
            }

            string deviceInfo = "Device type: " + SystemInfo.deviceType.ToString() + " / name: " + SystemInfo.deviceName + " / model: " + SystemInfo.deviceModel.ToString() + " / operating system: " + SystemInfo.operatingSystem + " / Application.platform: " + Application.platform;

            // Attaches the player log, base64-encoded, to the mail.
            string outputLogData = GetOutputLogData();
            	
            EmailExceptionDetails(condition, deviceInfo, stackTrace, outputLogData, null, false);
        }
    }

    public string GetOutputLogData()
    {
        // Image-making builds never attach a log; the empty string flows on into the mail.
        if (isImageMaker)
        {
            Debug.Log("Skipping output log data as this is a generator");
            return "";
        }
        
        string path = "";
        string fileContents = "";

        path = Application.persistentDataPath + "/output_log.txt";
        Debug.Log("Getting output data from " + path);

        if (path != "")
        {
            FileInfo fileInfo = new FileInfo(path);
            if (fileInfo.Exists)
            {
                FileStream fileStream = null;

                int attempts = 0;
                // Up to three read attempts, 10 ms apart, in case the file is briefly locked. If
                // all fail, or the file is absent, the result is an empty string.
                while (attempts++ < 3)
                {
                    try
                    {
                        // FileShare.ReadWrite allows reading while the engine still has the log
                        // open for writing.
                        fileStream = fileInfo.Open(FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                        byte[] fileData = new byte[fileInfo.Length];
                        fileStream.Read(fileData, 0, fileData.Length);

                        fileStream.Close();

                        // Base64 keeps the raw bytes intact for transport inside the mail payload.
                        fileContents = System.Convert.ToBase64String(fileData);
                        break;
                    }
                    catch (System.Exception ex)
                    {
                        Debug.Log("Exception " + ex.Message);
                        System.Threading.Thread.Sleep(10);
                        continue;
                    }
                    finally
                    {
                        // Closing an already closed stream is allowed, so this covers the path
                        // where Read threw before the explicit Close.
                        if (fileStream != null)
                            fileStream.Close();
                    }
                }
            }
        }
        return fileContents;
    }

    public void OpenCyneRaOnDeviceStore()
    {
        // Opens the download page under the web address chosen by SetServerUrls.
        Application.OpenURL(activeWebServerAddress + "/download");
    }

    public static SocialManager Instance
    {
        get
        {	// early access to SM (e.g. for PlayerPrefs)
            // Looks the component up in the scene on first use, even before this object's Awake
            // has run. If none is found it returns null and searches again on the next access.
            if (m_pInstance == null)
            {
                m_pInstance = FindObjectOfType(typeof(SocialManager)) as SocialManager;
            }
            return m_pInstance;
        }
    }

    /// <summary>
    /// Derives every server address from useDev and activeRegion. useDev wins over any region;
    /// unlisted regions such as USA or Unspecified use the live server. Call it again after
    /// changing the region: it also refetches characters and reinitialises the HTTP client.
    /// </summary>
    public void SetServerUrls(bool useHttp = false)
    {
        if (useDev)
        {
            m_sApplicationServerAddress = protocol + appServerAddressDebug + "/";
            activeWebServerAddress = webServerAddress;
        }
        else if (activeRegion == EnuRegion.UAEStaging)
        {
            m_sApplicationServerAddress = "https://3dstaging.cynera.example/";
            activeWebServerAddress = webServerAddress;
        }
        else if (activeRegion == EnuRegion.UAE)
        {
            m_sApplicationServerAddress = protocol + "uae3d.cynera.example/";
            activeWebServerAddress = "https://uae.cynera.example";
        }
        else if (activeRegion == EnuRegion.China)
        {
            m_sApplicationServerAddress = protocol + "3d.cn-partner.example/";
            activeWebServerAddress = "https://dash.cn-partner.example";
        }
        else if (activeRegion == EnuRegion.ChinaStaging)
        {
            m_sApplicationServerAddress = "http://203.0.113.144/";
            activeWebServerAddress = "https://dash.cn-partner.example";
        }
        else if (activeRegion == EnuRegion.Staging)
        {
            m_sApplicationServerAddress = "https://3dstaging.cynera.example/";
            activeWebServerAddress = webServerAddress;
        }
        else
        {
            m_sApplicationServerAddress = protocol + appServerAddressLive + "/";
            activeWebServerAddress = webServerAddress;
        }
        
        // Only the scheme is swapped, so an address that is already plain HTTP passes through
        // unchanged.
        m_sApplicationServerAddressHttp = m_sApplicationServerAddress.Replace("https://", "http://");

        // Either flag forces the HTTP variant; the non-short-circuit | evaluates both, which makes
        // no difference for plain fields.
        if (useDev | useHttp)
        {
            m_sApplicationServerAddress = m_sApplicationServerAddressHttp;
        }

        m_sServiceUrl = m_sApplicationServerAddress + serviceUrl;

        // Device ID and model are URL-escaped. Missing last user or unlock code IDs are sent as
        // -1, and the proxy parameter is added only when the stored flag equals 1.
        m_sUrlFirstConnection = m_sServiceUrl + "?method=AppOpen" + "&version="+appVersion + "&deviceId="+UnityEngine.Networking.UnityWebRequest.EscapeURL(SystemInfo.deviceUniqueIdentifier) + "&deviceModel="+UnityEngine.Networking.UnityWebRequest.EscapeURL(SystemInfo.deviceModel) + "&lastUserId="+PlayerPrefs.GetInt("UserID", -1).ToString() + "&lastUnlockCodeId="+PlayerPrefs.GetInt("LastUnlockCodeId", -1).ToString() + (PlayerPrefs.GetInt("proxyEnabledDeprecated", 0)==1?"&proxy=1":"");
        // The ping URL reuses every AppOpen parameter and differs only in the method name.
        m_sUrlConnectionTest = m_sUrlFirstConnection.Replace("AppOpen", "Ping");

        Debug.Log("Region "+activeRegion + " app url "+m_sServiceUrl + " web url "+activeWebServerAddress);

        AppGetMECharacters(gameObject);

        UnifiedHttpClient.Init();
    }

     /// <summary>
    /// Changes the language. The parameter has to be Full name "Dansk (Danish)"
    /// </summary>
    public void SetLanguageByName(string languageName)
    {
        // Built with ArabicFixer so it matches exactly the label GetCurrentLanguageName returns;
        // the two must stay identical for the round trip to work.
        string arabicTextCode = "Arabic"+" ("+ArabicFixer.Fix("العربية", true)+")";

        // Any name not listed below falls back to en-GB.
        string languageCode = EN_GB;

        if(languageName == "English (UK)")
        {
            languageCode = EN_GB;
        }
         else if (languageName == "English (US)")
        {
            languageCode = EN_US;
        }
        else if (languageName == "Chinese (Simplified) (中文)")
        {
            languageCode = "zh-CHS";
        }
         else if (languageName == "Chinese (Traditional) (中文)")
        {
            languageCode = "zh-HK";
        }
        else if (languageName == "Japanese (日本人)")
        {
            languageCode = "ja-JP";
        }
        else if (languageName == "Korean (한국인)")
        {
            languageCode = "ko-KR";
        }
        else if (languageName == "Persian (ف)")
        {
            languageCode = "fa-IR";
        }
        else if (languageName == arabicTextCode)
        {
            languageCode = "ar-AE";
        }

        // Nothing happens when the code is already loaded. When it changes, the server is told
        // about the new language only for a logged-in user.
        if (languageCode != SmartLocalization.LanguageManager.Instance.CurrentlyLoadedCulture.languageCode)
        {
            SmartLocalization.LanguageManager.Instance.ChangeLanguage(languageCode);
            if (IsLoggedIn)
            {
                Instance.SetLanguage(languageCode, HandleSocialEvents.Instance.gameObject);
            }
        }
    }

   public string GetCurrentLanguageName()
    {
        string arabicTextCode = "Arabic"+" ("+ArabicFixer.Fix("العربية", true)+")";

        // Reverse of SetLanguageByName; a loaded code outside this list yields an empty string.
        switch (SmartLocalization.LanguageManager.Instance.CurrentlyLoadedCulture.languageCode)
        {
            case EN_GB:
                return "English (UK)";
            case EN_US:
                return "English (US)";
            case "zh-CHS":
                return "Chinese (Simplified) (中文)";
            case "zh-HK":
                return "Chinese (Traditional) (中文)";
            case "ja-JP":
                return "Japanese (日本人)";
            case "ko-KR":
                return "Korean (한국인)";
            case "fa-IR":
                return "Persian (ف)";
            case "ar-AE":
                return arabicTextCode;
            default:
                return "";
        }
    }

    public string GetUIDFromURL(string url)
    {
        // Finds the first lowercase hex GUID in 8-4-4-4-12 form anywhere in the text; for example,
        // a path ending in 01234567-89ab-cdef-0123-456789abcdef yields that GUID. Uppercase hex
        // does not match, and no match returns null.
        Match m = Regex.Match(url, "[0-9a-f]{8}-([0-9a-f]{4}-){3}[0-9a-f]{12}");

        if (m.Success)
        {
            return m.Value;
        }
        return null;
    }

    void Awake()
    {
        // The saved PIN is loaded first so that a newer registry PIN below can replace it.
        if (PlayerPrefs.HasKey("TeacherPin"))
        {
            teacherPIN = PlayerPrefs.GetString("TeacherPin");
        }


        RegistryKey regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\CyneRa\CyneRa");
        // The web pipe is on by default except in image-making builds; a registry flag can still
        // switch it off before the server starts.
        usingWebPipe = !isImageMaker;
        if (regKey != null)
        {
            object region = regKey.GetValue("Region");
            // Region names are compared in lowercase. An unrecognised value leaves activeRegion as
            // it was, which the config file below may still change.
            if (region != null && region.ToString().ToLower() == "china")
            {
                activeRegion = EnuRegion.China;
            }
            if (region != null && region.ToString().ToLower() == "chinastaging")
            {
                activeRegion = EnuRegion.ChinaStaging;
            }

            else if (region != null && region.ToString().ToLower() == "uae")
            {
                activeRegion = EnuRegion.UAE;
            }
            else if (region != null && region.ToString().ToLower() == "uaestaging")
            {
                activeRegion = EnuRegion.UAEStaging;
            }
            else if (region != null && region.ToString().ToLower() == "staging")
            {
                activeRegion = EnuRegion.Staging;
            }
            else if (region != null && region.ToString().ToLower() == "usa")
            {
                activeRegion = EnuRegion.USA;
            }
            Debug.Log("Region found in registry: " + activeRegion);

            object teacherPin = regKey.GetValue("TeacherPIN");
            if (teacherPin != null)
            {
                string registryTeacherPin = teacherPin.ToString();
                object registryTeacherPinDate = regKey.GetValue("TeacherPINDate");
                if (registryTeacherPinDate != null)
                {
                    UpdateTeacherPinIfNewer(registryTeacherPin, registryTeacherPinDate.ToString());
                }
            }

            object disableWebPipe = regKey.GetValue("DisableWebPipe");
            // The flag is expected as a DWORD, which the registry returns as an int.
            if (disableWebPipe != null && (int)disableWebPipe == 1)
            {
                Debug.Log("Disabling web pipe due to registry key DisableWebPipe");
                usingWebPipe = false;
            }
        }
        else
        {
            Debug.Log("No registry key found");
        }

        if (usingWebPipe)
        {
            StartCoroutine(webPipe.StartServer());
        }

        // A Chinese system language picks the China region only when neither the inspector nor the
        // registry set one.
        if (activeRegion == EnuRegion.Unspecified)
        {
            if (Application.systemLanguage == SystemLanguage.Chinese || Application.systemLanguage == SystemLanguage.ChineseSimplified)
            {
                activeRegion = EnuRegion.China;
            }
        }

        string configFile = Application.streamingAssetsPath + CyneRa.Settings.StaticSettings.configFile;
        // A config.txt two folders above the data folder takes priority over the one in streaming
        // assets.
        string localConfigFile = Application.dataPath + System.IO.Path.DirectorySeparatorChar + ".." + System.IO.Path.DirectorySeparatorChar + ".." + System.IO.Path.DirectorySeparatorChar + "config.txt";
        if (File.Exists(localConfigFile))
        {
            configFile = localConfigFile;
        }

        if (File.Exists(configFile))
        {
            Debug.Log("Config file exist at: " + configFile);
            string[] lines = File.ReadAllLines(configFile);
            foreach (string l in lines)
            {
                // Comment lines and lines without a colon are skipped. Only the text between the
                // first and second colon is kept, so "queueurl: host:443" yields "host".
                if (l.TrimStart().StartsWith("//"))
                    continue;
                if (!l.Contains(":"))
                    continue;
                string key = l.Split(':')[0].Trim().ToLower();
                string val = l.Split(':')[1].Trim();

                // The config file overrides any registry region and also sets the curriculum.
                // Unlike the registry path, an unknown value resets the region to Unspecified with
                // curriculum 1.
                if (key == "region")
                {
                    if (val.ToLower() == "china")
                    {
                        activeRegion = EnuRegion.China;
                        curriculum = 5;
                    }
                    else if (val.ToLower() == "chinastaging")
                    {
                        activeRegion = EnuRegion.ChinaStaging;
                        curriculum = 5;
                    }
                    else if (val.ToLower() == "uae")
                    {
                        activeRegion = EnuRegion.UAE;
                        curriculum = 4;
                    }
                    else if (val.ToLower() == "uaestaging")
                    {
                        activeRegion = EnuRegion.UAEStaging;
                        curriculum = 4;
                    }
                    else if (val.ToLower() == "staging")
                    {
                        activeRegion = EnuRegion.Staging;
                        curriculum = 1;
                    }
                    else if (val.ToLower() == "usa")
                    {
                        activeRegion = EnuRegion.USA;
                        curriculum = 1;
                    }
                    else
                    {
                        activeRegion = EnuRegion.Unspecified;
                        curriculum = 1;
                    }
                    Debug.Log("Region set " + activeRegion + " from config file value "+val);
                }
                else if (key == "queuesas")
                {
                    // The SAS value is stored base64-encoded and decoded to UTF-8 text here.
                    queueSas = Encoding.UTF8.GetString(System.Convert.FromBase64String(val));
                }
                else if (key == "queueurl")
                {
                    // The config gives only the host; the scheme and trailing slash are added
                    // here.
                    queueUrl = "https://" + val + "/";
                    Debug.Log("Queue URL set to " + queueUrl);
                }
            }
        }

        versionLabel.text = "v" + Application.version;
        appVersion = "v" + Application.version;
        originalVersionText = "v" + Application.version;
        // StartCoroutine runs this coroutine immediately up to its single final yield, so the
        // build number is already appended before the window title and server URLs are built
        // below.
        StartCoroutine(AppendVersionNumber());
        NativeWindowControl.SetTitle(Application.productName + " " + appVersion);

        SetServerUrls();

        // Measures a generated GUID so other code can rely on its length.
        GUID_LENGTH = GenerateGUID().Length;

        m_nDefaultUserID = PlayerPrefs.GetInt("DefaultUserID_3DPrinting", 0);
        m_sApplicationName = "CyneRa";
        m_bShouldCensorGirlCharacter = PlayerPrefs.GetInt("ShouldCensor", 0) == 1;

        // USA is the default. A euro currency symbol gives Europe, a dollar with M/d/yyyy dates
        // gives USA, anything else gives AustraliaOrUK. Any failure to read the locale keeps USA.
        cultureRegion = EnuCultureRegion.USA;
        try
        {
            System.Globalization.CultureInfo culture = new System.Globalization.CultureInfo(GetUserDefaultLCID());

            if (culture.NumberFormat.CurrencySymbol == "€")
            {
                cultureRegion = EnuCultureRegion.Europe;
            }
            else if (culture.NumberFormat.CurrencySymbol == "$" && culture.DateTimeFormat.ShortDatePattern == "M/d/yyyy")
            {
                cultureRegion = EnuCultureRegion.USA;
            }
            else
            {
                cultureRegion = EnuCultureRegion.AustraliaOrUK;
            }

            Debug.Log("Currency symbol is " + culture.NumberFormat.CurrencySymbol + " date pattern is " + culture.DateTimeFormat.ShortDatePattern);
        }
        catch (Exception ex)
        {
            Debug.Log("Failed to interpret culture id - exception " + ex.Message);
        }
        // English becomes en-US only for the USA culture region, otherwise en-GB. The switch below
        // then overrides it for the listed system languages, which also set the culture region for
        // Chinese and Arabic.
        string cultureCode = EN_GB;
        if (cultureRegion == EnuCultureRegion.USA)
        {
            cultureCode = EN_US;
        }

        switch (Application.systemLanguage)
        {
            case SystemLanguage.Chinese:
            case SystemLanguage.ChineseSimplified:
                cultureCode = "zh-CHS";
                cultureRegion = EnuCultureRegion.China;
                break;
            case SystemLanguage.ChineseTraditional:
                cultureCode = "zh-HK";
                cultureRegion = EnuCultureRegion.China;
                break;
            case SystemLanguage.Arabic:
                cultureCode = "ar-AE";
                cultureRegion = EnuCultureRegion.UAE;
                break;
            case SystemLanguage.Faroese:
                cultureCode = "fa-IR";
                break;
        }

        Debug.Log("Changing language to " + cultureCode + " based on system language " + Application.systemLanguage + " SmartLocalization currently loaded culture: " + SmartLocalization.LanguageManager.Instance.CurrentlyLoadedCulture.languageCode + " culture region " + cultureRegion);
        // Applied at every launch, before any login; later user choices go through
        // SetLanguageByName.
        SmartLocalization.LanguageManager.Instance.ChangeLanguage(cultureCode);

        // Started last, once every service URL it may use has been set.
        StartCoroutine(InternetConnectionManager());
    }

    void Start()
    {
        // Start runs after all Awake calls, so the login screen sees the language Awake selected.
        LoginManager.Instance.OnLanguageChanged(SmartLocalization.LanguageManager.Instance);

        // Only image-making builds set the asset root here, chosen per region; every other region
        // uses the default host.
        if (isImageMaker)
        {
            if (activeRegion == EnuRegion.China)
            {
                m_sAssetRootUrl = "https://cn-assets.cynera.example/assets/";
            }
            else if (activeRegion == EnuRegion.ChinaStaging)
            {
                m_sAssetRootUrl = "https://cn-assets.cynera.example/assets/";
            }
            else if (activeRegion == EnuRegion.Staging)
            {
                m_sAssetRootUrl = "https://stg-assets.cynera.example/assets/";
            }
            else
            {
                m_sAssetRootUrl = "http://files.cynera.example/assets/";
            }
        }

        if (webPipe != null && usingWebPipe)
        {
            webPipe.SetDeviceInfo("Device type: " + SystemInfo.deviceType.ToString() + " / name: " + SystemInfo.deviceName + " / model: " + SystemInfo.deviceModel.ToString() + " / operating system: " + SystemInfo.operatingSystem + " / Application.platform: " + Application.platform);
        }
        // Reading the property creates the indicator from its prefab if needed, then sets it up
        // for the active region.
        StagingServerIndicatorUI.InitUI(activeRegion, ReferenceManagerSplash.Instance.popupsCamera);
    }

    public GoogleClass GetActiveGoogleClass()
    {
        // Returns the first class flagged active, or null when none is.
        foreach(GoogleClass g in googleClasses)
        {
            if (g.isActive)
                return g;
        }
        return null;
    }

    public void AddUserToList(int userId, string username, string heroUrl)
    {
        // The three lists are parallel and stay aligned because an entry is added to all of them
        // together. A known user ID is ignored, so a changed name or hero URL is not updated.
        if (!userList.userIds.Contains(userId))
        {
            userList.userIds.Add(userId);
            userList.usernames.Add(username);
            userList.heroUrls.Add(heroUrl);
        }
    }

    public void LoadUserList()
    {
        // A fresh empty list is created on every load; without a saved file it stays empty.
        userList = ScriptableObject.CreateInstance(typeof(UserList)) as UserList;

        FileInfo file = new FileInfo(MakerAssets.PATH_USER_LIST + "userList.json");
        if (file.Exists)
        {
            // The saved JSON overwrites the fields of the new object, then CheckDataIntegrity runs
            // on the loaded data.
            JsonUtility.FromJsonOverwrite(File.ReadAllText(MakerAssets.PATH_USER_LIST + "userList.json"), userList);
            userList.CheckDataIntegrity();

        }
    }
    public void SaveUserList()
    {
        // Saving is skipped when no user-list path is set; otherwise the folder is created on
        // demand and the file is overwritten.
        if (!string.IsNullOrEmpty(MakerAssets.PATH_USER_LIST))
        {
            DirectoryInfo di = new DirectoryInfo(MakerAssets.PATH_USER_LIST);
            if (!di.Exists)
                di.Create();

            string json = JsonUtility.ToJson(userList);
            File.WriteAllText(MakerAssets.PATH_USER_LIST + "userList.json", json);
        }
    }

    /// <summary>
    /// Appends the build number to all three version strings, using "0000" when the build-info file
    /// is missing or has no number, so "v1.2.3" becomes "v1.2.3.0000".
    /// </summary>
    IEnumerator AppendVersionNumber()
    {
        string buildInfoFile = Application.streamingAssetsPath + CyneRa.Settings.StaticSettings.buildInfoFile;
        if (File.Exists(buildInfoFile))
        {
            CyneRa.Settings.StaticSettings.buildInfo = JsonUtility.FromJson<BuildInfo>(File.ReadAllText(buildInfoFile));
        }
        if (CyneRa.Settings.StaticSettings.buildInfo == null)
        {
            // default
            CyneRa.Settings.StaticSettings.buildInfo = new BuildInfo();
        }
        if (string.IsNullOrEmpty(CyneRa.Settings.StaticSettings.buildInfo.buildNumber))
        {
            // default
           CyneRa.Settings.StaticSettings.buildInfo.buildNumber = "0000";
        }

        appVersion = appVersion + "." + CyneRa.Settings.StaticSettings.buildInfo.buildNumber;
        versionLabel.text = versionLabel.text + "." + CyneRa.Settings.StaticSettings.buildInfo.buildNumber;
        originalVersionText = originalVersionText + "." + CyneRa.Settings.StaticSettings.buildInfo.buildNumber;
        Debug.Log("AppVersion " + appVersion);
        Debug.Log("BuildTime " + CyneRa.Settings.StaticSettings.buildInfo.buildTime);

        // late addition to see how some time stamps differ between Dashboard and ladder reports
        Debug.Log("Time UTC: " + DateTime.UtcNow.ToString(TIMESTAMP_FORMAT));

        yield return null;
    }

    void OnEnable()
    {
        // Paired with the removal in OnDisable so a disabled manager stops receiving log
        // callbacks.
        UnityEngine.Application.logMessageReceived += HandleLog;
    }
    void OnDisable()
    {
        UnityEngine.Application.logMessageReceived -= HandleLog;
    }

    /// <summary>
    /// Reads the first 2048 bytes of the calling assembly. It takes the PE header offset stored at
    /// byte 60 and reads the linker timestamp 8 bytes past that header's start. The value is in
    /// seconds since the Unix epoch and is returned as local time. The header must lie within the
    /// bytes read.
    /// </summary>
    DateTime RetrieveLinkerTimestamp()
    {
        string filePath = System.Reflection.Assembly.GetCallingAssembly().Location;
        const int c_PeHeaderOffset = 60;
        const int c_LinkerTimestampOffset = 8;
        byte[] b = new byte[2048];
        System.IO.Stream s = null;

        try
        {
            s = new System.IO.FileStream(filePath, FileMode.Open, FileAccess.Read);
            s.Read(b, 0, 2048);
        }
        finally
        {
            if (s != null)
            {
                s.Close();
            }
        }

        int i = System.BitConverter.ToInt32(b, c_PeHeaderOffset);
        int secondsSince1970 = System.BitConverter.ToInt32(b, i + c_LinkerTimestampOffset);

        DateTime dt = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        dt = dt.AddSeconds(secondsSince1970);
        dt = dt.ToLocalTime();
        Debug.Log("secondsSince1970 " + secondsSince1970);
        return dt;
    }
}
