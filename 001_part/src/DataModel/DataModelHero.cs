/*
 * A hero's look: skin and hair colours, its parts, and an animation name with a frame position.
 */
using System;
using System.Collections.Generic;

namespace DataModel
{
    public partial class DataModelHero
    {
        public SerializableColor skinColor;
        public SerializableColor hairColor;
        public List<DataHeroPartSetup> parts = new List<DataHeroPartSetup>();
        public string animationName;
        public float animationFrame;
    }
}
