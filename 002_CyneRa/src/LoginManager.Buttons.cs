/*
 * Handles the button, dropdown and input callbacks for the login and onboarding screens, plus one
 * back-button handler that covers most of the app. Most UI fields are arrays indexed by
 * visibleIdx, so every callback acts only on the copy of a widget at that index.
 * _lastUserTypePressed is set by the user-type buttons and later decides what
 * DontHaveProductKeyPressed and TellMeMoreOkButtonPressed do. The school dropdown sets
 * _selectedSchool, the class dropdown reads it to set _selectedClass, and the OK button sends both
 * to VerifyCode, so those three calls must run in that order. _clearUsername and _originalUsername
 * link the username input callbacks to RandomiseName.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using DataModel;
using SmartLocalization;
using UnityEngine;

public partial class LoginManager : MonoBehaviour
{
    /// <summary>
    /// Fills _detectedClasses and the visible class popup from a code-check response, with a fixed
    /// precedence: an UnlockCode key wins, then UAE regions stop, then PossibleCodeDescription,
    /// then PossibleCodesOverLimit. The casts expect the category collections to be
    /// Dictionary&lt;string, object&gt;[] and every field to be a string. For example, one category
    /// {CategoryUID: "7", CategoryName: "Year 5"} yields one Class with id 7 and one popup item
    /// "Year 5".
    /// </summary>
    private void ParseUnlockCodeInfo(Dictionary<string, object> aData)
    {
        // We don't know what the user IP is, or at any rate it's not a known one.
        detectedKnownIp = false;

        // The list and the popup are cleared together so they stay aligned item for item and keep
        // nothing from a previous response.
        _detectedClasses.Clear();
        classChoicePopup[visibleIdx].Clear();

        // On this branch detectedKnownIp stays false, because the early return below skips the
        // IP-detection branches.
        if (aData.ContainsKey("UnlockCode"))
        {
            // the key the user entered is valid
            // List what categories this class is allowed to make (this should actually be a list of readable strings - but this works too)
            foreach (Dictionary<string, object> o in (Dictionary<string, object>[])aData["Categories"])
            {
                // The id arrives as a string, so int.Parse throws a FormatException if it is not
                // numeric.
                int cuid = int.Parse((string)o["CategoryUID"]);
                string friendlyCode = (string)o["friendly_code"];
                string categoryName = (string)o["CategoryName"];

                // Create a new class from here
                Class cls = new Class(cuid, categoryName, friendlyCode);
                _detectedClasses.Add(cls);

                // Items are added in the same order as _detectedClasses, so the popup's nth item
                // matches the nth class.
                classChoicePopup[visibleIdx].AddItem(categoryName);
            }
            // Returning here stops categories from an IP match from being appended to the ones
            // that belong to the key.
            return;
        }

        // UAE codes are set at the school level. They don't have any "per-class" restrictions
        // So currently do not populate a class or show ip detection
        // Also the IP detection view relies on classChoicePopup, but it doesn't know if a class or school has been chosen
        if (SocialManager.Instance.activeRegion == EnuRegion.UAE || SocialManager.Instance.activeRegion == EnuRegion.UAEStaging)
            return;

        // The user key didn't have anything, but the IP is recognised... but only if there is a "PossibleCodeDescription" key
        if (aData.ContainsKey("PossibleCodeDescription"))
        {
            // The flag is set before the loop, so it is reported even if PossibleCodeCategories is
            // empty.
            detectedKnownIp = true;

            // The description text comes straight from the response, while the class names go into
            // the popup.
            ipDetectedClassName[visibleIdx].text = ((string)aData["PossibleCodeDescription"]);
            foreach (Dictionary<string, object> o in (Dictionary<string, object>[])aData["PossibleCodeCategories"])
            {
                int cuid = int.Parse((string)o["CategoryUID"]);
                string friendlyCode = (string)o["friendly_code"];
                string categoryName = (string)o["CategoryName"];

                // Create a new class from here
                Class cls = new Class(cuid, categoryName, friendlyCode);
                _detectedClasses.Add(cls);

                classChoicePopup[visibleIdx].AddItem(categoryName);
            }

            // Analytics are logged only on this IP-match branch, not for a valid key and not for
            // the over-limit case.
            AnalyticsManager.Instance.LogUnityAnalyticsEvent("detectedIp");
            AnalyticsManager.Instance.LogEvent("User:Create:DetectedIp");
        }
        else if (aData.ContainsKey("PossibleCodesOverLimit"))
        {
            // The IP counts as known here, but no classes are added, so the popup stays empty
            // after the Clear above.
            detectedKnownIp = true;
        }
    }

    /// <summary>
    /// Sets the home 3D camera's orthographic size, which in Unity is half the visible height in
    /// world units, so a smaller value zooms in.
    /// </summary>
    public void AdjustCameraOrthoSize(float orthoSize)
    {
        ReferenceManagerSplash.Instance.home3DSceneCamera.orthographicSize = orthoSize;
    }

    /// <summary>
    /// Must be started with StartCoroutine. The Next button appears 1.5 seconds after the start.
    /// </summary>
    private IEnumerator ShowWelcomeNextButton()
    {
        yield return new WaitForSeconds(1.5f);
        welcomeUserNextButton[visibleIdx].gameObject.SetActive(true);
    }

    /// <summary>
    /// Does nothing when offline. When _clearUsername is set, the current input is captured as the
    /// base name and the flag is cleared, so repeated presses keep sending that same base name
    /// instead of the previous random result. The loading indicator is turned on here, and nothing
    /// in this method turns it off.
    /// </summary>
    public void RandomiseName()
    {
        if (SocialManager.Instance.m_bIsConnectedToInternet)
        {
            if (_clearUsername)
            {
                _originalUsername = newUsernameInput[visibleIdx].value;
                _clearUsername = false;
            }
            newUserLoadingIndicator[visibleIdx].SetActive(true);
            SocialManager.Instance.GetRandomUsername(_originalUsername, this.gameObject);
            AnalyticsManager.Instance.LogUnityAnalyticsEvent("randomiseUsername");
            AnalyticsManager.Instance.LogEvent("User:Create:RandomiseName");
        }
    }

    /// <summary>
    /// An empty field on selection marks the next RandomiseName call to capture whatever the user
    /// types as a new base name.
    /// </summary>
    public void SelectNewUsernameInput()
    {
        if (newUsernameInput[visibleIdx].value.Length == 0)
        {
            _clearUsername = true;
        }
    }

    /// <summary>
    /// Example: the user deletes down to "S", which sets the flag. Typing "Sammy" leaves it set, so
    /// the next RandomiseName call uses "Sammy" as the base.
    /// </summary>
    public void NewUsernameInputUpdated()
    {
        if (newUsernameInput[visibleIdx].value.Length <= 1)
        {
            _clearUsername = true;
        }
    }

    /// <summary>
    /// Finds the first school whose title equals the selected popup text, using a linear scan. One
    /// class shows a plain label and hides the class popup; more than one shows the popup. Each
    /// school needs at least one class, because the first class title is read without a check
    /// below.
    /// </summary>
    public void SchoolDropdown1_5_1Updated()
    {
        step1_5_1ClassPopup.Clear();

        foreach (KeyValuePair<School, List<Class>> kvp in schoolInfo)
        {
            if (kvp.Key.title == step1_5_1SchoolPopup.value)
            {
                step1_5_1ClassPopup.gameObject.SetActive(kvp.Value.Count > 1);
                step1_5_1ClassLabel.gameObject.SetActive(kvp.Value.Count == 1);

                if (kvp.Value.Count == 1)
                {
                    step1_5_1ClassLabel.text = kvp.Value[0].title;
                }
                else
                {
                    // There are multiple classes for this school (always the case for UAE)
                    foreach (Class cls in kvp.Value)
                    {
                        step1_5_1ClassPopup.AddItem(cls.title);
                    }
                }

                // The height is the class count times the label height, clamped between one label
                // height and 200. With a label height of 30: 4 classes give 120, 10 give 300
                // clamped to 200, and 1 gives 30.
                step1_5_1ClassPopup.popupHeight = Mathf.Clamp(kvp.Value.Count * step1_5_1ClassLabel.height, step1_5_1ClassLabel.height, 200);

                // _selectedSchool is assigned before the class popup value changes, because
                // ClassDropdown1_5_1Updated uses it as the key into schoolInfo.
                _selectedSchool = kvp.Key;
                step1_5_1ClassPopup.value = kvp.Value[0].title;

                break;
            }
        }
    }

    /// <summary>
    /// Matches the class by title within the selected school, and the first match wins. If no title
    /// matches, _selectedClass keeps its previous value. schoolInfo throws if _selectedSchool is
    /// not a key, so the school dropdown must have run first.
    /// </summary>
    public void ClassDropdown1_5_1Updated()
    {
        foreach (Class cls in schoolInfo[_selectedSchool])
        {
            if (cls.title == step1_5_1ClassPopup.value)
            {
                _selectedClass = cls;
                break;
            }
        }
    }

    public void OkButtonStep1_5_1Pressed()
    {
        // Requires both _selectedSchool and _selectedClass to be set, since their code and id are
        // read here.
        SocialManager.Instance.VerifyCode(_selectedSchool.code, HandleSocialEvents.Instance.gameObject, _selectedClass.id);
        ShowLoadingIndicator();
    }

    /// <summary>
    /// Student and Educator differ only in their localisation keys and recorded type. The key input
    /// and the failure marker are reset so an earlier failed attempt does not show.
    /// </summary>
    public void IsStudentButtonPressed()
    {
        userTypePanel.SetActive(false);
        enterKeyInput[visibleIdx].value = string.Empty;
        enterKeyHeaderLabel[visibleIdx].text = LanguageManager.Instance.GetTextValue("LoginKeyHeaderStudent");
        dontHaveAKeyButtonLabel[visibleIdx].text = LanguageManager.Instance.GetTextValue("LoginNoKeyStudent");
        productKeyFailObject[visibleIdx].SetActive(false);
        enterKeyPanel.SetActive(true);
        // Later read by DontHaveProductKeyPressed to let students straight in, and by
        // TellMeMoreOkButtonPressed to send the educator flag.
        _lastUserTypePressed = UserType.Student;
    }

    public void IsEducatorButtonPressed()
    {
        userTypePanel.SetActive(false);
        enterKeyInput[visibleIdx].value = string.Empty;
        enterKeyHeaderLabel[visibleIdx].text = LanguageManager.Instance.GetTextValue("LoginKeyHeaderTeacher");
        dontHaveAKeyButtonLabel[visibleIdx].text = LanguageManager.Instance.GetTextValue("LoginNoKeyTeacher");
        productKeyFailObject[visibleIdx].SetActive(false);
        enterKeyPanel.SetActive(true);
        _lastUserTypePressed = UserType.Educator;
    }

    /// <summary>
    /// The search button's collider is re-enabled and its spinner hidden, so a search left in
    /// progress on an earlier visit does not block a new one.
    /// </summary>
    public void IsParentButtonPressed()
    {
        userTypePanel.SetActive(false);
        parentUsernameSearchButton[visibleIdx].GetComponent<Collider>().enabled = true;
        parentUsernameSearchLoadingIndicator[visibleIdx].SetActive(false);
        parentUsernameSearchInput[visibleIdx].value = string.Empty;
        parentCarerPanel.SetActive(true);
        _lastUserTypePressed = UserType.Parent;
    }

    /// <summary>
    /// Goes straight to the info panel without a key-entry step.
    /// </summary>
    public void IsOtherButtonPressed()
    {
        userTypePanel.SetActive(false);
        moreInfoPanel.SetActive(true);
        _lastUserTypePressed = UserType.Other;
    }

    /// <summary>
    /// Only Student enters the app directly, with the Worldwide gallery scope buttons hidden. Every
    /// other recorded type, including Educator, is sent to the info panel.
    /// </summary>
    public void DontHaveProductKeyPressed()
    {
        enterKeyPanel.SetActive(false);

        if (_lastUserTypePressed == UserType.Student)
        {
            DesignManager.Instance.SetVisibleGalleryScopeButtons(EnuPolicyScope.Worldwide, false);
            HandleSocialEvents.Instance.OnLoggedIn();
        }
        else
        {
            moreInfoPanel.SetActive(true);
        }
    }

    /// <summary>
    /// Clears all four inputs and the three error markers before showing the form. The year level
    /// has no error marker because it is never validated.
    /// </summary>
    public void TellMeMoreButtonPressed()
    {
        moreInfoPanel.SetActive(false);
        tellMeMoreNameInput[visibleIdx].value = string.Empty;
        tellMeMoreEmailInput[visibleIdx].value = string.Empty;
        tellMeMoreYearLevelInput[visibleIdx].value = string.Empty;
        tellMeMoreSchoolInput[visibleIdx].value = string.Empty;
        tellMeMoreErrorEmail[visibleIdx].SetActive(false);
        tellMeMoreErrorName[visibleIdx].SetActive(false);
        tellMeMoreErrorSchool[visibleIdx].SetActive(false);
        tellMeMorePanel.SetActive(true);
    }

    /// <summary>
    /// When online, the username field is treated as the email address. When offline, the
    /// teacher-password panel appears only if a teacher password is stored; otherwise a connection
    /// error is shown.
    /// </summary>
    public void PressedForgotPassword()
    {
        if (SocialManager.IsConnectedToInternet)
        {
            string emailAddress = existingUsernameInputStep1[visibleIdx].value.Trim();

            // Input of only spaces trims to "" and gets the info popup instead of a request.
            if (emailAddress != "")
            {
                // Swaps the label for a spinner before sending; PasswordResetDone swaps them back.
                RequestingPasswordReset();

                SocialManager.Instance.SendForgetPasswordLink(emailAddress, HandleSocialEvents.Instance.gameObject);
            }
            else
            {
                LanguageManager lm = LanguageManager.Instance;
                PopupManager.Instance.ShowInfoPopup(lm.GetTextValue("PopupTitle5"), lm.GetTextValue("PopupContent6"), lm.GetTextValue("ButtonOk"));
            }
        }
        else
        {
            if (TeacherPasswordAccess.Instance.password != string.Empty)
            {
                ShowTeacherPasswordPanel("ForgotPasswordOffline");
            }
            else
            {
                LanguageManager lm = LanguageManager.Instance;
                MaskedMakers.Instance.SaySomething(lm.GetTextValue("PopupTitleStlDownload"), lm.GetTextValue("ConnectionError"), true);
            }
        }
    }

    /// <summary>
    /// labelKey is a localisation key for the prompt text. Stopping any running tween before
    /// resetting the scale to zero keeps an earlier animation from fighting the new 0.5 second
    /// bounce up to full size.
    /// </summary>
    public void ShowTeacherPasswordPanel(string labelKey)
    {
        teacherPasswordInput[visibleIdx].value = string.Empty;

        // User has used the forgot password link offline. Ask for the teacher password - which requires internet
        teacherPasswordLabel[visibleIdx].text = LanguageManager.Instance.GetTextValue(labelKey);

        iTween.Stop(teacherPasswordPanel[visibleIdx]);
        teacherPasswordPanel[visibleIdx].transform.localScale = Vector3.zero;
        // Resets the border from the wrong-password colour that SubmitTeacherPassword may have set
        // on an earlier try.
        teacherPasswordBorder[visibleIdx].color = new Color(0.8117647f, 0.827451f, 0.827451f);
        teacherPasswordPanel[visibleIdx].SetActive(true);

        iTween.ScaleTo(teacherPasswordPanel[visibleIdx], iTween.Hash("scale", Vector3.one, "time", 0.5f, "easetype", "easeOutBounce"));
    }

    /// <summary>
    /// Compares the trimmed entry. On success it starts the text file input coroutine but leaves
    /// the panel open. On failure it only recolours the border, so the user can try again.
    /// </summary>
    public void SubmitTeacherPassword()
    {
        string enteredPassword = teacherPasswordInput[visibleIdx].value.Trim();

        if (TeacherPasswordAccess.Instance.CheckPassword(enteredPassword))
        {
            // They have entered the correct teacher password
            StartCoroutine(MakerAssets.Instance.ShowFileInput(FileInputType.Text));
        }
        else
        {
            // Incorrect password
            teacherPasswordBorder[visibleIdx].color = new Color(0.9372549f, 0.21568628f, 0.25882354f);
        }
    }

    /// <summary>
    /// Only hides the panel. Its input and border are reset the next time ShowTeacherPasswordPanel
    /// runs.
    /// </summary>
    public void CloseTeacherPasswordPanel()
    {
        teacherPasswordPanel[visibleIdx].SetActive(false);
    }

    /// <summary>
    /// Always paired with PasswordResetDone, which restores the label and hides the spinner.
    /// </summary>
    public void RequestingPasswordReset()
    {
        forgotPasswordLabel[visibleIdx].gameObject.SetActive(false);
        forgotPasswordLoadingIndicator[visibleIdx].SetActive(true);
    }

    public void PasswordResetDone()
    {
        forgotPasswordLoadingIndicator[visibleIdx].SetActive(false);
        forgotPasswordLabel[visibleIdx].gameObject.SetActive(true);
    }

    /// <summary>
    /// Hides both panels because either one can lead here, then enters the app the same way a
    /// student without a key does.
    /// </summary>
    public void TakeMeToAppButtonPressed()
    {
        moreInfoPanel.SetActive(false);
        parentCarerPanel.SetActive(false);
        DesignManager.Instance.SetVisibleGalleryScopeButtons(EnuPolicyScope.Worldwide, false);
        HandleSocialEvents.Instance.OnLoggedIn();
    }

    /// <summary>
    /// Checks name, then email, then school. The first failing field shows its own marker and
    /// returns, so at most one marker shows at a time. All markers are hidden first so an error
    /// that has since been corrected disappears.
    /// </summary>
    public void TellMeMoreOkButtonPressed()
    {
        tellMeMoreErrorEmail[visibleIdx].SetActive(false);
        tellMeMoreErrorName[visibleIdx].SetActive(false);
        tellMeMoreErrorSchool[visibleIdx].SetActive(false);

        if (tellMeMoreNameInput[visibleIdx].value.Trim() == string.Empty)
        {
            // Name error
            iTween.Stop(tellMeMoreErrorName[visibleIdx]);
            tellMeMoreErrorName[visibleIdx].transform.localScale = Vector3.zero;
            iTween.ScaleTo(tellMeMoreErrorName[visibleIdx], iTween.Hash("scale", Vector3.one, "time", 0.5f, "easetype", "easeOutCubic"));
            tellMeMoreErrorName[visibleIdx].SetActive(true);

            return;
        }

        // The email must be non-blank and must match the regex, ignoring case. The regex is
        // applied to the untrimmed value.
        if (tellMeMoreEmailInput[visibleIdx].value.Trim() == string.Empty || Regex.IsMatch(tellMeMoreEmailInput[visibleIdx].value, CyneRa.Utilities.InputValidation.emailValidationRegex, RegexOptions.IgnoreCase) == false)
        {
            // Email error
            iTween.Stop(tellMeMoreErrorEmail[visibleIdx]);
            tellMeMoreErrorEmail[visibleIdx].transform.localScale = Vector3.zero;
            iTween.ScaleTo(tellMeMoreErrorEmail[visibleIdx], iTween.Hash("scale", Vector3.one, "time", 0.5f, "easetype", "easeOutCubic"));
            tellMeMoreErrorEmail[visibleIdx].SetActive(true);

            return;
        }

        if (tellMeMoreSchoolInput[visibleIdx].value.Trim() == string.Empty)
        {
            // School error
            iTween.Stop(tellMeMoreErrorSchool[visibleIdx]);
            tellMeMoreErrorSchool[visibleIdx].transform.localScale = Vector3.zero;
            iTween.ScaleTo(tellMeMoreErrorSchool[visibleIdx], iTween.Hash("scale", Vector3.one, "time", 0.5f, "easetype", "easeOutCubic"));
            tellMeMoreErrorSchool[visibleIdx].SetActive(true);

            return;
        }

        // The year level is optional and is passed as typed after trimming, even when empty.
        string educatorOrStudent = tellMeMoreYearLevelInput[visibleIdx].value.Trim();

        // The first argument is true only for Educator. Name, email and school are sent untrimmed.
        SocialManager.Instance.SendSchoolDetails((_lastUserTypePressed == UserType.Educator), tellMeMoreNameInput[visibleIdx].value, tellMeMoreEmailInput[visibleIdx].value, tellMeMoreSchoolInput[visibleIdx].value, educatorOrStudent, HandleSocialEvents.Instance.gameObject);

        tellMeMorePanel.SetActive(false);
        thanksPanel.SetActive(true);
    }

    /// <summary>
    /// After the thanks panel, enters the app the same way as TakeMeToAppButtonPressed.
    /// </summary>
    public void ThanksOkayButtonPressed()
    {
        thanksPanel.SetActive(false);
        DesignManager.Instance.SetVisibleGalleryScopeButtons(EnuPolicyScope.Worldwide, false);
        HandleSocialEvents.Instance.OnLoggedIn();
    }

    /// <summary>
    /// If the popup exists, only its border colour changes: red for a wrong password, otherwise the
    /// colour stored on the popup. A newly created popup ignores incorrectPassword. The check uses
    /// Unity's object truth test, so a destroyed popup counts as absent and is created again.
    /// </summary>
    public void ShowUserPasswordPopup(bool incorrectPassword = false)
    {
        if (popupPasswordAsk)
        {
            PopupUserPassword popupPass = popupPasswordAsk.GetComponent<PopupUserPassword>();
            popupPass.passwordUIInputBorder.color = incorrectPassword ? Color.red : popupPass.passwordUIInputBorderColor;
        }
        else
        {
            popupPasswordAsk = PopupManager.CreatePopup(popupPasswordAskPrefab);
            // Moves the new popup 3 units along negative local z from where CreatePopup placed it.
            popupPasswordAsk.transform.localPosition -= new Vector3(0f, 0f, 3f);
            popupPasswordAsk.name = popupPasswordAskPrefab.name;
        }
    }

    /// <summary>
    /// Only stores the caller and the design type; nothing here acts on them.
    /// </summary>
    public void SetDesignToLoadAfterLoadingEditorScene(GameObject caller, EnuDesignType type)
    {
        loadDesignCaller = caller;
        loadDesignType = type;
    }

    /// <summary>
    /// Lists the category names in ascending id order and selects the first. Example: {12: "Art",
    /// 3: "Science"} gives ["Science", "Art"] with "Science" selected. An empty dictionary gives an
    /// empty list with the value "". The dictionary itself is neither changed nor reassigned.
    /// </summary>
    public void UpdateLicenceSection(ref Dictionary<int, string> categories, string codeDescription)
    {
        Debug.Log("UpdateLicenseSection " + codeDescription);

        if (categories.Count > 0)
        {
            List<int> keys = new List<int>(categories.Keys);
            keys.Sort(delegate(int c1, int c2) { return c1.CompareTo(c2); });

            List<string> sortedCategories = new List<string>();

            foreach (int category in keys)
            {
                sortedCategories.Add(categories[category]);
            }

            categoryListStep3a[visibleIdx].items = sortedCategories;
            categoryListStep3a[visibleIdx].value = sortedCategories[0];
        }
        else
        {
            categoryListStep3a[visibleIdx].items = new List<string>();
            categoryListStep3a[visibleIdx].value = "";
        }

        categorySectionStep3a[visibleIdx].SetActive(true);
        labelLicenceDescriptionStep3a[visibleIdx].text = codeDescription;
        HideLicenceInputLoadingIndicator(true);

        // Possible a Alpha/Beta override key - so don't show the green tick
        if (UserSettings.Instance.GetCodeID() == 0)
        {
            iconLicenceTick[visibleIdx].enabled = false;
        }

        inputPasswordStep3a[visibleIdx].value = "";

        // Switching panels happens only when the key panel is still open. Otherwise the panel
        // state is left as it is.
        if (enterKeyPanel.activeSelf)
        {
            // Normally done automatically from the forgot password, but the user may have been pre-selected from the splash screen
            enterKeyPanel.SetActive(false);
            loginStep3a.SetActive(true);

            // User is completing their profile from the pre-selected splash screen option. Conveniently give them the same welcome message that they would have received if they had selected forgot password
            string welcomeMessage = LanguageManager.Instance.GetTextValue("LoginChoosePassword");
            MaskedMakers.Instance.SaySomething(LanguageManager.Instance.GetTextValue("FinishOkay"), welcomeMessage, true);

            AnalyticsManager.Instance.LogScreen("enterSchoolInfo");
        }
    }

    /// <summary>
    /// The first call after _userListInit is cleared only sets the flag and is otherwise ignored.
    /// After that, a non-null step1Msg sends the choice to the existing-username field. Otherwise
    /// the first item maps to "" in the new-username field; for example, with items ["Enter your
    /// own", "Bob"], picking the first clears the field.
    /// </summary>
    public void OnUsernameDropdownOptionChanged()
    {
        if (_userListInit == false)
        {
            _userListInit = true;
            return;
        }

        string username = usernameListStep1[visibleIdx].value;

        if (step1Msg != null)
        {
            // Selected an existing user - so fill in the existing username input
            existingUsernameInputStep1[visibleIdx].value = username;
        }
        else
        {
            // A new username option (or manually enter option) has been picked
            newUsernameStep1[visibleIdx].value = username == usernameListStep1[visibleIdx].items[0] ? "" : username;
        }
    }

    /// <summary>
    /// Only works while step 3a is showing. The label gets "HIDE" when the password is visible and
    /// "SHOW" when it is masked, in upper case.
    /// </summary>
    public void ShowHidePasswordButtonPressed(UILabel label)
    {
        if (loginStep3a.activeSelf)
        {
            inputPasswordStep3a[visibleIdx].inputType = (inputPasswordStep3a[visibleIdx].inputType == UIInput.InputType.Standard
                ? UIInput.InputType.Password
                : UIInput.InputType.Standard);
            label.text = (inputPasswordStep3a[visibleIdx].inputType == UIInput.InputType.Standard)
                ? LanguageManager.Instance.GetTextValue("ButtonHide").ToUpper()
                : LanguageManager.Instance.GetTextValue("ButtonShow").ToUpper();
            // UpdateLabel redraws the text in the new input type, and setting the selection
            // returns focus to the field.
            inputPasswordStep3a[visibleIdx].UpdateLabel();
            UIInput.selection = inputPasswordStep3a[visibleIdx];
        }
    }

    /// <summary>
    /// Checks the overlays in priority order, and only the first match acts: open button popup,
    /// precision move, rotate and scale UIs, snapping, part sub-edit, level-up, mesh importer, home
    /// root, competition views, and finally the general screen stack.
    /// </summary>
    public void OnBackButtonClicked()
    {
		// Pushes the earliest time for a world click to 0.2 seconds from now.
		DesktopInputManager.Instance.minTimeForWorldClick = Time.time + 0.2f;

        if (DesignManager.Instance.GetAnyOpenButtonPopup() != null)
        {
            DesignManager.Instance.GetAnyOpenButtonPopup().Close();
        }
        else if (ShapeManager.Instance != null && ShapeManager.Instance.IsPreciseMoveUIOn)
        {
            // In each precision-tool branch, a visible learn comment makes back leave the editor
            // instead of only turning that tool off.
            if(ReplayManager.Instance.LearnCommentVisible)
            {
                DesignManager.Instance.LeaveEditor(false, false, false);
            }
            else
            {
                PrecisionToolUIManager.Instance.TogglePrecisionToolMoveUI();
            }
        }
        else if (ShapeManager.Instance != null && ShapeManager.Instance.IsRotationHandlesOn)
        {
            if (ReplayManager.Instance.LearnCommentVisible)
            {
                DesignManager.Instance.LeaveEditor(false, false, false);
            }
            else
            {
                PrecisionToolUIManager.Instance.TogglePrecisionToolRotateUI();
            }
        }
        else if (ShapeManager.Instance != null && ShapeManager.Instance.IsPreciseScaleUIOn)
        {
            if (ReplayManager.Instance.LearnCommentVisible)
            {
                DesignManager.Instance.LeaveEditor(false, false, false);
            }
            else
            {
                PrecisionToolUIManager.Instance.TogglePrecisionToolResizeUI();
            }
        }
        else if (ShapeManager.Instance != null && ShapeManager.Instance && ShapeManager.Instance.SnappingActive)
        {
            ShapeManager.Instance.SnappingTool.ForceDisableSnapping();
        }
        else if (HeroEditor.Instance.inPartSubedit && !ShapeExplorer.Instance.rootObject.activeInHierarchy)
        {
            HeroEditor.Instance.CustomPartBackButtonPressed();
        }
        else if (LevelUpStinger.Instance.rootObject.activeInHierarchy)
        {
            LevelUpStinger.Instance.Close();
        }
        else if (MeshImporter.Instance != null && MeshImporter.Instance.panel.activeInHierarchy)
        {
            MeshImporter.Instance.CloseMeshImporter();
        }
        else if (HomeMenu.Instance.OnRootPanel())
        {
            // Already on share / challenge / avatar root, so don't do anything
        }
        else if (DesignManager.Instance.currentModule == EnuDesignType.Competition && DesignManager.Instance.selectedGalleryItemRoot.activeSelf)
        {
            // They are in competition gallery item view
            ReferenceManagerStart.Instance.homePageCamera.enabled = false;
            // Turns off the home page camera, its UICamera and its game object, and shows the zone
            // panel, before the gallery item is hidden.
            ReferenceManagerStart.Instance.homePageCamera.GetComponent<UICamera>().enabled = false;
            ReferenceManagerStart.Instance.homePageCamera.gameObject.SetActive(false);
            ReferenceManagerStart.Instance.zoneUiPanel.SetActive(true);

            DesignManager.Instance.HideSelectedGalleryItem(true, false, false);
        }
        else if (DesignManager.Instance.currentModule == EnuDesignType.Competition && ReferenceManagerStart.Instance.competitionTermsAndConditionsPanel.activeSelf)
        {
            // They are in competition terms and conditions
            ReferenceManagerStart.Instance.competitionTermsAndConditionsPanel.SetActive(false);
        }
        else if (!UserSettings.Instance.profileMasterPanel.activeSelf || ChallengeManager.Instance.rootObject.activeInHierarchy)
        {
            if (ChallengeManager.Instance.rootObject.activeInHierarchy)
            {
                // They are on the challenge screen (could be via polaroid or via challenge tab)
                if (UserSettings.Instance.profileMasterPanel.activeSelf)
                {
                    // They are on the profile page of challenge screen, so go back to the challenge screen
                    UserSettings.Instance.currentPageShowing = UserSettings.EnuSettingsPage.None;

                    // Restores the challenge screen's first child, its camera and its UICamera
                    // before the profile panel is hidden, then selects the challenge tab without
                    // firing it.
                    ChallengeManager.Instance.rootObject.transform.GetChild(0).gameObject.SetActive(true); // ChallengeScreen found in design manager #Gamify
                    ChallengeManager.Instance.rootObject.GetComponent<Camera>().enabled = true;
                    ChallengeManager.Instance.rootObject.GetComponent<UICamera>().enabled = true;
                    UserSettings.Instance.HideMasterPanel();
                    HomeMenu.Instance.SilentlySelectTab(HomeMenu.Instance.challengeTab);
                }
                else
                {
                    // Leaving the challenge screen also resets cameThroughChallenge and the
                    // current module, so later back presses do not return to it.
                    ChallengeManager.Instance.HideChallengeScreen();
                    ChallengeManager.Instance.cameThroughChallenge = false;
                    DesignManager.Instance.currentModule = EnuDesignType.NoModule;
                }
            }
            else if (loginStep1.activeInHierarchy && createNewUserPanel.activeInHierarchy)
            {
                OnBackToLoginButtonPressed();
            }
            else if (loginStep1_5.activeInHierarchy)
            {
                // Going back to step 1 clears the typed password and updates the profile button.
                loginStep1.SetActive(true);
                passwordStep1Input[visibleIdx].value = "";
                loginStep1_5.SetActive(false);
                UserSettings.Instance.UpdateProfileButton(false, false, false);
            }
            else if (!loginStep3a.activeInHierarchy)
            {
                if (ShapeExplorer.Instance.rootObject.activeInHierarchy)
                {
                    // The card list goes back to its sort view unless it was opened directly on a
                    // card, in which case the whole explorer closes.
                    if (ShapeExplorer.Instance.cardsPanel.activeSelf && !ShapeExplorer.Instance.openedOnCard)
                    {
                        ShapeExplorer.Instance.BackToSelectedSortButton();
                    }
                    else
                    {
                        ShapeExplorer.Instance.Close();
                    }
                }
                else if (ReferenceManagerSplash.Instance.infoPanel && ReferenceManagerSplash.Instance.infoPanel.activeSelf)
                {
                    ReferenceManagerSplash.Instance.infoPanel.SetActive(false);
                }
                else if (ReferenceManagerStart.Instance != null && ReferenceManagerStart.Instance.webView != null && ReferenceManagerStart.Instance.webView.visible)
                {
                    // After hiding the web view, the next screen depends on the current module,
                    // the login state and whether a checkpoint is active.
                    UserSettings.Instance.HideWebView(SocialManager.IsLoggedIn);

                    if (DesignManager.Instance.currentModule == EnuDesignType.Curator)
                    {
                        // User came from the URL to choose the "customise the boring box" option
                        DesignManager.Instance.selectedGalleryItemRoot.SetActive(true);
                    }
                    else if (!SocialManager.IsLoggedIn)
                    {
                        ReferenceManagerSplash.Instance.editorHero.gameObject.SetActive(false);
                        loginOrNewPanel.SetActive(false);
                        loginUserPanel.SetActive(true);
                    }
                    else if (!ChallengeManager.CheckpointActive)
                    {
                        if (UserSettings.Instance.settingsSettings.activeSelf)
                        {
                            UserSettings.Instance.linkToGoogleLoading.SetActive(false);
                            UserSettings.Instance.linkToGoogleButton.SetActive(true);
                            HomeMenu.Instance.topBar.SetActive(true);
                            ReferenceManagerSplash.Instance.editorHero.gameObject.SetActive(true);
                        }
						else if(UserSettings.Instance.profileMasterPanel.activeSelf)
						{
							backButton.SetActive(true);
						}
                    }
                }
                else
                {
                    if (Competition.Instance != null && Competition.Instance.zonePanel.activeSelf)
                    {
                        HomeMenu.Instance.ChallengeTabSelected();
                    }
                    else if (SelectedGalleryItem.Instance != null && DesignManager.Instance.selectedGalleryItemRoot.activeSelf)
                    {
                        // The polaroid flag is read before the item is hidden, and it is cleared
                        // only in its own branch below.
                        bool wasFromChallengePolaroid = SelectedGalleryItem.Instance.fromChallengePolaroid;

                        DesignManager.Instance.HideSelectedGalleryItem(false, false, false);

                        bool isMyDesigns = false;

                        // The back button stays visible only when the editor is enabled with a
                        // Hero design loaded.
                        if (ShapeManager.Instance.isEditorEnabled && ShapeManager.Instance.GetDesign() != null)
                            isMyDesigns = ShapeManager.Instance.GetDesign().designType == EnuDesignType.Hero;

                        backButton.SetActive(isMyDesigns);

                        // Coming from a notification, the flag is cleared, the home cameras are
                        // turned off and the profile panel is hidden. The challenge tab opens only
                        // if the world is available to the user.
                        if (NotificationsManager.Instance.cameThroughNotification)
                        {
                            NotificationsManager.Instance.cameThroughNotification = false;
                            EventManager.EnableHomeScreenCameras(false, false, false, false);
                            UserSettings.Instance.HideMasterPanel();

                            if (SocialManager.Instance.worldAvailableForUser)
                            {
                                HomeMenu.Instance.ChallengeTabSelected();
                            }
                        }
                        else
                        {
                            if (wasFromChallengePolaroid)
                            {
                                SelectedGalleryItem.Instance.fromChallengePolaroid = false;
                                ChallengeManager.Instance.ShowChallengeScreen(false);
                            }
                            else if (SelectedGalleryItem.Instance.fromUserChallenge)
                            {
                                SelectedGalleryItem.Instance.fromUserChallenge = false;
                                HomeMenu.Instance.SilentlySelectTab(HomeMenu.Instance.challengeTab);
                                ChallengeManager.Instance.ShowChallengeScreen(false);
                            }
                            else if (DesignManager.Instance.currentGallery == null)
                            {
                                // They came from a search
                                Search.Instance.OnSubmit(Search.Instance.searchInput.value, "");
                            }
                            else
                            {
                                // The My Designs tab also needs the UI bars camera, its UICamera
                                // and its game object turned on.
                                bool isDesignsTabSelected = DesignManager.Instance.currentGallery == DesignManager.Instance.buttonMyDesigns;

                                EventManager.EnableHomeScreenCameras(true, isDesignsTabSelected, true);

                                if (isDesignsTabSelected)
                                {
                                    ReferenceManagerStart.Instance.uiBarsHomeScreenCamera.enabled = true;
                                    ReferenceManagerStart.Instance.uiBarsHomeScreenCamera.GetComponent<UICamera>().enabled = true;
                                    ReferenceManagerStart.Instance.uiBarsHomeScreenCamera.gameObject.SetActive(true);
                                }
                            }
                        }
                    }
                    else if (!UserSettings.Instance.profileMasterPanel.activeInHierarchy)
                    {
                        // Inside the editor, checks in order: painting or part sub-edit, the mesh
                        // title panel, the home page camera, then a running game, completion or
                        // capture, boolean mode, and finally leaving the editor.
                        if (ShapeManager.Instance != null && ShapeManager.Instance.isEditorEnabled)
                        {
                            if (HeroEditor.Instance._painting || HeroEditor.Instance.inPartSubedit)
                            {
                                HeroEditor.Instance.CustomPartBackButtonPressed();
                            }
                            else if (HeroEditor.Instance.meshTitlePanel.activeSelf)
                            {
                                HeroEditor.Instance.CompleteNewPart();
                            }
                            else if (ReferenceManagerStart.Instance.homePageCamera.enabled)
                            {
                                // Swaps the home cameras for the editor cameras and restores the
                                // cube controller, the lighting and the hero panel.
                                EventManager.EnableHomeScreenCameras(false, false, false, false);
                                EventManager.EnableEditorCameras(true);
                                ReferenceManagerSplash.Instance.cameraCubeController.SetActive(true);
                                ReferenceManagerEditor.Instance.directionalLighting.SetActive(true);
                                ReferenceManagerStart.Instance.heroPanel.SetActive(true);
                                HeroEditor.Instance.ReselectSelectedSlot();
                            }
                            else
                            {
                                // A game in play is set to inactive first, then the code goes on
                                // to the checks below.
                                if (GameMaker.Instance.gameState == GameState.Playing)
                                {
                                    GameMaker.Instance.SetState(GameState.Inactive);
                                }

                                // An open completion panel or a capture in progress ends the
                                // completion process instead of leaving the editor.
                                if (CompleteStepsHandler.Instance.completeMasterPanel.activeSelf || ReferenceManagerSplash.Instance.movieBase.GetComponent<RenderHeads.Media.AVProMovieCapture.CaptureBase>().IsCapturing())
                                {
                                    DesignManager.Instance.EndCompleteDesignProcess(true);
                                }
                                else
                                {
                                    if (ShapeManager.Instance.booleanMode != ModifierType.Operation_None)
                                    {
                                        ShapeManager.Instance.CancelBoolean();
                                    }
                                    else if (!CompleteStepsHandler.Instance.completeMasterPanel.activeInHierarchy)
                                    {
                                        DesignManager.Instance.LeaveEditor();
                                        // The design is checked after LeaveEditor, and the event
                                        // is logged only if one is still returned, as the module
                                        // name plus ":Button:Back".
                                        if (ShapeManager.Instance.GetDesign() != null)
                                        {
                                            AnalyticsManager.Instance.LogEvent(ShapeManager.Instance.GetFriendlyModuleName(ShapeManager.Instance.GetDesign().designType) + ":Button:Back");
                                        }
                                    }
                                }
                            }
                        }
                        else if (ReferenceManagerStart.Instance.homePageCamera.enabled)
                        {
                            // User is on one of the homepage sections - so they will be taken back to the share/create/challenge section items

                            if (DesignManager.Instance.currentModule == EnuDesignType.Competition)
                            {
                                // Return them to the gallery zone (splash camera)
                                Competition.Instance.browsingCompetitionEntries = false;
                                Competition.Instance.DisplayCompetitionZone(true, false, true, false);
                            }
                            else if (ChallengeManager.Instance.cameThroughChallenge)
                            {
                                ChallengeManager.Instance.ShowChallengeScreen(false);
                            }
                            else if (ReferenceManagerStart.Instance.challengeGallerySection.activeSelf)
                            {
                                // They came back from the challenge gallery
                                HomeMenu.Instance.ChallengeTabSelected();
                            }

                            EventManager.EnableHomeScreenCameras(false, false, false, false);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Replaces every character below 32 or from 127 up with a space. Replace swaps every copy of
    /// that character, and the length never changes, so the index stays valid. For example, an
    /// emoji is two UTF-16 chars that are both 127 or above, so "Ann" plus an emoji becomes "Ann"
    /// plus two spaces.
    /// </summary>
    public void OnInputUsernameTextChanged()
    {
        for (int i = 0; i < newUsernameStep1[visibleIdx].value.Length; i++)
        {
            // Bit of a hack to catch and remove emoji's and also to prevent an exception when typing too fast, and the DLL font fallback is in the wrong font state
            if (newUsernameStep1[visibleIdx].value[i] < 32 || newUsernameStep1[visibleIdx].value[i] >= 127)
                newUsernameStep1[visibleIdx].value = newUsernameStep1[visibleIdx].value.Replace(newUsernameStep1[visibleIdx].value[i], ' ');
        }

        // Only a suggested username resets the submit button. The change is logged only while the
        // field is active in the hierarchy.
        if (_usernameSuggested)
        {
            ResetSubmitUsernameButton();

            if (newUsernameStep1[visibleIdx].gameObject.activeInHierarchy)
            {
                AnalyticsManager.Instance.LogEvent("User:Login:ChangedSuggestedUsername");
            }
        }
    }
}
