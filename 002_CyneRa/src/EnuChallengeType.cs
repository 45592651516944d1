/// <summary>
/// Kinds of challenge that designs are linked to (DesignInfo.challengeType); the values that stand
/// for a Challenge.ChallengeType are the same numbers.
/// </summary>
public enum EnuChallengeType
{
	Curricula = 1,
	Custom = 2,
	Game = 10,
	Board = 24,
	// The rocket ship challenge is the first competition challenge (ChallengeManager.GetRocketShipChallenge).
	RocketBuilder = 12,
}
