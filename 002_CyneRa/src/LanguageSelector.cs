/*
 * Language holds the display data for one language. LanguageSelector shows flag buttons for every
 * language except the current one, in the grid chosen by LoginManager.Instance.visibleIdx. Picking
 * a language switches SmartLocalization, updates the server when logged in, refreshes the selected
 * flag and label, and clears the buttons. PopupLanguages works as a toggle: an empty grid is
 * filled, and a filled one is cleared.
 */
using System;
using ArabicSupport;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

[Serializable]
public class Language {
    /// <summary>
    /// Compared with SmartLocalization culture codes, and "ar-AE" also gets Arabic text shaping in
    /// SetLanguageInfo.
    /// </summary>
    public string languageCode;
    public Color  spriteColor;
    public Color  labelColor;
    public string labelText;
    public int fontSize;
}

public class LanguageSelector : MonoBehaviour {

    public Language[] languages;
	/// <summary>
	/// All four arrays are indexed by visibleIdx, so each needs an entry for every value visibleIdx
	/// can take.
	/// </summary>
	public UISprite[] selectedFlagSprite;
    public UIGrid[] languageButtonGrid;
    public GameObject[] languageButton;
    public UILabel[] languageLabel;
    
    public void PopupLanguages() {
        if (languageButtonGrid[LoginManager.Instance.visibleIdx].transform.childCount == 0) {
            for (int i = 0; i < languages.Length; i++) {
                // The current language is left out, so the list offers only other languages.
                if (languages[i].languageCode == SmartLocalization.LanguageManager.Instance.CurrentlyLoadedCulture.languageCode) continue;
                GameObject newButton = Instantiate(languageButton[LoginManager.Instance.visibleIdx], languageButtonGrid[LoginManager.Instance.visibleIdx].transform);
                newButton.name = languages[i].languageCode;
                SetLanguageInfo(i, newButton.GetComponent<UISprite>(), newButton.GetComponentInChildren<UILabel>());
                // NGUI binds the handler by the method name "LanguagePicked", with the Language as
                // its only argument. Renaming that method breaks every button.
                EventDelegate eventDel = new EventDelegate(this, "LanguagePicked");
                eventDel.parameters[0] = new EventDelegate.Parameter(languages[i]);
                newButton.GetComponent<UIButton>().onClick.Add( eventDel );
            }
            languageButtonGrid[LoginManager.Instance.visibleIdx].Reposition();
        }
        else {
            CloseFlags();
        }

    }

    public void LanguagePicked(Language language) {
        // Picking the current language skips the switch and the server call, but still refreshes
        // the display and closes the list.
        if (language.languageCode != SmartLocalization.LanguageManager.Instance.CurrentlyLoadedCulture.languageCode) {

            SmartLocalization.LanguageManager.Instance.ChangeLanguage(language.languageCode);

            if (SocialManager.IsLoggedIn)
                SocialManager.Instance.SetLanguage(language.languageCode, HandleSocialEvents.Instance.gameObject);
        }

        SetCurrentLanguage(language.languageCode);
        CloseFlags();
    }
    
    public void CloseFlags() {
        // Removes the grid's buttons from the last child to the first.
        for (int i = languageButtonGrid[LoginManager.Instance.visibleIdx].transform.childCount-1; i >=0 ; i--) {
            Destroy(languageButtonGrid[LoginManager.Instance.visibleIdx].GetChild(i).gameObject);
        }
    }

	public void SetCurrentLanguage(string languageCode) {
		for (int i = 0; i < languages.Length; i++) {
			if (languages[i].languageCode == languageCode) {
                // Without label entries, a matching code returns without updating anything.
                if (languageLabel !=null && languageLabel.Length > 0) {
                    // The grid at visibleIdx 1 uses 1.86 times the font size. For example, a size
                    // of 20 becomes (int)37.2 = 37.
                    SetLanguageInfo(i, selectedFlagSprite[LoginManager.Instance.visibleIdx], languageLabel[LoginManager.Instance.visibleIdx], LoginManager.Instance.visibleIdx == 1 ? 1.86f : 1f);
                }
				return;
			}
		}
		// Reached only when no entry matches the code. The display then keeps its previous
		// language.
		Debug.LogFormat("Missing language name for language code {0}", languageCode);
	}

    private void SetLanguageInfo( int languageIndex, UISprite flag, UILabel label, float fontSizeMultiplier = 1f ) {
        // Missing sprite or label components abort the update, leaving that button unstyled.
        if ( flag == null || label == null ) {
            Debug.Log("null ref... ");
            return;
        }
        
        string languageCode = languages[languageIndex].languageCode;

        flag.color = languages[languageIndex].spriteColor;
		label.color = languages[languageIndex].labelColor;
		// The configured text stores the two characters backslash and n, which are turned into
		// real line breaks here.
		label.text = languages[languageIndex].labelText.Replace("\\n", "\n");
		label.fontSize = (int)(languages[languageIndex].fontSize * fontSizeMultiplier);
        // Only the "ar-AE" code goes through ArabicFixer, and it runs after the line breaks are
        // converted.
        if (languageCode == "ar-AE") {
            label.text = ArabicFixer.Fix(label.text, true);
        }
    }
}
