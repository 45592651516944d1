/*
 * Holds one design's content and metadata, converts it to and from bytes through
 * DataModelSerializer, and keeps its snapshot images and metadata file on disk under the
 * MakerAssets paths. Deserialize and Serialize (via ToDataModelDesign) handle the full
 * DataModelDesign record. ReadShapesFromByteArray and ShapesToByteArray handle a shape list whose
 * undo history travels gzipped beside it. The Doodle, BoneInfo, HeroData and game-data methods
 * handle one payload each, and Clone copies a design by round-tripping that payload into a new
 * instance. hasReplayData is recomputed by several of these methods from the undo history,
 * linkedId and challengeType, and snapshotTexture and snapshotThumbnail are loaded lazily and
 * released through DestroyTextures.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using System.IO;
using DataModel;
using System.Linq;

[System.Serializable]
public class DesignInfo : ISearchable
{
    /// <summary>
    /// Shared static defaults for the editor, game, blocker, block-drop, tower-defence and hero
    /// cameras; they are plain mutable statics, so any write changes the default for every later
    /// use in the process.
    /// </summary>
    public static Vector3 defaultCameraPosition = new Vector3(4, -29580, -34566);
    public static Vector3 defaultCameraRotation = new Vector3(320, 0, 0);

    public static Vector3 defaultGameCameraPosition = new Vector3(-3469f, -4543f, -5773f);
    public static Vector3 defaultGameCameraRotation = new Vector3(326, 31, 313);
    public static float defaultGameCameraFOV = 60;

    public static Vector3 defaultBlockerCameraPosition = new Vector3(-9002, -11790, -14983);
    public static Vector3 defaultBlockerCameraRotation = new Vector3(326, 31, 313);
    public static float defaultBlockerCameraFOV = 60;

    public static Vector3 defaultBlockDropCameraPosition = new Vector3(0, -7648, -6619);
    public static Vector3 defaultBlockDropCameraRotation = new Vector3(300f,0,0f);
    public static float defaultBlockDropCameraFOV = 60;


    public static Vector3 defaultTowerDefenceCameraPosition = new Vector3( -8287.045f, -6210.791f, -13549.62f);
    public static Vector3 defaultTowerDefenceCameraRotation = new Vector3(344.9855f, 35.32707f, 290.0785f);
    public static float defaultTowerDefenceCameraFOV = 60f;


    public static Vector3 defaultHeroCameraPosition = new Vector3(-14416f, -42972f, -10366f);
    public static Vector3 defaultHeroCameraRotation = new Vector3(-72, 81, -81);
    public static float defaultHeroCameraFOV = 60;

    /// <summary>
    /// Rotation offsets, forward distances and fields of view for hero and hero-part pictures; all
    /// are static and shared across designs.
    /// </summary>
    public static Quaternion heroPictureAngleTweak  = Quaternion.Euler(-10, -5, 15);
    public static Quaternion heroCostumePictureAngleTweak = Quaternion.Euler(0, 0, 0);
    public static float heroCostumeForwardDistance = 60f;

    public static float heroPictureCameraFOV = 34;
    public static float heroPartForwardDistance = 70f;
    public static float heroPartCameraFOV = 30f;

    public delegate void DesignChangeHandler();

    /// <summary>
    /// Reset to false by both Deserialize and ReadShapesFromByteArray whenever meshUIDList is
    /// rebuilt.
    /// </summary>
    public bool meshUIDListContainsUndo = false;
    public string globalUID = "";
    public string parentUID = "";
    public string baseParentUID = "";
    public int authorID = 0; //User ID
    public int parentAuthorID = 0;
    public int buyerID = 0;
    public DateTime creationDate;
    public DateTime modificationDate;
    /// <summary>
    /// Clone stores DateTime.Now.Ticks here, so larger values mean a later change.
    /// </summary>
    public long lastChange = 0;//Last chnage to this design. Needed because it allows you to compare if you downloaded a more recent one
    public DateTime hotScore;
    public int cost = 0;
    public int originalCost = 0;
    public int baseParentAuthorID = 0;

    public bool hasReplayData = false;

    /// <summary>
    /// Loaded shapes in file order, after invalid or distant shapes have been dropped by the
    /// loaders.
    /// </summary>
    public List<DataModelShape> shapeList = new List<DataModelShape>();
    public List<DataModelUndoHistory> undoList = new List<DataModelUndoHistory>();
    /// <summary>
    /// Each mesh UID that appears in shapeList, listed once; Deserialize and
    /// ReadShapesFromByteArray clear and rebuild it as they add shapes.
    /// </summary>
    public List<string> meshUIDList = new List<string>();

    public Texture2D snapshotTexture = null; //This is the full res version of the stored picture
    public Texture2D snapshotThumbnail = null; //This is the thumbnail that is displayed in listviews
    public string title = "";
    public string parentTitle = "";
    public string languageCode = "";
    public string parentLanguageCode = "";
    public string description = "";
    public string fileName = "";
    public string authorName = "";
    public string parentAuthorName = "";
    public string authorPictureUrl = "";
    public string baseParentAuthorName = "";

    public List<DataModel.DataModelTag> tagDatas = new List<DataModel.DataModelTag>();

    public bool isDeleted = false;
    public bool isSynced = false; //Set this value to true every time it gets synced with the server so it doesn't get wiped out when we sync
    public bool isFavorited = false;
    public bool isLikedByMe = false;

    public int likes = 0;
    public int views = 0;
    public int comments = 0;
		public bool isShared = true;
    public bool isCustomisable = true;
    public string bgColor = "70C1BE";
    public Color colorWheels = new Color(128f / 255f, 128f / 255f, 128f / 255f), colorBearings = new Color(29f / 255f, 29f / 255f, 29f / 255f), colorTrucks = new Color(150f / 255f, 150f / 255f, 150f / 255f), colorBushings = new Color(95f / 255f, 95f / 255f, 95f / 255f), colorBase = new Color(10f / 255f, 10f / 255f, 10f / 255f);
    /// <summary>
    /// Both components start at positive infinity.
    /// </summary>
    public Vector2 location = new Vector2(Mathf.Infinity, Mathf.Infinity);

    public EnuDesignType designType = EnuDesignType.Shaper;
    /// <summary>
    /// When true, ToDataModelDesign writes undoList out and recomputes hasReplayData; when false it
    /// writes the stored hasReplayData flag instead. Save sets it back to true.
    /// </summary>
    public bool isDataLoaded = true;

    public List<Comment.CommentData> commentList = new List<Comment.CommentData>();

    public string snapshotUrl = "";
    public string thumbnailUrl = "";

    public string otherData = ""; //this could be used for multiple things.  It's stored as a string so we can store whatever we need there but still be open for more flexibility if needed later

    public DataModelDoodle doodleData = null;
    public DataModelCharacter characterBoneData = null;
    public DataModelHero heroData = null;
    public DataModelGameData gameData = null;

    public List<Item> editingItems = new List<Item>();

    public bool locked = false;
    public int linkedId = -1;
    public string linkedTitle = "";
    public string linkedStatus = "";

    public bool waitingForResponse = false;

    /// <summary>
    /// Clone sets this to true and Save sets it to false.
    /// </summary>
    public bool neverSaved = false; //We set to false when we load a design and true when the user is editing

    public bool isFavoritedRequestRunning = false;
    public bool isLikedRequestRunning = false;
    public bool isSharedRequestRunning = false;

    /// <summary>
    /// Raised by OnDesignChanged; null while no handler is attached.
    /// </summary>
    public event DesignChangeHandler onDesignChangedE = null;

    public int challengeType = 0;
    // Tag prefix, followed by a challenge id, that links a design to the tutorial it was made in.
    public const string CHALLENGE_TAG = "_challenge";
    public string appVersion = ""; //The version of the app used to create this design.  This could be useful for debugging and possibly for making old designs work in newer versions of the app if anything gets broken.

    public bool isNew = false;

    /// <summary>
    /// Each new instance starts at the shared editor default; Deserialize and SetCameraData
    /// overwrite it when the stored data carries a camera.
    /// </summary>
    public Vector3 cameraPosition = defaultCameraPosition;
    public Vector3 cameraRotation = defaultCameraRotation;
    public float cameraFOV = 60;
    public Texture2D currentPhotoTexture = null;
    public List<PhotoInfo> photoList = new List<PhotoInfo>();
    public bool hasImportedData = false;

    /// <summary>
    /// Round-tripped by Serialize and Deserialize; editingTime is stored as whole seconds, so
    /// fractions are lost on save.
    /// </summary>
    public int editCount = 0;
    public float editingTime = 0f;

    public bool readOnly = false;

    public string meshUid = null;

    /// <summary>
    /// Identifier used through ISearchable; the globalUID, which is an empty string until set.
    /// </summary>
    public string GetId()
    {
        return globalUID;
    }

    /// <summary>
    /// Returns the instance itself as the searchable value.
    /// </summary>
    public object GetValue()
    {
        return this;
    }

    /// <summary>
    /// Shaper, ToyDesigner and Gears count as shape-based, and so does any other type whose numeric
    /// value is 100 or more. For example, (EnuDesignType)105 returns true, while Doodler returns
    /// false unless its value is at least 100. Deserialize uses this to decide whether to read
    /// serializedShapes and undo history.
    /// </summary>
    public static bool IsShaperEditor(EnuDesignType designType)
    {
        switch (designType)
        {
            case EnuDesignType.Shaper:
                return true;
            case EnuDesignType.ToyDesigner:
                return true;
            case EnuDesignType.Gears:
				return true;                
            default:
                return ((int)designType) >= 100;
        }
    }

    /// <summary>
    /// Debug text built from globalUID, title, parentUID and the shape count; shapeList must not be
    /// null.
    /// </summary>
    public override string ToString()
    {
        return "DesignInfo GlobalID: " + globalUID + ", Title: \"" + title + "\", parent " + parentUID + ", it's got " + shapeList.Count + " DataModelShapes in it.";
    }

    #region Serialization

    /// <summary>
    /// Fills this instance from a serialized DataModelDesign. Returns false on null input, on a
    /// serializer exception or on a null result; otherwise it copies the fields and returns true.
    /// Only meshUIDList is cleared first, while shapeList, undoList and tagDatas are appended to,
    /// so calling it on an instance that already holds data adds to that data.
    /// </summary>
    public bool Deserialize(byte[] data)
    {
        if (data == null)
        {
            Debug.Log("Data is null in DesignInfo.Deserialize");
            return false;
        }
        var model = new DataModelSerializer();
        MemoryStream stream = new MemoryStream(data, 0, data.Length);

        DataModelDesign dataModelDesignToSerialize = new DataModelDesign();
        try
        {
            // A corrupt or truncated buffer throws here; the catch logs it, closes the stream and
            // reports failure without touching any field.
            model.Deserialize(stream, dataModelDesignToSerialize, typeof(DataModelDesign));
        }
        catch (Exception e)
        {
            Debug.LogError("Deserialize error Code: " + e + "");
            stream.Close();
            return false;
        }
        stream.Close();

        if (dataModelDesignToSerialize == null)
        {
            Debug.Log("Deserialized dataModelDesign is null in DesignInfo.Deserialize");
            return false;
        }
        // Null parent UIDs become empty strings, so later string comparisons on them do not need
        // null checks.
        globalUID = dataModelDesignToSerialize.globalUID;
        parentUID = dataModelDesignToSerialize.parentUID;
        if (parentUID == null)
        {
            parentUID = "";
        }
        baseParentUID = dataModelDesignToSerialize.baseParentUID;
        if (baseParentUID == null)
        {
            baseParentUID = "";
        }

        meshUIDList.Clear();
        meshUIDListContainsUndo = false;
        // deserialize shape data if it is a shaper design
        if (IsShaperEditor((EnuDesignType)dataModelDesignToSerialize.designType) && dataModelDesignToSerialize.data != null && dataModelDesignToSerialize.data.serializedShapes != null)
        {
            // The first pass finds the largest shapeID in the file, so every DataModelShape below
            // is built with the same value, one above it. For IDs 2, 7 and 4, each shape receives
            // 8.
            int maxID = 0;
            foreach (DataModelShapeBase shape in dataModelDesignToSerialize.data.serializedShapes)
            {
                if (shape.shapeID > maxID)
                {
                    maxID = shape.shapeID;
                }
            }
            foreach (DataModelShapeBase shapeBase in dataModelDesignToSerialize.data.serializedShapes)
            {
                // The check below keeps a shape only when it has a first keyframe and none of that
                // keyframe's position, rotation, snap-rotation or scale values are NaN; other
                // shapes are logged and left out of shapeList.
                DataModelShape dataShape = new DataModelShape(shapeBase, maxID + 1);
                
                // Shapes with no keyframes, or with any NaN transform value in their first keyframe,
                // are dropped rather than loaded.
                if (dataShape.modelBase != null && dataShape.modelBase.keyframes != null && dataShape.modelBase.keyframes.Count > 0 &&
                    !float.IsNaN(dataShape.modelBase.keyframes[0].positionX) && 
                    !float.IsNaN(dataShape.modelBase.keyframes[0].positionY) && 
                    !float.IsNaN(dataShape.modelBase.keyframes[0].positionZ) &&
                    !float.IsNaN(dataShape.modelBase.keyframes[0].rotation) && 
                    !float.IsNaN(dataShape.modelBase.keyframes[0].snapRotationX) && 
                    !float.IsNaN(dataShape.modelBase.keyframes[0].snapRotationY) && 
                    !float.IsNaN(dataShape.modelBase.keyframes[0].snapRotationZ) && 
                    !float.IsNaN(dataShape.modelBase.keyframes[0].scaleX) && 
                    !float.IsNaN(dataShape.modelBase.keyframes[0].scaleY) &&
                    !float.IsNaN(dataShape.modelBase.keyframes[0].scaleZ))
                {
                    if (dataShape.modelBase != null && dataShape.modelBase.keyframes[0] != null)
                    {
                        // migrate 2d designs
                        if (dataShape.modelBase.keyframes[0].scaleZ == 0)
                        {
                            // With scaleZ 0 and outlineWidth 3, scaleZ becomes 3 and outlineWidth
                            // becomes 1. Shapes whose scaleZ is already non-zero keep it, but
                            // still have outlineWidth set to 1.
                            dataShape.modelBase.keyframes[0].scaleZ = dataShape.modelBase.keyframes[0].outlineWidth;
                        }
                        dataShape.modelBase.keyframes[0].outlineWidth = 1f;
                    }
                    shapeList.Add(dataShape);
                    // Keeps meshUIDList free of duplicates, so ten shapes sharing one mesh add a
                    // single entry.
                    if (!meshUIDList.Contains(dataShape.modelBase.meshUID))
                    {
                        meshUIDList.Add(dataShape.modelBase.meshUID);
                    }
                } else
                {
                    Debug.Log("Ignoring shape " + dataShape.ToString() + " in design " + dataModelDesignToSerialize.globalUID + " due to invalid data");
                }                
            }
            Debug.Log("Deserialised design " + dataModelDesignToSerialize.globalUID);
            // Add undo-replay history.
            foreach (DataModelUndoHistory history in dataModelDesignToSerialize.data.undoHistory)
            {
                // Any undo step sets hasReplayData only when the design is not linked (linkedId
                // -1) or is a challenge (challengeType non-zero). A linked design with
                // challengeType 0 loads its history but reports no replay. Zero steps leave the
                // flag unchanged.
                if (dataModelDesignToSerialize.linkedId == -1 || dataModelDesignToSerialize.challengeType != 0)
                {
                    hasReplayData = true;
                }
                undoList.Add(history);
            }
        } else
        {
            // If it's a challenge we're interested to know if it's actually a replay, if it's not a challenge we want to assume that it has replay data
            if (dataModelDesignToSerialize.linkedId == -1 || dataModelDesignToSerialize.challengeType != 0)
            {
                // For designs that are not shape-based, nothing is read from undoHistory, so the
                // stored flag is taken under the same linked or challenge condition.
                hasReplayData = dataModelDesignToSerialize.hasReplayData;
            }
        }

        title = dataModelDesignToSerialize.title;
        description = dataModelDesignToSerialize.description;

        authorID = dataModelDesignToSerialize.authorID;
        authorName = dataModelDesignToSerialize.authorName;
        authorPictureUrl = dataModelDesignToSerialize.authorPictureUrl;
        parentAuthorName = dataModelDesignToSerialize.parentAuthorName;
        parentAuthorID = dataModelDesignToSerialize.parentAuthorId;
        parentTitle = dataModelDesignToSerialize.parentTitle;
        baseParentAuthorID = dataModelDesignToSerialize.baseParentAuthorId;
        baseParentAuthorName = dataModelDesignToSerialize.baseParentAuthorName;

        // The stored date is formatted with SocialManager.TIMESTAMP_FORMAT and parsed back, so
        // only what that format keeps survives. If parsing fails, TryParse leaves
        // DateTime.MinValue. On success the value is marked UTC without shifting its clock time.
        if (DateTime.TryParse(dataModelDesignToSerialize.creationDate.ToString(SocialManager.TIMESTAMP_FORMAT), out creationDate))
        {
            creationDate = DateTime.SpecifyKind(creationDate, DateTimeKind.Utc);
        }
        if (DateTime.TryParse(dataModelDesignToSerialize.modificationDate.ToString(SocialManager.TIMESTAMP_FORMAT), out modificationDate))
        {
            modificationDate = DateTime.SpecifyKind(modificationDate, DateTimeKind.Utc);
        }

        // Tags are appended, so existing entries in tagDatas remain ahead of the loaded ones.
        foreach (DataModel.DataModelTag tag in dataModelDesignToSerialize.tagDatas)
        {
            tagDatas.Add(tag);
        }

        isShared = dataModelDesignToSerialize.isShared;
        isCustomisable = dataModelDesignToSerialize.isCustomisable;
        isDeleted = dataModelDesignToSerialize.isDeleted;
        designType = (EnuDesignType)dataModelDesignToSerialize.designType;
        otherData = dataModelDesignToSerialize.otherData;
        doodleData = dataModelDesignToSerialize.doodleData;
        hotScore = dataModelDesignToSerialize.hotScore;

        bgColor = dataModelDesignToSerialize.bgColor;

        linkedId = dataModelDesignToSerialize.linkedId;
        linkedStatus = dataModelDesignToSerialize.linkedStatus;
        linkedTitle = dataModelDesignToSerialize.linkedTitle;
        locked = dataModelDesignToSerialize.locked;
        challengeType = dataModelDesignToSerialize.challengeType;
        editCount = dataModelDesignToSerialize.editCount;
        editingTime = dataModelDesignToSerialize.editSeconds;
        hasImportedData = dataModelDesignToSerialize.hasImportedData;
        meshUid = dataModelDesignToSerialize.meshUid;
        originalCost = dataModelDesignToSerialize.originalCost;
        readOnly = dataModelDesignToSerialize.readOnly;

        // A missing curves array is replaced by an empty one, so code that walks doodle curves can
        // iterate without a null check.
        if (doodleData != null)
        {
            if (doodleData.curves == null)
            {
                doodleData.curves = new DataModelCurve3[0];
            }
        }
        characterBoneData = dataModelDesignToSerialize.characterData;
        heroData = dataModelDesignToSerialize.heroData;
        gameData = dataModelDesignToSerialize.gameData;

        // Position and rotation are each replaced only when present, so a missing part keeps its
        // current value; fov is taken whenever cameraData exists.
        if (dataModelDesignToSerialize.cameraData != null)
        {
            if (dataModelDesignToSerialize.cameraData.position != null)
            {
                cameraPosition = new Vector3(dataModelDesignToSerialize.cameraData.position.x, dataModelDesignToSerialize.cameraData.position.y, dataModelDesignToSerialize.cameraData.position.z);
            }
            if (dataModelDesignToSerialize.cameraData.rotation != null)
            {
                cameraRotation = new Vector3(dataModelDesignToSerialize.cameraData.rotation.x, dataModelDesignToSerialize.cameraData.rotation.y, dataModelDesignToSerialize.cameraData.rotation.z);
            }

            cameraFOV = dataModelDesignToSerialize.cameraData.fov;
        }

        // Only the presence of colorWheels is tested; when it is present, all five board colours
        // are converted from their serializable form.
        if (dataModelDesignToSerialize.colorWheels != null)
        {
            colorWheels = (Color)DataModelShape.SerializableColorToColor32(dataModelDesignToSerialize.colorWheels);
            colorBearings = (Color)DataModelShape.SerializableColorToColor32(dataModelDesignToSerialize.colorBearings);
            colorTrucks = (Color)DataModelShape.SerializableColorToColor32(dataModelDesignToSerialize.colorTrucks);
            colorBushings = (Color)DataModelShape.SerializableColorToColor32(dataModelDesignToSerialize.colorBushings);
            colorBase = (Color)DataModelShape.SerializableColorToColor32(dataModelDesignToSerialize.colorBase);
        }

        if (dataModelDesignToSerialize.snapshotTexture != null)
        {
            // LoadImage resizes the texture to the decoded image, so the 0x0 starting size does
            // not limit the result; the name records the final size for debugging.
            snapshotTexture = new Texture2D(0,0);
            snapshotTexture.LoadImage(dataModelDesignToSerialize.snapshotTexture);
            snapshotTexture.name = "DesignInfo " + title + ":" + globalUID + " size: " + snapshotTexture.width + "x" + snapshotTexture.height;
        }

        languageCode = dataModelDesignToSerialize.languageCode;
        // A null appVersion in the data becomes an empty string.
        appVersion = dataModelDesignToSerialize.appVersion == null ? "" : dataModelDesignToSerialize.appVersion;
        isSynced = dataModelDesignToSerialize.isSyncedWithServer;
        return true;

    }

    /// <summary>
    /// Builds the serializable record from the current fields, the inverse of Deserialize. Shapes
    /// and undo steps are added as references to the live modelBase and history objects rather than
    /// copies.
    /// </summary>
    private DataModelDesign ToDataModelDesign()
    {
        DataModelDesign dataModelDesignToSerialize = new DataModelDesign();

        dataModelDesignToSerialize.data = new DataModelShapeBaseList(); //We can reuse this with the new generic type DataModelDesign

        dataModelDesignToSerialize.globalUID = globalUID;
        dataModelDesignToSerialize.parentUID = parentUID;
        dataModelDesignToSerialize.baseParentUID = baseParentUID;
        dataModelDesignToSerialize.baseParentAuthorId = baseParentAuthorID;
        dataModelDesignToSerialize.baseParentAuthorName = baseParentAuthorName;

        // Only each shape's modelBase is written; anything else DataModelShape holds is rebuilt on
        // load.
        foreach (DataModelShape shape in shapeList)
        {
            dataModelDesignToSerialize.data.serializedShapes.Add(shape.modelBase);

        }

        dataModelDesignToSerialize.title = title;
        dataModelDesignToSerialize.description = description;
        dataModelDesignToSerialize.authorID = authorID;
        dataModelDesignToSerialize.authorName = authorName;
        dataModelDesignToSerialize.authorPictureUrl = authorPictureUrl;
        dataModelDesignToSerialize.parentAuthorName = parentAuthorName;
        dataModelDesignToSerialize.parentAuthorId = parentAuthorID;
        dataModelDesignToSerialize.parentTitle = parentTitle;

        // Dates are written as they are, without the format round trip used when reading.
        dataModelDesignToSerialize.creationDate = creationDate;
        dataModelDesignToSerialize.modificationDate = modificationDate;

        foreach (DataModel.DataModelTag tag in tagDatas)
        {
            dataModelDesignToSerialize.tagDatas.Add(tag);
        }

        dataModelDesignToSerialize.isShared = isShared;
        dataModelDesignToSerialize.isCustomisable = isCustomisable;
        dataModelDesignToSerialize.isDeleted = isDeleted;
        dataModelDesignToSerialize.designType = (int)designType;
        dataModelDesignToSerialize.otherData = otherData;

        dataModelDesignToSerialize.colorWheels = DataModelShape.Color32ToSerializableColor(colorWheels);
        dataModelDesignToSerialize.colorBearings = DataModelShape.Color32ToSerializableColor(colorBearings);
        dataModelDesignToSerialize.colorTrucks = DataModelShape.Color32ToSerializableColor(colorTrucks);
        dataModelDesignToSerialize.colorBushings = DataModelShape.Color32ToSerializableColor(colorBushings);
        dataModelDesignToSerialize.colorBase = DataModelShape.Color32ToSerializableColor(colorBase);

        dataModelDesignToSerialize.doodleData = doodleData;
        dataModelDesignToSerialize.characterData = characterBoneData;
        dataModelDesignToSerialize.heroData = heroData;
        dataModelDesignToSerialize.gameData = gameData;
        // A camera block is always written, so Deserialize always finds cameraData in data
        // produced here.
        dataModelDesignToSerialize.cameraData = new DataModelCamera();
        dataModelDesignToSerialize.cameraData.position = new SerializableVector3(cameraPosition.x, cameraPosition.y, cameraPosition.z);
        dataModelDesignToSerialize.cameraData.rotation = new SerializableVector3(cameraRotation.x, cameraRotation.y, cameraRotation.z);
        dataModelDesignToSerialize.cameraData.fov = cameraFOV;

        dataModelDesignToSerialize.hotScore = hotScore;
        dataModelDesignToSerialize.bgColor = bgColor;

        dataModelDesignToSerialize.linkedId = linkedId;
        dataModelDesignToSerialize.linkedTitle = linkedTitle;
        dataModelDesignToSerialize.linkedStatus = linkedStatus;
        dataModelDesignToSerialize.locked = locked;
        dataModelDesignToSerialize.challengeType = challengeType;
        dataModelDesignToSerialize.editCount = editCount;
        // Rounded to whole seconds, for example 12.6 becomes 13.
        dataModelDesignToSerialize.editSeconds = Mathf.RoundToInt(editingTime);
        dataModelDesignToSerialize.hasImportedData = hasImportedData;
        dataModelDesignToSerialize.meshUid = meshUid;
        dataModelDesignToSerialize.originalCost = originalCost;
        dataModelDesignToSerialize.readOnly = readOnly;

        dataModelDesignToSerialize.appVersion = appVersion;
        dataModelDesignToSerialize.languageCode = languageCode;
        dataModelDesignToSerialize.isSyncedWithServer = isSynced;

        if (isDataLoaded)
        {
            // Serialize the undo history.
            hasReplayData = false;
            // When data is loaded, hasReplayData is cleared and set again only if at least one
            // undo step exists and the design is unlinked or a challenge. An empty undoList
            // therefore leaves it false. When data is not loaded, the existing flag is written
            // unchanged under the same condition.
            foreach (DataModelUndoHistory undoStep in undoList)
            {
                dataModelDesignToSerialize.data.undoHistory.Add(undoStep);
                //We want to reward solving challenges, not make a replay,
                //so if the undolist is not null we know that a replay has been made
                if (dataModelDesignToSerialize.linkedId == -1 || dataModelDesignToSerialize.challengeType != 0)
                {
                    hasReplayData = true;
                }
            }
            if (hasReplayData)
            {
                dataModelDesignToSerialize.hasReplayData = true;
            }
        }
        else if (dataModelDesignToSerialize.linkedId == -1 || dataModelDesignToSerialize.challengeType != 0)
        {
            //Use the status of the last time this design was edited as we're probably using an unchanged design from loading the challenge
            dataModelDesignToSerialize.hasReplayData = hasReplayData;
        }

        return dataModelDesignToSerialize;
    }

    /// <summary>
    /// Returns the full design as bytes, in the form Deserialize reads back. SaveMetadata writes
    /// this output to disk.
    /// </summary>
    public byte[] Serialize()
    {
        var model = new DataModelSerializer();
        MemoryStream stream = new MemoryStream();

        model.Serialize(stream, ToDataModelDesign());
        byte[] byteStream = stream.ToArray();
        stream.Close();
        return byteStream;
    }

    /// <summary>
    /// Replaces shapeList, meshUIDList and undoList with the content of a shape-list blob made by
    /// ShapesToByteArray. Invalid, textless or distant shapes are skipped, duplicate shape IDs are
    /// renumbered, and the gzipped undo history is restored. hasReplayData uses this instance's
    /// linkedId and challengeType, so those must be set before the call to get the intended flag.
    /// </summary>
    public void ReadShapesFromByteArray(byte[] data)
    {
        var model = new DataModelSerializer();
        MemoryStream stream = new MemoryStream(data, 0, data.Length);
        DataModelShapeBaseList dmsbl = new DataModelShapeBaseList();
        try
        {
            model.Deserialize(stream, dmsbl, typeof(DataModelShapeBaseList));
        }
        catch (Exception e)
        {
            // The failure is only logged; processing continues with dmsbl in whatever state the
            // serializer left it.
            Debug.LogWarning("Failed to deserialise ReadShapesFromByteArray - exception " + e);
        }
        stream.Close();

        // Clearing happens after parsing, so even when parsing fails the old shapes are gone.
        shapeList.Clear();
        meshUIDList.Clear();
        meshUIDListContainsUndo = false;

        int maxID = 0;
        foreach (DataModelShapeBase shapeBase in dmsbl.serializedShapes)
        {
            // maxID here covers only the shapes kept so far, so the value passed grows as the loop
            // goes on, unlike Deserialize, which scans every shape first.
            DataModelShape dataShape = new DataModelShape(shapeBase, maxID + 1);

            //We need some validation in here so bad keys can't be loaded and crash the game
            if (dataShape.modelBase.isText && (dataShape.modelBase.text == "" || dataShape.modelBase.fontName == ""))
            {
                // A text shape with an empty text or font name is skipped.
                continue;
            }

            //Check for missing keyframes and NaN position values
            if (dataShape.modelBase.keyframes == null || dataShape.modelBase.keyframes.Count == 0 ||
                float.IsNaN(dataShape.modelBase.keyframes[0].positionX) || 
                float.IsNaN(dataShape.modelBase.keyframes[0].positionY) || 
                float.IsNaN(dataShape.modelBase.keyframes[0].positionZ) || 
                float.IsNaN(dataShape.modelBase.keyframes[0].rotation) || 
                float.IsNaN(dataShape.modelBase.keyframes[0].snapRotationX) || 
                float.IsNaN(dataShape.modelBase.keyframes[0].snapRotationY) || 
                float.IsNaN(dataShape.modelBase.keyframes[0].snapRotationZ) || 
                float.IsNaN(dataShape.modelBase.keyframes[0].scaleX) || 
                float.IsNaN(dataShape.modelBase.keyframes[0].scaleY) || 
                float.IsNaN(dataShape.modelBase.keyframes[0].scaleZ))
            {
                continue;
            }

            // This empty-keyframes guard repeats the check made together with the NaN test above.
            if (dataShape.modelBase.keyframes == null || dataShape.modelBase.keyframes.Count == 0)
            {
                continue;
            }

            // migrate 2d designs
            if (dataShape.modelBase.keyframes[0].scaleZ == 0)
            {
                // With scaleZ 0 and outlineWidth 2, scaleZ becomes 2 and outlineWidth becomes 1.
                dataShape.modelBase.keyframes[0].scaleZ = dataShape.modelBase.keyframes[0].outlineWidth;
            }
            dataShape.modelBase.keyframes[0].outlineWidth = 1f;
            
			// Folds every keyframe's snapOffsetZ into positionZ. For example, positionZ 5 with
			// snapOffsetZ 2 becomes positionZ 7 with offset 0, so the same world depth is kept
			// with no separate offset.
			for (int i = 0; i < dataShape.modelBase.keyframes.Count; i++) {
				if (dataShape.modelBase.keyframes [i].snapOffsetZ != 0) {
					dataShape.modelBase.keyframes [i].positionZ += dataShape.modelBase.keyframes [i].snapOffsetZ;
					dataShape.modelBase.keyframes [i].snapOffsetZ = 0;
				}
			}

            // Only shapes whose first-keyframe position is less than 1000 units from the origin
            // are kept; maxID tracks the largest ID among them.
            if (dataShape.GetPosition(0).magnitude < 1000) 
            {
                maxID = maxID < dataShape.modelBase.shapeID ? dataShape.modelBase.shapeID : maxID;
                shapeList.Add(dataShape); 
                if (!meshUIDList.Contains(dataShape.modelBase.meshUID))
                {
                    meshUIDList.Add(dataShape.modelBase.meshUID);
                }
            } else
            {
                Debug.Log("Ignoring distant shape at " + dataShape.GetPosition(0) + " mesh " + dataShape.modelBase.meshUID);
            }
        }

        // Each later shape that repeats an earlier shape's ID gets a new ID above the current
        // maximum. For kept IDs 3, 5 and 3, maxID is 5 and the third shape becomes 6. A later
        // duplicate of 3 would become 7.
        for (int i = 0; i < shapeList.Count; i++)
        {
            for (int j = i + 1; j < shapeList.Count; j++)
            {
                if (shapeList[i].modelBase.shapeID == shapeList[j].modelBase.shapeID)
                {
                    shapeList[j].modelBase.shapeID = ++ maxID;
                }
            }
        }
        

        undoList.Clear();
        hasReplayData = false;
        DataModelUndoHistoryList dmuhl = new DataModelUndoHistoryList();
        // A null or empty compressedUndoHistory leaves undoList empty and hasReplayData false.
        if (dmsbl.compressedUndoHistory != null && dmsbl.compressedUndoHistory.Length > 0)
        {
            // Reverses ShapesToByteArray: gunzip, then deserialize a DataModelUndoHistoryList.
            byte[] uncompressedHistory = GzipUtil.Decompress(dmsbl.compressedUndoHistory, 0);
            MemoryStream historyStream = new MemoryStream(uncompressedHistory, 0, uncompressedHistory.Length);
            try
            {
                model.Deserialize(historyStream, dmuhl, typeof(DataModelUndoHistoryList));
                Debug.Log("Got a history list of " + dmuhl.undoHistory.Count + " steps!");
                undoList.AddRange(dmuhl.undoHistory);
                // In Clone, a fresh instance still has linkedId -1 here, so any restored history
                // marks it as having replay data.
                if (linkedId == -1 || challengeType != 0)
                {
                    hasReplayData = true;
                }
            } catch(Exception e)
            {
                // A bad history blob is logged and leaves undoList empty, while the shapes loaded
                // above are kept.
                Debug.LogWarning("Failed to deserialise design history - exception " + e);
            }
        }
    }

    /// <summary>
    /// Writes shapeList and undoList into the blob read by ReadShapesFromByteArray: the undo list
    /// is serialized and gzipped on its own, then stored in compressedUndoHistory, with undoHistory
    /// set to null. It may set hasReplayData to true but never clears it.
    /// </summary>
    public byte[] ShapesToByteArray()
    {
        //First put all the undo history into a list
        DataModelUndoHistoryList dataUndoList = new DataModelUndoHistoryList();
        dataUndoList.undoHistory.AddRange(undoList.ToArray());
        if (undoList.Count > 0)
        {
            //We want to reward solving challenges, not make a replay
            if (linkedId == -1 || challengeType != 0)
            {
                // Same linked or challenge rule as the loaders: a linked design with challengeType
                // 0 is not marked even when it has undo steps.
                hasReplayData = true;
            }
        }
        var model = new DataModelSerializer();
        MemoryStream stream = new MemoryStream();

        model.Serialize(stream, dataUndoList);
        byte[] undoByteStream = stream.ToArray();
        stream.Dispose();

        // The logged sizes show raw against gzipped bytes for the undo history.
        byte[] blob = GzipUtil.Compress(undoByteStream);
        Debug.Log("Undo size raw " + undoByteStream.Length + " zipped " + blob.Length);

        //Add shape data
        MemoryStream tmp = new MemoryStream();

        DataModelShapeBaseList dataShapeBaseList = new DataModelShapeBaseList();
        foreach (DataModelShape shape in shapeList)
        {
            dataShapeBaseList.serializedShapes.Add(shape.modelBase);
        }
        // Only the compressed history is carried, so readers must go through
        // compressedUndoHistory.
        dataShapeBaseList.undoHistory = null;
        dataShapeBaseList.compressedUndoHistory = blob;

        model.Serialize(tmp, dataShapeBaseList);
        byte[] tmpByteStream = tmp.ToArray();
        tmp.Close();
        return tmpByteStream;
    }

    //----- Doodle -----
    public void DoodleFromByteArray(byte[] data)
    {
        var model = new DataModelSerializer();
        MemoryStream stream = new MemoryStream(data, 0, data.Length);
        doodleData = new DataModelDoodle();
        model.Deserialize(stream, doodleData, typeof(DataModelDoodle));
        stream.Close();
        if (doodleData != null)
        {
            if (doodleData.curves == null)
            {
                doodleData.curves = new DataModelCurve3[0];
            }
        }
    }

    /// <summary>
    /// Returns an empty array when there is no doodle.
    /// </summary>
    public byte[] DoodleToByteArray()
    {
        if (doodleData == null)
        {
            return new byte[] { };
        }
        var model = new DataModelSerializer();
        MemoryStream stream = new MemoryStream();

        model.Serialize(stream, doodleData);
        byte[] byteStream = stream.ToArray();
        stream.Close();
        return byteStream;
    }

    /// <summary>
    /// Replaces characterBoneData with a new object read from the bytes; exceptions are not caught.
    /// </summary>
    public void BoneInfoFromByteArray(byte[] data)
    {
        var model = new DataModelSerializer();
        MemoryStream stream = new MemoryStream(data, 0, data.Length);
        characterBoneData = new DataModelCharacter();
        model.Deserialize(stream, characterBoneData, typeof(DataModelCharacter));
        stream.Close();
    }

    /// <summary>
    /// Returns an empty array when no bone data is set.
    /// </summary>
    public byte[] BoneInfoToByteArray()
    {
        if (characterBoneData == null)
        {
            return new byte[] { };
        }
        var model = new DataModelSerializer();
        MemoryStream stream = new MemoryStream();

        model.Serialize(stream, characterBoneData);
        byte[] byteStream = stream.ToArray();
        stream.Close();
        return byteStream;
    }

    /// <summary>
    /// Replaces heroData with a new object read from the bytes; exceptions are not caught.
    /// </summary>
    public void HeroDataFromByteArray(byte[] data)
    {
        var model = new DataModelSerializer();
        MemoryStream stream = new MemoryStream(data, 0, data.Length);
        heroData = new DataModelHero();
        model.Deserialize(stream, heroData, typeof(DataModelHero));
        stream.Close();
    }

    /// <summary>
    /// Replaces gameData with a new object read from the bytes; exceptions are not caught.
    /// </summary>
    public void ItemsFromGameData(byte[] data)
    {
        var model = new DataModelSerializer();
        MemoryStream stream = new MemoryStream(data, 0, data.Length);
        gameData = new DataModelGameData();
        model.Deserialize(stream, gameData, typeof(DataModelGameData));
        stream.Close();
    }

    /// <summary>
    /// Returns an empty array when heroData is null; otherwise it returns the serialized hero data.
    /// </summary>
    public byte[] HeroDataToByteArray()
    {
        if (heroData == null)
        {
            return new byte[] { };
        }
        var model = new DataModelSerializer();
        MemoryStream stream = new MemoryStream();

        model.Serialize(stream, heroData);
        byte[] byteStream = stream.ToArray();
        stream.Close();
        return byteStream;
    }
    /// <summary>
    /// Returns an empty array when gameData is null; otherwise it returns the serialized game data,
    /// the input ItemsFromGameData reads.
    /// </summary>
    public byte[] ItemsToGameData()
    {
        if (gameData == null)
        {
            return new byte[] { };
        }

        var model = new DataModelSerializer();
        MemoryStream stream = new MemoryStream();

        model.Serialize(stream, gameData);
        byte[] byteStream = stream.ToArray();
        stream.Close();
        return byteStream;
    }

    /// <summary>
    /// Returns the first item of the given type, or null; gameData must already be set, by
    /// Deserialize or ItemsFromGameData.
    /// </summary>
    public DataModel.Item GetItemOfType(ItemType itemType)
    {
        foreach (DataModel.Item item in gameData.items)
        {
            if (item.itemType == itemType)
            {
                return item;
            }
        }
        return null;
    }

    /// <summary>
    /// Matches an item whose stored position equals the point on all three axes exactly, and
    /// returns the first one found or null; gameData must be set.
    /// </summary>
    public DataModel.Item GetItemAt(PicaVoxel.PicaVoxelPoint point)
    {
        foreach (DataModel.Item item in gameData.items)
        {
            if (item.itemPosition.x == point.X && item.itemPosition.y == point.Y && item.itemPosition.z == point.Z)
            {
                return item;
            }
        }
        return null;
    }

    public void RemoveItem(DataModel.Item item)
    {
        // Removes that exact item object from gameData.items; an item not in the list leaves it
        // unchanged.
        gameData.items.Remove(item);
    }

    /// <summary>
    /// Appends a new item at the given position without checking for an item already there, so two
    /// items can share a cell.
    /// </summary>
    public void AddItem(DataModel.ItemType itemType, Vector3 itemPosition)
    {
        Item newItem = new Item();
        newItem.itemType = itemType;
        newItem.itemPosition = new DataModel.SerializableVector3(itemPosition.x, itemPosition.y, itemPosition.z);
        gameData.items.Add(newItem);
    }

    /// <summary>
    /// Rebuilds snapshotThumbnail as a 256x256 image from snapshotTexture; nothing changes when
    /// snapshotTexture is null.
    /// </summary>
    public void CreateThumbnailSnapshot(bool transparent = false)
    {
        CreateThumbnail(ref snapshotTexture, ref snapshotThumbnail, 256, transparent);
    }

    /// <summary>
    /// When src is null, dst is left as it was. Otherwise dst is replaced by a new square texture
    /// built from src and scaled to size by size.
    /// </summary>
    public void CreateThumbnail(ref Texture2D src, ref Texture2D dst, int size, bool transparent = false)
    {
        if (src != null)
        {
            //Center crop the source image.  We're assuming here that the thumbnail should be square.
            int squareSize = Mathf.Min(src.width, src.height);
            // The square side is the smaller of width, height and 512. A 1024x768 source gives
            // 512, so pixels 0 to 511 on both axes are copied, starting at Unity's bottom-left
            // corner, and then scaled to 256x256.
            squareSize = Mathf.Min(squareSize, 512);
            if (transparent)
            {
                // ARGB32 keeps the alpha channel for transparent thumbnails; RGB24 drops it.
                dst = new Texture2D(squareSize, squareSize, TextureFormat.ARGB32, false);
            }
            else
            {
                dst = new Texture2D(squareSize, squareSize, TextureFormat.RGB24, false);
            }

            try
            {
                Color[] srcPix = src.GetPixels(0, 0, squareSize, squareSize);
                dst.SetPixels(srcPix);
                TextureScale.Bilinear(dst, size, size);
            }
            catch (Exception e)
            {
                // On failure dst stays as the new, unfilled texture of squareSize and is still
                // named below.
                Debug.LogWarning("Failed to CreateThumbnail - exception " + e);
            }
            dst.name = "DesignInfo CreateThumbnail";
        }
    }

    /// <summary>
    /// Returns the longest animation length among the shapes, or 0 when shapeList is empty.
    /// </summary>
    public float GetAnimationLength()
    {
        float result = 0;
        foreach (DataModelShape shape in shapeList)
        {
            float maxKfTime = shape.GetShapeAnimationLength();
            if (maxKfTime > result)
            {
                result = maxKfTime;
            }
        }
        return result;
    }

    /// <summary>
    /// Returns snapshotThumbnail, loading or building it on first use. It tries the local thumbnail
    /// file (png, then jpg), then the bundled resource for default designs, then builds one from
    /// the full snapshot. A thumbnail built here may be written back to disk.
    /// </summary>
    public Texture2D GetThumbnailSnapshot()
    {
        if (snapshotThumbnail == null)
        {
            // Load the image and create a thumbnail if required.
            bool toReleaseFullSnap = false;
            bool createdThumb = false;
            FileInfo fi = null;
            string filePath = MakerAssets.PATH_DESIGNS + globalUID + "_thumb.png";
            bool loadAsPvr = false;
            
            if (fi == null || !fi.Exists)
            {
                fi = new FileInfo(filePath);
            }

            if (!fi.Exists)
            {
                // When no png exists, the same path with a jpg extension is tried.
                fi = new FileInfo(filePath.Replace(".png", ".jpg"));
            }


            if (fi.Exists)
            {
                FileStream fs = fi.OpenRead();
                byte[] data = new byte[fi.Length];
                fs.Read(data, 0, (int)fi.Length);
                fs.Close();
                if (loadAsPvr)
                {
                    if (data.Length == 32768)
                    {
                        snapshotThumbnail = new Texture2D(256, 256, TextureFormat.PVRTC_RGB4, false, true);
                        snapshotThumbnail.LoadRawTextureData(data);
                        snapshotThumbnail.Apply();
                    }
                    else
                    {
                        Debug.Log("Incorrect size of pvr data");
                    }
                }
                else
                {
                    // The 4x4 size is only a starting value; LoadImage below resizes the texture
                    // to the file's image.
                    snapshotThumbnail = new Texture2D(4, 4);
                }
                // A texture that fails to decode, or is 8 pixels or less on either side, is
                // destroyed and treated as missing, so the later steps build a new thumbnail.
                if ((!loadAsPvr && !snapshotThumbnail.LoadImage(data)) || ((snapshotThumbnail.width <= 8) || (snapshotThumbnail.height <= 8)))
                {
                    UnityEngine.Object.Destroy(snapshotThumbnail);
                    snapshotThumbnail = null;
                }
                else
                {
                    snapshotThumbnail.name = "Local thumb: " + globalUID + " " + snapshotThumbnail.width + "x" + snapshotThumbnail.height;
                }
            }
            else if (ListContains(MakerAssets.Instance.defaultDesigns, this))
            {
                // Default designs ship their thumbnails as resources named after the globalUID
                // with a "_thumb" suffix.
                Texture2D tempTex = (Texture2D)Resources.Load("DefaultAssets/Designs/" + globalUID + "_thumb");
                if (tempTex)
                {
                    snapshotThumbnail = tempTex;
                }
            }
            
            // When neither texture is in memory, the full snapshot is loaded only to build the
            // thumbnail and is released again below.
            if (snapshotThumbnail == null && snapshotTexture == null)
            {
                GetFullResSnapshot(false);
                toReleaseFullSnap = true;
            }

            if (snapshotThumbnail == null)
            {
                // Hero designs get a thumbnail with alpha; all others use RGB.
                CreateThumbnailSnapshot(designType == EnuDesignType.Hero);
                createdThumb = true;
            }

            // Only a full snapshot loaded by this method is destroyed; one that was already in
            // memory is kept.
            if (toReleaseFullSnap && snapshotTexture != null)
            {
                UnityEngine.Object.Destroy(snapshotTexture);
                snapshotTexture = null;
            }

            //If it saved a shitty thumbnail overwrite it with a new one we created
            if (snapshotThumbnail != null && createdThumb)
            {
                //Only save it if it's our design
                if (authorID == SocialManager.Instance.m_nUserID || authorID == 0 || authorID == SocialManager.Instance.m_nDefaultUserID || authorID == -1)
                {
                    // Only the thumbnail is written here; the full snapshot is left as it is.
                    if (!SocialManager.Instance.isImageMaker && !ListContains(MakerAssets.Instance.defaultDesigns, this))
                    {
                        // Writes the thumbnail with JPG quality 95. Image-maker mode and default
                        // designs are never written, nor are designs by other authors.
                        CyneRa.Utilities.ImageCompression.EncodeJPGToFile(snapshotThumbnail, 95, MakerAssets.PATH_DESIGNS + globalUID + "_thumb");
                    }
                }
            }
        }
        return snapshotThumbnail;
    }

    /// <summary>
    /// Returns snapshotTexture, loading it on first use from the local png or jpg file, or from
    /// resources for default designs. The transparent flag picks ARGB32 over RGB24 for a
    /// file-loaded texture. Null is returned when no source works.
    /// </summary>
    public Texture2D GetFullResSnapshot(bool transparent = false)
    {
        if (snapshotTexture == null)
        {
            // Load the image and create a thumbnail if required.
            FileInfo fi = null;
            string filePath = MakerAssets.PATH_DESIGNS + globalUID + ".png";
            bool loadAsPvr = false;

            if (fi == null || !fi.Exists)
            {
                fi = new FileInfo(filePath);
            }

            if (!fi.Exists)
            {
                fi = new FileInfo(filePath.Replace(".png", ".jpg"));
            }

            if (fi.Exists)
            {
                FileStream fs = fi.OpenRead();
                byte[] data = new byte[fi.Length];
                fs.Read(data, 0, (int)fi.Length);
                fs.Close();
                if (loadAsPvr)
                {
                    if (data.Length == 131072)
                    {
                        snapshotTexture = new Texture2D(512, 512, TextureFormat.PVRTC_RGB4, false, true);
                        snapshotTexture.LoadRawTextureData(data);
                        snapshotTexture.Apply();
                    }
                    else
                    {
                        Debug.Log("Incorrect size of pvr data");
                    }
                }
                else
                {
                    snapshotTexture = new Texture2D(4, 4, (transparent ? TextureFormat.ARGB32 : TextureFormat.RGB24), false);
                }
                // Decode failures and images 8 pixels or less on either side are destroyed and
                // leave snapshotTexture null.
                if ((!loadAsPvr && !snapshotTexture.LoadImage(data)) || ((snapshotTexture.width <= 8) || (snapshotTexture.height <= 8)))
                {
                    UnityEngine.Object.Destroy(snapshotTexture);
                    snapshotTexture = null;
                }
                else
                {
                    snapshotTexture.name = "Full res: " + globalUID + " " + snapshotTexture.width + "x" + snapshotTexture.height;
                }
            }
            else if (ListContains(MakerAssets.Instance.defaultDesigns, this))
            {
                // The resource path uses the bare globalUID, without the "_thumb" suffix used for
                // thumbnails.
                Texture2D tempTex = (Texture2D)Resources.Load("DefaultAssets/Designs/" + globalUID);
                if (tempTex)
                {
                    snapshotTexture = tempTex;
                }
            }
        }

        return snapshotTexture;
    }

    /// <summary>
    /// Removes the first comment with the given id and then saves the metadata; the file is
    /// rewritten even when no comment matches.
    /// </summary>
    public void RemoveComment(int comment_id)
    {
        foreach (Comment.CommentData foundComment in commentList)
        {
            if (foundComment.id == comment_id)
            {
                commentList.Remove(foundComment);
                // Leaving the loop straight after Remove keeps the foreach from advancing over a
                // list that has just changed, which would throw.
                break;
            }
        }
        SaveMetadata();
    }

    public void OnDesignChanged()
    {
        // Calls every handler subscribed to onDesignChangedE; with none attached it does nothing.
        if (onDesignChangedE != null)
        {
            onDesignChangedE();
        }
    }

    /// <summary>
    /// Writes snapshotTexture as a JPG at quality 95, to overridePath or to PATH_DESIGNS, named by
    /// globalUID, and then the thumbnail with a "_thumb" suffix. Image-maker mode and default
    /// designs write nothing.
    /// </summary>
    public void SaveImages(string overridePath="")
    {
        if (SocialManager.Instance.isImageMaker)
        {
            return;
        }

        if (ListContains(MakerAssets.Instance.defaultDesigns, this))
        {
            return;
        }

        // Encoding to PNG here only measures the image. A snapshot of 6000 bytes or less is not
        // written, and neither is its thumbnail.
        if (snapshotTexture != null && snapshotTexture.format != TextureFormat.PVRTC_RGB4 && snapshotTexture.EncodeToPNG().Length > 6000)
        {
            string savedImagePath = string.IsNullOrEmpty(overridePath) ? MakerAssets.PATH_DESIGNS : overridePath;
            savedImagePath += globalUID;

            CyneRa.Utilities.ImageCompression.EncodeJPGToFile(snapshotTexture, 95, savedImagePath);

            if (snapshotThumbnail == null)
            {
                // A missing thumbnail is created first; GetThumbnailSnapshot may itself write it
                // to PATH_DESIGNS before the write below.
                GetThumbnailSnapshot();
            }

            if (snapshotThumbnail != null && snapshotThumbnail.format != TextureFormat.PVRTC_RGB4)
            {
                string savedThumbnailPath = string.IsNullOrEmpty(overridePath) ? MakerAssets.PATH_DESIGNS : overridePath;
                savedThumbnailPath += globalUID + "_thumb";

                CyneRa.Utilities.ImageCompression.EncodeJPGToFile(snapshotThumbnail, 95, savedThumbnailPath);
            }
        }
    }

    /// <summary>
    /// Writes Serialize() to the design's .psv file, first stamping the current appVersion when
    /// asked and a versionLabel exists. Does nothing in image-maker mode.
    /// </summary>
    public void SaveMetadata(bool updateDesignAppVersion=true)
    {
        if (SocialManager.Instance.isImageMaker)
        {
            return;
        }
        if (updateDesignAppVersion && SocialManager.Instance.versionLabel != null)
        {
            appVersion = SocialManager.Instance.appVersion;
        }
        byte[] byteStream = Serialize();

        // An existing file under the characters folder wins; otherwise the file under PATH_DESIGNS
        // is used, which OpenWrite creates if it is missing.
        FileInfo fi = new FileInfo(MakerAssets.PATH_ME_CHARACTERS + "Designs/" + globalUID + ".psv"); // default
        if (!fi.Exists)
        {
            fi = new FileInfo(MakerAssets.PATH_DESIGNS + globalUID + ".psv");
        }

        FileStream fs = fi.OpenWrite();
        // Truncating before writing keeps a shorter new payload from leaving old bytes at the end
        // of the file.
        fs.SetLength(0);
        fs.Flush();
        fs.Write(byteStream, 0, byteStream.Length);
        fs.Close();
    }

    /// <summary>
    /// Saves metadata, then images, then marks the design saved and loaded, with isSynced set from
    /// the argument. Default designs return early unless MECharacterManager reports the uid as on a
    /// character.
    /// </summary>
    public void Save(bool synced = false, bool updateDesignAppVersion=true)
    {
        // if default design
        if (ListContains(MakerAssets.Instance.defaultDesigns, this) && !MECharacterManager.Instance.OnCharacter(globalUID))
        {
            return;
        }

        // Metadata is written first, with isDataLoaded still at its old value, so
        // ToDataModelDesign takes the undo path it had before this save.
        SaveMetadata(updateDesignAppVersion);

        // save images
        SaveImages();
        // These flags are set only after both writes have returned; an exception in either write
        // leaves them unchanged.
        neverSaved = false;
        isDataLoaded = true;
        isSynced = synced;
    }

    /// <summary>
    /// Reads a DataModelCamera from the bytes; if that throws, it treats the bytes as UTF-8 Base64
    /// text, decodes it and tries once more. An exception from the second attempt is not caught.
    /// </summary>
    public void SetCameraData(byte[] data)
    {
        var model = new DataModelSerializer();
        MemoryStream stream = new MemoryStream(data, 0, data.Length);
        DataModelCamera dmp = new DataModelCamera();
        try
        {
            model.Deserialize(stream, dmp, typeof(DataModelCamera));
        }
        catch (Exception e)
        {
            Debug.Log("Exception when deserializing camera data " + e);
            stream.Close();
            data = Convert.FromBase64String(System.Text.UTF8Encoding.UTF8.GetString(data));
            stream = new MemoryStream(data, 0, data.Length);
            model.Deserialize(stream, dmp, typeof(DataModelCamera));
        }
        stream.Close();
        if (dmp != null)
        {
            // Camera fields change only when both position and rotation are present; a NaN fov
            // becomes 60.
            if (dmp.position != null && dmp.rotation != null)
            {
                cameraPosition = new Vector3(dmp.position.x, dmp.position.y, dmp.position.z);
                cameraRotation = new Vector3(dmp.rotation.x, dmp.rotation.y, dmp.rotation.z);
                cameraFOV = dmp.fov;
                if (Single.IsNaN(cameraFOV))
                {
                    cameraFOV = 60;
                }
            }
        }
    }

    /// <summary>
    /// Serializes the current camera into the format SetCameraData reads, replacing a NaN fov with
    /// 60 in the output only.
    /// </summary>
    public byte[] GetCameraData()
    {
        DataModelCamera dmp = new DataModelCamera();
        dmp.position = new SerializableVector3(cameraPosition.x, cameraPosition.y, cameraPosition.z);
        dmp.rotation = new SerializableVector3(cameraRotation.x, cameraRotation.y, cameraRotation.z);
        dmp.fov = cameraFOV;
        if (Single.IsNaN(dmp.fov))
        {
            dmp.fov = 60;
        }

        var model = new DataModelSerializer();
        MemoryStream stream = new MemoryStream();

        model.Serialize(stream, dmp);
        byte[] byteStream = stream.ToArray();
        stream.Close();
        return byteStream;
    }

    /// <summary>
    /// Updates the first photo with a matching photoUID and stops; an unknown id changes nothing.
    /// </summary>
    public void RefreshGalleryItem(int photoID, Texture2D tex, bool isThumbnail)
    {
        for (int i = 0; i < photoList.Count; i++)
        {
            if (photoList[i].photoUID == photoID)
            {
                photoList[i].SetPhoto(tex, isThumbnail);
                return;
            }
        }
    }

    /// <summary>
    /// Orders by views ascending; on equal views the arguments are swapped, so a newer creationDate
    /// sorts first.
    /// </summary>
    public int CompareViews(DesignInfo other)
    {
        if (other.views == views)
        {
            return other.creationDate.CompareTo(this.creationDate);
        }
        else
        {
            return this.views.CompareTo(other.views);
        }
    }
    /// <summary>
    /// Orders by likes ascending; on equal likes an older creationDate sorts first.
    /// </summary>
    public int CompareLikes(DesignInfo other)
    {
        // for design card selection
        if (other.likes == likes)
        {
            return this.creationDate.CompareTo(other.creationDate);
        }
        else
        {
            return this.likes.CompareTo(other.likes);
        }
    }

    /// <summary>
    /// Releases snapshotTexture, and snapshotThumbnail unless keepThumbnail is set. Non-default
    /// designs destroy their textures, while default designs unload them as resources. Clone hands
    /// the same thumbnail object to the copy, so destroying it here also affects the copy.
    /// </summary>
    public void DestroyTextures(bool keepThumbnail=false)
    {
        if (!ListContains(MakerAssets.Instance.defaultDesigns, this))
        {
            if (snapshotThumbnail != null && !keepThumbnail)
            {
                UnityEngine.Object.Destroy(snapshotThumbnail);
            }
            if (snapshotTexture != null)
            {
                UnityEngine.Object.Destroy(snapshotTexture);
            }
        }
        else
        {
            // Default designs unload both resources whatever keepThumbnail says; only the
            // reference clearing below respects the flag.
            Resources.UnloadAsset(snapshotThumbnail);
            Resources.UnloadAsset(snapshotTexture);
        }

        if (!keepThumbnail)
        {
            snapshotThumbnail = null;
        }
        snapshotTexture = null;
    }

    /// <summary>
    /// True when any non-null entry has the same globalUID; a null design always gives false.
    /// Designs are matched by uid, not by reference.
    /// </summary>
    public static bool ListContains(List<DesignInfo> myList, DesignInfo design)
    {
        return myList.Any(x => x != null && design != null && x.globalUID == design.globalUID);
    }

    /// <summary>
    /// Returns the first non-null entry whose globalUID equals uid, or null when none matches.
    /// </summary>
    public static DesignInfo GetDefaultDesignWIthUid(List<DesignInfo> myList, string uid)
    {
        return myList.Where(x => x != null && x.globalUID == uid).FirstOrDefault();
    }
    #endregion



    /// <summary>
    /// Used to copy a preforned design
    /// </summary>
    public DesignInfo Clone()
    {
        // The content payload is copied by serializing it from this design and deserializing into
        // the new one, so the copy gets its own data objects. The branch is chosen by designType,
        // falling back to the shape list when the matching payload is null.
        DesignInfo dnfo = new DesignInfo();
        if (designType == EnuDesignType.Doodler && doodleData != null)
        {
            dnfo.DoodleFromByteArray(DoodleToByteArray());
        }
        else if (designType == EnuDesignType.Avatar && characterBoneData != null)
        {
            dnfo.BoneInfoFromByteArray(BoneInfoToByteArray());
        }
        else if ((designType == EnuDesignType.Hero || designType == EnuDesignType.HeroLook) && heroData != null)
        {
            dnfo.HeroDataFromByteArray(HeroDataToByteArray());
        }
        else if (designType == EnuDesignType.Voxel && gameData != null)
        {
            dnfo.ItemsFromGameData(ItemsToGameData());
        }
        else
        {
            // This also restores the undo history; because dnfo.linkedId is still -1 at this
            // point, any history marks the copy as having replay data.
            dnfo.ReadShapesFromByteArray(ShapesToByteArray());
        }

        // for local designs, parent design === local design only
        dnfo.parentUID = parentUID;

        // The copy records this design's title, author name and language as its parent's.
        dnfo.parentTitle = title;
        dnfo.parentAuthorID = parentAuthorID;
        dnfo.parentAuthorName = authorName;
        dnfo.parentLanguageCode = languageCode;

        dnfo.baseParentUID = baseParentUID;
        dnfo.baseParentAuthorID = baseParentAuthorID;
        dnfo.baseParentAuthorName = baseParentAuthorName;
        dnfo.otherData = otherData;
        dnfo.designType = designType;

        // design is owned by this user
        if (authorID == SocialManager.Instance.m_nUserID || authorID == SocialManager.Instance.m_nDefaultUserID)
        {
            //Only save tags if the design  is yours
            for (int i = 0; i < tagDatas.Count; i++)
            {
                // Only the owner's copy receives tags, sharing and customisable flags, board
                // colours, description and the thumbnail. The thumbnail is the same Texture2D
                // object, not a duplicate.
                dnfo.tagDatas.Add(tagDatas[i]);
            }
            dnfo.isShared = isShared;
            dnfo.isCustomisable = isCustomisable;
            dnfo.colorBase = colorBase;
            dnfo.colorBearings = colorBearings;
            dnfo.colorBushings = colorBushings;
            dnfo.colorTrucks = colorTrucks;
            dnfo.colorWheels = colorWheels;
            dnfo.description = description; //Don't copy description from someone elses model
            dnfo.snapshotThumbnail = GetThumbnailSnapshot();
        }

        dnfo.cameraPosition = cameraPosition;
        dnfo.cameraRotation = cameraRotation;
        dnfo.cameraFOV = cameraFOV;

        // The dates use local clock time (DateTimeKind.Local), while Deserialize marks loaded
        // dates as UTC.
        dnfo.modificationDate = DateTime.Now;
        dnfo.creationDate = DateTime.Now;
        dnfo.hotScore = DateTime.Now;

        dnfo.lastChange = DateTime.Now.Ticks;

        dnfo.authorID = SocialManager.Instance.m_nUserID;
        dnfo.authorName = SocialManager.Instance.m_sUsername;
        dnfo.authorPictureUrl = SocialManager.Instance.m_sUserPictureUrl;

        // The copy always gets a freshly generated globalUID and the current user as author.
        dnfo.globalUID = SocialManager.Instance.GenerateGUID();

        dnfo.neverSaved = true; //Set to false on load and true on edit so we know not to save the image ovex the gallery image remote cached if the user didn't edit the design.
        // isShared is copied here whatever the ownership check above found.
        dnfo.isShared = isShared;

        return dnfo;
    }
}
