/// <summary>The state of the active game in GameMaker.</summary>
public enum GameState
{
	Inactive,
	Editing,
	Playing,
}
