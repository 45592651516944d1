using UnityEngine;

/// <summary>
/// The report-abuse popup (PopupManager.ShowReportPopup). It walks through its screens: the
/// options screen records the user's choice in screenFlow at screenFlowIndex and moves on with
/// ToNextScreen; liking-it-or-not and too-hard choices end on a message with an icon, a report of
/// bad content asks for an e-mail address and sends the report (SendReport, server method
/// ReportAbuse), then thanks the user.
/// </summary>
public class ReportPopup : MonoBehaviour
{
    public static ReportPopup Instance;

    public ReportOptionsScreen optionsScreen;
    public ReportMessageIconScreen messageIconScreen;
    public ReportMessageOnlyScreen messageOnlyScreen;
    public ReportEmailInputScreen emailInputScreen;

    /// <summary>The option picked on each screen (1 to 3), by screen index.</summary>
    public int[] screenFlow = new int[2];
    public int screenFlowIndex;
    /// <summary>The text of the picked option, sent as the report's message.</summary>
    public string textInput = "";
    public string emailAddress = "";

    private EnuReportPopupType reportType;
    private string assetID = "";

    void Awake()
    {
        Instance = this;
    }

    void OnDestroy()
    {
        if (Instance == this)
            Instance = null;
    }

    public void ShowReportPopup(EnuReportPopupType type, string currentAssetID)
    {
        Instance = this;
        reportType = type;
        assetID = currentAssetID ?? "";
        screenFlow = new int[2];
        screenFlowIndex = 0;
        textInput = "";
        emailAddress = "";
        optionsScreen.ShowOptions("Report" + type + "Title", "ReportOptionsMessage",
            new[] { "ReportOptionDontLike", "ReportOptionTooHard", "ReportOptionInappropriate" },
            new[] { "", "", "" }, new[] { "", "", "" }, true);
    }

    public void ToNextScreen()
    {
        int choice = screenFlow[screenFlowIndex];
        screenFlowIndex++;
        switch (choice)
        {
            case 1:
                messageIconScreen.ShowMessageIcon("ReportTitle", "ReportLikeMindMessage", "ReportLikeMindSuggestion", EnuMessageIconScreenType.LikeMind, assetID);
                break;
            case 2:
                messageIconScreen.ShowMessageIcon("ReportTitle", "ReportHardMessage", "ReportHardSuggestion", EnuMessageIconScreenType.Hard, assetID);
                break;
            case 3:
                emailInputScreen.ShowEmailInput("ReportTitle", "ReportEmailMessage", "ReportEmailLabel", "ReportParentsMessage");
                break;
            default:
                CloseReportPopup();
                break;
        }
    }

    /// <summary>Sends the report to the server and thanks the user.</summary>
    public void SendReport()
    {
        SocialManager.Instance.ReportAbuse(screenFlow[0], emailAddress, textInput, assetID, (int)reportType, HandleSocialEvents.Instance.gameObject);
        messageOnlyScreen.ShowMessageOnly("ReportTitle", "ReportSentMessage", "ReportSentSuggestion", assetID);
    }

    public void CloseReportPopup()
    {
        if (PopupManager.Instance != null && PopupManager.Instance.currentReportPopup == this)
            PopupManager.Instance.currentReportPopup = null;
        Destroy(gameObject);
    }
}
