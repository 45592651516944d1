public class Class
{
}
