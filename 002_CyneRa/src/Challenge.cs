public class Challenge
{
}
