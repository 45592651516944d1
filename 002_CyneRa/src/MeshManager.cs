using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DataModel;
using UnityEngine;

/// <summary>
/// Holds the mesh records (DataModelMesh) by their unique ID: the default meshes from the
/// resources, the local meshes of the user's mesh folder and the ones the server sends. It turns a
/// record's vertices and triangles into the engine's Mesh for the shapes that show it.
/// </summary>
public class MeshManager : MonoBehaviour
{
    public static MeshManager Instance;

    public Dictionary<string, DataModelMesh> Meshes = new Dictionary<string, DataModelMesh>();
    public List<DataModelMesh> defaultMeshes = new List<DataModelMesh>();
    public List<string> initialHeroMeshUids = new List<string>();
    /// <summary>The metadata MakerAssets.LoadLocalMeshes read from the user's mesh folder.</summary>
    public List<DataModelMesh> localMeshList = new List<DataModelMesh>();

    void Awake()
    {
        Instance = this;
    }

    public DataModelMesh GetMeshData(string uid)
    {
        DataModelMesh mesh;
        if (uid != null && Meshes.TryGetValue(uid, out mesh))
        {
            return mesh;
        }
        return null;
    }

    /// <summary>Adds the record, or replaces the one with the same unique ID.</summary>
    public void AddMeshData(DataModelMesh mesh)
    {
        if (mesh == null || mesh.uniqueID == null)
        {
            return;
        }
        Meshes[mesh.uniqueID] = mesh;
    }

    public void RemoveMesh(string uid)
    {
        if (uid != null)
        {
            Meshes.Remove(uid);
        }
    }

    /// <summary>Frees the geometry of the meshes that can be read again from their file.</summary>
    public void ClearMeshData()
    {
        foreach (DataModelMesh mesh in Meshes.Values)
        {
            if (mesh.isBaseDataLoaded && IsMeshFileAvailable(mesh.uniqueID))
            {
                mesh.vertices = null;
                mesh.triangles = null;
                mesh.uv = null;
                mesh.normals = null;
                mesh.isBaseDataLoaded = false;
            }
        }
    }

    /// <summary>Forgets every mesh but the default ones, as on logging out.</summary>
    public void ClearMeshes()
    {
        RemoveNonDefaultMeshes();
        localMeshList.Clear();
    }

    /// <summary>Keeps only the default meshes, as after loading them or when the user changes.</summary>
    public void RemoveNonDefaultMeshes()
    {
        Meshes.Clear();
        foreach (DataModelMesh mesh in defaultMeshes)
        {
            AddMeshData(mesh);
            // The bundled shapes are the basic shapes, the drawer's basic category ("_44").
            if (mesh.meshType == MeshType.Shape && HandleSocialEvents.Instance != null && !HandleSocialEvents.Instance.BasicShapeIds.Contains(mesh.uniqueID))
            {
                HandleSocialEvents.Instance.BasicShapeIds.Add(mesh.uniqueID);
            }
        }
    }

    /// <summary>
    /// Reads the metadata of the user's local meshes (through MakerAssets), adds the ones not
    /// known yet, and tells MakerAssets that the local meshes are loaded.
    /// </summary>
    public IEnumerator LoadLocalMeshes()
    {
        localMeshList.Clear();
        yield return MakerAssets.Instance.LoadLocalMeshes();
        foreach (DataModelMesh mesh in localMeshList)
        {
            if (!string.IsNullOrEmpty(mesh.uniqueID) && !Meshes.ContainsKey(mesh.uniqueID))
            {
                Meshes.Add(mesh.uniqueID, mesh);
            }
        }
        localMeshList.Clear();
        MakerAssets.Instance.isLoadingLocalMeshes = false;
    }

    /// <summary>True when the mesh's geometry file is in the user's mesh folder.</summary>
    public bool IsMeshFileAvailable(string uid)
    {
        return !string.IsNullOrEmpty(uid) && !string.IsNullOrEmpty(MakerAssets.PATH_MESHES) && File.Exists(MakerAssets.PATH_MESHES + uid + ".msh");
    }

    public DataModelMesh GetMeshDataWithDesignUid(string designUid)
    {
        if (string.IsNullOrEmpty(designUid))
        {
            return null;
        }
        foreach (DataModelMesh mesh in Meshes.Values)
        {
            if (mesh.designUid == designUid)
            {
                return mesh;
            }
        }
        return null;
    }

    /// <summary>Drops the meshes made from a design, as when the design is deleted.</summary>
    public void RemoveDesignRelatedMesh(string designUid)
    {
        if (string.IsNullOrEmpty(designUid))
        {
            return;
        }
        foreach (string uid in Meshes.Where(kv => kv.Value.designUid == designUid).Select(kv => kv.Key).ToList())
        {
            Meshes.Remove(uid);
        }
    }

    public List<string> GetMeshIdsByType(MeshType meshType)
    {
        return Meshes.Values.Where(m => m.meshType == meshType).Select(m => m.uniqueID).ToList();
    }

    public List<DataModelMesh> GetHeroMeshesForSlot(MeshType meshType)
    {
        return Meshes.Values.Where(m => m.meshType == meshType).ToList();
    }

    /// <summary>The meshes of a type that the user made and the server has not taken yet.</summary>
    public List<DataModelMesh> GetWaitingForResponseMeshesOfType(MeshType meshType)
    {
        return Meshes.Values.Where(m => m.meshType == meshType && !m.isOnServer && !defaultMeshes.Contains(m)).ToList();
    }

    /// <summary>How many of the user's own meshes are still to be uploaded.</summary>
    public int GetNumMeshesNotOnServer()
    {
        return Meshes.Values.Count(m => !m.isOnServer && !defaultMeshes.Contains(m));
    }

    /// <summary>
    /// Compares the server's hash of the user's meshes with the local ones; when they differ the
    /// server is asked which meshes to sync (GetMeshesToSync, answered to HandleSocialEvents).
    /// </summary>
    public void CheckMeshSyncRequired(string serverHash, bool requestSync)
    {
        int userId = SocialManager.Instance.m_nUserID;
        List<string> owned = Meshes.Values.Where(m => m.ownerID == userId && !defaultMeshes.Contains(m))
            .Select(m => m.uniqueID).OrderBy(uid => uid, StringComparer.Ordinal).ToList();
        string ownedIds = string.Join(",", owned.ToArray());
        string localHash = SocialManager.Instance.GetMd5Hash(ownedIds);
        if (requestSync && !string.Equals(localHash, serverHash, StringComparison.OrdinalIgnoreCase))
        {
            SocialManager.Instance.GetMeshesToSync(ownedIds);
        }
    }

    /// <summary>A new mesh record of the user, registered here.</summary>
    public DataModelMesh CreateDataModelMesh(MeshType meshType, string title = "", string designUid = "")
    {
        DataModelMesh mesh = new DataModelMesh();
        mesh.uniqueID = Guid.NewGuid().ToString();
        mesh.meshType = meshType;
        mesh.meshName = title;
        mesh.designUid = designUid;
        mesh.isOnServer = false;
        mesh.newShape = true;
        if (SocialManager.Instance != null)
        {
            mesh.ownerID = SocialManager.Instance.m_nUserID;
            mesh.ownerName = SocialManager.Instance.m_sUsername;
        }
        AddMeshData(mesh);
        return mesh;
    }

    /// <summary>The engine mesh of a record: its vertices, triangles, uv and normals.</summary>
    public Mesh GetMesh(DataModelMesh meshData)
    {
        Mesh mesh = new Mesh();
        if (meshData == null)
        {
            return mesh;
        }
        if (!meshData.isBaseDataLoaded && meshData.vertices == null)
        {
            meshData.GetBaseData();
        }
        mesh.name = meshData.meshName;
        if (meshData.vertices != null)
        {
            mesh.vertices = meshData.vertices;
            if (meshData.uv != null && meshData.uv.Length == meshData.vertices.Length)
            {
                mesh.uv = meshData.uv;
            }
            if (meshData.triangles != null)
            {
                mesh.triangles = meshData.triangles;
            }
            if (meshData.normals != null && meshData.normals.Length == meshData.vertices.Length)
            {
                mesh.normals = meshData.normals;
            }
            else
            {
                mesh.RecalculateNormals();
            }
            mesh.RecalculateBounds();
        }
        return mesh;
    }

    /// <summary>
    /// Builds the engine mesh of a record and puts it in the shape's MeshFilter, where the shape
    /// reads it back. (generateZOffset only matters to drawing, which the engine stand-in doesn't do.)
    /// </summary>
    public Mesh GenerateMesh(GameObject shape, DataModelMesh meshData, bool generateZOffset)
    {
        Mesh mesh = GetMesh(meshData);
        if (shape != null)
        {
            MeshFilter filter = shape.GetComponent<MeshFilter>();
            if (filter == null)
            {
                filter = shape.AddComponent<MeshFilter>();
            }
            filter.sharedMesh = mesh;
        }
        return mesh;
    }
}
