/*
 * Signs a user in with Google through the system browser and a local HttpListener using PKCE, then
 * exchanges the returned code for an access token itself. LoginLoopbackAddress awaits
 * GetAuthorizationEndpoint to fill the static settings, creates a fresh state and code verifier,
 * opens the URL from CreateAuthorizationRequest and validates the redirect. PerformCodeExchange
 * then posts the code, the verifier and the same redirect URI to the token endpoint and passes the
 * token to SocialManager.Instance.LoginWithOAuth2. The static isLogInProcess flag carries the
 * caller's argument into that final call and is reset on every path after the redirect arrives.
 */
using System;
using System.Text;
using System.Net;
using System.Net.Http;
using CyneRa.Utilities;
using ImaginationOverflow.UniversalDeepLinking;
using System.Threading.Tasks;

namespace CyneRa.OAuth2
{
    // reference: https://developers.google.com/identity/protocols/OAuth2InstalledApp#step-3-exchange-authorization-code-for-refresh-and-access-tokens
    public static class GoogleOAuth2
    {
        private const string serviceName = "google";
        private const string oAuthMethod = "LoginWithGoogleOAuth";
        /// <summary>
        /// Sent as code_challenge_method. S256 tells the server that the challenge is the base64url
        /// SHA-256 hash of the verifier, which is how code_challenge is built in
        /// LoginLoopbackAddress.
        /// </summary>
        private const string codeChallengeMethod = "S256";

        private static string clientID = string.Empty;
        private static string clientSecret = string.Empty;
        private static string authorizationEndpoint = string.Empty;
        private static string authorizationParams = string.Empty;
        private static string authorizationScope = string.Empty;
        private static string tokenEndpoint = string.Empty;
        private static string tokenParams = string.Empty;

        /// <summary>
        /// Read only by userinfoCall.
        /// </summary>
        private static string userInfoEndpoint = "https://www.googleapis.com/oauth2/v3/userinfo";
        private static bool isLogInProcess = false;

        private static async Task GetAuthorizationEndpoint()
        {
            // All seven settings must be non-empty to skip the fetch. If a loaded value is empty,
            // the next login fetches again.
            if (string.IsNullOrEmpty(clientID) ||
                    string.IsNullOrEmpty(clientSecret) ||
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
                    clientSecret = endpoint.clientSecret;
                    authorizationEndpoint = endpoint.authorizationEndpoint;
                    authorizationParams = endpoint.authorizationParams;
                    authorizationScope = endpoint.authorizationScope;
                    tokenEndpoint = endpoint.tokenEndpoint;
                    tokenParams = endpoint.tokenParams;
                }
                else
                {
                    DebugLogUtils.LogErrorRelease(string.Format("OAuth authorization error: {0} for {1}", "Cannot get Authorization Endpoint", serviceName.ToUpper()));

                    // DEFAULT VALUE
                    clientID = "YOUR_GOOGLE_CLIENT_ID";
                    clientSecret = "YOUR_GOOGLE_CLIENT_SECRET";
                    authorizationEndpoint = "https://accounts.google.com/o/oauth2/v2/auth";
                    // Placeholders {0} to {6} match the argument order of
                    // CreateAuthorizationRequest: endpoint, scope, escaped redirect URI, client
                    // ID, state, challenge, method.
                    authorizationParams = "{0}?response_type=code&scope={1}&redirect_uri={2}&client_id={3}&state={4}&code_challenge={5}&code_challenge_method={6}";
                    // The scope is inserted into the URL without escaping, so it is stored already
                    // percent-encoded, with %20 between the names.
                    authorizationScope = "openid%20profile%20email";
                    tokenEndpoint = "https://www.googleapis.com/oauth2/v4/token";
                    // {0} code, {1} escaped redirect URI, {2} client ID, {3} code verifier, {4}
                    // client secret, matching the argument order in PerformCodeExchange.
                    tokenParams = "code={0}&redirect_uri={1}&client_id={2}&code_verifier={3}&client_secret={4}&scope=&grant_type=authorization_code";
                }
            }
        }

        public static async void LoginLoopbackAddress(bool isLoggingIn)
        {
            await GetAuthorizationEndpoint();
            isLogInProcess = isLoggingIn;

            // Generates state and PKCE values.
            string state = OAuth2Utils.randomDataBase64url(32);
            // The verifier stays inside this method and reaches only PerformCodeExchange. The
            // server checks it against the hashed challenge that was sent in the authorization
            // URL.
            string code_verifier = OAuth2Utils.randomDataBase64url(32);

            // create code challenge
            string code_challenge = OAuth2Utils.base64urlencodeNoPadding(OAuth2Utils.sha256(code_verifier));

            // Captured before OpenURL, while the app window is still active, and later handed to
            // StopHttpListener.
            IntPtr currentWindow = StandaloneForeGrounder.StandaloneGetActiveWindow();
            // StartHttpListener returns this listener's redirect URI. The exact string is reused
            // in the token request, because the token endpoint expects the redirect_uri sent with
            // the authorization request.
            var http = new HttpListener();

            // Creates HttpListener object for listening to Http response
            string redirectURI = OAuth2Utils.StartHttpListener(http);

            // Create Http authorization request
            UnityEngine.Application.OpenURL(CreateAuthorizationRequest(state, code_challenge, redirectURI));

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

            // Not awaited. PerformCodeExchange is async void, so this method returns while the
            // exchange runs, and the exchange reports its own errors.
            PerformCodeExchange(auth_code, code_verifier, redirectURI);
        }

        private static async void PerformCodeExchange(string code, string code_verifier, string redirectURI)
        {
            // The body is the filled tokenParams template. Its media type comes from the
            // StringContent constructor.
            StringContent tokenPost = new StringContent(string.Format(tokenParams,
                                             code,
                                             Uri.EscapeDataString(redirectURI),
                                             clientID,
                                             code_verifier,
                                             clientSecret), Encoding.UTF8, "application/x-www-form-urlencoded");

            HttpRequestMessage post = new HttpRequestMessage
            {
                RequestUri = new Uri(tokenEndpoint),
                Method = HttpMethod.Post
            };
            post.Headers.Add(HttpRequestHeader.ContentType.ToString(), "application/x-www-form-urlencoded");
            post.Headers.Add(HttpRequestHeader.Accept.ToString(), "text/html,application/xhtml+xml,application/xml;q=0.9,*/*;q=0.8");

            post.Content = tokenPost;

            // A null response counts as a failed request and is shown with a fixed message instead
            // of a response body.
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
                    // Clever passes the code instead.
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

        private static string CreateAuthorizationRequest(string state, string code_challenge, string registeredURI)
        {
            // With state "st" and challenge "ch", the default template ends with
            // "&state=st&code_challenge=ch&code_challenge_method=S256". Only the redirect URI is
            // escaped.
            return string.Format(authorizationParams,
                                    authorizationEndpoint,
                                    authorizationScope,
                                    Uri.EscapeDataString(registeredURI),
                                    clientID,
                                    state,
                                    code_challenge,
                                    codeChallengeMethod);
        }

        /// <summary>
        /// Sends a GET with a Bearer header built from the given token. The response body is only
        /// logged.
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
