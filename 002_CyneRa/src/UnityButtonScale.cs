/*
 * Scales a uGUI element from pointer events: up on hover, down while pressed, and back to the
 * scale captured in Awake otherwise. A small state machine decides which events apply. Releasing
 * returns to the original scale, not the hover scale. Leaving while pressed keeps the pressed
 * scale until release. Entering while pressed does nothing.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public class UnityButtonScale : MonoBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler, IPointerExitHandler 
{
    enum ButtonState
    {
        Null,
        Hovered,
        Down
    }

    public Vector3 hover = new Vector3(1.05f, 1.05f, 1.05f);
    public Vector3 pressed = new Vector3(0.9f, 0.9f, 0.9f);

    private Vector3 _originalScale;
    /// <summary>
    /// Null is the resting state at the original scale.
    /// </summary>
    private ButtonState _buttonState;

    void Awake()
    {
        _originalScale = transform.localScale;
    }

    public void OnPointerDown(PointerEventData eventData)
    {
        // A press always wins, whatever the current state.
        _buttonState = ButtonState.Down;
        transform.localScale = pressed;
    }

    public void OnPointerUp(PointerEventData eventData)
    {
        // Release only acts on a press; it returns to the original scale even if the pointer is
        // still over the element.
        if (_buttonState == ButtonState.Down)
        {
            _buttonState = ButtonState.Null;
            transform.localScale = _originalScale;
        }
    }

    void OnDisable()
    {
        // Resets state and scale so a button hidden mid-press or mid-hover reappears at normal
        // size.
        _buttonState = ButtonState.Null;
        transform.localScale = _originalScale;
    }
    public void OnPointerEnter(PointerEventData eventData)
    {
        // Hover applies only from rest, so it cannot override the pressed scale.
        if(_buttonState == ButtonState.Null)
        {
            _buttonState = ButtonState.Hovered;
            transform.localScale = hover;
        }
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        // Exit only undoes a hover; a pressed button stays pressed until released.
        if (_buttonState == ButtonState.Hovered)
        {
            _buttonState = ButtonState.Null;
            transform.localScale = _originalScale;
        }
    }
}
