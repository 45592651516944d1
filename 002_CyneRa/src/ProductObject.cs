/// <summary>
/// One job of the image-maker generator, from its queue message: the message ID and receipt, how
/// often it was taken, the request (a design UID or a file), and for slicing and imports the file,
/// user and print settings.
/// </summary>
public class ProductObject
{
    public string messageID;
    public string request;
    public string additionalID;
    public int dequeueCount;
    public string filename;
    public int userID;
    public float speedQuality;
    public float strength;
    public bool useSupports;
    public int printerVersion;
}
