using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// The comments of a design in its gallery popup: one Comment row per comment of
/// designInfo.commentList, each top-level comment followed by its replies. Rows are children of
/// this object. Comments posted here get a local id of 0 or less until the server answers with
/// their real id.
/// </summary>
public class CommentList : MonoBehaviour
{
    public GameObject commentPrefab;
    public UIScrollView scrollView;
    public UITable container;
    public UILabel noCommentsLabel;
    public GameObject mainLoadingIndicator;
    /// <summary>The loading indicator at the end of the list, shown while more comments load.</summary>
    public Transform endLoadingIndicatorAnchor;

    public DesignInfo designInfo;
    public List<Comment> commentList = new List<Comment>();

    private int _lastLocalId;

    public void SetDesignInfo(DesignInfo design)
    {
        designInfo = design;
    }

    public void ShowMainLoadingIndicator()
    {
        if (mainLoadingIndicator != null) mainLoadingIndicator.SetActive(true);
        if (noCommentsLabel != null) noCommentsLabel.gameObject.SetActive(false);
    }

    public void HideLoadingIndicator()
    {
        if (mainLoadingIndicator != null) mainLoadingIndicator.SetActive(false);
    }

    public void PopulateWithComments(int scrollToCommentId = -1)
    {
        Clear();
        UpdateComments(scrollToCommentId, null);
    }

    public void Clear()
    {
        foreach (Comment comment in commentList)
        {
            if (comment != null)
            {
                comment.transform.parent = null;
                Destroy(comment.gameObject);
            }
        }
        commentList.Clear();
    }

    /// <summary>
    /// Adds rows for the design's comments that have none yet, in display order, and scrolls to
    /// the given comment (or to the new one) when there is one.
    /// </summary>
    public void UpdateComments(int scrollToCommentId = -1, Comment.CommentData newComment = null)
    {
        HideLoadingIndicator();
        if (designInfo == null)
        {
            return;
        }

        List<Comment.CommentData> ordered = new List<Comment.CommentData>();
        foreach (Comment.CommentData data in designInfo.commentList)
        {
            if (data.parentId > 0 && designInfo.commentList.Any(p => p.id == data.parentId))
            {
                continue;
            }
            ordered.Add(data);
            List<Comment.CommentData> replies = designInfo.commentList.Where(r => r.parentId > 0 && r.parentId == data.id && r != data).ToList();
            if (data.repliesCmntData == null)
            {
                data.repliesCmntData = new List<Comment.CommentData>();
            }
            foreach (Comment.CommentData reply in replies)
            {
                if (!data.repliesCmntData.Contains(reply))
                {
                    data.repliesCmntData.Add(reply);
                }
            }
            ordered.AddRange(replies);
        }

        List<Comment> rows = new List<Comment>();
        Comment scrollTo = null;
        foreach (Comment.CommentData data in ordered)
        {
            Comment row = commentList.FirstOrDefault(c => c != null && c.commentData == data);
            if (row == null)
            {
                row = MakeRow(data);
            }
            rows.Add(row);
            if (data == newComment || (scrollToCommentId > 0 && data.id == scrollToCommentId))
            {
                scrollTo = row;
            }
        }
        commentList = rows;

        if (noCommentsLabel != null)
        {
            noCommentsLabel.gameObject.SetActive(rows.Count == 0);
        }
        if (container != null)
        {
            container.Reposition();
        }
        if (scrollTo != null && scrollView != null)
        {
            scrollView.ResetPosition();
        }
    }

    /// <summary>The server gave a locally posted comment its real id.</summary>
    public void UpdateCommentId(int localId, int commentId)
    {
        foreach (Comment comment in commentList)
        {
            if (comment != null && comment.commentData != null && comment.commentData.id == localId)
            {
                comment.commentData.id = commentId;
                foreach (Comment reply in commentList)
                {
                    if (reply != null && reply.commentData != null && reply.commentData.parentId == localId)
                    {
                        reply.commentData.parentId = commentId;
                    }
                }
            }
        }
    }

    /// <summary>
    /// A comment posted here was confirmed by the server, which filled in its data: its row is
    /// made again from it.
    /// </summary>
    public void UpdateCommentSummary(int commentId)
    {
        for (int i = 0; i < commentList.Count; i++)
        {
            Comment comment = commentList[i];
            if (comment != null && comment.commentData != null && comment.commentData.id == commentId)
            {
                Comment row = MakeRow(comment.commentData);
                comment.transform.parent = null;
                Destroy(comment.gameObject);
                commentList[i] = row;
            }
        }
        if (container != null)
        {
            container.Reposition();
        }
    }

    /// <summary>
    /// Adds the player's reply to a comment before it is sent, and returns its local id (0 or
    /// less), which the server's answer gives back.
    /// </summary>
    public int AddCommentReply(string text, int parentId)
    {
        _lastLocalId--;
        Comment.CommentData reply = new Comment.CommentData();
        reply.id = _lastLocalId;
        reply.text = text;
        reply.parentId = parentId;
        reply.userId = SocialManager.Instance.m_nUserID;
        reply.username = SocialManager.Instance.m_sUsername;
        reply.userPictureUrl = SocialManager.Instance.m_sUserPictureUrl;
        reply.date = DateTime.Now;
        reply.justAdded = true;

        if (designInfo != null)
        {
            designInfo.commentList.Add(reply);
            designInfo.comments++;
            UpdateComments(-1, reply);
        }
        return reply.id;
    }

    private Comment MakeRow(Comment.CommentData data)
    {
        GameObject go = commentPrefab != null ? NGUITools.AddChild(gameObject, commentPrefab) : new GameObject();
        go.transform.parent = transform;
        go.name = "Comment " + data.id;
        Comment row = go.GetComponent<Comment>();
        if (row == null)
        {
            row = go.AddComponent<Comment>();
        }
        row.commentData = data;
        // Only the user's own comments may be deleted or edited.
        bool own = data.userId == SocialManager.Instance.m_nUserID;
        if (row.deleteButton != null) row.deleteButton.gameObject.SetActive(own);
        if (row.editButton != null) row.editButton.gameObject.SetActive(own);
        return row;
    }
}
