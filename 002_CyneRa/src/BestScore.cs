/// <summary>
/// One entry of a challenge's best scores (a maze's best times in milliseconds): who made it and
/// the score.
/// </summary>
public class BestScore
{
    public string username;
    public int score;

    public BestScore(string username, int score)
    {
        this.username = username;
        this.score = score;
    }
}
