/*
 * An integer box and the voxels recorded for it; the voxel list is empty at first.
 */
using System;
using System.Collections.Generic;

namespace DataModel
{
    public partial class DataModelBlockerEditedBox
    {
        public DataModelIntAABB box;
        public List<DataModelVoxel> voxels = new List<DataModelVoxel>();
    }
}
