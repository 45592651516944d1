/*
 * Turns STL bytes into engine meshes, and engine meshes back into a binary STL file.
 * ImportMeshesFromData uses IsBinary to pick the binary or the ASCII reader. Both readers convert
 * each point with ToEngine and hand flat, unshared corner lists to BuildMesh, which reverses each
 * triangle's winding. ExportBinary goes the other way: it walks each filter's triangles in world
 * space, swaps axes with ToStl, reverses the winding again and writes one 50-byte record per
 * triangle. No state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

/// <summary>
/// Reads and writes STL files. Import takes binary or ASCII STL (one mesh per ASCII solid);
/// export writes binary STL of the meshes' world positions. STL is right-handed with Z up and the
/// engine left-handed with Y up, so Y and Z swap both ways and the winding turns round.
/// </summary>
public static class STL
{
    public static Mesh[] ImportMeshesFromData(byte[] data)
    {
        // Fewer than 15 bytes give an empty array without any parsing.
        if (data == null || data.Length < 15)
        {
            return new Mesh[0];
        }
        if (IsBinary(data))
        {
            return new[] { ReadBinary(data) };
        }
        return ReadAscii(Encoding.ASCII.GetString(data));
    }

    // A binary file is 84 bytes of header and count, then 50 bytes a facet. An ASCII file may
    // start with "solid" as binary headers sometimes do, so the size decides.
    static bool IsBinary(byte[] data)
    {
        if (data.Length >= 84)
        {
            uint count = BitConverter.ToUInt32(data, 80);
            // The long arithmetic keeps a huge facet count from overflowing; a count of 2, for
            // example, matches only a length of exactly 184 bytes.
            if (84L + 50L * count == data.Length)
            {
                return true;
            }
        }
        // Only the first 256 bytes are read, with leading whitespace skipped, to look for the
        // keyword.
        string start = Encoding.ASCII.GetString(data, 0, Math.Min(data.Length, 256)).TrimStart();
        return !start.StartsWith("solid", StringComparison.OrdinalIgnoreCase);
    }

    static Mesh ReadBinary(byte[] data)
    {
        // The header's count is capped by what the bytes can hold: a count of 10 in a 254-byte
        // file gives (254-84)/50 = 3 facets.
        int count = (int)Math.Min(BitConverter.ToUInt32(data, 80), (uint)((data.Length - 84) / 50));
        Vector3[] vertices = new Vector3[count * 3];
        Vector3[] normals = new Vector3[count * 3];
        int offset = 84;
        for (int f = 0; f < count; f++)
        {
            // Each record holds the normal, then corners at offsets 12, 24 and 36, then a 2-byte
            // attribute that the step of 50 skips.
            Vector3 normal = ToEngine(ReadVector(data, offset));
            for (int c = 0; c < 3; c++)
            {
                vertices[f * 3 + c] = ToEngine(ReadVector(data, offset + 12 + c * 12));
                // Every corner of a facet carries the facet's normal.
                normals[f * 3 + c] = normal;
            }
            offset += 50;
        }
        return BuildMesh("STL", vertices, normals);
    }

    static Vector3 ReadVector(byte[] data, int offset)
    {
        return new Vector3(BitConverter.ToSingle(data, offset), BitConverter.ToSingle(data, offset + 4), BitConverter.ToSingle(data, offset + 8));
    }

    static Mesh[] ReadAscii(string text)
    {
        List<Mesh> meshes = new List<Mesh>();
        List<Vector3> vertices = new List<Vector3>();
        List<Vector3> normals = new List<Vector3>();
        List<Vector3> facet = new List<Vector3>();
        Vector3 normal = Vector3.zero;
        string name = "STL";
        using (StringReader reader = new StringReader(text))
        {
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                // Tokens are split on spaces or tabs and keywords matched case-insensitively;
                // other keywords, such as outer loop, fall through the switch unused.
                string[] parts = line.Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0)
                {
                    continue;
                }
                switch (parts[0].ToLowerInvariant())
                {
                    case "solid":
                        // A new solid drops any triangles gathered since the last endsolid.
                        name = parts.Length > 1 ? string.Join(" ", parts, 1, parts.Length - 1) : "STL";
                        vertices.Clear();
                        normals.Clear();
                        break;
                    case "facet":
                        // The line is read as facet normal nx ny nz; with fewer tokens the normal
                        // is zero, which can later let BuildMesh compute normals itself.
                        normal = parts.Length >= 5 ? ToEngine(ParseVector(parts, 2)) : Vector3.zero;
                        facet.Clear();
                        break;
                    case "vertex":
                        facet.Add(ToEngine(ParseVector(parts, 1)));
                        break;
                    case "endfacet":
                        // A polygon facet is cut into a fan of triangles.
                        for (int i = 1; i + 1 < facet.Count; i++)
                        {
                            // Four corners give triangles (0,1,2) and (0,2,3); fewer than three
                            // corners give none.
                            vertices.Add(facet[0]);
                            vertices.Add(facet[i]);
                            vertices.Add(facet[i + 1]);
                            normals.Add(normal);
                            normals.Add(normal);
                            normals.Add(normal);
                        }
                        facet.Clear();
                        break;
                    case "endsolid":
                        // Each endsolid builds a mesh, even one with no triangles.
                        meshes.Add(BuildMesh(name, vertices.ToArray(), normals.ToArray()));
                        vertices.Clear();
                        normals.Clear();
                        break;
                }
            }
        }
        // Triangles left without a closing endsolid still become a mesh.
        if (vertices.Count > 0)
        {
            meshes.Add(BuildMesh(name, vertices.ToArray(), normals.ToArray()));
        }
        return meshes.ToArray();
    }

    static Vector3 ParseVector(string[] parts, int start)
    {
        // Parsing with the invariant culture reads a decimal point the same in every locale; a
        // token that is not a number throws.
        return new Vector3(
            float.Parse(parts[start], NumberStyles.Float, CultureInfo.InvariantCulture),
            float.Parse(parts[start + 1], NumberStyles.Float, CultureInfo.InvariantCulture),
            float.Parse(parts[start + 2], NumberStyles.Float, CultureInfo.InvariantCulture));
    }

    // Facet corners stay unshared; the swap of Y and Z mirrors the mesh, so each triangle's second
    // and third corners change places to keep its face outward.
    static Mesh BuildMesh(string name, Vector3[] vertices, Vector3[] normals)
    {
        int[] triangles = new int[vertices.Length];
        // With corners 0, 1, 2 the triangle becomes 0, 2, 1. If the vertex count is not a multiple
        // of three, the trailing indices stay zero.
        for (int i = 0; i + 2 < vertices.Length; i += 3)
        {
            triangles[i] = i;
            triangles[i + 1] = i + 2;
            triangles[i + 2] = i + 1;
        }
        Mesh mesh = new Mesh();
        mesh.name = name;
        mesh.vertices = vertices;
        mesh.triangles = triangles;
        // Supplied normals are used only if at least one is nonzero; otherwise the engine computes
        // them from the triangles.
        bool hasNormals = false;
        foreach (Vector3 n in normals)
        {
            if (n != Vector3.zero)
            {
                hasNormals = true;
                break;
            }
        }
        if (hasNormals)
        {
            mesh.normals = normals;
        }
        else
        {
            mesh.RecalculateNormals();
        }
        mesh.RecalculateBounds();
        return mesh;
    }

    static Vector3 ToEngine(Vector3 v)
    {
        return new Vector3(v.x, v.z, v.y);
    }

    static Vector3 ToStl(Vector3 v)
    {
        // The swap is its own inverse, so ToStl undoes ToEngine.
        return new Vector3(v.x, v.z, v.y);
    }

    /// <summary>Writes the meshes of the filters, in world space, into one binary STL file.</summary>
    public static bool ExportBinary(MeshFilter[] meshFilters, string path)
    {
        List<Vector3> corners = new List<Vector3>();
        foreach (MeshFilter filter in meshFilters)
        {
            if (filter == null)
            {
                continue;
            }
            Mesh mesh = filter.sharedMesh;
            if (mesh == null)
            {
                continue;
            }
            Vector3[] vertices = mesh.vertices;
            int[] triangles = mesh.triangles;
            Transform transform = filter.transform;
            // Corners are taken in the order 0, 2, 1, undoing the winding swap that BuildMesh
            // makes on import, and each is moved into world space before its axes are swapped.
            for (int i = 0; i + 2 < triangles.Length; i += 3)
            {
                corners.Add(ToStl(transform.TransformPoint(vertices[triangles[i]])));
                corners.Add(ToStl(transform.TransformPoint(vertices[triangles[i + 2]])));
                corners.Add(ToStl(transform.TransformPoint(vertices[triangles[i + 1]])));
            }
        }
        try
        {
            // The target folder is created when missing; any failure from here on is logged and
            // reported as false.
            string directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }
            using (BinaryWriter writer = new BinaryWriter(File.Create(path)))
            {
                byte[] header = new byte[80];
                // The header holds STL and the file name in ASCII, cut at 76 characters, with zero
                // bytes after; for out/cube.stl it starts with STL cube.
                Encoding.ASCII.GetBytes("STL " + Path.GetFileNameWithoutExtension(path), 0, Math.Min(76, 4 + Path.GetFileNameWithoutExtension(path).Length), header, 0);
                writer.Write(header);
                // The facet count follows the 80-byte header, at offset 80, where IsBinary and
                // ReadBinary read it.
                writer.Write((uint)(corners.Count / 3));
                for (int i = 0; i < corners.Count; i += 3)
                {
                    // The normal is computed from each triangle's STL-space corners, not taken
                    // from the mesh; a degenerate triangle gets a zero normal.
                    Vector3 normal = Vector3.Cross(corners[i + 1] - corners[i], corners[i + 2] - corners[i]).normalized;
                    WriteVector(writer, normal);
                    WriteVector(writer, corners[i]);
                    WriteVector(writer, corners[i + 1]);
                    WriteVector(writer, corners[i + 2]);
                    // The attribute field is written as zero, which completes the 50-byte record.
                    writer.Write((ushort)0);
                }
            }
            return true;
        }
        catch (Exception e)
        {
            Debug.LogError("STL export to " + path + " failed: " + e.Message);
            return false;
        }
    }

    static void WriteVector(BinaryWriter writer, Vector3 v)
    {
        // BinaryWriter writes each float as four little-endian bytes, giving the 12-byte vectors
        // that ReadVector reads.
        writer.Write(v.x);
        writer.Write(v.y);
        writer.Write(v.z);
    }
}
