using UnityEngine;

/// <summary>
/// Turns a character's head towards a point while looking is on, and eases it back to its animated
/// pose when looking is turned off. Characters set lookAtTargetPosition to whoever they talk to.
/// </summary>
public class LookAt : MonoBehaviour
{
    /// <summary>The bone that turns; a child named "Head" when none is set.</summary>
    public Transform head;
    public bool looking;
    public Vector3 lookAtTargetPosition;
    /// <summary>How fast the look blends in and out, per second.</summary>
    public float blendSpeed = 4f;
    /// <summary>The head turns at most this many degrees away from its animated pose.</summary>
    public float maxAngle = 70f;

    private float _weight;

    void Awake()
    {
        if (head == null)
        {
            foreach (Transform t in GetComponentsInChildren<Transform>())
            {
                if (t != transform && t.name.ToLower() == "head")
                {
                    head = t;
                    break;
                }
            }
        }
    }

    void LateUpdate()
    {
        float step = blendSpeed * Time.deltaTime;
        _weight = looking ? Mathf.Min(1f, _weight + step) : Mathf.Max(0f, _weight - step);
        if (head == null || _weight <= 0f)
        {
            return;
        }

        Vector3 direction = lookAtTargetPosition - head.position;
        if (direction.sqrMagnitude < 0.0001f)
        {
            return;
        }
        Quaternion animated = head.rotation;
        Quaternion look = Quaternion.LookRotation(direction);
        float angle = Quaternion.Angle(animated, look);
        float limit = angle > maxAngle ? maxAngle / angle : 1f;
        head.rotation = Quaternion.Slerp(animated, look, limit * _weight);
    }
}
