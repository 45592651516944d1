/*
 * A tutorial trigger volume that calls GameMaker.TriggerHit when the maze avatar reaches it, then
 * disables itself. OnEnter fires at once, and Timer fires after the avatar has been inside for
 * more than value seconds.
 */
using UnityEngine;

public enum TriggerType
{
    OnEnter = 0, 
    Timer = 1, 
}

public class GameTrigger : MonoBehaviour {
    public TriggerType triggerType;
    public float value;

    private float _timer;

    private bool _counting;

    /// <summary>
    /// Resetting here means a re-enabled trigger starts its timer from zero.
    /// </summary>
    void OnDisable()
    {
        _counting = false;
        _timer = 0;
    }

    void OnTriggerEnter(Collider other)
    {
        handleTriggerEnter(other.gameObject);
    }

    public void ForceTriggerEnter(GameObject other)
    {
        handleTriggerEnter(other);
    }

    private void handleTriggerEnter(GameObject other)
    {
        if (other.GetComponent<MazeAvatar>() != null)
        {
            if (triggerType == TriggerType.OnEnter)
            {
                GameMaker.Instance.TriggerHit(triggerType);

                this.gameObject.SetActive(false);
            }
            else if (triggerType == TriggerType.Timer)
            {
                _counting = true;
            }
        }
    }

    void Update()
    {
        if (_counting)
        {
            _timer += Time.deltaTime;

            // With value 3, it fires on the first frame the accumulated time goes past 3 seconds.
            // Entering again while counting does not restart it.
            if (_timer > value)
            {
                GameMaker.Instance.TriggerHit(triggerType);

                this.gameObject.SetActive(false);
            }
        }
    }
}
