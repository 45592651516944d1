using System.Linq;
using DataModel;
using UnityEngine;
using Xunit;

namespace Program.Tests
{
    public class HeroPartsTests
    {
        /// <summary>The user's hero, opened again from the profile's hero button.</summary>
        internal static HeroEditor OpenHeroFromTheProfile()
        {
            UserSettings.Instance.buttonHero.OnClick();
            Assert.True(AccountsTests.RunUntil(() => ShapeManager.Instance.isEditorEnabled && ShapeManager.Instance.GetDesign().designType == EnuDesignType.Hero));
            return HeroEditor.Instance;
        }

        /// <summary>The nose tab's make button opens the shape editor on a new nose: a cube, then save with a name and a price.</summary>
        internal static DataModelMesh MakeNose(HeroEditor editor, string name, int price) => MakePart(editor, "Nose", name, price);

        /// <summary>A slot's tab, then its make button: the shape editor on a new part, a cube, then save with a name and a price.</summary>
        internal static DataModelMesh MakePart(HeroEditor editor, string slot, string name, int price)
        {
            editor.SlotSelected(slot);
            MeshType type = editor.selectedSlot;
            editor.MakeButtonPressed();
            Assert.True(AccountsTests.RunUntil(() => ShapeManager.Instance.isEditorEnabled && ShapeManager.Instance.GetDesign().designType == (EnuDesignType)type));
            ShapeManager.Instance.AddAndSelectShape(new Vector3(0, 0, 0), "cube");
            editor.SavePartPressed();
            Assert.True(editor.meshTitlePanel.activeSelf);
            editor.meshTitleInput.value = name;
            for (int i = 0; i < price; i++) editor.PlusPriceButtonPressed();
            editor.CompleteNewPart();
            Transform mount = editor.GetPartParentTransform(type, ReferenceManagerSplash.Instance.editorHero);
            Assert.True(AccountsTests.RunUntil(() => editor.meshesBySlot[type].Any(m => m.meshName == name)
                && mount.GetComponentInChildren<HeroPart>() != null && !editor.inPartSubedit));
            return editor.meshesBySlot[type].First(m => m.meshName == name);
        }

        /// <summary>The look panel's save, a name, then its next button.</summary>
        internal static DataModelMesh SaveLook(HeroEditor editor, string name)
        {
            editor.SaveThisLookPressed();
            HeroLookSavePanelUI panel = editor.HeroLookSavePanelUI;
            panel.designNameInput.value = name;
            Engine.Step();
            EventDelegate.Execute(panel.GetComponentsInChildren<UIButton>(true).First(b => b.name == "_nextBtn").onClick);
            Assert.True(AccountsTests.RunUntil(() => !editor.savingLook && editor.meshesBySlot[MeshType.HeroLook].Any(m => m.meshName == name)));
            return editor.meshesBySlot[MeshType.HeroLook].First(m => m.meshName == name);
        }

        [Fact]
        public void PartMadeInTheEditorOpenedByTheMeTabOverTheGameBrowserIsWornWithItsPriceThenDeleted()
        {
            using (var server = new GameServer.Server().Start())
            {
                // The me tab over the maze's title screen, the profile's back: the browser with its game; its kit list (no game yet),
                // the me tab, the profile's hero button: the hero editor, with no game and no browser.
                GamesTests.NewUserAtGameBrowser(server);
                GameMaker maker = GameMaker.Instance;
                HomeMenu.Instance.meTab.OnClick();
                EditorTests.Press(KeyCode.Escape);
                Assert.True(GameBrowser.Instance.titleScreenPanel.activeInHierarchy && maker.activeGame == maker.games[0]);
                maker.gameBrowserPanel.transform.Find("Button (GameKit)").GetComponent<UIButton>().OnClick();
                Assert.True(AccountsTests.RunUntil(() => GameBrowser.Instance.gameScroller.noResultsObject.activeInHierarchy));
                HomeMenu.Instance.meTab.OnClick();
                HeroEditor editor = OpenHeroFromTheProfile();
                Assert.False(maker.activeGame != null || maker.gameBrowserPanel.activeSelf);
                Hero hero = ReferenceManagerSplash.Instance.editorHero;
                DataModelMesh part = MakeNose(editor, "Button nose", 2);
                Assert.Equal(2, part.cost);
                Assert.Equal(part.uniqueID, hero.noseTransform.GetComponentInChildren<HeroPart>().meshUid);
                DesignInfo design = DesignManager.Instance.GetDesign(part.designUid);
                Assert.Equal(EnuDesignType.HeroNose, design.designType);
                Assert.True(AccountsTests.RunUntil(() => design.isSynced));

                // The hair tab pressed, then, once the camera has come to rest, a press and release on the worn nose where the editor's
                // camera draws it selects the nose's slot and tab; a click beside the hero picks no part.
                Assert.True(AccountsTests.RunUntil(() => hero.noseTransform.GetComponentInChildren<Renderer>() != null));
                editor.slotTabButtons[(int)MeshType.Hair - 100].OnClick();
                Assert.Equal(MeshType.Hair, editor.selectedSlot);
                void HeroClickAt(Vector3 heroClickPoint)
                {
                    for (int i = 0; i < 50; i++) Engine.Step(0.02f);
                    Input.mousePosition = ReferenceManagerSplash.Instance.editorShapesCamera.WorldToScreenPoint(heroClickPoint);
                    Engine.Step(0.02f);
                    Input.SetMouseButton(0, true);
                    Engine.Step(0.02f);
                    Input.SetMouseButton(0, false);
                    for (int i = 0; i < 20; i++) Engine.Step(0.02f);
                }
                HeroClickAt(hero.noseTransform.GetComponentInChildren<Renderer>().bounds.center);
                Assert.Equal(MeshType.Nose, editor.selectedSlot);
                Assert.True(editor.slotTabButtons[(int)MeshType.Nose - 100].isSelected && !editor.slotTabButtons[(int)MeshType.Hair - 100].isSelected);
                HeroClickAt(hero.noseTransform.position + ReferenceManagerSplash.Instance.editorShapesCamera.transform.right * 5);
                Assert.True(editor.selectedSlot == MeshType.Nose && editor.slotTabButtons[(int)MeshType.Nose - 100].isSelected);

                // The delete button shows on the user's own part; yes in the popup deletes it on the server too.
                editor.ToggleDeleteOnHeroPartButtons();
                HeroPartButton row = editor.partScroller.GetComponentsInChildren<HeroPartButton>().Single(r => r.GetPartId == part.uniqueID);
                Assert.True(row.deletePanel.activeSelf);
                row.DeletePart();
                PopupManager.Instance.CurrentPopup.buttonLeft.gameObject.SendMessage("OnClick");
                Assert.True(AccountsTests.RunUntil(() => MeshManager.Instance.GetMeshData(part.uniqueID) == null && !DesignManager.Instance.ownedDesigns.ContainsKey(design.globalUID)));
                Assert.DoesNotContain(part, editor.meshesBySlot[MeshType.Nose]);
                Assert.Null(hero.noseTransform.GetComponentInChildren<HeroPart>());
                // Back leaves the editor for the profile; the challenges tab then shows the world, not a game browser, where the
                // hero, of his size again, walks to a ground click and goes in at the game door.
                EditorTests.Press(KeyCode.Escape);
                Assert.True(AccountsTests.RunUntil(() => !ShapeManager.Instance.isEditorEnabled && UserSettings.Instance.profileMasterPanel.activeSelf));
                HomeMenu.Instance.challengeTab.OnClick();
                Assert.True(AccountsTests.RunUntil(() => IsoWorld.Instance.visible) && !maker.gameBrowserPanel.activeSelf);
                // So too in the editor opened by the me tab over the world: the worn nose's click selects its slot and tab, not a
                // click beside; the profile, then the challenges tab, show the world again.
                HomeMenu.Instance.meTab.OnClick();
                HeroEditor groundEditor = OpenHeroFromTheProfile();
                MakeNose(groundEditor, "Ground nose", 1);
                Assert.True(AccountsTests.RunUntil(() => hero.noseTransform.GetComponentInChildren<Renderer>() != null));
                groundEditor.slotTabButtons[(int)MeshType.Hair - 100].OnClick();
                HeroClickAt(hero.noseTransform.GetComponentInChildren<Renderer>().bounds.center);
                Assert.True(groundEditor.selectedSlot == MeshType.Nose && groundEditor.slotTabButtons[(int)MeshType.Nose - 100].isSelected
                    && !groundEditor.slotTabButtons[(int)MeshType.Hair - 100].isSelected);
                HeroClickAt(hero.noseTransform.position + ReferenceManagerSplash.Instance.editorShapesCamera.transform.right * 5);
                Assert.True(groundEditor.selectedSlot == MeshType.Nose && groundEditor.slotTabButtons[(int)MeshType.Nose - 100].isSelected);
                EditorTests.Press(KeyCode.Escape);
                Assert.True(AccountsTests.RunUntil(() => !ShapeManager.Instance.isEditorEnabled && UserSettings.Instance.profileMasterPanel.activeSelf));
                HomeMenu.Instance.challengeTab.OnClick();
                Assert.True(AccountsTests.RunUntil(() => IsoWorld.Instance.visible));
                GamesTests.ClickWorld(new Vector3(3, 0, 2));
                Assert.True(AccountsTests.RunUntil(() => Vector3.Distance(hero.transform.position, new Vector3(3, 0, 2)) < 0.1f));
                GamesTests.ClickDoor(DoorType.game);
                Assert.True(AccountsTests.RunUntil(() => maker.gameBrowserPanel.activeSelf));
            }
        }

        [Fact]
        public void PartColourPartPickAndSkinColourAreUndoneWithControlZAndRedoneWithControlY()
        {
            using (var server = new GameServer.Server().Start())
            {
                // Two noses that a maker has uploaded; a new user, whose editor asks the server for a slot's parts once the game,
                // started again, has logged the user back in.
                GamesTests.StartScenes(server);
                HeroTests.UploadParts(server, GamesTests.LogIn(server, "NoseMaker"), ("nose-1", "Plain", MeshType.Nose), ("nose-2", "Round", MeshType.Nose),
                    ("hair-1", "Spiky", MeshType.Hair));
                GamesTests.NewUserWithHero(server, "Undoer");
                AccountsTests.StartAgain(server);
                Assert.True(AccountsTests.RunUntil(() => DesignManager.Instance.GetUserHero() != null));
                // The plain nose's palette (green) and two presets (green, and another), in the hex codes file that the editor's colour picker writes for a part.
                System.IO.File.WriteAllText(MakerAssets.PATH_HEX_CODES + "nose_Plain_hex_codes", "00FF00\n00FF00,00FF00\n00FF00\n112233,112233\n112233\n");
                // The spiky hair's palette holds the hair key colour, which takes the hero's hair colour.
                System.IO.File.WriteAllText(MakerAssets.PATH_HEX_CODES + "hair_Spiky_hex_codes", "FA0000\n");
                HeroEditor editor = OpenHeroFromTheProfile();
                Hero hero = ReferenceManagerSplash.Instance.editorHero;
                editor.SlotSelected("Nose");
                HeroPartButton Row(string uid) => editor.partScroller.GetComponentsInChildren<HeroPartButton>().Single(r => r.GetPartId == uid);
                string Nose() => hero.noseTransform.GetComponentInChildren<HeroPart>()?.meshUid;
                Assert.True(AccountsTests.RunUntil(() => editor.partScroller.GetComponentsInChildren<HeroPartButton>().Count(r => r.GetPartId.StartsWith("nose-")) == 2));
                Row("nose-1").SelectPart();
                Assert.True(AccountsTests.RunUntil(() => Nose() == "nose-1"));
                Color green = new Color32(0, 255, 0, 255), preset = new Color32(0x11, 0x22, 0x33, 255);
                Color NoseColour() => hero.noseTransform.GetComponentInChildren<HeroPart>().crep[0].targetColor;
                void Control(KeyCode key) => EditorTests.Press(key, KeyCode.LeftControl);

                // The part's second preset colour.
                editor.SetColourPreset(editor.presetColourButtons[1].gameObject);
                Assert.Equal(preset, NoseColour());
                Control(KeyCode.Z);
                Assert.Equal(green, NoseColour());
                Control(KeyCode.Y);
                Assert.Equal(preset, NoseColour());

                // The other nose picked from its row.
                Row("nose-2").SelectPart();
                Assert.True(AccountsTests.RunUntil(() => Nose() == "nose-2"));
                Control(KeyCode.Z);
                Assert.True(AccountsTests.RunUntil(() => Nose() == "nose-1"));
                Control(KeyCode.Y);
                Assert.True(AccountsTests.RunUntil(() => Nose() == "nose-2"));

                // A skin colour from its button; the hair colour stays.
                editor.SlotSelected("Base");
                Color before = hero.skinColour, hair = hero.hairColour;
                UISprite skin = editor.skinButtonParent.GetChild(3).GetChild(0).GetComponent<UISprite>();
                editor.SetSkinColourButtonPressed(skin);
                Assert.Equal(skin.color, hero.skinColour);
                Control(KeyCode.Z);
                Assert.Equal(before, hero.skinColour);
                Control(KeyCode.Y);
                Assert.Equal(skin.color, hero.skinColour);
                Assert.Equal(hair, hero.hairColour);

                // A hair colour, then another, undone: a hair part put on after it takes the colour before the undone one.
                editor.SlotSelected("Hair");
                editor.SetColourPreset(editor.presetColourButtons[3].gameObject);
                editor.SetColourPreset(editor.presetColourButtons[5].gameObject);
                Control(KeyCode.Z);
                Assert.True(AccountsTests.RunUntil(() => editor.partScroller.GetComponentsInChildren<HeroPartButton>().Any(r => r.GetPartId == "hair-1")));
                Row("hair-1").SelectPart();
                Assert.True(AccountsTests.RunUntil(() => hero.hairTransform.GetComponentInChildren<HeroPart>() != null));
                Assert.Equal(editor.hairColours[3], hero.hairTransform.GetComponentInChildren<HeroPart>().crep[0].targetColor);
            }
        }

        [Fact]
        public void LookWithTheUsersOwnPartKeepsACopyOfItAndIsWornAgain()
        {
            using (var server = new GameServer.Server().Start())
            {
                GamesTests.NewUserWithHero(server, "LookMaker");
                HeroEditor editor = OpenHeroFromTheProfile();
                Hero hero = ReferenceManagerSplash.Instance.editorHero;
                DataModelMesh part = MakeNose(editor, "Red nose", 3);

                // The look holds a read-only copy of the part, priced as it.
                DataModelMesh look = SaveLook(editor, "Clown");
                string copy = DesignManager.Instance.GetDesign(look.designUid).heroData.parts.Single().meshUID;
                Assert.NotEqual(part.uniqueID, copy);
                DesignInfo copyDesign = DesignManager.Instance.ownedDesigns.Values.Single(d => d.meshUid == copy);
                Assert.True(copyDesign.readOnly);
                Assert.Equal(3, copyDesign.cost);
                Assert.Equal("Red nose", copyDesign.parentTitle);
                Assert.True(AccountsTests.RunUntil(() => copyDesign.isSynced));

                // The nose taken off, the look worn again brings back the copy.
                editor.SelectPartFromHeroEditor(MeshType.Nose, "clear");
                Assert.True(AccountsTests.RunUntil(() => hero.noseTransform.GetComponentInChildren<HeroPart>() == null));
                editor.SelectPartFromHeroEditor(MeshType.HeroLook, look.uniqueID);
                Assert.True(AccountsTests.RunUntil(() => hero.noseTransform.GetComponentInChildren<HeroPart>() != null));
                Assert.Equal(copy, hero.noseTransform.GetComponentInChildren<HeroPart>().meshUid);
            }
        }

        [Fact]
        public void LookOfAnotherUserOpenedFromTheGalleryIsBoughtInTheEditorAndWorn()
        {
            using (var server = new GameServer.Server().Start())
            {
                // A's free look, with A's own part.
                GamesTests.NewUserWithHero(server, "LookSeller");
                HeroEditor editor = OpenHeroFromTheProfile();
                MakeNose(editor, "Gold nose", 0);
                DesignInfo look = DesignManager.Instance.GetDesign(SaveLook(editor, "Gold").designUid);
                Assert.True(AccountsTests.RunUntil(() => look.isSynced));
                string copy = look.heroData.parts.Single().meshUID;

                // B opens it from the gallery: the editor's curator offers it; its buy button buys it, then B wears it.
                GamesTests.NewUserWithHero(server, "LookBuyer");
                var dm = DesignManager.Instance;
                Assert.True(AccountsTests.RunUntil(() => !HandleSocialEvents.Instance.isWaitingForOwnedDesigns));
                HomeMenu.Instance.galleryTab.OnClick();
                GalleryTests.ClickTile(look.globalUID);
                SelectedGalleryItem.Instance.editButton.SendMessage("OnClick");
                Assert.True(AccountsTests.RunUntil(() => ShapeManager.Instance.isEditorEnabled && ShapeManager.Instance.GetDesign().designType == EnuDesignType.HeroLook
                    && dm.buyDesignControls.activeSelf));
                dm.buyDesignControls.transform.Find("Button (Buy)").gameObject.SendMessage("OnClick");
                Assert.True(AccountsTests.RunUntil(() => dm.wearItNowButton.activeSelf && !dm.wearItNowLoadingIndicator.activeSelf));
                DesignInfo bought = DesignManager.Instance.ownedDesigns.Values.Single(d => d.designType == EnuDesignType.HeroLook);
                Assert.Equal(look.globalUID, bought.parentUID);
                dm.wearItNowButton.SendMessage("OnClick");
                Assert.True(AccountsTests.RunUntil(() => ShapeManager.Instance.isEditorEnabled && ShapeManager.Instance.GetDesign() == dm.GetUserHero()));
                Assert.Equal(copy, DesignManager.Instance.GetUserHero().heroData.parts.Single().meshUID);
            }
        }

        [Fact]
        public void HairPartOfOneUserIsInTheOthersHairShopAndTheGalleryTabThenShowsTheDesignGallery()
        {
            using (var server = new GameServer.Server().Start())
            {
                // A's hair part, saved as the hair slot's type, and a look.
                GamesTests.NewUserWithHero(server, "HairSeller");
                HeroEditor editor = OpenHeroFromTheProfile();
                DesignInfo hair = DesignManager.Instance.GetDesign(MakePart(editor, "Hair", "Cone hair", 0).designUid);
                Assert.Equal(EnuDesignType.HeroHair, hair.designType);
                DesignInfo look = DesignManager.Instance.GetDesign(SaveLook(editor, "Cone look").designUid);
                Assert.True(AccountsTests.RunUntil(() => hair.isSynced && look.isSynced));

                // B's hair tab, then the part panel's shop button: the hero gallery lists A's hair alone (not the look's read-only copy).
                GamesTests.NewUserWithHero(server, "HairBuyer");
                editor = OpenHeroFromTheProfile();
                editor.SlotSelected("Hair");
                EventDelegate.Execute(editor.partPanel.transform.Find("shopButton").GetComponent<UIButton>().onClick);
                Assert.Equal(new[] { hair.globalUID }, GalleryTests.Listed(1).Select(d => d.globalUID));
                GalleryTests.ClickTile(hair.globalUID);
                Assert.Equal(DesignManager.GalleryType.Hero, DesignManager.Instance.galleryType);

                // The top bar's gallery tab shows the design gallery again, with A's look.
                HomeMenu.Instance.galleryTab.OnClick();
                Assert.Equal(DesignManager.GalleryType.Regular, DesignManager.Instance.galleryType);
                GalleryTests.ClickTile(look.globalUID);
            }
        }

        [Fact]
        public void HairShopsMineScopeSearchesTheUsersOwnPartsAndNotTheServer()
        {
            using (var server = new GameServer.Server().Start())
            {
                // A's hair part; B's hair shop lists it until B picks the shop's scope Mine (the gallery's own scope stays World).
                GamesTests.NewUserWithHero(server, "MineSeller");
                HeroEditor editor = OpenHeroFromTheProfile();
                DesignInfo hair = DesignManager.Instance.GetDesign(MakePart(editor, "Hair", "Cone hair", 0).designUid);
                Assert.True(AccountsTests.RunUntil(() => hair.isSynced));
                GamesTests.NewUserWithHero(server, "MineBuyer");
                editor = OpenHeroFromTheProfile();
                editor.SlotSelected("Hair");
                EventDelegate.Execute(editor.partPanel.transform.Find("shopButton").GetComponent<UIButton>().onClick);
                Assert.Equal(new[] { hair.globalUID }, GalleryTests.Listed(1).Select(d => d.globalUID));
                Search.Instance.OnSortButtonClicked("Mine");

                // A search then filters B's own parts, none of them hair, and asks the server nothing.
                int asked = server.Gateway.Received.Count(m => m == "GetMatchingLevels");
                Search.Instance.searchInput.value = "cone";
                Search.Instance.SearchButtonPressed();
                for (int i = 0; i < 30; i++) Engine.Step();
                Assert.Equal(asked, server.Gateway.Received.Count(m => m == "GetMatchingLevels"));
                Assert.DoesNotContain(DesignManager.Instance.wrapContent.transform.Cast<Transform>().Select(t => t.GetComponent<BrowserItemClick>()),
                    t => t.gameObject.activeSelf && t.designInfo != null);
            }
        }

        [Fact]
        public void HeroButtonFromAMazesEditorOpensTheUsersHeroWithNoGameAndTheMazeKeepsItsBlocks()
        {
            using (var server = new GameServer.Server().Start())
            {
                // The game door, the maps browser's create, the own tile: a blank maze, blocks laid in it by two clicks.
                GamesTests.NewUserAtGameBrowser(server);
                GameMaker maker = GameMaker.Instance;
                GameObject own = GameBrowser.Instance.templateMakeYourOwnTex.gameObject;
                maker.gameBrowserPanel.transform.Find("Button (Create)").GetComponent<UIButton>().OnClick();
                UICamera.Notify(own, "OnClick", null);
                Assert.True(AccountsTests.RunUntil(() => ShapeManager.Instance.isEditorEnabled && maker.gameState == GameState.Editing));
                DesignInfo maze = ShapeManager.Instance.GetDesign();
                ModifyTerrain terrain = World.Instance.modifyTerrain;
                Transform view = ReferenceManagerSplash.Instance.editorShapesCamera.transform;
                EditorTests.Click(view.position + view.forward * 8);
                EditorTests.Click(view.position + view.forward * 8 + view.right * 2);
                int blocks = terrain.CountBlocks();
                Assert.True(blocks > 0);
                // The me tab, once: the maze saved, then the profile over the editor.
                HomeMenu.Instance.meTab.OnClick();
                Assert.True(AccountsTests.RunUntil(() => UserSettings.Instance.profileMasterPanel.activeSelf));
                // The hero button: the user's hero, with no game; a part made there is saved and worn; once the hero editor is back
                // (its loading sign gone), finish leaves the editor.
                HeroEditor editor = OpenHeroFromTheProfile();
                Assert.Null(maker.activeGame);
                Assert.Same(DesignManager.Instance.GetUserHero(), ShapeManager.Instance.GetDesign());
                DataModelMesh part = MakeNose(editor, "Maze nose", 0);
                Assert.Equal(part.uniqueID, ReferenceManagerSplash.Instance.editorHero.noseTransform.GetComponentInChildren<HeroPart>().meshUid);
                Assert.True(AccountsTests.RunUntil(() => SelectedGalleryItem.Instance.fullScreenLoadingIndicator == null));
                editor.FinishButtonPressed();
                Assert.True(AccountsTests.RunUntil(() => !ShapeManager.Instance.isEditorEnabled));
                Assert.Null(maker.activeGame);
                // The game door's own tile opens the maze again, with its blocks, in the maze editor.
                HomeMenu.Instance.challengeTab.OnClick();
                GamesTests.ClickDoor(DoorType.game);
                Assert.True(AccountsTests.RunUntil(() => maker.gameBrowserPanel.activeSelf));
                maker.gameBrowserPanel.transform.Find("Button (Create)").GetComponent<UIButton>().OnClick();
                UICamera.Notify(own, "OnClick", null);
                Assert.True(AccountsTests.RunUntil(() => ShapeManager.Instance.isEditorEnabled && maker.gameState == GameState.Editing));
                Assert.Same(maze, ShapeManager.Instance.GetDesign());
                Assert.Equal(blocks, terrain.CountBlocks());
            }
        }
    }
}
