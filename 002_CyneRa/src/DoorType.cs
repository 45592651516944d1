/// <summary>
/// The buildings and doors of the iso world. IsoWorld, ChallengeManager and Onboarding index their
/// building arrays by this value, so those arrays follow this order.
/// </summary>
public enum DoorType
{
    daily,
    curriculum,
    stadium,
    userChallenges,
    game,
    home,
    academy,
    rocket,
    rocketPad,
    MECharacter
}
