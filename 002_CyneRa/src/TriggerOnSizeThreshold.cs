/*
 * Each frame, moves the target tween toward an offset of the threshold's height while the source
 * is wider than the threshold, and plays it back otherwise.
 */
using UnityEngine;

public class TriggerOnSizeThreshold : MonoBehaviour {
	
	public UIWidget threshold;
	public UIWidget source;
	public TweenPosition target;
	public bool horizontal = true;

	void Update () {
		if( source.localSize.x > threshold.localSize.x )
		{
				target.to = new Vector3( 0f, horizontal? threshold.localSize.y: -threshold.localSize.y, 0f );
				target.PlayForward();
		}
		else
		{
				target.PlayReverse();
		}
	}
}
