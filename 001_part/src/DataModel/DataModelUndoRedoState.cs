/*
 * A shape id paired with that shape's state as a raw byte buffer.
 */
using System;
using System.Collections.Generic;

namespace DataModel
{
    public partial class DataModelUndoRedoState
    {
        public int shapeID;
        public byte[] bufferDataModelShape;
    }
}
