// Stand-in of the Unity engine: navigation. There is no baked nav mesh: an agent keeps its settings and moves
// straight towards its destination at its speed on the frame loop (no path finding around obstacles).
using System;

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }
    public enum ObstacleAvoidanceType { NoObstacleAvoidance, LowQualityObstacleAvoidance, MedQualityObstacleAvoidance, GoodQualityObstacleAvoidance, HighQualityObstacleAvoidance }

    public sealed class NavMeshPath
    {
        internal Vector3[] points = new Vector3[0];
        public Vector3[] corners { get { return (Vector3[])points.Clone(); } }
        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;
        public void ClearCorners() { points = new Vector3[0]; }
    }

    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public bool hit { get; set; }
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = new NavMeshHit { position = sourcePosition, hit = true };
            return true;
        }
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            path.points = new[] { sourcePosition, targetPosition };
            path.status = NavMeshPathStatus.PathComplete;
            return true;
        }
    }

    public sealed class NavMeshAgent : Behaviour
    {
        Vector3 destinationValue, simulated;
        bool hasDest, simInit;
        int lastFrame = -1;

        public float speed { get; set; } = 3.5f;
        public float angularSpeed { get; set; } = 120f;
        public float acceleration { get; set; } = 8f;
        public float stoppingDistance { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public float baseOffset { get; set; }
        public bool autoBraking { get; set; } = true;
        public bool autoRepath { get; set; } = true;
        public bool updatePosition { get; set; } = true;
        public bool updateRotation { get; set; } = true;
        public bool isStopped { get; set; }
        public int areaMask { get; set; } = -1;
        public int avoidancePriority { get; set; } = 50;
        public ObstacleAvoidanceType obstacleAvoidanceType { get; set; }
        public bool isOnNavMesh { get { return enabled; } }
        public bool hasPath { get { return hasDest; } }
        public bool pathPending { get { return false; } }
        public NavMeshPathStatus pathStatus { get { return hasDest ? NavMeshPathStatus.PathComplete : NavMeshPathStatus.PathInvalid; } }

        Vector3 Current { get { Advance(); return simInit ? simulated : transform.position; } }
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

        public Vector3 destination { get { return destinationValue; } set { SetDestination(value); } }
        public bool SetDestination(Vector3 target) { destinationValue = target; hasDest = true; Advance(); return true; }
        public Vector3 nextPosition { get { return Current; } set { simulated = value; simInit = true; } }
        public Vector3 velocity { get { return hasDest && !isStopped && remainingDistance > stoppingDistance ? (destinationValue - Current).normalized * speed : Vector3.zero; } set { } }
        public Vector3 desiredVelocity { get { return velocity; } }
        public Vector3 steeringTarget { get { return destinationValue; } }
        public float remainingDistance { get { return hasDest ? Vector3.Distance(Current, destinationValue) : 0f; } }
        public void ResetPath() { hasDest = false; }
        public void Stop() { isStopped = true; }
        public void Resume() { isStopped = false; }
        public bool Warp(Vector3 newPosition) { transform.position = newPosition; simulated = newPosition; simInit = true; return true; }
        public void Move(Vector3 offset) { Warp(Current + offset); }
        public bool CalculatePath(Vector3 target, NavMeshPath path) { return NavMesh.CalculatePath(Current, target, areaMask, path); }
    }

    public sealed class NavMeshObstacle : Behaviour
    {
        public bool carving { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public Vector3 center { get; set; }
    }
}
