/*
 * Signs in on the desktop through a loopback redirect. It fetches the client ID, redirect URI,
 * endpoint and URL template from the server and caches them. It opens the filled-in URL in the
 * browser and waits on a local HTTP listener for the redirect. It then checks the reply's error,
 * code and state, and hands the code to SocialManager.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using CyneRa.Utilities;

namespace CyneRa.OAuth2
{
    /// <summary>
    /// Sign in with Apple on the desktop: the same loopback flow as the other providers. The
    /// server gives the authorization endpoint, the browser opens it, a local listener gets the
    /// redirect with the code, and the code goes to the server (LoginWithAppleOAuth). On Apple's
    /// own platforms the Sign in with Apple plugin's manager (appleAuthManager) is used instead;
    /// LoginManager pumps its callbacks each frame.
    /// </summary>
    public static class AppleOAuth2
    {
        private const string serviceName = "apple";
        private const string oAuthMethod = "LoginWithAppleOAuth";

        public static AppleAuth.IAppleAuthManager appleAuthManager;

        /// <summary>
        /// Empty means not fetched yet. Once all four are filled, later logins reuse them without
        /// asking the server.
        /// </summary>
        private static string clientID = string.Empty;
        private static string registeredRedirectURI = string.Empty;
        private static string authorizationEndpoint = string.Empty;
        private static string authorizationParams = string.Empty;

        private static async Task<bool> GetAuthorizationEndpoint()
        {
            // If any one value is empty, all four are fetched again and overwritten together.
            if (string.IsNullOrEmpty(clientID) || string.IsNullOrEmpty(registeredRedirectURI) ||
                string.IsNullOrEmpty(authorizationEndpoint) || string.IsNullOrEmpty(authorizationParams))
            {
                AuthorizationEndpointInfo endpoint = await OAuth2Utils.GetAuthorizationEndpoint(serviceName);
                // On failure the error is logged and the cache is left unchanged, so the next
                // login asks again.
                if (endpoint == null)
                {
                    DebugLogUtils.LogErrorRelease(string.Format("OAuth authorization error: {0} for {1}", "Cannot get Authorization Endpoint", serviceName.ToUpper()));
                    return false;
                }
                clientID = endpoint.clientID;
                registeredRedirectURI = endpoint.registeredRedirectURI;
                authorizationEndpoint = endpoint.authorizationEndpoint;
                authorizationParams = endpoint.authorizationParams;
            }
            return true;
        }

        /// <summary>
        /// Because this is async void, callers cannot await it or catch its exceptions.
        /// </summary>
        public static async void LoginLoopbackAddress(bool isLoggingIn = true)
        {
            if (!await GetAuthorizationEndpoint())
            {
                OAuth2Utils.ShowErrorPopup("[{0}] OAuth authorization error: {1}.", serviceName, "no authorization endpoint");
                return;
            }

            // Taken before the browser takes focus, then handed to StopHttpListener.
            IntPtr currentWindow = StandaloneForeGrounder.StandaloneGetActiveWindow();
            var http = new HttpListener();
            int port = OAuth2Utils.GetRandomUnusedPort(0, 0);
            // The listener is started before the URL opens, so the redirect has somewhere to
            // arrive.
            OAuth2Utils.StartHttpListener(http, port);

            string state = OAuth2Utils.GenarateStateWithLocalPort(port);
            // Template slots are {0} endpoint, {1} escaped redirect URI, {2} client ID and {3}
            // state.
            UnityEngine.Application.OpenURL(string.Format(authorizationParams, authorizationEndpoint, Uri.EscapeDataString(registeredRedirectURI), clientID, state));

            HttpListenerContext context = await OAuth2Utils.WaitForRedirect(serviceName, http);
            // A null context ends the attempt with no popup and no login call.
            if (context == null) return;
            OAuth2Utils.StopHttpListener(currentWindow, http, context);

            LoginManager.Instance.ShowLoadingIndicator();

            // Checks run in order: provider error, then missing code or state, then state
            // mismatch. Only a reply passing all three reaches the server.
            if (context.Request.QueryString.Get("error") != null)
            {
                OAuth2Utils.ShowErrorPopup("[{0}] OAuth authorization error: {1}.", serviceName, context.Request.QueryString.Get("error"));
                return;
            }
            string code = context.Request.QueryString.Get("code");
            if (code == null || context.Request.QueryString.Get("state") == null)
            {
                OAuth2Utils.ShowErrorPopup("[{0}] Malformed authorization response. {1}", serviceName, context.Request.Url.Query);
                return;
            }
            // A state different from the one generated above means the redirect does not match
            // this attempt.
            if (context.Request.QueryString.Get("state") != state)
            {
                OAuth2Utils.ShowErrorPopup("[{0}] Received request with invalid state ({1})", serviceName, "Invalid incoming_state");
                return;
            }

            SocialManager.Instance.LoginWithOAuth2(oAuthMethod, code, null, serviceName, isLoggingIn);
        }
    }
}
