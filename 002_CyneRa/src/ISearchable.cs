public interface ISearchable
{
}
