using UnityEngine;

/// <summary>
/// A design tile of a gallery (the design gallery, template and challenge polaroids, competition
/// entries): it shows a design's title, comment count and thumbnail. The gallery recycles tiles,
/// so realIndex says which result the tile shows now.
/// </summary>
public class BrowserItemClick : MonoBehaviour
{
    public int realIndex;
    public DesignInfo designInfo;
    public UILabel labelTitle;
    public UILabel labelComments;
    public UITexture image;
    public GameObject loadingIndicator;
    public GameObject selectedFrame;
    [HideInInspector] public bool isSelected;

    public void SetDesignInfo(DesignInfo design)
    {
        designInfo = design;
    }

    /// <summary>Shows the design's title, comments and, if it is loaded, its thumbnail.</summary>
    public void RefreshDesignInfo(bool showLoading = true)
    {
        if (designInfo == null)
            return;
        if (labelTitle != null)
            labelTitle.text = designInfo.title;
        if (labelComments != null)
            labelComments.text = designInfo.comments.ToString();
        Texture2D thumb = designInfo.GetThumbnailSnapshot();
        if (thumb != null)
            OnImageReceived();
        else if (loadingIndicator != null)
            loadingIndicator.SetActive(showLoading);
    }

    /// <summary>The design's thumbnail has arrived.</summary>
    public void OnImageReceived()
    {
        if (image != null && designInfo != null)
            image.mainTexture = designInfo.GetThumbnailSnapshot();
        if (loadingIndicator != null)
            loadingIndicator.SetActive(false);
    }

    /// <summary>A click on a template tile picks its starter (GameBrowser.SelectTemplate); on any other filled tile it
    /// opens its design in the selected design page.</summary>
    void OnClick()
    {
        if (GameBrowser.Instance != null && System.Array.IndexOf(GameBrowser.Instance.templateItems, this) >= 0)
            GameBrowser.Instance.SelectTemplate(this);
        else if (designInfo != null)
            DesignManager.Instance.SetCurrentGalleryItem(gameObject);
    }

    public void SelectOrDeselect()
    {
        isSelected = !isSelected;
        if (selectedFrame != null)
            selectedFrame.SetActive(isSelected);
    }

    /// <summary>Empties the tile for reuse; the caller shows or hides it.</summary>
    public void Clear(bool instant = false)
    {
        designInfo = null;
        isSelected = false;
        if (selectedFrame != null)
            selectedFrame.SetActive(false);
        if (labelTitle != null)
            labelTitle.text = string.Empty;
        if (labelComments != null)
            labelComments.text = string.Empty;
        if (image != null)
            image.mainTexture = null;
        if (loadingIndicator != null)
            loadingIndicator.SetActive(true);
    }
}
