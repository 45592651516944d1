/*
 * One ghost frame: a points vector, a directions vector, a time and a jump flag.
 */
using System;
using System.Collections.Generic;

namespace DataModel
{
    public partial class DataModelGhostFrame
    {
        public SerializableVector3 points;
        public SerializableVector3 directions;
        public float time;
        public bool jump;
    }
}
