// Stand-in of the Firebase Unity SDK's sign-in (a sign-in service that is not rebuilt): nobody is signed in.
// SignInWithCredentialAsync fails unless a test's own call names the user it signs in (FirebaseAuth.TestUser);
// that user's token is the one the test gave.
using System;
using System.Threading.Tasks;

namespace Firebase
{
    public class FirebaseException : Exception
    {
        public int ErrorCode { get; private set; }
        public FirebaseException(int errorCode, string message) : base(message) { ErrorCode = errorCode; }
    }
}

namespace Firebase.Auth
{
    public class Credential
    {
        public string Provider { get; internal set; }
        internal string idToken, accessToken;
        public bool IsValid() { return !string.IsNullOrEmpty(idToken) || !string.IsNullOrEmpty(accessToken); }
    }

    public static class GoogleAuthProvider
    {
        public const string ProviderId = "google.com";
        public static Credential GetCredential(string idToken, string accessToken)
        {
            return new Credential { Provider = ProviderId, idToken = idToken, accessToken = accessToken };
        }
    }

    public class FirebaseUser
    {
        public string DisplayName { get; set; }
        public string Email { get; set; }
        public string UserId { get; set; }
        public Uri PhotoUrl { get; set; }
        /// <summary>The ID token that TokenAsync hands out.</summary>
        public string Token { get; set; }
        public Task<string> TokenAsync(bool forceRefresh) { return Task.FromResult(Token); }
    }

    public class FirebaseAuth
    {
        static FirebaseAuth defaultInstance;
        public static FirebaseAuth DefaultInstance { get { return defaultInstance ?? (defaultInstance = new FirebaseAuth()); } }

        /// <summary>Set only by a test: the user whom the next sign-in signs in.</summary>
        public static FirebaseUser TestUser;

        public FirebaseUser CurrentUser { get; private set; }

        public Task<FirebaseUser> SignInWithCredentialAsync(Credential credential)
        {
            if (TestUser == null || credential == null || !credential.IsValid())
                return Task.FromException<FirebaseUser>(new FirebaseException(17004, "Sign-in is not available"));
            CurrentUser = TestUser;
            return Task.FromResult(TestUser);
        }

        public void SignOut() { CurrentUser = null; }
    }
}
