/*
 * Runs the same two sign-in routes for this service, using a plain authorization code with a state
 * check instead of a request token. Settings come from the server or from fallbacks that depend on
 * the region. The loopback route hides its local port inside the state value and compares the
 * returned state with it. The custom-scheme route keeps its state in currentState, which
 * LinkActivated compares and clears. A matching code goes to SocialManager.LoginWithOAuth2 with a
 * null token.
 */
using ImaginationOverflow.UniversalDeepLinking;
using CyneRa.Utilities;
using System;
using System.Net;
using System.Threading.Tasks;
using UnityEngine;

namespace CyneRa.OAuth2
{
    public static class UAEMOEOAuth2
    {
        static string clientID = string.Empty;
        static string registeredRedirectURI = string.Empty;
        static string registeredCustomSchemeURI = string.Empty;
        static string authorizationEndpoint = string.Empty;
        static string authorizationParams = string.Empty;
        static string authorizationScope = string.Empty;

        /// <summary>
        /// State of the pending custom-scheme login; it is null when none is pending or after a
        /// link has used it, so a repeated or unrequested link fails the check.
        /// </summary>
        static string currentState = null;

        static bool isLogInProcess = false;

        public const string serviceName = "belvolin";
        const string oAuthMethod = "LoginWithUAEMOEOAuth";

        async static Task GetAuthorizationEndpoint()
        {
            // Refetches whenever any of these five settings is empty.
            if (string.IsNullOrEmpty(clientID) || string.IsNullOrEmpty(registeredRedirectURI) || string.IsNullOrEmpty(authorizationEndpoint) || string.IsNullOrEmpty(authorizationParams) || string.IsNullOrEmpty(authorizationScope))
            {
                AuthorizationEndpointInfo authorizationEndpointInfo = await OAuth2Utils.GetAuthorizationEndpoint(serviceName);

                if (authorizationEndpointInfo != null)
                {
                    clientID = authorizationEndpointInfo.clientID;
                    registeredRedirectURI = authorizationEndpointInfo.registeredRedirectURI;
                    registeredCustomSchemeURI = authorizationEndpointInfo.registeredCustomSchemeURI;
                    authorizationEndpoint = authorizationEndpointInfo.authorizationEndpoint;
                    authorizationParams = authorizationEndpointInfo.authorizationParams;
                    authorizationScope = authorizationEndpointInfo.authorizationScope;
                }
                else
                {
                    DebugLogUtils.LogErrorRelease(string.Format("OAuth authorization error: {0} for {1}", "Cannot get Authorization Endpoint", serviceName.ToUpper()));

                    //MEGA-4533. Setup BELVOLIN default values
                    if(SocialManager.Instance.activeRegion == EnuRegion.UAEStaging)
                    {
                        authorizationEndpoint = "https://sso-uat.edu-authority.example/connect/authorize";
                    }
                    else
                    {
                        //Production URL is used as default.
                        authorizationEndpoint = "https://sso.edu-authority.example/connect/authorize";
                    }

                    clientID = "YOUR_CLIENT_ID";
                    registeredRedirectURI = "https://3d.studio.example/oauth_redirect_belvolin.php";
                    registeredCustomSchemeURI = "https://3d.studio.example/oauth_custom_url_belvolin.php";
                    // The placeholders {0}–{4} follow CreateAuthorizationRequest's order:
                    // endpoint, scope, redirect URI, client ID, state.
                    authorizationParams = "{0}?response_type=code&scope={1}&redirect_uri={2}&client_id={3}&state={4}&response_mode=form_post&prompt=login";
                    authorizationScope = "openid%20sis-masterapi-anon%20anon_details";
                }
            }
        }

        public async static void LoginLoopbackAddress(bool isLoggingIn)
        {
            await GetAuthorizationEndpoint();

            // isLoggingIn represents if the flow is login or register
            isLogInProcess = isLoggingIn;

            // Create random data for state
            string state = OAuth2Utils.randomDataBase64url(32);

            // Pause fullscreen mode 
            var currentWindow = StandaloneForeGrounder.StandaloneGetActiveWindow();

            HttpListener http = new HttpListener();

            // This value must be set, when Authorisation Server has a state and such response must be sent back to the Client
            int unusedPort = OAuth2Utils.GetRandomUnusedPort(0, 0);

            //Append state with port number.
            string portNumber = unusedPort.ToString();
            // Example: port 54321 gives "5" + "54321" + 43 random characters. The leading digit
            // says how many port digits follow, and any port up to 65535 has a length of one
            // digit.
            string length = portNumber.Length.ToString();

            state = length + portNumber + state;

            // Starting local http listener
            OAuth2Utils.StartHttpListener(http, unusedPort);

            // With minPort 0, StartHttpListener binds unusedPort directly, the same port that is
            // written into state. The browser is sent to the registered redirect page rather than
            // the local URL, so the local port appears in the request only inside state.
            Application.OpenURL(CreateAuthorizationRequest(state, registeredRedirectURI));

            // Null means a newer attempt of this service closed this listener; nothing more is
            // shown.
            HttpListenerContext context = await OAuth2Utils.WaitForRedirect(serviceName, http);
            if (context == null) return;

            // Closing http post listening
            OAuth2Utils.StopHttpListener(currentWindow, http, context);

            // During a sync the design screen's indicator is used instead, and only when that
            // manager exists.
            if (!SocialManager.Instance.syncInProgress)
            {
                LoginManager.Instance.ShowLoadingIndicator();
            }
            else if(DesignManager.Instance != null)
            {
                DesignManager.Instance.ShowLoadingIndicator(false);
            }

            if (context.Request.QueryString.Get("error") != null)
            {
                OAuth2Utils.ShowErrorPopup("[{0}] OAuth authorization error: {1}.", serviceName, context.Request.QueryString.Get("error"));
                isLogInProcess = false;
                return;
            }
            // Code and state must both be present before the comparison; an error parameter is
            // checked first.
            if (context.Request.QueryString.Get("code") == null || context.Request.QueryString.Get("state") == null)
            {
                OAuth2Utils.ShowErrorPopup("[{0}] Malformed authorization response. {1}", serviceName, context.Request.Url.Query);
                isLogInProcess = false;
                return;
            }

            string code = context.Request.QueryString.Get("code");
            // Check if the state was returned correctly
            if (context.Request.QueryString.Get("state") != state)
            {
                // The full state, port prefix included, must match exactly; otherwise the code is
                // dropped.
                OAuth2Utils.ShowErrorPopup("[{0}] Received request with invalid state ({1})", serviceName, "Invalid incoming_state");
                isLogInProcess = false;
                return;
            }

            // The code is passed with a null token.
            SocialManager.Instance.LoginWithOAuth2(oAuthMethod, code, null, serviceName, isLogInProcess);

            isLogInProcess = false;
        }


        /// <summary>
        /// Only opens the browser; the reply comes later through LinkActivated. A second call
        /// before the link arrives replaces currentState, so the earlier attempt's link fails the
        /// check.
        /// </summary>
        public async static void LoginCustomScheme(bool isLoggingIn)
        {
            await GetAuthorizationEndpoint();

            // isLoggingIn represents if the flow is login or register
            isLogInProcess = isLoggingIn;

            // Create random data
            currentState = OAuth2Utils.randomDataBase64url(32);

            Application.OpenURL(CreateAuthorizationRequest(currentState, registeredCustomSchemeURI));
        }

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
            if (!linkActivation.QueryString.ContainsKey("code") || !linkActivation.QueryString.ContainsKey("state"))
            {
                OAuth2Utils.ShowErrorPopup("[{0}] Malformed authorization response. {1}", serviceName, linkActivation.RawQueryString);
                isLogInProcess = false;
                return;
            }

            string code = linkActivation.QueryString["code"];
            // A null currentState means no custom-scheme login is pending, so the link is
            // rejected.
            if (currentState == null || linkActivation.QueryString["state"] != currentState)
            {
                OAuth2Utils.ShowErrorPopup("[{0}] Received request with invalid state ({1})", serviceName, "Invalid incoming_state");
                isLogInProcess = false;
                return;
            }
            if(currentState != null)
            {
                // Cleared after a match, so the same link cannot complete a second login.
                currentState = null;
            }

            SocialManager.Instance.LoginWithOAuth2(oAuthMethod, code, null, serviceName, isLogInProcess);

            isLogInProcess = false;
        }

        /// <summary>
        /// state needs no escaping because it holds only digits and base64url characters;
        /// registeredURI is escaped because it sits inside a query value.
        /// </summary>
        static string CreateAuthorizationRequest(string state, string registeredURI)
        {
            return string.Format(
                authorizationParams,                                            // ProductionParam <- Authorization Params from API
                authorizationEndpoint,                                          // BaseUrl <- Authorization Endpoint from API
                authorizationScope,                                             // Scope <- Authorization Scope from API
                Uri.EscapeDataString(registeredURI),                            // RedirectUri <- Registered Redirect Uri
                clientID,                                                       // ClientId <- Client ID from API
                state                                                           // State <- created data
            );
        }
    }
}
