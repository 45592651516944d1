using UnityEngine;

/// <summary>
/// A user in a list of @-mentions or of users to share with: the label shows "@name", selected
/// marks the row picked with the keys, done marks a user already shared with.
/// </summary>
public class AtUserButton : MonoBehaviour
{
    public UILabel label;
    public GameObject selected;
    public UIButton button;
    public GameObject done;
    public UITexture picture;
    public GameObject pictureLoading;
    public int userId;

    public void SetUser(string username, int id, string pictureUrl)
    {
        userId = id;
        label.text = "@" + username;
        if (picture != null && !string.IsNullOrEmpty(pictureUrl))
            SocialManager.Instance.StartCoroutine(SocialManager.Instance.GetUserPicture(pictureUrl, picture, true, pictureLoading));
    }
}
