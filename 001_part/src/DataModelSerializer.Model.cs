// The Write/Read pairs of DataModelSerializer for the data model types; field numbers follow
// the order of each class's fields, from 1, and are shared by the writer and the reader.
using System;
using System.Collections.Generic;
using ProtoBuf;
using ProtoBuf.Meta;
using DataModel;

public sealed partial class DataModelSerializer {
  private Type[] knownTypes;

  /// <summary>
  /// Key 0 stands for plain object, which has no fields of its own: nothing is written, and
  /// reading skips whatever fields the message holds.
  /// </summary>
  private static void Write(object obj, ProtoWriter writer) {
  }

  /// <summary>
  /// The loop ends when ReadFieldHeader returns 0, which happens at the end of the current sub-item
  /// or stream. SkipField consumes each field by its wire type, so the reader stops just past this
  /// message and the caller's EndSubItem finds it fully read. obj is handed back exactly as passed,
  /// null included, because no field can change it.
  /// </summary>
  private static object Read(object obj, ProtoReader reader) {
    while (reader.ReadFieldHeader() > 0) {
      reader.SkipField();
    }
    return obj;
  }

  /// <summary>
  /// Key goes to field 1 and Value to field 2, each as a length-prefixed string and each only when
  /// not null. The empty string is not null, so it is written as a zero-length field. A pair with
  /// both parts null becomes an empty sub-message, which Read turns back into a pair of two nulls.
  /// </summary>
  private static void Write(KeyValuePair<string, string> obj, ProtoWriter writer) {
    // The cast to object makes this a plain reference comparison. Every null check in this file
    // uses the same form for strings, lists and nested objects.
    if ((object)obj.Key != null) {
      ProtoWriter.WriteFieldHeader(1, WireType.String, writer);
      ProtoWriter.WriteString(obj.Key, writer);
    }
    if ((object)obj.Value != null) {
      ProtoWriter.WriteFieldHeader(2, WireType.String, writer);
      ProtoWriter.WriteString(obj.Value, writer);
    }
  }

  /// <summary>
  /// A KeyValuePair cannot be changed after it is built, so the two parts are gathered in locals
  /// seeded from obj, and a new pair is made when the header loop ends. A part absent from the
  /// stream keeps obj's value, which is null for the default pair that callers here pass. A part
  /// sent twice keeps the later string.
  /// </summary>
  private static KeyValuePair<string, string> Read(KeyValuePair<string, string> obj, ProtoReader reader) {
    string key = obj.Key;
    string value = obj.Value;
    int field;
    while ((field = reader.ReadFieldHeader()) > 0) {
      switch (field) {
      case 1:
        key = reader.ReadString();
        continue;
      case 2:
        value = reader.ReadString();
        continue;
      // Any other field number, such as one a later writer adds, is skipped by its wire type. The
      // break leaves only the switch, and the while loop then reads the next header.
      default:
        reader.SkipField();
        break;
      }
    }
    // The pair is rebuilt even when no field arrived, so an empty sub-message yields obj's own key
    // and value.
    return new KeyValuePair<string, string>(key, value);
  }

  /// <summary>
  /// A DataModelCurve3 is written as three repeated fields followed by three scalars. Only the
  /// exact type is accepted: an instance of a derived class makes ThrowUnexpectedSubtype throw
  /// before any byte of this message is written, since this method has field numbers only for the
  /// declared fields.
  /// </summary>
  private static void Write(DataModelCurve3 obj, ProtoWriter writer) {
    if (obj.GetType() != typeof(DataModelCurve3)) ProtoBuf.Meta.TypeModel.ThrowUnexpectedSubtype(typeof(DataModelCurve3), obj.GetType());
    // Arrays are written unpacked. Each element gets its own field-1 header followed by a
    // length-prefixed sub-message, so an array of 3 points yields three field-1 entries in array
    // order. A null array and an empty array both write nothing and cannot be told apart on read.
    if ((object)obj.points != null) {
      foreach (SerializableVector3 item in obj.points) {
        ProtoWriter.WriteFieldHeader(1, WireType.String, writer);
        // StartSubItem opens a length-delimited scope, and EndSubItem closes it once the nested
        // Write has emitted the body, putting the body's length in front. The two calls must stay
        // paired around exactly one nested Write; otherwise the length, and every byte after it,
        // is wrong.
        SubItemToken token = ProtoWriter.StartSubItem(item, writer);
        Write(item, writer);
        ProtoWriter.EndSubItem(token, writer);
      }
    }
    if ((object)obj.normals != null) {
      foreach (SerializableVector3 item in obj.normals) {
        // All normals follow all points under field 2. The reader separates the two arrays by
        // field number, so their entries need no interleaving.
        ProtoWriter.WriteFieldHeader(2, WireType.String, writer);
        SubItemToken token = ProtoWriter.StartSubItem(item, writer);
        Write(item, writer);
        ProtoWriter.EndSubItem(token, writer);
      }
    }
    if ((object)obj.sizes != null) {
      // Each float costs a one-byte field-3 header plus four bytes of Fixed32 payload, so a sizes
      // array of length 10 adds 50 bytes. Elements are written whether or not they are zero, which
      // keeps the array's length and order on read.
      foreach (float item in obj.sizes) {
        ProtoWriter.WriteFieldHeader(3, WireType.Fixed32, writer);
        ProtoWriter.WriteSingle(item, writer);
      }
    }
    // Scalars are skipped at their default. tension is written only when it compares unequal to 0,
    // so -0f, which equals 0, is dropped, while NaN, which equals nothing, is written. A skipped
    // field leaves the reading side's object at whatever tension it already holds.
    if (obj.tension != 0) {
      ProtoWriter.WriteFieldHeader(4, WireType.Fixed32, writer);
      ProtoWriter.WriteSingle(obj.tension, writer);
    }
    // A bool is written only when true. False is represented by absence, so on read isLoop stays
    // as the target object already has it.
    if (obj.isLoop != false) {
      ProtoWriter.WriteFieldHeader(5, WireType.Variant, writer);
      ProtoWriter.WriteBoolean(obj.isLoop, writer);
    }
    // lengthSamples is a Variant int32. Values 0 to 127 take one byte and 300 takes two. Any
    // negative value takes ten, because int32 varints are sign-extended to 64 bits on the wire.
    if (obj.lengthSamples != 0) {
      ProtoWriter.WriteFieldHeader(6, WireType.Variant, writer);
      ProtoWriter.WriteInt32(obj.lengthSamples, writer);
    }
  }

  /// <summary>
  /// Arrays cannot grow, so each repeated field is collected into a List that is created on the
  /// field's first entry and turned into an array only after the loop. Fields 4 to 6 are assigned
  /// in place, and the last occurrence wins.
  /// </summary>
  private static DataModelCurve3 Read(DataModelCurve3 obj, ProtoReader reader) {
    // The three List locals stay null until their field first appears. After the loop, null means
    // that array is left alone.
    List<SerializableVector3> pointsRead = null;
    List<SerializableVector3> normalsRead = null;
    List<float> sizesRead = null;
    int field;
    // ReadFieldHeader returns 0 at the end of the enclosing sub-item, so this loop reads exactly
    // one message. The SubItemToken the caller opened decides where that end lies.
    while ((field = reader.ReadFieldHeader()) > 0) {
      // The target object is created lazily on the first field. NoteObject registers it with the
      // reader straight away, before any nested item below is read.
      if ((object)obj == null) {
        obj = new DataModelCurve3();
        ProtoReader.NoteObject(obj, reader);
      }
      switch (field) {
      case 1: {
        // On the first field-1 entry, the list is seeded with a copy of the existing array, so
        // read points follow the ones obj already held. For example, an obj holding 2 points that
        // reads 3 entries ends with 5.
        if (pointsRead == null) pointsRead = obj.points == null ? new List<SerializableVector3>() : new List<SerializableVector3>(obj.points);
        // StartSubItem reads the length prefix and limits the reader to it. The nested Read stops
        // when its ReadFieldHeader reaches that limit, and EndSubItem then closes the scope and
        // restores the outer limit.
        SubItemToken token = ProtoReader.StartSubItem(reader);
        // default(SerializableVector3) is null for this class type, so each element comes from a
        // fresh object rather than being merged into a previous one.
        pointsRead.Add(Read(default(SerializableVector3), reader));
        ProtoReader.EndSubItem(token, reader);
        continue;
      }
      case 2: {
        if (normalsRead == null) normalsRead = obj.normals == null ? new List<SerializableVector3>() : new List<SerializableVector3>(obj.normals);
        SubItemToken token = ProtoReader.StartSubItem(reader);
        normalsRead.Add(Read(default(SerializableVector3), reader));
        ProtoReader.EndSubItem(token, reader);
        continue;
      }
      case 3: {
        if (sizesRead == null) sizesRead = obj.sizes == null ? new List<float>() : new List<float>(obj.sizes);
        // Each field-3 entry is one Fixed32 float, and ReadSingle consumes exactly those four
        // bytes.
        sizesRead.Add(reader.ReadSingle());
        continue;
      }
      case 4: {
        // A scalar sent more than once keeps the value of its last occurrence, following the usual
        // protobuf merge rule.
        obj.tension = reader.ReadSingle();
        continue;
      }
      case 5: {
        obj.isLoop = reader.ReadBoolean();
        continue;
      }
      case 6: {
        obj.lengthSamples = reader.ReadInt32();
        continue;
      }
      default:
        reader.SkipField();
        break;
      }
    }
    // When the message was empty, the loop never ran, so the object is created here. Read
    // therefore never returns null, and a zero-length sub-message still yields an instance holding
    // its constructor's values.
    if ((object)obj == null) {
      obj = new DataModelCurve3();
      ProtoReader.NoteObject(obj, reader);
    }
    // ToArray runs only for lists that were started. An array field absent from the stream
    // therefore keeps the array obj already held, rather than being replaced by an empty one.
    if (pointsRead != null) obj.points = pointsRead.ToArray();
    if (normalsRead != null) obj.normals = normalsRead.ToArray();
    if (sizesRead != null) obj.sizes = sizesRead.ToArray();
    return obj;
  }

  /// <summary>
  /// The doodle nests three levels of length-prefixed messages: each curve is a sub-message of
  /// field 2, and each of its points and normals is a sub-message inside that. scene goes first as
  /// field 1 when not null.
  /// </summary>
  private static void Write(DataModelDoodle obj, ProtoWriter writer) {
    if (obj.GetType() != typeof(DataModelDoodle)) ProtoBuf.Meta.TypeModel.ThrowUnexpectedSubtype(typeof(DataModelDoodle), obj.GetType());
    if ((object)obj.scene != null) {
      ProtoWriter.WriteFieldHeader(1, WireType.String, writer);
      ProtoWriter.WriteString(obj.scene, writer);
    }
    if ((object)obj.curves != null) {
      // Curves are written in array order, one field-2 entry each, and the reader rebuilds the
      // array in the same order.
      foreach (DataModelCurve3 item in obj.curves) {
        ProtoWriter.WriteFieldHeader(2, WireType.String, writer);
        SubItemToken token = ProtoWriter.StartSubItem(item, writer);
        Write(item, writer);
        ProtoWriter.EndSubItem(token, writer);
      }
    }
  }

  /// <summary>
  /// curves uses the same buffered-array pattern as the curve's own arrays: entries are collected
  /// in a List, then assigned with ToArray after the loop.
  /// </summary>
  private static DataModelDoodle Read(DataModelDoodle obj, ProtoReader reader) {
    List<DataModelCurve3> curvesRead = null;
    int field;
    while ((field = reader.ReadFieldHeader()) > 0) {
      if ((object)obj == null) {
        obj = new DataModelDoodle();
        ProtoReader.NoteObject(obj, reader);
      }
      switch (field) {
      case 1: {
        // A second field-1 entry replaces the first scene string.
        obj.scene = reader.ReadString();
        continue;
      }
      case 2: {
        if (curvesRead == null) curvesRead = obj.curves == null ? new List<DataModelCurve3>() : new List<DataModelCurve3>(obj.curves);
        SubItemToken token = ProtoReader.StartSubItem(reader);
        // Passing default makes Read(DataModelCurve3) build each curve from scratch, so curves
        // never merge into one another.
        curvesRead.Add(Read(default(DataModelCurve3), reader));
        ProtoReader.EndSubItem(token, reader);
        continue;
      }
      default:
        reader.SkipField();
        break;
      }
    }
    if ((object)obj == null) {
      obj = new DataModelDoodle();
      ProtoReader.NoteObject(obj, reader);
    }
    // The array is replaced only when at least one curve entry arrived. Otherwise obj.curves keeps
    // its existing value.
    if (curvesRead != null) obj.curves = curvesRead.ToArray();
    return obj;
  }

  /// <summary>
  /// bonePositions and boneRotations are written as two separate repeated fields. Nothing in this
  /// pair of methods ties their lengths together, so each array is rebuilt only from its own
  /// entries.
  /// </summary>
  private static void Write(DataModelCharacter obj, ProtoWriter writer) {
    if (obj.GetType() != typeof(DataModelCharacter)) ProtoBuf.Meta.TypeModel.ThrowUnexpectedSubtype(typeof(DataModelCharacter), obj.GetType());
    if ((object)obj.bonePositions != null) {
      foreach (SerializableVector3 item in obj.bonePositions) {
        ProtoWriter.WriteFieldHeader(1, WireType.String, writer);
        SubItemToken token = ProtoWriter.StartSubItem(item, writer);
        Write(item, writer);
        ProtoWriter.EndSubItem(token, writer);
      }
    }
    if ((object)obj.boneRotations != null) {
      foreach (SerializableVector3 item in obj.boneRotations) {
        ProtoWriter.WriteFieldHeader(2, WireType.String, writer);
        SubItemToken token = ProtoWriter.StartSubItem(item, writer);
        Write(item, writer);
        ProtoWriter.EndSubItem(token, writer);
      }
    }
  }

  /// <summary>
  /// Each of the two arrays collects into its own List, seeded from the existing array on first
  /// use, and is swapped in after the loop.
  /// </summary>
  private static DataModelCharacter Read(DataModelCharacter obj, ProtoReader reader) {
    List<SerializableVector3> bonePositionsRead = null;
    List<SerializableVector3> boneRotationsRead = null;
    int field;
    while ((field = reader.ReadFieldHeader()) > 0) {
      if ((object)obj == null) {
        obj = new DataModelCharacter();
        ProtoReader.NoteObject(obj, reader);
      }
      switch (field) {
      case 1: {
        // Seeding copies the existing bones first. For example, an obj already holding 4 positions
        // that reads 4 more ends with 8.
        if (bonePositionsRead == null) bonePositionsRead = obj.bonePositions == null ? new List<SerializableVector3>() : new List<SerializableVector3>(obj.bonePositions);
        SubItemToken token = ProtoReader.StartSubItem(reader);
        bonePositionsRead.Add(Read(default(SerializableVector3), reader));
        ProtoReader.EndSubItem(token, reader);
        continue;
      }
      case 2: {
        if (boneRotationsRead == null) boneRotationsRead = obj.boneRotations == null ? new List<SerializableVector3>() : new List<SerializableVector3>(obj.boneRotations);
        SubItemToken token = ProtoReader.StartSubItem(reader);
        boneRotationsRead.Add(Read(default(SerializableVector3), reader));
        ProtoReader.EndSubItem(token, reader);
        continue;
      }
      default:
        reader.SkipField();
        break;
      }
    }
    if ((object)obj == null) {
      obj = new DataModelCharacter();
      ProtoReader.NoteObject(obj, reader);
    }
    // Either array is replaced only if its field appeared. A character with no rotations in the
    // stream keeps obj.boneRotations as it was.
    if (bonePositionsRead != null) obj.bonePositions = bonePositionsRead.ToArray();
    if (boneRotationsRead != null) obj.boneRotations = boneRotationsRead.ToArray();
    return obj;
  }

  /// <summary>
  /// The shape writes up to 40 fields in a fixed order. Ints and floats are skipped at 0, bools at
  /// false, and strings, lists and nested objects at null; enums are skipped at their numeric zero.
  /// A value left at its default costs no bytes and is simply absent on read.
  /// </summary>
  private static void Write(DataModelShapeBase obj, ProtoWriter writer) {
    if (obj.GetType() != typeof(DataModelShapeBase)) ProtoBuf.Meta.TypeModel.ThrowUnexpectedSubtype(typeof(DataModelShapeBase), obj.GetType());
    // Field numbers here and in the matching Read must change together. Changing one side alone
    // makes later data land in the wrong member, or be skipped as unknown.
    if (obj.shapeID != 0) {
      ProtoWriter.WriteFieldHeader(1, WireType.Variant, writer);
      ProtoWriter.WriteInt32(obj.shapeID, writer);
    }
    if ((object)obj.meshUID != null) {
      ProtoWriter.WriteFieldHeader(2, WireType.String, writer);
      ProtoWriter.WriteString(obj.meshUID, writer);
    }
    if ((object)obj.textureUID != null) {
      ProtoWriter.WriteFieldHeader(3, WireType.String, writer);
      ProtoWriter.WriteString(obj.textureUID, writer);
    }
    if ((object)obj.groupUID != null) {
      ProtoWriter.WriteFieldHeader(4, WireType.String, writer);
      ProtoWriter.WriteString(obj.groupUID, writer);
    }
    if (obj.isGroupKing != false) {
      ProtoWriter.WriteFieldHeader(5, WireType.Variant, writer);
      ProtoWriter.WriteBoolean(obj.isGroupKing, writer);
    }
    if (obj.groupCreatorID != 0) {
      ProtoWriter.WriteFieldHeader(6, WireType.Variant, writer);
      ProtoWriter.WriteInt32(obj.groupCreatorID, writer);
    }
    // parentShapeID is a Variant int32, so a negative value such as -1 takes ten bytes, while 0 is
    // not written at all.
    if (obj.parentShapeID != 0) {
      ProtoWriter.WriteFieldHeader(7, WireType.Variant, writer);
      ProtoWriter.WriteInt32(obj.parentShapeID, writer);
    }
    // keyframes is a list. Each element becomes a field-8 sub-message in list order, written by
    // Write(DataKeyframe).
    if ((object)obj.keyframes != null) {
      foreach (DataKeyframe item in obj.keyframes) {
        ProtoWriter.WriteFieldHeader(8, WireType.String, writer);
        SubItemToken token = ProtoWriter.StartSubItem(item, writer);
        Write(item, writer);
        ProtoWriter.EndSubItem(token, writer);
      }
    }
    // Each modifier is a bare Variant: the header is followed directly by the enum's numeric
    // value, with no sub-item, because an enum is a scalar on the wire.
    if ((object)obj.modifiers != null) {
      foreach (ModifierType item in obj.modifiers) {
        ProtoWriter.WriteFieldHeader(9, WireType.Variant, writer);
        Write(item, writer);
      }
    }
    if ((object)obj.modifierParams != null) {
      // Every float in the list is written, zeros included, with one field-10 header per element,
      // so the read list has the same length and order.
      foreach (float item in obj.modifierParams) {
        ProtoWriter.WriteFieldHeader(10, WireType.Fixed32, writer);
        ProtoWriter.WriteSingle(item, writer);
      }
    }
    if ((object)obj.createdByShapes != null) {
      // Shape IDs are unpacked Variants. A list [5, 300] writes a one-byte header and one byte for
      // 5, then a header and two bytes for 300.
      foreach (int item in obj.createdByShapes) {
        ProtoWriter.WriteFieldHeader(11, WireType.Variant, writer);
        ProtoWriter.WriteInt32(item, writer);
      }
    }
    if (obj.booleanMaster != 0) {
      ProtoWriter.WriteFieldHeader(12, WireType.Variant, writer);
      ProtoWriter.WriteInt32(obj.booleanMaster, writer);
    }
    if (obj.booleanStyleMaster != 0) {
      ProtoWriter.WriteFieldHeader(13, WireType.Variant, writer);
      ProtoWriter.WriteInt32(obj.booleanStyleMaster, writer);
    }
    if (obj.wasMergedByBoolean != false) {
      ProtoWriter.WriteFieldHeader(14, WireType.Variant, writer);
      ProtoWriter.WriteBoolean(obj.wasMergedByBoolean, writer);
    }
    if (obj.isIgnoringBoolean != false) {
      ProtoWriter.WriteFieldHeader(15, WireType.Variant, writer);
      ProtoWriter.WriteBoolean(obj.isIgnoringBoolean, writer);
    }
    // The matrix is a single sub-message whose body is its own unpacked floats. A null matrix is
    // left out entirely.
    if ((object)obj.booleanMatrix != null) {
      ProtoWriter.WriteFieldHeader(16, WireType.String, writer);
      SubItemToken token = ProtoWriter.StartSubItem(obj.booleanMatrix, writer);
      Write(obj.booleanMatrix, writer);
      ProtoWriter.EndSubItem(token, writer);
    }
    if (obj.locked != false) {
      ProtoWriter.WriteFieldHeader(17, WireType.Variant, writer);
      ProtoWriter.WriteBoolean(obj.locked, writer);
    }
    if (obj.isText != false) {
      ProtoWriter.WriteFieldHeader(18, WireType.Variant, writer);
      ProtoWriter.WriteBoolean(obj.isText, writer);
    }
    if ((object)obj.text != null) {
      ProtoWriter.WriteFieldHeader(19, WireType.String, writer);
      ProtoWriter.WriteString(obj.text, writer);
    }
    if ((object)obj.fontName != null) {
      ProtoWriter.WriteFieldHeader(20, WireType.String, writer);
      ProtoWriter.WriteString(obj.fontName, writer);
    }
    if (obj.isFlipped != false) {
      ProtoWriter.WriteFieldHeader(21, WireType.Variant, writer);
      ProtoWriter.WriteBoolean(obj.isFlipped, writer);
    }
    if (obj.isFlippedY != false) {
      ProtoWriter.WriteFieldHeader(22, WireType.Variant, writer);
      ProtoWriter.WriteBoolean(obj.isFlippedY, writer);
    }
    if (obj.isFlippedZ != false) {
      ProtoWriter.WriteFieldHeader(23, WireType.Variant, writer);
      ProtoWriter.WriteBoolean(obj.isFlippedZ, writer);
    }
    if (obj.isSnapping != false) {
      ProtoWriter.WriteFieldHeader(24, WireType.Variant, writer);
      ProtoWriter.WriteBoolean(obj.isSnapping, writer);
    }
    if (obj.isJoined != false) {
      ProtoWriter.WriteFieldHeader(25, WireType.Variant, writer);
      ProtoWriter.WriteBoolean(obj.isJoined, writer);
    }
    if (obj.hasPower != false) {
      ProtoWriter.WriteFieldHeader(26, WireType.Variant, writer);
      ProtoWriter.WriteBoolean(obj.hasPower, writer);
    }
    // The gear fields from here to field 36 are floats or ints written only when non-zero. A gear
    // with toothCount 12 and all other gear values 0 costs three bytes here: a two-byte header,
    // because field numbers above 15 need two, and one byte for 12.
    if (obj.gearRadius != 0) {
      ProtoWriter.WriteFieldHeader(27, WireType.Fixed32, writer);
      ProtoWriter.WriteSingle(obj.gearRadius, writer);
    }
    if (obj.gearThickness != 0) {
      ProtoWriter.WriteFieldHeader(28, WireType.Fixed32, writer);
      ProtoWriter.WriteSingle(obj.gearThickness, writer);
    }
    if (obj.toothCount != 0) {
      ProtoWriter.WriteFieldHeader(29, WireType.Variant, writer);
      ProtoWriter.WriteInt32(obj.toothCount, writer);
    }
    if (obj.toothLength != 0) {
      ProtoWriter.WriteFieldHeader(30, WireType.Fixed32, writer);
      ProtoWriter.WriteSingle(obj.toothLength, writer);
    }
    if (obj.toothWidth != 0) {
      ProtoWriter.WriteFieldHeader(31, WireType.Fixed32, writer);
      ProtoWriter.WriteSingle(obj.toothWidth, writer);
    }
    if (obj.toothSkew != 0) {
      ProtoWriter.WriteFieldHeader(32, WireType.Fixed32, writer);
      ProtoWriter.WriteSingle(obj.toothSkew, writer);
    }
    if (obj.toothAngleOffset != 0) {
      ProtoWriter.WriteFieldHeader(33, WireType.Fixed32, writer);
      ProtoWriter.WriteSingle(obj.toothAngleOffset, writer);
    }
    if (obj.toothValleyAngleOffset != 0) {
      ProtoWriter.WriteFieldHeader(34, WireType.Fixed32, writer);
      ProtoWriter.WriteSingle(obj.toothValleyAngleOffset, writer);
    }
    if (obj.toothValleySize != 0) {
      ProtoWriter.WriteFieldHeader(35, WireType.Fixed32, writer);
      ProtoWriter.WriteSingle(obj.toothValleySize, writer);
    }
    if (obj.twistAngle != 0) {
      ProtoWriter.WriteFieldHeader(36, WireType.Fixed32, writer);
      ProtoWriter.WriteSingle(obj.twistAngle, writer);
    }
    // default(GradientType) is the enum's numeric zero, so only a non-zero gradient is written.
    // The value goes out through Write(GradientType) as a Variant int.
    if (obj.baseGradient != default(GradientType)) {
      ProtoWriter.WriteFieldHeader(37, WireType.Variant, writer);
      Write(obj.baseGradient, writer);
    }
    if (obj.baseGradientOrientation != default(GradientOrientation)) {
      ProtoWriter.WriteFieldHeader(38, WireType.Variant, writer);
      Write(obj.baseGradientOrientation, writer);
    }
    if (obj.textureGradient != default(GradientType)) {
      ProtoWriter.WriteFieldHeader(39, WireType.Variant, writer);
      Write(obj.textureGradient, writer);
    }
    if (obj.textureGradientOrientation != default(GradientOrientation)) {
      ProtoWriter.WriteFieldHeader(40, WireType.Variant, writer);
      Write(obj.textureGradientOrientation, writer);
    }
  }

  /// <summary>
  /// Repeated fields here are Lists, so elements are added straight to the target's lists instead
  /// of being buffered. If a list already holds elements, the read ones are appended after them.
  /// </summary>
  private static DataModelShapeBase Read(DataModelShapeBase obj, ProtoReader reader) {
    int field;
    while ((field = reader.ReadFieldHeader()) > 0) {
      if ((object)obj == null) {
        obj = new DataModelShapeBase();
        ProtoReader.NoteObject(obj, reader);
      }
      switch (field) {
      case 1: {
        obj.shapeID = reader.ReadInt32();
        continue;
      }
      case 2: {
        obj.meshUID = reader.ReadString();
        continue;
      }
      case 3: {
        obj.textureUID = reader.ReadString();
        continue;
      }
      case 4: {
        obj.groupUID = reader.ReadString();
        continue;
      }
      case 5: {
        obj.isGroupKing = reader.ReadBoolean();
        continue;
      }
      case 6: {
        obj.groupCreatorID = reader.ReadInt32();
        continue;
      }
      case 7: {
        obj.parentShapeID = reader.ReadInt32();
        continue;
      }
      case 8: {
        // A list is created only when its first element arrives. A shape written with an empty or
        // null keyframes list reads back with whatever keyframes the new object starts with.
        if ((object)obj.keyframes == null) obj.keyframes = new List<DataKeyframe>();
        SubItemToken token = ProtoReader.StartSubItem(reader);
        obj.keyframes.Add(Read(default(DataKeyframe), reader));
        ProtoReader.EndSubItem(token, reader);
        continue;
      }
      case 9: {
        if ((object)obj.modifiers == null) obj.modifiers = new List<ModifierType>();
        // The value passed into Read(ModifierType) is returned only if ThrowEnumException does not
        // throw. A known raw number maps straight to its constant.
        obj.modifiers.Add(Read(default(ModifierType), reader));
        continue;
      }
      case 10: {
        if ((object)obj.modifierParams == null) obj.modifierParams = new List<float>();
        // modifierParams is filled with one float per field-10 entry, in stream order, which is
        // the order Write used.
        obj.modifierParams.Add(reader.ReadSingle());
        continue;
      }
      case 11: {
        if ((object)obj.createdByShapes == null) obj.createdByShapes = new List<int>();
        obj.createdByShapes.Add(reader.ReadInt32());
        continue;
      }
      case 12: {
        obj.booleanMaster = reader.ReadInt32();
        continue;
      }
      case 13: {
        obj.booleanStyleMaster = reader.ReadInt32();
        continue;
      }
      case 14: {
        obj.wasMergedByBoolean = reader.ReadBoolean();
        continue;
      }
      case 15: {
        obj.isIgnoringBoolean = reader.ReadBoolean();
        continue;
      }
      case 16: {
        // The current matrix is passed in, so a matrix already held, or a second field-16 entry,
        // is merged: its floats are kept and the read ones are appended after them.
        SubItemToken token = ProtoReader.StartSubItem(reader);
        SerializableMatrix read = Read(obj.booleanMatrix, reader);
        ProtoReader.EndSubItem(token, reader);
        // Read(SerializableMatrix) never returns null, so the member ends up holding the instance
        // that was read or merged into.
        if ((object)read != null) obj.booleanMatrix = read;
        continue;
      }
      case 17: {
        obj.locked = reader.ReadBoolean();
        continue;
      }
      case 18: {
        obj.isText = reader.ReadBoolean();
        continue;
      }
      case 19: {
        obj.text = reader.ReadString();
        continue;
      }
      case 20: {
        obj.fontName = reader.ReadString();
        continue;
      }
      case 21: {
        obj.isFlipped = reader.ReadBoolean();
        continue;
      }
      case 22: {
        obj.isFlippedY = reader.ReadBoolean();
        continue;
      }
      case 23: {
        obj.isFlippedZ = reader.ReadBoolean();
        continue;
      }
      case 24: {
        obj.isSnapping = reader.ReadBoolean();
        continue;
      }
      case 25: {
        obj.isJoined = reader.ReadBoolean();
        continue;
      }
      case 26: {
        obj.hasPower = reader.ReadBoolean();
        continue;
      }
      case 27: {
        obj.gearRadius = reader.ReadSingle();
        continue;
      }
      case 28: {
        obj.gearThickness = reader.ReadSingle();
        continue;
      }
      case 29: {
        obj.toothCount = reader.ReadInt32();
        continue;
      }
      case 30: {
        obj.toothLength = reader.ReadSingle();
        continue;
      }
      case 31: {
        obj.toothWidth = reader.ReadSingle();
        continue;
      }
      case 32: {
        obj.toothSkew = reader.ReadSingle();
        continue;
      }
      case 33: {
        obj.toothAngleOffset = reader.ReadSingle();
        continue;
      }
      case 34: {
        obj.toothValleyAngleOffset = reader.ReadSingle();
        continue;
      }
      case 35: {
        obj.toothValleySize = reader.ReadSingle();
        continue;
      }
      case 36: {
        obj.twistAngle = reader.ReadSingle();
        continue;
      }
      case 37: {
        // An unknown raw number here, such as 5 for baseGradient, whose reader accepts only 0 to
        // 2, throws and aborts the whole shape, not just this field.
        obj.baseGradient = Read(obj.baseGradient, reader);
        continue;
      }
      case 38: {
        obj.baseGradientOrientation = Read(obj.baseGradientOrientation, reader);
        continue;
      }
      case 39: {
        obj.textureGradient = Read(obj.textureGradient, reader);
        continue;
      }
      case 40: {
        obj.textureGradientOrientation = Read(obj.textureGradientOrientation, reader);
        continue;
      }
      default:
        reader.SkipField();
        break;
      }
    }
    if ((object)obj == null) {
      obj = new DataModelShapeBase();
      ProtoReader.NoteObject(obj, reader);
    }
    return obj;
  }

  /// <summary>
  /// The list message holds all shapes, their undo history and an opaque byte blob, in that field
  /// order. Each shape and each history entry is its own length-prefixed sub-message.
  /// </summary>
  private static void Write(DataModelShapeBaseList obj, ProtoWriter writer) {
    if (obj.GetType() != typeof(DataModelShapeBaseList)) ProtoBuf.Meta.TypeModel.ThrowUnexpectedSubtype(typeof(DataModelShapeBaseList), obj.GetType());
    if ((object)obj.serializedShapes != null) {
      foreach (DataModelShapeBase item in obj.serializedShapes) {
        ProtoWriter.WriteFieldHeader(1, WireType.String, writer);
        SubItemToken token = ProtoWriter.StartSubItem(item, writer);
        Write(item, writer);
        ProtoWriter.EndSubItem(token, writer);
      }
    }
    if ((object)obj.undoHistory != null) {
      foreach (DataModelUndoHistory item in obj.undoHistory) {
        ProtoWriter.WriteFieldHeader(2, WireType.String, writer);
        SubItemToken token = ProtoWriter.StartSubItem(item, writer);
        Write(item, writer);
        ProtoWriter.EndSubItem(token, writer);
      }
    }
    if ((object)obj.compressedUndoHistory != null) {
      ProtoWriter.WriteFieldHeader(3, WireType.String, writer);
      // WriteBytes writes a length prefix followed by the raw bytes. An empty array is not null
      // and goes out as a zero-length field.
      ProtoWriter.WriteBytes(obj.compressedUndoHistory, writer);
    }
  }

  /// <summary>
  /// Shapes and history entries are appended to the target's lists in stream order, each read into
  /// a fresh object.
  /// </summary>
  private static DataModelShapeBaseList Read(DataModelShapeBaseList obj, ProtoReader reader) {
    int field;
    while ((field = reader.ReadFieldHeader()) > 0) {
      if ((object)obj == null) {
        obj = new DataModelShapeBaseList();
        ProtoReader.NoteObject(obj, reader);
      }
      switch (field) {
      case 1: {
        if ((object)obj.serializedShapes == null) obj.serializedShapes = new List<DataModelShapeBase>();
        SubItemToken token = ProtoReader.StartSubItem(reader);
        obj.serializedShapes.Add(Read(default(DataModelShapeBase), reader));
        ProtoReader.EndSubItem(token, reader);
        continue;
      }
      case 2: {
        if ((object)obj.undoHistory == null) obj.undoHistory = new List<DataModelUndoHistory>();
        SubItemToken token = ProtoReader.StartSubItem(reader);
        obj.undoHistory.Add(Read(default(DataModelUndoHistory), reader));
        ProtoReader.EndSubItem(token, reader);
        continue;
      }
      case 3: {
        // AppendBytes with null returns a new array holding only this entry's bytes. A repeated
        // field 3 therefore keeps the last blob instead of joining the two.
        obj.compressedUndoHistory = ProtoReader.AppendBytes(null, reader);
        continue;
      }
      default:
        reader.SkipField();
        break;
      }
    }
    if ((object)obj == null) {
      obj = new DataModelShapeBaseList();
      ProtoReader.NoteObject(obj, reader);
    }
    return obj;
  }

  /// <summary>
  /// An undo entry mixes an enum, a DateTime, strings, a list of per-shape states, two vectors and
  /// an int list. BclHelpers encodes DateTime values as a nested message, which is why their header
  /// uses WireType.String.
  /// </summary>
  private static void Write(DataModelUndoHistory obj, ProtoWriter writer) {
    if (obj.GetType() != typeof(DataModelUndoHistory)) ProtoBuf.Meta.TypeModel.ThrowUnexpectedSubtype(typeof(DataModelUndoHistory), obj.GetType());
    if (obj.actionType != default(UndoRedoType)) {
      ProtoWriter.WriteFieldHeader(1, WireType.Variant, writer);
      Write(obj.actionType, writer);
    }
    // default(DateTime) is DateTime.MinValue. An entry still holding it writes no field 2 and
    // reads back with whatever modificationDate the new object has.
    if (obj.modificationDate != default(DateTime)) {
      ProtoWriter.WriteFieldHeader(2, WireType.String, writer);
      BclHelpers.WriteDateTime(obj.modificationDate, writer);
    }
    if ((object)obj.parentUID != null) {
      ProtoWriter.WriteFieldHeader(3, WireType.String, writer);
      ProtoWriter.WriteString(obj.parentUID, writer);
    }
    if ((object)obj.serializedShapes != null) {
      // Despite the member's name, the elements are DataModelUndoRedoState objects, each a shape
      // ID plus an opaque byte buffer, written as field-4 sub-messages.
      foreach (DataModelUndoRedoState item in obj.serializedShapes) {
        ProtoWriter.WriteFieldHeader(4, WireType.String, writer);
        SubItemToken token = ProtoWriter.StartSubItem(item, writer);
        Write(item, writer);
        ProtoWriter.EndSubItem(token, writer);
      }
    }
    // cameraPos and cameraDir are single vectors. A vector at (0, 0, 0) still writes its header
    // and a zero length, because only null skips the field.
    if ((object)obj.cameraPos != null) {
      ProtoWriter.WriteFieldHeader(5, WireType.String, writer);
      SubItemToken token = ProtoWriter.StartSubItem(obj.cameraPos, writer);
      Write(obj.cameraPos, writer);
      ProtoWriter.EndSubItem(token, writer);
    }
    if ((object)obj.cameraDir != null) {
      ProtoWriter.WriteFieldHeader(6, WireType.String, writer);
      SubItemToken token = ProtoWriter.StartSubItem(obj.cameraDir, writer);
      Write(obj.cameraDir, writer);
      ProtoWriter.EndSubItem(token, writer);
    }
    if (obj.resizeMode != false) {
      ProtoWriter.WriteFieldHeader(7, WireType.Variant, writer);
      ProtoWriter.WriteBoolean(obj.resizeMode, writer);
    }
    if (obj.precisionType != default(PrecisionType)) {
      ProtoWriter.WriteFieldHeader(8, WireType.Variant, writer);
      Write(obj.precisionType, writer);
    }
    // relatedShapeIDs are unpacked Variant ints, one field-9 header each, in list order.
    if ((object)obj.relatedShapeIDs != null) {
      foreach (int item in obj.relatedShapeIDs) {
        ProtoWriter.WriteFieldHeader(9, WireType.Variant, writer);
        ProtoWriter.WriteInt32(item, writer);
      }
    }
    if ((object)obj.username != null) {
      ProtoWriter.WriteFieldHeader(10, WireType.String, writer);
      ProtoWriter.WriteString(obj.username, writer);
    }
  }

  /// <summary>
  /// Reads the fields Write emitted, in any order. The list of states and the ID list are appended
  /// to, and the two vectors are merged into the current ones. Every other field is overwritten by
  /// its last occurrence.
  /// </summary>
  private static DataModelUndoHistory Read(DataModelUndoHistory obj, ProtoReader reader) {
    int field;
    while ((field = reader.ReadFieldHeader()) > 0) {
      if ((object)obj == null) {
        obj = new DataModelUndoHistory();
        ProtoReader.NoteObject(obj, reader);
      }
      switch (field) {
      case 1: {
        // actionType goes through Read(UndoRedoType), which accepts only the raw numbers 0 to 75.
        obj.actionType = Read(obj.actionType, reader);
        continue;
      }
      case 2: {
        // ReadDateTime consumes the nested message that WriteDateTime produced and returns the
        // decoded value.
        obj.modificationDate = BclHelpers.ReadDateTime(reader);
        continue;
      }
      case 3: {
        obj.parentUID = reader.ReadString();
        continue;
      }
      case 4: {
        if ((object)obj.serializedShapes == null) obj.serializedShapes = new List<DataModelUndoRedoState>();
        SubItemToken token = ProtoReader.StartSubItem(reader);
        obj.serializedShapes.Add(Read(default(DataModelUndoRedoState), reader));
        ProtoReader.EndSubItem(token, reader);
        continue;
      }
      case 5: {
        SubItemToken token = ProtoReader.StartSubItem(reader);
        // The current cameraPos is passed in, so a vector read from the stream overwrites only the
        // components it carries. A component the writer left out because it was 0 keeps the value
        // already held.
        SerializableVector3 read = Read(obj.cameraPos, reader);
        ProtoReader.EndSubItem(token, reader);
        if ((object)read != null) obj.cameraPos = read;
        continue;
      }
      case 6: {
        SubItemToken token = ProtoReader.StartSubItem(reader);
        SerializableVector3 read = Read(obj.cameraDir, reader);
        ProtoReader.EndSubItem(token, reader);
        if ((object)read != null) obj.cameraDir = read;
        continue;
      }
      case 7: {
        obj.resizeMode = reader.ReadBoolean();
        continue;
      }
      case 8: {
        // precisionType accepts raw numbers 0 to 7; any other number throws through
        // Read(PrecisionType).
        obj.precisionType = Read(obj.precisionType, reader);
        continue;
      }
      case 9: {
        if ((object)obj.relatedShapeIDs == null) obj.relatedShapeIDs = new List<int>();
        obj.relatedShapeIDs.Add(reader.ReadInt32());
        continue;
      }
      case 10: {
        obj.username = reader.ReadString();
        continue;
      }
      default:
        reader.SkipField();
        break;
      }
    }
    if ((object)obj == null) {
      obj = new DataModelUndoHistory();
      ProtoReader.NoteObject(obj, reader);
    }
    return obj;
  }

  /// <summary>
  /// The wrapper has a single repeated field, and each history entry is a field-1 sub-message in
  /// list order.
  /// </summary>
  private static void Write(DataModelUndoHistoryList obj, ProtoWriter writer) {
    if (obj.GetType() != typeof(DataModelUndoHistoryList)) ProtoBuf.Meta.TypeModel.ThrowUnexpectedSubtype(typeof(DataModelUndoHistoryList), obj.GetType());
    if ((object)obj.undoHistory != null) {
      foreach (DataModelUndoHistory item in obj.undoHistory) {
        ProtoWriter.WriteFieldHeader(1, WireType.String, writer);
        SubItemToken token = ProtoWriter.StartSubItem(item, writer);
        Write(item, writer);
        ProtoWriter.EndSubItem(token, writer);
      }
    }
  }

  /// <summary>
  /// Entries are appended to the existing list, if any, each read into a fresh
  /// DataModelUndoHistory.
  /// </summary>
  private static DataModelUndoHistoryList Read(DataModelUndoHistoryList obj, ProtoReader reader) {
    int field;
    while ((field = reader.ReadFieldHeader()) > 0) {
      if ((object)obj == null) {
        obj = new DataModelUndoHistoryList();
        ProtoReader.NoteObject(obj, reader);
      }
      switch (field) {
      case 1: {
        if ((object)obj.undoHistory == null) obj.undoHistory = new List<DataModelUndoHistory>();
        SubItemToken token = ProtoReader.StartSubItem(reader);
        obj.undoHistory.Add(Read(default(DataModelUndoHistory), reader));
        ProtoReader.EndSubItem(token, reader);
        continue;
      }
      default:
        reader.SkipField();
        break;
      }
    }
    if ((object)obj == null) {
      obj = new DataModelUndoHistoryList();
      ProtoReader.NoteObject(obj, reader);
    }
    return obj;
  }

  /// <summary>
  /// Most keyframe floats are omitted at 0, but fields 10 to 12, 16, 32 and 33 are written
  /// unconditionally. Seven nested colors and an optional matrix are written as sub-messages among
  /// them, and matcap is the only Variant int.
  /// </summary>
  private static void Write(DataKeyframe obj, ProtoWriter writer) {
    if (obj.GetType() != typeof(DataKeyframe)) ProtoBuf.Meta.TypeModel.ThrowUnexpectedSubtype(typeof(DataKeyframe), obj.GetType());
    // time is a float compared with 0, so any non-zero time, including a negative one, is written
    // as four bytes after its header.
    if (obj.time != 0) {
      ProtoWriter.WriteFieldHeader(1, WireType.Fixed32, writer);
      ProtoWriter.WriteSingle(obj.time, writer);
    }
    if (obj.positionX != 0) {
      ProtoWriter.WriteFieldHeader(2, WireType.Fixed32, writer);
      ProtoWriter.WriteSingle(obj.positionX, writer);
    }
    if (obj.positionY != 0) {
      ProtoWriter.WriteFieldHeader(3, WireType.Fixed32, writer);
      ProtoWriter.WriteSingle(obj.positionY, writer);
    }
    if (obj.positionZ != 0) {
      ProtoWriter.WriteFieldHeader(4, WireType.Fixed32, writer);
      ProtoWriter.WriteSingle(obj.positionZ, writer);
    }
    if (obj.rotation != 0) {
      ProtoWriter.WriteFieldHeader(5, WireType.Fixed32, writer);
      ProtoWriter.WriteSingle(obj.rotation, writer);
    }
    if (obj.snapRotationX != 0) {
      ProtoWriter.WriteFieldHeader(6, WireType.Fixed32, writer);
      ProtoWriter.WriteSingle(obj.snapRotationX, writer);
    }
    if (obj.snapRotationY != 0) {
      ProtoWriter.WriteFieldHeader(7, WireType.Fixed32, writer);
      ProtoWriter.WriteSingle(obj.snapRotationY, writer);
    }
    if (obj.snapRotationZ != 0) {
      ProtoWriter.WriteFieldHeader(8, WireType.Fixed32, writer);
      ProtoWriter.WriteSingle(obj.snapRotationZ, writer);
    }
    if (obj.snapOffsetZ != 0) {
      ProtoWriter.WriteFieldHeader(9, WireType.Fixed32, writer);
      ProtoWriter.WriteSingle(obj.snapOffsetZ, writer);
    }
    {
      // Unlike the fields around them, scaleX, scaleY and scaleZ are written even when zero. A
      // scale of 0 therefore reads back as 0, instead of leaving the fresh keyframe's starting
      // value in place.
      ProtoWriter.WriteFieldHeader(10, WireType.Fixed32, writer);
      ProtoWriter.WriteSingle(obj.scaleX, writer);
    }
    {
      ProtoWriter.WriteFieldHeader(11, WireType.Fixed32, writer);
      ProtoWriter.WriteSingle(obj.scaleY, writer);
    }
    {
      ProtoWriter.WriteFieldHeader(12, WireType.Fixed32, writer);
      ProtoWriter.WriteSingle(obj.scaleZ, writer);
    }
    if (obj.shearX != 0) {
      ProtoWriter.WriteFieldHeader(13, WireType.Fixed32, writer);
      ProtoWriter.WriteSingle(obj.shearX, writer);
    }
    if (obj.shearY != 0) {
      ProtoWriter.WriteFieldHeader(14, WireType.Fixed32, writer);
      ProtoWriter.WriteSingle(obj.shearY, writer);
    }
    // The matrix is optional: null writes nothing; otherwise it becomes a field-15 sub-message of
    // unpacked floats.
    if ((object)obj.extraMatrix != null) {
      ProtoWriter.WriteFieldHeader(15, WireType.String, writer);
      SubItemToken token = ProtoWriter.StartSubItem(obj.extraMatrix, writer);
      Write(obj.extraMatrix, writer);
      ProtoWriter.EndSubItem(token, writer);
    }
    {
      ProtoWriter.WriteFieldHeader(16, WireType.Fixed32, writer);
      // outlineWidth is always written too, so a width of 0 survives the round trip as 0. The
      // header for field 16 takes two bytes, because field numbers above 15 need a longer tag.
      ProtoWriter.WriteSingle(obj.outlineWidth, writer);
    }
    // Each of the seven colors is a separate optional sub-message, fields 17 to 23. A color whose
    // four components are all 0 still writes a header and a zero length.
    if ((object)obj.colorPrimary != null) {
      ProtoWriter.WriteFieldHeader(17, WireType.String, writer);
      SubItemToken token = ProtoWriter.StartSubItem(obj.colorPrimary, writer);
      Write(obj.colorPrimary, writer);
      ProtoWriter.EndSubItem(token, writer);
    }
    if ((object)obj.colorSecondary != null) {
      ProtoWriter.WriteFieldHeader(18, WireType.String, writer);
      SubItemToken token = ProtoWriter.StartSubItem(obj.colorSecondary, writer);
      Write(obj.colorSecondary, writer);
      ProtoWriter.EndSubItem(token, writer);
    }
    if ((object)obj.colorOutline != null) {
      ProtoWriter.WriteFieldHeader(19, WireType.String, writer);
      SubItemToken token = ProtoWriter.StartSubItem(obj.colorOutline, writer);
      Write(obj.colorOutline, writer);
      ProtoWriter.EndSubItem(token, writer);
    }
    if ((object)obj.colorRim != null) {
      ProtoWriter.WriteFieldHeader(20, WireType.String, writer);
      SubItemToken token = ProtoWriter.StartSubItem(obj.colorRim, writer);
      Write(obj.colorRim, writer);
      ProtoWriter.EndSubItem(token, writer);
    }
    if ((object)obj.colorOutline2 != null) {
      ProtoWriter.WriteFieldHeader(21, WireType.String, writer);
      SubItemToken token = ProtoWriter.StartSubItem(obj.colorOutline2, writer);
      Write(obj.colorOutline2, writer);
      ProtoWriter.EndSubItem(token, writer);
    }
    if ((object)obj.colorGradient != null) {
      ProtoWriter.WriteFieldHeader(22, WireType.String, writer);
      SubItemToken token = ProtoWriter.StartSubItem(obj.colorGradient, writer);
      Write(obj.colorGradient, writer);
      ProtoWriter.EndSubItem(token, writer);
    }
    if ((object)obj.colorTextureGradient != null) {
      ProtoWriter.WriteFieldHeader(23, WireType.String, writer);
      SubItemToken token = ProtoWriter.StartSubItem(obj.colorTextureGradient, writer);
      Write(obj.colorTextureGradient, writer);
      ProtoWriter.EndSubItem(token, writer);
    }
    if (obj.gradientRamp != 0) {
      ProtoWriter.WriteFieldHeader(24, WireType.Fixed32, writer);
      ProtoWriter.WriteSingle(obj.gradientRamp, writer);
    }
    if (obj.gradientTextureRamp != 0) {
      ProtoWriter.WriteFieldHeader(25, WireType.Fixed32, writer);
      ProtoWriter.WriteSingle(obj.gradientTextureRamp, writer);
    }
    // matcap is an int written as a Variant, unlike the float fields around it.
    if (obj.matcap != 0) {
      ProtoWriter.WriteFieldHeader(26, WireType.Variant, writer);
      ProtoWriter.WriteInt32(obj.matcap, writer);
    }
    if (obj.metallic != 0) {
      ProtoWriter.WriteFieldHeader(27, WireType.Fixed32, writer);
      ProtoWriter.WriteSingle(obj.metallic, writer);
    }
    if (obj.smoothness != 0) {
      ProtoWriter.WriteFieldHeader(28, WireType.Fixed32, writer);
      ProtoWriter.WriteSingle(obj.smoothness, writer);
    }
    if (obj.normalStrength != 0) {
      ProtoWriter.WriteFieldHeader(29, WireType.Fixed32, writer);
      ProtoWriter.WriteSingle(obj.normalStrength, writer);
    }
    if (obj.textureOffsetX != 0) {
      ProtoWriter.WriteFieldHeader(30, WireType.Fixed32, writer);
      ProtoWriter.WriteSingle(obj.textureOffsetX, writer);
    }
    if (obj.textureOffsetY != 0) {
      ProtoWriter.WriteFieldHeader(31, WireType.Fixed32, writer);
      ProtoWriter.WriteSingle(obj.textureOffsetY, writer);
    }
    {
      // textureScaleX and textureScaleY close the message and, like the scale fields, are written
      // whatever their value. Each costs a two-byte header and four bytes of payload.
      ProtoWriter.WriteFieldHeader(32, WireType.Fixed32, writer);
      ProtoWriter.WriteSingle(obj.textureScaleX, writer);
    }
    {
      ProtoWriter.WriteFieldHeader(33, WireType.Fixed32, writer);
      ProtoWriter.WriteSingle(obj.textureScaleY, writer);
    }
  }

  /// <summary>
  /// Every field of a keyframe is a scalar, a color or a matrix, so nothing is buffered. Each case
  /// overwrites, or merges into, the one target object.
  /// </summary>
  private static DataKeyframe Read(DataKeyframe obj, ProtoReader reader) {
    int field;
    while ((field = reader.ReadFieldHeader()) > 0) {
      if ((object)obj == null) {
        obj = new DataKeyframe();
        ProtoReader.NoteObject(obj, reader);
      }
      switch (field) {
      case 1: {
        obj.time = reader.ReadSingle();
        continue;
      }
      case 2: {
        obj.positionX = reader.ReadSingle();
        continue;
      }
      case 3: {
        obj.positionY = reader.ReadSingle();
        continue;
      }
      case 4: {
        obj.positionZ = reader.ReadSingle();
        continue;
      }
      case 5: {
        obj.rotation = reader.ReadSingle();
        continue;
      }
      case 6: {
        obj.snapRotationX = reader.ReadSingle();
        continue;
      }
      case 7: {
        obj.snapRotationY = reader.ReadSingle();
        continue;
      }
      case 8: {
        obj.snapRotationZ = reader.ReadSingle();
        continue;
      }
      case 9: {
        obj.snapOffsetZ = reader.ReadSingle();
        continue;
      }
      case 10: {
        // Because the writer always sends fields 10 to 12, a keyframe produced by Write sets all
        // three scale values here.
        obj.scaleX = reader.ReadSingle();
        continue;
      }
      case 11: {
        obj.scaleY = reader.ReadSingle();
        continue;
      }
      case 12: {
        obj.scaleZ = reader.ReadSingle();
        continue;
      }
      case 13: {
        obj.shearX = reader.ReadSingle();
        continue;
      }
      case 14: {
        obj.shearY = reader.ReadSingle();
        continue;
      }
      case 15: {
        SubItemToken token = ProtoReader.StartSubItem(reader);
        // extraMatrix is merged the same way as booleanMatrix on the shape: existing floats stay
        // and the read ones are appended.
        SerializableMatrix read = Read(obj.extraMatrix, reader);
        ProtoReader.EndSubItem(token, reader);
        if ((object)read != null) obj.extraMatrix = read;
        continue;
      }
      case 16: {
        obj.outlineWidth = reader.ReadSingle();
        continue;
      }
      case 17: {
        SubItemToken token = ProtoReader.StartSubItem(reader);
        // The current color is passed in, so the read sub-message sets only the components it
        // carries. Components the writer skipped because they were 0 keep the values the target
        // color already had.
        SerializableColor read = Read(obj.colorPrimary, reader);
        ProtoReader.EndSubItem(token, reader);
        if ((object)read != null) obj.colorPrimary = read;
        continue;
      }
      case 18: {
        SubItemToken token = ProtoReader.StartSubItem(reader);
        SerializableColor read = Read(obj.colorSecondary, reader);
        ProtoReader.EndSubItem(token, reader);
        if ((object)read != null) obj.colorSecondary = read;
        continue;
      }
      case 19: {
        SubItemToken token = ProtoReader.StartSubItem(reader);
        SerializableColor read = Read(obj.colorOutline, reader);
        ProtoReader.EndSubItem(token, reader);
        if ((object)read != null) obj.colorOutline = read;
        continue;
      }
      case 20: {
        SubItemToken token = ProtoReader.StartSubItem(reader);
        SerializableColor read = Read(obj.colorRim, reader);
        ProtoReader.EndSubItem(token, reader);
        if ((object)read != null) obj.colorRim = read;
        continue;
      }
      case 21: {
        SubItemToken token = ProtoReader.StartSubItem(reader);
        SerializableColor read = Read(obj.colorOutline2, reader);
        ProtoReader.EndSubItem(token, reader);
        if ((object)read != null) obj.colorOutline2 = read;
        continue;
      }
      case 22: {
        SubItemToken token = ProtoReader.StartSubItem(reader);
        SerializableColor read = Read(obj.colorGradient, reader);
        ProtoReader.EndSubItem(token, reader);
        if ((object)read != null) obj.colorGradient = read;
        continue;
      }
      case 23: {
        SubItemToken token = ProtoReader.StartSubItem(reader);
        SerializableColor read = Read(obj.colorTextureGradient, reader);
        ProtoReader.EndSubItem(token, reader);
        if ((object)read != null) obj.colorTextureGradient = read;
        continue;
      }
      case 24: {
        obj.gradientRamp = reader.ReadSingle();
        continue;
      }
      case 25: {
        obj.gradientTextureRamp = reader.ReadSingle();
        continue;
      }
      case 26: {
        // matcap is read as a Variant int32 to match the writer.
        obj.matcap = reader.ReadInt32();
        continue;
      }
      case 27: {
        obj.metallic = reader.ReadSingle();
        continue;
      }
      case 28: {
        obj.smoothness = reader.ReadSingle();
        continue;
      }
      case 29: {
        obj.normalStrength = reader.ReadSingle();
        continue;
      }
      case 30: {
        obj.textureOffsetX = reader.ReadSingle();
        continue;
      }
      case 31: {
        obj.textureOffsetY = reader.ReadSingle();
        continue;
      }
      case 32: {
        obj.textureScaleX = reader.ReadSingle();
        continue;
      }
      case 33: {
        obj.textureScaleY = reader.ReadSingle();
        continue;
      }
      default:
        reader.SkipField();
        break;
      }
    }
    if ((object)obj == null) {
      obj = new DataKeyframe();
      ProtoReader.NoteObject(obj, reader);
    }
    return obj;
  }

  /// <summary>
  /// A color has four float components, fields 1 to 4, each skipped at 0. A present component costs
  /// five bytes: a one-byte header plus four. A color whose first and last components are non-zero
  /// and whose middle two are 0 has a ten-byte body.
  /// </summary>
  private static void Write(SerializableColor obj, ProtoWriter writer) {
    if (obj.GetType() != typeof(SerializableColor)) ProtoBuf.Meta.TypeModel.ThrowUnexpectedSubtype(typeof(SerializableColor), obj.GetType());
    if (obj.r != 0) {
      ProtoWriter.WriteFieldHeader(1, WireType.Fixed32, writer);
      ProtoWriter.WriteSingle(obj.r, writer);
    }
    if (obj.g != 0) {
      ProtoWriter.WriteFieldHeader(2, WireType.Fixed32, writer);
      ProtoWriter.WriteSingle(obj.g, writer);
    }
    if (obj.b != 0) {
      ProtoWriter.WriteFieldHeader(3, WireType.Fixed32, writer);
      ProtoWriter.WriteSingle(obj.b, writer);
    }
    if (obj.a != 0) {
      ProtoWriter.WriteFieldHeader(4, WireType.Fixed32, writer);
      ProtoWriter.WriteSingle(obj.a, writer);
    }
  }

  /// <summary>
  /// Only the components present are set. A zero-length body leaves a new color at its constructor
  /// values, or an existing color unchanged.
  /// </summary>
  private static SerializableColor Read(SerializableColor obj, ProtoReader reader) {
    int field;
    while ((field = reader.ReadFieldHeader()) > 0) {
      if ((object)obj == null) {
        obj = new SerializableColor();
        ProtoReader.NoteObject(obj, reader);
      }
      switch (field) {
      case 1: {
        obj.r = reader.ReadSingle();
        continue;
      }
      case 2: {
        obj.g = reader.ReadSingle();
        continue;
      }
      case 3: {
        obj.b = reader.ReadSingle();
        continue;
      }
      case 4: {
        obj.a = reader.ReadSingle();
        continue;
      }
      default:
        reader.SkipField();
        break;
      }
    }
    if ((object)obj == null) {
      obj = new SerializableColor();
      ProtoReader.NoteObject(obj, reader);
    }
    return obj;
  }

  /// <summary>
  /// The design is the largest message: identity and author strings, the shape list as field 6,
  /// dates, tags, five colors, five optional nested data objects in fields 28 to 32, a snapshot
  /// byte blob and assorted flags. Only linkedId is written regardless of its value.
  /// </summary>
  private static void Write(DataModelDesign obj, ProtoWriter writer) {
    if (obj.GetType() != typeof(DataModelDesign)) ProtoBuf.Meta.TypeModel.ThrowUnexpectedSubtype(typeof(DataModelDesign), obj.GetType());
    // globalUID, parentUID and baseParentUID are plain strings, each written only when not null.
    if ((object)obj.globalUID != null) {
      ProtoWriter.WriteFieldHeader(1, WireType.String, writer);
      ProtoWriter.WriteString(obj.globalUID, writer);
    }
    if ((object)obj.parentUID != null) {
      ProtoWriter.WriteFieldHeader(2, WireType.String, writer);
      ProtoWriter.WriteString(obj.parentUID, writer);
    }
    if ((object)obj.baseParentUID != null) {
      ProtoWriter.WriteFieldHeader(3, WireType.String, writer);
      ProtoWriter.WriteString(obj.baseParentUID, writer);
    }
    if (obj.baseParentAuthorId != 0) {
      ProtoWriter.WriteFieldHeader(4, WireType.Variant, writer);
      ProtoWriter.WriteInt32(obj.baseParentAuthorId, writer);
    }
    if ((object)obj.baseParentAuthorName != null) {
      ProtoWriter.WriteFieldHeader(5, WireType.String, writer);
      ProtoWriter.WriteString(obj.baseParentAuthorName, writer);
    }
    // data nests the entire shape list and its undo history as one field-6 sub-message.
    if ((object)obj.data != null) {
      ProtoWriter.WriteFieldHeader(6, WireType.String, writer);
      SubItemToken token = ProtoWriter.StartSubItem(obj.data, writer);
      Write(obj.data, writer);
      ProtoWriter.EndSubItem(token, writer);
    }
    if ((object)obj.title != null) {
      ProtoWriter.WriteFieldHeader(7, WireType.String, writer);
      ProtoWriter.WriteString(obj.title, writer);
    }
    if ((object)obj.description != null) {
      ProtoWriter.WriteFieldHeader(8, WireType.String, writer);
      ProtoWriter.WriteString(obj.description, writer);
    }
    if (obj.authorID != 0) {
      ProtoWriter.WriteFieldHeader(9, WireType.Variant, writer);
      ProtoWriter.WriteInt32(obj.authorID, writer);
    }
    if ((object)obj.authorName != null) {
      ProtoWriter.WriteFieldHeader(10, WireType.String, writer);
      ProtoWriter.WriteString(obj.authorName, writer);
    }
    if ((object)obj.authorPictureUrl != null) {
      ProtoWriter.WriteFieldHeader(11, WireType.String, writer);
      ProtoWriter.WriteString(obj.authorPictureUrl, writer);
    }
    if ((object)obj.parentAuthorName != null) {
      ProtoWriter.WriteFieldHeader(12, WireType.String, writer);
      ProtoWriter.WriteString(obj.parentAuthorName, writer);
    }
    if (obj.parentAuthorId != 0) {
      ProtoWriter.WriteFieldHeader(13, WireType.Variant, writer);
      ProtoWriter.WriteInt32(obj.parentAuthorId, writer);
    }
    if ((object)obj.parentTitle != null) {
      ProtoWriter.WriteFieldHeader(14, WireType.String, writer);
      ProtoWriter.WriteString(obj.parentTitle, writer);
    }
    // creationDate, modificationDate and hotScore are DateTime values written through BclHelpers
    // as nested messages. Each is skipped when equal to DateTime.MinValue.
    if (obj.creationDate != default(DateTime)) {
      ProtoWriter.WriteFieldHeader(15, WireType.String, writer);
      BclHelpers.WriteDateTime(obj.creationDate, writer);
    }
    if (obj.modificationDate != default(DateTime)) {
      ProtoWriter.WriteFieldHeader(16, WireType.String, writer);
      BclHelpers.WriteDateTime(obj.modificationDate, writer);
    }
    // Tags are written in list order, one field-17 sub-message each.
    if ((object)obj.tagDatas != null) {
      foreach (DataModelTag item in obj.tagDatas) {
        ProtoWriter.WriteFieldHeader(17, WireType.String, writer);
        SubItemToken token = ProtoWriter.StartSubItem(item, writer);
        Write(item, writer);
        ProtoWriter.EndSubItem(token, writer);
      }
    }
    if (obj.isShared != false) {
      ProtoWriter.WriteFieldHeader(18, WireType.Variant, writer);
      ProtoWriter.WriteBoolean(obj.isShared, writer);
    }
    if (obj.isCustomisable != false) {
      ProtoWriter.WriteFieldHeader(19, WireType.Variant, writer);
      ProtoWriter.WriteBoolean(obj.isCustomisable, writer);
    }
    if (obj.isDeleted != false) {
      ProtoWriter.WriteFieldHeader(20, WireType.Variant, writer);
      ProtoWriter.WriteBoolean(obj.isDeleted, writer);
    }
    // designType is a plain int, not an enum, so any value round-trips without the range check the
    // enum readers apply.
    if (obj.designType != 0) {
      ProtoWriter.WriteFieldHeader(21, WireType.Variant, writer);
      ProtoWriter.WriteInt32(obj.designType, writer);
    }
    if ((object)obj.otherData != null) {
      ProtoWriter.WriteFieldHeader(22, WireType.String, writer);
      ProtoWriter.WriteString(obj.otherData, writer);
    }
    if ((object)obj.colorWheels != null) {
      ProtoWriter.WriteFieldHeader(23, WireType.String, writer);
      SubItemToken token = ProtoWriter.StartSubItem(obj.colorWheels, writer);
      Write(obj.colorWheels, writer);
      ProtoWriter.EndSubItem(token, writer);
    }
    if ((object)obj.colorBearings != null) {
      ProtoWriter.WriteFieldHeader(24, WireType.String, writer);
      SubItemToken token = ProtoWriter.StartSubItem(obj.colorBearings, writer);
      Write(obj.colorBearings, writer);
      ProtoWriter.EndSubItem(token, writer);
    }
    if ((object)obj.colorTrucks != null) {
      ProtoWriter.WriteFieldHeader(25, WireType.String, writer);
      SubItemToken token = ProtoWriter.StartSubItem(obj.colorTrucks, writer);
      Write(obj.colorTrucks, writer);
      ProtoWriter.EndSubItem(token, writer);
    }
    if ((object)obj.colorBushings != null) {
      ProtoWriter.WriteFieldHeader(26, WireType.String, writer);
      SubItemToken token = ProtoWriter.StartSubItem(obj.colorBushings, writer);
      Write(obj.colorBushings, writer);
      ProtoWriter.EndSubItem(token, writer);
    }
    if ((object)obj.colorBase != null) {
      ProtoWriter.WriteFieldHeader(27, WireType.String, writer);
      SubItemToken token = ProtoWriter.StartSubItem(obj.colorBase, writer);
      Write(obj.colorBase, writer);
      ProtoWriter.EndSubItem(token, writer);
    }
    // doodleData, characterData, heroData, gameData and cameraData are each optional. A null one
    // writes nothing, and on read the member keeps its starting value.
    if ((object)obj.doodleData != null) {
      ProtoWriter.WriteFieldHeader(28, WireType.String, writer);
      SubItemToken token = ProtoWriter.StartSubItem(obj.doodleData, writer);
      Write(obj.doodleData, writer);
      ProtoWriter.EndSubItem(token, writer);
    }
    if ((object)obj.characterData != null) {
      ProtoWriter.WriteFieldHeader(29, WireType.String, writer);
      SubItemToken token = ProtoWriter.StartSubItem(obj.characterData, writer);
      Write(obj.characterData, writer);
      ProtoWriter.EndSubItem(token, writer);
    }
    if ((object)obj.heroData != null) {
      ProtoWriter.WriteFieldHeader(30, WireType.String, writer);
      SubItemToken token = ProtoWriter.StartSubItem(obj.heroData, writer);
      Write(obj.heroData, writer);
      ProtoWriter.EndSubItem(token, writer);
    }
    if ((object)obj.gameData != null) {
      ProtoWriter.WriteFieldHeader(31, WireType.String, writer);
      SubItemToken token = ProtoWriter.StartSubItem(obj.gameData, writer);
      Write(obj.gameData, writer);
      ProtoWriter.EndSubItem(token, writer);
    }
    if ((object)obj.cameraData != null) {
      ProtoWriter.WriteFieldHeader(32, WireType.String, writer);
      SubItemToken token = ProtoWriter.StartSubItem(obj.cameraData, writer);
      Write(obj.cameraData, writer);
      ProtoWriter.EndSubItem(token, writer);
    }
    // hotScore is a DateTime despite its name, encoded like the other dates.
    if (obj.hotScore != default(DateTime)) {
      ProtoWriter.WriteFieldHeader(33, WireType.String, writer);
      BclHelpers.WriteDateTime(obj.hotScore, writer);
    }
    if ((object)obj.bgColor != null) {
      ProtoWriter.WriteFieldHeader(34, WireType.String, writer);
      ProtoWriter.WriteString(obj.bgColor, writer);
    }
    {
      // linkedId is written even when 0, at a cost of three bytes: a two-byte header for field 35
      // and one zero byte. A linkedId of 0 therefore overwrites any other starting value on read.
      ProtoWriter.WriteFieldHeader(35, WireType.Variant, writer);
      ProtoWriter.WriteInt32(obj.linkedId, writer);
    }
    if ((object)obj.linkedTitle != null) {
      ProtoWriter.WriteFieldHeader(36, WireType.String, writer);
      ProtoWriter.WriteString(obj.linkedTitle, writer);
    }
    if ((object)obj.linkedStatus != null) {
      ProtoWriter.WriteFieldHeader(37, WireType.String, writer);
      ProtoWriter.WriteString(obj.linkedStatus, writer);
    }
    if (obj.locked != false) {
      ProtoWriter.WriteFieldHeader(38, WireType.Variant, writer);
      ProtoWriter.WriteBoolean(obj.locked, writer);
    }
    if (obj.challengeType != 0) {
      ProtoWriter.WriteFieldHeader(39, WireType.Variant, writer);
      ProtoWriter.WriteInt32(obj.challengeType, writer);
    }
    if (obj.editCount != 0) {
      ProtoWriter.WriteFieldHeader(40, WireType.Variant, writer);
      ProtoWriter.WriteInt32(obj.editCount, writer);
    }
    if (obj.editSeconds != 0) {
      ProtoWriter.WriteFieldHeader(41, WireType.Variant, writer);
      ProtoWriter.WriteInt32(obj.editSeconds, writer);
    }
    if (obj.hasImportedData != false) {
      ProtoWriter.WriteFieldHeader(42, WireType.Variant, writer);
      ProtoWriter.WriteBoolean(obj.hasImportedData, writer);
    }
    if ((object)obj.meshUid != null) {
      ProtoWriter.WriteFieldHeader(43, WireType.String, writer);
      ProtoWriter.WriteString(obj.meshUid, writer);
    }
    if (obj.originalCost != 0) {
      ProtoWriter.WriteFieldHeader(44, WireType.Variant, writer);
      ProtoWriter.WriteInt32(obj.originalCost, writer);
    }
    if (obj.readOnly != false) {
      ProtoWriter.WriteFieldHeader(45, WireType.Variant, writer);
      ProtoWriter.WriteBoolean(obj.readOnly, writer);
    }
    if ((object)obj.appVersion != null) {
      ProtoWriter.WriteFieldHeader(46, WireType.String, writer);
      ProtoWriter.WriteString(obj.appVersion, writer);
    }
    if (obj.isSyncedWithServer != false) {
      ProtoWriter.WriteFieldHeader(47, WireType.Variant, writer);
      ProtoWriter.WriteBoolean(obj.isSyncedWithServer, writer);
    }
    if (obj.hasReplayData != false) {
      ProtoWriter.WriteFieldHeader(48, WireType.Variant, writer);
      ProtoWriter.WriteBoolean(obj.hasReplayData, writer);
    }
    // snapshotTexture is written as raw bytes with a length prefix; this method does not look
    // inside it.
    if ((object)obj.snapshotTexture != null) {
      ProtoWriter.WriteFieldHeader(49, WireType.String, writer);
      ProtoWriter.WriteBytes(obj.snapshotTexture, writer);
    }
    if ((object)obj.languageCode != null) {
      ProtoWriter.WriteFieldHeader(50, WireType.String, writer);
      ProtoWriter.WriteString(obj.languageCode, writer);
    }
  }

  /// <summary>
  /// Fields are applied as they arrive. Nested objects (data, the five colors, the five data
  /// objects) are merged into whatever the target already holds, while tagDatas is appended to.
  /// </summary>
  private static DataModelDesign Read(DataModelDesign obj, ProtoReader reader) {
    int field;
    while ((field = reader.ReadFieldHeader()) > 0) {
      if ((object)obj == null) {
        obj = new DataModelDesign();
        ProtoReader.NoteObject(obj, reader);
      }
      switch (field) {
      case 1: {
        obj.globalUID = reader.ReadString();
        continue;
      }
      case 2: {
        obj.parentUID = reader.ReadString();
        continue;
      }
      case 3: {
        obj.baseParentUID = reader.ReadString();
        continue;
      }
      case 4: {
        obj.baseParentAuthorId = reader.ReadInt32();
        continue;
      }
      case 5: {
        obj.baseParentAuthorName = reader.ReadString();
        continue;
      }
      case 6: {
        SubItemToken token = ProtoReader.StartSubItem(reader);
        // The existing shape list is passed in, so its serializedShapes and undoHistory lists grow
        // by the entries read rather than being replaced.
        DataModelShapeBaseList read = Read(obj.data, reader);
        ProtoReader.EndSubItem(token, reader);
        if ((object)read != null) obj.data = read;
        continue;
      }
      case 7: {
        obj.title = reader.ReadString();
        continue;
      }
      case 8: {
        obj.description = reader.ReadString();
        continue;
      }
      case 9: {
        obj.authorID = reader.ReadInt32();
        continue;
      }
      case 10: {
        obj.authorName = reader.ReadString();
        continue;
      }
      case 11: {
        obj.authorPictureUrl = reader.ReadString();
        continue;
      }
      case 12: {
        obj.parentAuthorName = reader.ReadString();
        continue;
      }
      case 13: {
        obj.parentAuthorId = reader.ReadInt32();
        continue;
      }
      case 14: {
        obj.parentTitle = reader.ReadString();
        continue;
      }
      case 15: {
        obj.creationDate = BclHelpers.ReadDateTime(reader);
        continue;
      }
      case 16: {
        obj.modificationDate = BclHelpers.ReadDateTime(reader);
        continue;
      }
      case 17: {
        if ((object)obj.tagDatas == null) obj.tagDatas = new List<DataModelTag>();
        SubItemToken token = ProtoReader.StartSubItem(reader);
        obj.tagDatas.Add(Read(default(DataModelTag), reader));
        ProtoReader.EndSubItem(token, reader);
        continue;
      }
      case 18: {
        obj.isShared = reader.ReadBoolean();
        continue;
      }
      case 19: {
        obj.isCustomisable = reader.ReadBoolean();
        continue;
      }
      case 20: {
        obj.isDeleted = reader.ReadBoolean();
        continue;
      }
      case 21: {
        obj.designType = reader.ReadInt32();
        continue;
      }
      case 22: {
        obj.otherData = reader.ReadString();
        continue;
      }
      case 23: {
        SubItemToken token = ProtoReader.StartSubItem(reader);
        SerializableColor read = Read(obj.colorWheels, reader);
        ProtoReader.EndSubItem(token, reader);
        if ((object)read != null) obj.colorWheels = read;
        continue;
      }
      case 24: {
        SubItemToken token = ProtoReader.StartSubItem(reader);
        SerializableColor read = Read(obj.colorBearings, reader);
        ProtoReader.EndSubItem(token, reader);
        if ((object)read != null) obj.colorBearings = read;
        continue;
      }
      case 25: {
        SubItemToken token = ProtoReader.StartSubItem(reader);
        SerializableColor read = Read(obj.colorTrucks, reader);
        ProtoReader.EndSubItem(token, reader);
        if ((object)read != null) obj.colorTrucks = read;
        continue;
      }
      case 26: {
        SubItemToken token = ProtoReader.StartSubItem(reader);
        SerializableColor read = Read(obj.colorBushings, reader);
        ProtoReader.EndSubItem(token, reader);
        if ((object)read != null) obj.colorBushings = read;
        continue;
      }
      case 27: {
        SubItemToken token = ProtoReader.StartSubItem(reader);
        SerializableColor read = Read(obj.colorBase, reader);
        ProtoReader.EndSubItem(token, reader);
        if ((object)read != null) obj.colorBase = read;
        continue;
      }
      case 28: {
        SubItemToken token = ProtoReader.StartSubItem(reader);
        // Merging into an existing doodle appends the read curves after the ones it already has,
        // through the seeded-array logic of Read(DataModelDoodle).
        DataModelDoodle read = Read(obj.doodleData, reader);
        ProtoReader.EndSubItem(token, reader);
        if ((object)read != null) obj.doodleData = read;
        continue;
      }
      case 29: {
        SubItemToken token = ProtoReader.StartSubItem(reader);
        DataModelCharacter read = Read(obj.characterData, reader);
        ProtoReader.EndSubItem(token, reader);
        if ((object)read != null) obj.characterData = read;
        continue;
      }
      case 30: {
        SubItemToken token = ProtoReader.StartSubItem(reader);
        DataModelHero read = Read(obj.heroData, reader);
        ProtoReader.EndSubItem(token, reader);
        if ((object)read != null) obj.heroData = read;
        continue;
      }
      case 31: {
        SubItemToken token = ProtoReader.StartSubItem(reader);
        DataModelGameData read = Read(obj.gameData, reader);
        ProtoReader.EndSubItem(token, reader);
        if ((object)read != null) obj.gameData = read;
        continue;
      }
      case 32: {
        SubItemToken token = ProtoReader.StartSubItem(reader);
        DataModelCamera read = Read(obj.cameraData, reader);
        ProtoReader.EndSubItem(token, reader);
        if ((object)read != null) obj.cameraData = read;
        continue;
      }
      case 33: {
        obj.hotScore = BclHelpers.ReadDateTime(reader);
        continue;
      }
      case 34: {
        obj.bgColor = reader.ReadString();
        continue;
      }
      case 35: {
        // Because the writer always sends field 35, a stream produced by Write always sets
        // linkedId here.
        obj.linkedId = reader.ReadInt32();
        continue;
      }
      case 36: {
        obj.linkedTitle = reader.ReadString();
        continue;
      }
      case 37: {
        obj.linkedStatus = reader.ReadString();
        continue;
      }
      case 38: {
        obj.locked = reader.ReadBoolean();
        continue;
      }
      case 39: {
        obj.challengeType = reader.ReadInt32();
        continue;
      }
      case 40: {
        obj.editCount = reader.ReadInt32();
        continue;
      }
      case 41: {
        obj.editSeconds = reader.ReadInt32();
        continue;
      }
      case 42: {
        obj.hasImportedData = reader.ReadBoolean();
        continue;
      }
      case 43: {
        obj.meshUid = reader.ReadString();
        continue;
      }
      case 44: {
        obj.originalCost = reader.ReadInt32();
        continue;
      }
      case 45: {
        obj.readOnly = reader.ReadBoolean();
        continue;
      }
      case 46: {
        obj.appVersion = reader.ReadString();
        continue;
      }
      case 47: {
        obj.isSyncedWithServer = reader.ReadBoolean();
        continue;
      }
      case 48: {
        obj.hasReplayData = reader.ReadBoolean();
        continue;
      }
      case 49: {
        // Each field-49 entry replaces snapshotTexture with a new array; bytes are not joined
        // across entries.
        obj.snapshotTexture = ProtoReader.AppendBytes(null, reader);
        continue;
      }
      case 50: {
        obj.languageCode = reader.ReadString();
        continue;
      }
      default:
        reader.SkipField();
        break;
      }
    }
    if ((object)obj == null) {
      obj = new DataModelDesign();
      ProtoReader.NoteObject(obj, reader);
    }
    return obj;
  }

  /// <summary>
  /// A mesh body holds vertices, uv, normals, points, controls and attachment data as repeated
  /// sub-messages, triangle indices as repeated Variant ints, and a bool list. Every list element
  /// is written, so each list keeps its length and order.
  /// </summary>
  private static void Write(DataModelMeshBase obj, ProtoWriter writer) {
    if (obj.GetType() != typeof(DataModelMeshBase)) ProtoBuf.Meta.TypeModel.ThrowUnexpectedSubtype(typeof(DataModelMeshBase), obj.GetType());
    if ((object)obj.uniqueID != null) {
      ProtoWriter.WriteFieldHeader(1, WireType.String, writer);
      ProtoWriter.WriteString(obj.uniqueID, writer);
    }
    if ((object)obj.vertices != null) {
      foreach (SerializableVector3 item in obj.vertices) {
        ProtoWriter.WriteFieldHeader(2, WireType.String, writer);
        SubItemToken token = ProtoWriter.StartSubItem(item, writer);
        Write(item, writer);
        ProtoWriter.EndSubItem(token, writer);
      }
    }
    if ((object)obj.triangles != null) {
      // Triangle indices go out unpacked. An index under 128 costs two bytes (header and value)
      // and 300 costs three, so a list of 3000 small indices adds 6000 bytes.
      foreach (int item in obj.triangles) {
        ProtoWriter.WriteFieldHeader(3, WireType.Variant, writer);
        ProtoWriter.WriteInt32(item, writer);
      }
    }
    if ((object)obj.uv != null) {
      // uv elements are two-component vectors written by Write(SerializableVector2); the other
      // vector lists here use the three-component writer.
      foreach (SerializableVector2 item in obj.uv) {
        ProtoWriter.WriteFieldHeader(4, WireType.String, writer);
        SubItemToken token = ProtoWriter.StartSubItem(item, writer);
        Write(item, writer);
        ProtoWriter.EndSubItem(token, writer);
      }
    }
    if ((object)obj.normals != null) {
      foreach (SerializableVector3 item in obj.normals) {
        ProtoWriter.WriteFieldHeader(5, WireType.String, writer);
        SubItemToken token = ProtoWriter.StartSubItem(item, writer);
        Write(item, writer);
        ProtoWriter.EndSubItem(token, writer);
      }
    }
    if ((object)obj.points != null) {
      foreach (SerializableVector3 item in obj.points) {
        ProtoWriter.WriteFieldHeader(6, WireType.String, writer);
        SubItemToken token = ProtoWriter.StartSubItem(item, writer);
        Write(item, writer);
        ProtoWriter.EndSubItem(token, writer);
      }
    }
    if ((object)obj.controls != null) {
      foreach (SerializableVector3 item in obj.controls) {
        ProtoWriter.WriteFieldHeader(7, WireType.String, writer);
        SubItemToken token = ProtoWriter.StartSubItem(item, writer);
        Write(item, writer);
        ProtoWriter.EndSubItem(token, writer);
      }
    }
    if ((object)obj.natural != null) {
      // Inside a list, every bool is written, false included, unlike the scalar bools that are
      // skipped when false. The read list therefore has the same length and order.
      foreach (bool item in obj.natural) {
        ProtoWriter.WriteFieldHeader(8, WireType.Variant, writer);
        ProtoWriter.WriteBoolean(item, writer);
      }
    }
    if (obj.isFilled != false) {
      ProtoWriter.WriteFieldHeader(9, WireType.Variant, writer);
      ProtoWriter.WriteBoolean(obj.isFilled, writer);
    }
    if (obj.vertexCount != 0) {
      ProtoWriter.WriteFieldHeader(10, WireType.Variant, writer);
      ProtoWriter.WriteInt32(obj.vertexCount, writer);
    }
    if (obj.isText != false) {
      ProtoWriter.WriteFieldHeader(11, WireType.Variant, writer);
      ProtoWriter.WriteBoolean(obj.isText, writer);
    }
    if ((object)obj.attachmentPoints != null) {
      foreach (SerializableVector3 item in obj.attachmentPoints) {
        ProtoWriter.WriteFieldHeader(12, WireType.String, writer);
        SubItemToken token = ProtoWriter.StartSubItem(item, writer);
        Write(item, writer);
        ProtoWriter.EndSubItem(token, writer);
      }
    }
    if ((object)obj.attachmentRotations != null) {
      foreach (SerializableVector3 item in obj.attachmentRotations) {
        ProtoWriter.WriteFieldHeader(13, WireType.String, writer);
        SubItemToken token = ProtoWriter.StartSubItem(item, writer);
        Write(item, writer);
        ProtoWriter.EndSubItem(token, writer);
      }
    }
  }

  /// <summary>
  /// Each repeated field is appended to the target's List as its entries arrive, and each list is
  /// rebuilt only from its own entries.
  /// </summary>
  private static DataModelMeshBase Read(DataModelMeshBase obj, ProtoReader reader) {
    int field;
    while ((field = reader.ReadFieldHeader()) > 0) {
      if ((object)obj == null) {
        obj = new DataModelMeshBase();
        ProtoReader.NoteObject(obj, reader);
      }
      switch (field) {
      case 1: {
        obj.uniqueID = reader.ReadString();
        continue;
      }
      case 2: {
        if ((object)obj.vertices == null) obj.vertices = new List<SerializableVector3>();
        SubItemToken token = ProtoReader.StartSubItem(reader);
        obj.vertices.Add(Read(default(SerializableVector3), reader));
        ProtoReader.EndSubItem(token, reader);
        continue;
      }
      case 3: {
        if ((object)obj.triangles == null) obj.triangles = new List<int>();
        // Each field-3 entry adds one index; ReadInt32 decodes the Variant the writer used.
        obj.triangles.Add(reader.ReadInt32());
        continue;
      }
      case 4: {
        if ((object)obj.uv == null) obj.uv = new List<SerializableVector2>();
        SubItemToken token = ProtoReader.StartSubItem(reader);
        obj.uv.Add(Read(default(SerializableVector2), reader));
        ProtoReader.EndSubItem(token, reader);
        continue;
      }
      case 5: {
        if ((object)obj.normals == null) obj.normals = new List<SerializableVector3>();
        SubItemToken token = ProtoReader.StartSubItem(reader);
        obj.normals.Add(Read(default(SerializableVector3), reader));
        ProtoReader.EndSubItem(token, reader);
        continue;
      }
      case 6: {
        if ((object)obj.points == null) obj.points = new List<SerializableVector3>();
        SubItemToken token = ProtoReader.StartSubItem(reader);
        obj.points.Add(Read(default(SerializableVector3), reader));
        ProtoReader.EndSubItem(token, reader);
        continue;
      }
      case 7: {
        if ((object)obj.controls == null) obj.controls = new List<SerializableVector3>();
        SubItemToken token = ProtoReader.StartSubItem(reader);
        obj.controls.Add(Read(default(SerializableVector3), reader));
        ProtoReader.EndSubItem(token, reader);
        continue;
      }
      case 8: {
        if ((object)obj.natural == null) obj.natural = new List<bool>();
        obj.natural.Add(reader.ReadBoolean());
        continue;
      }
      case 9: {
        obj.isFilled = reader.ReadBoolean();
        continue;
      }
      case 10: {
        obj.vertexCount = reader.ReadInt32();
        continue;
      }
      case 11: {
        obj.isText = reader.ReadBoolean();
        continue;
      }
      case 12: {
        if ((object)obj.attachmentPoints == null) obj.attachmentPoints = new List<SerializableVector3>();
        SubItemToken token = ProtoReader.StartSubItem(reader);
        obj.attachmentPoints.Add(Read(default(SerializableVector3), reader));
        ProtoReader.EndSubItem(token, reader);
        continue;
      }
      case 13: {
        if ((object)obj.attachmentRotations == null) obj.attachmentRotations = new List<SerializableVector3>();
        SubItemToken token = ProtoReader.StartSubItem(reader);
        obj.attachmentRotations.Add(Read(default(SerializableVector3), reader));
        ProtoReader.EndSubItem(token, reader);
        continue;
      }
      default:
        reader.SkipField();
        break;
      }
    }
    if ((object)obj == null) {
      obj = new DataModelMeshBase();
      ProtoReader.NoteObject(obj, reader);
    }
    return obj;
  }

  /// <summary>
  /// Mesh metadata holds strings, counters, flags, two dates, two lists of localised string pairs
  /// and a tag list. initialScale is the one field written regardless of its value.
  /// </summary>
  private static void Write(DataModelMeshMetadata obj, ProtoWriter writer) {
    if (obj.GetType() != typeof(DataModelMeshMetadata)) ProtoBuf.Meta.TypeModel.ThrowUnexpectedSubtype(typeof(DataModelMeshMetadata), obj.GetType());
    if ((object)obj.uniqueID != null) {
      ProtoWriter.WriteFieldHeader(1, WireType.String, writer);
      ProtoWriter.WriteString(obj.uniqueID, writer);
    }
    if ((object)obj.meshName != null) {
      ProtoWriter.WriteFieldHeader(2, WireType.String, writer);
      ProtoWriter.WriteString(obj.meshName, writer);
    }
    // meshType is written only when its numeric value is non-zero. Read(MeshType) accepts 0 to 27
    // and 100 to 122.
    if (obj.meshType != default(MeshType)) {
      ProtoWriter.WriteFieldHeader(3, WireType.Variant, writer);
      Write(obj.meshType, writer);
    }
    if (obj.ownerID != 0) {
      ProtoWriter.WriteFieldHeader(4, WireType.Variant, writer);
      ProtoWriter.WriteInt32(obj.ownerID, writer);
    }
    if ((object)obj.ownerName != null) {
      ProtoWriter.WriteFieldHeader(5, WireType.String, writer);
      ProtoWriter.WriteString(obj.ownerName, writer);
    }
    if ((object)obj.designUid != null) {
      ProtoWriter.WriteFieldHeader(6, WireType.String, writer);
      ProtoWriter.WriteString(obj.designUid, writer);
    }
    if ((object)obj.parentUID != null) {
      ProtoWriter.WriteFieldHeader(7, WireType.String, writer);
      ProtoWriter.WriteString(obj.parentUID, writer);
    }
    if ((object)obj.category != null) {
      ProtoWriter.WriteFieldHeader(8, WireType.String, writer);
      ProtoWriter.WriteString(obj.category, writer);
    }
    if (obj.cost != 0) {
      ProtoWriter.WriteFieldHeader(9, WireType.Variant, writer);
      ProtoWriter.WriteInt32(obj.cost, writer);
    }
    if (obj.originalCost != 0) {
      ProtoWriter.WriteFieldHeader(10, WireType.Variant, writer);
      ProtoWriter.WriteInt32(obj.originalCost, writer);
    }
    if (obj.useCount != 0) {
      ProtoWriter.WriteFieldHeader(11, WireType.Variant, writer);
      ProtoWriter.WriteInt32(obj.useCount, writer);
    }
    if (obj.isPublic != false) {
      ProtoWriter.WriteFieldHeader(12, WireType.Variant, writer);
      ProtoWriter.WriteBoolean(obj.isPublic, writer);
    }
    if (obj.isOnServer != false) {
      ProtoWriter.WriteFieldHeader(13, WireType.Variant, writer);
      ProtoWriter.WriteBoolean(obj.isOnServer, writer);
    }
    if (obj.isGenerated != false) {
      ProtoWriter.WriteFieldHeader(14, WireType.Variant, writer);
      ProtoWriter.WriteBoolean(obj.isGenerated, writer);
    }
    if (obj.unlocked != false) {
      ProtoWriter.WriteFieldHeader(15, WireType.Variant, writer);
      ProtoWriter.WriteBoolean(obj.unlocked, writer);
    }
    if (obj.unlockedOn != default(DateTime)) {
      ProtoWriter.WriteFieldHeader(16, WireType.String, writer);
      BclHelpers.WriteDateTime(obj.unlockedOn, writer);
    }
    if (obj.modificationDate != default(DateTime)) {
      ProtoWriter.WriteFieldHeader(17, WireType.String, writer);
      BclHelpers.WriteDateTime(obj.modificationDate, writer);
    }
    if (obj.isInDrawer != false) {
      ProtoWriter.WriteFieldHeader(18, WireType.Variant, writer);
      ProtoWriter.WriteBoolean(obj.isInDrawer, writer);
    }
    if (obj.isInToyDesignerDrawer != false) {
      ProtoWriter.WriteFieldHeader(19, WireType.Variant, writer);
      ProtoWriter.WriteBoolean(obj.isInToyDesignerDrawer, writer);
    }
    if (obj.isInVoxelDrawer != false) {
      ProtoWriter.WriteFieldHeader(20, WireType.Variant, writer);
      ProtoWriter.WriteBoolean(obj.isInVoxelDrawer, writer);
    }
    if (obj.isInHeroDrawer != false) {
      ProtoWriter.WriteFieldHeader(21, WireType.Variant, writer);
      ProtoWriter.WriteBoolean(obj.isInHeroDrawer, writer);
    }
    if (obj.readOnly != false) {
      ProtoWriter.WriteFieldHeader(22, WireType.Variant, writer);
      ProtoWriter.WriteBoolean(obj.readOnly, writer);
    }
    if (obj.wasDeleted != false) {
      ProtoWriter.WriteFieldHeader(23, WireType.Variant, writer);
      ProtoWriter.WriteBoolean(obj.wasDeleted, writer);
    }
    if (obj.isText != false) {
      ProtoWriter.WriteFieldHeader(24, WireType.Variant, writer);
      ProtoWriter.WriteBoolean(obj.isText, writer);
    }
    if (obj.isFilled != false) {
      ProtoWriter.WriteFieldHeader(25, WireType.Variant, writer);
      ProtoWriter.WriteBoolean(obj.isFilled, writer);
    }
    if (obj.vertexCount != 0) {
      ProtoWriter.WriteFieldHeader(26, WireType.Variant, writer);
      ProtoWriter.WriteInt32(obj.vertexCount, writer);
    }
    {
      // initialScale is always written, so 0 reads back as 0 rather than as the new object's
      // starting value.
      ProtoWriter.WriteFieldHeader(27, WireType.Fixed32, writer);
      ProtoWriter.WriteSingle(obj.initialScale, writer);
    }
    if ((object)obj.pictureUrl != null) {
      ProtoWriter.WriteFieldHeader(28, WireType.String, writer);
      ProtoWriter.WriteString(obj.pictureUrl, writer);
    }
    if ((object)obj.largePictureUrl != null) {
      ProtoWriter.WriteFieldHeader(29, WireType.String, writer);
      ProtoWriter.WriteString(obj.largePictureUrl, writer);
    }
    if ((object)obj.extraTextureUrl != null) {
      ProtoWriter.WriteFieldHeader(30, WireType.String, writer);
      ProtoWriter.WriteString(obj.extraTextureUrl, writer);
    }
    if ((object)obj.source_link != null) {
      ProtoWriter.WriteFieldHeader(31, WireType.String, writer);
      ProtoWriter.WriteString(obj.source_link, writer);
    }
    if ((object)obj.rarity != null) {
      ProtoWriter.WriteFieldHeader(32, WireType.String, writer);
      ProtoWriter.WriteString(obj.rarity, writer);
    }
    if (obj.drawerID != 0) {
      ProtoWriter.WriteFieldHeader(33, WireType.Variant, writer);
      ProtoWriter.WriteInt32(obj.drawerID, writer);
    }
    if ((object)obj.languageCode != null) {
      ProtoWriter.WriteFieldHeader(34, WireType.String, writer);
      ProtoWriter.WriteString(obj.languageCode, writer);
    }
    if ((object)obj.description != null) {
      ProtoWriter.WriteFieldHeader(35, WireType.String, writer);
      ProtoWriter.WriteString(obj.description, writer);
    }
    if ((object)obj.localisedNames != null) {
      // Each pair is a field-36 sub-message holding its key as field 1 and its value as field 2.
      // List order is kept, and duplicate keys are written as separate entries.
      foreach (KeyValuePair<string, string> item in obj.localisedNames) {
        ProtoWriter.WriteFieldHeader(36, WireType.String, writer);
        // null is passed as the instance here, whereas class-typed elements elsewhere pass the
        // item itself. The pair is a struct and is written by value through Write(KeyValuePair).
        SubItemToken token = ProtoWriter.StartSubItem(null, writer);
        Write(item, writer);
        ProtoWriter.EndSubItem(token, writer);
      }
    }
    if ((object)obj.localisedDescriptions != null) {
      foreach (KeyValuePair<string, string> item in obj.localisedDescriptions) {
        ProtoWriter.WriteFieldHeader(37, WireType.String, writer);
        SubItemToken token = ProtoWriter.StartSubItem(null, writer);
        Write(item, writer);
        ProtoWriter.EndSubItem(token, writer);
      }
    }
    if ((object)obj.tagDatas != null) {
      foreach (DataModelTag item in obj.tagDatas) {
        ProtoWriter.WriteFieldHeader(38, WireType.String, writer);
        SubItemToken token = ProtoWriter.StartSubItem(item, writer);
        Write(item, writer);
        ProtoWriter.EndSubItem(token, writer);
      }
    }
  }

  /// <summary>
  /// The lists of pairs and tags are appended to; every other field takes the value of its last
  /// occurrence.
  /// </summary>
  private static DataModelMeshMetadata Read(DataModelMeshMetadata obj, ProtoReader reader) {
    int field;
    while ((field = reader.ReadFieldHeader()) > 0) {
      if ((object)obj == null) {
        obj = new DataModelMeshMetadata();
        ProtoReader.NoteObject(obj, reader);
      }
      switch (field) {
      case 1: {
        obj.uniqueID = reader.ReadString();
        continue;
      }
      case 2: {
        obj.meshName = reader.ReadString();
        continue;
      }
      case 3: {
        // An unknown meshType number, for example 50, falls between the two ranges Read(MeshType)
        // accepts. It throws and aborts this read.
        obj.meshType = Read(obj.meshType, reader);
        continue;
      }
      case 4: {
        obj.ownerID = reader.ReadInt32();
        continue;
      }
      case 5: {
        obj.ownerName = reader.ReadString();
        continue;
      }
      case 6: {
        obj.designUid = reader.ReadString();
        continue;
      }
      case 7: {
        obj.parentUID = reader.ReadString();
        continue;
      }
      case 8: {
        obj.category = reader.ReadString();
        continue;
      }
      case 9: {
        obj.cost = reader.ReadInt32();
        continue;
      }
      case 10: {
        obj.originalCost = reader.ReadInt32();
        continue;
      }
      case 11: {
        obj.useCount = reader.ReadInt32();
        continue;
      }
      case 12: {
        obj.isPublic = reader.ReadBoolean();
        continue;
      }
      case 13: {
        obj.isOnServer = reader.ReadBoolean();
        continue;
      }
      case 14: {
        obj.isGenerated = reader.ReadBoolean();
        continue;
      }
      case 15: {
        obj.unlocked = reader.ReadBoolean();
        continue;
      }
      case 16: {
        obj.unlockedOn = BclHelpers.ReadDateTime(reader);
        continue;
      }
      case 17: {
        obj.modificationDate = BclHelpers.ReadDateTime(reader);
        continue;
      }
      case 18: {
        obj.isInDrawer = reader.ReadBoolean();
        continue;
      }
      case 19: {
        obj.isInToyDesignerDrawer = reader.ReadBoolean();
        continue;
      }
      case 20: {
        obj.isInVoxelDrawer = reader.ReadBoolean();
        continue;
      }
      case 21: {
        obj.isInHeroDrawer = reader.ReadBoolean();
        continue;
      }
      case 22: {
        obj.readOnly = reader.ReadBoolean();
        continue;
      }
      case 23: {
        obj.wasDeleted = reader.ReadBoolean();
        continue;
      }
      case 24: {
        obj.isText = reader.ReadBoolean();
        continue;
      }
      case 25: {
        obj.isFilled = reader.ReadBoolean();
        continue;
      }
      case 26: {
        obj.vertexCount = reader.ReadInt32();
        continue;
      }
      case 27: {
        obj.initialScale = reader.ReadSingle();
        continue;
      }
      case 28: {
        obj.pictureUrl = reader.ReadString();
        continue;
      }
      case 29: {
        obj.largePictureUrl = reader.ReadString();
        continue;
      }
      case 30: {
        obj.extraTextureUrl = reader.ReadString();
        continue;
      }
      case 31: {
        obj.source_link = reader.ReadString();
        continue;
      }
      case 32: {
        obj.rarity = reader.ReadString();
        continue;
      }
      case 33: {
        obj.drawerID = reader.ReadInt32();
        continue;
      }
      case 34: {
        obj.languageCode = reader.ReadString();
        continue;
      }
      case 35: {
        obj.description = reader.ReadString();
        continue;
      }
      case 36: {
        if ((object)obj.localisedNames == null) obj.localisedNames = new List<KeyValuePair<string, string>>();
        SubItemToken token = ProtoReader.StartSubItem(reader);
        // Each pair starts from default(KeyValuePair<string, string>), so a pair missing field 2
        // reads back with a null value. Duplicates stay as separate list entries.
        obj.localisedNames.Add(Read(default(KeyValuePair<string, string>), reader));
        ProtoReader.EndSubItem(token, reader);
        continue;
      }
      case 37: {
        if ((object)obj.localisedDescriptions == null) obj.localisedDescriptions = new List<KeyValuePair<string, string>>();
        SubItemToken token = ProtoReader.StartSubItem(reader);
        obj.localisedDescriptions.Add(Read(default(KeyValuePair<string, string>), reader));
        ProtoReader.EndSubItem(token, reader);
        continue;
      }
      case 38: {
        if ((object)obj.tagDatas == null) obj.tagDatas = new List<DataModelTag>();
        SubItemToken token = ProtoReader.StartSubItem(reader);
        obj.tagDatas.Add(Read(default(DataModelTag), reader));
        ProtoReader.EndSubItem(token, reader);
        continue;
      }
      default:
        reader.SkipField();
        break;
      }
    }
    if ((object)obj == null) {
      obj = new DataModelMeshMetadata();
      ProtoReader.NoteObject(obj, reader);
    }
    return obj;
  }

  /// <summary>
  /// A small message of two strings, three ints and a date, each omitted at its default.
  /// </summary>
  private static void Write(DataModelTextureMetadata obj, ProtoWriter writer) {
    if (obj.GetType() != typeof(DataModelTextureMetadata)) ProtoBuf.Meta.TypeModel.ThrowUnexpectedSubtype(typeof(DataModelTextureMetadata), obj.GetType());
    if ((object)obj.uniqueID != null) {
      ProtoWriter.WriteFieldHeader(1, WireType.String, writer);
      ProtoWriter.WriteString(obj.uniqueID, writer);
    }
    if ((object)obj.name != null) {
      ProtoWriter.WriteFieldHeader(2, WireType.String, writer);
      ProtoWriter.WriteString(obj.name, writer);
    }
    if (obj.ownerID != 0) {
      ProtoWriter.WriteFieldHeader(3, WireType.Variant, writer);
      ProtoWriter.WriteInt32(obj.ownerID, writer);
    }
    // width and height are Variant ints. 1024 costs two bytes of value after the one-byte header,
    // and 0 costs nothing.
    if (obj.width != 0) {
      ProtoWriter.WriteFieldHeader(4, WireType.Variant, writer);
      ProtoWriter.WriteInt32(obj.width, writer);
    }
    if (obj.height != 0) {
      ProtoWriter.WriteFieldHeader(5, WireType.Variant, writer);
      ProtoWriter.WriteInt32(obj.height, writer);
    }
    if (obj.modificationDate != default(DateTime)) {
      ProtoWriter.WriteFieldHeader(6, WireType.String, writer);
      BclHelpers.WriteDateTime(obj.modificationDate, writer);
    }
  }

  /// <summary>
  /// Each of the six fields is overwritten by its last occurrence, and unknown fields are skipped.
  /// </summary>
  private static DataModelTextureMetadata Read(DataModelTextureMetadata obj, ProtoReader reader) {
    int field;
    while ((field = reader.ReadFieldHeader()) > 0) {
      if ((object)obj == null) {
        obj = new DataModelTextureMetadata();
        ProtoReader.NoteObject(obj, reader);
      }
      switch (field) {
      case 1: {
        obj.uniqueID = reader.ReadString();
        continue;
      }
      case 2: {
        obj.name = reader.ReadString();
        continue;
      }
      case 3: {
        obj.ownerID = reader.ReadInt32();
        continue;
      }
      case 4: {
        obj.width = reader.ReadInt32();
        continue;
      }
      case 5: {
        obj.height = reader.ReadInt32();
        continue;
      }
      case 6: {
        obj.modificationDate = BclHelpers.ReadDateTime(reader);
        continue;
      }
      default:
        reader.SkipField();
        break;
      }
    }
    if ((object)obj == null) {
      obj = new DataModelTextureMetadata();
      ProtoReader.NoteObject(obj, reader);
    }
    return obj;
  }

  /// <summary>
  /// duration is a float written as Fixed32, so whenever it is non-zero it costs five bytes,
  /// whatever its size.
  /// </summary>
  private static void Write(DataModelVideoMetadata obj, ProtoWriter writer) {
    if (obj.GetType() != typeof(DataModelVideoMetadata)) ProtoBuf.Meta.TypeModel.ThrowUnexpectedSubtype(typeof(DataModelVideoMetadata), obj.GetType());
    if ((object)obj.uniqueID != null) {
      ProtoWriter.WriteFieldHeader(1, WireType.String, writer);
      ProtoWriter.WriteString(obj.uniqueID, writer);
    }
    if ((object)obj.name != null) {
      ProtoWriter.WriteFieldHeader(2, WireType.String, writer);
      ProtoWriter.WriteString(obj.name, writer);
    }
    if (obj.ownerID != 0) {
      ProtoWriter.WriteFieldHeader(3, WireType.Variant, writer);
      ProtoWriter.WriteInt32(obj.ownerID, writer);
    }
    if (obj.duration != 0) {
      ProtoWriter.WriteFieldHeader(4, WireType.Fixed32, writer);
      ProtoWriter.WriteSingle(obj.duration, writer);
    }
    if (obj.modificationDate != default(DateTime)) {
      ProtoWriter.WriteFieldHeader(5, WireType.String, writer);
      BclHelpers.WriteDateTime(obj.modificationDate, writer);
    }
  }

  /// <summary>
  /// Fields 1 to 5 are overwritten in place; modificationDate comes from the nested DateTime
  /// message.
  /// </summary>
  private static DataModelVideoMetadata Read(DataModelVideoMetadata obj, ProtoReader reader) {
    int field;
    while ((field = reader.ReadFieldHeader()) > 0) {
      if ((object)obj == null) {
        obj = new DataModelVideoMetadata();
        ProtoReader.NoteObject(obj, reader);
      }
      switch (field) {
      case 1: {
        obj.uniqueID = reader.ReadString();
        continue;
      }
      case 2: {
        obj.name = reader.ReadString();
        continue;
      }
      case 3: {
        obj.ownerID = reader.ReadInt32();
        continue;
      }
      case 4: {
        obj.duration = reader.ReadSingle();
        continue;
      }
      case 5: {
        obj.modificationDate = BclHelpers.ReadDateTime(reader);
        continue;
      }
      default:
        reader.SkipField();
        break;
      }
    }
    if ((object)obj == null) {
      obj = new DataModelVideoMetadata();
      ProtoReader.NoteObject(obj, reader);
    }
    return obj;
  }

  /// <summary>
  /// A group is its ID string plus the IDs of its shapes as unpacked Variant ints. An ID list [1,
  /// 2, 3] writes six bytes.
  /// </summary>
  private static void Write(DataModelGroupBase obj, ProtoWriter writer) {
    if (obj.GetType() != typeof(DataModelGroupBase)) ProtoBuf.Meta.TypeModel.ThrowUnexpectedSubtype(typeof(DataModelGroupBase), obj.GetType());
    if ((object)obj.groupUID != null) {
      ProtoWriter.WriteFieldHeader(1, WireType.String, writer);
      ProtoWriter.WriteString(obj.groupUID, writer);
    }
    if ((object)obj.shapeIDs != null) {
      foreach (int item in obj.shapeIDs) {
        ProtoWriter.WriteFieldHeader(2, WireType.Variant, writer);
        ProtoWriter.WriteInt32(item, writer);
      }
    }
  }

  /// <summary>
  /// shapeIDs is appended to in stream order, so the IDs come back in the order they were written.
  /// </summary>
  private static DataModelGroupBase Read(DataModelGroupBase obj, ProtoReader reader) {
    int field;
    while ((field = reader.ReadFieldHeader()) > 0) {
      if ((object)obj == null) {
        obj = new DataModelGroupBase();
        ProtoReader.NoteObject(obj, reader);
      }
      switch (field) {
      case 1: {
        obj.groupUID = reader.ReadString();
        continue;
      }
      case 2: {
        if ((object)obj.shapeIDs == null) obj.shapeIDs = new List<int>();
        obj.shapeIDs.Add(reader.ReadInt32());
        continue;
      }
      default:
        reader.SkipField();
        break;
      }
    }
    if ((object)obj == null) {
      obj = new DataModelGroupBase();
      ProtoReader.NoteObject(obj, reader);
    }
    return obj;
  }

  /// <summary>
  /// A swatch is a name and a list of colors. Each color is a sub-message even when all four
  /// components are 0, so the list keeps its length.
  /// </summary>
  private static void Write(DataModelSwatch obj, ProtoWriter writer) {
    if (obj.GetType() != typeof(DataModelSwatch)) ProtoBuf.Meta.TypeModel.ThrowUnexpectedSubtype(typeof(DataModelSwatch), obj.GetType());
    if ((object)obj.name != null) {
      ProtoWriter.WriteFieldHeader(1, WireType.String, writer);
      ProtoWriter.WriteString(obj.name, writer);
    }
    if ((object)obj.colors != null) {
      foreach (SerializableColor item in obj.colors) {
        ProtoWriter.WriteFieldHeader(2, WireType.String, writer);
        SubItemToken token = ProtoWriter.StartSubItem(item, writer);
        Write(item, writer);
        ProtoWriter.EndSubItem(token, writer);
      }
    }
  }

  /// <summary>
  /// Colors are read into fresh objects and appended, and the swatch name is replaced by each
  /// field-1 entry.
  /// </summary>
  private static DataModelSwatch Read(DataModelSwatch obj, ProtoReader reader) {
    int field;
    while ((field = reader.ReadFieldHeader()) > 0) {
      if ((object)obj == null) {
        obj = new DataModelSwatch();
        ProtoReader.NoteObject(obj, reader);
      }
      switch (field) {
      case 1: {
        obj.name = reader.ReadString();
        continue;
      }
      case 2: {
        if ((object)obj.colors == null) obj.colors = new List<SerializableColor>();
        SubItemToken token = ProtoReader.StartSubItem(reader);
        obj.colors.Add(Read(default(SerializableColor), reader));
        ProtoReader.EndSubItem(token, reader);
        continue;
      }
      default:
        reader.SkipField();
        break;
      }
    }
    if ((object)obj == null) {
      obj = new DataModelSwatch();
      ProtoReader.NoteObject(obj, reader);
    }
    return obj;
  }

  /// <summary>
  /// A tag carries its text, a user ID and a language code, each omitted at null or 0.
  /// </summary>
  private static void Write(DataModelTag obj, ProtoWriter writer) {
    if (obj.GetType() != typeof(DataModelTag)) ProtoBuf.Meta.TypeModel.ThrowUnexpectedSubtype(typeof(DataModelTag), obj.GetType());
    if ((object)obj.text != null) {
      ProtoWriter.WriteFieldHeader(1, WireType.String, writer);
      ProtoWriter.WriteString(obj.text, writer);
    }
    if (obj.userID != 0) {
      ProtoWriter.WriteFieldHeader(2, WireType.Variant, writer);
      ProtoWriter.WriteInt32(obj.userID, writer);
    }
    if ((object)obj.languageCode != null) {
      ProtoWriter.WriteFieldHeader(3, WireType.String, writer);
      ProtoWriter.WriteString(obj.languageCode, writer);
    }
  }

  /// <summary>
  /// The three tag fields are assigned as they are read, and fields a later writer adds are
  /// skipped.
  /// </summary>
  private static DataModelTag Read(DataModelTag obj, ProtoReader reader) {
    int field;
    while ((field = reader.ReadFieldHeader()) > 0) {
      if ((object)obj == null) {
        obj = new DataModelTag();
        ProtoReader.NoteObject(obj, reader);
      }
      switch (field) {
      case 1: {
        obj.text = reader.ReadString();
        continue;
      }
      case 2: {
        obj.userID = reader.ReadInt32();
        continue;
      }
      case 3: {
        obj.languageCode = reader.ReadString();
        continue;
      }
      default:
        reader.SkipField();
        break;
      }
    }
    if ((object)obj == null) {
      obj = new DataModelTag();
      ProtoReader.NoteObject(obj, reader);
    }
    return obj;
  }

  /// <summary>
  /// An item holds its type enum, an optional position vector, an int, a byte, and a list of atoms,
  /// each atom written through Write(DataModelGameKitAtom).
  /// </summary>
  private static void Write(Item obj, ProtoWriter writer) {
    if (obj.GetType() != typeof(Item)) ProtoBuf.Meta.TypeModel.ThrowUnexpectedSubtype(typeof(Item), obj.GetType());
    if (obj.itemType != default(ItemType)) {
      ProtoWriter.WriteFieldHeader(1, WireType.Variant, writer);
      Write(obj.itemType, writer);
    }
    if ((object)obj.itemPosition != null) {
      ProtoWriter.WriteFieldHeader(2, WireType.String, writer);
      SubItemToken token = ProtoWriter.StartSubItem(obj.itemPosition, writer);
      Write(obj.itemPosition, writer);
      ProtoWriter.EndSubItem(token, writer);
    }
    if (obj.itemValue != 0) {
      ProtoWriter.WriteFieldHeader(3, WireType.Variant, writer);
      ProtoWriter.WriteInt32(obj.itemValue, writer);
    }
    if (obj.itemData != 0) {
      ProtoWriter.WriteFieldHeader(4, WireType.Variant, writer);
      // itemData is a byte written as a Variant: values up to 127 take one byte after the header,
      // and 200 takes two.
      ProtoWriter.WriteByte(obj.itemData, writer);
    }
    if ((object)obj.itemAtoms != null) {
      foreach (DataModelGameKitAtom item in obj.itemAtoms) {
        ProtoWriter.WriteFieldHeader(5, WireType.String, writer);
        SubItemToken token = ProtoWriter.StartSubItem(item, writer);
        Write(item, writer);
        ProtoWriter.EndSubItem(token, writer);
      }
    }
  }

  private static Item Read(Item obj, ProtoReader reader) {
    int field;
    while ((field = reader.ReadFieldHeader()) > 0) {
      if ((object)obj == null) {
        obj = new Item();
        ProtoReader.NoteObject(obj, reader);
      }
      switch (field) {
      case 1: {
        obj.itemType = Read(obj.itemType, reader);
        continue;
      }
      case 2: {
        SubItemToken token = ProtoReader.StartSubItem(reader);
        // The existing itemPosition is passed in, so an item read twice into the same target keeps
        // any components the second entry left out.
        SerializableVector3 read = Read(obj.itemPosition, reader);
        ProtoReader.EndSubItem(token, reader);
        if ((object)read != null) obj.itemPosition = read;
        continue;
      }
      case 3: {
        obj.itemValue = reader.ReadInt32();
        continue;
      }
      case 4: {
        obj.itemData = reader.ReadByte();
        continue;
      }
      case 5: {
        if ((object)obj.itemAtoms == null) obj.itemAtoms = new List<DataModelGameKitAtom>();
        SubItemToken token = ProtoReader.StartSubItem(reader);
        // Atoms are appended in order, each read into a fresh object.
        obj.itemAtoms.Add(Read(default(DataModelGameKitAtom), reader));
        ProtoReader.EndSubItem(token, reader);
        continue;
      }
      default:
        reader.SkipField();
        break;
      }
    }
    if ((object)obj == null) {
      obj = new Item();
      ProtoReader.NoteObject(obj, reader);
    }
    return obj;
  }

  /// <summary>
  /// Two IDs, a curriculum name, a result index and a feedback string, each omitted at 0 or null.
  /// </summary>
  private static void Write(DataModelAssessment obj, ProtoWriter writer) {
    if (obj.GetType() != typeof(DataModelAssessment)) ProtoBuf.Meta.TypeModel.ThrowUnexpectedSubtype(typeof(DataModelAssessment), obj.GetType());
    if (obj.UserId != 0) {
      ProtoWriter.WriteFieldHeader(1, WireType.Variant, writer);
      ProtoWriter.WriteInt32(obj.UserId, writer);
    }
    if (obj.ChallengeId != 0) {
      ProtoWriter.WriteFieldHeader(2, WireType.Variant, writer);
      ProtoWriter.WriteInt32(obj.ChallengeId, writer);
    }
    if ((object)obj.CurriculumName != null) {
      ProtoWriter.WriteFieldHeader(3, WireType.String, writer);
      ProtoWriter.WriteString(obj.CurriculumName, writer);
    }
    if (obj.ResultIndex != 0) {
      ProtoWriter.WriteFieldHeader(4, WireType.Variant, writer);
      ProtoWriter.WriteInt32(obj.ResultIndex, writer);
    }
    if ((object)obj.Feedback != null) {
      ProtoWriter.WriteFieldHeader(5, WireType.String, writer);
      ProtoWriter.WriteString(obj.Feedback, writer);
    }
  }

  /// <summary>
  /// All five fields are scalars or strings, assigned in place.
  /// </summary>
  private static DataModelAssessment Read(DataModelAssessment obj, ProtoReader reader) {
    int field;
    while ((field = reader.ReadFieldHeader()) > 0) {
      if ((object)obj == null) {
        obj = new DataModelAssessment();
        ProtoReader.NoteObject(obj, reader);
      }
      switch (field) {
      case 1: {
        obj.UserId = reader.ReadInt32();
        continue;
      }
      case 2: {
        obj.ChallengeId = reader.ReadInt32();
        continue;
      }
      case 3: {
        obj.CurriculumName = reader.ReadString();
        continue;
      }
      case 4: {
        obj.ResultIndex = reader.ReadInt32();
        continue;
      }
      case 5: {
        obj.Feedback = reader.ReadString();
        continue;
      }
      default:
        reader.SkipField();
        break;
      }
    }
    if ((object)obj == null) {
      obj = new DataModelAssessment();
      ProtoReader.NoteObject(obj, reader);
    }
    return obj;
  }

  /// <summary>
  /// Flags and small ints for a user record, each omitted when false, 0 or null; the strings in
  /// fields 6 and 8 are written as given.
  /// </summary>
  private static void Write(DataModelUser obj, ProtoWriter writer) {
    if (obj.GetType() != typeof(DataModelUser)) ProtoBuf.Meta.TypeModel.ThrowUnexpectedSubtype(typeof(DataModelUser), obj.GetType());
    if (obj.hasCreatedFirstDesign != false) {
      ProtoWriter.WriteFieldHeader(1, WireType.Variant, writer);
      ProtoWriter.WriteBoolean(obj.hasCreatedFirstDesign, writer);
    }
    if (obj.hasUsedFinishProcess != false) {
      ProtoWriter.WriteFieldHeader(2, WireType.Variant, writer);
      ProtoWriter.WriteBoolean(obj.hasUsedFinishProcess, writer);
    }
    if (obj.hasMadeMaze != false) {
      ProtoWriter.WriteFieldHeader(3, WireType.Variant, writer);
      ProtoWriter.WriteBoolean(obj.hasMadeMaze, writer);
    }
    if (obj.hasUnlockedWorld != false) {
      ProtoWriter.WriteFieldHeader(4, WireType.Variant, writer);
      ProtoWriter.WriteBoolean(obj.hasUnlockedWorld, writer);
    }
    if (obj.seenUserChallenges != false) {
      ProtoWriter.WriteFieldHeader(5, WireType.Variant, writer);
      ProtoWriter.WriteBoolean(obj.seenUserChallenges, writer);
    }
    if ((object)obj.secret != null) {
      ProtoWriter.WriteFieldHeader(6, WireType.String, writer);
      ProtoWriter.WriteString(obj.secret, writer);
    }
    if (obj.curriculum != 0) {
      ProtoWriter.WriteFieldHeader(7, WireType.Variant, writer);
      ProtoWriter.WriteInt32(obj.curriculum, writer);
    }
    if ((object)obj.realname != null) {
      ProtoWriter.WriteFieldHeader(8, WireType.String, writer);
      ProtoWriter.WriteString(obj.realname, writer);
    }
    if (obj.doneCustomPartTutorial != false) {
      ProtoWriter.WriteFieldHeader(9, WireType.Variant, writer);
      ProtoWriter.WriteBoolean(obj.doneCustomPartTutorial, writer);
    }
    if (obj.onboardingStep != 0) {
      ProtoWriter.WriteFieldHeader(10, WireType.Variant, writer);
      ProtoWriter.WriteInt32(obj.onboardingStep, writer);
    }
    if (obj.unlockCode != 0) {
      ProtoWriter.WriteFieldHeader(11, WireType.Variant, writer);
      ProtoWriter.WriteInt32(obj.unlockCode, writer);
    }
    if (obj.classCode != 0) {
      ProtoWriter.WriteFieldHeader(12, WireType.Variant, writer);
      ProtoWriter.WriteInt32(obj.classCode, writer);
    }
    if (obj.memberLevel != 0) {
      ProtoWriter.WriteFieldHeader(13, WireType.Variant, writer);
      ProtoWriter.WriteInt32(obj.memberLevel, writer);
    }
    if (obj.finishedOnboardingTasks != false) {
      ProtoWriter.WriteFieldHeader(14, WireType.Variant, writer);
      ProtoWriter.WriteBoolean(obj.finishedOnboardingTasks, writer);
    }
  }

  /// <summary>
  /// Fields 1 to 14 overwrite the target's members in place. A flag missing from the stream stays
  /// as the new object has it.
  /// </summary>
  private static DataModelUser Read(DataModelUser obj, ProtoReader reader) {
    int field;
    while ((field = reader.ReadFieldHeader()) > 0) {
      if ((object)obj == null) {
        obj = new DataModelUser();
        ProtoReader.NoteObject(obj, reader);
      }
      switch (field) {
      case 1: {
        obj.hasCreatedFirstDesign = reader.ReadBoolean();
        continue;
      }
      case 2: {
        obj.hasUsedFinishProcess = reader.ReadBoolean();
        continue;
      }
      case 3: {
        obj.hasMadeMaze = reader.ReadBoolean();
        continue;
      }
      case 4: {
        obj.hasUnlockedWorld = reader.ReadBoolean();
        continue;
      }
      case 5: {
        obj.seenUserChallenges = reader.ReadBoolean();
        continue;
      }
      case 6: {
        obj.secret = reader.ReadString();
        continue;
      }
      case 7: {
        obj.curriculum = reader.ReadInt32();
        continue;
      }
      case 8: {
        obj.realname = reader.ReadString();
        continue;
      }
      case 9: {
        obj.doneCustomPartTutorial = reader.ReadBoolean();
        continue;
      }
      case 10: {
        obj.onboardingStep = reader.ReadInt32();
        continue;
      }
      case 11: {
        obj.unlockCode = reader.ReadInt32();
        continue;
      }
      case 12: {
        obj.classCode = reader.ReadInt32();
        continue;
      }
      case 13: {
        obj.memberLevel = reader.ReadInt32();
        continue;
      }
      case 14: {
        obj.finishedOnboardingTasks = reader.ReadBoolean();
        continue;
      }
      default:
        reader.SkipField();
        break;
      }
    }
    if ((object)obj == null) {
      obj = new DataModelUser();
      ProtoReader.NoteObject(obj, reader);
    }
    return obj;
  }

  /// <summary>
  /// A challenge carries its own text fields and ints, a list of curriculum entries, and a data
  /// blob as field 14.
  /// </summary>
  private static void Write(DataModelChallenge obj, ProtoWriter writer) {
    if (obj.GetType() != typeof(DataModelChallenge)) ProtoBuf.Meta.TypeModel.ThrowUnexpectedSubtype(typeof(DataModelChallenge), obj.GetType());
    if (obj.id != 0) {
      ProtoWriter.WriteFieldHeader(1, WireType.Variant, writer);
      ProtoWriter.WriteInt32(obj.id, writer);
    }
    if ((object)obj.title != null) {
      ProtoWriter.WriteFieldHeader(2, WireType.String, writer);
      ProtoWriter.WriteString(obj.title, writer);
    }
    if ((object)obj.subtitle != null) {
      ProtoWriter.WriteFieldHeader(3, WireType.String, writer);
      ProtoWriter.WriteString(obj.subtitle, writer);
    }
    if ((object)obj.description != null) {
      ProtoWriter.WriteFieldHeader(4, WireType.String, writer);
      ProtoWriter.WriteString(obj.description, writer);
    }
    if (obj.module != 0) {
      ProtoWriter.WriteFieldHeader(5, WireType.Variant, writer);
      ProtoWriter.WriteInt32(obj.module, writer);
    }
    if (obj.type != 0) {
      ProtoWriter.WriteFieldHeader(6, WireType.Variant, writer);
      ProtoWriter.WriteInt32(obj.type, writer);
    }
    if (obj.curriculumLevel != 0) {
      ProtoWriter.WriteFieldHeader(7, WireType.Variant, writer);
      ProtoWriter.WriteInt32(obj.curriculumLevel, writer);
    }
    if ((object)obj.curriculumInfo != null) {
      // Each curriculum entry is a field-8 sub-message, written in list order.
      foreach (ChallengeCurriculumInfo item in obj.curriculumInfo) {
        ProtoWriter.WriteFieldHeader(8, WireType.String, writer);
        SubItemToken token = ProtoWriter.StartSubItem(item, writer);
        Write(item, writer);
        ProtoWriter.EndSubItem(token, writer);
      }
    }
    if ((object)obj.designUID != null) {
      ProtoWriter.WriteFieldHeader(9, WireType.String, writer);
      ProtoWriter.WriteString(obj.designUID, writer);
    }
    if (obj.authorId != 0) {
      ProtoWriter.WriteFieldHeader(10, WireType.Variant, writer);
      ProtoWriter.WriteInt32(obj.authorId, writer);
    }
    if ((object)obj.authorName != null) {
      ProtoWriter.WriteFieldHeader(11, WireType.String, writer);
      ProtoWriter.WriteString(obj.authorName, writer);
    }
    if ((object)obj.languageCode != null) {
      ProtoWriter.WriteFieldHeader(12, WireType.String, writer);
      ProtoWriter.WriteString(obj.languageCode, writer);
    }
    if (obj.points != 0) {
      ProtoWriter.WriteFieldHeader(13, WireType.Variant, writer);
      ProtoWriter.WriteInt32(obj.points, writer);
    }
    if ((object)obj.data != null) {
      ProtoWriter.WriteFieldHeader(14, WireType.String, writer);
      // data goes out as a length-prefixed byte blob; this serializer treats it as opaque.
      ProtoWriter.WriteBytes(obj.data, writer);
    }
  }

  /// <summary>
  /// curriculumInfo is appended to, and data is replaced by each field-14 entry through AppendBytes
  /// with null.
  /// </summary>
  private static DataModelChallenge Read(DataModelChallenge obj, ProtoReader reader) {
    int field;
    while ((field = reader.ReadFieldHeader()) > 0) {
      if ((object)obj == null) {
        obj = new DataModelChallenge();
        ProtoReader.NoteObject(obj, reader);
      }
      switch (field) {
      case 1: {
        obj.id = reader.ReadInt32();
        continue;
      }
      case 2: {
        obj.title = reader.ReadString();
        continue;
      }
      case 3: {
        obj.subtitle = reader.ReadString();
        continue;
      }
      case 4: {
        obj.description = reader.ReadString();
        continue;
      }
      case 5: {
        obj.module = reader.ReadInt32();
        continue;
      }
      case 6: {
        obj.type = reader.ReadInt32();
        continue;
      }
      case 7: {
        obj.curriculumLevel = reader.ReadInt32();
        continue;
      }
      case 8: {
        if ((object)obj.curriculumInfo == null) obj.curriculumInfo = new List<ChallengeCurriculumInfo>();
        SubItemToken token = ProtoReader.StartSubItem(reader);
        obj.curriculumInfo.Add(Read(default(ChallengeCurriculumInfo), reader));
        ProtoReader.EndSubItem(token, reader);
        continue;
      }
      case 9: {
        obj.designUID = reader.ReadString();
        continue;
      }
      case 10: {
        obj.authorId = reader.ReadInt32();
        continue;
      }
      case 11: {
        obj.authorName = reader.ReadString();
        continue;
      }
      case 12: {
        obj.languageCode = reader.ReadString();
        continue;
      }
      case 13: {
        obj.points = reader.ReadInt32();
        continue;
      }
      case 14: {
        obj.data = ProtoReader.AppendBytes(null, reader);
        continue;
      }
      default:
        reader.SkipField();
        break;
      }
    }
    if ((object)obj == null) {
      obj = new DataModelChallenge();
      ProtoReader.NoteObject(obj, reader);
    }
    return obj;
  }

  /// <summary>
  /// A user's attempt at a challenge: IDs, a design UID, a status string, an optional assessment
  /// sub-message, a sync flag, two dates and four scores.
  /// </summary>
  private static void Write(DataModelUserChallenge obj, ProtoWriter writer) {
    if (obj.GetType() != typeof(DataModelUserChallenge)) ProtoBuf.Meta.TypeModel.ThrowUnexpectedSubtype(typeof(DataModelUserChallenge), obj.GetType());
    if (obj.userId != 0) {
      ProtoWriter.WriteFieldHeader(1, WireType.Variant, writer);
      ProtoWriter.WriteInt32(obj.userId, writer);
    }
    if (obj.challengeId != 0) {
      ProtoWriter.WriteFieldHeader(2, WireType.Variant, writer);
      ProtoWriter.WriteInt32(obj.challengeId, writer);
    }
    if ((object)obj.designUID != null) {
      ProtoWriter.WriteFieldHeader(3, WireType.String, writer);
      ProtoWriter.WriteString(obj.designUID, writer);
    }
    if ((object)obj.status != null) {
      ProtoWriter.WriteFieldHeader(4, WireType.String, writer);
      ProtoWriter.WriteString(obj.status, writer);
    }
    if ((object)obj.assessment != null) {
      ProtoWriter.WriteFieldHeader(5, WireType.String, writer);
      SubItemToken token = ProtoWriter.StartSubItem(obj.assessment, writer);
      Write(obj.assessment, writer);
      ProtoWriter.EndSubItem(token, writer);
    }
    if (obj.isSynced != false) {
      ProtoWriter.WriteFieldHeader(6, WireType.Variant, writer);
      ProtoWriter.WriteBoolean(obj.isSynced, writer);
    }
    if (obj.createdAt != default(DateTime)) {
      ProtoWriter.WriteFieldHeader(7, WireType.String, writer);
      BclHelpers.WriteDateTime(obj.createdAt, writer);
    }
    if (obj.updatedAt != default(DateTime)) {
      ProtoWriter.WriteFieldHeader(8, WireType.String, writer);
      BclHelpers.WriteDateTime(obj.updatedAt, writer);
    }
    // score, score2, score3 and bestScore are Variant ints, each written only when non-zero.
    if (obj.score != 0) {
      ProtoWriter.WriteFieldHeader(9, WireType.Variant, writer);
      ProtoWriter.WriteInt32(obj.score, writer);
    }
    if (obj.score2 != 0) {
      ProtoWriter.WriteFieldHeader(10, WireType.Variant, writer);
      ProtoWriter.WriteInt32(obj.score2, writer);
    }
    if (obj.score3 != 0) {
      ProtoWriter.WriteFieldHeader(11, WireType.Variant, writer);
      ProtoWriter.WriteInt32(obj.score3, writer);
    }
    if (obj.bestScore != 0) {
      ProtoWriter.WriteFieldHeader(12, WireType.Variant, writer);
      ProtoWriter.WriteInt32(obj.bestScore, writer);
    }
  }

  /// <summary>
  /// The assessment is merged into the target's current one; all other fields are overwritten.
  /// </summary>
  private static DataModelUserChallenge Read(DataModelUserChallenge obj, ProtoReader reader) {
    int field;
    while ((field = reader.ReadFieldHeader()) > 0) {
      if ((object)obj == null) {
        obj = new DataModelUserChallenge();
        ProtoReader.NoteObject(obj, reader);
      }
      switch (field) {
      case 1: {
        obj.userId = reader.ReadInt32();
        continue;
      }
      case 2: {
        obj.challengeId = reader.ReadInt32();
        continue;
      }
      case 3: {
        obj.designUID = reader.ReadString();
        continue;
      }
      case 4: {
        obj.status = reader.ReadString();
        continue;
      }
      case 5: {
        SubItemToken token = ProtoReader.StartSubItem(reader);
        // Passing obj.assessment means a second field-5 entry updates the same assessment instead
        // of replacing it.
        DataModelAssessment read = Read(obj.assessment, reader);
        ProtoReader.EndSubItem(token, reader);
        if ((object)read != null) obj.assessment = read;
        continue;
      }
      case 6: {
        obj.isSynced = reader.ReadBoolean();
        continue;
      }
      case 7: {
        obj.createdAt = BclHelpers.ReadDateTime(reader);
        continue;
      }
      case 8: {
        obj.updatedAt = BclHelpers.ReadDateTime(reader);
        continue;
      }
      case 9: {
        obj.score = reader.ReadInt32();
        continue;
      }
      case 10: {
        obj.score2 = reader.ReadInt32();
        continue;
      }
      case 11: {
        obj.score3 = reader.ReadInt32();
        continue;
      }
      case 12: {
        obj.bestScore = reader.ReadInt32();
        continue;
      }
      default:
        reader.SkipField();
        break;
      }
    }
    if ((object)obj == null) {
      obj = new DataModelUserChallenge();
      ProtoReader.NoteObject(obj, reader);
    }
    return obj;
  }

  /// <summary>
  /// Two strings and a parent ID, in fields 1 to 3.
  /// </summary>
  private static void Write(ChallengeCurriculumInfo obj, ProtoWriter writer) {
    if (obj.GetType() != typeof(ChallengeCurriculumInfo)) ProtoBuf.Meta.TypeModel.ThrowUnexpectedSubtype(typeof(ChallengeCurriculumInfo), obj.GetType());
    if ((object)obj.shortName != null) {
      ProtoWriter.WriteFieldHeader(1, WireType.String, writer);
      ProtoWriter.WriteString(obj.shortName, writer);
    }
    if ((object)obj.description != null) {
      ProtoWriter.WriteFieldHeader(2, WireType.String, writer);
      ProtoWriter.WriteString(obj.description, writer);
    }
    if (obj.parentCurriculumId != 0) {
      ProtoWriter.WriteFieldHeader(3, WireType.Variant, writer);
      ProtoWriter.WriteInt32(obj.parentCurriculumId, writer);
    }
  }

  /// <summary>
  /// Reads the three fields in place.
  /// </summary>
  private static ChallengeCurriculumInfo Read(ChallengeCurriculumInfo obj, ProtoReader reader) {
    int field;
    while ((field = reader.ReadFieldHeader()) > 0) {
      if ((object)obj == null) {
        obj = new ChallengeCurriculumInfo();
        ProtoReader.NoteObject(obj, reader);
      }
      switch (field) {
      case 1: {
        obj.shortName = reader.ReadString();
        continue;
      }
      case 2: {
        obj.description = reader.ReadString();
        continue;
      }
      case 3: {
        obj.parentCurriculumId = reader.ReadInt32();
        continue;
      }
      default:
        reader.SkipField();
        break;
      }
    }
    if ((object)obj == null) {
      obj = new ChallengeCurriculumInfo();
      ProtoReader.NoteObject(obj, reader);
    }
    return obj;
  }

  /// <summary>
  /// A task consists of an ID, title, objective, points, an int value, a string value, a cumulative
  /// flag, a parent ID, an icon string and an onboarding flag, numbered 1 to 10.
  /// </summary>
  private static void Write(DataModelTask obj, ProtoWriter writer) {
    if (obj.GetType() != typeof(DataModelTask)) ProtoBuf.Meta.TypeModel.ThrowUnexpectedSubtype(typeof(DataModelTask), obj.GetType());
    if (obj.id != 0) {
      ProtoWriter.WriteFieldHeader(1, WireType.Variant, writer);
      ProtoWriter.WriteInt32(obj.id, writer);
    }
    if ((object)obj.title != null) {
      ProtoWriter.WriteFieldHeader(2, WireType.String, writer);
      ProtoWriter.WriteString(obj.title, writer);
    }
    if ((object)obj.objective != null) {
      ProtoWriter.WriteFieldHeader(3, WireType.String, writer);
      ProtoWriter.WriteString(obj.objective, writer);
    }
    if (obj.points != 0) {
      ProtoWriter.WriteFieldHeader(4, WireType.Variant, writer);
      ProtoWriter.WriteInt32(obj.points, writer);
    }
    if (obj.iValue != 0) {
      ProtoWriter.WriteFieldHeader(5, WireType.Variant, writer);
      ProtoWriter.WriteInt32(obj.iValue, writer);
    }
    if ((object)obj.sValue != null) {
      ProtoWriter.WriteFieldHeader(6, WireType.String, writer);
      ProtoWriter.WriteString(obj.sValue, writer);
    }
    if (obj.cumulative != false) {
      ProtoWriter.WriteFieldHeader(7, WireType.Variant, writer);
      ProtoWriter.WriteBoolean(obj.cumulative, writer);
    }
    if (obj.parentId != 0) {
      ProtoWriter.WriteFieldHeader(8, WireType.Variant, writer);
      ProtoWriter.WriteInt32(obj.parentId, writer);
    }
    if ((object)obj.iconType != null) {
      ProtoWriter.WriteFieldHeader(9, WireType.String, writer);
      ProtoWriter.WriteString(obj.iconType, writer);
    }
    if (obj.onboarding != false) {
      ProtoWriter.WriteFieldHeader(10, WireType.Variant, writer);
      ProtoWriter.WriteBoolean(obj.onboarding, writer);
    }
  }

  /// <summary>
  /// All ten fields are scalars or strings, so each case overwrites its member.
  /// </summary>
  private static DataModelTask Read(DataModelTask obj, ProtoReader reader) {
    int field;
    while ((field = reader.ReadFieldHeader()) > 0) {
      if ((object)obj == null) {
        obj = new DataModelTask();
        ProtoReader.NoteObject(obj, reader);
      }
      switch (field) {
      case 1: {
        obj.id = reader.ReadInt32();
        continue;
      }
      case 2: {
        obj.title = reader.ReadString();
        continue;
      }
      case 3: {
        obj.objective = reader.ReadString();
        continue;
      }
      case 4: {
        obj.points = reader.ReadInt32();
        continue;
      }
      case 5: {
        obj.iValue = reader.ReadInt32();
        continue;
      }
      case 6: {
        obj.sValue = reader.ReadString();
        continue;
      }
      case 7: {
        obj.cumulative = reader.ReadBoolean();
        continue;
      }
      case 8: {
        obj.parentId = reader.ReadInt32();
        continue;
      }
      case 9: {
        obj.iconType = reader.ReadString();
        continue;
      }
      case 10: {
        obj.onboarding = reader.ReadBoolean();
        continue;
      }
      default:
        reader.SkipField();
        break;
      }
    }
    if ((object)obj == null) {
      obj = new DataModelTask();
      ProtoReader.NoteObject(obj, reader);
    }
    return obj;
  }

  /// <summary>
  /// Per-user task progress: two IDs, a progress int, two flags and a DateTime.
  /// </summary>
  private static void Write(DataModelUserTask obj, ProtoWriter writer) {
    if (obj.GetType() != typeof(DataModelUserTask)) ProtoBuf.Meta.TypeModel.ThrowUnexpectedSubtype(typeof(DataModelUserTask), obj.GetType());
    if (obj.taskId != 0) {
      ProtoWriter.WriteFieldHeader(1, WireType.Variant, writer);
      ProtoWriter.WriteInt32(obj.taskId, writer);
    }
    if (obj.userId != 0) {
      ProtoWriter.WriteFieldHeader(2, WireType.Variant, writer);
      ProtoWriter.WriteInt32(obj.userId, writer);
    }
    if (obj.progress != 0) {
      ProtoWriter.WriteFieldHeader(3, WireType.Variant, writer);
      ProtoWriter.WriteInt32(obj.progress, writer);
    }
    if (obj.done != false) {
      ProtoWriter.WriteFieldHeader(4, WireType.Variant, writer);
      ProtoWriter.WriteBoolean(obj.done, writer);
    }
    if (obj.isSynced != false) {
      ProtoWriter.WriteFieldHeader(5, WireType.Variant, writer);
      ProtoWriter.WriteBoolean(obj.isSynced, writer);
    }
    if (obj.updatedAt != default(DateTime)) {
      ProtoWriter.WriteFieldHeader(6, WireType.String, writer);
      BclHelpers.WriteDateTime(obj.updatedAt, writer);
    }
  }

  /// <summary>
  /// progress and done are read independently; nothing here relates one to the other.
  /// </summary>
  private static DataModelUserTask Read(DataModelUserTask obj, ProtoReader reader) {
    int field;
    while ((field = reader.ReadFieldHeader()) > 0) {
      if ((object)obj == null) {
        obj = new DataModelUserTask();
        ProtoReader.NoteObject(obj, reader);
      }
      switch (field) {
      case 1: {
        obj.taskId = reader.ReadInt32();
        continue;
      }
      case 2: {
        obj.userId = reader.ReadInt32();
        continue;
      }
      case 3: {
        obj.progress = reader.ReadInt32();
        continue;
      }
      case 4: {
        obj.done = reader.ReadBoolean();
        continue;
      }
      case 5: {
        obj.isSynced = reader.ReadBoolean();
        continue;
      }
      case 6: {
        obj.updatedAt = BclHelpers.ReadDateTime(reader);
        continue;
      }
      default:
        reader.SkipField();
        break;
      }
    }
    if ((object)obj == null) {
      obj = new DataModelUserTask();
      ProtoReader.NoteObject(obj, reader);
    }
    return obj;
  }

  /// <summary>
  /// Three Variant ints, each omitted at 0, so the vector (0, 0, 0) writes an empty body.
  /// </summary>
  private static void Write(DataModelIntVector3 obj, ProtoWriter writer) {
    if (obj.GetType() != typeof(DataModelIntVector3)) ProtoBuf.Meta.TypeModel.ThrowUnexpectedSubtype(typeof(DataModelIntVector3), obj.GetType());
    if (obj.x != 0) {
      ProtoWriter.WriteFieldHeader(1, WireType.Variant, writer);
      ProtoWriter.WriteInt32(obj.x, writer);
    }
    if (obj.y != 0) {
      ProtoWriter.WriteFieldHeader(2, WireType.Variant, writer);
      ProtoWriter.WriteInt32(obj.y, writer);
    }
    if (obj.z != 0) {
      ProtoWriter.WriteFieldHeader(3, WireType.Variant, writer);
      ProtoWriter.WriteInt32(obj.z, writer);
    }
  }

  /// <summary>
  /// Components present in the stream overwrite the target's; absent ones keep its values.
  /// </summary>
  private static DataModelIntVector3 Read(DataModelIntVector3 obj, ProtoReader reader) {
    int field;
    while ((field = reader.ReadFieldHeader()) > 0) {
      if ((object)obj == null) {
        obj = new DataModelIntVector3();
        ProtoReader.NoteObject(obj, reader);
      }
      switch (field) {
      case 1: {
        obj.x = reader.ReadInt32();
        continue;
      }
      case 2: {
        obj.y = reader.ReadInt32();
        continue;
      }
      case 3: {
        obj.z = reader.ReadInt32();
        continue;
      }
      default:
        reader.SkipField();
        break;
      }
    }
    if ((object)obj == null) {
      obj = new DataModelIntVector3();
      ProtoReader.NoteObject(obj, reader);
    }
    return obj;
  }

  /// <summary>
  /// The box is two optional IntVector3 sub-messages. With min at (0, 0, 0), the field still goes
  /// out as two bytes, a header and a zero length, because only null skips it.
  /// </summary>
  private static void Write(DataModelIntAABB obj, ProtoWriter writer) {
    if (obj.GetType() != typeof(DataModelIntAABB)) ProtoBuf.Meta.TypeModel.ThrowUnexpectedSubtype(typeof(DataModelIntAABB), obj.GetType());
    if ((object)obj.min != null) {
      ProtoWriter.WriteFieldHeader(1, WireType.String, writer);
      SubItemToken token = ProtoWriter.StartSubItem(obj.min, writer);
      Write(obj.min, writer);
      ProtoWriter.EndSubItem(token, writer);
    }
    if ((object)obj.max != null) {
      ProtoWriter.WriteFieldHeader(2, WireType.String, writer);
      SubItemToken token = ProtoWriter.StartSubItem(obj.max, writer);
      Write(obj.max, writer);
      ProtoWriter.EndSubItem(token, writer);
    }
  }

  /// <summary>
  /// min and max are merged into the box's current vectors, so an absent component keeps its
  /// existing value.
  /// </summary>
  private static DataModelIntAABB Read(DataModelIntAABB obj, ProtoReader reader) {
    int field;
    while ((field = reader.ReadFieldHeader()) > 0) {
      if ((object)obj == null) {
        obj = new DataModelIntAABB();
        ProtoReader.NoteObject(obj, reader);
      }
      switch (field) {
      case 1: {
        SubItemToken token = ProtoReader.StartSubItem(reader);
        DataModelIntVector3 read = Read(obj.min, reader);
        ProtoReader.EndSubItem(token, reader);
        if ((object)read != null) obj.min = read;
        continue;
      }
      case 2: {
        SubItemToken token = ProtoReader.StartSubItem(reader);
        DataModelIntVector3 read = Read(obj.max, reader);
        ProtoReader.EndSubItem(token, reader);
        if ((object)read != null) obj.max = read;
        continue;
      }
      default:
        reader.SkipField();
        break;
      }
    }
    if ((object)obj == null) {
      obj = new DataModelIntAABB();
      ProtoReader.NoteObject(obj, reader);
    }
    return obj;
  }

  /// <summary>
  /// A voxel holds its integer position as a sub-message, a byte value as a Variant, and an
  /// optional color.
  /// </summary>
  private static void Write(DataModelVoxel obj, ProtoWriter writer) {
    if (obj.GetType() != typeof(DataModelVoxel)) ProtoBuf.Meta.TypeModel.ThrowUnexpectedSubtype(typeof(DataModelVoxel), obj.GetType());
    if ((object)obj.position != null) {
      ProtoWriter.WriteFieldHeader(1, WireType.String, writer);
      SubItemToken token = ProtoWriter.StartSubItem(obj.position, writer);
      Write(obj.position, writer);
      ProtoWriter.EndSubItem(token, writer);
    }
    if (obj.value != 0) {
      ProtoWriter.WriteFieldHeader(2, WireType.Variant, writer);
      ProtoWriter.WriteByte(obj.value, writer);
    }
    if ((object)obj.color != null) {
      ProtoWriter.WriteFieldHeader(3, WireType.String, writer);
      SubItemToken token = ProtoWriter.StartSubItem(obj.color, writer);
      Write(obj.color, writer);
      ProtoWriter.EndSubItem(token, writer);
    }
  }

  /// <summary>
  /// position and color are merged into the current ones, and value is replaced by ReadByte.
  /// </summary>
  private static DataModelVoxel Read(DataModelVoxel obj, ProtoReader reader) {
    int field;
    while ((field = reader.ReadFieldHeader()) > 0) {
      if ((object)obj == null) {
        obj = new DataModelVoxel();
        ProtoReader.NoteObject(obj, reader);
      }
      switch (field) {
      case 1: {
        SubItemToken token = ProtoReader.StartSubItem(reader);
        DataModelIntVector3 read = Read(obj.position, reader);
        ProtoReader.EndSubItem(token, reader);
        if ((object)read != null) obj.position = read;
        continue;
      }
      case 2: {
        obj.value = reader.ReadByte();
        continue;
      }
      case 3: {
        SubItemToken token = ProtoReader.StartSubItem(reader);
        SerializableColor read = Read(obj.color, reader);
        ProtoReader.EndSubItem(token, reader);
        if ((object)read != null) obj.color = read;
        continue;
      }
      default:
        reader.SkipField();
        break;
      }
    }
    if ((object)obj == null) {
      obj = new DataModelVoxel();
      ProtoReader.NoteObject(obj, reader);
    }
    return obj;
  }

  /// <summary>
  /// An edited box writes its bounds, then its voxels. Undo data for blockers therefore nests four
  /// levels (undo data, edited box, voxel, position vector), each with its own length prefix.
  /// </summary>
  private static void Write(DataModelBlockerEditedBox obj, ProtoWriter writer) {
    if (obj.GetType() != typeof(DataModelBlockerEditedBox)) ProtoBuf.Meta.TypeModel.ThrowUnexpectedSubtype(typeof(DataModelBlockerEditedBox), obj.GetType());
    if ((object)obj.box != null) {
      ProtoWriter.WriteFieldHeader(1, WireType.String, writer);
      SubItemToken token = ProtoWriter.StartSubItem(obj.box, writer);
      Write(obj.box, writer);
      ProtoWriter.EndSubItem(token, writer);
    }
    if ((object)obj.voxels != null) {
      foreach (DataModelVoxel item in obj.voxels) {
        ProtoWriter.WriteFieldHeader(2, WireType.String, writer);
        SubItemToken token = ProtoWriter.StartSubItem(item, writer);
        Write(item, writer);
        ProtoWriter.EndSubItem(token, writer);
      }
    }
  }

  /// <summary>
  /// voxels is appended to, and box is merged into the current bounds.
  /// </summary>
  private static DataModelBlockerEditedBox Read(DataModelBlockerEditedBox obj, ProtoReader reader) {
    int field;
    while ((field = reader.ReadFieldHeader()) > 0) {
      if ((object)obj == null) {
        obj = new DataModelBlockerEditedBox();
        ProtoReader.NoteObject(obj, reader);
      }
      switch (field) {
      case 1: {
        SubItemToken token = ProtoReader.StartSubItem(reader);
        DataModelIntAABB read = Read(obj.box, reader);
        ProtoReader.EndSubItem(token, reader);
        if ((object)read != null) obj.box = read;
        continue;
      }
      case 2: {
        if ((object)obj.voxels == null) obj.voxels = new List<DataModelVoxel>();
        SubItemToken token = ProtoReader.StartSubItem(reader);
        obj.voxels.Add(Read(default(DataModelVoxel), reader));
        ProtoReader.EndSubItem(token, reader);
        continue;
      }
      default:
        reader.SkipField();
        break;
      }
    }
    if ((object)obj == null) {
      obj = new DataModelBlockerEditedBox();
      ProtoReader.NoteObject(obj, reader);
    }
    return obj;
  }

  /// <summary>
  /// editedBoxes and items are separate repeated fields 1 and 2, each written in list order.
  /// </summary>
  private static void Write(DataModelBlockerUndoData obj, ProtoWriter writer) {
    if (obj.GetType() != typeof(DataModelBlockerUndoData)) ProtoBuf.Meta.TypeModel.ThrowUnexpectedSubtype(typeof(DataModelBlockerUndoData), obj.GetType());
    if ((object)obj.editedBoxes != null) {
      foreach (DataModelBlockerEditedBox item in obj.editedBoxes) {
        ProtoWriter.WriteFieldHeader(1, WireType.String, writer);
        SubItemToken token = ProtoWriter.StartSubItem(item, writer);
        Write(item, writer);
        ProtoWriter.EndSubItem(token, writer);
      }
    }
    if ((object)obj.items != null) {
      foreach (Item item in obj.items) {
        ProtoWriter.WriteFieldHeader(2, WireType.String, writer);
        SubItemToken token = ProtoWriter.StartSubItem(item, writer);
        Write(item, writer);
        ProtoWriter.EndSubItem(token, writer);
      }
    }
  }

  /// <summary>
  /// Both lists are appended to, each element read into a fresh object.
  /// </summary>
  private static DataModelBlockerUndoData Read(DataModelBlockerUndoData obj, ProtoReader reader) {
    int field;
    while ((field = reader.ReadFieldHeader()) > 0) {
      if ((object)obj == null) {
        obj = new DataModelBlockerUndoData();
        ProtoReader.NoteObject(obj, reader);
      }
      switch (field) {
      case 1: {
        if ((object)obj.editedBoxes == null) obj.editedBoxes = new List<DataModelBlockerEditedBox>();
        SubItemToken token = ProtoReader.StartSubItem(reader);
        obj.editedBoxes.Add(Read(default(DataModelBlockerEditedBox), reader));
        ProtoReader.EndSubItem(token, reader);
        continue;
      }
      case 2: {
        if ((object)obj.items == null) obj.items = new List<Item>();
        SubItemToken token = ProtoReader.StartSubItem(reader);
        obj.items.Add(Read(default(Item), reader));
        ProtoReader.EndSubItem(token, reader);
        continue;
      }
      default:
        reader.SkipField();
        break;
      }
    }
    if ((object)obj == null) {
      obj = new DataModelBlockerUndoData();
      ProtoReader.NoteObject(obj, reader);
    }
    return obj;
  }

  /// <summary>
  /// points and directions each hold one SerializableVector3 here, written as a single sub-message
  /// rather than as a repeated field.
  /// </summary>
  private static void Write(DataModelGhostFrame obj, ProtoWriter writer) {
    if (obj.GetType() != typeof(DataModelGhostFrame)) ProtoBuf.Meta.TypeModel.ThrowUnexpectedSubtype(typeof(DataModelGhostFrame), obj.GetType());
    if ((object)obj.points != null) {
      ProtoWriter.WriteFieldHeader(1, WireType.String, writer);
      SubItemToken token = ProtoWriter.StartSubItem(obj.points, writer);
      Write(obj.points, writer);
      ProtoWriter.EndSubItem(token, writer);
    }
    if ((object)obj.directions != null) {
      ProtoWriter.WriteFieldHeader(2, WireType.String, writer);
      SubItemToken token = ProtoWriter.StartSubItem(obj.directions, writer);
      Write(obj.directions, writer);
      ProtoWriter.EndSubItem(token, writer);
    }
    if (obj.time != 0) {
      ProtoWriter.WriteFieldHeader(3, WireType.Fixed32, writer);
      ProtoWriter.WriteSingle(obj.time, writer);
    }
    // jump is written only when true.
    if (obj.jump != false) {
      ProtoWriter.WriteFieldHeader(4, WireType.Variant, writer);
      ProtoWriter.WriteBoolean(obj.jump, writer);
    }
  }

  /// <summary>
  /// The two vectors are merged into the current ones; time and jump are overwritten.
  /// </summary>
  private static DataModelGhostFrame Read(DataModelGhostFrame obj, ProtoReader reader) {
    int field;
    while ((field = reader.ReadFieldHeader()) > 0) {
      if ((object)obj == null) {
        obj = new DataModelGhostFrame();
        ProtoReader.NoteObject(obj, reader);
      }
      switch (field) {
      case 1: {
        SubItemToken token = ProtoReader.StartSubItem(reader);
        SerializableVector3 read = Read(obj.points, reader);
        ProtoReader.EndSubItem(token, reader);
        if ((object)read != null) obj.points = read;
        continue;
      }
      case 2: {
        SubItemToken token = ProtoReader.StartSubItem(reader);
        SerializableVector3 read = Read(obj.directions, reader);
        ProtoReader.EndSubItem(token, reader);
        if ((object)read != null) obj.directions = read;
        continue;
      }
      case 3: {
        obj.time = reader.ReadSingle();
        continue;
      }
      case 4: {
        obj.jump = reader.ReadBoolean();
        continue;
      }
      default:
        reader.SkipField();
        break;
      }
    }
    if ((object)obj == null) {
      obj = new DataModelGhostFrame();
      ProtoReader.NoteObject(obj, reader);
    }
    return obj;
  }

  /// <summary>
  /// A run is a challenge ID plus its frames, written in list order.
  /// </summary>
  private static void Write(DataModelGhostRun obj, ProtoWriter writer) {
    if (obj.GetType() != typeof(DataModelGhostRun)) ProtoBuf.Meta.TypeModel.ThrowUnexpectedSubtype(typeof(DataModelGhostRun), obj.GetType());
    if (obj.challengeId != 0) {
      ProtoWriter.WriteFieldHeader(1, WireType.Variant, writer);
      ProtoWriter.WriteInt32(obj.challengeId, writer);
    }
    if ((object)obj.ghostFrames != null) {
      foreach (DataModelGhostFrame item in obj.ghostFrames) {
        ProtoWriter.WriteFieldHeader(2, WireType.String, writer);
        SubItemToken token = ProtoWriter.StartSubItem(item, writer);
        Write(item, writer);
        ProtoWriter.EndSubItem(token, writer);
      }
    }
  }

  /// <summary>
  /// Frames are appended in stream order, so a run reads back with its frames in the order they
  /// were written.
  /// </summary>
  private static DataModelGhostRun Read(DataModelGhostRun obj, ProtoReader reader) {
    int field;
    while ((field = reader.ReadFieldHeader()) > 0) {
      if ((object)obj == null) {
        obj = new DataModelGhostRun();
        ProtoReader.NoteObject(obj, reader);
      }
      switch (field) {
      case 1: {
        obj.challengeId = reader.ReadInt32();
        continue;
      }
      case 2: {
        if ((object)obj.ghostFrames == null) obj.ghostFrames = new List<DataModelGhostFrame>();
        SubItemToken token = ProtoReader.StartSubItem(reader);
        obj.ghostFrames.Add(Read(default(DataModelGhostFrame), reader));
        ProtoReader.EndSubItem(token, reader);
        continue;
      }
      default:
        reader.SkipField();
        break;
      }
    }
    if ((object)obj == null) {
      obj = new DataModelGhostRun();
      ProtoReader.NoteObject(obj, reader);
    }
    return obj;
  }

  /// <summary>
  /// Three floats, fields 1 to 3, each skipped at 0. A list of three zero vectors still writes
  /// three field headers with zero lengths, six bytes in all when the field number is under 16, so
  /// the list keeps its count.
  /// </summary>
  private static void Write(SerializableVector3 obj, ProtoWriter writer) {
    if (obj.GetType() != typeof(SerializableVector3)) ProtoBuf.Meta.TypeModel.ThrowUnexpectedSubtype(typeof(SerializableVector3), obj.GetType());
    if (obj.x != 0) {
      ProtoWriter.WriteFieldHeader(1, WireType.Fixed32, writer);
      ProtoWriter.WriteSingle(obj.x, writer);
    }
    if (obj.y != 0) {
      ProtoWriter.WriteFieldHeader(2, WireType.Fixed32, writer);
      ProtoWriter.WriteSingle(obj.y, writer);
    }
    if (obj.z != 0) {
      ProtoWriter.WriteFieldHeader(3, WireType.Fixed32, writer);
      ProtoWriter.WriteSingle(obj.z, writer);
    }
  }

  /// <summary>
  /// This is the vector reader used by every vector list and single vector field above. Absent
  /// components keep the target's values, and a fresh target keeps its constructor's values.
  /// </summary>
  private static SerializableVector3 Read(SerializableVector3 obj, ProtoReader reader) {
    int field;
    while ((field = reader.ReadFieldHeader()) > 0) {
      if ((object)obj == null) {
        obj = new SerializableVector3();
        ProtoReader.NoteObject(obj, reader);
      }
      switch (field) {
      case 1: {
        obj.x = reader.ReadSingle();
        continue;
      }
      case 2: {
        obj.y = reader.ReadSingle();
        continue;
      }
      case 3: {
        obj.z = reader.ReadSingle();
        continue;
      }
      default:
        reader.SkipField();
        break;
      }
    }
    if ((object)obj == null) {
      obj = new SerializableVector3();
      ProtoReader.NoteObject(obj, reader);
    }
    return obj;
  }

  /// <summary>
  /// A state pairs a shape ID with an opaque byte buffer; the bytes are copied through without
  /// being parsed here.
  /// </summary>
  private static void Write(DataModelUndoRedoState obj, ProtoWriter writer) {
    if (obj.GetType() != typeof(DataModelUndoRedoState)) ProtoBuf.Meta.TypeModel.ThrowUnexpectedSubtype(typeof(DataModelUndoRedoState), obj.GetType());
    if (obj.shapeID != 0) {
      ProtoWriter.WriteFieldHeader(1, WireType.Variant, writer);
      ProtoWriter.WriteInt32(obj.shapeID, writer);
    }
    if ((object)obj.bufferDataModelShape != null) {
      ProtoWriter.WriteFieldHeader(2, WireType.String, writer);
      ProtoWriter.WriteBytes(obj.bufferDataModelShape, writer);
    }
  }

  private static DataModelUndoRedoState Read(DataModelUndoRedoState obj, ProtoReader reader) {
    int field;
    while ((field = reader.ReadFieldHeader()) > 0) {
      if ((object)obj == null) {
        obj = new DataModelUndoRedoState();
        ProtoReader.NoteObject(obj, reader);
      }
      switch (field) {
      case 1: {
        obj.shapeID = reader.ReadInt32();
        continue;
      }
      case 2: {
        // A new array is made for each entry, so a second field-2 entry replaces the buffer.
        obj.bufferDataModelShape = ProtoReader.AppendBytes(null, reader);
        continue;
      }
      default:
        reader.SkipField();
        break;
      }
    }
    if ((object)obj == null) {
      obj = new DataModelUndoRedoState();
      ProtoReader.NoteObject(obj, reader);
    }
    return obj;
  }

  /// <summary>
  /// Every element of m is written, zeros included, as an unpacked Fixed32. A 16-element array
  /// gives 16 entries of five bytes each, an 80-byte body.
  /// </summary>
  private static void Write(SerializableMatrix obj, ProtoWriter writer) {
    if (obj.GetType() != typeof(SerializableMatrix)) ProtoBuf.Meta.TypeModel.ThrowUnexpectedSubtype(typeof(SerializableMatrix), obj.GetType());
    if ((object)obj.m != null) {
      foreach (float item in obj.m) {
        ProtoWriter.WriteFieldHeader(1, WireType.Fixed32, writer);
        ProtoWriter.WriteSingle(item, writer);
      }
    }
  }

  /// <summary>
  /// The matrix reader is called both for fresh matrices and with a matrix the parent already
  /// holds, as booleanMatrix and extraMatrix are read.
  /// </summary>
  private static SerializableMatrix Read(SerializableMatrix obj, ProtoReader reader) {
    List<float> mRead = null;
    int field;
    while ((field = reader.ReadFieldHeader()) > 0) {
      if ((object)obj == null) {
        obj = new SerializableMatrix();
        ProtoReader.NoteObject(obj, reader);
      }
      switch (field) {
      case 1: {
        // m is buffered like the curve arrays. On the first float, the List is seeded with a copy
        // of any existing m, so reading 16 floats into a matrix that already has 16 leaves 32.
        if (mRead == null) mRead = obj.m == null ? new List<float>() : new List<float>(obj.m);
        mRead.Add(reader.ReadSingle());
        continue;
      }
      default:
        reader.SkipField();
        break;
      }
    }
    if ((object)obj == null) {
      obj = new SerializableMatrix();
      ProtoReader.NoteObject(obj, reader);
    }
    // m is replaced only when at least one float arrived; an empty body leaves it as it was.
    if (mRead != null) obj.m = mRead.ToArray();
    return obj;
  }

  /// <summary>
  /// A camera is a position vector, a rotation vector and a float fov, each omitted at null or 0.
  /// </summary>
  private static void Write(DataModelCamera obj, ProtoWriter writer) {
    if (obj.GetType() != typeof(DataModelCamera)) ProtoBuf.Meta.TypeModel.ThrowUnexpectedSubtype(typeof(DataModelCamera), obj.GetType());
    if ((object)obj.position != null) {
      ProtoWriter.WriteFieldHeader(1, WireType.String, writer);
      SubItemToken token = ProtoWriter.StartSubItem(obj.position, writer);
      Write(obj.position, writer);
      ProtoWriter.EndSubItem(token, writer);
    }
    if ((object)obj.rotation != null) {
      ProtoWriter.WriteFieldHeader(2, WireType.String, writer);
      SubItemToken token = ProtoWriter.StartSubItem(obj.rotation, writer);
      Write(obj.rotation, writer);
      ProtoWriter.EndSubItem(token, writer);
    }
    if (obj.fov != 0) {
      ProtoWriter.WriteFieldHeader(3, WireType.Fixed32, writer);
      ProtoWriter.WriteSingle(obj.fov, writer);
    }
  }

  /// <summary>
  /// Both vectors are merged into the camera's current ones, and fov is overwritten.
  /// </summary>
  private static DataModelCamera Read(DataModelCamera obj, ProtoReader reader) {
    int field;
    while ((field = reader.ReadFieldHeader()) > 0) {
      if ((object)obj == null) {
        obj = new DataModelCamera();
        ProtoReader.NoteObject(obj, reader);
      }
      switch (field) {
      case 1: {
        SubItemToken token = ProtoReader.StartSubItem(reader);
        SerializableVector3 read = Read(obj.position, reader);
        ProtoReader.EndSubItem(token, reader);
        if ((object)read != null) obj.position = read;
        continue;
      }
      case 2: {
        SubItemToken token = ProtoReader.StartSubItem(reader);
        SerializableVector3 read = Read(obj.rotation, reader);
        ProtoReader.EndSubItem(token, reader);
        if ((object)read != null) obj.rotation = read;
        continue;
      }
      case 3: {
        obj.fov = reader.ReadSingle();
        continue;
      }
      default:
        reader.SkipField();
        break;
      }
    }
    if ((object)obj == null) {
      obj = new DataModelCamera();
      ProtoReader.NoteObject(obj, reader);
    }
    return obj;
  }

  /// <summary>
  /// A hero holds two colors, a list of part setups, an animation name and a float frame.
  /// </summary>
  private static void Write(DataModelHero obj, ProtoWriter writer) {
    if (obj.GetType() != typeof(DataModelHero)) ProtoBuf.Meta.TypeModel.ThrowUnexpectedSubtype(typeof(DataModelHero), obj.GetType());
    if ((object)obj.skinColor != null) {
      ProtoWriter.WriteFieldHeader(1, WireType.String, writer);
      SubItemToken token = ProtoWriter.StartSubItem(obj.skinColor, writer);
      Write(obj.skinColor, writer);
      ProtoWriter.EndSubItem(token, writer);
    }
    if ((object)obj.hairColor != null) {
      ProtoWriter.WriteFieldHeader(2, WireType.String, writer);
      SubItemToken token = ProtoWriter.StartSubItem(obj.hairColor, writer);
      Write(obj.hairColor, writer);
      ProtoWriter.EndSubItem(token, writer);
    }
    if ((object)obj.parts != null) {
      foreach (DataHeroPartSetup item in obj.parts) {
        ProtoWriter.WriteFieldHeader(3, WireType.String, writer);
        SubItemToken token = ProtoWriter.StartSubItem(item, writer);
        Write(item, writer);
        ProtoWriter.EndSubItem(token, writer);
      }
    }
    if ((object)obj.animationName != null) {
      ProtoWriter.WriteFieldHeader(4, WireType.String, writer);
      ProtoWriter.WriteString(obj.animationName, writer);
    }
    if (obj.animationFrame != 0) {
      ProtoWriter.WriteFieldHeader(5, WireType.Fixed32, writer);
      ProtoWriter.WriteSingle(obj.animationFrame, writer);
    }
  }

  /// <summary>
  /// parts is appended to, and the two colors are merged into the current ones.
  /// </summary>
  private static DataModelHero Read(DataModelHero obj, ProtoReader reader) {
    int field;
    while ((field = reader.ReadFieldHeader()) > 0) {
      if ((object)obj == null) {
        obj = new DataModelHero();
        ProtoReader.NoteObject(obj, reader);
      }
      switch (field) {
      case 1: {
        SubItemToken token = ProtoReader.StartSubItem(reader);
        SerializableColor read = Read(obj.skinColor, reader);
        ProtoReader.EndSubItem(token, reader);
        if ((object)read != null) obj.skinColor = read;
        continue;
      }
      case 2: {
        SubItemToken token = ProtoReader.StartSubItem(reader);
        SerializableColor read = Read(obj.hairColor, reader);
        ProtoReader.EndSubItem(token, reader);
        if ((object)read != null) obj.hairColor = read;
        continue;
      }
      case 3: {
        if ((object)obj.parts == null) obj.parts = new List<DataHeroPartSetup>();
        SubItemToken token = ProtoReader.StartSubItem(reader);
        obj.parts.Add(Read(default(DataHeroPartSetup), reader));
        ProtoReader.EndSubItem(token, reader);
        continue;
      }
      case 4: {
        obj.animationName = reader.ReadString();
        continue;
      }
      case 5: {
        obj.animationFrame = reader.ReadSingle();
        continue;
      }
      default:
        reader.SkipField();
        break;
      }
    }
    if ((object)obj == null) {
      obj = new DataModelHero();
      ProtoReader.NoteObject(obj, reader);
    }
    return obj;
  }

  /// <summary>
  /// Game data is only a list of items, field 1.
  /// </summary>
  private static void Write(DataModelGameData obj, ProtoWriter writer) {
    if (obj.GetType() != typeof(DataModelGameData)) ProtoBuf.Meta.TypeModel.ThrowUnexpectedSubtype(typeof(DataModelGameData), obj.GetType());
    if ((object)obj.items != null) {
      foreach (Item item in obj.items) {
        ProtoWriter.WriteFieldHeader(1, WireType.String, writer);
        SubItemToken token = ProtoWriter.StartSubItem(item, writer);
        Write(item, writer);
        ProtoWriter.EndSubItem(token, writer);
      }
    }
  }

  /// <summary>
  /// Items are appended to the target's list in stream order.
  /// </summary>
  private static DataModelGameData Read(DataModelGameData obj, ProtoReader reader) {
    int field;
    while ((field = reader.ReadFieldHeader()) > 0) {
      if ((object)obj == null) {
        obj = new DataModelGameData();
        ProtoReader.NoteObject(obj, reader);
      }
      switch (field) {
      case 1: {
        if ((object)obj.items == null) obj.items = new List<Item>();
        SubItemToken token = ProtoReader.StartSubItem(reader);
        obj.items.Add(Read(default(Item), reader));
        ProtoReader.EndSubItem(token, reader);
        continue;
      }
      default:
        reader.SkipField();
        break;
      }
    }
    if ((object)obj == null) {
      obj = new DataModelGameData();
      ProtoReader.NoteObject(obj, reader);
    }
    return obj;
  }

  /// <summary>
  /// Two floats, fields 1 and 2, each skipped at 0; this writer serves the uv list of a mesh.
  /// </summary>
  private static void Write(SerializableVector2 obj, ProtoWriter writer) {
    if (obj.GetType() != typeof(SerializableVector2)) ProtoBuf.Meta.TypeModel.ThrowUnexpectedSubtype(typeof(SerializableVector2), obj.GetType());
    if (obj.x != 0) {
      ProtoWriter.WriteFieldHeader(1, WireType.Fixed32, writer);
      ProtoWriter.WriteSingle(obj.x, writer);
    }
    if (obj.y != 0) {
      ProtoWriter.WriteFieldHeader(2, WireType.Fixed32, writer);
      ProtoWriter.WriteSingle(obj.y, writer);
    }
  }

  /// <summary>
  /// Absent components keep the target's values.
  /// </summary>
  private static SerializableVector2 Read(SerializableVector2 obj, ProtoReader reader) {
    int field;
    while ((field = reader.ReadFieldHeader()) > 0) {
      if ((object)obj == null) {
        obj = new SerializableVector2();
        ProtoReader.NoteObject(obj, reader);
      }
      switch (field) {
      case 1: {
        obj.x = reader.ReadSingle();
        continue;
      }
      case 2: {
        obj.y = reader.ReadSingle();
        continue;
      }
      default:
        reader.SkipField();
        break;
      }
    }
    if ((object)obj == null) {
      obj = new SerializableVector2();
      ProtoReader.NoteObject(obj, reader);
    }
    return obj;
  }

  /// <summary>
  /// An atom writes its type enum, then seven members as fields 2 to 8; the three vectors are
  /// optional sub-messages.
  /// </summary>
  private static void Write(DataModelGameKitAtom obj, ProtoWriter writer) {
    if (obj.GetType() != typeof(DataModelGameKitAtom)) ProtoBuf.Meta.TypeModel.ThrowUnexpectedSubtype(typeof(DataModelGameKitAtom), obj.GetType());
    if (obj.type != default(DataModelGameKitDataType)) {
      ProtoWriter.WriteFieldHeader(1, WireType.Variant, writer);
      Write(obj.type, writer);
    }
    if ((object)obj.str != null) {
      ProtoWriter.WriteFieldHeader(2, WireType.String, writer);
      ProtoWriter.WriteString(obj.str, writer);
    }
    if ((object)obj.str2 != null) {
      ProtoWriter.WriteFieldHeader(3, WireType.String, writer);
      ProtoWriter.WriteString(obj.str2, writer);
    }
    if (obj.i != 0) {
      ProtoWriter.WriteFieldHeader(4, WireType.Variant, writer);
      ProtoWriter.WriteInt32(obj.i, writer);
    }
    if (obj.f != 0) {
      ProtoWriter.WriteFieldHeader(5, WireType.Fixed32, writer);
      ProtoWriter.WriteSingle(obj.f, writer);
    }
    if ((object)obj.v0 != null) {
      ProtoWriter.WriteFieldHeader(6, WireType.String, writer);
      SubItemToken token = ProtoWriter.StartSubItem(obj.v0, writer);
      Write(obj.v0, writer);
      ProtoWriter.EndSubItem(token, writer);
    }
    if ((object)obj.v1 != null) {
      ProtoWriter.WriteFieldHeader(7, WireType.String, writer);
      SubItemToken token = ProtoWriter.StartSubItem(obj.v1, writer);
      Write(obj.v1, writer);
      ProtoWriter.EndSubItem(token, writer);
    }
    if ((object)obj.v2 != null) {
      ProtoWriter.WriteFieldHeader(8, WireType.String, writer);
      SubItemToken token = ProtoWriter.StartSubItem(obj.v2, writer);
      Write(obj.v2, writer);
      ProtoWriter.EndSubItem(token, writer);
    }
  }

  /// <summary>
  /// Fields 1 to 8 are assigned in place, with the vectors merged into the existing ones.
  /// </summary>
  private static DataModelGameKitAtom Read(DataModelGameKitAtom obj, ProtoReader reader) {
    int field;
    while ((field = reader.ReadFieldHeader()) > 0) {
      if ((object)obj == null) {
        obj = new DataModelGameKitAtom();
        ProtoReader.NoteObject(obj, reader);
      }
      switch (field) {
      case 1: {
        obj.type = Read(obj.type, reader);
        continue;
      }
      case 2: {
        obj.str = reader.ReadString();
        continue;
      }
      case 3: {
        obj.str2 = reader.ReadString();
        continue;
      }
      case 4: {
        obj.i = reader.ReadInt32();
        continue;
      }
      case 5: {
        obj.f = reader.ReadSingle();
        continue;
      }
      case 6: {
        SubItemToken token = ProtoReader.StartSubItem(reader);
        SerializableVector3 read = Read(obj.v0, reader);
        ProtoReader.EndSubItem(token, reader);
        if ((object)read != null) obj.v0 = read;
        continue;
      }
      case 7: {
        SubItemToken token = ProtoReader.StartSubItem(reader);
        SerializableVector3 read = Read(obj.v1, reader);
        ProtoReader.EndSubItem(token, reader);
        if ((object)read != null) obj.v1 = read;
        continue;
      }
      case 8: {
        SubItemToken token = ProtoReader.StartSubItem(reader);
        SerializableVector3 read = Read(obj.v2, reader);
        ProtoReader.EndSubItem(token, reader);
        if ((object)read != null) obj.v2 = read;
        continue;
      }
      default:
        reader.SkipField();
        break;
      }
    }
    if ((object)obj == null) {
      obj = new DataModelGameKitAtom();
      ProtoReader.NoteObject(obj, reader);
    }
    return obj;
  }

  /// <summary>
  /// A hero part holds a mesh UID, a user ID, an optional mount-point MeshType, and a list of color
  /// replacements written one sub-message each.
  /// </summary>
  private static void Write(DataHeroPartSetup obj, ProtoWriter writer) {
    if (obj.GetType() != typeof(DataHeroPartSetup)) ProtoBuf.Meta.TypeModel.ThrowUnexpectedSubtype(typeof(DataHeroPartSetup), obj.GetType());
    if ((object)obj.meshUID != null) {
      ProtoWriter.WriteFieldHeader(1, WireType.String, writer);
      ProtoWriter.WriteString(obj.meshUID, writer);
    }
    if (obj.meshUserId != 0) {
      ProtoWriter.WriteFieldHeader(2, WireType.Variant, writer);
      ProtoWriter.WriteInt32(obj.meshUserId, writer);
    }
    // The override is written only when its numeric value is non-zero, so MeshType's zero constant
    // and a never-set override look the same on the wire.
    if (obj.mountPointOverride != default(MeshType)) {
      ProtoWriter.WriteFieldHeader(3, WireType.Variant, writer);
      Write(obj.mountPointOverride, writer);
    }
    if ((object)obj.colorReplacements != null) {
      foreach (DataColorReplacement item in obj.colorReplacements) {
        ProtoWriter.WriteFieldHeader(4, WireType.String, writer);
        SubItemToken token = ProtoWriter.StartSubItem(item, writer);
        Write(item, writer);
        ProtoWriter.EndSubItem(token, writer);
      }
    }
  }

  /// <summary>
  /// colorReplacements is appended to. mountPointOverride passes through Read(MeshType), so it
  /// throws on numbers outside that reader's two ranges.
  /// </summary>
  private static DataHeroPartSetup Read(DataHeroPartSetup obj, ProtoReader reader) {
    int field;
    while ((field = reader.ReadFieldHeader()) > 0) {
      if ((object)obj == null) {
        obj = new DataHeroPartSetup();
        ProtoReader.NoteObject(obj, reader);
      }
      switch (field) {
      case 1: {
        obj.meshUID = reader.ReadString();
        continue;
      }
      case 2: {
        obj.meshUserId = reader.ReadInt32();
        continue;
      }
      case 3: {
        obj.mountPointOverride = Read(obj.mountPointOverride, reader);
        continue;
      }
      case 4: {
        if ((object)obj.colorReplacements == null) obj.colorReplacements = new List<DataColorReplacement>();
        SubItemToken token = ProtoReader.StartSubItem(reader);
        obj.colorReplacements.Add(Read(default(DataColorReplacement), reader));
        ProtoReader.EndSubItem(token, reader);
        continue;
      }
      default:
        reader.SkipField();
        break;
      }
    }
    if ((object)obj == null) {
      obj = new DataHeroPartSetup();
      ProtoReader.NoteObject(obj, reader);
    }
    return obj;
  }

  /// <summary>
  /// Enums travel as their int value, and nothing here checks that the value is a declared
  /// constant. A cast such as (ItemType)99 writes 99, and the reader later throws on it.
  /// </summary>
  private static void Write(ItemType value, ProtoWriter writer) {
    ProtoWriter.WriteInt32((int)value, writer);
  }

  /// <summary>
  /// Maps the raw numbers 0 to 23 to constants case by case rather than by cast, so each case label
  /// must equal the number the writer emits for that constant. A constant renumbered in the enum,
  /// or added without a case here, writes fine and fails on read.
  /// </summary>
  private static ItemType Read(ItemType value, ProtoReader reader) {
    int raw = reader.ReadInt32();
    switch (raw) {
    case 0:
      return ItemType.StartPoint;
    case 1:
      return ItemType.EndPoint;
    case 2:
      return ItemType.Ice;
    case 3:
      return ItemType.Lava;
    case 4:
      return ItemType.Zombie;
    case 5:
      return ItemType.SingleJump;
    case 6:
      return ItemType.InfiniteJump;
    case 7:
      return ItemType.Portal;
    case 8:
      return ItemType.Player;
    case 9:
      return ItemType.Grass;
    case 10:
      return ItemType.Brick;
    case 11:
      return ItemType.Stone;
    case 12:
      return ItemType.Wood;
    case 13:
      return ItemType.CheckpointLevel;
    case 14:
      return ItemType.CameraWaypoints;
    case 15:
      return ItemType.DESIGN_BUTTON;
    case 16:
      return ItemType.DESIGN_BILLBOARD;
    case 17:
      return ItemType.DESIGN_AVATAR;
    case 18:
      return ItemType.DESIGN_CHECKPOINT;
    case 19:
      return ItemType.DESIGN_DESIGN;
    case 20:
      return ItemType.DESIGN_CAMERA_POSITION;
    case 21:
      return ItemType.DESIGN_CAMERA_TARGET;
    case 22:
      return ItemType.DESIGN_QUIZ;
    case 23:
      return ItemType.DESIGN_TIMER;
    default:
      // ThrowEnumException raises an error naming the enum type and the raw number. The return
      // after it only gives every path a value.
      reader.ThrowEnumException(typeof(ItemType), raw);
      return value;
    }
  }

  /// <summary>
  /// GradientType uses the same int encoding as every enum writer here.
  /// </summary>
  private static void Write(GradientType value, ProtoWriter writer) {
    ProtoWriter.WriteInt32((int)value, writer);
  }

  /// <summary>
  /// Accepts 0 to 2; raw 3, for example, throws.
  /// </summary>
  private static GradientType Read(GradientType value, ProtoReader reader) {
    int raw = reader.ReadInt32();
    switch (raw) {
    case 0:
      return GradientType.None;
    case 1:
      return GradientType.Linear;
    case 2:
      return GradientType.Radial;
    default:
      reader.ThrowEnumException(typeof(GradientType), raw);
      return value;
    }
  }

  private static void Write(GradientOrientation value, ProtoWriter writer) {
    ProtoWriter.WriteInt32((int)value, writer);
  }

  /// <summary>
  /// Only two numbers are accepted, 0 and 1.
  /// </summary>
  private static GradientOrientation Read(GradientOrientation value, ProtoReader reader) {
    int raw = reader.ReadInt32();
    switch (raw) {
    case 0:
      return GradientOrientation.Horizontal;
    case 1:
      return GradientOrientation.Vertical;
    default:
      reader.ThrowEnumException(typeof(GradientOrientation), raw);
      return value;
    }
  }

  private static void Write(ModifierType value, ProtoWriter writer) {
    ProtoWriter.WriteInt32((int)value, writer);
  }

  /// <summary>
  /// Accepts 0 to 12; the shape's modifiers list goes through this reader for each element.
  /// </summary>
  private static ModifierType Read(ModifierType value, ProtoReader reader) {
    int raw = reader.ReadInt32();
    switch (raw) {
    case 0:
      return ModifierType.None;
    case 1:
      return ModifierType.Add;
    case 2:
      return ModifierType.Subtract;
    case 3:
      return ModifierType.Intersect;
    case 4:
      return ModifierType.MeshBend;
    case 5:
      return ModifierType.CreateAdd;
    case 6:
      return ModifierType.CreateSubtract;
    case 7:
      return ModifierType.CreateIntersect;
    case 8:
      return ModifierType.AppliedCSG;
    case 9:
      return ModifierType.Mesh;
    case 10:
      return ModifierType.Shape;
    case 11:
      return ModifierType.hide;
    case 12:
      return ModifierType.Normal;
    default:
      reader.ThrowEnumException(typeof(ModifierType), raw);
      return value;
    }
  }

  private static void Write(UndoRedoType value, ProtoWriter writer) {
    ProtoWriter.WriteInt32((int)value, writer);
  }

  /// <summary>
  /// Accepts 0 to 75 in one contiguous run. A history entry with any other actionType throws, which
  /// ends the read of the whole history list it sits in.
  /// </summary>
  private static UndoRedoType Read(UndoRedoType value, ProtoReader reader) {
    int raw = reader.ReadInt32();
    switch (raw) {
    case 0:
      return UndoRedoType.None;
    case 1:
      return UndoRedoType.Add;
    case 2:
      return UndoRedoType.Boolean;
    case 3:
      return UndoRedoType.BooleanEdit;
    case 4:
      return UndoRedoType.UnBoolean;
    case 5:
      return UndoRedoType.ChangeColour;
    case 6:
      return UndoRedoType.Comment;
    case 7:
      return UndoRedoType.Delete;
    case 8:
      return UndoRedoType.Duplicate;
    case 9:
      return UndoRedoType.Group;
    case 10:
      return UndoRedoType.Ungroup;
    case 11:
      return UndoRedoType.GroupChanged;
    case 12:
      return UndoRedoType.GroupingChange;
    case 13:
      return UndoRedoType.GroupingTogether;
    case 14:
      return UndoRedoType.Mirror;
    case 15:
      return UndoRedoType.FlipShape;
    case 16:
      return UndoRedoType.Move;
    case 17:
      return UndoRedoType.MoveTo;
    case 18:
      return UndoRedoType.MoveOffset;
    case 19:
      return UndoRedoType.SelectedMove;
    case 20:
      return UndoRedoType.Resize;
    case 21:
      return UndoRedoType.ResizeTo;
    case 22:
      return UndoRedoType.ResizeOffset;
    case 23:
      return UndoRedoType.Rotate;
    case 24:
      return UndoRedoType.RotateTo;
    case 25:
      return UndoRedoType.Scale;
    case 26:
      return UndoRedoType.Split;
    case 27:
      return UndoRedoType.Modify;
    case 28:
      return UndoRedoType.Magnet;
    case 29:
      return UndoRedoType.Remove;
    case 30:
      return UndoRedoType.RemoveShape;
    case 31:
      return UndoRedoType.ReplaceShape;
    case 32:
      return UndoRedoType.Reset;
    case 33:
      return UndoRedoType.SelectShape;
    case 34:
      return UndoRedoType.ShapeChanged;
    case 35:
      return UndoRedoType.ShapeChangeColour;
    case 36:
      return UndoRedoType.ShapeChangeMatcap;
    case 37:
      return UndoRedoType.StartDrawing;
    case 38:
      return UndoRedoType.TextAdded;
    case 39:
      return UndoRedoType.TransformShape;
    case 40:
      return UndoRedoType.UpdateColor;
    case 41:
      return UndoRedoType.UpdateText;
    case 42:
      return UndoRedoType.CreateBooleanMesh;
    case 43:
      return UndoRedoType.ADD_DRAWN_SHAPE;
    case 44:
      return UndoRedoType.ADD_MESH_OR_TEXT;
    case 45:
      return UndoRedoType.UndoRedoType_ChangeHeroParts;
    case 46:
      return UndoRedoType.UndoRedoType_ChangeHeroMaterial;
    case 47:
      return UndoRedoType.UndoRedoType_SelectCustomPart;
    case 48:
      return UndoRedoType.UndoRedoType_SelectWorldPart;
    case 49:
      return UndoRedoType.UndoRedoType_ChangeAccessories;
    case 50:
      return UndoRedoType.UndoRedoType_ReportsCaseMultipleChanges;
    case 51:
      return UndoRedoType.bendShape;
    case 52:
      return UndoRedoType.commentEvaluate;
    case 53:
      return UndoRedoType.createShape;
    case 54:
      return UndoRedoType.deleteGroup;
    case 55:
      return UndoRedoType.heroHairColorActionType;
    case 56:
      return UndoRedoType.heroPartColorOrTextureSetting;
    case 57:
      return UndoRedoType.heroSkinColor;
    case 58:
      return UndoRedoType.importShape;
    case 59:
      return UndoRedoType.itemAdd;
    case 60:
      return UndoRedoType.itemDelete;
    case 61:
      return UndoRedoType.magnetSnapRotation;
    case 62:
      return UndoRedoType.mergeShapes;
    case 63:
      return UndoRedoType.multipleActionsDesignChange;
    case 64:
      return UndoRedoType.multipleHeroOperations;
    case 65:
      return UndoRedoType.readComment;
    case 66:
      return UndoRedoType.replaceShape;
    case 67:
      return UndoRedoType.replaceShapeMeshVoxelEdit;
    case 68:
      return UndoRedoType.rotateShapeKeepRig;
    case 69:
      return UndoRedoType.selectPart;
    case 70:
      return UndoRedoType.setArmor;
    case 71:
      return UndoRedoType.shapeAdjust;
    case 72:
      return UndoRedoType.shapeColourChange;
    case 73:
      return UndoRedoType.splitLabel;
    case 74:
      return UndoRedoType.textChange;
    case 75:
      return UndoRedoType.uiCopyShape;
    default:
      reader.ThrowEnumException(typeof(UndoRedoType), raw);
      return value;
    }
  }

  private static void Write(PrecisionType value, ProtoWriter writer) {
    ProtoWriter.WriteInt32((int)value, writer);
  }

  /// <summary>
  /// Accepts 0 to 7.
  /// </summary>
  private static PrecisionType Read(PrecisionType value, ProtoReader reader) {
    int raw = reader.ReadInt32();
    switch (raw) {
    case 0:
      return PrecisionType.None;
    case 1:
      return PrecisionType.Normal;
    case 2:
      return PrecisionType.Basic;
    case 3:
      return PrecisionType.Advanced;
    case 4:
      return PrecisionType.Exact;
    case 5:
      return PrecisionType.Major;
    case 6:
      return PrecisionType.UpDownStep;
    case 7:
      return PrecisionType.rotate3DChange;
    default:
      reader.ThrowEnumException(typeof(PrecisionType), raw);
      return value;
    }
  }

  private static void Write(MeshType value, ProtoWriter writer) {
    ProtoWriter.WriteInt32((int)value, writer);
  }

  /// <summary>
  /// Accepts two runs, 0 to 27 and 100 to 122; 28 to 99 and anything above 122 throw. Both the mesh
  /// metadata's meshType and a hero part's mountPointOverride depend on these ranges.
  /// </summary>
  private static MeshType Read(MeshType value, ProtoReader reader) {
    int raw = reader.ReadInt32();
    switch (raw) {
    case 0:
      return MeshType.None;
    case 1:
      return MeshType.Model;
    case 2:
      return MeshType.Shape;
    case 3:
      return MeshType.Classic;
    case 4:
      return MeshType.Block;
    case 5:
      return MeshType.Voxel;
    case 6:
      return MeshType.Image;
    case 7:
      return MeshType.MaterialImage;
    case 8:
      return MeshType.Text;
    case 9:
      return MeshType.imported;
    case 10:
      return MeshType.STL;
    case 11:
      return MeshType.flat;
    case 12:
      return MeshType.FlatExtruded;
    case 13:
      return MeshType.Circle;
    case 14:
      return MeshType.Torus;
    case 15:
      return MeshType.MESH_BOX;
    case 16:
      return MeshType.Gear;
    case 17:
      return MeshType.GearMaker;
    case 18:
      return MeshType.Prop;
    case 19:
      return MeshType.Design;
    case 20:
      return MeshType.SingleLevel;
    case 21:
      return MeshType.CaptureObj;
    case 22:
      return MeshType.FantasyCapture;
    case 23:
      return MeshType.user;
    case 24:
      return MeshType.free;
    case 25:
      return MeshType.MeshType_Maker;
    case 26:
      return MeshType.AchievementReward;
    case 27:
      return MeshType.undecided;
    // The numbering jumps here from 27 to 100, so a value in the gap is not a constant this reader
    // knows.
    case 100:
      return MeshType.HeroHair;
    case 101:
      return MeshType.HeroFacialHair;
    case 102:
      return MeshType.HeroHat;
    case 103:
      return MeshType.HeroEye;
    case 104:
      return MeshType.HeroNose;
    case 105:
      return MeshType.HeroMouth;
    case 106:
      return MeshType.HeroEar;
    case 107:
      return MeshType.HeroCostume;
    case 108:
      return MeshType.HeroBack;
    case 109:
      return MeshType.HeroHand;
    case 110:
      return MeshType.HeroBase;
    case 111:
      return MeshType.HeroAura;
    case 112:
      return MeshType.HeroStand;
    case 113:
      return MeshType.HeroPose;
    case 114:
      return MeshType.HeroLeftHand;
    case 115:
      return MeshType.HeroLook;
    case 116:
      return MeshType.HeroSound;
    case 117:
      return MeshType.Floor;
    case 118:
      return MeshType.HeroMaleCatEars;
    case 119:
      return MeshType.FaceFeature;
    case 120:
      return MeshType.HairColor;
    case 121:
      return MeshType.Heels;
    case 122:
      return MeshType.Hanger;
    default:
      reader.ThrowEnumException(typeof(MeshType), raw);
      return value;
    }
  }

  /// <summary>
  /// Writes the atom type as its int value, with no range check, like the other enum writers.
  /// </summary>
  private static void Write(DataModelGameKitDataType value, ProtoWriter writer) {
    ProtoWriter.WriteInt32((int)value, writer);
  }

}
