/// <summary>
/// The pages of the replayer; ReplayerUIManager keeps one UIBase for each.
/// </summary>
public enum ReplayerUIPage
{
    ReplayUI,
    LearnUI,
    LearnFinishUI,
    StartUI,
    RevealUI
}
