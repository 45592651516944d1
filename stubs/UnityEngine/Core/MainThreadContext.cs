// Stand-in of the Unity engine: the main thread's SynchronizationContext. As in the engine, code that awaits on
// the main thread resumes there, in the frame loop (after Update), and an exception that escapes an async void
// method is logged there instead of ending the process.
using System;
using System.Collections.Generic;
using System.Threading;

namespace UnityEngine
{
    public static partial class Engine
    {
        sealed class MainThreadContext : SynchronizationContext
        {
            readonly Queue<(SendOrPostCallback callback, object state)> queue = new Queue<(SendOrPostCallback, object)>();

            public override void Post(SendOrPostCallback d, object state) { lock (queue) queue.Enqueue((d, state)); }

            public override void Send(SendOrPostCallback d, object state)
            {
                if (Current == this) { d(state); return; }
                using (var done = new ManualResetEventSlim())
                {
                    Post(s => { try { d(s); } finally { done.Set(); } }, state);
                    done.Wait();
                }
            }

            public override SynchronizationContext CreateCopy() { return this; }

            // Runs what was posted before this frame's turn; what those post in turn waits for the next frame.
            internal void Run()
            {
                int count;
                lock (queue) count = queue.Count;
                for (int i = 0; i < count; i++)
                {
                    (SendOrPostCallback callback, object state) item;
                    lock (queue) item = queue.Dequeue();
                    try { item.callback(item.state); }
                    catch (Exception e) { Debug.LogException(e); }
                }
            }
        }

        static readonly MainThreadContext mainThread = new MainThreadContext();

        /// <summary>Makes the calling thread (the one that steps frames) the main thread.</summary>
        static void UseMainThread()
        {
            if (SynchronizationContext.Current != mainThread) SynchronizationContext.SetSynchronizationContext(mainThread);
        }
    }
}
