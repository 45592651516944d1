/*
 * Handles the submit and button actions of the login screens: creating a new user online or
 * offline, logging in an existing user online or against users stored on the device, setting a
 * student password with a category code, and checking a licence key. Each handler reads the input
 * widget at index visibleIdx, trims it, and then either shows a red error header with a bouncing
 * question sprite on the same panel or hands off to SocialManager or HandleSocialEvents. Before
 * creation or login, the password is hashed with SocialManager.GetMd5Hash and stored in
 * m_sPassword. Offline accounts get negative IDs from the "NextOfflineId" PlayerPrefs counter. The
 * offline path of SubmitNewUsername only stores the name and opens the password panel, so
 * SubmitOfflinePassword must follow to finish the account.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using System.Security.Cryptography;
using System.Text;
using System;
using SmartLocalization;
using CyneRa.Utilities;

public partial class LoginManager : MonoBehaviour
{
    /// <summary>
    /// Set by OnLoginButtonPressed to the trimmed username, cut to at most 80 characters.
    /// </summary>
    [HideInInspector]
    public string usernameInputText = "";

    /// <summary>
    /// Holds the plain password last submitted by any handler here, while its MD5 hash goes to
    /// SocialManager.m_sPassword.
    /// </summary>
    [HideInInspector]
    public string passwordInputText = "";

    public string scaleEaseType = "easeOutBounce";
    public float scaleTime = 0.5f;

    public string ttfTextScene = "TTFTextFontStore";

    public string startScene = "Maker3DStart";
    public string editorScene = "Maker3DEditor";

    //Used when loginScreen should be shown even if no username record found on device
    public bool showLoginScreenOnStart = true;

    // School related variables
    public Dictionary<School, List<Class>> schoolInfo = new Dictionary<School, List<Class>>();

    public List<Class> _detectedClasses = new List<Class>();

    public string stlToLoadAfterLogin = "";
    public string designToLoadAfterLogin = "";

    public enum LoginOption
    {
        twoBigButtons,
        lineOfButtons,
        functional
    }

    public bool loginScreenShowRequested = true;

    public bool inLoginProcess = true;
    public LoginOption loginOption = LoginOption.functional;

    string DesignIdToLoad = "";

    private string licenceInputText = "";

    private string _originalUsername = string.Empty;
    private bool _clearUsername = true;

    /// <summary>
    /// The checks run in a fixed order: the character check first, then the cut to 80 characters,
    /// then the length test. A name that passes the character check is never rejected for being too
    /// long.
    /// </summary>
    public void SubmitNewUsername()
    {
        string usernameInput = newUsernameInput[visibleIdx].value.Trim();

        // Validate the username
        if (!InputValidation.IsUsernameCorrect(usernameInput))
        {
            usernameHeaderLabel[visibleIdx].text = LanguageManager.Instance.GetTextValue("PopupTitleStlDownload", true);
            usernameHeaderLabel[visibleIdx].color = new Color(239f / 255f, 55f / 255f, 66f / 255f);
            usernameSubHeaderLabel[visibleIdx].text = LanguageManager.Instance.GetTextValue("LoginUsernameSubHeaderSpecialChars", true);
            usernameQuestionSprite[visibleIdx].transform.localScale = Vector3.zero;
            iTween.Stop(usernameQuestionSprite[visibleIdx]);
            usernameQuestionSprite[visibleIdx].SetActive(true);
            iTween.ScaleTo(usernameQuestionSprite[visibleIdx], iTween.Hash("scale", Vector3.one, "time", 0.5f, "easetype", "easeOutBack"));
            ReferenceManagerSplash.Instance.editorHero.GetComponent<Animator>().CrossFade("whatever", 0.25f);
            return;
        }

        if(usernameInput.Length > 80)
        {
            usernameInput = usernameInput.Substring(0, 80);
        }

        // The length must be more than 3: "abc" gets the too-short message, while "abcd" goes on
        // to account creation.
        if (usernameInput.Length > 3)
        {
            // Online account creation
            if (SocialManager.Instance.m_bIsConnectedToInternet)
            {
                creatingUser = true;

                // New online accounts use the stored default password unless the teacher case
                // below replaces it.
                passwordInputText = PlayerPrefs.GetString("DefaultHumanPassword");

                // This applies to a teacher with an email and with no Google, OAuth, Clever,
                // Microsoft or Apple identity set. Only then is a non-empty password typed in the
                // step 1 field used instead of the default.
                if (SocialManager.Instance.teacherEmail != string.Empty && SocialManager.Instance.isTeacher && SocialManager.Instance.m_googleUID == string.Empty && SocialManager.Instance.m_sOauthToken == string.Empty && SocialManager.Instance.m_cleverUID == string.Empty && SocialManager.Instance.m_microsoftUID == string.Empty && SocialManager.Instance.m_appleUID == string.Empty)
                {
                    string teacherPassword = passwordStep1Input[visibleIdx].value.Trim();

                    if (teacherPassword != string.Empty)
                    {
                        passwordInputText = teacherPassword;
                    }
                }

                // The hash is stored on SocialManager before the create call. The create call
                // itself gets the plain password and this GameObject.
                SocialManager.Instance.m_sPassword = SocialManager.Instance.GetMd5Hash(passwordInputText);

                newUserLoadingIndicator[visibleIdx].SetActive(true);
                SocialManager.Instance.CreateAccountWithUsername(usernameInput, passwordInputText, this.gameObject);
                AnalyticsManager.Instance.LogUnityAnalyticsEvent("submitNewUsername");
            }
            else 
            {
                // Offline, a name already held by a local user is refused. The name is put into
                // the message in place of <arg>, wrapped in NGUI colour markup; EF3742 is the same
                // red as the header colour (239, 55, 66).
                if (MakerAssets.Instance.GetLocalUserNames().Contains(usernameInput))
                {
                    usernameHeaderLabel[visibleIdx].text = LanguageManager.Instance.GetTextValue("PopupTitleStlDownload", true);
                    usernameHeaderLabel[visibleIdx].color = new Color(239f / 255f, 55f / 255f, 66f / 255f);
                    usernameSubHeaderLabel[visibleIdx].text = LanguageManager.Instance.GetTextValue("LoginUsernameSubHeaderTakenOffline", true).Replace("<arg>", "[c][EF3742]" + usernameInput + "[-][/c]");
                    usernameQuestionSprite[visibleIdx].transform.localScale = Vector3.zero;
                    iTween.Stop(usernameQuestionSprite[visibleIdx]);
                    usernameQuestionSprite[visibleIdx].SetActive(true);
                    iTween.ScaleTo(usernameQuestionSprite[visibleIdx], iTween.Hash("scale", Vector3.one, "time", 0.5f, "easetype", "easeOutBack"));
                    ReferenceManagerSplash.Instance.editorHero.GetComponent<Animator>().CrossFade("whatever", 0.25f);
                }   
                else
                {
                    // Offline account creation
                    SocialManager.Instance.m_sUsername = usernameInput;

                    creatingUser = true;
                    usernamePanel.SetActive(false);
                    offlineAddPasswordInput[visibleIdx].value = string.Empty;
                    offlineAddPasswordPanel.SetActive(true);

                    // Set while the offline password panel is open; BackFromOfflineAddPassword
                    // clears it again.
                    SocialManager.Instance.offlineFromLogin = true;
                }
            }
        }
        else
        {
            usernameHeaderLabel[visibleIdx].text = LanguageManager.Instance.GetTextValue("PopupTitleStlDownload", true);
            usernameHeaderLabel[visibleIdx].color = new Color(239f / 255f, 55f / 255f, 66f / 255f);
            usernameSubHeaderLabel[visibleIdx].text = LanguageManager.Instance.GetTextValue("LoginUsernameSubHeaderTooShort", true);
            usernameQuestionSprite[visibleIdx].transform.localScale = Vector3.zero;
            iTween.Stop(usernameQuestionSprite[visibleIdx]);
            usernameQuestionSprite[visibleIdx].SetActive(true);
            iTween.ScaleTo(usernameQuestionSprite[visibleIdx], iTween.Hash("scale", Vector3.one, "time", 0.5f, "easetype", "easeOutBack"));
            ReferenceManagerSplash.Instance.editorHero.GetComponent<Animator>().CrossFade("whatever", 0.25f);
        }
    }

    /// <summary>
    /// Undoes the panel switch and flag set by the offline branch of SubmitNewUsername, so the user
    /// can pick another name.
    /// </summary>
    public void BackFromOfflineAddPassword()
    {
        SocialManager.Instance.offlineFromLogin = false;
        offlineAddPasswordPanel.SetActive(false);
        usernamePanel.SetActive(true);
    }

    /// <summary>
    /// Input of fewer than 2 characters after trimming is ignored with no message, and the panel
    /// stays open.
    /// </summary>
    public void SubmitOfflinePassword()
    {
        string passwordInput = offlineAddPasswordInput[visibleIdx].value.Trim();

        if(passwordInput.Length > 1)
        {
            passwordInputText = passwordInput;

            // IDs count down from -1. The first offline user gets -1 and the stored value becomes
            // -2; the next user gets -2, and so on.
            int offlineId = PlayerPrefs.GetInt("NextOfflineId", -1);

            PlayerPrefs.SetInt("NextOfflineId", offlineId - 1);

            // Offline account creation
            SocialManager.Instance.m_sPassword = SocialManager.Instance.GetMd5Hash(passwordInput);

            SocialManager.Instance.m_nUserID = offlineId;

            // The temporary folder is renamed before SetPaths, because the paths are rebuilt from
            // the renamed folder; the other order would leave stale paths.
            MakerAssets.Instance.RenameTempPath();
            MakerAssets.Instance.SetPaths(); // We need to reload the paths as we've renamed the folder

            // The hero made during sign-up is saved under the new offline ID and name and marked
            // unsynced. The field is then cleared so the same hero is not reused.
            _tempHero.authorID = offlineId;
            _tempHero.authorName = SocialManager.Instance.m_sUsername;

            _tempHero.isSynced = false;
            _tempHero.Save(false, true);

            ChallengeManager.Instance.CompleteHeroChallenge();

            _tempHero = null;

            offlineAddPasswordPanel.SetActive(false);

            // We need to set (otherwise default is 1 the e2 curriculum)
            if (SocialManager.Instance.activeRegion == EnuRegion.UAE || SocialManager.Instance.activeRegion == EnuRegion.UAEStaging)
            {
                // Both UAE regions get curriculum 4, and every other region gets 1.
                SocialManager.Instance.curriculum = 4;
            }
            else
            {
                SocialManager.Instance.curriculum = 1;
            }

            OnCreatedUser();
        }
    }

    public void UsernameTextChanged(string value)
    {
        // Exactly one of the real and dummy login buttons is active. A value made only of
        // whitespace counts as empty and shows the dummy button.
        loginButtonsC[visibleIdx].SetActive(value.Trim() != string.Empty);
        loginDummyButtonsC[visibleIdx].SetActive(value.Trim() == string.Empty);
    }

    public void OnInputLoginStep1Submit()
    {
        // Pressing Enter in the username field moves hover and selection to the password field.
        UICamera.hoveredObject = passwordStep1Input[visibleIdx].gameObject;
        UICamera.selectedObject = passwordStep1Input[visibleIdx].gameObject;
    }

    /// <summary>
    /// An empty username field returns at once with nothing changed. Otherwise the teacher password
    /// panel is hidden and the creating-user flag is cleared before the login continues.
    /// </summary>
    public void OnLoginButtonPressed(GameObject go = null)
    {
        UIInput usernameInput = existingUsernameInputStep1[visibleIdx];
        UIInput passwordInput = passwordStep1Input[visibleIdx];

        if (usernameInput.value != string.Empty)
        {
            teacherPasswordPanel[visibleIdx].SetActive(false);
            creatingUser = false;

            usernameInputText = usernameInput.value.Trim();
            // The trimmed text is written back to the field before the 80-character cut, so the
            // field can show more than is submitted.
            usernameInput.value = usernameInputText;

            if(usernameInputText.Length > 80)
            {
                usernameInputText = usernameInputText.Substring(0, 80);
            }
        }
        else
        {
            return;
        }

        passwordInputText = passwordInput.value.Trim();
        passwordInput.value = passwordInputText;
            
        passwordInput.isSelected = false;

        if (passwordInputText != string.Empty)
        {
            SocialManager.Instance.m_sPassword = SocialManager.Instance.GetMd5Hash(passwordInputText);
        }
        else
        {
            // An empty password falls back to the default password. If that pref is missing or
            // empty, MakerAssets.SetRunSettings is called first and the pref is then read again.
            if (String.IsNullOrEmpty(PlayerPrefs.GetString("DefaultHumanPassword", "")))
            {
                MakerAssets.SetRunSettings();
            }
            SocialManager.Instance.m_sPassword = SocialManager.Instance.GetMd5Hash(PlayerPrefs.GetString("DefaultHumanPassword"));
        }

        if (SocialManager.Instance.m_bIsConnectedToInternet)
        {
            // If LogInOffline returns true, the method returns here and the loading indicator
            // stays shown.
            ShowLoadingIndicator();

            //Detect if need to log in online or offline
            if (SocialManager.Instance.LogInOffline())
            {
                return;
            }

            SocialManager.Instance.LoginUser(usernameInputText, this.gameObject, null, passwordInputText);
        }
        else
        {
            List<LocalUser> localUsers = MakerAssets.Instance.GetLocalUsers();

            int localId = 0;

            // Names are compared without regard to case, and the first match decides the result. A
            // wrong hash shows loginPasswordError and stops; a right one takes that user's ID.
            foreach (LocalUser lc in localUsers)
            {
                if (usernameInputText.ToLower() == lc.username.ToLower())
                {
                    if (SocialManager.Instance.m_sPassword != lc.password)
                    {
                        loginPasswordError.SetActive(true);
                        return;
                    }
                    else
                    {
                        localId = lc.id;
                        //found the user
                        break;
                    }
                }
            }

            // An ID of 0 means no user was found, so any name without a local match takes the
            // branch below.
            if (localId != 0)
            {
                Debug.Log("found user id " + localId);
                ShowLoadingIndicator();
                HandleSocialEvents.Instance.LoginOffline(usernameInputText, SocialManager.Instance.m_sPassword, localId);
            }
            else
            {
                Debug.Log("unknown user: " + usernameInputText);
                ShowLoadingIndicator();

                //we should create an offline entry
                int offlineId = PlayerPrefs.GetInt("NextOfflineId", -1);

                PlayerPrefs.SetInt("NextOfflineId", offlineId - 1);

                createdUserThisSession = true;

                HandleSocialEvents.Instance.LoginOffline(usernameInputText, SocialManager.Instance.m_sPassword, offlineId);
            }                
        }
    }

    void OnSkipLicenceButtonStep2Clicked(GameObject go = null)
    {
        // Only shows a password message; no state changes.
        MaskedMakers.Instance.SaySomething(LanguageManager.Instance.GetTextValue("PopupTitleStlDownload", true), LanguageManager.Instance.GetTextValue("MMChoosePassword", true), true);
    }

    public void OnInputLicenceStep3aSubmit()
    {
    }

    public void OnInputFullNameStep3aSubmit()
    {
        // Pressing Enter in the full-name field moves the selection to the password field.
        inputPasswordStep3a[visibleIdx].isSelected = true;
    }

    public void OnInputPasswordStep3aSubmit()
    {
        UIInput.current.RemoveFocus();
    }

    public void OnOkButtonStep3aClicked(GameObject go = null)
    {
        passwordInputText = inputPasswordStep3a[visibleIdx].value.Trim();
        inputPasswordStep3a[visibleIdx].value = passwordInputText;

        // A code ID of 0 stops the step with an info popup, before the password is checked at all.
        if (UserSettings.Instance.GetCodeID() == 0)
        {
            ShowInfoPopup(LanguageManager.Instance.GetTextValue("PopupTitle81", true),
                LanguageManager.Instance.GetTextValue("PopupContent75", true));
            return;
        }

        // The password needs at least 6 characters. The code for the chosen category is used, and
        // -1 is mapped to 0 before it is sent with an empty second argument.
        if (passwordInputText.Length >= 6)
        {
            int curCode = UserSettings.Instance.GetCodeForCategory(categoryListStep3a[visibleIdx].value);

            if (curCode == -1)
            {
                curCode = 0;
            }

            ShowLoadingIndicator();

            SocialManager.Instance.SetStudentInfo(passwordInputText, "", curCode, HandleSocialEvents.Instance.gameObject);
        }
        else
        {
            // A short password shows a message and flashes the field's background, which is three
            // visible blinks (see FlashSprite).
            MaskedMakers.Instance.SaySomething(LanguageManager.Instance.GetTextValue("PopupTitleStlDownload", true), LanguageManager.Instance.GetTextValue("MMPasswordLength", true), true);
            StartCoroutine(FlashSprite(inputPasswordStep3a[visibleIdx].gameObject, 6));
        }
    }

    public void NotInSchoolButtonPressed()
    {
        // Sets the gallery scope to worldwide, then reports a login through HandleSocialEvents
        // with the arguments true and false.
        DesignManager.Instance.SetVisibleGalleryScopeButtons(EnuPolicyScope.Worldwide);
        HandleSocialEvents.Instance.OnLoggedIn(true, false);
    }

    //Licence key related methods-------------------------------------------------------------------------
    public void SubmitLicenceCode()
    {
        // The failure marker is hidden first so an earlier failure is not left on screen during
        // the new check.
        productKeyFailObject[visibleIdx].SetActive(false);

        licenceInputText = enterKeyInput[visibleIdx].value.Trim();

        // On a passing check, the keyboard and the tick icon are hidden. A loading indicator is
        // then placed at the tick's scale and position, moved 3 units along negative z. Nothing
        // else here runs when the check fails.
        if (UserSettings.Instance.VerifyUnlockCode(licenceInputText, enterKeyInput[visibleIdx]))
        {
            enterKeyInput[visibleIdx].HideTouchScreenKeyboard();

            iconLicenceTick[visibleIdx].enabled = false;

            licenceInputLoadingIndicator = PopupManager.CreateLoadingIndicator(enterKeyInput[visibleIdx].gameObject, true).GetComponent<LoadingIndicator>();

            licenceInputLoadingIndicator.SetSize(iconLicenceTick[visibleIdx].transform.localScale);
            licenceInputLoadingIndicator.transform.localPosition = iconLicenceTick[visibleIdx].transform.localPosition - new Vector3(0, 0, 3);
        }
    }

    //Private methods-------------------------------------------------------------------------------------
    IEnumerator FlashSprite(GameObject parentObject, int timesToFlash)
    {
        // Expects a child named "flash_background" with a UISprite. Odd counts are lowered by one,
        // so the loop ends on alpha 0. For example, 6 steps set alpha 1, 0, 1, 0, 1, 0, each held
        // 0.15 s, for 0.9 s in all.
        UISprite sprite = parentObject.transform.Find("flash_background").GetComponent<UISprite>();
        Color myColour = sprite.color;
        bool _display = true;

        if (timesToFlash % 2 != 0)
        {
            timesToFlash--;
        }

        for (int i = 0; i < timesToFlash; i++)
        {
            myColour.a = _display ? 1 : 0;
            sprite.color = myColour;

            _display = !_display;

            yield return new WaitForSeconds(.15f);
        }
    }

    private void SetCurrentLanguageIcon(string languageCode)
    {
        // The bool test skips entries that are null or destroyed Unity objects.
        foreach(LanguageSelector langSelector in this.languageSelectors)
        {
            if(langSelector)
            {
                langSelector.SetCurrentLanguage(languageCode);
            }
        }
    }

    private void CloseLanguageIcon()
    {
        foreach(LanguageSelector langSelector in this.languageSelectors)
        {
            // Same null and destroyed check as SetCurrentLanguageIcon.
            if (langSelector)
            {
                langSelector.CloseFlags();
            }
        }
    }
}

/// <summary>
/// A user stored on the device. OnLoginButtonPressed compares password against
/// SocialManager.m_sPassword, which holds the MD5 hash, and treats an id of 0 as not found.
/// </summary>
public struct LocalUser
{
    public string username;
    public string password;
    public int id;
    public string rootPath;

    public LocalUser(string username, string password, int id, string rootPath)
    {
        this.username = username;
        this.password = password;
        this.id = id;
        this.rootPath = rootPath;
    }
}
