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
            StartCoroutine(PopulateAssets.Instance.PopulateShapes(false, EnuDesignType.Voxel, true, force, category));
        }
    }

    /// <summary>Once the grid holds the category shown, however it was filled (a tab, the server's reply, the editor's
    /// start), the no-results sign shows exactly when it holds no tiles, as the shape browser's does (InfiniteScroll.ShowComplete).</summary>
    void LateUpdate()
    {
        if (PopulateAssets.Instance != null && PopulateAssets.Instance.displayedEditorCategoryVoxel == UserSettings.Instance.currentCategoryVoxel)
        {
            noResultsObject.SetActive(ReferenceManagerStart.Instance.shape3DInVoxelGrid.transform.childCount == 0);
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
