/// <summary>A class (category) of a school; friendlyCode is the code a student types to join it.</summary>
public class Class
{
    public int id;
    public string title;
    public string friendlyCode;

    public Class(int id, string title, string friendlyCode = "")
    {
        this.id = id;
        this.title = title;
        this.friendlyCode = friendlyCode;
    }
}
