using System.Collections;
using System.IO;
using UnityEngine;

/// <summary>
/// Downloads an image into its UITexture, with a loading indicator while it comes. A url without
/// a scheme is on the game's server. Given a cache folder and name, the image is kept under the
/// persistent data path and read from there the next time.
/// </summary>
public class TextureLoader : MonoBehaviour
{
    public UITexture uiTexture;
    public GameObject loadingIndicator;

    /// <summary>True once an image has been put on the texture.</summary>
    public bool set;

    private Coroutine _loading;

    public void LoadImage(string url, string cacheFolder = null, string cacheName = null)
    {
        if (_loading != null)
        {
            StopCoroutine(_loading);
        }
        _loading = StartCoroutine(Load(url, cacheFolder, cacheName));
    }

    private IEnumerator Load(string url, string cacheFolder, string cacheName)
    {
        string cachePath = null;
        if (!string.IsNullOrEmpty(cacheFolder) && !string.IsNullOrEmpty(cacheName))
        {
            cachePath = Path.Combine(Application.persistentDataPath, cacheFolder, cacheName + Path.GetExtension(url));
            if (File.Exists(cachePath))
            {
                Show(File.ReadAllBytes(cachePath));
                _loading = null;
                yield break;
            }
        }

        if (loadingIndicator != null) loadingIndicator.SetActive(true);

        if (!url.Contains("://"))
        {
            url = SocialManager.Instance.m_sApplicationServerAddress.TrimEnd('/') + "/" + url.TrimStart('/');
        }
        WWW request = new WWW(url);
        yield return request;

        if (loadingIndicator != null) loadingIndicator.SetActive(false);

        if (string.IsNullOrEmpty(request.error) && request.bytes != null && request.bytes.Length > 0)
        {
            byte[] bytes = request.bytes;
            if (Show(bytes) && cachePath != null)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(cachePath));
                File.WriteAllBytes(cachePath, bytes);
            }
        }
        else
        {
            Debug.LogWarning("TextureLoader: could not load " + url + ": " + request.error);
        }
        _loading = null;
    }

    private bool Show(byte[] bytes)
    {
        Texture2D tex = new Texture2D(2, 2);
        if (!tex.LoadImage(bytes))
        {
            return false;
        }
        if (uiTexture != null)
        {
            uiTexture.mainTexture = tex;
        }
        set = true;
        return true;
    }
}
