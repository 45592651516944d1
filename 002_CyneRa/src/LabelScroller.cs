/*
 * Scrolls one NGUI label back and forth when its text is wider than the enclosing panel. Update
 * polls the text each frame and calls OnLabelTextChanged when it changes. That method either sets
 * up a ping-pong TweenPosition over the overflow, or stops the tween and returns the label to
 * startX when the text fits.
 */
using UnityEngine;

public class LabelScroller : MonoBehaviour {

    public UILabel label;
    public float pixelsPerSecond = 10;
    public float startX;
    public AnimationCurve animCurve;
    public bool centerAligned;

    public string previousText = "";
    // Use this for initialization
    void Start () {
	    if(label==null) label = gameObject.GetComponent<UILabel>();
    }
    /// <summary>
    /// Without a parent UIPanel, nothing happens.
    /// </summary>
    public void OnLabelTextChanged() {
        previousText = label.text;
	    int width = label.width;
        UIPanel panel = NGUITools.FindInParents<UIPanel>(label.gameObject);
	    if (panel != null) {
	        // A left-aligned label scrolls once it is more than 10 px narrower than nothing, that
	        // is, wider than the panel width minus 10. A centered label scrolls only once it is
	        // wider than the panel.
	        if ((!centerAligned && width > panel.width-10) || (centerAligned && width > panel.width)) {
	            TweenPosition tween = label.GetComponent<TweenPosition>();
	            if (tween == null) {
	                tween = label.gameObject.AddComponent<TweenPosition>();
	                // startX is captured only when the tween is first added, so later text changes
	                // reuse the original resting x.
	                startX = transform.localPosition.x;
	                tween.from.x = startX;
	                tween.from.y = transform.localPosition.y;
	                tween.to.y = transform.localPosition.y;
	                tween.style = UITweener.Style.PingPong;
	                tween.animationCurve = animCurve;
	            }
	            if ( tween != null ) {
	                tween.enabled = true;
	                if (centerAligned) {
	                    // With a panel of 200 and text of 260, overage is (260-200+20)/2 = 40, and
	                    // the label swings from startX-40 to startX+40.
	                    float overage = ((float) width - (float) panel.width + 20f)/2f;
	                    tween.from.x = startX - overage;
	                    tween.to.x = startX + overage;
	                }
	                else {
	                    // With the same sizes, the left-aligned tween runs from startX to
	                    // startX-80.
	                    tween.to.x = startX - ((float) width - (float) panel.width) - 20f;
	                }
	                // Duration covers only startX to to.x. At 10 px/s the left-aligned example
	                // takes 8 s per leg, while the centered one takes 4 s for an 80 px swing.
	                tween.duration = Mathf.Abs(tween.to.x - startX)/pixelsPerSecond;
	                tween.PlayForward(); // start the tween
	            }
	        }
	        else {
	            TweenPosition tween = label.GetComponent<TweenPosition>();
	            if ( tween != null && tween.enabled) {
	                tween.enabled=false;
	                label.transform.localPosition = new Vector3(startX, label.transform.localPosition.y, 0);
	            }
	        }
	    }
	}

    void Update() {
        if (label != null && previousText != label.text) {
            OnLabelTextChanged();
        }
    }
}
