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

        // A new user logs in; the login's follow-up (the user's designs fetched, the local ones read) ends before editing.
        internal static void LogIn(GameServer.Server server, string username)
        {
            GamesTests.LogIn(server, username);
            int frames = 0;
            Assert.True(AccountsTests.RunUntil(() => server.Gateway.Received.Contains("GetOwnedDesigns") && !MakerAssets.Instance.isLoadingLocalDesigns && ++frames > 60));
        }

        // A new design, as the editor's create opens it (ShapeManager.LoadDesign from GoToEditor), with shapes at these places.
        static string NewDesignWithShapes(ShapeManager editor, params Vector3[] places)
        {
            editor.LoadDesign(null, DesignManager.Instance.gameObject, null, EnuDesignType.Shaper, true, true);
            for (int i = 0; i < 10; i++) Engine.Step(0.02f);
            foreach (Vector3 place in places) editor.AddShape("", "cube", place);
            for (int i = 0; i < 10; i++) Engine.Step(0.02f);
            return editor.GetDesign().globalUID;
        }

        [Fact]
        public void TwoSavedDesignsComeBackFromTheDesignListWithTheirShapes()
        {
            Engine.Reset();
            EditorTests.NewDataRoot();
            using (var server = new GameServer.Server().Start())
            {
                ShapeManager editor = EditorTests.OpenEditor(server.Address);
                LogIn(server, "Saver");
                var designs = new System.Collections.Generic.Dictionary<string, Vector3[]>();
                foreach (var places in new[] { new[] { new Vector3(10, 0, 0), new Vector3(-10, 0, 0) }, new[] { new Vector3(0, 5, 0) } })
                {
                    string uid = NewDesignWithShapes(editor, places);
                    designs[uid] = places;
                    int saves = server.Gateway.Received.Count(m => m == "SaveDesign");
                    editor.SaveCanvas(false);
                    Assert.True(AccountsTests.RunUntil(() => server.Gateway.Received.Count(m => m == "SaveDesign") > saves));
                    Assert.True(File.Exists(MakerAssets.PATH_DESIGNS + uid + ".psv"));
                    Assert.True(File.Exists(MakerAssets.PATH_DESIGNS + uid + "_thumb.jpg"));
                }

                // The design list is read again from this machine's files, as the login does.
                DesignManager list = DesignManager.Instance;
                list.StartCoroutine(list.LoadLocalDesigns());
                // (The design that the editor opened with may be in it too: its autosave keeps it.)
                Assert.True(AccountsTests.RunUntil(() => !MakerAssets.Instance.isLoadingLocalDesigns && list.localDesignList.Count(d => designs.ContainsKey(d.globalUID)) == 2));
                foreach (var saved in designs)
                {
                    // Edit: GoToEditor loads the listed design's data into the editor and fills the canvas.
                    DesignInfo listed = list.localDesignList.Single(d => d.globalUID == saved.Key);
                    editor.LoadDesign(listed, DesignManager.Instance.gameObject, null, listed.designType, false, true);
                    Assert.True(AccountsTests.RunUntil(() => editor.shapeCanvas.shapesDict.Count == saved.Value.Length));
                    Assert.Equal(saved.Key, editor.GetDesign().globalUID);
                    Assert.Equal(saved.Value.OrderBy(p => p.x), editor.shapeCanvas.shapesDict.Values.Select(g => g.transform.localPosition).OrderBy(p => p.x));
                }
            }
        }

        [Fact]
        public void VoxelDesignIsSavedWithItsBlocksAndLoadsThemBack()
        {
            Engine.Reset();
            EditorTests.NewDataRoot();
            using (var server = new GameServer.Server().Start())
            {
                // A user who may play games makes a blank maze (the maps browser's create, the own tile), leaves it by Escape, goes to
                // My designs by its tab and creates a voxel design: an ordinary one, no game's (the tab left the browser's game), whose
                // tools tab shows the block-size panel; he strokes with its slider at its middle: blocks of 3.
                GamesTests.NewUserAtGameBrowser(server);
                GameMaker.Instance.gameBrowserPanel.transform.Find("Button (Create)").GetComponent<UIButton>().OnClick();
                GameObject own = GameBrowser.Instance.templateMakeYourOwnTex.gameObject;
                UICamera.Notify(own, "OnClick", null);
                ShapeManager editor = ShapeManager.Instance;
                Assert.True(AccountsTests.RunUntil(() => editor.isEditorEnabled && GameMaker.Instance.gameState == GameState.Editing));
                DesignInfo maze = editor.GetDesign();
                EditorTests.Press(KeyCode.Escape);
                Assert.True(AccountsTests.RunUntil(() => !editor.isEditorEnabled && own.activeInHierarchy));
                // A 3D shape design first (My designs' create): its editor sets the volume to its platform's 80 blocks a side; he leaves it.
                HomeMenu.Instance.myDesignsTab.OnClick();
                ShapeDesignOpenedAndLeft();
                ModifyTerrain terrain = CreateVoxelDesign();
                Assert.Null(editor.GetDesign().gameData);
                Assert.True(ReferenceManagerStart.Instance.blockSizePanel.activeInHierarchy);
                PicaVoxel.Volume volume = terrain.voxelObject;
                // The new design starts at the volume's starting 32 a side (no size typed in a voxel design yet), which its size
                // inputs show; a depth of 36 typed changes that side only.
                ResizePlatformControlUI size = DesignManager.Instance.resizePlatformControlUI;
                Assert.Equal((32, 32, 32), (volume.XSize, volume.YSize, volume.ZSize));
                Assert.All(new[] { size.platformWidthInput, size.platformHeightInput, size.platformDepthInput }, i => Assert.Equal("32.0 [sup]mm", i.value));
                UIInput depth = size.platformDepthInput;
                depth.isSelected = true;
                depth.value = "36";
                depth.isSelected = false;
                Assert.Equal((32, 32, 36), (volume.XSize, volume.YSize, volume.ZSize));
                DesignManager.Instance.ChangeColour(ReferenceManagerStart.Instance.paletteButtons[3]); // the red swatch's click
                ReferenceManagerStart.Instance.blockSizeSlider.value = 0.5f; // dragged to its middle
                Stroke(new PicaVoxel.PicaVoxelPoint(40, 40, 40), new PicaVoxel.PicaVoxelPoint(60, 40, 40));
                var drawn = terrain._selectedPoints.ToList();
                Assert.True(drawn.Count >= 27);
                DesignInfo design = editor.GetDesign();
                // Leaving the editor saves the design, on the server and in its file; the selection's controls go with it.
                DesignManager.Instance.LeaveEditor();
                Assert.True(AccountsTests.RunUntil(() => !editor.isEditorEnabled && design.isSynced));
                Assert.Empty(GameObject.FindGameObjectsWithTag("ManipulationControls"));
                Assert.Contains("SaveDesign", server.Gateway.Received);
                Assert.True(File.Exists(MakerAssets.PATH_DESIGNS + design.globalUID + ".psv"));
                // The 3D shape editor again; he leaves it.
                ShapeDesignOpenedAndLeft();

                // It is opened again from My designs (its tile's click, then open): at its own size, 32×32×36, each block in its cell.
                var dm = DesignManager.Instance;
                dm.ChangeGallery(dm.buttonMyDesigns);
                GalleryTests.ClickTile(design.globalUID);
                SelectedGalleryItem.Instance.OpenDesign();
                Assert.True(AccountsTests.RunUntil(() => editor.isEditorEnabled && editor.GetDesign().globalUID == design.globalUID && terrain.CountBlocks() > 0));
                for (int i = 0; i < 10; i++) Engine.Step(0.02f);

                Assert.Equal((32, 32, 36), (volume.XSize, volume.YSize, volume.ZSize));
                Assert.Equal(drawn.Count, terrain.CountBlocks());
                Assert.All(drawn, p => Assert.Equal((Color32)Color.red, terrain.GetPaletteColour(volume.GetVoxelAtArrayPosition(p).Value.data)));
                // He types a depth of 40 into the platform's size inputs (the others show its own 32), lays a block more, and leaves (it is saved).
                depth.isSelected = true;
                depth.value = "40";
                depth.isSelected = false;
                Assert.Equal((32, 32, 40), (volume.XSize, volume.YSize, volume.ZSize));
                Stroke(new PicaVoxel.PicaVoxelPoint(10, 10, 36), new PicaVoxel.PicaVoxelPoint(10, 10, 36));
                int kept = terrain.CountBlocks();
                Assert.True(kept > drawn.Count);
                // A depth of 30 typed would cut that block off: the warning asks, and his no keeps the size, also for the next new design.
                depth.isSelected = true;
                depth.value = "30";
                depth.isSelected = false;
                SimplePopup warning = PopupManager.Instance.CurrentPopup;
                for (int i = 0; i < 5; i++) Engine.Step();
                warning.buttonRight.gameObject.SendMessage("OnClick");
                Assert.Equal((32, 32, 40, kept), (volume.XSize, volume.YSize, volume.ZSize, terrain.CountBlocks()));

                // Back at the game door (the challenges tab), the own tile opens the user's maze, not the voxel design; it lays single
                // blocks: the maze sets the slider back as its design loads (MazeMaker.cs:320).
                DesignManager.Instance.LeaveEditor();
                Assert.True(AccountsTests.RunUntil(() => !editor.isEditorEnabled));
                HomeMenu.Instance.challengeTab.OnClick();
                GamesTests.ClickDoor(DoorType.game);
                Assert.True(AccountsTests.RunUntil(() => GameMaker.Instance.gameBrowserPanel.activeSelf));
                GameMaker.Instance.gameBrowserPanel.transform.Find("Button (Create)").GetComponent<UIButton>().OnClick();
                UICamera.Notify(own, "OnClick", null);
                Assert.True(AccountsTests.RunUntil(() => editor.isEditorEnabled && GameMaker.Instance.gameState == GameState.Editing));
                Assert.Equal(maze.globalUID, editor.GetDesign().globalUID);
                for (int i = 0; i < 50; i++) Engine.Step(0.02f);
                int blocks = terrain.CountBlocks();
                Stroke(new PicaVoxel.PicaVoxelPoint(40, 40, 40), new PicaVoxel.PicaVoxelPoint(40, 40, 40));
                Assert.Equal(blocks + 1, terrain.CountBlocks());
                // A new voxel design from My designs starts at the size last typed in a voxel design.
                DesignManager.Instance.LeaveEditor();
                Assert.True(AccountsTests.RunUntil(() => !editor.isEditorEnabled));
                HomeMenu.Instance.myDesignsTab.OnClick();
                CreateVoxelDesign();
                Assert.Equal((32, 32, 40), (volume.XSize, volume.YSize, volume.ZSize));

                // After a fresh start, the voxel design opens from My designs at its new size, each block in its cell.
                DesignManager.Instance.LeaveEditor();
                AccountsTests.StartAgain(server);
                HomeMenu.Instance.myDesignsTab.OnClick();
                GalleryTests.ClickTile(design.globalUID);
                SelectedGalleryItem.Instance.OpenDesign();
                Assert.True(AccountsTests.RunUntil(() => ShapeManager.Instance.isEditorEnabled && World.Instance.modifyTerrain.CountBlocks() == kept));
                volume = World.Instance.modifyTerrain.voxelObject;
                Assert.Equal((32, 32, 40), (volume.XSize, volume.YSize, volume.ZSize));
                Assert.All(drawn, p => Assert.Equal((Color32)Color.red, World.Instance.modifyTerrain.GetPaletteColour(volume.GetVoxelAtArrayPosition(p).Value.data)));
            }
        }

        // A 3D shape design (My designs' create), whose editor sets the volume to its platform's 80 blocks a side.
        internal static void ShapeDesignOpened()
        {
            DesignManager.Instance.StartGoToEditor("Create", null, false, EnuDesignType.Shaper);
            Assert.True(AccountsTests.RunUntil(() => ShapeManager.Instance.isEditorEnabled && World.Instance.modifyTerrain.voxelObject.XSize == 80));
        }

        // The same, left by Escape.
        internal static void ShapeDesignOpenedAndLeft()
        {
            ShapeDesignOpened();
            EditorTests.Press(KeyCode.Escape);
            Assert.True(AccountsTests.RunUntil(() => !ShapeManager.Instance.isEditorEnabled));
        }

        // The editor's create opens a voxel design; it waits until the blocker camera has settled.
        static ModifyTerrain NewVoxelDesign(GameServer.Server server)
        {
            EditorTests.OpenEditor(server.Address);
            return CreateVoxelDesign();
        }

        internal static ModifyTerrain CreateVoxelDesign()
        {
            DesignManager.Instance.StartGoToEditor("Create", null, false, EnuDesignType.Voxel);
            for (int i = 0; i < 50; i++) Engine.Step(0.02f);
            return World.Instance.modifyTerrain;
        }

        // The mouse pressed over one block's place, dragged to another's in steps, and let go.
        internal static void Stroke(PicaVoxel.PicaVoxelPoint from, PicaVoxel.PicaVoxelPoint to)
        {
            Camera view = ReferenceManagerSplash.Instance.editorShapesCamera;
            PicaVoxel.Volume volume = World.Instance.modifyTerrain.voxelObject;
            Vector3 a = view.WorldToScreenPoint(volume.GetVoxelWorldPosition(from.X, from.Y, from.Z)), b = view.WorldToScreenPoint(volume.GetVoxelWorldPosition(to.X, to.Y, to.Z));
            Input.mousePosition = a;
            Engine.Step(0.02f);
            Input.SetMouseButton(0, true);
            Engine.Step(0.02f);
            for (int i = 1; i <= 10; i++)
            {
                Input.mousePosition = Vector3.Lerp(a, b, i / 10f);
                Engine.Step(0.02f);
            }
            Input.SetMouseButton(0, false);
            for (int i = 0; i < 2; i++) Engine.Step(0.02f);
        }

        /// <summary>The mouse wheel turned that many notches (less than 0 zooms out), then a moment for the camera.</summary>
        internal static void Zoom(float notches)
        {
            Input.mouseScrollDelta = new Vector2(0, notches);
            Engine.Step(0.02f);
            Input.mouseScrollDelta = Vector2.zero;
            for (int i = 0; i < 20; i++) Engine.Step(0.02f);
        }

        [Fact]
        public void VoxelsDrawnWithTheMouseTakeThePickedColourAndUndoAndClearTakeThemAway()
        {
            Engine.Reset();
            EditorTests.NewDataRoot();
            using (var server = new GameServer.Server().Start())
            {
                ModifyTerrain terrain = NewVoxelDesign(server);
                PicaVoxel.Volume volume = terrain.voxelObject;
                DesignManager.Instance.ChangeColour(ReferenceManagerStart.Instance.paletteButtons[1]); // the green swatch's click

                // The stroke lays blocks where the mouse's ray meets the far side of the volume; they are the selection.
                Stroke(new PicaVoxel.PicaVoxelPoint(40, 40, 40), new PicaVoxel.PicaVoxelPoint(60, 40, 40));
                int drawn = terrain.CountBlocks();
                Assert.True(drawn >= 5);
                Assert.Equal(drawn, terrain._selectedPoints.Distinct().Count());
                Assert.All(terrain._selectedPoints, p => Assert.Equal((Color32)Color.green, terrain.GetPaletteColour(volume.GetVoxelAtArrayPosition(p).Value.data)));
                Assert.False(ShapePanelManager.Instance.undoButtonShield.activeSelf);

                // Ctrl+Z takes back the last stroke alone, and its blocks leave the selection; Ctrl+Y brings them back.
                Stroke(new PicaVoxel.PicaVoxelPoint(40, 20, 40), new PicaVoxel.PicaVoxelPoint(40, 30, 40));
                int both = terrain.CountBlocks();
                Assert.True(both > drawn);
                EditorTests.Press(KeyCode.Z, KeyCode.LeftControl);
                Assert.Equal(drawn, terrain.CountBlocks());
                Assert.Empty(terrain._selectedPoints);
                EditorTests.Press(KeyCode.Y, KeyCode.LeftControl);
                Assert.Equal(both, terrain.CountBlocks());
                // The undo and redo buttons (under their shields) do the same.
                Assert.True(ShapePanelManager.Instance.redoButtonShield.activeSelf);
                UICamera.Notify(ShapePanelManager.Instance.undoButtonShield.transform.parent.gameObject, "OnClick", null);
                Assert.Equal(drawn, terrain.CountBlocks());
                Assert.False(ShapePanelManager.Instance.redoButtonShield.activeSelf);
                UICamera.Notify(ShapePanelManager.Instance.redoButtonShield.transform.parent.gameObject, "OnClick", null);
                Assert.Equal(both, terrain.CountBlocks());
                // A fast stroke, the mouse moved once, lays each cell of the row of 4 that it passes over (they are the selection); so,
                // zoomed out two wheel notches (a cell a few pixels wide, within the drag's tap threshold), does a stroke over 2 cells.
                Camera fastView = ReferenceManagerSplash.Instance.editorShapesCamera;
                Input.mousePosition = fastView.WorldToScreenPoint(volume.GetVoxelWorldPosition(6, 16, 31));
                Engine.Step(0.02f);
                Input.SetMouseButton(0, true);
                Engine.Step(0.02f);
                Input.mousePosition = fastView.WorldToScreenPoint(volume.GetVoxelWorldPosition(9, 16, 31));
                Engine.Step(0.02f);
                Input.SetMouseButton(0, false);
                for (int i = 0; i < 2; i++) Engine.Step(0.02f);
                Assert.Equal(Enumerable.Range(6, 4).Select(x => new PicaVoxel.PicaVoxelPoint(x, 16, 31)), terrain._selectedPoints.OrderBy(p => p.X));
                Zoom(-2);
                Stroke(new PicaVoxel.PicaVoxelPoint(6, 20, 31), new PicaVoxel.PicaVoxelPoint(7, 20, 31));
                Assert.Equal(new[] { new PicaVoxel.PicaVoxelPoint(6, 20, 31), new PicaVoxel.PicaVoxelPoint(7, 20, 31) }, terrain._selectedPoints.OrderBy(p => p.X));
                Assert.Equal(both + 6, terrain.CountBlocks());
                Zoom(2);

                // The clear button takes every block away, as a step that undo can take back.
                UICamera.Notify(ShapePanelManager.Instance.clearButtonShield.transform.parent.gameObject, "OnClick", null);
                Assert.Equal(0, terrain.CountBlocks());
                Assert.False(ShapePanelManager.Instance.undoButtonShield.activeSelf);
                Assert.True(ShapePanelManager.Instance.clearButtonShield.activeSelf);

                // Those clicks, outside the voxel panel, slid it away through its tab, the block-size panel with it (PanelSlider.cs:245-248);
                // the tab slides them back, one press of it slides them away, and after it reopens them a click outside slides them away.
                PanelSlider panel = ReferenceManagerStart.Instance.slidePanelVoxel;
                GameObject blockSize = ReferenceManagerStart.Instance.blockSizePanel, outside = ShapePanelManager.Instance.undoButtonShield.transform.parent.gameObject;
                System.Action<GameObject> click = go => { UICamera.hoveredObject = go; UICamera.Notify(go, "OnClick", null); }; // the mouse over it
                var unheard = new System.Collections.Generic.List<string>();
                Application.LogCallback log = (text, trace, type) => { if (text.Contains("no receiver")) lock (unheard) unheard.Add(text); };
                Application.logMessageReceived += log;
                Assert.True(AccountsTests.RunUntil(() => !panel.IsVisible && !panel.currentlySliding));
                Assert.False(blockSize.activeSelf);
                click(panel.hideButton);
                Assert.True(AccountsTests.RunUntil(() => panel.IsVisible && !panel.currentlySliding));
                Assert.True(blockSize.activeInHierarchy);
                click(panel.hideButton);
                Assert.True(AccountsTests.RunUntil(() => !panel.IsVisible && !panel.currentlySliding));
                Assert.False(blockSize.activeSelf);
                click(panel.hideButton);
                Assert.True(AccountsTests.RunUntil(() => panel.IsVisible && !panel.currentlySliding));
                click(outside);
                Assert.True(AccountsTests.RunUntil(() => !panel.IsVisible && !panel.currentlySliding));
                Application.logMessageReceived -= log;
                Assert.Empty(unheard);

                // With the panel open, a click at the block-size slider's start lays one block. The subtract tool's click, then a
                // click a quarter block left of its middle (the selection's icons stand off it), still the selection, takes it away; so a
                // click on the middle of a cube of the slider's end (5), which Ctrl+Z brings back.
                click(panel.hideButton);
                Assert.True(AccountsTests.RunUntil(() => panel.IsVisible && !panel.currentlySliding));
                int before = terrain.CountBlocks();
                Stroke(new PicaVoxel.PicaVoxelPoint(20, 60, 40), new PicaVoxel.PicaVoxelPoint(20, 60, 40));
                Assert.Equal(before + 1, terrain.CountBlocks());
                var single = terrain._selectedPoints.Single();
                // The tools stand in the panel, one group: a tool's press leaves it open, and shows that tool alone selected.
                var refs = ReferenceManagerStart.Instance;
                var tools = new[] { refs.selectableCamera, refs.selectableAdd, refs.selectableSubtract, refs.selectablePaint, refs.selectableFillPaint,
                    refs.selectableFace, refs.selectableBoxAdd, refs.selectableBoxSubtract, refs.selectableBoxPaint };
                click(refs.selectableSubtract.gameObject);
                Assert.False(panel.currentlySliding);
                Assert.Equal(new[] { refs.selectableSubtract }, tools.Where(t => t.isSelected));
                EditorTests.Click(volume.GetVoxelWorldPosition(single.X, single.Y, single.Z) - Vector3.right * volume.VoxelSize / 4);
                Assert.Equal(before, terrain.CountBlocks());
                for (int i = 0; i < 20; i++) Engine.Step(0.02f); // a while after the click: no double click
                click(refs.selectableAdd.gameObject);
                ReferenceManagerStart.Instance.blockSizeSlider.value = 1f; // dragged to its end
                Stroke(new PicaVoxel.PicaVoxelPoint(30, 30, 50), new PicaVoxel.PicaVoxelPoint(30, 30, 50));
                Assert.Equal(before + 125, terrain.CountBlocks());
                var cube = terrain._selectedPoints;
                var centre = new PicaVoxel.PicaVoxelPoint((cube.Min(p => p.X) + cube.Max(p => p.X)) / 2, (cube.Min(p => p.Y) + cube.Max(p => p.Y)) / 2, (cube.Min(p => p.Z) + cube.Max(p => p.Z)) / 2);
                click(refs.selectableSubtract.gameObject);
                Stroke(centre, centre);
                Assert.Equal(before, terrain.CountBlocks());
                EditorTests.Press(KeyCode.Z, KeyCode.LeftControl);
                Assert.Equal(before + 125, terrain.CountBlocks());
                // The add tool's click shows it alone selected, and a stroke lays a row. In subtract mode a click on that row (still the
                // selection) takes blocks away as on any block; a click whose ray crosses the volume and meets no block is no step. Nothing
                // selected, no icon of the selection is left to meet a press, and a stroke from the row's start takes blocks away: Ctrl+Z
                // twice then brings them back.
                click(refs.selectableAdd.gameObject);
                Assert.Equal(new[] { refs.selectableAdd }, tools.Where(t => t.isSelected));
                Stroke(new PicaVoxel.PicaVoxelPoint(60, 60, 50), new PicaVoxel.PicaVoxelPoint(30, 60, 50));
                var middle = terrain._selectedPoints[terrain._selectedPoints.Count / 2];
                int laid = terrain.CountBlocks();
                Assert.True(laid > before + 125);
                click(refs.selectableSubtract.gameObject);
                Stroke(middle, middle);
                Assert.True(terrain.CountBlocks() < laid);
                Stroke(new PicaVoxel.PicaVoxelPoint(79, 0, 79), new PicaVoxel.PicaVoxelPoint(79, 0, 79));
                Assert.Empty(GameObject.FindGameObjectsWithTag("ManipulationControls"));
                int left = terrain.CountBlocks();
                Stroke(new PicaVoxel.PicaVoxelPoint(32, 60, 50), new PicaVoxel.PicaVoxelPoint(36, 60, 50));
                Assert.True(terrain.CountBlocks() < left);
                EditorTests.Press(KeyCode.Z, KeyCode.LeftControl);
                EditorTests.Press(KeyCode.Z, KeyCode.LeftControl);
                Assert.Equal(laid, terrain.CountBlocks());

                // Escape closes the open popup, then (the editor's back) leaves the editor: no block-size panel or tools at home, nor in the 3D
                // shape editor next, nor in the doodler.
                EditorTests.Press(KeyCode.Escape);
                EditorTests.Press(KeyCode.Escape);
                Assert.True(AccountsTests.RunUntil(() => !ShapeManager.Instance.isEditorEnabled));
                Assert.False(blockSize.activeInHierarchy || ReferenceManagerStart.Instance.blockSizeSlider.gameObject.activeInHierarchy);
                Assert.DoesNotContain(tools, t => t.gameObject.activeInHierarchy);
                DesignManager.Instance.StartGoToEditor("Create", null, false, EnuDesignType.Shaper);
                Assert.True(AccountsTests.RunUntil(() => ShapeManager.Instance.isEditorEnabled));
                Assert.False(blockSize.activeInHierarchy);
                Assert.DoesNotContain(tools, t => t.gameObject.activeInHierarchy);
                EditorTests.Press(KeyCode.Escape);
                Assert.True(AccountsTests.RunUntil(() => !ShapeManager.Instance.isEditorEnabled));
                DesignManager.Instance.StartGoToEditor("Create", null, false, EnuDesignType.Doodler);
                Assert.True(AccountsTests.RunUntil(() => ShapeManager.Instance.isEditorEnabled));
                Assert.DoesNotContain(tools, t => t.gameObject.activeInHierarchy);
            }
        }

        [Fact]
        public void EachNewBlockEditorStartsInAddModeAfterADesignLeftInSubtractMode()
        {
            Engine.Reset();
            EditorTests.NewDataRoot();
            using (var server = new GameServer.Server().Start())
            {
                // A user who may play games (from the game browser to My designs by its tab) leaves each block editor with the subtract
                // tool's click; the next (a new voxel design, a maze, a kit game) shows the add tool selected, and a click lays a block.
                GamesTests.NewUserAtGameBrowser(server);
                HomeMenu.Instance.myDesignsTab.OnClick();
                GameObject subtract = ReferenceManagerStart.Instance.selectableSubtract.gameObject;
                void LeaveInSubtractMode()
                {
                    UICamera.hoveredObject = subtract;
                    UICamera.Notify(subtract, "OnClick", null);
                    EditorTests.Press(KeyCode.Escape); // the editor's back
                    Assert.True(AccountsTests.RunUntil(() => !ShapeManager.Instance.isEditorEnabled));
                }
                void OpenStarter(params string[] browserButtons)
                {
                    foreach (string button in browserButtons)
                        GameMaker.Instance.gameBrowserPanel.transform.Find(button).GetComponent<UIButton>().OnClick();
                    GameBrowser.Instance.templateItems[0].SendMessage("OnClick");
                    Assert.True(AccountsTests.RunUntil(() => ShapeManager.Instance.isEditorEnabled && GameMaker.Instance.gameState == GameState.Editing));
                    for (int i = 0; i < 50; i++) Engine.Step(0.02f);
                }
                void LaysBlocksInAddMode()
                {
                    Assert.True(ReferenceManagerStart.Instance.selectableAdd.isSelected);
                    ModifyTerrain terrain = World.Instance.modifyTerrain;
                    int blocks = terrain.CountBlocks();
                    Stroke(new PicaVoxel.PicaVoxelPoint(40, 40, 40), new PicaVoxel.PicaVoxelPoint(40, 40, 40));
                    Assert.Equal(blocks + 1, terrain.CountBlocks());
                }
                CreateVoxelDesign();
                LeaveInSubtractMode();
                CreateVoxelDesign();
                LaysBlocksInAddMode();
                LeaveInSubtractMode();
                // A maze, from the game door (the challenges tab) and the maps browser's create; left, the browser shows again, where its
                // game kit button leads to a kit game.
                HomeMenu.Instance.challengeTab.OnClick();
                GamesTests.ClickDoor(DoorType.game);
                Assert.True(AccountsTests.RunUntil(() => GameMaker.Instance.gameBrowserPanel.activeSelf));
                OpenStarter("Button (Create)");
                LaysBlocksInAddMode();
                LeaveInSubtractMode();
                Assert.True(GameMaker.Instance.gameBrowserPanel.activeSelf);
                OpenStarter("Button (GameKit)", "Button (Create)");
                Assert.Same(GameMaker.Instance.games[1], GameMaker.Instance.activeGame);
                LaysBlocksInAddMode();
            }
        }

        [Fact]
        public void SelectedVoxelsAreFlippedDuplicatedAndDroppedAsTheMenuIconsDo()
        {
            Engine.Reset();
            EditorTests.NewDataRoot();
            using (var server = new GameServer.Server().Start())
            {
                ModifyTerrain terrain = NewVoxelDesign(server);
                PicaVoxel.Volume volume = terrain.voxelObject;
                Stroke(new PicaVoxel.PicaVoxelPoint(40, 40, 40), new PicaVoxel.PicaVoxelPoint(60, 40, 40));
                var drawn = terrain._selectedPoints.ToList();
                int minX = drawn.Min(p => p.X), maxX = drawn.Max(p => p.X), minY = drawn.Min(p => p.Y);

                // The flip icon's release: mirrored left to right within the selection's box.
                terrain.FlipShape();
                Assert.Equal(drawn.Select(p => (minX + maxX - p.X, p.Y, p.Z)).OrderBy(p => p), terrain._selectedPoints.Select(p => (p.X, p.Y, p.Z)).OrderBy(p => p));
                Assert.Equal(drawn.Count, terrain.CountBlocks());
                // The duplicate icon's: a copy beside it, which becomes the selection.
                terrain.DuplicateShape();
                Assert.Equal(2 * drawn.Count, terrain.CountBlocks());
                Assert.True(terrain._selectedPoints.Min(p => p.X) > maxX || terrain._selectedPoints.Max(p => p.X) < minX);
                // The raise icon's: the selection comes down to the floor; undo puts it back.
                terrain.ResetRaise();
                Assert.Equal(0, terrain._selectedPoints.Min(p => p.Y));
                Assert.Equal(2 * drawn.Count, terrain.CountBlocks());
                terrain.Undo();
                Assert.Equal(minY, Enumerable.Range(0, volume.YSize).First(y => Enumerable.Range(0, volume.XSize).Any(x => Enumerable.Range(0, volume.ZSize).Any(z => volume.GetVoxelAtArrayPosition(new PicaVoxel.PicaVoxelPoint(x, y, z)).Value.Active))));
                // A row laid at the top, the raise control's tap: it comes down to the floor; a row laid above it, the tap: it comes down
                // onto the first (y 1), and raise dragged down then does not move it into the first: no block lost.
                int count = terrain.CountBlocks();
                for (int i = 0; i < 2; i++)
                {
                    for (int j = 0; j < 20; j++) Engine.Step(0.02f);
                    Stroke(new PicaVoxel.PicaVoxelPoint(20, volume.YSize - 1, 15), new PicaVoxel.PicaVoxelPoint(24, volume.YSize - 1, 15));
                    EditorTests.ClickIcon("RaiseIcon");
                }
                Assert.All(terrain._selectedPoints, p => Assert.Equal(1, p.Y));
                Assert.Equal(count + 2 * terrain._selectedPoints.Count, count = terrain.CountBlocks());
                Vector3 raiseIcon = EditorTests.Icon(ShapeManager.Instance.transform.Find("menu icons/RaiseIcon").gameObject);
                EditorTests.Drag(raiseIcon, raiseIcon - new Vector3(0, 5, 0));
                Assert.Equal(count, terrain.CountBlocks());
                // A row at the volume's top, raised (the menu control's tap, raise dragged up): none of its blocks lost, the row still
                // selected. (A turn that takes a block past the top is refused by the same check in MoveSelection.)
                int top = volume.YSize - 1, before = terrain.CountBlocks();
                for (int i = 0; i < 20; i++) Engine.Step(0.02f);
                Stroke(new PicaVoxel.PicaVoxelPoint(10, top, 5), new PicaVoxel.PicaVoxelPoint(14, top, 5));
                var atTop = terrain._selectedPoints.ToList();
                Assert.All(atTop, p => Assert.Equal(top, p.Y));
                for (int i = 0; i < 20; i++) Engine.Step(0.02f);
                EditorTests.Click(EditorTests.Icon(ShapeManager.Instance.cachedShapeUIs[ShapeUIType.MenuIcon]));
                GameObject raise = ShapeManager.Instance.transform.Find("menu icons/RaiseIcon").gameObject;
                EditorTests.Drag(EditorTests.Icon(raise), EditorTests.Icon(raise) + new Vector3(0, 5, 0));
                Assert.Equal(before + atTop.Count, terrain.CountBlocks());
                Assert.Equal(atTop, terrain._selectedPoints);
                // The turn control dragged round the selection's middle as drawn, a quarter and a bit anticlockwise: a row (laid under
                // the top row, one block of which is selected first) turns a quarter, its blocks along another axis; dragged clockwise
                // (a quarter and a bit), it is back where it was, one step that Ctrl+Z takes back.
                void Turn(float degrees)
                {
                    Camera view = ReferenceManagerSplash.Instance.editorShapesCamera;
                    Vector3 middle = view.WorldToScreenPoint(terrain._selectedPoints.Aggregate(Vector3.zero, (sum, p) => sum + volume.GetVoxelWorldPosition(p.X, p.Y, p.Z)) / terrain._selectedPoints.Count);
                    Vector3 from = view.WorldToScreenPoint(EditorTests.Icon(ShapeManager.Instance.cachedShapeUIs[ShapeUIType.RotateIcon])) - middle;
                    middle.z = from.z = 0;
                    Input.mousePosition = middle + from;
                    for (int i = 0; i < 20; i++) Engine.Step(0.02f);
                    Input.SetMouseButton(0, true);
                    for (int i = 0; i <= 20; i++)
                    {
                        Input.mousePosition = middle + Quaternion.Euler(0, 0, degrees * i / 20) * from;
                        Engine.Step(0.02f);
                    }
                    Input.SetMouseButton(0, false);
                    for (int i = 0; i < 3; i++) Engine.Step(0.02f);
                }
                for (int i = 0; i < 20; i++) Engine.Step(0.02f);
                EditorTests.Click(volume.GetVoxelWorldPosition(10, top, 5));
                for (int i = 0; i < 20; i++) Engine.Step(0.02f);
                Stroke(new PicaVoxel.PicaVoxelPoint(13, top - 1, 5), new PicaVoxel.PicaVoxelPoint(14, top - 1, 5));
                var laid = terrain._selectedPoints.OrderBy(p => (p.X, p.Y, p.Z)).ToList();
                Assert.Single(laid.Select(p => p.Y).Distinct());
                Turn(110);
                var turned = terrain._selectedPoints.OrderBy(p => (p.X, p.Y, p.Z)).ToList();
                Assert.Equal(laid.Count, turned.Distinct().Count(p => volume.GetVoxelAtArrayPosition(p).Value.Active));
                Assert.Single(turned.Select(p => p.X).Distinct());
                Turn(-110);
                Assert.Equal(laid, terrain._selectedPoints.OrderBy(p => (p.X, p.Y, p.Z)));
                EditorTests.Press(KeyCode.Z, KeyCode.LeftControl);
                Assert.All(turned, p => Assert.True(volume.GetVoxelAtArrayPosition(p).Value.Active));
                Assert.Equal(before + atTop.Count + laid.Count, terrain.CountBlocks());
                // Quarters the same way keep to the same two boxes: a shape laid on the back wall, dragged round its middle two quarters
                // anticlockwise, keeps its box, and two more put it back on its own cells.
                for (int i = 0; i < 20; i++) Engine.Step(0.02f);
                Stroke(new PicaVoxel.PicaVoxelPoint(20, 22, top), new PicaVoxel.PicaVoxelPoint(22, 22, top));
                var quarterShape = terrain._selectedPoints.OrderBy(p => (p.X, p.Y, p.Z)).ToList();
                (int, int, int, int) QuarterBox() => (terrain._selectedPoints.Min(p => p.X), terrain._selectedPoints.Max(p => p.X), terrain._selectedPoints.Min(p => p.Y), terrain._selectedPoints.Max(p => p.Y));
                var quarterBox = QuarterBox();
                Turn(200);
                Assert.Equal(quarterBox, QuarterBox());
                Turn(200);
                Assert.Equal(quarterShape, terrain._selectedPoints.OrderBy(p => (p.X, p.Y, p.Z)));
                // A row of two at the volume's top turned a quarter clockwise (a 100° drag) is made down from the top; turned back and let
                // down to the floor (the raise control's tap), a quarter anticlockwise is made up from it: each where its half cell keeps
                // it in the volume, no block lost.
                for (int i = 0; i < 20; i++) Engine.Step(0.02f);
                Stroke(new PicaVoxel.PicaVoxelPoint(4, top, 20), new PicaVoxel.PicaVoxelPoint(5, top, 20));
                int quarterBlocks = terrain.CountBlocks();
                Turn(-100);
                Assert.Single(terrain._selectedPoints.Select(p => p.X).Distinct());
                Assert.Equal(new[] { top - 1, top }, terrain._selectedPoints.Select(p => p.Y).OrderBy(y => y));
                Turn(100);
                EditorTests.ClickIcon("RaiseIcon");
                Turn(100);
                Assert.Single(terrain._selectedPoints.Select(p => p.X).Distinct());
                Assert.Equal(new[] { 0, 1 }, terrain._selectedPoints.Select(p => p.Y).OrderBy(y => y));
                Assert.Equal(quarterBlocks, terrain.CountBlocks());
                // The turn control drawn near a short row's middle (the view zoomed out three wheel notches, so that it stands under
                // 50 px from it) counts the drag from its press: a 100° drag round the middle turns the row a quarter, into a column,
                // its blocks kept (the view zoomed back).
                for (int i = 0; i < 20; i++) Engine.Step(0.02f);
                Stroke(new PicaVoxel.PicaVoxelPoint(24, 26, top), new PicaVoxel.PicaVoxelPoint(27, 26, top));
                var nearTurnRow = terrain._selectedPoints.ToList();
                int nearTurnBlocks = terrain.CountBlocks();
                Zoom(-3);
                Camera nearTurnView = ReferenceManagerSplash.Instance.editorShapesCamera;
                Vector3 nearTurnMiddle = nearTurnRow.Aggregate(Vector3.zero, (sum, p) => sum + volume.GetVoxelWorldPosition(p.X, p.Y, p.Z)) / nearTurnRow.Count;
                Assert.True(Vector2.Distance(nearTurnView.WorldToScreenPoint(nearTurnMiddle), nearTurnView.WorldToScreenPoint(EditorTests.Icon(ShapeManager.Instance.cachedShapeUIs[ShapeUIType.RotateIcon]))) < 50);
                Turn(100);
                Zoom(3);
                Assert.Single(terrain._selectedPoints.Select(p => p.X).Distinct());
                Assert.Equal(nearTurnRow.Count, terrain._selectedPoints.Select(p => p.Y).Distinct().Count());
                Assert.Equal(nearTurnBlocks, terrain.CountBlocks());

                // The capture icon's click: the selected blocks' outer faces become a shape in the capture panel.
                Stroke(new PicaVoxel.PicaVoxelPoint(40, 20, 40), new PicaVoxel.PicaVoxelPoint(60, 20, 40));
                drawn = terrain._selectedPoints.ToList();
                EditorTests.ClickIcon("CaptureIcon");
                var captured = ShapeCapture.Instance.CurrentMesh;
                Assert.True(ShapeCapture.Instance.rootPanel.activeSelf);
                // Six sides of two triangles a block, less the side that each neighbour covers.
                int covered = drawn.Sum(p => drawn.Count(q => Mathf.Abs(p.X - q.X) + Mathf.Abs(p.Y - q.Y) + Mathf.Abs(p.Z - q.Z) == 1));
                Assert.Equal(36 * drawn.Count - 6 * covered, captured.triangles.Length);
                // Keep: the shape goes into the voxel drawer's grid; the design keeps its blocks alone, and the next
                // stroke and menu click work, with no exception logged.
                var failures = new System.Collections.Generic.List<string>();
                Application.LogCallback log = (text, trace, type) => { if (type == LogType.Exception || text.Contains("LockedShape")) lock (failures) failures.Add(text); };
                Application.logMessageReceived += log;
                ShapeCapture.Instance.Capture();
                OnDragShape tile = ReferenceManagerStart.Instance.shape3DInVoxelGrid.GetComponentsInChildren<OnDragShape>(true).Single(s => s.uniqueID == captured.uniqueID);
                Assert.Empty(ShapeManager.Instance.shapeCanvas.shapesDict);
                // The captured blocks deleted, a tap on the kept shape's tile puts them back, as a step that Ctrl+Z takes back.
                var kept = drawn;
                EditorTests.ClickIcon("DeleteIcon");
                int blocks = terrain.CountBlocks();
                Assert.DoesNotContain(kept, p => volume.GetVoxelAtArrayPosition(p).Value.Active);
                UICamera.Notify(tile.gameObject, "OnPress", true);
                UICamera.Notify(tile.gameObject, "OnPress", false);
                Assert.True(AccountsTests.RunUntil(() => terrain.CountBlocks() > blocks));
                Assert.Equal(blocks + kept.Count, terrain.CountBlocks());
                Assert.All(kept, p => Assert.True(volume.GetVoxelAtArrayPosition(p).Value.Active));
                Assert.Empty(ShapeManager.Instance.shapeCanvas.shapesDict);
                EditorTests.Press(KeyCode.Z, KeyCode.LeftControl);
                Assert.Equal(blocks, terrain.CountBlocks());
                for (int i = 0; i < 20; i++) Engine.Step(0.02f); // a while after the last click: no double click
                Stroke(new PicaVoxel.PicaVoxelPoint(40, 10, 40), new PicaVoxel.PicaVoxelPoint(60, 10, 40));
                drawn = terrain._selectedPoints.ToList();
                Assert.True(drawn.Count >= 5);
                Assert.Equal(blocks + drawn.Count, terrain.CountBlocks());
                EditorTests.ClickIcon("DeleteIcon");
                Assert.Equal(blocks, terrain.CountBlocks());
                // Deleted by the menu, or undone, a selection leaves none of its controls, and the next press on a block meets it: a row
                // laid again, a click on its middle block selects that block, deleted by the menu; a click where its extrude control stood
                // meets the row's next block and lays a block on it, which Ctrl+Z takes away.
                System.Action noControls = () => Assert.Empty(GameObject.FindGameObjectsWithTag("ManipulationControls"));
                noControls();
                for (int i = 0; i < 20; i++) Engine.Step(0.02f);
                Stroke(new PicaVoxel.PicaVoxelPoint(40, 10, 40), new PicaVoxel.PicaVoxelPoint(60, 10, 40));
                var row = terrain._selectedPoints[terrain._selectedPoints.Count / 2];
                for (int i = 0; i < 20; i++) Engine.Step(0.02f);
                EditorTests.Click(volume.GetVoxelWorldPosition(row.X, row.Y, row.Z));
                Assert.Equal(new[] { row }, terrain._selectedPoints);
                Vector3 extrude = EditorTests.Icon(ShapeManager.Instance.cachedShapeUIs[ShapeUIType.MenuIcon].transform.Find("ExtrudeIcon").gameObject);
                EditorTests.ClickIcon("DeleteIcon");
                noControls();
                int left = terrain.CountBlocks();
                for (int i = 0; i < 20; i++) Engine.Step(0.02f);
                EditorTests.Click(extrude);
                Assert.Equal(left + 1, terrain.CountBlocks());
                EditorTests.Press(KeyCode.Z, KeyCode.LeftControl);
                noControls();
                EditorTests.Press(KeyCode.Z, KeyCode.LeftControl);
                EditorTests.Press(KeyCode.Z, KeyCode.LeftControl);
                Assert.Equal(blocks, terrain.CountBlocks());
                // After the next login (which uploads the capture), its tile is still in the voxel drawer, a voxel mesh that
                // puts the blocks back.
                EditorTests.LogInAgain();
                Assert.True(AccountsTests.RunUntil(() => server.Gateway.Received.Contains("AddMesh")));
                Assert.Equal(MeshType.Voxel, MeshManager.Instance.GetMeshData(captured.uniqueID).meshType);
                tile = ReferenceManagerStart.Instance.shape3DInVoxelGrid.GetComponentsInChildren<OnDragShape>(true).Single(s => s.uniqueID == captured.uniqueID);
                UICamera.Notify(tile.gameObject, "OnPress", true);
                UICamera.Notify(tile.gameObject, "OnPress", false);
                Assert.True(AccountsTests.RunUntil(() => terrain.CountBlocks() == blocks + kept.Count));
                // Extrude's control dragged up on past the volume's top: the selection's top layer is built up to the top and
                // stops there, and the drag's steps past it record nothing, so one Ctrl+Z takes back the top layer alone.
                for (int i = 0; i < 20; i++) Engine.Step(0.02f);
                Stroke(new PicaVoxel.PicaVoxelPoint(40, 30, 40), new PicaVoxel.PicaVoxelPoint(44, 30, 40));
                int highest = terrain._selectedPoints.Max(p => p.Y);
                var ends = terrain._selectedPoints.Where(p => p.Y == highest).ToList();
                System.Func<PicaVoxel.PicaVoxelPoint, int, bool> filled = (p, y) => volume.GetVoxelAtArrayPosition(new PicaVoxel.PicaVoxelPoint(p.X, y, p.Z)).Value.Active;
                Vector3 extrudeIcon = EditorTests.Icon(ShapeManager.Instance.cachedShapeUIs[ShapeUIType.MenuIcon].transform.Find("ExtrudeIcon").gameObject);
                EditorTests.Drag(extrudeIcon, extrudeIcon + Vector3.up * 100);
                Assert.All(ends, p => Assert.True(filled(p, top) && filled(p, top - 1)));
                EditorTests.Press(KeyCode.Z, KeyCode.LeftControl);
                Assert.All(ends, p => Assert.True(!filled(p, top) && filled(p, top - 1)));
                // The scale control dragged outward on a column up the back wall to the volume's top (drawn quickly, with a gap): a
                // step that would take a block past the top is not made, so none is lost or moved, and records nothing: one Ctrl+Z
                // takes back the column's stroke.
                blocks = terrain.CountBlocks();
                for (int i = 0; i < 20; i++) Engine.Step(0.02f);
                Stroke(new PicaVoxel.PicaVoxelPoint(4, top - 4, top), new PicaVoxel.PicaVoxelPoint(4, top, top));
                var column = terrain._selectedPoints.ToList();
                Vector3 scale = EditorTests.Icon(ShapeManager.Instance.cachedShapeUIs[ShapeUIType.ScaleIcon]);
                EditorTests.Drag(scale, scale + new Vector3(5, -5, 0));
                Assert.Equal(column, terrain._selectedPoints);
                EditorTests.Press(KeyCode.Z, KeyCode.LeftControl);
                Assert.Equal(blocks, terrain.CountBlocks());
                // The scale control dragged toward the corner of a row one block thick: the row is shorter and still one block thick.
                for (int i = 0; i < 20; i++) Engine.Step(0.02f);
                Stroke(new PicaVoxel.PicaVoxelPoint(20, 5, top), new PicaVoxel.PicaVoxelPoint(25, 5, top));
                var shrinkRow = terrain._selectedPoints.ToList();
                Vector3 shrinkScale = EditorTests.Icon(ShapeManager.Instance.cachedShapeUIs[ShapeUIType.ScaleIcon]);
                EditorTests.Drag(shrinkScale, volume.GetVoxelWorldPosition(shrinkRow.Min(p => p.X), 5, top));
                Assert.InRange(terrain._selectedPoints.Count, 1, shrinkRow.Count - 1);
                Assert.All(terrain._selectedPoints, p => Assert.True(p.Y == 5 && p.Z == top && volume.GetVoxelAtArrayPosition(p).Value.Active));
                // The L x6-9 y22 with its arm x9 y23-25 laid on the back wall in one stroke, its scale control dragged 1.8 blocks
                // toward its corner (one step): a 3x3 L, its arm on the box's far side kept.
                Vector3 ScaleLAt(int x, int y) => ReferenceManagerSplash.Instance.editorShapesCamera.WorldToScreenPoint(1.5f * volume.GetVoxelWorldPosition(x, y, top) - 0.5f * volume.GetVoxelWorldPosition(x, y, top - 1)); // on the wall
                void StrokeL(int x0, int y0, int x1, int y1) // along the row from x0 to x1, then up the arm to y1
                {
                    for (int i = 0; i < 20; i++) Engine.Step(0.02f);
                    Input.mousePosition = ScaleLAt(x0, y0);
                    Input.SetMouseButton(0, true);
                    for (int i = 0; i <= 20; i++)
                    {
                        Input.mousePosition = i <= 10 ? Vector3.Lerp(ScaleLAt(x0, y0), ScaleLAt(x1, y0), i / 10f) : Vector3.Lerp(ScaleLAt(x1, y0), ScaleLAt(x1, y1), (i - 10) / 10f);
                        Engine.Step(0.02f);
                    }
                    Input.SetMouseButton(0, false);
                    Engine.Step(0.02f);
                }
                StrokeL(6, 22, 9, 25);
                Assert.Equal(7, terrain._selectedPoints.Count);
                ScaleDrag(6, 22, -1.8f);
                Assert.Equal(new[] { (6, 22, top), (7, 22, top), (8, 22, top), (8, 23, top), (8, 24, top) }, terrain._selectedPoints.Select(p => (p.X, p.Y, p.Z)).OrderBy(p => p));
                // An L 4 wide and 3 high (x10-13 y14, its arm x13 y15-16) laid the same way, its scale control dragged outward one step:
                // a 5x4 L, its arm on the far side and its notch empty; Ctrl+Z gives the old L back.
                void ScaleDrag(int x, int y, float blocks) // the scale control dragged from the selection's corner x, y (toward it for blocks < 0)
                {
                    Vector3 scaleAt = EditorTests.Icon(ShapeManager.Instance.cachedShapeUIs[ShapeUIType.ScaleIcon]);
                    EditorTests.Drag(scaleAt, scaleAt + (scaleAt - volume.GetVoxelWorldPosition(x, y, top)).normalized * blocks * volume.VoxelSize);
                }
                StrokeL(10, 14, 13, 16);
                var growL = terrain._selectedPoints.Select(p => (p.X, p.Y, p.Z)).OrderBy(p => p).ToList();
                ScaleDrag(10, 14, 1.8f);
                Assert.Equal(new[] { (10, 14, top), (11, 14, top), (12, 14, top), (13, 14, top), (14, 14, top), (14, 15, top), (14, 16, top), (14, 17, top) }, terrain._selectedPoints.Select(p => (p.X, p.Y, p.Z)).OrderBy(p => p));
                EditorTests.Press(KeyCode.Z, KeyCode.LeftControl);
                Assert.Equal(growL, Enumerable.Range(10, 5).SelectMany(x => Enumerable.Range(14, 4).Select(y => (x, y, top))).Where(p => volume.GetVoxelAtArrayPosition(new PicaVoxel.PicaVoxelPoint(p.x, p.y, top)).Value.Active));
                // A 4x3 L (x0-3 y2, its arm x3 y3-4) dragged one step outward, then, in a separate drag, one step toward its corner: the
                // same L on the same cells. Another dragged outward four blocks in the drag's ten small moves: the 8x6 L, each block 2x2,
                // as in one move.
                StrokeL(0, 2, 3, 4);
                var scaleL = terrain._selectedPoints.Select(p => (p.X, p.Y, p.Z)).OrderBy(p => p).ToList();
                ScaleDrag(0, 2, 1.8f);
                ScaleDrag(0, 2, -1.8f);
                Assert.Equal(scaleL, terrain._selectedPoints.Select(p => (p.X, p.Y, p.Z)).OrderBy(p => p));
                StrokeL(0, 8, 3, 10);
                ScaleDrag(0, 8, 4.5f);
                Assert.Equal(Enumerable.Range(0, 8).SelectMany(x => Enumerable.Range(8, 6).Select(y => (x, y, top))).Where(p => p.y < 10 || p.x > 5), terrain._selectedPoints.Select(p => (p.X, p.Y, p.Z)).OrderBy(p => p));
                // A 3x2 L (x16-18 y18, its arm x18 y19) whose scale control is dragged out three steps and back to the press in one
                // press: the same L on the same cells.
                void PressDrag(Vector3 pressFrom, Vector3 pressTo, System.Action pressHeld = null) // from the press to pressTo and back
                {
                    Camera pressView = ReferenceManagerSplash.Instance.editorShapesCamera;
                    EditorTests.Drag(pressFrom, pressTo, () =>
                    {
                        pressHeld?.Invoke();
                        for (int i = 9; i >= 0; i--)
                        {
                            Input.mousePosition = Vector3.Lerp(pressView.WorldToScreenPoint(pressFrom), pressView.WorldToScreenPoint(pressTo), i / 10f);
                            Engine.Step(0.02f);
                        }
                    });
                }
                StrokeL(16, 18, 18, 19);
                var pressL = terrain._selectedPoints.Select(p => (p.X, p.Y, p.Z)).OrderBy(p => p).ToList();
                Vector3 pressScale = EditorTests.Icon(ShapeManager.Instance.cachedShapeUIs[ShapeUIType.ScaleIcon]);
                PressDrag(pressScale, pressScale + (pressScale - volume.GetVoxelWorldPosition(16, 18, top)).normalized * 3.5f * volume.VoxelSize);
                Assert.Equal(pressL, terrain._selectedPoints.Select(p => (p.X, p.Y, p.Z)).OrderBy(p => p));
                // A column x16 y23-26 whose scale control is dragged past its corner as far again: a single block at the corner; back out
                // to the press in the same press: the column again.
                for (int i = 0; i < 20; i++) Engine.Step(0.02f);
                Stroke(new PicaVoxel.PicaVoxelPoint(16, 22, top), new PicaVoxel.PicaVoxelPoint(16, 25, top));
                var pressColumn = terrain._selectedPoints.OrderBy(p => p.Y).ToList();
                pressScale = EditorTests.Icon(ShapeManager.Instance.cachedShapeUIs[ShapeUIType.ScaleIcon]);
                PressDrag(pressScale, 2 * volume.GetVoxelWorldPosition(pressColumn[0].X, pressColumn[0].Y, top) - pressScale, () => Assert.Equal(new[] { pressColumn[0] }, terrain._selectedPoints));
                Assert.Equal(pressColumn, terrain._selectedPoints.OrderBy(p => p.Y));
                // A single block laid on the back wall, its scale control dragged outward two steps: the 3x3x3 cube, its back on the wall
                // (grown toward the front, as upward).
                StrokeL(17, 29, 17, 29);
                ScaleDrag(17, 29, 4.5f);
                var wallCube = Enumerable.Range(17, 3).SelectMany(x => Enumerable.Range(29, 3).SelectMany(y => Enumerable.Range(top - 2, 3).Select(z => (x, y, z)))).ToList();
                Assert.Equal(wallCube, terrain._selectedPoints.Select(p => (p.X, p.Y, p.Z)).OrderBy(p => p));
                // Dragged 400 px on, past the volume's top, in the mouse's small moves: each step is refused before a cell is built, so the
                // drag ends in a moment, the cube as it was.
                Camera wallView = ReferenceManagerSplash.Instance.editorShapesCamera;
                Vector3 wallFrom = wallView.WorldToScreenPoint(EditorTests.Icon(ShapeManager.Instance.cachedShapeUIs[ShapeUIType.ScaleIcon]));
                Vector3 wallAway = wallFrom - wallView.WorldToScreenPoint(volume.GetVoxelWorldPosition(17, 29, top));
                wallAway.z = 0;
                for (int i = 0; i < 20; i++) Engine.Step(0.02f);
                Input.mousePosition = wallFrom;
                Input.SetMouseButton(0, true);
                Engine.Step(0.02f);
                var wallTime = System.Diagnostics.Stopwatch.StartNew();
                for (int i = 1; i <= 100 && wallTime.ElapsedMilliseconds < 20000; i++)
                {
                    Input.mousePosition = wallFrom + wallAway.normalized * 4 * i;
                    Engine.Step(0.02f);
                }
                Input.SetMouseButton(0, false);
                for (int i = 0; i < 3; i++) Engine.Step(0.02f);
                Assert.InRange(wallTime.ElapsedMilliseconds, 0, 20000);
                Assert.Equal(wallCube, terrain._selectedPoints.Select(p => (p.X, p.Y, p.Z)).OrderBy(p => p));
                // Dragged back two steps: the block on its own cell.
                ScaleDrag(17, 29, -4.5f);
                Assert.Equal(new[] { (17, 29, top) }, terrain._selectedPoints.Select(p => (p.X, p.Y, p.Z)));
                // A row of 5 (x26-30 y3) laid in the way of a 4x3 L (x24-27 y2, its arm x24 y3-4), the L's scale control dragged outward
                // over it and back within one drag: the steps that would lay a block on the row are not made, and its blocks all stay,
                // not selected.
                StrokeL(26, 3, 30, 3);
                var otherRow = terrain._selectedPoints.ToList();
                StrokeL(27, 2, 24, 4);
                Vector3 otherScale = EditorTests.Icon(ShapeManager.Instance.cachedShapeUIs[ShapeUIType.ScaleIcon]);
                PressDrag(otherScale, otherScale + (otherScale - volume.GetVoxelWorldPosition(24, 2, top)).normalized * 5.5f * volume.VoxelSize);
                Assert.All(otherRow, p => Assert.True(volume.GetVoxelAtArrayPosition(p).Value.Active && !terrain._selectedPoints.Contains(p)));
                // A row of blocks along one face (one block high): the menu and move controls nearly meet, yet each icon
                // keeps its own spot (a click on capture opens the capture panel and deletes nothing).
                for (int i = 0; i < 20; i++) Engine.Step(0.02f);
                Stroke(new PicaVoxel.PicaVoxelPoint(40, 60, 40), new PicaVoxel.PicaVoxelPoint(44, 60, 40));
                blocks = terrain.CountBlocks();
                Assert.Single(terrain._selectedPoints.Select(p => p.Y).Distinct());
                Assert.False(ShapeCapture.Instance.rootPanel.activeSelf);
                EditorTests.ClickIcon("CaptureIcon");
                Assert.True(ShapeCapture.Instance.rootPanel.activeSelf);
                Assert.Equal(blocks, terrain.CountBlocks());
                // A drag of a selection's control keeps the selection at its release, wherever the mouse is: a row laid beside a
                // column, its extrude control dragged up (a layer built past the tap's reach) and let go over the column.
                ShapeCapture.Instance.Cancel(); // the capture panel's cancel
                for (int i = 0; i < 20; i++) Engine.Step(0.02f);
                Stroke(new PicaVoxel.PicaVoxelPoint(6, 13, 31), new PicaVoxel.PicaVoxelPoint(6, 18, 31));
                for (int i = 0; i < 20; i++) Engine.Step(0.02f);
                Stroke(new PicaVoxel.PicaVoxelPoint(10, 15, 31), new PicaVoxel.PicaVoxelPoint(14, 15, 31));
                var rowBeside = terrain._selectedPoints.ToList();
                System.Func<Vector3> extrudeControl = () => EditorTests.Icon(ShapeManager.Instance.cachedShapeUIs[ShapeUIType.MenuIcon].transform.Find("ExtrudeIcon").gameObject);
                EditorTests.Drag(extrudeControl(), extrudeControl() + Vector3.up * 2.5f);
                Assert.All(rowBeside, p => Assert.Contains(p, terrain._selectedPoints));
                Assert.True(terrain._selectedPoints.Count > rowBeside.Count);
                // Each drag starts afresh: two drags of it that each make less than a block past the tap's reach build nothing.
                blocks = terrain.CountBlocks();
                EditorTests.Drag(extrudeControl(), extrudeControl() + Vector3.up * 1.7f);
                EditorTests.Drag(extrudeControl(), extrudeControl() + Vector3.up * 1.5f);
                Assert.Equal(blocks, terrain.CountBlocks());
                // A tap on the menu control keeps the selection, though a block of another row is drawn behind the control: a row laid
                // where the next row's menu control stands, that row laid, its menu control tapped twice (the menu shut, then open).
                for (int i = 0; i < 20; i++) Engine.Step(0.02f);
                Stroke(new PicaVoxel.PicaVoxelPoint(18, 15, 31), new PicaVoxel.PicaVoxelPoint(22, 15, 31));
                for (int i = 0; i < 20; i++) Engine.Step(0.02f);
                Stroke(new PicaVoxel.PicaVoxelPoint(24, 10, 31), new PicaVoxel.PicaVoxelPoint(27, 10, 31));
                var menuTapRow = terrain._selectedPoints.ToList();
                for (int menuTap = 0; menuTap < 2; menuTap++)
                {
                    bool menuTapOpen = ShapeManager.Instance.MenuOpen;
                    for (int i = 0; i < 20; i++) Engine.Step(0.02f);
                    EditorTests.Click(EditorTests.Icon(ShapeManager.Instance.cachedShapeUIs[ShapeUIType.MenuIcon]));
                    Assert.NotEqual(menuTapOpen, ShapeManager.Instance.MenuOpen);
                    Assert.Equal(menuTapRow, terrain._selectedPoints);
                }
                Application.logMessageReceived -= log;
                Assert.Empty(failures);
            }
        }

        [Fact]
        public void AfterALogOutTheNextNewUsersDrawersHoldTheDefaultsAndNotTheFirstUsersCapture()
        {
            Engine.Reset();
            EditorTests.NewDataRoot();
            using (var server = new GameServer.Server().Start())
            {
                // The first user keeps a capture: its tile is in the voxel drawer.
                NewVoxelDesign(server);
                Stroke(new PicaVoxel.PicaVoxelPoint(40, 20, 40), new PicaVoxel.PicaVoxelPoint(60, 20, 40));
                EditorTests.ClickIcon("CaptureIcon");
                string captured = ShapeCapture.Instance.CurrentMesh.uniqueID;
                ShapeCapture.Instance.Capture();
                System.Func<GameObject, string[]> tiles = g => g.GetComponentsInChildren<OnDragShape>(true).Select(s => s.uniqueID).ToArray();
                GameObject voxels = ReferenceManagerStart.Instance.shape3DInVoxelGrid, shapes = ReferenceManagerStart.Instance.shape3DInShapePanelGrid;
                Assert.Contains(captured, tiles(voxels));
                OnDragShape cube = shapes.GetComponentsInChildren<OnDragShape>(true).Single(s => s.uniqueID == "cube");
                // The editor's home button, a log-out, and a new user made next, who opens a voxel design.
                DesignManager.Instance.LeaveEditor();
                Assert.True(AccountsTests.RunUntil(() => !ShapeManager.Instance.isEditorEnabled));
                LoginManager.Instance.LogOut();
                Assert.True(AccountsTests.RunUntil(() => !SocialManager.Instance.m_bIsLoggedIn && LoginManager.Instance.loginOrNewPanel.activeSelf));
                GamesTests.NewUserWithHero(null);
                CreateVoxelDesign();
                Assert.True(AccountsTests.RunUntil(() => PopulateAssets.Instance.hasPopulatedDrawers && !VoxelPanelManager.Instance.shapesLoadingIndicator.activeSelf));
                for (int i = 0; i < 20; i++) Engine.Step(0.02f);
                // The drawers are cleared and filled again, from this user's meshes: a new tile of the shipped cube, and
                // not the capture.
                Assert.DoesNotContain(captured, tiles(voxels));
                Assert.True(cube == null);
                Assert.Single(tiles(shapes), "cube");

                // This user has no blocks of their own on the server (a capture goes there with the next login): the voxel
                // drawer's "_mine" tab is asked of the server once and shows the drawer's no-results sign, with no exception;
                // picked again, it is not asked again, and shows the capture with the sign gone.
                Stroke(new PicaVoxel.PicaVoxelPoint(40, 20, 40), new PicaVoxel.PicaVoxelPoint(60, 20, 40));
                EditorTests.ClickIcon("CaptureIcon");
                captured = ShapeCapture.Instance.CurrentMesh.uniqueID;
                ShapeCapture.Instance.Capture();
                var failures = new System.Collections.Generic.List<string>();
                Application.LogCallback log = (text, trace, type) => { if (type == LogType.Exception) lock (failures) failures.Add(text + trace); };
                Application.logMessageReceived += log;
                int asked = server.Gateway.Received.Count(m => m == "GetMeshInfoForVoxelCategory");
                PickVoxelCategory("_mine");
                Assert.True(AccountsTests.RunUntil(() => VoxelPanelManager.Instance.noResultsObject.activeSelf));
                PickVoxelCategory("_23");
                PickVoxelCategory("_mine");
                Assert.True(AccountsTests.RunUntil(() => tiles(voxels).Contains(captured) && !VoxelPanelManager.Instance.noResultsObject.activeSelf));
                for (int i = 0; i < 30; i++) Engine.Step(0.02f);
                Assert.Equal(asked + 1, server.Gateway.Received.Count(m => m == "GetMeshInfoForVoxelCategory"));
                Application.logMessageReceived -= log;
                Assert.Empty(failures);
            }
        }

        [Fact]
        public void KeptVoxelCaptureIsInTheVoxelDrawersMineTabAfterARestartOnAnotherMachine()
        {
            using (var server = new GameServer.Server().Start())
            {
                // A new user keeps a voxel capture; the next login uploads it.
                string name = "Capturer" + System.Guid.NewGuid().ToString("N").Substring(0, 6), password = "capture-secret";
                GamesTests.NewUserWithHero(server, name, password);
                ModifyTerrain terrain = CreateVoxelDesign();
                Stroke(new PicaVoxel.PicaVoxelPoint(40, 20, 40), new PicaVoxel.PicaVoxelPoint(60, 20, 40));
                int kept = terrain._selectedPoints.Count;
                EditorTests.ClickIcon("CaptureIcon");
                string captured = ShapeCapture.Instance.CurrentMesh.uniqueID;
                ShapeCapture.Instance.Capture();
                DesignManager.Instance.LeaveEditor();
                LoginManager.Instance.LogOut();
                TypedLogIn(name, password);
                Assert.True(AccountsTests.RunUntil(() => server.Gateway.Received.Contains("AddMesh")));

                // The game started on another machine (a new data folder): the user logs in and opens a voxel design; the
                // drawer shows the classic blocks.
                Engine.Reset();
                EditorTests.NewDataRoot();
                Player.Program.Start(server.Address);
                TypedLogIn(name, password);
                terrain = CreateVoxelDesign();
                var grid = ReferenceManagerStart.Instance.shape3DInVoxelGrid;
                Assert.DoesNotContain(grid.GetComponentsInChildren<OnDragShape>(true), s => s.uniqueID == captured);

                // The drawer's category button opens its category panel; the "_mine" tab asks the server for the user's own,
                // shown with no no-results sign.
                VoxelPanelManager drawer = VoxelPanelManager.Instance;
                UICamera.Notify(drawer.transform.Find("ButtonCategories").gameObject, "OnClick", null);
                Assert.True(drawer.categoryRootPanel.activeSelf);
                Assert.Equal(UserSettings.Instance.userCategoriesVoxel.Select(c => "Tab " + c), drawer.categoryRootPanel.transform.Cast<Transform>().Select(t => t.name));
                UICamera.Notify(drawer.categoryRootPanel.transform.Find("Tab _mine").gameObject, "OnClick", null);
                Assert.False(drawer.categoryRootPanel.activeSelf);
                Assert.True(AccountsTests.RunUntil(() => grid.GetComponentsInChildren<OnDragShape>(true).Any(s => s.uniqueID == captured)));
                Assert.False(drawer.noResultsObject.activeSelf);
                Assert.Contains("GetMeshInfoForVoxelCategory", server.Gateway.Received);
                OnDragShape tile = grid.GetComponentsInChildren<OnDragShape>(true).Single(s => s.uniqueID == captured);
                int blocks = terrain.CountBlocks();
                UICamera.Notify(tile.gameObject, "OnPress", true);
                UICamera.Notify(tile.gameObject, "OnPress", false);
                Assert.True(AccountsTests.RunUntil(() => terrain.CountBlocks() == blocks + kept));

                // No other user shares a block: the community tab empties the drawer; back on "_mine" the capture is there
                // again, and neither tab is asked of the server a second time; the community tab, picked after tiles, shows the sign.
                int asked = server.Gateway.Received.Count(m => m == "GetMeshInfoForVoxelCategory");
                PickVoxelCategory("_community");
                Assert.True(AccountsTests.RunUntil(() => !grid.GetComponentsInChildren<OnDragShape>(true).Any()));
                PickVoxelCategory("_mine");
                Assert.True(AccountsTests.RunUntil(() => grid.GetComponentsInChildren<OnDragShape>(true).Any(s => s.uniqueID == captured)));
                PickVoxelCategory("_community");
                for (int i = 0; i < 30; i++) Engine.Step(0.02f);
                Assert.Empty(grid.GetComponentsInChildren<OnDragShape>(true));
                Assert.True(drawer.noResultsObject.activeSelf);
                Assert.Equal(asked + 1, server.Gateway.Received.Count(m => m == "GetMeshInfoForVoxelCategory"));
            }
        }

        // The voxel drawer's category button, then a category's tab.
        static void PickVoxelCategory(string category)
        {
            UICamera.Notify(VoxelPanelManager.Instance.transform.Find("ButtonCategories").gameObject, "OnClick", null);
            UICamera.Notify(VoxelPanelManager.Instance.categoryRootPanel.transform.Find("Tab " + category).gameObject, "OnClick", null);
        }

        // The login screen's log-in, with a name and a password typed.
        internal static void TypedLogIn(string name, string password, bool byTheLogInChoice = false)
        {
            var login = LoginManager.Instance;
            Assert.True(AccountsTests.RunUntil(() => login.inLoginProcess && login.loginOrNewPanel.activeSelf && SocialManager.Instance.m_bIsConnectedToInternet
                && ReferenceManagerStart.Instance != null && !SocialManager.Instance.m_bLoggingInOutInProgress));
            // Once the login screen is up (the makers logo fades out), its "log in" button opens the log-in panel and hides the editor's hero.
            if (byTheLogInChoice && AccountsTests.RunUntil(() => login.makersLogoTweener.enabled || login.makersLogoTweener.value == Color.clear))
            {
                EventDelegate.Execute(login.loginButton[login.visibleIdx].GetComponent<UIButton>().onClick);
                Assert.True(login.loginUserPanel.activeSelf && !ReferenceManagerSplash.Instance.editorHero.gameObject.activeSelf);
            }
            login.existingUsernameInputStep1[login.visibleIdx].value = name;
            login.passwordStep1Input[login.visibleIdx].value = password;
            login.OnLoginButtonPressed();
            Assert.True(AccountsTests.RunUntil(() => SocialManager.Instance.m_bIsLoggedIn && !SocialManager.Instance.m_bLoggingInOutInProgress && !login.inLoginProcess));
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
                int me = SocialManager.Instance.m_nUserID;
                SavedDesign("anonymous", 0);
                SavedDesign("mine", me);
                SavedDesign("someone-else", 99);

                DesignManager designs = DesignManager.Instance;
                designs.StartCoroutine(designs.LoadLocalDesigns());
                for (int i = 0; i < 5; i++) Engine.Step(0.02f);

                Assert.Contains("anonymous", designs.ownedDesigns.Keys);
                Assert.Contains("mine", designs.ownedDesigns.Keys);
                Assert.Equal(SocialManager.Instance.m_sUsername, designs.GetDesign("anonymous").authorName);
                Assert.Null(designs.GetDesign("someone-else"));
                // The claim is saved: the file now names the user.
                var reread = new DesignInfo();
                Assert.True(reread.Deserialize(File.ReadAllBytes(MakerAssets.PATH_DESIGNS + "anonymous.psv")));
                Assert.Equal(me, reread.authorID);
                Assert.False(MakerAssets.Instance.isLoadingLocalDesigns);
            }
        }

        [Fact]
        public void ImportedDesignJoinsTheCanvasAsOneGroupWithNewIds()
        {
            Engine.Reset();
            EditorTests.NewDataRoot();
            using (var server = new GameServer.Server().Start())
            {
                ShapeManager editor = EditorTests.OpenEditor(server.Address);
                GameObject own = editor.AddShape("", "cube", new Vector3(0, 0, 0));
                for (int i = 0; i < 10; i++) Engine.Step(0.02f);

                // Another design of two shapes, kept on this machine.
                var other = new DesignInfo { globalUID = "tower", title = "Tower", designType = EnuDesignType.Shaper, modificationDate = System.DateTime.Now, isDataLoaded = true };
                other.shapeList.Add(DataModelShape.CreateShape("cube", "", new Vector3(20, 0, 0), Vector3.one));
                other.shapeList.Add(DataModelShape.CreateShape("cube", "", new Vector3(20, 10, 0), Vector3.one));
                other.SaveMetadata(false);

                editor.ImportDesign(other);
                for (int i = 0; i < 120; i++) Engine.Step(0.02f);

                var imported = editor.shapeCanvas.shapesDict.Values.Where(g => g != own).Select(g => g.GetComponent<ViewShape>()).ToList();
                Assert.Equal(2, imported.Count);
                Assert.Equal(new[] { new Vector3(20, 0, 0), new Vector3(20, 10, 0) }, imported.Select(v => v.transform.position).OrderBy(p => p.y));
                Assert.Equal(3, editor.shapeCanvas.shapesDict.Keys.Distinct().Count());
                Assert.Single(imported.Select(v => v.dataModelShape.modelBase.groupUID).Distinct());
                Assert.NotEqual(own.GetComponent<ViewShape>().dataModelShape.modelBase.groupUID, imported[0].dataModelShape.modelBase.groupUID);
                Assert.Single(imported, v => v.dataModelShape.modelBase.isGroupKing);
            }
        }

        [Fact]
        public void CustomisingAnotherUsersDesignMakesANewRemixOfIt()
        {
            Engine.Reset();
            EditorTests.NewDataRoot();
            using (var server = new GameServer.Server().Start())
            {
                ShapeManager editor = EditorTests.OpenEditor(server.Address);
                var source = new DesignInfo { globalUID = "castle", title = "Castle", authorID = 99, authorName = "Ada", designType = EnuDesignType.Shaper, description = "mine" };
                source.tagDatas.Add(new DataModelTag { text = "tower" });
                source.shapeList.Add(DataModelShape.CreateShape("cube", "", new Vector3(10, 0, 0), Vector3.one));

                editor.LoadDesign(source, null, null, EnuDesignType.Shaper, true, false);
                editor.StartCoroutine(editor.FillCanvas(null));
                for (int i = 0; i < 30; i++) Engine.Step(0.02f);

                DesignInfo remix = editor.GetDesign();
                Assert.NotEqual("castle", remix.globalUID);
                Assert.Equal("castle", remix.parentUID);
                Assert.Equal("Castle", remix.parentTitle);
                Assert.Equal("Ada", remix.parentAuthorName);
                Assert.Equal("castle", remix.baseParentUID);
                // Another user's tags and description stay with their design.
                Assert.Empty(remix.tagDatas);
                Assert.NotEqual("mine", remix.description);
                ViewShape copied = editor.shapeCanvas.shapesDict.Values.Single().GetComponent<ViewShape>();
                Assert.Equal(new Vector3(10, 0, 0), copied.transform.localPosition);
                Assert.NotSame(source.shapeList[0], copied.dataModelShape);
            }
        }

        [Fact]
        public void RemixOfARemixShowsItsFirstAuthorAndEachEditorInTheDesignPagesAttribution()
        {
            using (var server = new GameServer.Server().Start())
            {
                // A shares a design; B customises it from the gallery and shares the remix; C customises B's remix.
                string[] names = new[] { "Ada", "Bo", "Cy" }.Select(n => n + System.Guid.NewGuid().ToString("N").Substring(0, 6)).ToArray();
                GamesTests.NewUserWithHero(server, names[0]);
                string castle = GalleryTests.MakeDesigns(1)[0].globalUID;
                EditDetails(castle, "Castle", true);
                GamesTests.NewUserWithHero(server, names[1]);
                string remix = Remix(castle);
                EditDetails(remix, "Castle remix", true);
                GamesTests.NewUserWithHero(server, names[2]);
                string again = Remix(remix);

                // C's page of that design: its others button shows the attribution panel, A as the first author, then who
                // edited it, the latest first.
                HomeMenu.Instance.myDesignsTab.OnClick();
                GalleryTests.ClickTile(again);
                GameObject others = SelectedGalleryItem.Instance.othersButton;
                AttributionPanel panel = DesignManager.Instance.galleryAttributionPanel;
                Assert.True(others.activeInHierarchy);
                Assert.False(panel.gameObject.activeSelf);
                UICamera.Notify(others, "OnClick", null);
                Assert.True(panel.gameObject.activeSelf);
                Assert.Equal(names[0], panel.authorLabel.text);
                Assert.True(AccountsTests.RunUntil(() => !panel.loadingIndicator.activeSelf));
                Assert.Equal(new[] { names[2], names[1] }, panel.editedByGrid.transform.Cast<Transform>().Select(t => t.GetComponent<UILabel>().text));
            }
        }

        // Another user's design opened from its gallery page and customised (the editor's buy controls, free): the remix, saved, then the editor left.
        static string Remix(string uid)
        {
            Assert.True(AccountsTests.RunUntil(() => !HandleSocialEvents.Instance.isWaitingForOwnedDesigns));
            HomeMenu.Instance.galleryTab.OnClick();
            GalleryTests.ClickTile(uid);
            SelectedGalleryItem.Instance.editButton.SendMessage("OnClick");
            Assert.True(AccountsTests.RunUntil(() => ShapeManager.Instance.isEditorEnabled && DesignManager.Instance.buyDesignControls.activeSelf));
            DesignManager.Instance.buyDesignControls.transform.Find("Button (Buy)").gameObject.SendMessage("OnClick");
            DesignInfo remix = ShapeManager.Instance.GetDesign();
            Assert.Equal(uid, remix.parentUID);
            Assert.True(AccountsTests.RunUntil(() => remix.isSynced));
            DesignManager.Instance.LeaveEditor();
            Assert.True(AccountsTests.RunUntil(() => !ShapeManager.Instance.isEditorEnabled));
            return remix.globalUID;
        }

        // The user's design, from its page in my designs: the details popup takes the title typed and the share toggle.
        internal static void EditDetails(string uid, string title, bool shared)
        {
            Assert.True(AccountsTests.RunUntil(() => !HandleSocialEvents.Instance.isWaitingForOwnedDesigns));
            HomeMenu.Instance.myDesignsTab.OnClick();
            GalleryTests.ClickTile(uid);
            SelectedGalleryItem.Instance.EditDesignDetails();
            var details = Object.FindObjectOfType<EditDetailsUI>();
            details.titleInput.value = title;
            details.privacyToggle.value = shared;
            details.Close();
            Assert.True(AccountsTests.RunUntil(() => DesignManager.Instance.GetDesign(uid).isSynced));
        }

        [Fact]
        public void WorkDoneBeforeLoginMovesIntoTheUsersFolderAndTheFoldersNameTheUsers()
        {
            Engine.Reset();
            EditorTests.NewDataRoot();
            using (var server = new GameServer.Server().Start())
            {
                EditorTests.OpenEditor(server.Address);
                MakerAssets assets = MakerAssets.Instance;
                SocialManager social = SocialManager.Instance;
                assets.SetPaths(true);
                SavedDesign("before-login", 0);
                Directory.CreateDirectory(MakerAssets.PATH_ROOT + "stray");

                social.m_sUsername = "Ada_L";
                social.m_sPassword = "9f86d081";
                social.m_nUserID = 42;
                assets.RenameTempPath();
                assets.SetPaths();
                Assert.True(File.Exists(MakerAssets.PATH_DESIGNS + "before-login.psv"));
                Assert.EndsWith("/Ada_L_9f86d081_42/Designs/", MakerAssets.PATH_DESIGNS);

                social.m_sUsername = "Bob";
                social.m_nUserID = 7;
                assets.SetPaths();
                var users = assets.GetLocalUsers().Where(u => u.id == 7 || u.id == 42).OrderBy(u => u.id).ToList(); // beside the user who opened the editor
                Assert.Equal(new[] { "Bob", "Ada_L" }, users.Select(u => u.username));
                Assert.Equal(new[] { 7, 42 }, users.Select(u => u.id));
                Assert.Equal("9f86d081", users[1].password);
                // A folder that names no user is not kept.
                Assert.False(Directory.Exists(MakerAssets.PATH_ROOT + "stray"));
            }
        }

        [Fact]
        public void EditorSavesTheDesignWithItsPicturesAndAutosavesOnlyAfterAChange()
        {
            Engine.Reset();
            EditorTests.NewDataRoot();
            using (var server = new GameServer.Server().Start())
            {
                ShapeManager editor = EditorTests.OpenEditor(server.Address); // the home menu's create: a new design of the user's
                Assert.True(DesignManager.Instance.ownerOfCurrentDesign);
                editor.AddShape("", "cube", new Vector3(10, 0, 0));
                for (int i = 0; i < 10; i++) Engine.Step(0.02f);

                string uid = editor.GetDesign().globalUID;
                string file = MakerAssets.PATH_DESIGNS + uid + ".psv";
                // The autosave every 30 s keeps the edits on this machine.
                Assert.False(File.Exists(file));
                for (int i = 0; i < 160 && !File.Exists(file); i++) Engine.Step(0.25f);
                var saved = new DesignInfo();
                Assert.True(saved.Deserialize(File.ReadAllBytes(file)));
                Assert.Single(saved.shapeList);

                editor.SaveCanvas(false);
                for (int i = 0; i < 30; i++) Engine.Step(0.02f);
                Assert.True(File.Exists(file));
                Assert.True(File.Exists(MakerAssets.PATH_DESIGNS + uid + ".jpg"));
                Assert.True(File.Exists(MakerAssets.PATH_DESIGNS + uid + "_thumb.jpg"));

                // Nothing changed since: the autosave leaves the file alone.
                File.Delete(file);
                for (int i = 0; i < 160; i++) Engine.Step(0.25f);
                Assert.False(File.Exists(file));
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

        // The editor's create opens a doodle (on its plaque); it waits the given frames (the camera rests after 50).
        static ShapeManager NewDoodle(GameServer.Server server, int frames)
        {
            EditorTests.OpenEditor(server.Address);
            DesignManager.Instance.StartGoToEditor("Create", null, false, EnuDesignType.Doodler);
            for (int i = 0; i < frames; i++) Engine.Step(0.02f);
            return ShapeManager.Instance;
        }

        [Fact]
        public void CurvePaintedWithTheMouseOnTheModelBecomesATubeOfTheRecipe()
        {
            Engine.Reset();
            EditorTests.NewDataRoot();
            using (var server = new GameServer.Server().Start())
            {
                NewDoodle(server, 50);
                PaintCurveMeshComponent painter = ReferenceManagerEditor.Instance.doodlerPainter;
                Transform model = painter.transform.Find("MainObject").GetChild(0);
                Camera view = ReferenceManagerSplash.Instance.editorShapesCamera;
                Vector3 a = view.WorldToScreenPoint(model.position + new Vector3(-30, -30, 0)), b = view.WorldToScreenPoint(model.position + new Vector3(30, 30, 0));

                // Pressed on the model, dragged across it, let go.
                Input.mousePosition = a;
                Engine.Step(0.02f);
                Input.SetMouseButton(0, true);
                for (int i = 0; i <= 20; i++)
                {
                    Input.mousePosition = Vector3.Lerp(a, b, i / 20f);
                    Engine.Step(0.02f);
                }
                Input.SetMouseButton(0, false);
                for (int i = 0; i < 5; i++) Engine.Step(0.02f);

                MeshFilter tube = painter.transform.Find("Curves").GetComponentsInChildren<MeshFilter>().Single();
                Assert.True(tube.sharedMesh.vertexCount > 0);
                var curve = DoodlerIO.Instance.GetDoodlerDataModel().curves.Single();
                Assert.True(curve.points.Count() > 5);
                // The stroke lies on the model's face toward the camera, from corner to corner.
                Assert.All(curve.points, p => Assert.True(Mathf.Abs(p.x) <= 50.01f && Mathf.Abs(p.y) <= 50.01f));
                Assert.True(curve.points.Last().x - curve.points.First().x > 40);

                // The model drawer lists the base models; picking the cone and answering the popup's yes clears the curves and loads it.
                GameObject[] items = ReferenceManagerStart.Instance.doodlerShapeGrid.transform.Cast<Transform>().Select(t => t.gameObject).ToArray();
                Assert.Equal(painter.iconNames, items.Select(i => i.GetChildByName("Icon").GetComponent<UISprite>().spriteName));
                Assert.True(items.Length == 13 && items.All(i => i.activeInHierarchy));
                items.Single(i => i.GetChildByName("Icon").GetComponent<UISprite>().spriteName == "cone_icon").SendMessage("OnClick");
                Engine.Step(0.02f);
                PopupManager.Instance.CurrentPopup.buttonLeft.gameObject.SendMessage("OnClick");
                for (int i = 0; i < 10; i++) Engine.Step(0.02f);
                Assert.Empty(painter.transform.Find("Curves").GetComponentsInChildren<MeshFilter>());
                Assert.Empty(DoodlerIO.Instance.GetDoodlerDataModel().curves);
                Assert.Equal("DoodlerCone", painter.transform.Find("MainObject").Cast<Transform>().Single().name);
                Assert.Equal("DoodlerCone", DoodlerIO.Instance.GetDoodlerDataModel().scene);
            }
        }

        [Fact]
        public void DoodlerDesignLoadsItsCurvesAsTubesAndExportsThemAsObj()
        {
            Engine.Reset();
            string root = EditorTests.NewDataRoot();
            using (var server = new GameServer.Server().Start())
            {
                ShapeManager editor = NewDoodle(server, 30);
                PaintCurveMeshComponent painter = ReferenceManagerEditor.Instance.doodlerPainter;

                Doodle drawn = TwoCurves();
                var design = new DesignInfo { globalUID = "doodle-2", designType = EnuDesignType.Doodler, doodleData = drawn.ToDataModelDoodle() };
                editor.LoadDesign(design, null, null, EnuDesignType.Doodler, false, false);
                for (int i = 0; i < 10; i++) Engine.Step(0.02f);

                // The doodle's base model comes from its scene.
                Assert.Equal("DoodlerPlaque", painter.transform.Find("MainObject").Cast<Transform>().Single().name);

                MeshFilter[] tubes = painter.transform.Find("Curves").GetComponentsInChildren<MeshFilter>();
                Assert.Equal(2, tubes.Length);
                Assert.All(tubes, t => Assert.True(t.sharedMesh.vertexCount > 0));
                // The recipe that the design keeps reads back as the drawn curves.
                string recipe = DoodlerIO.Instance.GetDoodlerRecipe();
                Assert.True(DoodlerIO.Instance.LoadDoodler(recipe));
                Engine.Step(0.02f);
                Assert.Equal(drawn.curves.Select(c => c.Points), DoodlerIO.Instance.GetDoodlerDataModel().curves.Select(c => c.points.Select(p => new Vector3(p.x, p.y, p.z)).ToList()));

                string cwd = Directory.GetCurrentDirectory();
                var culture = System.Globalization.CultureInfo.CurrentCulture;
                try
                {
                    Directory.SetCurrentDirectory(root);
                    System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE"); // a device with comma decimals
                    DoodlerIO.Instance.SaveGeometry("doodle");
                }
                finally { Directory.SetCurrentDirectory(cwd); System.Globalization.CultureInfo.CurrentCulture = culture; }
                // The base model and the two tubes, their numbers written with decimal points whatever the device's language.
                string[] obj = File.ReadAllLines(Path.Combine(root, "ExportedObj", "doodle.obj"));
                EditorTests.AssertFacesStayInTheirGroups(obj, 3);
                Assert.DoesNotContain(obj, line => line.Contains(','));
                Assert.Equal(Vector3.zero, painter.transform.localEulerAngles);
            }
        }
}
}
