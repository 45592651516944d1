/// <summary>
/// One web request sent through the web pipe helper (WebPipeClient.SendHttpWebRequest). The
/// sending thread fills in the reply (bytes or error) and sets isDone; the game's coroutines poll
/// it like a WWW.
/// </summary>
public class NativeWebRequest
{
    public int id;
    public string url;
    public byte[] postData;

    public volatile bool isDone;
    public string error;
    public byte[] bytes;
    public int bytesDownloaded;
    public float progress;
    public float uploadProgress;

    /// <summary>
    /// Drops the request: a caller still polling sees it finished, and its data is let go.
    /// </summary>
    public void Dispose()
    {
        if (!isDone && error == null)
            error = "Aborted";
        isDone = true;
        bytes = null;
        postData = null;
    }
}
