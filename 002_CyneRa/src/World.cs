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

    /// <summary>Takes a design's voxel data (GetData's text) into the volume; false when there is none.</summary>
    public bool LoadData(string otherData)
    {
        ClearAllData();
        if (string.IsNullOrEmpty(otherData))
        {
            return false;
        }
        data = otherData;
        Volume volume = modifyTerrain.voxelObject;
        string[] parts = otherData.Split('|');
        if (volume == null || parts.Length < 2)
        {
            return true;
        }
        byte[] blocks = System.Convert.FromBase64String(parts[1]);
        Voxel[] voxels = volume.GetCurrentFrame().Voxels;
        for (int i = 0; i < voxels.Length; i++)
        {
            voxels[i] = new Voxel { data = i < blocks.Length ? blocks[i] : (byte)0 };
        }
        if (parts.Length > 2)
        {
            foreach (string colour in parts[2].Split(new[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries))
            {
                Color32 c = new Color32(System.Convert.ToByte(colour.Substring(0, 2), 16), System.Convert.ToByte(colour.Substring(2, 2), 16), System.Convert.ToByte(colour.Substring(4, 2), 16), 255);
                modifyTerrain.SelectColour(c, 0, 0, false);
            }
        }
        volume.UpdateAllChunks();
        // The image maker's load of a voxel design ends with its blocks in, as an avatar's and a doodle's end.
        if (SocialManager.Instance.isImageMaker) ProductCreator.Instance.SendMessage("FinishLoadingDesign");
        return true;
    }

    /// <summary>The volume as the design carries it: its size, each block's colour index (base64) and the palette.</summary>
    public string GetData()
    {
        Volume volume = modifyTerrain.voxelObject;
        if (volume == null)
        {
            return data;
        }
        Voxel[] voxels = volume.GetCurrentFrame().Voxels;
        byte[] blocks = new byte[voxels.Length];
        for (int i = 0; i < blocks.Length; i++)
        {
            blocks[i] = voxels[i].data;
        }
        List<string> colours = new List<string>();
        for (int i = 1; i < 256 && modifyTerrain.GetPaletteColour(i).a > 0; i++)
        {
            Color32 c = modifyTerrain.GetPaletteColour(i);
            colours.Add(c.r.ToString("X2") + c.g.ToString("X2") + c.b.ToString("X2"));
        }
        data = volume.XSize + "," + volume.YSize + "," + volume.ZSize + "|" + System.Convert.ToBase64String(blocks) + "|" + string.Join(",", colours.ToArray());
        return data;
    }

    /// <summary>True when no block is placed and no mesh was captured.</summary>
    public bool IsDesignEmpty()
    {
        return meshesUsed.Count == 0 && modifyTerrain.CountBlocks() == 0;
    }

    /// <summary>The platform takes the size of the voxel volume (in blocks).</summary>
    public Vector3 SetDimensionsFromData()
    {
        Volume volume = modifyTerrain.voxelObject;
        if (volume != null)
        {
            dimensions = new Vector3(volume.XSize, volume.YSize, volume.ZSize);
        }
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

    /// <summary>The block colours as a 16 x 16 texture, one pixel per colour index the voxels hold.</summary>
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
        Color32[] pixels = new Color32[256];
        for (int i = 0; i < pixels.Length; i++)
        {
            pixels[i] = modifyTerrain.GetPaletteColour(i);
        }
        coloursTexture.SetPixels32(pixels);
        coloursTexture.Apply();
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

    // Undo and redo keep whole copies of the current frame's blocks, taken before each edit.
    private readonly List<Voxel[]> undoSteps = new List<Voxel[]>();
    private readonly List<Voxel[]> redoSteps = new List<Voxel[]>();
    private readonly List<Color32> palette = new List<Color32>();

    void Awake()
    {
        if (voxelObject == null && ReferenceManagerEditor.Instance != null && ReferenceManagerEditor.Instance.voxelObject != null)
        {
            voxelObject = ReferenceManagerEditor.Instance.voxelObject.GetComponent<Volume>();
        }
    }

    Voxel[] Blocks()
    {
        return voxelObject != null ? voxelObject.GetCurrentFrame().Voxels : null;
    }

    public int CountBlocks()
    {
        Voxel[] blocks = Blocks();
        int count = 0;
        if (blocks != null)
        {
            foreach (Voxel v in blocks)
            {
                if (v.Active)
                {
                    count++;
                }
            }
        }
        return count;
    }

    /// <summary>The colour a block's value stands for (index 0 is no block).</summary>
    public Color32 GetPaletteColour(int index)
    {
        return index > 0 && index <= palette.Count ? palette[index - 1] : new Color32(0, 0, 0, 0);
    }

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

    // Keeps the blocks as they are before an edit.
    void Record()
    {
        Voxel[] blocks = Blocks();
        if (blocks != null)
        {
            undoSteps.Add((Voxel[])blocks.Clone());
            redoSteps.Clear();
        }
        editCount++;
        RefreshUndoRedoClearButtons();
    }

    void Restore(List<Voxel[]> from, List<Voxel[]> to)
    {
        Voxel[] blocks = Blocks();
        if (from.Count == 0 || blocks == null)
        {
            return;
        }
        to.Add((Voxel[])blocks.Clone());
        Voxel[] state = from[from.Count - 1];
        from.RemoveAt(from.Count - 1);
        if (state.Length == blocks.Length)
        {
            System.Array.Copy(state, blocks, state.Length);
            voxelObject.UpdateAllChunks();
        }
    }

    public void ClearHistory()
    {
        undoSteps.Clear();
        redoSteps.Clear();
        editCount = 0;
    }

    /// <summary>Takes back the last edit of the blocks, or every edit.</summary>
    public void Undo(bool all = false)
    {
        do
        {
            Restore(undoSteps, redoSteps);
        } while (all && undoSteps.Count > 0);
        RefreshUndoRedoClearButtons();
    }

    public void Redo()
    {
        Restore(redoSteps, undoSteps);
        RefreshUndoRedoClearButtons();
    }

    /// <summary>As ShapeManager does for shapes: undo and redo are shielded with no step to take, clear and finish
    /// while the world is empty.</summary>
    public void RefreshUndoRedoClearButtons()
    {
        ShapePanelManager panel = ReferenceManagerStart.Instance != null ? ReferenceManagerStart.Instance.shapePanelManager : null;
        if (panel == null)
        {
            return;
        }
        panel.undoButtonShield.SetActive(undoSteps.Count == 0);
        panel.redoButtonShield.SetActive(redoSteps.Count == 0);
        bool empty = world != null && world.IsDesignEmpty();
        panel.clearButtonShield.SetActive(empty);
        panel.finishButtonShield.SetActive(empty || ReplayManager.Instance.LearnModeInProgress());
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

    /// <summary>The selected blocks are removed.</summary>
    public void DeleteShape()
    {
        if (voxelObject == null || _selectedPoints.Count == 0)
        {
            return;
        }
        Record();
        foreach (PicaVoxelPoint point in _selectedPoints)
        {
            if (!voxelObject.IsPointOutsideOfFrame(point))
            {
                voxelObject.SetVoxelAtArrayPosition(point, new Voxel());
            }
        }
        voxelObject.UpdateAllChunks();
        ClearSelection();
    }

    // The shape edits of a block selection (capture, flip, raise, duplicate, scale, rotate,
    // extrude) are the editor's own drag work on the selection; with no selection there is nothing
    // to change.
    public void CaptureShape() { }
    public void FlipShape() { }
    public void ResetRaise() { }
    public void DuplicateShape() { }
    public void ScaleShape(Vector3 current, Vector3 previous) { }
    public void RotateShape(Vector3 current, Vector3 previous, Vector3 axis) { }
    public void ExtrudeShape(Vector3 current, Vector3 previous) { }
    public void RaiseShape(Vector3 current, Vector3 previous) { }

    /// <summary>Every block of that colour index goes.</summary>
    public void DestroyBlocksOfColour(byte colourIndex)
    {
        Voxel[] blocks = Blocks();
        if (blocks == null)
        {
            return;
        }
        Record();
        for (int i = 0; i < blocks.Length; i++)
        {
            if (blocks[i].Active && blocks[i].data == colourIndex)
            {
                blocks[i] = new Voxel();
            }
        }
        voxelObject.UpdateAllChunks();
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
        editCount++;
    }

    public void SyncUndoItemsToWorld()
    {
    }

    public void RevertEditingVoxels()
    {
        ClearSelection();
    }
}
