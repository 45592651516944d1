using System;
using System.IO;
using System.Linq;
using CGAL_Dotnet;
using DataModel;
using UnityEngine;
using Xunit;

namespace Program.Tests
{
    /// <summary>
    /// The editor's mesh jobs: STL export and import, the OFF text of the CGAL pipeline, the OBJ
    /// export, and the mesh records that MeshManager loads from the user's folder and shows.
    /// </summary>
    public class EditorTests
    {
        internal static string NewDataRoot()
        {
            Application.dataRoot = Path.Combine(Path.GetTempPath(), "editor-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Application.dataRoot);
            return Application.dataRoot;
        }

        static MeshFilter Triangle(string name, Vector3 position)
        {
            var go = new GameObject(name);
            go.transform.position = position;
            var filter = go.AddComponent<MeshFilter>();
            var mesh = new Mesh();
            mesh.vertices = new[] { new Vector3(0, 0, 0), new Vector3(1, 0, 0), new Vector3(0, 1, 0) };
            mesh.triangles = new[] { 0, 1, 2 };
            mesh.RecalculateNormals();
            filter.sharedMesh = mesh;
            return filter;
        }

        [Fact]
        public void BinaryStlWrittenThenReadBackKeepsTheWorldTriangles()
        {
            Engine.Reset();
            string path = Path.Combine(NewDataRoot(), "Export", "print.stl");
            MeshFilter filter = Triangle("part", new Vector3(10, 0, 0));

            Assert.True(STL.ExportBinary(new[] { filter }, path));
            Assert.Equal(84 + 50, new FileInfo(path).Length);

            Mesh read = STL.ImportMeshesFromData(File.ReadAllBytes(path)).Single();
            Vector3[] v = read.vertices;
            int[] t = read.triangles;
            Assert.Equal(new Vector3(10, 0, 0), v[t[0]]);
            Assert.Equal(new Vector3(11, 0, 0), v[t[1]]);
            Assert.Equal(new Vector3(10, 1, 0), v[t[2]]);
        }

        [Fact]
        public void AsciiStlSolidsBecomeMeshes()
        {
            string text = "solid cube\n facet normal 0 0 1\n  outer loop\n   vertex 0 0 0\n   vertex 2 0 0\n   vertex 0 2 0\n  endloop\n endfacet\nendsolid cube\n"
                + "solid wedge\n facet normal 0 0 1\n  outer loop\n   vertex 0 0 5\n   vertex 1 0 5\n   vertex 1 1 5\n   vertex 0 1 5\n  endloop\n endfacet\nendsolid wedge\n";
            Mesh[] meshes = STL.ImportMeshesFromData(System.Text.Encoding.ASCII.GetBytes(text));

            Assert.Equal(2, meshes.Length);
            Assert.Equal("cube", meshes[0].name);
            Assert.Equal(3, meshes[0].triangles.Length);
            // A four-corner facet is cut into two triangles; STL's Z up is the engine's Y up.
            Assert.Equal(6, meshes[1].triangles.Length);
            Assert.All(meshes[1].vertices, p => Assert.Equal(5f, p.y));
        }

        [Fact]
        public void OffTextOfAShapeReadsBackInWorldSpace()
        {
            Engine.Reset();
            MeshFilter filter = Triangle("shape", new Vector3(0, 3, 0));
            filter.transform.localScale = new Vector3(2, 2, 2);

            string off = ObjectFileFormat.MeshToOff(filter.sharedMesh, filter.transform);
            Mesh read = ObjectFileFormat.OffToMesh(new StreamReader(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(off))));

            Assert.Equal(new[] { new Vector3(0, 3, 0), new Vector3(2, 3, 0), new Vector3(0, 5, 0) }, read.vertices);
            Assert.Equal(new[] { 0, 1, 2 }, read.triangles);

            string unscaled = ObjectFileFormat.MeshToOff(filter.sharedMesh, filter.transform, false);
            Mesh readUnscaled = ObjectFileFormat.OffToMesh(new StreamReader(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(unscaled))));
            Assert.Equal(new Vector3(1, 3, 0), readUnscaled.vertices[1]);
        }

        [Fact]
        public void ObjExportWritesTheMeshAndItsMaterial()
        {
            Engine.Reset();
            string folder = Path.Combine(NewDataRoot(), "Export");
            MeshFilter filter = Triangle("doodle", Vector3.zero);
            var material = new Material(Shader.Find("Standard"));
            material.name = "Paint";
            filter.gameObject.AddComponent<MeshRenderer>().sharedMaterial = material;

            ObjExporter.MeshesToFile(new[] { filter }, folder, "ExportedObj");

            string[] obj = File.ReadAllLines(Path.Combine(folder, "ExportedObj.obj"));
            Assert.Equal(3, obj.Count(l => l.StartsWith("v ")));
            Assert.Single(obj, l => l.StartsWith("f "));
            Assert.Contains("usemtl Paint", obj);
            Assert.Contains("newmtl Paint", File.ReadAllText(Path.Combine(folder, "ExportedObj.mtl")));
        }

        static int[] FaceVertices(string line)
        {
            return line.Substring(2).Split(' ', System.StringSplitOptions.RemoveEmptyEntries).Select(corner => int.Parse(corner.Split('/')[0])).ToArray();
        }

        // Each group's faces name only that group's vertices (OBJ numbers them through the file from 1).
        internal static void AssertFacesStayInTheirGroups(string[] obj, int groups)
        {
            int seen = 0, first = 0, count = 0, groupCount = 0;
            foreach (string line in obj)
            {
                if (line.StartsWith("g ")) { first = seen; count = 0; groupCount++; }
                else if (line.StartsWith("v ")) { seen++; count++; }
                else if (line.StartsWith("f "))
                    Assert.All(FaceVertices(line), v => Assert.InRange(v, first + 1, first + count));
            }
            Assert.Equal(groups, groupCount);
        }

        [Fact]
        public void ObjOfMeshesWithoutTextureCoordinatesKeepsEachFaceOnItsOwnMesh()
        {
            Engine.Reset();
            string folder = Path.Combine(NewDataRoot(), "Export");
            var material = new Material(Shader.Find("Standard")) { name = "Paint" };
            MeshFilter first = Triangle("first", Vector3.zero), second = Triangle("second", new Vector3(5, 0, 0));
            first.gameObject.AddComponent<MeshRenderer>().sharedMaterial = material;
            second.gameObject.AddComponent<MeshRenderer>().sharedMaterial = material;

            ObjExporter.MeshesToFile(new[] { first, second }, folder, "Two");

            AssertFacesStayInTheirGroups(File.ReadAllLines(Path.Combine(folder, "Two.obj")), 2);
        }

        [Fact]
        public void MeshKeptInTheUsersFolderLoadsAtTheLoginAndAShapeTakesIt()
        {
            Engine.Reset();
            NewDataRoot();
            using (var server = new GameServer.Server().Start())
            {
                ShapeManager editor = OpenEditor(server.Address);
                var saved = new DataModelMesh
                {
                    uniqueID = "drawn-1",
                    meshName = "Star",
                    meshType = MeshType.Shape,
                    vertices = new[] { new Vector3(0, 0, 0), new Vector3(1, 0, 0), new Vector3(0, 1, 0) },
                    triangles = new[] { 0, 1, 2 },
                    uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 1) },
                };
                saved.Save(true, true, false, false); // in the user's mesh folder

                LogInAgain();
                MeshManager meshes = MeshManager.Instance;
                Assert.True(AccountsTests.RunUntil(() => meshes.GetMeshData("drawn-1") != null && !MakerAssets.Instance.isLoadingLocalMeshes));
                Assert.True(meshes.IsMeshFileAvailable("drawn-1"));
                GameObject shape = editor.AddShape("", "drawn-1", Vector3.zero);
                Assert.Equal(saved.vertices, shape.GetComponent<MeshFilter>().sharedMesh.vertices);
                Assert.Equal(saved.triangles, shape.GetComponent<MeshFilter>().sharedMesh.triangles);
            }
        }

        // The user logs in again from the login screen, with the name made there and no password.
        internal static void LogInAgain()
        {
            var login = LoginManager.Instance;
            var social = SocialManager.Instance;
            social.m_nUserID = 0;
            social.m_sSessionToken = "";
            social.m_bIsLoggedIn = false;
            login.existingUsernameInputStep1[login.visibleIdx].value = login.newUsernameInput[login.visibleIdx].value;
            login.passwordStep1Input[login.visibleIdx].value = "";
            login.OnLoginButtonPressed();
            Assert.True(AccountsTests.RunUntil(() => social.m_nUserID != 0 && !social.m_bLoggingInOutInProgress
                && ReferenceManagerEditor.Instance != null && ReferenceManagerEditor.Instance.hasStarted));
        }

        // The editor as the user opens it: the game started, an account made and logged in with from the
        // login screen (the start and editor scenes load with the login), then the home menu's create button.
        internal static ShapeManager OpenEditor(string server, EnuDesignType module = EnuDesignType.Shaper)
        {
            Player.Program.Start(server);
            var login = LoginManager.Instance;
            var social = SocialManager.Instance;
            Assert.True(AccountsTests.RunUntil(() => login.inLoginProcess && login.loginOrNewPanel.activeSelf && ReferenceManagerStart.Instance != null));
            MakerAssets.SetRunSettings();
            login.newUsernameInput[login.visibleIdx].value = "Editor" + Guid.NewGuid().ToString("N").Substring(0, 8);
            login.SubmitNewUsername();
            Assert.True(AccountsTests.RunUntil(() => social.m_nUserID != 0 && !social.m_bLoggingInOutInProgress));
            LogInAgain();
            for (int i = 0; i < 30; i++) Engine.Step(0.02f);
            return CreateDesign(module);
        }

        // The home menu's create button, for the user logged in.
        static ShapeManager CreateDesign(EnuDesignType module = EnuDesignType.Shaper)
        {
            DesignManager.Instance.StartGoToEditor("Create", null, false, module);
            for (int i = 0; i < 30; i++) Engine.Step(0.02f);
            return ShapeManager.Instance;
        }

        [Fact]
        public void LeavingTheEditorWithJapanesePickedInTheSettingsGoesBackToTheChallengeWorld()
        {
            Engine.Reset();
            NewDataRoot();
            using (var server = new GameServer.Server().Start())
            {
                OpenEditor(server.Address);
                UserSettings settings = UserSettings.Instance;
                settings.OnShowProfileMasterPanelClicked();
                settings.OnShowSettingsClicked();
                settings.languageList.value = "Japanese (日本人)"; // picked from the list
                Assert.Equal("ja-JP", SmartLocalization.LanguageManager.Instance.CurrentlyLoadedCulture.languageCode);
                for (int i = 0; i < 30; i++) Engine.Step(0.02f);

                DesignManager.Instance.LeaveEditor(); // the editor's home button
                // Back on the challenges tab's world map, whose rocket ship challenge is read from the challenges of that language.
                Assert.True(AccountsTests.RunUntil(() => !ShapeManager.Instance.isEditorEnabled && IsoWorld.Instance.isoWorldRoot.activeInHierarchy));
            }
        }

        [Fact]
        public void ShapesAddedToTheCanvasAreSavedAndLoadBackEqual()
        {
            Engine.Reset();
            NewDataRoot();
            using (var server = new GameServer.Server().Start())
            {
                ShapeManager editor = OpenEditor(server.Address);
                Assert.NotNull(editor.AddShape("", "cube", new Vector3(10, 0, 0)));
                Assert.NotNull(editor.AddShape("", "cube", new Vector3(-10, 0, 0)));
                for (int i = 0; i < 30; i++) Engine.Step(0.02f);

                editor.PrepareCanvasToSave();
                DesignInfo design = editor.GetDesign();
                HandleSocialEvents.Instance.SaveChanges(design, false, 0f, false, true);
                string file = MakerAssets.PATH_DESIGNS + design.globalUID + ".psv";
                Assert.True(File.Exists(file));

                var loaded = new DesignInfo();
                Assert.True(loaded.Deserialize(File.ReadAllBytes(file)));
                editor.LoadDesign(loaded, null, null, EnuDesignType.Shaper, false, false);
                Assert.Empty(editor.shapeCanvas.shapesDict);
                editor.StartCoroutine(editor.FillCanvas(null));
                for (int i = 0; i < 60; i++) Engine.Step(0.02f);

                var shapes = editor.shapeCanvas.shapesDict.Values.Select(g => g.GetComponent<ViewShape>()).ToList();
                Assert.Equal(new[] { new Vector3(10, 0, 0), new Vector3(-10, 0, 0) }, shapes.Select(v => v.transform.localPosition));
                Assert.All(shapes, v => Assert.Equal("cube", v.dataModelShape.modelBase.meshUID));
                Assert.All(shapes, v => Assert.Equal(24, v.GetComponent<MeshFilter>().sharedMesh.vertexCount));
            }
        }

        [Fact]
        public void EditorStepsKeptInASavedDesignReadBackAsTheSameActions()
        {
            var design = new DesignInfo { globalUID = "steps", designType = EnuDesignType.Shaper };
            var actions = new[] { UndoRedoType.TransformShape, UndoRedoType.ShapeChangeMatcap, UndoRedoType.CreateBooleanMesh, UndoRedoType.mergeShapes, UndoRedoType.uiCopyShape };
            foreach (UndoRedoType action in actions) design.undoList.Add(new DataModelUndoHistory { actionType = action });

            var read = new DesignInfo();
            Assert.True(read.Deserialize(design.Serialize()));
            Assert.Equal(actions, read.undoList.Select(step => step.actionType));
            // A drag's step, one value with the step that ShapeCanvas undoes, keeps the name that the replay's handles are found by.
            Assert.Equal(new[] { "Move", "Rotate", "Scale" }, new[] { UndoRedoType.Move, UndoRedoType.Rotate, UndoRedoType.Resize }.Select(a => a.ToString()));
        }

        [Fact]
        public void ShapeAddedWhileAPaletteColourIsPickedTakesThatColour()
        {
            Engine.Reset();
            NewDataRoot();
            using (var server = new GameServer.Server().Start())
            {
                ShapeManager editor = OpenEditor(server.Address);
                PaletteColor green = ReferenceManagerStart.Instance.paletteButtons[1], blue = ReferenceManagerStart.Instance.paletteButtons[2];
                DesignManager.Instance.ChangeColour(green); // the palette swatch's click

                GameObject shape = editor.AddShape("", "cube", new Vector3(10, 0, 0));
                for (int i = 0; i < 10; i++) Engine.Step(0.02f);
                DataModelShape data = shape.GetComponent<ViewShape>().dataModelShape;
                Assert.Equal((Color32)Color.green, DataModelShape.SerializableColorToColor32(data.modelBase.keyframes[0].colorPrimary));

                // Another swatch, picked while the shape is selected, paints it.
                editor.SelectOrDeselectShape(shape, false, false, true);
                DesignManager.Instance.ChangeColour(blue);
                Assert.Equal((Color32)Color.blue, DataModelShape.SerializableColorToColor32(data.modelBase.keyframes[0].colorPrimary));
            }
        }

        [Fact]
        public void ScriptCommandDestroysTheBlocksOfOneColourAndUndoBringsThemBack()
        {
            Engine.Reset();
            NewDataRoot();
            using var server = new GameServer.Server().Start();
            OpenEditor(server.Address);
            PicaVoxel.Volume volume = World.Instance.modifyTerrain.voxelObject; // the editor scene's voxel volume
            volume.SetVoxelAtArrayPosition(new PicaVoxel.PicaVoxelPoint(1, 1, 1), new PicaVoxel.Voxel { data = 3 });
            volume.SetVoxelAtArrayPosition(new PicaVoxel.PicaVoxelPoint(2, 1, 1), new PicaVoxel.Voxel { data = 3 });
            volume.SetVoxelAtArrayPosition(new PicaVoxel.PicaVoxelPoint(3, 1, 1), new PicaVoxel.Voxel { data = 5 });

            ScriptableObject.CreateInstance<DestroyColour>().Invoke(
                new System.Collections.Generic.List<GameKitScript.Atom> { new GameKitScript.Atom(null, GameKitScript.DataType.BlockerColour) { i = 3 } }, null);

            Assert.False(volume.GetVoxelAtArrayPosition(new PicaVoxel.PicaVoxelPoint(1, 1, 1)).Value.Active);
            Assert.True(volume.GetVoxelAtArrayPosition(new PicaVoxel.PicaVoxelPoint(3, 1, 1)).Value.Active);
            Assert.False(World.Instance.IsDesignEmpty());

            ShapePanelManager panel = ShapePanelManager.Instance;
            Assert.False(panel.undoButtonShield.activeSelf);
            Assert.True(panel.redoButtonShield.activeSelf);

            World.Instance.modifyTerrain.Undo();
            Assert.Equal(3, volume.GetVoxelAtArrayPosition(new PicaVoxel.PicaVoxelPoint(2, 1, 1)).Value.data);
            Assert.True(panel.undoButtonShield.activeSelf);
            Assert.False(panel.redoButtonShield.activeSelf);
        }

        [Fact]
        public void DrawnShapeIsCapturedOntoTheCanvas()
        {
            using (var server = new GameServer.Server().Start())
            {
                string name = "Drawer" + Guid.NewGuid().ToString("N").Substring(0, 6), password = "drawn-secret";
                GamesTests.NewUserWithHero(server, name, password);
                Assert.False(ReferenceManagerStart.Instance.blockSizePanel.activeInHierarchy); // the voxel editor's: not at home, nor in the 3D shape editor
                ShapeManager editor = CreateDesign();
                Assert.False(ReferenceManagerStart.Instance.blockSizePanel.activeInHierarchy);
                // The outline, clicked point by point on the drawing as the editor camera sees it (from afar: in units of
                // 100), the third point then dragged to its place. Then the typed name, the finish and the capture's keep.
                Func<string, DataModelMesh> draw = title =>
                {
                    ShapeEditor drawer = ShapeEditor.Instance;
                    UICamera.Notify(ShapePanelManager.Instance.drawButton.gameObject, "OnClick", null);
                    Assert.True(ShapeEditor.IsShapeEditorEnabled);
                    Camera view = ReferenceManagerSplash.Instance.editorShapesCamera;
                    for (int i = 0; i < 50; i++) Engine.Step(0.02f); // the camera comes to rest
                    Transform drawing = RuntimeEditor.Instance.rageSpline.transform;
                    Func<float, float, Vector3> screen = (x, y) => view.WorldToScreenPoint(drawing.TransformPoint(new Vector3(x, y, 0) * 100));
                    foreach (var (from, to) in new[] { (screen(0, 0), screen(0, 0)), (screen(40, 0), screen(40, 0)), (screen(40, 10), screen(40, 10)), (screen(0, 20), screen(0, 20)), (screen(40, 10), screen(40, 20)) })
                    {
                        Input.mousePosition = from;
                        Input.SetMouseButton(0, true);
                        Engine.Step(0.02f);
                        Input.mousePosition = to;
                        Engine.Step(0.02f);
                        Input.SetMouseButton(0, false);
                        Engine.Step(0.02f);
                    }
                    Assert.Equal(4, RuntimeEditor.Instance.GetPointCount());
                    drawer.inputName.value = title;
                    drawer.StartCoroutine(drawer.SaveChanges()); // the finish button's click (EventManager FinishMeshCreation)
                    for (int i = 0; i < 10; i++) Engine.Step(0.02f);
                    Assert.True(ShapeCapture.Instance.rootPanel.activeSelf);
                    DataModelMesh kept = ShapeCapture.Instance.CurrentMesh;
                    Assert.Equal(title, kept.meshName);
                    ShapeCapture.Instance.Capture();
                    for (int i = 0; i < 10; i++) Engine.Step(0.02f);
                    return kept;
                };
                int saves = server.Gateway.Received.Count(m => m == "SaveDesign");
                DataModelMesh drawn = draw("Box");
                ViewShape shape = editor.shapeCanvas.shapesDict.Values.Single().GetComponent<ViewShape>();
                Assert.Equal(drawn.uniqueID, shape.dataModelShape.modelBase.meshUID);
                Assert.True(MeshManager.Instance.GetMeshData(drawn.uniqueID).isInDrawer);
                // The drawn 4 x 2 outline, filled and given depth, keeps its proportions, as large as a drawing on the canvas.
                Bounds size = shape.GetComponent<MeshFilter>().sharedMesh.bounds;
                Assert.Equal(20f, size.size.x, 2);
                Assert.Equal(2f, size.size.x / size.size.y, 2);
                Assert.Equal(size.size.x, size.size.z, 2);

                // The kept shape goes to the server's drawer at once, before the design is saved: the category list's drawn
                // button lists its tile; so it does after a restart on another machine (a new data folder, the typed log-in),
                // and a shape drawn once the drawn category is open is listed there too.
                Assert.True(AccountsTests.RunUntil(() => server.Gateway.Drawers.Values.Any(d => d.Contains(drawn.uniqueID))));
                Assert.Equal(saves, server.Gateway.Received.Count(m => m == "SaveDesign"));
                Func<string, bool> listed = uid => AccountsTests.RunUntil(() => ReferenceManagerStart.Instance.shape3DInShapePanelGrid.GetComponentsInChildren<OnDragShape>().Any(i => i.uniqueID == uid));
                ImportTests.PickShapeCategory("Categorydrawn");
                Assert.True(listed(drawn.uniqueID));
                // Shared from its page's details, the design makes its own drawn shape public, once: a later save sends it no more.
                string design = editor.GetDesign().globalUID;
                DesignManager.Instance.LeaveEditor();
                Assert.True(AccountsTests.RunUntil(() => !ShapeManager.Instance.isEditorEnabled));
                DesignsTests.EditDetails(design, "Box", true);
                Assert.True(AccountsTests.RunUntil(() => server.Gateway.Received.Contains("MakeMeshesPublic") && HandleSocialEvents.Instance.meshesToShare.Count == 0));
                DesignsTests.EditDetails(design, "Boxes", true);
                Assert.Single(server.Gateway.Received, "MakeMeshesPublic");
                Engine.Reset();
                NewDataRoot();
                Player.Program.Start(server.Address);
                DesignsTests.TypedLogIn(name, password);
                // There he opens his design from My designs, its page's edit pressed once: its data is fetched, then the editor opens on it,
                // the first since the start, with its own side panel and tab buttons, and no other editor's.
                Assert.True(AccountsTests.RunUntil(() => !HandleSocialEvents.Instance.isWaitingForOwnedDesigns));
                Assert.Empty(PlayerTests.EditorPanelsShown());
                HomeMenu.Instance.myDesignsTab.OnClick();
                GalleryTests.ClickTile(design);
                int fetched = server.Gateway.Received.Count(m => m == "GetDesignData");
                SelectedGalleryItem.Instance.editButton.GetComponent<UIButton>().OnClick();
                editor = ShapeManager.Instance;
                Assert.True(AccountsTests.RunUntil(() => editor.isEditorEnabled && editor.GetDesign().globalUID == design && editor.shapeCanvas.shapesDict.Count == 1));
                Assert.True(server.Gateway.Received.Count(m => m == "GetDesignData") > fetched);
                Assert.Equal(new[] { ReferenceManagerStart.Instance.slidePanel3D.gameObject, ReferenceManagerStart.Instance.tabButtonParent }, PlayerTests.EditorPanelsShown());
                ImportTests.PickShapeCategory("Categorydrawn");
                Assert.True(listed(drawn.uniqueID));
                Assert.True(listed(draw("Tile").uniqueID));
            }
        }

        [Fact]
        public void GearShapesJoinTheMachineAndLeaveItWhenDeleted()
        {
            Engine.Reset();
            NewDataRoot();
            using (var server = new GameServer.Server().Start())
            {
                ShapeManager editor = OpenEditor(server.Address, EnuDesignType.Gears); // the home menu's gears machine
                // The gear that the game ships, in the drawer's gears grid, tapped twice.
                OnDragShape gear = ReferenceManagerStart.Instance.shape3DInGearsGrid.GetComponentsInChildren<OnDragShape>().Single(i => i.uniqueID == "involute-gear");
                gear.TriggerOnPress();
                for (int i = 0; i < 10; i++) Engine.Step(0.02f);
                GameObject first = editor.selectedShapes.Single();
                gear.TriggerOnPress();
                for (int i = 0; i < 10; i++) Engine.Step(0.02f);
                GameObject second = editor.selectedShapes.Single();

                GearsManager gears = GearsManager.Instance;
                Assert.Equal(2, gears.currentGearList.Count);
                Assert.Same(first.GetComponent<GFGear>(), gears.poweredGear);
                Assert.True(first.GetComponent<ViewShape>().IsGear);

                editor.DeselectAllShapes();
                editor.SelectOrDeselectShape(first, false, false, true); // a click on it
                editor.DeleteShape(true, false, false);
                for (int i = 0; i < 5; i++) Engine.Step(0.02f);
                Assert.Equal(new[] { second.GetComponent<GFGear>() }, gears.currentGearList);
                Assert.Same(second.GetComponent<GFGear>(), gears.poweredGear);
            }
        }

        [Fact]
        public void GearTappedPastTheMachinesLimitIsRefusedAndTheLastGearStaysSelected()
        {
            Engine.Reset();
            NewDataRoot();
            using (var server = new GameServer.Server().Start())
            {
                ShapeManager editor = OpenEditor(server.Address, EnuDesignType.Gears);
                OnDragShape gear = ReferenceManagerStart.Instance.shape3DInGearsGrid.GetComponentsInChildren<OnDragShape>().Single(i => i.uniqueID == "involute-gear");
                // The gear tapped once more than the machine takes (its check lets one past the limit through).
                int allowed = GearsManager.Instance.maxGears + 1;
                for (int n = 0; n <= allowed; n++)
                {
                    gear.TriggerOnPress();
                    for (int i = 0; i < 10; i++) Engine.Step(0.02f);
                }
                Assert.Equal(allowed, editor.shapeCanvas.shapesDict.Count);
                Assert.Equal(new[] { editor.shapeCanvas.shapes.Last() }, editor.selectedShapes);
            }
        }
    
        // The printer connection popup, opened by its button: its list of the printers found.
        static PrinterManager OpenPrinterList()
        {
            PrinterManager printers = PrinterManager.Instance;
            UICamera.Notify(printers.phoneButtonConnection, "OnClick", null);
            Assert.True(printers.phoneConnectionStep4Contents.activeInHierarchy);
            return printers;
        }

        // The refresh button's search, the printers' replies (the printer plugin's messages), and a click on one of them.
        static PrinterButton ChoosePrinter(PrinterManager printers, string replies, string name)
        {
            UICamera.Notify(printers.refreshPrinterListButton.gameObject, "OnClick", null);
            foreach (string reply in replies.Split(' ')) printers.ReceivePrinterList(reply);
            for (int i = 0; i < 60; i++) Engine.Step(0.02f);
            if (name == null) return null;
            PrinterButton chosen = printers.printerButtonGrid.Find(name).GetComponent<PrinterButton>();
            UICamera.Notify(chosen.gameObject, "OnClick", null);
            return chosen;
        }

        [Fact]
        public void PrinterPanelFollowsTheSearchTheChoiceAndThePrintersReports()
        {
            Engine.Reset();
            NewDataRoot();
            using (var server = new GameServer.Server().Start())
            {
                OpenEditor(server.Address);
                PrinterManager printers = OpenPrinterList();
                Func<string[]> listed = () => printers.printerButtonGrid.Cast<Transform>().Where(t => t != null).Select(t => t.name).OrderBy(n => n).ToArray();
                Assert.True(printers.noPrintersFoundLabel.gameObject.activeSelf);

                // The printers' replies arrive one by one; the list is made a second after the last.
                ChoosePrinter(printers, "MiniToy_A,10.0.0.5 MiniToy_A,10.0.0.5/MiniToy_B,10.0.0.6/default,192.168.0.100", null);
                Assert.Equal(new[] { "MiniToy_A,10.0.0.5", "MiniToy_B,10.0.0.6" }, listed());

                // A printer that a later search no longer sees leaves the list (the connection monitor stops a search after 10 s).
                PrinterButton chosen = ChoosePrinter(printers, "MiniToy_A,10.0.0.5", "MiniToy_A,10.0.0.5");
                Assert.Equal(EnuConnectionProcessState.ConnectingInSTAMode, printers.connectionProcessStatus);
                printers.StopSearching();
                Engine.Step(0.02f);
                Assert.Equal(new[] { "MiniToy_A,10.0.0.5" }, listed());
                printers.OnConnected("STA");
                Assert.Equal(EnuConnectionProcessState.ConnectedSTAMode, printers.connectionProcessStatus);
                Assert.True(chosen.connected);

                // A lost printer is tried again within a second; another user's printer says whose.
                printers.OnDisconnected();
                Assert.Equal(EnuConnectionProcessState.LostConnection, printers.connectionProcessStatus);
                Assert.False(printers.isConnected);
                Assert.False(chosen.connected);
                printers.OnConnectFail("OtherUser:Sam");
                Assert.Equal(EnuConnectionProcessState.OtherUserConnected, printers.connectionProcessStatus);
                Assert.Equal("Sam", printers.otherUserName);
            }
        }

        [Fact]
        public void PrintStartsOneSliceWithItsSettingsAndCancelDropsItsLateGcode()
        {
            Engine.Reset();
            NewDataRoot();
            using (var server = new GameServer.Server().Start())
            {
                ShapeManager editor = OpenEditor(server.Address);
                editor.LoadDesign(null, null, null, EnuDesignType.Shaper, true, false);
                string design = editor.GetDesign().globalUID;
                PrinterManager printers = OpenPrinterList();
                ChoosePrinter(printers, "MiniToy_A,10.0.0.5", "MiniToy_A,10.0.0.5");
                printers.OnConnected("STA");
                PlayerPrefs.SetFloat("PrintSpeedQuality", 0.44f);
                PlayerPrefs.SetInt("PrintSupports", 0);

                printers.StartPrint();
                Assert.Equal(EnuPrinterState.PrintGeneratingSTL, printers.printerStatus);
                Assert.Equal(design, PlayerPrefs.GetString("PrintProcessStartedForDesign"));
                Assert.Equal("-quality-0.4-strength-0.6-supports-f", PlayerPrefs.GetString("PrintProcessStartedSettings"));
                // While that slice is pending, another print does not replace it.
                printers.StartPrint(false, "another-design");
                Assert.Equal(design, PlayerPrefs.GetString("PrintProcessStartedForDesign"));

                printers.CancelPrint();
                Assert.Equal(EnuPrinterState.Idle, printers.printerStatus);
                Assert.Equal("", PlayerPrefs.GetString("PrintProcessStartedForDesign"));
                printers.OnGcodeReceived(design + "-quality-0.4-strength-0.6-supports-f");
                Assert.Equal(EnuPrinterState.Idle, printers.printerStatus);
            }
        }

        [Fact]
        public void SubtractingOneShapeFromAnotherLeavesTheRestAsANewSavedMeshShapeThatControlZTakesBack()
        {
            Engine.Reset();
            NewDataRoot();
            using (var server = new GameServer.Server().Start())
            {
                ShapeManager editor = OpenEditor(server.Address);
                GameObject other = editor.AddShape("", "cube", new Vector3(0, 0, 0));
                GameObject selected = editor.AddShape("", "cube", new Vector3(5, 0, 0));
                for (int i = 0; i < 10; i++) Engine.Step(0.02f);

                editor.DeselectAllShapes();
                editor.SelectOrDeselectShape(selected, false, false, true);
                editor.EnterBooleanMode();
                editor.ActionComplete(); // the button's mouse release: DesktopInputManager completes the action made
                for (int i = 0; i < 30; i++) Engine.Step(0.02f);
                // The panel's toggle picks intersect and, pressed again, subtract back: apply makes the subtract.
                for (int t = 0; t < 2; t++)
                {
                    UICamera.Notify(BooleanPanelPart("_modeToggle"), "OnClick", null);
                    editor.ActionComplete();
                    for (int i = 0; i < 30; i++) Engine.Step(0.02f);
                }
                UICamera.Notify(BooleanPanelPart("_applyBtn"), "OnClick", null);
                for (int i = 0; i < 60; i++) Engine.Step(0.02f);

                Func<ViewShape[]> live = () => editor.shapeCanvas.shapesDict.Values.Select(g => g.GetComponent<ViewShape>()).Where(v => !v.dataModelShape.modelBase.wasMergedByBoolean).ToArray();
                ViewShape merged = live().Single();
                Assert.Equal(7.5f, merged.transform.TransformPoint(merged.GetComponent<MeshFilter>().sharedMesh.bounds.center).x, 1);
                string meshUid = merged.dataModelShape.modelBase.meshUID;
                Assert.NotEqual("cube", meshUid);
                Assert.True(File.Exists(MakerAssets.PATH_MESHES + meshUid + ".msh"));
                Vector3 rest = merged.GetComponent<MeshFilter>().sharedMesh.bounds.size; // the selected cube's half that the other does not take
                Assert.Equal(5, rest.x, 1);
                Assert.Equal(10, rest.y, 1);
                Assert.Equal(10, rest.z, 1);
                Assert.True(other.GetComponent<ViewShape>().dataModelShape.modelBase.wasMergedByBoolean);
                Assert.True(selected.GetComponent<ViewShape>().dataModelShape.modelBase.wasMergedByBoolean);

                // Ctrl+Z brings the two cubes back and takes the result away; Ctrl+Y makes it again.
                Press(KeyCode.Z, KeyCode.LeftControl);
                Assert.Equal(new[] { other, selected }, live().Select(v => v.gameObject).OrderBy(g => g.transform.position.x));
                Assert.True(selected.GetComponent<Renderer>().enabled);
                Press(KeyCode.Y, KeyCode.LeftControl);
                for (int i = 0; i < 30; i++) Engine.Step(0.02f);
                Assert.Equal(meshUid, live().Single().dataModelShape.modelBase.meshUID);
                Assert.False(selected.GetComponent<Renderer>().enabled);

                // Beside it, a cube and one moved 5 mm up by the arrow key; in boolean mode a while, the panel's toggle
                // picks intersect (its mouse release completes the change, which shows the overlap) and apply makes it.
                GameObject lower = editor.AddAndSelectShape(new Vector3(40, 0, 0), "cube").gameObject;
                editor.ActionComplete();
                GameObject upper = editor.AddAndSelectShape(new Vector3(40, 0, 0), "cube").gameObject;
                editor.ActionComplete();
                for (int i = 0; i < 5; i++) Press(KeyCode.UpArrow);
                Assert.Equal(5, upper.transform.position.y - lower.transform.position.y, 1);
                editor.EnterBooleanMode();
                editor.ActionComplete();
                for (int i = 0; i < 30; i++) Engine.Step(0.02f);
                UICamera.Notify(BooleanPanelPart("_modeToggle"), "OnClick", null);
                editor.ActionComplete();
                for (int i = 0; i < 30; i++) Engine.Step(0.02f);
                UICamera.Notify(BooleanPanelPart("_applyBtn"), "OnClick", null);
                for (int i = 0; i < 60; i++) Engine.Step(0.02f);
                Func<ViewShape[]> beside = () => live().Where(v => v.transform.position.x > 20).ToArray();
                ViewShape overlap = beside().Single();
                Vector3 size = overlap.GetComponent<MeshFilter>().sharedMesh.bounds.size;
                Assert.Equal(new Vector3(10, 5, 10), new Vector3(Mathf.Round(size.x), Mathf.Round(size.y), Mathf.Round(size.z)));
                Press(KeyCode.Z, KeyCode.LeftControl);
                Assert.Equal(new[] { lower, upper }, beside().Select(v => v.gameObject).OrderBy(g => g.transform.position.y));
                Press(KeyCode.Y, KeyCode.LeftControl);
                for (int i = 0; i < 30; i++) Engine.Step(0.02f);
                Assert.Equal(overlap.dataModelShape.modelBase.meshUID, beside().Single().dataModelShape.modelBase.meshUID);
            }
        }

        [Fact]
        public void DesignHoldingAUnionWhoseMeshIsNotOnThisMachineIsRebuiltAsOneSolidOfBothShapes()
        {
            Engine.Reset();
            NewDataRoot();
            using (var server = new GameServer.Server().Start())
            {
                ShapeManager editor = OpenEditor(server.Address);
                // Another user's design: two cubes joined by a union (the first is its master), the joined mesh not sent.
                var design = new DesignInfo { globalUID = "joined", title = "Joined", authorID = 99, designType = EnuDesignType.Shaper };
                DataModelShape master = DataModelShape.CreateShape("cube", "", Vector3.zero, Vector3.one, 501), other = DataModelShape.CreateShape("cube", "", new Vector3(5, 0, 0), Vector3.one, 502);
                master.AddModifier(ModifierType.Union);
                DataModelShape joined = DataModelShape.CreateShape("joined-mesh", "", Vector3.zero, Vector3.one, 503);
                joined.modelBase.createdByShapes = new System.Collections.Generic.List<int> { 501, 502 };
                joined.modelBase.booleanMaster = 501;
                foreach (DataModelShape shape in new[] { master, other, joined }) { shape.modelBase.wasMergedByBoolean = shape != joined; design.shapeList.Add(shape); }

                editor.LoadDesign(design, null, null, EnuDesignType.Shaper, false, false);
                editor.StartCoroutine(editor.FillCanvas(null));
                for (int i = 0; i < 60; i++) Engine.Step(0.02f);

                ViewShape result = editor.shapeCanvas.shapesDict.Values.Select(g => g.GetComponent<ViewShape>()).Single(v => !v.dataModelShape.modelBase.wasMergedByBoolean);
                Assert.NotNull(MeshManager.Instance.GetMeshData(result.dataModelShape.modelBase.meshUID));
                Bounds both = result.GetComponent<MeshFilter>().sharedMesh.bounds;
                Assert.Equal(15, both.size.x, 1);
                Assert.Equal(10, both.size.y, 1);
            }
        }

        // The editor opened from the home menu (by a new user from the login screen, or with no server by the user
        // logged in already) with a cube and a cylinder added as the drawer adds them; then only the first is
        // selected, as a click on it does.
        static ShapeManager EditorWithTwoShapes(string server, out GameObject first, out GameObject second)
        {
            ShapeManager editor = server == null ? CreateDesign() : OpenEditor(server);
            first = editor.AddAndSelectShape(new Vector3(-20, 0, 0), "cube").gameObject;
            editor.ActionComplete(); // the drawer tap's release, which DesktopInputManager completes
            second = editor.AddAndSelectShape(new Vector3(20, 0, 0), "cylinder").gameObject;
            editor.ActionComplete();
            for (int i = 0; i < 10; i++) Engine.Step(0.02f);
            editor.DeselectAllShapes();
            Click(first.transform.position); // a click on it
            Assert.Equal(new[] { first }, editor.selectedShapes);
            return editor;
        }

        // The shape's longest side in the scene.
        static float Longest(GameObject shape)
        {
            Vector3 size = shape.GetComponent<Renderer>().bounds.size;
            return Mathf.Max(size.x, size.y, size.z);
        }

        [Fact]
        public void SelectedShapeMovesScalesRotatesAndFlipsAloneAndUndoTakesEachBack()
        {
            Engine.Reset();
            NewDataRoot();
            using (var server = new GameServer.Server().Start())
            {
                ShapeManager editor = EditorWithTwoShapes(server.Address, out GameObject cube, out GameObject cylinder);
                Vector3 start = cube.transform.position, other = cylinder.transform.position, otherScale = cylinder.transform.localScale;
                int undos = editor.shapeCanvas.undoStates.Count;
                editor.RotateShapeByAngle(90, Vector3.forward);
                editor.ActionComplete();
                Assert.Equal(90, Mathf.Abs(Mathf.DeltaAngle(0, cube.transform.eulerAngles.z)), 1); // a quarter turn about the view's axis
                editor.MoveShapeOnAxis(5, Vector3.right); // the precise move arrow
                editor.ActionComplete();
                Assert.Equal(start.x + 5, cube.transform.position.x, 3);
                editor.ScaleShapeTo(DimensionType.Y, 30); // a height typed in
                editor.ActionComplete();
                Assert.Equal(30, Longest(cube), 1);
                Func<bool> flipped = () => { var m = cube.GetComponent<ViewShape>().dataModelShape.modelBase; return m.isFlipped || m.isFlippedY || m.isFlippedZ; };
                Assert.False(flipped());
                editor.FlipShape(); // the menu's flip icon
                editor.ActionComplete();
                Assert.True(flipped());
                Assert.Equal(other, cylinder.transform.position);
                Assert.Equal(otherScale, cylinder.transform.localScale);

                // The flip and the typed height are undone in turn, and redone.
                editor.Undo();
                for (int i = 0; i < 5; i++) Engine.Step(0.02f);
                Assert.False(flipped());
                editor.Undo();
                for (int i = 0; i < 5; i++) Engine.Step(0.02f);
                Assert.Equal(10, Longest(cube), 1);
                editor.Redo();
                for (int i = 0; i < 5; i++) Engine.Step(0.02f);
                Assert.Equal(30, Longest(cube), 1);
                Assert.Equal(undos + 1, editor.shapeCanvas.undoStates.Count);
            }
        }

        [Fact]
        public void DeletedShapeLeavesTheCanvasUndoBringsItBackAndDuplicateCopiesTheSelection()
        {
            Engine.Reset();
            NewDataRoot();
            using (var server = new GameServer.Server().Start())
            {
                // The mouse's release on the cube (which clears a half-drawn gear rod) and a shape destroyed by the delete, the
                // undo and the redo log no exception (a shape's OnDestroy reads its mesh filter).
                var failures = new System.Collections.Generic.List<string>();
                Application.LogCallback log = (text, trace, type) => { if (type == LogType.Exception && text.Contains("ViewShape")) lock (failures) failures.Add(text); };
                Application.logMessageReceived += log;
                ShapeManager editor = EditorWithTwoShapes(server.Address, out GameObject cube, out GameObject cylinder);
                editor.DeleteShape();
                for (int i = 0; i < 5; i++) Engine.Step(0.02f);
                Assert.Single(editor.shapeCanvas.shapesDict);
                editor.Undo();
                for (int i = 0; i < 5; i++) Engine.Step(0.02f);
                Assert.Equal(2, editor.shapeCanvas.shapesDict.Count);
                editor.Redo();
                for (int i = 0; i < 5; i++) Engine.Step(0.02f);
                Assert.Single(editor.shapeCanvas.shapesDict);
                Application.logMessageReceived -= log;
                Assert.Empty(failures);

                editor.DeselectAllShapes();
                editor.SelectOrDeselectShape(cylinder, false, false, true);
                editor.DuplicateLayers();
                for (int i = 0; i < 5; i++) Engine.Step(0.02f);
                Assert.Equal(2, editor.shapeCanvas.shapesDict.Count);
                Assert.All(editor.shapeCanvas.shapesDict.Values, g => Assert.Equal("cylinder", g.GetComponent<ViewShape>().dataModelShape.modelBase.meshUID));
            }
        }

        // A part of the boolean side panel (the special mode UI), by the name of its field.
        internal static GameObject BooleanPanelPart(string name)
        {
            return SpecialModeUIController.Instance.GetComponentInChildren<BooleanSidePanelUI>().transform.Find(name).gameObject;
        }

        [Fact]
        public void IntersectingTwoShapesFromTheBooleanPanelKeepsOnlyTheirOverlap()
        {
            Engine.Reset();
            NewDataRoot();
            using (var server = new GameServer.Server().Start())
            {
                ShapeManager editor = OpenEditor(server.Address);
                GameObject block = editor.AddAndSelectShape(new Vector3(0, 0, 0), "cube").gameObject;
                GameObject other = editor.AddAndSelectShape(new Vector3(5, 0, 0), "cube").gameObject;
                for (int i = 0; i < 10; i++) Engine.Step(0.02f);

                // The menu's boolean icon, on the selected shape, opens the side panel; its cancel button leaves both shapes.
                editor.EnterBooleanMode();
                editor.ActionComplete();
                Assert.True(editor.IsSpecialModeOpen(SpecialModeUIType.Boolean));
                UICamera.Notify(BooleanPanelPart("_cancelBtn"), "OnClick", null);
                for (int i = 0; i < 30; i++) Engine.Step(0.02f);
                Assert.Equal(ModifierType.None, editor.booleanMode);
                Assert.All(editor.shapeCanvas.shapesDict.Values, g => Assert.False(g.GetComponent<ViewShape>().dataModelShape.modelBase.wasMergedByBoolean));

                // Again, its toggle picks intersect and its apply button makes it.
                editor.EnterBooleanMode();
                editor.ActionComplete();
                UICamera.Notify(BooleanPanelPart("_modeToggle"), "OnClick", null);
                editor.ActionComplete(); // the toggle's mouse release
                Assert.Equal(ModifierType.Intersect, editor.booleanMode);
                for (int i = 0; i < 30; i++) Engine.Step(0.02f);
                UICamera.Notify(BooleanPanelPart("_applyBtn"), "OnClick", null);
                for (int i = 0; i < 60; i++) Engine.Step(0.02f);

                ViewShape merged = editor.shapeCanvas.shapesDict.Values.Select(g => g.GetComponent<ViewShape>()).Single(v => !v.dataModelShape.modelBase.wasMergedByBoolean);
                Assert.NotNull(MeshManager.Instance.GetMeshData(merged.dataModelShape.modelBase.meshUID));
                Bounds overlap = merged.GetComponent<MeshFilter>().sharedMesh.bounds;
                Assert.Equal(5, overlap.size.x, 1);
                Assert.Equal(10, overlap.size.y, 1);
                Assert.True(block.GetComponent<ViewShape>().dataModelShape.modelBase.wasMergedByBoolean);
                Assert.True(other.GetComponent<ViewShape>().dataModelShape.modelBase.wasMergedByBoolean);
            }
        }

        [Fact]
        public void GroupedShapesMoveTogetherAndAShapeTakenOutOfTheGroupStaysBehind()
        {
            Engine.Reset();
            NewDataRoot();
            using (var server = new GameServer.Server().Start())
            {
                ShapeManager editor = EditorWithTwoShapes(server.Address, out GameObject cube, out GameObject cylinder);
                Func<GameObject, string> group = g => g.GetComponent<ViewShape>().dataModelShape.modelBase.groupUID;
                editor.ToggleGrouping(); // the menu's group icon
                editor.SelectOrDeselectShape(cylinder, false, false, true);
                editor.ToggleGrouping();
                Assert.NotEqual("", group(cube));
                Assert.Equal(group(cube), group(cylinder));

                Vector3 cubeAt = cube.transform.position, cylinderAt = cylinder.transform.position;
                editor.MoveShapeOnAxis(5, Vector3.up);
                editor.ActionComplete();
                Assert.Equal(cubeAt.y + 5, cube.transform.position.y, 3);
                Assert.Equal(cylinderAt.y + 5, cylinder.transform.position.y, 3);

                // Ungrouping: in the grouping mode a click on a grouped shape takes it out.
                editor.ToggleGrouping();
                editor.SelectOrDeselectShape(cylinder, false, false, true);
                editor.ToggleGrouping();
                Assert.Equal("", group(cylinder));
                editor.DeselectAllShapes();
                editor.SelectOrDeselectShape(cube, false, false, true);
                editor.MoveShapeOnAxis(5, Vector3.up);
                editor.ActionComplete();
                Assert.Equal(cylinderAt.y + 5, cylinder.transform.position.y, 3);
                Assert.Equal(cubeAt.y + 10, cube.transform.position.y, 3);
            }
        }

        [Fact]
        public void DimensionLabelsShowTheSelectionsSizeInTheUnitsChosenInTheSettings()
        {
            Engine.Reset();
            NewDataRoot();
            using (var server = new GameServer.Server().Start())
            {
                ShapeManager editor = EditorWithTwoShapes(server.Address, out GameObject cube, out GameObject cylinder);
                DimensionsManager dimensions = DimensionsManager.Instance;
                UIInput width = dimensions.InSceneUIDictionary[InSceneUIType.Width].uiInput;
                UIInput height = dimensions.InSceneUIDictionary[InSceneUIType.Height].uiInput;
                Assert.Equal("10.0 [sup]mm", width.value);

                // A height typed into its label (a tap gives it the focus), then a tap elsewhere: one undo step; a mistake
                // shows its message and changes nothing.
                int undos = editor.shapeCanvas.undoStates.Count;
                height.isSelected = true;
                height.value = "25.4";
                height.isSelected = false;
                Assert.Equal("25.4 [sup]mm", height.value);
                Assert.Equal(undos + 1, editor.shapeCanvas.undoStates.Count);
                height.isSelected = true;
                height.value = "abc";
                height.isSelected = false;
                Assert.True(editor.messagePanel.activeSelf);
                Assert.Equal(SmartLocalization.LanguageManager.Instance.GetTextValue("EditorScreenMeasurementFail"), editor.messageLabel.text);
                Assert.Equal("25.4 [sup]mm", height.value);
                Assert.Equal(undos + 1, editor.shapeCanvas.undoStates.Count);

                // Inches, chosen in the settings (the toggle's handler).
                UserSettings.Instance.measurementSystemToggle.value = false;
                UserSettings.Instance.OnMeasurementsToggled();
                dimensions.UpdateNow();
                Assert.Equal(1, PlayerPrefs.GetInt("imperialMeasurements"));
                Assert.Equal("1.00 \"", height.value);
                Assert.Equal("0.39 \"", width.value);
            }
        }

        // One key pressed for a frame (with the keys held beside it), then released, as the desktop input reads it.
        internal static void Press(KeyCode key, params KeyCode[] held)
        {
            foreach (KeyCode k in held) Input.SetKey(k, true);
            Input.SetKey(key, true);
            Engine.Step(0.02f);
            Input.SetKey(key, false);
            foreach (KeyCode k in held) Input.SetKey(k, false);
            for (int i = 0; i < 3; i++) Engine.Step(0.02f);
        }

        [Fact]
        public void DeleteKeyRemovesTheSelectionControlZBringsItBackControlYAgainControlASelectsWhatIsLeftAndAnArrowKeyNudgesThatControlZTakesBack()
        {
            using (var server = new GameServer.Server().Start())
            {
                // A new user who skipped the checkpoint's password (its input had the focus) then opens the editor.
                GamesTests.NewUserWithHero(server);
                ShapeManager editor = EditorWithTwoShapes(null, out GameObject cube, out GameObject cylinder);
                Press(KeyCode.Delete);
                Assert.Single(editor.shapeCanvas.shapesDict);
                Press(KeyCode.Z, KeyCode.LeftControl);
                Assert.Equal(2, editor.shapeCanvas.shapesDict.Count);
                Press(KeyCode.Y, KeyCode.LeftControl);
                Assert.Single(editor.shapeCanvas.shapesDict);
                Assert.DoesNotContain(cylinder, editor.selectedShapes);
                Press(KeyCode.A, KeyCode.LeftControl); // all that is left
                Assert.Equal(new[] { cylinder }, editor.selectedShapes);
                Vector3 at = cylinder.transform.position;
                Press(KeyCode.UpArrow);
                Assert.NotEqual(at, cylinder.transform.position);
                Press(KeyCode.Z, KeyCode.LeftControl);
                Assert.Equal(at, cylinder.transform.position);
            }
        }

        [Fact]
        public void BendSliderBendsTheSelectedShapeAndKeepsTheAngleInTheDesign()
        {
            Engine.Reset();
            NewDataRoot();
            using (var server = new GameServer.Server().Start())
            {
                ShapeManager editor = EditorWithTwoShapes(server.Address, out GameObject cube, out GameObject cylinder);
                Vector3[] straight = cube.GetComponent<MeshFilter>().sharedMesh.vertices;
                editor.ToggleBendMode(); // the menu's bend icon
                GameObject panel = ReferenceManagerStart.Instance.bendShapePanel;
                Assert.True(panel.activeSelf);
                UISlider slider = panel.GetComponentInChildren<UISlider>();
                slider.value = 0.25f; // dragged to a quarter turn
                for (int i = 0; i < 5; i++) Engine.Step(0.02f);

                Assert.Equal(90f, cube.GetComponent<ViewShape>().GetModifierParams(ModifierType.MeshBend)[0], 1);
                Assert.NotEqual(straight, cube.GetComponent<MeshFilter>().sharedMesh.vertices);
                editor.ToggleBendMode();
                Assert.False(panel.activeSelf);
            }
        }

        [Fact]
        public void ScalingWithNothingSelectedChangesNoShape()
        {
            Engine.Reset();
            NewDataRoot();
            using (var server = new GameServer.Server().Start())
            {
                ShapeManager editor = EditorWithTwoShapes(server.Address, out GameObject cube, out GameObject cylinder);
                editor.DeselectAllShapes();
                int undos = editor.shapeCanvas.undoStates.Count;
                float before = Longest(cube);
                editor.ScaleShapeTo(DimensionType.X, 40); // a size typed with no shape selected
                Assert.Equal(before, Longest(cube));
                Assert.Equal(undos, editor.shapeCanvas.undoStates.Count);

                // A click at a new shape design's middle, with nothing selected, meets no hidden control: it logs nothing and changes nothing.
                Engine.Reset();
                NewDataRoot();
                ShapeManager emptyEditor = OpenEditor(server.Address);
                int emptyUndos = emptyEditor.shapeCanvas.undoStates.Count;
                var emptyLogs = new System.Collections.Generic.List<string>();
                Application.LogCallback emptyLog = (text, trace, type) => { lock (emptyLogs) emptyLogs.Add(text); };
                Application.logMessageReceived += emptyLog;
                Click(Vector3.zero);
                Application.logMessageReceived -= emptyLog;
                Assert.Empty(emptyLogs);
                Assert.Empty(emptyEditor.selectedShapes);
                Assert.Empty(emptyEditor.shapeCanvas.shapesDict);
                Assert.Equal(emptyUndos, emptyEditor.shapeCanvas.undoStates.Count);
            }
        }

        // A press on a point of the scene, as the editor camera sees it, dragged to another point and released there
        // (held: what is seen before the release).
        internal static void Drag(Vector3 from, Vector3 to, Action held = null)
        {
            Camera view = ReferenceManagerSplash.Instance.editorShapesCamera;
            for (int i = 0; i < 20; i++) Engine.Step(0.02f); // a while after the last click: no double click
            Input.mousePosition = view.WorldToScreenPoint(from);
            Input.SetMouseButton(0, true);
            Engine.Step(0.02f);
            for (int i = 1; i <= 10; i++)
            {
                Input.mousePosition = Vector3.Lerp(view.WorldToScreenPoint(from), view.WorldToScreenPoint(to), i / 10f);
                Engine.Step(0.02f);
            }
            held?.Invoke();
            Input.SetMouseButton(0, false);
            for (int i = 0; i < 3; i++) Engine.Step(0.02f);
        }

        [Fact]
        public void ControlsAroundTheSelectionPressedAndDraggedScaleShearRotateAndExtrudeIt()
        {
            Engine.Reset();
            NewDataRoot();
            using (var server = new GameServer.Server().Start())
            {
                ShapeManager editor = EditorWithTwoShapes(server.Address, out GameObject cube, out GameObject cylinder);
                Func<ShapeUIType, Vector3> control = type => Icon(editor.cachedShapeUIs[type]);
                Func<Vector3> size = () => cube.GetComponent<Renderer>().bounds.size;

                Drag(control(ShapeUIType.ScaleIcon), control(ShapeUIType.ScaleIcon) + new Vector3(5, 5, 0));
                Assert.True(Longest(cube) > 12);
                Vector3 scaled = size();
                // Ctrl+Z takes the resize back, Ctrl+Y makes it again (and so for the rotation below).
                Press(KeyCode.Z, KeyCode.LeftControl);
                Assert.Equal(10f, Longest(cube), 1);
                Press(KeyCode.Y, KeyCode.LeftControl);
                Assert.Equal(scaled, size());
                Drag(control(ShapeUIType.ShearIcon), control(ShapeUIType.ShearIcon) + new Vector3(5, 0, 0));
                Assert.NotEqual(scaled.x, size().x, 1);
                Drag(control(ShapeUIType.RotateIcon), control(ShapeUIType.RotateIcon) + new Vector3(0, 10, 0));
                Assert.InRange(Mathf.Abs(Mathf.DeltaAngle(0, cube.transform.eulerAngles.z)), 10f, 90f);
                Quaternion turned = cube.transform.rotation;
                Press(KeyCode.Z, KeyCode.LeftControl);
                Assert.Equal(0f, Mathf.DeltaAngle(0, cube.transform.eulerAngles.z), 1);
                Press(KeyCode.Y, KeyCode.LeftControl);
                Assert.Equal(0f, Quaternion.Angle(turned, cube.transform.rotation), 1);

                // Extrude deepens the shape along the view's depth: a click on the empty canvas leaves the selection, its
                // extrude control with the others; the view is turned (a drag on the background) until that depth lies across
                // the screen, then the cube is clicked again.
                float depth = size().z;
                GameObject extrude = editor.cachedShapeUIs[ShapeUIType.MenuIcon].transform.Find("ExtrudeIcon").gameObject;
                for (int i = 0; i < 20; i++) Engine.Step(0.02f);
                Click(new Vector3(0, -40, 0));
                Assert.False(extrude.activeInHierarchy);
                Drag(new Vector3(0, -40, 0), new Vector3(0, 60, 0));
                Click(cube.transform.position);
                Assert.Equal(Vector3.up, editor.selectionControlsForwardNormalised);
                Drag(Icon(extrude), Icon(extrude) + new Vector3(0, 0, 5));
                Assert.NotEqual(depth, size().z, 1);
            }
        }

        // Where a control's icon is drawn (beside its place round the selection, SelectionIconPlace): its sprite's middle.
        internal static Vector3 Icon(GameObject control) => control.transform.Find("Icon").position;

        // A click on one of the menu's icons beside the menu control, where the scene places it, a while after the last click;
        // the menu control's tap opens the menu first when it is closed.
        internal static void ClickIcon(string name)
        {
            for (int i = 0; i < 20; i++) Engine.Step(0.02f);
            if (!ShapeManager.Instance.MenuOpen)
            {
                Click(Icon(ShapeManager.Instance.cachedShapeUIs[ShapeUIType.MenuIcon]));
                for (int i = 0; i < 20; i++) Engine.Step(0.02f);
            }
            Click(Icon(ShapeManager.Instance.transform.Find("menu icons/" + name).gameObject));
        }

        [Fact]
        public void MenuIconsClickedEnterBooleanModeDuplicateTheSelectionAndOpenTheBendPanelAndControlZTakesTheCopyBackControlYAgain()
        {
            using (var server = new GameServer.Server().Start())
            {
                GamesTests.NewUserWithHero(server);
                ShapeManager editor = EditorWithTwoShapes(null, out GameObject cube, out GameObject cylinder);
                // The menu's items show only while its control is tapped open: tapped open and closed again, a press where delete
                // was drawn deletes nothing.
                GameObject menu = editor.cachedShapeUIs[ShapeUIType.MenuIcon], delete = editor.transform.Find("menu icons/DeleteIcon").gameObject;
                Assert.False(delete.activeInHierarchy);
                for (int i = 0; i < 20; i++) Engine.Step(0.02f);
                Click(Icon(menu));
                Assert.True(delete.activeInHierarchy);
                Vector3 drawn = Icon(delete);
                for (int i = 0; i < 20; i++) Engine.Step(0.02f);
                Click(Icon(menu));
                Assert.False(delete.activeInHierarchy);
                for (int i = 0; i < 20; i++) Engine.Step(0.02f);
                Click(drawn);
                Assert.Equal(2, editor.shapeCanvas.shapesDict.Count);
                for (int i = 0; i < 20; i++) Engine.Step(0.02f);
                Click(cube.transform.position); // the press met the background: the cube is selected again
                ClickIcon("MenuBooleanIcon");
                Assert.True(editor.IsSpecialModeOpen(SpecialModeUIType.Boolean));
                Assert.Equal(ModifierType.BooleanSubtract, editor.booleanMode);
                UICamera.Notify(BooleanPanelPart("_cancelBtn"), "OnClick", null);
                for (int i = 0; i < 30; i++) Engine.Step(0.02f);
                Assert.Equal(ModifierType.None, editor.booleanMode);

                ClickIcon("DuplicateIcon");
                Assert.Equal(3, editor.shapeCanvas.shapesDict.Count);
                Assert.Equal(2, editor.shapeCanvas.shapesDict.Values.Count(g => g.GetComponent<ViewShape>().dataModelShape.modelBase.meshUID == "cube"));
                ClickIcon("BendIcon");
                Assert.True(ReferenceManagerStart.Instance.bendShapePanel.activeSelf);

                // Ctrl+Z takes the copy away (a bend records no step), Ctrl+Y makes it again.
                Press(KeyCode.Z, KeyCode.LeftControl);
                Assert.Equal(new[] { "cube", "cylinder" }, editor.shapeCanvas.shapesDict.Values.Select(g => g.GetComponent<ViewShape>().dataModelShape.modelBase.meshUID).OrderBy(m => m));
                Press(KeyCode.Y, KeyCode.LeftControl);
                Assert.Equal(2, editor.shapeCanvas.shapesDict.Values.Count(g => g.GetComponent<ViewShape>().dataModelShape.modelBase.meshUID == "cube"));

                // The bend panel closed by its icon, the cube moved up by its move control and raise pressed (the corner controls then
                // stand on a face seen at a slant, the menu closed as they are laid again), the menu tapped open: its items are drawn
                // on the screen, apart from each other, and snapping pressed where it is drawn works.
                ClickIcon("BendIcon");
                for (int i = 0; i < 20; i++) Engine.Step(0.02f);
                Click(cube.transform.position);
                Drag(Icon(editor.cachedShapeUIs[ShapeUIType.MoveIcon]), Icon(editor.cachedShapeUIs[ShapeUIType.MoveIcon]) + new Vector3(0, 12, 0));
                Assert.Equal(12f, cube.transform.position.y, 0);
                ClickIcon("RaiseIcon");
                for (int i = 0; i < 20; i++) Engine.Step(0.02f);
                Click(Icon(menu));
                Camera view = ReferenceManagerSplash.Instance.editorShapesCamera;
                var items = editor.transform.Find("menu icons").Cast<Transform>().Select(t => (Vector2)view.WorldToScreenPoint(Icon(t.gameObject))).ToList();
                Assert.All(items, p => Assert.True(view.pixelRect.Contains(p)));
                Assert.All(items, p => Assert.Single(items, q => (q - p).magnitude < 20));
                ClickIcon("SnappingIcon");
                Assert.True(editor.SnappingActive);
            }
        }

        [Fact]
        public void ScaleControlTappedOpensThePreciseSizeToolWhereATypedSizeAndAnArrowClickSizeTheShapeAndATapOnShearAsksForADrag()
        {
            using (var server = new GameServer.Server().Start())
            {
                GamesTests.NewUserWithHero(server);
                ShapeManager editor = EditorWithTwoShapes(null, out GameObject cube, out GameObject cylinder);
                Func<ShapeUIType, Vector3> control = type => Icon(editor.cachedShapeUIs[type]);
                for (int i = 0; i < 20; i++) Engine.Step(0.02f); // a while after the click on the cube: no double click
                Click(control(ShapeUIType.ShearIcon));
                Assert.True(editor.messagePanel.activeSelf);
                Assert.Equal(SmartLocalization.LanguageManager.Instance.GetTextValue("EditorScreenDragNotTap"), editor.messageLabel.text);

                // A drag on the scale control (the tool open) shows its arrows once it ends.
                for (int i = 0; i < 20; i++) Engine.Step(0.02f);
                Click(control(ShapeUIType.ScaleIcon));
                Assert.True(editor.IsPreciseScaleUIOn);
                Assert.True(PrecisionToolUIManager.Instance.tabButtonDict[PrecisionUIType.Dimension].isSelected);
                Drag(control(ShapeUIType.ScaleIcon), control(ShapeUIType.ScaleIcon) + new Vector3(3, 3, 0));
                GameObject top = DimensionsManager.Instance.InSceneUIDictionary[InSceneUIType.ScaleArrow].transform.Find("PreciseScaleTopArrow").gameObject;
                Assert.True(top.activeInHierarchy);

                // The size panel reads the size the drag left; a height typed and submitted sizes the shape; a wrong one keeps it.
                PrecisionToolUIBase panel = PrecisionToolUIManager.Instance.precisionSideUIDict[PrecisionUIType.Dimension];
                Assert.True(panel.gameObject.activeInHierarchy);
                UIInput x = panel.transform.Find("_inputX").GetComponent<UIInput>(), y = panel.transform.Find("_inputY").GetComponent<UIInput>();
                Assert.NotEqual(10, cube.GetComponent<Renderer>().bounds.size.x, 1);
                Assert.Equal(cube.GetComponent<Renderer>().bounds.size.x, float.Parse(x.value.Split(' ')[0]), 1);
                Assert.Equal(cube.GetComponent<Renderer>().bounds.size.y, float.Parse(y.value.Split(' ')[0]), 1);
                y.isSelected = true;
                y.value = "30";
                y.Submit();
                Assert.Equal(30, cube.GetComponent<Renderer>().bounds.size.y, 1);
                Assert.Equal("30.0 [sup]mm", y.value);
                y.isSelected = true;
                y.value = "abc";
                y.Submit();
                Assert.Equal(30, cube.GetComponent<Renderer>().bounds.size.y, 1);

                // A click on the top arrow: the press meets the arrow (a control, not the canvas behind it), its button's
                // click grows the height by 1 mm, and the release keeps the selection.
                for (int i = 0; i < 20; i++) Engine.Step(0.02f);
                Input.mousePosition = ReferenceManagerSplash.Instance.editorShapesCamera.WorldToScreenPoint(top.transform.position);
                Input.SetMouseButton(0, true);
                Engine.Step(0.02f);
                Assert.Equal(ShapeManager.ShapeActionType.Scale, editor.currentShapeAction);
                UICamera.Notify(top, "OnClick", null);
                Input.SetMouseButton(0, false);
                for (int i = 0; i < 3; i++) Engine.Step(0.02f);
                Assert.Equal(new[] { cube }, editor.selectedShapes);
                Assert.Equal(31, cube.GetComponent<Renderer>().bounds.size.y, 1);
                Assert.Equal("31.0 [sup]mm", y.value);

                for (int i = 0; i < 20; i++) Engine.Step(0.02f);
                Click(control(ShapeUIType.ScaleIcon));
                Assert.False(editor.IsPreciseScaleUIOn);
                Assert.False(panel.gameObject.activeInHierarchy);
                // Opened again, its tab is lit again and its panel shown.
                for (int i = 0; i < 20; i++) Engine.Step(0.02f);
                Click(control(ShapeUIType.ScaleIcon));
                Assert.True(PrecisionToolUIManager.Instance.tabButtonDict[PrecisionUIType.Dimension].isSelected);
                Assert.True(panel.gameObject.activeInHierarchy);
            }
        }

        [Fact]
        public void MoveControlTappedOpensThePreciseMovePanelWhereATypedXMovesTheShapeAndTheRotateControlOpensTheRotationTool()
        {
            using (var server = new GameServer.Server().Start())
            {
                GamesTests.NewUserWithHero(server);
                DesignsTests.CreateVoxelDesign(); // first a voxel design: the voxel world's releases leave the 3D design's controls
                ShapeManager editor = EditorWithTwoShapes(null, out GameObject cube, out GameObject cylinder);
                for (int i = 0; i < 20; i++) Engine.Step(0.02f); // a while after the click on the cube: no double click
                Click(Icon(editor.cachedShapeUIs[ShapeUIType.MoveIcon]));
                Assert.True(editor.IsPreciseMoveUIOn);
                Assert.True(PrecisionToolUIManager.Instance.tabButtonDict[PrecisionUIType.Position].isSelected);
                PrecisionToolUIBase panel = PrecisionToolUIManager.Instance.precisionSideUIDict[PrecisionUIType.Position];
                Assert.True(panel.gameObject.activeInHierarchy);

                Vector3 at = cube.transform.position;
                UIInput x = panel.transform.Find("_inputX").GetComponent<UIInput>();
                float shown = float.Parse(x.value.Split(' ')[0]);
                x.isSelected = true;
                x.value = "12";
                x.Submit();
                Assert.Equal(at.x + 12 - shown, cube.transform.position.x, 3);
                Assert.Equal(at.y, cube.transform.position.y, 3);
                // Dragged up, the shape's new place shows in the panel.
                UIInput y = panel.transform.Find("_inputY").GetComponent<UIInput>();
                at = cube.transform.position;
                shown = float.Parse(y.value.Split(' ')[0]);
                Drag(at + new Vector3(0, 3, 0), at + new Vector3(0, 8, 0));
                Assert.True(cube.transform.position.y > at.y + 2);
                Assert.Equal(shown + cube.transform.position.y - at.y, float.Parse(y.value.Split(' ')[0]), 1);

                // Closed, the rotate control opens the rotation tool: its handles, its lit tab and its panel; so again
                // after it is closed.
                for (int i = 0; i < 20; i++) Engine.Step(0.02f);
                Click(Icon(editor.cachedShapeUIs[ShapeUIType.MoveIcon]));
                Assert.False(panel.gameObject.activeInHierarchy);
                PrecisionToolUIBase rotation = PrecisionToolUIManager.Instance.precisionSideUIDict[PrecisionUIType.Rotation];
                foreach (bool open in new[] { true, false, true })
                {
                    for (int i = 0; i < 20; i++) Engine.Step(0.02f);
                    Click(Icon(editor.cachedShapeUIs[ShapeUIType.RotateIcon]));
                    Assert.Equal(open, editor.IsRotationHandlesOn);
                    Assert.Equal(open, editor.cachedRotationHAndlerGO.activeInHierarchy);
                    Assert.Equal(open, PrecisionToolUIManager.Instance.tabButtonDict[PrecisionUIType.Rotation].isSelected);
                    Assert.Equal(open, rotation.gameObject.activeInHierarchy);
                }

                // Each handle is a ring round its axis (the free one, larger, round the diagonal): a drag across it, from a spot
                // where a press meets it alone, turns the selection about that axis in whole steps of the panel's 15 degrees (the
                // free one about another): the cube, then the cylinder right of the view's centre, then that cylinder once
                // turned. Ctrl+Z takes the last turn back.
                Camera view = ReferenceManagerSplash.Instance.editorShapesCamera;
                Quaternion turned = cube.transform.rotation;
                foreach (GameObject shape in new[] { cube, cylinder, cylinder })
                {
                    if (editor.selectedShapes[0] != shape)
                    {
                        foreach (var point in new Func<Vector3>[] { () => Icon(editor.cachedShapeUIs[ShapeUIType.RotateIcon]), () => shape.transform.position,
                            () => Icon(editor.cachedShapeUIs[ShapeUIType.RotateIcon]) })
                        {
                            for (int i = 0; i < 20; i++) Engine.Step(0.02f);
                            Click(point());
                        }
                        Assert.Equal(new[] { shape }, editor.selectedShapes);
                    }
                    foreach (var (name, axis, radius) in new[] { ("x", Vector3.right, 25f), ("y", Vector3.up, 25f), ("z", Vector3.forward, 25f), ("free", Vector3.one.normalized, 33f) })
                    {
                        turned = shape.transform.rotation;
                        Transform handle = editor.cachedRotationHAndlerGO.transform.Find("rotate_" + name);
                        Vector3 spot = Enumerable.Range(0, 72).Select(i => handle.TransformPoint(Quaternion.AngleAxis(5 * i, axis) * Vector3.Cross(axis, new Vector3(1, 2, 3)).normalized * radius))
                            .First(p => view.pixelRect.Contains(view.WorldToScreenPoint(p)) && Physics.RaycastAll(view.ScreenPointToRay(view.WorldToScreenPoint(p)), Mathf.Infinity, 1 << handle.gameObject.layer)
                                .Select(h => h.collider.transform).Distinct().SequenceEqual(new[] { handle }));
                        Vector3 along = handle.TransformDirection(axis).normalized, seen = (handle.position - view.transform.position).normalized;
                        Vector3 across = Vector3.Cross(along, Mathf.Abs(Vector3.Dot(along, seen)) < 0.9f ? seen : spot - handle.position).normalized;
                        Drag(spot, spot + 15 * across);
                        (Quaternion.Inverse(turned) * shape.transform.rotation).ToAngleAxis(out float angle, out Vector3 about);
                        Assert.InRange(angle, 14f, 346f);
                        Assert.InRange(Mathf.Repeat(angle + 1, 15), 0f, 2f); // a whole number of 15-degree steps
                        if (name != "free") Assert.Equal(1f, Mathf.Abs(Vector3.Dot(turned * about, along)), 2);
                    }
                }
                Press(KeyCode.Z, KeyCode.LeftControl);
                Assert.Equal(0f, Quaternion.Angle(turned, cylinder.transform.rotation), 1);
            }
        }

        [Fact]
        public void PositionTypedWithADecimalCommaOnAGermanDeviceMovesTheShapeByThatFraction()
        {
            Engine.Reset();
            NewDataRoot();
            using (var server = new GameServer.Server().Start())
            {
                ShapeManager editor = EditorWithTwoShapes(server.Address, out GameObject cube, out _);
                var culture = System.Globalization.CultureInfo.CurrentCulture;
                System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE"); // comma decimals, dot groups
                try
                {
                    for (int i = 0; i < 20; i++) Engine.Step(0.02f);
                    Click(Icon(editor.cachedShapeUIs[ShapeUIType.MoveIcon]));
                    UIInput x = PrecisionToolUIManager.Instance.precisionSideUIDict[PrecisionUIType.Position].transform.Find("_inputX").GetComponent<UIInput>();
                    Vector3 at = cube.transform.position;
                    float shown = float.Parse(x.value.Split(' ')[0]);
                    x.isSelected = true;
                    x.value = "2,5";
                    x.Submit();
                    Assert.Equal(at.x + 2.5f - shown, cube.transform.position.x, 3);
                }
                finally
                {
                    System.Globalization.CultureInfo.CurrentCulture = culture;
                }
            }
        }

        [Fact]
        public void SelectedShapeDraggedWithTheMouseMovesAndShowsItsDisplacementAndControlZTakesItBackControlYAgain()
        {
            Engine.Reset();
            NewDataRoot();
            using (var server = new GameServer.Server().Start())
            {
                ShapeManager editor = EditorWithTwoShapes(server.Address, out GameObject cube, out GameObject cylinder);
                Vector3 start = cube.transform.position;
                bool shown = false;
                // Pressed above its centre (where the camera, from below, sees the shear icon in front of it) and dragged up.
                Drag(start + new Vector3(0, 3, 0), start + new Vector3(0, 8, 0), () => shown =
                    DimensionsManager.Instance.InSceneUIDictionary[InSceneUIType.DisplacementX].childRoot.activeInHierarchy
                    && DimensionsManager.Instance.InSceneUIDictionary[InSceneUIType.DisplacementY].childRoot.activeInHierarchy);
                Assert.True(shown);
                Vector3 moved = cube.transform.position;
                Assert.True(moved.y > start.y + 2);
                Press(KeyCode.Z, KeyCode.LeftControl);
                Assert.Equal(start, cube.transform.position);
                Press(KeyCode.Y, KeyCode.LeftControl);
                Assert.Equal(moved, cube.transform.position);
            }
        }

        [Fact]
        public void ShapePickedFromTheDrawerLandsOnTheCanvas()
        {
            Engine.Reset();
            NewDataRoot();
            using (var server = new GameServer.Server().Start())
            {
                ShapeManager editor = OpenEditor(server.Address);
                // The drawer opens on the basic shapes, the ones the game ships.
                OnDragShape[] items = ReferenceManagerStart.Instance.shape3DInShapePanelGrid.GetComponentsInChildren<OnDragShape>();
                Assert.Equal(new[] { "cube", "cylinder", "pyramid" }, items.Select(i => i.uniqueID).OrderBy(id => id));
                int shapes = editor.shapeCanvas.shapesDict.Count;

                items.Single(i => i.uniqueID == "cylinder").TriggerOnPress(); // a tap on the drawer item
                for (int i = 0; i < 30; i++) Engine.Step(0.02f);

                Assert.Equal(shapes + 1, editor.shapeCanvas.shapesDict.Count);
                Assert.Contains(editor.shapeCanvas.shapesDict.Values, g => g.GetComponent<ViewShape>().dataModelShape.modelBase.meshUID == "cylinder");
            }
        }

        // A new design, and a tap on the drawer's cube: it lands on the canvas.
        static void DrawersCubeLandsInANewDesign()
        {
            ShapeManager editor = CreateDesign();
            int shapes = editor.shapeCanvas.shapesDict.Count;
            ReferenceManagerStart.Instance.shape3DInShapePanelGrid.GetComponentsInChildren<OnDragShape>().Single(i => i.uniqueID == "cube").TriggerOnPress();
            for (int i = 0; i < 30; i++) Engine.Step(0.02f);
            Assert.Equal(shapes + 1, editor.shapeCanvas.shapesDict.Count);
        }

        [Fact]
        public void AfterJapaneseIsPickedInTheSettingsTheDrawersCubeLandsOnTheCanvasAndTheLoginSentNoDefaultShape()
        {
            using (var server = new GameServer.Server().Start())
            {
                GamesTests.NewUserWithHero(server);
                UserSettings settings = UserSettings.Instance;
                settings.OnShowProfileMasterPanelClicked();
                settings.OnShowSettingsClicked();
                settings.languageList.value = "Japanese (日本人)"; // picked from the list: the meshes' names are asked for
                Assert.True(AccountsTests.RunUntil(() => server.Gateway.Received.Contains("GetBasicMeshInfo")));
                DrawersCubeLandsInANewDesign();
                // The shapes that ship with the game are not the user's to upload.
                foreach (string shipped in new[] { "cube", "cylinder", "pyramid", "involute-gear" }) Assert.Null(server.Gateway.File("meshes/" + shipped + ".msh"));
            }
        }

        [Fact]
        public void AfterALogOutATypedLoginsDrawerCubeLandsOnTheCanvas()
        {
            using (var server = new GameServer.Server().Start())
            {
                GamesTests.NewUserWithHero(server, "DrawerReturner");
                LoginManager login = LoginManager.Instance;
                SocialManager sm = SocialManager.Instance;
                login.LogOut();
                Assert.True(AccountsTests.RunUntil(() => !sm.m_bIsLoggedIn && !sm.m_bLoggingInOutInProgress && login.inLoginProcess && login.loginOrNewPanel.activeSelf));
                login.existingUsernameInputStep1[login.visibleIdx].value = "DrawerReturner";
                login.passwordStep1Input[login.visibleIdx].value = ""; // the default password, as the skipped one
                login.OnLoginButtonPressed();
                Assert.True(AccountsTests.RunUntil(() => sm.m_bIsLoggedIn && !sm.m_bLoggingInOutInProgress && !ReferenceManagerSplash.Instance.loginScreenCamera.gameObject.activeSelf));
                DrawersCubeLandsInANewDesign();
            }
        }

        [Fact]
        public void MaterialButtonGivesTheSelectedShapeAndTheNextShapeItsMatcap()
        {
            Engine.Reset();
            NewDataRoot();
            using (var server = new GameServer.Server().Start())
            {
                ShapeManager editor = EditorWithTwoShapes(server.Address, out GameObject cube, out GameObject cylinder);
                Func<GameObject, int> matcap = g => g.GetComponent<ViewShape>().dataModelShape.modelBase.keyframes[0].matcap;
                int undos = editor.shapeCanvas.undoStates.Count;

                DesignManager.Instance.ChangeMatcap(DesignManager.Instance.matcapButtons[2].GetComponentInChildren<UITexture>()); // the button's click
                Assert.Equal(2, matcap(cube));
                Assert.Equal(0, matcap(cylinder));
                Assert.Equal(2, ReferenceManagerStart.Instance.currentColor.GetComponent<PaletteColor>().matcap);
                Assert.Equal(undos + 1, editor.shapeCanvas.undoStates.Count);
                // Undo takes the material back off, redo puts it on again.
                editor.Undo();
                Assert.Equal(0, matcap(cube));
                editor.Redo();
                Assert.Equal(2, matcap(cube));

                // A shape added next takes the chosen material; the plain button (no texture) takes it off the selection.
                GameObject added = editor.AddShape("", "pyramid", new Vector3(0, 0, 20));
                Assert.Equal(2, matcap(added));
                DesignManager.Instance.ChangeMatcap(DesignManager.Instance.matcapButtons[0].GetComponentInChildren<UITexture>());
                Assert.Equal(0, matcap(cube));
            }
        }

        // A left click at a point of the scene, as the editor camera sees it.
        internal static void Click(Vector3 world)
        {
            Input.mousePosition = ReferenceManagerSplash.Instance.editorShapesCamera.WorldToScreenPoint(world);
            Input.SetMouseButton(0, true);
            Engine.Step(0.02f);
            Input.SetMouseButton(0, false);
            for (int i = 0; i < 3; i++) Engine.Step(0.02f);
        }

        [Fact]
        public void SnapIconThenAClickOnAnotherShapeSnapsTheSelectionOntoItAndUndoTakesItBack()
        {
            Engine.Reset();
            NewDataRoot();
            using (var server = new GameServer.Server().Start())
            {
                ShapeManager editor = EditorWithTwoShapes(server.Address, out GameObject cube, out GameObject cylinder);
                Vector3 start = cube.transform.position;
                int undos = editor.shapeCanvas.undoStates.Count;
                editor.ToggleSnapping(); // the menu's snapping icon
                Assert.True(editor.SnappingActive);
                Assert.False(cube.GetComponent<Renderer>().bounds.Intersects(cylinder.GetComponent<Renderer>().bounds));

                Click(cylinder.transform.position); // the surface that the cube snaps to
                Assert.False(editor.SnappingActive);
                Assert.True(cube.GetComponent<Renderer>().bounds.Intersects(cylinder.GetComponent<Renderer>().bounds));
                Assert.Equal(new Vector3(20, 0, 0), cylinder.transform.position);
                Assert.Equal(undos + 1, editor.shapeCanvas.undoStates.Count);
                editor.Undo();
                for (int i = 0; i < 5; i++) Engine.Step(0.02f);
                Assert.Equal(start, cube.transform.position);
            }
        }
}
}
