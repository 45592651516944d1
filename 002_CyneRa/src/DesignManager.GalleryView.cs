/*
 * Runs the design gallery: it fills a scrolling grid of browser items with designs, switches
 * between the public gallery, other users' designs and the player's own designs, opens and closes
 * the panel for one selected design, and sells a design through an animated curator and a price
 * label. ChangeGallery resets the grid and records which gallery is current, then either shows
 * owned designs or submits a search; ShowDesigns then places a page of results starting at a given
 * grid index. SetCurrentGalleryItem links the grid to the selected-item panel by swapping
 * selectedGalleryItem and selectedDesign before it calls ShowSelectedGalleryItem or
 * HideSelectedGalleryItem, and both of those read selectedDesign. PurchaseActiveDesign also
 * depends on selectedDesign, so the curator and purchase calls only make sense after a selection.
 * GetRelativeTimespan builds localized "time ago" text, and the multi-class popup builds one
 * sliding button per class.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using DarkTonic.MasterAudio;
using ICSharpCode.SharpZipLib.Zip;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Networking;
using Object = UnityEngine.Object;
using System.Security.Cryptography;
using SmartLocalization;
using ArabicSupport;

public partial class DesignManager : MonoBehaviour
{
    /// <summary>
    /// Coroutine that places one page of results into the wrapped grid. startIndex is the grid
    /// position of designList[0], so a first page starts at 0 and later pages go after items
    /// already filled. Every path ends in FinishChangingTheGallery, which decides whether the
    /// "create a new design" message appears.
    /// </summary>
    public IEnumerator ShowDesigns(List<DesignInfo> designList, int startIndex = 0)
    {
        // For the image-maker account the grid is never filled; only the empty-gallery message is
        // decided, and the coroutine ends after one frame.
        if (SocialManager.Instance.isImageMaker)
        {
            FinishChangingTheGallery(designList.Count > 0 || startIndex > 0);
            yield return null;
            yield break;
        }
        
        // Offline, outside My Designs, with an empty result: the grid is cleared and the filtered
        // default designs are shown instead, with their count set as the gallery end so that no
        // further pages are asked for.
        if (!SocialManager.IsConnectedToInternet && !buttonMyDesigns.isSelected && designList.Count == 0)
        {
            ResetGallery(false, false, false);
            designList = GetFilteredDefaultDesigns();
            SetEndOfGallery(designList.Count);
        }

        // Only a first page reconfigures the online state of the gallery; pages that are appended
        // keep what the first page set.
        if (startIndex == 0)
        {
            Instance.ConfigureGalleryOnlineState();
        }

        // A short page means no more designs follow. Example: with nLimit 30, a first page of 12
        // designs ends the gallery, and with 3 columns a later page of 2 designs does the same.
        if (currentGallery == buttonGallery || currentGallery == buttonOtherUsersDesigns)
        {
            // Mark the end of the gallery if there are no more designs to show
            if ((startIndex != 0 && designList.Count < wrapContent.columnCount) ||
                (startIndex == 0 && designList.Count < Search.Instance.nLimit))
            {
                // The end is set from searchedDesigns.Count, the whole searched list, and not from
                // the size of this page.
                SetEndOfGallery(searchedDesigns.Count);
            }
        }

        // Wait until the end of the frame when the 'searchedDesigns' list is built by a separate thread
        yield return null;

        // With an empty list no browser item is changed here; only the scroll reset and the finish
        // step below run.
        if (designList.Count > 0)
        {
            // Show the returned designs
            for (int i = 0; i < designList.Count; i++)
            {
                // Get the browser item object for the design to be displayed
                var browserItem = GetBrowserItemByIndex(startIndex + i);
                // If for some reason we couldn't get a browser item for this design object, skip it
                if (browserItem == null)
                {
                    // The design at this index is then simply not shown, and the loop goes on with
                    // the next one.
                    continue;
                }

                // designList[i] belongs at grid index startIndex + i, the same index used to fetch
                // the browser item above.
                var designInfo = designList[i];

                // Only do the following stuff if the design is not null
                if (designInfo != null)
                {
                    // If the design doesn't have a thumbnail snapshot and has a thumbnail url to download... 
                    if (designInfo.GetThumbnailSnapshot() == null && designInfo.thumbnailUrl != "" && SocialManager.IsConnectedToInternet)
                    {
                        // The thumbnail download runs as its own coroutine and receives the
                        // browser item and its realIndex, so the picture can be placed on the
                        // right item when it arrives; the item is set up below without waiting for
                        // it.
                        StartCoroutine(SocialManager.Instance.GetCoverPicture(designInfo, true, true, browserItem.gameObject, "",
                           browserItem.realIndex));
                    }

                    // Set up the design
                    browserItem.SetDesignInfo(designInfo);

                    // Set its gameobject to active
                    browserItem.gameObject.SetActive(true);

                    // Refresh the design info in the case that the design is currently selected
                    browserItem.RefreshDesignInfo(false);
                }
            }

            // Hide browser items not being filled with designs, in the case of an incomplete last row
            if (designList.Count < wrapContent.columnCount)
            {
                // This applies only when the whole page is smaller than one row. Example: with 4
                // columns and 1 design, numRemaining is 3, and the items at startIndex+1 to
                // startIndex+3 are deactivated.
                int numRemaining = wrapContent.columnCount - designList.Count;
                for (int i = 0; i < numRemaining; i++)
                {
                    var browserItem = GetBrowserItemByIndex(startIndex + designList.Count + i);

                    if (browserItem == null)
                        continue;

                    browserItem.gameObject.SetActive(false);
                }
            }


        }
        
    

        if (startIndex == 0)
        {
            // For a first page the scroll view is returned to its starting position.
            gridPanel.GetComponent<UIScrollView>().ResetPosition();
            gridPanel.GetComponent<UIScrollView>().ResetPosition();
        }

        HideLoadingIndicator();
        // galleryItemsExist is true whenever this is a later page, so an empty appended page never
        // brings up the empty-gallery message.
        FinishChangingTheGallery(designList.Count > 0 || startIndex > 0);
        yield return null;
    }

    /// <summary>
    /// Changes the design selected in the grid; a null browserItem only deselects and closes the
    /// panel. The old item is deselected and its photos released before selectedDesign is replaced,
    /// because the photo loop reads the old selectedDesign.
    /// </summary>
    public void SetCurrentGalleryItem(GameObject browserItem, bool dontShowHero = false)
    {
        if (selectedGalleryItem != null)
        {
            // Deselect last browser item (this should call back down to OnSelectionLost for the current gallery slot and disable it too)
            SelectedGalleryItem.Instance.OnSelectionLost(true);

            selectedGalleryItem.GetComponent<BrowserItemClick>().SelectOrDeselect();

            // Check to see if hi res photos need to be cleared
            if (selectedDesign != null)
            {
                foreach (var photoInfo in selectedDesign.photoList)
                {
                    // Dropping both photo references means they have to be loaded again if this
                    // design is opened once more.
                    photoInfo.photoHiRes = null;
                    photoInfo.photoThumbnail = null;
                }
            }
        }

        // Finally set the new selected gallery item to equal the browser item and select the new item
        selectedGalleryItem = browserItem;

        if (selectedGalleryItem != null)
        {
            var browserItemClick = selectedGalleryItem.GetComponent<BrowserItemClick>();

            // selectedDesign must be set before ShowSelectedGalleryItem, which reads its
            // designType and authorID.
            selectedDesign = browserItemClick.designInfo;
            browserItemClick.SelectOrDeselect();

            HideLoadingIndicator();
            ShowSelectedGalleryItem(browserItemClick.designInfo.hasReplayData);
        }
        else
        {
            // Item is null so deselect
            if (selectedGalleryItemRoot.activeSelf)
            {
                selectedDesign = null;
                HideSelectedGalleryItem(true, dontShowHero);
            }
        }
    }

    /// <summary>
    /// The curator is created on first use and then reused. If it already exists, its running tween
    /// is stopped so the new move into view does not compete with an earlier slide-out.
    /// </summary>
    public void ShowBuyDesignControls()
    {
        if (_buyDesignCurator == null)
        {
            // It spawns at the off-screen transform so that the MoveTo below slides it into view.
            _buyDesignCurator = (GameObject)Instantiate(buyDesignCuratorPrefab, curatorOffscreenTransform.transform.position, curatorOffscreenTransform.rotation);
        }
        else
        {
            iTween.Stop(_buyDesignCurator);
        }

        _buyDesignCurator.transform.localScale = Vector3.one * buyDesignCuratorScale;
        iTween.MoveTo(_buyDesignCurator,
            iTween.Hash("position", curatorOnscreenTransform.position, "time", 0.75f, "easetype",
                iTween.EaseType.easeOutQuad));

        // Example: with cost 0 the free text is shown, a teacher gets the free-for-teachers text
        // whatever the cost, and otherwise cost 25 gives the purchase question with <cost>
        // replaced by 25.
        if (selectedDesign.cost == 0)
        {
            var buyDesignString = LanguageManager.Instance.GetTextValue("CuratorFreeDesign");

            if (ArabicFixer.IsCurrentLanguageArabic)
            {
                // For Arabic the text is laid out again into lines for the label width and bitmap
                // font before it is assigned, and this is done in each of the three branches.
                buyDesignString = ArabicFixer.GetCorrectMultiLineText(buyDesignString, buyDesignLabel.width,
                    buyDesignLabel.bitmapFont, buyDesignLabel.ArabicFontSize);
            }

            buyDesignLabel.text = buyDesignString;
        }
        else if (SocialManager.Instance.isTeacher)
        {
            var buyDesignString = LanguageManager.Instance.GetTextValue("CuratorFreeForTeachers");

            if (ArabicFixer.IsCurrentLanguageArabic)
            {
                buyDesignString = ArabicFixer.GetCorrectMultiLineText(buyDesignString, buyDesignLabel.width,
                    buyDesignLabel.bitmapFont, buyDesignLabel.ArabicFontSize);
            }

            buyDesignLabel.text = buyDesignString;
        }
        else
        {
            var buyDesignString = LanguageManager.Instance.GetTextValue("CuratorPurchaseQuestion")
                .Replace("<cost>", selectedDesign.cost.ToString());

            if (ArabicFixer.IsCurrentLanguageArabic)
            {
                buyDesignString = ArabicFixer.GetCorrectMultiLineText(buyDesignString, buyDesignLabel.width,
                    buyDesignLabel.bitmapFont, buyDesignLabel.ArabicFontSize);
            }

            buyDesignLabel.text = buyDesignString;
        }

        buyDesignControls.SetActive(true);
    }

    /// <summary>
    /// When no curator exists the method returns at once and leaves buyDesignControls as they are.
    /// Otherwise instant destroys the curator now, while the default slides it off screen over half
    /// a second and then destroys it through the oncomplete callback.
    /// </summary>
    public void HideBuyDesignControls(bool instant = false)
    {
        if (_buyDesignCurator == null)
            return;

        if (instant)
        {
            Destroy(_buyDesignCurator);
        }
        else
        {
            iTween.MoveTo(_buyDesignCurator, iTween.Hash("position", curatorOffscreenTransform.position, "time", 0.5f,
                "easetype", iTween.EaseType.linear, "oncomplete", "DestroyBuyDesignCurator", "oncompletetarget",
                gameObject));
        }

        buyDesignControls.SetActive(false);
    }

    /// <summary>
    /// The tween looks up this method by its name string on this gameObject, so renaming it stops
    /// the curator from being destroyed after the slide-out.
    /// </summary>
    private void DestroyBuyDesignCurator()
    {
        Destroy(_buyDesignCurator);
    }

    /// <summary>
    /// Gives the player the selected design. Tokens are charged first unless the player is a
    /// teacher or the design is free. A hero look ends early after asking for the purchase; every
    /// other type is copied from ShapeManager, given fresh dates and counters, saved, and the
    /// editor is set up for it.
    /// </summary>
    public void PurchaseActiveDesign(bool clearParentUID = false, bool isGame = false, bool autoPurchase = false)
    {
        // first charge the wallet
        if (!SocialManager.Instance.isTeacher && selectedDesign.cost > 0)
        {
            var cost = selectedDesign.cost;
            // A look's purchase takes the price on the server (HeroEditor.Looks.cs:805), so only the game's count is charged here.
            if (selectedDesign.designType == EnuDesignType.HeroLook)
                SocialManager.Instance.GainedTokens(-cost, true, true);
            else
                SocialManager.Instance.UsedTokens(cost);
        }

        // only play the sound if it is the result of a manual button press
        if (!autoPurchase)
        {
            MasterAudio.PlaySoundAndForget("BuyItem");
        }

        // A hero look is not copied locally. The purchase request goes out only when online, and
        // its returned uid is stored in waitingOnHeroLookUid. The wear-it-now button is then shown
        // with its loading indicator.
        if (selectedDesign.designType == EnuDesignType.HeroLook)
        {

            if (SocialManager.Instance.m_bIsConnectedToInternet)
                waitingOnHeroLookUid = HeroEditor.Instance.PurchaseHeroLook(selectedDesign.globalUID);

            HideBuyDesignControls(false);
            wearItNowButton.SetActive(true);
            wearItNowLoadingIndicator.SetActive(true);
            return;
        }

        // make a local copy of the owned design
        var ownedDesign = ShapeManager.Instance.GetDesign();

        // The dates are set to now and the edit counters to zero, so the copy counts as a new
        // design and not as an edited original.
        ownedDesign.modificationDate = DateTime.Now;
        ownedDesign.creationDate = DateTime.Now;
        ownedDesign.lastChange = DateTime.Now.Ticks;
        ownedDesign.editCount = 0;
        ownedDesign.editingTime = 0;

        if (isGame)
        {
            // A game copy takes the challenge type of the active game.
            ownedDesign.challengeType = (int)GameMaker.Instance.activeGame.challengeType;
        }

        // and clear the remix settings if needed
        if (clearParentUID)
        {
            // Clearing every parent field removes the remix link to the design that was bought.
            ownedDesign.parentAuthorID = 0;
            ownedDesign.parentUID = "";
            ownedDesign.parentAuthorName = "";
            ownedDesign.parentLanguageCode = "";
        }
        else
        {
            // The parent link is kept. When online, the server is asked to record this copy's
            // globalUID as a child of parentUID, with replies going to the HandleSocialEvents
            // object. When offline, the copy is only saved locally below.
            var possibleNewGlobalUid = ownedDesign.globalUID;

            // request to add the design as a child
            if (SocialManager.Instance.m_bIsConnectedToInternet)
            {
                SocialManager.Instance.PurchaseDesign(ownedDesign.parentUID, possibleNewGlobalUid, true,
                    HandleSocialEvents.Instance.gameObject, "");
            }
        }

        // The save runs in both branches, so the copy is kept even when no server request was
        // made.
        HandleSocialEvents.Instance.SaveChanges(ownedDesign, false, 0, false, false);

        ownerOfCurrentDesign = true;
        HideBuyDesignControls();
        ShapeManager.Instance.ShowHideEditorSlidePanel(true);
        // The editor camera's viewport is extended to the editor's bottom-right corner, which
        // matches the slide panel that was just shown.
        ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<UIViewport>().bottomRight =
            ReferenceManagerSplash.Instance.editorBottomRight;

        // Select voxel color if necessary
        if (ownedDesign.designType == EnuDesignType.Voxel)
        {
            // For voxel designs the current colour is selected in the terrain again, so the
            // palette and the brush match.
            World.Instance.modifyTerrain.SelectColour(ReferenceManagerStart.Instance.currentColor);
        }
        else // activate the avatar features if necessary
        if (ownedDesign.designType == EnuDesignType.Avatar)
        {
            ReferenceManagerStart.Instance.UIPanelAvatar.SetActive(true);
            // Broadcasting OnClick to the attributes button acts like a press on it, which opens
            // the avatar attribute controls.
            ReferenceManagerStart.Instance.buttonAttributes.BroadcastMessage("OnClick");
        }
        
        ownedDesign.isNew = true;
        // Game copies are marked as new but do not light the My Designs badge.
        if (!isGame)
            HomeMenu.Instance.newDesignsBadge.SetActive(true);

        // Enable the right panels and set the colors
        if (DesignInfo.IsShaperEditor(selectedDesign.designType))
        {
            ReferenceManagerStart.Instance.paletteButtons[0].transform.parent.gameObject.SetActive(true);

            ReferenceManagerStart.Instance.viewportColorOptions.topLeft =
                ReferenceManagerStart.Instance.shaperColorTopLeft;
            ReferenceManagerStart.Instance.viewportColorOptions.bottomRight =
                ReferenceManagerStart.Instance.shaperColorBottomRight;
        }
        else if (selectedDesign.designType == EnuDesignType.Voxel)
        {
            ReferenceManagerStart.Instance.paletteButtons[0].transform.parent.gameObject.SetActive(true);

            ReferenceManagerStart.Instance.viewportColorOptions.topLeft =
                ReferenceManagerStart.Instance.voxelColorTopLeft;
            ReferenceManagerStart.Instance.viewportColorOptions.bottomRight =
                ReferenceManagerStart.Instance.voxelColorBottomRight;
        }
    }

    /// <summary>
    /// True for the type itself, and for the hero part types (100 and up) under Hero.
    /// </summary>
    public static bool IsEqualOrChildEnuDesignType(EnuDesignType designType, EnuDesignType parentType)
    {
        // Example: a type whose value is 105 matches a parentType of Hero, but any other parent
        // only matches its own type exactly.
        return designType == parentType || (parentType == EnuDesignType.Hero && (int)designType >= 100);
    }

    /// <summary>
    /// Builds localized relative time text. futureTime reverses the subtraction and leaves out the
    /// "TimeAgo" suffix. The bucket is chosen by the absolute number of seconds, while the numbers
    /// shown come from the TimeSpan components Seconds, Minutes, Hours and Days.
    /// </summary>
    public string GetRelativeTimespan(DateTime creationDate, bool futureTime = false)
    {
        // set a few base constants
        const int SECOND = 1;
        // The constants are in seconds so they can be compared directly with TotalSeconds.
        const int MINUTE = 60 * SECOND;
        const int HOUR = 60 * MINUTE;
        const int DAY = 24 * HOUR;

        // work out our time difference from now
        var timeSpan = futureTime
            ? new TimeSpan(creationDate.Ticks - DateTime.Now.Ticks)
            : new TimeSpan(DateTime.Now.Ticks - creationDate.Ticks);

        // Math.Abs lets a date on the other side of now still land in a bucket, but the components
        // used for display keep their sign.
        var delta = Math.Abs(timeSpan.TotalSeconds);

        // get our language manager
        var lanManager = LanguageManager.Instance;

        var outputString = futureTime ? "" : lanManager.GetTextValue("TimeAgo");

        // The Arabic branch puts the unit word before the number. It uses the plural key for
        // counts of 10 or less and the singular key above that: 5 minutes uses TimeMinutes and 20
        // minutes uses TimeMinute.
        if (ArabicFixer.IsCurrentLanguageArabic)
        {
            if (delta < 1 * MINUTE)
            {
                // For seconds the cut is the component value: 10 or less uses TimeSeconds, 11 to
                // 59 uses TimeSecond.
                outputString = lanManager.GetTextValue((timeSpan.Seconds <= 10 ? "TimeSeconds" : "TimeSecond")) + " " +
                               (timeSpan.Seconds) + " " + outputString;
            }
            else if (delta < 2 * MINUTE)
            {
                outputString = lanManager.GetTextValue("TimeMinute") + " 1 " + outputString;
            }
            else if (delta < 45 * MINUTE)
            {
                if (delta <= 10 * MINUTE)
                {
                    outputString = lanManager.GetTextValue("TimeMinutes") + " " + (timeSpan.Minutes) + " " + outputString;
                }
                else
                {
                    outputString = lanManager.GetTextValue("TimeMinute") + " " + (timeSpan.Minutes) + " " + outputString;
                }
            }
            else if (delta < 90 * MINUTE)
            {
                outputString = lanManager.GetTextValue("TimeHour") + " 1 " + outputString;
            }
            else if (delta < 24 * HOUR)
            {
                if (delta <= 10 * HOUR)
                {
                    outputString = lanManager.GetTextValue("TimeHours") + " " + (timeSpan.Hours) + " " + outputString;
                }
                else
                {
                    outputString = lanManager.GetTextValue("TimeHour") + " " + (timeSpan.Hours) + " " + outputString;
                }
            }
            else if (delta < 48 * HOUR)
            {
                // From 24 up to 48 hours only the yesterday word is shown, with no number and no
                // suffix.
                outputString = lanManager.GetTextValue("TimeYesterday");
            }
            else if (delta < 30 * DAY)
            {
                if (delta <= 10 * DAY)
                {
                    outputString = lanManager.GetTextValue("TimeDays") + " " + (timeSpan.Days) + " " + outputString;
                }
                else
                {
                    outputString = lanManager.GetTextValue("TimeDay") + " " + (timeSpan.Days) + " " + outputString;
                }
            }
            else if (delta < 365 * DAY)
            {
                // months is days / 30 rounded down. Example: 75 days gives 2, which takes the
                // plural key, and 30 to 59 days gives 1, which shows the TimeMonth word alone.
                var months = Convert.ToInt32(Math.Floor((double)timeSpan.Days / 30));
                if (months <= 1)
                {
                    outputString = lanManager.GetTextValue("TimeMonth");
                }
                else if (months <= 10)
                {
                    outputString = lanManager.GetTextValue("TimeMonths") + " " + months + " " + outputString;
                }
                else
                {
                    outputString = lanManager.GetTextValue("TimeMonth") + " " + months + " " + outputString;
                }
            }
            else
            {
                // years is days / 365 rounded down. Example: 400 days gives 1, so only the
                // TimeYear word is shown with no number or suffix.
                var years = Convert.ToInt32(Math.Floor((double)timeSpan.Days / 365));
                if (years <= 1)
                {
                    outputString = lanManager.GetTextValue("TimeYear");
                }
                else if (years <= 10)
                {
                    outputString = lanManager.GetTextValue("TimeYears") + " " + years + " " + outputString;
                }
                else
                {
                    outputString = lanManager.GetTextValue("TimeYear") + " " + years + " " + outputString;
                }
            }
        }
        else
        {
            // Other languages put the number first. Only seconds switch to the singular key, and
            // only for exactly 1; minutes, hours and days always use the plural key.
            if (delta < 1 * MINUTE)
            {
                outputString = (timeSpan.Seconds) + " " +
                               (timeSpan.Seconds == 1 ? lanManager.GetTextValue("TimeSecond") : lanManager.GetTextValue("TimeSeconds")) + " " + outputString;
            }
            else if (delta < 2 * MINUTE)
            {
                // Example: 90 seconds falls here and reads as 1 minute; 2 minutes and more move to
                // the next bucket.
                outputString = "1 " + lanManager.GetTextValue("TimeMinute") + " " + outputString;
            }
            else if (delta < 45 * MINUTE)
            {
                // Below 45 minutes the Minutes component equals the total minutes, so 44 minutes
                // shows 44.
                outputString = (timeSpan.Minutes) + " " + lanManager.GetTextValue("TimeMinutes") + " " + outputString;
            }
            else if (delta < 90 * MINUTE)
            {
                outputString = "1 " + lanManager.GetTextValue("TimeHour") + " " + outputString;
            }
            else if (delta < 24 * HOUR)
            {
                // Example: 100 minutes has an Hours component of 1, so it shows 1 with the
                // TimeHours key.
                outputString = (timeSpan.Hours) + " " + lanManager.GetTextValue("TimeHours") + " " + outputString;
            }
            else if (delta < 48 * HOUR)
            {
                outputString = lanManager.GetTextValue("TimeYesterday");
            }
            else if (delta < 30 * DAY)
            {
                outputString = (timeSpan.Days) + " " + lanManager.GetTextValue("TimeDays") + " " + outputString;
            }
            else if (delta < 365 * DAY)
            {
                int months = Convert.ToInt32(Math.Floor((double)timeSpan.Days / 30));
                // Example: 45 days gives 1 month and uses TimeMonth, while 200 days gives 6 months
                // and uses TimeMonths.
                outputString = months + " " + (months <= 1
                    ? lanManager.GetTextValue("TimeMonth")
                    : lanManager.GetTextValue("TimeMonths")) + " " + outputString;
            }
            else
            {
                int years = Convert.ToInt32(Math.Floor((double)timeSpan.Days / 365));
                outputString = years + " " + (years <= 1
                    ? lanManager.GetTextValue("TimeYear")
                    : lanManager.GetTextValue("TimeYears")) + " " + outputString;
            }
        }

        return outputString;
    }

    /// <summary>
    /// Opens a given design directly, without a grid click. For the user's own design it switches
    /// to the profile's My Designs view and the hero with its spin; for any other design it turns
    /// the home screen cameras on. Then the panel is shown.
    /// </summary>
    public void ShowSelectedGalleryItemAtStart(DesignInfo design)
    {
        selectedDesign = design;

        if (design.authorID == SocialManager.Instance.m_nUserID)
        {
            UserSettings.Instance.OnShowProfileMasterPanelClicked();
            UserSettings.Instance.OnShowMyDesignsClicked();
            UserSettings.Instance.buttonProfile.ChangeSelection(false);
            UserSettings.Instance.profileSettings.SetActive(false);
            HeroEditor.Instance.SetHeroParentWithSpin();
        }
        else
        {
            EventManager.EnableHomeScreenCameras(true);
        }

        ShowSelectedGalleryItem(design != null && design.hasReplayData);
    }

    // Show the selected gallery item panel
    public void ShowSelectedGalleryItem(bool hasReplayData = false)
    {
        CloseMultiClassPopup();
        
        // Tell Analytics we're engaged 
        AnalyticsManager.Instance.shownGalleryEngagement = true;

        AnalyticsManager.Instance.LogEvent("SGI:Open");
        AnalyticsManager.Instance.LogScreen("selectedGalleryItem");

        // Activate the selected design panel
        selectedGalleryItemRoot.SetActive(true);

        // First configure the panel
        SelectedGalleryItem.Instance.ToggleItemsOnSelectedGalleryScreen(false, false);
        SelectedGalleryItem.Instance.replayButtonShield.SetActive(!hasReplayData || selectedDesign.designType != EnuDesignType.Shaper);
        SelectedGalleryItem.Instance.proTrainingButton.SetActive(hasReplayData && selectedDesign.designType == EnuDesignType.Shaper && SocialManager.Instance.isAdmin && selectedDesign.authorID == SocialManager.Instance.m_nUserID);
        
        SelectedGalleryItem.Instance.UpdateInfo(SocialManager.Instance.banComments);

        // The grid and the home bar camera are switched off while the panel is open, and
        // HideSelectedGalleryItem switches them back on.
        galleryRoot.SetActive(false);

        if (ReferenceManagerStart.Instance.uiBarsHomeScreenCamera != null)
        {
            ReferenceManagerStart.Instance.uiBarsHomeScreenCamera.enabled = false;
            ReferenceManagerStart.Instance.uiBarsHomeScreenCamera.GetComponent<UICamera>().enabled = false;
            ReferenceManagerStart.Instance.uiBarsHomeScreenCamera.gameObject.SetActive(false);
        }

        if (currentGallery == buttonMyDesigns)
        {
            // In My Designs the profile sort tabs are hidden together with the grid.
            UserSettings.Instance.profileSortTabsParent.SetActive(false);
        }
    }

    /// <summary>
    /// Undoes ShowSelectedGalleryItem: it cancels any comment, resets the purchase state, hides the
    /// sub-panels, restores the gallery and chooses which cameras to turn back on.
    /// </summary>
    public void HideSelectedGalleryItem(bool ignoreHomeScreenCameras = false, bool dontShowHero = false, bool ignoreCompetitionCameras = false)
    {
        SelectedGalleryItem.Instance.CancelComment();
        SelectedGalleryItem.Instance.ResetPurchaseState();
        SelectedGalleryItem.Instance.ToggleItemsOnSelectedGalleryScreen(true, dontShowHero);
        
        // Hide buy design panel
        SelectedGalleryItem.Instance.buyDesignPanel.SetActive(false);

        // hide the my designs highlight
        SelectedGalleryItem.Instance.myDesignsHighlight.SetActive(false);

        // Hide the collection price panel
        SelectedGalleryItem.Instance.setPricePanel.SetActive(false);


        bool isCompetition = currentModule == EnuDesignType.Competition;

        galleryRoot.SetActive(true);
        galleryRoot.transform.localPosition = new Vector2(0, 0);

        // The home bar camera comes back outside competitions unless ignoreHomeScreenCameras is
        // set, and it always comes back when the My Designs tab is selected. Otherwise, in a
        // competition, the gallery is moved down by 62 (the same offset ChangeGallery uses for
        // hall of fame and current entries), and the competition sort buttons and home page camera
        // are turned on.
        if (ReferenceManagerStart.Instance.uiBarsHomeScreenCamera != null && (!isCompetition && !ignoreHomeScreenCameras || HomeMenu.Instance.myDesignsTab.isSelected))
        {
            ReferenceManagerStart.Instance.uiBarsHomeScreenCamera.enabled = true;
            ReferenceManagerStart.Instance.uiBarsHomeScreenCamera.GetComponent<UICamera>().enabled = true;
            ReferenceManagerStart.Instance.uiBarsHomeScreenCamera.gameObject.SetActive(true);
        }
        else if (isCompetition && !ignoreCompetitionCameras)
        {
            galleryRoot.transform.localPosition = new Vector2(0, -62);
            ReferenceManagerStart.Instance.competitionSortButtons.SetActive(true);
            ReferenceManagerStart.Instance.homePageCamera.enabled = true;
            ReferenceManagerStart.Instance.homePageCamera.GetComponent<UICamera>().enabled = true;
            ReferenceManagerStart.Instance.homePageCamera.gameObject.SetActive(true);
        }

        if (currentGallery == buttonMyDesigns)
        {
            // Example: 0 or 1 owned designs gives ShowNone, 2 to 4 gives ShowSome, and 5 or more
            // gives ShowLots.
            if (ownedDesigns.Count <= 1)
            {
                ReferenceManagerStart.Instance.speechBubbleMyDesigns.SaySomething("ShowNone");
            }
            else if (ownedDesigns.Count < 5)
            {
                ReferenceManagerStart.Instance.speechBubbleMyDesigns.SaySomething("ShowSome");
            }
            else
            {
                ReferenceManagerStart.Instance.speechBubbleMyDesigns.SaySomething("ShowLots");
            }
        }

        if (galleryAttributionPanel.gameObject.activeSelf)
            galleryAttributionPanel.Hide();

        // The panel texture is cleared before the panel is hidden.
        SelectedGalleryItem.Instance.designImage.mainTexture = null;
        selectedGalleryItemRoot.SetActive(false);

        // Under low memory the snapshot texture of the closed design is destroyed and its
        // reference cleared, so it has to be built again if the design is opened later.
        if (PerfManager.Instance.IsInLowMemoryState(15728640L) && selectedDesign != null && selectedDesign.snapshotTexture != null)
        {
            Destroy(Instance.selectedDesign.snapshotTexture);
            selectedDesign.snapshotTexture = null;
        }

        SelectedGalleryItem.Instance.commentList.Clear();
        
        // The curator's speech bubble stays up only while a search description is set.
        if (string.IsNullOrEmpty(currentSearchDescription))
        {
            curatorSpeechBubble.Hide();
        }
    }

    public void StartChangeGalleryWhenLoaded(UIButtonSelectable galleryButton)
    {
        StartCoroutine(ChangeGalleryWhenLoaded(galleryButton));
    }

    /// <summary>
    /// For My Designs it shows the loading indicator and waits frame by frame while owned designs
    /// are still being fetched online; offline it does not wait. Every other gallery changes at
    /// once.
    /// </summary>
    public IEnumerator ChangeGalleryWhenLoaded(UIButtonSelectable galleryButton)
    {
        if (galleryButton == buttonMyDesigns)
        {
            ShowLoadingIndicator();
            createNewDesignInfoPanel.SetActive(false);
            isOtherUserDesigns = false;
            while (HandleSocialEvents.Instance.isWaitingForOwnedDesigns && SocialManager.Instance.m_bIsConnectedToInternet)
            {
                yield return null;
            }
        }
        ChangeGallery(galleryButton);
    }

    /// <summary>
    /// Switches the grid to another gallery in a fixed order: reset the grid, set the button
    /// selection and position, stop any ShowDesigns coroutines still running so an old page cannot
    /// fill the new grid, clear the search, remember the previous gallery, set the current one, and
    /// fetch designs.
    /// </summary>
    public void ChangeGallery(UIButtonSelectable galleryButton, bool clearCurrentSearch = true, bool hallOfFame = false, bool currentEntires = false)
    {
        if (MakerAssets.showTimeStamps)
            Debug.LogWarning("Timestamp: " + new TimeSpan(DateTime.Now.Ticks - MakerAssets.ticksAtStart).TotalSeconds.ToString("N2") + " - DesignManager->ChangeGallery beginning - changing to " + galleryButton.name + " from " + (Instance.currentGallery != null ? Instance.currentGallery.name : "none") + " previous " + (previousGallery != null ? previousGallery.name : "none"));
        ShowLoadingIndicator();

        UpdateDesignButtons(hallOfFame, galleryButton == buttonMyDesigns);
        createNewDesignInfoPanel.SetActive(false);

        // Clear the gallery if we're changing between galleries
        ResetGallery(false, false, galleryButton != buttonMyDesigns);

        // Configure the gallery state
        if (galleryButton == buttonMyDesigns || Search.Instance.CurrentSelectedScope == "Mine")
        {
            galleryButton.ChangeSelection(true);

            if (!galleryRoot.activeSelf)
            {
                galleryRoot.SetActive(true);
            }

            // Hall of fame or current entries move the gallery down by 62; otherwise it sits at
            // the origin.
            if (hallOfFame | currentEntires)
            {
                galleryRoot.transform.localPosition = new Vector2(0, -62);
            }
            else
            {
                galleryRoot.transform.localPosition = new Vector2(0, 0);
            }

            isOtherUserDesigns = false;
        }
        else if (galleryButton == buttonOtherUsersDesigns)
        {
            // For other users' designs, currentGallery is left unchanged (see the check below), so
            // the gallery that was current before is kept.
            buttonGallery.ChangeSelection(false);
            isOtherUserDesigns = true;
        }
        else
        {
            buttonGallery.ChangeSelection(true);
            isOtherUserDesigns = false;

            if (!galleryRoot.activeSelf)
            {
                galleryRoot.SetActive(true);
            }

            if (hallOfFame | currentEntires)
            {
                galleryRoot.transform.localPosition = new Vector2(0, -62);
            }
            else
            {
                galleryRoot.transform.localPosition = new Vector2(0, 0);
            }

            if (backButtonLabel)
                backButtonLabel.text = LanguageManager.Instance.GetTextValue("GalleryPanel15");
        }

        // Stop the IEnumerators for showing designs if they're currently running
        foreach (var coroutine in _showDesignsIEnumerators)
        {
            if (coroutine != null)
            {
                StopCoroutine(coroutine);
            }
        }

        // Clearing the list after stopping the coroutines means coroutines stopped here are not
        // stopped again.
        _showDesignsIEnumerators.Clear();

        // Clear search options
        if (clearCurrentSearch)
        {
            Search.Instance.searchInput.value = "";
            Search.Instance.searchInput.label.text = "";
            Search.Instance.sPreviousInputText = "";
            buttonClearResultsObject.SetActive(false);
        }

        // Get current search options from the options menu, if any, and reset offset
        Search.Instance.GetCurrentSearchOptions(hallOfFame);

        // Store previous gallery if we're switching to/from 'My Designs'
        if (galleryButton == buttonMyDesigns || Search.Instance.CurrentSelectedScope == "Mine")
        {
            // The previous gallery is recorded only when online, when the last change was also
            // online, and when the current gallery is not already My Designs, so choosing My
            // Designs again keeps pointing at the gallery from before. The options stored are the
            // ones saved by the last change, before they are updated at the end of this method.
            if (SocialManager.IsConnectedToInternet && onlineLastGalleryChange && currentGallery != buttonMyDesigns)
            {
                previousGallery = currentGallery;
                searchOptionsWhenSwitchingGalleries = previousSearchOptions;
            }
        }

        if (galleryButton != buttonOtherUsersDesigns)
        {
            currentGallery = galleryButton;
        }

        // Look up designs to be displayed in the gallery
        if (galleryButton == buttonMyDesigns || Search.Instance.CurrentSelectedScope == "Mine")
        {
            // Owned designs are filtered locally in the chosen order. The loading label stays
            // visible while owned designs are still being fetched.
            ShowFilteredOwnedDesigns(Search.Instance.sMyDesignsOrderBy);
            ownedDesignsLoadingLabel.SetActive(HandleSocialEvents.Instance.isWaitingForOwnedDesigns);
        }
        else
        {
            ownedDesignsLoadingLabel.SetActive(false);
            ClearSearchedDesigns();
            var searchInputText = Search.Instance.sPreviousInputText;
            var searchInputDescription = Search.Instance.sPreviousSearchDescription;
            // In a competition, outside the hall of fame, the search becomes "_cid" plus the
            // competition id, with the title as description; id 12 submits "_cid12".
            if (currentModule == EnuDesignType.Competition && !Instance.buttonHallOfFame.isSelected)
            {
                searchInputText = "_cid" + Competition.Instance.currentCompetitionDetails.id;
                searchInputDescription = Competition.Instance.currentCompetitionDetails.title;
            }
            Search.Instance.OnSubmit(searchInputText, searchInputDescription);
            // A search gallery keeps no previous gallery to go back to.
            previousGallery = null;
        }

        // These options become previousSearchOptions for the next gallery change.
        previousSearchOptions = Search.Instance.GetCurrentSearchOptions(hallOfFame);
    }

    /// <summary>
    /// When there are no items it builds the empty-gallery message. In My Designs with no search
    /// text it uses DetailsPanel22; otherwise it uses DetailsPanel21. In both, &lt;arg&gt; is
    /// replaced by the DetailsPanel24 text.
    /// </summary>
    private void FinishChangingTheGallery(bool galleryItemsExist)
    {
        if (!galleryItemsExist)
        {
            var whichItems = "designs";
            whichItems = LanguageManager.Instance.GetTextValue("DetailsPanel24");

            if (HomeMenu.Instance.myDesignsTab.isSelected && Search.Instance.sPreviousInputText == "")
            {
                var createString = LanguageManager.Instance.GetTextValue("DetailsPanel22").Replace("<arg>", whichItems);

                if (ArabicFixer.IsCurrentLanguageArabic)
                {
                    // For Arabic the first period is removed and put at the front, so "abc. def"
                    // becomes ".abc def".
                    if (createString.Contains("."))
                    {
                        var index = createString.IndexOf('.');
                        createString = createString.Remove(index, 1);
                        createString = "." + createString;
                    }
                }

                createNewDesignInfoLabel.text = createString;
            }
            else
            {
                createNewDesignInfoLabel.text = LanguageManager.Instance.GetTextValue("DetailsPanel21").Replace("<arg>", whichItems);
            }

            // An empty localized message keeps the panel hidden, even when there are no items.
            if (createNewDesignInfoLabel.text != "")
                createNewDesignInfoPanel.SetActive(true);
            else
                createNewDesignInfoPanel.SetActive(false);
        } else {
            createNewDesignInfoPanel.SetActive(false);
        }
    }
    /// <summary>
    /// Does nothing when the popup is already closed, so it can be called before any panel opens.
    /// </summary>
    public void CloseMultiClassPopup()
    {
        if (_multiClassVisible) {
            ToggleMultiClassPopup(false);
        }
    }
    

    /// <summary>
    /// Opening runs in a coroutine that waits 0.15 seconds, but _multiClassVisible flips at once,
    /// so a second call during that wait takes the closing path. Closing destroys every class
    /// button, brings the extension button back and re-enables the objects that were hidden.
    /// </summary>
    public void ToggleMultiClassPopup(bool withTween)
    {
        if (!_multiClassVisible)
        {
            StartCoroutine(ShowMultiClassPopupCoroutine());
        }
        else
        {
            // The children are walked from last to first while each one is destroyed.
            for (var i = popupMultipleClassButtonParent.childCount - 1; i >= 0; i--)
            {
                Destroy(popupMultipleClassButtonParent.GetChild(i).gameObject);
            }
            SwitchClassButton(true);
            foreach (var gameObj in disableForMultipleClassPanel)
            {
                gameObj.SetActive(true);
            }
            multiClassPopup.SetActive(false);
            Debug.Log("TODO: ToggleMultiClassPopup");
        }
        
        _multiClassVisible = !_multiClassVisible;
        
    }

    /// <summary>
    /// The extension button is shown when multiClass is true: it is hidden while the popup is open
    /// and shown again when it closes.
    /// </summary>
    void SwitchClassButton(bool multiClass)
    {
        buttonClassMultipleExtension.SetActive(multiClass);
        Debug.Log("TODO: SwitchClassButton");
    }
    
    /// <summary>
    /// Hides the listed objects and the extension button, waits 0.15 seconds, then shows the popup
    /// and adds buttons that slide out to multiples of 84 on the local x axis.
    /// </summary>
    public IEnumerator ShowMultiClassPopupCoroutine()
    {
        foreach (var gameObj in disableForMultipleClassPanel)
        {
            gameObj.SetActive(false);
        }
        SwitchClassButton(false);
        Debug.Log("TODO: ShowMultiClassPopupCoroutine");
        yield return new WaitForSeconds(0.15f);
        multiClassPopup.SetActive(true);
        // When a category is chosen and an active class exists, an extra button shows the current
        // class label, passes null to SelectClass and takes the first slot at 84.
        var extraButton = (UserSettings.Instance.GetCategoryID() != 0 && SocialManager.Instance.GetActiveGoogleClass() != null);
        if (extraButton)
        {
            var button = NGUITools.AddChild(popupMultipleClassButtonParent.gameObject, classButtonPrefab);
            button.GetComponent<UISprite>().spriteName = "MAK_Gallery Buttons-Class";
            button.GetComponentInChildren<UILabel>().text = UserSettings.Instance.classNameLabel.text;
            var eventD = new EventDelegate(this, "SelectClass");
            eventD.parameters[0] = new EventDelegate.Parameter(null);
            button.GetComponent<UIButton>().onClick.Add(eventD);
            iTween.MoveTo(button, iTween.Hash("x", 84, "islocal", true, "time", 0.5f, "easetype", iTween.EaseType.easeOutCubic));
        }
        var count = 0;
        for (var i = 0; i < SocialManager.Instance.googleClasses.Count; i++)
        {
            var googleClass = SocialManager.Instance.googleClasses[i];
            if (SocialManager.Instance.GetActiveGoogleClass() != googleClass)
            {
                var button = NGUITools.AddChild(popupMultipleClassButtonParent.gameObject, classButtonPrefab);
                var eventD = new EventDelegate(this, "SelectClass");
                eventD.parameters[0] = new EventDelegate.Parameter(googleClass);
                button.GetComponent<UIButton>().onClick.Add(eventD);

                // Example: with the extra button the other classes land at 168, 252 and so on;
                // without it they land at 84, 168. The active class is skipped, and count only
                // grows when a button is made, so no slot is left empty.
                float xValue = ((count + (extraButton ? 2 : 1)) * 84);

                iTween.MoveTo(button, iTween.Hash("x", xValue, "islocal", true, "time", 0.5f, "easetype", iTween.EaseType.easeOutCubic));
                count++;
                // The title is written through SetLabel and not straight onto the new button.
                StartCoroutine(SetLabel(googleClass.title, button.GetComponentInChildren<UILabel>()));
            }

        }
    }

    /// <summary>
    /// Waits three frames before it writes the text to the label.
    /// </summary>
    IEnumerator SetLabel(string text, UILabel label)
    {
        yield return null;
        yield return null;
        yield return null;
        label.text = text;
    }
}
