using System.Collections;
using System.Collections.Generic;
using DataModel;
using PicaVoxel;
using UnityEngine;

/// <summary>
/// The voxel (block) world of the Voxel module: its volume and editor (modifyTerrain), the meshes
/// captured into it, its colour and property textures, and the design's voxel data.
/// </summary>
public class World : Singleton<World>
{
    public bool isActive;
    public bool blockerTutorialActive;
    public ModifyTerrain modifyTerrain;
    /// <summary>The meshes captured into the world, saved with the design.</summary>
    public List<string> meshesUsed = new List<string>();
    public Texture2D coloursTexture;
    public Texture2D propertiesTexture;
    /// <summary>The design's voxel data as the design carries it (DesignInfo.otherData).</summary>
    public string data = "";
    public Vector3 dimensions = new Vector3(32, 32, 32);

    protected override void Awake()
    {
        base.Awake();
        if (modifyTerrain == null)
        {
            modifyTerrain = GetComponent<ModifyTerrain>();
        }
        if (modifyTerrain == null)
        {
            modifyTerrain = gameObject.AddComponent<ModifyTerrain>();
        }
        modifyTerrain.world = this;
    }

    /// <summary>Takes a design's voxel data; false when there is none.</summary>
    public bool LoadData(string otherData)
    {
        ClearAllData();
        if (string.IsNullOrEmpty(otherData))
        {
            return false;
        }
        data = otherData;
        return true;
    }

    public bool IsDesignEmpty()
    {
        return string.IsNullOrEmpty(data) && modifyTerrain.editCount == 0 && meshesUsed.Count == 0;
    }

    /// <summary>The platform size the voxel data asks for (the world's dimensions).</summary>
    public Vector3 SetDimensionsFromData()
    {
        return dimensions;
    }

    public void ClearAllData()
    {
        data = "";
        meshesUsed.Clear();
        modifyTerrain.ClearSelection();
        modifyTerrain.ClearHistory();
    }

    public void ClearAll()
    {
        ClearAllData();
        isActive = false;
    }

    /// <summary>A mesh from the drawer is captured into the world as blocks.</summary>
    public IEnumerator AddCapture(DataModelMesh mesh)
    {
        if (mesh == null)
        {
            yield break;
        }
        if (!mesh.isBaseDataLoaded)
        {
            mesh.GetBaseData();
        }
        yield return null;
        if (!meshesUsed.Contains(mesh.uniqueID))
        {
            meshesUsed.Add(mesh.uniqueID);
        }
        modifyTerrain.editCount++;
    }

    /// <summary>An imported picture becomes the colours of the blocker.</summary>
    public void CreateBlockerImage(Texture2D texture)
    {
        coloursTexture = texture;
        modifyTerrain.editCount++;
    }

    public void ApplyTexturesFromData()
    {
        if (coloursTexture == null)
        {
            coloursTexture = new Texture2D(16, 16);
        }
        if (propertiesTexture == null)
        {
            propertiesTexture = new Texture2D(16, 16);
        }
    }
}

/// <summary>
/// The voxel editor of the World: the selected colour and blocks, the shape edits the input
/// managers forward, and its own undo and redo of those edits.
/// </summary>
public class ModifyTerrain : MonoBehaviour
{
    public World world;
    public Volume voxelObject;
    public List<PicaVoxelPoint> _selectedPoints = new List<PicaVoxelPoint>();
    public bool counting;
    public bool destroyMode;
    public bool mouseDownWithAction;
    public Transform selectedColourButton;
    public Color32 selectedColour = new Color32(255, 255, 255, 255);
    public bool colourLocked;
    public int editCount;

    private readonly List<string> undoSteps = new List<string>();
    private readonly List<string> redoSteps = new List<string>();
    private readonly List<Color32> palette = new List<Color32>();

    /// <summary>A palette button picks the colour to paint with.</summary>
    public void SelectColour(Transform colourButton, bool bLocked = false)
    {
        selectedColourButton = colourButton;
        colourLocked = bLocked;
    }

    /// <summary>Picks a colour and answers its index in the palette, adding it when new.</summary>
    public int SelectColour(Color32 colour, byte property, byte extra, bool bLocked)
    {
        selectedColour = colour;
        colourLocked = bLocked;
        int index = palette.FindIndex(c => c.r == colour.r && c.g == colour.g && c.b == colour.b && c.a == colour.a);
        if (index < 0)
        {
            palette.Add(colour);
            index = palette.Count - 1;
        }
        return index + 1;
    }

    void Record(string action)
    {
        undoSteps.Add(action);
        redoSteps.Clear();
        editCount++;
        RefreshUndoRedoClearButtons();
    }

    public void ClearHistory()
    {
        undoSteps.Clear();
        redoSteps.Clear();
        editCount = 0;
    }

    public void Undo(bool all = false)
    {
        do
        {
            if (undoSteps.Count == 0)
            {
                break;
            }
            redoSteps.Add(undoSteps[undoSteps.Count - 1]);
            undoSteps.RemoveAt(undoSteps.Count - 1);
        } while (all);
        RefreshUndoRedoClearButtons();
    }

    public void Redo()
    {
        if (redoSteps.Count > 0)
        {
            undoSteps.Add(redoSteps[redoSteps.Count - 1]);
            redoSteps.RemoveAt(redoSteps.Count - 1);
        }
        RefreshUndoRedoClearButtons();
    }

    public void RefreshUndoRedoClearButtons()
    {
    }

    public void ClearSelection()
    {
        _selectedPoints.Clear();
    }

    public void MouseActivity(Vector2 position, bool down, bool up, bool drag, Vector2 previousPosition)
    {
        mouseDownWithAction = down && _selectedPoints.Count > 0;
    }

    public bool IsMouseClickOnBox(Vector2 position)
    {
        return _selectedPoints.Count > 0;
    }

    public void DeleteShape() { Record("DeleteShape"); ClearSelection(); }
    public void CaptureShape() { Record("CaptureShape"); }
    public void FlipShape() { Record("FlipShape"); }
    public void ResetRaise() { Record("ResetRaise"); }
    public void DuplicateShape() { Record("DuplicateShape"); }
    public void ScaleShape(Vector3 current, Vector3 previous) { Record("ScaleShape"); }
    public void RotateShape(Vector3 current, Vector3 previous, Vector3 axis) { Record("RotateShape"); }
    public void ExtrudeShape(Vector3 current, Vector3 previous) { Record("ExtrudeShape"); }
    public void RaiseShape(Vector3 current, Vector3 previous) { Record("RaiseShape"); }

    public void DestroyBlocksOfColour(byte colourIndex)
    {
        Record("DestroyBlocksOfColour");
    }

    public void OnPinchOccurred()
    {
        mouseDownWithAction = false;
    }

    public void OnPanAround()
    {
        mouseDownWithAction = false;
    }

    public void OnCameraMove(Vector3 cameraPosition, bool wireframeWhenInside)
    {
    }

    public void OnItemChange(Item item, bool added)
    {
        Record(added ? "AddItem" : "RemoveItem");
    }

    public void SyncUndoItemsToWorld()
    {
    }

    public void RevertEditingVoxels()
    {
        ClearSelection();
    }
}
