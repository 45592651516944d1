/*
 * A tag: its text, a user id and a language code.
 */
using System;
using System.Collections.Generic;

namespace DataModel
{
    public partial class DataModelTag
    {
        public string text;
        public int userID;
        public string languageCode;
    }
}
