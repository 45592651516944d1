using SmartLocalization;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The text panel of the editor: its input edits the selected text shape; the panel opens when a
/// single text shape is selected.
/// </summary>
public class TextPanelState : MonoBehaviour
{
    public static TextPanelState Instance;

    public InputField inputField;
    public GameObject panel;
    public bool chineseFontsUsed;
    public bool isTextObjectSelected;
    public GameObject selectedTextShape;

    void Awake()
    {
        Instance = this;
    }

    /// <summary>A text shape was selected (its text goes in the input), or the selection left one.</summary>
    public void OnLayerSelect(GameObject shape = null, bool selected = false)
    {
        isTextObjectSelected = selected && shape != null;
        selectedTextShape = isTextObjectSelected ? shape : null;
        if (panel != null)
        {
            panel.SetActive(isTextObjectSelected);
        }
        if (isTextObjectSelected && inputField != null)
        {
            ViewShape view = shape.GetComponent<ViewShape>();
            if (view != null && view.dataModelShape != null)
            {
                inputField.text = view.dataModelShape.modelBase.text;
            }
        }
    }

    /// <summary>The language changed: the input shows the selected text shape's text again.</summary>
    public void OnLanguageChanged(LanguageManager languageManager)
    {
        OnLayerSelect(selectedTextShape, isTextObjectSelected);
    }
}
