// Stand-in of the Unity engine: small namespaces that the game names (timeline director, play-mode test
// attribute, code stripping, jobs) and the standard assets' image effects and cross-platform input.
// They keep their state; nothing is rendered or built.
using System;

namespace UnityEngine.Playables
{
    /// <summary>A timeline director: it keeps whether it is paused.</summary>
    public class PlayableDirector : Behaviour
    {
        bool paused;
        public void Pause() { paused = true; }
        public void Resume() { paused = false; }
    }
}

namespace UnityEngine.TestTools
{
    /// <summary>Marks a coroutine test of the engine's test runner.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class UnityTestAttribute : Attribute { }
}

namespace UnityEngine.Scripting
{
    [AttributeUsage(AttributeTargets.All)]
    public class PreserveAttribute : Attribute { }
}

namespace Unity.Jobs
{
    public struct JobHandle { }
}

namespace UnityStandardAssets.ImageEffects
{
    using UnityEngine;
    // The image effects keep their settings; no image is processed.
    public class Blur : MonoBehaviour
    {
        public int iterations = 3;
        public float blurSpread = 0.6f;
        public Shader blurShader;
    }
    public class BloomOptimized : MonoBehaviour { }
    public class VignetteAndChromaticAberration : MonoBehaviour { }
    public class ScreenSpaceAmbientOcclusion : MonoBehaviour { }
    public class DepthOfField : MonoBehaviour { public Transform focalTransform; }
}

namespace UnityStandardAssets.CrossPlatformInput
{
    using UnityEngine;
    /// <summary>Cross-platform input: the stand-in's Input.</summary>
    public static class CrossPlatformInputManager
    {
        public static float GetAxis(string name) { return Input.GetAxis(name); }
        public static bool GetButtonDown(string name) { return Input.GetButtonDown(name); }
    }
}
