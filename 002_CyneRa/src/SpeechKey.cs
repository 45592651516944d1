using System;

/// <summary>
/// A category of speech together with the localization keys that can be said for it
/// </summary>
[Serializable]
public class SpeechKey
{
    /// <summary>
    /// Matched exactly against the category passed to SaySomething.
    /// </summary>
    public string category;
    /// <summary>
    /// One entry is picked at random on each call, so this must not be empty.
    /// </summary>
    public string[] keys;
}
