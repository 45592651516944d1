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
            UserSettings.Instance.OnShowHeroClicked();
            Assert.True(AccountsTests.RunUntil(() => ShapeManager.Instance.isEditorEnabled && ShapeManager.Instance.GetDesign().designType == EnuDesignType.Hero));
            return HeroEditor.Instance;
        }

        /// <summary>The nose tab's make button opens the shape editor on a new nose: a cube, then save with a name and a price.</summary>
        internal static DataModelMesh MakeNose(HeroEditor editor, string name, int price)
        {
            editor.SlotSelected("Nose");
            editor.MakeButtonPressed();
            Assert.True(AccountsTests.RunUntil(() => ShapeManager.Instance.isEditorEnabled && ShapeManager.Instance.GetDesign().designType == EnuDesignType.HeroNose));
            ShapeManager.Instance.AddAndSelectShape(new Vector3(0, 0, 0), "cube");
            editor.SavePartPressed();
            Assert.True(editor.meshTitlePanel.activeSelf);
            editor.meshTitleInput.value = name;
            for (int i = 0; i < price; i++) editor.PlusPriceButtonPressed();
            editor.CompleteNewPart();
            Hero hero = ReferenceManagerSplash.Instance.editorHero;
            Assert.True(AccountsTests.RunUntil(() => editor.meshesBySlot[MeshType.Nose].Any(m => m.meshName == name)
                && hero.noseTransform.GetComponentInChildren<HeroPart>() != null && !editor.inPartSubedit));
            return editor.meshesBySlot[MeshType.Nose].First(m => m.meshName == name);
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
        public void PartMadeInTheEditorIsWornWithItsPriceThenDeleted()
        {
            using (var server = new GameServer.Server().Start())
            {
                GamesTests.NewUserWithHero(server, "PartMaker");
                HeroEditor editor = OpenHeroFromTheProfile();
                Hero hero = ReferenceManagerSplash.Instance.editorHero;
                DataModelMesh part = MakeNose(editor, "Button nose", 2);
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
                if (dm.buttonMyDesigns.isSelected) dm.buttonMyDesigns.OnClick();
                dm.ChangeGallery(dm.buttonGallery);
                var tiles = dm.wrapContent.transform.Cast<Transform>().Select(t => t.GetComponent<BrowserItemClick>()).ToArray();
                Assert.True(AccountsTests.RunUntil(() => tiles.Any(t => t.designInfo != null && t.designInfo.globalUID == look.globalUID)));
                tiles.First(t => t.designInfo != null && t.designInfo.globalUID == look.globalUID).gameObject.SendMessage("OnClick");
                SelectedGalleryItem.Instance.OpenDesign();
                Assert.True(AccountsTests.RunUntil(() => ShapeManager.Instance.isEditorEnabled && ShapeManager.Instance.GetDesign().designType == EnuDesignType.HeroLook
                    && dm.buyDesignControls.activeSelf));
                dm.PurchaseActiveDesign();
                Assert.True(AccountsTests.RunUntil(() => dm.wearItNowButton.activeSelf && !dm.wearItNowLoadingIndicator.activeSelf));
                DesignInfo bought = DesignManager.Instance.ownedDesigns.Values.Single(d => d.designType == EnuDesignType.HeroLook);
                Assert.Equal(look.globalUID, bought.parentUID);
                HeroEditor.Instance.WearItNowButtonClicked();
                Assert.Equal(copy, DesignManager.Instance.GetUserHero().heroData.parts.Single().meshUID);
            }
        }
    }
}
