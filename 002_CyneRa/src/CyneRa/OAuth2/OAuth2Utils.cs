using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using CyneRa.Utilities;
using UnityEngine;

using SmartLocalization;

namespace CyneRa.OAuth2
{
    public static class OAuth2Utils
    {
        public static async Task<AuthorizationEndpointInfo> GetAuthorizationEndpoint(string oAuthService)
        {
            HttpRequestMessage requestMessage = new HttpRequestMessage
            {
                Method = HttpMethod.Get,
                RequestUri = new Uri(SocialManager.Instance.m_sServiceUrl + "?method=GetOAuth2AuthorizationEndpoint&oauth_service=" + oAuthService)
            };
            requestMessage.Headers.Add(HttpRequestHeader.ContentType.ToString(), "application/x-www-form-urlencoded");
            requestMessage.Headers.Add(HttpRequestHeader.Accept.ToString(), "text/html,application/xhtml+xml,application/xml;q=0.9,*/*;q=0.8");

            HttpResponseMessage response = await UnifiedHttpClient.SendHttpRequest(requestMessage);

            if (response != null)
            {
                string responseString = await response.Content.ReadAsStringAsync();
                AuthorizationEndpointInfo authorizationEndpointInfo = global::FullSerializerAPI.Deserialize(typeof(AuthorizationEndpointInfo), responseString) as AuthorizationEndpointInfo;

                if (authorizationEndpointInfo != null && authorizationEndpointInfo.result == 1)
                {
                    return authorizationEndpointInfo;
                }
                else
                {
                    DebugLogUtils.LogError("Got error response from server side: " + responseString);
                }
            }

            return null;
        }

        private const string loginSuccessEndpoint = "oauth_success.php";
        private static string loginSuccessURI = string.Empty;
        
        public static string StartHttpListener(HttpListener http, int maxPort = 0, int minPort = 0)
        {
            string url = string.Format("http://{0}:{1}/", IPAddress.Loopback, GetRandomUnusedPort(maxPort, minPort));

            http.Prefixes.Add(url);
            http.Start();
            return url;
        }

        // Each service's listener that waits for the redirect of its latest login attempt.
        private static readonly Dictionary<string, HttpListener> waitingListeners = new Dictionary<string, HttpListener>();

        /// <summary>
        /// Waits for the redirect to http, after closing the listener of the service's earlier attempt
        /// that never received one. Returns null when a newer attempt of the service closes http.
        /// </summary>
        public static async Task<HttpListenerContext> WaitForRedirect(string oAuthService, HttpListener http)
        {
            HttpListener earlier;
            if (waitingListeners.TryGetValue(oAuthService, out earlier)) earlier.Close();
            waitingListeners[oAuthService] = http;
            try
            {
                return await http.GetContextAsync();
            }
            catch (Exception) when (!(waitingListeners.TryGetValue(oAuthService, out earlier) && earlier == http))
            {
                // Closed by a newer login attempt
                return null;
            }
            finally
            {
                if (waitingListeners.TryGetValue(oAuthService, out earlier) && earlier == http) waitingListeners.Remove(oAuthService);
            }
        }

        public static void StopHttpListener(IntPtr currentWindow, HttpListener http, HttpListenerContext context)
        {
            if (string.IsNullOrEmpty(loginSuccessURI))
            {
                if (SocialManager.Instance != null)
                {
                    loginSuccessURI = SocialManager.Instance.m_sApplicationServerAddress + loginSuccessEndpoint;
                }
                else
                {
                    loginSuccessURI = "https://3d.studio.example/" + loginSuccessEndpoint;
                }
            }

            context.Response.Redirect(loginSuccessURI);
            context.Response.Close();

            http.Stop();

            //Bring to focus after accepting a code in the callback
            StandaloneForeGrounder.StandaloneBringAppToForeground(currentWindow);
        }

        public static int GetRandomUnusedPort(int maxPort = 0, int minPort = 0)
        {
            //MEGA-4663. Start with the first port
            int newPort = maxPort;
            TcpListener listener = null;

            //MEGA-4663. Validate that port is an acceptable value.
            if ((maxPort != 0) && (minPort != 0) && (maxPort != minPort))
            {
                newPort = maxPort;
                
                //MEGA-4663. Iterate through the range of port.
                while (newPort >= minPort)
                {
                    //MEGA-4663. Setup listener to specific port.
                    listener = new TcpListener(IPAddress.Loopback, newPort);
                    try
                    {
                        listener.Start();
                        int retVal = ((IPEndPoint)listener.LocalEndpoint).Port;
                        //MEGA-4663. Close the listener
                        listener.Stop();
                        return retVal;
                    }
                    catch
                    {
                        //MEGA-4663. Acceptable port not found, decrease port value by one and iterate again
                        newPort--;
                        continue;
                    }
                }
            }

            //MEGA-4663. Iteration went through all available ports with no result. Assign default or return current port
            listener = new TcpListener(IPAddress.Loopback, newPort);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static string randomDataBase64url(uint length)
        {
            RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider();
            byte[] bytes = new byte[length];
            rng.GetBytes(bytes);
            return base64urlencodeNoPadding(bytes);
        }
        public static byte[] sha256(string inputStirng)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(inputStirng);
            SHA256Managed sha256 = new SHA256Managed();
            return sha256.ComputeHash(bytes);
        }

        public static string base64urlencodeNoPadding(byte[] buffer)
        {
            string base64 = System.Convert.ToBase64String(buffer);

            //Converts base64 to base64url.
            base64 = base64.Replace("+", "-");
            base64 = base64.Replace("/", "_");
            //Strips padding.
            base64 = base64.Replace("=", "");

            return base64;
        }

        public static string GenarateStateWithLocalPort(int unusedPort = 0)
        {
            // UnusedPort may be equal 0 when LoginWithCustomScheme is selected. In this case State will be return without UnusedPort info.

            // UnusedPort equals XXX (ex: 12345), State will be return with XXXState (12345State). 
            // State: 876aseq8-1aw9-79asd-sd76-qwe687asdt21
            // StateWithUnusedPort: 512345876aseq8-1aw9-79asd-sd76-qwe687asdt21

            string state = randomDataBase64url(32);

            if (unusedPort != 0)
            {
                string portNumber = unusedPort.ToString();
                string length = portNumber.Length.ToString();

                state = length + portNumber + state;
            }

            return state;
        }

        public static void ShowErrorPopup(string errorMsg, string oAuthService, string error)
        {
            if (string.IsNullOrEmpty(errorMsg) == false && string.IsNullOrEmpty(oAuthService) == false)
            {
                DebugLogUtils.LogError(string.Format(errorMsg, oAuthService, error));
            }

            string errorLog = LanguageManager.Instance.GetTextValue("PopupMessageOAuth2LoginError", true).Replace("<arg>", error);
            LoginManager.Instance.HideLoadingIndicator();
            PopupManager.Instance.ShowInfoPopup(LanguageManager.Instance.GetTextValue("PopupTitle3", true), errorLog, LanguageManager.Instance.GetTextValue("ButtonOk", true));
        }
    }
}
