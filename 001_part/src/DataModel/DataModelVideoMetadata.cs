/*
 * A stored video's id, name, owner, duration and last modification time.
 */
using System;
using System.Collections.Generic;

namespace DataModel
{
    public partial class DataModelVideoMetadata
    {
        public string uniqueID;
        public string name;
        public int ownerID;
        public float duration;
        public DateTime modificationDate;
    }
}
