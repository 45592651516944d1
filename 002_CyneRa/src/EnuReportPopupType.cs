/// <summary>What a ReportPopup reports.</summary>
public enum EnuReportPopupType
{
	ReportDesign,
	ReportComment,
	ReportMaze,
}
