using System;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Program.Tests
{
    /// <summary>
    /// The pro training replayer of the editor scene: a design replayed in show mode (learn mode: ChallengeMapTests' pro
    /// training room), the learn challenge's countdown.
    /// </summary>
    public class ReplayTests
    {
        // The author logs in, builds a design in the editor, leaves the editor (which saves the design, its steps with
        // it) and opens the design's page from My designs (its tile's click).
        static void DesignOpenedFromMyDesigns(GameServer.Server server, string author, Action build)
        {
            GamesTests.StartScenes(server);
            GamesTests.LogIn(server, author);
            DesignManager.Instance.StartGoToEditor("Create", null, false, EnuDesignType.Shaper);
            for (int i = 0; i < 30; i++) Engine.Step(0.02f);
            build();
            for (int i = 0; i < 30; i++) Engine.Step(0.02f);
            DesignInfo design = ShapeManager.Instance.GetDesign();
            DesignManager.Instance.LeaveEditor();
            Assert.True(AccountsTests.RunUntil(() => !ShapeManager.Instance.isEditorEnabled && design.isSynced));
            var dm = DesignManager.Instance;
            dm.ChangeGallery(dm.buttonMyDesigns);
            GalleryTests.ClickTile(design.globalUID);
            Assert.Equal(design.globalUID, dm.selectedDesign.globalUID);
        }

        [Fact]
        public void ADesignsReplayPlaysItsStepsInShowMode()
        {
            using (var server = new GameServer.Server().Start())
            {
                // The author builds two shapes in the editor, and opens the design's page from My designs; its replay
                // button: the replayer rewinds the design and plays its steps to the end.
                DesignOpenedFromMyDesigns(server, "Author", () =>
                {
                    Assert.NotNull(ShapeManager.Instance.AddShape("", "cube", new Vector3(10, 0, 0)));
                    Assert.NotNull(ShapeManager.Instance.AddShape("", "cube", new Vector3(-10, 0, 0)));
                });
                SelectedGalleryItem.Instance.OnReplay();
                ReplayManager rm = ReplayManager.Instance;
                Assert.True(AccountsTests.RunUntil(() => rm.setup));
                Assert.Equal(DesignManager.DesignLoadReason.showReplay, DesignManager.Instance.designLoadReason);
                Assert.Equal(2, rm.TotalReplayerStep);
                Assert.True(rm.IsPlaying);
                Assert.True(rm.CurrentStep < 2);
                // The replay page's play/pause button pauses the replay where it is and plays it on; its spin button
                // stops the camera's spin and starts it again.
                var replay = (ReplayUIUnit)rm.ReplayerUIManager.replayerUIDictionary[ReplayerUIPage.ReplayUI];
                UICamera.Notify(replay.playPauseButton.gameObject, "OnClick", null);
                Assert.False(rm.IsPlaying);
                int paused = rm.CurrentStep;
                for (int i = 0; i < 100; i++) Engine.Step(0.02f);
                Assert.Equal(paused, rm.CurrentStep);
                Assert.Equal("play", replay.playPauseButton.currentState);
                UICamera.Notify(replay.playPauseButton.gameObject, "OnClick", null);
                Assert.True(rm.IsPlaying);
                Assert.Equal("pause", replay.playPauseButton.currentState);
                bool spinning = rm.isSpinEnabled;
                UICamera.Notify(replay.spinButton.gameObject, "OnClick", null);
                Assert.Equal(!spinning, rm.isSpinEnabled);
                Assert.Equal(!spinning, rm.EditorShapeCamOrbit.constantRotationActive);
                UICamera.Notify(replay.spinButton.gameObject, "OnClick", null);
                Assert.Equal(spinning, rm.isSpinEnabled);
                Assert.Equal(spinning, rm.EditorShapeCamOrbit.constantRotationActive);
                Assert.True(AccountsTests.RunUntil(() => !rm.IsPlaying));
                Assert.Equal(2, rm.CurrentStep);
            }
        }

        // Two cubes, the second 5 mm along and cut from the first from the boolean panel, then the result moved up by
        // the arrow key; before each of the four steps, the step's number is handed to before.
        static void CubeCutAndMoved(Action<int> before)
        {
            ShapeManager editor = ShapeManager.Instance;
            before(1);
            editor.AddAndSelectShape(new Vector3(0, 0, 0), "cube");
            editor.ActionComplete();
            before(2);
            editor.AddAndSelectShape(new Vector3(5, 0, 0), "cube");
            editor.ActionComplete();
            before(3);
            editor.EnterBooleanMode();
            editor.ActionComplete();
            for (int i = 0; i < 30; i++) Engine.Step(0.02f);
            UICamera.Notify(EditorTests.BooleanPanelPart("_applyBtn"), "OnClick", null);
            for (int i = 0; i < 60; i++) Engine.Step(0.02f);
            before(4);
            EditorTests.Press(KeyCode.UpArrow);
        }

        [Fact]
        public void ADesignsBooleanStepIsPromptedInLearnModeAndTheStepsAfterItAreLearned()
        {
            using (var server = new GameServer.Server().Start())
            {
                // The author's design with a boolean step; its page's learn button: the learner makes the author's steps,
                // each once it is prompted. At the boolean step an added pyramid, then an intersect where a subtract is
                // asked, are refused (the step stays and the learn asks for an undo after the intersect); Ctrl+Z takes
                // each back and a click on the second cube selects it again, and then the subtract passes.
                DesignOpenedFromMyDesigns(server, "Cutter", () => CubeCutAndMoved(step => { }));
                // The replayer's buttons take each state that the learn sets on them.
                var failures = new System.Collections.Generic.List<string>();
                Application.LogCallback log = (text, trace, type) => { if (text.StartsWith("failed to set state")) lock (failures) failures.Add(text); };
                Application.logMessageReceived += log;
                SelectedGalleryItem.Instance.OnLearn();
                ReplayManager rm = ReplayManager.Instance;
                var start = (ReplayerStartUIUnit)rm.ReplayerUIManager.replayerUIDictionary[ReplayerUIPage.StartUI];
                Assert.True(AccountsTests.RunUntil(() => start.anchorRoot.gameObject.activeSelf && ShapeManager.Instance.isEditorEnabled && ShapeManager.Instance.shapeCanvas.editCanvasSaveInfo != null));
                start.startButton.OnClick();
                Assert.True(AccountsTests.RunUntil(() => rm.LearnModeInProgress()));
                Assert.Equal(4, rm.TotalReplayerStep);
                CubeCutAndMoved(step =>
                {
                    Assert.True(AccountsTests.RunUntil(() => rm.CurrentStep == step && !rm.IsShowingFeedback()));
                    for (int i = 0; i < 30; i++) Engine.Step(0.02f);
                    if (step == 1)
                    {
                        // The learn page's next button moves to the next step before it is made, its previous button back.
                        ReplayLearnUIUnit learn = rm.ReplayerUIManager.GetLearnUI();
                        UICamera.Notify(learn.commentNextButton.gameObject, "OnClick", null);
                        Assert.True(AccountsTests.RunUntil(() => rm.CurrentStep == 2 && !rm.AnimationLock));
                        UICamera.Notify(learn.previousButton.gameObject, "OnClick", null);
                        Assert.True(AccountsTests.RunUntil(() => rm.CurrentStep == 1 && !rm.IsShowingFeedback()));
                    }
                    if (step == 4) // the subtract's shape, where the author's is (the intersect's would be at x 2.5)
                    {
                        ViewShape cut = ShapeManager.Instance.shapeCanvas.shapesDict.Values.Select(g => g.GetComponent<ViewShape>()).Single(v => !v.dataModelShape.modelBase.wasMergedByBoolean);
                        Assert.Equal(7.5f, cut.transform.TransformPoint(cut.GetComponent<MeshFilter>().sharedMesh.bounds.center).x, 1);
                    }
                    if (step != 3) return;
                    Func<string> prompt = () => rm.ReplayerUIManager.GetLearnUI().descriptionLabel.text;
                    string subtract = SmartLocalization.LanguageManager.Instance.GetTextValue("PromptBooleanSubtract");
                    Assert.Equal(subtract, prompt());
                    ShapeManager editor = ShapeManager.Instance;
                    GameObject second = editor.selectedShapes[0];
                    Action refusedAndTakenBack = () =>
                    {
                        for (int i = 0; i < 30; i++) Engine.Step(0.02f);
                        Assert.Equal(3, rm.CurrentStep);
                        Assert.False(rm.IsShowingFeedback());
                        EditorTests.Press(KeyCode.Z, KeyCode.LeftControl);
                        EditorTests.Click(second.transform.position + new Vector3(3, 0, 0)); // beside the first cube
                        Assert.Equal(subtract, prompt());
                    };
                    editor.AddAndSelectShape(new Vector3(0, 0, 20), "pyramid");
                    editor.ActionComplete();
                    refusedAndTakenBack();
                    editor.EnterBooleanMode();
                    editor.ActionComplete();
                    UICamera.Notify(EditorTests.BooleanPanelPart("_modeToggle"), "OnClick", null);
                    editor.ActionComplete(); // the toggle's mouse release
                    for (int i = 0; i < 30; i++) Engine.Step(0.02f);
                    UICamera.Notify(EditorTests.BooleanPanelPart("_applyBtn"), "OnClick", null);
                    for (int i = 0; i < 60; i++) Engine.Step(0.02f);
                    Assert.Equal(SmartLocalization.LanguageManager.Instance.GetTextValue("PromptUndo"), prompt());
                    refusedAndTakenBack();
                });
                Assert.True(AccountsTests.RunUntil(() => rm.ReplayerUIManager.GetFinishUI().completeUI.rootPanel.activeSelf));
                Application.logMessageReceived -= log;
                Assert.Empty(failures);
            }
        }

        [Fact]
        public void LearnTimerCountsDownHoldsWhilePausedAndExpiresOnce()
        {
            using (var server = new GameServer.Server().Start())
            {
                GamesTests.StartScenes(server);
                // The learn page's timer, shown with its page (as learn mode shows it).
                ReplayerUIManager ui = ReplayManager.Instance.ReplayerUIManager;
                ui.SetGlobalReplayerUI(true);
                ui.SetReplayerUIPage(ReplayerUIPage.LearnUI);
                TimerDisplay timer = ui.GetLearnUI().timerDisplay;
                int expired = 0;

                timer.StartTimer(3, () => expired++);
                Engine.Step(1f);
                Assert.Equal(2f, timer.TimeRemaining, 3);
                Assert.Equal("02", timer.timerLabel.text);

                // Paused, no time passes; the pause panel shows only when asked for.
                timer.SetTimerPaused(true, true);
                Assert.True(timer.pausePanel.activeSelf);
                Engine.Step(1f);
                Assert.Equal(2f, timer.TimeRemaining, 3);
                timer.SetTimerPaused(false);
                Assert.False(timer.pausePanel.activeSelf);

                // Time left shows red in the last five seconds; running out calls back once.
                Assert.Equal(Colours.Instance.warmRed, timer.ringSprite.color);
                for (int i = 0; i < 5; i++) Engine.Step(1f);
                Assert.Equal(1, expired);
                Assert.Equal(0f, timer.TimeRemaining);

                // A disabled timer holds nothing and ignores pausing.
                timer.StartTimer(20, () => expired++);
                Engine.Step(1f);
                Assert.Equal(Colours.Instance.lime, timer.ringSprite.color);
                timer.Disable();
                Assert.Equal("-", timer.timerLabel.text);
                Assert.Equal(0f, timer.TimeRemaining);
                timer.SetTimerPaused(true, true);
                Assert.False(timer.pausePanel.activeSelf);
                for (int i = 0; i < 25; i++) Engine.Step(1f);
                Assert.Equal(1, expired);
            }
        }
    }
}
