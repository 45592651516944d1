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
        [Fact(Skip = "waits on two mends: HeroEditor.4.cs:694 (no hero slot selected) and UndoRedoType.createShape = Add (the action ShapeManager.AddShape records)")]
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
    
        static Doodle TwoCurves()
        {
            var doodle = new Doodle { scene = "DoodlerPlaque" };
            for (int c = 0; c < 2; c++)
            {
                var curve = new FSA.Curve3();
                for (int i = 0; i < 4 + c * 3; i++) curve.AddPoint(new Vector3(i * 10, c * 20, 0), Vector3.back, 1f);
                doodle.curves.Add(curve);
            }
            return doodle;
        }

        [Fact]
        public void DoodlerDesignLoadsItsCurvesAsTubesAndExportsThemAsObj()
        {
            Engine.Reset();
            string root = EditorTests.NewDataRoot();
            using (var server = new GameServer.Server().Start())
            {
                ShapeManager editor = EditorTests.OpenEditor(server.Address);
                // The editor scene's doodler: its painter, with the curve and model parents it finds
                // when it starts, and DoodlerIO pointing at it.
                var painterObject = new GameObject("Painter");
                painterObject.SetActive(false);
                new GameObject("Curves").transform.SetParent(painterObject.transform);
                new GameObject("MainObject").transform.SetParent(painterObject.transform);
                var painter = painterObject.AddComponent<PaintCurveMeshComponent>();
                painter.material = new Material(Shader.Find("Standard")) { name = "Tube" };
                ReferenceManagerEditor.Instance.doodlerPainter = painter;
                GameObject doodler = ReferenceManagerEditor.Instance.doodlerObject;
                doodler.AddComponent<DoodlerIO>().painter = painter;
                doodler.SetActive(true);
                painterObject.SetActive(true);
                Engine.Step(0.02f);

                Doodle drawn = TwoCurves();
                var design = new DesignInfo { globalUID = "doodle-2", designType = EnuDesignType.Doodler, doodleData = drawn.ToDataModelDoodle() };
                editor.LoadDesign(design, null, null, EnuDesignType.Doodler, false, false);
                for (int i = 0; i < 10; i++) Engine.Step(0.02f);

                MeshFilter[] tubes = painter.transform.Find("Curves").GetComponentsInChildren<MeshFilter>();
                Assert.Equal(2, tubes.Length);
                Assert.All(tubes, t => Assert.True(t.sharedMesh.vertexCount > 0));
                // The recipe that the design keeps reads back as the drawn curves.
                string recipe = DoodlerIO.Instance.GetDoodlerRecipe();
                Assert.True(DoodlerIO.Instance.LoadDoodler(recipe));
                Engine.Step(0.02f);
                Assert.Equal(drawn.curves.Select(c => c.Points), DoodlerIO.Instance.GetDoodlerDataModel().curves.Select(c => c.points.Select(p => new Vector3(p.x, p.y, p.z)).ToList()));

                string cwd = Directory.GetCurrentDirectory();
                try
                {
                    Directory.SetCurrentDirectory(root);
                    DoodlerIO.Instance.SaveGeometry("doodle");
                }
                finally { Directory.SetCurrentDirectory(cwd); }
                EditorTests.AssertFacesStayInTheirGroups(File.ReadAllLines(Path.Combine(root, "ExportedObj", "doodle.obj")), 2);
                Assert.Equal(Vector3.zero, painter.transform.localEulerAngles);
            }
        }
}
}
