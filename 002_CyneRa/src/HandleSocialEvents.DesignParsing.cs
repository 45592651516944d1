/*
 * Handles server replies about account details, password changes, single design previews and
 * design lists, and turns their dictionary payloads into DesignInfo objects and UI updates.
 * PreviewDesignReply decodes one full design, including its base64 body, and passes it to
 * CompletePreviewDesignReply, which picks a consumer by checking the waiting states of other
 * managers in a fixed order. ParseDesigns runs ParseDesign over list entries in a coroutine that
 * yields once a frame's 10 ms budget is used. Owned designs are handed to ProcessOwnedDesigns on a
 * worker thread. ParseOwnedDesigns polls _parsingOwnedDesigns until it is false, then moves
 * _ownedDesigns into DesignManager. GetOwnedDesignsReply first waits for local designs to finish
 * loading.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using UnityEngine;
using System.Threading;

public partial class HandleSocialEvents : MonoBehaviour
{
    /// <summary>
    /// A zero result shows the server's msg in an info popup and hides both loading indicators. Any
    /// other result logs the user in. Here the indicators are hidden only on the zero path, unlike
    /// SetARUserAdditionalInfoReply.
    /// </summary>
    private void SetNonStudentInfoReply(Dictionary<string, object> aData)
    {
        if ((int)aData["result"] == 0)
        {
            SmartLocalization.LanguageManager langManager = SmartLocalization.LanguageManager.Instance;
            PopupManager.Instance.ShowInfoPopup(
                langManager.GetTextValue("PopupTitle19"),
                (string)aData["msg"],
                langManager.GetTextValue("ButtonOk"));

            DesignManager.Instance.HideLoadingIndicator();
            LoginManager.Instance.HideLoadingIndicator();
        }
        else
        {
            // The hash is computed from the password field as it reads when the reply arrives, so
            // that field must still hold the password that was sent.
            SocialManager.Instance.m_sPassword = SocialManager.Instance.GetMd5Hash(LoginManager.Instance.passwordInputText);
            Instance.OnLoggedIn(true);
            // OnLoggedIn runs before the auto-login flag is read. The hash write below depends on
            // the flag value returned here.
            bool rememberUserFlag = LoginManager.Instance.UpdateAutoLoginFlag();

            if (rememberUserFlag)
            {
                PlayerPrefs.SetString("PasswordHash", SocialManager.Instance.m_sPassword);
            }
            else
            {
                // When the user opted out, an empty string replaces any hash saved by an earlier
                // login, so no stale hash stays in PlayerPrefs.
                PlayerPrefs.SetString("PasswordHash", "");
            }
            // Flushes the PlayerPrefs change to storage straight away rather than waiting for the
            // application to quit.
            PlayerPrefs.Save();
        }
    }

    /// <summary>
    /// Shows the server msg on a zero result. Any other result calls OnLoggedIn(false) and leaves
    /// the stored password untouched. Both loading indicators are hidden on either path.
    /// </summary>
    private void SetARUserAdditionalInfoReply(Dictionary<string, object> aData)
    {
        if ((int)aData["result"] == 0)
        {
            SmartLocalization.LanguageManager langManager = SmartLocalization.LanguageManager.Instance;
            PopupManager.Instance.ShowInfoPopup(
                langManager.GetTextValue("PopupTitle19"),
                (string)aData["msg"],
                langManager.GetTextValue("ButtonOk"));
        }
        else
        {
            OnLoggedIn(false);
        }

        DesignManager.Instance.HideLoadingIndicator();
        LoginManager.Instance.HideLoadingIndicator();
    }

    private void ChangePasswordReply(Dictionary<string, object> aData)
    {
        // While the challenge checkpoint screen is open, the reply goes only to ChallengeManager
        // as a success flag (result non-zero). The settings popup, its indicators and the local
        // user info are left alone.
        if (ChallengeManager.Instance.checkpointRoot.activeSelf)
        {
            ChallengeManager.Instance.AddPasswordResponse((int)aData["result"] != 0);
            return;
        }
        if (UserSettings.Instance.popupPassword.popupType != PopupUserPassword.PopupType.NEW)
        {
            // For popup types other than NEW, the current-password field is emptied so the old
            // password does not stay on screen after the reply.
            if (UserSettings.Instance.popupPassword.currentPasswordInput != null)
                UserSettings.Instance.popupPassword.currentPasswordInput.value = "";
        }
        DesignManager.Instance.HideLoadingIndicator();

        // Clearing this flag lets UserSettings send another password request. The non-zero result
        // then tells the popup whether to hide its indicator as a success or a failure.
        UserSettings.Instance.isWaitingForServerResponse = false;
        UserSettings.Instance.popupPassword.HidePasswordInputLoadingIndicator((int)aData["result"] != 0);
        if (UserSettings.Instance.popupPassword.popupType == PopupUserPassword.PopupType.NEW)
        {
            SL_NGUILabel texLocalized = UserSettings.Instance.addChangePasswordButton.GetComponent<SL_NGUILabel>();

            // If the stored password still equals either default password saved in PlayerPrefs,
            // the button offers "Add" rather than "Change". Both the localization key and the
            // visible text are set, so a later language refresh keeps the same choice. The text is
            // shown upper-cased.
            if (SocialManager.Instance.ComparePassword(PlayerPrefs.GetString("DefaultHumanPassword")) || SocialManager.Instance.ComparePassword(PlayerPrefs.GetString("DefaultUserPassword")))
            {
                texLocalized.localizedKey = "SettingsPasswordAdd";
                string tempText = SmartLocalization.LanguageManager.Instance.GetTextValue("SettingsPasswordAdd").ToUpper();
                texLocalized.GetComponent<UILabel>().text = tempText;
            }
            else
            {
                texLocalized.localizedKey = "SettingsPasswordChange";
                string tempText = SmartLocalization.LanguageManager.Instance.GetTextValue("SettingsPasswordChange").ToUpper();
                texLocalized.GetComponent<UILabel>().text = tempText;
            }
        }
        // Runs on every path that reaches here, whatever the result. The popup is destroyed and
        // the local user info is refreshed.
        StartCoroutine(UserSettings.Instance.popupPassword.DestroyPopup());
        MakerAssets.Instance.SetLocalUserInfo();
    }

    private void ChangeFollowUserReply(Dictionary<string, object> aData, bool bIsFollowed)
    {
    }

    /// <summary>
    /// Success needs both a non-zero result and a Data key. Otherwise the else branch cleans up the
    /// loading state. A cached design is reused only while it is waiting for this reply. Any other
    /// cached copy is replaced by a fresh DesignInfo, which becomes the object passed on.
    /// </summary>
    private void PreviewDesignReply(Dictionary<string, object> aData)
    {
        // clientData is an optional request tag echoed back by the server. It is passed on to
        // CompletePreviewDesignReply on success and to SkipCurrentDesign on failure, and defaults
        // to "".
        string clientData = "";
        if (aData.ContainsKey("clientData"))
        {
            clientData = (string)aData["clientData"];
        }

        if ((int)aData["result"] != 0 && aData.ContainsKey("Data"))
        {
            string designUID = (string)aData["DesignUID"];

            byte[] fileData = System.Convert.FromBase64String((string)aData["Data"]);
            DesignInfo newDesign = DesignManager.Instance.GetDesign(designUID);
            if (newDesign == null || !newDesign.waitingForResponse)
                newDesign = new DesignInfo();
            // Type arrives as a string holding the enum's integer value. int.Parse throws on a
            // missing or non-numeric value, so Type is required here.
            newDesign.designType = (EnuDesignType)int.Parse((string)aData["Type"]);

            // The decoder for the binary body depends on the type. Doodler, Avatar, Hero/HeroLook
            // and Voxel each have their own reader, and every other type is read as a shape list.
            if (newDesign.designType == EnuDesignType.Doodler)
            {
                newDesign.DoodleFromByteArray(fileData);
            }
            else if (newDesign.designType == EnuDesignType.Avatar)
            {
                newDesign.BoneInfoFromByteArray(fileData);
            }
            else if (newDesign.designType == EnuDesignType.Hero || newDesign.designType == EnuDesignType.HeroLook)
            {
                newDesign.HeroDataFromByteArray(fileData);
            }
            else if (newDesign.designType == EnuDesignType.Voxel)
            {
                newDesign.ItemsFromGameData(fileData);
            }
            else
            {
                newDesign.ReadShapesFromByteArray(fileData);
            }

            // Only in image-maker mode: each generate request with more than 5 attempts (6 or
            // more) skips the current product, unless ProductCreator.attemptFailures is set.
            // Parsing still carries on afterwards, and several such requests call
            // SkipCurrentDesign once each.
            if (SocialManager.Instance.isImageMaker && aData.ContainsKey("GenerateRequests"))
            {
                Dictionary<string, object>[] requests = (Dictionary<string, object>[])aData["GenerateRequests"];
                if (requests != null) foreach (Dictionary<string, object> request in requests)
                    {
                        if (int.Parse((string)(((Dictionary<string, object>)request)["attempts"])) > 5 && !ProductCreator.attemptFailures)
                            ProductCreator.Instance.SkipCurrentDesign("PreviewDesign", "attempts for this design exceed threshold in PreviewDesignReply", designUID);
                    }
            }
            // Marks the body as loaded and clears waitingForResponse, so a later ParseDesign or
            // PreviewDesignReply treats this object as a normal cached design.
            newDesign.isDataLoaded = true;
            newDesign.otherData = (string)aData["OtherData"];
            newDesign.globalUID = (string)aData["DesignUID"];
            newDesign.waitingForResponse = false;

            // parent info
            if ((string)aData["ParentUID"] != "")
            {
                // ParentUID is read without a ContainsKey check, so every preview reply must carry
                // it. The parent title and author are filled only when ParentOwnerUID is present
                // and non-null and the UID is not the all-zero string.
                newDesign.parentUID = (string)aData["ParentUID"];
                if (newDesign.parentUID != "00000000-0000-0000-0000-000000000000")
                {
                    if (aData.ContainsKey("ParentOwnerUID") && aData["ParentOwnerUID"] != null)
                    {
                        newDesign.parentTitle = (string)aData["ParentDisplayName"];
                        newDesign.parentAuthorID = int.Parse((string)aData["ParentOwnerUID"]);
                        newDesign.parentAuthorName = (string)aData["ParentOwnerName"];
                        newDesign.parentLanguageCode = (string)aData["ParentLanguageCode"];
                    }
                }
            }
            // base parent info
            if (aData.ContainsKey("BaseParentUID") && (string)aData["BaseParentUID"] != "")
            {
                // Unlike ParentUID, the base parent key is optional. When the UID is not the
                // all-zero string, its owner fields are read without further checks.
                newDesign.baseParentUID = (string)aData["BaseParentUID"];
                if (newDesign.baseParentUID != "00000000-0000-0000-0000-000000000000")
                {
                    newDesign.baseParentAuthorID = int.Parse((string)aData["BaseParentOwnerUID"]);
                    newDesign.baseParentAuthorName = (string)aData["BaseParentOwnerName"];
                }
            }
            newDesign.title = (string)aData["DisplayName"];
            newDesign.languageCode = (string)aData["language_code"];
            newDesign.snapshotUrl = (string)aData["PictureUrl"];
            newDesign.thumbnailUrl = (string)aData["ThumbnailUrl"];
            // Replaces ".png" anywhere in the URL, e.g. "x/snap.png" becomes "x/snap.jpg". Both
            // URLs are expected to be non-null.
            newDesign.snapshotUrl = newDesign.snapshotUrl.Replace(".png", ".jpg");
            newDesign.thumbnailUrl = newDesign.thumbnailUrl.Replace(".png", ".jpg");
            if (aData.ContainsKey("mesh_uid"))
                newDesign.meshUid = (string)aData["mesh_uid"];
            if (aData.ContainsKey("CameraData"))
                newDesign.SetCameraData(System.Convert.FromBase64String((string)aData["CameraData"]));

            // appVersion is reset to "" when absent, so a reused object does not keep a value from
            // an earlier reply.
            if (aData.ContainsKey("AppVersion"))
                newDesign.appVersion = (string)aData["AppVersion"];
            else
                newDesign.appVersion = "";

            // The challenge id and title are read only when challenge_type is present. They must
            // be set before the replay check below, which depends on them.
            if (aData.ContainsKey("challenge_type"))
            {
                newDesign.challengeType = int.Parse((string)aData["challenge_type"]);
                if (aData.ContainsKey("challenge_id"))
                    newDesign.linkedId = int.Parse((string)aData["challenge_id"]);
                if (aData.ContainsKey("challenge_title"))
                    newDesign.linkedTitle = (string)aData["challenge_title"];
            }

            if (aData.ContainsKey("HasReplayData"))
            {
                // Replay data counts only for designs that are unlinked (linkedId -1) or have a
                // non-zero challengeType. For example, linkedId 7 with challengeType 0 gives false
                // even when HasReplayData is "t".
                if (newDesign.linkedId == -1 || newDesign.challengeType != 0)
                {
                    newDesign.hasReplayData = (((string)aData["HasReplayData"]) == "t");
                }
                else
                {
                    newDesign.hasReplayData = false;
                }
            }
            else
            {
                newDesign.hasReplayData = false;
            }
            newDesign.bgColor = (string)aData["bg_color"];

            newDesign.authorID = int.Parse((string)aData["OwnerUID"]);
            newDesign.authorName = (string)aData["OwnerName"];
            newDesign.likes = int.Parse((string)aData["Likes"]);
            newDesign.views = int.Parse((string)aData["ViewCount"]);
            newDesign.comments = int.Parse((string)aData["Comments"]);

            newDesign.description = (string)aData["Description"];
            // Server dates are parsed, marked as UTC and converted to local time. A string that
            // does not parse falls back to the current local time.
            if (System.DateTime.TryParse((string)aData["CreationDate"], out newDesign.creationDate))
                newDesign.creationDate = System.DateTime.SpecifyKind(newDesign.creationDate, System.DateTimeKind.Utc).ToLocalTime();
            else
                newDesign.creationDate = System.DateTime.Now;
            if (System.DateTime.TryParse((string)aData["ModificationDate"], out newDesign.modificationDate))
                newDesign.modificationDate = System.DateTime.SpecifyKind(newDesign.modificationDate, System.DateTimeKind.Utc).ToLocalTime();
            else
                newDesign.modificationDate = System.DateTime.Now;

            // For likes and favourites, any value other than "0" counts as true and a missing key
            // counts as false. IsShared needs exactly "t".
            newDesign.isLikedByMe = aData.ContainsKey("IsLikedByMe") && ((string)aData["IsLikedByMe"] != "0");
            newDesign.isFavorited = aData.ContainsKey("IsFavorited") && ((string)aData["IsFavorited"] != "0");
            newDesign.isShared = aData.ContainsKey("IsShared") && ((string)aData["IsShared"] == "t");

            if (aData.ContainsKey("cost"))
            {
                // cost and originalCost change only when the server sends them, so a reused object
                // keeps its previous values otherwise.
                newDesign.cost = int.Parse((string)aData["cost"]);
            }
            if (aData.ContainsKey("original_cost") && aData["original_cost"] != null)
                newDesign.originalCost = int.Parse((string)aData["original_cost"]);
            // IsCustomisable has no ContainsKey check, so a reply without it throws here before
            // the design is completed.
            newDesign.isCustomisable = (((string)aData["IsCustomisable"]) == "t");
            newDesign.isSynced = true;

            if (aData.ContainsKey("DesignTags") && aData["DesignTags"] != null)
            {
                Dictionary<string, object>[] tags = (Dictionary<string, object>[])aData["DesignTags"];
                ExtractDesignTags(newDesign, tags);
            }

            // Only the presence of newPurchase matters; its value is never read.
            CompletePreviewDesignReply(newDesign, aData.ContainsKey("newPurchase"), clientData);
        }
        else
        {
            // Failure path: the loading indicators are hidden and any design queued to open after
            // login is dropped. Then either a popup is shown (only when msg is non-null) or, in
            // image-maker mode, the current product is skipped with msg or "unknown" and the
            // clientData tag.
            SelectedGalleryItem.Instance.HideFullScreenLoadingIndicator();
            if (ShapeManager.Instance != null)
            {
                ShapeManager.Instance.HideLoadingIndicator();
            }

            if (LoginManager.Instance.designToLoadAfterLogin != "")
            {
                LoginManager.Instance.designToLoadAfterLogin = "";
            }

            if (!SocialManager.Instance.isImageMaker)
            {
                SmartLocalization.LanguageManager langManager = SmartLocalization.LanguageManager.Instance;
                if (aData.ContainsKey("msg") && aData["msg"] != null)
                {
                    PopupManager.Instance.ShowInfoPopup(
                        langManager.GetTextValue("PopupTitle22"),
                        (string)aData["msg"],
                        langManager.GetTextValue("ButtonOk"));
                }
            }
            else
            {
                ProductCreator.Instance.SkipCurrentDesign("PreviewDesign", aData.ContainsKey("msg") ? (string)aData["msg"] : "unknown", clientData);
            }
            
            // A failed load started for a match replay or replay view goes back, because there is
            // no design to show.
            if (DesignManager.Instance.designLoadReason == DesignManager.DesignLoadReason.matchReplay || DesignManager.Instance.designLoadReason == DesignManager.DesignLoadReason.showReplay)
            {
                LoginManager.Instance.OnBackButtonClicked();
            }
        }
    }

    /// <summary>
    /// In image-maker mode, a design matching the current product request goes straight to the
    /// editor and ProductCreator. Otherwise the design is saved, and the first matching case in the
    /// if/else chain takes it: new purchase, competition wait, Hero loading, HeroLook preload,
    /// user-popup parts, pending open, or adding it to DesignManager if it is unknown. The
    /// hero-look wear check at the end runs after whichever case matched.
    /// </summary>
    public void CompletePreviewDesignReply(DesignInfo design, bool newPurchase, string clientData = "")
    {
        if (SocialManager.Instance.isImageMaker && ProductCreator.Instance.currentProduct.request == design.globalUID)
        {
            DesignManager.Instance.AddPreviewedDesign(design, true);
            DesignManager.Instance.ConfigureEditor(design.designType, false);
            ProductCreator.Instance.LoadDesign(design.GetAnimationLength(), design);
        }
        else
        {
            design.Save(false, true);
            if (newPurchase)
            {
                // A duplicate purchase reply for the same UID does not add a second entry. The
                // editor is opened only for the first reply whose parentUID matches the parent the
                // gallery is waiting to edit. Clearing the waiting UID stops a later reply from
                // opening it again.
                if (!DesignManager.Instance.ownedDesigns.ContainsKey(design.globalUID))
                {
                    DesignManager.Instance.ownedDesigns.Add(design.globalUID, design);
                    if (design.parentUID != null && SelectedGalleryItem.Instance && SelectedGalleryItem.Instance.waitingToEditPurchasedParentUID != "" && SelectedGalleryItem.Instance.waitingToEditPurchasedParentUID == design.parentUID)
                    {
                        DesignManager.Instance.selectedDesign = design;
                        DesignManager.Instance.StartGoToEditor("Edit", SelectedGalleryItem.Instance.editButton, false, EnuDesignType.NoModule);
                        SelectedGalleryItem.Instance.waitingToEditPurchasedParentUID = string.Empty;
                    }
                }

                // The My Designs gallery is refreshed only when owned designs are not still
                // loading, that view is active and no single gallery item is open.
                // ParseOwnedDesigns and GetOwnedDesignsReply repeat the same check.
                if (!isWaitingForOwnedDesigns)
                {
                    if (ReferenceManagerStart.Instance != null)
                    {
                        if (ReferenceManagerStart.Instance.isoMyDesigns.activeSelf)
                        {
                            if (!DesignManager.Instance.selectedGalleryItemRoot.activeSelf)
                            {
                                DesignManager.Instance.ChangeGallery(DesignManager.Instance.buttonMyDesigns, true);
                            }
                        }
                    }
                }
            }
            else if (Competition.Instance != null && Competition.Instance.IsWaitingForDesign(design.globalUID))
            {
                Competition.Instance.PreviewDesignReply(design);
            }
            else if (design.designType == EnuDesignType.Hero)
            {
                if (MECharacterManager.Instance.IsLoadingAvatar(design.globalUID)) //char preloading
                {
                    MECharacterManager.Instance.CharacterDataReceived(design, clientData);
                }
                else if (PopupManager.Instance.loadingHeroesForUserPopup.Contains(design.globalUID)) //user profile loading their avatar
                {
                    // The hero data is applied only if the popup still shows this design's author.
                    // HeroLoaded is called whenever a popup exists, and the UID is removed from
                    // the pending set in every case so it is not handled twice.
                    if (PopupManager.Instance.currentUserPopup != null && PopupManager.Instance.currentUserPopup.currentUserId == design.authorID)
                    {
                        HeroEditor.Instance.LoadHeroDataOnHero(PopupManager.Instance.currentUserPopup.hero, design.heroData);
                    }
                    if (PopupManager.Instance.currentUserPopup != null)
                        PopupManager.Instance.currentUserPopup.HeroLoaded();
                    PopupManager.Instance.loadingHeroesForUserPopup.Remove(design.globalUID);
                }
                else if (isLoggedIn) //my design loading their avatar
                {
                    // For a design already cached, only its heroData is replaced. Its other fields
                    // and object identity stay as they were.
                    DesignInfo targetDesign = DesignManager.Instance.GetDesign(design.globalUID);
                    if (targetDesign != null)
                    {
                        targetDesign.heroData = design.heroData;
                    }
                    else
                    {
                        DesignManager.Instance.AddPreviewedDesign(design, true);
                    }
                }
            }
            else if (design.designType == EnuDesignType.HeroLook && MECharacterManager.Instance.IsLoadingAvatar(design.globalUID)) //char preloading
            {
                MECharacterManager.Instance.CharacterDataReceived(design, clientData);
            }
            else if ((int)design.designType >= 100 && PopupManager.Instance.loadingPartsForUserPopup.Contains(design.globalUID)) //user profile loading parts
            {
                PopupManager.Instance.loadingPartsForUserPopup.Remove(design.globalUID);
                DesignManager.Instance.AddPreviewedDesign(design, true);
            }
            else if (LoginManager.Instance.designToLoadAfterLogin == design.globalUID || (DesignManager.Instance.selectedGalleryItemRoot.activeInHierarchy && (SelectedGalleryItem.Instance.loadReason == SelectedGalleryItem.enuLoadReason.ChallengeTop5 || SelectedGalleryItem.Instance.loadReason == SelectedGalleryItem.enuLoadReason.Notification || SelectedGalleryItem.Instance.loadReason == SelectedGalleryItem.enuLoadReason.DesignComment)))
            {
                // This reads designToLoadAfterLogin before it is cleared at the end of this
                // branch, so a login-triggered open is also marked as coming through a
                // notification.
                if (LoginManager.Instance.designToLoadAfterLogin != "" || SelectedGalleryItem.Instance.loadReason == SelectedGalleryItem.enuLoadReason.Notification)
                    NotificationsManager.Instance.cameThroughNotification = true;
                SelectedGalleryItem.Instance.HideFullScreenLoadingIndicator();

                // An already cached instance is preferred over the freshly parsed one, so the
                // opened view works on the object DesignManager holds.
                DesignInfo localDesignInfo = DesignManager.Instance.GetDesign(design.globalUID);
                if (localDesignInfo != null)
                {
                    design = localDesignInfo;
                }
                else
                {
                    DesignManager.Instance.AddPreviewedDesign(design, true);
                }

                // The gallery condition above does not list the Parent reason, so this branch is
                // reached only through a designToLoadAfterLogin match.
                if (SelectedGalleryItem.Instance.loadReason == SelectedGalleryItem.enuLoadReason.Parent)
                {
                    SelectedGalleryItem.Instance.OnParentTitleClicked(null);
                }
                else
                {
                    NotificationsManager.Instance.OpenTargetDesign(design);
                }
                LoginManager.Instance.designToLoadAfterLogin = "";
            }
            else if (DesignManager.Instance.GetDesign(design.globalUID) == null)
            {
                DesignManager.Instance.AddPreviewedDesign(design, true);
            }

            // If the editor is open and waiting for this hero look, the UID is handed to the hero
            // editor to wear. This check runs whatever case handled the design above.
            if (ShapeManager.Instance != null && ShapeManager.Instance.isEditorEnabled && DesignManager.Instance.waitingOnHeroLookUid == design.globalUID)
            {
                HeroEditor.Instance.SetDesignUidToWear(design.globalUID);
            }
        }
    }

    /// <summary>
    /// Parses each entry in order through ChallengeManager. An empty array gives an empty list, and
    /// a null array throws in foreach.
    /// </summary>
    private List<Challenge> ParseChallenges(Dictionary<string, object>[] challenges)
    {
        List<Challenge> parsedChallenges = new List<Challenge>();
        foreach (Dictionary<string, object> serverChallenge in challenges)
        {
            Challenge parsedChallenge = ChallengeManager.Instance.ParseChallenge(serverChallenge);
            parsedChallenges.Add(parsedChallenge);
        }
        return parsedChallenges;
    }

    private IEnumerator ParseOwnedDesigns(Dictionary<string, object>[] aDesigns)
    {
        Debug.Log("[" + Time.realtimeSinceStartup + "] start ParseOwnedDesigns");
        // The wait loop below runs until this flag is false again, which is why it is set before
        // the worker thread starts.
        _parsingOwnedDesigns = true;
        // A worker still running from an earlier call is aborted before a new one starts, so the
        // two are not meant to run together.
        if (_ownedDesignsThread != null && _ownedDesignsThread.IsAlive)
        {
            _ownedDesignsThread.Abort();
        }
        _ownedDesignsThread = new Thread(new ThreadStart(() =>
        {
            ProcessOwnedDesigns(aDesigns);
        }));
        _ownedDesignsThread.Start();

        // One WaitForSeconds instance is reused for every poll. Results are picked up up to about
        // 0.1 s after the worker finishes.
        WaitForSeconds wait = new WaitForSeconds(0.1f);
        while (_parsingOwnedDesigns)
        {
            yield return wait;
        }

        // If the user logged out while parsing ran, the coroutine stops here. No designs are
        // added, and the loading labels and isWaitingForOwnedDesigns are left as they were.
        if (!SocialManager.Instance.m_bIsLoggedIn)
        {
            yield break;
        }
        // The buffer is cleared after handing it over, so the next run does not add the same
        // designs again.
        DesignManager.Instance.AddOwnedDesigns(_ownedDesigns);
        _ownedDesigns.Clear();

        // During a sync the popup is told that owned designs arrived. Otherwise local designs are
        // synced to the server and the hero is loaded.
        if (PopupManager.Instance.currentSyncUserPopup != null && SocialManager.Instance.syncInProgress)
        {
            PopupManager.Instance.currentSyncUserPopup.GotOwnedDesignsAfterSync(true);
        }
        else
        {
            SyncLocalToServerDesign();
            StartCoroutine(UserSettings.Instance.LoadHero(true));
        }

        isWaitingForOwnedDesigns = false;
        if (DesignManager.Instance != null)
        {
            // Hides the owned-designs and hero loading labels now that the list has been merged.
            DesignManager.Instance.ownedDesignsLoadingLabel.SetActive(isWaitingForOwnedDesigns);
        }
        UserSettings.Instance.heroLoadingLabel.SetActive(isWaitingForOwnedDesigns);
        if (!isWaitingForOwnedDesigns)
        {
            if (ReferenceManagerStart.Instance != null)
            {
                if (ReferenceManagerStart.Instance.isoMyDesigns.activeSelf)
                {
                    if (!DesignManager.Instance.selectedGalleryItemRoot.activeSelf)
                    {
                        DesignManager.Instance.ChangeGallery(DesignManager.Instance.buttonMyDesigns, true);
                    }
                }
            }
        }

        Debug.Log("[" + Time.realtimeSinceStartup + "] end ParseOwnedDesigns");
    }

    /// <summary>
    /// Spreads parsing over frames. Before each entry, if more than 0.01 s has passed since the
    /// last yield, it waits one frame. For example, at 4 ms per entry, the yield comes before the
    /// fourth entry, at 12 ms. Null results such as deleted designs are dropped, and the callback
    /// runs once, possibly with an empty list.
    /// </summary>
    private IEnumerator ParseDesigns(Dictionary<string, object>[] aDesigns, DesignListResultHandler callback)
    {
        List<DesignInfo> aParsedDesigns = new List<DesignInfo>();

        float prevTime = Time.realtimeSinceStartup;
        foreach (Dictionary<string, object> serverDesign in aDesigns)
        {
            float curTime = Time.realtimeSinceStartup;
            if (curTime > prevTime + 0.01f)
            {
                yield return null;
                prevTime = Time.realtimeSinceStartup;
            }
            DesignInfo design = ParseDesign(serverDesign);
            if (design != null)
            {
                aParsedDesigns.Add(design);
            }
        }

        callback(aParsedDesigns);
    }

    private DesignInfo ParseDesign(Dictionary<string, object> serverDesign)
    {
        // DesignUID is required. The lookup decides whether this entry refreshes a cached design
        // or fills in a new or pending one.
        string designUID = (string)serverDesign["DesignUID"];
        bool isNewDesign = false;
        
        DesignInfo design = DesignManager.Instance.GetDesign(designUID);
        if (design != null && !design.waitingForResponse)
        {
            // Designs deleted locally are not revived from server lists. ParseDesigns drops the
            // null result.
            if (design.isDeleted)
            {
                return null;
            }

            if (design.isDataLoaded)
            {
                // On a parse failure, TryParse sets the out value to DateTime.MinValue,
                // overwriting the Now default. The 30-second test below is then false, so only an
                // empty body triggers clearing.
                DateTime newModificationDate = DateTime.Now;
                if (DateTime.TryParse((string)serverDesign["ModificationDate"], out newModificationDate))
                    newModificationDate = DateTime.SpecifyKind(newModificationDate, System.DateTimeKind.Utc).ToLocalTime();

                // The cached body is dropped when it is empty, or when the server date is at least
                // 30 s newer. For example, local 12:00:00 against server 12:00:29 keeps it, while
                // 12:00:30 clears it so the body is fetched again.
                if ((design.shapeList.Count == 0 && design.doodleData == null && design.otherData == "" && design.heroData == null)
                    || design.modificationDate.AddSeconds(30) <= newModificationDate) //clear old info only if the date has changed
                {
                    design.isDataLoaded = false;
                    design.shapeList.Clear();
                    design.doodleData = null;
                    design.otherData = "";
                    design.heroData = null;
                }
            }
        }
        else
        {
            isNewDesign = true;
            if (design == null)
            {
                design = new DesignInfo();
            }
            else if (design.waitingForResponse)
            {
                // A design that was waiting for a response loses its thumbnail, so the one from
                // the new URL is used.
                design.snapshotThumbnail = null;
            }

            design.isDataLoaded = false;
            design.globalUID = designUID;
            design.authorID = int.Parse((string)serverDesign["OwnerUID"]);
            design.authorName = (string)serverDesign["OwnerName"];
            if (serverDesign.ContainsKey("OwnerPictureUrl"))
            {
                design.authorPictureUrl = (string)serverDesign["OwnerPictureUrl"];
            }
            else
            {
                design.authorPictureUrl = "";
            }
            
            // Other authors are added to SocialManager's user list with their name and picture,
            // which lets them be looked up later without another request.
            if (design.authorID != SocialManager.Instance.m_nUserID)
            {
                SocialManager.Instance.AddUserToList(design.authorID, design.authorName, design.authorPictureUrl);
            }
            design.designType = (EnuDesignType)int.Parse((string)serverDesign["Type"]);
            // Unlike PreviewDesignReply, a failed parse here leaves DateTime.MinValue in the field
            // rather than the current time.
            if (DateTime.TryParse((string)serverDesign["CreationDate"], out design.creationDate))
                design.creationDate = DateTime.SpecifyKind(design.creationDate, System.DateTimeKind.Utc).ToLocalTime();
            if (DateTime.TryParse((string)serverDesign["ModificationDate"], out design.modificationDate))
                design.modificationDate = DateTime.SpecifyKind(design.modificationDate, System.DateTimeKind.Utc).ToLocalTime();

            if ((string)serverDesign["ParentUID"] != "")
            {
                // ParentUID must be present. An empty or null value is normalised to "" so later
                // comparisons never see null.
                design.parentUID = (string)serverDesign["ParentUID"];
                if (design.parentUID == null)
                    design.parentUID = "";
            }
            else
            {
                design.parentUID = "";
            }

            // Challenge fields are set only for a positive challenge_id with a non-null
            // challenge_type. "0" or a missing id leaves them unchanged.
            if (serverDesign.ContainsKey("challenge_id") && serverDesign["challenge_id"] != null && int.Parse((string)serverDesign["challenge_id"]) > 0 && serverDesign.ContainsKey("challenge_type") && (string)serverDesign["challenge_type"] != null)
            {
                design.challengeType = int.Parse((string)serverDesign["challenge_type"]);
                design.linkedId = int.Parse((string)serverDesign["challenge_id"]);
                design.linkedTitle = (string)serverDesign["challenge_title"];
            }
        }

        // The server title is taken for designs by another user (non-zero author id), for new
        // entries, or for unloaded designs whose title already matches. A loaded design of the
        // current user keeps its local title. isSynced is set only on this path.
        if (!(design.authorID == 0 || design.authorID == SocialManager.Instance.m_nUserID) || isNewDesign || (!design.isDataLoaded && design.title == (string)serverDesign["DisplayName"]))
        {
            design.isSynced = true;
            design.title = (string)serverDesign["DisplayName"];
        }

        // URLs are filled only when empty, so a URL already on the cached object is kept.
        if (design.snapshotUrl == "")
        {
            design.snapshotUrl = (string)serverDesign["PictureUrl"];
            design.snapshotUrl = design.snapshotUrl.Replace(".png", ".jpg");
        }
        if (design.thumbnailUrl == "")
        {
            design.thumbnailUrl = (string)serverDesign["ThumbnailUrl"];
            design.thumbnailUrl = design.thumbnailUrl.Replace(".png", ".jpg");
        }

        if (serverDesign.ContainsKey("base_parent_uid") && (string)serverDesign["base_parent_uid"] != "")
        {
            // A missing or empty base_parent_uid clears the base parent. A base_author_id key
            // holding null also clears it, with a log entry.
            design.baseParentUID = (string)serverDesign["base_parent_uid"];
            if (design.baseParentUID == null)
                design.baseParentUID = "";
            else if (design.baseParentUID != "00000000-0000-0000-0000-000000000000" && serverDesign.ContainsKey("base_author_id"))
            {
                if ((string)serverDesign["base_author_id"] == null)
                {
                    Debug.Log("design " + design.globalUID + " has base_parent_uid set (" + design.baseParentUID + ") but doesn't seem to exist. Ignoring...");
                    design.baseParentUID = "";
                }
                else
                {
                    design.baseParentAuthorID = int.Parse((string)serverDesign["base_author_id"]);
                    design.baseParentAuthorName = (string)serverDesign["base_username"];
                }
            }
        }
        else
        {
            design.baseParentUID = "";
        }

        design.likes = int.Parse((string)serverDesign["Likes"]);
        design.views = int.Parse((string)serverDesign["ViewCount"]);
        design.comments = int.Parse((string)serverDesign["Comments"]);

        design.description = (string)serverDesign["Description"];
        design.languageCode = (string)serverDesign["language_code"];
        // cost is required in list entries, while PreviewDesignReply treats it as optional. A
        // missing original_cost becomes 0 here.
        design.cost = int.Parse((string)serverDesign["cost"]);
        design.originalCost = (serverDesign.ContainsKey("original_cost") && serverDesign["original_cost"] != null)? int.Parse((string)serverDesign["original_cost"]) : 0;
        if (serverDesign.ContainsKey("HasReplayData"))
        {
            // Same replay rule as in PreviewDesignReply. It uses the challenge fields as they
            // stand at this point, before competition_id below can change them.
            if (design.linkedId == -1 || design.challengeType != 0)
            {
                design.hasReplayData = (((string)serverDesign["HasReplayData"]) == "t");
            }
            else
            {
                design.hasReplayData = false;
            }
        }
        else
        {
            design.hasReplayData = false;
        }
        design.bgColor = (string)serverDesign["bg_color"];

        // read_only is true only for exactly "t". A missing or null value gives false.
        design.readOnly = (serverDesign.ContainsKey("read_only") && serverDesign["read_only"] != null)? (((string)serverDesign["read_only"]) == "t") : false;

        // Likes and favourites keep their cached value when the key is absent. A missing IsShared
        // means shared, which is the opposite default to PreviewDesignReply.
        if (serverDesign.ContainsKey("IsLikedByMe"))
        {
            design.isLikedByMe = ((string)serverDesign["IsLikedByMe"] != "0");
        }
        if (serverDesign.ContainsKey("IsFavorited"))
        {
            design.isFavorited = ((string)serverDesign["IsFavorited"] != "0");
        }
        if (serverDesign.ContainsKey("IsShared"))
        {
            design.isShared = ((string)serverDesign["IsShared"] == "t");
        }
		else
		{
			design.isShared = true;
		}
		if (serverDesign.ContainsKey("IsCustomisable"))
        {
            design.isCustomisable = (((string)serverDesign["IsCustomisable"]) == "t");
        }
        // Status precedence: is_competition_entry gives "entry", otherwise winner_status is used.
        // challenge_status is used only if the status is still empty, so a status set earlier on a
        // reused object blocks it.
        if (serverDesign.ContainsKey("is_competition_entry"))
        {
            design.linkedStatus = "entry";
        }
        else if (serverDesign.ContainsKey("winner_status"))
        {
            design.linkedStatus = (string)serverDesign["winner_status"];
        }
        if (design.linkedStatus == string.Empty && serverDesign.ContainsKey("challenge_status") && serverDesign["challenge_status"] != null)
        {
            design.linkedStatus = (string)serverDesign["challenge_status"];
        }

        if (serverDesign.ContainsKey("edit_count"))
        {
            design.editCount = int.Parse((string)serverDesign["edit_count"]);
        }
        if (serverDesign.ContainsKey("edit_time"))
        {
            // Invariant culture makes "1.5" read as 1.5 whatever the device locale is.
            design.editingTime = float.Parse((string)serverDesign["edit_time"], System.Globalization.CultureInfo.InvariantCulture);
        }

        if (serverDesign.ContainsKey("has_imported_data"))
        {
            design.hasImportedData = (((string)serverDesign["has_imported_data"]) == "t");
        }

        if (serverDesign.ContainsKey("hot_score"))
        {
            // hot_score is parsed as a date, with the same UTC-to-local conversion. A failed parse
            // falls back to the current local time.
            if (DateTime.TryParse((string)serverDesign["hot_score"], out design.hotScore))
                design.hotScore = DateTime.SpecifyKind(design.hotScore, System.DateTimeKind.Utc).ToLocalTime();
            else
                design.hotScore = DateTime.Now;
        }

        if (serverDesign.ContainsKey("mesh_uid") && serverDesign["mesh_uid"] != null)
            design.meshUid = (string)serverDesign["mesh_uid"];

        if (serverDesign.ContainsKey("competition_id"))
        {
            // A competition link overrides any challenge link, with challengeType -1 marking it.
            // competition_title must be present when competition_id is.
            design.challengeType = -1;
            design.linkedId = int.Parse((string)serverDesign["competition_id"]);
            design.linkedTitle = (string)serverDesign["competition_title"];
        }

        // competition_locked may arrive as the string "t" or as a bool, and a value of any other
        // type leaves locked unchanged. Without that key, "fail" and "pass" statuses are locked
        // and everything else is unlocked.
        if (serverDesign.ContainsKey("competition_locked") && serverDesign["competition_locked"] != null)
        {
            if (serverDesign["competition_locked"] is string)
            {
                design.locked = ((string)serverDesign["competition_locked"] == "t");
            }
            else if (serverDesign["competition_locked"] is bool)
            {
                design.locked = (bool)serverDesign["competition_locked"];
            }
        }
        else if (design.linkedStatus == "fail" || design.linkedStatus == "pass")
        {
            design.locked = true;
        }
        else
        {
            design.locked = false;
        }

        if (serverDesign.ContainsKey("DesignTags") && serverDesign["DesignTags"] != null)
        {
            Dictionary<string, object>[] tags = (Dictionary<string, object>[])serverDesign["DesignTags"];
            ExtractDesignTags(design, tags);
        }

        return design;
    }

    private IEnumerator GetOwnedDesignsReply(Dictionary<string, object> aData)
    {
        // Waits a frame at a time until local designs have loaded, so the server list is merged
        // into an already populated DesignManager.
        while (MakerAssets.Instance.isLoadingLocalDesigns)
        {
            yield return null;
        }

        // A non-zero result starts background parsing. ParseOwnedDesigns then does the sync, hero
        // load and label updates itself.
        if ((int)aData["result"] != 0)
        {
            Dictionary<string, object>[] designs = (Dictionary<string, object>[])aData["designs"];
            StartCoroutine(ParseOwnedDesigns(designs));
        }
        else
        {
            bool noDesigns = false;

            // A zero result with no_designs means the user owns none. Any other zero result
            // requests the list again and keeps the waiting flag set.
            if (aData.ContainsKey("no_designs"))
            {
                noDesigns = true;
            }
            else
            {
                StartCoroutine(SocialManager.Instance.GetOwnedDesigns(gameObject));
            }

            if (PopupManager.Instance.currentSyncUserPopup != null && SocialManager.Instance.syncInProgress)
            {
                // The no-designs flag is passed to the sync popup or to LoadHero, so each can tell
                // "none owned" from "still fetching".
                PopupManager.Instance.currentSyncUserPopup.GotOwnedDesignsAfterSync(noDesigns);
            }
            else
            {
                SyncLocalToServerDesign();
                StartCoroutine(UserSettings.Instance.LoadHero(noDesigns));
            }

            // Loading stays marked only while a retry is pending. With no designs it is cleared
            // and the labels are hidden straight away.
            isWaitingForOwnedDesigns = !noDesigns;
            if (DesignManager.Instance != null)
            {
                DesignManager.Instance.ownedDesignsLoadingLabel.SetActive(isWaitingForOwnedDesigns);
            }
            UserSettings.Instance.heroLoadingLabel.SetActive(isWaitingForOwnedDesigns);
            if (!isWaitingForOwnedDesigns)
            {
                if (ReferenceManagerStart.Instance != null)
                {
                    if (ReferenceManagerStart.Instance.isoMyDesigns.activeSelf)
                    {
                        if (!DesignManager.Instance.selectedGalleryItemRoot.activeSelf)
                        {
                            DesignManager.Instance.ChangeGallery(DesignManager.Instance.buttonMyDesigns, true);
                        }
                    }
                }
            }
        }
    }
}
