using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using DataModel;
using GameKitScript;
using UnityEngine;
using Xunit;

namespace Program.Tests
{
    public class GameKitTests
    {
        [Fact]
        public void CommandOfASavedScriptWithAParameterOfTheWrongTypeDoesNotRun()
        {
            using (var server = new GameServer.Server().Start())
            {
                // Another maker's game kit game reaches the server as made-up data: a starter's floor and start, and a button
                // item whose On Touch script gives Add Points a String ("5") where it wants an Int, then hides the item.
                Func<Dictionary<string, string>, string> send = f => server.Gateway.Handle(f);
                string reply = send(new Dictionary<string, string> { ["method"] = "CreateAccountWithUsername", ["username"] = "KitMaker", ["password"] = "x" });
                string id = Regex.Match(reply, "\"UserUID\":\"?(\\d+)").Groups[1].Value, session = Regex.Match(reply, "\"SessionToken\":\"([^\"]*)").Groups[1].Value;
                var starter = new DesignInfo();
                Assert.True(starter.Deserialize(File.ReadAllBytes("Resources/DefaultAssets/Designs/b404d13c-0006-4f15-ae49-f47dfe44846f_data.bytes")));
                starter.gameData.items.Add(new Item { itemType = ItemType.DESIGN_BUTTON, itemPosition = new SerializableVector3(13, 16, 31), itemAtoms = new List<DataModelGameKitAtom>
                {
                    new DataModelGameKitAtom { type = DataModelGameKitDataType.Event, str = Script.OnTouch.name },
                    new DataModelGameKitAtom { type = DataModelGameKitDataType.Command, str = Script.CommandAddPoints.name },
                    new DataModelGameKitAtom { type = DataModelGameKitDataType.String, str = "5" },
                    new DataModelGameKitAtom { type = DataModelGameKitDataType.Command, str = Script.CommandHide.name },
                } });
                string uid = Guid.NewGuid().ToString();
                send(new Dictionary<string, string> { ["method"] = "SaveDesign", ["user_id"] = id, ["password"] = session, ["DesignUID"] = uid, ["DisplayName"] = "Button game",
                    ["Type"] = ((int)EnuDesignType.Voxel).ToString(), ["Data"] = Convert.ToBase64String(starter.ItemsToGameData()), ["OtherData"] = starter.otherData, ["IsShared"] = "True" });
                send(new Dictionary<string, string> { ["method"] = "AddUserChallenge", ["user_id"] = id, ["password"] = session, ["title"] = "Button game",
                    ["description"] = "Walk onto the button", ["challengeType"] = ((int)Challenge.ChallengeType.gameKit).ToString(), ["templateDesignUID"] = uid });

                // A new user finds it in the game kit's game browser and plays it; the hero walks onto the button: it hides,
                // but no points are added.
                GamesTests.NewUserAtGameBrowser(server);
                var kit = (GameKit)GameMaker.Instance.games[1];
                GameMaker.Instance.gameBrowserPanel.transform.Find("Button (GameKit)").GetComponent<UIButton>().OnClick();
                GamesTests.ListedGame("Button game").OnClick();
                GameBrowser.Instance.PlaySelectedGame();
                Assert.True(AccountsTests.RunUntil(() => ShapeManager.Instance.isEditorEnabled && GameMaker.Instance.gameState == GameState.Playing));
                Transform button = kit.GetItemObjectAtPoint(new PicaVoxel.PicaVoxelPoint(13, 16, 31)).itemObj.transform.Find("model");
                Assert.True(button.gameObject.activeSelf);
                Input.SetKey(KeyCode.W, true);
                Assert.True(AccountsTests.RunUntil(() => !button.gameObject.activeSelf));
                Input.SetKey(KeyCode.W, false);
                Assert.Equal(0, kit.GameScore);
            }
        }

        [Fact]
        public void GameKitGameOfTheDailyRoomRunsItsItemsScriptAndIsWon()
        {
            using (var server = new GameServer.Server().Start())
            {
                GamesTests.NewUserWithHero(server);
                ChallengeManager cm = ChallengeManager.Instance;
                cm.EnterDailyChallenges();
                Assert.True(AccountsTests.RunUntil(() => cm.locationsFetchedThisSession[(int)ChallengeManager.ChallengeLocation.dailyChallenges]));
                // Its game (shipped with the game) plays at once; an item's saved script adds 3 points and wins as the game loads.
                cm.challengeObjects.First(o => o.challenge != null && o.challenge.title == "Points game").startButton.OnClick();
                var kit = (GameKit)GameMaker.Instance.games[1];
                Assert.True(AccountsTests.RunUntil(() => kit.GameScore == 3 && kit.endGamePanel.activeSelf));
                Assert.Equal(3, kit.GameScore);
                Assert.Equal("You win!", kit.endGameHeaderLabel.text);
                Assert.Equal("3", kit.endGameScoreLabel.text);
                Assert.True(kit.confettiParticle.activeSelf);
                // A player of someone's game is not offered to make one.
                Assert.False(kit.endGameMakeButton.activeSelf);
            }
        }

        [Fact]
        public void GameKitGameMadeWithTwoCommandsIsPlayedAndItsItemTouched()
        {
            using (var server = new GameServer.Server().Start())
            {
                // From the game door, the game browser's game kit button; the user makes a game from a starter (its start, end and floor).
                GamesTests.NewUserAtGameBrowser(server);
                var kit = (GameKit)GameMaker.Instance.games[1];
                GameMaker.Instance.gameBrowserPanel.transform.Find("Button (GameKit)").GetComponent<UIButton>().OnClick();
                GameBrowser browser = GameBrowser.Instance;
                GameMaker.Instance.gameBrowserPanel.transform.Find("Button (Create)").GetComponent<UIButton>().OnClick();
                browser.templateItems[0].SendMessage("OnClick");
                Assert.True(AccountsTests.RunUntil(() => ShapeManager.Instance.isEditorEnabled && GameMaker.Instance.gameState == GameState.Editing));
                Assert.Same(kit, GameMaker.Instance.activeGame);
                for (int i = 0; i < 50; i++) Engine.Step(0.02f);
                DesignInfo design = ShapeManager.Instance.GetDesign();
                // Its item bar shows each item that the kit draws (GameKit.UpdateMazeData), not the maze's portal and six blocks.
                UIButtonSelectable[] barButtons = kit.itemButtonParent.GetComponentsInChildren<UIButtonSelectable>(true);
                ReferenceManagerStart barRefs = ReferenceManagerStart.Instance;
                Assert.Equal(barButtons.Except(new[] { barRefs.addPortalBlockButton, barRefs.addIceBlockButton, barRefs.addLavaBlockButton, barRefs.addGrassBlockButton,
                    barRefs.addBrickBlockButton, barRefs.addStoneBlockButton, barRefs.addWoodBlockButton }), barButtons.Where(b => b.gameObject.activeInHierarchy));

                // The item bar's button item, placed with a click on a block of the floor, is selected: its script editor opens.
                ReferenceManagerStart.Instance.addButtonButton.OnClick();
                Click(new PicaVoxel.PicaVoxelPoint(15, 16, 31));
                DataModel.Item item = design.gameData.items.Single(i => i.itemType == DataModel.ItemType.DESIGN_BUTTON);
                Assert.Equal(new[] { 15f, 16f, 31f }, new[] { item.itemPosition.x, item.itemPosition.y, item.itemPosition.z });
                Assert.True(kit.scriptEditorPanel.activeSelf);
                Assert.Equal(Script.EventTypes.Select(e => e.name), Rows(kit).Select(r => r.GetComponentInChildren<UILabel>().text));

                // Through the script editor's buttons: On Touch gets two commands, Add Points (the value typed) and Win Game.
                for (int n = 0; n < 2; n++)
                    Rows(kit).First(r => r.GetComponentInChildren<UILabel>().text == Script.OnTouch.name).GetChildByName("button (Add)").GetComponent<UIButton>().OnClick();
                Rows(kit).Where(r => r.GetComponentInChildren<UIPopupListEx>() != null).First().GetComponentInChildren<UIPopupListEx>().value = Script.CommandAddPoints.name;
                Rows(kit).Single(r => r.GetComponent<UIInput>() != null).GetComponent<UIInput>().value = "5";
                Rows(kit).Where(r => r.GetComponentInChildren<UIPopupListEx>() != null).Last().GetComponentInChildren<UIPopupListEx>().value = Script.CommandWin.name;
                for (int i = 0; i < 5; i++) Engine.Step(0.02f);
                // The item keeps its script in the design, Win Game too, picked last with no value typed (its new row reports it at its start).
                Assert.Equal(new[] { "On Load", "On Ready", "On Touch", "Add Points", "5", "Win Game" }, item.itemAtoms.Select(a => a.type == DataModelGameKitDataType.Int ? a.i.ToString() : a.str).Take(6));
                // The tools tab's click closes the script editor (DesignManager.EditorTabs.cs:94-97) and a swatch's drops the picked item: a click
                // on the floor away from the items lays a block (Ctrl+Z takes it back), and one on the placed item selects it again and
                // opens its script editor, with no block laid.
                ReferenceManagerStart.Instance.toolsTabButton.OnClick();
                DesignManager.Instance.ChangeColour(ReferenceManagerStart.Instance.paletteButtons[1]);
                for (int i = 0; i < 20; i++) Engine.Step(0.02f);
                Assert.True(!kit.scriptEditorPanel.activeSelf && kit.GetPlacingItemType() < 0);
                int kitClickBlocks = World.Instance.modifyTerrain.CountBlocks();
                Click(new PicaVoxel.PicaVoxelPoint(18, 13, 31));
                Assert.Equal(kitClickBlocks + 1, World.Instance.modifyTerrain.CountBlocks());
                EditorTests.Press(KeyCode.Z, KeyCode.LeftControl);
                for (int i = 0; i < 20; i++) Engine.Step(0.02f);
                Click(new PicaVoxel.PicaVoxelPoint(15, 16, 31));
                Assert.True(kit.scriptEditorPanel.activeSelf && kit.selectedItemObject.itemType == DataModel.ItemType.DESIGN_BUTTON);
                Assert.Equal(kitClickBlocks, World.Instance.modifyTerrain.CountBlocks());

                // Played: the hero walks from the start onto the item, which adds 5 points and wins.
                GameMaker.Instance.Play();
                Assert.Equal(GameState.Playing, GameMaker.Instance.gameState);
                Input.SetKey(KeyCode.W, true);
                Assert.True(AccountsTests.RunUntil(() => kit.endGamePanel.activeSelf));
                Input.SetKey(KeyCode.W, false);
                Assert.Equal(5, kit.GameScore);
                Assert.Equal("You win!", kit.endGameHeaderLabel.text);
                Assert.Equal("5", kit.endGameScoreLabel.text);
                // Its maker is offered to make it a game.
                Assert.True(kit.endGameMakeButton.activeSelf);
                // Back to edit, a zombie placed off the hero's way, played again: he walks onto the item and wins, and the end panel's
                // restart plays it again, its items shown and its timer counting from 0, all with no exception.
                var failures = new List<string>();
                Application.LogCallback log = (text, trace, type) => { if (type == LogType.Exception) lock (failures) failures.Add(text + trace); };
                Application.logMessageReceived += log;
                try
                {
                    GameMaker.Instance.Edit();
                    ReferenceManagerStart.Instance.addZombieBlockButton.OnClick();
                    Click(new PicaVoxel.PicaVoxelPoint(18, 13, 31));
                    GameObject zombieItem = kit.GetItemObjectAtPoint(new PicaVoxel.PicaVoxelPoint(18, 13, 31)).itemObj;
                    GameMaker.Instance.Play();
                    Input.SetKey(KeyCode.W, true);
                    Assert.True(AccountsTests.RunUntil(() => kit.endGamePanel.activeSelf));
                    Input.SetKey(KeyCode.W, false);
                    Assert.Equal((5, "You win!"), (kit.GameScore, kit.endGameHeaderLabel.text));
                    var zombieTimer = typeof(GameKit).GetField("_timer", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                    float zombieTimeAtWin = (float)zombieTimer.GetValue(kit);
                    kit.endGamePanel.transform.Find("Button (Restart)").GetComponent<UIButton>().OnClick();
                    Assert.False(kit.endGamePanel.activeSelf);
                    Assert.True(zombieItem.activeSelf && zombieItem.transform.Find("model").gameObject.activeSelf && kit.GetItemObjectAtPoint(new PicaVoxel.PicaVoxelPoint(15, 16, 31)).itemObj.activeSelf);
                    Assert.True((float)zombieTimer.GetValue(kit) < zombieTimeAtWin);
                    for (int i = 0; i < 10; i++) Engine.Step(0.02f);
                    Assert.True((float)zombieTimer.GetValue(kit) > 0);
                }
                finally { Application.logMessageReceived -= log; }
                Assert.Empty(failures);

                // Finished, the game is saved and the browser comes back on it: the create panel shows with the game's title.
                GameMaker.Instance.EditorFinishButtonPressed();
                Assert.True(AccountsTests.RunUntil(() => !ShapeManager.Instance.isEditorEnabled && browser.createGamePanel.activeSelf));
                Assert.Same(kit, GameMaker.Instance.activeGame);
                Assert.Equal(design.title, browser.createGameTitleInput.value);
                // A blank title leaves create unclickable; a title typed, the game is sent (game kit type) and listed.
                foreach (var (input, text) in new[] { (browser.createGameTitleInput, "  "), (browser.createGameDescriptionInput, "Walk onto the button") })
                {
                    for (int i = 0; i < 5; i++) Engine.Step();
                    input.value = text;
                }
                Assert.True(browser.createUnclickableNext.activeSelf && !browser.createClickableNext.activeSelf);
                browser.createGameTitleInput.value = "Button game";
                Assert.True(browser.createClickableNext.activeSelf && !browser.createUnclickableNext.activeSelf);
                browser.createClickableNext.GetComponent<UIButton>().OnClick();
                Assert.True(AccountsTests.RunUntil(() => browser.shareGamePanel.activeSelf));
                GamesTests.ListedGame("Button game");
                // The my designs tab leaves the browser and its game: a voxel design made next is an ordinary one, no game kit's.
                HomeMenu.Instance.myDesignsTab.OnClick();
                DesignsTests.CreateVoxelDesign();
                Assert.Null(ShapeManager.Instance.GetDesign().gameData);
                // From there the game door, the kit list's create and Starter 2: a block laid on its floor, the gallery tab leaves the
                // editor with no exception, the game's LeftEditor run (the design its template, the create panel), then the browser and
                // its game, as from a maze's; the starter's page shows its shipped picture, and the next challenges tab the world.
                HomeMenu.Instance.challengeTab.OnClick();
                GamesTests.ClickDoor(DoorType.game);
                Assert.True(AccountsTests.RunUntil(() => browser.titleScreenPanel.activeInHierarchy));
                GameMaker.Instance.gameBrowserPanel.transform.Find("Button (GameKit)").GetComponent<UIButton>().OnClick();
                GameMaker.Instance.gameBrowserPanel.transform.Find("Button (Create)").GetComponent<UIButton>().OnClick();
                browser.templateItems[1].SendMessage("OnClick");
                Assert.True(AccountsTests.RunUntil(() => ShapeManager.Instance.isEditorEnabled && GameMaker.Instance.gameState == GameState.Editing));
                design = ShapeManager.Instance.GetDesign();
                Click(new PicaVoxel.PicaVoxelPoint(19, 19, 31));
                Application.logMessageReceived += log;
                try
                {
                    HomeMenu.Instance.galleryTab.OnClick();
                    Assert.True(AccountsTests.RunUntil(() => !ShapeManager.Instance.isEditorEnabled && GameMaker.Instance.activeGame == null));
                }
                finally { Application.logMessageReceived -= log; }
                Assert.Empty(failures);
                Assert.True(browser.createGamePanel.activeSelf && kit.templateDesign == design && DesignManager.Instance.selectedGalleryItemRoot.activeSelf);
                Assert.False(GameMaker.Instance.gameBrowserPanel.activeInHierarchy);
                Assert.Equal(browser.templateDesigns[1].globalUID, SelectedGalleryItem.Instance.designImage.mainTexture.name);
                HomeMenu.Instance.challengeTab.OnClick();
                Assert.True(AccountsTests.RunUntil(() => IsoWorld.Instance.visible && !GameMaker.Instance.gameBrowserPanel.activeInHierarchy));
                // The game door, the kit's create and Starter 1 (its replace question's yes), an item placed, the challenges tab: the
                // browser's finished-game step. The map's world button, the me tab, the profile's hero button and its finish: no game
                // is active, the hero stays the user's; the next starter's yes replaces the kit's game, never the hero.
                DesignInfo leaveHero = DesignManager.Instance.GetUserHero(), leaveGame = null;
                for (int leaveRound = 0; leaveRound < 2; leaveRound++)
                {
                    GamesTests.ClickDoor(DoorType.game);
                    Assert.True(AccountsTests.RunUntil(() => browser.titleScreenPanel.activeInHierarchy));
                    GameMaker.Instance.gameBrowserPanel.transform.Find("Button (GameKit)").GetComponent<UIButton>().OnClick();
                    GameMaker.Instance.gameBrowserPanel.transform.Find("Button (Create)").GetComponent<UIButton>().OnClick();
                    browser.templateItems[0].SendMessage("OnClick");
                    for (int i = 0; i < 5; i++) Engine.Step();
                    PopupManager.Instance.CurrentPopup.buttonLeft.gameObject.SendMessage("OnClick");
                    Assert.True(AccountsTests.RunUntil(() => ShapeManager.Instance.isEditorEnabled && GameMaker.Instance.gameState == GameState.Editing));
                    Assert.False(leaveHero.isDeleted || leaveGame != null && !leaveGame.isDeleted);
                    if (leaveRound == 1) break;
                    leaveGame = ShapeManager.Instance.GetDesign();
                    for (int i = 0; i < 50; i++) Engine.Step(0.02f);
                    ReferenceManagerStart.Instance.addButtonButton.OnClick();
                    Click(new PicaVoxel.PicaVoxelPoint(15, 16, 31));
                    HomeMenu.Instance.challengeTab.OnClick();
                    Assert.True(AccountsTests.RunUntil(() => !ShapeManager.Instance.isEditorEnabled && browser.createGamePanel.activeInHierarchy));
                    ChallengeManager.Instance.challengeMap.transform.Find("Button (World)").GetComponent<UIButton>().OnClick();
                    Assert.True(AccountsTests.RunUntil(() => IsoWorld.Instance.visible && GameMaker.Instance.activeGame == null));
                    HomeMenu.Instance.meTab.OnClick();
                    for (int i = 0; i < 20; i++) Engine.Step(0.02f);
                    HeroPartsTests.OpenHeroFromTheProfile().FinishButtonPressed();
                    Assert.True(AccountsTests.RunUntil(() => !ShapeManager.Instance.isEditorEnabled && UserSettings.Instance.profileMasterPanel.activeSelf));
                    Assert.True(leaveHero == DesignManager.Instance.GetUserHero() && kit.templateDesign == leaveGame && GameMaker.Instance.activeGame == null);
                    HomeMenu.Instance.challengeTab.OnClick();
                }

                // Another new user's game kit list holds it; B plays it twice in a session, from the browser's game kit button and
                // the game's page: each time no end panel shows at the start (nor the rating panel, a maze's), and the hero walks
                // onto the item: 5 points, a win, which shows the end panel; its close button hides it, and B goes home as the
                // editor's home button does, with no exception, back to the game's page.
                GamesTests.NewUserAtGameBrowser(server);
                kit = (GameKit)GameMaker.Instance.games[1];
                for (int play = 0; play < 2; play++)
                {
                    GameMaker.Instance.gameBrowserPanel.transform.Find("Button (GameKit)").GetComponent<UIButton>().OnClick();
                    GamesTests.ListedGame("Button game").OnClick();
                    Assert.False(GameMaker.Instance.rateGamePanel.activeSelf);
                    GameBrowser.Instance.selectedGamePanel.transform.Find("Button (Play)").GetComponent<UIButton>().OnClick();
                    Assert.True(AccountsTests.RunUntil(() => ShapeManager.Instance.isEditorEnabled && GameMaker.Instance.gameState == GameState.Playing));
                    Assert.False(kit.endGamePanel.activeSelf);
                    Input.SetKey(KeyCode.W, true);
                    Assert.True(AccountsTests.RunUntil(() => kit.endGamePanel.activeSelf));
                    Input.SetKey(KeyCode.W, false);
                    Assert.Equal((5, "You win!"), (kit.GameScore, kit.endGameHeaderLabel.text));
                    Application.logMessageReceived += log;
                    try
                    {
                        kit.endGamePanel.transform.Find("Button (Close)").GetComponent<UIButton>().OnClick();
                        Assert.False(kit.endGamePanel.activeSelf || GameMaker.Instance.rateGamePanel.activeSelf);
                        DesignManager.Instance.LeaveEditor();
                        Assert.True(AccountsTests.RunUntil(() => !ShapeManager.Instance.isEditorEnabled && GameBrowser.Instance.selectedGamePanel.activeSelf));
                    }
                    finally { Application.logMessageReceived -= log; }
                    Assert.Empty(failures);
                }
                // Home, nothing of the browser shows over the world; the game door opens it again, its game kit button the list:
                // the game's page, and its play button plays it.
                browser = GameBrowser.Instance;
                Assert.DoesNotContain(new[] { browser.browserPanel, browser.selectedGamePanel, browser.myTimePanel, browser.createClickableNext }, p => p.activeInHierarchy);
                GamesTests.ClickDoor(DoorType.game);
                Assert.True(AccountsTests.RunUntil(() => browser.titleScreenPanel.activeInHierarchy));
                GameMaker.Instance.gameBrowserPanel.transform.Find("Button (GameKit)").GetComponent<UIButton>().OnClick();
                GamesTests.ListedGame("Button game").OnClick();
                Assert.True(browser.selectedGamePanel.activeInHierarchy && !browser.titleScreenPanel.activeInHierarchy);
                browser.selectedGamePanel.transform.Find("Button (Play)").GetComponent<UIButton>().OnClick();
                Assert.True(AccountsTests.RunUntil(() => ShapeManager.Instance.isEditorEnabled && GameMaker.Instance.gameState == GameState.Playing));
            }
        }

        /// <summary>The rows of the game kit's script editor.</summary>
        static List<GameObject> Rows(GameKit kit)
        {
            return kit.scriptEditorGrid.transform.Cast<Transform>().Select(r => r.gameObject).ToList();
        }

        /// <summary>A click (press and release) of the mouse on the top of a block of the voxel volume (z grows downward), where it is drawn on the screen.</summary>
        internal static void Click(PicaVoxel.PicaVoxelPoint block)
        {
            Input.mousePosition = ReferenceManagerSplash.Instance.editorShapesCamera.WorldToScreenPoint(World.Instance.modifyTerrain.voxelObject.GetVoxelWorldPosition(block.X, block.Y, block.Z) - Vector3.forward * 0.5f);
            Assert.True(Input.mousePosition.x >= 0 && Input.mousePosition.x <= Screen.width && Input.mousePosition.y >= 0 && Input.mousePosition.y <= Screen.height, "the block is off the screen");
            Engine.Step(0.02f);
            Input.SetMouseButton(0, true);
            Engine.Step(0.02f);
            Input.SetMouseButton(0, false);
            for (int i = 0; i < 2; i++) Engine.Step(0.02f);
        }
    }
}
