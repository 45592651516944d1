/// <summary>A Google Classroom class of the user (log-in reply "GoogleClasses"); one is active at a time.</summary>
public class GoogleClass
{
    public int id;
    public string googleId;
    public string title;
    public bool isActive;

    public GoogleClass(int id, string googleId, string title)
    {
        this.id = id;
        this.googleId = googleId;
        this.title = title;
    }
}
