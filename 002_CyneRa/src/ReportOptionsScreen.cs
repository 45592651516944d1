/*
 * Shows up to three report options and records the user's choice for ReportPopup. Start prepares
 * three colours and disables the Next button; ShowOptions fills in the labels, icons and colours;
 * OnOptionSelect highlights one option and enables Next. OnNextButtonClick then resets the screen,
 * writes the chosen number into ReportPopup's screen flow and moves on.
 */
using UnityEngine;

public class ReportOptionsScreen : MonoBehaviour
{
    private void Awake()
    {
    }

    /// <summary>
    /// Each colour is assigned only if its hex string parses; otherwise it stays at the default
    /// Color. Next starts with its button and scale components disabled, so it cannot be pressed
    /// before a selection.
    /// </summary>
    private void Start()
    {
        Color color;
        if (ColorUtility.TryParseHtmlString("#F27B7D", out color))
        {
            this.selectedColor = color;
        }
        if (ColorUtility.TryParseHtmlString("#A5A9AB", out color))
        {
            this.defaultColor = color;
        }
        if (ColorUtility.TryParseHtmlString("#96C93D", out color))
        {
            this.nextInnerColor = color;
        }
        UIButton component = this.buttonNext.GetComponent<UIButton>();
        if (component.enabled)
        {
            component.enabled = false;
        }
        UIButtonScale component2 = this.buttonNext.GetComponent<UIButtonScale>();
        if (component2.enabled)
        {
            component2.enabled = false;
        }
    }

    /// <summary>
    /// The loop runs over the optionsLabel parameter, so optionsIcon and optionsColor must be at
    /// least as long, and so must the scene arrays. optionsIcon[2] is read after the loop, so three
    /// entries are always needed.
    /// </summary>
    public void ShowOptions(string title, string message, string[] optionsLabel, string[] optionsIcon, string[] optionsColor, bool thirdButtonEnabled)
    {
        SmartLocalization.LanguageManager instance = SmartLocalization.LanguageManager.Instance;
        this.title.text = instance.GetTextValue(title, true);
        this.message.text = instance.GetTextValue(message, true);
        for (int i = 0; i < optionsLabel.Length; i++)
        {
            // This checks the incoming key, so an empty key leaves the scene label as it is.
            if (!string.IsNullOrEmpty(optionsLabel[i]))
            {
                this.optionsLabel[i].text = instance.GetTextValue(optionsLabel[i], true);
            }
            if (!string.IsNullOrEmpty(optionsIcon[i]))
            {
                this.optionsIcon[i].spriteName = optionsIcon[i];
            }
            Color color;
            // An empty or unparseable colour leaves the scene colour as it was.
            if (!string.IsNullOrEmpty(optionsColor[i]) && ColorUtility.TryParseHtmlString(optionsColor[i], out color))
            {
                this.optionsColor[i].color = color;
            }
        }
        // A non-empty third icon replaces the three-dot placeholder with the option's own icon,
        // and one specific sprite name is resized to 48 by 48.
        if (!string.IsNullOrEmpty(optionsIcon[2]))
        {
            if (this.threeDotIcon.activeSelf)
            {
                this.threeDotIcon.SetActive(false);
            }
            if (!this.optionThreeIcon.activeSelf)
            {
                this.optionThreeIcon.SetActive(true);
            }
            if (optionsIcon[2] == "MAK_Modal_Big M Token")
            {
                this.optionsIcon[2].SetDimensions(48, 48);
            }
        }
        // The third button's visibility comes only from the flag, whether or not its icon was set.
        this.thirdButton.SetActive(thirdButtonEnabled);
        if (!base.gameObject.activeSelf)
        {
            base.gameObject.SetActive(true);
        }
    }

    /// <summary>
    /// All backgrounds and label colours are reset first, so only one option looks selected. The
    /// loop bound is optionsBackground.Length but the loop also indexes optionsLabel, so both
    /// arrays need the same length.
    /// </summary>
    public void OnOptionSelect(GameObject selectedOption, GameObject selectedbg, UILabel labelcolor)
    {
        for (int i = 0; i < this.optionsBackground.Length; i++)
        {
            if (this.optionsBackground[i].activeSelf)
            {
                this.optionsBackground[i].SetActive(false);
            }
            this.optionsLabel[i].color = this.defaultColor;
        }
        selectedbg.SetActive(true);
        labelcolor.color = this.selectedColor;
        if (!this.buttonNext.GetComponent<UIButton>().enabled)
        {
            this.buttonNext.GetComponent<UIButton>().enabled = true;
        }
        if (!this.buttonNext.GetComponent<UIButtonScale>().enabled)
        {
            this.buttonNext.GetComponent<UIButtonScale>().enabled = true;
        }
        this.buttonNextBg.color = this.nextInnerColor;
        this.buttonNextIcon.spriteName = "MAK_Login Icons_Next 96x96";
        this.buttonNextIcon.width = 54;
        this.buttonNextIcon.height = 54;
        // The choice is read from the GameObject name, and a name other than Option1, Option2 or
        // Option3 leaves selected at its previous value. For example, selecting "Option2" sets
        // selected to 2.
        if (selectedOption.name == "Option1")
        {
            this.selected = 1;
        }
        if (selectedOption.name == "Option2")
        {
            this.selected = 2;
        }
        if (selectedOption.name == "Option3")
        {
            this.selected = 3;
        }
        // ReportPopup receives the selected option's label text, which is already localized, as
        // textInput.
        ReportPopup.Instance.textInput = labelcolor.text;
    }

    /// <summary>
    /// Undoes the selection look and disables Next, then hides the screen; selected itself is not
    /// cleared.
    /// </summary>
    private void ResetScreen()
    {
        for (int i = 0; i < this.optionsBackground.Length; i++)
        {
            if (this.optionsBackground[i].activeSelf)
            {
                this.optionsBackground[i].SetActive(false);
            }
            this.optionsLabel[i].color = this.defaultColor;
        }
        UIButton component = this.buttonNext.GetComponent<UIButton>();
        if (component.enabled)
        {
            component.enabled = false;
        }
        UIButtonScale component2 = this.buttonNext.GetComponent<UIButtonScale>();
        if (component2.enabled)
        {
            component2.enabled = false;
        }
        this.buttonNextBg.color = this.defaultColor;
        this.buttonNextIcon.spriteName = "MAK_Challenges_Next 88px grey";
        this.buttonNextIcon.SetDimensions(64, 64);
        if (base.gameObject.activeSelf)
        {
            base.gameObject.SetActive(false);
        }
    }

    public void OnNextButtonClick()
    {
        // The reset runs first and hides the screen, before the choice is written and ReportPopup
        // moves on.
        this.ResetScreen();
        int num = this.selected;
        // A selected value of 1, 2 or 3 is stored as the same number at ReportPopup's current
        // screenFlowIndex. Any other value, such as the initial 0, writes nothing, and
        // ToNextScreen still runs.
        if (num != 1)
        {
            if (num != 2)
            {
                if (num == 3)
                {
                    ReportPopup.Instance.screenFlow[ReportPopup.Instance.screenFlowIndex] = 3;
                }
            }
            else
            {
                ReportPopup.Instance.screenFlow[ReportPopup.Instance.screenFlowIndex] = 2;
            }
        }
        else
        {
            ReportPopup.Instance.screenFlow[ReportPopup.Instance.screenFlowIndex] = 1;
        }
        ReportPopup.Instance.ToNextScreen();
    }

    public GameObject[] optionsBackground = new GameObject[3];

    public UILabel title;

    public UILabel message;

    public UILabel[] optionsLabel = new UILabel[3];

    public UISprite[] optionsIcon = new UISprite[3];

    public UISprite[] optionsColor = new UISprite[3];

    public GameObject buttonNext;

    public UISprite buttonNextBg;

    public UISprite buttonNextIcon;

    public GameObject threeDotIcon;

    public GameObject optionThreeIcon;

    public GameObject thirdButton;

    private Color selectedColor;

    private Color defaultColor;

    private Color nextInnerColor;

    /// <summary>
    /// 0 until an option is chosen; set from the option's GameObject name and kept across
    /// ResetScreen.
    /// </summary>
    private int selected;
}
