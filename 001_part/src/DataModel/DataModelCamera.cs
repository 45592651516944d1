/*
 * A camera's stored position, its rotation as a vector and its field of view.
 */
using System;
using System.Collections.Generic;

namespace DataModel
{
    public partial class DataModelCamera
    {
        public SerializableVector3 position;
        public SerializableVector3 rotation;
        public float fov;
    }
}
