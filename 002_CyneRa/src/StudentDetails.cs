using UnityEngine;

public class StudentDetails : MonoBehaviour
{

    // Label displaying user name
    public UILabel labelName;

    // Label displaying what class user is in
    public UILabel labelClass;

    // Picture of student
    public UITexture heroTexture;

    public GameObject imageLoadingIndicator;

    #region STUDENT DETAILS
    public string userUID;
    public string userName;
    public string pictureUrl;
    public string level;
    public string numDesigns;
    public string className;
    #endregion

    public StudentDetails()
    {
    }

    public StudentDetails(string _userUID, string _userName, string _pictureUrl, string _level, string _numDesigns, string _className)
    {
        userUID = _userUID;
        userName = _userName;
        pictureUrl = _pictureUrl;
        level = _level;
        numDesigns = _numDesigns;
        className = _className;
    }


    public void SetDetails(StudentDetails student)
    {
        userUID = student.userUID;
        userName = student.userName;

        //in this case pictureUrl is the thumbnail url
        pictureUrl = (student.pictureUrl != null && student.pictureUrl.Contains("thumbnail/") ? student.pictureUrl.Replace("thumbnail/", "") : string.Empty);
        numDesigns = student.numDesigns;
        level = student.level;
        className = student.className;

        labelName.text = userName;

        // A source URL without "thumbnail/" was turned into an empty string above, so it also gets
        // the default picture here.
        if (string.IsNullOrEmpty(pictureUrl) || pictureUrl.Contains("atlas://"))
        {
            imageLoadingIndicator.SetActive(false);
            heroTexture.mainTexture = Resources.Load("default_hero_pics/full") as Texture2D;
        }
        else
        {
            imageLoadingIndicator.SetActive(true);
            // The coroutine is started on SocialManager.Instance, so it belongs to that component
            // rather than to this one.
            SocialManager.Instance.StartCoroutine(SocialManager.Instance.GetUserPicture(pictureUrl, heroTexture, loadingIndicator: imageLoadingIndicator));
        }
    }

}
