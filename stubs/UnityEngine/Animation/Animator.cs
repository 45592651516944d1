// Stand-in of the Unity engine: animators and animations keep their parameters and the state last asked for.
// Nothing is animated; a state's clip is a blank clip of that name.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Motion : Object { }
    public class AnimationClip : Motion
    {
        public float length { get; set; } = 1f;
        public float frameRate { get; set; } = 60f;
        public WrapMode wrapMode { get; set; }
        public bool legacy { get; set; }
    }
    public class RuntimeAnimatorController : Object { public AnimationClip[] animationClips { get; set; } = new AnimationClip[0]; }
    public class AnimatorOverrideController : RuntimeAnimatorController { }
    public class Avatar : Object { public bool isValid { get { return true; } } public bool isHuman { get; set; } }

    public struct AnimatorClipInfo
    {
        public AnimationClip clip { get; internal set; }
        public float weight { get; internal set; }
    }
    public struct AnimatorStateInfo
    {
        internal string name;
        public float normalizedTime { get; internal set; }
        public float length { get; internal set; }
        public float speed { get; internal set; }
        public bool loop { get; internal set; }
        public int fullPathHash { get { return Animator.StringToHash(name ?? ""); } }
        public int shortNameHash { get { return fullPathHash; } }
        public int nameHash { get { return fullPathHash; } }
        public bool IsName(string n) { return n == name; }
        public bool IsTag(string tag) { return false; }
    }
    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }
    public enum AnimatorUpdateMode { Normal, AnimatePhysics, UnscaledTime }

    public class Animator : Behaviour
    {
        readonly Dictionary<int, object> parameters = new Dictionary<int, object>();
        readonly Dictionary<int, string> stateByLayer = new Dictionary<int, string>();
        readonly Dictionary<int, float> layerWeights = new Dictionary<int, float>();
        float stateStarted;

        public static int StringToHash(string name) { unchecked { int h = 17; foreach (var c in name) h = h * 31 + c; return h; } }

        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public Avatar avatar { get; set; }
        public float speed { get; set; } = 1f;
        public bool applyRootMotion { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }
        public AnimatorUpdateMode updateMode { get; set; }
        public bool isInitialized { get { return true; } }
        public bool hasBoundPlayables { get { return runtimeAnimatorController != null; } }
        public int layerCount { get { return 1; } }
        public bool keepAnimatorControllerStateOnDisable { get; set; }

        T Get<T>(int id) { object v; return parameters.TryGetValue(id, out v) && v is T ? (T)v : default(T); }
        public void SetBool(string name, bool value) { parameters[StringToHash(name)] = value; }
        public void SetBool(int id, bool value) { parameters[id] = value; }
        public bool GetBool(string name) { return Get<bool>(StringToHash(name)); }
        public bool GetBool(int id) { return Get<bool>(id); }
        public void SetFloat(string name, float value) { parameters[StringToHash(name)] = value; }
        public void SetFloat(int id, float value) { parameters[id] = value; }
        public void SetFloat(string name, float value, float dampTime, float deltaTime) { SetFloat(name, value); }
        public float GetFloat(string name) { return Get<float>(StringToHash(name)); }
        public float GetFloat(int id) { return Get<float>(id); }
        public void SetInteger(string name, int value) { parameters[StringToHash(name)] = value; }
        public void SetInteger(int id, int value) { parameters[id] = value; }
        public int GetInteger(string name) { return Get<int>(StringToHash(name)); }
        public void SetTrigger(string name) { parameters[StringToHash(name)] = true; }
        public void SetTrigger(int id) { parameters[id] = true; }
        public void ResetTrigger(string name) { parameters[StringToHash(name)] = false; }
        public void ResetTrigger(int id) { parameters[id] = false; }
        public void SetLayerWeight(int layer, float weight) { layerWeights[layer] = weight; }
        public float GetLayerWeight(int layer) { float w; return layerWeights.TryGetValue(layer, out w) ? w : layer == 0 ? 1f : 0f; }

        void Enter(string state, int layer) { stateByLayer[layer < 0 ? 0 : layer] = state; stateStarted = Time.time; }
        public void Play(string stateName) { Enter(stateName, 0); }
        public void Play(string stateName, int layer) { Enter(stateName, layer); }
        public void Play(string stateName, int layer, float normalizedTime) { Enter(stateName, layer); }
        public void Play(int stateNameHash, int layer = -1, float normalizedTime = 0f) { Enter(stateNameHash.ToString(), layer); }
        public void CrossFade(string stateName, float transitionDuration) { Enter(stateName, 0); }
        public void CrossFade(string stateName, float transitionDuration, int layer) { Enter(stateName, layer); }
        public void CrossFade(string stateName, float transitionDuration, int layer, float normalizedTime) { Enter(stateName, layer); }
        public void CrossFadeInFixedTime(string stateName, float transitionDuration) { Enter(stateName, 0); }
        public void Rebind() { parameters.Clear(); stateByLayer.Clear(); }
        public void Update(float deltaTime) { }
        public bool IsInTransition(int layer) { return false; }

        string State(int layer) { string s; return stateByLayer.TryGetValue(layer, out s) ? s : null; }
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layer)
        {
            return new AnimatorStateInfo { name = State(layer), length = 1f, speed = speed, normalizedTime = (Time.time - stateStarted) * speed };
        }
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layer) { return new AnimatorStateInfo(); }
        /// <summary>The clip of the current state (a blank clip named after the state); none before a state was asked for.</summary>
        public AnimatorClipInfo[] GetCurrentAnimatorClipInfo(int layer)
        {
            var s = State(layer);
            return s == null ? new AnimatorClipInfo[0] : new[] { new AnimatorClipInfo { clip = new AnimationClip { name = s }, weight = 1f } };
        }
    }

    public class AnimationState : TrackedReference
    {
        public string name { get; set; }
        public AnimationClip clip { get; set; }
        public float speed { get; set; } = 1f;
        public float time { get; set; }
        public float normalizedTime { get; set; }
        public float length { get { return clip == null ? 0f : clip.length; } }
        public float weight { get; set; }
        public bool enabled { get; set; }
        public WrapMode wrapMode { get; set; }
    }
    public class TrackedReference { }
    public enum PlayMode { StopSameLayer = 0, StopAll = 4 }

    /// <summary>The legacy Animation component: it keeps its clips and which one plays.</summary>
    public class Animation : Behaviour, IEnumerable
    {
        readonly Dictionary<string, AnimationState> states = new Dictionary<string, AnimationState>();
        string playing;
        public AnimationClip clip { get; set; }
        public bool playAutomatically { get; set; } = true;
        public WrapMode wrapMode { get; set; }
        public bool isPlaying { get { return playing != null; } }
        public AnimationState this[string name] { get { AnimationState s; return states.TryGetValue(name, out s) ? s : null; } }
        public void AddClip(AnimationClip c, string newName) { states[newName] = new AnimationState { name = newName, clip = c }; }
        public void RemoveClip(string clipName) { states.Remove(clipName); }
        public int GetClipCount() { return states.Count; }
        public bool Play() { playing = clip != null ? clip.name : states.Keys.FirstOrDefault(); return playing != null; }
        public bool Play(string animation) { playing = animation; return true; }
        public bool Play(string animation, PlayMode mode) { return Play(animation); }
        public bool Play(PlayMode mode) { return Play(); }
        public void CrossFade(string animation) { Play(animation); }
        public void CrossFade(string animation, float fadeLength) { Play(animation); }
        public void Blend(string animation) { }
        public void Stop() { playing = null; }
        public void Stop(string name) { if (playing == name) playing = null; }
        public void Rewind() { }
        public void Sample() { }
        public bool IsPlaying(string name) { return playing == name; }
        public IEnumerator GetEnumerator() { return states.Values.GetEnumerator(); }
    }
}
