/*
 * A vector of two floats, x and y, in storable form.
 */
using System;
using System.Collections.Generic;

namespace DataModel
{
    public partial class SerializableVector2
    {
        public float x;
        public float y;
    }
}
