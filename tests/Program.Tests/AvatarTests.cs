using System;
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
                Engine.Reset();
                Application.dataRoot = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "avatar-" + Guid.NewGuid().ToString("N"));
                Player.Program.Start(server.Address);
                Assert.True(AccountsTests.RunUntil(() => LoginManager.Instance.inLoginProcess && ReferenceManagerStart.Instance != null));
                GamesTests.LogIn(server, "Avatarist");
                Assert.True(AccountsTests.RunUntil(() => !ReferenceManagerSplash.Instance.loginScreenCamera.gameObject.activeSelf));

                // A new avatar, as the module gallery's avatar entry starts it (UniflowGallery.SelectedThumbnailClicked).
                DesignManager.Instance.currentModule = EnuDesignType.Avatar;
                DesignManager.Instance.StartGoToEditor("Create", null, false);
                GameObject bodyTypes = ReferenceManagerStart.Instance.avatarGenderPanel;
                Assert.True(AccountsTests.RunUntil(() => bodyTypes.activeSelf && ShapeManager.Instance.GetDesign() != null
                    && ShapeManager.Instance.GetDesign().designType == EnuDesignType.Avatar));

                // The girl's button loads her asset scene and builds her from her prefab.
                Controller designer = Controller.Instance;
                designer.UIButtonPress(bodyTypes.transform.Find("ButtonGirl").gameObject);
                Assert.True(AccountsTests.RunUntil(() => designer.GetAvatar() != null && designer.umaData != null && designer.cust.umaData == designer.umaData));
                Assert.False(bodyTypes.activeSelf);
                Assert.Equal("HumanFemale", designer.umaData.umaRecipe.raceName);
                // Two of the body sliders moved.
                GameObject overview = ReferenceManagerStart.Instance.sliderParentObjects[0];
                overview.transform.Find("height").GetComponent<UISlider>().value = 0.8f;
                overview.transform.Find("weight").GetComponent<UISlider>().value = 0.3f;
                Assert.Equal(0.8f, designer.cust.values["height"]);
                Assert.Equal(0.3f, designer.cust.values["weight"]);

                // An animation played from its button.
                designer.UIButtonPress(ReferenceManagerStart.Instance.avatarAnimationsPanel.transform.Find("AvatarAnimations/Wave").gameObject);
                Assert.Equal("Wave", designer.avatarAnimation.playingAnimationName);

                string recipe = designer.GetAvatarRecipe();
                Assert.StartsWith("Wave|", recipe);
                Assert.Contains("HumanFemale", recipe);

                // Leaving the designer drops the avatar; the saved recipe builds the same one again.
                designer.SetActive(false);
                Assert.Null(designer.GetAvatar());
                designer.LoadAvatar(recipe);
                Assert.True(AccountsTests.RunUntil(() => designer.GetAvatar() != null && designer.umaData != null && designer.umaData == designer.GetAvatar().GetComponent<UMA.UMAData>()));
                Assert.Equal("HumanFemale", designer.umaData.umaRecipe.raceName);
                Assert.True(AccountsTests.RunUntil(() => designer.cust.umaData == designer.umaData));
                Assert.Equal(0.8f, designer.cust.values["height"]);
                Assert.Equal(0.3f, designer.cust.values["weight"]);
                Assert.Equal(0.8f, overview.transform.Find("height").GetComponent<UISlider>().value);
                Assert.Equal(recipe, designer.GetAvatarRecipe());

                // Another new avatar takes the other body type.
                designer.SetActive(false);
                DesignManager.Instance.StartGoToEditor("Create", null, false);
                Assert.True(AccountsTests.RunUntil(() => bodyTypes.activeSelf && designer.GetAvatar() == null));
                designer.UIButtonPress(bodyTypes.transform.Find("ButtonBoy").gameObject);
                Assert.True(AccountsTests.RunUntil(() => designer.GetAvatar() != null && designer.umaData != null && designer.umaData == designer.GetAvatar().GetComponent<UMA.UMAData>()));
                Assert.Equal("HumanMale", designer.umaData.umaRecipe.raceName);
            }
        }
    }
}
