/*
 * Wraps a list of undo history entries, empty when created.
 */
using System;
using System.Collections.Generic;

namespace DataModel
{
    public partial class DataModelUndoHistoryList
    {
        public List<DataModelUndoHistory> undoHistory = new List<DataModelUndoHistory>();
    }
}
