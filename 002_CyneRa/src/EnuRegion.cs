/// <summary>The server region the game talks to (SocialManager.SetServerUrls).</summary>
public enum EnuRegion
{
	Unspecified,
	USA,
	UAE,
	UAEStaging,
	China,
	ChinaStaging,
	Staging,
}
