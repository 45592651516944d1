public class GoogleClass
{
}
