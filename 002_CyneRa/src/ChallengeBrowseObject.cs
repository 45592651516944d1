/*
 * Fills one reusable row of a scrolling challenge list from a Challenge record and resets it when
 * the row is recycled. SetData writes the labels and plays a scale punch, and Clear blanks the
 * image and text and shows the loading indicator again. SetImage is a coroutine that waits for
 * ChallengeBrowser to load the design image, then plays a pop-in sound only if the row overlaps
 * the panel's visible area. Update swaps the author and "by" label positions while the language is
 * Arabic and restores them otherwise, using positions captured once in Awake.
 */
using System.Collections;
using ArabicSupport;
using DarkTonic.MasterAudio;
using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// Class for the challengebrowse items.
/// </summary>
public class ChallengeBrowseObject : WrapObject
{
    public UILabel titleLabel;
	public UILabel authorLabel;	

	public UILabel createdAtLabel;
	public UILabel descriptionLabel;
	public UILabel completesLabel;
	public UILabel sharesLabel;
	public UILabel ratingLabel;
	public UILabel timespanLabel;

	public GameObject loading;
	public UITexture designTex;
	public GameObject designLoading;
    public GameObject noDesignImageObject;
    public UILabel byLabel;

    Challenge _challenge;

    /// <summary>
    /// Returns -1 until SetData has stored a challenge.
    /// </summary>
    public int ChallengeId
    {
        get
        {
            if (_challenge == null)
            {            
                return -1;
            }

            return _challenge.id;
        }
    }

    [SerializeField]
    bool switchedLabels;


    [SerializeField]
    private Vector3 originalByLabelPosition,originalAuthorPosition;
    [SerializeField]
    private bool positionInitialized = false;

    public override void Awake()
    {
        base.Awake();
        if (!positionInitialized)
        {
            originalByLabelPosition = byLabel.transform.localPosition;
            originalAuthorPosition = authorLabel.transform.localPosition;
            positionInitialized = true;
        }
    }

    public override void Update()
	{
		if (ArabicFixer.IsCurrentLanguageArabic)
        {
            // switchedLabels makes the move run once per language change rather than every frame.
            if (!switchedLabels)
            {
                switchedLabels = true;
                // switch the 2 labels
                authorLabel.transform.localPosition = new Vector3(originalByLabelPosition.x, authorLabel.transform.localPosition.y, authorLabel.transform.localPosition.z);
                var labelX = -14f;
                byLabel.transform.localPosition = new Vector3(labelX, originalAuthorPosition.y, byLabel.transform.localPosition.z);
                byLabel.UpdateNGUIText();
            }
        }
        else
        {
            if (switchedLabels)
            {
                // reset the 2 labels
                authorLabel.transform.localPosition = originalAuthorPosition;
                byLabel.transform.localPosition = originalByLabelPosition;
                byLabel.UpdateNGUIText();
                switchedLabels = false;
            }
            
        }
	}

	public override void SetData(ISearchable isearchable)
	{
		Challenge challenge = isearchable as Challenge;

		loading.SetActive (false);

		_challenge = challenge;

		authorLabel.text = _challenge.authorName;
		titleLabel.text = _challenge.title;
		descriptionLabel.text = _challenge.description;
		// Average rating with at most one decimal, so a sum of 9 over 2 ratings shows "4.5" and 8
		// over 2 shows "4". Zero ratings show "?", which also avoids dividing by zero.
		ratingLabel.text = (_challenge.rateCount == 0 ? "?" : ((float)_challenge.rateSum / (float)_challenge.rateCount).ToString ("0.#"));
	
		completesLabel.text = challenge.completes.ToString ();
		sharesLabel.text = challenge.shares.ToString ();

		timespanLabel.text = DesignManager.Instance.GetRelativeTimespan(challenge.creationDate, false);

		iTween.PunchScale(gameObject, iTween.Hash("amount", Vector3.one * 0.2f,"time", 1f));
	}

	public override void Clear()
	{
		designTex.mainTexture = null;
        noDesignImageObject.SetActive (false);
		// Stops any running punch tween and resets the scale, so a recycled row does not keep a
		// half-scaled size.
		iTween.Stop (gameObject);
		transform.localScale = Vector3.one;
		titleLabel.text = string.Empty;
		descriptionLabel.text = string.Empty;	

		designLoading.SetActive (false);
		loading.SetActive (true);
	}

    public void ClickedObject()
	{		
		ChallengeBrowser.Instance.SelectChallenge(_challenge);
	}

	public override IEnumerator SetImage(ISearchable iSearchable)
	{
		yield return ChallengeBrowser.Instance.SetBrowseObjectDesignImage(designTex, noDesignImageObject, designLoading, _challenge);
        bool playPitch = true;

        // The visibility check needs a UIWrapContent parent and a UIPanel grandparent. Without
        // them the sound always plays.
        if (transform.parent.GetComponent<UIWrapContent> () != null && transform.parent.parent.GetComponent<UIPanel>()!=null) {
            float myHeight = transform.parent.parent.GetComponent<UIPanel> ().finalClipRegion.w;
            float panelClipStart = transform.parent.parent.GetComponent<UIPanel> ().finalClipRegion.y;
            // The row's centre in panel space is its own local y plus the wrap container's offset.
            float wrapItemHeightCenter = this.transform.localPosition.y+transform.parent.transform.localPosition.y;
            float wrapItemHeightTop = wrapItemHeightCenter+0.5f*transform.parent.GetComponent<UIWrapContent> ().itemSize;
            float wrapItemHeightBottom = wrapItemHeightCenter-0.5f*transform.parent.GetComponent<UIWrapContent> ().itemSize;
            // For example, a clip centre of 0 and height 400 give a visible range of -200 to 200.
            // A row centred at 150 with itemSize 100 spans 100 to 200, so it overlaps and the
            // sound plays.
            playPitch = (wrapItemHeightBottom<panelClipStart+0.5f*myHeight) && (wrapItemHeightTop>panelClipStart-0.5f*myHeight);
        }
        if(playPitch){
            MasterAudio.PlaySoundAndForget("ItemPopIn",1f,HelperExtension.GetRandomMusicalPitch());
        }
	}
}
