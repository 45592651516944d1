/*
 * The stored record of one design: its identity and its lineage through parent and base-parent
 * UIDs, its shape list, texts and author, dates, tags and flags, five colours, optional data for
 * each kind of design (doodle, character, hero, game, camera), edit statistics and a snapshot
 * image as bytes.
 */
using System;
using System.Collections.Generic;

namespace DataModel
{
    public partial class DataModelDesign
    {
        public string globalUID;
        public string parentUID;
        public string baseParentUID;
        public int baseParentAuthorId;
        public string baseParentAuthorName;
        /// <summary>
        /// The design's shapes and undo history, as DataModelShapeBaseList holds them.
        /// </summary>
        public DataModelShapeBaseList data;
        public string title;
        public string description;
        public int authorID;
        public string authorName;
        public string authorPictureUrl;
        public string parentAuthorName;
        public int parentAuthorId;
        public string parentTitle;
        /// <summary>
        /// An unset DateTime holds DateTime.MinValue, not the current time.
        /// </summary>
        public DateTime creationDate;
        public DateTime modificationDate;
        /// <summary>
        /// Starts as an empty list, so a design with no tags has zero items rather than null.
        /// </summary>
        public List<DataModelTag> tagDatas = new List<DataModelTag>();
        public bool isShared;
        public bool isCustomisable;
        public bool isDeleted;
        public int designType;
        public string otherData;
        public SerializableColor colorWheels;
        public SerializableColor colorBearings;
        public SerializableColor colorTrucks;
        public SerializableColor colorBushings;
        public SerializableColor colorBase;
        public DataModelDoodle doodleData;
        public DataModelCharacter characterData;
        public DataModelHero heroData;
        public DataModelGameData gameData;
        public DataModelCamera cameraData;
        public DateTime hotScore;
        public string bgColor;
        /// <summary>
        /// Defaults to -1, unlike the other int fields, which default to 0.
        /// </summary>
        public int linkedId = -1;
        public string linkedTitle;
        public string linkedStatus;
        public bool locked;
        public int challengeType;
        public int editCount;
        public int editSeconds;
        public bool hasImportedData;
        public string meshUid;
        public int originalCost;
        public bool readOnly;
        public string appVersion;
        public bool isSyncedWithServer;
        public bool hasReplayData;
        /// <summary>
        /// Stays null until a snapshot is assigned.
        /// </summary>
        public byte[] snapshotTexture;
        public string languageCode;
    }
}
