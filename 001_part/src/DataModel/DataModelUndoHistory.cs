/*
 * One undo history entry: its action type and time, per-shape state buffers, the camera's position
 * and direction, a resize flag, a precision type, related shape ids and a user name.
 */
using System;
using System.Collections.Generic;

namespace DataModel
{
    public partial class DataModelUndoHistory
    {
        public UndoRedoType actionType;
        public DateTime modificationDate;
        public string parentUID;
        public List<DataModelUndoRedoState> serializedShapes = new List<DataModelUndoRedoState>();
        public SerializableVector3 cameraPos;
        public SerializableVector3 cameraDir;
        public bool resizeMode;
        public PrecisionType precisionType;
        public List<int> relatedShapeIDs = new List<int>();
        public string username;
    }
}
