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

        /// <summary>The list's UI with its task row and popup prefabs, as the splash scene holds it.</summary>
        static TODOListUI FillTaskListUI()
        {
            TODOListUI ui = TODOList.Instance.ui;
            var row = new GameObject("TODOTaskDisplay");
            row.SetActive(false);
            Engine.FillSerializedFields(row.AddComponent<TODOTaskDisplay>());
            ui.taskDisplayPrefab = row;
            var popup = new GameObject("PopupTODOComplete");
            popup.SetActive(false);
            Engine.FillSerializedFields(popup.AddComponent<PopupTODOComplete>());
            ui.taskCompletePopupPrefab = popup;
            ui.iconInfos = new TODOListUI.IconInfo[0];
            ui.progressColours = new[] { Color.red, Color.green };
            Engine.FillSerializedFields(ui);
            // Set at run time only, when a popup is open.
            ui.currentTaskCompletePopup = null;
            ui.currentNewTaskPopup = null;
            return ui;
        }

        static Dictionary<string, object> Row(int id, string objective, int iValue, bool cumulative, string sValue = null)
        {
            return new Dictionary<string, object>
            {
                ["todo_task_id"] = id.ToString(), ["title"] = "Task " + id, ["objective"] = objective, ["points"] = "10",
                ["i_value"] = iValue > 0 ? iValue.ToString() : null, ["s_value"] = sValue, ["progress"] = "0",
                ["cumulative"] = cumulative ? "t" : "f", ["parent_id"] = null, ["done"] = "f", ["icon_type"] = "none",
                ["time_remaining"] = "02:30:15",
            };
        }

        [Fact]
        public void DailyTasksCountProgressAndOfferTheirRewardWhenReached()
        {
            using (var server = new GameServer.Server().Start())
            {
                GamesTests.StartScenes(server);
                GamesTests.LogIn(server, "TaskDoer");
                TODOListUI ui = FillTaskListUI();
                TODOList list = TODOList.Instance;
                list.hasCompletedOnboardingTasks = true;
                // As LoginManager does once the player is in (no onboarding tasks in the resources here).
                list.LoadOnboardingTasksForUser();

                // The day's tasks as the server hands them on.
                list.AddTasks(new[]
                {
                    Row(1, "DesignLike", 3, true),
                    Row(2, "MazeTop5", 5, false),
                    Row(3, "WatchVideo", 0, false, "intro"),
                });
                Assert.True(list.hasExpiry);
                Assert.InRange(list.expiresAt - Time.realtimeSinceStartup, 9015, 9017);
                Engine.Step();
                Assert.Equal(3, ui.taskGrid.GetComponentsInChildren<TODOTaskDisplay>().Length);

                // Counted and cumulative: each liked design counts once.
                list.DidTask(TODOList.Objective.DesignLike, 1, "design-a");
                list.DidTask(TODOList.Objective.DesignLike, 1, "design-a");
                list.DidTask(TODOList.Objective.DesignLike, 1, "design-b");
                Assert.Equal(2, list.tasks[0].progress);
                Assert.Null(ui.currentTaskCompletePopup);

                // Not cumulative: the best single value counts.
                list.DidTask(TODOList.Objective.MazeTop5, 4);
                list.DidTask(TODOList.Objective.MazeTop5, 2);
                Assert.Equal(4, list.tasks[1].progress);
                Assert.True(AccountsTests.RunUntil(() => Count(server, "IncrementTODOTask") == 4));

                // A task with a value completes only on that value; its reward is offered.
                list.DidTask(TODOList.Objective.WatchVideo, "other");
                Assert.Null(ui.currentTaskCompletePopup);
                list.DidTask(TODOList.Objective.WatchVideo, "intro");
                Assert.NotNull(ui.currentTaskCompletePopup);
                Assert.Equal("10 XP", ui.currentTaskCompletePopup.pointsLabel.text);

                // Collecting asks the server; the stand-in does not grant TODO rewards, so the
                // refusal leaves the task open and the popup waiting for another try.
                PopupTODOComplete popup = ui.currentTaskCompletePopup;
                popup.CollectReward();
                Assert.True(popup.loadingIndicator.activeSelf);
                Assert.True(AccountsTests.RunUntil(() => Count(server, "CompleteTODOTask") == 1 && !popup.loadingIndicator.activeSelf));
                Assert.False(list.tasks[2].done);
                Assert.Same(popup, ui.currentTaskCompletePopup);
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

        static Door MakeDoor(int type)
        {
            var go = new GameObject("Door" + type);
            go.SetActive(false);
            var door = go.AddComponent<Door>();
            door.doorType = type;
            door.zoomTime = 0.5f;
            Engine.FillSerializedFields(door);
            go.SetActive(true);
            return door;
        }

        [Fact]
        public void WorldDoorLeadsToItsChallengeRoomAndOnlyTheBasicOneOpensOffline()
        {
            using (var server = new GameServer.Server().Start())
            {
                GamesTests.StartScenes(server);
                SocialManager.Instance.m_bIsConnectedToInternet = false;
                ChallengeManager cm = ChallengeManager.Instance;
                cm.currentLocation = ChallengeManager.ChallengeLocation.navigationMap;

                // Offline, the video room's door shakes and tells why instead of opening.
                Door videoDoor = MakeDoor(0);
                videoDoor.Open();
                Assert.NotNull(PopupManager.Instance.CurrentPopup);
                Assert.False(CameraFader.Instance.FadedOut);
                for (int i = 0; i < 60; i++) Engine.Step(0.05f);
                Assert.Equal(ChallengeManager.ChallengeLocation.navigationMap, cm.currentLocation);

                // The basic challenges' door opens: the camera fades out into the room.
                Door basicDoor = MakeDoor(1);
                basicDoor.Open();
                Assert.True(CameraFader.Instance.FadedOut);
                for (int i = 0; i < 60; i++) Engine.Step(0.05f);
                Assert.Equal(ChallengeManager.ChallengeLocation.firstChallenges, cm.currentLocation);
            }
        }
    }
}
