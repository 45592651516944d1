/*
 * Shows one user's profile. SetUser sends a user-info request whose reply goes to
 * HandleSocialEvents, which is expected to call FillUserData. FillUserData writes the labels and,
 * when the user has a hero, starts a preview download on SocialManager; HeroLoaded then swaps the
 * loading indicator for the hero. The static Instance and PopupManager.currentUserPopup point at
 * this popup until it is destroyed.
 */
using System;
using UnityEngine;

/// <summary>
/// A user's profile popup: SetUser asks the server for the user's info (GetUserInfo), and the
/// reply (HandleSocialEvents) fills it through FillUserData, which also loads the user's hero.
/// Instance is the open popup.
/// </summary>
public class UserPopup : MonoBehaviour
{
    public static UserPopup Instance;

    public int currentUserId;
    public bool isFollowedByMe;
    public bool isBlocked;

    public UILabel userNameLabel;
    public UILabel descriptionLabel;
    public UILabel levelLabel;
    public UILabel memberSinceLabel;
    public UILabel designsLabel;
    public UILabel viewsLabel;
    public UILabel likesLabel;
    public UILabel followersLabel;
    public UILabel tokensLabel;
    public UILabel trophiesLabel;
    public Hero hero;
    public GameObject heroLoading;
    public GameObject isoPanel;
    public GameObject buttonRoot;

    void Awake()
    {
        // The most recently awakened popup becomes Instance.
        Instance = this;
    }

    void OnDestroy()
    {
        // The references are cleared only when they still point at this popup, so a newer popup
        // stays registered.
        if (Instance == this)
            Instance = null;
        if (PopupManager.Instance != null && PopupManager.Instance.currentUserPopup == this)
            PopupManager.Instance.currentUserPopup = null;
    }

    public void SetUser(int userId, string username = "")
    {
        currentUserId = userId;
        if (userNameLabel != null)
            userNameLabel.text = username;
        // The name passed in is shown until the reply brings the full data.
        SocialManager.Instance.GetUserInfo(userId, HandleSocialEvents.Instance.gameObject);
    }

    public void FillUserData(string heroUID, string username, string description, int comments, int designs, int views, int likes, int followers,
        bool followedByMe, bool blocked, int levelNum, string levelName, string memberSince, int tokens, int mentions, int trophyGold, int trophyOther, DateTime heroUpdatedAt)
    {
        isFollowedByMe = followedByMe;
        isBlocked = blocked;
        SetText(userNameLabel, username);
        SetText(descriptionLabel, description);
        // A level number of 3 with name N is shown as "3 N".
        SetText(levelLabel, levelNum + " " + levelName);
        SetText(memberSinceLabel, memberSince);
        SetText(designsLabel, designs.ToString());
        SetText(viewsLabel, views.ToString());
        SetText(likesLabel, likes.ToString());
        SetText(followersLabel, followers.ToString());
        SetText(tokensLabel, tokens.ToString());
        // 2 gold and 5 other trophies are shown as "2 / 5".
        SetText(trophiesLabel, trophyGold + " / " + trophyOther);

        // Without a hero UID, no loading indicator appears and no preview is requested.
        if (!string.IsNullOrEmpty(heroUID))
        {
            if (heroLoading != null)
                heroLoading.SetActive(true);
            PopupManager.Instance.loadingHeroesForUserPopup.Add(heroUID);
            // The coroutine runs on SocialManager, so it is tied to that object's lifetime rather
            // than to this popup's.
            SocialManager.Instance.StartCoroutine(SocialManager.Instance.PreviewDesign(heroUID, heroUpdatedAt, HandleSocialEvents.Instance.gameObject));
        }
    }

    /// <summary>The user's hero design has been put on hero.</summary>
    public void HeroLoaded()
    {
        if (heroLoading != null)
            heroLoading.SetActive(false);
        if (hero != null)
            hero.gameObject.SetActive(true);
    }

    public void ClosePopup()
    {
        // Destroying the popup triggers OnDestroy, which clears Instance and PopupManager's
        // reference.
        Destroy(gameObject);
    }

    private static void SetText(UILabel label, string text)
    {
        // A label left unassigned is skipped.
        if (label != null)
            label.text = text;
    }
}
