using UnityEngine;

/// <summary>
/// The replayer's ReplayUI page: play/pause and spin buttons, a slider over the replay's steps,
/// a speed slider and the name of the user who made the current step.
/// </summary>
public class ReplayUIUnit : UIBase
{
    public GameObject anchorRoot;
    public MEButton playPauseButton;
    public MEButton spinButton;
    public UISlider replaySlider;
    public UISlider speedSlider;
    public UILabel usernameLabel;
    public ReplayerGrabberManager grabberManager;

    // Step time multipliers at the slow end, the middle and the fast end of the speed slider.
    private const float SlowestMultiplier = 2.1f;
    private const float FastestMultiplier = 0.009f;

    private bool _updatingSlider;

    /// <summary>
    /// The step time multiplier for a speed slider value from 0 (slowest) to 1 (fastest); the
    /// middle of the slider gives 1, the normal speed.
    /// </summary>
    public static float GetStepTimeMultiplier(float sliderValue)
    {
        sliderValue = Mathf.Clamp01(sliderValue);
        if (sliderValue <= 0.5f)
        {
            return Mathf.Lerp(SlowestMultiplier, 1f, sliderValue * 2f);
        }
        return Mathf.Lerp(1f, FastestMultiplier, (sliderValue - 0.5f) * 2f);
    }

    public override void InitUI()
    {
        if (speedSlider != null)
        {
            speedSlider.value = 0.5f;
            EventDelegate.Set(speedSlider.onChange, OnSpeedSliderChange);
        }
        if (replaySlider != null)
        {
            EventDelegate.Set(replaySlider.onChange, OnReplaySliderChange);
        }
    }

    public override void SetDisplay(bool to)
    {
        (anchorRoot != null ? anchorRoot : gameObject).SetActive(to);
        if (to)
        {
            UpdateReplaySlider();
        }
    }

    /// <summary>Moves the replay slider to the replay's current step.</summary>
    public void UpdateReplaySlider()
    {
        if (replaySlider == null)
        {
            return;
        }
        int total = ReplayManager.Instance.TotalReplayerStep;
        int current = ReplayManager.Instance.display != null && ReplayManager.Instance.display.canv != null && ReplayManager.Instance.display.canv.undoStates != null
            ? ReplayManager.Instance.display.canv.undoStates.Count : 0;
        _updatingSlider = true;
        replaySlider.value = total > 0 ? Mathf.Clamp01((float)current / total) : 0f;
        _updatingSlider = false;
    }

    public void UpdateUsername(string username)
    {
        if (usernameLabel != null)
        {
            usernameLabel.text = username;
        }
    }

    public void OnSpeedSliderChange()
    {
        ReplayManager.Instance.StepTimeMultiplier = GetStepTimeMultiplier(speedSlider.value);
    }

    /// <summary>Dragging the replay slider seeks the replay to that step.</summary>
    public void OnReplaySliderChange()
    {
        if (_updatingSlider || grabberManager == null)
        {
            return;
        }
        grabberManager.SetReplayerStepTo(Mathf.RoundToInt(replaySlider.value * ReplayManager.Instance.TotalReplayerStep));
    }
}
