// Stand-in of the Unity engine: particle systems keep their settings and whether they play; no particle is simulated.
using System;

namespace UnityEngine
{
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, Circle = 10, Edge = 12 }

    public struct MinMaxCurve
    {
        public ParticleSystemCurveMode mode { get; set; }
        public float constant { get; set; }
        public float constantMin { get; set; }
        public float constantMax { get; set; }
        public float curveMultiplier { get; set; }
        public AnimationCurve curve { get; set; }
        public MinMaxCurve(float constant) : this() { this.constant = constant; constantMin = constant; constantMax = constant; }
        public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; constant = max; }
        public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; this.curve = curve; }
        public float Evaluate(float time) { return Evaluate(time, 1f); }
        public float Evaluate(float time, float lerpFactor)
        {
            switch (mode)
            {
                case ParticleSystemCurveMode.TwoConstants: return Mathf.Lerp(constantMin, constantMax, lerpFactor);
                case ParticleSystemCurveMode.Curve: return curve == null ? 0f : curve.Evaluate(time) * curveMultiplier;
                default: return constant;
            }
        }
        public static implicit operator MinMaxCurve(float constant) { return new MinMaxCurve(constant); }
    }

    public struct MinMaxGradient
    {
        public Color color { get; set; }
        public Color colorMin { get; set; }
        public Color colorMax { get; set; }
        public Gradient gradient { get; set; }
        public MinMaxGradient(Color color) : this() { this.color = color; colorMin = color; colorMax = color; }
        public MinMaxGradient(Color min, Color max) : this() { colorMin = min; colorMax = max; color = max; }
        public MinMaxGradient(Gradient gradient) : this() { this.gradient = gradient; color = gradient == null ? Color.white : gradient.Evaluate(0); }
        public Color Evaluate(float time) { return gradient != null ? gradient.Evaluate(time) : color; }
        public static implicit operator MinMaxGradient(Color color) { return new MinMaxGradient(color); }
        public static implicit operator MinMaxGradient(Gradient gradient) { return new MinMaxGradient(gradient); }
    }

    public struct GradientColorKey { public Color color; public float time; public GradientColorKey(Color col, float time) { color = col; this.time = time; } }
    public struct GradientAlphaKey { public float alpha; public float time; public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; } }
    public class Gradient
    {
        public GradientColorKey[] colorKeys { get; set; } = { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) };
        public GradientAlphaKey[] alphaKeys { get; set; } = { new GradientAlphaKey(1, 0), new GradientAlphaKey(1, 1) };
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { this.colorKeys = colorKeys; this.alphaKeys = alphaKeys; }
        public Color Evaluate(float time)
        {
            Color c = Color.white; float a = 1f;
            if (colorKeys.Length > 0)
            {
                c = colorKeys[0].color;
                for (int i = 0; i < colorKeys.Length - 1; i++)
                    if (time >= colorKeys[i].time && time <= colorKeys[i + 1].time) { float d = colorKeys[i + 1].time - colorKeys[i].time; c = Color.Lerp(colorKeys[i].color, colorKeys[i + 1].color, d == 0 ? 0 : (time - colorKeys[i].time) / d); break; }
                    else if (time > colorKeys[i + 1].time) c = colorKeys[i + 1].color;
            }
            if (alphaKeys.Length > 0)
            {
                a = alphaKeys[0].alpha;
                for (int i = 0; i < alphaKeys.Length - 1; i++)
                    if (time >= alphaKeys[i].time && time <= alphaKeys[i + 1].time) { float d = alphaKeys[i + 1].time - alphaKeys[i].time; a = Mathf.Lerp(alphaKeys[i].alpha, alphaKeys[i + 1].alpha, d == 0 ? 0 : (time - alphaKeys[i].time) / d); break; }
                    else if (time > alphaKeys[i + 1].time) a = alphaKeys[i + 1].alpha;
            }
            c.a = a;
            return c;
        }
    }

    public class ParticleSystem : Component
    {
        bool playing, paused;
        internal Settings s = new Settings();
        [Serializable] internal class Settings
        {
            public float duration = 5f, startSpeedMultiplier = 1f, startSizeMultiplier = 1f, startSizeXMultiplier = 1f, startSizeYMultiplier = 1f, startSizeZMultiplier = 1f, gravityModifierMultiplier, simulationSpeed = 1f;
            public MinMaxCurve startDelay, startLifetime = 5f, startSpeed = 5f, startSize = 1f, startRotation, gravityModifier, rateOverTime = 10f, rateOverDistance;
            public MinMaxGradient startColor = Color.white, trailColorOverLifetime = Color.white, trailColorOverTrail = Color.white, colorOverLifetime = Color.white;
            public bool loop = true, playOnAwake = true, emissionEnabled = true, trailsEnabled, shapeEnabled = true, colorEnabled;
            public int maxParticles = 1000;
            public ParticleSystemSimulationSpace simulationSpace;
            public Vector3 shapeScale = Vector3.one, shapePosition, shapeRotation;
            public float shapeRadius = 1f, shapeAngle = 25f;
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public Burst[] bursts = new Burst[0];
            public bool velocityEnabled;
            public float speedModifierMultiplier = 1f;
            public MinMaxCurve velX, velY, velZ;
        }

        public struct Burst
        {
            public float time { get; set; }
            public MinMaxCurve count { get; set; }
            public int cycleCount { get; set; }
            public float repeatInterval { get; set; }
            public Burst(float time, float count) : this() { this.time = time; this.count = count; cycleCount = 1; }
            public Burst(float time, float count, int cycleCount, float repeatInterval) : this() { this.time = time; this.count = count; this.cycleCount = cycleCount; this.repeatInterval = repeatInterval; }
            public Burst(float time, short count) : this(time, (float)count) { }
            public Burst(float time, short minCount, short maxCount) : this() { this.time = time; count = new MinMaxCurve(minCount, maxCount); cycleCount = 1; }
        }

        public struct MainModule
        {
            readonly Settings s;
            internal MainModule(Settings s) { this.s = s; }
            public float duration { get { return s.duration; } set { s.duration = value; } }
            public bool loop { get { return s.loop; } set { s.loop = value; } }
            public bool playOnAwake { get { return s.playOnAwake; } set { s.playOnAwake = value; } }
            public MinMaxCurve startDelay { get { return s.startDelay; } set { s.startDelay = value; } }
            public MinMaxCurve startLifetime { get { return s.startLifetime; } set { s.startLifetime = value; } }
            public MinMaxCurve startSpeed { get { return s.startSpeed; } set { s.startSpeed = value; } }
            public float startSpeedMultiplier { get { return s.startSpeedMultiplier; } set { s.startSpeedMultiplier = value; } }
            public MinMaxCurve startSize { get { return s.startSize; } set { s.startSize = value; } }
            public float startSizeMultiplier { get { return s.startSizeMultiplier; } set { s.startSizeMultiplier = value; } }
            public float startSizeXMultiplier { get { return s.startSizeXMultiplier; } set { s.startSizeXMultiplier = value; } }
            public float startSizeYMultiplier { get { return s.startSizeYMultiplier; } set { s.startSizeYMultiplier = value; } }
            public float startSizeZMultiplier { get { return s.startSizeZMultiplier; } set { s.startSizeZMultiplier = value; } }
            public MinMaxCurve startRotation { get { return s.startRotation; } set { s.startRotation = value; } }
            public MinMaxGradient startColor { get { return s.startColor; } set { s.startColor = value; } }
            public MinMaxCurve gravityModifier { get { return s.gravityModifier; } set { s.gravityModifier = value; } }
            public float simulationSpeed { get { return s.simulationSpeed; } set { s.simulationSpeed = value; } }
            public int maxParticles { get { return s.maxParticles; } set { s.maxParticles = value; } }
            public ParticleSystemSimulationSpace simulationSpace { get { return s.simulationSpace; } set { s.simulationSpace = value; } }
        }
        public struct EmissionModule
        {
            readonly Settings s;
            internal EmissionModule(Settings s) { this.s = s; }
            public bool enabled { get { return s.emissionEnabled; } set { s.emissionEnabled = value; } }
            public MinMaxCurve rateOverTime { get { return s.rateOverTime; } set { s.rateOverTime = value; } }
            public float rateOverTimeMultiplier { get { return s.rateOverTime.constant; } set { s.rateOverTime = value; } }
            public MinMaxCurve rateOverDistance { get { return s.rateOverDistance; } set { s.rateOverDistance = value; } }
            public int burstCount { get { return s.bursts.Length; } set { var b = s.bursts; Array.Resize(ref b, value); s.bursts = b; } }
            public void SetBurst(int index, Burst burst) { if (index >= s.bursts.Length) burstCount = index + 1; s.bursts[index] = burst; }
            public Burst GetBurst(int index) { return s.bursts[index]; }
            public void SetBursts(Burst[] bursts) { s.bursts = (Burst[])bursts.Clone(); }
        }
        public struct ShapeModule
        {
            readonly Settings s;
            internal ShapeModule(Settings s) { this.s = s; }
            public bool enabled { get { return s.shapeEnabled; } set { s.shapeEnabled = value; } }
            public ParticleSystemShapeType shapeType { get { return s.shapeType; } set { s.shapeType = value; } }
            public Vector3 scale { get { return s.shapeScale; } set { s.shapeScale = value; } }
            public Vector3 position { get { return s.shapePosition; } set { s.shapePosition = value; } }
            public Vector3 rotation { get { return s.shapeRotation; } set { s.shapeRotation = value; } }
            public float radius { get { return s.shapeRadius; } set { s.shapeRadius = value; } }
            public float angle { get { return s.shapeAngle; } set { s.shapeAngle = value; } }
        }
        public struct TrailModule
        {
            readonly Settings s;
            internal TrailModule(Settings s) { this.s = s; }
            public bool enabled { get { return s.trailsEnabled; } set { s.trailsEnabled = value; } }
            public MinMaxGradient colorOverLifetime { get { return s.trailColorOverLifetime; } set { s.trailColorOverLifetime = value; } }
            public MinMaxGradient colorOverTrail { get { return s.trailColorOverTrail; } set { s.trailColorOverTrail = value; } }
        }
        public struct ColorOverLifetimeModule
        {
            readonly Settings s;
            internal ColorOverLifetimeModule(Settings s) { this.s = s; }
            public bool enabled { get { return s.colorEnabled; } set { s.colorEnabled = value; } }
            public MinMaxGradient color { get { return s.colorOverLifetime; } set { s.colorOverLifetime = value; } }
        }

        public struct VelocityOverLifetimeModule
        {
            readonly Settings s;
            internal VelocityOverLifetimeModule(Settings s) { this.s = s; }
            public bool enabled { get { return s.velocityEnabled; } set { s.velocityEnabled = value; } }
            public float speedModifierMultiplier { get { return s.speedModifierMultiplier; } set { s.speedModifierMultiplier = value; } }
            public MinMaxCurve x { get { return s.velX; } set { s.velX = value; } }
            public MinMaxCurve y { get { return s.velY; } set { s.velY = value; } }
            public MinMaxCurve z { get { return s.velZ; } set { s.velZ = value; } }
        }

        public MainModule main { get { return new MainModule(s); } }
        public VelocityOverLifetimeModule velocityOverLifetime { get { return new VelocityOverLifetimeModule(s); } }
        public EmissionModule emission { get { return new EmissionModule(s); } }
        public ShapeModule shape { get { return new ShapeModule(s); } }
        public TrailModule trails { get { return new TrailModule(s); } }
        public ColorOverLifetimeModule colorOverLifetime { get { return new ColorOverLifetimeModule(s); } }

        [Obsolete] public bool enableEmission { get { return s.emissionEnabled; } set { s.emissionEnabled = value; } }
        [Obsolete] public float emissionRate { get { return s.rateOverTime.constant; } set { s.rateOverTime = value; } }
        [Obsolete] public Color startColor { get { return s.startColor.color; } set { s.startColor = value; } }
        [Obsolete] public float startSize { get { return s.startSize.constant; } set { s.startSize = value; } }
        [Obsolete] public float startLifetime { get { return s.startLifetime.constant; } set { s.startLifetime = value; } }
        [Obsolete] public float startSpeed { get { return s.startSpeed.constant; } set { s.startSpeed = value; } }
        [Obsolete] public bool loop { get { return s.loop; } set { s.loop = value; } }
        [Obsolete] public float playbackSpeed { get { return s.simulationSpeed; } set { s.simulationSpeed = value; } }
        public float duration { get { return s.duration; } }
        public float time { get; set; }
        public int particleCount { get { return 0; } }
        public bool isPlaying { get { return playing && !paused; } }
        public bool isPaused { get { return paused; } }
        public bool isStopped { get { return !playing; } }
        public bool isEmitting { get { return playing && !paused && s.emissionEnabled; } }
        public bool IsAlive() { return isPlaying; }
        public bool IsAlive(bool withChildren) { return isPlaying; }

        ParticleSystem[] Tree(bool withChildren) { return withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this }; }
        public void Play() { Play(true); }
        public void Play(bool withChildren) { foreach (var p in Tree(withChildren)) { p.playing = true; p.paused = false; } }
        public void Stop() { Stop(true); }
        public void Stop(bool withChildren) { foreach (var p in Tree(withChildren)) { p.playing = false; p.paused = false; } }
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) { Stop(withChildren); }
        public void Pause() { Pause(true); }
        public void Pause(bool withChildren) { foreach (var p in Tree(withChildren)) p.paused = true; }
        public void Clear() { }
        public void Clear(bool withChildren) { }
        public void Emit(int count) { }
        public void Simulate(float t) { time = t; }
        public void Simulate(float t, bool withChildren, bool restart) { time = t; }
    }

    public class ParticleSystemRenderer : Renderer { public Material trailMaterial { get; set; } }
}
