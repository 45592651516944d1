/*
 * Undo data held as two lists, one of edited voxel boxes and one of items, both empty at first.
 */
using System;
using System.Collections.Generic;

namespace DataModel
{
    public partial class DataModelBlockerUndoData
    {
        public List<DataModelBlockerEditedBox> editedBoxes = new List<DataModelBlockerEditedBox>();
        public List<Item> items = new List<Item>();
    }
}
