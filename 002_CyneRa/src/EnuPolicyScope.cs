/// <summary>Who may see or share designs; sent to and read from the server as ints.</summary>
public enum EnuPolicyScope
{
	Worldwide,
	School,
	Class,
	ExternalViewer,
	AllSchools,
}
