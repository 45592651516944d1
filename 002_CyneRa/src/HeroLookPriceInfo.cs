/*
 * Plain data for a look's parts, total price and not-for-sale flag.
 */
using System.Collections.Generic;

public class HeroLookPriceInfo
{
    public DesignInfo designInfo;
    public int totalPrice;
    public List<DataModelMesh> partsInfo;
    public bool hasNotForSalePart;
}
