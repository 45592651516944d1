/*
 * Shows a report result screen with a title, message, suggestion and one of four icons chosen by
 * EnuMessageIconScreenType, and logs the result to analytics and to the funnel. Its OK button
 * hides the screen and asks ReportPopup to close the whole report popup.
 */
using UnityEngine;

public class ReportMessageIconScreen : MonoBehaviour
{
    private void Awake()
    {
    }

    private void Start()
    {
    }

    /// <summary>
    /// Analytics gets "Report:" plus the message key, with ":" and the asset id appended when an id
    /// is present. For message key M and asset A1 it logs "Report:M:A1", while the funnel event
    /// gets "Report:M" with A1 passed separately.
    /// </summary>
    public void ShowMessageIcon(string title, string message, string suggestion, EnuMessageIconScreenType type, string assetID)
    {
        AnalyticsManager.Instance.LogEvent("Report:" + message + ((!string.IsNullOrEmpty(assetID)) ? ":" + assetID : ""), -1f);
        SocialManager.Instance.HitFunnelEvent("Report:" + message, assetID, true);
        SmartLocalization.LanguageManager instance = SmartLocalization.LanguageManager.Instance;
        this.title.text = instance.GetTextValue(title, true);
        this.message.text = instance.GetTextValue(message, true);
        this.suggestion.text = instance.GetTextValue(suggestion, true);
        // Only the icon for the given type is switched on. Icons shown by an earlier call are
        // turned off first.
        this.iconLikeMind.SetActive(false);
        this.iconHard.SetActive(false);
        this.iconMissionStar.SetActive(false);
        this.iconBrokenHeart.SetActive(false);
        // A type with no case here leaves every icon hidden, since all four were turned off above.
        switch (type)
        {
            case EnuMessageIconScreenType.LikeMind:
                if (!this.iconLikeMind.activeSelf)
                {
                    this.iconLikeMind.SetActive(true);
                }
                break;
            case EnuMessageIconScreenType.Hard:
                if (!this.iconHard.activeSelf)
                {
                    this.iconHard.SetActive(true);
                }
                break;
            case EnuMessageIconScreenType.MissionStar:
                if (!this.iconMissionStar.activeSelf)
                {
                    this.iconMissionStar.SetActive(true);
                }
                break;
            case EnuMessageIconScreenType.BrokenHeart:
                if (!this.iconBrokenHeart.activeSelf)
                {
                    this.iconBrokenHeart.SetActive(true);
                }
                break;
        }
        if (!base.gameObject.activeSelf)
        {
            base.gameObject.SetActive(true);
        }
    }

    public void OnOkButtonClick()
    {
        if (base.gameObject.activeSelf)
        {
            base.gameObject.SetActive(false);
        }
        ReportPopup.Instance.CloseReportPopup();
    }

    public UILabel title;

    public UILabel message;

    public UILabel suggestion;

    public GameObject iconLikeMind;

    public GameObject iconHard;

    public GameObject iconMissionStar;

    public GameObject iconBrokenHeart;
}
