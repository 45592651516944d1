using DataModel;
using UnityEngine;

/// <summary>
/// The last step of drawing a shape: the drawn mesh is shown in the capture panel, under its own
/// camera, and capturing it saves the mesh, puts it in the drawer's "_drawn" category and adds it to the design
/// (blocks captured in a voxel design go to the voxel drawer alone).
/// </summary>
public class ShapeCapture : MonoBehaviour
{
    public static ShapeCapture Instance;

    public GameObject rootPanel;
    public Camera CurrentCamera;
    public Material materialMeshOutline;
    public Material materialMeshShadow;

    public DataModelMesh CurrentMesh { get; private set; }
    public EnuDesignType CurrentDesignType { get; private set; }

    void Awake()
    {
        Instance = this;
    }

    public void OpenCaptureProcess(EnuDesignType designType, DataModelMesh mesh)
    {
        if (mesh == null)
        {
            return;
        }
        CurrentMesh = mesh;
        CurrentDesignType = designType;
        if (rootPanel != null)
        {
            rootPanel.SetActive(true);
        }
    }

    /// <summary>
    /// Keeps the drawn shape: saved, in the drawer and on the canvas. Blocks captured in a voxel design go into the
    /// voxel drawer, in their category, and the design keeps only its blocks.
    /// </summary>
    public void Capture()
    {
        DataModelMesh mesh = CurrentMesh;
        if (mesh == null)
        {
            return;
        }
        bool voxel = CurrentDesignType == EnuDesignType.Voxel;
        MeshManager.Instance.AddMeshData(mesh);
        mesh.isInDrawer = !voxel;
        mesh.isInVoxelDrawer = voxel;
        mesh.unlocked = true;
        if (!voxel)
        {
            // A drawn shape is kept in the drawer's "_drawn" category, as an import is kept in "_imported"
            // (MeshImporter): its tag goes to the server with the mesh.
            mesh.category = "_drawn";
            mesh.tagDatas.Add(new DataModelTag { text = "_drawn", userID = SocialManager.Instance.m_nUserID, languageCode = SmartLocalization.LanguageManager.Instance.CurrentlyLoadedCulture.languageCode });
            if (HandleSocialEvents.Instance.meshInCategoriesIds.ContainsKey("_drawn"))
            {
                HandleSocialEvents.Instance.meshInCategoriesIds["_drawn"].Insert(0, mesh.uniqueID);
            }
        }
        mesh.Save(includeMeshSerializeData: true, includeMeshMetadata: true, includeUsefulData: false, isOnServerRighNow: false);
        if (!voxel)
        {
            // Sent at once, in the drawer (as an import is when kept), so the server's "_drawn" lists it before the design's save.
            HandleSocialEvents.Instance.AddMesh(mesh);
        }
        if (PopulateAssets.Instance != null)
        {
            PopulateAssets.Instance.AddNewShape(mesh.uniqueID, mesh.category);
        }
        Close();
        if (!voxel)
        {
            ShapeManager.Instance.AddAndSelectShape(Vector3.zero, mesh.uniqueID);
        }
    }

    /// <summary>Closes the panel; without keeping, the drawn mesh is dropped.</summary>
    public void Cancel(bool discardMesh = true)
    {
        if (discardMesh && CurrentMesh != null && !CurrentMesh.isOnServer)
        {
            MeshManager.Instance.RemoveMesh(CurrentMesh.uniqueID);
        }
        Close();
    }

    void Close()
    {
        CurrentMesh = null;
        if (rootPanel != null)
        {
            rootPanel.SetActive(false);
        }
    }
}
