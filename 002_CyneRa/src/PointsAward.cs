/// <summary>
/// Plain data holder for one pending points award: the constructor copies each argument into the
/// field of the same name, and UserSettings queues these while a level-up is held.
/// </summary>
public class PointsAward {
	public int userId;
	public int pointsValue;
	public int currentPoints;
	public int levelPointsStart;
	public int levelPointsEnd;
	public int userLevel;
	public string levelName;
	public int tokens;

	public PointsAward(int userId,int pointsValue,int currentPoints,int levelPointsStart,int levelPointsEnd,int userLevel,string levelName,int tokens){
		this.userId = userId;
		this.pointsValue = pointsValue;
		this.currentPoints = currentPoints;
		this.levelPointsStart = levelPointsStart;
		this.levelPointsEnd = levelPointsEnd;
		this.userLevel = userLevel;
		this.levelName = levelName;
		this.tokens = tokens;
	}
}
