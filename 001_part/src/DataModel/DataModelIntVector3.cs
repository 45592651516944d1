/*
 * A vector of three int components, x, y and z.
 */
using System;
using System.Collections.Generic;

namespace DataModel
{
    public partial class DataModelIntVector3
    {
        public int x;
        public int y;
        public int z;
    }
}
