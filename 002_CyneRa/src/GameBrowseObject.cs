/*
 * Fills one recycled grid cell of the game browser with a challenge's title, author, rating,
 * completions, shares and difficulty sprite. SetImage then loads the cell's image and plays a pop
 * sound if the cell overlaps the panel's clip region. Clear resets the cell for reuse and, when
 * memory is low, destroys its texture.
 */
using System.Collections;
using DarkTonic.MasterAudio;
using UnityEngine;

public class GameBrowseObject : WrapObject
{

    public UILabel titleLabel, authorLabel, completesLabel, sharesLabel;
    public UISprite difficultySprite;
    public UILabel ratingLabel;
    public UITexture designTex;
    public GameObject designLoading;
    public GameObject filled, unfilled;

    Challenge _challenge;

    /// <summary>
    /// Returns -1 when no challenge has been set.
    /// </summary>
    public int ChallengeId
    {
        get
        {
            if (_challenge == null) { return -1; }
            return _challenge.id;
        }
    }

    public override void SetData(ISearchable iSearchable)
    {
        var challenge = iSearchable as Challenge;
        _challenge = challenge;

        string title = _challenge.title;
        //if arabic support fix title
        if (ArabicSupport.ArabicFixer.HasArabicCharacters(title))
        {
            title = ArabicSupport.ArabicFixer.Fix(title, true);
        }

        titleLabel.text = title;
        authorLabel.text = _challenge.authorName;
        // The rating is the average: rateSum 9 over rateCount 2 shows "4.5", and 8 over 2 shows
        // "4". A challenge with no ratings shows "?".
        ratingLabel.text = _challenge.rateCount == 0 ? "?" : ((float)_challenge.rateSum / _challenge.rateCount).ToString("0.#");
        completesLabel.text = challenge.completes.ToString();
        sharesLabel.text = challenge.shares.ToString();

        // A difficulty of -1 means the challenge has none, so the sprite is hidden.
        difficultySprite.gameObject.SetActive(!(challenge.difficulty == -1));

        //old ui effects
        unfilled.SetActive(false);
        filled.SetActive(true);

        if (challenge.difficulty != -1) //easy medium hard difficulty
        {
            // Values up to 3 are easy, up to 7 are medium, and anything above 7 is hard.
            difficultySprite.spriteName = (challenge.difficulty <= 3 ? "difficultyEasy" : challenge.difficulty <= 7 ? "difficultyMedium" : "difficultyHard");
        }

        //new old ui effects
        iTween.PunchScale(gameObject, iTween.Hash("amount", Vector3.one * (0.2f), "time", 1f));
    }

    public override void Clear()
    {
        //remove texture reference from ui to avoid any memory issues
        if (PerfManager.Instance != null)//if not null then this scene has loaded it. adjust accordingly
        {
            // The threshold 15728640 equals 15 × 1024 × 1024.
            if (PerfManager.Instance.IsLowMemoryDevice() || PerfManager.Instance.IsInLowMemoryState(15728640L))
            {
                //is low memory either by in game budget or initial low memory device
                Destroy(designTex.mainTexture);
            }
        }

        // The reference is cleared in every case so the reused cell shows no stale image.
        designTex.mainTexture = null;

        // Stopping the punch tween and resetting the scale keeps a reused cell from keeping a
        // partial scale.
        iTween.Stop(gameObject);
        transform.localScale = Vector3.one;

        titleLabel.text = string.Empty;
		designLoading.SetActive(false);
		filled.SetActive(false);
		unfilled.SetActive(true);
	}

    public void OnClick()
    {
        GameBrowser.Instance.SelectGame(_challenge);
    }

    public override IEnumerator SetImage(ISearchable iSearchable)
    {
        // Waits until the image has loaded before the visibility check.
        yield return GameBrowser.Instance.SetUITextureImage(new UITexture[] { designTex }, designLoading, _challenge, true);

        float widthPanel = GameBrowser.Instance.gridPanel.GetComponent<UIPanel>().finalClipRegion.w;
        float clipRegionY = GameBrowser.Instance.gridPanel.GetComponent<UIPanel>().finalClipRegion.y;
        float itemYPos = transform.localPosition.y + transform.parent.transform.localPosition.y;
        float topYPos = itemYPos + 0.5f * transform.parent.GetComponent<UIWrapContent>().itemSize;
        // The cell spans itemYPos plus or minus half the item size, and the clip region's w gives
        // the visible height around clipRegionY. For example, with clip y 0, w 800 and item size
        // 200, a cell at y 300 (200 to 400) overlaps the range -400 to 400 and plays the sound. A
        // cell at y 600 does not.
        if (itemYPos - 0.5f * transform.parent.GetComponent<UIWrapContent>().itemSize < clipRegionY + 0.5f * widthPanel && topYPos > clipRegionY - 0.5f * widthPanel)
        {
            // A random musical pitch varies the sound from one cell to the next.
            MasterAudio.PlaySoundAndForget("ItemPopIn", pitch: HelperExtension.GetRandomMusicalPitch());
        }
    }
}
