/*
 * Runs a quiz show: Setup requests the questions and shows a title card, HandleReplies builds
 * questions from the server rows and takes answer verdicts, and the title's next button shows the
 * questions. An answer unit calls SelectedAnswer, Update then moves through feedback and the
 * host's reply as each delay passes, and OnNextClicked scores, repeats the question after a wrong
 * answer, advances, or calls EndQuiz. Tokens dropped for an unanswered question stack up on a
 * right answer and shatter on a wrong one, and the stack is counted at the end. The first
 * non-required question starts a bonus round, where a wrong answer ends the quiz.
 */
using System.Collections.Generic;
using UnityEngine;
using DG.Tweening;
using System.Linq;
using SmartLocalization;
using TextFx;
using DarkTonic.MasterAudio;

/// <summary>
/// One question gathered from the server rows. tokens is what a right answer adds to the pile; a
/// question with isAnswered set drops no tokens and is left out of the possible winnings.
/// </summary>
class QuestionData
{
	public int id;
	public string question;
	public bool isRequired;
	public int tokens;
	public bool isAnswered;

	public List<AnswerData> answers;
}

/// <summary>
/// An answer option; a submitted answer's verdict fills only reply and isCorrect.
/// </summary>
class AnswerData
{
	public int id;
	public string answer;
	public string reply;
	public bool isCorrect;
}

public class QuizDisplay : UIBase
{
	public int challengeID;

	public GameObject questionRootPanel;

	public GameObject questionBox;
	public UILabel questionLabel;

	public GameObject feedbackPanel;
	public UILabel feedbackLabel;

	public TypewriterEffect feedbackTypewriter;

	public UITable answerTable;
	public GameObject answerPrefab;

	public Transform selectedAnswerTransform;

	public UIButton buttonNext;

	public int currentQuestionIndex;
	public int mainScore;
	public int bonusScore;
	/// <summary>
	/// -1 marks the current question as unscored; the first verdict sets it to 1 or 0, and retries
	/// leave it unchanged.
	/// </summary>
	public int currentQuestionScore = -1;

	public float answerDelay = 1.0f;
	public float feedbackDelay = 1.0f;

	public GameObject dropTokenPrefab;
	public Transform dropTokenParent;
	public Transform tokenContainerParent;
	public Transform tokenShatterParent;
	public GameObject tokenCounter;
	public UILabel tokenCounterLabel;
	public ParticleSystem confettiParticle;

	//Title stuff
	public GameObject titleRootPanel;
	public TextFxNGUI titleLetsPlayLabel;
	public TextFxNGUI titleLabel;
	public UILabel titleDescriptionLabel;

	/// <summary>
	/// Answer slots: two on the upper row, then two on the lower row. A question with exactly two
	/// answers uses only the lower slots, indices 2 and 3.
	/// </summary>
	private Vector3[] _answerLocalOrigins = new Vector3[]
	{
		new Vector3(-216,123,0),
		new Vector3(234,123,0),
		new Vector3(-216,33,0),
		new Vector3(234,33,0)
	};


	private bool _quizDataReceived;
	private List<QuestionData> _questions;
	private float _stageProgressTime;
	private Quaternion _cameraMainRotation;
	/// <summary>
	/// The server's verdict on the submitted answer; it stays null until the SubmitQuizAnswer reply
	/// arrives, which holds Update in JustAnswered.
	/// </summary>
	private AnswerData _selectedAnswer;

	private Stage _stage;
	/// <summary>
	/// Set by the first non-required question and never cleared, so every later question scores
	/// into bonusScore.
	/// </summary>
	private bool _isBonusRound;

	private int _wrongAnswers;
	/// <summary>
	/// Tokens summed over questions not answered before; when it is zero, EndQuiz reports a count
	/// of right answers instead of tokens.
	/// </summary>
	private int _possibleWinnings;

	private bool _hasEnded;

	private CharacterVoice _characterVoice;

	/// <summary>
	/// Usual order: WaitingForAnswer, JustAnswered, AnswerFeedback, HostResponse, then
	/// WaitingForAnswer again after Next, or GameOver when the quiz ends or its data fails to load.
	/// </summary>
	public enum Stage
	{
		WaitingForAnswer,
		JustAnswered,
		AnswerFeedback,
		HostResponse,
		GameOver,
	}

	public Stage GetStage()
	{
		return _stage;
	}


	public override void InitUI()
	{
		EventDelegate.Set(buttonNext.onClick, OnNextClicked);
	}

	public override void SetDisplay(bool to)
	{
		answerTable.gameObject.SetActive(to);
	}

	void Update()
	{
		// Only the two automatic steps are timed here; WaitingForAnswer waits for a click and
		// HostResponse for the next button.
		if (_stage == Stage.JustAnswered)
		{
			// Feedback needs both the elapsed delay and the verdict, so a slow reply holds it past
			// answerDelay.
			if (Time.time > _stageProgressTime + answerDelay && _selectedAnswer != null)
			{
				ShowFeedback(_selectedAnswer);
				_stage = Stage.AnswerFeedback;
				_stageProgressTime = Time.time;
				return;
			}
		}
		else if (_stage == Stage.AnswerFeedback)
		{
			if (Time.time > _stageProgressTime + feedbackDelay)
			{
				ShowHostResponse(_selectedAnswer);
				_stage = Stage.HostResponse;

				_stageProgressTime = Time.time;
				return;
			}
		}
	}

	private QuestionData GetQuestionByID(int questionID)
	{
		// Returns null when no question has the ID. HandleReplies adds a question only after this
		// finds none, so IDs stay unique and Single finds exactly one.
		if (!_questions.Any(s => s.id == questionID))
		{
			return null;
		}

		return _questions.Single(s => s.id == questionID);
	}

	public void Setup(int challengeID)
	{
		this.challengeID = challengeID;

		currentQuestionIndex = 0;

		answerTable.transform.DestroyChildren();

		// HandleReplies builds the questions from the quiz reply; until then _quizDataReceived is
		// false and the title's button only switches panels.
		SocialManager.Instance.GetQuizData(challengeID, gameObject);

		LanguageManager lang = LanguageManager.Instance;

		//This is for testing the quiz without entering from the maze's challenge board
		if (ChallengeManager.Instance.activeChallenge == null)
		{
			ShowTitle("testing...", "Your QUIZ!", "check if it works okay.");
		}
		else
		{
			ShowTitle(lang.GetTextValue("QuizStartHeader1"), lang.GetTextValue("QuizStartHeader2"), ChallengeManager.Instance.activeChallenge.subtitle);
		}
	}

	public void ShowTitle(string header, string title, string description, bool confetti = false)
	{
		questionRootPanel.SetActive(false);
		titleRootPanel.SetActive(true);

		titleLabel.SetText(title);
		titleLetsPlayLabel.SetText(header);

		titleLetsPlayLabel.AnimationManager.PlayAnimation();
		titleLabel.AnimationManager.PlayAnimation();

		titleDescriptionLabel.text = description;

		if (confetti)
		{
			confettiParticle.Play();
		}

		MasterAudio.PlaySoundAndForget("QuizTitle");
	}

	public void TitleNextButtonPressed()
	{
		// After the end, or after a failed load, the button leaves the quiz.
		if (_stage == Stage.GameOver)
		{
			LoginManager.Instance.OnBackButtonClicked();
			Destroy(gameObject);

			return;
		}

		if (GameMaker.GetGameKit().quizIntroLoop != null)
		{
			GameMaker.GetGameKit().quizIntroLoop.ActingVariation.FadeOutNowAndStop(1.0f);
			GameMaker.GetGameKit().quizIntroLoop = null;
		}


		titleRootPanel.SetActive(false);
		questionRootPanel.SetActive(true);

		// Without data yet, HandleReplies shows the first question when the data arrives, because
		// the question panel is now active.
		if (_quizDataReceived)
		{
			ShowCurrentQuestion(true);
		}
	}

	private void ShowCurrentQuestion(bool isNewQuestion)
	{
		GameKit kit = GameMaker.GetGameKit();
		// The first non-required question met outside the bonus round shows the bonus title
		// instead; the title's button calls back here with _isBonusRound set, so the question
		// itself then shows.
		if (isNewQuestion && !_isBonusRound && !_questions[currentQuestionIndex].isRequired)
		{ //BONUS!

			kit.CameraPathTrigger("HostToTitle");

			LanguageManager lang = LanguageManager.Instance;
			ShowTitle(lang.GetTextValue("QuizBonusHeader1"), lang.GetTextValue("QuizBonusHeader2"), lang.GetTextValue("QuizBonusBody"));

			_isBonusRound = true;

			MasterAudio.PlaySoundAndForget("QuizBonus");
		}
		else
		{
			kit.CameraPathTrigger("HostToQuestion");

			if (isNewQuestion)
			{
				questionLabel.text = _questions[currentQuestionIndex].question;
			}

			ScaleUpAndActive(questionBox.transform, 0);

			// Two answers use a lower question box, y 156 instead of 246, and the lower row of
			// slots.
			bool useTwoAnswers = _questions[currentQuestionIndex].answers.Count == 2;

			if (isNewQuestion)
			{
				questionBox.transform.localPosition = new Vector2(questionBox.transform.localPosition.x, useTwoAnswers ? 156 : 246);

				answerTable.transform.DestroyChildren();
				for (int i = 0; i < _questions[currentQuestionIndex].answers.Count; i++)
				{
					GameObject answerGo = Instantiate(answerPrefab, answerTable.transform) as GameObject;
					// Example: with two answers, answer 0 goes to slot 2 at (-216, 33) and answer
					// 1 to slot 3 at (234, 33).
					answerGo.transform.localPosition = _answerLocalOrigins[useTwoAnswers ? i + 2 : i];

					QuizAnswerUIUnit unit = answerGo.GetComponent<QuizAnswerUIUnit>();
					unit.InitUI();
					unit.answerButton.label.text = _questions[currentQuestionIndex].answers[i].answer;
					unit.answerID = _questions[currentQuestionIndex].answers[i].id;
					unit.isCorrect = _questions[currentQuestionIndex].answers[i].isCorrect;
					unit.questionID = _questions[currentQuestionIndex].id;
					unit.quizDisplay = this;
				}

				if (!_questions[currentQuestionIndex].isAnswered)
				{
					for (int i = 0; i < _questions[currentQuestionIndex].tokens; i++)
					{
						// Each token starts 100 above the token counter, but no lower than y 240.
						float y = Mathf.Clamp(tokenCounter.transform.localPosition.y + 100, 240, float.PositiveInfinity);
						GameObject dropToken = NGUITools.AddChild(dropTokenParent.gameObject, dropTokenPrefab);

						// Tokens alternate sides. For example, token 3 sits at z = 21.
						int xDirection = i % 2 == 0 ? -1 : 1;

						float x = i * 7 * xDirection;

						dropToken.transform.localPosition = new Vector3(0, y, x);
						dropToken.transform.DOScale(Vector3.one * 3200f, .5f);
					}

					// Spins the tokens endlessly until SelectedAnswer kills the tween and turns
					// them back.
					dropTokenParent.DOLocalRotate(Vector3.up * 359, 10, RotateMode.LocalAxisAdd).SetLoops(-1).SetEase(Ease.Linear);
				}

				currentQuestionScore = -1;
				CharacterVoice.SpeakForDuration(gameObject, 1.5f, "BokKirk");
			}
			else
			{
				// Repeating a question after a wrong verdict or a failed submit: only the chosen
				// answer is still active, so it slides back to its slot and the loop stops there.
				for (int i = 0; i < answerTable.transform.childCount; i++)
				{
					GameObject child = answerTable.transform.GetChild(i).gameObject;
					QuizAnswerUIUnit unit = child.GetComponent<QuizAnswerUIUnit>();

					if (unit.scaleTransform.gameObject.activeSelf)
					{
						child.transform.DOLocalMove(_answerLocalOrigins[useTwoAnswers ? i + 2 : i], .25f);
						break;
					}
				}
			}

			// Hidden answers scale back in one after another: the first after 0.5 s, the next
			// after 1.0 s, and so on.
			int multiplier = 1;
			for (int i = 0; i < answerTable.transform.childCount; i++)
			{
				GameObject child = answerTable.transform.GetChild(i).gameObject;
				QuizAnswerUIUnit unit = child.GetComponent<QuizAnswerUIUnit>();

				if (!unit.scaleTransform.gameObject.activeSelf)
				{
					float delay = multiplier * .5f;
					ScaleUpAndActive(unit.scaleTransform, delay);

					multiplier++;
				}
			}

			// Clears the old verdict so Update waits for the next reply.
			_stage = Stage.WaitingForAnswer;
			_stageProgressTime = Time.time;
			_selectedAnswer = null;

			MasterAudio.PlaySoundAndForget("QuizThinking", 1, null, 0, "QuizThinking");

			kit.avatarAnimator.CrossFadeInFixedTime("nervous", 0.2f);
			kit.GetFirstAvatar().GetComponent<Animator>().CrossFadeInFixedTime("talk", 0.2f);
		}
	}

	/// <summary>
	/// Killing old tweens first keeps a running scale from fighting the new one; Y then grows from
	/// 0 to 1 with an overshoot.
	/// </summary>
	private void ScaleUpAndActive(Transform toScaleTransform, float delay)
	{
		toScaleTransform.DOKill();
		toScaleTransform.localScale = new Vector3(1, 0, 1);
		toScaleTransform.gameObject.SetActive(true);
		toScaleTransform.DOScaleY(1, .5f).SetEase(Ease.OutBack).SetDelay(delay);
	}

	public void SelectedAnswer(Transform answerTransform)
	{
		// Hiding the other answers leaves the chosen one as the only active unit, which
		// GetSelectedQuestion relies on.
		for (int i = 0; i < answerTable.transform.childCount; i++)
		{
			GameObject child = answerTable.transform.GetChild(i).gameObject;

			if (child.transform != answerTransform)
			{
				child.GetComponent<QuizAnswerUIUnit>().scaleTransform.gameObject.SetActive(false);
			}
		}

		questionBox.SetActive(false);
		answerTransform.DOMove(selectedAnswerTransform.position, .5f).SetEase(Ease.OutCubic);

		_stageProgressTime = Time.time;

		GameKit kit = GameMaker.GetGameKit();
		kit.CameraPathTrigger("QuestionToUser");
		_stage = Stage.JustAnswered;

		kit.avatarAnimator.CrossFadeInFixedTime("angryPoint", 0.2f);

		dropTokenParent.DOKill();
		dropTokenParent.DOLocalRotate(Vector3.zero, .5f);	

		MasterAudio.StopAllOfSound("QuizThinking");
		MasterAudio.PlaySoundAndForget(kit.mazeAvatar.GetComponent<Hero>().voiceName + "QuizAnswer");
	}

	/// <summary>
	/// Returns the first answer unit whose scale object is active, or null if none is.
	/// </summary>
	private QuizAnswerUIUnit GetSelectedQuestion()
	{
		for (int i = 0; i < answerTable.transform.childCount; i++)
		{
			GameObject child = answerTable.transform.GetChild(i).gameObject;
			QuizAnswerUIUnit unit = child.GetComponent<QuizAnswerUIUnit>();
			if (unit.scaleTransform.gameObject.activeSelf)
			{
				return unit;
			}
		}

		return null;
	}

	private void ShowFeedback(AnswerData answerData)
	{
		GetSelectedQuestion().WasAnswered();

		GameKit kit = GameMaker.GetGameKit();
		// Only the first verdict on a question counts: a wrong first try keeps 0 even if a retry
		// is right, so mainScore counts questions right at the first try.
		if (currentQuestionScore == -1)
		{
			currentQuestionScore = answerData.isCorrect ? 1 : 0;
		}

		string[] anims;
		if (answerData.isCorrect)
		{
			anims = new string[] { "victory", "fistPump", "hooray" };
			DropTokensToContainer();

			MasterAudio.PlaySoundAndForget("QuizCorrect");
			MasterAudio.PlaySoundAndForget(kit.mazeAvatar.GetComponent<Hero>().voiceName + "QuizCorrect", 1, null, 0.2f);
			MasterAudio.PlaySoundAndForget(_isBonusRound ? "CrowdCheerBig" : "CrowdCheer", 1, null, 0.5f);
		}
		else
		{
			anims = new string[] { "overwhelmed", "defeat", "defeated" };

			// Each token flies to the shatter point 0.11 s after the previous one, the first at
			// 0.11 s; when the last one arrives, all of them play the shatter animation and are
			// destroyed two seconds later.
			GameObject[] tokens = new GameObject[dropTokenParent.childCount];
			for (int i = 0; i < dropTokenParent.childCount; i++)
			{
				GameObject dropToken = dropTokenParent.GetChild(i).gameObject;
				float delay = (i + 1) * .11f;

				tokens[i] = dropToken;
				if (i == dropTokenParent.childCount - 1)
				{
					dropToken.transform.DOMove(tokenShatterParent.position, 1).SetDelay(delay).SetEase(Ease.InExpo).OnComplete(() =>
					{
						ShatterTokens(tokens);
					});
				}
				else
				{
					dropToken.transform.DOMove(tokenShatterParent.position, 1).SetDelay(delay).SetEase(Ease.InExpo);
				}
			}

			_wrongAnswers++;

			MasterAudio.PlaySoundAndForget("QuizIncorrect");
			MasterAudio.PlaySoundAndForget(kit.mazeAvatar.GetComponent<Hero>().voiceName + "QuizIncorrect");
			MasterAudio.PlaySoundAndForget("CrowdApplause", 1, null, 0.5f);
		}


		kit.avatarAnimator.CrossFadeInFixedTime(anims[Random.Range(0, anims.Length)], 0.2f);
	}

	private void ShatterTokens(GameObject[] tokens)
	{
		for (int i = 0; i < tokens.Length; i++)
		{
			Animator anim = tokens[i].GetComponent<Animator>();
			anim.Play("shatter");
			Destroy(anim.gameObject, 2);
		}
	}

	private void ShowHostResponse(AnswerData answerData)
	{
		GameKit kit = GameMaker.GetGameKit();
		kit.CameraPathTrigger("UserToHost");

		feedbackTypewriter.ResetToBeginning();
		feedbackLabel.text = answerData.reply;
		feedbackPanel.SetActive(true);
		buttonNext.gameObject.SetActive(true);

		string[] anims;
		if (answerData.isCorrect)
		{
			anims = new string[] { "clap" };
			CharacterVoice.SpeakWhileTyping(gameObject, feedbackTypewriter, "BokKirk", true);
		}
		else
		{
			anims = new string[] { "no" };
			CharacterVoice.SpeakWhileTyping(gameObject, feedbackTypewriter, "BokKirk", false);
		}

		kit.GetFirstAvatar().GetComponent<Animator>().CrossFadeInFixedTime(anims[Random.Range(0, anims.Length)], 0.2f);
	}

	public void OnNextClicked()
	{
		// The score is added on every Next, so a repeated question adds its 0 again; a question
		// first missed and then answered right adds nothing.
		if (_isBonusRound)
		{
			bonusScore += currentQuestionScore;
		}
		else
		{
			mainScore += currentQuestionScore;
		}

		feedbackPanel.SetActive(false);

		// Any verdict on the last question ends the quiz, as does a wrong bonus answer. Otherwise
		// a right answer moves on, and a wrong one shows the same question again with its answers
		// restored.
		if (currentQuestionIndex == _questions.Count - 1 || (_isBonusRound && !_selectedAnswer.isCorrect))
		{
			EndQuiz();
			return;
		}

		if (_selectedAnswer.isCorrect)
		{
			currentQuestionIndex++;
		}

		ShowCurrentQuestion(_selectedAnswer.isCorrect);
	}

	public void OnExit()
	{
		// EndQuiz has already recorded the challenge, so exiting after it does nothing.
		if (_hasEnded)
			return;

		MasterAudio.StopBus("QuizBus");

		bool isBonus = _isBonusRound;
		string status = isBonus ? "complete" : "started";

		//Create Local challenge if it doesn't exist, even if user exits in the middle of quiz
		if (ChallengeManager.Instance.activeChallenge != null && currentQuestionIndex > 0)
		{
			// Recorded only with an active challenge and at least one question passed.
			ChallengeManager.Instance.CreateLocalUserChallenge(ChallengeManager.Instance.activeChallenge, "", status, System.DateTime.Now, mainScore, bonusScore);
			SocialManager.Instance.UpdateUserChallenge("", ChallengeManager.Instance.activeChallenge.Status, ChallengeManager.Instance.activeChallenge.id, null, -1, false, isBonus, ChallengeManager.Instance.activeChallenge.UserChallenge.score, ChallengeManager.Instance.activeChallenge.UserChallenge.score2);

			// Keeps the best score: the challenge object changes only when this run's total beats
			// it.
			if (mainScore + bonusScore > ChallengeManager.Instance.activeChallenge.quizScore)
			{
				ChallengeObject chal = ChallengeManager.Instance.GetChallengeObjectById(ChallengeManager.Instance.activeChallenge.id);
				chal.challenge.quizScore = mainScore + bonusScore;
				chal.challenge.quizQuestions = _questions.Count;
				chal.ConfigureToStatus(false);
			}
		}

		Destroy(gameObject);
	}

	private void EndQuiz()
	{
		_hasEnded = true;

		GameKit kit = GameMaker.GetGameKit();
		kit.CameraPathTrigger("HostToTitle");

		MasterAudio.StopAllOfSound("QuizThinking");
		MasterAudio.PlaySoundAndForget("QuizEnd", 1);

		LanguageManager lang = LanguageManager.Instance;

		// The winnings are the stacked tokens; wrong answers shattered their own.
		int tokenCount = tokenContainerParent.childCount;

		string resultString = string.Empty;
		bool confetti = false;

		if (_possibleWinnings == 0)
		{
			// No tokens were at stake, so right answers are reported. Example: the last index is 4
			// with 2 wrong verdicts, giving 5 - 2 = 3 out of the question count.
			int score = (currentQuestionIndex + 1) - _wrongAnswers;
			resultString = lang.GetTextValue("QuizEndBodyNumCorrect").Replace("<arg>", score.ToString()).Replace("<arg2>", _questions.Count.ToString());
			confetti = _wrongAnswers == 0;
		}
		else if (tokenCount == 0)
		{
			resultString = lang.GetTextValue("QuizEndBodyNoTokens");
		}
		else
		{
			SocialManager.Instance.GainedTokens(tokenCount);

			if (tokenCount == _possibleWinnings)
			{
				resultString = lang.GetTextValue("QuizEndBodyWonAllTokens").Replace("<arg>", tokenCount.ToString());
			}
			else
			{
				resultString = lang.GetTextValue("QuizEndBodyWonSomeTokens").Replace("<arg>", tokenCount.ToString());
			}

			confetti = true;
		}

		if (ChallengeManager.Instance.activeChallenge != null)
		{
			ChallengeManager.Instance.CreateLocalUserChallenge(ChallengeManager.Instance.activeChallenge, "", "complete", System.DateTime.Now, mainScore, bonusScore);

			ChallengeManager.Instance.CompleteActiveChallenge();

			if (mainScore + bonusScore > ChallengeManager.Instance.activeChallenge.quizScore)
			{
				ChallengeObject chal = ChallengeManager.Instance.GetChallengeObjectById(ChallengeManager.Instance.activeChallenge.id);
				chal.challenge.quizScore = mainScore + bonusScore;
				chal.challenge.quizQuestions = _questions.Count;
				chal.ConfigureToStatus(false);
			}
		}

		ShowTitle(lang.GetTextValue("QuizEndHeader1"), lang.GetTextValue("QuizStartHeader2"), resultString, confetti);

		kit.GetFirstAvatar().GetComponent<Animator>().CrossFadeInFixedTime("chickenDance", 0.2f);
		CharacterVoice.Exclaim("BokKirk");
		_stage = Stage.GameOver;
	}

	public void HandleReplies(Dictionary<string, object> data)
	{
		Debug.Log("QUIZ: Got a response!");

		// A nonzero result means success. A failed answer asks the question again; a failed load ends
		// the quiz on its title.
		if ((int)data["result"] != 0)
		{

			if ((string)data["request_type"] == "SubmitQuizAnswer")
			{
				// A verdict carries only reply and correctness; setting _selectedAnswer lets
				// Update leave JustAnswered.
				AnswerData answerData = new AnswerData();
				answerData.reply = (string)data["reply"];
				answerData.isCorrect = (string)data["is_correct"] == "t";

				_selectedAnswer = answerData;
			}
			else
			{
				// Each row is one answer with its question's fields; rows are grouped by
				// quiz_question_id, and a question takes its fields from its first row.
				Dictionary<string, object>[] answers = (Dictionary<string, object>[])data["quiz"];
				Debug.Log("QUIZ: Got " + answers.Length + " answers.");

				_questions = new List<QuestionData>();

				int prevTokenCount = 0;

				foreach (Dictionary<string, object> answerDat in answers)
				{
					int id = int.Parse((string)answerDat["quiz_question_id"]);
					QuestionData qData = GetQuestionByID(id);

					if (qData == null)
					{
						qData = new QuestionData();
						qData.id = id;
						qData.question = (string)answerDat["question"];
						qData.isRequired = (string)answerDat["is_required"] == "t";
						qData.isAnswered = (string)answerDat["answered"] == "t";

						// Non-required questions pay 1, 2, 4, 8 and so on in row order; required
						// ones take the tokens field. Example: three bonus questions pay 1, 2 and
						// 4.
						if (!qData.isRequired)
						{
							if (prevTokenCount == 0)
							{
								prevTokenCount = 1;
							}
							else
							{
								prevTokenCount *= 2;
							}

							qData.tokens = prevTokenCount;
						}
						else
						{
							qData.tokens = int.Parse((string)answerDat["tokens"]);
						}

						qData.answers = new List<AnswerData>();

						_questions.Add(qData);
					}

					AnswerData answerData = new AnswerData();
					answerData.id = int.Parse((string)answerDat["quiz_answer_id"]);
					answerData.answer = (string)answerDat["answer"];
					answerData.reply = (string)answerDat["reply"];
					answerData.isCorrect = (string)answerDat["is_correct"] == "t";

					qData.answers.Add(answerData);
				}

				// Questions answered before drop no tokens, so they are left out.
				_possibleWinnings = _questions.Where(x => x.isAnswered == false).Sum(y => y.tokens);

				// If the player has already left the title, the first question shows now;
				// otherwise TitleNextButtonPressed shows it.
				if (questionRootPanel.activeSelf)
				{
					ShowCurrentQuestion(true);
				}

				_quizDataReceived = true;
			}
		}
		else
		{
			Debug.LogError("QUIZ: " + (string)data["request_type"] + " failed: " + data["msg"]);

			LanguageManager lang = LanguageManager.Instance;
			if ((string)data["request_type"] == "SubmitQuizAnswer")
			{
				PopupManager.Instance.ShowInfoPopup(lang.GetTextValue("PopupTitle17"), (string)data["msg"], lang.GetTextValue("ButtonOk"), null);
				// The chosen answer goes back to its place and the others show again, as after a
				// wrong answer.
				GetSelectedQuestion().transform.DOKill();
				ShowCurrentQuestion(false);
			}
			else
			{
				// The title tells why, and its button leaves the quiz, as at its end.
				ShowTitle(lang.GetTextValue("PopupTitle17"), lang.GetTextValue("QuizStartHeader2"), (string)data["msg"]);
				_stage = Stage.GameOver;
			}
		}
	}

	private void DropTokensToContainer()
	{
		int prevCount = tokenContainerParent.childCount;
		int tokenCount = prevCount + dropTokenParent.childCount;
		// Spacing shrinks as the pile grows: 8 plus an extra that falls from 20 at no tokens to 0
		// at 20 or more. Example: 5 stacked plus 3 dropped make 8, InverseLerp gives 0.4, the
		// extra is 12 and the spacing 20.
		float syncAdjustment = (1 - Mathf.InverseLerp(0, 20, tokenCount)) * 20; //To keep some of the jitter on bigger piles of 20+
		float tokenYOffset = 8 + syncAdjustment;

		// Existing tokens are re-laid with the new spacing, each one step higher in y and z than
		// the one below.
		for (int i = tokenContainerParent.childCount - 1; i >= 0; i--)
		{
			tokenContainerParent.GetChild(i).transform.localPosition = new Vector3(0, i * tokenYOffset, i * 1);
		}

		for (int i = dropTokenParent.childCount - 1; i >= 0; i--)
		{
			// The slot is read before reparenting, so it is the next free place on top of the
			// pile.
			Vector3 newPos = new Vector3(0, tokenContainerParent.childCount * tokenYOffset, tokenContainerParent.childCount * 1);

			Transform t = dropTokenParent.GetChild(i);
			t.parent = tokenContainerParent;


			float delay = i * .15f;
			t.DOLocalMove(newPos, .5f).SetDelay(delay).SetEase(Ease.OutBounce);

			if (i == 0)
			{
				// Index 0 is the last token moved, so the count now includes every token; the
				// counter settles 30 below the top slot.
				int finalCount = tokenContainerParent.childCount;

				float tokenCounterY = newPos.y - 30;
				tokenCounter.transform.DOLocalMoveY(tokenCounterY, .5f).SetEase(Ease.OutBack);
				tokenCounterLabel.text = finalCount.ToString();
			}
		}
	}
}
