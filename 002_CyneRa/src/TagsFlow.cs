using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Lays out tag buttons left to right in rows of a fixed width, up to maxRowCount rows; the "more"
/// button shows when some tags do not fit.
/// </summary>
public class TagsFlow : MonoBehaviour
{
    public GameObject tagPrefab;
    public Transform tagParent;
    public MEButton moreButton;
    public GameObject popupPanel;

    public float rowWidth = 900f;
    public float rowHeight = 60f;
    public float spacing = 12f;
    /// <summary>Width of a tag button without its text, and of one character of the text.</summary>
    public float buttonPadding = 40f;
    public float charWidth = 14f;

    public float maxRowCount = 1f;
    public float currentRowCount;

    public List<TagButton> tagList = new List<TagButton>();

    /// <summary>
    /// Shows the tags, the first tag given first so that it stays in view when the rows are few.
    /// </summary>
    public void PopulateWithTags(List<string> tags, string firstTag)
    {
        foreach (TagButton old in tagList)
        {
            if (old != null)
            {
                Destroy(old.gameObject);
            }
        }
        tagList.Clear();

        List<string> ordered = new List<string>(tags);
        if (!string.IsNullOrEmpty(firstTag) && ordered.Remove(firstTag))
        {
            ordered.Insert(0, firstTag);
        }

        Transform parent = tagParent != null ? tagParent : transform;
        float x = 0f;
        int row = 0;
        bool allShown = true;
        foreach (string text in ordered)
        {
            float width = buttonPadding + text.Length * charWidth;
            if (x > 0f && x + width > rowWidth)
            {
                row++;
                x = 0f;
            }
            if (row >= maxRowCount)
            {
                allShown = false;
                break;
            }

            GameObject go = tagPrefab != null ? NGUITools.AddChild(parent.gameObject, tagPrefab) : new GameObject();
            go.transform.parent = parent;
            go.name = "Tag " + text;
            go.transform.localPosition = new Vector3(x, -row * rowHeight, 0f);
            TagButton tagButton = go.GetComponent<TagButton>();
            if (tagButton == null)
            {
                tagButton = go.AddComponent<TagButton>();
            }
            tagButton.SetTag(text);
            tagList.Add(tagButton);
            x += width + spacing;
        }

        currentRowCount = tagList.Count > 0 ? row + 1 : 0;
        if (moreButton != null)
        {
            moreButton.gameObject.SetActive(!allShown || maxRowCount > 1f);
        }
    }
}
