/*
 * A named list of colours, empty when created.
 */
using System;
using System.Collections.Generic;

namespace DataModel
{
    public partial class DataModelSwatch
    {
        public string name;
        public List<SerializableColor> colors = new List<SerializableColor>();
    }
}
