/// <summary>A school offered at sign-up, found from the user's address; code is its unlock code.</summary>
public class School
{
    public int id;
    public string code;
    public string title;

    public School(int id, string code, string title)
    {
        this.id = id;
        this.code = code;
        this.title = title;
    }
}
