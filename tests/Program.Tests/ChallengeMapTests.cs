using System.Linq;
using UnityEngine;
using Xunit;

namespace Program.Tests
{
    /// <summary>
    /// The challenge rooms of the world map, entered from the Player's start after the login: the bundled
    /// challenges of each room with the user's results that the server kept, and starting one of them.
    /// </summary>
    public class ChallengeMapTests
    {
        [Fact]
        public void TrainingLabChallengeBuiltAndFinishedGivesItsRewardAndTheServerKeepsTheResultForTheNextMachine()
        {
            using (var server = new GameServer.Server().Start())
            {
                GalleryTests.StartAs(server, "Finisher");
                ChallengeManager cm = ChallengeManager.Instance;
                cm.EnterTutorialChallenges();
                Assert.True(AccountsTests.RunUntil(() => cm.locationsFetchedThisSession[(int)ChallengeManager.ChallengeLocation.firstChallenges]));
                Assert.Equal(ChallengeManager.ChallengeLocation.firstChallenges, cm.currentLocation);
                Assert.Equal(new[] { 1, 2 }, cm.challenges.Select(c => c.id).OrderBy(i => i));
                Assert.True(cm.challenges.All(c => c.Status == null));
                Assert.True(cm.challengeMap.activeSelf);
                int before = server.Gateway.PointsOf("Finisher");

                // The challenge opens the editor, where the user builds and presses finish.
                cm.challengeObjects.First(o => o.challenge != null && o.challenge.id == 1).startButton.OnClick();
                Assert.True(AccountsTests.RunUntil(() => ShapeManager.Instance != null && ShapeManager.Instance.isEditorEnabled));
                for (int i = 0; i < 30; i++) Engine.Step(0.02f);
                // Finished empty, the design is refused: no finish panel, no reward.
                DesignManager.Instance.CompleteDesignButtonPressed();
                Assert.Null(DesignManager.Instance.CurrentFinishPanel);
                Assert.NotNull(ShapeManager.Instance.AddAndSelectShape(Vector3.zero, "cube"));
                for (int i = 0; i < 10; i++) Engine.Step(0.02f);
                DesignManager.Instance.CompleteDesignButtonPressed();
                Assert.True(AccountsTests.RunUntil(() => CompleteStepsHandler.Instance.standardRewardPanel.activeInHierarchy));
                Assert.True(CompleteStepsHandler.Instance.pointsRewardMesh.activeSelf);

                // The reward clicked completes the challenge and its 20 points reach the server.
                cm.RewardClicked();
                Assert.Equal(Challenge.CompleteStatus, cm.challenges.Single(c => c.id == 1).Status);
                Assert.True(AccountsTests.RunUntil(() => server.Gateway.PointsOf("Finisher") == before + 20));
                Assert.True(AccountsTests.RunUntil(() => server.Gateway.Received.Contains("UpdateUserChallenge")));

                // On another machine, the training lab shows the result that the server kept; the next challenge's start button starts it.
                GalleryTests.StartAs(server, "Finisher");
                cm = ChallengeManager.Instance;
                cm.EnterTutorialChallenges();
                Assert.True(AccountsTests.RunUntil(() => cm.locationsFetchedThisSession[(int)ChallengeManager.ChallengeLocation.firstChallenges]));
                Assert.Equal(Challenge.CompleteStatus, cm.challenges.Single(c => c.id == 1).Status);
                Assert.Null(cm.challenges.Single(c => c.id == 2).Status);
                // The finished challenge's node opens its page (the gallery of its designs, the challenge screen hidden): back,
                // and Escape, leave it for the lab, where a further back stays.
                Assert.True(AccountsTests.RunUntil(() => !LoginManager.Instance.inLoginProcess && cm.rootObject.activeInHierarchy));
                ChallengeObject done = cm.challengeObjects.First(o => o.challenge != null && o.challenge.id == 1);
                foreach (System.Action back in new System.Action[] { LoginManager.Instance.OnBackButtonClicked, () => EditorTests.Press(KeyCode.Escape) })
                {
                    done.galleryButton.GetComponent<UIButton>().OnClick();
                    Assert.True(ReferenceManagerStart.Instance.homePageCamera.enabled && !cm.rootObject.activeSelf);
                    back();
                    Assert.True(cm.rootObject.activeInHierarchy && cm.challengeMap.activeSelf && !ReferenceManagerStart.Instance.homePageCamera.enabled);
                }
                LoginManager.Instance.OnBackButtonClicked();
                Assert.True(cm.rootObject.activeInHierarchy && cm.challengeMap.activeSelf);
                ChallengeObject next = cm.challengeObjects.First(o => o.challenge != null && o.challenge.id == 2);
                Assert.False(next.loadingPanel.activeSelf);
                next.startButton.OnClick();
                Assert.Equal(2, cm.activeChallenge.id);
                Assert.True(cm.cameThroughChallenge);
                Assert.NotNull(cm.activeChallenge.UserChallenge);

                // The daily room lists its own challenges.
                cm.ExitChallengeMap();
                cm.EnterDailyChallenges();
                Assert.True(AccountsTests.RunUntil(() => cm.locationsFetchedThisSession[(int)ChallengeManager.ChallengeLocation.dailyChallenges]));
                Assert.Equal(new[] { "Daily build", "Points game", "Shapes quiz" }, cm.challenges.Select(c => c.title).OrderBy(t => t));
            }
        }

        [Fact]
        public void CurriculumDoorOpensTheCheckpointThatRefusesAWrongClassCode()
        {
            using (var server = new GameServer.Server().Start())
            {
                GamesTests.StartScenes(server);
                GamesTests.LogIn(server, "Pupil");
                ChallengeManager cm = ChallengeManager.Instance;
                // A user with no class code is sent to the checkpoint, not into the curriculum.
                cm.EnterCurriculumChallenges();
                Assert.NotEqual(ChallengeManager.ChallengeLocation.curriculumChallenges, cm.currentLocation);
                Assert.True(cm.checkpointClassCode.activeSelf);
                int idx = LoginManager.Instance.visibleIdx;
                Assert.False(cm.checkpointClassCodeLoadingPanel[idx].activeSelf); // no spinner before a code is sent

                cm.checkpointClassCodeInput[idx].value = "WRONG1";
                cm.CheckpointSubmitClassCode();
                Assert.True(AccountsTests.RunUntil(() => server.Gateway.Received.Contains("VerifyClassCode") && !cm.checkpointClassCodeLoadingPanel[idx].activeSelf));
                Assert.True(cm.checkpointClassCode.activeSelf);
                Assert.False(cm.checkpointRealNamePanel.activeSelf);
            }
        }

        [Fact]
        public void ProTrainingRoomListsTheServersProTrainingChallengesAndOneIsLearnedToItsScore()
        {
            using (var server = new GameServer.Server().Start())
            {
                GamesTests.StartScenes(server);
                SocialManager sm = GamesTests.LogIn(server, "Pro");
                // The pro's design, built in the editor with its two steps.
                DesignManager.Instance.StartGoToEditor("Create", null, false, EnuDesignType.Shaper);
                for (int i = 0; i < 30; i++) Engine.Step(0.02f);
                ShapeManager.Instance.AddAndSelectShape(new Vector3(10, 0, 0), "cube");
                ShapeManager.Instance.AddAndSelectShape(new Vector3(-10, 0, 0), "cube");
                for (int i = 0; i < 30; i++) Engine.Step(0.02f);
                DesignInfo design = ShapeManager.Instance.GetDesign();
                // Leaving the editor saves the design with its steps.
                DesignManager.Instance.LeaveEditor();
                Assert.True(AccountsTests.RunUntil(() => !ShapeManager.Instance.isEditorEnabled));
                sm.AddUserChallenge("Pro rocket", "Watch and learn", (int)EnuDesignType.Shaper, design.globalUID, (int)Challenge.ChallengeType.advanced, HandleSocialEvents.Instance.gameObject);
                Assert.True(AccountsTests.RunUntil(() => server.Gateway.Received.Contains("AddUserChallenge")));
                ChallengeManager cm = ChallengeManager.Instance;

                cm.OpenChallengeChoice();
                cm.GoToAdvancedChallenges();
                Assert.True(cm.advancedPanel.activeSelf);
                Assert.True(AccountsTests.RunUntil(() => server.Gateway.Received.Contains("GetAdvancedChallengeTags") && !cm.fetchingTagInfo));
                Assert.True(AccountsTests.RunUntil(() => cm.advancedScroller._searched.Count == 1));
                Assert.Equal("Pro rocket", ((Challenge)cm.advancedScroller._searched[0]).title);
                Assert.True(AccountsTests.RunUntil(() => cm.advancedScroller.wrapContent.GetComponentsInChildren<TutorialBrowseObject>(true).Any(t => t.ChallengeId > 0)));
                var tile = cm.advancedScroller.wrapContent.GetComponentsInChildren<TutorialBrowseObject>(true).First(t => t.ChallengeId > 0);
                // Its tile opens it in learn mode on the pro's design: the learner builds the pro's two steps.
                tile.OnClick();
                ReplayManager rm = ReplayManager.Instance;
                var start = (ReplayerStartUIUnit)rm.ReplayerUIManager.replayerUIDictionary[ReplayerUIPage.StartUI];
                Assert.True(AccountsTests.RunUntil(() => start.anchorRoot.gameObject.activeSelf && ShapeManager.Instance.isEditorEnabled && ShapeManager.Instance.shapeCanvas.editCanvasSaveInfo != null));
                start.startButton.OnClick();
                Assert.True(AccountsTests.RunUntil(() => rm.LearnModeInProgress() && rm.CurrentStep == 1));
                ShapeManager.Instance.AddAndSelectShape(new Vector3(10, 0, 0), "cube");
                Assert.True(AccountsTests.RunUntil(() => rm.CurrentStep == 2 && !rm.IsShowingFeedback()));
                ShapeManager.Instance.AddAndSelectShape(new Vector3(-10, 0, 0), "cube");
                Assert.True(AccountsTests.RunUntil(() => rm.ReplayerUIManager.GetFinishUI().completeUI.rootPanel.activeSelf));
                // Learned to the end, the challenge is complete with the learner's score, and the server is told.
                Assert.Equal(Challenge.CompleteStatus, cm.activeChallenge.Status);
                Assert.Equal(100, cm.activeChallenge.UserChallenge.score);
                Assert.True(AccountsTests.RunUntil(() => server.Gateway.Received.Contains("UpdateUserChallenge")));
            }
        }
    }
}
