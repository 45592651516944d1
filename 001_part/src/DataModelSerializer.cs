/*
 * Maps the data model types to integer keys and sends protobuf-net serialization calls to a read
 * or write method for each type. The constructor fills knownTypes so that each type's array index
 * is its key. GetKeyImpl looks a type up in that array, and Serialize and Deserialize switch on
 * the same key to call the matching Write or Read overload, so all three must agree on the
 * numbering. On the read path, the types handled by the ReadBoxed helpers get default(T) in place
 * of a null incoming value before the typed Read runs. Also shown here are the enum reader for
 * DataModelGameKitDataType and the writer and reader for DataColorReplacement, whose two colors
 * travel as nested messages in fields 1 and 2.
 */
using System;
using ProtoBuf;
using ProtoBuf.Meta;
using DataModel;

public sealed partial class DataModelSerializer : TypeModel {

  /// <summary>
  /// Decodes DataModelGameKitDataType from one varint integer on the wire, using a fixed table from
  /// 0 to 17, so the numbers in the cases are the wire contract. Renumbering a case breaks data
  /// that has already been saved. For example, raw 14 gives BlockerColour and raw 0 gives
  /// Undefined.
  /// </summary>
  private static DataModelGameKitDataType Read(DataModelGameKitDataType value, ProtoReader reader) {
    DataModelGameKitDataType result = default(DataModelGameKitDataType);
    // Only the integer read here decides the result.
    int raw = reader.ReadInt32();
    switch (raw) {
case 0:
      result = DataModelGameKitDataType.Undefined;
      break;
case 1:
      result = DataModelGameKitDataType.Int;
      break;
case 2:
      result = DataModelGameKitDataType.Float;
      break;
case 3:
      result = DataModelGameKitDataType.String;
      break;
case 4:
      result = DataModelGameKitDataType.Bool;
      break;
case 5:
      result = DataModelGameKitDataType.Range;
      break;
case 6:
      result = DataModelGameKitDataType.Triggered;
      break;
case 7:
      result = DataModelGameKitDataType.Curve;
      break;
case 8:
      result = DataModelGameKitDataType.Trigger;
      break;
case 9:
      result = DataModelGameKitDataType.Event;
      break;
case 10:
      result = DataModelGameKitDataType.Command;
      break;
case 11:
      result = DataModelGameKitDataType.CLAUSE;
      break;
case 12:
      result = DataModelGameKitDataType.DESIGN;
      break;
case 13:
      result = DataModelGameKitDataType.Object;
      break;
case 14:
      result = DataModelGameKitDataType.BlockerColour;
      break;
case 15:
      result = DataModelGameKitDataType.OneVector;
      break;
case 16:
      result = DataModelGameKitDataType.TwoVectors;
      break;
case 17:
      result = DataModelGameKitDataType.ThreeVectors;
      break;
// Any integer outside 0 to 17 is reported through the reader's enum exception, naming the enum
// type and the raw number. It does not fall back to Undefined.
default:
      reader.ThrowEnumException(typeof(global::DataModel.DataModelGameKitDataType), raw);
      break;
    }
    return result;
  }

  /// <summary>
  /// Writes a DataColorReplacement as up to two length-delimited fields: 1 is colorToReplace and 2
  /// is targetColor. Each color is framed as a sub-item and encoded by the SerializableColor Write
  /// overload.
  /// </summary>
  private static void Write(DataColorReplacement obj, ProtoWriter writer) {
    // The runtime type must match exactly. A subclass instance is rejected, because this writer
    // only knows the base fields and would silently drop anything extra.
    if (obj.GetType() != typeof(DataColorReplacement)) ProtoBuf.Meta.TypeModel.ThrowUnexpectedSubtype(typeof(DataColorReplacement), obj.GetType());
    SerializableColor color;

    color = obj.colorToReplace;
    // A null color writes no header at all, so on reading the field is simply absent and the
    // object keeps whatever value it already had or was constructed with.
    if ((object)color != null) {
      ProtoWriter.WriteFieldHeader(1, WireType.String, writer);
      SubItemToken token;

      // StartSubItem returns a token that EndSubItem needs to close the length prefix. Every
      // StartSubItem needs its own matching EndSubItem, in nested order, or the message framing
      // becomes corrupt.
      token = ProtoWriter.StartSubItem(color, writer);
      Write(color, writer);
      ProtoWriter.EndSubItem(token, writer);
    }
    color = obj.targetColor;
    if ((object)color != null) {
      ProtoWriter.WriteFieldHeader(2, WireType.String, writer);
      SubItemToken token;

      token = ProtoWriter.StartSubItem(color, writer);
      Write(color, writer);
      ProtoWriter.EndSubItem(token, writer);
    }
  }

  /// <summary>
  /// Reads field headers until the reader returns 0 or less, which marks the end of the current
  /// message. The object is created on first use and merges each color into the existing instance.
  /// Fields can arrive in any order and may repeat; a later occurrence merges into the result of
  /// the earlier one.
  /// </summary>
  private static DataColorReplacement Read(DataColorReplacement obj, ProtoReader reader) {
    int field;
    while ((field = reader.ReadFieldHeader()) > 0) {
      SubItemToken token;
      DataColorReplacement target;
      SerializableColor existing;
      SerializableColor read;

      switch (field) {
      case 1:
        // The object is created lazily only when there is no instance to merge into. NoteObject
        // registers it with the reader right away so that reference tracking in protobuf-net can
        // resolve it.
        if ((object)obj == null) {
          DataColorReplacement created = new DataColorReplacement();
          ProtoReader.NoteObject(created, reader);
          obj = created;
        }
        target = obj;
        existing = obj.colorToReplace;
        token = ProtoReader.StartSubItem(reader);
        // The current colorToReplace is passed as the merge target, so a partial color message
        // updates the existing SerializableColor instead of replacing it with a new one.
        read = Read(existing, reader);
        ProtoReader.EndSubItem(token, reader);
        // The property is assigned only when the nested read produced an object, so a null result
        // never clears a color that is already set.
        if ((object)read != null) {
          target.colorToReplace = read;
        }
        continue;
      case 2:
        if ((object)obj == null) {
          DataColorReplacement created = new DataColorReplacement();
          ProtoReader.NoteObject(created, reader);
          obj = created;
        }
        target = obj;
        existing = obj.targetColor;
        token = ProtoReader.StartSubItem(reader);
        read = Read(existing, reader);
        ProtoReader.EndSubItem(token, reader);
        if ((object)read != null) {
          target.targetColor = read;
        }
        continue;
      default:
        // An unknown field still forces the object to exist before the field's bytes are skipped.
        // The break leaves only the switch, and the loop goes on to the next header.
        if ((object)obj == null) {
          DataColorReplacement created = new DataColorReplacement();
          ProtoReader.NoteObject(created, reader);
          obj = created;
        }
        reader.SkipField();
        break;
      }
    }
    // An empty message, with no fields at all, still returns a new DataColorReplacement instead of
    // null, so callers always get an instance back.
    if ((object)obj == null) {
      DataColorReplacement created = new DataColorReplacement();
      ProtoReader.NoteObject(created, reader);
      obj = created;
    }
    return obj;
  }

  /// <summary>
  /// The key is the type's position in knownTypes. For example, typeof(DataColorReplacement) gives
  /// 51, and a type that is not in the array gives -1, which matches no case in Serialize or
  /// Deserialize.
  /// </summary>
  protected override int GetKeyImpl(Type type) {
    return Array.IndexOf(this.knownTypes, type);
  }
  /// <summary>
  /// Sends a value to the Write overload for its key, casting it to the type registered at that
  /// index. A key with no case writes nothing and raises no error.
  /// </summary>
  protected override void Serialize(int key, object value, ProtoWriter writer) {
    switch (key) {
      // Key 0 is the typeof(object) entry, and the value goes to the object overload without a
      // cast.
      case 0:
        Write(value, writer);
        break;
      case 1:
        Write((DataModelCurve3)value, writer);
        break;
      case 2:
        Write((DataModelDoodle)value, writer);
        break;
      case 3:
        Write((DataModelCharacter)value, writer);
        break;
      case 4:
        Write((DataModelShapeBase)value, writer);
        break;
      case 5:
        Write((DataModelShapeBaseList)value, writer);
        break;
      case 6:
        Write((DataModelUndoHistory)value, writer);
        break;
      case 7:
        Write((DataModelUndoHistoryList)value, writer);
        break;
      case 8:
        Write((DataKeyframe)value, writer);
        break;
      case 9:
        Write((SerializableColor)value, writer);
        break;
      case 10:
        Write((DataModelDesign)value, writer);
        break;
      case 11:
        Write((DataModelMeshBase)value, writer);
        break;
      case 12:
        Write((DataModelMeshMetadata)value, writer);
        break;
      case 13:
        Write((DataModelTextureMetadata)value, writer);
        break;
      case 14:
        Write((DataModelVideoMetadata)value, writer);
        break;
      case 15:
        Write((DataModelGroupBase)value, writer);
        break;
      case 16:
        Write((DataModelSwatch)value, writer);
        break;
      case 17:
        Write((DataModelTag)value, writer);
        break;
      case 18:
        Write((Item)value, writer);
        break;
      case 19:
        Write((ItemType)value, writer);
        break;
      case 20:
        Write((DataModelAssessment)value, writer);
        break;
      case 21:
        Write((DataModelUser)value, writer);
        break;
      case 22:
        Write((DataModelChallenge)value, writer);
        break;
      case 23:
        Write((DataModelUserChallenge)value, writer);
        break;
      case 24:
        Write((ChallengeCurriculumInfo)value, writer);
        break;
      case 25:
        Write((DataModelTask)value, writer);
        break;
      case 26:
        Write((DataModelUserTask)value, writer);
        break;
      case 27:
        Write((DataModelIntVector3)value, writer);
        break;
      case 28:
        Write((DataModelIntAABB)value, writer);
        break;
      case 29:
        Write((DataModelVoxel)value, writer);
        break;
      case 30:
        Write((DataModelBlockerEditedBox)value, writer);
        break;
      case 31:
        Write((DataModelBlockerUndoData)value, writer);
        break;
      case 32:
        Write((DataModelGhostFrame)value, writer);
        break;
      case 33:
        Write((DataModelGhostRun)value, writer);
        break;
      case 34:
        Write((SerializableVector3)value, writer);
        break;
      case 35:
        Write((GradientType)value, writer);
        break;
      case 36:
        Write((GradientOrientation)value, writer);
        break;
      case 37:
        Write((ModifierType)value, writer);
        break;
      case 38:
        Write((DataModelUndoRedoState)value, writer);
        break;
      case 39:
        Write((UndoRedoType)value, writer);
        break;
      case 40:
        Write((PrecisionType)value, writer);
        break;
      case 41:
        Write((SerializableMatrix)value, writer);
        break;
      case 42:
        Write((DataModelCamera)value, writer);
        break;
      case 43:
        Write((DataModelHero)value, writer);
        break;
      case 44:
        Write((DataModelGameData)value, writer);
        break;
      case 45:
        Write((SerializableVector2)value, writer);
        break;
      case 46:
        Write((MeshType)value, writer);
        break;
      case 47:
        // KeyValuePair is a struct, so this cast unboxes the value. A null value would throw here.
        Write((System.Collections.Generic.KeyValuePair<string, string>)value, writer);
        break;
      case 48:
        Write((DataModelGameKitAtom)value, writer);
        break;
      case 49:
        Write((DataHeroPartSetup)value, writer);
        break;
      case 50:
        Write((DataModelGameKitDataType)value, writer);
        break;
      case 51:
        Write((DataColorReplacement)value, writer);
        break;
    }
  }

  /// <summary>
  /// Mirror of Serialize: the same key picks the matching Read overload, and the returned object is
  /// the instance that was read or merged. The value is passed in as the existing instance to merge
  /// into, or null when there is none.
  /// </summary>
  protected override object Deserialize(int key, object value, ProtoReader reader) {
    switch (key) {
      case 0:
        return Read(value, reader);
      case 1:
        return Read((DataModelCurve3)value, reader);
      case 2:
        return Read((DataModelDoodle)value, reader);
      case 3:
        return Read((DataModelCharacter)value, reader);
      case 4:
        return Read((DataModelShapeBase)value, reader);
      case 5:
        return Read((DataModelShapeBaseList)value, reader);
      case 6:
        return Read((DataModelUndoHistory)value, reader);
      case 7:
        return Read((DataModelUndoHistoryList)value, reader);
      case 8:
        return Read((DataKeyframe)value, reader);
      case 9:
        return Read((SerializableColor)value, reader);
      case 10:
        return Read((DataModelDesign)value, reader);
      case 11:
        return Read((DataModelMeshBase)value, reader);
      case 12:
        return Read((DataModelMeshMetadata)value, reader);
      case 13:
        return Read((DataModelTextureMetadata)value, reader);
      case 14:
        return Read((DataModelVideoMetadata)value, reader);
      case 15:
        return Read((DataModelGroupBase)value, reader);
      case 16:
        return Read((DataModelSwatch)value, reader);
      case 17:
        return Read((DataModelTag)value, reader);
      case 18:
        return Read((Item)value, reader);
      case 19:
        // Some keys use a ReadBoxed helper instead of a direct cast, because these types take
        // default(T) when the incoming value is null instead of being cast from null.
        return ReadBoxedItemType(value, reader);
      case 20:
        return Read((DataModelAssessment)value, reader);
      case 21:
        return Read((DataModelUser)value, reader);
      case 22:
        return Read((DataModelChallenge)value, reader);
      case 23:
        return Read((DataModelUserChallenge)value, reader);
      case 24:
        return Read((ChallengeCurriculumInfo)value, reader);
      case 25:
        return Read((DataModelTask)value, reader);
      case 26:
        return Read((DataModelUserTask)value, reader);
      case 27:
        return Read((DataModelIntVector3)value, reader);
      case 28:
        return Read((DataModelIntAABB)value, reader);
      case 29:
        return Read((DataModelVoxel)value, reader);
      case 30:
        return Read((DataModelBlockerEditedBox)value, reader);
      case 31:
        return Read((DataModelBlockerUndoData)value, reader);
      case 32:
        return Read((DataModelGhostFrame)value, reader);
      case 33:
        return Read((DataModelGhostRun)value, reader);
      case 34:
        return Read((SerializableVector3)value, reader);
      case 35:
        return ReadBoxedGradientType(value, reader);
      case 36:
        return ReadBoxedGradientOrientation(value, reader);
      case 37:
        return ReadBoxedModifierType(value, reader);
      case 38:
        return Read((DataModelUndoRedoState)value, reader);
      case 39:
        return ReadBoxedUndoRedoType(value, reader);
      case 40:
        return ReadBoxedPrecisionType(value, reader);
      case 41:
        return Read((SerializableMatrix)value, reader);
      case 42:
        return Read((DataModelCamera)value, reader);
      case 43:
        return Read((DataModelHero)value, reader);
      case 44:
        return Read((DataModelGameData)value, reader);
      case 45:
        return Read((SerializableVector2)value, reader);
      case 46:
        return ReadBoxedMeshType(value, reader);
      case 47:
        return ReadBoxedStringPair(value, reader);
      case 48:
        return Read((DataModelGameKitAtom)value, reader);
      case 49:
        return Read((DataHeroPartSetup)value, reader);
      case 50:
        return ReadBoxedGameKitDataType(value, reader);
      case 51:
        return Read((DataColorReplacement)value, reader);
    }
    // A key with no case returns null, so the caller gets nothing back instead of an exception.
    return null;
  }

  /// <summary>
  /// Each ReadBoxed helper follows the same pattern. A null value becomes default(T), a non-null
  /// value is unboxed, and the typed Read result is boxed back into object. For example, a null
  /// value here runs Read(default(ItemType), reader).
  /// </summary>
  internal static object ReadBoxedItemType(object value, ProtoReader reader) {
    return value == null ? (object)Read(default(ItemType), reader) : (object)Read((ItemType)value, reader);
  }
  internal static object ReadBoxedGradientType(object value, ProtoReader reader) {
    return value == null ? (object)Read(default(GradientType), reader) : (object)Read((GradientType)value, reader);
  }
  internal static object ReadBoxedGradientOrientation(object value, ProtoReader reader) {
    return value == null ? (object)Read(default(GradientOrientation), reader) : (object)Read((GradientOrientation)value, reader);
  }
  internal static object ReadBoxedModifierType(object value, ProtoReader reader) {
    return value == null ? (object)Read(default(ModifierType), reader) : (object)Read((ModifierType)value, reader);
  }
  internal static object ReadBoxedUndoRedoType(object value, ProtoReader reader) {
    return value == null ? (object)Read(default(UndoRedoType), reader) : (object)Read((UndoRedoType)value, reader);
  }
  internal static object ReadBoxedPrecisionType(object value, ProtoReader reader) {
    return value == null ? (object)Read(default(PrecisionType), reader) : (object)Read((PrecisionType)value, reader);
  }
  internal static object ReadBoxedMeshType(object value, ProtoReader reader) {
    return value == null ? (object)Read(default(MeshType), reader) : (object)Read((MeshType)value, reader);
  }
  internal static object ReadBoxedStringPair(object value, ProtoReader reader) {
    // The string pair is handled the same way, so a missing value starts from a pair with both Key
    // and Value null.
    return value == null ? (object)Read(default(System.Collections.Generic.KeyValuePair<string, string>), reader) : (object)Read((System.Collections.Generic.KeyValuePair<string, string>)value, reader);
  }
  internal static object ReadBoxedGameKitDataType(object value, ProtoReader reader) {
    // This helper feeds the enum reader above. Because that reader works only from the wire
    // integer, a null value and a non-null value give the same result for the same input.
    return value == null ? (object)Read(default(DataModelGameKitDataType), reader) : (object)Read((DataModelGameKitDataType)value, reader);
  }
  /// <summary>
  /// Builds the lookup table that defines every key. The array length of 52 and the indices 0 to 51
  /// must match the case labels in Serialize and Deserialize one for one.
  /// </summary>
  public DataModelSerializer() {
    this.knownTypes = new Type[52];
    // Index 0 holds typeof(object), so key 0 is the object overloads in both dispatch methods.
    this.knownTypes[0] = typeof(object);
    this.knownTypes[1] = typeof(DataModelCurve3);
    this.knownTypes[2] = typeof(DataModelDoodle);
    this.knownTypes[3] = typeof(DataModelCharacter);
    this.knownTypes[4] = typeof(DataModelShapeBase);
    this.knownTypes[5] = typeof(DataModelShapeBaseList);
    this.knownTypes[6] = typeof(DataModelUndoHistory);
    this.knownTypes[7] = typeof(DataModelUndoHistoryList);
    this.knownTypes[8] = typeof(DataKeyframe);
    this.knownTypes[9] = typeof(SerializableColor);
    this.knownTypes[10] = typeof(DataModelDesign);
    this.knownTypes[11] = typeof(DataModelMeshBase);
    this.knownTypes[12] = typeof(DataModelMeshMetadata);
    this.knownTypes[13] = typeof(DataModelTextureMetadata);
    this.knownTypes[14] = typeof(DataModelVideoMetadata);
    this.knownTypes[15] = typeof(DataModelGroupBase);
    this.knownTypes[16] = typeof(DataModelSwatch);
    this.knownTypes[17] = typeof(DataModelTag);
    this.knownTypes[18] = typeof(Item);
    this.knownTypes[19] = typeof(ItemType);
    this.knownTypes[20] = typeof(DataModelAssessment);
    this.knownTypes[21] = typeof(DataModelUser);
    this.knownTypes[22] = typeof(DataModelChallenge);
    this.knownTypes[23] = typeof(DataModelUserChallenge);
    this.knownTypes[24] = typeof(ChallengeCurriculumInfo);
    this.knownTypes[25] = typeof(DataModelTask);
    this.knownTypes[26] = typeof(DataModelUserTask);
    this.knownTypes[27] = typeof(DataModelIntVector3);
    this.knownTypes[28] = typeof(DataModelIntAABB);
    this.knownTypes[29] = typeof(DataModelVoxel);
    this.knownTypes[30] = typeof(DataModelBlockerEditedBox);
    this.knownTypes[31] = typeof(DataModelBlockerUndoData);
    this.knownTypes[32] = typeof(DataModelGhostFrame);
    this.knownTypes[33] = typeof(DataModelGhostRun);
    this.knownTypes[34] = typeof(SerializableVector3);
    this.knownTypes[35] = typeof(GradientType);
    this.knownTypes[36] = typeof(GradientOrientation);
    this.knownTypes[37] = typeof(ModifierType);
    this.knownTypes[38] = typeof(DataModelUndoRedoState);
    this.knownTypes[39] = typeof(UndoRedoType);
    this.knownTypes[40] = typeof(PrecisionType);
    this.knownTypes[41] = typeof(SerializableMatrix);
    this.knownTypes[42] = typeof(DataModelCamera);
    this.knownTypes[43] = typeof(DataModelHero);
    this.knownTypes[44] = typeof(DataModelGameData);
    this.knownTypes[45] = typeof(SerializableVector2);
    this.knownTypes[46] = typeof(MeshType);
    // The closed generic KeyValuePair<string, string> is registered as a type of its own.
    // Array.IndexOf matches it only for exactly these type arguments.
    this.knownTypes[47] = typeof(System.Collections.Generic.KeyValuePair<string, string>);
    this.knownTypes[48] = typeof(DataModelGameKitAtom);
    this.knownTypes[49] = typeof(DataHeroPartSetup);
    this.knownTypes[50] = typeof(DataModelGameKitDataType);
    // The last index is 51, which must stay equal to the array length minus one. Adding a type
    // means growing the array and adding a case with the same key to both switches.
    this.knownTypes[51] = typeof(DataColorReplacement);
  }
}
