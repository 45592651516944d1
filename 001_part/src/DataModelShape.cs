/*
 * Wraps one stored shape record and does the editor's maths on it. The static lastShapeID is
 * shared by every instance, and both constructors and CreateShape use it to hand out IDs. Every
 * time-based getter and edit goes through GetKeyframe and changes the keyframe it returns in
 * place, so no edit adds a keyframe. The boolean matrix lives in a field while editing and is
 * copied into the record only when DoSerialize runs. Modifier parameters are one flat,
 * length-prefixed float list, and it is rebuilt whenever a run changes.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using DataModel;

/// <summary>
/// A shape of a design at edit time: its stored part (modelBase, written by DataModelSerializer)
/// and the keyframe maths the editor reads and writes through it. Values "at a time" come from
/// the last keyframe at or before that time, and edits change that keyframe.
/// </summary>
public class DataModelShape
{
    /// <summary>
    /// Highest shape ID handed out or loaded so far, shared by all shapes; nothing here lowers it.
    /// </summary>
    public static int lastShapeID;

    public DataModelShapeBase modelBase;
    /// <summary>
    /// Live copy of the boolean matrix; modelBase.booleanMatrix is refreshed from it only in
    /// DoSerialize, so the record's copy can lag behind edits.
    /// </summary>
    public Matrix4x4 booleanTransformMatrix = Matrix4x4.identity;

    public DataModelShape()
    {
        modelBase = new DataModelShapeBase();
        // A new shape starts with exactly one keyframe, which CreateShape then fills in as
        // keyframes[0].
        modelBase.keyframes.Add(new DataKeyframe());
    }

    /// <summary>
    /// Wraps a stored shape. Shapes stored without an ID get the next free one from
    /// firstFreeID, which also moves lastShapeID past it.
    /// </summary>
    public DataModelShape(DataModelShapeBase shapeBase, int firstFreeID)
    {
        modelBase = shapeBase;
        // A stored record may carry null lists; replacing them lets the foreach, Contains and
        // AddRange calls in this class run without null checks.
        if (modelBase.keyframes == null)
        {
            modelBase.keyframes = new List<DataKeyframe>();
        }
        if (modelBase.modifiers == null)
        {
            modelBase.modifiers = new List<ModifierType>();
        }
        if (modelBase.createdByShapes == null)
        {
            modelBase.createdByShapes = new List<int>();
        }
        // ID 0 means none stored. With firstFreeID 10 and lastShapeID 12 the shape gets 13; with
        // lastShapeID 4 it gets 10.
        if (modelBase.shapeID == 0)
        {
            modelBase.shapeID = Mathf.Max(firstFreeID, lastShapeID + 1);
        }
        // Keeps lastShapeID at the highest ID seen, so later IDs from CreateShape start above
        // loaded ones.
        if (modelBase.shapeID > lastShapeID)
        {
            lastShapeID = modelBase.shapeID;
        }
        // Without a stored matrix the field keeps its identity initializer.
        if (modelBase.booleanMatrix != null)
        {
            booleanTransformMatrix = SerializableMatrixToMatrix(modelBase.booleanMatrix);
        }
    }

    public static DataModelShape CreateShape(string meshUID, string textureUID, Vector3 position, Vector3 scale, int shapeID = 0)
    {
        DataModelShape shape = new DataModelShape();
        // With lastShapeID 5: shapeID 0 gives 6; shapeID 9 is used and lifts lastShapeID to 9;
        // shapeID 3 is used as given and lastShapeID stays 5.
        if (shapeID <= 0)
        {
            lastShapeID++;
            shapeID = lastShapeID;
        }
        else if (shapeID > lastShapeID)
        {
            lastShapeID = shapeID;
        }
        shape.modelBase.shapeID = shapeID;
        shape.modelBase.meshUID = meshUID;
        shape.modelBase.textureUID = textureUID;
        DataKeyframe key = shape.modelBase.keyframes[0];
        key.positionX = position.x;
        key.positionY = position.y;
        key.positionZ = position.z;
        key.scaleX = scale.x;
        key.scaleY = scale.y;
        key.scaleZ = scale.z;
        key.colorPrimary = Color32ToSerializableColor(Color.white);
        return shape;
    }

    public override string ToString()
    {
        return "DataModelShape " + modelBase.shapeID + " mesh " + modelBase.meshUID;
    }

    #region Serialization

    public byte[] DoSerialize()
    {
        // Must come before writing, since the field, not the record, holds the current boolean
        // matrix.
        modelBase.booleanMatrix = MatrixToSerializableMatrix(booleanTransformMatrix);
        DataModelSerializer model = new DataModelSerializer();
        MemoryStream stream = new MemoryStream();
        model.Serialize(stream, modelBase);
        byte[] bytes = stream.ToArray();
        stream.Close();
        return bytes;
    }

    public void DoDeserialize(byte[] data)
    {
        DataModelSerializer model = new DataModelSerializer();
        MemoryStream stream = new MemoryStream(data, 0, data.Length);
        DataModelShapeBase shapeBase = new DataModelShapeBase();
        // Starting the list empty means it holds only the keyframes read from data, whatever the
        // new base's constructor put there.
        shapeBase.keyframes.Clear();
        model.Deserialize(stream, shapeBase, typeof(DataModelShapeBase));
        stream.Close();
        // The record is replaced wholesale; unlike the wrapping constructor, this path neither
        // replaces null lists nor touches lastShapeID.
        modelBase = shapeBase;
        booleanTransformMatrix = modelBase.booleanMatrix != null ? SerializableMatrixToMatrix(modelBase.booleanMatrix) : Matrix4x4.identity;
    }

    public static SerializableColor Color32ToSerializableColor(Color32 color)
    {
        // Maps bytes 0–255 to floats 0–1, e.g. a channel of 128 becomes about 0.502.
        return new SerializableColor(color.r / 255f, color.g / 255f, color.b / 255f, color.a / 255f);
    }

    public static Color32 SerializableColorToColor32(SerializableColor color)
    {
        // A missing colour reads as opaque white.
        if (color == null)
        {
            return new Color32(255, 255, 255, 255);
        }
        // Unity's Color to Color32 conversion clamps each channel to 0–1 and scales it to 0–255.
        return new Color(color.r, color.g, color.b, color.a);
    }

    public static SerializableMatrix MatrixToSerializableMatrix(Matrix4x4 matrix)
    {
        SerializableMatrix result = new SerializableMatrix();
        result.m = new float[16];
        for (int i = 0; i < 16; i++)
        {
            // Matrix4x4's single index is column-major (index = row + 4 × column), so m holds the
            // columns in turn; SerializableMatrixToMatrix reads the same order back.
            result.m[i] = matrix[i];
        }
        return result;
    }

    public static Matrix4x4 SerializableMatrixToMatrix(SerializableMatrix matrix)
    {
        Matrix4x4 result = Matrix4x4.identity;
        // An array of any length but 16 is ignored and identity is returned.
        if (matrix != null && matrix.m != null && matrix.m.Length == 16)
        {
            for (int i = 0; i < 16; i++)
            {
                result[i] = matrix.m[i];
            }
        }
        return result;
    }

    #endregion

    #region Keyframes

    /// <summary>
    /// The keyframe in force at fTime: the last one whose time is not after it, else the first.
    /// </summary>
    public DataKeyframe GetKeyframe(float fTime)
    {
        // Reading an empty shape adds a default keyframe, so this getter can change the record.
        if (modelBase.keyframes.Count == 0)
        {
            modelBase.keyframes.Add(new DataKeyframe());
        }
        // Keys with times 0, 2, 5 and fTime 3 give the key at 2; fTime −1 gives keyframes[0].
        // Equal times resolve to the later key in the list. The search starts from keyframes[0]
        // and only takes keys not earlier than the current pick, so keys earlier than keyframes[0]
        // are never chosen.
        DataKeyframe result = modelBase.keyframes[0];
        foreach (DataKeyframe key in modelBase.keyframes)
        {
            if (key.time <= fTime && key.time >= result.time)
            {
                result = key;
            }
        }
        return result;
    }

    public float GetShapeAnimationLength()
    {
        // Starts at 0, so a shape with no keyframes or only negative times has length 0.
        float length = 0;
        foreach (DataKeyframe key in modelBase.keyframes)
        {
            length = Mathf.Max(length, key.time);
        }
        return length;
    }

    public Vector3 GetPosition(float fTime = 0)
    {
        DataKeyframe key = GetKeyframe(fTime);
        return new Vector3(key.positionX, key.positionY, key.positionZ);
    }

    public void SetPosition(Vector3 position, float fTime = 0)
    {
        // Changes the keyframe in force: with keys at 0 and 2, setting at time 3 edits the key at
        // 2 rather than making one at 3.
        DataKeyframe key = GetKeyframe(fTime);
        key.positionX = position.x;
        key.positionY = position.y;
        key.positionZ = position.z;
    }

    public Vector3 GetScale(float fTime = 0)
    {
        DataKeyframe key = GetKeyframe(fTime);
        return new Vector3(key.scaleX, key.scaleY, key.scaleZ);
    }

    /// <summary>The shape's own turn about its -Z axis, in degrees.</summary>
    public float GetRotation(float fTime = 0)
    {
        return GetKeyframe(fTime).rotation;
    }

    public Quaternion GetSnapRotation(float fTime = 0)
    {
        DataKeyframe key = GetKeyframe(fTime);
        return Quaternion.Euler(key.snapRotationX, key.snapRotationY, key.snapRotationZ);
    }

    public void SetSnapRotation(Quaternion rotation, float fTime = 0)
    {
        DataKeyframe key = GetKeyframe(fTime);
        // eulerAngles returns angles in 0–360, so the stored angles may differ from ones set
        // earlier while giving the same rotation.
        Vector3 euler = rotation.eulerAngles;
        key.snapRotationX = euler.x;
        key.snapRotationY = euler.y;
        key.snapRotationZ = euler.z;
    }

    public Quaternion GetCombinedRotation(float fTime = 0)
    {
        // The own turn about −Z is applied in the shape's frame first, then the snap rotation
        // orients the result.
        return GetSnapRotation(fTime) * Quaternion.AngleAxis(GetRotation(fTime), -Vector3.forward);
    }

    public int GetMatcap(float fTime = 0)
    {
        return GetKeyframe(fTime).matcap;
    }

    public Vector3 GetMetallicSmoothnessNormalStrength(float fTime = 0)
    {
        DataKeyframe key = GetKeyframe(fTime);
        return new Vector3(key.metallic, key.smoothness, key.normalStrength);
    }

    /// <summary>
    /// All that a view needs to show the shape at fTime, in one call.
    /// </summary>
    public void GetComponents(float fTime, out Vector3 position, out float rotationZ, out Vector3 scale, out Matrix4x4 shearMatrix, out Matrix4x4 extraMatrix,
        out Color colorPrimary, out Color colorSecondary, out Color colorOutline, out Color colorRim, out Color colorOutline2,
        out float texScaleX, out float texScaleY, out float texOffsetX, out float texOffsetY,
        out float gradRamp, out float gradTexRamp, out float outlineWidth, out Vector3 euler,
        out float metallic, out float smoothness, out float normalStrength, out int matcap)
    {
        DataKeyframe key = GetKeyframe(fTime);
        position = new Vector3(key.positionX, key.positionY, key.positionZ);
        rotationZ = key.rotation;
        scale = new Vector3(key.scaleX, key.scaleY, key.scaleZ);
        // Entries in the z column shear x and y by depth: x' = x + shearX·z, y' = y + shearY·z.
        shearMatrix = Matrix4x4.identity;
        shearMatrix[0, 2] = key.shearX;
        shearMatrix[1, 2] = key.shearY;
        extraMatrix = key.extraMatrix != null ? SerializableMatrixToMatrix(key.extraMatrix) : Matrix4x4.identity;
        colorPrimary = SerializableColorToColor32(key.colorPrimary);
        // Fallbacks: secondary copies primary, outline is black, rim is white, and outline2 copies
        // the already resolved outline.
        colorSecondary = key.colorSecondary != null ? (Color)SerializableColorToColor32(key.colorSecondary) : colorPrimary;
        colorOutline = key.colorOutline != null ? (Color)SerializableColorToColor32(key.colorOutline) : Color.black;
        colorRim = key.colorRim != null ? (Color)SerializableColorToColor32(key.colorRim) : Color.white;
        colorOutline2 = key.colorOutline2 != null ? (Color)SerializableColorToColor32(key.colorOutline2) : colorOutline;
        texScaleX = key.textureScaleX;
        texScaleY = key.textureScaleY;
        texOffsetX = key.textureOffsetX;
        texOffsetY = key.textureOffsetY;
        gradRamp = key.gradientRamp;
        gradTexRamp = key.gradientTextureRamp;
        outlineWidth = key.outlineWidth;
        euler = new Vector3(key.snapRotationX, key.snapRotationY, key.snapRotationZ);
        metallic = key.metallic;
        smoothness = key.smoothness;
        normalStrength = key.normalStrength;
        matcap = key.matcap;
    }

    #endregion

    #region Edits

    public void Move(Vector3 delta, float fTime, bool moveChildren = false)
    {
        // Reads and writes at the same fTime, so the delta lands on the keyframe in force there.
        SetPosition(GetPosition(fTime) + delta, fTime);
    }

    /// <summary>
    /// Scales about vCenter, in the frame turned by rot (world scale) or in the shape's own
    /// frame (local scale).
    /// </summary>
    public void Scale(Vector3 vCenter, Quaternion rot, Vector3 vScale, bool bLocalScale, float fTime)
    {
        DataKeyframe key = GetKeyframe(fTime);
        // Stored scale stays positive. A negative factor only mirrors the position offset below;
        // e.g. vScale (−2,1,1) doubles scaleX but flips and doubles the x offset.
        key.scaleX *= Mathf.Abs(vScale.x);
        key.scaleY *= Mathf.Abs(vScale.y);
        key.scaleZ *= Mathf.Abs(vScale.z);
        if (!bLocalScale)
        {
            // World scale moves the offset from vCenter into rot's frame, scales it per axis, and
            // turns it back. With rot identity, centre at the origin and position (1,0,0), vScale
            // (2,1,1) gives (2,0,0).
            Vector3 offset = Quaternion.Inverse(rot) * (GetPosition(fTime) - vCenter);
            offset = new Vector3(offset.x * vScale.x, offset.y * vScale.y, offset.z * vScale.z);
            SetPosition(vCenter + rot * offset, fTime);
        }
    }

    /// <summary>
    /// Turns the shape by shapeRot (a turn about -Z) around vCenter in the frame of rot.
    /// </summary>
    public void Rotate(Vector3 vCenter, Quaternion rot, Quaternion shapeRot, float fTime)
    {
        DataKeyframe key = GetKeyframe(fTime);
        float angle;
        Vector3 axis;
        shapeRot.ToAngleAxis(out angle, out axis);
        // ToAngleAxis gives a positive angle with an axis, so the axis's z sign carries the
        // direction. A turn of 30° about −Z adds 30 and one about +Z subtracts 30. C# % keeps the
        // sign, so the result stays within (−360, 360).
        key.rotation = (key.rotation + (axis.z <= 0 ? angle : -angle)) % 360f;
        // Conjugating by rot expresses shapeRot in world space, and the position is swung around
        // vCenter by it.
        Quaternion worldTurn = rot * shapeRot * Quaternion.Inverse(rot);
        SetPosition(vCenter + worldTurn * (GetPosition(fTime) - vCenter), fTime);
    }

    public void Shear(Vector3 vCenter, Quaternion rot, Vector2 vShear, float fTime)
    {
        DataKeyframe key = GetKeyframe(fTime);
        key.shearX += vShear.x;
        key.shearY += vShear.y;
    }

    /// <summary>Changes the depth; returns the factor the depth was scaled by.</summary>
    public float Extrude(float extrudeDelta, float fTime)
    {
        DataKeyframe key = GetKeyframe(fTime);
        float before = key.scaleZ;
        // Positive extrudeDelta thins the shape. With scaleZ 1 and delta 0.01, scaleZ becomes 0.5
        // and 0.5 is returned; the floor of 0.01 keeps it from reaching zero.
        key.scaleZ = Mathf.Max(0.01f, key.scaleZ - extrudeDelta * 50.0f);
        return before == 0 ? 1 : key.scaleZ / before;
    }

    public void Raise(float raiseDelta, float fTime)
    {
        // Positive raiseDelta moves the shape toward −Z.
        GetKeyframe(fTime).positionZ -= raiseDelta;
    }

    public void ModifyExtraTransformMatrix(float fTime, Matrix4x4 matrix)
    {
        DataKeyframe key = GetKeyframe(fTime);
        Matrix4x4 extra = key.extraMatrix != null ? SerializableMatrixToMatrix(key.extraMatrix) : Matrix4x4.identity;
        // matrix is left-multiplied, so points get the existing extra matrix first and the new one
        // after it.
        key.extraMatrix = MatrixToSerializableMatrix(matrix * extra);
    }

    public bool ToggleSnapping()
    {
        // Held on the record rather than a keyframe, so it is the same at every time.
        modelBase.isSnapping = !modelBase.isSnapping;
        return modelBase.isSnapping;
    }

    public void SetColor(Color color, string property, float fTime = 0)
    {
        DataKeyframe key = GetKeyframe(fTime);
        SerializableColor value = Color32ToSerializableColor(color);
        // Any property name not listed sets the primary colour.
        switch (property)
        {
            case "_Color2":
                key.colorSecondary = value;
                break;
            case "_Gradient":
                key.colorGradient = value;
                break;
            case "_TexGradient":
                key.colorTextureGradient = value;
                break;
            case "_OutlineColor":
                key.colorOutline = value;
                break;
            case "_RimColor":
                key.colorRim = value;
                break;
            case "_OutlineColor2":
                key.colorOutline2 = value;
                break;
            default:
                key.colorPrimary = value;
                break;
        }
    }

    public void SetGradRamp(float ramp, float fTime, string property)
    {
        DataKeyframe key = GetKeyframe(fTime);
        // "_Color2" sets the texture gradient ramp; every other name sets gradientRamp.
        if (property == "_Color2")
        {
            key.gradientTextureRamp = ramp;
        }
        else
        {
            key.gradientRamp = ramp;
        }
    }

    public void SetMatcap(int matcap, float fTime = 0)
    {
        GetKeyframe(fTime).matcap = matcap;
    }

    public void SetMetallic(float value, float fTime = 0)
    {
        GetKeyframe(fTime).metallic = value;
    }

    public void SetSmoothness(float value, float fTime = 0)
    {
        GetKeyframe(fTime).smoothness = value;
    }

    public void SetNormalStrength(float value, float fTime = 0)
    {
        GetKeyframe(fTime).normalStrength = value;
    }

    public void SetOutlineWidth(float value, float fTime = 0)
    {
        GetKeyframe(fTime).outlineWidth = value;
    }

    public void SetTextureScale(float x, float y, float fTime = 0)
    {
        DataKeyframe key = GetKeyframe(fTime);
        key.textureScaleX = x;
        key.textureScaleY = y;
    }

    public void SetTextureOffset(float x, float y, float fTime = 0)
    {
        DataKeyframe key = GetKeyframe(fTime);
        key.textureOffsetX = x;
        key.textureOffsetY = y;
    }

    #endregion

    #region Modifiers

    public void AddModifier(ModifierType type)
    {
        // A type already present is ignored. A new one gets its run written at once: three zeros
        // for a bend and an empty run, prefix 0, for the others.
        if (!modelBase.modifiers.Contains(type))
        {
            // Its run of parameters comes with it: a bend keeps its angle and its centre's x and y.
            modelBase.modifiers.Add(type);
            SetModifierParams(type, new List<float>(new float[type == ModifierType.MeshBend ? 3 : 0]), 0);
        }
    }

    public void RemoveModifier(ModifierType type)
    {
        // The list is rebuilt before Remove, because GetModifierParams walks modifiers and runs in
        // step; removing the type first would misalign every later run.
        List<float> rebuilt = new List<float>();
        foreach (ModifierType modifier in modelBase.modifiers)
        {
            if (modifier == type) continue;
            List<float> values = GetModifierParams(modifier, 0);
            rebuilt.Add(values.Count);
            rebuilt.AddRange(values);
        }
        modelBase.modifiers.Remove(type);
        modelBase.modifierParams = rebuilt;
    }

    /// <summary>
    /// The boolean (CSG) role among the modifiers, or ModifierType.None for a plain shape.
    /// </summary>
    public ModifierType GetCSGType()
    {
        // The first Add, Subtract or Intersect in list order wins.
        foreach (ModifierType type in modelBase.modifiers)
        {
            switch (type)
            {
                case ModifierType.Add:
                case ModifierType.Subtract:
                case ModifierType.Intersect:
                    return type;
            }
        }
        return ModifierType.None;
    }

    /// <summary>
    /// The parameters of a modifier are kept as a run of floats in modifierParams, a run per
    /// modifier in the order of modifiers, each prefixed by its length.
    /// </summary>
    public List<float> GetModifierParams(ModifierType type, float fTime)
    {
        // With modifiers [A, MeshBend] and params [0, 3, a, c, d], A's run is empty and index
        // moves to 1; MeshBend reads count 3 and gets [a, c, d]. If the runs stop early, the loop
        // breaks and an empty list is returned; Min trims a run whose prefix overstates what is
        // stored.
        int index = 0;
        foreach (ModifierType modifier in modelBase.modifiers)
        {
            if (index >= modelBase.modifierParams.Count)
            {
                break;
            }
            int count = (int)modelBase.modifierParams[index];
            if (modifier == type)
            {
                // GetRange returns a new list, so changing the result leaves the record alone
                // until SetModifierParams is called.
                return modelBase.modifierParams.GetRange(index + 1, Mathf.Min(count, modelBase.modifierParams.Count - index - 1));
            }
            index += count + 1;
        }
        return new List<float>();
    }

    public void SetModifierParams(ModifierType type, List<float> modifierParams, float fTime)
    {
        // Every run is rewritten in modifier order. The others are read from the old list, which
        // is only replaced at the end, so the reads stay aligned. A modifier with no stored run
        // gets a 0 prefix.
        List<float> rebuilt = new List<float>();
        foreach (ModifierType modifier in modelBase.modifiers)
        {
            List<float> values = modifier == type ? modifierParams : GetModifierParams(modifier, fTime);
            rebuilt.Add(values.Count);
            rebuilt.AddRange(values);
        }
        modelBase.modifierParams = rebuilt;
    }

    public bool IsLocked()
    {
        return modelBase.locked;
    }

    public bool IsUsingCGAL()
    {
        // Counts as using CGAL when AppliedCSG is among the modifiers.
        return modelBase.modifiers.Contains(ModifierType.AppliedCSG);
    }

    /// <summary>Adds the IDs of the shapes a boolean made this one from.</summary>
    public void GetCreatingShapes(ref List<int> shapeIDs)
    {
        // Passed by ref so a null list can be created for the caller. IDs are appended without
        // clearing, so repeated calls build up duplicates.
        if (shapeIDs == null)
        {
            shapeIDs = new List<int>();
        }
        if (modelBase.createdByShapes != null)
        {
            shapeIDs.AddRange(modelBase.createdByShapes);
        }
    }

    #endregion
}
