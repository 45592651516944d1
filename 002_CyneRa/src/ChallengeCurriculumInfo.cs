public class ChallengeCurriculumInfo
{
}
