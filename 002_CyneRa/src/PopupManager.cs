/*
 * Creates, places and tracks the app's modal popups through one scene-wide singleton. Each Show
 * method instantiates a prefab under the high popup root, usually through CreatePopup. CreatePopup
 * resets the transform, plays the scale-in animation and sound, and moves the whole hierarchy onto
 * the popups camera layer. The caller then pushes the popup forward on z, sets its panel depth and
 * records it in one of the current* fields. ShortcutPressed, UnsetCurrentInfoPopup and
 * CloseAllPopups act on those fields, so a key press or a close-all reaches the popup shown last.
 * Multi-step flows such as getting an STL pass this object and a method name as the response
 * receiver, so each answer arrives in the next handler here.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using DarkTonic.MasterAudio;
using SmartLocalization;
using CyneRa.Utilities;

/// <summary>
/// Simple Popup Factory able to show Information or Confirmation Popups.
/// This object should be added to the Popups Parent inside the Splash scene.
/// Adds protection against multiple popups being shown at the same time regarding Information Popups, 
/// since they are popups that can be closed automatically by the code and therefore should be protected against null pointers.
/// </summary>
public class PopupManager : MonoBehaviour
{
    #region Prefabs
    /// <summary>
    /// Prefab references are assigned in the Inspector; each Show method that instantiates one of
    /// them assumes it is set.
    /// </summary>
    public GameObject popupPromisePrefab = null;                 // Prefab for selecting a promise
    public GameObject popupInfoPrefab = null;                    // Prefab for information 2 buttons popup
    public GameObject popupYesNoWithoutHeaderPrefab = null;
    public GameObject popupForEducatorsPrefab = null;            // Prefab for educators popup
    public GameObject yesNoStudentPrefab = null;
    public GameObject popupInfoLicensePrefab = null;             // Prefab for entering license key popup
    public GameObject popupCommentReplyPrefab = null;
    public GameObject popupReplayCommentPrefab = null;
    public GameObject setChallengeInfoPrefab = null;
    public GameObject popupInfo2RowPrefab = null;
    public GameObject reportDesignPrefab = null;
    public GameObject editDetailsPrefab = null;
    public GameObject sendSTLPrefab = null;
    public GameObject sendSTLGearsPrefab = null;
    public GameObject loadingIndicatorPrefab = null;
    public GameObject uploadProgressBarPrefab = null;
    public GameObject proxyDetailsPopupPrefab = null;
    public GameObject imageEditorPrefab = null;
    public GameObject replaceSubmissionPopupPrefab = null;
    public GameObject popupSchoolDetailsPrefab = null;
    public GameObject popupFeedbackPrefab = null;
    public GameObject popupEditMeshInfoPrefab = null;
    public GameObject popupGetStlPrefab = null;
    /// <summary>
    /// Despite the name this holds a prefab, instantiated by ShowNeedKeyPopup; outOfDatePopup,
    /// syncUserPopup and emailInUsePopup below are used the same way.
    /// </summary>
    public GameObject needKeyPopup = null;
    public GameObject outOfDatePopup = null;
    public GameObject uiMedalPrefab;
    public GameObject syncUserPopup = null;
    public GameObject emailInUsePopup = null;

    public GameObject userPopup;
    /// <summary>
    /// These four private prefabs are not serialized; the first call of the matching Show method
    /// loads each one from Resources and caches it here for later calls.
    /// </summary>
    private GameObject _challengePathSubmitPrefab = null;
    private GameObject _learnHelpOptionsPrefab = null;
    private GameObject _shaperImportPrefab = null;
    private GameObject _needUpdateForCoursePrefab = null;

    public List<string> loadingHeroesForUserPopup = new List<string>();
    public List<string> loadingPartsForUserPopup = new List<string>();

    public string currentPopupData;

    /// <summary>
    /// GetIconBackgroundColourFromType returns one of these two colours, so they decide the icon
    /// background of every typed popup.
    /// </summary>
    public Color alertIconBackgroundColor;
    public Color questionIconBackgroundColor;

    public GameObject popupAutotestTask;

    public Color orange;
    public Color purple;
    public Color green;
    public Color blue;
    public Color pink;
    public Color yellow;
    public Color red;
    #endregion

    /// <summary>
    /// Set while a keyboard shortcut is being handled, so repeated key presses are ignored until
    /// the ButtonPress coroutine clears it about 0.25 seconds later.
    /// </summary>
    public bool processingShortcut = false;
    /// <summary>
    /// The single tracked information popup. ShowInfoPopup closes it before opening a new one, and
    /// UnsetCurrentInfoPopup clears it when that popup goes away.
    /// </summary>
    private SimplePopup currentInfoPopup;
    /// <summary>
    /// The popup that ShortcutPressed and CloseAllPopups act on; most Show methods overwrite it, so
    /// it always refers to the most recently shown simple popup.
    /// </summary>
    private SimplePopup currentPopup;
    /// <summary>
    /// The text input popup last shown, read by the shortcut handling when currentPopup is null and
    /// destroyed by LicenseKeyAdded and CloseAllPopups.
    /// </summary>
    public TextInputPopup currentTextPopup;
    public ReportPopup currentReportPopup;
    public PromisePopup currentPromisePopup;
    public PopupMembersOnly currentMembersOnlyPopup;
    public UserPopup currentUserPopup;
    public PopupSyncUser currentSyncUserPopup;

    public SimplePopup CurrentPopup { get => currentPopup; set => currentPopup = null; }
    /// <summary>
    /// Static access point used by CreatePopup and by other classes; it is only valid after Awake
    /// has run on the scene's PopupManager.
    /// </summary>
    public static PopupManager Instance => instance;

    private static PopupManager instance;

    #region Init methods

    /// <summary>
    /// Registers this component as the singleton; if several exist, the one whose Awake ran last
    /// wins.
    /// </summary>
    private void Awake()
    {
        instance = this;
    }

    #endregion

    #region Shortcut button press
    /// <summary>
    /// Maps a keyboard shortcut onto the visible popup: escape presses the right button and any
    /// other shortcut presses the left one, while a single-button popup always gets its centre
    /// button.
    /// </summary>
    public void ShortcutPressed(bool escape)
    {
        // Ignore if there is no popup and no text popup with a left button (i.e. EndGameRatingPopup or DesignWelcomePopup)
        if (currentPopup == null && !escape && UIInput.selection.onSubmit.Count > 0) { return; }
        // The flag is set before any button is touched, so a second key press during the 0.25
        // second delay returns here instead of pressing twice.
        if (processingShortcut) { return; }
        processingShortcut = true;

        // Activate the middle or only button first.
        if (currentPopup != null && currentPopup.singleButton == true)
        {
            // The centre button is invoked directly without the delayed coroutine, so the flag can
            // be released at once.
            currentPopup.OnCenterButtonClicked();
            processingShortcut = false;
            return;
        } else if (escape)
        {
            if (currentPopup != null)
            {
                // OnPressed only plays the visual press; the actual right-button handler is sent
                // by ButtonPress after the delay.
                currentPopup.buttonRight.OnPressed();
            } else
            {
                currentTextPopup.buttonRight.OnPressed();
            }

            // false selects OnRightButtonClicked in ButtonPress; the flag stays set until that
            // coroutine finishes.
            StartCoroutine(ButtonPress(false));
        }
        else
        {
            if (currentPopup != null)
            {
                // Enter or any other non-escape shortcut goes to the left button, which on yes/no
                // popups is the confirming one.
                currentPopup.buttonLeft.OnPressed();
            } else
            {
                currentTextPopup.buttonLeft.OnPressed();
            }

            // true selects OnLeftButtonClicked; ShortcutPressed returns at once and the coroutine
            // finishes the work.
            StartCoroutine(ButtonPress(true));
        }
    }

    // Play a button click effect and then run the shortcut event.
    IEnumerator ButtonPress(bool left)
    {
        // The delay lets the pressed animation show, and it keeps processingShortcut set long
        // enough to block key repeat.
        yield return new WaitForSeconds(0.25f); // wait to allow the button to press before processing shortcuts again

        // The target is chosen after the wait, so if currentPopup changed during the delay the
        // message goes to the popup current at that moment.
        GameObject popup = currentPopup != null ? currentPopup.gameObject : currentTextPopup.gameObject;

        // SendMessage calls the handler by name on every component of the popup object, so any
        // popup script that defines OnLeftButtonClicked or OnRightButtonClicked receives it.
        if (left) { popup.SendMessage("OnLeftButtonClicked"); } else { popup.SendMessage("OnRightButtonClicked"); }

        // Releasing the flag last allows the next shortcut only after the click handler has run.
        processingShortcut = false;
    }
    #endregion

    #region Manage info popups special cases
    /// <summary>
    /// Clears the tracked info popup only when the caller is that popup. An older popup that closes
    /// after a newer one was shown therefore does not wipe the newer reference.
    /// </summary>
    public void UnsetCurrentInfoPopup(SimplePopup infoPopup)
    {
        if (currentInfoPopup == infoPopup) { currentInfoPopup = null; }
    }
    #endregion
    #region Manage Popups Type

    // Maps a Popup Type onto the color that should be used for the icon background and selects the appropriate color
    private Color GetIconBackgroundColourFromType(PopupType pType)
    {
        // Only warning, delete and clear_doodles get the alert colour; the four listed question
        // types and every other type fall through to the question colour.
        switch (pType)
        {
            case PopupType.message:
            case PopupType.get_design:
            case PopupType.upload_image:
            case PopupType.enter_email:
                return questionIconBackgroundColor;
            case PopupType.warning:
            case PopupType.delete:
            case PopupType.clear_doodles:
                return alertIconBackgroundColor;
            default:
                return questionIconBackgroundColor;
        }
    }

    // Maps a Popup Type onto the sprite to be used as the icon and selects the appropriate sprite
    private string GetSpriteNameFromType(PopupType pType)
    {
        // Each listed type gets its own icon sprite, except that warning, delete and clear_doodles
        // share one; any unlisted type gets the default question sprite.
        switch (pType)
        {
            case PopupType.message:
                return "MAK_Modal_Info";
            case PopupType.warning:
            case PopupType.delete:
            case PopupType.clear_doodles:
                return "MAK_Level UP_Alert";
            case PopupType.get_design:
                return "p-3dprinter";
            case PopupType.upload_image:
                return "p-camera";
            case PopupType.enter_email:
                return "p-email";
            default:
                return "MAK_Level UP_Question";
        }
    }
    #endregion
    #region Show Information popups

    // Show a new simple information popup,
    // Apply text from translations/hardcoded text
    // Provide responseReceiver and call it with sResponseMessage as the response message, but only if it's not null
    // Optional PopupType sets the colour of the Popup's icon background and the sprite used for the icon, defaults to message

    public GameObject ShowInfoPopup(string sTitle, string sMessage, string sButtonLabel, GameObject responseReceiver = null, string sResponseMessage = "", PopupType pType = PopupType.message, string messageLanguage = "", string url = "", bool worldUnlock = false)
    {
        // In image-maker mode no popup is created, the message only goes to the log, and callers
        // receive null instead of a GameObject.
        if (SocialManager.Instance.isImageMaker)
        {
            DebugLogUtils.LogWarning("InfoPopup message: " + sMessage);
            return null;
        }

        // Only one info popup may exist. The previous one is closed through its centre button, so
        // its own response logic runs before this popup replaces it.
        if (currentInfoPopup != null)
        {
            DebugLogUtils.LogWarning("Automatically closed previous message popup with title: " + currentInfoPopup.titleLabel.text
                        + ", and message: " + currentInfoPopup.messageLabel.text);
            // This click goes through the popup's normal close path, which may call
            // UnsetCurrentInfoPopup; the field is overwritten a few lines below either way.
            currentInfoPopup.OnCenterButtonClicked();
        }

        // If an STL is loading, hide the loading pop-up
        if (MeshImporter.Instance != null && MeshImporter.Instance.panel.activeInHierarchy)
        {
            // Hiding the mesh import camera lets the popup show while an STL is still being
            // imported.
            MeshImporter.Instance.meshImportCameraObject.SetActive(false);
        }

        // CreatePopup already parents, scales in and layers the popup; the lines below only adjust
        // depth and naming.
        GameObject popup = CreatePopup(popupInfoPrefab);
        // Moving the popup 10 units back on local z, together with panel depth 10, places it in
        // front of popups created at z 0.
        popup.transform.localPosition -= new Vector3(0, 0, 10);

        UIPanel panel = popup.GetComponent<UIPanel>();
        if (panel) { panel.depth = 10; }
        popup.name = "PopupInfo";

        // Recorded as both the tracked info popup and the shortcut target, so keyboard shortcuts
        // and the next ShowInfoPopup both reach it.
        currentInfoPopup = currentPopup = popup.GetComponent<SimplePopup>();
        if (worldUnlock)
        {
            // Only ever set to true here; when worldUnlock is false the value from the prefab is
            // left as it is.
            currentInfoPopup.worldUnlock = true;
        }

        // An empty url leaves onClickUrl unchanged, so the popup has a link only when the caller
        // supplies one.
        if (url != "")
        {
            currentInfoPopup.onClickUrl = url;
        }
        Color iconBackgroundColor = GetIconBackgroundColourFromType(pType);
        string spriteName = GetSpriteNameFromType(pType);

        // Raises every child widget's depth by 50, so the info popup draws above other widgets
        // sharing its depth range; a label at depth 3, for example, becomes 53.
        RecursivelyChangeWidgetDepth(popup.transform, 50);

        // The icon colour and sprite derived from pType are passed to SimplePopup, which fills in
        // the text and wires the single button to responseReceiver.
        currentInfoPopup.ShowInfoPopup(sTitle, sMessage, sButtonLabel, responseReceiver, sResponseMessage, iconBackgroundColor, spriteName, false);
        return popup;
    }
    
    /// <summary>
    /// Walks the hierarchy depth first and adds delta to each descendant UIWidget; the parent's own
    /// widget is not changed, and a negative delta lowers depths.
    /// </summary>
    public void RecursivelyChangeWidgetDepth(Transform parent, int delta)
    {
        foreach (Transform child in parent)
        {
            UIWidget widget = child.GetComponent<UIWidget>();
            if (widget != null)
            {
                widget.depth += delta;
            }

            RecursivelyChangeWidgetDepth(child, delta);
        }
    }

    public void ShowReplaceSubmissionPopup(GameObject responseReceiver, string sResponseMessage)
    {
        // Instantiated directly rather than through CreatePopup, so there is no scale-in
        // animation, sound or layer change for this popup.
        GameObject popup = (GameObject)Instantiate(replaceSubmissionPopupPrefab, new Vector3(0, 0, 0), Quaternion.identity);
        popup.transform.parent = ReferenceManagerSplash.Instance.popupHighRoot;
        // Resetting the local transform after parenting keeps the popup centred at normal size
        // under the popup root, whatever the prefab's own values are.
        popup.transform.localPosition = Vector3.zero;
        popup.transform.localRotation = Quaternion.identity;
        popup.transform.localScale = Vector3.one;
        popup.name = replaceSubmissionPopupPrefab.name;

        currentPopup = popup.GetComponent<SimplePopup>();
        currentPopup.ShowReplaceSubmissionPopup(responseReceiver, sResponseMessage); 

        // On small screens the popup is enlarged by 1.85 on x and y; this scale is applied last,
        // after the transform reset to Vector3.one.
        if (!PerfManager.Instance.isSmallScreen) return;
        popup.transform.localScale = new Vector3(1.85f, 1.85f, 1f);
    }
    public void ShowSyncUserPopup(GameObject responseReceiver, string sResponseMessage)
    {
        // Instantiating with a parent puts the popup under the popup root in one step; the
        // prefab's local transform is kept.
        GameObject popup = (GameObject)Instantiate(syncUserPopup, ReferenceManagerSplash.Instance.popupHighRoot);
        popup.name = syncUserPopup.name;
        // Stored in its own field rather than currentPopup, so keyboard shortcuts and
        // CloseAllPopups do not act on this popup.
        currentSyncUserPopup = popup.GetComponent<PopupSyncUser>();
        if (!PerfManager.Instance.isSmallScreen) return;
        popup.transform.localScale = new Vector3(1.85f, 1.85f, 1f);
    }

    public void ShowEmailInUsePopup(string username)
    {
        GameObject popup = (GameObject)Instantiate(emailInUsePopup, ReferenceManagerSplash.Instance.popupHighRoot);
        popup.name = emailInUsePopup.name;
        // Tracking it as the info popup means a later ShowInfoPopup closes it first through its
        // centre button.
        currentInfoPopup = popup.GetComponent<SimplePopup>();
        // The popup's answer is sent to this manager's LogOutFromCreate, which logs the user out
        // and reopens login.
        currentInfoPopup.SetReceiver(gameObject, "LogOutFromCreate");
        // The <arg> placeholder in the localized text is replaced by the username wrapped in NGUI
        // colour markup.
        currentInfoPopup.messageLabel.text = LanguageManager.Instance.GetTextValue("PopupEmailInfoText").Replace("<arg>", "[c][F27B7D]" + username + "[-][/c]");
        if (!PerfManager.Instance.isSmallScreen) return;
        popup.transform.localScale = new Vector3(1.85f, 1.85f, 1f);
    }

    public void ShowNeedKeyPopup(GameObject responseReceiver, string sResponseMessage)
    {
        // Instantiated directly, so the scale-in animation and sound are started here by hand
        // instead of in CreatePopup.
        GameObject popup = (GameObject)Instantiate(needKeyPopup, new Vector3(0, 0, 0), Quaternion.identity);
        SimplePopup sp = popup.GetComponent<SimplePopup>();

        if (sp.popupRoot != null)
        {
            // Starting the root at zero scale lets iTween grow it to full size over 0.35 seconds
            // with an overshoot.
            sp.popupRoot.transform.localScale = Vector3.zero;
            iTween.ScaleTo(sp.popupRoot, iTween.Hash("scale", Vector3.one, "time", 0.35f, "easetype", "easeOutBack"));
            MasterAudio.PlaySoundAndForget("Popup");
        }

        if (sp.iconRoot != null)
        {
            // The icon grows more slowly, over 0.75 seconds with a bounce, so it settles after the
            // panel.
            sp.iconRoot.transform.localScale = Vector3.zero;
            iTween.ScaleTo(sp.iconRoot, iTween.Hash("scale", Vector3.one, "time", 0.75f, "easetype", "easeOutBounce"));
        }

        popup.transform.parent = ReferenceManagerSplash.Instance.popupHighRoot;
        popup.transform.localPosition = Vector3.zero;
        popup.transform.localRotation = Quaternion.identity;
        // Setting localScale to one affects only the outer object, so the inner root and icon
        // tweens still run from zero.
        popup.transform.localScale = Vector3.one;
        popup.name = needKeyPopup.name;

        currentPopup = sp;
        // The receiver gets sResponseMessage when the user answers; this popup is also the
        // shortcut target.
        currentPopup.SetReceiver(responseReceiver, sResponseMessage);

        if (!PerfManager.Instance.isSmallScreen) return;
        popup.transform.localScale = new Vector3(1.85f, 1.85f, 1f);
    }

    public void ShowOutOfDatePopup(GameObject responseReceiver, string sResponseMessage)
    {
        // Same direct setup as ShowReplaceSubmissionPopup: no animation or layer change, then a
        // receiver for the answer.
        GameObject popup = (GameObject)Instantiate(outOfDatePopup, new Vector3(0, 0, 0), Quaternion.identity);
        popup.transform.parent = ReferenceManagerSplash.Instance.popupHighRoot;
        popup.transform.localPosition = Vector3.zero;
        popup.transform.localRotation = Quaternion.identity;
        popup.transform.localScale = Vector3.one;
        popup.name = outOfDatePopup.name;

        currentPopup = popup.GetComponent<SimplePopup>();
        currentPopup.SetReceiver(responseReceiver, sResponseMessage);

        if (!PerfManager.Instance.isSmallScreen) return;
        popup.transform.localScale = new Vector3(1.85f, 1.85f, 1f);
    }

    public void ShowIncorrectPasswordPopup(string sTitle, string sMessage, string sButtonLabel, GameObject responseReceiver, string sResponseMessage)
    {
        // Uses the same prefab as the info popup but is not stored in currentInfoPopup, so
        // ShowInfoPopup will not close it automatically.
        GameObject popup = CreatePopup(popupInfoPrefab);
        popup.transform.localPosition -= new Vector3(0, 0, 10);

        UIPanel panel = popup.GetComponent<UIPanel>();
        if (panel) { panel.depth = 10; }
        popup.name = "PopupIncorrectPassword";

        currentPopup = popup.GetComponent<SimplePopup>();

        // SimplePopup fills in the text and wires the button to responseReceiver.
        popup.GetComponent<SimplePopup>().ShowIncorrectPasswordPopup(sTitle, sMessage, sButtonLabel, responseReceiver, sResponseMessage);
    }

    //shows the Edit Mesh Popup
    public void ShowEditMeshPopup(DataModelMesh dataModelMesh, GameObject responseReceiver, string sResponseMessage)
    {
        GameObject popup = CreatePopup(popupEditMeshInfoPrefab);
        popup.transform.localPosition -= new Vector3(0, 0, 10);

        UIPanel panel = popup.GetComponent<UIPanel>();
        if (panel) { panel.depth = 10; }
        popup.name = "PopupEditMesh";

        // Tracked as the info popup as well, so a following ShowInfoPopup closes this edit popup
        // through its centre button.
        currentInfoPopup = currentPopup = popup.GetComponent<SimplePopup>();

        // The mesh data goes to SimplePopup, which fills the fields and reports back to
        // responseReceiver.
        currentInfoPopup.ShowEditMeshPopup(dataModelMesh, responseReceiver, sResponseMessage);
        if (!PerfManager.Instance.isSmallScreen) return;
        popup.transform.localScale = new Vector3(1.85f, 1.85f, 1f);
    }

    // Show a popup with two buttons for a yes or no response
    // var showMaskedMakers - Should we show images of makers viewing the product? This is used on the get_design product popup.
    public void ShowYesNoPopup(string sTitle, string sMessage, string sButtonLabelYes, string sButtonLabelNo, GameObject responseReceiver, string sResponseMessage, PopupType pType = PopupType.message, int depth = 10, bool showMaskedMakers = false, bool yesNoStudent = false)
    {
        // yesNoStudent wins over everything; otherwise an empty message selects the variant
        // without a header. For example, ShowYesNoPopup("Title", "", ...) uses
        // popupYesNoWithoutHeaderPrefab.
        GameObject prefab = null;
        if (yesNoStudent == true)
        {
            prefab = yesNoStudentPrefab;
        } else
        {
            prefab = sMessage == "" ? popupYesNoWithoutHeaderPrefab : popupInfoPrefab;
        }
        GameObject popup = CreatePopup(prefab);

        // depth sets both the z offset and the panel depth, so the default 10 moves the popup back
        // 10 units and gives its panel depth 10.
        popup.transform.localPosition -= new Vector3(0, 0, depth);

        UIPanel panel = popup.GetComponent<UIPanel>();
        if (panel) { panel.depth = depth; }

        popup.name = "PopupYesNo";

        currentPopup = popup.GetComponent<SimplePopup>();

        Color iconBackgroundColor = GetIconBackgroundColourFromType(pType);
        string spriteName = GetSpriteNameFromType(pType);

        // The last argument is true only for upload_image, the one type for which SimplePopup gets
        // that flag set.
        popup.GetComponent<SimplePopup>().ShowYesNoPopup(sTitle, sMessage, sButtonLabelYes, sButtonLabelNo, responseReceiver, sResponseMessage, iconBackgroundColor, spriteName, pType == PopupType.upload_image);
        // Masked maker images are added after the popup is set up, so they appear on top of the
        // standard yes/no layout.
        if (showMaskedMakers) { popup.GetComponent<SimplePopup>().ShowMaskedMakers(); }
    }

    // Shows the popup used to download the product stl file - responding to entering an email address and/or license key.

    public void ShowGetStlPopup()
    {
        // This popup is handled as a text input popup rather than a simple one, so
        // currentTextPopup tracks it and currentPopup is not changed here.
        GameObject popup = CreatePopup(popupGetStlPrefab);
        popup.transform.localPosition -= new Vector3(0, 0, 10);

        UIPanel panel = popup.GetComponent<UIPanel>();
        if (panel) { panel.depth = 10; }
        popup.name = "PopupGetStl";

        currentTextPopup = popup.GetComponent<TextInputPopup>();
        // The type is set before the user can submit, so the text popup handles the answer as an
        // STL email request.
        currentTextPopup.type = EnuTextInputPopupType.SendSTLEmail;

        if (currentTextPopup.popupRoot != null)
        {
            // Restarts the root scale from zero so the TextInputPopup root gets the same 0.35
            // second grow-in that CreatePopup gives simple popups.
            currentTextPopup.popupRoot.transform.localScale = Vector3.zero;
            iTween.ScaleTo(currentTextPopup.popupRoot, iTween.Hash("scale", Vector3.one, "time", 0.35f, "easetype", "easeOutBack"));
        }

        // Pre-fills the email field with the signed-in user's address when one is known; an empty
        // stored address leaves the prefab's default.
        if (SocialManager.Instance.m_sEmail != "") { currentTextPopup.emailInput.value = SocialManager.Instance.m_sEmail; }
        if (!PerfManager.Instance.isSmallScreen) return;
        popup.transform.localScale = new Vector3(1.85f, 1.85f, 1f);
    }

    // Show a new simple 3 buttons popup, choose 'disconnect', 'cancel' and 'ok'
    // Apply text from translations/hardcoded text
    // Provide responseReceiver and call it with sResponseMessage as the response message, but only if it's not null
    // Optional PopupType sets the colour of the Popup's icon background and the sprite used for the icon, defaults to message
    public void ShowThreeButtonsPopup(string sTitle, string sMessage, string sLeftButtonLabel, string sCenterButtonLabel, string sRightButtonLabel, GameObject responseReceiver, string sResponseMessage, PopupType pType = PopupType.message)
    {
        // Reuses the info prefab; SimplePopup turns on its three buttons according to the labels
        // it is given.
        GameObject popup = CreatePopup(popupInfoPrefab);
        popup.transform.localPosition -= new Vector3(0, 0, 10);

        UIPanel panel = popup.GetComponent<UIPanel>();
        if (panel) { panel.depth = 10; }
        popup.name = "ThreeButtonsPopup";

        // Recorded as the shortcut target, so escape presses the right button and Enter the left
        // one.
        currentPopup = popup.GetComponent<SimplePopup>();

        Color iconBackgroundColor = GetIconBackgroundColourFromType(pType);
        string spriteName = GetSpriteNameFromType(pType);

        popup.GetComponent<SimplePopup>().ShowThreeButtonsPopup(sTitle, sMessage, sLeftButtonLabel, sCenterButtonLabel, sRightButtonLabel, responseReceiver, sResponseMessage, iconBackgroundColor, spriteName);
    }

    // Show a new simple 5 buttons popup, choose 'back', 'next', 'save design', 'save stl' and 'ok'

    public void ShowFiveButtonsPopup(string sTitle, string sMessage, string sLeftTopButtonLabel, string sCenterTopButtonLabel, string sRightTopButtonLabel, string sLeftBotButtonLabel, string sRightBotButtonLabel, GameObject responseReceiver, string sResponseMessage)
    {
        // The two-row prefab carries the five buttons; unlike the other typed popups, no icon
        // colour or sprite is derived here.
        GameObject popup = CreatePopup(popupInfo2RowPrefab);
        popup.transform.localPosition -= new Vector3(0, 0, 10);

        UIPanel panel = popup.GetComponent<UIPanel>();
        if (panel) { panel.depth = 10; }
        popup.name = "FiveButtonsPopup";

        currentPopup = popup.GetComponent<SimplePopup>();

        popup.GetComponent<SimplePopup>().ShowFiveButtonsPopup(sTitle, sMessage, sLeftTopButtonLabel, sCenterTopButtonLabel, sRightTopButtonLabel, sLeftBotButtonLabel, sRightBotButtonLabel, responseReceiver, sResponseMessage);
    }
    #endregion

    #region Show Input popups
    // Show text input popups
    public TextInputPopup ShowTextInputPopup(EnuTextInputPopupType eType, PopupType popupType = PopupType.message)
    {
        // Create popup
        GameObject popupPrefab = null;
        // popupPrefab and name are set only by the nine listed types; any other type leaves the
        // prefab null and the name empty.
        string name = "";
        switch (eType)
        {
            case EnuTextInputPopupType.SendSTLEmail:
                popupPrefab = sendSTLPrefab;
                name = "SendSTLEmailPopup";
                break;
            case EnuTextInputPopupType.SendSTLEmailGears:
                popupPrefab = sendSTLGearsPrefab;
                name = "SendSTLEmailGearsPopup";
                break;
            case EnuTextInputPopupType.SetProxyCredentials:
                popupPrefab = proxyDetailsPopupPrefab;
                name = "ProxyDetailsPopup";
                break;
            case EnuTextInputPopupType.SchoolDetails:
                popupPrefab = popupSchoolDetailsPrefab;
                name = "SchoolDetailsPopup";
                break;
            case EnuTextInputPopupType.Feedback:
                popupPrefab = popupFeedbackPrefab;
                name = "FeedbackPopup";
                break;
            case EnuTextInputPopupType.EnterKey:
                popupPrefab = popupInfoLicensePrefab;
                name = "EnterKeyPopup";
                break;
            case EnuTextInputPopupType.CommentReply:
                popupPrefab = popupCommentReplyPrefab;
                name = "CommentReplyPopup";
                break;
            case EnuTextInputPopupType.ReplayComment:
                popupPrefab = popupReplayCommentPrefab;
                name = "ReplayCommentPopup";
                break;
            case EnuTextInputPopupType.SetChallengeInfo:
                popupPrefab = setChallengeInfoPrefab;
                name = "SetChallengeInfoPopup";
                break;
        }

        GameObject popup = CreatePopup(popupPrefab);
        // Text input popups go 8 units back with panel depth 8, two less than the depth 10 that
        // most simple popups use.
        popup.transform.localPosition -= new Vector3(0, 0, 8);

        UIPanel panel = popup.GetComponent<UIPanel>();
        if (panel) { panel.depth = 8; }
        popup.name = name;

        TextInputPopup textPopup = popup.GetComponent<TextInputPopup>();
        // Both tracking fields are set. currentPopup is null when the prefab has no SimplePopup,
        // and ShortcutPressed then falls back to currentTextPopup.
        currentTextPopup = textPopup;
        currentPopup = popup.GetComponent<SimplePopup>();

        // Only the background colour is derived from popupType; the icon sprite comes from the
        // prefab.
        Color iconBackgroundColor = GetIconBackgroundColourFromType(popupType);

        // Scale the root of the popup and the icon
        if (textPopup.popupRoot != null)
        {
            textPopup.popupRoot.transform.localScale = Vector3.zero;
            iTween.ScaleTo(textPopup.popupRoot, iTween.Hash("scale", Vector3.one, "time", 0.35f, "easetype", "easeOutBack"));
        }

        if (textPopup.iconRoot != null)
        {
            textPopup.iconRoot.transform.localScale = Vector3.zero;
            iTween.ScaleTo(textPopup.iconRoot, iTween.Hash("scale", Vector3.one, "time", 0.75f, "easetype", "easeOutBounce"));
        }

        // The popup type decides which fields TextInputPopup shows and what it does on submit.
        textPopup.ShowTextInputPopup(eType, iconBackgroundColor);

        // Returned so the caller can fill in or read fields specific to that popup type.
        return textPopup;
    }

    #endregion

    public void ShowImageEditor()
    {
        // Not tracked in any current* field, so shortcuts and CloseAllPopups do not reach the
        // image editor.
        GameObject popup = (GameObject)Instantiate(imageEditorPrefab);
        popup.transform.parent = ReferenceManagerSplash.Instance.popupHighRoot;
        popup.transform.localPosition = Vector3.zero;
        popup.transform.localRotation = Quaternion.identity;
        popup.transform.localScale = Vector3.one;
        popup.name = imageEditorPrefab.name;

    }

    #region Create popup objects
    // This method has to be kept public, so it can be accessed by other controllers.
    public static GameObject CreatePopup(GameObject prefab)
    {
        // Static so other controllers can build popups without a reference, but it still reads
        // ReferenceManagerSplash and Instance, so those singletons must already exist.
        GameObject popup = (GameObject)Instantiate(prefab);
        popup.transform.parent = ReferenceManagerSplash.Instance.popupHighRoot;
        popup.transform.localPosition = Vector3.zero;
        popup.transform.localRotation = Quaternion.identity;
        popup.transform.localScale = Vector3.one;
        // Naming after the prefab drops Unity's "(Clone)" suffix; most callers rename the popup
        // again afterwards.
        popup.name = prefab.name;
        
        // Prefabs without a SimplePopup still get parented and layered, but no scale-in animation
        // or sound.
        SimplePopup spopup = popup.GetComponent<SimplePopup>();
        if (spopup != null)
        {
            Instance.CurrentPopup = popup.GetComponent<SimplePopup>();
            if (spopup.popupRoot != null)
            {
                // The root grows from zero to one over 0.35 seconds with easeOutBack, and the
                // popup sound plays once with it.
                spopup.popupRoot.transform.localScale = Vector3.zero;
                iTween.ScaleTo(spopup.popupRoot, iTween.Hash("scale", Vector3.one, "time", 0.35f, "easetype", "easeOutBack"));
                MasterAudio.PlaySoundAndForget("Popup");
            }

            if (spopup.iconRoot != null)
            {
                // The icon grows over 0.75 seconds with a bounce, so it finishes after the panel.
                spopup.iconRoot.transform.localScale = Vector3.zero;
                iTween.ScaleTo(spopup.iconRoot, iTween.Hash("scale", Vector3.one, "time", 0.75f, "easetype", "easeOutBounce"));
            }
        }
        // This is necessary to maintain the UI camera organisation. Normally this would be set by NGUI during UIAnchor Awake (not called due to deferral)
        SetLayer(popup, ReferenceManagerSplash.Instance.popupsCamera.gameObject.layer);
        return popup;
    }

    public static GameObject CreateLoadingIndicator(GameObject parent, bool showBackground = true)
    {
        // Uses the static instance field, so this fails if no PopupManager has run Awake yet.
        DebugLogUtils.Log("PopupManager - Create Loading Indicator for parent " + parent);
        GameObject loadingIndicator = (GameObject)Instantiate(instance.loadingIndicatorPrefab);
        // With showBackground false only the indicator's background object is disabled; the
        // spinner itself still shows.
        if (!showBackground)
        {
            LoadingIndicator LoadingIndicatorScript = loadingIndicator.GetComponent<LoadingIndicator>();
            if (LoadingIndicatorScript != null)
            {
                LoadingIndicatorScript.background.gameObject.SetActive(false);
            }
        }
        loadingIndicator.transform.parent = parent.transform;
        // The indicator sits 3 units toward the camera on z, and panel depth 61 draws it above
        // popups at depth 8 to 10.
        loadingIndicator.transform.localPosition = new Vector3(0, 0, -3);

        UIPanel panel = loadingIndicator.GetComponent<UIPanel>();
        if (panel) { panel.depth = 61; }

        loadingIndicator.transform.localRotation = Quaternion.identity;
        loadingIndicator.transform.localScale = Vector3.one;

        // The indicator takes its parent's layer instead of the popups layer, so the camera that
        // draws the parent also draws it.
        SetLayer(loadingIndicator, parent.layer);

        return loadingIndicator;
    }

    public static GameObject CreateUploadProgressBar(GameObject parent, string message, UploadProgressBar.CancelClickedDelegate cancelDelegate = null, UIWidget backgroundWidget = null)
    {
        GameObject uploadProgressBarObject = (GameObject)Instantiate(instance.uploadProgressBarPrefab);
        UploadProgressBar uploadProgressBar = uploadProgressBarObject.GetComponent<UploadProgressBar>();

        // The cancel button is visible only when a delegate is supplied, and the delegate is added
        // with += so it runs when cancel is clicked.
        if (cancelDelegate != null)
        {
            uploadProgressBar.cancelButton.SetActive(true);
            uploadProgressBar.onCancelClicked += cancelDelegate;
        }
        else
        {
            uploadProgressBar.cancelButton.SetActive(false);
        }
        uploadProgressBar.label.text = message;

        uploadProgressBarObject.transform.parent = parent.transform;
        uploadProgressBarObject.transform.localPosition = new Vector3(0, 0, -3);

        UIPanel panel = uploadProgressBarObject.GetComponent<UIPanel>();
        // Depth 15 puts the progress bar above ordinary popups at 8 to 10 but below loading
        // indicators at 61.
        if (panel) { panel.depth = 15; }

        uploadProgressBarObject.transform.localRotation = Quaternion.identity;
        uploadProgressBarObject.transform.localScale = Vector3.one;

        if (backgroundWidget != null)
        {
            // Anchoring the overlay to the given widget makes it follow that widget's bounds;
            // without one the prefab's own anchoring stays.
            uploadProgressBar.backgroundOverlay.SetAnchor(backgroundWidget.transform);
        }

        SetLayer(uploadProgressBarObject, parent.layer);

        return uploadProgressBarObject;
    }

    // Sets the layer of the object and all of its children.
    public static void SetLayer(GameObject obj, int nLayer)
    {
        // Sets the object first and then recurses into each child, so every object under obj ends
        // on nLayer.
        obj.layer = nLayer;
        foreach (Transform child in obj.transform)
        {
            SetLayer(child.gameObject, nLayer);
        }
    }
    #endregion

    #region Specific popups methods
    public void LogOutFromCreate()
    {
        // Logout runs before the login screen is requested, so the user signs in again from a
        // cleared session.
        LoginManager.Instance.LogOut();
        LoginManager.Instance.LoginButtonPressed();
    }

    /// <summary>
    /// Reached after a valid product key is entered. It removes the key-entry popup and moves on to
    /// the email step for the selected design.
    /// </summary>
    public void LicenseKeyAdded()
    {
        // Yes
        Destroy(currentTextPopup.gameObject);

        AnalyticsManager.Instance.LogEvent("User:ProductKey:Added");

        // Gears designs use their own email popup, and every other design type gets the standard
        // get-STL popup.
        if (DesignManager.Instance.selectedDesign.designType == EnuDesignType.Gears)
        {
            ShowTextInputPopup(EnuTextInputPopupType.SendSTLEmailGears, PopupType.enter_email);
        }
        else
        {
            ShowGetStlPopup();
        }
    }

    /// <summary>
    /// First answer in the get-STL flow: with a key, the key-entry popup opens; without one, a
    /// header-less yes/no question asks whether the app is used in school.
    /// </summary>
    public void StlDownloadHaveProductKey(bool haveKey)
    {
        if (haveKey)
        {
            AnalyticsManager.Instance.LogEvent("Popups:GetStl:HaveKey");

            LanguageManager lm = LanguageManager.Instance;
            ShowTextInputPopup(EnuTextInputPopupType.EnterKey);
        }
        else
        {
            AnalyticsManager.Instance.LogEvent("Popups:GetStl:HowGetStl");
            LanguageManager lm = LanguageManager.Instance;
            // The receiver is this object and the message is "GetStlUseInSchool", so the answer is
            // delivered to GetStlUseInSchool below; the empty message selects the header-less
            // prefab.
            ShowYesNoPopup(lm.GetTextValue("PopupTitleUseAtSchool"), "", "", "", this.gameObject, "GetStlUseInSchool", PopupType.message, 10, false, false);
        }
    }

    public void GetStlUseInSchool(bool inSchool)
    {
        // The answer is logged as 1 for yes and 0 for no.
        AnalyticsManager.Instance.LogEvent("Popups:GetStl:AmIInSchool", inSchool ? 1 : 0); //It's a good solid yes/no answer

        if (inSchool)
        {
            LanguageManager lm = LanguageManager.Instance;
            // The final true selects the student/teacher prefab, and the answer goes to
            // IsEducatorPressed.
            ShowYesNoPopup(lm.GetTextValue("PopupTitleTeacherStudent"), "", "", "", this.gameObject, "IsEducatorPressed", PopupType.message, 10, false, true);
        }
        else
        {
            LanguageManager lm = LanguageManager.Instance;
            // Not in school ends the flow with an info popup and no response receiver.
            ShowInfoPopup(lm.GetTextValue("PopupTitleNoSchool"), lm.GetTextValue("PopupContentNoSchool"), "", null, "");
        }
    }

    public void IsEducatorPressed(bool educator)
    {
        // Logs 1 for an educator and 0 otherwise, then either shows the educators popup or ends
        // with an info popup.
        AnalyticsManager.Instance.LogEvent("Popups:GetStl:IsEducator", educator ? 1 : 0);

        if (educator)
        {
            // show educators popup
            ShowForEducatorsPopup();
        }
        else
        {
            LanguageManager lm = LanguageManager.Instance;
            ShowInfoPopup(lm.GetTextValue("PopupTitleSchoolDetails"), lm.GetTextValue("PopupContentNoSchool"), "", null, "");
        }
    }

    public void ShowForEducatorsPopup()
    {
        // CreatePopup has already started the scale-in tweens; the block below restarts them from
        // zero and plays the sound again.
        GameObject popup = CreatePopup(popupForEducatorsPrefab);
        popup.transform.localPosition -= new Vector3(0, 0, 10);

        UIPanel panel = popup.GetComponent<UIPanel>();
        if (panel) { panel.depth = 10; }
        popup.name = "PopupForEducators";

        // Recorded as the shortcut target, so keyboard shortcuts act on the educators popup.
        currentPopup = popup.GetComponent<SimplePopup>();

        if (currentPopup.popupRoot != null)
        {
            currentPopup.popupRoot.transform.localScale = Vector3.zero;
            iTween.ScaleTo(currentPopup.popupRoot, iTween.Hash("scale", Vector3.one, "time", 0.35f, "easetype", "easeOutBack"));
            MasterAudio.PlaySoundAndForget("Popup");
        }

        if (currentPopup.iconRoot != null)
        {
            currentPopup.iconRoot.transform.localScale = Vector3.zero;
            iTween.ScaleTo(currentPopup.iconRoot, iTween.Hash("scale", Vector3.one, "time", 0.75f, "easetype", "easeOutBounce"));
        }
        if (!PerfManager.Instance.isSmallScreen) return;
        popup.transform.localScale = new Vector3(1.85f, 1.85f, 1f);
    }

    // Reporting popup instantiating and setup
    public ReportPopup ShowReportPopup(EnuReportPopupType eType, string currentAssetID)
    {
        // Every report type uses the same design-report prefab; eType is only passed on to
        // ReportPopup.
        GameObject popupPrefab = reportDesignPrefab;
        string name = "ReportDesignPopup";

        GameObject popup = CreatePopup(popupPrefab);
        popup.transform.localPosition -= new Vector3(0, 0, 8);

        UIPanel panel = popup.GetComponent<UIPanel>();
        if (panel) { panel.depth = 8; }
        popup.name = name;

        ReportPopup reportPopup = popup.GetComponent<ReportPopup>();
        currentReportPopup = reportPopup;
        // The asset ID passes to the popup, which sends it on submit.
        reportPopup.ShowReportPopup(eType, currentAssetID);
        return reportPopup;
    }
    #endregion

    #region Edit Details
    /// <summary>
    /// Shows the popup for editing the name and description of your design
    /// </summary>
    public void ShowEditDetailsPopup(DesignInfo designInfo)
    {
        // Only the z offset is applied here; the panel depth stays at the prefab's value.
        GameObject popupPrefab = editDetailsPrefab;
        string name = "EditDetailsPopup";
        GameObject popup = CreatePopup(popupPrefab);
        popup.transform.localPosition -= new Vector3(0, 0, 8);
        popup.name = name;

        // The design reaches EditDetailsUI after creation so the fields start filled with its
        // current values.
        popup.GetComponent<EditDetailsUI>().SetDesign(designInfo);
    }
    #endregion

    #region Challenge Paths
    public void ShowChallengePathSubmitPopup(string description, string status)
    {
        // Loaded once from Resources on first use and reused from the cached field after that.
        if (_challengePathSubmitPrefab == null) { _challengePathSubmitPrefab = Resources.Load("Prefabs/PopupChallengePathSubmit") as GameObject; }
        GameObject popup = CreatePopup(_challengePathSubmitPrefab);


        // The status string chooses one of three layouts: "waiting" and "complete" show only an OK
        // button, and any other value shows the Back/Finish confirmation.
        if (status == "waiting")
        {
            // Children are found by their exact names in the prefab; Find returns null, and this
            // line throws, if a child is renamed.
            popup.transform.Find("Button (Back)").gameObject.SetActive(false);
            popup.transform.Find("Button (Finish)").gameObject.SetActive(false);

            popup.transform.Find("Label (Title)").GetComponent<UILabel>().text = LanguageManager.Instance.GetTextValue("PopupTitleCantDelete");
            popup.transform.Find("Label (Message)").GetComponent<UILabel>().text = LanguageManager.Instance.GetTextValue("ChallengePathWaitingMessage");
            // The lambda captures this popup instance, so OK destroys this popup even if another
            // one is shown meanwhile.
            popup.transform.Find("Button (Ok)").GetComponent<UIButton>().onClick.Add(new EventDelegate(() => { ClosePopup(popup); }));
        } else if (status == "complete")
        {
            popup.transform.Find("Button (Back)").gameObject.SetActive(false);
            popup.transform.Find("Button (Finish)").gameObject.SetActive(false);

            popup.transform.Find("Label (Title)").GetComponent<UILabel>().text = LanguageManager.Instance.GetTextValue("ChallengePathPassedTitle");

            string feedback = ChallengeManager.Instance.GetPathFeedback();
            // With an empty feedback string a separate message without the <arg> placeholder is
            // shown.
            if (feedback != "")
            {
                popup.transform.Find("Label (Message)").GetComponent<UILabel>().text = LanguageManager.Instance.GetTextValue("ChallengePathPassedMessage").Replace("<arg>", feedback);
            } else
            {
                popup.transform.Find("Label (Message)").GetComponent<UILabel>().text = LanguageManager.Instance.GetTextValue("ChallengePathPassedMessageNoFeedback");
            }
            popup.transform.Find("Button (Ok)").GetComponent<UIButton>().onClick.Add(new EventDelegate(() => { ClosePopup(popup); }));
        } else
        {
            popup.transform.Find("Button (Ok)").gameObject.SetActive(false);
            // Finish submits the path and Back only closes; both close over the same popup object.
            popup.transform.Find("Button (Finish)").GetComponent<UIButton>().onClick.Add(new EventDelegate(() => { ChallengePathSubmitConfirmed(popup); }));
            popup.transform.Find("Button (Back)").GetComponent<UIButton>().onClick.Add(new EventDelegate(() => { ClosePopup(popup); }));

            popup.transform.Find("Label (Title)").GetComponent<UILabel>().text = LanguageManager.Instance.GetTextValue("ChallengePathSubmitTitle");
            popup.transform.Find("Label (Message)").GetComponent<UILabel>().text = description;
        }

        // The overlay is anchored to the popups camera with zero offsets, so it covers the whole
        // view behind the popup.
        popup.transform.Find("overlay").GetComponent<UIWidget>().SetAnchor(ReferenceManagerSplash.Instance.popupsCamera.gameObject, 0, 0, 0, 0);
    }

    // Separate to main popup as certain clicks don't work with popup components
    public void ChallengePathSubmitConfirmed(GameObject popup)
    {
        // The id is read before CompleteActiveChallenge, so the later centring uses the challenge
        // being submitted, whatever that call does to activeChallenge.
        int challengeId = ChallengeManager.Instance.activeChallenge.id;
        // The local record is created with status "waiting", the current local time and zero
        // scores, matching the "waiting" branch of ShowChallengePathSubmitPopup.
        ChallengeManager.Instance.CreateLocalUserChallenge(ChallengeManager.Instance.activeChallenge, "", "waiting", System.DateTime.Now, 0, 0, 0);
        ChallengeManager.Instance.CompleteActiveChallenge();
        // The confirmation popup is destroyed before the view moves and the info popup opens.
        Destroy(popup);

        ChallengeManager.Instance.CenterOnChallengeObject(challengeId);
        ChallengeManager.Instance.ShowPathStatus();
        // The receiver is this object with an empty response message.
        ShowInfoPopup(LanguageManager.Instance.GetTextValue("PopupTitleGotIt"), LanguageManager.Instance.GetTextValue("PopupContentPathSubmit"), LanguageManager.Instance.GetTextValue("ButtonOk"), this.gameObject, "");
    }
    #endregion

    #region Shaper Import
    public void ShowShaperImportPopup()
    {
        // Loaded from Resources on first use and cached for later calls.
        if (_shaperImportPrefab == null) { _shaperImportPrefab = Resources.Load("Prefabs/PopupShaperImport") as GameObject; }
        GameObject popup = CreatePopup(_shaperImportPrefab);

        // Each button's lambda receives this popup instance, so the handler can close it after
        // acting.
        popup.transform.Find("Button (Design)").GetComponent<UIButton>().onClick.Add(new EventDelegate(() => { ShaperImportDesign(popup); }));
        popup.transform.Find("Button (STL)").GetComponent<UIButton>().onClick.Add(new EventDelegate(() => { ShaperImportSTL(popup); }));
        popup.transform.Find("Button (Close)").GetComponent<UIButton>().onClick.Add(new EventDelegate(() => { ClosePopup(popup); }));
        popup.transform.Find("overlay").GetComponent<UIWidget>().SetAnchor(ReferenceManagerSplash.Instance.popupsCamera.gameObject, 0, 0, 0, 0);
    }

    public void ShaperImportDesign(GameObject popup)
    {
        // The design browser is opened first and the popup closed afterwards.
        DesignManager.Instance.ShowDesignBrowser(true);
        ClosePopup(popup);
    }

    public void ShaperImportSTL(GameObject popup)
    {
        // The STL import starts before the popup is closed, as with the design option.
        ShapeExplorer.Instance.ImportStlButtonPressed();
        ClosePopup(popup);
    }
    #endregion
  
    #region Need new version for this course
    public void ShowNeedNewVersionForCoursePopup(string challengeCourseName)
    {
        // Loaded from Resources on first use and cached for later calls.
        if (_needUpdateForCoursePrefab == null) { _needUpdateForCoursePrefab = Resources.Load("Prefabs/NeedUpdateForCourse") as GameObject; }
        GameObject popup = CreatePopup(_needUpdateForCoursePrefab);

        // FindDeepChild is used for nested children; the overlay below is a direct child, so plain
        // Find is enough there.
        popup.transform.FindDeepChild("Label (Message)").GetComponent<UILabel>().text = LanguageManager.Instance.GetTextValue("PopupNeedUpdateForCourseMessage").Replace("<arg>", challengeCourseName);
        popup.transform.FindDeepChild("Button (Back)").GetComponent<UIButton>().onClick.Add(new EventDelegate(() => { CloseNeedNewVersionForCoursePopup(popup); }));
        popup.transform.FindDeepChild("Label (Link)").GetComponent<UIButton>().onClick.Add(new EventDelegate(() => { NeedNewVersionForCourseLinkClicked(popup); }));
        // Stretches the overlay over the popups camera view so it blocks input behind the popup.
        popup.transform.Find("Background (Overlay)").GetComponent<UIWidget>().SetAnchor(ReferenceManagerSplash.Instance.popupsCamera.gameObject, 0, 0, 0, 0);
    }

    /// <summary>
    /// Closing this popup also runs WorldButtonPressed, so both Back and the link end in the same
    /// place.
    /// </summary>
    public void CloseNeedNewVersionForCoursePopup(GameObject popup)
    {
        ClosePopup(popup);
        ChallengeManager.Instance.WorldButtonPressed();
    }

    public void NeedNewVersionForCourseLinkClicked(GameObject popup)
    {
        // Opens the update help page in the system browser, then closes through the same path as
        // Back.
        Application.OpenURL("http://help.example/en/articles/4876722-how-do-i-update-the-app-on-my-device-s");
        CloseNeedNewVersionForCoursePopup(popup);
    }
    #endregion

    // Promise popup instantiating and setup
    public void ShowPromisePopup()
    {
        // Built by hand rather than with CreatePopup because it needs the PromisePopup component;
        // the setup below repeats CreatePopup's steps for it.
        GameObject popup = (GameObject)Instantiate(popupPromisePrefab);
        popup.transform.parent = ReferenceManagerSplash.Instance.popupHighRoot;
        popup.transform.localPosition = Vector3.zero;
        popup.transform.localRotation = Quaternion.identity;
        popup.transform.localScale = Vector3.one;
        popup.name = popupPromisePrefab.name;

        PromisePopup spopup = popup.GetComponent<PromisePopup>();
        if (spopup != null)
        {
            if (spopup.popupRoot != null)
            {
                spopup.popupRoot.transform.localScale = Vector3.zero;
                iTween.ScaleTo(spopup.popupRoot, iTween.Hash("scale", Vector3.one, "time", 0.35f, "easetype", "easeOutBack"));
                MasterAudio.PlaySoundAndForget("Popup");
            }

            if (spopup.iconRoot != null)
            {
                spopup.iconRoot.transform.localScale = Vector3.zero;
                iTween.ScaleTo(spopup.iconRoot, iTween.Hash("scale", Vector3.one, "time", 0.75f, "easetype", "easeOutBounce"));
            }
        }
        // This is necessary to maintain the UI camera organisation. Normally this would be set by NGUI during UIAnchor Awake (not called due to deferral)
        SetLayer(popup, ReferenceManagerSplash.Instance.popupsCamera.gameObject.layer);
    }

    // Members popup instantiating and setup - requested from Image Makers or similar, where the popup isn't compiled into a scene
    public void ShowMembersOnlyPopup(string from, string unlockUid = "")
    {
        // Without a connection only an info popup is shown and the members popup is not created.
        if (!SocialManager.Instance.m_bIsConnectedToInternet)
        {
            PopupManager.Instance.ShowInfoPopup(LanguageManager.Instance.GetTextValue("ConnectionRequiredTitle"), LanguageManager.Instance.GetTextValue("ConnectionError"), "OK", null, "");
            return;
        }
        // One instance is reused. Unity's null check is also true after the object has been
        // destroyed, so a new popup is built in that case.
        if (currentMembersOnlyPopup == null)
        {
            GameObject popup = (GameObject)Instantiate(Resources.Load("Prefabs/PopupMembersOnly") as GameObject, ReferenceManagerSplash.Instance.popupHighRoot);
            popup.transform.localPosition = Vector3.zero;
            popup.transform.localRotation = Quaternion.identity;
            popup.transform.localScale = Vector3.one;
            popup.name = popupPromisePrefab.name;

            currentMembersOnlyPopup = popup.GetComponent<PopupMembersOnly>();
        }

        // Runs on every call, whether the popup was just created or reused, so it always reflects
        // the latest source and unlock id.
        currentMembersOnlyPopup.OpenFrom(from, unlockUid);
    }

    // Used By SimplePopup to destroy popup.
    public void ClosePopup(GameObject popup)
    {
        // Unity's Destroy takes effect at the end of the current frame, so the popup is still
        // present for the rest of this frame.
        Debug.Log("Destroying popup " + popup);
        Destroy(popup);
    }

    /// <summary>
    /// Closes the user popup, then the text input popup, then the simple popup; fields that are
    /// null or already destroyed are skipped.
    /// </summary>
    public void CloseAllPopups()
    {
        if (currentUserPopup != null)
        {
            // The user popup closes through its own ClosePopup instead of being destroyed here.
            currentUserPopup.ClosePopup();
        }
        if (currentTextPopup != null)
        {
            ClosePopup(currentTextPopup.gameObject);
        }
        if (currentPopup != null)
        {
            // The simple popup goes through its own Close method rather than ClosePopup.
            currentPopup.Close();
        }
    }
}
