/// <summary>The icon shown on the report-abuse message screen.</summary>
public enum EnuMessageIconScreenType
{
	LikeMind,
	Hard,
	MissionStar,
	BrokenHeart,
}
