/*
 * A mesh's stored geometry as lists: vertices, triangle indices, UVs and normals, outline points
 * with their control points and a natural flag per point, and attachment points and rotations.
 * DataModelMesh.DoSerializeBase fills it from Unity arrays and DoDeserializeBase turns it back
 * into arrays.
 */
using System;
using System.Collections.Generic;

namespace DataModel
{
    public partial class DataModelMeshBase
    {
        public string uniqueID;
        public List<SerializableVector3> vertices = new List<SerializableVector3>();
        public List<int> triangles = new List<int>();
        public List<SerializableVector2> uv = new List<SerializableVector2>();
        public List<SerializableVector3> normals = new List<SerializableVector3>();
        public List<SerializableVector3> points = new List<SerializableVector3>();
        public List<SerializableVector3> controls = new List<SerializableVector3>();
        public List<bool> natural = new List<bool>();
        public bool isFilled;
        public int vertexCount;
        public bool isText;
        public List<SerializableVector3> attachmentPoints = new List<SerializableVector3>();
        public List<SerializableVector3> attachmentRotations = new List<SerializableVector3>();
    }
}
