using System;
using UnityEngine;
using ArabicSupport;
using SmartLocalization;

/// <summary>
/// Script to be used on a GameObject for managing a "speech bubble"
/// </summary>
public class SpeechBubble : MonoBehaviour
{
    /// <summary>
    /// The GameObject that actually is the bubble (will be shown and hidden)
    /// </summary>
    public GameObject speechBubbleObject;

    /// <summary>
    /// The UILabel to use.
    /// </summary>
    public UILabel speechLabel;

    /// <summary>
    /// The list of possible speech keys.
    /// </summary>
    public SpeechKey[] speechKeys;

    /// <summary>
    /// The original label width that is set in AA.
    /// </summary>
    [SerializeField]
    private int originalLabelWidth;

    /// <summary>
    /// Additional width so that we add space for arabic letters
    /// </summary>
    [SerializeField]
    private int additionalWidthForArabic;

    private void Awake()
    {
        // Adds the Arabic margin to the width the label has at Awake, before any text is set.
        originalLabelWidth = speechLabel.width + additionalWidthForArabic;
    }

    /// <summary>
    /// Returns the speech key with the specified category.
    /// </summary>
    /// <param name="category"></param>
    /// <returns></returns>
    private SpeechKey GetSpeechKeyByCategory(string category)
    {
        // Returns the first match, so duplicate categories after it are never used.
        foreach (SpeechKey k in speechKeys)
        {
            if (k.category == category) return k;
        }

        return null;
    }

    /// <summary>
    /// Makes the character say something with the specified category and string argument
    /// </summary>
    /// <param name="category"></param>
    /// <param name="stringArg"></param>
    public void SaySomething(string category, string stringArg = "")
    {
        string speechText = "";

        SpeechKey speechKey = GetSpeechKeyByCategory(category);
        if (speechKey != null)
        {
            // Random.Range with int bounds excludes the upper bound, so every index from 0 to
            // Length - 1 can be chosen; an empty keys array throws here.
            string chosenKey = speechKey.keys[UnityEngine.Random.Range(0, speechKey.keys.Length)];
            Debug.Log(LanguageManager.Instance.GetTextValue(chosenKey));
            // A missing key stops the call before the bubble is reset, so whatever was showing
            // stays as it was.
            if (string.IsNullOrEmpty(LanguageManager.Instance.GetTextValue(chosenKey)))
            {
                Debug.LogError("Localization doesn't contain \"" + chosenKey + "\"");
                return;
            }
            // Every "<arg>" becomes the signed-in username before the other tokens are checked.
            speechText = LanguageManager.Instance.GetTextValue(chosenKey).Replace("<arg>", SocialManager.Instance.m_sUsername);

            // Only the first matching token of tok, cost and string is replaced; a text holding
            // two of them keeps the second one literally.
            if (speechText.Contains("<tok>"))
            {
                speechText = speechText.Replace("<tok>", ShapeExplorer.Instance.displayCard.dataModelMesh.cost.ToString());
            }
            else if (speechText.Contains("<cost>"))
            {
                speechText = speechText.Replace("<cost>", DesignManager.Instance.selectedDesign.cost.ToString());
            }
            else if (speechText.Contains("<string>"))
            {
                speechText = speechText.Replace("<string>", stringArg);
            }

            if (ArabicFixer.IsCurrentLanguageArabic)
            {
                // Arabic is reshaped against the label width plus the Arabic margin so its line
                // breaks fit the bubble.
                speechText = ArabicFixer.GetCorrectMultiLineText(speechText, originalLabelWidth, speechLabel.bitmapFont, speechLabel.ArabicFontSize);
            }


            speechLabel.text = speechText;
        }

        // Scaling from zero lets the tween below grow the bubble in each time it speaks.
        speechBubbleObject.transform.localScale = Vector3.zero;

        // An unknown category leaves speechText empty, so the bubble is hidden instead of shown
        // blank.
        if (speechText != "")
        { 
            speechBubbleObject.SetActive(true);
            iTween.ScaleTo(speechBubbleObject, iTween.Hash("scale", Vector3.one, "time", 0.75f, "easetype", "easeOutBack"));
        }
        else
        {
            speechBubbleObject.SetActive(false);
        }
    }

    /// <summary>
    /// Hides the speech bubble gameobject
    /// </summary>
    public void Hide()
    {
        speechBubbleObject.SetActive(false);
    }
}
