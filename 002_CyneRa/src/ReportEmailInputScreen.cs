/*
 * Shows the report email screen with localized texts and checks the address the user types before
 * storing it on ReportPopup and calling SendReport. An empty address is accepted and forwarded,
 * while a non-empty one must pass the email check.
 */
using UnityEngine;

public class ReportEmailInputScreen : MonoBehaviour
{
    private void Awake()
    {
    }

    private void Start()
    {
    }

    /// <summary>
    /// Every text argument is a localization key. Only the message is reflowed for Arabic, and this
    /// happens after the screen is activated.
    /// </summary>
    public void ShowEmailInput(string title, string message, string textFieldLabel, string parentsMessage)
    {
        SmartLocalization.LanguageManager instance = SmartLocalization.LanguageManager.Instance;
        this.title.text = instance.GetTextValue(title, true);
        this.textFieldLabel.text = instance.GetTextValue(textFieldLabel, true);
        this.parentsMessage.text = instance.GetTextValue(parentsMessage, true);
        if (!base.gameObject.activeSelf)
        {
            base.gameObject.SetActive(true);
        }
        string text = instance.GetTextValue(message, true);
        if (ArabicSupport.ArabicFixer.IsCurrentLanguageArabic)
        {
            text = ArabicSupport.ArabicFixer.GetCorrectMultiLineText(text, this.message.width, this.message.bitmapFont, this.message.ArabicFontSize);
        }
        this.message.text = text;
    }

    public void OnOkButtonClick()
    {
        string value = this.emailInput.value;
        // An empty field skips validation and goes to the else branch, so the report is sent with
        // an empty address.
        if (!string.IsNullOrEmpty(value) && !CyneRa.Utilities.InputValidation.IsEmailCorrect(value))
        {
            Color color;
            // A bad address tints the border with a parsed hex colour and shows the error label,
            // and the screen stays open.
            if (ColorUtility.TryParseHtmlString("#F27B7D", out color))
            {
                this.emailInputBorder.color = color;
            }
            if (!this.emailIncorrectLabel.activeSelf)
            {
                this.emailIncorrectLabel.SetActive(true);
            }
        }
        else
        {
            // The address is stored on ReportPopup before the screen hides and SendReport runs.
            ReportPopup.Instance.emailAddress = value;
            if (base.gameObject.activeSelf)
            {
                base.gameObject.SetActive(false);
            }
            ReportPopup.Instance.SendReport();
        }
    }

    public void OnMoreInfoButtonClick()
    {
        Application.OpenURL("https://www.example/legal-privacy/#ACP");
    }

    public UILabel title;

    public UILabel message;

    public UILabel textFieldLabel;

    public UILabel parentsMessage;

    public UIInput emailInput;

    public UISprite emailInputBorder;

    public GameObject emailIncorrectLabel;
}
