/*
 * One shape of a design as stored: the mesh and texture it uses and its group membership, its
 * keyframes, its modifiers with their float parameters, its boolean links to other shapes by id,
 * its text settings, flip, snap and join flags, its gear and tooth dimensions, and gradient
 * settings for the base colour and for the texture.
 */
using System;
using System.Collections.Generic;

namespace DataModel
{
    public partial class DataModelShapeBase
    {
        public int shapeID;
        public string meshUID;
        public string textureUID;
        public string groupUID = "";
        public bool isGroupKing;
        public int groupCreatorID;
        public int parentShapeID;
        /// <summary>
        /// Starts as an empty list, like the other lists here, so a new shape holds zero keyframes
        /// rather than null.
        /// </summary>
        public List<DataKeyframe> keyframes = new List<DataKeyframe>();
        public List<ModifierType> modifiers = new List<ModifierType>();
        public List<float> modifierParams = new List<float>();
        public List<int> createdByShapes = new List<int>();
        public int booleanMaster;
        public int booleanStyleMaster;
        public bool wasMergedByBoolean;
        public bool isIgnoringBoolean;
        public SerializableMatrix booleanMatrix;
        public bool locked;
        public bool isText;
        public string text;
        public string fontName;
        public bool isFlipped;
        public bool isFlippedY;
        public bool isFlippedZ;
        public bool isSnapping;
        public bool isJoined;
        public bool hasPower;
        public float gearRadius;
        public float gearThickness;
        public int toothCount;
        public float toothLength;
        public float toothWidth;
        public float toothSkew;
        public float toothAngleOffset;
        public float toothValleyAngleOffset;
        public float toothValleySize;
        public float twistAngle;
        /// <summary>
        /// The base colour and the texture each have their own gradient type and orientation; both
        /// default to None and Horizontal, the zero values.
        /// </summary>
        public GradientType baseGradient;
        public GradientOrientation baseGradientOrientation;
        public GradientType textureGradient;
        public GradientOrientation textureGradientOrientation;
    }
}
