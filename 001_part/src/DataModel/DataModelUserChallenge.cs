/*
 * One user's record for a challenge: the design used, a status string, an optional assessment, a
 * sync flag, creation and update times, and scores.
 */
using System;
using System.Collections.Generic;

namespace DataModel
{
    public partial class DataModelUserChallenge
    {
        public int userId;
        public int challengeId;
        public string designUID;
        public string status;
        public DataModelAssessment assessment;
        public bool isSynced;
        public DateTime createdAt;
        public DateTime updatedAt;
        public int score;
        public int score2;
        public int score3;
        public int bestScore;
    }
}
