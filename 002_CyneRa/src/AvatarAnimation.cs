/*
 * Drives the avatar's Animator from an NGUI slider. SwitchAnimation starts a named state, either
 * playing from the start or held at a normalized frame. While active, Update copies the state's
 * normalized time into the slider, and moving the slider seeks the animator to that time. Play
 * asks for confirmation through a yes/no popup when the character is posed and records that
 * request in _clickedPlay. AnsweredWarningPopup then retries or discards the request. The animator
 * is fetched from Controller.Instance.umaData on use rather than kept from Start.
 */
using UnityEngine;
using UMA;
using UnityEngine.UI;
using SmartLocalization;
using Sentry;
using UnityEngine.SceneManagement;
using Firebase;

public class AvatarAnimation : MonoBehaviour
{
    private Animator anim;
    private Controller cont;
    public bool playing = false;
    public bool isActive = false;
    public string playingAnimationName = "";
    public GUISkin animationSkin;
    private Transform myOrigin;
    public UISlider animationSlider;
    public float setThisFrame;
    public float animationTime = 0f;
    public bool animationWasPlaying = false;
    bool _clickedPlay;

    // Start is called before the first frame update
    void Start()
    {
        // Start must run before SwitchAnimation, SliderClick or Update, because cont and
        // animationSlider are first assigned here.
        cont = Controller.Instance;
        animationSlider = ReferenceManagerStart.Instance.avatarAnimationSlider;
        EventDelegate.Add(animationSlider.onChange, SliderClick);
    }

    /// <summary>
    /// frame is a normalized time passed to Animator.Play, so 0 is the first frame, 0.5 is halfway
    /// and 1 is the end of the clip.
    /// </summary>
    public void SwitchAnimation(bool playAnimation, string playingAnimationName, float frame = 0)
    {
        anim = Controller.Instance.umaData.animator;

        this.playingAnimationName = playingAnimationName;

        if (playAnimation)
        {
            anim.Play(playingAnimationName);
            animationSlider.value = 0;
            Play();
        }
        else
        {
            setThisFrame = frame;
            animationSlider.value = frame;
            // Plays layer 0 at the given fraction without touching anim.speed, so a paused
            // animator (speed 0) stays held on that frame.
            anim.Play(playingAnimationName, 0, frame);
        }

        // Only posing mode sets isActive, so in other modes Update does not keep the slider in
        // sync.
        if (cont.currentMode == "posing")
        {
            isActive = true;
        }
    }

    public void SliderClick()
    {
        cont.usingGUI = true;
        // The slider can change before any SwitchAnimation call, so the animator may still be
        // unassigned here.
        if (!anim)
        {
            anim = Controller.Instance.umaData.animator;
        }

        if (anim)
        {
            // The slider's 0..1 value is used directly as normalized time on layer 0.
            anim.Play(playingAnimationName, 0, animationSlider.value);
        }
    }

    public void Reset()
    {
        playingAnimationName = "";
        animationSlider.value = 0;
        animationTime = 0;
    }

    public void BackToIdle()
    {
        if (myOrigin)
        {
            myOrigin.position = Vector3.zero;
        }
        isActive = false;
    }

    void Update()
    {
        if (isActive)
        {
            if (anim == null) {
                anim = Controller.Instance.umaData.animator;
            }
            
            if (anim != null)
            {
                {
                    // Skipped while the user drags, so the drag position is not overwritten by the
                    // playing clip.
                    if (!animationSlider.isDragged)
                    {
                        var clipInfo = anim.GetCurrentAnimatorStateInfo(0);
                        // normalizedTime keeps growing on looping states, for example 2.3 after
                        // two loops, and % 1 turns that into 0.3 so the slider stays within 0..1.
                        animationTime = clipInfo.normalizedTime % 1;
                        animationSlider.enabled = false;
                        animationSlider.value = animationTime;
                        animationSlider.enabled = true;
                    }
                }
            }
        }
        else
        {
            // When inactive but flagged as playing, BackToIdle resets the origin and clears
            // isActive.
            if (playing)
            {
                BackToIdle();
            }
        }

        // Checked after the sync, so the slider is updated once more in the frame the scene stops
        // being active.
        if (!cont.SceneIsActive && isActive)
            isActive = false;
    }

    public void LeftEditor()
    {
        // Clears both pending intents, so a popup answered afterwards starts nothing.
        _clickedPlay = false;
        _waitingToPlay = "";
    }

    /// <summary>
    /// Name of an animation to start after the warning popup, used by AnsweredWarningPopup only
    /// when it is not empty.
    /// </summary>
    string _waitingToPlay = "";

    public void Play()
    {
        anim = Controller.Instance.umaData.animator;

        // A posed character gets a popup whose target is the poser object with the method name
        // ResetCharacterPose. That method clears isPosed and forwards the answer to
        // Controller.AnsweredWarningPopup.
        if (Controller.Instance.characterPoser.isPosed)
        {
            PopupManager.Instance.ShowYesNoPopup(LanguageManager.Instance.GetTextValue("PopupTitleWarning"), LanguageManager.Instance.GetTextValue("PopupContentResetCharacterPose"), LanguageManager.Instance.GetTextValue("ButtonYes"), LanguageManager.Instance.GetTextValue("ButtonCancel"), Controller.Instance.characterPoser.gameObject, "ResetCharacterPose", PopupType.warning);
            _clickedPlay = true;
        }
        else
        {
            // Restores normal playback speed after Pause set it to 0.
            anim.speed = 1;

            // This sets the UI to update the play/pause button.
            Controller.Instance.umaData.umaGenerator.animatorPlaying = true;
            Controller.Instance.UpdatePlayPauseButton();
        }
    }

    public void Pause()
    {
        Controller.Instance.umaData.umaGenerator.animatorPlaying = false;
        anim = Controller.Instance.umaData.animator;
        // Speed 0 holds the animator at its current normalized time, and Update keeps showing that
        // time on the slider.
        anim.speed = 0;
    }

    /// <summary>
    /// Because ResetCharacterPose sets isPosed to false before forwarding a yes, the repeated Play
    /// call below skips the popup and starts playback.
    /// </summary>
    public void AnsweredWarningPopup(bool opt)
    {
        // Clicked yes on continue popup.
        if (opt)
        {
            // If we haven't played any animations yet.
            if (_clickedPlay)
            {
                Play();
                _clickedPlay = false;
            }
            else
            {
                if (_waitingToPlay != "")
                {
                    SwitchAnimation(true, _waitingToPlay);
                    _waitingToPlay = "";
                }
            }
        }
        else
        {
            _clickedPlay = false;
            _waitingToPlay = "";
        }
    }
}
