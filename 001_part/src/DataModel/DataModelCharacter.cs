/*
 * A character pose stored as two arrays, one of bone positions and one of bone rotations.
 */
using System;
using System.Collections.Generic;

namespace DataModel
{
    public partial class DataModelCharacter
    {
        public SerializableVector3[] bonePositions;
        public SerializableVector3[] boneRotations;
    }
}
