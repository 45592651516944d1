using UnityEngine;

/// <summary>
/// The replayer's LearnFinishUI page: it holds the learn-complete screen and hands the total
/// score on to it.
/// </summary>
public class ReplayerFinishUIUnit : UIBase
{
    public ReplayLearnCompleteUnit completeUI;

    public override void InitUI()
    {
        completeUI.InitUI();
    }

    public override void SetDisplay(bool to)
    {
        completeUI.SetDisplay(to);
    }

    public void UpdateTotalScore(int score, int lives, float timeRemaining)
    {
        completeUI.UpdateTotalScore(score, lives, timeRemaining);
    }
}
