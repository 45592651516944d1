using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.IO;
using System.Security.Cryptography;
using System.Net.NetworkInformation;
using UnityEngine;
using BestHTTP;
using UnityEngine.Networking;
using System.Security.Cryptography.X509Certificates;

#if UNITY_IOS
using iCloudPlugin;
#endif

using CyneRa.Utilities;

public partial class SocialManager : MonoBehaviour
{
    #region REQUEST METHODS

    public static bool RequestIsDone(object request)
    {
        var www = request as WWW;
        if (www != null) return www.isDone;

        var nativeWww = request as NativeWebRequest;
        if (nativeWww != null) return nativeWww.isDone;

        var unityWebRequest = request as UnityWebRequest;
        if (unityWebRequest != null) return unityWebRequest.isDone;

        return true;
    }

    public static float GetUploadProgress(object request)
    {
        var www = request as WWW;
        if (www != null) return www.uploadProgress;

        var nativeWww = request as NativeWebRequest;
        if (nativeWww != null) return nativeWww.uploadProgress;

        return 0;
    }

    public static void DisposeRequest(object request)
    {
        var www = request as WWW;
        if (www != null) www.Dispose();

        var nativeWww = request as NativeWebRequest;
        if (nativeWww != null) nativeWww.Dispose();
    }

    public static string GetResponseText(object request)
    {
        var www = request as WWW;
        if (www != null)
        {
            if (www.error != null || www.bytes == null)
            {
                return " ERROR: " + (www.error != null ? www.error : "null error");
            }
            else
            {
                return " " + Encoding.UTF8.GetString(www.bytes);
            }
        }

        var nativeWww = request as NativeWebRequest;
        if (nativeWww != null)
        {
            if(nativeWww.error != null || nativeWww.bytes == null)
            {
                return " ERROR: " + (nativeWww.error != null ? nativeWww.error : "null error");
            }
            else
            {
                return " " + Encoding.UTF8.GetString(nativeWww.bytes);
            }
        }
        return "";
    }

    public static bool GetRequestFailed(object request)
    {
        var www = request as WWW;
        if (www != null) return www.error != null || www.bytesDownloaded == 0 || www.bytes == null || www.bytes.Length == 0;

        var nativeWww = request as NativeWebRequest;
        if (nativeWww != null) return nativeWww.error != null || nativeWww.bytesDownloaded == 0 || nativeWww.bytes == null || nativeWww.bytes.Length == 0;

        return true;
    }

    public static string GetRequestError(object request)
    {
        var www = request as WWW;
        if (www != null) return www.error;

        var nativeWww = request as NativeWebRequest;
        if (nativeWww != null) return nativeWww.error;

        return null;
    }

    public static byte[] GetRequestBytes(object request)
    {
        var www = request as WWW;
        if (www != null) return www.bytes;

        var nativeWww = request as NativeWebRequest;
        if (nativeWww != null) return nativeWww.bytes;

        var unityWebRequest = request as UnityWebRequest;
        if (unityWebRequest != null) return unityWebRequest.downloadHandler.data;

        return null;
    }

    public IEnumerator DownloadCoroutine(string requestUri, string filePath)
    {
        int connectionAttempts = 0;
        int retries = 3;
        bool connected = false, aborted = false, isWebClientDownloadFile = false;
        while (!connected && !aborted)
        {
            connectionAttempts++;
            if (connectionAttempts > 1)
                Debug.Log(DateTime.Now.ToString("HH:mm:ss") + " - Retry " + (connectionAttempts - 1) + " - LoadTexturePerformQuery " + requestUri);

            NativeWebRequest requestNative = null;
            object request = null;

            if (usingWebPipe)
            {
                requestNative = webPipe.SendHttpWebRequest(requestUri);
                request = requestNative;
            }
            else
            {
                try
                {
                    using (var webClient = new System.Net.WebClient())
                        webClient.DownloadFile(requestUri, filePath);
                    isWebClientDownloadFile = true;
                }
                catch (System.Exception ex)
                {
                    DebugLogUtils.LogErrorRelease("Exception in DownloadCoroutine at WebClient.DownloadFile: " + ex.Message);
                }
            }

            float timer = 0.0f;
            bool timedOut = false;

            // Wait for the response
            while (!isWebClientDownloadFile && !RequestIsDone(request) && !Instance.m_bAbortConnectionTest)
            {
                if (timer > 20.0f)
                {
                    timedOut = true;
                    break;
                }

                timer += Time.deltaTime;
                yield return null;
            }

            bool requestFailed = false;
            if (!isWebClientDownloadFile)
            {
                if (timedOut || GetRequestFailed(request))
                {
                    requestFailed = true;
                    String error = GetRequestError(request);
            
                    Debug.Log("Error reply for LoadTexture " + requestUri + " - " + error);
                    if (connectionAttempts <= retries + 1)
                    {
                        yield return new WaitForSeconds(1.0f);
                    }
                    else
                    {
                        if (request != null && error != null)
                        {
                            if (error.Contains("remote_name_could_not_be_resolved") || error.Contains("connect_to_the_remote_server"))
                            {
                                SetOfflineState();
                            }
                        }
                        aborted = true;
                    }
                }
            }

            if (!requestFailed)
            {
                if (!isWebClientDownloadFile)
                {
                    byte[] bytes = GetRequestBytes(request);
                    System.IO.File.WriteAllBytes(filePath, bytes);
                }
                connected = true;
            }

            if (requestNative != null)
                CloseHttpWebRequest(requestNative);
            requestNative = null;
            request = null;
        }     
        yield break;
    }
    #endregion

    private List<object> uploadRequests = new List<object>();

    public string designToTest = "";
    public bool doVoxelExport = true;

    public string serviceUrl = "gateway.php";
    [Range(1, 100)]
    public float simulatedOfflineFailChance = 100;

    public string appServerAddressLive = "3d.app-server.example";
    public string appServerAddressDebug = "203.0.113.10";
    public string webServerAddress = "https://www.app-web.example";
    public string protocol = "https://";

    public string m_sApplicationServerAddress = "";
    private string m_sApplicationServerAddressHttp = "";

    public string m_sAssetRootUrl = "";

    public string m_sServiceUrl = "";

    public string m_sUrlFirstConnection = "";

    public string m_sUrlConnectionTest = "";

    public string activeWebServerAddress = "";

    public string currentWifiName = "";
	
	public string appVersion = "";
    public string originalVersionText = "";
    public string buildDate = "";
    public string buildNumber = "";

    string lastQuery = "";
    string lastResponse = "";

    MD5CryptoServiceProvider md5Hash = new MD5CryptoServiceProvider();
    RNGCryptoServiceProvider randGenerator = new RNGCryptoServiceProvider();

    [HideInInspector]
    public String m_sEmail = "";
    [HideInInspector]
    public String m_sUsername = "";
    [HideInInspector]
    public String m_sUserPictureUrl = "";
    [HideInInspector]
    public String m_sPassword = "";
    [HideInInspector]
    public String m_sPasswordClear = "";
    [HideInInspector]
    public String m_sSessionToken = "";
    [HideInInspector]
    public String m_sClientSessionToken = "";
    [HideInInspector]
    public String m_sOauthToken = "";
    [HideInInspector]
    public String m_cleverUID = "";
    [HideInInspector]
    public String m_microsoftUID = "";
    [HideInInspector]
    public String m_appleUID = "";
    [HideInInspector]
    public String m_uaemoeUID = "";
    [HideInInspector]
    public String m_sOauthTokenSecret = "";
    [HideInInspector]
    public String m_sOauthUserID = "";
    [HideInInspector]
    public bool m_bOauthGotAccessToken = true;

    [HideInInspector]
    public string m_googleUID = "";

    [HideInInspector]
    public string teacherEmail = "";

    [HideInInspector]
    public List<GoogleClass> googleClasses = new List<GoogleClass>();

    [HideInInspector]
    public int curriculum = 1;

    [HideInInspector]
    public List<int> waitingMissions = new List<int>();

    [HideInInspector]
    public string oAuthService = string.Empty;

    [HideInInspector]
    public string oAuthUIDRef = string.Empty;

    [HideInInspector]
    public string pendingGoogleUID = string.Empty;

    [HideInInspector]
    public string pendingCleverUID = string.Empty;

    [HideInInspector]
    public string pendingMicrosoftUID = string.Empty;

    [HideInInspector]
    public string pendingAppleUID = string.Empty;

    [HideInInspector]
    public string pendingUAEMOEUID = string.Empty;

    [HideInInspector]
    public string pendingOauthToken = string.Empty;

    [HideInInspector]
    public string polarAccessToken = string.Empty;

    [HideInInspector]
    public String m_sGroupUsername = "";
    [HideInInspector]
    public String m_sGroupPassword = "";

    [HideInInspector]
    public EnuPolicyScope m_eSharingPolicy = EnuPolicyScope.Worldwide;
    [HideInInspector]
    public EnuPolicyScope m_eViewingPolicy = EnuPolicyScope.Worldwide;

    public bool m_bShouldCensorGirlCharacter = true;

    [HideInInspector]
    public bool _useWWW = true;

    public string pacFileAddress = "";

    public static string TIMESTAMP_FORMAT = "yyyy-MM-dd HH:mm:ss.fff";

	string exceptionCondition = "";
    string exceptionStack = "";

    public int m_nTestExistingInternetConnectionInterval = 30;
    public int m_nTestMissingInternetConnectionInterval = 5;

    public List<RequestWithImage> tempImages = new List<RequestWithImage>();

    public Dictionary<string, Texture2D> m_dRequestedTextures = new Dictionary<string, Texture2D>();
    private List<ReplyToProcess> _repliesPending = new List<ReplyToProcess>();

    public Dictionary<string, string> imageUploads = new Dictionary<string, string>();

    public static float FLOAT_PRECISION = 10000f;

    public static float FLOAT_BETTER_PRECISION = 1000000f;

    List<string> _fetchingPictureUrls = new List<string>();
    Dictionary<string, float> _fetchingTimeouts = new Dictionary<string, float>();

    List<object> _activeMeshDownloads = new List<object>();

    List<object> _activeFileDownloads = new List<object>();

    List<HTTPRequest> _activeMeshDownloadRequests = new List<HTTPRequest>();

    List<HTTPRequest> _activeFileDownloadRequests = new List<HTTPRequest>();

    float largeUploadTimeout = 3600f;

    public WebPipeClient webPipe = new WebPipeClient();
}
