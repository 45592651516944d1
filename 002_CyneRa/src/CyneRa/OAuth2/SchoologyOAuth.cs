/*
 * Runs the service's OAuth2 sign-in from the desktop app, either through a local loopback listener
 * or through a custom-scheme link that returns via LinkActivated. Each entry point first loads
 * endpoint settings into static fields, either from the server or from fixed fallbacks. It then
 * fetches a request token, derives a nonce and an S256 code challenge, and opens the browser on a
 * URL that CreateAuthorizationRequest formats from those values. The returned oauth_token goes to
 * SocialManager.LoginWithOAuth2 with a null code. Both flows share the static isLogInProcess flag:
 * LoginCustomScheme sets it and LinkActivated later reads and clears it.
 */
using ImaginationOverflow.UniversalDeepLinking;
using CyneRa.Utilities;
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using UnityEngine;

namespace CyneRa.OAuth2
{
    public static class SchoologyOAuth
    {
        /// <summary>
        /// Filled by GetAuthorizationEndpoint and kept for the rest of the process.
        /// </summary>
        static string clientID = string.Empty;
        static string registeredCustomSchemeURI = string.Empty;
        static string authorizationEndpoint = string.Empty;
        static string authorizationParams = string.Empty;
        static string authorizationScope = string.Empty;

        /// <summary>
        /// Reply of the pre-login call read by GetRequestToken; the field name must match the JSON
        /// key for the deserializer to fill it.
        /// </summary>
        [Serializable]
        class RequestTokenResponse
        {
            public string request_token;
        }
        
        /// <summary>
        /// True for login, false for registration; every finish or failure resets it, and a flow
        /// started before another ends overwrites it.
        /// </summary>
        static bool isLogInProcess = false;

        const string serviceName = "schoology";
        const string oAuthMethod = "LoginWithSchoologyOAuth";
        const string codeChallengeMethod = "S256";

        async static Task GetAuthorizationEndpoint()
        {
            // Refetches when any one of the five settings is empty, so a server reply that leaves
            // a field blank causes a new lookup on every login.
            if (string.IsNullOrEmpty(clientID) || string.IsNullOrEmpty(registeredCustomSchemeURI) || string.IsNullOrEmpty(authorizationEndpoint) || string.IsNullOrEmpty(authorizationParams) || string.IsNullOrEmpty(authorizationScope))
            {
                AuthorizationEndpointInfo authorizationEndpointInfo = await OAuth2Utils.GetAuthorizationEndpoint(serviceName);

                if (authorizationEndpointInfo != null)
                {
                    clientID = authorizationEndpointInfo.clientID;
                    registeredCustomSchemeURI = authorizationEndpointInfo.registeredCustomSchemeURI;
                    authorizationEndpoint = authorizationEndpointInfo.authorizationEndpoint;
                    authorizationParams = authorizationEndpointInfo.authorizationParams;
                    authorizationScope = authorizationEndpointInfo.authorizationScope;
                }
                else
                {
                    // Each fallback is non-empty, so the server is not asked again in this
                    // session.
                    DebugLogUtils.LogErrorRelease(string.Format("OAuth authorization error: {0} for {1}", "Cannot get Authorization Endpoint", serviceName.ToUpper()));

                    //MEGA-4533. Setup Schoology default values
                    clientID = "YOUR_SCHOOLOGY_CLIENT_ID";
                    registeredCustomSchemeURI = SocialManager.Instance.m_sApplicationServerAddress + "oauth_custom_url_" + serviceName + ".php";
                    authorizationEndpoint = "https://app.schoology.com/login/ldap";
                    // The indexes {0}–{9} must match the argument order in
                    // CreateAuthorizationRequest; the %26 keeps oauth_token inside the destination
                    // value instead of making it a separate top-level parameter.
                    authorizationParams = "{0}?nonce={1}&destination=oauth/authorize?oauth_callback={2}%26oauth_token={3}&response_type=code&scope={4}&redirect_uri={5}&client_id={6}&state={7}&code_challenge={8}&code_challenge_method={9}";
                    authorizationScope = "openid%20profile%20email";
                }
            }
        }

        /// <summary>
        /// async void, so callers cannot await it; the outcome appears only through LoginWithOAuth2
        /// or an error popup.
        /// </summary>
        public async static void LoginLoopbackAddress(bool isLoggingIn)
        {
            await GetAuthorizationEndpoint();

            // isLoggingIn represents if the flow is login or register
            isLogInProcess = isLoggingIn;

            // Create nonce to send with the request
            string nonce = OAuth2Utils.randomDataBase64url(32);

            // Create code challenge to send with the request
            string code_challenge = OAuth2Utils.base64urlencodeNoPadding(OAuth2Utils.sha256(nonce));

            // If OAuth is a Schoology service, token must be downloaded using API. If one already exists, a new one will be retrieve.
            string authorizationToken = await GetRequestToken(SocialManager.Instance.m_sServiceUrl);

            // A null or empty token means the pre-login call failed or its reply lacked
            // request_token; the flow stops before any listener starts.
            if (string.IsNullOrEmpty(authorizationToken))
            {
                OAuth2Utils.ShowErrorPopup("[{0}] Malformed token response. {1}", serviceName, "Invalid authorization_token");
                isLogInProcess = false;
                return;
            }


            // Pause fullscreen mode 
            var currentWindow = StandaloneForeGrounder.StandaloneGetActiveWindow();

            HttpListener http = new HttpListener();

            // Create State with Local port
            string state = OAuth2Utils.GenarateStateWithLocalPort();

            // Starting local http listener
            string url = OAuth2Utils.StartHttpListener(http);

            // The nonce is 32 random bytes, which give 43 base64url characters once padding is
            // stripped. The challenge is the base64url SHA-256 of the nonce's ASCII text, also 43
            // characters.
            Application.OpenURL(CreateAuthorizationRequest(state, nonce, authorizationToken, code_challenge, url));

            // Null means a newer attempt for this service closed this listener; the method ends
            // and leaves isLogInProcess to that attempt.
            HttpListenerContext context = await OAuth2Utils.WaitForRedirect(serviceName, http);
            if (context == null) return;

            // Closing http post listening
            OAuth2Utils.StopHttpListener(currentWindow, http, context);

            LoginManager.Instance.ShowLoadingIndicator();

            // The error parameter is checked before the token, so a failure reported by the
            // provider is shown as such rather than as a malformed reply.
            if (context.Request.QueryString.Get("error") != null)
            {
                OAuth2Utils.ShowErrorPopup("[{0}] OAuth authorization error: {1}.", serviceName, context.Request.QueryString.Get("error"));
                isLogInProcess = false;
                return;
            }
            if (context.Request.QueryString.Get("oauth_token") == null)
            {
                OAuth2Utils.ShowErrorPopup("[{0}] Malformed authorization response. {1}", serviceName, context.Request.Url.Query);
                isLogInProcess = false;
                return;
            }

            string incomingToken = context.Request.QueryString.Get("oauth_token");
            // The token goes in the token argument with a null code; isLogInProcess selects login
            // or registration.
            SocialManager.Instance.LoginWithOAuth2(oAuthMethod, null, incomingToken, serviceName, isLogInProcess);

            isLogInProcess = false;
        }

        /// <summary>
        /// Only opens the browser; the reply arrives later as a deep link for LinkActivated, which
        /// reads the isLogInProcess set here.
        /// </summary>
        public async static void LoginCustomScheme(bool isLoggingIn)
        {
            await GetAuthorizationEndpoint();

            // isLoggingIn represents if the flow is login or register
            isLogInProcess = isLoggingIn;

            // Create nonce to send with the request
            string nonce = OAuth2Utils.randomDataBase64url(32);

            // Create code challenge to send with the request
            string code_challenge = OAuth2Utils.base64urlencodeNoPadding(OAuth2Utils.sha256(nonce));

            //If Auth2 is a Schoology service, token should be downloaded using API. If exist new token will be retrieve.
            string authorizationToken = await GetRequestToken(SocialManager.Instance.m_sServiceUrl);

            if (string.IsNullOrEmpty(authorizationToken))
            {
                OAuth2Utils.ShowErrorPopup("[{0}] Malformed token response. {1}", serviceName, "Invalid authorization_token");
                isLogInProcess = false;
                return;
            }

            Application.OpenURL(CreateAuthorizationRequest(OAuth2Utils.GenarateStateWithLocalPort(), nonce, authorizationToken, code_challenge, registeredCustomSchemeURI));
        }

        /// <summary>
        /// If LoginCustomScheme has not run, isLogInProcess keeps its last value, which is false
        /// after any finished flow.
        /// </summary>
        public static void LinkActivated(LinkActivation linkActivation)
        {
            LoginManager.Instance.ShowLoadingIndicator();

            //Check if error occurred and end login process if it did.
            if (linkActivation.QueryString.ContainsKey("error"))
            {
                OAuth2Utils.ShowErrorPopup("[{0}] OAuth authorization error: {1}.", serviceName, linkActivation.QueryString["error"]);
                isLogInProcess = false;
                return;
            }
            if (!linkActivation.QueryString.ContainsKey("oauth_token"))
            {
                OAuth2Utils.ShowErrorPopup("[{0}] Malformed authorization response. {1}", serviceName, linkActivation.RawQueryString);
                isLogInProcess = false;
                return;
            }

            string incomingToken = linkActivation.QueryString["oauth_token"];

            SocialManager.Instance.LoginWithOAuth2(oAuthMethod, null, incomingToken, serviceName, isLogInProcess);

            isLogInProcess = false;
        }

        /// <summary>
        /// Returns null when the HTTP call yields no response or the body does not deserialize; a
        /// reply without request_token gives a null or empty string.
        /// </summary>
        static async Task<string> GetRequestToken(string url)
        {
            HttpRequestMessage requestMessage = new HttpRequestMessage
            {
                RequestUri = new Uri(url + "?method=SchoologyAuthPreLogin"),
                Method = HttpMethod.Get
            };
            requestMessage.Headers.Add(HttpRequestHeader.ContentType.ToString(), "application/x-www-form-urlencoded");
            requestMessage.Headers.Add(HttpRequestHeader.Accept.ToString(), "text/html,application/xhtml+xml,application/xml;q=0.9,*/*;q=0.8");

            HttpResponseMessage response = await UnifiedHttpClient.SendHttpRequest(requestMessage);

            if (response != null)
            {
                string responseString = await response.Content.ReadAsStringAsync();
                
                RequestTokenResponse requestTokenResponse = global::FullSerializerAPI.Deserialize(typeof(RequestTokenResponse), responseString) as RequestTokenResponse;
                return requestTokenResponse != null ? requestTokenResponse.request_token : null;
            }

            return null;
        }
        
        /// <summary>
        /// Argument order follows the template indexes: endpoint, nonce, callback, token, scope,
        /// redirect, client ID, state, challenge and method. registeredURI is escaped because it
        /// sits inside a query value. A template index above {9} makes string.Format throw a
        /// FormatException.
        /// </summary>
        static string CreateAuthorizationRequest(string state, string nonce, string authorizationToken, string codeChallenge, string registeredURI)
        {
            return string.Format(
                authorizationParams,                                                // ProductionParam <- Authorization Params from API
                authorizationEndpoint,                                              // BaseUrl <- Authorization Endpoint from API
                nonce,                                                              // Nonce <- created nonce
                Uri.EscapeDataString(registeredURI),                                // oauth_callback <- Registered Local Uri
                authorizationToken,                                                 // oauth_token <- if Auth2 is a Schoology service, oauth_token should be downloaded from API. If one already exists, a new one will be retrieve.
                authorizationScope,                                                 // Scope <- Authorization Scope from API
                Uri.EscapeDataString(registeredURI),                                // RedirectUri <- Registered Redirect Uri
                clientID,                                                           // ClientId <- Client ID from API
                state,                                                              // State <- created state
                codeChallenge,                                                      // CodeChallenge <- created code_challenge
                codeChallengeMethod                                                 // Signing in Process
            );
        }
    }
}
