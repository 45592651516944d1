using DataModel;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The curve editor of the 2D shape drawer, over a RageSpline: its closed curve of points with
/// in and out controls, the detail (vertices along the curve), fill or outline, the control
/// handles and the grid; CreateMeshObject turns the curve into a flat mesh record.
/// </summary>
public class RuntimeEditor : MonoBehaviour
{
    public static RuntimeEditor Instance;

    public RageSpline rageSpline;
    public GameObject controlPrefab;
    public GameObject grid;
    public float outlineWidth = 0.1f;
    /// <summary>The depth a drawn shape gets when the spline sets none, as a share of the outline's larger side.</summary>
    public float defaultExtrudeDepth = 1f;

    private int amountOfDetail = 64;
    private bool shapeFill = true;
    private bool controlsVisible = true;
    private int activeControlIndex = -1;
    private readonly List<GameObject> controls = new List<GameObject>();

    public void Init()
    {
        Instance = this;
        if (rageSpline == null)
        {
            rageSpline = GetComponentInChildren<RageSpline>(true);
        }
    }

    /// <summary>How near (in pixels) a press must come to a point to take hold of it.</summary>
    public float pickRadius = 12f;
    private bool draggingPoint;

    // The mouse on the drawing, seen by the editor camera: a press near a point takes hold of it and the drag moves
    // it; a press elsewhere adds a point there, at the end of the outline. Each change is an undo step of the drawer.
    void Update()
    {
        RageCurve curve = GetRageCurve();
        Camera view = ReferenceManagerSplash.Instance != null ? ReferenceManagerSplash.Instance.editorShapesCamera : null;
        if (curve == null || view == null || !ShapeEditor.IsShapeEditorEnabled || !Input.GetMouseButton(0))
        {
            draggingPoint = false;
            return;
        }
        Transform drawing = rageSpline.transform;
        Ray ray = view.ScreenPointToRay(Input.mousePosition);
        float distance;
        if (!new Plane(drawing.forward, drawing.position).Raycast(ray, out distance))
        {
            return;
        }
        Vector3 at = drawing.InverseTransformPoint(ray.GetPoint(distance));
        at.z = 0f;
        if (Input.GetMouseButtonDown(0))
        {
            activeControlIndex = -1;
            for (int i = 0; i < curve.points.Length; i++)
            {
                if (Vector2.Distance(view.WorldToScreenPoint(drawing.TransformPoint(curve.points[i].point)), Input.mousePosition) <= pickRadius)
                {
                    activeControlIndex = i;
                }
            }
            ShapeEditor.Instance.AddToUndo(EnuShapeEditorUndoRedoType.BasicShapeChange);
            draggingPoint = activeControlIndex >= 0;
            if (!draggingPoint)
            {
                List<RageSplinePoint> points = new List<RageSplinePoint>(curve.points);
                points.Add(new RageSplinePoint(at, Vector3.zero, Vector3.zero, 1, false));
                curve.points = points.ToArray();
                CreateControl(points.Count - 1);
                activeControlIndex = points.Count - 1;
            }
        }
        else if (draggingPoint && activeControlIndex < curve.points.Length)
        {
            curve.points[activeControlIndex].point = at;
            RefreshControl(activeControlIndex);
        }
        RefreshMesh();
    }

    public RageCurve GetRageCurve()
    {
        return rageSpline != null ? rageSpline.spline : null;
    }

    public int GetPointCount()
    {
        RageCurve curve = GetRageCurve();
        return curve != null && curve.points != null ? curve.points.Length : 0;
    }

    public int GetAmountOfDetail()
    {
        return amountOfDetail;
    }

    /// <summary>Sets the vertices along the curve (at least the point count) and answers the value kept.</summary>
    public int SetAmountOfDetail(int detail, bool refresh, bool refreshControls = true)
    {
        amountOfDetail = Mathf.Max(detail, Mathf.Max(3, GetPointCount()));
        if (refresh)
        {
            RefreshMesh();
            if (refreshControls)
            {
                RefreshEditorGUI();
            }
        }
        return amountOfDetail;
    }

    public bool GetShapeFill()
    {
        return shapeFill;
    }

    public void SetShapeFill(bool fill, bool refresh)
    {
        shapeFill = fill;
        if (refresh)
        {
            RefreshMesh();
        }
    }

    /// <summary>A smooth point gets controls along its neighbours' direction; a sharp one none.</summary>
    public void SetPointSmoothness(bool smooth)
    {
        RageCurve curve = GetRageCurve();
        if (curve == null || activeControlIndex < 0 || activeControlIndex >= curve.points.Length)
        {
            return;
        }
        int count = curve.points.Length;
        RageSplinePoint point = curve.points[activeControlIndex];
        Vector3 before = curve.points[(activeControlIndex + count - 1) % count].point;
        Vector3 after = curve.points[(activeControlIndex + 1) % count].point;
        Vector3 tangent = smooth ? (after - before) * 0.25f : Vector3.zero;
        curve.points[activeControlIndex] = new RageSplinePoint(point.point, -tangent, tangent, 1, smooth);
        RefreshMesh();
    }

    public int GetActiveControlIndex()
    {
        return activeControlIndex;
    }

    /// <summary>Starts over: on a mesh's stored points, or an empty curve.</summary>
    public void Reset(DataModelMesh mesh, string curveData)
    {
        CleanUp();
        RageCurve curve = GetRageCurve();
        if (curve == null)
        {
            return;
        }
        if (mesh != null && mesh.points != null)
        {
            RageSplinePoint[] points = new RageSplinePoint[mesh.points.Length];
            for (int i = 0; i < points.Length; i++)
            {
                Vector3 inCtrl = mesh.controls != null && mesh.controls.Length > i * 2 + 1 ? mesh.controls[i * 2] : Vector3.zero;
                Vector3 outCtrl = mesh.controls != null && mesh.controls.Length > i * 2 + 1 ? mesh.controls[i * 2 + 1] : Vector3.zero;
                bool natural = mesh.natural == null || mesh.natural.Length <= i || mesh.natural[i];
                points[i] = new RageSplinePoint(mesh.points[i], inCtrl, outCtrl, 1, natural);
            }
            curve.points = points;
            shapeFill = mesh.isFilled;
            if (mesh.vertexCount > 0)
            {
                amountOfDetail = mesh.vertexCount;
            }
        }
        else
        {
            curve.points = new RageSplinePoint[0];
        }
        for (int i = 0; i < curve.points.Length; i++)
        {
            CreateControl(i);
        }
        RefreshMesh();
    }

    /// <summary>Drops the control handles.</summary>
    public void CleanUp()
    {
        foreach (GameObject control in controls)
        {
            if (control != null)
            {
                Destroy(control);
            }
        }
        controls.Clear();
        activeControlIndex = -1;
    }

    /// <summary>A handle for the curve point at index.</summary>
    public void CreateControl(int index)
    {
        GameObject control = controlPrefab != null ? Instantiate(controlPrefab, transform) : new GameObject("Control");
        control.transform.SetParent(transform, false);
        control.name = "Control" + index;
        if (index >= controls.Count)
        {
            controls.Add(control);
        }
        else
        {
            controls.Insert(index, control);
        }
        RefreshControl(index);
    }

    public void RefreshControl(int index)
    {
        RageCurve curve = GetRageCurve();
        if (curve == null || index < 0 || index >= controls.Count || index >= curve.points.Length)
        {
            return;
        }
        controls[index].transform.localPosition = curve.points[index].point;
        controls[index].SetActive(controlsVisible);
    }

    public void RemoveActiveControlAt(int index)
    {
        if (index >= 0 && index < controls.Count)
        {
            Destroy(controls[index]);
            controls.RemoveAt(index);
        }
        if (activeControlIndex >= controls.Count)
        {
            activeControlIndex = controls.Count - 1;
        }
    }

    /// <summary>Removes the selected point from the curve, keeping at least three.</summary>
    public void DeleteActiveControl()
    {
        RageCurve curve = GetRageCurve();
        if (curve == null || activeControlIndex < 0 || activeControlIndex >= curve.points.Length || curve.points.Length <= 3)
        {
            return;
        }
        List<RageSplinePoint> points = new List<RageSplinePoint>(curve.points);
        points.RemoveAt(activeControlIndex);
        curve.points = points.ToArray();
        RemoveActiveControlAt(activeControlIndex);
        RefreshMesh();
        RefreshEditorGUI();
    }

    public void RefreshMesh()
    {
        MeshFilter filter = rageSpline != null ? rageSpline.GetComponent<MeshFilter>() : null;
        if (filter == null)
        {
            return;
        }
        Vector3[] vertices;
        int[] triangles;
        BuildGeometry(out vertices, out triangles);
        Mesh mesh = filter.sharedMesh != null ? filter.sharedMesh : new Mesh();
        mesh.triangles = new int[0];
        mesh.vertices = vertices;
        mesh.triangles = triangles;
        mesh.RecalculateBounds();
        filter.sharedMesh = mesh;
    }

    public void RefreshEditorGUI()
    {
        for (int i = 0; i < controls.Count; i++)
        {
            RefreshControl(i);
        }
    }

    public void ShowOrHideControls(bool show)
    {
        controlsVisible = show;
        RefreshEditorGUI();
    }

    public void ShowOrHideGrid()
    {
        if (grid != null)
        {
            grid.SetActive(!grid.activeSelf);
        }
    }

    /// <summary>The grid is only drawn; nothing to rebuild without a renderer.</summary>
    public void RefreshGrid()
    {
    }

    /// <summary>
    /// The curve as a mesh record: the flat mesh, its texture coordinates, the curve's points,
    /// controls and kinds, the detail and the fill. bounds is the curve's size before shrinking.
    /// </summary>
    public DataModelMesh CreateMeshObject(string name, out Bounds bounds)
    {
        bounds = new Bounds();
        RageCurve curve = GetRageCurve();
        if (curve == null || curve.points == null || curve.points.Length < 3)
        {
            return null;
        }
        DataModelMesh mesh = new DataModelMesh();
        mesh.uniqueID = SocialManager.Instance.GenerateGUID();
        mesh.meshName = name;
        mesh.meshType = MeshType.Shape; // a shape of the drawer, as its categories and grid take it
        mesh.isOnServer = false;
        mesh.isBaseDataLoaded = true;
        mesh.isFilled = shapeFill;
        mesh.vertexCount = amountOfDetail;
        mesh.modificationDate = System.DateTime.Now;
        mesh.ownerID = SocialManager.Instance.m_nUserID;

        Vector3[] vertices;
        int[] triangles;
        BuildGeometry(out vertices, out triangles);
        Bounds outline = new Bounds(vertices[0], Vector3.zero);
        foreach (Vector3 v in vertices)
        {
            outline.Encapsulate(v);
        }
        float depth = rageSpline.extrudeDepth > 0f ? rageSpline.extrudeDepth : defaultExtrudeDepth * Mathf.Max(outline.size.x, outline.size.y);
        Extrude(ref vertices, ref triangles, depth);
        Vector2[] uv = new Vector2[vertices.Length];
        bounds = UVGeneratingAndMeshShrink(ref vertices, ref uv, true, true);
        mesh.vertices = vertices;
        mesh.triangles = triangles;
        mesh.uv = uv;

        RageSplinePoint[] points = curve.points;
        mesh.points = new Vector3[points.Length];
        mesh.controls = new Vector3[points.Length * 2];
        mesh.natural = new bool[points.Length];
        for (int i = 0; i < points.Length; i++)
        {
            mesh.points[i] = points[i].point;
            mesh.controls[i * 2] = points[i].inCtrl;
            mesh.controls[i * 2 + 1] = points[i].outCtrl;
            mesh.natural[i] = points[i].natural;
        }
        mesh.ExtractOutlinePoints();
        MeshManager.Instance.AddMeshData(mesh);
        return mesh;
    }

    // The closed curve sampled into amountOfDetail points (cubic segments between points, with the
    // controls as offsets from their point), then a filled polygon or an outline band.
    void BuildGeometry(out Vector3[] vertices, out int[] triangles)
    {
        RageCurve curve = GetRageCurve();
        List<Vector3> outline = new List<Vector3>();
        int count = curve != null && curve.points != null ? curve.points.Length : 0;
        if (count < 2)
        {
            vertices = new Vector3[0];
            triangles = new int[0];
            return;
        }
        int perSegment = Mathf.Max(1, amountOfDetail / count);
        for (int s = 0; s < count; s++)
        {
            RageSplinePoint a = curve.points[s];
            RageSplinePoint b = curve.points[(s + 1) % count];
            Vector3 p0 = a.point, p1 = a.point + a.outCtrl, p2 = b.point + b.inCtrl, p3 = b.point;
            for (int i = 0; i < perSegment; i++)
            {
                float t = i / (float)perSegment, u = 1f - t;
                outline.Add(u * u * u * p0 + 3f * u * u * t * p1 + 3f * u * t * t * p2 + t * t * t * p3);
            }
        }
        if (shapeFill)
        {
            vertices = outline.ToArray();
            triangles = Triangulate(outline);
            return;
        }
        // Outline: an inner ring a band's width inside the curve, two triangles per step.
        Vector3 centre = Vector3.zero;
        foreach (Vector3 v in outline)
        {
            centre += v;
        }
        centre /= outline.Count;
        int n = outline.Count;
        vertices = new Vector3[n * 2];
        List<int> tris = new List<int>();
        for (int i = 0; i < n; i++)
        {
            vertices[i] = outline[i];
            vertices[n + i] = outline[i] + (centre - outline[i]).normalized * outlineWidth;
            int j = (i + 1) % n;
            tris.AddRange(new[] { i, j, n + i, j, n + j, n + i });
        }
        triangles = tris.ToArray();
    }

    // The flat shape becomes a solid of that depth: its face at z 0, the same face turned round at
    // z depth, and a wall along every edge that only one triangle uses (the shape's outlines).
    static void Extrude(ref Vector3[] vertices, ref int[] triangles, float depth)
    {
        int n = vertices.Length;
        var edgeUse = new Dictionary<long, int>();
        var edges = new List<int[]>();
        for (int i = 0; i + 2 < triangles.Length; i += 3)
        {
            for (int e = 0; e < 3; e++)
            {
                int a = triangles[i + e], b = triangles[i + (e + 1) % 3];
                long key = (long)Mathf.Min(a, b) * n + Mathf.Max(a, b);
                int used;
                edgeUse[key] = edgeUse.TryGetValue(key, out used) ? used + 1 : 1;
                edges.Add(new[] { a, b });
            }
        }
        var solid = new Vector3[n * 2];
        for (int i = 0; i < n; i++)
        {
            solid[i] = vertices[i];
            solid[n + i] = vertices[i] + new Vector3(0f, 0f, depth);
        }
        var tris = new List<int>(triangles);
        for (int i = 0; i + 2 < triangles.Length; i += 3)
        {
            tris.AddRange(new[] { n + triangles[i], n + triangles[i + 2], n + triangles[i + 1] });
        }
        foreach (int[] edge in edges)
        {
            if (edgeUse[(long)Mathf.Min(edge[0], edge[1]) * n + Mathf.Max(edge[0], edge[1])] == 1)
            {
                tris.AddRange(new[] { edge[0], n + edge[0], edge[1], edge[1], n + edge[0], n + edge[1] });
            }
        }
        vertices = solid;
        triangles = tris.ToArray();
    }

    // Ear clipping of a simple polygon in the XY plane.
    static int[] Triangulate(List<Vector3> polygon)
    {
        List<int> indices = new List<int>();
        for (int i = 0; i < polygon.Count; i++)
        {
            indices.Add(i);
        }
        float area = 0f;
        for (int i = 0; i < polygon.Count; i++)
        {
            Vector3 a = polygon[i], b = polygon[(i + 1) % polygon.Count];
            area += a.x * b.y - b.x * a.y;
        }
        float orientation = area >= 0f ? 1f : -1f;
        List<int> triangles = new List<int>();
        int guard = polygon.Count * polygon.Count;
        while (indices.Count > 3 && guard-- > 0)
        {
            bool clipped = false;
            for (int i = 0; i < indices.Count; i++)
            {
                int ia = indices[(i + indices.Count - 1) % indices.Count], ib = indices[i], ic = indices[(i + 1) % indices.Count];
                Vector3 a = polygon[ia], b = polygon[ib], c = polygon[ic];
                if (Cross(a, b, c) * orientation <= 0f)
                {
                    continue;
                }
                bool inside = false;
                foreach (int other in indices)
                {
                    if (other != ia && other != ib && other != ic && InTriangle(polygon[other], a, b, c, orientation))
                    {
                        inside = true;
                        break;
                    }
                }
                if (inside)
                {
                    continue;
                }
                triangles.AddRange(orientation > 0f ? new[] { ia, ic, ib } : new[] { ia, ib, ic });
                indices.RemoveAt(i);
                clipped = true;
                break;
            }
            if (!clipped)
            {
                break;
            }
        }
        if (indices.Count == 3)
        {
            triangles.AddRange(orientation > 0f ? new[] { indices[0], indices[2], indices[1] } : new[] { indices[0], indices[1], indices[2] });
        }
        return triangles.ToArray();
    }

    static float Cross(Vector3 a, Vector3 b, Vector3 c)
    {
        return (b.x - a.x) * (c.y - a.y) - (b.y - a.y) * (c.x - a.x);
    }

    static bool InTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c, float orientation)
    {
        return Cross(a, b, p) * orientation >= 0f && Cross(b, c, p) * orientation >= 0f && Cross(c, a, p) * orientation >= 0f;
    }

    /// <summary>Maps a value of one range onto another, e.g. 0.5 of 0..1 onto 1..9 gives 5.</summary>
    public static float ConvertRange(float fromMin, float fromMax, float toMin, float toMax, float value)
    {
        if (fromMax == fromMin)
        {
            return toMin;
        }
        return toMin + (value - fromMin) * (toMax - toMin) / (fromMax - fromMin);
    }

    /// <summary>
    /// Centres a drawn mesh and shrinks it to the size of a drawing on the canvas (its largest side 20, the span
    /// that the SVG import lays its drawings out across, MakerAssets.cs:2008), with texture
    /// coordinates from its place in its bounds. Answers the bounds it had before.
    /// </summary>
    public static Bounds UVGeneratingAndMeshShrink(ref Vector3[] vertices, ref Vector2[] uv, bool extruded, bool updateBounds)
    {
        if (vertices == null || vertices.Length == 0)
        {
            return new Bounds();
        }
        Vector3 min = vertices[0], max = vertices[0];
        foreach (Vector3 v in vertices)
        {
            min = Vector3.Min(min, v);
            max = Vector3.Max(max, v);
        }
        Bounds bounds = new Bounds((min + max) * 0.5f, max - min);
        Vector3 size = bounds.size;
        float largest = Mathf.Max(size.x, size.y);
        float scale = largest > 0f ? 20f / largest : 1f;
        if (uv == null || uv.Length != vertices.Length)
        {
            uv = new Vector2[vertices.Length];
        }
        for (int i = 0; i < vertices.Length; i++)
        {
            Vector3 v = vertices[i];
            uv[i] = new Vector2(size.x > 0f ? (v.x - min.x) / size.x : 0f, size.y > 0f ? (v.y - min.y) / size.y : 0f);
            Vector3 centred = v - bounds.center;
            vertices[i] = new Vector3(centred.x * scale, centred.y * scale, extruded ? centred.z * scale : 0f);
        }
        return bounds;
    }
}
