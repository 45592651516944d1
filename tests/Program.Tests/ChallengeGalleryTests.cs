using System.Linq;
using UnityEngine;
using Xunit;

namespace Program.Tests
{
    /// <summary>
    /// The challenge gallery: challenges that users made from their designs, as the server holds them, listed and
    /// found by a title word, one of them played and rated.
    /// </summary>
    public class ChallengeGalleryTests
    {
        /// <summary>The challenge's editor, once open: a cube added, finished, and the finish panel's finish pressed: its rating shows.</summary>
        internal static FinishPanel BuildAndFinish()
        {
            Assert.True(AccountsTests.RunUntil(() => ShapeManager.Instance.isEditorEnabled));
            for (int i = 0; i < 30; i++) Engine.Step(0.02f);
            Assert.NotNull(ShapeManager.Instance.AddShape("", "cube", Vector3.zero));
            DesignManager.Instance.CompleteDesignButtonPressed();
            Assert.True(AccountsTests.RunUntil(() => DesignManager.Instance.CurrentFinishPanel != null));
            FinishPanel finish = DesignManager.Instance.CurrentFinishPanel;
            finish.FinishButtonPressed();
            Assert.True(finish.rateChallengePanel.activeSelf);
            return finish;
        }

        // The gallery's create button: the author builds the template design in the editor, then names the challenge.
        internal static string MakeChallenge(GameServer.Server server, string title, string description, Vector3 shape)
        {
            ChallengeBrowser browser = ChallengeBrowser.Instance;
            int before = server.Gateway.Received.Count(m => m == "AddUserChallenge");
            browser.CreateChallengeButtonPressed();
            Assert.True(browser.createChallengePanel.activeSelf);
            browser.EditTemplateDesign();
            Assert.True(AccountsTests.RunUntil(() => ShapeManager.Instance.isEditorEnabled));
            for (int i = 0; i < 30; i++) Engine.Step(0.02f);
            Assert.NotNull(ShapeManager.Instance.AddShape("", "cube", shape));
            // A new design of its own (the first challenge too: the template's button found no design before).
            string design = ShapeManager.Instance.GetDesign().globalUID;
            Assert.NotEqual("", design);
            DesignManager.Instance.LeaveEditor();
            // Left, the editor's design is the template, and the challenge screen is back; the author types the title and description.
            Assert.True(AccountsTests.RunUntil(() => !ShapeManager.Instance.isEditorEnabled && ChallengeManager.Instance.rootObject.activeSelf));
            Assert.Equal(design, browser.templateDesign.globalUID);
            browser.createChallengeTitleInput.value = title;
            for (int i = 0; i < 5; i++) Engine.Step();
            browser.createChallengeDescriptionInput.value = description;
            browser.CreateChallenge();
            Assert.True(AccountsTests.RunUntil(() => !browser.createChallengePanel.activeSelf));
            Assert.Equal(before + 1, server.Gateway.Received.Count(m => m == "AddUserChallenge"));
            return design;
        }

        [Fact]
        public void ChallengesMadeFromTwoDesignsAreFoundInTheGalleryAndOneIsPlayedAndRated()
        {
            using (var server = new GameServer.Server().Start())
            {
                GamesTests.StartScenes(server);
                // The gallery's promotion to a new user waits hidden at the login screen, and shows as he first opens the gallery.
                Assert.True(AccountsTests.RunUntil(() => LoginManager.Instance.inLoginProcess));
                Assert.False(ChallengeBrowser.Instance.newToUserChallengesPanel.activeInHierarchy);
                SocialManager sm = GamesTests.LogIn(server, "Author");
                InfiniteScrollChallenges gallery = ChallengeBrowser.Instance.missionScroller;
                // The challenges tab's world: the rocket launched from its pad goes to the players' challenges.
                HomeMenu.Instance.OpenTab(HomeMenu.Instance.challengeTab);
                IsoWorld.Instance.LaunchRocket();
                Assert.True(AccountsTests.RunUntil(() => ChallengeBrowser.Instance.browserPanel.activeInHierarchy));
                GameObject promotion = ChallengeBrowser.Instance.newToUserChallengesPanel;
                Assert.True(promotion.activeInHierarchy);
                // It goes with the gallery, comes back with it, and its close button hides it.
                HomeMenu.Instance.galleryTab.OnClick();
                Assert.False(promotion.activeInHierarchy);
                HomeMenu.Instance.challengeTab.OnClick();
                Assert.True(AccountsTests.RunUntil(() => ChallengeBrowser.Instance.browserPanel.activeInHierarchy));
                Assert.True(promotion.activeInHierarchy);
                promotion.transform.Find("Button (Close)").gameObject.SendMessage("OnClick");
                Assert.False(promotion.activeInHierarchy);

                string bridge = MakeChallenge(server, "Bridge builder", "Build a bridge", new Vector3(10, 0, 0));
                string tower = MakeChallenge(server, "Tower maker", "Build a tower", new Vector3(-10, 0, 0));
                Assert.NotEqual(bridge, tower);
                Assert.True(AccountsTests.RunUntil(() => gallery._searched.Count == 2));
                Assert.Equal(new[] { "Bridge builder", "Tower maker" }, gallery._searched.Cast<Challenge>().Select(c => c.title).OrderBy(t => t));

                // Typed words narrow the list.
                gallery.searchInput.value = "bridge";
                gallery.SearchSubmit();
                Assert.True(AccountsTests.RunUntil(() => gallery._searched.Count == 1));
                int id = ((Challenge)gallery._searched.Single()).id;

                // Its tile selects it.
                Assert.True(AccountsTests.RunUntil(() => gallery.wrapContent.GetComponentsInChildren<ChallengeBrowseObject>(true).Any(t => t.ChallengeId == id)));
                gallery.wrapContent.GetComponentsInChildren<ChallengeBrowseObject>(true).First(t => t.ChallengeId == id).ClickedObject();
                Challenge found = ChallengeBrowser.Instance.GetSelectedChallenge();
                Assert.Equal(bridge, found.templateDesignUID);
                Assert.Equal("Author", found.authorName);
                Assert.Equal("Bridge builder", ChallengeBrowser.Instance.selectedTitleLabel.text);
                // The gallery tab leaves the challenge screen with its background and the page; the challenges tab shows the page again.
                Assert.True(ChallengeBrowser.Instance.selectedChallengePanel.activeInHierarchy);
                HomeMenu.Instance.galleryTab.OnClick();
                Assert.False(ChallengeBrowser.Instance.spaceBackground.activeInHierarchy || ChallengeBrowser.Instance.selectedChallengePanel.activeInHierarchy);
                HomeMenu.Instance.challengeTab.OnClick();
                Assert.True(ChallengeBrowser.Instance.selectedChallengePanel.activeInHierarchy && ChallengeBrowser.Instance.spaceBackground.activeInHierarchy);

                // Played: the editor opens on the challenge's design; built and finished, it is rated.
                ChallengeBrowser.Instance.PlaySelectedChallenge();
                FinishPanel finish = BuildAndFinish();
                Assert.Same(found, ChallengeManager.Instance.activeChallenge);
                finish.RateStarPressed(finish.rateChallengeStars[3].gameObject);
                finish.CloseChallengeRating();
                Assert.True(AccountsTests.RunUntil(() => server.Gateway.Received.Contains("RateChallenge")));
                Assert.Equal(Challenge.CompleteStatus, found.Status);
                Assert.Equal(4, found.myRating);
            }
        }

        [Fact]
        public void TheRocketBuiltForTheMissionMakerStandsOnThePadAlsoOnAnotherMachine()
        {
            using (var server = new GameServer.Server().Start())
            {
                // The mission maker's dialogue, as the server gives it: with no rocket his button builds one, then he offers the launch.
                server.Gateway.AddMECharacter(Player.Scenes.MissionMakerId, "Mission Maker", "", "missionMaker", "en",
                    "NoRocket\r\nButtons{Build,FFFFFF,star,10,10,EditRocket,IsoWorld}:Build a rocket?:0\r\n"
                    + "Default\r\nButtons{Launch,FFFFFF,star,10,10,LaunchRocket,IsoWorld|Rebuild,FFFFFF,star,10,10,EditRocket,IsoWorld|Not now,FFFFFF,star,10,10,CancelRocket,IsoWorld}:Launch your rocket?:0:0:0\r\n");
                var look = new DesignInfo { heroData = new DataModel.DataModelHero() };
                server.Gateway.SetMECharacterHero(Player.Scenes.MissionMakerId, "maker-look", (int)EnuDesignType.Hero, System.Convert.ToBase64String(look.HeroDataToByteArray()));
                string name = "Pilot" + System.Guid.NewGuid().ToString("N").Substring(0, 6), password = "rocket-secret";
                GamesTests.NewUserWithHero(server, name, password);
                HomeMenu.Instance.ChallengeTabSelected();
                MECharacter maker = IsoWorld.Instance.missionMakerCharacter;
                MECharacterManager box = MECharacterManager.Instance;
                Assert.True(AccountsTests.RunUntil(() => IsoWorld.Instance.visible && maker.HasSpawned));
                // The dialogue's yes/no buttons wait hidden for a yes/no question (his are buttons of their own).
                Assert.False(box.dialogueYesNoButtons.activeSelf);
                GamesTests.ClickWorld(maker.GetComponent<Collider>().bounds.center);
                Assert.True(AccountsTests.RunUntil(() => box.customButtonGrid.GetComponentInChildren<UIButton>(true) != null));
                Assert.Equal("Build a rocket?", box.dialogueTextLabel.text);

                // His button opens the editor on the rocket ship challenge; the rocket built and finished stands on the pad.
                box.customButtonGrid.GetComponentInChildren<UIButton>(true).OnClick();
                Assert.True(AccountsTests.RunUntil(() => ShapeManager.Instance.isEditorEnabled));
                Assert.Equal(ChallengeManager.Instance.GetRocketShipChallenge().id, ChallengeManager.Instance.activeChallenge.id);
                for (int i = 0; i < 30; i++) Engine.Step(0.02f);
                Assert.NotNull(ShapeManager.Instance.AddShape("", "cube", Vector3.zero));
                string rocket = ShapeManager.Instance.GetDesign().globalUID;
                DesignManager.Instance.CompleteDesignButtonPressed();
                // The finish shows the challenge's gallery over the editor.
                Assert.True(AccountsTests.RunUntil(() => ChallengeManager.Instance.galleryRootObject.activeSelf));
                Assert.Equal((int)Challenge.ChallengeType.competition, DesignManager.Instance.ownedDesigns[rocket].challengeType);
                // The editor left (its home button, which closes the gallery), the world is back with the rocket on the pad,
                // and he offers the launch.
                DesignManager.Instance.LeaveEditor();
                Assert.True(AccountsTests.RunUntil(() => !ShapeManager.Instance.isEditorEnabled && IsoWorld.Instance.visible
                    && IsoWorld.Instance.RocketPad.design.state == DesignDisplay.State.Ready && Rocketship.hasRocketDesign));
                GamesTests.ClickWorld(maker.GetComponent<Collider>().bounds.center);
                Assert.True(AccountsTests.RunUntil(() => box.customButtonGrid.GetComponentInChildren<UIButton>(true) != null));
                Assert.Equal("Launch your rocket?", box.dialogueTextLabel.text);
                // His other button builds it again: a second cube, finished, and back in the world the pad shows the new design.
                ShapeCanvas pad = IsoWorld.Instance.RocketPad.design.GetComponent<ShapeCanvas>();
                int shapes = pad.shapes.Count;
                box.customButtonGrid.GetComponentsInChildren<UIButton>(true).Single(b => b.GetComponentInChildren<UILabel>().text == "Rebuild").OnClick();
                Assert.True(AccountsTests.RunUntil(() => ShapeManager.Instance.isEditorEnabled));
                for (int i = 0; i < 30; i++) Engine.Step(0.02f);
                Assert.Equal(rocket, ShapeManager.Instance.GetDesign().globalUID);
                Assert.NotNull(ShapeManager.Instance.AddShape("", "cube", new Vector3(0, 10, 0)));
                DesignManager.Instance.CompleteDesignButtonPressed();
                Assert.True(AccountsTests.RunUntil(() => ChallengeManager.Instance.galleryRootObject.activeSelf));
                DesignManager.Instance.LeaveEditor();
                Assert.True(AccountsTests.RunUntil(() => !ShapeManager.Instance.isEditorEnabled && IsoWorld.Instance.visible
                    && IsoWorld.Instance.RocketPad.design.state == DesignDisplay.State.Ready));
                Assert.Equal(shapes + 1, pad.shapes.Count);
                // His "Not now" walks the hero to the pad, before it.
                Rocketship onPad = IsoWorld.Instance.RocketPad;
                Transform hero = IsoWorld.Instance.hero.transform;
                GamesTests.ClickWorld(maker.GetComponent<Collider>().bounds.center);
                Assert.True(AccountsTests.RunUntil(() => box.customButtonGrid.GetComponentInChildren<UIButton>(true) != null));
                box.customButtonGrid.GetComponentsInChildren<UIButton>(true).Single(b => b.GetComponentInChildren<UILabel>().text == "Not now").OnClick();
                Assert.True(AccountsTests.RunUntil(() => Vector3.Distance(hero.position, IsoWorld.Instance.clickMarker.transform.position) < 0.1f));
                Assert.True(Vector3.Distance(hero.position, onPad.transform.position) < 2.5f);
                // His "Launch" flies the rocket up from the pad to the challenge gallery; back in the world (the challenge
                // screen's back) it stands on the pad at its place, the hero before him, and the second launch starts from there.
                Vector3 place = onPad.transform.localPosition;
                for (int launch = 0; launch < 2; launch++)
                {
                    GamesTests.ClickWorld(maker.GetComponent<Collider>().bounds.center);
                    Assert.True(AccountsTests.RunUntil(() => box.customButtonGrid.GetComponentInChildren<UIButton>(true) != null));
                    box.customButtonGrid.GetComponentsInChildren<UIButton>(true).Single(b => b.GetComponentInChildren<UILabel>().text == "Launch").OnClick();
                    Assert.True(AccountsTests.RunUntil(() => onPad.IsLaunching() && onPad.transform.localPosition.y > place.y + 1));
                    Assert.True(AccountsTests.RunUntil(() => !IsoWorld.Instance.visible && ChallengeBrowser.Instance.browserPanel.activeInHierarchy));
                    ChallengeManager.Instance.ExitChallengeMap();
                    Assert.True(AccountsTests.RunUntil(() => IsoWorld.Instance.visible));
                    Assert.Equal(place, onPad.transform.localPosition);
                    Assert.True(Vector3.Distance(hero.position, maker.GetComponent<DoorEnterTrigger>().entranceTransform.position) < 0.1f);
                    // Placed there, he stays (his agent disabled for the placement, IsoWorld.cs:437-441, drops the walk to the pad).
                    for (int i = 0; i < 60; i++) Engine.Step();
                    Assert.True(Vector3.Distance(hero.position, maker.GetComponent<DoorEnterTrigger>().entranceTransform.position) < 0.1f);
                }
                // The training lab left, the hero stands before its door.
                GamesTests.ClickDoor(DoorType.academy);
                Assert.True(AccountsTests.RunUntil(() => ChallengeManager.Instance.currentLocation == ChallengeManager.ChallengeLocation.firstChallenges && !IsoWorld.Instance.visible));
                ChallengeManager.Instance.ExitChallengeMap();
                Assert.True(AccountsTests.RunUntil(() => IsoWorld.Instance.visible));
                Assert.True(Vector3.Distance(hero.position, IsoWorld.Instance.GetComponentsInChildren<DoorEnterTrigger>().Single(d => d.doorType == DoorType.academy).entranceTransform.position) < 0.1f);

                // On another machine (a new data folder), the typed login brings the rocket back to the pad.
                Engine.Reset();
                EditorTests.NewDataRoot();
                Player.Program.Start(server.Address);
                DesignsTests.TypedLogIn(name, password, true);
                HomeMenu.Instance.ChallengeTabSelected();
                Assert.True(AccountsTests.RunUntil(() => IsoWorld.Instance.visible && IsoWorld.Instance.RocketPad.design.state != DesignDisplay.State.Unassigned));
                Assert.Equal(ChallengeManager.Instance.GetRocketShipChallenge().id, DesignManager.Instance.ownedDesigns[rocket].linkedId);
            }
        }

        [Fact]
        public void ADesignFinishedAtOnceIsListedOnItsChallengesPageForAnotherUser()
        {
            using (var server = new GameServer.Server().Start())
            {
                // A new user finishes the training lab's first challenge at once (one save, at the finish) and makes it public.
                GamesTests.NewUserWithHero(server, "Quick");
                ChallengeManager cm = ChallengeManager.Instance;
                cm.EnterTutorialChallenges();
                Assert.True(AccountsTests.RunUntil(() => cm.locationsFetchedThisSession[(int)ChallengeManager.ChallengeLocation.firstChallenges]));
                cm.challengeObjects.First(o => o.challenge != null && o.challenge.id == 1).startButton.OnClick();
                Assert.True(AccountsTests.RunUntil(() => ShapeManager.Instance.isEditorEnabled));
                for (int i = 0; i < 30; i++) Engine.Step(0.02f);
                Assert.NotNull(ShapeManager.Instance.AddAndSelectShape(Vector3.zero, "cube"));
                DesignManager.Instance.CompleteDesignButtonPressed();
                Assert.True(AccountsTests.RunUntil(() => CompleteStepsHandler.Instance.standardRewardPanel.activeInHierarchy));
                DesignInfo quick = ShapeManager.Instance.GetDesign();
                CompleteStepsHandler.Instance.PublicButtonPressed();
                Assert.True(quick.isShared);
                cm.RewardClicked();
                Assert.True(AccountsTests.RunUntil(() => server.Gateway.Received.Contains("ShareDesign")));
                Assert.DoesNotContain(quick.tagDatas, t => t.text.StartsWith("_challenge"));

                // Another new user's press of the challenge's gallery button lists it.
                GamesTests.NewUserWithHero(server, "Other");
                cm = ChallengeManager.Instance;
                cm.EnterTutorialChallenges();
                Assert.True(AccountsTests.RunUntil(() => cm.locationsFetchedThisSession[(int)ChallengeManager.ChallengeLocation.firstChallenges]
                    && !LoginManager.Instance.inLoginProcess && cm.rootObject.activeInHierarchy));
                cm.challengeObjects.First(o => o.challenge != null && o.challenge.id == 1).galleryButton.GetComponent<UIButton>().OnClick();
                Assert.True(AccountsTests.RunUntil(() => DesignManager.Instance.searchedDesigns.Any(d => d != null && d.globalUID == quick.globalUID)));
            }
        }

        [Fact]
        public void AChallengeSharedWithAFollowedUserReachesHimInTheMessageCentreAndWaitsWithTheMissionMaker()
        {
            using (var server = new GameServer.Server().Start())
            {
                // B, a new user, makes a design and shares it; the server credits him the points that open his world.
                GamesTests.NewUserWithHero(server, "Beatrix");
                string beaMachine = Application.dataRoot, design = GalleryTests.DetailDesigns(server, ("Boat", true, 0))[0].globalUID;
                server.Gateway.CreditPoints("Beatrix", 200);
                // A, a new user, finds it in the gallery and follows its author from his popup.
                GamesTests.NewUserWithHero(server, "Abel");
                HomeMenu.Instance.galleryTab.OnClick();
                GalleryTests.ClickTile(design);
                SelectedGalleryItem.Instance.authorPicture.gameObject.SendMessage("OnClick");
                Assert.True(AccountsTests.RunUntil(() => UserPopup.Instance != null && UserPopup.Instance.followersLabel.text == "0"));
                UserPopup.Instance.transform.Find("Button (Follow)").gameObject.SendMessage("OnClick");
                Assert.True(AccountsTests.RunUntil(() => server.Gateway.Received.Contains("FollowUser")));
                UserPopup.Instance.ClosePopup();

                // A makes a challenge in the challenge gallery: its share panel lists B, whose button shares it with him.
                HomeMenu.Instance.OpenTab(HomeMenu.Instance.challengeTab);
                IsoWorld.Instance.LaunchRocket();
                ChallengeBrowser browser = ChallengeBrowser.Instance;
                Assert.True(AccountsTests.RunUntil(() => browser.browserPanel.activeSelf));
                // Nothing shared yet: the share panel and its loading sign stand hidden; made, the challenge shows them.
                Assert.False(browser.shareChallengePanel.activeSelf || browser.shareChallengeLoading.activeSelf);
                MakeChallenge(server, "Bridge for Beatrix", "Build a bridge", Vector3.zero);
                Assert.True(browser.shareChallengePanel.activeSelf && browser.shareChallengeLoading.activeSelf);
                Assert.True(AccountsTests.RunUntil(() => browser.shareChallengePanel.activeSelf && !browser.shareChallengeLoading.activeSelf
                    && browser.missionScroller._searched.Count == 1));
                int id = ((Challenge)browser.missionScroller._searched[0]).id;
                AtUserButton bea = browser.shareChallengeUserGrid.GetComponentsInChildren<AtUserButton>(true).Single();
                Assert.Equal("@Beatrix", bea.label.text);
                // Neither shared with nor picked yet: both its marks hidden, until the press shows done.
                Assert.False(bea.done.activeSelf || bea.selected.activeSelf);
                bea.button.OnClick();
                Assert.True(AccountsTests.RunUntil(() => server.Gateway.Received.Contains("SendChallengeToUser")));
                Assert.True(bea.done.activeSelf);
                // And one that he shares with nobody.
                MakeChallenge(server, "Tower for all", "Build a tower", new Vector3(10, 0, 0));
                Assert.True(AccountsTests.RunUntil(() => browser.missionScroller._searched.Count == 2));
                // The gallery tab leaves the challenge screen with its share panel.
                HomeMenu.Instance.galleryTab.OnClick();
                Assert.False(browser.shareChallengePanel.activeInHierarchy);

                // B's next start: the share's banner, which he closes, and the mission waiting with the mission maker.
                Application.dataRoot = beaMachine;
                AccountsTests.StartAgain(server);
                NotificationsManager nm = NotificationsManager.Instance;
                Assert.True(AccountsTests.RunUntil(() => nm.inAppNotificationObject.activeSelf && server.Gateway.Received.Contains("UpdateWaitingMissions")));
                Assert.Equal(("challenge_share", id), (nm.currentlyDisplayedInAppNotification.type, nm.currentlyDisplayedInAppNotification.targetId));
                Assert.Equal(new[] { id }, SocialManager.Instance.waitingMissions);
                nm.CloseNotificationButtonPressed();
                Assert.True(AccountsTests.RunUntil(() => server.Gateway.Received.Contains("CloseInAppNotification")));
                // The message centre lists the share: the challenge, A and its title.
                HomeMenu.Instance.meTab.OnClick();
                UserSettings.Instance.buttonMessages.OnClick();
                Assert.True(AccountsTests.RunUntil(() => nm.messageScroller._selectedGroupNotification != null));
                GroupNotification share = nm.messageScroller._selectedGroupNotification;
                Assert.Equal(("challenge_share", id.ToString(), "Abel", "Bridge for Beatrix"), (share.groupType, share.targetId, share.param1, share.param2));
                // Opened, it lists A's share, with the button that goes to the challenge.
                var items = nm.messageScroller.selectedMessageScroll.wrapContent.GetComponentsInChildren<SelectedNotificationDisplay>(true);
                Assert.True(AccountsTests.RunUntil(() => items.Count(r => r.gameObject.activeSelf) == 1));
                Assert.True(items.Single(r => r.gameObject.activeSelf).goButton.activeSelf);

                // Started again, his login brings the waiting mission back (the banner closed), and the mission maker waves.
                AccountsTests.StartAgain(server);
                Assert.Equal(new[] { id }, SocialManager.Instance.waitingMissions);
                Assert.True(AccountsTests.RunUntil(() => IsoWorld.Instance.missionMakerCharacter._anim.GetCurrentAnimatorClipInfo(0).Any(c => c.clip.name.StartsWith("urgent"))));
                // His challenge gallery opens on his missions: the one shared with him, not A's other one.
                HomeMenu.Instance.OpenTab(HomeMenu.Instance.challengeTab);
                IsoWorld.Instance.LaunchRocket();
                Assert.True(AccountsTests.RunUntil(() => ChallengeBrowser.Instance.missionScroller._searched.Count > 0));
                Assert.Equal(new[] { id }, ChallengeBrowser.Instance.missionScroller._searched.Select(c => ((Challenge)c).id));
            }
        }
    }
}
