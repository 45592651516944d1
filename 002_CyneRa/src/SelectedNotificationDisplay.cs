/*
 * Shows one entry of a selected notification group inside a recycled scroll list and runs what its
 * buttons do. SetData lays the entry out from a SelectedNotificationInfo: the author picture, the
 * follow button, the text width and position, the image, the underline and the comment
 * like/dislike buttons. Clear resets the entry so it can be reused. The click handlers read the
 * group selected in NotificationsManager's message scroller, so they depend on that selection
 * matching the group this entry was filled from. A LanguageManager subscription moves and
 * re-pivots the label for Arabic, and SetData applies the same Arabic placement on each refill.
 */
using System.Collections;
using System.Collections.Generic;
using ArabicSupport;
using DataModel;
using DG.Tweening;
using SmartLocalization;
using UnityEngine;

public class SelectedNotificationDisplay : WrapObject
{
	public GameObject authorImage;
	public UITexture authorTex;
	public GameObject authorLoading;
	public GameObject followButton;
	public UISprite followBackgroundSprite;
	public GameObject followVerticalSprite;
	public GameObject underline;
	public GameObject commentButtons;
	public UISprite likeSprite;
	public UISprite dislikeSprite;
	public UILabel textLabel;
	public TextureLoader textureLoader;
	public Transform particleParent;
	public GameObject particlePrefab;
	public GameObject goButton;
	public GameObject playSprite;

    /// <summary>
    /// Entry data from the last SetData; set to null by Clear. The button handlers read it without
    /// checking, so they assume the entry is filled.
    /// </summary>
    private SelectedNotificationInfo _info;
    /// <summary>
    /// Author picture download, kept so it can be stopped when the entry is cleared or refilled.
    /// </summary>
    private IEnumerator _authorCoroutine;
    private GameObject _particle;

    /// <summary>
    /// Pivot and position read from the label in Start, before any Arabic change, so the
    /// left-to-right layout can be restored.
    /// </summary>
    private UIWidget.Pivot org_labelPivot;
    private Vector3 originalLabelPosition;
    /// <summary>
    /// Overwritten in Start with x = 213 and the label's original y and z, so any Inspector value
    /// is replaced.
    /// </summary>
    [SerializeField] private Vector3 arabicLabelPosition;
    /// <summary>
    /// Lets OnChangeLanguage restore the original layout only after Arabic was applied once, so a
    /// non-Arabic start leaves the label as authored.
    /// </summary>
    private bool hasBeenInArabic;

    /// <summary>
    /// The original pivot and position must be read before the handler below runs, because the
    /// Arabic branch changes both.
    /// </summary>
    private void Start()
    {
        org_labelPivot = textLabel.pivot;
        originalLabelPosition = textLabel.transform.localPosition;
        arabicLabelPosition = new Vector3(213, originalLabelPosition.y, originalLabelPosition.z);

        LanguageManager languageMgr = LanguageManager.Instance;
        languageMgr.OnChangeLanguage += OnChangeLanguage;
        // Called once directly so the language already active at startup is applied without
        // waiting for a change event.
        this.OnChangeLanguage(languageMgr);
    }

    /// <summary>
    /// In Arabic the pivot is mirrored through ArabicFixer.GetProperPivot and the label moves to
    /// arabicLabelPosition. In other languages the saved pivot and position are restored only if
    /// Arabic was used before.
    /// </summary>
    void OnChangeLanguage(LanguageManager languageManager)
    {

        if (ArabicFixer.IsCurrentLanguageArabic)
        {
            hasBeenInArabic = true;
            textLabel.pivot = ArabicFixer.GetProperPivot(org_labelPivot);
            textLabel.transform.localPosition = arabicLabelPosition;
        }
        else if (hasBeenInArabic)
        {
            textLabel.pivot = org_labelPivot;
            textLabel.transform.localPosition = originalLabelPosition;
        }

    }

    /// <summary>
    /// Unsubscribes only while a LanguageManager exists, so teardown order does not matter.
    /// </summary>
    private void OnDestroy()
    {
        if (LanguageManager.HasInstance)
        {
            LanguageManager.Instance.OnChangeLanguage -= OnChangeLanguage;
        }
    }

    /// <summary>
    /// Layout is rebuilt on every call because the entry is recycled. Width and position are set
    /// first because the Arabic line wrapping and the underline height both use the final label
    /// size.
    /// </summary>
    public override void SetData(ISearchable iSearchable)
    {
        loadingIndicator.SetActive(false);
        _info = (iSearchable as SelectedNotificationInfo);
        // Entry data is cast with "as", so data of another type gives null and the next line
        // throws.
        authorImage.SetActive(_info.showAuthorPic);

        string text = _info.text;
        if (_info.showAuthorPic)
        {
            // With an author picture the label is narrowed to 375 and shifted right to x = -162.
            // Without one it takes the full 426 from x = -214.
            textLabel.width = 375;
            textLabel.transform.localPosition = new Vector2(-162, 8);
            // Any pending download from a previous use of this entry is stopped before a new one
            // starts, so an old picture cannot land in this entry.
            ClearAuthorPic();
            GetUserImage();

        }
        else
        {
            textLabel.transform.localPosition = new Vector2(-214, 8);
            textLabel.width = 426;
        }

        followButton.SetActive(_info.showFollow);
        if (_info.showFollow)
        {
            // myValue 1 is read as already following, shown grey with the vertical sprite hidden.
            // myValue 0 is shown turquoise with it visible. FollowButtonPressed uses the same
            // mapping.
            followBackgroundSprite.color = _info.myValue == 1 ? Colours.Instance.lightGrey : Colours.Instance.turquoise50;
            followVerticalSprite.SetActive(_info.myValue == 0);
            // The follow button takes room from the label, so its width drops to 320 whatever
            // width was chosen above.
            textLabel.width = 320;
        }
        if (ArabicFixer.IsCurrentLanguageArabic)
        {
            // Arabic text is wrapped into lines by ArabicFixer using the final width and font,
            // then the label is moved to the Arabic position, overriding the x set above.
            text = ArabicFixer.GetCorrectMultiLineText(text, textLabel.width, textLabel.bitmapFont, textLabel.ArabicFontSize);
            textLabel.transform.localPosition = arabicLabelPosition;
        }
        textLabel.text = text;

        textureLoader.gameObject.SetActive(_info.showImage);
        if (_info.showImage)
        {
            textureLoader.LoadImage(_info.pictureUrl);
        }

        //show play button only if GroupNotification is a news item with video content
        playSprite.SetActive(NotificationsManager.Instance.messageScroller._selectedGroupNotification.groupType == GroupNotification.Type.news_item && !string.IsNullOrEmpty(NotificationsManager.Instance.messageScroller._selectedGroupNotification.param2));

        if (_info.underline)
        {
            // Index 3 of NGUI's GetSides is the bottom edge, here in this entry's space, so
            // everything below the text is placed from where the text ends.
            float height = textLabel.GetSides(transform)[3].y;

            // Only comment-type groups (design comment, mention, reply) get the like/dislike row:
            // buttons 30 below the text and underline 65 below. Other groups get just the
            // underline 30 below the text.
            if (NotificationsManager.Instance.messageScroller._selectedGroupNotification.groupType == GroupNotification.Type.design_comment ||
                NotificationsManager.Instance.messageScroller._selectedGroupNotification.groupType == GroupNotification.Type.user_mention ||
                NotificationsManager.Instance.messageScroller._selectedGroupNotification.groupType == GroupNotification.Type.comment_reply)
            {
                commentButtons.transform.localPosition = new Vector2(commentButtons.transform.localPosition.x, height - 30);
                underline.transform.localPosition = new Vector2(0f, height - 65);
                UpdateHearts();
                commentButtons.SetActive(true);
            }

            else
            {
                commentButtons.SetActive(false);
                underline.transform.localPosition = new Vector2(0f, height - 30);
            }

            underline.SetActive(true);
        }
        else
        {
            underline.SetActive(false);
            commentButtons.SetActive(false);
        }

        if (goButton != null)
        {
            // The go button is reset to (0, -175) on every fill. It is optional and may be left
            // unassigned.
            goButton.transform.localPosition = new Vector2(0, -175);
            goButton.SetActive(_info.showGoButton);
        }

        // Anchors are refreshed after the label is resized and moved so widgets anchored to it
        // follow at once.
        textLabel.UpdateAnchors();

        // Base SetData runs last, after the layout is complete.
        base.SetData(iSearchable);
    }

    /// <summary>
    /// The coroutine is stopped on SocialManager because it was started there, and Unity stops a
    /// coroutine only through the MonoBehaviour that runs it. The loading spinner stays on until a
    /// new picture is set.
    /// </summary>
    private void ClearAuthorPic()
    {
        if (_authorCoroutine != null)
        {
            SocialManager.Instance.StopCoroutine(_authorCoroutine);
        }
        authorTex.mainTexture = null;
        authorLoading.SetActive(true);
    }

    /// <summary>
    /// Puts the entry back to its empty pooled state: no data, empty text, loading indicator on,
    /// and every optional part hidden.
    /// </summary>
    public override void Clear()
    {
        _info = null;
        textLabel.text = string.Empty;
        loadingIndicator.SetActive(true);
        ClearAuthorPic();
        textureLoader.gameObject.SetActive(false);
        followButton.SetActive(false);
        underline.SetActive(false);
        commentButtons.SetActive(false);
        if (goButton != null)
        {
            goButton.SetActive(false);
        }
    }

    /// <summary>
    /// Picks one of three picture sources. Your own user ID reuses the hero texture already loaded.
    /// Other users' URLs are downloaded on SocialManager, which also receives the spinner. An empty
    /// URL, or one containing "atlas", loads the bundled default thumbnail.
    /// </summary>
    public void GetUserImage()
    {
        if (_info == null) return;

        if (!string.IsNullOrEmpty(_info.pictureUrl) && !_info.pictureUrl.Contains("atlas")) //workaround - using part of url to see if picture is from the built-in atlas
        {
            if (_info.userId == SocialManager.Instance.m_nUserID)
            {
                authorLoading.SetActive(false);
                authorTex.mainTexture = UserSettings.Instance.heroTexture.mainTexture;
            }
            else
            {
                authorLoading.SetActive(true);
                _authorCoroutine = SocialManager.Instance.GetUserPicture(_info.pictureUrl, authorTex, false, authorLoading);
                SocialManager.Instance.StartCoroutine(_authorCoroutine);
            }
        }
        else
        {
            authorLoading.SetActive(false);
            authorTex.mainTexture = Resources.Load("default_hero_pics/thumb") as Texture2D;
        }
    }

    /// <summary>
    /// Opens a user popup for the author of this entry and registers it as PopupManager's current
    /// user popup.
    /// </summary>
    public void AuthorPressed()
    {
        GameObject userPopupObject = PopupManager.CreatePopup(PopupManager.Instance.userPopup);
        // Moves the popup 5 units back along z from where CreatePopup placed it.
        userPopupObject.transform.localPosition -= new Vector3(0f, 0f, 5f);

        userPopupObject.name = PopupManager.Instance.userPopup.name;
        UserPopup userPopup = userPopupObject.GetComponent<UserPopup>();

        userPopup.SetUser(_info.userId);
        PopupManager.Instance.currentUserPopup = userPopup;
    }

    /// <summary>
    /// Routes a click on the selected group by its type. Most branches set selectedNotification on
    /// the scroller once they have navigated. Branches that stop at a locked or unavailable popup
    /// return before setting it.
    /// </summary>
    public void NotificationClicked()
    {
        GroupNotification g = NotificationsManager.Instance.messageScroller._selectedGroupNotification;

        switch (g.groupType)
        {
            case GroupNotification.Type.design_like:
            case GroupNotification.Type.new_followed_design:
            case GroupNotification.Type.sold_design:
            case GroupNotification.Type.design_comment:
            case GroupNotification.Type.user_mention:
            case GroupNotification.Type.design_hot:
            case GroupNotification.Type.design_hot_school:
            case GroupNotification.Type.comment_reply:
                // The design ID depends on the type. new_followed_design uses the entry's
                // targetUid. comment_reply keeps the text before the first ':' of the group
                // target, e.g. "d42:7" gives "d42". Every other type uses the group target as it
                // is.
                string designId = g.groupType == GroupNotification.Type.new_followed_design ? _info.targetUid :
                       g.groupType == GroupNotification.Type.comment_reply ? g.targetId.Split(':')[0] :
                       g.targetId;
                // GetDesign is expected to return null when the design is not held locally. The
                // branches below rely on that.
                DesignManager.Instance.selectedDesign = DesignManager.Instance.GetDesign(designId);

                //if design is selected locally
                if (DesignManager.Instance.selectedDesign != null && DesignManager.Instance.selectedDesign.authorID == SocialManager.Instance.m_nUserID)
                {
                    HomeMenu.Instance.SilentlySelectTab(HomeMenu.Instance.myDesignsTab);
                    HomeMenu.Instance.OpenTab(HomeMenu.Instance.myDesignsTab, true);
                }
                else
                {
                    HomeMenu.Instance.SilentlySelectTab(HomeMenu.Instance.galleryTab);
                    HomeMenu.Instance.OpenTab(HomeMenu.Instance.galleryTab, true);
                    EventManager.EnableHomeScreenCameras(true, false, false, false);
                }

                // Replay controls are requested only when a local design with replay data exists.
                // An unknown design passes false.
                DesignManager.Instance.ShowSelectedGalleryItem(DesignManager.Instance.selectedDesign != null && DesignManager.Instance.selectedDesign.hasReplayData);

                if (DesignManager.Instance.selectedDesign != null)
                {
                    // A local design with no thumbnail snapshot and a non-empty thumbnail URL gets
                    // its cover fetched, but only while online.
                    if (DesignManager.Instance.selectedDesign.GetThumbnailSnapshot() == null && DesignManager.Instance.selectedDesign.thumbnailUrl != "" && SocialManager.IsConnectedToInternet)
                    {
                        StartCoroutine(SocialManager.Instance.GetCoverPicture(DesignManager.Instance.selectedDesign, false, false, SelectedGalleryItem.Instance.gameObject));
                    }
                }
                else
                {
                    // A design not held locally is previewed from the server by ID. The load
                    // reason tells SelectedGalleryItem that the request came from a notification.
                    SelectedGalleryItem.Instance.ShowFullScreenLoadingIndicator();
                    SelectedGalleryItem.Instance.loadReason = SelectedGalleryItem.enuLoadReason.Notification;
                    DesignManager.Instance.StartCoroutine(SocialManager.Instance.PreviewDesign(designId, System.DateTime.MaxValue, HandleSocialEvents.Instance.gameObject));
                }

                NotificationsManager.Instance.messageScroller.selectedNotification = true;
                break;

            case GroupNotification.Type.challenge_outcome:
                // myValue 0 means the outcome concerns a challenge of the current user. Any other
                // value opens the challenge itself through ChallengeBrowser.
                if (_info.myValue == 0) //my challenge - open my challenges
                {
                    int challengeId;
                    if (SocialManager.Instance.m_bIsConnectedToInternet)
                    {
                        
                        // int.Parse throws FormatException if the target ID is not an integer. The
                        // same holds for the other int.Parse calls in this method.
                        challengeId = int.Parse(NotificationsManager.Instance.messageScroller._selectedGroupNotification.targetId);
                        ChallengeManager.Instance.ClearChallenges();
                        ChallengeManager.Instance.currentLocation = ChallengeManager.ChallengeLocation.curriculumChallenges;
                        NotificationsManager.Instance.OpenChallengeList(challengeId);
                        NotificationsManager.Instance.messageScroller.selectedNotification = true;

                    }
                    else
                    {
                        // Offline, the challenge list is loaded from local assets for the user's
                        // curriculum only to check whether the target challenge is in it.
                        ChallengeManager.Instance.challenges = MakerAssets.Instance.GetChallenges(1, SocialManager.Instance.curriculum);
                        bool found = false;
                        int tc_id = int.Parse(NotificationsManager.Instance.messageScroller._selectedGroupNotification.targetId);
                        foreach (var challenge in ChallengeManager.Instance.challenges)
                        {
                            if (challenge.id == tc_id)
                            {
                                found = true;
                                break;
                            }
                        }

                        if (found)
                        {
                            // After ClearChallenges the location is set and the challenge list is
                            // loaded again before OpenChallengeList. A location already fetched
                            // this session is also marked as the loaded one.
                            ChallengeManager.Instance.ClearChallenges();
                            ChallengeManager.Instance.currentLocation = ChallengeManager.ChallengeLocation.curriculumChallenges;
                            if (ChallengeManager.Instance.locationsFetchedThisSession[(int)ChallengeManager.Instance.currentLocation])
                            {
                                ChallengeManager.Instance.currentLoadedChallenges = ChallengeManager.Instance.currentLocation;
                            }
                            ChallengeManager.Instance.challenges = MakerAssets.Instance.GetChallenges(1, SocialManager.Instance.curriculum);
                            NotificationsManager.Instance.OpenChallengeList(tc_id);
                            NotificationsManager.Instance.messageScroller.selectedNotification = true;
                        }
                        else
                        {
                            // A target challenge missing from the local curriculum ends in an info
                            // popup, and the notification stays unselected.
                            var languageMgr = LanguageManager.Instance;
                            PopupManager.Instance.ShowInfoPopup(languageMgr.GetTextValue("PopupTitleStlDownload"), languageMgr.GetTextValue("PopupMessageWrongCurriculum"), languageMgr.GetTextValue("ButtonOk"));
                        }
                    }

                }
                else //complete challenge
                {
                    int challengeId = int.Parse(g.targetId);
                    ChallengeBrowser.Instance.OpenChallengeById(challengeId);
                    NotificationsManager.Instance.messageScroller.selectedNotification = true;
                }
                break;

            case GroupNotification.Type.challenge_share:
                // Sharing a challenge needs user level 3 or higher and a rocket design. Each gate
                // shows its own popup and returns.
                if (UserSettings.Instance.userLevel < 3)
                {
                    var languageMgr = LanguageManager.Instance;
                    PopupManager.Instance.ShowInfoPopup(languageMgr.GetTextValue("IsoLockedHeader"), languageMgr.GetTextValue("IsoLockedText"), languageMgr.GetTextValue("ButtonOk"));
                    return;
                }
                if(!Rocketship.hasRocketDesign)
                {
                    var languageMgr = LanguageManager.Instance;
                    PopupManager.Instance.ShowInfoPopup(languageMgr.GetTextValue("IsoLockedHeader"), languageMgr.GetTextValue("PopupTitleNeedRocket"), languageMgr.GetTextValue("ButtonOk"));
                    return;
                }

                int challengeId2 = int.Parse(g.targetId);
                ChallengeBrowser.Instance.OpenChallengeById(challengeId2);
                NotificationsManager.Instance.messageScroller.selectedNotification = true;
                break;
            case GroupNotification.Type.game_share:
            case GroupNotification.Type.beat_maze_time:
                // Games open only when the game zone is available and the user level is at least
                // 3. The game-zone check runs first, so its popup wins when both fail.
                if (!SocialManager.Instance.gameZoneAvailableForUser)
                {
                    var languageMgr = LanguageManager.Instance;
                    PopupManager.Instance.ShowInfoPopup(languageMgr.GetTextValue("IsoGameZoneClosedHeader"), languageMgr.GetTextValue("IsoGameZoneClosedText"), languageMgr.GetTextValue("ButtonOk"));
                    return;
                }
                if (UserSettings.Instance.userLevel < 3)
                {
                    var languageMgr = LanguageManager.Instance;
                    PopupManager.Instance.ShowInfoPopup(languageMgr.GetTextValue("IsoLockedHeader"), languageMgr.GetTextValue("IsoLockedText"), languageMgr.GetTextValue("ButtonOk"));
                    return;
                }

                int distinationId = int.Parse(g.targetId);
                GameBrowser.Instance.OpenGameById(distinationId);
                NotificationsManager.Instance.messageScroller.selectedNotification = true;
                break;

            case GroupNotification.Type.new_follower:
                AuthorPressed();
                break;

            case GroupNotification.Type.stl_ready:
                TextureButtonPressed();
                break;

            // Clicking sold_shape does nothing on purpose, unlike unknown types, which are logged.
            case GroupNotification.Type.sold_shape:
                break;

            default: Debug.Log("No event when clicking on a " + g.groupType + " notification");
                break;
        }
    }

    /// <summary>
    /// The same button plays the news video from param2 when there is one, or saves the STL for
    /// stl_ready groups. Other group types do nothing.
    /// </summary>
    public void TextureButtonPressed()
    {
        if (NotificationsManager.Instance.messageScroller._selectedGroupNotification.groupType == GroupNotification.Type.news_item)
        {
            if (!string.IsNullOrEmpty(NotificationsManager.Instance.messageScroller._selectedGroupNotification.param2))
            {
                HelpManager.Instance.PlayMovieFromUrl(NotificationsManager.Instance.messageScroller._selectedGroupNotification.param2, true);
            }
        }
        else if (NotificationsManager.Instance.messageScroller._selectedGroupNotification.groupType == GroupNotification.Type.stl_ready)
        {
            NotificationsManager.Instance.messageScroller.SaveSTLPressed();
        }

    }

    /// <summary>
    /// The comment ID is stored on the scroller before the text popup opens, so the reply that is
    /// later submitted knows which comment it answers.
    /// </summary>
    public void ReplyButtonPressed()
    {
        NotificationsManager.Instance.messageScroller.replyingToCommentId = _info.id;
        PopupManager.Instance.ShowTextInputPopup(EnuTextInputPopupType.CommentReply, PopupType.message);
    }

    public void FollowButtonPressed()
    {
        // The state flips locally before any network call, so offline the button changes look
        // without sending a follow or unfollow.
        _info.myValue = _info.myValue == 0 ? 1 : 0;
        followBackgroundSprite.color = _info.myValue == 1 ? Colours.Instance.lightGrey : Colours.Instance.turquoise50;
        followVerticalSprite.SetActive(_info.myValue == 0);

        if (SocialManager.Instance.m_bIsConnectedToInternet)
        {
            if (_info.myValue == 1)
            {
                SocialManager.Instance.FollowUser(_info.userId, HandleSocialEvents.Instance.gameObject);
                // The follow task is credited only when following a different user.
                if (_info.userId != SocialManager.Instance.m_nUserID)
                {
                    TODOList.Instance.DidTask(TODOList.Objective.FollowUser, 1, _info.userId.ToString());
                }
            }
            else
            {
                SocialManager.Instance.UnfollowUser(_info.userId, HandleSocialEvents.Instance.gameObject);
            }
        }
    }

    public void DislikeOrClearDislike()
    {
        UpdateCommentRate(false);
    }

    public void LikeOrClearLike()
    {
        UpdateCommentRate(true);
    }

    /// <summary>
    /// Ratings need a login and a connection. Either failure shows a popup and leaves myValue as it
    /// was. The hearts are redrawn in every case.
    /// </summary>
    public void UpdateCommentRate(bool isLikeButton)
    {
        {
            if (SocialManager.IsLoggedIn)
            {
                if (SocialManager.IsConnectedToInternet)
                {
                    // Pressing the active button clears it and the other button sets it. Like:
                    // myValue 1 gives 0, while 0 or -1 gives 1. Dislike: myValue -1 gives 0, while
                    // 0 or 1 gives -1.
                    int rate = isLikeButton ? _info.myValue > 0 ? 0 : 1 : _info.myValue < 0 ? 0 : -1;
                    _info.myValue = rate;
                    SocialManager.Instance.RateComment(NotificationsManager.Instance.messageScroller._selectedGroupNotification.targetId, _info.id, rate, HandleSocialEvents.Instance.gameObject);
                }
                else
                {
                    var languageMgr = LanguageManager.Instance;
                    PopupManager.Instance.ShowInfoPopup(languageMgr.GetTextValue("PopupTitle10"), languageMgr.GetTextValue("ConnectionError"), languageMgr.GetTextValue("ButtonOk"));
                }
            }
            else
            {
                var languageMgr = LanguageManager.Instance;
                PopupManager.Instance.ShowInfoPopup(languageMgr.GetTextValue("PopupTitle10"), languageMgr.GetTextValue("PopupContent8"), languageMgr.GetTextValue("ButtonOk"));
            }
        }
        UpdateHearts();
    }

    /// <summary>
    /// Swaps "Outline" and "Solid" inside the existing sprite names, so the atlas must hold both
    /// variants of each name. A positive myValue fills the like heart, a negative one fills
    /// dislike, and 0 leaves both outlined.
    /// </summary>
    public void UpdateHearts()
    {
        likeSprite.spriteName = _info.myValue > 0 ? likeSprite.spriteName.Replace("Outline", "Solid") : likeSprite.spriteName.Replace("Solid", "Outline");
        dislikeSprite.spriteName = _info.myValue < 0 ? dislikeSprite.spriteName.Replace("Outline", "Solid") : dislikeSprite.spriteName.Replace("Solid", "Outline");
    }

    /// <summary>
    /// Opens a comment report popup keyed by this entry's ID.
    /// </summary>
    public void ReportButtonPressed()
    {
        PopupManager.Instance.ShowReportPopup(EnuReportPopupType.ReportComment, _info.id.ToString());
    }
}
