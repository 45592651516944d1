/*
 * Slides a panel in or out along one axis, leaving a strip the size of its slide button visible,
 * and can reverse mid-slide. StartSliding measures the widget bounds, sets the travel distance and
 * the snap target, and sets isSlide. Update then moves the panel each frame until the distance is
 * covered, snaps to the target, flips isSlideIn and reports the new state. isSlideIn therefore
 * describes the state before the current slide.
 */
using UnityEngine;
using Random = UnityEngine.Random;

public class PanelSlider : MonoBehaviour
{
   

    #region FIELDS

    public bool isSlideIn;
    public bool currentlySliding;
    public float slideVerticalVelocity;
    public float slideHorizontalVelocity;
    public EnuSlideType slideType;
    private bool isSlide;
    public float slideButtonHeight;
    public float slideButtonWidth;
    private float termenalVelocity;
    public Collider panelCollider;
    private Vector3 basePosition;
    public float slideSpeed = 0.1f;
    private Vector3 moveVector = Vector3.zero;
    private Vector3 accuratePostion = Vector3.zero;
    private bool initialSlideInState;
    public GameObject hideButton;
   
    public static bool bottomPanelVisible;
    
    public bool IsVisible
    {
        get
        {
            // The panel counts as visible when isSlideIn differs from the value Start recorded.
            return this.initialSlideInState != this.isSlideIn;
        }
    }

    public bool WillBeVisible
    {
        get
        {
            // isSlideIn flips only when a slide ends, so during a slide the coming state is its
            // opposite.
            if (this.currentlySliding)
                return !this.isSlideIn;
            return this.isSlideIn;
        }
    }
    
    #endregion

    #region UNITY_METHODS

    void Start()
    {
        initialSlideInState = isSlideIn;
    }

    void Update()
    {
        if (isSlide)
        {
            if (slideType == EnuSlideType.Vertical)
            {
                SlideVertical();
            }
            else
            {
                SlideHorizontal();
            }
        }
    }

    #endregion

    #region METHODS

    public void StartSliding()
    {
        currentlySliding = true;
        Bounds b = NGUIMath.CalculateRelativeWidgetBounds(transform, true);

        // IsVisible is read before any flip. A hidden panel registers itself as the visible one,
        // and a shown panel clears the registration only if it holds it.
        if (hideButton)
        {
            if (!IsVisible)
            {
                GenericEventHandler.Instance.visiblePanel = this;
            }
            else if (GenericEventHandler.Instance.visiblePanel == this)
            {
                GenericEventHandler.Instance.visiblePanel = null;
            }
        }

        if (!isSlide)
        {
            basePosition = transform.localPosition;
            if (slideType == EnuSlideType.Vertical)
            {
                // The travel distance is the panel's size minus the button's, so the button stays
                // on screen. Sliding in moves up or right, and sliding out moves down or left.
                slideVerticalVelocity = b.size.y - slideButtonHeight;
                if (isSlideIn)
                {
                    accuratePostion = new Vector3(transform.localPosition.x, transform.localPosition.y + slideVerticalVelocity, transform.localPosition.z);
                }
                else
                {

                    accuratePostion = new Vector3(transform.localPosition.x, transform.localPosition.y - slideVerticalVelocity, transform.localPosition.z);
                }
            }
            else
            {
                slideHorizontalVelocity = b.size.x - slideButtonWidth;

                if (isSlideIn)
                {
                    accuratePostion = new Vector3(transform.localPosition.x + slideHorizontalVelocity, transform.localPosition.y, transform.localPosition.z);
                }
                else
                {

                    accuratePostion = new Vector3(transform.localPosition.x - slideHorizontalVelocity, transform.localPosition.y, transform.localPosition.z);
                }
            }
        }
        else
        {
            // A click during a slide reverses the direction at once, and the panel returns to
            // where the slide began over the distance it has covered. When reversing to out, base
            // and target are swapped so the target becomes the starting point.
            isSlideIn = !isSlideIn;
            termenalVelocity = 0;
            if (!isSlideIn)
            {
                Vector3 tmpPosition = accuratePostion;

                accuratePostion = basePosition;

                basePosition = tmpPosition;
            }
            if (slideType == EnuSlideType.Vertical)
            {

                if (isSlideIn)
                {
                    // Example: a slide out that started at y 0 and is reversed at y -120 gets a
                    // distance of 120 and a target back at 0.
                    slideVerticalVelocity = Mathf.Abs(basePosition.y - transform.localPosition.y);
                    accuratePostion = new Vector3(basePosition.x, basePosition.y, basePosition.z);
                }
                else
                {

                    slideVerticalVelocity = b.size.y - slideButtonHeight - Mathf.Abs(basePosition.y - transform.localPosition.y);
                    accuratePostion = new Vector3(basePosition.x, basePosition.y - (b.size.y - slideButtonHeight), basePosition.z);
                }

            }
            else
            {
                if (isSlideIn)
                {
                    slideHorizontalVelocity = Mathf.Abs(basePosition.x - transform.localPosition.x);
                    accuratePostion = new Vector3(basePosition.x, basePosition.y, basePosition.z);
                }
                else
                {
                    slideHorizontalVelocity = b.size.x - slideButtonWidth - Mathf.Abs(basePosition.x - transform.localPosition.x);
                    accuratePostion = new Vector3(basePosition.x - (b.size.x - slideButtonWidth), basePosition.y, basePosition.z);
                }
            }
        }
        isSlide = true;
    }


    private void SlideVertical()
    {
        // Each step is slideSpeed plus the distance already moved, so the steps double: 0.1, 0.2,
        // 0.4 and so on. After k frames the total is 0.1*(2^k-1), so a distance of 300 finishes in
        // 12 frames. Movement is per frame, not scaled by time.
        moveVector = new Vector3(0f, slideSpeed + termenalVelocity, 0f);
        if (isSlideIn)
        {
            transform.localPosition += moveVector;
        }
        else
        {
            transform.localPosition -= moveVector;
        }
        termenalVelocity += moveVector.y;
        if (termenalVelocity > slideVerticalVelocity)
        {
            isSlide = false;
            termenalVelocity = 0;
            slideVerticalVelocity = 0;
            // Snapping to the precomputed target discards the overshoot of the last step.
            transform.localPosition = accuratePostion;
            accuratePostion = Vector3.zero;
            isSlideIn = !isSlideIn;
            // isSlideIn is flipped before notifying, so listeners receive the new state.
            EventDelegatemanager.PanelScroller(gameObject, isSlideIn);
            PanelSlideFinished();
        }
    }

    private void SlideHorizontal()
    {
        moveVector = new Vector3(slideSpeed + termenalVelocity, 0f, 0f);
        if (isSlideIn)
        {
            transform.localPosition += moveVector;
        }
        else
        {
            transform.localPosition -= moveVector;
        }
        termenalVelocity += moveVector.x;
        if (termenalVelocity > slideHorizontalVelocity)
        {
            isSlide = false;
            termenalVelocity = 0;
            slideVerticalVelocity = 0;
            slideHorizontalVelocity = 0;
            transform.localPosition = accuratePostion;
            accuratePostion = Vector3.zero;
            isSlideIn = !isSlideIn;
            EventDelegatemanager.PanelScroller(gameObject, isSlideIn);
            PanelSlideFinished();
        }
    }

    private void PanelSlideFinished()
    {
        currentlySliding = false;
        // Only objects whose name contains SlidePanel re-enable the colour colliders. The block
        // size panel shows only for the voxel slide panel, and only when it has slid in and no
        // game is active.
        if (gameObject.name.Contains("SlidePanel"))
        {
            ReferenceManagerStart.Instance.SetColourColliderState(true);

            if (this == ReferenceManagerStart.Instance.slidePanelVoxel)
            {
                ReferenceManagerStart.Instance.blockSizePanel.SetActive(isSlideIn && GameMaker.Instance.activeGame == null);
            }

        }
        // The static flag is reset at the end of every slide, whichever panel finished.
        bottomPanelVisible = false;
    }

    public void ForceHide()
    {
        // Hiding goes through the hide button's own OnClick, and only when that button is active
        // in the hierarchy.
        if (hideButton && hideButton.activeInHierarchy)
            hideButton.SendMessage("OnClick");
    }

    #endregion
}
