using System.Collections;
using UnityEngine;

public class OperationCancelController : MonoBehaviour
{
    public static OperationCancelController Instance;

    [SerializeField]
    private UIButton _cancelUIBtn;

    [SerializeField]
    private UIPanel _rootPanel;

    private int _maxDelayTime = 5;
    private WaitForSeconds _oneSec = new WaitForSeconds(1);

    Coroutine _delayCancelBtnCoroutine;

    /// <summary>
    /// Destroy(this) removes only this duplicate component, not its GameObject.
    /// </summary>
    void Awake()
    {
        if(Instance == null)
        {
            Instance = this;
        }
        else
        {
            Destroy(this);
        }
    }

    /// <summary>
    /// The loop waits while sec runs 0 through 5, so the button appears after about six seconds.
    /// </summary>
    IEnumerator DelayToShowCancelBtnEnum()
    {
        int sec = 0;
        while(sec <= _maxDelayTime)
        {
            sec++;
            yield return _oneSec;
        }
        ToggleCancelBtn(true);
    }

    /// <summary>
    /// Restarts any pending delay and replaces the cancel action, since EventDelegate.Set drops
    /// handlers already on the list.
    /// </summary>
    public void DelayShowCancelBtn(System.Action toDO)
    {
        //stop the previous coroutine if there's 
        if(_delayCancelBtnCoroutine != null)
        {
            StopCoroutine(_delayCancelBtnCoroutine);
            _delayCancelBtnCoroutine = null;
        }

        SetOneTimeCancelEvent(toDO);
        _delayCancelBtnCoroutine = StartCoroutine(DelayToShowCancelBtnEnum());
    }


    /// <summary>
    /// Shows or hides the whole root panel, not just the button.
    /// </summary>
    public void ToggleCancelBtn(bool to)
    {
        //show the root ui gameobject
        _rootPanel.gameObject.SetActive(to);
    }

    /// <summary>
    /// set remove the onclick event after the first click. this event is cleared everytime a user clicks on cancel
    /// </summary>
    /// <param name="toDO"></param>
    public void SetOneTimeCancelEvent(System.Action toDO)
    {
        EventDelegate.Set(_cancelUIBtn.onClick, delegate 
        {

            ToggleCancelBtn(false);
            toDO?.Invoke();
            _cancelUIBtn.onClick.Clear(); //remove the onclick event

        });
    }


    /// <summary>
    /// this onclick event stays the same unless ResetController() is called
    /// </summary>
    /// <param name="toDO"></param>

    public void SetPermCancelEvent(System.Action toDO)
    {
        EventDelegate.Set(_cancelUIBtn.onClick, delegate
        {

            ToggleCancelBtn(false);
            toDO?.Invoke();

        });
    }


    /// <summary>
    /// Clears the handlers and stops the pending delay before hiding, so the panel cannot reappear
    /// afterwards.
    /// </summary>
    public void ResetController()
    {
        _cancelUIBtn.onClick.Clear();

        //stop the previous coroutine if there's 
        if (_delayCancelBtnCoroutine != null)
        {
            StopCoroutine(_delayCancelBtnCoroutine);
            _delayCancelBtnCoroutine = null;
        }

        ToggleCancelBtn(false);
    }
}
