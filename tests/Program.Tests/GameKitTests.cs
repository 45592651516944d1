using System.Collections.Generic;
using System.Linq;
using DataModel;
using GameKitScript;
using UnityEngine;
using Xunit;

namespace Program.Tests
{
    public class GameKitTests
    {
        /// <summary>
        /// A game kit with its commands, as the scene sets it up, made the active game.
        /// </summary>
        private static GameKit MakeActiveGameKit()
        {
            var makerGo = new GameObject("GameMaker");
            makerGo.SetActive(false);
            var gameMaker = makerGo.AddComponent<GameMaker>();
            gameMaker.clickMarker = new GameObject("ClickMarker", typeof(Animator));
            makerGo.SetActive(true);

            var kitGo = new GameObject("GameKit");
            kitGo.SetActive(false);
            var kit = kitGo.AddComponent<GameKit>();
            kit.itemButtonParent = new GameObject("ItemButtons").transform;
            kit.avatar = new GameObject("Avatar");
            kit.commandDictionary = new CommandDictionary
            {
                { Script.CommandAddPoints.name, ScriptableObject.CreateInstance<AddScore>() },
                { Script.CommandHide.name, ScriptableObject.CreateInstance<CommandHide>() },
            };
            kitGo.SetActive(true);
            gameMaker.activeGame = kit;
            return kit;
        }

        [Fact]
        public void ScriptSavedOnAnItemRunsItsCommandsWhenTouched()
        {
            Engine.Reset();
            GameKit kit = MakeActiveGameKit();

            // The item's saved script: when touched, add 5 points and hide the item.
            var saved = new List<DataModelGameKitAtom>
            {
                new DataModelGameKitAtom { type = DataModelGameKitDataType.Event, str = Script.OnTouch.name },
                new DataModelGameKitAtom { type = DataModelGameKitDataType.Command, str = Script.CommandAddPoints.name },
                new DataModelGameKitAtom { type = DataModelGameKitDataType.Int, i = 5 },
                new DataModelGameKitAtom { type = DataModelGameKitDataType.Command, str = Script.CommandHide.name },
            };

            var itemGo = new GameObject("DESIGN_BUTTON");
            var model = new GameObject("model");
            model.transform.parent = itemGo.transform;
            var script = itemGo.AddComponent<Script>();
            script.Deserialise(saved);
            script.itemObject = new ItemObject(itemGo, new PicaVoxel.PicaVoxelPoint[0], ItemType.DESIGN_BUTTON);

            Assert.True(script.RespondsToEvent(Script.OnTouch));
            Assert.False(script.RespondsToEvent(Script.OnLoad));

            script.TriggerEvent(Script.OnLoad);
            Assert.Equal(0, kit.GameScore);
            Assert.True(model.activeSelf);

            script.TriggerEvent(Script.OnTouch);
            Assert.Equal(5, kit.GameScore);
            Assert.False(model.activeSelf);

            // Saving the script again gives back what it was loaded from.
            List<DataModelGameKitAtom> resaved = script.Serialise();
            Assert.Equal(saved.Count, resaved.Count);
            Assert.Equal(DataModelGameKitDataType.Int, resaved[2].type);
            Assert.Equal(5, resaved[2].i);
        }

        [Fact]
        public void CommandWithAParameterOfTheWrongTypeDoesNotRun()
        {
            Engine.Reset();
            GameKit kit = MakeActiveGameKit();

            var saved = new List<DataModelGameKitAtom>
            {
                new DataModelGameKitAtom { type = DataModelGameKitDataType.Event, str = Script.OnTouch.name },
                new DataModelGameKitAtom { type = DataModelGameKitDataType.Command, str = Script.CommandAddPoints.name },
                new DataModelGameKitAtom { type = DataModelGameKitDataType.String, str = "5" },
            };
            var itemGo = new GameObject("DESIGN_BUTTON");
            var script = itemGo.AddComponent<Script>();
            script.Deserialise(saved);

            script.TriggerEvent(Script.OnTouch);
            Assert.Equal(0, kit.GameScore);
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
    }
}
