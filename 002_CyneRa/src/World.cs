using System.Collections;
using System.Collections.Generic;
using System.Linq;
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
            // A design with no data yet starts at the size last typed in a voxel design (DesignManager.BackgroundAndPlatform.cs:300-304), else at the
            // volume's starting 32, and the platform and its size inputs show it.
            if (modifyTerrain.voxelObject != null) DesignManager.Instance.SetPlatformSize(PlayerPrefs.GetInt("BlockerEditingSizeY", 32), PlayerPrefs.GetInt("BlockerEditingSizeX", 32), PlayerPrefs.GetInt("BlockerEditingSizeZ", 32), EnuDesignType.Voxel, false, true);
            return false;
        }
        data = otherData;
        Volume volume = modifyTerrain.voxelObject;
        string[] parts = otherData.Split('|');
        if (volume == null || parts.Length < 2)
        {
            return true;
        }
        // The volume takes the design's own size (GetData's "X,Y,Z") before its blocks, as the platform's size change does, and
        // the platform and its size inputs show it (SetPlatformSize's load: height first, no voxel frame update).
        string[] size = parts[0].Split(',');
        volume.ChangeCurrentFrameSize(int.Parse(size[0]), int.Parse(size[1]), int.Parse(size[2]), true);
        DesignManager.Instance.SetPlatformSize(volume.YSize, volume.XSize, volume.ZSize, EnuDesignType.Voxel, true);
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

    /// <summary>The design's voxel data goes, with its blocks, selection and history (a design is closed or loaded).</summary>
    public void ClearAllData()
    {
        data = "";
        meshesUsed.Clear();
        modifyTerrain.ClearSelection();
        modifyTerrain.ClearHistory();
        modifyTerrain.ClearBlocks(false);
    }

    /// <summary>The clear button: every block goes, as one step that undo takes back.</summary>
    public void ClearAll()
    {
        meshesUsed.Clear();
        modifyTerrain.ClearSelection();
        modifyTerrain.ClearBlocks(true);
    }

    /// <summary>A mesh from the drawer is captured into the world as blocks, in the selected colour, as one undo step.</summary>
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
        modifyTerrain.AddMeshBlocks(mesh.vertices, mesh.triangles);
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

    /// <summary>A palette button picks the colour to paint with: its swatch's.</summary>
    public void SelectColour(Transform colourButton, bool bLocked = false)
    {
        selectedColourButton = colourButton;
        colourLocked = bLocked;
        Renderer swatch = colourButton != null ? colourButton.GetComponent<Renderer>() : null;
        if (swatch != null)
        {
            selectedColour = swatch.sharedMaterial.color;
        }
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

    // Keeps the blocks as they are before an edit (or as taken before it), and marks the design changed (so leaving the editor and the autosave save it).
    // An edit whose blocks were taken before it and that changed none (copies that all fall outside the volume) is no undo step.
    void Record(Voxel[] before = null)
    {
        if (before != null && before.Select(v => v.data).SequenceEqual(Blocks().Select(v => v.data)))
        {
            return;
        }
        Voxel[] blocks = before ?? (Voxel[])Blocks()?.Clone();
        if (blocks != null)
        {
            undoSteps.Add(blocks);
            redoSteps.Clear();
        }
        editCount++;
        ShapeManager.Instance.GetDesign().lastChange = System.DateTime.Now.Ticks;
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
            // The selection keeps only the blocks that are still there; with none left, its controls go.
            if (_selectedPoints.RemoveAll(p => !voxelObject.GetVoxelAtArrayPosition(p).Value.Active) > 0 && _selectedPoints.Count == 0)
            {
                ShapeManager.Instance.HideManipulationControls();
            }
        }
        ShapeManager.Instance.GetDesign().lastChange = System.DateTime.Now.Ticks;
    }

    /// <summary>Empties the volume; with record, as an undo step.</summary>
    public void ClearBlocks(bool record)
    {
        Voxel[] blocks = Blocks();
        if (blocks == null)
        {
            return;
        }
        if (record)
        {
            Record();
        }
        System.Array.Clear(blocks, 0, blocks.Length);
        voxelObject.UpdateAllChunks();
        if (record)
        {
            RefreshUndoRedoClearButtons();
        }
    }

    public void ClearHistory()
    {
        undoSteps.Clear();
        redoSteps.Clear();
        editCount = 0;
    }

    /// <summary>Takes back the last edit of the blocks: one step, as the shape canvas's Undo(animate) takes one (the
    /// blocks are not animated).</summary>
    public void Undo(bool animate = false)
    {
        Restore(undoSteps, redoSteps);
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

    // The blocks of the stroke that the mouse is drawing (placed, or removed in destroy mode).
    private readonly List<PicaVoxelPoint> stroke = new List<PicaVoxelPoint>();
    // Where the stroke's last step stood on the screen: the press, until a drag step or the release goes on from it.
    private Vector2 strokeAt;
    // The part block (or quarter) that a control's drag has not yet made (the scale's: the blocks its whole drag has moved), dropped at
    // each press (DesktopInputManager.OnMouse1Down), as is the selection that the scale's drag found at its start (its blocks and box,
    // and the press).
    public float raiseLeft;
    public Dictionary<PicaVoxelPoint, Voxel> scaleFrom;
    PicaVoxelPoint scaleMin, scaleMax;
    Vector3 scalePress;

    /// <summary>Follows the editor camera's ray through the screen position across the volume: the first block it
    /// meets (that the stroke did not make), and the empty cell before it, or the last cell it crosses when it meets none.</summary>
    bool CellAt(Vector2 position, out PicaVoxelPoint block, out PicaVoxelPoint empty)
    {
        block = empty = new PicaVoxelPoint(-1, -1, -1);
        Camera camera = ReferenceManagerSplash.Instance != null ? ReferenceManagerSplash.Instance.editorShapesCamera : null;
        if (voxelObject == null || camera == null)
        {
            return false;
        }
        Ray ray = camera.ScreenPointToRay(position);
        Vector3 origin = voxelObject.transform.position;
        Bounds box = new Bounds();
        box.SetMinMax(origin, origin + new Vector3(voxelObject.XSize, voxelObject.YSize, voxelObject.ZSize) * voxelObject.VoxelSize);
        float distance;
        if (!box.IntersectRay(ray, out distance))
        {
            return false;
        }
        float step = voxelObject.VoxelSize / 8f;
        bool inside = false;
        for (float d = Mathf.Max(distance, 0f); ; d += step)
        {
            PicaVoxelPoint cell = voxelObject.GetVoxelArrayPosition(ray.GetPoint(d));
            if (voxelObject.IsPointOutsideOfFrame(cell))
            {
                if (inside)
                {
                    return true;
                }
                if (d > distance + box.size.magnitude)
                {
                    return false;
                }
                continue;
            }
            inside = true;
            Voxel? voxel = voxelObject.GetVoxelAtArrayPosition(cell);
            if (voxel.HasValue && voxel.Value.Active && !stroke.Contains(cell))
            {
                block = cell;
                return true;
            }
            empty = cell;
        }
    }

    // A stroke's step: a block of the block size's edge (ReferenceManagerStart.blockSize) of the selected colour, from the
    // empty cell back towards the camera, or taken away from the block met on along the ray; what falls outside the frame is left out.
    void Paint(Vector2 position)
    {
        PicaVoxelPoint block, empty;
        if (!CellAt(position, out block, out empty))
        {
            return;
        }
        PicaVoxelPoint cell = destroyMode ? block : empty;
        if (voxelObject.IsPointOutsideOfFrame(cell) || stroke.Contains(cell))
        {
            return;
        }
        byte colour = destroyMode ? (byte)0 : (byte)SelectColour(selectedColour, 0, 0, colourLocked);
        int size = ReferenceManagerStart.Instance.blockSize;
        Vector3 along = ReferenceManagerSplash.Instance.editorShapesCamera.ScreenPointToRay(position).direction * (destroyMode ? 1f : -1f);
        for (int x = 0; x < size; x++)
        {
            for (int y = 0; y < size; y++)
            {
                for (int z = 0; z < size; z++)
                {
                    PicaVoxelPoint at = new PicaVoxelPoint(cell.X + (along.x < 0 ? -x : x), cell.Y + (along.y < 0 ? -y : y), cell.Z + (along.z < 0 ? -z : z));
                    if (!voxelObject.IsPointOutsideOfFrame(at) && !stroke.Contains(at))
                    {
                        voxelObject.SetVoxelAtArrayPosition(at, new Voxel { data = colour });
                        stroke.Add(at);
                    }
                }
            }
        }
        voxelObject.UpdateAllChunks();
    }

    // The stroke goes on from its last step to position a pixel at a time, so that it lays each cell that the mouse passed over
    // (at any speed, and from the press through the drag's tap threshold, DesktopInputManager.MAX_DRAG_THRESHOLD_FOR_TAP).
    void PaintAlong(Vector2 position)
    {
        int steps = Mathf.CeilToInt(Vector2.Distance(strokeAt, position));
        for (int i = 1; i <= steps; i++)
        {
            Paint(Vector2.Lerp(strokeAt, position, i / (float)steps));
        }
        strokeAt = position;
    }

    /// <summary>The mouse on the voxel world: a press starts a stroke (as an undo step) and the drag and the release go on with it along the mouse's way, in
    /// destroy mode only on a block that it meets, else only off the selection (a press on it is left to the camera,
    /// DesktopInputManager.cs:1334-1340); the release selects the stroke's blocks, or, with no stroke, the block under the mouse unless one of the selection's controls acted on the press or its tap (ShapeManager.currentShapeAction other than none or the camera's, or uiActionMade, as the menu control's tap sets it: the selection is kept; a stroke that leaves none selected hides the selection's controls; a release off the world, as in the 3D shape editor after a voxel design, leaves the editor's controls). While a game is edited,
    /// a press with one of its items picked places the item on the block under the mouse, and in a game kit a press on a
    /// placed item starts no stroke and its release selects the item (its script editor opens).</summary>
    public void MouseActivity(Vector2 position, bool down, bool up, bool drag, Vector2 previousPosition)
    {
        PicaVoxelPoint block, empty;
        MakerGame game = GameMaker.Instance != null && GameMaker.Instance.gameState == GameState.Editing ? GameMaker.Instance.activeGame : null;
        if (down && game != null && game.GetPlacingItemType() >= 0)
        {
            stroke.Clear();
            mouseDownWithAction = false;
            if (CellAt(position, out block, out empty) && !voxelObject.IsPointOutsideOfFrame(block))
            {
                game.PlaceItem(voxelObject.GetVoxelAtArrayPosition(block).Value, voxelObject.GetVoxelWorldPosition(block.X, block.Y, block.Z), block, (ItemType)game.GetPlacingItemType(), false);
            }
            return;
        }
        if (up && !mouseDownWithAction && game is GameKit && CellAt(position, out block, out empty) && game.GetItemObjectAtPoint(block) != null)
        {
            ((GameKit)game).SelectItemObject(game.GetItemObjectAtPoint(block), block);
            return;
        }
        if (down)
        {
            stroke.Clear();
            mouseDownWithAction = CellAt(position, out block, out empty) && !(game is GameKit && game.GetItemObjectAtPoint(block) != null) && (destroyMode ? !voxelObject.IsPointOutsideOfFrame(block) : !IsMouseClickOnBox(position));
            strokeAt = position;
            if (mouseDownWithAction)
            {
                Record();
                Paint(position);
            }
        }
        else if (drag && mouseDownWithAction)
        {
            PaintAlong(position);
        }
        else if (up)
        {
            bool stroked = mouseDownWithAction;
            ShapeManager.ShapeActionType action = ShapeManager.Instance.currentShapeAction;
            if (mouseDownWithAction)
            {
                PaintAlong(position);
                _selectedPoints = destroyMode ? new List<PicaVoxelPoint>() : new List<PicaVoxelPoint>(stroke);
            }
            else if ((action == ShapeManager.ShapeActionType.None || action >= ShapeManager.ShapeActionType.CameraOrbit && action <= ShapeManager.ShapeActionType.CameraZoom) && !ShapeManager.Instance.uiActionMade && CellAt(position, out block, out empty) && !voxelObject.IsPointOutsideOfFrame(block))
            {
                _selectedPoints = new List<PicaVoxelPoint> { block };
            }
            mouseDownWithAction = false;
            stroke.Clear();
            RefreshUndoRedoClearButtons();
            if (_selectedPoints.Count > 0)
            {
                PicaVoxelPoint min, max;
                SelectionBox(out min, out max);
                ShapeManager.Instance.CreateVoxelManipulationControls(new PicaVoxelBox(min, max), Vector3.zero);
            }
            else if (stroked)
            {
                ShapeManager.Instance.HideManipulationControls();
            }
        }
    }

    /// <summary>True when the block under the mouse is one of the selected blocks.</summary>
    public bool IsMouseClickOnBox(Vector2 position)
    {
        PicaVoxelPoint block, empty;
        return _selectedPoints.Count > 0 && CellAt(position, out block, out empty) && _selectedPoints.Contains(block);
    }

    // The selected blocks move to where map puts each one (an undo step when a block changes), unless one would leave the
    // volume or land on a block that is not selected; with keep, they stay and the copies join them (those outside left out).
    void MoveSelection(System.Func<PicaVoxelPoint, PicaVoxelPoint> map, bool keep = false)
    {
        if (voxelObject == null || _selectedPoints.Count == 0 || !keep && _selectedPoints.Exists(p => voxelObject.IsPointOutsideOfFrame(map(p)) || Taken(map(p))))
        {
            return;
        }
        Voxel[] before = (Voxel[])Blocks().Clone();
        List<Voxel> moved = new List<Voxel>();
        foreach (PicaVoxelPoint point in _selectedPoints)
        {
            moved.Add(voxelObject.GetVoxelAtArrayPosition(point) ?? new Voxel());
            if (!keep)
            {
                voxelObject.SetVoxelAtArrayPosition(point, new Voxel());
            }
        }
        List<PicaVoxelPoint> selection = new List<PicaVoxelPoint>();
        for (int i = 0; i < moved.Count; i++)
        {
            PicaVoxelPoint to = map(_selectedPoints[i]);
            if (!voxelObject.IsPointOutsideOfFrame(to))
            {
                voxelObject.SetVoxelAtArrayPosition(to, moved[i]);
                selection.Add(to);
            }
        }
        _selectedPoints = selection;
        voxelObject.UpdateAllChunks();
        Record(before);
    }

    // The selection's smallest and largest cell.
    void SelectionBox(out PicaVoxelPoint min, out PicaVoxelPoint max)
    {
        min = new PicaVoxelPoint(int.MaxValue, int.MaxValue, int.MaxValue);
        max = new PicaVoxelPoint(int.MinValue, int.MinValue, int.MinValue);
        foreach (PicaVoxelPoint p in _selectedPoints)
        {
            min = new PicaVoxelPoint(Mathf.Min(min.X, p.X), Mathf.Min(min.Y, p.Y), Mathf.Min(min.Z, p.Z));
            max = new PicaVoxelPoint(Mathf.Max(max.X, p.X), Mathf.Max(max.Y, p.Y), Mathf.Max(max.Z, p.Z));
        }
    }

    // The selected blocks become a drawn shape, as the shape drawer's capture takes one: a mesh of their outer faces
    // (each block side with no selected block beside it), shown in the capture panel; a voxel mesh of the user's own ("_mine").
    public void CaptureShape()
    {
        if (_selectedPoints.Count == 0)
        {
            return;
        }
        List<Vector3> vertices = new List<Vector3>();
        List<int> triangles = new List<int>();
        Vector3[] sides = { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };
        foreach (PicaVoxelPoint p in _selectedPoints)
        {
            foreach (Vector3 n in sides)
            {
                if (_selectedPoints.Contains(new PicaVoxelPoint(p.X + (int)n.x, p.Y + (int)n.y, p.Z + (int)n.z)))
                {
                    continue;
                }
                Vector3 centre = new Vector3(p.X, p.Y, p.Z) + n * 0.5f, u = n.x != 0 ? Vector3.up : Vector3.right, v = Vector3.Cross(n, u);
                int start = vertices.Count;
                vertices.AddRange(new[] { centre - (u + v) * 0.5f, centre + (u - v) * 0.5f, centre + (u + v) * 0.5f, centre - (u - v) * 0.5f });
                triangles.AddRange(new[] { start, start + 1, start + 2, start, start + 2, start + 3 });
            }
        }
        DataModelMesh mesh = new DataModelMesh { uniqueID = SocialManager.Instance.GenerateGUID(), meshName = "Shape", meshType = MeshType.Voxel, category = "_mine", isOnServer = false, isBaseDataLoaded = true,
            modificationDate = System.DateTime.Now, ownerID = SocialManager.Instance.m_nUserID, vertices = vertices.ToArray(), triangles = triangles.ToArray(), uv = new Vector2[vertices.Count] };
        MeshManager.Instance.AddMeshData(mesh);
        ShapeCapture.Instance.OpenCaptureProcess(EnuDesignType.Voxel, mesh);
    }

    /// <summary>A mesh's blocks are put in the selected colour, as one undo step: the block behind each face (its centre
    /// less half its normal), as a captured shape's faces are the outer sides of its blocks.</summary>
    public void AddMeshBlocks(Vector3[] vertices, int[] triangles)
    {
        if (voxelObject == null || vertices == null || triangles == null)
        {
            return;
        }
        Record();
        byte colour = (byte)SelectColour(selectedColour, 0, 0, colourLocked);
        for (int i = 0; i + 2 < triangles.Length; i += 3)
        {
            Vector3 a = vertices[triangles[i]], b = vertices[triangles[i + 1]], c = vertices[triangles[i + 2]];
            Vector3 block = (a + b + c) / 3f - Vector3.Cross(b - a, c - a).normalized * 0.5f;
            PicaVoxelPoint point = new PicaVoxelPoint(Mathf.RoundToInt(block.x), Mathf.RoundToInt(block.y), Mathf.RoundToInt(block.z));
            if (!voxelObject.IsPointOutsideOfFrame(point))
            {
                voxelObject.SetVoxelAtArrayPosition(point, new Voxel { data = colour });
            }
        }
        voxelObject.UpdateAllChunks();
    }

    /// <summary>The selection is mirrored left to right within its own box.</summary>
    public void FlipShape()
    {
        PicaVoxelPoint min, max;
        SelectionBox(out min, out max);
        MoveSelection(p => new PicaVoxelPoint(min.X + max.X - p.X, p.Y, p.Z));
    }

    // A block that is there and not selected.
    bool Taken(PicaVoxelPoint point)
    {
        return voxelObject.GetVoxelAtArrayPosition(point)?.Active == true && !_selectedPoints.Contains(point);
    }

    /// <summary>The selection comes down as a whole until one of its blocks rests on a block that is not selected, or on the volume's floor.</summary>
    public void ResetRaise()
    {
        if (voxelObject == null || _selectedPoints.Count == 0)
        {
            return;
        }
        int drop = int.MaxValue;
        foreach (PicaVoxelPoint p in _selectedPoints)
        {
            int y = p.Y;
            while (y > 0 && !Taken(new PicaVoxelPoint(p.X, y - 1, p.Z)))
            {
                y--;
            }
            drop = Mathf.Min(drop, p.Y - y);
        }
        MoveSelection(p => new PicaVoxelPoint(p.X, p.Y - drop, p.Z));
    }

    /// <summary>A copy of the selection is put beside it (on the side with room) and becomes the selection.</summary>
    public void DuplicateShape()
    {
        if (voxelObject == null)
        {
            return;
        }
        PicaVoxelPoint min, max;
        SelectionBox(out min, out max);
        int width = max.X - min.X + 1, offset = max.X + width < voxelObject.XSize ? width : -width;
        MoveSelection(p => new PicaVoxelPoint(p.X + offset, p.Y, p.Z), true);
    }

    // Whole blocks that a drag from previous to current makes along the axis (the rest is kept for the next drag).
    int Steps(float along)
    {
        raiseLeft += along / voxelObject.VoxelSize;
        int steps = (int)raiseLeft;
        raiseLeft -= steps;
        return steps;
    }

    /// <summary>The selection is scaled from its bottom left back corner, as it stood at the drag's start (its bottom and back kept
    /// where they stand, so that a shape on the back wall grows toward the front): its longest side a block larger for each
    /// block that the whole drag has moved away from it (smaller towards it, and still smaller on past it, its far side from the
    /// press counting below nothing), each other side in proportion to the nearest block (at least one; a flat shape stays flat), so
    /// that a drag in many moves and one in a single move make the same shape. Scaled up, each new cell is filled from the old cell
    /// that its centre falls in; scaled down, a new cell holds a block where its share of the old box held a block's centre.</summary>
    public void ScaleShape(Vector3 current, Vector3 previous)
    {
        if (voxelObject == null || _selectedPoints.Count == 0)
        {
            return;
        }
        if (scaleFrom == null)
        {
            SelectionBox(out scaleMin, out scaleMax);
            scaleFrom = _selectedPoints.ToDictionary(p => p, p => voxelObject.GetVoxelAtArrayPosition(p) ?? new Voxel());
            scalePress = previous;
        }
        PicaVoxelPoint min = scaleMin, max = scaleMax, now, nowMax;
        SelectionBox(out now, out nowMax);
        Vector3 corner = voxelObject.GetVoxelWorldPosition(min.X, min.Y, max.Z);
        // How far a point stands from the corner, below nothing on the corner's far side from the press, so it keeps falling past it.
        float Away(Vector3 p) => Vector3.Distance(p, corner) * Mathf.Sign(Vector3.Dot(p - corner, scalePress - corner));
        raiseLeft += (Away(current) - Away(previous)) / voxelObject.VoxelSize;
        int Longest(PicaVoxelPoint from, PicaVoxelPoint until) => Mathf.Max(until.X - from.X, Mathf.Max(until.Y - from.Y, until.Z - from.Z)) + 1;
        int size = Longest(min, max), to = Mathf.Max(1, size + (int)raiseLeft);
        // A step makes the longest side `to`: where the selection's already is, it would leave the blocks where they are.
        if (to == Longest(now, nowMax))
        {
            return;
        }
        Dictionary<PicaVoxelPoint, Voxel> scaled = new Dictionary<PicaVoxelPoint, Voxel>();
        // Each side of the start's box becomes side * to / size cells, to the nearest; a side of one block stays one where a side is
        // longer, so that a flat shape stays flat, each block growing across the face that it was laid on. Scaled down, each block
        // falls to the new cell whose share [x * side / n, (x + 1) * side / n) of its side holds the block's centre, so a side's last
        // block keeps the side's last cell; scaled up, each new cell is filled from the old cell that its centre falls in, so that a
        // repeated row or column falls inside its side, the parts at either side keep the same width, and a step down undoes a step up.
        int New(int side) => side == 1 && size > 1 ? 1 : Mathf.Max(1, (2 * side * to + size) / (2 * size));
        int Cell(int i, int side) => (2 * i + 1) * New(side) / (2 * side);
        int Old(int i, int side) => (2 * i + 1) * side / (2 * New(side));
        // The box's back (its largest z) stays where it stands, and the box grows toward the front. A step that would take it out of
        // the volume is not made, as MoveSelection refuses one; its far corner (right, top, front) tells so before a cell is built.
        int front = max.Z + 1 - New(max.Z - min.Z + 1);
        if (voxelObject.IsPointOutsideOfFrame(new PicaVoxelPoint(min.X + New(max.X - min.X + 1) - 1, min.Y + New(max.Y - min.Y + 1) - 1, front)))
        {
            return;
        }
        if (to < size)
        {
            foreach (KeyValuePair<PicaVoxelPoint, Voxel> block in scaleFrom)
            {
                scaled[new PicaVoxelPoint(min.X + Cell(block.Key.X - min.X, max.X - min.X + 1), min.Y + Cell(block.Key.Y - min.Y, max.Y - min.Y + 1), front + Cell(block.Key.Z - min.Z, max.Z - min.Z + 1))] = block.Value;
            }
        }
        else
        {
            for (int x = 0; x < New(max.X - min.X + 1); x++)
                for (int y = 0; y < New(max.Y - min.Y + 1); y++)
                    for (int z = 0; z < New(max.Z - min.Z + 1); z++)
                    {
                        Voxel block;
                        if (scaleFrom.TryGetValue(new PicaVoxelPoint(min.X + Old(x, max.X - min.X + 1), min.Y + Old(y, max.Y - min.Y + 1), min.Z + Old(z, max.Z - min.Z + 1)), out block))
                        {
                            scaled[new PicaVoxelPoint(min.X + x, min.Y + y, front + z)] = block;
                        }
                    }
        }
        // A step that would leave no block is not made, nor one that would lay a block on a block that is not selected (Taken's test,
        // against a set of the selection: a shape may be thousands of cells), as MoveSelection refuses one.
        HashSet<PicaVoxelPoint> selected = new HashSet<PicaVoxelPoint>(_selectedPoints);
        if (scaled.Count == 0 || scaled.Keys.Any(p => voxelObject.GetVoxelAtArrayPosition(p)?.Active == true && !selected.Contains(p)))
        {
            return;
        }
        Voxel[] before = (Voxel[])Blocks().Clone();
        foreach (PicaVoxelPoint p in _selectedPoints)
        {
            voxelObject.SetVoxelAtArrayPosition(p, new Voxel());
        }
        foreach (KeyValuePair<PicaVoxelPoint, Voxel> block in scaled)
        {
            voxelObject.SetVoxelAtArrayPosition(block.Key, block.Value);
        }
        _selectedPoints = scaled.Keys.ToList();
        voxelObject.UpdateAllChunks();
        Record(before);
    }

    /// <summary>The selection turns a quarter about the axis nearest the view's for each quarter that the drag turns round its centre.</summary>
    public void RotateShape(Vector3 current, Vector3 previous, Vector3 axis)
    {
        if (voxelObject == null || _selectedPoints.Count == 0)
        {
            return;
        }
        PicaVoxelPoint min, max;
        SelectionBox(out min, out max);
        Vector3 centre = (voxelObject.GetVoxelWorldPosition(min.X, min.Y, min.Z) + voxelObject.GetVoxelWorldPosition(max.X, max.Y, max.Z)) / 2f;
        Vector3 a = new Vector3(Mathf.Abs(axis.x), Mathf.Abs(axis.y), Mathf.Abs(axis.z));
        Vector3 along = a.y >= a.x && a.y >= a.z ? Vector3.up : a.x >= a.z ? Vector3.right : Vector3.forward;
        // The drag's points lie on the drag plane, away from the centre's depth, so the angle is taken round the centre as the view
        // shows it; its sign turns when the view looks against the axis, a turn below being anticlockwise as seen along the axis.
        Camera view = ReferenceManagerSplash.Instance.editorShapesCamera;
        Vector2 middle = view.WorldToScreenPoint(centre), from = view.WorldToScreenPoint(previous), to = view.WorldToScreenPoint(current);
        raiseLeft += Vector2.SignedAngle(from - middle, to - middle) * Mathf.Sign(Vector3.Dot(along, view.transform.forward)) / 90f;
        int quarters = (int)raiseLeft;
        raiseLeft -= quarters;
        // A clockwise quarter is one quarter the other way. The turns are taken about twice the box's middle (on an axis, n is a
        // block's doubled place, c the box's doubled middle and w its width less one, which the quarter makes to); where a half cell
        // must go, the box goes half a cell down an axis that it grows along and up one that it shrinks along, so that any run of
        // quarters keeps to the same two boxes (a quarter and the quarter back, or four the same way, leave the selection where it
        // was), and up where down would take the grown box out of the volume.
        int turn = quarters > 0 ? 1 : -1;
        System.Func<int, int, int, int, int> half = (n, c, w, to) => (n + (n & 1) * (to < w || c < to ? 1 : -1)) / 2;
        for (int i = 0; i < Mathf.Abs(quarters); i++)
        {
            SelectionBox(out min, out max);
            int cx = min.X + max.X, cy = min.Y + max.Y, cz = min.Z + max.Z, wx = max.X - min.X, wy = max.Y - min.Y, wz = max.Z - min.Z;
            if (along == Vector3.up) MoveSelection(p => new PicaVoxelPoint(half(cx + turn * (2 * p.Z - cz), cx, wx, wz), p.Y, half(cz - turn * (2 * p.X - cx), cz, wz, wx)));
            else if (along == Vector3.right) MoveSelection(p => new PicaVoxelPoint(p.X, half(cy - turn * (2 * p.Z - cz), cy, wy, wz), half(cz + turn * (2 * p.Y - cy), cz, wz, wy)));
            else MoveSelection(p => new PicaVoxelPoint(half(cx - turn * (2 * p.Y - cy), cx, wx, wy), half(cy + turn * (2 * p.X - cx), cy, wy, wx), p.Z));
        }
    }

    /// <summary>The selection's top layer is built up one block for each block of upward drag.</summary>
    public void ExtrudeShape(Vector3 current, Vector3 previous)
    {
        if (voxelObject == null || _selectedPoints.Count == 0)
        {
            return;
        }
        int steps = Steps(current.y - previous.y);
        for (int i = 0; i < steps; i++)
        {
            PicaVoxelPoint min, max;
            SelectionBox(out min, out max);
            List<PicaVoxelPoint> all = _selectedPoints;
            _selectedPoints = all.FindAll(p => p.Y == max.Y);
            MoveSelection(p => new PicaVoxelPoint(p.X, p.Y + 1, p.Z), true);
            _selectedPoints.AddRange(all);
        }
    }

    /// <summary>The selection rises (or sinks) one block for each block of vertical drag.</summary>
    public void RaiseShape(Vector3 current, Vector3 previous)
    {
        if (voxelObject == null || _selectedPoints.Count == 0)
        {
            return;
        }
        int steps = Steps(current.y - previous.y);
        if (steps != 0)
        {
            MoveSelection(p => new PicaVoxelPoint(p.X, p.Y + steps, p.Z));
        }
    }

    /// <summary>The selected blocks are removed, and the selection's controls with them.</summary>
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
        ShapeManager.Instance.HideManipulationControls();
    }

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
