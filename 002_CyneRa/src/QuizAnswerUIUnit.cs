/*
 * One answer button in the quiz. A click during WaitingForAnswer tells its QuizDisplay which
 * answer was chosen and submits the answer and question IDs through SocialManager. QuizDisplay
 * later calls WasAnswered, which colours the border by correctness, shakes the unit and plays
 * particles on a right answer.
 */
using UnityEngine;
using DG.Tweening;

public class QuizAnswerUIUnit : UIBase
{
	public Transform scaleTransform;
	public MEButton answerButton;

	public UISprite border;

	public int answerID;
	public int questionID;
	public bool isCorrect;

	public QuizDisplay quizDisplay;

	public ParticleSystem correctParticle;

	public override void InitUI()
	{
	}

	public override void SetDisplay(bool to)
	{
		answerButton.gameObject.SetActive(to);
	}

	public void OnClick()
	{
		if (quizDisplay.GetStage() == QuizDisplay.Stage.WaitingForAnswer)
		{
			quizDisplay.SelectedAnswer(transform);
			SocialManager.Instance.SubmitQuizAnswer(answerID, questionID, quizDisplay.gameObject);
		}
	}

	public void WasAnswered()
	{
		border.color = isCorrect ? Colours.Instance.lime : Colours.Instance.muskPink;
		border.gameObject.SetActive(true);
		transform.DOShakeScale(1, .35f, 10, 0);

		if (isCorrect)
		{
			correctParticle.Play();
		}
	}
}
