using System.Linq;
using System.Collections.Generic;
using DataModel;
using UnityEngine;
using Xunit;

namespace Program.Tests
{
    public class HeroTests
    {
        private static DataModelMesh AddMesh(string uid, string name, MeshType type)
        {
            var mesh = new DataModelMesh();
            mesh.uniqueID = uid;
            mesh.meshName = name;
            mesh.meshType = type;
            MeshManager.Instance.AddMeshData(mesh);
            return mesh;
        }

        [Fact]
        public void SavedHeroPartsAreWornByAFigureAndKeepTheirColours()
        {
            // The hero editor of the Player's editor scene, and the hero of its splash scene as the figure.
            using var server = new GameServer.Server().Start();
            GamesTests.StartScenes(server);
            HeroEditor editor = HeroEditor.Instance;
            Hero hero = ReferenceManagerSplash.Instance.editorHero;
            Engine.Step();

            AddMesh("hair-1", "spiky", MeshType.Hair);
            AddMesh("nose-1", "button", MeshType.Nose);

            var saved = new DataModelHero();
            saved.skinColor = DataModelShape.Color32ToSerializableColor(new Color32(200, 150, 120, 255));
            saved.parts = new List<DataHeroPartSetup>
            {
                new DataHeroPartSetup { meshUID = "hair-1" },
                new DataHeroPartSetup { meshUID = "nose-1" },
            };

            editor.LoadHeroDataOnHero(hero, saved);
            Engine.StepUntil(() => hero.hairTransform.GetComponentInChildren<HeroPart>() != null && hero.noseTransform.GetComponentInChildren<HeroPart>() != null);

            Assert.Equal("hair-1", hero.hairTransform.GetComponentInChildren<HeroPart>().meshUid);
            Assert.Equal("nose-1", hero.noseTransform.GetComponentInChildren<HeroPart>().meshUid);
            Color skin = new Color32(200, 150, 120, 255);
            Assert.Equal(skin, hero.skinColour);

            // The body shows the saved skin: its palette's skin colour is replaced by it.
            HeroPart body = hero.GetComponentInChildren<Renderer>().GetComponent<HeroPart>();
            Assert.Equal("clear", body.meshUid);
            Assert.Equal(skin, body.crep[0].targetColor);

            // Loading another look replaces the parts of the first.
            var other = new DataModelHero();
            other.parts = new List<DataHeroPartSetup> { new DataHeroPartSetup { meshUID = "nose-2" } };
            AddMesh("nose-2", "pointy", MeshType.Nose);
            editor.LoadHeroDataOnHero(hero, other);
            Engine.StepUntil(() => hero.noseTransform.GetComponentsInChildren<HeroPart>().Length == 1 && hero.noseTransform.GetComponentInChildren<HeroPart>().meshUid == "nose-2");
            Engine.Step();
            Assert.Equal("nose-2", hero.noseTransform.GetComponentInChildren<HeroPart>().meshUid);
            Assert.Null(hero.hairTransform.GetComponentInChildren<HeroPart>());
        }

        [Fact]
        public void TwoFiguresLoadedOneAfterTheOtherBothWearThePartsThatTheyWaitedFor()
        {
            using (var server = new GameServer.Server().Start())
            {
                // Two parts that a maker uploaded; on another machine, which has neither, the hero and a character of the world
                // take a look each, the second while the first still waits for its part from the server.
                GamesTests.StartScenes(server);
                UploadParts(server, GamesTests.LogIn(server, "FarMaker"), ("far-hair", "Spiky", MeshType.Hair), ("far-nose", "Button", MeshType.Nose),
                    ("far-eyes", "Round", MeshType.Eye));
                GamesTests.StartScenes(server);
                GamesTests.LogIn(server, "FarVisitor");
                GamesTests.LeaveDefaultHero();
                Assert.True(AccountsTests.RunUntil(() => IsoWorld.Instance.missionMakerCharacter.HasSpawned));
                HeroEditor editor = HeroEditor.Instance;
                Hero hero = ReferenceManagerSplash.Instance.editorHero, character = IsoWorld.Instance.missionMakerCharacter.GetComponent<Hero>();
                editor.LoadHeroDataOnHero(hero, new DataModelHero { parts = new List<DataHeroPartSetup> { new DataHeroPartSetup { meshUID = "far-hair" } } });
                editor.LoadHeroDataOnHero(character, new DataModelHero { parts = new List<DataHeroPartSetup> { new DataHeroPartSetup { meshUID = "far-nose" } } });
                Assert.True(AccountsTests.RunUntil(() => hero.hairTransform.GetComponentInChildren<HeroPart>() != null
                    && character.noseTransform.GetComponentInChildren<HeroPart>() != null));
                Assert.Equal("far-hair", hero.hairTransform.GetComponentInChildren<HeroPart>().meshUid);
                Assert.Equal("far-nose", character.noseTransform.GetComponentInChildren<HeroPart>().meshUid);
                // The character takes another look, and the hero the user's own while it waits: it wears that part too.
                editor.LoadHeroDataOnHero(character, new DataModelHero { parts = new List<DataHeroPartSetup> { new DataHeroPartSetup { meshUID = "far-eyes" } } });
                editor.LoadHeroFromData(DesignManager.Instance.GetUserHero().heroData);
                Assert.True(AccountsTests.RunUntil(() => character.eyeTransform.GetComponentInChildren<HeroPart>() != null));
                Assert.Equal("far-eyes", character.eyeTransform.GetComponentInChildren<HeroPart>().meshUid);
            }
        }
    

        [Fact]
        public void WornPartTakesItsSavedColoursAndItsPresets()
        {
            // The hero editor of the Player's editor scene, and the hero of its splash scene as the figure.
            using var server = new GameServer.Server().Start();
            GamesTests.StartScenes(server);
            HeroEditor editor = HeroEditor.Instance;
            Hero hero = ReferenceManagerSplash.Instance.editorHero;
            GamesTests.LogIn(server, "PartWearer"); // the user's folders, where the hex codes file lies
            // A skin colour picked from its button.
            editor.SetSkinColourButtonPressed(editor.skinButtonParent.GetChild(1).GetChild(0).GetComponent<UISprite>());
            Assert.Equal((Color)new Color32(0xE0, 0xAC, 0x80, 255), hero.skinColour);
            AddMesh("hair-1", "spiky", MeshType.Hair);

            // The part's palette (green, and the skin colour) and one preset, in the hex codes
            // file that the editor's colour picker writes for a part.
            System.IO.Directory.CreateDirectory(MakerAssets.PATH_HEX_CODES);
            string partType = MeshType.Hair.ToString().Substring(4).ToLower();
            System.IO.File.WriteAllText(MakerAssets.PATH_HEX_CODES + partType + "_spiky_hex_codes", "00FF00,0000FA\n112233,445566\n112233\n");

            Color green = new Color32(0, 255, 0, 255);
            Color purple = new Color32(128, 0, 128, 255);
            var setup = new DataHeroPartSetup { meshUID = "hair-1" };
            setup.colorReplacements = new List<DataColorReplacement>
            {
                new DataColorReplacement
                {
                    colorToReplace = DataModelShape.Color32ToSerializableColor(green),
                    targetColor = DataModelShape.Color32ToSerializableColor(purple),
                },
            };

            editor.SelectPart(MeshType.Hair, "hair-1", setup, true, hero);
            Engine.StepUntil(() => hero.hairTransform.GetComponentInChildren<HeroPart>() != null);

            HeroPart part = hero.hairTransform.GetComponentInChildren<HeroPart>();
            Assert.Equal("hair-1", part.meshUid);
            Dictionary<Color, Color> replacements = part.GetColorReplacements();
            Assert.Equal((Color)(Color32)purple, replacements[(Color)(Color32)green]);
            Assert.Equal(hero.skinColour, replacements[(Color)new Color32(0, 0, 250, 255)]);
            Assert.Single(part.presets);

            // Picking the preset recolours the part; the skin keeps the hero's colour.
            part.SetColourPreset(0);
            replacements = part.GetColorReplacements();
            Assert.Equal((Color)new Color32(0x11, 0x22, 0x33, 255), replacements[(Color)(Color32)green]);
            Assert.Equal(hero.skinColour, replacements[(Color)new Color32(0, 0, 250, 255)]);

        }

        [Fact]
        public void NewPartsPriceStepsWithinItsRangeAndCanBeTakenOffSale()
        {
            using (var server = new GameServer.Server().Start())
            {
                GamesTests.StartScenes(server);
                HeroEditor editor = HeroEditor.Instance;

                // A new part starts free and for sale.
                editor.ShowMeshTitlePanel();
                Assert.True(editor.meshTitlePanel.activeSelf);
                Assert.Equal("0", editor.meshPriceInput.value);

                // Minus stops at 0; plus stops at 50.
                editor.MinusPriceButtonPressed();
                Assert.Equal("0", editor.meshPriceInput.value);
                for (int i = 0; i < 52; i++) editor.PlusPriceButtonPressed();
                Assert.Equal("50", editor.meshPriceInput.value);
                editor.MinusPriceButtonPressed();
                Assert.Equal("49", editor.meshPriceInput.value);

                // Not for sale hides the price; plus puts it back at the minimum price.
                editor.NotForSaleButtonPressed();
                Assert.True(editor.notForSaleObject.activeSelf);
                Assert.False(editor.meshPriceInput.label.gameObject.activeSelf);
                editor.MinusPriceButtonPressed();
                Assert.True(editor.notForSaleObject.activeSelf);
                editor.PlusPriceButtonPressed();
                Assert.False(editor.notForSaleObject.activeSelf);
                Assert.True(editor.meshPriceInput.label.gameObject.activeSelf);
                Assert.Equal("0", editor.meshPriceInput.value);
            }
        }

        [Fact]
        public void APriceLeftAsAMinusSignIsSetBackToTheMinimum()
        {
            using (var server = new GameServer.Server().Start())
            {
                GamesTests.StartScenes(server);
                HeroEditor editor = HeroEditor.Instance;
                editor.ShowMeshTitlePanel();
                UIInput price = editor.meshPriceInput;
                price.isSelected = true;
                price.value = "-";
                price.isSelected = false;
                Assert.Equal("0", price.value);
            }
        }

        [Fact]
        public void SkinAndHairPaletteColoursPickedEarlierAreBackInTheNextSession()
        {
            using (var server = new GameServer.Server().Start())
            {
                Engine.Reset();
                Application.dataRoot = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "jobs567-" + System.Guid.NewGuid().ToString("N"));
                Color32 skin = new Color32(210, 160, 120, 255);
                Color32 hair = new Color32(20, 200, 90, 128);
                // Colours the player put on the palette last time, as the colour picker keeps them.
                PlayerPrefs.SetInt("HeroSkinColour_SkinE0AC80", ColorPicker.ColorToInt(skin));
                PlayerPrefs.SetInt("HeroHairColour_3", ColorPicker.ColorToInt(hair));

                // The editor scene's hero editor, with its palette buttons as the scene holds them.
                Player.Program.Start(server.Address);
                Player.Scenes.Build("Maker3DStart");
                Player.Scenes.Build("Maker3DEditor");

                HeroEditor he = HeroEditor.Instance;
                Assert.Equal((Color)skin, he.skinButtonParent.Find("SkinE0AC80").GetChild(0).GetComponent<UISprite>().color);
                Assert.NotEqual((Color)skin, he.skinButtonParent.Find("SkinF5D0B0").GetChild(0).GetComponent<UISprite>().color);
                Assert.Equal((Color)hair, he.hairColours[3]);
                Assert.NotEqual((Color)hair, he.hairColours[0]);
            }
        }

        [Fact]
        public void TheServersCharactersLoadAndSpeakTheirDialogueLineByLine()
        {
            using (var server = new GameServer.Server().Start())
            {
                // The server's characters: the scene's two, each with its dialogue script.
                server.Gateway.AddMECharacter(Player.Scenes.MissionMakerId, "Mission Maker", "", "missionMaker", "en",
                    "Default\r\nNext:Hello {text|USERNAME}!:1\r\nYesNo:Build a rocket?:2:3\r\nEnd:Great:-1\r\nEnd:Maybe later:-1\r\n");
                server.Gateway.AddMECharacter(Player.Scenes.TrainingLabId, "Lab Guide", "", "trainingLab", "en",
                    "Default\r\nNext:Welcome to the lab:1\r\nEnd:Have fun:-1\r\n");
                // Each wears a hero look, which comes in the character's hero cache.
                var look = new DesignInfo { heroData = new DataModelHero() };
                look.heroData.skinColor = DataModelShape.Color32ToSerializableColor(new Color32(90, 60, 40, 255));
                server.Gateway.SetMECharacterHero(Player.Scenes.TrainingLabId, "lab-look", (int)EnuDesignType.Hero, System.Convert.ToBase64String(look.HeroDataToByteArray()));
                server.Gateway.SetMECharacterHero(Player.Scenes.MissionMakerId, "maker-look", (int)EnuDesignType.Hero, System.Convert.ToBase64String(look.HeroDataToByteArray()));
                GamesTests.StartScenes(server);
                GamesTests.LogIn(server, "Talker");
                Assert.Equal(2, MECharacterManager.Instance.CachedMECharacters.Length);
                Assert.True(AccountsTests.RunUntil(() => System.IO.File.Exists(MakerAssets.PATH_ME_CHARACTERS + "Designs/lab-look.psv")));
                DesignInfo cached = MakerAssets.Instance.GetCachedDesign("lab-look", System.DateTime.MinValue);
                Assert.Equal(EnuDesignType.Hero, cached.designType);
                Assert.Equal(new Color32(90, 60, 40, 255), DataModelShape.SerializableColorToColor32(cached.heroData.skinColor));

                // The world that the login shows brings out its character. Once the login has saved his default hero, the user
                // logs out, which clears him; a typed login of the same session shows the world, which brings him out again.
                MECharacter maker = IsoWorld.Instance.missionMakerCharacter, lab = MECharacterManager.Instance.trainingLabCharacter;
                Assert.True(AccountsTests.RunUntil(() => maker.HasSpawned));
                GamesTests.LeaveDefaultHero();
                LoginManager.Instance.LogOut();
                Assert.True(AccountsTests.RunUntil(() => !maker.HasSpawned && !IsoWorld.Instance.visible));
                DesignsTests.TypedLogIn("Talker", "secret567");
                Assert.True(AccountsTests.RunUntil(() => IsoWorld.Instance.visible && maker.HasSpawned));

                // The video room brings out the lab's.
                ChallengeManager.Instance.GoToVideoRoom();
                string lang = SmartLocalization.LanguageManager.Instance.CurrentlyLoadedCulture.languageCode;
                Assert.True(AccountsTests.RunUntil(() => System.IO.File.Exists(MakerAssets.PATH_DIALOGUES + lang + "_missionMaker_101.txt")
                    && System.IO.File.Exists(MakerAssets.PATH_DIALOGUES + lang + "_trainingLab_102.txt")));
                Assert.Equal("Mission Maker", maker.name);
                Assert.Equal("Lab Guide", lab.name);

                // Zoomed in, a character types its first line; a press finishes it, the next moves on.
                MECharacterManager box = MECharacterManager.Instance;
                lab.ZoomedIn();
                Assert.True(box.dialogueBox.activeSelf);
                box.dialogueBox.GetComponent<UIButton>().OnClick();
                Assert.Equal("Welcome to the lab", box.dialogueTextLabel.text);
                box.dialogueBox.GetComponent<UIButton>().OnClick();
                box.dialogueBox.GetComponent<UIButton>().OnClick();
                Assert.Equal("Have fun", box.dialogueTextLabel.text);

                // The other one fills in the user's name and waits for yes or no on its question.
                maker.ZoomedIn();
                box.dialogueBox.GetComponent<UIButton>().OnClick();
                Assert.Equal("Hello TALKER!", box.dialogueTextLabel.text);
                box.dialogueBox.GetComponent<UIButton>().OnClick();
                box.dialogueBox.GetComponent<UIButton>().OnClick();
                Assert.Equal("Build a rocket?", box.dialogueTextLabel.text);
                Assert.True(box.dialogueYesNoButtons.activeSelf);
                box.dialogueBox.GetComponent<UIButton>().OnClick();
                Assert.Equal("Build a rocket?", box.dialogueTextLabel.text);
                box.dialogueYesNoButtons.transform.Find("Button (Yes)").GetComponent<UIButton>().OnClick();
                box.dialogueBox.GetComponent<UIButton>().OnClick();
                Assert.Equal("Great", box.dialogueTextLabel.text);
            }
        }

        /// <summary>Starts the game as the Player does and opens the hero editor as a new user does, from the login screen.</summary>
        internal static HeroEditor OpenEditorAsNewUser(GameServer.Server server)
        {
            Engine.Reset();
            Application.dataRoot = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "hero-" + System.Guid.NewGuid().ToString("N"));
            Player.Program.Start(server.Address);
            Assert.True(AccountsTests.RunUntil(() => LoginManager.Instance.inLoginProcess && ReferenceManagerStart.Instance != null));
            LoginManager.Instance.StartMakeHeroButtonPressed();
            Assert.True(AccountsTests.RunUntil(() => HeroEditor.Instance != null && HeroEditor.Instance.meshesBySlot != null
                && DesignManager.Instance.selectedDesign != null && DesignManager.Instance.selectedDesign.designType == EnuDesignType.Hero
                && ReferenceManagerStart.Instance.heroPanel.activeInHierarchy));
            return HeroEditor.Instance;
        }

        [Fact]
        public void NewUsersHeroTakesAHairColourFromThePaletteAndASkinColourFromItsButton()
        {
            using (var server = new GameServer.Server().Start())
            {
                HeroEditor editor = OpenEditorAsNewUser(server);
                Hero hero = ReferenceManagerSplash.Instance.editorHero;
                Assert.True(LoginManager.Instance.EditingTempHero);

                // The hair tab, then the fourth colour of the palette.
                editor.SlotSelected("Hair");
                Assert.Equal(MeshType.Hair, editor.selectedSlot);
                Assert.True(editor.partPanel.activeSelf);
                editor.SetColourPreset(editor.presetColourButtons[3].gameObject);
                Assert.Equal(editor.hairColours[3], hero.hairColour);
                Assert.NotEqual(editor.hairColours[0], hero.hairColour);

                // The skin tab, then one of its colour buttons.
                editor.SlotSelected("Base");
                Assert.Equal(MeshType.Skin, editor.selectedSlot);
                Assert.True(editor.skinPanel.activeSelf);
                UISprite skin = editor.skinButtonParent.GetChild(2).GetChild(0).GetComponent<UISprite>();
                editor.SetSkinColourButtonPressed(skin);
                Assert.Equal(skin.color, hero.skinColour);
            }
        }

        /// <summary>Hero parts that a maker has uploaded through the game (SocialManager.AddMesh), as the server offers them.</summary>
        internal static void UploadParts(GameServer.Server server, SocialManager sm, params (string uid, string name, MeshType type)[] parts)
        {
            foreach (var (uid, name, type) in parts)
            {
                var mesh = new DataModelMesh { uniqueID = uid, meshName = name, meshType = type,
                    vertices = new[] { new Vector3(0, 0, 0), new Vector3(1, 0, 0), new Vector3(0, 1, 0) }, triangles = new[] { 0, 1, 2 },
                    uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 1) } };
                sm.AddMesh(uid, name, "", 0, "", "", false, true, false, false, false, true, type, "", mesh.DoSerializeBase(), null, null, null, false,
                    sm.m_nUserID, false, false, HandleSocialEvents.Instance.gameObject);
            }
            // The server holds each part (the game may send AddMesh for meshes of its own as well).
            Assert.True(AccountsTests.RunUntil(() => { lock (server.Gateway) return parts.All(p => server.Gateway.File("meshes/" + p.uid + ".msh") != null); }));
        }

        [Fact]
        public void PartsOfTwoSlotsComeFromTheServerAndTheHeroWearsThem()
        {
            using (var server = new GameServer.Server().Start())
            {
                GamesTests.StartScenes(server);
                SocialManager sm = GamesTests.LogIn(server, "PartPicker");
                UploadParts(server, sm, ("hair-1", "Spiky", MeshType.Hair), ("hair-2", "Curly", MeshType.Hair), ("nose-1", "Button", MeshType.Nose));

                // The profile's hero button opens the hero editor; each slot asks the server for its parts.
                UserSettings.Instance.buttonHero.OnClick();
                HeroEditor editor = HeroEditor.Instance;
                Hero hero = ReferenceManagerSplash.Instance.editorHero;
                editor.SlotSelected("Hair");
                Assert.True(AccountsTests.RunUntil(() => editor.meshesBySlot[MeshType.Hair] != null && editor.meshesBySlot[MeshType.Hair].Count == 2));
                Assert.Contains("GetHeroSlotMeshes", server.Gateway.Received);
                editor.SelectPartFromHeroEditor(MeshType.Hair, "hair-2");
                Assert.True(AccountsTests.RunUntil(() => hero.hairTransform.GetComponentInChildren<HeroPart>() != null));
                Assert.Equal("hair-2", hero.hairTransform.GetComponentInChildren<HeroPart>().meshUid);

                editor.SlotSelected("Nose");
                Assert.True(AccountsTests.RunUntil(() => editor.meshesBySlot[MeshType.Nose] != null && editor.meshesBySlot[MeshType.Nose].Count == 1));
                editor.SelectPartFromHeroEditor(MeshType.Nose, "nose-1");
                Assert.True(AccountsTests.RunUntil(() => hero.noseTransform.GetComponentInChildren<HeroPart>() != null));
                Assert.Equal("nose-1", hero.noseTransform.GetComponentInChildren<HeroPart>().meshUid);
                Assert.Equal("hair-2", hero.hairTransform.GetComponentInChildren<HeroPart>().meshUid);
            }
        }
        [Fact]
        public void ASavedLookGoesToTheServerIsWornAgainFromTheLooksListAndDeletedThere()
        {
            using (var server = new GameServer.Server().Start())
            {
                // A new user's hero in the editor; the user makes an account while editing it.
                HeroEditor editor = OpenEditorAsNewUser(server);
                Assert.True(AccountsTests.RunUntil(() => ShapeManager.Instance.GetDesign() != null && ShapeManager.Instance.GetDesign().designType == EnuDesignType.Hero));
                GamesTests.LogIn(server, "LookSaver");
                editor.SlotSelected("Hair");
                editor.SetColourPreset(editor.presetColourButtons[2].gameObject);

                // The look panel's save, a name typed, then its next button.
                editor.SaveThisLookPressed();
                HeroLookSavePanelUI panel = editor.HeroLookSavePanelUI;
                panel.designNameInput.value = "Green day";
                Engine.Step();
                int Sent(string method) { lock (server.Gateway.Received) return server.Gateway.Received.Count(m => m == method); }
                int designs = Sent("SaveDesign");
                EventDelegate.Execute(panel.GetComponentsInChildren<UIButton>(true).First(b => b.name == "_nextBtn").onClick);
                Assert.True(AccountsTests.RunUntil(() => !editor.savingLook));
                Assert.True(AccountsTests.RunUntil(() => Sent("SaveDesign") > designs));
                DataModelMesh look = editor.meshesBySlot[MeshType.HeroLook][0];
                Assert.Equal("Green day", look.meshName);
                Assert.Equal(MeshType.HeroLook, look.meshType);

                // Another hair colour, then the look worn again brings its colour back.
                Hero hero = ReferenceManagerSplash.Instance.editorHero;
                editor.SlotSelected("Hair");
                editor.SetColourPreset(editor.presetColourButtons[5].gameObject);
                Assert.Equal(editor.hairColours[5], hero.hairColour);
                Assert.NotEqual(editor.hairColours[2], hero.hairColour);
                // The looks tab lists it; its row wears it again.
                editor.SlotSelected("Look");
                HeroPartButton Row() => editor.lookScroller.GetComponentsInChildren<HeroPartButton>().SingleOrDefault(r => r.GetPartId == look.uniqueID);
                Assert.True(AccountsTests.RunUntil(() => Row() != null));
                Row().SelectPart();
                Assert.True(AccountsTests.RunUntil(() => hero.hairColour == editor.hairColours[2]));

                // Its delete button, then yes in the popup, deletes it, on the server too.
                editor.ToggleDeleteOnHeroPartButtons();
                Assert.True(Row().deletePanel.activeSelf);
                Row().DeletePart();
                PopupManager.Instance.CurrentPopup.buttonLeft.gameObject.SendMessage("OnClick");
                Assert.True(AccountsTests.RunUntil(() => Sent("DeleteMeshAndAssociatedDesign") == 1 && Row() == null));
                Assert.DoesNotContain(look, editor.meshesBySlot[MeshType.HeroLook]);
            }
        }

        [Fact]
        public void AUsersHeroLoadsOnAnotherMachineAndTheProfilesHeroButtonOpensItInTheEditor()
        {
            using (var server = new GameServer.Server().Start())
            {
                string name = "Traveller" + System.Guid.NewGuid().ToString("N").Substring(0, 6), password = "hero-secret";
                GamesTests.NewUserWithHero(server, name, password);
                string hero = DesignManager.Instance.GetUserHero().globalUID;

                // The game started on another machine (a new data folder): the login screen's "log in" choice (which hides the
                // editor's hero, the world's) and the typed login load the hero from the server to its end, with no exception;
                // the profile's hero button opens the hero editor with it.
                Engine.Reset();
                EditorTests.NewDataRoot();
                Player.Program.Start(server.Address);
                var failures = new List<string>();
                Application.LogCallback log = (text, trace, type) => { if (type == LogType.Exception) lock (failures) failures.Add(text + trace); };
                Application.logMessageReceived += log;
                try
                {
                    DesignsTests.TypedLogIn(name, password, true);
                    Assert.True(AccountsTests.RunUntil(() => DesignManager.Instance.GetUserHero() != null && DesignManager.Instance.GetUserHero().heroData != null
                        && !UserSettings.Instance.loadingHero));
                }
                finally { Application.logMessageReceived -= log; }
                Assert.Empty(failures);
                // The hero editor's panel and the world's click marker stay hidden on the challenge screen, my designs and the
                // gallery; the hero editor's panel shows when the hero opens.
                foreach (var tab in new[] { HomeMenu.Instance.challengeTab, HomeMenu.Instance.myDesignsTab, HomeMenu.Instance.galleryTab })
                {
                    tab.OnClick();
                    Assert.True(tab.isSelected && !ReferenceManagerStart.Instance.heroPanel.activeInHierarchy && !IsoWorld.Instance.clickMarker.activeInHierarchy);
                }
                HeroPartsTests.OpenHeroFromTheProfile();
                Assert.Equal(hero, ShapeManager.Instance.GetDesign().globalUID);
                Assert.True(HeroEditor.Instance.heroPanel.activeInHierarchy && ReferenceManagerStart.Instance.heroPanel.activeInHierarchy);
            }
        }

        [Fact]
        public void AnAccountMadeElsewhereGetsItsDefaultHeroAtItsFirstLoginAndLandsInTheWorld()
        {
            using (var server = new GameServer.Server().Start())
            {
                // The account was made on another device, with no hero: the first typed login makes the default one and saves it,
                // as the login opens the challenge screen, and leaves the user in the world.
                Engine.Reset();
                EditorTests.NewDataRoot();
                Player.Program.Start(server.Address);
                server.Gateway.Handle(new Dictionary<string, string> { ["method"] = "CreateAccountWithUsername", ["username"] = "Elsewhere", ["password"] = "elsewhere-secret" });
                var failures = new List<string>();
                Application.LogCallback log = (text, trace, type) => { if (type == LogType.Exception) lock (failures) failures.Add(text + trace); };
                Application.logMessageReceived += log;
                try
                {
                    DesignsTests.TypedLogIn("Elsewhere", "elsewhere-secret");
                    Assert.True(AccountsTests.RunUntil(() => DesignManager.Instance.GetUserHero() != null && DesignManager.Instance.GetUserHero().isSynced && !UserSettings.Instance.loadingHero));
                    DesignInfo hero = DesignManager.Instance.GetUserHero();
                    // A ground click walks the hero there; the training lab's door opens its room.
                    Assert.True(HomeMenu.Instance.challengeTab.isSelected && IsoWorld.Instance.visible);
                    GamesTests.ClickWorld(new Vector3(3, 0, 2));
                    Assert.True(AccountsTests.RunUntil(() => Vector3.Distance(IsoWorld.Instance.hero.transform.position, new Vector3(3, 0, 2)) < 0.1f));
                    GamesTests.ClickDoor(DoorType.academy);
                    Assert.True(AccountsTests.RunUntil(() => ChallengeManager.Instance.challengeMap.activeSelf && !IsoWorld.Instance.visible));
                    // The me tab's hero button opens that default hero in the hero editor.
                    HomeMenu.Instance.meTab.OnClick();
                    HeroPartsTests.OpenHeroFromTheProfile();
                    Assert.Equal(hero, ShapeManager.Instance.GetDesign());
                }
                finally { Application.logMessageReceived -= log; }
                Assert.Empty(failures);
            }
        }

        [Fact]
        public void ASecondNewUserOfTheSessionOpensTheHeroEditorOnTheSkinTabAsTheFirstDid()
        {
            using (var server = new GameServer.Server().Start())
            {
                // The first new user's editor opens on the skin tab; the user goes the whole route and logs out.
                GamesTests.NewUserWithHero(server);
                HeroEditor editor = HeroEditor.Instance;
                Assert.Equal(MeshType.Skin, editor.selectedSlot);
                var login = LoginManager.Instance;
                var failures = new List<string>();
                Application.LogCallback log = (text, trace, type) => { if (type == LogType.Exception || type == LogType.Error) lock (failures) failures.Add(text); };
                Application.logMessageReceived += log;
                try
                {
                    login.LogOut();
                    Assert.True(PlayerTests.Steps(() => !SocialManager.Instance.m_bIsLoggedIn && login.inLoginProcess && login.loginOrNewPanel.activeSelf));

                    // The second opens it from the login screen on the same tab, and the editor's opening ends: the
                    // start's timeout (5 s) passes with no report of a broken start.
                    login.StartMakeHeroButtonPressed();
                    Assert.True(PlayerTests.Steps(() => ShapeManager.Instance.isEditorEnabled && ShapeManager.Instance.GetDesign().designType == EnuDesignType.Hero && editor.heroPanel.activeInHierarchy));
                    PlayerTests.Steps(() => false, 200);
                }
                finally { Application.logMessageReceived -= log; }
                Assert.Empty(failures);
                Assert.Equal(MeshType.Skin, editor.selectedSlot);
                Assert.True(editor.skinPanel.activeSelf);
                Assert.True(login.EditingTempHero);
                lock (server.Gateway.Received) Assert.DoesNotContain("EmailUserQuestion", server.Gateway.Received);
            }
        }
    }
}
