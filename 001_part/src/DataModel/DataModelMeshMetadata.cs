/*
 * A mesh's stored description apart from its geometry: identity and owner, source design, shop
 * values, flags for which drawers show it and what state it is in, picture addresses, and
 * localised names and descriptions kept as key-value lists. DataModelMesh derives from it and
 * writes it as the .mshmeta file. It keeps names and descriptions in dictionaries and turns them
 * into these lists when it writes the file and back when it reads it.
 */
using System;
using System.Collections.Generic;

namespace DataModel
{
    public partial class DataModelMeshMetadata
    {
        public string uniqueID;
        public string meshName;
        public MeshType meshType;
        public int ownerID;
        public string ownerName;
        public string designUid;
        public string parentUID;
        public string category;
        public int cost;
        public int originalCost;
        public int useCount;
        public bool isPublic;
        public bool isOnServer;
        public bool isGenerated;
        public bool unlocked;
        public DateTime unlockedOn;
        public DateTime modificationDate;
        public bool isInDrawer;
        public bool isInToyDesignerDrawer;
        public bool isInVoxelDrawer;
        public bool isInHeroDrawer;
        public bool readOnly;
        public bool wasDeleted;
        public bool isText;
        public bool isFilled;
        public int vertexCount;
        /// <summary>
        /// Defaults to 1, while every other number here defaults to 0.
        /// </summary>
        public float initialScale = 1f;
        public string pictureUrl;
        public string largePictureUrl;
        public string extraTextureUrl;
        public string source_link;
        public string rarity;
        public int drawerID;
        public string languageCode;
        public string description;
        /// <summary>
        /// Each pair holds a language code and a text. DataModelMesh overwrites this list and the
        /// next one when it writes the file.
        /// </summary>
        public List<KeyValuePair<string, string>> localisedNames = new List<KeyValuePair<string, string>>();
        public List<KeyValuePair<string, string>> localisedDescriptions = new List<KeyValuePair<string, string>>();
        public List<DataModelTag> tagDatas = new List<DataModelTag>();
    }
}
