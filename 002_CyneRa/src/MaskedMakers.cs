using System.Collections;
using UnityEngine;

/// <summary>
/// The masked maker characters of the home and complete screens, who tell the user things in a
/// speech bubble (a title and a message; the left or the right maker speaks). A bubble hides
/// itself after hideAfterSeconds.
/// </summary>
public class MaskedMakers : MonoBehaviour
{
    public static MaskedMakers Instance;

    public GameObject rootObject;
    public GameObject leftSpeechBubble;
    public GameObject rightSpeechBubble;
    public float hideAfterSeconds = 6f;

    public bool AreVisible
    {
        get { return rootObject != null && rootObject.activeInHierarchy; }
    }

    void Awake()
    {
        Instance = this;
    }

    public void SaySomething(string title, string message, bool left = false)
    {
        GameObject bubble = left ? leftSpeechBubble : rightSpeechBubble;
        if (bubble == null)
            return;
        UILabel[] labels = bubble.GetComponentsInChildren<UILabel>(true);
        if (labels.Length > 0)
            labels[0].text = title;
        if (labels.Length > 1)
            labels[1].text = message;
        bubble.SetActive(true);
        StopAllCoroutines();
        StartCoroutine(HideLater(bubble));
    }

    private IEnumerator HideLater(GameObject bubble)
    {
        yield return new WaitForSeconds(hideAfterSeconds);
        bubble.SetActive(false);
    }

    public void ShowMaskedMakersOnCompleteScreen()
    {
        if (rootObject != null)
            rootObject.SetActive(true);
    }

    /// <summary>Hides the makers; with hideBubbles their speech bubbles go too.</summary>
    public void HideMaskedMakersOnCompleteScreen(bool hideBubbles = true)
    {
        if (hideBubbles)
        {
            if (leftSpeechBubble != null) leftSpeechBubble.SetActive(false);
            if (rightSpeechBubble != null) rightSpeechBubble.SetActive(false);
        }
        if (rootObject != null)
            rootObject.SetActive(false);
    }
}
