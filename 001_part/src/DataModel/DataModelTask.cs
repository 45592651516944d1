/*
 * A task as stored: its id and display texts, points, an int value and a string value, flags for
 * cumulative and onboarding, a parent id and an icon type.
 */
using System;
using System.Collections.Generic;

namespace DataModel
{
    public partial class DataModelTask
    {
        public int id;
        public string title;
        public string objective;
        public int points;
        public int iValue;
        public string sValue;
        public bool cumulative;
        public int parentId;
        public string iconType;
        public bool onboarding;
    }
}
