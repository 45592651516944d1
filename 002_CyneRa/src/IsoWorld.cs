/*
 * Runs the isometric 3D world. It shows and hides the world, swaps cameras and how the hero is
 * drawn, walks the hero to clicked points with a NavMeshAgent, drives the daily-challenge notice
 * board and its midnight countdown, and sets ambient loop volumes by distance. Awake sets the
 * static Instance and caches the label layout that UpdateNoticeBoard restores after an Arabic
 * layout. Update runs the countdown only while the board is being viewed, and runs the audio and
 * mission-maker waving only while isoWorldRoot is active. ToggleVisibility is the central switch,
 * and StartDailyChallengePressed, EditRocket and GoToUserChallenges all end by hiding the world
 * through it.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using System;
using DG.Tweening;
using ArabicSupport;
using DarkTonic.MasterAudio;

// Singleton used by main ChallengeManager to render the Miniverse, and MissionMaker to make a new design.
public class IsoWorld : MonoBehaviour {

    /// <summary>
    /// HeroExitRoom casts this to an int and uses it as an index into heroExitRoomTransforms, so
    /// its value must be a valid index there.
    /// </summary>
    public DoorType heroLocation = DoorType.academy;
    public DoorType approachingLocation = DoorType.academy;

    /// <summary>
    /// Assigned in Awake, and other classes reach this object through it, as BackFromDailyChallenge
    /// does.
    /// </summary>
    public static IsoWorld Instance;
    /// <summary>
    /// Mirrors the show argument of the last ToggleVisibility call that got past its early return.
    /// </summary>
    public bool visible = false;
    public GameObject isoWorldRoot;
    public GameObject cameraTarget;
    public AnimationCurve environmentalAudioCurve;

    public Animator trainingLabPromptHand;

    /// <summary>
    /// Depends on the order of Onboarding.Phase values. Phases up to UnlockWorldIntro that come
    /// before CurriculumIntro use the training lab target, the rest of that range uses challenge
    /// central, and later phases use the unlocked target. Unlike IsoCameraSize, it does not check
    /// onboardingActive.
    /// </summary>
    public Transform IsoCameraTarget {
        get {
            if (Onboarding.Instance.phase <= Onboarding.Phase.UnlockWorldIntro)
                return Onboarding.Instance.phase < Onboarding.Phase.CurriculumIntro ? trainingLabCameraTarget : challengeCentralCameraTarget;
            return worldUnlockedCameraTarget;
        }
    }
    public Transform worldUnlockedCameraTarget;
    public Transform trainingLabCameraTarget;
    public Transform challengeCentralCameraTarget;
    public Transform trainingCharacterDefaultTrans;
    public float worldUnlockedIsoCameraSize, worldLockedIsoCameraSize;
    /// <summary>
    /// The locked size is used only while onboarding is active and its phase is at or before
    /// UnlockWorldIntro, and the unlocked size in every other case.
    /// </summary>
    public float IsoCameraSize {
        get {
            if (Onboarding.Instance.phase <= Onboarding.Phase.UnlockWorldIntro && Onboarding.Instance.onboardingActive)
                return worldLockedIsoCameraSize;
            return worldUnlockedIsoCameraSize;
        }
    }

    public Camera isoWorldCamera;
    public Transform speechBubbleParent;
    // BUILDINGS
    public GameObject mainSquare;
    public GameObject arcadeInterior;
    public GameObject trainingLab;

    public Animator noticeBoardAnim;
    public TweenColor dailyScreenTween;
    public UILabel dailyScreenTitle;
    public UILabel dailyScreenDescription;
    public bool lookingAtDailyChallenge = false;
    
    public UILabel dailyCounterHours;
    public UILabel dailyCounterMinutes;
    public UILabel dailyCounterSeconds;
    public GameObject noticeBoardUi;

    public UISprite dailyButtonBackgroundSprite;
    public UISprite dailyButtonIconSprite;
    public UILabel dailyButtonLabel;
    public GameObject dailyIconButton;
    public GameObject dailyOfflineImage;

    public ParticleSystem launchParticle;

    public GameObject clickMarker;
    private Animator _clickAnim;

    public GameObject competitionHallM;
    public GameObject hero;

    public Transform currentMapDefaultCameraTarget;

    public Transform doorToEnter;

    /// <summary>
    /// Update indexes this with (int)DoorType.rocket and (int)DoorType.rocketPad, so the array
    /// order must match the DoorType values.
    /// </summary>
    public GameObject[] buildings;
    public GameObject[] buildingComponentsToDisable;

    public Transform newAccountCameraTarget;

    /// <summary>
    /// Indexed by DoorType, both through heroLocation in HeroExitRoom and through rocketPad in
    /// CancelRocket.
    /// </summary>
    public Transform[] heroExitRoomTransforms;

    public MECharacter missionMakerCharacter;

    //ROCKET
    public Rocketship RocketPad;
    public Rocketship RocketFlight;
    [NonSerialized]
    private float _nextWave=0;
    /// <summary>
    /// Set for the length of UpdateNoticeBoard, so Update won't start a second refresh while one is
    /// in progress.
    /// </summary>
    private bool _updatingNoticeBoard;
    /// <summary>
    /// The default value means the board has never been refreshed, and Update then fills it with
    /// today's date.
    /// </summary>
    private System.DateTime _noticeBoardDay;


    // AUDIO
    public MasterAudio.PlaySoundResult _loopChallengeCentral;
    public MasterAudio.PlaySoundResult _loopRocketPad;

    /// <summary>
    /// The original alignments and countdown x are captured here, before any Arabic refresh changes
    /// them, so UpdateNoticeBoard can restore them later.
    /// </summary>
    private void Awake()
    {
        Instance = this;
        hero = ReferenceManagerSplash.Instance.editorHero.gameObject;
        // Spins competitionHallM around its z axis with a linear, endlessly looping 12-second
        // tween.
        iTween.RotateBy(competitionHallM, iTween.Hash("z", 1, "time", 12f, "easetype", "linear", "looptype", "loop"));
        _clickAnim = clickMarker.GetComponent<Animator>();

        originalTitleLabelAlignment = dailyScreenTitle.alignment;
        originalSubtitleLabelAlignment = dailyScreenDescription.alignment;
        originalCountdownXPosition = dailyCounterHours.transform.parent.transform.localPosition.x;
    }

    void Update()
    {
        if (lookingAtDailyChallenge && noticeBoardAnim.gameObject.activeInHierarchy) {
            // This is the local midnight that began the day the board was last refreshed, so now
            // plus 24 hours is the next midnight and the countdown shows the time left until then.
            if (_noticeBoardDay == default(System.DateTime)) _noticeBoardDay = System.DateTime.Today;
            // Despite its name, this holds the stored board day and not the current time.
            System.DateTime now = _noticeBoardDay;
            
            // For example, at 21:30 on the stored day, midnight plus 24 hours minus now gives 2h
            // 30m 0s, and the labels show 02, 30 and 00.
            System.TimeSpan timeSinceChallengeUpdated = now.AddHours( 24 ) - System.DateTime.Now;
            dailyCounterHours.text = timeSinceChallengeUpdated.Hours.ToString( "00" );
            dailyCounterMinutes.text = timeSinceChallengeUpdated.Minutes.ToString( "00" );
            dailyCounterSeconds.text = timeSinceChallengeUpdated.Seconds.ToString( "00" );

            // The span only goes negative once the clock passes that next midnight, which is
            // what triggers the refresh. The flag stops a second refresh while one is
            // running.
            if (timeSinceChallengeUpdated < System.TimeSpan.Zero && !_updatingNoticeBoard) {
                UpdateNoticeBoard();
            }
        }
        if (isoWorldRoot.activeInHierarchy) {
            // The distance to the rocket building, in world units, goes through
            // environmentalAudioCurve, so the curve alone sets how TeleporterLoop fades with
            // distance.
            float distanceHeroToRocket = (buildings[(int)DoorType.rocket].transform.position - hero.transform.position).magnitude;
            float loopVolume = environmentalAudioCurve.Evaluate(distanceHeroToRocket);
            // Restarts the loop whenever its group is silent, for example after
            // ToggleVisibility(false) stopped it.
            if (!MasterAudio.IsSoundGroupPlaying("TeleporterLoop")) {
                _loopChallengeCentral = MasterAudio.PlaySound("TeleporterLoop", 1, null, 0, null);
            }
            // If PlaySound returned null, the volume change is skipped for that frame.
            if (_loopChallengeCentral != null) {
                _loopChallengeCentral.ActingVariation.AdjustVolume(loopVolume);
            }

            float distanceHeroToLaunchPad = (buildings[(int)DoorType.rocketPad].transform.position - hero.transform.position).magnitude;
            loopVolume = environmentalAudioCurve.Evaluate(distanceHeroToLaunchPad);
            if (!MasterAudio.IsSoundGroupPlaying("RocketLoop")) {
                _loopRocketPad = MasterAudio.PlaySound("RocketLoop", 1, null, 0, null);
            }
            if (_loopRocketPad != null) {
                _loopRocketPad.ActingVariation.AdjustVolume(loopVolume);
            }

            
            // A wave needs three things: a waiting mission, the timer has passed, and the
            // character is not engaged.
            if ((SocialManager.Instance.waitingMissions.Count > 0) && (Time.time > _nextWave) && (!missionMakerCharacter.IsEngaged)) {
                if (_nextWave != 0) {
                    // The integer overload of Random.Range excludes its maximum, so this yields 1
                    // or 2 and picks "urgent1" or "urgent2".
                    int randomWaveAnimation = UnityEngine.Random.Range(1, 3);
                    missionMakerCharacter.PlayAnimation("urgent" + randomWaveAnimation, 0f);

                    MasterAudio.PlaySoundAndForget("PicklesChirp", 0.3f, null, 0f, null, null);
                    // "Hey" starts 0.3 to 0.6 s after the first chirp, and the second chirp 1 to
                    // 1.3 s after "Hey". For example, 0.4 gives "Hey" at 0.4 s and the second
                    // chirp at 1.4 to 1.7 s.
                    float delayFactor = 0.3f + UnityEngine.Random.Range(0f, 0.3f);
                    MasterAudio.PlaySoundAndForget("PicklesHey", 0.5f, null, delayFactor, null, null);
                    delayFactor = delayFactor + 1f + UnityEngine.Random.Range(0f, 0.3f);
                    MasterAudio.PlaySoundAndForget("PicklesChirp", 0.3f, null, delayFactor, null, null);
                    
                    // The integer Random.Range gives a whole-second gap from 5 to 9 before the
                    // next wave.
                    _nextWave = Time.time + UnityEngine.Random.Range(5, 10);
                }
                else {
                    _nextWave = Time.time + 4;
                }
            }
        }
    }



    /// <summary>
    /// Refreshes the board from the daily challenge. It sets the day used by Update's countdown,
    /// picks Arabic or original text layout, decides whether the board shows as offline, and styles
    /// the start/edit button from the challenge status.
    /// </summary>
    public void UpdateNoticeBoard() {
        _updatingNoticeBoard = true;
        // Storing today's midnight makes Update count down to the next midnight from this point
        // on.
        _noticeBoardDay = System.DateTime.Today;
        Challenge challenge = MakerAssets.Instance.GetDailyChallenge();

        string title = challenge.title;
        string subtitle = challenge.subtitle;

        // All three countdown labels share this parent, so moving it moves the whole countdown.
        var countdownLabelParent = dailyCounterHours.parent.transform;

        // Check arabic language needs
        if (ArabicFixer.IsCurrentLanguageArabic)
        {
            // Remembers that alignment and position were changed. A later non-Arabic refresh then
            // restores the values Awake cached, and that restore is skipped if Arabic was never
            // shown.
            hasBeenArabic = true;
            
            title = ArabicFixer.Fix(title, true);
            subtitle = ArabicFixer.Fix(subtitle, true);
            dailyScreenTitle.alignment = NGUIText.Alignment.Right;
            dailyScreenDescription.alignment = NGUIText.Alignment.Right;

            // Align the time to be left of notice board paper
            countdownLabelParent.transform.localPosition =
                new Vector3(167, countdownLabelParent.localPosition.y, countdownLabelParent.localPosition.z);
        }
        else if (hasBeenArabic)
        {
            dailyScreenTitle.alignment = originalTitleLabelAlignment;
            dailyScreenDescription.alignment = originalSubtitleLabelAlignment;
            
            countdownLabelParent.transform.localPosition =
                new Vector3(originalCountdownXPosition, countdownLabelParent.localPosition.y,
                    countdownLabelParent.localPosition.z);
        }
        
        dailyScreenTitle.text = title;
        dailyScreenDescription.text = subtitle;
        // The design is looked up only when the challenge names a user design.
        DesignInfo userDesignInfo = challenge.UserDesignUID != "" ? DesignManager.Instance.GetDesign( challenge.UserDesignUID ) : null;
        // Offline means the challenge names a user design, there is no internet, and that design's
        // data is not loaded. In that case the offline image replaces the icon button.
        bool isOffline = challenge.UserDesignUID != "" &&
		                 !SocialManager.Instance.m_bIsConnectedToInternet &&
		                 (userDesignInfo == null || !userDesignInfo.isDataLoaded);
        dailyOfflineImage.SetActive(isOffline);
        dailyIconButton.gameObject.SetActive(!isOffline);
        
        // Switch out icons
        dailyButtonIconSprite.spriteName = challenge.Status == "complete" ? "MAK_Finish Buttons_Finish Flag" : (string.IsNullOrEmpty(challenge.UserDesignUID) ? "MAK_Challenge - Green Flag 80px" : "MAK_Challenge - Yellow Flag 80px");
        // The background colour follows the same three-way choice as the icon above.
        dailyButtonBackgroundSprite.color = challenge.Status == "complete" ? new Color( (float)242/255, (float)123/255, (float)125/255 ) : (string.IsNullOrEmpty(challenge.UserDesignUID) ? new Color( (float)253/255, (float)190/255, (float)56/255 ) : new Color( (float)130/255, (float)188/255, 0 )) ;
        // The finish flag is drawn at 63x63, and both challenge flags at 74x70.
        dailyButtonIconSprite.width = challenge.Status == "complete" ? 63 : 74;
        dailyButtonIconSprite.height = challenge.Status == "complete" ? 63 : 70;


        var languageManager = SmartLocalization.LanguageManager.Instance;
        var editLabel = languageManager.GetTextValue("ButtonLabelEdit", true);
        var startLabel = languageManager.GetTextValue("ButtonStart", true);
        // A challenge that is complete or started gets the localized edit label, and any other
        // status gets the start label.
        dailyButtonLabel.text = challenge.Status == "complete" || challenge.Status == "started" ? editLabel : startLabel;
        _updatingNoticeBoard = false;
    }



    // Toggle visibility of UI and appropriate renderers
    public void ToggleVisibility( bool show ) {
        // Returns when the root is already in the requested state, so the show or hide side
        // effects run once per change. activeInHierarchy is also false when a parent is inactive.
        if (show == isoWorldRoot.activeInHierarchy)
            return;

        // The dashboard button appears only for teachers, and only while the world is shown.
        UserSettings.Instance.dashboardButton.SetActive(SocialManager.Instance.isTeacher && show);

        if( show ) {
            // build 3d world
            // Event
            ActivityRecorder.SetScreen( "3D world", "" );
            // Puts the hero at the exit transform for heroLocation before the world root is turned
            // on.
            HeroExitRoom();
            // Audio
            MasterAudio.StartPlaylist("IsoWorld");
        }
        else {
            // The hide path disengages the characters, closes popups and prompts, stops the camera
            // tween, and cancels the prompt-hand Invoke that the show path may have scheduled.
            MECharacterManager.Instance.DisengageAll( true );
            ChallengeManager.Instance.popupTutorialUnlockedAt.SetActive(false);
            ChallengeManager.Instance.popupTutorialGameZoneLocked.SetActive(false);

            ChallengeManager.Instance.HideNewRoomPrompt();
            iTween.Stop(cameraTarget);
            clickMarker.SetActive( false );
            trainingLabPromptHand.gameObject.SetActive(false);
            ChallengeManager.Instance.CancelInvoke("ShowTrainingLabPromptHand");

            // stop music
            MasterAudio.StopPlaylist();
            // Stopping the loops is enough, because the next time the world is active Update finds
            // the groups silent and restarts them.
            MasterAudio.StopAllOfSound("TeleporterLoop");
            MasterAudio.StopAllOfSound("RocketLoop");
        }

        isoWorldRoot.SetActive( show );
        visible = show;

        // Even when showing, the hero stays hidden while onboarding is active and in
        // ReadyForUnlockWorldIntro.
        hero.SetActive(show && (!Onboarding.Instance.onboardingActive || Onboarding.Instance.phase != Onboarding.Phase.ReadyForUnlockWorldIntro));
        noticeBoardUi.SetActive( show && lookingAtDailyChallenge );
        // The editor and UI cameras are on only while the world is hidden, the opposite of the
        // world itself.
        ReferenceManagerSplash.Instance.editorShapesCamera.gameObject.SetActive( !show );
        ReferenceManagerSplash.Instance.designBoundsCamera.gameObject.SetActive( !show );
        ReferenceManagerStart.Instance.otherUICamera.gameObject.SetActive( !show );
        ReferenceManagerStart.Instance.uiBarsEditorScreenCamera.gameObject.SetActive( !show );

        // Update avatar to be rendered in-world and outside
        if( ReferenceManagerSplash.Instance.editorHero._anim != null ) {
            ReferenceManagerSplash.Instance.editorHero.SetIn3D( show );
            if( show )
                ReferenceManagerSplash.Instance.editorHero._anim.Play("Idle");
            else
                ReferenceManagerSplash.Instance.editorHero.UpdateAnimation();
        }

        // The movement, look-at and navmesh components are enabled only in the world, so the hero
        // can't be steered outside it.
        if( ReferenceManagerSplash.Instance.editorHero.avatarMovement != null ) {
            ReferenceManagerSplash.Instance.editorHero.avatarMovement.enabled = show;
            ReferenceManagerSplash.Instance.editorHero.lookAt.enabled = show;
            ReferenceManagerSplash.Instance.editorHero.navMeshAgent.enabled = show;
        }
        
        ReferenceManagerSplash.Instance.editorHero.baseTransform.gameObject.SetActive( !show );

        // This happens only when hiding, and it resets the hero to a fixed world position.
        if (!show)
            // when showing lower arcade hero position and edge of map occlusion becomes very apparent, so move him back.
            hero.transform.position = new Vector3(0, 0, 26.5f);


        // Runs on every real show and hide with false, while LaunchRocket is the only shown caller
        // that passes true.
        RocketPad.Launch( false );

        // Onboarding
        if (show) {
            // Either "Ready" phase is completed and then StartPhase is called, in that order, when
            // the world opens.
            if (Onboarding.Instance.phase == Onboarding.Phase.ReadyForCurriculumIntro
                || Onboarding.Instance.phase == Onboarding.Phase.ReadyForUnlockWorldIntro)
            {
                Onboarding.Instance.PhaseComplete();
                Onboarding.Instance.StartPhase();
            }
        }

        // The mission maker shows when onboarding is off, or once its phase is past
        // ReadyForAdvancedTutorialIntro.
        missionMakerCharacter.gameObject.SetActive( !Onboarding.Instance.onboardingActive || Onboarding.Instance.phase>Onboarding.Phase.ReadyForAdvancedTutorialIntro);




        if (show) {
            // The prompt hand is scheduled for 4 s later in two cases. One is onboarding off with
            // the world not available to this user. The other is onboarding in a phase after
            // ReadyForUnlockWorldIntro and up to ReadyForAdvancedTutorialIntro, with the news
            // modal closed.
            if ((!Onboarding.Instance.onboardingActive && !SocialManager.Instance.worldAvailableForUser) || (Onboarding.Instance.onboardingActive && Onboarding.Instance.phase>Onboarding.Phase.ReadyForUnlockWorldIntro && Onboarding.Instance.phase <=Onboarding.Phase.ReadyForAdvancedTutorialIntro && !NewsManager.Instance.newsModal.activeSelf)) {
                ChallengeManager.Instance.Invoke("ShowTrainingLabPromptHand",4f);
            }
        }
    }


    // Determines whether user has hovered over a clickable part of the world
    public bool IsMouseOverWalkableTerrain( Vector2 currentMousePixels, out Transform hitTransform, out Vector3 mousePositionOnCanvas ) {
        // While the ShapeExplorer root is active, this always reports no hit.
        if( !ShapeExplorer.Instance.rootObject.activeInHierarchy ) {
            int uiLayerMask = (1 << LayerMask.NameToLayer( "UILayer" ) | 1 << LayerMask.NameToLayer( "UIBars" )
            | 1 << LayerMask.NameToLayer( "PopupLoadDrawerItems" ) | 1 << LayerMask.NameToLayer( "MoviePlayer" ) | 1 << LayerMask.NameToLayer( "Popups" ));
            RaycastHit uiHit;
            // If a ray from the UI camera hits any of the UI layers, the pointer is over interface
            // elements, so the world under it is ignored.
            if( Physics.Raycast( ReferenceManagerStart.Instance.otherUICamera.ScreenPointToRay( currentMousePixels ), out uiHit, Mathf.Infinity, uiLayerMask ) ) {
            hitTransform = null;
            mousePositionOnCanvas = Vector3.zero;
            return false;
    }


            int layerMask = (1 << LayerMask.NameToLayer("Hero") | 1 << LayerMask.NameToLayer("UILayer")
            | 1 << LayerMask.NameToLayer("CarouselMenu"));
            RaycastHit hit;
            if (Physics.Raycast(isoWorldCamera.ScreenPointToRay(currentMousePixels), out hit, Mathf.Infinity, layerMask)) {
                // Only colliders tagged Walkable, Door or Hero count. Other objects on the masked
                // layers still block the ray and return false.
                if (hit.collider.tag == "Walkable" || hit.collider.tag == "Door" || hit.collider.tag == "Hero") {
                    hitTransform = hit.collider.transform;
                    mousePositionOnCanvas = hit.point;
                    return true;
                }
            }
        }
        // Both out parameters are cleared on every failing path.
        hitTransform = null;
        mousePositionOnCanvas = Vector3.zero;
        return false;
    }

    // The walking character, animate towards position
    public void MoveHeroToLocation( Vector3 location ) {
        // Clearing doorToEnter drops any earlier door target, so a plain walk does not enter a
        // building.
        doorToEnter = null;
        // When the hero is inactive, nothing happens, and that includes the click marker.
        if (hero.activeSelf) {
            hero.GetComponent<UnityEngine.AI.NavMeshAgent>().SetDestination(location);
            clickMarker.transform.position = location;
            clickMarker.SetActive(true);
            // A normalized time of 0 restarts the click animation even if it is already playing.
            _clickAnim.Play("click", -1, 0f);
        }
    }

    public void ChangeMap( GameObject from, GameObject to ) {
    }

    /// <summary>
    /// The camera target is snapped to the map default before the zoom starts.
    /// </summary>
    IEnumerator ZoomOutCamera() {
        // Wait for ui to update
        yield return null;
        yield return null;

        cameraTarget.transform.position = currentMapDefaultCameraTarget.transform.position;
        CameraFader.Instance.ZoomCamera( isoWorldCamera, currentMapDefaultCameraTarget.position, 0.85f, 110, 440, "" );
    }

    // Hero animates back from map where he came out of
    public void HeroExitRoom() {
        ManualHeroPlacement(heroExitRoomTransforms[(int)heroLocation]);
    }
                                                    
    /// <summary>
    /// The agent is disabled, and its nextPosition is set as well, so the navmesh does not pull the
    /// hero back from the teleported position. The target's localEulerAngles are applied as world
    /// angles.
    /// </summary>
    public void ManualHeroPlacement(Transform targetTransform) {
        // Manually places the hero
        hero.GetComponent<UnityEngine.AI.NavMeshAgent>().enabled = false;
        hero.GetComponent<UnityEngine.AI.NavMeshAgent>().nextPosition = targetTransform.position;
        hero.transform.position = targetTransform.position;
        hero.transform.eulerAngles = targetTransform.localEulerAngles;
        hero.GetComponent<UnityEngine.AI.NavMeshAgent>().enabled = true;
    }

   



    public void ShowDailyChallenge() {

        // When the world root is not active, this only clears the daily-challenge state and shows
        // nothing.
        if( !isoWorldRoot.activeSelf ) {
            ResetLookingAtDailyChallenge();
            return;
        }

        ActivityRecorder.SetScreen( "Daily challenge", "" );

        lookingAtDailyChallenge = true;
        
        noticeBoardAnim.speed = 0.1f; // first few frames of animation are to widen noticeboard and bring camera near, but this is sloppier for iPad so just skip it.
        
        noticeBoardUi.SetActive(true);
    }

    public void BackFromDailyChallenge() {
        // User will press 'back' when daily challenge screen is up, so reset as if we hadn't shown daily challenge

        ChallengeManager.Instance.currentLocation = ChallengeManager.ChallengeLocation.navigationMap;
        CameraFader.Instance.ZoomCamera( IsoWorld.Instance.isoWorldCamera, IsoWorld.Instance.currentMapDefaultCameraTarget, 1.85f, 104, 440, "" );

        
        MasterAudio.PlaySoundAndForget("Woosh", 1f, null, 0f, "Woosh5");
        
        ResetLookingAtDailyChallenge();
        ActivityRecorder.SetScreen("3D world", "");
    }

    /// <summary>
    /// Undoes ShowDailyChallenge: restores normal animation speed, reverses the screen tween and
    /// hides the UI. Clearing the flag also stops Update's countdown.
    /// </summary>
    public void ResetLookingAtDailyChallenge() {
        noticeBoardAnim.speed = 1;
        dailyScreenTween.PlayReverse();
        noticeBoardUi.SetActive( false );
        lookingAtDailyChallenge = false;
    }

/// <summary>
/// If the challenge's design can't be reached offline, an info popup appears. Otherwise the
/// challenge starts and the world is hidden.
/// </summary>
public void StartDailyChallengePressed() {
    Challenge challenge = MakerAssets.Instance.GetDailyChallenge();

    // The design is looked up even when UserDesignUID is empty, which differs from
    // UpdateNoticeBoard. Challenges of type none are never treated as offline.
    DesignInfo userDesignInfo = DesignManager.Instance.GetDesign( challenge.UserDesignUID );
    bool isOffline = challenge.challengeType != Challenge.ChallengeType.none &&
                     challenge.UserDesignUID != "" &&
                     !SocialManager.Instance.m_bIsConnectedToInternet &&
                     (userDesignInfo == null || !userDesignInfo.isDataLoaded);
    if( isOffline ) {
        PopupManager.Instance.ShowInfoPopup("Oh no!", "You'll have to go online to edit this challenge.", "OK", null, "", PopupType.message);
    }
    else {
        ChallengeBrowser.Instance.StartCustomChallenge( challenge );
        ToggleVisibility( false );
    }

}

    /// <summary>
    /// Opens the rocket challenge, passing Rocketship.hasRocketDesign. It then hides the world and
    /// clears both rocket objects.
    /// </summary>
    public void EditRocket() {
        ChallengeBrowser.Instance.StartCustomChallenge(ChallengeManager.Instance.GetRocketShipChallenge(), Rocketship.hasRocketDesign);
        ToggleVisibility(false);
        RocketPad.Clear();
        RocketFlight.Clear();
        
    }

    /// <summary>
    /// Walks the hero back to the rocket pad's exit transform instead of opening the editor.
    /// </summary>
    public void CancelRocket() {
        MoveHeroToLocation(heroExitRoomTransforms[(int)DoorType.rocketPad].position);
    }

   
    /// <summary>
    /// Invoke finds GoToUserChallenges by name, so renaming that method silently stops the
    /// one-second switch to the challenge browser.
    /// </summary>
    public void LaunchRocket() {
        Invoke("GoToUserChallenges", 1);
        hero.SetActive(false);
        RocketPad.Launch(true);
    }

    public void GoToUserChallenges() {
        ChallengeManager.Instance.OpenChallengeBrowser();
        ToggleVisibility(false);
    }



   

    /// <summary>
    /// Cached in Awake and used by UpdateNoticeBoard to undo the Arabic right-aligned layout.
    /// </summary>
    private NGUIText.Alignment originalTitleLabelAlignment;
    private NGUIText.Alignment originalSubtitleLabelAlignment;
    private float originalCountdownXPosition;
    private bool hasBeenArabic = false;
}
