// Stand-in of the Unity engine: animators and animations keep their parameters and the state last asked for.
// Nothing is animated; a state's clip is a blank clip of that name. A clip of the controller that holds events calls
// them (by message to the animator's object) once the state has played to each event's time.
using System.Collections.Generic;

namespace UnityEngine
{
    public class AnimationEvent { public string functionName { get; set; } public float time { get; set; } }
    public class AnimationClip : Object { public AnimationEvent[] events { get; set; } = new AnimationEvent[0]; }
    public class RuntimeAnimatorController : Object { public AnimationClip[] animationClips { get; set; } = new AnimationClip[0]; }
    public class Avatar : Object { }

    public struct AnimatorClipInfo
    {
        public AnimationClip clip { get; internal set; }
    }
    public struct AnimatorStateInfo
    {
        public float normalizedTime { get; internal set; }
    }

    public class Animator : Behaviour
    {
        readonly Dictionary<int, object> parameters = new Dictionary<int, object>();
        readonly Dictionary<int, string> stateByLayer = new Dictionary<int, string>();
        float stateStarted;

        public static int StringToHash(string name) { unchecked { int h = 17; foreach (var c in name) h = h * 31 + c; return h; } }

        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public Avatar avatar { get; set; }
        public float speed { get; set; } = 1f;
        public bool applyRootMotion { get; set; }

        T Get<T>(int id) { object v; return parameters.TryGetValue(id, out v) && v is T ? (T)v : default(T); }
        public void SetBool(string name, bool value) { parameters[StringToHash(name)] = value; }
        public bool GetBool(string name) { return Get<bool>(StringToHash(name)); }
        public void SetFloat(string name, float value) { parameters[StringToHash(name)] = value; }
        public void SetLayerWeight(int layer, float weight) { parameters[StringToHash("layer weight " + layer)] = weight; }

        void Enter(string state, int layer)
        {
            stateByLayer[layer < 0 ? 0 : layer] = state;
            float started = stateStarted = Time.time;
            AnimationClip clip = null;
            if (runtimeAnimatorController != null) foreach (var c in runtimeAnimatorController.animationClips) if (c.name == state) clip = c;
            if (clip == null || clip.events.Length == 0) return;
            int next = 0;
            System.Action poll = null;
            poll = () =>
            {
                if (this == null || stateStarted != started) { Engine.framePolls.Remove(poll); return; }
                while (next < clip.events.Length && (Time.time - started) * speed >= clip.events[next].time) gameObject.SendMessage(clip.events[next++].functionName);
                if (next == clip.events.Length) Engine.framePolls.Remove(poll);
            };
            Engine.framePolls.Add(poll);
        }
        public void Play(string stateName) { Enter(stateName, 0); }
        public void Play(string stateName, int layer) { Enter(stateName, layer); }
        public void Play(string stateName, int layer, float normalizedTime) { Enter(stateName, layer); }
        public void Play(int stateNameHash) { Enter(stateNameHash.ToString(), 0); }
        public void CrossFade(string stateName, float transitionDuration) { Enter(stateName, 0); }
        public void CrossFadeInFixedTime(string stateName, float transitionDuration) { Enter(stateName, 0); }

        string State(int layer) { string s; return stateByLayer.TryGetValue(layer, out s) ? s : null; }
        /// <summary>The current state's time in lengths of a blank one-second clip since it was asked for.</summary>
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layer)
        {
            return new AnimatorStateInfo { normalizedTime = State(layer) == null ? 0f : (Time.time - stateStarted) * speed };
        }
        /// <summary>The clip of the current state (a blank clip named after the state); none before a state was asked for.</summary>
        public AnimatorClipInfo[] GetCurrentAnimatorClipInfo(int layer)
        {
            var s = State(layer);
            return s == null ? new AnimatorClipInfo[0] : new[] { new AnimatorClipInfo { clip = new AnimationClip { name = s } } };
        }
    }

    /// <summary>The legacy Animation component: it keeps which clip plays.</summary>
    public class Animation : Behaviour
    {
        string playing;
        public bool Play(string animation) { playing = animation; return true; }
    }
}
