using System.Linq;
using DataModel;
using UnityEngine;
using Xunit;

namespace Program.Tests
{
    public class HeroPartsTests
    {
        /// <summary>A new user makes a hero, takes a name, skips the password and is welcomed (the game's new-user flow).</summary>
        internal static void NewUserWithAHero(GameServer.Server server, string name)
        {
            HeroTests.OpenEditorAsNewUser(server);
            LoginManager login = LoginManager.Instance;
            Assert.True(AccountsTests.RunUntil(() => ShapeManager.Instance.isEditorEnabled && ShapeManager.Instance.GetDesign().designType == EnuDesignType.Hero));
            HeroEditor.Instance.FinishButtonPressed();
            Assert.True(AccountsTests.RunUntil(() => login.usernamePanel.activeSelf));
            login.newUsernameInput[login.visibleIdx].value = name;
            login.SubmitNewUsername();
            Assert.True(AccountsTests.RunUntil(() => ChallengeManager.CheckpointActive && ChallengeManager.Instance.checkpointDoYouUse.activeSelf));
            ChallengeManager.Instance.ChoosePasswordButtonPressed();
            ChallengeManager.Instance.SkipPasswordPressed();
            ChallengeManager.Instance.ConfirmSkipPassword();
            Assert.True(AccountsTests.RunUntil(() => login.welcomeUserPanel.activeSelf && login.welcomeUserNextButton[login.visibleIdx].gameObject.activeSelf));
            login.WelcomeNextButtonPressed();
            Assert.True(AccountsTests.RunUntil(() => SocialManager.Instance.m_bIsLoggedIn && !login.inLoginProcess && DesignManager.Instance.GetUserHero() != null));
        }

        [Fact]
        public void PartMadeInTheEditorIsWornWithItsPriceThenDeleted()
        {
            using (var server = new GameServer.Server().Start())
            {
                // A new user's hero, opened again from the profile's hero button.
                NewUserWithAHero(server, "PartMaker");
                UserSettings.Instance.OnShowHeroClicked();
                HeroEditor editor = HeroEditor.Instance;
                Hero hero = ReferenceManagerSplash.Instance.editorHero;
                Assert.True(AccountsTests.RunUntil(() => ShapeManager.Instance.isEditorEnabled && ShapeManager.Instance.GetDesign().designType == EnuDesignType.Hero));

                // The nose tab's make button opens the shape editor on a new nose; a cube, then save with a name and a price of 2.
                editor.SlotSelected("Nose");
                editor.MakeButtonPressed();
                Assert.True(AccountsTests.RunUntil(() => ShapeManager.Instance.isEditorEnabled && ShapeManager.Instance.GetDesign().designType == EnuDesignType.HeroNose));
                ShapeManager.Instance.AddAndSelectShape(new Vector3(0, 0, 0), "cube");
                editor.SavePartPressed();
                Assert.True(editor.meshTitlePanel.activeSelf);
                editor.meshTitleInput.value = "Button nose";
                editor.PlusPriceButtonPressed();
                editor.PlusPriceButtonPressed();
                editor.CompleteNewPart();
                Assert.True(AccountsTests.RunUntil(() => editor.meshesBySlot[MeshType.Nose].Any(m => m.meshName == "Button nose")
                    && hero.noseTransform.GetComponentInChildren<HeroPart>() != null));
                DataModelMesh part = editor.meshesBySlot[MeshType.Nose].First(m => m.meshName == "Button nose");
                Assert.Equal(2, part.cost);
                Assert.Equal(part.uniqueID, hero.noseTransform.GetComponentInChildren<HeroPart>().meshUid);
                DesignInfo design = DesignManager.Instance.GetDesign(part.designUid);
                Assert.Equal(EnuDesignType.HeroNose, design.designType);
                Assert.True(AccountsTests.RunUntil(() => design.isSynced));

                // The delete button shows on the user's own part; yes in the popup deletes it on the server too.
                editor.ToggleDeleteOnHeroPartButtons();
                HeroPartButton row = editor.partScroller.GetComponentsInChildren<HeroPartButton>().Single(r => r.GetPartId == part.uniqueID);
                Assert.True(row.deletePanel.activeSelf);
                row.DeletePart();
                PopupManager.Instance.CurrentPopup.buttonLeft.gameObject.SendMessage("OnClick");
                Assert.True(AccountsTests.RunUntil(() => MeshManager.Instance.GetMeshData(part.uniqueID) == null && !DesignManager.Instance.ownedDesigns.ContainsKey(design.globalUID)));
                Assert.DoesNotContain(part, editor.meshesBySlot[MeshType.Nose]);
                Assert.Null(hero.noseTransform.GetComponentInChildren<HeroPart>());
            }
        }
    }
}
