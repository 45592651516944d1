using UnityEngine;
using DarkTonic.MasterAudio;

/// <summary>
/// The "level up" screen shown when the user reaches a new level (UserSettings), with the tokens
/// won; it also holds the lucky-dip capsule's prefab and material that ChallengeManager uses.
/// </summary>
public class LevelUpStinger : MonoBehaviour
{
    public static LevelUpStinger Instance;

    public GameObject rootObject;
    public UILabel levelLabel;
    public UILabel levelNameLabel;
    public UILabel tokensLabel;
    public GameObject capsulePrefab;
    public Material rewardShapeMaterial;
    [HideInInspector] public bool luckyDipInProgress;

    public bool IsVisible
    {
        get { return rootObject != null && rootObject.activeInHierarchy; }
    }

    void Awake()
    {
        Instance = this;
    }

    /// <summary>Shows the new level; fromPreviousUse marks a level reached since the last session.</summary>
    public void ShowLevelUpStinger(int level, string levelName, int tokens, bool fromPreviousUse)
    {
        if (levelLabel != null) levelLabel.text = level.ToString();
        if (levelNameLabel != null) levelNameLabel.text = levelName;
        if (tokensLabel != null) tokensLabel.text = tokens.ToString();
        rootObject.SetActive(true);
        ActivityRecorder.SetScreen("Level up", fromPreviousUse ? "previous use" : "");
        AnalyticsManager.Instance.LogEvent("User:LevelUp", level);
    }

    /// <summary>Hides the screen; playSound plays the close sound (not when a test or exit button shuts it).</summary>
    public void Close(bool playSound = true)
    {
        rootObject.SetActive(false);
        if (playSound)
            MasterAudio.PlaySoundAndForget("ButtonEffectUp");
    }

    public void ResetLuckyDip()
    {
        luckyDipInProgress = false;
    }
}
