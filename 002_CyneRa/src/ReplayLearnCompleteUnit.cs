/*
 * Shows a score card at the end of a replay learn run. UpdateTotalScore turns the raw score, lives
 * and remaining time into three sub-scores, and SetDisplay(true) starts a chain of tweens, Invoke
 * timers and a coroutine. The chain runs the title fade, then ShowBreakdown, which opens the card
 * and flies in the editor hero avatar, then StartScoreSequence, which fills the three bars in
 * turn, then cCombineScores, which merges them into a total bar out of 155 and reveals the
 * buttons. ResetPanel and SetDisplay(false) put the panel back to its hidden state. The sub-score
 * fields are only read when the fills and the total run, so UpdateTotalScore must be called before
 * then.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;
using SmartLocalization;
using DarkTonic.MasterAudio;

public class ReplayLearnCompleteUnit : UIBase
{
    public GameObject rootPanel;

    public UIPanel titlePanel;
	public Transform titleScaler;
	public Transform background;
	public Transform spriteStrip;
	public UISprite vignetteSprite;
	public Transform tiledLineTransform;
	public Transform avatarSpawnTransform;
	public Transform avatarTargetTransform;
	public ParticleSystem totalExplodeParticle;
	public Transform buttonTransform;

	public ParticleSystem[] totalBarSparkleParticles;

	public MEProgressBar accuracyBar;
	public MEProgressBar lifeBar;
	public MEProgressBar timeBar;
	public MEProgressBar totalBar;

	public GameObject buttonParent;
	public UIButton finishButton;
	public UIButton keepGoingButton;
	public UIButton helpButton;

	public float barShakeStrength = 1f;
	public float strikeAPoseDelay = 2.5f;

	/// <summary>
	/// Color.black means the colour has not been captured yet. If the strip really is black, InitUI
	/// reads it again each time and ResetPanel does not restore it.
	/// </summary>
	private Color _initialSpriteStripColour = Color.black;

	private int _accuracy = 0;
	private int _lifeScore = 0;
	private int _timeScore = 0;
	private int _totalAsPercentage = 0;

	/// <summary>
	/// DOTween drives this value, and SetPanelAlpha copies it into titlePanel.alpha on each tween
	/// update.
	/// </summary>
	private float _panelAlpha = 0f;

	/// <summary>
	/// Both values run from 0 to 1 and are applied by UpdateVignetteAlpha and
	/// UpdateSpriteStripColour.
	/// </summary>
	private float _vignetteAlpha = 0f;
	private float _spriteStripColourProgress = 0f;

	public override void InitUI ()
	{
		EventDelegate.Set(finishButton.onClick, OnFinishButtonClickListener);
		EventDelegate.Set(keepGoingButton.onClick, OnKeepGoingButtonClickListener);

		if (_initialSpriteStripColour == Color.black)
			_initialSpriteStripColour = spriteStrip.GetComponent<UISprite> ().color;

		ResetPanel ();
	}

	public void ResetPanel ()
	{
		// Stops a pose still pending from an earlier run from firing on the reset panel.
		CancelInvoke ("StrikeAPose");

		rootPanel.SetActive (false);

		// Each piece starts collapsed on one axis so that later tweens can scale it back to 1.
		background.transform.localScale = new Vector3 (0f, 1f, 1f);
		spriteStrip.transform.localScale = new Vector3 (1f, 0f, 1f);

		titlePanel.alpha = 0f;

		buttonTransform.localScale = new Vector3 (1f, 0f, 1f);


		Color bossaNova = vignetteSprite.color;
		bossaNova.a = 0f;
		vignetteSprite.color = bossaNova;
		_vignetteAlpha = 0f;

		_panelAlpha = 0f;

		_spriteStripColourProgress = 0f;
		if (_initialSpriteStripColour != Color.black)
			spriteStrip.GetComponent<UISprite> ().color = _initialSpriteStripColour;

		tiledLineTransform.localScale = new Vector3 (1f, 0f, 1f);

		foreach (ParticleSystem part in totalBarSparkleParticles)
		{
			part.Stop ();
		}

		totalBar.gameObject.SetActive (false);
		accuracyBar.ResetBar ();
		lifeBar.ResetBar ();
		timeBar.ResetBar ();

		helpButton.transform.localScale = Vector3.zero;
	}

	public void UpdateTotalScore (
		float score,
		int lives,
		float timeRemaining)
	{
		// Takes the average score per value, subtracts 90, multiplies by 10 and clamps the result
		// to 0–100. For example, 950 over 10 values gives an average of 95, which becomes
		// (95-90)*10 = 50. An average of 90 or less gives 0.
		_accuracy = Mathf.RoundToInt (Mathf.Clamp (10f * ((score / ReplayManager.Instance.ReplayerScoreManager.GetNumScoreValues()) - 90f), 0f, 100f));
		// The life bar fills against 30, so three lives fill it.
		_lifeScore = lives * 10;
		// Caps the time at learnMaxTime - 5, then floors it. With learnMaxTime 60, a remaining
		// time of 57.8 gives 55 and 12.4 gives 12.
		_timeScore = Mathf.FloorToInt(Mathf.Min(ReplayManager.Instance.learnMaxTime - 5f, timeRemaining));

		Debug.LogFormat ("score: accuracy = {0}, lifescore = {1}, timeScore = {2} (remaining was {3}",
			_accuracy, _lifeScore, _timeScore, timeRemaining);
	}

	public int GetScoreAsPercentage()
	{
		// Uses the same sum over 155 as cCombineScores. For example, 50+20+30 = 100 gives 64.5,
		// which rounds to 65.
		return Mathf.RoundToInt ((_accuracy + _lifeScore + _timeScore) / 155f * 100f);
	}

	public override void SetDisplay(bool to)
	{
		if (to)
		{
			ReferenceManagerSplash.Instance.editorHero.auraTransform.gameObject.SetActive (false);

			rootPanel.SetActive (true);

			accuracyBar.ResetBar ();
			lifeBar.ResetBar ();
			timeBar.ResetBar ();

			// The title bounces up from zero scale while its alpha fades in over 0.33 s. After 1.5
			// s, TitleComplete fades it out again and moves on to ShowBreakdown.
			titleScaler.transform.localScale = Vector3.zero;
			DOTween.To (() => _panelAlpha, x => _panelAlpha = x, 1f, 0.33f)
				.OnUpdate (SetPanelAlpha);
			titleScaler.transform.DOScale (1f, 0.44f).SetEase (Ease.OutBounce);
			Invoke ("TitleComplete", 1.5f);

			MasterAudio.PlaySoundAndForget ("ProTrainingCompleteCard");
		}
		else
		{
			// Detaches the hero from avatarSpawnTransform, sets its scale to 60 and turns its aura
			// back on, which was hidden while the card showed.
			ReferenceManagerSplash.Instance.editorHero.transform.parent = null;
			ReferenceManagerSplash.Instance.editorHero.transform.localScale = Vector3.one * 60f;
			ReferenceManagerSplash.Instance.editorHero.auraTransform.gameObject.SetActive (true);

			CancelInvoke ("StrikeAPose");
			rootPanel.SetActive (false);
		}
	}

	private void SetPanelAlpha()
	{
		titlePanel.alpha = _panelAlpha;
	}

	private void TitleComplete()
	{
		DOTween.To (() => _panelAlpha, x => _panelAlpha = x, 0f, 0.33f)
			.OnUpdate (SetPanelAlpha)
			.OnComplete (ShowBreakdown);
	}

	private void ShowBreakdown()
	{
		// The score bars only start once the background has finished its 0.44 s scale. The strip
		// follows 0.36 s behind the background.
		background.DOScaleX (1f, 0.44f).SetEase (Ease.OutBounce)
			.OnComplete (StartScoreSequence);
		spriteStrip.DOScaleY (1f, 0.44f).SetEase (Ease.OutBack).SetDelay (0.36f);

		MasterAudio.PlaySoundAndForget ("Woosh", 1f, null, 0f, "Woosh1");
		MasterAudio.PlaySoundAndForget ("Woosh", 1f, null, 0.3f, "Woosh2");

		// Puts the hero under the spawn point with a zeroed local transform and the spawn point's
		// layer. It then rises to the target height over 0.5 s.
		ReferenceManagerSplash.Instance.editorHero.transform.parent = avatarSpawnTransform;
		ReferenceManagerSplash.Instance.editorHero.transform.localPosition = Vector3.zero;
		ReferenceManagerSplash.Instance.editorHero.transform.localRotation = Quaternion.identity;
		ReferenceManagerSplash.Instance.editorHero.transform.localScale = Vector3.one;
		DesignManager.Instance.SetLayerRecursively (ReferenceManagerSplash.Instance.editorHero.gameObject, avatarSpawnTransform.gameObject.layer);
		ReferenceManagerSplash.Instance.editorHero.gameObject.SetActive (true);
		ReferenceManagerSplash.Instance.editorHero.transform.DOMoveY (avatarTargetTransform.position.y, 0.5f).SetEase (Ease.OutCubic);
		ReferenceManagerSplash.Instance.editorHero._anim.Play ("lookUp");
	}

	private void StartScoreSequence()
	{
		// Each bar fades in, scales open in 0.15 s, then starts its 0.85 s fill from a callback.
		// The fill time therefore does not count toward the sequence length.
		Sequence accuracySequence = DOTween.Sequence ();
		accuracySequence
			.AppendCallback (() => accuracyBar.SetWidgetAlpha (1f, 1f))
			.Join (accuracyBar.root.DOScaleY (1f, 0.15f).SetEase(Ease.OutBounce))
			.AppendCallback (() => accuracyBar.FillBar (_accuracy / 100f, 0.85f, AccuracyDone));

		Sequence lifeSequence = DOTween.Sequence ();
		lifeSequence
			.AppendCallback (() => lifeBar.SetWidgetAlpha (1f, 1f))
			.Join (lifeBar.root.DOScaleY (1f, 0.15f).SetEase(Ease.OutBounce))
			.AppendCallback (() => lifeBar.FillBar (_lifeScore / 30f, 0.85f, LifeDone));

		Sequence timeSequence = DOTween.Sequence ();
		timeSequence
			.AppendCallback (() => timeBar.SetWidgetAlpha (1f, 1f))
			.Join (timeBar.root.DOScaleY (1f, 0.15f).SetEase(Ease.OutBounce))
			.AppendCallback (() => timeBar.FillBar (_timeScore / (ReplayManager.Instance.learnMaxTime - 5f), 0.85f, TimeDone));

		// On this timeline, accuracy starts at 0 s, life at 1.55 s and time at 3.1 s.
		// CombineScores runs at 4.95 s.
		Sequence mainSequence = DOTween.Sequence ();
		mainSequence
			.Join (accuracySequence)
			.AppendInterval (1.4f)
			.Append (lifeSequence)
			.AppendInterval (1.4f)
			.Append (timeSequence)
			.AppendInterval (1.7f)
			.AppendCallback (CombineScores);

		mainSequence.Play ();

		MasterAudio.PlaySoundAndForget ("ProTrainingEndCue", 1f, null, 0.15f);
	}

	private void AccuracyDone()
	{
		// Shakes the bar once its fill completes. AccuracyDone, LifeDone and TimeDone differ only
		// in which bar they shake.
		accuracyBar.barRoot.DOShakePosition (1f, barShakeStrength, 10, 90f, false, true);
	}

	private void LifeDone()
	{
		lifeBar.barRoot.DOShakePosition (1f, barShakeStrength, 10, 90f, false, true);
	}

	private void TimeDone()
	{
		timeBar.barRoot.DOShakePosition (1f, barShakeStrength, 10, 90f, false, true);
	}

	private void CombineScores()
	{
		// Runs as a coroutine so its steps can be spaced by real waits.
		StartCoroutine (cCombineScores ());
	}

	private IEnumerator cCombineScores()
	{
		yield return new WaitForSeconds (1f);

		// The outer bars slide onto the life bar. After 0.3 s, just before the slide ends, all
		// three are swapped for the total bar.
		accuracyBar.barRoot.DOMoveY (lifeBar.barRoot.position.y, 0.33f).SetEase (Ease.InBack);
		timeBar.barRoot.DOMoveY (lifeBar.barRoot.position.y, 0.33f).SetEase (Ease.InBack);

		yield return new WaitForSeconds (0.3f);

		totalExplodeParticle.Play ();

		// For example, 100+30+20 = 150 gives 0.968, which shows as 97%.
		float scoreFloat = _accuracy + _lifeScore + _timeScore;
		float scoreAsPercentage = scoreFloat / 155f;
		_totalAsPercentage = Mathf.RoundToInt (scoreAsPercentage * 100);

		totalBar.fillSprite.width = Mathf.RoundToInt (scoreAsPercentage * totalBar.maxWidth);
		totalBar.valueLabel.text = _totalAsPercentage.ToString () + "%";

		accuracyBar.gameObject.SetActive (false);
		lifeBar.gameObject.SetActive (false);
		timeBar.gameObject.SetActive (false);

		totalBar.gameObject.SetActive (true);

		// The thresholds apply to the raw sum out of 155. For example, a sum of 140 shows two
		// sparkles and a sum of 100 shows none.
		int numGlobulesToShow = 0;
		if (scoreFloat > 150f)
			numGlobulesToShow = 3;
		else if (scoreFloat > 135f)
			numGlobulesToShow = 2;
		else if (scoreFloat > 100f)
			numGlobulesToShow = 1;

		for (int i = 0; i < totalBarSparkleParticles.Length; i++)
			totalBarSparkleParticles [i].gameObject.SetActive (i < numGlobulesToShow);

		// Only the first sparkle is played here. The others are just activated.
		if (numGlobulesToShow > 0)
			totalBarSparkleParticles [0].Play ();

		// Turns the strip toward Colours.Instance.hubbaBubba and fades the vignette in over 0.33
		// s.
		DOTween.To (() => _spriteStripColourProgress, x => _spriteStripColourProgress = x, 1f, 0.33f)
			.OnUpdate (UpdateSpriteStripColour);

		DOTween.To (() => _vignetteAlpha, x => _vignetteAlpha = x, 1f, 0.33f)
			.OnUpdate (UpdateVignetteAlpha);

		tiledLineTransform.DOScaleY (1f, 0.88f).SetEase (Ease.OutCubic).SetDelay (0.5f);

		buttonTransform.DOScaleY (1f, 0.33f).SetDelay (0.5f).SetEase (Ease.OutBack);

		helpButton.transform.DOScale (1f, 0.33f).SetDelay (1f).SetEase (Ease.OutBack);

		ReferenceManagerSplash.Instance.editorHero._anim.CrossFadeInFixedTime ("chickenDance", 0.5f);
		// ResetPanel and SetDisplay(false) cancel this pose if the panel closes first.
		Invoke ("StrikeAPose", strikeAPoseDelay);

		// Reports the rounded percentage as the ProTrainingScore objective.
		TODOList.Instance.DidTask (TODOList.Objective.ProTrainingScore, _totalAsPercentage);
	}

	private void StrikeAPose()
	{
		ReferenceManagerSplash.Instance.editorHero._anim.CrossFadeInFixedTime ("triumph", 0.2f);
	}

	private void UpdateSpriteStripColour()
	{
		Color lerpedColour = Color.Lerp (_initialSpriteStripColour, Colours.Instance.hubbaBubba, _spriteStripColourProgress);
		spriteStrip.GetComponent<UISprite> ().color = lerpedColour;
	}

	private void UpdateVignetteAlpha()
	{
		Color bossaNova = vignetteSprite.color;
		bossaNova.a = _vignetteAlpha;
		vignetteSprite.color = bossaNova;
	}

	private void OnFinishButtonClickListener()
	{
		// Removes the listener so further clicks do nothing. InitUI sets it again.
		finishButton.onClick.Clear ();
		ReplayManager.Instance.FinishAndExit ();
	}

	private void OnKeepGoingButtonClickListener()
	{
		ReplayManager.Instance.EndReplay (true);
		ShapeManager.Instance.ShowHideEditorSlidePanel (true);
		// Sets the editor shapes camera viewport corner back to the editor's bottom-right
		// reference.
		ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<UIViewport>().bottomRight = ReferenceManagerSplash.Instance.editorBottomRight;
	}

	public void OnHelpButtonClicked()
	{
		LanguageManager lang = LanguageManager.Instance;

		// The header, body and button text all come from localization keys.
		PopupManager.Instance.ShowInfoPopup (lang.GetTextValue("ProTrainingScoreHeader"),
			lang.GetTextValue("ProTrainingScoreDescription"),
			lang.GetTextValue("ButtonOk"));
	}
}
