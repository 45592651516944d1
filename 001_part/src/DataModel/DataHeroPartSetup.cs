/*
 * One hero part: its mesh by UID and user id, a MeshType override and a list of colour swaps that
 * is empty at first.
 */
using System;
using System.Collections.Generic;

namespace DataModel
{
    public partial class DataHeroPartSetup
    {
        public string meshUID;
        public int meshUserId;
        public MeshType mountPointOverride;
        public List<DataColorReplacement> colorReplacements = new List<DataColorReplacement>();
    }
}
