/*
 * Counts a float timer down toward zero and shows it as a ring fill, a two-digit seconds label and
 * colour bands. StartTimer arms it with a start time and an expiry callback. Update decrements it,
 * pausing when a text input, the custom colour picker or a shape progress bar is active. Each
 * whole-second change triggers a shake and a tick sound. Reaching zero stops counting and invokes
 * the callback. AddTime and Disable adjust or end the run.
 */
using System.Collections;
using DarkTonic.MasterAudio;
using DG.Tweening;
using UnityEngine;

// Round timer display that counts down during learn challenges.
public class TimerDisplay : UIBase
{
    public float fadeDuration = 1.5f;

    public Transform timerParent;
    public UILabel timerLabel;
    public UISprite fillSprite;
    public UISprite ringSprite;

    public UILabel plusLabel;
    public Animator plusAnimator;
    public GameObject pausePanel;
    public float shakeStrength = 3;
    public int shakeVibrato = 90;
    /// <summary>
    /// -1 means no own cap; the replay manager's learnMaxTime is used instead.
    /// </summary>
    public float maxTime = -1;
    public Color disableGrey;

    private float _timer;
    private int _timerInSeconds;
    private bool _counting = false;
    private UnityEngine.Events.UnityAction _onExpire;
    private IEnumerator _fadeCoroutine;
    /// <summary>
    /// Last whole-second value shown; UpdateDisplay compares against it to detect a new second.
    /// </summary>
    private float _previousTick;

    /// <summary>
    /// Largest time seen this run; the fill ratio is measured against it, so adding time never
    /// pushes the fill below zero.
    /// </summary>
    private float _highestTime = 0f;
    private bool _disabled = false;

    public float TimeRemaining
    {
            get
            {
                // A disabled timer reports no time left.
                if(_disabled) return 0f;

                return Mathf.Clamp(_timer, 0, ReplayManager.Instance.learnMaxTime);
            }
    }

    void Update()
    {       
        if (_counting)
        {
            // We can't be counting down if there's a keyboard input open
            if ((UICamera.selectedObject != null &&
                UICamera.selectedObject.GetComponent<UIInput>() != null)
                || ReferenceManagerStart.Instance.shaperCustomColorPickerPanel.gameObject.activeSelf
                || ViewShape.progressBar != null)
            {
                // The timer is paused while input is pending, but the display still refreshes
                // below.
                if(!pausePanel.activeSelf) pausePanel.SetActive(true);
            }
            else
            {
                if(pausePanel.activeSelf) pausePanel.SetActive(false);
                _timer = Mathf.Clamp(
                _timer -Time.deltaTime, 0, 
                maxTime != -1 ? maxTime : ReplayManager.Instance.learnMaxTime);
            // Rounded up, so 5.2 s shows as 6 and the label only reads 00 at exactly zero.
            _timerInSeconds = Mathf.CeilToInt(_timer);

            }
            
            UpdateDisplay();

            // Edge case, may occur if we add a negative amount of time
            if (_timer == 0)
            {
                TimeExpired();
            }
        }
    }

    public override void InitUI()
    {
        timerParent.gameObject.SetActive(true);
    }

    public void StartTimer(float time, UnityEngine.Events.UnityAction onExpire)
    {
        _timer = time;
        _previousTick = (int)time;
        // Resets the fill reference, so a new run starts from an empty ring.
        _highestTime = time;
        timerLabel.text = time.ToString();
        fillSprite.fillAmount = 0;
        fillSprite.color = new Color(0.94509804f, 0.94509804f, 0.94509804f);
        _counting = true;
        _onExpire = onExpire;
        // A new StartTimer re-enables a timer that was disabled.
        _disabled = false;
    }

    private void UpdateDisplay()
    {
        timerParent.gameObject.SetActive(true);
        if (_timerInSeconds != _previousTick)
        {
            // Effects play only when the second goes down; an AddTime increase just updates the
            // fill.
            if (_timerInSeconds < _previousTick)
            {
                // Shake grows as time runs out over the last 20 s, e.g. 5 s left gives a magnifier
                // of 0.75.
                float shakeMagnifier = 1 - Mathf.InverseLerp(0, 20, _timer);
                timerParent.DOShakePosition(0.5f, shakeStrength * shakeMagnifier, shakeVibrato);

                // Tick volume rises over the last 10 s, e.g. 4 s left gives 0.6. At 10 s or more
                // the volume is 0. The high tick is used for the final three seconds.
                float volume = 1 - Mathf.InverseLerp(0, 10, _timerInSeconds);
                MasterAudio.PlaySoundAndForget("TimerTick", volume, 
                    customSound: _timerInSeconds <= 3 ? "TickHigh" : "TickNormal");
            }

            // Fraction of time used, e.g. 12 s left of a highest 30 gives 0.6.
            float fill = 1 - Mathf.InverseLerp(0, _highestTime, _timer);
            fillSprite.fillAmount = fill;
            _previousTick = _timerInSeconds;
        }
        // We use the rounded seconds up to look otherwise we go 06, 05 etc. - timer should always fill before countdown starts anyway
        timerLabel.text = _timerInSeconds.ToString("00");

        // Colour bands: red at 5 s or less, yellow up to 10 s, green above.
        if (_timer <= 5)
        {
            ringSprite.color = Colours.Instance.warmRed;
            timerLabel.color= Colours.Instance.warmRed;
        }
        else if (_timer <= 10f)
        {
            ringSprite.color = Colours.Instance.sunny;
            timerLabel.color = Colours.Instance.sunny;
        }
        else
        {
            ringSprite.color = Colours.Instance.lime;
            timerLabel.color = Colours.Instance.lime;
        }
    }

    private void TimeExpired()
    {
        _counting = false;
        Debug.Log("Timer expired");

        MasterAudio.PlaySoundAndForget("TimerTick", customSound: "Alarm");

        if (_onExpire != null) _onExpire();
    }

    public void AddTime(float time)
    {
        if (_disabled) return;

        // Negative amounts subtract time. The result stays between 0 and learnMaxTime, and Update
        // detects a 0 on the next frame.
        _timer = Mathf.Clamp(_timer + time, 0, ReplayManager.Instance.learnMaxTime);
        _timerInSeconds = Mathf.CeilToInt(_timer);
        plusLabel.text = "+" + time;

        if (ReplayManager.Instance.ReplayerUIManager.GetLearnUI().boxOnScreenRight)
            plusAnimator.Play("riseRight");
        else
            plusAnimator.Play("rise");

        if (_timer > _highestTime)
        {
            _highestTime = _timer;
        }

        UpdateDisplay();
    }

    public void SetTimerPaused(bool paused, bool showPausePanel = false)
    {
        if (_disabled) return;

        // Does nothing when the requested state already holds, so the pause panel is left as it
        // is.
        if (_counting == !paused) return;   // Early out

        _counting = !paused;
        
        // The panel shows only when pausing and the caller asks for it; unpausing always hides it.
        pausePanel.SetActive(paused & showPausePanel);
    }

    /// <summary>
    /// Stops the timer for good until the next StartTimer. Until then, AddTime and SetTimerPaused
    /// are ignored and TimeRemaining reports 0.
    /// </summary>
    public void Disable()
    {
        _counting = false;
        _disabled = true;
        fillSprite.color = disableGrey;
        timerLabel.color = disableGrey;
        timerLabel.text = "-";
        ringSprite.color = disableGrey;
    }
}
