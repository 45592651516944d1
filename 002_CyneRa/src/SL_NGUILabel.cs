using System.Collections;
using ArabicSupport;
using SmartLocalization;
using UnityEngine;

/// <summary>
/// Localisation glue for an NGUI label: it shows the text of localizedKey in the current language
/// (reshaped when Arabic, with the plain text kept in the label's textBeforeFixes) and follows
/// language changes.
/// </summary>
[RequireComponent(typeof(UILabel))]
public class SL_NGUILabel : MonoBehaviour
{
    public string localizedKey = "INSERT_KEY_HERE";
    UILabel _label;

    void OnEnable()
    {
        LanguageManager.Instance.OnChangeLanguage += OnChangeLanguage;
        UpdateLabel();
    }

    void OnDisable()
    {
        if (LanguageManager.HasInstance) LanguageManager.Instance.OnChangeLanguage -= OnChangeLanguage;
    }

    void OnChangeLanguage(LanguageManager languageManager)
    {
        UpdateLabel();
    }

    /// <summary>Sets the text again one frame later, after a change of localizedKey.</summary>
    public IEnumerator RefreshLabel()
    {
        yield return null;
        UpdateLabel();
    }

    void UpdateLabel()
    {
        if (_label == null) _label = GetComponent<UILabel>();
        if (_label == null || string.IsNullOrEmpty(localizedKey)) return;
        string text = LanguageManager.Instance.GetTextValue(localizedKey, true);
        if (text == null) return;
        if (ArabicFixer.HasArabicCharacters(text))
        {
            _label.textBeforeFixes = text;
            text = ArabicFixer.Fix(text, true);
        }
        _label.text = text;
    }
}
