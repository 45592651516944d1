/*
 * Builds the price breakdown for a hero look: one row per part, a blank row and a total row. A
 * part's cost goes in the user's own column when the current user owns it, and in the other-author
 * column otherwise. The background grows from 255 by 19 per part, so 4 parts give 331.
 */
using UnityEngine;

public class HeroLookDetailPanelUI : MonoBehaviour
{
	[SerializeField] private GameObject _partPricePrefab = null;
	[SerializeField] private UILabel _titleTotalPrice = null;
	[SerializeField] private UIGrid _priceGrid = null;
	[SerializeField] private UISprite _background;
	public void InitUI(HeroLookPriceInfo priceInfo)
	{
		// Old rows are removed first so that repeated calls do not stack rows.
		NGUITools.DestroyChildren(_priceGrid.transform);
		int totalPrice = 0;
		int myPrice = 0;
		int otherAuthorPrice = 0;
		foreach (var p in priceInfo.partsInfo)
		{
			HeroLookPartPriceItem item = NGUITools.AddChild(_priceGrid.gameObject, _partPricePrefab)
				.GetComponent<HeroLookPartPriceItem>();
			// Parts with owner -1 get no text and add nothing to either sum.
			if (p.ownerID == -1)
			{
				continue;
			}
			if (p.ownerID != SocialManager.Instance.m_nUserID)
			{
				string partName = string.IsNullOrEmpty(p.GetLocalisedName())
					? SmartLocalization.LanguageManager.Instance.GetTextValue("DetailsPanel31")
					: p.GetLocalisedName();
				item.InitPriceItem(partName, "-", p.cost.ToString());
				otherAuthorPrice += p.cost;
			}
			else
			{
				string partName = string.IsNullOrEmpty(p.GetLocalisedName())
					? SmartLocalization.LanguageManager.Instance.GetTextValue("DetailsPanel31")
					: p.GetLocalisedName();
				item.InitPriceItem(partName, p.cost.ToString(), "-");
				myPrice += p.cost;
			}
		}

		totalPrice += myPrice + otherAuthorPrice;
		
		_titleTotalPrice.text = totalPrice.ToString();
		
		// Add blank line 
		NGUITools.AddChild(_priceGrid.gameObject, _partPricePrefab).GetComponent<HeroLookPartPriceItem>()
			.InitPriceItem("-", "-", "-");
		
		NGUITools.AddChild(_priceGrid.gameObject, _partPricePrefab).GetComponent<HeroLookPartPriceItem>()
			.InitPriceItem("Total", myPrice.ToString(), otherAuthorPrice.ToString());
		_priceGrid.Reposition();

		int height = 255 + priceInfo.partsInfo.Count * 19;
		_background.height = height;
	}
}
