/*
 * A challenge record: its id and display texts, its classification numbers, its curriculum
 * entries, the UID of the design it uses, its author, language and points, and a raw byte payload.
 */
using System;
using System.Collections.Generic;

namespace DataModel
{
    public partial class DataModelChallenge
    {
        public int id;
        public string title;
        public string subtitle;
        public string description;
        public int module;
        public int type;
        public int curriculumLevel;
        /// <summary>
        /// Starts as an empty list, so a challenge with no entries has zero items rather than null.
        /// </summary>
        public List<ChallengeCurriculumInfo> curriculumInfo = new List<ChallengeCurriculumInfo>();
        public string designUID;
        public int authorId;
        public string authorName;
        public string languageCode;
        public int points;
        public byte[] data;
    }
}
