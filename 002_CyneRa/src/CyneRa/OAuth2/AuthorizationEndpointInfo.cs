/*
 * Holds one service's OAuth2 settings in public fields; the login classes copy these into their
 * own static fields after fetching an instance.
 */
namespace CyneRa.OAuth2
{
    public class AuthorizationEndpointInfo
    {
        public int result;
        public string clientID;
        public string clientSecret;
        public string registeredRedirectURI;
        public string registeredCustomSchemeURI;
        public string authorizationEndpoint;
        public string authorizationParams;
        public string authorizationScope;
        public string tokenEndpoint;
        public string tokenParams;
    }
}
