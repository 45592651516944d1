using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using UnityEngine;
using Xunit;

namespace Program.Tests
{
    /// <summary>
    /// The game modes of the start and editor scenes, built as the Player builds them: maze
    /// ratings and maze completions, reported to the server stand-in; the game door that opens the game browser.
    /// </summary>
    public class GamesTests
    {
        /// <summary>The game started against the server, with the start and editor scenes loaded, its data in root (a fresh folder if none).</summary>
        internal static void StartScenes(GameServer.Server server, string root = null)
        {
            Engine.Reset();
            Application.dataRoot = root ?? System.IO.Path.Combine(System.IO.Path.GetTempPath(), "jobs567-" + Guid.NewGuid().ToString("N"));
            Player.Program.Start(server.Address);
            SocialManager.usingWebPipe = false;
            Engine.Step();
            Player.Scenes.Build("Maker3DStart");
            Player.Scenes.Build("Maker3DEditor");
            Engine.Step();
        }

        /// <summary>
        /// Makes an account on the server through the game, which logs the player in: once the login screen is up (it
        /// turns auto-login off), until it is gone again (the home screen then opens the challenges tab).
        /// </summary>
        internal static SocialManager LogIn(GameServer.Server server, string username)
        {
            var sm = SocialManager.Instance;
            Assert.True(AccountsTests.RunUntil(() => PlayerPrefs.HasKey("AutoLogin")));
            sm.CreateAccountWithUsername(username, "secret567", LoginManager.Instance.gameObject);
            Assert.True(AccountsTests.RunUntil(() => server.Gateway.Received.Contains("CreateAccountWithUsername") && !sm.m_bLoggingInOutInProgress && sm.m_bIsLoggedIn
                && !LoginManager.Instance.inLoginProcess));
            return sm;
        }

        /// <summary>An account made without the new-user route has no hero: its login makes the default one and saves it
        /// (UserSettings.LoadHero), leaving the user in the world.</summary>
        internal static void LeaveDefaultHero()
        {
            Assert.True(AccountsTests.RunUntil(() => DesignManager.Instance.GetUserHero() != null && DesignManager.Instance.GetUserHero().isSynced
                && !UserSettings.Instance.loadingHero));
        }

        static int Count(GameServer.Server server, string method)
        {
            lock (server.Gateway.Received) return server.Gateway.Received.Count(m => m == method);
        }

        /// <summary>A new user, with a hero made, goes through the game cabinet's door: the game browser opens.</summary>
        internal static void NewUserAtGameBrowser(GameServer.Server server)
        {
            NewUserWithHero(server);
            // Below level 3, the game cabinet's door clicked says when it opens; that popup and the game zone's start hidden.
            var cm = ChallengeManager.Instance;
            Assert.True(AccountsTests.RunUntil(() => IsoWorld.Instance.visible));
            Assert.False(cm.popupTutorialUnlockedAt.activeSelf || cm.popupTutorialGameZoneLocked.activeSelf);
            ClickDoor(DoorType.game);
            Assert.True(AccountsTests.RunUntil(() => cm.popupTutorialUnlockedAt.activeSelf));
            // The world opens at level 3 (LoginManager.Replies.cs:1206): the server credits the user 200 points, the next login counts them.
            server.Gateway.CreditPoints(SocialManager.Instance.m_sUsername, 200);
            AccountsTests.StartAgain(server);
            // The game cabinet's door, clicked: the hero walks to it and goes in; the browser opens on the maze, at its
            // title screen for a user who has made no maze yet.
            ClickDoor(DoorType.game);
            Assert.True(AccountsTests.RunUntil(() => GameMaker.Instance.gameBrowserPanel.activeSelf));
        }

        /// <summary>A left click at a point of the world, where the world's camera shows it, a moment after the last step.</summary>
        internal static void ClickWorld(Vector3 world)
        {
            for (int i = 0; i < 20; i++) Engine.Step();
            Input.mousePosition = IsoWorld.Instance.isoWorldCamera.WorldToScreenPoint(world);
            Input.SetMouseButton(0, true);
            Engine.Step();
            Input.SetMouseButton(0, false);
            for (int i = 0; i < 3; i++) Engine.Step();
        }

        /// <summary>A click on the middle of the world's door of that type, once the world shows.</summary>
        internal static void ClickDoor(DoorType type)
        {
            Assert.True(AccountsTests.RunUntil(() => IsoWorld.Instance.visible));
            ClickWorld(IsoWorld.Instance.GetComponentsInChildren<DoorEnterTrigger>(true).Single(d => d.doorType == type).GetComponent<Collider>().bounds.center);
        }

        /// <summary>The game started; a new user makes a hero, takes a name (a new one unless given), skips the password (or
        /// chooses the one given) and is welcomed (the game's new-user flow).</summary>
        // With no server: the next new user of the session, from the login screen that a log-out shows.
        internal static void NewUserWithHero(GameServer.Server server, string name = null, string password = null)
        {
            if (server != null) HeroTests.OpenEditorAsNewUser(server);
            else LoginManager.Instance.StartMakeHeroButtonPressed();
            var login = LoginManager.Instance;
            Assert.True(AccountsTests.RunUntil(() => ShapeManager.Instance.isEditorEnabled && ShapeManager.Instance.GetDesign().designType == EnuDesignType.Hero));
            HeroEditor.Instance.FinishButtonPressed();
            Assert.True(AccountsTests.RunUntil(() => login.usernamePanel.activeSelf));
            login.newUsernameInput[login.visibleIdx].value = name ?? "GameFan" + Guid.NewGuid().ToString("N").Substring(0, 6);
            login.SubmitNewUsername();
            Assert.True(AccountsTests.RunUntil(() => ChallengeManager.CheckpointActive && ChallengeManager.Instance.checkpointDoYouUse.activeSelf));
            ChallengeManager.Instance.ChoosePasswordButtonPressed();
            if (password != null)
            {
                ChallengeManager.Instance.checkpointPasswordInput[login.visibleIdx].value = password;
                ChallengeManager.Instance.CheckpointPasswordSubmit();
            }
            else
            {
                ChallengeManager.Instance.SkipPasswordPressed();
                ChallengeManager.Instance.ConfirmSkipPassword();
            }
            Assert.True(AccountsTests.RunUntil(() => login.welcomeUserPanel.activeSelf && login.welcomeUserNextButton[login.visibleIdx].gameObject.activeInHierarchy));
            login.welcomeUserNextButton[login.visibleIdx].OnClick();
            Assert.True(AccountsTests.RunUntil(() => SocialManager.Instance.m_bIsLoggedIn && !login.inLoginProcess && DesignManager.Instance.GetUserHero() != null));
        }

        [Fact]
        public void GameDoorOpensTheGameBrowserForANewUserWithAHero()
        {
            using (var server = new GameServer.Server().Start())
            {
                // Two competitions announced, a banner each, pressed once (the zone shows the first, the current one).
                server.Gateway.AddCompetition(5, (int)EnuDesignType.Avatar, "Avatars", "The best avatar", DateTime.UtcNow.AddDays(7));
                server.Gateway.AddCompetition(6, (int)EnuDesignType.Avatar, "Robots", "The best robot", DateTime.UtcNow.AddDays(14));
                NewUserAtGameBrowser(server);
                Assert.Same(GameMaker.Instance.games[0], GameMaker.Instance.activeGame);
                Assert.True(GameBrowser.Instance.titleScreenPanel.activeSelf);
                // A competition's banner over the title screen, then (the zone left by its back, the game door again) over the profile
                // opened over it, opens the zone as from the world, the browser left with its game: the zone's entry button makes an
                // ordinary avatar (no game data, the platform shown, no edited_game completion), then opens that entry; back, then the
                // challenges tab, leaves the designer for the zone.
                string entry = null;
                foreach (bool overProfile in new[] { false, true })
                {
                    if (overProfile)
                    {
                        Competition.Instance.zonePanel.transform.Find("Button (Back)").GetComponent<UIButton>().OnClick();
                        ClickDoor(DoorType.game);
                        Assert.True(AccountsTests.RunUntil(() => GameBrowser.Instance.titleScreenPanel.activeInHierarchy));
                        HomeMenu.Instance.meTab.OnClick();
                    }
                    var nm = NotificationsManager.Instance;
                    Assert.True(AccountsTests.RunUntil(() => nm.inAppNotificationObject.activeSelf && nm.currentlyDisplayedInAppNotification.type == "competition"));
                    int completions = Count(server, "AddUserCompletionByName");
                    nm.inAppNotificationObject.GetComponent<UIButton>().OnClick();
                    Assert.True(Competition.Instance.zonePanel.activeSelf);
                    Assert.False(GameMaker.Instance.gameBrowserPanel.activeSelf || GameMaker.Instance.activeGame != null || UserSettings.Instance.profileMasterPanel.activeSelf);
                    ReferenceManagerStart.Instance.currentEntryIcon.GetComponent<UIButton>().OnClick();
                    // A new avatar shows its body type panel (a body picked and made taller, it is entered and kept); the entry opened is built.
                    GameObject bodyTypes = ReferenceManagerStart.Instance.avatarGenderPanel;
                    Assert.True(AccountsTests.RunUntil(() => ShapeManager.Instance.isEditorEnabled && (entry == null ? bodyTypes.activeSelf : Controller.Instance.GetAvatar() != null)));
                    DesignInfo avatar = ShapeManager.Instance.GetDesign();
                    Assert.Equal((EnuDesignType.Avatar, false, true), (avatar.designType, avatar.gameData != null, ReferenceManagerEditor.Instance.platformRoot.activeSelf));
                    Assert.Equal(entry ?? avatar.globalUID, avatar.globalUID);
                    if (entry == null)
                        bodyTypes.transform.Find("ButtonGirl").GetComponent<UIButtonSelectable>().OnClick();
                    Assert.True(AccountsTests.RunUntil(() => Controller.Instance.GetAvatar() != null && Competition.Instance.currentCompetitionDetails.userSubmission.id > 0));
                    ReferenceManagerStart.Instance.sliderParentObjects[0].transform.Find("height").GetComponent<UISlider>().value = 0.8f;
                    entry = avatar.globalUID;
                    if (overProfile) HomeMenu.Instance.challengeTab.OnClick();
                    else EditorTests.Press(KeyCode.Escape);
                    Assert.True(AccountsTests.RunUntil(() => !ShapeManager.Instance.isEditorEnabled && Competition.Instance.zonePanel.activeSelf));
                    Assert.Equal(completions, Count(server, "AddUserCompletionByName"));
                }
                // The challenges tab leaves the zone as its back does: the world, with nothing of the zone, no longer its module.
                HomeMenu.Instance.challengeTab.OnClick();
                Assert.False(Competition.Instance.zonePanel.activeSelf || DesignManager.Instance.currentModule == EnuDesignType.Competition);
                ClickDoor(DoorType.game);
                Assert.True(AccountsTests.RunUntil(() => GameBrowser.Instance.titleScreenPanel.activeInHierarchy));
                // The challenges tab over the title screen (the world's place) shows the world, with no game (the mission maker's own
                // dialogue is picked: MECharacter.ZoomedIn); over the kit list, the browser's place, the kit list again; after the
                // gallery tab, the world, not the maze's title screen.
                GameMaker maker = GameMaker.Instance;
                foreach (bool overKitList in new[] { false, true })
                {
                    if (overKitList)
                    {
                        maker.gameBrowserPanel.transform.Find("Button (GameKit)").GetComponent<UIButton>().OnClick();
                        Assert.True(AccountsTests.RunUntil(() => GameBrowser.Instance.gameScroller.noResultsObject.activeInHierarchy));
                        HomeMenu.Instance.challengeTab.OnClick();
                        Assert.True(GameBrowser.Instance.browserPanel.activeInHierarchy && maker.activeGame == maker.games[1]);
                        HomeMenu.Instance.galleryTab.OnClick();
                    }
                    HomeMenu.Instance.challengeTab.OnClick();
                    Assert.True(AccountsTests.RunUntil(() => IsoWorld.Instance.visible));
                    Assert.False(maker.gameBrowserPanel.activeSelf || maker.activeGame != null);
                    ClickDoor(DoorType.game);
                    Assert.True(AccountsTests.RunUntil(() => GameBrowser.Instance.titleScreenPanel.activeInHierarchy));
                }
                // The hero editor opened by the profile's hero button over the world, then the challenges tab: the world, where the
                // training lab's door opens its choice room, in the challenge screen's camera.
                HomeMenu.Instance.challengeTab.OnClick();
                Assert.True(AccountsTests.RunUntil(() => IsoWorld.Instance.visible));
                HomeMenu.Instance.meTab.OnClick();
                HeroPartsTests.OpenHeroFromTheProfile();
                HomeMenu.Instance.challengeTab.OnClick();
                ClickDoor(DoorType.academy);
                Assert.True(AccountsTests.RunUntil(() => ChallengeManager.Instance.choicePanel.activeInHierarchy && !IsoWorld.Instance.visible && ChallengeManager.Instance.rootObject.GetComponent<Camera>().enabled));
                ChallengeManager.Instance.ExitChallengeMap();
                // A 3D shape design (a volume of 80 a side) with a cube, the me tab (the design saved, the profile over the editor),
                // then the challenges tab: the editor left for the world, where the hero walks to a ground click and goes in at the
                // game door.
                PicaVoxel.Volume volume = World.Instance.modifyTerrain.voxelObject;
                DesignInfo ShapedUnderTheProfile()
                {
                    DesignsTests.ShapeDesignOpened();
                    Assert.NotNull(ShapeManager.Instance.AddShape("", "cube", Vector3.zero));
                    DesignInfo design = ShapeManager.Instance.GetDesign();
                    HomeMenu.Instance.meTab.OnClick();
                    Assert.True(AccountsTests.RunUntil(() => UserSettings.Instance.profileMasterPanel.activeSelf && design.isSynced));
                    return design;
                }
                ShapedUnderTheProfile();
                HomeMenu.Instance.challengeTab.OnClick();
                Assert.True(AccountsTests.RunUntil(() => IsoWorld.Instance.visible));
                Assert.False(ShapeManager.Instance.isEditorEnabled || LoginManager.Instance.backButton.activeSelf || !HomeMenu.Instance.topBar.activeSelf);
                ClickWorld(new Vector3(3, 0, 2));
                Assert.True(AccountsTests.RunUntil(() => Vector3.Distance(IsoWorld.Instance.hero.transform.position, new Vector3(3, 0, 2)) < 0.1f));
                ClickDoor(DoorType.game);
                Assert.True(AccountsTests.RunUntil(() => GameBrowser.Instance.titleScreenPanel.activeInHierarchy));
                // The own tile and its label stand in the template page only, which the maps browser's create button opens.
                GameBrowser browser = GameBrowser.Instance;
                GameObject own = browser.templateMakeYourOwnTex.gameObject, label = browser.templateOwnLabel.gameObject;
                Assert.False(own.activeInHierarchy || label.activeInHierarchy);
                GameMaker.Instance.gameBrowserPanel.transform.Find("Button (Create)").GetComponent<UIButton>().OnClick();
                Assert.True(own.activeInHierarchy && label.activeInHierarchy);
                // With no maze of the user's own, the own tile starts a blank one, at a new voxel design's 32 a side; he leaves it (kept as his: MazeMaker.SetTemplateDesign),
                // back to the template page, where the own tile opens that maze of his again in the editor.
                UICamera.Notify(own, "OnClick", null);
                Assert.True(AccountsTests.RunUntil(() => ShapeManager.Instance.isEditorEnabled && GameMaker.Instance.gameState == GameState.Editing));
                DesignInfo made = ShapeManager.Instance.GetDesign();
                Assert.True(made.designType == EnuDesignType.Voxel && made.gameData.items.Count == 0);
                Assert.Equal((32, 32, 32), (volume.XSize, volume.YSize, volume.ZSize));
                Assert.DoesNotContain(browser.templateDesigns, d => d.globalUID == made.globalUID);
                EditorTests.Press(KeyCode.Escape);
                Assert.True(AccountsTests.RunUntil(() => !ShapeManager.Instance.isEditorEnabled && own.activeInHierarchy));
                UICamera.Notify(own, "OnClick", null);
                Assert.True(AccountsTests.RunUntil(() => ShapeManager.Instance.isEditorEnabled && GameMaker.Instance.gameState == GameState.Editing));
                Assert.Same(made, ShapeManager.Instance.GetDesign());
                EditorTests.Press(KeyCode.Escape);
                Assert.True(AccountsTests.RunUntil(() => !ShapeManager.Instance.isEditorEnabled));
                // The gallery tab leaves the whole game browser and its game: a voxel design made next is an ordinary one, no maze.
                HomeMenu.Instance.galleryTab.OnClick();
                Assert.False(GameMaker.Instance.gameBrowserPanel.activeSelf || GameBrowser.Instance.titleScreenPanel.activeInHierarchy || own.activeInHierarchy);
                DesignsTests.CreateVoxelDesign();
                Assert.Null(ShapeManager.Instance.GetDesign().gameData);
                // The gallery tab leaves its editor. A 3D shape design (a volume of 80 a side) with a cube opened over the world, the me
                // tab, the messages page, then the gallery tab: the gallery, with no page over it (the design came from none); nothing
                // of the world or the challenge screen under it.
                HomeMenu.Instance.galleryTab.OnClick();
                Assert.True(AccountsTests.RunUntil(() => !ShapeManager.Instance.isEditorEnabled && HomeMenu.Instance.topBar.activeSelf));
                HomeMenu.Instance.challengeTab.OnClick();
                Assert.True(AccountsTests.RunUntil(() => IsoWorld.Instance.visible));
                ShapedUnderTheProfile();
                UserSettings.Instance.buttonMessages.OnClick();
                HomeMenu.Instance.galleryTab.OnClick();
                Assert.True(AccountsTests.RunUntil(() => !ShapeManager.Instance.isEditorEnabled && !ChallengeManager.Instance.rootObject.activeSelf));
                Assert.False(IsoWorld.Instance.visible || DesignManager.Instance.selectedGalleryItemRoot.activeSelf || !DesignManager.Instance.galleryRoot.activeInHierarchy);
                // Another with a cube, the me tab, then the my designs tab: the design listed at once, its tile opens it with its cube.
                // After it, a starter from the game door opens at its own size, 32 a side, each block in its cell.
                DesignInfo shaped = ShapedUnderTheProfile();
                HomeMenu.Instance.myDesignsTab.OnClick();
                GalleryTests.ClickTile(shaped.globalUID);
                SelectedGalleryItem.Instance.OpenDesign();
                Assert.True(AccountsTests.RunUntil(() => ShapeManager.Instance.isEditorEnabled && ShapeManager.Instance.GetDesign() == shaped && ShapeManager.Instance.shapeCanvas.shapesDict.Count == 1));
                EditorTests.Press(KeyCode.Escape);
                Assert.True(AccountsTests.RunUntil(() => !ShapeManager.Instance.isEditorEnabled));
                HomeMenu.Instance.challengeTab.OnClick();
                ClickDoor(DoorType.game);
                Assert.True(AccountsTests.RunUntil(() => GameMaker.Instance.gameBrowserPanel.activeSelf));
                GameMaker.Instance.gameBrowserPanel.transform.Find("Button (Create)").GetComponent<UIButton>().OnClick();
                browser.templateItems[0].SendMessage("OnClick");
                Assert.True(AccountsTests.RunUntil(() => ShapeManager.Instance.isEditorEnabled && GameMaker.Instance.gameState == GameState.Editing));
                Assert.Equal((32, 32, 32), (volume.XSize, volume.YSize, volume.ZSize));
                byte[] blocks = Convert.FromBase64String(browser.templateDesigns[0].otherData.Split('|')[1]); // its cells' colours
                Assert.Equal(blocks.Concat(new byte[32 * 32 * 32 - blocks.Length]), volume.GetCurrentFrame().Voxels.Select(v => v.data));
                // Its floor lies in the far layer, under the side that the hero stands on, where the editor's camera first looks: a
                // click on a floor block lays a block on it, toward the camera; a moment later, a stroke across the floor lays a wall
                // across the hero's way to the end, which stops his test run.
                ModifyTerrain terrain = World.Instance.modifyTerrain;
                int count = terrain.CountBlocks();
                GameKitTests.Click(new PicaVoxel.PicaVoxelPoint(19, 19, 31));
                Assert.Equal(count + 1, terrain.CountBlocks());
                Assert.True(volume.GetVoxelAtArrayPosition(new PicaVoxel.PicaVoxelPoint(19, 19, 30)).Value.Active);
                for (int i = 0; i < 20; i++) Engine.Step(0.02f);
                DesignsTests.Stroke(new PicaVoxel.PicaVoxelPoint(19, 12, 31), new PicaVoxel.PicaVoxelPoint(12, 19, 31));
                var maze = (MazeMaker)GameMaker.Instance.activeGame;
                // The test run, W held until the given state (true once reached).
                bool PlayUntil(System.Func<bool> reached)
                {
                    GameMaker.Instance.Play();
                    Input.SetKey(KeyCode.W, true);
                    bool done = AccountsTests.RunUntil(reached);
                    Input.SetKey(KeyCode.W, false);
                    return done;
                }
                GameMaker.Instance.Play();
                Input.SetKey(KeyCode.W, true);
                for (int i = 0; i < 150; i++) Engine.Step(0.02f);
                Input.SetKey(KeyCode.W, false);
                PicaVoxel.PicaVoxelPoint hero = volume.GetVoxelArrayPosition(maze.avatar.transform.position - Vector3.forward * 0.5f);
                Assert.True(maze.needTestShield.activeSelf && hero.Z == 30 && hero.X + hero.Y < 31);
                // Back to edit (the editor's button): each of the maze's item buttons selects its item alone. A palette colour deselects
                // them: a floor click lays a block and a stroke a row. The end and start buttons still move them, each by a floor
                // click, along the wall's near side, and the test run is won.
                GameMaker.Instance.Edit();
                ReferenceManagerStart mazeItemRefs = ReferenceManagerStart.Instance;
                UIButtonSelectable[] mazeItemButtons = { mazeItemRefs.addStartPointButton, mazeItemRefs.addEndPointButton, mazeItemRefs.addIceBlockButton, mazeItemRefs.addLavaBlockButton,
                    mazeItemRefs.addGrassBlockButton, mazeItemRefs.addBrickBlockButton, mazeItemRefs.addStoneBlockButton, mazeItemRefs.addWoodBlockButton,
                    mazeItemRefs.addPortalBlockButton, mazeItemRefs.addZombieBlockButton, mazeItemRefs.addSingleJumpButton, mazeItemRefs.addInfiniteJumpButton };
                foreach (UIButtonSelectable mazeItemButton in mazeItemButtons)
                {
                    mazeItemButton.OnClick();
                    Assert.Equal(new[] { mazeItemButton }, mazeItemButtons.Where(b => b.isSelected));
                }
                // The item bar shows the maze's 12 items alone, none of the kit's.
                Assert.Equal(mazeItemButtons, maze.itemButtonParent.GetComponentsInChildren<UIButtonSelectable>(true).Where(b => b.gameObject.activeInHierarchy));
                DesignManager.Instance.ChangeColour(mazeItemRefs.paletteButtons[1]); // the green swatch's click
                Assert.True(maze.GetPlacingItemType() < 0 && !mazeItemButtons.Any(b => b.isSelected));
                count = terrain.CountBlocks();
                GameKitTests.Click(new PicaVoxel.PicaVoxelPoint(12, 12, 31));
                for (int i = 0; i < 20; i++) Engine.Step(0.02f);
                DesignsTests.Stroke(new PicaVoxel.PicaVoxelPoint(14, 12, 31), new PicaVoxel.PicaVoxelPoint(16, 12, 31));
                Assert.Equal(count + 4, terrain.CountBlocks());
                Assert.True(volume.GetVoxelAtArrayPosition(new PicaVoxel.PicaVoxelPoint(12, 12, 30)).Value.Active);
                foreach (var (mazeItemButton, mazeItemType, mazeItemX) in new[] { (mazeItemRefs.addEndPointButton, DataModel.ItemType.EndPoint, 17), (mazeItemRefs.addStartPointButton, DataModel.ItemType.StartPoint, 15) })
                {
                    for (int i = 0; i < 20; i++) Engine.Step(0.02f);
                    mazeItemButton.OnClick();
                    GameKitTests.Click(new PicaVoxel.PicaVoxelPoint(mazeItemX, 12, 31));
                    DataModel.Item mazeItem = ShapeManager.Instance.GetDesign().gameData.items.Single(i => i.itemType == mazeItemType);
                    Assert.Equal(new[] { mazeItemX, 12f, 31f }, new[] { mazeItem.itemPosition.x, mazeItem.itemPosition.y, mazeItem.itemPosition.z });
                }
                Assert.True(PlayUntil(() => !maze.needTestShield.activeSelf));
                // Back to edit, with no exception: the zombie button and a floor click lay a zombie off the hero's way, and the maze is
                // won again. Back to edit, the end moved, the portal button and two floor clicks lay a pair of portals, each on its cell
                // in its pair's colour: the hero walking into the first (on his way to the end) comes out of the other.
                var portalFailures = new System.Collections.Generic.List<string>();
                Application.LogCallback portalLog = (text, trace, type) => { if (type == LogType.Exception) lock (portalFailures) portalFailures.Add(text + trace); };
                Application.logMessageReceived += portalLog;
                try
                {
                    GameMaker.Instance.Edit();
                    mazeItemRefs.addZombieBlockButton.OnClick();
                    GameKitTests.Click(new PicaVoxel.PicaVoxelPoint(12, 17, 31));
                    Assert.Equal(volume.GetVoxelWorldPosition(12, 17, 31) - Vector3.forward * 0.5f, UnityEngine.Object.FindObjectOfType<Zombie>().transform.position);
                    Assert.True(PlayUntil(() => !maze.needTestShield.activeSelf));
                    // Back to edit, the end moved on past a zombie laid in the hero's way, facing him: it sees him coming, walks at him
                    // and meets him; he dies, unwon, and the maze starts again, he at the start and it on its cell.
                    GameMaker.Instance.Edit();
                    foreach (var (zombieButton, zombieCell) in new[] { (mazeItemRefs.addEndPointButton, new PicaVoxel.PicaVoxelPoint(14, 15, 31)),
                        (mazeItemRefs.addZombieBlockButton, new PicaVoxel.PicaVoxelPoint(15, 14, 31)) })
                    {
                        for (int i = 0; i < 20; i++) Engine.Step(0.02f);
                        zombieButton.OnClick();
                        GameKitTests.Click(zombieCell);
                    }
                    Vector3 zombieAt = volume.GetVoxelWorldPosition(15, 14, 31) - Vector3.forward * 0.5f, zombieHeroAt = volume.GetVoxelWorldPosition(15, 12, 31) - Vector3.forward * 0.5f;
                    Zombie zombie = UnityEngine.Object.FindObjectsOfType<Zombie>().Single(z => z.transform.position == zombieAt);
                    Assert.True(PlayUntil(() => maze.cameraLocked));
                    Assert.True(zombie.model.transform.position.y < zombieAt.y && maze.needTestShield.activeSelf);
                    Assert.True(AccountsTests.RunUntil(() => !maze.cameraLocked));
                    Assert.Equal((zombieHeroAt, zombieAt), (maze.avatar.transform.position, zombie.model.transform.position));
                    // The end back where it was, off the zombie's way: the maze is won again.
                    GameMaker.Instance.Edit();
                    for (int i = 0; i < 20; i++) Engine.Step(0.02f);
                    mazeItemRefs.addEndPointButton.OnClick();
                    GameKitTests.Click(new PicaVoxel.PicaVoxelPoint(17, 12, 31));
                    Assert.True(PlayUntil(() => !maze.needTestShield.activeSelf));
                    GameMaker.Instance.Edit();
                    foreach (var (portalButton, portalCell) in new[] { (mazeItemRefs.addEndPointButton, new PicaVoxel.PicaVoxelPoint(12, 15, 31)),
                        (mazeItemRefs.addPortalBlockButton, new PicaVoxel.PicaVoxelPoint(14, 13, 31)), (null, new PicaVoxel.PicaVoxelPoint(12, 16, 31)) })
                    {
                        for (int i = 0; i < 20; i++) Engine.Step(0.02f);
                        portalButton?.OnClick();
                        GameKitTests.Click(portalCell);
                    }
                    Portal[] portals = UnityEngine.Object.FindObjectsOfType<Portal>().OrderBy(p => p.transform.position.x).ToArray();
                    Assert.Equal(new[] { volume.GetVoxelWorldPosition(12, 16, 31), volume.GetVoxelWorldPosition(14, 13, 31) }, portals.Select(p => p.transform.position));
                    Assert.All(portals, p => Assert.Equal(maze.portalColours[0], p.particleRenderers[0].material.color));
                    Assert.True(PlayUntil(() => portals[0].activationParticle.isPlaying));
                    Assert.True(Vector3.Distance(maze.avatar.transform.position, portals[0].transform.position) < 1.5f);
                }
                finally { Application.logMessageReceived -= portalLog; }
                Assert.Empty(portalFailures);
                // He comes out of the far portal off the floor and falls: the maze starts again. Back to edit, Escape leads back to the
                // template page, where the starter opens a new maze, seen from above again (the popup's yes: in place of his own). Along
                // its floor, a single jump laid on the hero's way from the start to the end (on a second wall), before a wall one block
                // high. Walked into, it is taken: the jump button shows a count of 1. W held, he stops at the wall; the jump key lifts
                // him over it, on to the second wall; there it lifts him no more.
                Assert.True(AccountsTests.RunUntil(() => !maze.cameraLocked));
                GameMaker.Instance.Edit();
                EditorTests.Press(KeyCode.Escape);
                Assert.True(AccountsTests.RunUntil(() => !ShapeManager.Instance.isEditorEnabled && own.activeInHierarchy));
                browser.templateItems[0].SendMessage("OnClick");
                Engine.Step(0.02f);
                PopupManager.Instance.CurrentPopup.buttonLeft.gameObject.SendMessage("OnClick");
                Assert.True(AccountsTests.RunUntil(() => ShapeManager.Instance.isEditorEnabled && GameMaker.Instance.gameState == GameState.Editing));
                foreach (var (jumpButton, jumpX, jumpZ) in new[] { (mazeItemRefs.addStartPointButton, 12, 31), (mazeItemRefs.addSingleJumpButton, 13, 31), (null, 15, 31), (null, 19, 31), (mazeItemRefs.addEndPointButton, 19, 30) })
                {
                    for (int i = 0; i < 20; i++) Engine.Step(0.02f);
                    if (jumpButton == null) DesignManager.Instance.ChangeColour(mazeItemRefs.paletteButtons[1]);
                    else jumpButton.OnClick();
                    GameKitTests.Click(new PicaVoxel.PicaVoxelPoint(jumpX, 17, jumpZ));
                }
                MazeAvatar jumpHero = maze.avatar.GetComponent<MazeAvatar>();
                GameObject jumpSingle = UnityEngine.Object.FindObjectsOfType<ItemPickup>().Single(p => p.itemType == DataModel.ItemType.SingleJump).gameObject;
                Assert.True(PlayUntil(() => jumpHero.jumps == 1));
                Assert.True(!jumpSingle.activeSelf && maze.jumpButton.activeSelf && maze.jumpCountLabel.text == "1");
                Input.SetKey(KeyCode.W, true);
                var jumpRuns = new System.Collections.Generic.List<(bool, int)>();
                foreach (bool jumpKey in new[] { false, true, true })
                {
                    float jumpHeight = maze.avatar.transform.position.z;
                    if (jumpKey) EditorTests.Press(KeyCode.Space);
                    bool jumpRose = maze.avatar.transform.position.z < jumpHeight;
                    for (int i = 0; i < 100; i++) Engine.Step(0.02f);
                    jumpRuns.Add((jumpRose, volume.GetVoxelArrayPosition(maze.avatar.transform.position - Vector3.forward * 0.5f).X));
                }
                Input.SetKey(KeyCode.W, false);
                Assert.Equal(new[] { (false, 14), (true, 18), (false, 18) }, jumpRuns);
                Assert.True(jumpHero.jumps == 0 && !maze.jumpButton.activeSelf && maze.needTestShield.activeSelf);
                // Back to edit, an infinite jump laid past the wall: the single taken, the jump key lifts him over the wall onto it,
                // and it is taken: jumps without limit (the infinite sign); the reset button restarts the run: both shown again, no jumps.
                GameMaker.Instance.Edit();
                mazeItemRefs.addInfiniteJumpButton.OnClick();
                GameKitTests.Click(new PicaVoxel.PicaVoxelPoint(17, 17, 31));
                // (The items are drawn again at each change of the maze: they are looked up as they stand.)
                System.Func<DataModel.ItemType[]> jumpItemsShown = () => UnityEngine.Object.FindObjectsOfType<ItemPickup>().Select(p => p.itemType).OrderBy(t => t).ToArray();
                Assert.Equal(new[] { DataModel.ItemType.SingleJump, DataModel.ItemType.InfiniteJump }, jumpItemsShown());
                Assert.True(PlayUntil(() => jumpHero.jumps == 1));
                Input.SetKey(KeyCode.W, true);
                for (int i = 0; i < 100; i++) Engine.Step(0.02f);
                EditorTests.Press(KeyCode.Space);
                Assert.True(AccountsTests.RunUntil(() => jumpHero.jumps == -1 && jumpItemsShown().Length == 0));
                Input.SetKey(KeyCode.W, false);
                Assert.True(maze.jumpCountInfinite.activeSelf && !maze.jumpCountLabel.gameObject.activeSelf);
                maze.resetButton.GetComponent<UIButton>().OnClick();
                Assert.Equal(new[] { DataModel.ItemType.SingleJump, DataModel.ItemType.InfiniteJump }, jumpItemsShown());
                Assert.True(jumpHero.jumps == 0 && !maze.jumpButton.activeSelf);
                // The gallery tab leaves the maze's editor, its browser and its game, as it leaves them with no editor.
                HomeMenu.Instance.galleryTab.OnClick();
                Assert.True(AccountsTests.RunUntil(() => !ShapeManager.Instance.isEditorEnabled && !GameMaker.Instance.gameBrowserPanel.activeSelf));
                Assert.False(GameBrowser.Instance.titleScreenPanel.activeInHierarchy || GameMaker.Instance.activeGame != null || !DesignManager.Instance.galleryRoot.activeInHierarchy);
                // The daily room's kit game played and won, its end panel closed, then the gallery tab (or the me tab and the profile's
                // hero button: the hero editor, its finish leads out to the profile, no exception): the game stopped as back stops
                // it, the next voxel design's first stroke lays its row (the camera does not take the press) and Escape leaves it.
                foreach (bool heroButton in new[] { false, true })
                {
                    HomeMenu.Instance.challengeTab.OnClick();
                    ClickDoor(DoorType.daily);
                    ChallengeManager cm = ChallengeManager.Instance;
                    Assert.True(AccountsTests.RunUntil(() => cm.locationsFetchedThisSession[(int)ChallengeManager.ChallengeLocation.dailyChallenges]));
                    cm.challengeObjects.First(o => o.challenge != null && o.challenge.title == "Points game").startButton.OnClick();
                    var kit = (GameKit)GameMaker.Instance.games[1];
                    Assert.True(AccountsTests.RunUntil(() => kit.endGamePanel.activeSelf));
                    kit.endGamePanel.transform.Find("Button (Close)").GetComponent<UIButton>().OnClick();
                    if (heroButton)
                    {
                        HomeMenu.Instance.meTab.OnClick();
                        for (int i = 0; i < 20; i++) Engine.Step(0.02f);
                        HeroPartsTests.OpenHeroFromTheProfile().FinishButtonPressed();
                        Assert.True(AccountsTests.RunUntil(() => !ShapeManager.Instance.isEditorEnabled && UserSettings.Instance.profileMasterPanel.activeSelf));
                    }
                    HomeMenu.Instance.galleryTab.OnClick();
                    Assert.True(AccountsTests.RunUntil(() => !ShapeManager.Instance.isEditorEnabled));
                    terrain = DesignsTests.CreateVoxelDesign();
                    DesignsTests.Stroke(new PicaVoxel.PicaVoxelPoint(40, 40, 40), new PicaVoxel.PicaVoxelPoint(44, 40, 40));
                    Assert.Equal(7, terrain.CountBlocks());
                    // A plain voxel design shows no item bar, no item shields and no tap-to-place panel.
                    GameObject[] barHidden = { kit.itemButtonParent.gameObject, kit.itemSelectedShields, kit.boxAddShield, GameMaker.Instance.tapToPlaceItemPanel };
                    Assert.DoesNotContain(barHidden, b => b.activeInHierarchy);
                    EditorTests.Press(KeyCode.Escape);
                    Assert.True(AccountsTests.RunUntil(() => !ShapeManager.Instance.isEditorEnabled));
                    Assert.DoesNotContain(barHidden, b => b.activeInHierarchy);
                }
            }
        }

        /// <summary>B, a new user, has made a maze before; A makes a maze from a starter, tests it in the editor, finishes and
        /// publishes it, shares it with B by name (and, unless authorWaits is -1, runs it from the browser, standing that many
        /// seconds first); B, at the next start, opens the share's banner: A's maze's page, and back from it B's list, which holds it, as the game door's list does; B plays it: returns
        /// it once the countdown is over.</summary>
        internal static Challenge PlaySharedMaze(GameServer.Server server, int authorWaits = -1)
        {
            // B has made a maze before (the tutorial's end tells the server).
            NewUserAtGameBrowser(server);
            string bMachine = Application.dataRoot, b = SocialManager.Instance.m_sUsername;
            int completions = Count(server, "AddUserCompletionByName");
            SocialManager.Instance.AddUserCompletionByName("has_made_maze", "", HandleSocialEvents.Instance.gameObject);
            Assert.True(AccountsTests.RunUntil(() => Count(server, "AddUserCompletionByName") == completions + 1));

            // A makes a maze: the template browser shows the game's five starter designs (shipped with the game).
            NewUserAtGameBrowser(server);
            GameBrowser browser = GameBrowser.Instance;
            // Nothing shared yet: the share panel and its loading sign stand hidden.
            Assert.False(browser.shareGamePanel.activeSelf || browser.shareGameLoading.activeSelf);
            GameMaker.Instance.gameBrowserPanel.transform.Find("Button (Create)").GetComponent<UIButton>().OnClick();
            Assert.True(browser.templatePanel.activeSelf);
            Assert.Equal(5, browser.templateDesigns.Count);
            Assert.Equal("Starter 1", browser.templateItems[0].designInfo.title);

            // A starter opens in the maze editor as the user's own copy, with the starter's start and end.
            browser.templateItems[0].SendMessage("OnClick");
            Assert.True(AccountsTests.RunUntil(() => ShapeManager.Instance.isEditorEnabled && GameMaker.Instance.gameState == GameState.Editing));
            DesignInfo made = ShapeManager.Instance.GetDesign();
            Assert.Equal(EnuDesignType.Voxel, made.designType);
            Assert.NotEqual(browser.templateDesigns[0].globalUID, made.globalUID);
            Assert.Equal(new[] { DataModel.ItemType.StartPoint, DataModel.ItemType.EndPoint }, made.gameData.items.Select(i => i.itemType));

            // A plays it in the editor: the hero stands on the start, then walks ahead (the camera looks from the start
            // to the end) until it meets the end marker: the maze is won in its test run, so it may be finished.
            var test = (MazeMaker)GameMaker.Instance.activeGame;
            Assert.True(test.needTestShield.activeSelf);
            GameMaker.Instance.Play();
            Assert.Equal(GameState.Playing, GameMaker.Instance.gameState);
            Assert.True(test.avatar.activeSelf);
            Assert.False(test.needStartHint.activeSelf);
            Input.SetKey(KeyCode.W, true);
            Assert.True(AccountsTests.RunUntil(() => !test.needTestShield.activeSelf));
            Input.SetKey(KeyCode.W, false);
            // The editor's test run: its time stays with this creation and is not sent.
            Assert.True(test.bestTimeThisCreation > 0 && test.keepMakingButton.activeSelf);
            // A finishes it (the finish saves the maze and leaves the editor: no second leave) and publishes it with a title and description.
            GameMaker.Instance.EditorFinishButtonPressed();
            Assert.True(AccountsTests.RunUntil(() => browser.createGamePanel.activeSelf));
            // A types the title and the description, a few frames each, then publishes.
            foreach (var (input, text) in new[] { (browser.createGameTitleInput, "Twisty maze"), (browser.createGameDescriptionInput, "Find the way out") })
            {
                for (int i = 0; i < 5; i++) Engine.Step();
                input.value = text;
            }
            browser.createClickableNext.GetComponent<UIButton>().OnClick();
            Assert.True(AccountsTests.RunUntil(() => Count(server, "AddUserChallenge") == 1));
            Assert.Equal(0, Count(server, "UpdateUserChallenge"));
            // The share panel shows at the reply, loading A's followed users, then with no user buttons (A follows nobody): A types
            // B's name in its input and presses its send button.
            Assert.True(AccountsTests.RunUntil(() => browser.shareGamePanel.activeSelf));
            Assert.True(browser.shareGameLoading.activeSelf);
            Assert.True(AccountsTests.RunUntil(() => !browser.shareGameLoading.activeSelf));
            Assert.Empty(browser.shareGameUserGrid.GetComponentsInChildren<AtUserButton>(true));
            var name = browser.shareGamePanel.GetComponentInChildren<UIInput>(true);
            for (int i = 0; i < 5; i++) Engine.Step();
            name.value = b;
            browser.shareGamePanel.transform.Find("Button (Send)").GetComponent<UIButton>().OnClick();
            Assert.True(AccountsTests.RunUntil(() => Count(server, "SendChallengeToUser") == 1));
            Assert.True(browser.sentTween.gameObject.activeSelf && name.value == "");
            // The browser then lists the newest mazes, A's first: A plays it from its page.
            if (authorWaits >= 0)
            {
                browser.CloseShareGamePanel();
                OpenGamePage("Twisty maze");
                var own = PlayAgain();
                RunToTheEnd(own, authorWaits);
                own.CloseEndGameUi();
                GameMaker.Instance.CloseGameRating();
                Assert.True(AccountsTests.RunUntil(() => Count(server, "UpdateUserChallenge") == 1));
            }

            // B's next start: the share's banner, which B clicks: the game's page opens on A's maze, with its design fetched.
            Application.dataRoot = bMachine;
            AccountsTests.StartAgain(server);
            Assert.True(SocialManager.Instance.localUserInfo.hasMadeMaze);
            NotificationsManager nm = NotificationsManager.Instance;
            Assert.True(AccountsTests.RunUntil(() => nm.inAppNotificationObject.activeSelf));
            var share = nm.currentlyDisplayedInAppNotification;
            Assert.Equal("game_share", share.type);
            nm.inAppNotificationObject.GetComponent<UIButton>().OnClick();
            GameBrowser gb = GameBrowser.Instance;
            Assert.True(AccountsTests.RunUntil(() => gb.GetSelectedGame() != null && !gb.selectedLoading.activeSelf));
            Assert.Equal((share.targetId, "Twisty maze"), (gb.GetSelectedGame().id, gb.selectedTitleLabel.text));
            Assert.True(gb.selectedGamePanel.activeSelf && DesignManager.Instance.GetDesign(gb.GetSelectedGame().templateDesignUID) != null);
            // B goes back from the page: B's maze list shows, which holds A's maze.
            gb.HideSelectedGame();
            InfiniteScrollChallenges list = GameBrowser.Instance.gameScroller;
            Assert.True(AccountsTests.RunUntil(() => GameBrowser.Instance.browserPanel.activeSelf && list._searched.Count == 1));
            // B goes back to the world; the game door opens the list anew (for a user who has made a maze, at once: no title screen),
            // once the browser shows again (till then the list may hold a late reply to the searches before).
            int sounds = DarkTonic.MasterAudio.MasterAudio.History.Count;
            gb.BackButtonPressed();
            ClickDoor(DoorType.game);
            Assert.True(AccountsTests.RunUntil(() => GameMaker.Instance.gameBrowserPanel.activeSelf && list._searched.Count == 1));
            var game = (Challenge)list._searched[0];
            Assert.Equal(("Twisty maze", game.id), (game.title, share.targetId));
            // Its maze design comes with it, for the browser to show and play.
            Assert.True(AccountsTests.RunUntil(() => DesignManager.Instance.searchedDesigns.Any(d => d != null && d.globalUID == game.templateDesignUID)));
            Assert.False(GameBrowser.Instance.titleScreenPanel.activeSelf);
            // Its row's image, come in within the list's panel, pops in.
            Assert.True(AccountsTests.RunUntil(() => DarkTonic.MasterAudio.MasterAudio.History.Skip(sounds).Any(s => s.group == "ItemPopIn")));

            // Its row shows it; B clicks the row, sees the game's page and plays it: the maze opens to play.
            Assert.Same(game, OpenGamePage("Twisty maze"));
            Assert.Equal("Find the way out", GameBrowser.Instance.selectedDescriptionLabel.text);
            PlayAgain();
            Assert.Same(game, ChallengeManager.Instance.activeChallenge);
            return game;
        }

        /// <summary>The game browser's row of the game of that title, once listed.</summary>
        internal static GameBrowseObject ListedGame(string title)
        {
            InfiniteScrollChallenges list = GameBrowser.Instance.gameScroller;
            Assert.True(AccountsTests.RunUntil(() => list.wrapContent.GetComponentsInChildren<GameBrowseObject>(true).Any(r => r.titleLabel.text == title)));
            return list.wrapContent.GetComponentsInChildren<GameBrowseObject>(true).First(r => r.titleLabel.text == title);
        }

        /// <summary>The browser's row of the maze of that title, clicked: the game's page shows it.</summary>
        static Challenge OpenGamePage(string title)
        {
            ListedGame(title).OnClick();
            Assert.True(GameBrowser.Instance.selectedGamePanel.activeSelf);
            return GameBrowser.Instance.GetSelectedGame();
        }

        /// <summary>The game page's play button (once the editor is left): the maze opens to play, until its countdown is over.</summary>
        static MazeMaker PlayAgain()
        {
            Assert.True(AccountsTests.RunUntil(() => !ShapeManager.Instance.isEditorEnabled));
            GameBrowser.Instance.PlaySelectedGame();
            Assert.True(AccountsTests.RunUntil(() => GameMaker.Instance.activeGame is MazeMaker && GameMaker.Instance.activeGame.isCountdownActive));
            var maze = (MazeMaker)GameMaker.Instance.activeGame;
            Assert.True(AccountsTests.RunUntil(() => GameMaker.Instance.gameState == GameState.Playing && !maze.isCountdownActive));
            return maze;
        }

        /// <summary>The hero stands for the given seconds, then walks ahead to the maze's end: its end panel (or its race's) shows.</summary>
        static void RunToTheEnd(MazeMaker maze, int waitSeconds = 0)
        {
            for (int i = 0; i < waitSeconds * 20; i++) Engine.Step(0.05f);
            Input.SetKey(KeyCode.W, true);
            Assert.True(AccountsTests.RunUntil(() => maze.endGameUiPanel.activeSelf || maze.raceEndGamePanel.activeSelf));
            Input.SetKey(KeyCode.W, false);
        }

        [Fact]
        public void MazeSharedByOneUserIsListedInAnotherMazeMakersGameBrowser()
        {
            using (var server = new GameServer.Server().Start())
            {
                Challenge game = PlaySharedMaze(server);
                // The countdown's particle effect goes once it has played.
                Assert.True(AccountsTests.RunUntil(() => ReferenceManagerStart.Instance.toonCountdownObject == null));
                // B's hero walks to the end; the run is kept as B's ghost, in the game's data.
                var maze = (MazeMaker)GameMaker.Instance.activeGame;
                RunToTheEnd(maze);
                Assert.True(AccountsTests.RunUntil(() => System.IO.File.Exists(MakerAssets.PATH_GHOSTS + game.id + "/" + game.id + ".grun")));
                Assert.StartsWith(Application.persistentDataPath, MakerAssets.PATH_GHOSTS);
                // Its end panel's finish button asks B to rate the maze; B gives it four stars: counted in the game's
                // totals and told to the server.
                maze.CloseEndGameUi();
                GameMaker maker = GameMaker.Instance;
                Assert.True(maker.rateGamePanel.activeSelf);
                maker.RateStarPressed(maker.rateGameStars[3].gameObject);
                maker.CloseGameRating();
                Assert.Equal(4, game.myRating);
                Assert.Equal((1, 4), (game.rateCount, game.rateSum));
                Assert.True(AccountsTests.RunUntil(() => Count(server, "RateChallenge") == 1));

                // B plays it again: the ghost of B's run races B after the countdown.
                maze = PlayAgain();
                Assert.True(maze.ghostRun != null && maze.ghost.activeSelf);
                // At its end the rating panel shows B's four stars; two stars replace them in the sum, not the count.
                RunToTheEnd(maze);
                Assert.True(maze.raceEndGamePanel.activeSelf);
                maze.CloseEndGameUi();
                Assert.Equal(4, maker.rateGameStars.Count(s => s.gameObject.activeSelf));
                maker.RateStarPressed(maker.rateGameStars[1].gameObject);
                maker.CloseGameRating();
                Assert.Equal((1, 2), (game.rateCount, game.rateSum));
                Assert.True(AccountsTests.RunUntil(() => Count(server, "RateChallenge") == 2));

                // Back at the game's page, the my designs tab, then the challenges tab: the world, with no game, not the page with none;
                // the game door opens B's list (B has made a maze), where the page's play button plays it.
                Assert.True(AccountsTests.RunUntil(() => !ShapeManager.Instance.isEditorEnabled && GameBrowser.Instance.selectedGamePanel.activeInHierarchy));
                HomeMenu.Instance.myDesignsTab.OnClick();
                HomeMenu.Instance.challengeTab.OnClick();
                Assert.True(AccountsTests.RunUntil(() => IsoWorld.Instance.visible));
                Assert.False(maker.gameBrowserPanel.activeSelf || maker.activeGame != null);
                // The share's row in the profile's messages opens the maze's page; closed, it gives the messages back, and the challenges
                // tab then shows the world with no game, as after the browser's back.
                HomeMenu.Instance.meTab.OnClick();
                UserSettings.Instance.buttonMessages.OnClick();
                NotificationsManager nm = NotificationsManager.Instance;
                Assert.True(AccountsTests.RunUntil(() => nm.messageScroller._selectedGroupNotification != null));
                Assert.Equal("game_share", nm.messageScroller._selectedGroupNotification.groupType);
                var rows = nm.messageScroller.selectedMessageScroll.wrapContent.GetComponentsInChildren<SelectedNotificationDisplay>(true);
                Assert.True(AccountsTests.RunUntil(() => rows.Any(r => r.gameObject.activeSelf)));
                rows.First(r => r.gameObject.activeSelf).NotificationClicked();
                GameBrowser gb = GameBrowser.Instance;
                Assert.True(AccountsTests.RunUntil(() => gb.GetSelectedGame() != null && gb.GetSelectedGame().id == game.id));
                gb.HideSelectedGame();
                Assert.True(UserSettings.Instance.messagesPanel.activeInHierarchy && !nm.messageScroller.selectedNotification);
                HomeMenu.Instance.challengeTab.OnClick();
                Assert.True(AccountsTests.RunUntil(() => IsoWorld.Instance.visible));
                Assert.False(maker.gameBrowserPanel.activeSelf || maker.activeGame != null);
                ClickDoor(DoorType.game);
                Assert.Equal(game.id, OpenGamePage("Twisty maze").id);
                PlayAgain();
            }
        }

        [Fact]
        public void FinishedMazeRunKeepsThePlayersBestTimeOnTheLeaderboard()
        {
            using (var server = new GameServer.Server().Start())
            {
                // A, the author, ran it in about 1.8 s: the leaderboard that the server sends with the maze.
                Challenge game = PlaySharedMaze(server, 1);
                string me = SocialManager.Instance.m_sUsername;
                BestScore author = game.bestScores[0];
                Assert.Equal(-1, game.bestScore);
                Assert.True(author.username != me && author.score > 1000 && author.score < 2500);
                GameMaker maker = GameMaker.Instance;
                // B waits two seconds, then walks to the end: B's first time takes second place, after A's, and is sent.
                var maze = (MazeMaker)maker.activeGame;
                RunToTheEnd(maze, 2);
                int first = game.bestScore;
                Assert.True(first > author.score);
                Assert.Equal(new[] { (author.username, author.score), (me, first) }, game.bestScores.Where(b => b != null).Select(b => (b.username, b.score)));
                Assert.False(maze.confettiParticle.activeSelf);
                Assert.True(AccountsTests.RunUntil(() => Count(server, "UpdateUserChallenge") == 2));
                // The rating panel closed with no star pressed sends nothing.
                maze.CloseEndGameUi();
                maker.CloseGameRating();

                // Without waiting, B is faster than A: B's own row moves to first, no new row (a world record); B rates it three stars.
                maze = PlayAgain();
                RunToTheEnd(maze);
                int best = game.bestScore;
                Assert.True(best < author.score);
                Assert.Equal(new[] { (me, best), (author.username, author.score) }, game.bestScores.Where(b => b != null).Select(b => (b.username, b.score)));
                Assert.True(maze.confettiParticle.activeSelf);
                Assert.True(AccountsTests.RunUntil(() => Count(server, "UpdateUserChallenge") == 3));
                maze.CloseEndGameUi();
                maker.RateStarPressed(maker.rateGameStars[2].gameObject);
                maker.CloseGameRating();

                // A slower run is sent but keeps the best time; the same three stars again send no rating.
                maze = PlayAgain();
                RunToTheEnd(maze, 2);
                Assert.Equal(best, game.bestScore);
                Assert.Equal(new[] { (me, best), (author.username, author.score) }, game.bestScores.Where(b => b != null).Select(b => (b.username, b.score)));
                maze.CloseEndGameUi();
                maker.RateStarPressed(maker.rateGameStars[2].gameObject);
                maker.CloseGameRating();
                Assert.True(AccountsTests.RunUntil(() => Count(server, "UpdateUserChallenge") == 4));
                for (int i = 0; i < 20; i++) { Engine.Step(); Thread.Sleep(5); }
                Assert.Equal(1, Count(server, "RateChallenge"));
            }
        }

        /// <summary>The game started with the quality the player chose last time.</summary>
        static PerfManager StartWithQuality(GameServer.Server server, int saved)
        {
            Engine.Reset();
            Application.dataRoot = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "jobs567-" + Guid.NewGuid().ToString("N"));
            PlayerPrefs.SetInt("QualityLevel", saved);
            Player.Program.Start(server.Address);
            Engine.Step();
            return PerfManager.Instance;
        }

        [Fact]
        public void SavedQualityIsEitherTheLowOrTheHighLevelWithItsAntiAliasing()
        {
            using (var server = new GameServer.Server().Start())
            {
                // A level above high (from the old quality popup) starts high: shaders and 4x anti-aliasing.
                PerfManager perf = StartWithQuality(server, 5);
                Assert.Equal(3, QualitySettings.GetQualityLevel());
                Assert.True(perf.highQualityShadersOn);
                Assert.Equal(4, QualitySettings.antiAliasing);
                Assert.False(UserSettings.Instance.qualityToggle.value);

                // Anything below high starts low, with the low-quality toggle on.
                perf = StartWithQuality(server, 2);
                Assert.Equal(0, QualitySettings.GetQualityLevel());
                Assert.False(perf.highQualityShadersOn);
                Assert.Equal(0, QualitySettings.antiAliasing);
                Assert.True(UserSettings.Instance.qualityToggle.value);

                // The settings' choice is kept for the next start.
                perf.SetQuality(5);
                Assert.Equal(8, QualitySettings.antiAliasing);
                Assert.False(perf.highQualityShadersOn);
                Assert.Equal(5, PlayerPrefs.GetInt("QualityLevel"));
            }
        }
    }
}
