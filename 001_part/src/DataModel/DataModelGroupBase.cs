/*
 * A shape group: its UID and the ids of its shapes.
 */
using System;
using System.Collections.Generic;

namespace DataModel
{
    public partial class DataModelGroupBase
    {
        public string groupUID;
        public List<int> shapeIDs = new List<int>();
    }
}
