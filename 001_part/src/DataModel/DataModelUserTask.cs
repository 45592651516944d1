/*
 * One user's progress on a task, with done and sync flags and an update time.
 */
using System;
using System.Collections.Generic;

namespace DataModel
{
    public partial class DataModelUserTask
    {
        public int taskId;
        public int userId;
        public int progress;
        public bool done;
        public bool isSynced;
        public DateTime updatedAt;
    }
}
