/*
 * Runs the design gallery: it loads local designs into the owned set, fills recycled gallery tiles
 * as they scroll into view, merges search and featured results into lists whose positions match
 * gallery positions, deletes designs, and filters and sorts owned designs. Results land in
 * searchedDesigns or featuredDesigns, StartShowDesigns starts a ShowDesigns coroutine, and
 * GalleryItemWrapped reads the design for each tile's realIndex from whichever list fits the
 * current gallery and connection state. currentGalleryStartIndex and currentGalleryEndIndex track
 * the visible window, and thisGalleryCompleteItemCount holds the known total, with -1 meaning
 * unknown. ResetGallery and SetEndOfGallery set these values, and currentlyResettingGallery stops
 * tiles from being filled while they run.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using SmartLocalization;

public partial class DesignManager : MonoBehaviour {

  /// <summary>
  /// Coroutine that waits for MakerAssets to fill localDesignList, then decides ownership for each
  /// design whose UID is not yet in ownedDesigns. Designs are claimed for the logged-in user if
  /// they have no author, or if they belong to the default user while a different real user is
  /// logged in. Claimed designs are saved, and designs by the current or default user are added to
  /// ownedDesigns.
  /// </summary>
  public System.Collections.IEnumerator LoadLocalDesigns() {
    localDesignList.Clear();
    yield return StartCoroutine(MakerAssets.Instance.LoadLocalDesigns());
    foreach (DesignInfo designInfo in localDesignList) {
      if (!ownedDesigns.ContainsKey(designInfo.globalUID)) {
        // Claiming only happens once a user ID exists; before login the designs keep their stored
        // author.
        if (SocialManager.Instance.m_nUserID != 0) { 
          // Example: with m_nUserID 7 and m_nDefaultUserID 1, a design whose author is 0 or 1 is
          // rewritten to author 7; with m_nUserID 1 nothing is rewritten.
          if (designInfo.authorID == 0 || (designInfo.authorID == SocialManager.Instance.m_nDefaultUserID && SocialManager.Instance.m_nUserID != SocialManager.Instance.m_nDefaultUserID)) {
            // default designs that used to be button children were getting clogged on initial loading before log in - added !islogged in check to avoid capturing them
            designInfo.authorID = SocialManager.Instance.m_nUserID;
            designInfo.authorName = SocialManager.Instance.m_sUsername;
            designInfo.authorPictureUrl = SocialManager.Instance.m_sUserPictureUrl;
            designInfo.SaveMetadata(true);
          }
        }
        // A design claimed above now has the current user as author, so it passes this check too.
        if (designInfo.authorID == SocialManager.Instance.m_nUserID || designInfo.authorID == SocialManager.Instance.m_nDefaultUserID) {
          ownedDesigns.Add(designInfo.globalUID, designInfo);
        }
      }
    }
    // The list is only a staging area for this pass, so it is emptied once its designs have been
    // sorted into ownedDesigns.
    localDesignList.Clear();
    // The loading flag is cleared only after every loaded design has been checked for ownership.
    MakerAssets.Instance.isLoadingLocalDesigns = false;
  }


  /// <summary>
  /// Called for each recycled tile as it wraps into view; realIndex is the tile's position in the
  /// whole gallery list, not its child index.
  /// </summary>
  public void GalleryItemWrapped(GameObject galleryObject, int index, int realIndex, bool changingGallery, bool down) {
    if (galleryObject == null || wrapContent == null) {
      Debug.Log("GalleryItemWrapped with null galleryObject "+galleryObject+" or wrapContent "+wrapContent);
      return;
    }
    BrowserItemClick browserItem = galleryObject.GetComponent<BrowserItemClick>();
    if (browserItem == null) {
      Debug.Log("GalleryItemWrapped with null browserItem");
      return;
    }

    // realIndex is stored before any early return, so GetBrowserItemByIndex still finds the tile
    // while galleries are switching.
    browserItem.realIndex = realIndex;
    browserItem.Clear();

    // While the gallery is switching, the tile stays cleared and no window or batch bookkeeping
    // runs.
    if (changingGallery) return;
    
    bool bFoundDesign = false;
    //*** LOCAL DESIGNS //////////
    List<DesignInfo> localScopedSortedList = new List<DesignInfo>();
    // When offline, the source is My Designs (owned and sorted) or the default designs minus
    // excluded UIDs. A type filter other than "All" then removes entries, walking backwards so
    // RemoveAt never skips an item.
    if (!SocialManager.Instance.m_bIsConnectedToInternet) {
      localScopedSortedList.AddRange(currentGallery == buttonMyDesigns ? GetFilteredOwnedDesigns(Search.Instance.CurrentSelectedSort) : GetFilteredDefaultDesigns());
      if (Search.Instance.CurrentSelectedType != "All") {
        for (int i = localScopedSortedList.Count - 1; i >= 0; i--) {
          if (!Search.Instance.DoesDesignMatchType(localScopedSortedList[i])) {
            localScopedSortedList.RemoveAt(i);
          }
        }
      }
    }
    //*** LOCAL DESIGNS //////////

    List<DesignInfo> listTemplate = (!SocialManager.Instance.m_bIsConnectedToInternet ? localScopedSortedList : (
      ((currentGallery == buttonGallery || currentGallery == buttonOtherUsersDesigns || buttonClearResultsObject.gameObject.activeSelf) && Search.Instance.CurrentSelectedScope != "Mine") 
        ? searchedDesigns : (
          currentGallery == buttonMyDesigns || Search.Instance.CurrentSelectedScope == "Mine" ? 
            GetFilteredOwnedDesigns(Search.Instance.CurrentSelectedSort) : null
        )));
    // The list was chosen above. Offline uses the local list. Online, searchedDesigns is used for
    // the gallery, for other users' designs, or while clear-results is shown, unless the scope is
    // "Mine". My Designs or the "Mine" scope use the filtered owned designs, and any other case
    // gives null.
    if (listTemplate == null) {
      Debug.LogWarning("listTemplate is null in GalleryItemWrapped - aborting");
      return;
    }
    // The tile reads from a copy, so later changes to the chosen list do not affect this lookup.
    List<DesignInfo> sortedList = new List<DesignInfo>(listTemplate);

    if (sortedList == null) {
      Debug.LogWarning("SortedList is null in GalleryItemWrapped - aborting");
      return;
    }

    // Tiles are filled only outside a reset and only for indexes inside the list.
    if (!currentlyResettingGallery && realIndex >= 0 && realIndex < sortedList.Count) {
      if (realIndex >= sortedList.Count) {
        Debug.Log("Sorted list doesn't match list template - child index - "+realIndex+" list has "+sortedList.Count);
      } else { // current in bounds
        // Entries can be null because AddSearchResults pads gaps with nulls when a later batch
        // arrives first.
        DesignInfo di = sortedList[realIndex];
        if (di != null) {
          if (!browserItem.gameObject.activeSelf) browserItem.gameObject.SetActive(true);
          browserItem.SetDesignInfo(di);
          browserItem.RefreshDesignInfo();
          // Thumbnail work is skipped while a request for this design is still pending.
          if (di.waitingForResponse == false) {
            // A cached snapshot is shown at once; otherwise the cover is fetched over the network
            // only if a thumbnail URL exists and the device is online.
            if (di.GetThumbnailSnapshot() != null) {
                browserItem.OnImageReceived();
            }
            else if (di.GetThumbnailSnapshot() == null && di.thumbnailUrl != "" && SocialManager.IsConnectedToInternet) {
              // local thumbnail not yet loaded, try via the network
              StartCoroutine(SocialManager.Instance.GetCoverPicture(di, true, true, browserItem.gameObject, "", realIndex));
            }
          }
          // Marking the tile as filled stops the batch load and the hiding step below.
          bFoundDesign = true;

        } else {
          // Logs every null slot so gaps left by padding can be seen.
          Debug.LogWarning("Trying to set gallery item with null designInfo in searchedList (probably filled with null because we received later results first)");
          for (int i = 0; i < sortedList.Count; i++) {
            if (sortedList[i] == null) Debug.Log("idx "+i+" - is null");
          }
        }
      }
    } else if (realIndex < 0 || realIndex >= sortedList.Count) {
      Debug.LogWarning("Gallery index out of range: "+childIndex+" out of "+sortedList.Count);
    }

    // Only the first tile of a row moves the window. Example with 3 columns and a window of 0–20:
    // tile 21 spans 21–23, so the end becomes 23 and the start becomes 3; later, tile 0 is below
    // 3, so the start becomes 0 and the end drops by 3 to 20.
    if (realIndex % wrapContent.columnCount == 0) {
      int firstColumnIdx = realIndex;
      int lastColumnIdx = firstColumnIdx+wrapContent.columnCount-1;
      if (firstColumnIdx < currentGalleryStartIndex) {
        currentGalleryStartIndex = firstColumnIdx;
        currentGalleryEndIndex = currentGalleryEndIndex-wrapContent.columnCount;
      } else if (lastColumnIdx > currentGalleryEndIndex) {
        currentGalleryEndIndex = lastColumnIdx;
        currentGalleryStartIndex = currentGalleryStartIndex+wrapContent.columnCount;
      }

      // Scroll analytics fire each time the start passes the last logged start by more than 30.
      // Example: with a last value of 0, a start of 33 logs, and the next log needs more than 63.
      if (currentGalleryStartIndex > _lastGalleryStartEventIdx + 30) {
        AnalyticsManager.Instance.shownGalleryEngagement = true;
        AnalyticsManager.Instance.LogEvent("Gallery:Scroll", currentGalleryStartIndex);
        _lastGalleryStartEventIdx = currentGalleryStartIndex;
      }
    }
    if (!currentlyResettingGallery) {
      // An empty tile at a multiple of gallerySearchLimit asks for the next batch while online, as
      // long as the total is unknown (-1) or not yet reached. startIdx is the first index of the
      // window's last row; for example, an end of 23 with 3 columns gives 21.
      if (realIndex % gallerySearchLimit == 0 && SocialManager.Instance.m_bIsConnectedToInternet && !bFoundDesign) {
        if (realIndex < thisGalleryCompleteItemCount || thisGalleryCompleteItemCount == -1) {
          // load an extra batch
          int startIdx = currentGalleryEndIndex-wrapContent.columnCount+1;
          Search.Instance.OnSubmit(Search.Instance.sPreviousInputText, false, startIdx);
          // Returning leaves the tile cleared until the requested results are shown.
          return;
        }
      }
      // Once the total is known, empty tiles at or past the last index are hidden.
      if (bFoundDesign == false && thisGalleryCompleteItemCount != -1 && realIndex >= thisGalleryCompleteItemCount-1) {
        browserItem.gameObject.SetActive(false);
      }
    }
  }

  /// <summary>
  /// Adds the design once per UID and rebuilds My Designs if it is the open tab, so the new design
  /// appears.
  /// </summary>
  public void AddNewOwnedDesign(DesignInfo canvasInfo) {
    if (!ownedDesigns.ContainsKey(canvasInfo.globalUID)) {
      ownedDesigns.Add(canvasInfo.globalUID, canvasInfo);
    }
    if (buttonMyDesigns.isSelected) {
      ChangeGallery(buttonMyDesigns, true);
    }
  }
  /// <summary>
  /// Replaces every held copy of the same UID with the newer object: the selected design, owned,
  /// searched and previewed entries. Designs not yet previewed are appended to previewedDesigns.
  /// </summary>
  public void AddPreviewedDesign(DesignInfo canvasInfo, bool addToGallery = true) {
    if (selectedDesign != null && selectedDesign.globalUID == canvasInfo.globalUID) {
      selectedDesign = canvasInfo;
    }

    if (ownedDesigns.ContainsKey(canvasInfo.globalUID)) {
      ownedDesigns[canvasInfo.globalUID] = canvasInfo;
    }

    if (ListContainsDesign(searchedDesigns, canvasInfo.globalUID)) {
      searchedDesigns[GetIndexOfDesignInList(searchedDesigns, canvasInfo.globalUID)] = canvasInfo;
    }

    if (ListContainsDesign(previewedDesigns, canvasInfo.globalUID)) {
      previewedDesigns[GetIndexOfDesignInList(previewedDesigns, canvasInfo.globalUID)] = canvasInfo;
    } else {
      previewedDesigns.Add(canvasInfo);
    }
    
  }

  /// <summary>
  /// Chooses the design from the editor when it is open, otherwise the selected design. Designs
  /// marked for a challenge or a path challenge only get an info popup. Other designs get a yes/no
  /// popup that reports back by calling ConfirmDeleteDesignFromPopup on this object by name.
  /// </summary>
  public void DeleteDesignByUserRequest() {
    AnalyticsManager.Instance.LogEvent("SGI:Button:Delete");
    LanguageManager lang = LanguageManager.Instance;

    DesignInfo thisDesign = ShapeManager.Instance != null && ShapeManager.Instance.isEditorEnabled ? ShapeManager.Instance.GetDesign() : selectedDesign;
    if (ChallengeManager.Instance.IsMarkedChallenge(thisDesign)) {
      PopupManager.Instance.ShowInfoPopup(
          lang.GetTextValue("PopupTitleCantDelete"),
          lang.GetTextValue("PopupContentCantDelete"),
          lang.GetTextValue("ButtonOk"));
      return;
    }
    if (ChallengeManager.Instance.IsPathChallenge(thisDesign)) {
      PopupManager.Instance.ShowInfoPopup(
          lang.GetTextValue("PopupTitleCantDelete"),
          lang.GetTextValue("PopupContentCantDeletePath"),
          lang.GetTextValue("ButtonOk"));
      return;
    }

    PopupManager.Instance.ShowYesNoPopup 
      (lang.GetTextValue("DialogTitle7"),
      lang.GetTextValue("DialogContent8"),
      lang.GetTextValue("ButtonYes"),
      lang.GetTextValue("ButtonNo"), gameObject, "ConfirmDeleteDesignFromPopup", PopupType.delete);
  }

  /// <summary>
  /// The popup calls this by the method name passed as a string, so renaming it breaks the
  /// callback.
  /// </summary>
  void ConfirmDeleteDesignFromPopup(bool confirmed) {
    DeleteDesignConfirmation(confirmed);
  }

  public void DeleteDesignConfirmation(bool bConfirmed, DesignInfo thisDesign = null) {
    if (bConfirmed)

    {
      // Priority: the explicit argument first; then the selected design if the editor is on a Hero
      // design while the home page camera is enabled; then the editor's design; otherwise the
      // selected design.
      DesignInfo o = thisDesign != null ? thisDesign : ShapeManager.Instance != null && ShapeManager.Instance.isEditorEnabled && ShapeManager.Instance.GetDesign().designType == EnuDesignType.Hero && ReferenceManagerStart.Instance.homePageCamera.enabled ? selectedDesign : ShapeManager.Instance != null && ShapeManager.Instance.isEditorEnabled ? ShapeManager.Instance.GetDesign() : selectedDesign;
      // The design is flagged as deleted, not removed; GetFilteredOwnedDesigns and
      // UpdateNewDesignsBadge skip flagged designs.
      o.isDeleted = true;
      if (ShapeManager.Instance.lastEditedDesignId == o.globalUID) {
        ShapeManager.Instance.lastEditedDesignId = "";  // so we don't re-open later
      }
      DarkTonic.MasterAudio.MasterAudio.PlaySoundAndForget("DesignDeleted");
      // Saving and server deletion only apply to designs this user owns.
      if (ownedDesigns.ContainsKey(o.globalUID)) {
        if (o.isDataLoaded) {
          // Metadata is saved only when the design's data is loaded, so the deleted flag is
          // persisted.
          o.SaveMetadata(true);
        }
        // Without login and a connection, only the local deleted flag records the deletion.
        if (SocialManager.IsLoggedIn && SocialManager.IsConnectedToInternet) {
          SocialManager.Instance.DeleteLevel(o.globalUID, HandleSocialEvents.Instance.gameObject);
        }
        // remove old design if it is still in the gallery
        if (HomeMenu.Instance.myDesignsTab.isSelected) {
          ChangeGallery(buttonMyDesigns, true);
        }
      }

      // Designs whose type value is 100 or more also have their related mesh removed by UID.
      if ((int)o.designType >= 100) {
        MeshManager.Instance.RemoveDesignRelatedMesh(o.globalUID);
      }
      
      // If the deleted design was selected, the selection is cleared and the selected-item panel
      // is hidden.
      if (o != null && selectedDesign != null && o.globalUID == selectedDesign.globalUID) {
        selectedGalleryItem = null;
        selectedDesign = null;
        HideSelectedGalleryItem(true);
      }

      // The UID is also removed from challenges and the competition so they no longer reference
      // it.
      ChallengeManager.Instance.RemoveDesignFromAnyChallenges(o.globalUID);
      Competition.Instance.RemoveDesignFromCompetition(o.globalUID);

      // The deletion may have removed the last new design, so the badge is recomputed.
      UpdateNewDesignsBadge();

      // In the editor, the canvas is cleared and the editor closes to the current home tab. If the
      // profile was being opened, the profile panel is shown and any pending chatbot response is
      // filled.
      if (ShapeManager.Instance != null && ShapeManager.Instance.isEditorEnabled) {    
        ShapeManager.Instance.ClearCanvas(true, true);
        LeaveEditor(false, false, false, false, HomeMenu.Instance.GetSelectedTab());
        if (UserSettings.Instance.openingProfile) {
          UserSettings.Instance.OnShowProfileMasterPanelClicked(false);
          if (NotificationsManager.Instance.readyToFillResponse) {
            NotificationsManager.Instance.FillChatbotResponse();
          }
        }

      } else if (currentGallery == null) { // if the current gallery wasn't a main button gallery, refresh the search 
        // Outside the editor with no main gallery button selected, the previous gallery is
        // restored and the last search is run again, so the deleted design drops out of the
        // results.
        currentGallery = previousGallery;
        Search.Instance.OnSubmit(Search.Instance.sPreviousInputText, Search.Instance.sPreviousSearchDescription);
      }
      // A hero part sub-edit is completed after the deletion and cancelled when the deletion is
      // cancelled.
      if (HeroEditor.Instance.inPartSubedit) {
        HeroEditor.Instance.PartCreateEditCancelComplete();
      }
    } else {// delete canceled
      // On cancel, the editor's palette row is shown again and any pending chatbot response is
      // dropped.
      AnalyticsManager.Instance.LogEvent("SGI:Delete:Cancel");
      if (ShapeManager.Instance.isEditorEnabled) {
        ReferenceManagerStart.Instance.paletteButtons[0].transform.parent.gameObject.SetActive(true);
      }
      if (NotificationsManager.Instance.readyToFillResponse) {
        NotificationsManager.Instance.readyToFillResponse = false;
      }

      if (HeroEditor.Instance.inPartSubedit) {
        HeroEditor.Instance.PartCreateEditCancelCancel();
      }
    }
  }

  /// <summary>
  /// Turns the badge on at the first owned design that is new and not deleted, and only if the
  /// world is available for the user; in every other case it is turned off.
  /// </summary>
  public void UpdateNewDesignsBadge() {
    if (SocialManager.Instance.worldAvailableForUser) {
      foreach (DesignInfo o in ownedDesigns.Values) {
        if (!o.isDeleted && o.isNew)
        {
          HomeMenu.Instance.newDesignsBadge.SetActive(true);
          return;
        }
      }
    }
    HomeMenu.Instance.newDesignsBadge.SetActive(false);
  }

  /// <summary>
  /// Removes the design from every gallery list, from the mesh share queue, and through MakerAssets
  /// from storage.
  /// </summary>
  public void DeleteDesign(DesignInfo designToRemove) {
    // selectedDesign holds the same reference - don't null it out here!
    ownedDesigns.Remove(designToRemove.globalUID);
    searchedDesigns.Remove(designToRemove);
    previewedDesigns.Remove(designToRemove);
    recentlyUsedDesigns.Remove(designToRemove);

    // A mesh added, shared and then deleted before its upload ends would otherwise stay queued in
    // meshesToShare.
    foreach (DataModelShape shape in designToRemove.shapeList) {
      if (shape != null) {
        // if we are deleting a design containing a mesh that we own, we must remove it also from the HandleSocialEvents.Instance.meshesToShare
        // in case the mesh was added to design, shared, then deleted before it gets a chance to finish uploading
        string thisUID = shape.modelBase.meshUID;
        HandleSocialEvents.Instance.meshesToShare.Remove(thisUID);
      }
    }

    MakerAssets.Instance.DeleteCanvas(designToRemove);
  }

  /// <summary>
  /// My Designs is rebuilt only when a tile is currently showing the design.
  /// </summary>
  public void RemoveDesignFromGallery(string uid) {
    BrowserItemClick bi = GetBrowserItemByDesignUid(uid);
    if (bi != null) {
      ChangeGallery(buttonMyDesigns, true);
    }
  }

  /// <summary>
  /// Merges featured results without duplicates; diListResults keeps only the designs that are new
  /// in this call.
  /// </summary>
  public void UpdateFeaturedDesigns(List<DesignInfo> searchResults, bool showResults = true, int startIndex = 0, EnuDesignType module = EnuDesignType.NoModule) {
    string sTextEntered = Search.Instance.sPreviousInputText.ToLower();
    List<DesignInfo> diListResults = new List<DesignInfo>();
    if (searchResults != null) {
      foreach (DesignInfo di in searchResults) {
        if (!DesignInfo.ListContains(featuredDesigns, di)) {
          diListResults.Add(di);
          featuredDesigns.Add(di);
        }
      }
      
      featuredDesignsReceived = true;
      // The first page asks for nLimit designs and later pages for one row. Example: with nLimit
      // 30, getting 12 on the first page with no search text marks all featured designs as
      // received and ends the gallery at the featured count.
      int designsRequested = startIndex == 0 ? Search.Instance.nLimit : wrapContent.columnCount;
      if (searchResults.Count < designsRequested && sTextEntered == "") {
        allFeaturedDesignsReceived = true;
        SetEndOfGallery(featuredDesigns.Count);
      }
    }

    if (showResults) {
      // -1 means the server total is unknown; otherwise the gallery end is set to that total.
      if (totalFeaturedDesigns != -1) {
        SetEndOfGallery(totalFeaturedDesigns);
      }
      if (sTextEntered == "" && module == EnuDesignType.NoModule) { //no filter
        // With no filter, only this call's new designs are shown at startIndex; with null results,
        // the whole featured list is shown from 0.
        StartShowDesigns (searchResults == null ? featuredDesigns : diListResults, startIndex);
      } else if (sTextEntered == "" && module != EnuDesignType.NoModule) { // filter by module
        // Module filtering reads a copy of featuredDesigns and shows the matches from index 0.
        List<DesignInfo> filteredDesignList = new List<DesignInfo>();
        foreach (DesignInfo di in new List<DesignInfo>(featuredDesigns)) {
          if (di.designType == module) {
            filteredDesignList.Add(di);
          }
        }
        StartShowDesigns(filteredDesignList);
      } else  { // there is a text filter
        // The text is split on commas and spaces. Titles must contain the whole entered text,
        // while tags must equal one keyword. Example: "cat, dog" gives cat and dog, so a design
        // titled "Big Cat" matches only through a tag of exactly "cat" or "dog".
        string[] keyWords = sTextEntered.Replace(',', ' ').Split(new char[]{ ' ' },System.StringSplitOptions.RemoveEmptyEntries);

        List<DesignInfo> filteredDesignList;
        // Text made only of separators gives no keywords, so all featured designs are shown.
        if (keyWords.Length == 0) {
          filteredDesignList = featuredDesigns;
        } else {
          filteredDesignList = new List<DesignInfo>();
          foreach (DesignInfo di in new List<DesignInfo>(featuredDesigns)) {
            if (di.title.ToLower().Contains(sTextEntered)) {
              filteredDesignList.Add(di);
            } else {
              foreach (DataModel.DataModelTag tag in di.tagDatas) {
                if (System.Array.IndexOf(keyWords, tag.text) >= 0) {
                  filteredDesignList.Add(di);
                  break;
                }
              }
            }
          }
        }
        StartShowDesigns(filteredDesignList);
      }
    }
  }

  /// <summary>
  /// Places each new result at startIndex plus its position in the batch, so list indexes match
  /// gallery indexes. Example: with 10 entries and startIndex 20, the first new design adds 10
  /// nulls at 10–19 and lands at 20. An index already in the list is overwritten.
  /// </summary>
  public void AddSearchResults(List<DesignInfo> searchResults, int startIndex, bool showDesigns = true) {
    int designsAdded = 0;
    int i = 0;
    foreach (DesignInfo di in searchResults) {
      if (!DesignInfo.ListContains(searchedDesigns, di)) {
        int atIdx = startIndex+i;
        if (searchedDesigns.Count > atIdx) {
          searchedDesigns[atIdx] = di;
        } else {
          if (searchedDesigns.Count < atIdx) {
            int listPaddings = atIdx-searchedDesigns.Count;
            for (int p = 0; p < listPaddings; p++) {
              // insert nulls so that the displayed list indexes match the list index
              searchedDesigns.Add(null);
            }
          }
          searchedDesigns.Add(di);
        }
        designsAdded++;
      }
      // update items in the previewList, if one has been returned, as it will have new view counts etc.
      if (ListContainsDesign(previewedDesigns, di.globalUID)) {
        previewedDesigns[GetIndexOfDesignInList(previewedDesigns, di.globalUID)] = di;
      }
      // The position advances for duplicates too, so slots follow the server's order.
      i++;
    }

    if (!showDesigns)
      return;

    // A batch lying wholly outside the visible window is stored but not shown. Example: with a
    // window of 0–20, a batch at 40 is skipped.
    if (startIndex+designsAdded < currentGalleryStartIndex ||
        startIndex > currentGalleryEndIndex) {
      // no designs show; would scroll past designs - just fill data
      return;
    }

    StartShowDesigns(searchResults, startIndex);
  }

  /// <summary>
  /// The enumerator is kept in _showDesignsIEnumerators as well as started, so the running
  /// coroutine can be referenced later.
  /// </summary>
  public void StartShowDesigns(List<DesignInfo> designList, int startIndex = 0) {
    var iEnum = ShowDesigns(designList, startIndex);
    StartCoroutine(iEnum);
    _showDesignsIEnumerators.Add(iEnum);
  }

  public void ResetGallery(bool keepSelectedDesign = false, bool showItems = false, bool dontShowHero = false) {
    // The flag stays up during the reset, so any GalleryItemWrapped call made meanwhile skips
    // filling and batch loading.
    currentlyResettingGallery = true;

    _lastGalleryStartEventIdx = 0;

    if (!keepSelectedDesign) {
      SetCurrentGalleryItem(null, dontShowHero);
    }
    
    gridPanel.GetComponent<UIScrollView>().ResetPosition();
    foreach (Transform child in wrapContent.transform) {
      // With keepSelectedDesign, the selected tile keeps its content, but it is still shown or
      // hidden like the others.
      if (!keepSelectedDesign || child != selectedGalleryItem)
        child.GetComponent<BrowserItemClick>().Clear(showItems);
      child.gameObject.SetActive(showItems);
    }
    // Tiles get realIndex values matching their child order, so after the reset the gallery starts
    // from index 0.
    for (int i = 0; i < wrapContent.transform.childCount; i++) {
      wrapContent.transform.GetChild(i).GetComponent<BrowserItemClick>().realIndex = i;
    }

    wrapContent.ResetChildPositions();
    // maxIndex stays at 500 until SetEndOfGallery gives the real total.
    wrapContent.maxIndex = 500;
    currentGalleryStartIndex = 0;
    currentGalleryEndIndex = Search.Instance.nLimit;
    // -1 marks the total as unknown, which lets GalleryItemWrapped request more batches.
    thisGalleryCompleteItemCount = -1;

    if (offlineGalleryItem != null) {
      offlineGalleryItem.gameObject.SetActive(false);
    }

    currentlyResettingGallery = false;
  }

  /// <summary>
  /// Fixes the gallery length. A repeated total is ignored, and maxIndex is total minus one, raised
  /// to at least 1; for example, totals of 0, 1 and 2 all give 1.
  /// </summary>
  public void SetEndOfGallery(int totalDesigns) {
    if (totalDesigns == thisGalleryCompleteItemCount) {
      return;
    }
    int maxIndex = totalDesigns-1;
    if (maxIndex <= 0) maxIndex = 1;
    wrapContent.maxIndex = maxIndex;
    thisGalleryCompleteItemCount = totalDesigns;
    // Example: an end of 30 with 3 columns gives 10. With a total of 6, maxIndex is 5, so the
    // scroll bar is set to 0.5 and tiles with realIndex 6 or more are hidden.
    int lastVisibleColumnIndex = currentGalleryEndIndex / wrapContent.columnCount;
    if (lastVisibleColumnIndex > maxIndex) {
      float setToValue = (float)maxIndex / lastVisibleColumnIndex;
      gridPanel.GetComponent<UIScrollView>().currentMomentum = Vector3.zero;
      gridPanel.GetComponent<UIScrollView>().verticalScrollBar.Set(setToValue, true);
      foreach (Transform child in wrapContent.transform) {
        if (child.GetComponent<BrowserItemClick>().realIndex >= totalDesigns) {
          child.gameObject.SetActive(false);
        }
      }
      
      wrapContent.minContent.y = -maxIndex * wrapContent.itemSize + 620f;
      Debug.Log("SetEndOfGallery: "
        +"currentGalleryEndIndex: "+currentGalleryEndIndex
        +" totalDesigns "+totalDesigns+" setting scroll value to "+setToValue+" and wrapcontent.mincontent to "+(-maxIndex * wrapContent.itemSize));
    }
  }

  public void SetMultipleClassesAvailable(bool multiple) {
    Debug.Log("TODO: multi class scope popups");
  }

  /// <summary>
  /// Returns the tile showing that gallery index, or null if none is showing it right now.
  /// </summary>
  public BrowserItemClick GetBrowserItemByIndex(int index) {
    foreach (Transform child in wrapContent.transform) {
      if (child.gameObject.GetComponent<BrowserItemClick>().realIndex == index) {
        return child.gameObject.GetComponent<BrowserItemClick>();
      }
    }
    return null;
  }

  /// <summary>
  /// Tiles without a design are skipped; returns null if no tile shows the UID.
  /// </summary>
  public BrowserItemClick GetBrowserItemByDesignUid(string designUID) {
    foreach (Transform child in wrapContent.transform) {
      BrowserItemClick ci = child.GetComponent<BrowserItemClick>();
      if (ci.designInfo != null && ci.designInfo.globalUID == designUID) {
        return ci;
      }
    }
    return null;
  }

  /// <summary>
  /// Merges the server's owned designs and adds each unknown UID once. A purchased design whose
  /// parent is waiting to be edited is selected and opened in the editor, and the marker is cleared
  /// so this happens only once.
  /// </summary>
  public void AddOwnedDesigns(List<DesignInfo> receivedOwnedDesigns) {
    foreach (DesignInfo di in receivedOwnedDesigns) {
      if (!ownedDesigns.ContainsKey(di.globalUID)) {
        ownedDesigns.Add(di.globalUID, di);
        if (di.parentUID != null && SelectedGalleryItem.Instance && SelectedGalleryItem.Instance.waitingToEditPurchasedParentUID != "" && SelectedGalleryItem.Instance.waitingToEditPurchasedParentUID == di.parentUID) {
          selectedDesign = di;
          StartGoToEditor("Edit", SelectedGalleryItem.Instance.editButton);
          SelectedGalleryItem.Instance.waitingToEditPurchasedParentUID = string.Empty;
        }
        // An unlinked design takes its link from the first tag starting with "_challenge":
        // "_challenge42" gives 42. The challenge data is used only if its module matches the
        // design type; int.Parse throws if the suffix is not an integer.
        if (di.linkedId == -1) {
          var tag = di.tagDatas.Where(x => x.text.StartsWith("_challenge")).FirstOrDefault();
          if (tag != null) {
            int requestLinkedId = int.Parse(tag.text.Substring("_challenge".Length));
            Challenge challenge = MakerAssets.Instance.GetTutorialWithId(requestLinkedId);
            if (challenge != null && challenge.module == di.designType) {
              di.challengeType = (int)challenge.challengeType;
              di.linkedId = requestLinkedId;
              di.linkedTitle = challenge.title;
            }
          }
        }
      }
      // Search entries are replaced even for designs that were already owned, so they hold the
      // server's copy.
      if (ListContainsDesign(searchedDesigns, di.globalUID)) {
        searchedDesigns[GetIndexOfDesignInList(searchedDesigns, di.globalUID)] = di;
      }
    }

    // remove any (deleted) designs in our local list that weren't returned in the GetOwnedDesigns request - must have been deleted elsewhere
    List<DesignInfo> ownedDesignsValues = ownedDesigns.Values.ToList();
    // Walks a copy because DeleteDesign removes from ownedDesigns. Only synced designs missing
    // from the server list are deleted; unsynced local designs stay.
    for (int i = ownedDesignsValues.Count-1; i >= 0 ; i--) {
      if (!DesignInfo.ListContains(receivedOwnedDesigns, ownedDesignsValues[i])) {
        if (ownedDesignsValues[i].isSynced) {
          Debug.LogFormat("local design {0} not returned in GetOwnedDesigns... deleting local copy", ownedDesignsValues[i].globalUID);
          DeleteDesign(ownedDesignsValues[i]);
        }
      }
    }
  }

  /// <summary>
  /// Keeps owned designs that are not deleted, match the selected type, contain the keywords in the
  /// title (case-insensitive), and are not read-only. Order follows ownedDesigns, since Where keeps
  /// order.
  /// </summary>
  public List<DesignInfo> GetFilteredOwnedDesigns(string sort, string keywords = "") {
    // filter by non deleted && !readonly-
    List<DesignInfo> allowedForBrowsing = ownedDesigns.Where(s => 
        s.isDeleted == false
        && Search.Instance.DoesDesignMatchType(s)
        && (keywords == "" || s.title.ToLower().Contains(keywords.ToLower()))).ToList();
    allowedForBrowsing = allowedForBrowsing.Where(s => s.readOnly == false).ToList();

    // Time-limited Top sorts keep designs created after a cutoff: 1 month for "1Month", 3 for
    // "3Months", 12 otherwise. "TopAllTime" keeps all.
    if (sort.StartsWith("Top") && sort != "TopAllTime") {
      var months = sort.Contains("1Month") 
        ? 1 : sort.Contains("3Months")
        ? 3 : 12;
      var cutoff = System.DateTime.Now.AddMonths(-months);
      allowedForBrowsing = allowedForBrowsing.Where(x => x.creationDate > cutoff).ToList();
      
    }

    // The "Me" owner filter keeps designs with no base parent author or with the current user as
    // that author.
    if (Search.Instance.CurrentSelectedOwner == "Me") {
      allowedForBrowsing = allowedForBrowsing
        .Where(x => x.baseParentAuthorID == 0 || x.baseParentAuthorID == SocialManager.Instance.m_nUserID).ToList();
    }
    return allowedForBrowsing;
  }

  /// <summary>
  /// The default designs from MakerAssets, minus any UID in excludeDefaultUids.
  /// </summary>
  List<DesignInfo> GetFilteredDefaultDesigns() {
    List<DesignInfo> filteredDesignList = new List<DesignInfo>();
    foreach (DesignInfo di in MakerAssets.Instance.defaultDesigns) {
      if (!excludeDefaultUids.Contains(di.globalUID)) {
        filteredDesignList.Add(di);
      }
    }
    return filteredDesignList;
  }

  /// <summary>
  /// Owned designs that are not deleted and match the selected type.
  /// </summary>
  List<DesignInfo> GetFilteredFeaturedDesigns() {
    return ownedDesigns.Values.Where(s => s.isDeleted == false && Search.Instance.DoesDesignMatchType(s)).ToList();
  }

  /// <summary>
  /// Sorts ownedDesigns in place, so the filtered list below keeps that order. "hot" is always
  /// descending, and any unknown sort falls back to views.
  /// </summary>
  public void ShowFilteredOwnedDesigns(string sort, string keywords = "") {
    Debug.Log("sorting owned designs with options - "+sort+" "+Search.Instance.sCurrentShowBy);

    if (sort == "dates") {
      if (Search.Instance.sCurrentShowBy == "desc") {
        ownedDesigns.Sort((d1, d2) => d2.creationDate.CompareTo(d1.creationDate));
      } else {
        ownedDesigns.Sort((d1, d2) => d1.creationDate.CompareTo(d2.creationDate));
      }
    } else if (sort == "likes" || sort.StartsWith("Top")) {
      if (Search.Instance.sCurrentShowBy == "desc") {
        ownedDesigns.Sort((d1, d2) => d2.CompareLikes(d1));
      } else {
        ownedDesigns.Sort((d1, d2) => d1.CompareLikes(d2));
      }
    } else if (sort == "hot") {
       ownedDesigns.Sort((d1, d2) => d2.hotScore.CompareTo(d1.hotScore));
    } else { // (sort == "views")
      if (Search.Instance.sCurrentShowBy == "desc") {
        ownedDesigns.Sort((d1, d2) => d2.CompareViews(d1));
      } else {
        ownedDesigns.Sort((d1, d2) => d1.CompareViews(d2));
      }
    }

    List<DesignInfo> filteredDesigns = GetFilteredOwnedDesigns(sort, keywords);

    // The flag is raised while the end is set, so any GalleryItemWrapped call made meanwhile skips
    // filling and batch loading.
    currentlyResettingGallery = true;
    SetEndOfGallery(filteredDesigns.Count);
    currentlyResettingGallery = false;

    StartShowDesigns(filteredDesigns);
  }

  public void CloseAnyOpenButtonPopup() {
    if (GetAnyOpenButtonPopup() != null) {
      GetAnyOpenButtonPopup().Close();
    }
  }

  /// <summary>
  /// Returns the first open popup from a fixed list of nine: search, challenge browser, then game
  /// browser. Returns null if either browser instance is missing.
  /// </summary>
  public ButtonPopup GetAnyOpenButtonPopup() {
    if (ChallengeBrowser.Instance == null || GameBrowser.Instance == null)
      return null;

    List<ButtonPopup> bPopup = new List<ButtonPopup>();
    bPopup.Add(searchScopeOptions);
    bPopup.Add(searchSortOptions);
    bPopup.Add(searchTypeOptions);
    bPopup.Add(ChallengeBrowser.Instance.scopeButtonPopup);
    bPopup.Add(ChallengeBrowser.Instance.sortButtonPopup);
    bPopup.Add(ChallengeBrowser.Instance.statusButtonPopup);
    bPopup.Add(GameBrowser.Instance.scopeButtonPopup);
    bPopup.Add(GameBrowser.Instance.sortButtonPopup);
    bPopup.Add(GameBrowser.Instance.statusButtonPopup);

    for (int i=0; i < bPopup.Count; i++) {
      if (bPopup[i]._open == true) {
        return bPopup[i];
      }
    }
    return null;
  }
}
