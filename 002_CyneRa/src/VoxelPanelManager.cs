using System.Collections;
using UnityEngine;

/// <summary>The block drawer panel of the Voxel module, with its category (theme) tabs.</summary>
public class VoxelPanelManager : MonoBehaviour
{
    public static VoxelPanelManager Instance;

    public GameObject categoryRootPanel;
    public GameObject shapesLoadingIndicator;
    public GameObject newShapesBadge;
    public GameObject noResultsObject;

    void Awake()
    {
        Instance = this;
    }

    public void CloseCategoryPanel()
    {
        if (categoryRootPanel != null)
        {
            categoryRootPanel.SetActive(false);
        }
    }

    /// <summary>The block drawer shows another category of the user's.</summary>
    public void UserCategoryChanged(string category, bool force = false)
    {
        if (!force && UserSettings.Instance.currentCategoryVoxel == category)
        {
            return;
        }
        UserSettings.Instance.currentCategoryVoxel = category;
        CloseCategoryPanel();
        // A category whose meshes are not known yet is asked of the server; its reply fills the drawer.
        if (!HandleSocialEvents.Instance.meshInVoxelCategoriesIds.ContainsKey(category) && SocialManager.Instance.m_bIsConnectedToInternet)
        {
            SocialManager.Instance.GetMeshInfoForVoxelCategory(category, false, HandleSocialEvents.Instance.gameObject);
        }
        else if (PopulateAssets.Instance != null)
        {
            StartCoroutine(ShowCategory(category, force));
        }
    }

    /// <summary>The grid fills with the category's tiles; once it shows any, the no-results sign leaves, as the shape browser's does (InfiniteScroll.ShowComplete).</summary>
    IEnumerator ShowCategory(string category, bool force)
    {
        yield return PopulateAssets.Instance.PopulateShapes(false, EnuDesignType.Voxel, true, force, category);
        if (ReferenceManagerStart.Instance.shape3DInVoxelGrid.transform.childCount > 0)
        {
            noResultsObject.SetActive(false);
        }
    }

    public void RefreshUserCategories()
    {
        if (PopulateAssets.Instance != null)
        {
            PopulateAssets.Instance.RefreshCurrentVoxelCategoryIndexes();
        }
    }
}
