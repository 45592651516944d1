using System.IO;
using System.Linq;
using DataModel;
using UnityEngine;
using Xunit;

namespace Program.Tests
{
    /// <summary>
    /// Design management in the editor and the gallery: undo and redo of an edit, the local designs
    /// that DesignManager claims after login, and a doodle kept in its design.
    /// </summary>
    public class DesignsTests
    {
        [Fact]
        public void UndoRemovesAnAddedShapeAndRedoBringsItBack()
        {
            Engine.Reset();
            EditorTests.NewDataRoot();
            using (var server = new GameServer.Server().Start())
            {
                ShapeManager editor = EditorTests.OpenEditor(server.Address);
                editor.LoadDesign(null, null, null, EnuDesignType.Shaper, true, false);
                editor.AddShape("", "cube", new Vector3(10, 0, 0));
                editor.AddShape("", "cube", new Vector3(-10, 0, 0));
                for (int i = 0; i < 30; i++) Engine.Step(0.02f);

                editor.Undo();
                for (int i = 0; i < 30; i++) Engine.Step(0.02f);
                ViewShape kept = editor.shapeCanvas.shapesDict.Values.Single().GetComponent<ViewShape>();
                Assert.Equal(new Vector3(10, 0, 0), kept.transform.localPosition);

                editor.Redo();
                for (int i = 0; i < 30; i++) Engine.Step(0.02f);
                Assert.Equal(new[] { new Vector3(10, 0, 0), new Vector3(-10, 0, 0) },
                    editor.shapeCanvas.shapesDict.Values.Select(g => g.transform.localPosition).OrderByDescending(p => p.x));
            }
        }

        static DesignInfo SavedDesign(string uid, int author)
        {
            var design = new DesignInfo { globalUID = uid, title = uid, authorID = author, designType = EnuDesignType.Shaper };
            design.shapeList.Add(DataModelShape.CreateShape("cube", "", Vector3.zero, Vector3.one));
            design.SaveMetadata(false);
            return design;
        }

        [Fact]
        public void LocalDesignsWithoutAnAuthorAreClaimedByTheLoggedInUser()
        {
            Engine.Reset();
            EditorTests.NewDataRoot();
            using (var server = new GameServer.Server().Start())
            {
                EditorTests.OpenEditor(server.Address);
                SocialManager.Instance.m_nUserID = 7;
                SocialManager.Instance.m_sUsername = "maker";
                SavedDesign("anonymous", 0);
                SavedDesign("mine", 7);
                SavedDesign("someone-else", 99);

                DesignManager designs = DesignManager.Instance;
                designs.StartCoroutine(designs.LoadLocalDesigns());
                for (int i = 0; i < 5; i++) Engine.Step(0.02f);

                Assert.Equal(new[] { "anonymous", "mine" }, designs.ownedDesigns.Keys.OrderBy(k => k));
                Assert.Equal("maker", designs.GetDesign("anonymous").authorName);
                Assert.Null(designs.GetDesign("someone-else"));
                // The claim is saved: the file now names the user.
                var reread = new DesignInfo();
                Assert.True(reread.Deserialize(File.ReadAllBytes(MakerAssets.PATH_DESIGNS + "anonymous.psv")));
                Assert.Equal(7, reread.authorID);
                Assert.False(MakerAssets.Instance.isLoadingLocalDesigns);
            }
        }

        [Fact]
        public void DoodleKeptInADesignReadsBackAsTheSameCurves()
        {
            var curve = new FSA.Curve3();
            curve.Points = new System.Collections.Generic.List<Vector3> { new Vector3(0, 0, 0), new Vector3(1, 2, 3) };
            curve.Normals = new System.Collections.Generic.List<Vector3> { Vector3.up, Vector3.forward };
            curve.Sizes = new System.Collections.Generic.List<float> { 0.5f, 0.75f };
            curve.isLoop = true;
            var doodle = new Doodle { scene = "dino" };
            doodle.curves.Add(curve);
            var design = new DesignInfo { globalUID = "doodle-1", designType = EnuDesignType.Doodler, doodleData = doodle.ToDataModelDoodle() };

            var read = new DesignInfo();
            Assert.True(read.Deserialize(design.Serialize()));
            var back = new Doodle(read.doodleData);

            Assert.Equal("dino", back.scene);
            FSA.Curve3 readCurve = back.curves.Single();
            Assert.Equal(curve.Points, readCurve.Points);
            Assert.Equal(curve.Normals, readCurve.Normals);
            Assert.Equal(curve.Sizes, readCurve.Sizes);
            Assert.True(readCurve.isLoop);
        }
    }
}
