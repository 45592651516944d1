using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A comment row under a design: the comment it shows (commentData), its author's picture, and the delete and edit
/// buttons of the user's own comments.
/// </summary>
public class Comment : MonoBehaviour
{
    /// <summary>
    /// A comment on a design as the server sends it (GetComments) or as it is posted locally
    /// (id 0 or less until the server confirms it); parentId is the comment it answers, 0 or less
    /// for a top-level one.
    /// </summary>
    public class CommentData : ISearchable
    {
        public int id;
        public int parentId;
        public int userId;
        public string username;
        public string userPictureUrl;
        public string text;
        public DateTime date;
        public int likes;
        public int dislikes;
        public short myRate;
        public string languageCode = "";
        public bool hideLikeCount;
        public bool justAdded;
        public List<CommentData> repliesCmntData = new List<CommentData>();

        public CommentData()
        {
        }

        public CommentData(int id, string text, int userId, string username, string userPictureUrl, DateTime date, int likes, int dislikes, short myRate, string languageCode, bool hideLikeCount)
        {
            this.id = id;
            this.text = text;
            this.userId = userId;
            this.username = username;
            this.userPictureUrl = userPictureUrl;
            this.date = date;
            this.likes = likes;
            this.dislikes = dislikes;
            this.myRate = myRate;
            this.languageCode = languageCode;
            this.hideLikeCount = hideLikeCount;
        }

        public string GetId() { return id.ToString(); }
        public object GetValue() { return this; }
    }

    public CommentData commentData;
    public UITexture userPicture;
    public GameObject heroPicLoadingIndicator;
    public UIButton deleteButton;
    public UIButton editButton;
}
