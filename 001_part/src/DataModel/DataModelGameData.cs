/*
 * Game data held as a list of items, empty when first made.
 */
using System;
using System.Collections.Generic;

namespace DataModel
{
    public partial class DataModelGameData
    {
        public List<Item> items = new List<Item>();
    }
}
