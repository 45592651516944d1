/*
 * Keeps a user mesh in memory as Unity types and moves it to and from its files. Geometry goes
 * through DataModelMeshBase: DoSerializeBase and DoDeserializeBase convert the arrays to lists and
 * back. Metadata goes through the inherited DataModelMeshMetadata fields, and the name and
 * description dictionaries become key-value lists and back. Save, SaveMetadata and GetBaseData
 * write and read these bytes at paths built from uniqueID, and GetBaseData falls back to a
 * resource shipped with the game. Pictures load on the first Get call and stay cached in fields.
 * ExtractOutlinePoints derives an outline from the front-facing triangles.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using DataModel;
using SmartLocalization;

/// <summary>
/// A mesh the user can place: its geometry (the base data, kept as MakerAssets.PATH_MESHES +
/// uniqueID + ".msh"), its metadata (".mshmeta") and its pictures (".png", "_lrg.png",
/// "_extra.png"). The two data files are DataModelMeshBase and DataModelMeshMetadata written by
/// DataModelSerializer.
/// </summary>
public class DataModelMesh : DataModelMeshMetadata, ISearchable
{
    /// <summary>
    /// Parameterless handlers; OnMeshChanged raises the mesh event and SetTexture the texture
    /// event.
    /// </summary>
    public delegate void MeshChangeHandler();
    public delegate void TextureChangeHandler();

    /// <summary>
    /// Raised only by OnMeshChanged, and no method of this class calls that, so listeners hear of
    /// geometry changes only when some caller invokes it.
    /// </summary>
    public event MeshChangeHandler onMeshChangedE;
    /// <summary>
    /// Raised at the end of every SetTexture call, after any save, but not by the lazy loads in
    /// GetTexture, GetLargeTexture and GetExtraTexture.
    /// </summary>
    public event TextureChangeHandler onTextureChangedE;

    // The stored fields (uniqueID, meshName, ... tagDatas) are those of DataModelMeshMetadata.

    // Geometry (the base data).
    public Vector3[] vertices;
    public int[] triangles;
    public Vector2[] uv;
    public Vector3[] normals;
    /// <summary>
    /// Outline points: controls holds two entries per point and natural one flag per point, as
    /// ExtractOutlinePoints builds them.
    /// </summary>
    public Vector3[] points;
    public Vector3[] controls;
    public bool[] natural;
    public Vector3[] attachmentPoints;
    public Vector3[] attachmentRotations;
    /// <summary>
    /// Set only by a successful DoDeserializeBase and cleared by ClearBaseData; geometry put
    /// straight into the arrays leaves it false.
    /// </summary>
    public bool isBaseDataLoaded;

    // Run-time state, not stored.
    public Texture2D texture;
    /// <summary>
    /// With texture and extraTexture, caches filled on the first Get call or by SetTexture; while a
    /// cache is null, each Get call checks the disk again.
    /// </summary>
    public Texture2D largeTexture;
    public Texture2D extraTexture;
    public bool isTextureRequestRunning;
    public bool waitingForResponse;
    /// <summary>
    /// Stored in neither file; Clone copies it over directly.
    /// </summary>
    public bool newShape;

    // Names and descriptions by language code.
    public Dictionary<string, string> localisationsName = new Dictionary<string, string>();
    /// <summary>
    /// DoDeserializeMetadata replaces both dictionaries with new ones, and DoSerializeMetadata
    /// writes them out as key-value lists.
    /// </summary>
    public Dictionary<string, string> localisationsDescription = new Dictionary<string, string>();

    #region Names and tags

    /// <summary>
    /// Every localised getter and setter keys by this code, so a text set while one language is
    /// loaded is not found after another is loaded.
    /// </summary>
    private static string CurrentLanguageCode()
    {
        return LanguageManager.Instance.CurrentlyLoadedCulture.languageCode;
    }

    /// <summary>Sets the name in the language loaded now.</summary>
    public void SetLocalisedName(string name)
    {
        // Adds an entry for the current language or overwrites the one already there.
        localisationsName[CurrentLanguageCode()] = name;
    }

    /// <summary>The name in the language loaded now, else the plain name.</summary>
    public string GetLocalisedName()
    {
        string name;
        // Falls back to meshName when the dictionary is null, has no entry for the current
        // language, or holds an empty text there; for example, with only an "fr" entry and "en"
        // loaded, the result is meshName.
        if (localisationsName != null && localisationsName.TryGetValue(CurrentLanguageCode(), out name) && !string.IsNullOrEmpty(name))
        {
            return name;
        }
        return meshName;
    }

    public void SetLocalisedDescription(string text)
    {
        localisationsDescription[CurrentLanguageCode()] = text;
    }

    public string GetLocalisedDescription()
    {
        string text;
        // Unlike GetLocalisedName, an entry that is present is returned even when it is empty;
        // only a missing entry falls back to description.
        if (localisationsDescription != null && localisationsDescription.TryGetValue(CurrentLanguageCode(), out text))
        {
            return text;
        }
        return description;
    }

    public void SetOwnerName(string name)
    {
        ownerName = name;
    }

    public bool ContainsTag(string text)
    {
        // Exact, case-sensitive match on the tag text; returns false when tagDatas is null or
        // empty.
        return tagDatas != null && tagDatas.Exists(t => t.text == text);
    }

    #endregion

    /// <summary>
    /// GetId and GetValue implement ISearchable: the id is uniqueID and the value is this mesh
    /// itself.
    /// </summary>
    public string GetId()
    {
        return uniqueID;
    }

    public object GetValue()
    {
        return this;
    }

    #region Serialization

    public byte[] DoSerializeBase()
    {
        // A mesh read back at login holds its metadata alone: its geometry is in its file (as MeshManager.GetMesh reads it).
        if (!isBaseDataLoaded && vertices == null) GetBaseData();
        // Null arrays become empty lists. After a round trip through DoDeserializeBase, normals
        // and the attachment arrays come back null, and the other arrays come back with zero
        // length.
        DataModelMeshBase data = new DataModelMeshBase();
        data.uniqueID = uniqueID;
        // AddAll skips a null array, which leaves the list empty.
        AddAll(data.vertices, vertices);
        if (triangles != null) data.triangles.AddRange(triangles);
        if (uv != null)
        {
            // Each UV becomes a SerializableVector2 in the same order, so the indices stay the
            // same as in the vertex array.
            foreach (Vector2 v in uv) data.uv.Add(new SerializableVector2(v.x, v.y));
        }
        AddAll(data.normals, normals);
        AddAll(data.points, points);
        AddAll(data.controls, controls);
        if (natural != null) data.natural.AddRange(natural);
        data.isFilled = isFilled;
        data.vertexCount = vertexCount;
        data.isText = isText;
        AddAll(data.attachmentPoints, attachmentPoints);
        AddAll(data.attachmentRotations, attachmentRotations);
        return DataModelBytes.ToBytes(data);
    }

    /// <summary>
    /// Reads geometry bytes into the arrays and marks them loaded; returns false and changes
    /// nothing when the bytes are null.
    /// </summary>
    public bool DoDeserializeBase(byte[] bytes)
    {
        DataModelMeshBase data = new DataModelMeshBase();
        // Reading fills data before any field here is touched, so if the serializer throws, the
        // arrays and isBaseDataLoaded keep their old values and the exception reaches the caller.
        if (!DeserializeFromBytes(bytes, data))
        {
            return false;
        }
        vertices = ToVectors(data.vertices);
        triangles = data.triangles.ToArray();
        uv = new Vector2[data.uv.Count];
        for (int i = 0; i < uv.Length; i++)
        {
            uv[i] = new Vector2(data.uv[i].x, data.uv[i].y);
        }
        // An empty stored list gives null here, never a zero-length normals array; the same holds
        // for the two attachment arrays below.
        normals = data.normals.Count > 0 ? ToVectors(data.normals) : null;
        points = ToVectors(data.points);
        controls = ToVectors(data.controls);
        natural = data.natural.ToArray();
        isFilled = data.isFilled;
        vertexCount = data.vertexCount;
        isText = data.isText;
        attachmentPoints = data.attachmentPoints.Count > 0 ? ToVectors(data.attachmentPoints) : null;
        attachmentRotations = data.attachmentRotations.Count > 0 ? ToVectors(data.attachmentRotations) : null;
        // Set last, after every array has been replaced.
        isBaseDataLoaded = true;
        return true;
    }

    public byte[] DoSerializeMetadata()
    {
        // Builds a fresh metadata object from the inherited fields, then overwrites its three list
        // fields with copies taken from this mesh.
        DataModelMeshMetadata data = new DataModelMeshMetadata();
        DataModelBytes.CopyFields<DataModelMeshMetadata>(this, data);
        // Enumerating a Dictionary yields its pairs, so every language entry is copied, in the
        // dictionary's enumeration order.
        data.localisedNames = new List<KeyValuePair<string, string>>(localisationsName);
        data.localisedDescriptions = new List<KeyValuePair<string, string>>(localisationsDescription);
        // A null tag list is written as an empty one.
        data.tagDatas = tagDatas != null ? new List<DataModelTag>(tagDatas) : new List<DataModelTag>();
        return DataModelBytes.ToBytes(data);
    }

    /// <summary>
    /// Reads metadata bytes into this mesh; returns false and changes nothing when the bytes are
    /// null.
    /// </summary>
    public bool DoDeserializeMetadata(byte[] bytes)
    {
        DataModelMeshMetadata data = new DataModelMeshMetadata();
        if (!DeserializeFromBytes(bytes, data))
        {
            return false;
        }
        DataModelBytes.CopyFields<DataModelMeshMetadata>(data, this);
        // The dictionaries are rebuilt from the lists, not merged, so any text set before this
        // call is dropped; a key listed twice keeps its last value.
        localisationsName = new Dictionary<string, string>();
        foreach (KeyValuePair<string, string> pair in data.localisedNames)
        {
            localisationsName[pair.Key] = pair.Value;
        }
        localisationsDescription = new Dictionary<string, string>();
        foreach (KeyValuePair<string, string> pair in data.localisedDescriptions)
        {
            localisationsDescription[pair.Key] = pair.Value;
        }
        return true;
    }

    /// <summary>
    /// Fills the given object in place from all of bytes. It reports failure only for null input;
    /// exceptions from the serializer reach the caller.
    /// </summary>
    private static bool DeserializeFromBytes(byte[] bytes, object data)
    {
        if (bytes == null)
        {
            return false;
        }
        DataModelSerializer model = new DataModelSerializer();
        MemoryStream stream = new MemoryStream(bytes, 0, bytes.Length);
        // data.GetType() gives the runtime type, so this one helper serves both DataModelMeshBase
        // and DataModelMeshMetadata.
        model.Deserialize(stream, data, data.GetType());
        stream.Close();
        return true;
    }

    /// <summary>
    /// Appends one SerializableVector3 per element, in order; a null array adds nothing.
    /// </summary>
    private static void AddAll(List<SerializableVector3> list, Vector3[] values)
    {
        if (values == null)
        {
            return;
        }
        foreach (Vector3 v in values)
        {
            list.Add(new SerializableVector3(v.x, v.y, v.z));
        }
    }

    /// <summary>
    /// The inverse of AddAll: one Vector3 per list entry. An empty list gives a zero-length array,
    /// never null.
    /// </summary>
    private static Vector3[] ToVectors(List<SerializableVector3> list)
    {
        Vector3[] result = new Vector3[list.Count];
        for (int i = 0; i < result.Length; i++)
        {
            result[i] = new Vector3(list[i].x, list[i].y, list[i].z);
        }
        return result;
    }

    #endregion

    #region Files

    private string FilePath(string suffix)
    {
        // Plain concatenation with no separator: uniqueID "abc" and suffix "_lrg.png" give
        // PATH_MESHES + "abc_lrg.png".
        return MakerAssets.PATH_MESHES + uniqueID + suffix;
    }

    /// <summary>
    /// Writes the mesh's files: the geometry, the metadata and, with includeUsefulData, its
    /// pictures. isOnServerRighNow marks the mesh as stored on the server before it is written.
    /// </summary>
    public void Save(bool includeMeshSerializeData = true, bool includeMeshMetadata = true, bool includeUsefulData = false, bool isOnServerRighNow = false)
    {
        // Set before writing, so the metadata file written below records isOnServer as true.
        if (isOnServerRighNow)
        {
            isOnServer = true;
        }
        // Geometry is written only when vertices is set, so a mesh whose geometry is not in memory
        // leaves its existing .msh file untouched.
        if (includeMeshSerializeData && vertices != null)
        {
            File.WriteAllBytes(FilePath(".msh"), DoSerializeBase());
        }
        if (includeMeshMetadata)
        {
            File.WriteAllBytes(FilePath(".mshmeta"), DoSerializeMetadata());
        }
        // SaveTexture skips null pictures, so only cached ones are written, each as PNG even if it
        // was loaded from a .jpg.
        if (includeUsefulData)
        {
            SaveTexture(texture, ".png");
            SaveTexture(largeTexture, "_lrg.png");
            SaveTexture(extraTexture, "_extra.png");
        }
    }

    /// <summary>
    /// Writes the metadata file; with bUploadToServer the name and description also go to the
    /// server.
    /// </summary>
    public void SaveMetadata(bool bUploadToServer = false)
    {
        File.WriteAllBytes(FilePath(".mshmeta"), DoSerializeMetadata());
        if (bUploadToServer)
        {
            // Runs after the local write and sends the name and description in the currently
            // loaded language, with HandleSocialEvents.Instance.gameObject as the last argument.
            SocialManager.Instance.UpdateMeshInfo(uniqueID, GetLocalisedName(), GetLocalisedDescription(), HandleSocialEvents.Instance.gameObject);
        }
    }

    /// <summary>
    /// Loads the geometry from its file unless it is in memory already (or forceReload).
    /// Returns whether the geometry is loaded.
    /// </summary>
    public bool GetBaseData(bool forceReload = false)
    {
        if (isBaseDataLoaded && !forceReload)
        {
            return true;
        }
        string path = FilePath(".msh");
        // With no local file, a resource under DefaultAssets/MeshData/ named by uniqueID is tried
        // instead. If there is none, the result is the current isBaseDataLoaded, which is true
        // only when forceReload was asked of geometry already loaded.
        if (!File.Exists(path))
        {
            // A default mesh's geometry ships with the game, beside its metadata (MakerAssets.LoadDefaultAssets).
            TextAsset shipped = Resources.Load<TextAsset>("DefaultAssets/MeshData/" + uniqueID);
            // Errors while reading the shipped bytes are not caught here, unlike the file read
            // below.
            return shipped != null ? DoDeserializeBase(shipped.bytes) : isBaseDataLoaded;
        }
        try
        {
            // A read or parse error is logged and returned as false, and the arrays keep what they
            // held before.
            return DoDeserializeBase(File.ReadAllBytes(path));
        }
        catch (Exception e)
        {
            Debug.LogError("Mesh base data failed to load: " + uniqueID + " " + e.Message);
            return false;
        }
    }

    /// <summary>Drops the geometry from memory; GetBaseData reads it back from its file.</summary>
    public void ClearBaseData()
    {
        vertices = null;
        triangles = null;
        uv = null;
        normals = null;
        points = null;
        controls = null;
        natural = null;
        // With this false and vertices null, the next GetBaseData reads the file again, and
        // DoSerializeBase reloads before it writes.
        isBaseDataLoaded = false;
    }

    /// <summary>Deletes the mesh's local files.</summary>
    public void DeleteCache()
    {
        // Covers the geometry, the metadata and both picture formats that LoadTexture accepts; the
        // arrays and cached textures in memory stay as they are.
        foreach (string suffix in new string[] { ".msh", ".mshmeta", ".png", ".jpg", "_lrg.png", "_lrg.jpg", "_extra.png" })
        {
            if (File.Exists(FilePath(suffix)))
            {
                File.Delete(FilePath(suffix));
            }
        }
    }

    #endregion

    #region Pictures

    public Texture2D GetTexture()
    {
        if (texture == null)
        {
            // The PNG is preferred; the JPG is read only when no PNG exists.
            texture = LoadTexture(".png", ".jpg");
        }
        return texture;
    }

    public Texture2D GetLargeTexture()
    {
        if (largeTexture == null)
        {
            largeTexture = LoadTexture("_lrg.png", "_lrg.jpg");
        }
        return largeTexture;
    }

    public Texture2D GetExtraTexture()
    {
        if (extraTexture == null)
        {
            // The extra picture has no JPG fallback.
            extraTexture = LoadTexture("_extra.png", null);
        }
        return extraTexture;
    }

    /// <summary>
    /// Sets the thumbnail (isThumbnail), the extra texture (isExtra) or else the large
    /// picture; save also writes it to the mesh's picture file.
    /// </summary>
    public void SetTexture(Texture2D tex, bool isThumbnail = true, bool isExtra = false, bool save = false)
    {
        // isExtra takes precedence over isThumbnail, so SetTexture(t, true, true) sets
        // extraTexture.
        string suffix;
        if (isExtra)
        {
            extraTexture = tex;
            suffix = "_extra.png";
        }
        else if (isThumbnail)
        {
            texture = tex;
            suffix = ".png";
        }
        else
        {
            largeTexture = tex;
            suffix = "_lrg.png";
        }
        if (save)
        {
            // Without save, only the cache changes, and the file on disk keeps the earlier
            // picture.
            SaveTexture(tex, suffix);
        }
        // Raised on every call, whether or not the picture was saved.
        if (onTextureChangedE != null)
        {
            onTextureChangedE();
        }
    }

    private Texture2D LoadTexture(string suffix, string altSuffix)
    {
        string path = FilePath(suffix);
        // The alternate suffix is tried only when the first file is missing.
        if (!File.Exists(path) && altSuffix != null)
        {
            path = FilePath(altSuffix);
        }
        if (!File.Exists(path))
        {
            return null;
        }
        // LoadImage replaces the 2x2 size with the size of the image it decodes.
        Texture2D tex = new Texture2D(2, 2);
        tex.LoadImage(File.ReadAllBytes(path));
        // The name uses the requested suffix even when the alternate file was the one read.
        tex.name = uniqueID + suffix;
        return tex;
    }

    private void SaveTexture(Texture2D tex, string suffix)
    {
        if (tex != null)
        {
            // Always PNG-encoded, whatever the suffix says.
            File.WriteAllBytes(FilePath(suffix), tex.EncodeToPNG());
        }
    }

    #endregion

    #region Geometry

    public void OnMeshChanged()
    {
        if (onMeshChangedE != null)
        {
            onMeshChangedE();
        }
    }

    public Bounds GetBounds()
    {
        // No vertices gives a zero-size box at the origin.
        if (vertices == null || vertices.Length == 0)
        {
            return new Bounds(Vector3.zero, Vector3.zero);
        }
        // Starts at the first vertex with zero size and grows to include each vertex; for example,
        // vertices (0,0,0) and (2,4,0) give centre (1,2,0) and size (2,4,0).
        Bounds bounds = new Bounds(vertices[0], Vector3.zero);
        foreach (Vector3 v in vertices)
        {
            bounds.Encapsulate(v);
        }
        return bounds;
    }

    /// <summary>
    /// Bakes a scale, a turn and a move into the vertices (about the origin), as an imported
    /// mesh placed in a design is stored.
    /// </summary>
    public void ScaleAndRotate(float scale, Quaternion rotation, Vector3 position)
    {
        // Changes only the arrays in memory; neither a file nor isBaseDataLoaded is touched.
        if (vertices == null)
        {
            return;
        }
        for (int i = 0; i < vertices.Length; i++)
        {
            // Scale, then turn, then move: (1,0,0) with scale 2, a 90-degree turn about y and
            // position (0,1,0) becomes (0,0,-2) after the turn, then (0,1,-2).
            vertices[i] = rotation * (vertices[i] * scale) + position;
        }
        // Normals are only turned, since moving does not change a direction and a uniform scale
        // keeps their length.
        if (normals != null)
        {
            for (int i = 0; i < normals.Length; i++)
            {
                normals[i] = rotation * normals[i];
            }
        }
    }

    /// <summary>
    /// Takes the mesh's outline from its front face: the edges that only one front triangle
    /// uses, walked in order, become straight outline points (controls on the points).
    /// </summary>
    public void ExtractOutlinePoints()
    {
        if (vertices == null || triangles == null || vertices.Length == 0)
        {
            return;
        }
        // The front face is taken to be at the smallest z found in any vertex.
        float frontZ = float.MaxValue;
        foreach (Vector3 v in vertices)
        {
            frontZ = Mathf.Min(frontZ, v.z);
        }
        Dictionary<(Vector3, Vector3), int> edgeUse = new Dictionary<(Vector3, Vector3), int>();
        List<int[]> edges = new List<int[]>();
        // Only triangles whose three corners all lie within 0.001 of that z are counted; the loop
        // stops at the last whole triple of indices.
        for (int t = 0; t + 2 < triangles.Length; t += 3)
        {
            int a = triangles[t], b = triangles[t + 1], c = triangles[t + 2];
            if (Mathf.Abs(vertices[a].z - frontZ) > 0.001f || Mathf.Abs(vertices[b].z - frontZ) > 0.001f || Mathf.Abs(vertices[c].z - frontZ) > 0.001f)
            {
                continue;
            }
            foreach (int[] e in new int[][] { new int[] { a, b }, new int[] { b, c }, new int[] { c, a } })
            {
                (Vector3, Vector3) key = EdgeKey(vertices[e[0]], vertices[e[1]]);
                // Edges are counted by position, not by index, so two triangles that share an edge
                // through duplicated vertices still count it twice.
                int count;
                edgeUse.TryGetValue(key, out count);
                edgeUse[key] = count + 1;
                // Each edge is kept as an index pair in the triangle's winding order, so its
                // direction carries into the walk.
                edges.Add(e);
            }
        }
        // An edge used by a single front triangle lies on the boundary; each one maps its start
        // position to its end, and the first edge found from a given start is kept.
        Dictionary<Vector3, Vector3> next = new Dictionary<Vector3, Vector3>();
        foreach (int[] e in edges)
        {
            if (edgeUse[EdgeKey(vertices[e[0]], vertices[e[1]])] == 1 && !next.ContainsKey(vertices[e[0]]))
            {
                next[vertices[e[0]]] = vertices[e[1]];
            }
        }
        List<Vector3> outline = new List<Vector3>();
        // The walk starts at the first key the dictionary yields and follows next until it returns
        // to the start, reaches a position with no successor, or has added one point per boundary
        // edge. When there are several loops, such as a shape with a hole, only the loop that
        // holds the start point is collected.
        if (next.Count > 0)
        {
            Vector3 start = Vector3.zero;
            foreach (Vector3 k in next.Keys)
            {
                start = k;
                break;
            }
            Vector3 current = start;
            while (outline.Count < next.Count)
            {
                outline.Add(current);
                // On a miss, TryGetValue sets current to zero, but the loop ends before that value
                // is used.
                if (!next.TryGetValue(current, out current) || current == start)
                {
                    break;
                }
            }
        }
        points = outline.ToArray();
        // Both controls of each point sit on the point itself, so every segment is straight; every
        // natural flag stays false.
        controls = new Vector3[points.Length * 2];
        natural = new bool[points.Length];
        for (int i = 0; i < points.Length; i++)
        {
            controls[i * 2] = points[i];
            controls[i * 2 + 1] = points[i];
        }
    }

    /// <summary>
    /// Takes the outline from the current geometry, exactly as ExtractOutlinePoints does.
    /// </summary>
    public void ExtractOutlineFromText(TTFText text)
    {
        ExtractOutlinePoints();
    }

    /// <summary>An edge by its end positions, the same whichever way it is walked.</summary>
    private static (Vector3, Vector3) EdgeKey(Vector3 a, Vector3 b)
    {
        // Orders the two ends by x, then y, then z, so (a, b) and (b, a) give one key; for
        // example, (1,0,0) and (0,5,0) become ((0,5,0), (1,0,0)). The comparison is exact, so only
        // identical positions share a key.
        bool aFirst = a.x < b.x || (a.x == b.x && (a.y < b.y || (a.y == b.y && a.z <= b.z)));
        return aFirst ? (a, b) : (b, a);
    }

    #endregion

    /// <summary>
    /// A copy with its own geometry arrays, tags and names; the pictures are shared.
    /// </summary>
    public DataModelMesh Clone()
    {
        // Goes through serialized bytes, so the arrays, dictionaries and tag list are the copy's
        // own; the pictures and newShape are assigned directly, and no event subscribers carry
        // over.
        DataModelMesh copy = new DataModelMesh();
        copy.DoDeserializeMetadata(DoSerializeMetadata());
        // Skipped when the geometry was never loaded, so Clone never reads the .msh file; geometry
        // put straight into the arrays without a load is not copied either.
        if (isBaseDataLoaded)
        {
            copy.DoDeserializeBase(DoSerializeBase());
        }
        copy.texture = texture;
        copy.largeTexture = largeTexture;
        copy.extraTexture = extraTexture;
        copy.newShape = newShape;
        return copy;
    }
}
