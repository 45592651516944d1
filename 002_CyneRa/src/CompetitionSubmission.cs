public class CompetitionSubmission
{
}
