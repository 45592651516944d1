/*
 * Tests that write data model objects to bytes with DataModelSerializer, read them back into fresh
 * instances and compare fields. Save and Load each build their own serializer, so every round trip
 * goes through two separate instances. Load creates an empty T with its parameterless constructor
 * and passes typeof(T), so the reader fills that object rather than making one. The last test
 * feeds hand-written bytes to check that an enum value with no matching member makes reading
 * throw.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DataModel;
using Xunit;

namespace Program.Tests
{
    /// <summary>
    /// Round trips through the first commit's DataModelSerializer (its type list and key switches)
    /// with the data model types that the game saves.
    /// </summary>
    public class DataModelTests
    {
        private static byte[] Save(object value)
        {
            var model = new DataModelSerializer();
            var stream = new MemoryStream();
            model.Serialize(stream, value);
            // ToArray copies every byte written, whatever the stream's position, so the stream
            // needs no rewind before this.
            return stream.ToArray();
        }

        private static T Load<T>(byte[] bytes) where T : new()
        {
            var model = new DataModelSerializer();
            T result = new T();
            // A MemoryStream built over the array starts at position 0, so reading begins at the
            // first written byte.
            model.Deserialize(new MemoryStream(bytes), result, typeof(T));
            return result;
        }

        [Fact]
        public void HeroWithPartsAndColourReplacementsRoundTrips()
        {
            var hero = new DataModelHero { skinColor = new SerializableColor(0.9f, 0.7f, 0.6f, 1), animationName = "wave", animationFrame = 12 };
            var part = new DataHeroPartSetup { meshUID = "hat-1", meshUserId = 5, mountPointOverride = MeshType.HAIR_BACK };
            part.colorReplacements.Add(new DataColorReplacement { colorToReplace = new SerializableColor(1, 0, 0, 1), targetColor = new SerializableColor(0, 0, 1, 1) });
            hero.parts.Add(part);

            DataModelHero read = Load<DataModelHero>(Save(hero));

            Assert.Equal("wave", read.animationName);
            Assert.Equal(12f, read.animationFrame);
            // Assert.Single fails unless the list read back has exactly one entry, which also
            // checks that the nested part list survived.
            DataHeroPartSetup readPart = Assert.Single(read.parts);
            Assert.Equal("hat-1", readPart.meshUID);
            Assert.Equal(MeshType.HAIR_BACK, readPart.mountPointOverride);
            // The target colour was (0, 0, 1, 1), so a blue of 1 shows that the replacement nested
            // inside the part came back.
            Assert.Equal(1f, readPart.colorReplacements[0].targetColor.b);
        }

        [Fact]
        public void DoodleCurvesKeepTheirArrays()
        {
            var doodle = new DataModelDoodle { scene = "park" };
            doodle.curves = new[]
            {
                new DataModelCurve3 { points = new[] { new SerializableVector3(0, 0, 0), new SerializableVector3(1, 2, 3) }, normals = new[] { new SerializableVector3(0, 0, 1), new SerializableVector3(0, 1, 0) }, sizes = new[] { 0.5f, 2f }, tension = 0.3f, isLoop = true, lengthSamples = 8 },
            };

            DataModelDoodle read = Load<DataModelDoodle>(Save(doodle));

            DataModelCurve3 curve = Assert.Single(read.curves);
            Assert.Equal(2, curve.points.Length);
            Assert.Equal(2f, curve.points[1].y);
            // xUnit compares the two arrays element by element, so both the length and each size
            // must match.
            Assert.Equal(new[] { 0.5f, 2f }, curve.sizes);
            Assert.True(curve.isLoop);
            Assert.Equal(8, curve.lengthSamples);
        }

        [Fact]
        public void UnknownEnumValueIsRejected()
        {
            // Field 1 of a DataModelGameKitAtom (its type) holding 99, which no member has.
            byte[] bytes = { 0x08, 99 };
            Assert.ThrowsAny<Exception>(() => Load<DataModelGameKitAtom>(bytes));
        }
    }
}
