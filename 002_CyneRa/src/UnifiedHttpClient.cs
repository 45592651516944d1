/*
 * Builds one shared HttpClient whose proxy comes from PlayerPrefs: a manually entered proxy if
 * there is one, otherwise the system default. It then sends a background GET to SocialManager's
 * connection-test URL, and useUnifiedHttpClient is set from the result. SendHttpRequest creates
 * the client the first time it is needed and returns null when sending fails. The exception flags
 * it sets are reported, together with device details, by SendLogFile.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using UnityEngine;

/// <summary>
/// The one HttpClient that the OAuth flows send their requests through. Init (called whenever
/// SocialManager picks its server addresses) builds it, through the proxy that the settings hold,
/// and tests it against the server's connection-test address; MakerAssets reports a failed test.
/// </summary>
public static class UnifiedHttpClient
{
    /// <summary>True once the test request went through.</summary>
    public static bool useUnifiedHttpClient;
    public static bool gotHttpRequestException;
    public static bool gotSystemWebProxyException;
    public static bool isUserInOfflineMode;

    private static HttpClient client;

    public static void Init()
    {
        // The flags are cleared on every Init, so they describe only the latest client and its
        // test.
        useUnifiedHttpClient = false;
        gotHttpRequestException = false;
        gotSystemWebProxyException = false;

        SocialManager sm = SocialManager.Instance;
        isUserInOfflineMode = sm != null && sm.forcedOfflineMode;

        HttpClientHandler handler = new HttpClientHandler();
        string host = PlayerPrefs.GetString("proxyHost", "");
        // A manual proxy is used only when its flag is 1 and a host is stored. Otherwise the
        // system proxy is used.
        if (PlayerPrefs.GetInt("proxyDetailsEnteredManually", 0) == 1 && host != "")
        {
            string port = PlayerPrefs.GetString("proxyPort", "");
            // With host h and port 8080 the address is "h:8080". With no port stored, the host is
            // used alone.
            WebProxy proxy = new WebProxy(port != "" ? host + ":" + port : host);
            string user = PlayerPrefs.GetString("proxyUsername", "");
            if (user != "")
                proxy.Credentials = new NetworkCredential(user, PlayerPrefs.GetString("proxyPassword", ""), PlayerPrefs.GetString("proxyDomain", ""));
            handler.Proxy = proxy;
            handler.UseProxy = true;
        }
        else
        {
            try
            {
                handler.Proxy = HttpClient.DefaultProxy;
                handler.DefaultProxyCredentials = CredentialCache.DefaultCredentials;
            }
            catch (Exception e)
            {
                // If the system proxy cannot be read, the handler keeps its own defaults, and the
                // failure is recorded for SendLogFile.
                gotSystemWebProxyException = true;
                Debug.Log("UnifiedHttpClient: system proxy not available - " + e.Message);
            }
        }

        // A request taking longer than 30 seconds is cancelled. SendHttpRequest catches this as a
        // TaskCanceledException.
        client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(30) };

        string testUrl = sm != null ? sm.m_sUrlConnectionTest : "";
        // With no test, useUnifiedHttpClient stays false.
        if (isUserInOfflineMode || string.IsNullOrEmpty(testUrl))
            return;

        // The client is captured here. If Init runs again before the reply arrives, the check at
        // 397 stops a reply meant for an older client from setting the flag for the new one.
        HttpClient tested = client;
        // The test is not awaited, so Init returns first. The flags are then written later from a
        // thread-pool thread.
        Task.Run(async () =>
        {
            try
            {
                using (HttpResponseMessage response = await tested.GetAsync(testUrl))
                {
                    if (tested == client)
                        useUnifiedHttpClient = response.IsSuccessStatusCode;
                }
            }
            catch (HttpRequestException e)
            {
                gotHttpRequestException = true;
                Debug.Log("UnifiedHttpClient test failed: " + e.Message);
            }
            catch (Exception e)
            {
                Debug.Log("UnifiedHttpClient test failed: " + e.Message);
            }
        });
    }

    /// <summary>Sends the request; null when it could not be sent or got no answer.</summary>
    public static async Task<HttpResponseMessage> SendHttpRequest(HttpRequestMessage request)
    {
        // The first send creates the client if Init has not run.
        if (client == null)
            Init();

        try
        {
            // A response with an error status code is still returned. Only an exception leads to
            // the null below.
            return await client.SendAsync(request);
        }
        catch (HttpRequestException e)
        {
            gotHttpRequestException = true;
            Debug.LogError("UnifiedHttpClient: " + request.RequestUri + " failed - " + e.Message);
        }
        catch (TaskCanceledException)
        {
            Debug.LogError("UnifiedHttpClient: " + request.RequestUri + " timed out");
        }
        return null;
    }

    /// <summary>Sends the output log to the server, headed by the reason.</summary>
    public static void SendLogFile(string reason)
    {
        SocialManager sm = SocialManager.Instance;
        if (sm == null)
            return;

        string log = sm.GetOutputLogData();
        string deviceInfo = "Device type: " + SystemInfo.deviceType + " / model: " + SystemInfo.deviceModel + " / operating system: " + SystemInfo.operatingSystem
            + " / http request exception: " + gotHttpRequestException + " / system proxy exception: " + gotSystemWebProxyException + " / offline mode: " + isUserInOfflineMode;
        // A null log is sent as an empty string.
        sm.EmailUserQuestion(reason, deviceInfo, log ?? "", false, sm.gameObject);
    }
}
