using UnityEngine;

/// <summary>
/// A label over the popups camera that says the game talks to a staging server. SocialManager
/// makes it from the prefab "Prefabs/StagingIndicator" and calls InitUI once the region is known.
/// </summary>
public class StagingServerIndicatorUI : MonoBehaviour
{
    public UILabel label;

    public void InitUI(EnuRegion region, Camera uiCamera)
    {
        bool staging = region == EnuRegion.Staging || region == EnuRegion.UAEStaging || region == EnuRegion.ChinaStaging;
        gameObject.SetActive(staging);
        if (staging && label != null)
            label.text = region.ToString();
    }
}
