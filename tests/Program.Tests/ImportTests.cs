/*
 * Tests the editor's import through the file picker. Each test resets the engine, makes a fresh
 * data root, starts a local game server, opens the editor against it and loads a Shaper design. It
 * then writes a file under Application.dataRoot and hands its path to the picker through
 * FileBrowser.NextPath. SVG files are checked as meshes placed on the canvas and then sent with
 * the saved design. STL and OBJ files are checked as uploads the server counts in triangles, then
 * through the import wizard to the drawer and the canvas; a PNG is checked as refused. Server
 * effects are read from server.Gateway's received message names, uploads and drawers, usually
 * waited on with AccountsTests.RunUntil.
 */
using System;
using System.IO;
using System.Linq;
using DataModel;
using UnityEngine;
using Xunit;

namespace Program.Tests
{
    /// <summary>
    /// Importing into the editor through the file picker (MakerAssets.ShowFileInputCoroutine and
    /// its callback): SVG outlines become drawn meshes and shapes; other files are refused.
    /// </summary>
    public class ImportTests
    {
        /// <summary>
        /// Wraps the markup in an svg root with the SVG namespace and writes it to drawing.svg,
        /// overwriting any earlier one. The "drawing" file name is the prefix the first test
        /// expects in each mesh name.
        /// </summary>
        static string Svg(string body)
        {
            string path = Path.Combine(Application.dataRoot, "drawing.svg");
            File.WriteAllText(path, "<svg xmlns=\"http://www.w3.org/2000/svg\">" + body + "</svg>");
            return path;
        }

        /// <summary>
        /// Queues the path as the browser's next answer and starts the picker coroutine for mesh
        /// input. It then steps the engine 30 times at 0.02 s, 0.6 s of simulated time, so the
        /// coroutine and its callback can run; slower work is waited on by the caller.
        /// </summary>
        static void Pick(string path)
        {
            SimpleFileBrowser.FileBrowser.NextPath = path;
            MakerAssets.Instance.StartCoroutine(MakerAssets.Instance.ShowFileInputCoroutine(FileInputType.Mesh));
            for (int i = 0; i < 30; i++) Engine.Step(0.02f);
        }

        // The shape drawer's category button, then the list's button of that label.
        internal static void PickShapeCategory(string label)
        {
            // The category button is found by its object name under the shape panel and clicked
            // through UICamera.Notify, as a tap would be.
            UICamera.Notify(ShapePanelManager.Instance.transform.Find("ButtonCategories").gameObject, "OnClick", null);
            // Picks the first button in the category list whose UILabel text equals the label;
            // First throws when none matches, which fails the calling test.
            UICamera.Notify(ShapePanelManager.Instance.categoryRootPanel.GetComponentsInChildren<UIButton>().First(b => b.GetComponent<UILabel>().text == label).gameObject, "OnClick", null);
        }

        /// <summary>
        /// The markup holds a red 400 by 200 rect and a green circle centred at 600,100 with radius
        /// 100. Each outline should become one shape whose mesh is named from the file, has a
        /// .mshmeta file under PATH_MESHES and has vertices.
        /// </summary>
        [Fact]
        public void SvgWithTwoOutlinesBecomesTwoSavedMeshesOnTheCanvas()
        {
            Engine.Reset();
            EditorTests.NewDataRoot();
            using (var server = new GameServer.Server().Start())
            {
                ShapeManager editor = EditorTests.OpenEditor(server.Address);
                DesignsTests.LogIn(server, "Importer");
                editor.LoadDesign(null, null, null, EnuDesignType.Shaper, true, false);
                Pick(Svg("<rect x=\"0\" y=\"0\" width=\"400\" height=\"200\" fill=\"#ff0000\"/><circle cx=\"600\" cy=\"100\" r=\"100\" fill=\"#00ff00\"/>"));

                var shapes = editor.shapeCanvas.shapesDict.Values.Select(g => g.GetComponent<ViewShape>()).ToList();
                Assert.Equal(2, shapes.Count);
                foreach (ViewShape shape in shapes)
                {
                    string uid = shape.dataModelShape.modelBase.meshUID;
                    Assert.StartsWith("drawing", MeshManager.Instance.GetMeshData(uid).meshName);
                    Assert.True(File.Exists(MakerAssets.PATH_MESHES + uid + ".mshmeta"));
                    Assert.True(shape.GetComponent<MeshFilter>().sharedMesh.vertexCount > 0);
                }
                // Saving the design sends its new meshes to the server.
                int sent = server.Gateway.Received.Count(m => m == "AddMesh");
                // The AddMesh count was taken before saving, so the wait needs a SaveDesign and
                // exactly two more AddMesh messages, one per imported mesh.
                editor.SaveCanvas(false);
                Assert.True(AccountsTests.RunUntil(() => server.Gateway.Received.Contains("SaveDesign") && server.Gateway.Received.Count(m => m == "AddMesh") == sent + 2));
            }
        }

        [Fact]
        public void StlAndObjFilesAreUploadedForValidationAndTheServerCountsTheirTriangles()
        {
            Engine.Reset();
            EditorTests.NewDataRoot();
            using (var server = new GameServer.Server().Start())
            {
                ShapeManager editor = EditorTests.OpenEditor(server.Address);
                DesignsTests.LogIn(server, "Uploader");
                editor.LoadDesign(null, null, null, EnuDesignType.Shaper, true, false);
                // A binary STL of one triangle, an OBJ of one square, and an STL that holds no facet.
                var stl = new byte[84 + 50];
                // Binary STL layout: an 80-byte header, a 32-bit triangle count at offset 80 (here
                // 1), then one 50-byte record per facet. The single facet here is all zeros.
                BitConverter.GetBytes(1u).CopyTo(stl, 80);
                foreach (var (name, bytes) in new[] { ("part.stl", stl), ("square.obj", System.Text.Encoding.ASCII.GetBytes("v 0 0 0\nv 1 0 0\nv 1 1 0\nv 0 1 0\nf 1 2 3 4\n")),
                    ("empty.stl", System.Text.Encoding.ASCII.GetBytes("solid empty\nendsolid empty\n")) })
                {
                    string path = Path.Combine(Application.dataRoot, name);
                    File.WriteAllBytes(path, bytes);
                    // The count is taken before each pick, so each file must add its own upload
                    // message. The hidden progress object marks that upload's end.
                    int sent = server.Gateway.Received.Count(m => m == "UploadMeshForValidation");
                    Pick(path);
                    Assert.True(AccountsTests.RunUntil(() => server.Gateway.Received.Count(m => m == "UploadMeshForValidation") > sent && !MeshImporter.Instance.uploadProgressObject.activeSelf));
                }

                // The server keeps exactly these two uploads, in this order: the facet-less STL
                // leaves no entry, and the four-vertex OBJ face counts as two triangles.
                Assert.Equal(new[] { ("part.stl", 1), ("square.obj", 2) }, server.Gateway.Uploads.Values.Select(u => (u.filename, u.triangles)));
                // The upload's end is told among the in-app notifications.
                Assert.Contains(NotificationsManager.Instance.inAppNotifications, n => n.type == "mesh_uploaded");
            }
        }

        [Fact]
        public void StlAndObjGoThroughTheImportWizardToTheServerTheDrawerAndTheCanvas()
        {
            Engine.Reset();
            EditorTests.NewDataRoot();
            using (var server = new GameServer.Server().Start())
            {
                ShapeManager editor = EditorTests.OpenEditor(server.Address);
                DesignsTests.LogIn(server, "Wizard");
                editor.LoadDesign(null, null, null, EnuDesignType.Shaper, true, false);
                // Nothing drawn yet: the drawer's drawn category, picked, is asked of the server once and empties the drawer,
                // with no exception.
                var failures = new System.Collections.Generic.List<string>();
                // Collects every exception logged while the empty drawn category loads; the
                // handler is removed before the check, so later steps are not watched.
                Application.LogCallback log = (text, trace, type) => { if (type == LogType.Exception) lock (failures) failures.Add(text + trace); };
                Application.logMessageReceived += log;
                GameObject grid = ReferenceManagerStart.Instance.shape3DInShapePanelGrid;
                // Waiting for some drawer item first means the empty grid checked later shows that
                // the category switch cleared it.
                Assert.True(AccountsTests.RunUntil(() => grid.GetComponentsInChildren<OnDragShape>().Any()));
                int before = server.Gateway.Received.Count(m => m == "GetMeshInfoForCategory");
                PickShapeCategory("Categorydrawn");
                // The "_drawn" key appearing in meshInCategoriesIds marks the server's answer; the
                // 30 steps after give the grid time to rebuild.
                Assert.True(AccountsTests.RunUntil(() => HandleSocialEvents.Instance.meshInCategoriesIds.ContainsKey("_drawn")));
                for (int i = 0; i < 30; i++) Engine.Step(0.02f);
                Assert.Empty(grid.GetComponentsInChildren<OnDragShape>());
                Assert.Equal(before + 1, server.Gateway.Received.Count(m => m == "GetMeshInfoForCategory"));
                Application.logMessageReceived -= log;
                Assert.Empty(failures);
                var nm = NotificationsManager.Instance;
                var importer = MeshImporter.Instance;
                // An ASCII STL of one triangle and an OBJ of a square (two triangles), tilted so that they have depth.
                foreach (var (name, text, triangles) in new[] { ("wedge.stl", "solid w\nfacet normal 0 0 1\nouter loop\nvertex 0 0 0\nvertex 20 0 0\nvertex 0 10 5\nendloop\nendfacet\nendsolid w\n", 1),
                    ("tile.obj", "v 0 0 0\nv 10 0 0\nv 10 10 5\nv 0 10 5\nf 1 2 3 4\n", 2) })
                {
                    string path = Path.Combine(Application.dataRoot, name);
                    File.WriteAllText(path, text);
                    Pick(path);
                    Assert.True(AccountsTests.RunUntil(() => server.Gateway.Uploads.Values.Any(u => u.filename == name) && !importer.uploadProgressObject.activeSelf));
                    // The upload's key in the gateway is the mesh uid used by every later check;
                    // Single fails if the name was uploaded more than once.
                    string uid = server.Gateway.Uploads.Single(u => u.Value.filename == name).Key;

                    // The server's mesh_ready banner comes with the next poll; a tap on it opens the wizard on the processed mesh.
                    SocialManager.Instance.CheckGroupNotifications(nm.gameObject);
                    Assert.True(AccountsTests.RunUntil(() => nm.currentlyDisplayedInAppNotification != null && nm.currentlyDisplayedInAppNotification.type == "mesh_ready"
                        && nm.currentlyDisplayedInAppNotification.target_uid == uid));
                    nm.inAppNotificationObject.GetComponent<UIButton>().OnClick();
                    Assert.True(importer.panel.activeSelf);
                    // The wizard is open at once, but the processed mesh loads later; both
                    // CurrentObject being set and the loading indicator being hidden are needed.
                    Assert.True(AccountsTests.RunUntil(() => importer.CurrentObject != null && !importer.loadingProgressObject.activeSelf));
                    Assert.Equal(Path.GetFileNameWithoutExtension(name), importer.meshTitleInput.value);
                    // The triangles array holds three indices per triangle, so 3 are expected for
                    // the wedge and 6 for the tile.
                    Assert.Equal(3 * triangles, importer.CurrentObject.GetComponent<ViewShape>().meshForDisplay.triangles.Length);

                    // Next through the stages; not the user's own mesh, Next with its URL empty shows the URL error, the user's
                    // own, Next with the licence not ticked shows the licence error; each fades after 3 s; the licence ticked, done.
                    for (int stage = 1; stage < importer.tabButtons.Length; stage++) importer.NextButtonPressed();
                    Assert.True(importer.stagePanels[importer.tabButtons.Length - 1].activeSelf);
                    // Pass "no" marks the mesh as not the user's own, and with its URL empty the
                    // URL error shows. Pass "yes" with the licence unticked shows the licence
                    // error. Each error starts fully opaque with its fade off, then the fade runs
                    // and stops at alpha 0, and the panel stays open.
                    foreach (var (answer, error) in new[] { ("no", importer.urlErrorObject), ("yes", importer.licenseErrorObject) })
                    {
                        importer.OnYesOrNoLicenseButtonPressed(answer);
                        importer.NextButtonPressed();
                        Assert.True(error.activeSelf);
                        var fade = error.GetComponent<TweenColor>();
                        Assert.False(fade.enabled);
                        Assert.Equal(1f, error.GetComponent<UISprite>().color.a);
                        Assert.True(AccountsTests.RunUntil(() => fade.enabled));
                        Assert.True(AccountsTests.RunUntil(() => !fade.enabled));
                        Assert.Equal(0f, error.GetComponent<UISprite>().color.a);
                        Assert.True(importer.panel.activeSelf);
                    }
                    // The cost slider at 0.4 shows 10 tokens; the shape is submitted and kept at that cost.
                    importer.costSlider.value = 0.4f;
                    // The slider handler is called by hand after the value is set. With the
                    // licence then ticked, the following Next submits the mesh.
                    importer.CostSliderMoved(importer.costSlider);
                    importer.licenseToggle.value = true;
                    importer.NextButtonPressed();
                    // Submission closes the panel and sends AddMeshToDrawer; the mesh is then
                    // marked as in the drawer locally. The server's drawer gaining the uid,
                    // together with an EditMesh message, shows that it was kept there.
                    Assert.True(AccountsTests.RunUntil(() => !importer.panel.activeSelf && server.Gateway.Received.Contains("AddMeshToDrawer")));
                    Assert.True(MeshManager.Instance.GetMeshData(uid).isInDrawer);
                    Assert.True(AccountsTests.RunUntil(() => server.Gateway.Drawers.Values.Any(d => d.Contains(uid)) && server.Gateway.Received.Contains("EditMesh")));
                    Assert.Equal("10", importer.selectedTokenCostLabel.text);
                    Assert.Equal(10, MeshManager.Instance.GetMeshData(uid).cost);
                    // The "shape ready" popup's OK closes it.
                    PopupManager.Instance.CurrentPopup.buttonCenter.gameObject.SendMessage("OnClick");
                    for (int i = 0; i < 10; i++) Engine.Step(0.02f);
                    Assert.Null(PopupManager.Instance.CurrentPopup);

                    // The new shape is in the drawer's imported category: the category button opens the category list, whose
                    // imported button (a built-in category, which has no delete button) picks it, asked of the server the first time.
                    if (UserSettings.Instance.currentCategory != "_imported")
                    {
                        GameObject panel = ShapePanelManager.Instance.categoryRootPanel;
                        int asked = server.Gateway.Received.Count(m => m == "GetMeshInfoForCategory");
                        UICamera.Notify(ShapePanelManager.Instance.transform.Find("ButtonCategories").gameObject, "OnClick", null);
                        Assert.True(panel.activeSelf);
                        UIButton imported = panel.GetComponentsInChildren<UIButton>().First(b => b.GetComponent<UILabel>().text == "Categoryimported");
                        // The button's last child is its delete button, kept inactive for a
                        // built-in category.
                        Assert.False(imported.transform.GetChild(imported.transform.childCount - 1).gameObject.activeSelf);
                        UICamera.Notify(imported.gameObject, "OnClick", null);
                        // Picking a category closes the list; the server request for its meshes
                        // follows.
                        Assert.False(panel.activeSelf);
                        Assert.True(AccountsTests.RunUntil(() => server.Gateway.Received.Count(m => m == "GetMeshInfoForCategory") > asked));
                    }
                    // Waits until the grid holds an item for the new uid, however the category was
                    // reached.
                    Assert.True(AccountsTests.RunUntil(() => ReferenceManagerStart.Instance.shape3DInShapePanelGrid.GetComponentsInChildren<OnDragShape>().Any(i => i.uniqueID == uid)));
                    // A tap on it puts it on the canvas.
                    int shapes = editor.shapeCanvas.shapesDict.Count;
                    ReferenceManagerStart.Instance.shape3DInShapePanelGrid.GetComponentsInChildren<OnDragShape>().Single(i => i.uniqueID == uid).TriggerOnPress();
                    for (int i = 0; i < 30; i++) Engine.Step(0.02f);
                    Assert.Equal(shapes + 1, editor.shapeCanvas.shapesDict.Count);
                    // After the tap the placed shape is the only selection, and its mesh is the
                    // uploaded one.
                    Assert.Equal(uid, editor.selectedShapes.Single().GetComponent<ViewShape>().dataModelShape.modelBase.meshUID);
                }
            }
        }

        /// <summary>
        /// No login is done here: the refusal is checked without an account.
        /// </summary>
        [Fact]
        public void PickedFileOfAnotherTypeIsRefusedWithAPopup()
        {
            Engine.Reset();
            EditorTests.NewDataRoot();
            using (var server = new GameServer.Server().Start())
            {
                ShapeManager editor = EditorTests.OpenEditor(server.Address);
                editor.LoadDesign(null, null, null, EnuDesignType.Shaper, true, false);
                string path = Path.Combine(Application.dataRoot, "photo.png");
                File.WriteAllBytes(path, new byte[] { 1, 2, 3 });
                Pick(path);

                Assert.Empty(editor.shapeCanvas.shapesDict);
                // The popup's message label holds the key text as set; it is compared as it
                // stands.
                Assert.Equal("PopupContent35", GameObject.Find("PopupInfo").GetComponent<SimplePopup>().messageLabel.text);
            }
        }
    }
}
