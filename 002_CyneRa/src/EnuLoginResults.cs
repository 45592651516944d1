/// <summary>The result field of a server reply (1 is success).</summary>
public enum EnuLoginResults
{
	SUCCESS = 1,
}
