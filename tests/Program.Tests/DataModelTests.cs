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
            return stream.ToArray();
        }

        private static T Load<T>(byte[] bytes) where T : new()
        {
            var model = new DataModelSerializer();
            T result = new T();
            model.Deserialize(new MemoryStream(bytes), result, typeof(T));
            return result;
        }

        [Fact]
        public void DesignWithShapesCameraHistoryAndGameDataRoundTrips()
        {
            var design = new DataModelDesign();
            design.globalUID = "design-1";
            design.title = "Rocket";
            design.authorID = 7;
            design.designType = 2;
            design.linkedId = -1;
            design.modificationDate = new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc);
            design.tagDatas.Add(new DataModelTag { text = "space", userID = 7, languageCode = "en" });
            design.colorWheels = new SerializableColor(0.5f, 0.25f, 1f, 1f);
            design.cameraData = new DataModelCamera { position = new SerializableVector3(1, 2, 3), rotation = new SerializableVector3(30, 0, 0), fov = 60 };
            design.data = new DataModelShapeBaseList();
            var shape = new DataModelShapeBase { shapeID = 3, meshUID = "cube", groupUID = "g1", isGroupKing = true };
            shape.keyframes.Add(new DataKeyframe { positionX = 1.5f, scaleZ = 4, colorPrimary = new SerializableColor(1, 0, 0, 1) });
            shape.modifiers.Add(ModifierType.Subtract);
            shape.createdByShapes.Add(1);
            design.data.serializedShapes.Add(shape);
            var step = new DataModelUndoHistory { actionType = UndoRedoType.Move, precisionType = PrecisionType.Exact, username = "maker", cameraPos = new SerializableVector3(0, 0, -10) };
            step.serializedShapes.Add(new DataModelUndoRedoState { shapeID = 3, bufferDataModelShape = new byte[] { 1, 2, 3 } });
            step.relatedShapeIDs.Add(3);
            design.data.undoHistory.Add(step);
            design.gameData = new DataModelGameData();
            var item = new Item { itemType = ItemType.DESIGN_QUIZ, itemPosition = new SerializableVector3(4, 5, 6), itemValue = 9, itemData = 200 };
            item.itemAtoms.Add(new DataModelGameKitAtom { type = DataModelGameKitDataType.Event, str = "onStart", v0 = new SerializableVector3(1, 1, 1) });
            design.gameData.items.Add(item);

            DataModelDesign read = Load<DataModelDesign>(Save(design));

            Assert.Equal("design-1", read.globalUID);
            Assert.Equal("Rocket", read.title);
            Assert.Equal(7, read.authorID);
            Assert.Equal(-1, read.linkedId);
            Assert.Equal(design.modificationDate, read.modificationDate);
            Assert.Equal("space", Assert.Single(read.tagDatas).text);
            Assert.Equal(0.25f, read.colorWheels.g);
            Assert.Equal(3f, read.cameraData.position.z);
            Assert.Equal(60f, read.cameraData.fov);
            DataModelShapeBase readShape = Assert.Single(read.data.serializedShapes);
            Assert.Equal(3, readShape.shapeID);
            Assert.Equal("cube", readShape.meshUID);
            Assert.True(readShape.isGroupKing);
            Assert.Equal(1.5f, readShape.keyframes[0].positionX);
            Assert.Equal(4f, readShape.keyframes[0].scaleZ);
            Assert.Equal(1f, readShape.keyframes[0].scaleX);
            Assert.Equal(1f, readShape.keyframes[0].colorPrimary.r);
            Assert.Equal(new[] { ModifierType.Subtract }, readShape.modifiers);
            DataModelUndoHistory readStep = Assert.Single(read.data.undoHistory);
            Assert.Equal(UndoRedoType.Move, readStep.actionType);
            Assert.Equal(PrecisionType.Exact, readStep.precisionType);
            Assert.Equal(new byte[] { 1, 2, 3 }, readStep.serializedShapes[0].bufferDataModelShape);
            Assert.Equal(new[] { 3 }, readStep.relatedShapeIDs);
            Item readItem = Assert.Single(read.gameData.items);
            Assert.Equal(ItemType.DESIGN_QUIZ, readItem.itemType);
            Assert.Equal((byte)200, readItem.itemData);
            Assert.Equal(DataModelGameKitDataType.Event, readItem.itemAtoms[0].type);
            Assert.Equal("onStart", readItem.itemAtoms[0].str);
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
            DataHeroPartSetup readPart = Assert.Single(read.parts);
            Assert.Equal("hat-1", readPart.meshUID);
            Assert.Equal(MeshType.HAIR_BACK, readPart.mountPointOverride);
            Assert.Equal(1f, readPart.colorReplacements[0].targetColor.b);
        }

        [Fact]
        public void NamesThatCallersReadBackAreTheOnesTheyExpect()
        {
            // The hero editor drops a four-letter prefix of a slot's name (ToString().Substring(4)),
            // and the server replies count a mesh as a hero part when its name contains "Hero".
            for (int slot = (int)MeshType.HAIR_BACK; slot <= (int)MeshType.COSMETIC_FRONT; slot++)
            {
                Assert.StartsWith("Hero", ((MeshType)slot).ToString());
            }
            Assert.Equal("hair", MeshType.Hair.ToString().Substring(4).ToLower());
            Assert.Equal(17, MeshType.COSMETIC_FRONT - MeshType.HAIR_BACK + 1);
            // The replay highlights the handle named "Precision" + action + "Handle".
            Assert.Equal("Scale", UndoRedoType.Scale.ToString());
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
