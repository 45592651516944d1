/// <summary>The culture region picked from the locale (units, wording).</summary>
public enum EnuCultureRegion
{
	USA,
	Europe,
	AustraliaOrUK,
	China,
	UAE,
}
