// Stand-in of the PicaVoxel plugin: a real voxel volume. A Volume holds frames (child objects "Frame N", each
// with a "Chunks" child); a Frame holds XSize*YSize*ZSize voxels; a voxel whose data is 0 is empty. Positions
// convert between voxel indices and world space (voxel centres, VoxelSize apart, from the volume's position).
// UpdateAllChunks builds the chunk meshes (faces of filled voxels that border empty space); nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PicaVoxel
{
    /// <summary>
    /// Voxels live in one flat array per Frame, with x varying fastest, then y, then z.
    /// EnsureVoxels replaces that array with an empty one whenever its length no longer equals
    /// XSize*YSize*ZSize, so every Frame method that touches the array calls it first. Volume
    /// passes its point, position and voxel calls to GetCurrentFrame. GetCurrentFrame adds a frame
    /// when the list is empty and clamps CurrentFrame into the list's range, so an index that is
    /// too low or too high reads the first or last frame. Reads outside a frame give null, and
    /// writes there are dropped. Resize copies the overlapping corner of the old array into a new
    /// one, and UpdateAllChunks detaches and destroys the old chunk objects before it builds new
    /// ones from the current voxels.
    /// </summary>
    public enum VoxelState : byte { Inactive = 0, Active = 1, Hidden = 2 }

    [Serializable]
    public struct Voxel
    {
        public byte _data;
        public byte Value;
        public Color32 Color;

        /// <summary>The voxel's colour index; 0 is an empty voxel.</summary>
        public byte data { get { return _data; } set { _data = value; } }
        public bool Active { get { return _data != 0; } }
        public VoxelState State { get { return _data != 0 ? VoxelState.Active : VoxelState.Inactive; } }
    }

    [Serializable]
    public struct PicaVoxelPoint : IEquatable<PicaVoxelPoint>
    {
        public int X, Y, Z;

        public PicaVoxelPoint(int x, int y, int z) { X = x; Y = y; Z = z; }
        public PicaVoxelPoint(Vector3 v) { X = (int)v.x; Y = (int)v.y; Z = (int)v.z; }

        public static PicaVoxelPoint operator +(PicaVoxelPoint a, PicaVoxelPoint b) { return new PicaVoxelPoint(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
        public static PicaVoxelPoint operator -(PicaVoxelPoint a, PicaVoxelPoint b) { return new PicaVoxelPoint(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }
        public static bool operator ==(PicaVoxelPoint a, PicaVoxelPoint b) { return a.Equals(b); }
        public static bool operator !=(PicaVoxelPoint a, PicaVoxelPoint b) { return !a.Equals(b); }
        public bool Equals(PicaVoxelPoint o) { return X == o.X && Y == o.Y && Z == o.Z; }
        public override bool Equals(object obj) { return obj is PicaVoxelPoint p && Equals(p); }
        public override int GetHashCode() { return (X * 73856093) ^ (Y * 19349663) ^ (Z * 83492791); }
        public override string ToString() { return "(" + X + "," + Y + "," + Z + ")"; }
    }

    [Serializable]
    public class PicaVoxelBox
    {
        public PicaVoxelPoint BottomLeftFront, TopRightBack;

        public PicaVoxelBox(int x1, int y1, int z1, int x2, int y2, int z2)
        {
            BottomLeftFront = new PicaVoxelPoint(Math.Min(x1, x2), Math.Min(y1, y2), Math.Min(z1, z2));
            TopRightBack = new PicaVoxelPoint(Math.Max(x1, x2), Math.Max(y1, y2), Math.Max(z1, z2));
        }

        public PicaVoxelBox(PicaVoxelPoint a, PicaVoxelPoint b) : this(a.X, a.Y, a.Z, b.X, b.Y, b.Z) { }

        public bool Contains(PicaVoxelPoint p)
        {
            return p.X >= BottomLeftFront.X && p.X <= TopRightBack.X && p.Y >= BottomLeftFront.Y && p.Y <= TopRightBack.Y && p.Z >= BottomLeftFront.Z && p.Z <= TopRightBack.Z;
        }
    }

    public class Frame : MonoBehaviour
    {
        public Volume ParentVolume;
        public int XSize = 32, YSize = 32, ZSize = 32;
        public Voxel[] Voxels;
        public Voxel[] EditingVoxels;
        public bool isEditingVoxels;
        public int ChunkUpdates, ColliderGenerations;

        void Awake() { EnsureVoxels(); }

        internal void EnsureVoxels()
        {
            if (Voxels == null || Voxels.Length != XSize * YSize * ZSize) Voxels = new Voxel[XSize * YSize * ZSize];
        }

        /// <summary>Changes the frame's size, keeping the voxels that still fit.</summary>
        public void Resize(int x, int y, int z)
        {
            EnsureVoxels();
            var old = Voxels; int ox = XSize, oy = YSize, oz = ZSize;
            XSize = x; YSize = y; ZSize = z;
            Voxels = new Voxel[x * y * z];
            for (int k = 0; k < Math.Min(oz, z); k++)
                for (int j = 0; j < Math.Min(oy, y); j++)
                    for (int i = 0; i < Math.Min(ox, x); i++)
                        Voxels[Index(i, j, k)] = old[i + ox * (j + oy * k)];
        }

        /// <summary>True when a filled voxel lies outside the given size.</summary>
        public bool HasVoxelsOutside(int x, int y, int z)
        {
            EnsureVoxels();
            for (int k = 0; k < ZSize; k++)
                for (int j = 0; j < YSize; j++)
                    for (int i = 0; i < XSize; i++)
                        if ((i >= x || j >= y || k >= z) && Voxels[Index(i, j, k)].Active) return true;
            return false;
        }

        public bool IsPointOutsideOfFrame(PicaVoxelPoint p) { return p.X < 0 || p.Y < 0 || p.Z < 0 || p.X >= XSize || p.Y >= YSize || p.Z >= ZSize; }
        int Index(int x, int y, int z) { return x + XSize * (y + YSize * z); }

        public Voxel? GetVoxelAtArrayPosition(int x, int y, int z)
        {
            EnsureVoxels();
            if (IsPointOutsideOfFrame(new PicaVoxelPoint(x, y, z))) return null;
            return Voxels[Index(x, y, z)];
        }

        public void SetVoxelAtArrayPosition(PicaVoxelPoint p, Voxel v)
        {
            EnsureVoxels();
            if (!IsPointOutsideOfFrame(p)) Voxels[Index(p.X, p.Y, p.Z)] = v;
        }

        float Size { get { return ParentVolume != null ? ParentVolume.VoxelSize : 0.1f; } }
        Vector3 Origin { get { return ParentVolume != null ? ParentVolume.transform.position : transform.position; } }

        public Vector3 GetVoxelWorldPosition(int x, int y, int z) { return Origin + new Vector3(x + 0.5f, y + 0.5f, z + 0.5f) * Size; }
        public Vector3 GetVoxelWorldPosition(PicaVoxelPoint p) { return GetVoxelWorldPosition(p.X, p.Y, p.Z); }

        public PicaVoxelPoint GetVoxelArrayPosition(Vector3 worldPosition)
        {
            var local = (worldPosition - Origin) / Size;
            return new PicaVoxelPoint(Mathf.FloorToInt(local.x), Mathf.FloorToInt(local.y), Mathf.FloorToInt(local.z));
        }

        public Voxel? GetVoxelAtWorldPosition(Vector3 worldPosition)
        {
            var p = GetVoxelArrayPosition(worldPosition);
            return GetVoxelAtArrayPosition(p.X, p.Y, p.Z);
        }

        public const int ChunkSize = 16;

        /// <summary>Rebuilds the chunk meshes under the frame's "Chunks" object: one object per 16-voxel chunk
        /// that holds filled voxels, with a mesh of the voxel faces that border empty space.</summary>
        public void UpdateAllChunks()
        {
            ChunkUpdates++;
            EnsureVoxels();
            var chunksT = transform.Find("Chunks");
            if (chunksT == null) { chunksT = new GameObject("Chunks").transform; chunksT.SetParent(transform, false); }
            for (int i = chunksT.childCount - 1; i >= 0; i--) { var c = chunksT.GetChild(i).gameObject; c.transform.SetParent(null, false); Destroy(c); }
            float size = Size;
            for (int cz = 0; cz < ZSize; cz += ChunkSize)
                for (int cy = 0; cy < YSize; cy += ChunkSize)
                    for (int cx = 0; cx < XSize; cx += ChunkSize)
                    {
                        var verts = new List<Vector3>(); var cols = new List<Color32>(); var tris = new List<int>();
                        for (int z = cz; z < Math.Min(ZSize, cz + ChunkSize); z++)
                            for (int y = cy; y < Math.Min(YSize, cy + ChunkSize); y++)
                                for (int x = cx; x < Math.Min(XSize, cx + ChunkSize); x++)
                                {
                                    var v = Voxels[Index(x, y, z)];
                                    if (!v.Active) continue;
                                    var colour = v.Color.a == 0 ? new Color32(255, 255, 255, 255) : v.Color;
                                    var at = new Vector3(x - cx, y - cy, z - cz);
                                    for (int f = 0; f < 6; f++)
                                    {
                                        var n = FaceNormals[f];
                                        var nb = GetVoxelAtArrayPosition(x + (int)n.x, y + (int)n.y, z + (int)n.z);
                                        if (nb.HasValue && nb.Value.Active) continue;
                                        int b = verts.Count;
                                        for (int k = 0; k < 4; k++) { verts.Add((at + FaceCorners[f, k]) * size); cols.Add(colour); }
                                        tris.AddRange(new[] { b, b + 1, b + 2, b, b + 2, b + 3 });
                                    }
                                }
                        if (verts.Count == 0) continue;
                        var go = new GameObject("Chunk (" + cx / ChunkSize + "," + cy / ChunkSize + "," + cz / ChunkSize + ")");
                        go.transform.SetParent(chunksT, false);
                        go.transform.localPosition = new Vector3(cx, cy, cz) * size;
                        var mesh = new Mesh { name = go.name };
                        mesh.vertices = verts.ToArray(); mesh.colors32 = cols.ToArray(); mesh.triangles = tris.ToArray();
                        mesh.RecalculateNormals(); mesh.RecalculateBounds();
                        go.AddComponent<MeshFilter>().sharedMesh = mesh;
                        var r = go.AddComponent<MeshRenderer>();
                        if (ParentVolume != null && ParentVolume.Material != null) r.sharedMaterial = ParentVolume.Material;
                    }
        }

        static readonly Vector3[] FaceNormals = { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };
        // corners of each face, ordered so that cross(b - a, c - a) points out of the voxel
        static readonly Vector3[,] FaceCorners =
        {
            { new Vector3(1, 0, 0), new Vector3(1, 1, 0), new Vector3(1, 1, 1), new Vector3(1, 0, 1) },
            { new Vector3(0, 0, 1), new Vector3(0, 1, 1), new Vector3(0, 1, 0), new Vector3(0, 0, 0) },
            { new Vector3(0, 1, 0), new Vector3(0, 1, 1), new Vector3(1, 1, 1), new Vector3(1, 1, 0) },
            { new Vector3(0, 0, 0), new Vector3(1, 0, 0), new Vector3(1, 0, 1), new Vector3(0, 0, 1) },
            { new Vector3(1, 0, 1), new Vector3(1, 1, 1), new Vector3(0, 1, 1), new Vector3(0, 0, 1) },
            { new Vector3(0, 0, 0), new Vector3(0, 1, 0), new Vector3(1, 1, 0), new Vector3(1, 0, 0) },
        };

        /// <summary>Counts the calls; colliders are physics, which the engine stand-in does not run.</summary>
        public void GenerateMeshColliders() { ColliderGenerations++; }
    }

    public class Volume : MonoBehaviour
    {
        public int XSize = 32, YSize = 32, ZSize = 32;
        public float VoxelSize = 0.1f;
        public Material Material;
        public List<Frame> Frames = new List<Frame>();
        public int CurrentFrame;

        void Awake() { if (Frames.Count == 0) AddFrame(); }

        public Frame AddFrame()
        {
            var go = new GameObject("Frame " + (Frames.Count + 1));
            go.transform.SetParent(transform, false);
            new GameObject("Chunks").transform.SetParent(go.transform, false);
            var frame = go.AddComponent<Frame>();
            frame.ParentVolume = this; frame.XSize = XSize; frame.YSize = YSize; frame.ZSize = ZSize;
            frame.EnsureVoxels();
            Frames.Add(frame);
            return frame;
        }

        public Frame GetCurrentFrame()
        {
            if (Frames.Count == 0) AddFrame();
            return Frames[Mathf.Clamp(CurrentFrame, 0, Frames.Count - 1)];
        }

        public bool IsPointOutsideOfFrame(PicaVoxelPoint p) { return GetCurrentFrame().IsPointOutsideOfFrame(p); }
        public PicaVoxelPoint GetVoxelArrayPosition(Vector3 worldPosition) { return GetCurrentFrame().GetVoxelArrayPosition(worldPosition); }
        public Vector3 GetVoxelWorldPosition(int x, int y, int z) { return GetCurrentFrame().GetVoxelWorldPosition(x, y, z); }
        public Voxel? GetVoxelAtArrayPosition(PicaVoxelPoint p, bool ignoreInactive = false) { return GetCurrentFrame().GetVoxelAtArrayPosition(p.X, p.Y, p.Z); }
        public Voxel? GetVoxelAtWorldPosition(Vector3 worldPosition) { return GetCurrentFrame().GetVoxelAtWorldPosition(worldPosition); }

        public void SetVoxelAtArrayPosition(PicaVoxelPoint p, Voxel v, bool updateImmediately = false)
        {
            var f = GetCurrentFrame();
            f.SetVoxelAtArrayPosition(p, v);
            if (updateImmediately) f.UpdateAllChunks();
        }

        public void UpdateAllChunks() { foreach (var f in Frames) f.UpdateAllChunks(); }

        public bool WillWeLoseDataAtNewSize(int x, int y, int z) { return GetCurrentFrame().HasVoxelsOutside(x, y, z); }

        /// <summary>Resizes the current frame (its voxels that fit stay) and rebuilds it.</summary>
        public void ChangeCurrentFrameSize(int x, int y, int z, bool quiet = false)
        {
            XSize = x; YSize = y; ZSize = z;
            var f = GetCurrentFrame();
            f.Resize(x, y, z);
            f.UpdateAllChunks();
        }

        /// <summary>Sets the size of the volume and of all its frames.</summary>
        public void SetBounds(int x, int y, int z)
        {
            XSize = x; YSize = y; ZSize = z;
            foreach (var f in Frames) f.Resize(x, y, z);
        }
    }
}
