/// <summary>
/// The kind of design a FinishPanel saves: an avatar (a challenge entry) or a competition entry.
/// </summary>
public enum PanelType
{
    avatar,
    competition
}
