/*
 * Lets the user edit a design's title, description, price and sharing state in a popup. SetDesign
 * fills the inputs from a DesignInfo, reshapes Arabic text for display and keeps the unshaped text
 * on an SL_NGUIInput component. The cost handlers hold the price between the design's originalCost
 * and 50, or show the not-for-sale marker for -1. Close compares the inputs with
 * DesignManager.Instance.selectedDesign, writes back any difference, then destroys the popup.
 */
using UnityEngine;
using ArabicSupport;

public class EditDetailsUI : MonoBehaviour
{
    public UIInput titleInput;
    public UIInput descriptionInput;
    public UIInput costInput;
    public UIToggle privacyToggle;
    /// <summary>
    /// Shown in place of the cost label when the price is -1; Close and GetSelectedCost read its
    /// activeSelf as the not-for-sale flag while the popup is open.
    /// </summary>
    public GameObject notForSale;

    /// <summary>
    /// True after a SetDesign call found Arabic text in that field; a later call with non-Arabic
    /// text uses it to restore the alignment captured on first use.
    /// </summary>
    private bool titleAlignmentChanged;
    private bool descriptionAlignmentChanged;
    private bool initAlignment;
    private NGUIText.Alignment originalTitleAlignment;
    private NGUIText.Alignment originalDescriptionAlignment;
    
    public void SetDesign(DesignInfo designInfo)
    {
        if (!initAlignment)
        {
            originalTitleAlignment = titleInput.label.alignment;
            originalDescriptionAlignment = descriptionInput.label.alignment;
            initAlignment = true;
        }
        
    	string title = designInfo.title;
    	string description = designInfo.description;
        // Arabic text is reshaped for display, and the raw string goes to SL_NGUIInput so that
        // Close can save it instead of the reshaped form.
        if (ArabicFixer.HasArabicCharacters(title))
        {
            var textBeforeFixes = title;
            title = ArabicFixer.Fix(title, true);
            
            if (titleInput.GetComponent<SL_NGUIInput>())
            {
                titleInput.GetComponent<SL_NGUIInput>().UpdateTextBeforeFixes(textBeforeFixes);
                titleInput.GetComponent<SL_NGUIInput>().UpdateFixedText(title);
            }   
            titleAlignmentChanged = true;
        }
        else if (titleAlignmentChanged)
        {
            // Runs only when the previous text was Arabic and the current text is not.
            titleInput.label.alignment = originalTitleAlignment;
            titleAlignmentChanged = false;
        }            
        if (ArabicFixer.HasArabicCharacters(description))
        {
            var textBeforeFixes = description;                
            description = ArabicFixer.Fix(description, true);
            
            if (descriptionInput.GetComponent<SL_NGUIInput>())
            {
                descriptionInput.GetComponent<SL_NGUIInput>().UpdateTextBeforeFixes(textBeforeFixes);
                descriptionInput.GetComponent<SL_NGUIInput>().UpdateFixedText(description);
            }
            descriptionAlignmentChanged = true;
        }
        else if (descriptionAlignmentChanged)
        {
            descriptionInput.label.alignment = originalDescriptionAlignment;
            descriptionAlignmentChanged = false;
        }
    	titleInput.value = title;
    	descriptionInput.value = description;

        // Kept so that Close reports the AddTitleDescription task only when a design that lacked a
        // title or description now has both.
        _wasEmpty = string.IsNullOrEmpty(title) || string.IsNullOrEmpty(description);

        if (designInfo.cost == -1)
        {
            costInput.label.gameObject.SetActive(false);
            notForSale.SetActive(true);
        }
        else
        {
            notForSale.SetActive(false);
            costInput.label.gameObject.SetActive(true);
            costInput.value = designInfo.cost.ToString();
        }
        
        privacyToggle.Set(designInfo.isShared, false);

        // Selecting the field clears the not-for-sale marker, and deselecting it normalises the
        // typed value.
        costInput.onSelect.Add(new EventDelegate(CostInputSelected));
        costInput.onDeselect.Add(new EventDelegate(CostInputDeselected));
    }

    /// <summary>
    /// Writes each changed field back to the selected design, then destroys the popup. changed
    /// gates the task report, the timestamp, the online save and the gallery refresh.
    /// </summary>
    public void Close()
    {
        bool changed = false;
        
        string costText = costInput.value;
        // Gives -1 when the marker is visible, otherwise the typed number; the clamp keeps it in
        // -1..50, so a typed 75 is saved as 50.
        int newCost = notForSale.activeSelf ? -1 : int.Parse(costText);
        newCost = Mathf.Clamp(newCost, -1, 50);
    	if (DesignManager.Instance.selectedDesign.cost != newCost)
        {
            changed = true;
            DesignManager.Instance.selectedDesign.cost = newCost;
            // The mesh made from this design keeps its own copy of the cost, which is updated and
            // saved when the mesh exists.
            var dataModelMesh = MeshManager.Instance.GetMeshDataWithDesignUid(DesignManager.Instance.selectedDesign.globalUID);
		if (dataModelMesh != null) 
		{
			dataModelMesh.cost = newCost;
			dataModelMesh.modificationDate = System.DateTime.Now;
			dataModelMesh.SaveMetadata();
		}
        }
    	// The title counts as edited only if neither the shown text nor the unfixed SL_NGUIInput
    	// text matches the stored title, so untouched reshaped Arabic is not mistaken for an edit.
    	if (titleInput.value.Trim() != DesignManager.Instance.selectedDesign.title && titleInput.GetComponent<SL_NGUIInput>().textBeforeFixes.Trim() != DesignManager.Instance.selectedDesign.title)
        {
            changed = true;
            var textBeforeFixes = titleInput.value.Trim();
            // For Arabic text, the unfixed text from SL_NGUIInput is stored instead of the
            // reshaped display string.
            if (ArabicFixer.HasArabicCharacters(textBeforeFixes))
            {
                if (titleInput.GetComponent<SL_NGUIInput>())
                {
                    textBeforeFixes = titleInput.GetComponent<SL_NGUIInput>().textBeforeFixes;
                }
            }
            DesignManager.Instance.selectedDesign.title = textBeforeFixes;
        }
    	if (descriptionInput.value.Trim() != DesignManager.Instance.selectedDesign.description && descriptionInput.GetComponent<SL_NGUIInput>().textBeforeFixes.Trim() != DesignManager.Instance.selectedDesign.description)
        {
		    changed = true;
            var textBeforeFixes = descriptionInput.value.Trim();
            if (ArabicFixer.HasArabicCharacters(textBeforeFixes))
            {
                if (descriptionInput.GetComponent<SL_NGUIInput>())
                {
                    textBeforeFixes = descriptionInput.GetComponent<SL_NGUIInput>().textBeforeFixes;
                }
            }
            DesignManager.Instance.selectedDesign.description = textBeforeFixes;
        }
        // A sharing change is sent at once when online; offline, the design is marked unsynced and
        // its metadata is saved.
        if (DesignManager.Instance.selectedDesign.isShared != privacyToggle.value)
        {
            DesignManager.Instance.selectedDesign.isShared = privacyToggle.value;
            if (SocialManager.IsConnectedToInternet)
            {
                SocialManager.Instance.ShareDesign(DesignManager.Instance.selectedDesign.globalUID, DesignManager.Instance.selectedDesign.isShared, HandleSocialEvents.Instance.gameObject);
            }
            else
            {
                DesignManager.Instance.selectedDesign.isSynced = false;
                DesignManager.Instance.selectedDesign.SaveMetadata(true);
            }
            changed = true;
        }                
        if (changed)
        {
            if (_wasEmpty)
            {
                if (!string.IsNullOrEmpty(DesignManager.Instance.selectedDesign.title) && !string.IsNullOrEmpty(DesignManager.Instance.selectedDesign.description))
                {
                    TODOList.Instance.DidTask(TODOList.Objective.AddTitleDescription, 1, DesignManager.Instance.selectedDesign.globalUID);
                }
            }
            DesignManager.Instance.selectedDesign.modificationDate = System.DateTime.Now;            
            if (SocialManager.Instance.m_bIsConnectedToInternet)
            {
                HandleSocialEvents.Instance.SaveChanges(DesignManager.Instance.selectedDesign);   
            }
            SelectedGalleryItem.Instance.UpdateInfo(false);
        }
        Destroy(this.gameObject);
    }

    private bool _wasEmpty;    
    
    /// <summary>
    /// Switches a not-for-sale design to an empty numeric entry so the user can type a price.
    /// </summary>
    public void CostInputSelected()
    {
        if (notForSale.activeSelf)
        {
            notForSale.SetActive(false);
            costInput.label.gameObject.SetActive(true);
            costInput.value = "";
        }
    }

    /// <summary>
    /// An empty submit restores the stored cost, or the marker when that cost is -1. A number below
    /// originalCost is raised to it (originalCost 5, input 2 gives 5), and no upper bound applies
    /// here.
    /// </summary>
    public void CostInputSubmit()
    {
        string costText = costInput.value;
        if (costText == string.Empty)
        {
            if (DesignManager.Instance.selectedDesign.cost > -1)
            {
                costInput.value = DesignManager.Instance.selectedDesign.cost.ToString();
            }
            else
            {
                costInput.label.gameObject.SetActive(false);
                notForSale.SetActive(true);
            }
            return;
        }

        int cost = int.Parse(costText);
        if (cost < DesignManager.Instance.selectedDesign.originalCost)
        {
            cost = DesignManager.Instance.selectedDesign.originalCost;
            costInput.value = cost.ToString();
        }
    }
    
    /// <summary>
    /// Steps the price up by one, going from not-for-sale to 0 and stopping at 50: -1 becomes 0, 7
    /// becomes 8, and 50 stays 50.
    /// </summary>
    public void DesignCostPlusPressed()
    {
        int cost = GetSelectedCost();

        if (cost == 50)
        {
            return;
        }
        
        if (cost == -1)
        {
            cost = 0;
        }
        else
        {
            cost++;
        }

        costInput.label.gameObject.SetActive(cost > -1);
        notForSale.SetActive(cost == -1);

        if (cost > -1)
        {
            costInput.value = cost.ToString();
        }
    }

    /// <summary>
    /// Steps the price down by one and stops at 0 or at originalCost; from not-for-sale it wraps to
    /// 50. For example 8 becomes 7, -1 becomes 50, and 0 stays 0.
    /// </summary>
    public void DesignCostMinusPressed()
    {
        int cost = GetSelectedCost();

        if (cost == 0 || cost == DesignManager.Instance.selectedDesign.originalCost)
        {
            return;
        }

        if (cost == -1)
        {
            cost = 50;
        }
        else
        {
            cost--;
        }

        costInput.label.gameObject.SetActive(cost > -1);
        notForSale.SetActive(cost == -1);

        if (cost > -1)
        {
            costInput.value = cost.ToString();
        }
    }

    /// <summary>
    /// Reads UIInput.current, the input that raised the event. Empty text is handled as in
    /// CostInputSubmit; otherwise the value is clamped to originalCost..50, so with originalCost 3
    /// a typed 80 gives 50 and a typed 1 gives 3.
    /// </summary>
    public void CostInputDeselected()
    {
        string costText = UIInput.current.value;
        if (string.IsNullOrEmpty(costText))
        {
            if (DesignManager.Instance.selectedDesign.cost > -1)
            {
                costInput.value = DesignManager.Instance.selectedDesign.cost.ToString();
            }
            else
            {
                costInput.label.gameObject.SetActive(false);
                notForSale.SetActive(true);
            }
            return;
        }

        int cost = int.Parse(costText);
        cost = Mathf.Clamp(cost, DesignManager.Instance.selectedDesign.originalCost, 50);
        costInput.value = cost.ToString();
        notForSale.SetActive(false);
        costInput.label.gameObject.SetActive(true);
    }

    /// <summary>
    /// Changes only the view; Close writes the cost by reading the marker.
    /// </summary>
    public void SetDesignNotForSale()
    {
        if (DesignManager.Instance.selectedDesign.cost != -1)
        {
            costInput.label.gameObject.SetActive(false);
            notForSale.SetActive(true);
        }
    }

    /// <summary>
    /// An empty or non-numeric field makes int.Parse throw.
    /// </summary>
    public int GetSelectedCost()
    {
        if (notForSale.activeSelf)
        {
            return -1;
        }
        return int.Parse(costInput.value);
    }

    /// <summary>
    /// Non-members see the members-only popup but are still switched to shared unless membership is
    /// mandatory; members are switched directly.
    /// </summary>
    public void PublicButtonPressed()
    {
        if (!SocialManager.Instance.IsMember)
        {    
            PopupManager.Instance.ShowMembersOnlyPopup("designShare", "");
            if (!SocialManager.Instance.MembershipMandatory)
            {
                privacyToggle.Set(true, true);
            }
        }
        else
        {
            privacyToggle.Set(true, true);
        }        
    }

    public void PrivateButtonPressed()
    {
        privacyToggle.Set(false, true);
    }

    /// <summary>
    /// A switch to shared by a non-member is reverted to private when membership is mandatory, and
    /// the members-only popup is shown in both cases.
    /// </summary>
    public void PrivacyToggled()
    {
        if (privacyToggle.value && !SocialManager.Instance.IsMember)
        {
            if (SocialManager.Instance.MembershipMandatory)
            {
                PrivateButtonPressed();
            }
            PopupManager.Instance.ShowMembersOnlyPopup("designShare", "");
        }
    }    
}
