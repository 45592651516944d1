/*
 * Runs the promise popup in stages. Start writes a welcome message with the username,
 * ToPromiseScreen reshapes the popup into the promise list, and PromiseOne, PromiseTwo and
 * PromiseThree each tick one promise and reveal the next one, with the third revealing the promise
 * button instead. iPromise records the promise with SocialManager and destroys the popup object.
 * The stages use index positions 0 to 2 in ticks, tickEnabled and promises, so each of these
 * arrays needs at least three entries.
 */
using UnityEngine;

public class PromisePopup : MonoBehaviour
{
    public GameObject promisePopup;

    public GameObject iconRoot;

    public GameObject popupRoot;

    public UILabel titleLabel;

    public UILabel messageLabel;

    public GameObject nextButton;

    public GameObject promiseButton;

    public AudioReader mainAudioButton;

    public GameObject rootPromises;

    public GameObject[] promises;

    public GameObject[] ticks;

    /// <summary>
    /// Parallel to ticks: entry i is the object activated when promise i is ticked.
    /// </summary>
    public GameObject[] tickEnabled;

    private void Start()
    {
        // <arg> in the welcome text is replaced with the user's name before any Arabic reflow, so
        // the reflow measures the final string.
        string text = SmartLocalization.LanguageManager.Instance.GetTextValue("PromisePopupMessageWelcome", true).Replace("<arg>", SocialManager.Instance.m_sUsername);
        if (ArabicSupport.ArabicFixer.IsCurrentLanguageArabic)
        {
            text = ArabicSupport.ArabicFixer.GetCorrectMultiLineText(text, messageLabel.width, messageLabel.bitmapFont, messageLabel.ArabicFontSize);
        }
        messageLabel.text = text;
    }

    public void ToPromiseScreen()
    {
        UIRect uIRect = this.popupRoot.GetComponent<UISprite>();
        // The popup sprite's anchors are moved to fixed offsets for the promise list, and the
        // message is later placed at a fixed local position.
        uIRect.bottomAnchor.absolute = -320;
        uIRect.topAnchor.absolute = 192;
        this.mainAudioButton.gameObject.SetActive(false);
        SmartLocalization.LanguageManager instance = SmartLocalization.LanguageManager.Instance;
        string text = instance.GetTextValue("PromisePopupTitle", true);
        if (ArabicSupport.ArabicFixer.IsCurrentLanguageArabic)
        {
            text = ArabicSupport.ArabicFixer.GetCorrectMultiLineText(text, titleLabel.width, titleLabel.bitmapFont, titleLabel.ArabicFontSize);
        }
        titleLabel.text = text;
        string text2 = instance.GetTextValue("PromisePopupMessage", true);
        if (ArabicSupport.ArabicFixer.IsCurrentLanguageArabic)
        {
            text2 = ArabicSupport.ArabicFixer.GetCorrectMultiLineText(text2, messageLabel.width, messageLabel.bitmapFont, messageLabel.ArabicFontSize);
        }
        messageLabel.text = text2;
        this.messageLabel.gameObject.transform.localPosition = new Vector2(0f, 124f);
        if (this.nextButton.activeSelf)
        {
            this.nextButton.SetActive(false);
        }
        if (!this.rootPromises.activeSelf)
        {
            this.rootPromises.SetActive(true);
        }
    }

    public void PromiseOne()
    {
        if (!this.tickEnabled[0].activeSelf)
        {
            this.tickEnabled[0].SetActive(true);
        }
        if (this.tickEnabled[0].activeSelf)
        {
            // After ticking, the tick's scale tween and play-tween are stopped and its scale is
            // pinned to 1, so it rests at full size instead of animating.
            this.ticks[0].GetComponent<TweenScale>().enabled = false;
            this.ticks[0].GetComponent<UIPlayTween>().enabled = false;
            this.ticks[0].transform.localScale = new Vector3(1f, 1f, 1f);
        }
        // Ticking the first promise reveals the second, and PromiseTwo reveals the third in the
        // same way.
        if (!this.promises[1].activeSelf)
        {
            this.promises[1].SetActive(true);
        }
    }

    public void PromiseTwo()
    {
        if (!this.tickEnabled[1].activeSelf)
        {
            this.tickEnabled[1].SetActive(true);
        }
        if (this.tickEnabled[1].activeSelf)
        {
            this.ticks[1].GetComponent<TweenScale>().enabled = false;
            this.ticks[1].GetComponent<UIPlayTween>().enabled = false;
            this.ticks[1].transform.localScale = new Vector3(1f, 1f, 1f);
        }
        if (!this.promises[2].activeSelf)
        {
            this.promises[2].SetActive(true);
        }
    }

    public void PromiseThree()
    {
        if (!this.tickEnabled[2].activeSelf)
        {
            this.tickEnabled[2].SetActive(true);
        }
        if (this.tickEnabled[2].activeSelf)
        {
            this.ticks[2].GetComponent<TweenScale>().enabled = false;
            this.ticks[2].GetComponent<UIPlayTween>().enabled = false;
            this.ticks[2].transform.localScale = new Vector3(1f, 1f, 1f);
        }
        // The last tick reveals the promise button instead of another promise.
        if (!this.promiseButton.activeSelf)
        {
            this.promiseButton.SetActive(true);
        }
    }

    public void iPromise()
    {
        SocialManager.Instance.UserPromised();
        // hasPromised is also set locally, so checks that read it, such as those in
        // PopupMembersOnly, see the promise at once.
        SocialManager.Instance.hasPromised = true;
        // The destroyed object is promisePopup, which need not be this component's own GameObject.
        UnityEngine.Object.Destroy(this.promisePopup);
    }
}
