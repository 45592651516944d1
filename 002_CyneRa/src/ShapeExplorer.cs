using DataModel;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// The shape explorer: the shop of shape packs, the search of meshes, the card of one mesh (its
/// cost, top designs and related meshes) and the lucky dip.
/// </summary>
public class ShapeExplorer : MonoBehaviour
{
    public static ShapeExplorer Instance;

    /// <summary>A shape pack of the explorer, as UserSettings reads it from the server.</summary>
    public class ShapePackData
    {
        public int packId;
        public string packCategory;
        public string packName;
        public int packCost;
        public int titleTextPosition;
        public string packDescription;
        public string orderBy;
        public System.DateTime updatedAt;
        /// <summary>For a hero pack, the hero slot its parts fit.</summary>
        public MeshType meshType;
    }

    /// <summary>The card that shows one mesh.</summary>
    public class ShapeCard
    {
        public DataModelMesh dataModelMesh;
    }

    public GameObject rootObject;
    public GameObject cardsPanel;
    public GameObject outOfOrderSign;
    public GameObject searchLoadingIndicator;
    public UIGrid searchGrid;
    public UIScrollView searchPanelScrollView;
    public OnDragShape[] onDragShapeRelatedMeshes = new OnDragShape[0];
    public GameObject[] shapeInfoTopDesigns = new GameObject[0];
    public ShapeCard displayCard = new ShapeCard();

    public bool openedOnCard;
    public bool packsLoading;
    public string awaitingSearch = "";
    public string VisibleRightPanel = "";
    public string _visibleLeftPanel = "";
    public string _selectedSortButton = "";
    public string SelectedMeshId = "";
    public int SelectedPackId;
    public string SelectedPackCategory = "";
    public bool userHasNoShaperUnlocksLeft;
    public bool userHasNoBlockerUnlocksLeft;
    public bool userHasNoHeroUnlocksLeft;

    /// <summary>The meshes of each pack category, by module.</summary>
    public Dictionary<EnuDesignType, Dictionary<string, List<DataModelMesh>>> packMeshes = new Dictionary<EnuDesignType, Dictionary<string, List<DataModelMesh>>>();
    public List<DataModelMesh> searchResults = new List<DataModelMesh>();
    public DesignInfo[] topDesigns = new DesignInfo[0];

    void Awake()
    {
        Instance = this;
    }

    public void Open(bool onCard)
    {
        openedOnCard = onCard;
        if (rootObject != null)
        {
            rootObject.SetActive(true);
        }
        if (cardsPanel != null)
        {
            cardsPanel.SetActive(onCard);
        }
    }

    public void Close()
    {
        if (rootObject != null)
        {
            rootObject.SetActive(false);
        }
        openedOnCard = false;
        awaitingSearch = "";
    }

    public void Reset()
    {
        Close();
        SelectedMeshId = "";
        SelectedPackId = 0;
        SelectedPackCategory = "";
        searchResults.Clear();
        displayCard.dataModelMesh = null;
    }

    /// <summary>Opens the explorer on the card of one mesh (a locked drawer shape's card).</summary>
    public void OpenOnCard(string meshUid)
    {
        Open(true);
        SelectedMeshId = meshUid;
        displayCard.dataModelMesh = MeshManager.Instance.GetMeshData(meshUid);
    }

    /// <summary>A tile of the explorer was tapped: its mesh goes on the card.</summary>
    public void SelectShape(OnDragShape shape, string packCategory)
    {
        if (shape == null)
        {
            return;
        }
        SelectedMeshId = shape.GetMesh != null ? shape.GetMesh.uniqueID : "";
        SelectedPackCategory = packCategory;
        displayCard.dataModelMesh = shape.GetMesh;
        if (cardsPanel != null)
        {
            cardsPanel.SetActive(true);
        }
    }

    public void BackToSelectedSortButton()
    {
        openedOnCard = false;
        if (cardsPanel != null)
        {
            cardsPanel.SetActive(false);
        }
    }

    /// <summary>Sorts the mesh IDs of a pack category into the packs of a module.</summary>
    public void FillPackMeshes(EnuDesignType module, string category)
    {
        Dictionary<string, List<DataModelMesh>> packs;
        if (!packMeshes.TryGetValue(module, out packs))
        {
            packs = new Dictionary<string, List<DataModelMesh>>();
            packMeshes[module] = packs;
        }
        Dictionary<string, List<string>> ids = module == EnuDesignType.Voxel ? HandleSocialEvents.Instance.meshInVoxelCategoriesIds : HandleSocialEvents.Instance.meshInCategoriesIds;
        List<DataModelMesh> meshes = new List<DataModelMesh>();
        List<string> uids;
        if (ids != null && category != null && ids.TryGetValue(category, out uids))
        {
            foreach (string uid in uids)
            {
                DataModelMesh mesh = MeshManager.Instance.GetMeshData(uid);
                if (mesh != null && !meshes.Contains(mesh))
                {
                    meshes.Add(mesh);
                }
            }
        }
        if (category != null)
        {
            packs[category] = meshes;
        }
    }

    public void GenerateShapePacks(string sortButton)
    {
        _selectedSortButton = sortButton;
        packsLoading = false;
    }

    public void ResetInternalPacks()
    {
        packMeshes.Clear();
    }

    public void GetSmallShapePackImages()
    {
        StartCoroutine("GetSmallShapePackImagesCoroutine");
    }

    IEnumerator GetSmallShapePackImagesCoroutine()
    {
        yield return null;
    }

    public void SearchResultsReceived(List<DataModelMesh> meshes)
    {
        awaitingSearch = "";
        searchResults = meshes ?? new List<DataModelMesh>();
        if (searchLoadingIndicator != null)
        {
            searchLoadingIndicator.SetActive(false);
        }
    }

    /// <summary>One of the selected mesh's top designs (null clears the slot).</summary>
    public void SetTopDesign(int index, DesignInfo design, bool isPack)
    {
        if (topDesigns.Length < shapeInfoTopDesigns.Length)
        {
            System.Array.Resize(ref topDesigns, shapeInfoTopDesigns.Length);
        }
        if (index >= 0 && index < topDesigns.Length)
        {
            topDesigns[index] = design;
            if (shapeInfoTopDesigns[index] != null)
            {
                shapeInfoTopDesigns[index].SetActive(design != null);
            }
        }
    }

    /// <summary>The lucky dip gave a mesh: it is unlocked and shown on the card.</summary>
    public void AwardLuckyDip(DataModelMesh mesh)
    {
        if (mesh == null)
        {
            return;
        }
        mesh.unlocked = true;
        MeshManager.Instance.AddMeshData(mesh);
        displayCard.dataModelMesh = mesh;
        SelectedMeshId = mesh.uniqueID;
    }

    public void SwingSign()
    {
        if (outOfOrderSign != null)
        {
            outOfOrderSign.SetActive(true);
        }
    }

    /// <summary>Marks the mesh unlocked wherever the drawers show it.</summary>
    public void UnlockShapeInGrids(string meshUid, bool unlocked)
    {
        DataModelMesh mesh = MeshManager.Instance.GetMeshData(meshUid);
        if (mesh != null)
        {
            mesh.unlocked = unlocked;
        }
    }

    /// <summary>Takes the tile of a mesh out of a drawer grid.</summary>
    public void RemoveShapeFromGrid(UIGrid grid, string meshUid)
    {
        if (grid == null)
        {
            return;
        }
        foreach (Transform child in grid.transform.Cast<Transform>().ToList())
        {
            OnDragShape tile = child.GetComponent<OnDragShape>();
            if (tile != null && tile.GetMesh != null && tile.GetMesh.uniqueID == meshUid)
            {
                Destroy(child.gameObject);
            }
        }
        grid.repositionNow = true;
    }

    public void ImportStlButtonPressed()
    {
        StartCoroutine(MakerAssets.Instance.ShowFileInput(FileInputType.Stl));
    }
}
