/// <summary>
/// Whether a saved hero look is offered in the shop; a look that is not for sale is saved with
/// the price -1.
/// </summary>
public enum SellType
{
    ForSale,
    NotForSale
}
