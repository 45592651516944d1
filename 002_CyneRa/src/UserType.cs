/// <summary>Who a new user says they are on the sign-up "tell me more" step.</summary>
public enum UserType
{
	Student,
	Educator,
	Parent,
	Other,
}
