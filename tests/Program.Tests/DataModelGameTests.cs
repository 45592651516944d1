/*
 * Round-trips the game's save records through bytes: a record is built with known fields, written
 * out, read into a fresh instance, and its fields are compared. The design test also nests one
 * serialized shape inside an undo step, and the user challenge test checks that malformed bytes
 * are refused without touching the record. The mesh test goes through files instead: it points the
 * static Application.dataRoot and MakerAssets.PATH_MESHES at a new temporary folder, saves there,
 * then loads the metadata and the geometry in two separate steps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DataModel;
using UnityEngine;
using Xunit;

namespace Program.Tests
{
    /// <summary>
    /// The game's own save formats: each record saved to bytes by its first-commit Serialize (or
    /// Save) and read back by its Deserialize (or the MakerAssets load path).
    /// </summary>
    public class DataModelGameTests
    {
        [Fact]
        public void DesignWithShapesCameraAndUndoHistoryReadsBackEqual()
        {
            var design = new DesignInfo();
            design.globalUID = "d-1";
            design.title = "Castle";
            design.authorID = 12;
            design.designType = EnuDesignType.Shaper;
            design.modificationDate = new DateTime(2024, 1, 2, 3, 4, 5, DateTimeKind.Utc);
            design.cameraPosition = new Vector3(1, 2, 3);
            design.cameraRotation = new Vector3(10, 20, 0);
            design.cameraFOV = 45;
            design.tagDatas.Add(new DataModelTag { text = "tower", userID = 12, languageCode = "en" });
            // The shape is made from a mesh name, an empty second argument, a position and a
            // scale; the checks below read them back through GetPosition(0), GetScale(0) and
            // keyframes[0].
            DataModelShape cube = DataModelShape.CreateShape("cube", "", new Vector3(5, 0, 0), new Vector3(2, 2, 2));
            cube.SetColor(Color.red, "_Color");
            // The Subtract modifier is what GetCSGType is expected to return after the read.
            cube.AddModifier(ModifierType.Subtract);
            DataModelShape cone = DataModelShape.CreateShape("cone", "", Vector3.zero, Vector3.one);
            design.shapeList.Add(cube);
            design.shapeList.Add(cone);
            var step = new DataModelUndoHistory { actionType = UndoRedoType.Move, username = "maker", cameraPos = new SerializableVector3(0, 0, -5) };
            // The undo state carries the cube's own DoSerialize bytes under its shapeID, so a
            // whole shape record is nested inside the design's bytes and must survive both layers.
            step.serializedShapes.Add(new DataModelUndoRedoState { shapeID = cube.modelBase.shapeID, bufferDataModelShape = cube.DoSerialize() });
            design.undoList.Add(step);

            var read = new DesignInfo();
            // Deserialize reports success as a bool, so a read that stopped partway would fail
            // here before any field check.
            Assert.True(read.Deserialize(design.Serialize()));

            Assert.Equal("d-1", read.globalUID);
            Assert.Equal("Castle", read.title);
            Assert.Equal(12, read.authorID);
            Assert.Equal(design.modificationDate, read.modificationDate);
            Assert.Equal(new Vector3(1, 2, 3), read.cameraPosition);
            Assert.Equal(45f, read.cameraFOV);
            Assert.Equal("tower", Assert.Single(read.tagDatas).text);
            Assert.Equal(2, read.shapeList.Count);
            // meshUIDList is never filled on the source design; the read-back design is expected
            // to list the shapes' mesh names in shapeList order, cube then cone.
            Assert.Equal(new[] { "cube", "cone" }, read.meshUIDList);
            DataModelShape readCube = read.shapeList[0];
            Assert.Equal(cube.modelBase.shapeID, readCube.modelBase.shapeID);
            Assert.Equal(new Vector3(5, 0, 0), readCube.GetPosition(0));
            Assert.Equal(new Vector3(2, 2, 2), readCube.GetScale(0));
            Assert.Equal(ModifierType.Subtract, readCube.GetCSGType());
            // The colour is compared as Color32 because it comes back through a serializable form;
            // red becomes (255, 0, 0, 255) on both sides.
            Assert.Equal((Color32)Color.red, DataModelShape.SerializableColorToColor32(readCube.modelBase.keyframes[0].colorPrimary));
            DataModelUndoHistory readStep = Assert.Single(read.undoList);
            Assert.Equal(UndoRedoType.Move, readStep.actionType);
            // hasReplayData is never set on the source; it is expected true on a design read back
            // with one undo step.
            Assert.True(read.hasReplayData);

            // The undo step's shape buffer is itself a shape that reads back.
            var replayed = new DataModelShape();
            // The nested buffer is decoded by a plain DataModelShape, showing it is a complete
            // shape record and not a fragment of the design.
            replayed.DoDeserialize(readStep.serializedShapes[0].bufferDataModelShape);
            Assert.Equal("cube", replayed.modelBase.meshUID);
            Assert.Equal(new Vector3(5, 0, 0), replayed.GetPosition(0));
        }

        [Fact]
        public void UserInfoReadsBackEqual()
        {
            var user = new UserInfo
            {
                hasCreatedFirstDesign = true,
                hasMadeMaze = true,
                seenUserChallenges = true,
                secret = "c2VjcmV0",
                curriculum = 4,
                realname = "Ada",
                onboardingStep = 7,
                unlockCode = 1234,
                classCode = 56,
                memberLevel = 1,
                finishedOnboardingTasks = true,
            };

            var read = new UserInfo();
            // The return value of this Deserialize is not checked; only the fields below are.
            read.Deserialize(user.Serialize());

            Assert.True(read.hasCreatedFirstDesign);
            // hasUsedFinishProcess is left unset on the source, so the read must keep its false
            // default and not pick up a neighbouring flag.
            Assert.False(read.hasUsedFinishProcess);
            Assert.True(read.hasMadeMaze);
            Assert.True(read.seenUserChallenges);
            Assert.Equal("c2VjcmV0", read.secret);
            Assert.Equal(4, read.curriculum);
            Assert.Equal("Ada", read.realname);
            Assert.Equal(7, read.onboardingStep);
            Assert.Equal(1234, read.unlockCode);
            Assert.Equal(56, read.classCode);
            Assert.Equal(1, read.memberLevel);
            Assert.True(read.finishedOnboardingTasks);
        }

        [Fact]
        public void UserChallengeReadsBackEqualAndRefusesBadBytes()
        {
            var challenge = new UserChallenge
            {
                userId = 3,
                challengeId = 1011023,
                designUID = "d-9",
                status = "waiting",
                isSynced = true,
                score = 80,
                bestScore = 95,
                updatedAt = new DateTime(2024, 3, 4, 5, 6, 7, DateTimeKind.Utc),
                assessment = new DataModelAssessment { ChallengeId = 1011023, ResultIndex = 2, Feedback = "Well done", CurriculumName = "Shapes" },
            };

            var read = new UserChallenge();
            // The challenge id 1011023 needs more than one byte in most encodings, so this read
            // goes past small values.
            Assert.True(read.Deserialize(challenge.Serialize()));

            Assert.Equal(3, read.userId);
            Assert.Equal(1011023, read.challengeId);
            Assert.Equal("d-9", read.designUID);
            Assert.Equal("waiting", read.status);
            Assert.True(read.isSynced);
            Assert.Equal(80, read.score);
            Assert.Equal(95, read.bestScore);
            Assert.Equal(challenge.updatedAt, read.updatedAt);
            // DateTime equality compares ticks only and ignores Kind, so the UTC kind needs its
            // own check to show it survived the read.
            Assert.Equal(DateTimeKind.Utc, read.updatedAt.Kind);
            Assert.Equal(2, read.assessment.ResultIndex);
            Assert.Equal("Well done", read.assessment.Feedback);

            var untouched = new UserChallenge { challengeId = 5 };
            // A read of malformed bytes must return false and leave the existing fields alone:
            // challengeId stays 5 and is not reset or partly overwritten.
            Assert.False(untouched.Deserialize(new byte[] { 0x0A, 0xFF, 0x01 }));
            Assert.Equal(5, untouched.challengeId);
        }

        [Fact]
        public void GhostRunReadsBackEqual()
        {
            var frames = new List<DataModelGhostFrame>
            {
                new DataModelGhostFrame { points = new SerializableVector3(0, 1, 0), directions = new SerializableVector3(1, 0, 0), time = 0.5f },
                new DataModelGhostFrame { points = new SerializableVector3(2, 1, 0), directions = new SerializableVector3(0, 0, 1), time = 1.25f, jump = true },
            };
            // The run is built from its frames and the challenge id 77, which comes back as
            // challengeId.
            var run = new GhostRun(frames, 77);

            var read = new GhostRun();
            Assert.True(read.Deserialize(run.Serialize()));

            Assert.Equal(77, read.challengeId);
            Assert.Equal(2, read.ghostFrames.Count);
            Assert.Equal(2f, read.ghostFrames[1].points.x);
            Assert.Equal(1.25f, read.ghostFrames[1].time);
            Assert.True(read.ghostFrames[1].jump);
            // The first frame never sets jump, so false here shows the flag is kept per frame and
            // not carried over from the second.
            Assert.False(read.ghostFrames[0].jump);
        }

        [Fact]
        public void MeshSavedToTheMeshesFolderLoadsBack()
        {
            // A fresh, uniquely named temp root keeps repeated runs from reading each other's
            // files; PATH_MESHES is then built from persistentDataPath, which the test expects to
            // sit under that root.
            Application.dataRoot = Path.Combine(Path.GetTempPath(), "datamodel-tests-" + Guid.NewGuid().ToString("N"));
            MakerAssets.PATH_MESHES = Application.persistentDataPath + "/Meshes/";
            Directory.CreateDirectory(MakerAssets.PATH_MESHES);

            var mesh = new DataModelMesh
            {
                uniqueID = "mesh-1",
                meshName = "Star",
                meshType = MeshType.Shape,
                ownerID = 9,
                cost = 3,
                unlocked = true,
                vertices = new[] { new Vector3(0, 0, 0), new Vector3(1, 0, 0), new Vector3(0, 1, 0) },
                triangles = new[] { 0, 1, 2 },
                uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 1) },
            };
            mesh.tagDatas.Add(new DataModelTag { text = "star" });
            // Save writes the files that the loads below read, named from uniqueID, such as
            // mesh-1.mshmeta.
            mesh.Save(true, true, false, true);

            // As MakerAssets.LoadLocalMeshes does: the metadata first, the geometry on demand.
            var loaded = new DataModelMesh();
            loaded.DoDeserializeMetadata(File.ReadAllBytes(MakerAssets.PATH_MESHES + "mesh-1.mshmeta"));
            Assert.Equal("Star", loaded.meshName);
            Assert.Equal(MeshType.Shape, loaded.meshType);
            Assert.Equal(9, loaded.ownerID);
            // isOnServer is not set on the source mesh, but it is expected true after the metadata
            // load.
            Assert.True(loaded.isOnServer);
            Assert.True(loaded.ContainsTag("star"));
            // After the metadata load alone, the geometry is not yet loaded.
            Assert.False(loaded.isBaseDataLoaded);

            // GetBaseData loads the vertices, triangles and uv on demand and returns true once
            // they are read.
            Assert.True(loaded.GetBaseData());
            Assert.Equal(mesh.vertices, loaded.vertices);
            Assert.Equal(mesh.triangles, loaded.triangles);
            Assert.Equal(mesh.uv, loaded.uv);

            // DeleteCache removes the .msh geometry file; the .mshmeta file is not checked
            // afterwards.
            loaded.DeleteCache();
            Assert.False(File.Exists(MakerAssets.PATH_MESHES + "mesh-1.msh"));
        }
    }
}
