using System.Net.Http;

/// <summary>Small blocking downloads (the update version lists).</summary>
public static class NetworkHelper
{
    private static readonly HttpClient client = new HttpClient();

    public static string DownloadText(string url)
    {
        return client.GetStringAsync(url).GetAwaiter().GetResult();
    }
}
