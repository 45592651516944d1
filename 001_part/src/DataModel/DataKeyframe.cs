/*
 * A shape's state at one time: transform values, snap values, colours and material and texture
 * settings, all kept as plain numbers and serializable colours and matrices so the data model can
 * store them.
 */
using System;
using System.Collections.Generic;

namespace DataModel
{
    public partial class DataKeyframe
    {
        public float time;
        public float positionX;
        public float positionY;
        public float positionZ;
        public float rotation;
        public float snapRotationX;
        public float snapRotationY;
        public float snapRotationZ;
        public float snapOffsetZ;
        /// <summary>
        /// Scale defaults to 1, the identity, while position, rotation and shear default to 0, so a
        /// keyframe made without setting these values is an unchanged transform.
        /// </summary>
        public float scaleX = 1f;
        public float scaleY = 1f;
        public float scaleZ = 1f;
        public float shearX;
        public float shearY;
        public SerializableMatrix extraMatrix;
        /// <summary>
        /// Outline width also defaults to 1 rather than 0.
        /// </summary>
        public float outlineWidth = 1f;
        public SerializableColor colorPrimary;
        public SerializableColor colorSecondary;
        public SerializableColor colorOutline;
        public SerializableColor colorRim;
        public SerializableColor colorOutline2;
        public SerializableColor colorGradient;
        public SerializableColor colorTextureGradient;
        public float gradientRamp;
        public float gradientTextureRamp;
        public int matcap;
        public float metallic;
        public float smoothness;
        public float normalStrength;
        public float textureOffsetX;
        public float textureOffsetY;
        /// <summary>
        /// Texture scale defaults to 1 like the shape scale, and texture offset to 0.
        /// </summary>
        public float textureScaleX = 1f;
        public float textureScaleY = 1f;
    }
}
