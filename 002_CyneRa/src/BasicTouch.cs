/*
 * Turns Unity touches and the left mouse button into gestures and broadcasts them through static
 * events. Each frame Update reads every touch, skips any whose screen ray hits the UI layers, and
 * raises a touch event plus either a drag or a swipe event. Whether a gesture is a drag is decided
 * once, when it begins, by whether the ray hits the drag layers. The stored hit collider carries
 * that choice through the moved and ended phases. Gesture state lives in an array indexed by
 * finger id, and the mouse reuses slot 0.
 */
using UnityEngine;

public class BasicTouch : MonoBehaviour
{
    public delegate void DragBegan(BasicGesture gesture);
    public delegate void DragEnded(BasicGesture gesture);
    public delegate void DragMoved(BasicGesture gesture);
    public delegate void SwipeBegan(BasicGesture gesture);
    public delegate void SwipeEnded(BasicGesture gesture);
    public delegate void SwipeMoved(BasicGesture gesture);
    public delegate void TouchBegan(BasicGesture gesture);
    public delegate void TouchEnded(BasicGesture gesture);
    public delegate void TouchMoved(BasicGesture gesture);
    public LayerMask dragLayers;
    public Camera uiCamera;
    public LayerMask uiLayers;
    /// <summary>
    /// One gesture per finger id, 11 slots made in Start; each frame a slot is copied out, updated
    /// and stored back.
    /// </summary>
    private BasicGesture[] touches;
    /// <summary>
    /// True from a left-button press that began off the UI until its release; public and static so
    /// other code can read it.
    /// </summary>
    public static bool mouseDown;
    public static event TouchBegan OnTouchBegan;
    public static event TouchMoved OnTouchMoved;
    public static event TouchEnded OnTouchEnded;
    public static event DragBegan OnDragBegan;
    public static event DragMoved OnDragMoved;
    public static event DragEnded OnDragEnded;
    public static event SwipeBegan OnSwipeBegan;
    public static event SwipeMoved OnSwipeMoved;
    public static event SwipeEnded OnSwipeEnded;

    private void Start()
    {
        this.touches = new BasicGesture[11];
        for (int i = 0; i < 11; i++)
        {
            // Each slot records its own index so a copied gesture can be written back to the slot
            // it came from.
            this.touches[i].id = i;
        }
    }

    /// <summary>
    /// Polls touches first, then the mouse, once per frame; nothing is raised unless the current
    /// design is a Doodler design and neither the complete panel nor the shape explorer is open.
    /// </summary>
    private void Update()
    {
        //if designer disabled or shapemanager isn't active, return
        if (!ShapeManager.Instance.isEditorEnabled || ShapeManager.Instance.GetDesign() == null || ShapeManager.Instance.GetDesign().designType != EnuDesignType.Doodler || CompleteStepsHandler.Instance.completeMasterPanel.activeSelf || ShapeExplorer.Instance.rootObject.activeSelf)
            return;
        int i = 0;
        while (i < Input.touchCount)
        {
            Touch touch = Input.GetTouch(i);
            BasicGesture gesture = this.touches[touch.fingerId];
            gesture.lastPosition = gesture.position;
            gesture.position = touch.position;
            // Delta is this frame's movement: a move from (100,200) to (110,195) gives (10,-5).
            gesture.deltaPosition = gesture.position - gesture.lastPosition;
            Ray ray = this.uiCamera.ScreenPointToRay(gesture.position);
            RaycastHit hit = default(RaycastHit);
            // A touch over the UI layers raises nothing, and since the write-back below is
            // skipped, its slot keeps last frame's positions.
            if (!Physics.Raycast(ray.origin, ray.direction, out hit, 500f, this.uiLayers))
            {
                switch (touch.phase)
                {
                    case UnityEngine.TouchPhase.Began:
                        // A new touch has no previous position, so delta is zeroed instead of
                        // measuring from wherever the slot's last gesture ended.
                        gesture.lastPosition = gesture.position;
                        gesture.deltaPosition = new Vector2(0f, 0f);
                        if (OnTouchBegan != null)
                        {
                            OnTouchBegan(gesture);
                        }
                        ray = this.uiCamera.ScreenPointToRay(gesture.position);
                        hit = default(RaycastHit);
                        // Drag or swipe is fixed here; the collider stored on the gesture is what
                        // the moved and ended cases test.
                        if (Physics.Raycast(ray.origin, ray.direction, out hit, 500f, this.dragLayers))
                        {
                            gesture.hitCollider = hit.collider;
                            if (OnDragBegan != null)
                            {
                                OnDragBegan(gesture);
                            }
                        }
                        else
                        {
                            if (OnSwipeBegan != null)
                            {
                                OnSwipeBegan(gesture);
                            }
                            gesture.hitCollider = null;
                        }
                        break;
                    case UnityEngine.TouchPhase.Moved:
                    // Stationary counts as movement, so moved events fire every frame the finger
                    // is down, with zero delta when it is still.
                    case UnityEngine.TouchPhase.Stationary:
                        if (OnTouchMoved != null)
                        {
                            OnTouchMoved(gesture);
                        }
                        if (gesture.hitCollider != null)
                        {
                            if (OnDragMoved != null)
                            {
                                OnDragMoved(gesture);
                            }
                        }
                        else if (OnSwipeMoved != null)
                        {
                            OnSwipeMoved(gesture);
                        }
                        break;
                    case UnityEngine.TouchPhase.Ended:
                    case UnityEngine.TouchPhase.Canceled:
                        if (OnTouchEnded != null)
                        {
                            OnTouchEnded(gesture);
                        }
                        if (gesture.hitCollider != null)
                        {
                            if (OnDragEnded != null)
                            {
                                OnDragEnded(gesture);
                            }
                        }
                        else if (OnSwipeEnded != null)
                        {
                            OnSwipeEnded(gesture);
                        }
                        break;
                }
                // Without this write-back the updated positions and collider would be lost,
                // because the gesture was copied out of the array.
                this.touches[gesture.id] = gesture;
            }
            i++;
        }

        //mouse commands for desktop
        BasicGesture mouseGesture = this.touches[0];
        // The mouse shares slot 0 with finger id 0, so a mouse and a first touch in the same frame
        // update the same state.
        mouseGesture.lastPosition = mouseGesture.position;
        mouseGesture.position = Input.mousePosition;
        mouseGesture.deltaPosition = mouseGesture.position - mouseGesture.lastPosition;
        if (Input.GetMouseButtonDown(0))
        {
            Ray ray = this.uiCamera.ScreenPointToRay(mouseGesture.position);
            RaycastHit hit = new RaycastHit();

            // A press on the UI returns from Update at once, skipping the release check and the
            // slot write-back for this frame.
            if (Physics.Raycast(ray.origin, ray.direction, out hit, 500f, this.uiLayers))
            {
                return;
            }

            mouseGesture.lastPosition = mouseGesture.position;
            mouseGesture.deltaPosition = new Vector2(0f, 0f);
            if (OnTouchBegan != null)
            {
                OnTouchBegan(mouseGesture);
            }
            ray = this.uiCamera.ScreenPointToRay(mouseGesture.position);
            hit = new RaycastHit();
            if (Physics.Raycast(ray.origin, ray.direction, out hit, 500f, this.dragLayers))
            {
                mouseGesture.hitCollider = hit.collider;
                if (OnDragBegan != null)
                {
                    OnDragBegan(mouseGesture);
                }
            }
            else
            {
                if (OnSwipeBegan != null)
                {
                    OnSwipeBegan(mouseGesture);
                }
                mouseGesture.hitCollider = null;
            }
            // Marks the press so that following frames raise moved events until release.
            mouseDown = true;
        }
        else if (mouseDown)
        {
            // While the button is held, moved events fire every frame, even when the pointer has
            // not moved.
            if (OnTouchMoved != null)
            {
                OnTouchMoved(mouseGesture);
            }
            if (mouseGesture.hitCollider != null)
            {
                if (OnDragMoved != null)
                {
                    OnDragMoved(mouseGesture);
                }
            }
            else if (OnSwipeMoved != null)
            {
                OnSwipeMoved(mouseGesture);
            }
        }

        // Checked separately from the press, so a press and a release reported in the same frame
        // still raise both begin and end events.
        if (Input.GetMouseButtonUp(0))
        {
            if (OnTouchEnded != null)
            {
                OnTouchEnded(mouseGesture);
            }
            if (mouseGesture.hitCollider != null)
            {
                if (OnDragEnded != null)
                {
                    OnDragEnded(mouseGesture);
                }
            }
            else if (OnSwipeEnded != null)
            {
                OnSwipeEnded(mouseGesture);
            }
            // Clearing the collider and the flag ends the gesture; the next press sets the
            // collider again.
            mouseGesture.hitCollider = null;
            mouseDown = false;
        }
        // Stores the updated mouse gesture so next frame's delta is measured from this position.
        this.touches[mouseGesture.id] = mouseGesture;
    }
}
