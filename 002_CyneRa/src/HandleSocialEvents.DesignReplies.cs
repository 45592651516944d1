/*
 * Handles server replies for challenges, designs, meshes, photos, passwords, class codes and
 * favorites, and turns each reply dictionary into updates on the app's singleton managers and UI
 * panels. Most handlers branch on an int "result", where a nonzero value means success, then read
 * optional keys with ContainsKey before casting them. Search replies carry a "clientData" tag that
 * is compared with the scroller's or gallery's current search options, so replies to outdated
 * searches are dropped, and an "offset" places a page of results in a list. Some design lists are
 * parsed in coroutines, so their results can arrive after the handler has returned. The search
 * handlers clear an isSearchRequestRunning flag on their browser when they finish.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System;

public partial class HandleSocialEvents : MonoBehaviour
{ // parsing the json file

    #region Awake requests replies
    #region Custom Challenge request and reply
    /// <summary>
    /// Loads one challenge reply. The first entry of the "challenge" array is parsed as the
    /// challenge, and for game-style types the same array is searched for a design.
    /// </summary>
    private void GetCustomChallengeReply(Dictionary<string,object> aData)
    {
        if ((int)aData["result"] != 0)//success
        {
            // The array must hold at least one entry, because index 0 is read without a length
            // check.
            Dictionary<string, object>[] searchResults = (Dictionary<string, object>[])aData["challenge"];
            Challenge fetchedChallenge = ChallengeManager.Instance.ParseChallenge(searchResults[0]);

            // The practice challenge is stored on Onboarding instead of being opened in a browser.
            if (fetchedChallenge.id == Onboarding.Instance.practiceChallengeId) // practice challenge
            {
                Onboarding.Instance.dummyCurriculumChallenge = fetchedChallenge;
                // The curriculum map is rebuilt only while it is the current location and visible,
                // so the new practice challenge shows at once.
                if (ChallengeManager.Instance.currentLocation == ChallengeManager.ChallengeLocation.curriculumChallenges &&
                    ChallengeManager.Instance.challengeMap.activeInHierarchy)
                {
                    ChallengeManager.Instance.FillChallenges();
                }
            }
            else
            {
                // These five game types carry a design alongside the challenge.
                if (fetchedChallenge.challengeType == Challenge.ChallengeType.maze || fetchedChallenge.challengeType == Challenge.ChallengeType.captureTheFlag || fetchedChallenge.challengeType == Challenge.ChallengeType.towerDefence || fetchedChallenge.challengeType == Challenge.ChallengeType.crazyCostumes || fetchedChallenge.challengeType == Challenge.ChallengeType.gameKit)
                {
                    // The first entry that ParseDesign turns into a non-null design wins; later
                    // entries are ignored.
                    foreach (Dictionary<string, object> designData in searchResults)
                    {
                        DesignInfo design = ParseDesign(designData);
                        if (design != null)
                        {
                            DesignManager.Instance.designFromNotification = design;
                            break;
                        }
                    }

                    // Runs even when no design parsed, so the browser still gets the challenge.
                    GameBrowser.Instance.SelectGameIfWaiting(fetchedChallenge);                    
                }
                else if (fetchedChallenge.challengeType == Challenge.ChallengeType.blockDrop)
                {
                    // Block drop challenges only log an error; no browser is told about them.
                    Debug.LogError("TODO: got a custom challenge reply for a block drop challenge....");
                }
                else
                {
                    ChallengeBrowser.Instance.SelectChallengeIfWaiting(fetchedChallenge);
                    return;
                }
            }
        }
        else
        {
            Debug.Log("couldn't get user challenge on notification...");
            // On failure the reply still carries the requested id as a string, so a failed
            // practice-challenge fetch can fall back to the built-in default.
            if (int.Parse((string)aData["challengeId"]) == Onboarding.Instance.practiceChallengeId) // practice challenge
            {
                Onboarding.Instance.SetDefaultPracticeChallenge();
                if (ChallengeManager.Instance.currentLocation == ChallengeManager.ChallengeLocation.curriculumChallenges &&
                    ChallengeManager.Instance.challengeMap.activeInHierarchy)
                {
                    ChallengeManager.Instance.FillChallenges();
                }
            }
        }
    }
    #endregion

    #region Challenge search request and reply
    /// <summary>
    /// Routes a page of challenge search results to one of four scrollers, chosen by
    /// "challengeType". Results are applied only if a browser or the video or advanced location is
    /// open and the reply's clientData still equals that scroller's current search options.
    /// </summary>
    private void SearchCustomChallengesReply(Dictionary<string, object> aData, bool isSearchResult)
    {
        // A missing "challengeType" counts as type 0, a mission search.
        int searchType = 0;
        if (aData.ContainsKey("challengeType"))
        {
            searchType = int.Parse((string)aData["challengeType"]);
        }
        // Types 5 and up count as game-mode searches. For example, type 13 gives true, so its
        // options come from the video scroller, its results go there, and the GameBrowser flag is
        // cleared at the end.
        bool isGameModeSearch = (searchType >= 5);

        if (aData.ContainsKey("clientData"))
        {
            string requestInfo = (string)aData["clientData"];
            if (ChallengeBrowser.Instance.browserPanel.activeSelf || GameBrowser.Instance.browserPanel.activeSelf ||
                ChallengeManager.Instance.currentLocation == ChallengeManager.ChallengeLocation.videoRoom ||
                ChallengeManager.Instance.currentLocation == ChallengeManager.ChallengeLocation.advancedChallenges)
            {
                // Stays empty on a zero result, so a failed search still adds an empty page at the
                // given offset.
                List<Challenge> challenges = new List<Challenge>();
                if (!aData.ContainsKey("connectionError"))
                {
                    Dictionary<string, object>[] searchResults = null;
                    if ((int)aData["result"] != 0)
                    {
                        // The "as" cast leaves searchResults null if the value is not a dictionary
                        // array, and no challenges are parsed then.
                        searchResults = aData["challenges"] as Dictionary<string, object>[];
                        if (searchResults != null)
                        {
                            challenges = ParseChallenges(searchResults);
                        }
                    }
                    // Types 13 and 12 come first, so they use the video and advanced scrollers
                    // even though they also count as game-mode searches.
                    string searchOptions = (searchType == 13) ?
                        ChallengeManager.Instance.videoScroller.GetCurrentSearchOptions() :
                        (searchType == 12) ?
                            ChallengeManager.Instance.advancedScroller.GetCurrentSearchOptions() :
                            (!isGameModeSearch ?
                                ChallengeBrowser.Instance.missionScroller.GetCurrentSearchOptions() :
                                GameBrowser.Instance.gameScroller.GetCurrentSearchOptions());
                    // If the user changed the search after sending it, the options no longer match
                    // and this reply is dropped.
                    if (requestInfo == searchOptions)
                    {
                        if (aData.ContainsKey("offset"))
                        {
                            // The offset may arrive as an int or as a numeric string; both give
                            // the same int.
                            int offset = (aData["offset"].GetType() == typeof(int)) ? (int)aData["offset"] : int.Parse((string)aData["offset"]);
                            // The scrollers take List<ISearchable>, and List<T> is not covariant,
                            // so each challenge is converted into a new list.
                            List<ISearchable> searchableChallenges = challenges.ConvertAll<ISearchable>(delegate (Challenge x) { return x; });
                            // Game-mode types other than 5, 12 and 13 add nothing to any scroller.
                            if (isGameModeSearch)
                            {
                                if (searchType == 5)
                                {
                                    if ((int)aData["result"] != 0)
                                    {
                                        // Type 5 also parses designs from the same challenge array
                                        // into DesignManager. This runs as a coroutine, so the
                                        // design list may fill after the scroller below.
                                        StartCoroutine(ParseDesigns(searchResults, delegate (List<DesignInfo> results)
                                        {
                                            DesignManager.Instance.AddSearchResults(results, offset, false);
                                        }));
                                    }
                                    GameBrowser.Instance.gameScroller.AddSearchResults(searchableChallenges, offset);
                                }
                                else if (searchType == 13)
                                {
                                    ChallengeManager.Instance.videoScroller.AddSearchResults(searchableChallenges, offset);
                                }
                                else if (searchType == 12)
                                {
                                    ChallengeManager.Instance.advancedScroller.AddSearchResults(searchableChallenges, offset);
                                }
                            }
                            else
                            {
                                ChallengeBrowser.Instance.missionScroller.AddSearchResults(searchableChallenges, offset);
                            }
                        }
                    }
                }
                else
                {
                    Debug.Log("Connection error");
                }
            }
        }

        // Cleared even when the reply was dropped or had a connection error, so a new search can
        // be sent.
        if (isGameModeSearch)
        {
            GameBrowser.Instance.isSearchRequestRunning = false;
        }
        else
        {
            ChallengeBrowser.Instance.isSearchRequestRunning = false;
        }
    }
    #endregion

    #region Design search request and reply
    /// <summary>
    /// Coroutine that accepts a design search reply when its clientData tag matches an open view,
    /// waits for local designs to finish loading, and passes the parsed designs to
    /// GetMatchingLevelsInternal.
    /// </summary>
    private IEnumerator GetMatchingLevelsReply(Dictionary<string, object> aData, bool isSearchResult)
    {
        // Taken before any yield, so the name matches the gallery at the time the reply arrived.
        string currentGalleryName = (DesignManager.Instance.currentGallery != null) ? DesignManager.Instance.currentGallery.name : "";
        if (aData.ContainsKey("clientData"))
        {
            string requestInfo = (string)aData["clientData"];
            // Accepted tags: any that contains the current gallery name; "challenge..." while the
            // challenge gallery or selected-challenge panel is shown; "template..." while the
            // template browser is open; and "maze_template..." with no view check.
            if ((DesignManager.Instance.currentGallery != null && requestInfo.Contains(DesignManager.Instance.currentGallery.name)) ||
                (requestInfo.StartsWith("challenge") &&
                    (ChallengeManager.Instance.galleryRootObject.activeSelf || ChallengeBrowser.Instance.selectedChallengePanel.activeSelf)) ||
                (requestInfo.StartsWith("template") && TemplateBrowser.Instance.browserPanel.activeSelf) || requestInfo.StartsWith("maze_template"))
            {
                List<DesignInfo> matchingDesigns = new List<DesignInfo>();
                if (!aData.ContainsKey("connectionError"))
                {
                    while (MakerAssets.Instance.isLoadingLocalDesigns) yield return null;

                    // Reached only after the local design load has finished, so owned designs can
                    // be matched against the search text.
                    List<DesignInfo> localSearchResults = new List<DesignInfo>();
                    // Owned designs are matched only for a real search with non-blank text. They
                    // are added only in the zero-result branch below.
                    if (isSearchResult && Search.Instance.sPreviousInputText.Trim() != string.Empty)
                    {
                        localSearchResults = DesignManager.Instance.GetOwnedDesignsMatchingSearch(Search.Instance.sPreviousInputText);
                    }

                    if ((int)aData["result"] != 0)
                    {
                        Dictionary<string, object>[] searchResults = (Dictionary<string, object>[])aData["designs"];
                        // Parsing is a coroutine, and GetMatchingLevelsInternal runs from its
                        // callback. That callback may fire after the search flag below has been
                        // cleared.
                        StartCoroutine(ParseDesigns(searchResults, delegate (List<DesignInfo> aMatchingDesigns)
                        {
                            matchingDesigns = aMatchingDesigns;
                            GetMatchingLevelsInternal(matchingDesigns, requestInfo, aData, currentGalleryName);
                        }));
                    }
                    else
                    {
                        // When the server returns nothing, any local matches still fill the list.
                        if (localSearchResults.Count > 0)
                        {
                            matchingDesigns.AddRange(localSearchResults);
                        }
                        GetMatchingLevelsInternal(matchingDesigns, requestInfo, aData, currentGalleryName);
                    }
                }
                else
                {
                    Debug.Log("Connection error");
                }
            }
        }
        // Runs when the coroutine ends, whichever branch was taken.
        Search.Instance.isSearchRequestRunning = false;
    }

    /// <summary>
    /// Dispatches matching designs by the prefix of the request tag. Challenge tags fill challenge
    /// views, template tags page into the template browser, and all other tags must equal the
    /// gallery name plus the search options.
    /// </summary>
    void GetMatchingLevelsInternal(List<DesignInfo> aMatchingDesigns, string requestInfo, Dictionary<string, object> aData, string currentGalleryName)
    {
        if (requestInfo.StartsWith("challenge"))
        {
            // A challenge tag ending in "top5" fills the top-designs list; any other challenge tag
            // fills the full challenge gallery.
            if (requestInfo.EndsWith("top5"))
            {
                ChallengeBrowser.Instance.FillTopDesigns(aMatchingDesigns);
            }
            else
            {
                ChallengeManager.Instance.FillChallengeGallery(aMatchingDesigns);
            }
        }
        else if (requestInfo.StartsWith("template"))
        {
            // Without an offset, template results are discarded.
            if (aData.ContainsKey("offset"))
            {
                int offset = (aData["offset"].GetType() == typeof(int)) ? (int)aData["offset"] : int.Parse((string)aData["offset"]);
                TemplateBrowser.Instance.AddSearchResults(aMatchingDesigns, offset);
            }
        }
        else
        {
            // A "maze_template" tag does not start with "template", so it reaches this branch and
            // must match the gallery-plus-options form.
            string searchOptions = Search.Instance.GetCurrentSearchOptions(false);
            // The expected tag is the gallery name, one space, then the options string. For
            // example, gallery "Popular" with options "x" expects "Popular x".
            if (requestInfo == currentGalleryName + " " + searchOptions)
            {
                if (aData.ContainsKey("offset"))
                {
                    int offset = (aData["offset"].GetType() == typeof(int)) ? (int)aData["offset"] : int.Parse((string)aData["offset"]);
                    // The final true argument separates gallery results from the false used for
                    // type 5 challenge searches.
                    DesignManager.Instance.AddSearchResults(aMatchingDesigns, offset, true);
                    // TryParse writes straight into currentSearchDate. If "Date" is present but
                    // does not parse, the field becomes DateTime.MinValue.
                    if (aData.ContainsKey("Date") && DateTime.TryParse((string)aData["Date"], out Search.Instance.currentSearchDate))
                    {
                        // SpecifyKind marks the parsed time as UTC without shifting its clock
                        // value.
                        Search.Instance.currentSearchDate = DateTime.SpecifyKind(Search.Instance.currentSearchDate, DateTimeKind.Utc);
                    }
                }
            }
        }
    }

    // Returns single design - no need to check results < 1
    private void GetDesignDataReply(Dictionary<string, object> aData)
    {
        // Hidden first, so the indicator goes away on both success and failure.
        DesignManager.Instance.HideLoadingIndicator();
        Debug.Log("Time: " + Time.time + " - get design data response " + (int)aData["result"]);
        // Success also needs "DesignUID"; without it the failure popup and editor exit run.
        if ((int)aData["result"] != 0 && aData.ContainsKey("DesignUID"))
        {
            string designUID = (string)aData["DesignUID"];
            // Only a design already known to DesignManager gets the data; an unknown UID leaves
            // nothing changed here apart from the HeroEditor call at the end.
            DesignInfo design = DesignManager.Instance.GetDesign(designUID);
            if (design != null)
            {
                // "encode" holds the design body in Base64. The decoder chosen below depends on
                // the design type, and shape data is the default for unlisted types.
                byte[] aBA = Convert.FromBase64String((string)aData["encode"]);
                if (design.designType == EnuDesignType.Doodler)
                {
                    design.DoodleFromByteArray(aBA);
                }
                else if (design.designType == EnuDesignType.Avatar)
                {
                    design.BoneInfoFromByteArray(aBA);
                }
                else if (design.designType == EnuDesignType.Hero || design.designType == EnuDesignType.HeroLook)
                {
                    design.HeroDataFromByteArray(aBA);
                }
                else if (design.designType == EnuDesignType.Voxel)
                {
                    design.ItemsFromGameData(aBA);
                }
                else
                {
                    design.ReadShapesFromByteArray(aBA);
                }
                // Marked loaded and filled in before Save, so the saved copy includes the body,
                // other data, camera data and app version.
                design.isDataLoaded = true;
                design.otherData = (string)aData["OtherData"];
                if (aData.ContainsKey("CameraData") && aData["CameraData"] != null)
                {
                    // Camera data is optional and also Base64.
                    design.SetCameraData(Convert.FromBase64String((string)aData["CameraData"]));
                }
                // A missing AppVersion is stored as an empty string.
                design.appVersion = aData.ContainsKey("AppVersion") ? (string)aData["AppVersion"] : "";
                design.Save();
                // The "as" cast gives null for a non-GameObject, and Unity's bool test is also
                // false for a destroyed object, so the retry runs only for a live receiver.
                GameObject receiver = aData["receiver"] as GameObject;
                if (receiver)
                {
                    Debug.Log("GetDesignDataReply - DesignManager.Instance.gettingMeshesForDesign " + DesignManager.Instance.gettingMeshesForDesign);
                    // Skipped while meshes are already being fetched for a design.
                    if (!DesignManager.Instance.gettingMeshesForDesign)
                        DesignManager.Instance.RetryLoadingDesign(receiver, design);
                }
            }
        }
        else
        {
            Debug.Log("GetDesignDataReply fail");
            // Logs only the key names of the failed reply, not their values.
            foreach (KeyValuePair<string, object> kvp in aData)
            {
                Debug.Log("Key: " + kvp.Key);
            }

            SmartLocalization.LanguageManager lm = SmartLocalization.LanguageManager.Instance;
            PopupManager.Instance.ShowInfoPopup(
                lm.GetTextValue("PopupTitle25"),
                aData.ContainsKey("msg") ? (string)aData["msg"] : lm.GetTextValue("PopupContent11"),
                lm.GetTextValue("ButtonOk"), null, "", PopupType.message);
            // The editor is left unless the app runs as the image maker; the loading indicators
            // are cleared either way.
            if (!SocialManager.Instance.isImageMaker)
                DesignManager.Instance.LeaveEditor();
            SelectedGalleryItem.Instance.HideFullScreenLoadingIndicator();
            DesignManager.Instance.HideLoadingIndicator();
            ShapeManager.Instance.HideLoadingIndicator();
        }
        // Called for both success and failure with the raw reply.
        HeroEditor.Instance.DesignInfoReceived(aData);
    }
    #endregion

    #region Delete request and reply
    /// <summary>
    /// On a delete reply, removes the design from the owned list and from any challenges that
    /// reference it.
    /// </summary>
    private void DeleteLevelReply(Dictionary<string, object> aData)
    {
        if (aData.ContainsKey("LevelUID"))
        {
            string levelUID = (string)aData["LevelUID"];
            // The UID must be in ownedDesigns, because the dictionary indexer throws on a missing
            // key.
            DesignInfo aLevel = DesignManager.Instance.ownedDesigns[levelUID];
            // Deletes locally when the result is nonzero or when the reply has no
            // "connectionError" key.
            if ((int)aData["result"] != 0 || !aData.ContainsKey("connectionError"))
            {
                DesignManager.Instance.DeleteDesign(aLevel);
                ChallengeManager.Instance.RemoveDesignFromAnyChallenges(levelUID);
            }
        }
    }

    /// <summary>
    /// The design part is handled whatever the result. The mesh is removed from sharing,
    /// MeshManager and MakerAssets only on success and only if it is known locally.
    /// </summary>
    private void DeleteMeshAndAssociatedDesignReply(Dictionary<string, object> aData)
    {
        if (aData.ContainsKey("DesignUID"))
        {
            string designUID = (string)aData["DesignUID"];
            if (DesignManager.Instance.ownedDesigns.ContainsKey(designUID))
            {
                DesignInfo design = DesignManager.Instance.ownedDesigns[designUID];
                // A key that maps to null still gets its challenge references removed.
                if (design != null) DesignManager.Instance.DeleteDesign(design);
                ChallengeManager.Instance.RemoveDesignFromAnyChallenges(designUID);
            }
        }
        if ((int)aData["result"] != 0)
        {
            string meshUID = (string)aData["MeshUID"];
            if (MeshManager.Instance.GetMeshData(meshUID) != null)
            {
                meshesToShare.Remove(meshUID);
                MeshManager.Instance.RemoveMesh(meshUID);
                MakerAssets.Instance.DeleteMesh(meshUID);
            }
        }
    }
    #endregion

    #region Add request and reply
    /// <summary>
    /// Marks an added design as synced. If the server reports it as blocked, the design is deleted
    /// locally instead.
    /// </summary>
    private void AddLevelReply(Dictionary<string,object> aData)
    {
        if ((int)aData["result"] != 0)
        {
            string dUID = (string)aData["DesignUID"];
            if (aData.ContainsKey("blocked"))
            {
                // The indexer requires the UID to be owned; it throws otherwise.
                DesignManager.Instance.DeleteDesign(DesignManager.Instance.ownedDesigns[dUID]);
            }
            else if (DesignManager.Instance.ownedDesigns.ContainsKey(dUID))
            {
                DesignInfo design = DesignManager.Instance.ownedDesigns[dUID];
                design.isSynced = true;
                design.SaveMetadata();
            }

            // The save icon shows for both the blocked and synced outcomes.
            if (ShapeManager.Instance != null)
                ShapeManager.Instance.ShowSaveIcon();
        }
        else
        {
            // Connection errors show no popup; other failures show the server message or a generic
            // text.
            if (!aData.ContainsKey("connectionError"))
            {
                SmartLocalization.LanguageManager lm = SmartLocalization.LanguageManager.Instance;
                PopupManager.Instance.ShowInfoPopup(
                    lm.GetTextValue("PopupTitle26"),
                    aData.ContainsKey("msg") ? (string)aData["msg"] : lm.GetTextValue("PopupContent11"),
                    lm.GetTextValue("ButtonOk"), null, "", PopupType.message);
            }
        }
    }
    #endregion

    #region Save design request and reply
    /// <summary>
    /// Marks a saved design as synced and stores a first profile picture URL. It may raise a
    /// set-password notification and then queues any meshes not yet on the server.
    /// </summary>
    private void SaveDesignReply(Dictionary<string, object> aData)
    {
        if ((int)aData["result"] != 0)
        {
            if (!aData.ContainsKey("DesignUID"))
            {
                // Success without a UID, or with a UID not found below, returns before anything is
                // marked synced.
                return;
            }
            string dUid = (string)aData["DesignUID"];
            // Stays 0 when the score is missing or null, which keeps the password prompt below
            // from showing.
            int effortScore = 0;
            if (aData.ContainsKey("effortScore") && aData["effortScore"] != null)
            {
                effortScore = (int)aData["effortScore"];
                AnalyticsManager.Instance.LogEvent("User:Design:EffortScore", effortScore);
            }
            DesignInfo design = DesignManager.Instance.GetDesign(dUid);
            if (design == null)
            {
                return;
            }
            if (aData.ContainsKey("userPictureUrl"))
            {
                // The server URL is taken only when no picture URL is stored yet, so an existing
                // one is kept.
                if (SocialManager.Instance.m_sUserPictureUrl == null || SocialManager.Instance.m_sUserPictureUrl == string.Empty)
                {
                    string sUrl = (string)aData["userPictureUrl"];
                    SocialManager.Instance.m_sUserPictureUrl = sUrl;

                    if (SocialManager.Instance.m_bGroupLoginActive)
                    {
                        LoginManager.Instance.SetStudentInfoPictureUrl(SocialManager.Instance.m_nUserID, sUrl);
                    }
                }
            }
            // Shown only for non-hero designs, users with no password set, and an effort score of
            // 10 or more.
            if (design.designType != EnuDesignType.Hero && !SocialManager.Instance.WasPasswordSet() && effortScore >= 10) // not for hero episode
            {
                // Duration() makes the gap absolute, so the notification shows at most once in any
                // 30-minute window. For example, a save 20 minutes after the last prompt shows
                // nothing, while one 31 minutes after shows it again.
                if (DateTime.Now.Subtract(NotificationsManager.Instance.lastSetPasswordNotification).Duration() >= TimeSpan.FromMinutes(30))
                {
                    string sBody = SmartLocalization.LanguageManager.Instance.GetTextValue("NotificationSetPassword");
                    NotificationsManager.Instance.AddInAppNotification(-99, "set_password", "", sBody);
                    NotificationsManager.Instance.lastSetPasswordNotification = DateTime.Now;
                }
            }
            design.isSynced = true;
            design.SaveMetadata();
            if (ShapeManager.Instance != null)
                ShapeManager.Instance.ShowSaveIcon();

            // After each successful save, meshes still missing on the server are sent.
            CheckForUnsyncedMeshes();
        }
        else
        {
            if (!aData.ContainsKey("connectionError"))
            {
                SmartLocalization.LanguageManager lm = SmartLocalization.LanguageManager.Instance;
                PopupManager.Instance.ShowInfoPopup(
                    lm.GetTextValue("PopupTitle27"),
                    aData.ContainsKey("msg") ? (string)aData["msg"] : lm.GetTextValue("PopupContent11"),
                    lm.GetTextValue("ButtonOk"), null, "", PopupType.message);
            }
        }
    }
    #endregion

    #region Add/remove user icon request and reply
    /// <summary>
    /// Sends each local mesh that is not yet on the server, skipping single-level, text and
    /// generated meshes. It does nothing while AddMesh calls are still counted as in progress.
    /// </summary>
    void CheckForUnsyncedMeshes()
    {
        if (_addMeshCallsInProgress == 0)
        {
            foreach (KeyValuePair<string, DataModelMesh> item in MeshManager.Instance.Meshes)
            {
                if (!item.Value.isOnServer && item.Value.meshType != DataModel.MeshType.SingleLevel &&
                    item.Value.isText == false &&
                    item.Value.isGenerated == false)
                {
                    Debug.Log("Adding unsynced mesh " + item.Value.uniqueID);
                    AddMesh(item.Value);
                }
            }
        }
    }
    #endregion

    #region Add design photo request and reply
    /// <summary>
    /// Adds an uploaded photo to its design and tells the user. If the design is the selected one,
    /// the photo texture held on it becomes the photo's high-resolution image.
    /// </summary>
    private void AddDesignPhotoReply(Dictionary<string, object> aData)
    {
        // The selected design is used first; the reply's UID is used only when nothing is
        // selected.
        DesignInfo design = DesignManager.Instance.selectedDesign;
        if (design == null && aData.ContainsKey("DesignUID"))
        {
            string dUID = (string)aData["DesignUID"];
            design = DesignManager.Instance.GetDesign(dUID);
        }
        if ((int)aData["result"] != 0)
        {
            if (design != null)
            {
                // The photo and user ids come back as numeric strings.
                int photoID = int.Parse((string)aData["DesignPhotoUID"]);
                int userUID = int.Parse((string)aData["UserUID"]);
                string urlString = (string)aData["PhotoUrl"];
                string thumbnailString = (string)aData["ThumbnailUrl"];
                PhotoInfo info = new PhotoInfo(photoID, userUID, urlString, thumbnailString, false);
                design.photoList.Add(info);
                // The texture belongs to the photo only when this design is still selected. It is
                // turned into a 128-pixel thumbnail, handed to the photo, then cleared from the
                // design so the design no longer holds it.
                if (DesignManager.Instance.selectedDesign == design && design.currentPhotoTexture != null)
                {
                    design.CreateThumbnail(ref design.currentPhotoTexture, ref info.photoThumbnail, 128, false);
                    info.photoHiRes = design.currentPhotoTexture;
                    design.currentPhotoTexture = null;
                }
                SmartLocalization.LanguageManager lm = SmartLocalization.LanguageManager.Instance;
                PopupManager.Instance.ShowInfoPopup(
                    lm.GetTextValue("PopupTitle28"),
                    lm.GetTextValue("PopupContent15"),
                    lm.GetTextValue("ButtonOk"), null, "", PopupType.message);
            }
        }
        else
        {
            // On failure the pending texture is dropped and the error popup shows even without a
            // design.
            if (design != null) design.currentPhotoTexture = null;
            SmartLocalization.LanguageManager lm = SmartLocalization.LanguageManager.Instance;
            PopupManager.Instance.ShowInfoPopup(
                lm.GetTextValue("PopupTitle29"),
                aData.ContainsKey("msg") ? (string)aData["msg"] : lm.GetTextValue("PopupContent11"),
                lm.GetTextValue("ButtonOk"), null, "", PopupType.message);
        }
    }
    #endregion

    #region Forget password request and reply
    /// <summary>
    /// Tells the user the reset link was sent, or why not. It then always ends the reset flow and
    /// hides the loading indicator.
    /// </summary>
    private void SendForgetPasswordLinkReply(Dictionary<string, object> aData)
    {
        if ((int)aData["result"] != 0)
        {
            SmartLocalization.LanguageManager lm = SmartLocalization.LanguageManager.Instance;
            MaskedMakers.Instance.SaySomething(lm.GetTextValue("FinishOkay"), lm.GetTextValue("PopupContent16"), true);
        }
        else
        {
            // In the two UAE regions, a server message containing "ask your teacher" opens the
            // teacher password panel instead of a message.
            if (aData.ContainsKey("msg") && ((string)aData["msg"]).Contains("ask your teacher") &&
                (SocialManager.Instance.activeRegion == EnuRegion.UAE || SocialManager.Instance.activeRegion == EnuRegion.UAEStaging))
            {
                LoginManager.Instance.ShowTeacherPasswordPanel("ForgotPasswordOnline");
            }
            else
            {
                SmartLocalization.LanguageManager lm = SmartLocalization.LanguageManager.Instance;
                MaskedMakers.Instance.SaySomething(
                    lm.GetTextValue("PopupTitleStlDownload"), 
                    aData.ContainsKey("msgKey") ? lm.GetTextValue((string)aData["msgKey"]) : aData.ContainsKey("msg") ? (string)aData["msg"] : lm.GetTextValue("PopupContent11"), true);
            }
        }
        LoginManager.Instance.PasswordResetDone();
        DesignManager.Instance.HideLoadingIndicator();
    }
    #endregion

    #region Send message request and reply
    /// <summary>
    /// Shows one popup for a sent message and another with the server text or a generic text for a
    /// failure.
    /// </summary>
    private void SendMessageReply(Dictionary<string, object> aData)
    {
        if ((int)aData["result"] != 0)
        {
            SmartLocalization.LanguageManager lm = SmartLocalization.LanguageManager.Instance;
            PopupManager.Instance.ShowInfoPopup(
                    lm.GetTextValue("PopupTitle35"),
                    lm.GetTextValue("PopupContent17"),
                    lm.GetTextValue("ButtonOk"), null, "", PopupType.message);
        }
        else
        {
            SmartLocalization.LanguageManager lm = SmartLocalization.LanguageManager.Instance;
            PopupManager.Instance.ShowInfoPopup(
                    lm.GetTextValue("PopupTitle36"),
                    aData.ContainsKey("msg") ? (string)aData["msg"] : lm.GetTextValue("PopupContent11"),
                    lm.GetTextValue("ButtonOk"), null, "", PopupType.message);
        }
    }
    #endregion

    #region GetUserName request and reply
    /// <summary>
    /// Fills in a mesh owner's display name. Only item type 0 is handled, and only when the mesh's
    /// owner id matches the reply.
    /// </summary>
    private void GetUserNameReply(Dictionary<string, object> aData)
    {
        if ((int)aData["result"] != 0)
        {
            string designUID = (string)aData["ItemUID"];
            int iType = int.Parse((string)aData["ItemType"]);
            int userUID = int.Parse((string)aData["UserUID"]);
            // A user id of -1 gives an empty name without reading "UserName", and an empty name is
            // never set.
            string userName = (userUID != -1) ? (string)aData["UserName"] : "";
            if (iType == 0) // meshdata
            {
                DataModelMesh mesh = MeshManager.Instance.GetMeshData(designUID);
                if (mesh != null && mesh.ownerID == userUID && userName != "")
                {
                    mesh.SetOwnerName(userName);
                }
            }
        }
    }
    #endregion

    #region Export Design to Stl request and reply
    /// <summary>
    /// Only failures show a popup; a successful export reply changes nothing here.
    /// </summary>
    private void ExportDesignToSTLReply(Dictionary<string, object> aData)
    {
        if ((int)aData["result"] == 0)
        {
            SmartLocalization.LanguageManager lm = SmartLocalization.LanguageManager.Instance;
            // The body comes from the localized "msgKey" first, then the raw "msg", then a
            // fallback text.
            string aBody = aData.ContainsKey("msgKey") ? lm.GetTextValue((string)aData["msgKey"]) : aData.ContainsKey("msg") ? (string)aData["msg"] : lm.GetTextValue("PopupContent19");
            PopupManager.Instance.ShowInfoPopup(
                    lm.GetTextValue("PopupTitle16"),
                    aBody,
                    lm.GetTextValue("ButtonOk"), null, "", PopupType.message);
        }
    }
    #endregion

    #region Verify class code request and reply
    /// <summary>
    /// Applies a verified class code. It unlocks exports, loads categories and sharing and viewing
    /// policies, sets member level 1, and then tells the first open UI that asked, in order:
    /// checkpoint, class choice, license popup, members-only popup.
    /// </summary>
    public void VerifyCodeReply(Dictionary<string, object> aData)
    {
        if ((int)aData["result"] != 0)
        {
            // A valid code turns on all six export flags.
            SocialManager.Instance.m_bCanExportKeychain = true;
            SocialManager.Instance.m_bCanExportAvatar = true;
            SocialManager.Instance.m_bCanExportDoodler = true;
            SocialManager.Instance.m_bCanExportBlocker = true;
            SocialManager.Instance.m_bCanExportToyDesigner = true;
            SocialManager.Instance.m_bCanExportGears = true;

            int codeuid = int.Parse((string)aData["CodeUID"]);
            string codename = (string)aData["CodeDescription"];
            int categoryuid = int.Parse((string)aData["CategoryUID"]);

            Dictionary<int, string> aCategories = new Dictionary<int, string>();
            if (aData.ContainsKey("Categories"))
            {
                Dictionary<string, object>[] categoryList = (Dictionary<string, object>[])aData["Categories"];
                // Each CategoryUID must be unique, because Dictionary.Add throws on a repeated
                // key.
                foreach (Dictionary<string, object> categoryToParse in categoryList)
                {
                    int serverCateogoryUID = int.Parse((string)categoryToParse["CategoryUID"]);
                    string category = (string)categoryToParse["CategoryName"];
                    aCategories.Add(serverCateogoryUID, category);
                }
            }

            int eSharingPolicy = int.Parse((string)aData["SharingPolicy"]);
            // Out-of-range policy values fall back to Class.
            if (eSharingPolicy >= 0 && eSharingPolicy <= Enum.GetNames(typeof(EnuPolicyScope)).Length)
            {
                SocialManager.Instance.m_eSharingPolicy = (EnuPolicyScope)eSharingPolicy;
            }
            else
            {
                SocialManager.Instance.m_eSharingPolicy = EnuPolicyScope.Class;
            }

            int eViewingPolicy = int.Parse((string)aData["ViewingPolicy"]);
            if (eViewingPolicy >= 0 && eViewingPolicy <= Enum.GetNames(typeof(EnuPolicyScope)).Length)
            {
                SocialManager.Instance.m_eViewingPolicy = (EnuPolicyScope)eViewingPolicy;
            }
            else
            {
                SocialManager.Instance.m_eViewingPolicy = EnuPolicyScope.Class;
            }

            if (aData.ContainsKey("stl_limit"))
            {
                // A new STL limit also resets the download count to 0.
                SocialManager.Instance.stlLimit = int.Parse((string)aData["stl_limit"]);
                SocialManager.Instance.stlDownloads = 0;
            }

            // These flags are set by the presence of the keys, not by their values.
            SocialManager.Instance.trialUser = aData.ContainsKey("trial_user");
            SocialManager.Instance.banComments = aData.ContainsKey("ban_comments");

            UserSettings.Instance.UpdateCategoryList(ref aCategories);
            UserSettings.Instance.UpdateUserCategorySettings(codeuid, codename, categoryuid);
            DesignManager.Instance.SetVisibleGalleryScopeButtons(SocialManager.Instance.m_eViewingPolicy, false);

            SocialManager.Instance.tempMemberLevel = 1;
            // Created if missing so the member level can be saved.
            if (SocialManager.Instance.localUserInfo == null)
            {
                SocialManager.Instance.localUserInfo = new UserInfo();
            }
            SocialManager.Instance.localUserInfo.memberLevel = 1;
            SocialManager.Instance.localUserInfo.Save();

            if (ChallengeManager.Instance.checkpointRoot.activeSelf)
            {
                // A QR-code login supplies the password, which is stored and the class code view
                // shown.
                if (aData.ContainsKey("UsingQrCode"))
                {
                    string code = (string)aData["password"];
                    SocialManager.Instance.m_sPassword = code;
                    ChallengeManager.Instance.checkpointClassCode.SetActive(true);
                }
                string userName = "";
                if (aData.ContainsKey("RealName"))
                {
                    userName = (string)aData["RealName"];
                }
                ChallengeManager.Instance.ClassCodeResponse(true, userName);
            }
            else if (LoginManager.Instance.classChoicePanel.activeSelf)
            {
                LoginManager.Instance.ChooseClassResponse(true);
            }

            else if (PopupManager.Instance.currentTextPopup != null && PopupManager.Instance.currentTextPopup.licenseInput != null)
            {
                PopupManager.Instance.currentTextPopup.UpdateLicenceSection();
            }
            else if (PopupManager.Instance.currentMembersOnlyPopup != null)
            {
                // The members-only popup receives the mesh to unlock, or an empty string if there
                // is none.
                string mesh = aData.ContainsKey("unlockMeshUid") && aData["unlockMeshUid"] != null ? (string)aData["unlockMeshUid"] : "";
                PopupManager.Instance.currentMembersOnlyPopup.ClassCodeResult(true, mesh);
            }
        }
        else
        {
            if (ChallengeManager.Instance.checkpointRoot.activeSelf)
            {
                // "request_type" is read without a ContainsKey check, so a failure reply at the
                // checkpoint must carry it.
                if ((string)aData["request_type"] == "AddQrCodeAtCheckpoint")
                {
                    ChallengeManager.Instance.checkpointClassCode.SetActive(true);
                }
                ChallengeManager.Instance.ClassCodeResponse(false, "");
            }
            else if (LoginManager.Instance.classChoicePanel.activeSelf)
            {
                LoginManager.Instance.ChooseClassResponse(false);
            }
            else if (PopupManager.Instance.currentTextPopup != null && PopupManager.Instance.currentTextPopup.licenseInput != null)
            {
                PopupManager.Instance.currentTextPopup.HideLicenceInputLoadingIndicator(false);
            }
            else if (PopupManager.Instance.currentMembersOnlyPopup != null)
            {
                PopupManager.Instance.currentMembersOnlyPopup.ClassCodeResult(false, "");
            }
        }
    }
    #endregion

    #region Set category request and reply
    /// <summary>
    /// Applies a category change by storing the returned sharing and viewing policies. A failure
    /// shows the server message or a fallback text, and the loading indicator is hidden either way.
    /// </summary>
    private void SetCategoryReply(Dictionary<string, object> aData)
    {
        if ((int)aData["result"] != 0)
        {
            int categoryUID = int.Parse((string)aData["CategoryUID"]);
            int eSharingPolicy = int.Parse((string)aData["SharingPolicy"]);
            // Same policy rule as in VerifyCodeReply: out-of-range values become Class.
            if (eSharingPolicy >= 0 && eSharingPolicy <= Enum.GetNames(typeof(EnuPolicyScope)).Length)
            {
                SocialManager.Instance.m_eSharingPolicy = (EnuPolicyScope)eSharingPolicy;
            }
            else
            {
                SocialManager.Instance.m_eSharingPolicy = EnuPolicyScope.Class;
            }
            int eViewingPolicy = int.Parse((string)aData["ViewingPolicy"]);
            if (eViewingPolicy >= 0 && eViewingPolicy <= Enum.GetNames(typeof(EnuPolicyScope)).Length)
            {
                SocialManager.Instance.m_eViewingPolicy = (EnuPolicyScope)eViewingPolicy;
            }
            else
            {
                SocialManager.Instance.m_eViewingPolicy = EnuPolicyScope.Class;
            }
            UserSettings.Instance.UpdateUserCategorySettings(categoryUID);
        }
        else
        {
            SmartLocalization.LanguageManager lm = SmartLocalization.LanguageManager.Instance;
            PopupManager.Instance.ShowInfoPopup(
                    lm.GetTextValue("PopupTitle39"),
                    aData.ContainsKey("msg") ? (string)aData["msg"] : lm.GetTextValue("PopupContent22"),
                    lm.GetTextValue("ButtonOk"), null, "", PopupType.message);
        }
        DesignManager.Instance.HideLoadingIndicator();
    }
    #endregion

    #region Add user icon image request and reply
    private void ShareDesignReply(Dictionary<string, object> aData)
    {
    }
    #endregion

    #region Change Favorited level request and reply
    /// <summary>
    /// Sets the favorite state only on success, but clears the design's running flag for both
    /// outcomes so another toggle can be sent.
    /// </summary>
    private void ChangeFavoritedLevelReply(Dictionary<string, object> aData, bool bIsFavorited)
    {
        string designUid = aData.ContainsKey("DesignUID") ? (string)aData["DesignUID"] : "";
        DesignInfo design = DesignManager.Instance.GetDesign(designUid);
        // Without a matching design nothing is updated, including the running flag.
        if (design == null)
        {
            return;
        }
        if ((int)aData["result"] != 0)
        {
            design.isFavorited = bIsFavorited;
        }
        design.isFavoritedRequestRunning = false;
        // Buttons are refreshed only when the detail panel is open on this same design.
        if (DesignManager.Instance.selectedGalleryItemRoot.activeSelf && design == DesignManager.Instance.selectedDesign)
        {
            SelectedGalleryItem.Instance.RefreshSelectableButtons(false);
        }
    }
    #endregion
    #endregion
}
