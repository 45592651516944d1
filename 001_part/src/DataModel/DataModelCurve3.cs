/*
 * A 3D curve: points with their normals and sizes, a tension value, a loop flag and a count of
 * length samples.
 */
using System;
using System.Collections.Generic;

namespace DataModel
{
    public partial class DataModelCurve3
    {
        public SerializableVector3[] points;
        public SerializableVector3[] normals;
        public float[] sizes;
        public float tension;
        public bool isLoop;
        public int lengthSamples;
    }
}
