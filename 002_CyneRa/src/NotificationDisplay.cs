/*
 * Fills one row of the notification group list from a GroupNotification. SetData builds a
 * localized sentence from templates keyed by group type, with <arg> placeholders filled from
 * param1, param2 and count. It mirrors text and pivots for Arabic, and styles the icon from
 * NotificationsManager's per-group meta info. It also reflects the unread flag, the selection, and
 * any star or token reward waiting to be collected. Clear resets the row for reuse by the scroll
 * list, Select hands the row to the message scroller, and RewardObjectPressed asks SocialManager
 * to consume the reward and zeroes it locally.
 */
using System;
using UnityEngine;
using SmartLocalization;
using DarkTonic.MasterAudio;
using ArabicSupport;

public class NotificationDisplay : WrapObject
{
    public UILabel textLabel;
    public UILabel dateLabel;
    public UISprite iconSprite;
    public UISprite iconBackground;
    public GameObject selected;
    public GameObject unreadIndicator;

    public GameObject rewardObject;

    /// <summary>
    /// Index 0 is shown for points rewards, index 1 for token rewards.
    /// </summary>
    public GameObject[] rewardTypeDisplay; // 0 = star, 1 = token
    public UILabel rewardLabel;

    public Transform particleParent;
    public GameObject particlePrefab;

    /// <summary>
    /// Spawned by RewardObjectPressed and destroyed by Clear when the row is recycled.
    /// </summary>
    private GameObject _particle;

    public GroupNotification groupNotification { get; private set; }

    /// <summary>
    /// The first SetData caches the prefab's pivots, so later calls can switch between the Arabic
    /// and normal pivots.
    /// </summary>
    private bool pivotInit;
    private UIWidget.Pivot org_TextPivot;
    private UIWidget.Pivot org_datePivot;

    public override void SetData(ISearchable iSearchable)
    {
        if (!pivotInit)
        {
            this.org_TextPivot = this.textLabel.pivot;
            this.org_datePivot = this.dateLabel.pivot;
            pivotInit = true;
        }

        loadingIndicator.SetActive(false);

        groupNotification = iSearchable as GroupNotification;

        string set = "";
        LanguageManager lm = LanguageManager.Instance;

        // correct arabic reading for names within message
        var param2 = groupNotification.param2;
        if (ArabicFixer.HasArabicCharacters(param2))
        {
            param2 = ArabicFixer.Fix(param2);
        }

        // Placeholders are filled in order. Replacing <arg> does not touch <arg2> and the others,
        // because <arg> needs the closing bracket right after arg. A group type not listed here
        // leaves the text empty.
        switch (groupNotification.groupType)
        {
            case "design_like":
                // For multiple likes, the count shown is everyone except the named user. A count
                // of 3 gives 2 with LabelPeople, and a count of 2 gives 1 with LabelPerson.
                set = groupNotification.count == 1 ?
                        lm.GetTextValue("MessageGroupLikedSingle").Replace("<arg>", groupNotification.param1).Replace("<arg2>", param2) :
                        lm.GetTextValue("MessageGroupLikedMultiple").Replace("<arg>", groupNotification.param1).Replace("<arg2>", (groupNotification.count - 1).ToString()).Replace("<arg3>", groupNotification.count - 1 == 1 ? lm.GetTextValue("LabelPerson") : lm.GetTextValue("LabelPeople")).Replace("<arg4>", param2);
                break;

            case "design_comment":
                set = groupNotification.count == 1 ?
                        lm.GetTextValue("MessageGroupCommentSingle").Replace("<arg>", groupNotification.param1).Replace("<arg2>", param2) :
                        lm.GetTextValue("MessageGroupCommentMultiple").Replace("<arg>", groupNotification.param1).Replace("<arg2>", (groupNotification.count - 1).ToString()).Replace("<arg3>", groupNotification.count - 1 == 1 ? lm.GetTextValue("LabelPerson") : lm.GetTextValue("LabelPeople")).Replace("<arg4>", param2);
                break;

            case "comment_reply":
                set = lm.GetTextValue("MessageGroupCommentReply").Replace("<arg>", groupNotification.param1).Replace("<arg2>", param2);
                break;

            case "user_mention":
                set = groupNotification.count == 1 ?
                        lm.GetTextValue("MessageGroupMentionSingle").Replace("<arg>", groupNotification.param1).Replace("<arg2>", param2) :
                        lm.GetTextValue("MessageGroupMentionMultiple").Replace("<arg>", groupNotification.param1).Replace("<arg2>", (groupNotification.count - 1).ToString()).Replace("<arg3>", groupNotification.count - 1 == 1 ? lm.GetTextValue("LabelOther") : lm.GetTextValue("LabelOthers")).Replace("<arg4>", param2);
                break;

            case "user_message":
                set = lm.GetTextValue("MessageGroupUserMessage").Replace("<arg>", groupNotification.param1);
                break;

            case "design_hot":
                set = lm.GetTextValue("MessageGroupDesignHot").Replace("<arg>", groupNotification.param1);
                break;

            case "design_hot_school":
                set = lm.GetTextValue("MessageGroupDesignHotSchool").Replace("<arg>", groupNotification.param1);
                break;

            case "sold_design":
                // The blank check uses the raw param2 after trimming, but a non-blank name is
                // substituted in its Arabic-fixed form. A blank name falls back to the
                // DetailsPanel31 text.
                string param2Design = string.IsNullOrEmpty(groupNotification.param2.Trim()) ? SmartLocalization.LanguageManager.Instance.GetTextValue("DetailsPanel31") : param2; // must be arg2 param

                set = groupNotification.count == 1 ?
                        lm.GetTextValue("MessageGroupSoldDesignSingle").Replace("<arg>", groupNotification.param1).Replace("<arg2>", param2Design) :
                        lm.GetTextValue("MessageGroupSoldDesignMultiple").Replace("<arg>", groupNotification.param1).Replace("<arg2>", (groupNotification.count - 1).ToString()).Replace("<arg3>", groupNotification.count - 1 == 1 ? lm.GetTextValue("LabelOther") : lm.GetTextValue("LabelOthers")).Replace("<arg4>", param2Design);
                break;

            case "sold_shape":
                string param2Shape = string.IsNullOrEmpty(groupNotification.param2.Trim()) ? SmartLocalization.LanguageManager.Instance.GetTextValue("DetailsPanel31") : param2; // must be arg2 param

                set = groupNotification.count == 1 ?
                        lm.GetTextValue("MessageGroupSoldShapeSingle").Replace("<arg>", groupNotification.param1).Replace("<arg2>", param2Shape) :
                        lm.GetTextValue("MessageGroupSoldShapeMultiple").Replace("<arg>", groupNotification.param1).Replace("<arg2>", (groupNotification.count - 1).ToString()).Replace("<arg3>", groupNotification.count - 1 == 1 ? lm.GetTextValue("LabelOther") : lm.GetTextValue("LabelOthers")).Replace("<arg4>", param2Shape);
                break;

            case "news_item":
                // News items show param1 directly, with no template.
                set = groupNotification.param1;
                break;

            case "challenge_outcome":
                set = lm.GetTextValue("MessageGroupChallengeOutcome").Replace("<arg>", groupNotification.param1).Replace("<arg2>", param2);
                break;

            case "challenge_feedback":
                set = lm.GetTextValue("MessageGroupChallengeFeeback").Replace("<arg>", groupNotification.param1).Replace("<arg2>", param2);
                break;

            case "teacher_given_tokens":
                string nameArg1 = string.IsNullOrEmpty(groupNotification.param1) ? lm.GetTextValue("LabelYourTeacher") : groupNotification.param1; // Default to "your teacher" if name is empty
                set = lm.GetTextValue("MessageGroupTeacherGivenTokens").Replace("<arg>", nameArg1);
                break;

            case "game_share":
            case "challenge_share":
                set = groupNotification.count == 1 ?
                        lm.GetTextValue("MessageGroupShareSingle").Replace("<arg>", groupNotification.param1).Replace("<arg2>", param2) : 
                        lm.GetTextValue("MessageGroupShareMultiple").Replace("<arg>", groupNotification.param1).Replace("<arg2>", (groupNotification.count - 1).ToString()).Replace("<arg3>", groupNotification.count - 1 == 1 ? lm.GetTextValue("LabelOther") : lm.GetTextValue("LabelOthers")).Replace("<arg4>", param2);
                break;

            case "new_followed_design":
                string param2new_followed = string.IsNullOrEmpty(groupNotification.param2.Trim()) ? SmartLocalization.LanguageManager.Instance.GetTextValue("DetailsPanel31") : param2; // must be arg2 param

                // This template puts the design name in <arg2>, the other count in <arg3> and the
                // one-design or designs label in <arg4>. That order differs from the other
                // multiple-count cases.
                set = groupNotification.count == 1 ?
                        lm.GetTextValue("MessageGroupFollowedDesignSingle").Replace("<arg>", groupNotification.param1).Replace("<arg2>", param2new_followed) : 
                        lm.GetTextValue("MessageGroupFollowedDesignMultiple").Replace("<arg>", groupNotification.param1).Replace("<arg2>", param2new_followed).Replace("<arg3>", (groupNotification.count - 1).ToString()).Replace("<arg4>", groupNotification.count - 1 == 1 ? lm.GetTextValue("LoginStepGroupOneDesign") : lm.GetTextValue("LoginStepGroupDesigns"));
                break;

            case "new_follower":
                set = groupNotification.count == 1 ?
                        lm.GetTextValue("MessageGroupFollowerSingle").Replace("<arg>", groupNotification.param1) :
                        lm.GetTextValue("MessageGroupFollowerMultiple").Replace("<arg>", groupNotification.param1).Replace("<arg2>", (groupNotification.count - 1).ToString()).Replace("<arg3>", groupNotification.count - 1 == 1 ? lm.GetTextValue("LabelOtherIs") : lm.GetTextValue("LabelOthersAre"));
                break;

            case "stl_ready":
                set = lm.GetTextValue("MessageGroupSTL").Replace("<arg>", groupNotification.param1);
                break;

            case "beat_maze_time":
                set = (groupNotification.count == 1) ?
                        lm.GetTextValue("MessageGroupBeatTimeSingle").Replace("<arg>", groupNotification.param1).Replace("<arg2>", param2) :
                        lm.GetTextValue("MessageGroupBeatTimeMultiple").Replace("<arg>", groupNotification.param1).Replace("<arg2>", (groupNotification.count - 1).ToString()).Replace("<arg3>", groupNotification.count - 1 == 1 ? lm.GetTextValue("LabelOther") : lm.GetTextValue("LabelOthers")).Replace("<arg4>", param2);
                break;

        }

        if (ArabicFixer.IsCurrentLanguageArabic)
        {
            // The whole sentence is re-laid out for the label's width and font, so this must run
            // after the text is fully built.
            set = ArabicFixer.GetCorrectMultiLineText(set, textLabel.width, textLabel.bitmapFont, textLabel.ArabicFontSize);
        }

        textLabel.text = set;
        unreadIndicator.SetActive(!groupNotification.read);

        dateLabel.text = DesignManager.Instance.GetRelativeTimespan(groupNotification.updatedAt, false);

        // groupNum indexes notificationGroupMetaInfos directly and picks the icon, its size and
        // the background colour.
        iconSprite.spriteName = NotificationsManager.Instance.notificationGroupMetaInfos[groupNotification.groupNum].iconName;
        iconSprite.width = (int)NotificationsManager.Instance.notificationGroupMetaInfos[groupNotification.groupNum].iconSize.x;
        iconSprite.height = (int)NotificationsManager.Instance.notificationGroupMetaInfos[groupNotification.groupNum].iconSize.y;
        iconBackground.color = NotificationsManager.Instance.notificationGroupMetaInfos[groupNotification.groupNum].backgroundColour;
        // Rows are reused as the list scrolls, so the highlight is recomputed from the scroller's
        // current selection instead of being kept on the row.
        selected.SetActive(NotificationsManager.Instance.messageScroller.IsSelectedGroup(groupNotification.groupType, groupNotification.targetId));

        if (ArabicFixer.IsCurrentLanguageArabic)
        {
            this.textLabel.pivot = ArabicFixer.GetProperPivot(this.org_TextPivot);
            this.dateLabel.pivot = ArabicFixer.GetProperPivot(this.org_datePivot);
        }
        else
        {
            this.textLabel.pivot = this.org_TextPivot;
            this.dateLabel.pivot = this.org_datePivot;
        }

        // Points take precedence over tokens. While either reward is shown, the unread indicator
        // set above is hidden again.
        if (groupNotification.points > 0)
        {
            rewardLabel.text = groupNotification.points.ToString();

            rewardTypeDisplay[0].SetActive(true);
            rewardTypeDisplay[1].SetActive(false);

            unreadIndicator.SetActive(false);
            rewardObject.SetActive(true);
        }
        else if (groupNotification.tokens > 0)
        {
            rewardLabel.text = groupNotification.tokens.ToString();

            rewardTypeDisplay[0].SetActive(false);
            rewardTypeDisplay[1].SetActive(true);
            
            unreadIndicator.SetActive(false);
            rewardObject.SetActive(true);
        }
        else
        {
            rewardObject.SetActive(false);
        }

        // Runs last, after every field of the row has been updated.
        base.SetData(iSearchable);
    }

    public override void Clear()
    {
        groupNotification = null;
        textLabel.text = string.Empty;
        iconSprite.spriteName = string.Empty;
        // The loading indicator stays on until the next SetData turns it off.
        loadingIndicator.SetActive(true);
        selected.SetActive(false);

        rewardObject.SetActive(false);

        if (_particle)
        {
            Destroy(_particle);
        }
    }

    public void Select()
    {
        // Rows without bound data cannot be selected.
        if (groupNotification != null)
        {
            selected.SetActive(true);
            NotificationsManager.Instance.messageScroller.SelectGroupNotification(this);
        }
    }

    public void Deselect()
    {
        selected.SetActive(false);
    }

    public void RewardObjectPressed()
    {
        rewardObject.SetActive(false);

        // The second argument is 0 when the reward is points and 1 when it is tokens, matching the
        // display order in rewardTypeDisplay.
        SocialManager.Instance.ConsumeGroupNotificationReward(groupNotification.id, groupNotification.points > 0 ? 0 : 1, HandleSocialEvents.Instance.gameObject);

        _particle = NGUITools.AddChild(particleParent.gameObject, particlePrefab);

        // The token sound plays with a random musical pitch, only when the reward is not points.
        if (groupNotification.points <= 0)
        {
            MasterAudio.PlaySoundAndForget("CollectTokens", 1f, HelperExtension.GetRandomMusicalPitch());
        }

        // Zeroing the local counts means a later SetData on this same object takes the no-reward
        // branch and keeps the reward hidden.
        if (groupNotification.points > 0)
        {
            groupNotification.points = 0;
        }
        if (groupNotification.tokens > 0)
        {
            groupNotification.tokens = 0; 
        }

    }
}
