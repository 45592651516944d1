/*
 * Fills a recycled list row with one comment. SetData shows the username, a relative time and the
 * text, and shows the summary only for top-level comments. SetImage then loads the author's
 * picture through SocialManager, so SetData must run before it. Clear resets the labels and the
 * texture so the row can be reused.
 */
using UnityEngine;
using System.Collections;
using DarkTonic.MasterAudio;
using UnityEngine.Rendering;

public class CommentDisplay : WrapObject {

  public UILabel usernameLabel;
  public UILabel createdAtLabel;
  public UILabel commentLabel;
  public UITexture authorTexture;
  public GameObject authorLoading;
  public CommentSummary commentSummary;
  public UISprite likeButtonSprite;
  public UISprite dislikeButtonSprite;
  
  Comment.CommentData _commentData;

  public override void SetData(ISearchable iSearchable) {
    Comment.CommentData commentData = iSearchable as Comment.CommentData;
    _commentData = commentData;

    usernameLabel.text = commentData.username;
    createdAtLabel.text = DesignManager.Instance.GetRelativeTimespan(commentData.date);
    commentLabel.text = commentData.text;
    // A parentId of 0 marks a top-level comment, the only kind that shows the summary.
    commentSummary.gameObject.SetActive(_commentData.parentId == 0);


  }

  public override void Clear() {
    if (PerfManager.Instance != null)
    {
      // On low-memory devices or in a low-memory state, the picture is destroyed and not just
      // unassigned.
      if (PerfManager.Instance.IsLowMemoryDevice() || PerfManager.Instance.IsInLowMemoryState(15728640))
      {
        Destroy(authorTexture.mainTexture);
      }
    }

    authorTexture.mainTexture = null;

    usernameLabel.text = string.Empty;
    createdAtLabel.text = string.Empty;
    commentLabel.text = string.Empty;

    authorLoading.SetActive(false);

    _commentData = null;
  }

  public override IEnumerator SetImage(ISearchable iSearchable) {
    // Waits for SocialManager's picture coroutine, which is given the row's texture and loading
    // object.
    yield return SocialManager.Instance.StartCoroutine(
      SocialManager.Instance.GetUserPicture(_commentData.userPictureUrl, authorTexture, true, authorLoading));
  }
}
