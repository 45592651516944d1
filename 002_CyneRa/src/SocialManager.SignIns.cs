/*
 * Builds account-related server requests and hands each one, with its method name and the
 * GameObject that should get the reply, to the PerformQuery coroutine. The requests cover provider
 * sign-in, username or token login, logout, account changes, notifications, and crash or support
 * reports. Provider sign-in calls set AutoLogin to 1 and m_bLoggingInOutInProgress before sending;
 * several of them check that flag as a guard, and OnLoggedOut clears it. Provider flows are a
 * pre-login request that resets thirdPartyLoginAttempts, then a LoginWith call that increments it,
 * with pending UIDs and tokens kept in fields between the two steps. Replies return through
 * HandleReply, which forwards them to the receiver's HandleReplies and drops replies to non-login
 * methods once the user is logged out.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using ICSharpCode.SharpZipLib.GZip;
using UnityEngine.Networking;
using Firebase;
using Firebase.Auth;
using SmartLocalization;

public partial class SocialManager : MonoBehaviour
{
  /// <summary>
  /// Sends the caller's token, name and email with a newly generated uid_ref, either as a new login
  /// or as a checkpoint tied to the current user id. The reply goes to LoginManager rather than a
  /// caller-supplied receiver, and there is no in-progress guard, so a second call while one is
  /// pending sends another request.
  /// </summary>
  public void LoginWithGoogleFirebase(string token, string googleName, string email)
  {
    // && binds tighter than ||, so this reads as (ChallengeManager present and CheckpointActive)
    // or the settings panel being active; the settings check still runs when ChallengeManager is
    // null.
    bool existingCheckpoint = ChallengeManager.Instance != null && ChallengeManager.CheckpointActive
                            || UserSettings.Instance.settingsSettings.activeSelf;

    pendingGoogleUID = GenerateGUID();
    WWWForm form = new WWWForm();
    // token2 is fetched up front, but it is only sent, and only kept in m_sClientSessionToken, on
    // the checkpoint path.
    string token2 = GetToken(false);
    m_sClientSessionToken = token;

    form.AddField("uid_ref", pendingGoogleUID);
    // Standard fields
    form.AddField("token", m_sClientSessionToken);
    form.AddField("googleName", googleName);
    form.AddField("email", email);
    form.AddField("method", "LoginWithGoogleFirebase");

    if (existingCheckpoint == true)
    {
      form.AddField("checkpoint", 1);
      form.AddField("existingUserId", m_nUserID);
      form.AddField("clientSessionToken", token2);
      // The token field was already added with the incoming token, so a checkpoint form carries
      // both values, while m_sClientSessionToken ends up as token2 for later use, such as the
      // token branch of LoginUser.
      m_sClientSessionToken = token2;
    }
    else
      form.AddField("login", 1);

    form.AddField("version", appVersion);
    form.AddField("language", LanguageManager.Instance.CurrentlyLoadedCulture.languageCode);
    form.AddField("deviceType", WWW.EscapeURL(SystemInfo.deviceType.ToString()));
    form.AddField("deviceModel", WWW.EscapeURL(SystemInfo.deviceModel));
    form.AddField("deviceOS", WWW.EscapeURL(SystemInfo.operatingSystem));
    form.AddField("deviceId", WWW.EscapeURL(SystemInfo.deviceUniqueIdentifier));

    // Set before any reply arrives; OnLoggedOut writes 0 back when group login is not active.
    PlayerPrefs.SetInt("AutoLogin", 1);

    // LoginWithGoogle sends nothing while this is true, and OnLoggedOut sets it back to false.
    m_bLoggingInOutInProgress = true;

    StartCoroutine(
      PerformQuery(
        m_sServiceUrl,
        form,
        "LoginWithGoogleFirebase",
        LoginManager.Instance.gameObject));
  }

  /// <summary>
  /// Here the checkpoint decision is only whether a user is logged in. On a new login the access
  /// token itself becomes m_sClientSessionToken and the token field, while a checkpoint uses
  /// GetToken(false). The access token is also sent in its own field either way.
  /// </summary>
  public void LoginWithGoogleAppAuth(string accessToken)
  {
    bool existingCheckpoint = SocialManager.IsLoggedIn;

    pendingGoogleUID = GenerateGUID();

    WWWForm form = new WWWForm();
    m_sClientSessionToken = existingCheckpoint ? GetToken(false) : accessToken;

    form.AddField("uid_ref", pendingGoogleUID);
    form.AddField("token", m_sClientSessionToken);
    form.AddField("accessToken", accessToken);
    form.AddField("method", "LoginWithGoogleAppAuth");
    if (existingCheckpoint == true)
    {
      form.AddField("checkpoint", 1);
      form.AddField("existingUserId", m_nUserID);
    }
    else
      form.AddField("login", 1);

    form.AddField("version", appVersion);
    form.AddField("language", LanguageManager.Instance.CurrentlyLoadedCulture.languageCode);
    form.AddField("deviceType", WWW.EscapeURL(SystemInfo.deviceType.ToString()));
    form.AddField("deviceModel", WWW.EscapeURL(SystemInfo.deviceModel));
    form.AddField("deviceOS", WWW.EscapeURL(SystemInfo.operatingSystem));
    form.AddField("deviceId", WWW.EscapeURL(SystemInfo.deviceUniqueIdentifier));

    PlayerPrefs.SetInt("AutoLogin", 1);

    m_bLoggingInOutInProgress = true;

    StartCoroutine
    (
      PerformQuery(
        m_sServiceUrl,
        form,
        "LoginWithGoogleAppAuth",
        LoginManager.Instance.gameObject
      )
    );
  }

  /// <summary>
  /// Sends nothing while a login or logout is in progress, and makes no exception for checkpoints.
  /// It does not generate pendingGoogleUID; if nothing has set it since OnLoggedOut emptied it,
  /// uid_ref goes out empty.
  /// </summary>
  public void LoginWithGoogle(GameObject pReceiver)
  {
    if (!m_bLoggingInOutInProgress)
    {
      bool existingCheckpoint = ChallengeManager.Instance != null && ChallengeManager.CheckpointActive
                            || UserSettings.Instance.settingsSettings.activeSelf;

      WWWForm form = new WWWForm();
      // GetToken receives true for a new login and false for a checkpoint.
      m_sClientSessionToken = GetToken(!existingCheckpoint);

      form.AddField("uid_ref", pendingGoogleUID);
      form.AddField("token", m_sClientSessionToken);
      form.AddField("method", "LoginWithGoogle");
      if (existingCheckpoint == true)
      {
        form.AddField("checkpoint", 1);
        form.AddField("existingUserId", m_nUserID);
      }
      else
        form.AddField("login", 1);

      form.AddField("version", appVersion);
      form.AddField("language", LanguageManager.Instance.CurrentlyLoadedCulture.languageCode);
      form.AddField("deviceType", WWW.EscapeURL(SystemInfo.deviceType.ToString()));
      form.AddField("deviceModel", WWW.EscapeURL(SystemInfo.deviceModel));
      form.AddField("deviceOS", WWW.EscapeURL(SystemInfo.operatingSystem));
      form.AddField("deviceId", WWW.EscapeURL(SystemInfo.deviceUniqueIdentifier));

      PlayerPrefs.SetInt("AutoLogin", 1);

      m_bLoggingInOutInProgress = true;

      StartCoroutine(PerformQuery(m_sServiceUrl, form, "LoginWithGoogle", pReceiver));
    }
  }

  /// <summary>
  /// First step of the MicrosoftPreLogin and LoginWithMicrosoft pair. It resets the attempt counter
  /// that LoginWithMicrosoft increments and sends only the method name. IsValidLoginMethod matches
  /// this name by prefix, so HandleReply still forwards the reply when no user is logged in.
  /// </summary>
  public void MicrosoftPreLogin(GameObject pReceiver)
  {
    thirdPartyLoginAttempts = 0;

    WWWForm form = new WWWForm();

    form.AddField("method", "MicrosoftPreLogin");

    StartCoroutine(PerformQuery(m_sServiceUrl, form, "MicrosoftPreLogin", pReceiver));
  }

  public void LoginWithMicrosoftAppAuth(string accessToken)
  {
    bool existingCheckpoint = SocialManager.IsLoggedIn;

    // The new pendingMicrosoftUID is generated before the guard, so it is replaced even when the
    // request below is skipped.
    pendingMicrosoftUID = GenerateGUID();

    // A logged-in user (checkpoint) is sent through even while another login or logout is marked
    // in progress; otherwise the call does nothing while one is pending.
    if (!m_bLoggingInOutInProgress || existingCheckpoint)
    {
      WWWForm form = new WWWForm();
      m_sClientSessionToken = GetToken(!existingCheckpoint);

      form.AddField("uid_ref", pendingMicrosoftUID);
      form.AddField("token", m_sClientSessionToken);
      form.AddField("accessToken", accessToken);
      form.AddField("method", "LoginWithMicrosoftAppAuth");
      if (existingCheckpoint == true)
      {
        form.AddField("checkpoint", 1);
        form.AddField("existingUserId", m_nUserID);
      }
      else
        form.AddField("login", 1);

      form.AddField("version", appVersion);
      form.AddField("language", LanguageManager.Instance.CurrentlyLoadedCulture.languageCode);
      form.AddField("deviceType", WWW.EscapeURL(SystemInfo.deviceType.ToString()));
      form.AddField("deviceModel", WWW.EscapeURL(SystemInfo.deviceModel));
      form.AddField("deviceOS", WWW.EscapeURL(SystemInfo.operatingSystem));
      form.AddField("deviceId", WWW.EscapeURL(SystemInfo.deviceUniqueIdentifier));

      PlayerPrefs.SetInt("AutoLogin", 1);

      m_bLoggingInOutInProgress = true;

      StartCoroutine(
        PerformQuery(
          m_sServiceUrl,
          form,
          "LoginWithMicrosoftAppAuth",
          LoginManager.Instance.gameObject
        )
      );
    }
  }

  public void LoginWithMicrosoft(GameObject pReceiver)
  {
    // The counter is incremented before the guard, so calls that send nothing are counted too.
    thirdPartyLoginAttempts++;
    bool existingCheckpoint = ChallengeManager.Instance != null && ChallengeManager.CheckpointActive
                            || UserSettings.Instance.settingsSettings.activeSelf;

    if (!m_bLoggingInOutInProgress || existingCheckpoint)
    {
      WWWForm form = new WWWForm();
      m_sClientSessionToken = GetToken(!existingCheckpoint);

      // pendingMicrosoftUID is reused from an earlier step, such as LoginWithMicrosoftAppAuth,
      // rather than generated here.
      form.AddField("uid_ref", pendingMicrosoftUID);
      form.AddField("method", "LoginWithMicrosoft");
      form.AddField("token", m_sClientSessionToken);
      if (existingCheckpoint == true)
      {
        form.AddField("checkpoint", 1);
        form.AddField("existingUserId", m_nUserID);
      }
      else
        form.AddField("login", 1);

      form.AddField("version", appVersion);
      form.AddField("language", LanguageManager.Instance.CurrentlyLoadedCulture.languageCode);
      form.AddField("deviceType", WWW.EscapeURL(SystemInfo.deviceType.ToString()));
      form.AddField("deviceModel", WWW.EscapeURL(SystemInfo.deviceModel));
      form.AddField("deviceOS", WWW.EscapeURL(SystemInfo.operatingSystem));
      form.AddField("deviceId", WWW.EscapeURL(SystemInfo.deviceUniqueIdentifier));

      PlayerPrefs.SetInt("AutoLogin", 1);

      m_bLoggingInOutInProgress = true;

      StartCoroutine(PerformQuery(m_sServiceUrl, form, "LoginWithMicrosoft", pReceiver));
    }
  }

  public void SchoologyAuthPreLogin(GameObject pReceiver)
  {
    // Resets the attempt counter that LoginWithSchoology increments.
    thirdPartyLoginAttempts = 0;

    WWWForm form = new WWWForm();

    form.AddField("method", "SchoologyAuthPreLogin");

    StartCoroutine(PerformQuery(m_sServiceUrl, form, "SchoologyAuthPreLogin", pReceiver));
  }

  public void LoginWithSchoology(GameObject pReceiver)
  {
    thirdPartyLoginAttempts++;

    bool existingCheckpoint = ChallengeManager.Instance != null && ChallengeManager.CheckpointActive
                            || UserSettings.Instance.settingsSettings.activeSelf;

    if (!m_bLoggingInOutInProgress || existingCheckpoint)
    {
      WWWForm form = new WWWForm();
      m_sClientSessionToken = GetToken(!existingCheckpoint);

      // This flow sends pendingOauthToken as request_token instead of a uid_ref.
      // LoginWithSchoologyAppAuth fills it, and OnLoggedOut clears it.
      form.AddField("request_token", pendingOauthToken);
      form.AddField("method", "LoginWithSchoology");
      form.AddField("token", m_sClientSessionToken);
      if (existingCheckpoint == true)
      {
        form.AddField("checkpoint", 1);
        form.AddField("existingUserId", m_nUserID);
      }
      else
        form.AddField("login", 1);

      form.AddField("version", appVersion);
      form.AddField("language", LanguageManager.Instance.CurrentlyLoadedCulture.languageCode);
      form.AddField("deviceType", WWW.EscapeURL(SystemInfo.deviceType.ToString()));
      form.AddField("deviceModel", WWW.EscapeURL(SystemInfo.deviceModel));
      form.AddField("deviceOS", WWW.EscapeURL(SystemInfo.operatingSystem));
      form.AddField("deviceId", WWW.EscapeURL(SystemInfo.deviceUniqueIdentifier));

      PlayerPrefs.SetInt("AutoLogin", 1);

      m_bLoggingInOutInProgress = true;

      StartCoroutine(PerformQuery(m_sServiceUrl, form, "LoginWithSchoology", pReceiver));
    }
  }

  public void LoginWithSchoologyAppAuth(string oauthToken)
  {
    bool existingCheckpoint = SocialManager.IsLoggedIn;
    // Stored so a later LoginWithSchoology can resend it. There is no in-progress guard here, so
    // this method always sends its request.
    pendingOauthToken = oauthToken;

    WWWForm form = new WWWForm();
    m_sClientSessionToken = GetToken(!existingCheckpoint);

    form.AddField("request_token", oauthToken);
    form.AddField("method", "LoginWithSchoologyAppAuth");
    form.AddField("token", m_sClientSessionToken);
    if (existingCheckpoint == true)
    {
      form.AddField("checkpoint", 1);
      form.AddField("existingUserId", m_nUserID);
    }
    else
      form.AddField("login", 1);

    form.AddField("version", appVersion);
    form.AddField("language", LanguageManager.Instance.CurrentlyLoadedCulture.languageCode);
    form.AddField("deviceType", WWW.EscapeURL(SystemInfo.deviceType.ToString()));
    form.AddField("deviceModel", WWW.EscapeURL(SystemInfo.deviceModel));
    form.AddField("deviceOS", WWW.EscapeURL(SystemInfo.operatingSystem));
    form.AddField("deviceId", WWW.EscapeURL(SystemInfo.deviceUniqueIdentifier));

    PlayerPrefs.SetInt("AutoLogin", 1);

    m_bLoggingInOutInProgress = true;

    StartCoroutine(
      PerformQuery(
        m_sServiceUrl,
        form,
        "LoginWithSchoologyAppAuth",
        LoginManager.Instance.gameObject));
  }

  public void UAEMOEPreLogin(GameObject pReceiver)
  {
    thirdPartyLoginAttempts = 0;

    WWWForm form = new WWWForm();

    // IsValidLoginMethod matches this name exactly, while the other pre-login names are matched by
    // prefix.
    form.AddField("method", "UAEMOEPreLogin");

    StartCoroutine(PerformQuery(m_sServiceUrl, form, "UAEMOEPreLogin", pReceiver));
  }

  public void LoginWithUAEMOE(GameObject pReceiver)
  {
    thirdPartyLoginAttempts++;
    bool existingCheckpoint = ChallengeManager.Instance != null && ChallengeManager.CheckpointActive
                            || UserSettings.Instance.settingsSettings.activeSelf;

    if (!m_bLoggingInOutInProgress || existingCheckpoint)
    {
      WWWForm form = new WWWForm();
      m_sClientSessionToken = GetToken(!existingCheckpoint);

      // pendingUAEMOEUID is not generated in this method; OnLoggedOut empties it, so it must be
      // set by an earlier step.
      form.AddField("uid_ref", pendingUAEMOEUID);
      form.AddField("method", "LoginWithUAEMOE");
      form.AddField("token", m_sClientSessionToken);
      if (existingCheckpoint == true)
      {
        form.AddField("checkpoint", 1);
        form.AddField("existingUserId", m_nUserID);
      }
      else
        form.AddField("login", 1);

      form.AddField("version", appVersion);
      form.AddField("language", LanguageManager.Instance.CurrentlyLoadedCulture.languageCode);
      form.AddField("deviceType", WWW.EscapeURL(SystemInfo.deviceType.ToString()));
      form.AddField("deviceModel", WWW.EscapeURL(SystemInfo.deviceModel));
      form.AddField("deviceOS", WWW.EscapeURL(SystemInfo.operatingSystem));
      form.AddField("deviceId", WWW.EscapeURL(SystemInfo.deviceUniqueIdentifier));

      PlayerPrefs.SetInt("AutoLogin", 1);

      m_bLoggingInOutInProgress = true;

      StartCoroutine(PerformQuery(m_sServiceUrl, form, "LoginWithUAEMOE", pReceiver));
    }
  }

  /// <summary>
  /// Also resets thirdPartyLoginAttempts, but unlike the other pre-login requests it sends username
  /// and credentials. PolarPreLogin is not accepted by IsValidLoginMethod, so HandleReply drops its
  /// reply if the user is logged out when it arrives, unless isImageMaker is set.
  /// </summary>
  public void PolarPreLogin(GameObject pReceiver)
  {
    thirdPartyLoginAttempts = 0;

    string token = GetToken(false);
    // clientProof is the stored session token itself, not a hash; LogoutUser and the token branch
    // of LoginUser send GetMd5Hash results instead.
    string clientProof = m_sSessionToken;

    WWWForm form = new WWWForm();
    form.AddField("username", m_sUsername);
    form.AddField("password", clientProof);
    form.AddField("token", token);
    form.AddField("method", "PolarPreLogin");

    StartCoroutine(
      PerformQuery(
        m_sServiceUrl, form
        , "PolarPreLogin", pReceiver
      ));
  }

  public void UnlinkPolarAccount(GameObject pReceiver = null)
  {
    string token = GetToken(false);
    string clientProof = m_sSessionToken;
    WWWForm form = new WWWForm();
    form.AddField("username", m_sUsername);
    form.AddField("password", clientProof);
    form.AddField("token", token);
    // user_id is sent whether or not the user is logged in, unlike the account calls below, which
    // add it only when m_bIsLoggedIn is true.
    form.AddField("user_id", m_nUserID);
    form.AddField("method", "UnlinkPolarAccount");
    StartCoroutine(PerformQuery(m_sServiceUrl, form, "UnlinkPolarAccount", pReceiver, 20, 3));
  }

  /// <summary>
  /// Joins the method, the escaped URL and the escaped concatenation of key=value pairs, with &amp;
  /// between the three parts. Pairs follow the dictionary's enumeration order, and keys and values
  /// are not escaped one by one before the join. Example: method POST, url u and pairs a=1, b=2
  /// give POST&amp;escape(u)&amp;escape(a=1&amp;b=2), where the inner &amp; and = become percent
  /// codes.
  /// </summary>
  private string MakeBaseString(string url, string method, Dictionary<string, string> oauth_config)
  {
    string @base = (method + "&" + WWW.EscapeURL(url)) + "&";
    List<string> values = new List<string>();
    foreach (KeyValuePair<string, string> kvp in oauth_config)
    {
      values.Add(kvp.Key + "=" + kvp.Value);
    }
    @base += WWW.EscapeURL(string.Join("&", values.ToArray()));
    return @base;
  }

  public void SendForgetPasswordLink(string sUsername, GameObject pReceiver)
  {
    WWWForm form = new WWWForm();
    // Only the username is sent, with no token. IsValidLoginMethod accepts this name, so the reply
    // reaches pReceiver even when no one is logged in.
    form.AddField("username", sUsername);
    form.AddField("method", "SendForgetPasswordLink");
    StartCoroutine(PerformQuery(m_sServiceUrl, form, "SendForgetPasswordLink", pReceiver, 20, 3));
  }

  public void ChangePassword(string sNewPassword, GameObject pReceiver)
  {
    string token = GetToken(false);
    string clientProof = m_sSessionToken;
    // The new password is kept in clear so HandleReply can pass it to PasswordUpdated when the
    // ChangePassword reply has a nonzero result. A second call before that reply arrives
    // overwrites it.
    m_sPasswordClear = sNewPassword;
    WWWForm form = new WWWForm();
    form.AddField("username", m_sUsername);
    form.AddField("password", clientProof);
    form.AddField("token", token);
    form.AddField("newPassword", sNewPassword);
    // user_id is added only when logged in. ChangePassword is not a login method, so HandleReply
    // discards the reply if the user has logged out before it arrives.
    if (m_bIsLoggedIn)
    {
      form.AddField("user_id", m_nUserID);
    }
    form.AddField("method", "ChangePassword");
    StartCoroutine(PerformQuery(m_sServiceUrl, form, "ChangePassword", pReceiver, 20, 3));
  }

  public void ChangeUsername(string newUsername, GameObject pReceiver)
  {
    string token = GetToken(false);
    string clientProof = m_sSessionToken;
    WWWForm form = new WWWForm();
    // The current m_sUsername identifies the account and is not updated here; the new name goes
    // only in newUsername.
    form.AddField("username", m_sUsername);
    form.AddField("password", clientProof);
    form.AddField("token", token);
    form.AddField("newUsername", newUsername);
    if (m_bIsLoggedIn)
    {
      form.AddField("user_id", m_nUserID);
    }
    form.AddField("method", "ChangeUsername");
    StartCoroutine(PerformQuery(m_sServiceUrl, form, "ChangeUsername", pReceiver, 20, 3));
  }

  public void AddNotificationDeviceToken(string sDeviceToken, GameObject pReceiver)
  {
    string token = GetToken(false);
    string clientProof = m_sSessionToken;
    WWWForm form = new WWWForm();
    form.AddField("username", m_sUsername);
    form.AddField("password", clientProof);
    form.AddField("token", token);
    form.AddField("deviceToken", sDeviceToken);
    if (m_bIsLoggedIn)
    {
      form.AddField("user_id", m_nUserID);
    }
    form.AddField("method", "AddNotificationDeviceToken");
    StartCoroutine(PerformQuery(m_sServiceUrl, form, "AddNotificationDeviceToken", pReceiver, 20, 3));
  }

  /// <summary>
  /// Sends no username, token or session proof, only the notification fields and the target userId.
  /// </summary>
  public void AddNotificationForUser(
    string notificationType,
    int userId,
    string notificationText,
    string notificationTextArgument,
    string targetId,
    string icon_url,
    string message,
    string message_argument,
    bool isLocalized,
    GameObject pReceiver)
  {

    WWWForm form = new WWWForm();
    form.AddField("type_of", notificationType);
    form.AddField("user_id", userId);
    form.AddField("text", notificationText);
    form.AddField("text_argument", notificationTextArgument);
    form.AddField("target_id", targetId);
    form.AddField("icon_url", icon_url);
    form.AddField("message", message);
    form.AddField("message_argument", message_argument);
    // is_localized is added only when true, so false is sent as a missing field rather than 0.
    if (isLocalized)
    {
      form.AddField("is_localized", 1);
    }
    form.AddField("method", "AddNotificationForUser");
    StartCoroutine(PerformQuery(m_sServiceUrl, form, "AddNotificationForUser", pReceiver, 20, 3));
  }

  public void LoginUser(string sUserName, GameObject pReceiver, string sGroupLoginUsername = null, string clearPassword = "", string overridePassword = "", bool setUsername = true)
  {
    // Username/password login and token re-login both stop here for an isImageMaker build. Unlike
    // the provider calls, LoginUser does not touch AutoLogin.
    if (isImageMaker)
    {
      Debug.Log("Ignored LoginUser request as this is a Generator");
      return;
    }

    WWWForm form = new WWWForm();

    if (sUserName != "") // No need relogin if sUserName == ""
    {
      // With setUsername false, m_sUsername keeps its value, but the form below still sends
      // sUserName.
      if (setUsername) // This isn't if user is currently logging in with pass, to prevent username overwrite
      {
        m_sUsername = sUserName;
      }
      // Only this branch makes a new client token; the empty-username branch reuses whatever
      // m_sClientSessionToken already holds.
      m_sClientSessionToken = GetToken(true);

      string pwToUse = "";
      // The password field is GetMd5Hash of the client token followed by the password, for example
      // token T and password p hash the string Tp. A non-empty overridePassword takes the place of
      // m_sPassword.
      if (overridePassword == "")
      {
        pwToUse = GetMd5Hash(m_sClientSessionToken + m_sPassword);
      }
      else
      {
        pwToUse = GetMd5Hash(m_sClientSessionToken + overridePassword);
      }

      form.AddField("username", sUserName);
      form.AddField("password", pwToUse);

      if (sGroupLoginUsername != null)
      {
        form.AddField("groupUsername", sGroupLoginUsername);
      }
    }
    else
    {
      // If either token is empty, neither user_id nor password is added, and the request goes out
      // with only the device, version, token and method fields.
      if ((m_sClientSessionToken != "") && (m_sSessionToken != ""))
      {
        string sPassword = GetMd5Hash(m_sClientSessionToken + m_sSessionToken);
        form.AddField("user_id", m_nUserID);
        form.AddField("password", sPassword);
        form.AddField("useToken", 1);
      }
    }

    // Any id other than -1 is forwarded as forcedCompId.
    if (Competition.Instance.forcedCompetitionId != -1)
    {
      form.AddField("forcedCompId", Competition.Instance.forcedCompetitionId);
    }

    // A non-empty clearPassword is sent in its own field alongside the hashed password.
    if (clearPassword != string.Empty)
    {
      form.AddField("clearPassword", clearPassword);
    }

    form.AddField("version", appVersion);
    form.AddField("language", LanguageManager.Instance.CurrentlyLoadedCulture.languageCode);
    form.AddField("deviceType", WWW.EscapeURL(SystemInfo.deviceType.ToString()));
    form.AddField("deviceModel", WWW.EscapeURL(SystemInfo.deviceModel));
    form.AddField("deviceOS", WWW.EscapeURL(SystemInfo.operatingSystem));
    form.AddField("deviceId", WWW.EscapeURL(SystemInfo.deviceUniqueIdentifier));
    form.AddField("token", m_sClientSessionToken);
    form.AddField("method", "LoginUser");

    // The IgnoreHTTPS preference is forwarded only when it is exactly 1.
    if (PlayerPrefs.GetInt("IgnoreHTTPS", 0) == 1)
    {
      form.AddField("ignoreHTTPS", 1);
    }

    // OnLoggedOut clears this flag and sets runInBackground back to false, except when
    // UITestRunner test mode is active.
    m_bLoggingInOutInProgress = true;

    // Keep system awake while we are downloading
    Application.runInBackground = true;

    StartCoroutine(PerformQuery(m_sServiceUrl, form, "LoginUser", pReceiver));
  }

  public void LogoutUser(GameObject pReceiver)
  {
    // The session is proven with GetMd5Hash of a fresh GetToken(false) value followed by
    // m_sSessionToken. Local state is not cleared here; OnLoggedOut does that.
    string token = GetToken(false);
    string clientProof = GetMd5Hash(token + m_sSessionToken);
    WWWForm form = new WWWForm();
    form.AddField("username", m_sUsername);
    form.AddField("password", clientProof);
    form.AddField("token", token);
    form.AddField("method", "LogoutUser");
    m_bLoggingInOutInProgress = true;


    Application.runInBackground = true;

    StartCoroutine(PerformQuery(m_sServiceUrl, form, "LogoutUser", pReceiver, 20, 3));
  }

  public void ReceiveLogcat(string log)
  {
    string deviceInfo = "Device type: " + SystemInfo.deviceType.ToString() +
      " / name: " + SystemInfo.deviceName +
      String.Format(" / model: {0}", "" + SystemInfo.deviceModel) +
      String.Format(" / operating system: {0}", SystemInfo.operatingSystem) +
      String.Format(" / Application.platform: {0}", "" + Application.platform);
    // A CreateHeroTimeout condition sets forceSend, so the log is attached even when
    // sendExceptionLogs is off. The sendExceptions opt-in still applies.
    bool exceptionExpected = (exceptionCondition == "CreateHeroTimeout");

    // A null or empty exceptionCondition sends the log as a crash report instead of exception
    // details.
    if (exceptionCondition != null && exceptionCondition != "")
    {
      EmailExceptionDetails(exceptionCondition, deviceInfo, exceptionStack, log, null, exceptionExpected);
    }
    else
    {
      EmailCrashReport(deviceInfo, log, false, null);
    }
  }

  public void EmailExceptionDetails(
    string condition,
    string deviceInfo,
    string stackTrace,
    string encodedLogFile,
    GameObject pReceiver,
    bool forceSend = false)
  {
    // Sending is opt-in: a missing sendExceptions preference, or a value of 0, returns without a
    // request.
    if (PlayerPrefs.HasKey("sendExceptions"))
    {
      if (PlayerPrefs.GetInt("sendExceptions") == 0)
      {
        return;
      }
    }
    else { return; }
    // Appends lastQuery and lastResponse, which HandleReply sets to the method name followed by
    // its result or a placeholder, so the report shows the most recent server exchange.
    stackTrace = stackTrace + "\n\n" + lastQuery + "\n\n" + lastResponse;
    WWWForm form = new WWWForm();
    if (m_bIsLoggedIn)
    {
      form.AddField("user_id", m_nUserID);
    }
    form.AddField("device_info", deviceInfo);
    form.AddField("condition", condition);
    form.AddField("stack_trace", stackTrace);
    if (encodedLogFile != "")
    {
      // The log is attached only when forced or when sendExceptionLogs exists and is non-zero; an
      // empty encodedLogFile is never attached.
      if (forceSend || (PlayerPrefs.HasKey("sendExceptionLogs")
                        && PlayerPrefs.GetInt("sendExceptionLogs") != 0))
        form.AddField("output_log", encodedLogFile);
    }
    form.AddField("method", "EmailExceptionDetails");
    StartCoroutine(PerformQuery(m_sServiceUrl, form, "EmailExceptionDetails", pReceiver, 20, 3));
  }

  /// <summary>
  /// No preference is checked here, unlike EmailExceptionDetails, so every call queues a request.
  /// isEncoded is sent as the bool's text, True or False, and is_webpipe is added only for webpipe
  /// logs.
  /// </summary>
  public void EmailCrashReport(string deviceInfo, string data, bool isEncoded, GameObject pReceiver, bool isWebpipeLog = false)
  {
    WWWForm form = new WWWForm();
    if (m_bIsLoggedIn)
    {
      form.AddField("user_id", m_nUserID);
    }
    form.AddField("device_info", deviceInfo);
    form.AddField("output_data", data);
    form.AddField("is_encoded", isEncoded.ToString());
    form.AddField("method", "EmailCrashReport");

    if (isWebpipeLog)
    {
      form.AddField("is_webpipe", true.ToString());
    }

    StartCoroutine(PerformQuery(m_sServiceUrl, form, "EmailCrashReport", pReceiver, 20, 3));
  }

  public void EmailUserQuestion(string question, string deviceInfo, string encodedLogFile = "",
                                bool isFeedback = false, GameObject pReceiver = null)
  {
    string token = GetToken(false);
    string clientProof = m_sSessionToken;
    WWWForm form = new WWWForm();
    if (m_bIsLoggedIn)
    {
      form.AddField("user_id", m_nUserID);
    }
    form.AddField("username", m_sUsername);
    form.AddField("password", clientProof);
    form.AddField("token", token);
    form.AddField("question", question);
    form.AddField("email_address", m_sEmail);
    form.AddField("device_info", deviceInfo);
    if (isFeedback)
    {
      form.AddField("feedback", 1);
    }
    // logFile=1 marks that output_log is attached; both are left out when encodedLogFile is empty.
    if (encodedLogFile != "")
    {
      form.AddField("logFile", 1);
      form.AddField("output_log", encodedLogFile);
    }
    form.AddField("method", "EmailUserQuestion");

    StartCoroutine(PerformQuery(m_sServiceUrl, form, "EmailUserQuestion", pReceiver, 20, 3));
  }

  /// <summary>
  /// Uploads the raw bytes as binary field Data with a null receiver, so HandleReply has no
  /// GameObject to forward the reply to.
  /// </summary>
  public void SendScreenData(byte[] aData)
  {
    string token = GetToken(false);
    string clientProof = m_sSessionToken;
    WWWForm form = new WWWForm();
    if (m_bIsLoggedIn)
    {
      form.AddField("user_id", m_nUserID);
    }
    form.AddField("username", m_sUsername);
    form.AddField("password", clientProof);
    form.AddField("token", token);
    form.AddBinaryData("Data", aData);
    form.AddField("version", appVersion);
    form.AddField("method", "SendScreenData");

    StartCoroutine(PerformQuery(m_sServiceUrl, form, "SendScreenData", null, 20, 3));
  }

  public void GetTextToSpeech(string shortCode, string text, string languageCode, GameObject pReceiver)
  {
    string token = GetToken(false);
    string clientProof = m_sSessionToken;
    WWWForm form = new WWWForm();
    if (m_bIsLoggedIn)
    {
      form.AddField("user_id", m_nUserID);
    }
    form.AddField("username", m_sUsername);
    form.AddField("password", clientProof);
    form.AddField("token", token);
    form.AddField("shortCode", shortCode);
    form.AddField("text", text);
    form.AddField("languageCode", languageCode);
    form.AddField("method", "GetTextToSpeech");

    // The reply goes to pReceiver's HandleReplies through HandleReply.
    StartCoroutine(PerformQuery(m_sServiceUrl, form, "GetTextToSpeech", pReceiver, 20, 3));
  }

  public void UploadMeshForValidation(string filename, byte[] fileData, GameObject pReceiver)
  {
    string token = GetToken(false);
    string clientProof = m_sSessionToken;
    WWWForm form = new WWWForm();
    if (m_bIsLoggedIn)
    {
      form.AddField("user_id", m_nUserID);
    }
    form.AddField("username", m_sUsername);
    form.AddField("password", clientProof);
    form.AddField("token", token);
    form.AddField("filename", filename);
    // The bytes go as binary field stl_data under the given filename. This call passes 60 as
    // PerformQuery's fourth argument, where the other calls here pass 20.
    form.AddBinaryData("stl_data", fileData, filename);
    form.AddField("method", "UploadMeshForValidation");

    StartCoroutine(PerformQuery(m_sServiceUrl, form, "UploadMeshForValidation", pReceiver, 60, 3));
  }

  public void GetBuyOptions(GameObject pReceiver)
  {
    // Needs no credentials; only the method name is sent.
    WWWForm form = new WWWForm();
    form.AddField("method", "GetBuyOptions");
    StartCoroutine(PerformQuery(m_sServiceUrl, form, "GetBuyOptions", pReceiver, 20, 3));
  }

  public void SetUserInfo(string sDisplayName, string sDescription, GameObject pReceiver)
  {
    string token = GetToken(false);
    string clientProof = m_sSessionToken;
    WWWForm form = new WWWForm();
    form.AddField("username", m_sUsername);
    form.AddField("password", clientProof);
    form.AddField("token", token);
    // DisplayName and Description are sent as given, and no local field changes here.
    form.AddField("DisplayName", sDisplayName);
    form.AddField("Description", sDescription);
    if (m_bIsLoggedIn)
    {
      form.AddField("user_id", m_nUserID);
    }
    form.AddField("method", "SetUserInfo");
    StartCoroutine(PerformQuery(m_sServiceUrl, form, "SetUserInfo", pReceiver, 20, 3));
  }

  public void SetOnboardingStep(int step, GameObject pReceiver)
  {
    string token = GetToken(false);
    string clientProof = m_sSessionToken;
    WWWForm form = new WWWForm();
    form.AddField("username", m_sUsername);
    form.AddField("password", clientProof);
    form.AddField("token", token);
    if (m_bIsLoggedIn)
    {
      form.AddField("user_id", m_nUserID);
    }
    // The step number is recorded on the server with the usual credential fields; no local
    // onboarding state is changed here.
    form.AddField("step", step);
    form.AddField("method", "SetOnboardingStep");
    StartCoroutine(PerformQuery(m_sServiceUrl, form, "SetOnboardingStep", pReceiver, 20, 3));
  }
}
