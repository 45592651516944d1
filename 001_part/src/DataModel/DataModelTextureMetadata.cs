/*
 * A stored texture's id, name, owner, width and height in pixels, and last modification time.
 */
using System;
using System.Collections.Generic;

namespace DataModel
{
    public partial class DataModelTextureMetadata
    {
        public string uniqueID;
        public string name;
        public int ownerID;
        public int width;
        public int height;
        public DateTime modificationDate;
    }
}
