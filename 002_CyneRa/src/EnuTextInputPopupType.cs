/// <summary>What a TextInputPopup asks for; TextInputPopup.OnLeftButtonClicked acts by it.</summary>
public enum EnuTextInputPopupType
{
	Feedback,
	SchoolDetails,
	SetChallengeInfo,
	ReplayComment,
	SetProxyCredentials,
	CommentReply,
	EnterKey,
	SendSTLEmail,
	SendSTLEmailGears,
	ReportChallenge,
	ReportComment,
	ReportUser,
}
