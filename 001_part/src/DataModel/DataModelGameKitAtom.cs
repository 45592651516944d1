/*
 * One typed game kit value: a DataModelGameKitDataType tag, with slots for two strings, an int, a
 * float and three vectors.
 */
using System;
using System.Collections.Generic;

namespace DataModel
{
    public partial class DataModelGameKitAtom
    {
        public DataModelGameKitDataType type;
        public string str;
        public string str2;
        public int i;
        public float f;
        public SerializableVector3 v0;
        public SerializableVector3 v1;
        public SerializableVector3 v2;
    }
}
