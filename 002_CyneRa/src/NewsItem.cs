using UnityEngine;

/// <summary>
/// One article in the news modal (NewsManager): its title and short text; notificationId is the
/// article's id, sent back as closed when the modal closes.
/// </summary>
public class NewsItem : MonoBehaviour
{
    public UILabel titleLabel;
    public UILabel textLabel;
    public int notificationId;
    public NewsData data;

    public void SetData(NewsData newsData)
    {
        data = newsData;
        notificationId = newsData.id;
        if (titleLabel != null)
            titleLabel.text = newsData.title;
        if (textLabel != null)
            textLabel.text = newsData.shortText;
    }
}
