/*
 * A single price row whose name, own-price and other-price labels are set from three strings.
 */
using UnityEngine;

public class HeroLookPartPriceItem : MonoBehaviour
{
    [SerializeField] private UILabel _nameLabel = null;
    [SerializeField] private UILabel _myPriceLabel = null;
    [SerializeField] private UILabel _otherPriceLabel = null;

    public void InitPriceItem(string name, string myPrice, string otherPrice)
    {
        _nameLabel.text = name;
        _myPriceLabel.text = myPrice;
        _otherPriceLabel.text = otherPrice;
    }
}
