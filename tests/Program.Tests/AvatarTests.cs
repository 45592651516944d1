using System;
using System.Linq;
using DataModel;
using UnityEngine;
using Xunit;

namespace Program.Tests
{
    /// <summary>The avatar designer from the Player's start: its body type asset scenes and avatar prefabs come from the Player.</summary>
    public class AvatarTests
    {
        [Fact]
        public void PickedBodyTypeIsSavedAsARecipeAndLoadsBackTheSame()
        {
            using (var server = new GameServer.Server().Start())
            {
                GameObject bodyTypes = NewAvatar(server, "Avatarist");

                // The girl's button loads her asset scene and builds her from her prefab.
                Controller designer = Controller.Instance;
                bodyTypes.transform.Find("ButtonGirl").GetComponent<UIButtonSelectable>().OnClick();
                Assert.True(AccountsTests.RunUntil(() => designer.GetAvatar() != null && designer.umaData != null && designer.cust.umaData == designer.umaData));
                Assert.False(bodyTypes.activeSelf);
                Assert.Equal("HumanFemale", designer.umaData.umaRecipe.raceName);
                // Two of the body sliders moved, and nothing else: back leaves the designer, and the avatar is saved with them.
                int saves = server.Gateway.Received.Count(m => m == "SaveDesign");
                GameObject overview = ReferenceManagerStart.Instance.sliderParentObjects[0];
                overview.transform.Find("height").GetComponent<UISlider>().value = 0.8f;
                overview.transform.Find("weight").GetComponent<UISlider>().value = 0.3f;
                Assert.Equal(0.8f, designer.cust.values["height"]);
                Assert.Equal(0.3f, designer.cust.values["weight"]);
                string uid = ShapeManager.Instance.GetDesign().globalUID, recipe = designer.GetAvatarRecipe();
                Assert.StartsWith("Idle|", recipe);
                Assert.Contains("HumanFemale", recipe);
                Assert.Equal(recipe, LeftByBack(server, uid, saves));
                Assert.Null(designer.GetAvatar());

                // Opened again from My designs, the saved recipe builds the same avatar, its sliders showing its body.
                var dm = DesignManager.Instance;
                dm.ChangeGallery(dm.buttonMyDesigns);
                GalleryTests.ClickTile(uid);
                SelectedGalleryItem.Instance.OpenDesign();
                Assert.True(AccountsTests.RunUntil(() => designer.GetAvatar() != null && designer.umaData != null && designer.umaData == designer.GetAvatar().GetComponent<UMA.UMAData>()));
                Assert.Equal("HumanFemale", designer.umaData.umaRecipe.raceName);
                Assert.True(AccountsTests.RunUntil(() => designer.cust.umaData == designer.umaData));
                Assert.Equal(0.8f, designer.cust.values["height"]);
                Assert.Equal(0.3f, designer.cust.values["weight"]);
                Assert.Equal(0.8f, overview.transform.Find("height").GetComponent<UISlider>().value);
                Assert.Equal(recipe, designer.GetAvatarRecipe());

                // A slider moved on the saved avatar alone is saved on leaving too.
                saves = server.Gateway.Received.Count(m => m == "SaveDesign");
                overview.transform.Find("height").GetComponent<UISlider>().value = 0.6f;
                Assert.NotEqual(recipe, recipe = designer.GetAvatarRecipe());
                Assert.Equal(recipe, LeftByBack(server, uid, saves));

                // Another new avatar takes the other body type.
                DesignManager.Instance.StartGoToEditor("Create", null, false, EnuDesignType.Avatar);
                Assert.True(AccountsTests.RunUntil(() => bodyTypes.activeSelf && designer.GetAvatar() == null));
                bodyTypes.transform.Find("ButtonBoy").GetComponent<UIButtonSelectable>().OnClick();
                Assert.True(AccountsTests.RunUntil(() => designer.GetAvatar() != null && designer.umaData != null && designer.umaData == designer.GetAvatar().GetComponent<UMA.UMAData>()));
                Assert.Equal("HumanMale", designer.umaData.umaRecipe.raceName);
                // An animation played from its button goes into the recipe.
                ReferenceManagerStart.Instance.avatarAnimationsPanel.transform.Find("AvatarAnimations/Wave").GetComponent<UIButtonSelectable>().OnClick();
                Assert.Equal("Wave", designer.avatarAnimation.playingAnimationName);
                Assert.StartsWith("Wave|", designer.GetAvatarRecipe());
            }
        }

        // Escape, the designer's back key (once the checkpoint's password input has gone with its panel), then the avatar's recipe
        // as the server holds it, once the design is saved (by leaving, or by the autosave if it came first) since there were that many saves.
        static string LeftByBack(GameServer.Server server, string uid, int saves)
        {
            EditorTests.Press(KeyCode.Escape);
            Assert.True(AccountsTests.RunUntil(() => !ShapeManager.Instance.isEditorEnabled && server.Gateway.Received.Count(m => m == "SaveDesign") > saves));
            string reply = server.Gateway.Handle(new System.Collections.Generic.Dictionary<string, string> { ["method"] = "GetDesignData",
                ["user_id"] = SocialManager.Instance.m_nUserID.ToString(), ["password"] = SocialManager.Instance.m_sSessionToken, ["DesignUID"] = uid });
            return System.Text.Json.JsonDocument.Parse(reply).RootElement.GetProperty("OtherData").GetString();
        }

        // A new user who typed a password at the checkpoint, then a new avatar, as the module gallery's avatar entry starts it
        // (UniflowGallery.SelectedThumbnailClicked): its body type panel.
        static GameObject NewAvatar(GameServer.Server server, string user)
        {
            GamesTests.NewUserWithHero(server, user, "avatar-secret");
            // The gallery tab leaves the world that the login shows for the home screen.
            HomeMenu.Instance.galleryTab.OnClick();
            DesignManager.Instance.currentModule = EnuDesignType.Avatar;
            DesignManager.Instance.StartGoToEditor("Create", null, false);
            GameObject bodyTypes = ReferenceManagerStart.Instance.avatarGenderPanel;
            Assert.True(AccountsTests.RunUntil(() => bodyTypes.activeSelf && ShapeManager.Instance.GetDesign() != null
                && ShapeManager.Instance.GetDesign().designType == EnuDesignType.Avatar));
            return bodyTypes;
        }

        [Fact]
        public void BoneClickedInBonesModeAndItsHandleDraggedPosesTheAvatarAndTheDesignKeepsThePose()
        {
            using (var server = new GameServer.Server().Start())
            {
                NewAvatar(server, "Poser");
                Controller designer = Controller.Instance;
                ReferenceManagerStart.Instance.avatarGenderPanel.transform.Find("ButtonBoy").GetComponent<UIButtonSelectable>().OnClick();
                Assert.True(AccountsTests.RunUntil(() => designer.GetAvatar() != null && !designer.loading && GameObject.Find("Head") != null));
                // The camera has come to its overview of the avatar.
                Assert.True(AccountsTests.RunUntil(() => ReferenceManagerSplash.Instance.editorShapesCamera.GetComponents<TweenTransform>().All(t => !t.enabled)));

                // The bones button stops the animation and shows a target on each bone that turns; a click on the head's picks it.
                ReferenceManagerStart.Instance.avatarModePanel.transform.Find("ButtonBones").GetComponent<UIButtonSelectable>().OnClick();
                Assert.False(designer.umaData.animator.enabled);
                Engine.Step(0.02f);
                GameObject head = GameObject.Find("Head");
                Quaternion before = head.transform.rotation;
                Click(head.transform.position, head.transform.position);
                Assert.Same(head, designer.characterPoser.CurrentBone);

                // Its handle dragged turns the head about that axis; the design holds the pose for saving.
                Transform handle = head.transform.GetComponentsInChildren<Transform>().First(t => t.name == "rotate_x");
                Vector3 to = handle.position - ReferenceManagerSplash.Instance.editorShapesCamera.transform.up * 8;
                Click(handle.position, to);
                Assert.True(designer.characterPoser.isPosed);
                Assert.True(Quaternion.Angle(before, head.transform.rotation) > 1);
                DataModelCharacter pose = ShapeManager.Instance.GetDesign().characterBoneData;
                Vector3 euler = head.transform.localEulerAngles;
                Assert.Contains(pose.boneRotations, r => r.x == euler.x && r.y == euler.y && r.z == euler.z);

                // Saved, the designer left, then opened again from the design list (as DesignsTests does), the new avatar stands in that pose.
                ShapeManager editor = ShapeManager.Instance;
                string uid = editor.GetDesign().globalUID;
                int saves = server.Gateway.Received.Count(m => m == "SaveDesign");
                editor.SaveCanvas(false);
                Assert.True(AccountsTests.RunUntil(() => server.Gateway.Received.Count(m => m == "SaveDesign") > saves));
                DesignManager list = DesignManager.Instance;
                designer.SetActive(false); // as leaving the editor does
                Assert.True(AccountsTests.RunUntil(() => designer.GetAvatar() == null && GameObject.Find("Head") == null));
                list.StartCoroutine(list.LoadLocalDesigns());
                Assert.True(AccountsTests.RunUntil(() => !MakerAssets.Instance.isLoadingLocalDesigns && list.localDesignList.Any(d => d.globalUID == uid)));
                editor.LoadDesign(list.localDesignList.Single(d => d.globalUID == uid), list.gameObject, null, EnuDesignType.Avatar, false, true);
                Assert.True(AccountsTests.RunUntil(() => GameObject.Find("Head") != null && Quaternion.Angle(Quaternion.Euler(euler), GameObject.Find("Head").transform.localRotation) < 0.1f));
                Assert.False(designer.umaData.animator.enabled);
            }
        }

        // A left press at one point of the scene, as the editor camera sees it, dragged to another and let go.
        static void Click(Vector3 from, Vector3 to)
        {
            Camera camera = ReferenceManagerSplash.Instance.editorShapesCamera;
            Input.mousePosition = camera.WorldToScreenPoint(from);
            Input.SetMouseButton(0, true);
            Engine.Step(0.02f);
            for (int i = 1; i <= 5 && from != to; i++)
            {
                Input.mousePosition = camera.WorldToScreenPoint(Vector3.Lerp(from, to, i / 5f));
                Engine.Step(0.02f);
            }
            Input.SetMouseButton(0, false);
            // A pause after it, so that the next press makes no double click.
            for (int i = 0; i < 30; i++) Engine.Step(0.02f);
        }
    }
}
