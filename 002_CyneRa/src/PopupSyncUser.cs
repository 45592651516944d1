using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;
using SmartLocalization;

/* PopupSyncUser.cs
 * 
 * This is the popup that comes when the user makes ther first Shape, dummy account. It gives them 
 * the opportunity to sync via erasing everything local and logging in, or by making a new account 
 * 
*/

public class PopupSyncUser : MonoBehaviour
{
	private List<DesignInfo> _heroes = new List<DesignInfo>();
	private int _selectedHeroIdx = -1;
	private string _originalUsername = "";
	private string _teacherPasswordOverride = "";

	// Panels
	public GameObject overlay;
	public GameObject loadingPanel;
	public GameObject doYouHaveAccountPanel;
	public GameObject loginToUserPanel;
    public GameObject loginToUAEPanel;
    public GameObject successPanel;
	public GameObject multiHeroPanel;
	public GameObject cancelButton;

	// Sync status
	public UILabel syncLabel;

	// Success view
	public UILabel successLabel;

	// Login to user account view
	public UIInput usernameInput;
	public UIInput passwordInput;
	public GameObject loginErrorObject;
	public UILabel loginErrorLabel;

	// Suggest new name view
	public GameObject nameTakenPanel;
	public UILabel nameTakenHeaderLabel;
	public UILabel nameTakenLabel;
	public UIInput nameTakenInput;
	public GameObject nameTakenLoading;
	public GameObject nameTakenError;
	
	// Multiple heroes view
	public Transform[] heroParents;
	public UISprite[] heroSelectBorders;
	public Hero[] heroes;

	// Error view
	public GameObject errorPanel;

	// Enter password view
	public GameObject enterPasswordPanel;
	public UILabel enterPasswordEmailLabel;
	public UIInput enterPasswordInput;
	public GameObject enterPasswordLoadingIndicator;
	public GameObject enterPasswordError;

	// Helper flags for error handling
	bool _creating = false;
	bool _isTeacher = false;
	bool _cameFromEnterPassword = false;

	void Awake()
	{
		// If we're logging in through the regional education portal, don't test any offline credentials
		if(SocialManager.Instance.activeRegion == EnuRegion.UAE || SocialManager.Instance.activeRegion == EnuRegion.UAEStaging)
		{
			loginToUAEPanel.SetActive(true);
			loadingPanel.SetActive(false);
		}
		else
		{	
			// If there is already a valid user ID, we're doing a second popup sync, so don't do this again
			if(SocialManager.Instance.m_nUserID < 0)
			{
				InitialTestOfflineCredentials();
			}
			else
			{
				Debug.Log("we've already done this... ");
			}
		}
    }

	void InitialTestOfflineCredentials()
	{
		/* Start the login process. This is called when a user has signed in at least once, and then does one more game where one shape or the next causes the popup to happen. 
		 * From here on, we can assume that there is an entry for this game & user in the SQLite database. It's not important whether they logged in with an email (and we have a valid, legit userid and an email)
		 * or if they've just got a first name (and we've made them a dummy account.)
		 * Either way, we can say the user is local, and as if we had registered already... next step: Do they have an account on this tablet or now?
		 * Do they have an existing account? 
		 * */ 
		SocialManager.Instance.TestOfflineCredentials(SocialManager.Instance.m_sUsername, SocialManager.Instance.m_sPassword, LoginManager.Instance.passwordInputText, false, HandleSocialEvents.Instance.gameObject);
		loadingPanel.SetActive(true);
	}

	public void TestOfflineCredentialsReply(bool matchingCredentials, bool startSync, string teacherExistingUsername = "") 
	{
		if(matchingCredentials)
		{
			Debug.Log("credentials match... auto starting sync");
			PlayerPrefs.SetInt("SyncingUserId", SocialManager.Instance.m_nUserID);
			PlayerPrefs.SetString("SyncPasswordHash", SocialManager.Instance.m_sPassword);
			syncLabel.text = LanguageManager.Instance.GetTextValue("PopupSyncSyncing"); 
			cancelButton.SetActive(false);
			SocialManager.Instance.syncInProgress = true;
			// Store the state vars for error handling
			this._creating = false;
			SocialManager.Instance.LoginUser(SocialManager.Instance.m_sUsername, LoginManager.Instance.gameObject, null, "", "", true);
		}
		else if(teacherExistingUsername != "")
		{
			this.usernameInput.value = teacherExistingUsername;
            Encoding encoding = Encoding.UTF8;
            this.passwordInput.value = encoding.GetString(Convert.FromBase64String(SocialManager.Instance.localUserInfo.secret));

            this.SubmitSyncCredentials();
		}
		else
		{
			Debug.Log("credentials don't match...");
			loadingPanel.SetActive(false);
			doYouHaveAccountPanel.SetActive(true);
			if(startSync)
			{
				Debug.Log ("tried to login for sync but failed");
			}
		}
	}

	public void ShowTeacherEnterPassword()
	{
		iTween.Stop(enterPasswordError);
		enterPasswordError.SetActive(false);
		enterPasswordEmailLabel.text = LanguageManager.Instance.GetTextValue("PopupSyncEnterPasswordEmail").Replace("<arg>", SocialManager.Instance.m_sUsername);
		enterPasswordInput.value = string.Empty;
		loadingPanel.SetActive(false);
		enterPasswordLoadingIndicator.SetActive(false);
		enterPasswordPanel.SetActive(true);

		_cameFromEnterPassword = true;
	}

	public void EnterPasswordUseDifferentAccountPressed()
	{
		enterPasswordPanel.SetActive(false);
		loginToUserPanel.SetActive(true);
	}

	public void EnterPasswordSubmit()
	{
		string password = enterPasswordInput.value.Trim();
		
		// Call teacher login
		SocialManager.Instance.TestOfflineCredentials(SocialManager.Instance.m_sUsername, SocialManager.Instance.m_sPassword, password, false, HandleSocialEvents.Instance.gameObject);
		enterPasswordLoadingIndicator.SetActive(true);
		enterPasswordError.SetActive(false);
	}

	public void EnterPasswordIncorrectPassword()
	{
		enterPasswordLoadingIndicator.SetActive(false);
		iTween.Stop(enterPasswordError);
		enterPasswordError.transform.localScale = Vector3.zero;
		enterPasswordError.SetActive(true);
		iTween.ScaleTo(enterPasswordError, iTween.Hash("scale", Vector3.one, "time", 0.5f, "easetype", "easeOutBounce"));
	}

	public void TeacherWithNoUserAccount(string suggestedUsername, string teacherEmail)
	{
		// The password comes from the panel that asked the server
		this._teacherPasswordOverride = (enterPasswordPanel.activeSelf ? this.enterPasswordInput : this.passwordInput).value.Trim();
		enterPasswordPanel.SetActive(false);
		loadingPanel.SetActive(false);
		nameTakenHeaderLabel.color = Colours.Instance.turquoise;
		nameTakenHeaderLabel.text = LanguageManager.Instance.GetTextValue("NewToHeroesHello");
		nameTakenLabel.text = LanguageManager.Instance.GetTextValue("PopupSyncCanICallYou").Replace("<arg>", suggestedUsername);
		nameTakenInput.value = suggestedUsername;
		nameTakenPanel.SetActive(true);
		_isTeacher = true;
		
        
		// Take a copy of these just in case
		SocialManager.Instance.teacherEmail = teacherEmail;
	}

	public void HaveAccountButtonPressed()
	{
        // If they've selected they have an account...show the login panel
		doYouHaveAccountPanel.SetActive(false);
		loginToUserPanel.SetActive(true);
	}

	public void DontHaveAccountButtonPressed()
	{
		doYouHaveAccountPanel.SetActive(false);
		if(SocialManager.IsEmail(SocialManager.Instance.m_sUsername))
		{
			// Anonymous username errored because it's already an email - force a new username suggestion
			nameTakenHeaderLabel.color = Colours.Instance.turquoise;
			nameTakenHeaderLabel.text = LanguageManager.Instance.GetTextValue("PopupSyncInputUsername");
			nameTakenLabel.text = LanguageManager.Instance.GetTextValue("PopupSyncNoEmail");
			nameTakenInput.value = string.Empty;
			nameTakenPanel.SetActive(true);
		}
		else
		{
			CreateNewUser(SocialManager.Instance.m_sUsername);
		}
	}

	public void BackFromLoginToUserPressed()
	{
		loginToUserPanel.SetActive(false);

		if (_cameFromEnterPassword)
		{
			enterPasswordPanel.SetActive(true);
		}
		else
		{
			doYouHaveAccountPanel.SetActive(true);
		}
	}

    public void SubmitSyncCredentials()
	{
		// Get username from input
		string popupUsername = usernameInput.value.Trim();
		if(popupUsername != string.Empty)
		{
			string passwordInputText = passwordInput.value.Trim();
            var popupPasswordHash = "";
			// If the popup password is empty, assume it's actually password1
			if(passwordInputText == string.Empty)
			{
				popupPasswordHash = SocialManager.Instance.GetMd5Hash(PlayerPrefs.GetString("DefaultHumanPassword"));
			}
			
			else
			{
                // Most of the time the popup password will be filled in, whether it's manual login or 
                // the password provided by admin on the domain, in which case we save that instead
                // of password 1
                popupPasswordHash = SocialManager.Instance.GetMd5Hash(passwordInputText);
            }
			
            
            // Save the ID of the user we are going to sync with - we will check it later
            PlayerPrefs.SetInt("SyncingUserId", SocialManager.Instance.m_nUserID);
            PlayerPrefs.SetString("SyncPasswordHash", popupPasswordHash);
			
			syncLabel.text = LanguageManager.Instance.GetTextValue("PopupSyncSyncing");
			loginToUserPanel.SetActive(false);
			loadingPanel.SetActive(true);
			cancelButton.SetActive(false);
			SocialManager.Instance.syncInProgress = true;
			// Store the state vars for error handling
			this._creating = false;
			string popupPassword = passwordInputText;
			SocialManager.Instance.LoginUser(popupUsername, LoginManager.Instance.gameObject, null, popupPassword, popupPasswordHash, false);
		}
	}

    public void LoginWithBELVOLINPressed()
    {
        overlay.SetActive(false);
        DesignManager.Instance.ShowLoadingIndicator(false);
        SocialManager.Instance.syncInProgress = true;
        loginToUAEPanel.SetActive(false);
        LoginManager.Instance.LoginWithUAEMOE();
    }

    public void CreateNewUser(string username)
	{
        
		// Save the ID of the user we are going to sync with - we will check it later
		PlayerPrefs.SetInt("SyncingUserId", SocialManager.Instance.m_nUserID);
		// Save the password we will use to sync
        if (!string.IsNullOrEmpty(this._teacherPasswordOverride))
        {
            PlayerPrefs.SetString("SyncPasswordHash", SocialManager.Instance.GetMd5Hash(this._teacherPasswordOverride));
        }
        else
        {
            PlayerPrefs.SetString("SyncPasswordHash", SocialManager.Instance.m_sPassword);
        }
        
        // Save the username we are syncing to, just in case we fail
        PlayerPrefs.SetString("SyncUsername", username);
		
        syncLabel.text = LanguageManager.Instance.GetTextValue("PopupSyncSyncing");
        doYouHaveAccountPanel.SetActive(false);
		loadingPanel.SetActive(true);
		SocialManager.Instance.syncInProgress = true;
		// We will be creating a new user - save the state in case we get an error
		this._creating = true;
		// Just in case, store the original username in case it gets changed by the randomise process
		this._originalUsername = SocialManager.Instance.m_sUsername;
		// Use the password typed in the overrides box if there's one there, otherwise make one from the 
		// one we made when we made the local account
		Encoding encoding = Encoding.UTF8;
        var password = string.Empty;
        if (this._teacherPasswordOverride != string.Empty)
        {
            password = this._teacherPasswordOverride;
        }
        else
        {
            password = encoding.GetString(Convert.FromBase64String(SocialManager.Instance.localUserInfo.secret));
        }
        
        
        SocialManager.Instance.CreateAccountWithUsername(username, password, LoginManager.Instance.gameObject);
	}

	public void LoginUserResponse(bool success, int failReason = -1, string requestedUsername = "", string suggestedUsername = "")
	{
		if(success)
		{
			// If logging in or creating is successful, proceed with the syncing process
			// Assume the local password to be the one used right now in PlayerPrefs
			Debug.Log("user is logged in... start the sync process");
			SocialManager.Instance.m_sPassword = PlayerPrefs.GetString("SyncPasswordHash");
			PlayerPrefs.SetString("PasswordHash", SocialManager.Instance.m_sPassword);
			// This moves the old user's data to be saved AFTER the current user file so it could be accidentally resaved with a new user ID,
			// save into the correct user file before this is run
			MakerAssets.Instance.MoveCurrentDataToNewUser();
			
            // Get our ID - this is now the SERVER ID and the userId we need to sync local to server homies with.
            // We have had to save it for error handling reasons so get it from prefs
            var newUserId = PlayerPrefs.GetInt("SyncingUserId");
			SocialManager.Instance.m_bIsConnectedToInternet = true;
            HandleSocialEvents.Instance.OnLoggedIn(false, false, newUserId);

		}
		else
		{
			loadingPanel.SetActive(false);
			if(this._creating)
			{
				if(failReason == (int)MakerAssets.EnuMakeAccountResult.ResultUsernameTaken)
				{
					// We're creating an account and the suggested username was taken...
					nameTakenLoading.SetActive(false);
					nameTakenLabel.text = LanguageManager.Instance.GetTextValue("PopupSyncDoYouLike").Replace("<arg>", requestedUsername);
					nameTakenInput.value = suggestedUsername;
					nameTakenHeaderLabel.text = LanguageManager.Instance.GetTextValue("PopupTitleStlDownload");
					nameTakenPanel.SetActive(true);
				}
			}
			else
			{
				// We are trying to login
				// 'Normal' username/password login
				if(failReason == (int)MakerAssets.EnuMakeAccountResult.ResultValidationFail)
				{
					loginErrorLabel.text = LanguageManager.Instance.GetTextValue("PopupSyncPasswordWrong");
				}
				
				// Entered username/password but the user isn't there (at all)
				else if(failReason == (int)MakerAssets.EnuMakeAccountResult.ResultFail)
				{
					loginErrorLabel.text = LanguageManager.Instance.GetTextValue("MMUserNotFound");
				}
				// we were trying to log in, but the username was wrong! give them a suggestion, if it's not an email
				else if(failReason == (int)MakerAssets.EnuMakeAccountResult.ResultUsernameWrongWithSuggestion)
				{
					if(!SocialManager.IsEmail(SocialManager.Instance.m_sUsername))
					{
						// Bypass asking them to input a new username, just grab the suggested ane submit it
						loadingPanel.SetActive(true);
						nameTakenInput.value = SocialManager.Instance.m_sUsername;
						this._teacherPasswordOverride = passwordInput.value.Trim();
						SubmitNewUsername();
						return;
					}
					else
					{
						// Force them to input a username and don't go via the rubbish whoops username to make a new user
						nameTakenHeaderLabel.color = Colours.Instance.turquoise;
						nameTakenHeaderLabel.text = LanguageManager.Instance.GetTextValue("PopupSyncInputUsername");
						nameTakenLabel.text = LanguageManager.Instance.GetTextValue("PopupSyncNoEmail");
						nameTakenInput.value = suggestedUsername;
						nameTakenPanel.SetActive(true);
						this._teacherPasswordOverride = passwordInput.value.Trim();
						// no error
						return;
					}
				}
				// Error message
				iTween.Stop(loginErrorObject);
				loginErrorObject.transform.localScale = Vector3.zero;
				loginToUserPanel.SetActive(true);
				loginErrorObject.SetActive(true);
				iTween.ScaleTo(loginErrorObject, iTween.Hash("scale", Vector3.one, "time", 0.5f, "easetype", "easeOutBounce"));
			}
			cancelButton.SetActive(true);
		}
	}

	public void RandomiseName()
	{
		if(SocialManager.Instance.m_bIsConnectedToInternet)
		{
			nameTakenLoading.SetActive(true);
			SocialManager.Instance.GetRandomUsername(this._originalUsername, LoginManager.Instance.gameObject);
		}
	}

	public void SetRandomisedName(string randomUsername)
	{
		nameTakenLoading.SetActive(false);
		nameTakenInput.value = randomUsername;
	}

	// Client (child) submits new username
	public void SubmitNewUsername()
	{
		// The suggested username will have been filled in in the server response
		string usernameInputText = nameTakenInput.value.Trim();
		
		if(usernameInputText.Length > 80)
		{
			usernameInputText = usernameInputText.Substring(0, 80);
		}
		
		if(usernameInputText.Length > 0)
		{
			iTween.Stop(nameTakenError);
			nameTakenError.SetActive(false);
			
			// Null and empty are dealth with, this restricts us to at least 1 character - check it's not an email and force them 
			// to come up with a name
			if(SocialManager.IsEmail(usernameInputText))
			{
				iTween.Stop(nameTakenError);
				nameTakenError.transform.localScale = Vector3.zero;
				nameTakenError.SetActive(true);
				iTween.ScaleTo(nameTakenError, iTween.Hash("scale", Vector3.one, "time", 0.5f, "easetype", "easeOutBounce"));
			}
			else
			{
				nameTakenPanel.SetActive(false);
				loadingPanel.SetActive(true);
				CreateNewUser(usernameInputText);
			}
		}
	}

	public void GotOwnedDesignsAfterSync(bool ownedDesignsRetrieved)
	{
		StartCoroutine(GotOwnedDesignsAfterSyncCoroutine(ownedDesignsRetrieved));
	}

	public IEnumerator GotOwnedDesignsAfterSyncCoroutine(bool ownedDesignsRetrieved)
	{
		// See if we need to do hero selection
		HomeMenu.Instance.topBar.SetActive(true);
		ReferenceManagerSplash.Instance.editorHero.gameObject.SetActive(true);
		overlay.SetActive(true);
		DesignManager.Instance.HideLoadingIndicator();
		
		// Loop through heroes and find out how many, if any we have
		_heroes.Clear();
		
		var designs = DesignManager.Instance.ownedDesigns.Values;
		foreach (DesignInfo info in designs)
		{
			if (info.designType == EnuDesignType.Hero)
			{
				_heroes.Add(info);
			}
		}
		
		// Display if it's greater than 1 since they will always have at their 
		// least 1 hero created (to be safe) so if they have > 1, they dual synced
		if(_heroes.Count > 1)
		{
			// Showw hero selection, swap-out and sync and move on
			Debug.Log("detected multiple heroes... choose one");
			doYouHaveAccountPanel.SetActive(false);
			loadingPanel.SetActive(false);
			
			
			multiHeroPanel.SetActive(true);
			for(int i = 0; i < _heroes.Count && i < heroes.Length; i++)
			{
				// If we have the hero data already, apply it to the hero
				if(_heroes[i].heroData != null)
				{
					HeroEditor.Instance.LoadHeroDataOnHero(heroes[i], _heroes[i].heroData);
				}
				else
				{
					// Otherwwise preview it to make it appear on the hero
					yield return StartCoroutine(SocialManager.Instance.PreviewDesign(_heroes[i].globalUID, DateTime.MaxValue, HandleSocialEvents.Instance.gameObject));
					while(_heroes[i].heroData == null)
					{
                        yield return null;
					}
					HeroEditor.Instance.LoadHeroDataOnHero(heroes[i], _heroes[i].heroData);
				}
			}
		}
		else
		{
			// Otherwise sync and do other stuff.
			// Sync local to server if we have a new design locally 
			HandleSocialEvents.Instance.SyncLocalToServerDesign();
			// NEW: Auto save
			StartCoroutine(UserSettings.Instance.LoadHero(ownedDesignsRetrieved));
			SyncComplete();
		}
	}

	public void ChoseLeftHero()
	{
		ChooseHero(0);
	}

	public void ChoseRightHero()
	{
		ChooseHero(1);
	}

	void ChooseHero(int idx)
	{
		if(_selectedHeroIdx != idx)
		{
			if(_selectedHeroIdx != -1)
			{
				iTween.Stop(heroParents[_selectedHeroIdx].gameObject);
				iTween.ScaleTo(heroParents[_selectedHeroIdx].gameObject, iTween.Hash("scale", Vector3.one, "time", 0.5f, "easetype", "easeOutQuad"));
				heroSelectBorders[_selectedHeroIdx].color = new Color(0.8117647f, 0.827451f, 0.827451f);
			}
			iTween.Stop(heroParents[idx].gameObject);
			iTween.ScaleTo(heroParents[idx].gameObject, iTween.Hash("scale", Vector3.one * 1.5f, "time", 0.5f, "easetype", "easeOutQuad"));
			heroSelectBorders[idx].color = new Color(0.9490196f, 0.48235294f, 0.49019608f);
			_selectedHeroIdx = idx;
		}
	}

	public void HeroChoiceComplete()
	{
		if(_selectedHeroIdx == -1)
		{
			return;
		}
		int hiddenHeroIdx = _selectedHeroIdx == 0 ? 1 : 0;
		DesignManager.Instance.DeleteDesignConfirmation(true, _heroes[hiddenHeroIdx]);
		HandleSocialEvents.Instance.SyncLocalToServerDesign();
		
		// NEW: Auto save
		StartCoroutine(UserSettings.Instance.LoadHero(true));
		SyncComplete();
	}

	public void SyncComplete()
	{
		UserSettings.Instance.UpdateProfileButton();
        UserSettings.Instance.connectionIndicatorLabel.color = new Color(0, 170f / 255f, 12f / 255f);
        UserSettings.Instance.connectionIndicatorLabel.GetComponent<TweenColor>().enabled = false;
        UserSettings.Instance.connectionIndicatorLabel.text = LanguageManager.Instance.GetTextValue("ConnectionStatusConnected");

        // In the edge case that we were offline and logged in, yet came back online with no hero picture saved, this will now return false
        Texture2D heroTexture = UserSettings.Instance.GetHeroPicForCurrentUser();
		if (heroTexture)
		{
			UserSettings.Instance.heroTexture.mainTexture = heroTexture;
		}

		multiHeroPanel.SetActive(false);
		doYouHaveAccountPanel.SetActive(false);
		loadingPanel.SetActive(false);
		successLabel.text = LanguageManager.Instance.GetTextValue("PopupSyncUsernameIsNow").Replace("<arg>", SocialManager.Instance.m_sUsername);
		successPanel.SetActive(true);
		
		SocialManager.Instance.syncInProgress = false;
		LoginManager.Instance.HideLoadingIndicator();
	}

	public void ShowError()
	{
		// If the sync is actually complete then don't continue to show the user an error
		if (successPanel.activeSelf)
			return;
		
		loadingPanel.SetActive(false);
		doYouHaveAccountPanel.SetActive(false);
		nameTakenPanel.SetActive(false);
		loginToUserPanel.SetActive(false);
		multiHeroPanel.SetActive(false);
		errorPanel.SetActive(true);		
	}
}
