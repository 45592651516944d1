/*
 * Shows upload progress as a row of dot objects. Setting sliderValue clamps the value and redraws
 * the dots only after it has moved more than half a dot's share, optionally popping the newest dot
 * with iTween. Clicks on the cancel button are forwarded as the onCancelClicked event.
 */
using UnityEngine;

public class UploadProgressBar : MonoBehaviour 
{
    public UISlider slider;
    public GameObject[] loadingDots;
    public UILabel label;
    public UISprite backgroundOverlay;
    public GameObject cancelButton;

    float _value = 0;
    float _lastValue = 0;
    public float sliderValue {
        get{
            return _value;
        }
        set
        {
            _value = Mathf.Clamp01(value);
            // The threshold is half of one dot's share. With 4 dots it is 0.125, so moving from 0
            // to 0.1 changes nothing. With no dots the division gives infinity and the dots are
            // never redrawn.
            if (Mathf.Abs(_value - _lastValue) > 0.5f / loadingDots.Length) {
                // With 4 dots, 0.3 gives floor(1.2)+1 = 2 dots shown. 1.0 gives 5, which shows all
                // four dots and tweens none of them.
                int outLength = Mathf.FloorToInt(_value * loadingDots.Length) + 1;
                for (int i = 0; i < loadingDots.Length; i++) {
                    loadingDots[i].SetActive(i < outLength);
                    if (useTween && i == outLength - 1) {
                        iTween.ScaleTo(loadingDots[i], iTween.Hash("scale", Vector3.one * 1.3f, "time", 0.75f, "easetype", "easeOutBack", "oncomplete", "ScaleBack", "oncompleteparams", loadingDots[i], "oncompletetarget", gameObject));
                    }
                }
                _lastValue = _value;
            }
        }
    }
    public bool useTween = false;
    public void Awake()
    {
        if (cancelButton != null) {
            UIEventListener.Get(cancelButton).onClick += OnCancelButtonClicked;
        }
    }

    /// <summary>
    /// iTween calls this on the bar's own object when the pop finishes, passing the dot that was
    /// scaled.
    /// </summary>
    void ScaleBack(GameObject dot) { // callback for iTween
        iTween.ScaleTo(dot, iTween.Hash("scale", Vector3.one, "time", 0.5f));
    }

    public void OnCancelButtonClicked(GameObject go) {
        if (onCancelClicked != null) {
            onCancelClicked();
        }
    }

    public delegate void CancelClickedDelegate ();
    public event CancelClickedDelegate onCancelClicked;

    public void DeleteMe() {
        iTween.Stop(gameObject);
        // The bar must have a parent; it is moved up to its grandparent before it is destroyed.
        transform.parent = transform.parent.parent;
        DestroyImmediate(gameObject);
        return;
    }

    public void ResetBar() {
        sliderValue = 0;

        // At value 0 the setter can still show the first dot, so every dot is hidden explicitly
        // afterwards.
        foreach (var dot in loadingDots) {
            dot.SetActive(false);
        }
    }
}
