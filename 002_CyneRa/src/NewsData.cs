/// <summary>One news article from the log-in reply ("news"), shown by a NewsItem.</summary>
public class NewsData
{
    public int id;
    public string title;
    public string shortText;
    public string longText;
    public string imageUrl;
    public string videoUrl;
    public string linkUrl;

    public NewsData(int id, string title, string shortText, string longText, string imageUrl, string videoUrl, string linkUrl)
    {
        this.id = id;
        this.title = title;
        this.shortText = shortText;
        this.longText = longText;
        this.imageUrl = imageUrl;
        this.videoUrl = videoUrl;
        this.linkUrl = linkUrl;
    }
}
