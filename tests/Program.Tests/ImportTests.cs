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
        static string Svg(string body)
        {
            string path = Path.Combine(Application.dataRoot, "drawing.svg");
            File.WriteAllText(path, "<svg xmlns=\"http://www.w3.org/2000/svg\">" + body + "</svg>");
            return path;
        }

        static void Pick(string path)
        {
            SimpleFileBrowser.FileBrowser.NextPath = path;
            MakerAssets.Instance.StartCoroutine(MakerAssets.Instance.ShowFileInputCoroutine(FileInputType.Mesh));
            for (int i = 0; i < 30; i++) Engine.Step(0.02f);
        }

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
                BitConverter.GetBytes(1u).CopyTo(stl, 80);
                foreach (var (name, bytes) in new[] { ("part.stl", stl), ("square.obj", System.Text.Encoding.ASCII.GetBytes("v 0 0 0\nv 1 0 0\nv 1 1 0\nv 0 1 0\nf 1 2 3 4\n")),
                    ("empty.stl", System.Text.Encoding.ASCII.GetBytes("solid empty\nendsolid empty\n")) })
                {
                    string path = Path.Combine(Application.dataRoot, name);
                    File.WriteAllBytes(path, bytes);
                    int sent = server.Gateway.Received.Count(m => m == "UploadMeshForValidation");
                    Pick(path);
                    Assert.True(AccountsTests.RunUntil(() => server.Gateway.Received.Count(m => m == "UploadMeshForValidation") > sent && !MeshImporter.Instance.uploadProgressObject.activeSelf));
                }

                Assert.Equal(new[] { ("part.stl", 1), ("square.obj", 2) }, server.Gateway.Uploads.Values.Select(u => (u.filename, u.triangles)));
                // The upload's end is told among the in-app notifications.
                Assert.Contains(NotificationsManager.Instance.inAppNotifications, n => n.type == "mesh_uploaded");
            }
        }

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
                Assert.Equal("PopupContent35", GameObject.Find("PopupInfo").GetComponent<SimplePopup>().messageLabel.text);
            }
        }
    }
}
