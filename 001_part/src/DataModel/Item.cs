/*
 * One placed item: its type, position, an int value, a data byte and its game kit atoms.
 */
using System;
using System.Collections.Generic;

namespace DataModel
{
    public partial class Item
    {
        public ItemType itemType;
        public SerializableVector3 itemPosition;
        public int itemValue;
        public byte itemData;
        public List<DataModelGameKitAtom> itemAtoms = new List<DataModelGameKitAtom>();
    }
}
