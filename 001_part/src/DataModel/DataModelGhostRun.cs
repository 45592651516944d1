/*
 * A ghost run for one challenge, held as a list of frames in order.
 */
using System;
using System.Collections.Generic;

namespace DataModel
{
    public partial class DataModelGhostRun
    {
        public int challengeId;
        public List<DataModelGhostFrame> ghostFrames = new List<DataModelGhostFrame>();
    }
}
