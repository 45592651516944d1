/// <summary>
/// An item that an InfiniteScroll list shows: GetId tells items apart, GetValue is the item itself
/// (null for a placeholder).
/// </summary>
public interface ISearchable
{
    string GetId();
    object GetValue();
}
