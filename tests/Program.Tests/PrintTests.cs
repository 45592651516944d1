using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace Program.Tests
{
    /// <summary>
    /// Printing and STL export, from the Player's start: designs made in the editor are saved to the server stand-in,
    /// whose image maker queue asks for their STL; the server slices that STL with the CuraEngine stand-in and the
    /// G-code comes back, or sends the STL back for an export.
    /// </summary>
    public class PrintTests
    {
        // A new design in the editor, with a cube on its canvas.
        static DesignInfo MakeDesign(ShapeManager editor)
        {
            editor.LoadDesign(null, null, null, EnuDesignType.Shaper, true, false);
            Assert.NotNull(editor.AddShape("", "cube", Vector3.zero));
            for (int i = 0; i < 30; i++) Engine.Step(0.02f);
            return editor.GetDesign();
        }

        // The image maker's answer to the STL queue's request for the design (its work is GeneratorTests'): a binary STL. Another
        // design's request (the account's default hero) is passed over for a second.
        static void ImageMakerSendsSTL(GameServer.Server server, string uid, params Vector3[] triangles)
        {
            for (int tries = 0; tries < 20; tries++)
            {
                var xml = Encoding.UTF8.GetString(server.Gateway.Queue("GET", "stl-queue/messages", "?visibilityTimeout=1"));
                var m = Regex.Match(xml, "<MessageId>(.*?)</MessageId><PopReceipt>(.*?)</PopReceipt>.*<MessageText>(.*?)</MessageText>");
                if (!m.Success || WebUtility.HtmlDecode(m.Groups[3].Value) != uid) continue;
                var data = new MemoryStream();
                var w = new BinaryWriter(data);
                w.Write(new byte[80]);
                w.Write(triangles.Length / 3);
                for (int i = 0; i < triangles.Length; i += 3)
                {
                    w.Write(0f); w.Write(0f); w.Write(0f);
                    for (int j = 0; j < 3; j++) { w.Write(triangles[i + j].x); w.Write(triangles[i + j].y); w.Write(triangles[i + j].z); }
                    w.Write((short)0);
                }
                server.Gateway.Handle(new System.Collections.Generic.Dictionary<string, string> { { "method", "SetDesignSTL" }, { "MessageID", m.Groups[1].Value },
                    { "PopReceipt", m.Groups[2].Value }, { "STLData", Encoding.Latin1.GetString(data.ToArray()) } });
                return;
            }
            Assert.Fail("the design is not on the STL queue");
        }

        static readonly Vector3[] Pyramid = { new Vector3(0, 0, 0), new Vector3(10, 0, 0), new Vector3(0, 10, 0), new Vector3(0, 0, 0), new Vector3(0, 10, 0), new Vector3(0, 0, 10),
            new Vector3(0, 0, 0), new Vector3(0, 0, 10), new Vector3(10, 0, 0), new Vector3(10, 0, 0), new Vector3(0, 0, 10), new Vector3(0, 10, 0) };
        static readonly Vector3[] Wedge = { new Vector3(0, 0, 0), new Vector3(20, 0, 0), new Vector3(0, 20, 0), new Vector3(0, 0, 0), new Vector3(0, 20, 0), new Vector3(0, 0, 5),
            new Vector3(0, 0, 0), new Vector3(0, 0, 5), new Vector3(20, 0, 0), new Vector3(20, 0, 0), new Vector3(0, 0, 5), new Vector3(0, 20, 0) };

        [Fact]
        public void TwoDesignsPrintedFromTheEditorComeBackAsGcode()
        {
            Engine.Reset();
            EditorTests.NewDataRoot();
            using (var server = new GameServer.Server().Start())
            {
                ShapeManager editor = EditorTests.OpenEditor(server.Address);
                var printer = PrinterManager.Instance;
                var gcodes = new[] { Pyramid, Wedge }.Select(stl =>
                {
                    var design = MakeDesign(editor);
                    // The print button asks to prepare the print (no printer is connected); its confirm button starts it.
                    printer.OnButtonPrint();
                    Assert.True(printer.phonePrintConfirm.activeSelf);
                    printer.StartPrint();
                    Assert.True(AccountsTests.RunUntil(() => server.Gateway.Received.Contains("GetTimeUntilDesignSliced")
                        && PlayerPrefs.GetString("PrintProcessStartedForDesign") == design.globalUID));
                    ImageMakerSendsSTL(server, design.globalUID, stl);
                    Assert.True(AccountsTests.RunUntil(() => PlayerPrefs.GetString("PrintReadyForDesign") != ""));
                    Assert.Equal(design.globalUID + "-quality-0.4-strength-0.6-supports-t", PlayerPrefs.GetString("PrintReadyForDesign"));
                    server.Gateway.Received.Clear();
                    return File.ReadAllText(Path.Combine(printer.gcodePath, design.globalUID.Substring(0, 6) + ".gcode"));
                }).ToArray();
                Assert.All(gcodes, g => Assert.Contains(";LAYER:0", g));
                Assert.NotEqual(gcodes[0].Split(";LAYER_COUNT")[1], gcodes[1].Split(";LAYER_COUNT")[1]);
            }
        }

        [Fact]
        public void TwoDesignsExportedAsSTLComeBackByMailAndInTheApp()
        {
            Engine.Reset();
            EditorTests.NewDataRoot();
            using (var server = new GameServer.Server().Start())
            {
                ShapeManager editor = EditorTests.OpenEditor(server.Address);
                var designs = new[] { Pyramid, Wedge }.Select(stl =>
                {
                    var design = MakeDesign(editor);
                    editor.AutoSaveDesign();
                    Assert.True(AccountsTests.RunUntil(() => design.isSynced));
                    ImageMakerSendsSTL(server, design.globalUID, stl);
                    return design;
                }).ToArray();

                // The user's own designs, in the gallery; a tile's click selects its design.
                var dm = DesignManager.Instance;
                dm.ChangeGallery(dm.buttonMyDesigns);
                var tiles = dm.wrapContent.transform.Cast<Transform>().Select(t => t.GetComponent<BrowserItemClick>()).ToArray();
                Assert.True(AccountsTests.RunUntil(() => designs.All(d => tiles.Any(t => t.designInfo != null && t.designInfo.globalUID == d.globalUID))));
                tiles.First(t => t.designInfo.globalUID == designs[0].globalUID).gameObject.SendMessage("OnClick");
                Assert.Equal(designs[0].globalUID, dm.selectedDesign.globalUID);

                // The first by mail: the address typed into the Get STL popup.
                PopupManager.Instance.ShowGetStlPopup();
                var popup = PopupManager.Instance.currentTextPopup;
                popup.emailInput.value = "teacher@school.org";
                popup.OnLeftButtonClicked();
                Assert.True(AccountsTests.RunUntil(() => server.Gateway.STLMails.Count == 1));
                Assert.Equal(new System.Collections.Generic.KeyValuePair<string, string>("teacher@school.org", designs[0].globalUID), server.Gateway.STLMails[0]);

                // The second in the app: the file comes back to the user's designs folder.
                tiles.First(t => t.designInfo.globalUID == designs[1].globalUID).gameObject.SendMessage("OnClick");
                PopupManager.Instance.ShowGetStlPopup();
                PopupManager.Instance.currentTextPopup.OnRightButtonClicked();
                var file = MakerAssets.PATH_DESIGNS + designs[1].globalUID + ".stl";
                // Notifications are polled once a minute: 30 s of the clock and 480 frames (2 minutes of game time).
                var clock = System.Diagnostics.Stopwatch.StartNew();
                for (int frames = 0; !File.Exists(file) && (clock.Elapsed.TotalSeconds < 30 || frames < 480); frames++) { Engine.Step(0.25f); System.Threading.Thread.Sleep(5); }
                Assert.True(File.Exists(file));
                Assert.Equal(server.Gateway.File("stl/" + designs[1].globalUID.Substring(0, 2) + "/" + designs[1].globalUID + ".stl"), File.ReadAllBytes(file));
            }
        }

        [Fact]
        public void AVoxelDesignsSTLButtonWithNoKeyAsksAtSchoolThenStudentOrEducatorThenShowsTheEducatorsPopup()
        {
            using (var server = new GameServer.Server().Start())
            {
                // A new user draws a voxel design, leaves the editor and opens its page from My designs.
                GamesTests.NewUserWithHero(server);
                DesignsTests.CreateVoxelDesign();
                DesignsTests.Stroke(new PicaVoxel.PicaVoxelPoint(40, 40, 40), new PicaVoxel.PicaVoxelPoint(60, 40, 40));
                DesignInfo design = ShapeManager.Instance.GetDesign();
                DesignManager.Instance.LeaveEditor();
                Assert.True(AccountsTests.RunUntil(() => !ShapeManager.Instance.isEditorEnabled && design.isSynced));
                DesignManager.Instance.ChangeGallery(DesignManager.Instance.buttonMyDesigns);
                GalleryTests.ClickTile(design.globalUID);
                var failures = new System.Collections.Generic.List<string>();
                Application.LogCallback log = (text, trace, type) => { if (type == LogType.Exception) lock (failures) failures.Add(text + trace); };
                Application.logMessageReceived += log;
                var popups = PopupManager.Instance;
                var lm = SmartLocalization.LanguageManager.Instance;
                // The popup shown answers; the next one shown (not a prefab under the manager) is returned: a right button's answer
                // leaves none as the current popup.
                SimplePopup shown = null;
                SimplePopup Answer(string button)
                {
                    for (int i = 0; i < 5; i++) Engine.Step();
                    (button == "yes" ? shown.buttonLeft : shown.buttonRight).gameObject.SendMessage("OnClick");
                    Engine.Step();
                    return shown = UnityEngine.Object.FindObjectsOfType<SimplePopup>().Single(p => p.transform.parent != popups.transform);
                }
                try
                {
                    // The page's STL button (its save button): the user may not export blocks, so the key popup asks; no key,
                    // then yes (at school), then yes (an educator) show each next question, then the educators' popup.
                    SelectedGalleryItem.Instance.saveButton.SendMessage("OnClick");
                    shown = popups.CurrentPopup;
                    Assert.Equal(popups.needKeyPopup.name, shown.name);
                    Assert.Equal(lm.GetTextValue("PopupTitleUseAtSchool"), Answer("no").titleLabel.text);
                    Assert.Equal(lm.GetTextValue("PopupTitleTeacherStudent"), Answer("yes").titleLabel.text);
                    Assert.Equal("PopupForEducators", Answer("yes").name);
                }
                finally { Application.logMessageReceived -= log; }
                Assert.Empty(failures);
                // No key is granted, and no STL is exported.
                Assert.False(SocialManager.Instance.m_bCanExportBlocker);
                Assert.False(File.Exists(MakerAssets.PATH_DESIGNS + design.globalUID + ".stl"));
            }
        }
    }
}
