/*
 * Works like a dropdown selector. Opening it hides this button, shows the popup panel and spawns
 * the current selection plus one button per available option, tweened into columns of six. The
 * mode flags are checked in the order scope, design type, messages, and the first one set decides
 * which options are listed; with none set, every button is listed. Picking an option runs its own
 * delegate and then SetSelected, which copies its icon, colour and label onto the collapsed button
 * and calls Close. Close destroys the spawned buttons and shows this button again. For a messages
 * popup, Start builds the button array from the notification groups, and selection calls that
 * arrive before that are retried every 0.1 seconds by coroutines.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DarkTonic.MasterAudio;
using DG.Tweening;
using CyneRa.Utilities;
using Newtonsoft.Json;
using RotaryHeart.Lib.SerializableDictionary;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.Networking;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Random = UnityEngine.Random;
using SmartLocalization;

public class ButtonPopup : MonoBehaviour {

  public Camera cam;

  public bool isScopePopup;
  public bool isDesignTypePopup;
  public bool isMessagesPopup;
  
  public bool manualTrigger;

  public PopupButton[] popupButtons;
  public float xGap = 220;
  public int gap;
  public GameObject popupButtonPrefab;
  public UISprite selectedSprite;
  public UISprite selectedBackground;
  public UILabel selectedLabel;
  /// <summary>
  /// True only between Open and Close; Close returns early while it is false, so extra Close calls
  /// do nothing.
  /// </summary>
  public bool _open { get; private set; }

  public GameObject popupPanel;
  public GameObject buttonGrid;
  /// <summary>
  /// Spawned first by Open and skipped in its option loop, so the current choice always heads the
  /// list; for messages popups it stays null until Start runs.
  /// </summary>
  private PopupButton _selectedPopupButton;

  /// <summary>
  /// Holds every object spawned by Open, so Close can destroy them all.
  /// </summary>
  private List<GameObject> _buttons = new List<GameObject>();
  private List<GameObject> _heroPartButtons = new List<GameObject>();

  private bool _heroPartsShowing = false;
  
  public EventDelegate onGoogleClassClick;

  private void Awake()
  {
    // A messages popup replaces its array in Start, so its default selection is taken there
    // instead.
    if (!isMessagesPopup) {
      //If it isn't the comment section
      _selectedPopupButton = popupButtons[0];
    }
  }

  private void Start()
  {
    if (isMessagesPopup) {
      // Sized for every group except "Replies", which is skipped, plus one slot for "All".
      popupButtons = new PopupButton[NotificationsManager.Instance.notificationGroupMetaInfos.Count(g => g.name != "Replies") + 1];
      int addIndex = 0;
      // addIndex counts only the groups that are kept, so they fill the slots from 1 with no gaps;
      // for example, groups [A, Replies, B] give slot 1 = A and slot 2 = B in an array of length
      // 3.
      for (int i = 0; i < NotificationsManager.Instance.notificationGroupMetaInfos.Length; ++i) {
        if (NotificationsManager.Instance.notificationGroupMetaInfos[i].name == "Replies") {
          continue;
        }
        PopupButton button = new PopupButton();
        button.title = NotificationsManager.Instance.notificationGroupMetaInfos[i].name;
        button.labelKey = "LabelMessages";
        button.extendedLabelKey =
          NotificationsManager.Instance.notificationGroupMetaInfos[i].labelKey;
        button.iconName = NotificationsManager.Instance.notificationGroupMetaInfos[i].iconName;
        button.innerColour = NotificationsManager.Instance.notificationGroupMetaInfos[i].backgroundColour;
        EventDelegate onClickDelegate = new EventDelegate();
        // Clicking calls SelectedFilter on the message scroller, with the group name as its first
        // parameter.
        onClickDelegate.Set(NotificationsManager.Instance.messageScroller, "SelectedFilter");
        onClickDelegate.parameters[0].value = button.title;
        button.onClick = onClickDelegate;
        popupButtons[addIndex + 1] = button;
        addIndex += 1;
      }

      PopupButton allButton = new PopupButton();
      allButton.title = "All";
      allButton.labelKey = "GalleryPanel15";
      allButton.iconName = "MAK_64px_Message";
      allButton.innerColour = new Color(43f / 255f, 171f / 255f, 227f / 255f);
      EventDelegate allOnClickDelegate = new EventDelegate();
      allOnClickDelegate.Set(NotificationsManager.Instance.messageScroller,  "SelectedFilter");
      allOnClickDelegate.parameters[0].value = "All";
      allButton.onClick = allOnClickDelegate;
      // "All" is put at index 0 so it becomes the default selection, both here and in
      // ResetSelected.
      popupButtons[0] = allButton;

      _selectedPopupButton = popupButtons[0];
    }
  }

  /// <summary>
  /// Only the field changes; the sprite and label shown stay as they were until SetSelected or
  /// RefreshSelectedIcon runs.
  /// </summary>
  public void ResetSelected() {
    if (popupButtons.Length > 0)
      _selectedPopupButton = popupButtons[0];
  }

  public void OnClick() {
    // With manualTrigger set, a click does nothing, and other code must call Toggle, Open or
    // Close.
    if (!manualTrigger)
      Toggle();
  }

  public void Toggle() {
    if (_open)
      Close();
    else
      Open();
  }

  public void Open() {
    popupPanel.gameObject.SetActive(true);
    gameObject.SetActive(false);

    // The selected button is never tweened, so it stays where it spawned in the grid while the
    // options move away from it.
    _buttons.Add(CreatePopupButton(_selectedPopupButton));

    MasterAudio.PlaySoundAndForget("OpenPopup");

    List<PopupButton> activePopups = new List<PopupButton>();
    
    if (isScopePopup) {
      // These branches are tested in order and the first match wins: with no code and no Google
      // classes, only world and mine are listed, even if a viewing policy is set.
      if (UserSettings.Instance.codeID == 0 && SocialManager.Instance.googleClasses.Count == 0) {
        activePopups.Add(GetButtonByTitle("world"));
        activePopups.Add(GetButtonByTitle("mine"));
      } else if (SocialManager.Instance.m_eViewingPolicy == EnuPolicyScope.Class || 
        (UserSettings.Instance.codeID == 0 && SocialManager.Instance.googleClasses.Count > 0)) {
          activePopups.Add(GetButtonByTitle("class"));
          activePopups.Add(GetButtonByTitle("mine"));
      } else if (SocialManager.Instance.m_eViewingPolicy == EnuPolicyScope.School) {
        activePopups.Add(GetButtonByTitle("school"));
        activePopups.Add(GetButtonByTitle("class"));
        activePopups.Add(GetButtonByTitle("mine"));
      } else if (SocialManager.Instance.m_eViewingPolicy == EnuPolicyScope.AllSchools ||
                 SocialManager.Instance.m_eViewingPolicy == EnuPolicyScope.Worldwide) {
        activePopups.Add(GetButtonByTitle("world"));
        activePopups.Add(GetButtonByTitle("school"));
        activePopups.Add(GetButtonByTitle("class"));
        activePopups.Add(GetButtonByTitle("mine"));
      }
      // The teacher option needs both a "teacher" button in the array and either a live code
      // (codeID > 0) or at least one Google class.
      if (GetButtonByTitle("teacher") != null) {
        // Check code is not live and switching mode - don't allow them to go into teacher mode.
        if (UserSettings.Instance.codeID > 0 || SocialManager.Instance.googleClasses.Count > 0)
          activePopups.Add(GetButtonByTitle("teacher"));
      }
      
      // User may also be a google student with classes online.
      if (SocialManager.Instance.googleClasses.Count > 0) {
        for (int i = 0; i < SocialManager.Instance.googleClasses.Count; ++i) {
          GoogleClass googleClass = SocialManager.Instance.googleClasses[i];
          // Each Open builds a fresh button per Google class, so the selected class is matched by
          // its label, not by reference; otherwise it would be listed twice.
          if (_selectedPopupButton != null && _selectedPopupButton.customLabel == googleClass.title)
            continue;
          PopupButton createdPopUpButton = new PopupButton();
          createdPopUpButton.iconName = "google-classroom64";
          createdPopUpButton.title = googleClass.title;
          createdPopUpButton.customLabel = googleClass.title;
          EventDelegate googleClassCodeOnClickDelegate = new EventDelegate();
          // SelectedGoogleClass receives this new PopupButton; CreatePopupButton then adds
          // SetSelected to the same click, so the class also becomes the selection.
          googleClassCodeOnClickDelegate.Set(this, "SelectedGoogleClass");
          googleClassCodeOnClickDelegate.parameters[0].value = createdPopUpButton;
          createdPopUpButton.onClick = googleClassCodeOnClickDelegate;
          activePopups.Add(createdPopUpButton);
        }             
      }
    } else if (isDesignTypePopup) {      
      foreach (PopupButton createPopupButton in popupButtons) {
        // These four titles never appear in a design-type list, whatever the gallery type.
        if (createPopupButton.title == "Users" || createPopupButton.title == "Missions" || 
          createPopupButton.title == "Mazes" || createPopupButton.title == "HeroParts") {
          continue;
        }
        if (DesignManager.Instance.galleryType == DesignManager.GalleryType.Regular) {
          if (createPopupButton.title.ToLower() == "all") {
            // This changes the shared PopupButton, so the icon and extended label stay in place
            // until the other gallery type sets them again.
            createPopupButton.iconName = "MAK_64px_All_Rubix";
            createPopupButton.extendedLabelKey = "LabelAllGalleryExtended";
          }
          // In the regular gallery, titles containing "Hero" are dropped except HeroLook; for
          // example, "HeroBody" is hidden and "HeroLook" is shown.
          if (!createPopupButton.title.Contains("Hero") || createPopupButton.title == "HeroLook" || createPopupButton.title == "HeroParts") {
            activePopups.Add(createPopupButton);
          }
        }
        
        else { //EnuGallery.HeroGallery
          if (createPopupButton.title.ToLower() == "all") {
            createPopupButton.iconName = "MAK_64px_All_Hero";
            createPopupButton.extendedLabelKey = "LabelAllHeroPartsExtended";
          }
          // The hero gallery lists "all" (in any case) and every title containing "Hero";
          // HeroParts was already skipped above.
          if (createPopupButton.title.ToLower() == "all" || (createPopupButton.title.Contains("Hero") && 
            createPopupButton.title != "HeroParts")) {
            activePopups.Add(createPopupButton);
          }
        }
      }
    }
      else if (isMessagesPopup) {
        //this is the comment popup message
      foreach (PopupButton createPopupButton in popupButtons) {
        // While comments are banned, the Comments and Mentions filters are hidden.
        if (SocialManager.Instance.banComments && (createPopupButton.title == "Comments" || createPopupButton.title == "Mentions")) {
          continue;
        }
        activePopups.Add(createPopupButton);
      }
    } else {
      // its the options popup //Not really a popup...
      activePopups.AddRange(popupButtons);
    }

    int popupIndex = 0;
    for (int i = 0; i < activePopups.Count; i++) {
      PopupButton popupButton = activePopups[i];
      
      // Not available to user at this time, or selected button.
      if (popupButton == _selectedPopupButton || popupButton.active == false)
        continue;
      
      GameObject gameObject = CreatePopupButton(popupButton);
      _buttons.Add(gameObject);

      // popupIndex counts only the spawned options, so skipped entries leave no holes. Example:
      // popupIndex 7 gives row 1 and column 2, so the target is (xGap, -2 * gap). Because column
      // starts at 1, no option ever uses the y = 0 slot.
      int row = Mathf.FloorToInt(popupIndex / 6f);
      int column = popupIndex % 6 + 1;

      float xPos = row * xGap;
      float yPos = -(column * gap);

      // Each option moves from where it spawned to its slot over 0.5 seconds, using local
      // coordinates.
      iTween.MoveTo(gameObject, iTween.Hash("position", new Vector3(xPos, yPos, 0), "islocal", true, "time", 0.5f, "easetype", "easeOutCubic"));

      popupIndex += 1;
    }

    _open = true;
  }

  public void ToggleHeroPartButtons() {
    
    Close();
    
  }
  
  /// <summary>
  /// Returns the spawned button named "HeroParts", or null if none is open.
  /// </summary>
  private Transform GetHeroPartParentButton() {
    foreach (GameObject button in _buttons)
      if (button.name == "HeroParts")
        return button.transform;
    return null;
  }
  
  private GameObject CreatePopupButton(PopupButton popupButton, Transform spawnParent = null) {
    // The grid is moved to this button's screen position, projected through the popups camera, so
    // the list opens over the button even though the two are seen by different cameras.
    if (cam != null)
    {
      Vector3 screenPos = cam.WorldToScreenPoint(transform.position);
      Vector3 pos = ReferenceManagerSplash.Instance.popupsCamera.ScreenToWorldPoint(screenPos);
      buttonGrid.transform.position = pos;
    }
    GameObject gameObject = NGUITools.AddChild(buttonGrid.gameObject, popupButtonPrefab);
    gameObject.name = popupButton.title;

    if (spawnParent != null)
      gameObject.transform.position = spawnParent.position;

    UISprite icon = gameObject.transform.Find("icon").GetComponent<UISprite>();
    icon.spriteName = popupButton.iconName;
    // After MakePixelPerfect, an explicit icon size wins; otherwise any sprite wider than 64 is
    // forced to 64x64, even if it is not square.
    icon.MakePixelPerfect();
    if (popupButton.iconWidth > 0) {
      icon.width = popupButton.iconWidth;
      icon.height = popupButton.iconHeight;
    } else if (icon.width > 64) {
      icon.width = 64;
      icon.height = 64;
    }

    // The two flag icons are nudged up by an amount chosen by the object's name, which is the
    // button title: 3 for "ready", 3.7 for "all" and 2.4 for any other title.
    if (popupButton.iconName == "MAK_Challenge - Green Flag 80px" ||
        popupButton.iconName == "MAK_Finish Buttons_Finish Flag") {
      Vector3 localPosition = gameObject.transform.Find("icon").GetComponent<Transform>().localPosition;

      if (gameObject.name == "ready") {
        localPosition.y += 3;
      } else if (gameObject.name == "all") {
        localPosition.y += 3.7f;
      }
      else {
        localPosition.y += 2.4f;
      }
      gameObject.transform.Find("icon").GetComponent<Transform>().localPosition = localPosition;
    }
      
    gameObject.transform.Find("inner").GetComponent<UISprite>().color = popupButton.innerColour;

    // Custom Label allow a user to enter in any label they wish.
    if (!string.IsNullOrEmpty(popupButton.customLabel)) {
      gameObject.transform.Find("label").GetComponent<UILabel>().text = popupButton.customLabel;
    }
    else {
      // A non-empty extended key is preferred over labelKey; a customLabel, checked first,
      // overrides both.
      string popupLabelKey = popupButton.extendedLabelKey != null && popupButton.extendedLabelKey != string.Empty
        ? popupButton.extendedLabelKey
        : popupButton.labelKey;
      string popupLabel = LanguageManager.Instance.GetTextValue(popupLabelKey);
      gameObject.transform.Find("label").GetComponent<UILabel>().text = popupLabel;
    }

    // The option's own delegate is added first, and SetSelected after it.
    gameObject.GetComponent<UIButton>().onClick.Add(popupButton.onClick);

    // These four titles run only their own delegate and never become the selection.
    if (popupButton.title != "HeroParts" && popupButton.title != "Missions" &&
        popupButton.title != "Mazes" && popupButton.title != "Users") {
      EventDelegate onClickDelegate = new EventDelegate();
      onClickDelegate.Set(this, "SetSelected");
      onClickDelegate.parameters[0].value = popupButton;
      gameObject.GetComponent<UIButton>().onClick.Add(onClickDelegate);
    }

    return gameObject;
  }

  /// <summary>
  /// Linear search that returns the first button with exactly this title, or null.
  /// </summary>
  private PopupButton GetButtonByTitle(string title) {
    foreach (PopupButton button in popupButtons) {
      if (button.title == title)
        return button;
    }
    return null;
  }

  /// <summary>
  /// First match wins: titles equal ignoring case, both titles starting with lowercase "top", or
  /// the given title equal to the button title with its spaces removed, ignoring case (for example
  /// "mymaze" matches "My Maze"). If nothing matches, nothing changes.
  /// </summary>
  public void SetSelectedByTitle(string title) {
    if (isMessagesPopup) {
      if (popupButtons == null || popupButtons.Length == 0) {
        //Run coroutine for some amount of time until they are loaded.
        if (_setSelectedCoroutine != null) {
          // Any pending retry is stopped first, so only the most recent title gets applied once
          // the buttons exist.
          StopCoroutine(_setSelectedCoroutine);
        }
        //force the object on button selection
        _setSelectedCoroutine = SetSelectedCoroutine(title);
        StartCoroutine(_setSelectedCoroutine);
        return;
      }
    }
    
    foreach (PopupButton potentialSelected in popupButtons) {
      if (potentialSelected.title.ToLower() == title.ToLower() ||
          (title.StartsWith("top") && potentialSelected.title.StartsWith("top")) ||
          title.ToLower() == potentialSelected.title.Replace(" ", "").ToLower()) {
        SetSelected(potentialSelected);
        return;
      }
    }
  }

  private IEnumerator _setSelectedCoroutine;
  private IEnumerator SetSelectedCoroutine(string title)
  {
    // Polls every 0.1 seconds until Start has filled the array; the repeated call then gets past
    // the empty check.
    while (popupButtons.Length == 0)
    {
      yield return new WaitForSeconds(0.1f);
    }
    SetSelectedByTitle(title);
  }
  
  /// <summary>
  /// Passes the class title, kept in customLabel, to the design manager and then fires
  /// onGoogleClassClick.
  /// </summary>
  public void SelectedGoogleClass(PopupButton popupButton) {
    DesignManager.Instance.SelectGoogleClass(popupButton.customLabel);
    onGoogleClassClick.Execute();
  }

  /// <summary>
  /// Unlike the spawned buttons, the collapsed label always uses labelKey and ignores
  /// extendedLabelKey, and its size limit is 62 rather than 64. Selecting an option also closes the
  /// popup.
  /// </summary>
  public void SetSelected(PopupButton popupButton) {
    _selectedPopupButton = popupButton; 
     
    if ((isDesignTypePopup) && (popupButton.title.ToLower() == "all")) {
      if (DesignManager.Instance.galleryType == DesignManager.GalleryType.Regular) {
        popupButton.iconName = "MAK_64px_All_Rubix";
      }
      else {
        popupButton.iconName = "MAK_64px_All_Hero";
      }
    }

    selectedSprite.spriteName = popupButton.iconName;
    selectedSprite.MakePixelPerfect();
    if (popupButton.iconWidth > 0) {
      selectedSprite.width = popupButton.iconWidth;
      selectedSprite.height = popupButton.iconHeight;
    } else if (selectedSprite.width > 62) {
      selectedSprite.width = 62;
      selectedSprite.height = 62;
    }

    selectedBackground.color = popupButton.innerColour;
    // Custom Label allow a user to enter in any label they wish.
    if (string.IsNullOrEmpty(popupButton.customLabel))
      selectedLabel.text = LanguageManager.Instance.GetTextValue(popupButton.labelKey);
    else
      selectedLabel.text = popupButton.customLabel;

    Close();
  }

  /// <summary>
  /// Sets the flag on the first button with a matching title; Open skips buttons whose flag is
  /// false, and an unknown title changes nothing.
  /// </summary>
  public void SetActiveState(string title, bool active) {
    foreach (PopupButton popupButton in popupButtons) {
      if (popupButton.title != title) continue;

      popupButton.active = active;
      return;
    }
  }

  public void Close() {
    if (!_open)
      return;

    // Destroys every spawned button, including the selected one added first.
    for (int i = (_buttons.Count - 1); i >= 0; --i) {
      Destroy(_buttons[i]);
    }
    _buttons.Clear();

    popupPanel.gameObject.SetActive(false);
    gameObject.SetActive(true);

    _heroPartsShowing = false;

    _open = false;
  }

  /// <summary>
  /// Acts only for messages popups, and updates the icon, size and colour but not the label. If
  /// Start has not yet set a selection, it waits for one and then runs again.
  /// </summary>
  public void RefreshSelectedIcon() {
    if (isMessagesPopup) {
      if (_selectedPopupButton == null)
      {
        //Run coroutine for some amount of time until they are loaded.
        if (_refreshSelectedCoroutine != null) {
          StopCoroutine(_refreshSelectedCoroutine);
        }

        _refreshSelectedCoroutine = RefreshSelectedIconWhenInitialised();
        StartCoroutine(_refreshSelectedCoroutine);
        return;
      }

      selectedSprite.spriteName = _selectedPopupButton.iconName;
      selectedBackground.color = _selectedPopupButton.innerColour;
      selectedSprite.MakePixelPerfect();

      if (_selectedPopupButton.iconWidth > 0)
      {
        selectedSprite.width = _selectedPopupButton.iconWidth;
        selectedSprite.height = _selectedPopupButton.iconHeight;
      }
      else if (selectedSprite.width > 62)
      {
        selectedSprite.width = 62;
        selectedSprite.height = 62;
      }
    }
  }

  private IEnumerator _refreshSelectedCoroutine;

  private IEnumerator RefreshSelectedIconWhenInitialised()
  {
    // Polls every 0.1 seconds until Start has picked the default "All" button.
    while (_selectedPopupButton == null)
    {
      yield return new WaitForSeconds(0.1f);
    }
    RefreshSelectedIcon();
  }
}
