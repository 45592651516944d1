using UnityEngine;

/// <summary>
/// The shape drawer panel of the editor: its sections per module, the category (pack) tabs, the
/// draw button that opens the 2D shape drawer, and the shields over the undo, redo, clear and
/// finish buttons.
/// </summary>
public class ShapePanelManager : MonoBehaviour
{
    public static ShapePanelManager Instance;

    public GameObject panelEditor;
    public UILabel headerLabel;
    /// <summary>The module whose skin the finish button wears.</summary>
    public EnuDesignType finishSkin;
    public GameObject categoryRootPanel;
    public GameObject shapesLoadingIndicator;
    public GameObject newShapesBadge;
    public GameObject helpButton;
    public GameObject shaperSection;
    public GameObject toyDesignerSection;
    public GameObject gearsSection;
    public GameObject tableSectionShaperControls;
    public GameObject tableSectionBuildingMaterials;
    public GameObject tableSectionMachine;
    public UITable menuTable;
    public UIPopupList popupListMeshTags;
    public UIToggle advancedControlToggle;
    public UIButtonSelectable drawButton;
    public GameObject undoButtonShield;
    public GameObject redoButtonShield;
    public GameObject clearButtonShield;
    public GameObject finishButtonShield;
    /// <summary>The buttons only the shape editor (Shaper) shows.</summary>
    public GameObject[] shaperExclusiveButtons = new GameObject[0];

    void Awake()
    {
        Instance = this;
    }

    /// <summary>
    /// The draw button was pressed: when it is selected the 2D shape drawer opens on a new shape.
    /// Called with true by the drawer itself once it has closed.
    /// </summary>
    public void OnDrawButtonClicked(bool fromShapeEditor = false)
    {
        if (fromShapeEditor || drawButton == null || ShapeEditor.Instance == null)
        {
            return;
        }
        if (drawButton.isSelected && !ShapeEditor.IsShapeEditorEnabled)
        {
            ShapeEditor.Instance.ClearShapeId();
            ShapeEditor.Instance.CreateOrEditShape(true);
        }
    }

    public void EnableDisableShaperExclusiveButtons(bool enable)
    {
        foreach (GameObject button in shaperExclusiveButtons)
        {
            if (button != null)
            {
                button.SetActive(enable);
            }
        }
    }

    /// <summary>The finish button takes the skin of the module being edited (the art is not drawn here).</summary>
    public void SetFinishSkin(EnuDesignType designType)
    {
        finishSkin = designType;
    }

    public void CloseCategoryPanel()
    {
        if (categoryRootPanel != null)
        {
            categoryRootPanel.SetActive(false);
        }
    }

    /// <summary>The drawer shows another category (shape pack) of the user's.</summary>
    public void UserCategoryChanged(string category, bool force = false)
    {
        if (!force && UserSettings.Instance.currentCategory == category)
        {
            return;
        }
        UserSettings.Instance.currentCategory = category;
        CloseCategoryPanel();
        // A category whose meshes are not known yet is asked of the server; its reply fills the drawer.
        if (!HandleSocialEvents.Instance.meshInCategoriesIds.ContainsKey(category) && SocialManager.Instance.m_bIsConnectedToInternet)
        {
            SocialManager.Instance.GetMeshInfoForCategory(category, false, HandleSocialEvents.Instance.gameObject);
        }
        else if (PopulateAssets.Instance != null)
        {
            StartCoroutine(PopulateAssets.Instance.PopulateShapes(false, EnuDesignType.Shaper, true, force, category));
        }
    }

    /// <summary>The user's categories changed: the drawer's current one must still be among them.</summary>
    public void RefreshUserCategories()
    {
        if (UserSettings.Instance.userCategories.Count > 0 && !UserSettings.Instance.userCategories.Contains(UserSettings.Instance.currentCategory))
        {
            UserCategoryChanged(UserSettings.Instance.userCategories[0], true);
        }
    }
}
