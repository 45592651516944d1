/*
 * Plays the results panel animation each time the object is enabled. Every animated element is
 * collapsed first, the score is shown, and a pass state picks the finish button look. The title
 * pops in and fades, and then a chain of tween callbacks (TitleComplete, then TitlePanelFadedOut,
 * then ShowPolaroid) expands the panel pieces with staggered delays and sounds. SkipButtonPressed
 * marks the active challenge complete and leaves the editor.
 */
using DarkTonic.MasterAudio;
using DG.Tweening;
using SmartLocalization;
using UnityEngine;

public class PanelExpander : MonoBehaviour
{
    public GameObject rootPanel;
    public UIPanel titlePanel;
    public Transform titleScaler;
    public Transform scoreTransform;
    public GameObject newRecordObject;
    public GameObject yourBestObject;
    public UILabel yourBestLabel;
    public UILabel finishButtonLabelFail;
    public UILabel finishButtonLabelPass;
    public GameObject finishButtonShield;
    public Animator finishButtonAnimator;
    public UILabel scoreLabel;

    public Transform background;
    public Transform spriteStrip;
    public Transform polaroidParent;
    public Transform tiledLineTransform;
    public Transform buttonTransform;

    public UIButton finishButton;
    public UIButton retryButton;

    public Transform skipHinge;

    /// <summary>
    /// Tween target for the title alpha; SetPanelAlpha copies it to titlePanel on each tween
    /// update, because the tween setter only writes this field.
    /// </summary>
    float _panelAlpha;
    void OnEnable()
    {
        Reset();
        scoreLabel.text = PopupTutorials.Instance.score.ToString();

        // A score of 1 or more, or a challenge already marked complete, counts as passed;
        // TitlePanelFadedOut repeats the same test to decide whether the skip hinge swings in.
        var passed = PopupTutorials.Instance.score >= 1 || ChallengeManager.Instance.activeChallenge.Status == "complete";
        finishButtonShield.SetActive(!passed);
        finishButtonLabelPass.gameObject.SetActive(passed);
        finishButtonLabelFail.gameObject.SetActive(!passed);

        var animName = (passed) ? "pulse" : "idle";
        finishButtonAnimator.Play(animName);

        titleScaler.transform.localScale = Vector3.zero;
        DOTween.To(()=> _panelAlpha, x=> _panelAlpha = x, 1 ,0.33f).OnUpdate(SetPanelAlpha);
        titleScaler.transform.DOScale(1f, 0.44f).SetEase(Ease.OutBounce);
        // The rest of the panel appears only after TitleComplete's 0.33 s fade-out finishes, so
        // nothing beyond the title shows for about 1.8 s.
        Invoke("TitleComplete", 1.5f);

        // A new record puts the polaroid 24 units higher and the score 16 units lower than the
        // other layout.
        if (PopupTutorials.Instance.gotNewRecord)
        {
            polaroidParent.transform.localPosition = new Vector2(0, -170);
            scoreTransform.localPosition = new Vector2(0, 16);
        }
        else
        {
            polaroidParent.transform.localPosition = new Vector2(0, -194);
            scoreTransform.localPosition = new Vector2(0, 32);
        }
    }

    /// <summary>
    /// Collapses each element along the axis its later tween grows, such as the background to zero
    /// width and the strip, line and buttons to zero height, so every open starts from the same
    /// state; the skip hinge waits at 90 degrees.
    /// </summary>
    void Reset()
    {
        background.transform.localScale = new Vector3(0, 1, 1);
        spriteStrip.transform.localScale = new Vector3(1, 0, 1);
        titlePanel.alpha = 0;
        buttonTransform.localScale = new Vector3(1, 0, 1);
        _panelAlpha = 0f;
        tiledLineTransform.localScale = new Vector3(1, 0, 1);

        polaroidParent.transform.localScale = Vector3.zero;
        newRecordObject.transform.localScale = new Vector3(0, 1, 1);
        yourBestObject.transform.localScale = new Vector3(0, 1, 1);

        newRecordObject.SetActive(false);
        yourBestObject.SetActive(false);
        skipHinge.transform.localEulerAngles = new Vector3(0, 0, 90);
    }

    void SetPanelAlpha()
    {
        titlePanel.alpha = _panelAlpha;
    }

    void TitleComplete()
    {
        DOTween.To(()=> _panelAlpha, x=> _panelAlpha = x, 0 ,0.33f).OnUpdate(SetPanelAlpha).OnComplete(TitlePanelFadedOut);
    }

    void TitlePanelFadedOut()
    {
        // The sounds all start now, but with delays of 0, 0.3, 0.72 and 0.85 s.
        MasterAudio.PlaySoundAndForget("Woosh", 1, null, 0, "Woosh1", null);
        MasterAudio.PlaySoundAndForget("Woosh", 1, null, 0.3f, "Woosh2", null);
        MasterAudio.PlaySoundAndForget("SlideUpSmall", 1, null, 0.72f, null, null);
        MasterAudio.PlaySoundAndForget("CatchTheRabbitCue", 1, null, 0.85f, null, null);

        // Strip, line and buttons follow the background after 0.36, 0.5 and 0.75 s; the polaroid
        // waits for the background tween to complete.
        background.DOScaleX(1, 0.44f).SetEase(Ease.OutBounce).OnComplete(ShowPolaroid);
        spriteStrip.DOScaleY(1, 0.44f).SetEase(Ease.OutBack).SetDelay(0.36f);
        tiledLineTransform.DOScaleY(1, 0.88f).SetEase(Ease.OutCubic).SetDelay(0.5f);
        buttonTransform.DOScaleY(1, 0.33f).SetDelay(0.75f).SetEase(Ease.OutBack);
        if (!((PopupTutorials.Instance.score >= 1) || (ChallengeManager.Instance.activeChallenge.Status == "complete")))
        {
            skipHinge.DOLocalRotate(new Vector3(0, 0, 3), 0.66f).SetEase(Ease.OutBack).SetDelay(1.33f);
        }


        // The new-record banner also needs a score above 0, so a new record with score 0 shows
        // neither banner; otherwise the localized best text gets its <arg> placeholder replaced by
        // the best score.
        if (PopupTutorials.Instance.gotNewRecord)
        {
            if (PopupTutorials.Instance.score > 0)
            {
                newRecordObject.SetActive(true);
                newRecordObject.transform.DOScaleX(1, 0.44f).SetEase(Ease.OutBack).SetDelay(0.88f);
            }
        }
        else
        {
            yourBestObject.SetActive(true);
            yourBestLabel.text = LanguageManager.Instance.GetTextValue("CatchTheRabbitYourBest").Replace("<arg>", ChallengeManager.Instance.activeChallenge.bestScore.ToString());
            yourBestObject.transform.DOScaleX(1, 0.44f).SetEase(Ease.OutBack).SetDelay(0.88f);
        }
    }

    void ShowPolaroid()
    {
        polaroidParent.transform.DOScale(0.9f, 0.88f).SetEase(Ease.OutBack);
    }

    public void SkipButtonPressed()
    {
        // Completion is sent to both remote services with the current user id, then the local
        // challenge is flagged newly completed and its object, when found, is refreshed before the
        // editor closes.
        SocialManager.Instance.UpdateUserChallenge("", "complete", ChallengeManager.Instance.activeChallenge.id);
        MakerAssets.Instance.UpdateUserChallenge(ChallengeManager.Instance.activeChallenge, SocialManager.Instance.m_nUserID, "", "complete");
        ChallengeManager.Instance.activeChallenge.newlyCompleted = true;
        ChallengeObject challengeObject = ChallengeManager.Instance.GetChallengeObjectById(ChallengeManager.Instance.activeChallenge.id);
        if (challengeObject != null)
        {
            challengeObject.ConfigureToStatus(ShapeManager.Instance.isEditorEnabled);
        }


        DesignManager.Instance.LeaveEditor(false);
    }
}
