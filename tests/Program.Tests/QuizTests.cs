using System.Collections.Generic;
using System.Linq;
using DataModel;
using GameKitScript;
using UnityEngine;
using Xunit;

namespace Program.Tests
{
    /// <summary>
    /// The quiz of a quiz challenge, shown by its game kit game's script (Show Quiz Question): its questions come
    /// from the server, each answer is sent there and scored. (The quiz host, an avatar item of the game's
    /// design, comes with the design loaded in the editor: the next question waits on that, QuizDisplay.cs:358.)
    /// </summary>
    public class QuizTests
    {
        static int Count(GameServer.Server server, string method)
        {
            lock (server.Gateway.Received) return server.Gateway.Received.Count(m => m == method);
        }

        // Picks an answer; the host's reply comes back from the server.
        static void Answer(QuizDisplay quiz, string text, string reply)
        {
            Assert.True(AccountsTests.RunUntil(() => quiz.GetStage() == QuizDisplay.Stage.WaitingForAnswer));
            quiz.answerTable.GetComponentsInChildren<QuizAnswerUIUnit>(true).Single(u => u.answerButton.label.text == text).OnClick();
            Assert.True(AccountsTests.RunUntil(() => quiz.feedbackLabel.text == reply));
        }

        [Fact]
        public void QuizChallengeShowsTheServersQuestionAndScoresTheAnswer()
        {
            using (var server = new GameServer.Server().Start())
            {
                GamesTests.StartScenes(server);
                GamesTests.LogIn(server, "QuizTaker");
                ChallengeManager cm = ChallengeManager.Instance;
                cm.EnterDailyChallenges();
                Assert.True(AccountsTests.RunUntil(() => cm.locationsFetchedThisSession[(int)ChallengeManager.ChallengeLocation.dailyChallenges]));
                // Starting the quiz challenge opens the game kit.
                cm.challengeObjects.First(o => o.challenge != null && o.challenge.title == "Shapes quiz").startButton.OnClick();
                Assert.Equal(Challenge.ChallengeType.quiz, cm.activeChallenge.challengeType);
                Assert.Same(GameMaker.Instance.games[1], GameMaker.Instance.activeGame);

                // The game's host runs its script when the game loads: it shows the quiz.
                var host = new GameObject("Host").AddComponent<Script>();
                host.Deserialise(new List<DataModelGameKitAtom>
                {
                    new DataModelGameKitAtom { type = DataModelGameKitDataType.Event, str = Script.OnLoad.name },
                    new DataModelGameKitAtom { type = DataModelGameKitDataType.Command, str = Script.CommandShowQuizQuestion.name },
                    new DataModelGameKitAtom { type = DataModelGameKitDataType.Int, i = 1 },
                });
                host.TriggerEvent(Script.OnLoad);
                QuizDisplay quiz = GameMaker.GetGameKit().GetCurrentQuizUI(false);
                Assert.True(quiz.titleRootPanel.activeSelf);
                Assert.True(AccountsTests.RunUntil(() => Count(server, "GetQuizData") == 1));
                quiz.TitleNextButtonPressed();
                Assert.True(AccountsTests.RunUntil(() => quiz.questionLabel.text == "Which shape has six square faces?"));

                // A right answer, checked by the server, scores the question.
                Answer(quiz, "A cube", "Yes: six square faces");
                Assert.Equal(1, quiz.currentQuestionScore);
                Assert.Equal(1, Count(server, "SubmitQuizAnswer"));
            }
        }
    }
}
