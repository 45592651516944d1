// Stand-in of the Unity3D2Babylon exporter: SceneBuilder collects meshes (positions, normals, uvs and indices in
// the object's place, turned to the left-handed axes of Babylon.js by negating z) and materials, and writes them
// as a .babylon JSON file, <output folder>/<scene name>.babylon.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using UnityEngine;

namespace BabylonExport.Entities
{
    public class BabylonTexture
    {
        public string name;
        public float level = 1f;
        public bool hasAlpha;
        public int coordinatesIndex;
    }

    public class BabylonMaterial
    {
        public string name;
        public string id;
        public float alpha = 1f;
        public bool backFaceCulling = true;
    }

    public class BabylonPBRMaterial : BabylonMaterial
    {
        public bool useEmissiveAsIllumination;
        public bool useSpecularOverAlpha;
        public bool useRadianceOverAlpha;
        public float environmentIntensity = 1f;
        public BabylonTexture albedoTexture;
        public BabylonTexture reflectivityTexture;
    }

    public class BabylonMesh
    {
        public string name, id, materialId;
        public float[] position, rotation, scaling;
        public float[] positions, normals, uvs;
        public int[] indices;
    }
}

namespace Unity3D2Babylon
{
    using BabylonExport.Entities;

    public class ExportationOptions
    {
    }

    public class SceneBuilder
    {
        readonly string outputPath, sceneName;
        readonly List<BabylonMesh> meshes = new List<BabylonMesh>();
        readonly List<BabylonMaterial> pendingMaterials = new List<BabylonMaterial>();
        readonly List<BabylonMaterial> materials = new List<BabylonMaterial>();

        /// <summary>
        /// The options argument is neither kept nor read in this stub, whereas the Unity3D2Babylon
        /// SceneBuilder keeps its exportation options for the export.
        /// </summary>
        public SceneBuilder(string outputPath, string sceneName, ExportationOptions options)
        {
            this.outputPath = outputPath; this.sceneName = sceneName;
        }

        public string OutputFile { get { return Path.Combine(outputPath, sceneName + ".babylon"); } }

        public void AddMaterial(BabylonMaterial material) { if (material != null) pendingMaterials.Add(material); }

        public void StoreMaterials()
        {
            foreach (var m in pendingMaterials) if (!materials.Any(x => x.id == m.id)) materials.Add(m);
            pendingMaterials.Clear();
        }

        static float[] Flat(IEnumerable<Vector3> vs, bool flipZ) { return vs.SelectMany(v => new[] { v.x, v.y, flipZ ? -v.z : v.z }).ToArray(); }

        public BabylonMesh ConvertUnityMeshToBabylon(Mesh mesh, Transform transform, GameObject gameObject, float progress)
        {
            if (mesh == null) return null;
            var tris = mesh.triangles;
            var indices = new int[tris.Length];
            for (int i = 0; i + 2 < tris.Length; i += 3) { indices[i] = tris[i]; indices[i + 1] = tris[i + 2]; indices[i + 2] = tris[i + 1]; }
            var renderer = gameObject != null ? gameObject.GetComponent<Renderer>() : null;
            var q = transform.localRotation.eulerAngles * Mathf.Deg2Rad;
            var b = new BabylonMesh
            {
                name = gameObject != null ? gameObject.name : mesh.name,
                id = Guid.NewGuid().ToString(),
                materialId = materials.Count > 0 ? materials[materials.Count - 1].id : (renderer != null && renderer.sharedMaterial != null ? renderer.sharedMaterial.name : null),
                position = new[] { transform.localPosition.x, transform.localPosition.y, -transform.localPosition.z },
                rotation = new[] { -q.x, -q.y, q.z },
                scaling = new[] { transform.localScale.x, transform.localScale.y, transform.localScale.z },
                positions = Flat(mesh.vertices, true),
                normals = Flat(mesh.normals ?? new Vector3[0], true),
                uvs = (mesh.uv ?? new Vector2[0]).SelectMany(u => new[] { u.x, u.y }).ToArray(),
                indices = indices
            };
            meshes.Add(b);
            return b;
        }

        public void WriteToBabylonFile()
        {
            Directory.CreateDirectory(outputPath);
            // Cameras and lights are always written as empty arrays here, whereas the
            // Unity3D2Babylon exporter writes the scene's cameras and lights into the file.
            var scene = new Dictionary<string, object>
            {
                ["autoClear"] = true,
                ["producer"] = new Dictionary<string, object> { ["name"] = "Unity", ["file"] = sceneName },
                ["materials"] = materials.Cast<object>().ToArray(),
                ["meshes"] = meshes.ToArray(),
                ["cameras"] = new object[0],
                ["lights"] = new object[0],
            };
            File.WriteAllText(OutputFile, JsonSerializer.Serialize(scene, new JsonSerializerOptions { IncludeFields = true }));
        }
    }
}
