using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The game's own drop-down list on NGUI: a list of items (each with optional data), the selected
/// value shown on its label, and onChange run when the value changes, with UIPopupListEx.current
/// set to the list. SetValueSilently changes the value without running onChange; defaultItem is
/// the placeholder entry that means "nothing chosen yet".
/// </summary>
public class UIPopupListEx : UIWidgetContainer
{
    public static UIPopupListEx current;

    public UILabel textLabel;
    public List<string> items = new List<string>();
    public List<object> itemData = new List<object>();
    public List<EventDelegate> onChange = new List<EventDelegate>();
    public string defaultItem;
    public int popupHeight;
    [SerializeField] string mSelectedItem;

    public string value
    {
        get { return mSelectedItem; }
        set { Set(value, true); }
    }

    /// <summary>The data kept beside the selected item.</summary>
    public object data
    {
        get
        {
            int i = items.IndexOf(mSelectedItem);
            return i > -1 && i < itemData.Count ? itemData[i] : null;
        }
    }

    void Start()
    {
        if (string.IsNullOrEmpty(mSelectedItem) && !string.IsNullOrEmpty(defaultItem)) SetValueSilently(defaultItem);
    }

    public void SetValueSilently(string val)
    {
        Set(val, false);
    }

    void Set(string val, bool notify)
    {
        if (mSelectedItem == val) return;
        mSelectedItem = val;
        if (textLabel != null) textLabel.text = val;
        if (notify && current == null)
        {
            current = this;
            try { EventDelegate.Execute(onChange); }
            finally { current = null; }
        }
    }

    public void Clear()
    {
        items.Clear();
        itemData.Clear();
    }

    public void AddItem(string text)
    {
        AddItem(text, null);
    }

    public void AddItem(string text, object data)
    {
        items.Add(text);
        itemData.Add(data);
    }
}
