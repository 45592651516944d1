/*
 * An integer box given by its min and max corners.
 */
using System;
using System.Collections.Generic;

namespace DataModel
{
    public partial class DataModelIntAABB
    {
        public DataModelIntVector3 min;
        public DataModelIntVector3 max;
    }
}
