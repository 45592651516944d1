/*
 * Drives a membership popup whose screens are entries in panels, each a GameObject tagged with a
 * PanelType. SetPanel activates the entries of one type and deactivates the rest, and GetOpenPanel
 * recovers the current screen from whichever entry is active. OpenFrom picks the first screen from
 * the caller's context string, and the button handlers move between screens from there. Class-code
 * and email submissions show a loading indicator and hand off to SocialManager, after which
 * ClassCodeResult and SendMemberEmailResult pick the next screen or write an error. _openedFrom
 * and _sentEmail carry state between these calls and steer BackButtonPressed and Close.
 */
using System;
using System.Linq;
using UnityEngine;

public class PopupMembersOnly : MonoBehaviour
{
    public enum PanelType
    {
        Open,
        AreYouInSchool,
        EnterEmail,
        Age,
        EnterClassCode,
        Sent,
        ToPromise,
        Edit,
        WarningRevoke,
        Complete,
        Item,
        ComingSoon,
    }

    [Serializable]
    public struct Panel
    {
        public PopupMembersOnly.PanelType panelType;

        public GameObject obj;

        public UILabel titleLabel;

        public UILabel messageLabel;

        public UIInput input;

        public GameObject loading;
    }

    /// <summary>
    /// Screens set up in the scene. Each type should have one entry: SetPanel shows every entry of
    /// a type, GetPanelOfType returns only the first, and ResendEmail's SingleOrDefault throws if
    /// two entries are EnterEmail.
    /// </summary>
    public PopupMembersOnly.Panel[] panels;

    public GameObject completeNextButton;

    public GameObject completeItemButton;

    public UITexture giftItemTex;

    public UILabel giftItemTitleLabel;

    public UILabel giftItemSlotLabel;

    public UISprite giftItemSlotIcon;

    /// <summary>
    /// Searched by name against an unlock id in UpdateItemPanel; if no texture matches, the gift
    /// texture becomes null.
    /// </summary>
    public Texture2D[] itemTextures;

    /// <summary>
    /// Context string passed to OpenFrom. BackButtonPressed calls StartsWith on it, so OpenFrom
    /// must run before the back button is used on the email or class-code screens, or a
    /// NullReferenceException is thrown.
    /// </summary>
    private string _openedFrom;

    /// <summary>
    /// Set only by a successful SendMemberEmailResult; once true, Close destroys the popup directly
    /// instead of first showing ComingSoon.
    /// </summary>
    private bool _sentEmail;

    /// <summary>
    /// Maps the caller's context to the first screen, and unknown strings fall through to Open. For
    /// "membership_update", an unlock id goes straight to Complete with the item shown; without
    /// one, the promise state decides between ToPromise and Complete.
    /// </summary>
    public void OpenFrom(string from, string unlockUid = "")
    {
        this._openedFrom = from;
        if (from == "promise")
        {
            this.SetPanel(PopupMembersOnly.PanelType.ToPromise);
        }
        else if (from == "settingsEdit")
        {
            // Panel is a struct, so this works on a copy, but messageLabel is a reference, so the
            // text lands on the real label before the Edit screen is shown.
            this.GetPanelOfType(PopupMembersOnly.PanelType.Edit).messageLabel.text = SocialManager.Instance.m_sEmail;
            this.SetPanel(PopupMembersOnly.PanelType.Edit);
        }
        else if (from == "settingsAddSchool")
        {
            this.SetPanel(PopupMembersOnly.PanelType.EnterEmail);
        }
        else if (from == "membership_update")
        {
            this.UpdateItemPanel(unlockUid);
            if (!string.IsNullOrEmpty(unlockUid))
            {
                this.SetPanel(PopupMembersOnly.PanelType.Complete);
            }
            else if (!SocialManager.Instance.hasPromised)
            {
                this.SetPanel(PopupMembersOnly.PanelType.ToPromise);
            }
            else
            {
                this.SetPanel(PopupMembersOnly.PanelType.Complete);
            }
        }
        else
        {
            this.SetPanel(PopupMembersOnly.PanelType.Open);
        }
    }

    public void SetPanelByName(string panelTypeName)
    {
        // Enum.Parse is case-sensitive and throws ArgumentException for a name that is not a
        // PanelType member, such as "open".
        PopupMembersOnly.PanelType panelType = (PopupMembersOnly.PanelType)Enum.Parse(typeof(PopupMembersOnly.PanelType), panelTypeName);
        this.SetPanel(panelType);
    }

    /// <summary>
    /// Every entry is visited, so the chosen screen is activated and all others are deactivated in
    /// a single pass; a type with no entry leaves nothing visible.
    /// </summary>
    private void SetPanel(PopupMembersOnly.PanelType panelType)
    {
        for (int i = 0; i < this.panels.Length; i++)
        {
            bool flag = this.panels[i].panelType == panelType;
            this.panels[i].obj.SetActive(flag);
            if (flag && panelType == PopupMembersOnly.PanelType.EnterClassCode)
            {
                // Showing the class-code screen always restores its default grey prompt, which
                // clears any red error that ClassCodeResult wrote earlier.
                this.panels[i].messageLabel.text = this.GetLocalizedText("PopupMembersClassCodeMessage", this.panels[i].messageLabel);
                this.panels[i].messageLabel.color = Colours.Instance.midGrey;
            }
            else if (flag && panelType == PopupMembersOnly.PanelType.ComingSoon)
            {
                string newValue = SocialManager.Instance.MembershipCutoffDate.ToShortDateString();
                // The localized warning has its <arg> placeholder replaced with the cutoff date in
                // the device's short date format.
                this.panels[i].messageLabel.text = SmartLocalization.LanguageManager.Instance.GetTextValue("PopupMembersWarningMessage", true).Replace("<arg>", newValue);
            }
        }
    }

    public void Close()
    {
        // When the user is not a member, membership is not mandatory and no email has been sent,
        // the first close swaps to the ComingSoon screen. Closing again from that screen destroys
        // the popup.
        if (!this._sentEmail && !SocialManager.Instance.IsMember && !SocialManager.Instance.MembershipMandatory && this.GetOpenPanel().panelType != PopupMembersOnly.PanelType.ComingSoon)
        {
            this.SetPanel(PopupMembersOnly.PanelType.ComingSoon);
        }
        else
        {
            UnityEngine.Object.Destroy(base.gameObject);
        }
    }

    public void NextButtonPressed()
    {
        PopupMembersOnly.Panel openPanel = this.GetOpenPanel();
        switch (openPanel.panelType)
        {
            case PopupMembersOnly.PanelType.Open:
                // When offline, an info popup is raised and Close is called, which by the rule in
                // Close can land on ComingSoon rather than destroy the popup.
                if (!SocialManager.Instance.m_bIsConnectedToInternet)
                {
                    SmartLocalization.LanguageManager instance = SmartLocalization.LanguageManager.Instance;
                    PopupManager.Instance.ShowInfoPopup(instance.GetTextValue("ConnectionStatusOffline", true), instance.GetTextValue("PopupMembersOffline", true), instance.GetTextValue("ButtonOk", true), null, "", PopupType.message, "", "", false);
                    this.Close();
                }
                else
                {
                    this.SetPanel(PopupMembersOnly.PanelType.AreYouInSchool);
                }
                break;
            case PopupMembersOnly.PanelType.EnterClassCode:
                // The input is trimmed, so a value of only spaces reaches SubmitClassCode as empty
                // and is ignored.
                this.SubmitClassCode(openPanel.input.value.Trim());
                break;
            case PopupMembersOnly.PanelType.EnterEmail:
                this.SubmitEmail(openPanel.input.value.Trim());
                break;
            case PopupMembersOnly.PanelType.ToPromise:
                if (!SocialManager.Instance.hasPromised)
                {
                    PopupManager.Instance.ShowPromisePopup();
                }
                // The popup is destroyed either way; the promise popup is requested only if the
                // user has not promised yet.
                UnityEngine.Object.Destroy(base.gameObject);
                break;
            case PopupMembersOnly.PanelType.Edit:
                this.SetPanel(PopupMembersOnly.PanelType.EnterEmail);
                break;
            case PopupMembersOnly.PanelType.WarningRevoke:
                // Revoking resets the settings status label and both local member levels to zero,
                // then sends an empty email to the server before closing.
                UserSettings.Instance.memberStatusLabel.text = SmartLocalization.LanguageManager.Instance.GetTextValue("SettingsMemberNone", true);
                UserSettings.Instance.memberStatusLabel.color = ReferenceManagerSplash.Instance.colourWarmRed;
                SocialManager.Instance.tempMemberLevel = 0;
                SocialManager.Instance.localUserInfo.memberLevel = 0;
                UserSettings.Instance.SetMemberStatus("");
                SocialManager.Instance.SendMemberEmail("", HandleSocialEvents.Instance.gameObject);
                this.Close();
                break;
            case PopupMembersOnly.PanelType.Complete:
            case PopupMembersOnly.PanelType.Item:
                if (!SocialManager.Instance.hasPromised)
                {
                    this.SetPanel(PopupMembersOnly.PanelType.ToPromise);
                }
                else
                {
                    this.Close();
                }
                break;
        }
    }

    public void BackButtonPressed()
    {
        switch (this.GetOpenPanel().panelType)
        {
            case PopupMembersOnly.PanelType.EnterEmail:
            case PopupMembersOnly.PanelType.EnterClassCode:
                // Only the settings entry points lead back to Edit. A stored email is checked
                // first and then membership, and a member with no stored email closes the popup.
                if (this._openedFrom.StartsWith("settings"))
                {
                    if (!string.IsNullOrEmpty(SocialManager.Instance.m_sEmail))
                    {
                        this.SetPanel(PopupMembersOnly.PanelType.Edit);
                    }
                    else if (!SocialManager.Instance.IsMember)
                    {
                        this.SetPanel(PopupMembersOnly.PanelType.AreYouInSchool);
                    }
                    else
                    {
                        this.Close();
                    }
                }
                else
                {
                    this.SetPanel(PopupMembersOnly.PanelType.AreYouInSchool);
                }
                break;
            case PopupMembersOnly.PanelType.WarningRevoke:
                this.SetPanel(PopupMembersOnly.PanelType.Edit);
                break;
        }
    }

    /// <summary>
    /// Prepares the Complete screen. With no unlock id, only the plain next button shows; with one,
    /// the item button shows and the gift texture is looked up by name. Three specific ids set the
    /// title, slot icon and slot label, while any other id leaves those as they were and passes
    /// MeshType.None to ClearSlotMeshes.
    /// </summary>
    private void UpdateItemPanel(string unlockUid)
    {
        this.completeNextButton.SetActive(string.IsNullOrEmpty(unlockUid));
        this.completeItemButton.SetActive(!string.IsNullOrEmpty(unlockUid));
        if (!string.IsNullOrEmpty(unlockUid))
        {
            this.giftItemTex.mainTexture = this.itemTextures.Where((Texture2D x) => x.name == unlockUid).FirstOrDefault<Texture2D>();
            DataModel.MeshType meshType = DataModel.MeshType.None;
            if (!(unlockUid == "2882de3f-1bae-42ff-8af6-a48c7ac74134"))
            {
                if (!(unlockUid == "7027aa64-da7f-47c9-90da-830974296dc7"))
                {
                    if (unlockUid == "fe2e1a05-7078-4a6a-9c98-74aa83486883")
                    {
                        this.giftItemTitleLabel.text = "Puppet Friend";
                        this.giftItemSlotIcon.spriteName = HeroEditor.Instance.GetSpriteNameForHeroSlot((int)DataModel.MeshType.PuppetFriend);
                        this.giftItemSlotLabel.text = HeroEditor.Instance.GetFriendlySlotName(DataModel.MeshType.PuppetFriend);
                        meshType = DataModel.MeshType.PuppetFriend;
                    }
                }
                else
                {
                    this.giftItemTitleLabel.text = "Rainbow Glasses";
                    this.giftItemSlotIcon.spriteName = HeroEditor.Instance.GetSpriteNameForHeroSlot((int)DataModel.MeshType.Glasses);
                    this.giftItemSlotLabel.text = HeroEditor.Instance.GetFriendlySlotName(DataModel.MeshType.Glasses);
                    meshType = DataModel.MeshType.Glasses;
                }
            }
            else
            {
                this.giftItemTitleLabel.text = "Pickles Helmet";
                this.giftItemSlotIcon.spriteName = HeroEditor.Instance.GetSpriteNameForHeroSlot((int)DataModel.MeshType.Helmet);
                this.giftItemSlotLabel.text = HeroEditor.Instance.GetFriendlySlotName(DataModel.MeshType.Helmet);
                meshType = DataModel.MeshType.Helmet;
            }
            HeroEditor.Instance.ClearSlotMeshes(meshType);
        }
    }

    /// <summary>
    /// Applies the same promise check as the Complete and Item branches of NextButtonPressed.
    /// </summary>
    public void CollectedItem()
    {
        if (!SocialManager.Instance.hasPromised)
        {
            this.SetPanel(PopupMembersOnly.PanelType.ToPromise);
        }
        else
        {
            this.Close();
        }
    }

    public void ShowAgePopup()
    {
        PopupMembersOnly.Panel panelOfType = this.GetPanelOfType(PopupMembersOnly.PanelType.Age);
        panelOfType.messageLabel.text = SmartLocalization.LanguageManager.Instance.GetTextValue("PopupMembersAgeMessage", true);
        if (SocialManager.Instance.cultureRegion == EnuCultureRegion.Europe)
        {
            // Every "13" in the localized text becomes "16" for the Europe region; other regions
            // keep the text unchanged.
            panelOfType.messageLabel.text = panelOfType.messageLabel.text.Replace("13", "16");
        }
        this.SetPanel(PopupMembersOnly.PanelType.Age);
    }

    public void ClearEmailButtonPressed()
    {
        this.SetPanel(PopupMembersOnly.PanelType.WarningRevoke);
    }

    public void DidNotReceiveEmailPressed()
    {
        Application.OpenURL("http://help.example/en/articles/5240497-why-can-t-i-find-my-member-email");
    }

    /// <summary>
    /// Returns the first entry whose GameObject is active. If none is active it falls back to
    /// panels[0], so an empty panels array throws here.
    /// </summary>
    private PopupMembersOnly.Panel GetOpenPanel()
    {
        for (int i = 0; i < this.panels.Length; i++)
        {
            if (this.panels[i].obj.activeSelf)
            {
                return this.panels[i];
            }
        }
        return this.panels[0];
    }

    private PopupMembersOnly.Panel GetPanelOfType(PopupMembersOnly.PanelType panelType)
    {
        // When no entry matches, the result is a default Panel whose references are all null, so a
        // caller that then touches messageLabel throws.
        return this.panels.Where((PopupMembersOnly.Panel x) => x.panelType == panelType).FirstOrDefault<PopupMembersOnly.Panel>();
    }

    private void SubmitClassCode(string code)
    {
        // An empty code does nothing and leaves the screen unchanged, with no loading indicator.
        if (!(code == string.Empty))
        {
            this.GetOpenPanel().loading.SetActive(true);
            // The loading indicator stays on until ClassCodeResult runs. Only its failure branch
            // turns the indicator off; success moves to another screen.
            SocialManager.Instance.VerifyClassCode(code, HandleSocialEvents.Instance.gameObject, true);
        }
    }

    private void SubmitEmail(string email)
    {
        // A valid address marks the settings status as pending before the request is sent. The
        // null check on loading allows panels that have no indicator assigned.
        if (CyneRa.Utilities.InputValidation.IsEmailCorrect(email))
        {
            UserSettings.Instance.memberStatusLabel.text = SmartLocalization.LanguageManager.Instance.GetTextValue("SettingsMemberPending", true);
            UserSettings.Instance.memberStatusLabel.color = ReferenceManagerSplash.Instance.colourSunny;
            SocialManager.Instance.SendMemberEmail(email, HandleSocialEvents.Instance.gameObject);
            PopupMembersOnly.Panel openPanel = this.GetOpenPanel();
            if (openPanel.loading != null)
            {
                openPanel.loading.SetActive(true);
            }
        }
        else
        {
            // An invalid address replaces the open panel's message with a red error and sends
            // nothing.
            this.GetOpenPanel().messageLabel.text = this.GetLocalizedText("CheckpointTeacherEmailSubHeaderError", this.GetOpenPanel().messageLabel);
            this.GetOpenPanel().messageLabel.color = Colours.Instance.warmRed;
        }
    }

    /// <summary>
    /// UpdateItemPanel runs before the success check, so the Complete screen's buttons reflect
    /// unlockUid even on failure. On success, an unlock id or a completed promise leads to
    /// Complete; otherwise the result is ToPromise.
    /// </summary>
    public void ClassCodeResult(bool success, string unlockUid = "")
    {
        this.UpdateItemPanel(unlockUid);
        if (success)
        {
            if (!string.IsNullOrEmpty(unlockUid) || SocialManager.Instance.hasPromised)
            {
                this.SetPanel(PopupMembersOnly.PanelType.Complete);
            }
            else if (!SocialManager.Instance.hasPromised)
            {
                this.SetPanel(PopupMembersOnly.PanelType.ToPromise);
            }
        }
        else
        {
            // On failure the open screen, normally the class-code one, stays up: the indicator
            // that SubmitClassCode turned on is hidden and a red error is shown.
            this.GetOpenPanel().loading.SetActive(false);
            this.GetOpenPanel().messageLabel.text = this.GetLocalizedText("CheckpointEnterCodeSubHeaderError", this.GetOpenPanel().messageLabel);
            this.GetOpenPanel().messageLabel.color = Colours.Instance.warmRed;
        }
    }

    public void SendMemberEmailResult(bool success)
    {
        if (success)
        {
            // Recorded so that a later Close skips the ComingSoon step.
            this._sentEmail = true;
            this.SetPanel(PopupMembersOnly.PanelType.Sent);
        }
        else
        {
            PopupMembersOnly.Panel openPanel = this.GetOpenPanel();
            if (openPanel.loading != null)
            {
                openPanel.loading.SetActive(false);
            }
            if (openPanel.messageLabel != null)
            {
                // Unlike the invalid-email case, the label colour is left as it was and only the
                // text changes.
                openPanel.messageLabel.text = this.GetLocalizedText("PopupMembersServerFail", this.GetOpenPanel().messageLabel);
            }
        }
    }

    public void ResendEmail()
    {
        // Reads the address from the EnterEmail panel's input whichever screen is open, so the
        // address typed earlier is submitted again.
        PopupMembersOnly.Panel panel = this.panels.Where((PopupMembersOnly.Panel s) => s.panelType == PopupMembersOnly.PanelType.EnterEmail).SingleOrDefault<PopupMembersOnly.Panel>();
        this.SubmitEmail(panel.input.value.Trim());
        PopupMembersOnly.Panel openPanel = this.GetOpenPanel();
        if (openPanel.loading != null)
        {
            openPanel.loading.SetActive(true);
        }
    }

    public void Is13YearsOrOlder()
    {
        PopupMembersOnly.Panel panelOfType = this.GetPanelOfType(PopupMembersOnly.PanelType.EnterEmail);
        // The two age answers differ only in the message key written on the EnterEmail screen
        // before it is shown.
        panelOfType.messageLabel.text = this.GetLocalizedText("PopupMembersEmailYours", panelOfType.messageLabel);
        this.SetPanel(PopupMembersOnly.PanelType.EnterEmail);
    }

    public void IsUnder13YearsOld()
    {
        PopupMembersOnly.Panel panelOfType = this.GetPanelOfType(PopupMembersOnly.PanelType.EnterEmail);
        panelOfType.messageLabel.text = this.GetLocalizedText("PopupMembersEmailAdults", panelOfType.messageLabel);
        this.SetPanel(PopupMembersOnly.PanelType.EnterEmail);
    }

    public void WhyEmailPressed()
    {
        Application.OpenURL("https://help.example/en/articles/5073189-vpc-email");
    }

    /// <summary>
    /// Looks up the key and, when the language is Arabic, reflows the text to the label's width,
    /// font and Arabic font size so it wraps correctly.
    /// </summary>
    private string GetLocalizedText(string key, UILabel label)
    {
        string text = SmartLocalization.LanguageManager.Instance.GetTextValue(key, true);
        if (ArabicSupport.ArabicFixer.IsCurrentLanguageArabic)
        {
            text = ArabicSupport.ArabicFixer.GetCorrectMultiLineText(text, label.width, label.bitmapFont, label.ArabicFontSize);
        }
        return text;
    }
}
