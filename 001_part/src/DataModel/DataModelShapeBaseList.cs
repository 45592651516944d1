/*
 * A design's shape list, its undo history entries and a byte array named compressedUndoHistory.
 */
using System;
using System.Collections.Generic;

namespace DataModel
{
    public partial class DataModelShapeBaseList
    {
        public List<DataModelShapeBase> serializedShapes = new List<DataModelShapeBase>();
        public List<DataModelUndoHistory> undoHistory = new List<DataModelUndoHistory>();
        public byte[] compressedUndoHistory;
    }
}
