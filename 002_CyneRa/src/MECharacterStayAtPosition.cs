using UnityEngine;

/// <summary>
/// The character's navMeshAgent and animator drive the walk back to its post.
/// </summary>
[RequireComponent(typeof(MECharacter))]
public class MECharacterStayAtPosition : MonoBehaviour
{
	// Cause the character to return when within X amount of this distance from origin
	public float returnAtDistance;

	// Particle to enable when the character is returning
	public ParticleSystem movingBackParticle;

	private MECharacter _character;
	private Vector3 _origin;
	private Quaternion _rot;
	private float _lastCheck;
	private bool _returning;

	private void Awake()
	{
		_character = GetComponent<MECharacter>();
		_lastCheck = Time.time;
	}

	private void Start()
	{
		// The post is taken in Start, so it is wherever the character stands once Awake has run.
		_origin = transform.position;
		_rot = transform.rotation;
	}

	private void Update()
	{
		// Check the character's position every 1 second
		if (Time.time > _lastCheck + 1f)
		{
			CheckPosition();
		}

		// If the character is not returning and not engaged, set the direction they are facing back to the origin direction
		if (!_returning && !_character.IsEngaged)
		{
			// The character eases back toward its original facing only when idle; returning and
			// engaged characters keep the rotation set by movement or talk.
			transform.rotation = Quaternion.Slerp(transform.rotation, _rot, 3f * Time.deltaTime);
		}
	}

    /// <summary>
    /// Checks the character's position, determines if actions need to be taken (emitting particle, navigating to origin etc.)
    /// </summary>
	private void CheckPosition()
	{
		// Get the distance to the origin
		var dist = Vector3.Distance(transform.position, _origin);

		// If the character is currently returning, check they are close enough to the origin to stop
		if (_returning)
		{
			// Return to origin within 2 units
			if (dist <= 2f)
			{
				BackAtOrigin();
			}
		}

		// If they aren't return, check if they are over the limit away from home and return
		else
		{
			// With returnAtDistance at 0 or below, any check that is not already returning starts
			// a return.
			if (dist >= returnAtDistance)
			{
				ReturnToOrigin();
			}
		}

		// reset time
		_lastCheck = Time.time;
	}

	private void ReturnToOrigin()
	{
		_returning = true;

		// get them moving
		_character.navMeshAgent.SetDestination(_origin);
		_character._anim.SetBool("move", true);
		_character._anim.SetFloat("velx", 0.1f);
		_character.navMeshAgent.isStopped = false;

		// Play particle
		if (movingBackParticle)
		{
			movingBackParticle.Play();
		}
	}

	private void BackAtOrigin()
	{
		_character._anim.SetFloat("velx", 0f);
		_character._anim.SetBool("move", false);
		_character.navMeshAgent.isStopped = true;
		_returning = false;

		// Stop particle
		if (movingBackParticle)
		{
			movingBackParticle.Stop();
		}
	}
}
