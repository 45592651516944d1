/*
 * Turns a Google ID token into a Firebase Auth sign-in. The token "failed" resets the loading UI
 * on the login, challenge-checkpoint and settings screens. Any other token becomes a Google
 * credential and starts an asynchronous sign-in. After that, the user's Firebase ID token is
 * fetched and passed, with the name and email, to SocialManager. The auth field is assigned only
 * in Start, so sign-in and sign-out depend on Start having run.
 */
using System;
using UnityEngine;
using Firebase.Auth;

public class FirebaseManager : MonoBehaviour
{

    public static FirebaseManager instance;

    void Awake()
    {
        // Each Awake overwrites the static reference, so the last instance to wake becomes the one
        // used.
        instance = this;
    }

    // Start is called before the first frame update
    void Start()
    {
        auth = FirebaseAuth.DefaultInstance;
    }

    // Update is called once per frame
    void Update()
    {

    }


    Firebase.Auth.FirebaseAuth auth;

    public void UserSignedInGoogle(string googleIdToken)
    {
        Debug.Log("UserSignedInGoogle unity. result  =" + (googleIdToken == "failed" ? "failed" : "token received"));
        // The literal "failed" is treated as a failure signal rather than as a token.
        if (googleIdToken == "failed")
        {
            LoginManager.Instance.HideLoadingIndicator();

            // The do-you-use checkpoint panel is re-shown with its indicators off only while the
            // challenge checkpoint is active.
            if (ChallengeManager.Instance != null && ChallengeManager.CheckpointActive == true)
            {
                ChallengeManager.Instance.ToggleDoYouUseLoadingIndicators(false);
                ChallengeManager.Instance.checkpointDoYouUse.SetActive(true);
            }

            // If the settings panel is open, its Google-link button comes back in place of the
            // loading spinner.
            if (UserSettings.Instance.settingsSettings.activeSelf)
            {
                UserSettings.Instance.linkToGoogleLoading.SetActive(false);
                UserSettings.Instance.linkToGoogleButton.SetActive(true);
                ReferenceManagerSplash.Instance.editorHero.gameObject.SetActive(true);
            }
        }
        else
        {
            Credential credential = Firebase.Auth.GoogleAuthProvider.GetCredential(googleIdToken, null);

            // This callback runs after the task completes. A canceled or faulted sign-in only logs
            // and returns.
            auth.SignInWithCredentialAsync(credential).ContinueWith(task =>
            {
                if (task.IsCanceled)
                {
                    Debug.LogError("SignInWithCredentialAsync was canceled.");
                    return;
                }
                if (task.IsFaulted)
                {
                    Debug.LogError("SignInWithCredentialAsync encountered an error: " + task.Exception);
                    return;
                }

                // This is where you get the Firebase user
                Firebase.Auth.FirebaseUser newUser = task.Result;
                Debug.LogFormat("User signed in successfully: {0} ({1})", newUser.DisplayName, newUser.UserId);

                // TokenAsync(false) returns the current ID token without forcing a refresh. That
                // token, not the user id, is what goes to SocialManager.
                var userToken = newUser.TokenAsync(false).ContinueWith(tokenTask =>
                {
                    if (tokenTask.IsCanceled)
                    {
                        Debug.LogError("TokenAsync was canceled.");
                        return;
                    }
                    if (tokenTask.IsFaulted)
                    {
                        Debug.LogError("TokenAsync encountered an error: " + tokenTask.Exception);
                        return;
                    }
                    string token = tokenTask.Result;
                    SocialManager.Instance.LoginWithGoogleFirebase(token, newUser.DisplayName, newUser.Email);
                });

            });

            // This runs right after the asynchronous sign-in is started, so it reads whichever
            // user was signed in at that moment.
            Firebase.Auth.FirebaseUser user = auth.CurrentUser;
            if (user != null)
            {
                Debug.Log("firebase success. user " + user.DisplayName);

                string name = user.DisplayName;
                string email = user.Email;
                System.Uri photo_url = user.PhotoUrl;
                // The user's Id, unique to the Firebase project.
                // Do NOT use this value to authenticate with your backend server, if you
                // have one; use User.TokenAsync() instead.
                string uid = user.UserId;
            }

        }

    }

    /// <summary>
    /// Signs out of Firebase only.
    /// </summary>
    public void GoogleSignOut()
    {
        auth.SignOut();
    }

}
