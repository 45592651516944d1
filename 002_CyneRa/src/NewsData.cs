public class NewsData
{
}
