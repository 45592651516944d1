// Stand-in of the Unity engine: the clock, advanced by Engine.Step.
namespace UnityEngine
{
    public class Time
    {
        static float now, unscaledNow, delta = 1f / 60f;

        public static float time { get { return now; } }
        public static float timeSinceLevelLoad { get { return now - levelLoadedAt; } }
        internal static float levelLoadedAt;
        public static float unscaledTime { get { return unscaledNow; } }
        /// <summary>
        /// This clock moves only when Engine.Step advances it, like unscaledTime, whereas Unity
        /// reads real time since startup.
        /// </summary>
        public static float realtimeSinceStartup { get { return unscaledNow; } }
        public static float deltaTime { get { return delta * timeScale; } }
        public static float unscaledDeltaTime { get { return delta; } }
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get { return Engine.FrameCount; } }
        public static int captureFramerate { get; set; }

        internal static void Advance(float dt) { delta = dt; now += dt * timeScale; unscaledNow += dt; }
        internal static void Reset() { now = 0; levelLoadedAt = 0; unscaledNow = 0; delta = 1f / 60f; timeScale = 1f; }
    }
}
