// Stand-in of the Unity engine: small namespaces that the game names (timeline director, play-mode test
// attribute, code stripping, jobs, replay kit, the editor's utility) and the standard assets' image effects
// and cross-platform input. They keep their state; nothing is rendered, recorded or built.
using System;
using System.Collections.Generic;

namespace UnityEngine.Playables
{
    public enum PlayState { Paused, Playing }
    public enum DirectorWrapMode { Hold, Loop, None }
    public class PlayableAsset : ScriptableObject { public virtual double duration { get { return 0; } } }

    /// <summary>Plays a timeline on the stand-in's clock: time advances while playing, up to the asset's duration.</summary>
    public class PlayableDirector : Behaviour
    {
        double startTime, heldTime;
        bool playing;
        public PlayableAsset playableAsset { get; set; }
        public DirectorWrapMode extrapolationMode { get; set; }
        public bool playOnAwake { get; set; } = true;
        public double duration { get { return playableAsset == null ? 0 : playableAsset.duration; } }
        public PlayState state { get { return playing ? PlayState.Playing : PlayState.Paused; } }
        public double time
        {
            get { return playing ? heldTime + (Time.timeAsDouble - startTime) : heldTime; }
            set { heldTime = value; startTime = Time.timeAsDouble; }
        }
        public event Action<PlayableDirector> played, paused, stopped;
        public void Play() { startTime = Time.timeAsDouble; playing = true; played?.Invoke(this); }
        public void Play(PlayableAsset asset) { playableAsset = asset; Play(); }
        public void Pause() { if (!playing) return; heldTime = time; playing = false; paused?.Invoke(this); }
        public void Resume() { if (playing) return; startTime = Time.timeAsDouble; playing = true; }
        public void Stop() { playing = false; heldTime = 0; stopped?.Invoke(this); }
        public void Evaluate() { }
        public void RebuildGraph() { }
    }
}

namespace UnityEngine.TestTools
{
    /// <summary>Marks a coroutine test of the engine's test runner.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class UnityTestAttribute : Attribute { }
    public static class LogAssert
    {
        public static bool ignoreFailingMessages { get; set; }
        public static void Expect(LogType type, string message) { }
        public static void NoUnexpectedReceived() { }
    }
}

namespace UnityEngine.Scripting
{
    [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum | AttributeTargets.Constructor | AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event | AttributeTargets.Interface | AttributeTargets.Delegate)]
    public class PreserveAttribute : Attribute { }
}

namespace Unity.Jobs
{
    public interface IJob { void Execute(); }
    public struct JobHandle
    {
        public bool IsCompleted { get { return true; } }
        public void Complete() { }
    }
    public static class IJobExtensions
    {
        /// <summary>Runs the job at once on the calling thread.</summary>
        public static JobHandle Schedule<T>(this T jobData, JobHandle dependsOn = default(JobHandle)) where T : struct, IJob { jobData.Execute(); return new JobHandle(); }
        public static void Run<T>(this T jobData) where T : struct, IJob { jobData.Execute(); }
    }
}

namespace UnityEngine.Apple.ReplayKit
{
    public static class ReplayKit
    {
        public static bool APIAvailable { get { return false; } }
        public static bool recordingAvailable { get { return false; } }
        public static bool isRecording { get { return false; } }
        public static string lastError { get { return "ReplayKit is not available"; } }
        public static bool StartRecording(bool enableMicrophone = false, bool enableCamera = false) { return false; }
        public static bool StopRecording() { return false; }
        public static bool Preview() { return false; }
        public static bool Discard() { return false; }
    }
}

namespace UnityEditor
{
    public static class EditorUtility
    {
        public static void SetDirty(UnityEngine.Object target) { }
        public static void DisplayProgressBar(string title, string info, float progress) { }
        public static void ClearProgressBar() { }
        public static bool DisplayDialog(string title, string message, string ok, string cancel = "") { return true; }
    }
    public static class AssetDatabase
    {
        public static void Refresh() { }
        public static void SaveAssets() { }
    }
}

namespace UnityStandardAssets.ImageEffects
{
    using UnityEngine;
    /// <summary>The image effects keep their settings; no image is processed.</summary>
    public class PostEffectsBase : MonoBehaviour { }
    public class Blur : MonoBehaviour
    {
        public int iterations = 3;
        public float blurSpread = 0.6f;
        public Shader blurShader;
    }
    public class BloomOptimized : PostEffectsBase
    {
        public float threshold = 0.25f, intensity = 0.75f, blurSize = 1f;
        public int blurIterations = 1;
    }
    public class VignetteAndChromaticAberration : PostEffectsBase
    {
        public float intensity = 0.036f, chromaticAberration = 0.2f, axialAberration = 0.5f, blur, blurSpread = 0.75f, luminanceDependency = 0.25f, blurDistance = 2.5f;
    }
    public class ScreenSpaceAmbientOcclusion : MonoBehaviour
    {
        public float m_Radius = 0.4f, m_OcclusionIntensity = 1.5f, m_MinZ = 0.01f, m_OcclusionAttenuation = 1f;
        public int m_SampleCount = 1, m_Downsampling = 2, m_Blur = 2;
    }
    public class DepthOfField : PostEffectsBase
    {
        public bool visualizeFocus, highResolution, nearBlur;
        public float focalLength = 10f, focalSize = 0.05f, aperture = 0.5f, maxBlurSize = 2f, foregroundOverlap = 1f;
        public Transform focalTransform;
    }
}

namespace UnityStandardAssets.CrossPlatformInput
{
    using UnityEngine;
    /// <summary>Cross-platform input: virtual axes and buttons that code sets, falling back to Input.</summary>
    public static class CrossPlatformInputManager
    {
        static readonly Dictionary<string, float> axes = new Dictionary<string, float>();
        public static void SetAxis(string name, float value) { axes[name] = value; }
        public static float GetAxis(string name) { float v; return axes.TryGetValue(name, out v) ? v : Input.GetAxis(name); }
        public static float GetAxisRaw(string name) { return GetAxis(name); }
        public static bool GetButton(string name) { return Input.GetButton(name); }
        public static bool GetButtonDown(string name) { return Input.GetButtonDown(name); }
        public static bool GetButtonUp(string name) { return Input.GetButtonUp(name); }
        public static Vector3 mousePosition { get { return Input.mousePosition; } }
    }
}
