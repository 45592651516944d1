public class School
{
}
