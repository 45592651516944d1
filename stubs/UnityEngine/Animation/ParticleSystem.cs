// Stand-in of the Unity engine: particle systems keep their settings and whether they play; no particle is simulated.
using System;

namespace UnityEngine
{
    public struct MinMaxCurve
    {
        readonly float constant;
        public MinMaxCurve(float constant) { this.constant = constant; }
        /// <summary>
        /// Only a constant is held, so every time gives it back; Unity's MinMaxCurve can also hold
        /// curves and random ranges.
        /// </summary>
        public float Evaluate(float time) { return constant; }
        public static implicit operator MinMaxCurve(float constant) { return new MinMaxCurve(constant); }
    }

    public struct MinMaxGradient
    {
        public Color color { get; set; }
        public static implicit operator MinMaxGradient(Color color) { return new MinMaxGradient { color = color }; }
    }

    public class ParticleSystem : Component
    {
        bool playing;
        internal Settings s = new Settings();
        [Serializable] internal class Settings
        {
            public float duration = 5f, startSpeedMultiplier = 1f, startSizeZMultiplier = 1f, speedModifierMultiplier = 1f, rateOverTime = 10f;
            public MinMaxCurve startDelay;
            public MinMaxGradient startColor = Color.white, trailColorOverLifetime = Color.white, trailColorOverTrail = Color.white;
            public bool emissionEnabled = true, trailsEnabled;
            public Vector3 shapeScale = Vector3.one;
            public Burst[] bursts = new Burst[0];
        }

        public struct Burst
        {
            /// <summary>
            /// The burst's values are stored but cannot be read back in this stub, whereas Unity's
            /// Burst exposes them as properties.
            /// </summary>
            readonly float time, count, repeatInterval;
            readonly int cycleCount;
            public Burst(float time, float count, int cycleCount, float repeatInterval) { this.time = time; this.count = count; this.cycleCount = cycleCount; this.repeatInterval = repeatInterval; }
        }

        public struct MainModule
        {
            readonly Settings s;
            internal MainModule(Settings s) { this.s = s; }
            public float duration { get { return s.duration; } set { s.duration = value; } }
            public MinMaxCurve startDelay { get { return s.startDelay; } set { s.startDelay = value; } }
            public float startSpeedMultiplier { get { return s.startSpeedMultiplier; } set { s.startSpeedMultiplier = value; } }
            public float startSizeZMultiplier { get { return s.startSizeZMultiplier; } set { s.startSizeZMultiplier = value; } }
            public MinMaxGradient startColor { get { return s.startColor; } set { s.startColor = value; } }
        }
        public struct EmissionModule
        {
            readonly Settings s;
            internal EmissionModule(Settings s) { this.s = s; }
            public void SetBurst(int index, Burst burst)
            {
                if (index >= s.bursts.Length) { var b = s.bursts; Array.Resize(ref b, index + 1); s.bursts = b; }
                s.bursts[index] = burst;
            }
        }
        public struct ShapeModule
        {
            readonly Settings s;
            internal ShapeModule(Settings s) { this.s = s; }
            public Vector3 scale { get { return s.shapeScale; } set { s.shapeScale = value; } }
        }
        public struct TrailModule
        {
            readonly Settings s;
            internal TrailModule(Settings s) { this.s = s; }
            public bool enabled { get { return s.trailsEnabled; } set { s.trailsEnabled = value; } }
            public MinMaxGradient colorOverLifetime { get { return s.trailColorOverLifetime; } set { s.trailColorOverLifetime = value; } }
            public MinMaxGradient colorOverTrail { get { return s.trailColorOverTrail; } set { s.trailColorOverTrail = value; } }
        }
        public struct VelocityOverLifetimeModule
        {
            readonly Settings s;
            internal VelocityOverLifetimeModule(Settings s) { this.s = s; }
            public float speedModifierMultiplier { get { return s.speedModifierMultiplier; } set { s.speedModifierMultiplier = value; } }
        }

        public MainModule main { get { return new MainModule(s); } }
        public EmissionModule emission { get { return new EmissionModule(s); } }
        public ShapeModule shape { get { return new ShapeModule(s); } }
        public TrailModule trails { get { return new TrailModule(s); } }
        public VelocityOverLifetimeModule velocityOverLifetime { get { return new VelocityOverLifetimeModule(s); } }

        [Obsolete] public bool enableEmission { get { return s.emissionEnabled; } set { s.emissionEnabled = value; } }
        [Obsolete] public float emissionRate { get { return s.rateOverTime; } set { s.rateOverTime = value; } }
        public bool isPlaying { get { return playing; } }

        /// <summary>Plays or stops this system and the systems of its children, as the engine does.</summary>
        public void Play() { foreach (var p in GetComponentsInChildren<ParticleSystem>(true)) p.playing = true; }
        public void Stop() { foreach (var p in GetComponentsInChildren<ParticleSystem>(true)) p.playing = false; }
        /// <summary>
        /// An empty body in this stub, since no particle exists; Unity's Clear removes the
        /// particles of this system and, by default, of its children.
        /// </summary>
        public void Clear() { }
    }
}
