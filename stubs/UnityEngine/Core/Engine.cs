// Stand-in of the Unity engine: the frame loop that the Player and the tests step.
// Each Step is one frame: Start for new scripts, Update, awaits resuming (MainThreadContext), coroutines, Invoke timers, LateUpdate,
// end-of-frame coroutines, then the objects destroyed during the frame go.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static partial class Engine
    {
        internal class Invocation { public MonoBehaviour owner; public string method; public float due; public float repeat; }

        static readonly List<Behaviour> behaviours = new List<Behaviour>();
        static readonly List<(Object obj, float at)> pendingDestroy = new List<(Object, float)>();

        /// <summary>Frames stepped so far.</summary>
        public static int FrameCount { get; private set; }

        /// <summary>Work that the engine checks once a frame (web requests finishing, scene loads), before coroutines resume.</summary>
        internal static readonly List<Action> framePolls = new List<Action>();

        internal static void Register(Behaviour b) { behaviours.Add(b); }
        internal static void Unregister(Behaviour b) { behaviours.Remove(b); }
        internal static void ScheduleDestroy(Object obj, float delay) { pendingDestroy.Add((obj, Time.time + delay)); }

        static IEnumerable<MonoBehaviour> Running()
        {
            return behaviours.ToArray().OfType<MonoBehaviour>().Where(b => !b.destroyed && b.isActiveAndEnabled);
        }

        /// <summary>Runs one frame of deltaTime seconds (1/60 s when not given).</summary>
        public static void Step(float deltaTime = 1f / 60f)
        {
            UseMainThread();
            Time.Advance(deltaTime);
            FrameCount++;
            foreach (var b in Running().Where(b => !b.started).ToArray())
            {
                b.started = true;
                Lifecycle.Call(b, "Start");
            }
            foreach (var b in Running().Where(b => b.started)) { Lifecycle.Call(b, "FixedUpdate"); }
            foreach (var b in Running().Where(b => b.started)) Lifecycle.Call(b, "Update");
            // An animated object's scripts place it themselves where they take over its root motion.
            foreach (var b in Running().Where(b => b.started && Lifecycle.Has(b, "OnAnimatorMove") && b.GetComponent<Animator>() != null)) Lifecycle.Call(b, "OnAnimatorMove");
            foreach (var poll in framePolls.ToArray()) poll();
            mainThread.Run();
            foreach (var b in behaviours.OfType<MonoBehaviour>().ToArray())
                foreach (var co in b.coroutines.ToArray()) if (co.Ready(false)) co.Step();
            foreach (var b in behaviours.OfType<MonoBehaviour>().ToArray())
                foreach (var inv in b.invocations.ToArray())
                {
                    if (inv.due > Time.time || b.destroyed || !b.gameObject.activeInHierarchy && inv.repeat <= 0) continue;
                    if (inv.repeat > 0) inv.due += inv.repeat; else b.invocations.Remove(inv);
                    Messages.Invoke(b, inv.method, null);
                }
            foreach (var b in Running().Where(b => b.started)) Lifecycle.Call(b, "LateUpdate");
            foreach (var b in behaviours.OfType<MonoBehaviour>().ToArray())
                foreach (var co in b.coroutines.ToArray()) if (co.Ready(true)) co.Step();
            DestroyDue();
            // Background work (web requests) runs in real time: give it a moment, so frames stepped
            // back to back by a test do not race past a reply that is on its way.
            if (System.Threading.Volatile.Read(ref backgroundWork) > 0) System.Threading.Thread.Sleep(1);
        }

        internal static int backgroundWork;

        /// <summary>This machine's hosts, as the host program sets them: a web request to a host named here goes to the
        /// server given (scheme://host[:port]) instead.</summary>
        public static readonly Dictionary<string, string> Hosts = new Dictionary<string, string>();

        /// <summary>Raised by Reset: stand-ins of plug-ins clear the state that a fresh player process starts without.</summary>
        public static event Action Resetting;

        /// <summary>Steps frames until the condition holds or the frame budget runs out; true when it held.</summary>
        public static bool StepUntil(Func<bool> condition, int maxFrames = 600, float deltaTime = 1f / 60f)
        {
            for (int i = 0; i < maxFrames; i++)
            {
                if (condition()) return true;
                Step(deltaTime);
            }
            return condition();
        }

        static void DestroyDue()
        {
            var due = pendingDestroy.Where(p => p.at <= Time.time).ToList();
            foreach (var p in due) pendingDestroy.Remove(p);
            foreach (var p in due) if (!p.obj.destroyed) p.obj.DestroyNow();
        }

        /// <summary>Sends OnApplicationQuit to every live script, as the engine does when the player closes.</summary>
        public static void Quit()
        {
            foreach (var b in behaviours.OfType<MonoBehaviour>().ToArray()) Lifecycle.Call(b, "OnApplicationQuit");
        }

        /// <summary>Destroys every object and clears the clock: a fresh world for the next test.</summary>
        public static void Reset()
        {
            foreach (var go in Object.Snapshot().OfType<GameObject>().Where(g => g.transform.parent == null).ToArray()) go.DestroyNow();
            foreach (var o in Object.Snapshot()) o.DestroyNow();
            behaviours.Clear();
            pendingDestroy.Clear();
            FrameCount = 0;
            Time.Reset();
            framePolls.Clear();
            Hosts.Clear();
            Input.ResetInputAxes();
            SceneManagement.SceneManager.Reset();
            if (Resetting != null) Resetting();
            UseMainThread();
        }
    }
}
