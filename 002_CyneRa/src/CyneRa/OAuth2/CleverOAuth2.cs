/*
 * Runs Clever sign-in through the system browser by one of two routes and hands the returned
 * authorization code to SocialManager.Instance.LoginWithOAuth2 without exchanging it for a token
 * here. Both routes first await GetAuthorizationEndpoint, which fills the static settings, then
 * open a URL built by CreateAuthorizationRequest. LoginLoopbackAddress waits on a local
 * HttpListener and checks the redirect in the same call. LoginCustomScheme only sends the request
 * and stores currentState, so LinkActivated must later receive the deep link to finish. The static
 * isLogInProcess flag carries the caller's argument across these calls and is cleared on every
 * exit path once a redirect arrives.
 */
using System;
using System.Net;
using CyneRa.Utilities;
using ImaginationOverflow.UniversalDeepLinking;
using System.Threading.Tasks;

namespace CyneRa.OAuth2
{
    // reference: https://dev.clever.com/reference/authentication
    public static class CleverOAuth2
    {
        private const string serviceName = "clever";
        private const string oAuthMethod = "LoginWithCleverOAuth";

        private static string clientID = string.Empty;
        private static string registeredRedirectURI = string.Empty;
        private static string registeredCustomSchemeURI = string.Empty;
        private static string authorizationEndpoint = string.Empty;
        private static string authorizationParams = string.Empty;

        /// <summary>
        /// State of the pending custom-scheme request. While it is null, LinkActivated rejects
        /// every link, and after one match it is cleared, so each state is accepted only once.
        /// </summary>
        private static string currentState = null;
        private static bool isLogInProcess = false;

        private static async Task GetAuthorizationEndpoint()
        {
            // The fetch runs only while any of the five settings is null or empty, so after one
            // full load later calls return at once. If the server returns an object with an empty
            // field, the next call fetches again.
            if (string.IsNullOrEmpty(clientID) ||
                   string.IsNullOrEmpty(registeredRedirectURI) ||
                   string.IsNullOrEmpty(registeredCustomSchemeURI) ||
                   string.IsNullOrEmpty(authorizationEndpoint) ||
                   string.IsNullOrEmpty(authorizationParams))
            {
                AuthorizationEndpointInfo endpoint = await OAuth2Utils.GetAuthorizationEndpoint(serviceName);
                if (endpoint != null)
                {
                    clientID = endpoint.clientID;
                    registeredRedirectURI = endpoint.registeredRedirectURI;
                    registeredCustomSchemeURI = endpoint.registeredCustomSchemeURI;
                    authorizationEndpoint = endpoint.authorizationEndpoint;
                    authorizationParams = endpoint.authorizationParams;
                }
                else
                {
                    // When no settings come back, the error is logged and built-in defaults are
                    // used. Both redirect pages are built on the application server address.
                    DebugLogUtils.LogErrorRelease(string.Format("OAuth authorization error: {0} for {1}", "Cannot get Authorization Endpoint", serviceName.ToUpper()));

                    // DEFAULT VALUE
                    clientID = "YOUR_CLEVER_CLIENT_ID";
                    registeredRedirectURI = SocialManager.Instance.m_sApplicationServerAddress + "oauth_redirect_clever.php";
                    registeredCustomSchemeURI = SocialManager.Instance.m_sApplicationServerAddress + "oauth_custom_url_clever.php";
                    authorizationEndpoint = "https://clever.com/oauth/authorize";
                    // Composite format: {0} endpoint, {1} escaped redirect URI, {2} client ID, {3}
                    // state. This matches the argument order in CreateAuthorizationRequest, so a
                    // template supplied by the server must use the same indices.
                    authorizationParams = "{0}?response_type=code&redirect_uri={1}&client_id={2}&state={3}";
                }
            }
        }

        public static async void LoginLoopbackAddress(bool isLoggingIn)
        {
            await GetAuthorizationEndpoint();
            isLogInProcess = isLoggingIn;


            // Captured before OpenURL, so the handle is the window that was active before the
            // browser took focus. It is later handed to StopHttpListener with the context.
            IntPtr currentWindow = StandaloneForeGrounder.StandaloneGetActiveWindow();
            var http = new HttpListener();

            // Creates HttpListener object for listening to Http response
            int port = OAuth2Utils.GetRandomUnusedPort();
            // The listener starts before the browser opens, so it is already listening when the
            // redirect can come. The same port is then passed to GenarateStateWithLocalPort, and
            // the state it returns is the value the redirect must echo back.
            OAuth2Utils.StartHttpListener(http, port);

            // Create state and store
            string state = OAuth2Utils.GenarateStateWithLocalPort(port);

            // Create Http authorization request
            UnityEngine.Application.OpenURL(CreateAuthorizationRequest(state, registeredRedirectURI));

            // Wait for authorization code
            HttpListenerContext context = await OAuth2Utils.WaitForRedirect(serviceName, http);
            // A null context ends the flow here with no popup, and isLogInProcess keeps the value
            // set above.
            if (context == null) return;
            OAuth2Utils.StopHttpListener(currentWindow, http, context);

            // progress dialog open
            LoginManager.Instance.ShowLoadingIndicator();

            // Error if provided
            if (context.Request.QueryString.Get("error") != null)
            {
                OAuth2Utils.ShowErrorPopup("[{0}] OAuth authorization error: {1}.", serviceName, context.Request.QueryString.Get("error"));
                isLogInProcess = false;
                return;
            }

            // Check required for code and state
            if (context.Request.QueryString.Get("code") == null ||
                context.Request.QueryString.Get("state") == null)
            {
                OAuth2Utils.ShowErrorPopup("[{0}] Malformed authorization response. {1}", serviceName, context.Request.Url.Query);
                isLogInProcess = false;
                return;
            }

            // Get auth_code value
            string auth_code = context.Request.QueryString.Get("code");

            // Exact string comparison with the state sent in the request. The code read above is
            // used only after this check passes.
            if (context.Request.QueryString.Get("state") != state)
            {
                OAuth2Utils.ShowErrorPopup("[{0}] Received request with invalid state ({1})", serviceName, "Invalid incoming_state");
                isLogInProcess = false;
                return;
            }

            // The raw authorization code goes to SocialManager with a null token slot. Unlike the
            // Google and Microsoft classes, this class makes no token request.
            SocialManager.Instance.LoginWithOAuth2(oAuthMethod, auth_code, null, serviceName, isLogInProcess);

            if (isLogInProcess) isLogInProcess = false;
        }

        public static async void LoginCustomScheme(bool isLoggingIn)
        {
            await GetAuthorizationEndpoint();
            isLogInProcess = isLoggingIn;

            // Create state and store
            currentState = OAuth2Utils.GenarateStateWithLocalPort();

            // Create Http authorization request
            UnityEngine.Application.OpenURL(CreateAuthorizationRequest(currentState, registeredCustomSchemeURI));
        }

        /// <summary>
        /// Finishes the LoginCustomScheme route when the deep link arrives. Checks run in this
        /// order: error, then presence of both code and state, then a match with currentState. Each
        /// failure shows a popup and clears isLogInProcess.
        /// </summary>
        public static void LinkActivated(LinkActivation linkActivation)
        {
            // progress dialog open
            LoginManager.Instance.ShowLoadingIndicator();

            if (linkActivation.QueryString.ContainsKey("error"))
            {
                OAuth2Utils.ShowErrorPopup("[{0}] OAuth authorization error: {1}.", serviceName, linkActivation.QueryString["error"]);
                isLogInProcess = false;
                return;
            }

            if (!linkActivation.QueryString.ContainsKey("code") || !linkActivation.QueryString.ContainsKey("state"))
            {
                OAuth2Utils.ShowErrorPopup("[{0}] Malformed authorization response. {1}", serviceName, linkActivation.RawQueryString);
                isLogInProcess = false;
                return;
            }

            // Get auth_code value
            string auth_code = linkActivation.QueryString["code"];


            if (currentState == null || linkActivation.QueryString["state"] != currentState)
            {
                OAuth2Utils.ShowErrorPopup("[{0}] Received request with invalid state ({1})", serviceName, "Invalid incoming_state");
                isLogInProcess = false;
                return;
            }

            // Cleared before the login call, so a replayed link with the same state fails the
            // check above.
            currentState = null;

            SocialManager.Instance.LoginWithOAuth2(oAuthMethod, auth_code, null, serviceName, isLogInProcess);
            isLogInProcess = false;
        }

        private static string CreateAuthorizationRequest(string state, string registeredURI)
        {
            // Only registeredURI is escaped: "x/y z" becomes "x%2Fy%20z" through
            // Uri.EscapeDataString, so it stays a single query value. clientID and state are
            // inserted as given.
            return string.Format(authorizationParams,
                                    authorizationEndpoint,
                                    Uri.EscapeDataString(registeredURI),
                                    clientID,
                                    state);
        }
    }
}
