/*
 * One voxel: its integer position, a byte value and a colour.
 */
using System;
using System.Collections.Generic;

namespace DataModel
{
    public partial class DataModelVoxel
    {
        public DataModelIntVector3 position;
        public byte value;
        public SerializableColor color;
    }
}
