/*
 * A challenge's curriculum entry: a short name, a description and a parent curriculum id.
 */
using System;
using System.Collections.Generic;

namespace DataModel
{
    public partial class ChallengeCurriculumInfo
    {
        public string shortName;
        public string description;
        public int parentCurriculumId;
    }
}
