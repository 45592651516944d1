using UnityEngine;

/// <summary>
/// The game's own drop-down list on NGUI: a list of items (each with optional data), the selected
/// value shown on its label, and onChange run when the value changes, with UIPopupListEx.current
/// set to the list. SetValueSilently changes the value without running onChange; defaultItem is
/// the placeholder entry that means "nothing chosen yet". The list itself is NGUI's UIPopupList,
/// which reports a value set before its start to its handlers at its start; one set silently is not.
/// </summary>
public class UIPopupListEx : UIPopupList
{
    /// <summary>The list whose onChange runs now, when it is one of these.</summary>
    public static new UIPopupListEx current { get { return UIPopupList.current as UIPopupListEx; } }

    public string defaultItem;
    public int popupHeight;
    bool silent;

    void Start()
    {
        if (string.IsNullOrEmpty(mSelectedItem) && !string.IsNullOrEmpty(defaultItem)) SetValueSilently(defaultItem);
        else if (!string.IsNullOrEmpty(mSelectedItem) && !silent) { string s = mSelectedItem; mSelectedItem = null; value = s; }
    }

    public void SetValueSilently(string val)
    {
        Set(val, false);
        silent = true;
    }
}
