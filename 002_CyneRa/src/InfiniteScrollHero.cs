/*
 * Hero editor part list. Incoming results get a "clear" entry at the front for every slot except
 * clothes, and the end is fixed to that count. After display, the five preset colour buttons are
 * set for the selected slot: hair colours for hair slots, grey and disabled when no part is shown,
 * otherwise the part's own presets.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using DataModel;

public class InfiniteScrollHero : InfiniteScroll 
{
	public override void AddSearchResults(List<ISearchable> searchResults, int startIndex, int focusIdx = -1)
    {
        if (HeroEditor.Instance.selectedSlot != MeshType.Clothes)
        {
            DataModelMesh dataModelMesh = new DataModelMesh { uniqueID = "clear" };
            // Inserting changes the caller's list, so every real result moves down one index.
            searchResults.Insert(0, dataModelMesh);
        }

        // Runs before the base so the end count includes the clear entry.
        SetEndOfContent(searchResults.Count);
        base.AddSearchResults(searchResults, startIndex);
    }

    public override void ShowComplete(bool browserItemsExist, int focusIdx, bool useNoResultsLabel = true)
    {
        // Passes -1 so this list never focus-scrolls.
        base.ShowComplete(browserItemsExist, -1);

        if(HeroEditor.Instance.selectedSlot == MeshType.Hair_Overlap || HeroEditor.Instance.selectedSlot == MeshType.Hair_Front)
        {
            for(int i=0;i<5;i++)
            {
                HeroEditor.Instance.presetColourButtons[i].SetColours(HeroEditor.Instance.hairColours[i], HeroEditor.Instance.hairColours[i]);
                HeroEditor.Instance.presetColourButtons[i].SetEnabled(true);
            }
            HeroEditor.Instance.FindAndSelectColourPreset(HeroEditor.Instance.selectedHairColour);
            return;
        }

        // Slot values are offset by 100 from displayedParts indexes, e.g. slot 103 reads index 3.
        int displayedPartIndex = (int)(HeroEditor.Instance.selectedSlot) - 100;
        if(HeroEditor.Instance.displayedParts[displayedPartIndex] == null)
        {
            for (int i = 0; i < 5; i++)
            {
                HeroEditor.Instance.presetColourButtons[i].SetColours(new Color(0.914f, 0.914f, 0.914f), new Color(0.914f, 0.914f, 0.914f));
                HeroEditor.Instance.presetColourButtons[i].SetEnabled(false);
            }
            return;
        }
        HeroPart sep = HeroEditor.Instance.displayedParts[displayedPartIndex].GetComponent<HeroPart>();
        sep.ShowPartPresetButtons();
        if (HeroEditor.Instance.SelectedPartHasOneColour())
        {
            HeroEditor.Instance.FindAndSelectColourPreset(sep.crep[0].targetColor);
            return;
        }
    }
    
    /// <summary>
    /// Refilters only when the trimmed text changes, so adding a trailing space does nothing.
    /// </summary>
    public void FilterResults ()
    {
        string currentFilter = searchInput.value.Trim();

        if (currentFilter != filter)
        {
            filter = currentFilter;
            HeroEditor.Instance.FilterCurrentParts();
        }
    }
}
