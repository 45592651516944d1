/*
 * Data classes for notifications: icon and colour settings per type, grouped notifications keyed
 * by a server type name, the details of a selected notification, and display settings per group.
 * GroupNotification and SelectedNotificationInfo implement ISearchable, keyed by the string GetId
 * returns, and hand themselves back from GetValue.
 */
using System;
using System.Globalization;
using UnityEngine;

[Serializable]
public class NotificationType
{
    public Color iconColor;
    public string typeName = "";
    public string iconName = "";
}

[Serializable]
public class GroupNotification : ISearchable
{
    public int id;

    public string groupType;
    public string targetId;
    public string param1;
    public string param2;
    public int count;
    public int value;
    public int groupNum;
    public int points;
    public int tokens;
    public bool read;
    public bool downloading;
    public DateTime updatedAt;

    // The server's names of the notification types that groupType holds.
    public static class Type
    {
        /// <summary>
        /// Each constant's value matches its name, so groupType can be compared directly with
        /// Type.news_item and the others.
        /// </summary>
        public const string beat_maze_time = "beat_maze_time", challenge_outcome = "challenge_outcome", challenge_share = "challenge_share",
            comment_reply = "comment_reply", design_comment = "design_comment", design_hot = "design_hot", design_hot_school = "design_hot_school",
            design_like = "design_like", game_share = "game_share", new_followed_design = "new_followed_design", new_follower = "new_follower",
            news_item = "news_item", sold_design = "sold_design", sold_shape = "sold_shape", stl_ready = "stl_ready", user_mention = "user_mention";
    }

    /// <summary>
    /// The key is targetId, not the numeric id, so two groups with the same target share a key.
    /// </summary>
    public string GetId() { return targetId; }
    public object GetValue() { return this; }

    /// <summary>
    /// Case-insensitive suffix test on param2: "model.ZIP" gives true, and "model.zip.stl" gives
    /// false.
    /// </summary>
    public bool IsZip { get {return param2.EndsWith("zip", StringComparison.OrdinalIgnoreCase);} }
}

public class SelectedNotificationInfo : ISearchable
{
    public string text;
    public bool showAuthorPic;
    public bool showFollow;
    public string pictureUrl;
    public string targetUid;

    //coment data
    public int id;
    public int userId;
    public bool underline;
    public bool showImage;
    public bool rootComent;
    public int myValue;
    public bool showGoButton;

    public DateTime createdAt;
    /// <summary>
    /// The key is the numeric comment id as text; for example, 42 becomes "42".
    /// </summary>
    public string GetId() { return id.ToString(); }
    public object GetValue() { return this; }
}

[Serializable]
public class NotificationGroupMetaInfo
{
    public string name;
    public string iconName;
    public Color backgroundColour;
    public Vector2 iconSize;
    public string labelKey;
}
