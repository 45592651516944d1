using System;
using System.Collections;
using UnityEngine;

/// <summary>
/// A score bar of the learn-mode results: a sprite filled up to a share of maxWidth over a time,
/// with its value as a percentage, and a callback when it is full.
/// </summary>
public class MEProgressBar : MonoBehaviour
{
    public Transform root;
    public Transform barRoot;
    public UISprite fillSprite;
    public UILabel valueLabel;
    public UIWidget[] widgets = new UIWidget[0];
    public int maxWidth = 300;

    public void ResetBar()
    {
        StopAllCoroutines();
        if (fillSprite != null)
        {
            fillSprite.width = 0;
        }
        if (valueLabel != null)
        {
            valueLabel.text = "0%";
        }
        SetWidgetAlpha(0f, 0f);
    }

    /// <summary>Fades the bar's widgets to alpha over duration seconds.</summary>
    public void SetWidgetAlpha(float alpha, float duration)
    {
        foreach (UIWidget widget in widgets)
        {
            if (widget != null)
            {
                widget.alpha = alpha;
            }
        }
    }

    /// <summary>Fills the bar to fraction (0..1) over duration seconds, then calls onFilled.</summary>
    public void FillBar(float fraction, float duration, Action onFilled)
    {
        StartCoroutine(Fill(Mathf.Clamp01(fraction), duration, onFilled));
    }

    IEnumerator Fill(float fraction, float duration, Action onFilled)
    {
        float time = 0f;
        while (time < duration)
        {
            time += Time.deltaTime;
            Show(fraction * Mathf.Clamp01(duration > 0f ? time / duration : 1f));
            yield return null;
        }
        Show(fraction);
        if (onFilled != null)
        {
            onFilled();
        }
    }

    void Show(float fraction)
    {
        if (fillSprite != null)
        {
            fillSprite.width = Mathf.RoundToInt(fraction * maxWidth);
        }
        if (valueLabel != null)
        {
            valueLabel.text = Mathf.RoundToInt(fraction * 100f) + "%";
        }
    }
}
