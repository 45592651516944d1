/*
 * Writes Unity meshes as a Wavefront OBJ file with a companion MTL file. MeshesToFile and
 * MeshToFile first reset the shared static index offsets. They then stream each mesh's text from
 * MeshToString into one .obj, recording every material by name along the way, and finally
 * MaterialsToFile writes the .mtl. Because the offsets are shared static state, each export must
 * begin with PrepareFileWrite, and meshes are numbered in the order they are written.
 */
using UnityEngine;
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Globalization;

public class ObjExporter {
	
	/// <summary>
	/// Count of vertices already written to the current file; OBJ indices are global, so each
	/// mesh's face indices are shifted by this. normalOffset and uvOffset do the same for vn and vt
	/// lines.
	/// </summary>
	private static int vertexOffset = 0;
	
	private static int normalOffset = 0;
	
	private static int uvOffset = 0;
    
   
    private static string MeshToString(MeshFilter mf, Dictionary<string, ObjMaterial> materialList) {
		Mesh m = mf.sharedMesh;
		
		// Requires a Renderer on the same object with at least one shared material per submesh,
		// since materials are indexed by submesh number.
		Material[] mats = mf.GetComponent<Renderer>().sharedMaterials;
		
		StringBuilder sb = new StringBuilder();

		sb.Append("g ").Append(mf.name).Append("\n");

		foreach(Vector3 vv in m.vertices) 
		{
			// Positions and normals are baked into world space through the object's transform
			// before X is negated.
			Vector3 v = mf.transform.TransformPoint(vv);
        	sb.Append(string.Format(CultureInfo.InvariantCulture, "v {0} {1} {2}\n",-v.x,v.y,v.z));
		}
		sb.Append("\n");
		foreach(Vector3 nn in m.normals) 
		{
			Vector3 v = mf.transform.TransformDirection(nn);
			sb.Append(string.Format(CultureInfo.InvariantCulture, "vn {0} {1} {2}\n",-v.x, v.y, v.z));
		}
		sb.Append("\n");
		foreach(Vector3 v in m.uv) 
		{
			sb.Append(string.Format(CultureInfo.InvariantCulture, "vt {0} {1}\n", v.x, v.y));
		}
		for (int material=0; material < m.subMeshCount; material ++) 
		{
			sb.Append("\n");
			
			sb.Append("usemtl ").Append(mats[material].name).Append("\n");
			sb.Append("usemap ").Append(mats[material].name).Append("\n");
			
			ObjMaterial objMaterial;
			
			try {
				
				objMaterial = new ObjMaterial();
				
				objMaterial.name = mats[material].name;
				
				if (mats[material].mainTexture) {
					// The texture name recorded is the material's own name, not a texture path.
					objMaterial.textureName = mats[material].name;
				}
				else objMaterial.textureName = null;
			
				// Dictionary.Add throws on a repeated name, so each material name is recorded
				// once, from the first mesh that uses it.
				materialList.Add(objMaterial.name, objMaterial);
			
			}
			catch (ArgumentException) {
				//Already in the dictionary
			}
			
			
			int[] triangles = m.GetTriangles(material);
			
			for (int i=0;i<triangles.Length;i+=3) 
			{
            	// The first two indices are swapped to undo the mirror from negating X. OBJ
            	// indices start at 1 and count across the whole file, hence +1 plus the running
            	// offset of each attribute: vertex, then uv, then normal.
            	sb.Append(string.Format("f {1}/{4}/{7} {0}/{3}/{6} {2}/{5}/{8}\n", 
        		    triangles[i]+1 + vertexOffset, triangles[i+1]+1 + vertexOffset, triangles[i+2]+1 + vertexOffset,
        		    triangles[i]+1 + uvOffset, triangles[i+1]+1 + uvOffset, triangles[i+2]+1 + uvOffset,
        		    triangles[i]+1 + normalOffset, triangles[i+1]+1 + normalOffset, triangles[i+2]+1 + normalOffset));
			}
		}

		// Example: after a first mesh of 100 vertices, index 0 in the next mesh is written as
		// 0+1+100 = 101.
		vertexOffset += m.vertices.Length;
		normalOffset += m.normals.Length;
		uvOffset += m.uv.Length;

		return sb.ToString();
	}
	
	private static void Clear () {
		vertexOffset = 0;
		normalOffset = 0;
		uvOffset = 0;
	}
	
	private static Dictionary<string, ObjMaterial> PrepareFileWrite () {
		
		Clear();
		
		return new Dictionary<string, ObjMaterial>();
		
	}
	
	private static void MaterialsToFile(Dictionary<string, ObjMaterial> materialList, string folder, string filename) {
		using (StreamWriter sw = new StreamWriter(folder + "/" + filename + ".mtl")) {
		
			foreach( KeyValuePair<string, ObjMaterial> kvp in materialList ) {
				
				sw.Write("\n");
				sw.Write("newmtl {0}\n", kvp.Key);
				// Every material gets the same fixed ambient, diffuse, specular, opacity,
				// shininess and illumination values.
				sw.Write("Ka  0.6 0.6 0.6\n");
				sw.Write("Kd  0.6 0.6 0.6\n");
				sw.Write("Ks  0.9 0.9 0.9\n");
				sw.Write("d  1.0\n");
				sw.Write("Ns  0.0\n");
				sw.Write("illum 2\n");
				
				if (kvp.Value.textureName != null) {
	
					string destinationFile = kvp.Value.textureName;
				
					
					// Keeps only the part after the last '/', so the copy lands directly in folder
					// and map_Kd uses a bare file name.
					int stripIndex = destinationFile.LastIndexOf('/');
					if (stripIndex >= 0)
						destinationFile = destinationFile.Substring(stripIndex + 1).Trim();
					
					string relativeFile = destinationFile;

					destinationFile = folder + "/" + destinationFile;
					
					Debug.Log("Copying texture from " + kvp.Value.textureName + " to " + destinationFile);
					
					// A failed copy, including one where the destination already exists, is
					// ignored, and map_Kd is still written.
					try {
						//Copy the source file
						File.Copy(kvp.Value.textureName, destinationFile);
					}
					catch {
						
					}

					sw.Write("map_Kd {0}", relativeFile);
				
				}

				sw.Write("\n\n\n");
				
			}
		
		
		}
	}
	
	public static void MeshToFile(MeshFilter mf, string folder, string filename) {
		
		Dictionary<string, ObjMaterial> materialList = PrepareFileWrite();
	
		using (StreamWriter sw = new StreamWriter(folder + "/" + filename + ".obj")) 
		{
			sw.Write("mtllib ./" + filename + ".mtl" + "\n");
			sw.Write(MeshToString(mf, materialList));
		}
		
		MaterialsToFile(materialList, folder, filename);
	}
	
	public static void MeshesToFile(MeshFilter[] mf, string folder, string filename) {
		
		// Creates folder if needed; MeshToFile does not, so its folder must already exist.
		Directory.CreateDirectory(folder);
		
		Dictionary<string, ObjMaterial> materialList = PrepareFileWrite();
	
		using (StreamWriter sw = new StreamWriter(folder + "/" + filename + ".obj")) 
		{
			sw.Write("mtllib ./" + filename + ".mtl" + "\n");
			
			for (int i=0;i<mf.Length;i++) {
				sw.Write(MeshToString(mf[i], materialList));	
			}
		}
		
		MaterialsToFile(materialList, folder, filename);
	}
}
