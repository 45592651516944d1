/*
 * Shows one challenge video as an entry in a wrapping scroll list. SetData stores the Challenge,
 * fills the labels and punches the scale. SetImage loads the design image, then plays a pop-in
 * sound only if the item overlaps the panel's clip region. Clear resets the entry so it can be
 * reused, and OnClick plays the video and reports the view. All later calls read _challenge, so
 * SetData must run before SetImage or OnClick.
 */
using UnityEngine;
using DarkTonic.MasterAudio;
using System.Collections;

public class VideoBrowseObject : WrapObject {
    public UILabel titleLabel;
    public UILabel authorLabel;
    public UILabel timeLabel;
	public UILabel viewsLabel;
    public GameObject loading;
    public UITexture designTex;
    public GameObject designLoading;
    public GameObject noDesignImageObject;
	public GameObject playIcon;
	public GameObject adminFlag;

	private Challenge _challenge;

	public int ChallengeId {
		// Returns -1 until SetData has assigned a challenge.
		get { return _challenge == null ? -1 : _challenge.id; }
	}

    public override void SetData(ISearchable isearchable) {
		var challenge = isearchable as Challenge; 

		loading.SetActive(false);
        _challenge = challenge;
		
        titleLabel.text = _challenge.title;
		authorLabel.text = _challenge.authorName;
        viewsLabel.text = _challenge.runs.ToString();
		timeLabel.text = _challenge.description;
		adminFlag.SetActive(challenge.hidden);

        iTween.PunchScale(this.gameObject, iTween.Hash("amount", Vector3.one * 0.2f, "time", 1f));
    }

	public override void Clear() {
		designTex.mainTexture = null;
        noDesignImageObject.SetActive(false);
        // Stops the punch from SetData and restores the scale, so a recycled entry does not keep a
        // half-finished scale.
        iTween.Stop(this.gameObject);
        transform.localScale = Vector3.one;
		titleLabel.text = string.Empty; 
		timeLabel.text = string.Empty;
        designLoading.SetActive(false);
		playIcon.SetActive(false);
		loading.SetActive(true);
    }

	public void OnClick() {
        HelpManager.Instance.PlayMovieFromUrl(_challenge.url, true);
        SocialManager.Instance.WatchedVideo(_challenge.id);
	}

	public override IEnumerator SetImage(ISearchable iSearchable) {
		// Waits for the design image coroutine to finish before the play icon appears.
		yield return ChallengeBrowser.Instance.SetBrowseObjectDesignImage(designTex, noDesignImageObject, designLoading, _challenge);
        playIcon.SetActive(true);

        var audio = true;

        if (transform.parent.GetComponent<UIWrapContent>() != null && transform.parent.parent.GetComponent<UIPanel>() != null) {

            // The clip region's w is its vertical size and y is its vertical centre.
            var panelWidth = transform.parent.parent.GetComponent<UIPanel>().finalClipRegion.w;
            var panelCenter = transform.parent.parent.GetComponent<UIPanel>().finalClipRegion.y;

            var itemBottom = transform.localPosition.y + transform.parent.transform.localPosition.y;
            var itemTop = itemBottom + 0.5f * transform.parent.GetComponent<UIWrapContent>().itemSize;

            // The item spans from half an itemSize below its position to half above. With centre 0
            // and w 400, the panel covers -200 to 200. An item at 250 with itemSize 100 has its
            // lower edge at 200, which is not below 200, so it stays silent.
            audio = (itemBottom - 0.5f * transform.parent.GetComponent<UIWrapContent>().itemSize < panelCenter + 0.5f * panelWidth) && (itemTop > panelCenter - 0.5f * panelWidth);
        }

        if (audio)  MasterAudio.PlaySoundAndForget("ItemPopIn", 1f, HelperExtension.GetRandomMusicalPitch());

    }
}
