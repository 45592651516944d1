/*
 * A matrix stored as a flat float array.
 */
using System;
using System.Collections.Generic;

namespace DataModel
{
    public partial class SerializableMatrix
    {
        public float[] m;
    }
}
