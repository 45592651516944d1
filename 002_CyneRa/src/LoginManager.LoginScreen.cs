/*
 * Runs the login screen. ConfigureLoginScreen resets panels, cameras and inputs to the first login
 * step. ShowLoginScreen wraps it: it turns off auto-login and sets loginScreenShowRequested. In
 * group (mass) login, a grid of student entries is filled, and each entry's button calls
 * OnStudentSelected, which sends a login through SocialManager using either the group password or
 * a typed password hash. After login, the HideLoginScreen coroutine loads the editor scene if
 * needed, waits for the logo fade, hides the login UI and, when loginScreenShowRequested is set,
 * restores the editor or home screen. LogOut clears saved credentials and goes back to the login
 * screen or through SocialManager's logout.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using SmartLocalization;

public partial class LoginManager : MonoBehaviour {

	/// <summary>
	/// Destroys each child of the students grid. Unity's Destroy takes effect at the end of the
	/// frame, so the children still exist for the rest of the current frame.
	/// </summary>
	public void ClearStudentsGrid()
	{
		foreach(Transform t in studentsGrid.GetChildList())
			Destroy(t.gameObject);
	}

	/// <summary>
	/// Adds one student to a grid that is already filled. Unlike LoadGrid, it does not reset the
	/// scroll view.
	/// </summary>
	public void AddStudentToGrid(StudentDetails student)
	{
		GameObject newStudentDetails = (GameObject)Instantiate(studentDetailsPrefab);
		newStudentDetails.transform.parent = studentsGrid.transform;
		newStudentDetails.transform.localPosition = Vector3.zero;
		newStudentDetails.transform.localScale = Vector3.one;
		// The new entry's name gets a "0" prefix, and the loop below strips that prefix from every
		// other entry, so only the newest entry keeps it. For example, with "0amy" in the grid,
		// adding bob names the new entry "0bob" and renames "0amy" to "amy".
		newStudentDetails.name = "0" + student.userName;

		//Remove positioning indicator from all other students
		foreach(Transform t in studentsGrid.GetChildList())
		{
			if(t.gameObject != newStudentDetails && t.name.StartsWith("0"))
				t.name = t.name.Substring(1);
		}

		//Add onClick to details
		UIButton uIButtonID = newStudentDetails.GetComponentInChildren<UIButton>();
		UILabel lab = newStudentDetails.transform.Find("LabelName").GetComponent<UILabel>();
		// The delegate is bound to OnStudentSelected by name, and its first parameter is this
		// entry's name label. A click therefore logs in with that label's text as the username.
		EventDelegate eventDelegateOnStudentSelected = new EventDelegate(this, "OnStudentSelected");
		eventDelegateOnStudentSelected.parameters[0].value = lab;
		EventDelegate.Add(uIButtonID.onClick, eventDelegateOnStudentSelected);

		//set details about student
		newStudentDetails.GetComponent<StudentDetails>().SetDetails(student);

		// Enabling and repositioning the grid lays out the new child.
		studentsGrid.enabled = true;
		studentsGrid.Reposition();

		string className = classesPopup.value;
		// The count shown comes from SocialManager's student list, not from the number of children
		// in the grid.
		numStudentsLabel.text = SocialManager.Instance.studentDetailsList.Count().ToString();
	}

	/// <summary>
	/// Builds one entry per student, with no "0" prefix, then resets the scroll view so the list
	/// starts at its top. It adds to whatever children already exist, so the grid has to be cleared
	/// first to avoid duplicates.
	/// </summary>
	private void LoadGrid(List<StudentDetails> selectedStudents)
	{
		//Set the grid contents
		foreach(StudentDetails student in selectedStudents)
		{
			GameObject newStudentDetails = (GameObject)Instantiate(studentDetailsPrefab);
			newStudentDetails.transform.parent = studentsGrid.transform;
			newStudentDetails.transform.localPosition = Vector3.zero;
			newStudentDetails.transform.localScale = Vector3.one;
			newStudentDetails.name = student.userName;

			//Add onClick to details
			UIButton uIButtonID = newStudentDetails.GetComponentInChildren<UIButton>();
			UILabel lab = newStudentDetails.transform.Find("LabelName").GetComponent<UILabel>();
			EventDelegate eventDelegateOnStudentSelected = new EventDelegate(this, "OnStudentSelected");
			eventDelegateOnStudentSelected.parameters[0].value = lab;
			EventDelegate.Add(uIButtonID.onClick, eventDelegateOnStudentSelected);

			//set details about student
			newStudentDetails.GetComponent<StudentDetails>().SetDetails(student);
		}

		studentsGrid.enabled = true;
		studentsGrid.Reposition();
		// Expects the grid's parent to carry a UIScrollView. If it doesn't, GetComponent returns
		// null and this line throws.
		studentsGrid.transform.parent.GetComponent<UIScrollView>().ResetPosition();
	}

	public void OnCreateStudentUserButtonPressed()
	{
		// Keeps the created popup in popupCreateStudent.
		popupCreateStudent = PopupManager.CreatePopup(createStudentPopupPrefab);
	}

	/// <summary>
	/// Hashes the typed password with SocialManager's MD5 helper and stores it as the login
	/// password. It then calls OnStudentSelected again with userEnteredPassword true, so the group
	/// password does not overwrite the hash. selectedStudentName must already hold the label from
	/// an earlier selection.
	/// </summary>
	public void OnSubmitStudentPassword(GameObject go = null)
	{
		PopupUserPassword ppUP = popupPasswordAsk.GetComponent<PopupUserPassword>();
		SocialManager.Instance.m_sPassword = SocialManager.Instance.GetMd5Hash(ppUP.newPasswordInput.value);
		OnStudentSelected(selectedStudentName, true);
	}

	public void OnStudentSelected(UILabel usernameLabel, bool userEnteredPassword = false)
	{
		// Keeps the label so OnSubmitStudentPassword can retry the same student.
		selectedStudentName = usernameLabel;
		// With this flag set, LogOut leaves the saved password and auto-login settings untouched.
		SocialManager.Instance.m_bGroupLoginChosen = true;

		if (!userEnteredPassword)
			SocialManager.Instance.m_sPassword = SocialManager.Instance.m_sGroupPassword;

		// Sends the student's label text as the username, this GameObject as the receiver of the
		// reply, and the group username. The loading indicator stays until HideLoginScreen or
		// ConfigureLoginScreen hides it.
		SocialManager.Instance.LoginUser(usernameLabel.text, this.gameObject, SocialManager.Instance.m_sGroupUsername, "", "", true);
		ShowLoadingIndicator();
	}

	/// <summary>
	/// Stops the login timeout count. Only when the current popup was opened for one of the two
	/// login connection messages does it clear the popup data and remove that popup; any other
	/// popup stays open.
	/// </summary>
	private void HideSlowLoginWarning()
	{
		HandleSocialEvents.Instance.countingForLoginTimeout = false;
		if(PopupManager.Instance.currentPopupData == "SlowConnectionOnLogin" || PopupManager.Instance.currentPopupData == "ConnectionErrorInfoDuringLogin")
		{
			PopupManager.Instance.currentPopupData = "";
			if(PopupManager.Instance.CurrentPopup != null)
			{
				// The popup is deactivated first so it disappears at once, because Destroy only
				// completes at the end of the frame.
				PopupManager.Instance.CurrentPopup.gameObject.SetActive(false);
				Destroy(PopupManager.Instance.CurrentPopup.gameObject);
			}
		}
	}

    /// <summary>
    /// Coroutine run after a successful login. The order of steps matters: the editor scene must be
    /// loaded before any ShapeManager access below, and the logo fade is awaited before the login
    /// screen objects are switched off.
    /// </summary>
    public IEnumerator HideLoginScreen(bool showMakersIntro = false, bool newUser = false)    //Called after the user logs in.
    {            
        if(MakerAssets.showTimeStamps) Debug.LogWarning("Timestamp: "+new TimeSpan(DateTime.Now.Ticks - MakerAssets.ticksAtStart).TotalSeconds.ToString("N2")+" - LoginRegistrationManager->HideLoginScreen beginning");

		hasLoggedInThisSession = true;

		// A missing ShapeManager is taken to mean the editor scene is not loaded yet. The nested
		// LoadEditorScene coroutine runs on MakerAssets, and this one waits for it to finish.
		if(ShapeManager.Instance == null)
        {
            yield return MakerAssets.Instance.StartCoroutine(LoadEditorScene());
        }

        HideSlowLoginWarning();

		// Lights every loading dot not yet lit, from _loadingDotIndex to the end. For example,
		// with five dots and an index of 2, dots 2, 3 and 4 turn white. The frame yielded
		// afterwards lets the colours render before the 0.2 second pause.
		if(_loadingDotIndex<autoLoginLoadingDots.Length)
		{
			for(int i=_loadingDotIndex;i<autoLoginLoadingDots.Length;i++)
			{
				autoLoginLoadingDots[i].material.color = Color.white;
			}
			yield return null; //LATE UPDATE OTHERWISE SOME DOTS MAY NOT SHOW 
		}


		yield return new WaitForSeconds(0.2f);


		autoLoginDotLoadingParent.SetActive(false);
		autoLoginLabel.gameObject.SetActive(false);

        CloseLanguageIcon();

        // Enabling the tweeners starts the logo and main panel transitions that the loop below
        // waits on.
        if (makersLogoTweener != null)
            makersLogoTweener.enabled = true;

        if (mainPanelTweener != null)
			mainPanelTweener.enabled = true;

		if(ReferenceManagerSplash.Instance && ReferenceManagerSplash.Instance.poweredBySprite)
        {
            ReferenceManagerSplash.Instance.poweredBySprite.SetActive(true);
        }

		// Outside ImageMaker, waits frame by frame until the logo tweener has stopped and its
		// material alpha has reached 0. A null tweener skips the wait.
		if(!SocialManager.Instance.isImageMaker)
		{
			while (makersLogoTweener != null &&
			(makersLogoTweener.enabled || makersLogoTweener.gameObject.GetComponent<Renderer> ().sharedMaterial.color.a > 0))
			{
				yield return null;
			}
		}

        debugLabel.SetActive(false);

        // The student grid is cleared only if the mass login screen was showing.
        if (massLoginScreen.activeSelf)
        {
            ClearStudentsGrid();
        }
        massLoginScreen.SetActive(false);

		HideLoadingIndicator();

        ReferenceManagerSplash.Instance.loginScreenCamera.gameObject.SetActive(false);  
        // In ImageMaker the logo tween gets zero duration and home cameras give way to editor
        // cameras. The editor is also flagged as enabled, so the branch below takes its editor
        // path.
        if(SocialManager.Instance.isImageMaker)
        {
			if (makersLogoTweener != null)
			{
				makersLogoTweener.duration = 0;
				makersLogoTweener.enabled = true;
			}
            EventManager.EnableHomeScreenCameras(false, false, false, false);
            EventManager.EnableEditorCameras(true);
            ShapeManager.Instance.isEditorEnabled = true;
        }
            
        // The full restore runs only if ShowLoginScreen set this flag. The flag is cleared first
        // so a later call does not repeat the restore.
        if (loginScreenShowRequested)
        {
            loginScreenShowRequested = false;

            if (ShapeManager.Instance.isEditorEnabled)
            {
                //Re-enable correct 3d shapes panel if needed
                if (!SocialManager.Instance.isImageMaker)
                {
					// Restores the panel that ConfigureLoginScreen hid, chosen by design type.
					// Default, Shaper and ToyDesigner show the 3D shapes panel; Doodler shows the
					// models panel; no design shows neither.
					DesignInfo currentDesign = ShapeManager.Instance.GetDesign();
					if(currentDesign != null)
					{
						if(currentDesign.designType == EnuDesignType.Default || currentDesign.designType == EnuDesignType.Shaper)
						{
							if(ShapeManager.Instance.scrollViewShapes3DPanel)
								ShapeManager.Instance.scrollViewShapes3DPanel.SetActive(true);
						}
					}
					
                    if (currentDesign != null && currentDesign.designType == EnuDesignType.Doodler)
                    {
						if(ShapeManager.Instance.scrollViewModelsPanel)
							ShapeManager.Instance.scrollViewModelsPanel.SetActive(true);
                    }

                    if (currentDesign != null && currentDesign.designType == EnuDesignType.ToyDesigner)
                    {
                        ShapeManager.Instance.scrollViewShapes3DPanel.SetActive(true);
                    }

                    if (DesignManager.Instance.selectedGalleryItemRoot.activeSelf)
                    {
                        DesignManager.Instance.selectedGalleryItemRoot.SetActive(false);
                    }
                }

                EventManager.EnableEditorCameras(true);
            }
            else
            {
                // Outside the editor, the controller is switched off. The module is reset to
                // NoModule unless a selected gallery item is showing; in that case the home screen
                // cameras come back with only their first flag set.
                if (Controller.Instance != null) Controller.Instance.SetActive(false);
                
                if (!SocialManager.Instance.isImageMaker)
                {
                    if (SelectedGalleryItem.Instance == null || !DesignManager.Instance.selectedGalleryItemRoot.activeSelf)
                    {
                        DesignManager.Instance.currentModule = EnuDesignType.NoModule;
                    }
                    else
                    {
                        EventManager.EnableHomeScreenCameras(true, false, false, false);

                        if (DesignManager.Instance.selectedGalleryItemRoot.activeSelf)
                        {
                            DesignManager.Instance.selectedGalleryItemRoot.SetActive(true);
                        }
                    }
                }
            }

			// On low-memory devices, unused assets are released after the scene changes.
			if(PerfManager.Instance.IsLowMemoryDevice())
			{
				Resources.UnloadUnusedAssets ();
			}

            HideLoadingIndicator();
            ReferenceManagerSplash.Instance.loginScreenCamera.gameObject.SetActive(false);  

            if (ReferenceManagerSplash.Instance && ReferenceManagerSplash.Instance.poweredBySprite)
            {
                ReferenceManagerSplash.Instance.poweredBySprite.SetActive(true);
            }

            // Resets the login flow state. Background running is turned off except in ImageMaker
            // and in UI test mode.
            showSharePanelAfterLoggingIn = false;
            loginStep3a.SetActive(false);
            inLoginProcess = false ;

            if(!SocialManager.Instance.isImageMaker && !UITestRunner.testModeActive)
                Application.runInBackground = false;
		}

        // The first argument is true unless a user was being created.
        UserSettings.Instance.UpdateProfileButton(!creatingUser, true);

        if (!SocialManager.Instance.isImageMaker)
        {
            // The hero is reset only for an existing user while owned designs are still being
            // awaited.
            if (!newUser && HandleSocialEvents.Instance.isWaitingForOwnedDesigns == true)
            {
                HeroEditor.Instance.ResetHero();
            }

            //The contents of the challenge scroll view may have changed (may have new unlocked challenges)
            ChallengeManager.Instance.scrollView.resetPositionNow = true;

            //when a different user logs in insure they have not been to the world
            Onboarding.Instance.userHasBeenToWorld = false;

            // The new-user intro starts only for a new user and only while onboarding is active.
            if (newUser && Onboarding.Instance.onboardingActive)
            {
                Onboarding.Instance.phase = Onboarding.Phase.NewUserIntro;
                Onboarding.Instance.StartPhase();
            }

            TODOList.Instance.LoadOnboardingTasksForUser();
            

            //Show online-only UI elements
            if (SocialManager.Instance.m_bIsConnectedToInternet == true)
            {
                UserSettings.Instance.pointsFill.gameObject.SetActive(true);
                UserSettings.Instance.incomingPointsFill.gameObject.SetActive(true);
                HomeMenu.Instance.topBar.SetActive(true);
                HomeMenu.Instance.challengeTab.OnClick();
            }
            else
            {
                //Hide online-only UI elements
                UserSettings.Instance.pointsFill.gameObject.SetActive(false);
                UserSettings.Instance.incomingPointsFill.gameObject.SetActive(false);
                HomeMenu.Instance.topBar.SetActive(true);
                HomeMenu.Instance.challengeTab.OnClick();
            }

           
        }
        // In-app notifications are shown at the end for every build type, including ImageMaker.
        NotificationsManager.Instance.ShowInAppNotifications();
        
    }
	
	/// <summary>
	/// Adds startScene to the loaded scenes after the current frame ends. With a Pro license it
	/// loads asynchronously and yields each frame until the operation is done; otherwise it calls
	/// the synchronous loader.
	/// </summary>
	public IEnumerator LoadStartScene()
	{
		Debug.Log("LoadStartScene");
		yield return new WaitForEndOfFrame();
		if(Application.HasProLicense())
		{
			AsyncOperation ao = UnityEngine.SceneManagement.SceneManager.LoadSceneAsync(startScene, UnityEngine.SceneManagement.LoadSceneMode.Additive);
			while(!ao.isDone)
			{
				yield return null;
			}
		}
		else
		{
			UnityEngine.SceneManagement.SceneManager.LoadScene(startScene, UnityEngine.SceneManagement.LoadSceneMode.Additive);
		}
		Debug.Log("LoadStartScene completed");
	}
	
	/// <summary>
	/// Waits for ReferenceManagerStart, then adds editorScene the same way LoadStartScene adds its
	/// scene. It keeps yielding until ReferenceManagerEditor exists and reports hasStarted.
	/// </summary>
	private IEnumerator LoadEditorScene()
	{
		while(ReferenceManagerStart.Instance == null)
		{
			yield return null;
		}
		if(Application.HasProLicense())
		{
			AsyncOperation ao = UnityEngine.SceneManagement.SceneManager.LoadSceneAsync(editorScene, UnityEngine.SceneManagement.LoadSceneMode.Additive);
			while(!ao.isDone)
			{
				yield return null;
			}
		}
		else
		{
			UnityEngine.SceneManagement.SceneManager.LoadScene(editorScene, UnityEngine.SceneManagement.LoadSceneMode.Additive);
		}
		while (ReferenceManagerEditor.Instance == null || !ReferenceManagerEditor.Instance.hasStarted)
		{
			yield return null;
		}
		// If the editor shapes camera is off, the editor is not in view, so the doodler,
		// controller and world are switched off behind the home screen.
		if(!ReferenceManagerSplash.Instance.editorShapesCamera.enabled)
		{
			if(DoodlerIO.Instance != null)
				DoodlerIO.Instance.doodlerIsActive = false;
			
			if(Controller.Instance != null)
				Controller.Instance.SetActive(false);
			
			if(World.Instance != null)
				World.Instance.isActive = false;
			
			if(Controller.Instance != null)
				Controller.Instance.SetActive(false);
		}
        // A design load that was waiting for the editor is retried after three more frames.
        // loadDesignCaller is then cleared so the retry happens only once.
        if (loadDesignCaller != null)
        {
            yield return null;
            yield return null;
            yield return null;
            DesignManager.Instance.RetryLoadingDesign(loadDesignCaller);
            loadDesignCaller = null;
        }
		yield break;
	}

    /// <summary>
    /// Turns auto-login off in PlayerPrefs and clears the stored mesh update marker. It sets
    /// loginScreenShowRequested so the next HideLoginScreen runs its full restore, then logs either
    /// a first-run event or a login screen view.
    /// </summary>
    public void ShowLoginScreen(bool firstRun = false)
    {
		inLoginProcess = true;
        Debug.Log("Set auto login to " + false.ToString());
        PlayerPrefs.SetInt("AutoLogin", 0);
        PlayerPrefs.SetString("LastMeshInfoUpdateForCurrentUser", "");

        HomeMenu.Instance.topBar.SetActive(false);

        PasswordResetDone();

        if (!SocialManager.Instance.isImageMaker && !UITestRunner.testModeActive)
            Application.runInBackground = false;

        loginScreenShowRequested = true;

        ConfigureLoginScreen();

        if (firstRun)
        {
            AnalyticsManager.Instance.LogEvent("User:FirstRunOnDevice", -1);
            AnalyticsManager.Instance.LogUnityAnalyticsEvent("firstRunOnDevice");
        }
        else
            AnalyticsManager.Instance.LogScreen("login");
    }

	/// <summary>
	/// Shows one of three button sets. The UAE region wins over language, so in UAE only the UAE
	/// buttons show even when one of the two Chinese language codes is loaded. Otherwise those
	/// codes pick the China set, and any other culture gets the default set.
	/// </summary>
	private void ConfigureLoginButtons()
	{
		// Hide buttons not for this language/region.
		bool showForChina = LanguageManager.Instance.CurrentlyLoadedCulture.languageCode == "zh-CHS" ||
							LanguageManager.Instance.CurrentlyLoadedCulture.languageCode == "zh-HK";
		bool showForUAE = SocialManager.Instance.activeRegion == EnuRegion.UAE || SocialManager.Instance.activeRegion == EnuRegion.UAEStaging;

		foreach (GameObject go in loginButtonsChina)
			go.SetActive (showForChina && !showForUAE);

		foreach (GameObject go in loginButtons)
			go.SetActive (!showForChina && !showForUAE);

		foreach (GameObject go in loginButtonsUAE)
			go.SetActive (showForUAE);

		if(showForUAE)
		{
			// In UAE the forgot-password label and every object in hideForUAE are hidden, and the
			// online overlay follows the connection state.
			forgotPasswordLabel[visibleIdx].gameObject.SetActive(false);
            
			foreach (GameObject go in hideForUAE)
				go.SetActive (false);

			SetOnlineOverlayState (SocialManager.Instance.m_bIsConnectedToInternet);
		}		
	}

   

	/// <summary>
	/// When the overlay goes from hidden to shown, the username field, usernameInputText and the
	/// focused widget are cleared. The username and password inputs are disabled while the overlay
	/// shows and enabled when it is hidden.
	/// </summary>
	public void SetOnlineOverlayState(bool active)
	{
		if (onlineOverlayForUAE.activeSelf == false && active == true) 
		{
			existingUsernameInputStep1 [visibleIdx].value = "";
			usernameInputText = "";
			UICamera.selectedObject = null;
		}
		onlineOverlayForUAE.SetActive (active);
		existingUsernameInputStep1 [visibleIdx].enabled = active == false;
		passwordStep1Input [visibleIdx].enabled = active == false;
	}

	/// <summary>
	/// Returns the UI to login step 1. It switches on the login camera and its UICamera, hides the
	/// editor panels and cameras (or the home cameras if only the start scene exists), clears the
	/// profile button and closes every other step panel. It is also called from ShowCreateUserFlow.
	/// </summary>
	public void ConfigureLoginScreen()
	{
		HideLoadingDots();

        if (makersLogoTweener != null)
            makersLogoTweener.enabled = true;

        if (step1Msg != null)
		{
			existingUsernameInputStep1[visibleIdx].value = string.Empty;
			step1Msg.SetActive(true);
			creatingUser = false;
		}

		ChallengeManager.Instance.rootObject.SetActive(false);

		ReferenceManagerSplash.Instance.loginScreenCamera.gameObject.SetActive(true);
		ReferenceManagerSplash.Instance.loginScreenCamera.enabled = true;
        ReferenceManagerSplash.Instance.loginScreenCamera.GetComponent<UICamera>().enabled = true;
        
        if(ShapeManager.Instance != null && ShapeManager.Instance.isEditorEnabled)
		{
			if(!SocialManager.Instance.isImageMaker)
			{//Disable currently enabled shapes 3d panels
                if (ShapeManager.Instance.scrollViewShapes3DPanel)
                    ShapeManager.Instance.scrollViewShapes3DPanel.SetActive(false);
                if (ShapeManager.Instance.scrollViewModelsPanel)
                    ShapeManager.Instance.scrollViewModelsPanel.SetActive(false);
			}
			
			EventManager.EnableEditorCameras(false);
		}
		else if(ReferenceManagerStart.Instance != null)
		{
			EventManager.EnableHomeScreenCameras(false, false, false, false);
		}
		UserSettings.Instance.HideMasterPanel();
		
		userButtonLabel.text = "";
		UserSettings.Instance.UpdateProfileButton(false, false);

		// Offline overlays show only when there is no internet connection.
		foreach (GameObject os in offlineOverlays)
			os.SetActive (!SocialManager.IsConnectedToInternet);

        // All auto-login boxes are ticked on each reset; UpdateAutoLoginFlag reads them later.
        foreach (UIToggle cb in autoLoginCheckboxes)
        {
            cb.startsActive = true;
            cb.value = true;
        }

        backButton.SetActive(false);

		createNewUserPanel.SetActive (false);

		passwordStep1Input[visibleIdx].value = "";
		loginStep1_5.SetActive(false);
		loginStep1_5_1.SetActive(false);
		loginStep3a.SetActive(false);
		moreInfoPanel.SetActive(false);
		enterKeyPanel.SetActive(false);
		tellMeMorePanel.SetActive(false);
		userTypePanel.SetActive(false);
		loginUserPanel.SetActive(false);
		teacherPasswordPanel[visibleIdx].SetActive(false);
        HideErrors();
		usernamePanel.SetActive (false);
		welcomeUserPanel.SetActive (false);
		loginStep1.SetActive (true);
		
		// Outside UAE the player first chooses between logging in and creating a user. In UAE the
		// login panel opens directly, with the hero and both back buttons hidden.
		if (SocialManager.Instance.activeRegion != EnuRegion.UAE && SocialManager.Instance.activeRegion != EnuRegion.UAEStaging)
		{
			OpenPanel (loginOrNewPanel);
		}
		else
		{
			// For UAE - Straight to login.
			ReferenceManagerSplash.Instance.editorHero.gameObject.SetActive (false);
			loginOrNewPanel.SetActive (false);
			offlineOverlays[visibleIdx].SetActive(!SocialManager.Instance.m_bIsConnectedToInternet);
			OpenPanel (loginUserPanel);
			ConfigureLoginButtons();
			backButton.SetActive (false);
			loginBackButton.SetActive (false);
		}

		// Places the 3D scene camera at the transform for visibleIdx and sets its orthographic
		// size to 130 on small screens or 200 otherwise.
		Transform[] loginSceneTransformList = ReferenceManagerSplash.Instance.home3DSceneTransformLoginOrNew;
		ReferenceManagerSplash.Instance.home3DSceneCamera.transform.position = loginSceneTransformList[visibleIdx].position;
		ReferenceManagerSplash.Instance.home3DSceneCamera.transform.rotation = loginSceneTransformList[visibleIdx].rotation;

		ReferenceManagerSplash.Instance.home3DSceneCamera.orthographicSize = PerfManager.Instance.isSmallScreen ? 130 : 200;
		int cullingMask = ReferenceManagerSplash.Instance.home3DSceneCamera.cullingMask;
		// The OR adds the Hero layer and keeps the other layers. For example, if Hero were layer
		// 9, 1 << 9 = 512 would be added to the existing mask.
		ReferenceManagerSplash.Instance.home3DSceneCamera.cullingMask = cullingMask | (1 << LayerMask.NameToLayer ("Hero"));

		if (SocialManager.Instance.activeRegion != EnuRegion.UAE && SocialManager.Instance.activeRegion != EnuRegion.UAEStaging) 
		{
			ReferenceManagerSplash.Instance.editorHero.gameObject.SetActive (true);
		}

		HideLoadingIndicator ();
	}

	/// <summary>
	/// Saved password fields and auto-login are cleared only for a non-group login. Leaving mass
	/// login drops the student list, turns group login off, returns to the login screen and clears
	/// the grid. Any other logout contacts the server only when online and resets the module to
	/// Shaper with popup index 2.
	/// </summary>
	public void LogOut()
	{
		if (!SocialManager.Instance.m_bGroupLoginChosen) 
		{
			Debug.Log("Set auto login to " + false.ToString());
			PlayerPrefs.SetString ("Password", "");
			PlayerPrefs.SetString ("PasswordHash", "");
			PlayerPrefs.SetInt ("AutoLogin", 0);
			PlayerPrefs.Save ();
		}
		if (massLoginScreen.activeSelf) 
		{
			SocialManager.Instance.studentDetailsList = null;
			SocialManager.Instance.m_bGroupLoginActive = false;
			massLoginScreen.SetActive (false);
			ShowLoginScreen (false);
			UserSettings.Instance.licenseKeyDescription.SetActive (false);
			UserSettings.Instance.Clear ();
			ClearStudentsGrid ();
            SocialManager.Instance.OnLoggedOut();
        }
		else
		{
			if (DesignManager.Instance != null)
			{
				DesignManager.Instance.ShowLoadingIndicator(false);
			}

			if (SocialManager.Instance.m_bIsConnectedToInternet)
            {
                SocialManager.Instance.LogoutUser(null);
            }

            if (ReferenceManagerSplash.Instance.poweredBySprite != null)
            {
                ReferenceManagerSplash.Instance.poweredBySprite.SetActive(false);
            }
            
            if (DesignManager.Instance != null)
            {
                DesignManager.Instance.currentModule = EnuDesignType.Shaper;
                DesignManager.Instance.currentModulePopupIndex = 2;
            }
            
			SocialManager.Instance.OnLoggedOut();
		}
	}

	/// <summary>
	/// Disables the search button's collider and shows its spinner while the search runs. The typed
	/// name and this GameObject, as receiver of the reply, go to SocialManager.
	/// </summary>
	public void SearchForUser() 
	{
		parentUsernameSearchButton[visibleIdx].GetComponent<Collider>().enabled = false;
		parentUsernameSearchLoadingIndicator[visibleIdx].SetActive (true);
		
		string userName = parentUsernameSearchInput[visibleIdx].value;
		SocialManager.Instance.SearchForUserAndFollow(userName, this.gameObject);
	}

	/// <summary>
	/// Hides the not-found error as soon as the name is edited.
	/// </summary>
	public void FollowUsernameInputChanged()
	{
		if(followUsernameNotFoundError[visibleIdx].activeSelf)
		{
			followUsernameNotFoundError[visibleIdx].SetActive(false);
		}
	}

	public void BackFromParentPanel()
	{
		parentCarerPanel.SetActive(false);
		userTypePanel.SetActive(true);
	}

    /// <summary>
    /// Waits for the start scene, resets the login screen, hides the login panel and starts the
    /// create-user steps. It then moves the first non-empty pending ID into its active field, in
    /// this order: Google, Clever, Microsoft, Apple, UAEMOE, OAuth token, and finally oAuthUIDRef
    /// into m_sOauthToken. Only one ID moves per call.
    /// </summary>
    private IEnumerator ShowCreateUserFlow(string sMethod, Dictionary<string, object> aData)
    {
		while(ReferenceManagerStart.Instance == null)
		{
			yield return null;
		}
		
		HideLoadingIndicator ();
		HideErrors();
		ConfigureLoginScreen();
		loginUserPanel.SetActive(false);
		CreateNewButtonPressed ();

		if (SocialManager.Instance.pendingGoogleUID != string.Empty) {
			SocialManager.Instance.m_googleUID = SocialManager.Instance.pendingGoogleUID;
			SocialManager.Instance.pendingGoogleUID = string.Empty;
		} else if (SocialManager.Instance.pendingCleverUID != string.Empty) {
			SocialManager.Instance.m_cleverUID = SocialManager.Instance.pendingCleverUID;
			SocialManager.Instance.pendingCleverUID = string.Empty;
		} else if (SocialManager.Instance.pendingMicrosoftUID != string.Empty) {
			SocialManager.Instance.m_microsoftUID = SocialManager.Instance.pendingMicrosoftUID;
			SocialManager.Instance.pendingMicrosoftUID = string.Empty;
		} else if (SocialManager.Instance.pendingAppleUID != string.Empty) {
			SocialManager.Instance.m_appleUID = SocialManager.Instance.pendingAppleUID;
			SocialManager.Instance.pendingAppleUID = string.Empty;
		}
		else if (SocialManager.Instance.pendingUAEMOEUID != string.Empty) {
			SocialManager.Instance.m_uaemoeUID = SocialManager.Instance.pendingUAEMOEUID;
			SocialManager.Instance.pendingUAEMOEUID = string.Empty;
		}
		else if (SocialManager.Instance.pendingOauthToken != string.Empty) {
			SocialManager.Instance.m_sOauthToken = SocialManager.Instance.pendingOauthToken;
			SocialManager.Instance.pendingOauthToken = string.Empty;
		}
		else if (SocialManager.Instance.oAuthUIDRef != string.Empty)
		{
			SocialManager.Instance.m_sOauthToken = SocialManager.Instance.oAuthUIDRef;
			SocialManager.Instance.oAuthUIDRef = string.Empty;
		}

		// Set up schools / classes info.
		if(sMethod == "LoginWithGoogle" || sMethod == "LoginWithGoogleFirebase" || sMethod == "LoginWithGoogleAppAuth" || sMethod == "LoginWithGoogleOAuth")
		{
			if(aData.ContainsKey ("schoolsInfo"))
			{
				schoolInfo.Clear ();
				Dictionary<string, object>[] schools = (Dictionary<string, object>[])aData ["schoolsInfo"];
				foreach (Dictionary<string, object> d in schools)
				{
					School s = new School (int.Parse((string)d["id"]), (string)d["code"], (string)d["name"]);
					List<Class> classes = new List<Class> ();
					if (d.ContainsKey ("classes")) {
						Dictionary<string, object>[] schoolClasses = (Dictionary<string, object>[])d ["classes"];
						foreach (Dictionary<string, object> classInfo in schoolClasses) {
							classes.Add (new Class (int.Parse ((string)classInfo ["id"]), (string)classInfo ["name"]));
						}
					}				
					schoolInfo.Add (s, classes);
				}
			}
		}
	}

	/// <summary>
	/// The new value is true only if every checkbox is ticked, and also true when there are none.
	/// PlayerPrefs is written only on a change. For example, with two boxes, one unticked, and a
	/// stored value of 1, it writes 0 and returns false.
	/// </summary>
	public bool UpdateAutoLoginFlag()
	{
        bool curAutoLoginPref = PlayerPrefs.GetInt("AutoLogin", 0) == 1;
        bool newAutoLoginPref = true;
        foreach (UIToggle cb in autoLoginCheckboxes)
        {
            if (!cb.value)
                newAutoLoginPref = false;
        }

        if (curAutoLoginPref != newAutoLoginPref)
        {
            Debug.Log("Set auto login to " + newAutoLoginPref.ToString());
            PlayerPrefs.SetInt("AutoLogin", newAutoLoginPref?1:0);
            curAutoLoginPref = newAutoLoginPref;            
        }

        return (curAutoLoginPref);
    }

    /// <summary>
    /// Empties every pending login ID. oAuthService is cleared only together with a non-empty
    /// oAuthUIDRef.
    /// </summary>
    private void ClearPendingIDs()
    {
        if(!string.IsNullOrEmpty(SocialManager.Instance.pendingGoogleUID))
            SocialManager.Instance.pendingGoogleUID = string.Empty;

        SocialManager.Instance.pendingCleverUID = string.Empty;
		SocialManager.Instance.pendingMicrosoftUID = string.Empty;
		SocialManager.Instance.pendingAppleUID = string.Empty;
		SocialManager.Instance.pendingUAEMOEUID = string.Empty;
		SocialManager.Instance.pendingOauthToken = string.Empty;
		
		if(!string.IsNullOrEmpty(SocialManager.Instance.oAuthUIDRef))
		{
			SocialManager.Instance.oAuthUIDRef = string.Empty;
			SocialManager.Instance.oAuthService = string.Empty;
		}
    }    
}
