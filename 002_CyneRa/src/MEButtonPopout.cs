/*
 * Animates a set of buttons sliding out from a shared origin in one direction, and snaps them back
 * when closed. Open resets each button to local zero and tweens it to its slot with DOTween. It
 * can also push shiftTransform along by the span of the buttons. Close kills the tweens, hides the
 * buttons and panel, and restores shiftTransform to the position recorded in Awake. The _out flag
 * makes Open and Close no-ops when the popout is already in that state, and OnDisable closes it so
 * it never stays open while inactive.
 */
using UnityEngine;
using DarkTonic.MasterAudio;
using DG.Tweening;


public class MEButtonPopout : MonoBehaviour
{
    public Direction direction;

    public GameObject panel;
    public GameObject[] buttons;
    public Transform shiftTransform;
    public float gap;

    public float duration = 0.2f;
    public float delay = 0.075f;
    public Ease easeType = Ease.OutBack;

    public bool dontBlockPopoutButton = false;

    private bool _out;

    private Vector2 _shiftOrigin;

    void Awake()
    {
        if (shiftTransform != null)
        {
            // Recorded once, so Close always returns to this start position rather than to
            // wherever a tween left the transform.
            _shiftOrigin = shiftTransform.localPosition;
        }
    }

    void OnDisable()
    {
        if (_out) { Close(); }
    }

    public void Toggle()
    {
        if (!_out)
        {
            Open();
        }
        else
        {
            Close();
        }
    }

    private void Open()
    {
        if (_out) { return; }

        if (panel != null)
        {
            panel.SetActive(true);
        }

        MasterAudio.PlaySoundAndForget("OpenPopup");

        for (int i = 0; i < buttons.Length; ++i)
        {
            // Stops any unfinished tween from an earlier open before the position is reset.
            buttons[i].transform.DOKill();

            buttons[i].transform.localPosition = Vector3.zero;
            buttons[i].SetActive(true);

            // Offset is (buttons.Length - fixedIndex) * gap - gap. With 3 buttons and gap 10, i=0
            // goes to 20 and i=2 to 0. With dontBlockPopoutButton every index shifts by one,
            // giving 30, 20 and 10.
            int fixedIndex = dontBlockPopoutButton ? i - 1 : i;

            if (direction == Direction.Left || direction == Direction.Right)
            {
                float amount = (buttons.Length - fixedIndex) * gap - gap;
                buttons[i].transform.DOLocalMoveX(direction == Direction.Left ? -amount : amount, duration).SetEase(easeType).SetDelay(delay);
            }
            else if (direction == Direction.Up || direction == Direction.Down)
            {
                float amount = (buttons.Length - fixedIndex) * gap - gap;
                buttons[i].transform.DOLocalMoveY(direction == Direction.Up ? amount : -amount, duration).SetEase(easeType).SetDelay(delay);
            }
        }

        if (shiftTransform != null)
        {
            // Spans the distance from the first slot to the last, for example 3 buttons with a gap
            // of 10 give 20. The shift is relative to the current position, which Close resets to
            // the origin.
            float amount = buttons.Length * gap - gap;

            if (direction == Direction.Left || direction == Direction.Right)
            {
                shiftTransform.DOLocalMoveX(direction == Direction.Left ? shiftTransform.localPosition.x - amount : shiftTransform.localPosition.x + amount, duration).SetEase(easeType);
            }
            else if (direction == Direction.Up || direction == Direction.Down)
            {
                shiftTransform.DOLocalMoveY(direction == Direction.Up ? shiftTransform.localPosition.y + amount : shiftTransform.localPosition.y - amount, duration).SetEase(easeType);
            }
        }

        _out = true;
    }

    public void Close()
    {
        if (!_out) { return; }

        for (int i = 0; i < buttons.Length; ++i)
        {
            // Close has no animation: tweens are killed and the buttons are hidden at once.
            buttons[i].transform.DOKill();
            buttons[i].SetActive(false);
        }

        if (shiftTransform != null)
        {
            shiftTransform.DOKill();
            shiftTransform.localPosition = _shiftOrigin;
        }

        if (panel != null)
        {
            panel.SetActive(false);
        }

        _out = false;
    }

    public enum Direction
    {
        Up,
        Down,
        Left,
        Right
    }
}
