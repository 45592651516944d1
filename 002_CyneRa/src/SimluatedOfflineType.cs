/// <summary>Which connection checks a test run makes fail on purpose (SocialManager.simulatedOfflineType).</summary>
public enum SimluatedOfflineType
{
	None,
	ConnectionManagerFails,
	BothFail,
}
