/*
 * Drives a character whose path is planned by a NavMeshAgent but whose transform is moved by this
 * script. Each frame, Update takes the gap between the agent's simulated next position and the
 * transform and expresses it in the character's local right/forward axes. It smooths that gap into
 * a local velocity and feeds it to the Animator's walk blend parameters. OnAnimatorMove then snaps
 * the transform onto the agent's position. A one-shot OnComplete callback fires once the character
 * stops.
 */
using UnityEngine;

public class AvatarMovement : MonoBehaviour
{
    public delegate void OnCompleteEvent();
    public event OnCompleteEvent OnComplete;

    private UnityEngine.AI.NavMeshAgent _agent;
    private Animator _anim;
    private Vector2 _smoothDeltaPosition = Vector2.zero;
    private Vector2 _velocity = Vector2.zero;
    public bool initMove = false;

    void Awake()
    {
        _agent = GetComponent<UnityEngine.AI.NavMeshAgent>();
        _anim = GetComponent<Animator>();
        // With updatePosition off, the agent only simulates nextPosition; OnAnimatorMove copies it
        // onto the transform, and Update reads the gap between the two.
        _agent.updatePosition = false; // We need to update the character manually whilst the agent pathfinds around it
    }

    void Update()
    {
        Vector3 worldDeltaPosition = _agent.nextPosition - transform.position;

        float dx = Vector3.Dot(transform.right, worldDeltaPosition);
        float dy = Vector3.Dot(transform.forward, worldDeltaPosition);
        Vector2 deltaPosition = new Vector2(dx, dy);

        // Low-pass factor with a 0.15 s time constant: at 60 fps (deltaTime ≈ 0.0167) the smoothed
        // delta moves about 11% toward the new delta each frame; frames of 0.15 s or longer jump
        // straight to it.
        float smooth = Mathf.Min(1f, Time.deltaTime / 0.15f);

        _smoothDeltaPosition = Vector2.Lerp(_smoothDeltaPosition, deltaPosition, smooth);

        // Skips the division on near-zero frame times, keeping the previous velocity instead of
        // producing a huge or infinite value.
        if (Time.deltaTime > 1e-05f)
        {
            _velocity = _smoothDeltaPosition / Time.deltaTime;
        }

        // Moving means faster than 0.5 units per second and still farther than one agent radius
        // from the destination.
        bool shouldMove = _velocity.magnitude > 0.5f && _agent.remainingDistance > _agent.radius;

        if (!shouldMove && OnComplete != null)
        {
            // The first stopped frame after a listener is attached only sets initMove; OnComplete
            // fires on a later stopped frame. The flag is not cleared again here.
            if (!initMove)
            {
                initMove = true;
            }
            else
            {
                OnComplete();
                // Clearing the event makes each subscription fire at most once.
                OnComplete = null;
            }
        }

        // Update walk blend and directions
        _anim.SetBool("move", shouldMove);
        _anim.SetFloat("velx", _velocity.x);
        _anim.SetFloat("vely", _velocity.y);
    }

    void OnAnimatorMove()
    {
        // Overrides root motion by placing the character exactly where the agent's simulation says
        // it should be.
        transform.position = _agent.nextPosition;
    }
}
