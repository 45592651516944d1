using System;
using System.Linq;
using DataModel;
using UnityEngine;
using Xunit;

namespace Program.Tests
{
    /// <summary>
    /// The onboarding of a new user, as the server runs it (its guide is the training lab's character of its list): the
    /// phases' intros run from the login through the game's own movement, dialogue and world triggers, and the phase
    /// reached is kept on the server for the next login.
    /// </summary>
    public class OnboardingTests
    {
        /// <summary>The server's onboarding, guided by the training lab's character with the given dialogue script and a look.</summary>
        static void SetOnboarding(GameServer.Server server, string script, int practiceChallengeId = -1)
        {
            server.Gateway.AddMECharacter(Player.Scenes.TrainingLabId, "Lab Guide", "", "trainingLab", "en", script);
            // The mission maker, out once the onboarding is over, wears a look too.
            server.Gateway.AddMECharacter(Player.Scenes.MissionMakerId, "Mission Maker", "", "missionMaker", "en", "Default\r\nEnd:Any missions?:-1\r\n");
            var look = new DesignInfo { heroData = new DataModelHero() };
            foreach (int id in new[] { Player.Scenes.TrainingLabId, Player.Scenes.MissionMakerId })
                server.Gateway.SetMECharacterHero(id, id + "-look", (int)EnuDesignType.Hero, Convert.ToBase64String(look.HeroDataToByteArray()));
            server.Gateway.SetOnboarding(Player.Scenes.TrainingLabId, practiceChallengeId);
        }

        /// <summary>Presses the dialogue box until the guide has typed the text out.</summary>
        static string Said(MECharacterManager box)
        {
            box.dialogueBox.GetComponent<UIButton>().OnClick();
            return box.dialogueTextLabel.text;
        }

        [Fact]
        public void NewUsersIntroRunsFromTheLoginAndItsPhaseIsKeptForTheNextLogin()
        {
            using (var server = new GameServer.Server().Start())
            {
                SetOnboarding(server, "NewUser\r\nNext:Welcome, {text|username}:1\r\nEnd:Let's train:-1\r\nDefault\r\nEnd:Hello:-1\r\n");
                string name = "Newcomer" + Guid.NewGuid().ToString("N").Substring(0, 6);
                GamesTests.NewUserWithHero(server, name);
                Onboarding onboarding = Onboarding.Instance;
                MECharacterManager box = MECharacterManager.Instance;
                Assert.True(onboarding.onboardingActive);
                Assert.Equal(Onboarding.Phase.NewUserIntro, onboarding.phase);
                Assert.Equal(464f, HomeMenu.Instance.topBar.transform.localPosition.y);
                // The hero walks in, the guide walks up to the hero and speaks; the world's doors stay shut meanwhile.
                Assert.True(AccountsTests.RunUntil(() => box.dialogueBox.activeSelf));
                Assert.Equal(2, onboarding.currentIntroIdx);
                Assert.True(box.trainingLabCharacter.HasSpawned);
                Assert.False(onboarding.IsBuildingEnabled(DoorType.daily));
                Assert.Equal("Welcome, " + name, Said(box));
                box.dialogueBox.GetComponent<UIButton>().OnClick();
                Assert.Equal("Let's train", Said(box));

                // The end of the talk ends the phase: the top bar comes back with the onboarding task, and the server keeps the step.
                box.dialogueBox.GetComponent<UIButton>().OnClick();
                Assert.Equal(Onboarding.Phase.WaitingForLevel3, onboarding.phase);
                Assert.NotNull(TODOList.Instance.ui.currentNewTaskPopup);
                Assert.True(AccountsTests.RunUntil(() => server.Gateway.Received.Contains("SetOnboardingStep") && HomeMenu.Instance.topBar.activeSelf));
                Assert.False(onboarding.IsBuildingEnabled(DoorType.daily));

                // The next login goes on from that phase, with no intro.
                AccountsTests.StartAgain(server);
                Assert.True(Onboarding.Instance.onboardingActive);
                Assert.Equal(Onboarding.Phase.WaitingForLevel3, Onboarding.Instance.phase);
                Assert.False(MECharacterManager.Instance.dialogueBox.activeSelf);
            }
        }

        [Fact]
        public void GuidesButtonsTakeTheUserThroughTheCurriculumIntroToTheUnlockedWorld()
        {
            using (var server = new GameServer.Server().Start())
            {
                // The practice challenge: one that another user made in the challenge gallery.
                GamesTests.StartScenes(server);
                GamesTests.LogIn(server, "Coach");
                HomeMenu.Instance.OpenTab(HomeMenu.Instance.challengeTab);
                IsoWorld.Instance.LaunchRocket();
                Assert.True(AccountsTests.RunUntil(() => ChallengeBrowser.Instance.browserPanel.activeSelf));
                ChallengeGalleryTests.MakeChallenge(server, "Practice", "Build a cube", new Vector3(10, 0, 0));
                Assert.True(AccountsTests.RunUntil(() => ChallengeBrowser.Instance.missionScroller._searched.Count == 1));
                int practiceId = ((Challenge)ChallengeBrowser.Instance.missionScroller._searched[0]).id;
                SetOnboarding(server, "NewUser\r\nEnd:Welcome:-1\r\nWaitingForLevel3NotStarted\r\n"
                    + "Buttons{Ready,FFFFFF,star,10,10,PhaseComplete,Onboarding}:Ready for challenge central?:0\r\n"
                    + "CurriculumIntro\r\nEnd:This is challenge central:-1\r\nWorldUnlockedIntroNoSchool\r\n"
                    + "Buttons{Unlock,FFFFFF,star,10,10,UnlockWorld,ChallengeManager}:Unlock the world?:0\r\nDefault\r\nEnd:Hello:-1\r\n", practiceId);
                GamesTests.NewUserWithHero(server);
                Onboarding onboarding = Onboarding.Instance;
                MECharacterManager box = MECharacterManager.Instance;
                Assert.True(AccountsTests.RunUntil(() => box.dialogueBox.activeSelf));
                Assert.Equal("Welcome", Said(box));
                box.dialogueBox.GetComponent<UIButton>().OnClick();
                Assert.Equal(Onboarding.Phase.WaitingForLevel3, onboarding.phase);

                // In the world (the challenges tab), a click on the ground walks the hero there, under the click marker.
                HomeMenu.Instance.ChallengeTabSelected();
                Assert.True(AccountsTests.RunUntil(() => IsoWorld.Instance.visible));
                GamesTests.ClickWorld(new Vector3(3, 0, 2));
                Assert.True(Vector3.Distance(new Vector3(3, 0, 2), IsoWorld.Instance.clickMarker.transform.position) < 0.01f);
                Assert.True(IsoWorld.Instance.clickMarker.activeSelf);
                Assert.True(AccountsTests.RunUntil(() => Vector3.Distance(IsoWorld.Instance.hero.transform.position, new Vector3(3, 0, 2)) < 0.1f));

                // The user clicks the guide: the hero walks up and they talk; the guide's button makes the user ready
                // for challenge central, which opens the doors.
                GamesTests.ClickWorld(box.trainingLabCharacter.GetComponent<Collider>().bounds.center);
                Assert.True(AccountsTests.RunUntil(() => box.customButtonGrid.GetComponentInChildren<UIButton>(true) != null));
                Assert.Equal("Ready for challenge central?", box.dialogueTextLabel.text);
                box.customButtonGrid.GetComponentInChildren<UIButton>(true).OnClick();
                Assert.Equal(Onboarding.Phase.ReadyForCurriculumIntro, onboarding.phase);
                Assert.True(onboarding.IsBuildingEnabled(DoorType.daily));

                // Back in the world from the training lab, the curriculum intro runs: its talk's end leaves the user
                // waiting for the curriculum, at challenge central; the server keeps each step.
                GamesTests.ClickDoor(DoorType.academy);
                Assert.True(AccountsTests.RunUntil(() => ChallengeManager.Instance.currentLocation == ChallengeManager.ChallengeLocation.firstChallenges));
                ChallengeManager.Instance.ExitChallengeMap();
                Assert.Equal(Onboarding.Phase.CurriculumIntro, onboarding.phase);
                Assert.True(AccountsTests.RunUntil(() => onboarding.currentIntroIdx == 2 && box.dialogueTextLabel.text == "This is challenge central"));
                Assert.Equal("This is challenge central", Said(box));
                box.dialogueBox.GetComponent<UIButton>().OnClick();
                Assert.Equal(Onboarding.Phase.WaitingForCurriculum, onboarding.phase);
                Assert.Equal(DoorType.curriculum, IsoWorld.Instance.heroLocation);
                Assert.True(AccountsTests.RunUntil(() => server.Gateway.Received.Count(m => m == "SetOnboardingStep") == 4));

                // The training lab fetches the practice challenge (its id came with the login); back in, it heads the
                // list. Played without help and finished, it completes the phase, and the unlock-world intro starts.
                ChallengeManager cm = ChallengeManager.Instance;
                GamesTests.ClickDoor(DoorType.academy);
                Assert.True(AccountsTests.RunUntil(() => onboarding.dummyCurriculumChallenge != null));
                Assert.Equal(practiceId, onboarding.dummyCurriculumChallenge.id);
                cm.ExitChallengeMap();
                GamesTests.ClickDoor(DoorType.academy);
                Assert.True(AccountsTests.RunUntil(() => cm.challengeObjects.Any(o => o.challenge == onboarding.dummyCurriculumChallenge)));
                // The lab's own two challenges follow it, one place up, however often the challenges tab fills the page again.
                Func<string[]> page = () => cm.challengeObjects.Where(o => o.gameObject.activeSelf).Select(o => o.challenge.id + ":" + o.challenge.idx).ToArray();
                string[] shown = page();
                Assert.Equal(practiceId + ":0", shown[0]);
                Assert.Equal(new[] { "1", "2" }, shown.Skip(1).Select(c => c.Split(':')[0]).OrderBy(id => id));
                for (int press = 0; press < 6; press++)
                {
                    HomeMenu.Instance.ChallengeTabSelected();
                    Assert.Equal(shown, page());
                }
                cm.challengeObjects.First(o => o.challenge == onboarding.dummyCurriculumChallenge).startButton.OnClick();
                PopupManager.Instance.CurrentPopup.buttonRight.gameObject.SendMessage("OnClick");
                ChallengeGalleryTests.BuildAndFinish().CloseChallengeRating();
                Assert.Equal(Onboarding.Phase.UnlockWorldIntro, onboarding.phase);
                Assert.True(AccountsTests.RunUntil(() => server.Gateway.Received.Count(m => m == "SetOnboardingStep") == 6));

                // That intro's talk comes by itself (the world takes no click while an intro runs, DesktopInputManager.cs:1420): the
                // guide's other button unlocks the world; the onboarding is complete, and the next login has none.
                Assert.True(AccountsTests.RunUntil(() => box.dialogueTextLabel.text == "Unlock the world?" && box.customButtonGrid.GetComponentInChildren<UIButton>(true) != null));
                box.customButtonGrid.GetComponentInChildren<UIButton>(true).OnClick();
                Assert.Equal(Onboarding.Phase.Unlocked, onboarding.phase);
                Assert.False(onboarding.onboardingActive);
                Assert.True(SocialManager.Instance.worldAvailableForUser);
                Assert.True(AccountsTests.RunUntil(() => server.Gateway.Received.Count(m => m == "SetOnboardingStep") == 7));
                AccountsTests.StartAgain(server);
                Assert.False(Onboarding.Instance.onboardingActive);
                Assert.Equal(Onboarding.Phase.Unlocked, Onboarding.Instance.phase);

                // Then the mission maker is out in the world: clicked, the hero walks up to him and he talks.
                MECharacter maker = IsoWorld.Instance.missionMakerCharacter;
                Assert.True(AccountsTests.RunUntil(() => IsoWorld.Instance.visible && maker.HasSpawned));
                GamesTests.ClickWorld(maker.GetComponent<Collider>().bounds.center);
                Assert.True(AccountsTests.RunUntil(() => MECharacterManager.Instance.dialogueBox.activeSelf));
                Assert.Equal("Any missions?", Said(MECharacterManager.Instance));
            }
        }
    }
}
