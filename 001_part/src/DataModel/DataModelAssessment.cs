/*
 * One user's assessment result for a challenge: a curriculum name, a result index and feedback
 * text.
 */
using System;
using System.Collections.Generic;

namespace DataModel
{
    public partial class DataModelAssessment
    {
        public int UserId;
        public int ChallengeId;
        public string CurriculumName;
        public int ResultIndex;
        public string Feedback;
    }
}
