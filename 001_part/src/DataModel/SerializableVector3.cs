/*
 * A vector of three floats, x, y and z, in storable form.
 */
using System;
using System.Collections.Generic;

namespace DataModel
{
    public partial class SerializableVector3
    {
        public float x;
        public float y;
        public float z;
    }
}
