/*
 * A browser list item for one challenge, showing its title, author, description, a new badge and a
 * hidden flag, and opening its pro training replay on click. SetData fills the labels, switching
 * them to a right-aligned, shrinking layout for Arabic and restoring saved settings once the
 * language changes back. Clear blanks the item for reuse and shows its loading indicator. SetImage
 * loads the design image through the challenge browser, crops it to the widget and plays a pop
 * sound when the item is inside the visible panel.
 */
using UnityEngine;
using System;
using System.Collections;
using ArabicSupport;
using DarkTonic.MasterAudio;
using SmartLocalization;

public class TutorialBrowseObject : WrapObject
{
	public UILabel titleLabel;
	public UILabel authorLabel;
	public UILabel descriptionLabel;
	public GameObject loading;
	public UITexture designTex;
	public GameObject designLoading;
	public GameObject noDesignImageObject;
	public GameObject newEgg;
    public GameObject adminFlag;
	
    public int ChallengeId
    {
        // Returns -1 until SetData has assigned a challenge.
        get { return _challenge != null ? _challenge.id : -1; }
    }

	/// <summary>
	/// The label settings below are captured once, on the first SetData, so that the Arabic layout
	/// can be undone later.
	/// </summary>
	bool labelsInit;
	bool hasBeenArabic;
	NGUIText.Alignment originalTitleAlignment;
	NGUIText.Alignment originalAuthorAlignment;
	Vector3 originalTitlePosition;
	Vector3 originalAuthorPosition;
	UILabel.Overflow originalTitleOverflow;
	UILabel.Overflow originalAuthorOverflow;
	int originalTitleWidth;
	int originalAuthorWidth;
	Challenge _challenge;
    public override void SetData(ISearchable isearchable)
	{
		if (!labelsInit) {
			originalTitleAlignment = titleLabel.alignment;
			originalAuthorAlignment = authorLabel.alignment;
			originalTitlePosition = titleLabel.transform.position;
			originalAuthorPosition = authorLabel.transform.position;
			originalTitleOverflow = titleLabel.overflowMethod;
			originalAuthorOverflow = authorLabel.overflowMethod;
			originalTitleWidth = titleLabel.width;
			originalAuthorWidth = authorLabel.width;
			labelsInit = true;
		}

		var challengeData = isearchable as Challenge;
		
		loading.SetActive(false);
        _challenge = challengeData;
		string title = _challenge.title;

		// check to reverse RTL text
		if (ArabicFixer.IsCurrentLanguageArabic) {
			hasBeenArabic = true;
			titleLabel.overflowMethod = UILabel.Overflow.ShrinkContent;
			authorLabel.overflowMethod = UILabel.Overflow.ShrinkContent;
			titleLabel.width = 200;
			authorLabel.width = 200;
			titleLabel.alignment = NGUIText.Alignment.Right;
			authorLabel.alignment = NGUIText.Alignment.Right;
			title = ArabicFixer.Fix (title, true);
			authorLabel.text = _challenge.authorName + " " + LanguageManager.Instance.GetTextValue ("DetailsPanel1");
		}
		else {
			// Positions are saved but not restored here.
			if (hasBeenArabic) {
				titleLabel.overflowMethod = originalTitleOverflow;
				authorLabel.overflowMethod = originalAuthorOverflow;
				titleLabel.width = originalTitleWidth;
				authorLabel.width = originalAuthorWidth;
				titleLabel.alignment = originalTitleAlignment;
				authorLabel.alignment = originalAuthorAlignment;
				hasBeenArabic = false;
			}
			authorLabel.text = LanguageManager.Instance.GetTextValue ("DetailsPanel1") + " " + _challenge.authorName;
		}

		titleLabel.text = title;
		descriptionLabel.text = _challenge.description;
		// The badge shows for challenges created within the last seven days of local time.
		newEgg.SetActive(_challenge.creationDate > System.DateTime.Now.AddDays(-7));
        adminFlag.SetActive(challengeData.hidden);

        // Clear stops this tween and resets the scale, so a reused item does not keep a
        // half-finished punch.
        iTween.PunchScale(gameObject, iTween.Hash("amount",Vector3.one * 0.2f, "time", 1f));
    }

	public override void Clear()
	{
		designTex.mainTexture = null;
		noDesignImageObject.SetActive(false);
		iTween.Stop(gameObject);
        this.transform.localScale = Vector3.one;
		titleLabel.text = string.Empty;
        descriptionLabel.text = string.Empty;
		designLoading.SetActive(false);
		loading.SetActive(true);
	}

	public void OnClick()
	{
        // The load reason and active challenge are set before the fade starts, which hands off to
        // the replay manager's object with the name LoadProTraining.
        DesignManager.Instance.designLoadReason = DesignManager.DesignLoadReason.matchReplay;
        ChallengeManager.Instance.HideChallengeScreen();
        ChallengeManager.Instance.cameThroughChallenge = true;

        ChallengeManager.Instance.activeChallenge = _challenge;

        MasterAudio.PlaySoundAndForget("SlideOut");
        CameraFader.Instance.FadeToBlack(1f, ReplayManager.Instance.gameObject, "LoadProTraining");
        AnalyticsManager.Instance.LogEvent("SGI:Button:Learn");
    }

    public override IEnumerator SetImage(ISearchable iSearchable)
    {
        yield return ChallengeBrowser.Instance.SetBrowseObjectDesignImage(designTex, noDesignImageObject, designLoading,_challenge);
        if (designTex.mainTexture != null)
        {
            // The widget-to-texture ratios crop the texture around its centre: a 200-wide widget
            // on a 400-wide texture gives a ratio of 0.5, an x offset of 0.25 and a width of 0.5,
            // showing the middle half.
            var widthToHeightRatio = (float)designTex.width / (float)designTex.mainTexture.width;
			var heightToHeightRatio = (float)designTex.height / (float)designTex.mainTexture.height;

			designTex.uvRect = new Rect(0.5f * (1 - widthToHeightRatio), 0.5f * (1 - heightToHeightRatio), widthToHeightRatio, heightToHeightRatio);

			bool visibleInPanel = true;
			// When the parent is a wrap container inside a panel, the item counts as visible if
			// its vertical extent overlaps the panel's clip region; otherwise it is assumed
			// visible.
			if (transform.parent.GetComponent<UIWrapContent>() != null && transform.parent.parent.GetComponent<UIPanel>() != null)
			{
				float panelHeight = transform.parent.parent.GetComponent<UIPanel>().finalClipRegion.w;
				float panelTop = transform.parent.parent.GetComponent<UIPanel>().finalClipRegion.y;
                Vector3 pos = transform.localPosition + transform.parent.transform.localPosition;

                float top = pos.y + 0.5f * transform.parent.GetComponent<UIWrapContent>().itemSize;
                float bottom = pos.y - 0.5f * transform.parent.GetComponent<UIWrapContent>().itemSize;

                visibleInPanel = (bottom < (panelTop + 0.5f * panelHeight) && top > (panelTop - 0.5f * panelHeight));
			}

			// The pop sound plays at a random musical pitch, and only for items on screen.
			if (visibleInPanel)
            	MasterAudio.PlaySoundAndForget("ItemPopIn", 1, HelperExtension.GetRandomMusicalPitch());
        }
    }
		
}
