/*
 * Holds one photo's ids, URLs, acceptance flag and two textures; SetPhoto puts a texture in the
 * thumbnail or high-res slot and raises onPhotoChangedE.
 */
using UnityEngine;

public class PhotoInfo {

    public int photoUID;
    /// <summary>
    /// Stays -1 when the empty constructor is used.
    /// </summary>
    public int ownerUID = -1;

    public string photoUrl = "";
    public string thumbnailUrl = "";

    public Texture2D photoThumbnail;
    public Texture2D photoHiRes;

    public bool isAccepted;

    public PhotoInfo()
    {
    }

    public PhotoInfo(int nPhotoUID, int nOwnerUID, string sPhotoUrl, string sThumbnailUrl, bool bIsAccepted)
    {
        photoUID = nPhotoUID;
        ownerUID = nOwnerUID;
        photoUrl = sPhotoUrl;
        thumbnailUrl = sThumbnailUrl;
        isAccepted = bIsAccepted;
    }

    public void SetPhoto(Texture2D photo, bool isThumbnail)
    {
        if (isThumbnail)
        {
            photoThumbnail = photo;
        }
        else
        {
            photoHiRes = photo;
        }

        // Raised for either slot with no arguments, so handlers read both texture fields
        // themselves.
        if (onPhotoChangedE != null)
            onPhotoChangedE();
    }

    public delegate void PhotoChangeHandler();

    public event PhotoChangeHandler onPhotoChangedE;
}
