/*
 * Shows a report result screen with a title, message and suggestion only, logging analytics and
 * funnel events in the same format as ReportMessageIconScreen. OK hides the screen and asks
 * ReportPopup to close the report popup.
 */
using UnityEngine;

public class ReportMessageOnlyScreen : MonoBehaviour
{
    private void Awake()
    {
    }

    private void Start()
    {
    }

    public void ShowMessageOnly(string title, string message, string suggestion, string assetID)
    {
        AnalyticsManager.Instance.LogEvent("Report:" + message + ((!string.IsNullOrEmpty(assetID)) ? ":" + assetID : ""), -1f);
        SocialManager.Instance.HitFunnelEvent("Report:" + message, assetID, true);
        SmartLocalization.LanguageManager instance = SmartLocalization.LanguageManager.Instance;
        this.title.text = instance.GetTextValue(title, true);
        this.message.text = instance.GetTextValue(message, true);
        // The texts are set without Arabic reflow, unlike the message on the email screen.
        this.suggestion.text = instance.GetTextValue(suggestion, true);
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
}
