using System.Collections.Generic;
using System.Linq;
using DataModel;
using GameKitScript;
using UnityEngine;
using Xunit;

namespace Program.Tests
{
    /// <summary>
    /// The quiz of a quiz challenge, shown by its game kit game's script (Show Quiz Question, on the game's avatar
    /// item): its questions come from the server, each answer is sent there and scored.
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
                GamesTests.NewUserWithHero(server, "QuizTaker");
                ChallengeManager cm = ChallengeManager.Instance;
                cm.EnterDailyChallenges();
                Assert.True(AccountsTests.RunUntil(() => cm.locationsFetchedThisSession[(int)ChallengeManager.ChallengeLocation.dailyChallenges]));
                // Starting the quiz challenge opens the game kit (its avatar's orbit camera logs no exception on the way).
                var failures = new List<string>();
                Application.LogCallback log = (text, trace, type) => { if (type == LogType.Exception && text.Contains("CameraOrbit")) lock (failures) failures.Add(text); };
                Application.logMessageReceived += log;
                cm.challengeObjects.First(o => o.challenge != null && o.challenge.title == "Shapes quiz").startButton.OnClick();
                Assert.Equal(Challenge.ChallengeType.quiz, cm.activeChallenge.challengeType);
                Assert.Same(GameMaker.Instance.games[1], GameMaker.Instance.activeGame);

                // The quiz challenge's game (a design shipped with the game) plays at once: its host, an avatar item,
                // runs its script as the game loads, which shows the quiz.
                Assert.True(AccountsTests.RunUntil(() => GameMaker.GetGameKit().GetCurrentQuizUI(false) != null));
                QuizDisplay quiz = GameMaker.GetGameKit().GetCurrentQuizUI(false);
                Assert.True(quiz.titleRootPanel.activeSelf);
                Assert.True(AccountsTests.RunUntil(() => Count(server, "GetQuizData") == 1));
                quiz.TitleNextButtonPressed();
                Assert.True(AccountsTests.RunUntil(() => quiz.questionLabel.text == "Which shape has six square faces?"));

                // A right answer, checked by the server, scores the question.
                Answer(quiz, "A cube", "Yes: six square faces");
                Assert.Equal(1, quiz.currentQuestionScore);
                Assert.Equal(1, Count(server, "SubmitQuizAnswer"));

                // The host answers (with the quiz game's avatar) and the next question follows; a wrong answer scores nothing.
                Assert.True(AccountsTests.RunUntil(() => quiz.GetStage() == QuizDisplay.Stage.HostResponse));
                quiz.OnNextClicked();
                Assert.True(AccountsTests.RunUntil(() => quiz.questionLabel.text == "How many sides has a square?"));
                Answer(quiz, "Three", "No: that is a triangle");
                Assert.Equal(0, quiz.currentQuestionScore);
                Assert.Equal(2, Count(server, "SubmitQuizAnswer"));
                // The last question answered ends the quiz: the right answer's tokens are won, and reach the server.
                Assert.True(AccountsTests.RunUntil(() => quiz.GetStage() == QuizDisplay.Stage.HostResponse));
                quiz.OnNextClicked();
                Assert.True(AccountsTests.RunUntil(() => quiz.GetStage() == QuizDisplay.Stage.GameOver));
                Assert.True(AccountsTests.RunUntil(() => server.Gateway.TokensOf("QuizTaker") == 5));
                Assert.Equal(5, SocialManager.Instance.tokens);
                // The wrong answer's tokens have shattered and gone.
                Assert.True(AccountsTests.RunUntil(() => quiz.dropTokenParent.childCount == 0));
                Application.logMessageReceived -= log;
                Assert.Empty(failures);
            }
        }

        // A new user's quiz challenge started from the daily challenges: its quiz, once shown.
        static QuizDisplay StartQuiz(string user, GameServer.Server server, bool serverDown)
        {
            GamesTests.NewUserWithHero(server, user);
            ChallengeManager cm = ChallengeManager.Instance;
            cm.EnterDailyChallenges();
            Assert.True(AccountsTests.RunUntil(() => cm.locationsFetchedThisSession[(int)ChallengeManager.ChallengeLocation.dailyChallenges]));
            if (serverDown) server.Dispose();
            cm.challengeObjects.First(o => o.challenge != null && o.challenge.title == "Shapes quiz").startButton.OnClick();
            Assert.True(AccountsTests.RunUntil(() => GameMaker.GetGameKit().GetCurrentQuizUI(false) != null));
            return GameMaker.GetGameKit().GetCurrentQuizUI(false);
        }

        [Fact]
        public void QuizFailingToReachTheServerTellsWhyAndLetsThePlayerOn()
        {
            // The connection drops as an answer is sent: the failure is told, and the same question is asked again.
            using (var server = new GameServer.Server().Start())
            {
                QuizDisplay quiz = StartQuiz("QuizCutOff", server, false);
                Assert.True(AccountsTests.RunUntil(() => Count(server, "GetQuizData") == 1));
                quiz.TitleNextButtonPressed();
                Assert.True(AccountsTests.RunUntil(() => quiz.questionLabel.text == "Which shape has six square faces?"));
                server.Dispose();
                Assert.True(AccountsTests.RunUntil(() => quiz.GetStage() == QuizDisplay.Stage.WaitingForAnswer));
                quiz.answerTable.GetComponentsInChildren<QuizAnswerUIUnit>(true).Single(u => u.answerButton.label.text == "A cube").OnClick();
                Assert.Equal(QuizDisplay.Stage.JustAnswered, quiz.GetStage());
                Assert.True(AccountsTests.RunUntil(() => quiz.GetStage() == QuizDisplay.Stage.WaitingForAnswer));
                Assert.Equal("PopupTitle17", GameObject.Find("PopupInfo").GetComponent<SimplePopup>().titleLabel.text);
                Assert.True(quiz.questionBox.activeSelf);
                Assert.All(quiz.answerTable.GetComponentsInChildren<QuizAnswerUIUnit>(true), u => Assert.True(u.scaleTransform.gameObject.activeSelf));
                Assert.Equal(-1, quiz.currentQuestionScore);
            }
            // Down before the quiz loads: its title tells why, and its button leaves the quiz.
            using (var server = new GameServer.Server().Start())
            {
                QuizDisplay quiz = StartQuiz("QuizNoLoad", server, true);
                Assert.True(AccountsTests.RunUntil(() => quiz.GetStage() == QuizDisplay.Stage.GameOver));
                Assert.True(quiz.titleRootPanel.activeSelf);
                Assert.Equal("PopupTitle17", quiz.titleLetsPlayLabel.text);
                quiz.TitleNextButtonPressed();
                Assert.True(AccountsTests.RunUntil(() => quiz == null));
            }
        }
    }
}
