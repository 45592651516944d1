/// <summary>
/// Where a help video comes from: a plain path or url, a recording made on the device, or the
/// video of the last clicked challenge or the current competition.
/// </summary>
public enum EnuVideoType
{
    Other,
    Url,
    Recorded,
    Challenge,
    Competition
}
