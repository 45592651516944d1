// Stand-in of the Unity engine: navigation. There is no baked nav mesh: an agent moves straight towards its
// destination at its speed on the frame loop (no path finding around obstacles).
namespace UnityEngine.AI
{
    public sealed class NavMeshAgent : Behaviour
    {
        Vector3 destinationValue, simulated;
        bool hasDest, simInit;
        int lastFrame = -1;
        const float speed = 3.5f;

        public float radius { get; set; } = 0.5f;
        public bool updatePosition { get; set; } = true;
        public bool isStopped { get; set; }

        Vector3 Current { get { Advance(); return simulated; } }
        // Moves the simulated position once a frame towards the destination.
        void Advance()
        {
            if (!simInit) { simulated = transform.position; simInit = true; }
            if (lastFrame == Time.frameCount) return;
            lastFrame = Time.frameCount;
            if (updatePosition) simulated = transform.position;
            if (hasDest && !isStopped && enabled) simulated = Vector3.MoveTowards(simulated, destinationValue, speed * Time.deltaTime);
            if (updatePosition) transform.position = simulated;
        }

        // A disabled agent leaves the nav mesh and its path: enabled again, it stands until the next destination.
        internal override void EnabledChanged() { if (!enabled) hasDest = false; }
        public bool SetDestination(Vector3 target) { destinationValue = target; hasDest = true; Advance(); return true; }
        public Vector3 nextPosition { get { return Current; } set { simulated = value; simInit = true; } }
        public float remainingDistance { get { return hasDest ? Vector3.Distance(Current, destinationValue) : 0f; } }
    }
}
