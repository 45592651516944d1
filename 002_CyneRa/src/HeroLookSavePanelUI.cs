/*
 * Runs the save step for a hero look. InitUI shows the panel with the total price, picks for-sale
 * or not-for-sale and caches the price info. The sale buttons switch SellType and its two
 * highlights, and the detail button opens HeroLookDetailPanelUI. Next passes the typed name,
 * SellType and total to HeroEditor and then closes. InitUI must run before the listeners, because
 * they read the cached info.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Serialization;

public class HeroLookSavePanelUI : MonoBehaviour
{
    public UIInput designNameInput;
    [SerializeField] private GameObject _panelRoot = null;
    [SerializeField] private UIButton _nextBtn = null;
    [SerializeField] private GameObject notForSaleSelected;
    [SerializeField] private GameObject forSaleSelected;
    [SerializeField] private UILabel _totalPriceLabel;
    [SerializeField] private UIButton _detailBtn = null;
    [SerializeField] private HeroLookDetailPanelUI _detailPanel = null;
    [SerializeField] private UIButton _closeBtn = null;
    [SerializeField] private List<UIButton> _closeDetailBtns = null;

    /// <summary>
    /// Set by InitUI from hasNotForSalePart, and afterwards by the two sale listeners.
    /// </summary>
    public SellType SellType { get; private set; }
    
    private HeroLookPriceInfo _cachedPriceInfo;
    
    private void Start()
    {
        foreach (var btn in _closeDetailBtns)
        {
            EventDelegate.Set(btn.onClick, HideDetailPanel);
        }
        EventDelegate.Set(_nextBtn.onClick, OnNextBtnClickListener);
        EventDelegate.Set(_closeBtn.onClick, CloseHeroLookSavePanel);
    }

    public void InitUI(HeroLookPriceInfo priceInfo)
    {
        // A dash replaces the total when any part is not for sale.
        _totalPriceLabel.text = priceInfo.hasNotForSalePart ? "-" : priceInfo.totalPrice.ToString();
        _detailPanel.gameObject.SetActive(false);
        // EventDelegate.Set replaces the earlier handler, so the detail button uses the latest
        // price info.
        EventDelegate.Set(_detailBtn.onClick, () =>
        {
            OpenDetailPanel(priceInfo);
        });

        _cachedPriceInfo = priceInfo;
        _panelRoot.SetActive(true);

        if (priceInfo.hasNotForSalePart)
        {
            SellType = SellType.NotForSale;
        }
        else
        {
            SellType = SellType.ForSale;
        }
        forSaleSelected.SetActive(SellType == SellType.ForSale);
        notForSaleSelected.SetActive(SellType == SellType.NotForSale);
    }

    public void OnNotForSaleListener()
    {
        Debug.Log("Not For Sale");
        SellType = SellType.NotForSale;
        forSaleSelected.SetActive(false);
        notForSaleSelected.SetActive(true);
    }

    public void OnSetPriceListener()
    {
        Debug.Log("Set Price");
        // A look that contains a not-for-sale part cannot be priced; a popup is shown and SellType
        // keeps its value.
        if (_cachedPriceInfo.hasNotForSalePart)
        {
            var lm = SmartLocalization.LanguageManager.Instance;
            PopupManager.Instance.ShowInfoPopup(lm.GetTextValue("PopupTitleStlDownload", true),
                                                lm.GetTextValue("PopupNotForSaleDescription"),
                                                lm.GetTextValue("ButtonOk", true),  null);
            return;
        }

        SellType = SellType.ForSale;
        notForSaleSelected.SetActive(false);
        forSaleSelected.SetActive(true);
    }

    private void OnNextBtnClickListener()
    {
        Debug.Log("Next Page");
        HeroEditor.Instance.savingLook = true;
        HeroEditor.Instance.OnHeroLookSaveNextBtnClickListener(designNameInput.value, SellType, _cachedPriceInfo.totalPrice);
        HideDetailPanel();
        CloseHeroLookSavePanel();
    }

    private void OpenDetailPanel(HeroLookPriceInfo priceInfo)
    {
        _detailPanel.gameObject.SetActive(true);
        _detailPanel.InitUI(priceInfo);
    }

    private void HideDetailPanel()
    {
        _detailPanel.gameObject.SetActive(false);
    }

    private void CloseHeroLookSavePanel()
    {
        _panelRoot.SetActive(false);
    }
}
