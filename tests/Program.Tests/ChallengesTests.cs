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
                GamesTests.StartScenes(server);
                GamesTests.LogIn(server, "TaskDoer");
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
            }
        }

        [Fact]
        public void GrantedRewardCompletesTheChallengeOnTheMachineWhileOffline()
        {
            using (var server = new GameServer.Server().Start())
            {
                GamesTests.StartScenes(server);
                SocialManager sm = GamesTests.LogIn(server, "Challenger");
                MakerAssets.Instance.SetPaths(false);
                ChallengeManager cm = ChallengeManager.Instance;
                // The map's challenge nodes, none shown here.
                cm.challengeObjects = new ChallengeObject[0];
                // The connection is lost (what the connection test sets when the server is out of reach).
                sm.m_bIsConnectedToInternet = false;

                // A daily challenge worth 20 points: granting it completes it, kept on the machine
                // to be sent later.
                var daily = new Challenge { id = 501, challengeType = Challenge.ChallengeType.daily, rewardType = Challenge.RewardType.points, rewardValue = "20", englishTitle = "Daily" };
                cm.activeChallenge = daily;
                cm.GrantActiveReward(true);
                Assert.Equal(Challenge.CompleteStatus, daily.Status);
                Assert.True(daily.newlyCompleted);
                UserChallenge kept = MakerAssets.Instance.GetLocalUserChallenge(sm.m_nUserID, 501, "");
                Assert.Equal(Challenge.CompleteStatus, kept.status);
                Assert.False(kept.isSynced);

                // A curriculum challenge waits for the teacher instead.
                var lesson = new Challenge { id = 502, challengeType = Challenge.ChallengeType.curriculum, rewardType = Challenge.RewardType.points, rewardValue = "5", englishTitle = "Lesson" };
                cm.activeChallenge = lesson;
                cm.CompleteActiveChallenge();
                Assert.Equal(Challenge.WaitingStatus, MakerAssets.Instance.GetLocalUserChallenge(sm.m_nUserID, 502, "").status);

                // Once the teacher passes it, completing it again marks it complete and unlocks the next.
                lesson.UserChallenge.status = Challenge.PassStatus;
                lesson.idx = cm.numCompleted;
                int before = cm.numCompleted;
                cm.CompleteActiveChallenge();
                Assert.Equal(Challenge.CompleteStatus, MakerAssets.Instance.GetLocalUserChallenge(sm.m_nUserID, 502, "").status);
                Assert.Equal(before + 1, cm.numCompleted);

                // A completed one stays complete, in the same record.
                cm.CompleteActiveChallenge();
                Assert.Equal(Challenge.CompleteStatus, lesson.Status);
                Assert.Single(lesson.userChallenges);

                // Offline, neither the results nor the points went to the server.
                for (int i = 0; i < 20; i++) { Engine.Step(); Thread.Sleep(5); }
                Assert.Equal(0, Count(server, "UpdateUserChallenge"));
                Assert.Equal(0, Count(server, "AwardPoints"));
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
            }
        }
    }
}
