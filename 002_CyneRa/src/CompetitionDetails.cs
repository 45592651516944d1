public class CompetitionDetails
{
}
