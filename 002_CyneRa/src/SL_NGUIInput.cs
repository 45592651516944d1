using ArabicSupport;
using UnityEngine;

/// <summary>
/// Localisation glue for an NGUI input: Arabic text is shown reshaped (ArabicFixer) in the input's
/// value, while textBeforeFixes keeps the text as typed, which is what gets saved or sent.
/// </summary>
[RequireComponent(typeof(UIInput))]
public class SL_NGUIInput : MonoBehaviour
{
    public string textBeforeFixes = "";
    UIInput _input;
    bool _updating;

    UIInput input
    {
        get
        {
            if (_input == null) _input = GetComponent<UIInput>();
            return _input;
        }
    }

    void Awake()
    {
        if (input != null) EventDelegate.Add(input.onChange, OnTextChanged);
    }

    /// <summary>
    /// Takes the input's new value as the typed text and shows it reshaped when it is Arabic. A
    /// value that is already the display form of the kept text is left as it is.
    /// </summary>
    public void OnTextChanged()
    {
        if (_updating || input == null) return;
        string value = input.value ?? "";
        if (!string.IsNullOrEmpty(textBeforeFixes) && value == ArabicFixer.Fix(textBeforeFixes, true)) return;
        textBeforeFixes = value;
        if (ArabicFixer.HasArabicCharacters(value)) UpdateFixedText(ArabicFixer.Fix(value, true));
    }

    public void UpdateTextBeforeFixes(string text)
    {
        textBeforeFixes = text ?? "";
    }

    /// <summary>Shows the reshaped text without taking it as typed text.</summary>
    public void UpdateFixedText(string fixedText)
    {
        if (input == null) return;
        _updating = true;
        try { input.value = fixedText; }
        finally { _updating = false; }
    }
}
