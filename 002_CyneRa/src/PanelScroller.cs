/*
 * On each click, scrolls an NGUI scroll view by a page in one direction. OnClick computes a target
 * from the clip size and content bounds, clamps it at the content edges and sets isScrolling.
 * LateUpdate then interpolates toward the target each frame. Buttons for opposite directions
 * reference each other, so a click cancels the other button's animation. A Down or Right step that
 * falls short of a page messages an optional receiver and re-reads the bounds.
 */
using UnityEngine;

public class PanelScroller : MonoBehaviour {

	public enum Direction {
		Up,
		Down,
		Left,
		Right
	};

	public Direction direction = Direction.Right;
	public UIScrollView panelToScroll;
	
	public PanelScroller oppositeDirectionButton;
	[HideInInspector]
	public	bool isScrolling = false;
	
	public int additionalShift = 0;
	private Vector3 vPanelEndPosition;
	private Vector3 vPanelStartPosition;
	private float fStartTime;
	public string functionName = "OnEndReached";
	public GameObject eventReceiver;

	void LateUpdate () {
		
		if (isScrolling) {
			Vector4 panelSize = panelToScroll.panel.finalClipRegion;
			float fTimeToSpend;
			
			// finalClipRegion holds the centre in x and y, with width in z and height in w.
			// fTimeToSpend is a rate: the lerp reaches 1 after distance/(2*size) seconds, so a
			// width of 400 and a 400-unit move finish in half a second.
			if (direction == Direction.Left || direction == Direction.Right)
				fTimeToSpend = (vPanelEndPosition.x == vPanelStartPosition.x) ? 1 : (2 * panelSize.z) / Mathf.Abs(vPanelEndPosition.x - vPanelStartPosition.x);
			else
				fTimeToSpend = (vPanelEndPosition.y == vPanelStartPosition.y) ? 1 : (2 * panelSize.w) / Mathf.Abs(vPanelEndPosition.y - vPanelStartPosition.y);
			Vector3 vNewPosition = Vector3.Lerp(vPanelStartPosition, vPanelEndPosition, (Time.time - fStartTime) * fTimeToSpend);
			
			Vector3 vDeltaMove = direction == Direction.Left || direction == Direction.Right ?
				new Vector3(vNewPosition.x - panelSize.x, 0, 0) :
				new Vector3(0, vNewPosition.y - panelSize.y, 0);
			
			// Shifts the view by the negated gap between the interpolated point and the current
			// clip centre.
			panelToScroll.MoveRelative(-vDeltaMove);
			
			// Vector3.Lerp clamps its parameter at 1, so the exact end position is reached and the
			// animation stops.
			if (vNewPosition == vPanelEndPosition)
				isScrolling = false;
		}
	}
	
	void OnClick () {
		if (panelToScroll == null || panelToScroll.panel == null || panelToScroll.panel.clipping == UIDrawCall.Clipping.None)
			return;
		if (((direction == Direction.Left || direction == Direction.Right) && !panelToScroll.shouldMoveHorizontally) ||
			((direction == Direction.Up || direction == Direction.Down) && !panelToScroll.shouldMoveVertically))
			return;
		Vector4 panelSize = panelToScroll.panel.finalClipRegion;
		Bounds scrollBounds = panelToScroll.bounds;
		Vector3 contentSize = scrollBounds.size;
		// Check if opposite direction button animation in room
		if (oppositeDirectionButton.isScrolling)
			oppositeDirectionButton.isScrolling = false;
		// If panel moved manualy
		vPanelStartPosition = new Vector3(panelSize.x, panelSize.y, 0);
		// While a scroll is running, the previous target is kept, so repeated clicks add a page to
		// the pending target rather than to the current position.
		if (!isScrolling)
			vPanelEndPosition = vPanelStartPosition;
		// Set scroll parameters
		fStartTime = Time.time;
		switch (direction) {
		case Direction.Down:
			// Example: with the end y at 0, a height of 300, no shift and content 1000, the target
			// is -300, then -600. From -600 the test -1200 < -1000 clamps it to -700, a step of
			// only 100, which triggers the message.
			float fNewY = ( (vPanelEndPosition.y - 2 * panelSize.w - additionalShift) < -contentSize.y ) ? -contentSize.y + panelSize.w : vPanelEndPosition.y - panelSize.w - additionalShift;
			if (eventReceiver != null && vPanelEndPosition.y - fNewY < panelSize.w + additionalShift)
			{
				eventReceiver.SendMessage(functionName, SendMessageOptions.DontRequireReceiver);
				panelToScroll.InvalidateBounds();
				contentSize = panelToScroll.bounds.size;
				fNewY = ( (vPanelEndPosition.y - 2 * panelSize.w - additionalShift) < -contentSize.y ) ? -contentSize.y + panelSize.w : vPanelEndPosition.y - panelSize.w - additionalShift;
			}
			// No animation starts when the target equals the current clip centre, for example at
			// an edge.
			isScrolling =  (fNewY != panelSize.y);
			vPanelEndPosition += new Vector3(0, fNewY - vPanelEndPosition.y, 0);
			break;
		case Direction.Up:
			float fNewY2 = ( (vPanelEndPosition.y + panelSize.w + additionalShift) > 0 ) ? 0 : vPanelEndPosition.y + panelSize.w + additionalShift;
			isScrolling = (fNewY2 != panelSize.y);
			vPanelEndPosition += new Vector3(0, fNewY2 - vPanelEndPosition.y, 0);
			break;
		case Direction.Left:
			float fNewX2 = ( (vPanelEndPosition.x > panelSize.z + additionalShift) ) ? vPanelEndPosition.x - panelSize.z - additionalShift: 0;
			isScrolling = (fNewX2 != panelSize.x);
			vPanelEndPosition += new Vector3(fNewX2 - vPanelEndPosition.x, 0, 0);
			break;
		case Direction.Right:
			float fNewX = ( (vPanelEndPosition.x + 2 * panelSize.z + additionalShift) < contentSize.x ) ? vPanelEndPosition.x + panelSize.z + additionalShift : contentSize.x - panelSize.z;
			if (eventReceiver != null && fNewX - vPanelEndPosition.x < panelSize.z + additionalShift)
			{
				eventReceiver.SendMessage(functionName, SendMessageOptions.DontRequireReceiver);
				panelToScroll.InvalidateBounds();
				contentSize = panelToScroll.bounds.size;
				fNewX = ( (vPanelEndPosition.x + 2 * panelSize.z + additionalShift) < contentSize.x ) ? vPanelEndPosition.x + panelSize.z + additionalShift : contentSize.x - panelSize.z;
			}
			isScrolling =  (fNewX != panelSize.x);
			vPanelEndPosition += new Vector3(fNewX - vPanelEndPosition.x, 0, 0);
			break;
		}
	}
}
