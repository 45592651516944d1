/*
 * Signs a user in with Microsoft by one of two browser routes, then exchanges the authorization
 * code for an access token itself, with no PKCE and no client secret in the request.
 * LoginLoopbackAddress redirects to a local HttpListener and validates the reply in the same call.
 * LoginCustomScheme only opens the browser and stores currentState, leaving LinkActivated to
 * handle the deep link. Both routes pass the code and the redirect URI they used to
 * PerformCodeExchange, which posts to the token endpoint and hands the token to
 * SocialManager.Instance.LoginWithOAuth2. GetAuthorizationEndpoint fills the shared static
 * settings before either route builds its URL.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using CyneRa.Utilities;
using ImaginationOverflow.UniversalDeepLinking;
using System.Threading.Tasks;

namespace CyneRa.OAuth2
{
    // reference: https://docs.microsoft.com/en-us/azure/active-directory/develop/v2-oauth2-auth-code-flow
    public static class MicrosoftOAuth2
    {
        private const string serviceName = "microsoft";
        private const string oAuthMethod = "LoginWithMicrosoftOAuth";

        private static string clientID = string.Empty;
        private static string registeredCustomSchemeURI = string.Empty;
        private static string authorizationEndpoint = string.Empty;
        private static string authorizationParams = string.Empty;
        private static string authorizationScope = string.Empty;
        private static string tokenEndpoint = string.Empty;
        private static string tokenParams = string.Empty;

        /// <summary>
        /// Read only by userinfoCall.
        /// </summary>
        private static string userInfoEndpoint = "https://graph.microsoft.com/v1.0/me";
        /// <summary>
        /// Pending state for the custom-scheme route. While it is null, every incoming link is
        /// rejected, and it is cleared after one successful match.
        /// </summary>
        private static string currentState = null;
        /// <summary>
        /// Set from the caller's argument by each login route and forwarded to LoginWithOAuth2. It
        /// is reset to false on every path once a response has arrived.
        /// </summary>
        private static bool isLogInProcess = false;

        private static async Task GetAuthorizationEndpoint()
        {
            // The fetch runs only while any of the seven settings is null or empty. A partly empty
            // result from the server triggers another fetch next time.
            if (string.IsNullOrEmpty(clientID) ||
                   string.IsNullOrEmpty(registeredCustomSchemeURI) ||
                   string.IsNullOrEmpty(authorizationEndpoint) ||
                   string.IsNullOrEmpty(authorizationParams) ||
                   string.IsNullOrEmpty(authorizationScope) ||
                   string.IsNullOrEmpty(tokenEndpoint) ||
                   string.IsNullOrEmpty(tokenParams))
            {
                AuthorizationEndpointInfo endpoint = await OAuth2Utils.GetAuthorizationEndpoint(serviceName);
                if (endpoint != null)
                {
                    clientID = endpoint.clientID;
                    registeredCustomSchemeURI = endpoint.registeredCustomSchemeURI;
                    authorizationEndpoint = endpoint.authorizationEndpoint;
                    authorizationParams = endpoint.authorizationParams;
                    authorizationScope = endpoint.authorizationScope;
                    tokenEndpoint = endpoint.tokenEndpoint;
                    tokenParams = endpoint.tokenParams;
                }
                else
                {
                    // Fallback after a failed fetch: the error is logged and built-in defaults are
                    // used, with the custom-scheme page built from the application server address.
                    DebugLogUtils.LogErrorRelease(string.Format("OAuth authorization error: {0} for {1}", "Cannot get Authorization Endpoint", serviceName.ToUpper()));

                    // DEFAULT VALUE
                    clientID = "YOUR_MICROSOFT_CLIENT_ID";
                    registeredCustomSchemeURI = SocialManager.Instance.m_sApplicationServerAddress + "oauth_custom_url_microsoft.php";
                    authorizationEndpoint = "https://login.microsoftonline.com/common/oauth2/v2.0/authorize";
                    // response_mode=query asks for the code in the query string, which is where
                    // both routes read it. Placeholders {0} to {4} are endpoint, scope, escaped
                    // redirect URI, client ID and state, the order in which
                    // CreateAuthorizationRequest passes them.
                    authorizationParams = "{0}?response_type=code&response_mode=query&scope={1}&redirect_uri={2}&client_id={3}&state={4}";
                    // Stored percent-encoded because it is inserted unescaped into both the
                    // authorization URL and the token body.
                    authorizationScope = "openid%20profile%20email%20offline_access%20https%3A%2F%2Fgraph.microsoft.com%2Fuser.read";
                    tokenEndpoint = "https://login.microsoftonline.com/common/oauth2/v2.0/token";
                    // {0} code, {1} escaped redirect URI, {2} client ID, {3} scope. No client
                    // secret or verifier is sent.
                    tokenParams = "code={0}&redirect_uri={1}&client_id={2}&scope={3}&grant_type=authorization_code";
                }
            }
        }
        public static async void LoginLoopbackAddress(bool isLoggingIn)
        {
            await GetAuthorizationEndpoint();
            isLogInProcess = isLoggingIn;

            // Generates state value.
            string state = OAuth2Utils.randomDataBase64url(32);

            // Captured before OpenURL, while the app window is still active, and later handed to
            // StopHttpListener.
            IntPtr currentWindow = StandaloneForeGrounder.StandaloneGetActiveWindow();
            // StartHttpListener returns this listener's redirect URI. It is used in the
            // authorization URL and again in the token request, so the two redirect_uri values
            // match.
            var http = new HttpListener();

            // Creates HttpListener object for listening to Http response
            string redirectURI = OAuth2Utils.StartHttpListener(http);

            // Create Http authorization request
            UnityEngine.Application.OpenURL(CreateAuthorizationRequest(state, redirectURI));

            // Wait for authorization code
            HttpListenerContext context = await OAuth2Utils.WaitForRedirect(serviceName, http);
            // Null means no redirect was obtained. The method returns without a popup.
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

            // Plain string comparison with the local state. A mismatch stops the flow before any
            // token request is sent.
            if (context.Request.QueryString.Get("state") != state)
            {
                OAuth2Utils.ShowErrorPopup("[{0}] Received request with invalid state ({1})", serviceName, "Invalid incoming_state");
                isLogInProcess = false;
                return;
            }

            // Not awaited. PerformCodeExchange is async void and reports its own errors.
            PerformCodeExchange(auth_code, redirectURI);
        }

        /// <summary>
        /// Only starts the flow. The result arrives later through LinkActivated, which needs the
        /// currentState set here.
        /// </summary>
        public static async void LoginCustomScheme(bool isLoggingIn)
        {
            await GetAuthorizationEndpoint();
            isLogInProcess = isLoggingIn;

            // Create state and store
            currentState = OAuth2Utils.randomDataBase64url(32);

            // Create Http authorization request
            UnityEngine.Application.OpenURL(CreateAuthorizationRequest(currentState, registeredCustomSchemeURI));
        }

        /// <summary>
        /// Checks run in this order: error, then presence of both code and state, then a match with
        /// currentState. Each failure shows a popup and clears isLogInProcess.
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

            // Cleared before the exchange, so a second link carrying the same state is rejected.
            if (currentState != null) currentState = null;

            // The custom-scheme URI is passed as the redirect because it is the one the
            // authorization URL carried.
            PerformCodeExchange(auth_code, registeredCustomSchemeURI);
        }

        /// <summary>
        /// Posts the code to tokenEndpoint and logs the user in with the returned token. Any
        /// failure shows a popup and clears isLogInProcess.
        /// </summary>
        private static async void PerformCodeExchange(string code, string redirectURI)
        {
            StringContent tokenPost = new StringContent(string.Format(tokenParams,
                                                code,
                                                Uri.EscapeDataString(redirectURI),
                                                clientID,
                                                authorizationScope), Encoding.UTF8, "application/x-www-form-urlencoded");

            HttpRequestMessage post = new HttpRequestMessage
            {
                RequestUri = new Uri(tokenEndpoint),
                Method = HttpMethod.Post
            };
            post.Headers.Add(HttpRequestHeader.ContentType.ToString(), "application/x-www-form-urlencoded");
            post.Headers.Add(HttpRequestHeader.Accept.ToString(), "text/html,application/xhtml+xml,application/xml;q=0.9,*/*;q=0.8");

            post.Content = tokenPost;

            // A null response counts as a failed request and is shown with a fixed message.
            HttpResponseMessage response = await UnifiedHttpClient.SendHttpRequest(post);
            if (response != null)
            {
                string result = await response.Content.ReadAsStringAsync();
                // Converts JSON string to JSON object
                AccessTokenResponse token = FullSerializerAPI.Deserialize(typeof(AccessTokenResponse), result) as AccessTokenResponse;

                // The as cast yields null if deserialization returns anything other than
                // AccessTokenResponse. Both that case and a missing access_token show the raw
                // response text.
                if (token == null || token.access_token == null)
                {
                    OAuth2Utils.ShowErrorPopup("[{0}] Could not get access token ({1})", serviceName, result);
                    isLogInProcess = false;

                }
                else
                {
                    // The code slot is null because the token has already been obtained here.
                    SocialManager.Instance.LoginWithOAuth2(oAuthMethod, null, token.access_token, serviceName, isLogInProcess);
                    isLogInProcess = false;

                }
            }
            else
            {
                OAuth2Utils.ShowErrorPopup("[{0}] Could not get access token ({1})", serviceName, "Unable to get access_token");
                isLogInProcess = false;
            }
        }

        private static string CreateAuthorizationRequest(string state, string registeredURI)
        {
            // Only registeredURI is escaped, so "x/y z" becomes "x%2Fy%20z". Scope, client ID and
            // state go in as given, so the scope must already be encoded.
            return string.Format(authorizationParams,
                                    authorizationEndpoint,
                                    authorizationScope,
                                    Uri.EscapeDataString(registeredURI),
                                    clientID,
                                    state);
        }

        /// <summary>
        /// Sends a GET to userInfoEndpoint with a Bearer header built from the given token. The
        /// response body is only logged.
        /// </summary>
        private static async void userinfoCall(string access_token)
        {
            UnityEngine.Debug.Log("Making API Call to Userinfo...");

            HttpRequestMessage get = new HttpRequestMessage
            {
                RequestUri = new Uri(userInfoEndpoint),
                Method = HttpMethod.Get
            };
            get.Headers.Add(HttpRequestHeader.Authorization.ToString(), $"Bearer {access_token}");
            get.Headers.Add(HttpRequestHeader.ContentType.ToString(), "application/x-www-form-urlencoded");
            get.Headers.Add(HttpRequestHeader.Accept.ToString(), "text/html,application/xhtml+xml,application/xml;q=0.9,*/*;q=0.8");

            HttpResponseMessage response = await UnifiedHttpClient.SendHttpRequest(get);
            if (response != null)
            {
                UnityEngine.Debug.Log(await response.Content.ReadAsStringAsync());
            }
        }

        /// <summary>
        /// Only access_token is declared, so it is the only value taken from the token JSON.
        /// </summary>
        [Serializable]
        private class AccessTokenResponse
        {
            public string access_token;
        }
    }
}
