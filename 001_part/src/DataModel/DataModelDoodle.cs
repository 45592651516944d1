/*
 * A doodle: a scene string and an array of 3D curves.
 */
using System;
using System.Collections.Generic;

namespace DataModel
{
    public partial class DataModelDoodle
    {
        public string scene;
        public DataModelCurve3[] curves;
    }
}
