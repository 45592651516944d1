using System.Collections;
using UnityEngine;

/// <summary>
/// A row of an InfiniteScroll list. The list recycles rows: it sets realIndex (the row's index in
/// the results), clears the row, then fills it with SetData and starts SetImage; an image that
/// arrives later comes through ImageReceived.
/// </summary>
public class WrapObject : MonoBehaviour
{
    public int realIndex;
    public GameObject loadingIndicator;
    /// <summary>The row's picture.</summary>
    public UITexture uiTexture;

    /// <summary>The item shown, or null while the row is empty.</summary>
    protected ISearchable data;

    public virtual void Awake()
    {
    }

    public virtual void Update()
    {
    }

    public virtual void SetData(ISearchable iSearchable)
    {
        data = iSearchable;
    }

    public virtual void Clear()
    {
        data = null;
    }

    public virtual IEnumerator SetImage(ISearchable iSearchable)
    {
        yield break;
    }

    public virtual void ImageReceived(string id, Texture2D tex)
    {
    }
}
