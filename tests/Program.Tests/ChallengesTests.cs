using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using UnityEngine;
using Xunit;

namespace Program.Tests
{
    /// <summary>
    /// The challenge and task jobs of the start scenes: the TODO list's progress and the
    /// challenge records kept on the machine.
    /// </summary>
    public class ChallengesTests
    {
        static int Count(GameServer.Server server, string method)
        {
            lock (server.Gateway.Received) return server.Gateway.Received.Count(m => m == method);
        }

        [Fact]
        public void OnboardingTaskThenTheServersDailyTasksReachTheUserAtLoginAndTheirRewardsAreCollected()
        {
            using (var server = new GameServer.Server().Start())
            {
                GalleryTests.StartAs(server, "TaskDoer");
                TODOList list = TODOList.Instance;
                TODOListUI ui = list.ui;
                // A new user has the onboarding task that the game bundles, and no daily ones yet.
                Assert.True(AccountsTests.RunUntil(() => list.onboardingTasks != null));
                Assert.False(list.hasCompletedOnboardingTasks);
                Assert.Equal(201, list.onboardingTasks.Single().TODOTaskId);
                Assert.Null(list.tasks);
                Assert.Single(ui.taskGrid.GetComponentsInChildren<TODOTaskDisplay>(true));

                // Entering the training lab does it; its reward, collected from the server, ends the
                // onboarding tasks, and the server hands on its daily ones.
                ChallengeManager.Instance.EnterTutorialChallenges();
                PopupTODOComplete popup = ui.currentTaskCompletePopup;
                Assert.Equal("10 XP", popup.pointsLabel.text);
                popup.CollectReward();
                Assert.True(popup.loadingIndicator.activeSelf);
                Assert.True(AccountsTests.RunUntil(() => list.tasks != null));
                Assert.True(list.hasCompletedOnboardingTasks);
                Assert.True(list.onboardingTasks.Single().done);
                Assert.Equal(new[] { 101, 102, 103 }, list.tasks.Select(t => t.TODOTaskId));
                Assert.True(list.hasExpiry);

                // A daily task done counts and its reward is collected once.
                ChallengeManager.Instance.ExitChallengeMap();
                ChallengeManager.Instance.EnterTutorialChallenges();
                popup = ui.currentTaskCompletePopup;
                Assert.Equal(101, list.tasks.First(t => t.objective == TODOList.Objective.EnterTrainingLab).TODOTaskId);
                popup.CollectReward();
                Assert.True(AccountsTests.RunUntil(() => list.tasks[0].done && ui.currentTaskCompletePopup == null));
                Assert.Equal(2, Count(server, "CompleteTODOTask"));

                // On another machine, the login brings the server's daily tasks, the one done among them.
                GalleryTests.StartAs(server, "TaskDoer");
                list = TODOList.Instance;
                Assert.True(AccountsTests.RunUntil(() => list.tasks != null));
                Assert.True(list.hasCompletedOnboardingTasks);
                Assert.Equal(new[] { 101, 102, 103 }, list.tasks.Select(t => t.TODOTaskId));
                Assert.True(list.tasks[0].done);
                Assert.False(list.tasks[1].done);
            }
        }

        [Fact]
        public void ChallengeFinishedOfflineIsCompletedAndKeptOnTheMachineToBeSentLater()
        {
            using (var server = new GameServer.Server().Start())
            {
                GamesTests.StartScenes(server);
                SocialManager sm = GamesTests.LogIn(server, "Challenger");
                ChallengeManager cm = ChallengeManager.Instance;
                int updates = Count(server, "UpdateUserChallenge"), points = server.Gateway.PointsOf("Challenger");
                // The settings' go-offline toggle; the training lab's challenges ship with the game.
                UserSettings.Instance.OnGoOfflineToggled(UserSettings.Instance.onlineToggle);
                Assert.False(sm.m_bIsConnectedToInternet);
                cm.EnterTutorialChallenges();
                Assert.True(AccountsTests.RunUntil(() => cm.challengeObjects.Any(o => o.challenge != null && o.challenge.id == 1)));
                cm.challengeObjects.First(o => o.challenge != null && o.challenge.id == 1).startButton.OnClick();
                Assert.True(AccountsTests.RunUntil(() => ShapeManager.Instance.isEditorEnabled));
                for (int i = 0; i < 30; i++) Engine.Step(0.02f);
                ShapeManager.Instance.AddAndSelectShape(Vector3.zero, "cube");

                // Finished offline, the challenge is complete at once, kept on the machine to be sent later.
                DesignManager.Instance.CompleteDesignButtonPressed();
                Challenge done = cm.activeChallenge;
                Assert.Equal(Challenge.CompleteStatus, done.Status);
                Assert.True(done.newlyCompleted);
                UserChallenge kept = MakerAssets.Instance.GetLocalUserChallenge(sm.m_nUserID, 1, "");
                Assert.Equal(Challenge.CompleteStatus, kept.status);
                Assert.False(kept.isSynced);

                // Offline, no reward is offered, and neither the result nor points went to the server.
                for (int i = 0; i < 20; i++) { Engine.Step(); Thread.Sleep(5); }
                Assert.False(CompleteStepsHandler.Instance.standardRewardPanel.activeInHierarchy);
                Assert.Equal(updates, Count(server, "UpdateUserChallenge"));
                Assert.Equal(points, server.Gateway.PointsOf("Challenger"));

                // Online again (the toggle once more), the kept result is sent (SyncUserChallenge): the server's answer marks it sent.
                UserSettings.Instance.OnGoOfflineToggled(UserSettings.Instance.onlineToggle);
                Assert.True(AccountsTests.RunUntil(() => MakerAssets.Instance.GetLocalUserChallenge(sm.m_nUserID, 1, "").isSynced));
            }
        }

        [Fact]
        public void WorldDoorLeadsToItsChallengeRoomAndOnlyTheBasicOneOpensOffline()
        {
            using (var server = new GameServer.Server().Start())
            {
                GamesTests.StartScenes(server);
                // The settings' go-offline toggle.
                UserSettings.Instance.OnGoOfflineToggled(UserSettings.Instance.onlineToggle);
                ChallengeManager cm = ChallengeManager.Instance;

                // Offline, the video room's door shakes and tells why instead of opening.
                Door videoDoor = cm.choiceDoors[0];
                videoDoor.Open();
                Assert.NotNull(PopupManager.Instance.CurrentPopup);
                Assert.False(CameraFader.Instance.FadedOut);
                for (int i = 0; i < 60; i++) Engine.Step(0.05f);
                Assert.Equal(ChallengeManager.ChallengeLocation.navigationMap, cm.currentLocation);

                // The basic challenges' door opens: the camera fades out into the room.
                Door basicDoor = cm.choiceDoors[1];
                basicDoor.Open();
                Assert.True(CameraFader.Instance.FadedOut);
                for (int i = 0; i < 60; i++) Engine.Step(0.05f);
                Assert.Equal(ChallengeManager.ChallengeLocation.firstChallenges, cm.currentLocation);

                // Online again, the video room's door opens its room, the pro training room's its room; the gallery and my
                // designs tabs leave each, and nothing of the training lab's rooms shows over their screens.
                UserSettings.Instance.OnGoOfflineToggled(UserSettings.Instance.onlineToggle);
                Assert.True(AccountsTests.RunUntil(() => SocialManager.Instance.m_bIsConnectedToInternet));
                foreach (var (door, room, tab) in new[] { (videoDoor, cm.videoPanel, HomeMenu.Instance.galleryTab), (cm.choiceDoors[2], cm.advancedPanel, HomeMenu.Instance.myDesignsTab) })
                {
                    door.Open();
                    Assert.True(AccountsTests.RunUntil(() => room.activeInHierarchy && !CameraFader.Instance.FadedOut));
                    tab.OnClick();
                    Assert.False(cm.choicePanel.activeInHierarchy || cm.videoPanel.activeInHierarchy || cm.advancedPanel.activeInHierarchy);
                }

                // The pro training room shows its tag row; the me tab opened from that room shows the profile, with no tag row over it.
                cm.choiceDoors[2].Open();
                Assert.True(AccountsTests.RunUntil(() => cm.advancedTagsFlow.gameObject.activeInHierarchy && !CameraFader.Instance.FadedOut));
                HomeMenu.Instance.meTab.OnClick();
                Assert.True(AccountsTests.RunUntil(() => UserSettings.Instance.profileMasterPanel.activeInHierarchy));
                Assert.False(cm.advancedTagsFlow.gameObject.activeInHierarchy);
            }
        }
    }
}
