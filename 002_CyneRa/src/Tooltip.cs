/*
 * Shows a shared tooltip for the object it sits on. Awake hooks the UIButton hover events:
 * StartShow starts a 0.5 s countdown in Update, and Show fills and places the shared tooltip; Hide
 * closes it. Show picks the title-only or title-with-description layout and localizes the keys. It
 * can substitute a user statistic into the title and handles right-to-left layout for Arabic. It
 * converts the origin to UI coordinates through the chosen camera and then pushes the tooltip back
 * inside the screen edges. A right mouse press or disabling the object hides it.
 */
using SmartLocalization;
using UnityEngine;

public class Tooltip : MonoBehaviour
{
    public string titleKey;
    public string descriptionKey;
    /// <summary>
    /// Hover delay in seconds, shared by all tooltips.
    /// </summary>
    private static float toShow = 0.5f;
    bool _showing = false;
    bool _counting = false;
    float _time;
    public enum TooltipCamera
    {
        popups,
        shapes,
        login,
    }
    public enum ArgumentValue
    {
        None,
        Heart,
        Comments,
        Views,
        Mentions,
        Tokens,
        Followers,
        Medals,
        STLDownloads
    }

    public TooltipCamera tooltipCamera;
    public ArgumentValue titleArgumentValue;
    public Transform originOverride;

    public void StartShow()
    {
        _time = toShow;
        _counting = true;
    }

    void Update()
    {
        // Counts down only until shown, so Show is called once per hover.
        if(_counting && !_showing)
        {
            _time -= Time.deltaTime;
            if(_time < 0)
            {
                Show();
            }
        }

        // isMouse1Down refers to the right button in Unity's numbering.
        if(_showing && DesktopInputManager.Instance.isMouse1Down)
        {
            Hide();
        }
    }

    public void Show()
    {
        // A stored "Tooltips" value of 1 turns all tooltips off.
        if(PlayerPrefs.GetInt("Tooltips", 0) == 1)
        {
            return;
        }

        if(_showing) return; // quit if already showing - this can happen because you can click a character button as you leave and this adds double numbers

        // An empty descriptionKey selects the title-only layout; otherwise the layout with a
        // description is used.
        ReferenceManagerSplash.Instance.tooltipWithDescription.SetActive(descriptionKey != "");
        ReferenceManagerSplash.Instance.tooltipTitleOnly.SetActive(descriptionKey == "");
        string title = LanguageManager.Instance.GetTextValue( titleKey );


        if (titleArgumentValue != ArgumentValue.None)
        {
            // Each ArgumentValue maps to one user statistic replacing "<arg>". Any value not
            // listed, including Views, falls through to the view count.
            title = title.Replace("<arg>", titleArgumentValue == ArgumentValue.Comments ? UserSettings.Instance.userCommentCount.ToString() :
            titleArgumentValue == ArgumentValue.Followers ? UserSettings.Instance.userFollowerCount.ToString() :
            titleArgumentValue == ArgumentValue.Heart ? UserSettings.Instance.userKarma.ToString() :
            titleArgumentValue == ArgumentValue.Medals ? UserSettings.Instance.userMedalCount.ToString() :
            titleArgumentValue == ArgumentValue.Mentions ? UserSettings.Instance.userMentionCount.ToString() :
            titleArgumentValue == ArgumentValue.STLDownloads ? UserSettings.Instance.userSTLDownloadCount.ToString() :
            titleArgumentValue == ArgumentValue.Tokens ? SocialManager.Instance.tokens.ToString() : UserSettings.Instance.userViewCount.ToString());
        }

        // Capitalizes only the first character of the title, leaving the rest as localized.
        if (!string.IsNullOrEmpty(title))
        title = title.Substring(0, 1).ToUpper() + title.Substring(1);

        if (descriptionKey != "")
        {
            ReferenceManagerSplash.Instance.tooltipWithDescriptionTitleLabel.text = title;

            string text = LanguageManager.Instance.GetTextValue( descriptionKey );

            UILabel label = ReferenceManagerSplash.Instance.tooltipDescriptionLabel;
            if (ArabicSupport.ArabicFixer.IsCurrentLanguageArabic)
            {
                ReferenceManagerSplash.Instance.tooltipWithDescriptionTitleLabel.pivot = UIWidget.Pivot.Right;
                label.pivot = UIWidget.Pivot.Right;
                // Arabic text is reshaped to fit the label width, and both labels are
                // right-aligned.
                text = ArabicSupport.ArabicFixer.GetCorrectMultiLineText(text, label.width, label.bitmapFont, label.ArabicFontSize);
            }
            else
            {
                ReferenceManagerSplash.Instance.tooltipWithDescriptionTitleLabel.pivot = UIWidget.Pivot.Left;
                label.pivot = UIWidget.Pivot.Left;
            }
            label.text = text;

            
        }
        else
        {
            ReferenceManagerSplash.Instance.tooltipOnlyTitleLabel.text = title;
        }

        Transform originTransform = (originOverride != null) ? originOverride : transform;

        // The origin is projected with the camera that renders it, chosen by tooltipCamera.
        Vector3 newPos = GetCamera().WorldToScreenPoint(originTransform.position);
        
        // Converts screen pixels into a space 768 units high. A 1536-pixel-high screen gives 0.5,
        // so a screen point at (1000, 400) becomes (500, 200) before the offset.
        float yScale = 768.0F / Screen.height; //reverse calc
         
        newPos *= yScale; //transform it back 
        newPos = new Vector3(newPos.x + ReferenceManagerSplash.Instance.tooltipOffset.x, newPos.y + ReferenceManagerSplash.Instance.tooltipOffset.y, 0);
        // The tooltip is placed and activated before clamping so its background can report its
        // size.
        ReferenceManagerSplash.Instance.tooltip.transform.localPosition = newPos;
        ReferenceManagerSplash.Instance.tooltip.SetActive(true);

        // Resolve overrun

        var size = descriptionKey == "" ? ReferenceManagerSplash.Instance.tooltipTitleOnlyBackgroundSprite.localSize : ReferenceManagerSplash.Instance.tooltipWithDescriptionBackgroundSprite.localSize;

        // Overrun on the right
        float overrun = Screen.width * yScale - size.x / 2 - newPos.x;
        if(overrun < 0)
        {
            newPos.x = newPos.x + overrun;
        }
        else
        {
            // Overrun on the left
            overrun = size.x / 2 - newPos.x;
            if(overrun > 0)
            {
                newPos.x = newPos.x + overrun;
            }
        }

        // Overrun on the top
        overrun = Screen.height * yScale - size.y / 2 - newPos.y;
        if (overrun < 0)
        {
            newPos.y = newPos.y + overrun;
        }
        else
        {
            // Overrun on the bottom
            overrun = size.y / 2 - newPos.y;
            if (overrun > 0)
            {
                newPos.y = newPos.y + overrun;
            }
        }

        ReferenceManagerSplash.Instance.tooltip.transform.localPosition = newPos;

        _showing = true;
    }

    public void Hide()
    {
        // Checks the shared tooltip first, since it may already be gone when this runs from
        // OnDisable.
        if(ReferenceManagerSplash.Instance.tooltip != null)
        {
            ReferenceManagerSplash.Instance.tooltip.SetActive(false);
        }
        _showing = false;
        _counting = false;
    }

    /// <summary>
    /// Maps the enum to a camera. Login is also the fallback for any other value.
    /// </summary>
    Camera GetCamera()
    {
        switch (tooltipCamera)
        {
            case TooltipCamera.popups:
                return ReferenceManagerSplash.Instance.popupsCamera;
            case TooltipCamera.shapes:
                return ReferenceManagerSplash.Instance.editorShapesCamera;
            default:
                return ReferenceManagerSplash.Instance.loginScreenCamera;
        }       
    }

    void Awake()
    {
        UIButton button = GetComponent<UIButton>();
        // Without a UIButton, nothing calls StartShow or Hide automatically; callers must do it.
        if(button)
        {
            button.onHoverIn.Add(new EventDelegate(StartShow));
            button.onHoverOut.Add(new EventDelegate(Hide));
        }
    }

    void OnDisable()
    {
        // Closes the shared tooltip, so it does not stay on screen after its owner goes inactive.
        if(_showing)
        {
            Hide();
        }
    }
}
