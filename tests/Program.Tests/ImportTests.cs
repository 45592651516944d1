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
                GamesTests.LogIn(server, "Importer");
                editor.LoadDesign(null, null, null, EnuDesignType.Shaper, true, false);
                DimensionsManager.Instance = null; // no dimension labels: their prefabs are scene art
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
