/*
 * Drives a popup for asking for, adding or changing a user's password, chosen by popupType. Start
 * prepares the inputs and registers them with UserSettings. SubmitPassword checks login,
 * connection, the current password and a non-empty new one, then swaps to the load panel and hands
 * the change to SocialManager with HandleSocialEvents as receiver.
 * HidePasswordInputLoadingIndicator is the matching completion step that shows either the done
 * panel or the content again. Errors in group login mark the input border red, and
 * OnPasswordChanged restores the colour cached in Start.
 */
using System.Collections;

using UnityEngine;

using SmartLocalization;


public class PopupUserPassword : MonoBehaviour {
	public enum PopupType{
		ASK,
		CHANGE,
		NEW,
	}

	public PopupType popupType;

	public GameObject popupRoot;
	public GameObject iconRoot;

	public GameObject contentPanel;
	public GameObject loadPanel;
	public GameObject donePanel;
	public GameObject tick;
	public GameObject showLine;
	public UIInput currentPasswordInput;
	public UILabel currentPasswordLabel;
	public UIInput newPasswordInput;
	public UISprite passwordUIInputBorder;
	public GameObject passwordSubmitButton;
	public GameObject CancelButton;
	public Color passwordUIInputBorderColor;
	LoadingIndicator passwordInputLoadingIndicator;

	/// <summary>
	/// Caches the border's starting colour so OnPasswordChanged can undo a red error mark.
	/// </summary>
	void Start(){
		if(passwordUIInputBorder != null){
			passwordUIInputBorderColor = passwordUIInputBorder.color;
		}

        newPasswordInput.onValidate = PasswordValidator;



        // A stored hash equal to the MD5 of either default password in PlayerPrefs counts as no
        // password set: the field shows a placeholder text and is disabled, so SubmitPassword
        // keeps "None set" as the current password.
        if (popupType != PopupType.NEW)
        {
            if (SocialManager.Instance.m_sPassword == SocialManager.Instance.GetMd5Hash(PlayerPrefs.GetString("DefaultHumanPassword")) || SocialManager.Instance.m_sPassword == SocialManager.Instance.GetMd5Hash(PlayerPrefs.GetString("DefaultUserPassword")))
            {

                if (LanguageManager.Instance != null)
                {

                    currentPasswordInput.value = LanguageManager.Instance.GetTextValue("SettingsPanel22");

                }
                else
                {
                    currentPasswordInput.value = "None set";
                }

                currentPasswordInput.gameObject.SetActive(true);
                currentPasswordInput.enabled = false;
            }
            else if (currentPasswordInput)
            {
                currentPasswordInput.value = "";
                currentPasswordInput.enabled = true;
                currentPasswordInput.gameObject.SetActive(true);
                currentPasswordLabel.enabled = true;

            }
        }

        CancelButton.SetActive(true);
        passwordSubmitButton.SetActive(true);

        newPasswordInput.value = "";

        // UserSettings keeps its own references to both inputs from here on.
        UserSettings.Instance.newPasswordInput = newPasswordInput;
        UserSettings.Instance.currentPasswordInput = currentPasswordInput;

    }

	/// <summary>
	/// For ASK the input is handed to LoginManager and none of the checks below run.
	/// </summary>
	public void SubmitPassword(){
        if (popupType == PopupType.ASK)
        {
            LoginManager.Instance.OnSubmitStudentPassword(null);
            return;
        }

        if (!SocialManager.IsLoggedIn)
        {
            var _languageManager = LanguageManager.Instance;
            PopupManager.Instance.ShowInfoPopup(_languageManager.GetTextValue("PopupTitle76"), _languageManager.GetTextValue("PopupContent8"), _languageManager.GetTextValue("ButtonOk"));
            return;
        }

        if (!SocialManager.IsConnectedToInternet)
        {
            var _languageManager = LanguageManager.Instance;
            PopupManager.Instance.ShowInfoPopup(_languageManager.GetTextValue("PopupTitle76"), _languageManager.GetTextValue("ConnectionError"), _languageManager.GetTextValue("ButtonOk"));
            return;
        }


        // Stays "None set" when the current-password field is missing or disabled, which is the
        // default-password case set up in Start.
        string _currentPass = "None set";
        if (currentPasswordInput && currentPasswordInput.enabled)
        {
            _currentPass = currentPasswordInput.value;
        }
        string _newPass = newPasswordInput.value;

        if (popupType != PopupType.NEW)
        {
            // The three empty branches are the accepted cases: a default password with no
            // current-password entry, or a typed current password that matches; only a mismatch
            // stops the change.
            if (_currentPass == "None set" && SocialManager.Instance.ComparePassword(PlayerPrefs.GetString("DefaultHumanPassword")))
            {

            }
            else if (_currentPass == "None set" && SocialManager.Instance.ComparePassword(PlayerPrefs.GetString("DefaultUserPassword")))
            {

            }
            else if (SocialManager.Instance.ComparePassword(_currentPass)) {
                
            }
            else
            {
                // In group login the only error feedback is the red border, with no popup.
                if (SocialManager.Instance.m_bGroupLoginChosen && passwordUIInputBorder != null)
                {
                    passwordUIInputBorder.color = Color.red;
                    return;
                }
                var _languageManager = LanguageManager.Instance;
                PopupManager.Instance.ShowInfoPopup(_languageManager.GetTextValue("PopupTitle76"), _languageManager.GetTextValue("PopupContent62"), _languageManager.GetTextValue("ButtonOk"));
                return;
            }
        }


        // An empty new password is refused; the red border appears only in group login, otherwise
        // nothing is shown.
        if(_newPass.Length == 0)
        {

            if (SocialManager.Instance.m_bGroupLoginChosen)
            {

                if (passwordUIInputBorder != null)
                {
                    passwordUIInputBorder.color = Color.red;
                }
            }

            return;
        }

        // From here the content panel stays hidden until HidePasswordInputLoadingIndicator is
        // called with the result.
        UserSettings.Instance.isWaitingForServerResponse = true;
        contentPanel.SetActive(false);
        loadPanel.SetActive(true);

        AnalyticsManager.Instance.LogEvent("Profile:Settings:" + (popupType== PopupType.NEW?"AddPassword":"ChangePassword"));

        SocialManager.Instance.ChangePassword(_newPass, HandleSocialEvents.Instance.gameObject);
		
	}

	/// <summary>
	/// On failure the inputs are left as they are and the content panel is shown again.
	/// </summary>
	public void HidePasswordInputLoadingIndicator(bool hasSucceeded){
		if(passwordInputLoadingIndicator){
			passwordInputLoadingIndicator.DeleteMe();
			passwordInputLoadingIndicator = null;
		}

		// On success the inputs go back to the editable, cleared state of a user who now has a
		// password.
		if(hasSucceeded && currentPasswordInput){
			currentPasswordInput.value = "";
			currentPasswordInput.enabled = true;
			currentPasswordInput.gameObject.SetActive(true);
			newPasswordInput.value = "";
			currentPasswordLabel.enabled = true;
		}

		loadPanel.SetActive(false);
		if(hasSucceeded){
			donePanel.SetActive(true);
			iTween.ScaleTo(tick, iTween.Hash("scale", Vector3.one, "time", 0.5f, "easetype", "easeOutBack"));
		} else {
			contentPanel.SetActive(true);
		}
	}

	public void OnPasswordChanged(){
		if(passwordUIInputBorder != null){
			passwordUIInputBorder.color = passwordUIInputBorderColor;
		}
	}

    /// <summary>
    /// Returns each character unchanged, so every character is accepted; it is used only to re-show
    /// both buttons on each keystroke.
    /// </summary>
    char PasswordValidator(string text, int charIndex, char ch)
    {
        CancelButton.SetActive(true);
        passwordSubmitButton.SetActive(true);
        return ch;
    }

	/// <summary>
	/// Runs as a coroutine: it does nothing unless started with StartCoroutine, then destroys the
	/// popup after 1.5 seconds.
	/// </summary>
	public IEnumerator DestroyPopup(){

		yield return new WaitForSeconds(1.5f);

		Destroy(gameObject);

	}


    public void ShowHidePasswordButtonPressed(UILabel label)
    {
        if (currentPasswordInput)
        {
            // Each press flips between Standard and Password, and UpdateLabel below redraws the
            // text in the new mode.
            currentPasswordInput.inputType = (currentPasswordInput.inputType == UIInput.InputType.Standard ? UIInput.InputType.Password : UIInput.InputType.Standard);
        }
        newPasswordInput.inputType = (newPasswordInput.inputType == UIInput.InputType.Standard ? UIInput.InputType.Password : UIInput.InputType.Standard);
        showLine.SetActive(!showLine.activeSelf);
        if (currentPasswordInput)
        {
            currentPasswordInput.UpdateLabel();
        }
        newPasswordInput.UpdateLabel();


    }
}
