/*
 * Works like LabelScroller for a row of labels. It sums the widths of the active labels and tweens
 * their shared parent transform when that total overflows the panel. Update compares each label's
 * text with previousTexts and recomputes once if any label changed.
 */
using UnityEngine;

public class LabelScrollerMulti : MonoBehaviour {

    public UILabel[] labels;
    public float pixelsPerSecond = 10;
    public string[] previousTexts;
    public float startX;
    public AnimationCurve animCurve;
    public bool centerAligned;

    // Use this for initialization
    void Start () {
	    // With an empty array, the component's own UILabel becomes the only label.
	    if(labels.Length==0) {
            labels = new UILabel[1];
            labels[0] = gameObject.GetComponent<UILabel>();
        }
    }
    public void OnLabelTextChanged() {

        if (labels.Length==0) return;

        // Only non-null labels with their own active flag set are counted. For example, widths 120
        // and 90 give 210.
        int width = 0;
        for (int i = 0; i < labels.Length; i++) {
            if (labels[i] != null && labels[i].gameObject.activeSelf) {
                width += labels[i].width;
            }
        }

                // The first label's parent is the object that moves, and its panel sets the limit.
                // Every label is assumed to sit under that same parent.
                Transform parent = labels[0].transform.parent;
                UIPanel panel = NGUITools.FindInParents<UIPanel>(labels[0].gameObject);
                if (panel != null) {
                    if ((!centerAligned && width > panel.width-10) || (centerAligned && width > panel.width)) {
                        TweenPosition tween = parent.GetComponent<TweenPosition>();
                        if (tween == null) {
                            tween = parent.gameObject.AddComponent<TweenPosition>();
                            startX = parent.localPosition.x;
                            tween.from.x = startX;
                            tween.from.y = parent.localPosition.y;
                            tween.to.y = parent.localPosition.y;
                            tween.style = UITweener.Style.PingPong;
                            tween.animationCurve = animCurve;
                        }
                        if ( tween != null ) {
                            tween.enabled = true;
                            if (centerAligned) {
                                // With a panel of 200 and a total of 210, overage is
                                // (210-200+20)/2 = 15, a swing of startX±15.
                                float overage = ((float) width - (float) panel.width + 20f)/2f;
                                tween.from.x = startX - overage;
                                tween.to.x = startX + overage;
                            }
                            else {
                                tween.to.x = startX - ((float) width - (float) panel.width) - 20f;
                            }
                            // At 10 px/s, the 15 px centered example takes 1.5 s per leg.
                            tween.duration = Mathf.Abs(tween.to.x - startX)/pixelsPerSecond;
                            tween.PlayForward(); // start the tween
                        }
                    }
                    else {
                        TweenPosition tween = parent.GetComponent<TweenPosition>();
                        if ( tween != null && tween.enabled) {
                            tween.enabled=false;
                            parent.localPosition = new Vector3(startX, parent.localPosition.y, 0);
                        }
                    }
                }
	}

    void Update() {
	    bool refresh = false;
        // A resized array starts full of nulls, so every non-null label with text counts as
        // changed and forces a refresh.
        if (labels.Length != previousTexts.Length) {
            previousTexts = new string[labels.Length];
        }
        for (int i = 0; i < labels.Length; i++) {
            if (labels[i] != null && labels[i].text != previousTexts[i]) {
                previousTexts[i] = labels[i].text;
                refresh = true;
            }
        }
	    if (refresh) OnLabelTextChanged();
    }
}
