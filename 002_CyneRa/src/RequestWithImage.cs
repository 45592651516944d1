using System.Net;

/// <summary>
/// An image download made with HttpWebRequest: SocialManager.GetTextureHttpWebRequestResponse
/// gets it back as the async state, writes the image and queues it in tempImages.
/// </summary>
public class RequestWithImage
{
    public HttpWebRequest request;
    public string purpose;
    public DesignInfo canvasInfo;
    public string completePath;
    public byte[] data;
}
