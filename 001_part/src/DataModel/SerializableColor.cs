/*
 * A colour as four float channels: red, green, blue and alpha.
 */
using System;
using System.Collections.Generic;

namespace DataModel
{
    public partial class SerializableColor
    {
        public float r;
        public float g;
        public float b;
        public float a;
    }
}
